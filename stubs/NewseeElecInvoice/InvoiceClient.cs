// Stand-in for the e-invoice provider library (namespace Newsee.ElecInvoice; the files also import it as
// Obtelix.ElecInvoice). The provider and the tax platform behind it are outside; this issues the invoice through
// the TaxPlatform stand-in from the request it gets and answers in the shape the callers read.
using System;
using System.Data.SqlClient;
using BelleRia.Base;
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

        /// <summary>Issues through the platform the request read from the database (see <see cref="Request"/>); the refusal
        /// message comes back in the exception.</summary>
        protected IssuedInvoice Issue(string serial, string billTitle, string paymentIDs, string preIDs, int DBID)
        {
            var req = new Request(paymentIDs, preIDs, DBID);
            return Platform.Issue(serial, req.Seller, billTitle, YFPHM, YFPDM, req.Amount, KPR);
        }

        /// <summary>What the provider takes from the database that DBID names (0 and 1: the main one; above 1: the partition
        /// that Wygl_System_SubConnConfig names): the amount of the payments and prepayments named, the seller of the tax
        /// setting of their estate, and the invoice they already carry (number and code, "" when none).</summary>
        protected class Request
        {
            public string Seller = "", BillNum = "", BillCode = "";
            public decimal Amount;

            public Request(string paymentIDs, string preIDs, int DBID)
            {
                string main = SysConfig.ConnectionString, conn = main;
                if (DBID > 1)
                    using (var cnn = new SqlConnection(main))
                        conn = PublicFuction.Decrypt(Scalar(cnn, "SELECT ConnString FROM Wygl_System_SubConnConfig WHERE DBID = @DBID", "@DBID", DBID));
                using (var cnn = new SqlConnection(conn))
                {
                    var cmd = new SqlCommand("SELECT PrecinctID, ChargePaid, BillNo, BillCode FROM Wygl_Charge_ChargePayment WHERE ID IN (SELECT F1 FROM dbo.f_splitstr(@PaymentIDs, ','))"
                        + " UNION ALL SELECT PrecinctID, OccurBalance, BillNum, BillCode FROM Wygl_Charge_PrePaymentDetail WHERE ID IN (SELECT F1 FROM dbo.f_splitstr(@PreIDs, ','))", cnn);
                    cmd.Parameters.AddWithValue("@PaymentIDs", paymentIDs ?? "");
                    cmd.Parameters.AddWithValue("@PreIDs", preIDs ?? "");
                    cnn.Open();
                    object precinct = null;
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            if (precinct == null && !r.IsDBNull(0)) precinct = r.GetValue(0);
                            if (!r.IsDBNull(1)) Amount += Convert.ToDecimal(r.GetValue(1));
                            if (BillNum == "" && !r.IsDBNull(2)) { BillNum = r.GetValue(2).ToString(); BillCode = r.IsDBNull(3) ? "" : r.GetValue(3).ToString(); }
                        }
                    if (precinct != null)
                        Seller = Scalar(cnn, "SELECT TOP 1 RTRIM(LTRIM(a.TaxNo)) FROM Wygl_System_TaxSetting a INNER JOIN System_Department b ON a.DepartmentID = b.DepartmentID"
                            + " INNER JOIN CRM_HouseInfo h ON h.DepartmentID = b.ID WHERE h.ID = @PrecinctID", "@PrecinctID", precinct);
                }
            }

            static string Scalar(SqlConnection cnn, string sql, string name, object value)
            {
                var cmd = new SqlCommand(sql, cnn);
                cmd.Parameters.AddWithValue(name, value);
                if (cnn.State != System.Data.ConnectionState.Open) cnn.Open();
                return Convert.ToString(cmd.ExecuteScalar());
            }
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
