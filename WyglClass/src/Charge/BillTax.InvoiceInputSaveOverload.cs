/*
 * Adds a shorter DZFPBillInputSave overload to the partial BillTax class, which hands every
 * argument to a longer overload.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Data;

namespace WyglClass.Charge
{
    public partial class BillTax
    {
        public DataTable DZFPBillInputSave(string FPQQLSH, string CustomerName, string CustomerTaxCode, string CustomerAddressPhone, string CustomerBankAccount, string Remark, string ChargePaymentID, string ChargePreID, string kPRUserName, string fHRUserName, string sKRUserName, string MobilePhone, string SessionID, int IsAlipayCharge, int DBID,out string Message)
        {
            // The longer overload's two extra arguments are passed as empty strings, and both
            // Message and the returned table come straight from that call.
            return DZFPBillInputSave(FPQQLSH, CustomerName, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark, ChargePaymentID, ChargePreID, kPRUserName, fHRUserName, sKRUserName, MobilePhone, SessionID, IsAlipayCharge, DBID, "", "", out Message);
        }
    }
}
