/*
 * Pushes property-charge finance documents for a precinct to a finance system and records the
 * outcome in the database. The PrePayment, PreReceivable and PreDiscount methods each run a
 * generation stored procedure for one precinct and one operation date, and their range overloads
 * repeat that once per calendar day. PushCollection2 takes a comma-separated list of interface
 * bill IDs and marks each one as syncing. It loads each bill's header and detail rows, maps them
 * into a collection-bill object and sends it by SOAP or by a signed JSON HTTP post, depending on a
 * system parameter. The outcome is written back through Charge_API_PushCollectionBillService.
 * Every method returns a string: "1" means at least something succeeded, "0" means nothing was
 * done, and any other value is error text.
 */
using System;
using System.Data;
using System.Linq;
using BelleRia.Base;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Drawing.Imaging;
using Newtonsoft.Json;
using System.Web;
using System.Web.Services.Protocols;

namespace WyglClass.Charge
{
    public partial class PushBill
    {
        #region  推送财务接口
        /// <summary>
        /// Generates payment settlement vouchers for one precinct on one operation date (passed as
        /// text of up to 10 characters). It returns "1" once any procedure call yields a result
        /// table, "0" if the precinct row is absent or no call yields a table, and the error text
        /// on an exception.
        /// </summary>
        public string PrePayment(long PrecinctID, string Opdate)
        {
            string result = "0";
            try
            {
                //生成付款结算单到财务接口
                string VoucherNoNo = DateTime.Now.ToString("yyyyMMddHHmmss");
                // The timestamp voucher number above is computed once per call. Every procedure
                // run made here, in either branch, therefore shares the same @VoucherNo, while
                // each run gets fresh batch GUIDs.
                DataTable dtPrecinct = new DataTable();
                // Only house rows with ResKind=1 and this ID are read. A null IsSquareTypeID
                // becomes 0, which sends the row down the single-call branch.
                string strSql = @"SELECT  ID,isnull(IsSquareTypeID,0) as IsSquareTypeID,IsArea FROM dbo.CRM_HouseInfo WHERE  ResKind=1  and ID=" + PrecinctID;
                BelleRia.DataSource.Query(strSql, null, dtPrecinct);
                if (dtPrecinct.Rows.Count > 0)
                {
                    for (int i = 0; i < dtPrecinct.Rows.Count; i++)
                    {
                        // Column index 1 is IsSquareTypeID from the select list. A value of 1
                        // means one voucher run per configured settlement type. Any other value
                        // means a single run with no @SquareTypeID.
                        if (BelleRia.Base.PublicFuction.CNullToInt64(dtPrecinct.Rows[i][1]) == 1)
                        {
                            //按结算方式生成
                            strSql = @"SELECT ParamValue from System_ParamValue f with(nolock) where f.ParamTypeID = '30350002' order by OrderId  ";
                            // The settlement types come from system parameter type 30350002 in
                            // OrderId order. Each ParamValue is passed as @SquareTypeID. If the
                            // list is empty, no procedure runs and the result stays "0".
                            DataTable dt = new DataTable();
                            BelleRia.DataSource.Query(strSql, null, dt);
                            if (dt.Rows.Count > 0)
                            {
                                for (int j = 0; j < dt.Rows.Count; j++)
                                {
                                    // A new GUID pair is created for each settlement type, so each
                                    // type's vouchers form a separate batch even though they share
                                    // the voucher number.
                                    string VoucherBatchGuid = GuidTo16String();
                                    string VoucherBatchGuid2 = GuidTo16String();
                                    BelleRia.Base.ParameterList pl = new BelleRia.Base.ParameterList();
                                    pl.addParameter("@UserID", SqlDbType.BigInt, 0, 1);
                                    pl.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, VoucherBatchGuid);
                                    pl.addParameter("@VoucherBatchGuid2", SqlDbType.VarChar, 50, VoucherBatchGuid2);
                                    pl.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PrecinctID);
                                    pl.addParameter("@SquareTypeID", SqlDbType.BigInt, 0, BelleRia.Base.PublicFuction.CNullToInt64(dt.Rows[j][0]));
                                    pl.addParameter("@VoucherNo", SqlDbType.VarChar, 50, VoucherNoNo);
                                    pl.addParameter("@Opdate", SqlDbType.VarChar, 10, Opdate);
                                    DataSet ds = new DataSet();
                                    BelleRia.DataSource.RunProc("Charge_API_PushPaymentBillService", pl, ds);
                                    // A returned table marks success. Later runs that return
                                    // nothing do not reset the result to "0".
                                    if (ds.Tables.Count > 0)
                                    {
                                        result = "1";
                                    }
                                }
                            }

                        }
                        else
                        {
                            // Same parameter set as the per-type branch, minus @SquareTypeID, so
                            // the procedure is run once for the whole precinct.
                            string VoucherBatchGuid = GuidTo16String();
                            string VoucherBatchGuid2 = GuidTo16String();
                            BelleRia.Base.ParameterList pl = new BelleRia.Base.ParameterList();
                            pl.addParameter("@UserID", SqlDbType.BigInt, 0, 1);
                            pl.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, VoucherBatchGuid);
                            pl.addParameter("@VoucherBatchGuid2", SqlDbType.VarChar, 50, VoucherBatchGuid2);
                            pl.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PrecinctID);
                            pl.addParameter("@VoucherNo", SqlDbType.VarChar, 50, VoucherNoNo);
                            pl.addParameter("@Opdate", SqlDbType.VarChar, 10, Opdate);
                            DataSet ds = new DataSet();
                            BelleRia.DataSource.RunProc("Charge_API_PushPaymentBillService", pl, ds);
                            if (ds.Tables.Count > 0)
                            {
                                result = "1";
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // The exception text replaces any earlier "1". The caller therefore sees a failure
                // even if some settlement types were pushed before the error.
                DBLog.LogDebugTime("生成付款结算单到财务接口失败,postUrl:" + ex.Message);
                result = "生成付款结算单到财务接口失败,postUrl:" + ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Generates sales receivable vouchers for one precinct and date, with the same return
        /// convention as PrePayment.
        /// </summary>
        public string PreReceivable(long PrecinctID, string Opdate)
        {
            string result = "0";
            try
            {
                //生成销售应收单到财务接口
                string VoucherNoNo = DateTime.Now.ToString("yyyyMMddHHmmss");

                DataTable dtPrecinct = new DataTable();
                string strSql = @"SELECT ID,IsArea,IsPushBill FROM dbo.CRM_HouseInfo with(nolock)  WHERE ResKind=1 and ID=" + PrecinctID;
                BelleRia.DataSource.Query(strSql, null, dtPrecinct);
                if (dtPrecinct.Rows.Count > 0)
                {
                    // Only the first matching row's IsPushBill is read; it chooses between the
                    // plain and the message-queue procedure.
                    int IsPushBill = BelleRia.Base.PublicFuction.CNullToInt(dtPrecinct.Rows[0]["IsPushBill"]);
                    string VoucherBatchGuid = GuidTo16String();
                    string VoucherBatchGuid2 = GuidTo16String();
                    // The shared parameters are built before the branch, so both procedures
                    // receive the same UserID, GUIDs, precinct, voucher number and date.
                    BelleRia.Base.ParameterList pl = new BelleRia.Base.ParameterList();
                    pl.addParameter("@UserID", SqlDbType.BigInt, 0, 1);
                    pl.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, VoucherBatchGuid);
                    pl.addParameter("@VoucherBatchGuid2", SqlDbType.VarChar, 50, VoucherBatchGuid2);
                    pl.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PrecinctID);
                    pl.addParameter("@VoucherNo", SqlDbType.VarChar, 50, VoucherNoNo);
                    pl.addParameter("@Opdate", SqlDbType.VarChar, 10, Opdate);
                    DataSet ds = new DataSet();
                    // With IsPushBill = 2, the _MQ procedure runs with the extra @IsMQ = 1. Any
                    // other value, including a null mapped by CNullToInt, runs the plain
                    // procedure.
                    if (IsPushBill == 2)
                    {
                        pl.addParameter("@IsMQ", SqlDbType.BigInt, 0, 1);
                        BelleRia.DataSource.RunProc("Charge_API_PushReceivableBillService_MQ", pl, ds);
                    }
                    else
                    {
                        BelleRia.DataSource.RunProc("Charge_API_PushReceivableBillService", pl, ds);
                    }
                    // Success is judged only by the procedure returning at least one table, not by
                    // its contents.
                    if (ds.Tables.Count > 0)
                    {
                        result = "1";
                    }
                }
            }
            catch (Exception ex)
            {
                // The log and return text carry the exception message; no database status is
                // written here.
                DBLog.LogDebugTime("生成销售应收单到财务接口失败,postUrl:" + ex.Message);
                result = "生成销售应收单到财务接口失败,postUrl:" + ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Generates sales discount vouchers for one precinct and date, mirroring PreReceivable but
        /// with the discount procedures.
        /// </summary>
        public string PreDiscount(long PrecinctID, string Opdate)
        {
            string result = "0";
            try
            {
                //生成销售折扣单到财务接口
                string VoucherNoNo = DateTime.Now.ToString("yyyyMMddHHmmss");
                DataTable dtPrecinct = new DataTable();
                string strSql = @"SELECT ID,IsArea,IsPushBill FROM dbo.CRM_HouseInfo with(nolock)  WHERE ResKind=1 and ID=" + PrecinctID;
                BelleRia.DataSource.Query(strSql, null, dtPrecinct);
                if (dtPrecinct.Rows.Count > 0)
                {
                    int IsPushBill = BelleRia.Base.PublicFuction.CNullToInt(dtPrecinct.Rows[0]["IsPushBill"]);

                    string VoucherBatchGuid = GuidTo16String();
                    string VoucherBatchGuid2 = GuidTo16String();
                    BelleRia.Base.ParameterList pl = new BelleRia.Base.ParameterList();
                    pl.addParameter("@UserID", SqlDbType.BigInt, 0, 1);
                    pl.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, VoucherBatchGuid);
                    pl.addParameter("@VoucherBatchGuid2", SqlDbType.VarChar, 50, VoucherBatchGuid2);
                    pl.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PrecinctID);
                    pl.addParameter("@VoucherNo", SqlDbType.VarChar, 50, VoucherNoNo);
                    pl.addParameter("@Opdate", SqlDbType.VarChar, 10, Opdate);
                    DataSet ds = new DataSet();
                    // As in PreReceivable, IsPushBill = 2 adds @IsMQ = 1 and switches to the _MQ
                    // variant of the discount procedure.
                    if (IsPushBill == 2)
                    {
                        pl.addParameter("@IsMQ", SqlDbType.BigInt, 0, 1);
                        BelleRia.DataSource.RunProc("Charge_API_PushDisCountBillService_MQ", pl, ds);
                    }
                    else
                    {
                        BelleRia.DataSource.RunProc("Charge_API_PushDisCountBillService", pl, ds);
                    }
                    if (ds.Tables.Count > 0)
                    {
                        result = "1";
                    }
                }
            }
            catch (Exception ex)
            {
                // This failure text speaks of a negative receivable voucher, which is how the
                // discount run is reported to callers and in the log.
                DBLog.LogDebugTime("生成负数应收单到财务接口失败,postUrl:" + ex.Message);
                result = "生成负数应收单到财务接口失败,postUrl:" + ex.Message;
            }
            return result;
        }


        /// <summary>
        /// 销售收款单
        /// </summary>
        /// <param name="PrecinctID"></param>
        /// <param name="BeginDate"></param>
        /// <param name="EndDate"></param>
        /// <returns></returns>
        public string PreCollection(long PrecinctID, string BeginDate, string EndDate)
        {
            // Calls the single-date PreCollection once per day of the range, with "0" as the value
            // when no day is processed.
            string result = "0";

            // Both bounds are inclusive: a three-day range gives three calls, and a single day
            // gives one. If BeginDate is after EndDate, the loop never runs and "0" is returned.
            for (DateTime cDT = PublicFuction.CNullToDate(BeginDate); cDT <= PublicFuction.CNullToDate(EndDate); cDT = cDT.AddDays(1))
            {
                // Each day overwrites the result, so only the last day's outcome reaches the
                // caller; an earlier day's error text is lost.
                result = PreCollection(PrecinctID, cDT.ToString("yyyy-MM-dd"));
            }
            return result;
        }

        /// <summary>
        /// 推送配置计费项的付款单
        /// </summary>
        /// <param name="PrecinctID"></param>
        /// <param name="BeginDate"></param>
        /// <param name="EndDate"></param>
        /// <returns></returns>
        public string PrePayment(long PrecinctID, string BeginDate, string EndDate)
        {
            // Range form of PrePayment: one single-date call per day, with dates formatted
            // yyyy-MM-dd.
            string result = "0";

            for (DateTime cDT = PublicFuction.CNullToDate(BeginDate); cDT <= PublicFuction.CNullToDate(EndDate); cDT = cDT.AddDays(1))
            {
                // Only the last day's return value survives, as in the other range overloads.
                result = PrePayment(PrecinctID, cDT.ToString("yyyy-MM-dd"));
            }
            return result;
        }

        public string PreReceivable(long PrecinctID, string BeginDate, string EndDate)
        {
            // Range form of PreReceivable, with the same inclusive day loop and last-result-wins
            // return.
            string result = "0";

            for (DateTime cDT = PublicFuction.CNullToDate(BeginDate); cDT <= PublicFuction.CNullToDate(EndDate); cDT = cDT.AddDays(1))
            {
                // Each day's run draws its own voucher number from the clock, so different days
                // may share one only if they fall in the same second.
                result = PreReceivable(PrecinctID, cDT.ToString("yyyy-MM-dd"));
            }

            return result;
        }

        public string PreDiscount(long PrecinctID, string BeginDate, string EndDate)
        {
            // Range form of PreDiscount, with the same inclusive day loop and last-result-wins
            // return.
            string result = "0";

            for (DateTime cDT = PublicFuction.CNullToDate(BeginDate); cDT <= PublicFuction.CNullToDate(EndDate); cDT = cDT.AddDays(1))
            {
                // An empty or reversed range returns "0" without touching the database.
                result = PreDiscount(PrecinctID, cDT.ToString("yyyy-MM-dd"));
            }
            return result;
        }

        /// <summary>
        /// Sets the interface main row's ReceiveID to the syncing status text. PushCollection2
        /// calls it before fetching each bill, so the row shows as in progress while the push runs.
        /// </summary>
        public void UpdateReceiveID(string ID)
        {
            string strSql = "update  Wygl_Charge_CW_Interface_Main set ReceiveID='同步中' where ID = @ID";
            BelleRia.Base.ParameterList pl = new BelleRia.Base.ParameterList();
            // The string ID is bound as a BigInt parameter, so it must be numeric text.
            pl.addParameter("@ID", SqlDbType.BigInt, 0, ID);
            DataTable dt = new DataTable();
            BelleRia.DataSource.Query(strSql, pl, dt);
        }
        /// <summary>
        /// 推送销售收款单
        /// </summary>
        /// <param name="paramString"></param>
        /// <returns></returns>
        public string PushCollection2(string paramString)
        {
            // System parameter 303534100 item 4 chooses the target. An empty value means the SOAP
            // finance service; any other value means the third-party HTTP endpoint, and that value
            // is also sent as the source-system argument.
            string fromsys = BelleRia.Base.PublicFuction.CNullToStr(new BelleRia.Ado.SystemParamValue().getParamValue("303534100", "4"));
            // Item 5 is the HTTP endpoint URL. It also forms the start of the signing token, so it
            // matters even though the SOAP path never posts to it.
            string postUrl = new BelleRia.Ado.SystemParamValue().getParamValue("303534100", "5");
            string result = "0";
            // paramString must not be null. For any other string, Split returns at least one
            // element, so this check always passes.
            string[] query = paramString.Split(',');
            if (query.Length > 0)
            {
                // Each ID is pushed in its own try block, so one failing bill does not stop the
                // rest.
                foreach (string ID in query)
                {
                    try
                    {
                        // The bill is marked as syncing before anything else. If its data turns
                        // out empty, no later status is written and the mark stays.
                        UpdateReceiveID(ID);
                        //推送并更新数据
                        string cDocumentCode = GuidTo16String();

                        // VoucherType 2 asks Charge_API_GetBillService for collection-bill data.
                        BelleRia.Base.ParameterList pl = new BelleRia.Base.ParameterList();
                        pl.addParameter("@ID", SqlDbType.BigInt, 0, ID);
                        pl.addParameter("@VoucherType", SqlDbType.Int, 0, 2);
                        DataSet ds = new DataSet();
                        BelleRia.DataSource.RunProc("Charge_API_GetBillService", pl, ds);
                        // At least two tables are needed: table 0 is the header, read from its
                        // first row, and table 1 holds the detail lines.
                        if (ds.Tables.Count > 1)
                        {
                            DataTable dtMain = ds.Tables[0];
                            DataTable dtDatalist = ds.Tables[1];
                            if (dtMain.Rows.Count > 0)
                            {
                                if (dtMain.Rows.Count > 0)
                                {
                                    //推送对账数据
                                    PushCollectionBillService.PushCollectionBillBz PushCollectionBillBz = new PushCollectionBillService.PushCollectionBillBz();
                                    //添加头部数据
                                    PushCollectionBillService.CollectionBillHeader CollectionBillHeader = new PushCollectionBillService.CollectionBillHeader();
                                    // Dep_Code supplies the owning organisation, and VoucherDate
                                    // is reformatted to yyyy-MM-dd as the bill date.
                                    CollectionBillHeader.corp = BelleRia.Base.PublicFuction.CNullToStr(dtMain.Rows[0]["Dep_Code"]);//	所属组织	公司+地产片区+地产项目
                                    CollectionBillHeader.filldate = BelleRia.Base.PublicFuction.CNullToDate(dtMain.Rows[0]["VoucherDate"]).ToString("yyyy-MM-dd");//	单据日期	收款日期
                                    // The source-system tag is "jzwy" for the SOAP target and
                                    // "lswy" whenever the third-party parameter is set.
                                    CollectionBillHeader.fromsys = "jzwy";//来源系统
                                    if (fromsys != "")
                                    {
                                        CollectionBillHeader.fromsys = "lswy";
                                    }
                                    // Local-currency and original-currency amounts are both the
                                    // voucher amount, consistent with the fixed 1.00 exchange rate
                                    // on each line.
                                    CollectionBillHeader.bbje = BelleRia.Base.PublicFuction.CNullToStr(dtMain.Rows[0]["VoucherAmount"]);//原币金额 本币金额 同行数据
                                    CollectionBillHeader.ybje = BelleRia.Base.PublicFuction.CNullToStr(dtMain.Rows[0]["VoucherAmount"]);//原币金额  本币金额 同行数据
                                    // zdy1 is built only when Org_Code is non-empty:
                                    // SquareTypeName, then "总公司", then the voucher date as
                                    // yyyyMMdd. Otherwise it is empty.
                                    CollectionBillHeader.zdy1 = BelleRia.Base.PublicFuction.CNullToStr(dtMain.Rows[0]["Org_Code"]) != "" ? BelleRia.Base.PublicFuction.CNullToStr(dtMain.Rows[0]["SquareTypeName"]) + "总公司" + BelleRia.Base.PublicFuction.CNullToDate(dtMain.Rows[0]["VoucherDate"]).ToString("yyyyMMdd") : "";//自定义项1
                                    CollectionBillHeader.zdy2 = BelleRia.Base.PublicFuction.CNullToStr(dtMain.Rows[0]["Org_Code"]);//自定义项2
                                    // The placeholder code is replaced by the header's
                                    // VoucherBatchGuid, which becomes the bill code and the key in
                                    // every log line below.
                                    cDocumentCode = BelleRia.Base.PublicFuction.CNullToStr(dtMain.Rows[0]["VoucherBatchGuid"]);//单据编号
                                    CollectionBillHeader.billcode = cDocumentCode;
                                    // Without detail rows, nothing is sent and no push status is
                                    // recorded for this ID.
                                    if (dtDatalist.Rows.Count > 0)
                                    {
                                        //添加表体数据
                                        PushCollectionBillService.CollectionBillBody[] CollectionBillBody = new PushCollectionBillService.CollectionBillBody[dtDatalist.Rows.Count];
                                        // One body entry is built per detail row, in table order.
                                        // Amount fields are passed as text exactly as CNullToStr
                                        // renders them.
                                        for (int i = 0; i < dtDatalist.Rows.Count; i++)
                                        {
                                            CollectionBillBody[i] = new PushCollectionBillService.CollectionBillBody();
                                            CollectionBillBody[i].sfbz = BelleRia.Base.PublicFuction.CNullToStr(dtDatalist.Rows[i]["ChargeItemCode"]);//收费标准
                                            CollectionBillBody[i].paytype = BelleRia.Base.PublicFuction.CNullToStr(dtDatalist.Rows[i]["SquareTypeName"]);//付款方式
                                            CollectionBillBody[i].bankno = BelleRia.Base.PublicFuction.CNullToStr(dtDatalist.Rows[i]["BankAccount"]);//银行账户 账户号
                                            CollectionBillBody[i].dfbbje = BelleRia.Base.PublicFuction.CNullToStr(dtDatalist.Rows[i]["TotalAmount"]);//贷方原币金额 贷方单据金额
                                            CollectionBillBody[i].dfybje = BelleRia.Base.PublicFuction.CNullToStr(dtDatalist.Rows[i]["TotalAmount"]);//贷方原币金额 贷方单据金额
                                            CollectionBillBody[i].kxlb = BelleRia.Base.PublicFuction.CNullToStr(dtDatalist.Rows[i]["Remark"]);//款项类别
                                            // The counterparty is CustomerCode when CustomerType
                                            // is "2"; for every other type it is the fixed owner
                                            // label "业主".
                                            CollectionBillBody[i].clientname = BelleRia.Base.PublicFuction.CNullToStr(dtDatalist.Rows[i]["CustomerType"]) == "2" ? BelleRia.Base.PublicFuction.CNullToStr(dtDatalist.Rows[i]["CustomerCode"]) : "业主";//往来单位
                                            // Currency and exchange rate are fixed for every line.
                                            CollectionBillBody[i].currency = "人民币";//币种
                                            CollectionBillBody[i].bbhl = "1.00";//本币汇率 1
                                            CollectionBillBody[i].area = BelleRia.Base.PublicFuction.CNullToStr(dtDatalist.Rows[i]["DepartmentName"]);//	地区	地产片区
                                            CollectionBillBody[i].project = BelleRia.Base.PublicFuction.CNullToStr(dtDatalist.Rows[i]["HouseName"]);//地产项目	地产项目
                                            CollectionBillBody[i].zjyw = "";//资金业务
                                            CollectionBillBody[i].dfbbwsje = BelleRia.Base.PublicFuction.CNullToStr(dtDatalist.Rows[i]["NotTaxAmount"]);//收款不含税费额	同收费标准数据
                                            CollectionBillBody[i].dfybwsje = BelleRia.Base.PublicFuction.CNullToStr(dtDatalist.Rows[i]["NotTaxAmount"]);//收款不含税费额	同收费标准数据
                                            CollectionBillBody[i].taxrate = BelleRia.Base.PublicFuction.CNullToStr(dtDatalist.Rows[i]["TaxRate"]);//税率	收费标准里面的税率
                                            CollectionBillBody[i].zy = BelleRia.Base.PublicFuction.CNullToStr(dtDatalist.Rows[i]["PayBillNo"]);//提交NC系统返回的结算单号
                                            CollectionBillBody[i].zdy1 = BelleRia.Base.PublicFuction.CNullToStr(dtDatalist.Rows[i]["BankAccount"]);//自定义项1
                                            // zdy6 is "是" only when ChargeItemID is "0"; every
                                            // other value, including an empty one, gives "否".
                                            CollectionBillBody[i].zdy6 = BelleRia.Base.PublicFuction.CNullToStr(dtDatalist.Rows[i]["ChargeItemID"]) == "0" ? "是" : "否";//是否代扣
                                        }
                                        PushCollectionBillBz.CollectionBillBodyBz = CollectionBillBody;
                                        PushCollectionBillBz.CollectionBillHeaderBz = CollectionBillHeader;
                                        // The JSON form is logged on both paths, but only the HTTP
                                        // path sends it; the SOAP client receives the object
                                        // itself.
                                        string Params = JsonConvert.SerializeObject(PushCollectionBillBz);
                                        if (fromsys == "")
                                        {
                                            InsertSystemLog("推送销售收款单到财务接口[" + cDocumentCode + "]:" + Params);
                                            PushCollectionBillService.PushCollectionBillBzServicePortTypeClient Client = new PushCollectionBillService.PushCollectionBillBzServicePortTypeClient();
                                            // A synchronous SOAP call. Exceptions from the client,
                                            // such as timeouts, fall to the catch below and are
                                            // recorded as a sync timeout.
                                            PushCollectionBillService.PushCollectionBillBzResponse list = Client.PushCollectionBillBz(PushCollectionBillBz);
                                            PushCollectionBillService.BillReturn BillReturn = list.BillReturnBz;
                                            // Only success = "1" counts. On success, message holds
                                            // the finance system's bill number, which is stored as
                                            // NcBillNo with IsPush = 1.
                                            if (BillReturn.success == "1")
                                            {

                                                //记录日志
                                                pl = new BelleRia.Base.ParameterList();
                                                pl.addParameter("@ID", SqlDbType.BigInt, 0, ID);
                                                pl.addParameter("@NcBillNo", SqlDbType.VarChar, 0, BillReturn.message);
                                                pl.addParameter("@IsPush", SqlDbType.Int, 0, 1);
                                                ds = new DataSet();
                                                BelleRia.DataSource.RunProc("Charge_API_PushCollectionBillService", pl, ds);

                                                InsertSystemLog("推送销售收款单到财务接口成功[" + cDocumentCode + "]:" + JsonConvert.SerializeObject(BillReturn));
                                                DBLog.LogDebugTime("推送销售收款单到财务接口成功[" + cDocumentCode + "]:" + JsonConvert.SerializeObject(BillReturn));
                                                // The result becomes "1" only if no earlier ID has
                                                // set error text, so one failure in a batch stays
                                                // visible after later successes.
                                                if (result == "0") result = "1";
                                                //生成导出记录
                                                if (NeedCreateFile(ID))
                                                    if (IsPushExcel(ID))
                                                        ToExcelCollection(ID);
                                                // The Excel export above needs both NeedCreateFile
                                                // and IsPushExcel. SubmitReturnToNCCW with status
                                                // "1" needs only NeedCreateFile.
                                                if (NeedCreateFile(ID))
                                                    SubmitReturnToNCCW(cDocumentCode, "1");
                                            }
                                            else
                                            {
                                                // The raw message is logged before it is rewritten
                                                // for storage and display.
                                                InsertSystemLog("推送销售收款单到财务接口失败[" + cDocumentCode + "]：" + BillReturn.message);
                                                DBLog.LogDebugTime("推送销售收款单到财务接口失败[" + cDocumentCode + "]：" + BillReturn.message);
                                                // Messages mentioning java are replaced with a
                                                // generic message asking the user to contact the NC
                                                // administrator.
                                                if(BillReturn.message.Contains("java")){
                                                     BillReturn.message="NC接口异常,请联系NC管理员确认";   
                                                }
                                                // Error code 1005 is checked after the java rewrite,
                                                // so a timeout is stored as "同步超时" even when the
                                                // message also mentioned java.
                                                if (BillReturn.errcode == "1005")
                                                {
                                                    BillReturn.message = "同步超时";
                                                }
                                                pl = new BelleRia.Base.ParameterList();
                                                pl.addParameter("@ID", SqlDbType.BigInt, 0, ID);
                                                // The stored message is cut to the first 3000
                                                // characters; for example, a 3500-character error
                                                // keeps 3000.
                                                pl.addParameter("@NcBillNo", SqlDbType.VarChar, 0, (BillReturn.message.Length > 3000 ? BillReturn.message.Substring(0, 3000) : BillReturn.message));
                                                pl.addParameter("@IsPush", SqlDbType.Int, 0, 0);
                                                ds = new DataSet();
                                                BelleRia.DataSource.RunProc("Charge_API_PushCollectionBillService", pl, ds);
                                                // Each failure overwrites the result, so the last
                                                // failing ID's text is what the caller receives.
                                                result = "推送销售收款单到财务接口失败[" + cDocumentCode + "]：" + BillReturn.message;
                                            }
                                        }
                                        else
                                        {
                                            //推送第三方财务系统
                                            string token = postUrl + new BelleRia.Ado.SystemParamValue().getParamValue("303534100", "6") + System.DateTime.Now.ToString("yyyyMMddHHmm");
                                            // The signature is computed from the endpoint URL,
                                            // parameter item 6 and the current time to the minute,
                                            // so a token built in one minute differs from one
                                            // built in the next.
                                            string sign = GetMd5Hash32(token);
                                            InsertSystemLog("推送远航销售收款单到财务接口[" + cDocumentCode + "]:" + Params);
                                            // The JSON bill is posted with the source-system
                                            // value, the endpoint, the method name pushGatherBill
                                            // and the signature.
                                            string vResult = BelleRia.Base.DoHttpPost.DoPostJsonForYJLLS(Params, fromsys, postUrl, "pushGatherBill", sign);
                                            InsertSystemLog("推送远航销售收款单到财务接口[" + cDocumentCode + "]返回:" + vResult);
                                            // A response that cannot be parsed, or that parses to
                                            // null, throws on the following checks and is recorded
                                            // by the catch as a sync timeout.
                                            PushNCLSReturn resultMessage = JsonConvert.DeserializeObject<PushNCLSReturn>(vResult);
                                            // The third-party reply is handled exactly like the
                                            // SOAP reply: success "1" stores the returned bill
                                            // number with IsPush = 1.
                                            if (resultMessage.success == "1")
                                            {
                                                //记录日志
                                                pl = new BelleRia.Base.ParameterList();
                                                pl.addParameter("@ID", SqlDbType.BigInt, 0, ID);
                                                pl.addParameter("@NcBillNo", SqlDbType.VarChar, 0, resultMessage.message);
                                                pl.addParameter("@IsPush", SqlDbType.Int, 0, 1);
                                                ds = new DataSet();
                                                BelleRia.DataSource.RunProc("Charge_API_PushCollectionBillService", pl, ds);

                                                InsertSystemLog("推送远航销售收款单到财务接口成功[" + cDocumentCode + "]:" + JsonConvert.SerializeObject(resultMessage));
                                                DBLog.LogDebugTime("推送远航销售收款单到财务接口成功[" + cDocumentCode + "]:" + JsonConvert.SerializeObject(resultMessage));
                                                // As on the SOAP path, an earlier failure text is
                                                // kept rather than replaced by "1".
                                                if (result == "0") result = "1";
                                                //生成导出记录
                                                if (NeedCreateFile(ID))
                                                    if (IsPushExcel(ID))
                                                        ToExcelCollection(ID);
                                                // File export and return submission follow the same
                                                // NeedCreateFile and IsPushExcel conditions as on
                                                // the SOAP path.
                                                if (NeedCreateFile(ID))
                                                    SubmitReturnToNCCW(cDocumentCode, "1");
                                            }
                                            else
                                            {
                                                InsertSystemLog("推送远航销售收款单到财务接口失败[" + cDocumentCode + "]：" + resultMessage.message);
                                                DBLog.LogDebugTime("推送远航销售收款单到财务接口失败[" + cDocumentCode + "]：" + resultMessage.message);
                                                // Same rewriting as the SOAP path: java errors get
                                                // the generic message, and code 1005 then overrides
                                                // it with the timeout text.
                                                if(resultMessage.message.Contains("java")){
                                                    resultMessage.message = "NC接口异常,请联系NC管理员确认";
                                                }
                                                if (resultMessage.errcode == "1005")
                                                {
                                                    resultMessage.message = "同步超时";
                                                }
                                                pl = new BelleRia.Base.ParameterList();
                                                pl.addParameter("@ID", SqlDbType.BigInt, 0, ID);
                                                // Truncated to 3000 characters before being stored
                                                // with IsPush = 0.
                                                pl.addParameter("@NcBillNo", SqlDbType.VarChar, 0, (resultMessage.message.Length > 3000 ? resultMessage.message.Substring(0, 3000) : resultMessage.message));
                                                pl.addParameter("@IsPush", SqlDbType.Int, 0, 0);
                                                ds = new DataSet();
                                                BelleRia.DataSource.RunProc("Charge_API_PushCollectionBillService", pl, ds);
                                                // The last failure's text becomes the method result.
                                                result = "推送远航销售收款单到财务接口失败[" + cDocumentCode + "]：" + resultMessage.message;
                                            }                                  
                                        }
                                    }

                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception for this ID, from fetching, mapping, sending or parsing,
                        // is stored as a sync timeout with IsPush = 0, and the loop moves on to
                        // the next ID.
                        BelleRia.Base.ParameterList pl = new BelleRia.Base.ParameterList();
                        pl.addParameter("@ID", SqlDbType.BigInt, 0, ID);
                        pl.addParameter("@NcBillNo", SqlDbType.VarChar, 0, "同步超时");
                        pl.addParameter("@IsPush", SqlDbType.Int, 0, 0);
                        DataSet ds = new DataSet();
                        BelleRia.DataSource.RunProc("Charge_API_PushCollectionBillService", pl, ds);
                        // The exception text becomes the result and is not protected from later
                        // overwrites.
                        result = ex.Message;
                    }
                }
                // If no ID changed the result, for example because every bill lacked header or
                // detail data, the call still reports "1".
                if (result == "0") result = "1";

            }
            // The return value is "1", or the text of the last failure or exception.
            return result;

        }
        #endregion
    }
}
