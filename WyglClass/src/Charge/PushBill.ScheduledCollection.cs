/*
 * Pushes billing data from the database to an external finance web service on a schedule.
 * PushReceivablelist reads a list of stored ids, decrypts each one and passes it to
 * PushReceivable, which is defined elsewhere in this partial class; it reports success only when
 * the summed results match the number of ids. PushCollection loads house settings, runs the stored
 * procedure Charge_API_PushCollectionBillService to get a header table and a body table, and maps
 * them onto a PushCollectionBillBz request for the SOAP client. It then runs the same procedure
 * again with @IsPush and @NcBillNo to record how the push went. One voucher number built from the
 * current time is shared by every batch in a call, and each batch gets its own VoucherBatchGuid.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using BelleRia;
using BelleRia.Base;
using BelleRia.Log;
using WyglClass.PushCollectionBillService;
namespace WyglClass.Charge
{
    public partial class PushBill
    {
        /// <summary>
        /// 定时任务-推送收据开票
        /// </summary>
        /// <returns></returns>
        public int PushReceivablelist()
        {
            // status is the value returned to the caller; status2 adds up what PushReceivable
            // returns for each id.
            int status = 0;
            int status2 = 0;
            // ParamTypeID is a fixed key for the id list, and ParamValueID 1 is left out; OrderId
            // sets the order in which PushReceivable is called. NOLOCK reads the table without
            // waiting on other transactions' locks.
            string sql = "SELECT * FROM dbo.System_ParamValue WITH(NOLOCK) WHERE ParamTypeID='90100585' AND ParamValueID <> 1 ORDER BY OrderId";
            DataTable idt = new DataTable();
            // This query runs through an explicit connection built from mainConnStr.
            // PushCollection below uses the DataSource.Query overload without a connection
            // argument.
            SqlConnection conMain = new SqlConnection(mainConnStr);
            DataSource.Query(conMain, sql, null, idt);
            // With no rows, the loop never runs and the method returns 0.
            if (idt.Rows.Count > 0) 
            {
                for (int i = 0; i < idt.Rows.Count; i++) 
                {
                    // ParamValue holds an encrypted id. CNullToStr converts it to a string first,
                    // then it is decrypted before PushReceivable receives it.
                    string id = PublicFuction.Decrypt(PublicFuction.CNullToStr(idt.Rows[i]["ParamValue"]));
                    status2 = status2 + PushReceivable(id);
                }
                // Example: three rows each returning 1 give status2 = 3, which equals the row
                // count, so status is 1. If one returns 0, status2 = 2 and status stays 0. The
                // check only compares the sum, so other return values that happen to add up to the
                // count would also pass.
                if (status2 == idt.Rows.Count) 
                {
                    status = 1;
                }
            }
            return status;
        }
        /// <summary>
        /// 定时任务-推送销售收款单至财务
        /// </summary>
        /// <param name="PrecinctID"></param>
        /// <param name="Opdate"></param>
        /// <returns></returns>
        public string PushCollection(long PrecinctID,string Opdate)
        {
            // msg starts as "0" and stays "0" if the house is not found, the procedure returns
            // fewer than two tables, or the header or body table is empty.
            string msg = "0";
            try 
            {
                // A single timestamp voucher number, down to the second, is passed to every
                // procedure call in this invocation, both the data fetch and the result record.
                string VoucherNo = DateTime.Now.ToString("yyyyMMddHHmmss");
                DataTable dt = new DataTable();
                // Only a house row with ResKind=1 and IsDataSyncToCW=1 is selected. PrecinctID is
                // joined into the SQL text as a number. The second column is IsSquareTypeID, with
                // null turned into 0.
                string sql = "SELECT  ID,isnull(IsSquareTypeID,0) as IsSquareTypeID FROM dbo.CRM_HouseInfo WHERE  ResKind=1 AND IsDataSyncToCW=1 and ID=" + PrecinctID + "";
                DataSource.Query(sql, null, dt);
                if (dt.Rows.Count > 0)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // When IsSquareTypeID is 1, the house is pushed once for each configured
                        // SquareTypeID. Any other value sends a single push with no @SquareTypeID.
                        if (PublicFuction.CNullToInt64(dt.Rows[i][1]) == 1)
                        {
                            // The first column of each ParamValue row under this ParamTypeID is
                            // passed as the SquareTypeID for one batch.
                            sql = "SELECT ParamValue from System_ParamValue f with(nolock) where f.ParamTypeID = '30350002' order by OrderId  ";
                            DataTable dtt = new DataTable();
                            DataSource.Query(sql, null, dtt);
                            if (dtt.Rows.Count > 0)
                            {
                                for (int j = 0; j < dtt.Rows.Count; j++)
                                {
                                    // A new batch id is made for each SquareTypeID. The fetch call
                                    // and the later result call share it, which lets the procedure
                                    // connect the record back to the data it returned.
                                    string VoucherBatchGuid = GuidTo16String();
                                    ParameterList parames = new ParameterList();
                                    // @UserID is fixed at 1 for the scheduled job. Without
                                    // @IsPush, this call returns the bill data rather than
                                    // recording a result.
                                    parames.addParameter("@UserID", SqlDbType.BigInt, 0, 1);
                                    parames.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, VoucherBatchGuid);
                                    parames.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(dt.Rows[i][0]));
                                    parames.addParameter("@SquareTypeID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(dtt.Rows[j][0]));
                                    parames.addParameter("@VoucherNo", SqlDbType.VarChar, 50, VoucherNo);
                                    parames.addParameter("@Opdate", SqlDbType.VarChar, 10, Opdate);
                                    DataSet ds = new DataSet();
                                    DataSource.RunProc("Charge_API_PushCollectionBillService", parames, ds);
                                    // Two result sets are expected: table 0 is the header and
                                    // table 1 holds the body lines. If fewer come back, this batch
                                    // is skipped with nothing pushed or recorded.
                                    if (ds.Tables.Count > 1)
                                    {
                                        DataTable headerdt = ds.Tables[0];
                                        DataTable bodydt = ds.Tables[1];
                                        if (headerdt.Rows.Count > 0)
                                        {
                                            // Only the first header row is used, so the procedure
                                            // is expected to return a single header for each
                                            // batch.
                                            PushCollectionBillBz bill = new PushCollectionBillBz();
                                            #region 表头
                                            CollectionBillHeader header = new CollectionBillHeader();
                                            // corp takes Dep_Code, and filldate takes VoucherDate
                                            // formatted as yyyy-MM-dd. fromsys is a fixed literal.
                                            header.corp = PublicFuction.CNullToStr(headerdt.Rows[0]["Dep_Code"]);
                                            header.filldate = PublicFuction.CNullToDate(headerdt.Rows[0]["VoucherDate"]).ToString("yyyy-MM-dd");
                                            header.fromsys = "jzwy";
                                            // bbje and ybje both receive the same VoucherAmount
                                            // string.
                                            header.bbje = PublicFuction.CNullToStr(headerdt.Rows[0]["VoucherAmount"]);
                                            header.ybje = PublicFuction.CNullToStr(headerdt.Rows[0]["VoucherAmount"]);
                                            #endregion
                                            // A header with no body lines is not pushed, and no
                                            // result is recorded for it.
                                            if (bodydt.Rows.Count > 0)
                                            {
                                                // The array has exactly one element per body row, so
                                                // k indexes bodys and bodydt.Rows in step.
                                                CollectionBillBody[] bodys = new CollectionBillBody[bodydt.Rows.Count];
                                                for (int k = 0; k < bodydt.Rows.Count; k++)
                                                {
                                                    #region 表体
                                                    bodys[k] = new CollectionBillBody();
                                                    bodys[k].sfbz = PublicFuction.CNullToStr(bodydt.Rows[k]["ChargeItemCode"]);
                                                    bodys[k].paytype = PublicFuction.CNullToStr(bodydt.Rows[k]["SquareTypeName"]);
                                                    bodys[k].bankno = PublicFuction.CNullToStr(bodydt.Rows[k]["BankAccount"]);
                                                    // dfbbje and dfybje both take TotalAmount. Further
                                                    // down, dfbbwsje and dfybwsje both take
                                                    // NotTaxAmount.
                                                    bodys[k].dfbbje = PublicFuction.CNullToStr(bodydt.Rows[k]["TotalAmount"]);
                                                    bodys[k].dfybje = PublicFuction.CNullToStr(bodydt.Rows[k]["TotalAmount"]);
                                                    bodys[k].kxlb = PublicFuction.CNullToStr(bodydt.Rows[k]["Remark"]);
                                                    // A CustomerType of "2" sends CustomerCode as the
                                                    // client name. Any other value, including an empty
                                                    // one, sends the fixed text "业主".
                                                    bodys[k].clientname = PublicFuction.CNullToStr(bodydt.Rows[k]["CustomerType"]) == "2" ? PublicFuction.CNullToStr(bodydt.Rows[k]["CustomerCode"]) : "业主";
                                                    // Currency is always "人民币" and bbhl is always
                                                    // "1.00", whatever the row contains.
                                                    bodys[k].currency = "人民币";
                                                    bodys[k].bbhl = "1.00";
                                                    bodys[k].area = PublicFuction.CNullToStr(bodydt.Rows[k]["DepartmentName"]);
                                                    bodys[k].project = PublicFuction.CNullToStr(bodydt.Rows[k]["HouseName"]);
                                                    // zjyw is always sent as an empty string.
                                                    bodys[k].zjyw = "";
                                                    bodys[k].dfbbwsje = PublicFuction.CNullToStr(bodydt.Rows[k]["NotTaxAmount"]);
                                                    bodys[k].dfybwsje = PublicFuction.CNullToStr(bodydt.Rows[k]["NotTaxAmount"]);
                                                    bodys[k].taxrate = PublicFuction.CNullToStr(bodydt.Rows[k]["TaxRate"]);
                                                    // zdy6 is "是" when ChargeItemID is "0" and "否" for
                                                    // any other value.
                                                    bodys[k].zdy6 = PublicFuction.CNullToStr(bodydt.Rows[k]["ChargeItemID"]) == "0" ? "是" : "否";
                                                    #endregion
                                                }
                                                bill.CollectionBillBodyBz = bodys;
                                                bill.CollectionBillHeaderBz = header;
                                                // A new SOAP client is created for each batch using
                                                // its default configuration. Exceptions raised by
                                                // the call are handled by the outer catch.
                                                PushCollectionBillBzServicePortTypeClient client = new PushCollectionBillBzServicePortTypeClient();
                                                PushCollectionBillBzResponse response = client.PushCollectionBillBz(bill);
                                                BillReturn billReturn = response.BillReturnBz;
                                                // The service signals success with the string "1" in
                                                // billReturn.success. On success, billReturn.message
                                                // is stored as @NcBillNo; on failure the same
                                                // message is stored as @NcBillNo and also used in
                                                // the log text.
                                                if (billReturn.success == "1")
                                                {
                                                    // The second procedure call sends the same batch id,
                                                    // voucher number, precinct, SquareTypeID and Opdate,
                                                    // and adds @IsPush=1 with the returned bill number
                                                    // so the push is recorded as done.
                                                    ParameterList parames2 = new ParameterList();
                                                    parames2.addParameter("@UserID", SqlDbType.BigInt, 0, 1);
                                                    parames2.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, VoucherBatchGuid);
                                                    parames2.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(dt.Rows[i][0]));
                                                    parames2.addParameter("@VoucherNo", SqlDbType.VarChar, 50, VoucherNo);
                                                    parames2.addParameter("@NcBillNo", SqlDbType.VarChar, 0, billReturn.message);
                                                    parames2.addParameter("@SquareTypeID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(dtt.Rows[j][0]));
                                                    parames2.addParameter("@Opdate", SqlDbType.VarChar, 10, Opdate);
                                                    parames2.addParameter("@IsPush", SqlDbType.Int, 0, 1);
                                                    DataSet ds2 = new DataSet();
                                                    DataSource.RunProc("Charge_API_PushCollectionBillService", parames2, ds2);
                                                    DBLog.LogDebugTime("推送销售收款单到财务接口成功");
                                                    // msg is overwritten for each batch, so after the
                                                    // loop it reflects the last batch that reached the
                                                    // service.
                                                    msg = "1";
                                                }
                                                else
                                                {
                                                    // On failure the result is still recorded, with
                                                    // @IsPush=0, along with whatever message the service
                                                    // returned.
                                                    ParameterList parames2 = new ParameterList();
                                                    parames2.addParameter("@UserID", SqlDbType.BigInt, 0, 1);
                                                    parames2.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, VoucherBatchGuid);
                                                    parames2.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(dt.Rows[i][0]));
                                                    parames2.addParameter("@VoucherNo", SqlDbType.VarChar, 50, VoucherNo);
                                                    parames2.addParameter("@NcBillNo", SqlDbType.VarChar, 0, billReturn.message);
                                                    parames2.addParameter("@SquareTypeID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(dtt.Rows[j][0]));
                                                    parames2.addParameter("@Opdate", SqlDbType.VarChar, 10, Opdate);
                                                    parames2.addParameter("@IsPush", SqlDbType.Int, 0, 0);
                                                    DataSet ds2 = new DataSet();
                                                    DataSource.RunProc("Charge_API_PushCollectionBillService", parames2, ds2);
                                                    // The first body row's HouseName labels the failure.
                                                    // That row exists because this branch is only
                                                    // reached when bodydt has rows.
                                                    DBLog.LogDebugTime("推送销售收款单到财务接口失败[" + PublicFuction.CNullToStr(bodydt.Rows[0]["HouseName"]) + "]：" + billReturn.message);
                                                    msg = "推送销售收款单到财务接口失败[" + PublicFuction.CNullToStr(bodydt.Rows[0]["HouseName"]) + "]：" + billReturn.message;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // In the single-push branch, one batch id is made for the house and
                            // the procedure is called without @SquareTypeID.
                            string VoucherBatchGuid = GuidTo16String();
                            ParameterList parames = new ParameterList();
                            parames.addParameter("@UserID", SqlDbType.BigInt, 0, 1);
                            parames.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, VoucherBatchGuid);
                            parames.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(dt.Rows[i][0]));
                            parames.addParameter("@VoucherNo", SqlDbType.VarChar, 50, VoucherNo);
                            parames.addParameter("@Opdate", SqlDbType.VarChar, 10, Opdate);
                            DataSet ds = new DataSet();
                            DataSource.RunProc("Charge_API_PushCollectionBillService", parames, ds);
                            // Same rule as the SquareTypeID branch: without both the header and
                            // body tables, nothing is pushed and msg stays as it was.
                            if (ds.Tables.Count > 1)
                            {
                                DataTable headerdt = ds.Tables[0];
                                DataTable bodydt = ds.Tables[1];
                                if (headerdt.Rows.Count > 0)
                                {
                                    PushCollectionBillBz bill = new PushCollectionBillBz();
                                    #region 表头
                                    // The header is built exactly as in the SquareTypeID branch.
                                    CollectionBillHeader header = new CollectionBillHeader();
                                    header.corp = PublicFuction.CNullToStr(headerdt.Rows[0]["Dep_Code"]);
                                    header.filldate = PublicFuction.CNullToDate(headerdt.Rows[0]["VoucherDate"]).ToString("yyyy-MM-dd");
                                    header.fromsys = "jzwy";
                                    header.bbje = PublicFuction.CNullToStr(headerdt.Rows[0]["VoucherAmount"]);
                                    header.ybje = PublicFuction.CNullToStr(headerdt.Rows[0]["VoucherAmount"]);
                                    #endregion
                                    if (bodydt.Rows.Count > 0)
                                    {
                                        // The body lines are mapped with the same field rules as
                                        // in the SquareTypeID branch, one element per returned
                                        // row.
                                        CollectionBillBody[] bodys = new CollectionBillBody[bodydt.Rows.Count];
                                        for (int k = 0; k < bodydt.Rows.Count; k++)
                                        {
                                            #region 表体
                                            bodys[k] = new CollectionBillBody();
                                            bodys[k].sfbz = PublicFuction.CNullToStr(bodydt.Rows[k]["ChargeItemCode"]);
                                            bodys[k].paytype = PublicFuction.CNullToStr(bodydt.Rows[k]["SquareTypeName"]);
                                            bodys[k].bankno = PublicFuction.CNullToStr(bodydt.Rows[k]["BankAccount"]);
                                            bodys[k].dfbbje = PublicFuction.CNullToStr(bodydt.Rows[k]["TotalAmount"]);
                                            bodys[k].dfybje = PublicFuction.CNullToStr(bodydt.Rows[k]["TotalAmount"]);
                                            bodys[k].kxlb = PublicFuction.CNullToStr(bodydt.Rows[k]["Remark"]);
                                            bodys[k].clientname = PublicFuction.CNullToStr(bodydt.Rows[k]["CustomerType"]) == "2" ? PublicFuction.CNullToStr(bodydt.Rows[k]["CustomerCode"]) : "业主";
                                            bodys[k].currency = "人民币";
                                            bodys[k].bbhl = "1.00";
                                            bodys[k].area = PublicFuction.CNullToStr(bodydt.Rows[k]["DepartmentName"]);
                                            bodys[k].project = PublicFuction.CNullToStr(bodydt.Rows[k]["HouseName"]);
                                            bodys[k].zjyw = "";
                                            bodys[k].dfbbwsje = PublicFuction.CNullToStr(bodydt.Rows[k]["NotTaxAmount"]);
                                            bodys[k].dfybwsje = PublicFuction.CNullToStr(bodydt.Rows[k]["NotTaxAmount"]);
                                            bodys[k].taxrate = PublicFuction.CNullToStr(bodydt.Rows[k]["TaxRate"]);
                                            bodys[k].zdy6 = PublicFuction.CNullToStr(bodydt.Rows[k]["ChargeItemID"]) == "0" ? "是" : "否";
                                            #endregion
                                        }
                                        bill.CollectionBillBodyBz = bodys;
                                        bill.CollectionBillHeaderBz = header;
                                        // The service is called once for this house, and the
                                        // outcome decides whether @IsPush is sent as 1 or 0.
                                        PushCollectionBillBzServicePortTypeClient client = new PushCollectionBillBzServicePortTypeClient();
                                        PushCollectionBillBzResponse response = client.PushCollectionBillBz(bill);
                                        BillReturn billReturn = response.BillReturnBz;
                                        if (billReturn.success == "1")
                                        {
                                            // The success record omits @SquareTypeID, matching the
                                            // fetch call in this branch.
                                            ParameterList parames2 = new ParameterList();
                                            parames2.addParameter("@UserID", SqlDbType.BigInt, 0, 1);
                                            parames2.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, VoucherBatchGuid);
                                            parames2.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(dt.Rows[i][0]));
                                            parames2.addParameter("@VoucherNo", SqlDbType.VarChar, 50, VoucherNo);
                                            parames2.addParameter("@NcBillNo", SqlDbType.VarChar, 0, billReturn.message);
                                            parames2.addParameter("@Opdate", SqlDbType.VarChar, 10, Opdate);
                                            parames2.addParameter("@IsPush", SqlDbType.Int, 0, 1);
                                            DataSet ds2 = new DataSet();
                                            DataSource.RunProc("Charge_API_PushCollectionBillService", parames2, ds2);
                                            DBLog.LogDebugTime("推送销售收款单到财务接口成功");
                                            // "1" is returned only after the success record has
                                            // been written through the procedure.
                                            msg = "1";
                                        }
                                        else
                                        {
                                            // The failure record keeps the service message as
                                            // @NcBillNo, so the result is stored even when the
                                            // push is rejected.
                                            ParameterList parames2 = new ParameterList();
                                            parames2.addParameter("@UserID", SqlDbType.BigInt, 0, 1);
                                            parames2.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, VoucherBatchGuid);
                                            parames2.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(dt.Rows[i][0]));
                                            parames2.addParameter("@VoucherNo", SqlDbType.VarChar, 50, VoucherNo);
                                            parames2.addParameter("@NcBillNo", SqlDbType.VarChar, 0, billReturn.message);
                                            parames2.addParameter("@Opdate", SqlDbType.VarChar, 10, Opdate);
                                            parames2.addParameter("@IsPush", SqlDbType.Int, 0, 0);
                                            DataSet ds2 = new DataSet();
                                            DataSource.RunProc("Charge_API_PushCollectionBillService", parames2, ds2);
                                            DBLog.LogDebugTime("推送销售收款单到财务接口失败[" + PublicFuction.CNullToStr(bodydt.Rows[0]["HouseName"]) + "]：" + billReturn.message);
                                            // The returned text joins the house name from the
                                            // first body row with the service message.
                                            msg = "推送销售收款单到财务接口失败[" + PublicFuction.CNullToStr(bodydt.Rows[0]["HouseName"]) + "]：" + billReturn.message;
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
                // Any exception in the query, procedure calls or SOAP call ends the whole run, so
                // any remaining batches are not attempted. Procedure calls that already finished
                // are not reversed, and the exception message becomes the return value.
                DBLog.LogDebugTime("推送销售收款单到财务接口失败,postUrl:" + ex.Message);
                msg = "推送销售收款单到财务接口失败,postUrl:" + ex.Message;
            }
            return msg;
        }
    }
}
