// Stand-in for SQL Server: runs T-SQL, parsed by ScriptDom, on a session's SQLite connection. The control flow (variables, IF, WHILE,
// GOTO, RETURN, transactions, EXEC of procedures and of strings, RAISERROR) runs here; each plain statement goes to SQLite as SqliteText
// writes it, with the variables as parameters. Procedures and functions are those of db/ (TdsServer keeps them).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Mono.Data.Sqlite;

namespace Stubs.SqlServer
{
    /// <summary>An error as SQL Server reports it; Abort ends the request, anything else only its statement (and sets @@ERROR); inside TRY, any goes to CATCH.</summary>
    class SqlError : Exception
    {
        public readonly int Number, Severity;
        public readonly bool Abort;
        public SqlError(int number, string message, bool abort, int severity = 16) : base(message)
        {
            Number = number;
            Abort = abort;
            Severity = severity;
        }
    }

    class Variable
    {
        public string Type;
        public object Value;
    }

    /// <summary>The variables and table variables of a batch, procedure or function.</summary>
    class Frame
    {
        static int last;
        public readonly int Id = Interlocked.Increment(ref last);
        public readonly Dictionary<string, Variable> Variables = new Dictionary<string, Variable>();
        public readonly Dictionary<string, string> Tables = new Dictionary<string, string>();
        /// <summary>The #temp tables that a procedure made: they go when it returns.</summary>
        public readonly List<string> Temps = new List<string>();

        public bool Has(string key) { return Variables.ContainsKey(key) || Tables.ContainsKey(key); }

        public void Declare(string name, string type, object value)
        {
            Variables[name.ToLowerInvariant()] = new Variable { Type = type, Value = TSqlEngine.Coerce(value, type) };
        }

        public string TableName(string variable)
        {
            string table;
            if (!Tables.TryGetValue(variable.ToLowerInvariant(), out table)) throw new SqlError(1087, "Must declare the table variable \"" + variable + "\".", true);
            return table;
        }
    }

    class Argument
    {
        public string Name;
        public object Value;
        public bool Output;
    }

    class TSqlEngine
    {
        enum Flow { Break, Continue, Return, Goto }

        class Control
        {
            public Flow Flow;
            public string Label;
            public object Value;
        }

        [ThreadStatic] internal static TSqlEngine Current;
        static int lastScratch;
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        readonly TdsServer server;
        readonly SqliteConnection db;
        readonly Dictionary<string, KeyValuePair<string, long>> tempIdentities = new Dictionary<string, KeyValuePair<string, long>>(StringComparer.OrdinalIgnoreCase);
        TdsWriter reply;
        int done, error, rowCount;
        object identity = DBNull.Value;
        bool noCount, fmtOnly, xactAbort;
        int tryDepth;
        SqlError caught;
        string bulkTable;
        List<List<object[]>> capture;
        SqlError pending;
        Frame rowFrame;

        public TSqlEngine(TdsServer server, SqliteConnection db)
        {
            this.server = server;
            this.db = db;
        }

        public int TranCount { get; private set; }

        /// <summary>Runs a batch with its parameters (sp_executesql's, by name with '@'); false when it ended in an error. Output parameters
        /// get their values back in the dictionary.</summary>
        public bool Batch(string sql, IDictionary<string, object> parameters, string declarations, TdsWriter reply, int done)
        {
            var frame = new Frame();
            var types = Declarations(declarations);
            if (parameters != null)
                foreach (var p in parameters)
                {
                    string type;
                    frame.Declare(p.Key, types.TryGetValue(p.Key.ToLowerInvariant(), out type) ? type : null, p.Value);
                }
            bool ok = Run(() => Block(Parse(sql).Batches.SelectMany(b => b.Statements).ToList(), frame), reply, done);
            frame.Temps.Clear();
            Release(frame);
            if (parameters != null)
                foreach (string key in parameters.Keys.ToList()) parameters[key] = frame.Variables[key.ToLowerInvariant()].Value;
            return ok;
        }

        /// <summary>Calls a procedure for an RPC request; its return status, and the output arguments' new values.</summary>
        public bool Procedure(string name, List<Argument> arguments, TdsWriter reply, int done, out int status)
        {
            object result = 0;
            bool ok = Run(() => result = Call(name, arguments), reply, done);
            status = ok ? Convert.ToInt32(result ?? 0) : -6;
            return ok;
        }

        bool Run(Action action, TdsWriter writer, int doneToken)
        {
            TSqlEngine previous = Current;
            Current = this;
            reply = writer;
            done = doneToken;
            try
            {
                action();
                return true;
            }
            catch (SqlError e)
            {
                Report(e);
                return false;
            }
            finally { Current = previous; }
        }

        void Report(SqlError e)
        {
            reply.Error(e.Number, e.Severity, e.Message, null);
            reply.Done(done, 0x02, 0, 0);
        }

        TSqlScript Parse(string sql)
        {
            TSqlScript script;
            if (server.Parsed.TryGetValue(sql, out script)) return script;
            IList<ParseError> errors;
            script = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(sql), out errors);
            if (errors.Count > 0) throw new SqlError(errors[0].Number == 46010 ? 102 : errors[0].Number, errors[0].Message, true);
            if (server.Parsed.Count < 5000) server.Parsed[sql] = script;
            return script;
        }

        static Dictionary<string, string> Declarations(string declarations)
        {
            var types = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(declarations)) return types;
            foreach (Match m in Regex.Matches(declarations, @"(@\w+)\s+(\w+(?:\s*\([^)]*\))?)"))
                types[m.Groups[1].Value.ToLowerInvariant()] = Regex.Replace(m.Groups[2].Value.ToLowerInvariant(), @"\s|\(max\)", "");
            return types;
        }

        Control Block(IList<TSqlStatement> statements, Frame frame)
        {
            for (int i = 0; i < statements.Count; i++)
            {
                Control c = Statement(statements[i], frame);
                if (c == null) continue;
                if (c.Flow == Flow.Goto)
                {
                    int at = -1;
                    for (int k = 0; k < statements.Count && at < 0; k++)
                        if (statements[k] is LabelStatement && string.Equals(((LabelStatement)statements[k]).Value.TrimEnd(':'), c.Label, StringComparison.OrdinalIgnoreCase)) at = k;
                    if (at >= 0) { i = at; continue; }
                }
                return c;
            }
            return null;
        }

        Control Statement(TSqlStatement s, Frame frame)
        {
            try
            {
                Control c = Run(s, frame);
                Check();
                if (!(s is IfStatement || s is WhileStatement || s is BeginEndBlockStatement || s is TryCatchStatement)) error = 0;
                return c;
            }
            catch (SqliteException e)
            {
                string message = SqlDialect.Message(e);
                int number = SqlDialect.Number(message);
                Fail(new SqlError(number, message, number != 2627 && number != 515 && number != 547));
            }
            catch (SqlError e) { Fail(e); }
            return null;
        }

        /// <summary>An error in a function that SQLite called, raised when its statement returns.</summary>
        public void Pending(Exception e)
        {
            if (pending == null) pending = e as SqlError ?? new SqlError(e is FormatException ? 241 : 50000, e.Message, false);
        }

        void Check()
        {
            SqlError e = pending;
            pending = null;
            if (e != null) throw e;
        }

        void Fail(SqlError e)
        {
            if (xactAbort && TranCount > 0 && tryDepth == 0)
            {
                TranCount = 0;
                Exec("ROLLBACK");
            }
            if (e.Abort || xactAbort || tryDepth > 0) throw e;
            Report(e);
            error = e.Number;
        }

        Control Run(TSqlStatement s, Frame frame)
        {
            var block = s as BeginEndBlockStatement;
            if (block != null) return Block(block.StatementList.Statements, frame);
            var when = s as IfStatement;
            if (when != null)
            {
                bool yes = Predicate(when.Predicate, frame);
                error = 0;
                return yes ? Statement(when.ThenStatement, frame) : when.ElseStatement != null ? Statement(when.ElseStatement, frame) : null;
            }
            var loop = s as WhileStatement;
            if (loop != null)
            {
                while (Predicate(loop.Predicate, frame))
                {
                    Control c = Statement(loop.Statement, frame);
                    if (c == null || c.Flow == Flow.Continue) continue;
                    if (c.Flow == Flow.Break) break;
                    return c;
                }
                return null;
            }
            if (s is BreakStatement) return new Control { Flow = Flow.Break };
            if (s is ContinueStatement) return new Control { Flow = Flow.Continue };
            if (s is GoToStatement) return new Control { Flow = Flow.Goto, Label = ((GoToStatement)s).LabelName.Value };
            var ret = s as ReturnStatement;
            if (ret != null) return new Control { Flow = Flow.Return, Value = ret.Expression == null ? 0L : Evaluate(ret.Expression, frame) };
            var tryCatch = s as TryCatchStatement;
            if (tryCatch != null)
            {
                tryDepth++;
                try { return Block(tryCatch.TryStatements.Statements, frame); }
                catch (SqlError e) { caught = e; }
                finally { tryDepth--; }
                return Block(tryCatch.CatchStatements.Statements, frame);
            }
            // PRINT sends nothing to the client here, where SQL Server sends its text as an
            // informational message. USE leaves the connection on the same SQLite database, where
            // SQL Server switches the current database.
            if (s is LabelStatement || s is PrintStatement || s is UseStatement) return null;
            if (s is SetVariableStatement) { SetVariable((SetVariableStatement)s, frame); return null; }
            // Only NOCOUNT, FMTONLY and XACT_ABORT have any effect. Every other SET statement is
            // accepted and ignored, including SET DATEFIRST, SET ROWCOUNT, SET ANSI_NULLS and SET
            // IDENTITY_INSERT. SQL Server applies each of them to the session.
            if (s is SetOnOffStatement || s.GetType().Name.StartsWith("Set"))
            {
                var set = s as PredicateSetStatement;
                if (set != null && (set.Options & SetOptions.NoCount) != 0) noCount = set.IsOn;
                if (set != null && (set.Options & SetOptions.FmtOnly) != 0) fmtOnly = set.IsOn;
                if (set != null && (set.Options & SetOptions.XactAbort) != 0) xactAbort = set.IsOn;
                return null;
            }
            var declare = s as DeclareVariableStatement;
            if (declare != null)
            {
                foreach (DeclareVariableElement d in declare.Declarations)
                    frame.Declare(d.VariableName.Value, SqliteText.TypeName(d.DataType), d.Value == null ? null : Evaluate(d.Value, frame));
                return null;
            }
            var table = s as DeclareTableVariableStatement;
            if (table != null) { DeclareTable(table.Body, frame); return null; }
            if (s is BeginTransactionStatement) { Begin(); return null; }
            if (s is CommitTransactionStatement) { Commit(false); return null; }
            if (s is RollbackTransactionStatement) { Commit(true); return null; }
            // SAVE TRANSACTION does nothing here, where SQL Server marks a savepoint. A later
            // ROLLBACK TRANSACTION that names a savepoint goes to Commit(true), so it rolls back
            // the whole transaction and sets TranCount to 0. SQL Server would undo only the work
            // done since the savepoint and leave the transaction open.
            if (s is SaveTransactionStatement) return null;
            var raise = s as RaiseErrorStatement;
            if (raise != null) { RaiseError(raise, frame); return null; }
            var thrown = s as ThrowStatement;
            if (thrown != null) throw new SqlError(thrown.ErrorNumber == null ? 50000 : Convert.ToInt32(Evaluate(thrown.ErrorNumber, frame)), thrown.Message == null ? "" : Convert.ToString(Evaluate(thrown.Message, frame), Invariant), true);
            var bulk = s as InsertBulkStatement;
            if (bulk != null) { bulkTable = bulk.To.BaseIdentifier.Value; return null; }
            var exec = s as ExecuteStatement;
            if (exec != null) { Execute(exec.ExecuteSpecification, frame); return null; }
            var select = s as SelectStatement;
            if (select != null) { Select(select, frame); return null; }
            var insert = s as InsertStatement;
            if (insert != null) { Insert(insert, frame); return null; }
            var update = s as UpdateStatement;
            if (update != null) { Update(update, frame); return null; }
            var delete = s as DeleteStatement;
            if (delete != null)
            {
                var text = new SqliteText(this, frame);
                Changes(text, With(delete.WithCtesAndXmlNamespaces, text) + text.Write(delete.DeleteSpecification), frame, 0xC4, null);
                return null;
            }
            var create = s as CreateTableStatement;
            if (create != null) { CreateTable(create, frame); return null; }
            var drop = s as DropTableStatement;
            if (drop != null)
            {
                foreach (SchemaObjectName o in drop.Objects)
                {
                    tempIdentities.Remove(o.BaseIdentifier.Value);
                    Exec("DROP TABLE " + (drop.IsIfExists ? "IF EXISTS " : "") + SqliteText.Quote(o.BaseIdentifier.Value));
                }
                return null;
            }
            var truncate = s as TruncateTableStatement;
            // TRUNCATE TABLE runs as a plain DELETE, so the table's [~identity] counter keeps its
            // value and the next row continues the old numbering. SQL Server resets an identity
            // column to its seed on TRUNCATE.
            if (truncate != null) { Exec("DELETE FROM " + SqliteText.Quote(truncate.TableName.BaseIdentifier.Value)); return null; }
            var index = s as CreateIndexStatement;
            if (index != null)
            {
                string on = index.OnName.BaseIdentifier.Value;
                // IF NOT EXISTS makes a second CREATE INDEX with the same name on the same table a
                // silent no-op, where SQL Server raises an error. The SQLite index name is the
                // table name, '~', then the index name.
                Exec("CREATE " + (index.Unique ? "UNIQUE " : "") + "INDEX IF NOT EXISTS " + SqliteText.Quote(on + "~" + index.Name.Value) + " ON " + SqliteText.Quote(on)
                    + " (" + string.Join(", ", index.Columns.Select(c => SqliteText.Quote(c.Column.MultiPartIdentifier.Identifiers.Last().Value))) + ")");
                return null;
            }
            var view = s as CreateViewStatement;
            if (view != null)
            {
                var text = new SqliteText(this, frame);
                Exec("CREATE VIEW " + SqliteText.Quote(view.SchemaObjectName.BaseIdentifier.Value) + " AS " + With(view.SelectStatement.WithCtesAndXmlNamespaces, text) + text.Write(view.SelectStatement.QueryExpression));
                return null;
            }
            var procedure = s as ProcedureStatementBody;
            // A CREATE PROCEDURE (and, on the next line, CREATE FUNCTION) replaces any routine
            // already kept under that name. SQL Server refuses to create an object whose name
            // already exists unless the statement is CREATE OR ALTER.
            if (procedure != null) { server.Procedures[procedure.ProcedureReference.Name.BaseIdentifier.Value] = procedure; return null; }
            var function = s as FunctionStatementBody;
            if (function != null) { server.Functions[function.Name.BaseIdentifier.Value] = function; return null; }
            // Any statement type not handled above ends the request with this error, even where
            // SQL Server would run it.
            throw new SqlError(40000, "The SQL Server stand-in does not run " + s.GetType().Name + ".", true);
        }

        // ---- values ----

        /// <summary>A scalar expression's value, through SQLite.</summary>
        public object Evaluate(ScalarExpression e, Frame frame)
        {
            var text = new SqliteText(this, frame);
            return Scalar(text, "SELECT " + text.Write(e), frame);
        }

        bool Predicate(BooleanExpression e, Frame frame)
        {
            var text = new SqliteText(this, frame);
            return Convert.ToInt64(Scalar(text, "SELECT CASE WHEN " + text.Write(e) + " THEN 1 ELSE 0 END", frame)) == 1;
        }

        object Scalar(SqliteText text, string sql, Frame frame)
        {
            try
            {
                using (SqliteCommand cmd = Command(sql, text, frame))
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    object value = r.Read() ? ToSqlite(r.GetValue(0)) : DBNull.Value;
                    Check();
                    return value;
                }
            }
            finally { DropScratch(text); }
        }

        static readonly bool Trace = Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_TRACE") == "1";

        SqliteCommand Command(string sql, SqliteText text, Frame frame)
        {
            if (Trace) Console.Error.WriteLine("SQLite: " + sql);
            var cmd = new SqliteCommand(sql, db);
            foreach (string name in text.Variables)
            {
                Variable v;
                if (frame.Variables.TryGetValue(name, out v)) cmd.Parameters.Add(new SqliteParameter(name, ToSqlite(v.Value)));
            }
            return cmd;
        }

        void DropScratch(SqliteText text)
        {
            foreach (string table in text.Scratch) Exec("DROP TABLE IF EXISTS " + SqliteText.Quote(table));
            text.Scratch.Clear();
        }

        void Exec(string sql)
        {
            using (var cmd = new SqliteCommand(sql, db)) cmd.ExecuteNonQuery();
        }

        public object Global(string name)
        {
            switch (name.ToUpperInvariant())
            {
                case "@@ERROR": return (long)error;
                case "@@ROWCOUNT": return (long)rowCount;
                case "@@IDENTITY": return identity;
                case "@@TRANCOUNT": return (long)TranCount;
                // @@FETCH_STATUS is always -1 here, whereas SQL Server gives the status of the
                // session's last cursor FETCH.
                case "@@FETCH_STATUS": return -1L;
                // Every session gets 55 here, where SQL Server gives each connection its own
                // session id.
                case "@@SPID": return 55L;
                // Always 7 here, because SET DATEFIRST is ignored. In SQL Server the value depends
                // on the session language and changes with SET DATEFIRST.
                case "@@DATEFIRST": return 7L;
                // The message of the last error caught by any CATCH stays available after that
                // CATCH block ends, because caught is never cleared. SQL Server's ERROR_MESSAGE()
                // gives NULL outside a CATCH block.
                case "ERROR_MESSAGE": return caught == null ? null : caught.Message;
                // Every other name, for example @@SERVERNAME or ERROR_NUMBER, gets this same fixed
                // text, where SQL Server gives each one its own value.
                default: return "Microsoft SQL Server (stand-in)";
            }
        }

        public static string Literal(object v)
        {
            if (v == null || v is DBNull) return "NULL";
            v = ToSqlite(v);
            if (v is long) return ((long)v).ToString(Invariant);
            if (v is double) return ((double)v).ToString("R", Invariant);
            return "'" + Convert.ToString(v, Invariant).Replace("'", "''") + "'";
        }

        /// <summary>A .NET value as SQLite keeps it: dates as text 'yyyy-MM-dd HH:mm:ss.fff', decimals as reals, bits and integers as integers.</summary>
        public static object ToSqlite(object v)
        {
            if (v == null || v is DBNull) return DBNull.Value;
            if (v is DateTime) return ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss.fff", Invariant);
            // A decimal becomes a double here, so digits past double precision are lost. For
            // example, 0.1 + 0.2 can differ from 0.3 in the last place. SQL Server keeps decimal
            // and money as exact values.
            if (v is decimal) return (double)(decimal)v;
            if (v is float) return (double)(float)v;
            if (v is bool) return (bool)v ? 1L : 0L;
            if (v is int || v is short || v is byte || v is sbyte || v is ushort || v is uint) return Convert.ToInt64(v);
            if (v is Guid) return v.ToString().ToUpperInvariant();
            if (v is TimeSpan) return v.ToString();
            return v;
        }

        /// <summary>A value converted to a declared T-SQL type (null type: kept as it is).</summary>
        public static object Coerce(object value, string type, int style = -1)
        {
            value = ToSqlite(value);
            if (value is DBNull || type == null) return value;
            Match m = Regex.Match(type, @"^(\w+)(?:\((\d+)(?:,(\d+))?\))?");
            string name = m.Groups[1].Value;
            switch (name)
            {
                case "int": case "bigint": case "smallint": case "tinyint":
                    if (value is long) return value;
                    if (value is double) return (long)Math.Truncate((double)value);
                    double d;
                    string s = Convert.ToString(value, Invariant).Trim();
                    if (s.Length == 0) return 0L;
                    long l;
                    if (long.TryParse(s, NumberStyles.Integer, Invariant, out l)) return l;
                    if (double.TryParse(s, NumberStyles.Float, Invariant, out d) && name != "int") return (long)Math.Truncate(d);
                    throw new SqlError(245, "Conversion failed when converting the varchar value '" + s + "' to data type " + name + ".", false);
                case "bit":
                    if (value is string) return ((string)value).Trim().Equals("true", StringComparison.OrdinalIgnoreCase) ? 1L : ((string)value).Trim().Equals("false", StringComparison.OrdinalIgnoreCase) ? 0L : Convert.ToDouble(Number(value)) != 0 ? 1L : 0L;
                    return Convert.ToDouble(value) != 0 ? 1L : 0L;
                case "decimal": case "numeric": case "money": case "smallmoney": case "float": case "real":
                    object n = Number(value);
                    if (n == null) throw new SqlError(8114, "Error converting data type varchar to " + name + ".", false);
                    double x = Convert.ToDouble(n, Invariant);
                    int scale = name == "money" || name == "smallmoney" ? 4 : m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : name == "decimal" || name == "numeric" ? 0 : -1;
                    return scale >= 0 ? Math.Round(x, scale, MidpointRounding.AwayFromZero) : x;
                case "datetime": case "smalldatetime": case "date": case "datetime2":
                    DateTime? t = ParseDate(value, style);
                    if (t == null) throw new SqlError(241, "Conversion failed when converting date and/or time from character string.", false);
                    // Every date type is stored as the full 'yyyy-MM-dd HH:mm:ss.fff' text. A date
                    // value keeps a 00:00:00.000 time part, smalldatetime is not rounded to the
                    // minute, and datetime is not rounded to SQL Server's 1/300-second steps. SQL
                    // Server stores date without a time and rounds the other two.
                    return (name == "date" ? t.Value.Date : t.Value).ToString("yyyy-MM-dd HH:mm:ss.fff", Invariant);
                case "char": case "varchar": case "nchar": case "nvarchar": case "text": case "ntext": case "sysname":
                    string text = Text(value, style);
                    // A character type written without a length, such as DECLARE @x varchar, is
                    // never cut here. SQL Server gives it length 1 in a declaration. A (max)
                    // length is also removed before this point by the callers, so it never limits
                    // the text either.
                    if (m.Groups[2].Success && text.Length > int.Parse(m.Groups[2].Value)) text = text.Substring(0, int.Parse(m.Groups[2].Value));
                    return text;
                case "uniqueidentifier": return Convert.ToString(value, Invariant);
                default: return value;
            }
        }

        /// <summary>A value as a number, or null when it is text that is not one.</summary>
        public static object Number(object v)
        {
            if (v is long || v is double) return v;
            string s = Convert.ToString(v, Invariant).Trim();
            long l;
            if (long.TryParse(s, NumberStyles.Integer, Invariant, out l)) return l;
            double d;
            if (s.Length > 0 && double.TryParse(s, NumberStyles.Float, Invariant, out d)) return d;
            return null;
        }

        static readonly string[] DateFormats = { "yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd", "yyyyMMdd", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.fff", "yyyy/MM/dd", "yyyy/MM/dd HH:mm:ss", "yyyy.MM.dd", "yyyyMMdd HH:mm:ss" };

        public static DateTime? ParseDate(object v, int style = -1)
        {
            if (v == null || v is DBNull) return null;
            if (v is DateTime) return (DateTime)v;
            if (v is long || v is double) return new DateTime(1900, 1, 1).AddDays(Convert.ToDouble(v));
            string s = Convert.ToString(v, Invariant).Trim();
            if (s.Length == 0) return new DateTime(1900, 1, 1);
            DateTime d;
            if (DateTime.TryParseExact(s, DateFormats, Invariant, DateTimeStyles.AllowWhiteSpaces, out d)) return d;
            if (DateTime.TryParse(s, Invariant, DateTimeStyles.AllowWhiteSpaces, out d)) return d;
            return null;
        }

        static readonly Regex Timestamp = new Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d(\.\d+)?$");

        /// <summary>A value as text; a date in a CONVERT style (23, 112, 120, ...).</summary>
        public static string Text(object v, int style = -1)
        {
            if (v is double) return ((double)v).ToString("0.############", Invariant);
            if (v is byte[]) return System.Text.Encoding.Default.GetString((byte[])v);
            string s = Convert.ToString(v, Invariant);
            if (style < 0 || !Timestamp.IsMatch(s) && !(v is DateTime)) return s;
            DateTime d = ParseDate(v).Value;
            switch (style % 100)
            {
                case 23: return d.ToString("yyyy-MM-dd", Invariant);
                case 12: return d.ToString(style >= 100 ? "yyyyMMdd" : "yyMMdd", Invariant);
                case 20: return d.ToString("yyyy-MM-dd HH:mm:ss", Invariant);
                case 21: case 25: return d.ToString("yyyy-MM-dd HH:mm:ss.fff", Invariant);
                case 8: case 24: return d.ToString("HH:mm:ss", Invariant);
                case 2: return d.ToString(style >= 100 ? "yyyy.MM.dd" : "yy.MM.dd", Invariant);
                case 11: return d.ToString(style >= 100 ? "yyyy/MM/dd" : "yy/MM/dd", Invariant);
                case 1: return d.ToString(style >= 100 ? "MM/dd/yyyy" : "MM/dd/yy", Invariant);
                case 3: return d.ToString(style >= 100 ? "dd/MM/yyyy" : "dd/MM/yy", Invariant);
                case 26: return d.ToString("yyyy-MM-ddTHH:mm:ss.fff", Invariant);
                // A style not listed here returns the text unchanged, where SQL Server either
                // formats it in that style or raises an error for an invalid one. For example,
                // style 104 returns the stored 'yyyy-MM-dd HH:mm:ss.fff' text instead of
                // 'dd.MM.yyyy'.
                default: return s;
            }
        }

        void SetVariable(SetVariableStatement s, Frame frame)
        {
            string name = s.Variable.Name.ToLowerInvariant();
            if (!frame.Variables.ContainsKey(name)) throw new SqlError(137, "Must declare the scalar variable \"" + s.Variable.Name + "\".", true);
            var text = new SqliteText(this, frame);
            string value = text.Write(s.Expression), variable = text.Write(s.Variable);
            switch (s.AssignmentKind)
            {
                case AssignmentKind.AddEquals: value = "tsql_add(" + variable + ", " + value + ")"; break;
                case AssignmentKind.SubtractEquals: value = "tsql_sub(" + variable + ", " + value + ")"; break;
                case AssignmentKind.MultiplyEquals: value = "(" + variable + " * " + value + ")"; break;
                case AssignmentKind.DivideEquals: value = "(" + variable + " / " + value + ")"; break;
            }
            Assign(frame, name, Scalar(text, "SELECT " + value, frame));
            if (s.Expression is ScalarSubquery) rowCount = 1;
        }

        static void Assign(Frame frame, string name, object value)
        {
            Variable v = frame.Variables[name];
            v.Value = Coerce(value, v.Type);
        }

        // ---- statements that SQLite runs ----

        static string With(WithCtesAndXmlNamespaces with, SqliteText text) { return text.With(with); }

        public FunctionStatementBody Function(string name)
        {
            FunctionStatementBody function;
            return server.Functions.TryGetValue(name, out function) ? function : null;
        }

        /// <summary>The declared type of a table's column, or null.</summary>
        public string ColumnType(string table, string column)
        {
            using (var cmd = new SqliteCommand("SELECT type FROM pragma_table_info(@t) WHERE name = @c COLLATE NOCASE", db))
            {
                cmd.Parameters.Add(new SqliteParameter("@t", table));
                cmd.Parameters.Add(new SqliteParameter("@c", column));
                return cmd.ExecuteScalar() as string;
            }
        }

        void Select(SelectStatement s, Frame frame)
        {
            var text = new SqliteText(this, frame);
            var spec = s.QueryExpression as QuerySpecification;
            var variables = spec == null ? new List<SelectSetVariable>() : spec.SelectElements.OfType<SelectSetVariable>().ToList();
            var read = new VariableNames();
            foreach (SelectSetVariable v in variables) v.Expression.Accept(read);
            // SELECT @v = @v + x FROM ...: each row sees what the row before it left, so SQLite reads and sets the variables row by row.
            bool rowByRow = variables.Any(v => read.Names.Contains(v.Variable.Name.ToLowerInvariant()));
            if (rowByRow) text.Substitutes = variables.Select(v => v.Variable.Name.ToLowerInvariant()).Distinct().ToDictionary(n => n, n => "tsql_var('" + n + "')");
            string sql = With(s.WithCtesAndXmlNamespaces, text) + text.Write(s.QueryExpression);
            try
            {
                if (s.Into != null)
                {
                    string table = s.Into.BaseIdentifier.Value;
                    using (SqliteCommand cmd = Command("CREATE " + (table.StartsWith("#") ? "TEMP " : "") + "TABLE " + SqliteText.Quote(table) + " AS " + sql, text, frame)) cmd.ExecuteNonQuery();
                    if (table.StartsWith("#")) frame.Temps.Add(table);
                    using (var cmd = new SqliteCommand("SELECT count(*) FROM " + SqliteText.Quote(table), db)) rowCount = Convert.ToInt32(cmd.ExecuteScalar());
                    Done(0xC1, rowCount);
                    return;
                }
                if (variables.Count > 0)
                {
                    // SELECT @a = x, @b = y ...: the variables take the last row's values, and keep theirs when there is no row.
                    int rows = 0;
                    rowFrame = frame;
                    using (SqliteCommand cmd = Command(sql, text, frame))
                    using (SqliteDataReader r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            rows++;
                            for (int i = 0; i < variables.Count && !rowByRow; i++)
                            {
                                string name = variables[i].Variable.Name.ToLowerInvariant();
                                object value = ToSqlite(r.GetValue(i));
                                if (variables[i].AssignmentKind == AssignmentKind.AddEquals) value = TSqlFunctions.Add(frame.Variables[name].Value, value);
                                Assign(frame, name, value);
                            }
                        }
                    rowCount = rows;
                    return;
                }
                using (SqliteCommand cmd = Command(sql, text, frame))
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    var names = new string[r.FieldCount];
                    var declared = new string[r.FieldCount];
                    QuerySpecification first = First(s.QueryExpression);
                    for (int i = 0; i < names.Length; i++)
                    {
                        var element = first != null && first.SelectElements.Count == names.Length ? first.SelectElements[i] as SelectScalarExpression : null;
                        // An expression without a name has none, as SQL Server gives it.
                        names[i] = element != null && element.ColumnName == null && !(element.Expression is ColumnReferenceExpression) ? "" : r.GetName(i);
                        declared[i] = element != null ? text.ResultType(element, first) : null;
                        if (declared[i] == null) declared[i] = r.GetDataTypeName(i);
                    }
                    var rows = new List<object[]>();
                    while (!fmtOnly && r.Read())
                    {
                        var row = new object[names.Length];
                        for (int i = 0; i < row.Length; i++) row[i] = Value(r, i);
                        rows.Add(row);
                    }
                    rowCount = rows.Count;
                    if (capture != null) { capture.Add(rows); return; }
                    var results = new TdsWriter();
                    results.Results(names, declared, rows);
                    reply.Bytes(results.ToArray());
                    reply.Done(done, 0x10, 0xC1, rows.Count);
                }
            }
            finally { DropScratch(text); }
        }

        /// <summary>tsql_var and tsql_set: a variable that a SELECT @v = ... reads and sets as SQLite reads each row.</summary>
        public object RowVariable(string name) { return rowFrame.Variables[name].Value; }

        public object SetRowVariable(string name, object value)
        {
            Assign(rowFrame, name, value);
            return rowFrame.Variables[name].Value;
        }

        class VariableNames : TSqlFragmentVisitor
        {
            public readonly HashSet<string> Names = new HashSet<string>();
            public override void Visit(VariableReference node) { Names.Add(node.Name.ToLowerInvariant()); }
        }

        static QuerySpecification First(QueryExpression q)
        {
            while (!(q is QuerySpecification))
            {
                if (q is BinaryQueryExpression) q = ((BinaryQueryExpression)q).FirstQueryExpression;
                else if (q is QueryParenthesisExpression) q = ((QueryParenthesisExpression)q).QueryExpression;
                else return null;
            }
            return (QuerySpecification)q;
        }

        static object Value(SqliteDataReader r, int i)
        {
            try { return r.GetValue(i); }
            catch (FormatException) { return r.GetString(i); }
        }

        void Done(int command, int count)
        {
            if (!noCount && capture == null) reply.Done(done, 0x10, command, count);
        }

        void Insert(InsertStatement s, Frame frame)
        {
            var text = new SqliteText(this, frame);
            InsertSpecification spec = s.InsertSpecification;
            var execute = spec.InsertSource as ExecuteInsertSource;
            if (execute == null)
            {
                Changes(text, With(s.WithCtesAndXmlNamespaces, text) + text.Write(spec), frame, 0xC3, text.Target(spec.Target));
                return;
            }
            // INSERT INTO t EXEC p: the rows of the procedure's result sets.
            List<List<object[]>> outer = capture;
            var sets = capture = new List<List<object[]>>();
            try { Execute(execute.Execute, frame); }
            finally { capture = outer; }
            string table = text.Target(spec.Target);
            string columns = spec.Columns.Count == 0 ? "" : "(" + string.Join(", ", spec.Columns.Select(c => SqliteText.Quote(c.MultiPartIdentifier.Identifiers.Last().Value))) + ")";
            int count = 0;
            foreach (object[] row in sets.SelectMany(x => x))
                using (var cmd = new SqliteCommand("INSERT INTO " + table + " " + columns + " VALUES (" + string.Join(", ", row.Select((v, k) => "@p" + k)) + ")", db))
                {
                    for (int k = 0; k < row.Length; k++) cmd.Parameters.Add(new SqliteParameter("@p" + k, ToSqlite(row[k])));
                    count += cmd.ExecuteNonQuery();
                }
            rowCount = count;
            Identity(table, count);
            Done(0xC3, count);
        }

        void Update(UpdateStatement s, Frame frame)
        {
            var text = new SqliteText(this, frame);
            UpdateSpecification spec = s.UpdateSpecification;
            var variables = new List<string>();
            string assignments = text.UpdateAssignments(spec, variables);
            if (assignments != null)
            {
                using (SqliteCommand cmd = Command(With(s.WithCtesAndXmlNamespaces, text) + assignments, text, frame))
                using (SqliteDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                        for (int i = 0; i < variables.Count; i++) Assign(frame, variables[i], ToSqlite(r.GetValue(i)));
                if (!spec.SetClauses.OfType<AssignmentSetClause>().Any(c => c.Column != null)) return;
            }
            Changes(text, With(s.WithCtesAndXmlNamespaces, text) + text.Write(spec), frame, 0xC5, null);
        }

        void Changes(SqliteText text, string sql, Frame frame, int command, string table)
        {
            try
            {
                int count;
                using (SqliteCommand cmd = Command(sql, text, frame)) count = cmd.ExecuteNonQuery();
                rowCount = count;
                if (table != null) Identity(table, count);
                Done(command, count);
            }
            finally { DropScratch(text); }
        }

        // After an INSERT into a table with an identity column: @@IDENTITY and SCOPE_IDENTITY() are the last row's.
        void Identity(string quotedTable, int count)
        {
            if (count <= 0) return;
            string table = quotedTable.Substring(1, quotedTable.Length - 2).Replace("]]", "]");
            KeyValuePair<string, long> column;
            if (!tempIdentities.TryGetValue(table, out column) && !server.Identities.TryGetValue(table, out column)) return;
            using (var cmd = new SqliteCommand("SELECT " + SqliteText.Quote(column.Key) + " FROM " + quotedTable + " WHERE rowid = last_insert_rowid()", db))
                identity = ToSqlite(cmd.ExecuteScalar() ?? DBNull.Value);
        }

        void CreateTable(CreateTableStatement s, Frame frame)
        {
            string table = s.SchemaObjectName.BaseIdentifier.Value;
            CreateTable(table, s.Definition, table.StartsWith("#"), frame);
            if (table.StartsWith("#")) frame.Temps.Add(table);
        }

        void DeclareTable(DeclareTableVariableBody body, Frame frame)
        {
            string table = body.VariableName.Value.ToLowerInvariant() + "~" + frame.Id;
            Exec("DROP TABLE IF EXISTS " + SqliteText.Quote(table));
            CreateTable(table, body.Definition, true, frame);
            frame.Tables[body.VariableName.Value.ToLowerInvariant()] = table;
        }

        // Columns keep their declared types (the answer's types follow them) and compare text as SQL Server's collation does; an IDENTITY
        // column takes the next number when a row comes without it.
        void CreateTable(string table, TableDefinition definition, bool temp, Frame frame)
        {
            var text = new SqliteText(this, frame);
            var columns = new List<string>();
            string identityColumn = null;
            long seed = 1, increment = 1;
            foreach (ColumnDefinition c in definition.ColumnDefinitions)
            {
                string name = SqliteText.Quote(c.ColumnIdentifier.Value);
                if (c.ComputedColumnExpression != null) { columns.Add(name + " AS (" + text.Write(c.ComputedColumnExpression) + ")"); continue; }
                string type = SqliteText.TypeName(c.DataType);
                string column = name + " " + Regex.Replace(type, @"\(max\)", "");
                if (Regex.IsMatch(type, "char|text|sysname")) column += " COLLATE TSQL";
                if (c.IdentityOptions != null)
                {
                    identityColumn = c.ColumnIdentifier.Value;
                    if (c.IdentityOptions.IdentitySeed != null) seed = Convert.ToInt64(Evaluate(c.IdentityOptions.IdentitySeed, frame));
                    if (c.IdentityOptions.IdentityIncrement != null) increment = Convert.ToInt64(Evaluate(c.IdentityOptions.IdentityIncrement, frame));
                }
                else if (c.Constraints.OfType<NullableConstraintDefinition>().Any(n => !n.Nullable)) column += " NOT NULL";
                if (c.DefaultConstraint != null) column += " DEFAULT (" + text.Write(c.DefaultConstraint.Expression) + ")";
                columns.Add(column);
            }
            string quoted = SqliteText.Quote(table);
            Exec("CREATE " + (temp ? "TEMP " : "") + "TABLE " + quoted + " (" + string.Join(", ", columns) + ")");
            // After each INSERT and UPDATE (when the condition holds), the row's columns are set to their converted values.
            void ConvertOnWrite(string suffix, string condition, List<string> sets)
            {
                foreach (string when in sets.Count == 0 ? new string[0] : new[] { "INSERT", "UPDATE" })
                    Exec("CREATE " + (temp ? "TEMP " : "") + "TRIGGER " + SqliteText.Quote(table + "~" + when + suffix) + " AFTER " + when + " ON " + quoted + " FOR EACH ROW "
                        + condition + "BEGIN UPDATE " + quoted + " SET " + string.Join(", ", sets) + " WHERE rowid = NEW.rowid; END");
            }
            var plain = definition.ColumnDefinitions.Where(c => c.ComputedColumnExpression == null).ToList();
            // A date written as other text ('2026-12-01', '2026/12/1 8:00') is kept as SQL Server keeps it: a date and time.
            ConvertOnWrite("", "", plain.Where(c => Regex.IsMatch(SqliteText.TypeName(c.DataType), "^(small)?date(time2?)?$"))
                .Select(c => SqliteText.Quote(c.ColumnIdentifier.Value) + " = tsql_convert('datetime', " + SqliteText.Quote(c.ColumnIdentifier.Value) + ")").ToList());
            // Text written to a whole-number column is converted as SQL Server converts it ('' is 0); SQLite would keep text that is no number.
            var numbers = plain.Where(c => Regex.IsMatch(SqliteText.TypeName(c.DataType), "^((big|small|tiny)?int|bit)$")).ToList();
            ConvertOnWrite("~number", "WHEN " + string.Join(" OR ", numbers.Select(c => "typeof(NEW." + SqliteText.Quote(c.ColumnIdentifier.Value) + ") = 'text'")) + " ",
                numbers.Select(c => SqliteText.Quote(c.ColumnIdentifier.Value) + " = tsql_convert('" + SqliteText.TypeName(c.DataType) + "', " + SqliteText.Quote(c.ColumnIdentifier.Value) + ")").ToList());
            if (identityColumn == null) return;
            // The last value given is kept (in [~identity] of the table's database), so a value is never given twice.
            string id = SqliteText.Quote(identityColumn), counter = temp ? "[~tempidentity]" : "[~identity]", key = Literal(table);
            Exec("CREATE " + (temp ? "TEMP " : "") + "TABLE IF NOT EXISTS " + counter + " (name TEXT PRIMARY KEY, value INTEGER)");
            Exec("INSERT OR REPLACE INTO " + counter + " VALUES (" + key + ", " + (seed - increment) + ")");
            // The trigger accepts an explicit value in the identity column at any time and moves
            // the counter up to it with max(). SQL Server rejects an explicit identity value
            // unless SET IDENTITY_INSERT is ON for that table.
            Exec("CREATE " + (temp ? "TEMP " : "") + "TRIGGER " + SqliteText.Quote(table + "~identity") + " AFTER INSERT ON " + quoted + " FOR EACH ROW BEGIN UPDATE " + counter
                + " SET value = CASE WHEN NEW." + id + " IS NULL THEN value + " + increment + " ELSE max(value, NEW." + id + ") END WHERE name = " + key + "; UPDATE " + quoted + " SET " + id + " = (SELECT value FROM "
                + counter + " WHERE name = " + key + ") WHERE rowid = NEW.rowid AND NEW." + id + " IS NULL; END");
            var entry = new KeyValuePair<string, long>(identityColumn, seed);
            if (temp) tempIdentities[table] = entry;
            else server.Identities[table] = entry;
        }

        // ---- transactions ----

        public void Begin()
        {
            if (TranCount++ == 0) Exec("BEGIN IMMEDIATE");
        }

        public void Commit(bool rollback)
        {
            if (TranCount == 0)
            {
                if (rollback) throw new SqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.", false);
                throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.", false);
            }
            if (!rollback && --TranCount > 0) return;
            TranCount = 0;
            Exec(rollback ? "ROLLBACK" : "COMMIT");
        }

        /// <summary>The pool hands the connection out again: a transaction left open is rolled back, and temporary tables go.</summary>
        public void Reset()
        {
            if (TranCount > 0)
            {
                TranCount = 0;
                try { Exec("ROLLBACK"); } catch (SqliteException) { }
            }
            var temps = new List<string>();
            using (var cmd = new SqliteCommand("SELECT name FROM sqlite_temp_master WHERE type = 'table' AND name <> '~tempidentity'", db))
            using (SqliteDataReader r = cmd.ExecuteReader())
                while (r.Read()) temps.Add(r.GetString(0));
            foreach (string table in temps) Exec("DROP TABLE " + SqliteText.Quote(table));
            tempIdentities.Clear();
            noCount = xactAbort = false;
        }

        void RaiseError(RaiseErrorStatement s, Frame frame)
        {
            object first = Evaluate(s.FirstParameter, frame);
            int severity = Convert.ToInt32(Evaluate(s.SecondParameter, frame));
            var args = s.OptionalParameters.Select(p => Evaluate(p, frame)).ToList();
            int at = 0;
            // A numeric first argument gives only the text 'Error ' followed by the number. SQL
            // Server looks the number up in sys.messages and fails if it is not there. For string
            // messages, each format specifier is replaced by the argument's plain text, so width,
            // precision and flags are ignored where SQL Server applies them.
            string message = first is long ? "Error " + first : Regex.Replace(Convert.ToString(first, Invariant), @"%[-+ 0#]*\d*(?:\.\d+)?[sdiuIxX]", m => at < args.Count ? Convert.ToString(args[at++], Invariant) : "");
            // A severity below 11 sends nothing to the client here. SQL Server sends it to the
            // client as an informational message, as PRINT does.
            if (severity < 11) return;
            // Severities above 16 are reported as 16 here, where SQL Server reports the severity
            // as given.
            throw new SqlError(first is long ? (int)(long)first : 50000, message, false, Math.Min(severity, 16));
        }

        // ---- procedures and functions ----

        void Execute(ExecuteSpecification spec, Frame frame)
        {
            var strings = spec.ExecutableEntity as ExecutableStringList;
            if (strings != null)
            {
                string sql = string.Concat(strings.Strings.Select(x => Convert.ToString(Evaluate(x, frame), Invariant)));
                // The string's Frame is never released, so #temp tables and table variables made
                // inside it stay in the session. SQL Server drops them when the EXEC ends. The
                // sp_executesql branch below does the same with its inner Frame.
                Block(Parse(sql).Batches.SelectMany(b => b.Statements).ToList(), new Frame());
                return;
            }
            var reference = (ExecutableProcedureReference)spec.ExecutableEntity;
            string name = reference.ProcedureReference.ProcedureReference != null
                ? reference.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value
                : Convert.ToString(Evaluate(reference.ProcedureReference.ProcedureVariable, frame), Invariant);
            var arguments = reference.Parameters.Select(p => new Argument
            {
                Name = p.Variable == null ? null : p.Variable.Name,
                Value = p.ParameterValue is DefaultLiteral ? null : Evaluate(p.ParameterValue, frame),
                Output = p.IsOutput,
            }).ToList();
            object status;
            if (string.Equals(name, "sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                var values = new Dictionary<string, object>();
                for (int i = 2; i < arguments.Count; i++) values[arguments[i].Name] = arguments[i].Value;
                var inner = new Frame();
                var types = Declarations(arguments.Count > 1 ? Convert.ToString(arguments[1].Value, Invariant) : null);
                foreach (var t in types) inner.Declare(t.Key, t.Value, null);
                foreach (var v in values) inner.Declare(v.Key, types.ContainsKey(v.Key.ToLowerInvariant()) ? types[v.Key.ToLowerInvariant()] : null, v.Value);
                Block(Parse(Convert.ToString(arguments[0].Value, Invariant)).Batches.SelectMany(b => b.Statements).ToList(), inner);
                for (int i = 2; i < arguments.Count; i++) arguments[i].Value = inner.Variables[arguments[i].Name.ToLowerInvariant()].Value;
                status = 0L;
            }
            else status = Call(name, arguments);
            for (int i = 0; i < arguments.Count; i++)
            {
                var p = reference.Parameters[i];
                if (!p.IsOutput) continue;
                var target = p.ParameterValue as VariableReference;
                if (target != null) Assign(frame, target.Name.ToLowerInvariant(), arguments[i].Value);
            }
            if (spec.Variable != null) Assign(frame, spec.Variable.Name.ToLowerInvariant(), status);
        }

        /// <summary>The rows of a BULK LOAD request (SqlBulkCopy), into the table of the INSERT BULK before it.</summary>
        public void Bulk(TdsReader request, TdsWriter reply)
        {
            var names = new List<string>();
            List<object[]> rows = request.BulkRows(names);
            string sql = "INSERT INTO " + SqliteText.Quote(bulkTable) + " (" + string.Join(", ", names.Select(SqliteText.Quote)) + ") VALUES (" + string.Join(", ", names.Select((n, k) => "@p" + k)) + ")";
            try
            {
                foreach (object[] row in rows)
                    using (var cmd = new SqliteCommand(sql, db))
                    {
                        for (int k = 0; k < row.Length; k++) cmd.Parameters.Add(new SqliteParameter("@p" + k, ToSqlite(row[k])));
                        cmd.ExecuteNonQuery();
                    }
                reply.Done(0xFD, 0x10, 0, rows.Count);
            }
            catch (SqliteException e)
            {
                reply.Error(SqlDialect.Number(SqlDialect.Message(e)), 16, SqlDialect.Message(e), null);
                reply.Done(0xFD, 0x02, 0, 0);
            }
        }

        /// <summary>Runs a procedure of db/: its return status; output arguments get their new values. sp_tablecollations_100 (which
        /// SqlBulkCopy asks) gives the collation of each text column of a table.</summary>
        object Call(string name, List<Argument> arguments)
        {
            if (name.EndsWith("sp_tablecollations_100", StringComparison.OrdinalIgnoreCase))
            {
                var rows = new List<object[]>();
                using (var cmd = new SqliteCommand("SELECT cid + 1, name, type FROM pragma_table_info(@t)", db))
                {
                    cmd.Parameters.Add(new SqliteParameter("@t", Regex.Replace(Convert.ToString(arguments[0].Value, Invariant), @"^.*\.|[\[\]]", "")));
                    using (SqliteDataReader r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            bool text = Regex.IsMatch(r.GetString(2), "char|text", RegexOptions.IgnoreCase);
                            // Every text column gets the same fixed collation name and
                            // TdsWriter.Collation here. SQL Server reports each column's own
                            // collation.
                            rows.Add(new object[] { r.GetInt64(0), r.GetString(1), text ? TdsWriter.Collation : null, text ? "Chinese_PRC_CI_AS" : null });
                        }
                }
                var results = new TdsWriter();
                results.Results(new[] { "colid", "name", "tds_collation_100", "collation_name" }, new[] { "int", "nvarchar", "varbinary", "nvarchar" }, rows);
                reply.Bytes(results.ToArray());
                reply.Done(done, 0x10, 0xC1, rows.Count);
                return 0L;
            }
            ProcedureStatementBody procedure;
            if (!server.Procedures.TryGetValue(Regex.Replace(name, @"^.*\.|[\[\]]", ""), out procedure)) throw new SqlError(2812, "Could not find stored procedure '" + name + "'.", false);
            var frame = new Frame();
            var bound = Bind(procedure.ProcedureReference.Name.BaseIdentifier.Value, procedure.Parameters, arguments, frame);
            Control c;
            try { c = Block(procedure.StatementList.Statements, frame); }
            finally { Release(frame); }
            foreach (var pair in bound)
                if (pair.Value.Output) pair.Value.Value = frame.Variables[pair.Key].Value;
            return c != null && c.Flow == Flow.Return ? c.Value : 0L;
        }

        Dictionary<string, Argument> Bind(string routine, IList<ProcedureParameter> parameters, List<Argument> arguments, Frame frame)
        {
            var bound = new Dictionary<string, Argument>();
            for (int i = 0; i < arguments.Count; i++)
            {
                Argument a = arguments[i];
                ProcedureParameter p = a.Name == null ? (i < parameters.Count ? parameters[i] : null)
                    : parameters.FirstOrDefault(x => string.Equals(x.VariableName.Value, a.Name, StringComparison.OrdinalIgnoreCase));
                if (p == null)
                {
                    if (a.Name == null) throw new SqlError(8144, "Procedure or function " + routine + " has too many arguments specified.", false);
                    throw new SqlError(8145, a.Name + " is not a parameter for procedure " + routine + ".", false);
                }
                bound[p.VariableName.Value.ToLowerInvariant()] = a;
            }
            foreach (ProcedureParameter p in parameters)
            {
                Argument a;
                string key = p.VariableName.Value.ToLowerInvariant();
                object value;
                if (bound.TryGetValue(key, out a) && a.Value != null) value = a.Value;
                else if (p.Value != null) value = Evaluate(p.Value, frame);
                else if (a != null) value = DBNull.Value;
                else throw new SqlError(201, "Procedure or function '" + routine + "' expects parameter '" + p.VariableName.Value + "', which was not supplied.", false);
                frame.Declare(key, SqliteText.TypeName(p.DataType), value);
            }
            return bound;
        }

        void Release(Frame frame)
        {
            foreach (string table in frame.Tables.Values.Concat(frame.Temps))
            {
                tempIdentities.Remove(table);
                Exec("DROP TABLE IF EXISTS " + SqliteText.Quote(table));
            }
        }

        public bool IsFunction(string name) { return server.Functions.ContainsKey(name); }

        /// <summary>A scalar function of db/, called by SQLite through tsql_udf while a statement runs.</summary>
        public object CallFunction(string name, object[] args)
        {
            FunctionStatementBody function = server.Functions[name];
            var frame = new Frame();
            Bind(name, function.Parameters, args.Select(a => new Argument { Value = a }).ToList(), frame);
            try
            {
                Control c = Block(function.StatementList.Statements, frame);
                var type = function.ReturnType as ScalarFunctionReturnType;
                return Coerce(c == null ? DBNull.Value : c.Value, type == null ? null : SqliteText.TypeName(type.DataType));
            }
            finally { Release(frame); }
        }

        /// <summary>A table function of db/ run into a temporary table for one statement: the table's name.</summary>
        public string TableFunction(string name, List<object> args)
        {
            FunctionStatementBody function;
            if (!server.Functions.TryGetValue(name, out function)) throw new SqlError(208, "Invalid object name '" + name + "'.", true);
            string table = "~tvf" + Interlocked.Increment(ref lastScratch);
            var frame = new Frame();
            Bind(name, function.Parameters, args.Select(a => new Argument { Value = a }).ToList(), frame);
            try
            {
                var select = function.ReturnType as SelectFunctionReturnType;
                var text = new SqliteText(this, frame);
                string sql;
                if (select != null) sql = With(select.SelectStatement.WithCtesAndXmlNamespaces, text) + text.Write(select.SelectStatement.QueryExpression);
                else
                {
                    var body = ((TableValuedFunctionReturnType)function.ReturnType).DeclareTableVariableBody;
                    DeclareTable(body, frame);
                    Block(function.StatementList.Statements, frame);
                    sql = "SELECT * FROM " + SqliteText.Quote(frame.TableName(body.VariableName.Value));
                }
                using (SqliteCommand cmd = Command("CREATE TEMP TABLE " + SqliteText.Quote(table) + " AS " + sql, text, frame)) cmd.ExecuteNonQuery();
                DropScratch(text);
                return table;
            }
            finally { Release(frame); }
        }

        /// <summary>OBJECT_ID(name): the table's or view's name when it exists (the catalog views give names as ids), else NULL.</summary>
        public object ObjectId(string name)
        {
            string bare = Regex.Replace(name, @"^.*\.|[\[\]]", "");
            using (var cmd = new SqliteCommand("SELECT name FROM sqlite_master WHERE name = @n COLLATE NOCASE UNION ALL SELECT name FROM sqlite_temp_master WHERE name = @n COLLATE NOCASE", db))
            {
                cmd.Parameters.Add(new SqliteParameter("@n", bare));
                object found = cmd.ExecuteScalar();
                if (found != null) return found;
            }
            return server.Procedures.ContainsKey(bare) || server.Functions.ContainsKey(bare) ? (object)bare : DBNull.Value;
        }
    }
}
