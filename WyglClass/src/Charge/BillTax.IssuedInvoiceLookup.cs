/*
 * Looks up charge payment rows and prepayment detail rows by a comma-separated ID list, which each
 * query passes as @IDs to dbo.f_splitstr with a comma separator and matches against its F1 column.
 * Two methods return the bill number and bill code of the matching uncanceled rows as a DataTable.
 * The other two return the matching uncanceled IDs joined back into one comma-separated string.
 * Each call builds its own table and parameter list, so the methods share no state and can be
 * called in any order.
 */
using System.Data;
using System.Data.SqlClient;
using BelleRia.Base;
using DataSource = BelleRia.DataSource;
using System.Linq;

namespace WyglClass.Charge
{
    /// <summary>
    /// 发票相关的
    /// </summary>
    public partial class BillTax
    {
        /// <summary>
        /// 根据款项ID 获取该收费款项关联的 已开的发票
        /// </summary>
        public DataTable GetYBillInfoBYChargePaymentID(string IDs)
        {
            DataTable dt = new DataTable();
            ParameterList p = new ParameterList();
            p.addParameter("@IDs", SqlDbType.VarChar, 0, IDs);
            // Rows whose IsCanceled is NULL are left out here, because NULL=0 is not true in SQL.
            string strSql = @" select a.BillNo,a.BillCode from Wygl_Charge_ChargePayment a with(nolock) where a.ID in (SELECT F1 FROM dbo.f_splitstr(@IDs,','))  and a.IsCanceled=0  ";
            DataSource.Query(strSql, p, dt);
            return dt;
        }
        /// <summary>
        /// 根据款项ID 获取该预收款项关联的 已开的发票
        /// </summary>
        public DataTable GetYBillInfoBYChargePreID(string IDs)
        {
            DataTable dt = new DataTable();
            ParameterList p = new ParameterList();
            p.addParameter("@IDs", SqlDbType.VarChar, 0, IDs);
            // Unlike the payment query, isnull lets rows with a NULL IsCanceled count as
            // uncanceled.
            string strSql = @" select a.BillNum,a.BillCode from Wygl_Charge_PrePaymentDetail a with(nolock)  where a.ID in (SELECT F1 FROM dbo.f_splitstr(@IDs,','))  and isnull(a.IsCanceled,0)=0 ";
            DataSource.Query(strSql, p, dt);
            return dt;
        }
        /// <summary>
        /// 根据参数条件查询一次应收关联的费款项
        /// </summary>
        public string GetChargePaymentID(string IDs)
        {
            DataTable dt = new DataTable();
            ParameterList p = new ParameterList();
            string ChargePaymentIDs = "";
            p.addParameter("@IDs", SqlDbType.VarChar, 0, IDs);
            // FOR XML PATH('') concatenates ','+ID for each row, and stuff then drops the leading
            // comma, so IDs 5 and 9 give "5,9".
            string strSql = @" select stuff((select ','+cast(a.ID as varchar(100)) from Wygl_Charge_ChargePayment a with(nolock) left join  Wygl_Charge_ChargePayment b  with(nolock)  on a.ID=b.RefPaymentID and b.IsCanceled=0 and b.SubjectCode='300125'  where a.ID in (SELECT F1 FROM dbo.f_splitstr(@IDs,','))  and a.IsCanceled=0 FOR xml PATH('')), 1, 1, '')  as ChargePaymentID ";
            DataSource.Query(strSql, p, dt);
            if (dt.Rows.Count > 0)
            {
                // If no ID matches, the subquery yields NULL, and that NULL is the value passed to
                // CNullToStr.
                ChargePaymentIDs = PublicFuction.CNullToStr(dt.Rows[0][0]);
            }
            return ChargePaymentIDs;
        }
        /// <summary>
        /// 根据参数条件查询预收关联的费款项
        /// </summary>
        public string GetChargePreID(string IDs)
        {
            DataTable dt = new DataTable();
            ParameterList p = new ParameterList();
            string ChargePaymentIDs = "";
            p.addParameter("@IDs", SqlDbType.VarChar, 0, IDs);
            // Same concatenation as the payment query, but rows with a NULL IsCanceled count as
            // uncanceled.
            string strSql = @" select stuff((select ','+cast(a.ID as varchar(100)) from Wygl_Charge_PrePaymentDetail a with(nolock) left join  Wygl_Charge_PrePaymentDetail b  with(nolock)  on a.ID=b.RefPrePaymentID and isnull(b.IsCanceled,0)=0 and b.SubjectCode='300125'  where a.ID in (SELECT F1 FROM dbo.f_splitstr(@IDs,','))  and isnull(a.IsCanceled,0)=0 FOR xml PATH('')), 1, 1, '')  as ChargePaymentID ";
            DataSource.Query(strSql, p, dt);
            if (dt.Rows.Count > 0)
            {
                ChargePaymentIDs = PublicFuction.CNullToStr(dt.Rows[0][0]);
            }
            return ChargePaymentIDs;
        }
    }
}
