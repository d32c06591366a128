/*
 * Drives the finance push classes (NcFileUpload, PushBill, PushBillELROTIX, ExportUFIDAForWygl)
 * against HTTP endpoints registered on one local host and against the test database, then asserts
 * both what those endpoints recorded and what was written back into the interface tables. The
 * static constructor registers the routes and stores their URLs and credentials in
 * System_ParamValue, so every test reads the same shared settings, and tests that change one put
 * it back in a finally block. Rows are keyed by fresh 16-character batch strings or by new
 * projects, so one run's rows never get mixed up with another's. Most tests insert rows, call one
 * push or voucher method, then query the tables and the recorded bookings.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using BelleRia;
using BelleRia.Base;
using Newtonsoft.Json.Linq;
using StubListener;
using WyglClass.Charge;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>Finance push: NC image attachments, Excel vouchers, NC "CW" JSON interface, EAS, settlement system.</summary>
    // In the collection of BankTests and TenementTests: the scheduled-push test sets the partition list (90100585) too.
    [Collection("Partitions")]
    public class PushTests
    {
        /// <summary>
        /// Base address handed back by StubHttpHost.Start; the endpoint parameters stored below are
        /// this address plus a route path, and some tests point a parameter at an unregistered path
        /// under it to get a failure.
        /// </summary>
        static readonly string Url;

        /// <summary>
        /// Runs once, before the first test uses the class. Url has to be assigned before any Param
        /// call that builds on it. If anything here throws, the type fails to initialise and every
        /// test in the class then fails with TypeInitializationException.
        /// </summary>
        static PushTests()
        {
            TestHost.Start();
            // The port comes from the PushStubPort app setting; int.Parse throws when the setting
            // is missing or not a number, so the whole class fails before any test runs.
            Url = StubHttpHost.Start(int.Parse(ConfigurationManager.AppSettings["PushStubPort"]));
            StubImageCenter.ImageCenter.Register("/image/upload");
            StubNcErp.NcCwInterface.Register("/nc");
            StubNcErp.NcJsonInterface.Register("/nc");
            StubSettlement.SettlementSystem.Register("/settle/token", "/settle/saleOrder", "/settle/receipt");
            StubElralor.ElralorApi.Register("/elralor/token");
            StubElralor.ElralorApi.RegisterBills("/elralor/receivable");
            StubElralor.ElralorApi.RegisterBills("/elralor/receipt");
            StubNCReturnMessage.NcReturnMessageService.Register("/nc/return");
            StubEas.EasVoucherImport.Register("/eas/voucher");
            // The ticket key that StubImageCenter.ImageCenter accepts. It matches the value stored
            // under 3035151040/6 a few lines below; QueryFile_WithAWrongTicketKey_IsRefused
            // changes only the stored value so the two no longer agree.
            StubImageCenter.ImageCenter.TicketKey = "img-key";
            Param("3035151040", "3", Url + "/image/upload");
            Param("3035151040", "4", "WYGL");
            Param("3035151040", "5", "XSC");
            Param("3035151040", "6", "img-key");
            Param("30320002", "1", Url + "/nc");
            Param("30502007", "7", Url + "/nc/return");
            Param("303534100", "1", Url + "/elralor/receivable");
            Param("303534100", "3", Url + "/elralor/receipt");
            Param("30320004", "1", Url + "/eas/voucher");
            Param("3035151070", "1", Url + "/settle/token");
            Param("3035151070", "2", Url + "/settle/saleOrder");
            Param("3035151070", "3", Url + "/settle/receipt");
            // The upload folder under the temp path. The workbook tests expect their files under
            // push-upload/NcFile, so this value and those paths have to stay in step.
            Param("90100511", "1", Path.Combine(Path.GetTempPath(), "push-upload"));
            // Each entry is "id|value" split on the pipe, e.g. "2|easuser" stores easuser under
            // 30320004/2. CancelVoucher_HX_DeletesTheSourceBillInEas blanks the value under id 3
            // and writes easpwd back afterwards.
            foreach (var p in new[] { "2|easuser", "3|easpwd", "4|eas", "5|dc01" })
                Param("30320004", p.Split('|')[0], p.Split('|')[1]);
        }

        /// <summary>
        /// Sets a single parameter by deleting any row with that ParamTypeID/ParamValueID and
        /// inserting the new one, so repeated calls, such as the restores in finally blocks, leave
        /// exactly one row. Both statements use the same ParameterList, and neither result is
        /// asserted, unlike Exec.
        /// </summary>
        static void Param(string type, string id, string value)
        {
            var pl = new ParameterList();
            pl.addParameter("@T", SqlDbType.VarChar, 50, type);
            pl.addParameter("@I", SqlDbType.VarChar, 50, id);
            pl.addParameter("@V", SqlDbType.NVarChar, 4000, value);
            DataSource.Execute("DELETE FROM System_ParamValue WHERE ParamTypeID=@T AND ParamValueID=@I", pl);
            DataSource.Execute("INSERT INTO System_ParamValue (ParamTypeID,ParamValueID,ParamValue) VALUES (@T,@I,@V)", pl);
        }

        static void Exec(string sql, params object[] values)
        {
            var pl = new ParameterList();
            for (int i = 0; i < values.Length; i++) pl.addParameter("@p" + i, values[i]);
            ReturnCode rc = DataSource.Execute(sql, pl);
            Assert.True(rc.Code > 0, rc.Summary);
        }

        static DataTable Query(string sql, params object[] values)
        {
            var pl = new ParameterList();
            for (int i = 0; i < values.Length; i++) pl.addParameter("@p" + i, values[i]);
            var dt = new DataTable();
            ReturnCode rc = DataSource.Query(sql, pl, dt);
            Assert.True(rc.Code > 0, rc.Summary);
            return dt;
        }

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens; the first 16 are used as batch
        /// numbers, barcodes and VoucherBatchGuid values, so each test can pick out its own rows
        /// and bookings in a shared database.
        /// </summary>
        static string Batch() { return Guid.NewGuid().ToString("N").Substring(0, 16); }

        /// <summary>A file on disk registered in System_File and queued in System_NcFile for the batch.</summary>
        static long QueueFile(string batch, string name, string text, string fileType = "1")
        {
            // Prefixing the disk name with the batch keeps two tests that queue the same file name
            // from overwriting each other's content.
            string path = Path.Combine(Path.GetTempPath(), batch + "-" + name);
            File.WriteAllText(path, text);
            // A fresh id from getFileId is registered under upload/<name>. The size passed is
            // text.Length, the character count, which is 0 for the empty attachment queued by the
            // refusal test.
            long fileId = new BelleRia.Ado.SystemFile().getFileId();
            new BelleRia.Ado.SystemFile().add(fileId.ToString(), name, "upload/" + name, text.Length);
            // Links the name, file id, batch, file type and disk path in System_NcFile. The fixed
            // "1" is passed as given, and the helper fails the test unless InsertFile returns
            // true.
            Assert.True(new NcFileUpload().InsertFile(name, fileId, batch, "1", fileType, path));
            return fileId;
        }

        [Fact]
        public void FileUpload_SendsEveryQueuedFileOfTheBatch_AndStoresTheAttrflag()
        {
            string batch = Batch();
            QueueFile(batch, "a.pdf", "first");
            QueueFile(batch, "b.xlsx", "second file");

            // Arguments are batch, barcode, user account, user name and branch code; the account
            // and branch are checked on each booking below, and "NC-" + batch is the barcode used
            // to find this test's bookings.
            string reply = new NcFileUpload().FileUpload(batch, "NC-" + batch, "lisi", "李四", "C01");

            // FileUpload reports success as code "1", whereas QueryFile and FileDelete use "0" for
            // success.
            Assert.Equal("1", (string)JObject.Parse(reply)["code"]);
            var booked = StubImageCenter.ImageCenter.Files.Where(f => f.Barcode == "NC-" + batch).ToList();
            // Names are compared after sorting, so the test does not depend on the order the files
            // were sent in.
            Assert.Equal(new[] { "a.pdf", "b.xlsx" }, booked.Select(f => f.FileName).OrderBy(n => n));
            Assert.All(booked, f => { Assert.Equal("lisi", f.UserAccount); Assert.Equal("C01", f.BranchCode); });
            // Both lists are sorted before comparing, so this proves the Attrflag values stored on
            // the two System_NcFile rows are exactly the ones StubImageCenter.ImageCenter
            // recorded.
            var flags = Query("SELECT Attrflag FROM System_NcFile WHERE BatchNo=@p0", batch).Rows.Cast<DataRow>().Select(r => (string)r[0]).OrderBy(x => x);
            Assert.Equal(booked.Select(f => f.Attrflag).OrderBy(x => x), flags);

            // a second run finds nothing left to send
            Assert.Equal("1", (string)JObject.Parse(new NcFileUpload().FileUpload(batch, "NC-" + batch))["code"]);
            // The second call still answers "1", but the booking count under the barcode stays at
            // 2, so nothing was sent twice.
            Assert.Equal(2, StubImageCenter.ImageCenter.Files.Count(f => f.Barcode == "NC-" + batch));
        }

        [Fact]
        public void FileUpload_StopsAtTheFirstFileTheImageCentreRefuses()
        {
            string batch = Batch();
            // Queued with an empty body, i.e. size 0, and ahead of later.pdf with a different file
            // type, so the test can show that the run stops at the first file.
            QueueFile(batch, "empty.pdf", "", "1");
            QueueFile(batch, "later.pdf", "later", "2");

            JObject r = JObject.Parse(new NcFileUpload().FileUpload(batch, batch));

            // A refusal turns the reply into code "-1" with a message that names the refused
            // attachment.
            Assert.Equal("-1", (string)r["code"]);
            Assert.Equal("附件empty.pdf为空", (string)r["msg"]);
            Assert.DoesNotContain(StubImageCenter.ImageCenter.Files, f => f.Barcode == batch);
            // Both rows still have an empty Attrflag and nothing was booked under the barcode, so
            // later.pdf was never uploaded after the first refusal. Since both values are "", the
            // row order doesn't matter here.
            Assert.Equal(new[] { "", "" }, Query("SELECT Attrflag FROM System_NcFile WHERE BatchNo=@p0", batch).Rows.Cast<DataRow>().Select(x => (string)x[0]));
        }

        [Fact]
        public void QueryFile_AndFileDelete_AnswerFromTheImageCentre()
        {
            string batch = Batch();
            QueueFile(batch, "q.pdf", "query me");
            var nc = new NcFileUpload();
            // The upload has to come first; QueryFile on this batch then succeeds, while an
            // unknown batch gets "-1".
            nc.FileUpload(batch, batch);

            JObject found = JObject.Parse(nc.QueryFile(batch));
            Assert.Equal("0", (string)found["code"]);
            Assert.Equal("1", (string)found["msg"]);
            Assert.Equal("-1", (string)JObject.Parse(nc.QueryFile("no-such-batch"))["code"]);

            // Single makes sure exactly one booking exists for this barcode; its Attrflag is the
            // key FileDelete takes.
            string flag = StubImageCenter.ImageCenter.Files.Single(f => f.Barcode == batch).Attrflag;
            // The first delete answers "0"; deleting the same flag again must fail, with a message
            // that contains the flag.
            Assert.Equal("0", (string)JObject.Parse(nc.FileDelete(flag, 0))["code"]);
            JObject again = JObject.Parse(nc.FileDelete(flag, 0));
            Assert.NotEqual("0", (string)again["code"]);
            Assert.Contains(flag, (string)again["msg"]);
        }

        [Fact]
        public void QueryFile_WithAWrongTicketKey_IsRefused()
        {
            string batch = Batch();
            QueueFile(batch, "t.pdf", "ticket");
            new NcFileUpload().FileUpload(batch, batch);
            // Only the stored key changes; ImageCenter.TicketKey stays "img-key", so the mismatch
            // is what gets the refusal. The upload above ran with the correct key.
            Param("3035151040", "6", "stale-key");
            try
            {
                JObject r = JObject.Parse(new NcFileUpload().QueryFile(batch));
                Assert.Equal("-1", (string)r["code"]);
                // The finally block puts "img-key" back, because the other tests in this class
                // read the same shared parameter.
                Assert.Contains("ticket", (string)r["msg"]);
            }
            finally { Param("3035151040", "6", "img-key"); }
        }

        [Fact]
        public void ToExcelPayment_WritesTheVoucherWorkbook_UploadsIt_AndMarksTheBatch()
        {
            string guid = Batch();
            // The main row starts at NcState 0; the last assertion expects ToExcelPayment to have
            // set it to 1.
            Exec("INSERT INTO Wygl_Charge_CW_Interface_Main (VoucherBatchGuid,NcState) VALUES (@p0,0)", guid);
            long id = Convert.ToInt64(Query("SELECT ID FROM Wygl_Charge_CW_Interface_Main WHERE VoucherBatchGuid=@p0", guid).Rows[0][0]);
            // A payment of 106 made up of 100 untaxed plus 6 tax at rate 6, and a prepayment of 50
            // with no tax; both are tied to the batch through VoucherBatchGuid.
            Exec("INSERT INTO Wygl_Charge_ChargePayment (VoucherBatchGuid,ChargePaid,DisCount,TaxRate,TaxAmount,NotTaxAmount,RealDoDate,BillNo) VALUES (@p0,106,0,6,6,100,@p1,'P1')", guid, DateTime.Today);
            Exec("INSERT INTO Wygl_Charge_PrePaymentDetail (VoucherBatchGuid,OccurBalance,TaxRate,TaxAmount,NotTaxAmount,OperatorDate,BillNo) VALUES (@p0,50,0,0,50,@p1,'P2')", guid, DateTime.Today);

            new PushBill().ToExcelPayment(id.ToString());

            // The folder is the 90100511/1 upload folder plus NcFile, and the file name carries
            // the main row id in parentheses.
            string file = Path.Combine(Path.GetTempPath(), "push-upload", "NcFile", "付款单单据(" + id + ").xlsx");
            Assert.True(File.Exists(file), file);
            using (var book = new ClosedXML.Excel.XLWorkbook(file))
            {
                var sheet = book.Worksheet("付款单单据");
                Assert.Equal("发生额", sheet.Cell("G1").GetString());
                // Takes column G below its header. Each amount goes through decimal.TryParse and
                // is reformatted to two places, so a cell reading "106" or "106.00" both match
                // "106.00"; text that doesn't parse is kept as it is.
                var amounts = sheet.Column(7).CellsUsed().Skip(1).Select(c => c.GetString()).ToList();
                Assert.Contains("106.00", amounts.Select(a => decimal.TryParse(a, out var d) ? d.ToString("0.00") : a));
            }
            // Exactly one upload is filed under the batch guid, which is the barcode the image
            // centre keeps.
            Assert.Single(StubImageCenter.ImageCenter.Files, f => f.Barcode == guid);
            Assert.Equal(1L, Convert.ToInt64(Query("SELECT NcState FROM Wygl_Charge_CW_Interface_Main WHERE ID=@p0", id).Rows[0][0]));
        }

        [Fact]
        public void ToExcelReceivable_TakesTheDiscountsOffTheGrandTotal()
        {
            string guid = Batch();
            Exec("INSERT INTO Wygl_Charge_CW_Interface_Main (VoucherBatchGuid,VoucherDate,NcState) VALUES (@p0,'2026-11-30',0)", guid);
            // Detail total 148.4 is 140 untaxed plus 8.4 tax; the grand total row is expected to
            // show this same figure.
            Exec("INSERT INTO Wygl_Charge_CW_Interface_Detail (VoucherBatchGuid,CustomerName,ChargeItemName,CustomerType,TotalAmount,TaxAmount,NotTaxAmount) VALUES (@p0,'一期','物业费',1,148.4,8.4,140)", guid);
            string id = Query("SELECT ID FROM Wygl_Charge_CW_Interface_Main WHERE VoucherBatchGuid=@p0", guid).Rows[0][0].ToString();
            long detail = Convert.ToInt64(Query("SELECT ID FROM Wygl_Charge_CW_Interface_Detail WHERE VoucherBatchGuid=@p0", guid).Rows[0][0]);
            // Charges are tied to the detail row through VoucherBatchID: 106 (100 + 6) and,
            // further down, 53 (50 + 3). MAX(ID) is read right after the first insert, so the
            // discount attaches to the 106 charge.
            Exec("INSERT INTO Wygl_Charge_CustomerChargeDetail (VoucherBatchID,ChargeSum,TaxAmount,NotTaxAmount,TaxRate) VALUES (@p0,106,6,100,0.06)", detail);
            long charge = Convert.ToInt64(Query("SELECT MAX(ID) FROM Wygl_Charge_CustomerChargeDetail WHERE VoucherBatchID=@p0", detail).Rows[0][0]);
            Exec("INSERT INTO Wygl_Charge_CustomerChargeDetail (VoucherBatchID,ChargeSum,TaxAmount,NotTaxAmount,TaxRate) VALUES (@p0,53,3,50,0.06)", detail);
            Exec("INSERT INTO Wygl_Charge_DiscountDetail (VoucherBatchID,ChargeDetailID,Discount) VALUES (@p0,@p1,10.6)", detail, charge);

            // The ids are passed as a comma-terminated list, here holding a single id.
            new PushBill().ToExcelReceivable(id + ",");

            string file = Path.Combine(Path.GetTempPath(), "push-upload", "NcFile", "应收单单据(" + id + ").xlsx");
            using (var book = new ClosedXML.Excel.XLWorkbook(file))
            {
                // Single picks the one row whose first cell holds the total label; column F must
                // equal the detail's 148.4.
                var total = book.Worksheet("应收单单据").RowsUsed().Single(r => r.Cell(1).GetString() == "合计");
                Assert.Equal(148.4m, decimal.Parse(total.Cell(6).GetString()));
                // the discount line: 10.60 off at 6% is 10.00 before tax (G) and 0.60 tax (H)
                var discount = book.Worksheet("应收单单据").RowsUsed().Single(r => r.Cell(6).GetString().StartsWith("-10.6"));
                Assert.Equal(new[] { -10m, -0.6m }, new[] { decimal.Parse(discount.Cell(7).GetString()), decimal.Parse(discount.Cell(8).GetString()) });
            }
            Assert.Single(StubImageCenter.ImageCenter.Files, f => f.Barcode == guid);
        }

        /// <summary>
        /// Builds a single in-memory row in the shape GetReceiptEntity reads. Every column is a
        /// string apart from ChargePayID, which is long and set to 900 + idPost, e.g. 425142 for
        /// 424242; the amount is "-320.50".
        /// </summary>
        static DataTable SettlementRow(long idPost, string payType)
        {
            var dt = new DataTable();
            foreach (var c in new[] { "VoucherUserID", "VoucherUserName", "PaidDate", "IDPost", "VoucherBatchAmount", "SquareTypeName", "VoucherType", "ChargeItemName", "PayBankNo" })
                dt.Columns.Add(c);
            dt.Columns.Add("ChargePayID", typeof(long));
            dt.Rows.Add("7", "王五", "2026-12-01 10:00:00", idPost.ToString(), "-320.50", payType, "1", "物业费", "", 900L + idPost);
            return dt;
        }

        // A settlement bill made from a project's payments is listed, then pushed as a sale order and its receipt
        // (bearer token); the settlement number is written back
        [Fact]
        public void PushBillELROTIX_PushesTheSaleOrderThenTheReceipt_WithTheBearerToken()
        {
            // Settings 4 to 14 of 3035151070; 9 and 10 name the sale and receipt kinds, and 13 and
            // 14 together prefix the settlement number, so "CO" + "WY#" + id gives the ReceiveID
            // "COWY#<id>" checked below.
            foreach (var p in new[] { "4|client", "5|secret", "6|password", "7|wygl", "8|pwd", "9|SALE01", "10|RCPT01", "13|CO", "14|WY#" })
                Param("3035151070", p.Split('|')[0], p.Split('|')[1]);
            SquareTypes();
            long house = NewProject();
            // Clears the IsDataSyncToCW flag that NewProject sets; the other single-project tests
            // do the same once they are finished with a project.
            DataSource.Execute("UPDATE CRM_HouseInfo SET IsDataSyncToCW=0 WHERE ID=" + house);
            var push = new PushBillELROTIX();
            // With no payments yet, CreateBill answers -1; after two payments of 300 and 20.5 on
            // today's date it answers 100, and the bill's amount is 320.5.
            Assert.Equal(-1, push.CreateBill("7", "1", house.ToString()));
            Paid(house, 300, DateTime.Today.ToString("yyyy-MM-dd"));
            Paid(house, 20.5m, DateTime.Today.ToString("yyyy-MM-dd"));

            Assert.Equal(100, push.CreateBill("7", "1", house.ToString()));
            // The filter is "project#from#to"; the range is wide enough to include today's bill.
            // The test expects exactly one row, since it is the only bill of this new project.
            DataTable list = push.GetBillServiceList(house + "#2026-01-01#2099-12-31", "10", "1", "1").Tables[0];
            long idPost = Convert.ToInt64(list.Rows.Cast<DataRow>().Single()["ID"]);
            Assert.Equal("1", push.PushBill(idPost.ToString()));

            // Bookings are matched by the "#" + idPost suffix of SourceSystemNum. The sale has to
            // come before the receipt, and both carry 320.50.
            var booked = StubSettlement.SettlementSystem.Booked.Where(b => b.SourceSystemNum.EndsWith("#" + idPost)).ToList();
            Assert.Equal(new[] { "sale", "receipt" }, booked.Select(b => b.Kind));
            Assert.All(booked, b => Assert.Equal(320.50m, b.Amount));
            Assert.Equal("COWY#" + idPost, Query("SELECT ReceiveID FROM Wygl_Charge_CW_Interface_Main WHERE ID=@p0", idPost).Rows[0][0]);

            // the next batch, pushed by the same object, goes out as well
            Paid(house, 45, DateTime.Today.ToString("yyyy-MM-dd"));
            Assert.Equal(100, push.CreateBill("7", "1", house.ToString()));
            list = push.GetBillServiceList(house + "#2026-01-01#2099-12-31", "10", "1", "1").Tables[0];
            // The list now holds both bills, so the new one is the id that differs from the first.
            long idPost2 = list.Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r["ID"])).Single(id => id != idPost);
            Assert.Equal("1", push.PushBill(idPost2.ToString()));
            Assert.Equal("COWY#" + idPost2, Query("SELECT ReceiveID FROM Wygl_Charge_CW_Interface_Main WHERE ID=@p0", idPost2).Rows[0][0]);
        }

        [Fact]
        public void PushBillELROTIX_WithoutAToken_SendsNothing()
        {
            // Blanks the value under 3035151070/5 (stored as "secret" by the previous test) for
            // this test only; the finally block writes it back.
            Param("3035151070", "5", "");
            try
            {
                var push = new PushBillELROTIX();
                // InitDictionary runs before the token and entity calls here; with no token,
                // GetToken gives "" and ReceiptImport returns "" without sending anything.
                push.InitDictionary();
                Assert.Equal("", push.GetToken());
                // The receipt entity is built from a one-row SettlementRow with kind "RCPT01", the
                // same value as setting 10 in the previous test.
                Assert.Equal("", push.ReceiptImport(push.GetReceiptEntity(SettlementRow(424242, "转账"), "RCPT01")));
            }
            finally { Param("3035151070", "5", "secret"); }
        }

        [Fact]
        public void CancelVoucher_HX_DeletesTheSourceBillInEas()
        {
            var export = new ExportUFIDAForWygl();
            // The source bill has to be in StubEas.EasSystem.SourceBills before the call; a
            // successful cancel takes it out again.
            StubEas.EasSystem.SourceBills.Add("SRC-1");

            Assert.Equal("删除成功", export.CancelVoucher_HX("SRC-1", "2083"));
            Assert.DoesNotContain("SRC-1", StubEas.EasSystem.SourceBills);
            // Cancelling a second time fails with a message that names the missing SRC-1.
            Assert.Equal("删除失败:单据SRC-1不存在", export.CancelVoucher_HX("SRC-1", "2083"));

            // Blanking the value stored under 30320004/3 makes the call answer with a third
            // message, distinct from both the success and the not-found message. It is restored to
            // easpwd in finally.
            Param("30320004", "3", "");
            try { Assert.Equal("金蝶删除单据接口登录失败", export.CancelVoucher_HX("SRC-1", "2083")); }
            finally { Param("30320004", "3", "easpwd"); }
        }

        /// <summary>
        /// Builds one main row as strings in the shape PostCWToInterface reads, with 100 in one
        /// bill. The voucher type, organisation code and IsDz vary; an empty orgCode is the refusal
        /// case.
        /// </summary>
        static DataTable CwMain(string guid, int voucherType, string orgCode, string isDz = "0")
        {
            var dt = new DataTable();
            foreach (var c in new[] { "VoucherType", "VoucherBatchGuid", "Org_Code", "Dep_Code", "VoucherUserAccount", "VoucherAmount", "BillCount", "VoucherBatchAmount", "ServiceType", "DBID", "ChargeItemBusiness", "IsDz", "Account" })
                dt.Columns.Add(c);
            dt.Rows.Add(voucherType.ToString(), guid, orgCode, "D01", "lisi", "100", "1", "100", "1", "1", "WY", isDz, "lisi");
            return dt;
        }

        /// <summary>
        /// Builds one detail row as strings: 100 in total, split as 94.34 untaxed plus 5.66 tax at
        /// rate 6, and 25 in each quarter column, summing to the same 100.
        /// </summary>
        static DataTable CwDetail(string guid)
        {
            var dt = new DataTable();
            foreach (var c in new[] { "VoucherBatchGuid", "CustomerType", "ChargeItemCode", "BankAccount", "SquareTypeCode", "CustomerCode", "BillNum", "VoucherType", "FirstQuarter", "SecondQuarter", "ThirdQuarter", "FourthQuarter", "TotalAmount", "TaxRate", "TaxAmount", "BeforeYearAmount", "AfterAmount", "Remark", "PayBillNo", "NotTaxAmount", "PaymentDate", "DepositType", "BillPDFUrl", "BillTypeName", "Fpqqlsh", "BillTaxNo", "BillIdentity", "RefBillNum", "RefCustomerCode" })
                dt.Columns.Add(c);
            dt.Rows.Add(guid, "1", "WYF", "", "XJ", "C001", "", "4", "25", "25", "25", "25", "100", "6", "5.66", "0", "0", "", "P1", "94.34", "2026-12-01", "", "", "", "", "", "", "", "");
            return dt;
        }

        [Fact]
        public void PostCWToInterface_BooksTheAdvanceReceiptInNc_AndStoresItsKey()
        {
            string guid = Batch();
            // The database rows have to exist because PostCWToInterface writes the returned key
            // back onto them, and GetCWToInterfaceMain/Detail read them by id.
            Exec("INSERT INTO Wygl_Charge_CW_Interface_Main (VoucherBatchGuid,VoucherType,VoucherAmount,VoucherBatchAmount,BillCount,Org_Code,Dep_Code,ServiceType,VoucherUserAccount,ChargeItemBusiness,IsDz,IsCharge) VALUES (@p0,4,100,100,1,'ORG1','D01',1,'lisi','WY',0,0)", guid);
            Exec("INSERT INTO Wygl_Charge_CW_Interface_Detail (VoucherBatchGuid,CustomerType,ChargeItemCode,CustomerCode,VoucherType,TotalAmount,TaxRate,TaxAmount,NotTaxAmount,FirstQuarter,PayBillNo,PaymentDate) VALUES (@p0,1,'WYF','C001',4,100,6,5.66,94.34,100,'P1','2026-12-01')", guid);
            string id = Query("SELECT ID FROM Wygl_Charge_CW_Interface_Main WHERE VoucherBatchGuid=@p0", guid).Rows[0][0].ToString();
            var export = new ExportUFIDAForWygl();

            // The voucher number "V" + guid is stored on the main row when the post succeeds.
            ResultData r = export.PostCWToInterface(export.GetCWToInterfaceMain(id), export.GetCWToInterfaceDetail(id), "V" + guid, "2026-12-01");

            // ResultData.result "0" is success; the refusal test below expects "1" together with a
            // fail list.
            Assert.Equal("0", r.result);
            var bill = StubNcErp.NcCwInterface.Bills.Single(b => b.BatchNo == guid);
            Assert.Equal("addRecBillInfo", bill.Kind);
            // The detail's TotalAmount of 100 goes out as "100.00" in the first receivdetail line.
            Assert.Equal("100.00", (string)bill.Main["receivdetail"][0]["taxmny"]);
            DataRow main = Query("SELECT ReceiveID,VoucherNo FROM Wygl_Charge_CW_Interface_Main WHERE VoucherBatchGuid=@p0", guid).Rows[0];
            // The key NC returns becomes ReceiveID on both the main and detail rows, and
            // MappGatherbillPk finds the same key again from the guid.
            Assert.Equal(bill.Pk, main["ReceiveID"]);
            Assert.Equal("V" + guid, main["VoucherNo"]);
            Assert.Equal(bill.Pk, Query("SELECT ReceiveID FROM Wygl_Charge_CW_Interface_Detail WHERE VoucherBatchGuid=@p0", guid).Rows[0][0]);
            Assert.Equal(bill.Pk, export.MappGatherbillPk(guid, Url + "/nc/mappGatherbillPk"));

            // Deleted by key with voucher type 4; afterwards the bill is no longer recorded.
            ResultData del = export.DelGatherBill(bill.Pk, 4);
            Assert.Equal("0", del.result);
            Assert.DoesNotContain(StubNcErp.NcCwInterface.Bills, b => b.Pk == bill.Pk);
        }

        // The payments of a cash-desk session become a receivable bill in the NC finance interface (E.4), booked under
        // NC's key; the session then has nothing left to bill, and the tax tail is taken off the untaxed amounts
        [Fact]
        public void PostCWToInterface_OfASession_BooksItsPaymentsInNc()
        {
            long house = NewProject();
            DataSource.Execute("UPDATE CRM_HouseInfo SET IsDataSyncToCW=0 WHERE ID=" + house);
            string session = Batch(), guid = Batch(), voucherNo = "V" + Batch();
            Paid(house, 212, "2026-12-09");
            // MAX(ID) picks the payment just made. Its tax is then set to 12, so the untaxed 212
            // from Paid is 12 too high until UpdateCWTax runs.
            long payment = Convert.ToInt64(Query("SELECT MAX(ID) FROM Wygl_Charge_ChargePayment WHERE PrecinctID=@p0", house).Rows[0][0]);
            Exec("UPDATE Wygl_Charge_ChargePayment SET TaxAmount=12 WHERE ID=@p0", payment);
            // Linking the payment to the session through PaymentHelp is what makes
            // GetVoucherAmount find 212 for it.
            Exec("INSERT INTO Wygl_Charge_PaymentHelp (SessionID,PaymentID) VALUES (@p0,@p1)", session, payment);
            var export = new ExportUFIDAForWygl();
            Assert.Equal(212m, export.GetVoucherAmount(session));

            // The arguments are voucher type 4, session, project, voucher number, amount 212,
            // batch guid, organisation, business type and voucher date.
            ResultData r = export.PostCWToInterface(4, session, house, voucherNo, 212m, guid, "ORG1", "WY", "2026-12-09");

            Assert.Equal("0", r.result);
            var bill = StubNcErp.NcCwInterface.Bills.Single(b => b.BatchNo == guid);
            Assert.Equal("addRecBillInfo", bill.Kind);
            Assert.Equal(bill.Pk, Query("SELECT ReceiveID FROM Wygl_Charge_CW_Interface_Main WHERE VoucherBatchGuid=@p0", guid).Rows[0][0]);
            // Once billed, the session's payments no longer count, so its voucher amount drops to
            // 0.
            Assert.Equal(0m, export.GetVoucherAmount(session));
            export.UpdateCWTax(voucherNo);
            // UpdateCWTax takes the tax tail off the untaxed amount: 212 untaxed minus 12 tax
            // gives 200 on the detail row.
            Assert.Equal(200m, Convert.ToDecimal(Query("SELECT NotTaxAmount FROM Wygl_Charge_CW_Interface_Detail WHERE VoucherBatchGuid=@p0", guid).Rows[0][0]));

            // a session's bill made only (not sent): one bill
            string session2 = Batch(), guid2 = Batch();
            Paid(house, 30, "2026-12-09");
            // Links the project's newest payment, the 30 just made, to the second session.
            Exec("INSERT INTO Wygl_Charge_PaymentHelp (SessionID,PaymentID) SELECT @p0, MAX(ID) FROM Wygl_Charge_ChargePayment WHERE PrecinctID=@p1", session2, house);
            // CreateCWToInterface only makes the bill, here of type 1, and answers 1; the main row
            // keeps the session's 30 as VoucherAmount.
            Assert.Equal(1, export.CreateCWToInterface(1, session2, house, voucherNo, 30m, guid2, "ORG1", "WY"));
            Assert.Equal(30m, Convert.ToDecimal(Query("SELECT VoucherAmount FROM Wygl_Charge_CW_Interface_Main WHERE VoucherBatchGuid=@p0", guid2).Rows[0][0]));
        }

        [Fact]
        public void DeleteVoucherBatchGuid_AndDeleteVoucherNo_ReleaseTheBatchsPayments()
        {
            string g1 = Batch(), g2 = Batch();
            // Only g2 gets a main row, which maps voucher number "V" + g2 to its guid so
            // DeleteVoucherNo can find the batch.
            Exec("INSERT INTO Wygl_Charge_CW_Interface_Main (VoucherBatchGuid,VoucherNo) VALUES (@p0,@p1)", g2, "V" + g2);
            foreach (string g in new[] { g1, g2 })
            {
                Exec("INSERT INTO Wygl_Charge_ChargePayment (VoucherBatchGuid,IsDayClosing) VALUES (@p0,1)", g);
                Exec("INSERT INTO Wygl_Charge_PrePaymentDetail (VoucherBatchGuid,IsDayClosing) VALUES (@p0,1)", g);
                Exec("INSERT INTO Wygl_Charge_ChargeDepositDetail (VoucherBatchGuid,IsDayClosing) VALUES (@p0,1)", g);
            }
            var export = new ExportUFIDAForWygl();

            // g1 is released by guid and g2 by voucher number; both calls are expected to clear
            // the guid from every payment, prepayment and deposit row.
            export.DeleteVoucherBatchGuid(g1);
            export.DeleteVoucherNo("V" + g2);

            foreach (string table in new[] { "Wygl_Charge_ChargePayment", "Wygl_Charge_PrePaymentDetail", "Wygl_Charge_ChargeDepositDetail" })
                foreach (string g in new[] { g1, g2 })
                    Assert.Empty(Query("SELECT ID FROM " + table + " WHERE VoucherBatchGuid=@p0", g).Rows);
        }

        [Fact]
        public void CheckVoucher_HX_UnapproveClearsTheChecker_AndDeleteReleasesThePayments()
        {
            Exec("INSERT INTO Wygl_Charge_VoucherBatch_HX (IsCheck,CheckUserID,CheckUserName,VoucherUserID) VALUES (1,7,'王五',7)");
            long id = Convert.ToInt64(Query("SELECT MAX(ID) FROM Wygl_Charge_VoucherBatch_HX").Rows[0][0]);
            Exec("INSERT INTO Wygl_Charge_VoucherDetail_HX (VoucherID) VALUES (@p0)", id);
            // A row in each of the three payment tables is tied to the voucher by VoucherBatchID.
            foreach (string table in new[] { "Wygl_Charge_ChargePayment", "Wygl_Charge_PrePaymentDetail", "Wygl_Charge_ChargeDepositDetail" })
                Exec("INSERT INTO " + table + " (VoucherBatchID) VALUES (@p0)", id);
            var export = new ExportUFIDAForWygl();

            // Mode 2 un-approves: IsCheck goes to 0, and the checker id, checker name and voucher
            // user are all set to null.
            Assert.True(export.CheckVoucher_HX(id, 2).Code > 0);
            DataRow v = Query("SELECT IsCheck,CheckUserID,CheckUserName,VoucherUserID FROM Wygl_Charge_VoucherBatch_HX WHERE ID=@p0", id).Rows[0];
            Assert.Equal(0L, Convert.ToInt64(v["IsCheck"]));
            Assert.True(v.IsNull("CheckUserID") && v.IsNull("CheckUserName") && v.IsNull("VoucherUserID"));

            // Mode 0 deletes the voucher and its detail lines and detaches the payment rows from
            // the batch id.
            Assert.True(export.CheckVoucher_HX(id, 0).Code > 0);
            Assert.Empty(Query("SELECT ID FROM Wygl_Charge_VoucherBatch_HX WHERE ID=@p0", id).Rows);
            Assert.Empty(Query("SELECT ID FROM Wygl_Charge_VoucherDetail_HX WHERE VoucherID=@p0", id).Rows);
            foreach (string table in new[] { "Wygl_Charge_ChargePayment", "Wygl_Charge_PrePaymentDetail", "Wygl_Charge_ChargeDepositDetail" })
                Assert.Empty(Query("SELECT ID FROM " + table + " WHERE VoucherBatchID=@p0", id).Rows);
        }

        [Fact]
        public void DeleteBill_RemovesTheBatchFromTheInterfaceTables()
        {
            string guid = Batch();
            Exec("INSERT INTO Wygl_Charge_CW_Interface_Main (VoucherBatchGuid) VALUES (@p0)", guid);
            Exec("INSERT INTO Wygl_Charge_CW_Interface_Detail (VoucherBatchGuid) VALUES (@p0)", guid);

            // DeleteBill answers 100 and removes both the main and the detail rows for the guid.
            Assert.Equal(100, new PushBillELROTIX().DeleteBill(guid));

            Assert.Empty(Query("SELECT ID FROM Wygl_Charge_CW_Interface_Main WHERE VoucherBatchGuid=@p0", guid).Rows);
            Assert.Empty(Query("SELECT ID FROM Wygl_Charge_CW_Interface_Detail WHERE VoucherBatchGuid=@p0", guid).Rows);
        }

        [Fact]
        public void PostCWToInterface_ARefusedBill_LeavesTheKeyUnset()
        {
            string guid = Batch();
            // Only the main row is in the database; the tables passed in are built in memory with
            // an empty organisation code.
            Exec("INSERT INTO Wygl_Charge_CW_Interface_Main (VoucherBatchGuid) VALUES (@p0)", guid);

            ResultData r = new ExportUFIDAForWygl().PostCWToInterface(CwMain(guid, 1, ""), CwDetail(guid), "V" + guid, "2026-12-01");

            Assert.Equal("1", r.result);
            // Exactly one failure entry, with the empty-organisation message; ReceiveID then stays
            // DBNull on the database row.
            Assert.Equal("组织编码为空", r.fail.Single().errorinfo);
            Assert.Equal(DBNull.Value, Query("SELECT ReceiveID FROM Wygl_Charge_CW_Interface_Main WHERE VoucherBatchGuid=@p0", guid).Rows[0][0]);
        }

        [Fact]
        public void PostCWToInterface_InvoiceBatches_EachCarryTheirOwnBulkSupplyFlag()
        {
            string g1 = Batch(), g2 = Batch();
            DataTable main = CwMain(g1, 10, "ORG1", "0");
            // The tables have no primary keys, so Merge appends the second batch's row rather than
            // matching it against the first.
            main.Merge(CwMain(g2, 10, "ORG1", "1"));
            DataTable detail = CwDetail(g1);
            detail.Merge(CwDetail(g2));

            // Both batches go out in one call under g1's voucher number.
            ResultData r = new ExportUFIDAForWygl().PostCWToInterface(main, detail, "V" + g1, "2026-12-01");

            Assert.Equal("0", r.result);
            // The batch with IsDz 1 goes out as createSubmitBill, and zyx18 carries each batch's
            // own IsDz value, "0" and "1".
            Assert.Equal("createSubmitBill", StubNcErp.NcCwInterface.Bills.Single(b => b.BatchNo == g2).Kind);
            Assert.Equal("0", (string)StubNcErp.NcCwInterface.Bills.Single(b => b.BatchNo == g1).Main["zyx18"]);
            Assert.Equal("1", (string)StubNcErp.NcCwInterface.Bills.Single(b => b.BatchNo == g2).Main["zyx18"]);
        }

        [Fact]
        public void Export_WritesOneUfidaVoucherPerVoucherNumber_WithItsEntries()
        {
            // The constructor below takes HttpContext.Current.Session, so a signed-in session has
            // to exist first.
            WebHost.SignIn(1, "张三", "zs");
            Exec("DELETE FROM Wygl_Charge_UfinterfaceForPrecinct WHERE PrecinctID IN (0,77)");
            // Precinct 0 holds the defaults. Project 77 overrides receiver (BOOK77 wins over
            // BOOK0) but has no company, so C0 is expected from precinct 0.
            Exec("INSERT INTO Wygl_Charge_UfinterfaceForPrecinct (PrecinctID,AttributeKey,AttributeValue) VALUES (0,'receiver','BOOK0'),(77,'receiver','BOOK77'),(0,'company','C0'),(77,'sender','S77'),(77,'voucher_type','记')");
            var dt = new DataTable();
            foreach (var c in new[] { "VoucherNumber", "UUID", "VoucherDate", "DebitCode", "CreditCode", "Balance", "Remark", "EnterUserCode", "Ass_DepartmentCode", "BankAccountValue", "BankCode", "BeginRealDoDate", "EndRealDoDate", "CalcYear", "CashCode", "CashDepositCode", "CompanyCode", "CustomerID", "DepositCode", "GroupCode", "InOutType", "NC_CustomerCode", "NC_DepartmentCode", "NC_UserCode", "VoucherBatchID", "XJLLCode" })
                dt.Columns.Add(c);
            // Fills every column with "" before setting the few that matter, so no cell is DBNull;
            // UUID is "U" + number and becomes the voucher id.
            Action<string, string, string, string> add = (no, debit, credit, amount) =>
            {
                DataRow r = dt.NewRow();
                foreach (DataColumn c in dt.Columns) r[c] = "";
                r["VoucherNumber"] = no; r["UUID"] = "U" + no; r["VoucherDate"] = "2026-11-30"; r["DebitCode"] = debit; r["CreditCode"] = credit; r["Balance"] = amount; r["Remark"] = "物业费" + no;
                dt.Rows.Add(r);
            };
            // Voucher 1 has a debit 1001 and a credit 6001 of 106.00; voucher 2 has a single debit
            // of 50.00.
            add("1", "1001", "", "106.00");
            add("1", "", "6001", "106.00");
            add("2", "1002", "", "50.00");
            string file = Path.Combine(Path.GetTempPath(), Batch() + ".xml");

            new ExportUFIDAForWygl(System.Web.HttpContext.Current.Session, "77", "0").Export(dt, file);

            var xml = System.Xml.Linq.XDocument.Load(file).Root;
            Assert.Equal("BOOK77", (string)xml.Attribute("receiver"));
            // One voucher element per VoucherNumber, in order, with ids U1 and U2.
            Assert.Equal(new[] { "U1", "U2" }, xml.Elements("voucher").Select(v => (string)v.Attribute("id")));
            var first = xml.Elements("voucher").First();
            Assert.Equal("C0", (string)first.Element("voucher_head").Element("company"));
            Assert.Equal(new[] { "1001", "6001" }, first.Descendants("entry").Select(e => (string)e.Element("account_code")));
            Assert.Equal("106.00", (string)first.Descendants("entry").Last().Element("primary_credit_amount"));
            // Export leaves no FileHandler in the session.
            Assert.Null(System.Web.HttpContext.Current.Session["FileHandler"]);
        }

        // The same voucher rows in the other ledger's layout (ExportBoKe): one Voucher a voucher number, its company from
        // the K3 interface settings of the project
        [Fact]
        public void ExportBoKe_WritesEachVoucherUnderTheProjectsCompany()
        {
            WebHost.SignIn(1, "张三", "zs");
            Exec("DELETE FROM Wygl_Charge_K3Interface WHERE AttributeScope='100' AND AttributeKey='78'");
            // Scope '100' and key '78' (the project id) map the project to CORP78, which each
            // VoucherHead's corpid must carry.
            Exec("INSERT INTO Wygl_Charge_K3Interface (AttributeScope,AttributeKey,AttributeValue) VALUES ('100','78','CORP78')");
            var dt = new DataTable();
            foreach (var c in new[] { "VoucherNumber", "VoucherDate", "Remark", "PrecinctID", "DebitCode", "CreditCode", "Balance", "TotalBalance", "CreditTotalBalance", "NC_DepartmentCode", "NC_UserCode" })
                dt.Columns.Add(c);
            dt.Rows.Add("1", "2026-11-30", "物业费", "78", "1001", "", "106", "106", "106", "", "");
            dt.Rows.Add("1", "2026-11-30", "物业费", "78", "", "6001", "106", "106", "106", "", "");
            dt.Rows.Add("2", "2026-11-30", "停车费", "78", "1002", "", "50", "50", "50", "", "");
            string file = Path.Combine(Path.GetTempPath(), Batch() + ".xml");

            new ExportUFIDAForWygl(System.Web.HttpContext.Current.Session, "78", "0").ExportBoKe(dt, file);

            var vouchers = System.Xml.Linq.XDocument.Load(file).Root.Elements("Voucher").ToList();
            Assert.Equal(2, vouchers.Count);
            Assert.All(vouchers, v => Assert.Equal("CORP78", (string)v.Element("VoucherHead").Attribute("corpid")));
            Assert.Equal(new[] { "1001", "6001" }, vouchers[0].Descendants("VoucherDtl").Select(d => (string)d.Attribute("accountid")));
        }

        [Fact]
        public void GetQueryBrasaVioVoucher_AsksTheUfServicesLoadedByClassName()
        {
            string uuid = Guid.NewGuid().ToString();
            Exec("DELETE FROM Wygl_Charge_UfinterfaceForPrecinct WHERE PrecinctID=991 OR DepartmentID='5'");
            Exec("INSERT INTO Wygl_Charge_UfinterfaceForPrecinct (PrecinctID,DepartmentID,AttributeKey,AttributeValue) VALUES (991,NULL,'company','ORG991'),(0,'5','company','ORG5')");
            // House 991 is its own precinct and sits in department 5, so two companies could
            // apply: ORG991 for the project and ORG5 for the department.
            Exec("INSERT INTO CRM_HouseInfo (ID,PrecinctID,DepartmentID) VALUES (991,991,5)");
            Exec("INSERT INTO Wygl_Charge_VoucherBatch (UUID,PrecinctID) VALUES (@p0,991)", uuid);
            int batch = Convert.ToInt32(Query("SELECT ID FROM Wygl_Charge_VoucherBatch WHERE UUID=@p0", uuid).Rows[0][0]);
            // each query names the company of the project (or department) it asks for
            StubUfMasterData.UfMasterData.Records.Add(new StubUfMasterData.UfRecord { Kind = "voucher", Org = "ORG5", Uuid = uuid, pk = "PKV1", code = "记-12" });
            StubUfMasterData.UfMasterData.Records.Add(new StubUfMasterData.UfRecord { Kind = "dept", Org = "ORG5", pk = "PKD1", code = "D1", name = "客服部" });
            StubUfMasterData.UfMasterData.Records.Add(new StubUfMasterData.UfRecord { Kind = "dept", Org = "ORG6", pk = "PKD6", code = "D6", name = "客服部" });
            var export = new ExportUFIDAForWygl();

            // The voucher record is filed under ORG5, so a hit shows the department's company was
            // asked, not the project's ORG991.
            Assert.Equal("记-12", export.GetQueryBrasaVioVoucher(batch).code);
            // Kind 2 for department 5 returns only the ORG5 record PKD1; PKD6 has the same name
            // but belongs to ORG6.
            Assert.Equal(new[] { "PKD1" }, export.GetQueryBrasaVioVoucher(2, "", "5", "").Select(d => d.pk));
            // Kind 7 for project 991 finds nothing and answers null.
            Assert.Null(export.GetQueryBrasaVioVoucher(7, "991", "", ""));
            // a user's records are asked for under the company of the user's department
            Exec("DELETE FROM System_Users WHERE UserID=991");
            Exec("INSERT INTO System_Users (UserID,Account,UserName,DepartmentID) VALUES (991,'u991','赵六','5')");
            StubUfMasterData.UfMasterData.Records.Add(new StubUfMasterData.UfRecord { Kind = "user", Org = "ORG5", pk = "PKU1", code = "u991", name = "赵六" });
            // User 991 is in department 5, so the query goes under ORG5 and returns PKU1.
            Assert.Equal(new[] { "PKU1" }, export.GetQueryBrasaVioVoucher(8, "", "", "991").Select(d => d.pk));
        }

        [Fact]
        public void GetNCData_ReturnsTheCompanysMappedRecords()
        {
            StubNcErp.NcCwInterface.MasterData.Add(new StubNcErp.NcMasterRecord { Kind = "orgdept", Company = "ORG9", code = "D900", name = "工程部", pk = "PKD900" });
            StubNcErp.NcCwInterface.MasterData.Add(new StubNcErp.NcMasterRecord { Kind = "orgdept", Company = "ORG8", code = "D800", name = "工程部", pk = "PKD800" });

            // Only ORG9 records whose name contains the given fragment are returned; the ORG8
            // record with the same name is left out.
            List<DetailData> hits = ExportUFIDAForWygl.GetNCData(2, "ORG9", "工程");

            Assert.Equal(new[] { "PKD900" }, hits.Select(h => h.pk));
            // A fragment that the ORG9 record's name doesn't contain gives an empty list.
            Assert.Empty(ExportUFIDAForWygl.GetNCData(2, "ORG9", "财务"));
        }

        // A project's finance switches and NC interface settings are saved on it; the NC code of a house is its
        // precinct's department company (nearest department up the tree with one), found from the house's ancestors
        [Fact]
        public void SaveNcInterface_SetsTheProjectsSwitches_AndGetNcCodeFindsTheHousesCompany()
        {
            Exec("DELETE FROM System_Department WHERE DepartmentID IN ('9930','9931')");
            Exec("DELETE FROM Wygl_Charge_UfinterfaceForPrecinct WHERE DepartmentID IN ('9930','9931')");
            // Department 9931 sits under 9930, and only 9930 has a company (ORG-S) on a precinct-0
            // row.
            Exec("INSERT INTO System_Department (ID,DepartmentID,DepartmentName,FatherDepartmentID) VALUES ('9930','9930','南区公司',''),('9931','9931','南一片区','9930')");
            Exec("INSERT INTO Wygl_Charge_UfinterfaceForPrecinct (PrecinctID,DepartmentID,AttributeKey,AttributeValue) VALUES (0,'9930','company','ORG-S')");
            Exec("INSERT INTO CRM_HouseInfo (HouseName,ResKind,DepartmentID) VALUES ('南苑',1,'9931')");
            long precinct = Convert.ToInt64(Query("SELECT MAX(ID) FROM CRM_HouseInfo WHERE HouseName='南苑'").Rows[0][0]);
            // AncestorID lists the house's ancestors as pipe-delimited ids, "|0|<precinct>|",
            // which is how GetNcCode gets from the house to its precinct.
            Exec("INSERT INTO CRM_HouseInfo (HouseName,ResKind,AncestorID) VALUES ('南苑1栋',2,@p0)", "|0|" + precinct + "|");
            long house = Convert.ToInt64(Query("SELECT MAX(ID) FROM CRM_HouseInfo WHERE HouseName='南苑1栋'").Rows[0][0]);

            // The four switches are stored in order as IsDataSyncToCW 1, ServiceType 2,
            // IsInputBill 1 and IsCompanyCode 0.
            Assert.True(ExportUFIDAForWygl.SaveNcInterface(precinct, 1, 2, 1, 0).Code > 0);

            DataRow p = Query("SELECT IsDataSyncToCW,ServiceType,IsInputBill,IsCompanyCode FROM CRM_HouseInfo WHERE ID=@p0", precinct).Rows[0];
            Assert.Equal(new[] { 1L, 2L, 1L, 0L }, p.ItemArray.Select(Convert.ToInt64));
            // House, then precinct, then department 9931 (no company), then 9930 gives ORG-S.
            Assert.Equal("ORG-S", ExportUFIDAForWygl.GetNcCode(house));

            // the NC interface settings form: kept once for the project, read back with it; the discount kinds it offers
            var form = new System.Collections.Hashtable { { "HouseID", precinct }, { "OrgNumber", "ORG-S" }, { "OrgBankNumber", "6222001" }, { "IsPayByPos", 1 }, { "DepositSubMerId", "M01" } };
            // The last argument is the comma list of discount kinds. The second save with "2"
            // replaces "1,2", and GetDisCountInfo then returns only 2.
            Assert.True(ExportUFIDAForWygl.SaveNcInterface(form, "", "", "1,2").Code > 0);
            form["OrgBankNumber"] = "6222002";
            Assert.True(ExportUFIDAForWygl.SaveNcInterface(form, "", "", "2").Code > 0);
            // Single shows that the second save updated the project's row instead of adding
            // another; the bank number is now 6222002.
            DataRow nc = ExportUFIDAForWygl.GetNcInterface(precinct).Rows.Cast<DataRow>().Single();
            Assert.Equal(new object[] { "ORG-S", "6222002", "M01" }, new[] { nc["OrgNumber"], nc["OrgBankNumber"], nc["DepositSubMerId"] });
            Assert.Equal(1L, Convert.ToInt64(ExportUFIDAForWygl.GetNcInterface2(precinct).Rows[0]["IsPayByPos"]));
            Assert.Equal(new[] { 2L }, new ExportUFIDAForWygl().GetDisCountInfo(precinct).Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r["DisCountType"])));
        }

        // A project's NC company is its department's UF setting, else the nearest parent department's, else the
        // project's own; a department's is found the same way
        [Fact]
        public void GetCompanyCode_WalksUpTheDepartmentsBeforeTheProjectsSetting()
        {
            Exec("DELETE FROM Wygl_Charge_UfinterfaceForPrecinct WHERE PrecinctID IN (9901,9902) OR DepartmentID IN ('9900','9910','9920')");
            Exec("DELETE FROM System_Department WHERE DepartmentID IN ('9900','9910','9920')");
            Exec("INSERT INTO System_Department (ID,DepartmentID,DepartmentName,FatherDepartmentID) VALUES ('9900','9900','北区公司',''),('9910','9910','一片区','9900'),('9920','9920','二片区','')");
            // The 9910 row belongs to precinct 9901 and is not a precinct-0 department row; the
            // ORG-N result shows the lookup for 9910 goes past it, up to parent 9900.
            Exec("INSERT INTO Wygl_Charge_UfinterfaceForPrecinct (PrecinctID,DepartmentID,AttributeKey,AttributeValue) VALUES (0,'9900','company','ORG-N'),(9901,'9910','company','ORG-P1'),(9902,'9920','company','ORG-P2')");

            Assert.Equal("ORG-N", ExportUFIDAForWygl.GetCompanyCode(9901, 9910));
            Assert.Equal("北区公司", ExportUFIDAForWygl.GetCompanyName(9901, 9910));
            // Department 9920 has no parent and no precinct-0 row, so project 9902's own ORG-P2 is
            // used.
            Assert.Equal("ORG-P2", ExportUFIDAForWygl.GetCompanyCode(9902, 9920));
            // The department-only overload follows the same walk: from 9910 up to 9900, giving
            // ORG-N.
            Assert.Equal("ORG-N", ExportUFIDAForWygl.GetCompanyCode(9910));
        }

        /// <summary>A project flagged for finance sync (IsPushBill 1: SOAP), in a department of its own.</summary>
        static long NewProject(int isSquareTypeID = 0)
        {
            // "D" plus 8 hex digits gives each project its own department; the scheduled test
            // relies on this by expecting every booked Corp to start with "D".
            string dept = "D" + Batch().Substring(0, 8);
            Exec("INSERT INTO System_Department (DepartmentID,DepartmentName) VALUES (@p0,'推送片区')", dept);
            Exec("INSERT INTO CRM_HouseInfo (HouseName,ResKind,IsDataSyncToCW,IsSquareTypeID,IsPushBill,DepartmentID) VALUES ('推送项目',1,1,@p0,1,@p1)", isSquareTypeID, dept);
            // The department is unique, so MAX(ID) for it is exactly the house just inserted.
            long id = Convert.ToInt64(Query("SELECT MAX(ID) FROM CRM_HouseInfo WHERE DepartmentID=@p0", dept).Rows[0][0]);
            // Sets PrecinctID to the row's own id, making the project its own precinct; Paid and
            // Due use that id for both PrecinctID and HouseID.
            Exec("UPDATE CRM_HouseInfo SET PrecinctID=@p0 WHERE ID=@p0", id);
            return id;
        }

        static void SquareTypes()
        {
            // Resets settlement types to exactly two, 1 and 2, so bills split by type get
            // predictable names. The delete calls DataSource.Execute directly, so it isn't held to
            // Exec's Code > 0 check.
            DataSource.Execute("DELETE FROM System_ParamValue WHERE ParamTypeID='30350002'");
            Exec("INSERT INTO System_ParamValue (ParamTypeID,ParamValueID,ParamValue,ParamValueName,OrderID) VALUES ('30350002','1','1','现金',1),('30350002','2','2','转账',2)");
        }

        static void Paid(long project, decimal amount, string day, string squareType = "1")
        {
            // Tax rate 6 but TaxAmount 0 and NotTaxAmount equal to the amount, so untaxed equals
            // paid unless a test changes the tax. Negative amounts are used as refunds, and they
            // come back as positive payment bills.
            Exec("INSERT INTO Wygl_Charge_ChargePayment (PrecinctID,HouseID,ChargeItemID,SquareTypeID,ChargePaid,TaxRate,TaxAmount,NotTaxAmount,RealDoDate,BillNo) VALUES (@p0,@p0,1,@p1,@p2,6,0,@p2,@p3,'B1')",
                project, squareType, amount, day);
        }

        static void Due(long project, decimal amount, string day)
        {
            // A charge due for customer 1 with the same tax setup as Paid; ShouldChargeDate is the
            // day the receivable bills are made for.
            Exec("INSERT INTO Wygl_Charge_CustomerChargeDetail (PrecinctID,HouseID,ChargeItemID,CustomerID,ChargeSum,TaxRate,TaxAmount,NotTaxAmount,ShouldChargeDate) VALUES (@p0,@p0,1,1,@p1,6,0,@p1,@p2)",
                project, amount, day);
        }

        static DataTable Bills(long project)
        {
            // Ordered by ID, i.e. the order the bills were made, which the tests use to match
            // positions such as type 2, 3, 1.
            return Query("SELECT ID,VoucherBatchGuid,VoucherType,VoucherAmount,ReceiveID,IsPush FROM Wygl_Charge_CW_Interface_Main WHERE PrecinctID=@p0 ORDER BY ID", project);
        }

        static StubNcErp.NcBooking Booked(DataRow bill)
        {
            // Finds the NcLedger booking whose DocNo is the bill's ReceiveID; Single fails the
            // test if there is none or more than one.
            return StubNcErp.NcLedger.Booked.Single(b => b.DocNo == (string)bill["ReceiveID"]);
        }

        // The scheduler's run over every database of the partition list (90100585): each project's money received,
        // paid back and due becomes a collection, payment and receivable bill, booked in NC; NC's number is written back
        [Fact]
        public void ScheduledPushes_BookEachProjectsBillsInNc_AndWriteTheNumberBack()
        {
            long house = NewProject();
            Paid(house, 106, "2026-12-01");
            Paid(house, 50, "2026-12-02");
            // Payments 106 and 50 add up to 156 for the collection bill; the -30 refund becomes a
            // payment bill of 30.
            Paid(house, -30, "2026-12-02");
            Due(house, 200, "2026-12-01");
            // Keeps only partition entry 1 and adds entry 3 holding this database's connection
            // string as configured, so the scheduled run goes over this database.
            DataSource.Execute("DELETE FROM System_ParamValue WHERE ParamTypeID='90100585' AND ParamValueID <> 1");
            Param("90100585", "3", ConfigurationManager.AppSettings["ConnectionString"]);
            try
            {
                var push = new PushBill();
                // Each list push answers 1 here.
                Assert.Equal(1, push.PushCollectionlist());
                Assert.Equal(1, push.PushPaymentlist());
                Assert.Equal(1, push.PushReceivablelist());
                // nothing is billed twice
                Assert.Equal(0, push.PushCollectionlist());
            }
            finally
            {
                DataSource.Execute("DELETE FROM System_ParamValue WHERE ParamTypeID='90100585' AND ParamValueID='3'");
                DataSource.Execute("UPDATE CRM_HouseInfo SET IsDataSyncToCW=0 WHERE ID=" + house);
            }

            DataRow[] bills = Bills(house).Rows.Cast<DataRow>().ToArray();
            // Bills come out in call order: type 2 (156), type 3 (30), then type 1 (the 200 due).
            // All three are marked IsPush 1 once NC has booked them.
            Assert.Equal(new[] { 2L, 3L, 1L }, bills.Select(b => Convert.ToInt64(b["VoucherType"])));
            Assert.All(bills, b => Assert.Equal(1L, Convert.ToInt64(b["IsPush"])));
            Assert.Equal(new[] { 156m, 30m, 200m }, bills.Select(b => Booked(b).Total));
            Assert.Equal(new[] { "SK", "FK" }, bills.Take(2).Select(b => Booked(b).BillType));
            Assert.All(bills, b => Assert.StartsWith("D", Booked(b).Corp));
            // All three payments, including the refund, now carry a VoucherBatchGuid.
            Assert.Equal(3, Query("SELECT ID FROM Wygl_Charge_ChargePayment WHERE PrecinctID=@p0 AND VoucherBatchGuid IS NOT NULL", house).Rows.Count);
        }

        // A project pushing by JSON (IsPushBill 2) sends its receipt and receivable bills to the Elralor interface with a
        // token; each bill number comes back onto its bill, and each run reports success
        [Fact]
        public void PushCollectionAndReceivable_OfAJsonProject_BookTheBillsThroughElralor()
        {
            long house = NewProject();
            // IsPushBill 2 routes this project's bills to the Elralor interface instead of NC.
            DataSource.Execute("UPDATE CRM_HouseInfo SET IsPushBill=2 WHERE ID=" + house);
            Paid(house, 58, "2026-12-08");
            Due(house, 75, "2026-12-08");
            // The token URL carries appid=wygl; without it, as in
            // PushReceivableForElralor_StopsBeforeAnyBillWithoutAToken, no bill is sent.
            Param("303534100", "2", Url + "/elralor/token?appid=wygl");
            // PushCollection and PushReceivable take the decrypted connection string, whereas the
            // partition list in the scheduled test holds the configured value as it is.
            string conn = PublicFuction.Decrypt(ConfigurationManager.AppSettings["ConnectionString"]);
            try
            {
                Assert.Equal(1, new PushBill().PushCollection(conn));
                Assert.Equal(1, new PushBill().PushReceivable(conn));
            }
            finally { DataSource.Execute("UPDATE CRM_HouseInfo SET IsDataSyncToCW=0 WHERE ID=" + house); }

            DataRow[] bills = Bills(house).Rows.Cast<DataRow>().ToArray();
            // Each bill is matched to its booking through ImageCode, which equals the bill's
            // VoucherBatchGuid.
            var booked = bills.Select(b => StubElralor.ElralorApi.Bills.Single(e => e.ImageCode == (string)b["VoucherBatchGuid"])).ToArray();
            Assert.Equal(new[] { "receipt", "receivable" }, booked.Select(b => b.BillType));
            Assert.Equal(new[] { 58m, 75m }, booked.Select(b => b.Total));
            // The bill numbers returned by the Elralor interface are written back as ReceiveID, in
            // the same order as the bills.
            Assert.Equal(booked.Select(b => b.BillNo), bills.Select(b => (string)b["ReceiveID"]));
            Assert.All(bills, b => Assert.Equal(1L, Convert.ToInt64(b["IsPush"])));
        }

        // One project and day, one bill per settlement type (IsSquareTypeID 1): only that day's payments of each type
        [Fact]
        public void PushPerPrecinctAndDay_BillsThatDaysPaymentsPerSettlementType()
        {
            // IsSquareTypeID 1 splits a day's collection into one bill per settlement type.
            long house = NewProject(1);
            SquareTypes();
            Paid(house, 100, "2026-12-01", "1");
            Paid(house, 20, "2026-12-01", "2");
            // A payment on the next day, which the single-day push must leave alone.
            Paid(house, 7, "2026-12-02", "1");

            Assert.Equal("1", new PushBill().PushCollection(house, "2026-12-01"));

            DataRow[] bills = Bills(house).Rows.Cast<DataRow>().ToArray();
            // The day's 100 in type 1 and 20 in type 2 become two bills, named after the types
            // from SquareTypes.
            Assert.Equal(new[] { 100m, 20m }, bills.Select(b => Booked(b).Total));
            Assert.Equal(new[] { "现金", "转账" }, Query("SELECT SquareTypeName FROM Wygl_Charge_CW_Interface_Main WHERE PrecinctID=@p0 ORDER BY ID", house).Rows.Cast<DataRow>().Select(r => (string)r[0]));
            // Only the next day's payment of 7 is still without a batch guid.
            Assert.Equal(1, Query("SELECT ID FROM Wygl_Charge_ChargePayment WHERE PrecinctID=@p0 AND VoucherBatchGuid IS NULL", house).Rows.Count);
            DataSource.Execute("UPDATE CRM_HouseInfo SET IsDataSyncToCW=0 WHERE ID=" + house);
        }

        // The day's bills are prepared (not sent), then the chosen ones pushed by id; a receivable and its
        // discount bill each go to NC
        [Fact]
        public void PreparedBills_ArePushedByTheirIds()
        {
            long house = NewProject();
            Paid(house, 88, "2026-12-03");
            Paid(house, -40, "2026-12-03");
            Due(house, 300, "2026-12-03");
            long charge = Convert.ToInt64(Query("SELECT MAX(ID) FROM Wygl_Charge_CustomerChargeDetail WHERE PrecinctID=@p0", house).Rows[0][0]);
            // A discount of 30 on the 300 charge is what PreDiscount turns into its own bill.
            Exec("INSERT INTO Wygl_Charge_DiscountDetail (ChargeDetailID,Discount) VALUES (@p0,30)", charge);
            var push = new PushBill();

            Assert.Equal("1", push.PreCollection(house, "2026-12-03"));
            Assert.Equal("1", push.PrePayment(house, "2026-12-03"));
            Assert.Equal("1", push.PreReceivable(house, "2026-12-03"));
            Assert.Equal("1", push.PreDiscount(house, "2026-12-03"));
            // A second PreCollection for the same day finds nothing left and answers "0".
            Assert.Equal("0", push.PreCollection(house, "2026-12-03"));
            DataRow[] bills = Bills(house).Rows.Cast<DataRow>().ToArray();
            // Prepared amounts: 88 received, 40 paid back (from the -40 refund), 300 due and a
            // discount of -30. None of them is pushed or booked yet.
            Assert.Equal(new[] { 88m, 40m, 300m, -30m }, bills.Select(b => Convert.ToDecimal(b["VoucherAmount"])));
            Assert.All(bills, b => Assert.Equal(0L, Convert.ToInt64(b["IsPush"])));
            Assert.DoesNotContain(StubNcErp.NcLedger.Booked, b => bills.Any(x => b.DocNo == x["ReceiveID"] as string));

            Assert.Equal("1", push.PushCollection2(bills[0]["ID"].ToString()));
            Assert.Equal("1", push.PushPayment2(bills[1]["ID"].ToString()));
            // Several ids go in one comma-separated string; here the receivable and its discount
            // bill go together.
            Assert.Equal("1", push.PushReceivable2(bills[2]["ID"] + "," + bills[3]["ID"]));

            bills = Bills(house).Rows.Cast<DataRow>().ToArray();
            // After the push the collection and payment bills are booked as SK and FK, with the
            // same totals as prepared.
            Assert.Equal(new[] { "SK", "FK" }, bills.Take(2).Select(b => Booked(b).BillType));
            Assert.Equal(new[] { 88m, 40m, 300m, -30m }, bills.Select(b => Booked(b).Total));
            Assert.All(bills, b => Assert.Equal(1L, Convert.ToInt64(b["IsPush"])));

            // with an NC account set (303534100/4, its organisation key /5 and secret /6) the next day's bills go to NC's signed
            // JSON interface instead, and are booked there the same way
            Paid(house, 66, "2026-12-04");
            Paid(house, -20, "2026-12-04");
            Due(house, 150, "2026-12-04");
            Assert.Equal("1", push.PreCollection(house, "2026-12-04"));
            Assert.Equal("1", push.PrePayment(house, "2026-12-04"));
            Assert.Equal("1", push.PreReceivable(house, "2026-12-04"));
            // StubNcErp.NcJsonInterface.Accounts maps account LS01 to the organisation key and
            // secret, and the values stored under 303534100/4, /5 and /6 have to match them.
            StubNcErp.NcJsonInterface.Accounts["LS01"] = new[] { "PK-ORG-LS", "ls-secret" };
            Param("303534100", "4", "LS01"); Param("303534100", "5", "PK-ORG-LS"); Param("303534100", "6", "ls-secret");
            // Skip(4) passes over the first day's four bills, leaving the new collection, payment
            // and receivable.
            bills = Bills(house).Rows.Cast<DataRow>().Skip(4).ToArray();
            try
            {
                Assert.Equal("1", push.PushCollection2(bills[0]["ID"].ToString()));
                Assert.Equal("1", push.PushPayment2(bills[1]["ID"].ToString()));
                Assert.Equal("1", push.PushReceivable2(bills[2]["ID"].ToString()));
            }
            finally { DataSource.Execute("DELETE FROM System_ParamValue WHERE ParamTypeID='303534100' AND ParamValueID IN ('4','5','6')"); }

            bills = Bills(house).Rows.Cast<DataRow>().Skip(4).ToArray();
            Assert.Equal(new[] { "SK", "FK", "YS" }, bills.Select(b => Booked(b).BillType));
            Assert.Equal(new[] { 66m, 20m, 150m }, bills.Select(b => Booked(b).Total));
            // Bookings through the JSON interface carry Source "lswy".
            Assert.All(bills, b => Assert.Equal("lswy", Booked(b).Source));
            Assert.All(bills, b => Assert.Equal(1L, Convert.ToInt64(b["IsPush"])));

            // bills NC refuses (no company code): the caller is told why, not "1"
            Paid(house, 12, "2026-12-05");
            Paid(house, -5, "2026-12-05");
            Assert.Equal("1", push.PreCollection(house, "2026-12-05"));
            Assert.Equal("1", push.PrePayment(house, "2026-12-05"));
            // Skip(7) passes over the 4 + 3 bills of the two earlier days.
            bills = Bills(house).Rows.Cast<DataRow>().Skip(7).ToArray();
            // Clearing Dep_Code on the new bills is what makes NC refuse them.
            Exec("UPDATE Wygl_Charge_CW_Interface_Main SET Dep_Code=NULL WHERE PrecinctID=@p0 AND ID>=@p1", house, bills[0]["ID"]);
            Assert.Contains("公司编码为空", push.PushCollection2(bills[0]["ID"].ToString()));
            Assert.Contains("公司编码为空", push.PushPayment2(bills[1]["ID"].ToString()));
            // Refused bills stay at IsPush 0.
            Assert.All(Bills(house).Rows.Cast<DataRow>().Skip(7), b => Assert.Equal(0L, Convert.ToInt64(b["IsPush"])));
            DataSource.Execute("UPDATE CRM_HouseInfo SET IsDataSyncToCW=0 WHERE ID=" + house);
        }

        // A collection bill of a shared project (IsShare 1) is pushed, then written as the collection workbook (payments,
        // deposits and prepayments received, with subtotals), uploaded to the image centre, and the bill marked
        [Fact]
        public void PushCollection2_OfASharedProject_WritesAndUploadsTheCollectionWorkbook()
        {
            long house = NewProject();
            // Sync is cleared up front, so only the explicit prepare and push calls below touch
            // this project.
            DataSource.Execute("UPDATE CRM_HouseInfo SET IsShare=1, IsDataSyncToCW=0 WHERE ID=" + house);
            Paid(house, 106, "2026-12-07");
            Exec("INSERT INTO Wygl_Charge_ChargeDepositDetail (PrecinctID,HouseID,ChargeID,SquareTypeID,OccurBalance,OperatorDate) VALUES (@p0,@p0,'1','1',500,'2026-12-07')", house);
            Exec("INSERT INTO Wygl_Charge_PrePaymentDetail (PrecinctID,HouseID,SquareTypeID,OccurBalance,TaxRate,TaxAmount,NotTaxAmount,OperatorDate) VALUES (@p0,@p0,'1',60,0,0,60,'2026-12-07')", house);
            var push = new PushBill();
            Assert.Equal("1", push.PreCollection(house, "2026-12-07"));
            DataRow bill = Bills(house).Rows[0];
            // The collection bill adds up payment 106, deposit 500 and prepayment 60, giving 666.
            Assert.Equal(666m, Convert.ToDecimal(bill["VoucherAmount"]));

            Assert.Equal("1", push.PushCollection2(bill["ID"].ToString()));

            string file = Path.Combine(Path.GetTempPath(), "push-upload", "NcFile", "收款单单据(" + bill["ID"] + ").xlsx");
            using (var book = new ClosedXML.Excel.XLWorkbook(file))
            {
                var amounts = book.Worksheet("收款单单据").Column(8).CellsUsed().Skip(1).Select(c => decimal.Parse(c.GetString())).ToList();
                // Column H below the header, with the first three amounts sorted, must be the
                // three sources 60, 106 and 500.
                Assert.Equal(new[] { 60m, 106m, 500m }, amounts.Take(3).OrderBy(a => a));
            }
            Assert.Single(StubImageCenter.ImageCenter.Files, f => f.Barcode == (string)bill["VoucherBatchGuid"]);
            Assert.Equal(1L, Convert.ToInt64(Query("SELECT NcState FROM Wygl_Charge_CW_Interface_Main WHERE ID=@p0", bill["ID"]).Rows[0][0]));
            Assert.Equal(666m, Booked(Bills(house).Rows[0]).Total);

            // pushed again: the image centre already holds the checked workbook, so none is made or sent again
            Exec("UPDATE Wygl_Charge_CW_Interface_Main SET NcState=0 WHERE ID=@p0", bill["ID"]);
            Assert.Equal("1", push.PushCollection2(bill["ID"].ToString()));
            Assert.Single(StubImageCenter.ImageCenter.Files, f => f.Barcode == (string)bill["VoucherBatchGuid"]);
            Assert.Equal(1L, Convert.ToInt64(Query("SELECT NcState FROM Wygl_Charge_CW_Interface_Main WHERE ID=@p0", bill["ID"]).Rows[0][0]));
        }

        // A prepared receivable bill goes to the Elralor interface with its token; the bill number comes back
        [Fact]
        public void PushReceivableForElralor_BooksTheBill_AndStoresItsNumber()
        {
            long house = NewProject();
            Due(house, 120, "2026-12-04");
            // The receivable has to be prepared first; its Wygl_Charge_CW_Interface_Main id is
            // what PushReceivableForElralor takes.
            Assert.Equal("1", new PushBill().PreReceivable(house, "2026-12-04"));
            string id = Bills(house).Rows[0]["ID"].ToString();
            Param("303534100", "2", Url + "/elralor/token?appid=wygl");

            Assert.Equal("1", new PushBill().PushReceivableForElralor(id));

            DataRow bill = Bills(house).Rows[0];
            var booked = StubElralor.ElralorApi.Bills.Single(b => b.ImageCode == (string)bill["VoucherBatchGuid"]);
            Assert.Equal(120m, booked.Total);
            // The returned bill number becomes the bill's ReceiveID.
            Assert.Equal(booked.BillNo, bill["ReceiveID"]);

            // the money received, as a receipt
            Paid(house, 80, "2026-12-04");
            Assert.Equal("1", new PushBill().PreCollection(house, "2026-12-04"));
            DataRow receipt = Bills(house).Rows[1];
            // The receipt is the project's second bill, so Rows[1]; it is booked as "receipt" for
            // 80.
            Assert.Equal("1", new PushBill().PushReceiptForElralor(receipt["ID"].ToString()));
            booked = StubElralor.ElralorApi.Bills.Single(b => b.ImageCode == (string)receipt["VoucherBatchGuid"]);
            Assert.Equal(new object[] { "receipt", 80m }, new object[] { booked.BillType, booked.Total });
            Assert.Equal(booked.BillNo, Bills(house).Rows[1]["ReceiveID"]);
            DataSource.Execute("UPDATE CRM_HouseInfo SET IsDataSyncToCW=0 WHERE ID=" + house);
        }

        [Fact]
        public void PushReceivableForElralor_StopsBeforeAnyBillWithoutAToken()
        {
            Param("303534100", "2", Url + "/elralor/token");
            // Without the appid query the token can't be had, and the call answers "0" for the id
            // list "1,2".
            Assert.Equal("0", new PushBill().PushReceivableForElralor("1,2"));
        }

        // The newest rollback waiting in System_NcReturnLog is posted to NC's return service (30502007/7), which keeps it;
        // the row is marked sent, and a second call finds nothing left to send
        [Fact]
        public void SubmitReturnToNCCW_PostsTheWaitingRollback_AndMarksItSent()
        {
            string batch = Batch();
            var push = new PushBill();
            // The log row starts with IsPushed 0; its person, nature and reason are what the
            // notice must carry.
            Exec("INSERT INTO System_NcReturnLog (DocNo,BillType,ReDetails,RePerson,ReNature,ReTime,StepReason,IsPushed) VALUES (@p0,'1','退回','王五','驳回',@p1,'金额不符',0)", batch, DateTime.Now);

            // The call with the log's bill type "1" gives Code 100, and the notice arrives with
            // BillType "3".
            Assert.Equal(100, push.SubmitReturnToNCCW(batch, "1").Code);

            var notice = StubNCReturnMessage.NcReturnMessageService.Messages[batch].Single();
            Assert.Equal(new[] { "3", "王五", "驳回", "金额不符" }, new[] { notice.BillType, notice.Person, notice.Nature, notice.Reason });
            Assert.Equal(1L, Convert.ToInt64(Query("SELECT IsPushed FROM System_NcReturnLog WHERE DocNo=@p0", batch).Rows[0][0]));
            // The second call still gives Code 100, but only one message is on record, because the
            // row is already marked pushed.
            Assert.Equal(100, push.SubmitReturnToNCCW(batch, "1").Code);
            Assert.Single(StubNCReturnMessage.NcReturnMessageService.Messages[batch]);
        }

        [Fact]
        public void SubmitReturnToNCCW_WithoutTheReturnService_LeavesTheRollbackUnsent()
        {
            string batch = Batch();
            Exec("INSERT INTO System_NcReturnLog (DocNo,BillType,ReTime,IsPushed) VALUES (@p0,'1',@p1,0)", batch, DateTime.Now);
            // Pointing 30502007/7 at an unregistered path makes the post fail with Code -100; the
            // finally block restores the route.
            Param("30502007", "7", Url + "/no-such-service");
            try { Assert.Equal(-100, new PushBill().SubmitReturnToNCCW(batch, "1").Code); }
            finally { Param("30502007", "7", Url + "/nc/return"); }
            Assert.Equal(0L, Convert.ToInt64(Query("SELECT IsPushed FROM System_NcReturnLog WHERE DocNo=@p0", batch).Rows[0][0]));
        }

        // The day's voucher rows go to EAS as one importVoucher request (after an EAS login); a copy of the request is
        // kept under the site's InterfaceFile/Send/, and EAS books the voucher ("" = imported)
        [Fact]
        public void WSWSVoucher_ImportsTheVoucherIntoEas_AndKeepsACopyOfTheRequest()
        {
            // 30320004/11 is set to the same value as project 88's voucher_type row.
            Param("30320004", "11", "记");
            Exec("DELETE FROM Wygl_Charge_UfinterfaceForPrecinct WHERE PrecinctID=88");
            Exec("INSERT INTO Wygl_Charge_UfinterfaceForPrecinct (PrecinctID,AttributeKey,AttributeValue) VALUES (88,'company','C88'),(88,'voucher_type','记')");
            var dt = new DataTable();
            foreach (var c in new[] { "VoucherDate", "VoucherNo", "Remark", "DebitCode", "CreditCode", "Balance", "NC_UserName", "PrecinctID", "AuxiliaryItem" })
                dt.Columns.Add(c);
            string no = "V" + Batch();
            dt.Rows.Add("2026-12-01", no, "物业费收入", "1002", "", "106", "张三", "88", "");
            dt.Rows.Add("2026-12-01", no, "物业费收入", "", "6001", "106", "张三", "88", "");
            string sendDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InterfaceFile", "Send");
            // Counts the files already in the Send folder, since earlier runs may have left some;
            // the import must add at least one more.
            int before = Directory.Exists(sendDir) ? Directory.GetFiles(sendDir).Length : 0;
            WebHost.SignIn(1, "张三", "zs");

            Assert.Equal("", new ExportUFIDAForWygl().WSWSVoucher(dt, 1));

            // EAS records the voucher under its voucher number.
            Assert.Contains(no, StubEas.EasSystem.SourceBills);
            Assert.True(Directory.GetFiles(sendDir).Length > before);

            // a remark with an ampersand still makes a well-formed request
            no = "V" + Batch();
            dt.Rows.Clear();
            dt.Rows.Add("2026-12-01", no, "水费&电费", "1002", "", "50", "张三", "88", "");
            dt.Rows.Add("2026-12-01", no, "水费&电费", "", "6001", "50", "张三", "88", "");
            Assert.Equal("", new ExportUFIDAForWygl().WSWSVoucher(dt, 1));
            Assert.Contains(no, StubEas.EasSystem.SourceBills);
        }

        // A bill sent back is logged with its reason and found in the project's log; GetParamValue reads the main database
        [Fact]
        public void BillServiceLog_KeepsTheReasonABillWasSentBack_AndGetParamValueReadsTheMainDatabase()
        {
            long house = NewProject();
            DataSource.Execute("UPDATE CRM_HouseInfo SET IsDataSyncToCW=0 WHERE ID=" + house);
            string guid = Batch();
            Exec("INSERT INTO Wygl_Charge_CW_Interface_Main (VoucherBatchGuid,PrecinctID,VoucherNo) VALUES (@p0,@p1,'V9')", guid, house);
            var push = new PushBill();

            // AddLog answers 100 and stores the reason against the batch's main row in the
            // project.
            Assert.Equal(100, push.AddLog(guid, 1, 7, "金额不符退回"));

            string today = DateTime.Today.ToString("yyyy-MM-dd");
            // Tables[0] holds the log rows and Tables[1] their count, here 1; the last argument 2
            // gives no rows for the same project and day.
            DataSet log = push.GetLog(house, today, today, 10, 1, 1);
            Assert.Equal(new[] { "金额不符退回" }, log.Tables[0].Rows.Cast<DataRow>().Select(r => (string)r["Reason"]));
            Assert.Equal(1L, Convert.ToInt64(log.Tables[1].Rows[0][0]));
            Assert.Empty(push.GetLog(house, today, today, 10, 1, 2).Tables[0].Rows);
            Param("303534199", "1", " NC01 ");
            // The value is trimmed, " NC01 " becomes "NC01", and a missing parameter gives "".
            Assert.Equal("NC01", push.GetParamValue(303534199, 1));
            Assert.Equal("", push.GetParamValue(303534199, 2));
        }

        /// <summary>A project with two payments in December (cash to subject 1001, transfer to 1002; income subject 6001).</summary>
        static long VoucherProject()
        {
            DataSource.Execute("DELETE FROM System_ParamValue WHERE ParamTypeID='30350002'");
            // ParamText holds each settlement type's subject: 1001 for type 1 and 1002 for type 2.
            Exec("INSERT INTO System_ParamValue (ParamTypeID,ParamValueID,ParamValue,ParamValueName,ParamText,OrderID) VALUES ('30350002','1','1','现金','1001',1),('30350002','2','2','转账','1002',2)");
            long house = NewProject();
            DataSource.Execute("UPDATE CRM_HouseInfo SET IsDataSyncToCW=0 WHERE ID=" + house);
            // Payments of 106 (type 1) and 50 (type 2) within the month, and 9 (type 1) after it,
            // so a month's voucher takes 156 and leaves the 9 out.
            Exec("INSERT INTO Wygl_Charge_ChargePayment (PrecinctID,HouseID,ChargeItemID,SquareTypeID,SubjectCode,ChargePaid,RealDoDate,BillNo) VALUES (@p0,@p0,1,'1','6001',106,'2026-12-01','H1'),(@p0,@p0,1,'2','6001',50,'2026-12-02','H2'),(@p0,@p0,1,'1','6001',9,'2027-01-02','H3')", house);
            return house;
        }

        // The month's payments of a project become one voucher (a debit entry a settlement type, a credit entry an income
        // subject), listed with its payments; the JW procedure (param 30320004/6 = 1) makes the same voucher
        [Fact]
        public void DoVoucher_HX_MakesTheVoucherOfThePaidCharges_AndListsIt()
        {
            long house = VoucherProject();
            var ht = new System.Collections.Hashtable { { "PrecinctID", house }, { "ChargeType", 1 }, { "PaidBeginDate", "2026-12-01" }, { "PaidEndDate", "2026-12-31" } };
            var export = new ExportUFIDAForWygl();
            Param("30320004", "6", "1");
            // The voucher is made with the JW setting on; the finally block deletes that setting
            // again.
            try { Assert.Equal(100, export.DoVoucher_HX(ht).Code); }
            finally { DataSource.Execute("DELETE FROM System_ParamValue WHERE ParamTypeID='30320004' AND ParamValueID='6'"); }

            int total;
            DataTable list = export.GetVoucherList_ForHX(10, 1, new System.Collections.Hashtable { { "PrecinctID", house } }, out total);
            Assert.Equal(1, total);
            Assert.Equal(156m, Convert.ToDecimal(list.Rows[0]["VoucherAmount"]));
            long id = Convert.ToInt64(list.Rows[0]["ID"]);
            var entries = Query("SELECT DebitCode,CreditCode,Balance FROM Wygl_Charge_VoucherDetail_HX WHERE VoucherID=@p0 ORDER BY ID", id).Rows.Cast<DataRow>()
                .Select(r => r["DebitCode"] + "/" + r["CreditCode"] + "/" + Convert.ToDecimal(r["Balance"]).ToString("0")).ToArray();
            // One debit per settlement type, 1001 for 106 and 1002 for 50, then one credit to
            // income 6001 for 156.
            Assert.Equal(new[] { "1001//106", "1002//50", "/6001/156" }, entries);
            DataTable paid = export.GetVoucherDetail_ForHX(10, 1, new System.Collections.Hashtable { { "VoucherID", id }, { "ChargeType", 1 } }, out total);
            // The voucher lists its payments H1 and H2; H3 falls outside the paid range.
            Assert.Equal(new[] { "H1", "H2" }, paid.Rows.Cast<DataRow>().Select(r => (string)r["BillNo"]));
            // nothing left in December
            Assert.True(export.DoVoucher_HX(ht).Code < 0);
        }

        // The income entries of the project's vouchers are recognized for a month in one recognition voucher,
        // which is listed and approved; deleting it frees the entries again
        [Fact]
        public void DoVoucherRecognized_HX_RecognizesTheIncomeEntries_AndDeleteFreesThem()
        {
            long house = VoucherProject();
            var export = new ExportUFIDAForWygl();
            Assert.Equal(100, export.DoVoucher_HX(new System.Collections.Hashtable { { "PrecinctID", house }, { "ChargeType", 1 }, { "PaidBeginDate", "2026-12-01" }, { "PaidEndDate", "2026-12-31" } }).Code);
            var month = new System.Collections.Hashtable { { "PrecinctID", house }, { "CaleMonth", "2026-12" } };

            // Recognition covers the month's income entries of the voucher made above: one 6001
            // entry for 156.
            Assert.Equal(100, export.DoVoucherRecognized_HX(month).Code);

            int total;
            DataTable list = export.GetVoucherRecognizedList_ForHX(10, 1, new System.Collections.Hashtable { { "PrecinctID", house } }, out total);
            Assert.Equal(1, total);
            Assert.Equal(156m, Convert.ToDecimal(list.Rows[0]["VoucherAmount"]));
            long id = Convert.ToInt64(list.Rows[0]["ID"]);
            Assert.Equal(new[] { "6001" }, Query("SELECT SubjectCode FROM Wygl_Charge_VoucherRecognizedDetail_HX WHERE VoucherID=@p0", id).Rows.Cast<DataRow>().Select(r => (string)r[0]));
            // A second recognition of the same month finds nothing left and gives a negative code.
            Assert.True(export.DoVoucherRecognized_HX(month).Code < 0);

            // Mode 1 sets IsCheck to 1; mode 0 deletes the recognition voucher, after which the
            // same month can be recognized again and gives 100.
            Assert.True(export.CheckVoucherRecognized_HX(id, 1).Code > 0);
            Assert.Equal(1L, Convert.ToInt64(Query("SELECT IsCheck FROM Wygl_Charge_VoucherRecognized_HX WHERE ID=@p0", id).Rows[0][0]));
            Assert.True(export.CheckVoucherRecognized_HX(id, 0).Code > 0);
            Assert.Empty(Query("SELECT ID FROM Wygl_Charge_VoucherRecognized_HX WHERE ID=@p0", id).Rows);
            Assert.Equal(100, export.DoVoucherRecognized_HX(month).Code);
        }

        // A department's budget vouchers (JK) and expense-claim vouchers (BX) are listed by check date; a budget
        // voucher is deleted with its lines
        [Fact]
        public void BudgetVouchers_AreListedByKind_AndDeletedWithTheirLines()
        {
            Exec("DELETE FROM Wygl_Charge_VoucherBudget WHERE DepartmentID=9950");
            // JK2 falls outside the check-date range, and BX1 has Type 1, so the month lists only
            // JK1 for JK and only BX1 for BX.
            Exec("INSERT INTO Wygl_Charge_VoucherBudget (DepartmentID,VoucherNo,CheckDate,IsExport,Type) VALUES (9950,'JK1','2026-12-02',0,0),(9950,'JK2','2026-11-02',0,0),(9950,'BX1','2026-12-03',1,1)");
            long jk1 = Convert.ToInt64(Query("SELECT ID FROM Wygl_Charge_VoucherBudget WHERE VoucherNo='JK1' AND DepartmentID=9950").Rows[0][0]);
            // Two detail lines point at JK1; DelVoucher_JK has to remove both together with the
            // voucher.
            Exec("INSERT INTO Wygl_Charge_VoucherBudgetDetail (VoucherID) VALUES (@p0),(@p0)", jk1);
            var export = new ExportUFIDAForWygl();
            var december = new System.Collections.Hashtable { { "hidDepartmentID", 9950 }, { "CheckBeginDate", "2026-12-01" }, { "CheckEndDate", "2026-12-31" } };
            int total;

            Assert.Equal(new[] { "JK1" }, export.GetVoucherList_ForJK(10, 1, december, out total).Rows.Cast<DataRow>().Select(r => (string)r["VoucherNo"]));
            Assert.Equal(new[] { "BX1" }, export.GetVoucherList_ForBX(10, 1, december, out total).Rows.Cast<DataRow>().Select(r => (string)r["VoucherNo"]));

            Assert.True(export.DelVoucher_JK(jk1).Code > 0);
            Assert.Empty(Query("SELECT ID FROM Wygl_Charge_VoucherBudgetDetail WHERE VoucherID=@p0", jk1).Rows);
            Assert.Equal(0, export.GetVoucherList_ForJK(10, 1, december, out total).Rows.Count);
        }

        // A voucher is approved (the checker's record code kept), sent to EAS and marked exported, taken back out
        // of EAS; deleting it releases its payments for the next voucher
        [Fact]
        public void CheckVoucher_WH_ApprovesAndSendsTheVoucherToEas_AndDeleteReleasesItsPayments()
        {
            long house = VoucherProject();
            // Gives a user id between 7000 and 7999 that changes between runs; the account's
            // RecordCode K007 is what the checks below expect.
            long user = 7000 + DateTime.Now.Ticks % 1000;
            Exec("DELETE FROM System_Users WHERE UserID=@p0", user);
            Exec("INSERT INTO System_Users (UserID,Account,UserName,RecordCode) VALUES (@p0,'wh','王会计','K007')", user);
            WebHost.SignIn(user, "王会计", "wh");
            Param("30320004", "11", "记");
            Exec("DELETE FROM Wygl_Charge_UfinterfaceForPrecinct WHERE PrecinctID=@p0", house);
            // The project's company and voucher type are needed for the voucher to be sent to EAS.
            Exec("INSERT INTO Wygl_Charge_UfinterfaceForPrecinct (PrecinctID,AttributeKey,AttributeValue) VALUES (@p0,'company','C1'),(@p0,'voucher_type','记')", house);
            var export = new ExportUFIDAForWygl();
            Assert.Equal(100, export.DoVoucher_HX(new System.Collections.Hashtable { { "PrecinctID", house }, { "ChargeType", 1 }, { "PaidBeginDate", "2026-12-01" }, { "PaidEndDate", "2026-12-31" } }).Code);
            long id = Convert.ToInt64(Query("SELECT ID FROM Wygl_Charge_VoucherBatch_HX WHERE PrecinctID=@p0", house).Rows[0][0]);

            // After mode 1 and then mode 3, the voucher is approved and exported, and K007 is
            // stored as both the checker code and the voucher user code.
            Assert.True(export.CheckVoucher_WH(id, 1, 1).Code > 0);
            Assert.True(export.CheckVoucher_WH(id, 3, 1).Code > 0);

            DataRow v = Query("SELECT VoucherNo,IsCheck,CheckUserCode,IsExport,VoucherUserCode FROM Wygl_Charge_VoucherBatch_HX WHERE ID=@p0", id).Rows[0];
            Assert.Equal(new object[] { 1L, "K007", 1L, "K007" }, new object[] { Convert.ToInt64(v["IsCheck"]), v["CheckUserCode"], Convert.ToInt64(v["IsExport"]), v["VoucherUserCode"] });
            Assert.Contains((string)v["VoucherNo"], StubEas.EasSystem.SourceBills);

            // taken back out of EAS (source function 2081: a voucher), it is no longer exported here either
            Assert.Equal("删除成功", export.CancelVoucher_HX(id.ToString(), "2081"));
            Assert.DoesNotContain(id.ToString(), StubEas.EasSystem.SourceBills);
            Assert.Equal(0L, Convert.ToInt64(Query("SELECT IsExport FROM Wygl_Charge_VoucherBatch_HX WHERE ID=@p0", id).Rows[0][0]));

            // Mode 0 deletes the voucher; its two payments go back to VoucherBatchID 0.
            Assert.True(export.CheckVoucher_WH(id, 0, 1).Code > 0);
            Assert.Empty(Query("SELECT ID FROM Wygl_Charge_VoucherBatch_HX WHERE ID=@p0", id).Rows);
            Assert.Equal(2, Query("SELECT ID FROM Wygl_Charge_ChargePayment WHERE PrecinctID=@p0 AND VoucherBatchID=0", house).Rows.Count);
        }

        // The discount kinds offered are params 30350016 with value 1 or 2, in OrderId order
        [Fact]
        public void GetDisCountSelect_OffersOnlyTheTwoDiscountKinds()
        {
            DataSource.Execute("DELETE FROM System_ParamValue WHERE ParamTypeID='30350016'");
            // Three kinds are stored, but only values 1 and 2 are offered, ordered by OrderId.
            // Value 3 is left out even though its OrderId 0 is the lowest.
            Exec("INSERT INTO System_ParamValue (ParamTypeID,ParamValueID,ParamValue,ParamValueName,OrderId) VALUES ('30350016',1,'2','按比例',2),('30350016',2,'1','按金额',1),('30350016',3,'3','其他',0)");
            var export = new ExportUFIDAForWygl();

            DataTable kinds = export.GetDisCountSelect();

            Assert.Equal(new[] { "按金额", "按比例" }, kinds.Rows.Cast<DataRow>().Select(r => (string)r["ParamValueName"]));
            Exec("DELETE FROM Wygl_Charge_NcDisCount WHERE HouseID=9940");
            Exec("INSERT INTO Wygl_Charge_NcDisCount (HouseID,DisCountType) VALUES (9940,2)");
            // The project's chosen discount kind is read back from Wygl_Charge_NcDisCount.
            Assert.Equal(new[] { 2L }, export.GetDisCountInfo(9940).Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r["DisCountType"])));
        }

        // Each run of the bill-status job is logged
        [Fact]
        public void TBillStatus_LogsTheRun()
        {
            // Counts the Type 2 log rows before the run, since earlier runs leave rows; one run
            // must add exactly one.
            int before = Convert.ToInt32(Query("SELECT COUNT(*) FROM Wygl_Charge_BillChargeInput_Log WHERE Type=2").Rows[0][0]);
            Assert.True(ExportUFIDAForWygl.TBillStatus().Code > 0);
            Assert.Equal(before + 1, Convert.ToInt32(Query("SELECT COUNT(*) FROM Wygl_Charge_BillChargeInput_Log WHERE Type=2").Rows[0][0]));
        }

        // A bill holding a payment whose day is not closed is held back with a message naming it
        [Fact]
        public void DayClosingCheckBill_NamesThePaymentWhoseDayIsOpen()
        {
            string guid = Batch();
            Exec("INSERT INTO Wygl_Charge_CW_Interface_Main (VoucherBatchGuid) VALUES (@p0)", guid);
            long id = Convert.ToInt64(Query("SELECT ID FROM Wygl_Charge_CW_Interface_Main WHERE VoucherBatchGuid=@p0", guid).Rows[0][0]);
            // R-1 is on a closed day and R-2 on an open one, so the message must name R-2.
            Exec("INSERT INTO Wygl_Charge_ChargePayment (VoucherBatchGuid,ChargePaid,RealDoDate,BillNo,IsDayClosing) VALUES (@p0,10,'2026-12-05','R-1',1),(@p0,20,'2026-12-06','R-2',0)", guid);
            var export = new ExportUFIDAForWygl();

            Assert.Contains("R-2", export.DayClosingCheckBill("s1", id));
            Exec("UPDATE Wygl_Charge_ChargePayment SET IsDayClosing=1 WHERE VoucherBatchGuid=@p0", guid);
            // Once every payment is closed, the check returns "".
            Assert.Equal("", export.DayClosingCheckBill("s1", id));
        }

        /// <summary>The voucher project's December charges due: item 1 120, item 2 30 (and item 1 80 in January); its subjects
        /// receivable 1122 and income 6001.</summary>
        static long ChargeSumProject()
        {
            long house = VoucherProject();
            // Charges due this month are 120 for item 1 and 30 for item 2; the 80 for item 1 falls
            // in the next month.
            Exec("INSERT INTO Wygl_Charge_CustomerChargeDetail (PrecinctID,HouseID,ChargeItemID,ChargeSum,CalcStartDate,CalcEndDate) VALUES (@p0,@p0,1,120,'2026-12-01','2026-12-31'),(@p0,@p0,2,30,'2026-12-01','2026-12-31'),(@p0,@p0,1,80,'2027-01-01','2027-01-31')", house);
            Exec("INSERT INTO Wygl_Charge_UfinterfaceForPrecinct (PrecinctID,AttributeKey,AttributeValue) VALUES (@p0,'receivable','1122'),(@p0,'income','6001')", house);
            return house;
        }

        static string[] VoucherEntries(long id)
        {
            // Formats each entry as "debit/credit/amount", leaving the unused side empty, e.g.
            // "1122//150"; amounts are rounded to whole numbers by the "0" format.
            return Query("SELECT DebitCode,CreditCode,Balance FROM Wygl_Charge_VoucherDetail_HX WHERE VoucherID=@p0 ORDER BY ID", id).Rows.Cast<DataRow>()
                .Select(r => r["DebitCode"] + "/" + r["CreditCode"] + "/" + Convert.ToDecimal(r["Balance"]).ToString("0")).ToArray();
        }

        // The WH charge-sum voucher (FinanceAnalyse.ChargeSum) of the charges due in the calc dates: receivable debited with
        // their total, income credited a charge item; listed among the vouchers of its kind; the charges keep their bill line
        [Fact]
        public void DoVoucher_WH_ChargeSum_MakesTheVoucherOfTheChargesDue()
        {
            long house = ChargeSumProject();
            var export = new ExportUFIDAForWygl();

            // VoucherType 2 with calc dates covering this month picks up 120 + 30 = 150; the next
            // month's 80 is left out.
            Assert.Equal(100, export.DoVoucher_WH(new System.Collections.Hashtable { { "PrecinctID", house }, { "VoucherType", 2 }, { "CalcStartDate", "2026-12-01" }, { "CalcEndDate", "2026-12-31" } }).Code);

            int total;
            DataTable list = export.GetVoucherList_ForHX(10, 1, new System.Collections.Hashtable { { "PrecinctID", house }, { "VoucherType", 2 } }, out total);
            Assert.Equal(1, total);
            Assert.Equal(150m, Convert.ToDecimal(list.Rows[0]["VoucherAmount"]));
            // Receivable 1122 is debited with the total 150, and income 6001 is credited once per
            // charge item: 120, then 30.
            Assert.Equal(new[] { "1122//150", "/6001/120", "/6001/30" }, VoucherEntries(Convert.ToInt64(list.Rows[0]["ID"])));
            // The charges are not stamped with a VoucherBatchID by this voucher.
            Assert.Empty(Query("SELECT ID FROM Wygl_Charge_CustomerChargeDetail WHERE PrecinctID=@p0 AND VoucherBatchID IS NOT NULL", house).Rows);
        }

        // The WH balance voucher (FinanceAnalyse.FinanceBalance): a charge item's December payments (156 of item 1) less its
        // December charges due (120 of item 1, 30 of item 2), receivable debited with the total difference
        [Fact]
        public void DoVoucher_WH_FinanceBalance_MakesTheVoucherOfPaidLessDue()
        {
            long house = ChargeSumProject();
            var export = new ExportUFIDAForWygl();

            // VoucherType 3 takes payments by closing day and charges by calc dates, both over
            // this month.
            Assert.Equal(100, export.DoVoucher_WH(new System.Collections.Hashtable { { "PrecinctID", house }, { "VoucherType", 3 }, { "BeginClosingDay", "2026-12-01" }, { "EndClosingDay", "2026-12-31" },
                { "CalcStartDate", "2026-12-01" }, { "CalcEndDate", "2026-12-31" } }).Code);

            int total;
            DataTable list = export.GetVoucherList_ForHX(10, 1, new System.Collections.Hashtable { { "PrecinctID", house }, { "VoucherType", 3 } }, out total);
            Assert.Equal(1, total);
            Assert.Equal(6m, Convert.ToDecimal(list.Rows[0]["VoucherAmount"]));
            // Item 1 was paid 156 against 120 due, giving 36; item 2 was paid 0 against 30 due,
            // giving -30. Receivable is debited with the total difference, 36 - 30 = 6.
            Assert.Equal(new[] { "1122//6", "/6001/36", "/6001/-30" }, VoucherEntries(Convert.ToInt64(list.Rows[0]["ID"])));
        }
    }
}
