/*
 * Holds one sales-order line with quantity, unit price, amount and the rest all kept as strings,
 * so nothing here checks that they agree with each other.
 */
namespace WyglClass.Charge.Entity
{
    /// <summary>
    /// One line of a sales order.
    /// </summary>
    public class arSalesOrdersLinesList
    {
        public string lineNum { get; set; }
        public string amount { get; set; }
        public string quantity { get; set; }
        public string productNumber { get; set; }
        public string productName { get; set; }
        public string unitCode { get; set; }
        public string unitCodeName { get; set; }
        public string unitPrice { get; set; }
        public string comments { get; set; }
        public string incomeType { get; set; }
        public string status { get; set; }
    }
}
