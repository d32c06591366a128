// Stand-in for SQL Server: NEWID(), which SQLite lacks (RecordCheck.CheckIOS orders by it to sample at random).
using System;
using Mono.Data.Sqlite;

namespace Stubs.SqlServer
{
    /// <summary>NEWID(): a new uniqueidentifier, as text.</summary>
    [SqliteFunction(Name = "NEWID", Arguments = 0, FuncType = FunctionType.Scalar)]
    class NewIdFunction : SqliteFunction
    {
        public override object Invoke(object[] args) { return Guid.NewGuid().ToString().ToUpperInvariant(); }
    }
}
