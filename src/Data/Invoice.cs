/*
 * Shapes for the backend calls: canonicals arrive as InvoiceCanonical, and PostSignatures sends
 * lists of InvoiceSignature.
 */
namespace InvoiceSigner.Data
{
    public class InvoiceCanonical
    {
        public long Id { get; set; }
        public string Canonical { get; set; }
        public string Type { get; set; }
    }

    public class InvoiceSignature
    {
        public string Id { get; set; }
        public string Canonical { get; set; }
        public string Signature { get; set; }
        public string Type { get; set; }
    }
}
