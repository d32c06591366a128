using System.Data;

namespace WyglClass.StoreHouse
{
    /// <summary>Store houses (SH_StoreHouse).</summary>
    public class StoreHouse
    {
        /// <summary>Store houses matching the caller's condition (" AND ..." or empty), by code.</summary>
        public DataTable QueryStoreHouse(string strWhere)
        {
            // WHERE 1=1 lets strWhere begin with " AND"; an empty strWhere returns every store
            // house.
            string sql = "SELECT a.* FROM SH_StoreHouse a WITH(NOLOCK) WHERE 1=1 " + strWhere + " ORDER BY a.StoreHouseCode";
            DataTable dt = new DataTable();
            BelleRia.DataSource.Query(sql, null, dt);
            return dt;
        }
    }
}
