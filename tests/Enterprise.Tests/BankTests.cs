using System;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Allinpay;
using BankGateways;
using BelleRia;
using BelleRia.Base;
using Everbright;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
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
        static GzBankSocket gzBank;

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

        // The GZ bank's socket front end, one for the run: the product keeps one link to the bank (a static socket).
        static GzBankSocket GzBank()
        {
            lock (gate) return gzBank ?? (gzBank = new GzBankSocket());
        }

        // Points the GZ settings (30350067/1-5) at the bank's socket and at a free port of ours, where the bank answers,
        // and opens the product's listening socket there.
        static ChargeRemittingBank OpenGzLink(GzBankSocket gz)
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
            return server;
        }

        static long Scalar(string sql)
        {
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);
            return PublicFuction.CNullToInt64(dt.Rows[0][0]);
        }

        // A bank file layout is read back by its own ID, with its precinct's name.
        [Fact]
        public void FileSetInfo()
        {
            DataSource.Execute("insert into CRM_HouseInfo (ID, ResName) values (79190, 'Precinct 79190')");
            DataSource.Execute("insert into Wygl_Charge_ChargeRemittingBankFileSet (PrecinctID, BankID, DetailFileName, FileType, FieldNameList) values (79190, 3, 'abc.dat', 'txt', 'A|B|')");
            long id = Scalar("select max(ID) from Wygl_Charge_ChargeRemittingBankFileSet where PrecinctID = 79190");
            DataTable dt = new ChargeRemittingBankFileSet().GetFileSetInfo(id.ToString());
            Assert.Equal("abc.dat", dt.Rows[0]["DetailFileName"]);
            Assert.Equal("Precinct 79190", dt.Rows[0]["PrecinctName"]);
        }

        // A layout whose house is not a number is refused as -999 before anything is stored.
        [Fact]
        public void FileSetAddRefusesNonNumericHouse()
        {
            ReturnCode rc = new ChargeRemittingBankFileSet().FileSetAdd("x", "3", "a.dat", "", "a.tot", "", "txt", "A|", "{银行卡号}|", "C|", "19|", "0|");
            Assert.Equal(-999, rc.Code);
        }

        // Without a stored layout the bank file is named after the built-in one, detail or total, in the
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

        // A precinct's day statement is fetched from allinpay (signed request, a zip of one CSV), its lines imported
        // and reconciled against the precinct's orders: the run ends verified (3), naming the order whose amount differs.
        // A second run of that day does not fetch it again; query lists the day's runs, newest first.
        [Fact]
        public void VerifyImportsTheStatementAndReconciles()
        {
            var allinpay = new AllinpayStatements(int.Parse(ConfigurationManager.AppSettings["PushStubPort"]));
            allinpay.Merchants["M-77"] = new AllinpayStatements.Merchant { AppId = "APP-77", Key = "key77" };
            allinpay.Book("M-77", "2026-03-04", "10:01:02", "T771", "O77-1", 100m, 0.30m);
            allinpay.Book("M-77", "2026-03-04", "11:01:02", "T772", "O77-2", 50m, 0.15m);
            allinpay.Book("M-77", "2026-03-05", "09:00:00", "T773", "O77-3", 10m, 0.03m);
            DataSource.Execute("insert into Wygl_Charge_Orders (OrderNo, OrderAmount, PrecinctShortName) values ('O77-1', 100, 'P77')");
            DataSource.Execute("insert into Wygl_Charge_Orders (OrderNo, OrderAmount, PrecinctShortName) values ('O77-2', 40, 'P77')");
            DataSource.Execute("insert into Wygl_System_ESetting (MerchantId, MallId, Remark) values ('M-77', 'APP-77', 'key77')");
            long eid = Scalar("select max(ID) from Wygl_System_ESetting");
            DataSource.Execute("insert into Wygl_System_SubPrecinctConfig (PrecinctShortName, eID) values ('P77', " + eid + ")");
            var verify = new ChargeVerify();
            verify.start("P77", new DateTime(2026, 3, 4));
            Assert.Equal(2, Scalar("select count(*) from Wygl_Charge_BankAccount where MerchantId = 'M-77'"));
            Assert.Equal(99.70m, Dec("select SettlementAmount from Wygl_Charge_BankAccount where OrderNo = 'O77-1'"));
            verify.start("P77", new DateTime(2026, 3, 4));
            Assert.Equal(2, Scalar("select count(*) from Wygl_Charge_BankAccount where MerchantId = 'M-77'"));
            DataTable runs = verify.query("P77", new DateTime(2026, 3, 4)).Tables[0];
            Assert.Equal(2, runs.Rows.Count);
            Assert.True(PublicFuction.CNullToInt64(runs.Rows[0]["ID"]) > PublicFuction.CNullToInt64(runs.Rows[1]["ID"]));
            Assert.Equal("M-77", runs.Rows[0]["MerchantId"]);
            Assert.Equal(3, PublicFuction.CNullToInt(runs.Rows[1]["VerifyStatus"]));
            Assert.Equal("O77-2", runs.Rows[1]["AbnormalMsg"]);
            Assert.Empty(verify.query("P77", new DateTime(2026, 3, 6)).Tables[0].Rows);
            // A precinct with no configuration: the run is recorded as failed.
            verify.start("P78", new DateTime(2026, 3, 4));
            Assert.Equal(2, PublicFuction.CNullToInt(((DataRow)Assert.Single(verify.query("P78", new DateTime(2026, 3, 4)).Tables[0].Rows))["VerifyStatus"]));
        }

        // Each call fetches a token with the app's credentials and carries it to the points API.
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

        // A precinct (partition DB 2) with house `house`, its customer, the customer's card and agreement (bank SignType,
        // agreement number, withholding unit) and one open charge of January 2026 of `amount`.
        static void Customer(long precinct, long house, string card, string signType, string agrmno, string unit, decimal amount)
        {
            DataSource.Execute("insert into CRM_HouseInfo (ID, ParentID, HouseName, ResName, DBID) select " + precinct + ", 0, 'P" + precinct + "', 'P" + precinct + "', 2 where not exists (select 1 from CRM_HouseInfo where ID = " + precinct + ")");
            DataSource.Execute("insert into CRM_HouseInfo (ID, ParentID, HouseName, PrecinctID, DBID) values (" + house + ", " + precinct + ", 'H" + house + "', " + precinct + ", 2)");
            DataSource.Execute("insert into CRM_RoomInfo (HouseID, PrecinctID) values (" + house + ", " + precinct + ")");
            DataSource.Execute("insert into Wygl_Tenement_CustomerInfo (ID, CustomerName, HouseID) values (" + house + ", 'C" + house + "', " + house + ")");
            DataSource.Execute("insert into Wygl_Charge_ChargeItem (ID, ChargeItemName) values (" + house + ", '物业费')");
            DataSource.Execute("insert into Wygl_Tenement_CustomerBankInfo (HouseID, CustomerID, BankID, BankCardName, BankCode, BankCardNumber, WithholdingUnitID, CollectionNumber, SignType, IsSigned, Agrmno) values ("
                + house + ", " + house + ", '3', 'Owner" + house + "', '105', '" + card + "', '" + unit + "', '110101199001011234', '" + signType + "', 1, '" + agrmno + "')");
            DataSource.Execute("insert into Wygl_Charge_CustomerChargeDetail (HouseID, CustomerID, ChargeItemID, PrecinctID, CalcStartDate, CalcEndDate, ActualChargeSum, PaidChargeSum, IsPaid) values ("
                + house + ", " + house + ", " + house + ", " + precinct + ", '2026-01-01', '2026-01-31', " + amount.ToString(CultureInfo.InvariantCulture) + ", 0, 0)");
        }

        // The precinct's collection orders for January 2026, made by the signed-in user, then its withholding batch of bank `flag`.
        static long Batch(long precinct, long house, int flag)
        {
            WebHost.SignIn(1, "tester", "tester");
            var bank = new ChargeRemittingBank();
            Assert.Equal(100, bank.BatchAdd(precinct.ToString(), "0", "2026-01-01", "2026-01-31", "2026-02-05", 0).Code);
            Assert.Equal("托收单产生成功，请到回盘页面审核确认后发送托收单", bank.TrustPay("HouseID=" + precinct, flag));
            return Scalar("select KftID from Wygl_Charge_ChargeRemittingBank where HouseID = " + house);
        }

        static decimal Dec(string sql)
        {
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);
            return PublicFuction.CNullToDec(dt.Rows[0][0]);
        }

        static string Text(string sql)
        {
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);
            return PublicFuction.CNullToStr(dt.Rows[0][0]);
        }

        // The senders work in the background: waits up to 10 s for the query to give `expected`.
        static long WaitFor(string sql, long expected)
        {
            long v = Scalar(sql);
            for (int i = 0; i < 100 && v != expected; i++) { Thread.Sleep(100); v = Scalar(sql); }
            return v;
        }

        // The open orders of two houses with ABC agreements go into one withholding batch (TrustPay, flag 1),
        // a line a house; ABC debits the card that covers its line and refuses the other; the day's settlement marks the
        // debited line settled, and the write-back books that order (its charge paid in full, a payment row of the amount)
        // and leaves the refused one open, so BatchAdd collects its charge again.
        [Fact]
        public void AbcWithholdingIsSentSettledAndBooked()
        {
            string[] signNos = new string[2];
            for (int i = 0; i < 2; i++)
            {
                string order = "S940" + (i + 1), card = "622800940" + (i + 1);
                var sign = new com.abc.trustpay.client.ebus.QuickAgentSignContractRequest();
                sign.dicRequest["OrderNo"] = order; sign.dicRequest["CardNo"] = card; sign.dicRequest["MobileNo"] = "13700000000";
                sign.dicRequest["AccName"] = "Owner"; sign.dicRequest["CertificateNo"] = "110101199001011234";
                sign.postJSONRequest();
                var confirm = new com.abc.trustpay.client.ebus.QuickAgentSignConfirm();
                confirm.dicRequest["OrderNo"] = order; confirm.dicRequest["VerifyCode"] = abc.SentCodes[order];
                signNos[i] = confirm.postJSONRequest().GetKeyValue("AgentSignNo");
            }
            abc.Ledger.Balances["6228009401"] = 500m;
            abc.Ledger.Balances["6228009402"] = 10m;
            Customer(79400, 79401, "6228009401", "1", signNos[0], "8", 120.50m);
            Customer(79400, 79402, "6228009402", "1", signNos[1], "8", 80m);
            long kft = Batch(79400, 79401, 1);
            Assert.Equal(kft, Scalar("select KftID from Wygl_Charge_ChargeRemittingBank where HouseID = 79402"));
            Assert.Equal(200.50m, Dec("select totalmoney from Wygl_Charge_KftRemittingBank where ID = " + kft));
            var bank = new ChargeRemittingBank();
            Assert.Equal("发送成功", bank.TrustPaySend(kft));
            Assert.Equal(0, WaitFor("select count(*) from Wygl_Charge_KftRemittingBankDetail where KStatus = 0 and KftID = " + kft, 0));
            Assert.Equal(379.50m, abc.Ledger.Balances["6228009401"]);
            Assert.Equal("", bank.SettleRequest(DateTime.Now.ToString("yyyy-MM-dd")));
            Assert.Equal(3, Scalar("select KStatus from Wygl_Charge_KftRemittingBankDetail where HouseID = 79401 and KftID = " + kft));
            Assert.Equal(2, Scalar("select KStatus from Wygl_Charge_KftRemittingBankDetail where HouseID = 79402 and KftID = " + kft));
            Assert.Equal("回盘完成:成功1,失败1,异常0", bank.TrustPayBack(kft, 1));
            Assert.Equal(1, Scalar("select IsPaid from Wygl_Charge_ChargeRemittingBank where HouseID = 79401"));
            Assert.Equal(1, Scalar("select IsPaid from Wygl_Charge_CustomerChargeDetail where HouseID = 79401"));
            Assert.Equal(120.50m, Dec("select sum(ChargePaid) from Wygl_Charge_ChargePayment where HouseID = 79401"));
            Assert.Equal(0, Scalar("select IsPaid from Wygl_Charge_CustomerChargeDetail where HouseID = 79402"));
            Assert.Equal(0, Scalar("select count(*) from Wygl_Charge_ChargePayment where HouseID = 79402"));
            Assert.Equal(100, bank.BatchAdd("79400", "0", "2026-01-01", "2026-01-31", "2026-02-06", 0).Code);
            Assert.Equal(2, Scalar("select count(*) from Wygl_Charge_ChargeRemittingBank where HouseID = 79402"));
            Assert.Equal(1, Scalar("select count(*) from Wygl_Charge_ChargeRemittingBank where HouseID = 79401"));
            // A collection date the list can't read is reported, and the order stays out of any batch.
            Assert.NotEqual("托收单产生成功，请到回盘页面审核确认后发送托收单", bank.TrustPay("HouseID=79400&RemittingBankEndDate=2026-02-30", 1));
            Assert.Equal(1, Scalar("select count(*) from Wygl_Charge_ChargeRemittingBank where HouseID = 79402 and isnull(KftID, 0) = 0"));
        }

        static void Param(string type, int id, string value)
        {
            DataSource.Execute("delete from System_ParamValue where ParamTypeID = '" + type + "' and ParamValueID = '" + id + "'");
            DataSource.Execute("insert into System_ParamValue (ParamTypeID, ParamValueID, ParamValue) values ('" + type + "', " + id + ", '" + value + "')");
        }

        // ABC and ICBC sign-ups the bank takes are recorded under their orders (with the house's DBID); confirming
        // each with the bank stores the agreement on the house's customer in the house's database: card, name, agreement
        // number, SignType, signed. A second house signed with the same card, name and phone takes the stored agreement
        // without going to the bank.
        [Fact]
        public void SignUpsAreConfirmedAndStored()
        {
            for (long h = 78811; h <= 78813; h++)
            {
                DataSource.Execute("insert into CRM_HouseInfo (ID, HouseName, SubHouseID, DBID) values (" + h + ", 'H" + h + "', " + h + ", 2)");
                DataSource.Execute("insert into Wygl_Tenement_Sales (CustomerID, HouseID, TenementStatus) values (" + h + ", " + h + ", '1')");
            }
            var bank = new ChargeRemittingBank();
            var abcApply = new AuthApplyEntity { HouseID = "78811", SignType = "1", CardNo = "6228000088118811", MobileNo = "13800008811", AccName = "Zhao", CertificateNo = "110101199001018811", CardType = "0", IsSign = "Y" };
            AuthApplyEntityRet applied = bank.AuthApply(JsonConvert.SerializeObject(abcApply));
            Assert.Equal("0000", applied.ReturnCode);
            Assert.Equal(1, Scalar("select count(*) from Wygl_Charge_SignRecord where OrderNo = '" + applied.OrderNo + "' and HouseID = '78811' and DBID = '2'"));
            AuthConfirmEntityRet confirmed = bank.AuthConfirm(JsonConvert.SerializeObject(new AuthConfirmEntity { OrderNo = applied.OrderNo, VerifyCode = abc.SentCodes[applied.OrderNo] }));
            Assert.Equal("0000", confirmed.ReturnCode);
            Assert.Equal(confirmed.AgentSignNo, Text("select Agrmno from Wygl_Tenement_CustomerBankInfo where HouseID = 78811 and CustomerID = 78811 and IsSigned = 1 and SignType = '1' and BankCardNumber = '6228000088118811'"));

            Param("30350066", 5, "PRJ1"); Param("30350066", 7, "http://127.0.0.1/icbc/v1"); Param("30350066", 10, "APP1");
            Param("30350066", 6, "icbc-key"); Param("30350066", 9, "http://127.0.0.1/icbc/v2");
            var icbcApply = new AuthApplyEntity { HouseID = "78812", SignType = "3", CardNo = "6222000088128812", MobileNo = "13900008812", AccName = "Qian", CertificateNo = "110101199001018812", InvaidDate = "2030-12-31" };
            applied = bank.AuthApply(JsonConvert.SerializeObject(icbcApply));
            Assert.Equal("0000", applied.ReturnCode);
            confirmed = bank.AuthConfirm(JsonConvert.SerializeObject(new AuthConfirmEntity { OrderNo = applied.OrderNo, VerifyCode = "123456" }));
            Assert.Equal("0000", confirmed.ReturnCode);
            Assert.Equal(confirmed.AgentSignNo, Text("select Agrmno from Wygl_Tenement_CustomerBankInfo where HouseID = 78812 and CustomerID = 78812 and IsSigned = 1 and SignType = '3'"));

            icbcApply.HouseID = "78813";
            applied = bank.AuthApply(JsonConvert.SerializeObject(icbcApply));
            confirmed = bank.AuthConfirm(JsonConvert.SerializeObject(new AuthConfirmEntity { OrderNo = applied.OrderNo, VerifyCode = "" }));
            Assert.Equal("0000", confirmed.ReturnCode);
            Assert.Equal(Text("select Agrmno from Wygl_Tenement_CustomerBankInfo where HouseID = 78812"), confirmed.AgentSignNo);
            Assert.Equal(confirmed.AgentSignNo, Text("select Agrmno from Wygl_Tenement_CustomerBankInfo where HouseID = 78813 and CustomerID = 78813 and IsSigned = 1"));
        }

        // A sign-up the bank refuses (ABC: data incomplete; ICBC: a mobile that is not 11 digits) keeps no
        // record; an order with no sign-up is refused before the bank; a recorded ABC order is resent through the bank.
        [Fact]
        public void SignUpRefusalsAndResend()
        {
            Param("30350066", 5, "PRJ1"); Param("30350066", 7, "http://127.0.0.1/icbc/v1"); Param("30350066", 10, "APP1");
            var bank = new ChargeRemittingBank();
            var apply = new AuthApplyEntity { HouseID = "78801", SignType = "1", CardNo = "6228000011112222", MobileNo = "", AccName = "Zhang", CertificateNo = "110101199001011234", CardType = "0", IsSign = "Y" };
            Assert.Equal("2001", bank.AuthApply(JsonConvert.SerializeObject(apply)).ReturnCode);
            var icbc = new AuthApplyEntity { HouseID = "78801", SignType = "3", CardNo = "6222000033334444", MobileNo = "1390000", AccName = "Li", CertificateNo = "110101199202021234" };
            Assert.Equal("1002", bank.AuthApply(JsonConvert.SerializeObject(icbc)).ReturnCode);
            Assert.Equal(0, Scalar("select count(*) from Wygl_Charge_SignRecord where HouseID = '78801'"));
            Assert.Equal("9999", bank.AuthConfirm(JsonConvert.SerializeObject(new AuthConfirmEntity { OrderNo = "S78800", VerifyCode = "123456" })).ReturnCode);
            Assert.Equal("9999", bank.AuthResend(JsonConvert.SerializeObject(new AuthResendEntity { OrderNo = "S78800" })).ReturnCode);
            var sign = new com.abc.trustpay.client.ebus.QuickAgentSignContractRequest();
            sign.dicRequest["OrderNo"] = "S78801"; sign.dicRequest["CardNo"] = apply.CardNo; sign.dicRequest["MobileNo"] = apply.MobileNo = "13800000000";
            sign.dicRequest["AccName"] = apply.AccName; sign.dicRequest["CertificateNo"] = apply.CertificateNo;
            sign.postJSONRequest();
            DataSource.Execute("insert into Wygl_Charge_SignRecord (OrderNo, HouseID, JsonData, DBID) values ('S78801', '78801', '" + JsonConvert.SerializeObject(apply) + "', '2')");
            AuthResendEntityRet resent = bank.AuthResend(JsonConvert.SerializeObject(new AuthResendEntity { OrderNo = "S78801" }));
            Assert.Equal("0000", resent.ReturnCode);
            Assert.Equal("S78801", resent.OrderNo);
        }

        // A KFT batch (withholding unit 100) is made from the precinct's open order and sent to KFT, which receives it
        // and debits the card; the status query under the batch number writes the answer back, booking the order paid.
        // A batch KFT never received is reported as not found and does not count as received.
        [Fact]
        public void KftBatchIsSentQueriedAndBooked()
        {
            using (var gateway = new KftGateway())
            {
                Param("30350065", 1, gateway.Url); Param("30350065", 2, "CORP1");
                gateway.Ledger.Balances["6214009801"] = 1000m;
                Customer(79800, 79801, "6214009801", "", "", "100", 66m);
                WebHost.SignIn(1, "tester", "tester");
                var bank = new ChargeRemittingBank();
                Assert.Equal(100, bank.BatchAdd("79800", "0", "2026-01-01", "2026-01-31", "2026-02-05", 0).Code);
                Assert.Equal("已收妥", bank.Batchacp2("HouseID=79800"));
                long id = Scalar("select KftID from Wygl_Charge_ChargeRemittingBank where HouseID = 79801");
                Assert.Equal(934m, gateway.Ledger.Balances["6214009801"]);
                Assert.Equal("查询成功", bank.BiztranSquery(Text("select BatNo from Wygl_Charge_KftRemittingBank where ID = " + id)));
                Assert.Equal(3, Scalar("select KStatus from Wygl_Charge_KftRemittingBankDetail where KftID = " + id));
                Assert.Equal(1, Scalar("select IsPaid from Wygl_Charge_CustomerChargeDetail where HouseID = 79801"));
                Assert.Equal(66m, Dec("select sum(ChargePaid) from Wygl_Charge_ChargePayment where HouseID = 79801"));
                Assert.Equal("批次不存在", bank.BiztranSquery("NOBATCH"));
                Assert.Equal(0, bank.BiztranSquery2("NOBATCH"));
            }
        }

        // With the listening socket open, a sign-in message goes to the GZ bank over the client socket; the
        // bank answers on a connection of its own, and the answer is routed by its code to the sign-in reply. Closing the
        // server frees the port.
        [Fact]
        public void GzSignInOverTheSocketLink()
        {
            GzBankSocket gz = GzBank();
            var server = OpenGzLink(gz);
            Assert.True(server.IsServerOpen());
            string runNo = "0000001700000001";
            string msg = "900101" + "1202" + runNo + "20260304" + "ORG001".PadRight(12) + "CH01".PadRight(12) + "".PadRight(20, '0') + "".PadRight(20) + "".PadRight(8);
            AgentPaymentDataReturn ret = new ChargeRemittingBank().LoginSocket(new AgentPaymentData { DBID = "2", Msg = msg, RunNo = runNo });
            Assert.Equal("0000", ret.NWRespCode);
            Assert.Equal(msg.Substring(0, 98) + "CT0I1000", ret.Record[0].Msg);
            server.CloseServer();
            Assert.False(server.IsServerOpen());
        }

        // GZ: with the listening socket open, a sign-up first signs the organisation in (900101, then marked signed
        // in), then goes to the GZ bank as a 400101 message; each answer comes back on the listening socket, and the
        // agreement is recorded and stored on the house's customer.
        [Fact]
        public void GzSignUpIsAnsweredOnTheListeningSocket()
        {
            GzBankSocket gz = GzBank();
            gz.Ledger.Balances["6230007883"] = 10m;
            DataSource.Execute("insert into CRM_HouseInfo (ID, HouseName, SubHouseID, PrecinctID, DBID) values (78831, 'H78831', 78831, 78830, 2)");
            DataSource.Execute("insert into Wygl_Tenement_Sales (CustomerID, HouseID, TenementStatus) values (78831, 78831, '1')");
            DataSource.Execute("insert into Wygl_Charge_NCInterface (HouseID, OrgBankNumber, OrgNumber, IsLogin) values (78830, 'OBN78830', 'ORG78830', 0)");
            var server = OpenGzLink(gz);
            var apply = new AuthApplyEntity { HouseID = "78831", SignType = "4", BankNo = "313581003284", CardNo = "6230007883", MobileNo = "13600078831", AccName = "周八", CertificateNo = "110101199001078831", OrderDate = "2026/03/01", BankID = "9" };
            AuthApplyEntityRet applied = new ChargeRemittingBank().AuthApply(JsonConvert.SerializeObject(apply));
            Assert.Equal("签约成功", applied.ErrorMessage);
            Assert.Equal("015810ORG7883000100313" + "6230007883", applied.OrderNo);
            Assert.Equal(applied.OrderNo, Text("select Agrmno from Wygl_Tenement_CustomerBankInfo where HouseID = 78831 and CustomerID = 78831 and SignType = '4' and BankID = '9'"));
            Assert.Equal(1, Scalar("select count(*) from Wygl_Charge_SignRecord where OrderNo = '" + applied.OrderNo + "'"));
            Assert.Equal(1, Scalar("select IsLogin from Wygl_Charge_NCInterface where HouseID = 78830"));
            server.CloseServer();
        }

        // BatchAdd makes one order of a house's open charges of the period (both months of the item, not the
        // paid one), linked to each charge; run again it makes none. The paged list gives the order and the total, the
        // order list gives it with its outstanding amount; listed by remitting dates, a later copy of an open order is
        // removed. Without a signed-in user nothing is made (-999).
        [Fact]
        public void OrdersAreMadeAndListed()
        {
            Customer(79300, 79301, "6222009301", "1", "", "8", 100m);
            DataSource.Execute("insert into Wygl_Charge_CustomerChargeDetail (HouseID, CustomerID, ChargeItemID, CalcStartDate, CalcEndDate, ActualChargeSum, PaidChargeSum, IsPaid) values (79301, 79301, 79301, '2026-02-01', '2026-02-28', 50, 20, 0)");
            DataSource.Execute("insert into Wygl_Charge_CustomerChargeDetail (HouseID, CustomerID, ChargeItemID, CalcStartDate, CalcEndDate, ActualChargeSum, PaidChargeSum, IsPaid) values (79301, 79301, 79301, '2026-02-01', '2026-02-28', 70, 70, 1)");
            System.Web.HttpContext.Current = null;
            Assert.Equal(-999, new ChargeRemittingBank().BatchAdd("79300", "0", "2026-01-01", "2026-02-28", "2026-03-05", 0).Code);
            WebHost.SignIn(1, "tester", "tester");
            var bank = new ChargeRemittingBank();
            Assert.Equal(100, bank.BatchAdd("79300", "0", "2026-01-01", "2026-02-28", "2026-03-05", 0).Code);
            Assert.Equal(100, bank.BatchAdd("79300", "0", "2026-01-01", "2026-02-28", "2026-03-05", 0).Code);
            Assert.Equal(1, Scalar("select count(*) from Wygl_Charge_ChargeRemittingBank where HouseID = 79301"));
            long id = Scalar("select ID from Wygl_Charge_ChargeRemittingBank where HouseID = 79301");
            Assert.Equal(130m, Dec("select ShouldPaidBalance from Wygl_Charge_ChargeRemittingBank where ID = " + id));
            Assert.Equal("6222009301", Text("select BankCardID from Wygl_Charge_ChargeRemittingBank where ID = " + id));
            Assert.Equal(2, Scalar("select count(*) from Wygl_Charge_ChargeRemittingBankDetail where RemittingID = " + id));
            int total;
            DataTable page = bank.BindDataNew("HouseID=79300", 20, 1, 0, out total);
            Assert.Equal(1, total);
            Assert.Equal("H79301", page.Rows[0]["HouseName"]);
            Assert.Equal("未缴", page.Rows[0]["IsPaidName"]);
            DataTable list = bank.BindData("HouseName=H79301");
            Assert.Single(list.Rows);
            Assert.Equal(130m, PublicFuction.CNullToDec(list.Rows[0]["ActualChargeSum"]));
            Assert.Equal("2026-01-01至2026-02-28", list.Rows[0]["CalcDate"]);
            DataSource.Execute("insert into Wygl_Charge_ChargeRemittingBank (HouseID, CustomerID, ChargeItemID, CalcStartDate, CalcEndDate, RemittingBankDate, ShouldPaidBalance, BankCardID) "
                + "select HouseID, CustomerID, ChargeItemID, CalcStartDate, CalcEndDate, RemittingBankDate, ShouldPaidBalance, BankCardID from Wygl_Charge_ChargeRemittingBank where ID = " + id);
            bank.BindDataNew("HouseID=79300&RemittingBankBeginDate=2026-03-05&RemittingBankEndDate=2026-03-05", 20, 1, 0, out total);
            Assert.Equal(1, total);
            Assert.Equal(id, Scalar("select ID from Wygl_Charge_ChargeRemittingBank where HouseID = 79301"));
        }

        // A CCB agreement's order goes into a batch (flag 2); with the gateway set, each line goes to CCB's collection
        // gateway, which debits the card, and the batch's lines take the answer. Without the setting nothing is sent.
        [Fact]
        public void CcbBatchIsSentToTheGateway()
        {
            using (var ccb = new CcbCollectionGateway())
            {
                ccb.Ledger.Balances["6217009501"] = 100m;
                Customer(79500, 79501, "6217009501", "2", "CCB79501", "9", 88m);
                long kft = Batch(79500, 79501, 2);
                var bank = new ChargeRemittingBank();
                DataSource.Execute("delete from System_ParamValue where ParamTypeID = '30350068' and ParamValueID = '5'");
                Assert.Equal("建行托收接口地址未配置，参数【30350068】", bank.TrustPaySend2(kft));
                Param("30350068", 5, ccb.Url + "ccb/collect");
                Assert.Equal("发送成功", bank.TrustPaySend2(kft));
                Assert.Equal(1, WaitFor("select KStatus from Wygl_Charge_KftRemittingBankDetail where KftID = " + kft, 1));
                Assert.Equal("扣款成功", Text("select Remark from Wygl_Charge_KftRemittingBankDetail where KftID = " + kft));
                Assert.Equal(12m, ccb.Ledger.Balances["6217009501"]);
            }
        }

        // CCB's P1 channel: the shared 3DES key, the channel's key pair (its private key as param 30350068/4) and the bank's
        // (its public key as param 30350068/6), in the Java encodings that the code reads.
        static CcbP1Gateway Ccb()
        {
            var ours = new RSACryptoServiceProvider(1024);
            var bankKey = new RSACryptoServiceProvider(1024);
            var ccb = new CcbP1Gateway(int.Parse(ConfigurationManager.AppSettings["PushStubPort"]))
            {
                ChannelKey = Convert.ToBase64String(TripleDES.Create().Key), ChannelPublicKey = ours.ExportParameters(false), BankKey = bankKey
            };
            string[] settings = { "127.0.0.1", "CHNL01", ccb.ChannelKey,
                Convert.ToBase64String(PrivateKeyInfoFactory.CreatePrivateKeyInfo(DotNetUtilities.GetRsaKeyPair(ours).Private).GetEncoded()), ccb.Url,
                Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(DotNetUtilities.GetRsaPublicKey(bankKey)).GetEncoded()),
                "0", "PRJ01", "T001", "物业费" };
            for (int i = 0; i < settings.Length; i++) Param("30350068", i + 1, settings[i]);
            return ccb;
        }

        // A CCB sign-up signs the channel in and applies for the agreement (the bank texts a code), and is recorded;
        // confirming it with the code stores the agreement (numbered as the order) on the house's customer; the agreement
        // query then finds it signed (03).
        [Fact]
        public void CcbSignUpIsConfirmedAndQueried()
        {
            CcbP1Gateway ccb = Ccb();
            DataSource.Execute("insert into CRM_HouseInfo (ID, HouseName, SubHouseID, DBID) values (78821, 'H78821', 78821, 2)");
            DataSource.Execute("insert into Wygl_Tenement_Sales (CustomerID, HouseID, TenementStatus) values (78821, 78821, '1')");
            var apply = new AuthApplyEntity { HouseID = "78821", SignType = "2", CardNo = "6217000078821000", MobileNo = "13700078821", AccName = "Sun", CertificateNo = "110101199001078821", OrderDate = "2026-03-01" };
            var bank = new ChargeRemittingBank();
            AuthApplyEntityRet applied = bank.AuthApply(JsonConvert.SerializeObject(apply));
            Assert.Equal("0000", applied.ReturnCode);
            AuthConfirmEntityRet confirmed = bank.AuthConfirm(JsonConvert.SerializeObject(new AuthConfirmEntity { OrderNo = applied.OrderNo, VerifyCode = ccb.SentCodes["13700078821"] }));
            Assert.Equal("0000", confirmed.ReturnCode);
            Assert.Equal(applied.OrderNo, Text("select Agrmno from Wygl_Tenement_CustomerBankInfo where HouseID = 78821 and CustomerID = 78821 and SignType = '2' and IsSigned = 1"));
            AuthQueryInfoRet info = bank.AuthQueryInfo(JsonConvert.SerializeObject(new AuthQueryInfoEntity { OrderNo = applied.OrderNo, TrdPCt_AccNo = apply.CardNo }));
            Assert.Equal("0000", info.ReturnCode);
            Assert.Equal("03", info.SRP_AR_StCd);
        }

        // Through CCB's P1 interface a batch line is debited (AgentPayment2: voucher state 700; the line takes 3 and
        // the voucher number); the write-back asks CCB for that voucher's debits and books the order paid.
        [Fact]
        public void CcbDirectDebitIsWrittenBack()
        {
            CcbP1Gateway ccb = Ccb();
            ccb.Ledger.Balances["6217079531"] = 200m;
            Customer(79530, 79531, "6217079531", "2", "CCB79531", "9", 66m);
            DataSource.Execute("insert into System_ParamValue (ParamTypeID, ParamValue, ParamValueName) values ('30350002', '78', '建行托收')");
            DataSource.Execute("insert into System_ParamValue (ParamTypeID, ParamText, fatherParamTypeID, PrecinctID) values ('25051530', 'ACC79530', '78', 79530)");
            long kft = Batch(79530, 79531, 2);
            var bank = new ChargeRemittingBank();
            DataRow line = bank.SearchBatchAcpDetail(kft).Tables[1].Rows[0];
            bank.AgentPayment2(kft, line, "B79530", Part2, ccb.Url, "", "", "", 1);
            Assert.Equal(3, Scalar("select KStatus from Wygl_Charge_KftRemittingBankDetail where KftID = " + kft));
            Assert.StartsWith("V", Text("select ContractNo from Wygl_Charge_KftRemittingBankDetail where KftID = " + kft));
            Assert.Equal(134m, ccb.Ledger.Balances["6217079531"]);
            Assert.Equal("回盘完成:成功1,失败0,异常0", bank.TrustPayBack2(kft, 2));
            Assert.Equal(1, Scalar("select IsPaid from Wygl_Charge_CustomerChargeDetail where HouseID = 79531"));
            Assert.Equal(66m, Dec("select sum(ChargePaid) from Wygl_Charge_ChargePayment where HouseID = 79531"));
            // A debit the bank refuses: the line fails with the bank's reason.
            ccb.Ledger.Balances["6217079541"] = 10m;
            Customer(79540, 79541, "6217079541", "2", "CCB79541", "9", 66m);
            DataSource.Execute("insert into System_ParamValue (ParamTypeID, ParamText, fatherParamTypeID, PrecinctID) values ('25051530', 'ACC79540', '78', 79540)");
            long refused = Batch(79540, 79541, 2);
            bank.AgentPayment2(refused, bank.SearchBatchAcpDetail(refused).Tables[1].Rows[0], "B79540", Part2, ccb.Url, "", "", "", 1);
            Assert.Equal(2, Scalar("select KStatus from Wygl_Charge_KftRemittingBankDetail where KftID = " + refused));
            Assert.Contains("余额不足[900]", Text("select Remark from Wygl_Charge_KftRemittingBankDetail where KftID = " + refused));
        }

        // An ICBC agreement's order goes into a batch (flag 3); each line signs in to ICBC's gateway with the system
        // number and key and is debited there; the lines take the answer. Without the system number nothing is sent.
        [Fact]
        public void IcbcBatchIsSentToTheGateway()
        {
            using (var icbc = new IcbcCollectionGateway())
            {
                icbc.SystemKeys["SYS96"] = "k96";
                icbc.Ledger.Balances["6222009601"] = 300m;
                Customer(79600, 79601, "6222009601", "3", "ICBC79601", "10", 75.25m);
                long kft = Batch(79600, 79601, 3);
                var bank = new ChargeRemittingBank();
                Param("30350066", 1, icbc.Url);
                Assert.Equal("工行托收系统号未配置，参数【30350066】", bank.TrustPaySend3(kft));
                Param("30350066", 2, "SYS96"); Param("30350066", 3, "k96");
                Assert.Equal("发送成功", bank.TrustPaySend3(kft));
                Assert.Equal(1, WaitFor("select KStatus from Wygl_Charge_KftRemittingBankDetail where KftID = " + kft, 1));
                Assert.Equal("扣款成功", Text("select Remark from Wygl_Charge_KftRemittingBankDetail where KftID = " + kft));
                Assert.Equal(224.75m, icbc.Ledger.Balances["6222009601"]);
            }
        }

        // Two GZ agreements' orders go into one batch (flag 4); TrustPaySend4 posts the batch, by its number and
        // database, to the GZ bank's withholding service, which debits each line's card once under the line's record number;
        // the lines and the batch take 5 (sent).
        [Fact]
        public void GzBatchIsSentToTheWithholdingService()
        {
            var gz = new GzBankHttp(int.Parse(ConfigurationManager.AppSettings["PushStubPort"]));
            gz.Databases["2"] = PublicFuction.Decrypt(Part2);
            gz.Ledger.Balances["6229009901"] = 100m;
            gz.Ledger.Balances["6229009902"] = 50m;
            Customer(79900, 79901, "6229009901", "4", "GZ79901", "11", 45.60m);
            Customer(79900, 79902, "6229009902", "4", "GZ79902", "11", 20m);
            long kft = Batch(79900, 79901, 4);
            DataTable lines = new DataTable();
            DataSource.Query("select ID from Wygl_Charge_KftRemittingBankDetail where KftID = " + kft, null, lines);
            Param("30350067", 3, gz.WithholdUrl); Param("30350067", 5, "gzkey");
            Assert.Equal("发送成功", new ChargeRemittingBank().TrustPaySend4(kft));
            Assert.Equal(5, WaitFor("select KStatus from Wygl_Charge_KftRemittingBank where ID = " + kft, 5));
            Assert.Equal(5, WaitFor("select min(KStatus) from Wygl_Charge_KftRemittingBankDetail where KftID = " + kft, 5));
            Assert.Equal(54.40m, gz.Ledger.Balances["6229009901"]);
            Assert.Equal(30m, gz.Ledger.Balances["6229009902"]);
            Assert.Equal(lines.Rows.Cast<DataRow>().Select(l => ("102" + l["ID"]).PadLeft(16, '0')).OrderBy(n => n), gz.Debits.Select(d => d.Key).OrderBy(n => n));
        }

        // AgentPayment4 builds a line's fixed-width 100301 message (record number, the precinct's bank numbers and
        // account, the card, the amount in fen) and queues it (GyCPLog) for the socket link; AgentPaymentInterface hands
        // it, encrypted, to the payment relay.
        [Fact]
        public void GzPaymentMessageIsQueuedAndRelayed()
        {
            var gz = new GzBankHttp(int.Parse(ConfigurationManager.AppSettings["PushStubPort"]));
            gz.Key = "0123456789abcdef";
            Customer(79910, 79911, "6229009911", "4", "GZ79911", "11", 12.34m);
            DataSource.Execute("update Wygl_Tenement_CustomerBankInfo set CustomerCode = 'CC79911', BankNumber = 'BN79911' where HouseID = 79911");
            DataSource.Execute("insert into Wygl_Charge_NCInterface (HouseID, OrgBankNumber, OrgNumber, IsLogin) values (79910, 'OBN79910', 'ORG79910', 1)");
            DataSource.Execute("insert into System_ParamValue (ParamTypeID, ParamValue, ParamValueName) values ('30350002', '77', '银行托收(广银)')");
            DataSource.Execute("insert into System_ParamValue (ParamTypeID, ParamText, fatherParamTypeID, PrecinctID) values ('25051530', 'ACC79910', '77', 79910)");
            long kft = Batch(79910, 79911, 4);
            var bank = new ChargeRemittingBank();
            DataRow line = bank.SearchBatchAcpDetail(kft).Tables[1].Rows[0];
            bank.AgentPayment4(kft, line, "B79910", Part2, "", "", "gzkey", 1, "2");
            string msg = Text("select EncodeMsg from GyCPLog where KftDetailID = " + line["ID"]);
            Assert.StartsWith("1003011202" + ("102" + line["ID"]).PadLeft(16, '0') + DateTime.Now.ToString("yyyyMMdd") + "00000000" + "CC79911".PadRight(18)
                + "ORG79910".PadRight(12) + "".PadRight(12) + "OBN79910".PadRight(12) + "ACC79910".PadRight(35), msg);
            Assert.Contains("6229009911".PadRight(35) + "Owner79911", msg);
            Assert.Contains("CNY" + "1234".PadLeft(15, '0'), msg);
            Param("30350067", 7, gz.RelayUrl); Param("30350067", 11, gz.Key);
            bank.AgentPaymentInterface(msg, "2", "RUN79911", "1", line);
            JObject paid = gz.Payments.Single();
            Assert.Equal(msg, (string)paid["Msg"]);
            Assert.Equal("RUN79911", (string)paid["RunNo"]);
            Assert.Equal(line["ID"].ToString(), (string)paid["ID"]);
        }

        // The precinct's stored txt layout is found through the house's ancestor path, and the bank file is written
        // under its names: a detail line per card of the open orders of the remitting dates, then the total file.
        [Fact]
        public void ExportWritesTheStoredLayoutsFiles()
        {
            Customer(79200, 79201, "6222009201", "1", "", "8", 300m);
            Customer(79200, 79202, "6222009202", "1", "", "8", 20.5m);
            DataSource.Execute("update CRM_HouseInfo set AncestorID = '|1|79200|' where ID = 79200");
            WebHost.SignIn(1, "tester", "tester");
            new ChargeRemittingBankFileSet().FileSetAdd("79200", "6", "b79200.dat", "{银行卡号}|{开户姓名}|{应收金额}", "b79200.tot", "{汇总记录}|{汇总金额}", "txt", "A|", "B|", "C|", "19|", "0|");
            var item = new ChargeRemittingBankFileSetItem(79200, 6);
            Assert.Equal("b79200.dat", item.DetailFileName);
            var bank = new ChargeRemittingBank();
            Assert.Equal(100, bank.BatchAdd("79200", "0", "2026-01-01", "2026-01-31", "2026-02-05", 0).Code);
            bank.Export(79200, 6, "2026-02-05", "2026-02-05", "RemittingBankBeginDate=2026-02-05&RemittingBankEndDate=2026-02-05&HouseName=H7920");
            string[] lines = System.IO.File.ReadAllLines(item.GetRemittingFile((int)ChargeRemittingBankFileSetItem.RemittingFileStyle.Detail, 6, 79200, "2026-02-05~2026-02-05"));
            Assert.Equal(new[] { "6222009201|Owner79201|300", "6222009202|Owner79202|20.5" }, lines.Select(l => l.Split('|')).OrderBy(f => f[0])
                .Select(f => f[0] + "|" + f[1] + "|" + decimal.Parse(f[2], CultureInfo.InvariantCulture).ToString("0.##", CultureInfo.InvariantCulture)).ToArray());
            string[] total = System.IO.File.ReadAllText(item.GetRemittingFile((int)ChargeRemittingBankFileSetItem.RemittingFileStyle.Total, 6, 79200, "2026-02-05~2026-02-05")).Trim().Split('|');
            Assert.Equal("2", total[0]);
            Assert.Equal(320.5m, decimal.Parse(total[1], CultureInfo.InvariantCulture));
        }

        // The card, house and item-file groupings of the open orders sum each card's outstanding amount; the item-file
        // grouping (unit 999 or 8) locks the orders it lists; the house filter keeps a house's orders only for an operator
        // linked to the house or one of its ancestors.
        [Fact]
        public void OrderGroupings()
        {
            Customer(79100, 79101, "6222009101", "1", "", "8", 40m);
            DataSource.Execute("insert into Wygl_Charge_CustomerChargeDetail (HouseID, CustomerID, ChargeItemID, CalcStartDate, CalcEndDate, ActualChargeSum, PaidChargeSum, IsPaid) values (79101, 79101, 79101, '2026-01-01', '2026-01-31', 15, 0, 0)");
            DataSource.Execute("insert into Wygl_Charge_ChargeItem (ID, ChargeItemName) values (79102, '水费')");
            DataSource.Execute("insert into Wygl_Charge_CustomerChargeDetail (HouseID, CustomerID, ChargeItemID, CalcStartDate, CalcEndDate, ActualChargeSum, PaidChargeSum, IsPaid) values (79101, 79101, 79102, '2026-01-01', '2026-01-31', 7.5, 0, 0)");
            WebHost.SignIn(1, "tester", "tester");
            var bank = new ChargeRemittingBank();
            Assert.Equal(100, bank.BatchAdd("79100", "0", "2026-01-01", "2026-01-31", "2026-02-05", 0).Code);
            Assert.Equal(2, Scalar("select count(*) from Wygl_Charge_ChargeRemittingBank where HouseID = 79101"));
            DataTable byCard = bank.BindDataGroupByBankCardID("BankCardID=6222009101");
            Assert.Single(byCard.Rows);
            Assert.Equal(62.5m, PublicFuction.CNullToDec(byCard.Rows[0]["ShouldPaidBalance"]));
            DataTable byHouse = bank.BindDataGroupByHouse("BankCardID=6222009101");
            Assert.Equal("H79101", byHouse.Rows[0]["HouseName"]);
            Assert.Equal(62.5m, PublicFuction.CNullToDec(byHouse.Rows[0]["ShouldPaidBalance"]));
            DataTable byItem = bank.BindDataGroupByChargeItem("BankCardID=6222009101");
            Assert.Equal(62.5m, PublicFuction.CNullToDec(byItem.Rows[0]["ShouldPaidBalance"]));
            Assert.Equal(2, Scalar("select count(*) from Wygl_Charge_ChargeRemittingBank where IsLock = 1 and HouseID = 79101"));
            Assert.Empty(bank.BindData("HouseID=79100").Rows);
            DataSource.Execute("insert into CRM_OperatorHouse (OperatorCode, HouseID) values ('1', 79100)");
            Assert.Equal(2, bank.BindData("HouseID=79100").Rows.Count);
        }

        // Flag 5 (光大) groups the signed orders in the program itself: one batch with a line per card, house and item
        // (its own contract number, the card, the amount, the remitting date), each order tied to its line, and the totals.
        [Fact]
        public void GdBatchIsGroupedByTheProgram()
        {
            Customer(79950, 79951, "6226009951", "5", "GD79951", "12", 33m);
            Customer(79950, 79952, "6226009952", "5", "GD79952", "12", 44m);
            long kft = Batch(79950, 79951, 5);
            Assert.Equal(kft, Scalar("select KftID from Wygl_Charge_ChargeRemittingBank where HouseID = 79952"));
            Assert.Equal(77m, Dec("select totalmoney from Wygl_Charge_KftRemittingBank where ID = " + kft));
            Assert.Equal(2, Scalar("select totalNum from Wygl_Charge_KftRemittingBank where ID = " + kft));
            Assert.Equal(5, Scalar("select BankType from Wygl_Charge_KftRemittingBank where ID = " + kft));
            long line = Scalar("select ID from Wygl_Charge_KftRemittingBankDetail where HouseID = 79952 and KftID = " + kft);
            Assert.Equal(line, Scalar("select KftDetailID from Wygl_Charge_ChargeRemittingBank where HouseID = 79952"));
            Assert.Equal(44m, Dec("select PayMoney from Wygl_Charge_KftRemittingBankDetail where ID = " + line));
            Assert.Equal("6226009952|GD79952|2026-02-05|79952", Text("select CustaccNo + '|' + CustBankno + '|' + RemittingBankDate + '|' + cast(ChargeItemID as varchar(20)) from Wygl_Charge_KftRemittingBankDetail where ID = " + line));
            Assert.Equal(2, Scalar("select count(distinct ContractNo) from Wygl_Charge_KftRemittingBankDetail where ContractNo <> '' and KftID = " + kft));
        }

        // A 光大 batch (flag 5) is written to its pipe-delimited collection file (the main database's customer, house
        // and precinct of each line), dropped on 光大's SFTP server and started at its order centre; the lines and the
        // batch take 5 (sent), and no write-back is made until the bank has withheld. Once it has, the write-back fetches
        // the result file from the drop and books the order paid.
        [Fact]
        public void GdBatchIsDroppedStartedAndWrittenBack()
        {
            using (var sftp = new GdSftpServer("gd", "gdpw"))
            {
                var center = new GdOrderCenter(int.Parse(ConfigurationManager.AppSettings["PushStubPort"]), sftp, "/drop", PublicFuction.Decrypt(Part2));
                Customer(79960, 79961, "6226009961", "5", "GD79961", "12", 58m);
                DataSource.Execute("update CRM_HouseInfo set SubHouseID = ID where ID in (79960, 79961)");
                DataSource.Execute("update Wygl_Tenement_CustomerInfo set SubCustomerInfoID = ID, DBID = 2 where ID = 79961");
                long kft = Batch(79960, 79961, 5);
                string local = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gd79960");
                string[] settings = { "127.0.0.1", "gd", "gdpw", sftp.Port.ToString(), "/drop", "GDM01", center.BaseUrl, local };
                for (int i = 0; i < settings.Length; i++) Param("3035006784", i + 1, settings[i]);
                Assert.Equal("发送成功", new ChargeRemittingBank().TrustPaySend5(kft));
                Assert.Equal(5, WaitFor("select KStatus from Wygl_Charge_KftRemittingBank where ID = " + kft, 5));
                Assert.Equal(5, Scalar("select KStatus from Wygl_Charge_KftRemittingBankDetail where KftID = " + kft));
                string batNo = Text("select BatNo from Wygl_Charge_KftRemittingBank where ID = " + kft);
                string[] line = center.Batches[batNo].Single();
                Assert.Equal(new[] { "GDM01", "物业费", Text("select ContractNo from Wygl_Charge_KftRemittingBankDetail where KftID = " + kft), batNo },
                    line.Take(4).ToArray());
                Assert.Equal(58m, decimal.Parse(line[4], CultureInfo.InvariantCulture));
                Assert.Equal(new[] { "2026-02-05", "79961", "C79961", "79961", "H79961", "79960", "P79960" }, line.Skip(7).Take(7).ToArray());
                var bank = new ChargeRemittingBank();
                Assert.Equal("银行未完成代扣，请稍后待银行代扣完成后，再操作回盘!", bank.TrustPayBack5(kft, 5));
                center.Ledger.Balances[line[2]] = 100m;
                center.Withhold(batNo);
                Assert.Equal("回盘完成:成功1,失败0,异常0", bank.TrustPayBack5(kft, 5));
                Assert.Equal(1, Scalar("select IsPaid from Wygl_Charge_CustomerChargeDetail where HouseID = 79961"));
                Assert.Equal(58m, Dec("select sum(ChargePaid) from Wygl_Charge_ChargePayment where HouseID = 79961"));
            }
        }

        // KFT batches made without sending (Batchacp): one is sent later with its stored lines (BiztranSend) and KFT
        // takes it and debits the card; the other is cancelled, marked -1, its orders released to be collected again.
        [Fact]
        public void KftBatchIsSentLaterOrCancelled()
        {
            using (var gateway = new KftGateway())
            {
                Param("30350065", 1, gateway.Url); Param("30350065", 2, "CORP1");
                gateway.Ledger.Balances["6214079821"] = 100m;
                Customer(79820, 79821, "6214079821", "", "", "100", 21m);
                Customer(79830, 79831, "6214079831", "", "", "100", 9m);
                WebHost.SignIn(1, "tester", "tester");
                var bank = new ChargeRemittingBank();
                long[] ids = new long[2];
                for (int i = 0; i < 2; i++)
                {
                    string precinct = i == 0 ? "79820" : "79830";
                    Assert.Equal(100, bank.BatchAdd(precinct, "0", "2026-01-01", "2026-01-31", "2026-02-05", 0).Code);
                    Assert.Equal("托收单产生成功，请到快付通回盘页面确认后发送托收单", bank.Batchacp("HouseID=" + precinct));
                    ids[i] = Scalar("select KftID from Wygl_Charge_ChargeRemittingBank where HouseID = " + (i == 0 ? 79821 : 79831));
                    Assert.Equal(1, Scalar("select count(*) from Wygl_Charge_KftRemittingBankDetail where KftID = " + ids[i]));
                }
                Assert.Equal("已收妥", bank.BiztranSend(ids[0]));
                Assert.Equal(79m, gateway.Ledger.Balances["6214079821"]);
                Assert.Equal("", bank.BiztranDelete(ids[1]));
                Assert.Equal(-1, Scalar("select KStatus from Wygl_Charge_KftRemittingBank where ID = " + ids[1]));
                Assert.Equal(0, Scalar("select KftID from Wygl_Charge_ChargeRemittingBank where HouseID = 79831"));
            }
        }

        // A GZ line's 100301 message is queued (AgentPayment4) and sent over the socket link (AgentPaymentSocket)
        // to the GZ bank, which debits the card; the day's statement on the bank's FTP server lists the line's record, so
        // the write-back (TrustPayBack4) downloads and deciphers it and marks the line as being written back (4).
        [Fact]
        public void GzStatementMarksTheDebitedLine()
        {
            string org = "G" + DateTime.Now.ToString("HHmmssfff");
            GzBankSocket gz = GzBank();
            using (var ftp = new GzBankFtp(gz, "gzuser", "gzpw", "gzkey"))
            {
                gz.Ledger.Balances["6229079921"] = 100m;
                Customer(79920, 79921, "6229079921", "4", "GZ79921", "11", 12.34m);
                DataSource.Execute("update Wygl_Tenement_CustomerBankInfo set CustomerCode = 'CC79921' where HouseID = 79921");
                DataSource.Execute("insert into Wygl_Charge_NCInterface (HouseID, OrgBankNumber, OrgNumber, IsLogin) values (79920, 'OBN79920', '" + org + "', 1)");
                long kft = Batch(79920, 79921, 4);
                Param("30350067", 8, ftp.Url); Param("30350067", 9, "gzuser"); Param("30350067", 10, "gzpw");
                var server = OpenGzLink(gz);
                var bank = new ChargeRemittingBank();
                DataRow line = bank.SearchBatchAcpDetail(kft).Tables[1].Rows[0];
                bank.AgentPayment4(kft, line, "B79920", Part2, "", "", "gzkey", 1, "2");
                string msg = Text("select EncodeMsg from GyCPLog where KftDetailID = " + line["ID"]);
                bank.AgentPaymentSocket(new AgentPaymentData { DBID = "2", Msg = msg, RunNo = "0000001779210001", ID = line["ID"].ToString(), RemittingID = "0" });
                for (int i = 0; i < 50 && gz.Debits.Count == 0; i++) Thread.Sleep(100);
                Assert.Equal(87.66m, gz.Ledger.Balances["6229079921"]);
                Assert.Equal(1, Scalar("select IsPush from Wygl_Charge_KftRemittingBankDetail where ID = " + line["ID"]));
                Assert.Equal("回盘完成:正在回盘1,失败0,异常0", bank.TrustPayBack4(kft, 4));
                Assert.Equal(4, Scalar("select KStatus from Wygl_Charge_KftRemittingBankDetail where ID = " + line["ID"]));
                server.CloseServer();
            }
        }

        // A layout is stored for a precinct and bank, changed in place, and deleted.
        [Fact]
        public void FileSetIsAddedEditedAndDeleted()
        {
            WebHost.SignIn(1, "tester", "tester");
            var set = new ChargeRemittingBankFileSet();
            Assert.Equal(100, set.FileSetAdd("79701", "4", "d.dat", "{银行卡号}|{应收金额}", "d.tot", "{汇总记录}|{汇总金额}", "txt", "A|", "B|", "C|", "19|", "0|").Code);
            long id = Scalar("select max(ID) from Wygl_Charge_ChargeRemittingBankFileSet where PrecinctID = 79701");
            Assert.Equal(100, set.FileSetEdit(id.ToString(), "79701", "4", "e.dat", "{银行卡号}", "e.tot", "{汇总金额}", "txt", "A|", "B|", "C|", "19|", "0|").Code);
            DataTable dt = set.GetFileSetInfo(id.ToString());
            Assert.Equal("e.dat", dt.Rows[0]["DetailFileName"]);
            Assert.Equal("{汇总金额}", dt.Rows[0]["TotalFileStyle"]);
            Assert.True(set.FileSetDel(id.ToString()) > 0);
            Assert.Equal(0, Scalar("select count(*) from Wygl_Charge_ChargeRemittingBankFileSet where PrecinctID = 79701"));
        }
    }
}
