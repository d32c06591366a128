/*
 * Reads one arrival bill by ID and copies the first row into an ArrivalBillEntity. A LEFT JOIN to
 * CRM_PurveyCompany supplies the supplier's name.
 */
using System.Data;
using BelleRia.Base;

namespace WyglClass.StoreHouse
{
    /// <summary>Arrival bills (SH_MaterialArrivalBill).</summary>
    public class ArrivalBill
    {
        /// <summary>The arrival bill with its supplier's name; an empty entity when there is none.</summary>
        public ArrivalBillEntity Query(long ID)
        {
            // The LEFT JOIN keeps the bill even when its PurveyID matches no supplier, in which
            // case CompanyName is NULL.
            string sql = @"SELECT a.ID, a.BillNo, a.StoreHouseID, a.PurveyID, b.CompanyName FROM SH_MaterialArrivalBill a WITH(NOLOCK)
                LEFT JOIN CRM_PurveyCompany b WITH(NOLOCK) ON a.PurveyID = b.ID WHERE a.ID = @ID";
            ParameterList pl = new ParameterList();
            pl.addParameter("@ID", SqlDbType.BigInt, 8, ID);
            DataTable dt = new DataTable();
            BelleRia.DataSource.Query(sql, pl, dt);
            // The entity is created before the row check, so a missing ID still returns an entity
            // with ArrivalBillEntity's defaults, never null.
            ArrivalBillEntity e = new ArrivalBillEntity();
            if (dt.Rows.Count > 0)
            {
                DataRow r = dt.Rows[0];
                e.ID = PublicFuction.CNullToInt64(r["ID"]);
                e.BillNo = PublicFuction.CNullToStr(r["BillNo"]);
                e.StoreHouseID = PublicFuction.CNullToInt64(r["StoreHouseID"]);
                e.PurveyID = PublicFuction.CNullToInt64(r["PurveyID"]);
                e.PurveyName = PublicFuction.CNullToStr(r["CompanyName"]);
            }
            return e;
        }
    }
}
