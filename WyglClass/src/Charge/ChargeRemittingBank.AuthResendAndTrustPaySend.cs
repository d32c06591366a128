/*
 * Handles two kinds of work for direct debit: confirming a sign-up and resending its code, and
 * sending collection batches. The sign-up methods read the stored application JSON through
 * GetSignData, call a bank client, and return a result object whose ReturnCode is "0000", the
 * bank's own code, or "9999". The TrustPaySend methods read settings from SystemParamValue, load a
 * batch master (table 0) and detail (table 1), and pick the sub-database connection from the
 * master DBID. They hand the bank calls to thread-pool actions through BeginInvoke, and those
 * actions write Charge_KftHttpRequestLog rows and detail and batch status after the caller already
 * has "发送成功".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;
using BelleRia.Ado;
using BelleRia.Base;
using SzfsWebserviceV2Api.Entity;
using Newtonsoft.Json;
using System.Net;
using System.Data.SqlClient;
using System.Data;
using BelleRia;
using sdk_cop;
using com.abc.trustpay.client;
using BelleRia.Log;
using Newtonsoft.Json.Linq;
using BelleRia.Tools;

namespace WyglClass.Charge
{
    public partial class ChargeRemittingBank : PaginationQuery
    {
        /// <summary>
        /// Confirms a pending ICBC direct-debit sign-up with the SMS code the customer entered.
        /// Every failure, including a missing sign-up row or an unparsable date, comes back as
        /// ReturnCode "9999" with the exception message.
        /// </summary>
        public AuthConfirmEntityRet AuthConfirmICBC(string entityString)
        {
            // ret is created outside the try so the catch can fill in the same object. A failure
            // after some fields are set leaves those fields in place and changes only ReturnCode
            // and ErrorMessage.
            AuthConfirmEntityRet ret = new AuthConfirmEntityRet();
            try
            {
                // Only OrderNo and VerifyCode are read from the caller's JSON. Everything else
                // sent to the bank comes from the stored sign-up row.
                AuthConfirmEntity authCofirmEntity = JsonConvert.DeserializeObject<AuthConfirmEntity>(entityString);
                string Bank = "";
                //先调用查询订单是否已经标记成功
                String SignNo = UpdateSignBank(authCofirmEntity.OrderNo, "", out Bank, "", "", "");
                // An order that is already confirmed gets the stored sign number and bank back
                // without calling the bank again, so repeating a confirmation is harmless.
                if (!String.IsNullOrEmpty(SignNo))
                {
                    ret.ReturnCode = "0000";
                    ret.ErrorMessage = "";
                    ret.OrderNo = authCofirmEntity.OrderNo;
                    ret.TrxType = "";
                    ret.AgentSignNo = SignNo;
                    ret.WithholdingUnit = Bank;
                    return ret;
                }
                // Settings come from parameter group "30350066". Entry 10 feeds the client's url
                // argument, 6 its key and 8 its secret path; 5 becomes project_id and 9 the
                // service URL. None is checked for empty before the client is built, unlike in
                // TrustPaySend3, which reads entries 1 to 4 of the same group.
                SystemParamValue spv = new SystemParamValue();
                string url = PublicFuction.CNullToStr(spv.getParamValue("30350066", "10"));
                string prjID = PublicFuction.CNullToStr(spv.getParamValue("30350066", "5"));
                string key = PublicFuction.CNullToStr(spv.getParamValue("30350066", "6"));
                string sendNo = PublicFuction.CNullToStr(spv.getParamValue("30350066", "9"));
                string secretPath = PublicFuction.CNullToStr(spv.getParamValue("30350066", "8"));
                // A GUID without dashes is exactly 32 hex characters, so Substring(0, 32) keeps
                // all of it. This value is the per-request serial passed to execute.
                string inGuid = Guid.NewGuid().ToString().Replace("-", "").Substring(0, 32);//入參請求序列流水號
                // The first 16 hex characters of a new GUID become the customer code (busi_code).
                // Only a successful call stores it as the sign number.
                String agentSignNo =Guid.NewGuid().ToString().Replace("-", "").Substring(0, 16);
                // The log line is written before the bank call, so it records a generated customer
                // code even when the confirmation fails and that code is never stored.
                addLog(conn, "工行签约确认接口，订单号：" + authCofirmEntity.OrderNo + ",客户编码:" + agentSignNo, 1);
                //查询对于的数据
                DataTable dt = new DataTable();
                // GetSignData returns the rows saved for this order. Column JsonData holds a
                // serialized AuthApplyEntity, and column SendNo is passed to the bank as send_no
                // below.
                dt = GetSignData(authCofirmEntity.OrderNo);
                // Assumes at least one sign-up row. On an empty table this throws, and the outer
                // catch turns it into "9999".
                string jsonData = dt.Rows[0]["JsonData"].ToString();

                    // Card number, account name, mobile, certificate number and InvaidDate are
                    // taken from this stored application. A repeated confirmation therefore sends
                    // the same account details and differs only in VerifyCode and the generated
                    // codes.
                    AuthApplyEntity authApplyEntity = JsonConvert.DeserializeObject<AuthApplyEntity>(jsonData);


                    // A new client is built for each call from the settings read above, with RSA2
                    // as the sign type.
                    DefaultIcbcClient client = new DefaultIcbcClient(url, IcbcConstants.SIGN_TYPE_RSA2, key, secretPath);
                    PersonalSignVersifyRequestV2 request = new PersonalSignVersifyRequestV2();
                    PersonalSignVersifyRequestV2.PersonalSignVersifyRequestV2Biz biz = new PersonalSignVersifyRequestV2.PersonalSignVersifyRequestV2Biz();
                    request.setNotifyUrl("");//回调URL
                    // The service URL here is parameter entry 9, held in a variable named sendNo.
                    // It is not the send_no field set on biz further down, which comes from the
                    // SendNo column of the sign-up row.
                    request.setServiceUrl(sendNo);
                    // deal_flag, bank_no and id_type are fixed literals and are sent unchanged on
                    // every confirmation.
                    biz.setdeal_flag("0");
                    biz.setproject_id(prjID);
                    biz.setbusi_code(agentSignNo);
                    biz.setbank_no("102");
                    biz.setacct_no(authApplyEntity.CardNo);
                    biz.setacct_name(authApplyEntity.AccName);
                    biz.setmobile(authApplyEntity.MobileNo);
                    biz.setverify_code(authCofirmEntity.VerifyCode);
                    // send_no must be the value stored when the code was sent, so the bank can
                    // match this confirmation to that SMS.
                    biz.setsend_no(dt.Rows[0]["SendNo"].ToString());
                    biz.setid_type("0");
                    biz.setid_no(authApplyEntity.CertificateNo);
                    // InvaidDate must parse with DateTime.Parse, or the call fails with "9999".
                    // The interface takes only the yyyy-MM-dd form.
                    biz.setprt_enddate(DateTime.Parse(authApplyEntity.InvaidDate).ToString("yyyy-MM-dd"));//新签约据确认接口要求这个日期格式

                    request.setBizContent(biz);//入参对象
                    // execute sends the signed request with inGuid as the request serial. The cast
                    // requires the returned object to be a PersonalSignVersifyResponseV2. Any
                    // other type throws InvalidCastException and ends in the catch.
                    PersonalSignVersifyResponseV2 response = (PersonalSignVersifyResponseV2)client.execute(request, inGuid);  //调用execute
                    // A return code of 0 means success. Any other number is passed back as the
                    // ReturnCode string.
                    if (response.getReturnCode() == 0)//成功
                    {
                        ret.ReturnCode = "0000";
                        ret.ErrorMessage = response.getReturnMsg();
                        ret.OrderNo = authCofirmEntity.OrderNo;
                        ret.TrxType = "";
                        // The generated 16-character code becomes AgentSignNo and is then handed
                        // to UpdateSignBank, whose return value and Bank output are ignored here.
                        // WithholdingUnit stays unset on this path, while the already-confirmed
                        // path above fills it from Bank.
                        ret.AgentSignNo = agentSignNo;
                        //调用登记接口
                        UpdateSignBank(authCofirmEntity.OrderNo, ret.AgentSignNo, out Bank, "", "", "");
                    }
                    else
                    {
                        // On a non-zero code only ReturnCode and ErrorMessage are set, so a code
                        // of 1234 comes back as the string "1234". The generated customer code is
                        // dropped, and the next attempt sends a different busi_code.
                        ret.ReturnCode = response.getReturnCode().ToString();
                        ret.ErrorMessage = response.getReturnMsg();
                    }
                return ret;

            }
            catch (Exception ex)
            {
                // This catch also covers the registration call after a successful answer. If
                // UpdateSignBank throws there, the "0000" already in ret is replaced by "9999",
                // while OrderNo and AgentSignNo keep their values.
                ret.ReturnCode = "9999";
                ret.ErrorMessage = ex.Message;
                return ret;
            }
        }

        /// <summary>
        /// Chooses the resend path by the SignType stored in the sign-up JSON: "1" goes to ABC and
        /// "3" goes to ICBC.
        /// </summary>
        public AuthResendEntityRet AuthResend(string entityString)
        {
            AuthResendEntityRet ret = new AuthResendEntityRet();
            // AuthResend has no try. Malformed JSON in entityString, or an exception from
            // GetSignData or from parsing the stored JsonData, reaches the caller instead of
            // becoming "9999".
            AuthResendEntity authResReq = JsonConvert.DeserializeObject<AuthResendEntity>(entityString);

            //需要根据OrderNo获取表绑定的银行类型，根据银行类型调用不同的解款接口
            DataTable dt = new DataTable();
            // The sign-up row is read here only to choose a path. The chosen method parses
            // entityString again and reads the same row a second time.
            dt = GetSignData(authResReq.OrderNo);
            // With any other SignType the returned object is left unset, with no ReturnCode. Only
            // a missing row gives "9999".
            if (dt.Rows.Count > 0)
            {
                string jsonData = dt.Rows[0]["JsonData"].ToString();

                AuthApplyEntity authApplyEntity = JsonConvert.DeserializeObject<AuthApplyEntity>(jsonData);

                if (authApplyEntity.SignType == "1")//农行
                {
                    ret = AuthResendABC(entityString);
                }

                else if (authApplyEntity.SignType == "3")//工行
                {
                    ret = AuthResendICBC(entityString);
                }
            }
            else
            {
                ret.ReturnCode = "9999";
                ret.ErrorMessage = "未找到签约数据";
            }

            return ret;

        }


        /// <summary>
        /// Sends the resend request through QuickAgentSignResendReq with the order number and, when
        /// a sign-up row is found, the stored card number. The response's ReturnCode and
        /// ErrorMessage are passed back as they are. Any exception becomes "9999" with its message.
        /// </summary>
        public AuthResendEntityRet AuthResendABC(string entityString)
        {
            AuthResendEntityRet ret = new AuthResendEntityRet();
            try
            {
                AuthResendEntity authResReq = JsonConvert.DeserializeObject<AuthResendEntity>(entityString);

                //接受 订单号
                com.abc.trustpay.client.ebus.QuickAgentSignResendReq req = new com.abc.trustpay.client.ebus.QuickAgentSignResendReq();

                //填充订单信息
                req.dicRequest.Add("OrderNo", authResReq.OrderNo);

                //查询对于的数据
                DataTable dt = new DataTable();
                dt = GetSignData(authResReq.OrderNo);
                // CardNo is added only when sign-up data exists. Without it the request is still
                // posted with just the order number.
                if (dt.Rows.Count > 0)
                {
                    string jsonData = dt.Rows[0]["JsonData"].ToString();

                    AuthApplyEntity authApplyEntity = JsonConvert.DeserializeObject<AuthApplyEntity>(jsonData);
                    req.dicRequest.Add("CardNo", authApplyEntity.CardNo);
                }
                // postJSONRequest sends the filled dicRequest and returns a JSON object. The
                // values below are read from it by key name.
                JSON json = req.postJSONRequest();
                string ReturnCode = json.GetKeyValue("ReturnCode");
                string ErrorMessage = json.GetKeyValue("ErrorMessage");

                // Only "0000" counts as success. Only then are OrderNo, TrxType and CardNo copied
                // from the response.
                if (ReturnCode.Equals("0000"))
                {
                    ret.ReturnCode = ReturnCode;
                    ret.ErrorMessage = ErrorMessage;
                    ret.OrderNo = json.GetKeyValue("OrderNo");
                    ret.TrxType = json.GetKeyValue("TrxType");
                    ret.CardNo = json.GetKeyValue("CardNo");
                }
                else
                {
                    // A non-"0000" answer returns only the code and message. OrderNo, TrxType and
                    // CardNo stay unset.
                    ret.ReturnCode = ReturnCode;
                    ret.ErrorMessage = ErrorMessage;
                }
                return ret;

            }

            catch (Exception ex)
            {
                // The catch spans parsing the input, the sign-data lookup and the post, so a
                // failure in any of them gives "9999".
                ret.ReturnCode = "9999";
                ret.ErrorMessage = ex.Message;
                return ret;
            }

        }

        /// <summary>
        /// Asks ICBC to send the verification code again, using the PersonalSignVersify V1 request
        /// with trx_type "01".
        /// </summary>
        public AuthResendEntityRet AuthResendICBC(string entityString)
        {
            AuthResendEntityRet ret = new AuthResendEntityRet();
            // Unlike AuthResendABC, parsing entityString and reading the sign-up row happen
            // outside any try, so a failure there throws to the caller.
            AuthResendEntity authResReq = JsonConvert.DeserializeObject<AuthResendEntity>(entityString);

            //查询对于的数据
            DataTable dt = new DataTable();
            dt = GetSignData(authResReq.OrderNo);
            if (dt.Rows.Count > 0)
            {
                string jsonData = dt.Rows[0]["JsonData"].ToString();

                AuthApplyEntity authApplyEntity = JsonConvert.DeserializeObject<AuthApplyEntity>(jsonData);
                // The try starts after the stored JSON is parsed. From here on, a failure in
                // settings, client building or the call gives "9999".
                try
                {
                    SystemParamValue spv = new SystemParamValue();
                    string url = PublicFuction.CNullToStr(spv.getParamValue("30350066", "10"));
                    string prjID = PublicFuction.CNullToStr(spv.getParamValue("30350066", "5"));
                    string key = PublicFuction.CNullToStr(spv.getParamValue("30350066", "6"));
                    // This service URL comes from parameter entry 7. The confirmation call reads
                    // entry 9 instead.
                    string sendNo = PublicFuction.CNullToStr(spv.getParamValue("30350066", "7"));
                    string secretPath = PublicFuction.CNullToStr(spv.getParamValue("30350066", "8"));
                    // inGuid is both the request serial passed to execute and, on success, the
                    // OrderNo returned to the caller.
                    string inGuid = Guid.NewGuid().ToString().Replace("-", "").Substring(0, 32);////入參請求序列流水號

                    DefaultIcbcClient client = new DefaultIcbcClient(url, IcbcConstants.SIGN_TYPE_RSA2, key, secretPath);
                    // The resend uses the V1 request, which carries account, identity, trx_type
                    // "01" and project ID but no verify code or send_no, unlike the V2
                    // confirmation in AuthConfirmICBC.
                    PersonalSignVersifyRequestV1 request = new PersonalSignVersifyRequestV1();
                    PersonalSignVersifyRequestV1.PersonalSignVersifyRequestV1Biz biz = new PersonalSignVersifyRequestV1.PersonalSignVersifyRequestV1Biz();
                    request.setNotifyUrl("");//回调URL
                    request.setServiceUrl(sendNo);//正式
                    biz.setMobile(authApplyEntity.MobileNo);//正式
                    biz.setAcct_name(authApplyEntity.AccName);//正式
                    biz.setAcct_no(authApplyEntity.CardNo);//正式
                    biz.setId_type("0");//正式
                    biz.setId_no(authApplyEntity.CertificateNo);//正式
                    biz.setTrx_type("01");//确认签约
                    biz.setProject_id(prjID);//正式
                    request.setBizContent(biz);//入参对象
                    // As in AuthConfirmICBC, a response of another type throws on the cast and is
                    // caught below as "9999".
                    PersonalSignVersifyResponseV1 response = (PersonalSignVersifyResponseV1)client.execute(request, inGuid);  //调用execute
                    if (response.getReturnCode() == 0)//成功
                    {
                        ret.ReturnCode = "0000";
                        ret.ErrorMessage = response.getReturnMsg();
                        // OrderNo carries back the request serial of this call, not the caller's
                        // order number.
                        ret.OrderNo = inGuid;
                    }
                    else
                    {
                        // A non-zero code is passed back as its decimal string, and OrderNo is
                        // left unset.
                        ret.ReturnCode = response.getReturnCode().ToString();
                        ret.ErrorMessage = response.getReturnMsg();
                    }


                    return ret;

                }

                catch (Exception ex)
                {
                    ret.ReturnCode = "9999";
                    ret.ErrorMessage = ex.Message;
                    return ret;
                }
            }
            // Reached only when no sign-up row exists for the order.
            ret.ReturnCode = "9999";
            ret.ErrorMessage = "未找到签约数据";
            return ret;

        }

        /// <summary>
        /// Sends an ICBC collection batch one detail row at a time. The three checks below return a
        /// message before anything is sent if URL, system number or key is unset.
        /// </summary>
        public string TrustPaySend3(long ID)
        {
            // These four settings use the getParamValue overload that takes conn and read entries
            // 1 to 4 of group "30350066". The sign-up methods read entries 5 to 10 of the same
            // group without conn.
            SystemParamValue spv = new SystemParamValue();
            string url = PublicFuction.CNullToStr(spv.getParamValue(conn, "30350066", "1"));
            string sysID = PublicFuction.CNullToStr(spv.getParamValue(conn, "30350066", "2"));
            string key = PublicFuction.CNullToStr(spv.getParamValue(conn, "30350066", "3"));
            // The port, entry 4, is not checked, so an empty value reaches login unchanged.
            string port = PublicFuction.CNullToStr(spv.getParamValue(conn, "30350066", "4"));
            if (url == "")
            {
                return "工行托收接口地址未配置，参数【30350066】";
            }
            if (sysID == "")
            {
                return "工行托收系统号未配置，参数【30350066】";
            }
            if (key == "")
            {
                return "工行托收MD5key未配置，参数【30350066】";
            }
            // The method returns "发送成功" as soon as the rows are dispatched. Each row's real
            // outcome is written to the request log and the detail status in the background.
            string s = "发送成功";

            List<BatchTrnDetailEntity> ls = new List<BatchTrnDetailEntity>();
            // If the DataSet is null, has no tables, or either table has no rows, nothing is sent
            // or logged and the method still returns "发送成功".
            DataSet ds = SearchBatchAcpDetail(ID);
            if (null != ds)
            {
                if (ds.Tables.Count > 0)
                {
                    DataTable dtdetail = ds.Tables[1];
                    // Table 0 holds the batch master (DBID, BatNo) and table 1 holds the detail
                    // rows. Both must have rows or nothing is sent.
                    DataTable dtMaster = ds.Tables[0];
                    if (dtdetail.Rows.Count > 0 && dtMaster.Rows.Count > 0)
                    {
                        string dbid = PublicFuction.CNullToStr(dtMaster.Rows[0]["DBID"]);
                        // Result and status writes go to the sub-database chosen by the batch
                        // DBID, not to the default connection.
                        var connString = SubConnStringRouteByDBID(dbid);

                        for (int i = 0; i < dtdetail.Rows.Count; i++)
                        {
                            // dr is declared inside the loop, so each background action keeps its
                            // own row.
                            var dr = dtdetail.Rows[i];
                            // BatNo is read from the master row on each pass and is the same for
                            // all rows. Here it goes only to stmtid and to the log's batchid.
                            var bst = PublicFuction.CNullToStr(dtMaster.Rows[0]["BatNo"]);
                            Action a = () =>
                            {
                                // A fresh HttpHelper is created inside the action, so rows running
                                // at the same time do not share one helper.
                                HttpHelper h = new HttpHelper();
                                BatchTrnDetailEntity bte = new BatchTrnDetailEntity();
                                // The detail row supplies the agreement code, account, account
                                // name and amount. transeq carries the detail row ID and stmtid
                                // the batch number.
                                bte.agmtno = PublicFuction.CNullToStr(dr["AUTHORITYCODE"]);
                                bte.accno = PublicFuction.CNullToStr(dr["PaymentBankAccount"]);
                                bte.accname = PublicFuction.CNullToStr(dr["PaymentAccountName"]);
                                bte.amount = PublicFuction.CNullToStr(dr["RemittingBankMoney"]);
                                bte.transeq = PublicFuction.CNullToStr(dr["ID"]);
                                bte.stmtid = bst;
                                // Each row logs in separately, so every request carries fresh
                                // session parameters.
                                bte.sessionParams = h.login(url, sysID, key, port);
                                // The try starts after login, so an exception from login ends the
                                // action with no log row and no status write.
                                try
                                {
                                    // batchTRNDetail returns an object whose respid and respmsg
                                    // feed both the log row and the status remark.
                                    var resp = h.batchTRNDetail(bte);
                                    //调用返回增加接口LOG
                                    string sql = "Insert Into Charge_KftHttpRequestLog (ID,KftID,ReqUrl,ReqContent,RespContent,Remark,RESPCODE,RESPDESC,CreatTime,BATCHID) Values " +
                                        " (SEQ_Charge_KftHttpRequestLog.nextval,@ID,@ReqUrl,@Content,@RespContent,@Remark,@Code,@Desc,getdate(),@batchid)";
                                    try
                                    {
                                        BelleRia.Base.ParameterList pl = new BelleRia.Base.ParameterList();
                                        // @ID is the batch ID, stored in column KftID, so all log
                                        // rows of one batch share KftID. The row's own ID comes
                                        // from the sequence in the SQL. On this path ReqUrl and
                                        // ReqContent are stored as NULL and RespContent as empty.
                                        pl.addParameter("@ID", SqlDbType.BigInt, 0, ID);
                                        pl.addParameter("@ReqUrl", SqlDbType.NVarChar, 0, DBNull.Value);
                                        pl.addParameter("@Content", SqlDbType.NVarChar, 0, DBNull.Value);
                                        pl.addParameter("@RespContent", SqlDbType.NVarChar, 0, "");
                                        pl.addParameter("@batchid", SqlDbType.NVarChar, 0, bst);
                                        pl.addParameter("@Remark", SqlDbType.NVarChar, 0, resp.respmsg);
                                        pl.addParameter("@Code", SqlDbType.NVarChar, 0, resp.respid);
                                        pl.addParameter("@Desc", SqlDbType.NVarChar, 0, resp.respmsg);

                                        BelleRia.Base.ReturnCode trc3 = new BelleRia.Base.ReturnCode();
                                        // The insert goes to the routed sub-database. A failure to
                                        // save is only logged through addLog and does not stop the
                                        // status writes that follow.
                                        SqlConnection saveconn = new SqlConnection(connString);
                                        trc3 = BelleRia.DataSource.Execute(saveconn, sql, pl);
                                        saveconn.Close();
                                    }
                                    catch (System.Exception ex)
                                    { addLog("保存HTTP请求出错:" + ex.Message, 0); }

                                    // KStatus 1 is written with the bank message after a completed
                                    // call. Any exception writes KStatus 0 with the exception
                                    // text.
                                    TrustPayFail3(connString, ID, resp.respmsg, 1);
                                    SetFail(ID, connString);

                                }
                                catch (Exception ex)
                                {
                                    // Any exception from batchTRNDetail or from reading resp lands
                                    // here and writes KStatus 0 with the exception text.
                                    TrustPayFail3(connString, ID, ex.Message, 0);
                                    SetFail(ID, connString);
                                }

                            };
                            // BeginInvoke runs each row on a thread-pool thread, and no caller
                            // waits for it. Rows can finish in any order.
                            a.BeginInvoke(null, null);
                        }
                    }
                }
            }
            return s;
        }

        /// <summary>
        /// Sends a CCB collection batch. Each detail row is passed as query-string fields on a POST
        /// with no body.
        /// </summary>
        public string TrustPaySend2(long ID)
        {
            SystemParamValue spv = new SystemParamValue();
            // The URL is entry 5 of group "30350068" and is read without CNullToStr, unlike the
            // other settings in this file.
            string url = spv.getParamValue("30350068", "5");
            // Only the URL is required here. A blank URL returns the message before any row is
            // sent.
            if (url == "")
            {
                return "建行托收接口地址未配置，参数【30350068】";
            }
            string s = "发送成功";

            // As in TrustPaySend3, a null or empty batch sends nothing and still returns "发送成功".
            DataSet ds = SearchBatchAcpDetail(ID);
            if (null != ds)
            {
                if (ds.Tables.Count > 0)
                {
                    DataTable dtdetail = ds.Tables[1];
                    DataTable dtMaster = ds.Tables[0];
                    if (dtdetail.Rows.Count > 0 && dtMaster.Rows.Count > 0)
                    {
                        string dbid = PublicFuction.CNullToStr(dtMaster.Rows[0]["DBID"]);
                        var connString = SubConnStringRouteByDBID(dbid);

                        for (int i = 0; i < dtdetail.Rows.Count; i++)
                        {
                            var dr = dtdetail.Rows[i];
                            var bst = PublicFuction.CNullToStr(dtMaster.Rows[0]["BatNo"]);
                            // rowUrl is declared inside the loop, so each action appends the query
                            // string to its own copy of the base URL exactly once.
                            string rowUrl = url;
                            Action a = () =>
                            {
                                try
                                {
                                    HttpHelper h = new HttpHelper();
                                    // The query carries 18 detail columns followed by the batch
                                    // number, in this order. For a detail row with ID 42 in batch
                                    // B1 the tail reads "&ID=42&batno=B1".
                                    rowUrl = rowUrl + "?ACCNO=" + PublicFuction.CNullToStr(dr["PaymentBankAccount"])
                                                               + "&PaymentBankName=" + PublicFuction.CNullToStr(dr["PaymentBankName"])
                                                               + "&PaymentLinkNumber=" + PublicFuction.CNullToStr(dr["PaymentLinkNumber"])
                                                               + "&PaymentAccountName=" + PublicFuction.CNullToStr(dr["PaymentAccountName"])
                                                               + "&RemittingBankMoney=" + PublicFuction.CNullToStr(dr["RemittingBankMoney"])
                                                               + "&PaymentReceivablesDate=" + PublicFuction.CNullToStr(dr["PaymentReceivablesDate"])
                                                               + "&PaymentMoney=" + PublicFuction.CNullToStr(dr["PaymentMoney"])
                                                               + "&RemittingBankDate=" + PublicFuction.CNullToStr(dr["RemittingBankDate"])
                                                               + "&PaymentCustomerID=" + PublicFuction.CNullToStr(dr["PaymentCustomerID"])
                                                               + "&PaymentCustomerName=" + PublicFuction.CNullToStr(dr["PaymentCustomerName"])
                                                               + "&PaymentHouseID=" + PublicFuction.CNullToStr(dr["PaymentHouseID"])
                                                               + "&PaymentHouseName=" + PublicFuction.CNullToStr(dr["PaymentHouseName"])
                                                               + "&PrecinctID=" + PublicFuction.CNullToStr(dr["PrecinctID"])
                                                               + "&PrecinctName=" + PublicFuction.CNullToStr(dr["PrecinctName"])
                                                               + "&AUTHORITYCODE=" + PublicFuction.CNullToStr(dr["AUTHORITYCODE"])
                                                               + "&ContractNo=" + PublicFuction.CNullToStr(dr["ContractNo"])
                                                               + "&ChargeItem=" + PublicFuction.CNullToStr(dr["ChargeItem"])
                                                               + "&ID=" + PublicFuction.CNullToStr(dr["ID"]) + "&batno=" + bst;

                                    // The POST has no body, so every value travels in the query
                                    // string. The response stream is read whole as UTF-8.
                                    HttpWebResponse response = h.Post(rowUrl, null, "application/json;charset=utf-8", null);
                                    System.IO.StreamReader sr = new System.IO.StreamReader(response.GetResponseStream(), Encoding.GetEncoding("utf-8"));
                                    string respost = sr.ReadToEnd();
                                    // The raw reply is logged next, before it is parsed, so it is
                                    // kept even when parsing fails.
                                    response.Close();

                                    //调用返回增加接口LOG
                                    addLog("建行托收返回:" + respost, 0);
                                    // The response must be JSON with respid and respmsg. Otherwise
                                    // the catch below marks the batch failed with the exception
                                    // text.
                                    BatchTrnReturnEntity resp = JsonConvert.DeserializeObject<BatchTrnReturnEntity>(respost);
                                    // This log row stores the full URL with its query string and
                                    // the raw reply, so the log shows exactly which values were
                                    // sent for the row.
                                    string sql = "Insert Into Charge_KftHttpRequestLog (ID,KftID,ReqUrl,ReqContent,RespContent,Remark,RESPCODE,RESPDESC,CreatTime,batchid) Values " +
                                       " (SEQ_Charge_KftHttpRequestLog.nextval,@ID,@ReqUrl,@Content,@RespContent,@Remark,@Code,@Desc,getdate(),@batchid)";
                                    try
                                    {
                                        BelleRia.Base.ParameterList pl = new BelleRia.Base.ParameterList();
                                        pl.addParameter("@ID", SqlDbType.BigInt, 0, ID);
                                        pl.addParameter("@ReqUrl", SqlDbType.NVarChar, 0, rowUrl);
                                        pl.addParameter("@Content", SqlDbType.NVarChar, 0, "");
                                        pl.addParameter("@RespContent", SqlDbType.NVarChar, 0, respost);
                                        pl.addParameter("@batchid", SqlDbType.NVarChar, 0, bst);
                                        pl.addParameter("@Remark", SqlDbType.NVarChar, 0, resp.respmsg);
                                        pl.addParameter("@Code", SqlDbType.NVarChar, 0, resp.respid);
                                        pl.addParameter("@Desc", SqlDbType.NVarChar, 0, resp.respmsg);

                                        BelleRia.Base.ReturnCode trc3 = new BelleRia.Base.ReturnCode();
                                        SqlConnection saveconn = new SqlConnection(connString);
                                        trc3 = BelleRia.DataSource.Execute(saveconn, sql, pl);
                                        saveconn.Close();
                                    }
                                    catch (System.Exception ex)
                                    { addLog("保存HTTP请求出错:" + ex.Message, 0); }

                                    // respid "00" means success and writes KStatus 1. Anything
                                    // else writes KStatus 0.
                                    if (resp.respid == "00")//成功
                                    {
                                        TrustPayFail3(connString, ID, resp.respmsg, 1);
                                        SetFail(ID, connString);
                                    }
                                    else
                                    {
                                        TrustPayFail3(connString, ID, resp.respmsg, 0);
                                        SetFail(ID, connString);
                                    }
                                    sr.Close();
                                }
                                catch (Exception ex)
                                {
                                    // A failed post, read or parse also writes KStatus 0, with the
                                    // exception text as the remark.
                                    TrustPayFail3(connString, ID, ex.Message, 0);
                                    SetFail(ID, connString);
                                }

                            };
                            a.BeginInvoke(null, null);
                        }
                    }
                }
            }
            return s;

        }
        //发送批量托收入账          
        public string TrustPaySend4(long ID)
        {
            SystemParamValue spv = new SystemParamValue();
            // Group "30350067" supplies the URL (entry 3), the key (entry 5) and the port (entry
            // 4). Only the URL and the key are checked.
            string url = PublicFuction.CNullToStr(spv.getParamValue(conn, "30350067", "3"));
            string key = PublicFuction.CNullToStr(spv.getParamValue(conn, "30350067", "5"));
            string port = PublicFuction.CNullToStr(spv.getParamValue(conn, "30350067", "4"));
            if (url == "")
            {
                return "广银托收接口地址未配置，参数【30350067】";
            }
            if (key == "")
            {
                return "广银托收密钥未配置，参数【30350067】";
            }
            string s = "发送成功";
            //记录入账发送人ID
            string updatesql = "update Wygl_Charge_KftRemittingBank set CreateUserID=" + BelleRia.Ado.SystemUsers.UserID + " where ID=" + PublicFuction.CNullToStr(ID);
            BelleRia.DataSource.Execute(updatesql, null);

            DataSet ds = SearchBatchAcpDetail(ID);
            if (null != ds)
            {
                if (null != ds && ds.Tables.Count > 0)
                {
                    // nIndex is declared once, outside the loop, and is set to 1 only on the first
                    // pass.
                    int nIndex = 0;
                    DataTable dtdetail = ds.Tables[1];
                    DataTable dtMaster = ds.Tables[0];
                    if (dtdetail.Rows.Count > 0 && dtMaster.Rows.Count > 0)
                    {
                        string dbid = PublicFuction.CNullToStr(dtMaster.Rows[0]["DBID"]);
                        var connString = SubConnStringRouteByDBID(dbid);
                        for (int i = 0; i < dtdetail.Rows.Count; i++)
                        {
                            var dr = dtdetail.Rows[i];
                            var bst = PublicFuction.CNullToStr(dtMaster.Rows[0]["BatNo"]);

                            //连续两次初始化建立交易 为了是第一次建立完成后活动第二次才发送
                            if (i == 0) nIndex = 1; else nIndex = 0;
                            // k copies i so each action keeps its own row index, because a
                            // for-loop variable is one variable shared by all passes. rowUrl is
                            // likewise a fresh copy of the base URL.
                            int k = i; string rowUrl = url;
                            Action a = () =>
                            {
                                HttpHelper h = new HttpHelper();
                                // The query is the same as in TrustPaySend2 with dbid added at the
                                // end, giving 20 fields.
                                rowUrl = rowUrl + "?ACCNO=" + PublicFuction.CNullToStr(dr["PaymentBankAccount"])
                                                           + "&PaymentBankName=" + PublicFuction.CNullToStr(dr["PaymentBankName"])
                                                           + "&PaymentLinkNumber=" + PublicFuction.CNullToStr(dr["PaymentLinkNumber"])
                                                           + "&PaymentAccountName=" + PublicFuction.CNullToStr(dr["PaymentAccountName"])
                                                           + "&RemittingBankMoney=" + PublicFuction.CNullToStr(dr["RemittingBankMoney"])
                                                           + "&PaymentReceivablesDate=" + PublicFuction.CNullToStr(dr["PaymentReceivablesDate"])
                                                           + "&PaymentMoney=" + PublicFuction.CNullToStr(dr["PaymentMoney"])
                                                           + "&RemittingBankDate=" + PublicFuction.CNullToStr(dr["RemittingBankDate"])
                                                           + "&PaymentCustomerID=" + PublicFuction.CNullToStr(dr["PaymentCustomerID"])
                                                           + "&PaymentCustomerName=" + PublicFuction.CNullToStr(dr["PaymentCustomerName"])
                                                           + "&PaymentHouseID=" + PublicFuction.CNullToStr(dr["PaymentHouseID"])
                                                           + "&PaymentHouseName=" + PublicFuction.CNullToStr(dr["PaymentHouseName"])
                                                           + "&PrecinctID=" + PublicFuction.CNullToStr(dr["PrecinctID"])
                                                           + "&PrecinctName=" + PublicFuction.CNullToStr(dr["PrecinctName"])
                                                           + "&AUTHORITYCODE=" + PublicFuction.CNullToStr(dr["AUTHORITYCODE"])
                                                           + "&ContractNo=" + PublicFuction.CNullToStr(dr["ContractNo"])
                                                           + "&ChargeItem=" + PublicFuction.CNullToStr(dr["ChargeItem"])
                                                           + "&ID=" + PublicFuction.CNullToStr(dr["ID"]) + "&batno=" + bst+"&dbid="+dbid;
                                // Only row 0 posts the Pay2 request and writes status, and only
                                // row 1 can take the connection branch below. Rows with index 2 or
                                // more build their URL and send nothing.
                                if (k == 0)
                                {
                                    // This path swaps the configured withhold endpoint for the
                                    // Pay2 endpoint, so the URL must contain
                                    // "dstnormalcharge/startWithhold" for the swap to take effect.
                                    rowUrl = rowUrl.Replace("dstnormalcharge/startWithhold", "wygl_mobilePayment/Pay2/startWithhold"); //地址建行模式发送
                                    // Each step is logged twice, to dbLog and to the operation log
                                    // through addLog with conn. The sequence number shown is the
                                    // master's Lstno, not a detail value.
                                    dbLog.LogMessage("广银托收请求[" + bst + "]序号[" + PublicFuction.CNullToStr(dtMaster.Rows[0]["Lstno"]) + "]:" + rowUrl + ",dbid:" + dbid);
                                    addLog(conn, "广银托收请求[" + bst + "]序号[" + PublicFuction.CNullToStr(dtMaster.Rows[0]["Lstno"]) + "]:" + rowUrl + ",dbid:" + dbid, SystemUsers.UserID);
                                    // This post and the parse that follows have no catch around
                                    // them. An exception ends the action, and no log row or status
                                    // is written for the batch.
                                    HttpWebResponse response = h.Post(rowUrl, null, "application/json;charset=utf-8", null);
                                    System.IO.StreamReader sr = new System.IO.StreamReader(response.GetResponseStream(), Encoding.GetEncoding("utf-8"));
                                    string respost = sr.ReadToEnd();
                                    response.Close();
                                    dbLog.LogMessage("广银托收请求返回[" + bst + "]序号[" + PublicFuction.CNullToStr(dtMaster.Rows[0]["Lstno"])+ "]:" + respost);
                                    addLog(conn, "广银托收请求返回[" + bst + "]序号[" + PublicFuction.CNullToStr(dtMaster.Rows[0]["Lstno"]) + "]:" + respost, SystemUsers.UserID);
                                    BatchTrnReturnEntity resp = JsonConvert.DeserializeObject<BatchTrnReturnEntity>(respost);
                                    //调用返回增加接口LOG
                                    string sql = "Insert Into Charge_KftHttpRequestLog (ID,KftID,ReqUrl,ReqContent,RespContent,Remark,RESPCODE,RESPDESC,CreatTime) Values " +
                                        " (SEQ_Charge_KftHttpRequestLog.nextval,@ID,@ReqUrl,@Content,@RespContent,@Remark,@Code,@Desc,getdate())";
                                    // Unlike the other log inserts in this file, this one leaves
                                    // out batchid, so the request row has no batch number, while
                                    // the connection row below sets it.
                                    try
                                    {
                                        BelleRia.Base.ParameterList pl = new BelleRia.Base.ParameterList();
                                        pl.addParameter("@ID", SqlDbType.BigInt, 0, ID);
                                        pl.addParameter("@ReqUrl", SqlDbType.NVarChar, 0, rowUrl);
                                        pl.addParameter("@Content", SqlDbType.NVarChar, 0, "");
                                        pl.addParameter("@RespContent", SqlDbType.NVarChar, 0, respost);
                                        pl.addParameter("@Remark", SqlDbType.NVarChar, 0, resp.respmsg);
                                        pl.addParameter("@Code", SqlDbType.NVarChar, 0, resp.respid);
                                        pl.addParameter("@Desc", SqlDbType.NVarChar, 0, resp.respmsg);

                                        BelleRia.Base.ReturnCode trc3 = new BelleRia.Base.ReturnCode();
                                        SqlConnection saveconn = new SqlConnection(connString);
                                        trc3 = BelleRia.DataSource.Execute(saveconn, sql, pl);
                                        saveconn.Close();
                                    }
                                    catch (System.Exception ex)
                                    { addLog(conn, "保存HTTP请求出错:" + ex.Message, SystemUsers.UserID); }

                                    // On respid "00" the detail rows get KStatus 5 and the batch
                                    // is marked successful. Otherwise detail and batch both fail.
                                    // The remark keeps the code in brackets, as in "message[00]".
                                    if (resp.respid == "00")//成功
                                    {
                                        // Detail status goes to the routed sub-database through
                                        // connString. SetSuccess and SetFail get the shared conn
                                        // field, so the batch master status is written through
                                        // that connection instead.
                                        TrustPayFail4(connString, ID, resp.respmsg + "[" + resp.respid + "]", 5);
                                        SetSuccess(ID, conn);
                                    }
                                    else
                                    {
                                        TrustPayFail4(connString, ID, resp.respmsg + "[" + resp.respid + "]", 0);
                                        SetFail(ID, conn);
                                    }
                                    sr.Close();
                                }
                                if (nIndex == 1 && k == 1)
                                {
                                    // This is the connection-setup request on the Pay1 endpoint.
                                    // It writes only a log row with ReqContent "连接" and changes no
                                    // status.
                                    rowUrl = rowUrl.Replace("dstnormalcharge/startWithhold", "wygl_mobilePayment/Pay1/startWithhold"); //地址建行模式发送
                                    dbLog.LogMessage("广银托收建立连接请求[" + bst + "]序号[" + PublicFuction.CNullToStr(dtMaster.Rows[0]["Lstno"]) + "]:" + rowUrl + ",dbid:" + dbid);
                                    addLog(conn, "广银托收建立连接请求[" + bst + "]序号[" + PublicFuction.CNullToStr(dtMaster.Rows[0]["Lstno"]) + "]:" + rowUrl + ",dbid:" + dbid, SystemUsers.UserID);                                   
                                    HttpWebResponse response1 = h.Post(rowUrl, null, "application/json;charset=utf-8", null);
                                    System.IO.StreamReader sr1 = new System.IO.StreamReader(response1.GetResponseStream(), Encoding.GetEncoding("utf-8"));
                                    string respost1 = sr1.ReadToEnd();
                                    response1.Close();
                                    dbLog.LogMessage("广银托收建立连接返回[" + bst + "]序号[" + PublicFuction.CNullToStr(dtMaster.Rows[0]["Lstno"]) + "]:" + respost1);
                                    addLog(conn, "广银托收建立连接返回[" + bst + "]序号[" + PublicFuction.CNullToStr(dtMaster.Rows[0]["Lstno"]) + "]:" + respost1, SystemUsers.UserID);  
                                    // The parsed reply s1 only fills the log row. No status
                                    // depends on the connection call.
                                    BatchTrnReturnEntity s1 = JsonConvert.DeserializeObject<BatchTrnReturnEntity>(respost1);
                                    //调用返回增加接口LOG
                                    string sql1 = "Insert Into Charge_KftHttpRequestLog (ID,KftID,ReqUrl,ReqContent,RespContent,Remark,RESPCODE,RESPDESC,CreatTime,batchid) Values " +
                                        " (SEQ_Charge_KftHttpRequestLog.nextval,@ID,@ReqUrl,@Content,@RespContent,@Remark,@Code,@Desc,getdate(),@batchid)";
                                    try
                                    {
                                        BelleRia.Base.ParameterList pl = new BelleRia.Base.ParameterList();
                                        pl.addParameter("@ID", SqlDbType.BigInt, 0, ID);
                                        pl.addParameter("@ReqUrl", SqlDbType.NVarChar, 0, rowUrl);
                                        pl.addParameter("@Content", SqlDbType.NVarChar, 0, "连接");
                                        pl.addParameter("@RespContent", SqlDbType.NVarChar, 0, respost1);
                                        pl.addParameter("@batchid", SqlDbType.NVarChar, 0, bst);
                                        pl.addParameter("@Remark", SqlDbType.NVarChar, 0, s1.respmsg);
                                        pl.addParameter("@Code", SqlDbType.NVarChar, 0, s1.respid);
                                        pl.addParameter("@Desc", SqlDbType.NVarChar, 0, s1.respmsg);
                                        BelleRia.Base.ReturnCode trc3 = new BelleRia.Base.ReturnCode();
                                        SqlConnection saveconn = new SqlConnection(connString);
                                        trc3 = BelleRia.DataSource.Execute(saveconn, sql1, pl);
                                        saveconn.Close();
                                    }
                                    catch (System.Exception ex)
                                    { addLog(conn, "保存HTTP请求出错:" + ex.Message, SystemUsers.UserID); }
                                    sr1.Close();
                                }
                            };
                            a.BeginInvoke(null, null);
                        }
                    }
                }

            }
            return s;
        }
        //发送批量托收入账          
        public string TrustPaySend5(long ID)
        {

            // TrustPaySend5 checks no setting itself. Only the upload settings are checked, later,
            // in UploadLabel.
            string s = "发送成功";

            // This can throw when the procedure reports an error. In that case the batch has
            // already been marked failed.
            DataSet ds = SearchBatchAcpDetail_GD(ID);
            if (null != ds)
            {
                if (null != ds && ds.Tables.Count > 0)
                {

                    DataTable dtdetail = ds.Tables[1];
                    DataTable dtMaster = ds.Tables[0];
                    if (dtdetail.Rows.Count > 0 && dtMaster.Rows.Count > 0)
                    {
                        // dbid selects the sub-database for the later status writes and is also
                        // sent in the withholding request.
                        string dbid = PublicFuction.CNullToStr(dtMaster.Rows[0]["DBID"]);
                        var connString = SubConnStringRouteByDBID(dbid);
                        var bst = PublicFuction.CNullToStr(dtMaster.Rows[0]["BatNo"]);


                        // A single action handles the whole batch, unlike TrustPaySend2 to 4,
                        // which queue one action per detail row.
                        Action a = () =>
                        {
                            // SystemUsers.UserID is read when the action runs, not when it is
                            // queued. The whole detail table is handed over, and AgentPayment5
                            // builds one file from it.
                            AgentPayment5(ID, dtdetail, bst, connString, SystemUsers.UserID, dbid);
                        };
                        a.BeginInvoke(null, null);
                        // The request thread waits 150 ms after dispatching before it returns
                        // "发送成功".
                        Thread.Sleep(150);

                    }
                }

            }
            return s;
        }


    /// <summary>
    /// Loads master (table 0) and detail (table 1) for a batch from
    /// Charge_SearchKftRemittingBankDetail_GD.
    /// </summary>
    public DataSet SearchBatchAcpDetail_GD(Int64 ID)
    {

        DataSet ds = new DataSet();
        try
        {
            BelleRia.Base.ParameterList pl = new BelleRia.Base.ParameterList();
            pl.addParameter("@ID", SqlDbType.BigInt, 0, ID);
            // RunProc fills ds with the procedure's result sets and returns a code. A code of zero
            // or more returns ds as filled.
            BelleRia.Base.ReturnCode trc = BelleRia.DataSource.RunProc("Charge_SearchKftRemittingBankDetail_GD", pl, ds);
            pl.clareParameters();
            // A negative code with a single table means the procedure returned only its error
            // message, in the first cell. The batch is marked failed and that message is thrown.
            if (trc.Code < 0)
            {
                // A negative code with more than one table is not treated as an error, and ds is
                // returned as it is.
                if (ds.Tables.Count == 1)
                {
                    // SetFail2 runs before the throw, so the batch is already marked failed when
                    // the caller of TrustPaySend5 sees the exception.
                    SetFail2(ID);
                    throw new Exception(PublicFuction.CNullToStr(ds.Tables[0].Rows[0][0]));
                }
            }
        }
        catch (Exception e)
        {
            // Only the message survives the rethrow.
            throw new Exception(e.Message);
        }
        return ds;
    }

    /// <summary>
    /// Builds the pipe-delimited batch file, uploads it over SFTP, then starts the withholding
    /// through the order-center API. Any exception marks the whole batch failed; no row is sent on
    /// its own.
    /// </summary>
    public void AgentPayment5(Int64 ID, DataTable dt, string batno, string connString, long UserID, string dbid)
        {
            // Group "3035006784" also supplies entry 7, the order-center base URL, and entry 8,
            // the local root folder for the file. Entries 1 to 5 of the same group are read by
            // UploadLabel.
            SystemParamValue spv = new SystemParamValue();

            // Parameter 6 is used as the merchant code. It is the file-name prefix, the first
            // field of each line, and merchantCode in the request.
            string path = spv.getParamValue("3035006784","6");
            string url = spv.getParamValue("3035006784", "7");//广银 广银的托收入账服务器url
            string file = spv.getParamValue("3035006784", "8");//广银 广银的托收入账生成文件路径 需和上传服务器的地址一致
            // connString is stored encrypted here, unlike the raw use in the other send methods.
            SqlConnection myConn = new SqlConnection(PublicFuction.Decrypt(connString));
            // This method takes the batch-level values (CreateTime, Remark, Lstno) from the first
            // detail row and assumes it exists.
            DataRow dr = dt.Rows[0];
            try
            {
                // The main-database connection from GetMainServer is used only for the house and
                // customer mapping queries. Status writes go to myConn.
                DBAccessPageUrl dbpage = new DBAccessPageUrl();
                string url2 = dbpage.GetMainServer();
                SqlConnection myConnMain = new SqlConnection(url2);

                // batchTime in the request is the first row's CreateTime as yyyy-MM-dd, and the
                // file-name stamp is the same time as 14 digits. CreateTime must convert with
                // Convert.ToDateTime, or the catch fails the batch.
                string dtnow = Convert.ToDateTime(dr["CreateTime"].ToString()).ToString("yyyy-MM-dd");
                // The format yyyyMMddHHmmss gives 14 digits, such as 20xx0305140509 for 14:05:09
                // on March 5. It contains no '-' or ':', so the Replace calls change nothing.
                string fileGuid = Convert.ToDateTime(dr["CreateTime"].ToString()).ToString("yyyyMMddHHmmss").Replace('-',' ').Replace(':',' ').Replace(" ","");
                // The result has the form <merchant>_<batno>_<14 digits>.txt, and the same name is
                // used on the SFTP server and in the request.
                string filename = path+"_"+ batno+"_"+ fileGuid + ".txt";
                // houseid starts as the first row's HouseID and is overwritten on each pass, so
                // after the loop it holds the last row's value.
                string houseid = dr["HouseID"].ToString();
                StringBuilder Text = new StringBuilder();
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    DataRow row = dt.Rows[i];
                    houseid= row["HouseID"].ToString();
                    //广银要求传 业务类型| 托收授权协议号| 签约顺序号 | 父 批量入账明细ID | 应收金额 | 本次收款金额 | 收款日期 ||| 客户代码 | 客户名称 | 房产代码（分库ID#科目ID#楼宇ID#单元ID#层ID#房间ID） | 房产名称
                    //| 可用余额 | 公共设施电表产权份额 | 公共设施水表产权份额 | 公共设施水表检修余量 | 公共设施水表正常余量 | 公用设施服务费面积 | |
                    string CustomerID = row["CustomerID"].ToString();
                    string ChargeItem = row["ChargeItem"].ToString();
                    // RemittingBankDate of each row must convert to a date, or the whole batch
                    // fails in the catch.
                    string RemittingBankDate = Convert.ToDateTime(row["RemittingBankDate"].ToString()).ToString("yyyy-MM-dd");
                    string ORG_SYS_ID = "";
                    string ORG_SYS_NAME = "";
                    string CUSTOMER_NUMBER = "";
                    string CUSTOMER_NAME = "";
                    string ASSET_BUSI_CODE = "";
                    string ASSET_DESC = "";
                    string ContractNo = row["ContractNo"].ToString();
                    string Remittinglstno = batno;
                    // ReceiveAmount and ConfirmedAmount both take PayMoney. Remittinglstno is the
                    // batch number, and OperateChannel is the fixed "0".
                    string ReceiveAmount = row["PayMoney"].ToString();
                    string OperateChannel = "0";
                    string ConfirmedAmount = row["PayMoney"].ToString();
                    // AvailableBalance and PublicElectricityMeterProductRightsShare stay empty, so
                    // the last two fields of each line are blank.
                    string AvailableBalance = "";
                    string PublicElectricityMeterProductRightsShare = "";

                    // DBID "1" skips the main-database mapping, so customer, asset and precinct
                    // fields stay empty. Any other DBID maps the sub-database IDs to main-database
                    // IDs.
                    if (dbid != "1")
                    {
                        //主库查询房产ID
                        DataTable dt1 = new DataTable();
                        DataTable dt2 = new DataTable();
                        // The sub-database HouseID and DBID select the main-database house row,
                        // and a self join adds the name of its PrecinctID row. Only the first
                        // matching row is used.
                        string sql = "  select  a.*,hi.HouseName as PrecinctName from CRM_HouseInfo a " +
                                     "   left join CRM_HouseInfo hi with (nolock) on hi.ID=a.PrecinctID " +
                                     " where a.SubHouseID=@HouseID and a.dbid=@DBID";
                        BelleRia.Base.ParameterList qpl = new BelleRia.Base.ParameterList();
                        qpl.addParameter("@HouseID", SqlDbType.NVarChar, 0, houseid);
                        qpl.addParameter("@DBID", SqlDbType.NVarChar, 0, dbid);
                        DataSource.Query(myConnMain, sql, qpl, dt1);
                        if (dt1.Rows.Count > 0)
                        {
                            // The main-database house ID, house name, precinct ID and precinct
                            // name become the asset and organisation fields of the line.
                            ASSET_BUSI_CODE = dt1.Rows[0]["ID"].ToString();
                            ASSET_DESC = dt1.Rows[0]["HouseName"].ToString();
                            ORG_SYS_ID = dt1.Rows[0]["PrecinctID"].ToString();
                            ORG_SYS_NAME = dt1.Rows[0]["PrecinctName"].ToString();
                        }
                        else
                        {
                            dbLog.LogMessage("未查询到对应得主库房产ID!分库HouseID:" + houseid + ",分库ID:" + dbid);
                            addLog(myConn, "未查询到对应得主库房产ID!分库HouseID:" + houseid + ",分库ID:" + dbid, UserID);
                            // A single unmapped house or customer aborts the whole batch before
                            // any file is written.
                            throw new Exception("未查询到对应得主库房产ID!分库HouseID:" + houseid + ",分库ID:" + dbid);
                        }

                        //主库查询客户资料库ID
                        sql= "  select SubCustomerInfoID,dbid,*From Wygl_Tenement_CustomerInfo where SubCustomerInfoID=@CustomerID and dbid= @DBID";
                        // The customer lookup matches SubCustomerInfoID and dbid in the main
                        // database. The ID and CustomerName of the first match fill the customer
                        // fields.
                        BelleRia.Base.ParameterList cpl = new BelleRia.Base.ParameterList();
                        cpl.addParameter("@CustomerID", SqlDbType.NVarChar, 0, CustomerID);
                        cpl.addParameter("@DBID", SqlDbType.NVarChar, 0, dbid);
                        DataSource.Query(myConnMain, sql, cpl, dt2);
                        if (dt2.Rows.Count > 0)
                        {
                            CUSTOMER_NUMBER = dt2.Rows[0]["ID"].ToString();
                            CUSTOMER_NAME = dt2.Rows[0]["CustomerName"].ToString();
                        }
                        else
                        {
                            dbLog.LogMessage("未查询到对应得主库客户ID!分库客户ID:" + CustomerID + ",分库ID:" + dbid);
                            addLog(myConn, "未查询到对应得主库客户ID!分库客户ID:" + CustomerID + ",分库ID:" + dbid, UserID);
                            throw new Exception("未查询到对应得主库客户ID!分库客户ID:" + CustomerID + ",分库ID:" + dbid);
                        }
                    }

                    // This log line is written once per detail row through addLog without a
                    // connection.
                    addLog("光大托收发送文件路径:" + file + ",文件名称:" + houseid + "_" + fileGuid, UserID);

                    // Each line has 16 fields, and every field is followed by '|', including the
                    // last.
                    Text.Append(path + "|");
                    Text.Append(ChargeItem + "|");
                    Text.Append(ContractNo + "|");
                    Text.Append(Remittinglstno + "|");
                    Text.Append(ReceiveAmount + "|");
                    Text.Append(OperateChannel + "|");
                    Text.Append(ConfirmedAmount + "|");
                    Text.Append(RemittingBankDate + "|");
                    Text.Append(CUSTOMER_NUMBER + "|");
                    Text.Append(CUSTOMER_NAME + "|");
                    Text.Append(ASSET_BUSI_CODE + "|");
                    Text.Append(ASSET_DESC + "|");
                    Text.Append(ORG_SYS_ID + "|");
                    Text.Append(ORG_SYS_NAME + "|");
                    Text.Append(AvailableBalance + "|");
                    Text.Append(PublicElectricityMeterProductRightsShare + "|");

                    // Every line except the last ends with "\n", because the appended value is
                    // empty. A single-row or last line has no newline, so the file never ends with
                    // one.
                    if (dt.Rows.Count != 1)
                    {
                        if (i != dt.Rows.Count-1)
                        {
                            Text.Append(PublicElectricityMeterProductRightsShare + "\n");
                        }
                    }
                }
                // The folder name uses the HouseID of the last row processed.
                string folder = "RemittingBank\\"+ houseid + "_" + fileGuid + "\\";
                string RealFilepath = file +"\\upload\\file\\"+ folder;
                WriteFile(RealFilepath, filename, Text);
                addLog("光大托收文件生成成功:" + RealFilepath + ",文件名称:" + filename, UserID);

                var upresult = UploadLabel(RealFilepath + "\\" + filename, filename);
                // An empty string means the upload succeeded. Any other text aborts before the
                // order-center call.
                if (upresult != "")
                {
                    throw new Exception(upresult);
                }
                string bst_url = "/order-center/api/openapi/withhold/startWithHold";
                // The JSON is built by string joining, so quotes in Remark or the other values are
                // not escaped.
                string orderParm = "{\"merchantCode\":\"" + path + "\",\"merchantName\":\"" + "示例物业收费系统" + "\",\"srcBatchNo\":\"" + batno + "\",\"batchTime\":\"" + dtnow + "\",\"remark\":\"" + dr["Remark"] + "\",\"fileName\":\"" + filename + "\",\"dbid\":\""+dbid+"\"}";
                dbLog.LogMessage("光大托收请求[" + batno + "]序号[" + PublicFuction.CNullToStr(dt.Rows[0]["Lstno"]) + "]:" + orderParm + ",请求接口" + url + bst_url);
                addLog(myConn, "光大托收请求[" + batno + "]序号[" + PublicFuction.CNullToStr(dt.Rows[0]["Lstno"]) + "]:" + orderParm + ",请求接口" + url+ bst_url, UserID);
                // DoPostJson posts orderParm as JSON and returns the reply text, which is logged
                // to both logs before parsing.
                var orderResponstr = DoHttpPost.DoPostJson(orderParm, url + bst_url);
                dbLog.LogMessage("光大托收请求返回[" + batno + "]序号[" + PublicFuction.CNullToStr(dt.Rows[0]["Lstno"]) + "]:" + orderResponstr + ",请求接口" + url + bst_url);
                addLog(myConn, "光大托收请求返回[" + batno + "]序号[" + PublicFuction.CNullToStr(dt.Rows[0]["Lstno"]) + "]:" + orderResponstr + ",请求接口" + url + bst_url, UserID);
                // A reply that is not a JSON object, or that lacks "code", throws here, and the
                // batch is failed in the catch.
                var obj = JObject.Parse(orderResponstr);
                string code = obj["code"].ToString();
                string msg = "";
                // The raw text is checked for "message" to decide which key holds the text. The
                // other responses are expected to carry "msg".
                if (orderResponstr.Contains("message"))
                {
                    msg = obj["message"].ToString();
                }
                else
                {
                    msg = obj["msg"].ToString();
                }
                // Only code "200" counts as success. It writes detail KStatus 5 and marks the
                // batch successful.
                if (code.Equals("200"))//成功
                {
                    // Success writes KStatus 5 with the remark msg plus "[200]" to every detail
                    // row whose KftID is the batch ID, then sets the master to KStatus 5. For msg
                    // "ok" the remark is "ok[200]".
                    TrustPayFail5(myConn, ID, msg + "[" + code + "]", 5);
                    SetSuccess(ID, myConn);
                }
                else
                {
                    TrustPayFail5(myConn, ID, msg + "[" + code + "]", 0);
                    SetFail(ID, myConn);
                }


            }
            catch (Exception ex)
            {
                // Any exception above, including a mapping miss, a failed upload or a bad reply,
                // is logged and fails the batch master.
                dbLog.LogMessage("光大托收发送请求异常:" + ex.Message);
                addLog(myConn, "光大托收发送请求异常:" + ex.Message, UserID);
                SetFail(ID, myConn);
                // On an exception, the failure remark is written against the first detail row's
                // ID.
                TrustPayFail(myConn, BelleRia.Base.PublicFuction.CNullToInt64(dr["ID"]), ex.Message, 0);
            }
        }



        //批量入账成功调用
        public void TrustPayFail5(SqlConnection conn, long ID, string Remark, int KStatus)
        {
            // Every detail row whose KftID equals the batch ID gets the same KStatus and remark.
            // KStatus, UpdateUserID and ID are joined into the SQL as numbers. Only Remark is a
            // parameter, and a null remark is stored as empty.
            try
            {
                string sql = "  update Wygl_Charge_KftRemittingBankDetail " +
                             "  set KStatus=" + KStatus + ", UpdateTime=Getdate()," +
                             "UpdateUserID=" + BelleRia.Ado.SystemUsers.UserID + ",Remark=@Remark " +
                             "  where KftID=" + ID;
                BelleRia.Base.ParameterList pl = new BelleRia.Base.ParameterList();
                pl.addParameter("@Remark", SqlDbType.NVarChar, 0, Remark ?? "");
                // Any exception from the update is caught and discarded, so the caller continues
                // and gets no signal.
                BelleRia.Base.ReturnCode trc2 = BelleRia.DataSource.Execute(conn, sql, pl);
            }
            catch (Exception)
            {
                
            }
        }

        //建行批量入账成功调用
        public void SetSuccess(Int64 ID, SqlConnection conn)
        {
            // Sets only the batch master row to KStatus 5. There is no try, so an exception
            // reaches the caller. In AgentPayment5 that lands in its catch, which then marks the
            // batch failed.
            string sql = "update Wygl_Charge_KftRemittingBank  set KStatus=5  where ID=" + ID;
            BelleRia.Base.ReturnCode trc2 = BelleRia.DataSource.Execute(conn, sql, null);
        }
        //记录日志
        public BelleRia.Base.ReturnCode addLog(string summary, long UserID)
        {
            // Writes one row to System_OPerationLog through the Execute overload without a
            // connection, with IP and TypeID empty. The result is returned, and the callers in
            // this file ignore it.
            BelleRia.Base.ReturnCode rec = new BelleRia.Base.ReturnCode();
            string strSql = @"Insert Into System_OPerationLog 
                            (UserID,Summary,IP,TypeID,OperatorDate) values
                            (@UserID,@Summary,@IP,@TypeID,getdate())";
            try
            {
                BelleRia.Base.ParameterList pl = new BelleRia.Base.ParameterList();
                pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, UserID);
                pl.addParameter("@ip", System.Data.SqlDbType.VarChar, 0, "");
                pl.addParameter("@summary", System.Data.SqlDbType.VarChar, 0, summary);
                pl.addParameter("@TypeID", System.Data.SqlDbType.VarChar, 0, "");
                return BelleRia.DataSource.Execute(strSql, pl);
            }
            catch (Exception ex)
            {
                // On an exception the message is returned in Summary with Code -999 instead of
                // being thrown, so a logging failure does not stop the caller.
                rec.Summary = ex.Message;
                rec.Code = -999;
                return rec;
            }
        }


        //ftp上传回执广银托收入账的文件
        private string UploadLabel(string localFile, string fileName)
        {
            // Returns empty text on success, a configuration message if any of the five settings
            // is empty, or "sftp上传文件失败" when Put reports failure. AgentPayment5 treats any
            // non-empty text as an error.
            SystemParamValue spv = new SystemParamValue();
            string ftpServerIP = PublicFuction.CNullToStr(spv.getParamValue("3035006784", "1"));//上传服务器ip
            string ftpUserID = PublicFuction.CNullToStr(spv.getParamValue("3035006784", "2"));//上传ftpid
            string ftpPassword = PublicFuction.CNullToStr(spv.getParamValue("3035006784", "3"));//上传ftp密码
            string port = PublicFuction.CNullToStr(spv.getParamValue("3035006784", "4"));//上传服务器端口
            string remortpath = PublicFuction.CNullToStr(spv.getParamValue("3035006784", "5"));//上传服务器文件路径
            if (ftpServerIP == "" || ftpUserID == "" || ftpPassword == "" || port == "" || remortpath == "")
            {
                return "光大托收接口地址未配置，参数【3035006784】";
            }
            // The SftpUntil constructor takes server, password, port and user in that order, which
            // differs from the order in which the settings are read.
            SftpUntil sf = new SftpUntil(ftpServerIP, ftpPassword, port, ftpUserID);
            // The remote name is the entry-5 folder, a '/', and the file name. Folder /in and file
            // M1_B1_x.txt give /in/M1_B1_x.txt.
            if (!sf.Put(localFile, remortpath + "/" + fileName))
            {
                return "sftp上传文件失败";
            }
            return "";
        }


        //异常数据 的发生单板发送入账接口
        public void AgentPaymentMul(string msg, int count)
        {
            // Reads the URL (entry 3) and the port (entry 4) of group "30350067" once, then queues
            // count actions. Each action calls the three-argument AgentPaymentMul with the same
            // msg, url and port. A count of zero or less queues nothing.
            SystemParamValue spv = new SystemParamValue();
            string url = PublicFuction.CNullToStr(spv.getParamValue(conn, "30350067", "3"));
            string port = PublicFuction.CNullToStr(spv.getParamValue(conn, "30350067", "4"));
            for (int i=0;i< count;i++)
                {
                Action a = () =>
                {
                    AgentPaymentMul(msg, url, port);
                };
                a.BeginInvoke(null, null);
                // The loop sleeps 1000 ms after every fifth action and 100 ms after the others.
                // For count 12 that is one second after i = 4 and after i = 9 plus ten sleeps of
                // 100 ms, three seconds in all before the method returns.
                if (i % 5 == 4)
                {
                    Thread.Sleep(1000);
                }
                else
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
