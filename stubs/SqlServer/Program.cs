// Stand-in for SQL Server: runs the TDS stand-in by hand, `SqlServer.exe PORT SCHEMA` (or Port/SchemaPath from App.config).
using System;
using System.Configuration;
using System.Threading;

namespace Stubs.SqlServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = int.Parse(args.Length > 0 ? args[0] : ConfigurationManager.AppSettings["Port"]);
            string schema = args.Length > 1 ? args[1] : ConfigurationManager.AppSettings["SchemaPath"];
            var server = new TdsServer(port, schema);
            server.Start();
            Console.CancelKeyPress += (s, e) => server.Stop();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1," + port + " (SQLite " + server.DatabaseFile + "); Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
