/*
 * Routes the shared backend calls to /api/erp, with documents under /api/erp/invoices.
 */
namespace InvoiceSigner.Services
{
    public class ErpClient : BackendClient
    {
        public ErpClient(string systemUrl, ExternalHttpClient externalHttpClient)
            : base(systemUrl, "/api/erp", "/invoices", externalHttpClient)
        {
        }
    }
}
