/*
 * Treats null, empty and whitespace-only strings alike as empty.
 */
namespace InvoiceSigner.Data
{
    public static class StringExtensions
    {
        public static bool IsEmpty(this string value) => string.IsNullOrWhiteSpace(value);
    }
}
