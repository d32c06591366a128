/*
 * Handles one electronic-invoice back end for billing, covering invoice signing, the count of
 * invoices left, and issuing through the A9 service. WHHZMDealResponse2 reads an issuing reply
 * whose status message and content are base64 text. It builds an inner signing request from the
 * returned invoice fields and the caller's header and item fragments. It encodes that request with
 * CAEnCode1, wraps it in an interface envelope and sends it to the eInvWS service.
 * WHHZMSignDealResponse then decompresses and decodes the reply to get the PDF link.
 * WHHZMDDRemainder and WHHZMDRemaindealResponse query the remaining invoice count in the same
 * envelope format. PostDZFPBillInfA9 turns stored-procedure bill rows into an invoice, sends it,
 * and stores the bill only on success; it reads instance state such as YFPHM, YFPDM, BillRemark
 * and the customer fields.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;
using BelleRia.Ado;
using System.Data;
using BelleRia.Base;
using WyglClass.eliWebService;
using Newtonsoft.Json;
using System.Xml;

using WyglClass.IEInvWebService;
using WyglClass.eInvWS;

using System.Security.Cryptography;
using System.IO.Compression;

using System.Web.Services.Protocols;
using System.Security.Cryptography.X509Certificates;
namespace WyglClass.Charge
{
    public partial class BillTax
    {
        /// <summary>
        /// 处理返回 生成报文 请求发票信息
        /// </summary>
        /// <param name="responseXml"></param>
        /// <param name="response"></param>
        /// <returns></returns>
        private string WHHZMDealResponse2(string responseXml, WHHZMResponse response, string requestStr1, string getDetailXml2, string taxcode, string FPQQLSH, int j, string BZ)
        {
            // Stays empty unless the issuing reply, the signing call and the signing reply all
            // succeed, so an empty string is the only failure signal callers get.
            string pdfUrl = "";
            // Starts empty, so the check below always passes and the value always comes from
            // system parameters; it is later sent as requestCode in the signing envelope.
            string appCodePublicKeyNo = "";
            //未读取到纳税人编码
            if (string.IsNullOrEmpty(appCodePublicKeyNo))
            {
                BelleRia.Ado.SystemParamValue sv = new BelleRia.Ado.SystemParamValue();
                appCodePublicKeyNo = sv.getParamValue("3035200605", "10");
            }

            try
            {
                //解析表头信息返回xml
                XmlDocument doc = new XmlDocument();
                // Malformed XML throws here, and the outer catch turns that into an empty return
                // value.
                doc.LoadXml(responseXml);
                // SelectSingleNode returns null for a missing element, so a reply without
                // returnStateInfo or returnCode raises NullReferenceException, which is handled by
                // the catch below.
                string returnCode = doc.SelectSingleNode("//returnStateInfo").SelectSingleNode("returnCode").InnerText;
                // The message is decoded before the code is checked, so the response object
                // carries the service message even when issuing failed.
                response.RETURNMESSAGE = FromBase64String(doc.SelectSingleNode("//returnStateInfo").SelectSingleNode("returnMessage").InnerText);
                //开具发票成功获得的返回发票详细信息(发票代码、发票号码、开票日期等信息)
                string content = doc.SelectSingleNode("//Data").SelectSingleNode("content").InnerText;
                //解密base64  发票信息字符串
                string fphar = FromBase64String(content);
                // The content is decoded and logged before returnCode is checked, so a failure
                // reply without a Data/content element throws here instead of returning quietly.
                InsertSystemLog("电子发票返回票据信息报文:" + fphar);


                // Any other code skips signing; response keeps only RETURNMESSAGE and the method
                // returns an empty string.
                if (returnCode == "0000")
                {
                    //解析发票信息
                    XmlDocument doc2 = new XmlDocument();
                    doc2.LoadXml(fphar);
                    response.RETURNCODE = "0000";
                    response.RETCODE = doc2.DocumentElement.SelectSingleNode("RETCODE").InnerText;
                    response.FP_DM = doc2.DocumentElement.SelectSingleNode("FP_DM").InnerText;
                    response.FP_HM = doc2.DocumentElement.SelectSingleNode("FP_HM").InnerText;
                    response.KPRQ = doc2.DocumentElement.SelectSingleNode("KPRQ").InnerText;
                    response.HJBHSJE = Convert.ToDouble(doc2.DocumentElement.SelectSingleNode("HJBHSJE").InnerText);
                    response.HJSE = Convert.ToDouble(doc2.DocumentElement.SelectSingleNode("HJSE").InnerText);
                    //服务名称
                    response.SSYF = doc2.DocumentElement.SelectSingleNode("SSYF").InnerText;
                    //正文密文
                    response.FWMW = doc2.DocumentElement.SelectSingleNode("FWMW").InnerText;
                    //防伪校验码
                    response.JYM = doc2.DocumentElement.SelectSingleNode("JYM").InnerText;
                    //发票电子签章
                    response.SZQM = doc2.DocumentElement.SelectSingleNode("SZQM").InnerText;
                    //发票样式
                    response.EWM = doc2.DocumentElement.SelectSingleNode("EWM").InnerText;

                    //到时申请签章需要的主体fpzt为0校验码为空，fpqz为1和2不需要校验码
                    //发票票面信息
                    string innercon = "";
                    // requestStr1 must already open REQUEST_FPQZ and FPQZ_FPT, because the code
                    // below closes both elements without opening them.
                    innercon += requestStr1;
                    // HJJE reuses the parsed HJBHSJE double, so it is written in double.ToString
                    // form (e.g. 100.5 becomes "100.5", not "100.50").
                    innercon += getXmlNode("HJJE", response.HJBHSJE.ToString());
                    innercon += getXmlNode("HJSE", response.HJSE.ToString());
                    innercon += getXmlNode("BZ", BZ);
                    innercon += getXmlNode("FPZT", "0");
                    // This value is fixed, so every signing request carries the same JQBH whatever
                    // taxcode is.
                    innercon += getXmlNode("JQBH", "661701097384");
                    innercon += getXmlNode("FP_DM", response.FP_DM);
                    innercon += getXmlNode("FP_HM", response.FP_HM);
                    innercon += getXmlNode("KPRQ", response.KPRQ);
                    // FP_MW is built by hand instead of with getXmlNode, and its < and > are
                    // replaced with entities so the cipher text cannot open or close tags in the
                    // inner XML.
                    innercon += "<FP_MW>" + response.FWMW.Replace("<", "&lt;").Replace(">", "&gt;") + "</FP_MW>";
                    innercon += getXmlNode("JYM", response.JYM);
                    innercon += getXmlNode("EWM", response.EWM);
                    innercon += getXmlNode("PDF_XZFS", "3");
                    // Closes the FPQZ_FPT header that requestStr1 opened; the item list must
                    // follow it as a sibling.
                    innercon += "</FPQZ_FPT>";
                    //发票商品明细

                    string innercon2 = innercon + "<FPQZ_XMXXS size=\"" + j + "\" class=\"FPQZ_XMXX;\">";
                    // getDetailXml2 is expected to hold j item elements, matching the size
                    // attribute written just above.
                    innercon2 += getDetailXml2;
                    innercon2 += "</FPQZ_XMXXS>";
                    // Closes the root element opened inside requestStr1, completing the inner
                    // document that gets encoded.
                    innercon2 += "</REQUEST_FPQZ>";

                    // Remove(0, Length - 10) keeps the last 10 characters; for an 18-character
                    // taxcode it drops 8. A taxcode shorter than 10 gives a negative count, which
                    // throws and is caught below.
                    string taxcode2 = taxcode.Remove(0, taxcode.Length - 10);//纳税人证书后10位 
                    // The inner XML is encoded by CAEnCode1 using the application base directory,
                    // the full tax code and its last 10 characters. ToBase64String2 then turns the
                    // bytes into the content text.
                    byte[] zipbytes = CAEnCode1(innercon2, AppDomain.CurrentDomain.BaseDirectory,
                        taxcode, taxcode2);
                    string str64 = ToBase64String2(zipbytes);

                    //签名处理
                    string requestTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff");//请求时间
                    string s3 = "";
                    // Only the content is encoded; the envelope stays plain text. dataExchangeId
                    // reuses FPQQLSH so the signing call carries the issuing serial. requestTime
                    // includes milliseconds, and dataDescription declares encryptCode 2 with
                    // codeType CA for the content.
                    s3 =
                        "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                        "<interface xmlns=\"\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://www.chinatax.gov.cn/tirip/dataspec/interfaces.xsd\" version=\"DZFP1.0\" >" +
                        "<globalInfo>" +
                        getXmlNode("terminalCode", "1") +
                        getXmlNode("appId", "YOUR_APP_ID") +
                        getXmlNode("version", "2.0") +
                        getXmlNode("interfaceCode", "ECXML.FPQZ.BC.E.INV") +
                        getXmlNode("userName", "P0000001") +
                        getXmlNode("passWord", "") +
                        getXmlNode("taxpayerId", taxcode) +
                        getXmlNode("authorizationCode", "YOUR_AUTHORIZATION_CODE") +
                        getXmlNode("requestCode", appCodePublicKeyNo) +
                        getXmlNode("requestTime", requestTime) +
                        getXmlNode("responseCode", "") +
                        getXmlNode("dataExchangeId", FPQQLSH) +
                        "</globalInfo>" +
                        "<returnStateInfo>" +
                        getXmlNode("returnCode", "0000") +
                        getXmlNode("returnMessage", "") +
                        "</returnStateInfo>" +
                        "<Data>" +
                        "<dataDescription>" +
                        getXmlNode("zipCode", "0") +
                        getXmlNode("encryptCode", "2") +
                        getXmlNode("codeType", "CA") +
                        "</dataDescription>" +
                        getXmlNode("content", str64) +
                        "</Data>" +
                        "</interface>";

                    InsertSystemLog("电子发票请求商品签章内内层明细:" + getDetailXml2);
                    InsertSystemLog("电子发票签章内层请求:" + innercon2);
                    InsertSystemLog("电子发票签章外层请求:" + s3);

                    //发票签名接口，这里会不会Body前面: <ns2:invServer xmlns:ns2="http://webservice.einv.chinatax.gov.cn/">
                    //这样jdk反解析不出来    最后的</ns2:invServer> 这样jdk反解析不出来 ,不加会无法调用
                    WyglClass.eInvWS.IEInvWebService wService = new WyglClass.eInvWS.IEInvWebService();
                    // The request is logged before the call, so it is recorded even if the service
                    // call throws.
                    dbLog.LogMessage("签章请求:" + s3);
                    // A synchronous SOAP call; a transport or SOAP fault is caught by the outer
                    // catch and the method returns an empty string.
                    string rs = wService.eiInterface(s3);
                    InsertSystemLog("签章返回:" + rs);
                    WHHZMSignResponse s = new WHHZMSignResponse();
                    // Fills s and catches its own errors, reporting them through s.RETURNCODE
                    // instead of throwing.
                    WHHZMSignDealResponse(rs, s, taxcode);
                    // Only "0000" yields a link; "9999" or "200" from the parser leave pdfUrl
                    // empty.
                    if (s.RETURNCODE == "0000")
                    {
                        pdfUrl = s.PDF_URL;
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is only logged; the caller still gets an empty string.
                InsertSystemLog("电子发票签章异常:" + ex.ToString());
            }


            return pdfUrl;

        }

        /// <summary>
        /// 处理返回 签章
        /// </summary>
        /// <param name="responseXml2"></param>
        /// <param name="response2"></param>
        /// <returns></returns>
        private void WHHZMSignDealResponse(string responseXml2, WHHZMSignResponse response2, string taxcode)
        {
            // The result is reported only through response2.RETURNCODE: "0000" on success, "9999"
            // when the service returned another code, and "200" with the exception message on any
            // error.
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(responseXml2);
                string returnCode = doc.SelectSingleNode("//returnStateInfo").SelectSingleNode("returnCode").InnerText;
                // The base64 message is decoded and logged before the code check, so failures are
                // logged with their text.
                response2.RETURNMESSAGE = FromBase64String(doc.SelectSingleNode("//returnStateInfo").SelectSingleNode("returnMessage").InnerText);
                InsertSystemLog("签章返回:" + response2.RETURNMESSAGE);
                if (returnCode == "0000")
                {
                    // Derived the same way as in WHHZMDealResponse2: the last 10 characters, which
                    // throws if taxcode is shorter than 10.
                    string taxcode2 = taxcode.Remove(0, taxcode.Length - 10);//纳税人证书后10位 

                    string content = doc.SelectSingleNode("//Data").SelectSingleNode("content").InnerText;
                    // Decoded to raw bytes with Convert.FromBase64String instead of the text
                    // helper, because the payload is binary until it is decompressed and decoded.
                    byte[] bytes = Convert.FromBase64String(content);

                    // The order matters: ZipBytes2Bytes runs first, then CADeCode1 with the same
                    // directory and tax code pair used for encoding, and only then are the bytes
                    // read as UTF-8.
                    byte[] zipdatas = ZipBytes2Bytes(bytes);
                    byte[] xmldatas = CADeCode1(zipdatas, AppDomain.CurrentDomain.BaseDirectory,
                        taxcode, taxcode2);
                    string str = Encoding.UTF8.GetString(xmldatas);
                    InsertSystemLog("签章返回:" + str);

                    XmlDocument doc2 = new XmlDocument();
                    // The decoded text must be well-formed XML; otherwise the catch sets
                    // RETURNCODE to "200".
                    doc2.LoadXml(str);
                    // Success is set before the fields are read. If a later field is missing, the
                    // catch overwrites it with "200", even though earlier fields may already be
                    // filled.
                    response2.RETURNCODE = "0000";
                    response2.FPQQLSH = doc2.DocumentElement.SelectSingleNode("FPQQLSH").InnerText;
                    response2.FP_DM = doc2.DocumentElement.SelectSingleNode("FP_DM").InnerText;
                    response2.FP_HM = doc2.DocumentElement.SelectSingleNode("FP_HM").InnerText;
                    response2.PDF_FILE = doc2.DocumentElement.SelectSingleNode("PDF_FILE").InnerText;
                    // PDF_URL is the value WHHZMDealResponse2 returns to its caller.
                    response2.PDF_URL = doc2.DocumentElement.SelectSingleNode("PDF_URL").InnerText;
                }
                else
                {
                    // Any code other than "0000" is reduced to "9999"; the decoded RETURNMESSAGE
                    // holds the service's own reason.
                    response2.RETURNCODE = "9999";

                }

            }
            catch (Exception ex)
            {
                // Exceptions from parsing, decompressing or decoding all end here, and
                // RETURNMESSAGE is replaced by the exception text.
                response2.RETURNCODE = "200";
                response2.RETURNMESSAGE = ex.Message;
            }
        }

        /// <summary>
        /// 可开发票份数接口
        /// </summary>
        /// <returns></returns>
        public int WHHZMDDRemainder()
        {
            // Stays 0 only if the parsed count is 0; there is no early return on failure.
            int remainder = 0;
            // Starts empty, so the tax number is always read from the system parameters below.
            string nsrsbh = "";

            BelleRia.Ado.SystemParamValue sv = new BelleRia.Ado.SystemParamValue();

            if (string.IsNullOrEmpty(nsrsbh))
            {
                //获取税号
                nsrsbh = sv.getParamValue("3035200605", "6");
            }
            // A fresh exchange ID is made for each query instead of reusing an invoice serial.
            string dataexchangeid = GuidTo16String();//全局唯一交换ID
            string requestTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff");//请求时间


            //request报文栈,最外层的不做base64
            string inner = "";
            // The inner request carries only the tax number.
            inner = "<REQUEST_COMMON_FPKCCX class=\"REQUEST_COMMON_FPKCCX\">";
            inner += getXmlNode("NSRSBH", nsrsbh);
            inner += "</REQUEST_COMMON_FPKCCX>";

            //要做base64
            string inner2 = "";
            // The inner XML is only base64-encoded, which matches encryptCode 0 and codeType 0 in
            // the envelope below.
            inner2 = ToBase64String(inner);


            //s是请求的报文完整请求体
            string s = "";
            // The tax number doubles as userName; requestCode is sent empty here, unlike the
            // signing request.
            s =
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                "<interface xmlns=\"\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://www.chinatax.gov.cn/tirip/dataspec/interfaces.xsd\" version=\"DZFP1.0\" >" +
                "<globalInfo>" +
                getXmlNode("appId", "ZZSDZFP") +
                getXmlNode("interfaceCode", "EI.FPKJKCCX.U.EC.INTRA") +
                getXmlNode("userName", nsrsbh) +
                getXmlNode("passWord", "") +
                getXmlNode("requestCode", "") +
                getXmlNode("requestTime", requestTime) +
                getXmlNode("responseCode", "") +
                getXmlNode("dataExchangeId", dataexchangeid) +
                getXmlNode("fjh", "") +
                getXmlNode("jqbh", "") +
                "</globalInfo>" +
                "<returnStateInfo>" +
                getXmlNode("returnCode", "0000") +
                getXmlNode("returnMessage", "") +
                "</returnStateInfo>" +
                "<Data>" +
                "<dataDescription>" +
                getXmlNode("zipCode", "0") +
                getXmlNode("encryptCode", "0") +
                getXmlNode("codeType", "0") +
                "</dataDescription>" +
                getXmlNode("content", inner2) +
                "</Data>" +
                "</interface>";

            //发票份数查询接口，这里会不会Body前面: <ns2:invServer xmlns:ns2="http://webservice.einv.chinatax.gov.cn/">
            //这样jdk反解析不出来    最后的</ns2:invServer> 这样jdk反解析不出来 ,不加会无法调用
            WyglClass.IEInvWebService.IEInvWebService wService = new WyglClass.IEInvWebService.IEInvWebService();
            dbLog.LogMessage("电子发票请求:" + s);
            // Exceptions from this call are not caught here and reach the caller.
            string rs = wService.fpkccxInterface(s);

            WHHZMRemainderResponse response = new WHHZMRemainderResponse();
            // Parses the reply into response; parse failures appear only as RETURNCODE "0" and
            // RETURNMSG.
            WHHZMDRemaindealResponse(rs, response);
            // SYFPFS is set only on success; otherwise it keeps whatever WHHZMRemainderResponse
            // starts with. Non-numeric text makes Convert.ToInt32 throw to the caller.
            remainder = Convert.ToInt32(response.SYFPFS);

            return remainder;
        }

        /// <summary>
        /// 处理可开发票份数接口返回
        /// </summary>
        /// <param name="responseXml2"></param>
        /// <param name="response2"></param>
        private void WHHZMDRemaindealResponse(string responseXml2, WHHZMRemainderResponse response2)
        {
            // Both a non-"0000" reply and an exception give RETURNCODE "0", so only RETURNMSG
            // tells them apart.
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(responseXml2);
                string returnCode = doc.SelectSingleNode("//returnStateInfo").SelectSingleNode("returnCode").InnerText;
                // Decoded before the code check, so the service's error text is kept even on
                // failure.
                response2.RETURNMSG = FromBase64String(doc.SelectSingleNode("//returnStateInfo").SelectSingleNode("returnMessage").InnerText);
                if (returnCode == "0000")
                {
                    XmlDocument doc2 = new XmlDocument();
                    string content = doc.SelectSingleNode("//Data").SelectSingleNode("content").InnerText;
                    //返回信息为Base64编码的Response报文.指定的字符集后(GBK/UTF-8)的密文信息。
                    string content2 = FromBase64String(content);
                    // The decoded inner XML is logged before it is parsed, so a reply that fails
                    // to parse is still recorded.
                    InsertSystemLog("电子发票返回票据信息报文:" + content2);
                    doc2.LoadXml(content2);

                    response2.RETURNCODE = "0000";
                    // Kept as text; WHHZMDDRemainder converts it to int.
                    response2.SYFPFS = doc2.DocumentElement.SelectSingleNode("SYFPFS").InnerText;
                }
                else
                {
                    response2.RETURNCODE = "0";

                }

            }
            catch (Exception ex)
            {
                response2.RETURNCODE = "0";
                response2.RETURNMSG = ex.Message;
            }
        }

        /// <summary>
        /// A9开票
        /// </summary>
        /// <param name="FPQQLSH">发票请求流水号</param>
        /// <param name="billTitle">发票抬头</param>
        /// <param name="paymentIDs">缴款明细ID</param>
        /// <param name="preIDs">预收款明细ID</param>
        /// <param name="SessionID">配置信息缓存ID</param>
        /// <param name="DBID">数据库ID paymeng与prepayment不属于同一个数据库</param>
        public ReturnElectronice PostDZFPBillInfA9(string FPQQLSH, string billTitle, string paymentIDs, string preIDs, string SessionID, int DBID)
        {
            // These rows are saved to the database only after the invoice service returns "0000".
            List<BillDetail> listBillDetail = new List<BillDetail>();
            string responseXml = string.Empty;
            //发票信息
            string eliDataStr = string.Empty;
            ElectroniceInfo eliData = new ElectroniceInfo();
            List<ElectroniceDetail> listDetail = new List<ElectroniceDetail>();
            ReturnElectronice eliResponse = new ReturnElectronice();
            //房间信息
            HouseTaxInfo houseInfo = new HouseTaxInfo();
            // With no payment IDs, the seller data comes from the prepayment rows instead.
            if (PublicFuction.CNullToStr(paymentIDs) == "")
                houseInfo = GetHouseTaxSetting2(preIDs, DBID);
            else
                houseInfo = GetHouseTaxSetting(paymentIDs, DBID);

            //合计、
            int flag = 1;
            //发票备注
            string remarks = "";

            //开票合计
            decimal totalAmount = 0;
            decimal totalNotTax = 0;
            decimal totalTax = 0;

            //开票还是冲红的标志  1：为开  2：冲红
            string KPLX = "1";
            // Builds the per-item remark text; each entry ends with ";", and the last one is
            // trimmed later.
            string feiMuDataStr = "";

            //插入GetError表的信息
            DataTable taxOriginalRecv = new DataTable();
            ReturnCode rtn = new ReturnCode();
            ParameterList plist = new ParameterList();
            // Size 0 is passed for the ID lists and the user ID.
            plist.addParameter("@PaymentIDs", SqlDbType.VarChar, 0, paymentIDs);
            plist.addParameter("@SessionID", SqlDbType.VarChar, 1000, SessionID);
            plist.addParameter("@PreIDs", SqlDbType.VarChar, 0, preIDs);
            plist.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            // DBID above 1 uses a routed connection string that is decrypted first; otherwise the
            // default data source runs the procedure.
            if (DBID > 1)
            {
                string str = SubConnStringRouteByDBID(DBID);
                SqlConnection conn = new SqlConnection(PublicFuction.Decrypt(str));

                rtn = BelleRia.DataSource.RunProc(conn, "Charge_Bill_DisplayForDZFP", plist, taxOriginalRecv);
            }
            else
                rtn = BelleRia.DataSource.RunProc("Charge_Bill_DisplayForDZFP", plist, taxOriginalRecv);
            // If the procedure fails, no rows are processed, so the invoice is still built and
            // sent with no items and zero totals.
            if (rtn.Code > 0)
            {
                for (int k = 0; k < taxOriginalRecv.Rows.Count; k++)
                {
                    // This pre-pass checks the raw BillFund value; the loop below also negates
                    // positive values when YFPHM is set.
                    if (PublicFuction.CNullToDec(taxOriginalRecv.Rows[k]["BillFund"]) < 0)
                    {
                        flag = -1;
                        KPLX = "2";
                    }
                }
                for (int i = 0; i < taxOriginalRecv.Rows.Count; i++)
                {
                    //一个详情
                    DataRow curRow = taxOriginalRecv.Rows[i];
                    ElectroniceDetail detailTemp = new ElectroniceDetail();
                    decimal unitprice = PublicFuction.CNullToDec(curRow["BillFund"]);

                    // When an original invoice number YFPHM is set, a positive BillFund is treated
                    // as negative, so the invoice becomes a red reversal even when every row is
                    // positive.
                    if (unitprice > 0 && PublicFuction.CNullToStr(YFPHM) != "")
                    {
                        unitprice = 0 - unitprice;

                    }
                    // Once any line comes out negative, flag stays -1 for every later row and KPLX
                    // becomes "2" for the whole invoice. Flag never returns to 1. A negative row
                    // anywhere in the set is found before any row is added.
                    if (unitprice < 0)//作废发票填为负数
                    {
                        flag = -1;
                        KPLX = "2";
                    }


                    //税率
                    string taxRate = (PublicFuction.CNullToDec(curRow["TaxRate"]) / 100).ToString("0.00");
                    //含税总金额
                    string HSJE = ((PublicFuction.CNullToDec(curRow["NotTaxAmount"]) + PublicFuction.CNullToDec(curRow["TaxAmount"])) * flag).ToString("0.00");
                    //含税单价
                    string HSDJ = (PublicFuction.CNullToDec(curRow["NotTaxAmount"]) + PublicFuction.CNullToDec(curRow["TaxAmount"])).ToString("0.00");
                    // The item name is the charge item name followed directly by CalcDate, with no
                    // separator.
                    detailTemp.XMMC = PublicFuction.CNullToStr(curRow["ChargeItemName"]) + PublicFuction.CNullToStr(curRow["CalcDate"]);
                    detailTemp.DW = "";
                    detailTemp.GGXH = "";
                    // The quantity is the sign, 1 or -1. For example, NotTaxAmount 100 and
                    // TaxAmount 6 give XMDJ 106.00, and with flag -1 they give XMSL -1, XMJE
                    // -106.00 and SE -6.00.
                    detailTemp.XMSL = double.Parse(flag.ToString());
                    detailTemp.HSBZ = "1";
                    //含税单价
                    detailTemp.XMDJ = double.Parse(HSDJ);
                    detailTemp.XMBM = "";

                    //商品编码
                    detailTemp.SPBM = PublicFuction.CNullToStr(curRow["GoodsTaxNo"]);
                    detailTemp.ZXBM = "";
                    detailTemp.YHZCBS = "0";
                    detailTemp.LSLBS = "";
                    detailTemp.ZZSTSGL = "";
                    detailTemp.XMJE = double.Parse(HSJE);
                    // TaxRate is stored as a percentage, so 6 becomes "0.06".
                    detailTemp.SL = taxRate;

                    // Rounded through a "0.00" string before parsing, so SE has at most two
                    // decimals.
                    detailTemp.SE = double.Parse((PublicFuction.CNullToDec(curRow["TaxAmount"]) * flag).ToString("0.00"));

                    listDetail.Add(detailTemp);

                    // Metered items list the previous reading, current reading and usage; other
                    // items list the area. Both forms end with price and BillFund.
                    if (PublicFuction.CNullToDec(taxOriginalRecv.Rows[i]["UseDegrees"]) > 0)
                    {
                        string degree = ",上期读数:" + PublicFuction.CNullToDec(taxOriginalRecv.Rows[i]["LastReadDegree"]).ToString("0.00")
                            + ",本期读数:" + PublicFuction.CNullToDec(taxOriginalRecv.Rows[i]["CurrentReadDegree"]).ToString("0.00")
                            + ",使用度数:" + PublicFuction.CNullToDec(taxOriginalRecv.Rows[i]["UseDegrees"]).ToString("0.00");
                        feiMuDataStr += PublicFuction.CNullToStr(taxOriginalRecv.Rows[i]["ChargeItemName"]) + degree + ",单价:" + PublicFuction.CNullToDec(taxOriginalRecv.Rows[i]["Price"]).ToString("0.00") + ",金额:" + PublicFuction.CNullToDec(taxOriginalRecv.Rows[i]["BillFund"]).ToString("0.00") + ";";
                    }
                    else
                    {
                        feiMuDataStr += PublicFuction.CNullToStr(taxOriginalRecv.Rows[i]["ChargeItemName"]) + ",面积:" + PublicFuction.CNullToDec(taxOriginalRecv.Rows[i]["Amount"]).ToString("0.00") + ",单价:" + PublicFuction.CNullToDec(taxOriginalRecv.Rows[i]["Price"]).ToString("0.00") + ",金额:" + PublicFuction.CNullToDec(taxOriginalRecv.Rows[i]["BillFund"]).ToString("0.00") + ";";
                    }

                    //合计统计  其中一项为负数时统一冲红
                    totalAmount += PublicFuction.CNullToDec(curRow["NotTaxAmount"]) * flag;

                    // totalNotTax adds up TaxAmount and becomes HJSE. totalAmount adds up
                    // NotTaxAmount and becomes HJBHSJE.
                    totalNotTax += PublicFuction.CNullToDec(curRow["TaxAmount"]) * flag;

                    // totalTax adds up the tax-inclusive amount and becomes KPHJJE; all three
                    // totals carry the sign of flag.
                    totalTax += (PublicFuction.CNullToDec(curRow["NotTaxAmount"]) + PublicFuction.CNullToDec(curRow["TaxAmount"])) * flag;

                    //开票信息表cp_Bill_Info 明细表cp_Bill_Detail 
                    BillDetail source = new BillDetail();
                    source.GoodsTaxNo = PublicFuction.CNullToStr(curRow["GoodsTaxNo"]);
                    //税控里的商品名称
                    source.SPMC = detailTemp.XMMC;
                    source.XMDJ = HSDJ;
                    // Stored as "1" or "-1", matching the quantity sent to the service.
                    source.XMSL = flag.ToString();
                    //不含税金额
                    source.NotTaxAmount = PublicFuction.CNullToDec(curRow["NotTaxAmount"]) * flag;
                    //税额
                    source.TaxAmount = PublicFuction.CNullToDec(curRow["TaxAmount"]) * flag;
                    //税率
                    source.TaxRate = PublicFuction.CNullToDec(curRow["TaxRate"]);
                    listBillDetail.Add(source);
                }
            }

            //发票备注
            if (PublicFuction.CNullToStr(paymentIDs) != "" && PublicFuction.CNullToStr(BillRemark) == "")
            {
                // Drops the trailing ";" left by the last item entry.
                if (feiMuDataStr != "")
                    feiMuDataStr = feiMuDataStr.Substring(0, feiMuDataStr.Length - 1);
                // The house list and item text are used only for payment bills with no typed
                // remark; prepayment-only bills always use BillRemark.
                remarks = GetHouseList(paymentIDs, DBID) + ";" + feiMuDataStr;
            }
            else//预收款到的以 备注框输入的为准
                remarks = PublicFuction.CNullToStr(BillRemark);
            // A reversal replaces the remark entirely with the original invoice code and number.
            if ((flag == -1))
                remarks = "对应正数发票代码:" + PublicFuction.CNullToStr(YFPDM) + "号码:" + PublicFuction.CNullToStr(YFPHM);
            // Remarks are cut to their first 200 characters.
            if (remarks.Length > 200)
                remarks = remarks.Substring(0, 200);
            eliData.FPQQLSH = FPQQLSH;
            // The order number reuses the request serial.
            eliData.DDH = FPQQLSH;
            eliData.KP_NSRSBH = houseInfo.TaxNo;
            eliData.KP_NSRMC = houseInfo.CompanyName;

            eliData.NSRDZDAH = "";
            eliData.SWJG_DM = "";

            eliData.DKBZ = "0";
            eliData.KPXM = "";

            // The seller fields repeat the issuing taxpayer's number and name from houseInfo.
            eliData.XHF_NSRSBH = houseInfo.TaxNo;
            eliData.XHF_MC = houseInfo.CompanyName;
            eliData.XHF_DZ = houseInfo.Address;
            eliData.XHF_DH = houseInfo.LinkPhone;
            // Bank name and account are joined with no separator.
            eliData.XHF_YHZH = houseInfo.BankName + houseInfo.BankNo;
            eliData.GHF_MC = PublicFuction.CNullToStr(billTitle);
            eliData.GHF_NSRSBH = PublicFuction.CNullToStr(CustomerTaxCode);
            eliData.GHF_DZ = PublicFuction.CNullToStr(CustomerAddressPhone);
            eliData.GHF_SF = "";
            eliData.GHF_GDDH = "";
            eliData.GHF_SJ = PublicFuction.CNullToStr(MobilePhone);
            eliData.GHF_EMAIL = "";
            eliData.GHFQYLX = "";
            eliData.GHF_YHZH = PublicFuction.CNullToStr(CustomerBankAccount);
            eliData.HY_DM = "";
            eliData.HY_MC = "";

            // Falls back from KPRUserName to the current user, then to "admin"; SKR works the same
            // way, and FHR falls back to "admin1".
            eliData.KPR = (PublicFuction.CNullToStr(KPRUserName) == "" ? (PublicFuction.CNullToStr(SystemUsers.UserName) == "" ? "admin" : SystemUsers.UserName) : PublicFuction.CNullToStr(KPRUserName));
            eliData.SKR = (PublicFuction.CNullToStr(SKRUserName) == "" ? (PublicFuction.CNullToStr(SystemUsers.UserName) == "" ? "admin" : SystemUsers.UserName) : PublicFuction.CNullToStr(SKRUserName));
            eliData.FHR = (PublicFuction.CNullToStr(FHRUserName) == "" ? (PublicFuction.CNullToStr(SystemUsers.UserName) == "" ? "admin1" : SystemUsers.UserName) : PublicFuction.CNullToStr(FHRUserName));
            // "2" whenever any row made flag -1, otherwise "1".
            eliData.KPLX = KPLX;
            eliData.YFP_DM = PublicFuction.CNullToStr(YFPDM);
            eliData.YFP_HM = PublicFuction.CNullToStr(YFPHM);

            eliData.TSCHBZ = "0";

            // 操作代码操作代码 10电票开具、24电票、44电票、红票开具、64电票、54纸票
            eliData.CZDM = "10";

            eliData.CHYY = "";
            // 发票价合计（本位币）即发票面额（含税）  含税总额
            eliData.KPHJJE = double.Parse(totalTax.ToString("0.00"));
            eliData.HJBHSJE = double.Parse(totalAmount.ToString("0.00"));
            eliData.HJSE = double.Parse(totalNotTax.ToString("0.00"));
            eliData.BMB_BBH = "12.0";//税收分类编码版本号

            //增加备注，，说明费项费率
            eliData.BZ = remarks;

            // Copies the list into the array type that the details property takes.
            ElectroniceDetail[] arrayDetail = new ElectroniceDetail[listDetail.Count];
            for (int i = 0; i < listDetail.Count; i++)
            {
                arrayDetail[i] = listDetail[i];
            }
            eliData.details = arrayDetail;


            EliWebServicePortTypeClient service = new EliWebServicePortTypeClient();


            // The JSON is only used for logging; invEli receives the object itself.
            eliDataStr = JsonConvert.SerializeObject(eliData);

            dbLog.LogMessage("电子发票请求:" + eliDataStr);
            // Exceptions from invEli are not caught, so nothing is saved and the caller gets the
            // exception.
            eliResponse = service.invEli(eliData);
            if (eliResponse.returnCode == "0000")
            {
                dbLog.LogMessage("电子发票请求:" + eliDataStr);
                InsertSystemLog("电子发票请求:" + eliDataStr + ",流水号:" + FPQQLSH + ",缴款明细ID:" + paymentIDs + ",预收款明细ID:" + preIDs + ",电子发票请求成功:" + eliResponse.returnMsg);
                // FPQQLSH is passed for two arguments; the bill details are stored only if a
                // positive bill ID comes back.
                long billID = SaveDzBillInfo(houseInfo.PrecinctID, paymentIDs, preIDs, SessionID, billTitle, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, FPQQLSH, FPQQLSH, houseInfo.TaxNo, "", remarks, 1, DBID);
                if (billID > 0)
                {
                    SaveBillDetail(listBillDetail, billID, DBID);
                }
            }
            else
            {
                dbLog.LogMessage("电子发票请求:" + eliDataStr);
                InsertSystemLog("电子发票请求:" + eliDataStr + ",流水号:" + FPQQLSH + ",缴款明细ID:" + paymentIDs + ",预收款明细ID:" + preIDs + ",电子发票请求失败:" + eliResponse.returnMsg);
            }
            // The service response is returned on success and on failure, so callers must check
            // returnCode themselves.
            return eliResponse;
        }

        /// <summary>
        /// A9 CF开票 cxfServer调用的
        /// </summary>
        public QueryElectricKpResult PostDZFPBillInfoCxfServerKp(string FPQQLSH, string billTitle, string paymentIDs, string preIDs, string SessionID, int DBID)
        {
            // Forwards to the longer overload with 0 as the extra final argument.
            return PostDZFPBillInfoCxfServerKp(FPQQLSH, billTitle, paymentIDs, preIDs, SessionID, DBID, 0);
        }
    }
}
