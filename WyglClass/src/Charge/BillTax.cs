/*
 * Handles tax invoice records for the charge module, with searches, deletes, submit checks and the
 * building and sending of an electronic invoice request. The search methods decode a '§'/'￡'
 * condition string into a Hashtable, add the session user and pass the values to stored
 * procedures. The delete and check methods read a "code|message" string from the procedure's first
 * cell into a ReturnCode. For an electronic invoice, PostDZFPBillInfo loads the seller settings
 * and calls GetRequesetXml, which calls GetPaymentDetailInfo and GetContentXml to build the
 * invoice XML. It posts the request only when GetPaymentDetailInfo has set the response code to 0,
 * then retries on failure. The buyer, red-invoice and signer fields set by the constructors must
 * be filled in before the request is built, because GetPaymentDetailInfo and GetContentXml read
 * them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Web.UI.WebControls;
using System.Collections;
using System.Xml;
using System.Security;
using BelleRia;
using BelleRia.Ado;
using BelleRia.Base;
using BelleRia.Service;
using Newtonsoft.Json;
using System.Threading;

namespace WyglClass.Charge
{
    public partial class BillTax
    {
        /// <summary>
        /// 购方单位纳税人识别号 
        /// </summary>
        public string CustomerTaxCode;
        /// <summary>
        /// 购方单位地址
        /// </summary>
        public string CustomerAddressPhone;
        /// <summary>
        /// 购方单位开户银行帐户
        /// </summary>
        public string CustomerBankAccount;
        /// <summary>
        /// 备注
        /// </summary>
        public string BillRemark;
        /// <summary>
        /// 接收手机号
        /// </summary>
        public string MobilePhone;
        /// <summary>
        /// 原发票票号
        /// </summary>
        public string YFPHM;
        /// <summary>
        /// 原发票代码
        /// </summary>
        public string YFPDM;
        /// <summary>
        /// 开票人
        /// </summary>
        public string KPRUserName;
        /// <summary>
        /// 复核人
        /// </summary>
        public string FHRUserName;
        /// <summary>
        /// 收款人
        /// </summary>
        public string SKRUserName;

        private static SqlConnection conn;

        /// <summary>
        /// Filled in every constructor from system parameters, so each new BillTax runs two
        /// parameter lookups through the static conn.
        /// </summary>
        public string skMessage = "";
        public int IsTax = 0;
        /// <summary>
        /// 无参构造函数
        /// </summary>
        public BillTax()
        {
            YFPHM = "";
            YFPDM = "";
            CustomerTaxCode = "";
            CustomerAddressPhone = "";
            CustomerBankAccount = "";
            BillRemark = "";
            MobilePhone = "";
            skMessage = new SystemParamValue().getParamValue(conn, "3035200655", "1");//刷卡时的提示语句
            IsTax = PublicFuction.CNullToInt(new SystemParamValue().getParamValue(conn, "303534094", "1"));//是否走税务接口
        }
        /// <summary>
        /// 计划实施购房首次缴纳物业管理费时的有参构造
        /// </summary>
        /// <param name="TaxCode"></param>
        /// <param name="AddressPhone"></param>
        /// <param name="BankAccount"></param>
        public BillTax(string TaxCode, string AddressPhone, string BankAccount, string Remark,
            string kPRUserName, string fHRUserName, string sKRUserName, string mobilePhone)
        {
            CustomerTaxCode = TaxCode;
            CustomerAddressPhone = AddressPhone;
            CustomerBankAccount = BankAccount;
            // Removes CRLF pairs and spaces from the remark before it goes into the invoice BZ
            // node. A null Remark throws NullReferenceException here.
            BillRemark = Remark.Replace("\r\n", "").Replace(" ", "");
            YFPHM = "";
            YFPDM = "";
            KPRUserName = kPRUserName;
            FHRUserName = fHRUserName;
            SKRUserName = sKRUserName;
            MobilePhone = mobilePhone;
            skMessage = new SystemParamValue().getParamValue(conn, "3035200655", "1");//刷卡时的提示语句
            IsTax = PublicFuction.CNullToInt(new SystemParamValue().getParamValue(conn, "303534094", "1"));//是否走税务接口
                        
        }

        /// <summary>
        /// 开具红单发票时所需信息
        /// </summary>
        /// <param name="yFPHM"></param>
        /// <param name="yFPDM"></param>
        /// <param name="TaxCode"></param>
        /// <param name="AddressPhone"></param>
        /// <param name="BankAccount"></param>
        public BillTax(string yFPHM, string yFPDM, string TaxCode, string AddressPhone, string BankAccount)
        {
            // Red-invoice constructor. A non-empty YFPHM later turns positive BillFund amounts
            // negative and marks the whole invoice as red (KPLX "1"). The signer names and
            // MobilePhone stay unset, so GetContentXml falls back to the session user name or
            // "admin".
            YFPHM = yFPHM;
            YFPDM = yFPDM;
            CustomerTaxCode = TaxCode;
            CustomerAddressPhone = AddressPhone;
            CustomerBankAccount = BankAccount;
            BillRemark = "";
            skMessage = new SystemParamValue().getParamValue(conn, "3035200655", "1");//刷卡时的提示语句
            IsTax = PublicFuction.CNullToInt(new SystemParamValue().getParamValue(conn, "303534094", "1"));//是否走税务接口
        }
        /// <summary>
        /// Splits condition_string on p_1 into pairs and each pair on p_2 into key and value. For
        /// example "A￡1§B￡x%20y" with decoding gives {A:"1", B:"x y"}. Empty segments and empty
        /// keys are skipped.
        /// </summary>
        protected Hashtable StringToHashTable(string condition_string, char p_1, char p_2, bool need_decode)
        {
            char[] char1 = new char[1];
            char1[0] = p_1;
            char[] char2 = new char[1];
            char2[0] = p_2;
            string[] strarray = new string[0];
            Hashtable hashtable = new Hashtable();
            strarray = condition_string.Split(char1);
            for (int i = 0; i < strarray.Length; i++)
            {
                if (strarray[i].Length == 0)
                {
                    continue;
                }
                // Only the first two parts of a pair are used, so "a￡b￡c" gives the value "b". A
                // segment with no p_2 makes index [1] throw IndexOutOfRangeException.
                string str = strarray[i].Split(char2)[0];
                string str2 = strarray[i].Split(char2)[1];
                if (need_decode)
                {
                    str2 = System.Web.HttpUtility.UrlDecode(str2);
                }
                if (str.Length == 0)
                {
                    continue;
                }
                // Hashtable.Add throws ArgumentException when the same key appears twice in the
                // condition string.
                hashtable.Add(str, str2);
            }
            return hashtable;
        }

        /// <summary>
        /// 按树形查询
        /// </summary>
        /// <param name="Condition">树形条件</param>
        /// <returns></returns>
        public DataTable BillTaxSearch(string Condition)
        {
            Hashtable conditions = new Hashtable();
            conditions = StringToHashTable(Condition, '§', '￡', true);
            // Writes the session user into the table after parsing, so a UserID sent inside the
            // condition string is always replaced.
            conditions["UserID"] = PublicFuction.CNullToStr(System.Web.HttpContext.Current.Session["UserID"]);
            ParameterList list = new ParameterList();
            list.addParameter("@Title", SqlDbType.VarChar, 500, PublicFuction.CNullToStr(conditions["Title"]));
            // The client joins multiple cancel states with "∝", and the procedure receives them
            // comma-separated, so "0∝1" becomes "0,1".
            list.addParameter("@IsCanceled", SqlDbType.VarChar, 50, PublicFuction.CNullToStr(conditions["IsCanceled"]).Replace("∝", ","));
            list.addParameter("@BillCode", SqlDbType.VarChar, 100, PublicFuction.CNullToStr(conditions["BillCode"]));
            list.addParameter("@BeginBillNum", SqlDbType.VarChar,100, PublicFuction.CNullToStr(conditions["BeginBillNum"]));
            list.addParameter("@EndBillNum", SqlDbType.VarChar, 100,PublicFuction.CNullToStr(conditions["EndBillNum"]));
            list.addParameter("@OpUserID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt(conditions["OpUserID"]));
            list.addParameter("@BeginOpDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(conditions["BeginOpDate"]));
            list.addParameter("@EndOpDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(conditions["EndOpDate"]));
            list.addParameter("@UserID", SqlDbType.Int, 4, PublicFuction.CNullToInt(conditions["UserID"]));
            DataTable DT = new DataTable();
            // The ReturnCode is not checked. Callers get whatever rows the procedure filled into
            // DT, which may be none.
            ReturnCode r = DataSource.RunProc("Charge_Bill_BillTaxSearch", list, DT);
            return DT;
        }

        public DataTable BillTaxDetailSearch(string Condition)
        {
            Hashtable conditions = new Hashtable();
            conditions = StringToHashTable(Condition, '§', '￡', true);
            conditions["UserID"] = PublicFuction.CNullToStr(System.Web.HttpContext.Current.Session["UserID"]);
            ParameterList list = new ParameterList();
            list.addParameter("@IsCanceled", SqlDbType.VarChar, 50, PublicFuction.CNullToStr(conditions["IsCanceled"]).Replace("∝", ","));
            list.addParameter("@BillCode", SqlDbType.VarChar, 100, PublicFuction.CNullToStr(conditions["BillCode"]));
            list.addParameter("@BeginBillNum", SqlDbType.VarChar, 100, PublicFuction.CNullToStr(conditions["BeginBillNum"]));
            list.addParameter("@EndBillNum", SqlDbType.VarChar, 100, PublicFuction.CNullToStr(conditions["EndBillNum"]));
            list.addParameter("@DealUserID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt(conditions["DealUserID"]));
            list.addParameter("@BeginUsedDate", SqlDbType.VarChar, 10 , PublicFuction.CNullToStr(conditions["BeginUsedDate"]));
            list.addParameter("@EndUsedDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(conditions["EndUsedDate"]));
            list.addParameter("@BillTaxID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt(conditions["BillTaxID"]));
            list.addParameter("@EmptyBillCode", SqlDbType.VarChar, 100, PublicFuction.CNullToStr(conditions["EmptyBillCode"]));
            list.addParameter("@BillClass", SqlDbType.VarChar, 100, PublicFuction.CNullToStr(conditions["BillClass"]));
            list.addParameter("@UserID", SqlDbType.Int, 4, PublicFuction.CNullToInt(conditions["UserID"]));
            DataTable DT = new DataTable();
            ReturnCode r = DataSource.RunProc("Charge_Bill_BillTaxDetailSearch", list, DT);
            return DT;
        }

        /// <summary>
        /// Deletes one tax invoice record through a stored procedure and returns its outcome as a
        /// ReturnCode.
        /// </summary>
        public ReturnCode TaxDelete(string ID)
        {
            DataTable dt = new DataTable();
            ReturnCode r = new ReturnCode();
            try
            {
                ParameterList list = new ParameterList();
                list.addParameter("@BillTaxID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt(ID));
                list.addParameter("@UserID", SqlDbType.Int, 4, PublicFuction.CNullToStr(System.Web.HttpContext.Current.Session["UserID"])); 
                string sql = "Charge_Bill_TaxDelete";
                r = DataSource.RunProc(sql, list, dt);
                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        // The procedure reports its result as text like "1|删除成功". That example
                        // gives Code 1 and Summary "删除成功".
                        string a = dt.Rows[0][0].ToString();
                        // IndexOf > 0 requires at least one character before the first '|'.
                        // Without that, r stays as RunProc returned it. With "a|b|c" only "b"
                        // becomes the summary.
                        if (a.IndexOf("|") > 0)
                        {
                            r.Code = PublicFuction.CNullToInt(a.Split('|')[0]);
                            r.Summary = a.Split('|')[1];
                        }
                    }

                }               
            }
            catch (Exception e)
            {
                // Any exception becomes Code -999 with the message passed through
                // GetReplacedMessage, so callers get a ReturnCode instead of an exception.
                r.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                r.Code = -999;
            }
            return r;
        }

        /// <summary>
        /// Same flow as TaxDelete but for a single detail row, keyed by BillTaxDetailID.
        /// </summary>
        public ReturnCode TaxDetailDelete(string ID)
        {
            DataTable dt = new DataTable();
            ReturnCode r = new ReturnCode();
            try
            {
                ParameterList list = new ParameterList();
                list.addParameter("@BillTaxDetailID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt(ID));
                list.addParameter("@UserID", SqlDbType.Int, 4,PublicFuction.CNullToStr(System.Web.HttpContext.Current.Session["UserID"]));
                string sql = "Charge_Bill_TaxDetailDelete";
                r = DataSource.RunProc(sql, list, dt);
                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        string a = dt.Rows[0][0].ToString();
                        if (a.IndexOf("|") > 0)
                        {
                            r.Code = PublicFuction.CNullToInt(a.Split('|')[0]);
                            r.Summary = a.Split('|')[1];
                        }
                    }

                }
            }
            catch (Exception e)
            {
                r.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                r.Code = -999;
            }
            return r;
        }

        /// <summary>
        /// Sets or clears the submit-check flag of a tax invoice. The "code|message" first cell is
        /// parsed the same way as in TaxDelete.
        /// </summary>
        public ReturnCode TaxSubmitCheck(string ID,string IsSubmitCheck)
        {
            DataTable dt = new DataTable();
            ReturnCode r = new ReturnCode();
            try
            {
                ParameterList list = new ParameterList();
                list.addParameter("@BillTaxID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt(ID));
                // The flag is passed as the raw string and typed as TinyInt, so it must be a
                // numeric text such as "0" or "1".
                list.addParameter("@IsSubmitCheck", SqlDbType.TinyInt, 0, IsSubmitCheck);
                list.addParameter("@UserID", SqlDbType.Int, 4, PublicFuction.CNullToStr(System.Web.HttpContext.Current.Session["UserID"])); 
                string sql = "Charge_Bill_TaxSubmitCheck";
                r = DataSource.RunProc(sql, list, dt);
                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        string a = dt.Rows[0][0].ToString();
                        if (a.IndexOf("|") > 0)
                        {
                            r.Code = PublicFuction.CNullToInt(a.Split('|')[0]);
                            r.Summary = a.Split('|')[1];
                        }
                    }

                }
            }
            catch (Exception e)
            {
                r.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                r.Code = -999;
            }
            return r;
        }

        /// <summary>
        /// 查询发票明细对应收费项目
        /// </summary>
        /// <param name="Condition"></param>
        /// <returns></returns>
        public DataTable BillTaxDetailBillDetailSearch(string Condition)
        {
            Hashtable conditions = new Hashtable();
            conditions = StringToHashTable(Condition, '§', '￡', true);
            conditions["UserID"] = PublicFuction.CNullToStr(System.Web.HttpContext.Current.Session["UserID"]);
            // The ID passes through CNullToInt before concatenation, so only its integer form
            // reaches the SQL text. "with (nolock)" reads without shared locks and can return
            // uncommitted rows.
            string sql = "select * from Bill_BillTaxDetail_BillDetail with (nolock)  where BillTaxDetailID = "
                + PublicFuction.CNullToInt(conditions["BillTaxDetailID"]);
            DataTable DT = new DataTable();
            DataSource.Query(sql, null, DT);
            return DT;
        }

        #region 电子发票
        /// <summary>
        /// 获取索取电子发票url
        /// </summary>
        /// <param name="FPQQLSH"></param>
        /// <param name="billTitle"></param>
        /// <param name="paymentIDs"></param>
        /// <param name="preIDs"></param>
        /// <returns></returns>
        public DZFPResponse PostDZFPBillInfo(string FPQQLSH, string billTitle, string paymentIDs, string preIDs, string SessionID)
        {
            // The code starts at -1 and only GetPaymentDetailInfo sets it to 0. Any other value
            // skips the HTTP call and is returned as is.
            DZFPResponse response = new DZFPResponse();
            response.ReturnCode = -1;
            // 获取开票相关参数
            HouseTaxInfo houseTaxInfo = new HouseTaxInfo();
            // With no payment detail IDs, the seller settings are looked up from the prepayment
            // IDs instead.
            if (PublicFuction.CNullToStr(paymentIDs) == "")
            {
                //如果缴款明细主键为空，则走预收款逻辑
                houseTaxInfo = GetHouseTaxSetting2(preIDs);
            }
            else
            {
                houseTaxInfo = GetHouseTaxSetting(paymentIDs);
            }

            // GetRequesetXml writes into response as a side effect. An exception thrown inside it,
            // such as the quota check, is not caught here and reaches the caller.
            string requestXmlString = GetRequesetXml(houseTaxInfo, paymentIDs, preIDs, billTitle, response, SessionID, FPQQLSH);
            if (response.ReturnCode == 0)
            {
                SystemParamValue obj = new SystemParamValue();
                //调用电子发票URL
                //发送请求
                string url = obj.getParamValue("3035200605", "5");
                // Retry delay in seconds. A configured value of 0 or less, or one that converts to
                // 0, uses 2, which gives a 2000 ms sleep before each retry.
                int secondTime = PublicFuction.CNullToInt(obj.getParamValue("3035200625", "1")) > 0 ? PublicFuction.CNullToInt(obj.getParamValue("3035200625", "1")) : 2;
                string returnXml = "";
                try
                {
                    // The first failure is retried once after the delay. An exception from the
                    // retry inside the catch is not handled here.
                    returnXml = DoPostHttps.DoHttpPost(requestXmlString, url);
                    InsertSystemLog("发票抬头:" + billTitle + ",缴款明细ID:" + paymentIDs
              + ",预收款明细ID:" + preIDs + ",电子发票返回报文:" + returnXml);
                }
                catch (Exception e)
                {
                    // 异常时休眠后重试
                    Thread.Sleep(secondTime * 1000);
                    returnXml = DoPostHttps.DoHttpPost(requestXmlString, url);
                    InsertSystemLog("发票抬头（重试）:" + billTitle + ",缴款明细ID:" + paymentIDs
              + ",预收款明细ID:" + preIDs + ",电子发票返回报文:" + returnXml);
                }

                // A second retry runs only when the returned text exactly equals this
                // connection-failure message.
                if (returnXml == "无法连接到远程服务器")
                {
                    Thread.Sleep(secondTime * 1000);
                    returnXml = DoPostHttps.DoHttpPost(requestXmlString, url);
                    InsertSystemLog("发票抬头（重试2）:" + billTitle + ",缴款明细ID:" + paymentIDs
              + ",预收款明细ID:" + preIDs + ",电子发票返回报文:" + returnXml);
                }

                // 判断返回的格式是否支持
                try
                {
                    // A third retry runs when the reply does not parse as XML. The retried reply
                    // is not parsed again before DealResponse reads it, and DealResponse sets the
                    // result fields on response.
                    XmlDocument doc = new XmlDocument();
                    // With a null XmlResolver, LoadXml does not fetch external DTDs or entities
                    // named in the reply.
                    doc.XmlResolver = null;
                    doc.LoadXml(returnXml);
                }
                catch (Exception e)
                {
                    Thread.Sleep(secondTime * 1000);
                    returnXml = DoPostHttps.DoHttpPost(requestXmlString, url);
                    InsertSystemLog("发票抬头（重试3）:" + billTitle + ",缴款明细ID:" + paymentIDs
              + ",预收款明细ID:" + preIDs + ",电子发票返回报文:" + returnXml);
                }

                //解析XML并返回发票地址
                DealResponse(returnXml, response);
            }
            return response;
        }
        /// <summary>
        /// 获取电子发票请求XML
        /// </summary>
        /// <param name="houseTaxInfo"></param>
        /// <param name="paymentIDs"></param>
        /// <param name="preIDs"></param>
        /// <param name="billTitle"></param>
        /// <returns></returns>
        private string GetRequesetXml(HouseTaxInfo houseTaxInfo, string paymentIDs, string preIDs, string billTitle,
            DZFPResponse response, string SessionID, string FPQQLSH)
        {
            // 请求标识及密钥
            string requestCode = string.Empty;
            string requestSecret = string.Empty;
            SystemParamValue obj = new SystemParamValue();
            // Per-house AppID and AppKey take priority. System parameters are used only when those
            // are null or empty.
            requestCode = houseTaxInfo.AppID;
            requestSecret = houseTaxInfo.AppKey;
            if (string.IsNullOrEmpty(requestCode))
            {
                requestCode = obj.getParamValue("3035200605", "6");
            }
            if (string.IsNullOrEmpty(requestSecret))
            {
                requestSecret = obj.getParamValue("3035200605", "7");
            }
            string requestXmlData = string.Empty;
            // 报文 PublicContent
            string detailDataByGain = GetPaymentDetailInfo(houseTaxInfo, paymentIDs, preIDs, billTitle,
            response, SessionID, FPQQLSH);
            // 处理报文
            string requestString = ToBase64String(detailDataByGain);

            // A single timestamp feeds both requestTime and dataExchangeId, so the two fields
            // always agree to the second. dataExchangeId is requestCode + "FPKJ" + the
            // yyyyMMddHHmmss time + "001".
            DateTime dt = DateTime.Now;
            requestXmlData = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
            // 获取调用系统手续
            requestXmlData += "<interface version=\"1.0\">";
            requestXmlData += "<globalInfo>";
            requestXmlData += getXmlNode("appId", "DZFPQZ");
            requestXmlData += getXmlNode("interfaceId", "");
            //提供带有参数类型的电子发票数据的接口
            requestXmlData += getXmlNode("interfaceCode", "FPKJ");
            //请求标识
            requestXmlData += getXmlNode("requestCode", requestCode);
            //请求密钥
            requestXmlData += getXmlNode("requestSecret", requestSecret);
            //传送时间
            requestXmlData += getXmlNode("requestTime", dt.ToString("yyyy-MM-dd HH:mm:ss"));
            requestXmlData += getXmlNode("responseCode", "DZFPQZ");
            //所属站点号
            requestXmlData += getXmlNode("siteId", GetBW_BillCode(SystemUsers.UserID));
            //交换批次号：请求标识、交换标志id、请求时间(到秒)精确到秒、顺序号(四位)
            requestXmlData += getXmlNode("dataExchangeId", requestCode + "FPKJ" + dt.ToString("yyyyMMddHHmmss") + "001");
            requestXmlData += "</globalInfo>";
            requestXmlData += "<Data> ";
            requestXmlData += "<dataDescription><zipCode>0</zipCode></dataDescription>";
            requestXmlData += "<content>";
            requestXmlData += requestString;
            requestXmlData += "</content>";
            requestXmlData += "</Data>";
            requestXmlData += "</interface>";
            // The log copy masks the secret. It matches because the same getXmlNode call, with the
            // same escaping, built the original node.
            string logXmlData = requestXmlData.Replace(getXmlNode("requestSecret", requestSecret), getXmlNode("requestSecret", "******"));
            InsertSystemLog("发票抬头:" + billTitle + ",缴款明细ID:" + paymentIDs
                + ",预收款明细ID:" + preIDs + ",电子发票请求报文:" + logXmlData);
            return requestXmlData;
        }
        /// <summary>
        /// 获取发票明细XML
        /// </summary>
        /// <param name="billTitle"></param>
        /// <param name="paymentIDs"></param>
        /// <param name="preIDs"></param>
        /// <returns></returns>
        private string GetPaymentDetailInfo(HouseTaxInfo houseTaxInfo, string paymentIDs, string preIDs, string billTitle,
            DZFPResponse response, string SessionID, string FPQQLSH)
        {
            // Returns the invoice content XML and reports success through response. The caller
            // sends the request only when response.ReturnCode is 0.
            string contentXml = string.Empty;
            string commonXml = string.Empty;//明细报文
            // One sign for the whole invoice. When any line is negative, positive is -1 and kplx
            // is "1" for every line.
            int positive = 1;
            string note = "";
            decimal hjje = 0;//合计金额
            decimal hjse = 0;//合计税额
            decimal jshj = 0;//价税合计         
            // "0" marks a normal invoice and "1" a red one. kplx and positive are set together and
            // applied to every line and total.
            string kplx = "0";
            DataTable DT = new DataTable();
            ReturnCode R = new ReturnCode();
            ParameterList List = new ParameterList();
            List.addParameter("@PaymentIDs", SqlDbType.VarChar, 0, paymentIDs);
            List.addParameter("@SessionID", SqlDbType.VarChar, 1000, SessionID);
            List.addParameter("@PreIDs", SqlDbType.VarChar, 0, preIDs);
            List.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            // Loads one row per invoice line for the given payment or prepayment IDs and the
            // session. R.Code > 0 means rows are usable.
            R = DataSource.RunProc("Charge_Bill_DisplayForDZFP", List, DT);
            if (R.Code > 0)
            {
                // The sign is settled over all rows first, so a red invoice carries every line
                // negative, whatever the row order.
                for (int k = 0; k < DT.Rows.Count; k++)
                {
                    // A negative amount on any row, or any positive amount while YFPHM is set,
                    // flips the whole invoice to red before any line is written.
                    decimal scanAmt = PublicFuction.CNullToDec(DT.Rows[k]["BillFund"]);
                    if (scanAmt < 0 || (scanAmt > 0 && PublicFuction.CNullToStr(YFPHM) != ""))
                    {
                        positive = -1;
                        kplx = "1";//红字发票
                    }
                }
                for (int i = 0; i < DT.Rows.Count; i++)
                {
                    DataRow DR = DT.Rows[i];
                    decimal amt = PublicFuction.CNullToDec(DR["BillFund"]);
                    // On a red invoice against an original number, positive BillFund amounts
                    // become negative, so 100 becomes -100.
                    if (amt > 0 && PublicFuction.CNullToStr(YFPHM) != "")
                    {
                        amt = 0 - amt;
                    }
                    if (amt < 0)
                    {
                        positive = -1;
                        kplx = "1";//红字发票
                    }
                    // The rate is stored as a percentage and sent as a fraction, so TaxRate 13
                    // gives "0.13" and 6 gives "0.06".
                    string sl = (PublicFuction.CNullToDec(DR["TaxRate"]) / 100).ToString("0.00");
                    commonXml += "<COMMON_FPKJ_XMXX>";
                    commonXml += getXmlNode("FPHXZ", "0");
                    commonXml += getXmlNode("SPBM", PublicFuction.CNullToStr(DR["GoodsTaxNo"]));
                    commonXml += getXmlNode("ZXBM", "");
                    commonXml += getXmlNode("YHZCBS", "");
                    commonXml += getXmlNode("LSLBS", "");
                    commonXml += getXmlNode("ZZSTSGL", "");
                    // The item name has the charge period from CalcDate appended directly, with no
                    // separator.
                    commonXml += getXmlNode("XMMC", PublicFuction.CNullToStr(DR["ChargeItemName"])
                        + PublicFuction.CNullToStr(DR["CalcDate"]));
                    commonXml += getXmlNode("DW", "");
                    commonXml += getXmlNode("GGXH", "");
                    commonXml += getXmlNode("XMSL", "");
                    commonXml += getXmlNode("XMDJ", "");
                    // Each line amount is multiplied by positive. On a normal invoice,
                    // NotTaxAmount 94.34 and TaxAmount 5.66 give XMJE "94.34" and SE "5.66". On a
                    // red one they give "-94.34" and "-5.66".
                    commonXml += getXmlNode("XMJE", (PublicFuction.CNullToDec(DR["NotTaxAmount"]) * positive).ToString("0.00"));
                    commonXml += getXmlNode("SL", sl);
                    commonXml += getXmlNode("SE", (PublicFuction.CNullToDec(DR["TaxAmount"]) * positive).ToString("0.00"));
                    commonXml += "</COMMON_FPKJ_XMXX>";
                    //正数发票备注读数或面积及单价
                    if (positive == 1)
                    {
                        // On normal invoices, rows with metered usage get a note with readings and
                        // price. Other rows get area and price.
                        if (PublicFuction.CNullToDec(DR["UseDegrees"]) > 0)
                        {
                            note += PublicFuction.CNullToStr(DR["ChargeItemName"]) + ",上期读数:" + PublicFuction.CNullToDec(DR["LastReadDegree"])
                                + ",本期读数:" + PublicFuction.CNullToDec(DR["CurrentReadDegree"]) + ",使用度数:" + PublicFuction.CNullToDec(DR["UseDegrees"])
                                + ",单价:" + PublicFuction.CNullToStr(DR["Price"]);
                        }
                        else
                        {
                            note += PublicFuction.CNullToStr(DR["ChargeItemName"]) + ",面积:" + PublicFuction.CNullToStr(DR["Amount"])
                                + ",单价:" + PublicFuction.CNullToStr(DR["Price"]);
                        }

                    }

                    // Each row then sets note to BillRemark, so the BZ value passed to
                    // GetContentXml is BillRemark whatever text was built above.
                    note = PublicFuction.CNullToStr(BillRemark);//2020.03.08红单发票暂定无备注

                    hjje += PublicFuction.CNullToDec(DR["NotTaxAmount"]) * positive;
                    hjse += PublicFuction.CNullToDec(DR["TaxAmount"]) * positive;
                    // The total includes tax. For the 94.34 + 5.66 line above, jshj grows by
                    // 100.00, or by -100.00 on a red invoice.
                    jshj += (PublicFuction.CNullToDec(DR["NotTaxAmount"]) + PublicFuction.CNullToDec(DR["TaxAmount"])) * positive;
                }

                // 校验开票限额，小于等于0表示未配置限额
                if (houseTaxInfo.Quota > 0 && houseTaxInfo.Quota < Math.Abs(PublicFuction.CNullToDec(jshj.ToString())))
                {
                   // The limit compares the absolute total, so a red invoice of -12000 against
                   // Quota 10000 is rejected. A total equal to Quota passes. The exception is not
                   // caught in this class.
                   throw new Exception("开具单笔电子发票金额最大不能超过" + houseTaxInfo.Quota);
                }

                contentXml = GetContentXml(houseTaxInfo, billTitle, hjje, hjse, jshj, note, commonXml, kplx, DT.Rows.Count, FPQQLSH);
                InsertSystemLog("发票抬头:" + billTitle + ",缴款明细ID:" + paymentIDs
                + ",预收款明细ID:" + preIDs + ",电子发票请求报文发票明细:" + contentXml);
                // Setting 0 here is what lets PostDZFPBillInfo send the request.
                response.ReturnCode = 0;
            }
            else
            {
                // On failure, the procedure's code and message go to the caller, and an empty
                // content string is returned.
                response.ReturnCode = R.Code;
                response.ReturnMsg = R.Summary;
            }
            return contentXml;
        }
        /// <summary>
        /// 获取Content节点XML数据
        /// </summary>
        /// <param name="billTitle"></param>
        /// <param name="hjje"></param>
        /// <param name="hjse"></param>
        /// <param name="jshj"></param>
        /// <param name="commonXml"></param>
        /// <returns></returns>
        private string GetContentXml(HouseTaxInfo houseTaxInfo, string billTitle,
            decimal hjje, decimal hjse, decimal jshj, string note, string commonXml, string kplx, int count, string FPQQLSH)
        {
            // Wraps the totals and line XML in the REQUEST_COMMON_FPKJ node. The values are
            // inserted through getXmlNode, so they are escaped.
            string contenXml = string.Empty;
            contenXml += "<REQUEST_COMMON_FPKJ class=\"REQUEST_COMMON_FPKJ\">";

            // 销售单号，唯一，因合并开票产生，红冲发票不需要  
            contenXml += getXmlNode("FPQQLSH", FPQQLSH);
            // 开票类型 0 正票、1 红票
            contenXml += getXmlNode("KPLX", kplx);
            //编码表版本号V2.0：可以不用上传该节点17.0至20.0版本开始,该节点必填(填空)
            contenXml += getXmlNode("BMB_BBH", "");
            // 正数
            contenXml += getXmlNode("ZSFS", "0");
            //销售方纳税人识别号
            contenXml += getXmlNode("XSF_NSRSBH", houseTaxInfo.TaxNo);
            //销售方名称
            contenXml += getXmlNode("XSF_MC", houseTaxInfo.CompanyName);
            //销售方地址电话
            contenXml += getXmlNode("XSF_DZDH", houseTaxInfo.Address + houseTaxInfo.LinkPhone);
            //销售方银行账号
            contenXml += getXmlNode("XSF_YHZH", houseTaxInfo.BankName + houseTaxInfo.BankNo);
            //购买方单位纳税人识别号
            contenXml += getXmlNode("GMF_NSRSBH", PublicFuction.CNullToStr(CustomerTaxCode));
            //购买方单位名称
            contenXml += getXmlNode("GMF_MC", billTitle);
            //购买方单位地址
            contenXml += getXmlNode("GMF_DZDH", PublicFuction.CNullToStr(CustomerAddressPhone));
            //购买方单位开户银行帐户
            contenXml += getXmlNode("GMF_YHZH", PublicFuction.CNullToStr(CustomerBankAccount));
            //开票人
            contenXml += getXmlNode("KPR", PublicFuction.CNullToStr(KPRUserName) == "" ?
                (PublicFuction.CNullToStr(SystemUsers.UserName) == "" ?
                "admin" : SystemUsers.UserName) : PublicFuction.CNullToStr(KPRUserName));
            //收款人
            contenXml += getXmlNode("SKR", PublicFuction.CNullToStr(SKRUserName) == "" ?
                (PublicFuction.CNullToStr(SystemUsers.UserName) == "" ?
                "admin" : SystemUsers.UserName) : PublicFuction.CNullToStr(SKRUserName));
            //复核人
            contenXml += getXmlNode("FHR", PublicFuction.CNullToStr(FHRUserName) == "" ?
                (PublicFuction.CNullToStr(SystemUsers.UserName) == "" ?
                "admin" : SystemUsers.UserName) : PublicFuction.CNullToStr(FHRUserName));
            //红冲原发票代码
            contenXml += getXmlNode("YFP_DM", PublicFuction.CNullToStr(YFPDM));
            //红冲原发票号码
            contenXml += getXmlNode("YFP_HM", PublicFuction.CNullToStr(YFPHM));
            //价税合计
            contenXml += getXmlNode("JSHJ", jshj.ToString("0.00"));
            //合计金额
            contenXml += getXmlNode("HJJE", hjje.ToString("0.00"));
            //合计税额
            contenXml += getXmlNode("HJSE", hjse.ToString("0.00"));
            //扣除额
            contenXml += getXmlNode("KCE", "");
            //备注
            contenXml += getXmlNode("BZ", note);
            //明细
            contenXml += "<COMMON_FPKJ_XMXXS class=\"COMMON_FPKJ_XMXX\" size=\"" + count + "\">";
            // The size attribute above is DT.Rows.Count. GetPaymentDetailInfo appends one
            // COMMON_FPKJ_XMXX element per row, so the two match.
            contenXml += commonXml;
            contenXml += "</COMMON_FPKJ_XMXXS>";
            contenXml += "</REQUEST_COMMON_FPKJ>";
            return contenXml;
        }

        /// <summary>
        /// Multiplies each GUID byte plus one into a long, subtracts the current tick count and
        /// formats the result as lowercase hexadecimal.
        /// </summary>
        private string GuidTo16String()
        {
            long i = 1;
            foreach (byte b in Guid.NewGuid().ToByteArray())
                i *= ((int)b + 1);
            return string.Format("{0:x}", i - DateTime.Now.Ticks);
        }

        /// <summary>
        /// Wraps a value in an element with the given name. Only the value is escaped, so nodeName
        /// must already be a valid XML name.
        /// </summary>
        private string getXmlNode(string nodeName, string nodeValue)
        {
            string node = "";
            node = "<" + nodeName + ">";
            // Escape replaces <, >, &, " and ' with entities. For a null value it returns null, so
            // the node comes out empty, as in "<a></a>".
            node += SecurityElement.Escape(nodeValue);
            node += "</" + nodeName + ">";
            return node;
        }
        #endregion
    }
}
