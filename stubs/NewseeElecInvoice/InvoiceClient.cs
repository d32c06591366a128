// Stand-in for the e-invoice provider library (namespace Newsee.ElecInvoice; the files also import it as
// Obtelix.ElecInvoice). The provider and the tax platform behind it are outside; this issues the invoice through
// the TaxPlatform stand-in from the request it gets and answers in the shape the callers read.
using System;
using TaxPlatform;

namespace Newsee.ElecInvoice
{
    /// <summary>What every provider client of the library holds: the buyer and drawer data given to its
    /// constructor, and the original invoice for a red (reversing) one.</summary>
    public abstract class InvoiceClient
    {
        protected string YFPHM, YFPDM, TaxCode, AddressPhone, BankAccount, Remark, KPR, FHR, SKR, MobilePhone;

        protected InvoiceClient() { }

        protected InvoiceClient(string taxCode, string addressPhone, string bankAccount, string remark,
            string kpr, string fhr, string skr, string mobilePhone)
        {
            TaxCode = taxCode; AddressPhone = addressPhone; BankAccount = bankAccount; Remark = remark;
            KPR = kpr; FHR = fhr; SKR = skr; MobilePhone = mobilePhone;
        }

        protected InvoiceClient(string yfphm, string yfpdm, string taxCode, string addressPhone, string bankAccount)
        {
            YFPHM = yfphm; YFPDM = yfpdm; TaxCode = taxCode; AddressPhone = addressPhone; BankAccount = bankAccount;
        }

        /// <summary>Issues through the platform; the refusal message comes back in the exception.</summary>
        protected IssuedInvoice Issue(string serial, string billTitle)
        {
            return Platform.Issue(serial, null, billTitle, YFPHM, YFPDM, 0, KPR);
        }

        /// <summary>Link of an issued invoice, by request serial.</summary>
        public string FPCFDZDZPT(string fpqqlsh, long billUsedID)
        {
            var inv = Platform.FindBySerial(fpqqlsh);
            return inv == null ? "" : inv.PdfUrl;
        }

        /// <summary>Link of an issued invoice, by the local bill (Bill_BillUsed) it was written to. The provider
        /// keeps that mapping in its own store, which the stand-in does not have: it finds nothing.</summary>
        public string FPCFDZDZPT(long billUsedID)
        {
            return "";
        }
    }
}
