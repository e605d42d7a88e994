/*
 * The backend calls: Login returns a token that GetCanonicals and PostSignatures take as their
 * last argument.
 */
using InvoiceSigner.Data;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace InvoiceSigner.Services
{
    public interface IBackendClient
    {
        Task<string> Login(string userName, string password);
        Task<List<InvoiceCanonical>> GetCanonicals(string token);
        Task PostSignatures(List<InvoiceSignature> signatures, string token);
    }
}
