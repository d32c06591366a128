/*
 * Builds batch collection requests, stores them as order rows and send them to a remote payment
 * gateway, then tracks each order's status. Batchacp2 reads grouped collection rows and checks the
 * row count and each row's amount. It then writes the order header with InsertBatchAcp, claims the
 * source rows with UpdateKftRemittingBank, writes each line with InsertBatchAcpDetail, and signs
 * and sends the message through MsgSender. BiztranSend rebuilds the same message from the stored
 * rows that SearchBatchAcpDetail returns and sends it again. BiztranSquery and BiztranSquery2
 * query the gateway by batch number: the first writes each returned line back through
 * KftRemittingBankBack, and the second reports only whether the query status was "00". SetFail,
 * SetFail2, SetException and BiztranDelete move an order's KStatus between -1, 3 and 4.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using Newtonsoft.Json;
using BelleRia.Base;
using BelleRia.Log;
using BelleRia.Ado;
using BelleRia;
using Newtonsoft.Json.Converters;
using System.Web;
using SzfsWebserviceV2Api;
using SzfsWebserviceV2Api.Entity;
using SzfsWebserviceV2Api.Response;

namespace WyglClass.Charge
{
    /// <summary>
    /// 托收对象类
    /// </summary>
    public partial class ChargeRemittingBank : PaginationQuery
    {
        #region 批量托收
        /// <summary>
        /// Batchacp2 批量托收
        /// </summary>
        /// <param name="Condition"></param>
        /// <returns></returns>
        public string Batchacp2(string Condition)
        {
            string result = "";
            // The batch number starts as the current date in yyyyMMdd form and is replaced by the
            // BatNo that the header insert returns. If an exception is thrown before that point,
            // the catch block queries the gateway with this date string.
            string batNo = DateTime.Now.ToString("yyyyMMdd");
            // ID stays 0 until InsertBatchAcp returns a row, so a failure before that point marks
            // no order.
            int ID = 0;
            // This one list is used both as the message's details and as the source of the stored
            // detail rows, so the two cannot differ.
            List<BatchTrnDetailEntity> lstDetail = new List<BatchTrnDetailEntity>();
            try
            {
                // When the grouped query returns no rows, none of the steps below run and the
                // method returns an empty string.
                DataTable dt = BindDataGroupByKft(Condition);
                if (dt.Rows.Count > 0)
                {
                    SystemParamValue ss = new SystemParamValue();
                    // The row limit is read from parameter index "10" and converted to an int. A
                    // limit of 0 or less turns the check off. For example, a limit of 200 with 201
                    // rows returns the limit message, and nothing is written.
                    int maxbankacc = PublicFuction.CNullToInt(ss.getParamValue(conn, "30350065", "10"));
                    if (dt.Rows.Count > maxbankacc && maxbankacc > 0)
                    {
                        result = "托收明细不能超过设置[30350065]上限" + maxbankacc;
                    }
                    else
                    {
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            // Any single row whose ShouldPaidBalance is above 50000 stops the
                            // whole batch before anything is written, so no order row exists
                            // afterwards. A row of exactly 50000 passes. The message names that
                            // row's card, house and amount.
                            if (PublicFuction.CNullToDec(dt.Rows[i]["ShouldPaidBalance"]) > 50000)
                            {
                                result = "卡号[" + PublicFuction.CNullToStr(dt.Rows[i]["BankCardID"]) + "]房产[" + PublicFuction.CNullToStr(dt.Rows[i]["HouseName"]) + "]金额[" + PublicFuction.CNullToStr(dt.Rows[i]["ShouldPaidBalance"]) + "]超出上限";
                                return result;
                            }
                        }
                        string seqNo = DateTime.Now.ToString("yyyyMMddHHmmss");
                        // Each setting is read by index from the same parameter group. The
                        // address, corp number, bank number, fee item, certificate file names and
                        // password go into the message body, the header and the send parameters
                        // below.
                        string WsAddress = ss.getParamValue(conn, "30350065", "1");
                        string CorpNo = ss.getParamValue(conn, "30350065", "2");
                        string BankNo = ss.getParamValue(conn, "30350065", "3");
                        string TranType = ss.getParamValue(conn, "30350065", "4");
                        string FeeItem = ss.getParamValue(conn, "30350065", "5");
                        string pfxPath = ss.getParamValue(conn, "30350065", "6");
                        string pfxName = ss.getParamValue(conn, "30350065", "7");
                        string sigPfxNamePwd = ss.getParamValue(conn, "30350065", "8");
                        string batchProp = ss.getParamValue(conn, "30350065", "9");
                        string nameFlag = ss.getParamValue(conn, "30350065", "11");
                        // Only the first row's PrecinctID is used for the whole batch. It is
                        // passed to InsertBatchAcp, which binds it as @HouseID.
                        long precinctID = PublicFuction.CNullToInt64(dt.Rows[0]["PrecinctID"]);
                        decimal totalmoney = 0;
                        // The loop builds one detail line per row. lstno is the 1-based row
                        // position and contractno is a fresh GuidTo16String value. totalmoney adds
                        // up the same balance that is put on the line. For example, rows of 100.00
                        // and 250.50 give lstno 1 and 2 and a totalmoney of 350.50.
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            string bankkey = GuidTo16String();
                            BatchTrnDetailEntity detail = new BatchTrnDetailEntity();
                            detail.lstno = i + 1;
                            detail.contractno = bankkey;
                            detail.custbankno = PublicFuction.CNullToStr(dt.Rows[i]["BankCode"]);
                            detail.custaccno = PublicFuction.CNullToStr(dt.Rows[i]["BankCardID"]);
                            detail.custaccname = PublicFuction.CNullToStr(dt.Rows[i]["BankCardName"]);
                            detail.money = PublicFuction.CNullToDec(dt.Rows[i]["ShouldPaidBalance"]);
                            detail.outid = PublicFuction.CNullToStr(dt.Rows[i]["HouseID"]);
                            lstDetail.Add(detail);
                            totalmoney += PublicFuction.CNullToDec(dt.Rows[i]["ShouldPaidBalance"]);
                        }
                        // The submit date comes from the first row's RemittingBankDate, formatted
                        // as yyyyMMdd, and is used for the whole batch.
                        string subdate = PublicFuction.CNullToDate(dt.Rows[0]["RemittingBankDate"]).ToString("yyyyMMdd");
                        BatchAcpEntity batchAcp = new BatchAcpEntity();
                        batchAcp.subdate = subdate;
                        batchAcp.batno = batNo;
                        batchAcp.corpno = CorpNo;
                        // The transaction code and currency are fixed literals. BiztranSend uses
                        // the same values, so a resent message matches the first one.
                        batchAcp.transcode = "30401";
                        batchAcp.feeitem = FeeItem;
                        batchAcp.bankno = BankNo;
                        batchAcp.currency = "CNY";
                        batchAcp.totalnum = dt.Rows.Count;
                        batchAcp.totalmoney = totalmoney;
                        batchAcp.nameflag = nameFlag;
                        batchAcp.details = lstDetail;
                        // The header row is written before any detail row. Its returned first row
                        // carries the new order ID and the stored BatNo. From here on, that BatNo
                        // replaces the date-based value both in the message and in the catch-block
                        // query.
                        DataTable dtNo = InsertBatchAcp(batchAcp, precinctID);
                        if (dtNo.Rows.Count > 0)
                        {
                            ID = PublicFuction.CNullToInt(dtNo.Rows[0]["ID"]);
                            batNo = PublicFuction.CNullToStr(dtNo.Rows[0]["BatNo"]);
                            batchAcp.batno = batNo;
                            // This call is made with (Condition, ID, 0). Each failure path below
                            // that releases the rows repeats it with the two IDs swapped, as
                            // (Condition, 0, ID). The first cell it returns is compared with the
                            // in-memory total.
                            DataTable dtUpdate = UpdateKftRemittingBank(Condition, ID, 0);
                            if (dtUpdate.Rows.Count > 0)
                            {
                                // The in-memory sum must equal the first cell returned by the
                                // update. For example, 350.50 against 300.00 marks the order -1,
                                // makes the reverse call and returns a message naming both
                                // amounts. No detail rows have been written at that point.
                                if (totalmoney != PublicFuction.CNullToDec(dtUpdate.Rows[0][0]))
                                {
                                    SetFail(ID);
                                    UpdateKftRemittingBank(Condition, 0, ID);
                                    result = "快付通托收单金额[" + totalmoney + "]产生变化[" + PublicFuction.CNullToDec(dtUpdate.Rows[0][0]) + "]，请重新托收";
                                    return result;
                                }
                                // Detail rows are written only after the sums match. Each insert
                                // throws on failure, which jumps to the catch block and leaves the
                                // lines written so far in place.
                                foreach (BatchTrnDetailEntity item in lstDetail)
                                {
                                    InsertBatchAcpDetail(item, ID);
                                }
                                // msgNo is the stored order ID, so the gateway message and the
                                // order row share one identifier. respType "0" and zipType "1"
                                // differ from the "1" and "0" that the status queries use.
                                MsgHeader header = new MsgHeader
                                {
                                    msgType = "BATCHACP",
                                    version = "2.0",
                                    subNode = CorpNo,
                                    msgNo = ID,
                                    respType = "0",
                                    zipType = "1",
                                    returnEncrypt = false,
                                    gatewayVersion = "2.0",
                                    sendTime = DateTime.Now
                                };
                                // Both certificate paths sit under a KFT folder of the application
                                // base directory, with the file names taken from the parameters.
                                // For example, a name of a.pfx gives BaseDirectory + "KFT\a.pfx".
                                SendParamters sendParameters = new SendParamters
                                {
                                    transferType = TransferType.HTTPS,
                                    encryptCrtPath = AppDomain.CurrentDomain.BaseDirectory + "KFT\\" + pfxPath,
                                    signPfxPath = AppDomain.CurrentDomain.BaseDirectory + "KFT\\" + pfxName,
                                    signPfxPwd = sigPfxNamePwd,
                                    wsAddr = WsAddress
                                };
                                // Only the message body with its details is serialized for the
                                // log, not the header. The request is logged to dbLog and to the
                                // operation log before sending, so it is kept even if Send throws.
                                string sendrsJson = JsonConvert.SerializeObject(batchAcp);
                                dbLog.LogMessage("快付通托收请求:" + sendrsJson);
                                InsertSystemLog("快付通托收请求:" + sendrsJson);
                                MsgSender sender = new MsgSender(header, batchAcp, sendParameters);
                                TransResponse response = new TransResponse();
                                // Send fills the response object passed to it. If Send throws, the
                                // catch block queries the gateway with the stored BatNo to learn
                                // whether the batch arrived anyway.
                                sender.Send(response);
                                string receiveJson = JsonConvert.SerializeObject(response);
                                dbLog.LogMessage("快付通托收返回:" + receiveJson);
                                InsertSystemLog("快付通托收返回:" + receiveJson);
                                // Whatever the status, the result is the gateway's remark text.
                                result = response.remark;
                                // Status "02" leaves the order and its claimed rows as they are.
                                // Any other status marks the order -1 and releases the source rows
                                // with the reverse update.
                                if (response.status == "02")
                                {
                                }
                                else
                                {
                                    SetFail(ID);
                                    UpdateKftRemittingBank(Condition, 0, ID);
                                }
                            }
                            else
                            {
                                // This branch runs when the claiming update returns no rows. The
                                // order is marked -1, but no reverse update is made here, unlike
                                // in the amount-mismatch branch.
                                SetFail(ID);
                                result = "已存在快付通托收单，请勿重复托收";
                                return result;
                            }
                        }
                        else
                        {
                            // InsertBatchAcp returned no row, so ID still holds 0 when SetFail
                            // runs.
                            SetFail(ID);
                            result = "已存在快付通托收单，请勿重复托收";
                            return result;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // BiztranSquery2 returns 1 only when the gateway query succeeds with status "00".
                // In that case the result is "已收妥" and the order's status is left untouched.
                // Otherwise the order is set to KStatus 3 (with ID 0 if no header was inserted)
                // and the exception text is returned.
                int code = BiztranSquery2(batNo);
                if (code == 1)
                {
                    result = "已收妥";
                }
                else
                {
                    SetException(ID);
                    result = ex.Message;
                }
            }
            return result;
        }

        /// <summary>
        /// BiztranSend 重发托收交易
        /// </summary>
        /// <param name="ID"></param>
        public string BiztranSend(long ID)
        {
            string result = "";
            // batNo is set only from the stored header further down. The catch block queries with
            // whatever value it holds when the exception is thrown.
            string batNo = "";
            List<BatchTrnDetailEntity> lstDetail = new List<BatchTrnDetailEntity>();
            try
            {
                // The procedure returns the stored header in Tables[0] and its lines in Tables[1].
                // On an error that comes back as a single table, SearchBatchAcpDetail throws
                // instead of returning.
                DataSet ds = SearchBatchAcpDetail(ID);
                if (ds != null && ds.Tables.Count > 0)
                {
                    DataTable dt = ds.Tables[1];
                    DataTable dtMain = ds.Tables[0];
                    // A resend needs both a header row and at least one line. Otherwise the method
                    // returns a message and sends nothing.
                    if (dt.Rows.Count > 0 && dtMain.Rows.Count > 0)
                    {
                        SystemParamValue ss = new SystemParamValue();
                        string seqNo = DateTime.Now.ToString("yyyyMMddHHmmss");
                        string WsAddress = ss.getParamValue(conn, "30350065", "1");
                        string TranType = ss.getParamValue(conn, "30350065", "4");
                        string pfxPath = ss.getParamValue(conn, "30350065", "6");
                        string pfxName = ss.getParamValue(conn, "30350065", "7");
                        string sigPfxNamePwd = ss.getParamValue(conn, "30350065", "8");
                        string batchProp = ss.getParamValue(conn, "30350065", "9");
                        string nameFlag = ss.getParamValue(conn, "30350065", "11");
                        decimal totalmoney = 0;
                        // Lines are rebuilt from the stored values, so lstno, contract numbers and
                        // amounts match the first send. totalmoney is summed again from PayMoney
                        // rather than read from the stored TotalMoney.
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            BatchTrnDetailEntity detail = new BatchTrnDetailEntity();
                            detail.lstno = PublicFuction.CNullToInt(dt.Rows[i]["Lstno"]);
                            detail.contractno = PublicFuction.CNullToStr(dt.Rows[i]["ContractNo"]);
                            detail.custbankno = PublicFuction.CNullToStr(dt.Rows[i]["CustBankno"]);
                            detail.custaccno = PublicFuction.CNullToStr(dt.Rows[i]["CustaccNo"]);
                            detail.custaccname = PublicFuction.CNullToStr(dt.Rows[i]["CustaccName"]);
                            detail.money = PublicFuction.CNullToDec(dt.Rows[i]["PayMoney"]);
                            detail.outid = PublicFuction.CNullToStr(dt.Rows[i]["HouseID"]);
                            lstDetail.Add(detail);
                            totalmoney += PublicFuction.CNullToDec(dt.Rows[i]["PayMoney"]);
                        }
                        // The batch number, submit date, corp number, fee item and bank number
                        // come from the stored header, so a later parameter change does not alter
                        // them. The address, certificates and name flag still come from the
                        // current parameters.
                        batNo = PublicFuction.CNullToStr(dtMain.Rows[0]["BatNo"]);
                        string subdate = PublicFuction.CNullToStr(dtMain.Rows[0]["SubDate"]);
                        string CorpNo = PublicFuction.CNullToStr(dtMain.Rows[0]["CorpNo"]);
                        string FeeItem = PublicFuction.CNullToStr(dtMain.Rows[0]["FeeItem"]);
                        string BankNo = PublicFuction.CNullToStr(dtMain.Rows[0]["BankNo"]);
                        BatchAcpEntity batchAcp = new BatchAcpEntity();
                        batchAcp.subdate = subdate;
                        batchAcp.batno = batNo;
                        batchAcp.corpno = CorpNo;
                        batchAcp.transcode = "30401";
                        batchAcp.feeitem = FeeItem;
                        batchAcp.bankno = BankNo;
                        batchAcp.currency = "CNY";
                        batchAcp.totalnum = dt.Rows.Count;
                        batchAcp.totalmoney = totalmoney;
                        batchAcp.nameflag = nameFlag;
                        batchAcp.details = lstDetail;
                        // msgNo is again the order ID, the same value used when the batch was
                        // first sent.
                        MsgHeader header = new MsgHeader
                        {
                            msgType = "BATCHACP",
                            version = "2.0",
                            subNode = CorpNo,
                            msgNo = ID,
                            respType = "0",
                            zipType = "1",
                            returnEncrypt = false,
                            gatewayVersion = "2.0",
                            sendTime = DateTime.Now
                        };
                        SendParamters sendParameters = new SendParamters
                        {
                            transferType = TransferType.HTTPS,
                            encryptCrtPath = AppDomain.CurrentDomain.BaseDirectory + "KFT\\" + pfxPath,
                            signPfxPath = AppDomain.CurrentDomain.BaseDirectory + "KFT\\" + pfxName,
                            signPfxPwd = sigPfxNamePwd,
                            wsAddr = WsAddress
                        };
                        string sendrsJson = JsonConvert.SerializeObject(batchAcp);
                        dbLog.LogMessage("快付通托收请求:" + sendrsJson);
                        InsertSystemLog("快付通托收请求:" + sendrsJson);
                        MsgSender sender = new MsgSender(header, batchAcp, sendParameters);
                        TransResponse response = new TransResponse();
                        sender.Send(response);
                        string receiveJson = JsonConvert.SerializeObject(response);
                        dbLog.LogMessage("快付通托收返回:" + receiveJson);
                        InsertSystemLog("快付通托收返回:" + receiveJson);
                        // Unlike Batchacp2, the response status is not checked here. The order's
                        // KStatus changes only if an exception reaches the catch block.
                        result = response.remark;
                    }
                    else
                    {
                        result = "已存在快付通托收单，请勿重复托收";
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                // This catch block follows the same rule as in Batchacp2. If the batch query
                // reports status "00", the result is "已收妥"; otherwise the order is set to KStatus
                // 3.
                int code = BiztranSquery2(batNo);
                if (code == 1)
                {
                    result = "已收妥";
                }
                else
                {
                    SetException(ID);
                    result = ex.Message;
                }
            }
            return result;
        }
        #endregion

        #region 其他方法
        /// <summary>
        /// SearchBatchAcpDetail 查询托收单
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        public DataSet SearchBatchAcpDetail(long ID)
        {
            DataSet ds = new DataSet();
            try
            {
                ParameterList parameter = new ParameterList();
                parameter.addParameter("@ID", SqlDbType.BigInt, 0, ID);
                // The procedure fills ds directly. A negative code with exactly one table means
                // the first cell holds the error text. The order is set to KStatus 4 before that
                // text is thrown.
                ReturnCode returnCode = DataSource.RunProc("Charge_SearchKftRemittingBankDetail", parameter, ds);
                parameter.clareParameters();
                if (returnCode.Code < 0)
                {
                    if (ds.Tables.Count == 1)
                    {
                        SetFail2(ID);
                        throw new Exception(PublicFuction.CNullToStr(ds.Tables[0].Rows[0][0]));
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception is rethrown as a new Exception carrying only the message, so
                // callers see the text without the original type or stack.
                throw new Exception(ex.Message);
            }
            return ds;
        }

        /// <summary>
        /// InsertBatchAcpDetail 托收单明细表
        /// </summary>
        /// <param name="batchAcp"></param>
        /// <param name="ID"></param>
        public DataTable InsertBatchAcpDetail(BatchTrnDetailEntity batchAcp, long ID)
        {
            // dt is never passed to the procedure, so the returned table has no rows. Failure is
            // signalled only by the exception.
            DataTable dt = new DataTable();
            try
            {
                ParameterList parameter = new ParameterList();
                parameter.addParameter("@ID", SqlDbType.BigInt, 0, ID);
                parameter.addParameter("@Lstno", SqlDbType.Int, 0, batchAcp.lstno);
                parameter.addParameter("@ContractNo", SqlDbType.VarChar, 0, batchAcp.contractno);
                parameter.addParameter("@CustBankno", SqlDbType.VarChar, 0, batchAcp.custbankno);
                parameter.addParameter("@CustaccNo", SqlDbType.VarChar, 0, batchAcp.custaccno);
                parameter.addParameter("@CustaccName", SqlDbType.VarChar, 0, batchAcp.custaccname);
                parameter.addParameter("@PayMoney", SqlDbType.Decimal, 0, batchAcp.money);
                // outid is a string but is bound as BigInt, so a HouseID that is not numeric
                // fails. A failed insert throws, so the batch is not sent without its line.
                parameter.addParameter("@HouseID", SqlDbType.BigInt, 0, batchAcp.outid);
                // The user ID is read from the static SystemUsers.UserID rather than passed in, so
                // it reflects whoever is current when the line is written.
                parameter.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
                ReturnCode returnCode = DataSource.RunProc("Charge_InsertKftRemittingBankDetail", parameter);
                parameter.clareParameters();
                if (returnCode.Code < 0)
                {
                    throw new Exception(returnCode.Summary);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return dt;
        }

        /// <summary>
        /// InsertBatchAcp 托收报文信息主表
        /// </summary>
        /// <param name="batchAcp"></param>
        /// <param name="PrecinctID"></param>
        public DataTable InsertBatchAcp(BatchAcpEntity batchAcp, long PrecinctID)
        {
            DataTable dt = new DataTable();
            try
            {
                ParameterList parameter = new ParameterList();
                // The PrecinctID argument is bound to the procedure's @HouseID parameter.
                parameter.addParameter("@HouseID", SqlDbType.BigInt, 0, PrecinctID);
                parameter.addParameter("@SubDate", SqlDbType.VarChar, 0, batchAcp.subdate);
                parameter.addParameter("@BatNo", SqlDbType.VarChar, 0, batchAcp.batno);
                parameter.addParameter("@CorpNo", SqlDbType.VarChar, 0, batchAcp.corpno);
                parameter.addParameter("@FeeItem", SqlDbType.VarChar, 0, batchAcp.feeitem);
                parameter.addParameter("@BankNo", SqlDbType.VarChar, 0, batchAcp.bankno);
                // TotalNum is given size 10. The count is Batchacp2's row count, which already
                // passed the configured limit.
                parameter.addParameter("@TotalNum", SqlDbType.Int, 10, batchAcp.totalnum);
                parameter.addParameter("@TotalMoney", SqlDbType.Decimal, 0, batchAcp.totalmoney);
                parameter.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
                // A failed insert throws its error; an empty table is what Batchacp2 treats as a
                // duplicate.
                ReturnCode returnCode = DataSource.RunProc("Charge_InsertKftRemittingBank", parameter, dt);
                parameter.clareParameters();
                if (returnCode.Code < 0)
                {
                    throw new Exception(returnCode.Summary);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return dt;
        }

        /// <summary>
        /// BiztranSquery 托收单描述性查询
        /// </summary>
        /// <param name="oseqid"></param>
        /// <returns></returns>
        public string BiztranSquery(string oseqid)
        {
            string result = "";
            try
            {
                SystemParamValue ss = new SystemParamValue();
                string WsAddress = ss.getParamValue(conn, "30350065", "1");
                string CorpNo = ss.getParamValue(conn, "30350065", "2");
                string BankNo = ss.getParamValue(conn, "30350065", "3");
                string TranType = ss.getParamValue(conn, "30350065", "4");
                string FeeItem = ss.getParamValue(conn, "30350065", "5");
                string pfxPath = ss.getParamValue(conn, "30350065", "6");
                string pfxName = ss.getParamValue(conn, "30350065", "7");
                string sigPfxNamePwd = ss.getParamValue(conn, "30350065", "8");
                string batchProp = ss.getParamValue(conn, "30350065", "9");

                // The query message number is random, from 10000 to 99998, because Next excludes
                // its upper bound. The batch itself is identified by oseqid in the body.
                Random rd = new Random();
                int msgNo = rd.Next(10000, 99999);
                MsgHeader header = new MsgHeader
                {
                    msgType = "BIZTRANSQUERY",
                    version = "2.0",
                    subNode = CorpNo,
                    msgNo = msgNo,
                    respType = "1",
                    zipType = "0",
                    returnEncrypt = false,
                    gatewayVersion = "2.0",
                    sendTime = DateTime.Now
                };

                BizTransQueryEntity bizTransQueryEntity = new BizTransQueryEntity();
                // querytype "1" with omsgtype "BATCHACP" and oseqid asks about a batch collection
                // sent under that batch number.
                bizTransQueryEntity.querytype = "1";
                bizTransQueryEntity.omsgtype = "BATCHACP";
                bizTransQueryEntity.oversion = "2.0";
                bizTransQueryEntity.osubnode = CorpNo;
                bizTransQueryEntity.oseqid = oseqid;

                SendParamters sendParameters = new SendParamters
                {
                    transferType = TransferType.HTTPS,
                    encryptCrtPath = AppDomain.CurrentDomain.BaseDirectory + "KFT\\" + pfxPath,
                    signPfxPath = AppDomain.CurrentDomain.BaseDirectory + "KFT\\" + pfxName,
                    signPfxPwd = sigPfxNamePwd,
                    wsAddr = WsAddress
                };
                string sendrsJson = JsonConvert.SerializeObject(bizTransQueryEntity);
                dbLog.LogMessage("快付通托收查询请求:" + sendrsJson);
                InsertSystemLog("快付通托收查询请求:" + sendrsJson);
                MsgSender sender = new MsgSender(header, bizTransQueryEntity, sendParameters);
                BizTransQueryResponse response = new BizTransQueryResponse();
                sender.Send(response);
                string receiveJson = JsonConvert.SerializeObject(response);
                dbLog.LogMessage("快付通托收查询返回:" + receiveJson);
                InsertSystemLog("快付通托收查询返回:" + receiveJson);
                // The result defaults to the remark. With status "00" and no detail list, status2
                // "01" gives remark2 and any other status2 gives a fixed "not yet posted" message.
                // With details, each line is written back and the remark stays as the result.
                result = response.remark;
                if (response.status == "00")
                {
                    if (response.detaillist == null)
                    {
                        if (response.status2 == "01")
                        {
                            result = response.remark2;
                        }
                        else
                        {
                            result = "已收妥未入账,请稍后再试";
                        }
                    }
                    else
                    {
                        List<BizTransResponseDetail> lstDetail = new List<BizTransResponseDetail>();
                        lstDetail = response.detaillist;
                        foreach (BizTransResponseDetail detail in lstDetail)
                        {
                            // If one write-back throws, the loop stops and the exception text
                            // becomes the result. Lines written before it stay written.
                            KftRemittingBankBack(detail, response, oseqid);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// KftRemittingBankBack 托收状态回写
        /// </summary>
        /// <param name="d"></param>
        /// <param name="response"></param>
        /// <param name="oseqid"></param>
        public void KftRemittingBankBack(BizTransResponseDetail d, BizTransQueryResponse response, string oseqid)
        {
            // A procode that contains "0000" anywhere becomes "成功(code)". Anything else becomes
            // the line's remark followed by the code. For example, "0000" gives "成功(0000)", and
            // remark "X" with code "1001" gives "X(1001)". A null procode throws at Contains.
            string summary = d.procode;
            if (d.procode.Contains("0000"))
            {
                summary = "成功(" + summary + ")";
            }
            else
            {
                summary = d.remark + "(" + summary + ")";
            }
            // The exec text is fixed and every value travels as a parameter. The amount is sent as
            // its ToString text, and HouseID is bound as VarChar here, although it is BigInt on
            // insert.
            string safeSql = "exec Charge_RemittingBankBack_KFT \r\n@BankCardID = @BankCardID,\r\n@RemittingBankDate = @RemittingBankDate,\r\n@BankBackBalance = @BankBackBalance,\r\n@ReceiveMessage = @ReceiveMessage,\r\n@Oseqid = @Oseqid,\r\n@Contractno = @Contractno,\r\n@HouseID = @HouseID,\r\n@UserID = @UserID\r\n";
            ParameterList parameter = new ParameterList();
            parameter.addParameter("@BankCardID", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(d.custaccno));
            parameter.addParameter("@RemittingBankDate", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(response.osubdate));
            parameter.addParameter("@BankBackBalance", SqlDbType.VarChar, 0, d.trnmoney.ToString());
            parameter.addParameter("@ReceiveMessage", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(summary));
            parameter.addParameter("@Oseqid", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(oseqid));
            parameter.addParameter("@Contractno", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(d.contractno));
            parameter.addParameter("@HouseID", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(d.outid));
            parameter.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            ReturnCode returnCode = DataSource.Execute(safeSql, parameter);
            parameter.clareParameters();
            if (returnCode.Code < 0)
            {
                // A negative code throws, which ends BiztranSquery's loop over the remaining
                // lines.
                throw new Exception(returnCode.Summary);
            }
        }

        /// <summary>
        /// SetException 设置托收异常
        /// </summary>
        /// <param name="ID"></param>
        public void SetException(long ID)
        {
            // KStatus 3 is the status the send methods' catch blocks set. The return code is not
            // checked.
            string sql = "update Wygl_Charge_KftRemittingBank  set KStatus=3  where ID=" + ID;
            ReturnCode returnCode = DataSource.Execute(sql);
        }

        /// <summary>
        /// SetFail 设置托收失败
        /// </summary>
        /// <param name="ID"></param>
        public void SetFail(long ID)
        {
            // KStatus -1 is the same status BiztranDelete sets, and the send paths use it for
            // rejected or mismatched batches.
            string sql = "update Wygl_Charge_KftRemittingBank  set KStatus=-1  where ID=" + ID;
            ReturnCode returnCode = DataSource.Execute(sql);
        }

        /// <summary>
        /// SetFail2 设置托收异常
        /// </summary>
        /// <param name="ID"></param>
        public void SetFail2(long ID)
        {
            // KStatus 4 is what SearchBatchAcpDetail sets when the stored order cannot be read
            // back. BiztranDelete accepts this status along with 0.
            string sql = "update Wygl_Charge_KftRemittingBank  set KStatus=4  where ID=" + ID;
            ReturnCode returnCode = DataSource.Execute(sql);
        }

        /// <summary>
        /// SetFail 设置托收失败-回滚使用
        /// </summary>
        /// <param name="ID"></param>
        public void SetFail(long ID, SqlConnection conn)
        {
            // Despite sharing the SetFail name, this overload sets KStatus 4, not -1, and runs on
            // the connection the caller supplies.
            string sql = "update Wygl_Charge_KftRemittingBank  set KStatus=4  where ID=" + ID;
            ReturnCode returnCode = DataSource.Execute(conn, sql);
        }

        public void SetFail(long ID, string connString)
        {
            // The string is decrypted before a new SqlConnection is built from it, so callers pass
            // the encrypted form.
            SetFail(ID, new SqlConnection(PublicFuction.Decrypt(connString)));
        }

        /// <summary>
        /// BiztranDelete 托收撤销
        /// </summary>
        /// <param name="ID"></param>
        public string BiztranDelete(long ID)
        {
            string result = "";
            try
            {
                // Both updates run only when the order's KStatus is 0 or 4. In that case the order
                // becomes -1 and every source row that points at it has KftID, KftDetailID and
                // BankType reset to 0. In any other state nothing changes and the result is empty.
                string sql = "IF  EXISTS(SELECT 1 from Wygl_Charge_KftRemittingBank with(nolock) where KStatus in(0,4) and ID=" + ID + ") ";
                sql += " begin ";
                sql += "  update Wygl_Charge_KftRemittingBank  set KStatus=-1  where ID=" + ID;
                sql += "  update Wygl_Charge_ChargeRemittingBank set KftID=0,KftDetailID=0,BankType=0  where KftID=" + ID;
                sql += " end ";
                ReturnCode retCode = DataSource.Execute(sql);
                // An empty result means success or no change. Only a negative return code or an
                // exception gives text.
                if (retCode.Code < 0)
                {
                    result = retCode.Message;
                }
            }
            catch (Exception ex)
            {
                result = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// BiztranSquery2 托收单描述性查询
        /// </summary>
        /// <param name="oseqid"></param>
        /// <returns></returns>
        public int BiztranSquery2(string oseqid)
        {
            // The method returns 1 only when the gateway call completes with status "00". Any
            // other status, and any exception including a parameter or network failure, gives 0.
            // Nothing is written back.
            int result = 0;
            try
            {
                SystemParamValue ss = new SystemParamValue();
                string WsAddress = ss.getParamValue(conn, "30350065", "1");
                string CorpNo = ss.getParamValue(conn, "30350065", "2");
                string BankNo = ss.getParamValue(conn, "30350065", "3");
                string TranType = ss.getParamValue(conn, "30350065", "4");
                string FeeItem = ss.getParamValue(conn, "30350065", "5");
                string pfxPath = ss.getParamValue(conn, "30350065", "6");
                string pfxName = ss.getParamValue(conn, "30350065", "7");
                string sigPfxNamePwd = ss.getParamValue(conn, "30350065", "8");
                string batchProp = ss.getParamValue(conn, "30350065", "9");
                Random rd = new Random();
                // As in BiztranSquery, the message number is random, from 10000 to 99998.
                int msgNo = rd.Next(10000, 99999);
                MsgHeader header = new MsgHeader
                {
                    msgType = "BIZTRANSQUERY",
                    version = "2.0",
                    subNode = CorpNo,
                    msgNo = msgNo,
                    respType = "1",
                    zipType = "0",
                    returnEncrypt = false,
                    gatewayVersion = "2.0",
                    sendTime = DateTime.Now
                };

                BizTransQueryEntity bizTransQueryEntity = new BizTransQueryEntity();
                bizTransQueryEntity.querytype = "1";
                bizTransQueryEntity.omsgtype = "BATCHACP";
                bizTransQueryEntity.oversion = "2.0";
                bizTransQueryEntity.osubnode = CorpNo;
                bizTransQueryEntity.oseqid = oseqid;

                SendParamters sendParameters = new SendParamters
                {
                    transferType = TransferType.HTTPS,
                    encryptCrtPath = AppDomain.CurrentDomain.BaseDirectory + "KFT\\" + pfxPath,
                    signPfxPath = AppDomain.CurrentDomain.BaseDirectory + "KFT\\" + pfxName,
                    signPfxPwd = sigPfxNamePwd,
                    wsAddr = WsAddress
                };
                string sendrsJson = JsonConvert.SerializeObject(bizTransQueryEntity);
                dbLog.LogMessage("快付通托收查询请求:" + sendrsJson);
                InsertSystemLog("快付通托收查询请求:" + sendrsJson);
                MsgSender sender = new MsgSender(header, bizTransQueryEntity, sendParameters);
                BizTransQueryResponse response = new BizTransQueryResponse();
                sender.Send(response);
                string receiveJson = JsonConvert.SerializeObject(response);
                dbLog.LogMessage("快付通托收查询返回:" + receiveJson);
                InsertSystemLog("快付通托收查询返回:" + receiveJson);
                if (response.status == "00")
                {
                    result = 1;
                }
            }
            catch (Exception ex)
            {
                result = 0;
            }
            return result;
        }

        /// <summary>
        /// GuidTo16String
        /// </summary>
        /// <returns></returns>
        private string GuidTo16String()
        {
            // The loop multiplies (byte + 1) over all 16 GUID bytes, wrapping in long arithmetic
            // by default. For example, bytes 1, 2 and 3 alone would give 2*3*4 = 24. The current
            // Ticks are subtracted and the result is written as lowercase hex without padding, so
            // its length varies and a negative value prints as 16 two's-complement digits.
            long i = 1;
            byte j;
            Guid guid = Guid.NewGuid();
            byte[] buffer = guid.ToByteArray();
            for (int b = 0; b < buffer.Length; b++, i *= ((int)(j + 1)))
            {
                j = buffer[b];
            }
            return string.Format("{0:x}", (i - DateTime.Now.Ticks));
        }

        private void InsertSystemLog(string message)
        {
            // Each message goes through a new SystemOperationLog instance.
            new SystemOperationLog().add(message);
        }

        public ReturnCode addLog(SqlConnection conn, string summary, long UserID)
        {
            //记录Log
            ReturnCode rtnValue = new ReturnCode();

            // IP and TypeID are stored as empty strings, and the date comes from the server's
            // getdate().
            string safeSql = "Insert Into System_OPerationLog (UserID,Summary,IP,TypeID,OperatorDate) values (@UserID,@Summary,@IP,@TypeID,getdate())";
            try
            {

                ParameterList pl = new ParameterList();
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, UserID);
                pl.addParameter("@ip", SqlDbType.VarChar, 0, "");
                pl.addParameter("@summary", SqlDbType.VarChar, 0, summary);
                pl.addParameter("@TypeID", SqlDbType.VarChar, 0, "");
                return DataSource.Execute(conn, safeSql, pl);
            }
            catch (Exception ex)
            {
                // Any exception becomes a ReturnCode with Code -999 and the exception message
                // instead of being thrown.
                rtnValue.Summary = ex.Message;
                rtnValue.Code = -999;
                return rtnValue;
            }
        }

        /// <summary>
        /// 删除重复托收记录
        /// </summary>
        /// <param name="RemittingBankBeginDate"></param>
        /// <param name="RemittingBankEndDate"></param>
        public void DeteleRepeatRemittingBank(string RemittingBankBeginDate, string RemittingBankEndDate)
        {
            try
            {
                ParameterList parameter = new ParameterList();
                // The two dates are passed as VarChar(10) strings in the caller's format, without
                // parsing.
                parameter.addParameter("@RemittingBankBeginDate", SqlDbType.VarChar, 10, RemittingBankBeginDate);
                parameter.addParameter("@RemittingBankEndDate", SqlDbType.VarChar, 10, RemittingBankEndDate);
                // The method returns nothing. The procedure's return code and any exception stay
                // inside the method, so callers cannot tell how many records were removed.
                ReturnCode returnCode = DataSource.RunProc("Wygl_Charge_DeteleRepeatRemittingBank", parameter);
                parameter.clareParameters();
            }
            catch (Exception ex)
            {
            }
        }
        #endregion
    }
}
