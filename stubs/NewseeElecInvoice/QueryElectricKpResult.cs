// Stand-in for the e-invoice provider library (namespace Newsee.ElecInvoice; the files also import it as
// Obtelix.ElecInvoice). The provider and the tax platform behind it are outside; this issues the invoice through
// the TaxPlatform stand-in from the request it gets and answers in the shape the callers read.
namespace Newsee.ElecInvoice
{
    public class QueryElectricKpResult
    {
        public string result { get; set; }
        public string errorMsg { get; set; }
        public string taxNo { get; set; }
        public string identity { get; set; }
        public QueryElectricKpItem[] list { get; set; }
    }

    public class QueryElectricKpItem
    {
        public string c_fphm { get; set; }
        public string c_fpdm { get; set; }
        public string c_url { get; set; }
        public string c_jpg_url { get; set; }
        public string c_fpqqlsh { get; set; }
        public string c_status { get; set; }
        public string c_resultmsg { get; set; }
    }
}
