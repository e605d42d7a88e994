/*
 * One status line published through the event aggregator, flagged when it reports an error.
 */
namespace InvoiceSigner.Data
{
    public class UiMessage
    {
        public bool IsError { get; set; }
        public string Message { get; set; }
    }
}
