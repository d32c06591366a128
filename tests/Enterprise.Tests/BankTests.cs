using System;
using System.Data;
using BankGateways;
using BelleRia;
using BelleRia.Base;
using WyglClass.Charge;
using Xunit;

namespace Enterprise.Tests
{
    public class BankTests
    {
        public BankTests()
        {
            TestHost.Start();
        }

        static long Scalar(string sql)
        {
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);
            return PublicFuction.CNullToInt64(dt.Rows[0][0]);
        }

        // BK-17: a bank file layout is read back by its own ID, with its precinct's name.
        [Fact]
        public void FileSetInfo()
        {
            DataSource.Execute("insert into CRM_HouseInfo (ID, ResName) values (9101, 'Precinct 9101')");
            DataSource.Execute("insert into Wygl_Charge_ChargeRemittingBankFileSet (PrecinctID, BankID, DetailFileName, FileType, FieldNameList) values (9101, 3, 'abc.dat', 'txt', 'A|B|')");
            long id = Scalar("select max(ID) from Wygl_Charge_ChargeRemittingBankFileSet where PrecinctID = 9101");
            DataTable dt = new ChargeRemittingBankFileSet().GetFileSetInfo(id.ToString());
            Assert.Equal("abc.dat", dt.Rows[0]["DetailFileName"]);
            Assert.Equal("Precinct 9101", dt.Rows[0]["PrecinctName"]);
        }

        // BK-17: a layout whose house is not a number is refused as -999 before anything is stored.
        [Fact]
        public void FileSetAddRefusesNonNumericHouse()
        {
            ReturnCode rc = new ChargeRemittingBankFileSet().FileSetAdd("x", "3", "a.dat", "", "a.tot", "", "txt", "A|", "{银行卡号}|", "C|", "19|", "0|");
            Assert.Equal(-999, rc.Code);
        }

        // BK-18: without a stored layout the bank file is named after the built-in one, detail or total, in the
        // export folder of the batch date and house.
        [Fact]
        public void RemittingFileOfTheDefaultLayout()
        {
            WebHost.SignIn(1, "tester", "tester");
            var item = new ChargeRemittingBankFileSetItem();
            string detail = item.GetRemittingFile((int)ChargeRemittingBankFileSetItem.RemittingFileStyle.Detail, 3, 12, "2026-03-01");
            string total = item.GetRemittingFile((int)ChargeRemittingBankFileSetItem.RemittingFileStyle.Total, 3, 12, "2026-03-01");
            Assert.EndsWith(@"\upload\file\RemittingBank\2026-03-01_12\15010047.dat", detail);
            Assert.EndsWith(@"\upload\file\RemittingBank\2026-03-01_12\15010047.tot", total);
            Assert.Equal("txt", item.FileType);
        }

        // BK-19: a run is recorded for the precinct's merchant and day (status 1, started); with that day's statement
        // already imported nothing is fetched again. query lists the runs of that precinct and day, newest first.
        [Fact]
        public void VerifyRunIsRecordedAndListed()
        {
            DataSource.Execute("insert into Wygl_System_ESetting (MerchantId, MallId, Remark) values ('M-77', 'APP-77', 'key77')");
            long eid = Scalar("select max(ID) from Wygl_System_ESetting");
            DataSource.Execute("insert into Wygl_System_SubPrecinctConfig (PrecinctShortName, eID) values ('P77', " + eid + ")");
            DataSource.Execute("insert into Wygl_Charge_BankAccount (MerchantId, TransDate, OrderNo, TransAmount) values ('M-77', '2026-03-04', 'O1', 10)");
            var verify = new ChargeVerify();
            verify.start("P77", new DateTime(2026, 3, 4));
            verify.start("P77", new DateTime(2026, 3, 4));
            DataTable runs = verify.query("P77", new DateTime(2026, 3, 4)).Tables[0];
            Assert.Equal(2, runs.Rows.Count);
            Assert.True(PublicFuction.CNullToInt64(runs.Rows[0]["ID"]) > PublicFuction.CNullToInt64(runs.Rows[1]["ID"]));
            Assert.Equal("M-77", runs.Rows[0]["MerchantId"]);
            Assert.Equal(1, PublicFuction.CNullToInt(runs.Rows[0]["VerifyStatus"]));
            Assert.Equal(1, Scalar("select count(*) from Wygl_Charge_BankAccount where MerchantId = 'M-77'"));
            Assert.Empty(verify.query("P77", new DateTime(2026, 3, 5)).Tables[0].Rows);
        }

        // BK-20: each call fetches a token with the app's credentials and carries it to the points API.
        [Fact]
        public void ScoreAgentCallsTheApiWithAToken()
        {
            using (var agent = new ScoreBankAgent())
            {
                agent.Apps["app1"] = "s3cret";
                var client = new ChargeScoreBankAgent(agent.Url, "app1", "s3cret");
                client.doRequest("score/add", "{\"member\":\"m1\",\"points\":120}");
                string reply = client.doRequest("score/use", "{\"member\":\"m1\",\"points\":20}");
                Assert.Contains("\"points\":100", reply);
                Assert.Contains("积分不足", client.doRequest("score/use", "{\"member\":\"m1\",\"points\":500}"));
                Exception ex = Assert.ThrowsAny<Exception>(() => new ChargeScoreBankAgent(agent.Url, "app1", "wrong").doRequest("score/query", "{}"));
                Assert.Contains("secret", ex.Message);
            }
        }
    }
}
