/*
 * Loads the PKCS#11 module once, logs in to the card whose token label matches, and returns the
 * certificate with the given simple name together with the private key that shares its CKA_ID. The
 * returned CardCertificate keeps the open session and acts as an RSA key, so the CMS signer in
 * Sign hands each hash to the card. ConnectGetCertificate must come before Sign, and each new
 * connect closes the slot's earlier sessions, including one held by an older CardCertificate.
 */
using Microsoft.Extensions.Configuration;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace InvoiceSigner.Services
{
    // The smart card, reached through the PKCS#11 module named by Pkcs11Library in appsettings.json.
    public class CardService
    {
        private static readonly Pkcs11InteropFactories _factories = new Pkcs11InteropFactories();
        private readonly string _libraryPath;
        /// <summary>
        /// Loaded on the first connect and reused after that; the service is registered as a
        /// singleton, so the library stays loaded for the life of the process.
        /// </summary>
        private IPkcs11Library _library;

        /// <summary>
        /// Runs once before CardService is first used; every native name other than libdl gets
        /// IntPtr.Zero, which keeps the default lookup.
        /// </summary>
        static CardService()
        {
            // Pkcs11Interop asks for libdl, which Debian ships only as libdl.so.2.
            NativeLibrary.SetDllImportResolver(typeof(Pkcs11InteropFactories).Assembly, (name, assembly, path) =>
                name == "libdl" ? NativeLibrary.Load("libdl.so.2") : IntPtr.Zero);
        }

        public CardService(IConfiguration configuration)
        {
            _libraryPath = configuration["Pkcs11Library"];
        }

        public CardCertificate ConnectGetCertificate(string cardName, string cardPassword, string certificateSubjectCN)
        {
            _library ??= _factories.Pkcs11LibraryFactory.LoadPkcs11Library(_factories, _libraryPath, AppType.MultiThreaded);
            // Slots are matched by token label, and the first slot whose label equals cardName is
            // used; if none matches, this throws.
            var _slot = _library.GetSlotList(SlotsType.WithTokenPresent).FirstOrDefault(s => s.GetTokenInfo().Label == cardName)
                ?? throw new Exception($"Card {cardName} not found");

            // Closing the card's earlier sessions logs it out, so the PIN is checked again.
            _slot.CloseAllSessions();
            var _session = _slot.OpenSession(SessionType.ReadOnly);
            _session.Login(CKU.CKU_USER, cardPassword);

            foreach (var _object in FindObjects(_session, CKO.CKO_CERTIFICATE))
            {
                // Reads the DER value and the CKA_ID together; the results keep the order of the
                // request, so index 0 is the certificate and index 1 is its id.
                var _values = _session.GetAttributeValue(_object, new List<CKA> { CKA.CKA_VALUE, CKA.CKA_ID });
                var _certificate = X509CertificateLoader.LoadCertificate(_values[0].GetValueAsByteArray());
                // The simple name is the subject's CN when it has one, and the first certificate
                // that matches is used.
                if (_certificate.GetNameInfo(X509NameType.SimpleName, false) != certificateSubjectCN)
                    continue;

                // Searching by class plus the certificate's CKA_ID finds the key of the same pair.
                var _key = FindObjects(_session, CKO.CKO_PRIVATE_KEY, _values[1]).FirstOrDefault()
                    ?? throw new Exception($"No private key for certificate {certificateSubjectCN} on card {cardName}");
                return new CardCertificate(_certificate, _session, _key);
            }

            throw new Exception($"Certificate {certificateSubjectCN} not found on card {cardName}");
        }

        public string Sign(string canonical, CardCertificate certificate)
        {
            // The signature is detached and carries no copy of the canonical, so verifying it
            // needs the same UTF-8 text.
            var _cms = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(canonical)), true);
            // The CardCertificate is passed as the private key, so the CMS code calls its SignHash
            // instead of signing with a software key.
            var _signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, certificate.Certificate, certificate)
            {
                DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1"),
                IncludeOption = X509IncludeOption.EndCertOnly
            };
            // The signing time becomes a signed attribute, so two signatures of the same canonical
            // differ.
            _signer.SignedAttributes.Add(new Pkcs9SigningTime());
            _cms.ComputeSignature(_signer);
            return Convert.ToBase64String(_cms.Encode());
        }

        /// <summary>
        /// Builds a template of the object class plus any extra attributes and returns every
        /// matching handle, or an empty list if none match.
        /// </summary>
        private static List<IObjectHandle> FindObjects(ISession session, CKO objectClass, params IObjectAttribute[] attributes)
        {
            var _template = new List<IObjectAttribute> { _factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, objectClass) };
            _template.AddRange(attributes);
            return session.FindAllObjects(_template);
        }
    }

    // A certificate on the card, and its private key as an RSA whose signing is done by the card.
    public class CardCertificate : RSA
    {
        // DigestInfo prefix of a SHA-256 hash (RFC 8017), which CKM_RSA_PKCS expects in front of the hash.
        private static readonly byte[] _sha256DigestInfo = Convert.FromHexString("3031300d060960864801650304020105000420");
        private static readonly IMechanism _mechanism = new Pkcs11InteropFactories().MechanismFactory.Create(CKM.CKM_RSA_PKCS);
        private readonly IObjectHandle _key;
        private readonly ISession _session;

        public CardCertificate(X509Certificate2 certificate, ISession session, IObjectHandle key)
        {
            Certificate = certificate;
            _session = session;
            _key = key;
            // Makes the inherited KeySize report the size of the card key.
            KeySizeValue = certificate.GetRSAPublicKey().KeySize;
        }

        public X509Certificate2 Certificate { get; }

        /// <summary>
        /// Only public parameters are returned, even when private ones are asked for.
        /// </summary>
        public override RSAParameters ExportParameters(bool includePrivateParameters)
        {
            return Certificate.GetRSAPublicKey().ExportParameters(false);
        }

        public override void ImportParameters(RSAParameters parameters)
        {
            throw new NotSupportedException();
        }

        public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        {
            if (hashAlgorithm != HashAlgorithmName.SHA256 || padding != RSASignaturePadding.Pkcs1)
                throw new NotSupportedException();

            // The card applies the padding itself; for a SHA-256 hash it receives the 19-byte
            // prefix plus 32 bytes of hash, 51 bytes in all.
            return _session.Sign(_mechanism, _key, _sha256DigestInfo.Concat(hash).ToArray());
        }
    }
}
