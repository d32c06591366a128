// Stand-in for the e-invoice provider library (namespace Newsee.ElecInvoice; the files also import it as
// Obtelix.ElecInvoice). The provider and the tax platform behind it are outside; this issues the invoice through
// the TaxPlatform stand-in from the request it gets and answers in the shape the callers read.
using System;
using TaxPlatform;

namespace Newsee.ElecInvoice
{
    public class InvoiceNuonuo : InvoiceClient
    {
        public InvoiceNuonuo(string taxCode, string addressPhone, string bankAccount, string remark, string kpr, string fhr, string skr, string mobilePhone)
            : base(taxCode, addressPhone, bankAccount, remark, kpr, fhr, skr, mobilePhone) { }

        public QueryElectricKpResult PostDZFPBillInfoCxfServerKp(string FPQQLSH, string billTitle, string paymentIDs, string preIDs, string SessionID, int DBID, int kind)
        {
            try
            {
                // This client has no original invoice of its own: a request on payments that still carry a live blue
                // invoice (a red flush names the payments of the original) asks to reverse it.
                var req = new Request(paymentIDs, preIDs, DBID);
                var orig = req.BillNum == "" ? null : Platform.FindByNumber(req.BillCode, req.BillNum);
                bool red = orig != null && !orig.Red && !orig.Reversed;
                var inv = Platform.Issue(FPQQLSH, req.Seller, billTitle, red ? orig.InvoiceNo : null, red ? orig.InvoiceCode : null, req.Amount, KPR);
                return new QueryElectricKpResult { result = "success", taxNo = inv.SellerTaxNo, identity = FPQQLSH,
                    list = new[] { new QueryElectricKpItem { c_fphm = inv.InvoiceNo, c_fpdm = inv.InvoiceCode, c_url = inv.PdfUrl,
                        c_jpg_url = inv.JpgUrl, c_fpqqlsh = FPQQLSH, c_status = "2", c_resultmsg = "开票成功" } } };
            }
            catch (ArgumentException ex) { return new QueryElectricKpResult { result = "failure", errorMsg = ex.Message, list = new QueryElectricKpItem[0] }; }
        }
    }
}
