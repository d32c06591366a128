// Stand-in for the e-invoice provider library (namespace Newsee.ElecInvoice; the files also import it as
// Obtelix.ElecInvoice). The provider and the tax platform behind it are outside; this issues the invoice through
// the TaxPlatform stand-in from the request it gets and answers in the shape the callers read.
using System;

namespace Newsee.ElecInvoice
{
    public class InvoiceHY : InvoiceClient
    {
        public InvoiceHY() { }
        public InvoiceHY(string taxCode, string addressPhone, string bankAccount, string remark, string kpr, string fhr, string skr, string mobilePhone)
            : base(taxCode, addressPhone, bankAccount, remark, kpr, fhr, skr, mobilePhone) { }
        public InvoiceHY(string yfphm, string yfpdm, string taxCode, string addressPhone, string bankAccount)
            : base(yfphm, yfpdm, taxCode, addressPhone, bankAccount) { }

        public BussResult PostDZFPBillInfoHY(string FPQQLSH, string billTitle, string paymentIDs, string preIDs, string SessionID, int DBID)
        {
            try
            {
                var inv = Issue(FPQQLSH, billTitle, paymentIDs, preIDs, DBID);
                return new BussResult { result = "SUCCESS", msg = "开票成功", fp_hm = inv.InvoiceNo, fp_dm = inv.InvoiceCode, url = inv.PdfUrl };
            }
            catch (ArgumentException ex) { return new BussResult { result = "FAIL", msg = ex.Message }; }
        }
    }
}
