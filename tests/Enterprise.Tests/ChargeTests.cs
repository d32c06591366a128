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

        static long Insert(string sql, params object[] nameValues)
        {
            ParameterList pl = new ParameterList();
            for (int i = 0; i < nameValues.Length; i += 2) pl.addParameter((string)nameValues[i], nameValues[i + 1]);
            DataTable dt = new DataTable();
            ReturnCode rc = DataSource.Query(sql + "; select SCOPE_IDENTITY()", pl, dt);
            Assert.True(rc.Code >= 0, rc.Summary);
            return Convert.ToInt64(dt.Rows[0][0]);
        }

        // CH-25: receivables of a house for a move-in: only the customer's unpaid, checked ordinary items.
        [Fact]
        public void MoveInChargesAreTheCustomersOpenOrdinaryItems()
        {
            long house = Insert("insert into CRM_HouseInfo (HouseName,ResID,OrderStr,OrderID) values ('A-101','A101','001',1)");
            long cust = Insert("insert into Wygl_Tenement_CustomerInfo (CustomerName,HouseID) values ('张三',@H)", "@H", house);
            long item = Insert("insert into Wygl_Charge_ChargeItem (ChargeItemName,ChargeItemTypeID) values ('物业费','1')");
            long other = Insert("insert into Wygl_Charge_ChargeItem (ChargeItemName,ChargeItemTypeID) values ('押金','3')");
            long std = Insert("insert into Wygl_Charge_ChargeStandard (ChargeItemID,ChargeName) values (@I,'物业费标准')", "@I", item);
            long std2 = Insert("insert into Wygl_Charge_ChargeStandard (ChargeItemID,ChargeName) values (@I,'押金标准')", "@I", other);
            const string detail = "insert into Wygl_Charge_CustomerChargeDetail (HouseID,CustomerID,ChargeID,IsPaid,IsCheck,CalcStartDate,ActualChargeSum) values (@H,@C,@S,@P,1,'2026-06-01',300)";
            long open = Insert(detail, "@H", house, "@C", cust, "@S", std, "@P", 0);
            Insert(detail, "@H", house, "@C", cust, "@S", std, "@P", 2);
            Insert(detail, "@H", house, "@C", cust + 1000, "@S", std, "@P", 0);
            Insert(detail, "@H", house, "@C", cust, "@S", std2, "@P", 0);

            DataTable dt = new CustomerChargeTransfer().QueryGeneralChargeForMoveIn(house.ToString(), cust.ToString(), "2026-06-11");
            Assert.Single(dt.Rows);
            Assert.Equal(open, Convert.ToInt64(dt.Rows[0]["ID"]));
            Assert.Equal("张三", dt.Rows[0]["CustomerName"]);
            Assert.Equal("物业费标准", dt.Rows[0]["ChargeName"]);
        }

        // CH-28: the old occupant's share is prorated by whole days before the transfer date, over the inclusive period.
        [Fact]
        public void OldCustomerShareIsProratedByDays()
        {
            Assert.Equal(100.0m, CustomerChargeTransfer.CalcOldCustomerCharge(300m, new DateTime(2026, 6, 1), new DateTime(2026, 6, 30), new DateTime(2026, 6, 11)));
            Assert.Equal(33.3m, CustomerChargeTransfer.CalcOldCustomerCharge(100m, new DateTime(2026, 6, 1), new DateTime(2026, 6, 30), new DateTime(2026, 6, 11)));
        }

        // CH-26: a change of owner before a receivable's period moves the whole receivable to the new owner and backs it up, linked to the
        // house's latest sale; a receivable in a discount flow stays with the old owner.
        [Fact]
        public void OwnerChangeMovesOpenChargesUnlessLocked()
        {
            long house = Insert("insert into CRM_HouseInfo (HouseName,OrderStr,OrderID) values ('B-201','002',1)");
            long item = Insert("insert into Wygl_Charge_ChargeItem (ChargeItemName,ChargeItemTypeID) values ('物业费','1')");
            long std = Insert("insert into Wygl_Charge_ChargeStandard (ChargeItemID,ChargeName) values (@I,'物业费标准')", "@I", item);
            long sale = Insert("insert into Wygl_Tenement_Sales (CustomerID,HouseID,TenementStatus) values (8602,@H,'1')", "@H", house);
            const string detail = "insert into Wygl_Charge_CustomerChargeDetail (HouseID,CustomerID,ChargeID,IsPaid,IsCheck,IsPush,CalcStartDate,CalcEndDate,ActualChargeSum) values (@H,8601,@S,0,1,0,'2026-07-01','2026-07-31',300)";
            long free = Insert(detail, "@H", house, "@S", std);
            long locked = Insert(detail, "@H", house, "@S", std);
            Exec("insert into Wygl_BPM_ShouldChargeDiscount (TaskID,Number,IsCanceled,IsSubmitCheck) values (8261,'JM-8261',0,1)");
            Exec("insert into Wygl_BPM_ShouldChargeDiscountInfoDetail (TaskID,ChargeDetailID) values (8261,@D)", "@D", locked);

            Assert.True(new CustomerChargeTransfer().DoCustomerChargeTransfer(house.ToString(), "8601", "8602", "2026-06-11#0&0&" + free + "#0&0&" + locked, 0));
            Assert.Equal("8602", Rows("select CustomerID from Wygl_Charge_CustomerChargeDetail where ID=" + free).Rows[0][0].ToString());
            Assert.Equal("8601", Rows("select CustomerID from Wygl_Charge_CustomerChargeDetail where ID=" + locked).Rows[0][0].ToString());
            DataRow backup = (DataRow)Assert.Single(Rows("select CustomerID,TenementSalesID from Wygl_Charge_CustomerChargeDetail_Backup where OldCustomerChargeDetailID in (" + free + "," + locked + ")").Rows);
            Assert.Equal(8601L, PublicFuction.CNullToInt64(backup["CustomerID"]));
            Assert.Equal(sale, PublicFuction.CNullToInt64(backup["TenementSalesID"]));
        }

        // CH-27: receivables in an open discount, change or delay flow (not a cancelled one) or in an unpaid bank collection are found by ID
        // list; the transfer check reports the first entry's discount flows.
        [Fact]
        public void LockedChargesAreFoundThroughTheirFlows()
        {
            Exec("insert into Wygl_BPM_ShouldChargeDiscount (TaskID,Number,IsCanceled,IsSubmitCheck) values (8271,'JM-1',0,1),(8272,'JM-2',1,1)");
            Exec("insert into Wygl_BPM_ShouldChargeDiscountInfoDetail (TaskID,ChargeDetailID) values (8271,9271),(8272,9272)");
            Exec("insert into Wygl_BPM_ShouldChargeModify (TaskID,Number,IsCanceled,IsSubmitCheck) values (8273,'XG-1',0,3)");
            Exec("insert into Wygl_BPM_ShouldChargeModifyInfoDetail (TaskID,ChargeDetailID) values (8273,9272)");
            Exec("insert into Wygl_BPM_ShouldChargeDelayDiscount (TaskID,Number,IsCanceled,IsSubmitCheck) values (8274,'YQ-1',0,1)");
            Exec("insert into Wygl_BPM_ShouldChargeDelayDiscountInfoDetail (TaskID,ChargeDetailID) values (8274,9273)");
            long bank = Insert("insert into Wygl_Charge_ChargeRemittingBank (IsPaid,RemittingRemark) values (0,'')");
            Exec("insert into Wygl_Charge_ChargeRemittingBankDetail (RemittingID,ChargeDetailID) values (@B,9274)", "@B", bank);
            var transfer = new CustomerChargeTransfer();
            Assert.Equal("[JM-1]", transfer.GetInDiscountBPM("9271,9272"));
            Assert.Equal("[XG-1]", transfer.GetInModifyBPM("9271,9272"));
            Assert.Equal("[YQ-1]", transfer.GetInDelayBPM("9273"));
            Assert.Equal("1", transfer.IsChargeInRemittingBank("9273,9274"));
            Assert.Equal("0", transfer.IsChargeInRemittingBank("9271"));
            Assert.Equal("[JM-1]", transfer.CheckCustomerChargeTransfer("2026-06-11#0&0&9272#0&0&9271#1#0"));
        }

        static string MeterXml(long house, string meterId, string orderId, string radioOrderID, long id = 0)
        {
            return "<Root><Item><ID>" + id + "</ID><MeterID>" + meterId + "</MeterID><MeterTypeID>7</MeterTypeID><HouseID>" + house + "</HouseID><ChargeID>0</ChargeID>"
                + "<InstallDate>2026-01-01</InstallDate><BaseDate></BaseDate><Specification>DN20</Specification><Position>厨房</Position><Dynameter>1</Dynameter>"
                + "<BaseDegree>0</BaseDegree><MaxDegree>99999</MaxDegree><MeterKindID>2</MeterKindID><IsUsing>1</IsUsing><Remark></Remark><OrderID>" + orderId + "</OrderID>"
                + "<MeterName>水表</MeterName><radioOrderID>" + radioOrderID + "</radioOrderID></Item></Root>";
        }

        // CH-29..31: meters of the charge module: add from XML, duplicate and order checks, primary meter links, delete.
        [Fact]
        public void ChargeMeterIsAddedCheckedAndDeleted()
        {
            Exec("delete from Wygl_Charge_HouseMeter where MeterTypeID=7");
            var meter = new WyglClass.Charge.HouseMeter();
            Assert.Equal(100, meter.add(MeterXml(11, "CT-W1", "1", "")));
            Assert.Equal(100, meter.add(MeterXml(11, "CT-W2", "2", "")));
            Assert.Equal(-11, meter.add(MeterXml(11, "", "3", "")));
            // "0" inserts at the position and moves the others down.
            Assert.Equal(100, meter.add(MeterXml(11, "CT-W3", "1", "0")));
            Assert.Equal("2", Rows("select OrderID from Wygl_Charge_HouseMeter where MeterID='CT-W1'").Rows[0][0].ToString());
            Assert.Equal("4", meter.GetMaxOrderIDByMeterType("7"));
            Assert.Equal("1", meter.TestIsExistsOrderID("7", "3"));
            Assert.Equal("0", meter.TestIsExistsOrderID("7", "9"));

            long w1 = Convert.ToInt64(Rows("select ID from Wygl_Charge_HouseMeter where MeterID='CT-W1'").Rows[0][0]);
            Assert.True(meter.testMeterID("CT-W1", ""));
            Assert.False(meter.testMeterID("CT-W1", w1.ToString()));
            Exec("update Wygl_Charge_HouseMeter set PrimaryMeterID=@P where MeterID='CT-W2'", "@P", w1);
            Assert.Equal(2, meter.TestPrimaryMeterID(0, w1));

            // Change: another meter's number is refused; the meter's own number is kept.
            long w2 = Convert.ToInt64(Rows("select ID from Wygl_Charge_HouseMeter where MeterID='CT-W2'").Rows[0][0]);
            Assert.Equal(-24, meter.update(MeterXml(11, "CT-W3", "3", "", w2)));
            Assert.Equal(100, meter.update(MeterXml(11, "CT-W2", "9", "", w2)));
            Assert.Equal("9", Rows("select OrderID from Wygl_Charge_HouseMeter where ID=" + w2).Rows[0][0].ToString());

            Assert.Equal(100, meter.delete(w1.ToString()));
            Assert.False(meter.testMeterID("CT-W1", ""));
        }

        // CH-29..31 for the equipment module's meters (parameterized order statements).
        [Fact]
        public void EquipMeterIsAddedCheckedAndDeleted()
        {
            Exec("delete from Wygl_Equip_HouseMeter where MeterTypeID=7");
            var meter = new WyglClass.Equip.HouseMeter();
            Assert.Equal(100, meter.add(MeterXml(12, "CT-E1", "1", "")));
            Assert.Equal(100, meter.add(MeterXml(12, "CT-E2", "1", "1")));
            // "1" gives the row that held the position the next free number.
            Assert.Equal("2", Rows("select OrderID from Wygl_Equip_HouseMeter where MeterID='CT-E1'").Rows[0][0].ToString());
            Assert.Equal("1", meter.TestIsExistsOrderID("7", "1"));
            Assert.True(meter.testMeterID("CT-E2", ""));
            long e1 = Convert.ToInt64(Rows("select ID from Wygl_Equip_HouseMeter where MeterID='CT-E1'").Rows[0][0]);
            Assert.Equal(100, meter.delete(e1.ToString()));
            Assert.False(meter.testMeterID("CT-E1", ""));
        }

        // CH-32: a house's charge standard: add, change the begin date, close it, delete.
        [Fact]
        public void HouseChargeStandardIsAddedChangedAndDeleted()
        {
            var ch = new ChargeHouse();
            Assert.Equal(100, ch.add("21", "5", "2026-01-01", "首次"));
            DataTable dt = Rows("select ID,HouseID,ChargeID,Remark from Wygl_Charge_HouseChargeStandard where HouseID=21 order by ID desc");
            long id = Convert.ToInt64(dt.Rows[0]["ID"]);
            Assert.Equal("5", dt.Rows[0]["ChargeID"].ToString());
            Assert.Equal(100, new ChargeHouse().update("21", "5", "2026-02-01", "改期", id.ToString()));
            Assert.Equal(100, new ChargeHouse().update2("21", "5", "2026-12-31", "停用", id.ToString()));
            dt = Rows("select BeginDate,EndDate,Remark from Wygl_Charge_HouseChargeStandard where ID=" + id);
            Assert.Equal(new DateTime(2026, 2, 1), Convert.ToDateTime(dt.Rows[0]["BeginDate"]));
            Assert.Equal("停用", dt.Rows[0]["Remark"]);
            Assert.Equal(100, new ChargeHouse().delete(id.ToString()));
            Assert.Empty(Rows("select ID from Wygl_Charge_HouseChargeStandard where ID=" + id).Rows);
        }

        // CH-33: receipt books: batch names are unique, a duplicate batch is refused before anything is written; code changes reach the books.
        [Fact]
        public void ReceiptBookBatchRules()
        {
            var bb = new BillBuy();
            Exec("delete from Bill_BillInfo where BatchName='CT-批次1'");
            long info = Insert("insert into Bill_BillInfo (BatchName,BuyDate,FromCompany,UserID,IsCalcTax) values ('CT-批次1','2026-01-05','税务局',1,0)");
            Insert("insert into Bill_BillInfoDetail (BillID,BillDetailName,BillType,FromNum,ToNum,PreNum,IsDraw,UserID,BillCode) values (@B,'本1','1','0001','0050',50,0,7,'C-77')", "@B", info);
            Assert.True(bb.IsBatchNameExist("CT-批次1", ""));
            Assert.False(bb.IsBatchNameExist("CT-批次1", info.ToString()));
            Assert.False(bb.IsBatchNameExist("CT-批次2", ""));
            var ex = Assert.Throws<Exception>(() => bb.InsertData("CT-批次1§2026-01-06§税务局§§0", "1"));
            Assert.Contains("已存在", ex.Message);
            Assert.Equal("100000000000000000001", BillBuy.TwoBigNumAdd("99999999999999999999", "2"));

            // Books in a number range; with param 303535 = "0" only the signed-in user's books.
            Exec("delete from System_ParamValue where ParamTypeID='303535'");
            Assert.Single(bb.GetBillInfoDetail("CT-批次1", "1", "0040", "0060", "", "", "", "", "C-77").Rows);
            Assert.Empty(bb.GetBillInfoDetail("CT-批次1", "1", "0051", "0060", "", "", "", "", "C-77").Rows);
            Param("303535", "0", "0");
            try { Assert.Empty(bb.GetBillInfoDetail("CT-批次1", "1", "", "", "", "", "", "", "C-77").Rows); }
            finally { Exec("delete from System_ParamValue where ParamTypeID='303535'"); }
        }

        // CH-34, CH-37: a receipt's amount by number, type and code; it is voided unless its business is closed.
        [Fact]
        public void ReceiptIsUsedThenVoidedUnlessClosed()
        {
            var bu = new BillUse();
            long used = Insert("insert into Bill_BillUsed (BillNum,BillType,BillCode,BillFund,IsUsed,IsDestroy) values ('CT-0001','1','C1',150,1,0)");
            Assert.Equal(150m, Convert.ToDecimal(bu.GetBillFund("CT-0001", "1", "C1")));
            Assert.Equal("0.00", bu.GetBillFund("CT-0001", "1", "C2"));

            bu.DoDestroy("", "", "", "作废", "", "1", used.ToString());
            Assert.Equal("1", Rows("select IsDestroy from Bill_BillUsed where ID=" + used).Rows[0][0].ToString());

            long closed = Insert("insert into Bill_BillUsed (BillNum,BillType,IsUsed,IsDestroy) values ('CT-0002','1',1,0)");
            long line = Insert("insert into Bill_BillUsedDetail (BillUsedID,Content,BillFund) values (@U,'物业费',80)", "@U", closed);
            long pay = Insert("insert into Wygl_Charge_ChargePayment (IsClosing,IsDayClosing,IsCanceled,SubjectCode) values (1,1,0,'300101')");
            Exec("insert into Bill_BillDetailBusiness (BillDetailID,TableName,BusinessID) values (@D,'Wygl_Charge_ChargePayment',@P)", "@D", line, "@P", pay);
            Assert.True(bu.IsBusinessClosed(closed.ToString()));
            var ex = Assert.Throws<Exception>(() => bu.DoDestroy("", "", "", "", "", "1", closed.ToString()));
            Assert.Equal("业务已结账！禁止票据操作！", ex.Message);
        }

        // CH-36: handing receipts in runs through a procedure; its failure reaches the caller.
        [Fact]
        public void ReceiptCheckReportsTheProcedureFailure()
        {
            var ex = Assert.Throws<Exception>(() => new BillUse().CheckBill("1", "", "1", "", "2026-06-01"));
            Assert.Contains("Charge_Calc_BillCheck", ex.Message);
        }

        // CH-42: pre-receivables: edit logs and recalculates the paid state; existence check; delete retires the row.
        [Fact]
        public void PreShouldPaymentEditCheckAndDelete()
        {
            var ps = new PreShouldPayment();
            long id = Insert("insert into Wygl_Charge_PreShouldPayment (CustomerID,HouseID,ChargeItemID,CalcStartDate,CalcEndDate,ShouldPaid,PaidChargeSum,IsPaid,IsUse) values (31,32,5,'2026-07-01','2026-07-31',100,60,1,1)");
            Assert.Single(ps.CheckExistPreShouldPay(32, 31, 5, "2026-07-01", "2026-07-31").Rows);
            Assert.True(ps.AddOrEdit(id, 31, 32, 5, "2026-07-01", "2026-07-31", 50m, "下调") > 0);
            DataTable dt = Rows("select ShouldPaid,IsPaid,Remark from Wygl_Charge_PreShouldPayment where ID=" + id);
            Assert.Equal("2", dt.Rows[0]["IsPaid"].ToString());
            Assert.Single(Rows("select ID from Wygl_Charge_PreShouldPayOpLog where PreShouldPayID=" + id).Rows);
            // Fully paid rows no longer count as an open pre-receivable.
            Assert.Empty(ps.CheckExistPreShouldPay(32, 31, 5, "2026-07-01", "2026-07-31").Rows);
            Assert.True(ps.Delete(id.ToString()) > 0);
            Assert.Equal("0", Rows("select IsUse from Wygl_Charge_PreShouldPayment where ID=" + id).Rows[0][0].ToString());
        }

        // CH-43: a maintenance record of a plan, listed with the plan.
        [Fact]
        public void MaintenanceRecordIsListedWithItsPlan()
        {
            long equip = Insert("insert into Wygl_Equip_Equip (EquipName,EquipID) values ('水泵','E-01')");
            long plan = Insert("insert into Wygl_Equip_MaintainPlan (EquipID,EquipStatus,FinishStatus,Status) values (@E,0,0,0)", "@E", equip);
            var m = new WyglClass.Equip.Maintenance();
            Assert.Equal("-1", m.add("x", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "1", "", "", ""));
            m.add(plan.ToString(), "检查正常", "2026-06-01", "1", "tester", "更换轴承", "", "", "", "", "", "", "2", "", "", "", "", "", "B1", "1", "备注", "1", "");
            DataTable dt = m.getMaintenanceByPlanID(plan.ToString());
            Assert.Single(dt.Rows);
            Assert.Equal("水泵", dt.Rows[0]["EquipName"]);
            Assert.Equal("更换轴承", dt.Rows[0]["MaintainContent"]);
            Assert.Null(m.getMaintenanceByPlanID("1 or 1=1"));
        }

        // CH-1: a precinct's short name and an order number lead to their partition (DBID, and its connection string as
        // stored); a short name with no mapping gives DBID 0 and no connection. A customer leads to its partition's row.
        [Fact]
        public void PartitionIsRoutedByShortNameOrderAndCustomer()
        {
            Exec("insert into Wygl_System_SubConnConfig (DBID,ConnString) values (7,'conn-7')");
            Exec("insert into Wygl_System_SubPrecinctConfig (PrecinctShortName,SubConnConfigID) values ('CT-P7',7)");
            Exec("insert into Wygl_Charge_SubOrders (OrderNo,DBID) values ('CT-O7',7)");
            long customer = Insert("insert into Wygl_Tenement_CustomerInfo (CustomerName,SubCustomerInfoID,DBID) values ('CT-C7',70,7)");
            var dao = new ChargeDao();
            Assert.Equal("conn-7", dao.SubConnStringRoute("CT-P7"));
            Assert.Equal(7, dao.SubDBIDRoute("CT-P7"));
            Assert.Equal("", dao.SubConnStringRoute("CT-NONE"));
            Assert.Equal(0, dao.SubDBIDRoute("CT-NONE"));
            Assert.Equal(7, dao.SubDBIDRouteByOrderNo("CT-O7"));
            DataRow sub = dao.GetSubCustomerID(customer).Rows[0];
            Assert.Equal(70L, PublicFuction.CNullToInt64(sub["SubCustomerInfoID"]));
            Assert.Equal(7L, PublicFuction.CNullToInt64(sub["DBID"]));
        }

        // CH-10: a charge standard is found by its name; unknown standards and items are refused.
        [Fact]
        public void ChargeStandardAndItemAreCheckedById()
        {
            long item = Insert("insert into Wygl_Charge_ChargeItem (ChargeItemName,ChargeItemTypeID) values ('CT-物业费','1')");
            long std = Insert("insert into Wygl_Charge_ChargeStandard (ChargeItemID,ChargeName) values (@I,'CT-标准')", "@I", item);
            var dao = new ChargeDao();
            Assert.Equal(std, dao.GetChargeID("CT-标准"));
            Assert.Equal(0, dao.GetChargeID("CT-无"));
            Assert.True(dao.CheckChargeStandard(std));
            Assert.False(dao.CheckChargeStandard(std + 1000));
            Assert.True(dao.CheckChargeItem(item));
            Assert.False(dao.CheckChargeItem(item + 1000));
        }

        // CH-8: a cancel runs through its procedure; when the procedure fails, the failing code comes back.
        [Fact]
        public void PayCancelReturnsTheProceduresFailure()
        {
            ReturnCode rc = new ChargeDao().ChargePayCancel("CT-C1", 1);
            Assert.True(rc.Code < 0);
            Assert.Contains("Charge_API_ChargeCancel", rc.Summary);
        }

        // CH-16: a customer's deposit balances (ordinary ones only, not another customer's), their total, one deposit's
        // balance, and the latest transfer-to-prepayment (302006) row of that deposit.
        [Fact]
        public void DepositBalancesOfACustomer()
        {
            long main = Insert("insert into Wygl_Charge_ChargeDeposit (CustomerID,ChargeID,ChargeType,Balance) values (7801,31,0,500)");
            Exec("insert into Wygl_Charge_ChargeDeposit (CustomerID,ChargeID,ChargeType,Balance) values (7801,32,0,200)");
            Exec("insert into Wygl_Charge_ChargeDeposit (CustomerID,ChargeID,ChargeType,Balance) values (7801,33,1,90)");
            Exec("insert into Wygl_Charge_ChargeDeposit (CustomerID,ChargeID,ChargeType,Balance) values (7802,31,0,40)");
            Insert("insert into Wygl_Charge_ChargeDepositDetail (MainID,SubjectCode) values (@M,'302006')", "@M", main);
            long last = Insert("insert into Wygl_Charge_ChargeDepositDetail (MainID,SubjectCode) values (@M,'302006')", "@M", main);
            Exec("insert into Wygl_Charge_ChargeDepositDetail (MainID,SubjectCode) values (@M,'302001')", "@M", main);
            var deposit = new ChargeDepositSingle("7801");
            DataTable balances = deposit.GetCollectivityBalance();
            Assert.Equal(new[] { 31L, 32L }, balances.Rows.Cast<DataRow>().Select(r => PublicFuction.CNullToInt64(r["ChargeID"])).ToArray());
            Assert.Equal(700m, deposit.GetCustomerTotalDeposit(7801));
            Assert.Equal(500m, deposit.GetTotalDepositByID(main));
            Assert.Equal(last, deposit.GetDepositDetailID(main));
        }

        // CH-2: receivables of a customer come from a procedure; its failure comes back as a negative code and no rows.
        [Fact]
        public void UnpaidChargesReturnTheProceduresFailingCode()
        {
            int code;
            DataTable dt = new ChargeDao().QueryUnPaidChargeByCustomer(1, "5", 0, "1", out code);
            Assert.True(code < 0);
            Assert.Empty(dt.Rows);
        }

        // CH-5: paid-bill print data from Charge_API_ChargeResult; its failure comes back as a negative code.
        [Fact]
        public void ChargeResultReturnsTheProceduresFailingCode()
        {
            int code;
            DataTable dt = new ChargeDao().ChargeResult("B1", 0, "", "", "2026-01-01", "2026-12-31", 0, "", "", 1, "", "", "10", "1", "", out code);
            Assert.True(code < 0);
            Assert.Empty(dt.Rows);
        }

        // CH-6: the check-file job resumes from the stored last check date.
        [Fact]
        public void LastCheckFileDateIsTheStoredOne()
        {
            Exec("delete from Wygl_Charge_AlipayCheck");
            Exec("insert into Wygl_Charge_AlipayCheck (LastCheckFileDate) values ('2026-03-04')");
            Assert.Equal(new DateTime(2026, 3, 4), new ChargeDao().GetLastCheckFileDate().Date);
        }

        // CH-7: prepayment search and save through the API procedures; failures come back with their code and the procedure's name.
        [Fact]
        public void ApiPrePaymentReturnsTheProceduresFailure()
        {
            var dao = new ChargeDao();
            int code;
            dao.ChargePrePaymentSearch(1, 5, 6, "", "", 0, "", out code);
            Assert.True(code < 0);
            ReturnCode rc = dao.ChargePrePaymentSave(6, 5, 1, 10m, "", "B1", 1, "", "", "", 0, "", "");
            Assert.True(rc.Code < 0);
            Assert.Contains("Charge_API_SavePrePayment", rc.Summary);
        }

        // CH-9: an order without partitioning goes straight to Charge_API_AddOrder; its failure reaches the caller.
        [Fact]
        public void AddOrderReturnsTheProceduresFailure()
        {
            ReturnCode rc = new ChargeDao().AddOrder("acc", "CT-AO1", "", "C1", "物业费", "addr", 10m, 1, 0);
            Assert.True(rc.Code < 0);
            Assert.Contains("Charge_API_AddOrder", rc.Summary);
        }

        // CH-11: temporary receivables search; the procedure's failure comes back as a negative code.
        [Fact]
        public void TempChargeSearchReturnsTheProceduresFailingCode()
        {
            int code;
            new ChargeDao().ChargePaymentTempSearch(6, 5, "2026-01-01", "2026-12-31", out code);
            Assert.True(code < 0);
        }

        // CH-19: reversing a deposit and operating its bill run through procedures; their failures are thrown with the
        // procedure's message; a refund the procedure does not answer gives no new ID.
        [Fact]
        public void DepositReversalReportsTheProceduresFailure()
        {
            var deposit = new ChargeDepositSingle("7801");
            Assert.Contains("Charge_Calc_ChargeDepositCancel", Assert.ThrowsAny<Exception>(() => deposit.Cancel("1", "1", "1")).Message);
            Assert.Contains("Charge_Bill_Operate", Assert.ThrowsAny<Exception>(() => deposit.OpBill("1", "1", "Wygl_Charge_ChargeDepositDetail")).Message);
            Assert.Equal(0, deposit.ChargeDepositReturned(1, "10", "2026-01-01", 0));
        }

        // CH-21: a customer's prepayment balances, one row per item ordered by item, with the item's name.
        [Fact]
        public void PrePaymentBalancesOfACustomer()
        {
            long item = Insert("insert into Wygl_Charge_ChargeItem (ChargeItemName,ChargeItemTypeID) values ('CT-水费','1')");
            Exec("insert into Wygl_Charge_PrePayment (CustomerID,ChargeItemID,Balance) values (7901,@I,30)", "@I", item);
            Exec("insert into Wygl_Charge_PrePayment (CustomerID,ChargeItemID,Balance) values (7901,0,12)");
            Exec("insert into Wygl_Charge_PrePayment (CustomerID,ChargeItemID,Balance) values (7902,@I,99)", "@I", item);
            DataTable dt = new ChargePrePaymentSingle("7901").GetCollectivityBalance();
            Assert.Equal(new[] { 0L, item }, dt.Rows.Cast<DataRow>().Select(r => PublicFuction.CNullToInt64(r["ChargeItemID"])).ToArray());
            Assert.Equal("CT-水费", dt.Rows[1]["ChargeItemName"]);
            Assert.Equal(30m, PublicFuction.CNullToDec(dt.Rows[1]["Balance"]));
        }

        // CH-24: reversing a prepayment runs through its procedure; the failure is thrown with the procedure's message.
        [Fact]
        public void PrePaymentReversalReportsTheProceduresFailure()
        {
            var pre = new ChargePrePaymentSingle("7901");
            Assert.Contains("Charge_Calc_ChargePrePaymentCancel2", Assert.ThrowsAny<Exception>(() => pre.CancelByDzBill("1", "1", "1")).Message);
        }

        // CH-35: reversal by receipt runs through Charge_Calc_CancelByBill; its failure is thrown.
        [Fact]
        public void ReceiptReversalReportsTheProceduresFailure()
        {
            Assert.Contains("Charge_Calc_CancelByBill", Assert.ThrowsAny<Exception>(() => new BillUse().DoCancel("1", "", "1")).Message);
        }

        // CH-41: a customer's prepayment balance of a house and item counts only houses the operator manages (here through the house's path)
        // and only ordinary balances, not the developer's.
        [Fact]
        public void OperatorPrePaymentBalanceCountsManagedHousesOnly()
        {
            long house = Insert("insert into CRM_HouseInfo (HouseName,AncestorID) values ('CT-41','|')");
            long other = Insert("insert into CRM_HouseInfo (HouseName,AncestorID) values ('CT-41B','|')");
            Exec("insert into CRM_OperatorHouse (OperatorCode,HouseID,AncestorID) values ('ct41',@H,'|')", "@H", house);
            const string pre = "insert into Wygl_Charge_PrePayment (CustomerID,HouseID,ChargeItemID,Balance,IsDevelopers) values (7941,@H,1,@B,@D)";
            Exec(pre, "@H", house, "@B", 30, "@D", 0);
            Exec(pre, "@H", house, "@B", 12, "@D", 1);
            Exec(pre, "@H", other, "@B", 99, "@D", 0);
            var balance = new PrePaymentForPayment("7941", "ct41");
            Assert.Equal(30m, balance.GetBalance(house.ToString(), "1"));
            Assert.Equal(0m, balance.GetBalance(other.ToString(), "1"));
        }

        // CH-40: one page of the prepayment history under a building (its rooms through ParentID) in a date range, without offline or
        // cancelled entries.
        [Fact]
        public void PrePaymentHistoryListsABuildingsEntriesInTheRange()
        {
            long building = Insert("insert into CRM_HouseInfo (HouseName) values ('CT-40栋')");
            long room = Insert("insert into CRM_HouseInfo (HouseName,ParentID) values ('CT-40室',@P)", "@P", building);
            const string detail = "insert into Wygl_Charge_PrePaymentDetail (CustomerID,HouseID,ChargeItemID,OccurBalance,OperatorDate,IsEnterAccount,IsCanceled) values (7940,@H,0,@B,@D,@E,@C)";
            Exec(detail, "@H", room, "@B", 50, "@D", "2026-06-05 10:00:00", "@E", 0, "@C", 0);
            Exec(detail, "@H", room, "@B", 60, "@D", "2026-07-05 10:00:00", "@E", 0, "@C", 0);
            Exec(detail, "@H", room, "@B", 70, "@D", "2026-06-06 10:00:00", "@E", 2, "@C", 0);
            Exec(detail, "@H", room, "@B", 80, "@D", "2026-06-07 10:00:00", "@E", 0, "@C", 1);
            int total;
            DataTable dt = new PrePaymentOccurDetailMultipleNew("ct40", "1").BindDataNew(true, 1, 20, "HouseID=" + building + "&BeginDate=2026-06-01&EndDate=2026-06-30", out total);
            Assert.Equal(1, total);
            DataRow row = (DataRow)Assert.Single(dt.Rows);
            Assert.Equal(50m, PublicFuction.CNullToDec(row["OccurBalance"]));
            Assert.Equal(new DateTime(2026, 6, 5, 10, 0, 0), Convert.ToDateTime(row["OperatorDate"]));
            Assert.Equal("综合预收款", row["ChargeItemName"]);
        }

        // CH-3: a mobile payment without order runs Charge_API_AlipayCharge; its failing code comes back as text without the
        // sign, with a new bank bill number; with no bill, no order and type 110 it needs param 3035151025 = 1.
        [Fact]
        public void AlipayChargeReturnsTheProceduresCodeAndNeedsTheDirectPayParam()
        {
            var dao = new ChargeDao();
            string bank;
            Assert.Equal("2812", dao.AlipayCharge("", 1, "C1", "", 10m, "B1", "2026-01-01", "TRADE_SUCCESS", 0m, "1", 0, "", "", "", "", "", 1, 0, 0, "", 0m, 0m, 0, "", "", "", out bank));
            Assert.False(string.IsNullOrEmpty(bank));
            Exec("delete from System_ParamValue where ParamTypeID='3035151025'");
            Assert.Contains("业务未开通", Assert.ThrowsAny<Exception>(() => dao.AlipayCharge("", 1, "C1", "", 10m, "", "2026-01-01", "TRADE_SUCCESS", 0m, "110", 0, "", "", "", "", "", 1, 0, 0, "", 0m, 0m, 0, "", "", "", out bank)).Message);
        }

        // CH-4: a frozen payment runs the same procedure; a failure other than -2004/-2005 is returned at once, unsigned.
        [Fact]
        public void AlipayFrozenReturnsTheProceduresCode()
        {
            string bank;
            Assert.Equal("2812", new ChargeDao().AlipayFrozen("", 1, "C1", "", 10m, "B1", "2026-01-01", "TRADE_SUCCESS", 0m, "1", 0, "", "", "", "", 1, 0, 0, "", 0m, 0, out bank));
        }

        // CH-14: with partitioning, a reading whose main-data code has no partition stops the check with its message.
        [Fact]
        public void MeterCheckStopsOnAnUnknownMainDataCode()
        {
            DataTable items = new DataTable();
            items.Columns.Add("MainDataCode");
            items.Columns.Add("MeterDegreeID");
            items.Rows.Add("CT-NO-CODE", "1");
            string error;
            DataTable dt = new ChargeDao().CheckMeterCharge(items, 1, out error);
            Assert.Equal("未找到主数据编号所在数据库！", error);
            Assert.Empty(dt.Rows);
        }

        // CH-17: taking a deposit is one T-SQL batch (BEGIN/IF) the stand-in does not run: the failure is thrown, not swallowed.
        [Fact]
        public void AddDepositReportsTheBatchFailure()
        {
            Assert.Contains("near \"begin\"", Assert.ThrowsAny<Exception>(() => new ChargeDepositSingle("7801").AddBalance("6", "31", "1", "302001", 10m, "", "", "1", 0, "CT")).Message);
        }

        // CH-18: changing a deposit entry is a T-SQL batch the stand-in does not run: the failure is thrown.
        [Fact]
        public void UpdateDepositReportsTheBatchFailure()
        {
            Assert.Contains("near \"if\"", Assert.ThrowsAny<Exception>(() => new ChargeDepositSingle("7801").UpdateBalance("1", "1", "302001", 10m, "", "", "1", "2026-01-01", "CT", "")).Message);
        }

        // CH-20: moving a deposit to prepayment is a T-SQL batch the stand-in does not run: the failure is thrown.
        [Fact]
        public void DepositToPrePaymentReportsTheBatchFailure()
        {
            Assert.Contains("near \"if\"", Assert.ThrowsAny<Exception>(() => new ChargeDepositSingle("7801").ToPreBalance("1", "1", "302006", 10m, "1", "1")).Message);
        }

        // CH-22: paying into prepayment is a T-SQL batch (IF) the stand-in does not run: the failure is thrown.
        [Fact]
        public void SavePrePaymentReportsTheBatchFailure()
        {
            Assert.Contains("near \"(\"", Assert.ThrowsAny<Exception>(() => new ChargePrePaymentSingle("7901").SaveBalance("6", "1", "1", "301001", 10m, "0", "1")).Message);
        }

        // CH-23: a transfer to the same customer, house and item is refused before any SQL; another target's batch failure is thrown.
        [Fact]
        public void PrePaymentTransferRefusesTheSameTargetAndReportsTheBatchFailure()
        {
            var pre = new ChargePrePaymentSingle("7901");
            Assert.Equal("相同客户房产收费项目不需划转", Assert.ThrowsAny<Exception>(() => pre.SaveData("7901", "6", "1", "7901￡6￡1￡10", "1")).Message);
            Assert.Contains("near \"if\"", Assert.ThrowsAny<Exception>(() => pre.SaveData("7901", "6", "1", "7902￡6￡1￡10", "1")).Message);
        }

        // CH-12: an e-invoice for an order that the order search does not find and whose contract has no payments is refused.
        [Fact]
        public void InvoiceForAnOrderWithoutPaymentsIsRefused()
        {
            int code;
            Exception e = Assert.ThrowsAny<Exception>(() => new ChargeDao().AppPrintBillNo("CT-NO", "", "CT-NOC", "T", "", "", "", "", "", "", "", out code));
            Assert.Equal("该订单在系统中未关联明细缴款数据", e.Message);
        }

        // CH-13: invalidating an e-invoice reverses it at the provider (setting 3035200605/8, here 8) under the bill's own title.
        [Fact]
        public void InvoiceIsInvalidatedByAReversalUnderTheBillsTitle()
        {
            Param("3035200605", "8", "8");
            TaxPlatform.IssuedInvoice blue = TaxPlatform.Platform.Issue(Guid.NewGuid().ToString("N"), "", "CT-周一", null, null, 100m);
            Exec("insert into Bill_BillUsed (BillNum,BillCode,BillType,BillTitle) values (@N,@C,'DZ','CT-周一')", "@N", blue.InvoiceNo, "@C", blue.InvoiceCode);
            Assert.Equal("", new ChargeDao().PaymentCorrectDZ(blue.InvoiceNo, blue.InvoiceCode, "DZ", 0));
            Assert.True(blue.Reversed);
        }

        // CH-15: the payment API's helpers: the company, a fresh hex serial, the precinct of the first charge detail or payment of a list,
        // the invoicing switch; a message push whose procedure fails does not stop the caller.
        [Fact]
        public void PaymentApiHelpers()
        {
            var dao = new ChargeDao();
            Exec("delete from System_Company");
            Exec("insert into System_Company (CompanyID,CompanyName) values (172,'物业')");
            try { Assert.Equal(172, dao.CompanyID); }
            finally { Exec("delete from System_Company"); }
            string serial = dao.GuidTo16String();
            Assert.Matches("^[0-9a-f]{1,16}$", serial);
            Assert.NotEqual(serial, dao.GuidTo16String());
            long detail = Insert("insert into Wygl_Charge_CustomerChargeDetail (PrecinctID) values (151)");
            long payment = Insert("insert into Wygl_Charge_ChargePayment (PrecinctID) values (152)");
            Assert.Equal(151, dao.GetPrecinctID("0," + detail));
            Assert.Equal(152, dao.GetPrecinctID2(payment.ToString()));
            Assert.Equal(0, dao.GetPrecinctID("0"));
            Assert.True(dao.IshavingDzBill(151));
            dao.MsgInsert("缴费失败提醒", "订单未入账", "2026-06-01", 1);
        }
    }
}
