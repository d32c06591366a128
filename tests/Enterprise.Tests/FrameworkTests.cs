/*
 * Integration tests that run the BelleRia business classes against a live test database and local
 * mail and object-storage stubs. Each test seeds its own rows through the Exec and Rows helpers,
 * calls a SystemUsers, GenNum, BusinessBase, Mail, OssHelper, Logger or PaginationQuery method,
 * and then checks either the returned ReturnCode or DataTable or rows read back from the database.
 * Every test depends on the constructor having started the host and signed in user 1, because the
 * logs and the update stamps record that identity. The tests share one database, so each one
 * deletes or removes the rows it depends on before or after use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using BelleRia;
using BelleRia.Ado;
using BelleRia.Base;
using Xunit;

namespace Enterprise.Tests
{
    public class FrameworkTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so the host is started and user 1 ("tester")
        /// is signed in before each test; the operation-log and log-file assertions below expect
        /// this identity.
        /// </summary>
        public FrameworkTests()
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

        [Fact]
        public void CheckPassRules()
        {
            // The strict-mode parameter is removed first, so the assertions that follow see the
            // default rules whatever an earlier run left behind.
            SystemUsers u = new SystemUsers();
            Exec("delete from System_ParamValue where ParamTypeID='90100510' and ParamValueID='95'");
            // "Hx7mP2kd" has eight characters and mixes letters and digits, so it passes and
            // serves as the baseline valid password in most of the tests below.
            Assert.Equal(100, u.CheckPass("Hx7mP2kd").Code);
            // One character shorter than the baseline, and the length rule rejects it, so eight
            // characters is enough here and seven is not.
            Assert.Equal("密码长度不够", u.CheckPass("Hx7mP2k").Summary);
            Assert.Equal("密码应是字母与数字的组合", u.CheckPass("Hxamwpkd").Summary);
            Assert.Equal("密码包含非法字符", u.CheckPass("Hx7m!P2kd").Summary);
            // "321" is a descending run, so a run of consecutive digits is refused in either
            // direction.
            Assert.Equal("不得设置连续的数字", u.CheckPass("Hx7m321kd").Summary);
            Assert.Equal("不得设置连续的英文字母", u.CheckPass("Hx7mXYZ2").Summary);
            Assert.Equal("不得设置公司相关英文字母", u.CheckPass("xElral9k").Summary);
            // The password begins with "Qwe", a run of adjacent keyboard keys, and that is the
            // check this case exercises.
            Assert.Equal("不得设置连续的键盘字符", u.CheckPass("Qwe7Rp5m").Summary);

            // Strict mode (param 90100510/95 = "1"): upper, lower, digit and special character all needed.
            Exec("insert into System_ParamValue (ParamTypeID,ParamValueID,ParamValue) values ('90100510','95','1')");
            // The finally block deletes the strict-mode row even when an assertion fails, so later
            // tests still see the default rules.
            try
            {
                // The baseline password has no special character, so strict mode refuses it with
                // code -100.
                Assert.Equal(-100, u.CheckPass("Hx7mP2kd").Code);
                Assert.Equal(100, u.CheckPass("Hx7m!P2kd").Code);
                // An underscore is still refused as an illegal character in strict mode, while "!"
                // is accepted.
                Assert.Equal("密码包含非法字符", u.CheckPass("Hx7m_P2kd").Summary);
            }
            finally
            {
                Exec("delete from System_ParamValue where ParamTypeID='90100510' and ParamValueID='95'");
            }
        }

        [Fact]
        public void UserFromTheAppIsAddedThenUpdatedThroughSubmit()
        {
            // The code rule for type 10400502 is reset to prefix "7", length 4 and current number
            // 41, so the next generated UserID is "7" followed by 42 padded to four digits, which
            // is 70042.
            Exec("delete from System_CodeRole where CodeTypeID='10400502'");
            Exec("insert into System_CodeRole (CodeTypeID,Prefix,DateFormat,Length,CurrentDate,CurrentNo) values ('10400502','7','',4,'',41)");
            // Removing the account first makes the first UpdateByWygl call take the add path
            // instead of the update path.
            Exec("delete from System_Users where Account='fw.app'");

            var dict = new Dictionary<string, string> { { "account", "fw.app" }, { "companyid", "3" }, { "username", "Before" } };
            DataTable added = new SystemUsers().UpdateByWygl(dict);
            Assert.Equal(1, added.Rows.Count);
            Assert.Equal(70042L, PublicFuction.CNullToInt64(added.Rows[0]["UserID"]));
            Assert.Equal("Before", added.Rows[0]["UserName"]);

            var change = new Dictionary<string, string> { { "account", "fw.app" }, { "companyid", "3" }, { "username", "After" } };
            // The same account and company a second time update the existing row, and the UserID
            // stays at 70042 rather than drawing a new number.
            DataTable updated = new SystemUsers().UpdateByWygl(change);
            Assert.Equal(70042L, PublicFuction.CNullToInt64(updated.Rows[0]["UserID"]));
            Assert.Equal("After", updated.Rows[0]["UserName"]);

            // The update was submitted with LoggerType.Log.
            DataTable log = new DataTable();
            // The log row is matched on its Summary text and must carry UserID 1, the user signed
            // in by the constructor.
            DataSource.Query("select UserID,Summary from System_OperationLog where Summary like '%System_Users%UserID=70042%'", null, log);
            Assert.True(log.Rows.Count > 0);
            Assert.Equal(1L, PublicFuction.CNullToInt64(log.Rows[0]["UserID"]));
        }

        [Fact]
        public void SubmitReportsAFailedStatementAsNegative()
        {
            // "System_NoSuchTable" does not exist in the database, so the generated statement
            // fails and submit must return a negative value instead of throwing.
            BusinessBase b = new BusinessBase("System_NoSuchTable");
            b.Parameters.addParameter("@Name", "x");
            Assert.True(b.submit(OperatorType.Add) < 0);
        }

        [Fact]
        public void WorkOrderNumbersContinueThisMonth()
        {
            string month = System.DateTime.Now.ToString("yyyyMM");
            // Current-month row with suffix 900041. Together with the next insert, this shows that
            // the next number comes from this month's highest row.
            Exec("insert into BPM_投诉处理单 (WorkOrderID,CreateDate) values (@W,@D)", "@W", month + "900041", "@D", System.DateTime.Now);
            // This row's number is larger, but its CreateDate falls in the previous month, so it
            // is ignored; the next ID is 900041 + 1 = 900042 for either constructor argument.
            Exec("insert into BPM_投诉处理单 (WorkOrderID,CreateDate) values (@W,@D)", "@W", month + "999999", "@D", System.DateTime.Now.AddMonths(-1));
            Assert.Equal(month + "900042", new GenNum(false).GetWorkOrderID());
            Assert.Equal(month + "900042", new GenNum(true).GetWorkOrderID());
        }

        [Fact]
        public void ForgottenPasswordIsResetWithTheCodeSentBySms()
        {
            // Both user tables are cleared for 8801, so the fixture user has exactly one
            // permission row to hold the check code.
            Exec("delete from System_Users where UserID=8801");
            Exec("delete from System_UserPermission where UserID=8801");
            Exec("insert into System_Users (UserID,Account,UserName,UserStatus,MobilePhone,Password) values (8801,'fw.sms','Sms',1,'13900008801','old')");
            Exec("insert into System_UserPermission (UserID) values (8801)");
            SystemUsers u = new SystemUsers();

            // Requesting a code for the mobile number stores a check code on the user's permission
            // row and queues an SMS whose Content must contain that code.
            Assert.Equal(100, u.SendResetPassWord("13900008801").Code);
            DataTable dt = new DataTable();
            DataSource.Query("select P.CheckCode,M.Content from System_UserPermission P, System_SendMobile M where P.UserID=8801 and M.Mobile='13900008801'", null, dt);
            string code = dt.Rows[0]["CheckCode"].ToString();
            Assert.Contains(code, dt.Rows[0]["Content"].ToString());

            // The wrong guess is picked so that it always differs from the real code: "0001" if
            // the code is "0000", otherwise "0000".
            Assert.Equal("校验码错误", u.SendResetPassWord("13900008801", code == "0000" ? "0001" : "0000").Summary);
            Assert.Equal("手机号码没有对应的员工", u.SendResetPassWord("13900000000", code).Summary);
            // The reset applies the same password rules as CheckPass, so a short new password is
            // refused even after the code has been verified.
            Assert.Equal("密码长度不够", u.SendResetPassWord("13900008801", code, Util.Encode("Hx7mP2")).Summary);
            Assert.Equal(100, u.SendResetPassWord("13900008801", code, "Hx7mP2kd").Code);
            // The stored password is compared with Util.Encode of the plain text that was passed
            // to the reset.
            Assert.Equal(Util.Encode("Hx7mP2kd"), new SystemUsers().findUser("8801").Rows[0]["Password"]);

            // A code guessed at five times is refused even when right; a new code works again.
            u.SendResetPassWord("13900008801");
            // A new code is issued by the call above, so the code is read again from the database
            // before it is used.
            code = Rows("select CheckCode from System_UserPermission where UserID=8801").Rows[0][0].ToString();
            // Five wrong guesses are made in a row; after that the correct code is refused as
            // expired, and only a freshly requested code works again.
            for (int i = 0; i < 5; i++) u.SendResetPassWord("13900008801", code == "0000" ? "0001" : "0000");
            Assert.Equal("校验码已经失效！", u.SendResetPassWord("13900008801", code).Summary);
            u.SendResetPassWord("13900008801");
            code = Rows("select CheckCode from System_UserPermission where UserID=8801").Rows[0][0].ToString();
            Assert.Equal(100, u.SendResetPassWord("13900008801", code).Code);
        }

        /// <summary>
        /// Query counterpart of Exec that uses the same name and value pairing. It fails the test,
        /// with the returned Summary as message, when the query does not succeed (Code &lt;= 0).
        /// </summary>
        static DataTable Rows(string sql, params object[] nameValues)
        {
            ParameterList pl = new ParameterList();
            for (int i = 0; i < nameValues.Length; i += 2) pl.addParameter((string)nameValues[i], nameValues[i + 1]);
            DataTable dt = new DataTable();
            ReturnCode rc = DataSource.Query(sql, pl, dt);
            Assert.True(rc.Code > 0, rc.Summary);
            return dt;
        }

        [Fact]
        public void FullUserUpdateChangesTheUserItsRolesAndRightsAndLogsIt()
        {
            // All four tables are cleared for user 8815, so role 9 and managed department "01" are
            // the only prior state that the update has to replace.
            foreach (string t in new[] { "System_Users", "System_UserPermission", "System_RoleUser", "System_UserDepartmentRight" })
                Exec("delete from " + t + " where UserID=8815");
            Exec("insert into System_Users (UserID,Account,UserName,UserStatus,Password) values (8815,'fw.upd','Old',1,'x')");
            Exec("insert into System_UserPermission (UserID,ManageDepartmentsID) values (8815,'01')");
            Exec("insert into System_RoleUser (RoleID,UserID) values (9,8815)");

            ReturnCode rc = new SystemUsers().Update(8815, "New", "fw.upd", "A15", Util.Encode("Hx7mP2kd"), "0102", "3;5", "1",
                new DateTime(2027, 1, 1), 1, "", "01", "0101,0102", "", "", "", "10.0.0.15", 1, new Hashtable());

            Assert.Equal(100, rc.Code);
            DataRow u = Rows("select UserName,DepartmentID,Password,ValidityDate from System_Users where UserID=8815").Rows[0];
            Assert.Equal("New", u["UserName"]);
            Assert.Equal("0102", u["DepartmentID"]);
            Assert.Equal(Util.Encode("Hx7mP2kd"), u["Password"]);
            Assert.Equal(new DateTime(2027, 1, 1), Convert.ToDateTime(u["ValidityDate"]));
            Assert.Equal("0101,0102", Rows("select ManageDepartmentsID from System_UserPermission where UserID=8815").Rows[0][0]);
            // The separated role list replaces the earlier role 9 with one row per role, 3 and 5.
            Assert.Equal("3,5", string.Join(",", Rows("select RoleID from System_RoleUser where UserID=8815 order by RoleID").Rows.Cast<DataRow>()
                .Select(r => r[0].ToString())));
            // The change is logged under user 1, the signed-in editor, and not under 8815, with a
            // Summary that names the account and its ID.
            Assert.Equal("10.0.0.15", Rows("select IP from System_OperationLog where UserID=1 and Summary like '%fw.upd(8815)%'").Rows[0][0]);
            // The department rights are rebuilt in the background from the managed departments.
            string rights = "";
            // Polls up to 50 times at 100 ms, about five seconds in total, and stops early once
            // the background rebuild has written rights for both managed departments.
            for (int i = 0; i < 50 && rights != "0101,0102"; i++)
            {
                System.Threading.Thread.Sleep(100);
                rights = string.Join(",", Rows("select DepartmentID from System_UserDepartmentRight where UserID=8815 order by DepartmentID").Rows.Cast<DataRow>()
                    .Select(r => r[0].ToString()));
            }
            Assert.Equal("0101,0102", rights);
        }

        [Fact]
        public void FieldHistoryKeepsEachChangeOnce()
        {
            // Only rows for 8818 are cleared, so the count of three below covers just this test's
            // inserts.
            Exec("delete from System_UsersHistory where UserID=8818");
            SystemUsers u = new SystemUsers();
            Assert.True(u.HistoryInsert(8818, "MobilePhone", "13900008818", EUserHistoryChangeType.Modify, "app", "换号").Code > 0);
            // The same value again is not recorded.
            ReturnCode same = u.HistoryInsert(8818, "MobilePhone", "13900008818", EUserHistoryChangeType.Modify, "app", "换号");
            // Recording the same value again for the same field is refused with code -2 and no row
            // is written.
            Assert.Equal(-2, same.Code);
            Assert.Equal("属性值未更改，无需记录变更历史", same.Summary);
            // The Hashtable overload writes one row per entry. After the first row that gives
            // three rows, and the last row for each field holds that field's newest value.
            u.HistoryInsert(8818, new Hashtable { { "MobilePhone", "13700008818" }, { "Email", "fw@example.com" } }, "app", "批量");
            DataTable dt = Rows("select FieldName,FieldValue,ChangeType,OpUserID from System_UsersHistory where UserID=8818 order by ID");
            Assert.Equal(3, dt.Rows.Count);
            Assert.Equal("13900008818", dt.Rows[0]["FieldValue"]);
            Assert.Equal((long)(int)EUserHistoryChangeType.Modify, Convert.ToInt64(dt.Rows[0]["ChangeType"]));
            Assert.Equal(new[] { "13700008818", "fw@example.com" }, new[] { "MobilePhone", "Email" }
                .Select(f => dt.Select("FieldName='" + f + "'").Last()["FieldValue"].ToString()).ToArray());
        }

        [Fact]
        public void AutoApprovalNeedsTheAgreedOpinionAtEveryListedNode()
        {
            // Task 8807: 主管 first returned the task, then a later step by the same owner agreed
            // with the standard opinion, and 经理 agreed as well.
            Exec("insert into BPMInstProcSteps (StepID,TaskID,NodeName,OwnerAccount,HumanStep,Comments) values (880701,8807,'主管','fw.a',1,'退回')");
            Exec("insert into BPMInstProcSteps (StepID,TaskID,NodeName,OwnerAccount,HumanStep,Comments) values (880702,8807,'主管','fw.a',1,'同意原文意见')");
            Exec("insert into BPMInstProcSteps (StepID,TaskID,NodeName,OwnerAccount,HumanStep,Comments) values (880703,8807,'经理','fw.b',1,'同意原文意见')");
            Exec("insert into BPMInstProcSteps (StepID,TaskID,NodeName,OwnerAccount,HumanStep,Comments) values (880801,8808,'主管','fw.a',1,'同意原文意见')");
            // Task 8808: the latest opinion at 经理 is not the agreed one, so auto approval must
            // fail there even though 主管 agreed.
            Exec("insert into BPMInstProcSteps (StepID,TaskID,NodeName,OwnerAccount,HumanStep,Comments) values (880802,8808,'经理','fw.b',1,'请补充')");

            // Only each owner's latest opinion at a node counts; the node being submitted takes the opinion given now.
            Assert.True(GenNum.JudgeAutoAudit(8807, "主管,经理,总监", "总监", "同意原文意见"));
            // The node being submitted (总监) is judged by the opinion passed in, so a different
            // wording fails even when every earlier node agreed.
            Assert.False(GenNum.JudgeAutoAudit(8807, "主管,经理,总监", "总监", "同意"));
            Assert.False(GenNum.JudgeAutoAudit(8808, "主管,经理,总监", "总监", "同意原文意见"));
        }

        [Fact]
        public void MailGoesToTheMailServerAndObjectsComeFromTheObjectStorage()
        {
            // A local SMTP server is started on the configured port, so the mail actually sent can
            // be checked through its Received list.
            Smtp.SmtpServer smtp = new Smtp.SmtpServer(int.Parse(ConfigurationManager.AppSettings["SmtpPort"])).Start();
            ReturnCode rc = new BelleRia.Tools.Mail().SendMail("owner@example.com", "Reset link", "<a href='PassWordReset.aspx'>reset</a>");
            Assert.Equal(100, rc.Code);
            // Exactly one message must arrive, with the configured sender, a single recipient, and
            // the subject in the raw data.
            Smtp.SmtpMessage m = Assert.Single(smtp.Received);
            Assert.Equal(ConfigurationManager.AppSettings["MailFrom"], m.From);
            Assert.Equal("owner@example.com", Assert.Single(m.To));
            Assert.Contains("Subject: Reset link", m.Data);

            // The stub HTTP host stands in for object storage on the configured port; Put stores
            // the bytes there, and DownloadFS must return them unchanged.
            StubListener.StubHttpHost.Start(int.Parse(ConfigurationManager.AppSettings["PushStubPort"]));
            ObjectStorage.ObjectStore.Put("fw-bucket", "docs/8831.txt", System.Text.Encoding.UTF8.GetBytes("对象内容 8831"));
            using (System.IO.MemoryStream ms = BelleRia.Tools.OSS.OssHelper.DownloadFS("fw-bucket", "docs/8831.txt"))
                Assert.Equal("对象内容 8831", System.Text.Encoding.UTF8.GetString(ms.ToArray()));
        }

        [Fact]
        public void NoticeAndServiceNumbersCountThisPeriodsRows()
        {
            string year = DateTime.Now.ToString("yyyy"), month = DateTime.Now.ToString("yyyyMM"), lastMonth = DateTime.Now.AddMonths(-1).ToString("yyyyMM");
            // The table is emptied, so the numbers below depend only on the three inserted rows.
            Exec("delete from BPM_CompFW");
            Exec("insert into BPM_CompFW (Number,NumYear) values (@N,@Y)", "@N", year + "-0001", "@Y", year);
            Exec("insert into BPM_CompFW (Number,NumYear) values (@N,@Y)", "@N", year + "-0002", "@Y", year);
            // Last year's row has the higher suffix 0009, but it is ignored; this year's two rows
            // make the next number year-0003 and the count "3".
            Exec("insert into BPM_CompFW (Number,NumYear) values (@N,@Y)", "@N", (DateTime.Now.Year - 1) + "-0009", "@Y", (DateTime.Now.Year - 1).ToString());
            Assert.Equal(year + "-0003", GenNum.GetBPMCompFWNumber());
            Assert.Equal("3", GenNum.GetBPMCompFWNum());

            Exec("delete from BPM_投诉处理单 where ServicesID is not null");
            // Each service table gets one current-month row (000001) and one previous-month row
            // (000007). The next ID in each is month + 000002, so the older row's larger suffix
            // does not count.
            foreach (string t in new[] { "BPM_CommentsHandle", "BPM_Consult", "BPM_AdviceForm", "BPM_OtherHandle" })
            {
                Exec("delete from " + t);
                Exec("insert into " + t + " (ServicesID) values (@S)", "@S", month + "000001");
                Exec("insert into " + t + " (ServicesID) values (@S)", "@S", lastMonth + "000007");
            }
            Exec("insert into BPM_投诉处理单 (ServicesID) values (@S)", "@S", month + "000001");
            Exec("delete from BPM_ComplaintReport");
            // The report table only has a previous-month row, so this month's numbering starts
            // again at month + 000001.
            Exec("insert into BPM_ComplaintReport (Number) values (@S)", "@S", lastMonth + "000003");
            Assert.Equal(month + "000002", GenNum.GetServicesID());
            Assert.Equal(month + "000002", GenNum.GetCommentsID());
            Assert.Equal(month + "000002", GenNum.GetConsultID());
            Assert.Equal(month + "000002", GenNum.GetAdviceID());
            Assert.Equal(month + "000002", GenNum.GetOtherID());
            Assert.Equal(month + "000001", GenNum.GetReportID());
        }

        [Fact]
        public void LoginReadsTheUserAndCountsFailuresUntilUnlocked()
        {
            // LoginError starts at 1 in both tables, so the next two failures return 2 and then 3.
            foreach (string t in new[] { "System_UserPermission", "System_UserAccount" })
            {
                Exec("delete from " + t + " where UserID=8812");
                Exec("insert into " + t + " (UserID,LoginError) values (8812,1)");
            }
            Exec("delete from System_Users where UserID=8812");
            Exec("insert into System_Users (UserID,Account,UserName,UserStatus) values (8812,'fw.login','Login',1)");
            Exec("delete from System_UserLoginSyslog where UserID=8812");
            // There are two logins on consecutive days; the later one stands for the current
            // visit, so GetLastVisiteTime returns the earlier one.
            Exec("insert into System_UserLoginSyslog (UserID,LoginTime) values (8812,@T)", "@T", new DateTime(2024, 3, 1, 8, 0, 0));
            Exec("insert into System_UserLoginSyslog (UserID,LoginTime) values (8812,@T)", "@T", new DateTime(2024, 3, 2, 8, 0, 0));
            SystemUsers u = new SystemUsers();
            ParameterList pl = new ParameterList();
            pl.addParameter("@Account", "fw.login");
            Assert.Equal(8812L, Convert.ToInt64(Assert.Single(u.LoginGet(" and A.Account=@Account", pl).Rows.Cast<DataRow>())["UserID"]));
            // The visit before the current one.
            Assert.Equal(new DateTime(2024, 3, 1, 8, 0, 0), u.GetLastVisiteTime(8812));
            Assert.Equal(2, u.UserLoginError(8812));
            Assert.Equal(3, u.UserLoginError(8812));
            // The failure counter is written to System_UserAccount as well, which ends at 3 here.
            Assert.Equal(3L, Convert.ToInt64(Rows("select LoginError from System_UserAccount where UserID=8812").Rows[0][0]));
            // Unlocking sets LoginError back to 0 in both System_UserPermission and
            // System_UserAccount.
            Assert.True(u.UserUNLOCK(8812).Code > 0);
            Assert.Equal(0L, Convert.ToInt64(Rows("select LoginError from System_UserPermission where UserID=8812").Rows[0][0]));
            Assert.Equal(0L, Convert.ToInt64(Rows("select LoginError from System_UserAccount where UserID=8812").Rows[0][0]));
        }

        [Fact]
        public void LogLinesCarryTheSignedInUser()
        {
            // A GUID makes the logged text unique, so the search of the shared log file cannot
            // match a line from another run.
            string text = "fw2-" + Guid.NewGuid().ToString("N");
            new Logger().LogMessage("select 1\nfrom " + text);
            string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "wygl.log");
            // The log file is opened with FileShare.ReadWrite, so it can be read while the logger
            // may still hold it open for writing.
            using (var f = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            using (var r = new System.IO.StreamReader(f))
                Assert.Contains("['UserName=tester'][SqlText=select 1 from " + text + "]", r.ReadToEnd());
        }

        [Fact]
        public void OwnPasswordIsChangedOnlyWithTheRightOldOne()
        {
            Exec("delete from System_Users where UserID=8813");
            Exec("insert into System_Users (UserID,Account,UserName,UserStatus,Password,PwdStatus) values (8813,'fw.pwd','Pwd',1,@P,0)", "@P", Util.Encode("Old7pass"));
            // Signing in as 8813 makes the change apply to this user's own account and stamps
            // UpdateUserID with 8813.
            WebHost.SignIn(8813, "Pwd", "fw.pwd");
            SystemUsers u = new SystemUsers();

            Assert.Equal("原密码和系统密码不一致", u.UpdatePassWord("Wrong7pass", "Hx7mP2kd").Summary);
            Assert.Equal("密码长度不够", u.UpdatePassWord("Old7pass", Util.Encode("Hx7mP2")).Summary);
            // A successful change stores the encoded new password and sets PwdStatus from 0 to 1.
            Assert.True(u.UpdatePassWord("Old7pass", "Hx7mP2kd").Code > 0);
            DataRow r = Rows("select Password,PwdStatus,UpdateUserID from System_Users where UserID=8813").Rows[0];
            Assert.Equal(Util.Encode("Hx7mP2kd"), r["Password"]);
            Assert.Equal(1L, Convert.ToInt64(r["PwdStatus"]));
            Assert.Equal(8813L, Convert.ToInt64(r["UpdateUserID"]));
        }

        [Fact]
        public void WorkNumbersAreUniqueAmongOtherUsers()
        {
            Exec("delete from System_Users where UserID in (8816,8817)");
            // 8816 has work number "W-8816" and 8817 has an empty one, so an empty argument must
            // not match 8817's row.
            Exec("insert into System_Users (UserID,Account,CertificateName) values (8816,'fw.w1','W-8816')");
            Exec("insert into System_Users (UserID,Account,CertificateName) values (8817,'fw.w2','')");
            SystemUsers u = new SystemUsers();

            Assert.True(u.IsWorkNo("W-8816"));
            Assert.False(u.IsWorkNo("W-8817"));
            Assert.False(u.IsWorkNo(""));
            // IsExistsWorkNo leaves out the user whose ID is given: "W-8816" counts as taken for
            // 8817 but not for 8816 itself.
            Assert.True(u.IsExistsWorkNo("W-8816", "8817"));
            Assert.False(u.IsExistsWorkNo("W-8816", "8816"));
        }

        [Fact]
        public void SalaryChangeLogNamesTheEmployeeAndTheEditor()
        {
            Exec("delete from System_Users where UserID in (8819,8820)");
            Exec("insert into System_Users (UserID,Account,UserName) values (8819,'fw.s1','员工甲')");
            Exec("insert into System_Users (UserID,Account,UserName) values (8820,'fw.s2','人事乙')");
            Exec("delete from HR_SalaryInfoLog where UserID=8819");
            // The February row is inserted before the January one. The assertions below still
            // expect January first, so rows are ordered by CreateTime ascending rather than by
            // insertion order.
            Exec("insert into HR_SalaryInfoLog (UserID,CreateUserID,CreateTime) values (8819,8820,@T)", "@T", new DateTime(2024, 2, 1));
            Exec("insert into HR_SalaryInfoLog (UserID,CreateUserID,CreateTime) values (8819,8820,@T)", "@T", new DateTime(2024, 1, 1));

            DataTable dt = new SystemUsers().QuerySalaryInofLog(" and A.UserID=8819");
            Assert.Equal(2, dt.Rows.Count);
            // UserName and CreateUserName are both looked up in System_Users, from UserID and
            // CreateUserID.
            Assert.Equal("员工甲", dt.Rows[0]["UserName"]);
            Assert.Equal("人事乙", dt.Rows[0]["CreateUserName"]);
            Assert.Equal(new DateTime(2024, 1, 1), Convert.ToDateTime(dt.Rows[0]["CreateTime"]));
        }

        [Fact]
        public void PagedListsReadTheBoundConditionAndTakeAPageOfKeys()
        {
            PaginationQuery q = new PaginationQuery();
            Hashtable ht;
            // The condition string is parsed like a URL query, and the values are percent-decoded
            // from UTF-8 before they go into ht ("%E5%BC%A0" becomes "张").
            q.GetStandardWhereSql("HouseID=12&BeginDate=2024-01-01&Name=%E5%BC%A0", out ht);
            Assert.Equal("12", ht["HouseID"]);
            Assert.Equal("2024-01-01", ht["BeginDate"]);
            Assert.Equal("张", ht["Name"]);

            DataTable keys = new DataTable();
            keys.Columns.Add("ID");
            for (int i = 1; i <= 5; i++) keys.Rows.Add(i * 10);
            // Keys are 10 to 50. Per the asserted values, the third argument is a 1-based start
            // row and the fourth a count: start 3, count 2 gives "30,40".
            Assert.Equal("30,40", q.GetStringArray(keys, 3, 2, "ID"));
            // Start 5 with count 10 runs past the last row and is cut to the single remaining key,
            // "50".
            Assert.Equal("50", q.GetStringArray(keys, 5, 10, "ID"));
            // The buffer gives back the same DataTable instance it was handed, not a copy.
            DataBuffer.Instance.SetData("fw23", keys);
            Assert.Same(keys, DataBuffer.Instance.GetData("fw23"));
        }
    }
}
