using System;
using System.Collections.Generic;
using System.Data;
using BelleRia.Base;

namespace WyglClass
{
    /// <summary>
    /// Month-end closing of the store houses (System_MonthClosing, ClosingType 'SH'): one row per
    /// department of a store house, year and month; IsClosing 1 = closed.
    /// </summary>
    public class MonthClosing
    {
        /// <summary>True when the month of the date is closed for either store house.</summary>
        public static bool IsThisMonthClosing(string date, string storeHouseID, string storeHouseID2)
        {
            DateTime d;
            if (!DateTime.TryParse(date, out d)) return false;
            return CountClosing(d, storeHouseID, storeHouseID2, 1) > 0;
        }

        /// <summary>False when the month before the date was opened and not closed for either store house.</summary>
        public static bool IsLastMonthClosing(string date, string storeHouseID, string storeHouseID2)
        {
            DateTime d;
            if (!DateTime.TryParse(date, out d)) return true;
            return CountClosing(d.AddMonths(-1), storeHouseID, storeHouseID2, 0) == 0;
        }

        private static int CountClosing(DateTime d, string storeHouseID, string storeHouseID2, int isClosing)
        {
            string sql = @"SELECT COUNT(*) FROM System_MonthClosing a WITH(NOLOCK) INNER JOIN SH_StoreHouse b WITH(NOLOCK) ON a.DepartmentID = b.DepartmentID
                WHERE a.ClosingType = 'SH' AND a.ClosingYear = @Year AND a.ClosingMonth = @Month AND a.IsClosing = @IsClosing AND b.ID IN (@ID1, @ID2)";
            ParameterList pl = new ParameterList();
            pl.addParameter("@Year", SqlDbType.Int, 4, d.Year);
            pl.addParameter("@Month", SqlDbType.Int, 4, d.Month);
            pl.addParameter("@IsClosing", SqlDbType.Int, 4, isClosing);
            pl.addParameter("@ID1", SqlDbType.BigInt, 8, PublicFuction.CNullToInt64(storeHouseID));
            pl.addParameter("@ID2", SqlDbType.BigInt, 8, PublicFuction.CNullToInt64(storeHouseID2));
            DataTable dt = new DataTable();
            BelleRia.DataSource.Query(sql, pl, dt);
            return dt.Rows.Count > 0 ? PublicFuction.CNullToInt(dt.Rows[0][0]) : 0;
        }

        /// <summary>Opens the month (an unclosed row) for the store house's department unless it has a row already.</summary>
        public int DoPreMonthClosing(string year, string month, string userID, string storeHouseID)
        {
            string sql = @"INSERT INTO System_MonthClosing (DepartmentID, ClosingType, ClosingYear, ClosingMonth, IsClosing, UpdateUserID, UpdateDate)
                SELECT b.DepartmentID, 'SH', @Year, @Month, 0, @UserID, GETDATE() FROM SH_StoreHouse b WHERE b.ID = @ID
                AND NOT EXISTS (SELECT 1 FROM System_MonthClosing a WHERE a.DepartmentID = b.DepartmentID AND a.ClosingType = 'SH' AND a.ClosingYear = @Year AND a.ClosingMonth = @Month)";
            ParameterList pl = new ParameterList();
            pl.addParameter("@Year", SqlDbType.Int, 4, PublicFuction.CNullToInt(year));
            pl.addParameter("@Month", SqlDbType.Int, 4, PublicFuction.CNullToInt(month));
            pl.addParameter("@UserID", SqlDbType.BigInt, 8, PublicFuction.CNullToInt64(userID));
            pl.addParameter("@ID", SqlDbType.BigInt, 8, PublicFuction.CNullToInt64(storeHouseID));
            return BelleRia.DataSource.Execute(sql, pl).Code;
        }

        /// <summary>Sets IsClosing of the rows "1,2,..." to the state given ("1" closes); returns how many ids were set, negative on failure.</summary>
        public int DoMonthClosingByIDs(string ids, string date, string isClosing)
        {
            List<string> names = new List<string>();
            ParameterList pl = new ParameterList();
            foreach (string id in (ids ?? "").Split(','))
            {
                if (id.Trim().Length == 0) continue;
                names.Add("@ID" + names.Count);
                pl.addParameter(names[names.Count - 1], SqlDbType.BigInt, 8, PublicFuction.CNullToInt64(id));
            }
            if (names.Count == 0) return 0;
            DateTime d;
            pl.addParameter("@IsClosing", SqlDbType.Int, 4, PublicFuction.CNullToInt(isClosing));
            pl.addParameter("@UpdateDate", SqlDbType.DateTime, 8, DateTime.TryParse(date, out d) ? d : DateTime.Now);
            string sql = "UPDATE System_MonthClosing SET IsClosing = @IsClosing, UpdateDate = @UpdateDate WHERE ClosingType = 'SH' AND ID IN (" + string.Join(",", names) + ")";
            ReturnCode rc = BelleRia.DataSource.Execute(sql, pl);
            return rc.Code < 0 ? rc.Code : names.Count;
        }
    }
}
