/*
 * Closes the previous month's store records, either immediately when the caller passes the source
 * value "sdcf" or when today's day of the month appears in a comma-separated system parameter
 * list. MonthClosing finds that month's unclosed rows of closing type SH, joins their IDs and
 * hands them to DoMonthClosingByIDs with the current time, returning that call's result.
 */
using System;
using BelleRia.Base;

using System.Web;
using BelleRia;
using System.Data;
namespace WyglClass.StoreHouse
{
    public class StoreHouseAutoMonthClosing
    {
        public int AutoMonthClosing(string source)
        {
            // Any other source, including null or empty, goes through the day-of-month schedule
            // check instead.
            if(!string.IsNullOrEmpty(source)&&source=="sdcf")
            {
                return MonthClosing();

            }
            else
            {
                string day = PublicFuction.CNullToStr( new BelleRia.Ado.SystemParamValue().getParamValue("30502007", "11"));

                if (!string.IsNullOrEmpty(day))
                {
                    // A value such as "1,15" runs the closing on the 1st and 15th; the first
                    // matching entry returns at once.
                    foreach (var tempDay in day.Split(','))
                    {
                        if (PublicFuction.CNullToInt(tempDay) == DateTime.Now.Day)
                        {
                            return MonthClosing();
                        }
                    }
                }
                return 0;
            }
           
        }

        public int MonthClosing()
        {
            try
            {
                // The target is the previous month: in January the year drops by one and the month
                // becomes "12", while March gives month "2" with no leading zero.
                string year = DateTime.Now.Month == 1 ? DateTime.Now.AddYears(-1).Year.ToString() : DateTime.Now.Year.ToString();
                string month = DateTime.Now.Month != 1 ? DateTime.Now.AddMonths(-1).Month.ToString() : "12";

                string sqlselect = "SELECT a.ID FROM system_monthclosing a with(nolock) LEFT JOIN System_Department b  with(nolock)  ON a.DepartmentID = b.DepartmentID LEFT JOIN System_Users c   with(nolock) ON a.UpdateUserID = c.UserID Where 1 = 1 " +
                "AND ClosingType = 'SH' and a.ClosingYear = '"+year+"' and a.ClosingMonth = '"+month+"' and a.IsClosing = 0 Order By A.ClosingYear desc, A.ClosingMonth desc";

                DataTable dt = new DataTable();
                BelleRia.DataSource.Query(sqlselect, null, dt);
                string IDs = "";
                if (dt != null && dt.Rows.Count > 0)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        IDs += dr["ID"].ToString() + ",";
                    }
                }
                if (IDs.Length > 0)
                {
                    // Drops the trailing comma, so rows 5 and 9 give "5,9".
                    IDs = IDs.Substring(0, IDs.Length - 1);
                    int result = new WyglClass.MonthClosing().DoMonthClosingByIDs(IDs, DateTime.Now.ToString(), "1");
                    return result;
                }
                else return 0;

             
            }
            catch
            {
                // Any exception from the query or the closing returns -1, which callers can tell
                // apart from 0 for nothing closed.
                return -1;
            }
            
        }
    }
}
