// Stand-in for the e-invoice provider library (namespace Newsee.ElecInvoice; the files also import it as
// Obtelix.ElecInvoice). The provider and the tax platform behind it are outside; this issues the invoice through
// the TaxPlatform stand-in from the request it gets and answers in the shape the callers read.
using TaxPlatform;

namespace Newsee.ElecInvoice
{
    /// <summary>Tells the provider that an invoice was reversed: status 1 when the platform knows the invoice,
    /// 100 when it does not.</summary>
    public class RedFlushInvoice
    {
        public RedResult GetRedFlushInvoiceJson(string fphm, string fpdm)
        {
            var inv = Platform.FindByNumber(fpdm, fphm);
            return inv == null ? new RedResult { status = 100, msg = "发票不存在" } : new RedResult { status = 1, msg = "同步成功" };
        }
    }
}
