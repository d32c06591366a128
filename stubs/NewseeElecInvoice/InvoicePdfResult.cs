// Stand-in for the e-invoice provider library (namespace Newsee.ElecInvoice; the files also import it as
// Obtelix.ElecInvoice). The provider and the tax platform behind it are outside; this issues the invoice through
// the TaxPlatform stand-in from the request it gets and answers in the shape the callers read.
namespace Newsee.ElecInvoice
{
    public class InvoicePdfResult
    {
        public string code { get; set; }
        public string msg { get; set; }
        public InvoicePdfObject objects { get; set; }
    }

    public class InvoicePdfObject
    {
        public string invNo { get; set; }
        public string invCode { get; set; }
        public string pdfUrl { get; set; }
        public string billGuid { get; set; }
    }
}
