/*
 * Builds and sends an electronic invoice request for one set of payment or prepayment rows, then
 * passes the reply to WHHZMDealResponse. WHPostDZFPBillInfA9 reads the detail rows through a
 * stored procedure and settles the sign (positive or negative invoice) over all rows. It then
 * builds two detail XML fragments together: one for the draft issue request and one for the later
 * signing request. It wraps the draft request in an outer envelope and posts it, either over HTTPS
 * or through a web service client. WHHZMDealResponse parses the issue reply, finishes the signing
 * request that the caller left open, and posts it. The caller saves the invoice and its details
 * whenever the reply carries an invoice number or code 0000.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.Xml;
using BelleRia;
using BelleRia.Base;
using BelleRia.Ado;
using Newtonsoft.Json;
using System.Security.Cryptography.X509Certificates;

using System.Security.Cryptography;

namespace WyglClass.Charge
{
    public partial class BillTax
    {
        /// <summary>
        /// 单张分票开票
        /// </summary>
        /// <param name="FPQQLSH">本次开票的流水号</param>
        /// <param name="paymentIDs">付款IDS</param>
        /// <param name="preIDs">预存款IDS</param>
        /// <returns></returns>
        public WHHZMResponse WHPostDZFPBillInfA9(string FPQQLSH,string billTitle, string paymentIDs, string preIDs, string SessionID, int DBID)
        {
            // Taken from the house tax setting first; a system parameter is used only when the
            // setting has no terminal code.
            string terninalCode = string.Empty;//发票开票终端

            SystemParamValue paramValue = new SystemParamValue();            

            // Used only in the HTTPS branch, where the seller tax number is appended as a final
            // path segment.
            string GetUrl = paramValue.getParamValue("3035200605", "5");
            // One BillDetail per row; the list is written only after SaveDzBillInfo returns an id
            // above zero.
            List<BillDetail> detailinfo = new List<BillDetail>(); //本地保存的发票明细
            
            // Finished in WHHZMDealResponse, which wraps it in FPQZ_XMXXS after the issued invoice
            // fields.
            string zlgsonStr = String.Empty; //签章请求的明细XML
            string getDetailXml2 = String.Empty;//开票请求的明细XML

            HouseTaxInfo get = new HouseTaxInfo();
            // An empty or null paymentIDs selects the prepayment path; otherwise the payment IDs
            // decide the setting.
            if (PublicFuction.CNullToStr(paymentIDs) == "")
            {
                get = GetHouseTaxSetting2(preIDs, DBID);
            }
            else
            {
                get = GetHouseTaxSetting(paymentIDs, DBID);
            }
            terninalCode = get.InvoiceTerminalCode;
            if (string.IsNullOrEmpty(terninalCode))
            {
                // Appending to an empty string, so the result is just the parameter value.
                terninalCode += paramValue.getParamValue("3035200605", "14");
            }
            string ddf_bh = "";
            // When this parameter is 1, each row's period count and price unit become the item
            // quantity and unit; otherwise quantity is 1 and the unit is empty.
            int isDisplayUseDegree = PublicFuction.CNullToInt(paramValue.getParamValue("3035200605", "19"));
            // Multiplier applied to quantities and amounts: 1 for a positive invoice, -1 for a
            // negative one.
            int flag = 1; //默认1去查询 退款蓝票2
            string BZ = "";

            // Running totals over all rows: net amount, tax, and net plus tax. The last one is
            // sent as JSHJ and checked against the quota.
            double HJJEdouble = 0;
            double HJSEdouble = 0;
            double XMJEdouble = 0;
            string FPKPLX = "0";  //0-正票， 1-负票
            string RemakBZ = "";

            DataTable detailBillDataSet = new DataTable();
            ReturnCode ret = new ReturnCode();

            // The same parameter list serves both connection branches.
            ParameterList plist = new ParameterList();
            plist.addParameter("@PaymentIDs", SqlDbType.VarChar, 0, paymentIDs);
            plist.addParameter("@SessionID", SqlDbType.VarChar, 1000, SessionID);
            plist.addParameter("@PreIDs", SqlDbType.VarChar, 0, preIDs);
            plist.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            // A DBID above 1 runs the procedure on a routed, decrypted connection string;
            // otherwise the default connection is used.
            if (DBID > 1)
            {
                string route = SubConnStringRouteByDBID(DBID);
                SqlConnection sqlcon = new SqlConnection(PublicFuction.Decrypt(route));
                ret = DataSource.RunProc(sqlcon, "Charge_Bill_DisplayForDZFP", plist, detailBillDataSet);
            }
            else
            {
                ret = DataSource.RunProc("Charge_Bill_DisplayForDZFP", plist, detailBillDataSet);
            }
           
            // When the procedure does not succeed, no rows are processed. The totals stay zero and
            // the detail XML stays empty, but the request below is still built and sent.
            if (ret.Code > 0)
            {
                // The sign is settled over all rows first, so a negative row makes every line of
                // the negative invoice negative, whatever the row order.
                for (int k = 0; k < detailBillDataSet.Rows.Count; k++)
                {
                    decimal scanFund = PublicFuction.CNullToDec(detailBillDataSet.Rows[k]["BillFund"]);
                    // A positive row also makes the invoice negative when an original invoice
                    // number YFPHM is present.
                    if (scanFund < 0 || (scanFund > 0 && PublicFuction.CNullToStr(YFPHM) != ""))
                    {
                        flag = -1;
                        FPKPLX = "1";
                    }
                }
                for (int i = 0; i < detailBillDataSet.Rows.Count; i++) //一张发票可能有多个收费项目
                {
                    DataRow dataRow = detailBillDataSet.Rows[i];
                    decimal billFund = PublicFuction.CNullToDec(dataRow["BillFund"]);//收费金额
                    // Negated only in this local value to drive the sign check; the amounts below
                    // use the row columns times flag.
                    if (billFund > 0 && PublicFuction.CNullToStr(YFPHM) != "")
                    {
                        billFund = 0 - billFund;
                    }
                    //假如在创建账单的时候对费用进行扣减 
                    if (billFund < 0)
                    {
                        // flag is -1 for every row of the invoice. It also switches the remark
                        // text and the save in the catch block.
                        flag = -1;
                        FPKPLX = "1";
                    }
                    decimal months = 1;
                    string polo = "";
                    if (isDisplayUseDegree == 1)
                    {
                        months = PublicFuction.CNullToDec((object)dataRow["PeriodCnt"]);
                        polo = PublicFuction.CNullToStr((object)dataRow["PriceUnit"]);
                        // A row with no period count stays one unit.
                        if (months == 0) months = 1;
                    }
                    // Percent to fraction as text, e.g. TaxRate 13 gives 13 / 100 = 0.13,
                    // formatted "0.13".
                    var call = (PublicFuction.CNullToDec(dataRow["TaxRate"]) / 100).ToString("0.00");//税率
                    var mau = PublicFuction.CNullToStr(dataRow["ChargeItemName"]);
                    // Item name written as *GoodsTaxName*ChargeItemName; the same text goes into
                    // both XML fragments and the saved detail.
                    var maq = "*" + PublicFuction.CNullToStr(dataRow["GoodsTaxName"]) + "*" + PublicFuction.CNullToStr(dataRow["ChargeItemName"]);/*项目名称*/
                    var mar = "";
                    var SL = call;
                    var mat = "";/*规格型号*/
                    var DW = polo;/*单位*/

                    // Quantity carries the sign, e.g. flag -1 and 3 months give XMSL -3.
                    double XMSL = double.Parse((flag * months).ToString());//项目数量
                    // The unit price is the net amount divided by the months, rounded to 8 places,
                    // and is not multiplied by flag. Only the quantity and the amount carry the
                    // sign. Example: 100 / 3 gives 33.33333333.
                    double XMDJ = double.Parse(Math.Round(PublicFuction.CNullToDec(dataRow["NotTaxAmount"]) / months, 8).ToString());
                    // Net amount and tax (SE) are rounded to two places through their string form
                    // before becoming doubles.
                    double XMJE = double.Parse((PublicFuction.CNullToDec(dataRow["NotTaxAmount"]) * flag).ToString("0.00"));
                    string FPHXZ = "0";
                    string HSBZ = "1";
                    double SE = double.Parse((PublicFuction.CNullToDec(dataRow["TaxAmount"]) * flag).ToString("0.00"));
                    string SPBM = PublicFuction.CNullToStr(dataRow["GoodsTaxNo"]);                    
                    string ZXBM = "";
                    // These fixed values are written identically into the issue detail and the
                    // signing detail.
                    char YHZCBS = '0';
                    string LSLBS = "";
                    string ZZSTSGL = "";
                    double SPJE;

                    //添加数据项
                    SPJE = XMJE;
                    // Rows with used degrees describe readings and usage; other rows describe
                    // area. Each row adds one segment to BZ.
                    if (PublicFuction.CNullToDec(detailBillDataSet.Rows[i]["UseDegrees"]) > 0)
                    {
                        string nha = ",上期读数:" + PublicFuction.CNullToDec(detailBillDataSet.Rows[i]["LastReadDegree"]).ToString("0.00") + ",本期读数:" + PublicFuction.CNullToDec(detailBillDataSet.Rows[i]["CurrentReadDegree"]).ToString("0.00") + ",使用度数:" + PublicFuction.CNullToDec(detailBillDataSet.Rows[i]["UseDegrees"]).ToString("0.00");
                        BZ = BZ + PublicFuction.CNullToStr((object)detailBillDataSet.Rows[i]["ChargeItemName"]) + nha + ",单价:" + PublicFuction.CNullToDec(detailBillDataSet.Rows[i]["Price"]).ToString("0.00") + ",金额:" + PublicFuction.CNullToDec(detailBillDataSet.Rows[i]["BillFund"]).ToString("0.00");

                    }
                    else
                    {
                        BZ = BZ + PublicFuction.CNullToStr((object)detailBillDataSet.Rows[i]["ChargeItemName"]) + ",面积:" + PublicFuction.CNullToDec(detailBillDataSet.Rows[i]["Amount"]).ToString("0.00") + ",单价:" + PublicFuction.CNullToDec(detailBillDataSet.Rows[i]["Price"]).ToString("0.00") + ",金额:" + PublicFuction.CNullToDec(detailBillDataSet.Rows[i]["BillFund"]).ToString("0.00");
                    }//长度受限制

                    // A CalcDate of "-" ends the segment without a period text.
                    if (PublicFuction.CNullToStr((object)detailBillDataSet.Rows[i]["CalcDate"]) == "-")
                    {
                        BZ += ";";
                    }
                    else
                    {
                        BZ = BZ + ",周期：" + PublicFuction.CNullToStr((object)detailBillDataSet.Rows[i]["CalcDate"]) + ";";//长度受限制
                    }
                    // Totals add each row's signed value after rounding it to two places, so they
                    // match the per-line figures sent in the XML.
                    HJJEdouble += double.Parse((PublicFuction.CNullToDec(dataRow["NotTaxAmount"]) * flag).ToString("0.00"));
                    HJSEdouble += double.Parse((PublicFuction.CNullToDec(dataRow["TaxAmount"]) * flag).ToString("0.00"));
                    XMJEdouble += double.Parse(((PublicFuction.CNullToDec(dataRow["NotTaxAmount"]) + PublicFuction.CNullToDec(dataRow["TaxAmount"])) * flag).ToString("0.00"));

                    //插入开票明细
                    getDetailXml2 += "<FP_KJMX>";
                    getDetailXml2 += getXmlNode("SPMC", maq);
                    getDetailXml2 += getXmlNode("SM", mar);
                    getDetailXml2 += getXmlNode("SL", SL);
                    getDetailXml2 += getXmlNode("GGXH", mat);
                    getDetailXml2 += getXmlNode("JLDW", DW);
                    getDetailXml2 += getXmlNode("SPSL", XMSL.ToString());
                    getDetailXml2 += getXmlNode("SPDJ", XMDJ.ToString());
                    getDetailXml2 += getXmlNode("SPJE", XMJE.ToString());
                    getDetailXml2 += getXmlNode("FPHXZ", FPHXZ.ToString());
                    getDetailXml2 += getXmlNode("HSJBZ", HSBZ.ToString());
                    getDetailXml2 += getXmlNode("SE", SE.ToString());
                    getDetailXml2 += getXmlNode("SPBM", SPBM);
                    getDetailXml2 += getXmlNode("ZXBM", ZXBM);
                    getDetailXml2 += getXmlNode("YHZCBS", YHZCBS.ToString());
                    getDetailXml2 += getXmlNode("LSLBS", LSLBS);
                    getDetailXml2 += getXmlNode("ZZSTSGL", ZZSTSGL);
                    getDetailXml2 += "</FP_KJMX>";

                    //插入商品签章明细使用的
                    zlgsonStr += "<FPQZ_XMXX>";
                    zlgsonStr += getXmlNode("XMMC", maq);
                    zlgsonStr += getXmlNode("GGXH", mat);
                    zlgsonStr += getXmlNode("DW", DW);
                    zlgsonStr += getXmlNode("XMSL", XMSL.ToString());
                    zlgsonStr += getXmlNode("XMDJ", XMDJ.ToString());
                    zlgsonStr += getXmlNode("XMJE", XMJE.ToString());
                    zlgsonStr += getXmlNode("SL", SL);
                    zlgsonStr += getXmlNode("SE", SE.ToString());
                    zlgsonStr += getXmlNode("HSBZ", HSBZ);
                    zlgsonStr += getXmlNode("FPHXZ", FPHXZ);
                    zlgsonStr += getXmlNode("SPBM", SPBM);
                    zlgsonStr += getXmlNode("YHZCBS", YHZCBS.ToString());
                    zlgsonStr += getXmlNode("LSLBS", LSLBS);
                    zlgsonStr += getXmlNode("ZZSTSGL", ZZSTSGL);
                    zlgsonStr += "</FPQZ_XMXX>";

                    // Amounts are stored signed, but the tax rate is stored as the unsigned
                    // percent from the row.
                    BillDetail dzbill = new BillDetail();
                    dzbill.GoodsTaxNo = PublicFuction.CNullToStr(detailBillDataSet.Rows[i]["GoodsTaxNo"]);
                    dzbill.SPMC = maq;
                    dzbill.XMDJ = XMDJ.ToString();
                    dzbill.XMSL = XMSL.ToString();
                    dzbill.NotTaxAmount = PublicFuction.CNullToDec(dataRow["NotTaxAmount"]) * flag;
                    dzbill.TaxAmount = PublicFuction.CNullToDec(dataRow["TaxAmount"]) * flag;
                    dzbill.TaxRate = PublicFuction.CNullToDec(dataRow["TaxRate"]);
                    detailinfo.Add(dzbill);
                }
             
            }
            // A quota of zero or less disables the check. Example: quota 1000 and a total of -1200
            // give an absolute value of 1200 > 1000, so the method throws before anything is sent.
            if (get.Quota > 0 && get.Quota < Math.Abs(PublicFuction.CNullToDec(XMJEdouble.ToString())))
            {
                throw new Exception("开具单笔电子发票金额最大不能超过" + get.Quota);
            }

            RemakBZ = PublicFuction.CNullToStr(BillRemark);
            // A negative invoice replaces the bill remark with the original invoice code and
            // number.
            if (flag == -1)
            {
                RemakBZ = "对应正数发票代码:" + PublicFuction.CNullToStr(YFPDM) + "号码:" + PublicFuction.CNullToStr(YFPHM);
            }
            // Cut to the first 100 characters; this is the value sent as BZ and saved.
            if (RemakBZ.Length > 100)
            {
                RemakBZ = RemakBZ.Substring(0, 100);
            }
            string XHFMC = get.CompanyName;
            string XHF_NSRSBH = get.TaxNo;                      //物业公司税务登记号

            string GHFMC = PublicFuction.CNullToStr(billTitle);  //购方名称
            string GHF_NSRSBH = PublicFuction.CNullToStr(CustomerTaxCode);  //购方纳税人识别号
            string FKFKHYH_FKFYHZH = PublicFuction.CNullToStr(CustomerBankAccount);  //购方开户行及账号
            string FKFDZ_FKFDH = PublicFuction.CNullToStr(CustomerAddressPhone);  //购方地址行及电话
            string XHFKHYH_SKFYHZH = get.BankName + " " + get.BankNo; //物业公司开户行及账号
            string XHFDZ_XHFDH = get.Address + " " + get.LinkPhone;  //物业公司地址电话
            string FPZL_DM = "51";  //发票类型
            string YFP_DM = PublicFuction.CNullToStr(YFPDM); //原蓝字发票代码 退款和红字发票需要传；正常开具蓝票和数值型代码不带
            string YFP_HM = PublicFuction.CNullToStr(YFPHM); //原蓝字发票号码 退款和红字发票需要传 string.Empty
            string FPBZ = RemakBZ;  //备注
            // Each of these three names uses the configured name if set. Otherwise it uses the
            // current user's name when UserID is above 0, and "admin" when it is not.
            string KPY = PublicFuction.CNullToStr(KPRUserName) == "" ? SystemUsers.UserID > 0 ? SystemUsers.UserName : "admin" : PublicFuction.CNullToStr(KPRUserName);  //开票员
            string FHR = PublicFuction.CNullToStr(FHRUserName) == "" ? SystemUsers.UserID > 0 ? SystemUsers.UserName : "admin" : PublicFuction.CNullToStr(FHRUserName);  //复核人
            string SKY = PublicFuction.CNullToStr(SKRUserName) == "" ? SystemUsers.UserID > 0 ? SystemUsers.UserName : "admin" : PublicFuction.CNullToStr(SKRUserName);  //收款人
            string XHQD = "0";  //销货清单
            string KPLX = FPKPLX;  //开票类型 0-正票; 1-负票
            string BMB_BBH = "18.0";   //编码表版本号
            // Company ID 224 gets this code-table version, the extra XHQD and SPBMJCBZ nodes, and
            // the HTTPS transport below.
            if (SystemCompany.Company.CompanyID == 224)
            {
                BMB_BBH = "34.0";
            }
            
            // 创建一个请求开具发票的XML文件 草稿发票开具
            string buildfptText = "<REQUEST_FPKJ class=\"REQUEST_FPKJ\">";
            buildfptText += getXmlNode("GHFMC", GHFMC);
            buildfptText += getXmlNode("GHF_NSRSBH", GHF_NSRSBH);
            buildfptText += getXmlNode("FKFKHYH_FKFYHZH", FKFKHYH_FKFYHZH);
            buildfptText += getXmlNode("FKFDZ_FKFDH", FKFDZ_FKFDH);
            buildfptText += getXmlNode("XHFKHYH_SKFYHZH", XHFKHYH_SKFYHZH);
            buildfptText += getXmlNode("XHFDZ_XHFDH", XHFDZ_XHFDH);
            buildfptText += getXmlNode("FPZL_DM", FPZL_DM);

            buildfptText += getXmlNode("YFP_DM", YFP_DM);
            buildfptText += getXmlNode("YFP_HM", YFP_HM);

            buildfptText += getXmlNode("BZ", FPBZ);
            buildfptText += getXmlNode("KPY", KPY);
            buildfptText += getXmlNode("FHR", FHR);
            buildfptText += getXmlNode("SKY", SKY);
            if (SystemCompany.Company.CompanyID==224)
            {
                buildfptText += getXmlNode("XHQD", XHQD);
            }
            
            buildfptText += getXmlNode("FPQQLSH", FPQQLSH);
            buildfptText += getXmlNode("KPLX", KPLX);
            buildfptText += getXmlNode("JSHJ", XMJEdouble.ToString());
            buildfptText += getXmlNode("HJJE", HJJEdouble.ToString());
            buildfptText += getXmlNode("HJSE", HJSEdouble.ToString());
            buildfptText += getXmlNode("BMB_BBH", BMB_BBH);
            if (SystemCompany.Company.CompanyID == 224)
            {
                buildfptText += getXmlNode("SPBMJCBZ", "0");
            }
            buildfptText += "<FP_KJMXS class=\"FP_KJMX;\" size=\"1\">";
            buildfptText += getDetailXml2;  //发票明细项
            buildfptText += "</FP_KJMXS>";
            buildfptText += "</REQUEST_FPKJ>";
            
            string eiInterfaceBuildFpt = "";
            // The inner XML travels Base64-encoded as the content of the outer envelope, with
            // zipCode, encryptCode and codeType all "0".
            eiInterfaceBuildFpt = ToBase64String(buildfptText);
            // 开具发票数据（草稿发票）调用接口获取开具发票的响应结果

            string postInvoiceStr = "";  //生成草稿发票 post提交的数据
            // Timestamp down to milliseconds, taken when the envelope is built.
            string requestTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff");
                postInvoiceStr = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
                postInvoiceStr += "<interface xmlns=\"\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://www.chinatax.gov.cn/tirip/dataspec/interfaces.xsd\" version=\"DZFP1.0\" >";
                postInvoiceStr += "<globalInfo>"; //拼接数据固定不变
                postInvoiceStr += getXmlNode("appId", "ZZSDZFP");
                postInvoiceStr += getXmlNode("interfaceCode", "EI.FPKJ.U.EC.INTRA");
                postInvoiceStr += getXmlNode("userName", XHF_NSRSBH);
                postInvoiceStr += getXmlNode("passWord", "");
                postInvoiceStr += getXmlNode("requestCode", "");
                postInvoiceStr += getXmlNode("requestTime", requestTime);
                postInvoiceStr += getXmlNode("responseCode", "");
                // The request serial number FPQQLSH is reused as dataExchangeId, as the inner
                // FPQQLSH node, and twice in the saved record.
                postInvoiceStr += getXmlNode("dataExchangeId", FPQQLSH);
                postInvoiceStr += getXmlNode("fjh", terninalCode);
                postInvoiceStr += getXmlNode("jqbh", "");
                postInvoiceStr += "</globalInfo>";
                postInvoiceStr += "<returnStateInfo>";
                postInvoiceStr += getXmlNode("returnCode", "0000");
                postInvoiceStr += getXmlNode("returnMessage", "");
                postInvoiceStr += "</returnStateInfo>";
                postInvoiceStr += "<Data>";
                postInvoiceStr += "<dataDescription>";
                postInvoiceStr += getXmlNode("zipCode", "0");
                postInvoiceStr += getXmlNode("encryptCode", "0");
                postInvoiceStr += getXmlNode("codeType", "0");
                postInvoiceStr += "</dataDescription>";
                postInvoiceStr += getXmlNode("content", eiInterfaceBuildFpt);  //草稿发票请求数据
                postInvoiceStr += "</Data>";
                postInvoiceStr += "</interface>";

            //签章请求的发票头
            string signRequestStr = "";
            // The header is left open. WHHZMDealResponse appends the issued invoice fields and
            // then closes FPQZ_FPT and REQUEST_FPQZ.
            signRequestStr = "<REQUEST_FPQZ class=\"REQUEST_FPQZ\">";
            signRequestStr += getXmlNode("FPQZ_INFO", "U0pMWQIwNgNGUExYAjE=");
            signRequestStr += "<FPQZ_FPT class=\"FPQZ_FPT\">";
            signRequestStr += getXmlNode("FPQQLSH", FPQQLSH);
            signRequestStr += getXmlNode("KPLX", KPLX);
            signRequestStr += getXmlNode("BMB_BBH", BMB_BBH);
            signRequestStr += getXmlNode("QD_BZ", XHQD);
            signRequestStr += getXmlNode("XSF_NSRSBH", XHF_NSRSBH);
            signRequestStr += getXmlNode("XSF_MC", XHFMC);
            signRequestStr += getXmlNode("XSF_DZDH", XHFDZ_XHFDH);
            signRequestStr += getXmlNode("XSF_YHZH", XHFKHYH_SKFYHZH);
            signRequestStr += getXmlNode("GMF_NSRSBH", GHF_NSRSBH);
            signRequestStr += getXmlNode("GMF_MC", GHFMC);
            signRequestStr += getXmlNode("GMF_DZDH", FKFDZ_FKFDH);
            signRequestStr += getXmlNode("GMF_YHZH", FKFKHYH_FKFYHZH);
            signRequestStr += getXmlNode("KPR", KPY);
            signRequestStr += getXmlNode("SKR", SKY);
            signRequestStr += getXmlNode("FHR", FHR);
            signRequestStr += getXmlNode("JSHJ", XMJEdouble.ToString());

            // The requests are logged before the call, so they are on record even when sending
            // fails.
            InsertSystemLog("电子发票请求商品开票内内层明细:" + getDetailXml2);
            InsertSystemLog("电子发票开票内层请求:" + buildfptText);
            InsertSystemLog("电子发票开票外层请求:" + postInvoiceStr);

            string EI_FPKJ_CANCEL_INTRAresult = "";  
            try
            {              
                // Company 224 posts the envelope over HTTPS to the configured URL; every other
                // company goes through the IEInvWebService client.
                if(BelleRia.Ado.SystemCompany.Company.CompanyID == 224)
                {                    
                    EI_FPKJ_CANCEL_INTRAresult = BelleRia.Service.DoPostHttps.DoHttpPost(postInvoiceStr, GetUrl + "/" + get.TaxNo);
                }
                else
                {
                    IEInvWebService.IEInvWebService inteface = new IEInvWebService.IEInvWebService();
                    EI_FPKJ_CANCEL_INTRAresult = inteface.eiInterface(postInvoiceStr);
                }

                InsertSystemLog("电子发票返回:" + EI_FPKJ_CANCEL_INTRAresult);
            }
            catch (Exception)
            {
                // On a failed send, only a positive invoice is saved, with status 0 and the
                // outgoing envelope, and its session ID is deleted. In every case the result stays
                // empty, so WHHZMDealResponse fails to load it and returns code 200.
                if (flag == 1)
                {
                    long gdid = SaveDzBillInfo(get.PrecinctID, paymentIDs, preIDs, SessionID, billTitle, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, FPQQLSH, FPQQLSH, get.TaxNo, "", RemakBZ, postInvoiceStr, signRequestStr, zlgsonStr, 0, DBID);
                    if (gdid > 0)
                    {
                        SaveBillDetail(detailinfo, gdid, DBID);
                    }
                    DeleteSessionID(SessionID);
                }
            }
            //草稿发票返回结果处理
            WHHZMResponse response = new WHHZMResponse();
            // The row count becomes the size attribute of the signing detail list.
            int length = detailBillDataSet.Rows.Count;
            WHHZMDealResponse(EI_FPKJ_CANCEL_INTRAresult, response, signRequestStr, zlgsonStr, XHF_NSRSBH, FPQQLSH, length, FPBZ);
            // An invoice number counts as success too. So an invoice whose signing step set
            // RETURNCODE to 100 is still saved, because FP_HM was already filled in.
            if (response.RETURNCODE == "0000" || PublicFuction.CNullToStr(response.FP_HM) != "")
            {
                //开票成功存库单
                long gdid = SaveDzBillInfo(get.PrecinctID, paymentIDs, preIDs, SessionID, billTitle, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, FPQQLSH, FPQQLSH, get.TaxNo, "", RemakBZ, EI_FPKJ_CANCEL_INTRAresult, signRequestStr, zlgsonStr, 1, DBID);
                if (gdid > 0)
                {
                    SaveBillDetail(detailinfo, gdid, DBID);
                }
            }
            return response;
        }
        /// <summary>
        /// Parses the issue reply into response and, on code 0000, requests the signature and
        /// copies the PDF URL. requestStr1 must be the open signing header and getDetailXml2 the
        /// signing item fragment; j is the item count. Failures are reported through RETURNCODE:
        /// 100 for a rejected issue or signing, 200 for any exception.
        /// </summary>
        private void WHHZMDealResponse(string responseXml, WHHZMResponse response, string requestStr1, string getDetailXml2, string taxcode, string FPQQLSH, int j, string BZ)
        {
            string terCode = string.Empty;

            SystemParamValue paramValue = new SystemParamValue();
            // Sent as requestCode in the signing envelope.
            terCode = paramValue.getParamValue("3035200605", "10");

            try
            {
                #region 解析返回草稿发票dom对象，获取返回的相应结果

                System.Xml.XmlDocument initdomRet = new System.Xml.XmlDocument();
                // With no resolver, external entities and DTDs in the reply are not fetched.
                initdomRet.XmlResolver = null;
                initdomRet.LoadXml(responseXml);

                // 获取全局返回程序代码，返回0000--成功。
                string eiMainReturnCode = initdomRet.SelectSingleNode("//returnStateInfo").SelectSingleNode("returnCode").InnerText;
                // The message is Base64-decoded and kept even when the code is not 0000.
                response.RETURNMESSAGE = FromBase64String(initdomRet.SelectSingleNode("//returnStateInfo").SelectSingleNode("returnMessage").InnerText);

                // 获取返回的票据信息报文
                string retCnt = initdomRet.SelectSingleNode("//Data").SelectSingleNode("content").InnerText;
                string eiMainReturnErrorMessage = FromBase64String(retCnt);
                InsertSystemLog("电子发票返回票据信息报文:" + eiMainReturnErrorMessage);
                #endregion
                // Only a 0000 outer code leads to parsing the inner reply and requesting the
                // signature.
                if (eiMainReturnCode == "0000")
                {
                    #region 处理内层的返回报文
                    System.Xml.XmlDocument initdomRetContent = new System.Xml.XmlDocument();
                    initdomRetContent.XmlResolver = null;
                    initdomRetContent.LoadXml(eiMainReturnErrorMessage);

                    response.RETURNCODE = "0000";
                    response.RETCODE = initdomRetContent.DocumentElement.SelectSingleNode("RETCODE").InnerText;
                    response.FP_DM = initdomRetContent.DocumentElement.SelectSingleNode("FP_DM").InnerText;
                    response.FP_HM = initdomRetContent.DocumentElement.SelectSingleNode("FP_HM").InnerText;
                    response.KPRQ = initdomRetContent.DocumentElement.SelectSingleNode("KPRQ").InnerText;
                    response.HJBHSJE = Convert.ToDouble(initdomRetContent.DocumentElement.SelectSingleNode("HJBHSJE").InnerText);
                    response.HJSE = Convert.ToDouble(initdomRetContent.DocumentElement.SelectSingleNode("HJSE").InnerText);
                    response.SSYF = initdomRetContent.DocumentElement.SelectSingleNode("SSYF").InnerText;
                    response.FWMW = initdomRetContent.DocumentElement.SelectSingleNode("FWMW").InnerText;
                    response.JYM = initdomRetContent.DocumentElement.SelectSingleNode("JYM").InnerText;
                    response.SZQM = initdomRetContent.DocumentElement.SelectSingleNode("SZQM").InnerText;
                    response.EWM = initdomRetContent.DocumentElement.SelectSingleNode("EWM").InnerText;
                    #region 请求签章

                    // Continues the header from the caller with the totals and invoice data the
                    // issue reply returned.
                    string myStr2 = "";
                    myStr2 += requestStr1;
                    myStr2 += getXmlNode("HJJE", response.HJBHSJE.ToString());
                    myStr2 += getXmlNode("HJSE", response.HJSE.ToString());
                    myStr2 += getXmlNode("BZ", BZ);
                    myStr2 += getXmlNode("FPZT", "0");
                    myStr2 += getXmlNode("JQBH", "661701097384");
                    myStr2 += getXmlNode("FP_DM", response.FP_DM);
                    myStr2 += getXmlNode("FP_HM", response.FP_HM);
                    myStr2 += getXmlNode("KPRQ", response.KPRQ);
                    // Only "<" and ">" are escaped by hand here; the other values go through
                    // getXmlNode.
                    myStr2 += "<FP_MW>" + response.FWMW.Replace("<", "&lt;").Replace(">", "&gt;") + "</FP_MW>";
                    myStr2 += getXmlNode("JYM", response.JYM);
                    myStr2 += getXmlNode("EWM", response.EWM);
                    myStr2 += getXmlNode("PDF_XZFS", "3");
                                    
                    myStr2 += "</FPQZ_FPT>";

                    // The size attribute is the caller's row count, matching the number of
                    // FPQZ_XMXX items.
                    myStr2 += "<FPQZ_XMXXS size=\"" + j + "\" class=\"FPQZ_XMXX;\">";

                    myStr2 += getDetailXml2;

                    myStr2 += "</FPQZ_XMXXS>";
                    myStr2 += "</REQUEST_FPQZ>";

               
                    #region 发票内层请求签章加密过程  调用电子发票dll加密规则

                    // A configured region code takes priority. Otherwise the last ten characters
                    // of the tax number are used, e.g. an 18-character number drops its first 8. A
                    // number shorter than 10 makes Remove throw, ending with code 200.
                    string taxReginoCode = PublicFuction.CNullToStr(paramValue.getParamValue("3035200605", "16"));
                    if (taxReginoCode == "")
                    {
                        taxReginoCode = taxcode.Remove(0, taxcode.Length - 10);
                    }
                    // The signing request is encrypted from the application base directory with
                    // the seller tax number and region code; the bytes are then Base64-encoded.
                    System.Byte[] my1 = CAEnCode1(myStr2, AppDomain.CurrentDomain.BaseDirectory, taxcode, taxReginoCode);
                    #endregion

                    string reqDataPacketContent = ToBase64String2(my1);
                    string requDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff");
                    string postInvoiceStr2 = "";

                    postInvoiceStr2 = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
                    postInvoiceStr2 += "<interface xmlns=\"\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://www.chinatax.gov.cn/tirip/dataspec/interfaces.xsd\" version=\"DZFP1.0\" >";
                    postInvoiceStr2 += "<globalInfo>";
                    postInvoiceStr2 += getXmlNode("terminalCode", "1");
                    postInvoiceStr2 += getXmlNode("appId", "YOUR_APP_ID");
                   
                    postInvoiceStr2 += getXmlNode("version", "2.0");
                    postInvoiceStr2 += getXmlNode("interfaceCode", "ECXML.FPQZ.BC.E.INV");
                    postInvoiceStr2 += getXmlNode("userName", "P0000001");
                    postInvoiceStr2 += getXmlNode("passWord", "");
                    postInvoiceStr2 += getXmlNode("taxpayerId", taxcode);
                    postInvoiceStr2 += getXmlNode("authorizationCode", "YOUR_AUTHORIZATION_CODE");
                    postInvoiceStr2 += getXmlNode("requestCode", terCode);
                    postInvoiceStr2 += getXmlNode("requestTime", requDate);
                    postInvoiceStr2 += getXmlNode("responseCode", "");
                    postInvoiceStr2 += getXmlNode("dataExchangeId", FPQQLSH);
                    postInvoiceStr2 += "</globalInfo>";
                    postInvoiceStr2 += "<returnStateInfo>";
                    postInvoiceStr2 += getXmlNode("returnCode", "0000");
                    postInvoiceStr2 += getXmlNode("returnMessage", "");
                    postInvoiceStr2 += "</returnStateInfo>";
                    postInvoiceStr2 += "<Data>";
                    postInvoiceStr2 += "<dataDescription>";
                    postInvoiceStr2 += getXmlNode("zipCode", "0");
                    // Unlike the draft envelope, this one declares encryptCode 2 and codeType CA
                    // for the encrypted content.
                    postInvoiceStr2 += getXmlNode("encryptCode", "2");
                    postInvoiceStr2 += getXmlNode("codeType", "CA");
                    postInvoiceStr2 += "</dataDescription>";
                    postInvoiceStr2 += getXmlNode("content", reqDataPacketContent);
                    postInvoiceStr2 += "</Data>";
                    postInvoiceStr2 += "</interface>";

                    InsertSystemLog("电子发票请求商品签章内内层明细:" + getDetailXml2);
                    InsertSystemLog("电子发票签章内层请求:" + myStr2);
                    InsertSystemLog("电子发票签章外层请求:" + postInvoiceStr2);

                    #endregion
                    #region 请求签章返回
                    // Signing goes through the eInvWS client, separate from the issue transport.
                    eInvWS.IEInvWebService myinterface2 = new eInvWS.IEInvWebService();
                    dbLog.LogMessage("签章请求:" + postInvoiceStr2);
                    string eiInterfaceInvSignResult = myinterface2.eiInterface(postInvoiceStr2);
                    InsertSystemLog("签章返回:" + eiInterfaceInvSignResult);
                    #endregion

                    #region 

                    WHHZMSignResponse responseQz = new WHHZMSignResponse();
                    // The PDF URL is copied only when the signing reply returns 0000.
                    WHHZMSignDealResponse(eiInterfaceInvSignResult, responseQz,taxcode);
                    //请求接口如果返回值为0000表示成功
                    if (responseQz.RETURNCODE == "0000")
                    {
                        response.PDF_URL = responseQz.PDF_URL;
                    }
                    else {
                        // On signing failure, the invoice code, number and other issued fields
                        // remain in response.
                        response.RETURNCODE = "100";
                        response.RETURNMESSAGE="签章失败" + responseQz.RETURNMESSAGE;
                    } 
                    #endregion

                 

                    #endregion
                }
                else
                {
                    // A non-0000 issue code gives 100, with the decoded message from above kept.
                    response.RETURNCODE = "100";
                }
            }
            catch (Exception ex)
            {
                // Any exception in parsing, encryption or the signing call gives 200 and its
                // message; fields already set stay in response.
                response.RETURNCODE = "200";
                response.RETURNMESSAGE = ex.Message;
            }

        }
    }
}
