/*
 * Runs the charge handling for houses, customers and precincts: receivable queries, payments,
 * deposits, temporary receivables, payment orders, cancellations and electronic invoicing, mostly
 * through stored procedures fed by a ParameterList. With the partition flag off, a procedure runs
 * on DataSource's default connection. With it on, most methods first swap main-database customer,
 * house and precinct IDs for partition IDs, then choose a connection by DBID, MainDataCode, order
 * number or precinct short name. Connection strings stay encrypted until a SqlConnection is built.
 * Payment methods may create an order, expand temporary receivables, run the single or batch
 * procedure, then alert, invoice or push results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BelleRia;
using System.Data.SqlClient;
using System.Data;
using System.Web;
using System.Configuration;
using BelleRia.Base;
using BelleRia.Log;

namespace WyglClass.Charge
{
    /// <summary>
    /// 收费接口数据访问类
    /// </summary>
    public class ChargeDao
    {
        /// <summary>
        /// Each read calls GetCompanyId again, so every access costs one query against
        /// System_Company; the value is not kept in the instance between reads.
        /// </summary>
        public long CompanyID { get { return GetCompanyId(); } }

        /// <summary>
        /// Takes CompanyID from the first row of System_Company on the default connection and
        /// returns 0 when the query gives no rows. The query has no ORDER BY, so with several
        /// company rows the SQL does not fix which one is read.
        /// </summary>
        private long GetCompanyId()
        {
            long companyId = 0;
            // NOLOCK lets the read go ahead without waiting on locks held by other sessions, so it
            // can also see rows that are not yet committed.
            string sql = "SELECT CompanyID FROM dbo.System_Company with(nolock)";
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                companyId = PublicFuction.CNullToInt64(dt.Rows[0]["CompanyID"]);
            }
            return companyId;
        }
        #region 基础信息接口


        /// <summary>
        /// 查询应收款明细接口
        /// </summary>
        /// <param name="PrecinctId">小区ID</param>
        /// <returns></returns>
        public DataTable QueryCharge(long PrecinctId, long CustomerID, string CustomerName, string IDNumber, string HouseID,
            string HouseName, string HouseShortName, string PrecinctShortName, string StartDate, string EndDate, string BeginChargeDate,
            string EndChargeDate, string ChargeItemTypeID, string CollectType, int UsingDBAccess, string DBID, int IsAll, int IsTemp, int IsNew, string ChargeItemID, string MainDataCode,string ChargeBundleID, out int Code)
        {
            // Parameters go into one list that is bound to a connection only at the end, so the ID
            // mapping below can still change the values before they are added.
            ParameterList pl = new ParameterList();
            string sql = "";
            // IsNew 1 selects Charge_API_BindChargeDetailList and adds the bundle, item type and
            // temp parameters. Those three are sent only on this branch. Any other IsNew value
            // uses the calculation procedure, which receives none of them.
            if (IsNew == 1)
            {
                // ChargeBundleID arrives as text and goes through the integer conversion before
                // binding, so the procedure gets a number rather than the caller's string.
                pl.addParameter("@ChargeBundleID", SqlDbType.BigInt, 8, BelleRia.Base.PublicFuction.CNullToInt(ChargeBundleID));
                pl.addParameter("@ChargeItemTypeID", SqlDbType.VarChar, 100, BelleRia.Base.PublicFuction.CNullToStr(ChargeItemTypeID));
                pl.addParameter("@IsTemp", SqlDbType.Int, 8, IsTemp);
                sql = "Charge_API_BindChargeDetailList";
            }
            else
            {
                // The legacy path always forces CollectType to 5, whatever the caller passed.
                CollectType = "5";
                sql = "Charge_Calc_BindChargeDetailList";
            }
            // dt3, dt and dt5 hold the mapping rows for the customer, the house and the precinct.
            // They are assigned only inside the routing block below.
            DataTable dt3, dt, dt5;
            // The main-database customer, house and precinct IDs are swapped for their partition
            // IDs only when routing is on and the caller gave no DBID. The house lookup runs last,
            // so its DBID wins over the customer's.
            if (UsingDBAccess > 0 && BelleRia.Base.PublicFuction.CNullToInt(DBID) == 0)
            {
                // A customer ID of 0 or less skips this mapping. So does a customer with no row in
                // Wygl_Tenement_CustomerInfo, because GetSubCustomerID returns an empty table
                // instead of throwing.
                if (CustomerID > 0)
                {
                    dt3 = GetSubCustomerID(CustomerID);
                    if (dt3.Rows.Count > 0)
                    {
                        CustomerID = BelleRia.Base.PublicFuction.CNullToInt64(dt3.Rows[0]["SubCustomerInfoID"]);
                        DBID = BelleRia.Base.PublicFuction.CNullToInt(dt3.Rows[0]["DBID"]).ToString();
                    }
                }

                // HouseID may hold a comma-separated list, since GetSubHouseID splits it. The
                // first returned row supplies both the partition house ID and the DBID, so after
                // mapping the procedure receives a single ID.
                if (BelleRia.Base.PublicFuction.CNullToStr(HouseID).Length > 0)
                {
                    dt = GetSubHouseID(HouseID);
                    if (dt.Rows.Count > 0)
                    {
                        HouseID = BelleRia.Base.PublicFuction.CNullToInt64(dt.Rows[0]["SubHouseID"]).ToString();
                        DBID = BelleRia.Base.PublicFuction.CNullToInt(dt.Rows[0]["DBID"]).ToString();
                    }
                }

                if (PrecinctId > 0)
                {
                    // PrecinctId is looked up in CRM_Houseinfo like a house ID, because precincts
                    // are rows of that table. GetSubHouseID throws when no live row matches.
                    dt5 = GetSubHouseID(BelleRia.Base.PublicFuction.CNullToStr(PrecinctId));
                    if (dt5.Rows.Count > 0)
                    {
                        // Only the ID is swapped here and the precinct row's DBID is ignored. The
                        // partition therefore still comes from the customer or house mapping, or
                        // later from MainDataCode.
                        PrecinctId = BelleRia.Base.PublicFuction.CNullToInt64(dt5.Rows[0]["SubHouseID"]);
                    }
                }
            }
            pl.addParameter("@PrecinctId", System.Data.SqlDbType.BigInt, 8, PrecinctId);
            pl.addParameter("@CustomerID", System.Data.SqlDbType.BigInt, 8, CustomerID);
            // The house ID, possibly a comma-separated list in text form, is bound under the name
            // @HouseArray.
            pl.addParameter("@HouseArray", System.Data.SqlDbType.VarChar, 0, BelleRia.Base.PublicFuction.CNullToStr(HouseID));
            pl.addParameter("@CustomerName", System.Data.SqlDbType.VarChar, 200, CustomerName);
            pl.addParameter("@ChargeItemID", System.Data.SqlDbType.VarChar, 20, BelleRia.Base.PublicFuction.CNullToStr(ChargeItemID));
            pl.addParameter("@IDNumber", System.Data.SqlDbType.VarChar, 50, IDNumber);
            // @LastTable is fixed at "1" for every call of this method, as it is in
            // QueryUnPaidChargeByCustomer.
            pl.addParameter("@LastTable", System.Data.SqlDbType.VarChar, 20, "1");
            pl.addParameter("@CollectType", System.Data.SqlDbType.VarChar, 20, BelleRia.Base.PublicFuction.CNullToInt(CollectType).ToString());

            pl.addParameter("@HouseName", System.Data.SqlDbType.VarChar, 2000, HouseName);
            pl.addParameter("@HouseShortName", System.Data.SqlDbType.VarChar, 2000, HouseShortName);
            // The short name is bound before routing. If routing later derives another name from
            // the house names, the procedure still receives the caller's original value.
            pl.addParameter("@PrecinctShortName", System.Data.SqlDbType.VarChar, 200, PrecinctShortName);

            // Dates are bound as text of at most ten characters, the length of a yyyy-MM-dd value.
            // The strings are not parsed or checked here.
            pl.addParameter("@StartDate", System.Data.SqlDbType.VarChar, 10, BelleRia.Base.PublicFuction.CNullToStr(StartDate));
            pl.addParameter("@EndDate", System.Data.SqlDbType.VarChar, 10, BelleRia.Base.PublicFuction.CNullToStr(EndDate));

            pl.addParameter("@BeginChargeDate", System.Data.SqlDbType.VarChar, 10, BelleRia.Base.PublicFuction.CNullToStr(BeginChargeDate));
            pl.addParameter("@EndChargeDate", System.Data.SqlDbType.VarChar, 10, BelleRia.Base.PublicFuction.CNullToStr(EndChargeDate));
            pl.addParameter("@IsAll", System.Data.SqlDbType.Int, 8, IsAll);
            // Anonymous calls, where the user ID is 0, run as user 1.
            pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, BelleRia.Base.PublicFuction.CNullToInt64(BelleRia.Ado.SystemUsers.UserID) == 0 ? 1 : BelleRia.Base.PublicFuction.CNullToInt64(BelleRia.Ado.SystemUsers.UserID));
            // dt1 receives whatever result set the chosen procedure returns. It is returned to the
            // caller even when the return code is negative.
            DataTable dt1 = new DataTable();
            ReturnCode rc = new ReturnCode();
            // With the flag at 0, none of the routing below runs and the procedure uses
            // DataSource's default connection, with the IDs as given.
            if (UsingDBAccess == 0)
            {
                rc = DataSource.RunProc(sql, pl, dt1);
            }
            else
            {
                // MainDataCode is searched across the configured databases. A match above 1
                // replaces the DBID from the ID mapping or from the caller, because this lookup
                // comes last.
                long tempDBID = SubDBIDRouteByMainDataCode(MainDataCode);
                if (tempDBID > 1)
                {
                    DBID = tempDBID.ToString();
                }
                string dbConnStr = string.Empty;
                // A positive DBID goes straight to Wygl_System_SubConnConfig. A number with no row
                // there throws rather than falling back to the main database.
                if (BelleRia.Base.PublicFuction.CNullToInt(DBID) > 0)
                {
                    dbConnStr = SubConnStringRouteByDBID(DBID);
                    if (dbConnStr == "") throw new Exception("参数[分区数据库编号]未找到对应的分区数据库链接");
                }
                else
                {
                    // Routing order when no DBID is known: the short name (from the web cache, or
                    // else the config tables), then the first segment of HouseName or
                    // HouseShortName. A name such as "A->B,C" gives "A".
                    if (!string.IsNullOrEmpty(PrecinctShortName))
                    {
                        // This class only reads HttpRuntime.Cache. A miss falls through to
                        // SubConnStringRoute, and that result is not written back, so the next
                        // call with the same name queries the config tables again.
                        if (HttpRuntime.Cache[PrecinctShortName] == null)
                        {
                            dbConnStr = SubConnStringRoute(PrecinctShortName);
                        }
                        else
                        {
                            dbConnStr = HttpRuntime.Cache[PrecinctShortName].ToString();
                        }

                        // An empty result means the given short name has no mapping. The name is
                        // then rebuilt from the house names and tried once more.
                        if (dbConnStr == "")
                        {
                            if (!string.IsNullOrEmpty(HouseName))
                            {
                                // Takes the part before the first comma, turns "->" into a comma,
                                // and takes the first part again. For "Park->Bldg1,Park->Bldg2"
                                // this gives "Park".
                                PrecinctShortName = HouseName.Split(',')[0].Replace("->", ",").Split(',')[0];
                            }
                            else if (!string.IsNullOrEmpty(HouseShortName))
                            {
                                PrecinctShortName = HouseShortName.Split(',')[0].Replace("->", ",").Split(',')[0];
                            }

                            // If neither house name was supplied, PrecinctShortName still holds
                            // the name that already failed. This second lookup then fails as well
                            // and ends in the exception below.
                            if (HttpRuntime.Cache[PrecinctShortName] == null)
                            {
                                dbConnStr = SubConnStringRoute(PrecinctShortName);
                            }
                            else
                            {
                                dbConnStr = HttpRuntime.Cache[PrecinctShortName].ToString();
                            }

                            if (dbConnStr == "")
                            {
                                // The message names the last short name tried. That is the one
                                // derived from the house names whenever either of them was
                                // present.
                                throw new Exception("项目简称:[" + PrecinctShortName + "]未找到对应的分区数据库链接");
                            }
                        }
                    }
                    else
                    {
                        // Without a short name, the estate part of HouseName takes priority over
                        // HouseShortName. If both are empty, PrecinctShortName keeps the value it
                        // came in with.
                        if (!string.IsNullOrEmpty(HouseName))
                        {
                            PrecinctShortName = HouseName.Split(',')[0].Replace("->", ",").Split(',')[0];
                        }
                        else if (!string.IsNullOrEmpty(HouseShortName))
                        {
                            PrecinctShortName = HouseShortName.Split(',')[0].Replace("->", ",").Split(',')[0];
                        }
                        // When no estate name can be found at all, the query falls back to the
                        // main database instead of failing.
                        if (string.IsNullOrEmpty(PrecinctShortName))
                        {
                            rc = DataSource.RunProc(sql, pl, dt1);
                            // Code is an out parameter, so it must be assigned before this early
                            // return, just as at the normal exit.
                            Code = rc.Code;
                            return dt1;
                        }
                        else
                        {
                            if (HttpRuntime.Cache[PrecinctShortName] == null)
                            {
                                dbConnStr = SubConnStringRoute(PrecinctShortName);
                            }
                            else
                            {
                                dbConnStr = HttpRuntime.Cache[PrecinctShortName].ToString();
                            }

                            if (dbConnStr == "")
                            {
                                throw new Exception("项目简称:[" + PrecinctShortName + "]未找到对应的分区数据库链接");
                            }
                        }
                    }
                }
                // Connection strings are stored encrypted, both in the config table and in the
                // cache, and are decrypted only when the connection is opened.
                SqlConnection conn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(dbConnStr));
                // The SqlConnection is built for this call and handed to RunProc. This method
                // neither opens nor disposes it itself.
                rc = DataSource.RunProc(conn, sql, pl, dt1);
            }
            // Code carries the procedure's return code unchanged, sign included. The payment
            // methods, by contrast, drop the sign.
            Code = rc.Code;
            return dt1;
        }


        /// <summary>
        /// 查询客户应收
        /// </summary>
        /// <returns></returns>
        public DataTable QueryUnPaidChargeByCustomer(long PrecinctId, string CustomerID, int UsingDBAccess, string CollectType, out int Code)
        {
            // The short name stays empty unless the flag is exactly 1. Any other non-zero flag
            // reaches the partition branch with an empty name and therefore runs on the main
            // database.
            string PrecinctShortName = "";
            ParameterList pl = new ParameterList();
            if (UsingDBAccess == 1)
            {
                // With partitioning on, the short name and the partition customer ID are looked up
                // first, and the short name alone picks the database.
                PrecinctShortName = new House.HouseInfo().GetPrecinctShortName(PrecinctId);
                // The main-database customer ID is replaced by whatever GetIDInSubDB returns for
                // it, then turned back into text for the VarChar parameter.
                CustomerID = new WyglClass.Tenement.CustomerInfo().GetIDInSubDB(BelleRia.Base.PublicFuction.CNullToInt64(CustomerID)).ToString();
            }
            pl.addParameter("@PrecinctId", System.Data.SqlDbType.BigInt, 8, PrecinctId);
            // Here the customer ID is bound as VarChar(20), whereas QueryCharge binds it as
            // BigInt.
            pl.addParameter("@CustomerID", System.Data.SqlDbType.VarChar, 20, CustomerID);
            pl.addParameter("@LastTable", System.Data.SqlDbType.VarChar, 20, "1");
            pl.addParameter("@CollectType", System.Data.SqlDbType.VarChar, 20, CollectType);
            // @PrecinctShortName is sent to the procedure as well. It holds an empty string on the
            // main-database path.
            pl.addParameter("@PrecinctShortName", System.Data.SqlDbType.VarChar, 200, PrecinctShortName);

            DataTable dt1 = new DataTable();
            ReturnCode rc = new ReturnCode();
            // The flag at 0 runs on the default connection with the precinct and customer IDs
            // exactly as the caller passed them.
            if (UsingDBAccess == 0)
            {
                // This is the same procedure as QueryCharge's legacy path, but CollectType is the
                // caller's value here instead of a forced 5.
                rc = DataSource.RunProc("Charge_Calc_BindChargeDetailList", pl, dt1);
            }
            else
            {
                string dbConnStr = string.Empty;

                // When no short name was found for the precinct, the query runs on the main
                // database and returns early. Code is set first because it is an out parameter.
                if (string.IsNullOrEmpty(PrecinctShortName))
                {
                    rc = DataSource.RunProc("Charge_Calc_BindChargeDetailList", pl, dt1);
                    Code = rc.Code;
                    return dt1;
                }
                else
                {
                    if (HttpRuntime.Cache[PrecinctShortName] == null)
                    {
                        dbConnStr = SubConnStringRoute(PrecinctShortName);
                    }
                    else
                    {
                        dbConnStr = HttpRuntime.Cache[PrecinctShortName].ToString();
                    }
                    // A short name with neither a cache entry nor a mapping row stops the query
                    // with an exception before any connection is built.
                    if (dbConnStr == "") throw new Exception("参数[项目简称]未找到对应的分区数据库链接");
                }

                // The encrypted string, whether it came from the cache or from the config table,
                // is decrypted only here, when the connection object is created.
                SqlConnection conn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(dbConnStr));
                rc = DataSource.RunProc(conn, "Charge_Calc_BindChargeDetailList", pl, dt1);
            }
            Code = rc.Code;
            return dt1;
        }


        /// <summary>
        /// 支付宝收费
        /// </summary>
        /// <returns></returns>
        public string AlipayCharge(string OutTradeNo, long PrecinctId, string ContractNo, string dContractNo, decimal PayAmount, string BillNo, string PayDate, string Remark, decimal PreAmount, string SquareTypeID, int IsUsingDBAccess, string PrecinctShortName, string ChargeDetailIDList, string DBID, string PayRemark, string ThirdTransData, int PayChannel, long HouseID, long RealDoUserID,string MainDataCode, decimal Discount, decimal DelayDiscount, int DiscountType, string PayBankName, string PayBankNo, string PayPosNo, out string BankBillNo)
        {
            // dt4 and dt5 hold the house and precinct mapping rows. The customer is not mapped in
            // this method.
            DataTable dt4, dt5;
            // A DBID from the caller skips the mapping entirely, so in that case HouseID and
            // PrecinctId must already be partition IDs.
            if (IsUsingDBAccess > 0 && BelleRia.Base.PublicFuction.CNullToInt(DBID) == 0)
            {
                // When the house maps, its DBID is where the payment goes, unless MainDataCode
                // later finds a partition above 1.
                if (HouseID > 0)
                {
                    // The house ID is turned into text because GetSubHouseID takes a
                    // comma-separated string. An unknown or deleted house makes it throw, which
                    // aborts the payment before anything is written.
                    dt4 = GetSubHouseID(BelleRia.Base.PublicFuction.CNullToStr(HouseID));
                    if (dt4.Rows.Count > 0)
                    {
                        HouseID = BelleRia.Base.PublicFuction.CNullToInt64(dt4.Rows[0]["SubHouseID"]);
                        DBID = BelleRia.Base.PublicFuction.CNullToInt(dt4.Rows[0]["DBID"]).ToString();
                    }
                }
                // PrecinctId goes through the same house lookup, so a precinct with no live
                // CRM_Houseinfo row also aborts the payment at this point.
                if (PrecinctId > 0)
                {
                    dt5 = GetSubHouseID(BelleRia.Base.PublicFuction.CNullToStr(PrecinctId));
                    if (dt5.Rows.Count > 0)
                    {
                        PrecinctId = BelleRia.Base.PublicFuction.CNullToInt64(dt5.Rows[0]["SubHouseID"]);
                    }
                }
            }
            // The receipt text is logged before any payment work, so it is kept even when the
            // payment later fails or throws.
            if (!string.IsNullOrEmpty(PayRemark))
            {
                // The log line is a fixed prefix followed by the PayRemark text.
                new BelleRia.Log.DBLogger().LogMessage("银联pos支付回执" + BelleRia.Base.PublicFuction.CNullToStr(PayRemark));
            }
            // BankBillNo, just below, is generated fresh on every call. When the branch after it
            // creates an order, the same value also becomes the order number.
            ReturnCode rc = new ReturnCode();
            //支付
            BankBillNo = GuidTo16String();
            // With no bill number, no order number and SquareTypeID "110", an order is created on
            // the spot using the generated BankBillNo as its order number. This path is allowed
            // only when system parameter 3035151025 is 1, and it means OutTradeNo is non-empty for
            // everything that follows.
            if (BelleRia.Base.PublicFuction.CNullToStr(BillNo) == "" && BelleRia.Base.PublicFuction.CNullToStr(OutTradeNo) == ""&& SquareTypeID=="110")
            {
                string isopenparam = new BelleRia.Ado.SystemParamValue().getParamValue("3035151025", "1");//是否支持不创建订单直接操作缴费
                if (BelleRia.Base.PublicFuction.CNullToInt(isopenparam) != 1)
                {
                    // The exception comes before any order is created or procedure is run, so with
                    // the switch off nothing beyond the receipt log is written.
                    throw new Exception("支付失败,业务未开通");
                }
                OutTradeNo = BankBillNo;
                // AddOrder runs with the short name as precinct, subject and address, and with pay
                // type 4. Its ReturnCode is not checked; only an exception from it, such as the
                // order-interval refusal, stops the payment.
                AddOrder("", OutTradeNo, PrecinctShortName, ContractNo, PrecinctShortName, PrecinctShortName, PayAmount, 4, IsUsingDBAccess);
            }
            // Any order that has an order number first has its temporary receivables expanded into
            // real charge details by AddTempChargeDetail, before the batch procedure settles that
            // order.
            if (BelleRia.Base.PublicFuction.CNullToStr(OutTradeNo) != "")
            {
                // This call uses the DBID as it stands now, before the MainDataCode override
                // further down. Temporary receivables are therefore expanded in the partition
                // named by the caller or by the house mapping.
                AddTempChargeDetail(OutTradeNo, IsUsingDBAccess, DBID, PrecinctShortName);
            }
            string sql = string.Empty;
            ParameterList pl = new ParameterList();
            pl.addParameter("@OutTradeNo", SqlDbType.VarChar, 100, OutTradeNo);
            pl.addParameter("@PrecinctId", System.Data.SqlDbType.BigInt, 8, PrecinctId);
            pl.addParameter("@ContractNo", SqlDbType.VarChar, 8000, ContractNo);
            pl.addParameter("@dContractNo", SqlDbType.VarChar, 8000, BelleRia.Base.PublicFuction.CNullToStr(dContractNo));
            // The decimal amount is bound to a VarChar(20) parameter, so the procedure receives
            // its text form.
            pl.addParameter("@PayAmount", SqlDbType.VarChar, 20, PayAmount);
            pl.addParameter("@BillNo", SqlDbType.VarChar, 255, BillNo);
            pl.addParameter("@PayDate", SqlDbType.VarChar, 20, PayDate);
            // @BankBillNo is limited to 16 characters, which is as long as a GuidTo16String value
            // gets.
            pl.addParameter("@BankBillNo", SqlDbType.VarChar, 16, BankBillNo);
            pl.addParameter("@Remark", SqlDbType.VarChar, 250, Remark);
            pl.addParameter("@PreAmount", SqlDbType.Decimal, 20, PreAmount);
            pl.addParameter("@SquareTypeID", SqlDbType.VarChar, 20, string.IsNullOrEmpty(SquareTypeID) ? "99" : SquareTypeID);
            pl.addParameter("@ChargeDetailIDList", SqlDbType.VarChar, 8000, BelleRia.Base.PublicFuction.CNullToStr(ChargeDetailIDList));
            // ThirdTransData is bound only by this overload. The AlipayFrozen and Cnum versions do
            // not send it.
            pl.addParameter("@ThirdTransData", SqlDbType.VarChar, 8000, ThirdTransData);
            pl.addParameter("@PayChannel", System.Data.SqlDbType.Int, 8, PayChannel);
            pl.addParameter("@PayPosNo", System.Data.SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(PayPosNo));
            // The nested condition reads as: RealDoUserID when above 0, otherwise the session
            // user, with 0 replaced by 1. For example, RealDoUserID 0 with session user 0 gives 1,
            // and RealDoUserID 42 gives 42 whatever the session holds.
            pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, RealDoUserID > 0 ? RealDoUserID : BelleRia.Base.PublicFuction.CNullToInt64(BelleRia.Ado.SystemUsers.UserID) == 0 ? 1 : BelleRia.Base.PublicFuction.CNullToInt64(BelleRia.Ado.SystemUsers.UserID));
            DataTable dt1 = new DataTable();
            // zfsj receives the name of the procedure chosen just below, and every later run in
            // this method uses that name.
            string zfsj = string.Empty;
            // Without an order number, the single-payment procedure runs and receives the discount
            // and bank fields. With an order number, the batch procedure runs and those fields are
            // never sent.
            if (string.IsNullOrEmpty(OutTradeNo))
            {
                pl.addParameter("@ChargeDiscount", SqlDbType.Decimal, 8, Discount);
                pl.addParameter("@DelayDiscount", SqlDbType.Decimal, 8, DelayDiscount);
                pl.addParameter("@ChargeDiscountType", SqlDbType.Int, 8, DiscountType);
                pl.addParameter("@PayBankName", SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(PayBankName));
                pl.addParameter("@PayBankNo", SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(PayBankNo));
                zfsj = "Charge_API_AlipayCharge";
            }
            else
            {
                zfsj = "Charge_API_AlipayChargeBacth";
            }

            // With the flag at 0, the MainDataCode lookup is skipped and the default connection is
            // used.
            if (IsUsingDBAccess == 0)
            {
                rc = DataSource.RunProc(zfsj, pl, dt1);
            }
            else
            {
                // A partition found from MainDataCode overrides the DBID passed in or resolved
                // from the house, but only when it is above 1, so the main database (1) never
                // overrides it.
                long tempDBID = SubDBIDRouteByMainDataCode(MainDataCode);
                if (tempDBID > 1)
                {
                    DBID = tempDBID.ToString();
                }

                string dbConnStr = string.Empty;
                // A positive DBID, whether passed in, mapped from the house or found by
                // MainDataCode, must have a row in Wygl_System_SubConnConfig, or the payment
                // throws.
                if (BelleRia.Base.PublicFuction.CNullToInt(DBID) > 0)
                {
                    dbConnStr = SubConnStringRouteByDBID(DBID);
                    if (dbConnStr == "") throw new Exception("参数[分区数据库编号]未找到对应的分区数据库链接");
                }
                else
                {
                    //小区简称来自电超缴费等APP小区简称为空的情况下  按照小区或者楼栋名查找
                    if (string.IsNullOrEmpty(PrecinctShortName))
                    {
                        // The procedure runs on the main database here and dbConnStr stays empty.
                        // That empty value is what stops the block after this branch from running
                        // the procedure a second time.
                        rc = DataSource.RunProc(zfsj, pl, dt1);
                    }//Web缴费可以拿到小区简称
                    else if (HttpRuntime.Cache[PrecinctShortName] == null)
                    {
                        dbConnStr = SubConnStringRoute(PrecinctShortName);
                    }
                    else
                    {
                        dbConnStr = HttpRuntime.Cache[PrecinctShortName].ToString();
                    }
                    // The throw applies only when a short name was given, because the empty-name
                    // branch has already run the procedure.
                    if (dbConnStr == "" && !string.IsNullOrEmpty(PrecinctShortName)) throw new Exception("参数[项目简称]未找到对应的分区数据库链接");
                }
                // dbConnStr is non-empty here only when a partition string was resolved. The
                // main-database runs above leave it empty.
                if (dbConnStr != "")
                {
                    SqlConnection conn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(dbConnStr));
                    // The stored string is decrypted only at this point, when the connection
                    // object for the partition is built.
                    rc = DataSource.RunProc(conn, zfsj, pl, dt1);
                }

            }
            // A negative code is a failed write-off. For anything other than TRADE_FINISHED, an
            // alert message goes to the "xsc" account, if it exists. For TRADE_FINISHED with an
            // error row, the caller instead receives "code#reason".
            if (rc.Code < 0)
            {
                string remarkS = "";

                if (dt1.Rows.Count > 0)
                {
                    // The first cell of the first result row is read as the procedure's error
                    // text. An empty result leaves remarkS empty.
                    remarkS = BelleRia.Base.PublicFuction.CNullToStr(dt1.Rows[0][0]);
                }
                // TRADE_FINISHED notifications get no alert. The reason text is returned to the
                // caller only when the procedure gave back an error row.
                if (Remark != "TRADE_FINISHED")
                {

                    // The alert joins order, payment, contract, detail IDs, remark, code and
                    // reason into one "@label=value" string. The attempt count is fixed at 1
                    // because this overload does not retry.
                    string temp =
                           "@订单号=" + OutTradeNo
                           + "@支付流水号" + BillNo
                           + "@合同号=" + ContractNo
                           + "@应收款ID=" + ChargeDetailIDList
                           + "@备注=" + (Remark == "TRADE_SUCCESS" ? "交易成功" : Remark)
                           + "@错误码=" + rc.Code.ToString()
                           + "@错误原因=" + remarkS
                           + "@销账次数=1";
                    // After the alert the method does not return. The push loop and the unsigned
                    // code return below still run for this failure.
                    long userIDW = new BelleRia.Ado.SystemUsers().GetUserIDByAccount("xsc");

                    if (userIDW > 0)
                    {
                        // The current time, formatted with seconds, is sent as the push date of
                        // the alert.
                        MsgInsert("移动支付销账失败预警", temp, System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), userIDW);
                    }

                }
                else
                {
                    // With no error row, a TRADE_FINISHED failure falls through and gets the plain
                    // unsigned code, like any other result.
                    if (dt1.Rows.Count > 0)
                    {
                        // Math.Abs turns the negative code positive before the reason is appended.
                        // For code -2005 with reason text R, the result is "2005#R".
                        return Math.Abs(rc.Code).ToString() + "#" + remarkS;
                    }
                }
            }
            else if (BelleRia.Base.PublicFuction.CNullToStr(OutTradeNo) != "")
            {
                // The invoicing step works out its own DBID from the short name instead of reusing
                // the payment's DBID. An empty or unmapped name gives 0, so the IsInputBill check
                // and the invoice then run on the main database.
                int tempDBID = SubDBIDRoute(PrecinctShortName);
                // Both 1000 and 2001 count here, in either sign, and invoicing also needs
                // IsInputBill 1 on the estate row. For example, code 1000 with IsInputBill 0
                // issues no invoice.
                if ((Math.Abs(rc.Code)==1000 || Math.Abs(rc.Code) ==2001)&&GetChargeIsInputBill(PrecinctShortName, tempDBID) == 1)
                {
                    try
                    {
                        // Invoicing errors are discarded, so the payment result below is still
                        // pushed and returned.
                        BillInputSave(BelleRia.Base.PublicFuction.CNullToStr(OutTradeNo), tempDBID);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            #region 收费后数据上推

            // Every row returned is taken to carry a ChargePaymentID in column 0, and each one is
            // pushed to the downstream service one at a time. On failure the error row's message
            // text also lands in column 0, so failures reach this loop too.
            if (dt1 != null && dt1.Rows.Count > 0)
            {
                for (int i = 0; i < dt1.Rows.Count; i++)
                {
                    long ChargePaymentID = BelleRia.Base.PublicFuction.CNullToInt64(dt1.Rows[i][0]);
                    ChargeToService chargeToService = new ChargeToService();
                    // Each row gets its own ChargeToService instance and its own ChargeToS2 call.
                    // An exception from one call ends the loop and the method, so later rows are
                    // not pushed and no code is returned.
                    chargeToService.ChargeToS2(BelleRia.Base.PublicFuction.CNullToInt64(ChargePaymentID));
                }
            }

            #endregion
            // The sign of the code is dropped, so the caller gets "1000" for success and, for
            // example, "2004" for a -2004 failure. Success cannot be told apart from failure by
            // the sign.
            return Math.Abs(rc.Code).ToString();



        }


        /// <summary>
        /// 支付宝收费
        /// </summary>
        /// <returns></returns>
        public string AlipayCharge(string OutTradeNo, long PrecinctId, string ContractNo, string dContractNo, decimal PayAmount, string BillNo, string PayDate, string Remark, decimal PreAmount, string SquareTypeID, int IsUsingDBAccess, string PrecinctShortName, string ChargeDetailIDList, string DBID, string PayRemark, string ThirdTransData, int PayChannel, long HouseID, long RealDoUserID, string MainDataCode,out string BankBillNo)
        {
            // Overload that keeps the older signature. It passes zero discounts, discount type 0
            // and empty bank and POS fields to the full version.
            return AlipayCharge(OutTradeNo, PrecinctId, ContractNo, dContractNo, PayAmount, BillNo, PayDate, Remark, PreAmount, SquareTypeID, IsUsingDBAccess, PrecinctShortName, ChargeDetailIDList, DBID, PayRemark, ThirdTransData, PayChannel, HouseID, RealDoUserID, MainDataCode, 0m, 0m, 0, "", "", "", out BankBillNo);
        }

        /// <summary>
        /// 支付宝预约收费
        /// </summary>
        /// <returns></returns>
        public string AlipayFrozen(string OutTradeNo, long PrecinctId, string ContractNo, string dContractNo, decimal PayAmount, string BillNo, string PayDate, string Remark, decimal PreAmount, string SquareTypeID, int IsUsingDBAccess, string PrecinctShortName, string ChargeDetailIDList, string DBID, string PayRemark, int PayChannel, long HouseID, long RealDoUserID, string MainDataCode, decimal Discount, int DiscountType, out string BankBillNo)
        {
            // This uses the same house and precinct mapping as AlipayCharge: the house decides
            // DBID, and the precinct only has its ID swapped.
            DataTable dt4, dt5;
            if (IsUsingDBAccess > 0 && BelleRia.Base.PublicFuction.CNullToInt(DBID) == 0)
            {
                if (HouseID > 0)
                {
                    // The house ID goes in as text. GetSubHouseID throws when there is no live
                    // row, which aborts the frozen charge before any work.
                    dt4 = GetSubHouseID(BelleRia.Base.PublicFuction.CNullToStr(HouseID));
                    if (dt4.Rows.Count > 0)
                    {
                        HouseID = BelleRia.Base.PublicFuction.CNullToInt64(dt4.Rows[0]["SubHouseID"]);
                        DBID = BelleRia.Base.PublicFuction.CNullToInt(dt4.Rows[0]["DBID"]).ToString();
                    }
                }
                if (PrecinctId > 0)
                {
                    dt5 = GetSubHouseID(BelleRia.Base.PublicFuction.CNullToStr(PrecinctId));
                    if (dt5.Rows.Count > 0)
                    {
                        PrecinctId = BelleRia.Base.PublicFuction.CNullToInt64(dt5.Rows[0]["SubHouseID"]);
                    }
                }

            }
            if (!string.IsNullOrEmpty(PayRemark))
            {
                // The receipt is logged before any other step, so it survives a later failure of
                // the frozen charge.
                new BelleRia.Log.DBLogger().LogMessage("银联pos支付回执" + BelleRia.Base.PublicFuction.CNullToStr(PayRemark));
            }
            ReturnCode rc = new ReturnCode();
            //支付
            BankBillNo = GuidTo16String();
            // Creating an order without a bill or order number follows the same switch and pay
            // type 4 as AlipayCharge.
            if (BelleRia.Base.PublicFuction.CNullToStr(BillNo) == "" && BelleRia.Base.PublicFuction.CNullToStr(OutTradeNo) == "" && SquareTypeID == "110")
            {
                string isopenparam = new BelleRia.Ado.SystemParamValue().getParamValue("3035151025", "1");//是否支持不创建订单直接操作缴费
                if (BelleRia.Base.PublicFuction.CNullToInt(isopenparam) != 1)
                {
                    throw new Exception("支付失败,业务未开通");
                }
                OutTradeNo = BankBillNo;
                // The generated BankBillNo doubles as the new order number. That number is what
                // the batch procedure below receives as @OutTradeNo.
                AddOrder("", OutTradeNo, PrecinctShortName, ContractNo, PrecinctShortName, PrecinctShortName, PayAmount, 4, IsUsingDBAccess);
            }
            // Unlike AlipayCharge, no AddTempChargeDetail step runs here, so temporary receivables
            // on the order are not expanded before the procedure runs.
            string sql = string.Empty;
            ParameterList pl = new ParameterList();
            pl.addParameter("@OutTradeNo", SqlDbType.VarChar, 100, OutTradeNo);
            pl.addParameter("@PrecinctId", System.Data.SqlDbType.BigInt, 8, PrecinctId);
            pl.addParameter("@ContractNo", SqlDbType.VarChar, 8000, ContractNo);
            pl.addParameter("@dContractNo", SqlDbType.VarChar, 8000, BelleRia.Base.PublicFuction.CNullToStr(dContractNo));
            pl.addParameter("@PayAmount", SqlDbType.VarChar, 20, PayAmount);
            pl.addParameter("@BillNo", SqlDbType.VarChar, 255, BillNo);
            pl.addParameter("@PayDate", SqlDbType.VarChar, 20, PayDate);
            pl.addParameter("@BankBillNo", SqlDbType.VarChar, 16, BankBillNo);
            pl.addParameter("@Remark", SqlDbType.VarChar, 250, Remark);
            pl.addParameter("@PreAmount", SqlDbType.Decimal, 20, PreAmount);
            pl.addParameter("@SquareTypeID", SqlDbType.VarChar, 20, string.IsNullOrEmpty(SquareTypeID) ? "99" : SquareTypeID);
            pl.addParameter("@ChargeDetailIDList", SqlDbType.VarChar, 8000, BelleRia.Base.PublicFuction.CNullToStr(ChargeDetailIDList));
            pl.addParameter("@PayChannel", System.Data.SqlDbType.Int, 8, PayChannel);
            // IsEnterAccount 0 is what separates this frozen, pre-booked charge from a normal
            // AlipayCharge, which runs the same procedures.
            pl.addParameter("@IsEnterAccount", System.Data.SqlDbType.Int, 8, 0);
            // RealDoUserID above 0 takes precedence. Otherwise the session user is used, with 0
            // turned into 1.
            pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, RealDoUserID > 0 ? RealDoUserID : BelleRia.Base.PublicFuction.CNullToInt64(BelleRia.Ado.SystemUsers.UserID) == 0 ? 1 : BelleRia.Base.PublicFuction.CNullToInt64(BelleRia.Ado.SystemUsers.UserID));
            DataTable dt1 = new DataTable();
            string zfsj = string.Empty;
            // Without an order number, the single procedure gets the discount and discount type.
            // With one, the batch procedure runs without them.
            if (string.IsNullOrEmpty(OutTradeNo))
            {
                // Discount goes in as SqlDbType.Decimal, as the full AlipayCharge overload sends it.
                pl.addParameter("@ChargeDiscount", SqlDbType.Decimal, 8, Discount);
                pl.addParameter("@ChargeDiscountType", SqlDbType.Int, 8, DiscountType);
                zfsj = "Charge_API_AlipayCharge";
            }
            else
            {
                zfsj = "Charge_API_AlipayChargeBacth";
            }

            if (IsUsingDBAccess == 0)
            {
                rc = DataSource.RunProc(zfsj, pl, dt1);
            }
            else
            {
                // A MainDataCode match above 1 wins over any DBID. The retry below passes this
                // resolved DBID on to the Cnum overload.
                long tempDBID = SubDBIDRouteByMainDataCode(MainDataCode);
                if (tempDBID > 1)
                {
                    DBID = tempDBID.ToString();
                }

                string dbConnStr = string.Empty;
                if (BelleRia.Base.PublicFuction.CNullToInt(DBID) > 0)
                {
                    dbConnStr = SubConnStringRouteByDBID(DBID);
                    if (dbConnStr == "") throw new Exception("参数[分区数据库编号]未找到对应的分区数据库链接");
                }
                else
                {
                    //小区简称来自电超缴费等APP小区简称为空的情况下  按照小区或者楼栋名查找
                    if (string.IsNullOrEmpty(PrecinctShortName))
                    {
                        // This runs on the main database. dbConnStr stays empty, so the block
                        // after the branch does not run the procedure again.
                        rc = DataSource.RunProc(zfsj, pl, dt1);
                    }//Web缴费可以拿到小区简称
                    else if (HttpRuntime.Cache[PrecinctShortName] == null)
                    {
                        dbConnStr = SubConnStringRoute(PrecinctShortName);
                    }
                    else
                    {
                        dbConnStr = HttpRuntime.Cache[PrecinctShortName].ToString();
                    }
                    // The throw covers only a given short name whose lookup came back empty.
                    if (dbConnStr == "" && !string.IsNullOrEmpty(PrecinctShortName)) throw new Exception("参数[项目简称]未找到对应的分区数据库链接");
                }
                if (dbConnStr != "")
                {
                    SqlConnection conn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(dbConnStr));
                    rc = DataSource.RunProc(conn, zfsj, pl, dt1);
                }
            }
            // A negative code starts the failure handling: an alert, a possible retry, then the
            // error text or the bare code.
            if (rc.Code < 0)
            {
                string remarkS = "";

                // The first cell of the error row serves as the reason both in the alert and in
                // the returned "code#reason" text.
                if (dt1.Rows.Count > 0)
                {
                    remarkS = BelleRia.Base.PublicFuction.CNullToStr(dt1.Rows[0][0]);
                }
                // TRADE_FINISHED results get no alert. Any other remark sends one to the "xsc"
                // account when that account exists.
                if (Remark != "TRADE_FINISHED")
                {

                    // The attempt count is written as 1 because this is the first attempt. A retry
                    // continues at 2 in the Cnum overload.
                    string temp =
                           "@订单号=" + OutTradeNo
                           + "@支付流水号" + BillNo
                           + "@合同号=" + ContractNo
                           + "@应收款ID=" + ChargeDetailIDList
                           + "@备注=" + (Remark == "TRADE_SUCCESS" ? "交易成功" : Remark)
                           + "@错误码=" + rc.Code.ToString()
                           + "@错误原因=" + remarkS
                           + "@销账次数=1";
                    long userIDW = new BelleRia.Ado.SystemUsers().GetUserIDByAccount("xsc");

                    if (userIDW > 0)
                    {
                        MsgInsert("移动支付销账失败预警", temp, System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), userIDW);
                    }

                }


                // Codes -2004 and -2005 trigger a retry here unless the notification is
                // TRADE_FINISHED. The Cnum overloads retry on -2004 only.
                if ((rc.Code == -2004 || rc.Code == -2005) && Remark != "TRADE_FINISHED")
                {
                    System.Threading.Thread.Sleep(2000);
                    // Retries once, after two seconds, through the Cnum overload with the count
                    // already set to 2. That overload can recurse again only while Cnum < 4, and
                    // it does not re-run the partition lookup by house or MainDataCode, so DBID
                    // must already hold the resolved value.
                    return AlipayFrozen(OutTradeNo, PrecinctId, ContractNo, PayAmount, BillNo, PayDate, Remark, PreAmount, SquareTypeID, IsUsingDBAccess, PrecinctShortName, ChargeDetailIDList, DBID, 2, PayChannel, Discount, DiscountType, out BankBillNo);

                }
                // Unlike AlipayCharge, the "code#reason" form is returned for any failure that
                // produced an error row, not only for TRADE_FINISHED. For example, code -3 with
                // reason "X" gives "3#X".
                if (dt1.Rows.Count > 0)
                {
                    return Math.Abs(rc.Code).ToString() + "#" + remarkS;
                }
            }
            else if (BelleRia.Base.PublicFuction.CNullToStr(OutTradeNo) != "")
            {
                // Invoicing after a successful batch payment works as in AlipayCharge, on a DBID
                // looked up from the short name.
                int tempDBID = SubDBIDRoute(PrecinctShortName);
                if ((Math.Abs(rc.Code) == 1000 || Math.Abs(rc.Code) == 2001) && GetChargeIsInputBill(PrecinctShortName, tempDBID) == 1)
                {
                    try
                    {
                        // Errors from invoicing are dropped, and the payment result is returned as
                        // if invoicing had not been tried.
                        BillInputSave(BelleRia.Base.PublicFuction.CNullToStr(OutTradeNo), tempDBID);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            // Unlike AlipayCharge, this method makes no ChargeToService push.
            return Math.Abs(rc.Code).ToString();
        }



        /// <summary>
        /// 支付宝收费
        /// </summary>
        /// <returns></returns>
        public string AlipayCharge(string OutTradeNo, long PrecinctId, string ContractNo, decimal PayAmount, string BillNo, string PayDate, string Remark, decimal PreAmount, string SquareTypeID, int IsUsingDBAccess, string PrecinctShortName, string ChargeDetailIDList, string DBID, int Cnum, int PayChannel, decimal Discount, int DiscountType, out string BankBillNo)
        {
            // Cnum counts the attempt and is written into each alert. Each -2004 failure re-enters
            // this overload with Cnum one higher, stopping once it reaches 4. A new bank bill
            // number is generated on every attempt, so retries send a different @BankBillNo.
            ReturnCode rc = new ReturnCode();
            //支付
            BankBillNo = GuidTo16String();
            if (BelleRia.Base.PublicFuction.CNullToStr(BillNo) == "" && BelleRia.Base.PublicFuction.CNullToStr(OutTradeNo) == "" && SquareTypeID == "110")
            {
                string isopenparam = new BelleRia.Ado.SystemParamValue().getParamValue("3035151025", "1");//是否支持不创建订单直接操作缴费
                if (BelleRia.Base.PublicFuction.CNullToInt(isopenparam) != 1)
                {
                    throw new Exception("支付失败,业务未开通");
                }
                // OutTradeNo is reassigned before the recursive call at the end, so retries reuse
                // this order number and AddOrder does not run again on them.
                OutTradeNo = BankBillNo;
                AddOrder("", OutTradeNo, PrecinctShortName, ContractNo, PrecinctShortName, PrecinctShortName, PayAmount, 4, IsUsingDBAccess);
            }
            if (BelleRia.Base.PublicFuction.CNullToStr(OutTradeNo) != "")
            {
                // This runs again on every retry, because each recursive call starts the method
                // from the top.
                AddTempChargeDetail(OutTradeNo, IsUsingDBAccess, DBID, PrecinctShortName);
            }
            string sql = string.Empty;
            ParameterList pl = new ParameterList();
            pl.addParameter("@OutTradeNo", SqlDbType.VarChar, 100, OutTradeNo);
            pl.addParameter("@PrecinctId", System.Data.SqlDbType.BigInt, 8, PrecinctId);
            pl.addParameter("@ContractNo", SqlDbType.VarChar, 8000, ContractNo);
            pl.addParameter("@PayAmount", SqlDbType.VarChar, 20, PayAmount);
            pl.addParameter("@BillNo", SqlDbType.VarChar, 255, BillNo);
            pl.addParameter("@PayDate", SqlDbType.VarChar, 20, PayDate);
            pl.addParameter("@BankBillNo", SqlDbType.VarChar, 16, BankBillNo);
            pl.addParameter("@Remark", SqlDbType.VarChar, 250, Remark);
            pl.addParameter("@PreAmount", SqlDbType.Decimal, 20, PreAmount);
            pl.addParameter("@SquareTypeID", SqlDbType.VarChar, 20, string.IsNullOrEmpty(SquareTypeID) ? "99" : SquareTypeID);
            pl.addParameter("@ChargeDetailIDList", SqlDbType.VarChar, 8000, BelleRia.Base.PublicFuction.CNullToStr(ChargeDetailIDList));
            pl.addParameter("@PayChannel", System.Data.SqlDbType.Int, 8, PayChannel);
            // This overload has no RealDoUserID, so it records the session user, or 1 when that is
            // 0.
            pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, BelleRia.Base.PublicFuction.CNullToInt64(BelleRia.Ado.SystemUsers.UserID) == 0 ? 1 : BelleRia.Base.PublicFuction.CNullToInt64(BelleRia.Ado.SystemUsers.UserID));
            DataTable dt1 = new DataTable();
            string zfsj = string.Empty;
            // Discounts go only to the single procedure, as in the other payment overloads.
            if (string.IsNullOrEmpty(OutTradeNo))
            {
                pl.addParameter("@ChargeDiscount", SqlDbType.Decimal, 8, Discount);
                pl.addParameter("@ChargeDiscountType", SqlDbType.Int, 8, DiscountType);
                zfsj = "Charge_API_AlipayCharge";
            }
            else
            {
                zfsj = "Charge_API_AlipayChargeBacth";
            }
            // Routing relies on the DBID and short name as received. No house mapping or
            // MainDataCode lookup runs in this overload.
            if (IsUsingDBAccess == 0)
            {
                rc = DataSource.RunProc(zfsj, pl, dt1);
            }
            else
            {
                string dbConnStr = string.Empty;
                if (BelleRia.Base.PublicFuction.CNullToInt(DBID) > 0)
                {
                    // A positive DBID must be known to Wygl_System_SubConnConfig, or the attempt
                    // throws instead of retrying.
                    dbConnStr = SubConnStringRouteByDBID(DBID);
                    if (dbConnStr == "") throw new Exception("参数[分区数据库编号]未找到对应的分区数据库链接");
                }
                else
                {
                    //小区简称来自电超缴费等APP小区简称为空的情况下  按照小区或者楼栋名查找
                    if (string.IsNullOrEmpty(PrecinctShortName))
                    {
                        rc = DataSource.RunProc(zfsj, pl, dt1);
                    }//Web缴费可以拿到小区简称
                    else if (HttpRuntime.Cache[PrecinctShortName] == null)
                    {
                        dbConnStr = SubConnStringRoute(PrecinctShortName);
                    }
                    else
                    {
                        dbConnStr = HttpRuntime.Cache[PrecinctShortName].ToString();
                    }
                    if (dbConnStr == "" && !string.IsNullOrEmpty(PrecinctShortName)) throw new Exception("参数[项目简称]未找到对应的分区数据库链接");
                }
                if (dbConnStr != "")
                {
                    SqlConnection conn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(dbConnStr));
                    rc = DataSource.RunProc(conn, zfsj, pl, dt1);
                }
            }
            // Every failed attempt sends an alert, TRADE_FINISHED included, because this overload
            // does not check Remark.
            if (rc.Code < 0)
            {
                string remarkS = "";

                if (dt1.Rows.Count > 0)
                {
                    // The first cell of the first result row becomes the reason text in the alert.
                    remarkS = BelleRia.Base.PublicFuction.CNullToStr(dt1.Rows[0][0]);
                }
                string temp =
                       "@订单号=" + OutTradeNo
                       + "@支付流水号=" + BillNo
                       + "@合同号=" + ContractNo
                       + "@应收款ID=" + ChargeDetailIDList
                       + "@备注=" + (Remark == "TRADE_SUCCESS" ? "交易成功" : Remark)
                       + "@错误码=" + rc.Code.ToString()
                       + "@错误原因=" + remarkS
                       + "@销账次数=" + Cnum;
                // The alert goes to the "xsc" account. No alert is sent when that account does not
                // exist, but the retry still happens.
                long userIDW = new BelleRia.Ado.SystemUsers().GetUserIDByAccount("xsc");

                if (userIDW > 0)
                {
                    MsgInsert("移动支付销账失败预警", temp, System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), userIDW);
                }
                // Recursive retry on -2004. Starting from Cnum 1, the calls made are Cnum 1 to 4,
                // two seconds apart, and each failure sends an alert before the next attempt.
                if (rc.Code == -2004 && Cnum < 4)
                {
                    Cnum = Cnum + 1;
                    System.Threading.Thread.Sleep(2000);
                    return AlipayCharge(OutTradeNo, PrecinctId, ContractNo, PayAmount, BillNo, PayDate, Remark, PreAmount, SquareTypeID, IsUsingDBAccess, PrecinctShortName, ChargeDetailIDList, DBID, Cnum, PayChannel, Discount, DiscountType, out BankBillNo);

                }
            }
            // After the last attempt, or on success, the sign is dropped as in the other payment
            // overloads. No "code#reason" text is produced here.
            return Math.Abs(rc.Code).ToString();
        }


        //预约缴费自动销账

        /// <summary>
        /// 支付宝预约收费
        /// </summary>
        /// <returns></returns>
        public string AlipayFrozen(string OutTradeNo, long PrecinctId, string ContractNo, decimal PayAmount, string BillNo, string PayDate, string Remark, decimal PreAmount, string SquareTypeID, int IsUsingDBAccess, string PrecinctShortName, string ChargeDetailIDList, string DBID, int Cnum, int PayChannel, decimal Discount, int DiscountType, out string BankBillNo)
        {
            // This is the retry target of AlipayFrozen. It follows the Cnum AlipayCharge overload
            // step for step, except that it binds @IsEnterAccount 0 and runs no
            // AddTempChargeDetail step.
            ReturnCode rc = new ReturnCode();
            //支付
            BankBillNo = GuidTo16String();
            if (BelleRia.Base.PublicFuction.CNullToStr(BillNo) == "" && BelleRia.Base.PublicFuction.CNullToStr(OutTradeNo) == "" && SquareTypeID == "110")
            {
                string isopenparam = new BelleRia.Ado.SystemParamValue().getParamValue("3035151025", "1");//是否支持不创建订单直接操作缴费
                if (BelleRia.Base.PublicFuction.CNullToInt(isopenparam) != 1)
                {
                    throw new Exception("支付失败,业务未开通");
                }
                // On retries OutTradeNo already holds this value, so the order is created only on
                // the first attempt of the chain.
                OutTradeNo = BankBillNo;
                AddOrder("", OutTradeNo, PrecinctShortName, ContractNo, PrecinctShortName, PrecinctShortName, PayAmount, 4, IsUsingDBAccess);
            }
            string sql = string.Empty;
            ParameterList pl = new ParameterList();
            pl.addParameter("@OutTradeNo", SqlDbType.VarChar, 100, OutTradeNo);
            pl.addParameter("@PrecinctId", System.Data.SqlDbType.BigInt, 8, PrecinctId);
            pl.addParameter("@ContractNo", SqlDbType.VarChar, 8000, ContractNo);
            pl.addParameter("@PayAmount", SqlDbType.VarChar, 20, PayAmount);
            pl.addParameter("@BillNo", SqlDbType.VarChar, 255, BillNo);
            pl.addParameter("@PayDate", SqlDbType.VarChar, 20, PayDate);
            pl.addParameter("@BankBillNo", SqlDbType.VarChar, 16, BankBillNo);
            pl.addParameter("@Remark", SqlDbType.VarChar, 250, Remark);
            pl.addParameter("@PreAmount", SqlDbType.Decimal, 20, PreAmount);
            pl.addParameter("@SquareTypeID", SqlDbType.VarChar, 20, string.IsNullOrEmpty(SquareTypeID) ? "99" : SquareTypeID);
            pl.addParameter("@ChargeDetailIDList", SqlDbType.VarChar, 8000, BelleRia.Base.PublicFuction.CNullToStr(ChargeDetailIDList));
            pl.addParameter("@PayChannel", System.Data.SqlDbType.Int, 8, PayChannel);
            pl.addParameter("@IsEnterAccount", System.Data.SqlDbType.Int, 8, 0);
            // Only the session user is recorded here, with 0 turned into 1.
            pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, BelleRia.Base.PublicFuction.CNullToInt64(BelleRia.Ado.SystemUsers.UserID) == 0 ? 1 : BelleRia.Base.PublicFuction.CNullToInt64(BelleRia.Ado.SystemUsers.UserID));
            DataTable dt1 = new DataTable();
            string zfsj = string.Empty;
            if (string.IsNullOrEmpty(OutTradeNo))
            {
                pl.addParameter("@ChargeDiscount", SqlDbType.Decimal, 8, Discount);
                pl.addParameter("@ChargeDiscountType", SqlDbType.Int, 8, DiscountType);
                zfsj = "Charge_API_AlipayCharge";
            }
            else
            {
                zfsj = "Charge_API_AlipayChargeBacth";
            }

            if (IsUsingDBAccess == 0)
            {
                // With the flag at 0, this attempt runs on the default connection.
                rc = DataSource.RunProc(zfsj, pl, dt1);
            }
            else
            {
                string dbConnStr = string.Empty;
                if (BelleRia.Base.PublicFuction.CNullToInt(DBID) > 0)
                {
                    dbConnStr = SubConnStringRouteByDBID(DBID);
                    if (dbConnStr == "") throw new Exception("参数[分区数据库编号]未找到对应的分区数据库链接");
                }
                else
                {
                    //小区简称来自电超缴费等APP小区简称为空的情况下  按照小区或者楼栋名查找
                    if (string.IsNullOrEmpty(PrecinctShortName))
                    {
                        rc = DataSource.RunProc(zfsj, pl, dt1);
                    }//Web缴费可以拿到小区简称
                    else if (HttpRuntime.Cache[PrecinctShortName] == null)
                    {
                        dbConnStr = SubConnStringRoute(PrecinctShortName);
                    }
                    else
                    {
                        dbConnStr = HttpRuntime.Cache[PrecinctShortName].ToString();
                    }
                    if (dbConnStr == "" && !string.IsNullOrEmpty(PrecinctShortName)) throw new Exception("参数[项目简称]未找到对应的分区数据库链接");
                }
                if (dbConnStr != "")
                {
                    SqlConnection conn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(dbConnStr));
                    rc = DataSource.RunProc(conn, zfsj, pl, dt1);
                }
            }
            if (rc.Code < 0)
            {
                string remarkS = "";

                if (dt1.Rows.Count > 0)
                {
                    remarkS = BelleRia.Base.PublicFuction.CNullToStr(dt1.Rows[0][0]);
                }
                // The alert goes out for every failed attempt, whatever the Remark, and carries
                // the current Cnum. Entered from AlipayFrozen with Cnum 2, the attempts here are
                // 2, 3 and 4, so a persistent -2004 produces four alerts in total.
                string temp =
                       "@订单号=" + OutTradeNo
                       + "@支付流水号=" + BillNo
                       + "@合同号=" + ContractNo
                       + "@应收款ID=" + ChargeDetailIDList
                       + "@备注=" + (Remark == "TRADE_SUCCESS" ? "交易成功" : Remark)
                       + "@错误码=" + rc.Code.ToString()
                       + "@错误原因=" + remarkS
                       + "@销账次数=" + Cnum;
                long userIDW = new BelleRia.Ado.SystemUsers().GetUserIDByAccount("xsc");

                if (userIDW > 0)
                {
                    MsgInsert("移动支付销账失败预警", temp, System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), userIDW);
                }
                // Same retry rule as the Cnum overload of AlipayCharge: -2004 is retried until
                // Cnum reaches 4, with a two-second wait between attempts.
                if (rc.Code == -2004 && Cnum < 4)
                {
                    Cnum = Cnum + 1;
                    System.Threading.Thread.Sleep(2000);
                    return AlipayFrozen(OutTradeNo, PrecinctId, ContractNo, PayAmount, BillNo, PayDate, Remark, PreAmount, SquareTypeID, IsUsingDBAccess, PrecinctShortName, ChargeDetailIDList, DBID, Cnum, PayChannel, Discount, DiscountType, out BankBillNo);

                }
            }
            // A successful retry triggers no invoicing, unlike the first AlipayFrozen overload.
            return Math.Abs(rc.Code).ToString();
        }

        /// <summary>
        /// 获取账单打印结果
        /// </summary>
        /// <returns></returns>
        public DataTable ChargeResult(string BillNo, long HouseID, string HouseShortName, string HouseName
            , string PayBeginDate, string PayEndDate, int IsUsingDBAccess, string PrecinctShortName, string CustomerName, int IsAll, string DBID,
            string MainDataCode, string RecordCount, string CurIndex, string PayTypeName, out int Code)
        {
            // dt3 holds the house mapping row. Only the house is mapped here, and a
            // caller-supplied DBID skips it.
            DataTable dt3;
            if (IsUsingDBAccess > 0 && BelleRia.Base.PublicFuction.CNullToInt(DBID) == 0)
            {
                // Mapping the house sets both its partition ID and the DBID used for routing
                // below.
                if (HouseID > 0)
                {
                    dt3 = GetSubHouseID(BelleRia.Base.PublicFuction.CNullToStr(HouseID));
                    if (dt3.Rows.Count > 0)
                    {
                        HouseID = BelleRia.Base.PublicFuction.CNullToInt64(dt3.Rows[0]["SubHouseID"]);
                        DBID = BelleRia.Base.PublicFuction.CNullToInt(dt3.Rows[0]["DBID"]).ToString();
                    }
                }
            }
            string sql = string.Empty;
            ParameterList pl = new ParameterList();
            pl.addParameter("@BillNo", SqlDbType.VarChar, 100, BillNo);
            pl.addParameter("@HouseID", SqlDbType.BigInt, 0, HouseID);
            pl.addParameter("@HouseShortName", SqlDbType.VarChar, 1000, HouseShortName);
            // HouseName is bound as NVarChar here, while the other name fields are VarChar.
            pl.addParameter("@HouseName", SqlDbType.NVarChar, 1000, HouseName);

            pl.addParameter("@CustomerName", SqlDbType.VarChar, 200, CustomerName);
            pl.addParameter("@PayBeginDate", SqlDbType.VarChar, 10, PayBeginDate);
            pl.addParameter("@PayEndDate", SqlDbType.VarChar, 10, PayEndDate);
            // RecordCount and CurIndex arrive as text and are converted to integers before
            // binding.
            pl.addParameter("@RecordCount", SqlDbType.Int, 10, BelleRia.Base.PublicFuction.CNullToInt(RecordCount));
            pl.addParameter("@IsAll", SqlDbType.Int, 0, IsAll);
            pl.addParameter("@CurIndex", SqlDbType.Int, 10, BelleRia.Base.PublicFuction.CNullToInt(CurIndex));
            // As in QueryCharge, the short name is bound before routing, so a name derived later
            // from the house names does not reach the procedure.
            pl.addParameter("@PrecinctShortName", SqlDbType.VarChar, 200, PrecinctShortName);
            pl.addParameter("@PayTypeName", SqlDbType.VarChar, 200, PayTypeName);

            DataTable dt1 = new DataTable();
            ReturnCode rc = new ReturnCode();
            if (IsUsingDBAccess == 0)
            {
                rc = DataSource.RunProc("Charge_API_ChargeResult", pl, dt1);
            }
            else
            {
                // As in QueryCharge, a MainDataCode match above 1 overrides the DBID.
                long tempDBID = SubDBIDRouteByMainDataCode(MainDataCode);
                if (tempDBID > 1)
                {
                    DBID = tempDBID.ToString();
                }
                string dbConnStr = string.Empty;



                // A positive DBID, whether given, mapped from the house or found by MainDataCode,
                // selects the partition directly.
                if (BelleRia.Base.PublicFuction.CNullToInt(DBID) > 0)
                {
                    dbConnStr = SubConnStringRouteByDBID(DBID);
                    if (dbConnStr == "") throw new Exception("参数[分区数据库编号]未找到对应的分区数据库链接");
                }
                else
                {
                    // Short-name routing follows the same order as QueryCharge: cache or config
                    // tables for the given name, then the estate part of HouseName or
                    // HouseShortName.
                    if (!string.IsNullOrEmpty(PrecinctShortName))
                    {
                        if (HttpRuntime.Cache[PrecinctShortName] == null)
                        {
                            dbConnStr = SubConnStringRoute(PrecinctShortName);
                        }
                        else
                        {
                            dbConnStr = HttpRuntime.Cache[PrecinctShortName].ToString();
                        }

                        if (dbConnStr == "")
                        {
                            if (!string.IsNullOrEmpty(HouseName))
                            {
                                PrecinctShortName = HouseName.Split(',')[0].Replace("->", ",").Split(',')[0];
                            }
                            else if (!string.IsNullOrEmpty(HouseShortName))
                            {
                                PrecinctShortName = HouseShortName.Split(',')[0].Replace("->", ",").Split(',')[0];
                            }

                            if (HttpRuntime.Cache[PrecinctShortName] == null)
                            {
                                dbConnStr = SubConnStringRoute(PrecinctShortName);
                            }
                            else
                            {
                                dbConnStr = HttpRuntime.Cache[PrecinctShortName].ToString();
                            }

                            if (dbConnStr == "")
                            {
                                throw new Exception("项目简称:[" + PrecinctShortName + "]未找到对应的分区数据库链接");
                            }
                        }


                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(HouseName))
                        {
                            PrecinctShortName = HouseName.Split(',')[0].Replace("->", ",").Split(',')[0];
                        }
                        else if (!string.IsNullOrEmpty(HouseShortName))
                        {
                            PrecinctShortName = HouseShortName.Split(',')[0].Replace("->", ",").Split(',')[0];
                        }
                        // When no source yields an estate name, the query runs on the main
                        // database, and Code is set before the early return.
                        if (string.IsNullOrEmpty(PrecinctShortName))
                        {
                            rc = DataSource.RunProc("Charge_API_ChargeResult", pl, dt1);
                            Code = rc.Code;
                            return dt1;
                        }
                        else
                        {
                            if (HttpRuntime.Cache[PrecinctShortName] == null)
                            {
                                dbConnStr = SubConnStringRoute(PrecinctShortName);
                            }
                            else
                            {
                                dbConnStr = HttpRuntime.Cache[PrecinctShortName].ToString();
                            }

                            if (dbConnStr == "")
                            {
                                throw new Exception("项目简称:[" + PrecinctShortName + "]未找到对应的分区数据库链接");
                            }
                        }
                    }
                }
                SqlConnection conn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(dbConnStr));
                rc = DataSource.RunProc(conn, "Charge_API_ChargeResult", pl, dt1);
            }
            // Code keeps the procedure's sign, and the table is returned whatever the code.
            Code = rc.Code;
            return dt1;
        }


        /// <summary>
        /// 查询缴费中的合同是否存在主缴费记录
        /// </summary>
        public void CheckAlipayFileResult(Entity.PayDetailEntity entity)
        {
            // This runs Charge_API_AlipayCheckCharge on the default connection for one
            // reconciliation entry. No partition routing applies.
            ParameterList pl = new ParameterList();

            pl.addParameter("@ContractNo", SqlDbType.VarChar, 100, entity.ContractNo);

            // PayAmount is bound as Decimal here, while the payment methods bind it as VarChar.
            pl.addParameter("@PayAmount", SqlDbType.Decimal, 20, entity.PayAmount);//支付金额
            pl.addParameter("@BillNo", SqlDbType.VarChar, 255, entity.BillNo); //交易单号
            pl.addParameter("@PayDate", SqlDbType.VarChar, 20, entity.BillDate);
            pl.addParameter("@BankBillNo", SqlDbType.VarChar, 20, entity.BankBillNo);//商户订单号

            DataTable dt1 = new DataTable();
            // The ReturnCode and result table are not read, so the caller learns of a problem only
            // if RunProc throws.
            ReturnCode rc = DataSource.RunProc("Charge_API_AlipayCheckCharge", pl, dt1);
        }

        /// <summary>
        /// 取得上次处理文件时间
        /// </summary>
        /// <returns></returns>
        public DateTime GetLastCheckFileDate()
        {
            // DateTime.Now is the fallback when Wygl_Charge_AlipayCheck has no row, so an empty
            // table reads as a check done just now.
            DateTime result = DateTime.Now;
            string sql = "SELECT * FROM dbo.Wygl_Charge_AlipayCheck  with(nolock)";
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                // Only the first row's LastCheckFileDate is used. SELECT * returns every column,
                // but the rest are ignored.
                result = PublicFuction.CNullToDate(dt.Rows[0]["LastCheckFileDate"]);
            }
            return result;
        }

        /// <summary>
        /// Builds a short hex identifier by multiplying (byte + 1) over the 16 bytes of a new GUID,
        /// letting the long overflow and wrap, then subtracting the current tick count. Uniqueness
        /// is not guaranteed; every payment, order and invoice call that needs a fresh bank bill
        /// number or order number relies on this value.
        /// </summary>
        public string GuidTo16String()
        {
            // Starting from 1, each of the 16 GUID bytes adds a factor of byte + 1, between 1 and
            // 256. If every byte were 1, i would be 2^16 = 65536 before the ticks are subtracted.
            long i = 1;
            // When the product ends up larger than the current tick count, the difference is
            // positive and its hex text can be shorter than 16 characters.
            foreach (byte b in Guid.NewGuid().ToByteArray())
                i *= ((int)b + 1);
            // The "x" format prints the two's-complement hex of the long, so a negative difference
            // gives 16 hex digits. That matches the 16-character limit on @BankBillNo.
            return string.Format("{0:x}", i - DateTime.Now.Ticks);
        }

        /// <summary>
        /// 缴纳预定金查询
        /// </summary>
        /// <param name="houseID"></param>
        /// <returns></returns>
        public DataTable ChargePrePaymentSearch(long PrecinctID, long CustomerID, long houseID, string houseName, string houseShortName, int UsingDBAccess, string DBID, out int code)
        {
            // dt3 and dt4 hold the customer and house mapping rows.
            DataTable dt3, dt4;
            if (UsingDBAccess > 0 && BelleRia.Base.PublicFuction.CNullToInt(DBID) == 0)
            {
                // The customer is mapped first and the house second, so a mapped house's DBID
                // overrides the customer's.
                if (CustomerID > 0)
                {
                    dt3 = GetSubCustomerID(CustomerID);
                    if (dt3.Rows.Count > 0)
                    {
                        CustomerID = BelleRia.Base.PublicFuction.CNullToInt64(dt3.Rows[0]["SubCustomerInfoID"]);
                        DBID = BelleRia.Base.PublicFuction.CNullToInt(dt3.Rows[0]["DBID"]).ToString();
                    }
                }
                if (houseID > 0)
                {
                    dt4 = GetSubHouseID(BelleRia.Base.PublicFuction.CNullToStr(houseID));
                    if (dt4.Rows.Count > 0)
                    {
                        houseID = BelleRia.Base.PublicFuction.CNullToInt64(dt4.Rows[0]["SubHouseID"]);
                        DBID = BelleRia.Base.PublicFuction.CNullToInt(dt4.Rows[0]["DBID"]).ToString();
                    }
                }

            }
            ParameterList pl = new ParameterList();
            pl.addParameter("@HouseID", SqlDbType.BigInt, 8, BelleRia.Base.PublicFuction.CNullToInt64(houseID));
            pl.addParameter("@CustomerID", SqlDbType.BigInt, 8, BelleRia.Base.PublicFuction.CNullToInt64(CustomerID));
            pl.addParameter("@HouseName", SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(houseName));
            pl.addParameter("@HouseShortName", SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(houseShortName));
            // PrecinctID is passed through without mapping, unlike QueryCharge, where it is
            // swapped for its partition ID.
            pl.addParameter("@PrecinctID", SqlDbType.BigInt, 8, BelleRia.Base.PublicFuction.CNullToInt64(PrecinctID));
            DataTable dt1 = new DataTable();
            ReturnCode rc = new ReturnCode();
            // A DBID of 0 sends the query to the main database even when routing is on. This
            // covers the case where neither customer nor house mapped to a partition.
            if (UsingDBAccess == 0 || BelleRia.Base.PublicFuction.CNullToInt(DBID) == 0)
            {
                rc = DataSource.RunProc("Charge_API_GetPrePayment", pl, dt1);

            }
            else
            {
                string dbConnStr = string.Empty;
                if (BelleRia.Base.PublicFuction.CNullToInt(DBID) > 0)
                {
                    dbConnStr = SubConnStringRouteByDBID(DBID);
                    if (dbConnStr == "") throw new Exception("参数[分区数据库编号]未找到对应的分区数据库链接");
                }
                // The encrypted string found by DBID is decrypted here, and the search runs in
                // that partition.
                SqlConnection conn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(dbConnStr));
                rc = DataSource.RunProc(conn, "Charge_API_GetPrePayment", pl, dt1);
            }
            // code reports the procedure's return code with its sign.
            code = rc.Code;
            return dt1;
        }

        /// <summary>
        /// 缴纳预定金保存
        /// </summary>
        /// <param name="houseID"></param>
        /// <param name="chargeItemID"></param>
        /// <param name="balance"></param>
        /// <param name="remark"></param>
        /// <param name="billNo"></param>
        /// <returns></returns>
        public ReturnCode ChargePrePaymentSave(long houseID, long customerID, long chargeItemID, decimal balance, string remark, string billNo, int SquareTypeID, string houseShortName, string PayBankName, string PayBankNo, int UsingDBAccess, string DBID, string PayPosNo)
        {
            // This uses the same customer-then-house mapping as the deposit search, so the house's
            // DBID wins when both map.
            DataTable dt3, dt4;
            if (UsingDBAccess > 0 && BelleRia.Base.PublicFuction.CNullToInt(DBID) == 0)
            {
                if (customerID > 0)
                {
                    dt3 = GetSubCustomerID(customerID);
                    if (dt3.Rows.Count > 0)
                    {
                        customerID = BelleRia.Base.PublicFuction.CNullToInt64(dt3.Rows[0]["SubCustomerInfoID"]);
                        DBID = BelleRia.Base.PublicFuction.CNullToInt(dt3.Rows[0]["DBID"]).ToString();
                    }
                }
                if (houseID > 0)
                {
                    dt4 = GetSubHouseID(BelleRia.Base.PublicFuction.CNullToStr(houseID));
                    if (dt4.Rows.Count > 0)
                    {
                        houseID = BelleRia.Base.PublicFuction.CNullToInt64(dt4.Rows[0]["SubHouseID"]);
                        DBID = BelleRia.Base.PublicFuction.CNullToInt(dt4.Rows[0]["DBID"]).ToString();
                    }
                }
            }
            ParameterList pl = new ParameterList();
            // The IDs bound here are partition IDs whenever the mapping above succeeded, and
            // main-database IDs otherwise.
            pl.addParameter("@HouseID", SqlDbType.BigInt, 8, houseID);
            pl.addParameter("@CustomerID", SqlDbType.BigInt, 8, customerID);
            pl.addParameter("@ChargeItemID", SqlDbType.BigInt, 8, chargeItemID);
            pl.addParameter("@Balance", SqlDbType.Decimal, 14, balance);
            pl.addParameter("@Remark", SqlDbType.VarChar, 250, remark);
            pl.addParameter("@BillNo", SqlDbType.VarChar, 255, billNo);
            pl.addParameter("@HouseShortName", SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(houseShortName));
            pl.addParameter("@SquareTypeID", SqlDbType.Int, 0, BelleRia.Base.PublicFuction.CNullToInt(SquareTypeID));
            pl.addParameter("@PayBankName", SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(PayBankName));
            pl.addParameter("@PayBankNo", SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(PayBankNo));
            // The current user ID is passed through as it is, with no default of 1 as the other
            // methods use.
            pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, BelleRia.Ado.SystemUsers.UserID);
            pl.addParameter("@PayPosNo", System.Data.SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(PayPosNo));
            DataTable dt1 = new DataTable();
            ReturnCode rc = new ReturnCode();
            // With the flag at 0, the deposit is saved on the default connection with the IDs as
            // given.
            if (UsingDBAccess == 0)
            {
                rc = DataSource.RunProc("Charge_API_SavePrePayment", pl, dt1);
            }
            else
            {
                string dbConnStr = string.Empty;
                if (BelleRia.Base.PublicFuction.CNullToInt(DBID) > 0)
                {
                    dbConnStr = SubConnStringRouteByDBID(DBID);
                }
                // With routing on there is no main-database fallback: a missing DBID throws here.
                if (dbConnStr == "") throw new Exception("参数[分区数据库编号]未找到对应的分区数据库链接");
                SqlConnection conn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(dbConnStr));
                rc = DataSource.RunProc(conn, "Charge_API_SavePrePayment", pl, dt1);
            }

            // The ReturnCode is returned as the procedure produced it. Unlike the cancellation
            // methods, no error row is copied into Summary.
            return rc;
        }

        /// <summary>
        /// 按合同号取消缴费
        /// </summary>
        /// <param name="contractNo"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public ReturnCode ChargePayCancel(string contractNo, long userId)
        {
            // This cancels by contract number on the default connection only, recording the user
            // ID the caller gives.
            ParameterList pl = new ParameterList();
            pl.addParameter("@ContractNo", SqlDbType.VarChar, 100, contractNo);
            pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, userId);

            DataTable dt1 = new DataTable();
            ReturnCode rc = DataSource.RunProc("Charge_API_ChargeCancel", pl, dt1);
            // On a negative code, the first cell of the first result row becomes Summary, which
            // gives the caller the procedure's reason text.
            if (rc.Code < 0)
            {

                if (dt1 != null && dt1.Rows.Count > 0)
                {
                    rc.Summary = BelleRia.Base.PublicFuction.CNullToStr(dt1.Rows[0][0]);
                }
            }
            return rc;
        }

        /// <summary>
        /// 通过小区获得分区数据库链接
        /// </summary>
        /// <param name="precinctShortName"></param>
        /// <returns></returns>
        public string SubConnStringRoute(string precinctShortName)
        {
            // Lookups of partition routes always read the main database named in AppSettings
            // "ConnectionString". TOP 1 means that when a short name is mapped more than once, an
            // arbitrary mapping is used.
            string connectionString = BelleRia.Base.PublicFuction.Decrypt(ConfigurationSettings.AppSettings["ConnectionString"].ToString());
            SqlConnection cnn = new SqlConnection(connectionString);
            string ConnString = "";
            // The inner TOP 1 yields NULL when the short name has no row. DBID = NULL matches
            // nothing, so the outer query returns no rows and ConnString stays empty.
            string sql = @"SELECT ConnString FROM Wygl_System_SubConnConfig with(nolock)
                            WHERE DBID = (
	                            SELECT TOP 1 SubConnConfigID FROM Wygl_System_SubPrecinctConfig with(nolock) WHERE PrecinctShortName = @PrecinctShortName
                            )";
            DataTable dt = new DataTable();
            ParameterList pl = new ParameterList();
            pl.addParameter("@PrecinctShortName", System.Data.SqlDbType.VarChar, 500, precinctShortName);
            DataSource.Query(cnn, sql, pl, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                // The connection string is returned still encrypted. Callers decrypt it when they
                // build their SqlConnection.
                ConnString = PublicFuction.CNullToStr(dt.Rows[0]["ConnString"]);
            }
            return ConnString;
        }


        /// <summary>
        /// 通过小区获得DBID
        /// </summary>
        /// <param name="precinctShortName"></param>
        /// <returns></returns>
        public int SubDBIDRoute(string precinctShortName)
        {
            // This reads the main database named in AppSettings, as SubConnStringRoute does, and
            // uses the same subquery.
            string connectionString = BelleRia.Base.PublicFuction.Decrypt(ConfigurationSettings.AppSettings["ConnectionString"].ToString());
            SqlConnection cnn = new SqlConnection(connectionString);
            // Returns 0 when the short name has no mapping. Callers treat anything at or below 1
            // as the main database.
            int DBID = 0;
            string sql = @"SELECT DBID FROM Wygl_System_SubConnConfig  with(nolock)
                            WHERE DBID = (
	                            SELECT TOP 1 SubConnConfigID FROM Wygl_System_SubPrecinctConfig  with(nolock) WHERE PrecinctShortName = @PrecinctShortName
                            )";
            DataTable dt = new DataTable();
            ParameterList pl = new ParameterList();
            pl.addParameter("@PrecinctShortName", System.Data.SqlDbType.VarChar, 500, precinctShortName);
            DataSource.Query(cnn, sql, pl, dt);
            // The DBID comes from Wygl_System_SubConnConfig, not from the mapping table, so a
            // mapping that points at a missing connection row also yields 0.
            if (dt.Rows.Count > 0)
            {
                DBID = PublicFuction.CNullToInt(dt.Rows[0]["DBID"]);
            }
            return DBID;
        }

        /// <summary>
        /// 分区DBID获取分区数据库链接
        /// </summary>
        /// <param name="DBID"></param>
        /// <returns></returns>
        private string SubConnStringRouteByDBID(string DBID)
        {
            // Every routing by partition number in this class ends here. The lookup itself always
            // runs on the main database named in AppSettings.
            string connectionString = BelleRia.Base.PublicFuction.Decrypt(ConfigurationSettings.AppSettings["ConnectionString"].ToString());
            SqlConnection cnn = new SqlConnection(connectionString);
            string ConnString = "";
            string sql = @"SELECT ConnString FROM Wygl_System_SubConnConfig  with(nolock) WHERE DBID=@DBID";
            DataTable dt = new DataTable();
            ParameterList pl = new ParameterList();
            pl.addParameter("@DBID", System.Data.SqlDbType.Int, 0, DBID);
            DataSource.Query(cnn, sql, pl, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                ConnString = PublicFuction.CNullToStr(dt.Rows[0]["ConnString"]);
            }
            // Returns the encrypted string, or an empty string when no row has this DBID. Most
            // callers throw on the empty result.
            return ConnString;
        }
        #endregion

        #region 欠费缴费接口

        /// <summary>
        /// 查询收费标准接口
        /// </summary>
        /// <returns></returns>
        public DataTable QueryChargeItem(long HouseID, string HouseName, string PrecinctShortName, int TypeID, long UserID, int UsingDBAccess, string DBID,
           out int code)
        {
            // dbConnStr is declared up front because both partition branches below fill it.
            string dbConnStr = "";
            DataTable dt1;
            // Only the house is mapped here, and its DBID then selects the partition.
            if (UsingDBAccess > 0 && BelleRia.Base.PublicFuction.CNullToInt(DBID) == 0)
            {
                if (HouseID > 0)
                {
                    // The ID goes in as text. An unknown or deleted house makes GetSubHouseID
                    // throw, which ends the query.
                    dt1 = GetSubHouseID(HouseID.ToString());
                    if (dt1.Rows.Count > 0)
                    {
                        HouseID = BelleRia.Base.PublicFuction.CNullToInt64(dt1.Rows[0]["SubHouseID"]);
                        DBID = BelleRia.Base.PublicFuction.CNullToInt(dt1.Rows[0]["DBID"]).ToString();
                    }
                }
            }
            ParameterList pl = new ParameterList();
            pl.addParameter("@HouseID", SqlDbType.BigInt, 8, HouseID);
            pl.addParameter("@HouseName", SqlDbType.VarChar, 1000, HouseName);
            // UserID comes from the caller here instead of from the session.
            pl.addParameter("@UserID", SqlDbType.BigInt, 8, UserID);
            pl.addParameter("@TypeID", SqlDbType.Int, 0, TypeID);

            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            if (UsingDBAccess == 0)
            {
                rc = DataSource.RunProc("Charge_API_QueryChargeItem", pl, dt);
            }
            else
            {
                // In this method each partition branch runs the procedure itself instead of
                // sharing one call at the end.
                if (BelleRia.Base.PublicFuction.CNullToInt(DBID) > 0)
                {
                    dbConnStr = SubConnStringRouteByDBID(DBID);
                    if (dbConnStr == "") throw new Exception("参数[分区数据库编号]未找到对应的分区数据库链接");
                    SqlConnection conn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(dbConnStr));
                    rc = DataSource.RunProc(conn, "Charge_API_QueryChargeItem", pl, dt);
                }
                else
                {
                    // Only HouseName is used to derive the estate name here, because
                    // HouseShortName is not an input of this method.
                    if (!string.IsNullOrEmpty(PrecinctShortName))
                    {
                        if (HttpRuntime.Cache[PrecinctShortName] == null)
                        {
                            dbConnStr = SubConnStringRoute(PrecinctShortName);
                        }
                        else
                        {
                            dbConnStr = HttpRuntime.Cache[PrecinctShortName].ToString();
                        }

                        if (dbConnStr == "")
                        {
                            if (!string.IsNullOrEmpty(HouseName))
                            {
                                PrecinctShortName = HouseName.Split(',')[0].Replace("->", ",").Split(',')[0];
                            }

                            if (HttpRuntime.Cache[PrecinctShortName] == null)
                            {
                                dbConnStr = SubConnStringRoute(PrecinctShortName);
                            }
                            else
                            {
                                dbConnStr = HttpRuntime.Cache[PrecinctShortName].ToString();
                            }

                            if (dbConnStr == "")
                            {
                                // The message names the derived short name when HouseName was
                                // present, and the given one otherwise.
                                throw new Exception("项目简称:[" + PrecinctShortName + "]未找到对应的分区数据库链接");
                            }
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(HouseName))
                        {
                            PrecinctShortName = HouseName.Split(',')[0].Replace("->", ",").Split(',')[0];
                        }
                        // With no estate name at all, the query falls back to the main database,
                        // and code is set before the early return.
                        if (string.IsNullOrEmpty(PrecinctShortName))
                        {
                            rc = DataSource.RunProc("Charge_API_QueryChargeItem", pl, dt);
                            code = rc.Code;
                            return dt;
                        }
                        else
                        {
                            if (HttpRuntime.Cache[PrecinctShortName] == null)
                            {
                                dbConnStr = SubConnStringRoute(PrecinctShortName);
                            }
                            else
                            {
                                dbConnStr = HttpRuntime.Cache[PrecinctShortName].ToString();
                            }

                            if (dbConnStr == "")
                            {
                                throw new Exception("项目简称:[" + PrecinctShortName + "]未找到对应的分区数据库链接");
                            }
                        }
                    }
                    SqlConnection conn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(dbConnStr));
                    rc = DataSource.RunProc(conn, "Charge_API_QueryChargeItem", pl, dt);
                }
            }
            // code keeps the procedure's sign, and the table is returned whatever the code.
            code = rc.Code;
            return dt;
        }


        /// <summary>
        /// 查询收费标准接口 移动服务端
        /// </summary>
        /// <returns></returns>
        public DataTable QueryChargeItem(long HouseID, string HouseName, int TypeID, long UserID, string DBID, string LastSyncDateTime, string MainDataCode, int IsUsingDBAccess, out int code)
        {
            // dt stays empty when no partition connection is configured. In that case rc stays a
            // fresh ReturnCode, so code then holds its default.
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            string dbConnStr = "";
            // With the flag at 0, one query runs on the default connection with every filter,
            // including LastSyncDateTime and MainDataCode.
            if (IsUsingDBAccess == 0)
            {
                ParameterList pl = new ParameterList();
                pl.addParameter("@HouseID", SqlDbType.BigInt, 8, HouseID);
                pl.addParameter("@HouseName", SqlDbType.VarChar, 1000, HouseName);
                pl.addParameter("@UserID", SqlDbType.BigInt, 8, UserID);
                pl.addParameter("@TypeID", SqlDbType.Int, 0, TypeID);
                // The last sync time is passed as text, exactly as received.
                pl.addParameter("@LastSyncDateTime", SqlDbType.VarChar, 0, LastSyncDateTime);
                pl.addParameter("@MainDataCode", SqlDbType.VarChar, 0, MainDataCode);
                rc = DataSource.RunProc("Charge_API_QueryChargeItem", pl, dt);
            }
            else
            {
                // With no DBID, the query is run against every connection listed in parameter type
                // 90100585, except value 1. Each row is tagged with its source ID, and the rows
                // are merged.
                if (BelleRia.Base.PublicFuction.CNullToInt(DBID) == 0)
                {
                    // The connections come from System_ParamValue rows of type 90100585 in OrderID
                    // order, leaving out ParamValueID 1.
                    string sql = @"select ParamValueID,ParamValue from System_ParamValue with(nolock) where ParamTypeID = 90100585 and ParamValueID<>1" + " order by OrderID ";
                    DataTable dt1 = new DataTable();
                    DataSource.Query(sql, null, dt1);
                    if (dt1 != null && dt1.Rows.Count > 0)
                    {
                        for (int i = 0; i < dt1.Rows.Count; i++)
                        {
                            // The ParamValueID doubles as the SubDBConfigID tag that AddColumn
                            // writes into every row from this source.
                            int chargeBundleType = BelleRia.Base.PublicFuction.CNullToInt(dt1.Rows[i]["ParamValueID"]);
                            string dbConnStr1 = BelleRia.Base.PublicFuction.Decrypt(BelleRia.Base.PublicFuction.CNullToStr(dt1.Rows[i]["ParamValue"]));

                            ParameterList pl = new ParameterList();
                            pl.addParameter("@HouseID", SqlDbType.BigInt, 8, HouseID);
                            pl.addParameter("@HouseName", SqlDbType.VarChar, 1000, HouseName);
                            pl.addParameter("@UserID", SqlDbType.BigInt, 8, UserID);
                            pl.addParameter("@TypeID", SqlDbType.Int, 0, TypeID);
                            pl.addParameter("@LastSyncDateTime", SqlDbType.VarChar, 0, LastSyncDateTime);
                            pl.addParameter("@MainDataCode", SqlDbType.VarChar, 0, MainDataCode);
                            // rc is replaced on every pass, so only the code of the last source
                            // queried reaches the caller.
                            rc = new ReturnCode();
                            DataTable tempDt = new DataTable();
                            SqlConnection conn1 = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(dbConnStr1));
                            rc = DataSource.RunProc(conn1, "Charge_API_QueryChargeItem", pl, tempDt);
                            // The tag column is added before merging. Every table therefore has
                            // one more column than the procedure returns, and the column counts
                            // still line up.
                            AddColumn(tempDt, chargeBundleType);
                            // The first result becomes the base table, and later ones are appended
                            // only when their column count matches, so a partition whose schema
                            // differs is dropped without notice.
                            if (i == 0)
                            {
                                // Copy gives dt its own schema and rows, so later appends do not
                                // touch tempDt.
                                dt = tempDt.Copy();
                            }
                            else
                            {
                                UniteDataTable(tempDt, dt);
                            }
                        }
                    }
                }
                else
                {
                    // A given DBID limits the query to that one partition, and no tag column is
                    // added.
                    rc = new ReturnCode();
                    dbConnStr = SubConnStringRouteByDBID(DBID);
                    ParameterList pl = new ParameterList();
                    pl.addParameter("@HouseID", SqlDbType.BigInt, 8, HouseID);
                    pl.addParameter("@HouseName", SqlDbType.VarChar, 1000, HouseName);
                    pl.addParameter("@UserID", SqlDbType.BigInt, 8, UserID);
                    pl.addParameter("@TypeID", SqlDbType.Int, 0, TypeID);
                    pl.addParameter("@LastSyncDateTime", SqlDbType.VarChar, 0, LastSyncDateTime);
                    pl.addParameter("@MainDataCode", SqlDbType.VarChar, 0, MainDataCode);
                    // The empty check comes after the parameters are built but before any
                    // connection is made.
                    if (dbConnStr == "")
                    {
                        throw new Exception("参数[分区数据库编号]未找到对应的分区数据库链接");
                    }
                    SqlConnection conn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(dbConnStr));
                    rc = DataSource.RunProc(conn, "Charge_API_QueryChargeItem", pl, dt);
                }
            }
            code = rc.Code;
            return dt;

        }
        /// <summary>
        /// 添加列明
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="SubDBConfigID"></param>
        /// <returns></returns>
        public ReturnCode AddColumn(DataTable dt, long SubDBConfigID)
        {
            ReturnCode rc = new ReturnCode();
            // 100 marks success. -100 is set when adding or filling the column throws, for example
            // when the table already has a SubDBConfigID column, which DataColumnCollection
            // refuses.
            rc.Code = 100;
            try
            {
                long subDBConfigID = SubDBConfigID;
                //先给datatable增加栏位
                dt.Columns.Add("SubDBConfigID", typeof(long));
                //为栏位赋值
                foreach (DataRow dr in dt.Rows)
                {
                    dr["SubDBConfigID"] = subDBConfigID;
                }
            }
            catch (Exception)
            {
                rc.Code = -100;
            }
            // The caller in this class ignores this code.
            return rc;
        }

        /// <summary>
        /// 不同数据库结构用
        /// </summary>
        /// <param name="dtFrom"></param>
        /// <param name="dtTo"></param>
        public void UniteDataTable(DataTable dtFrom, DataTable dtTo)
        {
            int iRowCount = dtTo.Rows.Count;
            int jRowCount = dtFrom.Rows.Count;
            // Rows are copied by position, not by column name, and only when both tables have the
            // same column count. An empty source, or one with a different width, changes nothing.
            if (jRowCount > 0 && dtTo.Columns.Count == dtFrom.Columns.Count)
            {
                // One buffer is reused for every row, because Rows.Add copies the values into the
                // new row.
                object[] obj = new object[dtTo.Columns.Count];
                for (int it = 0; it < jRowCount; it++)
                {
                    // ItemArray builds a fresh array of the source row's values, which is copied
                    // into the buffer starting at index 0.
                    dtFrom.Rows[it].ItemArray.CopyTo(obj, 0);
                    dtTo.Rows.Add(obj);
                }
            }
        }


        /// <summary>
        /// 新增临时应收
        /// </summary>
        /// <returns></returns>
        public ReturnCode ChargePaymentTempAdd(long HouseID, long CustomerID, long ChargeID
            , string CalcStartDate, string CalcEndDate, decimal ChargeSum, string BillNumber, string Remark, int SquareTypeID, long UserID,
            int IsSplit, string CustomerName, long ServicesID, string houseShortName, string PayBankName, string PayBankNo, int UsingDBAccess, string DBID, string OperatorDate, string PayPosNo)
        {
            // dt3 and dt4 hold the customer and house mapping rows. The mapping sits outside the
            // try, so a missing house throws to the caller instead of becoming -999.
            DataTable dt3, dt4;
            if (UsingDBAccess > 0 && BelleRia.Base.PublicFuction.CNullToInt(DBID) == 0)
            {
                if (CustomerID > 0)
                {
                    dt3 = GetSubCustomerID(CustomerID);
                    if (dt3.Rows.Count > 0)
                    {
                        CustomerID = BelleRia.Base.PublicFuction.CNullToInt64(dt3.Rows[0]["SubCustomerInfoID"]);
                        DBID = BelleRia.Base.PublicFuction.CNullToInt(dt3.Rows[0]["DBID"]).ToString();
                    }
                }
                if (HouseID > 0)
                {
                    dt4 = GetSubHouseID(BelleRia.Base.PublicFuction.CNullToStr(HouseID));
                    if (dt4.Rows.Count > 0)
                    {
                        HouseID = BelleRia.Base.PublicFuction.CNullToInt64(dt4.Rows[0]["SubHouseID"]);
                        DBID = BelleRia.Base.PublicFuction.CNullToInt(dt4.Rows[0]["DBID"]).ToString();
                    }
                }
            }

            DataTable dt1 = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();
                pl.addParameter("@HouseID", SqlDbType.BigInt, 0, HouseID);
                pl.addParameter("@CustomerID", SqlDbType.BigInt, 0, CustomerID);
                pl.addParameter("@ChargeID", SqlDbType.BigInt, 0, ChargeID);
                // The due date is always today, whatever calculation dates are given.
                pl.addParameter("@ShouldChargeDate", SqlDbType.VarChar, 10, System.DateTime.Now.ToString("yyyy-MM-dd"));
                // An empty calculation start, end or operator date defaults to today as
                // yyyy-MM-dd. SquareTypeID 0 is sent as 1.
                pl.addParameter("@CalcStartDate", SqlDbType.VarChar, 10, (BelleRia.Base.PublicFuction.CNullToStr(CalcStartDate) == "") ? System.DateTime.Now.ToString("yyyy-MM-dd") : CalcStartDate);
                pl.addParameter("@CalcEndDate", SqlDbType.VarChar, 10, (BelleRia.Base.PublicFuction.CNullToStr(CalcEndDate) == "") ? System.DateTime.Now.ToString("yyyy-MM-dd") : CalcEndDate);
                pl.addParameter("@OperatorDate", SqlDbType.VarChar, 10, BelleRia.Base.PublicFuction.CNullToStr(OperatorDate) == "" ? System.DateTime.Now.ToString("yyyy-MM-dd") : BelleRia.Base.PublicFuction.CNullToStr(OperatorDate));
                // ChargeSum is bound as Money.
                pl.addParameter("@ChargeSum", SqlDbType.Money, 0, ChargeSum);
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, UserID);
                pl.addParameter("@BillNumber", SqlDbType.VarChar, 360, BillNumber);
                pl.addParameter("@SquareTypeID", SqlDbType.Int, 0, SquareTypeID == 0 ? 1 : SquareTypeID);
                pl.addParameter("@Remark", SqlDbType.VarChar, 360, Remark);
                pl.addParameter("@IsSplit", SqlDbType.Int, 0, IsSplit);
                pl.addParameter("@CustomerName", SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(CustomerName));
                pl.addParameter("@HouseShortName", SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(houseShortName));
                pl.addParameter("@PayBankName", SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(PayBankName));
                pl.addParameter("@PayBankNo", SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(PayBankNo));
                pl.addParameter("@ServicesID", SqlDbType.BigInt, 0, BelleRia.Base.PublicFuction.CNullToInt64(ServicesID));
                pl.addParameter("@PayPosNo", System.Data.SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(PayPosNo));
                // With the flag at 0, the temporary receivable is added on the default connection.
                if (UsingDBAccess == 0)
                {
                    rc = DataSource.RunProc("Charge_API_ChargePaymentTempAdd", pl, dt1);
                }
                else
                {
                    string dbConnStr = string.Empty;
                    if (BelleRia.Base.PublicFuction.CNullToInt(DBID) > 0)
                    {
                        dbConnStr = SubConnStringRouteByDBID(DBID);
                        if (dbConnStr == "") throw new Exception("参数[分区数据库编号]未找到对应的分区数据库链接");
                    }
                    SqlConnection conn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(dbConnStr));
                    rc = DataSource.RunProc(conn, "Charge_API_ChargePaymentTempAdd", pl, dt1);
                }
                // -1001 means an unknown charge standard and -1002 an unknown house. Both are
                // turned into messages, and every exception ends up as code -999 with a cleaned-up
                // Summary.
                if (rc.Code < 0)
                {
                    // Only -1001 and -1002 are turned into exceptions. Other negative codes stay
                    // in rc with whatever Summary RunProc left.
                    if (rc.Code == -1001)
                    {
                        throw new Exception("该收费标准在系统中不存在，请联系客服");
                    }
                    else if (rc.Code == -1002)
                    {
                        throw new Exception("该房号在系统中不存在，请联系客服");
                    }
                }
            }
            catch (Exception exp)
            {
                rc.Summary = new BelleRia.PublicFrame().GetReplacedMessage(exp.Message);
                rc.Code = -999;
            }
            // Errors inside the try come back through rc rather than as exceptions, so callers
            // must check rc.Code.
            return rc;
        }

        /// <summary>
        /// 新增临时应收
        /// </summary>
        /// <returns></returns>
        public DataTable ChargePaymentTempAdd(long HouseID, long CustomerID, long ChargeID
            , string CalcStartDate, string CalcEndDate, decimal ChargeSum, string BillNumber, string Remark, int SquareTypeID, long UserID,
            int IsOrder, int IsSplit, string CustomerName, long ServicesID, string houseShortName, int UsingDBAccess, string DBID, int IsTrans = 0, string PrecinctShortName = "")
        {
            // dt3 and dt4 hold the customer and house mapping rows.
            DataTable dt3, dt4;
            // IsTrans 1 comes from AddTempChargeDetail, where the IDs already belong to the
            // partition. The partition mapping is skipped, and the estate short name decides the
            // database.
            if (UsingDBAccess > 0 && BelleRia.Base.PublicFuction.CNullToInt(DBID) == 0 && IsTrans == 0)
            {
                if (CustomerID > 0)
                {
                    dt3 = GetSubCustomerID(CustomerID);
                    if (dt3.Rows.Count > 0)
                    {
                        CustomerID = BelleRia.Base.PublicFuction.CNullToInt64(dt3.Rows[0]["SubCustomerInfoID"]);
                        DBID = BelleRia.Base.PublicFuction.CNullToInt(dt3.Rows[0]["DBID"]).ToString();
                    }
                }
                if (HouseID > 0)
                {
                    dt4 = GetSubHouseID(BelleRia.Base.PublicFuction.CNullToStr(HouseID));
                    if (dt4.Rows.Count > 0)
                    {
                        HouseID = BelleRia.Base.PublicFuction.CNullToInt64(dt4.Rows[0]["SubHouseID"]);
                        DBID = BelleRia.Base.PublicFuction.CNullToInt(dt4.Rows[0]["DBID"]).ToString();
                    }
                }
            }
            string dbConnStr = "";
            // With IsTrans 1, the short name goes straight to SubConnStringRoute and skips
            // HttpRuntime.Cache.
            if (IsTrans == 1)
            {
                if (!string.IsNullOrEmpty(PrecinctShortName))
                {
                    // An empty short name leaves dbConnStr empty, so the call later falls through
                    // to the DBID rules.
                    dbConnStr = SubConnStringRoute(PrecinctShortName);
                }
            }

            DataTable dt1 = new DataTable();
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();
                pl.addParameter("@HouseID", SqlDbType.BigInt, 0, HouseID);
                pl.addParameter("@CustomerID", SqlDbType.BigInt, 0, CustomerID);
                pl.addParameter("@ChargeID", SqlDbType.BigInt, 0, ChargeID);
                pl.addParameter("@ShouldChargeDate", SqlDbType.VarChar, 10, System.DateTime.Now.ToString("yyyy-MM-dd"));
                pl.addParameter("@CalcStartDate", SqlDbType.VarChar, 10, (BelleRia.Base.PublicFuction.CNullToStr(CalcStartDate) == "") ? System.DateTime.Now.ToString("yyyy-MM-dd") : CalcStartDate);
                pl.addParameter("@CalcEndDate", SqlDbType.VarChar, 10, (BelleRia.Base.PublicFuction.CNullToStr(CalcEndDate) == "") ? System.DateTime.Now.ToString("yyyy-MM-dd") : CalcEndDate);
                // The operator date is always today in this overload, which has no parameter for
                // it.
                pl.addParameter("@OperatorDate", SqlDbType.VarChar, 10, System.DateTime.Now.ToString("yyyy-MM-dd"));
                pl.addParameter("@ChargeSum", SqlDbType.Money, 0, ChargeSum);
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, UserID);
                pl.addParameter("@BillNumber", SqlDbType.VarChar, 360, BillNumber);
                pl.addParameter("@SquareTypeID", SqlDbType.Int, 0, SquareTypeID == 0 ? 1 : SquareTypeID);
                pl.addParameter("@Remark", SqlDbType.VarChar, 360, Remark);
                // IsOrder is always sent as 1, whatever the caller passes in.
                pl.addParameter("@IsOrder", SqlDbType.Int, 0, 1);
                pl.addParameter("@IsSplit", SqlDbType.Int, 0, IsSplit);
                pl.addParameter("@CustomerName", SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(CustomerName));
                pl.addParameter("@HouseShortName", SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(houseShortName));
                pl.addParameter("@ServicesID", SqlDbType.BigInt, 0, BelleRia.Base.PublicFuction.CNullToInt64(ServicesID));
                // When IsTrans is 1 but the short name gave no connection, the call falls back to
                // the DBID rules below.
                if (IsTrans == 1 && !string.IsNullOrEmpty(dbConnStr))
                {
                    SqlConnection conn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(dbConnStr));
                    rc = DataSource.RunProc(conn, "Charge_API_ChargePaymentTempAdd", pl, dt1);
                }
                else if (UsingDBAccess == 0 || BelleRia.Base.PublicFuction.CNullToInt(DBID) == 0)
                {
                    rc = DataSource.RunProc("Charge_API_ChargePaymentTempAdd", pl, dt1);
                }
                else
                {
                    if (BelleRia.Base.PublicFuction.CNullToInt(DBID) > 0)
                    {
                        dbConnStr = SubConnStringRouteByDBID(DBID);
                        if (dbConnStr == "") throw new Exception("参数[分区数据库编号]未找到对应的分区数据库链接");
                        SqlConnection conn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(dbConnStr));
                        rc = DataSource.RunProc(conn, "Charge_API_ChargePaymentTempAdd", pl, dt1);
                    }

                }

                if (rc.Code < 0)
                {
                    if (rc.Code == -1001)
                    {
                        throw new Exception("该收费标准在系统中不存在，请联系客服");
                    }
                    else if (rc.Code == -1002)
                    {
                        throw new Exception("该房号在系统中不存在，请联系客服");
                    }
                }
            }
            catch (Exception exp)
            {
                rc.Summary = new BelleRia.PublicFrame().GetReplacedMessage(exp.Message);
                rc.Code = -999;
            }
            // Any negative code is thrown here with rc.Summary as the message. That includes codes
            // other than -1001 and -1002 that never reached the catch, so callers see a table only
            // on success.
            if (rc.Code < 0)
            {
                throw new Exception(rc.Summary);
            }
            // dt1 holds the procedure's rows. AddTempChargeDetail reads ChargeDetailIDList,
            // ShouldPay, DelayShouldPay and ShouldChargeDate from them.
            return dt1;
        }


        /// <summary>
        /// 查询临时应收
        /// </summary>
        /// <returns></returns>
        public DataTable ChargePaymentTempSearch(long houseID, long CustomerID, string StartDate, string EndDate, out int code)
        {
            // No partition routing applies here: the IDs are used as given on the default
            // connection.
            ParameterList pl = new ParameterList();
            pl.addParameter("@HouseID", SqlDbType.BigInt, 8, houseID);
            pl.addParameter("@CustomerID", SqlDbType.BigInt, 8, CustomerID);
            pl.addParameter("@StartDate", SqlDbType.VarChar, 10, BelleRia.Base.PublicFuction.CNullToStr(StartDate));
            pl.addParameter("@EndDate", SqlDbType.VarChar, 10, BelleRia.Base.PublicFuction.CNullToStr(EndDate));

            DataTable dt = new DataTable();
            ReturnCode rc = DataSource.RunProc("Charge_API_ChargePaymentTempSearch", pl, dt);
            // code keeps the procedure's sign.
            code = rc.Code;
            return dt;
        }

        /// <summary>
        /// 根据收费标准名称获取ChargeID
        /// </summary>
        /// <param name="ChargeName"></param>
        /// <returns></returns>
        public long GetChargeID(string ChargeName)
        {
            // Matches by exact name on the default connection. With duplicate names, the first
            // returned row supplies the ID.
            string sql = @"SELECT * FROM dbo.Wygl_Charge_ChargeStandard with (nolock)  where ChargeName=@ChargeName";
            ParameterList pl = new ParameterList();
            pl.addParameter("@ChargeName", SqlDbType.VarChar, 0, ChargeName);
            DataTable dt = new DataTable();
            DataSource.Query(sql, pl, dt);
            if (dt.Rows.Count > 0)
            {
                // The ID is read from the first matching row. 0 is returned when no row matches.
                return PublicFuction.CNullToInt64(dt.Rows[0]["ID"]);
            }
            return 0;
        }

        /// <summary>
        /// 判断收费标准编号是否存在
        /// </summary>
        /// <param name="ChargeID"></param>
        /// <returns></returns>
        public bool CheckChargeStandard(long ChargeID)
        {
            // ChargeID is a long, so concatenating it into the query can only produce digits.
            string sql = @"SELECT * FROM dbo.Wygl_Charge_ChargeStandard  with (nolock) where ID=" + ChargeID;
            DataTable dt = new DataTable();
            // True when at least one row has this ID. The query uses the default connection.
            DataSource.Query(sql, null, dt);
            if (dt.Rows.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 判断是否应收款
        /// </summary>
        /// <param name="ChargeItemID"></param>
        /// <returns></returns>
        public bool CheckChargeItem(long ChargeItemID)
        {
            // Checks Wygl_Charge_ChargeItem by ID on the default connection. Any matching row
            // makes the result true.
            string sql = @"SELECT * FROM dbo.Wygl_Charge_ChargeItem  with (nolock) where ID=" + ChargeItemID;
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);
            if (dt.Rows.Count > 0)
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// 查询订单缴费状态
        /// </summary>
        /// <param name="OrderNo"></param>
        /// <returns></returns>
        public DataTable ChargeOrderDetailSearch(long UserID, long ChargeDetailID, string OrderNo, string DBID, int UsingDBAccess, out int code)
        {
            // User ID, order number and detail ID are bound unchanged, with no ID mapping.
            ParameterList pl = new ParameterList();
            pl.addParameter("@UserID", SqlDbType.BigInt, 8, UserID);
            pl.addParameter("@OrderNo", SqlDbType.VarChar, 1000, OrderNo);
            pl.addParameter("@ChargeDetailID", SqlDbType.BigInt, 8, ChargeDetailID);
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            if (UsingDBAccess == 0)
            {
                rc = DataSource.RunProc("Charge_API_ChargeOrderDetailSearch", pl, dt);
            }
            else
            {
                string dbConnStr = string.Empty;
                if (BelleRia.Base.PublicFuction.CNullToInt(DBID) > 0)
                {
                    dbConnStr = SubConnStringRouteByDBID(DBID);
                    if (dbConnStr == "") throw new Exception("参数[分区数据库编号]未找到对应的分区数据库链接");
                }
                // With the flag on but no positive DBID, the search falls back to the main
                // database instead of throwing.
                if (dbConnStr != "")
                {
                    SqlConnection conn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(dbConnStr));
                    rc = DataSource.RunProc(conn, "Charge_API_ChargeOrderDetailSearch", pl, dt);
                }
                else
                {
                    rc = DataSource.RunProc("Charge_API_ChargeOrderDetailSearch", pl, dt);
                }
            }
            // code keeps the procedure's sign.
            code = rc.Code;
            return dt;
        }


        #region  返回商户订单号
        /// <summary>
        /// 添加订单
        /// </summary>
        /// <param name="PartnerAccount"></param>
        /// <param name="orderNo"></param>
        /// <param name="precinctShortName"></param>
        /// <param name="contractNos"></param>
        /// <param name="subjectName"></param>
        /// <param name="orderAddress"></param>
        /// <param name="orderAmount"></param>
        /// <param name="payType"></param>
        /// <param name="isUsingDBAccess"></param>
        /// <returns></returns>
        public ReturnCode AddOrder(string PartnerAccount, string orderNo, string precinctShortName, string contractNos, string subjectName, string orderAddress, decimal orderAmount, byte payType, int isUsingDBAccess)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@PrecinctShortName", SqlDbType.VarChar, 200, precinctShortName);
            pl.addParameter("@ContractNos", SqlDbType.VarChar, 0, contractNos);
            // The order number bound here is the same value that the payment methods later pass to
            // AddTempChargeDetail and to the batch procedure.
            pl.addParameter("@OrderNo", SqlDbType.VarChar, 100, orderNo);
            pl.addParameter("@SubjectName", SqlDbType.VarChar, 0, subjectName);
            pl.addParameter("@OrderAddress", SqlDbType.VarChar, 200, orderAddress);
            pl.addParameter("@OrderAmount", SqlDbType.Decimal, 20, orderAmount);
            // payType is a byte and is bound as TinyInt.
            pl.addParameter("@PayType", SqlDbType.TinyInt, 0, payType);
            pl.addParameter("@PartnerAccount", SqlDbType.VarChar, 1000, PartnerAccount);
            ReturnCode rc = new ReturnCode();
            // With the flag at 0, the order is added on the default connection without the
            // interval check.
            if (isUsingDBAccess == 0)
            {
                rc = DataSource.RunProc("Charge_API_AddOrder", pl);
            }
            else
            {
                string dbConnStr = string.Empty;

                DataTable tempDt = new DataTable();
                if (string.IsNullOrEmpty(precinctShortName))
                {
                    // An empty short name adds the order on the main database and returns at once,
                    // also without the interval check.
                    rc = DataSource.RunProc("Charge_API_AddOrder", pl, tempDt);
                    return rc;
                }
                else
                {
                    // A cache miss with no mapping throws its own message. The later empty check
                    // covers a cache entry that holds an empty string.
                    if (HttpRuntime.Cache[precinctShortName] == null)
                    {
                        dbConnStr = SubConnStringRoute(precinctShortName);
                        if (string.IsNullOrEmpty(dbConnStr))
                        {
                            throw new Exception("该项目简称为配置连接信息");
                        }
                    }
                    else
                    {
                        dbConnStr = HttpRuntime.Cache[precinctShortName].ToString();
                    }
                    if (dbConnStr == "") throw new Exception("参数[项目简称]未找到对应的分区数据库链接");
                }
                // The order-interval check runs only on the partition path. When parameter
                // 3035151015 is above 0 and a matching unpaid order was updated within that many
                // minutes, a new order is refused with the remaining wait. For example, 10 minutes
                // after 10:00 means refused until 10:10.
                SqlConnection conn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(dbConnStr));
                //限制订单设置判断
                string s = CheckOrder(contractNos, conn, 0);
                // An empty result means no unpaid order exists for these contracts, so the
                // interval test is skipped.
                if (s != "")
                {
                    string orderMinute = new BelleRia.Ado.SystemParamValue().getParamValue("3035151015", "1"); //设置订单数据产生间隔时间

                    if (BelleRia.Base.PublicFuction.CNullToInt(orderMinute) > 0)
                    {
                        if (BelleRia.Base.PublicFuction.CNullToDate(s).AddMinutes(BelleRia.Base.PublicFuction.CNullToInt(orderMinute)) > System.DateTime.Now)
                        {
                            TimeSpan ts = BelleRia.Base.PublicFuction.CNullToDate(s).AddMinutes(BelleRia.Base.PublicFuction.CNullToInt(orderMinute)) - System.DateTime.Now;
                            // TimeSpan.TotalMinutes is fractional; its Int64 conversion gives the
                            // whole number of minutes shown to the user.
                            string dtMinute = BelleRia.Base.PublicFuction.CNullToInt64(ts.TotalMinutes).ToString();
                            // The message reports when the earlier order was made, the configured
                            // interval and the minutes left.
                            throw new Exception("时间：" + s + "  已经产生了一笔支付订单,等待处理;系统设置生成订单间隔" + orderMinute + "分钟, 请在" + dtMinute + "分钟后再试");
                        }
                    }
                }

                // The ReturnCode comes from this procedure. The payment methods in this class that
                // call AddOrder ignore it.
                rc = DataSource.RunProc(conn, "Charge_API_AddOrder", pl, tempDt);
            }
            return rc;
        }


        /// <summary>
        /// 限制订单设置判断
        /// </summary>
        /// <param name="ContractNos"></param>
        /// <param name="conn"></param>
        /// <returns></returns>
        public string CheckOrder(string ContractNos, SqlConnection conn, int PayStatus)
        {
            // ContractNos is a comma-separated list split by f_splitstr. PayStatus selects which
            // records count, and AddOrder passes 0.
            ParameterList pl = new ParameterList();
            pl.addParameter("@ContractNos", System.Data.SqlDbType.VarChar, 1000, ContractNos);
            pl.addParameter("@PayStatus", System.Data.SqlDbType.Int, 8, PayStatus);

            // The temp table is created and dropped in the same batch, so the contract-number
            // split runs once for the join.
            string sql = @"  CREATE TABLE #tempContractNo(
	     ContractNo		VARCHAR(100)
  )
  INSERT INTO #tempContractNo(ContractNo)		
  select ContractNo from Wygl_Charge_Alipay where ContractNo in (
		SELECT  F1 FROM dbo.f_splitstr(@ContractNos,','))
  
  select top 1 UpdateDate from  Wygl_Charge_Alipay  a  with(nolock)
  inner join #tempContractNo c on a.ContractNo=c.ContractNo
   where OrderID>0 and PayStatus=@PayStatus
  
    DROP TABLE #tempContractNo 
";
            // A null conn means the default connection. AddOrder always passes a partition
            // connection.
            DataTable dt = new DataTable();
            if (conn == null)
            {
                // TOP 1 has no ORDER BY, so the query does not fix which matching record supplies
                // the UpdateDate.
                DataSource.Query(sql, pl, dt);
            }
            else
            {
                DataSource.Query(conn, sql, pl, dt);
            }

            if (dt.Rows.Count > 0)
            {
                // Returns the UpdateDate of a matching order as "yyyy-MM-dd HH:mm:ss", or "" when
                // there is none.
                return PublicFuction.CNullToDate(dt.Rows[0]["UpdateDate"]).ToString("yyyy-MM-dd HH:mm:ss");
            }
            return "";
        }



        /// <summary>
        /// 订单列表
        /// </summary>
        /// <param name="CustomerID"></param>
        /// <param name="HouseID"></param>
        /// <param name="StartDate"></param>
        /// <param name="EndDate"></param>
        /// <param name="OrderStatus"></param>
        /// <param name="IsUsingDBAccess"></param>
        /// <param name="PrecinctShortName"></param>
        /// <param name="HouseShortName"></param>
        /// <returns></returns>
        public DataTable ChargeOrderList(long RoomID, long HouseID, string CustomerID, string StartDate, string EndDate, int OrderStatus, int IsUsingDBAccess, string PrecinctShortName, string KeyWord, string HouseShortName, int DeviceType, int PageIndex, int PageSize)
        {
            // The filter set is built once. RoomID goes through the Int64 conversion, and
            // CustomerID is bound as text.
            ParameterList pl = new ParameterList();
            pl.addParameter("@RoomID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(RoomID));
            pl.addParameter("@HouseID", SqlDbType.BigInt, 0, HouseID);
            pl.addParameter("@CustomerID", SqlDbType.VarChar, 50, PublicFuction.CNullToStr(CustomerID));
            pl.addParameter("@StartDate", SqlDbType.VarChar, 10, StartDate);
            pl.addParameter("@EndDate", SqlDbType.VarChar, 10, EndDate);
            pl.addParameter("@PrecinctShortName", SqlDbType.VarChar, 500, PrecinctShortName);
            pl.addParameter("@HouseShortName", SqlDbType.VarChar, 1000, HouseShortName);
            pl.addParameter("@KeyWord", SqlDbType.VarChar, 500, KeyWord);
            pl.addParameter("@OrderStatus", SqlDbType.Int, 0, OrderStatus);
            pl.addParameter("@DeviceType", SqlDbType.Int, 0, DeviceType);
            pl.addParameter("@PageIndex", SqlDbType.Int, 0, PageIndex);
            pl.addParameter("@PageSize", SqlDbType.Int, 0, PageSize);
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            // With the flag at 0, the list comes from the default connection.
            if (IsUsingDBAccess == 0)
            {
                rc = DataSource.RunProc("Charge_API_ChargeOrderList", pl, dt);
            }
            else
            {
                string dbConnStr = string.Empty;
                // Routing uses the given short name, then the estate part of HouseShortName.
                // HouseName is not an input here.
                if (!string.IsNullOrEmpty(PrecinctShortName))
                {
                    if (HttpRuntime.Cache[PrecinctShortName] == null)
                    {
                        dbConnStr = SubConnStringRoute(PrecinctShortName);
                    }
                    else
                    {
                        dbConnStr = HttpRuntime.Cache[PrecinctShortName].ToString();
                    }

                    if (dbConnStr == "")
                    {
                        if (!string.IsNullOrEmpty(HouseShortName))
                        {
                            // Only the part before the first comma and before "->" is kept, as in
                            // QueryCharge.
                            PrecinctShortName = HouseShortName.Split(',')[0].Replace("->", ",").Split(',')[0];
                        }

                        if (HttpRuntime.Cache[PrecinctShortName] == null)
                        {
                            dbConnStr = SubConnStringRoute(PrecinctShortName);
                        }
                        else
                        {
                            dbConnStr = HttpRuntime.Cache[PrecinctShortName].ToString();
                        }

                        if (dbConnStr == "")
                        {
                            throw new Exception("项目简称:[" + PrecinctShortName + "]未找到对应的分区数据库链接");
                        }
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(HouseShortName))
                    {
                        PrecinctShortName = HouseShortName.Split(',')[0].Replace("->", ",").Split(',')[0];
                    }
                    // With no estate name at all, the list comes from the main database.
                    if (string.IsNullOrEmpty(PrecinctShortName))
                    {
                        rc = DataSource.RunProc("Charge_API_ChargeOrderList", pl, dt);
                        return dt;
                    }
                    else
                    {
                        if (HttpRuntime.Cache[PrecinctShortName] == null)
                        {
                            dbConnStr = SubConnStringRoute(PrecinctShortName);
                        }
                        else
                        {
                            dbConnStr = HttpRuntime.Cache[PrecinctShortName].ToString();
                        }

                        if (dbConnStr == "")
                        {
                            throw new Exception("项目简称:[" + PrecinctShortName + "]未找到对应的分区数据库链接");
                        }
                    }
                }

                SqlConnection conn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(dbConnStr));
                rc = DataSource.RunProc(conn, "Charge_API_ChargeOrderList", pl, dt);
            }
            // No code is reported, so callers see only the table.
            return dt;
        }


        /// <summary>
        /// 取消订单
        /// </summary>
        /// <param name="OrderNo"></param>
        /// <returns></returns>
        public ReturnCode ChargeOrderCancel(string OrderNo, string DBID, int UsingDBAccess)
        {
            DataTable dt1 = new DataTable();
            ReturnCode rc = new ReturnCode();
            ParameterList pl = new ParameterList();
            pl.addParameter("@OrderNo", SqlDbType.VarChar, 100, OrderNo);
            // With the flag at 0, the order is cancelled on the default connection, and on a
            // negative code the first cell of the error row goes into Summary.
            if (UsingDBAccess == 0)
            {
                rc = DataSource.RunProc("Charge_API_ChargeOrderCancel", pl, dt1);
                if (rc.Code < 0)
                {

                    if (dt1 != null && dt1.Rows.Count > 0)
                    {
                        rc.Summary = BelleRia.Base.PublicFuction.CNullToStr(dt1.Rows[0][0]);
                    }
                }
            }
            else
            {
                string dbConnStr = "";
                if (BelleRia.Base.PublicFuction.CNullToInt(DBID) > 0)
                {
                    dbConnStr = SubConnStringRouteByDBID(DBID);
                }
                // With the flag on, a DBID that is missing or has no connection row throws. There
                // is no main-database fallback.
                if (dbConnStr == "") throw new Exception("参数[分区数据库编号]未找到对应的分区数据库链接");
                SqlConnection conn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(dbConnStr));
                rc = DataSource.RunProc(conn, "Charge_API_ChargeOrderCancel", pl, dt1);
                if (rc.Code < 0)
                {

                    if (dt1 != null && dt1.Rows.Count > 0)
                    {
                        rc.Summary = BelleRia.Base.PublicFuction.CNullToStr(dt1.Rows[0][0]);
                    }
                }
            }

            return rc;
        }


        /// <summary>
        /// 退款
        /// </summary>
        /// <param name="OrderNo"></param>
        /// <returns></returns>
        public ReturnCode ChargePayCancel(string OrderNo)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@OrderNo", SqlDbType.VarChar, 100, OrderNo);
            // The user is fixed at 1, and only the default connection is used.
            pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, 1);

            DataTable dt1 = new DataTable();
            ReturnCode rc = DataSource.RunProc("Charge_API_ChargeCancel", pl, dt1);
            if (rc.Code < 0)
            {

                if (dt1 != null && dt1.Rows.Count > 0)
                {
                    rc.Summary = BelleRia.Base.PublicFuction.CNullToStr(dt1.Rows[0][0]);
                }
            }
            return rc;
        }


        /// <summary>
        /// 退款
        /// </summary>
        /// <param name="OrderNo"></param>
        /// <returns></returns>
        public ReturnCode ChargePayCancel(string OrderNo, int DBID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@OrderNo", SqlDbType.VarChar, 100, OrderNo);
            pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, 1);
            ReturnCode rc = new ReturnCode();
            DataTable dt1 = new DataTable();
            // DBID 1 and below mean the main database. Cancellation always runs as user 1.
            if (DBID > 1)
            {
                string dbConnStr = SubConnStringRouteByDBID(DBID.ToString());
                if (dbConnStr == "") throw new Exception("参数[分区数据库编号]未找到对应的分区数据库链接");
                SqlConnection conn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(dbConnStr));
                rc = DataSource.RunProc(conn, "Charge_API_ChargeCancel", pl, dt1);
            }
            else
            {
                rc = DataSource.RunProc("Charge_API_ChargeCancel", pl, dt1);
            }
            // A negative code copies the first cell of the error row into Summary, as in the other
            // cancellation methods.
            if (rc.Code < 0)
            {

                if (dt1 != null && dt1.Rows.Count > 0)
                {
                    rc.Summary = BelleRia.Base.PublicFuction.CNullToStr(dt1.Rows[0][0]);
                }
            }
            return rc;
        }
        #endregion


        #region 消息推送
        /// <summary>
        /// 消息推送
        /// </summary>
        public void MsgInsert(string PushMessageTitle, string PushMessageContent, string PushDate, long UserID)
        {
            try
            {
                ParameterList pl = new ParameterList();
                // The title is limited to 20 characters and the content to 500. Any failure,
                // including a message too long for these limits, is swallowed so alerting never
                // breaks the payment flow.
                pl.addParameter("@Title", SqlDbType.NVarChar, 20, PushMessageTitle);
                pl.addParameter("@Content", SqlDbType.NVarChar, 500, PushMessageContent);
                // The push date is sent as text in whatever format the caller built. The alerts in
                // this class use yyyy-MM-dd HH:mm:ss.
                pl.addParameter("@PushDate", SqlDbType.NVarChar, 500, PushDate);
                pl.addParameter("@UserID", SqlDbType.BigInt, 8, UserID);

                DataTable dt = new DataTable();
                // The procedure's result is not checked.
                ReturnCode rc = DataSource.RunProc("System_MobileMsgAdd", pl, dt);
            }
            catch (Exception)
            {
                
                
            }

        }
        #endregion

        /// <summary>
        /// 缴费开票
        /// </summary>
        /// <param name="OrderNo">订单号</param>
        /// <param name="ChargeDetailIDList"></param>
        /// <param name="ContractNo"></param>
        /// <param name="BillTitle"></param>
        /// <param name="CustomerTaxCode"></param>
        /// <param name="CustomerAddressPhone"></param>
        /// <param name="CustomerBankAccount"></param>
        /// <param name="KPRUserName"></param>
        /// <param name="FHRUserName"></param>
        /// <param name="BillRemark"></param>
        /// <returns></returns>
        public DataTable AppPrintBillNo(string OrderNo, string ChargeDetailIDList, string ContractNo, string BillTitle, string CustomerTaxCode,
              string CustomerAddressPhone, string CustomerBankAccount, string KPRUserName, string FHRUserName, string BillRemark
            , string DBID,out int code)
        {
            // Passes empty Email, Uid and ChargePaymentIDs to the full overload.
            return AppPrintBillNo(OrderNo, ChargeDetailIDList, ContractNo, BillTitle, CustomerTaxCode,
               CustomerAddressPhone, CustomerBankAccount, KPRUserName, FHRUserName, BillRemark
             ,  DBID, "", "",  "",out code);
        }

        /// <summary>
        /// 缴费开票
        /// </summary>
        /// <param name="OrderNo">订单号</param>
        /// <param name="ChargeDetailIDList"></param>
        /// <param name="ContractNo"></param>
        /// <param name="BillTitle"></param>
        /// <param name="CustomerTaxCode"></param>
        /// <param name="CustomerAddressPhone"></param>
        /// <param name="CustomerBankAccount"></param>
        /// <param name="KPRUserName"></param>
        /// <param name="FHRUserName"></param>
        /// <param name="BillRemark"></param>
        /// <returns></returns>
        public DataTable AppPrintBillNo(string OrderNo, string ChargeDetailIDList, string ContractNo, string BillTitle, string CustomerTaxCode,
              string CustomerAddressPhone, string CustomerBankAccount, string KPRUserName, string FHRUserName, string BillRemark
            , string DBID, string Email, string Uid, string ChargePaymentIDs, out int code)
        {
            // code is set to 100 and not changed afterwards. Every failure is reported by throwing
            // instead.
            code = 100;
            // chargeDealIds and chargeDealIdsNo collect payment IDs with and without a calculation
            // start date. They are declared here so that the catch block can clear the flag on
            // whatever IDs were gathered.
            string chargeDealIds = "";
            string chargeDealIdsNo = "";
            string houseShortName = "";
            DataTable dtOrder = new DataTable();
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            ReturnCode rcb = new ReturnCode();
            ParameterList paraW = new ParameterList();
           
            // The order is looked up by order number, detail IDs or payment IDs, all passed as
            // text.
            ParameterList paraO = new ParameterList();
            paraO.addParameter("@OrderNo", System.Data.SqlDbType.VarChar, 0, BelleRia.Base.PublicFuction.CNullToStr(OrderNo));
            paraO.addParameter("@ChargeDetailIDList", System.Data.SqlDbType.VarChar, 8000, BelleRia.Base.PublicFuction.CNullToStr(ChargeDetailIDList));
            paraO.addParameter("@ChargePaymentIDList", System.Data.SqlDbType.VarChar, 8000, BelleRia.Base.PublicFuction.CNullToStr(ChargePaymentIDs));
            try
            {
                // The variable named houseShortName holds the encrypted partition connection
                // string here. It is handed on later to GetChargePaymentByContractNo.
                if (BelleRia.Base.PublicFuction.CNullToInt(DBID) > 1)
                {
                    // A DBID above 1 routes to that partition. 1 or below uses the main database
                    // and leaves houseShortName empty.
                    houseShortName = SubConnStringRouteByDBID(DBID);
                    SqlConnection conn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(houseShortName));
                    // Order rows are read in the partition, while UpdateIsBillInput and
                    // GetIsBillInput run on the default connection.
                    rc = DataSource.RunProc(conn, "Charge_API_ChargeOrderDetailSearch", paraO, dtOrder);
                }
                else
                {
                    rc = DataSource.RunProc("Charge_API_ChargeOrderDetailSearch", paraO, dtOrder);
                }


                // Rows for the order lead to the per-order path. No rows lead to the
                // contract-number path below.
                if (dtOrder.Rows.Count > 0)
                {
                    // The first row's SKRUserName is passed to every invoice issued for this
                    // order.
                    string mainPruseName = BelleRia.Base.PublicFuction.CNullToStr(dtOrder.Rows[0]["SKRUserName"]);
                    // An empty FHRUserName or KPRUserName is filled from the first order row.
                    if (BelleRia.Base.PublicFuction.CNullToStr(FHRUserName) == "")
                    {
                        FHRUserName = BelleRia.Base.PublicFuction.CNullToStr(dtOrder.Rows[0]["FHRUserName"]);
                    }
                    if (BelleRia.Base.PublicFuction.CNullToStr(KPRUserName) == "")
                    {
                        KPRUserName = BelleRia.Base.PublicFuction.CNullToStr(dtOrder.Rows[0]["KPRUserName"]);
                    }

                    // The order counts as already invoiced when its first row has a BillNo or a
                    // DzID above 0.
                    if (BelleRia.Base.PublicFuction.CNullToStr(dtOrder.Rows[0]["BillNo"]) != "" || BelleRia.Base.PublicFuction.CNullToInt(dtOrder.Rows[0]["DzID"]) > 0)
                    {
                        throw new Exception("该订单已开票，请勿重复开票");
                    }
                    // An empty OrderNo is filled from the first row, so the single-invoice branch
                    // normally invoices under the order's own number.
                    if (BelleRia.Base.PublicFuction.CNullToStr(OrderNo) == "")
                    {
                        OrderNo = BelleRia.Base.PublicFuction.CNullToStr(dtOrder.Rows[0]["OrderNo"]);
                    }

                    // With parameter 303534055 set to 1, one invoice is issued per distinct tax
                    // rate, each under a new GUID-based number. Otherwise a single invoice is
                    // issued under the order number.
                    if (new BelleRia.Ado.SystemParamValue().getParamValue("303534055", "1") == "1")
                    {
                        // Rates are collected in first-seen order using decimal equality, so 0.06
                        // and 0.060 count as one rate.
                        List<decimal> listRate = new List<decimal>();
                        for (int i = 0; i < dtOrder.Rows.Count; i++)
                        {
                            decimal TaxRate = BelleRia.Base.PublicFuction.CNullToDec(dtOrder.Rows[i]["TaxRate"]);
                            if (!listRate.Contains(TaxRate))
                            {
                                listRate.Add(TaxRate);
                            }
                        }

                        // There is one pass per distinct rate, and both ID lists are reset at the
                        // start of each pass.
                        for (int i = 0; i < listRate.Count; i++)
                        {
                            chargeDealIds = "";
                            chargeDealIdsNo = "";
                            for (int j = 0; j < dtOrder.Rows.Count; j++)
                            {
                                // A row qualifies only when it has a positive ChargePaymentID,
                                // this rate, and IsCanBill 1.
                                if (BelleRia.Base.PublicFuction.CNullToInt64(dtOrder.Rows[j]["ChargePaymentID"]) > 0 && listRate[i] == BelleRia.Base.PublicFuction.CNullToDec(dtOrder.Rows[j]["TaxRate"])
                                    && BelleRia.Base.PublicFuction.CNullToInt(dtOrder.Rows[j]["IsCanBill"]) == 1)
                                {
                                    // Payments with a calculation start date are kept apart from
                                    // those without one. Only the first group is checked for
                                    // invoicing already in progress and then flagged.
                                    if (BelleRia.Base.PublicFuction.CNullToStr(dtOrder.Rows[j]["CalcStartDate"]) != "")
                                        chargeDealIds += BelleRia.Base.PublicFuction.CNullToStr(dtOrder.Rows[j]["ChargePaymentID"]) + ",";
                                    else
                                        chargeDealIdsNo += BelleRia.Base.PublicFuction.CNullToStr(dtOrder.Rows[j]["ChargePaymentID"]) + ",";
                                }
                            }
                            // A rate with no qualifying rows is skipped without error, whereas the
                            // single-invoice branch throws when nothing qualifies.
                            if (chargeDealIds.Length > 0 || chargeDealIdsNo.Length > 0)
                            {

                                if (chargeDealIds.Length > 0)
                                {
                                    // Drops the trailing comma, so "12,15," becomes "12,15".
                                    chargeDealIds = chargeDealIds.Substring(0, chargeDealIds.Length - 1);
                                    //检查是否正在开票中
                                    if (GetIsBillInput(chargeDealIds) == 1)
                                    {
                                        throw new Exception("正在开票中，请勿重复开票");
                                    }
                                }

                                if (chargeDealIdsNo.Length > 0)
                                {
                                    chargeDealIdsNo = chargeDealIdsNo.Substring(0, chargeDealIdsNo.Length - 1);
                                }
                                // IsBillInput is set to 1 before the invoice call and set back to
                                // 0 afterwards. That flag is what GetIsBillInput reads to refuse a
                                // second, concurrent request.
                                UpdateIsBillInput(chargeDealIds, 1);
                                // BillTax is built with the same customer data that
                                // DZFPBillInputSave receives.
                                BillTax bt = new BillTax(CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, BillRemark, BelleRia.Base.PublicFuction.CNullToStr(KPRUserName), BelleRia.Base.PublicFuction.CNullToStr(FHRUserName), mainPruseName, "");
                                string BillTitleType = "";
                                // Each rate gets its own GuidTo16String number. dt is overwritten
                                // on each pass, so only the last invoice's table is returned.
                                dt = bt.DZFPBillInputSave(GuidTo16String(), BillTitle, CustomerTaxCode,
                                    CustomerAddressPhone, CustomerBankAccount, BillRemark, chargeDealIds, chargeDealIdsNo, BelleRia.Base.PublicFuction.CNullToStr(KPRUserName), BelleRia.Base.PublicFuction.CNullToStr(FHRUserName), mainPruseName, "", "", 1, BelleRia.Base.PublicFuction.CNullToInt(DBID), Email, Uid, out BillTitleType);
                                // The flag is cleared on the dated IDs, the same set that was
                                // flagged before the call.
                                UpdateIsBillInput(chargeDealIds, 0);
                            }
                        }
                    }
                    else
                    {
                        // A single invoice covers every qualifying row, whatever its rate.
                        for (int j = 0; j < dtOrder.Rows.Count; j++)
                        {
                            if (BelleRia.Base.PublicFuction.CNullToInt64(dtOrder.Rows[j]["ChargePaymentID"]) > 0 && BelleRia.Base.PublicFuction.CNullToInt(dtOrder.Rows[j]["IsCanBill"]) == 1)
                            {
                                if (BelleRia.Base.PublicFuction.CNullToStr(dtOrder.Rows[j]["CalcStartDate"]) != "")
                                    chargeDealIds += BelleRia.Base.PublicFuction.CNullToStr(dtOrder.Rows[j]["ChargePaymentID"]) + ",";
                                else
                                    chargeDealIdsNo += BelleRia.Base.PublicFuction.CNullToStr(dtOrder.Rows[j]["ChargePaymentID"]) + ",";
                            }
                        }

                        if (chargeDealIds.Length > 0 || chargeDealIdsNo.Length > 0)
                        {

                            if (chargeDealIds.Length > 0)
                            {
                                chargeDealIds = chargeDealIds.Substring(0, chargeDealIds.Length - 1);
                                //检查是否正在开票中
                                if (GetIsBillInput(chargeDealIds) == 1)
                                {
                                    throw new Exception("正在开票中，请勿重复开票");
                                }
                            }

                            if (chargeDealIdsNo.Length > 0)
                            {
                                chargeDealIdsNo = chargeDealIdsNo.Substring(0, chargeDealIdsNo.Length - 1);
                            }
                            UpdateIsBillInput(chargeDealIds, 1);

                            // This applies only when both the caller and the first order row gave
                            // no order number.
                            if (BelleRia.Base.PublicFuction.CNullToStr(OrderNo) == "")
                            {
                                OrderNo = GuidTo16String();
                            }

                            BillTax bt = new BillTax(CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, BillRemark, BelleRia.Base.PublicFuction.CNullToStr(KPRUserName), BelleRia.Base.PublicFuction.CNullToStr(FHRUserName), mainPruseName, "");
                            string BillTitleType = "";
                            // Here the invoice number is the order number, not a new GUID-based
                            // value.
                            dt = bt.DZFPBillInputSave(OrderNo, BillTitle, CustomerTaxCode,
                                CustomerAddressPhone, CustomerBankAccount, BillRemark, chargeDealIds, chargeDealIdsNo, BelleRia.Base.PublicFuction.CNullToStr(KPRUserName), BelleRia.Base.PublicFuction.CNullToStr(FHRUserName), mainPruseName, "", "", 1, BelleRia.Base.PublicFuction.CNullToInt(DBID), Email, Uid, out BillTitleType);
                            UpdateIsBillInput(chargeDealIds, 0);
                        }
                        else
                        {
                            throw new Exception("该订单在系统中未关联明细缴款数据");
                        }
                    }
                }
                else
                {
                    // With no order rows, payments are found by contract number. houseShortName
                    // holds the encrypted partition string, or is empty for the main database.
                    chargeDealIds = GetChargePaymentByContractNo(ContractNo, houseShortName, 1);
                    if (chargeDealIds.Length > 0)
                    {
                        //检查是否正在开票中
                        if (GetIsBillInput(chargeDealIds) == 1)
                        {
                            throw new Exception("正在开票中，请勿重复开票");
                        }
                        if (chargeDealIdsNo.Length > 0)
                        {
                            chargeDealIdsNo = chargeDealIdsNo.Substring(0, chargeDealIdsNo.Length - 1);
                        }
                        UpdateIsBillInput(chargeDealIds, 1);
                        // This path has no order row, so an empty payee name is passed.
                        BillTax bt = new BillTax(CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, BillRemark, BelleRia.Base.PublicFuction.CNullToStr(KPRUserName), BelleRia.Base.PublicFuction.CNullToStr(FHRUserName), "", "");
                        string BillTitleType = "";
                        // A new GuidTo16String number identifies this contract-based invoice.
                        dt = bt.DZFPBillInputSave(GuidTo16String(), BillTitle, CustomerTaxCode,
                            CustomerAddressPhone, CustomerBankAccount, BillRemark, chargeDealIds, chargeDealIdsNo, BelleRia.Base.PublicFuction.CNullToStr(KPRUserName), BelleRia.Base.PublicFuction.CNullToStr(FHRUserName), "", "", "", 1, BelleRia.Base.PublicFuction.CNullToInt(DBID), Email, Uid, out BillTitleType);
                        UpdateIsBillInput(chargeDealIds, 0);
                    }
                    else
                    {
                            throw new Exception("该订单在系统中未关联明细缴款数据");
                    }
                }
            }
            catch (Exception exp)
            {
                // The in-progress flag is cleared on any error before the exception is rethrown.
                // Only the message is kept, not the original exception.
                UpdateIsBillInput(chargeDealIds, 0);
                throw new Exception(exp.Message);
            }
            return dt;
        }

        /// <summary>
        /// 判断订单是否已经预计缴费
        /// </summary>
        /// <param name="chargeDetailIds"></param>
        /// <returns></returns>
        public bool IsOrderRelation(string chargeDetailIds)
        {
            bool ischeck = true;
            string orderMinute = new BelleRia.Ado.SystemParamValue().getParamValue("3035151015", "1"); //设置订单数据产生间隔时间

            // Returns false when any of the details sits on an open order (status 0) created
            // within the configured interval. With no interval configured, the result is always
            // true.
            if (BelleRia.Base.PublicFuction.CNullToInt(orderMinute) > 0)
            {
                ParameterList pl = new ParameterList();
                pl.addParameter("@ChargeDetailIds", System.Data.SqlDbType.VarChar, 1000, chargeDetailIds);
                pl.addParameter("@Minutes", System.Data.SqlDbType.Int, 8, BelleRia.Base.PublicFuction.CNullToInt(orderMinute));
                // Joins orders to payment records and their detail relations. A detail counts as
                // held by an order only while that order is open and younger than the interval.
                string sql = @" select 1 from  wygl_charge_Orders o with(nolock)
  inner join Wygl_Charge_Alipay  a with(nolock) ON o.ID = a.OrderID
  inner join Wygl_Charge_AlipayRelation b with(nolock) ON  a.ID = b.AlipayID
  where o.OrderStatus=0 
  and  DATEADD(MINUTE,@Minutes,OrderTime)>GETDATE() 
  and  b.ChargeDetailID in (SELECT F1 FROM dbo.f_splitstr(@ChargeDetailIds,',')) ";

                DataTable dt = new DataTable();
                // The check runs on the default connection only.
                DataSource.Query(sql, pl, dt);
                if (dt.Rows.Count > 0)
                {
                    ischeck = false;
                }
            }
            return ischeck;
        }

        /// <summary>
        /// 支付宝收费 门禁卡
        /// </summary>
        /// <returns></returns>
        public string AlipayCharge(string OutTradeNo, long PrecinctId, string ContractNo, decimal PayAmount, string BillNo, string PayDate, string Remark, decimal PreAmount, string SquareTypeID, int IsUsingDBAccess, string PrecinctShortName, string ChargeDetailIDList, string DBID
            , string ChannelType, string TransId, string PayOrderId, decimal merchantFee, out string BankBillNo)
        {
            // This overload always runs the batch procedure with the card channel fields. It
            // creates no order, expands no temporary receivables, and does no retry or invoicing.
            ReturnCode rc = new ReturnCode();
            //支付
            BankBillNo = GuidTo16String();
            string sql = string.Empty;
            ParameterList pl = new ParameterList();
            pl.addParameter("@OutTradeNo", SqlDbType.VarChar, 100, OutTradeNo);
            pl.addParameter("@PrecinctId", System.Data.SqlDbType.BigInt, 8, PrecinctId);
            pl.addParameter("@ContractNo", SqlDbType.VarChar, 8000, ContractNo);
            pl.addParameter("@PayAmount", SqlDbType.VarChar, 20, PayAmount);
            pl.addParameter("@BillNo", SqlDbType.VarChar, 255, BillNo);
            pl.addParameter("@PayDate", SqlDbType.VarChar, 20, PayDate);
            pl.addParameter("@BankBillNo", SqlDbType.VarChar, 16, BankBillNo);
            pl.addParameter("@Remark", SqlDbType.VarChar, 250, Remark);
            pl.addParameter("@PreAmount", SqlDbType.Decimal, 20, PreAmount);
            pl.addParameter("@SquareTypeID", SqlDbType.VarChar, 20, string.IsNullOrEmpty(SquareTypeID) ? "99" : SquareTypeID);
            pl.addParameter("@ChargeDetailIDList", SqlDbType.VarChar, 8000, BelleRia.Base.PublicFuction.CNullToStr(ChargeDetailIDList));
            pl.addParameter("@ChannelType", SqlDbType.VarChar, 250, ChannelType);
            pl.addParameter("@TransId", SqlDbType.VarChar, 250, TransId);
            pl.addParameter("@PayOrderId", SqlDbType.VarChar, 250, PayOrderId);
            // The merchant fee is bound as Decimal.
            pl.addParameter("@MerchantFee", SqlDbType.Decimal, 250, merchantFee);
            // The session user is recorded, with 0 turned into 1.
            pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, BelleRia.Base.PublicFuction.CNullToInt64(BelleRia.Ado.SystemUsers.UserID) == 0 ? 1 : BelleRia.Base.PublicFuction.CNullToInt64(BelleRia.Ado.SystemUsers.UserID));
            DataTable dt1 = new DataTable();
            string zfsj = string.Empty;

            zfsj = "Charge_API_AlipayChargeBacth";

            if (IsUsingDBAccess == 0)
            {
                rc = DataSource.RunProc(zfsj, pl, dt1);
            }
            else
            {
                string dbConnStr = string.Empty;
                if (BelleRia.Base.PublicFuction.CNullToInt(DBID) > 0)
                {
                    dbConnStr = SubConnStringRouteByDBID(DBID);
                    if (dbConnStr == "") throw new Exception("参数[分区数据库编号]未找到对应的分区数据库链接");
                }
                else
                {
                    //小区简称来自电超缴费等APP小区简称为空的情况下  按照小区或者楼栋名查找
                    if (string.IsNullOrEmpty(PrecinctShortName))
                    {
                        //此处查询压缩订单
                        int tempDBID = SubDBIDRouteByOrderNo(OutTradeNo);
                        // SubDBIDRouteByOrderNo reads Wygl_Charge_SubOrders on the main database.
                        // An entry above 1 routes there, and anything else runs on the main
                        // database right away.
                        if (tempDBID > 1)
                        {
                            dbConnStr = SubConnStringRouteByDBID(tempDBID.ToString());
                            if (dbConnStr == "") throw new Exception("参数[分区数据库编号]未找到对应的分区数据库链接");
                        }
                        else
                        {
                            // This is a main-database run. dbConnStr stays empty, so the procedure
                            // is not repeated below.
                            rc = DataSource.RunProc(zfsj, pl, dt1);
                        }
                    }
                    else if (HttpRuntime.Cache[PrecinctShortName] == null) //Web缴费可以拿到小区简称
                    {
                        dbConnStr = SubConnStringRoute(PrecinctShortName);
                    }
                    else
                    {
                        dbConnStr = HttpRuntime.Cache[PrecinctShortName].ToString();
                    }
                    // As in the other overloads, the throw covers only a given short name.
                    if (dbConnStr == "" && !string.IsNullOrEmpty(PrecinctShortName)) throw new Exception("参数[项目简称]未找到对应的分区数据库链接");
                }
                if (dbConnStr != "")
                {
                    SqlConnection conn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(dbConnStr));
                    rc = DataSource.RunProc(conn, zfsj, pl, dt1);
                }
            }


            if (rc.Code < 0)
            {
                // The alert uses parameter-style labels and carries no reason text or attempt
                // count, unlike the other payment overloads.
                string temp =
                    "@OutTradeNo=" + OutTradeNo
                    + "@BillNo=" + BillNo
                    + "@ContractNo=" + ContractNo
                    + "@ChargeDetailIDList=" + ChargeDetailIDList
                    + "@code=" + rc.Code.ToString();
                long userIDW = new BelleRia.Ado.SystemUsers().GetUserIDByAccount("xsc");

                if (userIDW > 0)
                {
                    MsgInsert("移动支付销账失败预警", temp, System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), userIDW);
                }
            }
            // The sign is dropped here too, so success and failure share the same unsigned form.
            return Math.Abs(rc.Code).ToString();
        }


        /// <summary>
        ///判断当前小区是否存在开启开票业务分区
        /// </summary>
        /// <param name="PrecinctID"></param>
        /// <returns></returns>
        public bool IshavingDzBill(long PrecinctID)
        {
            bool isHave = false;
            // Always returns true, whatever the precinct.
            isHave = true;
            return isHave;
        }

        /// <summary>
        /// Returns the PrecinctID of one detail from a comma-separated ID list, or 0 when none
        /// match. The query reads the default connection, and TOP 1 without ORDER BY does not fix
        /// which detail is used.
        /// </summary>
        public long GetPrecinctID(string ChargeDetailID)
        {
            DataTable dt = new DataTable();
            ParameterList pl = new ParameterList();
            pl.addParameter("@ChargeDetailID", System.Data.SqlDbType.VarChar, 8000, ChargeDetailID);
            string sql = @" select top 1  PrecinctID from Wygl_Charge_CustomerChargeDetail  with (nolock)  where ID in(SELECT F1 FROM dbo.f_splitstr(@ChargeDetailID,','))  ";
            DataSource.Query(sql, pl, dt);
            if (dt.Rows.Count > 0)
            {
                // Column 0 is the PrecinctID selected by the query.
                return BelleRia.Base.PublicFuction.CNullToInt64(dt.Rows[0][0]);
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Performs the same lookup over Wygl_Charge_ChargePayment for a comma-separated list of
        /// payment IDs.
        /// </summary>
        public long GetPrecinctID2(string ChargePaymentID)
        {
            DataTable dt = new DataTable();
            ParameterList pl = new ParameterList();
            pl.addParameter("@ChargePaymentID", System.Data.SqlDbType.VarChar, 8000, ChargePaymentID);
            string sql = @" select top 1  PrecinctID from Wygl_Charge_ChargePayment  with (nolock)  where ID in(SELECT F1 FROM dbo.f_splitstr(@ChargePaymentID,','))  ";
            DataSource.Query(sql, pl, dt);
            if (dt.Rows.Count > 0)
            {
                return BelleRia.Base.PublicFuction.CNullToInt64(dt.Rows[0][0]);
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Sets IsBillInput on every listed payment in one UPDATE on the default connection.
        /// AppPrintBillNo calls it with 1 before invoicing and with 0 after.
        /// </summary>
        public void UpdateIsBillInput(string ChargePaymentID, int IsBillInput)
        {
            DataTable dt = new DataTable();
            ParameterList pl = new ParameterList();
            pl.addParameter("@ChargePaymentID", System.Data.SqlDbType.VarChar, 8000, ChargePaymentID);
            pl.addParameter("@IsBillInput", System.Data.SqlDbType.Int, 0, IsBillInput);
            string sql = @" update Wygl_Charge_ChargePayment  set  IsBillInput=@IsBillInput  where ID in(SELECT F1 FROM dbo.f_splitstr(@ChargePaymentID,','))  ";
            // Execute's ReturnCode is not checked.
            DataSource.Execute(sql, pl);
        }

        public int GetIsBillInput(string ChargePaymentID)
        {
            int isBIllInput = 0;
            DataTable dt = new DataTable();
            ParameterList pl = new ParameterList();
            pl.addParameter("@ChargePaymentID", SqlDbType.VarChar, 8000, ChargePaymentID);
            // Returns 1 when any of the payments is flagged as being invoiced, or already has a
            // DzID. This covers both the in-progress and the finished case.
            string sql = @" select Max(isnull(IsBillInput,0)) as IsBillInput,max(DzID) DzID FROM Wygl_Charge_ChargePayment with (nolock)  where ID in(SELECT F1 FROM dbo.f_splitstr(@ChargePaymentID,','))  ";
            DataSource.Query(sql, pl, dt);
            if (dt.Rows.Count > 0)
            {
                // Column 0 is the highest IsBillInput, and a positive highest DzID in column 1
                // also gives 1. For payments with IsBillInput 0 and DzID 7, the result is 1.
                isBIllInput = BelleRia.Base.PublicFuction.CNullToInt(dt.Rows[0][0]);
                if (BelleRia.Base.PublicFuction.CNullToInt(dt.Rows[0][1]) > 0)
                {
                    isBIllInput = 1;
                }
            }
            return isBIllInput;
        }

        /// <summary>
        /// Maps main-database house or precinct IDs, given as one ID or a comma-separated list, to
        /// partition IDs and DBIDs. It reads the main database from AppSettings and ignores deleted
        /// rows.
        /// </summary>
        public DataTable GetSubHouseID(string HouseID)
        {
            DataTable dt = new DataTable();
            try
            {
                string connectionString = BelleRia.Base.PublicFuction.Decrypt(ConfigurationSettings.AppSettings["ConnectionString"].ToString());
                SqlConnection cnn = new SqlConnection(connectionString);
                string sql = @"SELECT SubHouseID,DBID FROM CRM_Houseinfo  with(nolock) WHERE isnull(isdelete,0)=0 and ID in (SELECT F1 FROM dbo.f_splitstr(@HouseID,',')) ";
                ParameterList pl = new ParameterList();
                pl.addParameter("@HouseID", System.Data.SqlDbType.VarChar, 0, HouseID);
                DataSource.Query(cnn, sql, pl, dt);
                // Throws when none of the IDs is a live row. Callers therefore never see an empty
                // table, only rows or an exception.
                if (dt.Rows.Count == 0)
                {
                    throw new Exception("该房号不存在，请联系管理员");
                }
            }
            catch (Exception exp)
            {
                // The rethrow keeps only the message, so callers see the same text but not the
                // original exception type.
                throw new Exception(exp.Message);
            }
            return dt;
        }


        /// <summary>
        /// Unlike GetSubHouseID, this does not filter deleted rows and returns an empty table
        /// instead of throwing when the customer is missing.
        /// </summary>
        public DataTable GetSubCustomerID(long CustomerID)
        {
            string connectionString = BelleRia.Base.PublicFuction.Decrypt(ConfigurationSettings.AppSettings["ConnectionString"].ToString());
            SqlConnection cnn = new SqlConnection(connectionString);
            string sql = @"SELECT SubCustomerInfoID,DBID FROM Wygl_Tenement_CustomerInfo  with(nolock) WHERE ID=@CustomerID ";
            ParameterList pl = new ParameterList();
            pl.addParameter("@CustomerID", System.Data.SqlDbType.BigInt, 0, CustomerID);
            DataTable dt = new DataTable();
            DataSource.Query(cnn, sql, pl, dt);
            return dt;
        }

        /// <summary>
        /// 调用开票接口
        /// </summary>
        /// <param name="OrderNo"></param>
        /// <param name="DBID"></param>
        /// <returns></returns>
        public void BillInputSave(string OrderNo, int DBID)
        {
            ReturnCode rc = new ReturnCode();
            ParameterList pl = new ParameterList();
            DataTable dt = new DataTable();
            string chargeDealIds = "";
            // An empty order number skips the lookup, which leaves chargeDealIds empty and the
            // method doing nothing.
            if (BelleRia.Base.PublicFuction.CNullToStr(OrderNo) != "")
            {
                // Only uninvoiced, uncancelled payments of paid records come back, so an order
                // that has already been invoiced yields an empty list.
                chargeDealIds = GetChargePaymentByOrderNo(OrderNo, DBID);
            }
            if (chargeDealIds != "")
            {
                string CustomerTaxCode = "";
                string CustomerAddressPhone = "";
                string CustomerBankAccount = "";
                string BillTitle = "";
                string MobilePhone = "";
                string BillRemark = "";
                pl.addParameter("@ChargePaymentID", System.Data.SqlDbType.VarChar, 0, chargeDealIds);
                // Gathers customer, house and precinct data for the payments. The phone comes from
                // Wygl_Tenement_IndividualInfo for CustomerKind 1 and from Wygl_Tenement_GroupInfo
                // otherwise.
                string sql = @"SELECT DISTINCT a.CustomerID, b.[CustomerName],c.[HouseName],a.PrecinctID,
 b.CustomerTaxCode,b.CustomerBankAccount,b.CustomerAddressPhone  
  ,CASE WHEN b.CustomerKind=1 THEN ISNULL(f.MobilePhone,'') ELSE ISNULL(gg.LinkPhone,'') END AS MobilePhone FROM [Wygl_Charge_ChargePayment] a with (nolock) 
LEFT JOIN [Wygl_Tenement_CustomerInfo] b  with (nolock) ON b.[ID] = a.[CustomerID]
LEFT JOIN [CRM_HouseInfo] c  with (nolock) ON c.[ID] = a.[HouseID]
 left join Wygl_Tenement_IndividualInfo f WITH(NOLOCK) on f.CustomerID =b.ID  left join dbo.Wygl_Tenement_GroupInfo gg WITH(NOLOCK) on gg.CustomerID = b.ID WHERE a.[ID] IN (SELECT F1 FROM dbo.f_splitstr(@ChargePaymentID,','))";

                DataTable dtHpIled = new DataTable();
                if (DBID > 1)
                {
                    string dbConnStr = SubConnStringRouteByDBID(DBID.ToString());
                    SqlConnection conn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(dbConnStr));
                    DataSource.Query(conn, sql, pl, dtHpIled);
                }
                else
                {
                    DataSource.Query(sql, pl, dtHpIled);
                }

                // Only the first row supplies the title and tax details, even when the DISTINCT
                // query returns rows for several customers.
                if (dtHpIled.Rows.Count > 0)
                {
                    BillTitle = BelleRia.Base.PublicFuction.CNullToStr(dtHpIled.Rows[0]["CustomerName"]);
                    CustomerTaxCode = BelleRia.Base.PublicFuction.CNullToStr(dtHpIled.Rows[0]["CustomerTaxCode"]);
                    CustomerAddressPhone = BelleRia.Base.PublicFuction.CNullToStr(dtHpIled.Rows[0]["CustomerAddressPhone"]);
                    CustomerBankAccount = BelleRia.Base.PublicFuction.CNullToStr(dtHpIled.Rows[0]["CustomerBankAccount"]);
                    MobilePhone = BelleRia.Base.PublicFuction.CNullToStr(dtHpIled.Rows[0]["MobilePhone"]);
                }

                //调用开票
                BillTax bt = new BillTax(CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, BillRemark, "", "", "", MobilePhone);
                string BillTitleType = "";
                // A new GuidTo16String number identifies the invoice. BillRemark and the names are
                // empty, and the customer's phone is passed both to the BillTax constructor and to
                // the call.
                dt = bt.DZFPBillInputSave(GuidTo16String(), BillTitle, CustomerTaxCode,
                    CustomerAddressPhone, CustomerBankAccount, BillRemark, chargeDealIds, "", "", "", "", MobilePhone, "", 1, DBID, out BillTitleType);
            }

        }

        /// <summary>
        /// 通过订单号获取未开票的缴款ID
        /// </summary>
        /// <param name="OrderNo"></param>
        /// <param name="DBID"></param>
        /// <returns></returns>
        public string GetChargePaymentByOrderNo(string OrderNo, int DBID)
        {
            DataTable dt = new DataTable();
            ParameterList pl = new ParameterList();
            pl.addParameter("@OrderNo", SqlDbType.VarChar, 0, OrderNo);
            // Concatenates, comma-separated, the IDs of uncancelled, uninvoiced payments with
            // subject 300100 that belong to paid (status 1) records of the order. "" means there
            // is nothing to invoice.
            string sql = @" select stuff((select ','+cast(ID as varchar(100)) from Wygl_Charge_ChargePayment  with (nolock)  where  SubjectCode='300100' and ChargeDetailID in(
 SELECT DISTINCT ChargeDetailID FROM Wygl_Charge_AlipayRelation  with (nolock)   WHERE AlipayID IN (
		SELECT ID FROM Wygl_Charge_Alipay with (nolock) WHERE OrderID in (select ID from Wygl_Charge_Orders with (nolock) where OrderNo=@OrderNo)   and PayStatus = 1)) and isnull(billno,'')='' and isnull(DzID,0)=0 and IsCanceled=0 FOR xml PATH('')), 1, 1, '') as ChargePaymentID ";
            // A DBID above 1 queries that partition. Otherwise the default connection is used.
            if (DBID > 1)
            {
                string dbConnStr = SubConnStringRouteByDBID(DBID.ToString());
                SqlConnection conn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(dbConnStr));
                DataSource.Query(conn, sql, pl, dt);
            }
            else
            {
                DataSource.Query(sql, pl, dt);
            }
            if (dt.Rows.Count > 0)
            {
                // STUFF strips the leading comma that the FOR XML concatenation starts with, so
                // IDs 12 and 15 come out as "12,15". With no match, the single row holds NULL.
                return BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[0][0]);
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// 部分小区不开启开票
        /// </summary>
        /// <param name="PrecinctShortName"></param>
        /// <param name="DBID"></param>
        /// <returns></returns>
        public int GetChargeIsInputBill(string PrecinctShortName, int DBID)
        {
            int IsInpuBill = 0;
            string sql = "";
            DataTable dt = new DataTable();
            ParameterList pl = new ParameterList();
            // An empty short name returns 0 without running a query.
            if (BelleRia.Base.PublicFuction.CNullToStr(PrecinctShortName) != "")
            {
                pl.addParameter("@PrecinctShortName", System.Data.SqlDbType.VarChar, 0, PrecinctShortName);
                // The estate is the CRM_HouseInfo row whose HouseShortName equals the precinct
                // short name. A NULL flag counts as 0.
                sql = @" select top 1 isnull(b.IsInputBill,0) from CRM_HouseInfo b with (nolock)  where b.HouseShortName=@PrecinctShortName ";
                if (DBID > 1)
                {
                    string dbConnStr = SubConnStringRouteByDBID(DBID.ToString());
                    if (dbConnStr == "") throw new Exception("参数[分区数据库编号]未找到对应的分区数据库链接");
                    SqlConnection conn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(dbConnStr));
                    DataSource.Query(conn, sql, pl, dt);
                }
                else
                {
                    DataSource.Query(sql, pl, dt);
                }
                if (dt.Rows.Count > 0)
                {
                    IsInpuBill = BelleRia.Base.PublicFuction.CNullToInt(dt.Rows[0][0]);
                }
            }
            return IsInpuBill;
        }

        /// <summary>
        /// 订单开票
        /// </summary>
        /// <param name="OrderNo"></param>
        /// <param name="DBID"></param>
        /// <returns></returns>
        public DataTable ChargeOrderBill(string OrderNo, int DBID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@OrderNo", SqlDbType.VarChar, 100, OrderNo);

            DataTable dt1 = new DataTable();
            // A DBID above 1 runs in the partition. The ReturnCode is discarded, and only the
            // table is returned.
            if (DBID > 1)
            {
                string dbConnStr = SubConnStringRouteByDBID(DBID.ToString());
                if (dbConnStr == "") throw new Exception("参数[分区数据库编号]未找到对应的分区数据库链接");
                SqlConnection conn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(dbConnStr));
                ReturnCode rc = DataSource.RunProc(conn, "Charge_API_ChargeOrderBill", pl, dt1);
            }
            else
            {
                ReturnCode rc = DataSource.RunProc("Charge_API_ChargeOrderBill", pl, dt1);
            }
            return dt1;
        }

        /// <summary>
        /// 票据信息置为无效
        /// </summary>
        /// <param name="BillNum"></param>
        /// <param name="BillCode"></param>
        /// <param name="BillType"></param>
        /// <param name="DBID"></param>
        /// <returns></returns>
        public string PaymentCorrectDZ(string BillNum, string BillCode, string BillType, int DBID)
        {
            DataTable dt1 = new DataTable();
            ParameterList pl = new ParameterList();

            // Payment and deposit IDs for the bill are read on the default connection, while the
            // bill data below follows DBID.
            string chargeDealIds = GetChargePaymentID(BillNum, BillCode, BillType);

            //预收
            string chargePreIds = GetChargePreID(BillNum, BillCode, BillType);

            string BillBillTitle = "";
            string remark = "";
            string NewBillTitle = "";
            string CustomerTaxCode = "";
            string CustomerAddressPhone = "";
            string CustomerBankAccount = "";
            pl.addParameter("@BillNum", SqlDbType.VarChar, 100, BillNum);
            pl.addParameter("@BillCode", SqlDbType.VarChar, 100, BillCode);
            pl.addParameter("@BillType", SqlDbType.VarChar, 10, BillType);
            string sql = @" select BillTitle,Remark,NewBillTitle,CustomerTaxCode,CustomerAddressPhone,CustomerBankAccount from Bill_BillUsed  with (nolock)  where BillNum=@BillNum and  BillCode=@BillCode and BillType=@BillType  ";

            if (DBID > 1)
            {
                string dbConnStr = SubConnStringRouteByDBID(DBID.ToString());
                if (dbConnStr == "") throw new Exception("参数[分区数据库编号]未找到对应的分区数据库链接");
                SqlConnection conn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(dbConnStr));
                DataSource.Query(conn, sql, pl, dt1);
            }
            else
            {
                DataSource.Query(sql, pl, dt1);
            }
            if (dt1.Rows.Count > 0)
            {
                BillBillTitle = BelleRia.Base.PublicFuction.CNullToStr(dt1.Rows[0]["BillTitle"]);
                // An empty NewBillTitle falls back to the original BillTitle.
                NewBillTitle = BelleRia.Base.PublicFuction.CNullToStr(dt1.Rows[0]["NewBillTitle"]) == "" ? BelleRia.Base.PublicFuction.CNullToStr(dt1.Rows[0]["BillTitle"]) : BelleRia.Base.PublicFuction.CNullToStr(dt1.Rows[0]["NewBillTitle"]);
                CustomerTaxCode = BelleRia.Base.PublicFuction.CNullToStr(dt1.Rows[0]["CustomerTaxCode"]);
                CustomerAddressPhone = BelleRia.Base.PublicFuction.CNullToStr(dt1.Rows[0]["CustomerAddressPhone"]);
                CustomerBankAccount = BelleRia.Base.PublicFuction.CNullToStr(dt1.Rows[0]["CustomerBankAccount"]);
            }
            BillTax bt = new BillTax(BillNum, BillCode, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount);
            // The call passes an empty remark, then 0 and an empty string after the customer
            // details, and returns PostDZFPBillInfo's string unchanged.
            return bt.PostDZFPBillInfo(BillNum, BillCode, BillBillTitle, remark, chargeDealIds, chargePreIds, NewBillTitle, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, 0, "", DBID);
        }

        /// <summary>
        /// 通过票据代码和发票号码获取应收款ID
        /// </summary>
        /// <param name="BillNum"></param>
        /// <param name="BillCode"></param>
        /// <param name="BillType"></param>
        /// <returns></returns>
        public string GetChargePaymentID(string BillNum, string BillCode, string BillType)
        {
            DataTable dt1 = new DataTable();
            ParameterList pl = new ParameterList();
            string chargeDealIds = "";
            pl.addParameter("@BillNum", SqlDbType.VarChar, 100, BillNum);
            pl.addParameter("@BillCode", SqlDbType.VarChar, 100, BillCode);
            pl.addParameter("@BillType", SqlDbType.VarChar, 10, BillType);
            // Uncancelled payments whose bill number, code and type match are joined into one
            // comma-separated list. @BillNum is compared with the BillNo column.
            string sql = @" select stuff((select ','+cast(ID as varchar(100)) from Wygl_Charge_ChargePayment  with (nolock)  where BillNo=@BillNum and  BillCode=@BillCode and BillType=@BillType and isnull(IsCanceled,0)=0 FOR xml PATH('')), 1, 1, '')  as ChargePaymentID ";
            DataSource.Query(sql, pl, dt1);
            if (dt1.Rows.Count > 0)
            {
                chargeDealIds = BelleRia.Base.PublicFuction.CNullToStr(dt1.Rows[0][0]);
            }
            return chargeDealIds;
        }

        /// <summary>
        /// 通过票据代码和发票号码获取预收款ID
        /// </summary>
        /// <param name="BillNum"></param>
        /// <param name="BillCode"></param>
        /// <param name="BillType"></param>
        /// <returns></returns>
        public string GetChargePreID(string BillNum, string BillCode, string BillType)
        {
            DataTable dt1 = new DataTable();
            ParameterList pl = new ParameterList();
            string chargeDealIds = "";
            pl.addParameter("@BillNum", SqlDbType.VarChar, 100, BillNum);
            pl.addParameter("@BillCode", SqlDbType.VarChar, 100, BillCode);
            pl.addParameter("@BillType", SqlDbType.VarChar, 10, BillType);
            // Performs the same concatenation over Wygl_Charge_PrePaymentDetail, whose column is
            // named BillNum.
            string sql = @" select stuff((select ','+cast(ID as varchar(100)) from Wygl_Charge_PrePaymentDetail  with (nolock)  where BillNum=@BillNum and  BillCode=@BillCode and BillType=@BillType and isnull(IsCanceled,0)=0 FOR xml PATH('')), 1, 1, '')  as ChargePaymentID ";
            DataSource.Query(sql, pl, dt1);
            if (dt1.Rows.Count > 0)
            {
                chargeDealIds = BelleRia.Base.PublicFuction.CNullToStr(dt1.Rows[0][0]);
            }
            return chargeDealIds;
        }

        /// <summary>
        /// 通过订单号获得DBID
        /// </summary>
        /// <param name="OrderNo"></param>
        /// <returns></returns>
        public int SubDBIDRouteByOrderNo(string OrderNo)
        {
            string connectionString = BelleRia.Base.PublicFuction.Decrypt(ConfigurationSettings.AppSettings["ConnectionString"].ToString());
            SqlConnection cnn = new SqlConnection(connectionString);
            // 0 means the order has no row in Wygl_Charge_SubOrders. Callers treat 1 or less as
            // the main database.
            int DBID = 0;
            string sql = @"SELECT DBID FROM Wygl_Charge_SubOrders  with(nolock) WHERE OrderNo = @OrderNo ";
            DataTable dt = new DataTable();
            ParameterList pl = new ParameterList();
            pl.addParameter("@OrderNo", System.Data.SqlDbType.VarChar, 500, OrderNo);
            DataSource.Query(cnn, sql, pl, dt);
            if (dt.Rows.Count > 0)
            {
                DBID = BelleRia.Base.PublicFuction.CNullToInt(dt.Rows[0]["DBID"]);
            }
            return DBID;
        }


        public long SubDBIDRouteByMainDataCode(string MainDataCode)
        {
            long DBID = 0;
            // An empty MainDataCode returns 0 without opening any database.
            if (BelleRia.Base.PublicFuction.CNullToStr(MainDataCode) == "")
            {
                return DBID;
            }
            // Databases are tried in the order GetDBAccessAll returns them, with one query each
            // until a match.
            DBAccess[] dbAccessAll =new DBAccessPageUrl().GetDBAccessAll();
            string ConnString = string.Empty;
            // The main database is skipped only when it has both the main connection string and ID
            // 1. The ID of the first database holding a live house with this MainDataCode is
            // returned, and 0 when none has one.
            foreach (DBAccess item in dbAccessAll)
            {
                ConnString = BelleRia.Base.PublicFuction.Decrypt(item.ConnStr);
                if (ConnString != BelleRia.Base.SysConfig.ConnectionString || item.DBAccessID > 1)
                {
                    SqlConnection cnn = new SqlConnection(ConnString);
                    if (GetDBIDByMainDataCode(MainDataCode, cnn) == 1)
                    {
                        // DBAccessID is returned as stored. It can therefore be 1 when database 1
                        // is listed under a connection string other than the main one.
                        return item.DBAccessID;
                    }
                }
            }
            return DBID;
        }

        /// <summary>
        /// 判断主数据编号是否存在于该数据库
        /// </summary>
        /// <param name="MainDataCode"></param>
        /// <param name="cnn"></param>
        /// <returns></returns>
        public int GetDBIDByMainDataCode(string MainDataCode, SqlConnection cnn)
        {
            // The result is 1 when a live house in the given database carries this MainDataCode,
            // and 0 otherwise. It is not a partition number.
            int DBID = 0;
            string sql = @"SELECT 1 FROM CRM_HouseInfo  with(nolock) WHERE MainDataCode = @MainDataCode and ISNULL(IsDelete,0)=0 ";
            DataTable dt = new DataTable();
            ParameterList pl = new ParameterList();
            pl.addParameter("@MainDataCode", System.Data.SqlDbType.VarChar, 1000, MainDataCode);
            DataSource.Query(cnn, sql, pl, dt);
            if (dt.Rows.Count > 0)
            {
                DBID = 1;
            }
            return DBID;
        }

        /// <summary>
        /// Collects uncancelled payments with subject 300100 for paid records of the given
        /// contracts. connString is an encrypted string, or empty for the default connection.
        /// </summary>
        public string GetChargePaymentByContractNo(string ContractNo, string connString, int IsInputBill)
        {
            DataTable dt = new DataTable();
            ParameterList pl = new ParameterList();
            pl.addParameter("@ContractNo", SqlDbType.VarChar, 0, ContractNo);
            string sql = @" select stuff((select ','+cast(ID as varchar(100)) from Wygl_Charge_ChargePayment  with (nolock)  where  SubjectCode='300100' and ChargeDetailID in(
 SELECT DISTINCT ChargeDetailID FROM Wygl_Charge_AlipayRelation  with (nolock)   WHERE AlipayID IN (
		SELECT ID FROM Wygl_Charge_Alipay with (nolock) WHERE ContractNo IN  (SELECT  F1 FROM dbo.f_splitstr(@ContractNo,',')) and PayStatus = 1)) ";
            // Only payments without a bill number or DzID are selected, when invoicing is the
            // purpose.
            if (IsInputBill == 1)
                sql += " and isnull(billno,'')='' and isnull(dzid,0)=0 ";
            // The closing clause is appended after the optional filter, so both variants end the
            // same way.
            sql += "  and IsCanceled=0 FOR xml PATH('')), 1, 1, '') as ChargePaymentID ";
            if (connString != "")
            {
                SqlConnection conn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(connString));
                DataSource.Query(conn, sql, pl, dt);
            }
            else
            {
                DataSource.Query(sql, pl, dt);
            }
            if (dt.Rows.Count > 0)
            {
                return BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[0][0]);
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Each input row holds a MainDataCode in column 0 and a meter reading ID in column 1. The
        /// result has one row per reading, with IsCreateBill 1 when a charge detail already exists
        /// for it.
        /// </summary>
        public DataTable CheckMeterCharge(DataTable checkChargeEntity, int IsUsingDBAccess, out string errorMsg)
        {
            // With the flag at 0, every reading is checked in one batch on the default connection.
            if (IsUsingDBAccess == 0)
            {
                StringBuilder sb = new StringBuilder();
                ParameterList pl = new ParameterList();
                for (int i = 0; i < checkChargeEntity.Rows.Count; i++)
                {
                    // Each meter reading ID becomes its own numbered parameter, and the per-row
                    // queries are joined with UNION ALL. The method assumes at least one row,
                    // since an empty batch would send an empty command.
                    string paramName = "@MeterDegreeID" + i;
                    // Column 1 of each row is the reading ID, bound as text under its own numbered
                    // name.
                    pl.addParameter(paramName, SqlDbType.VarChar, 0, BelleRia.Base.PublicFuction.CNullToStr(checkChargeEntity.Rows[i][1]));
                    if (i == checkChargeEntity.Rows.Count - 1)
                    {
                        // A reading counts as billed when a detail exists for its meter whose
                        // CalcEndDate equals the reading's CurrentReadDate. Two rows give "SELECT
                        // @MeterDegreeID0 ... UNION ALL SELECT @MeterDegreeID1 ...".
                        sb.AppendFormat("SELECT {0} AS MeterDegreeID,CASE WHEN COUNT(1) > 0 THEN 1 ELSE 0 END AS IsCreateBill FROM dbo.Wygl_Charge_CustomerChargeDetail WITH(NOLOCK) WHERE MeterID = (SELECT MeterID FROM Wygl_Charge_HouseMeterDegrees WITH(NOLOCK) WHERE OtherSystemDegreeID = {0}) AND CalcEndDate = (SELECT CurrentReadDate FROM Wygl_Charge_HouseMeterDegrees WITH(NOLOCK) WHERE OtherSystemDegreeID = {0}) ", paramName);
                    }
                    else
                    {
                        sb.AppendFormat("SELECT {0} AS MeterDegreeID,CASE WHEN COUNT(1) > 0 THEN 1 ELSE 0 END AS IsCreateBill FROM dbo.Wygl_Charge_CustomerChargeDetail WITH(NOLOCK) WHERE MeterID = (SELECT MeterID FROM Wygl_Charge_HouseMeterDegrees WITH(NOLOCK) WHERE OtherSystemDegreeID = {0}) AND CalcEndDate = (SELECT CurrentReadDate FROM Wygl_Charge_HouseMeterDegrees WITH(NOLOCK) WHERE OtherSystemDegreeID = {0}) UNION ALL ", paramName);
                    }
                }

                DataTable dtRes = new DataTable();
                DataSource.Query(sb.ToString(), pl, dtRes);
                errorMsg = "";
                return dtRes;

            }
            else
            {
                //存储检查表单
                List<WyglClass.Charge.Entity.CheckMeterChargeItem> checkMeterChargeItem = new List<Entity.CheckMeterChargeItem>();
                DataTable dtRes = new DataTable();

                //数据入检查表单
                for (int i = 0; i < checkChargeEntity.Rows.Count; i++)
                {
                    WyglClass.Charge.Entity.CheckMeterChargeItem t = new WyglClass.Charge.Entity.CheckMeterChargeItem();
                    t.MainDataCode = checkChargeEntity.Rows[i][0].ToString();
                    t.MeterDegreeID = checkChargeEntity.Rows[i][1].ToString();
                    // Each row's database is found separately, so a MainDataCode repeated across
                    // rows is searched once per row.
                    t.DBID = SubDBIDRouteByMainDataCode(t.MainDataCode).ToString();

                    // Every MainDataCode has to resolve to a partition before any query runs. The
                    // first one that fails stops the whole check with an error message.
                    if (PublicFuction.CNullToInt(t.DBID) == 0)
                    {
                        errorMsg = "未找到主数据编号所在数据库！";
                        // dtRes is still empty here, so the caller gets an empty table along with
                        // the message.
                        return dtRes;
                    }

                    checkMeterChargeItem.Add(t);
                }

                //主数据库不计算
                BelleRia.Base.DBAccess[] dbAccessArr = new BelleRia.Base.DBAccessPageUrl().GetDBAccessAll().Where(item => item.DBAccessID != 1).ToArray();
                // Database 1 is left out, so rows whose MainDataCode resolved to 1 are not checked
                // on this path.
                foreach (BelleRia.Base.DBAccess db in dbAccessArr)
                {
                    //分区inner join
                    List<WyglClass.Charge.Entity.CheckMeterChargeItem> subCheckMeterChargeItem = checkMeterChargeItem.Where(item => PublicFuction.CNullToInt(item.DBID) == db.DBAccessID).ToList();
                    // Rows are grouped by resolved DBID, and each partition gets its own batch and
                    // connection. The connection string is looked up even for partitions that have
                    // no rows.
                    string subDbConnString = SubConnStringRouteByDBID(db.DBAccessID.ToString());
                    SqlConnection subConn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(subDbConnString));
                    StringBuilder sb = new StringBuilder();
                    ParameterList subPl = new ParameterList();
                    DataTable dtSubCharge = new DataTable();
                    for (int i = 0; i < subCheckMeterChargeItem.Count; i++)
                    {
                        string paramName = "@MeterDegreeID" + i;
                        subPl.addParameter(paramName, SqlDbType.VarChar, 0, subCheckMeterChargeItem[i].MeterDegreeID);
                        if (i == subCheckMeterChargeItem.Count - 1)
                        {
                            sb.AppendFormat("SELECT {0} AS MeterDegreeID,CASE WHEN COUNT(1) > 0 THEN 1 ELSE 0 END AS IsCreateBill FROM dbo.Wygl_Charge_CustomerChargeDetail WITH(NOLOCK) WHERE MeterID = (SELECT MeterID FROM Wygl_Charge_HouseMeterDegrees WITH(NOLOCK) WHERE OtherSystemDegreeID = {0}) AND CalcEndDate = (SELECT CurrentReadDate FROM Wygl_Charge_HouseMeterDegrees WITH(NOLOCK) WHERE OtherSystemDegreeID = {0}) ", paramName);
                        }
                        else
                        {
                            sb.AppendFormat("SELECT {0} AS MeterDegreeID,CASE WHEN COUNT(1) > 0 THEN 1 ELSE 0 END AS IsCreateBill FROM dbo.Wygl_Charge_CustomerChargeDetail WITH(NOLOCK) WHERE MeterID = (SELECT MeterID FROM Wygl_Charge_HouseMeterDegrees WITH(NOLOCK) WHERE OtherSystemDegreeID = {0}) AND CalcEndDate = (SELECT CurrentReadDate FROM Wygl_Charge_HouseMeterDegrees WITH(NOLOCK) WHERE OtherSystemDegreeID = {0}) UNION ALL ", paramName);
                        }

                    }

                    // Partitions with no rows to check are skipped. The first partition that
                    // returns results sets the column layout for the merged table.
                    if (!string.IsNullOrEmpty(sb.ToString()))
                    {
                        DataSource.Query(subConn, sb.ToString(), subPl, dtSubCharge);

                        // Each SELECT aggregates with COUNT, so it yields exactly one row per
                        // reading. The first partition queried therefore always fills dtRes.
                        if (dtRes.Rows.Count == 0)
                        {
                            dtRes = dtSubCharge;
                        }
                        else
                        {
                            foreach (DataRow dr in dtSubCharge.Rows)
                            {
                                // Rows from later partitions are appended by position through
                                // ItemArray.
                                dtRes.Rows.Add(dr.ItemArray);
                            }
                        }
                    }

                }
                errorMsg = "";
                return dtRes;
            }
        }

        /// <summary>
        /// 新增临时应收
        /// </summary>
        /// <param name="OrderNo"></param>
        /// <param name="IsUsingDBAccess"></param>
        /// <param name="DBID"></param>
        public void AddTempChargeDetail(string OrderNo, int IsUsingDBAccess, string DBID, string PrecinctShortName)
        {
            // conn stays null unless partition routing finds a connection. Null means the default
            // connection for every command in this method.
            SqlConnection conn = null;
            if (IsUsingDBAccess != 0)
            {
                string dbConnStr = string.Empty;
                // A positive DBID picks the partition directly, and an unknown number throws.
                if (BelleRia.Base.PublicFuction.CNullToInt(DBID) > 0)
                {
                    dbConnStr = SubConnStringRouteByDBID(DBID);
                    if (dbConnStr == "") throw new Exception("参数[分区数据库编号]未找到对应的分区数据库链接");
                }
                else
                {
                    //小区简称来自电超缴费等APP小区简称为空的情况下  按照小区或者楼栋名查找
                    if (string.IsNullOrEmpty(PrecinctShortName))
                    {
                        //此处查询压缩订单
                        int tempDBID = SubDBIDRouteByOrderNo(OrderNo);
                        if (tempDBID > 1)
                        {
                            // The DBID found through the order is kept, so the per-row
                            // ChargePaymentTempAdd calls receive it as well.
                            DBID = tempDBID.ToString();
                            dbConnStr = SubConnStringRouteByDBID(tempDBID.ToString());
                            if (dbConnStr == "") throw new Exception("参数[订单号]未找到对应的分区数据库链接");
                        }
                    }
                    else if (HttpRuntime.Cache[PrecinctShortName] == null)//Web缴费可以拿到小区简称
                    {
                        dbConnStr = SubConnStringRoute(PrecinctShortName);
                        // An unmapped short name throws here, before the procedure runs.
                        if (dbConnStr == "") throw new Exception("参数[项目简称]未找到对应的分区数据库链接");
                    }
                    else
                    {
                        dbConnStr = HttpRuntime.Cache[PrecinctShortName].ToString();
                    }
                }
                if (!string.IsNullOrEmpty(dbConnStr))
                {
                    conn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(dbConnStr));
                }
            }
            ReturnCode rc = new ReturnCode();
            DataTable dt = new DataTable();
            ParameterList pl = new ParameterList();
            pl.addParameter("@OrderNo", SqlDbType.VarChar, 100, OrderNo);
            if (conn == null)
            {
                // Each returned row carries the order, payment-record and relation IDs plus the
                // data needed to create a receivable. Every column read below must be present.
                rc = DataSource.RunProc("Charge_API_AlipayChargeTemp", pl, dt);
            }
            else
            {

                rc = DataSource.RunProc(conn, "Charge_API_AlipayChargeTemp", pl, dt);
            }
            if (dt.Rows != null && dt.Rows.Count > 0)
            {

                // The value is not used further.
                string bundleID = GuidTo16String();
                // Each row becomes receivables through ChargePaymentTempAdd, run in the partition
                // that the row's short name maps to.
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    long OrderID = BelleRia.Base.PublicFuction.CNullToInt64(dt.Rows[i]["OrderID"]);
                    long AlipayRelationID = BelleRia.Base.PublicFuction.CNullToInt64(dt.Rows[i]["AlipayRelationID"]);
                    long AlipayID = BelleRia.Base.PublicFuction.CNullToInt64(dt.Rows[i]["AlipayID"]);
                    long PrecinctID = BelleRia.Base.PublicFuction.CNullToInt64(dt.Rows[i]["PrecinctID"]);
                    string precinctShortName = BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[i]["PrecinctShortName"]);
                    int PayType = BelleRia.Base.PublicFuction.CNullToInt(dt.Rows[i]["PayType"]);
                    long HouseID = BelleRia.Base.PublicFuction.CNullToInt64(dt.Rows[i]["HouseID"]);
                    long CustomerID = BelleRia.Base.PublicFuction.CNullToInt64(dt.Rows[i]["CustomerID"]);
                    decimal Balance = BelleRia.Base.PublicFuction.CNullToDec(dt.Rows[i]["Balance"]);
                    long ChargeID = BelleRia.Base.PublicFuction.CNullToInt64(dt.Rows[i]["ChargeID"]);
                    string CalcStartDate = BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[i]["CalcStartDate"]);
                    string CalcEndDate = BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[i]["CalcEndDate"]);
                    int IsSplit = BelleRia.Base.PublicFuction.CNullToInt(dt.Rows[i]["IsSplit"]);
                    string Remark = BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[i]["Remark"]);
                    long UserID = BelleRia.Base.PublicFuction.CNullToInt64(dt.Rows[i]["UserID"]);
                    // BillNumber, CustomerName and houseShortName are empty, SquareTypeID 0 is
                    // sent as 1, and ServicesID is 0; IsTrans 1 skips the ID mapping. A failure
                    // throws out of the loop, and rows handled before it keep their changes, since
                    // no transaction wraps them.
                    DataTable dt1 = ChargePaymentTempAdd(HouseID, CustomerID, ChargeID, CalcStartDate, CalcEndDate, Balance, "", Remark
                       , 0, UserID, 1, IsSplit, "", 0, "", IsUsingDBAccess, DBID, 1, precinctShortName);
                    if (dt1.Rows != null && dt1.Rows.Count > 0)
                    {
                        for (int j = 0; j < dt1.Rows.Count; j++)
                        {
                            string ChargeDetailIDList = BelleRia.Base.PublicFuction.CNullToStr(dt1.Rows[j]["ChargeDetailIDList"]);
                            // The contract number is CompanyID + detail ID list + "-1". For
                            // example, company 8 and detail "123" give "8123-1".
                            string ContractNo = BelleRia.Ado.SystemCompany.Company.CompanyID + ChargeDetailIDList + "-1";
                            decimal ShouldPay = BelleRia.Base.PublicFuction.CNullToDec(dt1.Rows[j]["ShouldPay"]);
                            decimal DelayShouldPay = BelleRia.Base.PublicFuction.CNullToDec(dt1.Rows[j]["DelayShouldPay"]);
                            string ShouldChargeDate = BelleRia.Base.PublicFuction.CNullToStr(dt1.Rows[j]["ShouldChargeDate"]);

                            string sqlAlipay = string.Empty;
                            // A fresh ParameterList is built for each detail, replacing the one
                            // used for the procedure call.
                            pl = new ParameterList();
                            pl.addParameter("@OrderID", System.Data.SqlDbType.BigInt, 0, OrderID);
                            pl.addParameter("@AlipayRelationID", System.Data.SqlDbType.BigInt, 0, AlipayRelationID);
                            pl.addParameter("@AlipayID", System.Data.SqlDbType.BigInt, 0, AlipayID);
                            pl.addParameter("@PrecinctID", System.Data.SqlDbType.BigInt, 0, PrecinctID);
                            pl.addParameter("@PrecinctShortName", System.Data.SqlDbType.VarChar, 200, precinctShortName);
                            pl.addParameter("@PayType", System.Data.SqlDbType.Int, 0, PayType);
                            pl.addParameter("@HouseID", System.Data.SqlDbType.BigInt, 0, HouseID);
                            pl.addParameter("@CustomerID", System.Data.SqlDbType.BigInt, 0, CustomerID);
                            pl.addParameter("@ChargeDetailID", System.Data.SqlDbType.VarChar, 100, ChargeDetailIDList);
                            pl.addParameter("@ContractNo", System.Data.SqlDbType.VarChar, 100, ContractNo);
                            // ShouldSum includes the late fee. For example, 100.00 plus 5.50 is
                            // sent as "105.50", and DelaySum as "5.50".
                            pl.addParameter("@ShouldSum", System.Data.SqlDbType.VarChar, 20, (ShouldPay + DelayShouldPay).ToString("0.00"));
                            pl.addParameter("@DelaySum", System.Data.SqlDbType.VarChar, 20, DelayShouldPay.ToString("0.00"));
                            pl.addParameter("@ShouldChargeDate", System.Data.SqlDbType.VarChar, 20, ShouldChargeDate);
                            // The first detail reuses the existing Alipay and relation rows. Each
                            // further detail gets a new Alipay row, whose relation row is linked
                            // through SCOPE_IDENTITY in the same batch.
                            if (j == 0)
                            {
                                sqlAlipay =
                                    " update Wygl_Charge_Alipay set ContractNo = @ContractNo, ShouldSum = @ShouldSum, DelaySum = @DelaySum where ID = @AlipayID; update Wygl_Charge_AlipayRelation set ChargeDetailID = @ChargeDetailID, ShouldChargeDate = @ShouldChargeDate where ID = @AlipayRelationID";
                            }
                            else
                            {
                                sqlAlipay =
                                     " insert into Wygl_Charge_Alipay(OrderID, PrecinctShortName, PayType, UpdateDate, HouseID, CustomerID, ContractNo, ShouldSum, DelaySum) select @OrderID, @PrecinctShortName, @PayType, GETDATE(), @HouseID, @CustomerID, @ContractNo, @ShouldSum, @DelaySum; insert into Wygl_Charge_AlipayRelation(AlipayID, PrecinctID, ChargeDetailID, ShouldChargeDate) select SCOPE_IDENTITY(), @PrecinctID, @ChargeDetailID, @ShouldChargeDate";
                            }
                            // The update or insert runs on the same connection as the procedure,
                            // or on the default one when conn is null.
                            if (conn == null)
                            {
                                rc = DataSource.Execute(sqlAlipay, pl);
                            }
                            else
                            {
                                rc = DataSource.Execute(conn, sqlAlipay, pl);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 查询阶梯收费规则
        /// </summary>
        /// <param name="precinctId">小区Id</param>
        /// <param name="dataType">对应收费标准的取费方式</param>
        /// <param name="chargeItemId"></param>
        /// <param name="dbId"></param>
        /// <param name="isUsingDBAccess"></param>
        /// <returns></returns>
        public DataTable GetRuleByHouse(long precinctId, int dataType, long chargeItemId, string dbId, int isUsingDBAccess)
        {
            // dt holds the precinct mapping row.
            DataTable dt;
            if (isUsingDBAccess > 0 && BelleRia.Base.PublicFuction.CNullToInt(dbId) == 0)
            {
                if (precinctId > 0)
                {
                    // Unlike QueryCharge, the precinct's DBID is taken here, so the precinct alone
                    // decides the partition.
                    dt = GetSubHouseID(BelleRia.Base.PublicFuction.CNullToStr(precinctId));
                    if (dt.Rows.Count > 0)
                    {
                        precinctId = BelleRia.Base.PublicFuction.CNullToInt64(dt.Rows[0]["SubHouseID"]);
                        dbId = BelleRia.Base.PublicFuction.CNullToInt(dt.Rows[0]["DBID"]).ToString();
                    }
                }
            }
            ParameterList pl = new ParameterList();
            pl.addParameter("@PrecinctID", SqlDbType.BigInt, 0, precinctId);
            pl.addParameter("@DataType", SqlDbType.Int, 0, dataType);
            pl.addParameter("@ChargeItemID", SqlDbType.BigInt, 0, chargeItemId);
            DataTable dtResult = new DataTable();
            ReturnCode rc = new ReturnCode();
            // A flag of 0, or a DBID still 0 after mapping, runs on the default connection.
            if (isUsingDBAccess == 0 || BelleRia.Base.PublicFuction.CNullToInt(dbId) == 0)
            {
                rc = DataSource.RunProc("Charge_API_GetRuleByHouse", pl, dtResult);
            }
            else
            {
                string dbConnStr = string.Empty;
                if (BelleRia.Base.PublicFuction.CNullToInt(dbId) > 0)
                {
                    dbConnStr = SubConnStringRouteByDBID(dbId);
                    if (dbConnStr == "") throw new Exception("参数[分区数据库编号]未找到对应的分区数据库链接");
                }
                SqlConnection conn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(dbConnStr));
                rc = DataSource.RunProc(conn, "Charge_API_GetRuleByHouse", pl, dtResult);
            }
            // The ReturnCode is not reported, and callers receive only the rules table.
            return dtResult;
        }
        #endregion
    }
}
