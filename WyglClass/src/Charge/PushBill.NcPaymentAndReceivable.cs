/*
 * Sends payment settlement bills and sales receivable bills to a finance system, one bill per ID
 * in a comma-separated list, and records each outcome in the database. For each ID, the push
 * methods load a header table and a detail table from Charge_API_GetBillService and map them into
 * the generated service entities. They then either call a service proxy or, when the system
 * parameter read from "303534100"/"4" is non-empty, post the serialized JSON over HTTP with an MD5
 * signature. Each result is written back through stored procedures as NcBillNo plus an IsPush flag
 * of 1 or 0. After a success, NeedCreateFile and IsPushExcel decide whether an export file is
 * generated and whether SubmitReturnToNCCW is called. AddLog and GetLog both go through
 * Charge_API_GetBillServiceLog, each with its own parameter set.
 */
using System;
using System.Data;
using System.Linq;
using BelleRia;
using BelleRia.Ado;
using BelleRia.Base;
using BelleRia.Log;
using WyglClass.PushPaymentBillService;
using WyglClass.PushReceivableBillService;
using System.Security.Cryptography;
using System.Data.SqlClient;
using System.Data.Common;

namespace WyglClass.Charge
{
    /// <summary>
    /// 推送应收付款单
    /// </summary>
    public partial class PushBill
    {
        #region NC
        #region 推送付款结算单到财务接口
        /// <summary>
        /// 推送付款结算单到财务接口
        /// </summary>
        /// <param name="paramString">主键ID</param>
        /// <returns>1：成功 其它：失败</returns>
        public string PushPayment2(string paramString)
        {
            // ret starts as "0" and ends as "1" unless some ID fails. A failure stores that ID's
            // message here, and a later success never resets it, so the caller gets the message of
            // the most recent failing ID.
            string ret = "0";
            // This value chooses the transport for every ID in the call. An empty string selects
            // the service proxy with fromsys "jzwy". Any other value selects the HTTP post with
            // fromsys "lswy" and is passed to DoPostJsonForYJLLS.
            string corpcodeload = PublicFuction.CNullToStr(new SystemParamValue().getParamValue("303534100", "4")); // 兰石NC账套编码
            // The key read here is the first part of the signature string and is also passed to
            // the HTTP post. It is only used on the non-empty corpcodeload path.
            string pk_OrgElneFen = new SystemParamValue().getParamValue("303534100", "5"); // 兰石账套主键
            string[] charge_ids = paramString.Split(',');
            if (charge_ids.Length > 0)
            {
                #region 新NC接口
                // IDs are handled independently. An exception in one ID is caught inside the loop,
                // so the remaining IDs are still pushed.
                foreach (string id in charge_ids)
                {
                    try
                    {
                        // Called before the bill data is read, for every ID, including IDs that
                        // later turn out to have no header or detail rows.
                        UpdateReceiveID(id);
                        // This random value is only a placeholder. Once a header row exists it is
                        // replaced by the bill's VoucherBatchGuid, which then labels every log
                        // line for this ID.
                        string guid = GuidTo16String();
                        ParameterList parameters = new ParameterList();
                        parameters.addParameter("@ID", SqlDbType.BigInt, 0, id);
                        // VoucherType 3 asks the procedure for payment bill data. The receivable
                        // method passes 1 to the same procedure.
                        parameters.addParameter("@VoucherType", SqlDbType.Int, 0, 3);
                        DataSet ds_store2 = new DataSet();
                        ReturnCode retCode2 = DataSource.RunProc("Charge_API_GetBillService", parameters, ds_store2);
                        // Table 0 holds the header (only row 0 is read) and table 1 holds the
                        // detail lines. With fewer than two tables, no header rows or no detail
                        // rows, nothing is sent, no status is written back and ret is left as it
                        // was.
                        if (ds_store2.Tables.Count > 1)
                        {
                            DataTable dt_table2 = ds_store2.Tables[0];
                            DataTable dt_table3 = ds_store2.Tables[1];
                            if (dt_table2.Rows.Count > 0)
                            {
                                PushPaymentBillService.PushPaymentBillBz entity1 = new PushPaymentBillService.PushPaymentBillBz();
                                PushPaymentBillService.PaymentBillHeader entity2 = new PushPaymentBillService.PaymentBillHeader();
                                entity2.corp = PublicFuction.CNullToStr(dt_table2.Rows[0]["Dep_Code"]);
                                // The voucher date is sent as text in yyyy-MM-dd form.
                                entity2.filldate = PublicFuction.CNullToDate(dt_table2.Rows[0]["VoucherDate"]).ToString("yyyy-MM-dd");
                                entity2.fromsys = "jzwy";
                                if (corpcodeload != "")
                                {
                                    entity2.fromsys = "lswy";
                                }
                                entity2.totle = PublicFuction.CNullToStr(dt_table2.Rows[0]["VoucherAmount"]);
                                entity2.lrr = "";
                                // The VoucherBatchGuid from the header becomes the document number
                                // sent to the finance side. The same value is passed to
                                // SubmitReturnToNCCW after a successful push.
                                guid = PublicFuction.CNullToStr(dt_table2.Rows[0]["VoucherBatchGuid"]);
                                entity2.docno = guid;
                                if (dt_table3.Rows.Count > 0)
                                {
                                    // One body entry is built per detail row, in the row order
                                    // returned by the procedure.
                                    PushPaymentBillService.PaymentBillBody[] entity3s = new PushPaymentBillService.PaymentBillBody[dt_table3.Rows.Count];
                                    for (int i = 0; i < dt_table3.Rows.Count; i++)
                                    {
                                        entity3s[i] = new PushPaymentBillService.PaymentBillBody();
                                        entity3s[i].digest = "";
                                        entity3s[i].staffno = "";
                                        entity3s[i].subject = PublicFuction.CNullToStr(dt_table3.Rows[i]["ChargeItemName"]);
                                        entity3s[i].dept = "";
                                        entity3s[i].cbzx = "";
                                        entity3s[i].sfbz = PublicFuction.CNullToStr(dt_table3.Rows[i]["ChargeItemCode"]);
                                        entity3s[i].paytype = PublicFuction.CNullToStr(dt_table3.Rows[i]["SquareTypeName"]);
                                        entity3s[i].bankno = PublicFuction.CNullToStr(dt_table3.Rows[i]["BankAccount"]);
                                        entity3s[i].clientname = "业主";
                                        entity3s[i].currency = "人民币";
                                        entity3s[i].area = PublicFuction.CNullToStr(dt_table3.Rows[i]["DepartmentName"]);
                                        entity3s[i].project = PublicFuction.CNullToStr(dt_table3.Rows[i]["HouseName"]);
                                        entity3s[i].amount = PublicFuction.CNullToStr(dt_table3.Rows[i]["TotalAmount"]);
                                        entity3s[i].amountws = PublicFuction.CNullToStr(dt_table3.Rows[i]["NotTaxAmount"]);
                                        entity3s[i].taxrate = PublicFuction.CNullToStr(dt_table3.Rows[i]["TaxRate"]);
                                        // zdy15 is "是" only when ChargeItemID reads as the string
                                        // "0". For example, ChargeItemID 0 gives "是" and 17 gives
                                        // "否".
                                        entity3s[i].zdy15 = PublicFuction.CNullToStr(dt_table3.Rows[i]["ChargeItemID"]) == "0" ? "是" : "否";
                                        entity3s[i].zdy16 = PublicFuction.CNullToStr(dt_table3.Rows[i]["Remark"]);
                                    }
                                    entity1.BzPaymentBillBodys = entity3s;
                                    entity1.BzPaymentBillHeader = entity2;
                                    //推送接口
                                    string json2 = Newtonsoft.Json.JsonConvert.SerializeObject(entity1); // 将对象转换为json
                                    // An empty corpcodeload sends through the generated service
                                    // proxy; otherwise the HTTP branch below is used.
                                    if (corpcodeload == "")
                                    {
                                        InsertSystemLog("推送付款结算单到财务接口[" + guid + "]:" + json2);
                                        // 调用接口
                                        PushPaymentBillBzServicePortTypeClient proxy = new PushPaymentBillBzServicePortTypeClient();
                                        PushPaymentBillBzResponse response = proxy.PushPaymentBillBz(entity1);
                                        PushPaymentBillService.BillReturn ret_filedate = response.BzPaymentBillReturn;
                                        // success is compared as the string "1", so any other
                                        // value, including null, takes the failure branch.
                                        if (ret_filedate.success == "1")
                                        {
                                            ParameterList p = new ParameterList();
                                            p.addParameter("@ID", SqlDbType.BigInt, 0, id);
                                            // On success the service's message text is stored as
                                            // the bill number for this ID, and IsPush 1 marks it
                                            // as pushed.
                                            p.addParameter("@NcBillNo", SqlDbType.VarChar, 0, ret_filedate.message);
                                            p.addParameter("@IsPush", SqlDbType.Int, 0, 1);
                                            DataSet dset = new DataSet();
                                            DataSource.RunProc("Charge_API_PushPaymentBillService", p, dset);
                                            //添加到日志系统
                                            InsertSystemLog("推送付款结算单到财务接口成功[" + guid + "]:" + Newtonsoft.Json.JsonConvert.SerializeObject(ret_filedate));
                                            DBLog.LogDebugTime("推送付款结算单到财务接口成功[" + guid + "]:" + Newtonsoft.Json.JsonConvert.SerializeObject(ret_filedate));
                                            // Only turns the initial "0" into "1". An earlier ID's
                                            // failure message is kept.
                                            if (ret == "0") ret = "1";
                                            //生成凭证文件
                                            if (NeedCreateFile(id) && IsPushExcel(id)) ToExcelPayment(id);
                                            // NeedCreateFile is queried again here, after any
                                            // export has been generated, to decide whether the
                                            // guid is submitted with "1".
                                            if (NeedCreateFile(id))
                                            //回写
                                                SubmitReturnToNCCW(guid, "1");
                                        }
                                        else
                                        {
                                            //添加到日志系统
                                            InsertSystemLog("推送付款结算单到财务接口失败[" + guid + "]：" + ret_filedate.message);
                                            // The raw message is logged before it is rewritten
                                            // below, so the logs keep the original text while the
                                            // database gets the normalized one.
                                            DBLog.LogDebugTime("推送付款结算单到财务接口失败[" + guid + "]：" + ret_filedate.message);
                                            // Any message containing "java" is replaced with a
                                            // generic text. The errcode check comes next, so
                                            // errcode "1005" overrides it with "同步超时".
                                            if (ret_filedate.message.Contains("java"))
                                            {
                                                ret_filedate.message = "NC接口异常,请联系NC管理员确认";
                                            }
                                            if (ret_filedate.errcode == "1005")
                                            {
                                                ret_filedate.message = "同步超时";
                                            }
                                            ParameterList p = new ParameterList();
                                            p.addParameter("@ID", SqlDbType.BigInt, 0, id);
                                            // The stored message is capped at 3000 characters. For
                                            // example, a 3500-character message keeps its first
                                            // 3000 characters, and a 200-character one is stored
                                            // whole.
                                            p.addParameter("@NcBillNo", SqlDbType.VarChar, 0, ret_filedate.message.Length > 3000 ? ret_filedate.message.Substring(0, 3000) : ret_filedate.message);
                                            p.addParameter("@IsPush", SqlDbType.Int, 0, 0);
                                            DataSet dset = new DataSet();
                                            DataSource.RunProc("Charge_API_PushPaymentBillService", p, dset);
                                            // The failure text returned to the caller uses the
                                            // normalized message, not the truncated one.
                                            ret = "推送付款结算单到财务接口失败[" + guid + "]：" + ret_filedate.message;
                                        }
                                    }
                                    else
                                    {
                                        #region 推送兰石
                                        // The signature input is the key from parameter "5", then
                                        // the value of parameter "6", then the current time to the
                                        // minute as yyyyMMddHHmm. Two calls within the same minute
                                        // therefore produce the same key.
                                        string sign = pk_OrgElneFen + new SystemParamValue().getParamValue("303534100", "6") + DateTime.Now.ToString("yyyyMMddHHmm");
                                        // The 32-character MD5 of the signature string is sent
                                        // with the request and also written into the request log.
                                        string md5key = GetMd5Hash32(sign);
                                        InsertSystemLog("推送兰石付款结算单到财务接口[" + guid + "]:" + json2 + "|" + md5key);
                                        //推送接口
                                        string ret_apply = DoHttpPost.DoPostJsonForYJLLS(json2, corpcodeload, pk_OrgElneFen, "pushCmpPayBill", md5key);
                                        InsertSystemLog("推送兰石付款结算单到财务接口[" + guid + "]返回:" + ret_apply);
                                        #region 更新传输表信息为已传输
                                        //解析返回信息
                                        PushNCLSReturn entity4 = Newtonsoft.Json.JsonConvert.DeserializeObject<PushNCLSReturn>(ret_apply);
                                        // Mirrors the proxy branch: success must be the string
                                        // "1", and the message becomes NcBillNo.
                                        if (entity4.success == "1")
                                        {
                                            ParameterList p = new ParameterList();
                                            p.addParameter("@ID", SqlDbType.BigInt, 0, id);
                                            p.addParameter("@NcBillNo", SqlDbType.VarChar, 0, entity4.message);
                                            p.addParameter("@IsPush", SqlDbType.Int, 0, 1);
                                            DataSet dset = new DataSet();
                                            DataSource.RunProc("Charge_API_PushPaymentBillService", p, dset);
                                            //添加到日志系统
                                            InsertSystemLog("推送付款结算单到财务接口成功[" + guid + "]:" + Newtonsoft.Json.JsonConvert.SerializeObject(entity4));
                                            DBLog.LogDebugTime("推送付款结算单到财务接口成功[" + guid + "]:" + Newtonsoft.Json.JsonConvert.SerializeObject(entity4));
                                            if (ret == "0") ret = "1";
                                            //生成凭证文件
                                            if (NeedCreateFile(id) && IsPushExcel(id)) ToExcelPayment(id);
                                            if (NeedCreateFile(id))
                                            //回写
                                                SubmitReturnToNCCW(guid, "1");
                                        }
                                        else
                                        {
                                            //添加到日志系统
                                            InsertSystemLog("推送付款结算单到财务接口失败[" + guid + "]：" + entity4.message);
                                            DBLog.LogDebugTime("推送付款结算单到财务接口失败[" + guid + "]：" + entity4.message);
                                            // The message is normalized in the same order as the
                                            // proxy branch: first the "java" replacement, then
                                            // errcode "1005", which wins when both apply.
                                            if (entity4.message.Contains("java"))
                                            {
                                                entity4.message = "NC接口异常,请联系NC管理员确认";
                                            }
                                            if (entity4.errcode == "1005")
                                            {
                                                entity4.message = "同步超时";
                                            }
                                            ParameterList p = new ParameterList();
                                            p.addParameter("@ID", SqlDbType.BigInt, 0, id);
                                            // Truncated to 3000 characters before storage, exactly
                                            // as in the proxy branch.
                                            p.addParameter("@NcBillNo", SqlDbType.VarChar, 0, entity4.message.Length > 3000 ? entity4.message.Substring(0, 3000) : entity4.message);
                                            p.addParameter("@IsPush", SqlDbType.Int, 0, 0);
                                            DataSet dset = new DataSet();
                                            DataSource.RunProc("Charge_API_PushPaymentBillService", p, dset);
                                            ret = "推送付款结算单到财务接口失败[" + guid + "]：" + entity4.message;
                                        }
                                        #endregion
                                        #endregion
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception xe)
                    {
                        // Any exception while handling this ID marks it IsPush 0 with the fixed
                        // text "同步超时". The exception message, not that text, becomes ret, and the
                        // loop moves to the next ID.
                        ParameterList p = new ParameterList();
                        p.addParameter("@ID", SqlDbType.BigInt, 0, id);
                        p.addParameter("@NcBillNo", SqlDbType.VarChar, 0, "同步超时");
                        p.addParameter("@IsPush", SqlDbType.Int, 0, 0);
                        DataSet dset = new DataSet();
                        DataSource.RunProc("Charge_API_PushPaymentBillService", p, dset);
                        ret = xe.Message; continue;
                    }
                }
                // With no failure recorded, the result is "1". This also covers the case where no
                // ID produced a request.
                if (ret == "0") ret = "1";
                #endregion
            }
            return ret;
        }
        #endregion
        #region 推送销售应收单到财务接口
        /// <summary>
        /// 推送销售应收单到财务接口
        /// </summary>
        /// <param name="paramString">收费ID</param>
        /// <returns>1：成功 其它：失败</returns>
        public string PushReceivable2(string paramString)
        {
            // Same result rules as PushPayment2: "1" when nothing failed, otherwise the message of
            // the most recent failing ID.
            string ret = "0";

            string[] charge_ids = paramString.Split(',');
            string corpcodeload = PublicFuction.CNullToStr(new SystemParamValue().getParamValue("303534100", "4")); // 兰石NC账套编码
            string pk_OrgElneFen = new SystemParamValue().getParamValue("303534100", "5"); // 兰石账套主键
            if (charge_ids.Length > 0)
            {
                #region 新NC接口
                // Each ID is processed in its own try block, so one failure does not stop the
                // rest.
                foreach (string id in charge_ids)
                {
                    try
                    {  
                     UpdateReceiveID(id);
                        string guid = GuidTo16String();
                        ParameterList parameters = new ParameterList();
                        parameters.addParameter("@ID", SqlDbType.BigInt, 0, id);
                        // VoucherType 1 selects receivable bill data from the same procedure the
                        // payment method calls with 3.
                        parameters.addParameter("@VoucherType", SqlDbType.Int, 0, 1);
                        DataSet ds_store2 = new DataSet();
                        ReturnCode retCode2 = DataSource.RunProc("Charge_API_GetBillService", parameters, ds_store2);
                        // Needs both the header table and the detail table, as in the payment
                        // method. Missing tables or rows skip the ID with no write-back.
                        if (ds_store2.Tables.Count > 1)
                        {
                            DataTable dt_table2 = ds_store2.Tables[0];
                            DataTable dt_table3 = ds_store2.Tables[1];
                            if (dt_table2.Rows.Count > 0)
                            {
                                PushReceivableBillService.PushReceivableBillBz entity1 = new PushReceivableBillService.PushReceivableBillBz();
                                PushReceivableBillService.ReceivableBillHeader entity2 = new PushReceivableBillService.ReceivableBillHeader();
                                entity2.corp = PublicFuction.CNullToStr(dt_table2.Rows[0]["Dep_Code"]);
                                entity2.filldate = PublicFuction.CNullToDate(dt_table2.Rows[0]["VoucherDate"]).ToString("yyyy-MM-dd");
                                entity2.fromsys = "jzwy";
                                if (corpcodeload != "")
                                {
                                    entity2.fromsys = "lswy";
                                }
                                entity2.totle = PublicFuction.CNullToStr(dt_table2.Rows[0]["VoucherAmount"]);
                                // The VoucherBatchGuid is sent as billcode here, where the payment
                                // bill sends it as docno. It also labels the logs and is passed to
                                // SubmitReturnToNCCW.
                                guid = PublicFuction.CNullToStr(dt_table2.Rows[0]["VoucherBatchGuid"]);
                                entity2.billcode = guid;
                                if (dt_table3.Rows.Count > 0)
                                {
                                    // One body entry per detail row, in procedure order.
                                    PushReceivableBillService.ReceivableBillBody[] entity3s = new PushReceivableBillService.ReceivableBillBody[dt_table3.Rows.Count];
                                    for (int i = 0; i < dt_table3.Rows.Count; i++)
                                    {
                                        entity3s[i] = new PushReceivableBillService.ReceivableBillBody();
                                        entity3s[i].sfbz = PublicFuction.CNullToStr(dt_table3.Rows[i]["ChargeItemCode"]);
                                        // For receivables, the Remark column is sent as costtype,
                                        // where the payment bill sends it as zdy16.
                                        entity3s[i].costtype = PublicFuction.CNullToStr(dt_table3.Rows[i]["Remark"]);
                                        // The client name is the row's CustomerCode only when
                                        // CustomerType reads "2"; every other type, including
                                        // empty, sends "业主". For example, type "2" with code C001
                                        // sends C001, and type "1" sends "业主".
                                        entity3s[i].clientname = PublicFuction.CNullToStr(dt_table3.Rows[i]["CustomerType"]) == "2" ? PublicFuction.CNullToStr(dt_table3.Rows[i]["CustomerCode"]) : "业主";
                                        entity3s[i].area = PublicFuction.CNullToStr(dt_table3.Rows[i]["DepartmentName"]);
                                        entity3s[i].project = PublicFuction.CNullToStr(dt_table3.Rows[i]["HouseName"]);
                                        entity3s[i].amount = PublicFuction.CNullToStr(dt_table3.Rows[i]["TotalAmount"]);
                                        entity3s[i].amountws = PublicFuction.CNullToStr(dt_table3.Rows[i]["NotTaxAmount"]);
                                        entity3s[i].taxrate = PublicFuction.CNullToStr(dt_table3.Rows[i]["TaxRate"]);
                                        entity3s[i].jylb = "";
                                        // zdy6 follows the same rule as the payment bill's zdy15:
                                        // "是" only when ChargeItemID is "0".
                                        entity3s[i].zdy6 = PublicFuction.CNullToStr(dt_table3.Rows[i]["ChargeItemID"]) == "0" ? "是" : "否";
                                    }

                                    entity1.BzReceivableBillBodys = entity3s;
                                    entity1.BzReceivableBillHeader = entity2;
                                    //推送接口
                                    string json2 = Newtonsoft.Json.JsonConvert.SerializeObject(entity1); // 将对象转换为json
                                    // The transport is chosen by corpcodeload, as in the payment
                                    // method.
                                    if (corpcodeload == "")
                                    {
                                        InsertSystemLog("推送销售应收单到财务接口[" + guid + "]:" + json2);
                                        // 调用接口
                                        PushReceivableBillBzServicePortTypeClient proxy = new PushReceivableBillBzServicePortTypeClient();
                                        // The proxy returns its outcome in BzReceivableReturn,
                                        // which has the same success, message and errcode fields
                                        // as the payment return type.
                                        PushReceivableBillBzResponse response = proxy.PushReceivableBillBz(entity1);
                                        PushReceivableBillService.BillReturn ret_filedate = response.BzReceivableReturn;
                                        if (ret_filedate.success == "1")
                                        {
                                            ParameterList p = new ParameterList();
                                            p.addParameter("@ID", SqlDbType.BigInt, 0, id);
                                            p.addParameter("@NcBillNo", SqlDbType.VarChar, 0, ret_filedate.message);
                                            p.addParameter("@IsPush", SqlDbType.Int, 0, 1);
                                            DataSet dset = new DataSet();
                                            // Receivable status is written twice with the same ID,
                                            // bill number and IsPush: once to the receivable
                                            // procedure and once to the discount procedure.
                                            DataSource.RunProc("Charge_API_PushReceivableBillService", p, dset);
                                            ParameterList pp = new ParameterList();
                                            pp.addParameter("@ID", SqlDbType.BigInt, 0, id);
                                            pp.addParameter("@NcBillNo", SqlDbType.VarChar, 0, ret_filedate.message);
                                            pp.addParameter("@IsPush", SqlDbType.Int, 0, 1);
                                            // The DataSet from the previous call is reused for the
                                            // discount procedure's output.
                                            DataSource.RunProc("Charge_API_PushDisCountBillService", pp, dset);
                                            //添加到日志系统
                                            InsertSystemLog("推送销售应收单到财务接口成功[" + guid + "]:" + Newtonsoft.Json.JsonConvert.SerializeObject(ret_filedate));
                                            DBLog.LogDebugTime("推送销售应收单到财务接口成功[" + guid + "]:" + Newtonsoft.Json.JsonConvert.SerializeObject(ret_filedate));
                                            // Only turns the initial "0" into "1", so an earlier
                                            // failure message survives.
                                            if (ret == "0") ret = "1";
                                            //生成凭证文件
                                            if (NeedCreateFile(id) && IsPushExcel(id)) ToExcelReceivable(id);
                                            if (NeedCreateFile(id))
                                            //回写
                                                SubmitReturnToNCCW(guid, "1");
                                        }
                                        else
                                        {
                                            //添加到日志系统
                                            InsertSystemLog("推送销售应收单到财务接口失败[" + guid + "]：" + ret_filedate.message);
                                            DBLog.LogDebugTime("推送销售应收单到财务接口失败[" + guid + "]：" + ret_filedate.message);
                                            // Normalization order: the "java" rewrite first, then
                                            // errcode "1005" overrides it.
                                            if (ret_filedate.message.Contains("java"))
                                            {
                                                ret_filedate.message = "NC接口异常,请联系NC管理员确认";
                                            }
                                            if (ret_filedate.errcode == "1005")
                                            {
                                                ret_filedate.message = "同步超时";
                                            }
                                            ParameterList p = new ParameterList();
                                            p.addParameter("@ID", SqlDbType.BigInt, 0, id);
                                            // Both procedures receive the same message, capped at
                                            // 3000 characters.
                                            p.addParameter("@NcBillNo", SqlDbType.VarChar, 0, ret_filedate.message.Length > 3000 ? ret_filedate.message.Substring(0, 3000) : ret_filedate.message);
                                            p.addParameter("@IsPush", SqlDbType.Int, 0, 0);
                                            DataSet dset = new DataSet();
                                            DataSource.RunProc("Charge_API_PushReceivableBillService", p, dset);
                                            ParameterList pp = new ParameterList();
                                            pp.addParameter("@ID", SqlDbType.BigInt, 0, id);
                                            pp.addParameter("@NcBillNo", SqlDbType.VarChar, 0, ret_filedate.message.Length > 3000 ? ret_filedate.message.Substring(0, 3000) : ret_filedate.message);
                                            pp.addParameter("@IsPush", SqlDbType.Int, 0, 0);
                                            DataSource.RunProc("Charge_API_PushDisCountBillService", pp, dset);
                                            ret = "推送销售应收单到财务接口失败[" + guid + "]：" + ret_filedate.message;
                                        }
                                    }
                                    else
                                    {
                                        #region 推送兰石
                                        // Same minute-precision signature as the payment method,
                                        // built from parameter "5", parameter "6" and
                                        // yyyyMMddHHmm.
                                        string sign = pk_OrgElneFen + new SystemParamValue().getParamValue("303534100", "6") + DateTime.Now.ToString("yyyyMMddHHmm");
                                        string md5key = GetMd5Hash32(sign);
                                        InsertSystemLog("推送兰石销售应收单到财务接口[" + guid + "]:" + json2 + "|" + md5key);
                                        //推送接口
                                        string ret_apply = DoHttpPost.DoPostJsonForYJLLS(json2, corpcodeload, pk_OrgElneFen, "pushRecBill", md5key);
                                        InsertSystemLog("推送兰石销售应收单到财务接口[" + guid + "]返回:" + ret_apply);
                                        #region 更新传输表信息为已传输
                                        //解析返回信息
                                        PushNCLSReturn entity4 = Newtonsoft.Json.JsonConvert.DeserializeObject<PushNCLSReturn>(ret_apply);
                                        if (entity4.success == "1")
                                        {
                                            ParameterList p = new ParameterList();
                                            p.addParameter("@ID", SqlDbType.BigInt, 0, id);
                                            p.addParameter("@NcBillNo", SqlDbType.VarChar, 0, entity4.message);
                                            p.addParameter("@IsPush", SqlDbType.Int, 0, 1);
                                            DataSet dset = new DataSet();
                                            // On success both the receivable and the discount
                                            // procedures receive IsPush 1 and the returned
                                            // message.
                                            DataSource.RunProc("Charge_API_PushReceivableBillService", p, dset);
                                            ParameterList pp = new ParameterList();
                                            pp.addParameter("@ID", SqlDbType.BigInt, 0, id);
                                            pp.addParameter("@NcBillNo", SqlDbType.VarChar, 0, entity4.message);
                                            pp.addParameter("@IsPush", SqlDbType.Int, 0, 1);
                                            DataSource.RunProc("Charge_API_PushDisCountBillService", pp, dset);

                                            //添加到日志系统
                                            InsertSystemLog("推送兰石销售应收单到财务接口成功[" + guid + "]:" + Newtonsoft.Json.JsonConvert.SerializeObject(entity4));
                                            DBLog.LogDebugTime("推送兰石销售应收单到财务接口成功[" + guid + "]:" + Newtonsoft.Json.JsonConvert.SerializeObject(entity4));
                                            if (ret == "0") ret = "1";
                                            //生成凭证文件
                                            if (NeedCreateFile(id) && IsPushExcel(id)) ToExcelReceivable(id);
                                            if (NeedCreateFile(id))
                                                //回写
                                                SubmitReturnToNCCW(guid, "1");
                                        }
                                        else
                                        {
                                            //添加到日志系统
                                            InsertSystemLog("推送兰石销售应收单到财务接口失败[" + guid + "]：" + entity4.message);
                                            DBLog.LogDebugTime("推送兰石销售应收单到财务接口失败[" + guid + "]：" + entity4.message);
                                            // The message is rewritten in the same order as
                                            // elsewhere, so errcode "1005" wins over the "java"
                                            // rule.
                                            if (entity4.message.Contains("java"))
                                            {
                                                entity4.message = "NC接口异常,请联系NC管理员确认";
                                            }
                                            if (entity4.errcode == "1005")
                                            {
                                                entity4.message = "同步超时";
                                            }
                                            ParameterList p = new ParameterList();
                                            p.addParameter("@ID", SqlDbType.BigInt, 0, id);
                                            // Both status procedures get the normalized message,
                                            // cut to at most 3000 characters.
                                            p.addParameter("@NcBillNo", SqlDbType.VarChar, 0, entity4.message.Length > 3000 ? entity4.message.Substring(0, 3000) : entity4.message);
                                            p.addParameter("@IsPush", SqlDbType.Int, 0, 0);
                                            DataSet dset = new DataSet();
                                            DataSource.RunProc("Charge_API_PushReceivableBillService", p, dset);
                                            ParameterList pp = new ParameterList();
                                            pp.addParameter("@ID", SqlDbType.BigInt, 0, id);
                                            pp.addParameter("@NcBillNo", SqlDbType.VarChar, 0, entity4.message.Length > 3000 ? entity4.message.Substring(0, 3000) : entity4.message);
                                            pp.addParameter("@IsPush", SqlDbType.Int, 0, 0);
                                            DataSource.RunProc("Charge_API_PushDisCountBillService", pp, dset);
                                            ret = "推送兰石销售应收单到财务接口失败[" + guid + "]：" + entity4.message;
                                        }
                                        #endregion
                                        #endregion
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception xe)
                    {
                        // Any exception marks the ID as not pushed with "同步超时" in both the
                        // receivable and discount procedures, and the loop continues.
                        ParameterList p = new ParameterList();
                        p.addParameter("@ID", SqlDbType.BigInt, 0, id);
                        p.addParameter("@NcBillNo", SqlDbType.VarChar, 0, "同步超时");
                        p.addParameter("@IsPush", SqlDbType.Int, 0, 0);
                        DataSet dset = new DataSet();
                        DataSource.RunProc("Charge_API_PushReceivableBillService", p, dset);
                        ParameterList pp = new ParameterList();
                        pp.addParameter("@ID", SqlDbType.BigInt, 0, id);
                        pp.addParameter("@NcBillNo", SqlDbType.VarChar, 0, "同步超时");
                        pp.addParameter("@IsPush", SqlDbType.Int, 0, 0);
                        DataSource.RunProc("Charge_API_PushDisCountBillService", pp, dset);
                        ret = xe.Message; continue;
                    }
                }
                // "1" is returned when no ID recorded a failure, including when no ID had data to
                // send.
                if (ret == "0") ret = "1";
                #endregion
            }
            return ret;
        }
        #endregion
        #endregion

        /// <summary>
        /// 保存日志接口
        /// </summary>
        /// <param name="voucherBatchGuid"></param>
        /// <param name="type"></param>
        /// <param name="userId"></param>
        /// <param name="reason"></param>
        /// <returns></returns>
        public int AddLog(string voucherBatchGuid,int type, long userId,string reason)
        {
            // Writes one log entry for a voucher batch through Charge_API_GetBillServiceLog.
            // reason is declared with length 5000 and the batch guid with length 50.
            ParameterList parameters = new ParameterList();
            parameters.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, voucherBatchGuid);
            parameters.addParameter("@Reason", SqlDbType.VarChar, 5000, reason);
            parameters.addParameter("@UserID", SqlDbType.BigInt, 0, userId);
            parameters.addParameter("@Type", SqlDbType.Int, 0, type);
            // Returns the procedure's ReturnCode.Code as-is, so its meaning depends on the
            // procedure.
            ReturnCode ret = DataSource.RunProc("Charge_API_GetBillServiceLog", parameters);
            return ret.Code;
        }

        /// <summary>
        /// 查询日志接口
        /// </summary>
        /// <param name="PrecinctID"></param>
        /// <param name="beginDate"></param>
        /// <param name="endDate"></param>
        /// <param name="pageSize"></param>
        /// <param name="currentPage"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public DataSet GetLog(long PrecinctID, string beginDate, string endDate, int pageSize, int currentPage, int type)
        {
            // Calls the same procedure as AddLog, but with a filter and paging parameter set
            // instead of guid, reason and user.
            ParameterList parameters = new ParameterList();
            parameters.addParameter("@Type", SqlDbType.Int, 0, type);
            parameters.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PrecinctID);
            // Dates are passed as varchar(10), which fits the yyyy-MM-dd form.
            parameters.addParameter("@BeginDate", SqlDbType.VarChar, 10, beginDate);
            parameters.addParameter("@EndDate", SqlDbType.VarChar, 10, endDate);
            parameters.addParameter("@PageSize", SqlDbType.Int, 0, pageSize);
            parameters.addParameter("@CurPage", SqlDbType.Int, 0, currentPage);
            DataSet ret_set = new DataSet();
            // The filled DataSet is returned; the ReturnCode of the call is not part of the
            // result.
            ReturnCode ret = DataSource.RunProc("Charge_API_GetBillServiceLog", parameters, ret_set);
            return ret_set;
        }

        /// <summary>
        /// 是否需要生成凭证文件
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        public bool NeedCreateFile(string ID)
        {
            /*
             1.如果收费所在的组团IsShare=1则生成文件，每笔单据/tran/T收费编码.xml/
             2.如果不存在文件   则去文件列表查是否存在，如果存在则移除原文件生成新文件，不存在则生成文件。push:NCState=1
             3.上一步已经移除文件，则接口部分按正常发送 
             */
            string sql = string.Format(@"select c.IsShare from Wygl_Charge_CW_Interface_Detail a with(nolock) 
                        left join Wygl_Charge_CW_Interface_Main b with(nolock) on a.VoucherBatchGuid = b.VoucherBatchGuid 
                        left join CRM_HouseInfo c with(nolock) on a.PrecinctID = c.ID where b.ID = @ID");

            // The query joins detail rows to the main record by VoucherBatchGuid and to house info
            // by PrecinctID, then reads IsShare.
            ParameterList parameters = new ParameterList();
            parameters.addParameter("@ID", SqlDbType.BigInt, 0, ID);
            DataTable dt = new DataTable();
            DataSource.Query(sql, parameters, dt);
            // Only the first returned row decides. No rows means no file is needed.
            if (dt.Rows.Count > 0)
            {
                // IsShare must read exactly "1". A missing house row or a NULL IsShare gives an
                // empty string and so returns false.
                return PublicFuction.CNullToStr(dt.Rows[0][0].ToString()) == "1";
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// 是否push验证信息到兰石
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        public bool IsPushExcel(string ID)
        {
            // Looks for System_NcFile rows with FileType 1 whose BatchNo matches this bill's
            // VoucherBatchGuid, and reads their Attrflag.
            string sql = @"select b.Attrflag from Wygl_Charge_CW_Interface_Main a with(nolock) 
                        inner join System_NcFile b on a.VoucherBatchGuid = b.BatchNo  
                        where b.FileType = 1 and a.ID = @ID";

            ParameterList parameters = new ParameterList();
            parameters.addParameter("@ID", SqlDbType.BigInt, 0, ID);
            DataTable dt = new DataTable();
            DataSource.Query(sql, parameters, dt);
            // With no matching file row the method returns true at the end, so the caller
            // generates the export.
            if (dt.Rows.Count > 0)
            {
                // Only the first row's Attrflag is checked. A NULL value converts to an empty
                // string and takes this branch.
                if (string.IsNullOrEmpty(PublicFuction.CNullToStr(dt.Rows[0][0].ToString())))
                {
                    // Empty-flag file rows for this bill are deleted and true is returned, so the
                    // caller can build a new export in their place.
                    sql = @"delete b from Wygl_Charge_CW_Interface_Main a with(nolock) 
                        inner join System_NcFile b on a.VoucherBatchGuid = b.BatchNo  
                        where b.FileType = 1 and b.Attrflag = '' and a.ID = @ID";
                    ParameterList deleteParameters = new ParameterList();
                    deleteParameters.addParameter("@ID", SqlDbType.BigInt, 0, ID);
                    DataSource.Execute(sql, deleteParameters);
                    return true;
                }
                else //需要验证数据合法性
                {
                    // A non-empty Attrflag sets NcState to 1 on the main record and returns false.
                    // The caller then skips the export but may still submit the guid, depending on
                    // NeedCreateFile.
                    sql = @" update a set a.NcState = 1 from Wygl_Charge_CW_Interface_Main a with(nolock) 
                        inner join System_NcFile b on a.VoucherBatchGuid = b.BatchNo  
                        where b.FileType = 1 and len(b.Attrflag) > 0 and a.ID = @ID";
                    ParameterList updateParameters = new ParameterList();
                    updateParameters.addParameter("@ID", SqlDbType.BigInt, 0, ID);
                    DataSource.Execute(sql, updateParameters);
                    return false;
                }
            }
            else
            {
                // True when no FileType 1 row exists for the bill.
                return true;
            }
        }


     
    }


}
