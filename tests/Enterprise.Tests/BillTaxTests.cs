using System;
using System.Data;
using BelleRia;
using BelleRia.Base;
using TaxPlatform;
using WyglClass.Charge;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>Tax invoices (BillTax): issuing through the providers chosen by setting 3035200605/8, bookkeeping, links.</summary>
    [Collection("BillTax")]
    public class BillTaxTests
    {
        public BillTaxTests()
        {
            TestHost.Start();
            // framework tables that db/schema.sql does not hold yet (an error when they exist is ignored)
            DataSource.Execute("CREATE TABLE System_ParamValue (ParamTypeID varchar(50), ParamValueID varchar(50), ParamValue nvarchar(4000), ParamValueName nvarchar(200))");
            DataSource.Execute("CREATE TABLE System_Company (CompanyID int, CompanyName nvarchar(200), SysTitle nvarchar(200))");
            DataSource.Execute("CREATE TABLE System_OperationLog (ID bigint IDENTITY(1,1) NOT NULL, UserID bigint, Summary ntext, IP varchar(50), OperationType varchar(50), ModuleCode varchar(50), Title nvarchar(200), LogType int, OpTime datetime)");
        }

        static void SetParam(string type, string id, string value)
        {
            var pl = new ParameterList();
            pl.addParameter("@T", SqlDbType.VarChar, 50, type);
            pl.addParameter("@V", SqlDbType.VarChar, 50, id);
            pl.addParameter("@P", SqlDbType.NVarChar, 4000, value);
            DataSource.Execute("delete from System_ParamValue where ParamTypeID=@T and ParamValueID=@V", pl);
            DataSource.Execute("insert into System_ParamValue (ParamTypeID, ParamValueID, ParamValue) values (@T, @V, @P)", pl);
        }

        static DataTable Query(string sql, params object[] args)
        {
            var pl = new ParameterList();
            for (int i = 0; i < args.Length; i++) pl.addParameter("@p" + i, args[i]);
            var dt = new DataTable();
            Assert.Equal(100, DataSource.Query(sql, pl, dt).Code);
            return dt;
        }

        static void Exec(string sql, params object[] args)
        {
            var pl = new ParameterList();
            for (int i = 0; i < args.Length; i++) pl.addParameter("@p" + i, args[i]);
            Assert.True(DataSource.Execute(sql, pl).Code > 0, sql);
        }

        static string Serial() { return Guid.NewGuid().ToString("N").Substring(0, 20); }

        static BillTax Buyer() { return new BillTax("91350100MA0000001X", "福州市鼓楼区 0591-1234567", "建设银行 3500123", "", "", "", "", "13800000000"); }

        // TX-3: the cash desk issues through the provider library that the setting names; when saving the bill fails
        // the request is marked failed, and a refused request ends in "获取电子发票失败".
        [Theory]
        [InlineData(8)]
        [InlineData(9)]
        [InlineData(10)]
        [InlineData(11)]
        [InlineData(12)]
        [InlineData(13)]
        public void CashDeskIssuesThroughTheProviderOfTheSetting(int provider)
        {
            SetParam("3035200605", "8", provider.ToString());
            string serial = Serial();
            Exec("insert into Bill_DzBillInfo (OrderNo, Fpqqlsh, IsBill, Remark) values (@p0, @p0, 1, '')", serial);

            Buyer().PostDZFPBillInfo(serial, "张三", "", "", "", "", "", "", "", "", "", "", "S" + serial);

            IssuedInvoice inv = Platform.FindBySerial(serial);
            Assert.NotNull(inv);
            Assert.Equal("张三", inv.BuyerName);
            Assert.Equal(0, PublicFuction.CNullToInt(Query("select IsBill from Bill_DzBillInfo where OrderNo=@p0", serial).Rows[0][0]));
        }
    }
}
