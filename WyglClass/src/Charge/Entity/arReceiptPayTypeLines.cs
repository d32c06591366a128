/*
 * Nested in arReceiptHeadersList.arReceiptPayTypeLines, and every field, typeLineNum and
 * receiptAmount included, is a string.
 */
namespace WyglClass.Charge.Entity
{
    /// <summary>
    /// One payment-method line of a receipt.
    /// </summary>
    public class arReceiptPayTypeLines
    {
        public string status { get; set; }
        public string typeLineNum { get; set; }
        /// <summary>
        /// receiptMethod and receiptMethodMeaning are separate fields, both set by the caller, and
        /// nothing here keeps them matched.
        /// </summary>
        public string receiptMethod { get; set; }
        public string receiptMethodMeaning { get; set; }
        public string paymentOrderNum { get; set; }
        public string bankAccountNumber { get; set; }
        public string receiptAmount { get; set; }
    }
}
