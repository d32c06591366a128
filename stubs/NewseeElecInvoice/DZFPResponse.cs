// Stand-in for the e-invoice provider library (namespace Newsee.ElecInvoice; the files also import it as
// Obtelix.ElecInvoice). The provider and the tax platform behind it are outside; this issues the invoice through
// the TaxPlatform stand-in from the request it gets and answers in the shape the callers read.
namespace Newsee.ElecInvoice
{
    public class DZFPResponse
    {
        public int ReturnCode { get; set; }
        public string ReturnMsg { get; set; }
        public string BillCode { get; set; }
        public string BillNum { get; set; }
        public string BillType { get; set; }
        public string BillDate { get; set; }
        public string BillPDFUrl { get; set; }
        public string BillJPGUrl { get; set; }
    }
}
