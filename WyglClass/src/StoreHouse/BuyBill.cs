using System.Data;
using BelleRia.Base;

namespace WyglClass.StoreHouse
{
    /// <summary>Purchase bills (SH_MaterialBuyBill) as far as the stock-in bills write back to them.</summary>
    public class BuyBill
    {
        /// <summary>
        /// Writes the check state of stock-in bill BillID (approved or not) onto the purchase lines
        /// booked on it (SH_MaterialBuyBillDetail.CheckState), after approval and after its reversal.
        /// </summary>
        public ReturnCode ChangeCheckState(long BillID)
        {
            string sql = @"UPDATE SH_MaterialBuyBillDetail SET CheckState = (SELECT CASE WHEN s.IsCheck = 1 THEN 1 ELSE 0 END FROM SH_StoreHouseBill s WHERE s.ID = @BillID)
                WHERE StoreHouseBillID = @BillID";
            ParameterList pl = new ParameterList();
            pl.addParameter("@BillID", SqlDbType.BigInt, 8, BillID);
            ReturnCode rc = BelleRia.DataSource.Execute(sql, pl);
            if (rc.Code >= 0) rc.Code = 100;
            return rc;
        }
    }
}
