/*
 * Pairs status and error text with a tax number, identity and an array of per-invoice items.
 */
namespace WyglClass.Charge
{
    /// <summary>CxfServerKp (provider 3) answer of an invoice query.</summary>
    public class QueryElectricKpResult
    {
        public string result { get; set; }
        public string errorMsg { get; set; }
        public string taxNo { get; set; }
        public string identity { get; set; }
        public QueryElectricKpItem[] list { get; set; }
    }
}
