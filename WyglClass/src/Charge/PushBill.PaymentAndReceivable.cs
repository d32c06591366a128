/*
 * Pushes payment settlement bills and receivable bills from property charge databases to finance
 * services, and records each outcome back in the database. Each push lists the projects flagged
 * for finance sync and calls a stored procedure per project to get a header table and a body
 * table. It maps the first header row and every body row into a request, sends it, then calls the
 * same procedure again with @IsPush and the returned bill number or message. A batch guid from
 * GuidTo16String and one timestamp per run link the fetch call to its record call. PushPaymentlist
 * and PushCollectionlist run a push once per connection string held in system parameters and
 * report 1 only when the summed results equal the number of connections.
 */
namespace WyglClass.Charge
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using BelleRia;
    using BelleRia.Base;
    using BelleRia.Log;
    using System.Data.SqlClient;
    using WyglClass.PushReceivableBillService;
    using WyglClass.PushPaymentBillService;
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.ServiceModel;
    using Newtonsoft.Json;

    public partial class PushBill
    {
        #region 推送付款结算单到财务接口  2018.5.11
        /// <summary>
        /// 推送付款结算单到财务接口
        /// </summary>
        /// <param name="ConnStr">连接字符串</param>
        /// <returns></returns>
        public int PushPayment(string ConnStr)
        {
            // Result becomes 1 once any bill is accepted and stays 1 even if later bills fail. It
            // is also the value returned when an exception ends the run early.
            int Result = 0;
            // Any exception, including a failed service call, jumps to the catch below and skips
            // every remaining project and settlement type of this run.
            try
            {
                // One 14-digit local timestamp is shared by every procedure call of this run and
                // is sent as @VoucherNo in both the fetch and the record calls.
                string stamp = DateTime.Now.ToString("yyyyMMddHHmmss");//获取时间戳

                /*参数变量**/
                string Sql;   //Sql语句
                // The connection is only handed to DataSource calls; this method does not open or
                // close it itself.
                SqlConnection conn = new SqlConnection(ConnStr);   //连接对象 
                DataTable dt = new DataTable();

                /* 获取启用结算单推送的项目编号及推送方式  Modify 2018.7.9 */
                Sql = "SELECT  ID,isnull(IsSquareTypeID,0) as IsSquareTypeID FROM dbo.CRM_HouseInfo WHERE  ResKind=1 AND IsDataSyncToCW=1  ";
                // Each row gives the project ID in column 0 and the grouping flag in column 1. The
                // isnull in the query turns a missing flag into 0.
                DataSource.Query(conn,Sql, null, dt);
                if (dt.Rows.Count > 0)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // A flag of 1 pushes one bill per settlement type. Any other value,
                        // including the 0 from a null flag, pushes one bill for the whole project
                        // in the else branch.
                        if (PublicFuction.CNullToInt64(dt.Rows[i][1]) == 1)  //按结算方式处理
                        {
                            // The settlement type list does not depend on the project, so every
                            // flagged project reads the same IDs in OrderId order.
                            Sql = "SELECT ParamValue from System_ParamValue f with(nolock) where f.ParamTypeID = '30350002' order by OrderId  ";
                            DataTable dtParamValue = new DataTable();
                            DataSource.Query(conn,Sql, null, dtParamValue);
                            if (dtParamValue.Rows.Count > 0)
                            {
                                for (int p = 0; p < dtParamValue.Rows.Count; p++)
                                {
                                    // A fresh guid per settlement type gives each type's fetch
                                    // call and record call a batch of their own.
                                    string VoucherBatchGuid = GuidTo16String();
                                    /* 调具体存储过程 Modify 2018.7.9 */
                                    ParameterList Pl = new ParameterList();
                                    // @UserID is fixed at 1 for every procedure call in these push
                                    // methods.
                                    Pl.addParameter("@UserID", SqlDbType.BigInt, 0, 1);
                                    Pl.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, VoucherBatchGuid);
                                    Pl.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(dt.Rows[i][0]));  //项目编号
                                    Pl.addParameter("@SquareTypeID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(dtParamValue.Rows[p][0]));  //结算方式ID
                                    Pl.addParameter("@VoucherNo", SqlDbType.VarChar, 50, stamp);
                                    DataSet ds = new DataSet();
                                    // This first call has no @IsPush. Table 0 is read as the bill
                                    // header and table 1 as the bill body, so fewer than two
                                    // result tables means nothing is sent for this settlement
                                    // type.
                                    DataSource.RunProc(conn, "Charge_API_PushPaymentBillService", Pl, ds);
                                    if (ds.Tables.Count > 1)
                                    {
                                        DataTable dtPaymentBillHeader = ds.Tables[0];
                                        DataTable dtPaymentBillBody = ds.Tables[1];
                                        // Only header row 0 is mapped. A header with no body rows
                                        // builds the header object but sends nothing and records
                                        // nothing.
                                        if (dtPaymentBillHeader.Rows.Count > 0)
                                        {
                                            PushPaymentBillBz reqInfo = new PushPaymentBillBz();  //请求参数
                                            PaymentBillHeader ph = new PaymentBillHeader();  //参数头
                                            // The CNullTo helpers are used so that a null column
                                            // still yields a value rather than throwing during
                                            // mapping.
                                            ph.corp = PublicFuction.CNullToStr(dtPaymentBillHeader.Rows[0]["Dep_Code"]);
                                            // The voucher date is sent as text in yyyy-MM-dd form.
                                            ph.filldate = PublicFuction.CNullToDate(dtPaymentBillHeader.Rows[0]["VoucherDate"]).ToString("yyyy-MM-dd");
                                            // The fixed source-system code and the empty strings
                                            // below are sent unchanged for every bill.
                                            ph.fromsys = "jzwy";
                                            ph.totle = PublicFuction.CNullToStr(dtPaymentBillHeader.Rows[0]["VoucherAmount"]);
                                            ph.lrr = "";
                                            ph.docno = "";
                                            if (dtPaymentBillBody.Rows.Count > 0)
                                            {
                                                // The body array has exactly one entry per body row,
                                                // in row order.
                                                PaymentBillBody[] pb = new PaymentBillBody[dtPaymentBillBody.Rows.Count];
                                                for (int j = 0; j < dtPaymentBillBody.Rows.Count; j++)
                                                {
                                                    pb[j] = new PaymentBillBody();
                                                    pb[j].digest = "";
                                                    pb[j].staffno = "";

                                                    pb[j].subject = "";
                                                    pb[j].dept = "";
                                                    pb[j].cbzx = "";
                                                    // Only the charge item, payment type, bank account,
                                                    // region, project, amounts and tax rate come from
                                                    // the row. Customer name and currency are fixed
                                                    // text.
                                                    pb[j].sfbz = PublicFuction.CNullToStr(dtPaymentBillBody.Rows[j]["ChargeItemCode"]);
                                                    pb[j].paytype = PublicFuction.CNullToStr(dtPaymentBillBody.Rows[j]["SquareTypeName"]);
                                                    pb[j].bankno = PublicFuction.CNullToStr(dtPaymentBillBody.Rows[j]["BankAccount"]);
                                                    pb[j].clientname = "业主";
                                                    pb[j].currency = "人民币";
                                                    pb[j].area = PublicFuction.CNullToStr(dtPaymentBillBody.Rows[j]["DepartmentName"]);
                                                    pb[j].project = PublicFuction.CNullToStr(dtPaymentBillBody.Rows[j]["HouseName"]);
                                                    pb[j].amount = PublicFuction.CNullToStr(dtPaymentBillBody.Rows[j]["TotalAmount"]);
                                                    pb[j].amountws = PublicFuction.CNullToStr(dtPaymentBillBody.Rows[j]["NotTaxAmount"]);
                                                    pb[j].taxrate = PublicFuction.CNullToStr(dtPaymentBillBody.Rows[j]["TaxRate"]);
                                                }
                                                reqInfo.BzPaymentBillBodys = pb;
                                                reqInfo.BzPaymentBillHeader = ph;
                                                // A new service client is created for each bill. Its
                                                // endpoint comes from the client's own
                                                // configuration, not from this method.
                                                PushPaymentBillBzServicePortTypeClient service = new PushPaymentBillBzServicePortTypeClient();
                                                PushPaymentBillBzResponse ee = service.PushPaymentBillBz(reqInfo);
                                                PushPaymentBillService.BillReturn POReturn = ee.BzPaymentBillReturn;
                                                // Only a success value of exactly "1" counts as
                                                // accepted. Any other value, including null, goes to
                                                // the else branch.
                                                if (POReturn.success == "1")
                                                {
                                                    // The record call repeats the guid, stamp, project
                                                    // and settlement type of the fetch call. It adds
                                                    // @NcBillNo, holding the service message, and
                                                    // @IsPush 1.
                                                    ParameterList Pl1 = new ParameterList();
                                                    Pl1.addParameter("@UserID", SqlDbType.BigInt, 0, 1);
                                                    Pl1.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, VoucherBatchGuid);
                                                    Pl1.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(dt.Rows[i][0])); //项目编号
                                                    Pl1.addParameter("@VoucherNo", SqlDbType.VarChar, 50, stamp);
                                                    Pl1.addParameter("@NcBillNo", SqlDbType.VarChar, 0, POReturn.message);
                                                    Pl1.addParameter("@SquareTypeID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(dtParamValue.Rows[p][0]));  //结算方式ID
                                                    Pl1.addParameter("@IsPush", SqlDbType.Int, 0, 1);

                                                    DataSet ds1 = new DataSet();
                                                    DataSource.RunProc(conn, "Charge_API_PushPaymentBillService", Pl1, ds1);
                                                    // The success log does not name the project, while
                                                    // the failure log does.
                                                    DBLog.LogDebugTime("推送付款结算单到财务接口成功");
                                                    Result = 1;
                                                }
                                                else
                                                {
                                                    // On rejection the same record call is made with
                                                    // @IsPush 0, and the service message is still stored
                                                    // as @NcBillNo.
                                                    ParameterList Pl1 = new ParameterList();
                                                    Pl1.addParameter("@UserID", SqlDbType.BigInt, 0, 1);
                                                    Pl1.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, VoucherBatchGuid);
                                                    Pl1.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(dt.Rows[i][0])); //项目编号
                                                    Pl1.addParameter("@VoucherNo", SqlDbType.VarChar, 50, stamp);
                                                    Pl1.addParameter("@NcBillNo", SqlDbType.VarChar, 0, POReturn.message);
                                                    Pl1.addParameter("@SquareTypeID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(dtParamValue.Rows[p][0]));  //结算方式ID
                                                    Pl1.addParameter("@IsPush", SqlDbType.Int, 0, 0);

                                                    DataSet ds1 = new DataSet();
                                                    DataSource.RunProc(conn, "Charge_API_PushPaymentBillService", Pl1, ds1);
                                                    // Body row 0 exists here because this branch runs
                                                    // only when the body has rows. Its HouseName
                                                    // identifies the project in the log.
                                                    DBLog.LogDebugTime("推送付款结算单到财务接口失败[" + PublicFuction.CNullToStr(dtPaymentBillBody.Rows[0]["HouseName"]) + "]：" + POReturn.message + "");
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Without settlement grouping, one guid covers the project's whole
                            // bill, and @SquareTypeID is left out of both the fetch and the record
                            // call.
                            string VoucherBatchGuid = GuidTo16String();
                            /* 调具体存储过程 Modify 2018.7.9 */
                            ParameterList Pl = new ParameterList();
                            Pl.addParameter("@UserID", SqlDbType.BigInt, 0, 1);
                            Pl.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, VoucherBatchGuid);
                            Pl.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(dt.Rows[i][0]));  //项目编号
                            Pl.addParameter("@VoucherNo", SqlDbType.VarChar, 50, stamp);
                            DataSet ds = new DataSet();
                            DataSource.RunProc(conn, "Charge_API_PushPaymentBillService", Pl, ds);
                            // Header and body handling matches the per-settlement-type branch
                            // above, apart from the missing @SquareTypeID.
                            if (ds.Tables.Count > 1)
                            {
                                DataTable dtPaymentBillHeader = ds.Tables[0];
                                DataTable dtPaymentBillBody = ds.Tables[1];
                                if (dtPaymentBillHeader.Rows.Count > 0)
                                {
                                    PushPaymentBillBz reqInfo = new PushPaymentBillBz();  //请求参数
                                    PaymentBillHeader ph = new PaymentBillHeader();  //参数头
                                    ph.corp = PublicFuction.CNullToStr(dtPaymentBillHeader.Rows[0]["Dep_Code"]);
                                    ph.filldate = PublicFuction.CNullToDate(dtPaymentBillHeader.Rows[0]["VoucherDate"]).ToString("yyyy-MM-dd");
                                    ph.fromsys = "jzwy";
                                    ph.totle = PublicFuction.CNullToStr(dtPaymentBillHeader.Rows[0]["VoucherAmount"]);
                                    ph.lrr = "";
                                    ph.docno = "";
                                    if (dtPaymentBillBody.Rows.Count > 0)
                                    {
                                        PaymentBillBody[] pb = new PaymentBillBody[dtPaymentBillBody.Rows.Count];
                                        for (int j = 0; j < dtPaymentBillBody.Rows.Count; j++)
                                        {
                                            pb[j] = new PaymentBillBody();
                                            pb[j].digest = "";
                                            pb[j].staffno = "";

                                            pb[j].subject = "";
                                            pb[j].dept = "";
                                            pb[j].cbzx = "";
                                            pb[j].sfbz = PublicFuction.CNullToStr(dtPaymentBillBody.Rows[j]["ChargeItemCode"]);
                                            pb[j].paytype = PublicFuction.CNullToStr(dtPaymentBillBody.Rows[j]["SquareTypeName"]);
                                            pb[j].bankno = PublicFuction.CNullToStr(dtPaymentBillBody.Rows[j]["BankAccount"]);
                                            pb[j].clientname = "业主";
                                            pb[j].currency = "人民币";
                                            pb[j].area = PublicFuction.CNullToStr(dtPaymentBillBody.Rows[j]["DepartmentName"]);
                                            pb[j].project = PublicFuction.CNullToStr(dtPaymentBillBody.Rows[j]["HouseName"]);
                                            pb[j].amount = PublicFuction.CNullToStr(dtPaymentBillBody.Rows[j]["TotalAmount"]);
                                            pb[j].amountws = PublicFuction.CNullToStr(dtPaymentBillBody.Rows[j]["NotTaxAmount"]);
                                            pb[j].taxrate = PublicFuction.CNullToStr(dtPaymentBillBody.Rows[j]["TaxRate"]);
                                        }
                                        reqInfo.BzPaymentBillBodys = pb;
                                        reqInfo.BzPaymentBillHeader = ph;
                                        PushPaymentBillBzServicePortTypeClient service = new PushPaymentBillBzServicePortTypeClient();
                                        PushPaymentBillBzResponse ee = service.PushPaymentBillBz(reqInfo);
                                        PushPaymentBillService.BillReturn POReturn = ee.BzPaymentBillReturn;
                                        // As above, only "1" counts as accepted, and then Result
                                        // becomes 1.
                                        if (POReturn.success == "1")
                                        {
                                            // The record call carries the fetch call's guid, stamp
                                            // and project, together with @IsPush 1 and the service
                                            // message.
                                            ParameterList Pl1 = new ParameterList();
                                            Pl1.addParameter("@UserID", SqlDbType.BigInt, 0, 1);
                                            Pl1.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, VoucherBatchGuid);
                                            Pl1.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(dt.Rows[i][0])); //项目编号
                                            Pl1.addParameter("@VoucherNo", SqlDbType.VarChar, 50, stamp);
                                            Pl1.addParameter("@NcBillNo", SqlDbType.VarChar, 0, POReturn.message);
                                            Pl1.addParameter("@IsPush", SqlDbType.Int, 0, 1);

                                            DataSet ds1 = new DataSet();
                                            DataSource.RunProc(conn, "Charge_API_PushPaymentBillService", Pl1, ds1);
                                            DBLog.LogDebugTime("推送付款结算单到财务接口成功");
                                            Result = 1;
                                        }
                                        else
                                        {
                                            // On rejection @IsPush is 0 and the message is still
                                            // stored, so the database keeps the reason the bill
                                            // was refused.
                                            ParameterList Pl1 = new ParameterList();
                                            Pl1.addParameter("@UserID", SqlDbType.BigInt, 0, 1);
                                            Pl1.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, VoucherBatchGuid);
                                            Pl1.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(dt.Rows[i][0])); //项目编号
                                            Pl1.addParameter("@VoucherNo", SqlDbType.VarChar, 50, stamp);
                                            Pl1.addParameter("@NcBillNo", SqlDbType.VarChar, 0, POReturn.message);
                                            Pl1.addParameter("@IsPush", SqlDbType.Int, 0, 0);

                                            DataSet ds1 = new DataSet();
                                            DataSource.RunProc(conn, "Charge_API_PushPaymentBillService", Pl1, ds1);
                                            DBLog.LogDebugTime("推送付款结算单到财务接口失败[" + PublicFuction.CNullToStr(dtPaymentBillBody.Rows[0]["HouseName"]) + "]：" + POReturn.message + "");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
	        }
	        catch (Exception ex)
	        {
                // The log carries only the exception message, and Result keeps whatever value it
                // had when the exception was raised.
                DBLog.LogDebugTime("推送付款结算单到财务接口失败,postUrl:" + ex.Message);
	        }
            return Result;
	    }
        #endregion

        #region 推送销售应收单到财务接口  2018.5.11
        /// <summary>
        /// 推送销售应收单到财务接口
        /// </summary>
        /// <param name="ConnStr">连接字符串</param>
        /// <returns></returns>
        public int PushReceivable(string ConnStr)
        {
            // As in PushPayment, Result is 1 once any bill is accepted, whether through SOAP or
            // HTTP.
            int Result = 0;
            try
            {
                // The same 14-digit timestamp is used for every project in this run.
                string stamp = DateTime.Now.ToString("yyyyMMddHHmmss");//获取时间戳

                /*参数变量**/
                string Sql;   //Sql语句
                SqlConnection conn = new SqlConnection(ConnStr);   //连接对象 
                DataTable dt = new DataTable();
                // IsPushBill chooses the channel: 2 sends JSON over HTTP in the second block
                // below, and any other value uses the SOAP service in the first block.
                Sql = "SELECT  ID,IsPushBill FROM dbo.CRM_HouseInfo WHERE  ResKind=1 AND IsDataSyncToCW=1  ";
                DataSource.Query(conn,Sql, null, dt);
              
                if (dt.Rows.Count > 0)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // One guid per project ties the fetch call, the SOAP record calls and, on
                        // the HTTP path, the SubmitReturnToNCCW call.
                        string VoucherBatchGuid = GuidTo16String();
                        /* 调具体存储过程 Modify 2018.7.9 */
                        ParameterList Pl = new ParameterList();
                        Pl.addParameter("@UserID", SqlDbType.BigInt, 0, 1);
                        Pl.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, VoucherBatchGuid);
                        Pl.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(dt.Rows[i][0]));  //项目编号
                        Pl.addParameter("@VoucherNo", SqlDbType.VarChar, 50, stamp);
                        DataSet ds = new DataSet();
                        // The fetch call runs for every project whichever channel is used. Both if
                        // blocks below then read the same DataSet.
                        DataSource.RunProc(conn, "Charge_API_PushReceivableBillService", Pl, ds);
                        // The SOAP path needs two tables and an IsPushBill other than 2. A null
                        // IsPushBill converts to 0 and so takes this path.
                        if (ds.Tables.Count > 1 && PublicFuction.CNullToInt64(dt.Rows[i]["IsPushBill"]) != 2)
                        {
                            DataTable dtReceivableBillHeader = ds.Tables[0];
                            DataTable dtReceivableBillBody = ds.Tables[1];
                            // Only header row 0 is mapped. As in PushPayment, a bill with no body
                            // rows is neither sent nor recorded.
                            if (dtReceivableBillHeader.Rows.Count>0)
                            {
                                PushReceivableBillBz reqInfo = new PushReceivableBillBz();  //请求参数
                                ReceivableBillHeader rh = new ReceivableBillHeader();  //参数头
                                rh.corp = PublicFuction.CNullToStr(dtReceivableBillHeader.Rows[0]["Dep_Code"]);
                                rh.filldate = PublicFuction.CNullToDate(dtReceivableBillHeader.Rows[0]["VoucherDate"]).ToString("yyyy-MM-dd");
                                rh.fromsys = "jzwy";
                                rh.totle = PublicFuction.CNullToStr(dtReceivableBillHeader.Rows[0]["VoucherAmount"]);

                                if (dtReceivableBillBody.Rows.Count > 0)
                                {
                                    ReceivableBillBody[] rb = new ReceivableBillBody[dtReceivableBillBody.Rows.Count];
                                    for (int j = 0; j < dtReceivableBillBody.Rows.Count; j++)
                                    {
                                        rb[j] = new ReceivableBillBody();
                                        rb[j].sfbz = PublicFuction.CNullToStr(dtReceivableBillBody.Rows[j]["ChargeItemCode"]);
                                        rb[j].costtype = PublicFuction.CNullToStr(dtReceivableBillBody.Rows[j]["Remark"]);
                                        // A CustomerType of "2" sends CustomerCode as the client
                                        // name. Any other value, including null, sends the fixed
                                        // owner text.
                                        rb[j].clientname = PublicFuction.CNullToStr(dtReceivableBillBody.Rows[j]["CustomerType"]) == "2" ? PublicFuction.CNullToStr(dtReceivableBillBody.Rows[j]["CustomerCode"]) : "业主";
                                        rb[j].area = PublicFuction.CNullToStr(dtReceivableBillBody.Rows[j]["DepartmentName"]);
                                        rb[j].project = PublicFuction.CNullToStr(dtReceivableBillBody.Rows[j]["HouseName"]);
                                        rb[j].amount = PublicFuction.CNullToStr(dtReceivableBillBody.Rows[j]["TotalAmount"]);
                                        rb[j].amountws = PublicFuction.CNullToStr(dtReceivableBillBody.Rows[j]["NotTaxAmount"]);
                                        rb[j].taxrate = PublicFuction.CNullToStr(dtReceivableBillBody.Rows[j]["TaxRate"]);
                                        rb[j].jylb = "";
                                        // A ChargeItemID equal to "0" sends "是" and anything else
                                        // sends "否". For example, ID 15 gives "否".
                                        rb[j].zdy6 = PublicFuction.CNullToStr(dtReceivableBillBody.Rows[j]["ChargeItemID"]) == "0" ? "是" : "否";
                                    }

                                    reqInfo.BzReceivableBillBodys = rb;
                                    reqInfo.BzReceivableBillHeader = rh;
                                    PushReceivableBillBzServicePortTypeClient service = new PushReceivableBillBzServicePortTypeClient();
                                    PushReceivableBillBzResponse ee = service.PushReceivableBillBz(reqInfo);
                                    PushReceivableBillService.BillReturn POReturn = ee.BzReceivableReturn;
                                    // Only a success value of "1" marks the bill as pushed.
                                    // Otherwise the message is recorded with @IsPush 0.
                                    if (POReturn.success == "1")
                                    {
                                        // The record call matches the fetch call by guid, stamp
                                        // and project, and stores the service message as
                                        // @NcBillNo.
                                        ParameterList Pl1 = new ParameterList();
                                        Pl1.addParameter("@UserID", SqlDbType.BigInt, 0, 1);
                                        Pl1.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, VoucherBatchGuid);
                                        Pl1.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(dt.Rows[i][0])); //项目编号
                                        Pl1.addParameter("@VoucherNo", SqlDbType.VarChar, 50, stamp);
                                        Pl1.addParameter("@NcBillNo", SqlDbType.VarChar, 0, POReturn.message);
                                        Pl1.addParameter("@IsPush", SqlDbType.Int,0,1);

                                        DataSet ds1 = new DataSet();
                                        DataSource.RunProc(conn, "Charge_API_PushReceivableBillService", Pl1, ds1);
                                        DBLog.LogDebugTime("推送销售应收单到财务接口成功");
                                        Result = 1;
                                    }
                                    else
                                    {
                                        ParameterList Pl1 = new ParameterList();
                                        Pl1.addParameter("@UserID", SqlDbType.BigInt, 0, 1);
                                        Pl1.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, VoucherBatchGuid);
                                        Pl1.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(dt.Rows[i][0])); //项目编号
                                        Pl1.addParameter("@VoucherNo", SqlDbType.VarChar, 50, stamp);
                                        Pl1.addParameter("@NcBillNo", SqlDbType.VarChar, 0, POReturn.message);
                                        Pl1.addParameter("@IsPush", SqlDbType.Int, 0, 0);

                                        DataSet ds1 = new DataSet();
                                        DataSource.RunProc(conn, "Charge_API_PushReceivableBillService", Pl1, ds1);
                                        // Body row 0 is present here, since this branch needs body
                                        // rows. Its HouseName names the project in the failure
                                        // log.
                                        DBLog.LogDebugTime("推送销售应收单到财务接口失败["+ PublicFuction.CNullToStr(dtReceivableBillBody.Rows[0]["HouseName"]) + "]："+POReturn.message+"");
                                    }
                                }
                            }
                        }
                        // The HTTP path requires IsPushBill 2, two tables, at least one header row
                        // and at least one body row, so the row 0 reads below stay in range.
                        if (ds.Tables.Count > 1 && PublicFuction.CNullToInt64(dt.Rows[i]["IsPushBill"]) == 2 && ds.Tables[0].Rows.Count > 0 && ds.Tables[1].Rows.Count > 0)
                        {
                            // The target URL is read from a system parameter for each qualifying
                            // project rather than from configuration.
                            string strUrl = new BelleRia.Ado.SystemParamValue().getParamValue("303534100", "1");

                            // GetToken's result is passed to the post call as its last argument.
                            var region = GetToken();
                            DataTable dtReceivableBillHeader = ds.Tables[0];
                            DataTable dtReceivableBillBody = ds.Tables[1];

                            ReceivableBill reqInfo = new ReceivableBill();  //请求参数
                            PushReceivable rh = new PushReceivable();  //参数头
                            rh.businessFinanceCorp = PublicFuction.CNullToStr(dtReceivableBillHeader.Rows[0]["Dep_Code"]);
                            rh.billDate = PublicFuction.CNullToDate(dtReceivableBillHeader.Rows[0]["VoucherDate"]).ToString("yyyy-MM-dd");
                            // imageCode comes from the header's VoucherBatchGuid column, not from
                            // the local VoucherBatchGuid variable.
                            rh.imageCode = PublicFuction.CNullToStr(dtReceivableBillHeader.Rows[0]["VoucherBatchGuid"]);
                            rh.totalAmount = PublicFuction.CNullToStr(dtReceivableBillHeader.Rows[0]["VoucherAmount"]);
                            // Body row 0 exists here: the condition above needs header and body rows.
                            rh.isSharedDocument = PublicFuction.CNullToStr(dtReceivableBillBody.Rows[0]["IsShare"]) == "1" ?"Y":"N";

                            // This is always true here, because the enclosing condition already
                            // requires body rows.
                            if (dtReceivableBillBody.Rows.Count > 0)
                            {
                                // Detail rows are added in body row order, one per row.
                                List<PushReceivableDetailList> rb = new List<PushReceivableDetailList>();
                                for (int j = 0; j < dtReceivableBillBody.Rows.Count; j++)
                                {
                                    PushReceivableDetailList d = new PushReceivableDetailList();
                                    d.projectManagementRegional = PublicFuction.CNullToStr(dtReceivableBillBody.Rows[j]["DepartmentName"]);
                                    d.projectName = PublicFuction.CNullToStr(dtReceivableBillBody.Rows[j]["HouseName"]);
                                    d.costtype = PublicFuction.CNullToStr(dtReceivableBillBody.Rows[j]["Remark"]);
                                    d.chargeProject = PublicFuction.CNullToStr(dtReceivableBillBody.Rows[j]["ChargeItemCode"]);
                                    d.amount = PublicFuction.CNullToStr(dtReceivableBillBody.Rows[j]["TotalAmount"]);
                                    d.amountws = PublicFuction.CNullToStr(dtReceivableBillBody.Rows[j]["NotTaxAmount"]);
                                    // TaxRate is read as a percentage and sent as a fraction with
                                    // two decimals, for example 13 becomes "0.13" and 6 becomes
                                    // "0.06". A null TaxRate is sent as 0.
                                    d.taxRate = PublicFuction.CNullToStr(((dtReceivableBillBody.Rows[j]["TaxRate"] == DBNull.Value ? 0m : Convert.ToDecimal(dtReceivableBillBody.Rows[j]["TaxRate"])) / 100).ToString("#0.00"));
                                    // Same rule as the SOAP path: CustomerType "2" sends
                                    // CustomerCode, and anything else sends the fixed owner text.
                                    d.transactionObject = PublicFuction.CNullToStr(dtReceivableBillBody.Rows[j]["CustomerType"]) == "2" ? PublicFuction.CNullToStr(dtReceivableBillBody.Rows[j]["CustomerCode"]) : "业主";
                                    // Each row's sendNc repeats the per-row IsShare test, while
                                    // the header flag above reads only row 0.
                                    d.sendNc = PublicFuction.CNullToStr(dtReceivableBillBody.Rows[j]["IsShare"]) == "1" ? "Y" : "N";
                                    // Personal customers are detected by either the code "1" or
                                    // the text "个人客户" and sent as type "1". Every other value,
                                    // including "2" and null, is sent as type "2".
                                    if (PublicFuction.CNullToStr(dtReceivableBillBody.Rows[j]["CustomerType"]) == "1" || PublicFuction.CNullToStr(dtReceivableBillBody.Rows[j]["CustomerType"]) == "个人客户")
                                    {
                                        d.transactionType = "1";
                                    }
                                    else
                                    {
                                        d.transactionType = "2";
                                    }
                                    rb.Add(d);
                                }

                                // The detail list is attached to the header object, which becomes
                                // jsonObject of the request envelope. The other envelope fields
                                // are fixed text.
                                rh.xscEntityDetailList = rb;
                                reqInfo.codeSet = "unicode";
                                reqInfo.billSource = "XSC";
                                reqInfo.patternType = "0";
                                reqInfo.billType = "receivable";
                                reqInfo.jsonObject = rh;

                                // The whole request, including every detail row, is serialised
                                // with Json.NET default settings and logged together with the URL
                                // before it is posted.
                                string BillParm = Newtonsoft.Json.JsonConvert.SerializeObject(reqInfo);
                                InsertSystemLog("推送销售应收单到财务接口-发送:" + BillParm+",Url:"+ strUrl);
                                var strResult = BelleRia.Base.DoHttpPost.DoPostJsonForELRALOR(BillParm, strUrl, region);

                                // The raw response is logged before parsing, so it is kept even if
                                // deserialisation throws.
                                InsertSystemLog("推送销售应收单到财务接口-返回:" + strResult);

                                // Every '[' and ']' is stripped from the response, so a reply such
                                // as a one-element array [{...}] deserialises as the single object
                                // inside it.
                                var o = Newtonsoft.Json.JsonConvert.DeserializeObject<PushReceivableReturn>(strResult.Replace("[", "").Replace("]", ""));
                                // A messageType of "1" counts as success. Any other value,
                                // including null, takes the failure branch.
                                if (o.messageType == "1")   //推送成功
                                {
                                    ParameterList Pl1 = new ParameterList();
                                    // Here the record call identifies the bill by the header ID
                                    // rather than by guid and stamp, and @NcBillNo carries the
                                    // bill number from the response.
                                    Pl1.addParameter("@ID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt(dtReceivableBillHeader.Rows[0]["ID"]));
                                    Pl1.addParameter("@NcBillNo", SqlDbType.VarChar, 0, o.billNo);
                                    Pl1.addParameter("@IsPush", SqlDbType.Int, 0, 1);

                                    DataSet ds1 = new DataSet();
                                    // This RunProc call also runs on conn. The row is
                                    // identified by header @ID rather than by batch guid and
                                    // stamp.
                                    DataSource.RunProc(conn, "Charge_API_PushReceivableBillService", Pl1, ds1);
                                    InsertSystemLog("推送销售应收单到财务接口成功:" + BillParm);
                                    DBLog.LogDebugTime("推送销售应收单到财务接口成功:" + BillParm);
                                    // Result is set only after the record call returns, so an
                                    // exception in that call leaves it at its earlier value.
                                    Result = 1;
                                    // The Excel export runs only when both NeedCreateFile and
                                    // IsPushExcel agree for the header ID.
                                    if (NeedCreateFile(PublicFuction.CNullToStr(dtReceivableBillHeader.Rows[0]["ID"])))
                                    {
                                        if (IsPushExcel(PublicFuction.CNullToStr(dtReceivableBillHeader.Rows[0]["ID"])))
                                            ToExcelReceivable(PublicFuction.CNullToStr(dtReceivableBillHeader.Rows[0]["ID"]));
                                    }

                                    // NeedCreateFile is asked a second time, so the submit call
                                    // depends on it alone and not on IsPushExcel. The submit call
                                    // receives the project's batch guid.
                                    if(NeedCreateFile(PublicFuction.CNullToStr(dtReceivableBillHeader.Rows[0]["ID"])))
                                        SubmitReturnToNCCW(VoucherBatchGuid, "1");
                                }
                                else
                                {
                                    // Null error parts are replaced with empty strings before they
                                    // are combined. For example, a null errorDetailInfos and an
                                    // errorInfo of "E1" store "E1".
                                    if (o.errorDetailInfos == null)
                                    {
                                        o.errorDetailInfos = ""; ;
                                    }
                                    if (o.errorInfo == null)
                                    {
                                        o.errorInfo = "";
                                    }
                                    string errorDetailInfo = o.errorDetailInfos + o.errorInfo;

                                    // On failure the combined error text is stored in @NcBillNo
                                    // with @IsPush 0, again keyed by header ID.
                                    ParameterList Pl1 = new ParameterList();
                                    Pl1.addParameter("@ID", SqlDbType.BigInt, 0, PublicFuction.CNullToStr(dtReceivableBillHeader.Rows[0]["ID"]));
                                    Pl1.addParameter("@NcBillNo", SqlDbType.VarChar, 0, errorDetailInfo);
                                    Pl1.addParameter("@IsPush", SqlDbType.Int, 0, 0);
                                    DataSet ds1 = new DataSet();
                                    DataSource.RunProc(conn, "Charge_API_PushReceivableBillService", Pl1, ds1);
                                    // The failure logs include only errorDetailInfos; errorInfo is
                                    // stored in the database but not logged.
                                    InsertSystemLog("推送销售应收单到财务接口失败[" + PublicFuction.CNullToStr(dtReceivableBillBody.Rows[0]["HouseName"]) + "]：" + o.errorDetailInfos + "");
                                    DBLog.LogDebugTime("推送销售应收单到财务接口失败[" + PublicFuction.CNullToStr(dtReceivableBillBody.Rows[0]["HouseName"]) + "]：" + o.errorDetailInfos + "");
                                }
                            }
                        }
                    }
                }
	        }
	        catch (Exception ex)
	        {
                // Only the exception message is logged. Result keeps its value from earlier
                // projects in the run.
                DBLog.LogDebugTime("推送销售应收单到财务接口失败,postUrl:" + ex.Message);
	        }
            return Result;
	    }
        #endregion


        /// <summary> 
        /// guid转16进制字符串 
        /// </summary> 
        /// <returns>返回16进制字符串作为凭证批次号（VoucherBatchGUID）</returns> 
        private string GuidTo16String()
        {
            // The running product starts at 1. Each of the 16 GUID bytes then multiplies it by the
            // byte value plus one, a factor from 1 to 256. For example, bytes 3 and 0 contribute 4
            // and 1.
            long i = 1;
            // In an unchecked context the long product wraps modulo 2^64 instead of throwing, so
            // the result can be any long value, including a negative one.
            foreach (byte b in Guid.NewGuid().ToByteArray()) i *= ((int)b + 1);
            // The current tick count is subtracted and the result is formatted as unpadded
            // lowercase hex. A negative long prints in 16-digit two's complement form; for
            // example, -1 prints as ffffffffffffffff.
            return string.Format("{0:x}", i - DateTime.Now.Ticks);
        }


        #region 获取集中收款-业主请款参数  2018.5.11
        /// <summary>
        /// 获取集中收款-业主请款参数
        /// </summary>
        /// <param name="ParamTypeID">参数类型</param>
        /// <param name="ParamValueID">参数值ID</param>
        /// <returns>返回参数值</returns>
        public string GetParamValue(long ParamTypeID, int ParamValueID)
        {
            // The lookup uses the class's mainConnStr, not a connection string passed in by the
            // caller.
            SqlConnection myConn = new SqlConnection(mainConnStr);
            // Both arguments are numeric types, so they are written straight into the SQL text
            // without quotes.
            string sqlStr = string.Format("Select ParamValue From System_ParamValue  WITH(NOLOCK) Where ParamTypeID={0} And ParamValueID={1} ", ParamTypeID, ParamValueID);
            DataTable dt = new DataTable();
            DataSource.Query(myConn, sqlStr, null, dt);
            if (dt.Rows.Count > 0)
            {
                // Only the first column of the first row is returned, trimmed. A NULL value gives
                // an empty string because DBNull.ToString returns "", so a caller cannot tell it
                // apart from a missing row.
                return dt.Rows[0][0].ToString().Trim();
            }
            else
                return string.Empty;
        }
        #endregion

        #region 推送收款单至财务  2018-04-26
        /// <summary>
        /// 推送收款单至财务
        /// </summary>
        /// <returns>1：成功，0：失败</returns>
        public int PushCollectionlist()
        {
            // IsPush stays 0 unless the summed results equal the number of connections, and True
            // holds that running sum.
            int IsPush = 0;
            int True = 0;
            // The row with ParamValueID 1 is excluded. Each remaining ParamValue is decrypted into
            // a connection string for one database.
            string Sql = "SELECT * FROM dbo.System_ParamValue WITH(NOLOCK) WHERE ParamTypeID='90100585' AND ParamValueID <> 1 ORDER BY OrderId";
            DataTable dt = new DataTable();
            SqlConnection myConn = new SqlConnection(mainConnStr);
            DataSource.Query(myConn, Sql, null, dt);
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    string conn = PublicFuction.Decrypt(PublicFuction.CNullToStr(dt.Rows[i]["ParamValue"]));
                    // Each connection's return value is added to the sum, and the connections are
                    // processed in OrderId order.
                    True = True + PushCollection(conn);
                }
                // The result is 1 only when the sum equals the row count. For example, three
                // connections returning 1, 0 and 1 sum to 2 and give 0. No rows at all also gives
                // 0.
                if (True == dt.Rows.Count)
                {
                    IsPush = 1;
                }
            }
            return IsPush;
        }
        #endregion

        #region 推送付款单至财务  2018-04-26
        /// <summary>
        /// 推送付款单至财务
        /// </summary>
        /// <returns>1：成功，0：失败</returns>
        public int PushPaymentlist()
        {
            // Uses the same rules as PushCollectionlist, but calls PushPayment for each
            // connection.
            int IsPush = 0;
            int True = 0;
            // This reads the same parameter rows as PushCollectionlist, so both methods cover the
            // same set of databases.
            string Sql = "SELECT * FROM dbo.System_ParamValue WITH(NOLOCK) WHERE ParamTypeID='90100585' AND ParamValueID <> 1 ORDER BY OrderId";
            DataTable dt = new DataTable();
            SqlConnection myConn = new SqlConnection(mainConnStr);
            DataSource.Query(myConn, Sql, null, dt);
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    string conn = PublicFuction.Decrypt(PublicFuction.CNullToStr(dt.Rows[i]["ParamValue"]));
                    // PushPayment returns 1 for a database only when at least one of its bills was
                    // accepted. A database with nothing to push therefore returns 0 and keeps the
                    // overall result at 0.
                    True = True + PushPayment(conn);
                }
                // For example, two databases where only the first accepts a bill sum to 1, not 2,
                // and the method returns 0.
                if (True == dt.Rows.Count)
                {
                    IsPush = 1;
                }
            }
            return IsPush;
        }
        #endregion
    }
}
