using System;
using System.Data.SqlTypes;

namespace BelleRia.Base
{
    /// <summary>Dates as SQL Server takes them.</summary>
    public static partial class DateTimeExtend
    {
        /// <summary>The value as a date SQL Server can store (its minimum when empty or out of range).</summary>
        public static DateTime ToSqlDateTime(object value)
        {
            DateTime d = PublicFuction.CNullToDate(value);
            return d < SqlDateTime.MinValue.Value ? SqlDateTime.MinValue.Value : d;
        }

        public static string ToDateTimeString(DateTime value)
        {
            return value.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }
}
