// Stand-in for SQL Server: one client connection, speaking TDS 7.4, with its own SQLite connection to the shared database.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace Stubs.SqlServer
{
    class TdsSession : IDisposable
    {
        static readonly Regex Exec = new Regex(@"^exec(ute)?\s+([\w.\[\]]+)", RegexOptions.IgnoreCase);
        static readonly Regex Declaration = new Regex(@"^declare\s+@\w+\s+(?!table\b)", RegexOptions.IgnoreCase);
        static long lastTransaction;
        readonly TdsServer server;
        readonly Stream stream;
        SqliteConnection db;
        byte[] transaction;
        int packetSize = 4096;

        public TdsSession(TdsServer server, Stream stream)
        {
            this.server = server;
            this.stream = stream;
        }

        public void Dispose()
        {
            if (db != null) db.Dispose();
        }

        public void Run()
        {
            byte[] message;
            int type;
            bool reset;
            while ((message = Read(out type, out reset)) != null)
            {
                if (reset) Reset();
                var reply = new TdsWriter();
                try
                {
                    switch (type)
                    {
                        case 0x12: Send(PreLogin()); continue;
                        case 0x10: Login(message, reply); break;
                        case 0x01: Execute(TdsReader.AfterHeaders(message).Rest(), null, reply, 0xFD); break;
                        case 0x03: Rpc(TdsReader.AfterHeaders(message), reply); break;
                        case 0x0E: Transaction(TdsReader.AfterHeaders(message), reply); break;
                        case 0x06: reply.Done(0xFD, 0x20, 0, 0); break;
                        default: throw new NotSupportedException("The SQL Server stand-in does not serve TDS packet type " + type + ".");
                    }
                }
                catch (NotSupportedException e)
                {
                    reply = new TdsWriter();
                    reply.Error(8016, 16, e.Message, null);
                    reply.Done(0xFD, 0x02, 0, 0);
                }
                Send(reply.Finish());
            }
        }

        byte[] Read(out int type, out bool reset)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            reset = false;
            while (true)
            {
                if (!ReadFully(header)) return null;
                type = header[0];
                reset |= (header[1] & 0x08) != 0;
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(body)) return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) return message.ToArray();
            }
        }

        bool ReadFully(byte[] buffer)
        {
            for (int got = 0, n; got < buffer.Length; got += n)
                if ((n = stream.Read(buffer, got, buffer.Length - got)) == 0) return false;
            return true;
        }

        void Send(byte[] data)
        {
            int chunk = packetSize - 8, id = 1;
            for (int at = 0; at == 0 || at < data.Length; at += chunk, id++)
            {
                int n = Math.Min(chunk, data.Length - at);
                bool last = at + n >= data.Length;
                stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id, 0 }, 0, 8);
                stream.Write(data, at, n);
            }
            stream.Flush();
        }

        // Options VERSION, ENCRYPTION (2: not supported, so no TLS), INSTOPT, THREADID, MARS, then their data.
        static byte[] PreLogin()
        {
            byte[] lengths = { 6, 1, 1, 0, 1 };
            var b = new List<byte>();
            int offset = 5 * lengths.Length + 1;
            for (int i = 0; i < lengths.Length; i++)
            {
                b.AddRange(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, lengths[i] });
                offset += lengths[i];
            }
            b.Add(0xFF);
            b.AddRange(new byte[] { 12, 0, 0x07, 0xD0, 0, 0, 2, 0, 0 });
            return b.ToArray();
        }

        void Login(byte[] login, TdsWriter reply)
        {
            int size = BitConverter.ToInt32(login, 8);
            string database = new TdsReader(login, BitConverter.ToUInt16(login, 68)).Chars(BitConverter.ToUInt16(login, 70));
            db = server.Open();
            reply.EnvChange(1, database.Length > 0 ? database : "master", "master");
            reply.EnvChange(7, TdsWriter.Collation, new byte[0]);
            reply.EnvChange(2, "us_english", "");
            reply.LoginAck();
            if (size >= 512) packetSize = size;
            reply.EnvChange(4, packetSize.ToString(CultureInfo.InvariantCulture), "4096");
            reply.Done(0xFD, 0, 0, 0);
        }

        // sp_executesql (procedure id 10) runs its statement, a procedure of db/schema.sql its body; any other procedure is unknown.
        void Rpc(TdsReader request, TdsWriter reply)
        {
            KeyValuePair<string[], string> procedure;
            while (!request.End)
            {
                int length = request.U16();
                string name = length == 0xFFFF ? null : request.Chars(length);
                int id = length == 0xFFFF ? request.U16() : 0;
                request.U16();
                var parameters = new List<RpcParameter>();
                while (!request.End && request.Peek() != 0x80 && request.Peek() != 0xFF) parameters.Add(request.Parameter());
                if (!request.End) request.U8();
                if (id == 10 || name != null && Regex.IsMatch(name, @"^(\[?sys\]?\.)?\[?sp_executesql\]?$", RegexOptions.IgnoreCase))
                {
                    var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 2; i < parameters.Count; i++) values[parameters[i].Name] = parameters[i].Value;
                    bool ok = Execute(Convert.ToString(parameters[0].Value), values, reply, 0xFF);
                    reply.ReturnStatus(ok ? 0 : 1);
                    for (int i = 2; i < parameters.Count; i++)
                        if (parameters[i].Output) reply.ReturnValue(i, parameters[i]);
                    reply.Done(0xFE, ok ? 0 : 0x02, 0xE0, 0);
                }
                else if (name != null && server.Procedures.TryGetValue(Regex.Replace(name, @"^(\[?dbo\]?\.)|[\[\]]", ""), out procedure))
                {
                    var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    foreach (string declared in procedure.Key) values[declared] = DBNull.Value;
                    foreach (RpcParameter parameter in parameters) values[parameter.Name] = parameter.Value;
                    bool ok = Execute(procedure.Value, values, reply, 0xFF);
                    reply.ReturnStatus(ok ? 0 : -6);
                    reply.Done(0xFE, ok ? 0 : 0x02, 0xE0, 0);
                }
                else
                {
                    UnknownProcedure(name ?? "#" + id, reply);
                    reply.Done(0xFE, 0x02, 0xE0, 0);
                }
            }
        }

        /// <summary>Runs each statement of a batch on SQLite, with the batch's parameters and DECLAREd variables; stops at the first error.
        /// As SQL Server compiles a batch before it runs any of it, a statement that SQLite cannot compile fails the batch with nothing done
        /// (a table that is missing then is looked for when its statement runs, as SQL Server defers the names it does not know).</summary>
        bool Execute(string sql, Dictionary<string, object> parameters, TdsWriter reply, int done)
        {
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (parameters != null) foreach (var p in parameters) values[p.Key] = p.Value;
            List<string> statements = SqlDialect.Statements(sql);
            foreach (string statement in statements)
            {
                if (Exec.IsMatch(statement)) continue;
                try
                {
                    if (Declaration.IsMatch(statement)) Declare(statement, values, false);
                    else using (var cmd = new SqliteCommand("EXPLAIN " + (SqlDialect.Assigning(statement, new List<string>()) ?? statement), db))
                        {
                            Bind(cmd, cmd.CommandText, values);
                            cmd.ExecuteNonQuery();
                        }
                }
                catch (Exception e) when (!SqlDialect.Message(e).StartsWith("no such table"))
                {
                    Fail(e, reply, done);
                    return false;
                }
                catch (Exception) { }
            }
            foreach (string statement in statements)
            {
                Match exec = Exec.Match(statement);
                if (exec.Success)
                {
                    UnknownProcedure(exec.Groups[2].Value, reply);
                    reply.Done(done, 0x02, 0, 0);
                    return false;
                }
                var variables = new List<string>();
                string assigning = SqlDialect.Assigning(statement, variables);
                try
                {
                    if (Declaration.IsMatch(statement))
                    {
                        Declare(statement, values, true);
                        continue;
                    }
                    using (var cmd = new SqliteCommand(assigning ?? statement, db))
                    {
                        Bind(cmd, cmd.CommandText, values);
                        using (SqliteDataReader r = cmd.ExecuteReader())
                        {
                            if (assigning != null)
                            {
                                // SELECT @a = x: the variable takes the value of the last row, and keeps its value when there is none.
                                while (r.Read())
                                    for (int i = 0; i < variables.Count && i < r.FieldCount; i++) values[variables[i]] = r.GetValue(i);
                                continue;
                            }
                            if (r.FieldCount == 0)
                            {
                                int command = SqlDialect.CommandCode(statement);
                                reply.Done(done, command == 0 ? 0 : 0x10, command, command == 0 ? 0 : Math.Max(0, r.RecordsAffected));
                                continue;
                            }
                            var names = new string[r.FieldCount];
                            var declared = new string[r.FieldCount];
                            for (int i = 0; i < names.Length; i++)
                            {
                                names[i] = r.GetName(i);
                                declared[i] = r.GetDataTypeName(i);
                            }
                            var rows = new List<object[]>();
                            while (r.Read())
                            {
                                var row = new object[names.Length];
                                for (int i = 0; i < row.Length; i++) row[i] = r.GetValue(i);
                                rows.Add(row);
                            }
                            var results = new TdsWriter();
                            results.Results(names, declared, rows);
                            reply.Bytes(results.ToArray());
                            reply.Done(done, 0x10, 0xC1, rows.Count);
                        }
                    }
                }
                catch (Exception e)
                {
                    Fail(e, reply, done);
                    return false;
                }
            }
            return true;
        }

        static void Fail(Exception e, TdsWriter reply, int done)
        {
            string message = SqlDialect.Message(e);
            reply.Error(SqlDialect.Number(message), 16, message, null);
            reply.Done(done, 0x02, 0, 0);
        }

        // DECLARE @a int, @b varchar(10) = 'x': each variable starts as NULL or as its value.
        void Declare(string statement, Dictionary<string, object> values, bool run)
        {
            foreach (Match m in Regex.Matches(statement, @"(@\w+)\s+(?:as\s+)?\w+(?:\s*\([\w\s,]*\))?(?:\s*=\s*('(?:[^']|'')*'|-?[\d.]+))?"))
            {
                object value = DBNull.Value;
                if (run && m.Groups[2].Success)
                    using (var cmd = new SqliteCommand("SELECT " + m.Groups[2].Value, db)) value = cmd.ExecuteScalar();
                values[m.Groups[1].Value] = value;
            }
        }

        static void UnknownProcedure(string procedure, TdsWriter reply)
        {
            reply.Error(2812, 16, "Could not find stored procedure '" + procedure + "'.", procedure);
        }

        // T-SQL parameters are named without regard to case; each statement gets those it names.
        static void Bind(SqliteCommand cmd, string statement, Dictionary<string, object> parameters)
        {
            if (parameters == null) return;
            var bound = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in Regex.Matches(statement, @"(?<![\w@])@\w+"))
            {
                object value;
                if (!bound.Add(m.Value) || !parameters.TryGetValue(m.Value, out value)) continue;
                if (value is DateTime) value = ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                else if (value is decimal) value = (double)(decimal)value;
                else if (value is bool) value = (bool)value ? 1 : 0;
                else if (value is float) value = (double)(float)value;
                else if (value is TimeSpan) value = value.ToString();
                cmd.Parameters.Add(new SqliteParameter(m.Value, value));
            }
        }

        void Transaction(TdsReader request, TdsWriter reply)
        {
            int type = request.U16();
            try
            {
                if (type == 5)
                {
                    Run("BEGIN IMMEDIATE");
                    transaction = BitConverter.GetBytes(Interlocked.Increment(ref lastTransaction));
                    reply.EnvChange(8, transaction, new byte[0]);
                }
                else if (type == 7 || type == 8)
                {
                    byte[] old = transaction ?? new byte[8];
                    if (transaction != null) EndTransaction(type == 7 ? "COMMIT" : "ROLLBACK");
                    reply.EnvChange(type == 7 ? 9 : 10, new byte[0], old);
                }
                else throw new NotSupportedException("The SQL Server stand-in does not serve transaction request " + type + ".");
                reply.Done(0xFD, 0, 0, 0);
            }
            catch (Exception e)
            {
                reply.Error(3902, 16, SqlDialect.Message(e), null);
                reply.Done(0xFD, 0x02, 0, 0);
            }
        }

        // The pool hands the connection out again: a transaction left open, by a request or by BEGIN TRANSACTION in a batch, is rolled back.
        void Reset()
        {
            transaction = null;
            try { Run("ROLLBACK"); }
            catch (SqliteException) { }
        }

        void EndTransaction(string sql)
        {
            transaction = null;
            Run(sql);
        }

        void Run(string sql)
        {
            using (var cmd = new SqliteCommand(sql, db)) cmd.ExecuteNonQuery();
        }
    }
}
