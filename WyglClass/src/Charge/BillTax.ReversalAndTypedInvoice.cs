using System;
using System.Data;
using System.Data.SqlClient;
using BelleRia;
using BelleRia.Ado;
using BelleRia.Base;
using Newsee.ElecInvoice;

namespace WyglClass.Charge
{
    /// <summary>
    /// A reversal's request serial and write-back, and the issue of a typed (paper or special VAT) invoice.
    /// </summary>
    public partial class BillTax
    {
        static BelleRia.Log.ILogger dbLog = new BelleRia.Log.DBLogger();

        /// <summary>
        /// Returns the request serial of an earlier reversal of this bill that has not been booked (Bill_DzBillInfo,
        /// IsBill=0, remark naming the original code and number), so a repeated reversal reuses it at the provider
        /// instead of issuing a second red invoice; otherwise the serial passed in.
        /// </summary>
        private string GetFpqqlshByBillNum(string BillNum, string BillCode, string BillType, string Fpqqlsh, int DBID)
        {
            ParameterList ParamList = new ParameterList();
            ParamList.addParameter("@Code", SqlDbType.VarChar, 1000, "%对应正数发票代码:%" + PublicFuction.CNullToStr(BillCode) + "%");
            ParamList.addParameter("@Num", SqlDbType.VarChar, 1000, "%号码:%" + PublicFuction.CNullToStr(BillNum) + "%");
            string strSql = "SELECT Fpqqlsh FROM Bill_DzBillInfo WHERE IsBill=0 AND Fpqqlsh<>'' AND Remark LIKE @Code AND Remark LIKE @Num ORDER BY ID DESC";
            DataTable dt = new DataTable();
            if (DBID > 1)
            {
                string ConnStr = SubConnStringRouteByDBID(DBID);
                if (ConnStr == "") throw new Exception("参数[" + "分区数据库编号" + "]未找到对应的分区数据库链接");
                DataSource.Query(new SqlConnection(PublicFuction.Decrypt(ConnStr)), strSql, ParamList, dt);
            }
            else
            {
                DataSource.Query(strSql, ParamList, dt);
            }
            return dt.Rows.Count > 0 ? PublicFuction.CNullToStr(dt.Rows[0]["Fpqqlsh"]) : Fpqqlsh;
        }

        /// <summary>
        /// Write-back of a reversal by a fully digital invoice: the bills of the listed request serials
        /// (comma-separated) are pointed at the invoice that replaces them.
        /// </summary>
        private void ChargeBack(string chargeBacklist, string BillNum, string BillCode, string BillType)
        {
            foreach (string fpqqlsh in chargeBacklist.Split(','))
            {
                if (fpqqlsh.Trim() == "") continue;
                ParameterList ParamList = new ParameterList();
                ParamList.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, fpqqlsh.Trim());
                ParamList.addParameter("@BillNum", SqlDbType.VarChar, 1000, BillNum);
                ParamList.addParameter("@BillCode", SqlDbType.VarChar, 1000, BillCode);
                ParamList.addParameter("@BillType", SqlDbType.VarChar, 10, BillType);
                DataSource.Execute("UPDATE Bill_BillUsed SET ChargeBackBillNum=@BillNum, ChargeBackBillCode=@BillCode, ChargeBackBillType=@BillType WHERE Fpqqlsh=@Fpqqlsh", ParamList);
            }
        }

        /// <summary>
        /// Issues an invoice of the given kind (invType above 1, e.g. a paper or special VAT invoice) through the
        /// provider's typed call (BaiWang or GuoXin, the two providers whose retry in BillInputAgain knows the kind), saves it through Wygl_APP_Bill_InputSave and returns the saved bill's ID.
        /// Throws with the provider's or the procedure's message on failure.
        /// </summary>
        public string PostBillInfo(string FPQQLSH, string CustomerName, string CustomerTaxCode, string CustomerAddressPhone, string CustomerBankAccount,
            string Remark, string ChargePaymentID, string ChargePreID, string kPRUserName, string fHRUserName, string sKRUserName, string MobilePhone,
            string SessionID, string UnitValue, int IsAlipayCharge, int invType)
        {
            string BillNum, BillCode, BillJPGUrl = "", BillPDFUrl = "";
            // The typed (paper or special VAT) invoice goes through BaiWang when the setting names it, else GuoXin.
            if (PublicFuction.CNullToInt(new SystemParamValue().getParamValue("3035200605", "8")) == 10)
            {
                InvoiceBaiWang baiwang = new InvoiceBaiWang(CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark, kPRUserName, fHRUserName, sKRUserName, MobilePhone);
                com.baiwang.bop.response.entity.InvoiceOpenResponse bw = baiwang.PostDZFPBillInfoBw(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID, SessionID, 0, invType, UnitValue, "");
                if (PublicFuction.CNullToStr(bw.invoiceNo) == "")
                {
                    throw new Exception(bw.message + "[" + bw.code + "]");
                }
                BillNum = bw.invoiceNo;
                BillCode = bw.invoiceCode;
            }
            else
            {
                InvoiceGuoxin guoxin = new InvoiceGuoxin(CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark, kPRUserName, fHRUserName, sKRUserName, MobilePhone);
                GxDZFPResponse result = guoxin.PostBillInfoSL(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID, SessionID, invType, 0, UnitValue);
                if (result.ReturnCode != 0)
                {
                    throw new Exception(result.ReturnMsg + "[" + result.ReturnCode + "]");
                }
                BillNum = result.BillNum;
                BillCode = result.BillCode;
                BillJPGUrl = result.BillJPGUrl;
                BillPDFUrl = result.BillPDFUrl;
            }
            ParameterList p = new ParameterList();
            p.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(BillNum));
            p.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(BillCode));
            p.addParameter("@BillType", SqlDbType.VarChar, 10, GetBillType(invType));
            p.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerName));
            p.addParameter("@ChargePaymentIDs", SqlDbType.VarChar, 0, ChargePaymentID);
            p.addParameter("@ChargePreIDs", SqlDbType.VarChar, 0, ChargePreID);
            p.addParameter("@SessionID", SqlDbType.VarChar, 1000, SessionID);
            p.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, BillJPGUrl);
            p.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, BillPDFUrl);
            p.addParameter("@BillRemark", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Remark));
            p.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerTaxCode));
            p.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerAddressPhone));
            p.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerBankAccount));
            p.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, FPQQLSH);
            p.addParameter("@OrderNo", SqlDbType.VarChar, 1000, FPQQLSH);
            p.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);
            DataTable dt = new DataTable();
            ReturnCode rc = DataSource.RunProc("Wygl_APP_Bill_InputSave", p, dt);
            if (rc.Code <= 0)
            {
                DoFailDzBillInfo(FPQQLSH, 0);
                throw new Exception(rc.Summary);
            }
            DeleteSessionID(SessionID);
            return dt.Rows.Count > 0 ? PublicFuction.CNullToStr(dt.Rows[0][0]) : "";
        }
    }
}
