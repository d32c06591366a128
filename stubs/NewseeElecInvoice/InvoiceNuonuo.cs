// Stand-in for the e-invoice provider library (namespace Newsee.ElecInvoice; the files also import it as
// Obtelix.ElecInvoice). The provider and the tax platform behind it are outside; this issues the invoice through
// the TaxPlatform stand-in from the request it gets and answers in the shape the callers read.
using System;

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
                var inv = Issue(FPQQLSH, billTitle);
                return new QueryElectricKpResult { result = "success", taxNo = inv.SellerTaxNo, identity = FPQQLSH,
                    list = new[] { new QueryElectricKpItem { c_fphm = inv.InvoiceNo, c_fpdm = inv.InvoiceCode, c_url = inv.PdfUrl,
                        c_jpg_url = inv.JpgUrl, c_fpqqlsh = FPQQLSH, c_status = "2", c_resultmsg = "开票成功" } } };
            }
            catch (ArgumentException ex) { return new QueryElectricKpResult { result = "failure", errorMsg = ex.Message, list = new QueryElectricKpItem[0] }; }
        }
    }
}
