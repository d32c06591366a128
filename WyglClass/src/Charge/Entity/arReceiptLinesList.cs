/*
 * Nested in arReceiptHeadersList.arReceiptLinesList, and every field, amount and line number
 * included, is a string.
 */
namespace WyglClass.Charge.Entity
{
    /// <summary>
    /// One line of a receipt.
    /// </summary>
    public class arReceiptLinesList
    {
        public string status { get; set; }
        /// <summary>
        /// lineNum is text, so ordering by it compares strings unless it is converted first.
        /// </summary>
        public string lineNum { get; set; }
        public string currencyCode { get; set; }
        public string currencyName { get; set; }
        public string receiveTypeCode { get; set; }
        public string virtualReceiptType { get; set; }
        public string receiptAmount { get; set; }
    }
}
