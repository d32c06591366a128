/*
 * Builds fixed-width request messages for the bank, packs them with CFBSMsgUtil and sends them
 * over one static client socket, then takes the bank's answers from a separate listening socket.
 * Sign-in messages start with code 900101 and sign-up messages with 400101. OpenServer, or
 * ListenConnecting with ReceiveData, receives each reply, unpacks it with the key from parameter
 * 30350067 entry 5, stores it in GYTSLog2 through LogReceived and queues it by its first six
 * characters in one of three static lists. SocketGkb waits for a sign-in or sign-up answer by
 * polling GYTSLog2, while SocketGkbByRunNo takes answers from the lists, so a listener must
 * already be running when a request is sent. The remaining methods query parameters, bank accounts
 * and customers, and write sign records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BelleRia.Base;
using System.Data;
using BelleRia;
using BelleRia.Ado;
using System.Data.SqlClient;
using Newtonsoft.Json;
using BelleRia.Log;
using cfbs.api;
using System.IO;
using ikvm.extensions;
namespace WyglClass.Charge
{
    public partial class ChargeRemittingBank : PaginationQuery
    {
        // The listening socket, the link to the bank, and the bank's replies by code, shared by all instances.
        private static Socket ServerSocket;
        private static Socket ClientSocket;
        /// <summary>
        /// receiveListPay holds replies starting with 100301, which SocketGkbByRunNo matches by run
        /// number; receiveListLogin holds 900101 replies and receiveListSign holds 400101 replies,
        /// each taken oldest first.
        /// </summary>
        private static List<string> receiveListPay = new List<string>();
        private static List<string> receiveListLogin = new List<string>();
        private static List<string> receiveListSign = new List<string>();

        /// <summary>
        /// Returns the ParamValue rows of one fixed parameter entry; the table is empty when that
        /// entry does not exist.
        /// </summary>
        public DataTable GetYWDH(SqlConnection conn)
        {
            string sql = "select ParamValue from System_ParamValue with(nolock) where ParamTypeID='3035250520' and ParamValueID=1";
            DataTable dt = new DataTable();
            DataSource.Query(conn, sql, null, dt);
            return dt;
        }

        public DataTable GetCalcBankInfo(SqlConnection conn, string houseId, string customerId)
        {
            // Rows of customer bank info with SignType 4 for this customer and house, plus
            // ParamValueGY taken from the first parameter row that has the same bank ID and bank
            // code, or '' when there is none. Both ids are passed through EscapeSqlText because
            // they sit inside quotes.
            string sql = "select BankNumber,CalcBankNumber,isnull((select top 1 ParamBankGY from System_ParamValue with(nolock) where ParamTypeID='30250025' and ParamValue=a.BankID and a.BankCode=BankCode),'') as ParamValueGY,* from Wygl_Tenement_CustomerBankInfo a with(nolock) where CustomerID = '" + EscapeSqlText(customerId) + "' and HouseID = '" + EscapeSqlText(houseId) + "' and SignType = 4;";
            DataTable dt = new DataTable();
            DataSource.Query(conn, sql, null, dt);
            return dt;
        }
        public DataTable GetCustomerID(string houseId)
        {

            // Resolves the house to its sub database: DBID picks the DBAccess entry whose
            // connection string is decrypted, and SubHouseID is the house id inside that database.
            // Rows[0] and dbATArr[0] throw IndexOutOfRangeException when either lookup finds
            // nothing.
            DataTable dtHouse = new ChargeDao().GetSubHouseID(houseId);
            long dbId = PublicFuction.CNullToInt64(dtHouse.Rows[0]["DBID"]);
            string crmHouseId = PublicFuction.CNullToInt64(dtHouse.Rows[0]["SubHouseID"]).ToString();
            //通过大库ID拿到大库访问的链接(Base_DBAccess)
            DBAccess[] dbATArr = new DBAccessPageUrl().GetDBAccessAll().Where(p => p.DBID == dbId).ToArray();
            string connStr = PublicFuction.Decrypt(dbATArr[0].ConnStr);
            SqlConnection conn2 = new SqlConnection(connStr);
            // crmHouseId comes from an Int64, so only digits are joined into the SQL. Only sales
            // rows with TenementStatus 1 are returned, and callers read the first row.
            string sql = "SELECT CustomerID FROM dbo.Wygl_Tenement_Sales with(nolock) WHERE HouseID =" + crmHouseId + " AND TenementStatus = 1;";
            DataTable dt = new DataTable();
            DataSource.Query(conn2, sql, null, dt);
            return dt;
        }

        public DataTable GetNcBankAccount(SqlConnection conn, string houseId)
        {
            // Returns ParamText of child parameters (type 25051530) whose parent (type 30350002,
            // value other than '0') carries the given ParamValueName, limited to the precinct of
            // the house. The house id is converted to Int64 before concatenation, so a non-numeric
            // id becomes whatever CNullToInt64 returns for it.
            string sql = "SELECT a.ParamText FROM System_ParamValue a WITH(NOLOCK) INNER JOIN dbo.System_ParamValue b WITH(NOLOCK) ON a.fatherParamTypeID = b.ParamValue WHERE a.ParamTypeID = '25051530' AND b.ParamTypeID='30350002' and b.ParamValue not in ('0')  AND a.PrecinctID = (SELECT PrecinctID FROM CRM_HouseInfo WHERE ID = " + PublicFuction.CNullToInt64(houseId) + ") AND b.ParamValueName = '银行托收'";
            DataTable dt = new DataTable();
            DataSource.Query(conn, sql, null, dt);
            return dt;
        }
        public DataTable GetNcBankAccountGY(SqlConnection conn, string houseId)
        {
            // Same query as GetNcBankAccount; only the parent ParamValueName it matches differs.
            string sql = "SELECT a.ParamText FROM System_ParamValue a WITH(NOLOCK) INNER JOIN dbo.System_ParamValue b WITH(NOLOCK) ON a.fatherParamTypeID = b.ParamValue WHERE a.ParamTypeID = '25051530' AND b.ParamTypeID='30350002' and b.ParamValue not in ('0')  AND a.PrecinctID = (SELECT PrecinctID FROM CRM_HouseInfo WHERE ID = " + PublicFuction.CNullToInt64(houseId) + ") AND b.ParamValueName = '银行托收(广银)'";
            DataTable dt = new DataTable();
            DataSource.Query(conn, sql, null, dt);
            return dt;
        }
        public void UpdateSendState(string connectString, long id, int state)
        {
        }

        /// <summary>
        /// 获取建行托收账户
        /// </summary>
        /// <returns></returns>
        public DataTable GetNcBankAccount2(SqlConnection conn, string houseId)
        {
            // Same query again, matching a third parent ParamValueName.
            string sql = "SELECT a.ParamText FROM System_ParamValue a WITH(NOLOCK) INNER JOIN dbo.System_ParamValue b WITH(NOLOCK) ON a.fatherParamTypeID = b.ParamValue WHERE a.ParamTypeID = '25051530' AND b.ParamTypeID='30350002' and b.ParamValue not in ('0')  AND a.PrecinctID = (SELECT PrecinctID FROM CRM_HouseInfo WHERE ID = " + PublicFuction.CNullToInt64(houseId) + ") AND b.ParamValueName = '建行托收'";
            DataTable dt = new DataTable();
            DataSource.Query(conn, sql, null, dt);
            return dt;
        }



        /// <summary>
        /// 广银签约
        /// </summary>
        /// <param name="entityString"></param>
        /// <returns></returns>
        public AuthApplyEntityRet AuthApplyGZBC(string entityString)
        {
            // Every failure, including exceptions from parsing, lookups, padding or the socket,
            // returns ReturnCode 9999 with a message. A new sign-up and an existing one both
            // return 0000.
            AuthApplyEntityRet RetEntity = new AuthApplyEntityRet();
            try
            {
                AuthApplyEntity entity = JsonConvert.DeserializeObject<AuthApplyEntity>(entityString);
                //签到
                if (!LoginGzBank(entity))
                {
                    // LoginGzBank returns true at once when the house is already marked as signed
                    // in, so the sign-in message is only sent when needed.
                    RetEntity.ReturnCode = "9999";
                    RetEntity.ErrorMessage = "签到失败";
                    return RetEntity;
                }
                SystemParamValue spValue = new SystemParamValue();

                // The request is 25 fixed-width fields joined without separators. Each field's
                // width sets the position of every later field, so changing one width moves all
                // fields after it. PadRight and PadLeft never shorten a value, so an over-long
                // value also shifts them.
                string[] sendCode = new string[25];
                sendCode[0] = "400101";
                sendCode[1] = "1202";
                // Milliseconds since 1970-01-01 in local time, padded to 16 digits: 1700000000123
                // becomes 0001700000000123. The same value tags every log line of this call.
                var ts = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
                string times = Math.Floor((DateTime.Now - ts).TotalMilliseconds).ToString();
                sendCode[2] = times.PadLeft(16, '0');
                // OrderDate in yyyy/MM/dd form becomes yyyyMMdd here.
                sendCode[3] = entity.OrderDate.Replace("/", "");
                sendCode[4] = "100";
                DataTable dt1 = GetOrgBankInfo(entity.HouseID);
                // Only the first row returned by GetOrgBankInfo supplies the organisation number,
                // padded to 12 characters.
                sendCode[5] = dt1.Rows[0]["OrgNumber"].ToString().PadRight(12, ' ');
                sendCode[6] = "".PadRight(12, ' ');
                sendCode[7] = "".PadRight(16, '0');
                sendCode[8] = "".PadRight(8, ' ');
                // Msgno is a fixed prefix, the organisation number, 00100, the first three
                // characters of BankNo and the card number. It is reused as OrderNo and
                // AgentSignNo. A BankNo shorter than three characters throws here.
                string Msgno = "015810" + dt1.Rows[0]["OrgNumber"].ToString() + "00100" + entity.BankNo.Substring(0, 3) + entity.CardNo;
                sendCode[9] = Msgno.PadRight(60, ' ');
                // With a comma-separated HouseID, only the first house supplies the customer id,
                // taken from the first row and first column.
                DataTable dtCustomer = GetCustomerID(entity.HouseID.Split(',')[0]);
                string customerId = dtCustomer.Rows[0][0].toString();
                sendCode[10] = customerId.PadRight(18, ' ');
                // The pad width is 60 less ChineseNum(AccName). For a count of 3 the name is
                // padded to 57 characters.
                sendCode[11] = entity.AccName.PadRight(60 - ChineseNum(entity.AccName), ' ');
                sendCode[12] = "".PadRight(60, ' ');
                sendCode[13] = "".PadRight(60, ' ');
                sendCode[14] = "".PadRight(6, '0');
                sendCode[15] = entity.MobileNo.PadRight(25, ' ');
                sendCode[16] = "00100";
                sendCode[17] = entity.BankNo.PadRight(12, ' ');
                sendCode[18] = entity.CardNo.PadRight(32, ' ');
                sendCode[19] = entity.AccName.PadRight(60 - ChineseNum(entity.AccName), ' ');
                sendCode[20] = "0";
                sendCode[21] = entity.CertificateNo.PadRight(18, ' ');
                sendCode[22] = entity.MobileNo.PadRight(16, ' ');
                sendCode[23] = "".PadRight(30, ' ');
                sendCode[24] = "".PadRight(60, ' ');
                // The unpacked message is logged under its timestamp before packing.
                addLog(conn, "广银签约【" + sendCode[2] + "】原始报文:" + string.Join("", sendCode), 1);

                // Entries 3 and 4 of parameter 30350067 are the bank's address and port. Entries 1
                // and 2 are used by OpenServer for the local listener.
                string ConnectIP = spValue.getParamValue("30350067", "3");
                string ConnectPort = spValue.getParamValue("30350067", "4");
                string jsonData = string.Join("", sendCode);
                string eMsg = jsonData;


                string key = spValue.getParamValue("30350067", "5");
                // KEY and DEBUG are static settings of CFBSMsgUtil. They are set again before
                // every pack or unpack, so the key most recently read applies.
                CFBSMsgUtil.KEY = key;
                CFBSMsgUtil.DEBUG = false;

                byte[] context = CFBSMsgUtil.packCfbsReqMsg(eMsg);



                // Type 2 makes SocketGkb wait for a 400101 reply in GYTSLog2. An empty result
                // means no reply arrived in time.
                string returnMsg = SocketGkb(context, ConnectIP, ConnectPort, 2);
                addLog(conn, "广银签约【" + sendCode[2] + "】返回数据:" + returnMsg, 1);
                if (string.IsNullOrEmpty(returnMsg))
                {
                    RetEntity.ReturnCode = "9999";
                    RetEntity.ErrorMessage = "签约失败，无返回码";
                    return RetEntity;
                }
                // The return code is the 8 characters starting at index 77, trimmed. A reply
                // shorter than 85 characters throws, and the catch turns that into 9999.
                string rspCodeNew = returnMsg.Substring(77, 8).Trim();
                addLog(conn, "广银签约【" + sendCode[2] + "】返回码:" + rspCodeNew, 1);

                string AgentSignNo = Msgno;
                // Either of these codes counts as a new sign-up. One record is written per house,
                // then the signing bank data is updated. CP0I1001 returns 0000 without writing
                // anything.
                if (rspCodeNew == "CP1I1000" || rspCodeNew == "CP0I1000")
                {
                    string sSend = "";
                    RetEntity.ReturnCode = "0000";
                    RetEntity.ErrorMessage = "签约成功";
                    RetEntity.OrderNo = Msgno;
                    RetEntity.AgentSignNo = AgentSignNo;
                    InsertSignData(entity.HouseID, Msgno, entityString, AgentSignNo);//保存签约记录
                                                                                     //更新户商上的银行计算账户
                    UpdateSignBank(Msgno, AgentSignNo, out sSend, entity.BankNo, entity.CalcBankNo, entity.BankID);
                }
                else if (rspCodeNew == "CP0I1001")
                {
                    RetEntity.ReturnCode = "0000";
                    RetEntity.ErrorMessage = "已签约";
                    RetEntity.OrderNo = Msgno;
                    RetEntity.AgentSignNo = AgentSignNo;
                }
                else
                {
                    RetEntity.ReturnCode = "9999";
                    RetEntity.ErrorMessage = "签约失败,返回码" + rspCodeNew;
                }
                return RetEntity;
            }
            catch (Exception e)
            {
                RetEntity.ReturnCode = "9999";
                RetEntity.ErrorMessage = e.Message;
                return RetEntity;
            }
        }





        /// <summary>
        /// 打开监听
        /// </summary>
        /// <returns>成功或失败标志</returns>
        public bool OpenServer()
        {
            // The method never returns while listening. It returns false only after a bind failure
            // or after any exception, including one from unpacking or an over-short reply, which
            // also ends the accept loop.
            try
            {
                // ServerSocket is static and is replaced on every call.
                ServerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp); //流套接字




                SystemParamValue spValue = new SystemParamValue();

                // Entries 1 and 2 of parameter 30350067 give the local IP and port.
                // IPAddress.Parse throws on an unparsable value, which ends in the outer catch.
                string ServerIP = spValue.getParamValue("30350067", "1");
                string Port = spValue.getParamValue("30350067", "2");


                IPEndPoint point = new IPEndPoint(IPAddress.Parse(ServerIP), PublicFuction.CNullToInt(Port));
                addLog(conn, "广银Socket监听绑定IP:" + ServerIP + ":" + Port, 1);
                try
                {
                    ServerSocket.Bind(point);
                }
                catch (SocketException Err)
                {
                    // For a bind error whose message contains the given text, the method enters a
                    // receive loop like the one below. That loop uses a 20 MB buffer and does not
                    // close the client. Any other bind error returns false.
                    addLog(conn, "广银Socket监听绑定错误:" + Err.Message + "Flag_Listen:" + Flag_Listen, 1);
                    if (Err.Message.Contains("只允许使用一次"))
                    {
                        while (true)
                        {
                            Flag_Listen = true;
                            addLog(conn, "广银SocketListenConnectingnew2", 1);
                            // An exception from this loop is caught by the outer catch, which logs
                            // it, clears Flag_Listen and returns false.
                            Socket client = ServerSocket.Accept();
                            addLog(conn, "广银Socket客户端的请求new2:" + ((IPEndPoint)(client.RemoteEndPoint)).Address, 1);
                            int r = -1;
                            byte[] buffer = new byte[1024 * 1024 * 20]; //定义一个20M的缓存区
                            // Each connection gets a single Receive call, so only the bytes
                            // delivered by that call are unpacked.
                            r = client.Receive(buffer);
                            if (r > 0)//接受到字节
                            {
                                byte[] bt = new byte[r];
                                Array.Copy(buffer, bt, r);
                                addLog(conn, "广银SocketReceiveDatanew接收到数据2", 1);
                                //处理业务
                                if (bt != null && bt.Length > 0)
                                {
                                    string key = spValue.getParamValue("30350067","5");
                                    CFBSMsgUtil.KEY = key;
                                    CFBSMsgUtil.DEBUG = false;
                                    string res = CFBSMsgUtil.unpackCfbsRspMsg(bt);
                                    addLog(conn, "广银SocketReceiveDatanew接收数据解密" + res, 1);
                                    LogReceived(res);
                                    // The first six characters choose the queue. A reply with any
                                    // other code is only logged and stored, and a reply shorter
                                    // than six characters throws.
                                    string receiveCode = res.Substring(0, 6);//返回码
                                    addLog(conn, "广银receiveCode:" + receiveCode, 1);
                                    if (receiveCode == "100301") receiveListPay.Add(res);
                                    if (receiveCode == "900101") receiveListLogin.Add(res);
                                    if (receiveCode == "400101") receiveListSign.Add(res);
                                }
                            }
                        }
                    }
                    return false;
                }

                // The backlog is 5 pending connections.
                ServerSocket.Listen(5);//监听
                while (true)
                {
                    // Flag_Listen stays true while this loop runs. The catch sets it back to
                    // false.
                    Flag_Listen = true;
                    addLog(conn, "广银SocketListenConnectingnew", 1);
                    Socket client = ServerSocket.Accept();
                    addLog(conn, "广银Socket客户端的请求new:" + ((IPEndPoint)(client.RemoteEndPoint)).Address, 1);
                    int r = -1;
                    byte[] buffer = new byte[1024 * 1024 * 2]; //定义一个2M的缓存区
                    r = client.Receive(buffer);
                    // The client is closed after one read, so each reply has to arrive on its own
                    // connection.
                    client.Close();
                    if (r > 0)//接受到字节
                    {
                        byte[] bt = new byte[r];
                        Array.Copy(buffer, bt, r);
                        addLog(conn, "广银SocketReceiveDatanew接收到数据", 1);
                        //处理业务
                        if (bt != null && bt.Length > 0)
                        {
                            string key = spValue.getParamValue("30350067", "5");
                            CFBSMsgUtil.KEY = key;
                            CFBSMsgUtil.DEBUG = false;
                            string res = CFBSMsgUtil.unpackCfbsRspMsg(bt);
                            addLog(conn, "广银SocketReceiveDatanew接收数据解密" + res, 1);
                            LogReceived(res);
                            string receiveCode = res.Substring(0, 6);//返回码
                            addLog(conn, "广银receiveCode:" + receiveCode, 1);
                            if (receiveCode == "100301") receiveListPay.Add(res);
                            if (receiveCode == "900101") receiveListLogin.Add(res);
                            if (receiveCode == "400101") receiveListSign.Add(res);
                        }
                    }
                }
            }
            catch (Exception Err)
            {
                addLog(conn, "广银Socket监听错误:" + Err.Message, 1);
                Flag_Listen = false;
                return false;
            }
        }
        /// <summary>
        /// 打开客户端
        /// </summary>
        public void OpenClient()
        {
            // Connects the shared ClientSocket to the bank address from entries 3 and 4, but only
            // when IsSocketConnected reports no live connection. A connected socket is reused.
            SystemParamValue spValue = new SystemParamValue();

            string ConnectIP = spValue.getParamValue("30350067", "3");
            string ConnectPort = spValue.getParamValue("30350067", "4");
            if (!IsSocketConnected(ClientSocket))
            {
                ClientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp); //流套接字
                ClientSocket.Connect(ConnectIP, PublicFuction.CNullToInt(ConnectPort));//连接
                addLog(conn, "广银Socket连接:" + ConnectIP + ":" + ConnectPort, 1);
            }
        }

        public void CloseServer()
        {
            // Closes every session and aborts every reader thread under a lock, clearing both
            // dictionaries, then clears Flag_Listen and closes the listening socket.
            lock (dic_ClientSocket)
            {
                foreach (var item in dic_ClientSocket)
                {
                    item.Value.Close();
                }
                this.dic_ClientSocket.Clear();
            }
            lock (dic_ClientThread)
            {
                foreach (var item in dic_ClientThread)
                {
                    item.Value.Abort();
                }
                this.dic_ClientThread.Clear();
            }
            this.Flag_Listen = false;
            if (ServerSocket != null) ServerSocket.Close();//关闭服务端的所有Socket

        }
        public void ListenConnecting()
        {
            // This method expects ServerSocket to be bound and listening. Each accepted connection
            // gets a background thread running ReceiveData and is registered in both dictionaries
            // under its remote endpoint.
            while (true)   //循环接收客户端请求
            {
                try
                {
                    addLog(conn, "广银SocketListenConnecting", 1);
                    Socket currentSocket = ServerSocket.Accept(); //当监听到请求时分配给currentSocket.Accept为挂起线程。直到监听到请求时返回一个Socket
                    // The key is the remote address and port as text. Dictionary.Add throws on a
                    // key already present; that exception is caught below, after the thread has
                    // already started.
                    string key = currentSocket.RemoteEndPoint.ToString();
                    addLog(conn, "广银Socket客户端的请求:" + ((IPEndPoint)(currentSocket.RemoteEndPoint)).Address, 1);
                    MySession mySession = new MySession() { TcpSocket = currentSocket };
                    Thread ThreadRecMsg = new Thread(new ParameterizedThreadStart(ReceiveData)); //开启线程接收客户端消息

                    ThreadRecMsg.IsBackground = true;
                    ThreadRecMsg.Start(mySession);
                    dic_ClientThread.Add(key, ThreadRecMsg);
                    dic_ClientSocket.Add(key, mySession);
                }
                catch (Exception ex)
                {
                    addLog(conn, "广银SocketListenConnecting:" + ex.Message, 1);
                    // When the error message contains the given text, OpenServer is called, which
                    // blocks in its own loop, and this loop ends once it returns.
                    if (ex.Message.Contains("先调用 Bind 方法"))
                    {
                        addLog(conn, "广银Socket重新打开OpenServer方法", 1);
                        OpenServer();
                        break;
                    }
                }
            }

        }

        public void ReceiveData(object sokConnectionparn)   // 为线程定义一个循环接收客户端消息的方法
        {
            // Unlike OpenServer, this loop keeps the connection open and reads repeatedly, each
            // read holding up to 2 MB.
            MySession sokConnection = sokConnectionparn as MySession;
            Socket connection = sokConnection.TcpSocket;
            while (true)
            {
                try
                {
                    addLog(conn, "广银SocketReceiveData开始:", 1);
                    byte[] buffer = new byte[1024 * 1024 * 2]; //定义一个2M的缓存区  
                    int r = -1;//接受到字节  
                    //客户端连接服务器成功后，服务器否接受到数据。 
                    try
                    {
                        // A failed Receive removes this connection's entries and aborts the thread
                        // stored under its key, which is the thread running this loop.
                        r = connection.Receive(buffer);
                    }
                    catch (Exception Err)
                    {
                        addLog(conn, "广银SocketReceiveData:" + Err.Message, 1);
                        // RemoteEndPoint gives the same address and port text used as the key in
                        // ListenConnecting.
                        string key = connection.RemoteEndPoint.ToString();
                        this.dic_ClientSocket.Remove(key);
                        Thread clientThread = dic_ClientThread[key];
                        this.dic_ClientThread.Remove(key);
                        clientThread.Abort();
                        break;
                    }
                    if (r > 0)//接受到字节
                    {
                        //获取发送过来的数据
                        byte[] bt = new byte[r];
                        Array.Copy(buffer, bt, r);
                        //处理业务
                        if (bt != null && bt.Length > 0)
                        {
                            SystemParamValue spValue = new SystemParamValue();

                            string key = spValue.getParamValue("30350067", "5");
                            CFBSMsgUtil.KEY = key;
                            CFBSMsgUtil.DEBUG = false;
                            // The unpacking, storing and queueing match OpenServer, and the key is
                            // read again for every message.
                            string res = CFBSMsgUtil.unpackCfbsRspMsg(bt);
                            LogReceived(res);
                            string receiveCode = res.Substring(0, 6);//返回码
                            addLog(conn, "广银receiveCode:" + receiveCode, 1);
                            if (receiveCode == "100301") receiveListPay.Add(res);
                            if (receiveCode == "900101") receiveListLogin.Add(res);
                            if (receiveCode == "400101") receiveListSign.Add(res);
                        }
                    }
                    else if (r == 0)
                    {
                        // The client closed the connection: its session ends here.
                        string key = connection.RemoteEndPoint.ToString();
                        // Both dictionary entries are removed before the socket is closed, so
                        // CloseServer no longer reaches this session.
                        this.dic_ClientSocket.Remove(key);
                        this.dic_ClientThread.Remove(key);
                        connection.Close();
                        break;
                    }
                }
                catch (Exception Err)
                {
                    // Errors from unpacking, logging or a short reply are only logged, and the
                    // loop goes on to the next Receive.
                    addLog(conn, "广银ReceiveData失败:" + Err.Message, 1);
                }
            }

        }

        // Each reply the listening socket receives is kept in GYTSLog2, where SocketGkb waits for the answer to a sign-in or sign-up.
        private void LogReceived(string res)
        {
            ParameterList parameter = new ParameterList();
            parameter.addParameter("@ReturnMsg", SqlDbType.NVarChar, 0, res);
            // The reply goes in as a parameter. AddTime uses the database's getdate(), which is
            // the clock SocketGkb's two-minute window is checked against.
            DataSource.Execute(conn, "insert into GYTSLog2(ReturnMsg,AddTime) values(@ReturnMsg,getdate())", parameter);
        }

        public bool LoginGzBank(AuthApplyEntity entity)
        {
            // Returns true at once when the first org row has IsLogin "1". Otherwise it sends a
            // 900101 sign-in and waits for the reply through SocketGkb type 1. UpdateLogin marks
            // the house only when the code read from the reply is CT0I1000, and any other code
            // returns false.
            try
            {
                SystemParamValue spValue = new SystemParamValue();
                DataTable dt = GetOrgBankInfo(entity.HouseID);
                if (dt.Rows[0]["IsLogin"].ToString() == "1") return true;
                // Only fields 0 to 8 are filled. string.Join writes the unset null entries as
                // empty strings, so the message ends after field 8.
                string[] sendCode = new string[25];
                sendCode[0] = "900101";
                sendCode[1] = "1202";
                var ts = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
                string times = Math.Floor((DateTime.Now - ts).TotalMilliseconds).ToString();
                sendCode[2] = times.PadLeft(16, '0');
                sendCode[3] = entity.OrderDate.Replace("/", "");
                sendCode[4] = dt.Rows[0]["OrgNumber"].ToString().PadRight(12, ' ');
                // Entry 6 of parameter 30350067 fills the second 12-character field.
                sendCode[5] = spValue.getParamValue("30350067", "6").PadRight(12, ' ');
                sendCode[6] = "".PadRight(20, '0');
                sendCode[7] = "".PadRight(20, ' ');
                sendCode[8] = "".PadRight(8, ' ');


                addLog(conn, "广银签到原始报文:" + string.Join("", sendCode), 1);


                string ConnectIP = spValue.getParamValue("30350067", "3");
                string ConnectPort = spValue.getParamValue("30350067", "4");
                string jsonData = string.Join("", sendCode);
                string eMsg = jsonData;


                string key = spValue.getParamValue("30350067", "5");
                CFBSMsgUtil.KEY = key;
                CFBSMsgUtil.DEBUG = false;

                byte[] context = CFBSMsgUtil.packCfbsReqMsg(eMsg);
                if ( context != null)
                {
                    addLog(conn, "广银签到加密成功", 1);
                }


                string returnMsg = SocketGkb(context, ConnectIP, ConnectPort, 1);
                addLog(conn, "广银签到返回数据:" + returnMsg, 1);
                dbLog.LogMessage("广银签到返回数据:" + returnMsg);
                string backMsg = returnMsg;
                // The code is the 8 characters starting at index 98. An empty reply, which
                // SocketGkb returns on timeout, throws here and ends in false.
                string rspCodeNew = backMsg.Substring(98, 8).Trim();//新渠道编码
                if (rspCodeNew == "CT0I1000")
                {
                    UpdateLogin(entity.HouseID);
                }
                else
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                addLog(conn, "广银签到失败:" + ex.Message, 1);
                dbLog.LogMessage("广银签到失败:" + ex.Message);
                return false;
            }
        }


        /// <summary>
        /// This overload reads the org row from the given sub-database connection, uses today's
        /// date, and sends the sign-in directly on ClientSocket. It marks the house as signed in
        /// and returns true as soon as the send completes, without reading any reply.
        /// </summary>
        public bool LoginGzBank(string connString, string HouseID, string dbId)
        {
            try
            {
                SystemParamValue spValue = new SystemParamValue();
                DataTable dt = GetOrgBankInfoSub(connString, HouseID);
                if (dt.Rows[0]["IsLogin"].ToString() == "1") return true;
                string[] sendCode = new string[25];
                sendCode[0] = "900101";
                sendCode[1] = "1202";
                var ts = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
                string times = Math.Floor((DateTime.Now - ts).TotalMilliseconds).ToString();
                sendCode[2] = times.PadLeft(16, '0');
                sendCode[3] = DateTime.Now.ToString("yyyyMMdd");
                sendCode[4] = dt.Rows[0]["OrgNumber"].ToString().PadRight(12, ' ');
                sendCode[5] = spValue.getParamValue("30350067", "6").PadRight(12, ' ');
                sendCode[6] = "".PadRight(20, '0');
                sendCode[7] = "".PadRight(20, ' ');
                sendCode[8] = "".PadRight(8, ' ');


                addLog(conn, "广银签到原始报文:" + string.Join("", sendCode), 1);


                string ConnectIP = spValue.getParamValue("30350067", "3");
                string ConnectPort = spValue.getParamValue("30350067", "4");
                string jsonData = string.Join("", sendCode);
                string eMsg = jsonData;


                string key = spValue.getParamValue("30350067", "5");
                CFBSMsgUtil.KEY = key;
                CFBSMsgUtil.DEBUG = false;

                byte[] context = CFBSMsgUtil.packCfbsReqMsg(eMsg);
                if (context != null)
                {
                    addLog(conn, "广银签到加密成功", 1);
                }


                if (!IsSocketConnected(ClientSocket))
                {
                    ClientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp); //流套接字
                    ClientSocket.Connect(ConnectIP, PublicFuction.CNullToInt(ConnectPort));//连接
                    addLog(conn, "广银Socket连接:" + ConnectIP + ":" + ConnectPort, 1);
                }

                ClientSocket.Send(context);
                UpdateLoginSub(connString, HouseID);
                return true;
            }
            catch (Exception ex)
            {
                addLog(conn, "广银签到失败:" + ex.Message, 1);
                dbLog.LogMessage("广银签到失败:" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds the same sign-in text but does not send it. It stores the unpacked text in
        /// GyCPLog with RemittingID, type and IsCP set to 0, blocks the caller for 20 seconds, then
        /// marks the house as signed in and returns true.
        /// </summary>
        public bool LoginGzBank2(string connString, string HouseID, string dbId, string kftDetailID)
        {
            try
            {
                SystemParamValue spValue = new SystemParamValue();
                DataTable dt = GetOrgBankInfoSub(connString, HouseID);
                if (dt.Rows[0]["IsLogin"].ToString() == "1") return true;
                string[] sendCode = new string[25];
                sendCode[0] = "900101";
                sendCode[1] = "1202";
                var ts = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
                string times = Math.Floor((DateTime.Now - ts).TotalMilliseconds).ToString();
                sendCode[2] = times.PadLeft(16, '0');
                sendCode[3] = DateTime.Now.ToString("yyyyMMdd");
                sendCode[4] = dt.Rows[0]["OrgNumber"].ToString().PadRight(12, ' ');
                sendCode[5] = spValue.getParamValue("30350067", "6").PadRight(12, ' ');
                sendCode[6] = "".PadRight(20, '0');
                sendCode[7] = "".PadRight(20, ' ');
                sendCode[8] = "".PadRight(8, ' ');


                addLog(conn, "广银签到原始报文:" + string.Join("", sendCode), 1);


                string ConnectIP = spValue.getParamValue("30350067", "3");
                string ConnectPort = spValue.getParamValue("30350067", "4");
                string jsonData = string.Join("", sendCode);


                // dbId and kftDetailID are converted to Int64, so only digits reach the SQL. The
                // message text goes through EscapeSqlText.
                string sql = string.Format("insert into GyCPLog(DBID,EncodeMsg,KftDetailID,RemittingID,type,AddTime,IsCP) " + "  select {0},'{1}',{2},0,0,getdate(),0", PublicFuction.CNullToInt64(dbId), EscapeSqlText(jsonData), PublicFuction.CNullToInt64(kftDetailID));

                DataSource.Execute(conn, sql);
                Thread.Sleep(20000);
                UpdateLoginSub(connString, HouseID);
                return true;
            }
            catch (Exception ex)
            {
                addLog(conn, "广银签到失败:" + ex.Message, 1);
                dbLog.LogMessage("广银签到失败:" + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Tests the link with a zero-byte non-blocking send. Success or error 10035 counts as
        /// connected, any other SocketException counts as not connected, and the original blocking
        /// mode is always restored.
        /// </summary>
        private bool IsSocketConnected(Socket client)
        {
            if (client == null) return false;
            bool blockingState = client.Blocking;
            try
            {
                byte[] tmp = new byte[1];

                client.Blocking = false;
                client.Send(tmp, 0, SocketFlags.None);
                return true;
                //正常收发信息不会产生异常
            }
            catch (SocketException e)
            {
                int WouldBlock = 10035;//发送缓冲区已满，连接正常
                if (e.NativeErrorCode.Equals(WouldBlock))
                {
                    return true;
                }
                else
                    return false;
            }
            finally
            {
                client.Blocking = blockingState;
            }
        }
        public string SocketGkbByRunNo(byte[] bytes, string url, string port, int type,string runNo,int nIndex = 0)
        {
            // Sends on the shared socket, connecting first when needed, waits 500 ms, then checks
            // the queue chosen by type every 100 ms.
            string returnMessage = "";
            try
            {
                string ConnectIP = url;
                if (!IsSocketConnected(ClientSocket))
                {
                    ClientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp); //流套接字
                    ClientSocket.Connect(ConnectIP, PublicFuction.CNullToInt(port));//连接
                    addLog(conn, "广银Socket连接:" + ConnectIP + ":" + port, 1);
                }

                ClientSocket.Send(bytes);
                Thread.Sleep(500);
                bool flagForw = true;
                int polls = 0;
                while (flagForw)
                {
                    // With no matching reply within about ten seconds, the reply is empty, as in SocketGkb.
                    if (++polls > 100)
                    {
                        return returnMessage;
                    }
                    addLog(conn, "广银获取list开始:" + runNo, 1);
                    // Types 1 and 2 take the oldest queued sign-in or sign-up reply, whichever
                    // request it answers. Any other type looks for a payment reply carrying this
                    // run number.
                    if (type == 1)
                    {
                        if (receiveListLogin != null && receiveListLogin.Count > 0)
                        {
                            returnMessage = receiveListLogin[0];
                            receiveListLogin.Remove(receiveListLogin[0]);
                            flagForw = false;
                            return returnMessage;
                        }
                        else
                        {
                            Thread.Sleep(100);
                        }
                    }
                    else if (type == 2)
                    {
                        if (receiveListSign != null && receiveListSign.Count > 0)
                        {
                            returnMessage = receiveListSign[0];
                            receiveListSign.Remove(receiveListSign[0]);
                            flagForw = false;
                            return returnMessage;
                        }
                        else
                        {
                            Thread.Sleep(100);
                        }
                    }
                    else
                    {
                        if (receiveListPay != null && receiveListPay.Count > 0)
                        {
                            for (int i = 0; i < receiveListPay.Count; i++)
                            {
                                // Characters 10 to 25 must equal runNo, so runNo must be exactly
                                // 16 characters long, like the zero-padded timestamp field. A
                                // queued reply shorter than 26 characters throws, and the catch
                                // returns an empty string.
                                if (receiveListPay[i].Substring(10, 16) == runNo)//10到26是客户端
                                {
                                    returnMessage = receiveListPay[i];
                                    receiveListPay.Remove(receiveListPay[i]);
                                    flagForw = false;
                                    return returnMessage;
                                }
                            }
                        }
                        Thread.Sleep(100);
                    }
                }
                return returnMessage;
            }
            catch (Exception ex)
            {
                addLog(conn, "广银Socket获取数据错误:" + ex.Message, 1);
                dbLog.LogMessage("广银Socket获取数据错误:" + ex.Message);
                return returnMessage;
            }
        }

        public string SocketGkb(byte[] bytes, string url, string port, int type)
        {
            // Callers treat an empty string as no reply. That is what comes back on timeout, on
            // any error, and at once after the send for any type other than 1 or 2.
            string returnMessage = "";
            try
            {
                string ConnectIP = url;
                if (!IsSocketConnected(ClientSocket))
                {
                    ClientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp); //流套接字
                    ClientSocket.Connect(ConnectIP, PublicFuction.CNullToInt(port));//连接
                    addLog(conn, "广银Socket连接:" + ConnectIP + ":" + port, 1);
                }

                ClientSocket.Send(bytes);
                // Waits 2 seconds after sending. GYTSLog2 is then checked at most five times, with
                // 2 seconds between checks: fdSign goes 2, 3, 4, 5, 6, and the call returns after
                // the fifth miss, about 12 seconds in all.
                Thread.Sleep(2000);
                if (type == 1 || type == 2)
                {
                    int fdSign = 1;
                    while (true)
                    {
                        // Any stored reply starting with the sign-in or sign-up code and added in
                        // the last two minutes of database time counts; the first row returned is
                        // used.
                        string react = "select ReturnMsg from GYTSLog2 where ReturnMsg like '" + (type == 1 ? "900101" : "400101") + "%' and AddTime>=DATEADD(MINUTE,-2,GETDATE()) ";
                        DataTable dtReact = new DataTable();
                        DataSource.Query(conn, react, null, dtReact);
                        if (dtReact != null && dtReact.Rows.Count > 0)
                        {
                            return (PublicFuction.CNullToStr(dtReact.Rows[0][0]));
                        }
                        fdSign = fdSign + 1;
                        Thread.Sleep(2000);
                        if(fdSign==6)
                        {
                            return returnMessage;
                        }
                    }
                }

                return returnMessage;
            }
            catch (Exception ex)
            {
                addLog(conn, "广银Socket获取数据错误:" + ex.Message, 1);
                dbLog.LogMessage("广银Socket获取数据错误:" + ex.Message);
                return returnMessage;
            }
        }

        /// <summary>
        /// Writes one row per comma-separated house, all sharing the same OrderNo, JsonData and
        /// SendNo. DBID is "0" when GetSubHouseID finds no row. The VALUES list has no column
        /// names, so it depends on the table's column order, with GETDATE() in the fifth column.
        /// </summary>
        public void InsertSignData(string HouseID, string OrderNo, string JsonData, string SendNo = "")
        {
            //拼接成大库的数据
            string[] arr = HouseID.Split(',');
            for (int i = 0; i < arr.Length; i++)
            {
                //获取对应的DbID
                DataTable dtHouse = new ChargeDao().GetSubHouseID(arr[i]);
                string DBID = "0";
                if (dtHouse.Rows.Count > 0)
                {
                    DBID = PublicFuction.CNullToInt(dtHouse.Rows[0]["DBID"]).ToString();
                }
                string sql = string.Format("INSERT INTO Wygl_Charge_SignRecord VALUES('{0}','{1}','{2}','{3}',GETDATE(),'{4}')", EscapeSqlText(OrderNo), EscapeSqlText(arr[i]), EscapeSqlText(JsonData), DBID, EscapeSqlText(SendNo));
                // This insert and the query in GetSignData call DataSource without the conn that
                // the other queries pass.
                DataSource.Execute(sql);
            }
        }
        public DataTable GetSignData(string OrderNo)
        {
            DataTable dt = new DataTable();
            // One row comes back for each house signed under this OrderNo. The OrderNo is escaped
            // before it is placed in quotes.
            string sql = string.Format("SELECT OrderNo,HouseID,JsonData,DBID,SendNo FROM Wygl_Charge_SignRecord WHERE OrderNo = '{0}'", EscapeSqlText(OrderNo));
            DataSource.Query(sql, null, dt);
            return dt;
        }

    }
}
