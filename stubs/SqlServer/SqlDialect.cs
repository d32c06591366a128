// Stand-in for SQL Server: SQLite errors as SQL Server reports them.
using System;
using Mono.Data.Sqlite;

namespace Stubs.SqlServer
{
    static class SqlDialect
    {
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
