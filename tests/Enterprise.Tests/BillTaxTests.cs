using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using BelleRia;
using BelleRia.Base;
using TaxPlatform;
using WyglClass.Charge;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>Tax invoices (BillTax): issuing through the providers chosen by setting 3035200605/8, bookkeeping, links.</summary>
    [Collection("BillTax")]
    public class BillTaxTests
    {
        static readonly Lazy<Stubs.CxfServerKp.CxfServerKpService> cxf = new Lazy<Stubs.CxfServerKp.CxfServerKpService>(Stubs.CxfServerKp.CxfServerKpService.Start);

        static readonly Lazy<Stubs.Tcis.TcisService> tcis = new Lazy<Stubs.Tcis.TcisService>(Stubs.Tcis.TcisService.Start);

        static readonly Lazy<Stubs.DzfpQz.DzfpQzService> qz = new Lazy<Stubs.DzfpQz.DzfpQzService>(Stubs.DzfpQz.DzfpQzService.Start);

        static readonly Lazy<Stubs.Invoice51.Invoice51Service> inv51 = new Lazy<Stubs.Invoice51.Invoice51Service>(Stubs.Invoice51.Invoice51Service.Start);

        public BillTaxTests()
        {
            TestHost.Start();
            SetParam("3035200605", "5", cxf.Value.Url);
            SetParam("3035200605", "6", "app-0001");
            SetParam("3035200605", "7", "abcdefghijklmnop");
        }

        static void SetParam(string type, string id, string value)
        {
            var pl = new ParameterList();
            pl.addParameter("@T", SqlDbType.VarChar, 50, type);
            pl.addParameter("@V", SqlDbType.VarChar, 50, id);
            pl.addParameter("@P", SqlDbType.NVarChar, 4000, value);
            DataSource.Execute("delete from System_ParamValue where ParamTypeID=@T and ParamValueID=@V", pl);
            DataSource.Execute("insert into System_ParamValue (ParamTypeID, ParamValueID, ParamValue) values (@T, @V, @P)", pl);
        }

        static DataTable Query(string sql, params object[] args)
        {
            var pl = new ParameterList();
            for (int i = 0; i < args.Length; i++) pl.addParameter("@p" + i, args[i]);
            var dt = new DataTable();
            Assert.Equal(100, DataSource.Query(sql, pl, dt).Code);
            return dt;
        }

        static void Exec(string sql, params object[] args)
        {
            var pl = new ParameterList();
            for (int i = 0; i < args.Length; i++) pl.addParameter("@p" + i, args[i]);
            Assert.True(DataSource.Execute(sql, pl).Code > 0, sql);
        }

        static string Serial() { return Guid.NewGuid().ToString("N").Substring(0, 20); }

        // A payment of 106 (100 + 6 tax) of a paid charge of estate 9601, whose tax setting names seller 91440300MA5SELLER1.
        static string SellerPayment()
        {
            Exec("delete from CRM_HouseInfo where ID = 9601");
            Exec("insert into CRM_HouseInfo (ID, HouseName, DepartmentID) values (9601, '税务小区', 'D9601')");
            Exec("delete from System_Department where ID = 'D9601'");
            Exec("insert into System_Department (DepartmentID, DepartmentName, ID) values ('T9601', '税务公司', 'D9601')");
            Exec("delete from Wygl_System_TaxSetting where DepartmentID = 'T9601'");
            Exec("insert into Wygl_System_TaxSetting (DepartmentID, CompanyName, TaxNo, AppID, AppKey) values ('T9601', '税务公司', '91440300MA5SELLER1', 'app-0001app-0001', 'abcdefghijklmnop')");
            Exec("insert into Wygl_Charge_ChargeItem (ChargeItemName, GoodsTaxNo, GoodsTaxName, PriceUnit) values ('物业费', '3040502020200000000', '物业管理服务', '月')");
            Exec("insert into Wygl_Charge_CustomerChargeDetail (ChargeSum, PaidChargeSum, IsPaid, CustomerID, PrecinctID) values (106, 106, 1, 96010, 9601)");
            Exec("insert into Wygl_Charge_ChargePayment (PrecinctID, ChargeItemID, ChargeDetailID, CustomerID, ChargePaid, TaxRate, TaxAmount, NotTaxAmount, DisCount, IsCanceled)"
                + " select 9601, (select max(ID) from Wygl_Charge_ChargeItem), max(ID), 96010, 106, 6, 6, 100, 0, 0 from Wygl_Charge_CustomerChargeDetail");
            return Query("select max(ID) from Wygl_Charge_ChargePayment").Rows[0][0].ToString();
        }

        static BillTax Buyer() { return new BillTax("91350100MA0000001X", "福州市鼓楼区 0591-1234567", "建设银行 3500123", "", "", "", "", "13800000000"); }

        // The cash desk issues a payment's invoice through the provider library that the setting names and books it:
        // the invoice for the seller of the payment's estate and its amount, the bill with title and amount, the payment carrying its number, the request marked issued.
        [Theory]
        [InlineData(8)]
        [InlineData(9)]
        [InlineData(10)]
        [InlineData(11)]
        [InlineData(12)]
        [InlineData(13)]
        public void CashDeskIssuesThroughTheProviderOfTheSetting(int provider)
        {
            SetParam("3035200605", "8", provider.ToString());
            string serial = Serial();
            Exec("insert into Bill_DzBillInfo (OrderNo, Fpqqlsh, IsBill, Remark) values (@p0, @p0, 0, '')", serial);
            string pay = SellerPayment();

            Buyer().PostDZFPBillInfo(serial, "张三", "", "", "", "", pay, "", "", "", "", "", "S" + serial);

            IssuedInvoice inv = Platform.FindBySerial(serial);
            Assert.Equal("张三", inv.BuyerName);
            Assert.Equal("91440300MA5SELLER1", inv.SellerTaxNo);
            Assert.Equal(106m, inv.Amount);
            DataRow bill = Query("select BillTitle, BillFund, BillOrderNo from Bill_BillUsed where BillNum=@p0 and BillCode=@p1", inv.InvoiceNo, inv.InvoiceCode).Rows[0];
            Assert.Equal("张三", bill["BillTitle"]);
            Assert.Equal(106m, PublicFuction.CNullToDec(bill["BillFund"]));
            Assert.Equal(serial, bill["BillOrderNo"]);
            Assert.Equal(inv.InvoiceNo, Query("select BillNo from Wygl_Charge_ChargePayment where ID=@p0", pay).Rows[0][0]);
            Assert.Equal(1, PublicFuction.CNullToInt(Query("select IsBill from Bill_DzBillInfo where OrderNo=@p0", serial).Rows[0][0]));
        }
        // Error path: a refused request reverses the payment (out of the live rows, a live reversing row of subject
        // 300125 with the negative amount, the charge open again), clears the session's helper rows, marks the request
        // failed and reports the provider's message behind "获取电子发票失败：".
        [Theory]
        [InlineData(12)]
        [InlineData(10)]
        public void RefusedRequestIsReportedAndTheSessionCleared(int provider)
        {
            SetParam("3035200605", "8", provider.ToString());
            string serial = Serial();
            Exec("insert into Bill_DzBillInfo (OrderNo, Fpqqlsh, IsBill, Remark) values (@p0, @p0, 1, '')", serial);
            Exec("insert into Wygl_Charge_PaymentHelp (SessionID) values (@p0)", "S" + serial);
            string pay = SellerPayment();

            var ex = Assert.Throws<Exception>(() => Buyer().PostDZFPBillInfo(serial, "", "", "", "", "", pay, "", "", "", "", "", "S" + serial));

            Assert.StartsWith("获取电子发票失败：购方名称不能为空[-1]", ex.Message);
            Assert.Equal(1, PublicFuction.CNullToInt(Query("select IsCanceled from Wygl_Charge_ChargePayment where ID=@p0", pay).Rows[0][0]));
            DataRow reversal = Query("select ChargePaid, SubjectCode, IsCanceled from Wygl_Charge_ChargePayment where RefPaymentID=@p0", pay).Rows[0];
            Assert.Equal(-106m, PublicFuction.CNullToDec(reversal["ChargePaid"]));
            Assert.Equal("300125", reversal["SubjectCode"]);
            Assert.Equal(0, PublicFuction.CNullToInt(reversal["IsCanceled"]));
            DataRow charge = Query("select d.PaidChargeSum, d.IsPaid from Wygl_Charge_CustomerChargeDetail d join Wygl_Charge_ChargePayment p on p.ChargeDetailID=d.ID where p.ID=@p0", pay).Rows[0];
            Assert.Equal(0m, PublicFuction.CNullToDec(charge["PaidChargeSum"]));
            Assert.Equal(0, PublicFuction.CNullToInt(charge["IsPaid"]));
            Assert.Null(Platform.FindBySerial(serial));
            Assert.Equal(0, Query("select ID from Wygl_Charge_PaymentHelp where SessionID=@p0", "S" + serial).Rows.Count);
            Assert.Equal(0, PublicFuction.CNullToInt(Query("select IsBill from Bill_DzBillInfo where OrderNo=@p0", serial).Rows[0][0]));
        }

        // Providers 1-7 (XML front service, A9, CxfServerKp, TCIS, WH, SZ Aisino, "51") issue the invoice of a
        // payment's lines (procedure Charge_Bill_DisplayForDZFP) for the seller that the tax setting of its estate names
        // (TCIS knows the seller by the application that asks); the bill is booked on the payment, and providers 2-7
        // record the request as issued (Bill_DzBillInfo), all but TCIS with its lines (Bill_DzBillInfoDetail).
        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        [InlineData(4)]
        [InlineData(5)]
        [InlineData(6)]
        [InlineData(7)]
        public void WebServiceProvidersIssueThePaymentsInvoice(int provider)
        {
            SetParam("3035200605", "8", provider.ToString());
            if (provider == 1) SetParam("3035200605", "5", qz.Value.Url);
            if (provider == 4) SetParam("3035200605", "5", tcis.Value.Url);
            if (provider == 7)
            {
                SetParam("3035200605", "5", inv51.Value.Url);
                inv51.Value.Register("91440300MA5SELLER1", "app-0001app-0001", "abcdefghijklmnop");
            }
            string pay = SellerPayment();
            string seller = provider == 4 ? "91" + Platform.Digits("NSRSBH" + "app-0001app-0001", 16) : "91440300MA5SELLER1";
            int before = Platform.CountIssued(seller);

            Buyer().PostDZFPBillInfo(Serial(), "张三", "", "", "", "", pay, "", "", "", "", "", "");

            Assert.Equal(before + 1, Platform.CountIssued(seller));
            DataRow paid = Query("select BillNo, BillCode, DzID from Wygl_Charge_ChargePayment where ID=@p0", pay).Rows[0];
            Assert.Equal("张三", Platform.FindByNumber((string)paid["BillCode"], (string)paid["BillNo"]).BuyerName);
            Assert.Equal(106m, PublicFuction.CNullToDec(Query("select BillFund from Bill_BillUsed where BillNum=@p0 and BillCode=@p1", paid["BillNo"], paid["BillCode"]).Rows[0][0]));
            if (provider == 1) return;
            long dz = PublicFuction.CNullToInt64(paid["DzID"]);
            Assert.Equal(1, PublicFuction.CNullToInt(Query("select IsBill from Bill_DzBillInfo where ID=@p0", dz).Rows[0][0]));
            if (provider != 4) // TCIS keeps no lines
                Assert.Equal(100m, PublicFuction.CNullToDec(Query("select sum(NotTaxAmount) from Bill_DzBillInfoDetail where DzID=@p0", dz).Rows[0][0]));
        }

        // Setting 303534094/1 = 1: a charge item with a seller of its own (Wygl_System_ChargeItemTaxSetting) is
        // invoiced for that seller instead of its estate's.
        [Fact]
        public void ChargeItemsOwnSellerIssuesItsInvoice()
        {
            SetParam("3035200605", "8", "3");
            SetParam("303534094", "1", "1");
            try
            {
                string pay = SellerPayment();
                Exec("insert into Wygl_System_ChargeItemTaxSetting (ChargeItemID, CompanyName, TaxNo) select ChargeItemID, '停车公司', '91440300MA5ITEM001' from Wygl_Charge_ChargePayment where ID=@p0", pay);
                int before = Platform.CountIssued("91440300MA5ITEM001");

                Buyer().PostDZFPBillInfo(Serial(), "张四", "", "", "", "", pay, "", "", "", "", "", "");

                Assert.Equal(before + 1, Platform.CountIssued("91440300MA5ITEM001"));
            }
            finally { SetParam("303534094", "1", "0"); }
        }

        // An invoiced payment is red-flushed: the provider reverses the original invoice (Nuonuo, 13, knows it from the
        // payment, which carries it), the payment is reversed by a negative copy carrying the red invoice, and the cashier
        // gets "" back.
        [Theory]
        [InlineData(8)]
        [InlineData(13)]
        public void InvoicedBillIsRedFlushed(int provider)
        {
            SetParam("3035200605", "8", provider.ToString());
            string serial = Serial(), pay = SellerPayment();
            Buyer().PostDZFPBillInfo(serial, "郑一", "", "", "", "", pay, "", "", "", "", "", "");
            IssuedInvoice blue = Platform.FindBySerial(serial);

            string error = Buyer().PostDZFPBillInfo(blue.InvoiceNo, blue.InvoiceCode, "郑一", "冲红", pay, "", "郑一", "", "", "");

            Assert.Equal("", error);
            Assert.True(blue.Reversed);
            Assert.Equal(1, PublicFuction.CNullToInt(Query("select IsCanceled from Wygl_Charge_ChargePayment where ID=@p0", pay).Rows[0][0]));
            DataRow back = Query("select BillNo, BillCode, ChargePaid, Remark from Wygl_Charge_ChargePayment where RefPaymentID=@p0", pay).Rows[0];
            IssuedInvoice red = Platform.FindByNumber((string)back["BillCode"], (string)back["BillNo"]);
            Assert.True(red.Red);
            Assert.Equal(-106m, red.Amount);
            Assert.Equal("91440300MA5SELLER1", red.SellerTaxNo);
            Assert.Equal(-106m, PublicFuction.CNullToDec(back["ChargePaid"]));
            Assert.Equal("冲红", back["Remark"]);
        }

        // Error path: a red flush that the provider refuses (BaiWang, 10, knows no such original invoice) reaches the
        // cashier as the provider's message, and the payment stays live.
        [Fact]
        public void RefusedRedFlushIsReported()
        {
            SetParam("3035200605", "8", "10");
            string pay = SellerPayment();

            string error = Buyer().PostDZFPBillInfo("99999999", "0000", "郑一", "冲红", pay, "", "郑一", "", "", "");

            Assert.StartsWith("原发票不存在", error);
            Assert.Equal(0, PublicFuction.CNullToInt(Query("select IsCanceled from Wygl_Charge_ChargePayment where ID=@p0", pay).Rows[0][0]));
        }

        // Error path: a new invoice that the provider refuses (no buyer name) is reported and nothing is booked, for LeShui
        // (11, invoice kind 1) and BaiWang (10) alike.
        [Theory]
        [InlineData(11)]
        [InlineData(10)]
        public void RefusedExchangeIsReported(int provider)
        {
            SetParam("3035200605", "8", provider.ToString());
            string serial = Serial();

            var ex = Assert.Throws<Exception>(() => Buyer().ChargeDzBill(serial, "", "", "", "", "", SellerPayment(), "", "", "", "", "DZ", "", "", "", "DZ", "",
                "1", "DZ", "", "", "1", "0", 0, 1, "", 0, ""));

            Assert.StartsWith("购方名称不能为空", ex.Message);
            Assert.Equal(0, Query("select ID from Bill_BillProcess where Fpqqlsh=@p0", serial).Rows.Count);
        }

        // A source bill is exchanged for an invoice with reversal: the reversing invoice (Nuonuo knows the source from
        // the payment, which carries it) and the new invoice are issued under two serials, the new bill is booked with the
        // source's amount, the source is marked changed and charged back by the reversing invoice, its payment moves to the
        // new bill, and the exchange is kept.
        [Fact]
        public void BillWithReversalIssuesTwoInvoices()
        {
            SetParam("3035200605", "8", "13");
            string serial = Serial(), pay = SellerPayment();
            IssuedInvoice source = Platform.Issue(Serial(), "91440300MA5SELLER1", "冯二", null, null, 106m);
            Exec("insert into Bill_BillUsed (BillType, BillNum, BillCode, BillTitle, BillFund) values ('DZ', @p0, @p1, '冯二', 106)", source.InvoiceNo, source.InvoiceCode);
            Exec("update Wygl_Charge_ChargePayment set BillType='DZ', BillNo=@p0, BillCode=@p1 where ID=@p2", source.InvoiceNo, source.InvoiceCode, pay);
            int before = Platform.CountIssued("91440300MA5SELLER1");

            Buyer().ChargeDzBill(serial, "冯二", "", "", "", "", pay, "", "", "", "", "DZ", source.InvoiceNo, source.InvoiceCode, "", "DZ", "",
                "1", "DZ", "", "", "1", "0", 0, 1, "", 1, "");

            Assert.Equal(before + 2, Platform.CountIssued("91440300MA5SELLER1"));
            Assert.True(source.Reversed);
            IssuedInvoice dest = Platform.FindBySerial(serial);
            Assert.Equal(106m, dest.Amount);
            DataRow bill = Query("select BillTitle, BillFund, BillPDFUrl from Bill_BillUsed where BillType='DZ' and BillNum=@p0 and BillCode=@p1", dest.InvoiceNo, dest.InvoiceCode).Rows[0];
            Assert.Equal("冯二", bill["BillTitle"]);
            Assert.Equal(106m, PublicFuction.CNullToDec(bill["BillFund"]));
            Assert.Equal(dest.PdfUrl, bill["BillPDFUrl"]);
            DataRow sour = Query("select IsChange, ChargeBackBillNum, ChargeBackBillCode from Bill_BillUsed where BillNum=@p0 and BillCode=@p1", source.InvoiceNo, source.InvoiceCode).Rows[0];
            Assert.Equal(1, PublicFuction.CNullToInt(sour["IsChange"]));
            Assert.True(Platform.FindByNumber((string)sour["ChargeBackBillCode"], (string)sour["ChargeBackBillNum"]).Red);
            Assert.Equal(dest.InvoiceNo, Query("select BillNo from Wygl_Charge_ChargePayment where ID=@p0", pay).Rows[0][0]);
            Assert.Equal(1, Query("select ID from Bill_BillProcess where Fpqqlsh=@p0 and DestBillNum=@p1", serial, dest.InvoiceNo).Rows.Count);
        }

        // With a provider that only accepts the requests (LeShui, invoice kind 1), the source is reversed and the new
        // invoice requested, and the exchange is kept under the new request's serial (state 3) for the retry to finish.
        [Fact]
        public void AcceptedExchangeIsKeptForTheRetry()
        {
            SetParam("3035200605", "8", "11");
            string serial = Serial();
            IssuedInvoice source = Platform.Issue(Serial(), "", "冯三", null, null, 106m);

            Buyer().ChargeDzBill(serial, "冯三", "", "", "", "", "", "", "", "", "", "DZ", source.InvoiceNo, source.InvoiceCode, "", "DZ", "",
                "1", "DZ", "", "", "1", "0", 0, 1, "", 1, "");

            Assert.True(source.Reversed);
            Assert.Equal("冯三", Platform.FindBySerial(serial).BuyerName);
            DataRow kept = Query("select SourBillNum, SourBillCode, BillProcessState, DestBillNum from Bill_BillProcess where Fpqqlsh=@p0", serial).Rows[0];
            Assert.Equal(source.InvoiceNo, kept["SourBillNum"]);
            Assert.Equal(source.InvoiceCode, kept["SourBillCode"]);
            Assert.Equal(3, PublicFuction.CNullToInt(kept["BillProcessState"]));
            Assert.Equal(DBNull.Value, kept["DestBillNum"]);
        }

        // A TCIS reversal takes a token, files the red invoice, finds it in the red list and fetches its link.
        [Fact]
        public void TcisReversesAnInvoice()
        {
            SetParam("3035200605", "5", tcis.Value.Url);
            SetParam("3035200625", "1", "1");
            IssuedInvoice blue = Platform.Issue(Serial(), "", "卫三", null, null, 100m);

            TCISDZFPResponse red = new BillTax(blue.InvoiceNo, blue.InvoiceCode, "", "", "").PostDZFPBillInfoTCIS("卫三", "", "", "");

            Assert.Equal("3", red.code);
            Assert.True(blue.Reversed);
            IssuedInvoice issued = Platform.FindByNumber(red.@object.fpdm, red.@object.fphm);
            Assert.True(issued.Red);
            Assert.Equal(issued.PdfUrl, red.url);
        }

        // The link of a WH invoice is signed anew: the stored draft answer is replayed, signed with the
        // taxpayer's certificate (files under WHinterface, named by settings 3035200605/11-13) and sent to the signing
        // service, whose signed answer gives the link written to the bill.
        [Fact]
        public void WhInvoiceLinkIsSignedAgain()
        {
            const string tax = "914201000000WH0001";
            string dir = AppDomain.CurrentDomain.BaseDirectory + "WHinterface"; // joined as the code joins it
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "wh.pfx"), Convert.FromBase64String(WhPfx));
            File.WriteAllText(Path.Combine(dir, "wh.cer"), WhCer);
            File.WriteAllText(Path.Combine(dir, "trust.txt"), WhCer);
            SetParam("3035200605", "8", "5");
            SetParam("3035200605", "11", "wh.cer");
            SetParam("3035200605", "12", "wh.pfx");
            SetParam("3035200605", "13", "trust.txt");
            string serial = Serial();
            string draftRequest = "<REQUEST_FPKJ><FPQQLSH>" + serial + "</FPQQLSH><GHFMC>褚五</GHFMC><JSHJ>106</JSHJ><HJJE>100</HJJE><HJSE>6</HJSE><FP_KJMXS><FP_KJMX/></FP_KJMXS></REQUEST_FPKJ>";
            string draftAnswer = new WyglClass.IEInvWebService.IEInvWebService().eiInterface("<interface><globalInfo><userName>" + tax + "</userName></globalInfo><Data><content>"
                + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(draftRequest)) + "</content></Data></interface>");
            IssuedInvoice inv = Platform.FindBySerial(serial);
            Exec("insert into Bill_DzBillInfo (OrderNo, Fpqqlsh, TaxNo, IsBill, Remark, Xml1, Xml2, Xml3) values (@p0, @p0, @p1, 1, '', @p2, @p3, '')",
                serial, tax, draftAnswer, "<REQUEST_FPQZ class=\"REQUEST_FPQZ\"><FPQZ_FPT class=\"FPQZ_FPT\"><FPQQLSH>" + serial + "</FPQQLSH>");
            Exec("insert into Bill_BillUsed (BillType, BillNum, BillCode) values ('DZ', @p0, @p1)", inv.InvoiceNo, inv.InvoiceCode);
            long id = PublicFuction.CNullToInt64(Query("select max(ID) from Bill_BillUsed").Rows[0][0]);

            string url = new BillTax().GetPDF(serial, id);

            Assert.Equal(inv.PdfUrl, url);
            Assert.Equal(url, Query("select BillPDFUrl from Bill_BillUsed where ID=@p0", id).Rows[0][0]);
        }

        // The WH service tells how many blank invoices the taxpayer of setting 3035200605/6 has left; one issued
        // leaves one fewer.
        [Fact]
        public void WhRemainingInvoicesAreCounted()
        {
            const string tax = "914201000000WH0002";
            SetParam("3035200605", "6", tax);
            int before = new BillTax().WHHZMDDRemainder();
            Platform.Issue(Serial(), tax, "褚六", null, null, 10m);

            int after = new BillTax().WHHZMDDRemainder();

            Assert.True(before > 0);
            Assert.Equal(before - 1, after);
        }

        // a throwaway self-signed taxpayer certificate for the WH tests; the pfx password is the tax number's last 10 characters
        const string WhCer = "-----BEGIN CERTIFICATE-----\nMIICLjCCAZegAwIBAgIUHOY5b+6Tv1HQNPvYoXoWIvatIuwwDQYJKoZIhvcNAQELBQAwKTEnMCUGA1UEAwweV0ggdGF4cGF5ZXIgOTE0MjAxMDAwMDAwV0gwMDAxMB4XDTI2MTIxNDAwMDgyOFoXDTM2MTIxMTAwMDgyOFowKTEnMCUGA1UEAwweV0ggdGF4cGF5ZXIgOTE0MjAxMDAwMDAwV0gwMDAxMIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQDPImH0DxuAdxqDr7VT31mfcONXlzdN+HuanVvIQnM/kENnh+oHz8PuIhTH+BJCLObuVTaZkuxARBNnSS2DVcQYALwilT8iji3XKEdsbKLYbKtjZqGzIjbwjyzeucIQjY9Sw14iLSDF5otIsxOMvj033E118QDKf25dTJFFKRFMhwIDAQABo1MwUTAdBgNVHQ4EFgQUyoFZOeQVS+veZDkGXl1jGzB/z1wwHwYDVR0jBBgwFoAUyoFZOeQVS+veZDkGXl1jGzB/z1wwDwYDVR0TAQH/BAUwAwEB/zANBgkqhkiG9w0BAQsFAAOBgQAnBkqW2spaZH05IbZyT2yTN10AOqBKeju/EV2F0LV8o0Q0RTNBOMQYnOHbWVqvkHjAH+cePHHD6Zlif7LgRdtgRpJoyy2Atiq3amObNM/M+zvmlFXzFGfMuh5IkWjKOhxctXfuNa+qlHWKiSy5FWk6nMJ7YSVRyB1+7tHhm3P0UQ==\n-----END CERTIFICATE-----\n";
        const string WhPfx = "MIIGKQIBAzCCBe8GCSqGSIb3DQEHAaCCBeAEggXcMIIF2DCCAtcGCSqGSIb3DQEHBqCCAsgwggLEAgEAMIICvQYJKoZIhvcNAQcBMBwGCiqGSIb3DQEMAQMwDgQI8bwSu2zjXTECAggAgIICkOJJcpIwlK+e+oRkrGnGamNF/eZ6qYTCQvtst9aPa3Q1Au8afDzaFC32h8sAJeDCmJIjrnhoikLyhq7hVIV9jFk+vm0SqXgESBPJHyK2k4tu9S0QDF7uWF9VbzdTTtCa/h7mztrD89zT8W3CC7bQqakZNBBz5cFnxeN+CEqqiyVvIrRUFiCGLcm+FqEWeOj2rGq3yAOqMetiWb4taCXzFMpo/vx8oi+fSbhW3XWkJ/9Ogw8Gk9e800LNQe2sb2UZqxw+pyE4QaGOurlvD/tyKV6VIPj6S5aj4Q77Ce+AiwQOxP9KZBQorK40F/mvJeZMOSmrGfpQAERtz7mowIn6d6wJsEECDPLvctN7N4EsYY9xLPsVvDT7+3QTUr7yt5hIhdzH8868nUl5xe0tzXeE1VI4Ozt/OO3ijMKNPZmCUGmXxsYCsSAigWYA1TcBeeBiZxRWvoQUFQzqZiQjLspyCJ0vnUXMlNBPpN5yQ8PPM4j68ilA+g6n68POBcEt6zf9WX4oF1jKhBkuALQkdQtTIpze5+vWu62YElTQfWIBLPdlwO5PqN0tNOqiRFPHMBU671xvPC1rNlJCLgNjk1XCVOACElkcS58VHHBqCb+xPgEAeuaeABKIU5JhwKLcqzn+U+BPHTTcgz4fYPc3dbGLX5PJExsKGaIa5g4DRZwLm0tTLt/j6Be0dUqgiKpZ3LK6xmj0IeZc4xL3ZVDrRmRq7DlGHr3btZAY/VyhsehT3hOeXru1NlJjWmB+degQm0v1a+9COR5F05I6z6N2hTG893qsWUtiAVmbHNwe8+AvqJOreLRuPnBA6811T7edtut7zPXextDkTw2/+433eOZZZpOHj6Ikn8Y/zaRynzs6ldhLMIIC+QYJKoZIhvcNAQcBoIIC6gSCAuYwggLiMIIC3gYLKoZIhvcNAQwKAQKgggKmMIICojAcBgoqhkiG9w0BDAEDMA4ECONQN4szXvYTAgIIAASCAoAesskVfpBlLby5B9c6T0YrE7ms78MLSJUc9wCAFt3qCXDOH/gv15mmzy177XHiXONcXQJgp0tlFInD+ZmVwiRdEBeqFsqH2KO+MztI/Wb5+sCmpmmptforeJoUUlnlnyxkxDGStmLNlRXAQLw3NtpsUEaPCDl5IAQNucWiJQHE/0D1T5hW/MbHAIZTvJxAXbJkybFbHjJCNNmikrmFlZgmLOouBdPyCxqajPYnvm9YAJ2xulKP9N/pdhG4aNxLb+DMtc+THb3KSTmEbKVbRCmvMyXYnggQhI/Cv/zqpitBZGzkrAwaRX9gN4lgzUBGc36IWYXZ9Cy317q3nXAwOYvz47xkbvVaH8IsAYe0Wuozbcr0wMUCoibqQhyuq+Sy3geO/SvP9hZGMXCMowaahwguauBb3UwjADMbTxLZfIzKQOiJ466eNzpVVjYuGIng+pv3CsharYNwonwtU8oLTIMTPcwsz1nrwq8PXeiCrgeGKEZi0usq2EFMDHT4tOoOv07vAtqGrz1V1fNsUWfSbXYm/RjQgAFLnrT4aA5n9oTOUlfm0h2zyByNKJpSte/Z41ULOpif+VQ2z3uAcrpOEhFMnme2EScDgVZTdSPAQfOhX3OkcHZxJGN/8kk01v1A6+06Bnl1chmZgLOKovQ0alz7IIjBNTfahT8u5we3SZtKD4qQKYFqT8MQ32Boq+py85Tg6Not+4v3ZpmdfvmJz7eu0cGfTXCI2BCDE4bPrpsFe/UOnEbxKapHxyKMK39QJAnQXHTKh0JrmmQfrc0DIuutIPtMrFJm4zhD8EIeLa+USubo8CdYCF9y520JuCLt7UtPxtL6/5eke/ICaYXZQQ0+MSUwIwYJKoZIhvcNAQkVMRYEFDETGAQEpIjddclWSIgUi1uzbZ89MDEwITAJBgUrDgMCGgUABBTJEU/1rtkiO4gm37oJ2wKfHrfFBgQIRZUdJziz4BkCAggA";

        // The scheduled retry (company 45: its own database) asks TCIS for its failed requests: a reversal whose red
        // invoice it finds is booked on the bill (links, title, request marked issued); a blue invoice it finds is booked
        // on the payment of the request.
        [Fact]
        public void RetryJobBooksAReversalTheProviderIssued()
        {
            SetParam("3035200605", "5", tcis.Value.Url);
            Exec("delete from System_Company");
            Exec("insert into System_Company (CompanyID, CompanyName) values (45, '物业')");
            Exec("delete from Bill_BillBookSerailRule where DZTaxType=1");
            Exec("insert into Bill_BillBookSerailRule (BillType, DZTaxType) values ('DZ', 1)");
            IssuedInvoice blue = Platform.Issue(Serial(), "", "蒋四", null, null, 100m);
            new BillTax(blue.InvoiceNo, blue.InvoiceCode, "", "", "").PostDZFPBillInfoTCIS("蒋四", "", "", "");
            IssuedInvoice red = Platform.FindBySerial("ZF" + blue.InvoiceCode + blue.InvoiceNo);
            Exec("insert into Bill_BillUsed (BillType, BillNum, BillCode) values ('DZ', @p0, @p1)", red.InvoiceNo, red.InvoiceCode);
            string order = Serial();
            Exec("insert into Bill_DzBillInfo (OrderNo, Fpqqlsh, BillIdentity, TaxNo, IsBill, Remark, CustomerName, ChargePaymentID, ChargePreID) values (@p0, @p1, @p2, '', 0, '对应正数发票代码', '蒋四', '', '')",
                order, blue.InvoiceNo, blue.InvoiceCode);
            string pay = SellerPayment(), blueOrder = Serial();
            IssuedInvoice later = Platform.Issue(blueOrder, "", "蒋五", null, null, 106m);
            Exec("insert into Bill_DzBillInfo (OrderNo, Fpqqlsh, TaxNo, IsBill, Remark, CustomerName, ChargePaymentID, ChargePreID) values (@p0, '', '', 0, '', '蒋五', @p1, '')",
                blueOrder, pay);

            try { new BillTax().FailBillInput(); }
            finally { Exec("delete from System_Company"); }

            Assert.Equal(1, PublicFuction.CNullToInt(Query("select IsBill from Bill_DzBillInfo where OrderNo=@p0", blueOrder).Rows[0][0]));
            Assert.Equal(later.InvoiceNo, Query("select BillNo from Wygl_Charge_ChargePayment where ID=@p0", pay).Rows[0][0]);
            DataRow booked = Query("select BillTitle, BillPDFUrl, BillFund from Bill_BillUsed where BillNum=@p0 and BillCode=@p1", later.InvoiceNo, later.InvoiceCode).Rows[0];
            Assert.Equal("蒋五", booked["BillTitle"]);
            Assert.Equal(later.PdfUrl, booked["BillPDFUrl"]);
            Assert.Equal(106m, PublicFuction.CNullToDec(booked["BillFund"]));

            Assert.Equal(1, PublicFuction.CNullToInt(Query("select IsBill from Bill_DzBillInfo where OrderNo=@p0", order).Rows[0][0]));
            DataRow bill = Query("select BillPDFUrl, BillTitle, BillOrderNo from Bill_BillUsed where BillNum=@p0 and BillCode=@p1", red.InvoiceNo, red.InvoiceCode).Rows[0];
            Assert.Equal(red.PdfUrl, bill["BillPDFUrl"]);
            Assert.Equal("蒋四", bill["BillTitle"]);
            Assert.Equal(order, bill["BillOrderNo"]);
        }

        // The retry on one partition's database (company 172 runs it for each) takes the failed requests of the last
        // ten days that are at least a minute old, and books the invoice the provider issued under each order on its payment.
        [Fact]
        public void PartitionRetryBooksTheInvoicesOfRecentFailedRequests()
        {
            SetParam("3035200605", "8", "11");
            Exec("delete from Bill_BillBookSerailRule where DZTaxType=1");
            Exec("insert into Bill_BillBookSerailRule (BillType, DZTaxType) values ('DZ', 1)");
            string recent = Serial(), old = Serial(), pay = SellerPayment(), oldPay = SellerPayment();
            IssuedInvoice inv = Platform.Issue(recent, "", "蒋六", null, null, 106m);
            Platform.Issue(old, "", "蒋六", null, null, 106m);
            Exec("insert into Bill_DzBillInfo (OrderNo, Fpqqlsh, IsBill, InvType, Remark, CustomerName, ChargePaymentID, ChargePreID, CreateDate) values (@p0, @p0, 0, 1, '', '蒋六', @p1, '', DATEADD(minute, -5, GETDATE()))", recent, pay);
            Exec("insert into Bill_DzBillInfo (OrderNo, Fpqqlsh, IsBill, InvType, Remark, CustomerName, ChargePaymentID, ChargePreID, CreateDate) values (@p0, @p0, 0, 1, '', '蒋六', @p1, '', DATEADD(day, -11, GETDATE()))", old, oldPay);
            // An earlier request whose estate keeps its own method (13) and that has no key fails alone: the next request
            // is still retried, by the method the system sets.
            string own = SellerPayment(), ownOrder = Serial();
            Exec("delete from CRM_HouseInfo where ID = 9602");
            Exec("insert into CRM_HouseInfo (ID, HouseName, DepartmentID) values (9602, '税务二区', 'D9602')");
            Exec("delete from System_Department where ID = 'D9602'");
            Exec("insert into System_Department (DepartmentID, DepartmentName, ID) values ('T9602', '税务二司', 'D9602')");
            Exec("delete from Wygl_System_TaxSetting where DepartmentID = 'T9602'");
            Exec("insert into Wygl_System_TaxSetting (DepartmentID, CompanyName, TaxNo, DzfpType) values ('T9602', '税务二司', '91440300MA5SELLER2', '13')");
            Exec("update Wygl_Charge_ChargePayment set PrecinctID = 9602 where ID = @p0", own);
            Exec("insert into Bill_DzBillInfo (OrderNo, Fpqqlsh, IsBill, InvType, Remark, CustomerName, ChargePaymentID, ChargePreID, CreateDate) values (@p0, @p0, 0, 1, '', '蒋七', @p1, '', DATEADD(minute, -6, GETDATE()))", ownOrder, own);

            using (var cnn = new SqlConnection(PublicFuction.Decrypt(ConfigurationManager.AppSettings["ConnectionString"])))
                new BillTax().FailBillInput(cnn, 0);

            Assert.Equal(1, PublicFuction.CNullToInt(Query("select IsBill from Bill_DzBillInfo where OrderNo=@p0", recent).Rows[0][0]));
            Assert.Equal(inv.InvoiceNo, Query("select BillNo from Wygl_Charge_ChargePayment where ID=@p0", pay).Rows[0][0]);
            Assert.Equal("蒋六", Query("select BillTitle from Bill_BillUsed where BillNum=@p0 and BillCode=@p1", inv.InvoiceNo, inv.InvoiceCode).Rows[0][0]);
            Assert.Equal(0, PublicFuction.CNullToInt(Query("select IsBill from Bill_DzBillInfo where OrderNo=@p0", old).Rows[0][0]));
            Assert.Equal(0, PublicFuction.CNullToInt(Query("select IsBill from Bill_DzBillInfo where OrderNo=@p0", ownOrder).Rows[0][0]));
            Assert.Equal("", PublicFuction.CNullToStr(Query("select BillNo from Wygl_Charge_ChargePayment where ID=@p0", oldPay).Rows[0][0]));
        }

        // A payment and a prepayment are red-flushed against the reversing invoice: negative copies carry its number,
        // the rows leave the live ones and the prepayment balance goes down; a payment already flushed, and a prepayment
        // whose flush would leave the balance below zero, are refused as "电子发票红冲失败"/"电子发票无法红冲".
        [Fact]
        public void PaymentAndPrepaymentAreRedFlushed()
        {
            string pay = SellerPayment();
            Exec("delete from Wygl_Charge_PrePayment where CustomerID=96019");
            Exec("insert into Wygl_Charge_PrePayment (CustomerID, HouseID, ChargeItemID, Balance) values (96019, 9601, 1, 50)");
            Exec("insert into Wygl_Charge_PrePaymentDetail (CustomerID, HouseID, ChargeItemID, OccurBalance, IsCanceled) values (96019, 9601, 1, 50, 0)");
            Exec("insert into Wygl_Charge_PrePaymentDetail (CustomerID, HouseID, ChargeItemID, OccurBalance, IsCanceled) values (96019, 9601, 1, 30, 0)");
            DataTable pres = Query("select ID from Wygl_Charge_PrePaymentDetail where CustomerID=96019 order by ID desc");
            string later = pres.Rows[0][0].ToString(), first = pres.Rows[1][0].ToString();
            var bt = new BillTax();

            bt.PaymentCorrect(7, pay, "冲红", "00000001", "144031900111", "DZ");
            bt.PrePaymentCorrect(7, first, "冲红", "DZ", "00000001", "144031900111");

            DataRow back = Query("select BillNo, BillCode, ChargePaid from Wygl_Charge_ChargePayment where RefPaymentID=@p0", pay).Rows[0];
            Assert.Equal("00000001", back["BillNo"]);
            Assert.Equal(-106m, PublicFuction.CNullToDec(back["ChargePaid"]));
            Assert.Equal(1, PublicFuction.CNullToInt(Query("select IsCanceled from Wygl_Charge_ChargePayment where ID=@p0", pay).Rows[0][0]));
            DataRow preBack = Query("select BillNum, OccurBalance from Wygl_Charge_PrePaymentDetail where RefPrePaymentID=@p0", first).Rows[0];
            Assert.Equal("00000001", preBack["BillNum"]);
            Assert.Equal(-50m, PublicFuction.CNullToDec(preBack["OccurBalance"]));
            Assert.Equal(0m, PublicFuction.CNullToDec(Query("select Balance from Wygl_Charge_PrePayment where CustomerID=96019").Rows[0][0]));
            var again = Assert.Throws<Exception>(() => bt.PaymentCorrect(7, pay, "冲红", "00000001", "144031900111", "DZ"));
            Assert.Equal("电子发票红冲失败：款项不存在或已冲销，不能红冲", again.Message);
            var negative = Assert.Throws<Exception>(() => bt.CheckPreCorrect(later, 0));
            Assert.Equal("电子发票红冲失败：冲销此笔流水将导致预收款余额为负！", negative.Message);
        }

        // The CxfServerKp service is asked for an invoice by request serial, or by order number when no serial is known.
        [Fact]
        public void StatusQueryFindsTheIssuedInvoice()
        {
            SetParam("3035200605", "8", "13");
            string serial = Serial();
            Buyer().PostDZFPBillInfo(serial, "吴十", "", "", "", "", "", "", "", "", "", "", "");
            IssuedInvoice inv = Platform.FindBySerial(serial);

            QueryElectricKpResult bySerial = new BillTax().QueryElectricKp("abcdefghijklmnop", serial, "", 0);
            QueryElectricKpResult byOrder = new BillTax().QueryElectricKp("abcdefghijklmnop", "", serial, 0);

            Assert.Equal("success", bySerial.result);
            Assert.Equal(inv.InvoiceNo, bySerial.list[0].c_fphm);
            Assert.Equal(inv.InvoiceCode, byOrder.list[0].c_fpdm);
            Assert.Equal("failure", new BillTax().QueryElectricKp("abcdefghijklmnop", "", "X" + serial, 0).result);
        }

        // The "51" service is asked for an invoice by the estate's tax number and the request serial.
        [Fact]
        public void Invoice51StatusQueryFindsTheIssuedInvoice()
        {
            SetParam("3035200605", "8", "7");
            SetParam("3035200605", "5", inv51.Value.Url);
            inv51.Value.Register("91440300MA5SELLER1", "app-0001app-0001", "abcdefghijklmnop");
            string serial = Serial(), pay = SellerPayment();
            Buyer().PostDZFPBillInfo(serial, "吴十一", "", "", "", "", pay, "", "", "", "", "", "");
            IssuedInvoice inv = Platform.FindBySerial("91440300MA5SELLER1" + serial);

            DZFPResponse found = new BillTax().QueryElectricKp51(9601, "91440300MA5SELLER1", "", serial, 0);

            Assert.Equal(0, found.ReturnCode);
            Assert.Equal(inv.InvoiceNo, found.BillNum);
            Assert.Equal(inv.InvoiceCode, found.BillCode);
        }

        // PostBillInfo (deposits and prepayments with a typed invoice): the invoice of the kind asked for is issued through
        // BaiWang or GuoXin and booked on the prepayment; the bill's ID comes back.
        [Theory]
        [InlineData(10)]
        [InlineData(12)]
        public void TypedInvoiceIsIssuedAndBooked(int provider)
        {
            SetParam("3035200605", "8", provider.ToString());
            string serial = Serial();
            Exec("insert into Wygl_Charge_PrePaymentDetail (CustomerID, HouseID, ChargeItemID, OccurBalance, IsCanceled) values (96012, 9601, 1, 80, 0)");
            string pre = Query("select max(ID) from Wygl_Charge_PrePaymentDetail").Rows[0][0].ToString();

            string billUsedID = Buyer().PostBillInfo(serial, "陈六", "", "", "", "", "", pre, "", "", "", "", "", 0, 2);

            IssuedInvoice inv = Platform.FindBySerial(serial);
            Assert.Equal("陈六", inv.BuyerName);
            DataRow bill = Query("select BillNum, BillFund from Bill_BillUsed where ID=@p0", billUsedID).Rows[0];
            Assert.Equal(inv.InvoiceNo, bill["BillNum"]);
            Assert.Equal(80m, PublicFuction.CNullToDec(bill["BillFund"]));
            Assert.Equal(inv.InvoiceNo, Query("select BillNum from Wygl_Charge_PrePaymentDetail where ID=@p0", pre).Rows[0][0]);
        }

        // The variant used by ChargeDao issues with the drawer names it is given and returns the booked bill.
        [Fact]
        public void InputSaveIssuesWithTheGivenDrawer()
        {
            SetParam("3035200605", "8", "13");
            string serial = Serial(), message;

            string pay = SellerPayment();

            DataTable saved = new BillTax().DZFPBillInputSave(serial, "赵六", "", "", "", "", pay, "", "钱七", "孙八", "周九", "", "", 0, 0, out message);

            IssuedInvoice inv = Platform.FindBySerial(serial);
            Assert.Equal("赵六", inv.BuyerName);
            Assert.Equal("钱七", inv.Drawer);
            Assert.Equal("", message);
            Assert.Equal(inv.InvoiceNo, saved.Rows[0]["BillNum"]);
            Assert.Equal("赵六", Query("select BillTitle from Bill_BillUsed where ID=@p0", saved.Rows[0]["BillUsedID"]).Rows[0][0]);
            Assert.Equal(inv.InvoiceNo, Query("select BillNo from Wygl_Charge_ChargePayment where ID=@p0", pay).Rows[0][0]);
        }

        // Error path: the reason comes back in Message instead of an exception.
        [Fact]
        public void InputSaveReportsTheProviderMessage()
        {
            SetParam("3035200605", "8", "13");
            string serial = Serial(), message;

            DataTable saved = new BillTax().DZFPBillInputSave(serial, "", "", "", "", "", "", "", "", "", "", "", "", 0, 0, out message);

            Assert.Equal(0, saved.Rows.Count);
            Assert.StartsWith("购方名称不能为空[failure]", message);
        }

        // The link of an invoice issued and booked on a payment is fetched again from its provider (a provider library;
        // SZ Aisino's signing service, with the seller found through the bill's payment; the CxfServerKp query by order) and
        // written to the bill.
        [Theory]
        [InlineData(11)]
        [InlineData(6)]
        [InlineData(3)]
        public void PdfLinkIsFetchedAndStoredOnTheBill(int provider)
        {
            SetParam("3035200605", "8", provider.ToString());
            string serial = Serial(), pay = SellerPayment();
            Buyer().PostDZFPBillInfo(serial, "李四", "", "", "", "", pay, "", "", "", "", "", "");
            DataRow paid = Query("select BillNo, BillCode from Wygl_Charge_ChargePayment where ID=@p0", pay).Rows[0];
            IssuedInvoice inv = Platform.FindByNumber((string)paid["BillCode"], (string)paid["BillNo"]);
            long id = PublicFuction.CNullToInt64(Query("select ID from Bill_BillUsed where BillNum=@p0 and BillCode=@p1", inv.InvoiceNo, inv.InvoiceCode).Rows[0][0]);
            Exec("update Bill_BillUsed set BillJPGUrl='', BillPDFUrl='' where ID=@p0", id);

            string url = new BillTax().GetPDF(serial, id);

            Assert.Equal(inv.PdfUrl, url);
            Assert.Equal(url, Query("select BillPDFUrl from Bill_BillUsed where ID=@p0", id).Rows[0][0]);
        }

        // Re-issuing a failed reversal finds the invoice the provider did issue and books it: links and
        // serial on the bill, the request marked issued.
        [Fact]
        public void ReissueBooksAnInvoiceTheProviderIssued()
        {
            SetParam("3035200605", "8", "11");
            Exec("delete from Bill_BillBookSerailRule where DZTaxType=1");
            Exec("insert into Bill_BillBookSerailRule (BillType, DZTaxType) values ('DZ', 1)");
            string serial = Serial();
            Buyer().PostDZFPBillInfo(serial, "王五", "", "", "", "", "", "", "", "", "", "", "");
            IssuedInvoice inv = Platform.FindBySerial(serial);
            Exec("insert into Bill_BillUsed (BillType, BillNum, BillCode) values ('DZ', @p0, @p1)", inv.InvoiceNo, inv.InvoiceCode);
            Exec("insert into Bill_DzBillInfo (OrderNo, Fpqqlsh, IsBill, InvType, Remark, CustomerName, ChargePaymentID, ChargePreID) values (@p0, @p0, 0, 1, '对应正数发票代码:1号码:2', '王五', '', '')", serial);
            long dzID = PublicFuction.CNullToInt64(Query("select ID from Bill_DzBillInfo where OrderNo=@p0", serial).Rows[0][0]);

            new BillTax().BillInputAgain(dzID);

            Assert.Equal(1, PublicFuction.CNullToInt(Query("select IsBill from Bill_DzBillInfo where ID=@p0", dzID).Rows[0][0]));
            DataRow bill = Query("select BillPDFUrl, Fpqqlsh, BillTitle from Bill_BillUsed where BillNum=@p0 and BillCode=@p1", inv.InvoiceNo, inv.InvoiceCode).Rows[0];
            Assert.Equal(inv.PdfUrl, bill["BillPDFUrl"]);
            Assert.Equal(serial, bill["Fpqqlsh"]);
            Assert.Equal("王五", bill["BillTitle"]);
        }

        // Re-issuing a failed blue invoice finds the invoice the provider did issue under its order and books it on
        // the request's payment: bill with title, amount and link, payment carrying the number, request marked issued.
        [Fact]
        public void ReissueBooksAFailedInvoiceOnItsPayment()
        {
            SetParam("3035200605", "8", "11");
            Exec("delete from Bill_BillBookSerailRule where DZTaxType=1");
            Exec("insert into Bill_BillBookSerailRule (BillType, DZTaxType) values ('DZ', 1)");
            string serial = Serial(), pay = SellerPayment();
            IssuedInvoice inv = Platform.Issue(serial, "", "王七", null, null, 106m);
            Exec("insert into Bill_DzBillInfo (OrderNo, Fpqqlsh, IsBill, InvType, Remark, CustomerName, ChargePaymentID, ChargePreID) values (@p0, @p0, 0, 1, '', '王七', @p1, '')", serial, pay);
            long dzID = PublicFuction.CNullToInt64(Query("select ID from Bill_DzBillInfo where OrderNo=@p0", serial).Rows[0][0]);

            ReturnCode rc = new BillTax().BillInputAgain(dzID);

            Assert.Equal(100, rc.Code);
            Assert.Equal(1, PublicFuction.CNullToInt(Query("select IsBill from Bill_DzBillInfo where ID=@p0", dzID).Rows[0][0]));
            DataRow paid = Query("select BillType, BillNo, DzID from Wygl_Charge_ChargePayment where ID=@p0", pay).Rows[0];
            Assert.Equal("DZ", paid["BillType"]);
            Assert.Equal(inv.InvoiceNo, paid["BillNo"]);
            Assert.Equal(dzID, PublicFuction.CNullToInt64(paid["DzID"]));
            DataRow bill = Query("select BillTitle, BillFund, BillPDFUrl, BillOrderNo from Bill_BillUsed where BillNum=@p0 and BillCode=@p1", inv.InvoiceNo, inv.InvoiceCode).Rows[0];
            Assert.Equal("王七", bill["BillTitle"]);
            Assert.Equal(106m, PublicFuction.CNullToDec(bill["BillFund"]));
            Assert.Equal(inv.PdfUrl, bill["BillPDFUrl"]);
            Assert.Equal(serial, bill["BillOrderNo"]);
        }

        // Re-issuing the failed reversal of an exchange's source bill (its request refers to the exchange's order)
        // books the red invoice the provider issued: its bill with the source's title and negative amount, the exchange and
        // the source bill charged back by it, the request marked issued.
        [Fact]
        public void ReissueBooksTheReversalOfAnExchange()
        {
            SetParam("3035200605", "8", "11");
            Exec("delete from Bill_BillBookSerailRule where DZTaxType=1");
            Exec("insert into Bill_BillBookSerailRule (BillType, DZTaxType) values ('DZ', 1)");
            IssuedInvoice source = Platform.Issue(Serial(), "", "王八", null, null, 106m);
            string redOrder = Serial(), exchange = Serial();
            IssuedInvoice red = Platform.Issue(redOrder, "", "王八", source.InvoiceNo, source.InvoiceCode, 106m);
            Exec("insert into Bill_BillUsed (BillType, BillNum, BillCode, BillTitle, BillFund) values ('DZ', @p0, @p1, '王八', 106)", source.InvoiceNo, source.InvoiceCode);
            Exec("insert into Bill_BillProcess (SourBillType, SourBillNum, SourBillCode, DestBillType, BillProcessState, Fpqqlsh) values ('DZ', @p0, @p1, 'DZ', 3, @p2)",
                source.InvoiceNo, source.InvoiceCode, exchange);
            Exec("insert into Bill_DzBillInfo (OrderNo, Fpqqlsh, IsBill, InvType, Remark, RefOrderNo, CustomerName, ChargePaymentID, ChargePreID) values (@p0, @p0, 0, 1, @p1, @p2, '王八', '', '')",
                redOrder, "对应正数发票代码:" + source.InvoiceCode + "号码:" + source.InvoiceNo, exchange);
            long dzID = PublicFuction.CNullToInt64(Query("select ID from Bill_DzBillInfo where OrderNo=@p0", redOrder).Rows[0][0]);

            new BillTax().BillInputAgain(dzID);

            Assert.Equal(1, PublicFuction.CNullToInt(Query("select IsBill from Bill_DzBillInfo where ID=@p0", dzID).Rows[0][0]));
            DataRow bill = Query("select BillTitle, BillFund, BillPDFUrl from Bill_BillUsed where BillNum=@p0 and BillCode=@p1", red.InvoiceNo, red.InvoiceCode).Rows[0];
            Assert.Equal("王八", bill["BillTitle"]);
            Assert.Equal(-106m, PublicFuction.CNullToDec(bill["BillFund"]));
            Assert.Equal(red.PdfUrl, bill["BillPDFUrl"]);
            Assert.Equal(red.InvoiceNo, Query("select ChargeBackBillNum from Bill_BillUsed where BillNum=@p0 and BillCode=@p1", source.InvoiceNo, source.InvoiceCode).Rows[0][0]);
            Assert.Equal(red.InvoiceNo, Query("select OpposeBillNum from Bill_BillProcess where Fpqqlsh=@p0", exchange).Rows[0][0]);
        }

        // Tax-invoice books, their invoices and an invoice's lines are searched by the condition string
        // "key￡value§key￡value" (values URL-encoded) of a signed-in user.
        [Fact]
        public void TaxBillLinesAreSearchedByCondition()
        {
            WebHost.SignIn(7, "收银员", "c7");
            string title = "税票" + Serial();
            Exec("insert into Bill_BillTax (Title, BillCode, BeginBillNum, EndBillNum, IsCanceled) values (@p0, '144031900333', '00000001', '00000050', 0)", title);
            string book = Query("select ID from Bill_BillTax where Title=@p0", title).Rows[0][0].ToString();
            Exec("insert into Bill_BillTaxDetail (BillTaxID, BillNum, BillCode, IsCanceled) values (@p0, '00000003', '144031900333', 0)", book);
            Exec("insert into Bill_BillTaxDetail (BillTaxID, BillNum, BillCode, IsCanceled) values (@p0, '00000004', '144031900333', 1)", book);

            DataTable books = new BillTax().BillTaxSearch("Title￡" + System.Web.HttpUtility.UrlEncode(title) + "§IsCanceled￡0");
            DataTable invoices = new BillTax().BillTaxDetailSearch("BillTaxID￡" + book + "§IsCanceled￡0");

            Assert.Equal(book, ((DataRow)Assert.Single(books.Rows))["ID"].ToString());
            Assert.Equal("00000003", ((DataRow)Assert.Single(invoices.Rows))["BillNum"]);
            Exec("insert into Bill_BillTaxDetail_BillDetail (BillTaxDetailID) values (70001)");
            Exec("insert into Bill_BillTaxDetail_BillDetail (BillTaxDetailID) values (70001)");
            Exec("insert into Bill_BillTaxDetail_BillDetail (BillTaxDetailID) values (70002)");

            DataTable lines = new BillTax().BillTaxDetailBillDetailSearch("Title￡%E7%A8%8E§BillTaxDetailID￡70001");

            Assert.Equal(2, lines.Rows.Count);
        }

        // A tax-invoice book submitted for checking cannot be deleted ("code|message" in the ReturnCode); taken back,
        // an invoice of it and then the book with the rest are deleted.
        [Fact]
        public void TaxBookIsSubmittedThenDeletedWithItsInvoices()
        {
            WebHost.SignIn(7, "收银员", "c7");
            string title = "税票" + Serial();
            Exec("insert into Bill_BillTax (Title, IsCanceled) values (@p0, 0)", title);
            string book = Query("select ID from Bill_BillTax where Title=@p0", title).Rows[0][0].ToString();
            Exec("insert into Bill_BillTaxDetail (BillTaxID, BillNum) values (@p0, '00000001')", book);
            Exec("insert into Bill_BillTaxDetail (BillTaxID, BillNum) values (@p0, '00000002')", book);
            DataTable details = Query("select ID from Bill_BillTaxDetail where BillTaxID=@p0 order by ID", book);
            string one = details.Rows[0][0].ToString(), two = details.Rows[1][0].ToString();
            Exec("insert into Bill_BillTaxDetail_BillDetail (BillTaxDetailID) values (@p0)", two);
            var bt = new BillTax();

            Assert.Equal(100, bt.TaxSubmitCheck(book, "1").Code);
            ReturnCode refused = bt.TaxDelete(book);
            Assert.Equal(100, bt.TaxSubmitCheck(book, "0").Code);
            Assert.Equal(100, bt.TaxDetailDelete(one).Code);
            Assert.Equal(1, Query("select ID from Bill_BillTaxDetail where BillTaxID=@p0", book).Rows.Count);
            Assert.Equal(100, bt.TaxDelete(book).Code);

            Assert.Equal(-1, refused.Code);
            Assert.Equal("已提交审核，不能删除", refused.Summary);
            Assert.Equal(0, Query("select ID from Bill_BillTax where ID=@p0", book).Rows.Count);
            Assert.Equal(0, Query("select ID from Bill_BillTaxDetail where BillTaxID=@p0", book).Rows.Count);
            Assert.Equal(0, Query("select ID from Bill_BillTaxDetail_BillDetail where BillTaxDetailID=@p0", two).Rows.Count);
        }

        // Number, links and titles are written to the bill of that type, number and code only; a partition
        // number with no connection configured stops the update with an error.
        [Fact]
        public void InvoiceLinksAreWrittenToTheMatchingBill()
        {
            string num = Serial().Substring(0, 8);
            Exec("insert into Bill_BillUsed (BillType, BillNum, BillCode, BillTitle) values ('DZ', @p0, '144031900111', '旧')", num);
            Exec("insert into Bill_BillUsed (BillType, BillNum, BillCode, BillTitle) values ('DZ', @p0, '144031900222', '旧')", num);

            new BillTax().UpdateCodeJPG(num, "144031900111", "DZ", "", "http://x/a.jpg", "http://x/a.pdf", "刘一", "刘二");

            DataTable rows = Query("select BillCode, BillTitle, NewBillTitle, BillJPGUrl, BillPDFUrl from Bill_BillUsed where BillNum=@p0 order by BillCode", num);
            Assert.Equal("刘一", rows.Rows[0]["BillTitle"]);
            Assert.Equal("刘二", rows.Rows[0]["NewBillTitle"]);
            Assert.Equal("http://x/a.jpg", rows.Rows[0]["BillJPGUrl"]);
            Assert.Equal("http://x/a.pdf", rows.Rows[0]["BillPDFUrl"]);
            Assert.Equal("旧", rows.Rows[1]["BillTitle"]);
            var ex = Assert.Throws<Exception>(() => new BillTax().UpdateCodeJPG(num, "144031900111", "DZ", "", "", "", "", "", 987654));
            Assert.Equal("参数[分区数据库编号]未找到对应的分区数据库链接", ex.Message);
        }

        static void FjService()
        {
            string url = StubListener.StubHttpHost.Start(int.Parse(ConfigurationManager.AppSettings["PushStubPort"]));
            Stubs.FjInvoice.FjInvoiceService.Register("/fj/dzfp");
            SetParam("3035200605", "5", url + "/fj/dzfp");
            SetParam("3035200605", "9", "http://127.0.0.1/invoice/");
            SetParam("3035200625", "1", "1");
        }

        // The FJ XML path issues a payment's invoice (DZFPKJ), downloads it (DZFPXZ: link under the root of setting
        // 3035200605/9) and records the request with its line as issued.
        [Fact]
        public void FjServiceIssuesAndRecordsTheInvoice()
        {
            FjService();
            string serial = Serial(), pay = SellerPayment();

            DZFPResponse r = Buyer().PostDZFPBillInfoFJ(serial, "黄一", pay, "", "S" + serial, 0);

            IssuedInvoice inv = Platform.FindBySerial(serial);
            Assert.Equal(0, r.ReturnCode);
            Assert.Equal("黄一", inv.BuyerName);
            Assert.Equal("91440300MA5SELLER1", inv.SellerTaxNo);
            Assert.Equal(inv.InvoiceNo, r.BillNum);
            Assert.Equal(inv.PdfUrl, r.BillPDFUrl);
            DataRow dz = Query("select ID, IsBill from Bill_DzBillInfo where OrderNo=@p0", serial).Rows[0];
            Assert.Equal(1, PublicFuction.CNullToInt(dz["IsBill"]));
            Assert.Equal(106m, PublicFuction.CNullToDec(Query("select sum(NotTaxAmount + TaxAmount) from Bill_DzBillInfoDetail where DzID=@p0", dz["ID"]).Rows[0][0]));
        }

        // Error path: the service refuses a request without lines; its reply comes back raw as -200, nothing saved.
        [Fact]
        public void FjPathReportsTheRefusal()
        {
            FjService();
            string serial = Serial();

            DZFPResponse r = Buyer().PostDZFPBillInfoFJ(serial, "黄一", "", "", "S" + serial, 0);

            Assert.Equal(-200, r.ReturnCode);
            Assert.Contains("发票明细不能为空", r.ReturnMsg);
            Assert.Equal(0, Query("select ID from Bill_DzBillInfo where OrderNo=@p0", serial).Rows.Count);
        }

        // An invoice request is recorded once per order number, first as sent, then with the provider's answer, and
        // the payment points at it; its lines are written anew each time.
        [Fact]
        public void RequestIsRecordedOncePerOrderNumber()
        {
            string serial = Serial(), pay = SellerPayment();
            var bt = new BillTax();
            var lines = new System.Collections.Generic.List<BillDetail> { new BillDetail { GoodsTaxNo = "3040502020200000000", SPMC = "物业费", XMDJ = "100.00", XMSL = "1", TaxRate = 6, NotTaxAmount = 100, TaxAmount = 6 } };

            long sent = bt.SaveDzBillInfo(9601, pay, "", "S" + serial, "黄二", "", "", "", "", serial, "91440300MA5SELLER1", "", "", 0, 0);
            bt.SaveBillDetail(lines, sent, 0);
            long answered = bt.SaveDzBillInfo(9601, pay, "", "S" + serial, "黄二", "", "", "", "F" + serial, serial, "91440300MA5SELLER1", "", "", 1, 0);
            bt.SaveBillDetail(lines, answered, 0);

            Assert.True(sent > 0);
            Assert.Equal(sent, answered);
            DataRow dz = (DataRow)Assert.Single(Query("select ID, IsBill, Fpqqlsh, CustomerName from Bill_DzBillInfo where OrderNo=@p0", serial).Rows);
            Assert.Equal(1, PublicFuction.CNullToInt(dz["IsBill"]));
            Assert.Equal("F" + serial, dz["Fpqqlsh"]);
            Assert.Equal(sent, PublicFuction.CNullToInt64(Query("select DzID from Wygl_Charge_ChargePayment where ID=@p0", pay).Rows[0][0]));
            DataRow line = (DataRow)Assert.Single(Query("select SPMC, NotTaxAmount, TaxAmount from Bill_DzBillInfoDetail where DzID=@p0", sent).Rows);
            Assert.Equal("物业费", line["SPMC"]);
            Assert.Equal(6m, PublicFuction.CNullToDec(line["TaxAmount"]));
        }

        // A reversal's reference to its source order is saved and found again by order number.
        [Fact]
        public void ReferenceOrderIsSavedAndFound()
        {
            string serial = Serial();
            Exec("insert into Bill_DzBillInfo (OrderNo, IsBill, Remark) values (@p0, 0, '')", serial);
            var bt = new BillTax();
            Assert.Equal("", bt.IsRefOrderNo(serial));

            bt.SaveRefOrderNo(serial, "R" + serial);

            Assert.Equal("R" + serial, bt.IsRefOrderNo(serial));
        }

        // The cashier's BaiWang bill code (none gives ""); the invoices of payments and prepayments, and which of
        // them are live (reversed ones left out).
        [Fact]
        public void CashierBillCodeAndInvoicesOfPaymentsAreLookedUp()
        {
            Exec("insert into Wygl_Charge_BW_BillCode (UserID, BillCode) values (90001, '144031900111')");
            string pay = SellerPayment(), gone = SellerPayment();
            Exec("update Wygl_Charge_ChargePayment set BillNo='00000011', BillCode='144031900111' where ID=@p0", pay);
            Exec("update Wygl_Charge_ChargePayment set IsCanceled=1 where ID=@p0", gone);
            Exec("insert into Wygl_Charge_PrePaymentDetail (CustomerID, OccurBalance, BillNum, BillCode) values (96013, 10, '00000012', '144031900111')");
            Exec("insert into Wygl_Charge_PrePaymentDetail (CustomerID, OccurBalance, IsCanceled) values (96013, 10, 1)");
            DataTable pres = Query("select ID from Wygl_Charge_PrePaymentDetail where CustomerID=96013 order by ID");
            string pre = pres.Rows[0][0].ToString(), preGone = pres.Rows[1][0].ToString();
            var bt = new BillTax();

            Assert.Equal("144031900111", bt.GetBW_BillCode(90001));
            Assert.Equal("", bt.GetBW_BillCode(90002));
            DataRow payBill = (DataRow)Assert.Single(bt.GetYBillInfoBYChargePaymentID(pay + "," + gone).Rows);
            Assert.Equal("00000011", payBill["BillNo"]);
            Assert.Equal("00000012", bt.GetYBillInfoBYChargePreID(pre + "," + preGone).Rows[0]["BillNum"]);
            Assert.Equal(pay, bt.GetChargePaymentID(pay + "," + gone));
            Assert.Equal(pre, bt.GetChargePreID(pre + "," + preGone));
        }

        // A request never sent (no provider serial) is voided and its payments are free to be invoiced again; a
        // request the provider has a serial for keeps them.
        [Fact]
        public void UnsentRequestIsVoidedAndFreesItsPayment()
        {
            string pay = SellerPayment(), sentPay = SellerPayment();
            var bt = new BillTax();
            long unsent = bt.SaveDzBillInfo(9601, pay, "", "", "黄三", "", "", "", "", Serial(), "", "", "", 0, 0);
            long sent = bt.SaveDzBillInfo(9601, sentPay, "", "", "黄三", "", "", "", "F1", Serial(), "", "", "", 0, 0);

            bt.DoFailDzBill(unsent, 0, "作废");
            bt.DoFailDzBill(sent, 0, "作废");

            DataRow voided = Query("select IsBill, Remark from Bill_DzBillInfo where ID=@p0", unsent).Rows[0];
            Assert.Equal(2, PublicFuction.CNullToInt(voided["IsBill"]));
            Assert.Equal("作废", voided["Remark"]);
            Assert.Equal(0L, PublicFuction.CNullToInt64(Query("select DzID from Wygl_Charge_ChargePayment where ID=@p0", pay).Rows[0][0]));
            Assert.Equal(0, PublicFuction.CNullToInt(Query("select IsBill from Bill_DzBillInfo where ID=@p0", sent).Rows[0][0]));
            Assert.Equal(sent, PublicFuction.CNullToInt64(Query("select DzID from Wygl_Charge_ChargePayment where ID=@p0", sentPay).Rows[0][0]));
        }

        // The providers' AES-ECB (lower-case hex) and HMAC-SHA1 encodings.
        [Fact]
        public void ProviderEncodingsMatchTheStandardAlgorithms()
        {
            Assert.Equal("fb4ea370ff9741fd47a457f886fa580a", BillTax.EncryptByAES("{\"GJC1\":\"A1\"}", "abcdefghijklmnop"));
            Assert.Equal("de7c9b85b8b78aa6bc8a7a36f70a90701c9db4d9", BillTax.HMACSHA1Encrypt("The quick brown fox jumps over the lazy dog", "key"));
        }
    }
}
