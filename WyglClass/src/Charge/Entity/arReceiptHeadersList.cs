/*
 * Nests a receipt's amount lines and payment-method lines under one header, so a serialised header
 * carries the whole receipt. All header values, amounts and timestamps included, are strings.
 */
using System.Collections.Generic;

namespace WyglClass.Charge.Entity
{
    /// <summary>
    /// One receipt of the import request.
    /// </summary>
    public class arReceiptHeadersList
    {
        public string status { get; set; }
        public string receiptOperatorNum { get; set; }
        public string receiptOperatorName { get; set; }
        public string generationSource { get; set; }
        public string documentTypeCode { get; set; }
        public string sourceSystemNum { get; set; }
        public string operationUnit { get; set; }
        public string sourceSystem { get; set; }
        public string receiptTimestamp { get; set; }
        public string receiptRecordTimestamp { get; set; }
        public string storeId { get; set; }
        public string storeName { get; set; }
        public string receiptStatusCode { get; set; }
        public string companyCode { get; set; }
        public string merchantNumber { get; set; }
        public string merchantName { get; set; }
        public string accountingDate { get; set; }
        /// <summary>
        /// receiptAmount is text here and in both kinds of line, and this class does not check that
        /// the lines add up to it.
        /// </summary>
        public string receiptAmount { get; set; }
        public string comments { get; set; }
        public string isVirtualReceipt { get; set; }
        /// <summary>
        /// Both lists stay null until set.
        /// </summary>
        public List<arReceiptLinesList> arReceiptLinesList { get; set; }
        public List<arReceiptPayTypeLines> arReceiptPayTypeLines { get; set; }
    }
}
