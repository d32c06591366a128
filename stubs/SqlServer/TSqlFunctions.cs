// Stand-in for SQL Server: T-SQL date functions that SQLite lacks, registered with every SQLite connection.
using System;
using System.Globalization;
using Mono.Data.Sqlite;

namespace Stubs.SqlServer
{
    /// <summary>YEAR(date): the year of a stored or computed date (dates are text in SQLite).</summary>
    [SqliteFunction(Name = "YEAR", Arguments = 1, FuncType = FunctionType.Scalar)]
    class YearFunction : SqliteFunction
    {
        public override object Invoke(object[] args) { return DatePart(args[0], d => d.Year); }

        internal static object DatePart(object value, Func<DateTime, int> part)
        {
            if (value == null || value is DBNull) return DBNull.Value;
            DateTime d;
            if (value is DateTime) return part((DateTime)value);
            return DateTime.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? (object)part(d) : DBNull.Value;
        }
    }

    /// <summary>MONTH(date).</summary>
    [SqliteFunction(Name = "MONTH", Arguments = 1, FuncType = FunctionType.Scalar)]
    class MonthFunction : SqliteFunction
    {
        public override object Invoke(object[] args) { return YearFunction.DatePart(args[0], d => d.Month); }
    }
}
