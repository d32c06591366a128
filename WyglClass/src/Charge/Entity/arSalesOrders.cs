/*
 * Holds one sales order of an import request as plain settable properties. Every scalar is a
 * string, amounts and timestamps included, and the order's lines sit in arSalesOrdersLinesList.
 * Nothing here validates or converts values, so whoever fills the object decides their format.
 */
using System.Collections.Generic;

namespace WyglClass.Charge.Entity
{
    /// <summary>
    /// One sales order of the import request.
    /// </summary>
    public class arSalesOrders
    {
        public string status { get; set; }
        public string salesOrderStatus { get; set; }
        public string orderOperatorNum { get; set; }
        public string orderOperatorName { get; set; }
        public string orderRecordTimestamp { get; set; }
        public string orderExchangeTimestamp { get; set; }
        public string generationMethod { get; set; }
        public string currencyCode { get; set; }
        public string currencyName { get; set; }
        public string signCompany { get; set; }
        public string sourceSystem { get; set; }
        public string sourceSystemNum { get; set; }
        public string documentType { get; set; }
        /// <summary>
        /// settleAmount is a string, so no rounding or numeric check happens here, and a caller
        /// must write it in the form the receiver expects.
        /// </summary>
        public string settleAmount { get; set; }
        public string merchantNumber { get; set; }
        public string merchantName { get; set; }
        public string storeName { get; set; }
        public string storeId { get; set; }
        public string operationUnit { get; set; }
        public string comments { get; set; }
        public string distributionChannel { get; set; }
        public string salesOrganization { get; set; }
        public string productGroup { get; set; }
        /// <summary>
        /// The list stays null until a caller assigns one, so readers should check it before
        /// iterating.
        /// </summary>
        public List<arSalesOrdersLinesList> arSalesOrdersLinesList { get; set; }
    }
}
