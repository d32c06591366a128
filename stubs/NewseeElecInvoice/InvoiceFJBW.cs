// Stand-in for the e-invoice provider library (namespace Newsee.ElecInvoice; the files also import it as
// Obtelix.ElecInvoice). The provider and the tax platform behind it are outside; this issues the invoice through
// the TaxPlatform stand-in from the request it gets and answers in the shape the callers read.
using System;

namespace Newsee.ElecInvoice
{
    public class InvoiceFJBW : InvoiceClient
    {
        public InvoiceFJBW() { }
        public InvoiceFJBW(string taxCode, string addressPhone, string bankAccount, string remark, string kpr, string fhr, string skr, string mobilePhone)
            : base(taxCode, addressPhone, bankAccount, remark, kpr, fhr, skr, mobilePhone) { }
        public InvoiceFJBW(string yfphm, string yfpdm, string taxCode, string addressPhone, string bankAccount)
            : base(yfphm, yfpdm, taxCode, addressPhone, bankAccount) { }

        public DZFPResponse PostDZFPBillInfoFJ(string FPQQLSH, string billTitle, string paymentIDs, string preIDs, string SessionID, int DBID)
        {
            try
            {
                var inv = Issue(FPQQLSH, billTitle, paymentIDs, preIDs, DBID);
                return new DZFPResponse { ReturnCode = 0, ReturnMsg = "开票成功", BillCode = inv.InvoiceCode, BillNum = inv.InvoiceNo,
                    BillType = "026", BillDate = inv.InvoiceDate, BillPDFUrl = inv.PdfUrl, BillJPGUrl = inv.JpgUrl };
            }
            catch (ArgumentException ex) { return new DZFPResponse { ReturnCode = -1, ReturnMsg = ex.Message }; }
        }
    }
}
