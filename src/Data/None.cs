namespace InvoiceSigner.Data
{
    // The result of a call whose answer has no body.
    public sealed class None
    {
        public static readonly None Value = new None();

        private None()
        {
        }
    }
}
