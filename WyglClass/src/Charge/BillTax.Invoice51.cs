using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Web;
using System.Xml;
using BelleRia;
using BelleRia.Ado;
using BelleRia.Base;
using Newtonsoft.Json.Linq;

using System.Security.Cryptography;
using System.Threading;
using BelleRia.Log;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Drawing.Imaging;

namespace WyglClass.Charge
{
    /// <summary>
    /// 发票类
    /// </summary>
    public partial class BillTax
    {
        /// <summary>
        /// Builds an invoice-issue request from the bill rows returned by
        /// Charge_Bill_DisplayForDZFP, encrypts and signs it, and posts it to the configured
        /// service. When the service accepts it, the method polls with a query request until the
        /// invoice details come back. Success leaves ReturnCode 0 with the invoice code, number,
        /// date and URLs, and saves a local record with status 1. A pending code saves the record
        /// with status 0. Any exception ends as ReturnCode -200 with the raw response text as
        /// ReturnMsg.
        /// </summary>
        public DZFPResponse PostDZFPBillInfo51(string FPQQLSH, string billTitle, string paymentIDs, string preIDs, string SessionID, int DBID)
        {
            DZFPResponse response = new DZFPResponse();
            // Holds one BillDetail per bill row. The list is saved against the new local invoice
            // id, and only when saving the header returns a positive id.
            List<BillDetail> lstBillDetail = new List<BillDetail>();
            string responseXml = string.Empty;
            Charge.HouseTaxInfo FirstHouse = new Charge.HouseTaxInfo();
            // With no payment ids, the seller settings come from the pre-ids through
            // GetHouseTaxSetting2; otherwise they come from the payment ids. FirstHouse supplies
            // the seller tax number, name, address, bank, quota and precinct used in the rest of
            // the method.
            if (PublicFuction.CNullToStr(paymentIDs) == "")
            {
                FirstHouse = GetHouseTaxSetting2(preIDs, DBID);
            }
            else
            {
                FirstHouse = GetHouseTaxSetting(paymentIDs, DBID);
            }
            string AppID = string.Empty, AppKey = string.Empty;
            SystemParamValue spv = new SystemParamValue();
            // The seller's own credentials come first. An empty AppID or AppKey falls back to the
            // system-wide values in parameter 3035200605, entries 6 and 7.
            AppID = FirstHouse.AppID;
            AppKey = FirstHouse.AppKey;
            if (string.IsNullOrEmpty(AppID))
            {
                AppID = spv.getParamValue("3035200605", "6");
            }
            if (string.IsNullOrEmpty(AppKey))
            {
                AppKey = spv.getParamValue("3035200605", "7");
            }
            // Entry 5 of the same parameter is the service address. When it is empty the method
            // throws before any database query runs.
            string serviceUrl = spv.getParamValue("3035200605", "5");
            if (string.IsNullOrEmpty(serviceUrl))
            {
                throw new Exception("未设置税控电子开票服务器地址,参数[3035200605]");
            }
            // Only AppID is checked after the fallback. AppID is the AES key for the request
            // content and AppKey is the HMAC key for the signature.
            if (string.IsNullOrEmpty(AppID))
            {
                throw new Exception("未设置税控电子开票秘钥");
            }
            // printType is the remark template. Its bracketed placeholders are replaced once per
            // bill row further down.
            string printType = PublicFuction.CNullToStr(spv.getParamValue("303534090", "1"));//打印类型
            // A calcType of 1 takes the quantity from the row's PeriodCnt and fills in the unit.
            // Any other value keeps the quantity at 1 and leaves the unit empty.
            int calcType = PublicFuction.CNullToInt(spv.getParamValue("3035200605", "19"));
            string sendcontent = string.Empty, billDeatils = string.Empty, itemsContent = string.Empty;
            // billtype is a sign multiplier: 1 for a normal invoice and -1 for a credit invoice.
            // billothers is the matching KPLX value sent in the header, "1" or "2".
            int billtype = 1;
            // These three totals are accumulated already signed by billtype and feed the header
            // fields KPHJJE, HJBHSJE and HJSE.
            decimal NoTaxMoney = 0, TaxMoney = 0, AllMoney = 0;
            string billothers = "1";
            string remark = "";
            DataTable dtMoney = new DataTable();
            ReturnCode rc = new ReturnCode();
            ParameterList plb = new ParameterList();
            plb.addParameter("@PaymentIDs", SqlDbType.VarChar, 0, paymentIDs);
            plb.addParameter("@SessionID", SqlDbType.VarChar, 1000, SessionID);
            plb.addParameter("@PreIDs", SqlDbType.VarChar, 0, preIDs);
            plb.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            // A DBID above 1 routes to a sub-database whose stored connection string is decrypted
            // first. Otherwise the default connection runs the same procedure with the same
            // parameters.
            if (DBID > 1)
            {
                string csConn = SubConnStringRouteByDBID(DBID);
                SqlConnection connt = new SqlConnection(PublicFuction.Decrypt(csConn));
                rc = DataSource.RunProc(connt, "Charge_Bill_DisplayForDZFP", plb, dtMoney);
            }
            else
            {
                rc = DataSource.RunProc("Charge_Bill_DisplayForDZFP", plb, dtMoney);
            }
            // Rows are processed only when the procedure reports a positive code. Otherwise the
            // totals stay at zero and the request is sent with no item lines.
            if (rc.Code > 0)
            {
                // An IsShowPrice of 0 keeps the CalcDate suffix off the item names.
                int IsShowPrice = IsShowCalc2();
                // The sign is settled over all rows first, so a credit invoice carries every line
                // negative, whatever the row order.
                for (int k = 0; k < dtMoney.Rows.Count; k++)
                {
                    decimal scanMoney = PublicFuction.CNullToDec(dtMoney.Rows[k]["BillFund"]);
                    // A positive amount also marks a credit invoice when YFPHM is non-empty,
                    // because such rows are negated in the loop below.
                    if (scanMoney < 0 || (scanMoney > 0 && PublicFuction.CNullToStr(YFPHM) != "")) { billtype = -1; billothers = "2"; }
                }
                for (int i = 0; i < dtMoney.Rows.Count; i++)
                {
                    DataRow dr = dtMoney.Rows[i];
                    Charge.CxfServerKpDetail kd = new Charge.CxfServerKpDetail();
                    // With YFPHM set, a positive amount is flipped, so 120 becomes -120. The value
                    // is used only to decide the sign of the invoice.
                    decimal TotalMoney = PublicFuction.CNullToDec(dr["BillFund"]);
                    if (TotalMoney > 0 && PublicFuction.CNullToStr(YFPHM) != "")
                    {
                        TotalMoney = 0 - TotalMoney;
                    }
                    // One negative row turns the whole invoice into a credit invoice: billtype
                    // becomes -1 and KPLX becomes "2", already set for every row by the scan above.
                    if (TotalMoney < 0) { billtype = -1; billothers = "2"; }

                    // mumer defaults to 1, so the net amount can always be divided by it to get
                    // the unit price.
                    decimal mumer = 1.0M;
                    string priceUnit = "";
                    if (calcType == 1)
                    {
                        mumer = PublicFuction.CNullToDec(dr["PeriodCnt"]);
                        priceUnit = PublicFuction.CNullToStr(dr["PriceUnit"]);
                        // A row with no period count stays one unit.
                        if (mumer == 0) mumer = 1.0M;
                    }
                    // Each row becomes one FPKJXX_XMXX element in itemsContent. That text is later
                    // wrapped in FPKJXX_XMXXS inside the request.
                    itemsContent += "<FPKJXX_XMXX>";

                    // TaxRate is held as a percentage, so 13 is sent as "0.13".
                    string taxrate = (PublicFuction.CNullToDec(dr["TaxRate"]) / 100).ToString("0.00");
                    string xmje = ((PublicFuction.CNullToDec(dr["NotTaxAmount"]) + PublicFuction.CNullToDec(dr["TaxAmount"])) * billtype).ToString("0.00");
                    // The unit price stays unsigned and is rounded to 8 places. For example, net
                    // 100 over a quantity of 3 gives 33.33333333. Only the quantity (XMSL) carries
                    // the sign.
                    string xmdj = System.Math.Round(PublicFuction.CNullToDec(dr["NotTaxAmount"]) / mumer, 8).ToString();
                    // The item name is the charge item plus its CalcDate. The suffix is dropped
                    // when IsShowPrice is 0, and also whenever CalcDate is "-".
                    string nameStr = PublicFuction.CNullToStr(dr["ChargeItemName"]) + PublicFuction.CNullToStr(dr["CalcDate"]);
                    if (IsShowPrice == 0)
                    {
                        nameStr = PublicFuction.CNullToStr(dr["ChargeItemName"]);
                    }
                    if (PublicFuction.CNullToStr(dtMoney.Rows[i]["CalcDate"]) == "-")
                    {
                        nameStr = PublicFuction.CNullToStr(dr["ChargeItemName"]);
                    }
                    itemsContent += getXmlNode("XMMC", nameStr);
                    itemsContent += getXmlNode("XMDW", priceUnit);
                    itemsContent += getXmlNode("GGXH", "");
                    // The quantity carries the invoice sign: a credit invoice with mumer 3 sends
                    // -3.
                    itemsContent += getXmlNode("XMSL", (billtype * mumer).ToString());
                    itemsContent += getXmlNode("HSBZ", "0");
                    itemsContent += getXmlNode("XMDJ", xmdj);
                    itemsContent += getXmlNode("FPHXZ", "0");
                    itemsContent += getXmlNode("SPBM", PublicFuction.CNullToStr(dr["GoodsTaxNo"]));
                    itemsContent += getXmlNode("ZXBM", "");
                    itemsContent += getXmlNode("YHZCBS", "0");
                    itemsContent += getXmlNode("LSLBS", "");
                    itemsContent += getXmlNode("ZZSTSGL", "");
                    // Net and tax amounts are signed to the invoice direction and written with two
                    // decimals, so net 100 on a credit invoice is sent as -100.00.
                    itemsContent += getXmlNode("XMJE", (PublicFuction.CNullToDec(dr["NotTaxAmount"]) * billtype).ToString("0.00"));
                    itemsContent += getXmlNode("SL", taxrate);
                    itemsContent += getXmlNode("SE", (PublicFuction.CNullToDec(dr["TaxAmount"]) * billtype).ToString("0.00"));
                    itemsContent += getXmlNode("KCE", "");

                    itemsContent += "</FPKJXX_XMXX>";

                    // Each row starts from a fresh copy of the template, so replacements made for
                    // one row never reach the next.
                    string remarkL = printType;

                    // Rows with a positive UseDegrees fill the meter placeholder with the last,
                    // current and used readings. Other rows remove the placeholder together with
                    // its neighbouring comma, and the comma before it is removed first if present.
                    if (PublicFuction.CNullToDec(dtMoney.Rows[i]["UseDegrees"]) > 0) //抄表状态下
                    {
                        remarkL = remarkL.Replace("[仪表读数]", "上期读数:" + PublicFuction.CNullToDec(dtMoney.Rows[i]["LastReadDegree"]).ToString("0.00")
                            + ",本期读数:" + PublicFuction.CNullToDec(dtMoney.Rows[i]["CurrentReadDegree"]).ToString("0.00")
                            + ",使用度数:" + PublicFuction.CNullToDec(dtMoney.Rows[i]["UseDegrees"]).ToString("0.00"));
                    }
                    else
                    {
                        remarkL = remarkL.Contains(",[仪表读数]") ? remarkL.Replace(",[仪表读数]", "") : remarkL.Replace("[仪表读数],", "");
                    }
                    // When IsShowCalc returns 1 for the charge item and the template has no period
                    // placeholder, the period is appended to the item name, so it still appears
                    // once.
                    if (IsShowCalc(PublicFuction.CNullToStr(dtMoney.Rows[i]["ChargeItem"])) == 1 && !remarkL.Contains("[计费周期]"))
                    {
                        remarkL = remarkL.Replace("[收费项目]", PublicFuction.CNullToStr(dtMoney.Rows[i]["ChargeItemName"])
                            + PublicFuction.CNullToStr(dtMoney.Rows[i]["CalcDate"]));
                    }
                    else
                    {
                        remarkL = remarkL.Replace("[收费项目]", PublicFuction.CNullToStr(dtMoney.Rows[i]["ChargeItemName"]));
                    }
                    // The remaining placeholders are filled from the same row. Price is inserted
                    // as stored, while Amount and BillFund are formatted to two decimals.
                    remarkL = remarkL.Replace("[计费周期]", PublicFuction.CNullToStr(dtMoney.Rows[i]["CalcDate"]));
                    remarkL = remarkL.Replace("[单价]", "单价:" + PublicFuction.CNullToStr(dtMoney.Rows[i]["Price"]));
                    remarkL = remarkL.Replace("[面积/用量]", "面积/用量:" + PublicFuction.CNullToDec(dtMoney.Rows[i]["Amount"]).ToString("0.00"));
                    remarkL = remarkL.Replace("[面积]", "面积:" + PublicFuction.CNullToDec(dtMoney.Rows[i]["Amount"]).ToString("0.00"));
                    remarkL = remarkL.Replace("[金额]", "金额:" + PublicFuction.CNullToDec(dtMoney.Rows[i]["BillFund"]).ToString("0.00"));

                    // The house-name placeholder is kept only in the first row's remark. This way
                    // the house list is inserted once after the row remarks are joined.
                    if (i > 0)
                    {
                        remarkL = remarkL.Replace("[房产全称],", "");
                    }
                    // Each row remark ends in ";". The last one is trimmed off below, before the
                    // house list is substituted.
                    remark = remark + remarkL + ";";
                    // AllMoney always equals NoTaxMoney plus TaxMoney, since all three use the
                    // same per-row amounts and sign.
                    NoTaxMoney = NoTaxMoney + PublicFuction.CNullToDec(dr["NotTaxAmount"]) * (decimal)billtype;
                    TaxMoney = TaxMoney + PublicFuction.CNullToDec(dr["TaxAmount"]) * (decimal)billtype;
                    AllMoney = AllMoney + (PublicFuction.CNullToDec(dr["NotTaxAmount"]) + PublicFuction.CNullToDec(dr["TaxAmount"])) * (decimal)billtype;
                    // The saved detail mirrors the XML item line: same name, price and signed
                    // quantity and amounts. TaxRate stays a percentage.
                    BillDetail lst = new BillDetail();
                    lst.GoodsTaxNo = PublicFuction.CNullToStr(dr["GoodsTaxNo"]);
                    lst.SPMC = nameStr;
                    lst.XMDJ = xmdj;
                    lst.XMSL = (billtype * mumer).ToString();
                    lst.NotTaxAmount = PublicFuction.CNullToDec(dr["NotTaxAmount"]) * (decimal)billtype;
                    lst.TaxAmount = PublicFuction.CNullToDec(dr["TaxAmount"]) * (decimal)billtype;
                    lst.TaxRate = PublicFuction.CNullToDec(dr["TaxRate"]);
                    lstBillDetail.Add(lst);
                }
            }
            // A quota of 0 or less turns the limit off. Otherwise the absolute total is compared,
            // so a credit total of -5000 against a quota of 3000 throws before anything is sent.
            if (FirstHouse.Quota > 0 && FirstHouse.Quota < Math.Abs(PublicFuction.CNullToDec(AllMoney.ToString())))
            {
                throw new Exception("开具单笔电子发票金额最大不能超过" + FirstHouse.Quota);
            }
            // The generated remark is used only for payment-based requests with no BillRemark.
            // Otherwise BillRemark is used, even when it is empty.
            if (PublicFuction.CNullToStr(paymentIDs) != "" && PublicFuction.CNullToStr(BillRemark) == "")
            {
                if (remark != "")
                {
                    remark = remark.Substring(0, remark.Length - 1);
                }
                billDeatils = remark.Replace("[房产全称],", GetHouseList(paymentIDs, DBID) + ";");
            }
            else
            {
                billDeatils = PublicFuction.CNullToStr(BillRemark);
            }
            billDeatils = PublicFuction.CNullToStr(billDeatils);
            // A credit invoice replaces the remark entirely with a reference to the original
            // invoice code YFPDM and number YFPHM.
            if (billtype == -1)
            {
                billDeatils = "对应正数发票代码:" + PublicFuction.CNullToStr(YFPDM) + "号码:" + PublicFuction.CNullToStr(YFPHM);
            }
            // The remark is cut to its first 100 characters, after the credit-invoice replacement.
            if (billDeatils.Length > 100)
            {
                billDeatils = billDeatils.Substring(0, 100);
            }
            // MobilePhone is shortened on the instance itself, so any later read of the member
            // sees the 13-character value.
            if (PublicFuction.CNullToStr(this.MobilePhone).Length > 13)
            {
                this.MobilePhone = PublicFuction.CNullToStr(this.MobilePhone).Substring(0, 13);
            }
            //开票请求
            sendcontent += "<REQUEST_FPKJXX>";
            sendcontent += "<FPKJXX_FPTXX>";
            sendcontent += getXmlNode("NSRSBH", FirstHouse.TaxNo);
            sendcontent += getXmlNode("NSRMC", FirstHouse.CompanyName);
            // DDLSH is the seller tax number followed by FPQQLSH. The query request rebuilds the
            // same value to find this invoice, so the two must stay identical.
            sendcontent += getXmlNode("DDLSH", FirstHouse.TaxNo + FPQQLSH);
            sendcontent += getXmlNode("DDH", FPQQLSH);
            sendcontent += getXmlNode("DDDATE", DateTime.Now.ToString("yyyy-MM-dd"));
            sendcontent += getXmlNode("BMB_BBH", "1.0");

            sendcontent += getXmlNode("XHF_DZ", FirstHouse.Address);
            sendcontent += getXmlNode("XHF_DH", FirstHouse.LinkPhone);
            // Bank name and account number are joined with no separator.
            sendcontent += getXmlNode("XHF_YHZH", FirstHouse.BankName + FirstHouse.BankNo);

            sendcontent += getXmlNode("GHFMC", billTitle);
            sendcontent += getXmlNode("GHF_NSRSBH", PublicFuction.CNullToStr(CustomerTaxCode));
            sendcontent += getXmlNode("GHF_DZ", PublicFuction.CNullToStr(CustomerAddressPhone));
            sendcontent += getXmlNode("GHF_GDDH", "");
            sendcontent += getXmlNode("GHF_SJ", "");
            sendcontent += getXmlNode("GHF_EMAIL", "");
            sendcontent += getXmlNode("GHF_YHZH", PublicFuction.CNullToStr(CustomerBankAccount));



            sendcontent += getXmlNode("KPLY", "999");
            // Each of the three operator names falls back in order: the set name, then the current
            // system user, then "admin".
            sendcontent += getXmlNode("KPY", PublicFuction.CNullToStr(KPRUserName) == "" ? (PublicFuction.CNullToStr(SystemUsers.UserName) == "" ? "admin" : SystemUsers.UserName) : PublicFuction.CNullToStr(KPRUserName));
            sendcontent += getXmlNode("SKY", PublicFuction.CNullToStr(SKRUserName) == "" ? (PublicFuction.CNullToStr(SystemUsers.UserName) == "" ? "admin" : SystemUsers.UserName) : PublicFuction.CNullToStr(SKRUserName));
            sendcontent += getXmlNode("FHR", PublicFuction.CNullToStr(FHRUserName) == "" ? (PublicFuction.CNullToStr(SystemUsers.UserName) == "" ? "admin" : SystemUsers.UserName) : PublicFuction.CNullToStr(FHRUserName));
            // KPLX sends billothers. YFP_DM and YFP_HM go out as empty strings when the members
            // are unset.
            sendcontent += getXmlNode("KPLX", billothers);
            sendcontent += getXmlNode("YFP_DM", PublicFuction.CNullToStr(YFPDM));
            sendcontent += getXmlNode("YFP_HM", PublicFuction.CNullToStr(YFPHM));
            sendcontent += getXmlNode("KPHJJE", AllMoney.ToString("0.00"));
            sendcontent += getXmlNode("HJBHSJE", NoTaxMoney.ToString("0.00"));
            sendcontent += getXmlNode("HJSE", TaxMoney.ToString("0.00"));
            sendcontent += getXmlNode("BZ", billDeatils);
            sendcontent += getXmlNode("BB", "");
            sendcontent += getXmlNode("WB", "");
            sendcontent += getXmlNode("FPZL", "");
            sendcontent += "</FPKJXX_FPTXX>";
            sendcontent += "<FPKJXX_XMXXS>";
            sendcontent += itemsContent;
            sendcontent += "</FPKJXX_XMXXS>";
            sendcontent += "</REQUEST_FPKJXX>";
            // The whole request body is AES-encrypted with AppID. It is then placed in an envelope
            // with interfaceCode DZFPKJ and the seller tax number as the token.
            String encryptStr = AES.Encrypt(sendcontent, AppID);
            String txtReq = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
            txtReq += "<interface>";
            txtReq += "<globalInfo>";
            txtReq += getXmlNode("version", "4.0");
            txtReq += getXmlNode("interfaceCode", "DZFPKJ");
            txtReq += getXmlNode("token", FirstHouse.TaxNo);
            txtReq += getXmlNode("requestTime", DateTime.Now.ToString("yyyyMMddHHmmss"));
            txtReq += "</globalInfo>";
            txtReq += "<Data>";
            txtReq += "<content>";
            txtReq += encryptStr;
            txtReq += "</content>";
            txtReq += "</Data>";
            txtReq += "</interface>";
            // The signature is computed over the ToBase64String form of the whole envelope, keyed
            // with AppKey. That same form, URL-encoded, is sent as RequestParam, so the signed
            // text and the sent text must stay in step.
            String sign = HMACSHA1Encrypt(ToBase64String(txtReq), AppKey);
            // The envelope is logged twice, raw and in the encoded form, both to dbLog and through
            // InsertSystemLog, together with the signature.
            dbLog.LogMessage("电子发票开票请求:" + serviceUrl + "?RequestParam=" + txtReq + "&Signature=" + sign);
            InsertSystemLog("电子发票开票请求:" + serviceUrl + "?RequestParam=" + txtReq + "&Signature=" + sign);
            dbLog.LogMessage("电子发票开票请求:" + serviceUrl + "?RequestParam=" + ToBase64String(txtReq) + "&Signature=" + sign);
            InsertSystemLog("电子发票开票请求:" + serviceUrl + "?RequestParam=" + ToBase64String(txtReq) + "&Signature=" + sign);
            // code starts as "9999", so a failure before any reply is read matches neither success
            // nor a pending code. pendingSaved keeps the catch block from saving a pending record
            // a second time.
            string code = "9999"; string fpqqlsh = "";
            bool pendingSaved = false;
            try
            {
                var dicParam = new Dictionary<string, string> { { "RequestParam", HttpUtility.UrlEncode(ToBase64String(txtReq), Encoding.UTF8) }, { "Signature", sign } };
                responseXml = DoHttpPost.DoPostUtf8(dicParam, serviceUrl); //加密参数
                dbLog.LogMessage("电子发票开票返回:" + responseXml);
                InsertSystemLog("电子发票开票返回:" + responseXml);
                XmlDocument responseDocmen = new XmlDocument();
                responseDocmen.LoadXml(responseXml);
                // CODE is read from the root element. A missing node or a reply that is not XML
                // throws into the catch block.
                code = responseDocmen.DocumentElement.SelectSingleNode("CODE").InnerText;
                fpqqlsh = FPQQLSH;

                // Only an accepted issue request starts polling. Any other code goes straight to
                // DealResponse51 with the issue reply.
                if (code == "0000")
                {
                    #region 查询发票
                    // The query identifies the invoice by seller tax number and DDLSH. It is
                    // encrypted and signed the same way as the issue request, under interfaceCode
                    // DZFPCX.
                    String queryContent = "";
                    queryContent += "<FPXX>";
                    queryContent += getXmlNode("NSRSBH", FirstHouse.TaxNo);
                    queryContent += getXmlNode("DDLSH", FirstHouse.TaxNo + FPQQLSH);
                    queryContent += "</FPXX>";

                    String encryptFPXXParam = AES.Encrypt(queryContent, AppID);
                    String queryBillTxtReq = "";
                    queryBillTxtReq = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
                    queryBillTxtReq += "<interface>";
                    queryBillTxtReq += "<globalInfo>";
                    queryBillTxtReq += getXmlNode("version", "4.0");
                    queryBillTxtReq += getXmlNode("interfaceCode", "DZFPCX");
                    queryBillTxtReq += getXmlNode("token", FirstHouse.TaxNo);
                    queryBillTxtReq += getXmlNode("requestTime", DateTime.Now.ToString("yyyyMMddHHmmss"));
                    queryBillTxtReq += "</globalInfo>";
                    queryBillTxtReq += "<Data>";
                    queryBillTxtReq += "<content>";
                    queryBillTxtReq += encryptFPXXParam;
                    queryBillTxtReq += "</content>";
                    queryBillTxtReq += "</Data>";
                    queryBillTxtReq += "</interface>";
                    String querySign = HMACSHA1Encrypt(ToBase64String(queryBillTxtReq), AppKey);
                    // The wait between polls comes from parameter 3035200625, entry 1. It defaults
                    // to 2 seconds when that value is unset or not positive.
                    int sleepTime = PublicFuction.CNullToInt(spv.getParamValue("3035200625", "1")) > 0 ? PublicFuction.CNullToInt(spv.getParamValue("3035200625", "1")) : 2;
                    // "0000" sets i to 10 to end the loop. A pending code sleeps and also advances
                    // i, so with the loop's own increment each pending pass counts twice and at
                    // most five pending replies are waited on. Any other code retries at once
                    // without sleeping.
                    for (int i = 0; i < 10; i++)
                    {
                        dbLog.LogMessage("电子发票开票请求:" + serviceUrl + "?RequestParam=" + queryBillTxtReq + "&Signature=" + querySign);
                        InsertSystemLog("电子发票开票请求:" + serviceUrl + "?RequestParam=" + queryBillTxtReq + "&Signature=" + querySign);
                        dbLog.LogMessage("电子发票开票请求:" + serviceUrl + "?RequestParam=" + ToBase64String(queryBillTxtReq) + "&Signature=" + querySign);
                        InsertSystemLog("电子发票开票请求:" + serviceUrl + "?RequestParam=" + ToBase64String(queryBillTxtReq) + "&Signature=" + querySign);
                        string queryParam = HttpUtility.UrlEncode(ToBase64String(queryBillTxtReq), Encoding.UTF8);
                        // Each query reply replaces responseXml. After the loop, the last reply is
                        // the one that DealResponse51 reads and that the catch block reports.
                        responseXml = DoHttpPost.DoPostUtf8(new Dictionary<string, string> { { "RequestParam", queryParam }, { "Signature", querySign } }, serviceUrl);

                        dbLog.LogMessage("电子发票开票返回:" + responseXml);
                        InsertSystemLog("电子发票开票返回:" + responseXml);
                        var querydoc = new XmlDocument();
                        querydoc.LoadXml(responseXml);
                        code = querydoc.DocumentElement.SelectSingleNode("CODE").InnerText;
                        if (code == "0000")
                        {
                            i = 10;
                        }
                        else if (code == "0001" || code == "0002" || code == "1003" || code == "2003" || code == "1002")
                        {
                            Thread.Sleep(sleepTime * 1000);
                            i++;
                        }
                    }
                    #endregion
                }
                // DealResponse51 fills in the response from either the issue reply or the last
                // query reply, depending on whether polling ran.
                DealResponse51(responseXml, response);
                if (response.ReturnCode == 0)
                {
                    // The record is saved with status 1. Both fpqqlsh and FPQQLSH are passed; by
                    // this point they hold the same value.
                    long DZBillID = SaveDzBillInfo(FirstHouse.PrecinctID, paymentIDs, preIDs, SessionID,
                        billTitle, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount,
                        fpqqlsh, FPQQLSH, FirstHouse.TaxNo, AppID, billDeatils, 1, DBID);
                    if (DZBillID > 0)
                        SaveBillDetail(lstBillDetail, DZBillID, DBID);
                }
                else if (code == "0001" || code == "0002" || code == "1003" || code == "2003" || code == "1002")
                {
                    //  2E发票已生成，但打印状态未知。
                    long DZBillID = SaveDzBillInfo(FirstHouse.PrecinctID, paymentIDs, preIDs, SessionID,
                       billTitle, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount,
                       fpqqlsh, FPQQLSH, FirstHouse.TaxNo, AppID, billDeatils, 0, DBID);
                    if (DZBillID > 0)
                        SaveBillDetail(lstBillDetail, DZBillID, DBID);
                    DeleteSessionID(SessionID);
                    pendingSaved = true;
                }
                // A non-zero code is turned into an exception here, so the catch block below
                // overwrites ReturnMsg with the raw response.
                if (response.ReturnCode != 0)
                {
                    throw new Exception(response.ReturnMsg);
                }
            }
            catch (Exception)
            {
                // A pending code that was not already saved above is saved here.
                if (!pendingSaved && (code == "0001" || code == "0002" || code == "1003" || code == "2003" || code == "1002"))
                {
                    //  2E发票已生成，但打印状态未知。
                    long DZBillID = SaveDzBillInfo(FirstHouse.PrecinctID, paymentIDs, preIDs, SessionID,
                       billTitle, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount,
                       fpqqlsh, FPQQLSH, FirstHouse.TaxNo, AppID, billDeatils, 0, DBID);
                    if (DZBillID > 0)
                        SaveBillDetail(lstBillDetail, DZBillID, DBID);
                    DeleteSessionID(SessionID);
                }
                // Every exception is reported as -200 with responseXml. That is the last reply
                // received, or empty if the first post failed.
                response.ReturnCode = -200;
                response.ReturnMsg = responseXml;
            }
            return response;
        }

        /// <summary>
        /// 51WSK的发票处理
        /// </summary>
        /// <param name="responseXml"></param>
        /// <param name="response"></param>
        private void DealResponse51(string responseXml, DZFPResponse response)
        {
            // A parse error or a missing node in either branch becomes ReturnCode -200 with the
            // exception message.
            try
            {
                XmlDocument responseDocmen = new XmlDocument();
                responseDocmen.LoadXml(responseXml);
                String state = responseDocmen.DocumentElement.SelectSingleNode("CODE").InnerText;
                // Both "0000" and "0" count as success. Every invoice field is read from the
                // OUTSTR element.
                if (state == "0000" || state == "0")
                {
                    //获取系统参数 专票PDF规则
                    SystemParamValue spv = new SystemParamValue();
                    // Entry 9 of parameter 3035200605 is placed in front of XZM. The same address
                    // is used for both the PDF and the JPG URL.
                    string pdfRoot = spv.getParamValue("3035200605", "9");
                    response.ReturnCode = 0;
                    response.BillCode = responseDocmen.DocumentElement.SelectSingleNode("OUTSTR").SelectSingleNode("FP_DM").InnerText;
                    response.BillNum = responseDocmen.DocumentElement.SelectSingleNode("OUTSTR").SelectSingleNode("FP_HM").InnerText;
                    response.BillType = GetDZBillType();
                    response.BillDate = responseDocmen.DocumentElement.SelectSingleNode("OUTSTR").SelectSingleNode("KPRQ").InnerText;
                    response.BillPDFUrl = pdfRoot + responseDocmen.DocumentElement.SelectSingleNode("OUTSTR").SelectSingleNode("XZM").InnerText;
                    response.BillJPGUrl = pdfRoot + responseDocmen.DocumentElement.SelectSingleNode("OUTSTR").SelectSingleNode("XZM").InnerText;
                }
                else
                {
                    // A failure takes its message from ErrData/ERRMSG and sets ReturnCode -100. If
                    // that node is missing, the catch block gives -200 instead.
                    response.ReturnMsg = responseDocmen.DocumentElement.SelectSingleNode("ErrData").SelectSingleNode("ERRMSG").InnerText;
                    response.ReturnCode = -100;
                }
            }
            catch (Exception ex)
            {
                response.ReturnCode = -200;
                response.ReturnMsg = ex.Message;
            }
        }



        /// <summary>
        /// Computes HMAC-SHA1 over the UTF-8 bytes of the text, keyed with the UTF-8 bytes of the
        /// key. The result is returned as a 40-character lowercase hex string. The method is
        /// static, so it uses no instance state.
        /// </summary>
        public static string HMACSHA1Encrypt(string EncryptText, string EncryptKey)
        {
            HMACSHA1 myHMACMD5 = new HMACSHA1(Encoding.UTF8.GetBytes(EncryptKey));
            byte[] btrResult = myHMACMD5.ComputeHash(Encoding.UTF8.GetBytes(EncryptText));
            StringBuilder sb = new StringBuilder();
            foreach (byte b in btrResult)
            {
                // The x2 format pads each byte to two digits, so 0x0A becomes "0a" and the string
                // length stays fixed.
                sb.AppendFormat("{0:x2}", b);
            }
            return sb.ToString();
        }

    }
}
