using System.Data;
using BelleRia.Base;

namespace WyglClass.StoreHouse
{
    /// <summary>Material returns (SH_Material_Returned, SH_Material_Returned_Detail).</summary>
    public class MaterialReturned
    {
        /// <summary>1 when a return line refers to a line of the bill, else 0.</summary>
        public int IsRetunedBill(string BillID)
        {
            string sql = @"SELECT COUNT(*) FROM SH_Material_Returned_Detail a WITH(NOLOCK) INNER JOIN SH_StoreHouseBillDetail b WITH(NOLOCK) ON a.StoreHouseBillDetailID = b.ID
                WHERE b.StoreHouseBillID = @BillID";
            ParameterList pl = new ParameterList();
            pl.addParameter("@BillID", SqlDbType.BigInt, 8, PublicFuction.CNullToInt64(BillID));
            DataTable dt = new DataTable();
            BelleRia.DataSource.Query(sql, pl, dt);
            return dt.Rows.Count > 0 && PublicFuction.CNullToInt(dt.Rows[0][0]) > 0 ? 1 : 0;
        }
    }
}
