/*
 * Builds bank collection messages for remittance detail rows and sends them by one of several
 * routes, recording progress in database log tables. AgentPayment4 assembles a fixed-width
 * 24-field message from a DataRow plus database lookups, and queues it in GyCPLog instead of
 * sending it. AgentPaymentInterface wraps a message in a JSON request, AES-encrypts it and posts
 * it to a configured URL. LoginSocket, AgentPaymentMul and AgentPaymentSocket pack a message with
 * CFBSMsgUtil and send it over TCP. AgentPaymentSocket reuses the shared ClientSocket field,
 * connecting only when it is down. AgentPayment2 posts an encrypted, signed XML request, verifies
 * the length-prefixed reply and records the outcome, rolling the remittance back on failure.
 */
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Net.Sockets;
using System.Security.Cryptography.Pkcs;
using ikvm.extensions;
using BelleRia.Base;
using BelleRia;
using Newtonsoft.Json;
using cfbs.api;
using BelleRia.Ado;
using System.Web;
using System.Data.SqlClient;

namespace WyglClass.Charge
{
    public partial class ChargeRemittingBank : PaginationQuery
    {
        /// <summary>
        /// 广银托收批量功能测试
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="url"></param>
        /// <param name="port"></param>
        public void AgentPaymentMul(string msg, string url, string port)
        {
            // Replaces characters 10 to 25 of msg with a fresh 16-digit timestamp, so each test
            // send carries a new serial. msg needs at least 26 characters, or Substring throws.
            string tempMsg = "";
            // The epoch is converted to local time, so the count below is milliseconds since local
            // midnight of 1970-01-01 rather than since UTC midnight.
            System.DateTime time = System.TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1));
            string strT = Math.Floor((DateTime.Now - time).TotalMilliseconds).ToString();
            // For example, strT "1700000000000" (13 digits) becomes "0001700000000000". The head
            // msg[0..9] and the tail from index 26 are kept unchanged.
            tempMsg = msg.Substring(0, 10) + strT.PadLeft(16, '0') + msg.Substring(26, msg.Length - 26);
            addLog(conn, "广银托收【" + strT.PadLeft(16, '0') + "】批量测试原始报文:" + tempMsg, 1);
            // This method sets neither CFBSMsgUtil.KEY nor DEBUG, so packing uses whatever static
            // values the last caller left there.
            byte[] reqCfbsBuf = CFBSMsgUtil.packCfbsReqMsg(tempMsg);
            string msgReturn = SocketGkb(reqCfbsBuf, url, port, 3);//第一次进来需要发送签到报文
            addLog(conn, "广银托收【" + strT.PadLeft(16, '0') + "】批量测试返回数据:" + msgReturn, 1);


        }
        /// <summary>
        /// 广银BP1202托收接口（新版）
        /// </summary>
        public void AgentPayment4(long ID, DataRow dr, string batno, string connString, string url, string port, string key, long UserID, string dbId, int nIndex = 0)
        {
            // The connection is created before the try so that the catch block can still use it to
            // log and to mark the detail as failed.
            SqlConnection tempConn = new SqlConnection(PublicFuction.Decrypt(connString));
            try
            {
                SystemParamValue sys = new SystemParamValue();
                var houseid = PublicFuction.CNullToStr(dr["HouseID"]);
                var contractid = PublicFuction.CNullToStr(dr["ContractNo"]);
                var custBankno = PublicFuction.CNullToStr(dr["CustBankno"]);//客户联行号
                var custAccNo = PublicFuction.CNullToStr(dr["CustaccNo"]);//入账账号
                var custAccName = PublicFuction.CNullToStr(dr["CustaccName"]);//入账户名
                // The amount is sent in cents as an integer string. For example, 12.34 becomes
                // 1234, and field 17 later pads it to "000000000001234".
                var payMoney = PublicFuction.CNullToInt(PublicFuction.CNullToDec(dr["PayMoney"]) * 100).ToString();//金额
                var paymoneyorigin = PublicFuction.CNullToDec(dr["PayMoney"]);//金额
                var chargitemName = PublicFuction.CNullToStr(dr["ChargeItemName"]);//费项
                var remittingID = PublicFuction.CNullToInt64(dr["RemittingID"]);
                var Date2 = DateTime.Now.ToString("yyyyMMddHHmmss");
                var housename = PublicFuction.CNullToStr(dr["HouseName"]);
                string custOrgDesc = PublicFuction.CNullToStr(dr["CustomerID"]);
                // Rows[0] is read without a count check. If no bank info row exists, the exception
                // reaches the catch and the detail is marked failed.
                DataTable dtCalcbankInfo = GetCalcBankInfo(tempConn, houseid, custOrgDesc);
                string custCode = dtCalcbankInfo.Rows[0]["CustomerCode"].ToString();

                //需登录委托方接口一直失败，临时处理
                if (nIndex == 1)
                {
                    // When nIndex is 1, a login to the counterparty interface runs before the
                    // message is built.
                    LoginGzBank2(connString, houseid, dbId, PublicFuction.CNullToStr(dr["ID"]));
                }
                // The 24 fields are concatenated with no separators, so the receiver finds each
                // field by position. Every pad width below matters, and a value longer than its
                // width is not truncated and shifts all later fields.
                string[] items = new string[24];
                //序号1:交易代码
                items[0] = "100301";
                // Fields 0 and 1 are the fixed transaction code and sub-code that open every
                // message.
                items[1] = "1202";
                // The record number is "1", then dbId as two digits, then the detail ID. For
                // example, dbId "3" and ID 4521 give "1034521", padded to "0000000001034521". A
                // non-numeric dbId makes int.Parse throw into the catch.
                items[2] = ("1" + int.Parse(dbId).ToString("00") + dr["ID"].ToString()).PadLeft(16, '0');//把托收表的id作为广银托收的记录单号
                //序号3:交易日期
                items[3] = System.DateTime.Now.ToString("yyyyMMdd");
                //序号4:发起行交易流水号
                items[4] = "".PadRight(8, '0');
                //序号5:客户编号
                string accTail = custAccNo.Length >= 6 ? custAccNo.Substring(custAccNo.Length - 6) : "";
                // If the bank info has no CustomerCode, the code falls back to CustomerID plus the
                // last six characters of the account. An account shorter than six characters adds
                // nothing.
                string cstCode = string.IsNullOrEmpty(custCode) ? custOrgDesc + accTail : custCode;
                items[5] = cstCode.PadRight(18, ' ');
                // This second lookup also reads Rows[0] unchecked, so an empty result fails the
                // detail through the catch.
                DataTable dtRetFina = GetOrgBankInfoNew(tempConn, houseid);
                //序号10:付款人开户行行号
                items[6] = dtRetFina.Rows[0]["OrgNumber"].ToString().PadRight(12, ' ');
                //序号11:付款人开户行清算行行号
                items[7] = "".PadRight(12, ' ');
                //序号12:付款人开户行行号
                items[8] = dtRetFina.Rows[0]["OrgBankNumber"].ToString().PadRight(12, ' ');
                // Unlike the other lookups, this one is checked for rows, so a house with no
                // account yields 35 spaces instead of an exception.
                DataTable dtbankaccount = GetNcBankAccountGY(tempConn, houseid);//重新获取相关信息，修复报文个别信息空白的问题
                string orgbankaccount = "";
                if (dtbankaccount.Rows.Count > 0)
                {
                    orgbankaccount = dtbankaccount.Rows[0][0].ToString();
                }
                items[9] = orgbankaccount.PadRight(35, ' ');
                //序号14:收款人开户行行号
                items[10] = PublicFuction.CNullToStr(dtCalcbankInfo.Rows[0]["ParamValueGY"]).PadRight(12, ' ');
                //序号15:收款人开户行清算行行号
                items[11] = dtCalcbankInfo.Rows[0]["BankCode"].ToString().PadRight(12, ' ');
                //序号13:收款人账号
                items[12] = custAccNo.PadRight(35, ' ');
                //序号14:收款人户名
                items[13] = custAccName.PadRight(60 - ChineseNum(custAccName), ' ');
                // The business code is read with the class-level conn, not the per-tenant
                // tempConn. It falls back to "00703" when the query returns nothing or an empty
                // first value.
                DataTable dtywdh = GetYWDH(conn);//业务代号，根据功能模块确定
                string ywdh = "00703";
                if (dtywdh != null && dtywdh.Rows.Count > 0)
                {
                    if (PublicFuction.CNullToStr(dtywdh.Rows[0][0]) != "")
                        ywdh = PublicFuction.CNullToStr(dtywdh.Rows[0][0]);
                }
                items[14] = ywdh;
                //序号16:收款人开户行行名
                items[15] = custBankno.PadRight(60, ' ');
                //序号16:币种
                items[16] = "CNY";
                //序号18:交易金额
                items[17] = payMoney.PadLeft(15, '0');
                //序号19:利率值
                items[18] = "".PadRight(15, '0');
                //序号20:交易附言
                items[19] = houseid.PadRight(60, ' ');
                //序号21:保留字段
                items[20] = "".PadRight(16, '0');
                //序号22:回执信息
                items[21] = "".PadRight(8, ' ');
                //序号23:加急标识
                items[22] = "0";
                //序号24:预约时间
                items[23] = "".PadRight(8, '0');

                // The joined message is not sent here; it is only logged and queued for later
                // processing.
                string msg = String.Join("", items);
                string tempMsg = msg;
                addLog(tempConn, "广银托收【" + items[2] + "】原始报文:" + msg, 1);
                // The row is stored with type 1, IsCP 0 and RemittingID 0, together with the
                // encrypted connection string, so a later consumer can reach the right tenant
                // database. Text values go through EscapeSqlText so that embedded quotes stay
                // inside the SQL literals.
                string insertSql = "insert into GyCPLog(DBID,EncodeMsg,KftDetailID,RemittingID,type,AddTime,IsCP,DBStr) select " + int.Parse(dbId) + ",'" + EscapeSqlText(tempMsg) + "'," + PublicFuction.CNullToInt64(dr["ID"]) + ",0," + 1 + ",getdate(),0,'" + EscapeSqlText(connString) + "'";
                // The queue insert runs on the class-level conn, not on the tenant connection.
                DataSource.Execute(conn, insertSql);
            }
            catch (Exception e)
            {
                // Any failure, from missing rows to parse errors, is logged and the detail is
                // marked with status 2 and the exception message.
                addLog(tempConn, "广银托收加密失败啦，" + e.Message, 1);
                TrustPayFail(tempConn, PublicFuction.CNullToInt64(dr["ID"]), e.Message, 2);
            }
        }

        /// <summary>
        ///  广银支付流程驱动
        /// </summary>
        /// <param name="message"></param>
        /// <param name="dbid"></param>
        /// <param name="runNo"></param>
        /// <returns></returns>
        public void AgentPaymentInterface(string message, string dbid, string runNo, string UserID, DataRow dr, int nIndex = 0)
        {
            try
            {
                // Builds the request envelope: the head carries the fixed code "5304", version "1"
                // and the tenant database id, and the data carries the message and the row's
                // identifiers.
                AgentPaymentEntity entity = new AgentPaymentEntity();
                SystemParamValue sys = new SystemParamValue();
                entity.Request = new RequestAgentPaymentContent();
                entity.Request.Head = new AgentPaymentHead();
                entity.Request.Head.NWCode = "5304";
                entity.Request.Head.NWVersion = "1";
                entity.Request.Head.SubDBConfigID = dbid;
                entity.Request.Data = new AgentPaymentData();
                entity.Request.Data.Msg = message;
                entity.Request.Data.RunNo = runNo;
                entity.Request.Data.nIndex = nIndex;
                // toString() is the ikvm extension on object. It is applied directly to the column
                // values.
                entity.Request.Data.RemittingID = dr["RemittingID"].toString();
                entity.Request.Data.RealAMOUNT = dr["PayMoney"].toString();
                entity.Request.Data.UserID = UserID;
                entity.Request.Data.ID = dr["ID"].toString();
                string interfaceurl = sys.getParamValue("30350067", "7");//广银接口需要调用的配置路径
                // The whole entity is serialized to JSON and then encrypted with the key read into
                // the variable named url, despite that name.
                string json = JsonConvert.SerializeObject(entity);
                string url = sys.getParamValue("30350067", "11");//托收AES密钥
                string strResult = AES.Encrypt(json, url);
                // The post's return value is not read, so this method cannot tell whether the
                // remote side accepted the payment.
                DoHttpPost.DoPostJson(strResult, interfaceurl);//调用广银接口支付信息

            }
            catch (Exception ext)
            {
                // Errors are only logged on conn. Nothing marks the detail as failed, so callers
                // see no exception.
                addLog(conn, "广银托收调用newseeserver接口失败:" + ext.Message, 1);
            }
        }
        /// <summary>
        /// 广银支签到
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public AgentPaymentDataReturn LoginSocket(AgentPaymentData entity)
        {
            // Returns a result object instead of throwing: "0000" with one record holding the raw
            // reply, or "9999" with the exception message.
            AgentPaymentDataReturn entityReturn = new AgentPaymentDataReturn();
            try
            {
                // The tenant connection string is resolved from the DBID, and all parameters here
                // are read through that tenant connection.
                string dbstr = SubConnStringRouteByDBID(entity.DBID);
                SqlConnection tempconn = new SqlConnection(PublicFuction.Decrypt(dbstr));
                SystemParamValue sys = new SystemParamValue();
                string serverip = PublicFuction.CNullToStr(sys.getParamValue(tempconn, "30350067", "3"));
                string key = PublicFuction.CNullToStr(sys.getParamValue(tempconn, "30350067", "5"));
                string port = PublicFuction.CNullToStr(sys.getParamValue(tempconn, "30350067", "4"));
                // KEY and DEBUG are static and shared by every caller in the process, so they must
                // be set before packCfbsReqMsg runs.
                cfbs.api.CFBSMsgUtil.KEY = key;
                CFBSMsgUtil.DEBUG = false;
                byte[] reqCfbsBuf = CFBSMsgUtil.packCfbsReqMsg(entity.Msg);
                if (reqCfbsBuf != null)
                    addLog(tempconn, "广银签到加密成功", 1);
                addLog(tempconn, "广银签到【" + entity.RunNo + "】报文:" + entity.Msg, 1);
                // Type 1 with the run number identifies this exchange as the sign-in.
                string msg = SocketGkbByRunNo(reqCfbsBuf, serverip, port, 1, entity.RunNo);//第一次进来需要发送签到报文
                addLog(tempconn, "广银签到返回数据:" + msg, 1);
                entityReturn.NWRespCode = "0000";
                entityReturn.NWErrMsg = "";
                entityReturn.Record = new List<RecordRet>();
                RecordRet entityret = new RecordRet();
                entityret.Msg = msg;
                entityReturn.Record.Add(entityret);
            }
            catch (System.Exception e)
            {
                entityReturn.NWRespCode = "9999";
                entityReturn.NWErrMsg = e.Message;
            }
            return entityReturn;
        }
        /// <summary>
        /// 判断服务器端是否监听固定本地端口
        /// </summary>
        /// <returns></returns>
        public Boolean IsServerOpen()
        {
            // Only listeners on this machine are inspected. The configured port is compared as
            // text, so a value such as "08080" or one with spaces would not match 8080.
            IPGlobalProperties iPGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            IPEndPoint[] iPEndPoints = iPGlobalProperties.GetActiveTcpListeners();
            SystemParamValue sys = new SystemParamValue();
            string port = sys.getParamValue("30350067", "2");
            string getport = "";
            // The first pass only builds a comma list for the log. For example, listeners on 80
            // and 8080 give "80,8080,".
            foreach (IPEndPoint endPoint in iPEndPoints)
            {
                getport += endPoint.Port.ToString() + ",";
            }
            addLog(conn, "广银获取监听端口:" + getport, 1);
            foreach (IPEndPoint endPoint in iPEndPoints)
            {


                // Returns true at the first listener whose port equals the configured value. The
                // result is false when no listener matches.
                if (endPoint.Port.ToString() == port) //端口是否已存在并进行监听
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// 广银支付信息
        /// </summary>
        /// <param name="entity"></param>
        public void AgentPaymentSocket(AgentPaymentData entity)
        {
            AgentPaymentDataReturn entityReturn = new AgentPaymentDataReturn();
            string dbstr = SubConnStringRouteByDBID(entity.DBID);
            SqlConnection tempconn = new SqlConnection(PublicFuction.Decrypt(dbstr));
            SystemParamValue sys = new SystemParamValue();
            // These parameters come through the class-level conn, whereas LoginSocket reads the
            // same items through the tenant connection.
            string serverip = PublicFuction.CNullToStr(sys.getParamValue(conn, "30350067", "3"));//托收地址
            string key = PublicFuction.CNullToStr(sys.getParamValue(conn, "30350067", "5"));
            string port = PublicFuction.CNullToStr(sys.getParamValue(conn, "30350067", "4"));
            string sqlKf, houseid;
            DataTable dt = new DataTable();
            int nIndex = PublicFuction.CNullToInt(entity.nIndex);
            // With nIndex 1, the detail's HouseID is looked up in the tenant database and a login
            // is performed before sending. If no row is found, the login is skipped.
            if (nIndex == 1)
            {
                //托收时需登录一次委托方接口命令
                sqlKf = "select HouseID FROM Wygl_Charge_KftRemittingBankDetail a  WITH(nolock) where a.ID=" + PublicFuction.CNullToInt(entity.ID);
                dt = new DataTable();
                DataSource.Query(tempconn, sqlKf, null, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    houseid = PublicFuction.CNullToStr(dt.Rows[0][0]);
                    LoginGzBank(dbstr, houseid, entity.DBID);
                }
            }
            // The static key must be assigned before packing, because other methods overwrite it
            // with their own values.
            CFBSMsgUtil.KEY = key;
            CFBSMsgUtil.DEBUG = false;
            byte[] reqCfbsBuf = CFBSMsgUtil.packCfbsReqMsg(entity.Msg);
            if (reqCfbsBuf != null)
                addLog(tempconn, "广银托收加密成功", 1);

            // The remittance moves to state 2 before the socket is opened. This method has no try,
            // so a connect or send exception reaches the caller with the state already changed.
            UpdateSendState(dbstr, PublicFuction.CNullToInt64(entity.RemittingID), 2);//托收状态修改为2托收中
            addLog(tempconn, "广银托收【" + entity.RunNo + "】报文:" + entity.Msg, 1);
            string tmpIp = serverip; //读配置托收地址
            // ClientSocket is a shared field that is reused across calls. A new connection is
            // opened only when IsSocketConnected reports the current one is down.
            if (!IsSocketConnected(ClientSocket))
            {

                ClientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                ClientSocket.Connect(tmpIp, PublicFuction.CNullToInt(port));
                addLog(tempconn, "广银Socket连接11:" + tmpIp + ":" + port, 1);
            }
            if (reqCfbsBuf != null)
            {
                addLog(tempconn, "广银托收加密成功啦", 1);
                // The packed bytes are decoded as UTF-8 only so they can be stored as text in the
                // log row.
                string sE = Encoding.UTF8.GetString(reqCfbsBuf);
                // The log row uses RunNo both as the numeric NID and as text. It is written on
                // conn before the send, so an attempt is recorded even if Send throws.
                string insertlog1 = "insert into GYTSLog(NID,RunNo,RequestDMsg,RequestEMsg,ReturnMsg,AddTime,UpdateTime,IsCp,DBStr) select " + PublicFuction.CNullToInt64(entity.RunNo) + ",'" + EscapeSqlText(entity.RunNo) + "','" + EscapeSqlText(entity.Msg) + "','" + EscapeSqlText(sE) + "','',getdate(),getdate(),0,'" + EscapeSqlText(dbstr) + "'";
                DataSource.Execute(conn, insertlog1);
                // The reply is not read here. The data is sent and the method moves on.
                ClientSocket.Send(reqCfbsBuf);
                //托收推送标识
                string sqlDetail = "update Wygl_Charge_KftRemittingBankDetail SET IsPush=1 WHERE ID = " + PublicFuction.CNullToInt(entity.ID);
                DataSource.Execute(tempconn, sqlDetail);
                // Pausing 500 ms before returning spaces out back-to-back sends on the shared
                // socket.
                Thread.Sleep(500);
            }
            else
            {
                addLog(tempconn, "广银托收加密失败啦", 1);
            }

        }
        /// <summary>
        /// 建行代扣接口（旧）
        /// </summary>
        public void AgentPayment2(long ID, DataRow dr, string batno, string connString, string url, string port, string sysID, string key, long UserID)
        {
            SqlConnection tempConn = new SqlConnection(PublicFuction.Decrypt(connString));
            try
            {
                var contractid = PublicFuction.CNullToStr(dr["ContractNo"]);
                var custBankno = PublicFuction.CNullToStr(dr["CustBankno"]);//客户联行号
                var custAccNo = PublicFuction.CNullToStr(dr["CustaccNo"]);//入账账号
                var custAccName = PublicFuction.CNullToStr(dr["CustaccName"]);//入账户名
                // The amount stays a decimal string and is not converted to cents as in
                // AgentPayment4.
                var payMoney = PublicFuction.CNullToDec(dr["PayMoney"]).ToString();//金额
                var paymoneyorigin = PublicFuction.CNullToDec(dr["PayMoney"]);
                var chargitemName = PublicFuction.CNullToStr(dr["ChargeItemName"]);//费项
                var remittingID = PublicFuction.CNullToInt64(dr["RemittingID"]);
                var Date2 = DateTime.Now.ToString("yyyyMMddHHmmss");
                var customername = PublicFuction.CNullToStr(dr["CustomerID"]);
                var houseid = PublicFuction.CNullToStr(dr["HouseID"]);
                string xmlmsg = "";
                string datetime = DateTime.Now.ToString("yyyyMMddHHmmss");
                string txDate = DateTime.Now.ToString("yyyyMMdd");//交易日期
                string txTime = DateTime.Now.ToString("HHmmss");//交易时间
                SystemParamValue sys = new SystemParamValue();
                // Every setting comes from parameter group 30350068. Items 3, 4 and 6 are used
                // later as the encryption key, the signing key and the verification key.
                string Txn_Itt_IP_Adr = sys.getParamValue("30350068", "1");//交易发起渠道地址
                string EBnk_SvAr_ID = sys.getParamValue("30350068", "2");//渠道客户号
                string EntrstPrj_ID = sys.getParamValue("30350068", "3");
                string Tran_xmin = sys.getParamValue("30350068", "4");
                string Lstn = sys.getParamValue("30350068", "6");
                string EntrstPrj_Ids = sys.getParamValue("30350068", "8");//收/缴费项目代码
                string Prj_Use_ID = sys.getParamValue("30350068", "10");//交易摘要
                string TDP_ID = sys.getParamValue("30350068", "9");//柜员ID

                #region 第二种方式,写死参数

                // The entrusting account is the first column of the first row. An empty result
                // throws into the catch.
                DataTable dtRetFina = GetNcBankAccount2(tempConn, houseid);
                // Each value is wrapped in CDATA, so names and summaries may contain characters
                // such as & or < without escaping.
                xmlmsg += ("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Transaction><Transaction_Header>");
                xmlmsg += ("<SYS_TX_CODE>" + "<![CDATA[" + "P1CLP1051" + "]]>" + "</SYS_TX_CODE>");
                xmlmsg += ("<SYS_MSG_LEN>" + "<![CDATA[" + "0000000000" + "]]>" + "</SYS_MSG_LEN>");
                xmlmsg += ("<SYS_REQ_TIME>" + "<![CDATA[" + datetime + "]]>" + "</SYS_REQ_TIME>");
                xmlmsg += ("<SYS_TX_VRSN>" + "<![CDATA[" + "01" + "]]>" + "</SYS_TX_VRSN>");
                xmlmsg += ("<TXN_DT>" + "<![CDATA[" + txDate + "]]>" + "</TXN_DT>");
                xmlmsg += ("<TXN_TM>" + "<![CDATA[" + txTime + "]]>" + "</TXN_TM>");
                xmlmsg += ("<TXN_STFF_ID>" + "<![CDATA[" + TDP_ID + "]]>" + "</TXN_STFF_ID>");
                xmlmsg += ("<MULTI_TENANCY_ID>" + "<![CDATA[" + "CN000" + "]]>" + "</MULTI_TENANCY_ID>");
                xmlmsg += ("<LNG_ID>" + "<![CDATA[" + "zh-cn" + "]]>" + "</LNG_ID>");
                xmlmsg += ("<REC_IN_PAGE>" + "<![CDATA[" + "" + "]]>" + "</REC_IN_PAGE>");
                xmlmsg += ("<PAGE_JUMP>" + "<![CDATA[" + "" + "]]>" + "</PAGE_JUMP>");
                xmlmsg += ("<STS_TRACE_ID>" + "<![CDATA[" + "" + "]]>" + "</STS_TRACE_ID>");
                xmlmsg += ("<CHNL_CUST_NO>" + "<![CDATA[" + EBnk_SvAr_ID + "]]>" + "</CHNL_CUST_NO>");
                xmlmsg += ("<IttParty_Jrnl_No>" + "<![CDATA[" + "" + "]]>" + "</IttParty_Jrnl_No>");
                xmlmsg += ("<Txn_Itt_IP_Adr>" + "<![CDATA[" + Txn_Itt_IP_Adr + "]]>" + "</Txn_Itt_IP_Adr>");
                xmlmsg += ("</Transaction_Header>");
                xmlmsg += ("<Transaction_Body>");
                xmlmsg += ("<request>");
                // The detail ID is used as the transaction serial, which ties the reply back to
                // this row.
                xmlmsg += ("<Txn_SN>" + "<![CDATA[" + dr["ID"].ToString() + "]]>" + "</Txn_SN>");
                xmlmsg += ("<EBnk_SvAr_ID>" + "<![CDATA[" + EBnk_SvAr_ID + "]]>" + "</EBnk_SvAr_ID>");
                xmlmsg += ("<Entrst_Prj_ID>" + "<![CDATA[" + EntrstPrj_Ids + "]]>" + "</Entrst_Prj_ID>");
                xmlmsg += ("<Prj_Use_ID>" + "<![CDATA[" + Prj_Use_ID + "]]>" + "</Prj_Use_ID>");
                xmlmsg += ("<EtrUnt_AccNo>" + "<![CDATA[" + dtRetFina.Rows[0][0].ToString() + "]]>" + "</EtrUnt_AccNo>");
                xmlmsg += ("<TDP_ID>" + "<![CDATA[" + TDP_ID + "]]>" + "</TDP_ID>");
                xmlmsg += ("<TDP_Nm>" + "<![CDATA[" + TDP_ID + "]]>" + "</TDP_Nm>");
                xmlmsg += ("<CntprtAcc>" + "<![CDATA[" + custAccNo + "]]>" + "</CntprtAcc>");
                xmlmsg += ("<Cntrprt_AccNm>" + "<![CDATA[" + custAccName + "]]>" + "</Cntrprt_AccNm>");
                xmlmsg += ("<IwBk_BrNo>" + "<![CDATA[" + "" + "]]>" + "</IwBk_BrNo>");
                xmlmsg += ("<IwBk_BkNm>" + "<![CDATA[" + "" + "]]>" + "</IwBk_BkNm>");

                xmlmsg += ("<MltltAgrm_No>" + "<![CDATA[" + "" + "]]>" + "</MltltAgrm_No>");

                xmlmsg += ("<CCY_ID>" + "<![CDATA[" + "156" + "]]>" + "</CCY_ID>");
                xmlmsg += ("<Orig_File_Nm>" + "<![CDATA[" + "" + "]]>" + "</Orig_File_Nm>");
                xmlmsg += ("<SRP_TxnAmt>" + "<![CDATA[" + payMoney + "]]>" + "</SRP_TxnAmt>");
                xmlmsg += ("<SCSP_Smy_Dsc>" + "<![CDATA[" + chargitemName + "]]>" + "</SCSP_Smy_Dsc>");

                xmlmsg += ("<Rvw_Ind>" + "<![CDATA[" + "1" + "]]>" + "</Rvw_Ind>");

                xmlmsg += ("<TAmt>" + "<![CDATA[" + payMoney + "]]>" + "</TAmt>");
                xmlmsg += ("<TDnum>" + "<![CDATA[" + "1" + "]]>" + "</TDnum>");
                xmlmsg += ("<VCHR_TP_CODE>" + "<![CDATA[" + "0" + "]]>" + "</VCHR_TP_CODE>");
                xmlmsg += ("<Lng_Vrsn>" + "<![CDATA[" + "1" + "]]>" + "</Lng_Vrsn>");
                xmlmsg += ("</request> ");
                xmlmsg += ("</Transaction_Body>");
                xmlmsg += ("</Transaction>");
                #endregion
                addLog(tempConn, "建行代扣原始报文:" + xmlmsg, 1);
                // Encryption and signing both work on the same plaintext XML, using different
                // parameters.
                string str = EncryptData(xmlmsg, EntrstPrj_ID);
                addLog(tempConn, "建行代扣加密后报文:" + str, 1);
                string str2 = Md5WithRsa(xmlmsg, Tran_xmin);
                addLog(tempConn, "建行代扣签名:" + str2, 1);
                addLog(tempConn, "建行代扣请求URL:" + url, 1);
                string strMessage = "";
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                // Each form value is URL-encoded, because Base64 text and encrypted text can
                // contain + and = characters.
                string postData = string.Format("signature={0}&xml={1}&chanl_cust_no={2}", HttpUtility.UrlEncode(str2), HttpUtility.UrlEncode(str), HttpUtility.UrlEncode(EBnk_SvAr_ID));
                addLog(tempConn, "建行代扣请求:" + postData, 1);

                byte[] data = Encoding.UTF8.GetBytes(postData);
                // ContentLength must be set before the request stream is opened and written.
                request.ContentLength = data.Length;
                using (Stream reqStream = request.GetRequestStream())
                {
                    reqStream.Write(data, 0, data.Length);
                }

                // GetResponse throws WebException for error statuses, which lands in the catch.
                // This branch only handles other non-200 codes, and here nothing is recorded for
                // the detail.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    strMessage = string.Format("POST failed. Received HTTP {0}", response.StatusCode);
                    response.Close();
                }
                else
                {
                    byte[] d = new byte[4096];
                    Stream resStream = response.GetResponseStream();
                    System.IO.MemoryStream ms = new System.IO.MemoryStream();
                    int len = 0;
                    // The whole body is buffered in 4096-byte chunks before parsing, because the
                    // signature length sits at the front.
                    while ((len = resStream.Read(d, 0, 4096)) > 0)
                    {
                        ms.Write(d, 0, len);
                    }
                    // The reply layout is a 10-byte ASCII decimal length, then that many signature
                    // bytes, then the encrypted payload. For example, "0000000128" gives signature
                    // bytes 10 to 137 and the payload from byte 138 to the end.
                    byte[] body = ms.ToArray();
                    byte[] n = new byte[10];
                    Array.Copy(body, 0, n, 0, 10);
                    string strLen = System.Text.Encoding.UTF8.GetString(n);
                    int nLen = PublicFuction.CNullToInt(strLen);
                    byte[] nn = new byte[nLen];
                    Array.Copy(body, 10, nn, 0, nLen);
                    addLog(tempConn, "建行代扣返回签名:" + Convert.ToBase64String(nn), 1);
                    resStream.Close();
                    response.Close();
                    // The payload length is the total minus the 10 header bytes minus the
                    // signature. A body shorter than its stated length makes these copies throw
                    // into the catch.
                    byte[] dd = new byte[ms.Length - 10 - nLen]; ;
                    Array.Copy(body, 10 + nLen, dd, 0, ms.Length - 10 - nLen);
                    // The reply is decrypted with the same item-3 key that encrypted the request.
                    string returnXmlmsg = DecryptData(dd, EntrstPrj_ID);
                    addLog(tempConn, "建行代扣返回解密后报文:" + returnXmlmsg, 1);
                    // The signature is verified against the decrypted XML, not against the
                    // encrypted bytes.
                    bool bl = CheckSign(returnXmlmsg, Lstn, nn);

                    if (bl == false)
                    {
                        // When verification fails, the detail is marked with status 2 and
                        // RemittBankBack reverses the remittance with status 2, including the
                        // original decimal amount.
                        addLog(tempConn, "建行代扣验签失败", 1);
                        TrustPayFail(tempConn, PublicFuction.CNullToInt64(dr["ID"]), "[" + PublicFuction.CNullToStr(dr["Lstno"]) + "]建行代扣验签失败", 2);
                        RemittBankBack(tempConn, ID, remittingID, "建行代扣验签失败", 2, paymoneyorigin, 2, UserID);
                    }
                    else
                    {
                        XmlDocument dt = new XmlDocument();
                        dt.LoadXml(returnXmlmsg.Trim());
                        // Only the first Vchr_St and VchID nodes are read. If either is absent, a
                        // null reference reaches the catch.
                        XmlNode tt = dt.GetElementsByTagName("Vchr_St")[0];
                        XmlNode tul = dt.GetElementsByTagName("VchID")[0];
                        // This is a substring test, so any status text containing "700" takes this
                        // branch. It sets status 3 with the VchID passed along, and no rollback
                        // follows.
                        if (tt.InnerText.contains("700"))
                        {
                            string strbx = "";
                            TrustPayFail(tempConn, PublicFuction.CNullToInt64(dr["ID"]), "[" + PublicFuction.CNullToStr(dr["Lstno"]) + "]" + strbx + "[700]",
                                   3, tul.InnerText);
                        }
                        else
                        {
                            // Reads RDsc wherever it stands, as the other fields are read. If that
                            // node is absent, this throws into the outer catch.
                            string strs = dt.GetElementsByTagName("RDsc")[0].InnerText;
                            // Any other status marks the detail with status 2. The message
                            // combines the RDsc text with the raw status, and the rollback
                            // follows.
                            TrustPayFail(tempConn, PublicFuction.CNullToInt64(dr["ID"]), "[" + PublicFuction.CNullToStr(dr["Lstno"]) + "]" + strs + "[" + tt.InnerText + "]",
                                 2);
                            //托收失败回退业务逻辑
                            RemittBankBack(tempConn, ID, remittingID, strs + "[" + tt.InnerText + "]", 2, paymoneyorigin, 2, UserID);
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                // Any exception marks the detail as failed in the batch's database, without rolling
                // back the remittance.
                TrustPayFail(tempConn, PublicFuction.CNullToInt64(dr["ID"]), e.Message, 2);
            }
        }

        /// <summary>
        /// Doubles every single quote so a value stays inside its SQL string literal. For example,
        /// a'b becomes a''b. Null is returned as null, which string concatenation turns into empty
        /// text.
        /// </summary>
        private static string EscapeSqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
