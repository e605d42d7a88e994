/*
 * Implements login, fetching of canonicals and posting of signatures against a backend whose
 * routes are fixed by a subclass. Login yields a token that the other two calls send as a bearer
 * Authorization header, so it must come first.
 */
using InvoiceSigner.Data;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace InvoiceSigner.Services
{
    // The calls that the ERP and the e-invoice system share; only their routes differ.
    public abstract class BackendClient : IBackendClient
    {
        private readonly string _apiUrl;
        private readonly string _documentsUrl;
        private readonly ExternalHttpClient _externalHttpClient;

        protected BackendClient(string systemUrl, string api, string documents, ExternalHttpClient externalHttpClient)
        {
            // TrimEnd keeps a trailing slash from doubling: with a systemUrl of base/ and an api
            // of /api/erp, _apiUrl becomes base/api/erp and _documentsUrl becomes
            // base/api/erp/invoices.
            _apiUrl = systemUrl.TrimEnd('/') + api;
            _documentsUrl = _apiUrl + documents;
            _externalHttpClient = externalHttpClient;
        }

        public Task<string> Login(string userName, string password)
        {
            return _externalHttpClient.SendAsync<string>(_apiUrl + "/login", HttpMethod.Post, new { UserName = userName, Password = password });
        }

        public Task<List<InvoiceCanonical>> GetCanonicals(string token)
        {
            return _externalHttpClient.SendAsync<List<InvoiceCanonical>>(_documentsUrl + "/canonicals", HttpMethod.Get, null, Bearer(token));
        }

        public Task PostSignatures(List<InvoiceSignature> signatures, string token)
        {
            return _externalHttpClient.SendAsync<None>(_documentsUrl + "/signatures", HttpMethod.Post, signatures, Bearer(token));
        }

        private static Dictionary<string, string> Bearer(string token)
        {
            return new Dictionary<string, string> { ["Authorization"] = "Bearer " + token };
        }
    }
}
