/*
 * Carries a house's seller tax setting as settable properties: company, tax number, address, phone
 * and bank details, the App* connection values, the invoice type and terminal code, and a Quota.
 */
namespace WyglClass.Charge
{
    /// <summary>Seller tax setting of a house (Wygl_System_TaxSetting) used to issue e-invoices.</summary>
    public class HouseTaxInfo
    {
        public long PrecinctID { get; set; }
        public string CompanyName { get; set; }
        public string TaxNo { get; set; }
        public string Address { get; set; }
        public string LinkPhone { get; set; }
        public string BankName { get; set; }
        public string BankNo { get; set; }
        public string AppIPAddress { get; set; }
        public string AppID { get; set; }
        public string AppKey { get; set; }
        public string AppDepartment { get; set; }
        /// <summary>
        /// Quota is a decimal, and nothing in this class limits its range.
        /// </summary>
        public decimal Quota { get; set; }
        public string DzfpType { get; set; }
        public string InvoiceTerminalCode { get; set; }
    }
}
