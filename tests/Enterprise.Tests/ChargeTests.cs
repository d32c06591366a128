/*
 * Integration tests for the charge, receipt, deposit, prepayment, meter, maintenance and
 * partition-routing classes, run against the live database through DataSource once the constructor
 * has started the test host and signed in user 1. Each test seeds rows with Exec or Insert, or
 * with the Seed, Charge, Pay and Receipt builders, which chain from house to receivable to payment
 * to receipt. It then calls the class under test and re-reads tables with Rows to check what was
 * written. The POS gateway is static state shared by all tests and is created once under a lock by
 * Pos(). Most seeded rows stay in the database, so assertions filter by fresh identity values or
 * by "CT-" names.
 */
using System;
using System.Configuration;
using System.Data;
using System.Linq;
using BelleRia;
using BelleRia.Base;
using WyglClass.Charge;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so the constructor runs before each one. The
    /// static fields are the only state carried from one test to the next.
    /// </summary>
    public class ChargeTests
    {
        /// <summary>
        /// The same key goes to the gateway's constructor and into param 3035151041/2, so the
        /// gateway and the payment class read one shared value.
        /// </summary>
        const string PosKey = "ChargeTestPosKey";
        /// <summary>
        /// Lock object for Pos(). Holding it keeps the lazy creation of the gateway and the
        /// rewriting of its two params to one caller at a time.
        /// </summary>
        static readonly object gate = new object();
        /// <summary>
        /// Created on the first Pos() call and then reused by every later test in the AppDomain. It
        /// is stopped by the DomainUnload handler registered at creation.
        /// </summary>
        static Stubs.PosGateway.PosGateway pos;

        /// <summary>
        /// Every test runs as signed-in user 1. ReceiptBookBatchRules depends on this: with param
        /// 303535 set to "0", books bought by user 7 disappear from the list.
        /// MaintenanceRecordUpdatesItsPlan also depends on it, because the upload it links was
        /// created by user 1.
        /// </summary>
        public ChargeTests()
        {
            TestHost.Start();
            WebHost.SignIn(1, "tester", "tester");
        }

        static ReturnCode Exec(string sql, params object[] nameValues)
        {
            ParameterList pl = new ParameterList();
            // Steps by two, so index i is always a name and i + 1 its value.
            for (int i = 0; i < nameValues.Length; i += 2) pl.addParameter((string)nameValues[i], nameValues[i + 1]);
            ReturnCode rc = DataSource.Execute(sql, pl);
            Assert.True(rc.Code >= 0, rc.Summary);
            return rc;
        }

        /// <summary>
        /// Passes null for the parameters, so every caller concatenates IDs and quoted names
        /// straight into the SQL. The ReturnCode is not checked here. Callers read Rows[0]
        /// directly, so an empty result shows up as an IndexOutOfRangeException inside the test.
        /// </summary>
        static DataTable Rows(string sql)
        {
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);
            return dt;
        }

        /// <summary>
        /// Upsert by delete-then-insert on the pair (ParamTypeID, ParamValueID), so calling it
        /// twice still leaves a single row. Other rows of the same type are left alone. Tests that
        /// need a whole type gone (303535, 3035151015, 90100585) delete it by ParamTypeID
        /// themselves.
        /// </summary>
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
                // The gateway is only built and started when none exists yet, so its listening
                // port is bound once per AppDomain.
                if (pos == null)
                {
                    // int.Parse throws if the PosGatewayPort app setting is missing or not a
                    // number, so a misconfigured run fails on the first POS test.
                    int port = int.Parse(ConfigurationManager.AppSettings["PosGatewayPort"]);
                    pos = new Stubs.PosGateway.PosGateway(port, PosKey);
                    pos.Start();
                    // Stops the listener when the test AppDomain unloads. Without this handler the
                    // static gateway would never be stopped.
                    AppDomain.CurrentDomain.DomainUnload += (s, e) => pos.Stop();
                }
                // Both params are rewritten on every call, not only when the gateway is created.
                // Each test that calls Pos() therefore starts with the URL and key of the running
                // gateway. The URL is built from the same app setting as the port.
                Param("3035151041", "1", "http://127.0.0.1:" + ConfigurationManager.AppSettings["PosGatewayPort"] + "/pos");
                Param("3035151041", "2", PosKey);
                return pos;
            }
        }

        // Refund = 5109ABC then 5109 for each order, amounts from Wygl_Charge_Orders.
        [Fact]
        public void ChargeRefundAppliesThenRefundsEachOrder()
        {
            // Pos() is called before ChargePaymentByPosELRALOR is built, so the URL and key params
            // are in place when the payment class talks to the gateway. The delete of CT-R% rows
            // lets the two fixed order numbers be inserted again on a later run.
            var gw = Pos();
            Exec("delete from Wygl_Charge_Orders where OrderNo like 'CT-R%'");
            // The two local orders differ only in amount and SquareTypeID. The amounts read from
            // Wygl_Charge_Orders must match what the gateway holds for a refund to go through.
            Exec("insert into Wygl_Charge_Orders (OrderNo,OrderAmount,PrecinctShortName,UserID,SquareTypeID,OrderStatus,OrderType) values ('CT-R1',120.5,'P1',1,'111',1,8)");
            Exec("insert into Wygl_Charge_Orders (OrderNo,OrderAmount,PrecinctShortName,UserID,SquareTypeID,OrderStatus,OrderType) values ('CT-R2',79.5,'P1',1,'8',1,8)");
            // The gateway gets the same two orders with equal amounts and status "1". After the
            // refund, both are expected to read status "3".
            gw.AddOrder("CT-R1", 120.5m, "1");
            gw.AddOrder("CT-R2", 79.5m, "1");
            var posPay = new ChargePaymentByPosELRALOR();
            // Both order numbers go in one comma-separated call. True means every order in the
            // list was refunded.
            Assert.True(posPay.ChargeRefund("CT-R1,CT-R2", "6222"));
            Assert.Equal("3", gw.Find("CT-R1").Status);
            Assert.Equal("3", gw.Find("CT-R2").Status);

            // Refunded already: the application is refused; an amount that differs from the gateway's is refused too.
            Assert.False(posPay.ChargeRefund("CT-R1", ""));
            // Registers CT-R2 at the gateway again, now at 80 with status "1", while the local row
            // still holds 79.5. The refusal that follows is expected to come from that 0.5
            // difference.
            gw.AddOrder("CT-R2", 80m, "1");
            Assert.False(posPay.ChargeRefund("CT-R2", ""));
            // An order with no row ends the loop: false.
            Assert.False(posPay.ChargeRefund("CT-NONE", ""));
        }

        // Order lookup (5106, plain JSON) and the local order checks.
        [Fact]
        public void PosOrderQueriesAndChecks()
        {
            // Pos() comes first, so the lookup reaches the running gateway. No local order row is
            // needed for QueryOrder.
            var gw = Pos();
            gw.AddOrder("CT-Q1", 66m, "1");
            var posPay = new ChargePaymentByPosELRALOR();
            var found = posPay.QueryOrder("CT-Q1");
            Assert.Equal("0000", found.Data.NWRespCode);
            // The amount comes back as the string "66", not "66.00". The record list holds the one
            // registered order at index 0.
            Assert.Equal("66", found.Data.Record[0].OrderAmount);
            // An order number the gateway does not know gives response code "1005" instead of
            // "0000". Data is still filled in, so NWRespCode can be read without a null check.
            Assert.Equal("1005", posPay.QueryOrder("CT-Q-NONE").Data.NWRespCode);

            // Clears CT-C% rows so the two orders below are the only ones with these numbers.
            // CT-C1 is status 1 and CT-C2 is status 0.
            Exec("delete from Wygl_Charge_Orders where OrderNo like 'CT-C%'");
            Exec("insert into Wygl_Charge_Orders (OrderNo,OrderAmount,OrderStatus,OrderType) values ('CT-C1',1,1,8)");
            Exec("insert into Wygl_Charge_Orders (OrderNo,OrderAmount,OrderStatus,OrderType) values ('CT-C2',1,0,8)");
            // A single order number with OrderStatus 1 passes the check.
            Assert.True(posPay.CheckOrder("CT-C1"));
            // With a pipe-separated list, one order at OrderStatus 0 is enough to fail the whole
            // check, even though CT-C1 passes on its own.
            Assert.False(posPay.CheckOrder("CT-C1|CT-C2"));

            // Reads back the identity of CT-C1 so the Alipay row can point at it. Rows[0] fails
            // the test if the insert above did not land.
            long orderId = Convert.ToInt64(Rows("select ID from Wygl_Charge_Orders where OrderNo='CT-C1'").Rows[0][0]);
            // Removes relations left by earlier runs for payment IDs 9101 and 9102. Otherwise the
            // lookups below could reach an older Alipay row.
            Exec("delete from Wygl_Charge_AlipayRelation where ChargePaymentID in (9101,9102)");
            Exec("insert into Wygl_Charge_Alipay (OrderID) values (@O)", "@O", orderId);
            // max(ID) picks the Alipay row just inserted, assuming no other insert into that table
            // in between.
            long alipayId = Convert.ToInt64(Rows("select max(ID) from Wygl_Charge_Alipay").Rows[0][0]);
            Exec("insert into Wygl_Charge_AlipayRelation (AlipayID,ChargePaymentID) values (@A,9101)", "@A", alipayId);
            Exec("insert into Wygl_Charge_AlipayRelation (AlipayID,ChargePaymentID) values (@A,9102)", "@A", alipayId);
            // Both payment IDs map to the same Alipay row, so the order number comes back once,
            // not twice. The space in " x" and the non-numeric "x" are tolerated in the list.
            Assert.Equal("CT-C1", posPay.QueryOrderByPayId("9101, x,9102"));
            // An ID list with no usable payment ID gives an empty string, not null.
            Assert.Equal("", posPay.QueryOrderByPayId("x"));
        }

        /// <summary>
        /// Like Exec, but it appends "; select SCOPE_IDENTITY()" and returns the new row's
        /// identity. SCOPE_IDENTITY only sees inserts in the same batch and scope, so trigger
        /// inserts into other tables do not change it. A table without an identity column yields
        /// DBNull, and Convert.ToInt64 then throws.
        /// </summary>
        static long Insert(string sql, params object[] nameValues)
        {
            ParameterList pl = new ParameterList();
            for (int i = 0; i < nameValues.Length; i += 2) pl.addParameter((string)nameValues[i], nameValues[i + 1]);
            DataTable dt = new DataTable();
            ReturnCode rc = DataSource.Query(sql + "; select SCOPE_IDENTITY()", pl, dt);
            Assert.True(rc.Code >= 0, rc.Summary);
            return Convert.ToInt64(dt.Rows[0][0]);
        }

        // Receivables of a house for a move-in: only the customer's unpaid, checked ordinary items.
        [Fact]
        public void MoveInChargesAreTheCustomersOpenOrdinaryItems()
        {
            // Each row is created with Insert so the test can use its identity. Later asserts
            // compare against those IDs rather than fixed numbers.
            long house = Insert("insert into CRM_HouseInfo (HouseName,ResID,OrderStr,OrderID) values ('A-101','A101','001',1)");
            long cust = Insert("insert into Wygl_Tenement_CustomerInfo (CustomerName,HouseID) values ('张三',@H)", "@H", house);
            long item = Insert("insert into Wygl_Charge_ChargeItem (ChargeItemName,ChargeItemTypeID) values ('物业费','1')");
            long other = Insert("insert into Wygl_Charge_ChargeItem (ChargeItemName,ChargeItemTypeID) values ('押金','3')");
            long std = Insert("insert into Wygl_Charge_ChargeStandard (ChargeItemID,ChargeName) values (@I,'物业费标准')", "@I", item);
            long std2 = Insert("insert into Wygl_Charge_ChargeStandard (ChargeItemID,ChargeName) values (@I,'押金标准')", "@I", other);
            // One template for all four receivables. Only the customer, the standard and IsPaid
            // vary, so each of the three rows that should be left out differs from the kept one in
            // a single column.
            const string detail = "insert into Wygl_Charge_CustomerChargeDetail (HouseID,CustomerID,ChargeID,IsPaid,IsCheck,CalcStartDate,ActualChargeSum) values (@H,@C,@S,@P,1,'2026-06-01',300)";
            // The only row expected back: the right customer, IsPaid 0, and a standard whose item
            // is type '1'.
            long open = Insert(detail, "@H", house, "@C", cust, "@S", std, "@P", 0);
            // Same customer and item, but IsPaid 2, so it should be excluded as paid.
            Insert(detail, "@H", house, "@C", cust, "@S", std, "@P", 2);
            // cust + 1000 is another customer's receivable on the same house. It shows the filter
            // is by customer and not only by house.
            Insert(detail, "@H", house, "@C", cust + 1000, "@S", std, "@P", 0);
            // Unpaid and the same customer, but its standard belongs to the item of type '3'. It
            // is excluded as not an ordinary item.
            Insert(detail, "@H", house, "@C", cust, "@S", std2, "@P", 0);

            // The house and customer IDs are passed as strings, and the move-in date as text. The
            // result table carries the detail ID together with the joined customer and standard
            // names.
            DataTable dt = new CustomerChargeTransfer().QueryGeneralChargeForMoveIn(house.ToString(), cust.ToString(), "2026-06-11");
            Assert.Single(dt.Rows);
            Assert.Equal(open, Convert.ToInt64(dt.Rows[0]["ID"]));
            Assert.Equal("张三", dt.Rows[0]["CustomerName"]);
            Assert.Equal("物业费标准", dt.Rows[0]["ChargeName"]);
        }

        // The old occupant's share is prorated by whole days before the transfer date, over the inclusive period.
        [Fact]
        public void OldCustomerShareIsProratedByDays()
        {
            // The static overload prorates by days. The period runs from the 1st to the 30th, so
            // it counts 30 days inclusive, and days 1 to 10 fall before the transfer on the 11th.
            // 300 × 10 / 30 = 100.0.
            Assert.Equal(100.0m, CustomerChargeTransfer.CalcOldCustomerCharge(300m, new DateTime(2026, 6, 1), new DateTime(2026, 6, 30), new DateTime(2026, 6, 11)));
            // 100 × 10 / 30 = 33.33…, expected as 33.3, so the share comes out at one decimal
            // place. Decimal equality ignores scale, so 33.3m also matches 33.30.
            Assert.Equal(33.3m, CustomerChargeTransfer.CalcOldCustomerCharge(100m, new DateTime(2026, 6, 1), new DateTime(2026, 6, 30), new DateTime(2026, 6, 11)));
        }

        // A change of owner before a receivable's period moves the whole receivable to the new owner and backs it up, linked to the
        // house's latest sale; a receivable in a discount flow stays with the old owner.
        [Fact]
        public void OwnerChangeMovesOpenChargesUnlessLocked()
        {
            // A fresh house whose latest sale (to customer 8602) the backup row is expected to
            // point at.
            long house = Insert("insert into CRM_HouseInfo (HouseName,OrderStr,OrderID) values ('B-201','002',1)");
            long item = Insert("insert into Wygl_Charge_ChargeItem (ChargeItemName,ChargeItemTypeID) values ('物业费','1')");
            long std = Insert("insert into Wygl_Charge_ChargeStandard (ChargeItemID,ChargeName) values (@I,'物业费标准')", "@I", item);
            long sale = Insert("insert into Wygl_Tenement_Sales (CustomerID,HouseID,TenementStatus) values (8602,@H,'1')", "@H", house);
            // Both receivables belong to 8601 and cover the following month, so the transfer date
            // falls before their period and no split applies.
            const string detail = "insert into Wygl_Charge_CustomerChargeDetail (HouseID,CustomerID,ChargeID,IsPaid,IsCheck,IsPush,CalcStartDate,CalcEndDate,ActualChargeSum) values (@H,8601,@S,0,1,0,'2026-07-01','2026-07-31',300)";
            long free = Insert(detail, "@H", house, "@S", std);
            long locked = Insert(detail, "@H", house, "@S", std);
            // An open discount flow (IsCanceled 0, submitted). Linking the second receivable to it
            // below is what keeps that receivable with the old owner.
            Exec("insert into Wygl_BPM_ShouldChargeDiscount (TaskID,Number,IsCanceled,IsSubmitCheck) values (8261,'JM-8261',0,1)");
            Exec("insert into Wygl_BPM_ShouldChargeDiscountInfoDetail (TaskID,ChargeDetailID) values (8261,@D)", "@D", locked);

            // The transfer spec is a '#'-separated list: the transfer date first, then one
            // "0&0&ID" entry per receivable. Both receivables are named, but only the free one is
            // expected to move.
            Assert.True(new CustomerChargeTransfer().DoCustomerChargeTransfer(house.ToString(), "8601", "8602", "2026-06-11#0&0&" + free + "#0&0&" + locked, 0));
            Assert.Equal("8602", Rows("select CustomerID from Wygl_Charge_CustomerChargeDetail where ID=" + free).Rows[0][0].ToString());
            Assert.Equal("8601", Rows("select CustomerID from Wygl_Charge_CustomerChargeDetail where ID=" + locked).Rows[0][0].ToString());
            // Assert.Single over both IDs shows that only the moved receivable gets a backup row.
            // The locked one gets none.
            DataRow backup = (DataRow)Assert.Single(Rows("select CustomerID,TenementSalesID from Wygl_Charge_CustomerChargeDetail_Backup where OldCustomerChargeDetailID in (" + free + "," + locked + ")").Rows);
            // The backup keeps the old owner, while the live row now holds 8602.
            Assert.Equal(8601L, PublicFuction.CNullToInt64(backup["CustomerID"]));
            Assert.Equal(sale, PublicFuction.CNullToInt64(backup["TenementSalesID"]));
        }

        // Receivables in an open discount, change or delay flow (not a cancelled one) or in an unpaid bank collection are found by ID
        // list; the transfer check reports the first entry's discount flows.
        [Fact]
        public void LockedChargesAreFoundThroughTheirFlows()
        {
            // Two discount flows: 8271 is open and 8272 is cancelled. Only JM-1 should count as a
            // lock.
            Exec("insert into Wygl_BPM_ShouldChargeDiscount (TaskID,Number,IsCanceled,IsSubmitCheck) values (8271,'JM-1',0,1),(8272,'JM-2',1,1)");
            Exec("insert into Wygl_BPM_ShouldChargeDiscountInfoDetail (TaskID,ChargeDetailID) values (8271,9271),(8272,9272)");
            // A modify flow on 9272 with IsSubmitCheck 3. It locks 9272 even though that
            // receivable's discount flow is cancelled.
            Exec("insert into Wygl_BPM_ShouldChargeModify (TaskID,Number,IsCanceled,IsSubmitCheck) values (8273,'XG-1',0,3)");
            Exec("insert into Wygl_BPM_ShouldChargeModifyInfoDetail (TaskID,ChargeDetailID) values (8273,9272)");
            Exec("insert into Wygl_BPM_ShouldChargeDelayDiscount (TaskID,Number,IsCanceled,IsSubmitCheck) values (8274,'YQ-1',0,1)");
            Exec("insert into Wygl_BPM_ShouldChargeDelayDiscountInfoDetail (TaskID,ChargeDetailID) values (8274,9273)");
            // An unpaid bank collection batch. Linking 9274 to it below makes that receivable
            // count as in collection.
            long bank = Insert("insert into Wygl_Charge_ChargeRemittingBank (IsPaid,RemittingRemark) values (0,'')");
            Exec("insert into Wygl_Charge_ChargeRemittingBankDetail (RemittingID,ChargeDetailID) values (@B,9274)", "@B", bank);
            var transfer = new CustomerChargeTransfer();
            // For "9271,9272" only JM-1 is returned, in brackets. The cancelled flow JM-2 on 9272
            // is left out.
            Assert.Equal("[JM-1]", transfer.GetInDiscountBPM("9271,9272"));
            // The same ID list, checked against modify flows, finds XG-1 through 9272.
            Assert.Equal("[XG-1]", transfer.GetInModifyBPM("9271,9272"));
            Assert.Equal("[YQ-1]", transfer.GetInDelayBPM("9273"));
            // "1" when any listed ID is in an unpaid collection batch (9274 here), "0" otherwise.
            Assert.Equal("1", transfer.IsChargeInRemittingBank("9273,9274"));
            Assert.Equal("0", transfer.IsChargeInRemittingBank("9271"));
            // The spec lists 9272 before 9271. 9272's only discount flow is cancelled, so the
            // [JM-1] reported comes from 9271's open flow. XG-1 on 9272 does not show up in this
            // result.
            Assert.Equal("[JM-1]", transfer.CheckCustomerChargeTransfer("2026-06-11#0&0&9272#0&0&9271#1#0"));
        }

        /// <summary>
        /// Builds a one-item Root document in the shape that HouseMeter.add and update parse. The
        /// meter type is fixed at 7 and the charge standard at 0. radioOrderID picks how OrderID is
        /// placed: "" as given, "0" insert and shift, "1" hand the displaced row the next free
        /// number. id stays 0 for an add and is the row ID for an update.
        /// </summary>
        static string MeterXml(long house, string meterId, string orderId, string radioOrderID, long id = 0)
        {
            return "<Root><Item><ID>" + id + "</ID><MeterID>" + meterId + "</MeterID><MeterTypeID>7</MeterTypeID><HouseID>" + house + "</HouseID><ChargeID>0</ChargeID>"
                + "<InstallDate>2026-01-01</InstallDate><BaseDate></BaseDate><Specification>DN20</Specification><Position>厨房</Position><Dynameter>1</Dynameter>"
                + "<BaseDegree>0</BaseDegree><MaxDegree>99999</MaxDegree><MeterKindID>2</MeterKindID><IsUsing>1</IsUsing><Remark></Remark><OrderID>" + orderId + "</OrderID>"
                + "<MeterName>水表</MeterName><radioOrderID>" + radioOrderID + "</radioOrderID></Item></Root>";
        }

        // Meters of the charge module: add from XML, duplicate and order checks, primary meter links, delete.
        [Fact]
        public void ChargeMeterIsAddedCheckedAndDeleted()
        {
            // Clears type-7 meters first, so order numbers below start from an empty set.
            Exec("delete from Wygl_Charge_HouseMeter where MeterTypeID=7");
            var meter = new WyglClass.Charge.HouseMeter();
            // 100 means success for add, update and delete on this class.
            Assert.Equal(100, meter.add(MeterXml(11, "CT-W1", "1", "")));
            Assert.Equal(100, meter.add(MeterXml(11, "CT-W2", "2", "")));
            // An empty meter number is refused with -11. The asserts that follow assume nothing
            // was written for order 3.
            Assert.Equal(-11, meter.add(MeterXml(11, "", "3", "")));
            // "0" inserts at the position and moves the others down.
            Assert.Equal(100, meter.add(MeterXml(11, "CT-W3", "1", "0")));
            Assert.Equal("2", Rows("select OrderID from Wygl_Charge_HouseMeter where MeterID='CT-W1'").Rows[0][0].ToString());
            // With W3 at 1, W1 at 2 and W2 at 3, the expected "4" is the number after the highest
            // order held.
            Assert.Equal("4", meter.GetMaxOrderIDByMeterType("7"));
            // "1" if a type-7 meter holds the order number (W2 at 3), "0" if none does (9).
            Assert.Equal("1", meter.TestIsExistsOrderID("7", "3"));
            Assert.Equal("0", meter.TestIsExistsOrderID("7", "9"));

            long w1 = Convert.ToInt64(Rows("select ID from Wygl_Charge_HouseMeter where MeterID='CT-W1'").Rows[0][0]);
            // True means the number is already used by some row. Passing W1's own ID excludes that
            // row, so the same number then reads as free.
            Assert.True(meter.testMeterID("CT-W1", ""));
            Assert.False(meter.testMeterID("CT-W1", w1.ToString()));
            Exec("update Wygl_Charge_HouseMeter set PrimaryMeterID=@P where MeterID='CT-W2'", "@P", w1);
            // After W2 names W1 as its primary meter, the check on W1 is expected to return 2.
            Assert.Equal(2, meter.TestPrimaryMeterID(0, w1));

            // Change: another meter's number is refused; the meter's own number is kept.
            long w2 = Convert.ToInt64(Rows("select ID from Wygl_Charge_HouseMeter where MeterID='CT-W2'").Rows[0][0]);
            // Updating W2 with W3's number is refused with -24, and nothing is written.
            Assert.Equal(-24, meter.update(MeterXml(11, "CT-W3", "3", "", w2)));
            // W2 keeps its own number, which is not a clash, and the new order 9 is stored as
            // given.
            Assert.Equal(100, meter.update(MeterXml(11, "CT-W2", "9", "", w2)));
            Assert.Equal("9", Rows("select OrderID from Wygl_Charge_HouseMeter where ID=" + w2).Rows[0][0].ToString());

            // The ID goes in as a string. Afterwards the number is reported free again.
            Assert.Equal(100, meter.delete(w1.ToString()));
            Assert.False(meter.testMeterID("CT-W1", ""));
        }

        // The equipment module's meters (parameterized order statements).
        [Fact]
        public void EquipMeterIsAddedCheckedAndDeleted()
        {
            // The same checks against Wygl_Equip_HouseMeter, starting from an empty type-7 set.
            Exec("delete from Wygl_Equip_HouseMeter where MeterTypeID=7");
            var meter = new WyglClass.Equip.HouseMeter();
            Assert.Equal(100, meter.add(MeterXml(12, "CT-E1", "1", "")));
            // E2 asks for order 1, which E1 holds, in mode "1".
            Assert.Equal(100, meter.add(MeterXml(12, "CT-E2", "1", "1")));
            // "1" gives the row that held the position the next free number.
            Assert.Equal("2", Rows("select OrderID from Wygl_Equip_HouseMeter where MeterID='CT-E1'").Rows[0][0].ToString());
            // Order 1 stays taken, now by E2.
            Assert.Equal("1", meter.TestIsExistsOrderID("7", "1"));
            Assert.True(meter.testMeterID("CT-E2", ""));
            long e1 = Convert.ToInt64(Rows("select ID from Wygl_Equip_HouseMeter where MeterID='CT-E1'").Rows[0][0]);
            Assert.Equal(100, meter.delete(e1.ToString()));
            Assert.False(meter.testMeterID("CT-E1", ""));
        }

        // A house's charge standard: add, change the begin date, close it, delete.
        [Fact]
        public void HouseChargeStandardIsAddedChangedAndDeleted()
        {
            // Arguments are house, standard, begin date and remark. HouseID 21 is fixed, so the
            // row is found below as the newest for that house.
            var ch = new ChargeHouse();
            Assert.Equal(100, ch.add("21", "5", "2026-01-01", "首次"));
            // ID desc makes Rows[0] the row just added, even when earlier runs left rows for house
            // 21.
            DataTable dt = Rows("select ID,HouseID,ChargeID,Remark from Wygl_Charge_HouseChargeStandard where HouseID=21 order by ID desc");
            long id = Convert.ToInt64(dt.Rows[0]["ID"]);
            Assert.Equal("5", dt.Rows[0]["ChargeID"].ToString());
            // update takes the row ID last and rewrites the standard and begin date.
            Assert.Equal(100, new ChargeHouse().update("21", "6", "2026-02-01", "改期", id.ToString()));
            // update2 writes the end date and remark. The asserts show it keeps the begin date and
            // the standard from update.
            Assert.Equal(100, new ChargeHouse().update2("21", "6", "2026-12-31", "停用", id.ToString()));
            dt = Rows("select BeginDate,EndDate,Remark,ChargeID from Wygl_Charge_HouseChargeStandard where ID=" + id);
            Assert.Equal(new DateTime(2026, 2, 1), Convert.ToDateTime(dt.Rows[0]["BeginDate"]));
            Assert.Equal("6", dt.Rows[0]["ChargeID"].ToString());
            Assert.Equal("停用", dt.Rows[0]["Remark"]);
            // Delete by row ID. The next query expects no row left.
            Assert.Equal(100, new ChargeHouse().delete(id.ToString()));
            Assert.Empty(Rows("select ID from Wygl_Charge_HouseChargeStandard where ID=" + id).Rows);
        }

        // Receipt books: batch names are unique, a duplicate batch is refused before anything is written; code changes reach the books.
        [Fact]
        public void ReceiptBookBatchRules()
        {
            // Batch fields are '§'-separated. The book name embeds the current year, so it changes
            // from one year to the next.
            var bb = new BillBuy();
            // A batch of one book of 50 (code C-77) bought by user 7.
            bb.InsertNewData("CT-批次1§2026-01-05§§税务局§1§本" + DateTime.Today.Year + "001§1§50§50§C-77§0001§0050§0", "7", "");
            long info = PublicFuction.CNullToInt64(Rows("select ID from Bill_BillInfo where BatchName='CT-批次1'").Rows[0][0]);
            // The second argument excludes a row by ID. Passing the batch's own ID makes its name
            // count as free, the pattern used when editing.
            Assert.True(bb.IsBatchNameExist("CT-批次1", ""));
            Assert.False(bb.IsBatchNameExist("CT-批次1", info.ToString()));
            Assert.False(bb.IsBatchNameExist("CT-批次2", ""));
            // Assert.Throws needs exactly System.Exception. The refusal comes before any write.
            var ex = Assert.Throws<Exception>(() => bb.InsertData("CT-批次1§2026-01-06§税务局§§0", "1"));
            Assert.Contains("已存在", ex.Message);
            // Adds numbers held as digit strings. Twenty nines exceed Int64.MaxValue (about 9.22 ×
            // 10^18), yet 99999999999999999999 + 2 gives 100000000000000000001.
            Assert.Equal("100000000000000000001", BillBuy.TwoBigNumAdd("99999999999999999999", "2"));

            // Books in a number range; with param 303535 = "0" only the signed-in user's books.
            Exec("delete from System_ParamValue where ParamTypeID='303535'");
            // Range 0040–0060 overlaps the book 0001–0050, so that book is returned. Range
            // 0051–0060 starts past its end and finds nothing.
            Assert.Single(bb.GetBillInfoDetail("CT-批次1", "1", "0040", "0060", "", "", "", "", "C-77").Rows);
            Assert.Empty(bb.GetBillInfoDetail("CT-批次1", "1", "0051", "0060", "", "", "", "", "C-77").Rows);
            // With 303535 set to "0", the list keeps only books of the signed-in user 1. The batch
            // was bought by user 7, so it comes back empty. The finally block removes the setting
            // even when the assert fails.
            Param("303535", "0", "0");
            try { Assert.Empty(bb.GetBillInfoDetail("CT-批次1", "1", "", "", "", "", "", "", "C-77").Rows); }
            finally { Exec("delete from System_ParamValue where ParamTypeID='303535'"); }
        }

        // A receipt's amount by number, type and code; it is voided unless its business is closed.
        [Fact]
        public void ReceiptIsUsedThenVoidedUnlessClosed()
        {
            var bu = new BillUse();
            // A used, not destroyed receipt worth 150 with code C1.
            long used = Insert("insert into Bill_BillUsed (BillNum,BillType,BillCode,BillFund,IsUsed,IsDestroy) values ('CT-0001','1','C1',150,1,0)");
            // The amount comes back as a string, so it is converted before being compared as a
            // decimal.
            Assert.Equal(150m, Convert.ToDecimal(bu.GetBillFund("CT-0001", "1", "C1")));
            // The same number and type with another code matches nothing and gives "0.00", not an
            // empty string.
            Assert.Equal("0.00", bu.GetBillFund("CT-0001", "1", "C2"));

            // The receipt ID is the last argument. The row has no linked business, so nothing
            // blocks the void.
            bu.DoDestroy("", "", "", "作废", "", "1", used.ToString());
            Assert.Equal("1", Rows("select IsDestroy from Bill_BillUsed where ID=" + used).Rows[0][0].ToString());

            // A second receipt whose single line is linked, through Bill_BillDetailBusiness, to a
            // payment with IsClosing 1.
            long closed = Insert("insert into Bill_BillUsed (BillNum,BillType,IsUsed,IsDestroy) values ('CT-0002','1',1,0)");
            long line = Insert("insert into Bill_BillUsedDetail (BillUsedID,Content,BillFund) values (@U,'物业费',80)", "@U", closed);
            long pay = Insert("insert into Wygl_Charge_ChargePayment (IsClosing,IsDayClosing,IsCanceled,SubjectCode) values (1,1,0,'300101')");
            Exec("insert into Bill_BillDetailBusiness (BillDetailID,TableName,BusinessID) values (@D,'Wygl_Charge_ChargePayment',@P)", "@D", line, "@P", pay);
            // The receipt counts as closed through its line's linked payment.
            Assert.True(bu.IsBusinessClosed(closed.ToString()));
            // The closed check stops the void with a plain Exception (Assert.Throws requires that
            // exact type) carrying the fixed message.
            var ex = Assert.Throws<Exception>(() => bu.DoDestroy("", "", "", "", "", "1", closed.ToString()));
            Assert.Equal("业务已结账！禁止票据操作！", ex.Message);
        }

        // Pre-receivables: edit logs and recalculates the paid state; existence check; delete retires the row.
        [Fact]
        public void PreShouldPaymentEditCheckAndDelete()
        {
            var ps = new PreShouldPayment();
            // 60 paid against 100 is IsPaid 1, partly paid. The row is in use (IsUse 1).
            long id = Insert("insert into Wygl_Charge_PreShouldPayment (CustomerID,HouseID,ChargeItemID,CalcStartDate,CalcEndDate,ShouldPaid,PaidChargeSum,IsPaid,IsUse) values (31,32,5,'2026-07-01','2026-07-31',100,60,1,1)");
            // The partly paid row matches customer, house, item and period, so it counts as an
            // open pre-receivable.
            Assert.Single(ps.CheckExistPreShouldPay(32, 31, 5, "2026-07-01", "2026-07-31").Rows);
            // Lowering ShouldPaid to 50 leaves the paid 60 at or above what is owed. The row is
            // recalculated to IsPaid 2 and one log row is written.
            Assert.True(ps.AddOrEdit(id, 31, 32, 5, "2026-07-01", "2026-07-31", 50m, "下调") > 0);
            DataTable dt = Rows("select ShouldPaid,IsPaid,Remark from Wygl_Charge_PreShouldPayment where ID=" + id);
            Assert.Equal("2", dt.Rows[0]["IsPaid"].ToString());
            Assert.Single(Rows("select ID from Wygl_Charge_PreShouldPayOpLog where PreShouldPayID=" + id).Rows);
            // Fully paid rows no longer count as an open pre-receivable.
            Assert.Empty(ps.CheckExistPreShouldPay(32, 31, 5, "2026-07-01", "2026-07-31").Rows);
            // Delete returns a positive count and sets IsUse to 0 instead of removing the row.
            Assert.True(ps.Delete(id.ToString()) > 0);
            Assert.Equal("0", Rows("select IsUse from Wygl_Charge_PreShouldPayment where ID=" + id).Rows[0][0].ToString());
        }

        // A maintenance record of a plan, listed with the plan.
        [Fact]
        public void MaintenanceRecordIsListedWithItsPlan()
        {
            // Equipment whose name the plan listing is expected to join in.
            long equip = Insert("insert into Wygl_Equip_Equip (EquipName,EquipID) values ('水泵','E-01')");
            long plan = Insert("insert into Wygl_Equip_MaintainPlan (EquipID,EquipStatus,FinishStatus,Status) values (@E,0,0,0)", "@E", equip);
            var m = new WyglClass.Equip.Maintenance();
            // A plan ID that is not a number is refused with "-1".
            Assert.Equal("-1", m.add("x", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "1", "", "", ""));
            // Plan ID first, then the record's fields. Only the maintenance content and the
            // equipment name are checked below.
            m.add(plan.ToString(), "检查正常", "2026-06-01", "1", "tester", "更换轴承", "", "", "", "", "", "", "2", "", "", "", "", "", "B1", "1", "备注", "1", "");
            DataTable dt = m.getMaintenanceByPlanID(plan.ToString());
            Assert.Single(dt.Rows);
            Assert.Equal("水泵", dt.Rows[0]["EquipName"]);
            Assert.Equal("更换轴承", dt.Rows[0]["MaintainContent"]);
            // A plan ID that is not a plain number gives null rather than a table.
            Assert.Null(m.getMaintenanceByPlanID("1 or 1=1"));
        }

        // A precinct's short name and an order number lead to their partition (DBID, and its connection string as
        // stored); a short name with no mapping gives DBID 0 and no connection. A database holds a main-data code when a live house has it.
        // A customer leads to its partition's row.
        [Fact]
        public void PartitionIsRoutedByShortNameOrderAndCustomer()
        {
            // Partition 7 is mapped three ways: its connection, the precinct short name CT-P7 and
            // the order CT-O7.
            Exec("insert into Wygl_System_SubConnConfig (DBID,ConnString) values (7,'conn-7')");
            Exec("insert into Wygl_System_SubPrecinctConfig (PrecinctShortName,SubConnConfigID) values ('CT-P7',7)");
            Exec("insert into Wygl_Charge_SubOrders (OrderNo,DBID) values ('CT-O7',7)");
            // A customer whose partition row points at SubCustomerInfoID 70 in database 7.
            long customer = Insert("insert into Wygl_Tenement_CustomerInfo (CustomerName,SubCustomerInfoID,DBID) values ('CT-C7',70,7)");
            var dao = new ChargeDao();
            Assert.Equal("conn-7", dao.SubConnStringRoute("CT-P7"));
            Assert.Equal(7, dao.SubDBIDRoute("CT-P7"));
            // An unmapped short name gives an empty string and DBID 0, not an exception.
            Assert.Equal("", dao.SubConnStringRoute("CT-NONE"));
            Assert.Equal(0, dao.SubDBIDRoute("CT-NONE"));
            Assert.Equal(7, dao.SubDBIDRouteByOrderNo("CT-O7"));
            Exec("insert into CRM_HouseInfo (HouseName,MainDataCode,IsDelete) values ('CT-MD1','CT-MD-1',0)");
            // The connection passed in is the main database. A non-deleted house there holding the
            // code gives 1, and an unknown code gives 0.
            Assert.Equal(1, dao.GetDBIDByMainDataCode("CT-MD-1", new System.Data.SqlClient.SqlConnection(SysConfig.ConnectionString)));
            Assert.Equal(0, dao.GetDBIDByMainDataCode("CT-MD-NONE", new System.Data.SqlClient.SqlConnection(SysConfig.ConnectionString)));
            // The customer's identity is used directly. The returned table carries the partition's
            // customer ID and DBID.
            DataRow sub = dao.GetSubCustomerID(customer).Rows[0];
            Assert.Equal(70L, PublicFuction.CNullToInt64(sub["SubCustomerInfoID"]));
            Assert.Equal(7L, PublicFuction.CNullToInt64(sub["DBID"]));
        }

        // A charge standard is found by its name; unknown standards and items are refused.
        [Fact]
        public void ChargeStandardAndItemAreCheckedById()
        {
            long item = Insert("insert into Wygl_Charge_ChargeItem (ChargeItemName,ChargeItemTypeID) values ('CT-物业费','1')");
            long std = Insert("insert into Wygl_Charge_ChargeStandard (ChargeItemID,ChargeName) values (@I,'CT-标准')", "@I", item);
            var dao = new ChargeDao();
            // The lookup is by exact standard name. An unknown name gives 0.
            Assert.Equal(std, dao.GetChargeID("CT-标准"));
            Assert.Equal(0, dao.GetChargeID("CT-无"));
            Assert.True(dao.CheckChargeStandard(std));
            // std + 1000 and item + 1000 stand for IDs with no row, assuming the identity has not
            // reached them yet.
            Assert.False(dao.CheckChargeStandard(std + 1000));
            Assert.True(dao.CheckChargeItem(item));
            Assert.False(dao.CheckChargeItem(item + 1000));
        }

        // A customer's deposit balances (ordinary ones only, not a department's or another customer's), their total, one deposit's
        // balance, and the latest transfer-to-prepayment (302006) row of that deposit.
        [Fact]
        public void DepositBalancesOfACustomer()
        {
            // Seed gives the customer a house. "CT-16" keeps these names apart from other tests.
            var s = Seed("CT-16");
            string house = s.House.ToString(), today = DateTime.Today.ToString("yyyy-MM-dd");
            var deposit = new ChargeDepositSingle(s.Customer.ToString());
            // Ordinary deposits of 500 on charge "31" and 200 on "32". Both are expected in the
            // balance list.
            deposit.AddBalance(house, "31", "1", "302001", 500m, "", "", "1", 0, "押金");
            deposit.AddBalance(house, "32", "1", "302001", 200m, "", "", "1", 0, "押金");
            // A deposit of 90 added through AddBalanceOdd, with "77" among its arguments. It is
            // left out of the ordinary balances and of the total.
            deposit.AddBalanceOdd("33", "1", "302001", 90m, "", "", "1", "77", today, "1", "", "", 0, "押金", "", "", "", 0, "", "", "", "", "", "");
            // Another customer's deposit of 40 on charge "31". It must count for neither this
            // customer nor the "31" deposit below.
            new ChargeDepositSingle(NewCustomer("CT-16B").ToString()).AddBalance(house, "31", "1", "302001", 40m, "", "", "1", 0, "押金");
            // The "31" deposit of this customer. The two transfers and the deduction below all act
            // on it.
            long main = PublicFuction.CNullToInt64(Rows("select ID from Wygl_Charge_ChargeDeposit where ChargeID=31 and CustomerID=" + s.Customer).Rows[0][0]);
            // Two transfers to prepayment (302006), of 50 and 30, each stored as a negative entry
            // on the deposit.
            deposit.ToTempBalance(main.ToString(), "1", "302006", 50m, s.Item.ToString(), "", "", "", "", "", "", "", "", "", "1");
            deposit.ToTempBalance(main.ToString(), "1", "302006", 30m, s.Item.ToString(), "", "", "", "", "", "", "", "", "", "1");
            // A deduction of 20 dated tomorrow. The deposit is now 500 − 50 − 30 − 20 = 400.
            deposit.UpdateBalance(main.ToString(), "1", "302002", 20m, "", "", "1", DateTime.Today.AddDays(1).ToString("yyyy-MM-dd"), "扣除", "");
            // The 302006 entry of −30 is the later of the two transfers. GetDepositDetailID is
            // expected to return it.
            long last = PublicFuction.CNullToInt64(Rows("select ID from Wygl_Charge_ChargeDepositDetail where SubjectCode='302006' and OccurBalance=-30 and MainID=" + main).Rows[0][0]);
            DataTable balances = deposit.GetCollectivityBalance();
            // Only the two ordinary charges appear, 31 before 32. The odd deposit on "33" is not
            // listed.
            Assert.Equal(new[] { 31L, 32L }, balances.Rows.Cast<DataRow>().Select(r => PublicFuction.CNullToInt64(r["ChargeID"])).ToArray());
            // 400 on "31" plus 200 on "32" makes 600. The 90 odd deposit and the other customer's
            // 40 are not counted.
            Assert.Equal(600m, deposit.GetCustomerTotalDeposit(s.Customer));
            Assert.Equal(400m, deposit.GetTotalDepositByID(main));
            Assert.Equal(last, deposit.GetDepositDetailID(main));
        }

        /// <summary>A house (its own precinct), a customer, a charge item (6% tax) and a standard of it; receivables are added by Charge.</summary>
        class Seeded { public long House, Customer, Item, Standard; }

        /// <summary>
        /// Builds a fresh house, customer, item and standard named after the argument, so tests can
        /// match "name物业费" and similar. Each Insert uses a new identity, so repeated calls with one
        /// name still give separate rows.
        /// </summary>
        static Seeded Seed(string name)
        {
            var s = new Seeded();
            s.House = Insert("insert into CRM_HouseInfo (HouseName,HouseShortName,IsDelete) values (@N,@N,0)", "@N", name);
            // PrecinctID can only be set to the house's own ID after the insert has returned that
            // ID. Charge writes the same value, and print or account-book queries read it back as
            // the precinct.
            Exec("update CRM_HouseInfo set PrecinctID=ID where ID=@H", "@H", s.House);
            s.Customer = Insert("insert into Wygl_Tenement_CustomerInfo (CustomerName,HouseID) values (@N,@H)", "@N", name + "客户", "@H", s.House);
            // Item type '1' with tax rate 0.06. Charge computes the tax columns of each receivable
            // from the same rate.
            s.Item = Insert("insert into Wygl_Charge_ChargeItem (ChargeItemName,ChargeItemTypeID,TaxRate) values (@N,'1',0.06)", "@N", name + "物业费");
            // Price 2.5 per unit. Charge derives each receivable's Amount from it, and the
            // old-occupant charge is priced from it.
            s.Standard = Insert("insert into Wygl_Charge_ChargeStandard (ChargeItemID,ChargeName,Price) values (@I,@N,2.5)", "@I", s.Item, "@N", name + "标准");
            return s;
        }

        /// <summary>
        /// A customer with no house, used as the receiving side of transfers and splits.
        /// </summary>
        static long NewCustomer(string name)
        {
            return Insert("insert into Wygl_Tenement_CustomerInfo (CustomerName) values (@N)", "@N", name);
        }

        /// <summary>
        /// Writes an unpaid, checked receivable for one month from start. A start on the 1st ends
        /// on the last day of that month, since begin.AddMonths(1).AddDays(-1) is used. For sum
        /// 106: tax = round(106 × 0.06 / 1.06, 2) = 6.00, net = 100.00, Amount = 106 / 2.5 = 42.4.
        /// PrecinctID repeats the house ID, as Seed set it.
        /// </summary>
        static long Charge(Seeded s, decimal sum, string start)
        {
            DateTime begin = DateTime.Parse(start);
            return Insert("insert into Wygl_Charge_CustomerChargeDetail (HouseID,CustomerID,ChargeID,ChargeItemID,PrecinctID,IsPaid,IsCheck,IsPush,CalcStartDate,CalcEndDate,ShouldChargeDate,"
                + "ChargeSum,Discount,ActualChargeSum,PaidChargeSum,FrozenChargeSum,TaxRate,TaxAmount,NotTaxAmount,ChargeSource,Price,Amount) values (@H,@C,@S,@I,@H,0,1,0,@B,@E,@B,@M,0,@M,0,0,0.06,@T,@N,'1',2.5,@A)",
                "@H", s.House, "@C", s.Customer, "@S", s.Standard, "@I", s.Item, "@B", begin, "@E", begin.AddMonths(1).AddDays(-1), "@M", sum,
                "@T", Math.Round(sum * 0.06m / 1.06m, 2), "@N", sum - Math.Round(sum * 0.06m / 1.06m, 2), "@A", sum / 2.5m);
        }

        /// <summary>
        /// Sends a successful payment notice with a fixed pay time, pay type "8", no amount paid on
        /// top and partitions off. Either orderNo or ids names what is paid. The result is the
        /// procedure's code: "1000" settled, "2001" a repeated trade, "2003" too little. bank
        /// returns the new serial, stored on the payment rows as BankBillNo.
        /// </summary>
        static string Pay(ChargeDao dao, string orderNo, string contract, string ids, decimal amount, string trade, out string bank)
        {
            return dao.AlipayCharge(orderNo, 0, contract, "", amount, trade, "2026-06-15 10:00:00", "TRADE_SUCCESS", 0m, "8", 0, "", ids, "", "", "", 1, 0, 0, "", 0m, 0m, 0, "", "", "", out bank);
        }

        /// <summary>
        /// One row with the paid, frozen, amount and period columns that the payment and transfer
        /// tests check. Rows[0] throws if the receivable is gone.
        /// </summary>
        static DataRow Detail(long id)
        {
            return Rows("select IsPaid,PaidChargeSum,FrozenChargeSum,CustomerID,ChargeSum,ActualChargeSum,CalcStartDate,CalcEndDate from Wygl_Charge_CustomerChargeDetail where ID=" + id).Rows[0];
        }

        // A customer's open receivables, each with its contract number and what it still owes; paid ones are left out.
        [Fact]
        public void UnpaidChargesOfACustomerAreListedWithWhatTheyOwe()
        {
            // open owes 300 and paid owes 100. The updates below make open partly paid (120) and
            // paid fully paid.
            var s = Seed("CT-2");
            long open = Charge(s, 300m, "2026-05-01");
            long paid = Charge(s, 100m, "2026-06-01");
            Exec("update Wygl_Charge_CustomerChargeDetail set PaidChargeSum=120 where ID=" + open);
            Exec("update Wygl_Charge_CustomerChargeDetail set PaidChargeSum=100,IsPaid=1 where ID=" + paid);
            int code;
            // The customer ID is passed as a string. code is an out status, and a positive value
            // is expected.
            DataTable dt = new ChargeDao().QueryUnPaidChargeByCustomer(0, s.Customer.ToString(), 0, "1", out code);
            Assert.True(code > 0);
            DataRow row = (DataRow)Assert.Single(dt.Rows);
            Assert.Equal(open, PublicFuction.CNullToInt64(row["ID"]));
            // ShouldPay is what is still owed: 300 − 120 = 180.
            Assert.Equal(180m, PublicFuction.CNullToDec(row["ShouldPay"]));
            // The contract number ends in "-ID-0". AddOrder and the check file take the same
            // "0-ID-0" form for one receivable.
            Assert.EndsWith("-" + open + "-0", row["ContractNo"].ToString());
        }

        // A payment without order settles the listed receivables: one payment row each (subject 300100, the trade number, the new
        // serial as BankBillNo), the receivables paid; a repeated notice of the same trade settles nothing more; an amount paid on top goes
        // into prepayment.
        [Fact]
        public void MobilePaymentSettlesTheListedCharges()
        {
            var s = Seed("CT-3");
            long a = Charge(s, 120m, "2026-05-01");
            long b = Charge(s, 80m, "2026-06-01");
            var dao = new ChargeDao();
            string bank;
            // 200 exactly covers 120 + 80 for the two receivables given by ID. No order or
            // contract is named.
            Assert.Equal("1000", Pay(dao, "", "", a + "," + b, 200m, "CT-T3", out bank));
            // Identities grow with each insert, so ordering by ChargeDetailID puts a's payment
            // before b's.
            DataTable pays = Rows("select ChargeDetailID,ChargePaid,SubjectCode,TransNo,CustomerID,IsCanceled,IsEnterAccount from Wygl_Charge_ChargePayment where BankBillNo='" + bank + "' order by ChargeDetailID");
            Assert.Equal(new[] { a, b }, pays.Rows.Cast<DataRow>().Select(r => PublicFuction.CNullToInt64(r["ChargeDetailID"])).ToArray());
            Assert.Equal(new[] { 120m, 80m }, pays.Rows.Cast<DataRow>().Select(r => PublicFuction.CNullToDec(r["ChargePaid"])).ToArray());
            // Every payment row carries subject 300100, the trade number, the receivable's
            // customer and IsEnterAccount 1.
            Assert.All(pays.Rows.Cast<DataRow>(), r => { Assert.Equal("300100", r["SubjectCode"]); Assert.Equal("CT-T3", r["TransNo"]); Assert.Equal(s.Customer, PublicFuction.CNullToInt64(r["CustomerID"])); Assert.Equal("1", r["IsEnterAccount"].ToString()); });
            Assert.Equal("1", Detail(a)["IsPaid"].ToString());
            Assert.Equal(80m, PublicFuction.CNullToDec(Detail(b)["PaidChargeSum"]));

            string again;
            // The same trade CT-T3 again gives "2001". The count below shows no third payment row
            // is written.
            Assert.Equal("2001", Pay(dao, "", "", a + "," + b, 200m, "CT-T3", out again));
            Assert.Equal(2, Rows("select ID from Wygl_Charge_ChargePayment where TransNo='CT-T3'").Rows.Count);

            // Paid on top (PreAmount) goes into the house's general prepayment.
            long c = Charge(s, 50m, "2026-07-01");
            // 80 paid on a receivable of 50, with the 9th argument (the amount on top) set to 30.
            // The extra 80 − 50 = 30 lands in the general prepayment (ChargeItemID 0) of the
            // customer and house.
            dao.AlipayCharge("", 0, "", "", 80m, "CT-T3C", "2026-07-15", "TRADE_SUCCESS", 30m, "8", 0, "", c.ToString(), "", "", "", 1, 0, 0, "", 0m, 0m, 0, "", "", "", out bank);
            Assert.Equal("1", Detail(c)["IsPaid"].ToString());
            Assert.Equal(30m, PublicFuction.CNullToDec(Rows("select Balance from Wygl_Charge_PrePayment where CustomerID=" + s.Customer + " and HouseID=" + s.House + " and ChargeItemID=0").Rows[0][0]));

            // An order over two contracts settles both receivables, each with its payment.
            long d = Charge(s, 70m, "2026-08-01"), e = Charge(s, 30m, "2026-09-01");
            // The order number carries d's ID, so it differs on each run.
            string order = "CT-O3-" + d;
            // The contract list names both receivables, "0-d-0,0-e-0", for a total of 70 + 30 =
            // 100.
            dao.AddOrder("acc", order, "", "0-" + d + "-0,0-" + e + "-0", "物业费", "CT-3", 100m, 1, 0);
            // Paying by order number with no ID list settles every receivable of the order.
            Assert.Equal("1000", Pay(dao, order, "", "", 100m, "CT-T3O", out bank));
            Assert.Equal(new[] { 70m, 30m }, new[] { d, e }.Select(x => PublicFuction.CNullToDec(Detail(x)["PaidChargeSum"])).ToArray());
            Assert.Equal(2, Rows("select ID from Wygl_Charge_ChargePayment where OrderNo='" + order + "' and SubjectCode='300100'").Rows.Count);
        }

        // Too little paid is refused with the procedure's code and nothing is written; the failure alert goes to the "xsc"
        // account's mobile inbox.
        [Fact]
        public void MobilePaymentShortOfTheChargeIsRefused()
        {
            var s = Seed("CT-3B");
            long a = Charge(s, 50m, "2026-05-01");
            string bank;
            // Creates the "xsc" user with a fixed UserID only when none exists. Otherwise the
            // existing user receives the alert.
            if (Rows("select UserID from System_Users where Account='xsc'").Rows.Count == 0)
                Exec("insert into System_Users (UserID,Account,UserName) values (99031,'xsc','销账预警')");
            long xsc = PublicFuction.CNullToInt64(Rows("select UserID from System_Users where Account='xsc'").Rows[0][0]);
            // 40 against 50 owed is refused with "2003".
            Assert.Equal("2003", Pay(new ChargeDao(), "", "", a.ToString(), 40m, "CT-T3B", out bank));
            // The alert text contains the trade number and the negated code (-2003).
            Assert.Single(Rows("select ID from System_MobileMsg where UserID=" + xsc + " and Title='移动支付销账失败预警' and Content like '%CT-T3B%错误码=-2003%'").Rows);
            // No payment row and an unchanged IsPaid show the refusal writes nothing.
            Assert.Empty(Rows("select ID from Wygl_Charge_ChargePayment where ChargeDetailID=" + a).Rows);
            Assert.Equal("0", Detail(a)["IsPaid"].ToString());

            // With partitions on but neither partition nor estate named, the payment runs on the main database and its failure is
            // still reported to "xsc".
            Assert.Equal("2003", new ChargeDao().AlipayCharge("", 0, "", "", 40m, "CT-T3P", "2026-06-15 10:00:00", "TRADE_SUCCESS", 0m, "8", 1, "", a.ToString(), "", "", "", 1, 0, 0, "", 0m, 0m, 0, "", "", "", out bank));
            Assert.Single(Rows("select ID from System_MobileMsg where UserID=" + xsc + " and Title='移动支付销账失败预警' and Content like '%CT-T3P%错误码=-2003%'").Rows);
        }

        // A pre-booked payment freezes what it pays: its rows stay off the accounts (IsEnterAccount 0) and the receivable stays open
        // with the amount frozen.
        [Fact]
        public void FrozenPaymentHoldsTheAmountOnTheCharge()
        {
            var s = Seed("CT-4");
            long a = Charge(s, 90m, "2026-05-01");
            string bank;
            // Same arguments as a normal payment, but the amount is held rather than settled.
            string r = new ChargeDao().AlipayFrozen("", 0, "", "", 90m, "CT-T4", "2026-06-15", "TRADE_SUCCESS", 0m, "8", 0, "", a.ToString(), "", "", 1, 0, 0, "", 0m, 0, out bank);
            Assert.Equal("1000", r);
            DataRow pay = (DataRow)Assert.Single(Rows("select ChargePaid,IsEnterAccount from Wygl_Charge_ChargePayment where BankBillNo='" + bank + "'").Rows);
            // IsEnterAccount 0 keeps the payment off the accounts, where a normal payment has 1.
            Assert.Equal("0", pay["IsEnterAccount"].ToString());
            Assert.Equal("0", Detail(a)["IsPaid"].ToString());
            // The full 90 sits in FrozenChargeSum while IsPaid stays 0.
            Assert.Equal(90m, PublicFuction.CNullToDec(Detail(a)["FrozenChargeSum"]));
        }

        // An order over a receivable's contract is listed for the house; its payment settles the receivable and marks the
        // order, contract and relation paid; the order's payments are found; a paid order cannot be cancelled as open, but its payment is
        // reversed: a 300125 row, the payment cancelled, the receivable open again.
        [Fact]
        public void OrderIsPaidThenItsPaymentCancelled()
        {
            var s = Seed("CT-9");
            long a = Charge(s, 150m, "2026-05-01");
            var dao = new ChargeDao();
            int code;
            // Takes the contract number of receivable a from the unpaid list, so the order is
            // built on the same contract the list reports.
            string contract = dao.QueryUnPaidChargeByCustomer(0, s.Customer.ToString(), 0, "1", out code).Rows.Cast<DataRow>().Single(r => PublicFuction.CNullToInt64(r["ID"]) == a)["ContractNo"].ToString();
            string order = "CT-O9-" + a;
            Assert.True(dao.AddOrder("acc", order, "", contract, "物业费", "CT-9", 150m, 1, 0).Code > 0);
            // A second AddOrder with the same order number is refused with a negative code.
            Assert.True(dao.AddOrder("acc", order, "", contract, "物业费", "CT-9", 150m, 1, 0).Code < 0);
            // Filtered by the house only. Status -1 here is not a filter value that excludes the
            // open order, and page 1 of size 10 holds it.
            DataRow listed = (DataRow)Assert.Single(dao.ChargeOrderList(0, s.House, "", "", "", -1, 0, "", "", "", 0, 1, 10).Rows);
            Assert.Equal(order, listed["OrderNo"]);
            Assert.Equal("0", listed["OrderStatus"].ToString());

            string bank;
            // Paying by order number settles the order's receivable. The next lines check that the
            // order, the relation and the payment are all linked.
            Assert.Equal("1000", Pay(dao, order, "", "", 150m, "CT-T9", out bank));
            Assert.Equal("1", Rows("select OrderStatus from Wygl_Charge_Orders where OrderNo='" + order + "'").Rows[0][0].ToString());
            long payment = PublicFuction.CNullToInt64(Rows("select ID from Wygl_Charge_ChargePayment where OrderNo='" + order + "'").Rows[0][0]);
            // The relation row of the order's Alipay entry, found by contract number, now names
            // the new payment.
            Assert.Equal(payment.ToString(), Rows("select r.ChargePaymentID from Wygl_Charge_AlipayRelation r inner join Wygl_Charge_Alipay a on a.ID=r.AlipayID where a.ContractNo='" + contract + "'").Rows[0][0].ToString());
            DataRow found = (DataRow)Assert.Single(dao.ChargeOrderDetailSearch(1, 0, order, "", 0, out code).Rows);
            Assert.Equal(payment, PublicFuction.CNullToInt64(found["ChargePaymentID"]));
            // IsCanBill 1 marks the paid order as ready to invoice. ChargeOrderBill returns one
            // row for it.
            Assert.Equal("1", found["IsCanBill"].ToString());
            Assert.Single(dao.ChargeOrderBill(order, 0).Rows);

            // Cancelling a paid order as an open order is refused. ChargePayCancel is the call
            // that reverses its payment.
            Assert.True(dao.ChargeOrderCancel(order, "", 0).Code < 0);
            Assert.True(dao.ChargePayCancel(order).Code > 0);
            Assert.Equal("1", Rows("select IsCanceled from Wygl_Charge_ChargePayment where ID=" + payment).Rows[0][0].ToString());
            // The reversal is a new row that points at the original through RefPaymentID, with
            // −150 under 300125.
            DataRow back = (DataRow)Assert.Single(Rows("select ChargePaid,SubjectCode from Wygl_Charge_ChargePayment where RefPaymentID=" + payment).Rows);
            Assert.Equal(-150m, PublicFuction.CNullToDec(back["ChargePaid"]));
            Assert.Equal("300125", back["SubjectCode"]);
            Assert.Equal("0", Detail(a)["IsPaid"].ToString());
            // The receivable is fully open again, with IsPaid 0 and PaidChargeSum 0.
            Assert.Equal(0m, PublicFuction.CNullToDec(Detail(a)["PaidChargeSum"]));
        }

        // A receivable on an open order is found within the order interval; an open order is cancelled; a payment with a
        // receipt number (invoiced) is not reversed.
        [Fact]
        public void OpenOrderIsCancelledAndAnInvoicedPaymentKept()
        {
            var s = Seed("CT-8");
            long a = Charge(s, 60m, "2026-05-01");
            var dao = new ChargeDao();
            string order = "CT-O8-" + a;
            // An open order on receivable a, built from a contract string in the same "0-ID-0"
            // form.
            Assert.True(dao.AddOrder("acc", order, "", "0-" + a + "-0", "物业费", "CT-8", 60m, 1, 0).Code > 0);
            // With an order interval (param 3035151015) the receivable counts as on an open order.
            Param("3035151015", "1", "10");
            // The assertions expect false while param 3035151015 holds "10", and true once it is
            // removed. The finally block removes it even if the assert fails.
            try { Assert.False(dao.IsOrderRelation(a.ToString())); }
            finally { Exec("delete from System_ParamValue where ParamTypeID='3035151015'"); }
            Assert.True(dao.IsOrderRelation(a.ToString()));
            // An open order can be cancelled, and its status becomes "2".
            Assert.True(dao.ChargeOrderCancel(order, "", 0).Code > 0);
            Assert.Equal("2", Rows("select OrderStatus from Wygl_Charge_Orders where OrderNo='" + order + "'").Rows[0][0].ToString());

            string bank;
            // A direct payment with no order. The next two updates give it a receipt number and an
            // order number by hand.
            Pay(dao, "", "", a.ToString(), 60m, "CT-T8", out bank);
            Exec("update Wygl_Charge_ChargePayment set BillNo='CT-R8' where BankBillNo='" + bank + "'");
            Exec("update Wygl_Charge_ChargePayment set OrderNo='CT-O8B-" + a + "' where BankBillNo='" + bank + "'");
            // Reversing an order whose payment carries a receipt number is refused. The summary
            // names invoicing, and the receivable stays paid.
            ReturnCode rc = dao.ChargePayCancel("CT-O8B-" + a);
            Assert.True(rc.Code < 0);
            Assert.Contains("开票", rc.Summary);
            Assert.Equal("1", Detail(a)["IsPaid"].ToString());
        }

        // Paid-bill print data: the payments of a trade number with their house, customer and item.
        [Fact]
        public void PaidBillPrintDataListsTheTradesPayments()
        {
            var s = Seed("CT-5");
            long a = Charge(s, 70m, "2026-05-01");
            var dao = new ChargeDao();
            string bank;
            Pay(dao, "", "", a.ToString(), 70m, "CT-T5", out bank);
            int code;
            // Looked up by trade number, with partitions off and page size "10". Only the one
            // payment of CT-T5 matches.
            DataTable dt = dao.ChargeResult("CT-T5", 0, "", "", "", "", 0, "", "", 1, "", "", "10", "0", "", out code);
            DataRow row = (DataRow)Assert.Single(dt.Rows);
            // The house, item and paid amount are joined into the print row.
            Assert.Equal("CT-5", row["HouseName"]);
            Assert.Equal("CT-5物业费", row["ChargeItemName"]);
            Assert.Equal(70m, PublicFuction.CNullToDec(row["ChargePaid"]));
        }

        // A check-file line whose trade is not settled here settles its contract; the last check date moves on.
        [Fact]
        public void CheckFileSettlesAMissedTrade()
        {
            var s = Seed("CT-6");
            long a = Charge(s, 40m, "2026-05-01");
            // Clears every stored check date, so the single row inserted next is the one the job
            // reads.
            Exec("delete from Wygl_Charge_AlipayCheck");
            Exec("insert into Wygl_Charge_AlipayCheck (LastCheckFileDate) values ('2026-03-04')");
            var dao = new ChargeDao();
            // A file line for contract "0-a-0" with amount 40 and no payment here yet. The
            // receivable is settled from it, and its BillDate becomes the new last check date.
            dao.CheckAlipayFileResult(new WyglClass.Charge.Entity.PayDetailEntity { ContractNo = "0-" + a + "-0", PayAmount = 40m, BillNo = "CT-T6", BillDate = "2026-03-05", BankBillNo = "CT-B6" + a });
            Assert.Equal("1", Detail(a)["IsPaid"].ToString());
            Assert.Equal(new DateTime(2026, 3, 5), dao.GetLastCheckFileDate().Date);
        }

        // Money paid into prepayment through the API is found as the house's balance of the item.
        [Fact]
        public void ApiPrePaymentIsSavedAndFound()
        {
            var s = Seed("CT-7");
            var dao = new ChargeDao();
            // Two saves for the same house, customer and item add up on a single balance row, 100
            // + 25 = 125.
            Assert.True(dao.ChargePrePaymentSave(s.House, s.Customer, s.Item, 100m, "预存", "CT-T7", 8, "", "", "", 0, "", "").Code > 0);
            Assert.True(dao.ChargePrePaymentSave(s.House, s.Customer, s.Item, 25m, "预存", "CT-T7B", 8, "", "", "", 0, "", "").Code > 0);
            int code;
            DataRow row = (DataRow)Assert.Single(dao.ChargePrePaymentSearch(0, s.Customer, s.House, "", "", 0, "", out code).Rows);
            Assert.Equal(125m, PublicFuction.CNullToDec(row["Balance"]));
            // Each save still writes its own 301001 detail row.
            Assert.Equal(2, Rows("select ID from Wygl_Charge_PrePaymentDetail where HouseID=" + s.House + " and SubjectCode='301001'").Rows.Count);
        }

        // A house's charge standards with item and price, on the web and from every database of the mobile bundles; the rules of an
        // item are its standards.
        [Fact]
        public void HouseChargeItemsAndRulesAreListed()
        {
            var s = Seed("CT-10");
            // Links the seeded standard to the house from the 1st of January, so the house's item
            // list has one row.
            Exec("insert into Wygl_Charge_HouseChargeStandard (HouseID,ChargeID,BeginDate) values (@H,@S,'2026-01-01')", "@H", s.House, "@S", s.Standard);
            var dao = new ChargeDao();
            int code;
            DataRow row = (DataRow)Assert.Single(dao.QueryChargeItem(s.House, "", "", 0, 1, 0, "", out code).Rows);
            Assert.Equal(s.Standard, PublicFuction.CNullToInt64(row["ChargeID"]));
            Assert.Equal("CT-10物业费", row["ChargeItemName"]);
            Assert.Equal(2.5m, PublicFuction.CNullToDec(row["Price"]));
            // The rules of an item are its standards. The seeded item has exactly one.
            Assert.Equal(s.Standard, PublicFuction.CNullToInt64(((DataRow)Assert.Single(dao.GetRuleByHouse(0, 1, s.Item, "", 0).Rows))["ChargeID"]));

            // The mobile query runs on every database of param type 90100585 (here this one, as bundle 2) and marks each row with it.
            Exec("delete from System_ParamValue where ParamTypeID='90100585'");
            // The bundle's value is the main connection string, encrypted twice with
            // PublicFuction.Encrypt. ParamValueID '2' is the value that shows up as SubDBConfigID.
            Exec("insert into System_ParamValue (ParamTypeID,ParamValueID,ParamValue,OrderID) values ('90100585','2',@V,1)", "@V", PublicFuction.Encrypt(PublicFuction.Encrypt(SysConfig.ConnectionString)));
            try
            {
                // The mobile overload (different argument types, with "0" as a string) gives the
                // same standard and tags the row with its bundle. The finally block removes the
                // bundle.
                DataRow mobile = (DataRow)Assert.Single(dao.QueryChargeItem(s.House, "", 0, 1, "0", "", "", 1, out code).Rows);
                Assert.Equal(s.Standard, PublicFuction.CNullToInt64(mobile["ChargeID"]));
                Assert.Equal(2L, PublicFuction.CNullToInt64(mobile["SubDBConfigID"]));
            }
            finally { Exec("delete from System_ParamValue where ParamTypeID='90100585'"); }
        }

        // A temporary charge is written and paid at once, and found by the search; for an order it is written open and returned,
        // one a month when split.
        [Fact]
        public void TemporaryChargeIsPaidOrLeftForAnOrder()
        {
            var s = Seed("CT-11");
            var dao = new ChargeDao();
            // The overload that returns a ReturnCode writes the receivable and pays 35 under trade
            // CT-T11 at once.
            Assert.True(dao.ChargePaymentTempAdd(s.House, s.Customer, s.Standard, "2026-06-01", "2026-06-30", 35m, "CT-T11", "临时", 8, 1, 0, "", 0, "", "", "", 0, "", "2026-06-02", "").Code > 0);
            int code;
            // The search by house, customer and period finds the one temporary receivable, already
            // paid.
            DataRow temp = (DataRow)Assert.Single(dao.ChargePaymentTempSearch(s.House, s.Customer, "2026-06-01", "2026-06-30", out code).Rows);
            Assert.Equal("1", temp["IsPaid"].ToString());
            Assert.Single(Rows("select ID from Wygl_Charge_ChargePayment where ChargeDetailID=" + temp["ID"] + " and ChargePaid=35").Rows);

            // The overload that returns a DataTable writes an open receivable for an order. The
            // row gives ShouldPay and the new ID in ChargeDetailIDList.
            DataRow open = (DataRow)Assert.Single(dao.ChargePaymentTempAdd(s.House, s.Customer, s.Standard, "2026-07-01", "2026-07-31", 20m, "", "", 8, 1, 1, 0, "", 0, "", 0, "").Rows);
            Assert.Equal(20m, PublicFuction.CNullToDec(open["ShouldPay"]));
            Assert.Equal("0", Detail(PublicFuction.CNullToInt64(open["ChargeDetailIDList"]))["IsPaid"].ToString());
            // Split by month: one open receivable a month, the sum shared by days.
            DataTable split = dao.ChargePaymentTempAdd(s.House, s.Customer, s.Standard, "2026-08-16", "2026-09-30", 46m, "", "", 8, 1, 1, 1, "", 0, "", 0, "");
            Assert.Equal(new[] { 16m, 30m }, split.Rows.Cast<DataRow>().Select(r => PublicFuction.CNullToDec(r["ShouldPay"])).ToArray());
            Assert.Equal(new DateTime(2026, 8, 31), Convert.ToDateTime(Detail(PublicFuction.CNullToInt64(split.Rows[0]["ChargeDetailIDList"]))["CalcEndDate"]));
            // An unknown standard (std + 100000): the ReturnCode overload reports a negative code,
            // while the DataTable overload throws with the standard-not-found message.
            Assert.True(dao.ChargePaymentTempAdd(s.House, s.Customer, s.Standard + 100000, "", "", 1m, "", "", 8, 1, 0, "", 0, "", "", "", 0, "", "", "").Code < 0);
            Assert.Equal("该收费标准在系统中不存在，请联系客服", Assert.ThrowsAny<Exception>(() => dao.ChargePaymentTempAdd(s.House, s.Customer, s.Standard + 100000, "", "", 1m, "", "", 8, 1, 1, 0, "", 0, "", 0, "")).Message);
        }

        /// <summary>A receipt with one line for a payment of the receivable (the payment made through the API).</summary>
        static long Receipt(Seeded s, long detail, string number, out long payment)
        {
            // Pays the receivable's full ActualChargeSum through Pay, with trade "CT-" plus the
            // receipt number. The payment is then found by the serial Pay returns. The receipt and
            // its line are fixed at 100 whatever was paid. The receipt is linked to the payment
            // through Bill_BillDetailBusiness, and the payment's BillNo is set to the receipt
            // number.
            string bank;
            Pay(new ChargeDao(), "", "", detail.ToString(), PublicFuction.CNullToDec(Detail(detail)["ActualChargeSum"]), "CT-" + number, out bank);
            payment = PublicFuction.CNullToInt64(Rows("select ID from Wygl_Charge_ChargePayment where BankBillNo='" + bank + "'").Rows[0][0]);
            long used = Insert("insert into Bill_BillUsed (BillNum,BillType,BillCode,BillFund,IsUsed,IsDestroy,CustomerID) values (@N,'1','',100,1,0,@C)", "@N", number, "@C", s.Customer);
            long line = Insert("insert into Bill_BillUsedDetail (BillUsedID,Content,BillFund,HouseID) values (@U,'物业费',100,@H)", "@U", used, "@H", s.House);
            Exec("insert into Bill_BillDetailBusiness (BillDetailID,TableName,BusinessID) values (@D,'Wygl_Charge_ChargePayment',@P)", "@D", line, "@P", payment);
            Exec("update Wygl_Charge_ChargePayment set BillNo=@N where ID=@P", "@N", number, "@P", payment);
            return used;
        }

        // A receipt's number is changed (its payment follows); handed in with a voucher, its payment is checked and its
        // account book found; handed back; hung, its payment is held off the accounts.
        [Fact]
        public void ReceiptIsRenumberedHandedInAndHung()
        {
            var s = Seed("CT-34");
            long payment;
            long used = Receipt(s, Charge(s, 100m, "2026-05-01"), "CT-R34-" + s.House, out payment);
            var bu = new BillUse();
            // Renumbering is expected to change the receipt's BillNum and the linked payment's
            // BillNo together.
            bu.DoChange(used.ToString(), "CT-N34-" + s.House, "1");
            Assert.Equal("CT-N34-" + s.House, Rows("select BillNo from Wygl_Charge_ChargePayment where ID=" + payment).Rows[0][0]);
            Assert.Equal("CT-N34-" + s.House, Rows("select BillNum from Bill_BillUsed where ID=" + used).Rows[0][0]);

            // Hand-in with voucher "V-34". It sets IsHandIn and VoucherNum on the receipt and
            // IsCheck on its payment.
            bu.CheckBill(used.ToString(), "", "1", "V-34", "2026-06-20");
            DataRow r = Rows("select IsHandIn,VoucherNum,HandInDate from Bill_BillUsed where ID=" + used).Rows[0];
            Assert.Equal("1", r["IsHandIn"].ToString());
            Assert.Equal("V-34", r["VoucherNum"]);
            Assert.Equal("1", Rows("select IsCheck from Wygl_Charge_ChargePayment where ID=" + payment).Rows[0][0].ToString());
            // The account book row takes the precinct from the payment, which Seed and Charge set
            // to the house ID.
            DataRow book = (DataRow)Assert.Single(bu.GetBillAccountBook(used.ToString(), "1").Rows);
            Assert.Equal(s.House, PublicFuction.CNullToInt64(book["PrecinctID"]));
            Assert.Equal(100m, PublicFuction.CNullToDec(book["BillFund"]));
            // A second hand-in of the same receipt is refused with the already-handed-in message.
            Assert.Contains("已缴款", Assert.ThrowsAny<Exception>(() => bu.CheckBill(used.ToString(), "", "1", "V-34", "2026-06-20")).Message);
            // Handing back clears the payment's IsCheck.
            bu.UnCheckBill(used.ToString(), "1");
            Assert.Equal("0", Rows("select IsCheck from Wygl_Charge_ChargePayment where ID=" + payment).Rows[0][0].ToString());

            Assert.False(bu.IsBillHang(used.ToString()));
            // Hanging is expected to make IsBillHang true.
            bu.HangBill(used.ToString(), "1");
            Assert.True(bu.IsBillHang(used.ToString()));
        }

        // Reversing a receipt reverses its payment (300125 row, the receivable open again) and voids it; a handed-in one is refused.
        [Fact]
        public void ReceiptReversalReversesItsPayments()
        {
            var s = Seed("CT-35");
            long detail = Charge(s, 100m, "2026-05-01");
            long payment;
            long used = Receipt(s, detail, "CT-R35-" + s.House, out payment);
            var bu = new BillUse();
            // Once the receipt is handed in, its reversal is refused. It has to be handed back
            // first.
            bu.CheckBill(used.ToString(), "", "1", "V-35", "2026-06-20");
            Assert.Equal("已核销不允许冲销！", Assert.ThrowsAny<Exception>(() => bu.DoCancel(used.ToString(), "", "1")).Message);
            bu.UnCheckBill(used.ToString(), "1");

            // The reversal destroys the receipt, cancels its payment, adds a −100 reversing row
            // and reopens the receivable.
            bu.DoCancel(used.ToString(), "", "1");
            Assert.Equal("1", Rows("select IsDestroy from Bill_BillUsed where ID=" + used).Rows[0][0].ToString());
            Assert.Equal("1", Rows("select IsCanceled from Wygl_Charge_ChargePayment where ID=" + payment).Rows[0][0].ToString());
            Assert.Equal(-100m, PublicFuction.CNullToDec(Rows("select ChargePaid from Wygl_Charge_ChargePayment where RefPaymentID=" + payment).Rows[0][0]));
            Assert.Equal("0", Detail(detail)["IsPaid"].ToString());
        }

        // A deposit's entry is reversed (its balance counted again), its receipt operated on, part of it paid back; the
        // deposit lists show the entries in a range and the balances.
        [Fact]
        public void DepositIsReversedPaidBackAndListed()
        {
            var s = Seed("CT-19");
            // The deposit is created directly at 500 to match its two entries of 300 and 200.
            long main = Insert("insert into Wygl_Charge_ChargeDeposit (CustomerID,ChargeID,ChargeType,Balance,HouseID) values (@C,@I,0,500,@H)", "@C", s.Customer, "@I", s.Item, "@H", s.House);
            const string entry = "insert into Wygl_Charge_ChargeDepositDetail (MainID,CustomerID,HouseID,ChargeID,SubjectCode,OccurBalance,OperatorDate,IsEnterAccount,IsCanceled) values (@M,@C,@H,@I,'302001',@B,@D,1,0)";
            long first = Insert(entry, "@M", main, "@C", s.Customer, "@H", s.House, "@I", s.Item, "@B", 300, "@D", "2026-05-03");
            long second = Insert(entry, "@M", main, "@C", s.Customer, "@H", s.House, "@I", s.Item, "@B", 200, "@D", "2026-06-03");
            // A receipt not yet checked (IsCheck 0), linked below to the second entry only.
            long used = Insert("insert into Bill_BillUsed (BillNum,BillType,IsUsed,IsDestroy,IsCheck) values ('CT-D19','1',1,0,0)");
            long line = Insert("insert into Bill_BillUsedDetail (BillUsedID,Content,BillFund) values (@U,'押金',200)", "@U", used);
            Exec("insert into Bill_BillDetailBusiness (BillDetailID,TableName,BusinessID) values (@D,'Wygl_Charge_ChargeDepositDetail',@B)", "@D", line, "@B", second);
            var deposit = new ChargeDepositSingle(s.Customer.ToString());

            // The first argument "0" with the entry ID and table name. The receipt of that entry
            // is expected to be marked checked.
            deposit.OpBill("0", second.ToString(), "Wygl_Charge_ChargeDepositDetail");
            Assert.Equal("1", Rows("select IsCheck from Bill_BillUsed where ID=" + used).Rows[0][0].ToString());
            // Reversing the 200 entry leaves 500 − 200 = 300 and destroys its receipt.
            deposit.Cancel(second.ToString(), "1", "1");
            Assert.Equal(300m, deposit.GetTotalDepositByID(main));
            Assert.Equal("1", Rows("select IsDestroy from Bill_BillUsed where ID=" + used).Rows[0][0].ToString());
            // The first entry is marked checked, and its reversal is then refused with the checked
            // message.
            Assert.Equal("已核销无法冲销！", Assert.ThrowsAny<Exception>(() => { Exec("update Wygl_Charge_ChargeDepositDetail set IsCheck=1 where ID=" + first); deposit.Cancel(first.ToString(), "1", "1"); }).Message);

            // Paying back 120 from 300 writes a −120 entry and leaves 180. The returned ID is the
            // new entry's.
            long back = deposit.ChargeDepositReturned(main, "120", "2026-06-10", 0);
            Assert.True(back > 0);
            Assert.Equal(-120m, PublicFuction.CNullToDec(Rows("select OccurBalance from Wygl_Charge_ChargeDepositDetail where ID=" + back).Rows[0][0]));
            Assert.Equal(180m, deposit.GetTotalDepositByID(main));
            // Paying back 1000 from 180 returns 0, and nothing is written.
            Assert.Equal(0, deposit.ChargeDepositReturned(main, "1000", "2026-06-10", 0));

            var list = new DepositOccurDetailMultipleNew("ct19", "1");
            // June holds the 200 entry, now reversed, and the −120 pay-back. Only −120 is listed,
            // so reversed entries are left out. The 300 entry falls outside the range.
            DataTable june = list.GetDepositOccurDetail(s.House.ToString(), "2026-06-01", "2026-06-30", 0, "", 0);
            Assert.Equal(new[] { -120m }, june.Rows.Cast<DataRow>().Select(r => PublicFuction.CNullToDec(r["OccurBalance"])).ToArray());
            // The balance at the end of June for the house is the 180 left.
            DataRow bal = (DataRow)Assert.Single(list.GetDepositBalanceDetail(s.House.ToString(), "2026-06-30", 0, "", "", "", "", "", "").Rows);
            Assert.Equal(180m, PublicFuction.CNullToDec(bal["Balance"]));
        }

        // Reversing one side of a prepayment transfer reverses both and counts both balances again; a reversal that would leave a
        // balance negative is refused.
        [Fact]
        public void PrePaymentTransferIsReversedOnBothSides()
        {
            var s = Seed("CT-24");
            long other = NewCustomer("CT-24B");
            string house = s.House.ToString(), item = s.Item.ToString();
            var single = new ChargePrePaymentSingle(s.Customer.ToString());
            // A paid-in 100 for the house and item. The transfer specs below are '￡'-separated:
            // customer, house, item, amount.
            single.SaveBalance(house, item, "1", "301001", 100m, "0", "1");
            // More than the balance can't be transferred: nothing is written.
            Assert.Equal("该操作将导致预收款余额为负,不允许操作", Assert.ThrowsAny<Exception>(() => single.SaveData(s.Customer.ToString(), house, item, other + "￡" + house + "￡" + item + "￡130", "1")).Message);
            Assert.Empty(Rows("select ID from Wygl_Charge_PrePaymentDetail where SubjectCode in ('301006','301007') and HouseID=" + house).Rows);
            // 30 moves out of this customer (301007) and into the other (301006).
            single.SaveData(s.Customer.ToString(), house, item, other + "￡" + house + "￡" + item + "￡30", "1");
            long outRow = PublicFuction.CNullToInt64(Rows("select ID from Wygl_Charge_PrePaymentDetail where SubjectCode='301007' and CustomerID=" + s.Customer).Rows[0][0]);
            long inRow = PublicFuction.CNullToInt64(Rows("select ID from Wygl_Charge_PrePaymentDetail where SubjectCode='301006' and CustomerID=" + other).Rows[0][0]);
            // The receiver has spent what it got: reversing the transfer would leave its balance negative.
            new ChargePrePaymentSingle(other.ToString()).SaveBalance(house, item, "1", "301002", 30m, "0", "1");
            long spent = PublicFuction.CNullToInt64(Rows("select ID from Wygl_Charge_PrePaymentDetail where SubjectCode='301002' and CustomerID=" + other).Rows[0][0]);
            Assert.Equal("冲销此笔流水将导致预收款余额为负！", Assert.ThrowsAny<Exception>(() => single.Cancel(outRow.ToString(), "1", "1")).Message);

            // The spending entry is reversed first, through this customer's object, which brings
            // the receiver back to 30.
            single.Cancel(spent.ToString(), "1", "1");
            // Reversing the outgoing side also cancels the incoming one. The balances end at 100
            // and 0.
            single.Cancel(outRow.ToString(), "1", "1");
            Assert.Equal(2, Rows("select ID from Wygl_Charge_PrePaymentDetail where IsCanceled=1 and ID in (" + outRow + "," + inRow + ")").Rows.Count);
            Assert.Equal(100m, PublicFuction.CNullToDec(Rows("select Balance from Wygl_Charge_PrePayment where CustomerID=" + s.Customer + " and HouseID=" + s.House).Rows[0][0]));
            Assert.Equal(0m, PublicFuction.CNullToDec(Rows("select Balance from Wygl_Charge_PrePayment where CustomerID=" + other + " and HouseID=" + s.House).Rows[0][0]));
        }

        // A change of owner inside a receivable's period splits it: the old owner keeps the days before the transfer, the new owner
        // gets the rest from the transfer date as a new receivable, logged as an edit.
        [Fact]
        public void OwnerChangeInsideAPeriodSplitsTheCharge()
        {
            var s = Seed("CT-26");
            long detail = Charge(s, 300m, "2026-06-01");
            long newOwner = NewCustomer("CT-26B");
            // Transfer on the 11th of a 30-day period, with a single receivable in the spec.
            Assert.True(new CustomerChargeTransfer().DoCustomerChargeTransfer(s.House.ToString(), s.Customer.ToString(), newOwner.ToString(), "2026-06-11#0&0&" + detail, 0));
            DataRow old = Detail(detail);
            // The old owner keeps days 1 to 10: 300 × 10 / 30 = 100, ending on the 10th.
            Assert.Equal(100m, PublicFuction.CNullToDec(old["ChargeSum"]));
            Assert.Equal(new DateTime(2026, 6, 10), Convert.ToDateTime(old["CalcEndDate"]));
            DataRow moved = Rows("select ID,ChargeSum,CalcStartDate,CalcEndDate,ChargeItemID,IsPaid from Wygl_Charge_CustomerChargeDetail where CustomerID=" + newOwner).Rows[0];
            // The new owner's receivable holds the other 20 days: 300 − 100 = 200, from the 11th
            // to the 30th, on the same item.
            Assert.Equal(200m, PublicFuction.CNullToDec(moved["ChargeSum"]));
            Assert.Equal(new DateTime(2026, 6, 11), Convert.ToDateTime(moved["CalcStartDate"]));
            Assert.Equal(new DateTime(2026, 6, 30), Convert.ToDateTime(moved["CalcEndDate"]));
            Assert.Equal(s.Item, PublicFuction.CNullToInt64(moved["ChargeItemID"]));
            // The original receivable gets one backup row. The new one is logged as an edit whose
            // remark names the old customer.
            Assert.Single(Rows("select ID from Wygl_Charge_CustomerChargeDetail_Backup where OldCustomerChargeDetailID=" + detail).Rows);
            Assert.Contains("老业主为:CT-26客户", Rows("select Remark from Wygl_Charge_ChargeDetailEdit where ChargeDetailID=" + moved["ID"]).Rows[0][0].ToString());
        }

        // The old occupant's charge of a period from the house's standard (monthly price by months begun); a rent receivable split at
        // a transfer between the old and the new customer.
        [Fact]
        public void OldOccupantsChargeAndRentTransfer()
        {
            var s = Seed("CT-28");
            var transfer = new CustomerChargeTransfer();
            // From the house's standard at 2.5 per month over the three months begun in the
            // period: 2.5 × 3 = 7.5.
            Assert.Equal(7.5m, transfer.CalcOldCustomerCharge(s.House.ToString(), s.Customer.ToString(), new DateTime(2026, 6, 1), new DateTime(2026, 8, 31), s.Standard.ToString()));
            long detail = Charge(s, 90m, "2026-06-01");
            long tenant = NewCustomer("CT-28B");
            // Splits a 90 receivable into 30 kept by the old customer and 60 for the tenant from
            // the 11th. The amounts are passed as strings.
            Assert.True(transfer.RentChargeTransfer(detail.ToString(), "1", "30", "30", tenant.ToString(), "2026-06-11", "2026-06-30", "60", "1").Code > 0);
            Assert.Equal(30m, PublicFuction.CNullToDec(Detail(detail)["ChargeSum"]));
            Assert.Equal(60m, PublicFuction.CNullToDec(Rows("select ChargeSum from Wygl_Charge_CustomerChargeDetail where CustomerID=" + tenant).Rows[0][0]));
        }

        static string StandardMeterXml(long house, string meterId, long charge, long charge2, long id = 0)
        {
            // Swaps the fixed <ChargeID>0</ChargeID> of MeterXml for the given standard and adds
            // <ChargeID2>. A second standard of 0 means no sub-meter.
            return MeterXml(house, meterId, "1", "", id).Replace("<ChargeID>0</ChargeID>", "<ChargeID>" + charge + "</ChargeID><ChargeID2>" + charge2 + "</ChargeID2>");
        }

        // A meter added with a standard gets the house's charge standard, and a second standard a sub-meter (_2) with its own;
        // a change of standard follows; several meters get a standard at once; deleting removes the meter, its sub-meter and standards.
        [Fact]
        public void ChargeMeterKeepsItsHouseStandards()
        {
            var s = Seed("CT-30");
            // A second standard of the same item, priced at 1.
            long std2 = Insert("insert into Wygl_Charge_ChargeStandard (ChargeItemID,ChargeName,Price) values (@I,'CT-30公摊',1)", "@I", s.Item);
            var meter = new WyglClass.Charge.HouseMeter();
            string number = "CT-M30-" + s.House;
            // Adding with two standards writes the meter plus a sub-meter named number + "_2",
            // which points back through RefMeterID. Each gets its own house standard.
            Assert.Equal(100, meter.add(StandardMeterXml(s.House, number, s.Standard, std2)));
            long id = PublicFuction.CNullToInt64(Rows("select ID from Wygl_Charge_HouseMeter where MeterID='" + number + "'").Rows[0][0]);
            long sub = PublicFuction.CNullToInt64(Rows("select ID from Wygl_Charge_HouseMeter where MeterID='" + number + "_2' and RefMeterID=" + id).Rows[0][0]);
            Assert.Equal(s.Standard, PublicFuction.CNullToInt64(Rows("select ChargeID from Wygl_Charge_HouseChargeStandard where MeterID=" + id + " and HouseID=" + s.House).Rows[0][0]));
            Assert.Equal(std2, PublicFuction.CNullToInt64(Rows("select ChargeID from Wygl_Charge_HouseChargeStandard where MeterID=" + sub).Rows[0][0]));

            // The update passes std2 as the main standard and 0 as the second. The meter's house
            // standard follows to std2.
            Assert.Equal(100, meter.update(StandardMeterXml(s.House, number, std2, 0, id)));
            Assert.Equal(std2, PublicFuction.CNullToInt64(Rows("select ChargeID from Wygl_Charge_HouseChargeStandard where MeterID=" + id).Rows[0][0]));
            // Sets a standard on the listed meter IDs at once and is expected to move the house
            // standard back to the seeded one.
            Assert.Equal(100, meter.editMeterMore(id.ToString(), s.House, s.Standard));
            Assert.Equal(s.Standard, PublicFuction.CNullToInt64(Rows("select ChargeID from Wygl_Charge_HouseChargeStandard where MeterID=" + id).Rows[0][0]));

            // "1|0" is the expected result of deleting one meter. The meter, its sub-meter and the
            // house standards of both are all removed.
            Assert.Equal("1|0", meter.delAll(id.ToString()));
            Assert.Empty(Rows("select ID from Wygl_Charge_HouseMeter where ID in (" + id + "," + sub + ")").Rows);
            Assert.Empty(Rows("select ID from Wygl_Charge_HouseChargeStandard where MeterID in (" + id + "," + sub + ")").Rows);
        }

        // The equipment module's meters.
        [Fact]
        public void EquipMeterKeepsItsHouseStandards()
        {
            var s = Seed("CT-30E");
            var meter = new WyglClass.Equip.HouseMeter();
            string number = "CT-E30-" + s.House;
            // No second standard, so only the meter's own standard row in
            // Wygl_Equip_HouseChargeStandard is checked.
            Assert.Equal(100, meter.add(StandardMeterXml(s.House, number, s.Standard, 0)));
            long id = PublicFuction.CNullToInt64(Rows("select ID from Wygl_Equip_HouseMeter where MeterID='" + number + "'").Rows[0][0]);
            Assert.Equal(s.Standard, PublicFuction.CNullToInt64(Rows("select ChargeID from Wygl_Equip_HouseChargeStandard where MeterID=" + id).Rows[0][0]));
            Assert.Equal("1|0", meter.delAll(id.ToString()));
            Assert.Empty(Rows("select ID from Wygl_Equip_HouseChargeStandard where MeterID=" + id).Rows);
        }

        // Paying receivables by POS places an order per receivable at the gateway for what each owes; the order numbers come back.
        [Fact]
        public void PosPaymentPlacesAnOrderPerCharge()
        {
            var gw = Pos();
            var s = Seed("CT-38");
            long a = Charge(s, 120.5m, "2026-05-01");
            long b = Charge(s, 79.5m, "2026-06-01");
            // Receivable IDs are comma-separated. The result lists one gateway order number per
            // receivable, joined with '|', in the same order.
            string orders = new ChargePaymentByPosELRALOR().PayByPos(a + "," + b, "1");
            string[] numbers = orders.Split('|');
            Assert.Equal(2, numbers.Length);
            // Each order carries what its receivable owes, 120.5 and 79.5. The seeded customer is
            // passed on to the gateway.
            Assert.Equal(120.5m, gw.Find(numbers[0]).Amount);
            Assert.Equal(79.5m, gw.Find(numbers[1]).Amount);
            Assert.Equal(s.Customer.ToString(), gw.Find(numbers[0]).CustomerID);
        }

        // The orders behind receipt or trade numbers.
        [Fact]
        public void RefundOrdersAreFoundByTradeNumber()
        {
            Exec("insert into Wygl_Charge_Orders (OrderNo,OrderAmount,OrderStatus,OrderType,BillNo) values ('CT-O39',10,1,8,'CT-S39')");
            // Found through the BillNo held on the order row.
            Assert.Equal("CT-O39", new ChargePaymentByPosELRALOR().QueryRefundOrderBill("CT-S39"));
        }

        // A deposit taken with a receipt (the deposit, its entry and the receipt's line for it); part deducted
        // (the entries listed with their balances); part
        // moved to the house's prepayment of an item (302005 out of the deposit, 301020 into the prepayment, linked to the entry).
        [Fact]
        public void DepositIsTakenDeductedAndMovedToPrePayment()
        {
            var s = Seed("CT-17");
            var deposit = new ChargeDepositSingle(s.Customer.ToString());
            string receipt = "CT-D17-" + s.House;
            // A deposit of 100 with a receipt. Writing it also writes the receipt's line, linked
            // to the 302001 entry.
            deposit.AddBalance(s.House.ToString(), s.Item.ToString(), "1", "302001", 100m, "1", receipt, "1", 0, "押金");
            long main = PublicFuction.CNullToInt64(Rows("select ID from Wygl_Charge_ChargeDeposit where CustomerID=" + s.Customer).Rows[0][0]);
            Assert.Equal(100m, deposit.GetTotalDepositByID(main));
            DataRow line = Rows("select u.BillFund,b.TableName,b.BusinessID from Bill_BillUsed u inner join Bill_BillUsedDetail d on d.BillUsedID=u.ID inner join Bill_BillDetailBusiness b on b.BillDetailID=d.ID where u.BillNum='" + receipt + "'").Rows[0];
            Assert.Equal(100m, PublicFuction.CNullToDec(line["BillFund"]));
            Assert.Equal("Wygl_Charge_ChargeDepositDetail", line["TableName"]);
            Assert.Equal("302001", Rows("select SubjectCode from Wygl_Charge_ChargeDepositDetail where ID=" + line["BusinessID"]).Rows[0][0]);

            // A deduction of 30 dated tomorrow leaves 100 − 30 = 70.
            deposit.UpdateBalance(main.ToString(), "1", "302002", 30m, "", "", "1", DateTime.Today.AddDays(1).ToString("yyyy-MM-dd"), "扣除", "");
            Assert.Equal(70m, deposit.GetTotalDepositByID(main));
            // The deposit's entries in order, with balances before and after and the receipt of the first.
            DataTable entries = deposit.GetDetailBalance(main);
            Assert.Equal(new[] { "0.00>100.00", "100.00>70.00" }, entries.Rows.Cast<DataRow>().Select(r => PublicFuction.CNullToDec(r["BeforeBalance"]).ToString("0.00") + ">" + PublicFuction.CNullToDec(r["AfterBalance"]).ToString("0.00")).ToArray());
            Assert.Equal(receipt, entries.Rows[0]["BillNum"]);
            // 20 moves to the item's prepayment for the house: 70 − 20 = 50 left on the deposit.
            deposit.ToPreBalance(main.ToString(), "1", "302005", 20m, s.Item.ToString(), "1");
            Assert.Equal(50m, deposit.GetTotalDepositByID(main));
            long moved = PublicFuction.CNullToInt64(Rows("select ID from Wygl_Charge_ChargeDepositDetail where MainID=" + main + " and SubjectCode='302005' and OccurBalance=-20").Rows[0][0]);
            // The prepayment side is +20 under 301020. Its DepositDetailID names the −20 entry of
            // the deposit.
            DataRow pre = Rows("select OccurBalance,SubjectCode,DepositDetailID from Wygl_Charge_PrePaymentDetail where CustomerID=" + s.Customer + " and HouseID=" + s.House).Rows[0];
            Assert.Equal(20m, PublicFuction.CNullToDec(pre["OccurBalance"]));
            Assert.Equal("301020", pre["SubjectCode"]);
            Assert.Equal(moved, PublicFuction.CNullToInt64(pre["DepositDetailID"]));
            Assert.Equal(20m, PublicFuction.CNullToDec(Rows("select Balance from Wygl_Charge_PrePayment where CustomerID=" + s.Customer + " and HouseID=" + s.House).Rows[0][0]));

            // Deducting more than is left is refused and changes nothing.
            Assert.Equal("该操作将导致押金余额为负,不允许操作", Assert.ThrowsAny<Exception>(() => deposit.UpdateBalance(main.ToString(), "1", "302002", 80m, "", "", "1", DateTime.Today.AddDays(1).ToString("yyyy-MM-dd"), "扣除", "")).Message);
            Assert.Equal(50m, deposit.GetTotalDepositByID(main));
            // A remark with an apostrophe is kept as typed.
            deposit.AddBalance(s.House.ToString(), s.Item.ToString(), "1", "302001", 10m, "", "", "1", 0, "O'Neil押金");
            Assert.Equal("O'Neil押金", Rows("select Remark from Wygl_Charge_ChargeDepositDetail where CustomerID=" + s.Customer + " and OccurBalance=10").Rows[0][0]);
        }

        // Money paid into prepayment with a receipt (entry 301001, balance, the receipt's line); parts transferred to two other
        // customers at once (301007 out, 301006 in, each naming the other by TransID); a transfer to the same customer, house and item is refused.
        [Fact]
        public void PrePaymentIsPaidInAndTransferred()
        {
            var s = Seed("CT-22");
            var pre = new ChargePrePaymentSingle(s.Customer.ToString());
            string used;
            string receipt = "CT-P22-" + s.House;
            // Paid into prepayment with a receipt number, so a receipt line linked to the
            // prepayment detail is written too. used returns the receipt.
            pre.SaveBalanceMore(s.House.ToString(), s.Item.ToString(), "1", "301001", 50m, "0", "1", receipt, "1", "预存", "2026-06-01 10:00:00", "", "", "2026-06-01", "2026-06-30", "", 0, 0, "", "", "", "", "", 0, out used);
            const string balance = "select Balance from Wygl_Charge_PrePayment where CustomerID={0} and HouseID={1} and ChargeItemID={2}";
            Assert.Equal(50m, PublicFuction.CNullToDec(Rows(string.Format(balance, s.Customer, s.House, s.Item)).Rows[0][0]));
            Assert.Equal("Wygl_Charge_PrePaymentDetail", Rows("select b.TableName from Bill_BillUsed u inner join Bill_BillUsedDetail d on d.BillUsedID=u.ID inner join Bill_BillDetailBusiness b on b.BillDetailID=d.ID where u.BillNum='" + receipt + "'").Rows[0][0]);

            long other = NewCustomer("CT-22B");
            // Customer, house and item all match the source, so the transfer is refused.
            Assert.Equal("相同客户房产收费项目不需划转", Assert.ThrowsAny<Exception>(() => pre.SaveData(s.Customer.ToString(), s.House.ToString(), s.Item.ToString(), s.Customer + "￡" + s.House + "￡" + s.Item + "￡10", "1")).Message);
            long third = NewCustomer("CT-22C");
            // Two transfers in one call, separated by '§': 10 to one customer and 5 to another. 50
            // − 10 − 5 = 35 stays.
            pre.SaveData(s.Customer.ToString(), s.House.ToString(), s.Item.ToString(), other + "￡" + s.House + "￡" + s.Item + "￡10§" + third + "￡" + s.House + "￡" + s.Item + "￡5", "1");
            Assert.Equal(35m, PublicFuction.CNullToDec(Rows(string.Format(balance, s.Customer, s.House, s.Item)).Rows[0][0]));
            Assert.Equal(10m, PublicFuction.CNullToDec(Rows(string.Format(balance, other, s.House, s.Item)).Rows[0][0]));
            Assert.Equal(5m, PublicFuction.CNullToDec(Rows(string.Format(balance, third, s.House, s.Item)).Rows[0][0]));
            DataRow outRow = Rows("select ID,TransID from Wygl_Charge_PrePaymentDetail where CustomerID=" + s.Customer + " and SubjectCode='301007' and OccurBalance=-10").Rows[0];
            DataRow inRow = Rows("select ID,TransID from Wygl_Charge_PrePaymentDetail where CustomerID=" + other + " and SubjectCode='301006'").Rows[0];
            // Each side's TransID holds the other side's row ID.
            Assert.Equal(inRow["ID"].ToString(), outRow["TransID"].ToString());
            Assert.Equal(outRow["ID"].ToString(), inRow["TransID"].ToString());
        }

        // A meter reading counts as billed when a receivable of its meter ends on its reading date.
        [Fact]
        public void MeterReadingIsCheckedForItsBill()
        {
            var s = Seed("CT-14");
            long billed = Charge(s, 30m, "2026-05-01");
            // 140000 + house gives a meter ID unique to this test's house. The receivable for that
            // meter ends on the last day of its month.
            Exec("update Wygl_Charge_CustomerChargeDetail set MeterID=@M where ID=@D", "@M", 140000 + s.House, "@D", billed);
            const string reading = "insert into Wygl_Charge_HouseMeterDegrees (HouseID,MeterID,OtherSystemDegreeID,CurrentReadDate) values (@H,@M,@O,@D)";
            // The first reading falls on the day the receivable ends. The second falls a month
            // later, with no receivable ending then.
            Exec(reading, "@H", s.House, "@M", 140000 + s.House, "@O", "CT-OD1-" + s.House, "@D", new DateTime(2026, 5, 31));
            Exec(reading, "@H", s.House, "@M", 140000 + s.House, "@O", "CT-OD2-" + s.House, "@D", new DateTime(2026, 6, 30));
            DataTable items = new DataTable();
            items.Columns.Add("MainDataCode");
            items.Columns.Add("MeterDegreeID");
            items.Rows.Add("", "CT-OD1-" + s.House);
            items.Rows.Add("", "CT-OD2-" + s.House);
            string error;
            // With partitions off (0), the main-data codes may stay empty. Rows come back in input
            // order, with IsCreateBill 1 for the billed reading and 0 for the other.
            DataTable dt = new ChargeDao().CheckMeterCharge(items, 0, out error);
            Assert.Equal(new[] { 1, 0 }, dt.Rows.Cast<DataRow>().Select(r => PublicFuction.CNullToInt(r["IsCreateBill"])).ToArray());
        }

        // The customers of a house (owners and tenants, current or past) and the one to charge by default (the current tenant).
        [Fact]
        public void CustomersOfAHouseAndTheDefaultOne()
        {
            var s = Seed("CT-21");
            long tenant = Insert("insert into Wygl_Tenement_CustomerInfo (CustomerName) values ('CT-21租户')");
            // The seeded customer becomes a current owner through a sale row.
            Exec("insert into Wygl_Tenement_Sales (CustomerID,HouseID,TenementStatus) values (@C,@H,'1')", "@C", s.Customer, "@H", s.House);
            // The tenant is added through a rent row with IsCeased '1'.
            Exec("insert into Wygl_Tenement_RentMaster (RentCustomerID,HouseID,IsCeased) values (@C,@H,'1')", "@C", tenant, "@H", s.House);
            var pre = new ChargePrePaymentSingle();
            DataTable all = pre.GetCustomerByHouse(s.House.ToString());
            // Names are sorted before comparing, so the method's own row order does not matter
            // here.
            Assert.Equal(new[] { "CT-21客户", "CT-21租户" }, all.Rows.Cast<DataRow>().Select(r => r["CustomerName"].ToString()).OrderBy(n => n).ToArray());
            DataRow first = (DataRow)Assert.Single(pre.GetDefaultCustomerByHouse(s.House.ToString()).Rows);
            // The default customer to charge is the tenant, with CustomerType tenant.
            Assert.Equal(tenant, PublicFuction.CNullToInt64(first["CustomerID"]));
            Assert.Equal("租户", first["CustomerType"]);
        }

        // Meters generated for houses from a template (house-resource-W), each with its house standard and, for a second
        // standard, a sub-meter with its own; a meter moved to another house takes its sub-meter and standards along.
        [Fact]
        public void MetersAreGeneratedForHousesWithTheirStandards()
        {
            var s = Seed("CT-29");
            long std2 = Insert("insert into Wygl_Charge_ChargeStandard (ChargeItemID,ChargeName,Price) values (@I,'CT-29公摊',1)", "@I", s.Item);
            long second = Insert("insert into CRM_HouseInfo (HouseName,ResID,IsDelete) values ('CT-29B','B29',0)");
            Exec("update CRM_HouseInfo set ResID='A29' where ID=" + s.House);
            // The template meter number "{房间编号}-W" is filled per house. For a house ID and ResID
            // A29 it becomes "ID-A29-W". CID attributes repeat the type and standard.
            string xml = "<Root><Item><MeterID>{房间编号}-W</MeterID><MeterTypeID CID=\"7\">7</MeterTypeID><ChargeID CID=\"" + s.Standard + "\">" + s.Standard + "</ChargeID>"
                + "<ChargeID2>" + std2 + "</ChargeID2><ChargeID3>0</ChargeID3><InstallDate>2026-01-01</InstallDate><Specification>DN20</Specification><Position>厨房</Position>"
                + "<Dynameter>1</Dynameter><BaseDegree>0</BaseDegree><MaxDegree>99999</MaxDegree><MeterKindID>1</MeterKindID><IsUsing>1</IsUsing><Remark></Remark></Item></Root>";
            var meter = new WyglClass.Charge.HouseMeter();
            // Two house IDs, comma-separated. The result 2 is one meter per house.
            Assert.Equal(2, meter.add(s.House + "," + second, xml, 0));
            // The main meter keeps ChargeID2, and SubMeterID1 points at the sub-meter that holds
            // the second standard.
            DataRow main = Rows("select ID,ChargeID,ChargeID2,SubMeterID1 from Wygl_Charge_HouseMeter where MeterID='" + s.House + "-A29-W'").Rows[0];
            long id = PublicFuction.CNullToInt64(main["ID"]);
            Assert.Equal(std2, PublicFuction.CNullToInt64(main["ChargeID2"]));
            Assert.Equal(s.Standard, PublicFuction.CNullToInt64(Rows("select ChargeID from Wygl_Charge_HouseChargeStandard where MeterID=" + id).Rows[0][0]));
            Assert.Equal(std2, PublicFuction.CNullToInt64(Rows("select ChargeID from Wygl_Charge_HouseChargeStandard where MeterID=" + main["SubMeterID1"]).Rows[0][0]));
            Assert.Single(Rows("select ID from Wygl_Charge_HouseMeter where MeterID='" + second + "-B29-W'").Rows);

            long third = Insert("insert into CRM_HouseInfo (HouseName,ResID,IsDelete) values ('CT-29C','C29',0)");
            // Moving the meter to the third house takes its sub-meter along, so the third house
            // ends with two house standards.
            Assert.Equal(100, meter.UpdatePaidCustomerAndHouseIDOfMeter(id.ToString(), third.ToString()));
            Assert.Equal(third, PublicFuction.CNullToInt64(Rows("select HouseID from Wygl_Charge_HouseMeter where ID=" + main["SubMeterID1"]).Rows[0][0]));
            Assert.Equal(2, Rows("select ID from Wygl_Charge_HouseChargeStandard where HouseID=" + third).Rows.Count);

            // Two items at once, only the first with a second standard: each meter takes its own item's.
            Func<string, long, string> item = (name, charge2) => xml.Substring(6, xml.Length - 13).Replace("-W<", "-" + name + "<").Replace("<ChargeID2>" + std2 + "<", "<ChargeID2>" + charge2 + "<");
            long fourth = Insert("insert into CRM_HouseInfo (HouseName,ResID,IsDelete) values ('CT-29D','D29',0)");
            // Two items in one document for one house. Only X keeps a second standard.
            Assert.Equal(2, meter.add(fourth.ToString(), "<Root>" + item("X", std2) + item("Y", 0) + "</Root>", 0));
            Assert.Equal(std2, PublicFuction.CNullToInt64(Rows("select ChargeID2 from Wygl_Charge_HouseMeter where MeterID='" + fourth + "-D29-X'").Rows[0][0]));
            // Y has a second standard of 0, so it gets no "_2" sub-meter.
            Assert.Empty(Rows("select ID from Wygl_Charge_HouseMeter where MeterID='" + fourth + "-D29-Y_2'").Rows);
        }

        // A pre-receivable added for a house's item (then found by the check and listed for the house), paid in part by the latest
        // prepayment entry (linked), the payment taken back; each change is logged.
        [Fact]
        public void PreReceivableIsAddedPaidAndTakenBack()
        {
            var s = Seed("CT-42");
            var ps = new PreShouldPayment();
            // ID 0 adds a new pre-receivable of 100 for the house's item and period.
            Assert.True(ps.AddOrEdit(0, s.Customer, s.House, (int)s.Item, "2026-07-01", "2026-07-31", 100m, "新增") > 0);
            long id = PublicFuction.CNullToInt64(Rows("select ID from Wygl_Charge_PreShouldPayment where HouseID=" + s.House).Rows[0][0]);
            // The check's first column reads "1" for the one matching row.
            Assert.Equal("1", ((DataRow)Assert.Single(ps.Check(0, s.Customer, s.House, (int)s.Item, "2026-07-01", "2026-07-31").Rows))[0].ToString());
            DataRow listed = (DataRow)Assert.Single(ps.GetPreShouldPayment("", s.House.ToString()).Rows);
            Assert.Equal(100m, PublicFuction.CNullToDec(listed["ShouldPay"]));
            // The list shows paid state as text. This one has nothing paid yet.
            Assert.Equal("未缴清", listed["IsPaid"]);
            // An entry of 40 of the same item. It is expected to be the one linked to the
            // pre-receivable.
            long entry = Insert("insert into Wygl_Charge_PrePaymentDetail (CustomerID,HouseID,ChargeItemID,SubjectCode,OccurBalance,OperatorDate,IsEnterAccount,IsCanceled) values (@C,@H,@I,'301001',40,'2026-07-02',1,0)", "@C", s.Customer, "@H", s.House, "@I", s.Item);
            // A later entry of another item is not the one linked.
            Insert("insert into Wygl_Charge_PrePaymentDetail (CustomerID,HouseID,ChargeItemID,SubjectCode,OccurBalance,OperatorDate,IsEnterAccount,IsCanceled) values (@C,@H,@I,'301001',15,'2026-07-03',1,0)", "@C", s.Customer, "@H", s.House, "@I", s.Item + 1000);
            // 40 of 100 paid leaves IsPaid 1, partly paid. The link row ties the entry to the
            // pre-receivable.
            Assert.True(ps.UpdateActualPaid(id, s.Customer, 40m) > 0);
            DataRow row = Rows("select PaidChargeSum,IsPaid from Wygl_Charge_PreShouldPayment where ID=" + id).Rows[0];
            Assert.Equal(40m, PublicFuction.CNullToDec(row["PaidChargeSum"]));
            Assert.Equal("1", row["IsPaid"].ToString());
            Assert.Equal(id.ToString(), Rows("select PreShouldPayID from Wygl_Charge_PrePaymentToPreShouldPay where PrePaymentID=" + entry).Rows[0][0].ToString());
            // Taking the payment back by entry ID sets PaidChargeSum to 0 and removes the link.
            Assert.True(ps.UpdateActualPaidBack(entry) > 0);
            Assert.Equal(0m, PublicFuction.CNullToDec(Rows("select PaidChargeSum from Wygl_Charge_PreShouldPayment where ID=" + id).Rows[0][0]));
            Assert.Empty(Rows("select PreShouldPayID from Wygl_Charge_PrePaymentToPreShouldPay where PrePaymentID=" + entry).Rows);
            // Two log rows are expected for this pre-receivable once it has been added, paid and
            // taken back.
            Assert.Equal(2, Rows("select ID from Wygl_Charge_PreShouldPayOpLog where PreShouldPayID=" + id).Rows.Count);
        }

        // A maintenance record of a plan sets the plan's state (the equipment's condition, finished), links today's uploads of the
        // user to its file and returns its ID; the review marks it rechecked; a plan item's completion is kept and listed with its schedule
        // item; the record is copied to another plan of its batch with its man-hours.
        [Fact]
        public void MaintenanceRecordUpdatesItsPlan()
        {
            // A plan at state 0, which the add below is expected to move to EquipStatus 2,
            // FinishStatus 1 and Status 1.
            long plan = Insert("insert into Wygl_Equip_MaintainPlan (EquipID,EquipStatus,FinishStatus,Status) values (1,0,0,0)");
            // An upload with FileID 0 by user 1, dated now. The add links it by setting FileID to
            // "4300".
            long upload = Insert("insert into System_File (FileID,FileName,CreateUserID,DateTime) values (0,'CT-43.jpg',1,@D)", "@D", DateTime.Now);
            var m = new WyglClass.Equip.Maintenance();
            // Among the arguments, "2" is the equipment state, "4300" the file ID and "B43-" +
            // plan the batch number. The returned string is the new record's ID.
            string id = m.add(plan.ToString(), "检查正常", "2026-06-01", "1", "tester", "更换轴承", "", "", "", "", "", "", "2", "", "", "", "", "4300", "B43-" + plan, "2", "备注", "1", "");
            Assert.Equal(PublicFuction.CNullToInt64(Rows("select max(ID) from Wygl_Equip_Maintenance where PlanID=" + plan).Rows[0][0]).ToString(), id);
            DataRow p = Rows("select EquipStatus,FinishStatus,Status from Wygl_Equip_MaintainPlan where ID=" + plan).Rows[0];
            Assert.Equal(new[] { "2", "1", "1" }, new[] { p["EquipStatus"].ToString(), p["FinishStatus"].ToString(), p["Status"].ToString() });
            Assert.Equal("4300", Rows("select FileID from System_File where ID=" + upload).Rows[0][0].ToString());
            // With no equipment status and no upload, the plan is finished all the same, on add and on update.
            long plain = Insert("insert into Wygl_Equip_MaintainPlan (EquipID,EquipStatus,FinishStatus,Status) values (1,0,0,0)");
            // No equipment state and no file. The finish flag comes from the second-to-last
            // argument ("2"), and the plan takes it as given.
            string plainId = new WyglClass.Equip.Maintenance().add(plain.ToString(), "检查正常", "2026-06-01", "1", "tester", "", "", "", "", "", "", "", "1", "", "", "", "", "", "B43P-" + plain, "", "", "2", "停机");
            Assert.Equal(Rows("select max(ID) from Wygl_Equip_Maintenance where PlanID=" + plain).Rows[0][0].ToString(), plainId);
            Assert.Equal("2", Rows("select FinishStatus from Wygl_Equip_MaintainPlan where ID=" + plain).Rows[0][0].ToString());
            // The update sets the plan's finish flag to "1" the same way.
            Assert.Equal(100, new WyglClass.Equip.Maintenance().update(plainId, plain.ToString(), "检查正常", "2026-06-01", "1", "tester", "", "", "", "", "", "", "", "1", "", "", "", "", "", "B43P-" + plain, "", "", "1", ""));
            Assert.Equal("1", Rows("select FinishStatus from Wygl_Equip_MaintainPlan where ID=" + plain).Rows[0][0].ToString());

            // The seven-argument update is the review. It sets ReCheckStatus to 1.
            Assert.Equal(100, m.update(id, plan.ToString(), "复核通过", "1", "2026-06-02", "", "1"));
            Assert.Equal("1", Rows("select ReCheckStatus from Wygl_Equip_Maintenance where ID=" + id).Rows[0][0].ToString());
            long schedule = Insert("insert into Wygl_Equip_EquipClassSchduleItem (ItemName) values ('CT-43润滑')");
            long item = Insert("insert into Wygl_Equip_MaintainPlanItem (MaintainPlanID,ClassSchduleItemID) values (@P,@S)", "@P", plan, "@S", schedule);
            // Keeps the completor and time on the plan item. The listing then joins the schedule
            // item's name.
            Assert.Equal(100, m.SaveItem(item.ToString(), "tester", "2026-06-01 10:00"));
            DataRow planItem = (DataRow)Assert.Single(m.GetByClassScheduleID(plan.ToString()).Rows);
            Assert.Equal("CT-43润滑", planItem["ItemName"]);
            Assert.Equal("tester", planItem["ProjectCompletor"]);

            // The record copied to another plan of the batch, with its man-hours.
            long other = Insert("insert into Wygl_Equip_MaintainPlan (EquipID,EquipStatus,FinishStatus,Status) values (1,0,0,0)");
            // One man-hour row of the source record. The batch copy should repeat it on the copy
            // without duplicating it on the source.
            Exec("insert into Wygl_Equip_MaintainManHour (MaintainID,MaintianManID,MaintianManName,ManHour,ReMark,[Type]) values (@M,1,'tester','2','','2')", "@M", id);
            // Copies the record of batch "B43-" + plan to the other plan, with its content and
            // man-hours.
            Assert.True(m.BacthAdd("B43-" + plan, id, other.ToString()) > 0);
            long copy = PublicFuction.CNullToInt64(Rows("select ID from Wygl_Equip_Maintenance where PlanID=" + other).Rows[0][0]);
            Assert.Equal("更换轴承", Rows("select MaintainContent from Wygl_Equip_Maintenance where ID=" + copy).Rows[0][0]);
            Assert.Single(Rows("select ID from Wygl_Equip_MaintainManHour where MaintainID=" + copy).Rows);
            // The record copied from, which carries the batch number too, keeps its own man-hours once.
            Assert.Single(Rows("select ID from Wygl_Equip_MaintainManHour where MaintainID=" + id).Rows);
        }

        // A standard set for a building's rooms gives each room its house standard with the price; set again with another standard
        // of the same item it replaces it (and is what the room's list shows); the standards are deleted by ID and by building.
        [Fact]
        public void HouseStandardsAreSetForABuildingsRooms()
        {
            var s = Seed("CT-32");
            // IsBigOwner 0 on the item. The building's rooms below are then expected to get the
            // standard.
            Exec("update Wygl_Charge_ChargeItem set IsBigOwner=0 where ID=" + s.Item);
            // A room under the seeded house, linked both by ParentID and by AncestorID "|house|".
            long room = Insert("insert into CRM_HouseInfo (HouseName,ParentID,AncestorID,IsDelete) values ('CT-32室',@P,@A,0)", "@P", s.House, "@A", "|" + s.House + "|");
            Exec("insert into CRM_RoomInfo (HouseID,RoomStatus,IsDelete) values (@H,'000000',0)", "@H", room);
            long std2 = Insert("insert into Wygl_Charge_ChargeStandard (ChargeItemID,ChargeName,Price) values (@I,'CT-32B',3)", "@I", s.Item);
            var ch = new ChargeHouse();
            // The spec is '︱'-separated: item, standard, begin date, a flag, two empty fields and
            // the price. The building's ID selects its rooms.
            Assert.Equal("0|1", ch.add(s.Item + "︱" + s.Standard + "︱2026-01-01︱0︱︱︱2.5", (int)s.House));
            DataRow set = Rows("select ID,ChargeID,Price from Wygl_Charge_HouseChargeStandard where HouseID=" + room).Rows[0];
            Assert.Equal(s.Standard, PublicFuction.CNullToInt64(set["ChargeID"]));
            Assert.Equal(2.5m, PublicFuction.CNullToDec(set["Price"]));
            // A meter of another house, whose standard is not set here, keeps its own charge.
            long otherMeter = Insert("insert into Wygl_Charge_HouseMeter (MeterID,ChargeID) values ('CT-32-M',111)");
            Exec("insert into Wygl_Charge_HouseChargeStandard (HouseID,ChargeID,MeterID) values (0,222,@M)", "@M", otherMeter);
            // A second standard of the same item. It changes the room's existing row rather than
            // adding one: the result is "1|0" where the first call gave "0|1".
            Assert.Equal("1|0", ch.add(s.Item + "︱" + std2 + "︱2026-02-01︱0︱︱︱3", (int)s.House));
            Assert.Equal("111", Rows("select ChargeID from Wygl_Charge_HouseMeter where ID=" + otherMeter).Rows[0][0].ToString());
            DataRow found = (DataRow)Assert.Single(ch.findChargeHouse("", (int)room).Rows);
            Assert.Equal("CT-32B", found["ChargeName"]);
            // The row the room lists is the same one set first, now holding the second standard.
            Assert.Equal(set["ID"].ToString(), found["CID"].ToString());
            Assert.Equal(std2, PublicFuction.CNullToInt64(Rows("select ChargeID from Wygl_Charge_HouseChargeStandard where ID=" + set["ID"]).Rows[0][0]));
            // The room has no owner or tenant: its standard is edited all the same.
            long std3 = Insert("insert into Wygl_Charge_ChargeStandard (ChargeItemID,ChargeName,Price) values (@I,'CT-32C',2.2)", "@I", s.Item);
            // Edit by setting ID. The room has no customer, yet the standard, price and begin date
            // are all rewritten.
            Assert.Equal("1_", ch.edit(s.Item + "︱" + std3 + "︱2026-03-01︱0︱︱︱2.2", set["ID"].ToString()));
            DataRow edited = Rows("select ChargeID,Price,BeginDate from Wygl_Charge_HouseChargeStandard where ID=" + set["ID"]).Rows[0];
            Assert.Equal(std3, PublicFuction.CNullToInt64(edited["ChargeID"]));
            Assert.Equal(2.2m, PublicFuction.CNullToDec(edited["Price"]));
            Assert.Equal(new DateTime(2026, 3, 1), Convert.ToDateTime(edited["BeginDate"]));
            // Only the price changes: the setting itself is no other setting holding that standard.
            Assert.Equal("1_", ch.edit(s.Item + "︱" + std3 + "︱2026-03-01︱0︱︱︱2.4", set["ID"].ToString()));
            Assert.Equal(2.4m, PublicFuction.CNullToDec(Rows("select Price from Wygl_Charge_HouseChargeStandard where ID=" + set["ID"]).Rows[0][0]));
            // Two rooms edited at once with the customer left empty: each keeps its own customer.
            long setA = Insert("insert into Wygl_Charge_HouseChargeStandard (HouseID,ChargeID) values (@H,@C)", "@H", Insert("insert into CRM_HouseInfo (HouseName,IsDelete) values ('CT-32甲',0)"), "@C", s.Standard);
            long setB = Insert("insert into Wygl_Charge_HouseChargeStandard (HouseID,ChargeID) values (@H,@C)", "@H", Insert("insert into CRM_HouseInfo (HouseName,IsDelete) values ('CT-32乙',0)"), "@C", s.Standard);
            Exec("insert into Wygl_Charge_HouseChargeStandardCustomer (HouseChargeID,CustomerID,Rate,PaidCustomerType) values (@S,3201,1,3)", "@S", setA);
            Exec("insert into Wygl_Charge_HouseChargeStandardCustomer (HouseChargeID,CustomerID,Rate,PaidCustomerType) values (@S,3202,1,3)", "@S", setB);
            // Two setting IDs, comma-separated, with flag 2 and no customer. Each row keeps its
            // own customer, 3202 staying on setB.
            Assert.Equal("2_", ch.edit(s.Item + "︱" + std3 + "︱2026-03-01︱2︱︱︱2.2", setA + "," + setB));
            Assert.Equal("3202", Rows("select CustomerID from Wygl_Charge_HouseChargeStandardCustomer where HouseChargeID=" + setB).Rows[0][0].ToString());

            // Deletes by setting ID and returns 1. The room has no standard left.
            Assert.Equal(1, ch.delAll(set["ID"].ToString()));
            Assert.Empty(Rows("select ID from Wygl_Charge_HouseChargeStandard where HouseID=" + room).Rows);
            ch.add(s.Item + "︱" + s.Standard + "︱2026-01-01︱0︱︱︱2.5", (int)s.House);
            // Sets the standard again, then deletes by building. The room's row is removed as
            // well.
            Assert.Equal(1, ch.delAll("", (int)s.House));
            Assert.Empty(Rows("select ID from Wygl_Charge_HouseChargeStandard where HouseID=" + room).Rows);
        }

        // A bought batch of receipts is split into books of the given size, numbered on from the first; an overlapping range is
        // then found.
        [Fact]
        public void ReceiptBatchIsSplitIntoBooks()
        {
            var bb = new BillBuy();
            // A random six-hex code makes this batch's books the only ones with that code.
            string code = "CT-33-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // Two books of 25 from numbers 0001 to 0050, bought by user 1. The third argument is
            // stored as BranCompanyID.
            bb.InsertNewData("CT-33批次" + code + "§2026-01-05§§税务局§1§本" + DateTime.Today.Year + "001§2§25§50§" + code + "§0001§0050§0", "1", "3");
            DataTable books = Rows("select FromNum,ToNum from Bill_BillInfoDetail where BillCode='" + code + "' order by FromNum");
            // Ordered by FromNum: 0001–0025, then 0026–0050, each starting right after the
            // previous book's last number.
            Assert.Equal(new[] { "0001-0025", "0026-0050" }, books.Rows.Cast<DataRow>().Select(r => r["FromNum"] + "-" + r["ToNum"]).ToArray());
            Assert.Equal("3", Rows("select BranCompanyID from Bill_BillInfo where BillCode='" + code + "'").Rows[0][0].ToString());
            // 0040–0060 overlaps the second book, so the result is "1". 0051–0060 starts past
            // 0050, so it is "0".
            Assert.Equal("1", bb.ExistsRepeatBillNew("1", "0040", "0060", code));
            Assert.Equal("0", bb.ExistsRepeatBillNew("1", "0051", "0060", code));
        }

        // Confirming receipts marks them and the business rows they were given for as checked; undoing clears both.
        [Fact]
        public void ReceiptConfirmationReachesItsPayments()
        {
            var s = Seed("CT-34B");
            long payment;
            long used = Receipt(s, Charge(s, 100m, "2026-05-01"), "CT-R34B-" + s.House, out payment);
            var bu = new BillUse();
            // Confirming the receipt marks both the receipt and its linked payment as checked.
            // Undoing clears both.
            bu.BatchCheck("1", used.ToString());
            Assert.Equal("1", Rows("select IsCheck from Bill_BillUsed where ID=" + used).Rows[0][0].ToString());
            Assert.Equal("1", Rows("select IsCheck from Wygl_Charge_ChargePayment where ID=" + payment).Rows[0][0].ToString());
            bu.BatchUnCheck("1", used.ToString());
            Assert.Equal("0", Rows("select IsCheck from Bill_BillUsed where ID=" + used).Rows[0][0].ToString());
            Assert.Equal("0", Rows("select IsCheck from Wygl_Charge_ChargePayment where ID=" + payment).Rows[0][0].ToString());
        }

        // A receipt issued today for an earlier payment is listed in the day's receipts with its pay type and amount, marked late;
        // it is found among an owner's receipts, and its amounts by pay type are summed.
        [Fact]
        public void ReceiptIsListedForTheDayAndByPayType()
        {
            var s = Seed("CT-37");
            // Pay type 97 is registered with a name. The receipt's amount is listed under that
            // name.
            Exec("delete from System_ParamValue where ParamTypeID='30350002' and ParamValue='97'");
            Exec("insert into System_ParamValue (ParamTypeID,ParamValueID,ParamValue,ParamValueName,OrderID) values ('30350002','97','97','CT-37卡',1)");
            Exec("insert into Wygl_Tenement_Sales (CustomerID,HouseID,TenementStatus) values (@C,@H,'1')", "@C", s.Customer, "@H", s.House);
            // A book that covers the receipt. The update below links the receipt to it.
            long book = Insert("insert into Bill_BillInfoDetail (BillType,FromNum,ToNum,BillCode) values ('1','0001','0050','')");
            long payment;
            string number = "CT-R37-" + s.House;
            long used = Receipt(s, Charge(s, 100m, "2026-05-01"), number, out payment);
            Exec("update Wygl_Charge_ChargePayment set SquareTypeID='97' where ID=" + payment);
            // UsedDate is today while the payment notice carries a fixed earlier time. That gap is
            // what IsLate 1 is expected to mark.
            Exec("update Bill_BillUsed set UsedDate=GETDATE(),BillDetailID=@B where ID=@U", "@B", book, "@U", used);
            var bu = new BillUse();
            var day = bu.GetBillUsedRecord("", s.House.ToString()).Single(r => r.BillNum == number);
            Assert.Equal("CT-37卡", day.SquareTypeName);
            Assert.Equal(100m, day.BillFund);
            Assert.Equal(1, day.IsLate);
            // "name:amount" per pay type. ".00" is removed before comparing, so either "100" or
            // "100.00" passes.
            Assert.Equal("CT-37卡:100", bu.GetSquareTypeList(used, 0).Replace(".00", ""));
            // The condition is a SQL fragment on alias a. The owner comes from the sale row added
            // above.
            DataRow owner = (DataRow)Assert.Single(bu.BillUsedQuery(" and a.BillNum='" + number + "'", 0).Rows);
            Assert.Equal("CT-37客户", owner["CustomerName"]);
            Assert.Equal("CT-37", owner["HouseName"]);
        }

        // A house's deposit entries are listed (one page, and all) and summed by pay type for its precinct, all its prepayment entries
        // are listed too; a customer's houses through the operator's managed houses.
        [Fact]
        public void DepositAndPrePaymentHistoriesOfAHouse()
        {
            var s = Seed("CT-40");
            // The house and the operator row share AncestorID '|'. Operator "1" (the signed-in
            // user) manages the house through it.
            Exec("update CRM_HouseInfo set AncestorID='|' where ID=" + s.House);
            Exec("insert into CRM_OperatorHouse (OperatorCode,HouseID,AncestorID) values ('1',@H,'|')", "@H", s.House);
            Exec("insert into Wygl_Tenement_Sales (CustomerID,HouseID,TenementStatus) values (@C,@H,'1')", "@C", s.Customer, "@H", s.House);
            long main = Insert("insert into Wygl_Charge_ChargeDeposit (CustomerID,ChargeID,ChargeType,Balance,HouseID) values (@C,1,0,100,@H)", "@C", s.Customer, "@H", s.House);
            Exec("insert into Wygl_Charge_ChargeDepositDetail (MainID,CustomerID,HouseID,ChargeID,SubjectCode,OccurBalance,OperatorDate,IsEnterAccount,IsCanceled,ChargeType) values (@M,@C,@H,'1','302001',100,'2026-06-05',1,0,0)", "@M", main, "@C", s.Customer, "@H", s.House);
            Exec("insert into Wygl_Charge_PrePaymentDetail (CustomerID,HouseID,ChargeItemID,OccurBalance,OperatorDate,IsEnterAccount,IsCanceled) values (@C,@H,0,10,'2026-06-05',1,0)", "@C", s.Customer, "@H", s.House);
            int total;
            // One page of up to 20, filtered to the house. The single 100 entry is expected.
            DataRow deposit = (DataRow)Assert.Single(new DepositOccurDetailMultipleNew("ct40d", "1").BindDataNew(true, 1, 20, "HouseID=" + s.House, out total).Rows);
            Assert.Equal(100m, PublicFuction.CNullToDec(deposit["OccurBalance"]));
            Assert.Equal(100m, PublicFuction.CNullToDec(((DataRow)Assert.Single(new DepositOccurDetailMultipleNew("ct40a", "1").BindAllDataNew("HouseID=" + s.House).Rows))["OccurBalance"]));
            // Paged one row a page on one list: the count is of all matches, a new condition replaces the last, page 2 is the other row.
            long later = Insert("insert into Wygl_Charge_ChargeDepositDetail (MainID,CustomerID,HouseID,ChargeID,SubjectCode,OccurBalance,OperatorDate,IsEnterAccount,IsCanceled,ChargeType) values (@M,@C,@H,'1','302001',5,'2026-06-10',1,0,0)", "@M", main, "@C", s.Customer, "@H", s.House);
            var paged = new DepositOccurDetailMultipleNew("ct40g", "1");
            // A BeginDate after the 5th leaves only the later entry.
            Assert.Equal(later.ToString(), ((DataRow)Assert.Single(paged.BindDataNew(true, 1, 20, "HouseID=" + s.House + "&BeginDate=2026-06-06", out total).Rows))["ID"].ToString());
            // On the same list with a page size of 1, total counts all matches (2) rather than the
            // one row on the page.
            string first = ((DataRow)Assert.Single(paged.BindDataNew(true, 1, 1, "HouseID=" + s.House + "&BeginDate=2026-06-01", out total).Rows))["ID"].ToString();
            Assert.Equal(2, total);
            // An empty condition keeps the last one. Page 2 holds the other entry.
            Assert.NotEqual(first, ((DataRow)Assert.Single(paged.BindDataNew(false, 2, 1, "", out total).Rows))["ID"].ToString());
            Assert.Equal(2, total);
            // The later entry is cancelled first, so only the 100 entry counts in the pay-type
            // sum.
            Exec("update Wygl_Charge_ChargeDepositDetail set IsCanceled=1 where ID=" + later);
            Exec("update CRM_HouseInfo set ResKind=1 where ID=" + s.House);
            Exec("update Wygl_Charge_ChargeDepositDetail set PrecinctID=@H,SquareTypeID='8' where MainID=@M", "@H", s.House, "@M", main);
            Exec("delete from System_ParamValue where ParamTypeID='30350002' and ParamValue='8'");
            // Pay type 8 gets a name. The sum is formatted as "name:100.00".
            Exec("insert into System_ParamValue (ParamTypeID,ParamValueID,ParamValue,ParamValueName,OrderID) values ('30350002','8','8','微信',8)");
            DataRow square = Assert.Single(new DepositOccurDetailMultipleNew("ct40s", "1").GetSquareBalanceList("HouseID=" + s.House).Rows.Cast<DataRow>(), r => r["HouseName"].ToString() == "CT-40");
            Assert.Equal("微信:100.00", square["SquareBalance"].ToString());
            // All prepayment entries of the house. The one entry of 10 is expected.
            DataRow pre = (DataRow)Assert.Single(new PrePaymentOccurDetailMultipleNew("ct40p", "1").BindAllDataNew("HouseID=" + s.House).Rows);
            Assert.Equal(10m, PublicFuction.CNullToDec(pre["OccurBalance"]));
            // Found through the sale row. The house is labelled as belonging to the current owner.
            DataRow house = (DataRow)Assert.Single(new ChargePrePaymentSingle().GetHouseByCustomer(s.Customer.ToString(), "1").Rows);
            Assert.Equal("CT-40", house["HouseName"]);
            Assert.Equal("当前业主", house["IsHistoryName"]);
        }

        // At a move-in inside a receivable's period, the mover keeps the days from the move-in date and the previous occupant
        // gets the days before as a new receivable; the backup names the move-in.
        [Fact]
        public void MoveInInsideAPeriodSplitsTheCharge()
        {
            var s = Seed("CT-26M");
            long previous = NewCustomer("CT-26M前");
            long detail = Charge(s, 300m, "2026-06-01");
            // A move-in record for the house. The backup is expected to carry its ID as
            // TenementSalesID.
            long moveIn = Insert("insert into Wygl_Tenement_MoveInMaster (HouseID,CustomerID,MoveInFlag) values (@H,@C,0)", "@H", s.House, "@C", s.Customer);
            // The mover is the seeded customer. The spec holds the date and one "0&0" entry with
            // no receivable ID.
            Assert.True(new CustomerChargeTransfer().DoCustomerChargeTransferForMoveIn(s.House.ToString(), previous.ToString(), s.Customer.ToString(), "2026-06-11#0&0", 0));
            DataRow kept = Detail(detail);
            // The mover keeps days 11 to 30: 300 × 20 / 30 = 200, from the 11th.
            Assert.Equal(200m, PublicFuction.CNullToDec(kept["ChargeSum"]));
            Assert.Equal(new DateTime(2026, 6, 11), Convert.ToDateTime(kept["CalcStartDate"]));
            DataRow before = Rows("select ChargeSum,CalcStartDate,CalcEndDate from Wygl_Charge_CustomerChargeDetail where CustomerID=" + previous).Rows[0];
            // The previous occupant gets days 1 to 10, 100 ending on the 10th, as a new
            // receivable.
            Assert.Equal(100m, PublicFuction.CNullToDec(before["ChargeSum"]));
            Assert.Equal(new DateTime(2026, 6, 10), Convert.ToDateTime(before["CalcEndDate"]));
            Assert.Equal(moveIn.ToString(), Rows("select TenementSalesID from Wygl_Charge_CustomerChargeDetail_Backup where OldCustomerChargeDetailID=" + detail).Rows[0][0].ToString());
        }

        /// <summary>The estate of the seeded house (its own precinct) gets a seller (tax setting) and its item a tax code; provider 13 issues.</summary>
        static void Seller(Seeded s)
        {
            // Department IDs are built from the house ID ("D" and "T" prefixes), so each seeded
            // house gets its own department and tax setting.
            Exec("update CRM_HouseInfo set DepartmentID=@D where ID=@H", "@D", "D" + s.House, "@H", s.House);
            Exec("insert into System_Department (DepartmentID,DepartmentName,ID) values (@T,'CT-销方',@D)", "@T", "T" + s.House, "@D", "D" + s.House);
            Exec("insert into Wygl_System_TaxSetting (DepartmentID,CompanyName,TaxNo,AppID,AppKey) values (@T,'CT-销方','91440300MA5SELLER1','app-0001app-0001','abcdefghijklmnop')", "@T", "T" + s.House);
            // The item gets the tax code, name and unit that the invoice lines are expected to
            // carry.
            Exec("update Wygl_Charge_ChargeItem set GoodsTaxNo='3040502020200000000',GoodsTaxName='物业管理服务',PriceUnit='月' where ID=" + s.Item);
            // Setting 3035200605/8 set to "13" selects the provider that issues the invoices.
            Param("3035200605", "8", "13");
        }

        // The payment of an order of an estate that invoices on payment (CRM_HouseInfo.IsInputBill) issues the order's e-invoice
        // at once; the payment carries its number.
        [Fact]
        public void OrderPaymentIsInvoicedAtOnceWhereTheEstateAsks()
        {
            var s = Seed("CT-3I");
            Seller(s);
            // IsInputBill 1 makes the estate invoice as soon as the payment arrives.
            Exec("update CRM_HouseInfo set IsInputBill=1 where ID=" + s.House);
            long a = Charge(s, 106m, "2026-05-01");
            var dao = new ChargeDao();
            string order = "CT-O3I-" + a;
            dao.AddOrder("acc", order, "CT-3I", "0-" + a + "-0", "物业费", "CT-3I", 106m, 1, 0);
            string bank;
            // Paid by order number with the estate named. The payment row is expected to carry the
            // invoice number at once.
            Assert.Equal("1000", dao.AlipayCharge(order, 0, "", "", 106m, "CT-T3I", "2026-06-15 10:00:00", "TRADE_SUCCESS", 0m, "8", 0, "CT-3I", "", "", "", "", 1, 0, 0, "", 0m, 0m, 0, "", "", "", out bank));
            string number = Rows("select BillNo from Wygl_Charge_ChargePayment where OrderNo='" + order + "'").Rows[0][0].ToString();
            Assert.NotEqual("", number);
            // The invoice title is the seeded customer's name.
            Assert.Equal("CT-3I客户", Rows("select BillTitle from Bill_BillUsed where BillNum='" + number + "'").Rows[0][0]);
        }

        // An e-invoice for a paid order is issued for its payments under the order's number (provider of setting 3035200605/8, here
        // 13, the estate's seller): the payment carries the invoice number; asking again is refused. Invalidating it red-flushes
        // the payment.
        [Fact]
        public void PaidOrderIsInvoiced()
        {
            var s = Seed("CT-12");
            Seller(s);
            long a = Charge(s, 106m, "2026-05-01");
            var dao = new ChargeDao();
            string order = "CT-O12-" + a;
            dao.AddOrder("acc", order, "", "0-" + a + "-0", "物业费", "CT-12", 106m, 1, 0);
            string bank;
            Pay(dao, order, "", "", 106m, "CT-T12", out bank);
            int code;
            // Issues the invoice for the order under the order's number. The buyer is the seeded
            // customer.
            dao.AppPrintBillNo(order, "", "", "CT-12客户", "", "", "", "开票人", "复核人", "", "", out code);
            string number = Rows("select BillNo from Wygl_Charge_ChargePayment where OrderNo='" + order + "'").Rows[0][0].ToString();
            // The platform is searched by the order number as serial. Its invoice number should be
            // the one on the payment.
            TaxPlatform.IssuedInvoice inv = TaxPlatform.Platform.FindBySerial(order);
            Assert.Equal(inv.InvoiceNo, number);
            Assert.Equal("CT-12客户", inv.BuyerName);
            // A second issue for the same order is refused with the already-invoiced message.
            Assert.Equal("该订单已开票，请勿重复开票", Assert.ThrowsAny<Exception>(() => dao.AppPrintBillNo(order, "", "", "CT-12客户", "", "", "", "", "", "", "", out code)).Message);

            // Invalidating the invoice (provider 8) reverses it at the platform and red-flushes its payment (a 300125 row, the
            // payment cancelled).
            string type = Rows("select BillType from Bill_BillUsed where BillNum='" + inv.InvoiceNo + "' and BillCode='" + inv.InvoiceCode + "'").Rows[0][0].ToString();
            // Switches the provider to 8 before invalidating.
            Param("3035200605", "8", "8");
            // An empty string is success. The invoice is reversed at the platform, and its payment
            // is cancelled with a −106 row.
            Assert.Equal("", dao.PaymentCorrectDZ(inv.InvoiceNo, inv.InvoiceCode, type, 0));
            long payment = PublicFuction.CNullToInt64(Rows("select ID from Wygl_Charge_ChargePayment where OrderNo='" + order + "' and SubjectCode='300100'").Rows[0][0]);
            Assert.Equal("1", Rows("select IsCanceled from Wygl_Charge_ChargePayment where ID=" + payment).Rows[0][0].ToString());
            Assert.Equal(-106m, PublicFuction.CNullToDec(Rows("select ChargePaid from Wygl_Charge_ChargePayment where RefPaymentID=" + payment).Rows[0][0]));
            Assert.True(TaxPlatform.Platform.FindBySerial(order).Reversed);
        }

        // An order that carries a temporary charge (a contract with a standard and no receivable yet) gets the receivable written and
        // linked when its payment arrives, and the payment settles it.
        [Fact]
        public void OrderWithATemporaryChargeIsSettled()
        {
            var s = Seed("CT-3T");
            string order = "CT-O3T-" + s.House;
            // An order row with status 0, written directly with no receivable behind it.
            long orderId = Insert("insert into Wygl_Charge_Orders (OrderNo,OrderAmount,OrderStatus,OrderType,OrderTime) values (@O,40,0,1,GETDATE())", "@O", order);
            // The contract holds the house, customer, standard, amount of 40 and period. No
            // receivable exists yet.
            long alipay = Insert("insert into Wygl_Charge_Alipay (OrderID,PayType,HouseID,CustomerID,ChargeID,Balance,CalcStartDate,CalcEndDate,IsSplit,Remark,UserID,PayStatus) values (@O,1,@H,@C,@S,40,'2026-06-01','2026-06-30',0,'临时',1,0)",
                "@O", orderId, "@H", s.House, "@C", s.Customer, "@S", s.Standard);
            // ChargeDetailID 0 until the payment writes the receivable. The next query reads the
            // new ID from this row.
            Exec("insert into Wygl_Charge_AlipayRelation (AlipayID,PrecinctID,ChargeDetailID) values (@A,@H,0)", "@A", alipay, "@H", s.House);
            string bank;
            // Paying the order writes the receivable from the contract, settles it and marks the
            // order paid.
            Assert.Equal("1000", Pay(new ChargeDao(), order, "", "", 40m, "CT-T3T", out bank));
            long detail = PublicFuction.CNullToInt64(Rows("select ChargeDetailID from Wygl_Charge_AlipayRelation where AlipayID=" + alipay).Rows[0][0]);
            Assert.Equal(s.Standard, PublicFuction.CNullToInt64(Rows("select ChargeID from Wygl_Charge_CustomerChargeDetail where ID=" + detail).Rows[0][0]));
            Assert.Equal("1", Detail(detail)["IsPaid"].ToString());
            Assert.Equal("1", Rows("select OrderStatus from Wygl_Charge_Orders where ID=" + orderId).Rows[0][0].ToString());
        }

        // The check-file job resumes from the stored last check date.
        [Fact]
        public void LastCheckFileDateIsTheStoredOne()
        {
            // Clears the table, so the single row inserted is the one returned.
            Exec("delete from Wygl_Charge_AlipayCheck");
            Exec("insert into Wygl_Charge_AlipayCheck (LastCheckFileDate) values ('2026-03-04')");
            Assert.Equal(new DateTime(2026, 3, 4), new ChargeDao().GetLastCheckFileDate().Date);
        }

        // A customer's prepayment balances, one row per item ordered by item, with the item's name.
        [Fact]
        public void PrePaymentBalancesOfACustomer()
        {
            long item = Insert("insert into Wygl_Charge_ChargeItem (ChargeItemName,ChargeItemTypeID) values ('CT-水费','1')");
            // Customer 7901 has 30 on the new item and 12 on item 0. The 99 belongs to 7902 and
            // must be left out.
            Exec("insert into Wygl_Charge_PrePayment (CustomerID,ChargeItemID,Balance) values (7901,@I,30)", "@I", item);
            Exec("insert into Wygl_Charge_PrePayment (CustomerID,ChargeItemID,Balance) values (7901,0,12)");
            Exec("insert into Wygl_Charge_PrePayment (CustomerID,ChargeItemID,Balance) values (7902,@I,99)", "@I", item);
            DataTable dt = new ChargePrePaymentSingle("7901").GetCollectivityBalance();
            // Item 0 comes before the new item, so the rows are ordered by item ID.
            Assert.Equal(new[] { 0L, item }, dt.Rows.Cast<DataRow>().Select(r => PublicFuction.CNullToInt64(r["ChargeItemID"])).ToArray());
            Assert.Equal("CT-水费", dt.Rows[1]["ChargeItemName"]);
            Assert.Equal(30m, PublicFuction.CNullToDec(dt.Rows[1]["Balance"]));
        }

        // A customer's prepayment balance of a house and item counts only houses the operator manages (here through the house's path)
        // and only ordinary balances, not the developer's.
        [Fact]
        public void OperatorPrePaymentBalanceCountsManagedHousesOnly()
        {
            long house = Insert("insert into CRM_HouseInfo (HouseName,AncestorID) values ('CT-41','|')");
            long other = Insert("insert into CRM_HouseInfo (HouseName,AncestorID) values ('CT-41B','|')");
            // Operator "ct41" manages only the first house, through the shared '|' path.
            Exec("insert into CRM_OperatorHouse (OperatorCode,HouseID,AncestorID) values ('ct41',@H,'|')", "@H", house);
            const string pre = "insert into Wygl_Charge_PrePayment (CustomerID,HouseID,ChargeItemID,Balance,IsDevelopers) values (7941,@H,1,@B,@D)";
            Exec(pre, "@H", house, "@B", 30, "@D", 0);
            // A developer balance (IsDevelopers 1) of 12 on the managed house. It is left out of
            // the 30.
            Exec(pre, "@H", house, "@B", 12, "@D", 1);
            Exec(pre, "@H", other, "@B", 99, "@D", 0);
            var balance = new PrePaymentForPayment("7941", "ct41");
            Assert.Equal(30m, balance.GetBalance(house.ToString(), "1"));
            // A house the operator does not manage gives 0 even though a balance of 99 exists
            // there.
            Assert.Equal(0m, balance.GetBalance(other.ToString(), "1"));
        }

        // One page of the prepayment history under a building (its rooms through ParentID) in a date range, without offline or
        // cancelled entries.
        [Fact]
        public void PrePaymentHistoryListsABuildingsEntriesInTheRange()
        {
            long building = Insert("insert into CRM_HouseInfo (HouseName) values ('CT-40栋')");
            long room = Insert("insert into CRM_HouseInfo (HouseName,ParentID) values ('CT-40室',@P)", "@P", building);
            // Four entries on a room of the building: one in range, one outside it, one with
            // IsEnterAccount 2 (offline) and one cancelled.
            const string detail = "insert into Wygl_Charge_PrePaymentDetail (CustomerID,HouseID,ChargeItemID,OccurBalance,OperatorDate,IsEnterAccount,IsCanceled) values (7940,@H,0,@B,@D,@E,@C)";
            Exec(detail, "@H", room, "@B", 50, "@D", "2026-06-05 10:00:00", "@E", 0, "@C", 0);
            Exec(detail, "@H", room, "@B", 60, "@D", "2026-07-05 10:00:00", "@E", 0, "@C", 0);
            Exec(detail, "@H", room, "@B", 70, "@D", "2026-06-06 10:00:00", "@E", 2, "@C", 0);
            Exec(detail, "@H", room, "@B", 80, "@D", "2026-06-07 10:00:00", "@E", 0, "@C", 1);
            int total;
            // Filtered by the building's ID, which reaches the room through ParentID. Only the 50
            // entry is in June, entered normally and not cancelled, so total is 1.
            DataTable dt = new PrePaymentOccurDetailMultipleNew("ct40", "1").BindDataNew(true, 1, 20, "HouseID=" + building + "&BeginDate=2026-06-01&EndDate=2026-06-30", out total);
            Assert.Equal(1, total);
            DataRow row = (DataRow)Assert.Single(dt.Rows);
            Assert.Equal(50m, PublicFuction.CNullToDec(row["OccurBalance"]));
            Assert.Equal(new DateTime(2026, 6, 5, 10, 0, 0), Convert.ToDateTime(row["OperatorDate"]));
            // Item 0 is shown under the general prepayment name.
            Assert.Equal("综合预收款", row["ChargeItemName"]);
        }

        // With partitioning, a reading whose main-data code has no partition stops the check with its message.
        [Fact]
        public void MeterCheckStopsOnAnUnknownMainDataCode()
        {
            DataTable items = new DataTable();
            items.Columns.Add("MainDataCode");
            items.Columns.Add("MeterDegreeID");
            items.Rows.Add("CT-NO-CODE", "1");
            string error;
            // Partitions on (1) and an unknown main-data code. The error message is set and the
            // table comes back empty.
            DataTable dt = new ChargeDao().CheckMeterCharge(items, 1, out error);
            Assert.Equal("未找到主数据编号所在数据库！", error);
            Assert.Empty(dt.Rows);
        }

        // An e-invoice for an order that the order search does not find and whose contract has no payments is refused.
        [Fact]
        public void InvoiceForAnOrderWithoutPaymentsIsRefused()
        {
            int code;
            // No order row and no payments on the contract. The issue is refused with the
            // not-linked message.
            Exception e = Assert.ThrowsAny<Exception>(() => new ChargeDao().AppPrintBillNo("CT-NO", "", "CT-NOC", "T", "", "", "", "", "", "", "", out code));
            Assert.Equal("该订单在系统中未关联明细缴款数据", e.Message);
        }

        // Invalidating an e-invoice reverses it at the provider (setting 3035200605/8, here 8) under the bill's own title.
        [Fact]
        public void InvoiceIsInvalidatedByAReversalUnderTheBillsTitle()
        {
            Param("3035200605", "8", "8");
            // A blue invoice issued directly at the platform with a random serial, for 100.
            TaxPlatform.IssuedInvoice blue = TaxPlatform.Platform.Issue(Guid.NewGuid().ToString("N"), "", "CT-周一", null, null, 100m);
            // The bill row that the invalidation reads, titled as on the invoice.
            Exec("insert into Bill_BillUsed (BillNum,BillCode,BillType,BillTitle) values (@N,@C,'DZ','CT-周一')", "@N", blue.InvoiceNo, "@C", blue.InvoiceCode);
            // An empty string is success. The invoice is then marked reversed at the platform.
            Assert.Equal("", new ChargeDao().PaymentCorrectDZ(blue.InvoiceNo, blue.InvoiceCode, "DZ", 0));
            Assert.True(blue.Reversed);
        }

        // The payment API's helpers: the company, a fresh hex serial, the precinct of the first charge detail or payment of a list,
        // the invoicing switch; a message push whose procedure fails does not stop the caller.
        [Fact]
        public void PaymentApiHelpers()
        {
            var dao = new ChargeDao();
            // Clears the company table, so the read below sees only company 172. The finally block
            // clears it again.
            Exec("delete from System_Company");
            Exec("insert into System_Company (CompanyID,CompanyName) values (172,'物业')");
            try { Assert.Equal(172, dao.CompanyID); }
            finally { Exec("delete from System_Company"); }
            string serial = dao.GuidTo16String();
            // One to sixteen lowercase hex digits. Two calls give different values.
            Assert.Matches("^[0-9a-f]{1,16}$", serial);
            Assert.NotEqual(serial, dao.GuidTo16String());
            long detail = Insert("insert into Wygl_Charge_CustomerChargeDetail (PrecinctID) values (151)");
            long payment = Insert("insert into Wygl_Charge_ChargePayment (PrecinctID) values (152)");
            // "0," followed by the detail ID gives 151, the PrecinctID of the listed detail. "0"
            // alone gives 0.
            Assert.Equal(151, dao.GetPrecinctID("0," + detail));
            // The same lookup through a payment ID gives that payment's precinct, 152.
            Assert.Equal(152, dao.GetPrecinctID2(payment.ToString()));
            Assert.Equal(0, dao.GetPrecinctID("0"));
            Assert.True(dao.IshavingDzBill(151));
            // Writes a mobile message for user 1. The test checks only that it arrived.
            dao.MsgInsert("缴费失败提醒", "CT-订单未入账", "2026-06-01", 1);
            Assert.Single(Rows("select ID from System_MobileMsg where UserID=1 and Content='CT-订单未入账'").Rows);
        }

        // A receipt given for an open and a closed payment counts as closed, so it is not voided.
        [Fact]
        public void ReceiptWithAClosedSecondPaymentIsNotVoided()
        {
            var bu = new BillUse();
            long used = Insert("insert into Bill_BillUsed (BillNum,BillType,IsUsed,IsDestroy) values ('CT-0003','1',1,0)");
            long line = Insert("insert into Bill_BillUsedDetail (BillUsedID,Content,BillFund) values (@U,'物业费',80)", "@U", used);
            // An open payment and a closed one are both linked to the same receipt line.
            long open = Insert("insert into Wygl_Charge_ChargePayment (IsClosing,IsDayClosing,IsCanceled,SubjectCode) values (0,0,0,'300101')");
            long closed = Insert("insert into Wygl_Charge_ChargePayment (IsClosing,IsDayClosing,IsCanceled,SubjectCode) values (1,1,0,'300101')");
            Exec("insert into Bill_BillDetailBusiness (BillDetailID,TableName,BusinessID) values (@D,'Wygl_Charge_ChargePayment',@P)", "@D", line, "@P", open);
            Exec("insert into Bill_BillDetailBusiness (BillDetailID,TableName,BusinessID) values (@D,'Wygl_Charge_ChargePayment',@P)", "@D", line, "@P", closed);
            // One closed payment is enough for the whole receipt to count as closed, and the void
            // is stopped with the fixed message.
            Assert.True(bu.IsBusinessClosed(used.ToString()));
            var ex = Assert.Throws<Exception>(() => bu.DoDestroy("", "", "", "", "", "1", used.ToString()));
            Assert.Equal("业务已结账！禁止票据操作！", ex.Message);
        }
    }
}
