/*
 * Builds paged voucher-detail data and starts voucher generation through stored procedures, and
 * produces one numbered assist-item XML element at a time for a request body.
 * GetVoucherDetail_ForWH and DoVoucher_FS both read their filters from a Hashtable by key, add the
 * current system user, and call a procedure. GetAssistItem takes a row index into a table from
 * elsewhere and an item slot, and picks the table columns by the auxiliary item label. The static
 * logger, lock and dictionaries at the end are shared by every instance of the class.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WyglClass.Charge
{
    public partial class ExportUFIDAForWygl
    {


        /// <summary>
        /// Returns one page of detail rows, and through total the row count over all pages.
        /// </summary>
        public DataTable GetVoucherDetail_ForWH(int PageSize, int CurrentPage, Hashtable ht, out int total)
        {
            total = 0;
            DataTable dt = new DataTable();
            BelleRia.Base.ParameterList ls = new BelleRia.Base.ParameterList();
            // Each filter is read from ht by key and converted with the CNullTo helper that
            // matches its SQL type.
            ls.addParameter("@VoucherID", SqlDbType.BigInt, 0, BelleRia.Base.PublicFuction.CNullToInt64(ht["VoucherID"]));
            ls.addParameter("@PrecinctID", SqlDbType.BigInt, 0, BelleRia.Base.PublicFuction.CNullToInt64(ht["PrecinctID"]));
            ls.addParameter("@PaidBeginDate", SqlDbType.VarChar, 10, BelleRia.Base.PublicFuction.CNullToStr(ht["PaidBeginDate"]));
            ls.addParameter("@PaidEndDate", SqlDbType.VarChar, 10, BelleRia.Base.PublicFuction.CNullToStr(ht["PaidEndDate"]));
            ls.addParameter("@ChargeType", SqlDbType.Int, 0, BelleRia.Base.PublicFuction.CNullToInt(ht["ChargeType"]));
            ls.addParameter("@ItemClassID", SqlDbType.Int, 0, BelleRia.Base.PublicFuction.CNullToInt(ht["ItemClassID"]));
            ls.addParameter("@SquareType", SqlDbType.VarChar, 0, BelleRia.Base.PublicFuction.CNullToStr(ht["SquareType"]));
            ls.addParameter("@PayBankNo", SqlDbType.VarChar, 0, BelleRia.Base.PublicFuction.CNullToStr(ht["PayBankNo"]));
            ls.addParameter("@ChargeItemID", SqlDbType.VarChar, 0, BelleRia.Base.PublicFuction.CNullToStr(ht["ChargeItemID"]));
            ls.addParameter("@CalcStartDate", SqlDbType.VarChar, 10, BelleRia.Base.PublicFuction.CNullToStr(ht["CalcStartDate"]));
            ls.addParameter("@CalcEndDate", SqlDbType.VarChar, 10, BelleRia.Base.PublicFuction.CNullToStr(ht["CalcEndDate"]));
            ls.addParameter("@BeginClosingDay", SqlDbType.VarChar, 10, BelleRia.Base.PublicFuction.CNullToStr(ht["BeginClosingDay"]));
            ls.addParameter("@EndClosingDay", SqlDbType.VarChar, 10, BelleRia.Base.PublicFuction.CNullToStr(ht["EndClosingDay"]));
            // Paging is done by the procedure; PageSize and CurrentPage are passed through
            // unchanged.
            ls.addParameter("@PageSize", SqlDbType.Int, 0, PageSize);
            ls.addParameter("@CurrentPage", SqlDbType.Int, 0, CurrentPage);
            // The user comes from the logged-in system user, not from ht.
            ls.addParameter("@UserID", SqlDbType.BigInt, 0, BelleRia.Ado.SystemUsers.UserID);
            BelleRia.Base.ReturnCode result;
            DataSet ds = new DataSet();
            result = BelleRia.DataSource.RunProc("Charge_UFIDA_ChargePaidDetail_WH", ls, ds);
            if (ds != null)//返回总数是显示最后一行看不到
            {
                // Expects the procedure to return at least two tables: the total count sits in the
                // first cell of the second table, and a missing table or row throws here.
                total = BelleRia.Base.PublicFuction.CNullToInt(ds.Tables[1].Rows[0][0]);
            }
            // The first result table holds the rows of the requested page.
            return ds.Tables[0];
        }

        /// <summary>
        /// Runs the voucher-generation procedure for one precinct and check-date range and returns
        /// its return code; no data is read back.
        /// </summary>
        public BelleRia.Base.ReturnCode DoVoucher_FS(Hashtable ht)
        {
            BelleRia.Base.ParameterList ls = new BelleRia.Base.ParameterList();
            ls.addParameter("@PrecinctID", SqlDbType.BigInt, 0, BelleRia.Base.PublicFuction.CNullToInt64(ht["PrecinctID"]));
            ls.addParameter("@BeginCheckDate", SqlDbType.VarChar, 10, BelleRia.Base.PublicFuction.CNullToStr(ht["BeginCheckDate"]));
            ls.addParameter("@EndCheckDate", SqlDbType.VarChar, 10, BelleRia.Base.PublicFuction.CNullToStr(ht["EndCheckDate"]));
            // Voucher type code is always sent empty.
            ls.addParameter("@VouTypeCode", SqlDbType.VarChar, 200, "");
            ls.addParameter("@UserID", SqlDbType.BigInt, 0, BelleRia.Ado.SystemUsers.UserID);
            DataSet ds = new DataSet();
            BelleRia.Base.ReturnCode result = BelleRia.DataSource.RunProc("Charge_EAS_VoucherData_FS", ls);
            return result;
        }

        //获取请求中的XML报文的辅助项
        public string GetAssistItem(DataTable dt, int j, int i, string Type, string AuxiliaryItem)
        {
            // Builds one element whose name is chosen by Type and numbered i+1, so slot i=0 gives
            // asstActName1; row j of dt supplies the value.
            string text = string.Empty;
            if (Type == "asstActName")
            {
                // Name and Number elements keep a {0} placeholder that the label branches below
                // fill in.
                text = ("<asstActName" + (i + 1) + " xsi:type=\"xsd:string\" >{0}</asstActName" + (i + 1) + ">");
            }
            else if (Type == "asstActNumber")
            {
                text = ("<asstActNumber" + (i + 1) + " xsi:type=\"xsd:string\" >{0}</asstActNumber" + (i + 1) + ">");
            }
            else
            {
                // Any other Type yields an asstActTypeN element whose value is the escaped label
                // itself, complete with no placeholder.
                text = ("<asstActType" + (i + 1) + " xsi:type=\"xsd:string\" >" + System.Security.SecurityElement.Escape(AuxiliaryItem) + "</asstActType" + (i + 1) + ">");
            }

            // The label selects the columns; 项目 and 房号 both map to the department columns. A label
            // matching no branch leaves a literal {0} in Name and Number elements.
            if (AuxiliaryItem == "项目" || AuxiliaryItem == "房号")
            {
                if (Type == "asstActName")
                {
                    // Values pass through SecurityElement.Escape, so characters such as & and <
                    // become XML entities inside the element.
                    text = string.Format(text, System.Security.SecurityElement.Escape(BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[j]["NC_DepartmentName"])));
                }
                else if (Type == "asstActNumber")
                {
                    text = string.Format(text, System.Security.SecurityElement.Escape(BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[j]["NC_DepartmentCode"])));
                }
            }
            if (AuxiliaryItem == "分类")
            {
                if (Type == "asstActName")
                {
                    // 分类 reads the XJLL name and code columns.
                    text = string.Format(text, System.Security.SecurityElement.Escape(BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[j]["XJLLName"])));
                }
                else if (Type == "asstActNumber")
                {
                    text = string.Format(text, System.Security.SecurityElement.Escape(BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[j]["XJLLCode"])));
                }
            }
            if (AuxiliaryItem == "银行")
            {
                if (Type == "asstActName")
                {
                    // 银行 reads the bank name and bank code columns.
                    text = string.Format(text, System.Security.SecurityElement.Escape(BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[j]["BankName"])));
                }
                else if (Type == "asstActNumber")
                {
                    text = string.Format(text, System.Security.SecurityElement.Escape(BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[j]["BankCode"])));
                }
            }
            if (AuxiliaryItem == "银行账户")
            {
                if (Type == "asstActName")
                {
                    // 银行账户 uses the account itself as the name and BankAccountCode as the number.
                    text = string.Format(text, System.Security.SecurityElement.Escape(BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[j]["BankAccount"])));
                }
                else if (Type == "asstActNumber")
                {
                    text = string.Format(text, System.Security.SecurityElement.Escape(BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[j]["BankAccountCode"])));
                }
            }
            if (AuxiliaryItem == "客户")
            {
                if (Type == "asstActName")
                {
                    // 客户 reads the customer name and code columns.
                    text = string.Format(text, System.Security.SecurityElement.Escape(BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[j]["NC_CustomerName"])));
                }
                else if (Type == "asstActNumber")
                {
                    text = string.Format(text, System.Security.SecurityElement.Escape(BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[j]["NC_CustomerCode"])));
                }
            }
            return text;
        }

        /// <summary>
        /// Writes one message through a new SystemOperationLog.
        /// </summary>
        private void InsertSystemLog(string message)
        {
            BelleRia.Ado.SystemOperationLog log = new BelleRia.Ado.SystemOperationLog();
            log.add(message);
        }

        //日志类
        private static BelleRia.Log.ILogger dbLog = new BelleRia.Log.DBLogger();
        /// <summary>
        /// Static, so one lock object is shared by every instance.
        /// </summary>
        private static object _lock = new object();
        /// <summary>
        /// Both dictionaries are static and shared by every instance of the class.
        /// </summary>
        static Dictionary<string, string> DicPostData = new Dictionary<string, string>();
        static Dictionary<string, string> DicDateTime = new Dictionary<string, string>();
    }
}
