/*
 * Builds payment and receivable bills for one precinct, sends them to finance web services and
 * records each outcome, and also generates sales collection data in the database. Each push method
 * first runs a stored procedure that returns a header table and a body table, then copies them
 * into the service's request objects and calls the service. It then runs the same procedure again
 * with the same batch GUID and the service reply to record success or failure. The date-range
 * overloads call the single-day methods once per day. Every method reports back through one status
 * string: "0" when nothing happened, "1" on success, or error text.
 */
using System;
using System.Data;
using BelleRia;
using BelleRia.Base;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace WyglClass.Charge
{
    /// <summary>
    /// 推送财务凭证
    /// </summary>
    public partial class PushBill
    {
        /// <summary>
        /// 推送付款结算单到财务接口
        /// </summary>
        public string PushPayment(long PrecinctID, string Opdate)
        {
            // Status returned to the caller. It stays "0" if no precinct row, no header or no body
            // lines are found. Each processed batch overwrites it, so the last batch's outcome is
            // what gets returned.
            string message = "0";
            try
            {

                // One 14-digit local timestamp is used as the voucher number for every batch this
                // call sends. Batches within the call are told apart only by their per-batch GUID.
                string VoucherNo = DateTime.Now.ToString("yyyyMMddHHmmss");

                DataTable dt_List = new DataTable();
                // Returns a row only when the precinct is of ResKind 1 and flagged
                // IsDataSyncToCW=1, so a precinct not flagged for sync is skipped and the method
                // returns "0". A null IsSquareTypeID becomes 0, which sends the row to the
                // single-batch branch below.
                string sqltxt = @"SELECT  ID,isnull(IsSquareTypeID,0) as IsSquareTypeID FROM dbo.CRM_HouseInfo WHERE  ResKind=1 AND IsDataSyncToCW=1 and ID=" + PrecinctID + "";
                DataSource.Query(sqltxt, null, dt_List);
                // With no matching row, nothing is pushed and the initial "0" is returned.
                if (dt_List.Rows.Count > 0)
                {
                    for (int i = 0; i < dt_List.Rows.Count; i++)
                    {
                        // Column 1 is IsSquareTypeID. Only the value 1 splits the precinct into
                        // one bill per square type. Any other value, including the 0 from a null,
                        // builds a single bill without @SquareTypeID.
                        if (PublicFuction.CNullToInt64(dt_List.Rows[i][1]) == 1)
                        {
                            // Each ParamValue under this fixed parameter type becomes one
                            // @SquareTypeID, taken in OrderId order. If this list is empty, no
                            // bill is built for the precinct.
                            sqltxt = @"SELECT ParamValue from System_ParamValue f with(nolock) where f.ParamTypeID = '30350002' order by OrderId  ";
                            DataTable dt_List1 = new DataTable();
                            DataSource.Query(sqltxt, null, dt_List1);
                            if (dt_List1.Rows.Count > 0)
                            {
                                for (int j = 0; j < dt_List1.Rows.Count; j++)
                                {
                                    // A fresh GUID for each square type. The same value is passed
                                    // to the second procedure call after the push, which ties the
                                    // recorded result to the batch the procedure generated.
                                    string VoucherBatchGuid = GuidTo16String();
                                    // 调用存储过程生成生成付款结算单数据
                                    ParameterList param = new ParameterList();
                                    // The user ID passed to the procedure is fixed at 1 for every
                                    // call in this file.
                                    param.addParameter("@UserID", SqlDbType.BigInt, 0, 1);
                                    param.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, VoucherBatchGuid);
                                    param.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(dt_List.Rows[i][0]));
                                    param.addParameter("@SquareTypeID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(dt_List1.Rows[j][0]));
                                    param.addParameter("@VoucherNo", SqlDbType.VarChar, 50, VoucherNo);
                                    param.addParameter("@Opdate", SqlDbType.VarChar, 10, Opdate);

                                    DataSet ds = new DataSet();
                                    // This first call carries no @IsPush or @NcBillNo. It is the
                                    // call whose result is read: table 0 must hold the voucher
                                    // header and table 1 the body lines.
                                    DataSource.RunProc("Charge_API_PushPaymentBillService", param, ds);
                                    // Fewer than two result tables means there is nothing to send.
                                    // The square type is skipped without changing message.
                                    if (ds.Tables.Count > 1)
                                    {
                                        DataTable dtHeader = ds.Tables[0];
                                        DataTable dtBody = ds.Tables[1];
                                        if (dtHeader.Rows.Count > 0)
                                        {
                                            //组织推送结构体
                                            WyglClass.PushPaymentBillService.PushPaymentBillBz BzPaymentBillBz = new WyglClass.PushPaymentBillService.PushPaymentBillBz();
                                            //主表
                                            WyglClass.PushPaymentBillService.PaymentBillHeader BzPaymentBillHeader = new WyglClass.PushPaymentBillService.PaymentBillHeader();
                                            // Only the first header row is used. The corporation
                                            // code, date and total come from it, even if the
                                            // procedure returns more rows.
                                            BzPaymentBillHeader.corp = PublicFuction.CNullToStr(dtHeader.Rows[0]["Dep_Code"]); 
                                            // VoucherDate is re-rendered as yyyy-MM-dd, so any
                                            // time part from the database is dropped before
                                            // sending.
                                            BzPaymentBillHeader.filldate = PublicFuction.CNullToDate(dtHeader.Rows[0]["VoucherDate"]).ToString("yyyy-MM-dd");
                                            BzPaymentBillHeader.fromsys = "jzwy";
                                            BzPaymentBillHeader.totle = PublicFuction.CNullToStr(dtHeader.Rows[0]["VoucherAmount"]);
                                            BzPaymentBillHeader.lrr = "";
                                            BzPaymentBillHeader.docno = "";

                                            // A header with no body lines is not sent, and no
                                            // result is recorded for that batch.
                                            if (dtBody.Rows.Count > 0)
                                            {
                                                // One request line per body row, kept in the same
                                                // order as the rows the procedure returned.
                                                WyglClass.PushPaymentBillService.PaymentBillBody[] BzPaymentBillBodys = new WyglClass.PushPaymentBillService.PaymentBillBody[dtBody.Rows.Count];
                                                for (int k = 0; k < dtBody.Rows.Count; k++)
                                                {
                                                    BzPaymentBillBodys[k] = new WyglClass.PushPaymentBillService.PaymentBillBody();
                                                    // These descriptive fields are sent empty. Only the
                                                    // charge item, payment type, bank account, area,
                                                    // project and the three amount fields carry data
                                                    // from the body row.
                                                    BzPaymentBillBodys[k].digest = "";
                                                    BzPaymentBillBodys[k].staffno = "";
                                                    BzPaymentBillBodys[k].subject = "";
                                                    BzPaymentBillBodys[k].dept = "";
                                                    BzPaymentBillBodys[k].cbzx = "";
                                                    BzPaymentBillBodys[k].sfbz = PublicFuction.CNullToStr(dtBody.Rows[k]["ChargeItemCode"]);
                                                    BzPaymentBillBodys[k].paytype = PublicFuction.CNullToStr(dtBody.Rows[k]["SquareTypeName"]);
                                                    BzPaymentBillBodys[k].bankno = PublicFuction.CNullToStr(dtBody.Rows[k]["BankAccount"]);
                                                    BzPaymentBillBodys[k].clientname = "业主";
                                                    BzPaymentBillBodys[k].currency = "人民币";
                                                    BzPaymentBillBodys[k].area = PublicFuction.CNullToStr(dtBody.Rows[k]["DepartmentName"]);
                                                    BzPaymentBillBodys[k].project = PublicFuction.CNullToStr(dtBody.Rows[k]["HouseName"]);
                                                    // amount is the tax-inclusive total (TotalAmount),
                                                    // amountws the amount without tax (NotTaxAmount),
                                                    // and taxrate the rate. All three are sent as
                                                    // strings as the database returns them.
                                                    BzPaymentBillBodys[k].amount = PublicFuction.CNullToStr(dtBody.Rows[k]["TotalAmount"]);
                                                    BzPaymentBillBodys[k].amountws = PublicFuction.CNullToStr(dtBody.Rows[k]["NotTaxAmount"]);
                                                    BzPaymentBillBodys[k].taxrate = PublicFuction.CNullToStr(dtBody.Rows[k]["TaxRate"]);
                                                }

                                                // Both parts must be attached before the call,
                                                // because the service receives only this wrapper
                                                // object.
                                                BzPaymentBillBz.BzPaymentBillBodys = BzPaymentBillBodys;
                                                BzPaymentBillBz.BzPaymentBillHeader = BzPaymentBillHeader;

                                                WyglClass.PushPaymentBillService.PushPaymentBillBzServicePortTypeClient client = new WyglClass.PushPaymentBillService.PushPaymentBillBzServicePortTypeClient();
                                                // A synchronous call. If it throws, control jumps to
                                                // the catch at the end, and remaining square types
                                                // and precincts are not processed.
                                                WyglClass.PushPaymentBillService.PushPaymentBillBzResponse response = client.PushPaymentBillBz(BzPaymentBillBz);

                                                WyglClass.PushPaymentBillService.BillReturn returns = response.BzPaymentBillReturn;

                                                // Only the exact string "1" counts as success. In
                                                // both branches the service's message text is stored
                                                // as @NcBillNo.
                                                if (returns.success == "1")
                                                {
                                                    // The second call repeats the batch GUID, voucher
                                                    // number, precinct, square type and date, and adds
                                                    // @IsPush=1 with the returned bill number. Its
                                                    // result set is not read.
                                                    ParameterList param1 = new ParameterList();
                                                    param1.addParameter("@UserID", SqlDbType.BigInt, 0, 1);
                                                    param1.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, VoucherBatchGuid);
                                                    param1.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(dt_List.Rows[i][0]));
                                                    param1.addParameter("@VoucherNo", SqlDbType.VarChar, 50, VoucherNo);
                                                    param1.addParameter("@NcBillNo", SqlDbType.VarChar, 0, returns.message);
                                                    param1.addParameter("@SquareTypeID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(dt_List1.Rows[j][0]));
                                                    param1.addParameter("@Opdate", SqlDbType.VarChar, 10, Opdate);
                                                    param1.addParameter("@IsPush", SqlDbType.Int, 0, 1);

                                                    DataSet ds1 = new DataSet();
                                                    DataSource.RunProc("Charge_API_PushPaymentBillService", param1, ds1);

                                                    DBLog.LogDebugTime("推送付款结算单到财务接口成功");
                                                    // Success for this square type. A later square type
                                                    // that fails replaces this "1" with its error text.
                                                    message = "1";
                                                }
                                                else
                                                {
                                                    // The failure path records the same batch with
                                                    // @IsPush=0, so the database keeps the reply text
                                                    // for a batch the service rejected.
                                                    ParameterList param1 = new ParameterList();
                                                    param1.addParameter("@UserID", SqlDbType.BigInt, 0, 1);
                                                    param1.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, VoucherBatchGuid);
                                                    param1.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(dt_List.Rows[i][0]));
                                                    param1.addParameter("@VoucherNo", SqlDbType.VarChar, 50, VoucherNo);
                                                    param1.addParameter("@NcBillNo", SqlDbType.VarChar, 0, returns.message);
                                                    param1.addParameter("@SquareTypeID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(dt_List1.Rows[j][0]));
                                                    param1.addParameter("@Opdate", SqlDbType.VarChar, 10, Opdate);
                                                    param1.addParameter("@IsPush", SqlDbType.Int, 0, 0);

                                                    DataSet ds1 = new DataSet();
                                                    DataSource.RunProc("Charge_API_PushPaymentBillService", param1, ds1);

                                                    // The log names the batch by the HouseName of the
                                                    // first body row. That row exists because this code
                                                    // runs only when dtBody has rows.
                                                    DBLog.LogDebugTime("推送付款结算单到财务接口失败[" + PublicFuction.CNullToStr(dtBody.Rows[0]["HouseName"]) + "]：" + returns.message);

                                                    message = "推送付款结算单到财务接口失败[" + PublicFuction.CNullToStr(dtBody.Rows[0]["HouseName"]) + "]：" + returns.message;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            
                            // The single-bill path uses one GUID for the whole precinct and sends
                            // no @SquareTypeID to the procedure.
                            string VoucherBatchGuid = GuidTo16String();
                            // 调用存储过程生成生成付款结算单数据
                            ParameterList param = new ParameterList();
                            param.addParameter("@UserID", SqlDbType.BigInt, 0, 1);
                            param.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, VoucherBatchGuid);
                            param.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(dt_List.Rows[i][0]));
                            param.addParameter("@VoucherNo", SqlDbType.VarChar, 50, VoucherNo);
                            param.addParameter("@Opdate", SqlDbType.VarChar, 10, Opdate);

                            DataSet ds = new DataSet();
                            // Same generation call as the per-square-type path, without the square
                            // type. Tables 0 and 1 are again read as header and body.
                            DataSource.RunProc("Charge_API_PushPaymentBillService", param, ds);
                            // Fewer than two tables ends processing of this precinct without
                            // changing message.
                            if (ds.Tables.Count > 1)
                            {
                                DataTable dtHeader = ds.Tables[0];
                                DataTable dtBody = ds.Tables[1];
                                if (dtHeader.Rows.Count > 0)
                                {
                                    //组织推送结构体
                                    WyglClass.PushPaymentBillService.PushPaymentBillBz BzPaymentBillBz = new WyglClass.PushPaymentBillService.PushPaymentBillBz();
                                    //主表
                                    WyglClass.PushPaymentBillService.PaymentBillHeader BzPaymentBillHeader = new WyglClass.PushPaymentBillService.PaymentBillHeader();
                                    // Header fields are filled the same way as in the
                                    // per-square-type path, from the first header row only.
                                    BzPaymentBillHeader.corp = PublicFuction.CNullToStr(dtHeader.Rows[0]["Dep_Code"]);
                                    BzPaymentBillHeader.filldate = PublicFuction.CNullToDate(dtHeader.Rows[0]["VoucherDate"]).ToString("yyyy-MM-dd");
                                    BzPaymentBillHeader.fromsys = "jzwy";
                                    BzPaymentBillHeader.totle = PublicFuction.CNullToStr(dtHeader.Rows[0]["VoucherAmount"]);
                                    BzPaymentBillHeader.lrr = "";
                                    BzPaymentBillHeader.docno = "";

                                    // A header with no body lines is not sent.
                                    if (dtBody.Rows.Count > 0)
                                    {
                                        WyglClass.PushPaymentBillService.PaymentBillBody[] BzPaymentBillBodys = new WyglClass.PushPaymentBillService.PaymentBillBody[dtBody.Rows.Count];
                                        for (int k = 0; k < dtBody.Rows.Count; k++)
                                        {
                                            BzPaymentBillBodys[k] = new WyglClass.PushPaymentBillService.PaymentBillBody();
                                            BzPaymentBillBodys[k].digest = "";
                                            BzPaymentBillBodys[k].staffno = "";
                                            BzPaymentBillBodys[k].subject = "";
                                            BzPaymentBillBodys[k].dept = "";
                                            BzPaymentBillBodys[k].cbzx = "";
                                            // Each request line copies its charge item, payment
                                            // type, bank account, area, project and amounts from
                                            // the matching body row. The other descriptive fields
                                            // stay empty.
                                            BzPaymentBillBodys[k].sfbz = PublicFuction.CNullToStr(dtBody.Rows[k]["ChargeItemCode"]);
                                            BzPaymentBillBodys[k].paytype = PublicFuction.CNullToStr(dtBody.Rows[k]["SquareTypeName"]);
                                            BzPaymentBillBodys[k].bankno = PublicFuction.CNullToStr(dtBody.Rows[k]["BankAccount"]);
                                            BzPaymentBillBodys[k].clientname = "业主";
                                            BzPaymentBillBodys[k].currency = "人民币";
                                            BzPaymentBillBodys[k].area = PublicFuction.CNullToStr(dtBody.Rows[k]["DepartmentName"]);
                                            BzPaymentBillBodys[k].project = PublicFuction.CNullToStr(dtBody.Rows[k]["HouseName"]);
                                            BzPaymentBillBodys[k].amount = PublicFuction.CNullToStr(dtBody.Rows[k]["TotalAmount"]);
                                            BzPaymentBillBodys[k].amountws = PublicFuction.CNullToStr(dtBody.Rows[k]["NotTaxAmount"]);
                                            BzPaymentBillBodys[k].taxrate = PublicFuction.CNullToStr(dtBody.Rows[k]["TaxRate"]);
                                        }

                                        BzPaymentBillBz.BzPaymentBillBodys = BzPaymentBillBodys;
                                        BzPaymentBillBz.BzPaymentBillHeader = BzPaymentBillHeader;

                                        WyglClass.PushPaymentBillService.PushPaymentBillBzServicePortTypeClient client = new WyglClass.PushPaymentBillService.PushPaymentBillBzServicePortTypeClient();
                                        // A synchronous call. An exception from it is caught below
                                        // and becomes the returned message.
                                        WyglClass.PushPaymentBillService.PushPaymentBillBzResponse response = client.PushPaymentBillBz(BzPaymentBillBz);

                                        WyglClass.PushPaymentBillService.BillReturn returns = response.BzPaymentBillReturn;

                                        // Only the exact string "1" counts as success.
                                        if (returns.success == "1")
                                        {
                                            ParameterList param1 = new ParameterList();
                                            param1.addParameter("@UserID", SqlDbType.BigInt, 0, 1);
                                            param1.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, VoucherBatchGuid);
                                            param1.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(dt_List.Rows[i][0]));
                                            param1.addParameter("@VoucherNo", SqlDbType.VarChar, 50, VoucherNo);
                                            param1.addParameter("@NcBillNo", SqlDbType.VarChar, 0, returns.message);
                                            // Records the outcome without @SquareTypeID, matching
                                            // the generation call of this branch. @IsPush=1 marks
                                            // the batch as sent.
                                            param1.addParameter("@Opdate", SqlDbType.VarChar, 10, Opdate);
                                            param1.addParameter("@IsPush", SqlDbType.Int, 0, 1);
                                            DataSet ds1 = new DataSet();
                                            DataSource.RunProc("Charge_API_PushPaymentBillService", param1, ds1);
                                            DBLog.LogDebugTime("推送付款结算单到财务接口成功");
                                            // This path runs at most once per precinct row, so "1"
                                            // here is the final status unless an exception
                                            // follows.
                                            message = "1";
                                        }
                                        else
                                        {
                                            // Records the rejected batch with @IsPush=0 and the
                                            // service's reply text.
                                            ParameterList param1 = new ParameterList();
                                            param1.addParameter("@UserID", SqlDbType.BigInt, 0, 1);
                                            param1.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, VoucherBatchGuid);
                                            param1.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(dt_List.Rows[i][0]));
                                            param1.addParameter("@VoucherNo", SqlDbType.VarChar, 50, VoucherNo);
                                            param1.addParameter("@NcBillNo", SqlDbType.VarChar, 0, returns.message);
                                            param1.addParameter("@Opdate", SqlDbType.VarChar, 10, Opdate);
                                            param1.addParameter("@IsPush", SqlDbType.Int, 0, 0);

                                            DataSet ds1 = new DataSet();
                                            DataSource.RunProc("Charge_API_PushPaymentBillService", param1, ds1);

                                            DBLog.LogDebugTime("推送付款结算单到财务接口失败[" + PublicFuction.CNullToStr(dtBody.Rows[0]["HouseName"]) + "]：" + returns.message);

                                            // The returned text carries the first body row's house
                                            // name and the service's reply, so the caller can show
                                            // which project failed.
                                            message = "推送付款结算单到财务接口失败[" + PublicFuction.CNullToStr(dtBody.Rows[0]["HouseName"]) + "]：" + returns.message;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                // Any exception from the queries, procedures or web call ends the method. Batches
                // already recorded stay recorded, and the exception text replaces message.
                DBLog.LogDebugTime("推送付款结算单到财务接口失败,postUrl:" + err.Message);
                message = "推送付款结算单到财务接口失败,postUrl:" + err.Message;
            }

            // "0", "1" or error text, as described on message above.
            return message;
        }

        /// <summary>
        /// 推送销售应收单到财务接口
        /// </summary>
        public string PushReceivable(long PrecinctID, string Opdate)
        {
            // Same push-and-record flow as PushPayment, but for receivable bills through their own
            // procedure and service. It has no per-square-type split.
            string message = "0";
            try
            {

                // One timestamp voucher number is shared by every batch this call sends.
                string VoucherNo = DateTime.Now.ToString("yyyyMMddHHmmss");

                DataTable dt_List = new DataTable();
                // Selects the precinct only when ResKind=1 and IsDataSyncToCW=1. With no row, the
                // method returns "0".
                string sqltxt = @"SELECT  ID FROM dbo.CRM_HouseInfo WHERE  ResKind=1 AND IsDataSyncToCW=1 and ID="+PrecinctID+"";
                DataSource.Query(sqltxt, null, dt_List);
                if (dt_List.Rows.Count > 0)
                {
                    for (int i = 0; i < dt_List.Rows.Count; i++)
                    {
                        // A per-batch GUID, reused in the recording call after the push.
                        string VoucherBatchGuid = GuidTo16String();
                        // 调用存储过程生成结转业业主收入单据数据
                        ParameterList param = new ParameterList();
                        param.addParameter("@UserID", SqlDbType.BigInt, 0, 1);
                        param.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, VoucherBatchGuid);
                        param.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(dt_List.Rows[i][0]));
                        param.addParameter("@VoucherNo", SqlDbType.VarChar, 50, VoucherNo);
                        param.addParameter("@Opdate", SqlDbType.VarChar, 10, Opdate);

                        DataSet ds = new DataSet();
                        // The first call, without @IsPush, returns the header in table 0 and the
                        // body lines in table 1.
                        DataSource.RunProc("Charge_API_PushReceivableBillService", param, ds);
                        // With fewer than two tables, or no header row, nothing is sent and
                        // message is unchanged.
                        if (ds.Tables.Count > 1)
                        {
                            DataTable dtHeader = ds.Tables[0];
                            DataTable dtBody = ds.Tables[1];
                            if (dtHeader.Rows.Count > 0)
                            {
                                    //组织推送结构体
                                WyglClass.PushReceivableBillService.PushReceivableBillBz BzReceivableBillBz = new WyglClass.PushReceivableBillService.PushReceivableBillBz();
                                //主表
                                WyglClass.PushReceivableBillService.ReceivableBillHeader BzReceivableBillHeader = new WyglClass.PushReceivableBillService.ReceivableBillHeader();
                                BzReceivableBillHeader.corp = PublicFuction.CNullToStr(dtHeader.Rows[0]["Dep_Code"]); 
                                // The header date is VoucherDate as yyyy-MM-dd. Unlike the payment
                                // header, lrr and docno are not set here.
                                BzReceivableBillHeader.filldate = PublicFuction.CNullToDate(dtHeader.Rows[0]["VoucherDate"]).ToString("yyyy-MM-dd");
                                BzReceivableBillHeader.fromsys = "jzwy";
                                BzReceivableBillHeader.totle = PublicFuction.CNullToStr(dtHeader.Rows[0]["VoucherAmount"]);
                                // Bills without body lines are not sent or recorded.
                                if (dtBody.Rows.Count > 0)
                                {
                                    WyglClass.PushReceivableBillService.ReceivableBillBody[] BzReceivableBillBodys = new WyglClass.PushReceivableBillService.ReceivableBillBody[dtBody.Rows.Count];
                                    for (int k = 0; k < dtBody.Rows.Count; k++)
                                    {
                                        BzReceivableBillBodys[k] = new WyglClass.PushReceivableBillService.ReceivableBillBody();
                                        BzReceivableBillBodys[k].sfbz = PublicFuction.CNullToStr(dtBody.Rows[k]["ChargeItemCode"]);
                                        // costtype is taken from the body row's Remark column.
                                        BzReceivableBillBodys[k].costtype = PublicFuction.CNullToStr(dtBody.Rows[k]["Remark"]);
                                        // When CustomerType is "2", the buyer sent is the row's
                                        // CustomerCode. Every other type, including an empty
                                        // value, gets the fixed owner label.
                                        BzReceivableBillBodys[k].clientname = PublicFuction.CNullToStr(dtBody.Rows[k]["CustomerType"]) == "2" ? PublicFuction.CNullToStr(dtBody.Rows[k]["CustomerCode"]) : "业主";//物业费收款买家名称
                                        BzReceivableBillBodys[k].area = PublicFuction.CNullToStr(dtBody.Rows[k]["DepartmentName"]);//物业区域
                                        BzReceivableBillBodys[k].project = PublicFuction.CNullToStr(dtBody.Rows[k]["HouseName"]);//物业项目
                                        BzReceivableBillBodys[k].amount = PublicFuction.CNullToStr(dtBody.Rows[k]["TotalAmount"]);//含税金额
                                        BzReceivableBillBodys[k].amountws = PublicFuction.CNullToStr(dtBody.Rows[k]["NotTaxAmount"]);//不含税金额
                                        BzReceivableBillBodys[k].taxrate = PublicFuction.CNullToStr(dtBody.Rows[k]["TaxRate"]);//税率
                                        BzReceivableBillBodys[k].jylb = "";//交易类别
                                        // zdy6 is "是" only when ChargeItemID reads exactly "0",
                                        // and "否" for every other value.
                                        BzReceivableBillBodys[k].zdy6 = PublicFuction.CNullToStr(dtBody.Rows[k]["ChargeItemID"]) == "0" ? "是" : "否";
                                    }

                                   //总表赋值
                                   BzReceivableBillBz.BzReceivableBillBodys = BzReceivableBillBodys;
                                    BzReceivableBillBz.BzReceivableBillHeader = BzReceivableBillHeader;

                                    WyglClass.PushReceivableBillService.PushReceivableBillBzServicePortTypeClient client = new WyglClass.PushReceivableBillService.PushReceivableBillBzServicePortTypeClient();
                                    WyglClass.PushReceivableBillService.PushReceivableBillBzResponse response = client.PushReceivableBillBz(BzReceivableBillBz);

                                   // The receivable reply comes back in BzReceivableReturn rather
                                   // than the payment service's field name.
                                   WyglClass.PushReceivableBillService.BillReturn returns=response.BzReceivableReturn;

                                    // Only the exact string "1" counts as success. The reply
                                    // message is stored as @NcBillNo either way.
                                    if (returns.success == "1")
                                    {
                                        ParameterList param1 = new ParameterList();
                                        param1.addParameter("@UserID", SqlDbType.BigInt, 0, 1);
                                        param1.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, VoucherBatchGuid);
                                        param1.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(dt_List.Rows[i][0]));
                                        param1.addParameter("@VoucherNo", SqlDbType.VarChar, 50, VoucherNo);
                                        param1.addParameter("@NcBillNo", SqlDbType.VarChar, 0, returns.message);
                                        param1.addParameter("@Opdate", SqlDbType.VarChar, 10, Opdate);
                                        param1.addParameter("@IsPush", SqlDbType.Int, 0, 1);

                                        DataSet ds1 = new DataSet();
                                        // Records the accepted batch under the same GUID with
                                        // @IsPush=1. The returned tables are not read.
                                        DataSource.RunProc("Charge_API_PushReceivableBillService", param1, ds1);

                                        DBLog.LogDebugTime("推送销售应收单到财务接口成功");
                                        message = "1";
                                    }
                                    else
                                    {
                                        ParameterList param1 = new ParameterList();
                                        param1.addParameter("@UserID", SqlDbType.BigInt, 0, 1);
                                        param1.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, VoucherBatchGuid);
                                        param1.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(dt_List.Rows[i][0]));
                                        param1.addParameter("@VoucherNo", SqlDbType.VarChar, 50, VoucherNo);
                                        param1.addParameter("@NcBillNo", SqlDbType.VarChar, 0, returns.message);
                                        param1.addParameter("@Opdate", SqlDbType.VarChar, 10, Opdate);
                                        param1.addParameter("@IsPush", SqlDbType.Int, 0, 0);

                                        DataSet ds1 = new DataSet();
                                        // Records the rejected batch with @IsPush=0 so the reply
                                        // text is kept against it.
                                        DataSource.RunProc("Charge_API_PushReceivableBillService", param1, ds1);

                                        DBLog.LogDebugTime("推送销售应收单到财务接口失败[" + PublicFuction.CNullToStr(dtBody.Rows[0]["HouseName"]) + "]：" + returns.message);

                                        // The error text names the first body row's house and the
                                        // service's reply.
                                        message = "推送销售应收单到财务接口失败[" + PublicFuction.CNullToStr(dtBody.Rows[0]["HouseName"]) + "]：" + returns.message;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                DBLog.LogDebugTime("推送销售应收单到财务接口失败,postUrl:" + err.Message);
                // Any exception ends the method with this text. Batches recorded earlier are kept.
                message = "推送销售应收单到财务接口失败,postUrl:" + err.Message;
            }

            return message;
        }

        /// <summary>
        /// 推送销售收款单
        /// </summary>
        public string PushCollection(long PrecinctID, string BeginDate,string EndDate)
        {
            // Runs the single-day collection push once per day from BeginDate to EndDate, both
            // included. Only the last day's status is returned.
            string message="0";
            // The bounds are parsed again on every test, and both ends are inclusive. For example,
            // a range from the 1st to the 3rd makes three calls, and an EndDate before BeginDate
            // makes none and returns "0".
            for (DateTime d = PublicFuction.CNullToDate(BeginDate); d <= PublicFuction.CNullToDate(EndDate); d = d.AddDays(1))
            {
                // Each day's result replaces the previous one, so an earlier failure is hidden by
                // a later success.
                message=PushCollection(PrecinctID,d.ToString("yyyy-MM-dd"));
            }
            return message;
        }

        /// <summary>
        /// 推送付款单据
        /// </summary>
        public string PushPayment(long PrecinctID, string BeginDate, string EndDate)
        {
            // Same inclusive daily loop for payment bills. With one date string, this call
            // resolves to the single-day PushPayment overload above.
            string message = "0";
            for (DateTime d = PublicFuction.CNullToDate(BeginDate); d <= PublicFuction.CNullToDate(EndDate); d = d.AddDays(1))
            {
                // Each day overwrites message. The caller sees only the final day's outcome.
                message=PushPayment(PrecinctID,d.ToString("yyyy-MM-dd"));
            }
            return message;
        }
         /// <summary>
        /// 推送销售应收单
         /// </summary>
        public string PushReceivable(long PrecinctID, string BeginDate, string EndDate)
        {
            string message = "0";
            // Inclusive daily loop for receivable bills. If EndDate precedes BeginDate, the status
            // stays "0".
            for (DateTime d = PublicFuction.CNullToDate(BeginDate); d <= PublicFuction.CNullToDate(EndDate); d = d.AddDays(1))
            {
                // The two-argument call picks the single-day PushReceivable. Earlier days'
                // statuses are discarded.
                message=this.PushReceivable(PrecinctID, d.ToString("yyyy-MM-dd"));
            }
            return message;
        }

        //记录日志
        void InsertSystemLog(string message)
        {
            //添加系统操作日志
            BelleRia.Ado.SystemOperationLog log = new BelleRia.Ado.SystemOperationLog();
            // Writes the given text as a system operation log entry through the library's log
            // object.
            log.add(message);
        }

        /// <summary>
        /// 生成销售收款单
        /// </summary>
        /// <param name="PrecinctID">项目ID</param>
        /// <param name="Opdate">日期：格式：2021-08-25</param>
        /// <returns></returns>
        public string PreCollection(long PrecinctID, string Opdate)
        {
            // Generates collection voucher data in the database only. No web service is called,
            // and "1" just means the procedure returned at least one table.
            string message = "0";
            try
            {
                // A 14-digit timestamp voucher number shared by every procedure call in this
                // invocation.
                string VoucherNo = DateTime.Now.ToString("yyyyMMddHHmmss");
                DataTable dt_List = new DataTable();
                // Unlike the push methods, this query does not require IsDataSyncToCW, so any
                // ResKind 1 precinct with this ID is processed. A null IsSquareTypeID becomes 0.
                string sqltxt = @"SELECT  ID,isnull(IsSquareTypeID,0) as IsSquareTypeID,IsArea FROM dbo.CRM_HouseInfo WHERE  ResKind=1  and ID=" + PrecinctID + "";
                DataSource.Query(sqltxt, null, dt_List);
                if (dt_List.Rows.Count > 0)
                {
                    for (int i = 0; i < dt_List.Rows.Count; i++)
                    {
                        // When IsSquareTypeID is 1, the procedure runs once per square type from
                        // the parameter list. Otherwise it runs once for the whole precinct.
                        if (PublicFuction.CNullToInt64(dt_List.Rows[i][1]) == 1)
                        {
                            sqltxt = @"SELECT ParamValue from System_ParamValue f with(nolock) where f.ParamTypeID = '30350002' order by OrderId  ";
                            DataTable dt_List1 = new DataTable();
                            DataSource.Query(sqltxt, null, dt_List1);
                            if (dt_List1.Rows.Count > 0)
                            {
                                for (int j = 0; j < dt_List1.Rows.Count; j++)
                                {
                                    // Two independent GUIDs per call, passed as @VoucherBatchGuid
                                    // and @VoucherBatchGuid2, so each call can create two separate
                                    // batches.
                                    string VoucherBatchGuidOne = GuidTo16String();
                                    string VoucherBatchGuidThr = GuidTo16String();
                                    ParameterList param = new ParameterList();
                                    param.addParameter("@UserID", SqlDbType.BigInt, 0, 1);
                                    param.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, VoucherBatchGuidOne);
                                    param.addParameter("@VoucherBatchGuid2", SqlDbType.VarChar, 50, VoucherBatchGuidThr);
                                    // The method argument is passed here rather than the row's ID.
                                    // The two are equal because the query filters on ID =
                                    // PrecinctID.
                                    param.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PrecinctID);
                                    param.addParameter("@SquareTypeID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(dt_List1.Rows[j][0]));
                                    param.addParameter("@VoucherNo", SqlDbType.VarChar, 50, VoucherNo);
                                    param.addParameter("@Opdate", SqlDbType.VarChar, 10, Opdate);
                                    DataSet ds = new DataSet();
                                    // The procedure's output is not inspected beyond the table
                                    // count.
                                    DataSource.RunProc("Charge_API_PushCollectionBillService", param, ds);
                                    // Any returned table counts as success. A call that returns no
                                    // tables leaves message as it was, so an earlier "1" survives.
                                    if (ds.Tables.Count > 0)
                                    {
                                        message = "1";
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The single-batch path also takes two GUIDs but sends no
                            // @SquareTypeID.
                            string VoucherBatchGuidOne = GuidTo16String();
                            string VoucherBatchGuidThr = GuidTo16String();
                            ParameterList param = new ParameterList();
                            param.addParameter("@UserID", SqlDbType.BigInt, 0, 1);
                            param.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, VoucherBatchGuidOne);
                            param.addParameter("@VoucherBatchGuid2", SqlDbType.VarChar, 50, VoucherBatchGuidThr);
                            param.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(dt_List.Rows[i][0]));
                            param.addParameter("@VoucherNo", SqlDbType.VarChar, 50, VoucherNo);
                            param.addParameter("@Opdate", SqlDbType.VarChar, 10, Opdate);
                            DataSet ds = new DataSet();
                            // Same procedure as the per-square-type branch, for the whole
                            // precinct.
                            DataSource.RunProc("Charge_API_PushCollectionBillService", param, ds);
                            if (ds.Tables.Count > 0)
                            {
                                message = "1";
                            }
                        }
                    }
                   
                }

            }
            catch (Exception err)
            {
                // An exception from either query or procedure ends the loops. The exception text
                // becomes the result and replaces any earlier "1".
                DBLog.LogDebugTime("生成销售收款单到财务接口失败,postUrl:" + err.Message);
                message = "生成销售收款单到财务接口失败,postUrl:" + err.Message;
            }

            return message;
        }
    }
}
