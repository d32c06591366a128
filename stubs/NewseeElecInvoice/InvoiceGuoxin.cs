// Stand-in for the e-invoice provider library (namespace Newsee.ElecInvoice; the files also import it as
// Obtelix.ElecInvoice). The provider and the tax platform behind it are outside; this issues the invoice through
// the TaxPlatform stand-in from the request it gets and answers in the shape the callers read.
using System;

namespace Newsee.ElecInvoice
{
    public class InvoiceGuoxin : InvoiceClient
    {
        public InvoiceGuoxin(string taxCode, string addressPhone, string bankAccount, string remark, string kpr, string fhr, string skr, string mobilePhone)
            : base(taxCode, addressPhone, bankAccount, remark, kpr, fhr, skr, mobilePhone) { }
        public InvoiceGuoxin(string yfphm, string yfpdm, string taxCode, string addressPhone, string bankAccount)
            : base(yfphm, yfpdm, taxCode, addressPhone, bankAccount) { }

        public GxDZFPResponse PostDZFPBillInfo(string FPQQLSH, string billTitle, string paymentIDs, string preIDs, string SessionID)
        {
            return PostBillInfoSL(FPQQLSH, billTitle, paymentIDs, preIDs, SessionID, 0, 0, "");
        }

        /// <summary>invType above 1 names the bill type; otherwise the electronic type "026".</summary>
        public GxDZFPResponse PostBillInfoSL(string FPQQLSH, string billTitle, string paymentIDs, string preIDs, string SessionID, int invType, int DBID, string unitValue)
        {
            try
            {
                var inv = Issue(FPQQLSH, billTitle, paymentIDs, preIDs, DBID);
                return new GxDZFPResponse { ReturnCode = 0, ReturnMsg = "开票成功", BillCode = inv.InvoiceCode, BillNum = inv.InvoiceNo,
                    BillType = invType > 1 ? invType.ToString() : "026", BillPDFUrl = inv.PdfUrl, BillJPGUrl = inv.JpgUrl };
            }
            catch (ArgumentException ex) { return new GxDZFPResponse { ReturnCode = -1, ReturnMsg = ex.Message }; }
        }
    }
}
