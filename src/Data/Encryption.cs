/*
 * Encrypts a string with AES-CBC under a key derived by PBKDF2-SHA256 from the shared secret and a
 * fresh random salt, and returns Base64 of salt, IV and cipher text in that order. Decryption
 * slices that layout apart and derives the same key again from the stored salt.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace InvoiceSigner.Data
{
    // AES with a key derived from the secret; the random salt and IV are kept in front of the cipher text.
    public static class Encryption
    {
        private const int SaltSize = 16;

        public static string EncryptStringAES(string plainText, string sharedSecret)
        {
            var _salt = RandomNumberGenerator.GetBytes(SaltSize);
            using (var _aes = CreateAes(sharedSecret, _salt))
            {
                var _cipher = _aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), _aes.IV);
                return Convert.ToBase64String(_salt.Concat(_aes.IV).Concat(_cipher).ToArray());
            }
        }

        public static string DecryptStringAES(string cipherText, string sharedSecret)
        {
            var _bytes = Convert.FromBase64String(cipherText);
            using (var _aes = CreateAes(sharedSecret, _bytes[..SaltSize]))
            {
                // The IV is one AES block of 16 bytes, so with a 16-byte salt it spans bytes 16 to
                // 31 and the cipher text starts at byte 32.
                var _iv = _bytes[SaltSize..(SaltSize + _aes.BlockSize / 8)];
                return Encoding.UTF8.GetString(_aes.DecryptCbc(_bytes[(SaltSize + _iv.Length)..], _iv));
            }
        }

        private static Aes CreateAes(string sharedSecret, byte[] salt)
        {
            var _aes = Aes.Create();
            _aes.Key = Rfc2898DeriveBytes.Pbkdf2(sharedSecret, salt, 100000, HashAlgorithmName.SHA256, 32);
            return _aes;
        }
    }
}
