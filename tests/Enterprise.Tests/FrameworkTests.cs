using System.Collections.Generic;
using System.Data;
using BelleRia;
using BelleRia.Ado;
using BelleRia.Base;
using Xunit;

namespace Enterprise.Tests
{
    public class FrameworkTests
    {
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
            SystemUsers u = new SystemUsers();
            Exec("delete from System_ParamValue where ParamTypeID='90100510' and ParamValueID='95'");
            Assert.Equal(100, u.CheckPass("Hx7mP2kd").Code);
            Assert.Equal("密码长度不够", u.CheckPass("Hx7mP2k").Summary);
            Assert.Equal("密码应是字母与数字的组合", u.CheckPass("Hxamwpkd").Summary);
            Assert.Equal("密码包含非法字符", u.CheckPass("Hx7m!P2kd").Summary);
            Assert.Equal("不得设置连续的数字", u.CheckPass("Hx7m321kd").Summary);
            Assert.Equal("不得设置连续的英文字母", u.CheckPass("Hx7mXYZ2").Summary);
            Assert.Equal("不得设置公司相关英文字母", u.CheckPass("xElral9k").Summary);
            Assert.Equal("不得设置连续的键盘字符", u.CheckPass("Qwe7Rp5m").Summary);

            // Strict mode (param 90100510/95 = "1"): upper, lower, digit and special character all needed.
            Exec("insert into System_ParamValue (ParamTypeID,ParamValueID,ParamValue) values ('90100510','95','1')");
            try
            {
                Assert.Equal(-100, u.CheckPass("Hx7mP2kd").Code);
                Assert.Equal(100, u.CheckPass("Hx7m!P2kd").Code);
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
            Exec("delete from System_CodeRole where CodeTypeID='10400502'");
            Exec("insert into System_CodeRole (CodeTypeID,Prefix,DateFormat,Length,CurrentDate,CurrentNo) values ('10400502','7','',4,'',41)");
            Exec("delete from System_Users where Account='fw.app'");

            var dict = new Dictionary<string, string> { { "account", "fw.app" }, { "companyid", "3" }, { "username", "Before" } };
            DataTable added = new SystemUsers().UpdateByWygl(dict);
            Assert.Equal(1, added.Rows.Count);
            Assert.Equal(70042L, PublicFuction.CNullToInt64(added.Rows[0]["UserID"]));
            Assert.Equal("Before", added.Rows[0]["UserName"]);

            var change = new Dictionary<string, string> { { "account", "fw.app" }, { "companyid", "3" }, { "username", "After" } };
            DataTable updated = new SystemUsers().UpdateByWygl(change);
            Assert.Equal(70042L, PublicFuction.CNullToInt64(updated.Rows[0]["UserID"]));
            Assert.Equal("After", updated.Rows[0]["UserName"]);

            // The update was submitted with LoggerType.Log.
            DataTable log = new DataTable();
            DataSource.Query("select UserID,Summary from System_OperationLog where Summary like '%System_Users%UserID=70042%'", null, log);
            Assert.True(log.Rows.Count > 0);
            Assert.Equal(1L, PublicFuction.CNullToInt64(log.Rows[0]["UserID"]));
        }

        [Fact]
        public void SubmitReportsAFailedStatementAsNegative()
        {
            BusinessBase b = new BusinessBase("System_NoSuchTable");
            b.Parameters.addParameter("@Name", "x");
            Assert.True(b.submit(OperatorType.Add) < 0);
        }

        [Fact]
        public void WorkOrderNumbersContinueThisMonth()
        {
            string month = System.DateTime.Now.ToString("yyyyMM");
            Exec("insert into BPM_投诉处理单 (WorkOrderID,CreateDate) values (@W,@D)", "@W", month + "900041", "@D", System.DateTime.Now);
            Exec("insert into BPM_投诉处理单 (WorkOrderID,CreateDate) values (@W,@D)", "@W", month + "999999", "@D", System.DateTime.Now.AddMonths(-1));
            Assert.Equal(month + "900042", new GenNum(false).GetWorkOrderID());
            Assert.Equal(month + "900042", new GenNum(true).GetWorkOrderID());
        }

        [Fact]
        public void ForgottenPasswordIsResetWithTheCodeSentBySms()
        {
            Exec("delete from System_Users where UserID=8801");
            Exec("delete from System_UserPermission where UserID=8801");
            Exec("insert into System_Users (UserID,Account,UserName,UserStatus,MobilePhone,Password) values (8801,'fw.sms','Sms',1,'13900008801','old')");
            Exec("insert into System_UserPermission (UserID) values (8801)");
            SystemUsers u = new SystemUsers();

            Assert.Equal(100, u.SendResetPassWord("13900008801").Code);
            DataTable dt = new DataTable();
            DataSource.Query("select P.CheckCode,M.Content from System_UserPermission P, System_SendMobile M where P.UserID=8801 and M.Mobile='13900008801'", null, dt);
            string code = dt.Rows[0]["CheckCode"].ToString();
            Assert.Contains(code, dt.Rows[0]["Content"].ToString());

            Assert.Equal("校验码错误", u.SendResetPassWord("13900008801", code == "0000" ? "0001" : "0000").Summary);
            Assert.Equal("手机号码没有对应的员工", u.SendResetPassWord("13900000000", code).Summary);
            Assert.Equal(100, u.SendResetPassWord("13900008801", code, "Hx7mP2kd").Code);
            Assert.Equal(Util.Encode("Hx7mP2kd"), new SystemUsers().findUser("8801").Rows[0]["Password"]);
        }
    }
}
