/*
 * Builds an invoice request for a bill's charge rows, posts it to a configured server, and records
 * the outcome, plus helpers that fetch a stored invoice's PDF address and read or update
 * Bill_DzBillInfo rows by OrderNo. PostDZFPBillInfoFJ loads the house tax setting and the item
 * rows. It turns each row into an XML item line and a BillDetail, wraps the invoice XML as Base64
 * inside an outer envelope, and posts it. On success it polls a download request and then saves
 * the header and details through SaveDzBillInfo and SaveBillDetail. Several inputs, such as YFPHM,
 * BillRemark, MobilePhone, the customer fields and the three user-name fields, are instance
 * members that the method reads and in one case truncates, so they must be set on the object
 * before the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Services;
using System.Data;
using System.Web.Services.Protocols;
using System.Web;
using System.Data.SqlClient;
using System.Xml;
using System.Threading;

using BelleRia.Base;
using BelleRia.Ado;
using DataSource = BelleRia.DataSource;
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using BelleRia.Log;
using Newtonsoft.Json;

namespace WyglClass.Charge
{
    public partial class BillTax
    {
        /// <summary>
        /// 账单电子发票
        /// </summary>
        /// <param name="FPQQLSH"></param>
        /// <param name="billTitle"></param>
        /// <param name="paymentIDs"></param>
        /// <param name="preIDs"></param>
        /// <param name="SessionID"></param>
        /// <returns></returns>
        public DZFPResponse PostDZFPBillInfoFJ(string FPQQLSH, string billTitle, string paymentIDs, string preIDs, string SessionID,int DBID)
        {
            // GR is what the caller receives. Every failure after the HTTP post ends with
            // ReturnCode -200 and the raw server text in ReturnMsg.
            DZFPResponse GR = new DZFPResponse();      
            List<BillDetail> BDList = new List<BillDetail>();
            string ResultStr = string.Empty;
            string postXml = string.Empty;
            
            HouseTaxInfo HTI = new HouseTaxInfo();
            // Settings come from the pre-IDs when paymentIDs is null or empty, and from the
            // payment IDs otherwise.
            if (BelleRia.Base.PublicFuction.CNullToStr(paymentIDs) == "")
            {
                HTI = GetHouseTaxSetting2(preIDs, DBID);
            }
            else {
                HTI = GetHouseTaxSetting(paymentIDs,DBID); 
            }
            string AppKey = string.Empty;
            string AppID = string.Empty;
            BelleRia.Ado.SystemParamValue pv = new BelleRia.Ado.SystemParamValue();
            AppKey = HTI.AppKey;
            // AppKey and AppID from the house setting take priority, and the system parameter
            // values are used only when these are null or empty.
            if (string.IsNullOrEmpty(AppKey))
            {
                AppKey = pv.getParamValue("3035200605", "7");
            }

            AppID = HTI.AppID;
            if (string.IsNullOrEmpty(AppID))
            {
                AppID = pv.getParamValue("3035200605", "6");
            }
          
            string PostUrl = pv.getParamValue("3035200605", "5"); ;

            // These configuration checks throw before the try block, so unlike the later failures
            // they reach the caller as exceptions instead of a -200 response.
            if (string.IsNullOrEmpty(PostUrl))
            {
                throw new Exception("未设置税控电子开票服务器地址,参数[3035200605]");
            }

            if (string.IsNullOrEmpty(AppKey) || string.IsNullOrEmpty(AppID))
            {
                throw new Exception("未设置税控电子开票秘钥");
            }
            // Template for each item's remark, with bracketed placeholder tokens that the loop
            // below replaces per row.
            string chargeItemNameRemark = BelleRia.Base.PublicFuction.CNullToStr(pv.getParamValue("303534090", "1"));
            string xml = string.Empty;
            string xmxxs = string.Empty;
            string xmxxs2 = string.Empty;
            // IsRed is the sign multiplier (1 or -1) applied to quantities and amounts. The value
            // of red ("0" or "1") is sent as KPLX.
            int IsRed = 1;
            string ItemRemark = "";
            decimal SumNotTaxAmount = 0;
            decimal SumTaxAmount = 0;
            decimal SumTaxAmount2 = 0;
            string red = "0";
            string ItemRemark2 = "";
             DataTable dt = new DataTable();
            ReturnCode Rc =new ReturnCode();
            ParameterList parameterList = new ParameterList();
            parameterList.addParameter("@PaymentIDs", SqlDbType.VarChar, 0, paymentIDs);
            parameterList.addParameter("@SessionID", SqlDbType.VarChar, 1000, SessionID);
            parameterList.addParameter("@PreIDs", SqlDbType.VarChar, 0, preIDs);
            parameterList.addParameter("@UserID", SqlDbType.BigInt, 0, BelleRia.Ado.SystemUsers.UserID);
            // When DBID is greater than 1, the procedure runs on a sub-database whose connection
            // string is looked up by DBID and decrypted. Otherwise it runs on the default source.
            if (DBID > 1)
            {
                string subDbStr = SubConnStringRouteByDBID(DBID);
                 SqlConnection Tcon = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(subDbStr));
                 Rc = DataSource.RunProc(Tcon, "Charge_Bill_DisplayForDZFP", parameterList, dt);
            }
            else
            {
                Rc = BelleRia.DataSource.RunProc("Charge_Bill_DisplayForDZFP", parameterList, dt);
            
            }
           
            int iscalc;
            // A non-positive Rc.Code skips the loop, so no item lines or details are built and all
            // three totals stay zero.
            if (Rc.Code > 0)
            {
                // When iscalc is 0, item names omit the CalcDate suffix.
                iscalc = IsShowCalc2();
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    DataRow dr = dt.Rows[i];
                    CxfServerKpDetail Cs = new CxfServerKpDetail();
                    decimal Amount = BelleRia.Base.PublicFuction.CNullToDec(dr["BillFund"]);
                    // A non-empty YFPHM turns a positive BillFund negative. For example, 100
                    // becomes -100, which then sets IsRed to -1 and red to "1".
                    if (Amount > 0 && BelleRia.Base.PublicFuction.CNullToStr(YFPHM) != "") {
                        Amount = (0 - Amount);
                    }
                    
                    // IsRed is never reset to 1 inside the loop, so once a row sets it to -1 that
                    // sign applies to every later row as well.
                    if (Amount < 0) {
                        IsRed = -1;
                        red = "1";
                    }
                    // TaxRate is stored as a percentage and sent as a fraction. For example, 13
                    // becomes "0.13".
                    string TaxRate = (BelleRia.Base.PublicFuction.CNullToDec(dr["TaxRate"]) / 100).ToString("0.00");//税率
                    string SumAmount = ((BelleRia.Base.PublicFuction.CNullToDec(dr["NotTaxAmount"]) + BelleRia.Base.PublicFuction.CNullToDec(dr["TaxAmount"])) * IsRed).ToString("0.00");//总金额
                    string SumAmount2 = (BelleRia.Base.PublicFuction.CNullToDec(dr["NotTaxAmount"]) + BelleRia.Base.PublicFuction.CNullToDec(dr["TaxAmount"])).ToString("0.00");//总金额
                    // The item name defaults to ChargeItemName followed by CalcDate. The name
                    // alone is used when iscalc is 0 or CalcDate is "-".
                    string calcDate = BelleRia.Base.PublicFuction.CNullToStr(dr["ChargeItemName"]) + BelleRia.Base.PublicFuction.CNullToStr(dr["CalcDate"]);
                    if (iscalc == 0)
                    {
                        calcDate = BelleRia.Base.PublicFuction.CNullToStr(dr["ChargeItemName"]);
                    }
                    if (BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[i]["CalcDate"]) == "-")
                    {
                        calcDate = BelleRia.Base.PublicFuction.CNullToStr(dr["ChargeItemName"]);
                    }
                   
                    // XMDJ carries the unsigned NotTaxAmount, while XMSL, XMJE and SE carry the
                    // sign. For a red row with NotTaxAmount 94.34 and TaxAmount 5.66, this gives
                    // XMSL -1, XMDJ 94.34, XMJE -94.34 and SE -5.66.
                    xmxxs2 += "<COMMON_FPKJ_XMXX>";
                    xmxxs2 += getXmlNode("FPHXZ", "0");//0正常上传，1折扣行上传 2被折扣行上传
                    xmxxs2 += getXmlNode("SPBM", BelleRia.Base.PublicFuction.CNullToStr(dr["GoodsTaxNo"]));
                    xmxxs2 += getXmlNode("ZXBM", "01");//商品自行编码
                    xmxxs2 += getXmlNode("YHZCBS", "0");
                    xmxxs2 += getXmlNode("LSLBS", "");
                    xmxxs2 += getXmlNode("ZZSTSGL", "");
                    xmxxs2 += getXmlNode("XMMC", calcDate);
                    xmxxs2 += getXmlNode("GGXH", "");
                    xmxxs2 += getXmlNode("DW", "");
                    xmxxs2 += getXmlNode("XMSL", IsRed.ToString());//冲红-1
                    xmxxs2 += getXmlNode("XMDJ", BelleRia.Base.PublicFuction.CNullToDec(dr["NotTaxAmount"]).ToString("0.00"));
                    xmxxs2 += getXmlNode("XMJE", (BelleRia.Base.PublicFuction.CNullToDec(dr["NotTaxAmount"]) * IsRed).ToString("0.00"));
                    xmxxs2 += getXmlNode("SL", TaxRate);
                    xmxxs2 += getXmlNode("SE", (BelleRia.Base.PublicFuction.CNullToDec(dr["TaxAmount"]) * IsRed).ToString("0.00"));
                    xmxxs2 += "</COMMON_FPKJ_XMXX>";

                    string ItemRemark3 = chargeItemNameRemark;
                    // With positive UseDegrees, the meter placeholder becomes the last, current
                    // and used readings. Otherwise the placeholder is removed together with one
                    // neighbouring comma. The comma before it is tried first, then the one after,
                    // so "[收费项目],[仪表读数]" collapses to "[收费项目]".
                    if (BelleRia.Base.PublicFuction.CNullToDec(dt.Rows[i]["UseDegrees"]) > 0)
                    {
                        string readRemark = "上期读数:" + BelleRia.Base.PublicFuction.CNullToDec(dt.Rows[i]["LastReadDegree"]).ToString("0.00") + ",本期读数:" + BelleRia.Base.PublicFuction.CNullToDec(dt.Rows[i]["CurrentReadDegree"]).ToString("0.00") + ",使用度数:" + BelleRia.Base.PublicFuction.CNullToDec(dt.Rows[i]["UseDegrees"]).ToString("0.00");
                        ItemRemark3 = ItemRemark3.Replace("[仪表读数]", readRemark);
                    }
                    else {
                        if (ItemRemark3.Contains(",[仪表读数]")) {
                            ItemRemark3 = ItemRemark3.Replace(",[仪表读数]", "");
                        }
                        else {
                            ItemRemark3 = ItemRemark3.Replace("[仪表读数],", "");
                        }                      
                       
                    }
                    // The period is appended to the item name only when IsShowCalc returns 1 for
                    // this ChargeItem and the template has no separate period token, so the period
                    // is never printed twice.
                    if (IsShowCalc(BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[i]["ChargeItem"])) == 1 && !ItemRemark3.Contains("[计费周期]"))
                    {
                        ItemRemark3 = ItemRemark3.Replace("[收费项目]", BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[i]["ChargeItemName"]) + BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[i]["CalcDate"]));
                    }
                    else {
                        ItemRemark3 = ItemRemark3.Replace("[收费项目]", BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[i]["ChargeItemName"]));
                    }
                    ItemRemark3 = ItemRemark3.Replace("[计费周期]", BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[i]["CalcDate"]));
                    ItemRemark3 = ItemRemark3.Replace("[单价]", "单价:" + BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[i]["Price"]));
                    ItemRemark3 = ItemRemark3.Replace("[面积/用量]", "面积/用量:" + BelleRia.Base.PublicFuction.CNullToDec(dt.Rows[i]["Amount"]).ToString("0.00"));
                    ItemRemark3 = ItemRemark3.Replace("[面积]", "面积:" + BelleRia.Base.PublicFuction.CNullToDec(dt.Rows[i]["Amount"]).ToString("0.00"));
                    ItemRemark3 = ItemRemark3.Replace("[金额]", "金额:" + BelleRia.Base.PublicFuction.CNullToDec(dt.Rows[i]["BillFund"]).ToString("0.00"));
                        
                    // Only the first row keeps the "[房产全称]," token, so the house list is inserted
                    // once after the remarks are joined.
                    if (i > 0) {
                        ItemRemark3 = ItemRemark3.Replace("[房产全称],", "");
                    }
                    // Each row's remark is appended with a trailing ";". The totals add signed
                    // amounts, so JSHJ, HJJE and HJSE come out negative for a red invoice.
                    ItemRemark2 = ItemRemark2+ItemRemark3+";";
                    SumNotTaxAmount += (BelleRia.Base.PublicFuction.CNullToDec(dr["NotTaxAmount"]) * IsRed);
                    SumTaxAmount += (BelleRia.Base.PublicFuction.CNullToDec(dr["TaxAmount"]) * IsRed);
                    SumTaxAmount2 += ((BelleRia.Base.PublicFuction.CNullToDec(dr["NotTaxAmount"]) + BelleRia.Base.PublicFuction.CNullToDec(dr["TaxAmount"])) * IsRed);

                    // BillDetail mirrors the item line with signed amounts. It is saved under the
                    // new bill ID only after a successful or pending response.
                    BillDetail Bd = new BillDetail();
                    Bd.GoodsTaxNo = BelleRia.Base.PublicFuction.CNullToStr(dr["GoodsTaxNo"]);
                    Bd.SPMC = calcDate;
                    Bd.XMDJ = BelleRia.Base.PublicFuction.CNullToDec(dr["NotTaxAmount"]).ToString("0.00");
                    Bd.XMSL = IsRed.ToString();
                    Bd.NotTaxAmount = BelleRia.Base.PublicFuction.CNullToDec(dr["NotTaxAmount"]) * IsRed;
                    Bd.TaxAmount = BelleRia.Base.PublicFuction.CNullToDec(dr["TaxAmount"]) * IsRed;
                    Bd.TaxRate = BelleRia.Base.PublicFuction.CNullToDec(dr["TaxRate"]);
                    

                    BDList.Add(Bd);
                }
            }
            // Item remarks are used only when paymentIDs is non-empty and BillRemark is empty. The
            // trailing ";" is stripped, and the house-name token is replaced with GetHouseList
            // output plus ";". In every other case, BillRemark is used as is and may be empty.
            if (BelleRia.Base.PublicFuction.CNullToStr(paymentIDs) != ""&&BelleRia.Base.PublicFuction.CNullToStr(BillRemark)=="")
                {
                    if (ItemRemark2 != "") {
                        ItemRemark2=ItemRemark2.Substring(0,ItemRemark2.Length-1);
                    }
                    ItemRemark = ItemRemark2.Replace("[房产全称],",GetHouseList(paymentIDs, DBID) + ";");
                }
                else { 
                    ItemRemark = BelleRia.Base.PublicFuction.CNullToStr(BillRemark); 
                }
            // A red invoice replaces the whole remark with a reference to the original invoice
            // code YFPDM and number YFPHM.
            if (IsRed == -1) {
                ItemRemark = "对应正数发票代码:" +BelleRia.Base.PublicFuction.CNullToStr(YFPDM)+ "号码:" + BelleRia.Base.PublicFuction.CNullToStr(YFPHM);
            }
            // BZ is capped at 100 characters, and MobilePhone, which is an instance member, is cut
            // to 13 characters in place.
            if (ItemRemark.Length > 100) {
                ItemRemark = ItemRemark.Substring(0, 100);
            }
            if (BelleRia.Base.PublicFuction.CNullToStr(MobilePhone).Length > 13)
            {
                MobilePhone = BelleRia.Base.PublicFuction.CNullToStr(MobilePhone).Substring(0, 13);
            }

            // The inner invoice XML is declared as GBK. Its header carries the seller data from
            // HTI, the buyer data from the arguments and members, and the signed totals.
            xml += "<?xml version=\"1.0\" encoding=\"gbk\"?>";
            xml += "<business id=\"FPKJ\" comment=\"发票开具\">";
            xml += "<REQUEST_COMMON_FPKJ class=\" REQUEST_COMMON_FPKJ\">";//发票
            xml += "<COMMON_FPKJ_FPT class=\"COMMON_FPKJ_FPT\">";//基本信息
            xml += getXmlNode("FPQQLSH", FPQQLSH);
            xml += getXmlNode("ORDERID", FPQQLSH);
            xml += getXmlNode("KPLX", red);//开票类型 0正常 1退票
            xml += getXmlNode("BMB_BBH", "12.0");
            xml += getXmlNode("ZSFS", "0");//征税方式0 普通征税,2 差额征税
            xml += getXmlNode("TSPZ", "00");
            xml += getXmlNode("XSF_NSRSBH", HTI.TaxNo);
            xml += getXmlNode("XSF_MC", HTI.CompanyName);
            xml += getXmlNode("XSF_DZDH", HTI.Address + HTI.LinkPhone);
            xml += getXmlNode("XSF_YHZH", HTI.BankName + HTI.BankNo);
            xml += getXmlNode("XSF_LXFS", "");
            xml += getXmlNode("GMF_NSRSBH", "00");
            xml += getXmlNode("GMF_MC", billTitle);
            xml += getXmlNode("GMF_DZDH", BelleRia.Base.PublicFuction.CNullToStr(CustomerAddressPhone));
            xml += getXmlNode("GMF_YHZH", BelleRia.Base.PublicFuction.CNullToStr(CustomerBankAccount));
            xml += getXmlNode("GMF_LXFS", "");
            // Each signer name falls back first to the current user's name and then to "admin"
            // when the specific name is empty.
            xml += getXmlNode("KPR", BelleRia.Base.PublicFuction.CNullToStr(KPRUserName) == "" ? (BelleRia.Base.PublicFuction.CNullToStr(BelleRia.Ado.SystemUsers.UserName) == "" ? "admin" : BelleRia.Ado.SystemUsers.UserName) : BelleRia.Base.PublicFuction.CNullToStr(KPRUserName));
            xml += getXmlNode("SKR", BelleRia.Base.PublicFuction.CNullToStr(SKRUserName) == "" ? (BelleRia.Base.PublicFuction.CNullToStr(BelleRia.Ado.SystemUsers.UserName) == "" ? "admin" : BelleRia.Ado.SystemUsers.UserName) : BelleRia.Base.PublicFuction.CNullToStr(SKRUserName));//收款人姓名
            xml += getXmlNode("FHR", BelleRia.Base.PublicFuction.CNullToStr(FHRUserName) == "" ? (BelleRia.Base.PublicFuction.CNullToStr(BelleRia.Ado.SystemUsers.UserName) == "" ? "admin" : BelleRia.Ado.SystemUsers.UserName) : BelleRia.Base.PublicFuction.CNullToStr(FHRUserName));//复核人
            xml += getXmlNode("GMF_LXFS", "");
            xml += getXmlNode("GMF_LXFS", "");
            xml += getXmlNode("GMF_LXFS", BelleRia.Base.PublicFuction.CNullToStr(KPRUserName) == "" ? (BelleRia.Base.PublicFuction.CNullToStr(BelleRia.Ado.SystemUsers.UserName) == "" ? "admin" : BelleRia.Ado.SystemUsers.UserName) : BelleRia.Base.PublicFuction.CNullToStr(KPRUserName));
            xml += getXmlNode("YFP_DM", BelleRia.Base.PublicFuction.CNullToStr(YFPDM));//原发票代码
            xml += getXmlNode("YFP_HM", BelleRia.Base.PublicFuction.CNullToStr(YFPHM));//原发票号码
            xml += getXmlNode("JSHJ", SumTaxAmount2.ToString("0.00"));
            xml += getXmlNode("HJJE", SumNotTaxAmount.ToString("0.00"));
            xml += getXmlNode("HJSE", SumTaxAmount.ToString("0.00"));
            xml += getXmlNode("KCE", "0");
            xml += getXmlNode("BZ", ItemRemark);
            xml += "</COMMON_FPKJ_FPT>";
           
            // The size attribute is dt.Rows.Count, which matches the number of item lines only
            // when the loop ran over every row.
            xml += "<COMMON_FPKJ_XMXXS class=\"COMMON_FPKJ_XMXX\" size=\"" + dt.Rows.Count + "\">";//多条记录合成一条
            xml += xmxxs2;

            xml += "</COMMON_FPKJ_XMXXS>";

            xml += "</REQUEST_COMMON_FPKJ >";

            xml += "</business>";



            // In the outer envelope, AppID goes into JQBH, the tax number into the AppID node and
            // AppKey into Access_Token. The inner invoice XML is embedded in FPXML after
            // ToBase64String.
            postXml = "<?xml version=\"1.0\" encoding=\"gbk\"?>";
            postXml += "<business id=\"DZFPKJ\" comment=\"电子发票开具\">";
            postXml += "<body yylxdm=\"1\">";
            postXml += "<input>";
            postXml += getXmlNode("JQBH", AppID);//机器编号
            postXml += getXmlNode("DIRECT", "4");
            postXml += getXmlNode("AppID", HTI.TaxNo);//税号
            postXml += getXmlNode("Access_Token", AppKey);//秘钥
            postXml += getXmlNode("XSF_LXFS", HTI.LinkPhone);//电话
            postXml += getXmlNode("GMF_LXFS", BelleRia.Base.PublicFuction.CNullToStr(CustomerAddressPhone));//地址电话
            postXml += "<FPXML>";
            postXml += ToBase64String(xml);
            postXml += "</FPXML>";
            postXml += getXmlNode("SKType", "0");
            postXml += getXmlNode("BussinessID", "FPKJ");
            postXml += "</input>";
            postXml += "</body>";
            postXml += "</business>";
            // The logged copy masks the Access_Token node by replacing the exact node text
            // produced by getXmlNode, so the key does not appear in either log.
            string logPostXml = postXml.Replace(getXmlNode("Access_Token", AppKey), getXmlNode("Access_Token", "******"));
            dbLog.LogMessage("电子发票开票请求:" + PostUrl + "?Request=" + logPostXml);
            InsertSystemLog("电子发票开票请求:" + PostUrl + "?Request=" + logPostXml);
            dbLog.LogMessage("电子发票开票请求:" + PostUrl + "?Request=" + ToBase64String(logPostXml));
            InsertSystemLog("电子发票开票请求:" + PostUrl + "?Request=" + ToBase64String(logPostXml));

            // custP starts as "9999" so that a failure before any response is parsed never matches
            // a success or pending code.
            string custP = "9999";
            string ReturnFPQQLSH = "";
            try
            {
                // The whole envelope is passed through ToBase64String and then URL-encoded as
                // UTF-8 before the post.
                string postdata = System.Web.HttpUtility.UrlEncode(ToBase64String(postXml), System.Text.Encoding.UTF8); ;
                ResultStr = BelleRia.Base.DoHttpPost.DoPost(postdata, PostUrl);
                dbLog.LogMessage("电子发票开票返回:" + ResultStr);
                InsertSystemLog("电子发票开票返回:" + ResultStr);
                XmlDocument xd = new XmlDocument();
                // If the response is not XML or lacks any of the five nodes read here, LoadXml
                // throws or SelectSingleNode returns null and InnerText throws. Either way the
                // catch below produces -200.
                xd.LoadXml(ResultStr);
                custP = xd.DocumentElement.SelectSingleNode("RETURNCODE").InnerText;
                ReturnFPQQLSH = xd.DocumentElement.SelectSingleNode("FPQQLSH").InnerText;
                string FP_DM = xd.DocumentElement.SelectSingleNode("FP_DM").InnerText;
                string FP_HM = xd.DocumentElement.SelectSingleNode("FP_HM").InnerText;
                string KPRQ = xd.DocumentElement.SelectSingleNode("KPRQ").InnerText;

                // "0000" and "0" are the only codes treated as success. Any other issue code skips
                // the download step, and the issue response itself goes to DealResponse51.
                if (custP == "0000" || custP == "0")
                {

                    // This download request identifies the new invoice by the returned FP_DM,
                    // FP_HM and KPRQ plus the signed JSHJ total. It is Base64-wrapped into FPXML
                    // in the same way as the issue request.
                    string xmlForPdf = "";
                    xmlForPdf += "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
                    xmlForPdf += "<business id=\"FPCFDZDZPT\">";
                    xmlForPdf += "<body>";
                    xmlForPdf += "<input>";
                    xmlForPdf += "<fpxx count=\"1\">";
                    xmlForPdf += "<group xh=\"1\">";
                    xmlForPdf += getXmlNode("fpdm", FP_DM);
                    xmlForPdf += getXmlNode("fphm", FP_HM);
                    xmlForPdf += getXmlNode("jshj", SumTaxAmount2.ToString("0.00"));
                    xmlForPdf += getXmlNode("kprq", KPRQ);
                    xmlForPdf += "</group>";
                    xmlForPdf += "</fpxx>";
                    xmlForPdf += "</input>";
                    xmlForPdf += "</body>";
                    xmlForPdf += "</business>";
                    string postXml2 = "";
                    postXml2 = "<?xml version=\"1.0\" encoding=\"gbk\"?>";
                    postXml2 += "<business id=\"DZFPXZ\" comment=\"电子发票下载\">";
                    postXml2 += "<body yylxdm=\"1\">";
                    postXml2 += "<input>";
                    postXml2 += getXmlNode("NSRSBH", HTI.TaxNo);//税号
                    postXml2 += getXmlNode("XSF_MC", HTI.CompanyName);
                    postXml2 += getXmlNode("JQBH", AppID);//机器编号
                    postXml2 += getXmlNode("DIRECT", "3");
                    postXml2 += "<FPXML>";
                    postXml2 += ToBase64String(xmlForPdf);
                    postXml2 += "</FPXML>";
                    postXml2 += "</input>";
                    postXml2 += "</body>";
                    postXml2 += "</business>";
                    // WaitTime is the parameter value in seconds when it is positive, and 2
                    // otherwise, for example when the parameter is missing or 0.
                    int WaitTime = BelleRia.Base.PublicFuction.CNullToInt(pv.getParamValue("3035200625", "1")) > 0 ? BelleRia.Base.PublicFuction.CNullToInt(pv.getParamValue("3035200625", "1")) : 2;
                    // The download is tried at most five times. A success code sets i to 5 to end
                    // the loop. Codes 0001, 0002, 1003 and 2003 wait WaitTime seconds before the
                    // next try, and any other code retries at once.
                    for (int i = 0; i < 5; i++) {
                        dbLog.LogMessage("电子发票查询请求:" + PostUrl + "?Request=" + postXml2);
                        InsertSystemLog("电子发票查询请求:" + PostUrl + "?Request=" + postXml2);
                        dbLog.LogMessage("电子发票查询请求:" + PostUrl + "?Request=" + ToBase64String(postXml2));
                        InsertSystemLog("电子发票查询请求:" + PostUrl + "?Request=" + ToBase64String(postXml2));
                        string postdata2 = System.Web.HttpUtility.UrlEncode(ToBase64String(postXml2), System.Text.Encoding.UTF8); ;
                        ResultStr = BelleRia.Base.DoHttpPost.DoPost(postdata2, PostUrl);
                        dbLog.LogMessage("电子发票开票返回:" + ResultStr);
                        InsertSystemLog("电子发票开票返回:" + ResultStr);
                        XmlDocument xd2 = new XmlDocument();
                        xd2.LoadXml(ResultStr);
                        // After polling, custP and ResultStr hold the last download response's
                        // CODE and text, which drive the checks below.
                        custP = xd2.DocumentElement.SelectSingleNode("CODE").InnerText;
                        if (custP == "0000"||custP=="0") {
                            i = 5;
                        } else if (custP == "0001" || custP == "0002"|| custP == "1003"|| custP == "2003") {
                            Thread.Sleep(WaitTime * 1000);
                        }
                    }                  
                }
                // DealResponse51 fills GR from ResultStr, which is the last download response
                // after a successful issue and the issue response otherwise.
                DealResponse51(ResultStr, GR);
                // A zero ReturnCode saves the bill with status 1. Pending codes 0001, 0002 and
                // 1003 save it with status 0 and call DeleteSessionID. Details are saved only when
                // a positive bill ID comes back.
                if (GR.ReturnCode == 0)
                {
                   long chargebillid= SaveDzBillInfo(HTI.PrecinctID, paymentIDs, preIDs, SessionID, billTitle, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount,
                        ReturnFPQQLSH, FPQQLSH, HTI.TaxNo, AppKey, ItemRemark, 1,DBID);
                   if (chargebillid > 0)
                   {
                       SaveBillDetail(BDList, chargebillid, DBID);
                   }
                }
                else if (custP == "0001" || custP == "0002" || custP == "1003")
                {
                    long chargebillid = SaveDzBillInfo(HTI.PrecinctID, paymentIDs, preIDs, SessionID, billTitle, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount,
                        ReturnFPQQLSH, FPQQLSH, HTI.TaxNo, AppKey, ItemRemark, 0, DBID);
                    if (chargebillid > 0)
                    {
                        SaveBillDetail(BDList, chargebillid, DBID);
                    }
                    DeleteSessionID(SessionID);
                }
                // Any non-zero ReturnCode, including the pending case that was just saved, is
                // thrown. The catch then overwrites GR with -200 and the raw response text.
                if (GR.ReturnCode != 0)
                {
                    throw new Exception(GR.ReturnMsg);
                }

            }
            catch (Exception)
            {
                GR.ReturnCode = -200;
                GR.ReturnMsg = ResultStr;
            }
            return GR;
        }
                
      

        /// <summary>
        /// 打印电子发票
        /// </summary>
        /// <param name="FPQQLSH"></param>
        /// <returns></returns>
        public string FPCFDZDZPT(string FPQQLSH)
        {
            // An empty string is returned when no Bill_DzBillInfo row matches FPQQLSH.
            string pdfurl = "";
            DataTable dt=QueryElectricKpInfo(FPQQLSH);
            if (dt.Rows.Count > 0)
            {
                // The stored Xml1, Xml2 and Xml3, Remark and TaxNo values, together with the
                // detail-line count, are handed to WHHZMDealResponse2, which produces the returned
                // URL.
                string postxml1 = BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[0]["Xml1"]);
                string postxml2 = BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[0]["Xml2"]);
                string postxml3 = BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[0]["Xml3"]);
                string remark = BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[0]["Remark"]);
                string taxNo = BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[0]["TaxNo"]);
                int Amount = QueryElectricKpCount(FPQQLSH);
                WHHZMResponse Response = new WHHZMResponse();
                pdfurl = WHHZMDealResponse2(postxml1, Response, postxml2, postxml3, taxNo, FPQQLSH, Amount,remark);
            }
            return pdfurl;
        }


        /// <summary>
        /// Fetches a PDF address from the dzfpQQz service for the given FPQQLSH, keyed by the tax
        /// settings of BillUsedID.
        /// </summary>
        public string FPCFDZDZPT(string Fpqqlsh, long BillUsedID)
        {
            string pdfurl = "";

            HouseTaxInfo HTI = new HouseTaxInfo();
            HTI = GetHouseTaxSetting(BillUsedID);
            string AppKey = string.Empty;
            BelleRia.Ado.SystemParamValue pv = new BelleRia.Ado.SystemParamValue();
            AppKey = HTI.AppKey;
            if (string.IsNullOrEmpty(AppKey))
            {
                AppKey = pv.getParamValue("3035200605", "7");
            }

            // The request JSON has GJC1 set to Fpqqlsh. It is AES-encrypted with AppKey, and the
            // result is placed in CONTENT next to the plain tax number in QYSH.
            SzAisinoDzfp dz = new SzAisinoDzfp();
            SzAisinoDzfpQQz quer = new SzAisinoDzfpQQz();
            quer.GJC1 = Fpqqlsh;
            string cont = JsonConvert.SerializeObject(quer);
            dbLog.LogMessage("电子发票签章CONTENT加密前内容:" + cont);
            InsertSystemLog("电子发票签章CONTENT加密前内容:" + cont);
            string encont = EncryptByAES(cont, AppKey);
            dz.CONTENT = encont;
            dz.QYSH = HTI.TaxNo;
            string srr = JsonConvert.SerializeObject(dz);
            dbLog.LogMessage("电子发票签章请求:" + srr);
            InsertSystemLog("电子发票签章请求:" + srr);
            WyglClass.szAisinoDzfp.SzAisinoDzfpCommServicePortTypeClient clientservice = new WyglClass.szAisinoDzfp.SzAisinoDzfpCommServicePortTypeClient();
            string ResultQryMsg = clientservice.dzfpQQz(srr);
            dbLog.LogMessage("电子发票签章返回:" + ResultQryMsg);
            InsertSystemLog("电子发票签章返回:" + ResultQryMsg);
            // The reply is read as a JSON list and only its first element is used, so an empty
            // list makes the index throw.
            List<SzAisinoDzfpResult> reuest = JsonConvert.DeserializeObject<List<SzAisinoDzfpResult>>(ResultQryMsg);
            SzAisinoDzfpResult SADResult = reuest[0];
            // Only "0000" yields PDFURL. Any other code throws with RETURNMSG.
            if (SADResult.RETURNCODE == "0000")
            {
                pdfurl = SADResult.PDFURL;
            }
            else {
                throw new Exception(SADResult.RETURNMSG);
            }
            return pdfurl;
        }

        /// <summary>
        /// Returns every column of all Bill_DzBillInfo rows with this OrderNo. The query always
        /// runs on the default data source, and the with(nolock) hint reads without waiting for
        /// locks.
        /// </summary>
        public DataTable QueryElectricKpInfo(string FPQQLSH)
        {
            DataTable dt = new DataTable();
            string sql = " select * from Bill_DzBillInfo with(nolock) where OrderNo=@OrderNo";
            ParameterList parameterList = new ParameterList();
            parameterList.addParameter("@OrderNo", SqlDbType.VarChar, 0, BelleRia.Base.PublicFuction.CNullToStr(FPQQLSH));
            DataSource.Query(sql, parameterList, dt);
            return dt;
        }

        /// <summary>
        /// Counts detail rows belonging to every header row with this OrderNo, and returns 0 when
        /// none exist.
        /// </summary>
        public int QueryElectricKpCount(string FPQQLSH)
        {
            int Amount = 0;
            DataTable dt = new DataTable();
            string sql = " select COUNT(1) from Bill_DzBillInfoDetail with(nolock) where DzID in (select ID from Bill_DzBillInfo with(nolock)  where OrderNo=@OrderNo)";
            ParameterList parameterList = new ParameterList();
            parameterList.addParameter("@OrderNo", SqlDbType.VarChar, 0, BelleRia.Base.PublicFuction.CNullToStr(FPQQLSH));
            DataSource.Query(sql, parameterList, dt);
            if (dt.Rows.Count > 0)
            {
                Amount = BelleRia.Base.PublicFuction.CNullToInt(dt.Rows[0][0]);
            }
            return Amount;
        }

        /// <summary>
        /// Returns the first non-empty RefOrderNo stored for this OrderNo, or "" when none is
        /// found. In SQL, a NULL RefOrderNo also fails the != '' test.
        /// </summary>
        public string IsRefOrderNo(string FPQQLSH)
        {
            string RefOrderNo = "";
            DataTable dt = new DataTable();
            string sql = " select RefOrderNo from Bill_DzBillInfo with(nolock) where RefOrderNo!='' and OrderNo=@OrderNo";
            ParameterList parameterList = new ParameterList();
            parameterList.addParameter("@OrderNo", SqlDbType.VarChar, 0, BelleRia.Base.PublicFuction.CNullToStr(FPQQLSH));
            DataSource.Query(sql, parameterList, dt);
            if (dt.Rows.Count > 0)
            {
                RefOrderNo = BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[0][0]);
            }
            return RefOrderNo;
        }


        /// <summary>
        /// Same lookup as the overload above, but it runs on the caller's connection, for example a
        /// routed sub-database.
        /// </summary>
        public string IsRefOrderNo(string FPQQLSH,SqlConnection conn)
        {
            string RefOrderNo = "";
            DataTable dt = new DataTable();
            string sql = " select RefOrderNo from Bill_DzBillInfo with(nolock) where RefOrderNo!='' and OrderNo=@OrderNo";
            ParameterList parameterList = new ParameterList();
            parameterList.addParameter("@OrderNo", SqlDbType.VarChar, 0, BelleRia.Base.PublicFuction.CNullToStr(FPQQLSH));
            DataSource.Query(conn, sql, parameterList, dt);
            if (dt.Rows.Count > 0)
            {
                RefOrderNo = BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[0][0]);
            }
            return RefOrderNo;
        }

        /// <summary>
        /// Sets RefOrderNo on every Bill_DzBillInfo row with this OrderNo. The statement goes
        /// through DataSource.Query, and the DataTable it fills is discarded.
        /// </summary>
        public void SaveRefOrderNo(string FPQQLSH, string RefOrderNo)
        {
            DataTable dt = new DataTable();
            string sql = " update Bill_DzBillInfo set RefOrderNo=@RefOrderNo where OrderNo=@OrderNo";
            ParameterList parameterList = new ParameterList();
            parameterList.addParameter("@RefOrderNo", SqlDbType.VarChar, 0, BelleRia.Base.PublicFuction.CNullToStr(RefOrderNo));
            parameterList.addParameter("@OrderNo", SqlDbType.VarChar, 0, BelleRia.Base.PublicFuction.CNullToStr(FPQQLSH));
            DataSource.Query(sql, parameterList, dt);
        }

        /// <summary>
        /// 账单电子发票
        /// </summary>
        /// <param name="FPQQLSH"></param>
        /// <param name="CustomerName"></param>
        /// <param name="CustomerTaxCode"></param>
        /// <param name="CustomerAddressPhone"></param>
        /// <param name="CustomerBankAccount"></param>
        /// <param name="Remark"></param>
        /// <param name="ChargePaymentID"></param>
        /// <param name="ChargePreID"></param>
        /// <param name="kPRUserName"></param>
        /// <param name="fHRUserName"></param>
        /// <param name="sKRUserName"></param>
        /// <param name="MobilePhone"></param>
        /// <param name="SessionID"></param>
        /// <param name="IsAlipayCharge">不做处理0,正常收款,处理支付宝支付的账单2</param>
        /// <returns></returns>
        public string PostBillInfo(string FPQQLSH, string CustomerName, string CustomerTaxCode,
              string CustomerAddressPhone, string CustomerBankAccount, string Remark, string ChargePaymentID, string ChargePreID, string kPRUserName, string fHRUserName, string sKRUserName, string MobilePhone, string SessionID, int IsAlipayCharge, int invType)
        {
           // Forwards to the longer PostBillInfo overload, inserting "" as the extra argument
           // between SessionID and IsAlipayCharge.
           return PostBillInfo(FPQQLSH, CustomerName, CustomerTaxCode,
              CustomerAddressPhone, CustomerBankAccount, Remark, ChargePaymentID, ChargePreID, kPRUserName, fHRUserName, sKRUserName, MobilePhone, SessionID,"", IsAlipayCharge, invType);       
        }

    }
}
