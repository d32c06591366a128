// Stand-in for the e-invoice provider library (namespace Newsee.ElecInvoice; the files also import it as
// Obtelix.ElecInvoice). The provider and the tax platform behind it are outside; this issues the invoice through
// the TaxPlatform stand-in from the request it gets and answers in the shape the callers read.
using System;
using System.Data.SqlClient;
using TaxPlatform;

namespace Newsee.ElecInvoice
{
    public class InvoiceLeShui : InvoiceClient
    {
        public InvoiceLeShui() { }
        public InvoiceLeShui(string taxCode, string addressPhone, string bankAccount, string remark, string kpr, string fhr, string skr, string mobilePhone)
            : base(taxCode, addressPhone, bankAccount, remark, kpr, fhr, skr, mobilePhone) { }
        public InvoiceLeShui(string yfphm, string yfpdm, string taxCode, string addressPhone, string bankAccount)
            : base(yfphm, yfpdm, taxCode, addressPhone, bankAccount) { }

        public InvoicePdfResult PostDZFPBillInfoSL(string FPQQLSH, string billTitle, string paymentIDs, string preIDs, string SessionID, string unitValue, int DBID)
        {
            return PostDZFPBillInfoSL(FPQQLSH, billTitle, paymentIDs, preIDs, SessionID, unitValue, DBID, "", "", 0);
        }

        public InvoicePdfResult PostDZFPBillInfoSL(string FPQQLSH, string billTitle, string paymentIDs, string preIDs, string SessionID, string unitValue, int DBID, string email, string uid, int kind)
        {
            try { return Result(Issue(FPQQLSH, billTitle, paymentIDs, preIDs, DBID)); }
            catch (ArgumentException ex) { return new InvoicePdfResult { code = "500", msg = ex.Message }; }
        }

        /// <summary>The invoice issued for an order (request serial); objects stays empty when there is none.</summary>
        public InvoicePdfResult GetPdf(long precinctID, string a, string b, string orderNo, string c, string d, string e)
        {
            var inv = Platform.FindBySerial(orderNo);
            return inv == null ? new InvoicePdfResult { code = "404", msg = "未找到发票" } : Result(inv);
        }

        public InvoicePdfResult GetPdf(long precinctID, string a, string b, string orderNo, string c, string d, string e, SqlConnection cnn)
        {
            return GetPdf(precinctID, a, b, orderNo, c, d, e);
        }

        static InvoicePdfResult Result(IssuedInvoice inv)
        {
            return new InvoicePdfResult { code = "200", msg = "开票成功",
                objects = new InvoicePdfObject { invNo = inv.InvoiceNo, invCode = inv.InvoiceCode, pdfUrl = inv.PdfUrl, billGuid = inv.Serial } };
        }
    }
}
