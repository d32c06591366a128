// Stand-in for the e-invoice provider library (namespace Newsee.ElecInvoice; the files also import it as
// Obtelix.ElecInvoice). The provider and the tax platform behind it are outside; this issues the invoice through
// the TaxPlatform stand-in from the request it gets and answers in the shape the callers read.
namespace Newsee.ElecInvoice
{
    public class RedResult
    {
        public int status { get; set; }
        public string msg { get; set; }
    }
}
