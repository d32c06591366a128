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
        static long lastTransaction;
        readonly TdsServer server;
        readonly Stream stream;
        SqliteConnection db;
        TSqlEngine engine;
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
                        case 0x01: engine.Batch(TdsReader.AfterHeaders(message).Rest(), null, null, reply, 0xFD); break;
                        case 0x03: Rpc(TdsReader.AfterHeaders(message), reply); break;
                        case 0x0E: Transaction(TdsReader.AfterHeaders(message), reply); break;
                        case 0x07: engine.Bulk(message[0] == 0x81 ? new TdsReader(message, 0) : TdsReader.AfterHeaders(message), reply); break;
                        // Batches run to completion before the next message is read, so an
                        // attention is only acknowledged with DONE_ATTN; SQL Server would cancel
                        // the running request.
                        case 0x06: reply.Done(0xFD, 0x20, 0, 0); break;
                        default: throw new NotSupportedException("The SQL Server stand-in does not serve TDS packet type " + type + ".");
                    }
                }
                catch (Exception e) when (!(e is IOException))
                {
                    // What the stand-in cannot run is answered as a SQL error; the session goes on.
                    reply = new TdsWriter();
                    reply.Error(e is NotSupportedException ? 8016 : e is FormatException ? 245 : 50000, 16, e.Message, null);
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
                // The SPID field of each packet header is left zero, where SQL Server puts the
                // session's process id.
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
            // Only the packet size and database name are read from LOGIN7; user name and password
            // are never checked, so any login succeeds, whereas SQL Server rejects a failed login
            // with an error.
            int size = BitConverter.ToInt32(login, 8);
            string database = new TdsReader(login, BitConverter.ToUInt16(login, 68)).Chars(BitConverter.ToUInt16(login, 70));
            // Each session opens the same shared database whatever name was asked for, while SQL
            // Server switches to the named database or fails the login when it does not exist.
            db = server.Open();
            engine = new TSqlEngine(server, db);
            reply.EnvChange(1, database.Length > 0 ? database : "master", "master");
            reply.EnvChange(7, TdsWriter.Collation, new byte[0]);
            reply.EnvChange(2, "us_english", "");
            reply.LoginAck();
            if (size >= 512) packetSize = size;
            reply.EnvChange(4, packetSize.ToString(CultureInfo.InvariantCulture), "4096");
            reply.Done(0xFD, 0, 0, 0);
        }

        // sp_executesql (procedure id 10) runs its statement, a procedure of db/ its body; any other procedure is unknown.
        void Rpc(TdsReader request, TdsWriter reply)
        {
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
                    bool ok = engine.Batch(Convert.ToString(parameters[0].Value), values, parameters.Count > 1 ? Convert.ToString(parameters[1].Value) : null, reply, 0xFF);
                    reply.ReturnStatus(ok ? 0 : 1);
                    for (int i = 2; i < parameters.Count; i++)
                        if (parameters[i].Output) reply.ReturnValue(i, parameters[i], values[parameters[i].Name]);
                    reply.Done(0xFE, ok ? 0 : 0x02, 0xE0, 0);
                }
                else
                {
                    var arguments = new List<Argument>();
                    foreach (RpcParameter p in parameters) arguments.Add(new Argument { Name = p.Name.Length == 0 ? null : p.Name, Value = p.Value, Output = p.Output });
                    int status;
                    bool ok = engine.Procedure(name ?? "#" + id, arguments, reply, 0xFF, out status);
                    reply.ReturnStatus(status);
                    for (int i = 0; i < parameters.Count; i++)
                        if (parameters[i].Output) reply.ReturnValue(i, parameters[i], arguments[i].Value);
                    reply.Done(0xFE, ok ? 0 : 0x02, 0xE0, 0);
                }
            }
        }

        void Transaction(TdsReader request, TdsWriter reply)
        {
            int type = request.U16();
            try
            {
                // Only begin, commit and rollback requests are served; SQL Server also handles the
                // other transaction manager requests, such as save points and distributed
                // transactions.
                if (type == 5)
                {
                    engine.Begin();
                    transaction = BitConverter.GetBytes(Interlocked.Increment(ref lastTransaction));
                    reply.EnvChange(8, transaction, new byte[0]);
                }
                else if (type == 7 || type == 8)
                {
                    byte[] old = transaction ?? new byte[8];
                    transaction = null;
                    while (engine.TranCount > 0) engine.Commit(type == 8);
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
            engine.Reset();
        }
    }
}
