using System;
using System.Configuration;
using System.Data;
using BelleRia;
using BelleRia.Base;
using WyglClass.Charge;
using Xunit;

namespace Enterprise.Tests
{
    public class ChargeTests
    {
        const string PosKey = "ChargeTestPosKey";
        static readonly object gate = new object();
        static Stubs.PosGateway.PosGateway pos;

        public ChargeTests()
        {
            TestHost.Start();
            WebHost.SignIn(1, "tester", "tester");
        }

        static ReturnCode Exec(string sql, params object[] nameValues)
        {
            ParameterList pl = new ParameterList();
            for (int i = 0; i < nameValues.Length; i += 2) pl.addParameter((string)nameValues[i], nameValues[i + 1]);
            ReturnCode rc = DataSource.Execute(sql, pl);
            Assert.True(rc.Code >= 0, rc.Summary);
            return rc;
        }

        static DataTable Rows(string sql)
        {
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);
            return dt;
        }

        static void Param(string type, string id, string value)
        {
            Exec("delete from System_ParamValue where ParamTypeID=@T and ParamValueID=@I", "@T", type, "@I", id);
            Exec("insert into System_ParamValue (ParamTypeID,ParamValueID,ParamValue) values (@T,@I,@V)", "@T", type, "@I", id, "@V", value);
        }

        /// <summary>The POS gateway stand-in, with params 3035151041/1 (URL) and /2 (AES key) pointing at it.</summary>
        static Stubs.PosGateway.PosGateway Pos()
        {
            lock (gate)
            {
                if (pos == null)
                {
                    int port = int.Parse(ConfigurationManager.AppSettings["PosGatewayPort"]);
                    pos = new Stubs.PosGateway.PosGateway(port, PosKey);
                    pos.Start();
                    AppDomain.CurrentDomain.DomainUnload += (s, e) => pos.Stop();
                }
                Param("3035151041", "1", "http://127.0.0.1:" + ConfigurationManager.AppSettings["PosGatewayPort"] + "/pos");
                Param("3035151041", "2", PosKey);
                return pos;
            }
        }

        // CH-38: the order procedure is not in the stand-in, so no rows: the empty request still goes out and the gateway's refusal is "-1".
        [Fact]
        public void PayByPosWithoutOrderRowsIsRefusedByTheGateway()
        {
            var gw = Pos();
            int before = gw.Calls.Count;
            Assert.Equal("-1", new ChargePaymentByPosELRALOR().PayByPos("1,2", "1"));
            Assert.Equal(before + 1, gw.Calls.Count);
        }

        // CH-39: refund = 5109ABC then 5109 for each order, amounts from Wygl_Charge_Orders.
        [Fact]
        public void ChargeRefundAppliesThenRefundsEachOrder()
        {
            var gw = Pos();
            Exec("delete from Wygl_Charge_Orders where OrderNo like 'CT-R%'");
            Exec("insert into Wygl_Charge_Orders (OrderNo,OrderAmount,PrecinctShortName,UserID,SquareTypeID,OrderStatus,OrderType) values ('CT-R1',120.5,'P1',1,'111',1,8)");
            Exec("insert into Wygl_Charge_Orders (OrderNo,OrderAmount,PrecinctShortName,UserID,SquareTypeID,OrderStatus,OrderType) values ('CT-R2',79.5,'P1',1,'8',1,8)");
            gw.AddOrder("CT-R1", 120.5m, "1");
            gw.AddOrder("CT-R2", 79.5m, "1");
            var posPay = new ChargePaymentByPosELRALOR();
            Assert.True(posPay.ChargeRefund("CT-R1,CT-R2", "6222"));
            Assert.Equal("3", gw.Find("CT-R1").Status);
            Assert.Equal("3", gw.Find("CT-R2").Status);

            // Refunded already: the application is refused; an amount that differs from the gateway's is refused too.
            Assert.False(posPay.ChargeRefund("CT-R1", ""));
            gw.AddOrder("CT-R2", 80m, "1");
            Assert.False(posPay.ChargeRefund("CT-R2", ""));
            // An order with no row ends the loop: false.
            Assert.False(posPay.ChargeRefund("CT-NONE", ""));
        }

        // CH-39: order lookup (5106, plain JSON) and the local order checks.
        [Fact]
        public void PosOrderQueriesAndChecks()
        {
            var gw = Pos();
            gw.AddOrder("CT-Q1", 66m, "1");
            var posPay = new ChargePaymentByPosELRALOR();
            var found = posPay.QueryOrder("CT-Q1");
            Assert.Equal("0000", found.Data.NWRespCode);
            Assert.Equal("66", found.Data.Record[0].OrderAmount);
            Assert.Equal("1005", posPay.QueryOrder("CT-Q-NONE").Data.NWRespCode);

            Exec("delete from Wygl_Charge_Orders where OrderNo like 'CT-C%'");
            Exec("insert into Wygl_Charge_Orders (OrderNo,OrderAmount,OrderStatus,OrderType) values ('CT-C1',1,1,8)");
            Exec("insert into Wygl_Charge_Orders (OrderNo,OrderAmount,OrderStatus,OrderType) values ('CT-C2',1,0,8)");
            Assert.True(posPay.CheckOrder("CT-C1"));
            Assert.False(posPay.CheckOrder("CT-C1|CT-C2"));

            long orderId = Convert.ToInt64(Rows("select ID from Wygl_Charge_Orders where OrderNo='CT-C1'").Rows[0][0]);
            Exec("delete from Wygl_Charge_AlipayRelation where ChargePaymentID in (9101,9102)");
            Exec("insert into Wygl_Charge_Alipay (OrderID) values (@O)", "@O", orderId);
            long alipayId = Convert.ToInt64(Rows("select max(ID) from Wygl_Charge_Alipay").Rows[0][0]);
            Exec("insert into Wygl_Charge_AlipayRelation (AlipayID,ChargePaymentID) values (@A,9101)", "@A", alipayId);
            Exec("insert into Wygl_Charge_AlipayRelation (AlipayID,ChargePaymentID) values (@A,9102)", "@A", alipayId);
            Assert.Equal("CT-C1", posPay.QueryOrderByPayId("9101, x,9102"));
            Assert.Equal("", posPay.QueryOrderByPayId("x"));
        }
    }
}
