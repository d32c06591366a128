// Stand-in for SQL Server: the T-SQL functions and operators that SQLite lacks or runs otherwise, registered with every SQLite connection
// (SqliteText writes the calls; dates are text 'yyyy-MM-dd HH:mm:ss.fff').
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace Stubs.SqlServer
{
    abstract class TSqlFunction : SqliteFunction
    {
        protected static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        protected static bool Null(object[] args) { return args.Any(a => a == null || a is DBNull); }
        protected static string S(object v) { return TSqlEngine.Text(v); }
        protected static double D(object v) { return Convert.ToDouble(TSqlEngine.Number(v) ?? 0.0, Invariant); }
        protected static int I(object v) { return (int)D(v); }
        protected static DateTime Date(object v) { return TSqlEngine.ParseDate(v) ?? throw new FormatException("Conversion failed when converting date and/or time from character string."); }
        protected static string Out(DateTime d) { return d.ToString("yyyy-MM-dd HH:mm:ss.fff", Invariant); }
        protected internal abstract object Run(object[] args);

        // An error inside SQLite's call goes to the session, which raises it when the statement returns.
        public sealed override object Invoke(object[] args)
        {
            try { return Run(args); }
            catch (Exception e)
            {
                if (TSqlEngine.Current != null) TSqlEngine.Current.Pending(e);
                return DBNull.Value;
            }
        }

        protected static readonly Regex Timestamp = new Regex(@"^\d{4}-\d{1,2}-\d{1,2}( \d{1,2}:\d\d(:\d\d(\.\d+)?)?)?$");
    }

    /// <summary>Text compares as SQL Server's case-insensitive collation does: without regard to case or trailing spaces.</summary>
    [SqliteFunction(Name = "TSQL", FuncType = FunctionType.Collation)]
    class TSqlCollation : SqliteFunction
    {
        /// <summary>
        /// Text is ordered by ordinal comparison with case folded, not by SQL Server's linguistic
        /// sort, so punctuation and accented letters can sort differently than under a
        /// case-insensitive collation.
        /// </summary>
        public override int Compare(string a, string b) { return string.Compare(a.TrimEnd(' '), b.TrimEnd(' '), StringComparison.OrdinalIgnoreCase); }
    }

    static class TSqlFunctions
    {
        /// <summary>+ as SQL Server runs it: text joins text, a number adds to a number (or to text that is one), and days to a date.</summary>
        public static object Add(object a, object b)
        {
            if (a == null || a is DBNull || b == null || b is DBNull) return DBNull.Value;
            bool textA = a is string, textB = b is string;
            if (textA && textB) return (string)a + (string)b;
            if (textA || textB)
            {
                string text = (string)(textA ? a : b);
                if (Regex.IsMatch(text, @"^\d{4}-\d\d-\d\d")) return TSqlEngine.ParseDate(text).Value.AddDays(Convert.ToDouble(textA ? b : a)).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                object number = TSqlEngine.Number(text);
                // Text that is neither a date nor a number is joined to the number here; SQL
                // Server converts the text to the number's type and raises a conversion error.
                if (number == null) return TSqlEngine.Text(a) + TSqlEngine.Text(b);
                if (textA) a = number; else b = number;
            }
            if (a is long && b is long) return (long)a + (long)b;
            return Convert.ToDouble(a, CultureInfo.InvariantCulture) + Convert.ToDouble(b, CultureInfo.InvariantCulture);
        }
    }

    [SqliteFunction(Name = "tsql_add", Arguments = 2, FuncType = FunctionType.Scalar)]
    class AddFunction : TSqlFunction
    {
        protected internal override object Run(object[] args) { return TSqlFunctions.Add(args[0], args[1]); }
    }

    /// <summary>-: numbers subtract; a date less a number is that many days earlier, a date less a date the days between.</summary>
    [SqliteFunction(Name = "tsql_sub", Arguments = 2, FuncType = FunctionType.Scalar)]
    class SubtractFunction : TSqlFunction
    {
        protected internal override object Run(object[] args)
        {
            if (Null(args)) return DBNull.Value;
            object a = args[0], b = args[1];
            if (a is string && Timestamp.IsMatch((string)a))
                return b is string && Timestamp.IsMatch((string)b) ? (Date(a) - Date(b)).TotalDays : (object)Out(Date(a).AddDays(-D(b)));
            // Text that is not a number counts as 0 here, where SQL Server raises a conversion
            // error.
            a = TSqlEngine.Number(a) ?? 0L;
            b = TSqlEngine.Number(b) ?? 0L;
            if (a is long && b is long) return (long)a - (long)b;
            return D(a) - D(b);
        }
    }

    /// <summary>Compares two values by SQL Server's type precedence: a number with text as numbers, text without regard to case.</summary>
    [SqliteFunction(Name = "tsql_cmp", Arguments = 2, FuncType = FunctionType.Scalar)]
    class CompareFunction : TSqlFunction
    {
        protected internal override object Run(object[] args)
        {
            if (Null(args)) return DBNull.Value;
            object a = args[0], b = args[1];
            if (a is string && b is string)
            {
                if (Timestamp.IsMatch((string)a) && Timestamp.IsMatch((string)b)) return (long)Date(a).CompareTo(Date(b));
                return (long)Math.Sign(string.Compare(((string)a).TrimEnd(' '), ((string)b).TrimEnd(' '), StringComparison.OrdinalIgnoreCase));
            }
            object na = TSqlEngine.Number(a), nb = TSqlEngine.Number(b);
            // A number against non-numeric text is compared as text here; SQL Server converts the
            // text to the number's type and fails.
            if (na == null || nb == null) return (long)Math.Sign(string.Compare(S(a), S(b), StringComparison.OrdinalIgnoreCase));
            return (long)D(na).CompareTo(D(nb));
        }
    }

    [SqliteFunction(Name = "tsql_len", Arguments = 1, FuncType = FunctionType.Scalar)]
    class LenFunction : TSqlFunction
    {
        protected internal override object Run(object[] args) { return Null(args) ? DBNull.Value : (object)(long)S(args[0]).TrimEnd(' ').Length; }
    }

    /// <summary>CHARINDEX(find, text[, start]): the 1-based place of find in text, 0 when it is not there.</summary>
    [SqliteFunction(Name = "tsql_charindex", Arguments = -1, FuncType = FunctionType.Scalar)]
    class CharIndexFunction : TSqlFunction
    {
        protected internal override object Run(object[] args)
        {
            if (Null(args)) return DBNull.Value;
            string text = S(args[1]);
            int start = args.Length > 2 ? Math.Max(I(args[2]) - 1, 0) : 0;
            return start > text.Length ? 0L : (long)(text.IndexOf(S(args[0]), start, StringComparison.OrdinalIgnoreCase) + 1);
        }
    }

    /// <summary>PATINDEX('%pattern%', text): the place of the first match of a LIKE pattern.</summary>
    [SqliteFunction(Name = "tsql_patindex", Arguments = 2, FuncType = FunctionType.Scalar)]
    class PatIndexFunction : TSqlFunction
    {
        protected internal override object Run(object[] args)
        {
            if (Null(args)) return DBNull.Value;
            string pattern = S(args[0]);
            var regex = new StringBuilder(pattern.StartsWith("%") ? "" : "^");
            foreach (Match m in Regex.Matches(pattern.Trim('%'), @"\[[^\]]*\]|%|_|."))
                regex.Append(m.Value == "%" ? ".*?" : m.Value == "_" ? "." : m.Value.StartsWith("[") && m.Value.Length > 1 ? m.Value.Replace("[^", "[^").Replace("\\", "\\\\") : Regex.Escape(m.Value));
            if (!pattern.EndsWith("%")) regex.Append("$");
            Match found = Regex.Match(S(args[1]), regex.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return found.Success ? (long)(found.Index + 1) : 0L;
        }
    }

    [SqliteFunction(Name = "tsql_stuff", Arguments = 4, FuncType = FunctionType.Scalar)]
    class StuffFunction : TSqlFunction
    {
        protected internal override object Run(object[] args)
        {
            if (args[0] is DBNull || args[1] is DBNull || args[2] is DBNull) return DBNull.Value;
            string text = S(args[0]);
            int start = I(args[1]) - 1, length = I(args[2]);
            // SQL Server also gives NULL when start is one past the end, as in STUFF('abc', 4, 0,
            // 'x'); here that call gives 'abcx'.
            if (start < 0 || start > text.Length || length < 0) return DBNull.Value;
            return text.Substring(0, start) + (args[3] is DBNull ? "" : S(args[3])) + text.Substring(Math.Min(text.Length, start + length));
        }
    }

    [SqliteFunction(Name = "tsql_right", Arguments = 2, FuncType = FunctionType.Scalar)]
    class RightFunction : TSqlFunction
    {
        protected internal override object Run(object[] args)
        {
            if (Null(args)) return DBNull.Value;
            string text = S(args[0]);
            // A negative count gives empty text here, where SQL Server raises an invalid length
            // error.
            int n = Math.Max(0, Math.Min(I(args[1]), text.Length));
            return text.Substring(text.Length - n);
        }
    }

    [SqliteFunction(Name = "tsql_reverse", Arguments = 1, FuncType = FunctionType.Scalar)]
    class ReverseFunction : TSqlFunction
    {
        protected internal override object Run(object[] args) { return Null(args) ? DBNull.Value : (object)new string(S(args[0]).Reverse().ToArray()); }
    }

    [SqliteFunction(Name = "tsql_replicate", Arguments = 2, FuncType = FunctionType.Scalar)]
    class ReplicateFunction : TSqlFunction
    {
        /// <summary>
        /// A negative count gives empty text here, where SQL Server returns NULL.
        /// </summary>
        protected internal override object Run(object[] args) { return Null(args) ? DBNull.Value : (object)string.Concat(Enumerable.Repeat(S(args[0]), Math.Max(0, I(args[1])))); }
    }

    [SqliteFunction(Name = "tsql_space", Arguments = 1, FuncType = FunctionType.Scalar)]
    class SpaceFunction : TSqlFunction
    {
        /// <summary>
        /// A negative count gives empty text here, where SQL Server returns NULL.
        /// </summary>
        protected internal override object Run(object[] args) { return Null(args) ? DBNull.Value : (object)new string(' ', Math.Max(0, I(args[0]))); }
    }

    [SqliteFunction(Name = "tsql_isnumeric", Arguments = 1, FuncType = FunctionType.Scalar)]
    class IsNumericFunction : TSqlFunction
    {
        protected internal override object Run(object[] args) { return Null(args) || TSqlEngine.Number(args[0]) == null ? 0L : 1L; }
    }

    /// <summary>ROUND(x, n[, truncate]): halves away from zero; n may be negative.</summary>
    [SqliteFunction(Name = "tsql_round", Arguments = -1, FuncType = FunctionType.Scalar)]
    class RoundFunction : TSqlFunction
    {
        protected internal override object Run(object[] args)
        {
            if (Null(args)) return DBNull.Value;
            decimal x = Convert.ToDecimal(D(args[0])), scale = (decimal)Math.Pow(10, I(args[1]));
            decimal r = args.Length > 2 && D(args[2]) != 0 ? decimal.Truncate(x * scale) / scale : Math.Round(x * scale, MidpointRounding.AwayFromZero) / scale;
            return args[0] is long ? (object)(long)r : (double)r;
        }
    }

    [SqliteFunction(Name = "tsql_floor", Arguments = 1, FuncType = FunctionType.Scalar)]
    class FloorFunction : TSqlFunction
    {
        /// <summary>
        /// The result is always a bigint here; SQL Server keeps the argument's type, so a float
        /// stays a float.
        /// </summary>
        protected internal override object Run(object[] args) { return Null(args) ? DBNull.Value : (object)(long)Math.Floor(D(args[0])); }
    }

    [SqliteFunction(Name = "tsql_ceiling", Arguments = 1, FuncType = FunctionType.Scalar)]
    class CeilingFunction : TSqlFunction
    {
        /// <summary>
        /// Always a bigint, as in FLOOR above, where SQL Server keeps the argument's type.
        /// </summary>
        protected internal override object Run(object[] args) { return Null(args) ? DBNull.Value : (object)(long)Math.Ceiling(D(args[0])); }
    }

    [SqliteFunction(Name = "tsql_power", Arguments = 2, FuncType = FunctionType.Scalar)]
    class PowerFunction : TSqlFunction
    {
        /// <summary>
        /// The result is always a float here; SQL Server returns the first argument's type, so
        /// POWER(2, 0.5) gives 1 there and about 1.414 here.
        /// </summary>
        protected internal override object Run(object[] args) { return Null(args) ? DBNull.Value : (object)Math.Pow(D(args[0]), D(args[1])); }
    }

    /// <summary>NEWID(): a new uniqueidentifier, as text (RecordCheck.CheckIOS orders by it to sample at random).</summary>
    [SqliteFunction(Name = "tsql_newid", Arguments = 0, FuncType = FunctionType.Scalar)]
    class NewIdFunction : TSqlFunction
    {
        protected internal override object Run(object[] args) { return Guid.NewGuid().ToString().ToUpperInvariant(); }
    }

    [SqliteFunction(Name = "tsql_getdate", Arguments = 0, FuncType = FunctionType.Scalar)]
    class GetDateFunction : TSqlFunction
    {
        protected internal override object Run(object[] args) { return Out(DateTime.Now); }
    }

    /// <summary>STRING_ESCAPE(text, 'json'): the text as it stands inside a JSON string.</summary>
    [SqliteFunction(Name = "tsql_string_escape", Arguments = 2, FuncType = FunctionType.Scalar)]
    class StringEscapeFunction : TSqlFunction
    {
        protected internal override object Run(object[] args)
        {
            if (args[0] is DBNull) return DBNull.Value;
            return Regex.Replace(S(args[0]).Replace("\\", "\\\\").Replace("\"", "\\\""), "[\\x00-\\x1f]", m => "\\u" + ((int)m.Value[0]).ToString("x4"));
        }
    }

    [SqliteFunction(Name = "tsql_concat", Arguments = -1, FuncType = FunctionType.Scalar)]
    class ConcatFunction : TSqlFunction
    {
        protected internal override object Run(object[] args) { return string.Concat(args.Select(a => a is DBNull ? "" : S(a))); }
    }

    /// <summary>CONVERT(type, value[, style]) and CAST(value AS type).</summary>
    [SqliteFunction(Name = "tsql_convert", Arguments = -1, FuncType = FunctionType.Scalar)]
    class ConvertFunction : TSqlFunction
    {
        protected internal override object Run(object[] args)
        {
            string type = S(args[0]);
            int style = args.Length > 2 && !(args[2] is DBNull) ? I(args[2]) : -1;
            // varchar without a length is varchar(30) in CONVERT and CAST.
            if (Regex.IsMatch(type, @"^n?(var)?char$")) type += "(30)";
            if (args.Length > 3 && !(args[1] is DBNull) && TSqlEngine.Number(args[1]) != null)
                return TSqlEngine.Coerce(D(args[1]).ToString("F" + I(args[3]), Invariant), type);
            return TSqlEngine.Coerce(args[1], type, style);
        }
    }

    abstract class DateFunction : TSqlFunction
    {
        protected static string Part(object p)
        {
            switch (S(p))
            {
                case "yy": case "yyyy": case "year": return "year";
                case "qq": case "q": case "quarter": return "quarter";
                case "mm": case "m": case "month": return "month";
                case "dy": case "y": case "dayofyear": return "dayofyear";
                case "dd": case "d": case "day": return "day";
                case "wk": case "ww": case "week": return "week";
                case "dw": case "w": case "weekday": return "weekday";
                case "hh": case "hour": return "hour";
                case "mi": case "n": case "minute": return "minute";
                case "ss": case "s": case "second": return "second";
                // An unknown part falls to millisecond here, where SQL Server rejects a datepart
                // it does not recognise.
                default: return "millisecond";
            }
        }
    }

    [SqliteFunction(Name = "tsql_dateadd", Arguments = 3, FuncType = FunctionType.Scalar)]
    class DateAddFunction : DateFunction
    {
        protected internal override object Run(object[] args)
        {
            if (Null(args)) return DBNull.Value;
            DateTime d = Date(args[2]);
            int n = I(args[1]);
            switch (Part(args[0]))
            {
                case "year": return Out(d.AddYears(n));
                case "quarter": return Out(d.AddMonths(3 * n));
                case "month": return Out(d.AddMonths(n));
                case "week": return Out(d.AddDays(7 * n));
                case "hour": return Out(d.AddHours(n));
                case "minute": return Out(d.AddMinutes(n));
                case "second": return Out(d.AddSeconds(n));
                case "millisecond": return Out(d.AddMilliseconds(n));
                default: return Out(d.AddDays(n));
            }
        }
    }

    /// <summary>DATEDIFF(part, start, end): the part's boundaries crossed from start to end.</summary>
    [SqliteFunction(Name = "tsql_datediff", Arguments = 3, FuncType = FunctionType.Scalar)]
    class DateDiffFunction : DateFunction
    {
        protected internal override object Run(object[] args)
        {
            if (Null(args)) return DBNull.Value;
            DateTime a = Date(args[1]), b = Date(args[2]);
            switch (Part(args[0]))
            {
                case "year": return (long)(b.Year - a.Year);
                case "quarter": return (long)((b.Year - a.Year) * 4 + (b.Month - 1) / 3 - (a.Month - 1) / 3);
                case "month": return (long)((b.Year - a.Year) * 12 + b.Month - a.Month);
                case "week": return (long)((b.Date.AddDays(-(int)b.DayOfWeek) - a.Date.AddDays(-(int)a.DayOfWeek)).Days / 7);
                case "hour": return (long)Math.Floor((Trim(b, TimeSpan.TicksPerHour) - Trim(a, TimeSpan.TicksPerHour)).TotalHours);
                case "minute": return (long)Math.Floor((Trim(b, TimeSpan.TicksPerMinute) - Trim(a, TimeSpan.TicksPerMinute)).TotalMinutes);
                case "second": return (long)Math.Floor((Trim(b, TimeSpan.TicksPerSecond) - Trim(a, TimeSpan.TicksPerSecond)).TotalSeconds);
                case "millisecond": return (long)(b - a).TotalMilliseconds;
                default: return (long)(b.Date - a.Date).Days;
            }
        }

        static DateTime Trim(DateTime d, long unit) { return new DateTime(d.Ticks - d.Ticks % unit); }
    }

    [SqliteFunction(Name = "tsql_datepart", Arguments = 2, FuncType = FunctionType.Scalar)]
    class DatePartFunction : DateFunction
    {
        protected internal override object Run(object[] args)
        {
            if (Null(args)) return DBNull.Value;
            DateTime d = Date(args[1]);
            switch (Part(args[0]))
            {
                case "year": return (long)d.Year;
                case "quarter": return (long)((d.Month - 1) / 3 + 1);
                case "month": return (long)d.Month;
                case "dayofyear": return (long)d.DayOfYear;
                // Week and weekday count as under SET DATEFIRST 7 whatever the session has set,
                // where SQL Server follows DATEFIRST.
                case "week": return (long)((d.DayOfYear + (int)new DateTime(d.Year, 1, 1).DayOfWeek - 1) / 7 + 1);
                case "weekday": return (long)d.DayOfWeek + 1;
                case "hour": return (long)d.Hour;
                case "minute": return (long)d.Minute;
                case "second": return (long)d.Second;
                case "millisecond": return (long)d.Millisecond;
                default: return (long)d.Day;
            }
        }
    }

    [SqliteFunction(Name = "tsql_datename", Arguments = 2, FuncType = FunctionType.Scalar)]
    class DateNameFunction : DateFunction
    {
        protected internal override object Run(object[] args)
        {
            if (Null(args)) return DBNull.Value;
            DateTime d = Date(args[1]);
            string part = Part(args[0]);
            return part == "month" ? d.ToString("MMMM", Invariant) : part == "weekday" ? d.DayOfWeek.ToString() : S(new DatePartFunction().Run(args));
        }
    }

    /// <summary>A scalar function of db/, run by the session whose statement calls it.</summary>
    [SqliteFunction(Name = "tsql_udf", Arguments = -1, FuncType = FunctionType.Scalar)]
    class UserFunction : TSqlFunction
    {
        protected internal override object Run(object[] args) { return TSqlEngine.Current.CallFunction(S(args[0]), args.Skip(1).ToArray()); }
    }

    /// <summary>tsql_var(name) and tsql_set(name, value): the variables of a SELECT @v = @v + x, read and set row by row.</summary>
    [SqliteFunction(Name = "tsql_var", Arguments = 1, FuncType = FunctionType.Scalar)]
    class VariableFunction : TSqlFunction
    {
        protected internal override object Run(object[] args) { return TSqlEngine.Current.RowVariable(S(args[0])); }
    }

    [SqliteFunction(Name = "tsql_set", Arguments = 2, FuncType = FunctionType.Scalar)]
    class SetVariableFunction : TSqlFunction
    {
        protected internal override object Run(object[] args) { return TSqlEngine.Current.SetRowVariable(S(args[0]), args[1]); }
    }

    [SqliteFunction(Name = "tsql_object_id", Arguments = -1, FuncType = FunctionType.Scalar)]
    class ObjectIdFunction : TSqlFunction
    {
        protected internal override object Run(object[] args) { return Null(args) ? DBNull.Value : TSqlEngine.Current.ObjectId(S(args[0])); }
    }
}
