// The start: does the hosts' part (the SQL Server stand-in, a signed-in web session, the workflow engine's call of a
// handler) and runs a few jobs of each part through the project's classes, printing what they return.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.Configuration;
using System.Web.SessionState;
using System.Xml;
using BelleRia;
using BelleRia.Ado;
using BelleRia.Base;
using PrideNex.Process;
using Stubs.SqlServer;
using WyglClass.Charge;
using WyglClass.StoreHouse;
using WyglClass.Tenement;

namespace Start
{
    /// <summary>
    /// Runs the demo sections in a fixed order against one database server started here. The
    /// sections share the rows they insert: Tenement sets house and customer, which Charge then
    /// uses.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // A UTF-8 encoding without a byte-order mark lets the Chinese names print without
            // stray BOM bytes at the start of the output.
            Console.OutputEncoding = new UTF8Encoding(false);
            // GenNum reads Server.config from the current directory: the program's own, as the host runs it.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // The port comes from the SqlServerPort app setting; int.Parse throws if it is
            // missing. The schema file is located by FindSchema.
            var server = new TdsServer(int.Parse(ConfigurationManager.AppSettings["SqlServerPort"]), FindSchema());
            server.Start();
            try
            {
                // SignIn goes first so HttpContext.Current carries the session values during every
                // later section.
                SignIn(1001, "张伟", "zhang.wei");
                Framework();
                Workflow();
                StoreHouse();
                Tenement();
                Charge();
            }
            finally
            {
                // Pooled connections are released before the server stops, so none is left open to
                // it.
                SqlConnection.ClearAllPools();
                server.Stop();
            }
        }

        static void Framework()
        {
            Console.WriteLine("== BelleRia ==");
            // The password is stored as Util.Encode output; later a Password read back is compared
            // with Encode of the new password.
            Exec("insert into System_Users (UserID,CompanyID,Account,UserName,Password,UserStatus,MobilePhone) values (1001,1,'zhang.wei','张伟',@P,1,'13900001001')",
                "@P", Util.Encode("Lm4kQ8rt"));
            Exec("insert into System_UserPermission (UserID) values (1001)");
            string month = DateTime.Now.ToString("yyyyMM");
            // Two complaint orders for room 30101, one dated a day back and one now. Their IDs are
            // the current month followed by a six-digit number.
            Exec("insert into BPM_投诉处理单 (WorkOrderID,CustomerRoomID,CreateDate) values (@W,30101,@D)", "@W", month + "000006", "@D", DateTime.Now.AddDays(-1));
            Exec("insert into BPM_投诉处理单 (WorkOrderID,CustomerRoomID,CreateDate) values (@W,30101,@D)", "@W", month + "000007", "@D", DateTime.Now);

            SystemUsers users = new SystemUsers();
            Print("CheckPass(\"Hx7mP2kd\")", users.CheckPass("Hx7mP2kd"));
            Print("CheckPass(\"Qwe7Rp5m\")", users.CheckPass("Qwe7Rp5m"));
            Print("UpdatePassWord(\"Lm4kQ8rt\", \"Hx7mP2kd\")", new SystemUsers().UpdatePassWord("Lm4kQ8rt", "Hx7mP2kd"));
            DataTable user = new SystemUsers().UpdateByWygl(new Dictionary<string, string> { { "account", "zhang.wei" }, { "companyid", "1" }, { "username", "张伟(客服)" } });
            Console.WriteLine("UpdateByWygl zhang.wei -> UserID={0} UserName={1}", user.Rows[0]["UserID"], user.Rows[0]["UserName"]);
            Console.WriteLine("findUser(\"1001\") Password = Encode(\"Hx7mP2kd\"): {0}", new SystemUsers().findUser("1001").Rows[0]["Password"].Equals(Util.Encode("Hx7mP2kd")));
            Console.WriteLine("GenNum.GetWorkOrderID() = {0}", new GenNum().GetWorkOrderID());
            Console.WriteLine("GenNum.GetComplaintsCountByHouseID(\"30101\") = {0}", GenNum.GetComplaintsCountByHouseID("30101"));
        }

        // The workflow engine's part: it constructs the process's handler with the task id and calls the event's member.
        static void Workflow()
        {
            Console.WriteLine("== PrideNex ==");
            // Plan 501 starts unaudited (IsAudit 0), with no CheckTaskID.
            Exec("insert into Wygl_Equip_MaintainPlanPrimary (ID,IsAudit) values (501,0)");
            XmlDocument form = new XmlDocument();
            form.LoadXml("<XForm><FormData><BPM_LC_设施设备维保计划审核><PlanID>501</PlanID></BPM_LC_设施设备维保计划审核></FormData></XForm>");
            // The lambda re-reads the plan row each time it is called, so every printed line shows
            // the state after that handler call.
            Func<string> plan = () => { DataRow r = Query("select IsAudit,CheckTaskID from Wygl_Equip_MaintainPlanPrimary where ID=501").Rows[0]; return "IsAudit=" + r[0] + " CheckTaskID=" + r[1]; };

            MaintainPlanPrimaryCheck handler = new MaintainPlanPrimaryCheck(7001);
            // WriteLine's arguments are evaluated left to right, so the handler call runs before
            // plan() reads the row.
            Console.WriteLine("MaintainPlanPrimaryCheck(7001).DoCustomBusiness(start step) -> \"{0}\", plan 501 {1}", handler.DoCustomBusiness("7001", "", "Post", "0", form, "0"), plan());
            Console.WriteLine("MaintainPlanPrimaryCheck(7001).Reject(true) -> \"{0}\", plan 501 {1}", handler.Reject(true), plan());
            Console.WriteLine("MaintainPlanPrimaryCheck(7001).Continue(true) -> \"{0}\", plan 501 {1}", handler.Continue(true), plan());
            Console.WriteLine("MaintainPlanPrimaryCheck(7001).DoCustomBusiness(last step) -> \"{0}\", plan 501 {1}", handler.DoCustomBusiness("7001", "3", "Post", "1", form, "0"), plan());
        }

        // WyglClass, store house: a material class and a material, then a stock-in bill approved into the balance.
        static void StoreHouse()
        {
            Console.WriteLine("== WyglClass: StoreHouse ==");
            Exec("insert into SH_StoreHouse (StoreHouseCode,StoreHouseName,DepartmentID,Status) values ('WH01','一号仓库','D01',0)");
            // The store house ID is assigned by the database, so it is read back by code.
            string storeHouse = Query("select ID from SH_StoreHouse where StoreHouseCode='WH01'").Rows[0][0].ToString();

            Console.WriteLine("MaterialClass.add(\"WJ\", \"五金\") -> {0}", new MaterialClass().add("WJ", "五金", "0", "1", "1001", "1001", null, "1", ""));
            // The parent class's ID is looked up by code so it can be passed to the child class.
            string classId = new MaterialClass().GetMaterialClass(" AND Code='WJ'").Rows[0]["ID"].ToString();
            Console.WriteLine("MaterialClass.add(\"WJ01\", \"螺丝\", parent WJ) -> {0}", new MaterialClass().add("WJ01", "螺丝", classId, "1", "1001", "1001", null, "1", ""));
            DataRow child = new MaterialClass().GetMaterialClass(" AND Code='WJ01'").Rows[0];
            Console.WriteLine("GetMaterialClass(WJ01) -> LayerID={0} AncestorName={1}", child["LayerID"], child["AncestorName"]);
            Console.WriteLine("Material.add(\"M0001\", \"十字螺丝\") -> {0}", new Material().add("M0001", true, "十字螺丝", child["ID"].ToString(), "M6", "盒", "1", "8.5", "1", "1001", "1001", "", "0", "6900000000012", "", "", "", ""));

            // The stock the user has: stock-in bill RK0001 (approved, 20 boxes) and an earlier batch with 4 of 10 boxes frozen by an issue bill.
            Exec("insert into SH_StoreHouseBill (BillNo,StoreHouseID,BusinessFlag,InOutOpdate,InOutUserID,IsCheck) values ('RK0001',@S,'9001',@D,1001,1)", "@S", storeHouse, "@D", DateTime.Today);
            long billId = PublicFuction.CNullToInt64(Query("select ID from SH_StoreHouseBill where BillNo='RK0001'").Rows[0][0]);
            long material = PublicFuction.CNullToInt64(Query("select ID from SH_Material where MaterialCode='M0001'").Rows[0][0]);
            // The line's balance is 20 boxes × 8.5 = 170.
            Exec("insert into SH_StoreHouseBillDetail (StoreHouseBillID,MaterialID,BatchNo,Price,Amount,Balance) values (@B,@M,'RK0001',8.5,20,170)", "@B", billId, "@M", material);
            // Two batches of the material: RK0000 with 10 boxes at 8 (balance 80) and 4 frozen,
            // and RK0001 matching the bill line above.
            Exec("insert into SH_MaterialBalance (MaterialID,StoreHouseID,BatchNo,Amount,FreezeAmount,Balance,Price) values (@M,@S,'RK0000',10,4,80,8),(@M,@S,'RK0001',20,0,170,8.5)",
                "@M", material, "@S", storeHouse);

            StoreHouseBill bill = new StoreHouseBill();
            Console.WriteLine("StoreHouseBill.GetMaterialAmount(RK0001, M0001) -> {0}", bill.GetMaterialAmount(billId.ToString(), "M0001"));
            Console.WriteLine("StoreHouseBill.QueryMaterialBalance(WH01, M0001, RK0001) -> {0}", bill.QueryMaterialBalance(storeHouse, "M0001", "RK0001"));
            foreach (DataRow r in bill.QueryMaterialBatch(" AND b.MaterialCode='M0001'", "ASC").Rows)
                Console.WriteLine("StoreHouseBill.QueryMaterialBatch(M0001) -> batch {0} available {1}", r["BatchNo"], r["AvailableAmount"]);
        }

        /// <summary>
        /// Set by Tenement and read by Charge; both stay 0 if Tenement has not run.
        /// </summary>
        static long house, customer;

        // WyglClass, tenants: the owner of a house changes the plate of the car on record.
        static void Tenement()
        {
            Console.WriteLine("== WyglClass: Tenement ==");
            // Insert returns the new row's ID through max(ID) on the same table.
            house = Insert("insert into CRM_HouseInfo (HouseName,ResID,OrderStr,OrderID) values ('A-101','A101','001',1)");
            customer = Insert("insert into Wygl_Tenement_CustomerInfo (CustomerID,CustomerName,CustomerKind,HouseID) values ('C0001','张三','1',@H)", "@H", house);
            Insert("insert into Wygl_Tenement_Sales (CustomerID,HouseID,TenementStatus,IsMainHouse,ContractID) values (@C,@H,'1','1','HT0001')", "@C", customer, "@H", house);
            long car = Insert("insert into Wygl_Tenement_AutoRecord (CustomerID,OwnerCustomerID,HouseID,AutoID,IsUsing,OperatorID) values (@C,@C,@H,'粤B12345',1,1001)", "@C", customer, "@H", house);

            AutoRecord cars = new AutoRecord();
            Console.WriteLine("AutoRecord.IsSales(A-101) -> {0}", cars.IsSales(house));
            // The plate is changed on the car record, which is then read back to show the stored
            // values.
            cars.EditAutoRecord(car, "P-01", "粤B54321", "", "", "1", "2", customer, "换车牌");
            DataRow r = cars.FindAutoRecord(car).Rows[0];
            Console.WriteLine("AutoRecord.EditAutoRecord then FindAutoRecord -> {0} {1} {2} operator {3}", r["AutoID"], r["OwnerCustomerName"], r["Remark"], r["OperatorName"]);
        }

        // WyglClass, charging: a house changes hands; the customer's open ordinary charges, and the old customer's share by days.
        static void Charge()
        {
            Console.WriteLine("== WyglClass: Charge ==");
            // The inner Insert runs first and supplies the charge item ID for the standard.
            long fee = Insert("insert into Wygl_Charge_ChargeStandard (ChargeItemID,ChargeName) values (@I,'物业费标准')",
                "@I", Insert("insert into Wygl_Charge_ChargeItem (ChargeItemName,ChargeItemTypeID) values ('物业费','1')"));
            long deposit = Insert("insert into Wygl_Charge_ChargeStandard (ChargeItemID,ChargeName) values (@I,'押金标准')",
                "@I", Insert("insert into Wygl_Charge_ChargeItem (ChargeItemName,ChargeItemTypeID) values ('押金','3')"));
            // One statement template serves three charge rows, which differ only in standard,
            // IsPaid value and amount.
            const string detail = "insert into Wygl_Charge_CustomerChargeDetail (HouseID,CustomerID,ChargeID,IsPaid,IsCheck,CalcStartDate,ActualChargeSum) values (@H,@C,@S,@P,1,'2026-06-01',@A)";
            Insert(detail, "@H", house, "@C", customer, "@S", fee, "@P", 0, "@A", 300);
            Insert(detail, "@H", house, "@C", customer, "@S", fee, "@P", 2, "@A", 300);
            Insert(detail, "@H", house, "@C", customer, "@S", deposit, "@P", 0, "@A", 1000);

            foreach (DataRow r in new CustomerChargeTransfer().QueryGeneralChargeForMoveIn(house.ToString(), customer.ToString(), "2026-06-11").Rows)
                Console.WriteLine("CustomerChargeTransfer.QueryGeneralChargeForMoveIn(A-101, 张三) -> {0} {1} {2}", r["CustomerName"], r["ChargeName"], r["ActualChargeSum"]);
            Console.WriteLine("CustomerChargeTransfer.CalcOldCustomerCharge(300, 2026-06-01..30, moved 2026-06-11) -> {0}",
                CustomerChargeTransfer.CalcOldCustomerCharge(300m, new DateTime(2026, 6, 1), new DateTime(2026, 6, 30), new DateTime(2026, 6, 11)));
        }

        static void Print(string job, ReturnCode rc)
        {
            Console.WriteLine("{0} -> {1} {2}", job, rc.Code, rc.Summary);
        }

        /// <summary>
        /// nameValues alternates parameter name and value. An odd count throws
        /// IndexOutOfRangeException, and a failed statement throws with its SQL, ending the run.
        /// </summary>
        static void Exec(string sql, params object[] nameValues)
        {
            ParameterList pl = new ParameterList();
            for (int i = 0; i < nameValues.Length; i += 2) pl.addParameter((string)nameValues[i], nameValues[i + 1]);
            ReturnCode rc = DataSource.Execute(sql, pl);
            if (rc.Code < 0) throw new InvalidOperationException(sql + ": " + rc.Summary);
        }

        static long Insert(string sql, params object[] nameValues)
        {
            Exec(sql, nameValues);
            // Statements start with "insert into <table> ", so word 2 is the table name. Example:
            // "insert into CRM_HouseInfo (..." splits to "insert", "into", "CRM_HouseInfo".
            // max(ID) gives the new row only because nothing else inserts in between.
            return PublicFuction.CNullToInt64(Query("select max(ID) from " + sql.Split(' ')[2]).Rows[0][0]);
        }

        static DataTable Query(string sql)
        {
            DataTable dt = new DataTable();
            // The ReturnCode is not checked; a failed query comes back as an empty table.
            DataSource.Query(sql, null, dt);
            return dt;
        }

        static string FindSchema()
        {
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string path = Path.Combine(dir.FullName, "db", "schema.sql");
                if (File.Exists(path)) return path;
            }
            throw new FileNotFoundException("db/schema.sql not found above " + AppDomain.CurrentDomain.BaseDirectory);
        }

        // The web front end's part: a request of a signed-in user with the session the framework reads. Mono's System.Web,
        // once started outside a web server, sends every ConfigurationManager read to web.config files that don't exist
        // here, so the program's own settings are put back.
        static void SignIn(long userId, string userName, string account)
        {
            const BindingFlags Static = BindingFlags.Static | BindingFlags.NonPublic;
            FieldInfo system = typeof(ConfigurationManager).GetField("configSystem", Static);
            // The private configSystem field is saved before the HttpContext constructor runs and
            // restored after it, so the order of these steps matters. If the field doesn't exist,
            // this step is skipped.
            object saved = system == null ? null : system.GetValue(null);
            HttpContext ctx = new HttpContext(new HttpRequest("", "http://localhost/CallData.aspx", ""), new HttpResponse(new StringWriter()));
            if (saved != null) system.SetValue(null, saved);
            FieldInfo old = typeof(WebConfigurationManager).GetField("oldConfig", Static);
            FieldInfo settings = typeof(ConfigurationSettings).GetField("config", Static);
            // ConfigurationSettings.config gets WebConfigurationManager's oldConfig value. The
            // step is skipped when either field or that value is null.
            if (old != null && settings != null && old.GetValue(null) != null) settings.SetValue(null, old.GetValue(null));
            // An in-process session with ID "start", a 20-minute timeout, URI cookie mode, not
            // read-only.
            SessionStateUtility.AddHttpSessionStateToContext(ctx, new HttpSessionStateContainer("start", new SessionStateItemCollection(),
                new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseUri, SessionStateMode.InProc, false));
            ctx.Session["UserID"] = userId;
            ctx.Session["UserName"] = userName;
            ctx.Session["Account"] = account;
            // Made current so code reading HttpContext.Current sees this request and its session.
            HttpContext.Current = ctx;
        }
    }
}
