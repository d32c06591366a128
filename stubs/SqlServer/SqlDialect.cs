// Stand-in for SQL Server: the few T-SQL idioms rewritten for SQLite, the batch split into statements, SQLite errors as SQL Server's.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace Stubs.SqlServer
{
    static class SqlDialect
    {
        const RegexOptions I = RegexOptions.IgnoreCase;
        static readonly Regex Literal = new Regex(@"'(?:[^']|'')*'?|--[^\n]*|/\*.*?(?:\*/|$)", RegexOptions.Singleline);
        static readonly Regex Placeholder = new Regex("\u0001(\\d+)\u0002");
        static readonly Regex Top = new Regex(@"\bselect\s+(distinct\s+)?top\s*(?:\(\s*([\w@]+)\s*\)|(\d+))\s*", I);
        static readonly Regex Identity = new Regex(@"(\[[^\]]+\]|\w+)\s+(\[?\w+\]?(?:\s*\([^)]*\))?)\s+(?:not\s+null\s+)?identity\s*\(\s*\d+\s*,\s*\d+\s*\)(?:\s+not\s+null)?", I);
        static readonly Regex CreateTable = new Regex(@"^\s*create\s+table\s+(\[[^\]]+\]|\w+)", I);
        static readonly Regex Token = new Regex(@"[();]|\w+");
        static readonly HashSet<string> Joined = new HashSet<string> { "union", "all", "except", "intersect", "as" };
        static readonly Regex From = new Regex(@"\G\bfrom\b", I);
        static readonly Regex Assignment = new Regex(@"^\s*(?:select\s+(?:top\s+\d+\s+)?|(set)\s+)@\w+\s*=(?!=)", I);
        static readonly Regex Call = new Regex(@"\b(?:(f_splitstr)|convert(?=\s*\(\s*n?varchar\b(?:\s*\(\s*(\d+)\s*\))?))\s*\(", I);

        static readonly KeyValuePair<Regex, string>[] Rewrites =
        {
            Pair(@"\s*\bwith\s*\(\s*nolock\s*\)|\s*\(\s*nolock\s*\)", ""),
            Pair(@"(\[[^\]]+\]|\b\w+)\.(\.|\[dbo\]\.|dbo\.)", ""),
            Pair(@"(?<![\w.\]])(\[dbo\]|dbo)\.", ""),
            Pair(@"\bgetdate\s*\(\s*\)\s*([-+])\s*(\d+)(?![\w.])", "strftime('%Y-%m-%d %H:%M:%f','now','localtime','$1$2 days')"),
            Pair(@"\bgetdate\s*\(\s*\)", "strftime('%Y-%m-%d %H:%M:%f','now','localtime')"),
            Pair(@"\bisnull\s*\(", "ifnull("),
            Pair(@"\blen\s*\(", "length("),
            // T-SQL runs statements written one after another without ';' (UPDATE a ... UPDATE b ...): end one before each INSERT, UPDATE or DELETE.
            Pair(@"(?<=\s)(?<!\bon\s+)(?=\b(?:insert|update|delete)\b)", ";"),
            // A number written against the next keyword ("WHERE b.ID =5UNION ALL") is two tokens to SQL Server.
            Pair(@"(?<=[^\w.]\d+)(?=union\b)", " "),
            Pair(@"\bscope_identity\s*\(\s*\)|@@identity\b", "last_insert_rowid()"),
            Pair("(?<![\\w@#$.])N(?=\u0001)", ""),
            // DECLARE @a int, @b varchar(10) = 'x' is a statement of its own (TdsSession keeps the variables).
            Pair(@"\bdeclare\s+@\w+\s+(?:as\s+)?(?!table\b)\w+(?:\s*\([\w\s,]*\))?(?:\s*=\s*(?:\u0001\d+\u0002|-?[\d.]+))?(?:\s*,\s*@\w+\s+\w+(?:\s*\([\w\s,]*\))?(?:\s*=\s*(?:\u0001\d+\u0002|-?[\d.]+))?)*", "$0;"),
            // + between text operands (a string literal, or CONVERT/CAST to varchar, on one side) is SQLite's ||; a + after an operator stays unary.
            Pair("(?<=\u0002\\s*)\\+|(?<=(?:[\\w\\])]|\u0002)\\s*)(?<!\\b(?:like|and|or|not|when|then|else|select|return|in|is|by|on|where|set)\\s*)\\+(?=\\s*(?:\u0001|convert\\s*\\(\\s*n?varchar\\b|cast\\s*\\([^()]*\\bas\\s+n?varchar\\b))", "||"),
        };

        static KeyValuePair<Regex, string> Pair(string pattern, string replacement)
        {
            return new KeyValuePair<Regex, string>(new Regex(pattern, I), replacement);
        }

        /// <summary>Splits a T-SQL batch at ';' into SQLite statements, rewriting only the idioms above.</summary>
        public static List<string> Statements(string sql)
        {
            var literals = new List<string>();
            string masked = Literal.Replace(sql, m =>
            {
                if (!m.Value.StartsWith("'")) return " ";
                literals.Add(m.Value);
                return "\u0001" + (literals.Count - 1) + "\u0002";
            });
            foreach (var rewrite in Rewrites) masked = rewrite.Key.Replace(masked, rewrite.Value);
            masked = Calls(masked, literals);
            var statements = new List<string>();
            foreach (string part in EndStatements(masked).Split(';'))
            {
                if (part.Trim().Length == 0) continue;
                string statement = MoveTop(part);
                string trigger = null;
                Match table = CreateTable.Match(statement);
                if (table.Success)
                {
                    Match identity = Identity.Match(statement);
                    if (identity.Success)
                    {
                        statement = statement.Remove(identity.Index, identity.Length).Insert(identity.Index, identity.Groups[1].Value + " " + identity.Groups[2].Value);
                        trigger = IdentityTrigger(table.Groups[1].Value.Trim('[', ']'), identity.Groups[1].Value.Trim('[', ']'));
                    }
                }
                statements.Add(Placeholder.Replace(statement, m => literals[int.Parse(m.Groups[1].Value)]).Trim());
                if (trigger != null) statements.Add(trigger);
            }
            return statements;
        }

        // T-SQL also runs a SELECT or DECLARE written after another statement without ';' (... WHERE ID = 5 SELECT SCOPE_IDENTITY()), and a SET
        // after a DECLARE: end the statement before it, unless the SELECT is part of it (after UNION, EXCEPT, INTERSECT or AS; an INSERT's or WITH's first).
        static string EndStatements(string masked)
        {
            var ends = new List<int>();
            int depth = 0;
            string first = null, previous = null;
            bool open = false;
            foreach (Match m in Token.Matches(masked))
            {
                string t = m.Value.ToLowerInvariant();
                if (t == "(") depth++;
                else if (t == ")" && depth > 0) depth--;
                if (depth > 0 || t == "(") continue;
                if (t == ";") first = null;
                else if (first == null) { first = t; open = t == "insert" || t == "with"; }
                else if (t == "values") open = false;
                else if (t == "select" || t == "declare" || t == "set" && first == "declare")
                {
                    if (t != "select" || !open && !Joined.Contains(previous)) { ends.Add(m.Index); first = t; }
                    open = false;
                }
                previous = t;
            }
            for (int k = ends.Count - 1; k >= 0; k--) masked = masked.Insert(ends[k], ";");
            return masked;
        }

        /// <summary>For SELECT @a = x, @b = y FROM ... (or SET @a = x): the plain SELECT x, y FROM ... and the variables, in order; null for any
        /// other statement.</summary>
        public static string Assigning(string statement, List<string> variables)
        {
            Match set = Assignment.Match(statement);
            if (!set.Success) return null;
            string masked = Literal.Replace(statement, m => new string('_', m.Length));
            int end = statement.Length, depth = 0;
            for (int i = 0; i < masked.Length && end == statement.Length; i++)
            {
                if (masked[i] == '(') depth++;
                else if (masked[i] == ')') depth--;
                else if (depth == 0 && From.IsMatch(masked, i)) end = i;
            }
            var select = new StringBuilder(set.Groups[1].Success ? "SELECT " : "");
            int at = set.Groups[1].Success ? set.Groups[1].Index + 3 : 0;
            foreach (Match v in Regex.Matches(masked.Substring(0, end), @"@\w+\s*=(?!=)"))
            {
                variables.Add(v.Value.TrimEnd('=', ' ', '\t', '\r', '\n'));
                select.Append(statement, at, v.Index - at);
                at = v.Index + v.Length;
            }
            return select.Append(statement.Substring(at)).ToString();
        }

        // IDENTITY(1,1): the column keeps its declared type and takes the row's rowid when inserted without a value.
        static string IdentityTrigger(string table, string column)
        {
            return "CREATE TRIGGER [" + table + "_identity] AFTER INSERT ON [" + table + "] WHEN NEW.[" + column + "] IS NULL BEGIN "
                + "UPDATE [" + table + "] SET [" + column + "] = NEW.rowid WHERE rowid = NEW.rowid; END";
        }

        // SELECT TOP n ... becomes SELECT ... LIMIT n, the LIMIT closing the same parenthesis level as the SELECT.
        static string MoveTop(string statement)
        {
            MatchCollection tops = Top.Matches(statement);
            for (int k = tops.Count - 1; k >= 0; k--)
            {
                Match m = tops[k];
                int depth = 0, end = m.Index + m.Length;
                for (; end < statement.Length; end++)
                {
                    if (statement[end] == '(') depth++;
                    else if (statement[end] == ')' && depth-- == 0) break;
                }
                string count = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
                statement = statement.Insert(end, " LIMIT " + count + " ");
                statement = statement.Remove(m.Index, m.Length).Insert(m.Index, "select " + m.Groups[1].Value);
            }
            return statement;
        }

        // The database's table function dbo.f_splitstr(list, separator) gives one row a piece, in column F1: SQLite's json_each over the pieces.
        // CONVERT(varchar(n), value[, style]) is the value as text, cut to n characters (dates are stored as text 'yyyy-MM-dd HH:mm:ss.fff',
        // so styles 120/121 come out as SQL Server writes them).
        static string Calls(string masked, List<string> literals)
        {
            Func<string, string> literal = text => { literals.Add(text); return "\u0001" + (literals.Count - 1) + "\u0002"; };
            for (Match m = Call.Match(masked); m.Success; m = Call.Match(masked))
            {
                var args = new List<string>();
                int depth = 0, start = m.Index + m.Length, end = start;
                for (; end < masked.Length; end++)
                {
                    if (masked[end] == '(') depth++;
                    else if (masked[end] == ',' && depth == 0) { args.Add(masked.Substring(start, end - start)); start = end + 1; }
                    else if (masked[end] == ')' && depth-- == 0) break;
                }
                args.Add(masked.Substring(start, end - start));
                string call = m.Groups[1].Success
                    ? "(SELECT trim(value) AS F1 FROM json_each(" + literal("'[\"'") + " || replace(" + args[0] + ", " + args[1] + ", " + literal("'\",\"'") + ") || " + literal("'\"]'") + "))"
                    : "substr(CAST(" + args[1] + " AS text), 1, " + (m.Groups[2].Success ? m.Groups[2].Value : "30") + ")";
                masked = masked.Substring(0, m.Index) + call + masked.Substring(end + 1);
            }
            return masked;
        }

        /// <summary>The DONE token's current-command code for a statement that returns no rows (0: no count).</summary>
        public static ushort CommandCode(string statement)
        {
            string verb = Regex.Match(statement, @"^\s*(\w+)").Groups[1].Value.ToLowerInvariant();
            return verb == "insert" ? (ushort)0xC3 : verb == "update" ? (ushort)0xC5 : verb == "delete" ? (ushort)0xC4 : (ushort)0;
        }

        public static string Message(Exception e)
        {
            string message = e.Message;
            int line = message.IndexOf('\n');
            return e is SqliteException && line >= 0 ? message.Substring(line + 1).Trim() : message;
        }

        /// <summary>SQL Server's error number for a SQLite failure, where one matches.</summary>
        public static int Number(string message)
        {
            if (message.StartsWith("no such table")) return 208;
            if (message.StartsWith("no such column")) return 207;
            if (message.StartsWith("UNIQUE constraint")) return 2627;
            if (message.StartsWith("NOT NULL constraint")) return 515;
            if (message.Contains("syntax error")) return 102;
            if (message.StartsWith("database is locked")) return 1222;
            return 50000;
        }
    }
}
