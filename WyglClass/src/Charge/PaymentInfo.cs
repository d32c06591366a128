using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using BelleRia;
using BelleRia.Base;

namespace WyglClass.Charge
{
    /// <summary>
    /// 缴费信息
    /// </summary>
    public class PaymentInfo
    {
        /// <summary>
        /// 分区DBID获取分区数据库链接（加密串；主库 Wygl_System_SubConnConfig），找不到为空
        /// </summary>
        public string SubConnStringRouteByDBID(string DBID)
        {
            SqlConnection cnn = new SqlConnection(PublicFuction.Decrypt(ConfigurationManager.AppSettings["ConnectionString"]));
            ParameterList pl = new ParameterList();
            pl.addParameter("@DBID", SqlDbType.Int, 0, DBID);
            DataTable dt = new DataTable();
            DataSource.Query(cnn, "SELECT ConnString FROM Wygl_System_SubConnConfig with(nolock) WHERE DBID=@DBID", pl, dt);
            return dt.Rows.Count > 0 ? PublicFuction.CNullToStr(dt.Rows[0]["ConnString"]) : "";
        }

        /// <summary>
        /// Reverses a payment, e.g. when its e-invoice could not be issued (OpType "1": by bill). The callers
        /// cancel again on their error paths, so a refusal comes back in the ReturnCode and is not thrown.
        /// </summary>
        public ReturnCode PaymentCancel(long PaymentID, string OpType, int UserID)
        {
            ParameterList p = new ParameterList();
            p.addParameter("@RowID", SqlDbType.BigInt, 0, PaymentID);
            p.addParameter("@BillFlag", SqlDbType.VarChar, 2, OpType);
            p.addParameter("@ByBill", SqlDbType.Int, 0, 1);
            p.addParameter("@UserID", SqlDbType.Int, 0, UserID);
            return DataSource.RunProc("Charge_Calc_PaymentCancel", p);
        }
    }
}
