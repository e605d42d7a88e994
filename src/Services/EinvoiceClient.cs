/*
 * Routes the shared backend calls to /api/einvoice, with documents under /api/einvoice/documents.
 */
namespace InvoiceSigner.Services
{
    public class EinvoiceClient : BackendClient
    {
        public EinvoiceClient(string systemUrl, ExternalHttpClient externalHttpClient)
            : base(systemUrl, "/api/einvoice", "/documents", externalHttpClient)
        {
        }
    }
}
