using System;
using System.Configuration;
using System.Data;
using System.Threading;
using BankGateways;
using BelleRia;
using BelleRia.Base;
using Newtonsoft.Json;
using WyglClass.Charge;
using Xunit;

namespace Enterprise.Tests
{
    [Collection("Partitions")]
    public class BankTests
    {
        static readonly string Part2 = PublicFuction.Encrypt(PublicFuction.Decrypt(ConfigurationManager.AppSettings["ConnectionString"]).Replace("Database=Enterprise", "Database=Part2"));
        static readonly object gate = new object();
        static AbcTrustPayServer abc;

        public BankTests()
        {
            TestHost.Start();
            lock (gate)
            {
                DataSource.Execute("delete from System_ParamValue where ParamTypeID = '90100585' and ParamValueID = '2'");
                DataSource.Execute("insert into System_ParamValue (ParamTypeID, ParamValueID, ParamValue, ParamValueName) values ('90100585', 2, '" + Part2 + "', 'Part2')");
                if (abc != null) return;
                DataSource.Execute("insert into Wygl_System_SubConnConfig (DBID, ConnString) values ('2', '" + Part2 + "')");
                abc = new AbcTrustPayServer(ConfigurationManager.AppSettings["TrustPayServerURL"]);
            }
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

        // BK-7/13/12: two debits on a signed card are sent; the bank takes the one the card covers and refuses the other,
        // the day's settlement statement marks the taken one settled, and the write-back counts one success, one failure.
        [Fact]
        public void AbcPayAndSettle()
        {
            var sign = new com.abc.trustpay.client.ebus.QuickAgentSignContractRequest();
            sign.dicRequest["OrderNo"] = "S8803"; sign.dicRequest["CardNo"] = "6228000055556666"; sign.dicRequest["MobileNo"] = "13700000000";
            sign.dicRequest["AccName"] = "Wang"; sign.dicRequest["CertificateNo"] = "110101198003031234";
            sign.postJSONRequest();
            var confirm = new com.abc.trustpay.client.ebus.QuickAgentSignConfirm();
            confirm.dicRequest["OrderNo"] = "S8803"; confirm.dicRequest["VerifyCode"] = abc.SentCodes["S8803"];
            confirm.postJSONRequest();
            string signNo = com.abc.trustpay.client.JSON.GetKeyValue("AgentSignNo");
            abc.Ledger.Balances["6228000055556666"] = 150m;
            DataSource.Execute("insert into Wygl_Charge_KftRemittingBank (BatNo, KStatus, DBID) values ('B8803', 0, '2')");
            long kft = Scalar("select max(ID) from Wygl_Charge_KftRemittingBank");
            for (int i = 1; i <= 2; i++)
                DataSource.Execute("insert into Wygl_Charge_KftRemittingBankDetail (KftID, Lstno, HouseID, ContractNo, PayMoney, KStatus) values (" + kft + ", " + i + ", 8803, 'C8803-" + i + "', " + (i == 1 ? "120.50" : "80.00") + ", 0)");
            DataTable rows = new DataTable();
            DataSource.Query("select a.*, '" + signNo + "' CustBankno, '6228000055556666' CustaccNo, '' CertificateNo, '' CommodityType, 'H' HouseName, '物业费' ChargeItemName from Wygl_Charge_KftRemittingBankDetail a where KftID = " + kft + " order by Lstno", null, rows);
            var bank = new ChargeRemittingBank();
            foreach (DataRow dr in rows.Rows) bank.AgentPayment(dr, "B8803", Part2, 1);
            Assert.Equal(1, Scalar("select KStatus from Wygl_Charge_KftRemittingBankDetail where ContractNo = 'C8803-1'"));
            Assert.Equal(2, Scalar("select KStatus from Wygl_Charge_KftRemittingBankDetail where ContractNo = 'C8803-2'"));
            Assert.Equal(29.50m, abc.Ledger.Balances["6228000055556666"]);
            Assert.Equal("", bank.SettleRequest(DateTime.Now.ToString("yyyy-MM-dd")));
            Assert.Equal(3, Scalar("select KStatus from Wygl_Charge_KftRemittingBankDetail where ContractNo = 'C8803-1'"));
            Assert.Equal(2, Scalar("select KStatus from Wygl_Charge_KftRemittingBankDetail where ContractNo = 'C8803-2'"));
            DataSource.Execute("insert into Wygl_Charge_ChargeRemittingBank (KftID, KftDetailID) select KftID, ID from Wygl_Charge_KftRemittingBankDetail where KftID = " + kft);
            Assert.Equal("回盘完成:成功1,失败1,异常0", bank.TrustPayBack(kft, 1));
        }

        static void Param(string type, int id, string value)
        {
            DataSource.Execute("insert into System_ParamValue (ParamTypeID, ParamValueID, ParamValue) values ('" + type + "', " + id + ", '" + value + "')");
        }

        // BK-14/15: a sign-up the bank refuses (ABC: data incomplete; ICBC: a mobile that is not 11 digits) keeps no
        // record; an order with no sign-up is refused before the bank; a recorded ABC order is resent through the bank.
        // (A sign-up the bank takes, and its confirmation, find the house's DBID through ChargeDao.GetSubHouseID, whose
        // dbo.f_splitstr the SQL Server stand-in lacks.)
        [Fact]
        public void SignUpRefusalsAndResend()
        {
            Param("30350066", 5, "PRJ1"); Param("30350066", 7, "http://127.0.0.1/icbc/v1"); Param("30350066", 10, "APP1");
            var bank = new ChargeRemittingBank();
            var apply = new AuthApplyEntity { HouseID = "8801", SignType = "1", CardNo = "6228000011112222", MobileNo = "", AccName = "Zhang", CertificateNo = "110101199001011234", CardType = "0", IsSign = "Y" };
            Assert.Equal("2001", bank.AuthApply(JsonConvert.SerializeObject(apply)).ReturnCode);
            var icbc = new AuthApplyEntity { HouseID = "8801", SignType = "3", CardNo = "6222000033334444", MobileNo = "1390000", AccName = "Li", CertificateNo = "110101199202021234" };
            Assert.Equal("1002", bank.AuthApply(JsonConvert.SerializeObject(icbc)).ReturnCode);
            Assert.Equal(0, Scalar("select count(*) from Wygl_Charge_SignRecord where HouseID = '8801'"));
            Assert.Equal("9999", bank.AuthConfirm(JsonConvert.SerializeObject(new AuthConfirmEntity { OrderNo = "S8800", VerifyCode = "123456" })).ReturnCode);
            Assert.Equal("9999", bank.AuthResend(JsonConvert.SerializeObject(new AuthResendEntity { OrderNo = "S8800" })).ReturnCode);
            var sign = new com.abc.trustpay.client.ebus.QuickAgentSignContractRequest();
            sign.dicRequest["OrderNo"] = "S8801"; sign.dicRequest["CardNo"] = apply.CardNo; sign.dicRequest["MobileNo"] = apply.MobileNo = "13800000000";
            sign.dicRequest["AccName"] = apply.AccName; sign.dicRequest["CertificateNo"] = apply.CertificateNo;
            sign.postJSONRequest();
            DataSource.Execute("insert into Wygl_Charge_SignRecord (OrderNo, HouseID, JsonData, DBID) values ('S8801', '8801', '" + JsonConvert.SerializeObject(apply) + "', '2')");
            AuthResendEntityRet resent = bank.AuthResend(JsonConvert.SerializeObject(new AuthResendEntity { OrderNo = "S8801" }));
            Assert.Equal("0000", resent.ReturnCode);
            Assert.Equal("S8801", resent.OrderNo);
        }

        // BK-5: a KFT status query goes to the gateway under the batch number; a batch it never received is reported
        // as not found and does not count as received.
        [Fact]
        public void KftQueryOfAnUnknownBatch()
        {
            using (var kft = new KftGateway())
            {
                Param("30350065", 1, kft.Url); Param("30350065", 2, "CORP1");
                var bank = new ChargeRemittingBank();
                Assert.Equal("批次不存在", bank.BiztranSquery("NOBATCH"));
                Assert.Equal(0, bank.BiztranSquery2("NOBATCH"));
            }
        }

        // BK-16/BK-10: with the listening socket open, a sign-in message goes to the GZ bank over the client socket; the
        // bank answers on a connection of its own, and the answer is routed by its code to the sign-in reply.
        [Fact]
        public void GzSignInOverTheSocketLink()
        {
            using (var gz = new GzBankSocket())
            {
                var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                probe.Start();
                int ours = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                gz.ReplyHost = "127.0.0.1"; gz.ReplyPort = ours;
                Param("30350067", 1, "127.0.0.1"); Param("30350067", 2, ours.ToString());
                Param("30350067", 3, "127.0.0.1"); Param("30350067", 4, gz.Port.ToString()); Param("30350067", 5, "gzkey");
                var server = new ChargeRemittingBank();
                new Thread(() => server.OpenServer()) { IsBackground = true }.Start();
                Thread.Sleep(1000);
                Assert.True(server.IsServerOpen());
                string runNo = "0000001700000001";
                string msg = "900101" + "1202" + runNo + "20260304" + "ORG001".PadRight(12) + "CH01".PadRight(12) + "".PadRight(20, '0') + "".PadRight(20) + "".PadRight(8);
                AgentPaymentDataReturn ret = new ChargeRemittingBank().LoginSocket(new AgentPaymentData { DBID = "2", Msg = msg, RunNo = runNo });
                Assert.Equal("0000", ret.NWRespCode);
                Assert.Equal(msg.Substring(0, 98) + "CT0I1000", ret.Record[0].Msg);
                server.CloseServer();
            }
        }

        // BK-1: the paged list comes only from its procedure; without it (Msg 2812) the page is empty with a total of 0.
        [Fact]
        public void OrderPageWithoutItsProcedureIsEmpty()
        {
            int total = -1;
            DataTable dt = new ChargeRemittingBank().BindDataNew("", 20, 1, 0, out total);
            Assert.Empty(dt.Rows);
            Assert.Equal(0, total);
        }

        // BK-2: the order list is one query on view Wygl_Charge_ChargeRemittingBank_View (not in the schema); its failure is thrown.
        [Fact]
        public void OrderListThrowsTheQueryFailure()
        {
            Exception ex = Assert.ThrowsAny<Exception>(() => new ChargeRemittingBank().BindData(""));
            Assert.Contains("Wygl_Charge_ChargeRemittingBank_View", ex.Message);
        }

        // BK-3: generating orders needs the session's user (-999 without it); the procedure's failure comes back as its code and message.
        [Fact]
        public void BatchAddReportsItsFailures()
        {
            System.Web.HttpContext.Current = null;
            Assert.Equal(-999, new ChargeRemittingBank().BatchAdd("12", "3", "2026-03-01", "2026-03-31", "2026-04-05", 0).Code);
            WebHost.SignIn(1, "tester", "tester");
            ReturnCode rc = new ChargeRemittingBank().BatchAdd("12", "3", "2026-03-01", "2026-03-31", "2026-04-05", 0);
            Assert.Equal(-2812, rc.Code);
            Assert.Contains("Charge_RemittingBankBatchAdd", rc.Summary);
        }

        // BK-4: the export first loads the house's layout (QueryFileSet, T-SQL with IF); where the database refuses
        // it, the export stops with that failure.
        [Fact]
        public void ExportStopsOnTheLayoutQueryFailure()
        {
            WebHost.SignIn(1, "tester", "tester");
            Exception ex = Assert.ThrowsAny<Exception>(() => new ChargeRemittingBank().Export(12, 3, "2026-03-01", "2026-03-31", ""));
            Assert.Contains("near \"if\"", ex.Message);
        }

        // BK-6: flags other than 5 hand the batch to Wygl_Charge_BindDataGroupByTrustPayList and report success whatever it
        // answers; flag 5 groups the orders itself and returns that query's failure; neither creates a batch.
        [Fact]
        public void TrustPayBatches()
        {
            long before = Scalar("select count(*) from Wygl_Charge_KftRemittingBank");
            var bank = new ChargeRemittingBank();
            Assert.Equal("托收单产生成功，请到回盘页面审核确认后发送托收单", bank.TrustPay("", 1));
            Assert.Contains("Wygl_Charge_ChargeRemittingBank_View", bank.TrustPay("", 5));
            Assert.Equal(before, Scalar("select count(*) from Wygl_Charge_KftRemittingBank"));
        }

        // BK-8/9/11: CCB and ICBC refuse to send without their gateway settings; once set, and for 光大, a batch whose detail
        // procedure is missing is reported sent at once and its status is left as it was.
        [Fact]
        public void BankSendsCheckSettingsThenDispatch()
        {
            DataSource.Execute("insert into Wygl_Charge_KftRemittingBank (BatNo, KStatus, DBID) values ('B8809', 0, '2')");
            long id = Scalar("select max(ID) from Wygl_Charge_KftRemittingBank");
            var bank = new ChargeRemittingBank();
            Assert.Equal("建行托收接口地址未配置，参数【30350068】", bank.TrustPaySend2(id));
            Assert.Equal("工行托收接口地址未配置，参数【30350066】", bank.TrustPaySend3(id));
            Param("30350066", 1, "http://127.0.0.1/icbc");
            Assert.Equal("工行托收系统号未配置，参数【30350066】", bank.TrustPaySend3(id));
            Param("30350066", 2, "SYS1"); Param("30350066", 3, "k3y");
            Param("30350068", 5, "http://127.0.0.1/ccb");
            Assert.Equal("发送成功", bank.TrustPaySend2(id));
            Assert.Equal("发送成功", bank.TrustPaySend3(id));
            Assert.Equal("发送成功", bank.TrustPaySend5(id));
            Assert.Equal(0, Scalar("select KStatus from Wygl_Charge_KftRemittingBank where ID = " + id));
        }
    }
}
