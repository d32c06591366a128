// Stand-in for SQL Server: a TDS 7.4 listener on 127.0.0.1 whose sessions hand each statement on to one SQLite database.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace Stubs.SqlServer
{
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

        /// <summary>The procedures that db/schema.sql creates, by name: their parameters and their T-SQL body.</summary>
        internal readonly Dictionary<string, KeyValuePair<string[], string>> Procedures = new Dictionary<string, KeyValuePair<string[], string>>(StringComparer.OrdinalIgnoreCase);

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

        // Runs db/schema.sql: T-SQL CREATE TABLE statements, with or without ';' or GO between them; a CREATE PROCEDURE, ended by GO, is kept to run when called.
        void LoadSchema(SqliteConnection db)
        {
            string text = Regex.Replace(File.ReadAllText(schemaPath), @"(?ims)^\s*create\s+proc(?:edure)?\s+(?:\[?dbo\]?\.)?\[?(\w+)\]?(.*?)\bas\b(.*?)^\s*go\s*$", m =>
            {
                var parameters = new List<string>();
                foreach (Match p in Regex.Matches(m.Groups[2].Value, @"@\w+")) parameters.Add(p.Value);
                Procedures[m.Groups[1].Value] = new KeyValuePair<string[], string>(parameters.ToArray(), m.Groups[3].Value);
                return "";
            });
            text = Regex.Replace(text, @"(?im)^\s*go\s*$", ";");
            text = Regex.Replace(text, @"(?im)^(\s*create\s)", ";$1");
            foreach (string statement in SqlDialect.Statements(text))
            {
                try
                {
                    using (var cmd = new SqliteCommand(statement, db)) cmd.ExecuteNonQuery();
                }
                catch (SqliteException e)
                {
                    throw new InvalidDataException(schemaPath + ": " + SqlDialect.Message(e) + " in: " + statement, e);
                }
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
