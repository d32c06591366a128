/*
 * Integration tests that run the tenant, owner, vehicle, room, building-system, HR, quality,
 * survey, signing-request and start-page classes against the configured database, then read back
 * the rows those classes leave behind. Each test builds its fixtures with fixed IDs through Exec
 * and the House, Customer, Sale and Room helpers, which delete before inserting so a rerun starts
 * from the same state. Rows and One read the results, and One doubles as an exactly-one-row
 * assertion. Scheduled jobs are called after AsScheduler clears the web context. Tests that need
 * an outside HTTP endpoint start a local listener on a port from the app settings and stop it in a
 * finally block.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Data;
using System.Linq;
using BelleRia;
using BelleRia.Base;
using WyglClass.House;
using WyglClass.HumanResource;
using WyglClass.Quality;
using WyglClass.Survey;
using WyglClass.Tenement;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>Tenants, houses, HR, quality, survey and the ICBC signing requests (TE-n in shared/areas/tenement.md).</summary>
    // One collection with BankTests: both set (and this one deletes) the partition list System_ParamValue 90100585.
    [Collection("Partitions")]
    public class TenementTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for every fact, so the host start and the
        /// sign-in as user 1 run before each test; later assertions that expect OpUserID,
        /// UpdateUserID or UserID 1 depend on this sign-in.
        /// </summary>
        public TenementTests()
        {
            TestHost.Start();
            WebHost.SignIn(1, "tester", "tester");
        }

        static void Exec(string sql, params object[] nameValues)
        {
            ParameterList pl = new ParameterList();
            // The index steps by two: each name is paired with the value that follows it, and a
            // value may be of any type, such as the DateTime bound at the birthday fixture.
            for (int i = 0; i < nameValues.Length; i += 2) pl.addParameter((string)nameValues[i], nameValues[i + 1]);
            ReturnCode rc = DataSource.Execute(sql, pl);
            // A ReturnCode whose Code is above zero counts as success; on failure the assertion
            // message carries the summary and message so the failing SQL can be traced.
            Assert.True(rc.Code > 0, rc.Summary + " " + rc.Message);
        }

        /// <summary>
        /// Runs a query with no parameters, so callers concatenate their IDs into the SQL; the
        /// result is checked for success before the table is returned.
        /// </summary>
        static DataTable Rows(string sql)
        {
            DataTable dt = new DataTable();
            ReturnCode rc = DataSource.Query(sql, null, dt);
            Assert.True(rc.Code > 0, rc.Summary + " " + rc.Message);
            return dt;
        }

        /// <summary>
        /// Asserts exactly one row before returning it, so calls whose result is discarded, as with
        /// the investigation row or the open meter reading, are pure existence checks.
        /// </summary>
        static DataRow One(DataTable dt)
        {
            Assert.Equal(1, dt.Rows.Count);
            return dt.Rows[0];
        }

        /// <summary>
        /// Delete then insert works as an upsert of a single parameter value keyed by type and
        /// value ID; the same text is stored as both the value and its display name.
        /// </summary>
        static void Param(string type, string id, string value)
        {
            Exec("delete from System_ParamValue where ParamTypeID=@T and ParamValueID=@I", "@T", type, "@I", id);
            Exec("insert into System_ParamValue (ParamTypeID,ParamValueID,ParamValue,ParamValueName) values (@T,@I,@V,@V)", "@T", type, "@I", id, "@V", value);
        }

        /// <summary>The scheduler runs jobs outside any web request.</summary>
        static void AsScheduler()
        {
            // Clears the current context on this thread for the rest of the test; callers invoke
            // it just before a job entry point such as OnTimeMq, DjMonitor or CheckIOS.
            System.Web.HttpContext.Current = null;
        }

        static int Port(string key)
        {
            // int.Parse throws if the setting is missing or not a number, so a test needing a
            // listener fails at startup instead of binding an unexpected port.
            return int.Parse(ConfigurationManager.AppSettings[key]);
        }

        /// <summary>
        /// CustomerID is written as the text form of the numeric ID and CustomerKind as '1';
        /// houseId 0 leaves the customer without a house, which the advanced search relies on to
        /// exclude customer 8109.
        /// </summary>
        static void Customer(long id, string name, long houseId)
        {
            Exec("delete from Wygl_Tenement_CustomerInfo where ID=" + id);
            Exec("insert into Wygl_Tenement_CustomerInfo (ID,CustomerID,CustomerName,CustomerKind,HouseID) values (" + id + ",'" + id + "',@N,'1'," + houseId + ")", "@N", name);
        }

        /// <summary>
        /// Removes the house and all its room rows, then adds one room with ChargeArea 88.5, the
        /// value FindTenement is later expected to return; the name is also stored as the sort
        /// string.
        /// </summary>
        static void House(long id, string name, string helpInput)
        {
            Exec("delete from CRM_HouseInfo where ID=" + id);
            Exec("delete from CRM_RoomInfo where HouseID=" + id);
            Exec("insert into CRM_HouseInfo (ID,HouseName,ResKind,IsDelete,OrderStr) values (" + id + ",@N,9,0,@N)", "@N", name);
            Exec("insert into CRM_RoomInfo (HouseID,HelpInput,ChargeArea) values (" + id + ",@H,88.5)", "@H", helpInput);
        }

        /// <summary>
        /// ContractID is "HT" plus the house ID, so house 8201 gets HT8201, the contract the owner
        /// lookups test for; the new ID is read back as max(ID), which assumes no other insert into
        /// the table in between.
        /// </summary>
        static long Sale(long customerId, long houseId, string status)
        {
            Exec("insert into Wygl_Tenement_Sales (CustomerID,HouseID,TenementStatus,IsMainHouse,ContractID) values (" + customerId + "," + houseId + ",'" + status + "','1','HT" + houseId + "')");
            return Convert.ToInt64(Rows("select max(ID) from Wygl_Tenement_Sales").Rows[0][0]);
        }

        // ---- CustomerInfo ----

        [Fact]
        public void EditIndividualStoresTheNewDetailsWithEncryptedPhonesAndMovesTheMainHouse()
        {
            // Parameter 30250008 is set to 1 before the edit; the later assertions expect the
            // mobile number to be stored encrypted under this setting.
            Param("30250008", "1", "1");
            Customer(8101, "旧名", 81011);
            Exec("insert into Wygl_Tenement_IndividualInfo (CustomerID,CustomerSurName,MobilePhone) values (8101,'旧','139')");
            Sale(8101, 81011, "1");
            Sale(8101, 81012, "1");
            // The customer now owns 81011 as main house and 81012 as a second house, so the edit
            // below has a main house to move.
            Exec("update Wygl_Tenement_Sales set IsMainHouse='0' where HouseID=81012");

            // Positional call: the name and its two parts come first, the address sits in the
            // fourteenth slot, the mobile number follows the phone, and near the end come the new
            // main house 81012, the customer 8101 and department D1.
            new CustomerInfo().EditIndividual("王五", "王", "五", "先生", "1", "110", "1", "1980-01-02", "", "", "", "", "", "北京路1号", "", "", "", "",
                "010-1234", "13900001111", "", "", "", "", "", "", "", "", "", "", "", "", "", "81012", "0", "8101", "D1");

            DataRow c = Rows("select * from Wygl_Tenement_CustomerInfo a join Wygl_Tenement_IndividualInfo b on a.ID=b.CustomerID where a.ID=8101").Rows[0];
            Assert.Equal("王五", c["CustomerName"]);
            Assert.Equal("北京路1号", c["Address"]);
            // The stored mobile differs from the plain number yet decrypts back to it, which shows
            // the edit encrypts without losing the value.
            Assert.NotEqual("13900001111", c["MobilePhone"]);
            Assert.Equal("13900001111", PublicFuction.Decrypt((string)c["MobilePhone"]));
            // One asserts that exactly one sale of the customer stays marked as main after the
            // edit, and it is the one for house 81012.
            DataTable main = Rows("select HouseID from Wygl_Tenement_Sales where CustomerID=8101 and IsMainHouse='1'");
            Assert.Equal(81012L, Convert.ToInt64(One(main)[0]));
        }

        [Fact]
        public void FindGroupReturnsTheCompanyWithPhonesDecrypted()
        {
            Customer(8102, "某公司", 0);
            Exec("delete from Wygl_Tenement_GroupInfo where CustomerID=8102");
            // The group phones are stored already encrypted so FindGroup has something to decrypt.
            Exec("insert into Wygl_Tenement_GroupInfo (CustomerID,Licence,LinkPhone,LinkMobilePhone) values (8102,'L-1',@P,@M)",
                "@P", PublicFuction.Encrypt("020-555"), "@M", PublicFuction.Encrypt("13700000000"));

            // FindGroup joins the company's customer row with its group details, which is why both
            // CustomerName and the link phones appear in one row.
            DataRow g = One(new CustomerInfo().FindGroup("8102"));

            Assert.Equal("某公司", g["CustomerName"]);
            Assert.Equal("020-555", g["LinkPhone"]);
            Assert.Equal("13700000000", g["LinkMobilePhone"]);
        }

        [Fact]
        public void SubDatabaseLookupsFallBackToTheOwnIdAndAnswerMinusOneForUnknownCustomers()
        {
            Customer(8103, "分库客户", 0);
            Customer(8104, "本库客户", 0);
            Exec("update Wygl_Tenement_CustomerInfo set SubCustomerInfoID=55, DBID=3 where ID=8103");
            Exec("update Wygl_Tenement_CustomerInfo set SubCustomerInfoID=0 where ID=8104");
            CustomerInfo ci = new CustomerInfo();

            // Customer 8103 has a sub-database ID of 55 and a database ID of 3, and both lookups
            // return those numbers as stored.
            Assert.Equal(55, ci.GetIDInSubDB(8103));
            Assert.Equal(3, ci.GetSubDBID(8103));
            // SubCustomerInfoID 0 makes the lookup fall back to the customer's own ID, 8104; an ID
            // with no row gives -1 from both lookups.
            Assert.Equal(8104, ci.GetIDInSubDB(8104));
            Assert.Equal(-1, ci.GetIDInSubDB(999999));
            Assert.Equal(-1, ci.GetSubDBID(999999));
        }

        [Fact]
        public void FormatAddQuotesValuesWritesEmptyAsNullAndKeepsVariables()
        {
            // "Other" is in the table but not in the column list, and "Missing" is in the list but
            // not the table, so neither reaches the output.
            Hashtable ht = new Hashtable { { "CustomerID", "@ID" }, { "CustomerName", "O'Neil" }, { "HouseID", "" }, { "Other", "x" } };

            string sql = new CustomerInfo().FormatAdd(ht, new[] { "CustomerID", "CustomerName", "HouseID", "Missing" });

            // Trace: "@ID" starts with @ and is kept as a variable; O'Neil becomes N'O''Neil' with
            // the quote doubled and a Unicode prefix; the empty HouseID becomes Null; the column
            // list follows the order of the requested names that exist in the table.
            Assert.Equal("(CustomerID,CustomerName,HouseID)\nValues\n(@ID,N'O''Neil',Null) \n", sql);
        }

        [Fact]
        public void ConditionStringsBecomeKeysAndPhonesAreEncryptedOnlyWhenSwitchedOn()
        {
            // Conditions are key=value pairs ended by §; the comma inside "1,2" stays part of the
            // value and is not split.
            Hashtable h = new CustomerInfo().ConvertCondition("txtCustomerName=张§CblStatus=1,2§");
            Assert.Equal("张", h["txtCustomerName"]);
            Assert.Equal("1,2", h["CblStatus"]);

            // Encryption follows the instance flag: with IsPhoneNumberEncrypt false the number is
            // returned unchanged.
            Assert.Equal("13800000000", new CustomerInfo { IsPhoneNumberEncrypt = false }.EncryptPhoneForSales("13800000000"));
            string enc = new CustomerInfo { IsPhoneNumberEncrypt = true }.EncryptPhoneForSales("13800000000");
            Assert.NotEqual("13800000000", enc);

            DataTable dt = new DataTable();
            dt.Columns.Add("MobilePhone");
            dt.Columns.Add("Name");
            // Both columns hold the same encrypted text so the assertions below can show which
            // column DecryptPhoneForSales touches.
            dt.Rows.Add(enc, enc);
            new CustomerInfo().DecryptPhoneForSales(dt);
            Assert.Equal("13800000000", dt.Rows[0]["MobilePhone"]);
            // Only the MobilePhone column is decrypted; the Name column keeps the encrypted text.
            Assert.Equal(enc, dt.Rows[0]["Name"]);
        }

        [Fact]
        public void IndividualCustomersAreCreatedWithTheirDetails()
        {
            // With parameter 30250008 at 0 the mobile numbers below are expected back in plain
            // text, the opposite of the individual edit test.
            Param("30250008", "1", "0");
            CustomerInfo ci = new CustomerInfo();

            // InsertIndividual returns the new row ID and stores it as the customer number too,
            // then also writes a CRM_CustomerInvestigate row and queues an MQ message whose JSON
            // carries the dataCode cust_dtl.
            long a = ci.InsertIndividual(new Hashtable { { "CustomerName", "新建甲" }, { "HouseID", "0" }, { "MobilePhone", "13900000011" } });
            DataRow ra = One(Rows("select a.CustomerID,a.UpdateUserID,b.MobilePhone from Wygl_Tenement_CustomerInfo a join Wygl_Tenement_IndividualInfo b on a.ID=b.CustomerID where a.ID=" + a));
            Assert.Equal(a.ToString(), ra["CustomerID"].ToString());
            Assert.Equal("13900000011", ra["MobilePhone"]);
            One(Rows("select ID from CRM_CustomerInvestigate where CustomerID='" + a + "'"));
            Assert.Contains("\"dataCode\":\"cust_dtl\"", One(Rows("select Json from Wygl_MqJsonSend where CustomerID='" + a + "'"))[0].ToString());

            // The Hashtable overload of AddIndividual also returns the new ID, which here is
            // matched against the CustomerID column.
            long b = ci.AddIndividual(new Hashtable { { "CustomerName", "新建乙" }, { "HouseID", "0" }, { "DepartmentID", "-1" } });
            Assert.Equal("新建乙", One(Rows("select CustomerName from Wygl_Tenement_CustomerInfo where CustomerID='" + b + "'"))[0]);

            // The long positional overload takes the department D1 in the thirty-fifth slot and,
            // near the end, a flag, a business name and a number used for the change record
            // checked below.
            long c = ci.AddIndividual("新建丙", "新", "丙", "", "1", "", "1", "", "", "", "", "", "", "", "", "",
                "", "", "", "13900000000", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "D1", "", "", "", "1", "1", "", "", true, "新增", "B-1", "");
            DataRow rc = One(Rows("select a.CustomerName,a.DepartmentID,b.MobilePhone from Wygl_Tenement_CustomerInfo a join Wygl_Tenement_IndividualInfo b on a.ID=b.CustomerID where a.ID=" + c));
            Assert.Equal("新建丙", rc["CustomerName"]);
            Assert.Equal("D1", rc["DepartmentID"]);
            Assert.Equal("13900000000", rc["MobilePhone"]);
            // The new customer's name shows up in the change-detail content written for the
            // creation.
            Assert.Contains("新建丙", One(Rows("select Content from Wygl_Tenement_CustomerChangeDetail where CustomerID=" + c))[0].ToString());
        }

        [Fact]
        public void CompanyEditsStoreTheNewDetailsAndTheMainHouse()
        {
            Customer(8105, "原公司", 0);
            Exec("delete from Wygl_Tenement_GroupInfo where CustomerID=8105");
            // The group row starts with licence L-1; both sales below are inserted as main houses
            // by the Sale helper.
            Exec("insert into Wygl_Tenement_GroupInfo (CustomerID,Licence) values (8105,'L-1')");
            Exec("delete from Wygl_Tenement_Sales where CustomerID=8105");
            Sale(8105, 81051, "1");
            Sale(8105, 81052, "1");
            CustomerInfo ci = new CustomerInfo();

            // EditGroupInfo gets the new name, licence L-9 in the ninth slot and house 81052 later
            // on; afterwards both the customer's HouseID and the one remaining main sale point to
            // 81052.
            ci.EditGroupInfo("新公司", "1", 0m, "2024-01-01", "", "", "", "", "L-9", "", "", "", "", "", "", "", "", "",
                "81052", "1", "0", "8105", "", "", "", "", "", "", "", "", "", "", "", "", "D1");
            DataRow c = One(Rows("select a.CustomerName,a.HouseID,b.Licence from Wygl_Tenement_CustomerInfo a join Wygl_Tenement_GroupInfo b on a.ID=b.CustomerID where a.ID=8105"));
            Assert.Equal("新公司", c["CustomerName"]);
            Assert.Equal(81052L, Convert.ToInt64(c["HouseID"]));
            Assert.Equal("L-9", c["Licence"]);
            Assert.Equal(81052L, Convert.ToInt64(One(Rows("select HouseID from Wygl_Tenement_Sales where CustomerID=8105 and IsMainHouse='1'"))[0]));

            // EditGroup takes column names prefixed with "s" and writes CustomerName to the
            // customer row and Licence to the group row.
            ci.EditGroup(new Hashtable { { "sCustomerName", "再改公司" }, { "sLicence", "L-2" } }, "8105");
            c = One(Rows("select a.CustomerName,b.Licence from Wygl_Tenement_CustomerInfo a join Wygl_Tenement_GroupInfo b on a.ID=b.CustomerID where a.ID=8105"));
            Assert.Equal("再改公司", c["CustomerName"]);
            Assert.Equal("L-2", c["Licence"]);
        }

        [Fact]
        public void CustomerSearchCountsAndPagesTheMatches()
        {
            Customer(8106, "检索客户甲", 0);
            Exec("delete from Wygl_Tenement_IndividualInfo where CustomerID=8106");
            // The birthday lies three days from today thirty years back, so a five-day window
            // below finds the customer and a two-day window does not.
            Exec("insert into Wygl_Tenement_IndividualInfo (CustomerID,Birthday) values (8106,@B)", "@B", DateTime.Today.AddDays(3).AddYears(-30));
            CustomerInfo ci = new CustomerInfo();

            // The last argument is the user whose rights apply; user 1 sees the customer with no
            // department set up.
            Assert.Equal(1, ci.GetCustomerCount("txtCustomerName=检索客户甲§", "1"));
            Assert.Equal("检索客户甲", One(ci.GetCustomer(10, 0, "txtCustomerName=检索客户甲§", "1"))["CustomerName"]);
            // Birthdays within the next n days.
            Assert.Equal(1, ci.GetCustomerCount("txtCustomerName=检索客户甲§BirthDayType=5§", "1"));
            Assert.Equal(0, ci.GetCustomerCount("txtCustomerName=检索客户甲§BirthDayType=2§", "1"));
            // Another user sees the customers of the departments in his rights (param 30255020 = 0).
            Param("30255020", "1", "0");
            Exec("update Wygl_Tenement_CustomerInfo set DepartmentID='D81' where ID=8106");
            // User 81061 manages and has rights on department D81, where customer 8106 now sits;
            // user 81062 only has D82.
            foreach (long user in new[] { 81061L, 81062L })
            {
                Exec("delete from System_UserPermission where UserID=" + user);
                Exec("delete from System_UserDepartmentRight where UserID=" + user);
                Exec("insert into System_UserPermission (UserID,ManageDepartmentsID) values (" + user + ",@D)", "@D", user == 81061 ? "D81" : "D82");
                Exec("insert into System_UserDepartmentRight (UserID,DepartmentID) values (" + user + ",@D)", "@D", user == 81061 ? "D81" : "D82");
            }
            // With parameter 30255020 at 0, the count and the page both depend on the user's
            // departments: 81061 finds the customer and 81062 finds none.
            Assert.Equal(1, ci.GetCustomerCount("txtCustomerName=检索客户甲§", "81061"));
            Assert.Equal("检索客户甲", One(ci.GetCustomer(10, 0, "txtCustomerName=检索客户甲§", "81061"))["CustomerName"]);
            Assert.Equal(0, ci.GetCustomerCount("txtCustomerName=检索客户甲§", "81062"));
        }

        [Fact]
        public void AdvancedSearchPagesTheMatchingCustomersAndCountsThem()
        {
            House(8107, "检索房1", "");
            // The ancestor path '|0|8100|' places house 8107 under house 8100, which the last
            // argument of the advanced search filters on.
            Exec("update CRM_HouseInfo set AncestorID='|0|8100|' where ID=8107");
            Customer(8107, "高级检索甲", 8107);
            Customer(8108, "高级检索乙", 8107);
            Customer(8109, "高级检索丙", 0);
            CustomerInfo ci = new CustomerInfo();
            int total;

            // Arguments are page size 2, page number 1, the extra where clause, the sort column
            // and the ancestor house (0 for none); total counts all three matches, not just the
            // page.
            DataTable first = ci.GetCustomerByAdvanced(2, 1, " and a.CustomerName like '高级检索%'", "ID", "", out total, 0);
            Assert.Equal(3, total);
            // Sorted by ID, page 1 holds customers 8107 and 8108 and the joined house name, while
            // page 2 holds only 8109.
            Assert.Equal(new[] { 8107L, 8108L }, first.Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r["ID"])).ToArray());
            Assert.Equal("检索房1", first.Rows[0]["HouseName"]);
            Assert.Equal(8109L, Convert.ToInt64(One(ci.GetCustomerByAdvanced(2, 2, " and a.CustomerName like '高级检索%'", "ID", "", out total, 0))["ID"]));
            // Only the customers of houses under house 8100.
            Assert.Equal(2, ci.GetCustomerByAdvanced(10, 1, " and a.CustomerName like '高级检索%'", "ID", "", out total, 8100).Rows.Count);
            // Customer 8109 has no house, so filtering by house 8100 leaves the two customers of
            // house 8107.
            Assert.Equal(2, total);
            // A search that finds nothing counts 0.
            Assert.Empty(ci.GetCustomerByAdvanced(2, 1, " and a.CustomerName like '无此客户%'", "ID", "", out total, 0).Rows);
            Assert.Equal(0, total);
        }

        // ---- OwnerInfo ----

        [Fact]
        public void OwnerLookupsTellCurrentFromHistoricalOwners()
        {
            // House 8201 gets one historical sale (status 0) for the former owner and one current
            // sale (status 1) for the present owner.
            House(8201, "1栋101", "1-1-101");
            Customer(8201, "前业主", 8201);
            Customer(8202, "现业主", 8201);
            Exec("delete from Wygl_Tenement_Sales where HouseID=8201");
            long old = Sale(8201, 8201, "0");
            long cur = Sale(8202, 8201, "1");
            OwnerInfo o = new OwnerInfo();

            // With a house ID and status "1" FindOwner returns the current owner; given just the
            // old sale ID it returns that sale's customer.
            Assert.Equal("现业主", One(o.FindOwner("8201", "1"))["CustomerName"]);
            Assert.Equal("前业主", One(o.FindOwner(old.ToString()))["CustomerName"]);
            Assert.Equal("8202", One(o.FindCurrOwnerByHouseID("8201"))["CustomerID"].ToString());
            Assert.Equal("前业主", One(o.BindOwner("8201"))["CustomerName"]);
            Assert.Equal("HT8201", One(o.FindOwnerNew(cur.ToString()))["ContractID"]);
            // The old sale belongs to a former owner of the house, so the check is true for it and
            // false for the current sale.
            Assert.True(o.IsPreOwnerOfCurrOwner("8201", old.ToString()));
            Assert.False(o.IsPreOwnerOfCurrOwner("8201", cur.ToString()));
            // FindTenementStatus gives "1" for the pair 8201, 8201 and "0" for 8201, 8202.
            Assert.Equal("1", o.FindTenementStatus("8201", "8201"));
            // TestContractID returns "1" when a sale with the contract exists and "0" when none
            // does.
            Assert.Equal("1", o.TestContractID("HT8201"));
            Assert.Equal("0", o.TestContractID("HT-NONE"));
            Assert.Equal("0", o.FindTenementStatus("8201", "8202"));
        }

        [Fact]
        public void OwnersAreAddedStoppedAndCancelledWithAMessageForEach()
        {
            // Customer 8205 holds the current sale of house 8203, so the new owner 8203 buys from
            // a previous owner.
            House(8203, "1栋103", "1-1-103");
            Customer(8203, "新业主", 0);
            Customer(8205, "前业主", 8203);
            Exec("delete from Wygl_Tenement_Sales where HouseID=8203");
            Exec("delete from Wygl_MqJsonSend where CustomerID in ('8203','8205')");
            Sale(8205, 8203, "1");
            OwnerInfo o = new OwnerInfo();
            // Reads the sale of one customer on house 8203; One calls on it assert there is
            // exactly one.
            Func<string, DataTable> sales = c => Rows("select TenementStatus,IsMainHouse,ContractID,Remark from Wygl_Tenement_Sales where HouseID=8203 and CustomerID=" + c);

            // Bought from the former owner (IsTransfer 1): the former owner's sale becomes history.
            o.AddOwner("8203", "8203", "1", "HT-8203", "合同", "2024-01-01", "", "2024-01-01", "2025-01-01", "", "", "", 1m, 100m, "", "", "", 0, 1, "0", 0,
                "", 0, "", 1, "");
            // After the add the new owner has the only current sale, the former owner's sale is
            // history, the customer's HouseID is 8203 and a CREATE message is queued.
            DataRow added = One(sales("8203"));
            Assert.Equal("1", added["TenementStatus"].ToString());
            Assert.Equal("HT-8203", added["ContractID"]);
            Assert.Equal("0", One(sales("8205"))["TenementStatus"].ToString());
            Assert.Equal(8203L, Convert.ToInt64(One(Rows("select HouseID from Wygl_Tenement_CustomerInfo where ID=8203"))[0]));
            Assert.Contains("\"alterType\":\"CREATE\"", One(Rows("select Json from Wygl_MqJsonSend where CustomerID='8203'"))[0].ToString());
            // Adding the same owner to the same house again throws, and the exception message says
            // the customer already owns this house.
            Assert.Contains("已是此房产的业主", Assert.ThrowsAny<Exception>(() => o.AddOwner("8203", "8203", "1", "HT-8203", "合同", "2024-01-01", "",
                "2024-01-01", "2025-01-01", "", "", "", 1m, 100m, "", "", "", 0, 1, "0", 0, "", 0, "", 1, "")).Message);

            // StopOwner turns the current sale into history with the given remark and queues a
            // second message for the customer.
            o.StopOwner("8203", "8203", "迁出", 1);
            DataRow stopped = One(sales("8203"));
            Assert.Equal("0", stopped["TenementStatus"].ToString());
            Assert.Equal("迁出", stopped["Remark"]);
            Assert.Equal(2, Rows("select ID from Wygl_MqJsonSend where CustomerID='8203'").Rows.Count);
            // Stopping an owner who no longer holds a current sale throws with a message saying
            // so.
            Assert.Contains("不是此房产的当前业主", Assert.ThrowsAny<Exception>(() => o.StopOwner("8203", "8203", "迁出", 1)).Message);
            // The stopped owner's moving details and the new owner's contract are corrected afterwards.
            long stoppedSale = Convert.ToInt64(One(Rows("select ID from Wygl_Tenement_Sales where HouseID=8203 and CustomerID=8203"))[0]);
            long formerSale = Convert.ToInt64(One(Rows("select ID from Wygl_Tenement_Sales where HouseID=8203 and CustomerID=8205"))[0]);
            // UpdateOwner takes the stopped sale first and the other sale second: the new address
            // is written to the first and the new contract to the second.
            o.UpdateOwner(stoppedSale.ToString(), formerSale.ToString(), "HT-8205B", "补签合同", "2024-02-01", "新地址1号", "", "", "", "");
            Assert.Equal("新地址1号", One(Rows("select NewAddress from Wygl_Tenement_Sales where ID=" + stoppedSale))[0]);
            Assert.Equal("HT-8205B", One(Rows("select ContractID from Wygl_Tenement_Sales where ID=" + formerSale))[0]);

            // CancelSale removes every sale of the house and logs one change detail for each of
            // the two customers involved.
            o.CancelSale("8203", "0", "1");
            Assert.Empty(Rows("select ID from Wygl_Tenement_Sales where HouseID=8203").Rows);
            Assert.Equal(2, Rows("select ID from Wygl_Tenement_CustomerChangeDetail where Business='注销' and Content like '%8203%' and CustomerID in (8203,8205)").Rows.Count);
        }

        [Fact]
        public void OwnersOfLookedAfterHousesAreListedAndEdited()
        {
            House(8204, "1栋104", "1-1-104");
            // House 8204 is put at the top of the tree and given to operator '1', the signed-in
            // user, so it counts as a house that user looks after.
            Exec("update CRM_HouseInfo set AncestorID='|' where ID=8204");
            Exec("delete from CRM_OperatorHouse where HouseID=8204");
            Exec("insert into CRM_OperatorHouse (OperatorCode,HouseID,AncestorID) values ('1',8204,'|8204|')");
            Customer(8204, "业主丁", 8204);
            Exec("delete from Wygl_Tenement_Sales where HouseID=8204");
            long sale = Sale(8204, 8204, "1");
            OwnerInfo o = new OwnerInfo();

            // FindTenement returns the owner with the room's charge area, 88.5 from the House
            // helper, and a status name for the current sale.
            DataRow t = One(o.FindTenement("8204", ""));
            Assert.Equal("业主丁", t["CustomerName"]);
            Assert.Equal(88.5m, Convert.ToDecimal(t["ChargeArea"]));
            Assert.Equal("当前业主", t["TenementStatusName"]);
            Assert.Equal("业主丁", One(o.FindCustomerTenement("8204", "", "", "1", "8204", ""))["CustomerName"]);

            // EditOwner rewrites the sale's contract and remark and records the signed-in user as
            // OpUserID.
            o.EditOwner(sale.ToString(), "1", "HT-NEW", "新合同", "2024-01-01", "", "", "", "", "", 1m, 1m, "", "改合同", "", 0);
            DataRow r = One(Rows("select ContractID,ContractName,Remark,OpUserID from Wygl_Tenement_Sales where ID=" + sale));
            Assert.Equal("HT-NEW", r["ContractID"]);
            Assert.Equal("改合同", r["Remark"]);
            Assert.Equal(1L, Convert.ToInt64(r["OpUserID"]));
        }

        [Fact]
        public void MainCentreHouseIsFoundBySubHouseAndDatabase()
        {
            Exec("delete from CRM_HouseInfo where ID=8211");
            // A main-centre house row links sub-house 8210 in database 2; lookups must match both
            // values.
            Exec("insert into CRM_HouseInfo (ID,HouseName,SubHouseID,DBID) values (8211,'总部房间',8210,2)");

            // CustomerInfo and OwnerInfo both offer FindMasterHouseID; a different database ID or
            // an empty sub-house ID returns an empty table.
            Assert.Equal("8211", One(new CustomerInfo().FindMasterHouseID("8210", 2))["ID"].ToString());
            Assert.Empty(new OwnerInfo().FindMasterHouseID("8210", 3).Rows);
            Assert.Empty(new OwnerInfo().FindMasterHouseID("", 2).Rows);
        }

        [Fact]
        public void MainCentreCustomerIsFoundBySubCustomerAndDatabase()
        {
            Customer(8212, "总部客户", 0);
            // The main-centre customer 8212 is linked to sub-customer 8213 in database 2; the
            // lookup needs both values to match.
            Exec("update Wygl_Tenement_CustomerInfo set SubCustomerInfoID=8213, DBID=2 where ID=8212");

            Assert.Equal("8212", One(new RoomInfo().FindMasterCustomerID("8213", 2))["ID"].ToString());
            Assert.Empty(new RoomInfo().FindMasterCustomerID("8213", 5).Rows);
        }

        // UpdateMq
        [Fact]
        public void MessagesQueuedWithoutAHouseTakeTheCustomersHouse()
        {
            // Customer 8214 lives in house 8215, while both queued messages carry house 0 and
            // dataId "0".
            Customer(8214, "客户", 8215);
            Exec("delete from Wygl_MqJsonSend where CustomerID='8214'");
            // SetMq takes the house, the message ID, the JSON, the database ID, a further number
            // and the customer; the database ID lands in the DBID column, as the pending-message
            // test checks.
            new RoomInfo().SetMq(0, "tm-8214-1", "{\"masterDataId\":\"\",\"dataId\":\"0\",\"custId\":\"\"}", 1, 0, "8214");
            new RoomInfo().SetMq(0, "tm-8214-2", "{\"masterDataId\":\"\",\"dataId\":\"0\",\"custId\":\"\"}", 1, 0, "8214");

            // UpdateMq fills both the HouseID column and the JSON dataId with the customer's
            // house, 8215, for every message of the customer.
            new OwnerInfo().UpdateMq("8214");

            DataTable dt = Rows("select HouseID,IsSend,Json from Wygl_MqJsonSend where CustomerID='8214' order by ID");
            Assert.All(dt.Rows.Cast<DataRow>(), r => Assert.Equal(8215L, Convert.ToInt64(r["HouseID"])));
            Assert.All(dt.Rows.Cast<DataRow>(), r => Assert.Contains("\"dataId\":\"8215\"", r["Json"].ToString()));
        }

        [Fact]
        public void OpenMeterReadingsOfAHouseAreListedAndThoseOfASaleRemoved()
        {
            // House 8220 gets one open and one closed reading; One below shows only the open
            // reading is reported.
            Exec("insert into Wygl_Charge_HouseMeterDegrees (HouseID,SalesRecordID,IsClosing,flag) values (8220,1,0,0)");
            Exec("insert into Wygl_Charge_HouseMeterDegrees (HouseID,SalesRecordID,IsClosing,flag) values (8220,1,1,0)");

            One(new OwnerInfo().IsExistsNotClosingMeterDegreesOnHouse("8220"));
            // The open readings of a sale are removed, the closed ones kept.
            Exec("insert into Wygl_Charge_HouseMeterDegrees (HouseID,SalesRecordID,IsClosing,flag) values (8220,8221,0,0)");
            // Sale 8221 gets one open and one closed reading next to the readings of sale 1.
            Exec("insert into Wygl_Charge_HouseMeterDegrees (HouseID,SalesRecordID,IsClosing,flag) values (8220,8221,1,0)");
            // Called with a sale ID, this removes that sale's open readings and leaves the closed
            // one, so exactly one row with IsClosing 1 remains.
            new OwnerInfo().DelMeterDegreesOnUpdate("8221");
            Assert.Equal(1L, Convert.ToInt64(One(Rows("select IsClosing from Wygl_Charge_HouseMeterDegrees where SalesRecordID=8221"))[0]));
        }

        // ---- IBMS bridge ----

        [Fact]
        public void ResidentsAreSyncedToTheBuildingSystemOnlyWhenEnabled()
        {
            House(8301, "9栋1单元401", "9栋1单元401");
            Customer(8301, "业主甲", 8301);
            // Parameter 90100605 at 0: the call still reports true, yet no customer reaches the
            // building system.
            Param("90100605", "1", "0");
            Assert.True(OwnerInfo.IBMS_AddCustomer("8301", "8301"));
            Assert.False(nwibms.Building.Customers.ContainsKey("8301"));

            Param("90100605", "1", "1");
            Assert.True(OwnerInfo.IBMS_AddCustomer("8301", "8301"));

            // The room code is built from the house help text: "9栋1单元401" becomes "9-1-401", with
            // building and unit separated by dashes.
            Assert.Equal("9-1-401", nwibms.Building.Customers["8301"]["房间"]);
            DataRow card = One(OwnerInfo.IBMS_QueryCardInfo("8301"));
            Assert.Equal("业主甲", card["客户名称"]);
            string info = "";
            // A message to a room with a synced resident succeeds and is recorded as "room:text";
            // room 9-1-402 has no resident, so the same call returns false.
            Assert.True(OwnerInfo.IBMS_SendMessage("9-1-401", "停水通知", ref info));
            Assert.Contains("9-1-401:停水通知", nwibms.Building.Messages);
            Assert.False(OwnerInfo.IBMS_SendMessage("9-1-402", "停水通知", ref info));
        }

        [Fact]
        public void RelationsReplaceTheResidentsFormerRelationsInTheBuildingSystem()
        {
            Param("90100605", "1", "1");
            House(8303, "9栋1单元403", "9-1-403");
            Customer(8303, "户主", 8303);
            Customer(8304, "配偶", 8303);
            Exec("delete from CRM_CustomerRelationSet where ID=8303");
            Exec("insert into CRM_CustomerRelationSet (ID,RelationName) values (8303,'夫妻')");
            // The main resident must be in the building system before relations can be added under
            // it.
            Assert.True(OwnerInfo.IBMS_AddCustomer("8303", "8303"));

            // The relation string pairs customer 8304 with relation set 8303; the call is made
            // twice to show that a second call does not add a second relation.
            Assert.True(OwnerInfo.IBMS_AddRelationCustomer("8303", "8304§8303"));
            Assert.True(OwnerInfo.IBMS_AddRelationCustomer("8303", "8304§8303"));

            DataRow[] relations = nwibms.Building.CustomerTable.Select("主客户编码='8303'");
            // Only one relation remains under the main customer, carrying the relation set's name
            // and the related customer's name.
            Assert.Equal("夫妻", Assert.Single(relations)["关系"]);
            Assert.Equal("配偶", relations[0]["客户名称"]);
            // The card query returns the main resident plus the one relation.
            Assert.Equal(2, OwnerInfo.IBMS_QueryCardInfo("8303").Rows.Count);
        }

        [Fact]
        public void VehiclesFollowTheirRecordIntoTheBuildingSystem()
        {
            // Parameter 90100610 is set to 1 before the vehicle calls; the vehicle record links
            // plate 粤A8302 to house 8302.
            Param("90100610", "1", "1");
            House(8302, "9栋1单元402", "9-1-402");
            Exec("delete from Wygl_Tenement_AutoRecord where ID=8302");
            Exec("insert into Wygl_Tenement_AutoRecord (ID,HouseID,AutoID,IsUsing) values (8302,8302,'粤A8302',1)");

            Assert.True(OwnerInfo.IBMS_AddAutoInfo("8302", "白色轿车", "粤A8302", "", ""));
            // Adding the same vehicle again returns false.
            Assert.False(OwnerInfo.IBMS_AddAutoInfo("8302", "白色轿车", "粤A8302", "", ""));
            // The update changes the plate and the description; the local record is changed
            // afterwards so the delete, which starts from the record ID, finds the new plate.
            Assert.True(OwnerInfo.IBMS_UpdateAutoInfo("8302", "粤A8303", "黑色轿车", ""));
            Assert.Equal("黑色轿车", nwibms.Building.Autos.Select("车牌号='粤A8303'").Single()["车辆描述"]);
            Exec("update Wygl_Tenement_AutoRecord set AutoID='粤A8303' where ID=8302");
            Assert.True(OwnerInfo.IBMS_DelAutoInfo("8302"));
            Assert.Empty(nwibms.Building.Autos.Select("车牌号='粤A8303'"));
            // A second delete of an already removed vehicle returns false.
            Assert.False(OwnerInfo.IBMS_DelAutoInfo("8302"));

            nwibms.Building.Passes.Rows.Add("业主乙", "9-1-402", "粤A8303", "入", "2024-05-01 08:00:00");
            nwibms.Building.Passes.Rows.Add("业主乙", "9-1-402", "粤A8303", "出", "2024-05-03 08:00:00");
            // One pass is in on May 1 and one out on May 3, so the range May 1 to May 2 returns
            // exactly one record.
            One(OwnerInfo.IBMS_QueryAutoInOutRecord("", "8302", "", "", "2024-05-01", "2024-05-02"));
        }

        [Fact]
        public void BuildingSystemReadsPassStraightThrough()
        {
            // The device and alarm rows are read back as they are, each filtered by name, status
            // or keyword and customer.
            nwibms.Building.Devices.Rows.Add("1号水泵", "P-1", "10.0.0.1", "9栋", "1单元", "3", "运行状态", "故障", "2024-05-01 09:00:00");
            nwibms.Building.Alarms.Rows.Add("8301", "2024-05-01 09:00:00", "报修:漏水", "厨房漏水", "", "", "", "", "", "", "未处理", "9", "1", "401");

            One(OwnerInfo.IBMS_GetBAControl("1号水泵", "", "", "故障"));
            One(OwnerInfo.IBMS_QueryFixInfo("2024-05-01", "2024-05-02", "漏水", "8301"));
        }

        [Fact]
        public void BuildingSystemAlarmsBecomeServiceOrdersAndReminders()
        {
            // Both switches are set to 1 before the jobs run, since the jobs read them.
            Param("90100620", "1", "1");
            Param("90100625", "1", "1");
            nwibms.Building.Alarms.Rows.Add("8311", "2024-05-02 09:00:00", "报修:停电", "停电", "", "", "", "", "", "", "未处理", "9", "1", "411");
            nwibms.Building.Devices.Rows.Add("2号水泵", "P-2", "10.0.0.2", "9栋", "1单元", "4", "运行状态", "故障", "2024-05-02 09:00:00");

            AsScheduler();
            // Pulling repairs twice still yields a single service order for alarm 8311, as One
            // below asserts.
            Assert.True(OwnerInfo.IBMS_FixInfoToService());
            Assert.True(OwnerInfo.IBMS_FixInfoToService());
            Assert.True(OwnerInfo.IBMS_BAToReminder());
            Assert.True(OwnerInfo.IBMS_FixInfoToReminder());

            // The alarm subject is logged by alarm ID whatever later happens to it.
            Assert.Equal("报修:停电", One(Rows("select 报警主题 from IBMS_WarningLog where 报警ID='8311'"))[0]);
            // Each repair alarm becomes one service order, however often it is pulled.
            DataRow order = One(Rows("select Title,Content,Address from SR_Services where ServicesID='IBMS8311'"));
            // The order takes the alarm text as content and its building, unit and room columns 9,
            // 1, 411 as the address 9-1-411; its ID is "IBMS" plus the alarm ID.
            Assert.Equal("停电", order["Content"]);
            Assert.Equal("9-1-411", order["Address"]);
            // The device's status is copied into the status table and a timed reminder is created.
            Assert.Equal("故障", One(Rows("select 状态 from IBMS_BAControlStatus where 设备描述='2号水泵'"))[0]);
            Assert.NotEmpty(Rows("select ID from System_TimeMessage where content='BA设备状态提醒'").Rows);
        }

        // ---- AutoRecord ----

        [Fact]
        public void VehicleRecordsAreReadEditedAndDeleted()
        {
            House(8401, "2栋201", "2-1-201");
            Customer(8401, "车主", 8401);
            Exec("delete from Wygl_Tenement_Sales where HouseID=8401");
            Sale(8401, 8401, "1");
            Exec("delete from Wygl_Tenement_AutoRecord where ID=8401");
            Exec("insert into Wygl_Tenement_AutoRecord (ID,CustomerID,OwnerCustomerID,HouseID,AutoID,IsUsing,OperatorID) values (8401,8401,8401,8401,'粤B8401',1,1)");
            AutoRecord a = new AutoRecord();

            // IsSales is true because customer 8401 holds a current sale.
            Assert.True(a.IsSales(8401));
            Assert.Equal("车主", One(a.FindAutoRecordByCustomer(8401))["CarCustomerName"]);
            Exec("delete from Wygl_System_SubConnConfig where DBID=4");
            // Sub-database 4 is configured with the encrypted connection string of this same
            // database, so the database-4 overload reads the same record.
            Exec("insert into Wygl_System_SubConnConfig (DBID,ConnString) values (4,@C)", "@C", PublicFuction.Encrypt(DataSourceConnection()));
            Assert.Equal("粤B8401", One(a.FindAutoRecordByCustomer(8401, 4))["AutoID"]);
            // GetHouse is given "0", "1" and the house ID and returns the house name.
            Assert.Equal("2栋201", One(a.GetHouse("0", "1", "8401"))["HouseName"]);
            Assert.Equal("车主", One(a.FindAutoRecord("8401"))["CustomerName"]);
            // The vehicles of the house's current owner (Flag 1) or of others (Flag 0), also paged, by card expiry.
            Exec("update CRM_HouseInfo set AncestorID='|0|' where ID=8401");
            // Parking runs from 2024-01-01 to 2024-06-30; the paged search below is given an
            // expiry date as its last argument.
            Exec("update Wygl_Tenement_AutoRecord set ParkingExpiryBeginDate='2024-01-01', ParkingExpiryEndDate='2024-06-30' where ID=8401");
            // Flag "1" lists the vehicles of the house's current owner, which includes this
            // record; flag "0" lists none here.
            Assert.Equal("粤B8401", One(a.BindAutoRecord(8401, "1", "", "", "", "", "", "", ""))["AutoID"]);
            Assert.Empty(a.BindAutoRecord(8401, "0", "", "", "", "", "", "", "").Rows);
            int total;
            // With date 2024-06-30 the record is found, total is 1 and the period is joined as
            // begin~end; with 2024-06-29 nothing is found.
            DataRow paged = One(a.BindAutoRecord(10, 0, out total, 8401, "1", "", "", "", "", "", "", "", "2024-06-30"));
            Assert.Equal(1, total);
            Assert.Equal("2024-01-01~2024-06-30", paged["ParkingExpiryDate"]);
            Assert.Empty(a.BindAutoRecord(10, 0, out total, 8401, "1", "", "", "", "", "", "", "", "2024-06-29").Rows);
            // The edit changes the plate, and reading the record back still resolves the owner's
            // name.
            a.EditAutoRecord(8401, "S-1", "粤B8402", "", "", "1", "2", 8401, "换车牌");
            DataRow r = One(a.FindAutoRecord(8401L));
            Assert.Equal("粤B8402", r["AutoID"]);
            Assert.Equal("车主", r["OwnerCustomerName"]);
            // AddAutoRecord returns the new record ID as a string, which is used directly in the
            // query.
            string added = a.AddAutoRecord(8401, 8401, "", "粤B8409", "", "", "", "", 8401, "");
            Assert.Equal("粤B8409", One(Rows("select AutoID from Wygl_Tenement_AutoRecord where ID=" + added))[0]);
            a.DeleteAutoRecord(8401);
            Assert.Empty(a.FindAutoRecord(8401L).Rows);
        }

        [Fact]
        public void AReservationIsStored()
        {
            // A stored reservation returns code 100.
            Assert.Equal(100, new AutoRecord().AddAutoReservation("粤C8402", "1", "8402", "8402", "2024-06-01 10:00", "2", "访客"));
            One(Rows("select * from Wygl_Tenement_AutoReservation where AutoID='粤C8402'"));
        }

        // ---- RoomInfo ----

        // InsertUpdate: House_House_RoomInfoUpdateInsert
        [Fact]
        public void RoomRecordsAreUpdatedReadAndDeleted()
        {
            House(8501, "3栋301", "3-1-301");
            RoomInfo rooms = new RoomInfo();
            // The room created by the House helper is loaded by house ID; its ID is then used by
            // the other calls.
            RoomInfoEntity room = rooms.GetEntityByHouseID(8501);
            room.ChargeArea = 99.25m;
            room.HouseType = "1";
            room.DoupBeginDate = new DateTime(2024, 1, 1);
            room.DoupEndDate = new DateTime(2024, 12, 31);

            // Update writes the changed fields, and GetEntity reads them back by room ID.
            Assert.True(rooms.Update(room).Code > 0);
            RoomInfoEntity back = rooms.GetEntity(room.ID);
            Assert.Equal(99.25m, back.ChargeArea);
            Assert.Equal("1", back.HouseType);
            room.ChargeArea = 77m;
            // InsertUpdate on an existing room updates it in place and returns code 100.
            Assert.Equal(100, rooms.InsertUpdate(room, 1).Code);
            Assert.Equal(77m, rooms.GetEntityByHouseID(8501).ChargeArea);
            // The ID list "ID,x" still reports success and removes the room, after which the
            // lookup by house returns null.
            Assert.True(rooms.Delete(room.ID + ",x").Code > 0);
            Assert.Null(rooms.GetEntityByHouseID(8501));
            // A house without its room record gets one.
            Assert.Equal(100, rooms.InsertUpdate(new RoomInfoEntity { HouseID = 8501, ChargeArea = 50m, HouseType = "2" }, 1).Code);
            // When a house has no room record, InsertUpdate creates one with the given values.
            Assert.Equal(50m, rooms.GetEntityByHouseID(8501).ChargeArea);
        }

        [Fact]
        public void HouseRelationsAreListedBothWaysAndDeleted()
        {
            House(8511, "主房", "");
            House(8512, "附房", "");
            Exec("delete from CRM_HouseInfo_Relation where MainHouseID=8511");
            // House 8511 starts with 8512 as its sub-house.
            Exec("insert into CRM_HouseInfo_Relation (MainHouseID,SubHouseID) values (8511,8512)");
            RoomInfo rooms = new RoomInfo();

            House(8510, "另一主房", "");
            long relationId;
            // Binding house 8509 under 8511 succeeds with 100 and returns the new relation ID.
            Assert.Equal(100, rooms.SetHouseRelation(8511, 8509, out relationId).Code);
            Assert.True(relationId > 0);
            // A house bound to another main house cannot be bound again.
            Assert.Equal(-100, rooms.SetHouseRelation(8510, 8509, out relationId).Code);
            Exec("delete from CRM_HouseInfo_Relation where SubHouseID=8509");

            // From the main house the lookup returns the sub-house; from the sub-house it returns
            // the main house, with the relation ID used to delete.
            DataRow sub = One(rooms.GetHouseRelation(8511));
            Assert.Equal("附房", sub["HouseName"]);
            DataRow main = One(rooms.GetHouseRelation(8512));
            Assert.Equal("主房", main["HouseName"]);
            Assert.True(rooms.DeleteHouseRelation(Convert.ToInt64(sub["RelationID"])).Code > 0);
            Assert.Empty(rooms.GetHouseRelation(8511).Rows);
        }

        /// <summary>
        /// Builds a house with one room, sets its ancestor path and gives the room a status and a
        /// precinct.
        /// </summary>
        static void Room(long id, string ancestors, string status, long precinct)
        {
            House(id, "房" + id, "");
            Exec("update CRM_HouseInfo set AncestorID=@A where ID=" + id, "@A", ancestors);
            Exec("update CRM_RoomInfo set RoomStatus=@S, PrecinctID=@P where HouseID=" + id, "@S", status, "@P", precinct);
        }

        [Fact]
        public void BatchEditsChangeTheRoomsUnderAHouse()
        {
            // 8514 and 8515 sit under house 8513; 8516 does not.
            Room(8514, "|0|8513|", "0", 85);
            Room(8515, "|0|8513|", "0", 85);
            Room(8516, "|0|", "0", 85);
            RoomInfo rooms = new RoomInfo();

            // The batch list takes the parent house and a number and returns the rooms under the
            // parent in ID order.
            Assert.Equal(new[] { 8514L, 8515L }, rooms.GetBatchUpdateSalesArea(8513, 1).Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r["HouseID"])).ToArray());
            // The save format is "houseID,value" pairs joined by semicolons; each area is written
            // to its room.
            Assert.Equal(100, rooms.SaveBatchUpdateSalesArea(8513, 1, "8514,90.5;8515,60").Code);
            Assert.Equal(90.5m, Convert.ToDecimal(One(Rows("select SalesArea from CRM_RoomInfo where HouseID=8514"))[0]));
            Assert.Equal(60m, Convert.ToDecimal(One(Rows("select SalesArea from CRM_RoomInfo where HouseID=8515"))[0]));
            // A house outside the chosen parent is rejected with -100 and a summary saying it is
            // out of range.
            ReturnCode outside = rooms.SaveBatchUpdateSalesArea(8513, 1, "8516,10");
            Assert.Equal(-100, outside.Code);
            Assert.Equal("房产不在所选范围内", outside.Summary);
            // A value that is not a number gives a format error summary.
            Assert.Equal("保存内容格式有误", rooms.SaveBatchUpdateSalesArea(8513, 1, "8514,九十").Summary);

            Assert.Equal(2, rooms.GetBatchUpdateHouseShortName(8513, 1).Rows.Count);
            Assert.Equal(100, rooms.SaveBatchUpdateHouseShortName(8513, 1, "8514,A-1;8515,A-2").Code);
            // Short names use the same "houseID,value;..." format and land in CRM_HouseInfo.
            Assert.Equal("A-2", One(Rows("select HouseShortName from CRM_HouseInfo where ID=8515"))[0]);
        }

        [Fact]
        public void HousesAreBundledForSaleAndNumberedUnderTheirParent()
        {
            // 8520 has room status 1 and 8523 belongs to precinct 86, while the main house 8517 is
            // in precinct 85.
            Room(8517, "|0|", "0", 85);
            Room(8518, "|0|", "0", 85);
            Room(8519, "|0|", "0", 85);
            Room(8520, "|0|", "1", 85);
            Room(8523, "|0|", "0", 86);
            Exec("delete from CRM_SalesRelationHouse where MainHouseID in (8517,8519)");
            RoomInfo rooms = new RoomInfo();

            // Binding a free house in the same precinct passes with 100; house 8520 gives -9020,
            // and a house from another precinct is refused with a message.
            Assert.Equal(100, rooms.SalesRelationHouseValidte(8517, 0, 8518).Code);
            Assert.Equal(-9020, rooms.SalesRelationHouseValidte(8517, 0, 8520).Code);
            Assert.Equal("与主房产所在项目不一致，不允许绑定房产", rooms.SalesRelationHouseValidte(8517, 0, 8523).Summary);
            // Saving an empty list gives -9010; saving "8518" binds it to main house 8517.
            Assert.Equal(-9010, rooms.SalesRelationHouseSave(8517, 0, "").Code);
            Assert.Equal(100, rooms.SalesRelationHouseSave(8517, 0, "8518").Code);
            // Asking from the bound house returns the main house and the bound house.
            Assert.Equal(new[] { 8517L, 8518L }, rooms.SalesRelationHouseGet(8518).Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r["HouseID"])).ToArray());
            // House 8518 is already bound, so another main house cannot take it: -9040 on
            // validation and a matching summary on save.
            Assert.Equal(-9040, rooms.SalesRelationHouseValidte(8519, 0, 8518).Code);
            Assert.Equal("该房产已经绑定，不允许多次绑定", rooms.SalesRelationHouseSave(8519, 0, "8518").Summary);

            // Two children of house 8524 get sort strings 'b' and 'a'; UpdateOrderID numbers the
            // children by those strings, so 8518 comes first.
            Exec("update CRM_HouseInfo set ParentID=8524, OrderStr='b' where ID=8517");
            Exec("update CRM_HouseInfo set ParentID=8524, OrderStr='a' where ID=8518");
            Assert.Equal(100, rooms.UpdateOrderID(8524).Code);
            Assert.Equal(new[] { 8518L, 8517L }, Rows("select ID from CRM_HouseInfo where ParentID=8524 order by OrderID").Rows.Cast<DataRow>()
                .Select(r => Convert.ToInt64(r[0])).ToArray());
        }

        [Fact]
        public void OnTimeMqCompletesPendingMessagesWithTheMainCentreIds()
        {
            // Partition 2 is pointed at this same database through parameter 90100585; the finally
            // block removes that list because BankTests shares it.
            Param("303534196", "8", "-1");
            Param("90100585", "2", PublicFuction.Encrypt(DataSourceConnection()));
            try
            {
                Customer(8526, "总部客户", 0);
                Exec("update Wygl_Tenement_CustomerInfo set SubCustomerInfoID=8522, DBID=2 where ID=8526");
                Exec("delete from CRM_HouseInfo where ID=8525");
                Exec("insert into CRM_HouseInfo (ID,HouseName,SubHouseID,DBID) values (8525,'总部房间',8522,2)");
                // The message has empty masterDataId and custId, while house 8525 and customer
                // 8526 are the main-centre rows for sub-ID 8522 in database 2.
                new RoomInfo().SetMq(8522, "tm-8522-1", "{\"masterDataId\":\"\",\"dataId\":\"8522\",\"custId\":\"\"}", 2, 0, "8522");

                AsScheduler();
                // OnTimeMq fills the missing IDs from those rows and marks the message ready
                // (IsSend 0), producing exactly the expected JSON.
                new RoomInfo().OnTimeMq();

                DataRow r = One(Rows("select IsSend,Json from Wygl_MqJsonSend where msgId='tm-8522-1'"));
                Assert.Equal(0, Convert.ToInt32(r["IsSend"]));
                Assert.Equal("{\"masterDataId\":\"8525\",\"dataId\":\"8522\",\"custId\":\"8526\"}", r["Json"]);
            }
            finally
            {
                // Runs even when an assertion fails, so the shared partition list never outlives
                // this test.
                Exec("delete from System_ParamValue where ParamTypeID='90100585'");
            }
        }

        [Fact]
        public void QueuedMessagesWaitWhileTheirMainCentreIdsAreMissing()
        {
            RoomInfo rooms = new RoomInfo();
            // The pending JSON lacks masterDataId and custId; the complete one has both.
            string pending = "{\"masterDataId\":\"\",\"dataId\":\"8521\",\"custId\":\"\",\"msgId\":\"m1\"}";
            string complete = "{\"masterDataId\":\"9\",\"dataId\":\"8521\",\"custId\":\"7\",\"msgId\":\"m2\"}";

            rooms.SetMq(8521, "tm-8521-1", pending, 2, 0, "8521");
            rooms.SetMq(8521, "tm-8521-2", complete, 2, 0, "8521");
            // The third message has house 0 and no customer.
            rooms.SetMq(0, "tm-8521-3", complete, 2, 0);

            DataTable dt = Rows("select msgId,IsSend,UserID,DBID from Wygl_MqJsonSend where msgId like 'tm-8521-%' order by msgId");
            // In msgId order the pending message gets IsSend 2, the complete one 0 and the
            // complete one without house or customer 2; UserID is the signed-in user and DBID the
            // fourth argument.
            Assert.Equal(new[] { 2, 0, 2 }, dt.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["IsSend"])).ToArray());
            Assert.Equal(1L, Convert.ToInt64(dt.Rows[0]["UserID"]));
            Assert.Equal(2L, Convert.ToInt64(dt.Rows[0]["DBID"]));
        }

        [Fact]
        public void DocumentMonitorAlertsWhenAPartitionHasUnpushedOrders()
        {
            // A local webhook listener receives the robot alerts; its URL goes into parameter
            // 303534196 value 25.
            var hook = new WeComRobot.WebhookServer(Port("TenementWebhookPort")).Start();
            try
            {
                Param("303534196", "25", hook.Url);
                Param("90100585", "2", PublicFuction.Encrypt(DataSourceConnection()));
                Exec("delete from CRM_HouseInfo where ID in (8531,8532)");
                Exec("insert into CRM_HouseInfo (ID,HouseName,ResKind) values (8531,'项目甲',1)");
                Exec("insert into CRM_HouseInfo (ID,HouseName,SubHouseID,DBID) values (8532,'项目甲(总部)',8531,2)");
                // The order queue is emptied and one payment for project 8531 is marked with IsMQ
                // 1.
                Exec("delete from Wygl_MqJsonSend_Order");
                Exec("insert into Wygl_Charge_ChargePayment (ID,PrecinctID,ChargePaid,IsMQ) values (8533,8531,10,1)");

                AsScheduler();
                // The monitor reaches partition 2 through the project's main-centre row 8532.
                new RoomInfo().DjMonitor();

                // The payment waiting for the order centre is queued again; while the queue is not sent the robot is told.
                Assert.Equal(0L, Convert.ToInt64(One(Rows("select IsMQ from Wygl_MqJsonSend_Order where ChargePaymentID=8533"))[0]));
                // The payment is queued again with IsMQ 0 in the order queue while the payment
                // itself moves to 2, and the alert names the partition ID 2.
                Assert.Equal(2L, Convert.ToInt64(One(Rows("select IsMQ from Wygl_Charge_ChargePayment where ID=8533"))[0]));
                Assert.Contains(hook.Received, m => m.Contains("补推MQ失败") && m.Contains("分库ID:2"));
            }
            finally
            {
                // Stops the listener and removes the partition list, the queue and the payment so
                // no other test sees them.
                hook.Stop();
                Exec("delete from System_ParamValue where ParamTypeID='90100585'");
                Exec("delete from Wygl_MqJsonSend_Order");
                Exec("delete from Wygl_Charge_ChargePayment where ID=8533");
            }
        }

        static string DataSourceConnection()
        {
            // Decrypts the test database connection string so tests can store it, encrypted again,
            // as a partition or sub-database connection.
            return PublicFuction.Decrypt(ConfigurationManager.AppSettings["ConnectionString"]);
        }

        // ---- HumanResource ----

        [Fact]
        public void LivenessCheckIsSkippedWhenOffAndFailsWhenTheFaceServiceRefusesTheClient()
        {
            // A local face API listener serves the liveness calls at its base URL.
            var face = new BaiduFace.FaceApiServer(Port("TenementFaceApiPort")).Start();
            try
            {
                Param("90100720", "1", "0");
                AsScheduler();
                // With parameter 90100720 value 1 at 0 the check is skipped and returns "100".
                Assert.Equal("100", new RecordCheck().CheckIOS());

                Param("90100720", "1", "1");
                Param("90100720", "2", face.BaseUrl);
                Param("90100720", "3", "client");
                Param("90100720", "4", "");
                // An empty secret makes the face service refuse the client: the check returns
                // "-100" and the collect log keeps the error text.
                Assert.Equal("-100", new RecordCheck().CheckIOS());
                Assert.Contains(Rows("select Summary from HR_PhoneDevice_CollectLog").Rows.Cast<DataRow>(), r => r[0].ToString().Contains("unknown client id"));

                Param("90100720", "4", "secret");
                // With the secret set, GetToken returns a non-empty token.
                Assert.NotEqual("", new RecordCheck().GetToken());
            }
            finally
            {
                face.Stop();
            }
        }

        /// <summary>
        /// Writes a 64×64 grey PNG whose left half has shade left and right half shade right, so
        /// (0, 255) gives a black and a white half and (128, 128) a flat image.
        /// </summary>
        static void Photo(string path, int left, int right)
        {
            using (var bmp = new System.Drawing.Bitmap(64, 64))
            {
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 64; x++)
                    {
                        int v = x < 32 ? left : right;
                        bmp.SetPixel(x, y, System.Drawing.Color.FromArgb(v, v, v));
                    }
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        [Fact]
        public void YesterdaysPhonePunchesAreScoredByTheFaceService()
        {
            var face = new BaiduFace.FaceApiServer(Port("TenementFaceApiPort")).Start();
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tenement-photos-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(dir);
            try
            {
                Param("90100720", "1", "1");
                Param("90100720", "2", face.BaseUrl);
                Param("90100720", "3", "client");
                Param("90100720", "4", "secret");
                // Yesterday's punches are at 09:00, and one punch is today at 00:30 so it falls
                // outside yesterday.
                string yesterday = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd") + " 09:00:00";
                string today = DateTime.Now.ToString("yyyy-MM-dd") + " 00:30:00";
                Exec("delete from HR_WorkCheckRecord where UserID=8802");
                string[] photos = { "88021", "88022", "88023", "88024" };
                // Photo 88021 has mid contrast (70, 185), 88022 is flat, 88023 is high contrast
                // but taken today, and 88024 is high contrast but has PhoneType 2.
                int[][] shades = { new[] { 70, 185 }, new[] { 128, 128 }, new[] { 0, 255 }, new[] { 0, 255 } };
                for (int i = 0; i < photos.Length; i++)
                {
                    Photo(System.IO.Path.Combine(dir, photos[i] + ".png"), shades[i][0], shades[i][1]);
                    Exec("delete from System_File where FileID=" + photos[i]);
                    // Local files store the folder with a trailing slash in SavePath and the file
                    // name as URL, with IsOSS 0.
                    Exec("insert into System_File (FileID,FileName,URL,SavePath,IsOSS) values (" + photos[i] + ",@N,@N,@D,0)", "@N", photos[i] + ".png", "@D", dir + "/");
                    Exec("insert into HR_WorkCheckRecord (UserID,PhoneType,CheckTime,AttendanceFileID) values (8802,@T,@C,@F)",
                        "@T", i == 3 ? 2 : 1, "@C", i == 2 ? today : yesterday, "@F", photos[i]);
                }

                // A fifth photo is kept in the object storage.
                StubListener.StubHttpHost.Start(Port("PushStubPort"));
                // The fifth photo uses the same shades as 88021 but is read from the object
                // storage bucket through its key.
                string png = System.IO.Path.Combine(dir, "88025.png");
                Photo(png, 70, 185);
                ObjectStorage.ObjectStore.Put("hr-photos", "punch/88025.png", System.IO.File.ReadAllBytes(png));
                Exec("delete from System_File where FileID=88025");
                Exec("insert into System_File (FileID,FileName,URL,IsOSS,BucketName) values (88025,'88025.png','punch/88025.png',1,'hr-photos')");
                Exec("insert into HR_WorkCheckRecord (UserID,PhoneType,CheckTime,AttendanceFileID) values (8802,1,@C,'88025')", "@C", yesterday);

                AsScheduler();
                // The job scores yesterday's type-1 punches: 88021 and 88025 get "1", the flat
                // 88022 gets "2", and today's photo and the type-2 punch stay empty.
                Assert.Equal("100", new RecordCheck().CheckIOS());

                DataTable dt = Rows("select CheckResult from HR_WorkCheckRecord where UserID=8802 order by ID");
                Assert.Equal(new[] { "1", "2", "", "", "1" }, dt.Rows.Cast<DataRow>().Select(r => r[0].ToString()).ToArray());
            }
            finally
            {
                face.Stop();
                // The temporary photo folder is removed together with its files.
                System.IO.Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void PayrollAndPooledCostsAreBookedFromThePreparedVouchers()
        {
            Exec("delete from System_Department where DepartmentID='D-HR2'");
            Exec("insert into System_Department (DepartmentID,DepartmentName,deptAbbreviation) values ('D-HR2','人事二部','HR2')");
            Exec("delete from HR_SalaryVoucher where DepartmentID='D-HR2'");
            // March payroll has two lines, 1000 and 500, so the month run should total 1500.
            Exec("insert into HR_SalaryVoucher (SalaryMonth,DepartmentID,IsAnnualBonus,AccountName,SalaryID,SalaryName,Amount) values ('2024-03','D-HR2','0','应付工资','S01','基本工资',1000)");
            Exec("insert into HR_SalaryVoucher (SalaryMonth,DepartmentID,IsAnnualBonus,AccountName,SalaryID,SalaryName,Amount) values ('2024-03','D-HR2','0','应付工资','S02','绩效',500)");
            // The December bonus line, 3000, is the only one flagged as an annual bonus.
            Exec("insert into HR_SalaryVoucher (SalaryMonth,DepartmentID,IsAnnualBonus,AccountName,SalaryID,SalaryName,Amount) values ('2024-12','D-HR2','1','应付奖金','S09','年终奖',3000)");
            Exec("delete from HR_OverallCost where OverallCostID in ('C01','C02')");
            Exec("insert into HR_OverallCost (OverallCostID,OverallCostName) values ('C01','养老保险')");
            Exec("insert into HR_OverallCost (OverallCostID,OverallCostName) values ('C02','医疗保险')");
            Exec("delete from HR_SalaryVoucherCost where DepartmentID='D-HR2'");
            // Two pooled costs for March, 300 and 120, should total 420.
            Exec("insert into HR_SalaryVoucherCost (SalaryMonth,DepartmentID,OverallCostID,Amount) values ('2024-03','D-HR2','C01',300)");
            Exec("insert into HR_SalaryVoucherCost (SalaryMonth,DepartmentID,OverallCostID,Amount) values ('2024-03','D-HR2','C02',120)");
            SalarySync sync = new SalarySync();
            // Joins every log summary of department D-HR2 that contains the given text, so a
            // Contains check can look for the voucher number.
            Func<string, string> log = w => string.Join("|", Rows("select Summary from BCRM_Salary_Voucher_SyncLog where DepartmentID='D-HR2' and Summary like '%" + w + "%'")
                .Rows.Cast<DataRow>().Select(r => r[0].ToString()));

            // The March payroll run logs two lines totalling 1500 under a voucher starting
            // 2024-02-; the bonus run logs one line of 3000 under 2024-13-.
            Assert.Equal(100, sync.doSalarySync("2024-03-01", "D-HR2", "0", "").Code);
            Assert.Contains("凭证2024-02-", log("2行，合计1500"));
            Assert.Equal(100, sync.doSalarySync("2024-03-01", "D-HR2", "1", "").Code);
            Assert.Contains("凭证2024-13-", log("1行，合计3000"));
            // The cost run logs two lines totalling 420.
            Assert.Equal(100, sync.doCostSync("2024-03-01", "D-HR2", "").Code);
            Assert.Contains("2行，合计420", log("第三方统筹同步返回结果"));
        }

        [Fact]
        public void PayrollAndCostSyncFailWithTheirReasonWhenNoVoucherIsPrepared()
        {
            SalarySync sync = new SalarySync();

            // Department D-HR has no prepared vouchers, so every run fails with -100.
            ReturnCode salary = sync.doSalarySync("2024-03-01", "D-HR", "0", "");
            ReturnCode bonus = sync.doSalarySync("2024-03-01", "D-HR", "1", "");
            ReturnCode cost = sync.doCostSync("2024-03-01", "D-HR", "");

            Assert.Equal(-100, salary.Code);
            // The payroll summary names the month '2024-03', the bonus summary the year '2024',
            // and the cost summary the pooled costs.
            Assert.Contains("'2024-03'月", salary.Summary);
            Assert.Contains("'2024'年", bonus.Summary);
            Assert.Equal(-100, cost.Code);
            Assert.Contains("统筹费用", cost.Summary);
            // Each failed run writes one log row for the department, three in all.
            Assert.Equal(3, PublicFuction.CNullToInt(Rows("select count(*) from BCRM_Salary_Voucher_SyncLog where DepartmentID='D-HR'").Rows[0][0]));
        }

        // ---- Quality, Survey ----

        [Fact]
        public void QualityAdviceIsUpdatedPagedCountedAndDeleted()
        {
            Exec("delete from Quality_QualityRecordAdvice where QualityRecordDetailID=8601");
            Exec("insert into Quality_QualityRecordAdvice (QualityRecordDetailID,UserID,Advice) values (8601,1,'一')");
            Exec("insert into Quality_QualityRecordAdvice (QualityRecordDetailID,UserID,Advice) values (8601,1,'二')");
            QualityRecordAdvice q = new QualityRecordAdvice();
            // The newer of the two advices is taken as max(ID).
            long id = Convert.ToInt64(Rows("select max(ID) from Quality_QualityRecordAdvice").Rows[0][0]);

            Assert.True(q.Update(new Hashtable { { "Advice", "二改" } }, id).Code > 0);
            Assert.Equal("二改", q.Get(id).Rows[0]["Advice"]);
            // The count uses the same where clause as the page, so both see the two advices of
            // detail 8601.
            Assert.Equal(2, q.GetByQueryCount(" and a.QualityRecordDetailID=8601"));
            // Page size 1, page 0, no sort: the single row returned is the edited advice.
            Assert.Equal("二改", One(q.GetByQuery(1, 0, " and a.QualityRecordDetailID=8601", ""))["Advice"]);
            // Delete takes an ID list; here "id,'x'" removes the one advice and leaves the other.
            Assert.True(q.Delete(id + ",'x'").Code > 0);
            Assert.Equal(1, q.GetByQueryCount(" and a.QualityRecordDetailID=8601"));
        }

        [Fact]
        public void QualityDetailUpdateRunsTheAppendedStatement()
        {
            Exec("insert into Quality_QualityRecordDetail (PrecinctID,Content,Status) values (8602,'检查','0')");
            long id = Convert.ToInt64(Rows("select max(ID) from Quality_QualityRecordDetail").Rows[0][0]);

            // The empty last argument means no statement is appended to the update.
            Assert.True(new QualityRecordDetail().Update(new Hashtable { { "Status", "1" } }, id, "").Code > 0);
            Assert.Equal("1", new QualityRecordDetail().Get(id).Rows[0]["Status"]);
        }

        [Fact]
        public void ForeignVisitorRecordIsUpdatedReadWithItsNamesAndDeleted()
        {
            Exec("insert into Quality_QualityRecordForeign (PrecinctID,ForeignLinkMan,CreateUserID) values (8603,'旧',1)");
            House(8603, "质检项目", "");
            Exec("delete from System_ParamValue where ParamTypeID='30551556' and ParamValue='2'");
            // Serve type value 2 is given the name the entity must resolve.
            Exec("insert into System_ParamValue (ParamTypeID,ParamValueID,ParamValue,ParamValueName) values ('30551556','2','2','安保')");
            long id = Convert.ToInt64(Rows("select max(ID) from Quality_QualityRecordForeign").Rows[0][0]);
            var e = new QualityRecordForeignEntity { ID = id, PrecinctID = 8603, ForeignLinkMan = "李四", ServeType = 2, BeginServeDate = new DateTime(2024, 1, 1), EndServeDate = new DateTime(2024, 2, 1) };

            // Update writes the new link man and sets UpdateUserID to the signed-in user 1.
            Assert.True(new QualityRecordForeign().Update(e).Code > 0);
            DataRow r = One(Rows("select * from Quality_QualityRecordForeign where ID=" + id));
            Assert.Equal("李四", r["ForeignLinkMan"]);
            Assert.Equal(1L, Convert.ToInt64(r["UpdateUserID"]));
            // GetEntity also fills the precinct name from house 8603 and the serve type name from
            // parameter 30551556.
            QualityRecordForeignEntity got = new QualityRecordForeign().GetEntity(id);
            Assert.Equal("李四", got.ForeignLinkMan);
            Assert.Equal("质检项目", got.PrecinctName);
            Assert.Equal("安保", got.ServeTypeName);
            int total;
            // The list query returns entities and sets total; only this record matches precinct
            // 8603.
            Assert.Equal(id, Assert.Single(new QualityRecordForeign().GetListByQuery(10, 0, " and a.PrecinctID=8603", "", out total)).ID);
            Assert.Equal(1, total);
            Assert.True(new QualityRecordForeign().Delete(id).Code > 0);
            Assert.Empty(Rows("select * from Quality_QualityRecordForeign where ID=" + id).Rows);
        }

        [Fact]
        public void ServeTypesComeFromTheirParameterType()
        {
            // GetServeType lists the values of parameter type 30551556.
            Param("30551556", "1", "保洁");

            Assert.Contains(new QualityRecordForeign().GetServeType().Rows.Cast<DataRow>(), r => r["ParamValueName"].ToString() == "保洁");
        }

        [Fact]
        public void SurveyAnswersAreUpdatedCountedAndDeleted()
        {
            Exec("delete from Quality_SurveyAnswer where SurveyID=8701");
            Exec("insert into Quality_SurveyAnswer (SurveyID,QuestionID,Answer) values (8701,1,'满意')");
            long id = Convert.ToInt64(Rows("select max(ID) from Quality_SurveyAnswer").Rows[0][0]);
            SurveyAnswer s = new SurveyAnswer();

            // The answer is updated by ID, counted by survey and then deleted, leaving a count of
            // 0.
            Assert.True(s.UpdateSurveyAnswer(new Hashtable { { "Answer", "很满意" } }, id).Code > 0);
            Assert.Equal("很满意", s.GetSurveyAnswer(id).Rows[0]["Answer"]);
            Assert.Equal(1, s.GetSurveyAnswerCountByQuery(" and a.SurveyID=8701"));
            Assert.True(s.DeleteSurveyAnswer(id).Code > 0);
            Assert.Equal(0, s.GetSurveyAnswerCountByQuery(" and a.SurveyID=8701"));
        }

        // ---- ICBC signing requests ----

        [Fact]
        public void SigningCodeIsSentWithV1AndConfirmedWithV2()
        {
            // Parameter 30350066 values 7 and 9 hold the addresses of the send and confirm
            // requests.
            Param("30350066", "7", "http://127.0.0.1:1/icbc/v1");
            Param("30350066", "9", "http://127.0.0.1:1/icbc/v2");
            // One client signs both requests; the message ID passed to execute comes back in the
            // response.
            var client = new sdk_cop.DefaultIcbcClient("app", sdk_cop.IcbcConstants.SIGN_TYPE_RSA2, "key", "");

            var send = new sdk_cop.PersonalSignVersifyRequestV1();
            var biz = new sdk_cop.PersonalSignVersifyRequestV1.PersonalSignVersifyRequestV1Biz();
            biz.setMobile("13800000000");
            biz.setAcct_name("张三");
            biz.setAcct_no("6222000000000000");
            biz.setTrx_type("01");
            send.setNotifyUrl("");
            send.setBizContent(biz);
            var sent = (sdk_cop.PersonalSignVersifyResponseV1)client.execute(send, "order-1");

            // A return code of 0 means the code was sent; the response also carries the send
            // number needed to confirm.
            Assert.Equal(0, sent.getReturnCode());
            Assert.Equal("order-1", sent.getMsgId());

            var confirm = new sdk_cop.PersonalSignVersifyRequestV2();
            var biz2 = new sdk_cop.PersonalSignVersifyRequestV2.PersonalSignVersifyRequestV2Biz();
            biz2.setmobile("13800000000");
            biz2.setacct_name("张三");
            biz2.setacct_no("6222000000000000");
            biz2.setverify_code("123456");
            // The confirmation must carry the send number from the first response.
            biz2.setsend_no(sent.getSendNo());
            confirm.setBizContent(biz2);
            var confirmed = (sdk_cop.PersonalSignVersifyResponseV2)client.execute(confirm, "order-2");

            Assert.Equal(0, confirmed.getReturnCode());
            // Confirming the same send number a second time returns a non-zero code.
            Assert.NotEqual(0, ((sdk_cop.PersonalSignVersifyResponseV2)client.execute(confirm, "order-3")).getReturnCode());
        }

        // ---- StartAppPicture ----

        [Fact]
        public void StartPagePicturesAreAddedReadPagedAndDeleted()
        {
            Exec("insert into System_StartAppPicture (CreateUserID,StartDate,EndDate,Title,FileID,IsStop,Category) values (1,'2024-01-01','2024-12-31','春节',0,0,1)");
            long id = Convert.ToInt64(Rows("select max(ID) from System_StartAppPicture").Rows[0][0]);
            // User 1 is stored as 'tester' so the entity's CreateUserName can be checked.
            Exec("delete from System_Users where UserID=1");
            Exec("insert into System_Users (UserID,UserName,Account) values (1,'tester','tester')");
            WyglClass.StartAppPicture p = new WyglClass.StartAppPicture();

            // GetEntity joins the creator's user name onto the picture.
            WyglClass.StartAppPictureEntity e = p.GetEntity(id);
            Assert.Equal("春节", e.Title);
            Assert.Equal("tester", e.CreateUserName);
            e.Title = "元旦";
            Assert.True(p.Update(e).Code > 0);
            Assert.Equal("元旦", p.GetEntity(id).Title);
            // Delete takes the ID as text.
            Assert.True(p.Delete(id.ToString()).Code > 0);

            long newId;
            // The entity overload returns the new ID through the out parameter.
            Assert.True(p.Insert(new WyglClass.StartAppPictureEntity { CreateUserID = 1, StartDate = new DateTime(2024, 1, 1), EndDate = new DateTime(2024, 2, 1), Title = "新春", Category = 1 }, out newId).Code > 0);
            long tableId;
            // The Hashtable overload also returns the new ID, which the Hashtable update below
            // then uses.
            Assert.True(p.Insert(new Hashtable { { "Title", "端午" }, { "CreateUserID", "1" }, { "Category", "2" } }, out tableId).Code > 0);
            Assert.True(p.Update(new Hashtable { { "Title", "中秋" } }, tableId).Code > 0);
            Assert.Equal("中秋", p.GetEntity(tableId).Title);
            int total;
            // Page size 1 sorted by a.ID: page 0 holds the entity-inserted picture, page 1 the
            // Hashtable one, and total counts both.
            var page = p.GetListByQuery(1, 0, " and a.Title in ('新春','中秋')", "a.ID", out total);
            Assert.Equal(2, total);
            Assert.Equal(newId, Assert.Single(page).ID);
            Assert.Equal("tester", page[0].CreateUserName);
            Assert.Equal(tableId, Assert.Single(p.GetListByQuery(1, 1, " and a.Title in ('新春','中秋')", "a.ID", out total)).ID);
        }
    }
}
