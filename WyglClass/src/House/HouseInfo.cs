/*
 * Looks up a house's short name in CRM_HouseInfo by its ID through the default BelleRia data
 * source.
 */
using System.Data;
using BelleRia;
using BelleRia.Base;

namespace WyglClass.House
{
    /// <summary>
    /// 房产信息 (CRM_HouseInfo)
    /// </summary>
    public class HouseInfo
    {
        /// <summary>
        /// 小区简称（分区路由的键）
        /// </summary>
        public string GetPrecinctShortName(long PrecinctID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@ID", SqlDbType.BigInt, 0, PrecinctID);
            DataTable dt = new DataTable();
            DataSource.Query("select HouseShortName from CRM_HouseInfo with (nolock) where ID = @ID", pl, dt);
            // A missing row gives "", so a caller cannot tell an unknown ID from a house whose
            // short name comes back empty.
            return dt.Rows.Count > 0 ? PublicFuction.CNullToStr(dt.Rows[0][0]) : "";
        }
    }
}
