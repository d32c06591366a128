/*
 * Confirms and queries bank withholding agreements for an order's sign request, and records the
 * agreement against the customer and house it covers. AuthConfirm finds the stored sign request by
 * order number and picks a handler from its SignType. AuthQueryInfo always hands off to
 * AuthQueryInfoCCB. AuthConfirmABC and AuthConfirmCCB first call UpdateSignBank with an empty
 * agreement number, which only reads (and may copy an existing agreement). They contact the bank
 * only when that read finds nothing. After the bank reports success, a second UpdateSignBank call
 * with the agreement number rewrites the house's bank row in the database the house belongs to.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using System.Text;
using System.Web;
using System.Xml;
using BelleRia;
using BelleRia.Ado;
using BelleRia.Base;
using ikvm.extensions;
using Newtonsoft.Json;
namespace WyglClass.Charge
{
    /// <summary>
    /// 银行对扣类
    /// </summary>
    public partial class ChargeRemittingBank : PaginationQuery
    {
        /// <summary>
        /// 更新签约信息，并返回当前房源的签约主账户
        /// </summary>
        /// <param name="orderNo">协议号</param>
        /// <param name="AgentSignNo">签约主账户(不传表示查询)</param>
        /// <param name="WithholdingUnit">代收付单位</param>
        /// <returns></returns>
        public string UpdateSignBank(string OrderNo, string AgentSignNo, out string WithholdingUnit, string BankNumber = "", string CalcBankNumber = "", string BankID = "")
        {
            // GetSignData returns the stored sign requests for the order number, each row with a
            // HouseID and the original apply request as JSON. With no rows the method returns an
            // empty string and WithholdingUnit stays empty.
            DataTable dtSignData = GetSignData(OrderNo);
            DataTable dtSubHouseID = new DataTable();
            string jsonData = "";
            string subHouseID = "";
            string agentSign = "";
            WithholdingUnit = "";
            if (dtSignData.Rows.Count > 0)
            {
                // Each row is processed in turn and agentSign and WithholdingUnit are overwritten.
                // With several rows, the last row that yields an agreement decides the result.
                for (int i = 0; i < dtSignData.Rows.Count; i++)
                {
                    //获取子房源ID
                    dtSubHouseID = new ChargeDao().GetSubHouseID(dtSignData.Rows[i]["HouseID"].ToString());
                    jsonData = dtSignData.Rows[i]["JsonData"].ToString();
                    long dbId = 0;
                    // Only the first sub-house row is used: its DBID chooses the database and its
                    // SubHouseID is the house key in all SQL below. A house without a sub-house
                    // row is skipped.
                    if (dtSubHouseID.Rows.Count > 0)
                    {
                        dbId = PublicFuction.CNullToInt64(dtSubHouseID.Rows[0]["DBID"]);
                        subHouseID = PublicFuction.CNullToInt64(dtSubHouseID.Rows[0]["SubHouseID"]).ToString();

                        // GetDBAccessAll lists every configured database. The row is skipped when
                        // no entry has the sub-house DBID; otherwise the first match is used at
                        // the Decrypt step.
                        var connList = new DBAccessPageUrl().GetDBAccessAll();
                        var dbConnList = connList.Where(p => p.DBID == dbId).ToArray();
                        if (dbConnList.Any())
                        {
                            //解析JsonData
                            AuthApplyEntity authEntity = JsonConvert.DeserializeObject<AuthApplyEntity>(jsonData);
                            //银行代码
                            string BankCode = authEntity.SignType == "1" ? "4" : "2000000063";
                            // SignType '1' gives BankCode "4" and any other type gives
                            // "2000000063", but type '4' with a non-empty BankID argument uses
                            // that argument. WithholdingUnitID is "6" for type '1' and "7"
                            // otherwise. Example: SignType '4' with BankID "12" stores BankID '12'
                            // and WithholdingUnitID '7'.
                            if (!string.IsNullOrEmpty(BankID) && authEntity.SignType == "4") BankCode = BankID;
                            int IsBindMobile = 1;
                            //代收付单位
                            string WithholdingUnitID = authEntity.SignType == "1" ? "6" : "7";

                            //通过BankCode转换成银行号
                            string sqlbb = "select BankCode from system_paramvalue with(nolock) where ParamTypeID='30250025' and paramvalue= '" + EscapeSqlText(BankCode) + "'";
                            // This lookup runs through the shared DataSource, not the house's
                            // connection. When no row matches, BankCode1 stays empty and an empty
                            // BankCode column is stored.
                            DataTable dtbb = new DataTable();
                            DataSource.Query(sqlbb, null, dtbb);
                            string BankCode1 = "";
                            if (dtbb.Rows.Count > 0)
                            {
                                BankCode1 = PublicFuction.CNullToStr(dtbb.Rows[0]["BankCode"]);
                            }

                            // The script first resolves @CustomerID from the house's sale record
                            // with TenementStatus 1, so both branches below key the bank row on
                            // that customer and this house.
                            string sql = "DECLARE @CustomerID BIGINT;DECLARE @Agrmno VARCHAR(100);SELECT @CustomerID=CustomerID FROM dbo.Wygl_Tenement_Sales with(nolock) WHERE HouseID =" + subHouseID + " AND TenementStatus = 1;";
                            // Write mode: a non-empty AgentSignNo deletes any existing row for
                            // this customer and house, then inserts one from the apply JSON with
                            // IsSigned 1, Agrmno = AgentSignNo and SignedDate taken from
                            // InvaidDate.
                            if (!string.IsNullOrEmpty(AgentSignNo))
                            {
                                sql +=
        "DELETE FROM dbo.Wygl_Tenement_CustomerBankInfo WHERE CustomerID = @CustomerID AND HOUSEID = " + subHouseID + ";" +
   "INSERT INTO dbo.Wygl_Tenement_CustomerBankInfo(CustomerID,HouseID,BankID,BankCardName,BankCode,BankCardNumber,BankCardType,WithholdingUnitID,CollectionNumber,CollectionMobliePhone,DBID,UserID,LastUpdateTime,SignType,IsSigned,Agrmno,SignedDate,BankNumber,CalcBankNumber)" +
   "VALUES (@CustomerID," + subHouseID + ",'" + EscapeSqlText(BankCode) + "','" + EscapeSqlText(authEntity.AccName) + "','" + EscapeSqlText(BankCode1) + "','" + EscapeSqlText(authEntity.CardNo) + "'," + IsBindMobile + ",'" + WithholdingUnitID + "','" + EscapeSqlText(authEntity.CertificateNo) + "','" + EscapeSqlText(authEntity.MobileNo) + "'," + dbId + ",1,GETDATE(),'" + EscapeSqlText(authEntity.SignType) + "',1,'" + EscapeSqlText(AgentSignNo) + "','" + EscapeSqlText(authEntity.InvaidDate) + "','" + EscapeSqlText(BankNumber) + "','" + EscapeSqlText(CalcBankNumber) + "')";
                            }
                            else
                            {
                                // In query mode, an agreement already signed with the same account
                                // name, card number and phone is copied to this house under the
                                // current BankCode and dbId. This lets one agreement cover several
                                // houses without a new bank confirmation. If no such row exists,
                                // or this customer's house already has it, nothing is inserted.
                                sql +=
      " IF NOT EXISTS (SELECT 1 FROM Wygl_Tenement_CustomerBankInfo WHERE CustomerID = @CustomerID AND HouseID = " + subHouseID + " AND BankCardName = '" + EscapeSqlText(authEntity.AccName) + "' AND BankCardNumber = '" + EscapeSqlText(authEntity.CardNo) + "' AND CollectionMobliePhone = '" + EscapeSqlText(authEntity.MobileNo) + "'  AND LEN(Agrmno) > 0) AND EXISTS (SELECT 1 FROM Wygl_Tenement_CustomerBankInfo with(nolock) WHERE BankCardName = '" + EscapeSqlText(authEntity.AccName) + "' AND BankCardNumber = '" + EscapeSqlText(authEntity.CardNo) + "' AND CollectionMobliePhone = '" + EscapeSqlText(authEntity.MobileNo) + "'  AND LEN(Agrmno) > 0) BEGIN " +
       " SELECT @Agrmno = Agrmno FROM Wygl_Tenement_CustomerBankInfo with(nolock) WHERE BankCardName = '" + EscapeSqlText(authEntity.AccName) + "' AND BankCardNumber = '" + EscapeSqlText(authEntity.CardNo) + "' AND CollectionMobliePhone = '" + EscapeSqlText(authEntity.MobileNo) + "'  AND LEN(Agrmno) > 0;" +
" INSERT INTO dbo.Wygl_Tenement_CustomerBankInfo(CustomerID,HouseID,BankID,BankCardName,BankCode,BankCardNumber,BankCardType,WithholdingUnitID,CollectionNumber,CollectionMobliePhone,DBID,UserID,LastUpdateTime,SignType,IsSigned,Agrmno,SignedDate,BankNumber,CalcBankNumber)" +
" SELECT TOP 1 @CustomerID," + subHouseID + ",'" + EscapeSqlText(BankCode) + "',BankCardName,BankCode,BankCardNumber,BankCardType,WithholdingUnitID,CollectionNumber,CollectionMobliePhone," + dbId + ",1,GETDATE(),SignType,1,Agrmno,SignedDate,BankNumber,CalcBankNumber FROM Wygl_Tenement_CustomerBankInfo with(nolock) WHERE BankCardName = '" + EscapeSqlText(authEntity.AccName) + "' AND BankCardNumber = '" + EscapeSqlText(authEntity.CardNo) + "' AND CollectionMobliePhone = '" + EscapeSqlText(authEntity.MobileNo) + "'  AND LEN(Agrmno) > 0 END; ";
                            }

                            // The stored connection string is decrypted to reach the house's own
                            // database. The whole script, including its DECLARE and either branch,
                            // runs as one Execute batch so @CustomerID stays in scope.
                            string connionStr = PublicFuction.Decrypt(dbConnList[0].ConnStr);
                            SqlConnection conn = new SqlConnection(connionStr);
                            DataSource.Execute(conn, sql);

                            // Only query mode reads back. In write mode agentSign and
                            // WithholdingUnit are never set, so a caller passing AgentSignNo gets
                            // an empty string and empty WithholdingUnit.
                            if (string.IsNullOrEmpty(AgentSignNo))
                            {
                                // The read-back joins WithholdingUnitID to its display name in
                                // System_ParamValue. The first row's Agrmno becomes the result; it
                                // may be a row the query-mode insert just copied.
                                string agrmnoSql = "DECLARE @CustomerID BIGINT;SELECT @CustomerID=CustomerID FROM dbo.Wygl_Tenement_Sales with(nolock) WHERE HouseID =" + subHouseID + " AND TenementStatus = 1;";
                                agrmnoSql += "SELECT a.Agrmno,f.ParamValueName FROM Wygl_Tenement_CustomerBankInfo a with(nolock) left join  System_ParamValue f WITH(NOLOCK) on a.WithholdingUnitID=f.ParamValue and f.ParamTypeID=30250021 WHERE a.CustomerID = @CustomerID AND a.HouseID = " + subHouseID;

                                DataTable agrmnoDt = new DataTable();
                                DataSource.Query(conn, agrmnoSql, null, agrmnoDt);
                                // No row means this house has no agreement yet; agentSign then
                                // keeps its value from an earlier row, or stays empty.
                                if (agrmnoDt.Rows.Count > 0)
                                {
                                    agentSign = PublicFuction.CNullToStr(agrmnoDt.Rows[0]["Agrmno"]);
                                    WithholdingUnit = PublicFuction.CNullToStr(agrmnoDt.Rows[0]["ParamValueName"]);
                                }
                            }
                        }
                    }
                }

            }
            return agentSign;
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string EscapeSqlText(object value)
        {
            // Convert.ToString turns null into an empty string, and each single quote is doubled
            // so the value cannot close its SQL literal early. Example: a'b becomes a''b.
            return Convert.ToString(value).Replace("'", "''");
        }

        /// <summary>
        /// 签约确认接口
        /// </summary>
        /// <param name="entityString"></param>
        /// <returns></returns>
        public AuthConfirmEntityRet AuthConfirm(string entityString)
        {
            AuthConfirmEntityRet returnData = new AuthConfirmEntityRet();
            // Only OrderNo is read here. The raw entityString is passed on, so each handler
            // deserializes the fields it needs.
            AuthConfirmEntity entity = JsonConvert.DeserializeObject<AuthConfirmEntity>(entityString);

            DataTable dtSignData = new DataTable();
            dtSignData = GetSignData(entity.OrderNo);
            if (dtSignData.Rows.Count > 0)
            {
                string jsonData = dtSignData.Rows[0]["JsonData"].ToString();

                //解析JsonData
                AuthApplyEntity authEntity = JsonConvert.DeserializeObject<AuthApplyEntity>(jsonData);
                // Dispatch uses the first stored sign row's SignType: '1' goes to AuthConfirmABC,
                // '3' to AuthConfirmICBC and '2' to AuthConfirmCCB. Any other type returns a fresh
                // AuthConfirmEntityRet with no ReturnCode set by this method.
                if (authEntity.SignType == "1")
                {
                    returnData = AuthConfirmABC(entityString);
                }
                else if (authEntity.SignType == "3")
                {
                    returnData = AuthConfirmICBC(entityString);
                }
                else if (authEntity.SignType == "2")
                {
                    returnData = AuthConfirmCCB(entityString);
                }
            }
            else
            {
                // '9999' is the failure code used throughout these methods; '0000' marks success.
                returnData.ReturnCode = "9999";
                returnData.ErrorMessage = "未找到签约数据";
            }
            return returnData;
        }

        /// <summary>
        /// 签约信息查询接口
        /// </summary>
        /// <param name="entityString"></param>
        /// <returns></returns>
        public AuthQueryInfoRet AuthQueryInfo(string entityString)
        {
            AuthQueryInfoRet returnData = new AuthQueryInfoRet();
            AuthQueryInfoEntity entity = JsonConvert.DeserializeObject<AuthQueryInfoEntity>(entityString);

            DataTable dtSignData = new DataTable();
            dtSignData = GetSignData(entity.OrderNo);
            if (dtSignData.Rows.Count > 0)
            {

                // The query path ignores SignType: any order with a stored sign row goes to
                // AuthQueryInfoCCB. The final return is reached only on the not-found branch.
                returnData = AuthQueryInfoCCB(entityString);
                return returnData;

            }
            else
            {
                returnData.ReturnCode = "9999";
                returnData.ErrorMessage = "未找到签约数据";
            }
            return returnData;
        }

        /// <summary>
        /// 农行签约确认
        /// </summary>
        /// <param name="entityString"></param>
        /// <returns></returns>
        public AuthConfirmEntityRet AuthConfirmABC(string entityString)
        {
            // returnData is created outside the try so the catch can fill and return it.
            AuthConfirmEntityRet returnData = new AuthConfirmEntityRet();

            try
            {
                AuthConfirmEntity entity = JsonConvert.DeserializeObject<AuthConfirmEntity>(entityString);

                // The request carries OrderNo and VerifyCode in dicRequest. It is built before the
                // short-circuit below but is posted only when no agreement exists yet.
                com.abc.trustpay.client.ebus.QuickAgentSignConfirm reqDTO = new com.abc.trustpay.client.ebus.QuickAgentSignConfirm();
                reqDTO.dicRequest["OrderNo"] = entity.OrderNo;
                reqDTO.dicRequest["VerifyCode"] = entity.VerifyCode;
                string WithholdingUnit = "";
                // Query mode runs first. If the house already has an agreement, including one
                // UpdateSignBank copied from another house with the same name, card and phone,
                // success is returned at once and the verification code is never sent.
                string agentSign = UpdateSignBank(entity.OrderNo, "", out WithholdingUnit);
                if (!string.IsNullOrEmpty(agentSign))
                {
                    returnData.ReturnCode = "0000";
                    returnData.ErrorMessage = "";
                    returnData.OrderNo = entity.OrderNo;
                    returnData.TrxType = "";
                    returnData.AgentSignNo = agentSign;
                    returnData.WithholdingUnit = WithholdingUnit;
                    return returnData;
                }
                // GetKeyValue reads the response that this postJSONRequest answered.
                com.abc.trustpay.client.JSON json = reqDTO.postJSONRequest();
                string returnCode = json.GetKeyValue("ReturnCode");
                string ErrorMessage = json.GetKeyValue("ErrorMessage");


                // Only '0000' stores anything: UpdateSignBank is called in write mode with the
                // AgentSignNo from the response. Any other code is passed back with the response's
                // message and the database is left unchanged.
                if (returnCode.Equals("0000"))
                {
                    returnData.ReturnCode = returnCode;
                    returnData.ErrorMessage = ErrorMessage;
                    returnData.OrderNo = json.GetKeyValue("OrderNo");
                    returnData.TrxType = json.GetKeyValue("TrxType");
                    returnData.AgentSignNo = json.GetKeyValue("AgentSignNo");

                    UpdateSignBank(entity.OrderNo, returnData.AgentSignNo, out WithholdingUnit);
                }
                else
                {
                    returnData.ReturnCode = returnCode;
                    returnData.ErrorMessage = ErrorMessage;
                }
                return returnData;
            }
            catch (Exception ex)
            {
                // An exception raised inside the try, such as a JSON, network or database error,
                // becomes a '9999' result carrying its message instead of propagating.
                returnData.ReturnCode = "9999";
                returnData.ErrorMessage = ex.Message;
                return returnData;
            }
        }
        /// <summary>
        /// 建行签约信息查询
        /// </summary>
        /// <param name="entityString"></param>
        /// <returns></returns>
        public AuthQueryInfoRet AuthQueryInfoCCB(string entityString)
        {
            AuthQueryInfoRet returnData = new AuthQueryInfoRet();
            try
            {

                AuthQueryInfoEntity entity = JsonConvert.DeserializeObject<AuthQueryInfoEntity>(entityString);
                string WithholdingUnit = "";
                string strxml = "";

                // These three timestamp strings fill SYS_REQ_TIME, TXN_DT and TXN_TM in the
                // message header.
                string tx_time = DateTime.Now.ToString("yyyyMMddHHmmss");
                string date = DateTime.Now.ToString("yyyyMMdd");
                string time = DateTime.Now.ToString("HHmmss");

                // All connection settings come from parameter type 30350068 by key. They include
                // the header IP and channel customer number, the h3dir key used by EncryptData and
                // DecryptData, the signing PrivateKey, the endpoint url and the public key pbC
                // that CheckSign uses.
                SystemParamValue SPV = new SystemParamValue();
                string Txn_Itt_IP_Adr = SPV.getParamValue("30350068", "1");
                string CHNL_CUST_NO = SPV.getParamValue("30350068", "2");
                string h3dir = SPV.getParamValue("30350068", "3");
                string PrivateKey = SPV.getParamValue("30350068", "4");
                string url = SPV.getParamValue("30350068", "5");
                string pbC = SPV.getParamValue("30350068", "6");
                string Txn_Itt_Inst_No = SPV.getParamValue("30350068", "8");
                string TXN_STFF_ID = SPV.getParamValue("30350068", "9");


                // The header template is the same as in AuthConfirmCCB, including SYS_TX_CODE;
                // only the request body differs.
                strxml += "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Transaction><Transaction_Header>";
                strxml += "<SYS_TX_CODE><![CDATA[P1CLPT964]]></SYS_TX_CODE>";
                strxml += "<SYS_MSG_LEN><![CDATA[0000000000]]></SYS_MSG_LEN>";
                strxml += "<SYS_REQ_TIME><![CDATA[" + tx_time + "]]></SYS_REQ_TIME>";
                strxml += "<SYS_TX_VRSN><![CDATA[01]]></SYS_TX_VRSN>";
                strxml += "<TXN_DT><![CDATA[" + date + "]]></TXN_DT>";
                strxml += "<TXN_TM><![CDATA[" + time + "]]></TXN_TM>";

                strxml += "<TXN_STFF_ID><![CDATA[" + TXN_STFF_ID + "]]></TXN_STFF_ID>";
                strxml += "<MULTI_TENANCY_ID><![CDATA[CN000]]></MULTI_TENANCY_ID>";
                strxml += "<LNG_ID><![CDATA[zh-cn]]></LNG_ID>";
                strxml += "<REC_IN_PAGE><![CDATA[]]></REC_IN_PAGE><PAGE_JUMP><![CDATA[]]></PAGE_JUMP><STS_TRACE_ID><![CDATA[]]></STS_TRACE_ID>";
                strxml += "<CHNL_CUST_NO><![CDATA[" + CHNL_CUST_NO + "]]></CHNL_CUST_NO>";
                strxml += "<IttParty_Jrnl_No><![CDATA[]]></IttParty_Jrnl_No>";
                strxml += "<Txn_Itt_IP_Adr><![CDATA[" + Txn_Itt_IP_Adr + "]]></Txn_Itt_IP_Adr>";
                strxml += "</Transaction_Header>";
                strxml += "<Transaction_Body><request>";

                // The query body carries the caller's TrdPCt_AccNo and Entrst_Prj_Nm, with OrderNo
                // as TrdPCt_ID_Fst_ID; CNullToStr is applied to each value.
                strxml += "<TrdPCt_AccNo><![CDATA[" + PublicFuction.CNullToStr(entity.TrdPCt_AccNo) + "]]></TrdPCt_AccNo>";
                strxml += "<Entrst_Prj_Nm><![CDATA[" + PublicFuction.CNullToStr(entity.Entrst_Prj_Nm) + "]]></Entrst_Prj_Nm>";
                strxml += "<TrdPCt_ID_Fst_ID><![CDATA[" + PublicFuction.CNullToStr(entity.OrderNo) + "]]></TrdPCt_ID_Fst_ID>";
                strxml += "</request> </Transaction_Body></Transaction>";

                addLog(conn, "建行签约信息查询原始报文:" + strxml, 1);



                //报文加密
                string enStrXml = EncryptData(strxml, h3dir);
                // The signature is computed over the plain XML, not the encrypted text. The reply
                // is checked the same way, against its decrypted XML.
                addLog(conn, "建行签约信息查询加密后报文:" + enStrXml, 1);
                //签名
                string signXml = Md5WithRsa(strxml, PrivateKey);
                addLog(conn, "建行签约信息查询签名:" + signXml, 1);

                addLog(conn, "建行签约信息查询请求URL:" + url, 1);

                string message = string.Empty;
                var request = (HttpWebRequest)HttpWebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                // The form body has three URL-encoded fields: signature, encrypted xml and
                // chanl_cust_no. Encoding keeps characters such as '&' or '=' inside a value from
                // splitting the fields.
                string param = string.Format("signature={0}&xml={1}&chanl_cust_no={2}", HttpUtility.UrlEncode(signXml), HttpUtility.UrlEncode(enStrXml), HttpUtility.UrlEncode(CHNL_CUST_NO));

                addLog(conn, "建行签约信息查询请求:" + param, 1);

                // ContentLength must be the UTF-8 byte count and must be set before the request
                // stream is opened.
                byte[] bs = Encoding.UTF8.GetBytes(param);
                request.ContentLength = bs.Length;
                using (var reqStream = request.GetRequestStream())
                {
                    reqStream.Write(bs, 0, bs.Length);
                }
                // GetResponse throws WebException on error statuses, and the catch turns that into
                // '9999'. A non-OK status that still arrives as a response only fills the local
                // message, and returnData comes back with no ReturnCode set here.
                var response = (HttpWebResponse)request.GetResponse();

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    message = string.Format("POST failed. Received HTTP {0}", response.StatusCode);
                    response.Close();
                }
                else
                {
                    // The whole body is read in 4096-byte chunks into a MemoryStream so its full
                    // length is known before it is split.
                    byte[] byteArray = new byte[4096];
                    Stream returnStream = response.GetResponseStream();
                    MemoryStream reciveStream = new MemoryStream();
                    int count = 0;
                    //把 返回的数据 写入到新的 字节数组
                    while ((count = returnStream.Read(byteArray, 0, 4096)) > 0)
                    {
                        reciveStream.Write(byteArray, 0, count);
                    }
                    byte[] receivedBytes = reciveStream.ToArray();
                    //获取签名长度
                    byte[] byteArrayNew = new byte[10];
                    // The reply is framed as a 10-byte length text, then that many signature
                    // bytes, then the encrypted XML. Example: a 1000-byte reply starting
                    // '0000000128' gives signature bytes at offsets 10 to 137 and an 862-byte
                    // encrypted body from offset 138.
                    Array.Copy(receivedBytes, 0, byteArrayNew, 0, 10);
                    string str1 = Encoding.UTF8.GetString(byteArrayNew);
                    int totalLength = PublicFuction.CNullToInt(str1);
                    //获取签名
                    byte[] signMsg = new byte[totalLength];
                    // A reply shorter than 10 bytes, or shorter than its declared signature, makes
                    // this copy or the encryptMsg allocation throw, and the catch returns '9999'.
                    Array.Copy(receivedBytes, 10, signMsg, 0, totalLength);
                    addLog(conn, "建行签约信息查询返回签名:" + Convert.ToBase64String(signMsg), 1);
                    returnStream.Close();
                    response.Close();
                    //获取加密xml
                    byte[] encryptMsg = new byte[reciveStream.Length - 10 - totalLength];
                    Array.Copy(receivedBytes, 10 + totalLength, encryptMsg, 0, reciveStream.Length - 10 - totalLength);
                    // DecryptData uses the same h3dir key as EncryptData. The plain text it
                    // returns is what CheckSign verifies against the received signature bytes with
                    // pbC.
                    string returnConfrimStrXml = DecryptData(encryptMsg, h3dir);

                    addLog(conn, "建行签约信息查询返回解密后报文:" + returnConfrimStrXml, 1);

                    // A signature mismatch stops processing before the XML is parsed, so an
                    // unverified reply never sets a success code or writes to the database.
                    if (!CheckSign(returnConfrimStrXml, pbC, signMsg))
                    {
                        addLog(conn, "建行签约信息查询验签失败", 1);
                        returnData.ReturnCode = "9999";
                        returnData.ErrorMessage = "建行签约信息查询验签失败";
                        return returnData;
                    }
                    XmlDocument xmldoc = new XmlDocument();
                    xmldoc.LoadXml(returnConfrimStrXml.Trim());
                    // GetElementsByTagName matches at any depth and the list indexer gives null
                    // when there is no status element. The InnerText access then throws, which
                    // ends in '9999'.
                    XmlNode nodeStatus = xmldoc.GetElementsByTagName("status")[0];
                    string SRP_AR_StCd = "";
                    // contains comes from ikvm.extensions and tests for a substring, so any status
                    // text that includes COMPLETE counts as success.
                    if (!nodeStatus.InnerText.contains("COMPLETE"))
                    {
                        returnData.ReturnCode = "9999";
                        returnData.ErrorMessage = "建行签约信息查询失败";
                        return returnData;
                    }

                    // Once the status is COMPLETE, the reply must hold SRP_AR_StCd; without it the
                    // indexer gives null, the access throws and the catch returns '9999'.
                    SRP_AR_StCd = xmldoc.GetElementsByTagName("SRP_AR_StCd")[0].InnerText;

                    returnData.ReturnCode = "0000";
                    returnData.ErrorMessage = "";
                    returnData.OrderNo = entity.OrderNo;
                    returnData.TrxType = "";
                    // The order number itself serves as the agreement number that UpdateSignBank
                    // stores in Agrmno.
                    returnData.AgentSignNo = entity.OrderNo;

                  

                    returnData.SRP_AR_StCd = SRP_AR_StCd;

                    // Only state "03" writes the agreement to the database. Any other state is
                    // returned to the caller without changing stored data.
                    if (returnData.SRP_AR_StCd== "03")
                    {
                        UpdateSignBank(entity.OrderNo, returnData.AgentSignNo, out WithholdingUnit);
                        if(!string.IsNullOrEmpty(WithholdingUnit))
                        {
                            string WithholdingUnitName = new SystemParamValue().GetParamValueByValueString("30250021", WithholdingUnit);
                            returnData.WithholdingUnitName = WithholdingUnitName;
                        }
                    }
                }
                return returnData;
            }
            catch (Exception ex)
            {
                // As in AuthConfirmABC, a failure inside the try becomes '9999' with the exception
                // message.
                returnData.ReturnCode = "9999";
                returnData.ErrorMessage = ex.Message;
                return returnData;
            }
        }

        /// <summary>
        /// 建行签约确认
        /// </summary>
        /// <param name="entityString"></param>
        /// <returns></returns>
        public AuthConfirmEntityRet AuthConfirmCCB(string entityString)
        {
            AuthConfirmEntityRet returnData = new AuthConfirmEntityRet();

            try
            {
                AuthConfirmEntity entity = JsonConvert.DeserializeObject<AuthConfirmEntity>(entityString);
                string WithholdingUnit = "";

                // Query mode first, as in AuthConfirmABC: an agreement already on the house, or
                // one copied from a matching card, returns success before any request is built or
                // sent.
                string agentSign = UpdateSignBank(entity.OrderNo, "", out WithholdingUnit);
                if (!string.IsNullOrEmpty(agentSign))
                {
                    returnData.ReturnCode = "0000";
                    returnData.ErrorMessage = "";
                    returnData.OrderNo = entity.OrderNo;
                    returnData.TrxType = "";
                    returnData.AgentSignNo = agentSign;
                    returnData.WithholdingUnit = WithholdingUnit;
                    return returnData;
                }

                string strxml = "";
               
                string tx_time = DateTime.Now.ToString("yyyyMMddHHmmss");
                string date = DateTime.Now.ToString("yyyyMMdd");
                string time = DateTime.Now.ToString("HHmmss");
              
                // The same parameter keys as in AuthQueryInfoCCB configure encryption, signing,
                // the endpoint and header fields. Key 8 is also used here, as Entrst_Prj_ID.
                SystemParamValue SPV = new SystemParamValue();
                string Txn_Itt_IP_Adr = SPV.getParamValue("30350068", "1");
                string CHNL_CUST_NO = SPV.getParamValue("30350068", "2");
                string h3dir = SPV.getParamValue("30350068", "3");
                string PrivateKey = SPV.getParamValue("30350068", "4");
                string url = SPV.getParamValue("30350068", "5");
                string pbC = SPV.getParamValue("30350068", "6");
                string Txn_Itt_Inst_No = SPV.getParamValue("30350068", "8");
                string TXN_STFF_ID = SPV.getParamValue("30350068", "9");
                
                // The stored sign row is read again for the applicant's mobile number. If no row
                // exists, Rows[0] throws and the catch returns '9999'.
                DataTable dtSignData = new DataTable();
                dtSignData = GetSignData(entity.OrderNo);
                string jsonData = dtSignData.Rows[0]["JsonData"].ToString();
                AuthApplyEntity authEntity = JsonConvert.DeserializeObject<AuthApplyEntity>(jsonData);
               
                strxml += "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Transaction><Transaction_Header>";
                strxml += "<SYS_TX_CODE><![CDATA[P1CLPT964]]></SYS_TX_CODE>";
                strxml += "<SYS_MSG_LEN><![CDATA[0000000000]]></SYS_MSG_LEN>";
                strxml += "<SYS_REQ_TIME><![CDATA[" + tx_time + "]]></SYS_REQ_TIME>";
                strxml += "<SYS_TX_VRSN><![CDATA[01]]></SYS_TX_VRSN>";
                strxml += "<TXN_DT><![CDATA[" + date + "]]></TXN_DT>";
                strxml += "<TXN_TM><![CDATA[" + time + "]]></TXN_TM>";

                strxml += "<TXN_STFF_ID><![CDATA[" + TXN_STFF_ID + "]]></TXN_STFF_ID>";
                strxml += "<MULTI_TENANCY_ID><![CDATA[CN000]]></MULTI_TENANCY_ID>";
                strxml += "<LNG_ID><![CDATA[zh-cn]]></LNG_ID>";
                strxml += "<REC_IN_PAGE><![CDATA[]]></REC_IN_PAGE><PAGE_JUMP><![CDATA[]]></PAGE_JUMP><STS_TRACE_ID><![CDATA[]]></STS_TRACE_ID>";
                strxml += "<CHNL_CUST_NO><![CDATA[" + CHNL_CUST_NO + "]]></CHNL_CUST_NO>";
                strxml += "<IttParty_Jrnl_No><![CDATA[]]></IttParty_Jrnl_No>";
                strxml += "<Txn_Itt_IP_Adr><![CDATA[" + Txn_Itt_IP_Adr + "]]></Txn_Itt_IP_Adr>";
                strxml += "</Transaction_Header>";
                strxml += "<Transaction_Body><request>";

                // The confirm body sends the key 8 value, the mobile number from the original
                // apply request and the customer's verification code as Cst_Rspn_CntDsc.
                strxml += "<Entrst_Prj_ID><![CDATA[" + Txn_Itt_Inst_No + "]]></Entrst_Prj_ID>";
                strxml += "<Aply_Psn_MblPh_No><![CDATA[" + authEntity.MobileNo + "]]></Aply_Psn_MblPh_No>";
                strxml += "<Cst_Rspn_CntDsc><![CDATA[" + entity.VerifyCode + "]]></Cst_Rspn_CntDsc>";
                strxml += "</request> </Transaction_Body></Transaction>";

                addLog(conn, "建行签约确认原始报文:" + strxml, 1);



                //报文加密
                string enStrXml = EncryptData(strxml, h3dir);
                // Encryption and the signature over the plain XML follow the same steps as the
                // query, with the same h3dir and PrivateKey.
                addLog(conn, "建行签约确认加密后报文:" + enStrXml, 1);
                //签名
                string signXml = Md5WithRsa(strxml, PrivateKey);
                addLog(conn, "建行签约确认签名:" + signXml, 1);

                addLog(conn, "建行签约确认请求URL:" + url, 1);

                string message = string.Empty;

                var request = (HttpWebRequest)HttpWebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                string param = string.Format("signature={0}&xml={1}&chanl_cust_no={2}", HttpUtility.UrlEncode(signXml), HttpUtility.UrlEncode(enStrXml), HttpUtility.UrlEncode(CHNL_CUST_NO));

                addLog(conn, "建行签约确认请求:" + param, 1);

                byte[] bs = Encoding.UTF8.GetBytes(param);
                request.ContentLength = bs.Length;
                using (var reqStream = request.GetRequestStream())
                {
                    reqStream.Write(bs, 0, bs.Length);
                }
                var response = (HttpWebResponse)request.GetResponse();

                // Error statuses behave as in AuthQueryInfoCCB: a thrown WebException gives
                // '9999', while a returned non-OK status leaves returnData without a code from
                // this method.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    message = string.Format("POST failed. Received HTTP {0}", response.StatusCode);
                    response.Close();
                }
                else
                {
                    byte[] byteArray = new byte[4096];
                    Stream returnStream = response.GetResponseStream();
                    MemoryStream reciveStream = new MemoryStream();
                    int count = 0;
                    //把 返回的数据 写入到新的 字节数组
                    while ((count = returnStream.Read(byteArray, 0, 4096)) > 0)
                    {
                        reciveStream.Write(byteArray, 0, count);
                    }
                    byte[] receivedBytes = reciveStream.ToArray();
                    //获取签名长度
                    byte[] byteArrayNew = new byte[10];
                    // The reply uses the same framing as in AuthQueryInfoCCB: a 10-byte length,
                    // the signature, then the encrypted XML. Short replies throw into the catch in
                    // the same way.
                    Array.Copy(receivedBytes, 0, byteArrayNew, 0, 10);
                    string str1 = Encoding.UTF8.GetString(byteArrayNew);
                    int totalLength = PublicFuction.CNullToInt(str1);
                    //获取签名
                    byte[] signMsg = new byte[totalLength];
                    Array.Copy(receivedBytes, 10, signMsg, 0, totalLength);
                    addLog(conn, "建行签约确认返回签名:" + Convert.ToBase64String(signMsg), 1);
                    returnStream.Close();
                    response.Close();
                    //获取加密xml
                    byte[] encryptMsg = new byte[reciveStream.Length - 10 - totalLength];
                    Array.Copy(receivedBytes, 10 + totalLength, encryptMsg, 0, reciveStream.Length - 10 - totalLength);
                    string returnConfrimStrXml = DecryptData(encryptMsg, h3dir);

                    addLog(conn, "建行签约确认返回解密后报文:" + returnConfrimStrXml, 1);

                    // A failed signature check returns '9999' before any parsing or database
                    // write.
                    if (!CheckSign(returnConfrimStrXml, pbC, signMsg))
                    {
                        addLog(conn, "建行签约确认验签失败", 1);
                        returnData.ReturnCode = "9999";
                        returnData.ErrorMessage = "建行签约确认验签失败";
                        return returnData;
                    }
                    XmlDocument xmldoc = new XmlDocument();
                    xmldoc.LoadXml(returnConfrimStrXml.Trim());
                    XmlNode nodeStatus = xmldoc.GetElementsByTagName("status")[0];
                    // Unlike the query, success needs only a status containing COMPLETE; no
                    // further state code is checked before the agreement is stored.
                    if (!nodeStatus.InnerText.contains("COMPLETE"))
                    {

                        returnData.ReturnCode = "9999";
                        returnData.ErrorMessage = "建行签约确认失败";
                        return returnData;
                    }

                    returnData.ReturnCode = "0000";
                    returnData.ErrorMessage = "";
                    returnData.OrderNo = entity.OrderNo;
                    returnData.TrxType = "";
                    // The order number is stored as the agreement number. UpdateSignBank in write
                    // mode then deletes and re-inserts the house's bank row with Agrmno set to
                    // OrderNo.
                    returnData.AgentSignNo = entity.OrderNo;
                    UpdateSignBank(entity.OrderNo, returnData.AgentSignNo, out WithholdingUnit);
                }
                return returnData;
            }
            catch (Exception ex)
            {
                // A failure inside the try, including JSON, HTTP, decryption or SQL errors,
                // returns '9999' with the exception message.
                returnData.ReturnCode = "9999";
                returnData.ErrorMessage = ex.Message;
                return returnData;
            }
        }
    }
}
