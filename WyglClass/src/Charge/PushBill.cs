/*
 * Pushes sales-receipt vouchers for each qualifying precinct in CRM_HouseInfo to a finance system
 * and records each outcome back in the database. PushCollection reads the precinct list once. The
 * first row's IsPushBill then decides the mode: either a JSON ReceiptBill is posted over HTTP with
 * a token, or a SOAP client is called per precinct, optionally once per settlement type. For each
 * push, the stored procedure Charge_API_PushCollectionBillService first returns a header table and
 * a detail table. A further procedure call then stores the returned bill number or error text with
 * an IsPush flag. One connection, one voucher number and one try/catch cover the whole run.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WyglClass.Charge
{
    public partial class PushBill
    {
        /// <summary>
        /// 推送收款单 
        /// </summary>
        /// <param name="ConnStr"></param>
        /// <returns></returns>
        public int PushCollection(string ConnStr)
        {
            // Returns 1 once any push in this run succeeds (SOAP or JSON), otherwise 0.
            int no = 0;
            // Every step for every precinct runs inside this one try block. An exception in one
            // precinct, whether from a query, the HTTP post, the SOAP call or JSON parsing, skips
            // every precinct after it.
            try
            {
                // Built once per call, so every voucher pushed in this run shares the same
                // 14-digit yyyyMMddHHmmss number. It is passed as @VoucherNo to both the building
                // and the result-recording procedure calls.
                String voucherNo = DateTime.Now.ToString("yyyyMMddHHmmss");
                // This single connection object serves the precinct query, every voucher-building
                // call and every result write-back in both push modes.
                System.Data.SqlClient.SqlConnection Conn = new System.Data.SqlClient.SqlConnection(ConnStr);
                System.Data.DataTable dt = new System.Data.DataTable();
                // Column 0 is the precinct ID used as @PrecinctID. Column 1 is IsSquareTypeID,
                // with null turned into 0 by isnull. IsPushBill chooses the push mode below.
                String strProc = "SELECT  ID,isnull(IsSquareTypeID,0) as IsSquareTypeID,IsPushBill FROM dbo.CRM_HouseInfo WHERE  ResKind=1 AND IsDataSyncToCW=1  ";
                BelleRia.DataSource.Query(Conn, strProc, null, dt);
                // With no qualifying precinct nothing is pushed and the method returns 0.
                if (dt.Rows.Count > 0)
                {
                    // Only the first row's IsPushBill is read, so it sets one mode for the whole
                    // run. A value of 2 sends every precinct through the JSON HTTP push. Any other
                    // value, null included via CNullToInt64, sends every precinct through the SOAP
                    // push in the else branch.
                    if (BelleRia.Base.PublicFuction.CNullToInt64(dt.Rows[0]["IsPushBill"]) == 2)
                    {
                        // The target URL is read from system parameters once, before the loop, and
                        // reused for every precinct's post.
                        String postUrlSalesReceipt = new BelleRia.Ado.SystemParamValue().getParamValue("303534100", "1"); 
                        // One token is fetched before the loop and sent with every post in this
                        // run, so all precincts rely on that same token.
                        String token = GetToken();
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            // Each precinct gets a fresh batch identifier. It goes to the
                            // procedure, comes back in the header's VoucherBatchGuid column, and
                            // is later handed to SubmitReturnToNCCW on success.
                            String VoucherBatchGuid = GuidTo16String();
                            BelleRia.Base.ParameterList parmList = new BelleRia.Base.ParameterList();
                            // @UserID is fixed at 1 in every procedure call in this method.
                            parmList.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, 1);
                            parmList.addParameter("@VoucherBatchGuid", System.Data.SqlDbType.VarChar, 50, VoucherBatchGuid);
                            parmList.addParameter("@PrecinctID", System.Data.SqlDbType.BigInt, 0, BelleRia.Base.PublicFuction.CNullToInt64(dt.Rows[i][0]));
                            parmList.addParameter("@VoucherNo", System.Data.SqlDbType.VarChar, 50, voucherNo);
                            System.Data.DataSet DS = new System.Data.DataSet();
                            // In this mode the procedure is called without @NcBillNo or @IsPush.
                            // It fills DS with a header table (Tables[0]) and a detail table
                            // (Tables[1]).
                            BelleRia.DataSource.RunProc(Conn, "Charge_API_PushCollectionBillService", parmList, DS);
                            // Both tables must exist and the header must have a row. Otherwise the
                            // precinct is skipped with no log and no write-back.
                            if (DS.Tables.Count > 1 && DS.Tables[0].Rows.Count > 0)
                            {
                                System.Data.DataTable headerTable = DS.Tables[0];
                                System.Data.DataTable bodyTable = DS.Tables[1];
                                // receiptBill is the outer envelope and pushReceipt the receipt
                                // inside it. Both are built fresh for each precinct.
                                ReceiptBill receiptBill = new ReceiptBill();
                                PushReceipt pushReceipt = new PushReceipt();
                                // Header fields come from the first header row only. Dep_Code
                                // fills the corp field, and VoucherDate is sent as yyyy-MM-dd.
                                pushReceipt.businessFinanceCorp = BelleRia.Base.PublicFuction.CNullToStr(headerTable.Rows[0]["Dep_Code"]);
                                pushReceipt.billDate = BelleRia.Base.PublicFuction.CNullToDate(headerTable.Rows[0]["VoucherDate"]).ToString("yyyy-MM-dd");
                                // imageCode gets the batch identifier as read back from the
                                // header, the same value later passed to SubmitReturnToNCCW.
                                pushReceipt.imageCode = BelleRia.Base.PublicFuction.CNullToStr(headerTable.Rows[0]["VoucherBatchGuid"]);
                                // ybje and bbje both receive VoucherAmount, matching the fixed
                                // exchange rate of 1.00 set on every detail line below.
                                pushReceipt.ybje = BelleRia.Base.PublicFuction.CNullToStr(headerTable.Rows[0]["VoucherAmount"]);
                                pushReceipt.bbje = BelleRia.Base.PublicFuction.CNullToStr(headerTable.Rows[0]["VoucherAmount"]);
                                // Document-level sharing follows the first detail row's IsShare:
                                // "1" gives "Y" and anything else gives "N". The row count is
                                // checked first, so an empty detail table yields "N" instead of
                                // indexing a missing row.
                                pushReceipt.isSharedDocument = bodyTable.Rows.Count > 0 && BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[0]["IsShare"]) == "1" ? "Y" : "N";
                                // Nothing is posted or written back when the detail table is
                                // empty. Such a precinct leaves no log entry and does not change
                                // the return value.
                                if (bodyTable.Rows.Count > 0)
                                {
                                    List<PushReceiptDetailList> modelList = new List<PushReceiptDetailList>();
                                    // Each detail row becomes one PushReceiptDetailList entry,
                                    // kept in table order.
                                    for (int j = 0; j < bodyTable.Rows.Count; j++)
                                    {
                                        PushReceiptDetailList pushReceiptDetailList = new PushReceiptDetailList();
                                        pushReceiptDetailList.projectManagementRegional = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["DepartmentName"]);
                                        pushReceiptDetailList.projectName = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["HouseName"]);
                                        pushReceiptDetailList.kxlb = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["Remark"]);
                                        pushReceiptDetailList.chargeProject = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["ChargeItemCode"]);
                                        pushReceiptDetailList.settlementMethod = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["SquareTypeName"]);
                                        // TotalAmount fills both amount fields here, and
                                        // NotTaxAmount below fills both of its fields the same
                                        // way.
                                        pushReceiptDetailList.dfbbje = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["TotalAmount"]);
                                        pushReceiptDetailList.dfybje = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["TotalAmount"]);
                                        // Exchange rate and currency are constants, so every line
                                        // is sent in renminbi at a rate of 1.00.
                                        pushReceiptDetailList.bbhl = "1.00";
                                        pushReceiptDetailList.currencyName = "人民币";
                                        pushReceiptDetailList.dfbbwsje = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["NotTaxAmount"]);
                                        pushReceiptDetailList.dfybwsje = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["NotTaxAmount"]);
                                        // BankAccount is sent per line, so lines in one receipt
                                        // can carry different accounts.
                                        pushReceiptDetailList.accnum = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["BankAccount"]);
                                        // TaxRate is stored as a percentage and sent as a fraction
                                        // with two decimals. For example, 9 becomes "0.09" and 13
                                        // becomes "0.13"; a null TaxRate is sent as 0.
                                        pushReceiptDetailList.taxRate = BelleRia.Base.PublicFuction.CNullToStr(( (bodyTable.Rows[j]["TaxRate"] == DBNull.Value ? 0m : Convert.ToDecimal( bodyTable.Rows[j]["TaxRate"]))/100).ToString("#0.00"));
                                        // CustomerType "2" sends the row's CustomerCode as the
                                        // counterparty. Every other value, including empty, sends
                                        // the fixed owner label 业主.
                                        pushReceiptDetailList.transactionObject = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["CustomerType"]) == "2" ? BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["CustomerCode"]) : "业主";
                                        // This is a per-line flag from the same IsShare column as
                                        // the document flag: "1" gives "Y", anything else "N".
                                        pushReceiptDetailList.sendNc = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["IsShare"]) == "1" ? "Y" : "N";
                                        // CustomerType "1" or the text 个人客户 counts as an
                                        // individual and gives transactionType "1"; every other
                                        // value gives "2". For example, a row with CustomerType
                                        // "2" gets transactionObject = CustomerCode and
                                        // transactionType "2".
                                        if (BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["CustomerType"]) == "1" || BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["CustomerType"]) == "个人客户")
                                        {
                                            pushReceiptDetailList.transactionType = "1";
                                        }
                                        else
                                        {
                                            pushReceiptDetailList.transactionType = "2";
                                        }
                                        modelList.Add(pushReceiptDetailList);
                                    }
                                    // The envelope's fixed fields are set only after the detail
                                    // list exists, and the whole PushReceipt becomes its
                                    // jsonObject.
                                    pushReceipt.xscEntityDetailList = modelList;
                                    receiptBill.codeSet = "unicode";
                                    receiptBill.billSource = "XSC";
                                    receiptBill.patternType = "0";
                                    receiptBill.billType = "receipt";
                                    receiptBill.jsonObject = pushReceipt;
                                    // The whole envelope, with receipt and detail lines, becomes
                                    // one JSON string that is both logged and posted.
                                    String paramter = Newtonsoft.Json.JsonConvert.SerializeObject(receiptBill);
                                    // The request is logged before posting and the raw response
                                    // right after. Both are therefore on record even if parsing
                                    // the response throws and ends the run.
                                    InsertSystemLog("推送销售收款单到财务接口-发送:" + paramter + ",Url:" + postUrlSalesReceipt);
                                    // The token fetched before the loop goes with this post. The
                                    // reply comes back as raw text.
                                    String bacRetModel = BelleRia.Base.DoHttpPost.DoPostJsonForELRALOR(paramter, postUrlSalesReceipt, token);
                                    InsertSystemLog("推送销售收款单到财务接口-返回:" + bacRetModel);
                                    // All square brackets are removed before parsing. A response
                                    // wrapped in an array, such as [{"messageType":"1"}],
                                    // therefore parses as the single object {"messageType":"1"}.
                                    PushReceivableReturn returnXDmodel = Newtonsoft.Json.JsonConvert.DeserializeObject<PushReceivableReturn>(bacRetModel.Replace("[", "").Replace("]", ""));
                                    // A messageType of "1" counts as success. Any other value,
                                    // null included, takes the failure branch.
                                    if (returnXDmodel.messageType == "1")
                                    {
                                        // On success, the receivable procedure stores the returned
                                        // bill number with IsPush=1 against the header row's ID.
                                        BelleRia.Base.ParameterList parm = new BelleRia.Base.ParameterList();
                                        parm.addParameter("@ID", System.Data.SqlDbType.BigInt, 0, BelleRia.Base.PublicFuction.CNullToInt(headerTable.Rows[0]["ID"]));
                                        // NcBillNo holds the returned bill number here. In the
                                        // failure branch the same parameter carries the error text
                                        // instead.
                                        parm.addParameter("@NcBillNo", System.Data.SqlDbType.VarChar, 0, returnXDmodel.billNo);
                                        parm.addParameter("@IsPush", System.Data.SqlDbType.Int, 0, 1);
                                        System.Data.DataSet ds = new System.Data.DataSet();
                                        // This write-back runs on Conn, like the voucher-building
                                        // calls.
                                        BelleRia.DataSource.RunProc(Conn, "Charge_API_PushReceivableBillService", parm, ds);
                                        InsertSystemLog("推送销售收款单到财务接口成功:" + paramter);
                                        // The success is recorded in both InsertSystemLog and
                                        // DBLog, each with the full request JSON.
                                        DBLog.LogDebugTime("推送销售收款单到财务接口成功:" + paramter);
                                        // Any single success makes the method return 1, even if
                                        // other precincts fail.
                                        no = 1;

                                        // Both follow-up steps run only after the database
                                        // write-back. The Excel file is created only when
                                        // NeedCreateFile and IsPushExcel both return true for the
                                        // header ID. NeedCreateFile alone then decides whether
                                        // SubmitReturnToNCCW receives the batch identifier with
                                        // "1", so the file step always comes first.
                                        if (NeedCreateFile(BelleRia.Base.PublicFuction.CNullToStr(headerTable.Rows[0]["ID"])) && IsPushExcel(BelleRia.Base.PublicFuction.CNullToStr(headerTable.Rows[0]["ID"])))
                                            ToExcelCollection(BelleRia.Base.PublicFuction.CNullToStr(headerTable.Rows[0]["ID"]));//推送销售收款单成功 创建文件
                                        if (NeedCreateFile(BelleRia.Base.PublicFuction.CNullToStr(headerTable.Rows[0]["ID"])))
                                            SubmitReturnToNCCW(VoucherBatchGuid, "1");
                                    }
                                    else
                                    {
                                        // Missing error fields become "", so the combined message
                                        // keeps whatever text exists. For example,
                                        // errorDetailInfos "X" with errorInfo null gives errorMsg
                                        // "X".
                                        if (returnXDmodel.errorDetailInfos == null)
                                        {
                                            returnXDmodel.errorDetailInfos = "";
                                        }
                                        if (returnXDmodel.errorInfo == null)
                                        {
                                            returnXDmodel.errorInfo = "";
                                        }
                                        // The detail text comes first, followed by the general
                                        // error info, joined with no separator.
                                        String errorMsg = returnXDmodel.errorDetailInfos + returnXDmodel.errorInfo;

                                        BelleRia.Base.ParameterList parm = new BelleRia.Base.ParameterList();
                                        parm.addParameter("@ID", System.Data.SqlDbType.BigInt, 0, BelleRia.Base.PublicFuction.CNullToInt(headerTable.Rows[0]["ID"]));
                                        // The error text is stored in the bill-number parameter
                                        // with IsPush=0, so the failed attempt is marked on the
                                        // header's ID.
                                        parm.addParameter("@NcBillNo", System.Data.SqlDbType.VarChar, 0, errorMsg);
                                        parm.addParameter("@IsPush", System.Data.SqlDbType.Int, 0, 0);
                                        System.Data.DataSet ds = new System.Data.DataSet();
                                        BelleRia.DataSource.RunProc(Conn, "Charge_API_PushReceivableBillService", parm, ds);
                                        // The log names the first detail row's HouseName, which
                                        // exists because this branch runs only when the detail
                                        // table has rows. Only errorDetailInfos is logged, while
                                        // the stored message also includes errorInfo.
                                        InsertSystemLog("推送销售收款单到财务接口失败[" + BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[0]["HouseName"]) + "]：" + returnXDmodel.errorDetailInfos);
                                        DBLog.LogDebugTime("推送销售收款单到财务接口失败[" + BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[0]["HouseName"]) + "]：" + returnXDmodel.errorDetailInfos);

                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // In SOAP mode, each precinct is pushed either once per configured
                        // settlement type or once as a whole, according to its IsSquareTypeID.
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            // IsSquareTypeID 1 splits the precinct into one voucher per configured
                            // settlement type. Any other value, including a null turned into 0 by
                            // the query, pushes one voucher for the precinct.
                            if (BelleRia.Base.PublicFuction.CNullToInt64(dt.Rows[i][1]) == 1)
                            {
                                // The settlement types are read in OrderId order. The query does
                                // not depend on the precinct, so it runs again for each split
                                // precinct, reusing strProc.
                                strProc = "SELECT ParamValue from System_ParamValue f with(nolock) where f.ParamTypeID = '30350002' order by OrderId  ";
                                System.Data.DataTable dttable = new System.Data.DataTable();
                                BelleRia.DataSource.Query(Conn, strProc, null, dttable);
                                // With no configured values, a split precinct pushes nothing.
                                if (dttable.Rows.Count > 0)
                                {
                                    for (int a = 0; a < dttable.Rows.Count; a++)
                                    {
                                        // Each settlement type gets its own batch identifier, so
                                        // one precinct can produce several vouchers sharing this
                                        // run's voucher number.
                                        String VoucherBatchGuid = GuidTo16String();
                                        BelleRia.Base.ParameterList parmList = new BelleRia.Base.ParameterList();
                                        parmList.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, 1);
                                        parmList.addParameter("@VoucherBatchGuid", System.Data.SqlDbType.VarChar, 50, VoucherBatchGuid);
                                        parmList.addParameter("@PrecinctID", System.Data.SqlDbType.BigInt, 0, BelleRia.Base.PublicFuction.CNullToInt64(dt.Rows[i][0]));
                                        // Each ParamValue is converted with CNullToInt64 and
                                        // passed as @SquareTypeID, which ties this voucher to that
                                        // settlement type.
                                        parmList.addParameter("@SquareTypeID", System.Data.SqlDbType.BigInt, 0, BelleRia.Base.PublicFuction.CNullToInt64(dttable.Rows[a][0]));
                                        parmList.addParameter("@VoucherNo", System.Data.SqlDbType.VarChar, 50, voucherNo);
                                        System.Data.DataSet DS = new System.Data.DataSet();
                                        BelleRia.DataSource.RunProc(Conn, "Charge_API_PushCollectionBillService", parmList, DS);
                                        // Unlike the JSON branch, the table count and the header
                                        // row are checked in two steps. The effect is the same: a
                                        // type without them is skipped with no write-back.
                                        if (DS.Tables.Count > 1)
                                        {
                                            System.Data.DataTable headerTable = DS.Tables[0];
                                            System.Data.DataTable bodyTable = DS.Tables[1];
                                            if (headerTable.Rows.Count > 0)
                                            {
                                                // The SOAP request pairs one header object with an
                                                // array of body objects.
                                                WyglClass.PushCollectionBillService.PushCollectionBillBz pushCollectionBillBz = new WyglClass.PushCollectionBillService.PushCollectionBillBz();
                                                WyglClass.PushCollectionBillService.CollectionBillHeader collectionBillHeader = new WyglClass.PushCollectionBillService.CollectionBillHeader();
                                                collectionBillHeader.corp = BelleRia.Base.PublicFuction.CNullToStr(headerTable.Rows[0]["Dep_Code"]);
                                                collectionBillHeader.filldate = BelleRia.Base.PublicFuction.CNullToDate(headerTable.Rows[0]["VoucherDate"]).ToString("yyyy-MM-dd");
                                                // fromsys is the same fixed value on every SOAP
                                                // header.
                                                collectionBillHeader.fromsys = "syrovan";
                                                collectionBillHeader.bbje = BelleRia.Base.PublicFuction.CNullToStr(headerTable.Rows[0]["VoucherAmount"]);
                                                collectionBillHeader.ybje = BelleRia.Base.PublicFuction.CNullToStr(headerTable.Rows[0]["VoucherAmount"]);
                                                // An empty detail table means no SOAP call and no
                                                // write-back for this settlement type.
                                                if (bodyTable.Rows.Count > 0)
                                                {
                                                    // The array is sized to the detail row count and
                                                    // filled index by index, so body j matches detail
                                                    // row j.
                                                    WyglClass.PushCollectionBillService.CollectionBillBody[] collectionBillBody = new WyglClass.PushCollectionBillService.CollectionBillBody[bodyTable.Rows.Count];
                                                    for (int j = 0; j < bodyTable.Rows.Count; j++)
                                                    {
                                                        collectionBillBody[j] = new WyglClass.PushCollectionBillService.CollectionBillBody();
                                                        collectionBillBody[j].sfbz = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["ChargeItemCode"]);
                                                        collectionBillBody[j].paytype = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["SquareTypeName"]);
                                                        collectionBillBody[j].bankno = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["BankAccount"]);
                                                        collectionBillBody[j].dfbbje = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["TotalAmount"]);
                                                        collectionBillBody[j].dfybje = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["TotalAmount"]);
                                                        collectionBillBody[j].kxlb = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["Remark"]);
                                                        // The counterparty rule matches the JSON path:
                                                        // CustomerType "2" sends CustomerCode, anything else
                                                        // the owner label.
                                                        collectionBillBody[j].clientname = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["CustomerType"]) == "2" ? BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["CustomerCode"]) : "业主";
                                                        collectionBillBody[j].currency = "人民币";
                                                        collectionBillBody[j].bbhl = "1.00";
                                                        collectionBillBody[j].area = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["DepartmentName"]);
                                                        collectionBillBody[j].project = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["HouseName"]);
                                                        // zjyw is sent empty on every body line.
                                                        collectionBillBody[j].zjyw = "";
                                                        collectionBillBody[j].dfbbwsje = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["NotTaxAmount"]);
                                                        collectionBillBody[j].dfybwsje = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["NotTaxAmount"]);
                                                        // TaxRate goes out in its stored string form,
                                                        // without the division by 100 applied in the JSON
                                                        // path. For example, a stored 9 is not turned into
                                                        // 0.09 here.
                                                        collectionBillBody[j].taxrate = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["TaxRate"]);
                                                        // zdy6 is 是 when ChargeItemID reads "0", and 否 for
                                                        // any other value, including empty.
                                                        collectionBillBody[j].zdy6 = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["ChargeItemID"]) == "0" ? "是" : "否";
                                                    }
                                                    pushCollectionBillBz.CollectionBillBodyBz = collectionBillBody;
                                                    pushCollectionBillBz.CollectionBillHeaderBz = collectionBillHeader;
                                                    // A new client is created for each push with its
                                                    // parameterless constructor, so the endpoint comes
                                                    // from the client's default configuration.
                                                    WyglClass.PushCollectionBillService.PushCollectionBillBzServicePortTypeClient ss = new WyglClass.PushCollectionBillService.PushCollectionBillBzServicePortTypeClient();
                                                    // The call blocks until the service answers. A fault
                                                    // or timeout throws and, through the outer catch,
                                                    // ends the whole run.
                                                    WyglClass.PushCollectionBillService.PushCollectionBillBzResponse sss = ss.PushCollectionBillBz(pushCollectionBillBz);
                                                    WyglClass.PushCollectionBillService.BillReturn billReturn = sss.BillReturnBz;
                                                    // A success value of "1" counts as success. In both
                                                    // outcomes billReturn.message is stored as
                                                    // @NcBillNo, either as the bill number or as the
                                                    // error text.
                                                    if (billReturn.success == "1")
                                                    {
                                                        // The building procedure is called again with the
                                                        // same batch, precinct, voucher number and
                                                        // settlement type, plus @NcBillNo and @IsPush, to
                                                        // record the result. DS1's contents are not read.
                                                        parmList = new BelleRia.Base.ParameterList();
                                                        parmList.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, 1);
                                                        parmList.addParameter("@VoucherBatchGuid", System.Data.SqlDbType.VarChar, 50, VoucherBatchGuid);
                                                        parmList.addParameter("@PrecinctID", System.Data.SqlDbType.BigInt, 0, BelleRia.Base.PublicFuction.CNullToInt64(dt.Rows[i][0]));
                                                        parmList.addParameter("@VoucherNo", System.Data.SqlDbType.VarChar, 50, voucherNo);
                                                        parmList.addParameter("@NcBillNo", System.Data.SqlDbType.VarChar, 0, billReturn.message);
                                                        parmList.addParameter("@SquareTypeID", System.Data.SqlDbType.BigInt, 0, BelleRia.Base.PublicFuction.CNullToInt64(dttable.Rows[a][0]));
                                                        parmList.addParameter("@IsPush", System.Data.SqlDbType.Int, 0, 1);
                                                        System.Data.DataSet DS1 = new System.Data.DataSet();
                                                        BelleRia.DataSource.RunProc(Conn, "Charge_API_PushCollectionBillService", parmList, DS1);
                                                        DBLog.LogDebugTime("推送销售收款单到财务接口成功");
                                                        // One SOAP success is enough for the method to
                                                        // return 1.
                                                        no = 1;
                                                    }
                                                    else
                                                    {
                                                        // The failure write-back mirrors the success one and
                                                        // differs only in IsPush=0.
                                                        parmList = new BelleRia.Base.ParameterList();
                                                        parmList.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, 1);
                                                        parmList.addParameter("@VoucherBatchGuid", System.Data.SqlDbType.VarChar, 50, VoucherBatchGuid);
                                                        parmList.addParameter("@PrecinctID", System.Data.SqlDbType.BigInt, 0, BelleRia.Base.PublicFuction.CNullToInt64(dt.Rows[i][0]));
                                                        parmList.addParameter("@VoucherNo", System.Data.SqlDbType.VarChar, 50, voucherNo);
                                                        parmList.addParameter("@NcBillNo", System.Data.SqlDbType.VarChar, 0, billReturn.message);
                                                        parmList.addParameter("@SquareTypeID", System.Data.SqlDbType.BigInt, 0, BelleRia.Base.PublicFuction.CNullToInt64(dttable.Rows[a][0]));
                                                        parmList.addParameter("@IsPush", System.Data.SqlDbType.Int, 0, 0);
                                                        System.Data.DataSet DS1 = new System.Data.DataSet();
                                                        BelleRia.DataSource.RunProc(Conn, "Charge_API_PushCollectionBillService", parmList, DS1);
                                                        // The first detail row exists here because the body
                                                        // array was built from at least one row.
                                                        DBLog.LogDebugTime("推送销售收款单到财务接口失败[" + BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[0]["HouseName"]) + "]：" + billReturn.message);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // In whole-precinct mode the flow is the same as the split branch,
                                // except that neither the build call nor the write-backs pass
                                // @SquareTypeID.
                                String VoucherBatchGuid = GuidTo16String();
                                BelleRia.Base.ParameterList parmList = new BelleRia.Base.ParameterList();
                                parmList.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, 1);
                                parmList.addParameter("@VoucherBatchGuid", System.Data.SqlDbType.VarChar, 50, VoucherBatchGuid);
                                parmList.addParameter("@PrecinctID", System.Data.SqlDbType.BigInt, 0, BelleRia.Base.PublicFuction.CNullToInt64(dt.Rows[i][0]));
                                parmList.addParameter("@VoucherNo", System.Data.SqlDbType.VarChar, 50, voucherNo);
                                System.Data.DataSet DS = new System.Data.DataSet();
                                BelleRia.DataSource.RunProc(Conn, "Charge_API_PushCollectionBillService", parmList, DS);
                                if (DS.Tables.Count > 1)
                                {
                                    System.Data.DataTable headerTable = DS.Tables[0];
                                    System.Data.DataTable bodyTable = DS.Tables[1];
                                    if (headerTable.Rows.Count > 0)
                                    {
                                        WyglClass.PushCollectionBillService.PushCollectionBillBz pushCollectionBillBz = new WyglClass.PushCollectionBillService.PushCollectionBillBz();
                                        WyglClass.PushCollectionBillService.CollectionBillHeader collectionBillHeader = new WyglClass.PushCollectionBillService.CollectionBillHeader();
                                        collectionBillHeader.corp = BelleRia.Base.PublicFuction.CNullToStr(headerTable.Rows[0]["Dep_Code"]);
                                        collectionBillHeader.filldate = BelleRia.Base.PublicFuction.CNullToDate(headerTable.Rows[0]["VoucherDate"]).ToString("yyyy-MM-dd");
                                        collectionBillHeader.fromsys = "syrovan";
                                        collectionBillHeader.bbje = BelleRia.Base.PublicFuction.CNullToStr(headerTable.Rows[0]["VoucherAmount"]);
                                        collectionBillHeader.ybje = BelleRia.Base.PublicFuction.CNullToStr(headerTable.Rows[0]["VoucherAmount"]);
                                        if (bodyTable.Rows.Count > 0)
                                        {
                                            WyglClass.PushCollectionBillService.CollectionBillBody[] collectionBillBody = new WyglClass.PushCollectionBillService.CollectionBillBody[bodyTable.Rows.Count];
                                            for (int j = 0; j < bodyTable.Rows.Count; j++)
                                            {
                                                collectionBillBody[j] = new WyglClass.PushCollectionBillService.CollectionBillBody();
                                                collectionBillBody[j].sfbz = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["ChargeItemCode"]);
                                                collectionBillBody[j].paytype = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["SquareTypeName"]);
                                                collectionBillBody[j].bankno = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["BankAccount"]);
                                                collectionBillBody[j].dfbbje = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["TotalAmount"]);
                                                collectionBillBody[j].dfybje = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["TotalAmount"]);
                                                collectionBillBody[j].kxlb = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["Remark"]);
                                                collectionBillBody[j].clientname = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["CustomerType"]) == "2" ? BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["CustomerCode"]) : "业主";
                                                collectionBillBody[j].currency = "人民币";
                                                collectionBillBody[j].bbhl = "1.00";
                                                collectionBillBody[j].area = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["DepartmentName"]);
                                                collectionBillBody[j].project = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["HouseName"]);
                                                collectionBillBody[j].zjyw = "";
                                                collectionBillBody[j].dfbbwsje = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["NotTaxAmount"]);
                                                collectionBillBody[j].dfybwsje = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["NotTaxAmount"]);
                                                collectionBillBody[j].taxrate = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["TaxRate"]);
                                                collectionBillBody[j].zdy6 = BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[j]["ChargeItemID"]) == "0" ? "是" : "否";
                                            }
                                            pushCollectionBillBz.CollectionBillBodyBz = collectionBillBody;
                                            pushCollectionBillBz.CollectionBillHeaderBz = collectionBillHeader;
                                            WyglClass.PushCollectionBillService.PushCollectionBillBzServicePortTypeClient ss = new WyglClass.PushCollectionBillService.PushCollectionBillBzServicePortTypeClient();
                                            WyglClass.PushCollectionBillService.PushCollectionBillBzResponse sss = ss.PushCollectionBillBz(pushCollectionBillBz);
                                            WyglClass.PushCollectionBillService.BillReturn billReturn = sss.BillReturnBz;
                                            if (billReturn.success == "1")
                                            {
                                                // This repeats the build call's identifying
                                                // parameters and adds the returned message with
                                                // IsPush=1.
                                                parmList = new BelleRia.Base.ParameterList();
                                                parmList.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, 1);
                                                parmList.addParameter("@VoucherBatchGuid", System.Data.SqlDbType.VarChar, 50, VoucherBatchGuid);
                                                parmList.addParameter("@PrecinctID", System.Data.SqlDbType.BigInt, 0, BelleRia.Base.PublicFuction.CNullToInt64(dt.Rows[i][0]));
                                                parmList.addParameter("@VoucherNo", System.Data.SqlDbType.VarChar, 50, voucherNo);
                                                parmList.addParameter("@NcBillNo", System.Data.SqlDbType.VarChar, 0, billReturn.message);
                                                parmList.addParameter("@IsPush", System.Data.SqlDbType.Int, 0, 1);
                                                System.Data.DataSet DS1 = new System.Data.DataSet();
                                                BelleRia.DataSource.RunProc(Conn, "Charge_API_PushCollectionBillService", parmList, DS1);
                                                DBLog.LogDebugTime("推送销售收款单到财务接口成功");
                                                // As in the other modes, this success alone sets the
                                                // return value to 1.
                                                no = 1;
                                            }
                                            else
                                            {
                                                parmList = new BelleRia.Base.ParameterList();
                                                parmList.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, 1);
                                                parmList.addParameter("@VoucherBatchGuid", System.Data.SqlDbType.VarChar, 50, VoucherBatchGuid);
                                                parmList.addParameter("@PrecinctID", System.Data.SqlDbType.BigInt, 0, BelleRia.Base.PublicFuction.CNullToInt64(dt.Rows[i][0]));
                                                parmList.addParameter("@VoucherNo", System.Data.SqlDbType.VarChar, 50, voucherNo);
                                                parmList.addParameter("@NcBillNo", System.Data.SqlDbType.VarChar, 0, billReturn.message);
                                                parmList.addParameter("@IsPush", System.Data.SqlDbType.Int, 0, 0);
                                                System.Data.DataSet DS1 = new System.Data.DataSet();
                                                BelleRia.DataSource.RunProc(Conn, "Charge_API_PushCollectionBillService", parmList, DS1);
                                                // The failure log names the first detail row's
                                                // HouseName together with the returned message.
                                                DBLog.LogDebugTime("推送销售收款单到财务接口失败[" + BelleRia.Base.PublicFuction.CNullToStr(bodyTable.Rows[0]["HouseName"]) + "]：" + billReturn.message);
                                            }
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
                // Only the exception message is logged. Write-backs already made for earlier
                // precincts are kept, and the method then returns whatever no holds.
                DBLog.LogDebugTime("推送销售收款单到财务接口失败,postUrl:" + err.Message);
            }
            // The return value reflects only the successes reached before any exception.
            return no;
        }

    }
}
