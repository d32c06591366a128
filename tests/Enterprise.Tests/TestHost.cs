/*
 * Starts one TdsServer per run on the configured port, loaded with the schema file found by
 * walking up the directory tree. Later calls reuse it, and it is stopped when the process exits or
 * the domain unloads.
 */
using System;
using System.Configuration;
using System.IO;
using Stubs.SqlServer;

namespace Enterprise.Tests
{
    /// <summary>Starts the SQL Server stand-in once per test run, on the SqlServerPort setting, with db/schema.sql loaded.</summary>
    public static class TestHost
    {
        static readonly object gate = new object();
        static TdsServer server;

        public static void Start()
        {
            lock (gate)
            {
                // The server is assigned only after Start succeeds, so a failed start leaves it
                // null and the next call tries again.
                if (server != null) return;
                // int.Parse throws if SqlServerPort is missing or not a number.
                var started = new TdsServer(int.Parse(ConfigurationManager.AppSettings["SqlServerPort"]), FindSchema());
                started.Start();
                AppDomain.CurrentDomain.ProcessExit += (s, e) => started.Stop();
                AppDomain.CurrentDomain.DomainUnload += (s, e) => started.Stop();
                server = started;
            }
        }

        static string FindSchema()
        {
            // The base directory is searched first, then the assembly's folder, each from itself
            // up to the root.
            foreach (string start in new[] { AppDomain.CurrentDomain.BaseDirectory, Path.GetDirectoryName(typeof(TestHost).Assembly.Location) })
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    string path = Path.Combine(dir.FullName, "db", "schema.sql");
                    if (File.Exists(path)) return path;
                }
            throw new FileNotFoundException("db/schema.sql not found above " + AppDomain.CurrentDomain.BaseDirectory);
        }
    }
}
