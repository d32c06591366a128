/*
 * Helpers shared by the data classes. The CNullTo* conversions go through IsNull and ToDecimal, so
 * null, DBNull or unparsable input becomes 0, "" or DateTime.MinValue instead of throwing. Encrypt
 * and Decrypt use AES with the default CBC mode under a fixed key and IV. GetRoleCode and
 * ConfirmRoleCode read and advance System_CodeRole counters through CodeRule, DatePart and TakeNo,
 * and PopMsg writes an alert script into the response.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace BelleRia.Base
{
    /// <summary>
    /// Conversions of nullable database values, the settings cipher, document numbering and page messages.
    /// </summary>
    public static partial class PublicFuction
    {
        private static bool IsNull(object o) { return o == null || o is DBNull; }

        public static string CNullToStr(object o) { return IsNull(o) ? "" : o.ToString(); }

        /// <summary>
        /// The value is read as a decimal and then truncated toward zero, so "12.9" gives 12; a
        /// value beyond the int range makes the cast throw OverflowException.
        /// </summary>
        public static int CNullToInt(object o) { return (int)ToDecimal(o); }

        public static long CNullToInt64(object o) { return (long)ToDecimal(o); }

        public static decimal CNullToDec(object o) { return ToDecimal(o); }

        public static DateTime CNullToDate(object o)
        {
            // DateTime.MinValue serves as "no date"; the formatting overload and CDateToEmpty test
            // for it.
            if (IsNull(o)) return DateTime.MinValue;
            if (o is DateTime) return (DateTime)o;
            DateTime d;
            // Text is parsed with the current culture, so which formats are accepted depends on
            // the server's culture settings.
            return DateTime.TryParse(o.ToString(), out d) ? d : DateTime.MinValue;
        }

        public static string CNullToDate(object o, string format)
        {
            DateTime d = CNullToDate(o);
            // A missing or unparsable date gives "" rather than the formatted MinValue.
            return d == DateTime.MinValue ? "" : d.ToString(format);
        }

        public static string CNullToDateString(object o) { return CNullToDate(o, "yyyy-MM-dd"); }

        /// <summary>
        /// This gives the same result as CNullToDateString.
        /// </summary>
        public static string CDateToStr(object o) { return CNullToDate(o, "yyyy-MM-dd"); }

        /// <summary>The text when it is a date, else "".</summary>
        public static string CDateToEmpty(string s) { return CNullToDate(s) == DateTime.MinValue ? "" : s; }

        public static int CStrToInt(string s) { return CNullToInt(s); }
        public static long CStrToInt64(string s) { return CNullToInt64(s); }
        public static decimal CStrToDec(string s) { return CNullToDec(s); }
        public static DateTime CStrToDate(string s) { return CNullToDate(s); }

        /// <summary>Doubles the single quotes so the text can stand inside a SQL string literal.</summary>
        public static string CStrToSqlStr(string s) { return s == null ? "" : s.Replace("'", "''"); }

        private static decimal ToDecimal(object o)
        {
            if (IsNull(o)) return 0;
            // Booleans map to 1 or 0, so bit columns convert to numbers.
            if (o is bool) return (bool)o ? 1 : 0;
            decimal d;
            // NumberStyles.Any with the invariant culture accepts separators, signs, parentheses
            // and exponents: "1,234.5" gives 1234.5 and "(5)" gives -5. Anything else gives 0.
            if (decimal.TryParse(o.ToString().Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out d)) return d;
            return 0;
        }

        // The product's own cipher is not known; settings are protected with AES under this key.
        private static readonly byte[] CipherKey = Encoding.UTF8.GetBytes("BelleRia.Settings.Key.2024.AES32");
        /// <summary>
        /// Every value is encrypted with the same key and IV, so equal plain text always gives
        /// equal cipher text; SystemUsers.GetUser relies on this to match stored encrypted phone
        /// numbers.
        /// </summary>
        private static readonly byte[] CipherIV = Encoding.UTF8.GetBytes("BelleRia.IV.0016");

        public static string Encrypt(string text)
        {
            // Empty input returns "" instead of a padding-only block, so "" round-trips as "".
            if (string.IsNullOrEmpty(text)) return "";
            using (Aes aes = Aes.Create())
            using (ICryptoTransform t = aes.CreateEncryptor(CipherKey, CipherIV))
            {
                byte[] b = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(t.TransformFinalBlock(b, 0, b.Length));
            }
        }

        /// <summary>Reverses Encrypt; text that is not its output comes back unchanged.</summary>
        public static string Decrypt(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // A FormatException means the text is not Base64, and a CryptographicException means
            // the length or padding check failed; either way the input is returned, so plain and
            // encrypted stored values can be read through the same call.
            try
            {
                using (Aes aes = Aes.Create())
                using (ICryptoTransform t = aes.CreateDecryptor(CipherKey, CipherIV))
                {
                    byte[] b = Convert.FromBase64String(text);
                    return Encoding.UTF8.GetString(t.TransformFinalBlock(b, 0, b.Length));
                }
            }
            catch (FormatException) { return text; }
            catch (CryptographicException) { return text; }
        }

        /// <summary>
        /// Next number of rule CodeTypeID (System_CodeRole) as "prefix&amp;date&amp;serial", not yet taken (ConfirmRoleCode takes it).
        /// </summary>
        public static string GetRoleCode(string codeTypeID)
        {
            // This overload only previews the number; it reads the rule without changing
            // CurrentNo.
            DataRow rule = CodeRule(null, codeTypeID);
            // An unknown rule gives "&&": empty prefix, date and serial.
            if (rule == null) return "&&";
            string date = DatePart(rule);
            // The counter restarts each time the date part changes. When CurrentDate equals
            // today's formatted date and CurrentNo is 7, the next number is 8; otherwise it is 1.
            long next = CNullToStr(rule["CurrentDate"]) == date ? CNullToInt64(rule["CurrentNo"]) + 1 : 1;
            // PadLeft only widens: with Length 4, prefix "PO" and next 8 the result is
            // "PO&<date>&0008", and a number longer than Length is kept whole.
            return CNullToStr(rule["Prefix"]) + "&" + date + "&" + next.ToString().PadLeft(CNullToInt(rule["Length"]), '0');
        }

        /// <summary>
        /// Takes the next number of rule CodeTypeID on conn (the default connection when null), as "prefix&amp;date&amp;serial".
        /// </summary>
        public static string GetRoleCode(SqlConnection conn, string codeTypeID)
        {
            DataRow rule = CodeRule(conn, codeTypeID);
            if (rule == null) return "&&";
            string date = DatePart(rule);
            // Unlike the other overload, this calls TakeNo, so every call uses up a number.
            return CNullToStr(rule["Prefix"]) + "&" + date + "&" + TakeNo(conn, codeTypeID, date).ToString().PadLeft(CNullToInt(rule["Length"]), '0');
        }

        /// <summary>
        /// Takes the next number of the rule and returns it, written after prefix and date (the rule's own when both are "").
        /// </summary>
        public static string ConfirmRoleCode(string codeTypeID, string prefix, string date, string serial)
        {
            DataRow rule = CodeRule(null, codeTypeID);
            // Without a rule nothing is taken, and the given parts are joined unchanged.
            if (rule == null) return prefix + date + serial;
            string today = DatePart(rule);
            // The number is taken before the prefix and date are chosen, so the counter advances
            // even when the caller's own prefix and date are used.
            long no = TakeNo(null, codeTypeID, today);
            // The rule's prefix and date replace the caller's only when both are empty; if either
            // is given, both caller values are kept.
            if (string.IsNullOrEmpty(prefix) && string.IsNullOrEmpty(date))
            {
                prefix = CNullToStr(rule["Prefix"]);
                date = today;
            }
            // The width is the larger of the rule's Length and the caller's serial length: Length
            // 3 with serial "00012" and a taken number of 13 gives "00013".
            int len = Math.Max(CNullToInt(rule["Length"]), (serial ?? "").Length);
            // Unlike GetRoleCode, the parts are joined without "&" separators.
            return prefix + date + no.ToString().PadLeft(len, '0');
        }

        private static long TakeNo(SqlConnection conn, string codeTypeID, string today)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@CodeTypeID", SqlDbType.VarChar, 50, codeTypeID);
            pl.addParameter("@CurrentDate", SqlDbType.VarChar, 20, today);
            DataTable dt = new DataTable();
            // One batch updates and then reads the counter. A stored date other than today
            // restarts it at 1, otherwise it grows by one (a NULL counter counts as 0), and
            // CurrentDate is set to today.
            string sql = "Update System_CodeRole Set CurrentNo=Case When CurrentDate=@CurrentDate Then IsNull(CurrentNo,0)+1 Else 1 End,CurrentDate=@CurrentDate Where CodeTypeID=@CodeTypeID;\n"
                + "Select CurrentNo From System_CodeRole Where CodeTypeID=@CodeTypeID";
            if (conn == null) DataSource.Query(sql, pl, dt); else DataSource.Query(conn, sql, pl, dt);
            // When no row comes back, 1 is used.
            return dt.Rows.Count > 0 ? CNullToInt64(dt.Rows[0][0]) : 1;
        }

        private static DataRow CodeRule(SqlConnection conn, string codeTypeID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@CodeTypeID", SqlDbType.VarChar, 50, codeTypeID);
            DataTable dt = new DataTable();
            string sql = "Select Prefix,DateFormat,Length,CurrentDate,CurrentNo From System_CodeRole Where CodeTypeID=@CodeTypeID";
            if (conn == null) DataSource.Query(sql, pl, dt); else DataSource.Query(conn, sql, pl, dt);
            // If several rows share the CodeTypeID, the first one returned is used.
            return dt.Rows.Count > 0 ? dt.Rows[0] : null;
        }

        private static string DatePart(DataRow rule)
        {
            string fmt = CNullToStr(rule["DateFormat"]);
            // DateFormat is a .NET format string applied to the web server's local time. An empty
            // format gives no date part, and since "" then always equals "", the counter keeps
            // counting across days.
            return fmt == "" ? "" : DateTime.Now.ToString(fmt);
        }

        /// <summary>Shows a message box on the current page.</summary>
        public static void PopMsg(string msg)
        {
            // Outside a web request nothing is written.
            if (HttpContext.Current == null) return;
            // JavaScriptStringEncode escapes quotes, line breaks and angle brackets in the
            // message, and its true argument wraps the result in double quotes, so the text forms
            // a single string argument to alert.
            HttpContext.Current.Response.Write("<script type=\"text/javascript\">alert(" + HttpUtility.JavaScriptStringEncode(msg ?? "", true) + ");</script>");
        }
    }
}
