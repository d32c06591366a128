/*
 * Drives the store-house classes against the test database. Each test seeds rows with raw SQL and
 * sets the System_ParamValue switches it needs through SetParam. It then calls one member of
 * Material, MaterialClass, StoreHouseBill, the month-closing class or a sync class, checks the
 * return code and reads the tables back. Stock is judged through Stock, which returns one batch
 * row's {Amount, FreezeAmount, Balance, Price}; most expectations are written in that order.
 * Outside services are listeners that StubHttpHost starts on the configured PushStubPort, with
 * each endpoint written into a parameter first; assertions read what those listeners recorded.
 * Store houses, materials and bill numbers use per-test codes so one test's lookups cannot match
 * another's rows.
 */
using System;
using System.Data;
using System.Linq;
using BelleRia;
using BelleRia.Base;
using WyglClass.StoreHouse;
using Model = WyglClass.StoreHouse.Model;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>
    /// Most bill methods answer 100 on success and a negative code on refusal. Several refusals are
    /// distinguished only by that code, so the assertions compare the exact number.
    /// </summary>
    public class StoreHouseTests
    {
        /// <summary>
        /// xUnit creates a new instance per test, so every test starts with the host running and
        /// user 1 signed in. Operator fields the classes write, such as CheckUserID, come from this
        /// sign-in.
        /// </summary>
        public StoreHouseTests()
        {
            TestHost.Start();
            WebHost.SignIn(1, "tester", "tester");
        }

        static ReturnCode Exec(string sql, params object[] nameValues)
        {
            ParameterList pl = new ParameterList();
            for (int i = 0; i < nameValues.Length; i += 2) pl.addParameter((string)nameValues[i], nameValues[i + 1]);
            return DataSource.Execute(sql, pl);
        }

        /// <summary>
        /// Uses the same pair convention as Exec. The query's ReturnCode is discarded, so a failing
        /// query only shows up as an empty table, and a later Rows[0] then throws.
        /// </summary>
        static DataTable Query(string sql, params object[] nameValues)
        {
            ParameterList pl = new ParameterList();
            for (int i = 0; i < nameValues.Length; i += 2) pl.addParameter((string)nameValues[i], nameValues[i + 1]);
            DataTable dt = new DataTable();
            DataSource.Query(sql, pl, dt);
            return dt;
        }

        /// <summary>
        /// Intended for count(*) queries: converts the first cell of the first row to int.
        /// </summary>
        static int Count(string sql) { return Convert.ToInt32(Query(sql).Rows[0][0]); }

        /// <summary>
        /// Always removes the existing row first. A null value leaves the parameter removed, which
        /// is how tests return a switch to its unset default after changing it.
        /// </summary>
        static void SetParam(string type, string id, string value)
        {
            Exec("delete from System_ParamValue where ParamTypeID=@t and ParamValueID=@i", "@t", type, "@i", id);
            if (value != null) Exec("insert into System_ParamValue (ParamTypeID,ParamValueID,ParamValue) values (@t,@i,@v)", "@t", type, "@i", id, "@v", value);
        }

        /// <summary>A store house of its own department; returns its ID.</summary>
        static long NewStoreHouse(string department)
        {
            // Code and name are both "SH" + department, which is why the store made for SHPICK is
            // later found by the name SHSHPICK. Each store gets its own department, so
            // month-closing rows, which are keyed by department, affect a single store.
            Exec("insert into SH_StoreHouse (StoreHouseCode,StoreHouseName,DepartmentID,Status) values (@c,@c,@d,0)", "@c", "SH" + department, "@d", department);
            // The new store's ID is read back as the highest ID in the table.
            return Convert.ToInt64(Query("select max(ID) from SH_StoreHouse").Rows[0][0]);
        }

        /// <summary>
        /// Writes one 'SH' closing row for the department, for the year and month of the given
        /// date. isClosing 1 marks the month closed; 0 marks it opened but not closed. The closing
        /// checks treat these two states differently.
        /// </summary>
        static void Closing(string department, DateTime month, int isClosing)
        {
            Exec("insert into System_MonthClosing (DepartmentID,ClosingType,ClosingYear,ClosingMonth,IsClosing) values (@d,'SH',@y,@m,@c)",
                "@d", department, "@y", month.Year, "@m", month.Month, "@c", isClosing);
        }

        [Fact]
        public void MaterialClassTree()
        {
            MaterialClass mc = new MaterialClass();
            // add answers 100 on success, and a parent of "0" makes a first-layer class.
            Assert.Equal(100, mc.add("MCT1", "五金", "0", "1", "1", "1", null, "1", ""));
            string rootId = mc.GetMaterialClass(" AND Code='MCT1'").Rows[0]["ID"].ToString();
            // The root's ID, read back by its code, becomes the parent of the second class.
            Assert.Equal(100, new MaterialClass().add("MCT2", "螺丝", rootId, "1", "1", "1", null, "1", ""));

            DataRow child = new MaterialClass().GetMaterialClass(" AND Code='MCT2'").Rows[0];
            Assert.Equal("2", child["LayerID"].ToString());
            // Derived fields of the child: LayerID 2 under a first-layer class, AncestorID as the
            // chain of ids between bars starting from 0, and AncestorName as the names joined with
            // "->".
            Assert.Equal("|0|" + rootId + "|", child["AncestorID"].ToString());
            Assert.Equal("五金->螺丝", child["AncestorName"].ToString());
            // The root now has exactly one direct child.
            Assert.Equal(1, new MaterialClass().GetMaterialClassSonNode(long.Parse(rootId)));

            // The tree of one first-layer class, as the pick lists load it.
            MaterialClassTree tree = new MaterialClassTree(0, 0, "MCT1");
            // The tree's Root sits above the requested first-layer class. Its single child is the
            // MCT1 node itself, and 螺丝 is a child of that node.
            Assert.Single(tree.Root.Childs);
            Assert.Equal("螺丝", tree.Root.Childs[0].Childs[0].ClassName);
            // findParentById searches the loaded tree and returns the parent node of the given
            // class id, here the MCT1 node for the child class.
            Assert.Equal("MCT1", tree.findParentById(int.Parse(child["ID"].ToString())).Code);
        }

        [Fact]
        public void CostCheckClassesAndItems()
        {
            // A first-layer cost class CC1, a second-layer class CC2 under it, and item CI1 filed
            // under CC1. IDs are read back because the table assigns them.
            Exec("insert into SH_MaterialCostCheckItemClass (Code,ClassName,ParentID,LayerID,OrderID) values ('CC1','维修费',0,1,1)");
            string parent = Query("select ID from SH_MaterialCostCheckItemClass where Code='CC1'").Rows[0][0].ToString();
            Exec("insert into SH_MaterialCostCheckItemClass (Code,ClassName,ParentID,LayerID,OrderID) values ('CC2','电梯维修',@p,2,1)", "@p", parent);
            Exec("insert into SH_MaterialCostCheckItem (ItemCode,ItemName,ClassID) values ('CI1','曳引机',@p)", "@p", parent);

            // The pick list shows each class under its parent, indented by layer.
            System.Web.UI.WebControls.DropDownList list = new System.Web.UI.WebControls.DropDownList();
            // addTree walks the tree from the root and adds one list item per class.
            new MaterialCostCheckClass().addTree(list, new MaterialCostCheckClassTree().Root);
            // Each entry reads "(code)name", with "--" in front at the second layer, and a parent
            // comes before its children.
            Assert.Equal(new[] { "(CC1)维修费", "--(CC2)电梯维修" }, list.Items.Cast<System.Web.UI.WebControls.ListItem>().Select(i => i.Text).ToArray());
            // The item query joins the item's class, so the row carries the class name.
            Assert.Equal("维修费", new MaterialCostCheckItem().QueryMaterialCostCheckItem(" AND a.ItemCode='CI1'").Rows[0]["ClassName"].ToString());
        }

        [Fact]
        public void MaterialRecords()
        {
            Material m = new Material();
            // Every field arrives as text. The reference price "12.5" is stored as the decimal
            // 12.5 asserted below.
            Assert.Equal(100, m.add("MAT-A1", true, "扳手", "1", "8寸", "把", "1", "12.5", "1", "1", "1", "", "0", "BAR-A1", "", "", "", ""));
            DataTable dt = Query("select MaterialName, RefPrice from SH_Material where MaterialCode='MAT-A1'");
            Assert.Equal("扳手", dt.Rows[0]["MaterialName"].ToString());
            Assert.Equal(12.5m, Convert.ToDecimal(dt.Rows[0]["RefPrice"]));
            // The same bar code, then the same material code, are refused before anything is written.
            Assert.Equal(-1000, new Material().add("MAT-A2", true, "扳手", "1", "", "", "", "", "", "1", "1", "", "", "BAR-A1", "", "", "", ""));
            // The second refusal reuses the material code MAT-A1 with a new bar code and answers
            // -3.
            Assert.Equal(-3, new Material().add("MAT-A1", true, "扳手", "1", "", "", "", "", "", "1", "1", "", "", "BAR-A2", "", "", "", ""));
            // Neither refused add wrote a row: the only material named 扳手 is the first one.
            Assert.Equal(1, Count("select count(*) from SH_Material where MaterialName='扳手'"));

            // Editing keeps its own bar code but may not take another material's.
            Assert.Equal(100, new Material().add("MAT-A3", true, "钳子", "1", "", "", "", "", "", "1", "1", "", "", "BAR-A3", "", "", "", ""));
            string id = Query("select ID from SH_Material where MaterialCode='MAT-A1'").Rows[0][0].ToString();
            // Updating MAT-A1 with its own bar code BAR-A1 is accepted and renames it.
            Assert.Equal(100, new Material().update(id, "MAT-A1", "活动扳手", "1", "", "", "", "13", "", "1", "2026-11-01", "", "", "BAR-A1", "", "", "", ""));
            Assert.Equal("活动扳手", Query("select MaterialName from SH_Material where ID=" + id).Rows[0][0].ToString());
            // Asking for BAR-A3, which MAT-A3 holds, is refused with the same -1000 that add uses.
            Assert.Equal(-1000, new Material().update(id, "MAT-A1", "活动扳手", "1", "", "", "", "13", "", "1", "2026-11-01", "", "", "BAR-A3", "", "", "", ""));
        }

        [Fact]
        public void StockInRefusedByMonthClosing()
        {
            // Sets 30502020/4 to 1. With it set, the closing rows below make add refuse the bill,
            // and the test clears it again at its end.
            SetParam("30502020", "4", "1");
            long sh = NewStoreHouse("SHIN");
            DateTime date = new DateTime(2026, 5, 10);
            // Lines are '&'-joined fields. The fourth to sixth are price 10, amount 2 and total
            // 20, the same layout the other stock-in add calls use.
            string[] lines = { "0&MAT-X&&10&2&20&&&0&&2026-05-01&2026-12-31" };
            Closing("SHIN", date, 1);
            // The store's department has this month closed, so add answers -1 before anything is
            // written.
            Assert.Equal(-1, new StoreHouseBill().add("RK-IN-1", true, "0", "2026-05-10", "9001", sh.ToString(), "0", "", "0", "1", "1", "1", "", "", lines, "", "1", 0, "", ""));

            long sh2 = NewStoreHouse("SHIN2");
            // The second store's department has only last month opened and not closed (0), so the
            // refusal becomes -2.
            Closing("SHIN2", date.AddMonths(-1), 0);
            Assert.Equal(-2, new StoreHouseBill().add("RK-IN-2", true, "0", "2026-05-10", "9001", sh2.ToString(), "0", "", "0", "1", "1", "1", "", "", lines, "", "1", 0, "", ""));
            // Neither refusal left a bill behind.
            Assert.Equal(0, Count("select count(*) from SH_StoreHouseBill where BillNo like 'RK-IN-%'"));
            SetParam("30502020", "4", null);
        }

        [Fact]
        public void StockOutRefusals()
        {
            SetParam("30502020", "4", "1");
            long sh = NewStoreHouse("SHOUT");
            Closing("SHOUT", new DateTime(2026, 6, 1), 1);
            string summary;
            // The draw is dated in the closed month, so it answers -1 and returns the reason in
            // summary.
            Assert.Equal(-1, new StoreHouseBill().addDrawOut("CK-1", true, "2026-06-15", "9005", sh.ToString(), "0", "1", "1", "", "1", "1", "", new string[0],
                "", "", "", "", "", "", "", "", "", null, out summary));
            Assert.Equal("本月已经结账,不能操作", summary);

            // An open month passes the closing checks; a bill number already used is refused.
            SetParam("30502020", "4", null);
            // Bill number CK-2 already exists. With the closing switch cleared, the open month no
            // longer blocks, so the refusal comes from the duplicate number: -3.
            Exec("insert into SH_StoreHouseBill (BillNo,StoreHouseID,BusinessFlag) values ('CK-2',@s,'9005')", "@s", sh);
            Assert.Equal(-3, new StoreHouseBill().addDrawOut("CK-2", true, "2026-07-15", "9005", sh.ToString(), "0", "1", "1", "", "1", "1", "", new string[0],
                "", "", "", "", "", "", "", "", "", null, out summary));
            Assert.Equal("单据号已存在", summary);
        }

        [Fact]
        public void BusinessDateCutOff()
        {
            // Cut-off day 20: a business date on or before the 20th is kept as given.
            SetParam("30502020", "37", "20");
            StoreHouseBill bill = new StoreHouseBill();
            Assert.Equal(new DateTime(2026, 3, 20), DateTime.Parse(bill.formartBusinessDate("2026-03-20")));
            // First day of the current month (today minus its day number, plus one), then one
            // month later.
            DateTime next = DateTime.Today.AddDays(1 - DateTime.Today.Day).AddMonths(1);
            // A date after the cut-off moves to the first day of the month after today, not after
            // the given date.
            Assert.Equal(next.ToString("yyyy-MM-dd"), bill.formartBusinessDate("2026-03-21"));
            SetParam("30502020", "37", null);
            // With the parameter removed, the cut-off behaves as day 26: the 26th stays and the
            // 27th rolls forward to next.
            Assert.Equal(new DateTime(2026, 3, 26), DateTime.Parse(bill.formartBusinessDate("2026-03-26")));
            Assert.Equal(next.ToString("yyyy-MM-dd"), bill.formartBusinessDate("2026-03-27"));

            // The names and accounts of a store house's managers, joined.
            Exec("insert into System_Users (UserID,UserName,Account) values (2201,'张三','zs'),(2202,'李四','ls')");
            // The names and accounts of the listed users come back in one row, each joined by
            // commas in the order of the ids given.
            DataTable managers = bill.GetSHManagerAccountName("2201,2202");
            Assert.Equal("张三,李四", managers.Rows[0]["Username"].ToString());
            Assert.Equal("zs,ls", managers.Rows[0]["Account"].ToString());
        }

        // WyglClass.MonthClosing
        [Fact]
        public void MonthClosingRules()
        {
            long sh = NewStoreHouse("SHMC");
            long other = NewStoreHouse("SHMC2");
            DateTime may = new DateTime(2025, 5, 3);
            // With no closing rows at all, this month counts as not closed and last month counts
            // as closed, so a store new to closing is not blocked.
            Assert.False(WyglClass.MonthClosing.IsThisMonthClosing("2025-05-03", sh.ToString(), "0"));
            Assert.True(WyglClass.MonthClosing.IsLastMonthClosing("2025-05-03", sh.ToString(), "0"));

            // Opening a month adds one unclosed row for the store house's department, once.
            new WyglClass.MonthClosing().DoPreMonthClosing("2025", "04", "1", sh.ToString());
            // Run twice for April: the second call finds the row and adds nothing, so one row
            // remains.
            new WyglClass.MonthClosing().DoPreMonthClosing("2025", "04", "1", sh.ToString());
            Assert.Equal(1, Count("select count(*) from System_MonthClosing where DepartmentID='SHMC'"));
            // April is now opened but unclosed for this store's department, so a May date finds
            // last month open. The other store, in another department, still has no rows and is
            // unaffected.
            Assert.False(WyglClass.MonthClosing.IsLastMonthClosing("2025-05-03", sh.ToString(), "0"));
            Assert.True(WyglClass.MonthClosing.IsLastMonthClosing("2025-05-03", other.ToString(), "0"));

            string id = Query("select ID from System_MonthClosing where DepartmentID='SHMC'").Rows[0][0].ToString();
            // Closing the row by its id answers 1. Afterwards May sees April as closed, and an
            // April date falls in a closed month.
            Assert.Equal(1, new WyglClass.MonthClosing().DoMonthClosingByIDs(id, DateTime.Now.ToString(), "1"));
            Assert.True(WyglClass.MonthClosing.IsLastMonthClosing("2025-05-03", sh.ToString(), "0"));
            // The next check passes two stores. The second store has no rows, so its true answer
            // comes from sh, which is passed second.
            Assert.True(WyglClass.MonthClosing.IsThisMonthClosing("2025-04-30", sh.ToString(), "0"));
            // The second store house counts too (transfers check both ends).
            Assert.True(WyglClass.MonthClosing.IsThisMonthClosing("2025-04-30", other.ToString(), sh.ToString()));
        }

        [Fact]
        public void AutoMonthClosingClosesLastMonth()
        {
            // Opened but unclosed rows for last month and for this month of one department.
            DateTime last = DateTime.Now.AddMonths(-1);
            Closing("SHAUTO", last, 0);
            Closing("SHAUTO", DateTime.Now, 0);

            // Not a closing day: nothing is closed.
            SetParam("30502007", "11", DateTime.Now.Day == 1 ? "2" : "1");
            // The closing day was set to a day other than today: "2" on the 1st, otherwise "1". A
            // run with an empty argument respects that and closes nothing.
            Assert.Equal(0, new StoreHouseAutoMonthClosing().AutoMonthClosing(""));

            // With the argument "sdcf", the run ignores the closing day and closes at least one
            // row.
            Assert.True(new StoreHouseAutoMonthClosing().AutoMonthClosing("sdcf") >= 1);
            DataTable dt = Query("select ClosingMonth, IsClosing from System_MonthClosing where DepartmentID='SHAUTO' order by ClosingYear, ClosingMonth");
            // Rows are ordered by year and month: last month is now closed, and this month is
            // still open.
            Assert.Equal("1", dt.Rows[0]["IsClosing"].ToString());
            Assert.Equal("0", dt.Rows[1]["IsClosing"].ToString());
            // A second forced run finds nothing left to close and answers 0.
            Assert.Equal(0, new StoreHouseAutoMonthClosing().AutoMonthClosing("sdcf"));
            SetParam("30502007", "11", null);
        }

        /// <summary>
        /// Writes a stock-in header (9001) that points at fromBillId (0 for none), then one line
        /// per material / order-number pair, and returns the header's ID.
        /// </summary>
        static long NewBill(string billNo, long fromBillId, params object[] materialOrderPairs)
        {
            Exec("insert into SH_StoreHouseBill (BillNo,BusinessFlag,FromBillId) values (@b,'9001',@f)", "@b", billNo, "@f", fromBillId);
            long id = Convert.ToInt64(Query("select ID from SH_StoreHouseBill where BillNo=@b", "@b", billNo).Rows[0][0]);
            // Each line gets amount -2, tax rate '3' and its order number. BackflushDetailId is
            // the highest existing line id of the same material. For example, NewBill("JC-HC-77",
            // inBill, 7701L, "PO-1") links to the 7701 line written for JC-RK-77.
            for (int i = 0; i < materialOrderPairs.Length; i += 2)
                Exec("insert into SH_StoreHouseBillDetail (StoreHouseBillID,MaterialID,Amount,TaxRate,JCOrderNo,BackflushDetailId) values (@id,@m,-2,'3',@o," +
                    "(select max(ID) from SH_StoreHouseBillDetail where MaterialID=@m))", "@id", id, "@m", materialOrderPairs[i], "@o", materialOrderPairs[i + 1]);
            return id;
        }

        /// <summary>The central-procurement platform's stand-in on this machine, switched on (params 30502009/1-3).</summary>
        static void JcPlatformOn()
        {
            // Starts the HTTP listener on the configured port and returns its base address, which
            // the two JC routes are appended to.
            string url = StubListener.StubHttpHost.Start(int.Parse(System.Configuration.ConfigurationManager.AppSettings["PushStubPort"]));
            StubJCPlatform.JcPlatform.Register("/jc/inbound", "/jc/red");
            // Turns the sync on; the next two parameters hold the receipt route and the red-offset
            // route.
            SetParam("30502009", "1", "1");
            SetParam("30502009", "2", url + "/jc/inbound");
            SetParam("30502009", "3", url + "/jc/red");
        }

        [Fact]
        public void CentralProcurementSync()
        {
            JcPlatformOn();

            // A JC-numbered receipt with two lines, for materials 7701 and 7702 under orders PO-1
            // and PO-2.
            long inBill = NewBill("JC-RK-77", 0, 7701L, "PO-1", 7702L, "PO-2");
            ReturnCode rc = new StoreHouseJCSync().InBillJCSync(inBill);
            Assert.Equal(100, rc.Code);
            // The platform now holds two receipt lines under the bill number.
            Assert.Equal(2, StubJCPlatform.JcPlatform.Receipts["JC-RK-77"].Count);

            // The red offset is sent under the original receipt's number with its order numbers.
            long red = NewBill("JC-HC-77", inBill, 7701L, "PO-1");
            // The red bill points back at JC-RK-77 through FromBillId.
            rc = new StoreHouseJCSync().RedBillJCSync(red);
            Assert.Equal(100, rc.Code);
            Assert.Equal("入库单JC-RK-77已红冲", rc.Summary);
            // The red line's -2 is recorded against material 7701 on the original receipt.
            Assert.Equal(-2, StubJCPlatform.JcPlatform.Receipts["JC-RK-77"][7701L]);

            // A receipt the platform does not know is refused; a bill not numbered JC is not sent.
            long unknown = NewBill("JC-HC-78", NewBill("JC-RK-78", 0), 7701L, "PO-1");
            // JC-RK-78 was never sent, so the platform refuses its offset with -100 and the
            // receipt-not-found message.
            rc = new StoreHouseJCSync().RedBillJCSync(unknown);
            Assert.Equal(-100, rc.Code);
            Assert.Equal("入库单JC-RK-78不存在", rc.Summary);
            // A bill number without the JC prefix is stopped with the not-central-procurement
            // message before anything is sent.
            Assert.Equal("不是集采入库单！", new StoreHouseJCSync().InBillJCSync(NewBill("RK-79", 0, 7701L, "")).Summary);
            // Only the on switch is cleared; the two route parameters are left in place.
            SetParam("30502009", "1", null);
        }

        [Fact]
        public void RepushFailedInterfaceCalls()
        {
            JcPlatformOn();
            long bill = NewBill("JC-RK-90", 0, 9001L, "PO-9");
            // Two failed, not yet re-pushed calls for the same bill: interface kind 1, which the
            // repush knows, and kind 9, which it does not.
            Exec("insert into SH_InterfaceLog (BillID,BillNo,BillType,InterfaceType,IsSuccess,IsRepushed) values (@b,'JC-RK-90',1,1,0,0)", "@b", bill);
            Exec("insert into SH_InterfaceLog (BillID,BillNo,BillType,InterfaceType,IsSuccess,IsRepushed) values (@b,'JC-RK-90',1,9,0,0)", "@b", bill);
            DataTable logs = new InterfaceRepush().LogList(" AND a.BillNo='JC-RK-90'");
            // LogList takes an extra WHERE fragment, and both rows match this bill number.
            Assert.Equal(2, logs.Rows.Count);

            // The scheduler's batch re-sends every failed call of a known kind.
            new InterfaceRepush().batchRepushFailed();
            // batchRepushFailed re-sent the kind-1 call, so the platform now has JC-RK-90.
            Assert.True(StubJCPlatform.JcPlatform.Receipts.ContainsKey("JC-RK-90"));

            // The kind-9 row's ID, taken from the listing above.
            long unknownKind = Convert.ToInt64(logs.Select("InterfaceType=9")[0]["ID"]);
            Assert.Equal("未找到相应的业务", new InterfaceRepush().RepushInterface(unknownKind).Summary);
            // An ID with no log row gives the no-data message.
            Assert.Equal("未找到数据", new InterfaceRepush().RepushInterface(-1).Summary);

            // The scheduled job (switched on by 30502011/2) re-sends the failed calls too.
            long later = NewBill("JC-RK-91", 0, 9101L, "PO-91");
            Exec("insert into SH_InterfaceLog (BillID,BillNo,BillType,InterfaceType,IsSuccess,IsRepushed) values (@b,'JC-RK-91',1,1,0,0)", "@b", later);
            // Turns the job on, and sets its last-run time in the past so the first run goes
            // ahead.
            SetParam("30502011", "2", "1");
            SetParam("30502011", "3", "2026-01-01 00:00:00");
            new InterfaceRepush().autobatchRepushFailed();
            // That run re-sent the kind-1 call for JC-RK-91.
            Assert.True(StubJCPlatform.JcPlatform.Receipts.ContainsKey("JC-RK-91"));
            // Within the hour of that run (30502011/3) the job does not run again.
            long again = NewBill("JC-RK-92", 0, 9201L, "PO-92");
            Exec("insert into SH_InterfaceLog (BillID,BillNo,BillType,InterfaceType,IsSuccess,IsRepushed) values (@b,'JC-RK-92',1,1,0,0)", "@b", again);
            // A second run straight after is skipped, so JC-RK-92 stays unsent.
            new InterfaceRepush().autobatchRepushFailed();
            Assert.False(StubJCPlatform.JcPlatform.Receipts.ContainsKey("JC-RK-92"));
            SetParam("30502011", "2", null);
            SetParam("30502011", "3", null);
            SetParam("30502009", "1", null);
        }

        [Fact]
        public void PayableBillPushToNC()
        {
            // Starts the listener and points 30502007/5, the payable endpoint, at the registered
            // route.
            string url = StubListener.StubHttpHost.Start(int.Parse(System.Configuration.ConfigurationManager.AppSettings["PushStubPort"]));
            StubNCPayable.NcPayableService.Register("/nc/payable");
            SetParam("30502007", "5", url + "/nc/payable");
            DataTable rows = new DataTable();
            // BillSubmit reads rows by these column names, so the table carries all of them as
            // string columns even though only a few are filled.
            foreach (string c in ("AdjustAllotReason AdjustAllotReasonCode AssetCode Balance BillDetailIDs BillID BillNo CostDeparmetID CostDeparmetName FinanceCompany InOutOpdate " +
                "IsAutoSyncNc MaterialCategory MoveInFinanceCompany MoveInNCProjectName NCBusinessClass NCBusinessDetail NCProjectName NCService NCServiceClass NCUsage NoTaxAmount " +
                "PushBillNo StoreHouseID StoreHouseName Supplier TaxRate Zdy12").Split(' '))
                rows.Columns.Add(c);
            // Two lines of one bill. NoTaxAmount is the gross divided by 1.13 and rounded to two
            // places: 113.00 gives 100.00 and 56.50 gives 50.00, matching TaxRate 13%.
            foreach (string amount in new[] { "113.00", "56.50" })
            {
                DataRow r = rows.NewRow();
                // IsAutoSyncNc "3" is split mode 3, where the lines go as one payable bill under
                // the bill's own number.
                r["BillNo"] = "RK-NC-1"; r["IsAutoSyncNc"] = "3"; r["Balance"] = amount; r["NoTaxAmount"] = (decimal.Parse(amount) / 1.13m).ToString("F2");
                r["TaxRate"] = "13%"; r["StoreHouseID"] = "1"; r["FinanceCompany"] = "F01"; r["InOutOpdate"] = "2026-11-03"; r["BillDetailIDs"] = "1";
                rows.Rows.Add(r);
            }
            // One payable bill of the stock-in lines, pushed under the bill's own number (split mode 3).
            Model.NCOutput o = new StoreHouseNCSync().BillSubmit(rows.Select(), 1, true);
            Assert.Equal("1", o.SuccessCode);
            // The message carries the payable number the listener assigned to RK-NC-1.
            Assert.Equal(StubNCPayable.NcPayableService.Bills["RK-NC-1"], o.Message);

            // Submitting the same rows again answers SuccessCode "0" with ErrCode 1001.
            o = new StoreHouseNCSync().BillSubmit(rows.Select(), 1, true);
            Assert.Equal("0", o.SuccessCode);
            Assert.Equal("1001", o.ErrCode);
            // An empty row set gives the nothing-to-sync message.
            Assert.Equal("无需要同步信息,请检查同步状态、同步信息、影像上传以及月结情况等", new StoreHouseNCSync().BillSubmit(new DataRow[0], 1, true).Message);
        }

        [Fact]
        public void PayableBillOfASupplierWithAnAmpersandReachesNCAndLinksBack()
        {
            string url = StubListener.StubHttpHost.Start(int.Parse(System.Configuration.ConfigurationManager.AppSettings["PushStubPort"]));
            StubNCPayable.NcPayableService.Register("/nc/payable");
            SetParam("30502007", "5", url + "/nc/payable");
            long sh = NewStoreHouse("SHAMP");
            // A real stock-in line in a new store, so the link lookup later in this test finds the
            // bill by its number.
            long line = StockIn(sh, NewMaterial("MAT-AMP-1"), "RK-AMP-1", 1, 113);
            DataTable rows = new DataTable();
            foreach (string c in ("AdjustAllotReason AdjustAllotReasonCode AssetCode Balance BillDetailIDs BillID BillNo CostDeparmetID CostDeparmetName FinanceCompany InOutOpdate " +
                "IsAutoSyncNc MaterialCategory MoveInFinanceCompany MoveInNCProjectName NCBusinessClass NCBusinessDetail NCProjectName NCService NCServiceClass NCUsage NoTaxAmount " +
                "PushBillNo StoreHouseID StoreHouseName Supplier TaxRate Zdy12").Split(' '))
                rows.Columns.Add(c);
            DataRow r = rows.NewRow();
            r["BillNo"] = "RK-AMP-1"; r["IsAutoSyncNc"] = "3"; r["Balance"] = "113.00"; r["NoTaxAmount"] = "100.00"; r["TaxRate"] = "13%";
            r["StoreHouseID"] = sh.ToString(); r["FinanceCompany"] = "F01"; r["InOutOpdate"] = "2026-11-03"; r["BillDetailIDs"] = line.ToString();
            // A supplier name containing an ampersand and a department name containing angle
            // brackets; the submit still succeeds and the listener records the bill.
            r["Supplier"] = "张&李建材"; r["CostDeparmetName"] = "工程部<二组>";
            rows.Rows.Add(r);
            Model.NCOutput o = new StoreHouseNCSync().BillSubmit(rows.Select(), 1, true);
            Assert.Equal("1", o.SuccessCode);
            Assert.Equal(StubNCPayable.NcPayableService.Bills["RK-AMP-1"], o.Message);

            // NC's link to the pushed bill opens the stock-in bill's page.
            Exec("insert into System_Users (UserID,UserName,Account) values (3402,'NC查看','ncviewer2')");
            // 30502007/8 names the account NC views bills through; the user row above gives it an
            // ID.
            SetParam("30502007", "8", "ncviewer2");
            ReturnCode rc = new StoreHouseNCSync().NCGetBillURL("RK-AMP-1");
            Assert.Equal(100, rc.Code);
            // The link opens the stock-in detail page in view mode for this bill's ID.
            Assert.Contains("/StoreHouseManagement/MaterialStoreHouseBillDetail.aspx?func=view&ID=" + BillId("RK-AMP-1") + "&", rc.ReturnData.ToString());
            SetParam("30502007", "8", null);
            SetParam("30502007", "5", null);
        }

        [Fact]
        public void AssetCodesUsedOnOtherBills()
        {
            // A header with no lines, then one line carrying asset code ZC-0001.
            long bill = NewBill("CK-AS-1", 0);
            Exec("insert into SH_StoreHouseBillDetail (StoreHouseBillID,MaterialID,AssetCode) values (@b,1,'ZC-0001')", "@b", bill);
            StoreHouseBillNew split = new StoreHouseBillNew();
            // Given some other bill's id, this bill's line counts, so a code in the list is
            // already taken. Given the bill's own id, its lines are excluded and the same list
            // comes back free.
            Assert.True(split.CheckIsExistAssetCode("'ZC-0002','ZC-0001'", bill + 1));
            // The bill's own lines do not count, so a bill can be split again.
            Assert.False(split.CheckIsExistAssetCode("'ZC-0002','ZC-0001'", bill));
        }

        [Fact]
        public void AssetCardsPushToNC()
        {
            string url = StubListener.StubHttpHost.Start(int.Parse(System.Configuration.ConfigurationManager.AppSettings["PushStubPort"]));
            // Add and delete routes for asset cards; 30502007/9 points at the add route.
            StubNCAsset.NcAssetService.Register("/nc/asset/add", "/nc/asset/del");
            SetParam("30502007", "9", url + "/nc/asset/add");
            // Name rows the push looks up: business class AB1, business detail AD1 and material
            // category 5, all of which the bill and its lines reference below.
            Exec("insert into System_ParamValue (ParamTypeID,ParamValueID,ParamValue,ParamValueName) values ('3050202008','1','AB1','日常经营'),('3050202009','1','AD1','物资领用'),('3050200525','5','5','低值易耗品')");
            Exec("insert into System_Department (DepartmentID,DepartmentName,AncestorName) values ('ASD1','工程部','工程部')");
            long sh = NewStoreHouse("SHASSET");
            // Gives the store a finance company, an NC project and sync mode 1.
            Exec("update SH_StoreHouse set FinanceCompany='F01',NCProjectName='一期',IsAutoSyncNc=1 where ID=@id", "@id", sh);
            Exec("insert into SH_Material (MaterialCode,MaterialName,Spec) values ('MAT-AS-1','梯子','2米')");
            long material = Convert.ToInt64(Query("select ID from SH_Material where MaterialCode='MAT-AS-1'").Rows[0][0]);
            Exec("insert into SH_StoreHouseBill (BillNo,StoreHouseID,BusinessFlag,DrawDepartmentID,NCBusinessClassCode,NCBusinessDetailCode,InOutOpdate) values ('CK-AS-9',@s,'9005','ASD1','AB1','AD1','2026-11-05')", "@s", sh);
            long bill = Convert.ToInt64(Query("select ID from SH_StoreHouseBill where BillNo='CK-AS-9'").Rows[0][0]);
            // Two category-5 lines, each with its own asset code, 113 gross and 100 without tax.
            foreach (string code in new[] { "ZC-9001", "ZC-9002" })
                Exec("insert into SH_StoreHouseBillDetail (StoreHouseBillID,MaterialID,MaterialCategory,AssetCode,Balance,NoTaxAmount) values (@b,@m,5,@c,113,100)", "@b", bill, "@m", material, "@c", code);

            // One asset card per category 4/5 line, logged as a successful push.
            Model.NCOutput o = new StoreHouseNCAssetSync().OutBillSubmit(bill, true);
            Assert.Equal("1", o.SuccessCode);
            // One card per asset code, each recorded against the bill number.
            Assert.Equal("CK-AS-9", StubNCAsset.NcAssetService.Cards["ZC-9002"]);
            Assert.Equal("1", Query("select IsSuccess from SH_NCSyncLog where PushBillNo='CK-AS-9'").Rows[0][0].ToString());
            DataTable pushed = Query("select NCSyncStatus,FSUploadStatus,PushNCBillNo from SH_StoreHouseBill where ID=" + bill);
            // The bill is marked NCSyncStatus 3 and FSUploadStatus 2, and PushNCBillNo is set to
            // its own number.
            Assert.Equal("3", pushed.Rows[0]["NCSyncStatus"].ToString());
            Assert.Equal("2", pushed.Rows[0]["FSUploadStatus"].ToString());
            Assert.Equal("CK-AS-9", pushed.Rows[0]["PushNCBillNo"].ToString());

            // Pushed again, NC answers that the cards exist; the push is logged as done, not failed.
            o = new StoreHouseNCAssetSync().OutBillSubmit(bill, true);
            // The listener answers that the first code already exists. That message is passed
            // back, and no failed log row is written.
            Assert.Equal("资产编码ZC-9001已存在", o.Message);
            Assert.Equal(0, Count("select count(*) from SH_NCSyncLog where PushBillNo='CK-AS-9' and IsSuccess=0"));
            // Bill -1 has no asset lines, so nothing is pushed.
            Assert.Equal("没有需要推送NC的资产信息", new StoreHouseNCAssetSync().OutBillSubmit(-1, true).Message);

            // A returned asset is written off in NC (param 30502007/10) and the return marked pushed.
            SetParam("30502007", "10", url + "/nc/asset/del");
            // Name row for reduce type 1, which the return line below uses.
            Exec("insert into System_ParamValue (ParamTypeID,ParamValueID,ParamValue,ParamValueName) values ('3050202015','1','1','报废')");
            Exec("insert into SH_Material_Returned (ReturnBillNo,IsCheck,ReturnDate) values ('TL-AS-9',1,'2026-11-20')");
            long ret = Convert.ToInt64(Query("select ID from SH_Material_Returned where ReturnBillNo='TL-AS-9'").Rows[0][0]);
            // Returns one unit of the ZC-9001 line with reduce type 1.
            Exec("insert into SH_Material_Returned_Detail (ReturnedID,StoreHouseBillDetailID,Amount,ReduceType) select @r,ID,1,1 from SH_StoreHouseBillDetail where AssetCode='ZC-9001'", "@r", ret);
            // The return deletes card ZC-9001, leaves ZC-9002 in place and marks the return
            // NCSyncStatus 3.
            o = new StoreHouseNCAssetSync().ReturnBillSubmit(ret, true);
            Assert.Equal("1", o.SuccessCode);
            Assert.False(StubNCAsset.NcAssetService.Cards.ContainsKey("ZC-9001"));
            Assert.True(StubNCAsset.NcAssetService.Cards.ContainsKey("ZC-9002"));
            Assert.Equal("3", Query("select NCSyncStatus from SH_Material_Returned where ID=" + ret).Rows[0][0].ToString());

            // The scheduled asset push sends every approved stock-out with asset lines not yet pushed.
            Exec("insert into SH_StoreHouseBill (BillNo,StoreHouseID,BusinessFlag,IsCheck,DrawDepartmentID,NCBusinessClassCode,NCBusinessDetailCode,InOutOpdate) values ('CK-AS-10',@s,'9005',1,'ASD1','AB1','AD1','2026-11-06')", "@s", sh);
            // CK-AS-10 is approved (IsCheck 1) and has one unpushed category-5 line with a new
            // asset code.
            Exec("insert into SH_StoreHouseBillDetail (StoreHouseBillID,MaterialID,MaterialCategory,AssetCode,Balance,NoTaxAmount) values (@b,@m,5,'ZC-9010',113,100)", "@b", BillId("CK-AS-10"), "@m", material);
            // The batch run picks that bill up, pushes card ZC-9010 and marks the bill 3, as
            // OutBillSubmit did for CK-AS-9.
            new StoreHouseNCAssetSync().batchSubmit(true);
            Assert.Equal("CK-AS-10", StubNCAsset.NcAssetService.Cards["ZC-9010"]);
            Assert.Equal("3", Query("select NCSyncStatus from SH_StoreHouseBill where BillNo='CK-AS-10'").Rows[0][0].ToString());
        }

        [Fact]
        public void StockLookups()
        {
            long sh = NewStoreHouse("SHSTOCK");
            Exec("insert into SH_Material (MaterialCode,MaterialName) values ('MAT-ST-1','水泥')");
            long material = Convert.ToInt64(Query("select ID from SH_Material where MaterialCode='MAT-ST-1'").Rows[0][0]);
            // Batch B1 holds 10 with 3 frozen, so 7 are free.
            Exec("insert into SH_MaterialBalance (MaterialID,StoreHouseID,BatchNo,Amount,FreezeAmount,Balance,Price) values (@m,@s,'B1',10,3,100,10)", "@m", material, "@s", sh);
            // Batch B2 holds 4 with nothing frozen.
            Exec("insert into SH_MaterialBalance (MaterialID,StoreHouseID,BatchNo,Amount,Balance,Price) values (@m,@s,'B2',4,40,10)", "@m", material, "@s", sh);
            StoreHouseBill bill = new StoreHouseBill();
            // Free stock of the batches is what unapproved issue bills have not frozen.
            Exec("insert into SH_MaterialBalance (MaterialID,StoreHouseID,BatchNo,Amount,FreezeAmount,Balance,Price) values (@m,@s,'B0',5,5,50,10)", "@m", material, "@s", sh);
            // Only batches with free stock come back, in ascending order: B1 and B2. B0 holds 5,
            // all frozen, so it is left out. B1's AvailableAmount is 10 - 3 = 7.
            DataTable batches = bill.QueryMaterialBatch(" AND b.MaterialCode='MAT-ST-1'", "ASC");
            Assert.Equal(new[] { "B1", "B2" }, batches.Rows.Cast<DataRow>().Select(r => r["BatchNo"].ToString()).ToArray());
            Assert.Equal(7m, Convert.ToDecimal(batches.Rows[0]["AvailableAmount"]));
            long issue = NewBill("CK-ST-1", 0);
            // An issue bill that draws 2 from B1 and 1.5 from B2.
            Exec("insert into SH_StoreHouseBillDetail (StoreHouseBillID,MaterialID,BatchNo,Amount,Balance) values (@b,@m,'B1',2,20),(@b,@m,'B2',1.5,15)", "@b", issue, "@m", material);
            // The material's amount on the bill is summed across its batches: 2 + 1.5 = 3.5. The
            // per-batch lookup returns B1's line with balance 20.
            Assert.Equal(3.5m, decimal.Parse(bill.GetMaterialAmount(issue.ToString(), "MAT-ST-1")));
            Assert.Equal(20m, Convert.ToDecimal(bill.GetMaterialByBatch(issue.ToString(), "MAT-ST-1", "B1").Rows[0]["Balance"]));
        }

        [Fact]
        public void MaterialQRCodePicture()
        {
            Material m = new Material();
            // Returns the path of the written file. Its first two bytes, 0xFF 0xD8, are the JPEG
            // start-of-image marker.
            string qr = m.GenerateMaterialQRCode("MAT-QR-1", "upload/QrCode/StoreHouseTests/", 1);
            byte[] jpeg = System.IO.File.ReadAllBytes(qr);
            Assert.Equal(0xFF, jpeg[0]);
            Assert.Equal(0xD8, jpeg[1]);

            // The bar code picture lands in upload/BarCode/Material under the application's folder, where the pages read it.
            Assert.Equal("MAT-BAR-1", m.GenerateMaterialQRCode("MAT-BAR-1"));
            // The one-argument form returns the code it was given and writes the picture under the
            // application base folder.
            string bar = System.IO.Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "upload", "BarCode", "Material", "MAT-BAR-1.jpg");
            jpeg = System.IO.File.ReadAllBytes(bar);
            Assert.Equal(0xFF, jpeg[0]);
            Assert.Equal(0xD8, jpeg[1]);
        }

        [Fact]
        public void BillPdfFromWordTemplate()
        {
            // A fresh temp folder for each run, written to 90100511/1, so a file left by an
            // earlier run cannot trigger the no-overwrite refusal below.
            string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "shpdf" + Guid.NewGuid().ToString("N"));
            SetParam("90100511", "1", folder);
            GeneratePDF gp = new GeneratePDF();
            // Loads the stock-in attachment template from the application folder.
            Aspose.Words.Document doc = new Aspose.Words.Document(AppDomain.CurrentDomain.BaseDirectory + @"\StoreHouseManagement\Template\入库单附件模板.doc");
            DataTable head = new DataTable();
            head.Columns.Add("BillNo");
            head.Rows.Add("RK-PDF-1");
            // Fills the document from the table's first row by column name, so the BillNo bookmark
            // takes RK-PDF-1.
            gp.SaveWordDocumentByAspose(doc, head);
            Assert.Equal("RK-PDF-1", doc.Range.Bookmarks["BillNo"].Text);

            // Writes the PDF under NcFile in the configured folder, records it against bill 8801
            // with type 1, and answers 100.
            ReturnCode rc = gp.SavePdf(doc, "RK-PDF-1.pdf", "RK-PDF-1", 8801, 1);
            Assert.Equal(100, rc.Code);
            byte[] pdf = System.IO.File.ReadAllBytes(System.IO.Path.Combine(folder, "NcFile", "RK-PDF-1.pdf"));
            // Checked by the "%PDF" header every PDF file starts with.
            Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
            Assert.Equal("RK-PDF-1", gp.QueryGeneratePDF(8801, 1).Rows[0]["BillNo"].ToString());
            // A second PDF of the same name is not written over.
            Assert.Equal(-200, gp.SavePdf(doc, "RK-PDF-1.pdf", "RK-PDF-1", 8801, 1).Code);
            // Saving under the same name again answered -200 and left the first file in place.
            SetParam("90100511", "1", null);
        }

        [Fact]
        public void StoreHouseNamesForPickList()
        {
            NewStoreHouse("SHPICK");
            // Lists store names; the store made for SHPICK is named SHSHPICK.
            DataTable dt = new StoreHouseBill().QueryStoreHouseName();
            Assert.Contains(dt.Rows.Cast<DataRow>(), r => r["StoreHouseName"].ToString() == "SHSHPICK");
            // Business kinds of the store house (subjects under 90), all or by direction.
            Exec("insert into Wygl_Charge_SysSubject (SubjectCode,SubjectName,ParentID,IsDebit) values ('9401','测试入库','90',0),('9402','测试出库','90',1),('9403','其他','91',1)");
            // Business kinds are the subjects whose ParentID is '90', so 9403, filed under '91',
            // is left out.
            string[] codes = new StoreHouseBill().QueryBusnissFlag().Rows.Cast<DataRow>().Select(r => r["SubjectCode"].ToString()).ToArray();
            Assert.Contains("9401", codes);
            Assert.Contains("9402", codes);
            Assert.DoesNotContain("9403", codes);
            // With "1", only the IsDebit kinds come back, so 9402 is listed and 9401 is not.
            codes = new StoreHouseBill().QueryBusnissFlag("1").Rows.Cast<DataRow>().Select(r => r["SubjectCode"].ToString()).ToArray();
            Assert.Contains("9402", codes);
            Assert.DoesNotContain("9401", codes);
        }

        [Fact]
        public void StockInBillHeaderWithStoreHouse()
        {
            long sh = NewStoreHouse("SHMAIN");
            Exec("insert into SH_StoreHouseBill (BillNo,StoreHouseID,BusinessFlag) values ('MAIN-1',@s,'9001')", "@s", sh);
            long id = Convert.ToInt64(Query("select ID from SH_StoreHouseBill where BillNo='MAIN-1'").Rows[0][0]);
            // The header query joins the store, so its name comes beside the bill number.
            DataTable dt = new StoreHouseBill().QueryInBillMain(id);
            Assert.Equal("MAIN-1", dt.Rows[0]["BillNo"].ToString());
            Assert.Equal("SHSHMAIN", dt.Rows[0]["StoreHouseName"].ToString());
            long mat = NewMaterial("MAT-MAIN-1");
            // One line: price 2, amount 3, balance 6, and 1.77 and 5.31 without tax.
            Exec("insert into SH_StoreHouseBillDetail (StoreHouseBillID,OrderID,MaterialID,BatchNo,Price,Amount,Balance,NoTaxPrice,NoTaxAmount) values (@b,1,@m,'MAIN-1',2,3,6,1.77,5.31)", "@b", id, "@m", mat);
            // The line query adds the material code; the Excel export for the bill's id carries
            // NoTaxAmount.
            DataTable lines = new StoreHouseBill().QueryDetail(" AND a.StoreHouseBillID=" + id);
            Assert.Equal("MAT-MAIN-1", lines.Rows[0]["MaterialCode"].ToString());
            Assert.Equal(3m, Convert.ToDecimal(lines.Rows[0]["Amount"]));
            DataTable excel = new StoreHouseBill().QueryOutListForExcel(id.ToString());
            Assert.Equal("MAIN-1", excel.Rows[0]["BillNo"].ToString());
            Assert.Equal(5.31m, Convert.ToDecimal(excel.Rows[0]["NoTaxAmount"]));
        }

        [Fact]
        public void WorkflowOnlyWhenBusinessStatusIsOne()
        {
            Exec("insert into WF_Business (BusinessCode,Status) values ('ST20-A',1),('ST20-B',0)");
            StoreHouseBill sb = new StoreHouseBill();
            // Only a business code with Status 1 turns the workflow on; status 0 and an unknown
            // code both answer false.
            Assert.True(sb.IsBPM("ST20-A"));
            Assert.False(sb.IsBPM("ST20-B"));
            Assert.False(sb.IsBPM("ST20-C"));
        }

        [Fact]
        public void BuyTypeCheckBoxesFromParams()
        {
            // Removes every buy-type entry first, so only the two inserted ones get bound.
            Exec("delete from System_ParamValue where ParamTypeID='30502001'");
            Exec("insert into System_ParamValue (ParamTypeID,ParamValueID,ParamValue,ParamValueName,OrderID) values ('30502001','1','11','集采',1),('30502001','2','12','自采',2)");
            System.Web.UI.WebControls.PlaceHolder ph = new System.Web.UI.WebControls.PlaceHolder();
            new StoreHouseBill().BindBuyType(ph);
            // BindBuyType adds literal controls. Their text is joined so the test can search for
            // each checkbox id BuyType_<value> followed by its label.
            string html = string.Concat(ph.Controls.Cast<System.Web.UI.Control>().Select(c => ((System.Web.UI.LiteralControl)c).Text));
            Assert.Contains("id=\"BuyType_11\"><Label for=\"BuyType_11\">集采</Label>", html);
            Assert.Contains("id=\"BuyType_12\"><Label for=\"BuyType_12\">自采</Label>", html);
            Exec("delete from System_ParamValue where ParamTypeID='30502001'");
        }

        [Fact]
        public void InterfaceLogKeepsOnlyNewestCallUnrepushed()
        {
            CommonHandler h = new CommonHandler();
            // Two failed calls for the same bill, type and interface, written one after the other.
            foreach (string msg in new[] { "first", "second" })
                h.InsertInterfaceLog(new Model.SHInterfaceLogE { BillID = 2801, BillNo = "RK-LOG-1", BillType = 1, InterfaceType = 1, RequestMsg = msg,
                    RequestTime = DateTime.Now, ResponseTime = DateTime.Now, IsSuccess = 0 });
            DataTable dt = Query("select RequestMsg, IsRepushed from SH_InterfaceLog where BillID=2801 order by ID");
            Assert.Equal(2, dt.Rows.Count);
            // Writing the second call marks the first as re-pushed (1). Only the newest call,
            // still 0, is then picked up by a later repush.
            Assert.Equal("1", dt.Rows[0]["IsRepushed"].ToString());
            Assert.Equal("0", dt.Rows[1]["IsRepushed"].ToString());
            Assert.Equal("second", dt.Rows[1]["RequestMsg"].ToString());
        }

        [Fact]
        public void NCReturnMessagesGoToNC()
        {
            // Return log rows with natures 1 and 2, read back in time order with their names.
            Exec("insert into System_NcReturnLog (DocNo,BillType,ReNature,ReTime) values ('RK-RET-1','1','1','2026-11-01'),('RK-RET-1','1','2','2026-11-02')");
            DataTable dt = new StoreHouseNCSync().getNCReturnLog("1", "RK-RET-1");
            Assert.Equal(new[] { "非关键信息错误", "关键信息错误" }, dt.Rows.Cast<DataRow>().Select(r => r["ReNatureName"].ToString()).ToArray());

            // The newest unpushed return message of a pushed bill goes to NC's return service, and is then marked pushed.
            string url = StubListener.StubHttpHost.Start(int.Parse(System.Configuration.ConfigurationManager.AppSettings["PushStubPort"]));
            // The return-message route; 30502007/7 points at it.
            StubNCReturnMessage.NcReturnMessageService.Register("/nc/return");
            SetParam("30502007", "7", url + "/nc/return");
            // RK-RET-2 was pushed under AP-RET-2 and is flagged for a return re-push.
            Exec("insert into SH_StoreHouseBill (BillNo,PushNCBillNo,RepushNCReturnFlag) values ('RK-RET-2','AP-RET-2',1)");
            Exec("insert into System_NcReturnLog (DocNo,BillType,Type,ReDetails,RePerson,ReNature,ReTime,IsPushed) values " +
                "('AP-RET-2','2','F1-Cxx-01','金额不符','审核员','2','2026-11-01',0),('AP-RET-2','2','F1-Cxx-01','附件缺失','审核员','1','2026-11-02',0)");
            // Only the newest unpushed message, 附件缺失 from the later day, is sent, with its Type as
            // the bill type. It is then marked pushed, and the bill's flag is cleared.
            Assert.Equal(100, new StoreHouseNCSync().SubmitReturnToNC("AP-RET-2").Code);
            StubNCReturnMessage.NcReturnMessageService.ReturnMessage sent = StubNCReturnMessage.NcReturnMessageService.Messages["AP-RET-2"].Single();
            Assert.Equal("附件缺失", sent.Details);
            Assert.Equal("F1-Cxx-01", sent.BillType);
            Assert.Equal("1", Query("select IsPushed from System_NcReturnLog where DocNo='AP-RET-2' and ReDetails='附件缺失'").Rows[0][0].ToString());
            Assert.Equal("0", Query("select RepushNCReturnFlag from SH_StoreHouseBill where BillNo='RK-RET-2'").Rows[0][0].ToString());

            // A message NC refuses (no bill type) leaves the bill flagged for a re-push.
            Exec("insert into SH_StoreHouseBill (BillNo,PushNCBillNo,RepushNCReturnFlag) values ('RK-RET-3','AP-RET-3',0)");
            // This message has no Type, so the service refuses it. The call answers -100, and the
            // bill is flagged for a re-push.
            Exec("insert into System_NcReturnLog (DocNo,BillType,ReDetails,ReNature,ReTime,IsPushed) values ('AP-RET-3','2','税率错误','2','2026-11-01',0)");
            Assert.Equal(-100, new StoreHouseNCSync().SubmitReturnToNC("AP-RET-3").Code);
            Assert.Equal("1", Query("select RepushNCReturnFlag from SH_StoreHouseBill where BillNo='RK-RET-3'").Rows[0][0].ToString());
            SetParam("30502007", "7", null);
        }

        [Fact]
        public void NCDateRollMovesLastMonthsUnpushedBillsToToday()
        {
            long roll = NewStoreHouse("SHROLL");
            long keep = NewStoreHouse("SHROLL2");
            // Store roll pushes with images (IsAutoSyncNc 2); store keep uses mode 1.
            Exec("update SH_StoreHouse set IsAutoSyncNc=2 where ID=@s", "@s", roll);
            Exec("update SH_StoreHouse set IsAutoSyncNc=1 where ID=@s", "@s", keep);
            // The fifth day of last month: the first of this month, back one month, then four days
            // on.
            DateTime last = DateTime.Today.AddDays(1 - DateTime.Today.Day).AddMonths(-1).AddDays(4);
            // ROLL-1 is unpushed (0), ROLL-2 is already pushed (4), and ROLL-3 is unpushed but
            // belongs to the mode-1 store.
            Exec("insert into SH_StoreHouseBill (BillNo,StoreHouseID,BusinessFlag,NCSyncStatus,InOutOpdate) values ('ROLL-1',@r,'9001',0,@d),('ROLL-2',@r,'9001',4,@d),('ROLL-3',@k,'9001',0,@d)",
                "@r", roll, "@k", keep, "@d", last);
            // A return of ROLL-1 at status 6, also dated last month.
            Exec("insert into SH_Material_Returned (ReturnBillNo,BillNo,NCSyncStatus,ReturnDate) values ('TL-ROLL-1','ROLL-1',6,@d)", "@d", last);

            // A store house whose bills go to NC with an image: last month's unpushed bills and returns move to today; pushed ones and other stores' stay.
            Assert.Equal(100, new StoreHouseNCUpdateTimeSync().AutoUpdateTime("sdcf"));
            Func<string, DateTime> date = no => Convert.ToDateTime(Query("select InOutOpdate from SH_StoreHouseBill where BillNo=@b", "@b", no).Rows[0][0]).Date;
            // Only ROLL-1 and its return move to today; ROLL-2 and ROLL-3 keep the fifth of last
            // month.
            Assert.Equal(DateTime.Today, date("ROLL-1"));
            Assert.Equal(last, date("ROLL-2"));
            Assert.Equal(last, date("ROLL-3"));
            Assert.Equal(DateTime.Today, Convert.ToDateTime(Query("select ReturnDate from SH_Material_Returned where ReturnBillNo='TL-ROLL-1'").Rows[0][0]).Date);
        }

        [Fact]
        public void ShopReturnAlreadyBookedIsReturnedAsIs()
        {
            // A red bill (9011) already booked for return order REV-1.
            Exec("insert into SH_StoreHouseBill (BillNo,BusinessFlag,DeliveryOrderCode) values ('HC-EC-1','9011','REV-1')");
            ReturnCode rc = new StoreHouseBill().InsertEStoreHouseReturnBill(new Model.ECommerceReturnBillEntity { reverseOrderCode = "REV-1", deliveryOrderCode = "DO-1" });
            // The three look-ups go in one multi-statement batch: a bill already booked for the return order is returned as it is.
            Assert.Equal(100, rc.Code);
            Assert.Equal("HC-EC-1", rc.ReturnData);
            // There is still a single 9011 bill for REV-1, so nothing new was written.
            Assert.Equal(1, Count("select count(*) from SH_StoreHouseBill where BusinessFlag='9011' and DeliveryOrderCode='REV-1'"));
        }

        [Fact]
        public void ApprovedLossBillIsNotDeleted()
        {
            SetParam("30502020", "4", null);
            long sh = NewStoreHouse("SHDEL");
            // An approved loss bill (9007, IsCheck 1).
            Exec("insert into SH_StoreHouseBill (BillNo,StoreHouseID,BusinessFlag,IsCheck,InOutOpdate) values ('BS-DEL-1',@s,'9007',1,'2026-11-03')", "@s", sh);
            long loss = Convert.ToInt64(Query("select ID from SH_StoreHouseBill where BillNo='BS-DEL-1'").Rows[0][0]);
            // deleteLoss answers -99, and the bill stays.
            Assert.Equal(-99, new StoreHouseBill().deleteLoss(loss.ToString()));
            Assert.Equal(1, Count("select count(*) from SH_StoreHouseBill where BillNo='BS-DEL-1'"));
        }

        [Fact]
        public void TransferRefusedWhenReceivingStoreMonthClosed()
        {
            SetParam("30502020", "4", "1");
            long from = NewStoreHouse("SHMVOUT");
            long to = NewStoreHouse("SHMVIN");
            // Only the receiving store's department has the month closed. The transfer is still
            // refused with -1, and no bill is written.
            Closing("SHMVIN", new DateTime(2026, 8, 1), 1);
            Assert.Equal(-1, new StoreHouseBill().addMoveBill("DB-MV-1", true, "2026-08-10", from.ToString(), to.ToString(), "1", "1", "1", "", new string[0], "0", "", "", ""));
            Assert.Equal(0, Count("select count(*) from SH_StoreHouseBill where BillNo='DB-MV-1'"));
            SetParam("30502020", "4", null);
        }

        [Fact]
        public void LossEditRefusedInClosedMonth()
        {
            SetParam("30502020", "4", "1");
            long sh = NewStoreHouse("SHLUPD");
            Closing("SHLUPD", new DateTime(2026, 9, 1), 1);
            Exec("insert into SH_StoreHouseBill (BillNo,StoreHouseID,BusinessFlag,IsCheck,Remark) values ('BS-UPD-1',@s,'9007',0,'old')", "@s", sh);
            long loss = Convert.ToInt64(Query("select ID from SH_StoreHouseBill where BillNo='BS-UPD-1'").Rows[0][0]);
            // updateLoss in the closed month answers -1, and the remark stays "old".
            Assert.Equal(-1, new StoreHouseBill().updateLoss(loss.ToString(), "BS-UPD-1", "2026-09-10", sh.ToString(), "1", "1", "", "new", new string[0], "1"));
            Assert.Equal("old", Query("select Remark from SH_StoreHouseBill where ID=@i", "@i", loss).Rows[0][0].ToString());
            SetParam("30502020", "4", null);
        }

        [Fact]
        public void StockInEditRefusedWhenLastMonthOpen()
        {
            SetParam("30502020", "4", null);
            // Bills wait for approval (30502010/1 = 1). The month checks stay off while the bill
            // is first written.
            SetParam("30502010", "1", "1");
            long sh = NewStoreHouse("SHINUPD");
            NewMaterial("MAT-UPD-1");
            Assert.Equal(100, new StoreHouseBill().add("RK-UPD-1", true, "0", "2026-10-10", "9001", sh.ToString(), "0", "", "0", "1", "1", "1", "old", "",
                new[] { "0&MAT-UPD-1&&2&1&2&&&0&&&&1.77&13" }, "", "1", 0, "", ""));
            long bill = BillId("RK-UPD-1");
            SetParam("30502020", "4", "1");
            Closing("SHINUPD", new DateTime(2026, 9, 1), 0);
            // With the checks on and September opened but not closed, an October edit finds last
            // month open and answers -2. The remark stays "old".
            Assert.Equal(-2, new StoreHouseBill().update(bill.ToString(), "RK-UPD-1", "2026-10-10", "", "", "1", "9001", sh.ToString(), "0", "", "0", "1", "1", "", "new",
                new string[0], "", "", 1, "0", "", "", ""));
            Assert.Equal("old", Query("select Remark from SH_StoreHouseBill where ID=@i", "@i", bill).Rows[0][0].ToString());
            SetParam("30502020", "4", null);
            SetParam("30502010", "1", null);
        }

        [Fact]
        public void BillListShowsApplyBuyBillNo()
        {
            long sh = NewStoreHouse("SHLIST");
            Exec("insert into SH_MaterialApplyBuyBill (ID,BillNo) values (9101,'QG-LIST-1')");
            Exec("insert into SH_StoreHouseBill (BillNo,StoreHouseID,BuyBillID,BusinessFlag,InOutOpdate) values ('LIST-1',@s,9101,'9001','2026-11-05')", "@s", sh);
            // The paged list joins the apply-buy bill number and the store name to each bill.
            DataTable dt = new StoreHouseBill().QueryByPage(" AND a.BillNo='LIST-1'", 1, 1, 10);
            Assert.Single(dt.Rows);
            Assert.Equal("QG-LIST-1", dt.Rows[0]["BuyBillNo"].ToString());
            Assert.Equal("SHSHLIST", dt.Rows[0]["StoreHouseName"].ToString());
            // The full list, its paged forms (rows and count), and transfers of the store houses the user manages.
            Assert.Equal("QG-LIST-1", new StoreHouseBill().Query(" AND a.BillNo='LIST-1'").Rows[0]["ApplyBuyBillNo"].ToString());
            DataSet page = new StoreHouseBill().QueryBillByPage(" AND a.BillNo='LIST-1'", 1, 1, 10);
            Assert.Equal("LIST-1", page.Tables[0].Rows[0]["BillNo"].ToString());
            // The second table of the paged set holds the total count, here 1.
            Assert.Equal(1, Convert.ToInt32(page.Tables[1].Rows[0][0]));
            Exec("delete from System_UserPermission where UserID=1");
            // Gives user 1 a managed-department list that holds the quoted code SHLIST.
            Exec("insert into System_UserPermission (UserID,ManageDepartmentsID) values (1,'''SHLIST''')");
            long to = NewStoreHouse("SHLIST2");
            Exec("insert into SH_StoreHouseBill (BillNo,StoreHouseID,InStoreHouseID,BusinessFlag) values ('DB-LIST-1',@s,@t,'9008'),('DB-LIST-1_1',@t,@s,'9009')", "@s", sh, "@t", to);
            // Both halves of the transfer come back, and the out half carries the sending store's
            // name.
            DataTable moves = new StoreHouseBill().QueryMoveBill(" AND a.BillNo LIKE 'DB-LIST-%'", " AND a.BillNo LIKE 'DB-LIST-%'");
            Assert.Equal(new[] { "DB-LIST-1", "DB-LIST-1_1" }, moves.Rows.Cast<DataRow>().Select(r => r["BillNo"].ToString()).OrderBy(b => b).ToArray());
            Assert.Equal("SHSHLIST", moves.Rows.Cast<DataRow>().First(r => r["BillNo"].ToString() == "DB-LIST-1")["MoveOutStoreHouseName"].ToString());
            Exec("delete from System_UserPermission where UserID=1");

            // A user managing departments sees only the bills of store houses of the departments granted to him.
            Exec("insert into SH_StoreHouseBill (BillNo,StoreHouseID,BusinessFlag,InOutOpdate) values ('LIST-2',@t,'9001','2026-11-05')", "@t", to);
            Exec("insert into System_UserDepartmentRight (UserID,DepartmentID) values (1,'SHLIST')");
            // With ManageDepartmentsID in the session and a department right for SHLIST, LIST-2 is
            // hidden because it belongs to the SHLIST2 store.
            System.Web.HttpContext.Current.Session["ManageDepartmentsID"] = "SHLIST";
            page = new StoreHouseBill().QueryBillByPage(" AND a.BillNo IN ('LIST-1','LIST-2')", 0, 1, 10);
            Assert.Equal(new[] { "LIST-1" }, page.Tables[0].Rows.Cast<DataRow>().Select(r => r["BillNo"].ToString()).ToArray());
            Assert.Equal(new[] { "LIST-1" }, new StoreHouseBill().Query(" AND a.BillNo IN ('LIST-1','LIST-2')").Rows.Cast<DataRow>().Select(r => r["BillNo"].ToString()).ToArray());
            // Clears the session value and the right so later tests see the unrestricted lists.
            System.Web.HttpContext.Current.Session["ManageDepartmentsID"] = null;
            Exec("delete from System_UserDepartmentRight where UserID=1 and DepartmentID='SHLIST'");
        }

        [Fact]
        public void AutoSubmitOnAListedDayPushesApprovedStockInToNC()
        {
            string url = StubListener.StubHttpHost.Start(int.Parse(System.Configuration.ConfigurationManager.AppSettings["PushStubPort"]));
            StubNCPayable.NcPayableService.Register("/nc/payable");
            SetParam("30502007", "5", url + "/nc/payable");
            // Clears 30502007/6 so its setting cannot affect this run.
            SetParam("30502007", "6", null);
            long sh = NewStoreHouse("SHAUTO");
            // Split mode 3 for the store, with its finance company and NC project.
            Exec("update SH_StoreHouse set IsAutoSyncNc=3,FinanceCompany='F01',NCProjectName='项目A' where ID=@s", "@s", sh);
            long mat = NewMaterial("MAT-AUTO-1");
            long line = StockIn(sh, mat, "AUTO-RK-1", 10, 11.3m);
            // Ten units at 11.3 gross, 113 in all, of which 100 is without tax at 13%.
            Exec("update SH_StoreHouseBillDetail set TaxRate='13%',NoTaxAmount=100 where ID=" + line);
            Exec("update SH_StoreHouseBill set PurveyCompanyName='五金店',InOutOpdate=@d where BillNo='AUTO-RK-1'", "@d", DateTime.Today);
            // A draw of it and a return of that draw, both approved.
            long draw = DrawOut(sh, mat, "AUTO-RK-1", line, 4, 11.3m, "AUTO-CK-1");
            // Approves the draw of 4 units and dates it today.
            Exec("update SH_StoreHouseBill set IsCheck=1,InOutOpdate=@d where ID=@b", "@d", DateTime.Today, "@b", draw);
            Exec("update SH_StoreHouseBillDetail set TaxRate='13%',NoTaxAmount=40 where StoreHouseBillID=" + draw);
            Exec("insert into SH_Material_Returned (ReturnBillNo,BillNo,BillType,IsCheck,ReturnDate) values ('AUTO-TL-1','AUTO-CK-1',1,1,@d)", "@d", DateTime.Today);
            long ret = Convert.ToInt64(Query("select ID from SH_Material_Returned where ReturnBillNo='AUTO-TL-1'").Rows[0][0]);
            // The return gives back one unit of the draw: 11.3 gross, 10 without tax.
            Exec("insert into SH_Material_Returned_Detail (ReturnedID,StoreHouseBillDetailID,Amount,Balance,NoTaxAmount) select @r,ID,1,11.3,10 from SH_StoreHouseBillDetail where StoreHouseBillID=@b",
                "@r", ret, "@b", draw);
            // A transfer of it to another such store (out 9008, in 9009) and a red offset of it (9011), all approved.
            long sh2 = NewStoreHouse("SHAUTO2");
            // A second mode-3 store, the receiving end of the transfer.
            Exec("update SH_StoreHouse set IsAutoSyncNc=3,FinanceCompany='F02',NCProjectName='项目B' where ID=@s", "@s", sh2);
            Exec("insert into SH_StoreHouseBill (BillNo,StoreHouseID,InStoreHouseID,BusinessFlag,IsCheck,InOutOpdate,AdjustAllotReason) values ('DB-AUTO-1',@a,@b,'9008',1,@d,'2'),('DB-AUTO-1_1',@b,@a,'9009',1,@d,'2')",
                "@a", sh, "@b", sh2, "@d", DateTime.Today);
            Exec("insert into SH_StoreHouseBill (BillNo,StoreHouseID,InStoreHouseID,BusinessFlag,IsCheck,IsRed,InOutOpdate) values ('HC-AUTO-1',@a,@a,'9011',1,1,@d)", "@a", sh, "@d", DateTime.Today);
            // Transfer lines carry 2 units (22.6 gross, 20 net); the red line carries -1 (-11.3,
            // -10).
            foreach (string no in new[] { "DB-AUTO-1", "DB-AUTO-1_1", "HC-AUTO-1" })
                Exec("insert into SH_StoreHouseBillDetail (StoreHouseBillID,MaterialID,BatchNo,Price,Amount,Balance,NoTaxAmount,TaxRate) values (@b,@m,'AUTO-RK-1',11.3,@a,@v,@n,'13%')",
                    "@b", BillId(no), "@m", mat, "@a", no.StartsWith("HC") ? -1 : 2, "@v", no.StartsWith("HC") ? -11.3m : 22.6m, "@n", no.StartsWith("HC") ? -10 : 20);
            // The list of push days includes today's day number, so AutoSubmit runs today.
            SetParam("30502007", "4", "x," + DateTime.Now.Day);

            // On a listed day the approved stock-in of a store pushing bill by bill goes to NC as one payable bill under its own number;
            // the draw follows once its stock-in is in NC, and the return once its draw is.
            new StoreHouseNCSync().AutoSubmit();
            // The stock-in went to NC under its own number.
            Assert.True(StubNCPayable.NcPayableService.Bills.ContainsKey("AUTO-RK-1"));
            DataTable log = Query("select IsSuccess,ReturnMessage from SH_NCSyncLog where PushBillNo='AUTO-RK-1'");
            Assert.Equal("1", log.Rows[0]["IsSuccess"].ToString());
            // The log row records success, with NC's number as its ReturnMessage.
            Assert.Equal(StubNCPayable.NcPayableService.Bills["AUTO-RK-1"], log.Rows[0]["ReturnMessage"].ToString());
            // The bill is marked pushed (4) with NC's number on the bill and its lines.
            DataTable bill = Query("select NCSyncStatus,PushNCBillNo,NCBillNo from SH_StoreHouseBill where BillNo='AUTO-RK-1'");
            // The bill is marked pushed (4), with its own number as PushNCBillNo and NC's number
            // as NCBillNo.
            Assert.Equal("4", bill.Rows[0]["NCSyncStatus"].ToString());
            Assert.Equal("AUTO-RK-1", bill.Rows[0]["PushNCBillNo"].ToString());
            Assert.Equal(StubNCPayable.NcPayableService.Bills["AUTO-RK-1"], bill.Rows[0]["NCBillNo"].ToString());
            // The pushed line is marked too.
            Assert.Equal("1", Query("select NCSyncStatus from SH_StoreHouseBillDetail where ID=" + line).Rows[0][0].ToString());
            DataTable drawn = Query("select NCSyncStatus,PushNCBillNo from SH_StoreHouseBill where ID=" + draw);
            // The draw was pushed after its stock-in and is marked 4 under its own number.
            Assert.Equal("4", drawn.Rows[0]["NCSyncStatus"].ToString());
            Assert.Equal("AUTO-CK-1", drawn.Rows[0]["PushNCBillNo"].ToString());
            // The return went after its draw, under the return's number.
            Assert.True(StubNCPayable.NcPayableService.Bills.ContainsKey("AUTO-TL-1"));
            // Both transfer halves and the red bill are marked pushed.
            Assert.Equal(new[] { "4", "4", "4" }, Query("select NCSyncStatus from SH_StoreHouseBill where BillNo in ('DB-AUTO-1','DB-AUTO-1_1','HC-AUTO-1') order by BillNo")
                .Rows.Cast<DataRow>().Select(r => r[0].ToString()).ToArray());
            Assert.Equal("4", Query("select NCSyncStatus from SH_Material_Returned where ID=" + ret).Rows[0][0].ToString());
            SetParam("30502007", "4", null);
            SetParam("30502007", "5", null);
        }
    

        /// <summary>A material of its own; returns its ID.</summary>
        static long NewMaterial(string code)
        {
            // Name equals code and the category is 0, which is enough for the stock methods to
            // look the material up by code.
            Exec("insert into SH_Material (MaterialCode,MaterialName,Spec,Unit,MaterialCategory) values (@c,@c,'规格','个',0)", "@c", code);
            // Returns the new ID, read back by code.
            return Convert.ToInt64(Query("select ID from SH_Material where MaterialCode=@c", "@c", code).Rows[0][0]);
        }

        /// <summary>An approved stock-in bill (BillNo = batch) of one line and the stock it booked; returns the line's ID.</summary>
        static long StockIn(long storeHouse, long material, string batch, decimal amount, decimal price, int isEstimated = 0)
        {
            // The bill number doubles as the batch. The bill is approved, not red, dated in
            // November 2026, and marked estimated when isEstimated is 1.
            Exec("insert into SH_StoreHouseBill (BillNo,StoreHouseID,InStoreHouseID,BusinessFlag,IsCheck,IsEstimated,IsRed,InOutOpdate) values (@b,@s,@s,'9001',1,@e,0,'2026-11-02')",
                "@b", batch, "@s", storeHouse, "@e", isEstimated);
            long bill = Convert.ToInt64(Query("select ID from SH_StoreHouseBill where BillNo=@b", "@b", batch).Rows[0][0]);
            // Balance is amount × price, for example 10 at 2 giving 20. The no-tax price and
            // amount equal the gross ones with TaxRate '0'.
            Exec("insert into SH_StoreHouseBillDetail (StoreHouseBillID,OrderID,MaterialID,BatchNo,Price,Amount,Balance,NoTaxPrice,NoTaxAmount,TaxRate) " +
                "values (@id,1,@m,@b,@p,@a,@v,@p,@v,'0')", "@id", bill, "@m", material, "@b", batch, "@p", price, "@a", amount, "@v", amount * price);
            // Books the same amount, balance and price into the batch row with nothing frozen, as
            // an approved stock-in would.
            Exec("insert into SH_MaterialBalance (MaterialID,StoreHouseID,BatchNo,Amount,FreezeAmount,Balance,Price,MaterialCategory) values (@m,@s,@b,@a,0,@v,@p,0)",
                "@m", material, "@s", storeHouse, "@b", batch, "@a", amount, "@v", amount * price, "@p", price);
            // Returns the line's ID, the id that draws and offsets point back to.
            return Convert.ToInt64(Query("select ID from SH_StoreHouseBillDetail where StoreHouseBillID=@b", "@b", bill).Rows[0][0]);
        }

        /// <summary>An unapproved draw (stock-out 9005) of one line from a stock-in line, its units frozen; returns the bill's ID.</summary>
        static long DrawOut(long storeHouse, long material, string batch, long fromDetail, decimal amount, decimal price, string billNo)
        {
            // An unapproved stock-out (9005) header in the same store.
            Exec("insert into SH_StoreHouseBill (BillNo,StoreHouseID,InStoreHouseID,BusinessFlag,IsCheck,IsRed,InOutOpdate) values (@b,@s,@s,'9005',0,0,'2026-11-03')",
                "@b", billNo, "@s", storeHouse);
            long bill = Convert.ToInt64(Query("select ID from SH_StoreHouseBill where BillNo=@b", "@b", billNo).Rows[0][0]);
            // FromDetialID points at the stock-in line being drawn from, and the line's balance is
            // amount × price.
            Exec("insert into SH_StoreHouseBillDetail (StoreHouseBillID,OrderID,MaterialID,BatchNo,Price,Amount,Balance,NoTaxAmount,FromDetialID) values (@id,1,@m,@bt,@p,@a,@v,@v,@f)",
                "@id", bill, "@m", material, "@bt", batch, "@p", price, "@a", amount, "@v", amount * price, "@f", fromDetail);
            // Freezes the drawn units on the batch row. For example, drawing 4 from a batch of 10
            // gives {10,4,20,2}. If no row matches, nothing is frozen.
            Exec("update SH_MaterialBalance set FreezeAmount=FreezeAmount+@a where MaterialID=@m and StoreHouseID=@s and BatchNo=@b", "@a", amount, "@m", material, "@s", storeHouse, "@b", batch);
            return bill;
        }

        /// <summary>Amount, FreezeAmount, Balance and Price of a batch.</summary>
        static decimal[] Stock(long storeHouse, long material, string batch)
        {
            // Reads one batch row of the material in the store.
            DataTable dt = Query("select Amount,FreezeAmount,Balance,Price from SH_MaterialBalance where MaterialID=@m and StoreHouseID=@s and BatchNo=@b",
                "@m", material, "@s", storeHouse, "@b", batch);
            // null means the batch row does not exist, for example after a reversal removed an
            // emptied batch.
            if (dt.Rows.Count == 0) return null;
            // NULL columns read as 0, so the four-element array can be compared directly.
            return dt.Rows[0].ItemArray.Select(v => v is DBNull ? 0m : Convert.ToDecimal(v)).ToArray();
        }

        static long BillId(string billNo)
        {
            // Rows[0] throws when no bill has the number, and the first row wins when several do.
            return Convert.ToInt64(Query("select ID from SH_StoreHouseBill where BillNo=@b", "@b", billNo).Rows[0][0]);
        }

        [Fact]
        public void StockInBillIsWrittenWithItsStock()
        {
            // Approval at once, so add books the lines straight into stock.
            SetParam("30502010", "1", "0");
            long sh = NewStoreHouse("SHADD");
            NewMaterial("MAT-ADD-1");
            // With approval at once (30502010/1 = 0) the bill is written approved and its lines booked into stock under the bill's number.
            string[] lines = { "0&MAT-ADD-1&&2.5&4&10&门锁&&0&&2026-11-01&2027-11-01&8.85&13" };
            // The line's price 2.5, amount 4 and total 10 give stock {4,0,10,2.5}, and the bill's
            // own number becomes the batch.
            Assert.Equal(100, new StoreHouseBill().add("RK-ADD-1", true, "0", "2026-11-04", "9001", sh.ToString(), "0", "五金店", "0", "1", "1", "1", "备注", "FP-1",
                lines, "", "1", 0, "", ""));
            DataTable bill = Query("select ID,IsCheck,BusinessFlag,PurveyCompanyName from SH_StoreHouseBill where BillNo='RK-ADD-1'");
            Assert.Equal("1", bill.Rows[0]["IsCheck"].ToString());
            Assert.Equal("五金店", bill.Rows[0]["PurveyCompanyName"].ToString());
            DataTable line = Query("select BatchNo,Amount,Balance,TaxRate from SH_StoreHouseBillDetail where StoreHouseBillID=@b", "@b", bill.Rows[0]["ID"]);
            Assert.Equal("RK-ADD-1", line.Rows[0]["BatchNo"].ToString());
            Assert.Equal(4m, Convert.ToDecimal(line.Rows[0]["Amount"]));
            Assert.Equal(new[] { 4m, 0m, 10m, 2.5m }, Stock(sh, NewMaterialId("MAT-ADD-1"), "RK-ADD-1"));

            // A drawn number ("prefix&date&serial" in, the number made from it out) is the batch of the lines and of the stock alike.
            Assert.Equal(100, new StoreHouseBill().add("RKA&20261104&01", false, "0", "2026-11-04", "9001", sh.ToString(), "0", "", "0", "1", "1", "1", "", "",
                lines, "", "1", 0, "", ""));
            // The drawn number's parts are joined without the ampersands, giving RKA2026110401 as
            // both bill number and batch.
            Assert.Equal("RKA2026110401", Query("select d.BatchNo from SH_StoreHouseBillDetail d join SH_StoreHouseBill b on d.StoreHouseBillID=b.ID where b.BillNo='RKA2026110401'").Rows[0][0].ToString());
            Assert.Equal(new[] { 4m, 0m, 10m, 2.5m }, Stock(sh, NewMaterialId("MAT-ADD-1"), "RKA2026110401"));
            // A second add overload, with two extra text arguments and the rest shifted, books the
            // same way under RKB2026110401.
            Assert.Equal(100, new StoreHouseBill().add("RKB&20261104&01", false, "0", "2026-11-04", "", "", "0", "9001", sh.ToString(), "0", "", "0", "1", "1", "1", "", "",
                lines, "", 0, "", ""));
            Assert.Equal("RKB2026110401", Query("select d.BatchNo from SH_StoreHouseBillDetail d join SH_StoreHouseBill b on d.StoreHouseBillID=b.ID where b.BillNo='RKB2026110401'").Rows[0][0].ToString());
            Assert.Equal(new[] { 4m, 0m, 10m, 2.5m }, Stock(sh, NewMaterialId("MAT-ADD-1"), "RKB2026110401"));
            SetParam("30502010", "1", null);
        }

        static long NewMaterialId(string code)
        {
            // Looks up a material's ID by its code.
            return Convert.ToInt64(Query("select ID from SH_Material where MaterialCode=@c", "@c", code).Rows[0][0]);
        }

        [Fact]
        public void StockInApprovedThenReversed()
        {
            SetParam("30502010", "1", "1");
            long sh = NewStoreHouse("SHCHK");
            long mat = NewMaterial("MAT-CHK-1");
            string[] lines = { "0&MAT-CHK-1&&3&5&15&&&0&&&&13.27&13" };
            // Approval waits, so add answers 100 but leaves the bill unapproved.
            Assert.Equal(100, new StoreHouseBill().add("RK-CHK-2", true, "0", "2026-11-04", "9001", sh.ToString(), "0", "", "0", "1", "1", "1", "", "", lines, "", "1", 0, "", ""));
            string id = BillId("RK-CHK-2").ToString();
            StoreHouseBill sb = new StoreHouseBill();
            Assert.False(sb.IsBillCheck(id));
            // Nothing is booked into stock before approval.
            Assert.Null(Stock(sh, mat, "RK-CHK-2"));

            // Approval books the lines into stock; its reversal takes them out again (an emptied batch goes).
            Assert.Equal(100, sb.InBillCheck(id, "1", "1"));
            // Approval booked 5 units at 3, giving {5,0,15,3}.
            Assert.True(sb.IsBillCheck(id));
            Assert.Equal(new[] { 5m, 0m, 15m, 3m }, Stock(sh, mat, "RK-CHK-2"));
            // Reversing the approval removes those units again, and the emptied batch row is
            // deleted, so Stock returns null.
            Assert.Equal(100, sb.InBillUnCheck(id, "1"));
            Assert.False(sb.IsBillCheck(id));
            Assert.Null(Stock(sh, mat, "RK-CHK-2"));

            // Stock already drawn on cannot be reversed.
            Assert.Equal(100, sb.InBillCheck(id, "1", "1"));
            // Two units are frozen as if a draw had started.
            Exec("update SH_MaterialBalance set FreezeAmount=2 where MaterialID=@m", "@m", mat);
            // The reversal is refused with -5 while units are frozen, and the bill stays approved.
            Assert.Equal(-5, sb.InBillUnCheck(id, "1"));
            Assert.True(sb.IsBillCheck(id));
            SetParam("30502010", "1", null);
        }

        [Fact]
        public void StockInFromArrivalReceipt()
        {
            SetParam("30502010", "1", "0");
            // A numbering rule: prefix DHRK, four digits, starting from 0. The receipts below are
            // numbered DHRK0001, DHRK0002 and DHRK0003.
            Exec("insert into System_CodeRole (CodeTypeID,Prefix,DateFormat,Length,CurrentNo) values ('30502060','DHRK','',4,0)");
            long sh = NewStoreHouse("SHRECV");
            long mat = NewMaterial("MAT-RECV-1");
            Exec("insert into CRM_PurveyCompany (CompanyName) values ('到货供应商')");
            long purvey = Convert.ToInt64(Query("select max(ID) from CRM_PurveyCompany").Rows[0][0]);
            Exec("insert into SH_MaterialArrivalBill (BillNo,StoreHouseID,PurveyID) values ('DH-1',@s,@p)", "@s", sh, "@p", purvey);
            long arrival = Convert.ToInt64(Query("select ID from SH_MaterialArrivalBill where BillNo='DH-1'").Rows[0][0]);
            // The purchase line's price of 6 is the price the receipt books at.
            Exec("insert into SH_MaterialApplyBuyBillDetail (ID,MaterialApplyBuyBillID,Price) values (96001,0,6)");
            Exec("insert into SH_MaterialArrivalBillDetail (MaterialArrivalBillID,MaterialApplyBuyBillDetailID,MaterialID) values (@a,96001,@m)", "@a", arrival, "@m", mat);
            long arrivalLine = Convert.ToInt64(Query("select ID from SH_MaterialArrivalBillDetail where MaterialArrivalBillID=@a", "@a", arrival).Rows[0][0]);

            // Receives 3 units of the arrival line into stock as one receipt bill.
            ArrivalReceiveAddResultEntity r = new StoreHouseBill().AddByReceive(new ArrivalReceiveEntity { ArrivalBillID = arrival, ReceiveUserID = 1, Remark = "到货入库",
                DetailList = new System.Collections.Generic.List<ArrivalReceiveDetailEntity> { new ArrivalReceiveDetailEntity { BillDetailID = arrivalLine, MaterialID = mat, MaterialReceiveCount = 3 } } });
            Assert.Equal(100, r.Result.Code);
            // A receipt bill 9020 at the purchase price, booked into stock; the arrival line and bill are marked received.
            DataTable bill = Query("select BillNo,BusinessFlag,PurveyCompanyName from SH_StoreHouseBill where ArrivalBillID=@a", "@a", arrival);
            Assert.Equal("9020", bill.Rows[0]["BusinessFlag"].ToString());
            Assert.Equal("到货供应商", bill.Rows[0]["PurveyCompanyName"].ToString());
            // 3 units at the purchase price of 6 give a balance of 18, and the batch is the
            // receipt's number.
            Assert.Equal(new[] { 3m, 0m, 18m, 6m }, Stock(sh, mat, bill.Rows[0]["BillNo"].ToString()));
            Assert.Equal(3m, Convert.ToDecimal(Query("select MaterialReceiveCount from SH_MaterialArrivalBillDetail where ID=@i", "@i", arrivalLine).Rows[0][0]));
            // The arrival line records 3 received, and the arrival bill's CheckState becomes 1.
            Assert.Equal("1", Query("select CheckState from SH_MaterialArrivalBill where ID=@a", "@a", arrival).Rows[0][0].ToString());

            // Two more arrivals received in one call: each bill takes the next number of the rule.
            System.Collections.Generic.List<ArrivalReceiveEntity> more = new System.Collections.Generic.List<ArrivalReceiveEntity>();
            foreach (string no in new[] { "DH-2", "DH-3" })
            {
                Exec("insert into SH_MaterialArrivalBill (BillNo,StoreHouseID,PurveyID) values (@n,@s,@p)", "@n", no, "@s", sh, "@p", purvey);
                long a = Convert.ToInt64(Query("select ID from SH_MaterialArrivalBill where BillNo=@n", "@n", no).Rows[0][0]);
                Exec("insert into SH_MaterialArrivalBillDetail (MaterialArrivalBillID,MaterialApplyBuyBillDetailID,MaterialID) values (@a,96001,@m)", "@a", a, "@m", mat);
                more.Add(new ArrivalReceiveEntity { ArrivalBillID = a, ReceiveUserID = 1, DetailList = new System.Collections.Generic.List<ArrivalReceiveDetailEntity> { new ArrivalReceiveDetailEntity {
                    BillDetailID = Convert.ToInt64(Query("select ID from SH_MaterialArrivalBillDetail where MaterialArrivalBillID=@a", "@a", a).Rows[0][0]), MaterialID = mat, MaterialReceiveCount = 2 } } });
            }
            // Each arrival in the batch call returns its own result, both 100.
            Assert.Equal(new[] { 100, 100 }, new StoreHouseBill().BatchAddByReceive(more).Select(x => x.Result.Code).ToArray());
            // The three receipts took consecutive numbers from the rule.
            Assert.Equal(new[] { "DHRK0001", "DHRK0002", "DHRK0003" }, Query("select BillNo from SH_StoreHouseBill where StoreHouseID=@s order by ID", "@s", sh).Rows.Cast<DataRow>().Select(x => x["BillNo"].ToString()).ToArray());
            // The last receipt's 2 units at 6 give a balance of 12.
            Assert.Equal(new[] { 2m, 0m, 12m, 6m }, Stock(sh, mat, "DHRK0003"));
            SetParam("30502010", "1", null);
        }

        [Fact]
        public void DrawOutFreezesItsStock()
        {
            // Approval waits, and 30502020/22 is cleared.
            SetParam("30502010", "1", "1");
            SetParam("30502020", "22", null);
            long sh = NewStoreHouse("SHDRAW");
            long mat = NewMaterial("MAT-DRAW-1");
            long inLine = StockIn(sh, mat, "RK-DRAW-1", 10, 2);
            string summary;
            // Draw line fields: material id, code, batch, price 2, amount 4, two totals of 8,
            // remark, two zero flags, the stock-in line it draws from, and the drawer.
            string[] lines = { mat + "&MAT-DRAW-1&RK-DRAW-1&2&4&8&8&领用&0&0&" + inLine + "&张三" };
            Assert.Equal(100, new StoreHouseBill().addDrawOut("CK-DRAW-1", true, "2026-11-05", "9005", sh.ToString(), "0", "1", "0", "D01", "1", "1", "维修领用", lines,
                "", "", "", "", "", "张三", "", "", "", null, out summary));
            // The draw is written unapproved; its units stay in stock, frozen.
            DataTable line = Query("select d.Amount,d.Balance,d.FromDetialID,b.IsCheck from SH_StoreHouseBillDetail d join SH_StoreHouseBill b on d.StoreHouseBillID=b.ID where b.BillNo='CK-DRAW-1'");
            // The line keeps its amount and the id of the line it draws from.
            Assert.Equal(4m, Convert.ToDecimal(line.Rows[0]["Amount"]));
            Assert.Equal(inLine.ToString(), line.Rows[0]["FromDetialID"].ToString());
            // The draw is not approved.
            Assert.NotEqual("1", line.Rows[0]["IsCheck"].ToString());
            // The 4 units stay in stock but frozen: {10,4,20,2}.
            Assert.Equal(new[] { 10m, 4m, 20m, 2m }, Stock(sh, mat, "RK-DRAW-1"));
            // Its lines are listed with their material.
            DataRow listed = (DataRow)Assert.Single(new StoreHouseBill().QueryOutStoreHouseBillDetail(BillId("CK-DRAW-1")).Rows);
            // The bill's line is listed with its material code and amount.
            Assert.Equal("MAT-DRAW-1", listed["MaterialCode"].ToString());
            Assert.Equal(4m, Convert.ToDecimal(listed["Amount"]));

            // More than the free stock is refused with the batch's free amount.
            lines = new[] { mat + "&MAT-DRAW-1&RK-DRAW-1&2&7&14&14&领用&0&0&" + inLine + "&张三" };
            // Asking for 7 when only 10 - 4 = 6 are free is refused with -902.
            Assert.Equal(-902, new StoreHouseBill().addDrawOut("CK-DRAW-2", true, "2026-11-05", "9005", sh.ToString(), "0", "1", "0", "D01", "1", "1", "", lines,
                "", "", "", "", "", "张三", "", "", "", null, out summary));
            // The summary quotes the free amount 6 between brackets.
            Assert.Contains("【6", summary);
            // No bill was written for the refused draw.
            Assert.Equal(0, Count("select count(*) from SH_StoreHouseBill where BillNo='CK-DRAW-2'"));

            // A draw for a service order is linked to it; the order's materials are listed from its draws.
            lines = new[] { mat + "&MAT-DRAW-1&RK-DRAW-1&2&1&2&2&维修&0&0&" + inLine + "&张三" };
            // Links the draw to service order 5501 through the reference table.
            Assert.Equal(100, new StoreHouseBill().addDrawOut("CK-DRAW-3", true, "2026-11-05", "9005", sh.ToString(), "0", "1", "0", "D01", "1", "1", "", lines,
                "SR_Services", "5501", "", "", "", "张三", "", "", "", null, out summary));
            // The reference row points at the draw's ID.
            Assert.Equal(BillId("CK-DRAW-3").ToString(), Query("select ReferID from Wygl_Charge_Business_RefDetail where BusinessTableName='SR_Services' and BusinessID=5501").Rows[0][0].ToString());
            // The order's materials are read back from its draws.
            DataTable used = new StoreHouseBill().QueryDetailByService(" AND cb.BusinessID=5501");
            Assert.Equal(new[] { "MAT-DRAW-1" }, used.Rows.Cast<DataRow>().Select(r => r["MaterialCode"].ToString()).ToArray());

            // Remarks with an apostrophe are written as typed.
            lines = new[] { mat + "&MAT-DRAW-1&RK-DRAW-1&2&1&2&2&O'Neil's&0&0&" + inLine + "&张三" };
            // A remark with an apostrophe on the header and on the line.
            Assert.Equal(100, new StoreHouseBill().addDrawOut("CK-DRAW-4", true, "2026-11-05", "9005", sh.ToString(), "0", "1", "0", "D01", "1", "1", "O'Neil", lines,
                "", "", "", "", "", "张三", "", "", "", null, out summary));
            // Both remarks were stored exactly as given.
            Assert.Equal(new object[] { "O'Neil", "O'Neil's" }, Query("select b.Remark,d.Remark from SH_StoreHouseBill b join SH_StoreHouseBillDetail d on d.StoreHouseBillID=b.ID where b.BillNo='CK-DRAW-4'").Rows[0].ItemArray);
            SetParam("30502010", "1", null);
        }

        [Fact]
        public void StockOutApprovedThenReversed()
        {
            long sh = NewStoreHouse("SHOCHK");
            long mat = NewMaterial("MAT-OCHK-1");
            long inLine = StockIn(sh, mat, "RK-OCHK-1", 10, 2);
            string bill = DrawOut(sh, mat, "RK-OCHK-1", inLine, 4, 2, "CK-OCHK-1").ToString();
            StoreHouseBill sb = new StoreHouseBill();

            // Approval takes the frozen units out of stock; its reversal puts them back, frozen again.
            Assert.Equal(100, sb.OutBillCheck(bill, "1", "1"));
            // Approval moved the 4 frozen units out: 10 - 4 = 6 units and 20 - 8 = 12 in balance.
            Assert.True(sb.IsBillCheck(bill));
            Assert.Equal(new[] { 6m, 0m, 12m, 2m }, Stock(sh, mat, "RK-OCHK-1"));
            // A second approval answers -9010 and changes nothing.
            Assert.Equal(-9010, sb.OutBillCheck(bill, "1", "1"));
            Assert.Equal(new[] { 6m, 0m, 12m, 2m }, Stock(sh, mat, "RK-OCHK-1"));

            // Reversing puts the units back as frozen: {10,4,20,2}.
            Assert.Equal(100, sb.OutBillUnCheck(bill, "1"));
            Assert.False(sb.IsBillCheck(bill));
            Assert.Equal(new[] { 10m, 4m, 20m, 2m }, Stock(sh, mat, "RK-OCHK-1"));
            // Reversing an unapproved draw answers -9010.
            Assert.Equal(-9010, sb.OutBillUnCheck(bill, "1"));
            // A stock-in bill is not approved as a stock-out.
            Assert.Equal(-9020, sb.OutBillCheck(BillId("RK-OCHK-1").ToString(), "1", "1"));
        }

        [Fact]
        public void StockOutEditRewritesLinesAndFreeze()
        {
            SetParam("30502010", "1", "0");
            SetParam("30502020", "22", null);
            long sh = NewStoreHouse("SHOUPD");
            long mat = NewMaterial("MAT-OUPD-1");
            // The stock-in line the draws below take from: 10 units at 2.
            Assert.Equal(100, new StoreHouseBill().add("RK-OUPD-1", true, "0", "2026-11-02", "9001", sh.ToString(), "0", "", "0", "1", "1", "1", "", "",
                new[] { "0&MAT-OUPD-1&&2&10&20&&&0&&&&17.7&13" }, "", "1", 0, "", ""));
            long inLine = Convert.ToInt64(Query("select ID from SH_StoreHouseBillDetail where StoreHouseBillID=" + BillId("RK-OUPD-1")).Rows[0][0]);
            // From here on approval waits, so draws only freeze.
            SetParam("30502010", "1", "1");
            string summary;
            string[] lines = { mat + "&MAT-OUPD-1&RK-OUPD-1&2&4&8&8&领用&0&0&" + inLine + "&张三" };
            Assert.Equal(100, new StoreHouseBill().addDrawOut("CK-OUPD-1", true, "2026-11-05", "9005", sh.ToString(), "0", "1", "0", "DPY", "1", "1", "", lines,
                "", "", "", "", "", "张三", "", "", "", null, out summary));
            string bill = BillId("CK-OUPD-1").ToString();

            // The drawing department is an ID as text.
            lines = new[] { mat + "&MAT-OUPD-1&RK-OUPD-1&2&3&6&6&改为3件&0&0&" + inLine + "&李四" };
            // Editing to 3 units rewrites the line, the remark and the drawing department, and the
            // freeze drops from 4 to 3.
            Assert.Equal(100, new StoreHouseBill().UpdateOutBill(bill, "2026-11-06", "9005", sh.ToString(), "1", "0", "DPZ", "1", "", "改单", lines, "1", "SG-1"));
            Assert.Equal("DPZ", Query("select DrawDepartmentID from SH_StoreHouseBill where ID=" + bill).Rows[0][0].ToString());
            DataTable line = Query("select Amount,Remark,DrawUserName,FromDetialID from SH_StoreHouseBillDetail where StoreHouseBillID=" + bill);
            // The old line is replaced, not kept beside the new one.
            Assert.Single(line.Rows);
            Assert.Equal(3m, Convert.ToDecimal(line.Rows[0]["Amount"]));
            Assert.Equal("改为3件", line.Rows[0]["Remark"].ToString());
            Assert.Equal("李四", line.Rows[0]["DrawUserName"].ToString());
            Assert.Equal("改单", Query("select Remark from SH_StoreHouseBill where ID=" + bill).Rows[0][0].ToString());
            // Only the freeze follows the edit: {10,3,20,2}.
            Assert.Equal(new[] { 10m, 3m, 20m, 2m }, Stock(sh, mat, "RK-OUPD-1"));

            // More than the batch holds is refused and leaves the bill as it was.
            lines = new[] { mat + "&MAT-OUPD-1&RK-OUPD-1&2&11&22&22&&0&0&" + inLine + "&李四" };
            // 11 units are more than the batch's 10, so the edit is refused with -902.
            Assert.Equal(-902, new StoreHouseBill().UpdateOutBill(bill, "2026-11-06", "9005", sh.ToString(), "1", "0", "2", "1", "", "", lines, "1", ""));
            Assert.Equal(new[] { 10m, 3m, 20m, 2m }, Stock(sh, mat, "RK-OUPD-1"));
            // The line still holds 3.
            Assert.Equal(3m, Convert.ToDecimal(Query("select Amount from SH_StoreHouseBillDetail where StoreHouseBillID=" + bill).Rows[0][0]));

            // The program's own edit (lines without their no-tax amount) rewrites the bill and its frozen units too.
            lines = new[] { mat + "&MAT-OUPD-1&RK-OUPD-1&2&5&10&程序改&0&0&" + inLine + "&王五&备注" };
            // The longer overload takes lines without the no-tax amount, plus repair order, drawer
            // and department. Five units are now frozen.
            Assert.Equal(100, new StoreHouseBill().UpdateOutBill(bill, "2026-11-06", "9005", sh.ToString(), "1", "0", "DPW", "1", "", "程序改", lines, "1", "", "WX-1", "王五", "", "", ""));
            DataTable edited = Query("select Amount,DrawUserName,MaterialRemark from SH_StoreHouseBillDetail where StoreHouseBillID=" + bill);
            Assert.Equal(5m, Convert.ToDecimal(edited.Rows[0]["Amount"]));
            Assert.Equal("王五", edited.Rows[0]["DrawUserName"].ToString());
            // The header takes repair order WX-1 and department DPW.
            Assert.Equal(new object[] { "WX-1", "DPW" }, Query("select RepairOrderNo,DrawDepartmentID from SH_StoreHouseBill where ID=" + bill).Rows[0].ItemArray);
            Assert.Equal(new[] { 10m, 5m, 20m, 2m }, Stock(sh, mat, "RK-OUPD-1"));
            lines = new[] { mat + "&MAT-OUPD-1&RK-OUPD-1&2&12&24&&0&0&" + inLine + "&王五&" };
            // The out-summary overload refuses 12 units and names the material in summary.
            Assert.Equal(-902, new StoreHouseBill().UpdateOutBill(bill, "2026-11-06", "9005", sh.ToString(), "1", "0", "2", "1", "", "", lines, "1", "", "", "王五", "", "", "", out summary));
            Assert.Contains("MAT-OUPD-1", summary);

            // The draw form's own edit does the same.
            lines = new[] { mat + "&MAT-OUPD-1&RK-OUPD-1&2&2&4&再改&0&0&" + inLine };
            // updateDrawOut takes lines without a drawer and moves the freeze to 2.
            Assert.Equal(100, new StoreHouseBill().updateDrawOut(bill, "CK-OUPD-1", "2026-11-06", "9005", sh.ToString(), "0", "1", "0", "2", "1", "2026-11-06", "再改", lines, "1", ""));
            Assert.Equal(2m, Convert.ToDecimal(Query("select Amount from SH_StoreHouseBillDetail where StoreHouseBillID=" + bill).Rows[0][0]));
            Assert.Equal(new[] { 10m, 2m, 20m, 2m }, Stock(sh, mat, "RK-OUPD-1"));

            // With approval at once (30502010/1 = 0) an approved draw is reversed, rewritten and approved again: the new units leave stock.
            SetParam("30502010", "1", "0");
            // With approval at once, approval removes the 2 frozen units: {8,0,16,2}.
            Assert.Equal(100, new StoreHouseBill().OutBillCheck(bill, "1", "1"));
            Assert.Equal(new[] { 8m, 0m, 16m, 2m }, Stock(sh, mat, "RK-OUPD-1"));
            lines = new[] { mat + "&MAT-OUPD-1&RK-OUPD-1&2&3&6&6&&0&0&" + inLine + "&李四" };
            // The edit reverses the approval, rewrites the bill to 3 units and approves it again,
            // so 10 - 3 = 7 remain.
            Assert.Equal(100, new StoreHouseBill().UpdateOutBill(bill, "2026-11-06", "9005", sh.ToString(), "1", "0", "2", "1", "", "审核后改", lines, "1", ""));
            Assert.True(new StoreHouseBill().IsBillCheck(bill));
            Assert.Equal(new[] { 7m, 0m, 14m, 2m }, Stock(sh, mat, "RK-OUPD-1"));
            // An edit refused there (more than the batch holds) leaves the bill approved and its stock as it was.
            lines = new[] { mat + "&MAT-OUPD-1&RK-OUPD-1&2&12&24&&0&0&" + inLine + "&李四&" };
            // The refused edit leaves the bill approved and the stock at {7,0,14,2}.
            Assert.Equal(-902, new StoreHouseBill().UpdateOutBill(bill, "2026-11-06", "9005", sh.ToString(), "1", "0", "2", "1", "", "", lines, "1", "", "", "李四", "", "", "", out summary));
            Assert.True(new StoreHouseBill().IsBillCheck(bill));
            Assert.Equal(new[] { 7m, 0m, 14m, 2m }, Stock(sh, mat, "RK-OUPD-1"));

            // Edited while approved (no reversal first), the stock follows the new lines directly.
            SetParam("30502010", "1", "1");
            lines = new[] { mat + "&MAT-OUPD-1&RK-OUPD-1&2&4&8&8&&0&0&" + inLine + "&李四" };
            // With approval waiting, editing an approved bill to 4 units moves the stock straight
            // to 10 - 4 = 6.
            Assert.Equal(100, new StoreHouseBill().UpdateOutBill(bill, "2026-11-06", "9005", sh.ToString(), "1", "0", "2", "1", "", "", lines, "1", ""));
            Assert.True(new StoreHouseBill().IsBillCheck(bill));
            Assert.Equal(new[] { 6m, 0m, 12m, 2m }, Stock(sh, mat, "RK-OUPD-1"));
            SetParam("30502010", "1", null);
        }

        [Fact]
        public void TransferWrittenApprovedAndReversed()
        {
            long from = NewStoreHouse("SHMVA");
            long to = NewStoreHouse("SHMVB");
            long mat = NewMaterial("MAT-MV-1");
            long inLine = StockIn(from, mat, "RK-MV-1", 10, 2);
            // Transfer line: material id, code, batch, price 2, amount 4, total 8, remark, source
            // line, then price, total and two more fields for the receiving side.
            string[] lines = { mat + "&MAT-MV-1&RK-MV-1&2&4&8&调拨&" + inLine + "&2&8&10&0" };
            Assert.Equal(100, new StoreHouseBill().addMoveBill("DB-MV-2", true, "2026-11-07", from.ToString(), to.ToString(), "1", "1", "1", "", lines, "0", "", "", ""));
            // A pair of bills, out (9008) and in (9009), pointing at each other; the units are frozen in the sending store.
            long outBill = BillId("DB-MV-2"), inBill = BillId("DB-MV-2_1");
            // The halves are DB-MV-2 (out, 9008) and DB-MV-2_1 (in, 9009), and each half's RefID
            // names the other.
            Assert.Equal(inBill.ToString(), Query("select RefID from SH_StoreHouseBill where ID=" + outBill).Rows[0][0].ToString());
            Assert.Equal(outBill.ToString(), Query("select RefID from SH_StoreHouseBill where ID=" + inBill).Rows[0][0].ToString());
            // The sending batch freezes 4: {10,4,20,2}.
            Assert.Equal(new[] { 10m, 4m, 20m, 2m }, Stock(from, mat, "RK-MV-1"));

            StoreHouseBill sb = new StoreHouseBill();
            // Approving the out half approves both.
            Assert.Equal(100, sb.MoveBillCheck(outBill.ToString(), "1", "1"));
            Assert.True(sb.IsBillCheck(outBill.ToString()));
            Assert.True(sb.IsBillCheck(inBill.ToString()));
            // The sending batch loses 4 units, and the receiving store gets a batch of the same
            // number with 4 units and a balance of 8.
            Assert.Equal(new[] { 6m, 0m, 12m, 2m }, Stock(from, mat, "RK-MV-1"));
            Assert.Equal(new[] { 4m, 0m, 8m, 2m }, Stock(to, mat, "RK-MV-1"));

            // Reversing from the in half reverses both. The sender is frozen again, and the
            // receiver's batch row stays, with zero amount and balance.
            Assert.Equal(100, sb.MoveUnCheck(inBill.ToString()));
            Assert.False(sb.IsBillCheck(outBill.ToString()));
            Assert.Equal(new[] { 10m, 4m, 20m, 2m }, Stock(from, mat, "RK-MV-1"));
            Assert.Equal(new[] { 0m, 0m, 0m, 2m }, Stock(to, mat, "RK-MV-1"));
        }

        [Fact]
        public void LossWrittenApprovedAndReversed()
        {
            long sh = NewStoreHouse("SHLOSS");
            long mat = NewMaterial("MAT-LOSS-1");
            long inLine = StockIn(sh, mat, "RK-LOSS-1", 10, 2);
            // Loss line: code, batch, price 2, amount 3, total 6, two dates, the check result, a
            // remark, the source line, price and total.
            string[] lines = { "0&MAT-LOSS-1&RK-LOSS-1&2&3&6&2026-01-01&2026-10-01&损坏&报损&" + inLine + "&2&6" };
            Assert.Equal(100, new StoreHouseBill().addLoss("BS-LOSS-1", true, "2026-11-08", "9007", sh.ToString(), "1", "1", "1", "报损", lines, "1"));
            string bill = BillId("BS-LOSS-1").ToString();
            // The check result 损坏 is stored on the line.
            Assert.Equal("损坏", Query("select LossCheckResult from SH_StoreHouseBillDetail where StoreHouseBillID=" + bill).Rows[0][0].ToString());
            // The loss freezes 3 units.
            Assert.Equal(new[] { 10m, 3m, 20m, 2m }, Stock(sh, mat, "RK-LOSS-1"));

            StoreHouseBill sb = new StoreHouseBill();
            // Approval takes the 3 out: {7,0,14,2}.
            Assert.Equal(100, sb.LossCheck(bill, "1", "1"));
            Assert.True(sb.IsBillCheck(bill));
            Assert.Equal(new[] { 7m, 0m, 14m, 2m }, Stock(sh, mat, "RK-LOSS-1"));
            // uncheck puts them back as frozen.
            Assert.Equal(100, sb.uncheck(bill));
            Assert.False(sb.IsBillCheck(bill));
            Assert.Equal(new[] { 10m, 3m, 20m, 2m }, Stock(sh, mat, "RK-LOSS-1"));
        }

        [Fact]
        public void UnapprovedBillsAreDeleted()
        {
            SetParam("30502010", "1", "1");
            SetParam("30502020", "4", null);
            long sh = NewStoreHouse("SHDELB");
            long mat = NewMaterial("MAT-DEL-1");
            long inLine = StockIn(sh, mat, "RK-DEL-1", 10, 2);
            long draw = DrawOut(sh, mat, "RK-DEL-1", inLine, 4, 2, "CK-DEL-1");
            // Deleting a draw releases its frozen units; the count of deleted bills comes back.
            Assert.Equal(1, new StoreHouseBill().deleteDrawOut(draw.ToString()));
            // Deleting the draw removes the header and its lines.
            Assert.Equal(0, Count("select count(*) from SH_StoreHouseBill where BillNo='CK-DEL-1'"));
            Assert.Equal(0, Count("select count(*) from SH_StoreHouseBillDetail where StoreHouseBillID=" + draw));
            // It also releases the 4 frozen units.
            Assert.Equal(new[] { 10m, 0m, 20m, 2m }, Stock(sh, mat, "RK-DEL-1"));

            // An unapproved stock-in bill goes with its lines; an approved one stays (-3).
            Exec("insert into SH_StoreHouseBill (BillNo,StoreHouseID,InStoreHouseID,BusinessFlag,IsCheck,InOutOpdate) values ('RK-DEL-2',@s,@s,'9001',0,'2026-11-03')", "@s", sh);
            long rk = BillId("RK-DEL-2");
            Exec("insert into SH_StoreHouseBillDetail (StoreHouseBillID,MaterialID,BatchNo,Amount) values (@b,@m,'RK-DEL-2',1)", "@b", rk, "@m", mat);
            // An unapproved stock-in is deleted with its lines, and the call answers 1.
            Assert.Equal(1, new StoreHouseBill().delete(rk.ToString()));
            Assert.Equal(0, Count("select count(*) from SH_StoreHouseBillDetail where StoreHouseBillID=" + rk));
            // The approved RK-DEL-1 is refused with -3 and stays.
            Assert.Equal(-3, new StoreHouseBill().delete(BillId("RK-DEL-1").ToString()));
            Assert.Equal(1, Count("select count(*) from SH_StoreHouseBill where BillNo='RK-DEL-1'"));
            SetParam("30502010", "1", null);
        }

        [Fact]
        public void BackflushRebooksAnEstimatedStockInAtItsInvoicePrice()
        {
            SetParam("30502010", "1", "0");
            long sh = NewStoreHouse("SHBF");
            long mat = NewMaterial("MAT-BF-1"), mat2 = NewMaterial("MAT-BF-2");
            // An estimated stock-in approved at once: 10 units at 2 (20) and 4 units at 2.5 (10).
            Assert.Equal(100, new StoreHouseBill().add("RK-BF-1", true, "0", "2026-11-02", "9001", sh.ToString(), "0", "", "1", "1", "1", "1", "暂估", "",
                new[] { "0&MAT-BF-1&&2&10&20&&&0&&&&17.7&13", "0&MAT-BF-2&&2.5&4&10&&&0&&&&8.85&13" }, "", "1", 0, "", ""));
            SetParam("30502010", "1", null);
            string bill = BillId("RK-BF-1").ToString();
            long[] inLines = Query("select ID from SH_StoreHouseBillDetail where StoreHouseBillID=" + bill + " order by OrderID").Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r[0])).ToArray();
            StoreHouseBill sb = new StoreHouseBill();
            // The invoice prices come as "lineId:price" pairs joined by '|': 3 for the first line
            // and 4 for the second.
            ReturnCode rc = sb.Backflush(bill, "1", "2026-11-09", "FP-BF-1", "", "回冲", inLines[0] + ":3|" + inLines[1] + ":4", "1", "");
            Assert.Equal(100, rc.Code);
            // A red bill takes the estimate out and a blue one books the invoice price: the batch's money and price follow.
            Assert.Equal(new[] { 10m, 0m, 30m, 3m }, Stock(sh, mat, "RK-BF-1"));
            // The first batch's balance is 10 × 3 = 30, at price 3; the second's is 4 × 4 = 16, at
            // price 4.
            Assert.Equal(new[] { 4m, 0m, 16m, 4m }, Stock(sh, mat2, "RK-BF-1"));
            // The red bill is numbered with the suffix _HR and the blue bill with _HB.
            Assert.Equal(new[] { "RK-BF-1_HR", "RK-BF-1_HB" }, sb.QueryBackflush(bill).Rows.Cast<DataRow>().Select(r => r["BillNo"].ToString()).ToArray());
            // Red lines take out the estimates (-20, -10), and blue lines book the invoice values
            // (30, 16).
            Assert.Equal(new[] { -20m, -10m, 30m, 16m }, sb.QueryBackflushDetail(bill).Rows.Cast<DataRow>().Select(r => Convert.ToDecimal(r["Balance"])).ToArray());
            Assert.True(sb.IsBackflushOrRedOffset(bill));
            // A line already backflushed is refused with -9004.
            Assert.Equal(-9004, sb.Backflush(bill, "1", "2026-11-09", "", "", "", inLines[0] + ":4", "1", "").Code);

            // One line's backflush undone: that line's batch is back at its estimate, the other line stays backflushed.
            Assert.Equal(100, sb.UnBackflush(bill, inLines[1].ToString(), "1", "").Code);
            // Undoing the second line's backflush returns that batch to its estimate {4,0,10,2.5}.
            Assert.Equal(new[] { 4m, 0m, 10m, 2.5m }, Stock(sh, mat2, "RK-BF-1"));
            Assert.Equal(new[] { 10m, 0m, 30m, 3m }, Stock(sh, mat, "RK-BF-1"));
            // That line's red and blue lines are removed; the first line's -20 and 30 remain.
            Assert.Equal(new[] { -20m, 30m }, sb.QueryBackflushDetail(bill).Rows.Cast<DataRow>().Select(r => Convert.ToDecimal(r["Balance"])).ToArray());

            // The two-argument call undoes the rest of the bill.
            rc = sb.UnBackflush(bill, "1");
            Assert.Equal(100, rc.Code);
            // The first batch returns to its estimate of 20 at 2, and no backflush bills remain.
            Assert.Equal(new[] { 10m, 0m, 20m, 2m }, Stock(sh, mat, "RK-BF-1"));
            Assert.Equal(0, sb.QueryBackflush(bill).Rows.Count);

            // Only an estimated bill is backflushed.
            long plain = StockIn(sh, mat, "RK-BF-2", 1, 2);
            // A stock-in that is not estimated is refused with a message.
            Assert.Equal("不是估价入库不能回冲", sb.Backflush(BillId("RK-BF-2").ToString(), "1", "2026-11-09", "", "", "", plain + ":3", "1", "").Summary);
        }

        [Fact]
        public void RedOffsetsTakeStockOutAndBackIn()
        {
            long sh = NewStoreHouse("SHHC");
            long mat = NewMaterial("MAT-HC-1");
            long inLine = StockIn(sh, mat, "RK-HC-1", 10, 2);
            string inBill = BillId("RK-HC-1").ToString();
            StoreHouseBill sb = new StoreHouseBill();

            // A whole stock-in bill red-offset: a bill 9011 of the negated lines, its units out of stock.
            ReturnCode rc = sb.InBillOffset(inBill, "1", "2026-11-10", "", "", "红冲", "1");
            DataTable red = Query("select d.ID,d.Amount,d.Balance,b.IsCheck,b.ID as BillID from SH_StoreHouseBill b join SH_StoreHouseBillDetail d on d.StoreHouseBillID=b.ID where b.BusinessFlag='9011' and b.FromBillId=" + inBill);
            // On success the new red bill's ID comes back in rc.Code, not 100.
            Assert.Equal(red.Rows[0]["BillID"].ToString(), rc.Code.ToString());
            Assert.Equal(-10m, Convert.ToDecimal(red.Rows[0]["Amount"]));
            Assert.Equal("1", red.Rows[0]["IsCheck"].ToString());
            // The red line takes out all 10 units. The batch row stays, with zero amount and
            // balance.
            Assert.Equal(new[] { 0m, 0m, 0m, 2m }, Stock(sh, mat, "RK-HC-1"));
            // A second offset of the same bill is refused with -9500.
            Assert.Equal(-9500, sb.InBillOffset(inBill, "1", "2026-11-10", "", "", "", "1").Code);
            // Undoing it puts the units back.
            Assert.Equal(100, sb.InBillUnOffset(red.Rows[0]["ID"].ToString(), "1").Code);
            // Undoing the offset, given the red line's ID, puts the 10 units back.
            Assert.Equal(new[] { 10m, 0m, 20m, 2m }, Stock(sh, mat, "RK-HC-1"));
            // With the offset undone, the bill no longer counts as offset.
            Assert.False(sb.IsBackflushOrRedOffset(inBill));

            // A stock-out bill red-offset brings its units back into stock; undone, they leave again.
            string outBill = DrawOut(sh, mat, "RK-HC-1", inLine, 4, 2, "CK-HC-1").ToString();
            // The draw is approved, leaving {6,0,12,2}.
            Assert.Equal(100, sb.OutBillCheck(outBill, "1", "1"));
            rc = sb.OutBillOffset(outBill, "1", "2026-11-10", "", "", "退回", "", "1");
            // The offset of a stock-out also returns the red bill's ID in rc.Code, and the bill is
            // marked IsRed.
            Assert.Equal(Query("select ID from SH_StoreHouseBill where IsRed=1 and FromBillId=" + outBill).Rows[0][0].ToString(), rc.Code.ToString());
            // The red bill puts the 4 units back: {10,0,20,2}.
            Assert.Equal(new[] { 10m, 0m, 20m, 2m }, Stock(sh, mat, "RK-HC-1"));
            string redOutLine = Query("select d.ID from SH_StoreHouseBill b join SH_StoreHouseBillDetail d on d.StoreHouseBillID=b.ID where b.IsRed=1 and b.FromBillId=" + outBill).Rows[0][0].ToString();
            // Undoing it, given the red line's ID, takes them out again.
            Assert.Equal(100, sb.OutBillUnOffset(redOutLine, "1").Code);
            Assert.Equal(new[] { 6m, 0m, 12m, 2m }, Stock(sh, mat, "RK-HC-1"));
            // A stock-in passed as a stock-out is refused with a message.
            Assert.Equal("不是出库单", sb.OutBillOffset(inBill, "1", "2026-11-10", "", "", "", "", "1").Summary);
        }

        [Fact]
        public void ShopReturnBecomesARedOffset()
        {
            long sh = NewStoreHouse("SHEC");
            long mat = NewMaterial("MAT-EC-1");
            long inLine = StockIn(sh, mat, "RK-EC-1", 10, 2);
            Exec("update SH_StoreHouseBill set DeliveryOrderCode='DO-EC-1' where BillNo='RK-EC-1'");
            // The return is matched through the bill's delivery order and the line's delivery line
            // code.
            Exec("update SH_StoreHouseBillDetail set DeliveryOrderDetailCode='L1' where ID=" + inLine);
            // Reason row: value 1 named 质量问题, the reason text the return sends.
            Exec("insert into System_ParamValue (ParamTypeID,ParamValueID,ParamValue,ParamValueName) values ('3050202005','1','1','质量问题')");
            ReturnCode rc = new StoreHouseBill().InsertEStoreHouseReturnBill(new Model.ECommerceReturnBillEntity
            {
                reverseOrderCode = "REV-EC-1", deliveryOrderCode = "DO-EC-1", reverseReason = "质量问题", reverseDate = "2026-11-11", reverseRemark = "退货",
                details = new System.Collections.Generic.List<Model.ECommerceBillReturnDetailEntity> { new Model.ECommerceBillReturnDetailEntity { deliveryOrderLineCode = "L1", reverseCount = "-3" } }
            });
            // The returned units leave stock on a red bill 9011 carrying the return order, whose ID and number come back.
            DataTable red = Query("select b.ID,b.BillNo,b.AdjustAllotReason,d.Amount,d.Balance from SH_StoreHouseBill b join SH_StoreHouseBillDetail d on d.StoreHouseBillID=b.ID where b.DeliveryOrderCode='REV-EC-1'");
            // rc.Code carries the red bill's ID and ReturnData its number.
            Assert.Equal(red.Rows[0]["ID"].ToString(), rc.Code.ToString());
            Assert.Equal(red.Rows[0]["BillNo"].ToString(), rc.ReturnData);
            Assert.Equal(-3m, Convert.ToDecimal(red.Rows[0]["Amount"]));
            // The returned count -3 at price 2 gives a balance of -6.
            Assert.Equal(-6m, Convert.ToDecimal(red.Rows[0]["Balance"]));
            // The reason name was stored as its value, 1.
            Assert.Equal("1", red.Rows[0]["AdjustAllotReason"].ToString());
            // Three units leave stock: 10 - 3 = 7, and 20 - 6 = 14.
            Assert.Equal(new[] { 7m, 0m, 14m, 2m }, Stock(sh, mat, "RK-EC-1"));
        }

        [Fact]
        public void PrintQueriesGiveTheBillsLines()
        {
            long sh = NewStoreHouse("SHPRT");
            long mat = NewMaterial("MAT-PRT-1");
            long inLine = StockIn(sh, mat, "RK-PRT-1", 10, 2);
            long other = StockIn(sh, mat, "RK-PRT-2", 1, 2);
            long draw = DrawOut(sh, mat, "RK-PRT-1", inLine, 4, 2, "CK-PRT-1");
            StoreHouseBill sb = new StoreHouseBill();
            // The print query takes "BillIDs=" followed by comma-joined IDs, and returns one row
            // per line in bill order.
            DataTable inRows = sb.ApplyStoreHouseBillPrintQuery("BillIDs=" + BillId("RK-PRT-1") + "," + BillId("RK-PRT-2"));
            Assert.Equal(new[] { "RK-PRT-1", "RK-PRT-2" }, inRows.Rows.Cast<DataRow>().Select(r => r["BillNo"].ToString()).ToArray());
            Assert.Equal("MAT-PRT-1", inRows.Rows[0]["MaterialCode"].ToString());
            // The same form works for stock-out bills; the draw has one line of 4.
            DataTable outRows = sb.OutStoreHouseBillPrintQuery("BillIDs=" + draw);
            Assert.Single(outRows.Rows);
            Assert.Equal(4m, Convert.ToDecimal(outRows.Rows[0]["Amount"]));
        }

        [Fact]
        public void BatchesWithFreeStock()
        {
            long sh = NewStoreHouse("SHBAT");
            long mat = NewMaterial("MAT-BAT-1");
            long first = StockIn(sh, mat, "RK-BAT-1", 10, 2);
            StockIn(sh, mat, "RK-BAT-2", 3, 2);
            // Draws all 3 units of batch RK-BAT-2, leaving it nothing free.
            long draw = DrawOut(sh, mat, "RK-BAT-2", first, 3, 2, "CK-BAT-1");
            DataTable dt = new StoreHouseBill().QueryMaterialBatch2("MAT-BAT-1", sh.ToString());
            // The wholly drawn batch is not offered, except to the bill that drew it.
            Assert.Equal(new[] { "RK-BAT-1" }, dt.Rows.Cast<DataRow>().Select(r => r["BatchNo"].ToString()).ToArray());
            // RK-BAT-1 offers its full 10.
            Assert.Equal(10m, Convert.ToDecimal(dt.Rows[0]["AvailableAmount"]));
            Assert.Equal(10m, new StoreHouseBill().QueryMaterialAmount(sh.ToString(), "MAT-BAT-1", "RK-BAT-1"));
            // The wholly frozen batch has 0 available.
            Assert.Equal(0m, new StoreHouseBill().QueryMaterialAmount(sh.ToString(), "MAT-BAT-1", "RK-BAT-2"));
            // Given the draw's ID, its own frozen 3 count as available again, so both batches are
            // offered.
            dt = new StoreHouseBill().QueryMaterialBatch2("MAT-BAT-1", sh.ToString(), "0", draw);
            Assert.Equal(new[] { 10m, 3m }, dt.Rows.Cast<DataRow>().Select(r => Convert.ToDecimal(r["AvailableAmount"])).ToArray());
        }

        [Fact]
        public void MaterialsByIds()
        {
            long a = NewMaterial("MAT-IDS-1"), b = NewMaterial("MAT-IDS-2");
            NewMaterial("MAT-IDS-3");
            // Returns the materials whose IDs appear in the comma-joined list.
            DataTable dt = new Material().QueryMaterialByIDs(a + "," + b);
            Assert.Equal(new[] { "MAT-IDS-1", "MAT-IDS-2" }, dt.Rows.Cast<DataRow>().Select(r => r["MaterialCode"].ToString()).ToArray());

            // Supplier prices offered to a department: only suppliers whose supply range covers the department's city or a region above it.
            Exec("insert into System_Department (DepartmentID,DepartmentName,BelongsCityID) values ('D24','维修部','440100')");
            // A city row and the region row above it; the department belongs to the city.
            Exec("insert into System_Area (AreaCode,AreaName,ParentAreaCode) values ('440100','广州','440000'),('440000','广东','0')");
            // One supplier covers that region, and the other covers an unrelated area code.
            Exec("insert into CRM_PurveyCompany (CompanyName,SupplyRangeID) values ('省内供应商','440000'),('外省供应商','310000')");
            long near = Convert.ToInt64(Query("select ID from CRM_PurveyCompany where CompanyName='省内供应商'").Rows[0][0]);
            long far = Convert.ToInt64(Query("select ID from CRM_PurveyCompany where CompanyName='外省供应商'").Rows[0][0]);
            Exec("insert into SH_MaterialPurveyCompany (PurveyID,MaterialID,Price) values (@n,@m,3),(@f,@m,2)", "@n", near, "@f", far, "@m", a);
            // Only the supplier whose range covers the department's city or a region above it is
            // listed, with its price of 3.
            dt = new Material().QueryMaterialPurveyPrice(" AND a.MaterialCode='MAT-IDS-1'", "D24");
            Assert.Single(dt.Rows);
            Assert.Equal("省内供应商", dt.Rows[0]["CompanyName"].ToString());
            Assert.Equal(3m, Convert.ToDecimal(dt.Rows[0]["PurveyPrice"]));

            // The material list names the departments a material may be used by.
            Exec("insert into System_Department (DepartmentID,DepartmentName) values ('D25','工程部')");
            Exec("update SH_Material set ApplyRange='D24,D25' where ID=" + a);
            dt = new Material().QueryMaterial(" AND a.MaterialCode='MAT-IDS-1'");
            // ApplyRange department IDs come back as their names, joined by commas in the same
            // order.
            Assert.Equal("维修部,工程部", dt.Rows[0]["ApplyRangeName"].ToString());
            DataSet page = new Material().QueryMaterialByPage(" AND a.MaterialCode LIKE 'MAT-IDS-%'", 1, 10);
            // The paged material list's first row is the first material in its order.
            Assert.Equal("MAT-IDS-1", page.Tables[0].Rows[0]["MaterialCode"].ToString());

            // The materials with their free stock in one store: all of them (0 where none), or only those in stock.
            SetParam("30502010", "1", "0");
            long sh = NewStoreHouse("SHIDS");
            // Books 7 units of MAT-IDS-2 into the store.
            Assert.Equal(100, new StoreHouseBill().add("RK-IDS-1", true, "0", "2026-11-02", "9001", sh.ToString(), "0", "", "0", "1", "1", "1", "", "",
                new[] { "0&MAT-IDS-2&&3&7&21&&&0&&&&18.58&13" }, "", "1", 0, "", ""));
            SetParam("30502010", "1", null);
            page = new Material().NewQueryMaterialByPage(" AND a.MaterialCode LIKE 'MAT-IDS-%'", sh.ToString(), 1, 10, 0);
            // With the last argument 0, every material comes back and those without stock show
            // [0]; free stock appears between brackets.
            Assert.Equal(new[] { "MAT-IDS-1:[0]", "MAT-IDS-2:[7]", "MAT-IDS-3:[0]" }, page.Tables[0].Rows.Cast<DataRow>().Select(r => r["MaterialCode"] + ":" + r["MaterialLeftAmount"]).ToArray());
            // The count table holds 3.
            Assert.Equal(3, Convert.ToInt32(page.Tables[1].Rows[0][0]));
            page = new Material().NewQueryMaterialByPage(" AND a.MaterialCode LIKE 'MAT-IDS-%'", sh.ToString(), 1, 10, 1);
            // With 1, only materials in stock come back.
            Assert.Equal(new[] { "MAT-IDS-2:[7]" }, page.Tables[0].Rows.Cast<DataRow>().Select(r => r["MaterialCode"] + ":" + r["MaterialLeftAmount"]).ToArray());
        }

        [Fact]
        public void AssetLinesSplitOneUnitEachWithNewCodes()
        {
            long sh = NewStoreHouse("SHASSET");
            Exec("update SH_StoreHouse set ProjectCode='P01' where ID=@s", "@s", sh);
            long mat = NewMaterial("MAT-ASSET-1");
            // An asset draw of 3 units, from no source line.
            long draw = DrawOut(sh, mat, "RK-ASSET-1", 0, 3, 33.34m, "CK-ASSET-1");
            // Category 4 with sub-category 9, and 100 in balance to split across 3 units.
            Exec("update SH_StoreHouseBillDetail set MaterialCategory=4,MaterialCategoryS='9',Balance=100,NoTaxAmount=100 where StoreHouseBillID=" + draw);
            // Category 9's ParamText 02 becomes part of the asset code prefix.
            Exec("insert into System_ParamValue (ParamTypeID,ParamValueID,ParamValue,ParamValueName,ParamText) values ('3050520601','9','9','电脑','02')");
            // Splits each asset line into one line per unit, each with its own code.
            ReturnCode rc = new StoreHouseBillNew().SplitOutBillAsset(draw);
            Assert.Equal(100, rc.Code);
            DataTable lines = Query("select Amount,Balance,AssetCode from SH_StoreHouseBillDetail where StoreHouseBillID=" + draw + " order by OrderID");
            Assert.Equal(new[] { 1m, 1m, 1m }, lines.Rows.Cast<DataRow>().Select(r => Convert.ToDecimal(r["Amount"])).ToArray());
            // 100 / 3 rounds to 33.33 for the first two units, and the last takes the rest: 100 -
            // 66.66 = 33.34.
            Assert.Equal(new[] { 33.33m, 33.33m, 33.34m }, lines.Rows.Cast<DataRow>().Select(r => Convert.ToDecimal(r["Balance"])).ToArray());
            // Codes are the prefix followed by a four-digit serial: 0001, 0002, 0003.
            Assert.Equal(new[] { "YP01-01-020001", "YP01-01-020002", "YP01-01-020003" }, lines.Rows.Cast<DataRow>().Select(r => r["AssetCode"].ToString()).ToArray());
            // GenerateAssetCode pads the number to four digits after the prefix.
            Assert.Equal("YP01-01-020004", new StoreHouseBillNew().GenerateAssetCode("YP01-01-02", 4));
            // The asset list of the bill shows one line an asset.
            Assert.Equal(new[] { "YP01-01-020001", "YP01-01-020002", "YP01-01-020003" },
                new StoreHouseBill().QueryOutAssestList(draw.ToString()).Rows.Cast<DataRow>().Select(r => r["AssetCode"].ToString()).OrderBy(c => c).ToArray());
        }

        [Fact]
        public void FlaggedBillsGetTheirPdfAttachments()
        {
            string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "shpdf" + Guid.NewGuid().ToString("N"));
            SetParam("90100511", "1", folder);
            // Subject names for the business kinds 9001 and 9005.
            Exec("insert into Wygl_Charge_SysSubject (SubjectCode,SubjectName,ParentID,IsDebit) values ('9001','采购入库','90',0),('9005','领料出库','90',1)");
            long sh = NewStoreHouse("SHPDF");
            // Image-push store, mode 2.
            Exec("update SH_StoreHouse set IsAutoSyncNc=2 where ID=@s", "@s", sh);
            long mat = NewMaterial("MAT-PDF-1");
            long inLine = StockIn(sh, mat, "RK-PDF-2", 10, 2);
            long draw = DrawOut(sh, mat, "RK-PDF-2", inLine, 4, 2, "CK-PDF-2");
            long inBill = BillId("RK-PDF-2");
            // Approves the stock-in and the draw and flags both to have PDFs generated.
            Exec("update SH_StoreHouseBill set IsCheck=1,NeedReGenerate=1 where ID in (@a,@b)", "@a", inBill, "@b", draw);
            // An approved, flagged transfer-out of one unit.
            Exec("insert into SH_StoreHouseBill (BillNo,StoreHouseID,InStoreHouseID,BusinessFlag,IsCheck,NeedReGenerate) values ('DB-PDF-2',@s,@s,'9008',1,1)", "@s", sh);
            Exec("insert into SH_StoreHouseBillDetail (StoreHouseBillID,MaterialID,BatchNo,Price,Amount,Balance) values (@b,@m,'RK-PDF-2',2,1,2)", "@b", BillId("DB-PDF-2"), "@m", mat);
            // An approved, flagged return with one line taken from the draw.
            Exec("insert into SH_Material_Returned (ReturnBillNo,IsCheck,NeedReGenerate) values ('TL-PDF-2',1,1)");
            long ret = Convert.ToInt64(Query("select ID from SH_Material_Returned where ReturnBillNo='TL-PDF-2'").Rows[0][0]);
            Exec("insert into SH_Material_Returned_Detail (ReturnedID,StoreHouseBillDetailID,Amount) select @r,ID,1 from SH_StoreHouseBillDetail where StoreHouseBillID=@d", "@r", ret, "@d", draw);

            // The scheduled run makes the PDF of each approved bill flagged for it, files it and clears the flag.
            new GeneratePDF().batchGenerate();
            // Each flagged bill gets a PDF named by its kind followed by its number, in the NcFile
            // folder.
            foreach (string name in new[] { "物料入库单RK-PDF-2.pdf", "物料出库单CK-PDF-2.pdf", "调拨出库单DB-PDF-2.pdf", "物料退货单TL-PDF-2.pdf" })
            {
                byte[] pdf = System.IO.File.ReadAllBytes(System.IO.Path.Combine(folder, "NcFile", name));
                Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
            }
            // The flags are cleared on the stock-in and the draw.
            Assert.Equal(0, Count("select count(*) from SH_StoreHouseBill where NeedReGenerate=1 and ID in (" + inBill + "," + draw + ")"));
            // The draw's PDF is recorded once, under type 2.
            Assert.Single(new GeneratePDF().QueryGeneratePDF(draw, 2).Rows);
            // The return's flag is cleared too.
            Assert.Equal("0", Query("select NeedReGenerate from SH_Material_Returned where ID=" + ret).Rows[0][0].ToString());
            SetParam("90100511", "1", null);
        }
    

        [Fact]
        public void StockInEditRewritesHeaderAndLines()
        {
            // Approval waits and the closing checks are off.
            SetParam("30502010", "1", "1");
            SetParam("30502020", "4", null);
            long sh = NewStoreHouse("SHEDIT");
            long mat = NewMaterial("MAT-EDIT-1");
            Assert.Equal(100, new StoreHouseBill().add("RK-EDIT-1", true, "0", "2026-11-02", "9001", sh.ToString(), "0", "", "0", "1", "1", "1", "old", "",
                new[] { "0&MAT-EDIT-1&&2&10&20&&&0&&&&17.7&13" }, "", "1", 0, "", ""));
            // The bill's ID, used by the edits below.
            long bill = BillId("RK-EDIT-1");
            // The form sends back the time the bill was last written, as it read it.
            string read = Convert.ToDateTime(new StoreHouseBill().QueryInBillMain(bill).Rows[0]["UpdateDate"]).ToString("yyyy-MM-dd HH:mm:ss");
            // An edited line in the form's key⊙value format, with pairs separated by ∴: price 2.5,
            // 8 units, total 20.
            string line = "BuyBillDetailID⊙0∴MaterialCode⊙MAT-EDIT-1∴Price⊙2.5∴Mount⊙8∴TotalPrice⊙20∴NoTaxPrice⊙2.21∴NoTaxAmount⊙17.7∴TaxRate⊙13∴Application⊙∴Remark⊙改价∴" +
                "Brand⊙∴PurveyCompany⊙∴Phone⊙∴ProductDate⊙∴ValidDate⊙∴ActualUnit⊙∴ActualMount⊙0∴ActualPrice⊙0∴ActualNoTaxPrice⊙0∴Usage⊙∴UseDepartment⊙∴MaterialCategory⊙0";
            // The last argument is the UpdateDate read above. It matches, so the edit is accepted
            // and rewrites the header and the line.
            Assert.Equal(100, new StoreHouseBill().update(bill.ToString(), "RK-EDIT-1", "2026-11-03", "", "", "1", "9001", sh.ToString(), "0", "五金店", "0", "1", "1",
                "2026-11-03 09:00:00", "new", new[] { line }, "FP-2", "", 0, "0", "", "", read));
            DataTable head = Query("select Remark,PurveyCompanyName,InvoiceNo from SH_StoreHouseBill where ID=" + bill);
            Assert.Equal("new", head.Rows[0]["Remark"].ToString());
            Assert.Equal("FP-2", head.Rows[0]["InvoiceNo"].ToString());
            DataTable lines = Query("select Price,Amount,Balance,Remark from SH_StoreHouseBillDetail where StoreHouseBillID=" + bill);
            // The old line is replaced, not kept beside the new one.
            Assert.Single(lines.Rows);
            Assert.Equal(8m, Convert.ToDecimal(lines.Rows[0]["Amount"]));
            Assert.Equal(2.5m, Convert.ToDecimal(lines.Rows[0]["Price"]));
            Assert.Equal("改价", lines.Rows[0]["Remark"].ToString());

            // An edit made on a bill someone changed since it was read is refused.
            Assert.Equal(-3, new StoreHouseBill().update(bill.ToString(), "RK-EDIT-1", "2026-11-03", "", "", "1", "9001", sh.ToString(), "0", "", "0", "1", "1",
                "2026-11-04 09:00:00", "stale", new[] { line }, "", "", 0, "0", "", "", read));
            // The second edit still carries the old read time, so it answers -3 and the remark
            // stays "new".
            Assert.Equal("new", Query("select Remark from SH_StoreHouseBill where ID=" + bill).Rows[0][0].ToString());

            // The form with NC project fields edits it again, from the version just written.
            Assert.Equal(100, new StoreHouseBill().updateForElralor(bill.ToString(), "RK-EDIT-1", "2026-11-03", "2026-11-25", "", "", "1", "9001", sh.ToString(), "0", "五金店",
                "0", "1", "1", "2026-11-04 09:00:00", "项目", new[] { line.Replace("Mount⊙8", "Mount⊙6").Replace("TotalPrice⊙20", "TotalPrice⊙15") }, "FP-2", "", 0, "0", "", "",
                "2026-11-03 09:00:00", "F03", "三期", "P03"));
            head = Query("select Remark,SSBNCProjectName,SSBNCProjectCode from SH_StoreHouseBill where ID=" + bill);
            // The NC project name and code are stored on the header.
            Assert.Equal("三期", head.Rows[0]["SSBNCProjectName"].ToString());
            Assert.Equal("P03", head.Rows[0]["SSBNCProjectCode"].ToString());
            // The line now holds 6 units.
            Assert.Equal(6m, Convert.ToDecimal(Query("select Amount from SH_StoreHouseBillDetail where StoreHouseBillID=" + bill).Rows[0][0]));
            SetParam("30502010", "1", null);
        }

        [Fact]
        public void LossEditMovesTheFrozenUnits()
        {
            SetParam("30502020", "4", null);
            long sh = NewStoreHouse("SHLEDIT");
            long mat = NewMaterial("MAT-LEDIT-1");
            long inLine = StockIn(sh, mat, "RK-LEDIT-1", 10, 2);
            string[] lines = { "0&MAT-LEDIT-1&RK-LEDIT-1&2&3&6&&&损坏&报损&" + inLine };
            // The loss freezes 3 units.
            Assert.Equal(100, new StoreHouseBill().addLoss("BS-LEDIT-1", true, "2026-11-08", "9007", sh.ToString(), "1", "1", "1", "", lines, "1"));
            string bill = BillId("BS-LEDIT-1").ToString();
            lines = new[] { "0&MAT-LEDIT-1&RK-LEDIT-1&2&5&10&&&丢失&改为5件&" + inLine };
            // Editing to 5 units replaces the line and its check result.
            Assert.Equal(100, new StoreHouseBill().updateLoss(bill, "BS-LEDIT-1", "2026-11-09", sh.ToString(), "1", "1", "", "改", lines, "1"));
            DataTable line = Query("select Amount,LossCheckResult from SH_StoreHouseBillDetail where StoreHouseBillID=" + bill);
            Assert.Single(line.Rows);
            Assert.Equal(5m, Convert.ToDecimal(line.Rows[0]["Amount"]));
            Assert.Equal("丢失", line.Rows[0]["LossCheckResult"].ToString());
            // The freeze follows the edit: 5 instead of 3.
            Assert.Equal(new[] { 10m, 5m, 20m, 2m }, Stock(sh, mat, "RK-LEDIT-1"));
        }

        [Fact]
        public void BillApprovedAndReversedByItsFlagsOnly()
        {
            long sh = NewStoreHouse("SHFLAG");
            // An unapproved bill of kind 9025 with TaskCheckStatus 0.
            Exec("insert into SH_StoreHouseBill (BillNo,StoreHouseID,BusinessFlag,IsCheck,TaskCheckStatus) values ('SQ-FLAG-1',@s,'9025',0,0)", "@s", sh);
            string bill = BillId("SQ-FLAG-1").ToString();
            StoreHouseBill sb = new StoreHouseBill();
            // Approving answers 1 and sets IsCheck 1, TaskCheckStatus 2 and the approver's ID.
            Assert.Equal(1, sb.CheckApplyBill(bill, "7").Code);
            DataTable dt = Query("select IsCheck,TaskCheckStatus,CheckUserID from SH_StoreHouseBill where ID=" + bill);
            Assert.Equal("1", dt.Rows[0]["IsCheck"].ToString());
            Assert.Equal("2", dt.Rows[0]["TaskCheckStatus"].ToString());
            Assert.Equal("7", dt.Rows[0]["CheckUserID"].ToString());
            // A second approval answers -1.
            Assert.Equal(-1, sb.CheckApplyBill(bill, "7").Code);

            // A bill another bill was drawn from keeps its approval.
            Exec("insert into SH_StoreHouseBill (BillNo,StoreHouseID,BusinessFlag,ApplyBillID) values ('CK-FLAG-1',@s,'9005',@a)", "@s", sh, "@a", bill);
            // While a draw's ApplyBillID points at it, the reversal answers -2.
            Assert.Equal(-2, sb.UnCheckApplyBill(bill).Code);
            Exec("delete from SH_StoreHouseBill where BillNo='CK-FLAG-1'");
            // Once that draw is gone, the reversal answers 1 and the bill is unapproved.
            Assert.Equal(1, sb.UnCheckApplyBill(bill).Code);
            Assert.False(sb.IsBillCheck(bill));
        }

        [Fact]
        public void DrawClosedAndTransferRejectedReleaseTheirStock()
        {
            SetParam("30502020", "23", null);
            SetParam("30502020", "4", null);
            long sh = NewStoreHouse("SHREJ");
            long to = NewStoreHouse("SHREJ2");
            long mat = NewMaterial("MAT-REJ-1");
            long inLine = StockIn(sh, mat, "RK-REJ-1", 10, 2);
            long draw = DrawOut(sh, mat, "RK-REJ-1", inLine, 4, 2, "CK-REJ-1");
            // DelDrawBill answers with code 1, removes the bill and releases its 4 frozen units.
            Assert.Equal(1, new StoreHouseBill().DelDrawBill(draw.ToString()).Code);
            Assert.Equal(0, Count("select count(*) from SH_StoreHouseBill where BillNo='CK-REJ-1'"));
            Assert.Equal(new[] { 10m, 0m, 20m, 2m }, Stock(sh, mat, "RK-REJ-1"));

            // A rejected transfer releases its frozen units and both halves are marked rejected (3).
            string[] lines = { mat + "&MAT-REJ-1&RK-REJ-1&2&3&6&&" + inLine + "&2&6&10&0" };
            // The transfer freezes 3 units in the sending store.
            Assert.Equal(100, new StoreHouseBill().addMoveBill("DB-REJ-1", true, "2026-11-07", sh.ToString(), to.ToString(), "1", "1", "1", "", lines, "0", "", "", ""));
            Assert.Equal(new[] { 10m, 3m, 20m, 2m }, Stock(sh, mat, "RK-REJ-1"));
            // RejectMove answers 1 and releases the freeze.
            Assert.Equal(1, new StoreHouseBill().RejectMove(BillId("DB-REJ-1").ToString()));
            Assert.Equal(new[] { 10m, 0m, 20m, 2m }, Stock(sh, mat, "RK-REJ-1"));
            // Both halves are marked IsCheck 3.
            Assert.Equal(2, Count("select count(*) from SH_StoreHouseBill where BillNo like 'DB-REJ-1%' and IsCheck=3"));
        }

        [Fact]
        public void SettledBillsAreNeitherSettledAgainNorReversed()
        {
            long sh = NewStoreHouse("SHSET");
            long mat = NewMaterial("MAT-SET-1");
            StockIn(sh, mat, "RK-SET-1", 1, 2);
            StockIn(sh, mat, "RK-SET-2", 1, 2);
            long a = BillId("RK-SET-1"), b = BillId("RK-SET-2");
            // Gives the first bill a settlement task, which marks it settled.
            Exec("update SH_StoreHouseBill set SettlementTaskID=5 where ID=" + a);
            StoreHouseBill sb = new StoreHouseBill();
            Assert.True(sb.IsBillSettle(a.ToString()));
            Assert.False(sb.IsBillSettle(b.ToString()));
            // Answers 1 when any listed bill is settled, and 0 when none is.
            Assert.Equal(1, sb.CheckIsCanSettlement(a + "," + b));
            Assert.Equal(0, sb.CheckIsCanSettlement(b.ToString()));
            // A settled stock-in cannot be unapproved: -9040.
            Assert.Equal(-9040, sb.InBillUnCheck(a.ToString(), "1"));
        }
    

        [Fact]
        public void MaterialWithSupplierPricesAddedEditedAndDeleted()
        {
            Exec("insert into CRM_PurveyCompany (CompanyName) values ('管材供应商')");
            long purvey = Convert.ToInt64(Query("select max(ID) from CRM_PurveyCompany").Rows[0][0]);
            long id;
            // Supplier prices come as "supplierId&date&price" lines; out id returns the new
            // material's ID.
            Assert.Equal(100, new Material().add("MAT-PV-1", true, "水管", "1", "DN20", "米", "1", "3.5", "1", "1", "1", "", "", "BAR-PV-1", "", "", "", "",
                new[] { purvey + "&2027-12-31&3.2" }, "100", "0", "0", "", "", out id));
            Assert.Equal(id, NewMaterialId("MAT-PV-1"));
            DataTable price = Query("select PurveyID,Price from SH_MaterialPurveyCompany where MaterialID=" + id);
            Assert.Equal(purvey.ToString(), price.Rows[0]["PurveyID"].ToString());
            // One supplier price row is written at 3.2.
            Assert.Equal(3.2m, Convert.ToDecimal(price.Rows[0]["Price"]));

            // Editing rewrites the record and replaces its supplier prices.
            Assert.Equal(100, new Material().Update(id.ToString(), "MAT-PV-1", true, "PPR水管", "1", "DN25", "米", "1", "3.8", "1", "1", "1", "", "", "BAR-PV-1", "", "", "", "",
                new[] { purvey + "&2027-12-31&3.6" }, "100", "0", "0", ""));
            Assert.Equal("PPR水管", Query("select MaterialName from SH_Material where ID=" + id).Rows[0][0].ToString());
            price = Query("select Price from SH_MaterialPurveyCompany where MaterialID=" + id);
            Assert.Single(price.Rows);
            Assert.Equal(3.6m, Convert.ToDecimal(price.Rows[0]["Price"]));
            // The price comes back as text with trailing zeros, which are trimmed before
            // comparing.
            Assert.Equal("3.6", new Material().QueryMaterialPurveyPrice("MAT-PV-1", "管材供应商", "0").TrimEnd('0').TrimEnd('.'));

            // Deleting answers how many records went.
            long other = NewMaterial("MAT-PV-2");
            // delete takes comma-joined IDs and answers the count removed: 2.
            Assert.Equal(2, new Material().delete(id + "," + other));
            Assert.Equal(0, Count("select count(*) from SH_Material where MaterialCode like 'MAT-PV-%'"));

            // A material taken from the online mall: its unit by name, its supplier by the mall's supplier number.
            Exec("insert into System_ParamValue (ParamTypeID,ParamValueID,ParamValue,ParamValueName) values ('1060','25','25','盒')");
            // A supplier known by its mall supplier number.
            Exec("insert into CRM_PurveyCompany (CompanyName,Lifnr) values ('商城供应商','JD-0025')");
            long mall = Convert.ToInt64(Query("select ID from CRM_PurveyCompany where Lifnr='JD-0025'").Rows[0][0]);
            // addForJD resolves the unit name to its parameter value and the supplier by that
            // number.
            Assert.Equal(100, new Material().addForJD("MAT-JD-1", "打印纸", "1", "A4", "盒", "25.5", "1", "1", "", "得力", "JD-0025", "JD", "100012", "http://img/1.jpg"));
            DataTable jd = Query("select ID,Unit,SupplierFlag,OtherMaterialCode from SH_Material where MaterialCode='MAT-JD-1'");
            // The unit is stored as the parameter value 25.
            Assert.Equal("25", jd.Rows[0]["Unit"].ToString());
            Assert.Equal("100012", jd.Rows[0]["OtherMaterialCode"].ToString());
            DataTable jdPrice = Query("select Price from SH_MaterialPurveyCompany where PurveyID=" + mall + " and MaterialID=" + jd.Rows[0]["ID"]);
            // The mall price is recorded for that supplier.
            Assert.Equal(25.5m, Convert.ToDecimal(jdPrice.Rows[0]["Price"]));
        }

        [Fact]
        public void MaterialNamedWithAnApostropheIsAdded()
        {
            long id;
            // The name and the spec both contain apostrophes.
            Assert.Equal(100, new Material().add("MAT-APO-1", true, "O'Neill扳手", "1", "3/4'", "把", "1", "9.5", "1", "1", "1", "", "", "BAR-APO-1", "", "", "", "",
                null, "", "0", "0", "", "", out id));
            Assert.Equal(id, NewMaterialId("MAT-APO-1"));
            DataTable dt = Query("select MaterialName,Spec from SH_Material where ID=" + id);
            Assert.Equal("O'Neill扳手", dt.Rows[0]["MaterialName"].ToString());
            // Both are stored exactly as given.
            Assert.Equal("3/4'", dt.Rows[0]["Spec"].ToString());
            // A supplier line that fails takes the material back with it.
            Assert.True(new Material().add("MAT-APO-2", true, "扳手", "1", "", "把", "1", "9.5", "1", "1", "1", "", "", "BAR-APO-2", "", "", "", "",
                new[] { "abc&2026-01-01&5" }, "", "0", "0", "", out id) < 0);
            // The supplier line "abc" is not a supplier ID. The add answers negative, and the
            // material row is not kept.
            Assert.Equal(0, Query("select ID from SH_Material where MaterialCode='MAT-APO-2'").Rows.Count);
        }

        [Fact]
        public void NewMaterialCodesFollowTheClassAndItsHighestNumber()
        {
            Exec("delete from System_CodeRole where CodeTypeID in ('305015','30501505')");
            // Rule 305015 puts "." and four digits after the class code. Rule 30501505 adds "DS"
            // before the class code.
            Exec("insert into System_CodeRole (CodeTypeID,Prefix,Length) values ('305015','.',4),('30501505','DS{MaterialClassID}.',4)");
            Exec("insert into SH_MaterialClass (Code,ClassName,ParentID,LayerID) values ('MC26','五金',0,1),('MC27','电商',0,1)");
            string cls = Query("select ID from SH_MaterialClass where Code='MC26'").Rows[0][0].ToString();
            string shop = Query("select ID from SH_MaterialClass where Code='MC27'").Rows[0][0].ToString();
            Exec("insert into SH_Material (MaterialCode,MaterialName,MaterialClassID) values ('MC26.0007','a',@c),('MC26.0003','b',@c),('DSMC27.0012','c',@s)", "@c", cls, "@s", shop);
            // Numbering follows the highest existing number, not the count: 0007 is the highest,
            // so the next is MC26.0008.
            Assert.Equal("MC26.0008", Material.GetNewMaterialCode(cls));
            // {MaterialClassID} becomes the class code MC27, and 0012 is followed by 0013.
            Assert.Equal("DSMC27.0013", Material.GetECommerceMaterialCode(shop));
            // A class without materials starts at 1.
            Exec("insert into SH_MaterialClass (Code,ClassName,ParentID,LayerID) values ('MC28','空',0,1)");
            // A class with no materials starts at 0001.
            Assert.Equal("MC28.0001", Material.GetNewMaterialCode(Query("select ID from SH_MaterialClass where Code='MC28'").Rows[0][0].ToString()));
            // Removes both rules so other tests do not number with them.
            Exec("delete from System_CodeRole where CodeTypeID in ('305015','30501505')");
        }

        [Fact]
        public void MaterialClassDeletedWithItsChildrenAndTreeOfStockedClasses()
        {
            Assert.Equal(100, new MaterialClass().add("MCD1", "灯具", "0", "1", "1", "1", null, "1", ""));
            string root = new MaterialClass().GetMaterialClass(" AND Code='MCD1'").Rows[0]["ID"].ToString();
            Assert.Equal(100, new MaterialClass().add("MCD2", "灯泡", root, "1", "1", "1", null, "1", ""));
            // Deleting a class also removes its children.
            new MaterialClass().delete(long.Parse(root));
            // Both classes are gone.
            Assert.Equal(0, Count("select count(*) from SH_MaterialClass where Code in ('MCD1','MCD2')"));

            // A class holding materials is kept; the tree of one store house shows only the classes of materials in its stock.
            Assert.Equal(100, new MaterialClass().add("MCS1", "工具", "0", "1", "1", "1", null, "1", ""));
            string tools = new MaterialClass().GetMaterialClass(" AND Code='MCS1'").Rows[0]["ID"].ToString();
            Assert.Equal(100, new MaterialClass().add("MCS2", "扳手类", tools, "1", "1", "1", null, "1", ""));
            Assert.Equal(100, new MaterialClass().add("MCS3", "钳子类", tools, "1", "1", "1", null, "1", ""));
            string wrenches = new MaterialClass().GetMaterialClass(" AND Code='MCS2'").Rows[0]["ID"].ToString();
            long sh = NewStoreHouse("SHTREE");
            long mat = NewMaterial("MAT-TREE-1");
            // Files the material under 扳手类.
            Exec("update SH_Material set MaterialClassID=@c where ID=@m", "@c", wrenches, "@m", mat);
            StockIn(sh, mat, "RK-TREE-1", 2, 5);
            // The tree holds stocked materials, so deleting it is refused.
            new MaterialClass().delete(long.Parse(tools));
            // All three classes remain.
            Assert.Equal(3, Count("select count(*) from SH_MaterialClass where Code in ('MCS1','MCS2','MCS3')"));
            // The tree for this store, under first-layer class MCS1.
            MaterialClassTree tree = new MaterialClassTree(1, sh, "MCS1");
            Assert.Single(tree.Root.Childs);
            // Only the class with stock is shown; 钳子类 has none.
            Assert.Equal(new[] { "扳手类" }, tree.Root.Childs[0].Childs.Select(c => c.ClassName).ToArray());
        }

        [Fact]
        public void FinanceShareFileIdIsKeptOnceGiven()
        {
            long sh = NewStoreHouse("SHFS");
            long mat = NewMaterial("MAT-FS-1");
            StockIn(sh, mat, "RK-FS-1", 1, 2);
            long bill = BillId("RK-FS-1");
            CommonHandler h = new CommonHandler();
            // Gives the stock-in a finance-share file ID, returned in ReturnData.
            ReturnCode rc = h.CreateFSFileID(bill, 1);
            long first = Convert.ToInt64(rc.ReturnData);
            Assert.True(first > 0);
            // The ID is stored on the bill.
            Assert.Equal(first.ToString(), Query("select FSFileID from SH_StoreHouseBill where ID=" + bill).Rows[0][0].ToString());
            // Asking again returns the same ID rather than a new one.
            Assert.Equal(first, Convert.ToInt64(h.CreateFSFileID(bill, 1).ReturnData));
            Exec("insert into SH_Material_Returned (ReturnBillNo,IsCheck) values ('TL-FS-1',1)");
            long ret = Convert.ToInt64(Query("select ID from SH_Material_Returned where ReturnBillNo='TL-FS-1'").Rows[0][0]);
            // Type 2 is a return bill; its ID is stored on the return row.
            long second = Convert.ToInt64(h.CreateFSFileID(ret, 2).ReturnData);
            Assert.True(second > 0);
            Assert.Equal(second.ToString(), Query("select FSFileID from SH_Material_Returned where ID=" + ret).Rows[0][0].ToString());
            // Type 3 is refused with -100.
            Assert.Equal(-100, h.CreateFSFileID(bill, 3).Code);
        }
    

        [Fact]
        public void ImageUploadMarksAndNCViewLinkOfAPushedBill()
        {
            long sh = NewStoreHouse("SHURL");
            long mat = NewMaterial("MAT-URL-1");
            long line = StockIn(sh, mat, "RK-URL-1", 1, 2);
            long bill = BillId("RK-URL-1");
            // Pushed, and waiting for its image (5).
            Exec("update SH_StoreHouseBill set NCSyncStatus=5,PushNCBillNo='RK-URL-1' where ID=" + bill);

            // An uploaded image puts a bill waiting for it (5) back in the push queue (6); NC's upload answer marks it uploaded.
            StoreHouseNCSync sync = new StoreHouseNCSync();
            // Recording the image upload time moves the bill to 6 and sets FUploadTimeF.
            sync.UpdateFileUploadTime("RK-URL-1");
            DataTable dt = Query("select NCSyncStatus,FUploadTimeF from SH_StoreHouseBill where ID=" + bill);
            Assert.Equal("6", dt.Rows[0]["NCSyncStatus"].ToString());
            Assert.False(dt.Rows[0]["FUploadTimeF"] is DBNull);
            // NC's upload answer sets FSUploadStatus 1.
            Assert.Equal(100, sync.uploadSuccess("RK-URL-1").Code);
            Assert.Equal("1", Query("select FSUploadStatus from SH_StoreHouseBill where ID=" + bill).Rows[0][0].ToString());

            // NC's link to a pushed bill opens its page signed in as the NC viewing account, with a token kept for that account.
            Exec("insert into System_Users (UserID,UserName,Account) values (3401,'NC查看','ncviewer')");
            SetParam("30502007", "8", "ncviewer");
            // The site base address the link is built on.
            SetParam("10000000", "143", "http://wygl.local");
            // A sync log row ties the pushed bill number to the stock-in line.
            Exec("insert into SH_NCSyncLog (BillID,BillDetailIDs,PushBillNo,BillType) values (0,@d,'RK-URL-1','物料入库单')", "@d", line.ToString());
            ReturnCode rc = sync.NCGetBillURL("RK-URL-1");
            Assert.Equal(100, rc.Code);
            // The link opens the bill's detail page in view mode and ends with a token parameter.
            Assert.StartsWith("http://wygl.local/StoreHouseManagement/MaterialStoreHouseBillDetail.aspx?func=view&ID=" + bill + "&NWExID=", rc.ReturnData.ToString());
            string token = Query("select NWExID from System_MobileTokenKey where UserIDMac='3401_mac'").Rows[0][0].ToString();
            // The token is the one stored for the viewing account, URL-encoded.
            Assert.EndsWith("&NWExID=" + System.Web.HttpUtility.UrlEncode(token), rc.ReturnData.ToString());
            // A second call returns the same link, so the stored token is reused.
            Assert.Equal(rc.ReturnData, sync.NCGetBillURL("RK-URL-1").ReturnData);
            // An unknown bill number answers with the bill-not-found message.
            Assert.Equal("未找到相应单据!", sync.NCGetBillURL("RK-URL-X").Summary);
            SetParam("30502007", "8", null);
            SetParam("10000000", "143", null);
        }
    

        [Fact]
        public void StockInWithBalanceDateAndDeliveryOrderIsWritten()
        {
            SetParam("30502010", "1", "0");
            long sh = NewStoreHouse("SHADD2");
            long mat = NewMaterial("MAT-ADD-2");
            string[] lines = { "0&MAT-ADD-2&&4&5&20&电商入库&&0&&2026-11-01&2027-11-01&17.7&13&3.54" };
            // The overload with a balance date and a delivery order code is approved at once and
            // booked.
            Assert.Equal(100, new StoreHouseBill().add("RK-ADD-2", true, "0", "2026-11-04", "2026-11-30", "2026-11-05", "1", "9001", sh.ToString(), "0", "电商平台", "0",
                "1", "1", "1", "电商", "FP-3", lines, "", 0, "", "", 1, "", "0", "DO-ADD-2"));
            DataTable bill = Query("select ID,IsCheck,DeliveryOrderCode,BalanceDate from SH_StoreHouseBill where BillNo='RK-ADD-2'");
            Assert.Equal("1", bill.Rows[0]["IsCheck"].ToString());
            Assert.Equal("DO-ADD-2", bill.Rows[0]["DeliveryOrderCode"].ToString());
            // BalanceDate is stored as given.
            Assert.Equal(new DateTime(2026, 11, 30), Convert.ToDateTime(bill.Rows[0]["BalanceDate"]).Date);
            // 5 units at 4 give a balance of 20.
            Assert.Equal(new[] { 5m, 0m, 20m, 4m }, Stock(sh, mat, "RK-ADD-2"));

            // The same delivery order is not booked twice (the batch rolls back).
            new StoreHouseBill().add("RK-ADD-3", true, "0", "2026-11-04", "2026-11-30", "2026-11-05", "1", "9001", sh.ToString(), "0", "电商平台", "0",
                "1", "1", "1", "电商", "FP-3", lines, "", 0, "", "", 1, "", "0", "DO-ADD-2");
            // A second bill for the same delivery order writes nothing.
            Assert.Equal(0, Count("select count(*) from SH_StoreHouseBill where BillNo='RK-ADD-3'"));
            // The first bill's stock is unchanged.
            Assert.Equal(new[] { 5m, 0m, 20m, 4m }, Stock(sh, mat, "RK-ADD-2"));

            // A receipt of goods already issued (9027) is approved as it is written, even when bills wait for approval.
            SetParam("30502010", "1", "1");
            // Kind 9027 with approval waiting.
            Assert.Equal(100, new StoreHouseBill().add("RK-ADD-4", true, "0", "2026-11-04", "", "", "1", "9027", sh.ToString(), "0", "电商平台", "0",
                "1", "1", "1", "", "", lines, "", 0, "", "", 1, "", "0", ""));
            // It is approved as written anyway, and its stock is booked.
            Assert.True(new StoreHouseBill().IsBillCheck(BillId("RK-ADD-4").ToString()));
            Assert.Equal(new[] { 5m, 0m, 20m, 4m }, Stock(sh, mat, "RK-ADD-4"));
            SetParam("30502010", "1", null);
        }
    

        [Fact]
        public void StockInWithNCProjectFieldsIsWritten()
        {
            SetParam("30502010", "1", "0");
            long sh = NewStoreHouse("SHELR");
            long mat = NewMaterial("MAT-ELR-1");
            long file = 0;
            // Lines passed as entities instead of '&' text.
            System.Collections.Generic.List<StoreHouseBillDetailEntity> lines = new System.Collections.Generic.List<StoreHouseBillDetailEntity>
            {
                new StoreHouseBillDetailEntity { MaterialCode = "MAT-ELR-1", Price = 6, Amount = 2, Balance = 12, NoTaxPrice = 5.31m, NoTaxAmount = 10.62m, TaxRate = "13" }
            };
            // ref file carries the attached file ID in and out; the last three arguments are the
            // finance company and the NC project name and code.
            ReturnCode rc = new StoreHouseBill().addBillForElralor("RK-ELR-1", true, "0", 0, "2026-11-04", "2026-11-25", "", "", "1", "9001", sh.ToString(), "0", "项目供应商", "0",
                "1", "1", "1", "", "FP-ELR", lines, "", 0, ref file, "", "", 0, "", "", "F02", "二期", "P02");
            Assert.Equal(100, rc.Code);
            DataTable bill = Query("select IsCheck,SSBNCProjectName,SSBNCProjectCode,CloseAccountDate from SH_StoreHouseBill where BillNo='RK-ELR-1'");
            // Approved at once.
            Assert.Equal("1", bill.Rows[0]["IsCheck"].ToString());
            Assert.Equal("二期", bill.Rows[0]["SSBNCProjectName"].ToString());
            Assert.Equal("P02", bill.Rows[0]["SSBNCProjectCode"].ToString());
            // CloseAccountDate takes the second date argument.
            Assert.Equal(new DateTime(2026, 11, 25), Convert.ToDateTime(bill.Rows[0]["CloseAccountDate"]).Date);
            // 2 units at 6 give a balance of 12.
            Assert.Equal(new[] { 2m, 0m, 12m, 6m }, Stock(sh, mat, "RK-ELR-1"));
            SetParam("30502010", "1", null);
        }
    

        [Fact]
        public void TransferEditedThenDeleted()
        {
            SetParam("30502020", "4", null);
            long from = NewStoreHouse("SHMVE1");
            long to = NewStoreHouse("SHMVE2");
            long mat = NewMaterial("MAT-MVE-1");
            long inLine = StockIn(from, mat, "RK-MVE-1", 10, 2);
            string[] lines = { mat + "&MAT-MVE-1&RK-MVE-1&2&4&8&调拨&" + inLine + "&2&8&10&0" };
            // The transfer freezes 4 units.
            Assert.Equal(100, new StoreHouseBill().addMoveBill("DB-MVE-1", true, "2026-11-07", from.ToString(), to.ToString(), "1", "1", "1", "", lines, "0", "", "", ""));
            string outBill = BillId("DB-MVE-1").ToString(), inBill = BillId("DB-MVE-1_1").ToString();

            // Both halves take the new lines; the frozen units follow.
            lines = new[] { mat + "&MAT-MVE-1&RK-MVE-1&2&6&12&改为6件&" + inLine + "&2&12&10&0" };
            // Editing the out half rewrites both halves to 6 units.
            Assert.Equal(100, new StoreHouseBill().updateMove(outBill, "DB-MVE-1", "2026-11-08", from.ToString(), to.ToString(), "1", "1", "2026-11-08", "改", lines, "0", "", "", ""));
            Assert.Equal(new[] { 6m, 6m }, Query("select Amount from SH_StoreHouseBillDetail where StoreHouseBillID in (" + outBill + "," + inBill + ") order by StoreHouseBillID")
                .Rows.Cast<DataRow>().Select(r => Convert.ToDecimal(r[0])).ToArray());
            // The remark is copied to the in half.
            Assert.Equal("改", Query("select Remark from SH_StoreHouseBill where ID=" + inBill).Rows[0][0].ToString());
            // The freeze follows the edit: 6.
            Assert.Equal(new[] { 10m, 6m, 20m, 2m }, Stock(from, mat, "RK-MVE-1"));

            // Deleting the transfer takes both halves and releases the units.
            Assert.Equal(1, new StoreHouseBill().deleteMove(outBill));
            // deleteMove answered 1 and removed both halves.
            Assert.Equal(0, Count("select count(*) from SH_StoreHouseBill where BillNo like 'DB-MVE-1%'"));
            // It also released the freeze.
            Assert.Equal(new[] { 10m, 0m, 20m, 2m }, Stock(from, mat, "RK-MVE-1"));
        }
    

        [Fact]
        public void ReceiptLineMovedToAnotherMaterial()
        {
            long sh = NewStoreHouse("SHADJ");
            long wrong = NewMaterial("MAT-ADJ-1");
            long right = NewMaterial("MAT-ADJ-2");
            long line = StockIn(sh, wrong, "RK-ADJ-1", 5, 2);
            // The line and its batch's stock move to the right material; the change is logged.
            string[] lines = { line + "&MAT-ADJ-2&RK-ADJ-1&&5&2" };
            // Line: detail ID, new code, batch, an empty field, amount 5, price 2. Answers 1.
            Assert.Equal(1, new StoreHouseBill().AdjustMaterial(BillId("RK-ADJ-1").ToString(), "RK-ADJ-1", "2026-11-02", "9001", sh.ToString(), "0", "", "0", "1", "1", "", "", lines, "", ""));
            Assert.Equal(right.ToString(), Query("select MaterialID from SH_StoreHouseBillDetail where ID=" + line).Rows[0][0].ToString());
            // The old material's batch row is removed.
            Assert.Null(Stock(sh, wrong, "RK-ADJ-1"));
            // The new material's batch row holds {5,0,10,2}.
            Assert.Equal(new[] { 5m, 0m, 10m, 2m }, Stock(sh, right, "RK-ADJ-1"));
            // The operation log records both codes.
            Assert.Equal(1, Count("select count(*) from System_OperationLog where Summary like '%RK-ADJ-1%MAT-ADJ-1%修改为%MAT-ADJ-2%'"));
        }

        [Fact]
        public void UnapprovedLossDeletedReleasesItsStock()
        {
            SetParam("30502020", "4", null);
            long sh = NewStoreHouse("SHLDEL");
            long mat = NewMaterial("MAT-LDEL-1");
            long inLine = StockIn(sh, mat, "RK-LDEL-1", 10, 2);
            string[] lines = { "0&MAT-LDEL-1&RK-LDEL-1&2&3&6&&&损坏&&" + inLine };
            // The loss freezes 3 units.
            Assert.Equal(100, new StoreHouseBill().addLoss("BS-LDEL-1", true, "2026-11-08", "9007", sh.ToString(), "1", "1", "1", "", lines, "1"));
            Assert.Equal(new[] { 10m, 3m, 20m, 2m }, Stock(sh, mat, "RK-LDEL-1"));
            // Deleting the unapproved loss answers 1 and removes the bill.
            Assert.Equal(1, new StoreHouseBill().deleteLoss(BillId("BS-LDEL-1").ToString()));
            Assert.Equal(0, Count("select count(*) from SH_StoreHouseBill where BillNo='BS-LDEL-1'"));
            // The 3 frozen units are released.
            Assert.Equal(new[] { 10m, 0m, 20m, 2m }, Stock(sh, mat, "RK-LDEL-1"));
        }
    

        [Fact]
        public void BillImagesGoToTheFinanceShare()
        {
            string url = StubListener.StubHttpHost.Start(int.Parse(System.Configuration.ConfigurationManager.AppSettings["PushStubPort"]));
            StubImageCenter.ImageCenter.Register("/image/upload");
            // The ticket key the image centre expects, matching 3035151040/6.
            StubImageCenter.ImageCenter.TicketKey = "img-key";
            // The image route and the fields sent with each upload.
            SetParam("3035151040", "3", url + "/image/upload");
            SetParam("3035151040", "4", "WYGL");
            SetParam("3035151040", "5", "XSC");
            SetParam("3035151040", "6", "img-key");
            long sh = NewStoreHouse("SHFSU");
            Exec("insert into System_Users (UserID,UserName,Account) values (2801,'库管员','kgy')");
            // The store manager's account and the NC project code travel with each uploaded image.
            Exec("update SH_StoreHouse set IsAutoSyncNc=2,ManagerUserID=2801,NCProjectCode='P28' where ID=@s", "@s", sh);
            long mat = NewMaterial("MAT-FSU-1");
            long line = StockIn(sh, mat, "RK-FSU-1", 1, 2);
            long bill = BillId("RK-FSU-1");
            // Pushed as AP-FSU-1, with its image not yet uploaded (2).
            Exec("update SH_StoreHouseBill set NCSyncStatus=3,FSUploadStatus=2,PushNCBillNo='AP-FSU-1' where ID=" + bill);
            // A return pushed as AP-FSU-2, also waiting.
            Exec("insert into SH_Material_Returned (ReturnBillNo,IsCheck,NCSyncStatus,FSUploadStatus,PushNCBillNo) values ('TL-FSU-1',1,3,2,'AP-FSU-2')");
            long ret = Convert.ToInt64(Query("select ID from SH_Material_Returned where ReturnBillNo='TL-FSU-1'").Rows[0][0]);
            Exec("insert into SH_Material_Returned_Detail (ReturnedID,StoreHouseBillDetailID,Amount) values (@r,@d,1)", "@r", ret, "@d", line);
            foreach (string batch in new[] { "RK-FSU-1", "TL-FSU-1" })
            {
                string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), batch + ".pdf");
                System.IO.File.WriteAllText(path, "%PDF " + batch);
                long fileId = new BelleRia.Ado.SystemFile().getFileId();
                new BelleRia.Ado.SystemFile().add(fileId.ToString(), batch + ".pdf", "upload/" + batch + ".pdf", 10);
                // Each file is recorded against the bill number it belongs to.
                Assert.True(new WyglClass.Charge.NcFileUpload().InsertFile(batch + ".pdf", fileId, batch, "1", "1", path));
            }

            // A pushed bill's images (and a pushed return's) reach the image centre under NC's number; each is marked uploaded.
            CommonHandler h = new CommonHandler();
            // Type 1 is a stock-in. Its image goes under NC's number, with the manager's account
            // and the project code.
            Assert.Equal(100, h.UploadFileToFinanceShare(bill.ToString(), 1).Code);
            Assert.Contains(StubImageCenter.ImageCenter.Files, f => f.Barcode == "AP-FSU-1" && f.UserAccount == "kgy" && f.BranchCode == "P28");
            // The bill is marked uploaded.
            Assert.Equal("1", Query("select FSUploadStatus from SH_StoreHouseBill where ID=" + bill).Rows[0][0].ToString());
            // Type 4 is a return; it is uploaded and marked the same way.
            Assert.Equal(100, h.UploadFileToFinanceShare(ret.ToString(), 4).Code);
            Assert.Contains(StubImageCenter.ImageCenter.Files, f => f.Barcode == "AP-FSU-2");
            Assert.Equal("1", Query("select FSUploadStatus from SH_Material_Returned where ID=" + ret).Rows[0][0].ToString());

            // Uploaded once, a bill is refused a second time.
            Assert.Equal("附件已推送成功的单据无法再次推送，单据号：RK-FSU-1", h.UploadFileToFinanceShare(bill.ToString(), 1).Summary);
        }

        /// <summary>
        /// An empty ID list is answered with -100 and nothing is pushed.
        /// </summary>
        [Fact]
        public void FinanceShareUploadOfNoBillIsNotReportedAsDone()
        {
            // Nothing chosen: the lookup fails, so nothing is pushed and the caller is told so.
            Assert.Equal(-100, new CommonHandler().UploadFileToFinanceShare("", 1).Code);
        }
    

        [Fact]
        public void BillsWaitForTheirSourceBillInNC()
        {
            long sh = NewStoreHouse("SHSYNC");
            long mat = NewMaterial("MAT-SYNC-1");
            long inLine = StockIn(sh, mat, "RK-SYNC-1", 10, 2);
            long draw = DrawOut(sh, mat, "RK-SYNC-1", inLine, 4, 2, "CK-SYNC-1");
            // A return that names the draw.
            Exec("insert into SH_Material_Returned (ReturnBillNo,BillNo) values ('TL-SYNC-1','CK-SYNC-1')");
            long ret = Convert.ToInt64(Query("select ID from SH_Material_Returned where ReturnBillNo='TL-SYNC-1'").Rows[0][0]);
            StoreHouseNCSync sync = new StoreHouseNCSync();
            // A draw waits until the stock-in of its batch is in NC (1 or 4); a return until its draw is.
            Assert.False(sync.IsCanSync(draw, 2));
            // The draw waits while its stock-in is unpushed, and the return waits while its draw
            // is unpushed.
            Assert.False(sync.IsCanSync(ret, 4));
            // Marks both pushed (4).
            Exec("update SH_StoreHouseBill set NCSyncStatus=4 where BillNo in ('RK-SYNC-1','CK-SYNC-1')");
            Assert.True(sync.IsCanSync(draw, 2));
            // Now both may go.
            Assert.True(sync.IsCanSync(ret, 4));
        }
    

        [Fact]
        public void PurchaseStockInEditedThenDeleted()
        {
            // 30502020/5 is cleared and approval waits.
            SetParam("30502020", "5", null);
            SetParam("30502010", "1", "1");
            long sh = NewStoreHouse("SHBUY");
            long mat = NewMaterial("MAT-BUY-1");
            Exec("insert into SH_MaterialBuyBill (BillNo,States) values ('CG-BUY-1',0)");
            long buy = Convert.ToInt64(Query("select ID from SH_MaterialBuyBill where BillNo='CG-BUY-1'").Rows[0][0]);
            // The purchase line: 5 units at 3.
            Exec("insert into SH_MaterialBuyBillDetail (MaterialBuyBillID,MaterialID,Price,Amount) values (@b,@m,3,5)", "@b", buy, "@m", mat);
            long buyLine = Convert.ToInt64(Query("select ID from SH_MaterialBuyBillDetail where MaterialBuyBillID=" + buy).Rows[0][0]);
            // An unapproved purchase receipt (9021) for the purchase.
            Exec("insert into SH_StoreHouseBill (BillNo,StoreHouseID,InStoreHouseID,BusinessFlag,IsCheck,InOutOpdate,MaterialBuyBillID) values ('RK-BUY-1',@s,@s,'9021',0,'2026-11-02',@b)", "@s", sh, "@b", buy);
            long bill = BillId("RK-BUY-1");

            // The purchase receipt takes its lines, linked to the purchase lines they receive.
            string line = buyLine + "&MAT-BUY-1&&3&5&15&采购&&0&&&&13.27&13&2.65&个&5&3&2.65&&&2";
            // The line starts with the purchase line's ID and ends with category 2.
            Assert.Equal(100, new StoreHouseBill().updateBuyBill(bill.ToString(), "RK-BUY-1", buy.ToString(), "2026-11-03", sh.ToString(), "0", "供应商", "0", "FP-BUY",
                "1", "1", "2026-11-03 08:00:00", "采购入库", new[] { line }, "", "", "CG-BUY-1"));
            DataTable lines = Query("select Amount,Balance,MaterialCategory from SH_StoreHouseBillDetail where StoreHouseBillID=" + bill);
            Assert.Equal(5m, Convert.ToDecimal(lines.Rows[0]["Amount"]));
            // The category is stored from the line's last field.
            Assert.Equal("2", lines.Rows[0]["MaterialCategory"].ToString());
            // The purchase line now points at the receipt.
            Assert.Equal(bill.ToString(), Query("select StoreHouseBillID from SH_MaterialBuyBillDetail where ID=" + buyLine).Rows[0][0].ToString());
            // One link row between the receipt and the purchase line.
            Assert.Equal(1, Count("select count(*) from SH_StoreHouseBill_BuyDetail where StoreHouseBillID=" + bill));

            // Deleted, it frees the purchase lines for another receipt.
            Assert.Equal(1, new StoreHouseBill().deleteBuyBill(bill.ToString()));
            Assert.Equal(0, Count("select count(*) from SH_StoreHouseBill where ID=" + bill));
            // It frees the purchase line, whose pointer is set back to 0.
            Assert.Equal("0", Query("select StoreHouseBillID from SH_MaterialBuyBillDetail where ID=" + buyLine).Rows[0][0].ToString());
            // It also removes the link row.
            Assert.Equal(0, Count("select count(*) from SH_StoreHouseBill_BuyDetail where StoreHouseBillID=" + bill));
            SetParam("30502010", "1", null);
        }
    }
}
