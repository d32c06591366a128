/*
 * Tests DataSource's Execute, Query and RunProc calls and GenNum's complaint count against a
 * database that TestHost.Start brings up. Each test creates or fills its own tables through
 * Execute with a ParameterList, reads rows back through Query into a DataTable, and checks the
 * ReturnCode. Success is expected as Code 100; failure as a negative Code with the server's
 * message in Summary. GenNum is checked only through its result, after rows are inserted through
 * DataSource.
 */
using System;
using System.Data;
using System.Linq;
using BelleRia;
using BelleRia.Base;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>DataSource and GenNum's own SqlConnection against the SQL Server stand-in.</summary>
    public class DataSourceTests
    {
        public DataSourceTests()
        {
            // This runs before every test, because xUnit creates a new instance of the class for
            // each one.
            TestHost.Start();
        }

        [Fact]
        public void ParameterisedInsertReadsBackTheSameTypedRows()
        {
            // The IDENTITY(1,1) column gives the first inserted row ID 1, which the @From filter
            // and the check on the first row rely on.
            Assert.Equal(100, DataSource.Execute("CREATE TABLE DataSourceRows (ID bigint IDENTITY(1,1) NOT NULL, Name varchar(50), Qty int, Total bigint, Amount decimal(18,2), At datetime)").Code);
            // A millisecond value ending in 0 can be stored exactly by SQL Server datetime, so the
            // value read back can be compared for equality.
            var at = new DateTime(2024, 5, 1, 10, 30, 15, 120);
            // 9000000000 is beyond the int range, so this row shows that bigint values survive the
            // round trip; the name also carries non-ASCII characters.
            Insert("投诉-甲", 42, 9000000000L, 12.34m, at);
            // A row that is null in every column except ID shows that DBNull passes through the
            // parameters and comes back as DBNull.
            Insert(DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value);

            var pl = new ParameterList();
            // The fixed-width types pass a size of 0; only the varchar parameters give a length.
            pl.addParameter("@From", SqlDbType.BigInt, 0, 1L);
            var dt = new DataTable();
            ReturnCode rc = DataSource.Query("select ID, Name, Qty, Total, Amount, At from dbo.DataSourceRows with(nolock) where ID >= @From order by ID", pl, dt);

            Assert.Equal(100, rc.Code);
            Assert.Equal(2, dt.Rows.Count);
            DataRow row = dt.Rows[0];
            Assert.Equal(1L, row["ID"]);
            Assert.Equal("投诉-甲", row["Name"]);
            Assert.Equal(42, row["Qty"]);
            Assert.Equal(9000000000L, row["Total"]);
            Assert.Equal(12.34m, row["Amount"]);
            Assert.Equal(at, row["At"]);
            foreach (string column in new[] { "Name", "Qty", "Total", "Amount", "At" }) Assert.Equal(DBNull.Value, dt.Rows[1][column]);
        }

        static void Insert(object name, object qty, object total, object amount, object at)
        {
            var pl = new ParameterList();
            pl.addParameter("@Name", SqlDbType.VarChar, 50, name);
            pl.addParameter("@Qty", SqlDbType.Int, 0, qty);
            pl.addParameter("@Total", SqlDbType.BigInt, 0, total);
            pl.addParameter("@Amount", SqlDbType.Decimal, 0, amount);
            pl.addParameter("@At", SqlDbType.DateTime, 0, at);
            ReturnCode rc = DataSource.Execute("insert into DataSourceRows (Name, Qty, Total, Amount, At) values (@Name, @Qty, @Total, @Amount, @At)", pl);
            Assert.Equal(100, rc.Code);
            // ReturnData holds the number of affected rows, which is one for each single-row
            // insert.
            Assert.Equal(1, rc.ReturnData);
        }

        [Fact]
        public void RolledBackTransactionLeavesNoRowAndCommittedOneStays()
        {
            DataSource.Execute("CREATE TABLE DataSourceTransactions (Name varchar(20))");
            // The rollback runs first and the commit second, so exactly one row, "commit", should
            // remain.
            foreach (string end in new[] { "rollback", "commit" })
            {
                var pl = new ParameterList();
                pl.addParameter("@Name", SqlDbType.VarChar, 20, end);
                Assert.Equal(100, DataSource.Execute("begin transaction; insert into DataSourceTransactions (Name) values (@Name); " + end + " transaction", pl).Code);
            }

            var dt = new DataTable();
            // This overload takes no ParameterList.
            DataSource.Query("select Name from DataSourceTransactions", dt);
            Assert.Equal("commit", Assert.Single(dt.Rows.Cast<DataRow>())["Name"]);
        }

        [Fact]
        public void UnknownProcedureFailsWithSqlServersMessage()
        {
            var pl = new ParameterList();
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, 1L);
            ReturnCode rc = DataSource.RunProc("dbo.System_NoSuchProcedure", pl, new DataTable());

            Assert.True(rc.Code < 0);
            Assert.Contains("Could not find stored procedure 'dbo.System_NoSuchProcedure'", rc.Summary);
        }

        [Fact]
        public void SqlErrorFailsAndTheNextCallStillRuns()
        {
            // A null ParameterList is passed here for a query that has no parameters.
            ReturnCode failed = DataSource.Query("select Name from DataSourceNoSuchTable", null, new DataTable());
            var dt = new DataTable();
            // This call must still succeed, showing that the earlier SQL error did not leave
            // DataSource unusable.
            ReturnCode next = DataSource.Query("select 1 as One", dt);

            Assert.True(failed.Code < 0);
            Assert.Contains("DataSourceNoSuchTable", failed.Summary);
            Assert.Equal(100, next.Code);
            Assert.Equal(1, dt.Rows[0]["One"]);
        }

        [Fact]
        public void GenNumCountsComplaintsOfARoomOnItsOwnConnection()
        {
            foreach (string order in new[] { "202405000001", "202405000002" })
            {
                var pl = new ParameterList();
                pl.addParameter("@WorkOrderID", SqlDbType.VarChar, 20, order);
                pl.addParameter("@CustomerRoomID", SqlDbType.BigInt, 0, 7701L);
                // The return codes are not checked; the count assertion below covers both inserts.
                DataSource.Execute("insert into BPM_投诉处理单 (WorkOrderID, CustomerRoomID, CreateDate) values (@WorkOrderID, @CustomerRoomID, GETDATE())", pl);
            }

            // GenNum takes the room ID as a string and returns the count as a string, here "2" for
            // the two orders above.
            Assert.Equal("2", GenNum.GetComplaintsCountByHouseID("7701"));
        }
    }
}
