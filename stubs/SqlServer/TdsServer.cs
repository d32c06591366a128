// Stand-in for SQL Server: a TDS 7.4 listener on 127.0.0.1 whose sessions hand each statement on to one SQLite database.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System.Threading;
using Mono.Data.Sqlite;

namespace Stubs.SqlServer
{
    /// <summary>
    /// Serves TDS on the loopback address only and hands every session's statements to one SQLite
    /// file in the temp folder, made fresh by Start and loaded from the schema file, then from the
    /// procedures folder beside it. Each accepted connection runs on its own background thread.
    /// Stop closes the listener and every open client.
    /// </summary>
    public class TdsServer
    {
        readonly int port;
        readonly string schemaPath;
        readonly List<TcpClient> clients = new List<TcpClient>();
        TcpListener listener;

        public TdsServer(int port, string schemaPath)
        {
            this.port = port;
            this.schemaPath = schemaPath;
        }

        /// <summary>The procedures and functions of db/ by name, the identity column (and seed) of each table, and batches already parsed.</summary>
        internal readonly ConcurrentDictionary<string, ProcedureStatementBody> Procedures = new ConcurrentDictionary<string, ProcedureStatementBody>(StringComparer.OrdinalIgnoreCase);
        internal readonly ConcurrentDictionary<string, FunctionStatementBody> Functions = new ConcurrentDictionary<string, FunctionStatementBody>(StringComparer.OrdinalIgnoreCase);
        internal readonly ConcurrentDictionary<string, KeyValuePair<string, long>> Identities = new ConcurrentDictionary<string, KeyValuePair<string, long>>(StringComparer.OrdinalIgnoreCase);
        internal readonly ConcurrentDictionary<string, TSqlScript> Parsed = new ConcurrentDictionary<string, TSqlScript>();

        /// <summary>The SQLite file that all sessions share; each session opens its own connection to it.</summary>
        public string DatabaseFile { get; private set; }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            // The port is ours, so a database file left for it by an earlier run that was not stopped is no one's.
            string prefix = "sqlserver-standin-" + port + "-";
            foreach (string stale in Directory.GetFiles(Path.GetTempPath(), prefix + "*"))
                try { File.Delete(stale); } catch (IOException) { }
            // Unlike SQL Server, whose databases outlive the server, each Start begins with a new
            // empty file and Stop deletes it, so no data survives a restart.
            DatabaseFile = Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N") + ".db");
            try
            {
                using (SqliteConnection db = Open())
                {
                    using (var cmd = new SqliteCommand("PRAGMA journal_mode=WAL", db)) cmd.ExecuteNonQuery();
                    if (!string.IsNullOrEmpty(schemaPath)) LoadSchema(db);
                }
            }
            catch (Exception)
            {
                Stop();
                throw;
            }
            new Thread(Accept) { IsBackground = true, Name = "SqlServer stand-in" }.Start();
        }

        public void Stop()
        {
            if (listener == null) return;
            listener.Stop();
            listener = null;
            lock (clients) foreach (TcpClient c in clients) c.Close();
            foreach (string suffix in new[] { "", "-wal", "-shm" })
                try { File.Delete(DatabaseFile + suffix); } catch (IOException) { }
        }

        internal SqliteConnection Open()
        {
            var db = new SqliteConnection("Data Source=" + DatabaseFile + ";Default Timeout=15");
            db.Open();
            return db;
        }

        // Runs db/schema.sql, then each db/procedures/*.sql beside it: tables, views and indexes are made, procedures and functions kept.
        void LoadSchema(SqliteConnection db)
        {
            var files = new List<string> { schemaPath };
            string procedures = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(schemaPath)), "procedures");
            if (Directory.Exists(procedures)) files.AddRange(Directory.GetFiles(procedures, "*.sql").OrderBy(f => f, StringComparer.Ordinal));
            var engine = new TSqlEngine(this, db);
            foreach (string file in files)
            {
                var reply = new TdsWriter();
                if (!engine.Batch(File.ReadAllText(file), null, null, reply, 0xFD))
                    throw new InvalidDataException(file + ": " + TdsWriter.FirstError(reply.ToArray()));
            }
        }

        void Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                lock (clients) clients.Add(client);
                new Thread(() => Serve(client)) { IsBackground = true, Name = "SqlServer stand-in session" }.Start();
            }
        }

        void Serve(TcpClient client)
        {
            try
            {
                using (var session = new TdsSession(this, client.GetStream())) session.Run();
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (Exception e) { Console.Error.WriteLine("SQL Server stand-in: " + e); }
            finally
            {
                client.Close();
                lock (clients) clients.Remove(client);
            }
        }
    }
}
