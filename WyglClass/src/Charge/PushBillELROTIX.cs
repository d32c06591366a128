/*
 * Pushes charge vouchers to an external settlement service as sale orders and receipts, then
 * writes each outcome back through a stored procedure. PushBill takes a comma-separated id list,
 * loads shared settings into static fields, reads each id's rows, and uses reflection to call the
 * GetEntityType handler named after the first row's VoucherType. Each handler loads its document
 * and receive type codes into the same static fields. It then calls PushBillBoth, which sends the
 * sale order first and the receipt only if the sale is accepted, or PushReceipt. The entity
 * builders read those static fields, so the fields must be filled before any push. GetToken
 * fetches a new token for every SaleOrderImport and ReceiptImport call.
 */
using BelleRia;
using BelleRia.Base;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Data;
using WyglClass.Charge.Entity;

namespace WyglClass.Charge
{
    /// <summary>
    /// Each instance holds its own PayType map and parameter reader. The settings used to build
    /// documents live in static fields that all instances share.
    /// </summary>
    public class PushBillELROTIX
    {
        /// <summary>
        /// Every parameter read in this class passes this id together with a numeric key, so
        /// endpoints, credentials and codes all come from the parameter store under one id.
        /// </summary>
        private const string NEWSEEAPPID = "3035151070";
        BelleRia.Ado.SystemParamValue systemParamValue = new BelleRia.Ado.SystemParamValue();
        /// <summary>
        /// At each log point in this class, dbLog and dbOperationLog receive the same text.
        /// </summary>
        private static BelleRia.Log.ILogger dbLog = new BelleRia.Log.DBLogger();
        private static BelleRia.Ado.SystemOperationLog dbOperationLog = new BelleRia.Ado.SystemOperationLog();
        /// <summary>
        /// 付款途径转化
        /// (现金、支付宝、收银台终端、转帐等)
        /// </summary>
        public Dictionary<string, string> PayType = new Dictionary<string, string>();
        /// <summary>
        /// Maps a pay-way name, as stored in the SquareTypeName column, to the code that
        /// GetReceiptEntity sends as receiptMethod. The Clear call matters because Dictionary.Add
        /// throws on a duplicate key, so a second fill without it would fail.
        /// </summary>
        public void InitDictionary()
        {
            //支付宝，A02；银行卡交易、POS，Q02
            //现金，CASH；预收款，ADVANCES；其他，OTH02
            PayType.Clear();
            PayType.Add("现金", "CASH");
            PayType.Add("支付宝", "A02");
            PayType.Add("其他", "OTH02");
            PayType.Add("转账", "TRANSFER");
            // Both spellings map to TRANSFER. GetReceiptEntity checks the same two spellings
            // before it sends a bank account number.
            PayType.Add("转帐", "TRANSFER");
            PayType.Add("预收款", "ADVANCES");
            // A name outside these seven keys makes the indexer in GetReceiptEntity throw
            // KeyNotFoundException.
            PayType.Add("银联", "Q02");
        }
        //结算系统推送对象
        private static readonly object _pushLock = new object();
        /// <summary>
        /// These fields are read by GetSaleOrderEntity and GetReceiptEntity and are never passed as
        /// arguments. Any handler call must therefore come after PushBill has loaded them.
        /// </summary>
        private static string _requestId;
        private static string _targetId;
        private static string _sourceSystem;
        private static string _companyCode;
        private static string _currencyCode;
        private static string _currencyName;
        private static string _merchantNumber;
        private static string _merchantName;
        private static string _unitCode;
        private static string _unitCodeName;
        /// <summary>
        /// GetEntityType3 and GetEntityType4 write both store fields again, choosing the values by
        /// meter type.
        /// </summary>
        private static string _storeId;
        private static string _storeName;
        /// <summary>
        /// The fields from _distributionChannel to _saleDocumentTypeCode are set by the
        /// GetEntityType handlers, not by PushBill. Their values are whatever the last handler to
        /// run loaded.
        /// </summary>
        private static string _distributionChannel;
        private static string _salesOrganization;
        private static string _productGroup;
        private static string _incomeType;
        private static string _documentTypeCode;
        private static string _receiveTypeCode;
        private static string _saleDocumentTypeCode;

        /// <summary>
        /// 推送票据，按业务类型调用
        ///     1物业费销售	2物业费预收款	3公摊水费收款	4公摊电费收款	5公摊机房常规能耗收款	6公摊机房中央空调	7公摊公区终端用能
        /// </summary>
        /// <returns></returns>
        public string PushBill(string paramString)
        {
            // Any exception thrown while handling one id ends the whole batch here, so the ids
            // after it in the list are not pushed in this call.
            // Calls are serialized because the static fields below are shared by every instance.
            lock (_pushLock)
            try
            {
                // InitDictionary clears PayType before adding its entries with Dictionary.Add,
                // so each call starts from the same entries.
                InitDictionary();
                // Splits on commas only, so "12,34" gives two ids. An empty paramString still
                // gives one empty id, and spaces around ids are not trimmed.
                string[] idArr = paramString.Split(new char[] { ',' });
                // Settings shared by every id in the batch are read once here.
                _requestId = systemParamValue.getParamValue(NEWSEEAPPID, "11");
                _targetId = systemParamValue.getParamValue(NEWSEEAPPID, "12");
                _sourceSystem = systemParamValue.getParamValue(NEWSEEAPPID, "14");
                _companyCode = systemParamValue.getParamValue(NEWSEEAPPID, "13");
                _currencyCode = systemParamValue.getParamValue(NEWSEEAPPID, "15");
                _currencyName = systemParamValue.getParamValue(NEWSEEAPPID, "16");
                _merchantNumber = systemParamValue.getParamValue(NEWSEEAPPID, "17");
                _merchantName = systemParamValue.getParamValue(NEWSEEAPPID, "18");
                _unitCode = systemParamValue.getParamValue(NEWSEEAPPID, "19");
                _unitCodeName = systemParamValue.getParamValue(NEWSEEAPPID, "20");
                _storeId = systemParamValue.getParamValue(NEWSEEAPPID, "22");
                _storeName = systemParamValue.getParamValue(NEWSEEAPPID, "21");
                for (int i = 0; i < idArr.Count(); i++)
                {
                    // Each id starts from the default store, which types 3 and 4 may change.
                    _storeId = systemParamValue.getParamValue(NEWSEEAPPID, "22");
                    _storeName = systemParamValue.getParamValue(NEWSEEAPPID, "21");
                    ParameterList paras = new ParameterList();
                    paras.addParameter("@ID", System.Data.SqlDbType.BigInt, 0, idArr[i]);
                    System.Data.DataTable dt = new System.Data.DataTable();
                    // The procedure fills dt with the rows for this id. Row 0 alone picks the
                    // handler and supplies most header values, while the push methods collect the
                    // ChargePayID of every row.
                    ReturnCode rc = DataSource.RunProc("Charge_API_GetBillServiceListELROTIX", paras, dt);
                    // An id with no rows is skipped and does not change the "1" result.
                    if (dt.Rows.Count > 0)
                    {
                        // A VoucherType of 3 gives the name GetEntityType3. If no public method
                        // has the built name, GetMethod returns null and the Invoke call throws
                        // into the catch below.
                        string methodName = "GetEntityType" + dt.Rows[0]["VoucherType"];
                        MethodInfo m = this.GetType().GetMethod(methodName);
                        object[] outBuff = new object[] { dt };
                        // Exceptions thrown inside the handler arrive wrapped in
                        // TargetInvocationException, so the message the catch logs is the
                        // wrapper's message.
                        m.Invoke(this, outBuff);
                    }
                }
                // "1" only means the loop reached its end. The handlers' push states are not
                // returned here; they are written back through the stored procedure.
                return "1";
            }
            catch (Exception ex)
            {
                dbLog.LogMessage(string.Format("示例结算系统接口，调用接口出错，错误原因：{0}", ex.Message + "," + ex.StackTrace));
                dbOperationLog.add(string.Format("示例结算系统接口，调用接口出错，错误原因：{0}", ex.Message + "," + ex.StackTrace));
                return "0";
            }
        }
        #region 代理访问接口

        /// <summary>
        /// 获取Token
        /// </summary>
        /// <returns></returns>
        public string GetToken()
        {
            try
            {
                string strJSON = "";
                // Credentials and the token endpoint are read on every call, and no token is kept
                // between pushes.
                string clientId = systemParamValue.getParamValue(NEWSEEAPPID, "4");
                string clientSecret = systemParamValue.getParamValue(NEWSEEAPPID, "5");
                string grant_type =systemParamValue.getParamValue(NEWSEEAPPID, "6"); 
                string username = systemParamValue.getParamValue(NEWSEEAPPID, "7");
                string password = systemParamValue.getParamValue(NEWSEEAPPID, "8");
                // Builds the form body from the five parameter values, in this order.
                string reqJSON = string.Format("client_id={0}&client_secret={1}&grant_type={2}&username={3}&password={4}", clientId, clientSecret, grant_type, username, password);
                // The logged copy replaces the secret and the password with ***, so those two
                // values never reach the logs.
                string logJSON = string.Format("client_id={0}&client_secret={1}&grant_type={2}&username={3}&password={4}", clientId, "***", grant_type, username, "***");
                dbLog.LogMessage(string.Format("示例结算系统接口，获取Token传递JSON：{0}", logJSON));
                dbOperationLog.add(string.Format("示例结算系统接口，获取Token传递JSON：{0}", logJSON));
                byte[] bytes = Encoding.UTF8.GetBytes(reqJSON);
                string apiUrl = systemParamValue.getParamValue(NEWSEEAPPID, "1");
                HttpWebRequest httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(apiUrl);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                httpWebRequest.ContentLength = bytes.Length;
                // ContentLength is set from the UTF-8 byte count before the body is written, so
                // the header matches what is sent. The body has to be written before GetResponse
                // is called.
                using (Stream newStream = httpWebRequest.GetRequestStream()) newStream.Write(bytes, 0, bytes.Length);
                // HttpWebRequest.GetResponse throws WebException for error statuses such as 401 or
                // 500. Those reach the catch, and the method returns an empty string.
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                // Only a successful status other than 200 lands here. The method then returns this
                // text instead of JSON, and since the text is not empty, callers pass their empty
                // check.
                if (httpWebResponse.StatusCode != HttpStatusCode.OK)
                {
                    strJSON = string.Format("POST failed. Received HTTP {0}", httpWebResponse.StatusCode);
                }
                else
                {
                    Stream receiveStream1 = httpWebResponse.GetResponseStream();
                    StreamReader reader1 = new StreamReader(receiveStream1);
                    strJSON = reader1.ReadToEnd();
                    reader1.Close();
                    receiveStream1.Close();
                }
                // A successful body holds the token, so it is logged as ***, while a failure text
                // is logged in full.
                string logResult = httpWebResponse.StatusCode == HttpStatusCode.OK ? "***" : strJSON;
                httpWebResponse.Close();
                dbLog.LogMessage(string.Format("示例结算系统接口，获取Token结束，返回值：{0}", logResult));
                dbOperationLog.add(string.Format("示例结算系统接口，获取Token结束，返回值：{0}", logResult));
                return strJSON;
            }
            catch (Exception ex)
            {
                dbLog.LogMessage(string.Format("示例结算系统接口，获取Token失败，错误原因：{0}", ex.Message + "," + ex.StackTrace));
                dbOperationLog.add(string.Format("示例结算系统接口，获取Token失败，错误原因：{0}", ex.Message + "," + ex.StackTrace));
                // An empty string is the failure signal that both import methods test for before
                // parsing the token.
                return "";
            }

        }

        /// <summary>
        /// 销售单业务数据传输接口
        /// </summary>
        /// <returns></returns>
        public string SaleOrderImport(SaleOrderEntity saleOrder)
        {
            try
            {
                // A new token is fetched for each sale order.
                string tokenJSON = GetToken();
                if (string.IsNullOrEmpty(tokenJSON)) return "";
                // The token reply must deserialize into AuthToken. Only access_token is used, in
                // the Bearer header below.
                AuthToken authToken=JsonConvert.DeserializeObject<AuthToken>(tokenJSON);
                string strJSON = "";
                // The full request body is logged without masking.
                string reqJSON = JsonConvert.SerializeObject(saleOrder);
                dbLog.LogMessage(string.Format("示例结算系统接口，销售单业务数据接口传递JSON：{0}", reqJSON));
                dbOperationLog.add(string.Format("示例结算系统接口，销售单业务数据接口传递JSON：{0}", reqJSON));
                byte[] bytes = Encoding.UTF8.GetBytes(reqJSON);
                // Key 2 is the sale order endpoint. The token endpoint uses key 1 and the receipt
                // endpoint key 3.
                string apiUrl =  systemParamValue.getParamValue(NEWSEEAPPID, "2");
                HttpWebRequest httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(apiUrl);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.ContentLength = bytes.Length;
                httpWebRequest.Headers.Add("Authorization", "Bearer " + authToken.access_token);
                using (Stream newStream = httpWebRequest.GetRequestStream()) newStream.Write(bytes, 0, bytes.Length);
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                if (httpWebResponse.StatusCode != HttpStatusCode.OK)
                {
                    strJSON = string.Format("POST failed. Received HTTP {0}", httpWebResponse.StatusCode);
                }
                else
                {
                    Stream receiveStream1 = httpWebResponse.GetResponseStream();
                    StreamReader reader1 = new StreamReader(receiveStream1);
                    strJSON = reader1.ReadToEnd();
                    reader1.Close();
                    receiveStream1.Close();
                }
                httpWebResponse.Close();
                dbLog.LogMessage(string.Format("示例结算系统接口，销售单业务数据接口返回值：{0}", strJSON));
                dbOperationLog.add(string.Format("示例结算系统接口，销售单业务数据接口返回值：{0}", strJSON));
                // The raw reply goes back to PushBillBoth, which parses it into returnList. An
                // empty string means the token call or this call failed.
                return strJSON;
            }
            catch (Exception ex)
            {
                dbLog.LogMessage(string.Format("示例结算系统接口，销售单业务数据传输接口出错，错误原因：{0}", ex.Message + "," + ex.StackTrace));
                dbOperationLog.add(string.Format("示例结算系统接口，销售单业务数据传输接口出错，错误原因：{0}", ex.Message + "," + ex.StackTrace));
                return "";
            }
        }

        /// <summary>
        /// 收款单传输接口
        /// </summary>
        /// <returns></returns>
        public string ReceiptImport(ReceiptEntity saleOrder)
        {
            // Follows the same steps as SaleOrderImport and differs only in the endpoint key and
            // the log texts. The parameter named saleOrder holds a ReceiptEntity here.
            try
            {
                string tokenJSON = GetToken();
                if (string.IsNullOrEmpty(tokenJSON)) return "";
                AuthToken authToken = JsonConvert.DeserializeObject<AuthToken>(tokenJSON);
                string strJSON = "";
                string reqJSON = JsonConvert.SerializeObject(saleOrder);
                dbLog.LogMessage(string.Format("示例结算系统接口，收款单业务数据接口传递JSON：{0}", reqJSON));
                dbOperationLog.add(string.Format("示例结算系统接口，收款单业务数据接口传递JSON：{0}", reqJSON));
                byte[] bytes = Encoding.UTF8.GetBytes(reqJSON);
                // Key 3 is the receipt endpoint.
                string apiUrl = systemParamValue.getParamValue(NEWSEEAPPID, "3");
                HttpWebRequest httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(apiUrl);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.ContentLength = bytes.Length;
                httpWebRequest.Headers.Add("Authorization", "Bearer " + authToken.access_token);
                using (Stream newStream = httpWebRequest.GetRequestStream()) newStream.Write(bytes, 0, bytes.Length);
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                if (httpWebResponse.StatusCode != HttpStatusCode.OK)
                {
                    strJSON = string.Format("POST failed. Received HTTP {0}", httpWebResponse.StatusCode);
                }
                else
                {
                    Stream receiveStream1 = httpWebResponse.GetResponseStream();
                    StreamReader reader1 = new StreamReader(receiveStream1);
                    strJSON = reader1.ReadToEnd();
                    reader1.Close();
                    receiveStream1.Close();
                }
                httpWebResponse.Close();
                dbLog.LogMessage(string.Format("示例结算系统接口，收款单业务数据接口返回值：{0}", strJSON));
                dbOperationLog.add(string.Format("示例结算系统接口，收款单业务数据接口返回值：{0}", strJSON));
                return strJSON;
            }
            catch (Exception ex)
            {
                dbLog.LogMessage(string.Format("示例结算系统接口，收款单业务数据传输接口出错，错误原因：{0}", ex.Message + "," + ex.StackTrace));
                dbOperationLog.add(string.Format("示例结算系统接口，收款单业务数据传输接口出错，错误原因：{0}", ex.Message + "," + ex.StackTrace));
                return "";
            }
        }

        /// <summary>
        /// Builds one sale order with a single line, using only row 0 of ds, so other rows change
        /// neither the amount nor the operator. It reads the static settings filled by PushBill and
        /// the handler, and serviceId is the sale service id that PushBillBoth passes in.
        /// </summary>
        public SaleOrderEntity GetSaleOrderEntity(DataTable ds, string serviceId)
        {

            SaleOrderEntity salesOrder = new SaleOrderEntity();
            salesOrder.shead = new shead();
            salesOrder.shead.requestId = _requestId;
            salesOrder.shead.targetId = _targetId;
            salesOrder.shead.serviceId = serviceId;
            // The header timestamp carries only the current date, while the order timestamps below
            // carry PaidDate with the time.
            salesOrder.shead.timestamp = DateTime.Now.ToString("yyyy-MM-dd");
            salesOrder.shead.seqNo = "";
            salesOrder.shead.transNo = "";
            arSalesOrders sObj = new arSalesOrders();
            sObj.status = "add";
            sObj.salesOrderStatus = "";
            sObj.orderOperatorNum = ds.Rows[0]["VoucherUserID"].ToString();
            sObj.orderOperatorName = ds.Rows[0]["VoucherUserName"].ToString();
            // PaidDate is turned into text and parsed back with the current culture. A null or
            // unparsable value throws FormatException, which ends PushBill's batch.
            sObj.orderRecordTimestamp = DateTime.Parse(ds.Rows[0]["PaidDate"].ToString()).ToString("yyyy-MM-dd HH:mm:ss");
            sObj.orderExchangeTimestamp = DateTime.Parse(ds.Rows[0]["PaidDate"].ToString()).ToString("yyyy-MM-dd HH:mm:ss");
            sObj.generationMethod = "";
            sObj.currencyCode = _currencyCode;
            sObj.currencyName = _currencyName;
            sObj.signCompany = _companyCode;
            sObj.sourceSystem = _sourceSystem;
            // Joins company code, source system and IDPost with no separator, so "C1", "S2" and
            // 1001 give "C1S21001". PushBillBoth writes the same string back as @ReceiveID.
            sObj.sourceSystemNum = _companyCode + _sourceSystem + ds.Rows[0]["IDPost"];
            sObj.documentType = _saleDocumentTypeCode;//物业收费销售单类型
            // The sign is dropped and the value is rounded to two places, so a converted amount of
            // -123.456 becomes "123.46". settleAmount, amount and unitPrice all use this value,
            // with quantity "1".
            sObj.settleAmount = Math.Round(Math.Abs(PublicFuction.CNullToDec(ds.Rows[0]["VoucherBatchAmount"].ToString())), 2).ToString();
            sObj.merchantNumber = _merchantNumber;
            sObj.merchantName = _merchantName;
            sObj.storeName = _storeName;
            sObj.storeId = _storeId;
            // The operation unit is a fixed literal here and a different fixed literal in
            // GetReceiptEntity.
            sObj.operationUnit = "LYY1000601";
            sObj.comments = "";
            sObj.distributionChannel = _distributionChannel;
            sObj.salesOrganization = _salesOrganization;
            sObj.productGroup = _productGroup;
            arSalesOrdersLinesList DetailObj = new arSalesOrdersLinesList();
            DetailObj.lineNum = "1";
            DetailObj.amount = Math.Round(Math.Abs(PublicFuction.CNullToDec(ds.Rows[0]["VoucherBatchAmount"].ToString())), 2).ToString();
            DetailObj.quantity = "1";
            DetailObj.productNumber = "30000101";
            DetailObj.productName = "物业费（商户）";
            DetailObj.unitCode = _unitCode;
            DetailObj.unitCodeName = _unitCodeName;
            DetailObj.unitPrice = Math.Round(Math.Abs(PublicFuction.CNullToDec(ds.Rows[0]["VoucherBatchAmount"].ToString())), 2).ToString();
            DetailObj.comments = "";
            DetailObj.incomeType = _incomeType;
            DetailObj.status = "add";
            // The lists are created here, so the serialized order always holds exactly one order
            // and one line.
            sObj.arSalesOrdersLinesList = new List<arSalesOrdersLinesList>();
            sObj.arSalesOrdersLinesList.Add(DetailObj);
            salesOrder.arSalesOrders = new List<arSalesOrders>();
            salesOrder.arSalesOrders.Add(sObj);
            return salesOrder;
        }
        /// <summary>
        /// Builds one receipt header with one receipt line and one pay-type line, all from row 0 of
        /// ds and the static settings. The header, the receipt line and the pay-type line all carry
        /// the same rounded absolute amount.
        /// </summary>
        public ReceiptEntity GetReceiptEntity(DataTable ds, string serviceId)
        {

            ReceiptEntity receiptOrder = new ReceiptEntity();
            receiptOrder.shead = new shead();
            receiptOrder.shead.requestId = _requestId;
            receiptOrder.shead.targetId = _targetId;
            receiptOrder.shead.serviceId = serviceId;
            receiptOrder.shead.timestamp = DateTime.Now.ToString("yyyy-MM-dd");
            receiptOrder.shead.seqNo = "";
            receiptOrder.shead.transNo = "";
            arReceiptHeadersList rObj = new arReceiptHeadersList();
            rObj.status = "add";
            rObj.receiptOperatorNum = ds.Rows[0]["VoucherUserID"].ToString();
            rObj.receiptOperatorName = ds.Rows[0]["VoucherUserName"].ToString();
            rObj.generationSource = "";
            rObj.documentTypeCode = _documentTypeCode;//收款单类型
            rObj.sourceSystemNum = _companyCode + _sourceSystem + ds.Rows[0]["IDPost"];
            rObj.operationUnit = "LYY0060001";
            rObj.sourceSystem = _sourceSystem;
            // receiptTimestamp, receiptRecordTimestamp and accountingDate all take PaidDate in the
            // same format, and each parse can throw as in GetSaleOrderEntity.
            rObj.receiptTimestamp = DateTime.Parse(ds.Rows[0]["PaidDate"].ToString()).ToString("yyyy-MM-dd HH:mm:ss");//date-time
            rObj.receiptRecordTimestamp = DateTime.Parse(ds.Rows[0]["PaidDate"].ToString()).ToString("yyyy-MM-dd HH:mm:ss");//date时间
            rObj.storeId = _storeId;
            rObj.storeName = _storeName;
            rObj.receiptStatusCode = "";
            rObj.companyCode = _companyCode;
            rObj.merchantNumber = _merchantNumber;
            rObj.merchantName = _merchantName;
            rObj.accountingDate = DateTime.Parse(ds.Rows[0]["PaidDate"].ToString()).ToString("yyyy-MM-dd HH:mm:ss");//收款时间
            rObj.receiptAmount = Math.Round(Math.Abs(PublicFuction.CNullToDec(ds.Rows[0]["VoucherBatchAmount"].ToString())), 2).ToString();//收款单总金额
            rObj.comments = "";
            rObj.isVirtualReceipt = "N";

            arReceiptLinesList lObj = new arReceiptLinesList();
            lObj.status = "add";
            lObj.lineNum = "1";
            lObj.currencyCode = _currencyCode;
            lObj.currencyName = _currencyName;
            // _receiveTypeCode is the value the last GetEntityType handler loaded, and it differs
            // by voucher type.
            lObj.receiveTypeCode = _receiveTypeCode;
            lObj.virtualReceiptType = "";
            lObj.receiptAmount = Math.Round(Math.Abs(PublicFuction.CNullToDec(ds.Rows[0]["VoucherBatchAmount"].ToString())), 2).ToString();

            arReceiptPayTypeLines pObj = new arReceiptPayTypeLines();
            pObj.status = "add";
            pObj.typeLineNum = "1";
            // SquareTypeName must exactly match a key that InitDictionary added. Otherwise the
            // indexer throws and this voucher is not pushed.
            pObj.receiptMethod = PayType[ds.Rows[0]["SquareTypeName"].ToString()];//ADVANCES（预收款）、TRANSFER（转账）、CASH（现金）
            // Only voucher types 5 and 6 get a meaning: a ChargeItemName of X gives "X预付款". Every
            // other type sends an empty string.
            pObj.receiptMethodMeaning = ds.Rows[0]["VoucherType"].ToString() == "5" || ds.Rows[0]["VoucherType"].ToString() == "6" ? ds.Rows[0]["ChargeItemName"] + "预付款" : "";
            pObj.paymentOrderNum = "";
            // A bank account number is sent only when the pay-way name equals one of these strings.
            // Otherwise it is empty.
            pObj.bankAccountNumber = ds.Rows[0]["SquareTypeName"].ToString() == "转帐" || ds.Rows[0]["SquareTypeName"].ToString() == "转账" ? ds.Rows[0]["PayBankNo"].ToString() : "";
            pObj.receiptAmount = Math.Round(Math.Abs(PublicFuction.CNullToDec(ds.Rows[0]["VoucherBatchAmount"].ToString())), 2).ToString();
            rObj.arReceiptLinesList = new List<arReceiptLinesList>();
            rObj.arReceiptLinesList.Add(lObj);
            rObj.arReceiptPayTypeLines = new List<arReceiptPayTypeLines>();
            rObj.arReceiptPayTypeLines.Add(pObj);

            receiptOrder.arReceiptHeadersList = new List<arReceiptHeadersList>();
            receiptOrder.arReceiptHeadersList.Add(rObj);

            return receiptOrder;
        }
        #endregion
        #region 获取JSON数据
        /// <summary>
        /// 获取列表
        /// </summary>
        /// <param name="condition"></param>
        /// <returns></returns>
        public DataSet GetBillServiceList(string condition, string pageSize, string currentPage, string voucherType)
        {
            ParameterList paras = new ParameterList();
            // condition holds three '#'-separated parts: house id, begin and end. "1001#a#b" gives
            // house 1001, begin "a" and end "b", and fewer than three parts throws
            // IndexOutOfRangeException.
            paras.addParameter("@HouseID", System.Data.SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(condition.Split('#')[0]));
            // Begin and end are sent as VarChar values of length 10.
            paras.addParameter("@BeginDate", System.Data.SqlDbType.VarChar, 10, PublicFuction.CNullToStr(condition.Split('#')[1]));
            paras.addParameter("@EndDate", System.Data.SqlDbType.VarChar, 10, PublicFuction.CNullToStr(condition.Split('#')[2]));
            paras.addParameter("@PageSize", System.Data.SqlDbType.Int, 0, pageSize);
            paras.addParameter("@CurPage", System.Data.SqlDbType.Int, 0, currentPage);
            paras.addParameter("@VoucherType", System.Data.SqlDbType.Int, 0, voucherType);
            DataSet ds = new DataSet();
            // The return code is not checked, so the caller gets whatever tables the procedure
            // filled.
            ReturnCode rc = DataSource.RunProc("Charge_API_GetBillServiceList", paras, ds);
            return ds;
        }

        /// <summary>
        /// 生成票据
        /// </summary>
        /// <returns></returns>
        public int CreateBill(string userid, string billType, string houseId)
        {
            // Calls the same procedure that the push methods call afterwards, but without
            // @AfterPush, passing the user and the house instead.
            ParameterList paras = new ParameterList();
            paras.addParameter("@QueryUserID", System.Data.SqlDbType.BigInt, 0, userid);
            paras.addParameter("@HouseInfo", System.Data.SqlDbType.BigInt, 0, houseId);
            // @BillType is added only when given, so a null or empty billType leaves it out of the
            // call.
            if (!string.IsNullOrEmpty(billType))
                paras.addParameter("@BillType", System.Data.SqlDbType.VarChar, 10, billType);
            ReturnCode rc = DataSource.RunProc("Charge_API_PushSaleBillServiceELROTIX", paras);
            // Returns the procedure's return code unchanged.
            return rc.Code;
        }

        /// <summary>
        /// 取消票据
        /// </summary>
        /// <returns></returns>
        public int DeleteBill(string voucherBatchGuid)
        {
            ParameterList paras = new ParameterList();
            // A null guid becomes an empty string, so the statements then match only rows whose
            // VoucherBatchGuid is empty.
            paras.addParameter("@VoucherBatchGuid", System.Data.SqlDbType.VarChar, 100, voucherBatchGuid ?? "");
            System.Text.StringBuilder sb = new StringBuilder();
            // Detail rows are removed before main rows. Both statements go to the database in one
            // Execute call that shares the parameter.
            sb.Append(" delete from Wygl_Charge_CW_Interface_Detail  WHERE VoucherBatchGuid =@VoucherBatchGuid ");
            sb.Append(" delete from Wygl_Charge_CW_Interface_Main  WHERE VoucherBatchGuid =@VoucherBatchGuid ");
            ReturnCode rc = DataSource.Execute(sb.ToString(), paras);
            return rc.Code;
        }
        #endregion
        /// <summary>
        /// 推送销售单和收款单
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="saleServiceId">销售单推送业务ID</param>
        /// <param name="receiptServiceId">收款单推送业务ID</param>
        /// <returns></returns>
        public string PushBillBoth(DataTable ds, string saleServiceId, string receiptServiceId)
        {
            ParameterList paras = new ParameterList();
            int retState = 1;//推送状态正常
            // The sale order is sent first. The receipt is built and sent only when the sale
            // reply's retCode is "000000".
            SaleOrderEntity saleOrder = GetSaleOrderEntity(ds, saleServiceId);
            string data = SaleOrderImport(saleOrder);
            // data must parse into a returnList that has a shead. A reply that does not parse
            // throws, and the exception ends PushBill's batch.
            returnList returnObj=JsonConvert.DeserializeObject<returnList>(data);
            if (returnObj.shead.retCode == "000000")
            {
                ReceiptEntity receiptOrder = GetReceiptEntity(ds, receiptServiceId);
                data = ReceiptImport(receiptOrder);
                returnObj = JsonConvert.DeserializeObject<returnList>(data);
                // Any code other than "000000" counts as a receipt failure.
                if (returnObj.shead.retCode != "000000")
                {
                    // The sale has already been accepted at this point, yet state 0 is written
                    // back for every voucher type in the loop below.
                    retState = 0;
                    if (returnObj.shead.ret.Count > 0)
                    {
                        dbLog.LogMessage(string.Format("示例结算系统接口，销售单业务数据传输接口出错，错误原因：{0}", returnObj.shead.ret[0].retMessage));
                        dbOperationLog.add(string.Format("示例结算系统接口，销售单业务数据传输接口出错，错误原因：{0}", returnObj.shead.ret[0].retMessage));
                    }
                }
                string[] idArr = new string[1000];
                // Writes back once for each voucher type from 1 to 9, each time passing only the
                // ChargePayIDs of rows with that type. Types with no rows are skipped.
                for (int i = 1; i <= 9; i++)
                {
                    paras = new ParameterList();
                    paras.addParameter("@AfterPush", System.Data.SqlDbType.BigInt, 0, 1);
                    paras.addParameter("@InterfaceID", System.Data.SqlDbType.BigInt, 0, ds.Rows[0]["IDPost"]);

                    // returnObj now holds the receipt reply, so a failed receipt prefixes the
                    // source number with "失败：" even though the sale was accepted.
                    if (returnObj.shead.retCode != "000000")
                        paras.addParameter("@ReceiveID", System.Data.SqlDbType.VarChar, 1000, "失败：" + _companyCode + _sourceSystem + ds.Rows[0]["IDPost"]);
                    else
                        paras.addParameter("@ReceiveID", System.Data.SqlDbType.VarChar, 1000, _companyCode + _sourceSystem + ds.Rows[0]["IDPost"]);
                    paras.addParameter("@State", System.Data.SqlDbType.BigInt, 0, retState);
                    // DataTable.Select filters the rows by VoucherType. Field<long> needs
                    // ChargePayID to be typed as Int64, and the ids are joined with commas, so 5,
                    // 7 and 9 give "5,7,9" in a VarChar(8000) parameter.
                    idArr = ds.Select(" VoucherType = " + i).AsEnumerable().Select(d => d.Field<long>("ChargePayID").ToString()).ToArray();
                    paras.addParameter("@IDS", System.Data.SqlDbType.VarChar, 8000, string.Join(",",idArr));
                    paras.addParameter("@VoucherType", System.Data.SqlDbType.Int, 0, i);
                    if (idArr.Any())
                        DataSource.RunProc("Charge_API_PushSaleBillServiceELROTIX", paras);
                }
            }
            else
            {
                // When the sale is rejected, no receipt is sent. The write-back then carries no
                // @IDS or @VoucherType, only the failed source number and state 0.
                retState = 0;
                paras = new ParameterList();
                paras.addParameter("@AfterPush", System.Data.SqlDbType.BigInt, 0, 1);
                paras.addParameter("@InterfaceID", System.Data.SqlDbType.BigInt, 0, ds.Rows[0]["IDPost"]);
                paras.addParameter("@ReceiveID", System.Data.SqlDbType.VarChar, 1000, "失败：" + _companyCode + _sourceSystem + ds.Rows[0]["IDPost"]);
                paras.addParameter("@State", System.Data.SqlDbType.BigInt, 0, retState);
                DataSource.RunProc("Charge_API_PushSaleBillServiceELROTIX", paras);
                if (returnObj.shead.ret.Count > 0)
                {
                    dbLog.LogMessage(string.Format("示例结算系统接口，收款单业务数据传输接口出错，错误原因：{0}", returnObj.shead.ret[0].retMessage));
                    dbOperationLog.add(string.Format("示例结算系统接口，收款单业务数据传输接口出错，错误原因：{0}", returnObj.shead.ret[0].retMessage));
                }
            }
            // Returns "1" or "0", and the handlers that call this method discard the value.
            return retState.ToString() ;
        }

        /// <summary>
        /// 推送收款单
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="receiptServiceId">收款单推送业务ID</param>
        /// <returns></returns>
        public string PushReceipt(DataTable ds, string receiptServiceId)
        {
            // Same write-back as PushBillBoth, but only a receipt is sent. Any code other than
            // "000000" counts as a failure here, as it does for the receipt in PushBillBoth.
            ParameterList paras = new ParameterList();
            int retState = 1;//推送状态正常
            // The receipt is the only document sent, so the write-back depends on its reply alone.
            ReceiptEntity receiptOrder = GetReceiptEntity(ds, receiptServiceId);
            string data = ReceiptImport(receiptOrder);
            returnList returnObj = JsonConvert.DeserializeObject<returnList>(data);
            if (returnObj.shead.retCode == "000000")
            {
              paras = new ParameterList();
              paras.addParameter("@AfterPush", System.Data.SqlDbType.BigInt, 0, 1);
              paras.addParameter("@InterfaceID", System.Data.SqlDbType.BigInt, 0, ds.Rows[0]["IDPost"]);
              paras.addParameter("@ReceiveID", System.Data.SqlDbType.VarChar, 1000, _companyCode + _sourceSystem + ds.Rows[0]["IDPost"]);
              paras.addParameter("@State", System.Data.SqlDbType.BigInt, 0, retState);
              // On success, every row's ChargePayID is sent at once with no @VoucherType, unlike
              // the per-type loop in PushBillBoth.
              string[] idArr = ds.AsEnumerable().Select(d => d.Field<long>("ChargePayID").ToString()).ToArray();
              paras.addParameter("@IDS", System.Data.SqlDbType.VarChar, 8000, string.Join(",",idArr));
              DataSource.RunProc("Charge_API_PushSaleBillServiceELROTIX", paras);
            }
            else
            {
                // The failure write-back matches PushBillBoth's rejected-sale branch: no ids, the
                // "失败：" prefix and state 0.
                retState = 0;
                paras = new ParameterList();
                paras.addParameter("@AfterPush", System.Data.SqlDbType.BigInt, 0, 1);
                paras.addParameter("@InterfaceID", System.Data.SqlDbType.BigInt, 0, ds.Rows[0]["IDPost"]);
                paras.addParameter("@ReceiveID", System.Data.SqlDbType.VarChar, 1000, "失败：" + _companyCode + _sourceSystem + ds.Rows[0]["IDPost"]);
                paras.addParameter("@State", System.Data.SqlDbType.BigInt, 0, retState);
                DataSource.RunProc("Charge_API_PushSaleBillServiceELROTIX", paras);
                if (returnObj.shead.ret.Count > 0)
                {
                    dbLog.LogMessage(string.Format("示例结算系统接口，收款单业务数据传输接口出错，错误原因：{0}", returnObj.shead.ret[0].retMessage));
                    dbOperationLog.add(string.Format("示例结算系统接口，收款单业务数据传输接口出错，错误原因：{0}", returnObj.shead.ret[0].retMessage));
                }
            }
            return retState.ToString();
        }

        /// <summary>
        /// 根据业务类型调推送不同的业务接口
        /// </summary>
        /// <param name="ds"></param>
        public void GetEntityType1(DataTable ds)//1物业费销售	
        {
            // Loads the service ids and this type's codes into the shared fields before pushing,
            // because the entity builders read them from there.
            string saleServiceId = systemParamValue.getParamValue(NEWSEEAPPID, "9");
            string receiptServiceId = systemParamValue.getParamValue(NEWSEEAPPID, "10");//receipt收款
            _documentTypeCode = systemParamValue.getParamValue(NEWSEEAPPID, "27");
            _receiveTypeCode = systemParamValue.getParamValue(NEWSEEAPPID, "50");
            _saleDocumentTypeCode = systemParamValue.getParamValue(NEWSEEAPPID, "29");
            _distributionChannel = systemParamValue.getParamValue(NEWSEEAPPID, "25");
            _salesOrganization = systemParamValue.getParamValue(NEWSEEAPPID, "23");
            _productGroup = systemParamValue.getParamValue(NEWSEEAPPID, "24");
            _incomeType = systemParamValue.getParamValue(NEWSEEAPPID, "26");
            PushBillBoth(ds, saleServiceId, receiptServiceId);
        }
        /// <summary>
        /// Same as type 1 except for document type keys 28 and 30 and receive type key 51.
        /// </summary>
        public void GetEntityType2(DataTable ds)//2物业费预收款	
        {
            string saleServiceId = systemParamValue.getParamValue(NEWSEEAPPID, "9");
            string receiptServiceId = systemParamValue.getParamValue(NEWSEEAPPID, "10");//receipt收款
            _documentTypeCode = systemParamValue.getParamValue(NEWSEEAPPID, "28");
            _receiveTypeCode = systemParamValue.getParamValue(NEWSEEAPPID, "51");
            _saleDocumentTypeCode = systemParamValue.getParamValue(NEWSEEAPPID, "30");
            _distributionChannel = systemParamValue.getParamValue(NEWSEEAPPID, "25");
            _salesOrganization = systemParamValue.getParamValue(NEWSEEAPPID, "23");
            _productGroup = systemParamValue.getParamValue(NEWSEEAPPID, "24");
            _incomeType = systemParamValue.getParamValue(NEWSEEAPPID, "26");
            PushBillBoth(ds, saleServiceId, receiptServiceId);
        }
        /// <summary>
        /// Sends a receipt only, so the sale fields are not loaded. Its receive type key is 52.
        /// </summary>
        public void GetEntityType3(DataTable ds)//3公摊水费收款	
        {
            string receiptServiceId = systemParamValue.getParamValue(NEWSEEAPPID, "10");//receipt收款
            _documentTypeCode = systemParamValue.getParamValue(NEWSEEAPPID, "27");
            _receiveTypeCode = systemParamValue.getParamValue(NEWSEEAPPID, "52");
            // PushBill only calls handlers for tables that have rows, so this check matters only
            // when the handler is called directly.
            if (ds.Rows.Count > 0)
            {
                // The store depends on MeterTypeID: 1, 2, or anything else. These writes stay in
                // the static fields until PushBill reloads the default store for the next id.
                if (ds.Rows[0]["MeterTypeID"].ToString() == "1")
                {
                    _storeId = systemParamValue.getParamValue(NEWSEEAPPID, "61"); 
                    _storeName = systemParamValue.getParamValue(NEWSEEAPPID, "60"); 
                }
                else if (ds.Rows[0]["MeterTypeID"].ToString() == "2")
                {
                    _storeId = systemParamValue.getParamValue(NEWSEEAPPID, "63");
                    _storeName = systemParamValue.getParamValue(NEWSEEAPPID, "62");
                }
                else
                {
                    _storeId = systemParamValue.getParamValue(NEWSEEAPPID, "65");
                    _storeName = systemParamValue.getParamValue(NEWSEEAPPID, "64");
                }
            }
            PushReceipt(ds, receiptServiceId);
        }
        /// <summary>
        /// Uses the same meter-based store choice as type 3, with document type key 28 and receive
        /// type key 53.
        /// </summary>
        public void GetEntityType4(DataTable ds)//4公摊电费收款	
        {
            string receiptServiceId = systemParamValue.getParamValue(NEWSEEAPPID, "10");//receipt收款
            _documentTypeCode = systemParamValue.getParamValue(NEWSEEAPPID, "28");
            _receiveTypeCode = systemParamValue.getParamValue(NEWSEEAPPID, "53");
            if (ds.Rows.Count > 0)
            {
                if (ds.Rows[0]["MeterTypeID"].ToString() == "1")
                {
                    _storeId = systemParamValue.getParamValue(NEWSEEAPPID, "61");
                    _storeName = systemParamValue.getParamValue(NEWSEEAPPID, "60");
                }
                else if (ds.Rows[0]["MeterTypeID"].ToString() == "2")
                {
                    _storeId = systemParamValue.getParamValue(NEWSEEAPPID, "63");
                    _storeName = systemParamValue.getParamValue(NEWSEEAPPID, "62");
                }
                else
                {
                    _storeId = systemParamValue.getParamValue(NEWSEEAPPID, "65");
                    _storeName = systemParamValue.getParamValue(NEWSEEAPPID, "64");
                }
            }
            PushReceipt(ds, receiptServiceId);
        }
        /// <summary>
        /// Same as type 1 but with receive type key 54. In GetReceiptEntity, type 5 also gets a
        /// pay-type meaning built from ChargeItemName.
        /// </summary>
        public void GetEntityType5(DataTable ds)//5公摊机房常规能耗收款
        {
            string saleServiceId = systemParamValue.getParamValue(NEWSEEAPPID, "9");
            string receiptServiceId = systemParamValue.getParamValue(NEWSEEAPPID, "10");//receipt收款
            _documentTypeCode = systemParamValue.getParamValue(NEWSEEAPPID, "27");
            _receiveTypeCode = systemParamValue.getParamValue(NEWSEEAPPID, "54");
            _saleDocumentTypeCode = systemParamValue.getParamValue(NEWSEEAPPID, "29");
            _distributionChannel = systemParamValue.getParamValue(NEWSEEAPPID, "25");
            _salesOrganization = systemParamValue.getParamValue(NEWSEEAPPID, "23");
            _productGroup = systemParamValue.getParamValue(NEWSEEAPPID, "24");
            _incomeType = systemParamValue.getParamValue(NEWSEEAPPID, "26");
            PushBillBoth(ds, saleServiceId, receiptServiceId);
        }
        /// <summary>
        /// Same as type 2 but with receive type key 55. Like type 5, it gets the ChargeItemName
        /// meaning.
        /// </summary>
        public void GetEntityType6(DataTable ds)//6公摊机房中央空调
        {
            string saleServiceId = systemParamValue.getParamValue(NEWSEEAPPID, "9");
            string receiptServiceId = systemParamValue.getParamValue(NEWSEEAPPID, "10");//receipt收款
            _documentTypeCode = systemParamValue.getParamValue(NEWSEEAPPID, "28");
            _receiveTypeCode = systemParamValue.getParamValue(NEWSEEAPPID, "55");
            _saleDocumentTypeCode = systemParamValue.getParamValue(NEWSEEAPPID, "30");
            _distributionChannel = systemParamValue.getParamValue(NEWSEEAPPID, "25");
            _salesOrganization = systemParamValue.getParamValue(NEWSEEAPPID, "23");
            _productGroup = systemParamValue.getParamValue(NEWSEEAPPID, "24");
            _incomeType = systemParamValue.getParamValue(NEWSEEAPPID, "26");
            PushBillBoth(ds, saleServiceId, receiptServiceId);
        }
        /// <summary>
        /// Sends a receipt only and keeps the default store that PushBill loaded. Its receive type
        /// key is 56.
        /// </summary>
        public void GetEntityType7(DataTable ds)//7公摊公区终端用能	
        {
            string receiptServiceId = systemParamValue.getParamValue(NEWSEEAPPID, "10");//receipt收款
            _documentTypeCode = systemParamValue.getParamValue(NEWSEEAPPID, "27");
            _receiveTypeCode = systemParamValue.getParamValue(NEWSEEAPPID, "56");
            PushReceipt(ds, receiptServiceId);
        }
        /// <summary>
        /// Sends a receipt only, with document type key 28 and receive type key 57.
        /// </summary>
        public void GetEntityType8(DataTable ds)//8公摊卫生费收款	
        {
            string receiptServiceId = systemParamValue.getParamValue(NEWSEEAPPID, "10");//receipt收款
            _documentTypeCode = systemParamValue.getParamValue(NEWSEEAPPID, "28");
            _receiveTypeCode = systemParamValue.getParamValue(NEWSEEAPPID, "57");
            PushReceipt(ds, receiptServiceId);
        }
        /// <summary>
        /// Pushes a receipt first, then reloads the codes and calls PushBillBoth. PushBillBoth
        /// sends a sale order and, if it is accepted, another receipt built with the reloaded
        /// codes. Both pushes write back through the procedure for the same IDPost.
        /// </summary>
        public void GetEntityType9(DataTable ds)//9物业费和公摊费收款合成一笔
        {
            string saleServiceId = systemParamValue.getParamValue(NEWSEEAPPID, "9");
            string receiptServiceId = systemParamValue.getParamValue(NEWSEEAPPID, "10");//receipt收款
            _documentTypeCode = systemParamValue.getParamValue(NEWSEEAPPID, "28");
            _receiveTypeCode = systemParamValue.getParamValue(NEWSEEAPPID, "57");
            PushReceipt(ds, receiptServiceId);//先推收款
            //推销售
            _documentTypeCode = systemParamValue.getParamValue(NEWSEEAPPID, "27");
            _receiveTypeCode = systemParamValue.getParamValue(NEWSEEAPPID, "58");
            _saleDocumentTypeCode = systemParamValue.getParamValue(NEWSEEAPPID, "29");
            _distributionChannel = systemParamValue.getParamValue(NEWSEEAPPID, "25");
            _salesOrganization = systemParamValue.getParamValue(NEWSEEAPPID, "23");
            _productGroup = systemParamValue.getParamValue(NEWSEEAPPID, "24");
            _incomeType = systemParamValue.getParamValue(NEWSEEAPPID, "26");
            PushBillBoth(ds, saleServiceId, receiptServiceId);
        }
    }
}
