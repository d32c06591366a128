// Stand-in for the e-invoice provider library (namespace Newsee.ElecInvoice; the files also import it as
// Obtelix.ElecInvoice). The provider and the tax platform behind it are outside; this issues the invoice through
// the TaxPlatform stand-in from the request it gets and answers in the shape the callers read.
using System;
using com.baiwang.bop.response.entity;

namespace Newsee.ElecInvoice
{
    public class InvoiceBaiWang : InvoiceClient
    {
        public InvoiceBaiWang() { }
        public InvoiceBaiWang(string taxCode, string addressPhone, string bankAccount, string remark, string kpr, string fhr, string skr, string mobilePhone)
            : base(taxCode, addressPhone, bankAccount, remark, kpr, fhr, skr, mobilePhone) { }
        public InvoiceBaiWang(string yfphm, string yfpdm, string taxCode, string addressPhone, string bankAccount)
            : base(yfphm, yfpdm, taxCode, addressPhone, bankAccount) { }

        public InvoiceOpenResponse PostDZFPBillInfoBw(string FPQQLSH, string billTitle, string paymentIDs, string preIDs, string SessionID, int DBID, string unitValue)
        {
            return PostDZFPBillInfoBw(FPQQLSH, billTitle, paymentIDs, preIDs, SessionID, DBID, 0, unitValue, "");
        }

        public InvoiceOpenResponse PostDZFPBillInfoBw(string FPQQLSH, string billTitle, string paymentIDs, string preIDs, string SessionID, int DBID, int invType, string unitValue, string email)
        {
            try
            {
                var inv = Issue(FPQQLSH, billTitle, paymentIDs, preIDs, DBID);
                return new InvoiceOpenResponse { code = "0", message = "开票成功", requestId = FPQQLSH, invoiceNo = inv.InvoiceNo, invoiceCode = inv.InvoiceCode };
            }
            catch (ArgumentException ex) { return new InvoiceOpenResponse { code = "-1", message = ex.Message, requestId = FPQQLSH }; }
        }
    }
}
