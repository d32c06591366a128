/*
 * Splits or reassigns a house's receivable rows in Wygl_Charge_CustomerChargeDetail between an
 * outgoing and an incoming customer when a house is sold, rented or moved into. The query methods
 * load the candidate bills. The Do* methods parse a '#'-separated TransferInfo string whose first
 * field is the effective date and whose later fields are '&'-separated per-bill entries. For each
 * bill, the effective date is compared with the bill's calculation period: the row is copied to a
 * backup table, re-dated or re-summed through Charge_Calc_UpdateChargeDetail, the other party's
 * part is inserted through Charge_Calc_AddChargeDetailForTransfer, and the backup row is then
 * linked to the newest bill and to the sale, rent or move-in record. Step results are folded with
 * KeepFailure, so any negative code makes the whole call return false.
 */
using System;
using System.Collections.Generic;
using System.Data;
using BelleRia;
using BelleRia.Ado;
using BelleRia.Base;
using System.Web;

namespace WyglClass.Charge
{
    /// <summary>
    /// The class keeps no fields. Each method builds its own ParameterList and DataTable, so calls
    /// share nothing but the database. The order that matters is the order of statements inside
    /// each transfer method.
    /// </summary>
    public class CustomerChargeTransfer
    {
        /// <summary>
        /// Empty constructor. No setup is needed before any method is called.
        /// </summary>
        public CustomerChargeTransfer()
        {
        }
        /// <summary>
        /// 查询房产的应收款
        /// </summary>
        /// <param name="HouseID">房产ID</param>
        /// <param name="CustomerID">客户ID</param>
        /// <returns></returns>
        public DataTable QueryGeneralCharge(string HouseID, string CustomerID)
        {
            // System parameter "3035211215" with default "1". When it is 1, items whose names
            // start with 空置房管理费 are left out of the list.
            int paramValue =                    PublicFuction.CNullToInt(new SystemParamValue().getParamValue("3035211215", "1"))            ;
            // Restricts the rows to checked bills (ischeck 1) of item types 1 and 2 that are not
            // pushed and whose IsPaid is not 2, for one house and one customer. The transfer
            // methods act only on IsPaid "0" (the 应收 case) and "1" (the 部分收清 case), so those are
            // the values that matter downstream.
            string wherestr = " where a.IsPush = 0 and f.ChargeItemTypeID in ('1','2') and a.IsPaid <> 2 and a.ischeck=1 and y.id= @HouseID and a.customerid=@ChargeCustomerID";
            if (paramValue == 1)
            {
                wherestr += " and f.ChargeItemName not like '空置房管理费%'";
            }
            // DoCustomerChargeTransferNew pairs TransferInfo entries with these rows purely by
            // position. This ordering, together with the tail added when the SQL is assembled,
            // must therefore match the order in which the transfer page loads its data. Changing
            // either one shifts which entry is applied to which bill.
            string orderBy = " order by  y.orderstr,a.chargeid,a.calcstartdate  ";//增加规定排序


            // The batch first runs a SELECT that only assigns a variable and so returns no result
            // set. The rows placed in the DataTable come from the second SELECT. IsBpm is 1 when
            // the bill appears in a discount flow that is not cancelled and has IsSubmitCheck 1 or
            // 3, and NULL otherwise. Table y is the bill's own house, while e is the house
            // recorded on the customer, returned as MainHouseName.
            string sql = " declare @CustomerID bigint \r\n"
                 + " select @CustomerID=b.id  from Wygl_Tenement_Sales a " //取得是否转让
                 + " left join Wygl_Tenement_CustomerInfo b on a.CustomerID = b.ID "
                 + " left join CRM_HouseInfo c on c.ID = a.BelongHouseID "
                 + " where a.HouseID =@HouseID and a.TenementStatus='1' "
                 + " select a.*,b.customername,e.HouseName MainHouseName,y.resid,c.chargename,y.HouseName ,d.MeterID MeterName, "
                 + " (SELECT 1"
                 + "            FROM Wygl_BPM_ShouldChargeDiscount aa with (nolock)"
                 + "            LEFT JOIN Wygl_BPM_ShouldChargeDiscountInfoDetail bb  with (nolock) ON aa.TaskID = bb.TaskID "
                 + "            WHERE aa.IsCanceled = 0 AND aa.IsSubmitCheck IN(1,3)"
                 + "            AND bb.ChargeDetailID=a.ID) as IsBpm "
                 + " from Wygl_Charge_CustomerChargeDetail a  with (nolock) \r\n"
                 + "left join wygl_tenement_customerinfo b  with (nolock) on a.customerid = b.id \r\n"
                 + "left join CRM_HouseInfo y  with (nolock) on a.HouseID = y.ID \r\n"
                 + "left join Wygl_Charge_ChargeStandard c  with (nolock) on a.ChargeID = c.ID \r\n"
                 + "left join Wygl_Charge_HouseMeter d  with (nolock) on  a.MeterID = d.ID \r\n"
                 + "left join CRM_HouseInfo e  with (nolock) on b.HouseID = e.ID \r\n"
                 + "left join Wygl_Charge_ChargeItem f  with (nolock) on f.id = c.ChargeItemID \r\n"
                 + wherestr
                 + orderBy + ",y.OrderID,d.MeterTypeID,d.OrderID";
            ParameterList parameterList = new ParameterList();
            // HouseID is bound as BigInt, so a non-numeric string fails when the parameter is
            // converted or the query runs. CustomerID is bound as text and compared with
            // a.customerid.
            parameterList.addParameter("@HouseID", SqlDbType.BigInt, 0, HouseID);
            parameterList.addParameter("@ChargeCustomerID", SqlDbType.VarChar, 0, CustomerID);
            DataTable result = new DataTable();
            // DataSource.Query fills the table passed in. The method hands back that table, and
            // the caller only sees the rows.
            ReturnCode returnCode = DataSource.Query(sql, parameterList, result);
            return result;
        }
        /// 查询租房的费用
        /// 增加客户为租房客户的条件（a.customerid <> @RentCustomerID ）
        public DataTable QueryHouseGeneralCharge(string HouseID,string RentCustomerID)
        {
            // Uses the same column list and joins as QueryGeneralCharge, including IsBpm, but has
            // no ORDER BY, so the row order is whatever the database returns. The WHERE clause is
            // appended as separate strings after the joins.
            string sql = @"select a.*,b.customername,e.HouseName MainHouseName,y.resid,c.chargename,y.HouseName ,d.MeterID MeterName 
,(SELECT 1
            FROM Wygl_BPM_ShouldChargeDiscount aa with (nolock)
            LEFT JOIN Wygl_BPM_ShouldChargeDiscountInfoDetail bb  with (nolock) ON aa.TaskID = bb.TaskID 
            WHERE aa.IsCanceled = 0 AND aa.IsSubmitCheck IN(1,3)
            AND bb.ChargeDetailID=a.ID) as IsBpm  from Wygl_Charge_CustomerChargeDetail a   with (nolock) 
     left join wygl_tenement_customerinfo b  with (nolock) on a.customerid = b.id 
     left join CRM_HouseInfo y  with (nolock) on a.HouseID = y.ID 
     left join Wygl_Charge_ChargeStandard c  with (nolock) on a.ChargeID = c.ID 
     left join Wygl_Charge_HouseMeter d  with (nolock) on  a.MeterID = d.ID 
     left join CRM_HouseInfo e  with (nolock) on b.HouseID = e.ID 
     left join Wygl_Charge_ChargeItem f  with (nolock) on f.id = c.ChargeItemID 
";
            // This selects every customer except the tenant. Rows with any frozen amount are left
            // out as well.
            sql += "where 1 = 1 and f.ChargeItemTypeID in ('1','2') and a.IsPaid <> 2 and a.ischeck=1 and y.id= @HouseID and a.customerid <>@RentCustomerID \r\n";
            //挂起的应收款不参与业主手续和租金的结转
            sql += " and isnull(a.FrozenChargeSum,0)=0 --不包括挂帐的 \r\n";
            int paramValue =                    PublicFuction.CNullToInt(new SystemParamValue().getParamValue("3035211215", "1"))            ;
            if (paramValue == 1)
            {
                sql += " and f.ChargeItemName not like '空置房管理费%'";
            }

            ParameterList parameterList = new ParameterList();
            parameterList.addParameter("@HouseID", SqlDbType.BigInt, 0, HouseID);
            // @RentCustomerID is used only in the a.customerid <> comparison. Rows whose
            // customerid is NULL are not returned, because that comparison is never true for NULL
            // in SQL.
            parameterList.addParameter("@RentCustomerID", SqlDbType.VarChar, 0, RentCustomerID);
            DataTable result = new DataTable();
            ReturnCode returnCode = DataSource.Query(sql, parameterList, result);
            return result;
        }
        /// <summary>
        /// 查询房产的应收款2
        /// </summary>
        /// <param name="HouseID">房产ID</param>
        /// <param name="NewCustomerID">客户ID</param>
        /// <returns></returns>
        public DataTable QueryGeneralCharge2(string HouseID, string NewCustomerID)
        {
            // Unlike QueryGeneralCharge, there is no customer filter, so bills of every customer
            // on the house are returned. The first extra condition drops rows whose unpaid amount
            // equals DelaySum exactly. The second keeps rows whose base amount still owed, after
            // frozen, paid and net late fees, is above zero. Example: actual 500, frozen 0, paid
            // 100, DelaySum 50, DelayDiscount 10 and DelayPaidSum 0 give 500 − 0 − 100 − 40 = 360,
            // so the row is kept. A NULL in any of these columns makes the arithmetic NULL and
            // leaves the row out.
            string wherestr = " where 1 = 1 and f.ChargeItemTypeID in ('1','2') and a.IsPaid <> 2 and a.ischeck=1 "
                        + " AND (ActualChargeSum-PaidChargeSum) <> DelaySum "
                        + " AND (ActualChargeSum - FrozenChargeSum - PaidChargeSum - (DelaySum - DelayDiscount - DelayPaidSum))>0 "
                        + " and y.id= @HouseID \r\n";
            int paramValue =                    PublicFuction.CNullToInt(new SystemParamValue().getParamValue("3035211215", "1"))            ;
            if (paramValue == 1)
            {
                wherestr += " and f.ChargeItemName not like '空置房管理费%'";
            }
            string orderBy = " order by  y.orderstr,a.chargeid,a.calcstartdate  ";//增加规定排序


            // This select returns no IsBpm column, unlike QueryGeneralCharge.
            // DoCustomerChargeTransfer2 checks the approval flows row by row instead.
            string sql = " declare @CustomerID bigint \r\n"
                 + " select @CustomerID=b.id  from Wygl_Tenement_Sales a " //取得是否转让
                 + " left join Wygl_Tenement_CustomerInfo b on a.CustomerID = b.ID "
                 + " left join CRM_HouseInfo c on c.ID = a.BelongHouseID "
                 + " where a.HouseID =@HouseID and a.TenementStatus='1' "
                 + " select a.*,b.customername,e.HouseName MainHouseName,y.resid,c.chargename,y.HouseName ,d.MeterID MeterName from Wygl_Charge_CustomerChargeDetail a  with (nolock) \r\n"
                 + "left join wygl_tenement_customerinfo b  with (nolock) on a.customerid = b.id \r\n"
                 + "left join CRM_HouseInfo y  with (nolock) on a.HouseID = y.ID \r\n"
                 + "left join Wygl_Charge_ChargeStandard c  with (nolock) on a.ChargeID = c.ID \r\n"
                 + "left join Wygl_Charge_HouseMeter d  with (nolock) on  a.MeterID = d.ID \r\n"
                 + "left join CRM_HouseInfo e  with (nolock) on b.HouseID = e.ID \r\n"
                 + "left join Wygl_Charge_ChargeItem f  with (nolock) on f.id = c.ChargeItemID \r\n"
                 + wherestr
                 + orderBy + ",y.OrderID,d.MeterTypeID,d.OrderID";
            // Only @HouseID is bound, because the SQL text references no customer parameter.
            ParameterList parameterList = new ParameterList();
            parameterList.addParameter("@HouseID", SqlDbType.BigInt, 0, HouseID);
            DataTable result = new DataTable();
            ReturnCode returnCode = DataSource.Query(sql, parameterList, result);
            return result;
        }
        //通过HouseID 和 CustomerID 查询应收款
        public DataTable QueryGeneralChargeForMoveIn(string HouseID, string CustomerID , string MoveInDate)
        {
            // Takes only item type 1 and does not join the meter table, so MeterName is absent
            // from the result. The rows are the given customer's bills on the house, ordered by
            // house order string, charge, start date and house OrderID.
            // DoCustomerChargeTransferForMoveIn pairs its TransferInfo entries with rows in this
            // order.
            string sql = " select a.*,b.customername,e.HouseName MainHouseName,y.resid,c.chargename,y.HouseName from Wygl_Charge_CustomerChargeDetail a  with (nolock) \r\n"
                 + "left join wygl_tenement_customerinfo b  with (nolock) on a.customerid = b.id \r\n"
                 + "left join CRM_HouseInfo y  with (nolock) on a.HouseID = y.ID \r\n"
                 + "left join Wygl_Charge_ChargeStandard c  with (nolock) on a.ChargeID = c.ID \r\n"
                 + "left join CRM_HouseInfo e  with (nolock) on b.HouseID = e.ID \r\n"
                 + "left join Wygl_Charge_ChargeItem f  with (nolock) on f.id = c.ChargeItemID \r\n"
                 + " where 1 = 1 and f.ChargeItemTypeID = '1' and a.IsPaid <> 2 and a.ischeck=1 and y.id= @HouseID and a.customerid=@CustomerID \r\n"
                 + " order by  y.orderstr,a.chargeid,a.calcstartdate  ,y.OrderID ";

            ParameterList parameterList = new ParameterList();
            // HouseID goes in as BigInt and CustomerID as text, the same bindings the other query
            // methods use.
            parameterList.addParameter("@HouseID", SqlDbType.BigInt, 0, HouseID);
            parameterList.addParameter("@CustomerID", SqlDbType.VarChar, 0, CustomerID);
            DataTable result = new DataTable();
            ReturnCode returnCode = DataSource.Query(sql, parameterList, result);
            return result;
        }
        /// <summary>
        /// 执行应收款结转
        /// </summary>
        /// <param name="HouseID">房产ID</param>
        /// <param name="OldCustomerID">退租客户ID</param>
        /// <param name="NewCustomerID">租房客户ID</param>
        /// <param name="TransferInfo">退租日期#是否结转&结转金额&应收款ID#是否结转&结转金额&应收款ID</param>
        /// <param name="Mode">类型 0:转让 1：租房</param>
        /// <returns>true:操作成功 false:操作失败</returns>
        public bool DoCustomerChargeTransfer(string HouseID, string OldCustomerID, string NewCustomerID, string TransferInfo, int Mode)
        {
            ReturnCode returnCode;
            DataTable dt;
            string TransferDate = "";
            // Only field 0 is read here. DateTime.Parse later must accept it, so a malformed date
            // throws on the first processed row rather than at this point.
            if (TransferInfo != null && TransferInfo.Length > 0)
            {
                TransferDate = TransferInfo.Split('#')[0];
            }

            // An empty date part falls back to today's date.
            if (TransferDate == null || TransferDate.Length == 0)
            {
                TransferDate = DateTime.Now.ToString("yyyy-MM-dd");
            }

            // 将应收款的变更信息TransferInfo解析成应收款ID及结转信息，存储在字典dict中
            string[] tranInfo = TransferInfo.Split('#');
            Dictionary<string, string> dict = new Dictionary<string, string>();
            // Index 0 is the date, so entries start at 1. Example: entries 0&0&101 and 1&150&102
            // after the date give dictionary keys 101 and 102, each mapped to its whole entry
            // string. An entry with fewer than three '&' parts throws IndexOutOfRangeException. An
            // empty field, such as one left by a trailing '#', is skipped.
            for (int i = 1; i <= tranInfo.Length - 1; i++)
            {
                if (!string.IsNullOrEmpty(tranInfo[i]))
                {
                    // The third '&' field of each entry is the bill ID. Only the first entry for a
                    // given ID is kept, and later duplicates are ignored.
                    if (!dict.ContainsKey(tranInfo[i].Split('&')[2]))
                    {
                        dict.Add(tranInfo[i].Split('&')[2], tranInfo[i]);
                    }
                }
            }
            // Starting at code 0 means that a run with no processed rows, or with only skipped
            // rows, reports success.
            returnCode = new ReturnCode();
            returnCode.Code = 0;
            // 查询当前房产的所有未结转的应收款
            dt = this.QueryGeneralCharge(HouseID, OldCustomerID);
            string sql = "";
            foreach (DataRow dataRow in dt.Rows)
            {
                // The row's ID string is the dictionary key, so IDs in TransferInfo must be
                // written exactly as the database ID's ToString form, with no padding or leading
                // zeros.
                string chargeDetailID = dataRow["ID"].ToString();
                // 判断当前应收款是否在结转信息中
                if (!dict.ContainsKey(chargeDetailID))
                {
                    continue;
                }
                // Each of these four checks runs its own query per bill. A bill in a discount
                // flow, in an unpaid remittance, or in an active modify or delay flow keeps its
                // current owner and values, and no backup is made for it.
                if (new ShouldChargeDiscount().IsInDiscountBPM(chargeDetailID))
                {
                    continue;
                }
                if (IsChargeInRemittingBank(chargeDetailID) == "1")
                {
                    continue;
                }
                if (GetInModifyBPM(chargeDetailID) != "")
                {
                    continue;
                }
                if (GetInDelayBPM(chargeDetailID) != "")
                {
                    continue;
                }
                // Names longer than 10 characters are cut to 6 characters plus "..." for the
                // edit-log remark.
                string CustomerName = dataRow["CustomerName"].ToString().Length > 10 ? dataRow["CustomerName"].ToString().Substring(0, 6) + "..." : dataRow["CustomerName"].ToString();
                string HouseName = dataRow["HouseName"].ToString();
                string ChargeName = dataRow["ChargeName"].ToString();
                // ShouldChargeDate goes to the procedures as yyyy-MM-dd, while the start and end
                // dates are written with dots as yyyy.MM.dd. Both forms are ten characters and fit
                // the VarChar(10) parameters of the add procedure.
                string ShouldChargeDate = Convert.ToDateTime(PublicFuction.CNullToDate(dataRow["ShouldChargeDate"].ToString())).ToString("yyyy-MM-dd");
                string CalcStartDate = Convert.ToDateTime(PublicFuction.CNullToDate(dataRow["CalcStartDate"].ToString())).ToString("yyyy.MM.dd");
                string CalcEndDate = Convert.ToDateTime(PublicFuction.CNullToDate(dataRow["CalcEndDate"].ToString())).ToString("yyyy.MM.dd");
                // These casts need non-null DateTime values. A DBNull start or end date throws
                // InvalidCastException here, even though the string forms were built through
                // CNullToDate.
                DateTime dtCalcStartDate = (DateTime)dataRow["CalcStartDate"];
                DateTime dtCalcEndDate = (DateTime)dataRow["CalcEndDate"];
                // The same transfer date is parsed again for every row. A date without a time
                // parses to midnight, which keeps the day comparisons and the day counts exact.
                DateTime dtTransferDate = DateTime.Parse(TransferDate);
                // Amount, Price, ActualChargeSum, Discount and PaidChargeSum stay as strings. The
                // money values are parsed with decimal.Parse where they are used, which throws
                // FormatException on the empty string a NULL column turns into.
                string Amount = dataRow["Amount"].ToString();
                string Price = dataRow["Price"].ToString();
                string ActualChargeSum = dataRow["ActualChargeSum"].ToString();
                string IsCheck = dataRow["IsCheck"].ToString();
                string CheckUserID = dataRow["CheckUserID"].ToString();
                string CheckDate = PublicFuction.CNullToDate(dataRow["CheckDate"]).ToString("yyyy-MM-dd");
                string Discount = dataRow["Discount"].ToString();
                string IsPaid = dataRow["IsPaid"].ToString();
                string ChargeItemID = dataRow["ChargeItemID"].ToString();
                string ChargeID = dataRow["ChargeID"].ToString();
                string ChargeSource = dataRow["ChargeSource"].ToString();
                string PaidChargeSum = dataRow["PaidChargeSum"].ToString();
                // Read through CNullToDec, so NULL counts as zero. Every branch in this method
                // requires the value to be zero or less.
                decimal FrozenChargeSum = PublicFuction.CNullToDec(dataRow["FrozenChargeSum"]);
                string IsClosing = "0";
                // Field 0 of the entry chooses between day proration ("0") and a fixed amount.
                // Field 1 is that amount, and it is parsed only where the fixed amount is actually
                // used, so a non-numeric amount throws only in those paths.
                IsClosing = dict[chargeDetailID].Split('&')[0];
                string _IsClosing = dict[chargeDetailID].Split('&')[1];
                // backUpID stays 0 for a row that enters no branch. It is set only by the backup
                // helper, and the link updates then use it to find the backup row.
                long backUpID = 0;
                // The split case needs the transfer date to fall strictly inside the period. A
                // transfer on the end date itself falls into the last branch, which only acts when
                // IsClosing is "1". Bills with a frozen amount above zero match none of the
                // branches and are left untouched.
                if (dtTransferDate > dtCalcStartDate && dtTransferDate < dtCalcEndDate && FrozenChargeSum<=0) //退租日期在账单日期范围内,且不是挂帐的
                {
                    // The backup copy is taken before any change, so it keeps the original sum,
                    // dates and owner. UpdateNewChargeDetailID and UpdateTenementSalesID later
                    // write into this same backup row by its ID.
                    returnCode = KeepFailure(returnCode, SaveOldChargeDetail(chargeDetailID, out backUpID));
                    // For IsPaid values other than "0" and "1", neither the update nor the add
                    // runs. The two link updates after this block still run against the backup
                    // row.
                    if (IsPaid == "0")//应收
                    {
                        //为所有人计算账单金额计算应退金额和租房业主欠款金额
                        decimal decChargeSum;
                        if (IsClosing == "0")
                        {
                            // IsClosing "0" means the old occupant's share is prorated by days.
                            // Otherwise the amount entered on the page (_IsClosing) is used as the
                            // share.
                            decChargeSum = CalcOldCustomerCharge(decimal.Parse(ActualChargeSum), dtCalcStartDate, dtCalcEndDate, dtTransferDate);
                        }
                        else
                        {
                            decChargeSum = decimal.Parse(_IsClosing);
                        }
                        // The new occupant's bill is the rest of the actual sum. Example: actual
                        // sum 300, share 100, so the new bill is 200.
                        decimal OldCustomerCharge = decimal.Parse(ActualChargeSum) - decChargeSum;   //退租费用
                        // The discount is added back after the new occupant's remainder is worked
                        // out. The updated original row therefore carries the old share plus the
                        // discount, while the new row carries no discount.
                        decChargeSum = decChargeSum + decimal.Parse(Discount);
                        // The original row is cut off at the day before the transfer date. The new
                        // row added next starts on the transfer date itself, so the two periods do
                        // not overlap.
                        returnCode = KeepFailure(returnCode, CustomerChargeDetailUpdate(chargeDetailID,ChargeID,"",dtTransferDate.AddDays(-1).ToString("yyyy-MM-dd"),ShouldChargeDate,decChargeSum.ToString(),IsCheck,CheckUserID,CheckDate));
                        // The new occupant's row runs from the transfer date to the original end
                        // date and carries the remainder. The original bill ID is passed as RowID.
                        // The add helper also writes an edit-log entry that names the old
                        // customer.
                        returnCode = KeepFailure(returnCode, CustomerChargeDetailAdd(HouseID,CustomerName,  NewCustomerID,ChargeID,TransferDate,CalcEndDate,ShouldChargeDate,OldCustomerCharge.ToString(), ChargeSource, Price, Amount,chargeDetailID));   //租房费用
                    }
                    else if (IsPaid == "1")//部分收清
                    {
                        //为所有人计算账单金额计算应退金额和租房业主欠款金额
                        decimal decChargeSum;
                        // The share is chosen as in the unpaid case: prorated by days when
                        // IsClosing is "0", otherwise the amount from the page.
                        if (IsClosing == "0")
                        {
                            decChargeSum = CalcOldCustomerCharge(decimal.Parse(ActualChargeSum), dtCalcStartDate, dtCalcEndDate, dtTransferDate);
                        }
                        else
                        {
                            decChargeSum = decimal.Parse(_IsClosing);
                        }
                        decimal OldCustomerCharge = decimal.Parse(ActualChargeSum) - decChargeSum;   //退租费用
                        decChargeSum = decChargeSum + decimal.Parse(Discount);
                        
                        // In this method decHadPaid is the whole PaidChargeSum, so any late-fee
                        // payments are counted too.
                        decimal decHadPaid = decimal.Parse(PaidChargeSum);
                        // The comparison leaves out the discount. If the old occupant has already
                        // paid at least their prorated share, the paid sum becomes their share.
                        // The new occupant then gets only what is still unpaid.
                        if (decHadPaid < decChargeSum-decimal.Parse(Discount)) //租客收取的费用小于业主应收金额
                        {

                            // Example: actual 300, discount 0, prorated share 100 and paid 60.
                            // Since 60 < 100, the original row is cut back to 100, ending the day
                            // before the transfer, and the new occupant's row gets 200.
                            returnCode = KeepFailure(returnCode, CustomerChargeDetailUpdate(chargeDetailID,ChargeID,"",dtTransferDate.AddDays(-1).ToString("yyyy-MM-dd"),ShouldChargeDate,decChargeSum.ToString(),IsCheck,CheckUserID,CheckDate));
                            returnCode = KeepFailure(returnCode, CustomerChargeDetailAdd(HouseID,CustomerName,  NewCustomerID,ChargeID,TransferDate,CalcEndDate,ShouldChargeDate,OldCustomerCharge.ToString(), ChargeSource, Price, Amount,chargeDetailID));   //租房费用
                        }
                        else
                        {
                            // From here the old share is set to exactly what has been paid.
                            // Example: actual sum 300 with 150 paid leaves 150 for the new
                            // occupant, whatever the day proration gave.
                            decChargeSum = decHadPaid;
                            OldCustomerCharge = decimal.Parse(ActualChargeSum) - decChargeSum;   //退租费用
                            decChargeSum = decChargeSum + decimal.Parse(Discount);
                       
                            // The original row is still cut at the day before the transfer date,
                            // now with the paid sum plus the discount.
                            returnCode = KeepFailure(returnCode, CustomerChargeDetailUpdate(chargeDetailID,ChargeID,"",dtTransferDate.AddDays(-1).ToString("yyyy-MM-dd"),ShouldChargeDate,decChargeSum.ToString(),IsCheck,CheckUserID,CheckDate));
                            returnCode = KeepFailure(returnCode, CustomerChargeDetailAdd(HouseID,CustomerName,  NewCustomerID,ChargeID,TransferDate,CalcEndDate,ShouldChargeDate,OldCustomerCharge.ToString(), ChargeSource, Price, Amount,chargeDetailID));   //租房费用
                        }
                    }
                    // These records run after the add. UpdateNewChargeDetailID takes the highest
                    // bill ID for the house as the new row, so the add must come first. It also
                    // assumes no other row was inserted for the house in between.
                    returnCode = KeepFailure(returnCode, UpdateNewChargeDetailID(HouseID, backUpID));
                    // Mode 0 links the backup to the latest sale record and Mode 1 to the latest
                    // rent record. The two link calls write different columns of the same backup
                    // row.
                    returnCode = KeepFailure(returnCode, UpdateTenementSalesID(Mode, HouseID, backUpID));

                }
                else if (dtTransferDate <= dtCalcStartDate && FrozenChargeSum<=0) //退租日期在账单开始日期之前,且不是挂帐的
                {
                    // With a transfer on or before the start date, the whole period belongs to the
                    // new occupant. An unpaid bill is simply reassigned. A partly paid bill is
                    // reduced to the paid sum, and the unpaid remainder goes to the new occupant.
                    returnCode = KeepFailure(returnCode, SaveOldChargeDetail(chargeDetailID, out backUpID));
                    // Partly paid bills are split by amount, not by days. The original row is
                    // reduced to what has been paid, and the new occupant gets the rest for the
                    // whole period.
                    if (IsPaid == "1")//部分收清
                    {
                        decimal decHadPaid = decimal.Parse(PaidChargeSum);
                        // No new dates are given here, only the paid sum. Example: actual 300 with
                        // 120 paid sets the original row's sum to 120.
                        returnCode = KeepFailure(returnCode, CustomerChargeDetailUpdate(chargeDetailID, ChargeID,"","","",decHadPaid.ToString(),IsCheck,CheckUserID,CheckDate));
                        decimal OldCustomerCharge = decimal.Parse(ActualChargeSum) - decimal.Parse(PaidChargeSum);
                        // The new row covers the full original period, using the dotted date
                        // strings, and carries ActualChargeSum − PaidChargeSum, so 300 − 120 = 180
                        // in the example. The discount is not added to either row in this case.
                        returnCode = KeepFailure(returnCode, CustomerChargeDetailAdd(HouseID, CustomerName, NewCustomerID, ChargeID, CalcStartDate, CalcEndDate, ShouldChargeDate, OldCustomerCharge.ToString(), ChargeSource, Price, Amount, chargeDetailID));
                        returnCode = KeepFailure(returnCode, UpdateNewChargeDetailID(HouseID, backUpID));
                    }
                    else
                    {
                       // The ID comes from the queried row and is joined straight into the SQL
                       // text. Only the customer ID is passed as a parameter.
                       sql = " UPDATE Wygl_Charge_CustomerChargeDetail SET CustomerID=@CustomerID WHERE ID=" + chargeDetailID;
                       // Unpaid bills are reassigned whole to the new customer. Only the
                       // CustomerID column is set by this statement.
                       returnCode = KeepFailure(returnCode, ExecuteWithCustomerID(sql, NewCustomerID));
                    }
                       // Runs for both unpaid and partly paid rows. In the unpaid case
                       // UpdateNewChargeDetailID is not called, because no row was added.
                       returnCode = KeepFailure(returnCode, UpdateTenementSalesID(Mode, HouseID, backUpID));
                 }
                else if (dtTransferDate >= dtCalcEndDate && FrozenChargeSum<=0) //退租日期在账单终止日之后,且不是挂帐的
                {
                    // A bill that ended before the transfer date is moved only when the page asked
                    // for a fixed amount (IsClosing "1"). Otherwise it stays with the old
                    // occupant.
                    if (IsClosing == "1")//自动结转金额
                    {
                        // Here the backup is taken only after the IsClosing test. A bill that
                        // ended before the transfer and stays with the old occupant therefore gets
                        // no backup row.
                        returnCode = KeepFailure(returnCode, SaveOldChargeDetail(chargeDetailID, out backUpID));
                        //为所有人计算账单金额计算应退金额和租房业主欠款金额
                        decimal decChargeSum;
                        // The page amount is the old occupant's share. Example: actual 300, amount
                        // 100 and discount 0 give the original row 100 with its dates left as they
                        // are, and a new row of 200 for the full period owned by the new customer.
                        decChargeSum = decimal.Parse(_IsClosing);
                        decimal OldCustomerCharge = decimal.Parse(ActualChargeSum) - decChargeSum;   //退租费用
                        decChargeSum = decChargeSum + decimal.Parse(Discount);
                        returnCode = KeepFailure(returnCode, CustomerChargeDetailUpdate(chargeDetailID, ChargeID, "", "", ShouldChargeDate, decChargeSum.ToString(), IsCheck, CheckUserID, CheckDate));
                        returnCode = KeepFailure(returnCode, CustomerChargeDetailAdd(HouseID, CustomerName,NewCustomerID, ChargeID, CalcStartDate, CalcEndDate, ShouldChargeDate, OldCustomerCharge.ToString(), ChargeSource, Price, Amount,chargeDetailID));
                        returnCode = KeepFailure(returnCode, UpdateNewChargeDetailID(HouseID, backUpID));
                        returnCode = KeepFailure(returnCode, UpdateTenementSalesID(Mode, HouseID, backUpID));
                    }
                }
            }
            // The first failing call's return code is kept, so a failure in an earlier bill or
            // step is not hidden by later successful calls.
            if (returnCode.Code < 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 应收款转入流程中
        /// </summary>
        /// <param name="ids">应收款ID（xx,xx）</param>
        /// <returns></returns>
        public string GetInDiscountBPM(string ids)
        {
            // Returns the distinct task numbers of discount flows that are not cancelled, have
            // IsSubmitCheck 1 or 3, and include any of the given bill IDs. The comma list is split
            // in the database by dbo.f_splitstr. Example: two matching tasks numbered 7 and 9 give
            // "[7],[9]".
            string returnVal = "";
            string sqlStr = @"SELECT distinct a.Number
                            FROM Wygl_BPM_ShouldChargeDiscount a with (nolock) 
                            LEFT JOIN Wygl_BPM_ShouldChargeDiscountInfoDetail b  with (nolock) ON a.TaskID = b.TaskID
                            WHERE a.IsCanceled = 0 AND a.IsSubmitCheck IN(1,3)
                            AND b.ChargeDetailID IN(SELECT F1 FROM dbo.f_splitstr(@IDS,','))";
            DataTable dt = new DataTable();
            ParameterList pa = new ParameterList();
            // The whole comma list is sent as a single text parameter, and splitting happens in
            // SQL.
            pa.addParameter("@IDS", SqlDbType.VarChar, 0, ids);
            DataSource.Query(sqlStr, pa, dt);
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    // Task numbers are joined as "[n],[m]", and the trailing comma is removed
                    // below. An empty result means the bill is not in this flow.
                    returnVal = returnVal + "[" + PublicFuction.CNullToStr(dt.Rows[i][0]) + "],";
                }
            }
            if (returnVal.Length > 0)
            {
                returnVal = returnVal.Substring(0, returnVal.Length - 1);
            }
            return returnVal;
        }
        /// <summary>
        /// 应收款修改中
        /// </summary>
        /// <param name="ids">应收款ID（xx,xx）</param>
        /// <returns></returns>
        public string GetInModifyBPM(string ids)
        {
            // Same shape as GetInDiscountBPM, but against the modify-flow tables. The transfer
            // methods treat any non-empty result as "in a flow" and skip the bill.
            string returnVal = "";
            string sqlStr = @"SELECT distinct a.Number
                            FROM Wygl_BPM_ShouldChargeModify a with (nolock) 
                            LEFT JOIN Wygl_BPM_ShouldChargeModifyInfoDetail b  with (nolock) ON a.TaskID = b.TaskID
                            WHERE a.IsCanceled = 0 AND a.IsSubmitCheck IN(1,3)
                            AND b.ChargeDetailID IN(SELECT F1 FROM dbo.f_splitstr(@IDS,','))";
            DataTable dt = new DataTable();
            ParameterList pa = new ParameterList();
            pa.addParameter("@IDS", SqlDbType.VarChar, 0, ids);
            DataSource.Query(sqlStr, pa, dt);
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    returnVal = returnVal + "[" + PublicFuction.CNullToStr(dt.Rows[i][0]) + "],";
                }
            }
            if (returnVal.Length > 0)
            {
                returnVal = returnVal.Substring(0, returnVal.Length - 1);
            }
            return returnVal;
        }
        /// <summary>
        /// 应收款延期中
        /// </summary>
        /// <param name="ids">应收款ID（xx,xx）</param>
        /// <returns></returns>
        public string GetInDelayBPM(string ids)
        {
            // Same shape again, for the delay-discount flow tables. The transfer methods pass a
            // single bill ID and skip the bill when anything comes back.
            string returnVal = "";
            string sqlStr = @"SELECT distinct a.Number
                            FROM Wygl_BPM_ShouldChargeDelayDiscount a with (nolock) 
                            LEFT JOIN Wygl_BPM_ShouldChargeDelayDiscountInfoDetail b  with (nolock) ON a.TaskID = b.TaskID
                            WHERE a.IsCanceled = 0 AND a.IsSubmitCheck IN(1,3)
                            AND b.ChargeDetailID IN(SELECT F1 FROM dbo.f_splitstr(@IDS,','))";
            DataTable dt = new DataTable();
            ParameterList pa = new ParameterList();
            pa.addParameter("@IDS", SqlDbType.VarChar, 0, ids);
            DataSource.Query(sqlStr, pa, dt);
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    returnVal = returnVal + "[" + PublicFuction.CNullToStr(dt.Rows[i][0]) + "],";
                }
            }
            if (returnVal.Length > 0)
            {
                returnVal = returnVal.Substring(0, returnVal.Length - 1);
            }
            return returnVal;
        }

        /// <summary>
        /// 部分结转的方法
        /// 结转信息按顺序与查询结果逐条对应，须与结转页面数据加载顺序一致。
        /// </summary>
        /// <param name="HouseID">房产ID</param>
        /// <param name="OldCustomerID">退租业主ID</param>
        /// <param name="NewCustomerID">租房业主ID</param>
        /// <param name="TransferInfo">结转值</param>
        /// <param name="Mode">结转类型 0：转让 1：租房</param>
        /// <returns></returns>
        public bool DoCustomerChargeTransferNew(string HouseID, string OldCustomerID, string NewCustomerID, string TransferInfo, int Mode)
        {
            ReturnCode returnCode;
            DataTable dt;
            string TransferDate = "";
            if (TransferInfo != null && TransferInfo.Length > 0)
            {
                TransferDate = TransferInfo.Split('#')[0];
            }

            if (TransferDate == null || TransferDate.Length == 0)
            {
                TransferDate = DateTime.Now.ToString("yyyy-MM-dd");
            }
            returnCode = new ReturnCode();
            returnCode.Code = 0;
            // 查询当前房产的所有未结转的应收款
            dt = this.QueryGeneralCharge(HouseID, OldCustomerID);
            string sql = "";
            // dotCount is the TransferInfo field index for the current row. It starts at 0 and is
            // incremented before use, so the first row reads field 1, right after the date. It
            // advances for every row, even one that then enters no branch.
            int dotCount = 0;
            foreach (DataRow dataRow in dt.Rows)
            {
                string chargeDetailID = dataRow["ID"].ToString();
                string CustomerName = dataRow["CustomerName"].ToString().Length > 10 ? dataRow["CustomerName"].ToString().Substring(0, 6) + "..." : dataRow["CustomerName"].ToString();
                string HouseName = dataRow["HouseName"].ToString();
                string ChargeName = dataRow["ChargeName"].ToString();
                string ShouldChargeDate = Convert.ToDateTime(PublicFuction.CNullToDate(dataRow["ShouldChargeDate"].ToString())).ToString("yyyy-MM-dd");
                string CalcStartDate = Convert.ToDateTime(PublicFuction.CNullToDate(dataRow["CalcStartDate"].ToString())).ToString("yyyy.MM.dd");
                string CalcEndDate = Convert.ToDateTime(PublicFuction.CNullToDate(dataRow["CalcEndDate"].ToString())).ToString("yyyy.MM.dd");
                DateTime dtCalcStartDate = (DateTime)dataRow["CalcStartDate"];
                DateTime dtCalcEndDate = (DateTime)dataRow["CalcEndDate"];
                DateTime dtTransferDate = DateTime.Parse(TransferDate);
                string Amount = dataRow["Amount"].ToString();
                string Price = dataRow["Price"].ToString();
                // ActualChargeSum is read as a decimal through CNullToDec here. Discount and
                // PaidChargeSum are still parsed from strings with decimal.Parse, which throws on
                // an empty string.
                decimal ActualChargeSum = PublicFuction.CNullToDec(dataRow["ActualChargeSum"]);
                string IsCheck = dataRow["IsCheck"].ToString();
                string CheckUserID = dataRow["CheckUserID"].ToString();
                string CheckDate = PublicFuction.CNullToDate(dataRow["CheckDate"]).ToString("yyyy-MM-dd");
                string Discount = dataRow["Discount"].ToString();
                string IsPaid = dataRow["IsPaid"].ToString();
                string ChargeItemID = dataRow["ChargeItemID"].ToString();
                string ChargeID = dataRow["ChargeID"].ToString();
                string ChargeSource = dataRow["ChargeSource"].ToString();
                string PaidChargeSum = dataRow["PaidChargeSum"].ToString();
                decimal FrozenChargeSum = PublicFuction.CNullToDec(dataRow["FrozenChargeSum"]);
                // These three values form the net outstanding late fee, DelaySum − DelayDiscount −
                // DelayPaidSum. This method keeps that amount with the old occupant instead of
                // splitting it.
                decimal DelaySum = PublicFuction.CNullToDec(dataRow["DelaySum"]);
                decimal DelayDiscount = PublicFuction.CNullToDec(dataRow["DelayDiscount"]);
                decimal DelayPaidSum = PublicFuction.CNullToDec(dataRow["DelayPaidSum"]);
                string IsClosing = "0";
                dotCount += 1;
                // Split fails with an out-of-range index if TransferInfo has fewer entries than
                // the query returns rows.
                IsClosing = TransferInfo.Split('#')[dotCount].Split('&')[0];
                // Field 1 of the same positional entry is the fixed share. It is used only when
                // IsClosing is not "0", or in the after-end case when IsClosing is "1".
                string _IsClosing = TransferInfo.Split('#')[dotCount].Split('&')[1];
                long backUpID = 0;
                // This method treats a transfer on the end date as a split, where
                // DoCustomerChargeTransfer does not. A transfer date equal to the end date gives a
                // share of (days − 1) / days.
                if (dtTransferDate > dtCalcStartDate && dtTransferDate <= dtCalcEndDate && FrozenChargeSum<=0) //退租日期在账单日期范围内,并且不是挂帐的
                {
                    // The backup is taken before the IsPaid test, so a row with another IsPaid
                    // value is still backed up and linked.
                    returnCode = KeepFailure(returnCode, SaveOldChargeDetail(chargeDetailID, out backUpID));
                    if (IsPaid == "0")//应收
                    {
                        //为所有人计算账单金额计算应退金额和租房业主欠款金额
                        decimal decChargeSum;
                        if (IsClosing == "0")
                        {
                            // Only the base amount, with outstanding late fees taken out, is
                            // prorated. The outstanding late fees (DelaySum − DelayDiscount −
                            // DelayPaidSum) are then added back in full to the old occupant's
                            // share. Example: actual sum 320 with 20 outstanding late fees, a
                            // 30-day period and 10 days gives 300 × 10 / 30 + 20 = 120.
                            decChargeSum = CalcOldCustomerCharge(ActualChargeSum - (DelaySum - DelayDiscount - DelayPaidSum), dtCalcStartDate, dtCalcEndDate, dtTransferDate);
                            decChargeSum = decChargeSum + DelaySum - DelayDiscount - DelayPaidSum;
                        }
                        else
                        {
                            decChargeSum = decimal.Parse(_IsClosing);
                        }
                        // This is the new occupant's part. With the figures in the proration
                        // example, 320 − 120 = 200, and none of it is late fee, because the whole
                        // 20 went into the old share.
                        decimal OldCustomerCharge = ActualChargeSum - decChargeSum;   //退租费用
                        decChargeSum = decChargeSum + decimal.Parse(Discount);
                        // The late-fee part is taken back out of the sum passed to the update. The
                        // stored procedure is given the base sum only.
                        returnCode = KeepFailure(returnCode, CustomerChargeDetailUpdate(chargeDetailID, ChargeID, "", dtTransferDate.AddDays(-1).ToString("yyyy-MM-dd"), ShouldChargeDate, (decChargeSum - (DelaySum - DelayDiscount - DelayPaidSum)).ToString(), IsCheck, CheckUserID, CheckDate));
                        // The new row starts on the transfer date and ends on the original end
                        // date. In the example, the original row is written with 120 − 20 = 100
                        // and the new row with 200.
                        returnCode = KeepFailure(returnCode, CustomerChargeDetailAdd(HouseID, CustomerName, NewCustomerID, ChargeID, TransferDate, CalcEndDate, ShouldChargeDate, OldCustomerCharge.ToString(), ChargeSource, Price, Amount, chargeDetailID));   //租房费用
                    }
                    else if (IsPaid == "1")//部分收清
                    {
                        //为所有人计算账单金额计算应退金额和租房业主欠款金额
                        decimal decChargeSum;
                        if (IsClosing == "0")
                        {
                            decChargeSum = CalcOldCustomerCharge(ActualChargeSum - (DelaySum - DelayDiscount - DelayPaidSum), dtCalcStartDate, dtCalcEndDate, dtTransferDate);
                            decChargeSum += DelaySum - DelayDiscount - DelayPaidSum;
                        }
                        else
                        {
                            decChargeSum = decimal.Parse(_IsClosing);
                        }
                        decimal OldCustomerCharge = ActualChargeSum - decChargeSum;   //退租费用
                        decChargeSum = decChargeSum + decimal.Parse(Discount);

                        decimal decHadPaid = decimal.Parse(PaidChargeSum);
                        // decChargeSum − Discount still includes the net late fee, so the paid sum
                        // is compared with the base share plus the outstanding late fees. Example:
                        // base share 100, late fee 20 and paid 110 give 110 < 120, so the prorated
                        // split is kept.
                        if (decHadPaid < decChargeSum - decimal.Parse(Discount)) //租客收取的费用小于业主应收金额
                        {

                            returnCode = KeepFailure(returnCode, CustomerChargeDetailUpdate(chargeDetailID, ChargeID, "", dtTransferDate.AddDays(-1).ToString("yyyy-MM-dd"), ShouldChargeDate, (decChargeSum - (DelaySum - DelayDiscount - DelayPaidSum)).ToString(), IsCheck, CheckUserID, CheckDate));
                            returnCode = KeepFailure(returnCode, CustomerChargeDetailAdd(HouseID, CustomerName, NewCustomerID, ChargeID, TransferDate, CalcEndDate, ShouldChargeDate, OldCustomerCharge.ToString(), ChargeSource, Price, Amount, chargeDetailID));   //租房费用
                        }
                        else
                        {
                            // Example: actual 320, net late fee 20, paid 150 ≥ 120. The old share
                            // becomes 150, the new row gets 320 − 150 = 170, and the update is
                            // given 150 + discount − 20.
                            decChargeSum = decHadPaid;
                            OldCustomerCharge = ActualChargeSum - decChargeSum;   //退租费用
                            decChargeSum = decChargeSum + decimal.Parse(Discount);
                            returnCode = KeepFailure(returnCode, CustomerChargeDetailUpdate(chargeDetailID, ChargeID, "", dtTransferDate.AddDays(-1).ToString("yyyy-MM-dd"), ShouldChargeDate, (decChargeSum - (DelaySum - DelayDiscount - DelayPaidSum)).ToString(), IsCheck, CheckUserID, CheckDate));
                            returnCode = KeepFailure(returnCode, CustomerChargeDetailAdd(HouseID, CustomerName, NewCustomerID, ChargeID, TransferDate, CalcEndDate, ShouldChargeDate, OldCustomerCharge.ToString(), ChargeSource, Price, Amount, chargeDetailID));   //租房费用
                        }
                    }
                    returnCode = KeepFailure(returnCode, UpdateNewChargeDetailID(HouseID, backUpID));
                    returnCode = KeepFailure(returnCode, UpdateTenementSalesID(Mode, HouseID, backUpID));

                }
                else if (dtTransferDate <= dtCalcStartDate && FrozenChargeSum<=0) //退租日期在账单开始日期之前,并且不是挂帐的
                {
                    returnCode = KeepFailure(returnCode, SaveOldChargeDetail(chargeDetailID, out backUpID));
                    if (IsPaid == "1")//部分收清
                    {
                        decimal decHadPaid = decimal.Parse(PaidChargeSum);
                        // The original row is reduced to the full PaidChargeSum. No dates are
                        // passed.
                        returnCode = KeepFailure(returnCode, CustomerChargeDetailUpdate(chargeDetailID, ChargeID, "", "", "", decHadPaid.ToString(), IsCheck, CheckUserID, CheckDate));
                        // The new occupant's part leaves out both the paid sum and the outstanding
                        // late fees. Those remain on the old occupant's bill.
                        decimal OldCustomerCharge = ActualChargeSum - decimal.Parse(PaidChargeSum) - (DelaySum - DelayDiscount - DelayPaidSum);
                        returnCode = KeepFailure(returnCode, CustomerChargeDetailAdd(HouseID, CustomerName, NewCustomerID, ChargeID, CalcStartDate, CalcEndDate, ShouldChargeDate, OldCustomerCharge.ToString(), ChargeSource, Price, Amount, chargeDetailID));
                        returnCode = KeepFailure(returnCode, UpdateNewChargeDetailID(HouseID, backUpID));
                    }
                    else
                    {
                        // Unpaid bills that start on or after the transfer date change owner only.
                        // Their sums and late fees stay on the row.
                        sql = " UPDATE Wygl_Charge_CustomerChargeDetail SET CustomerID=@CustomerID WHERE ID=" + chargeDetailID;
                        returnCode = KeepFailure(returnCode, ExecuteWithCustomerID(sql, NewCustomerID));
                    }
                    returnCode = KeepFailure(returnCode, UpdateTenementSalesID(Mode, HouseID, backUpID));
                }
                else if (dtTransferDate > dtCalcEndDate && FrozenChargeSum<=0) //退租日期在账单终止日之后,并且不是挂帐的
                {
                    if (IsClosing == "1")//自动结转金额
                    {
                        returnCode = KeepFailure(returnCode, SaveOldChargeDetail(chargeDetailID, out backUpID));
                        //为所有人计算账单金额计算应退金额和租房业主欠款金额
                        decimal decChargeSum;
                        // The page amount is the old occupant's share as entered. No late-fee
                        // adjustment is made in this branch, and the new row covers the full
                        // original period.
                        decChargeSum = decimal.Parse(_IsClosing);
                        decimal OldCustomerCharge = ActualChargeSum - decChargeSum;   //退租费用
                        decChargeSum = decChargeSum + decimal.Parse(Discount);
                        returnCode = KeepFailure(returnCode, CustomerChargeDetailUpdate(chargeDetailID, ChargeID, "", "", ShouldChargeDate, decChargeSum.ToString(), IsCheck, CheckUserID, CheckDate));
                        returnCode = KeepFailure(returnCode, CustomerChargeDetailAdd(HouseID, CustomerName, NewCustomerID, ChargeID, CalcStartDate, CalcEndDate, ShouldChargeDate, OldCustomerCharge.ToString(), ChargeSource, Price, Amount, chargeDetailID));
                        returnCode = KeepFailure(returnCode, UpdateNewChargeDetailID(HouseID, backUpID));
                        returnCode = KeepFailure(returnCode, UpdateTenementSalesID(Mode, HouseID, backUpID));
                    }
                }
            }
            if (returnCode.Code < 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 应收款结转，按结转信息处理挂帐及减免的应收款
        /// </summary>
        /// <param name="HouseID">房产ID</param>
        /// <param name="NewCustomerID">租房业主ID</param>
        /// <param name="TransferInfo">结转值</param>
        /// <param name="Mode">结转类型 0：转让 1：租房</param>
        /// <returns></returns>
        public bool DoCustomerChargeTransfer2(string HouseID, string NewCustomerID, string TransferInfo, int Mode)
        {
            // Here an empty date stays empty instead of becoming today's date. dtActiveDate then
            // stays DateTime.MaxValue, and only the last branch can match.
            string TransferDate = "";
            if (TransferInfo != null && TransferInfo.Length > 0)
            {
                TransferDate = TransferInfo.Split('#')[0];
            }
            if (TransferDate == null || TransferDate.Length == 0)
            {
                TransferDate = "";
            }

            int IsSameIndex1 = 0;
            int IsSameIndex2 = 0;
            // With two or fewer fields, there are no flags and the dictionary stays empty, so
            // every row is skipped.
            int countIndex = TransferInfo.Split('#').Length;
            // The last two '#' fields are flags. IsSameIndex1 = 1 also gives the discount to the
            // new occupant's row. IsSameIndex2 = 1 makes an unpaid, discounted bill that starts on
            // or after the date move over whole. Example: a date, two entries and then 1 and 0
            // make five fields, so IsSameIndex1 is 1, IsSameIndex2 is 0, and the loop reads fields
            // 1 and 2.
            if (countIndex > 2)
            {
                IsSameIndex1 = PublicFuction.CNullToInt(TransferInfo.Split('#')[countIndex - 2]);
                IsSameIndex2 = PublicFuction.CNullToInt(TransferInfo.Split('#')[countIndex - 1]);
            }
            // 将应收款的变更信息TransferInfo解析成应收款ID及结转信息，存储在字典dict中
            string[] tranInfo = TransferInfo.Split('#');
            Dictionary<string, string> dict = new Dictionary<string, string>();
            if (countIndex > 2)
            {
                // Stops three short of the end so that the two trailing flag fields are not read
                // as bill entries.
                for (int i = 1; i <= tranInfo.Length - 3; i++)
                {
                    if (!string.IsNullOrEmpty(tranInfo[i]))
                    {
                        if (!dict.ContainsKey(tranInfo[i].Split('&')[2]))
                        {
                            dict.Add(tranInfo[i].Split('&')[2], tranInfo[i]);
                        }
                    }
                }
            }
            ReturnCode returnCode = new ReturnCode();
            returnCode.Code = 0;
            // 查询当前房产的所有未结转的应收款
            DataTable dt = this.QueryGeneralCharge2(HouseID, NewCustomerID);
            string sql = "";

            int dotCount = 0;
            foreach (DataRow dataRow in dt.Rows)
            {
                string chargeDetailID = dataRow["ID"].ToString();
                // 判断当前应收款是否在结转信息中
                if (!dict.ContainsKey(chargeDetailID))
                {
                    continue;
                }
                // The same four skip checks as DoCustomerChargeTransfer run here, one query each
                // per bill.
                if (new ShouldChargeDiscount().IsInDiscountBPM(chargeDetailID))
                {
                    continue;
                }
                if (IsChargeInRemittingBank(chargeDetailID) == "1")
                {
                    continue;
                }
                if (GetInModifyBPM(chargeDetailID) != "")
                {
                    continue;
                }
                if (GetInDelayBPM(chargeDetailID) != "")
                {
                    continue;
                }

                string OldCustomerID = dataRow["CustomerID"].ToString();
                string CustomerName = dataRow["CustomerName"].ToString().Length > 10 ? dataRow["CustomerName"].ToString().Substring(0, 6) + "..." : dataRow["CustomerName"].ToString();
                string HouseName = dataRow["HouseName"].ToString();
                string ChargeName = dataRow["ChargeName"].ToString();
                string ShouldChargeDate = Convert.ToDateTime(PublicFuction.CNullToDate(dataRow["ShouldChargeDate"].ToString())).ToString("yyyy-MM-dd");
                string CalcStartDate = Convert.ToDateTime(PublicFuction.CNullToDate(dataRow["CalcStartDate"].ToString())).ToString("yyyy.MM.dd");
                string CalcEndDate = Convert.ToDateTime(PublicFuction.CNullToDate(dataRow["CalcEndDate"].ToString())).ToString("yyyy.MM.dd");
                DateTime dtCalcStartDate = (DateTime)dataRow["CalcStartDate"];
                DateTime dtCalcEndDate = (DateTime)dataRow["CalcEndDate"];
                // MaxValue keeps every comparison below false or out of range when no date was
                // given, apart from the last branch, which also tests TransferDate == "".
                DateTime dtActiveDate = DateTime.MaxValue;
                if (TransferDate != "") dtActiveDate = DateTime.Parse(TransferDate);
                string Amount = dataRow["Amount"].ToString();
                string Price = dataRow["Price"].ToString();
                string ActualChargeSum = dataRow["ActualChargeSum"].ToString();
                string Discount = dataRow["Discount"].ToString();

                string IsCheck = dataRow["IsCheck"].ToString();
                string CheckUserID = dataRow["CheckUserID"].ToString();
                string CheckDate = PublicFuction.CNullToDate(dataRow["CheckDate"]).ToString("yyyy-MM-dd");
                //增加部分收取列
                decimal DelaySum = PublicFuction.CNullToDec(dataRow["DelaySum"]);
                decimal DelayDiscount = PublicFuction.CNullToDec(dataRow["DelayDiscount"]);
                decimal DelayPaidSum = PublicFuction.CNullToDec(dataRow["DelayPaidSum"]);
                decimal FrozenChargeSum = PublicFuction.CNullToDec(dataRow["FrozenChargeSum"]);

                string IsPaid = dataRow["IsPaid"].ToString();
                string ChargeItemID = dataRow["ChargeItemID"].ToString();
                string ChargeID = dataRow["ChargeID"].ToString();
                string ChargeSource = dataRow["ChargeSource"].ToString();
                string PaidChargeSum = dataRow["PaidChargeSum"].ToString();
                string IsClosing = "0";
                dotCount += 1;
                // The entry is picked from the dictionary entry for this bill ID.
                IsClosing = dict[chargeDetailID].Split('&')[0];
                string _IsClosing = dict[chargeDetailID].Split('&')[1];

                // The base amount with outstanding late fees taken out. Both the proration and the
                // new occupant's remainder are worked from this.
                decimal RentArrearsAmount = decimal.Parse(ActualChargeSum) - (DelaySum - DelayDiscount - DelayPaidSum);
                bool isFrozen = false;
                bool hasDiscount = false;
                // isFrozen lets frozen bills into the split and before-start branches. The other
                // transfer methods leave frozen bills out of every branch.
                if (FrozenChargeSum > 0)
                {
                    isFrozen = true;
                }
                // hasDiscount is true when either the base discount or the late-fee discount is
                // positive.
                if (decimal.Parse(Discount) > 0 || DelayDiscount > 0)
                {
                    hasDiscount = true;
                }
                long backUpID = 0;

                // Includes the end date, like DoCustomerChargeTransferNew, and needs a date.
                // Frozen bills are not excluded here.
                if (dtActiveDate > dtCalcStartDate && dtActiveDate <= dtCalcEndDate && TransferDate != "") //退租日期在账单日期范围内
                {
                    returnCode = KeepFailure(returnCode, SaveOldChargeDetail(chargeDetailID, out backUpID));
                    // Unpaid, unfrozen bills are prorated over the base amount RentArrearsAmount.
                    // Neither the old nor the new row's sum here includes the outstanding late
                    // fee.
                    if (IsPaid == "0" && !isFrozen)//应收
                    {
                        //为所有人计算账单金额计算应退金额和租房业主欠款金额
                        decimal decChargeSum;
                        if (IsClosing == "0")
                        {
                            // Example: actual 320 with a net late fee of 20 gives
                            // RentArrearsAmount 300. With 10 of 30 days, the share is 100 and the
                            // new row gets 200.
                            decChargeSum = CalcOldCustomerCharge(RentArrearsAmount, dtCalcStartDate, dtCalcEndDate, dtActiveDate);
                        }
                        else
                        {
                            decChargeSum = decimal.Parse(_IsClosing);
                        }
                        decimal OldCustomerCharge = RentArrearsAmount - decChargeSum;	 //退租费用
                        decChargeSum = decChargeSum + decimal.Parse(Discount);
                        // When IsSameIndex1 is 1, the new occupant's row also receives the
                        // discount amount, in addition to the old row keeping it.
                        if (IsSameIndex1 == 1)
                        {
                            // Example: a discount of 15 makes the new row 215, while the original
                            // keeps 100 + 15.
                            OldCustomerCharge += decimal.Parse(Discount);
                        }
                        returnCode = KeepFailure(returnCode, CustomerChargeDetailUpdate(chargeDetailID, ChargeID, "", dtActiveDate.AddDays(-1).ToString("yyyy-MM-dd"), ShouldChargeDate, decChargeSum.ToString(), IsCheck, CheckUserID, CheckDate));
                        returnCode = KeepFailure(returnCode, CustomerChargeDetailAdd(HouseID, CustomerName, NewCustomerID, ChargeID, TransferDate, CalcEndDate, ShouldChargeDate, OldCustomerCharge.ToString(), ChargeSource, Price, Amount, chargeDetailID));   //租房费用
                    }
                    else if (IsPaid == "1" || isFrozen)//部分收清或挂帐
                    {
                        //为所有人计算账单金额计算应退金额和租房业主欠款金额
                        decimal decChargeSum;
                        if (IsClosing == "0")
                        {
                            // The share is prorated over the base amount here too, even for frozen
                            // rows.
                            decChargeSum = CalcOldCustomerCharge(RentArrearsAmount, dtCalcStartDate, dtCalcEndDate, dtActiveDate);
                        }
                        else
                        {
                            decChargeSum = decimal.Parse(_IsClosing);
                        }
                        decimal OldCustomerCharge = RentArrearsAmount - decChargeSum;   //退租费用
                        decChargeSum = decChargeSum + decimal.Parse(Discount);

                        // Late-fee payments are taken out so that only payments toward the base
                        // amount are compared with the old occupant's share.
                        decimal decHadPaid = decimal.Parse(PaidChargeSum) - DelayPaidSum;
                        // Unlike DoCustomerChargeTransfer, the comparison uses decChargeSum with
                        // the discount already added.
                        if (decHadPaid < decChargeSum) //已收取的费用小于业主应收金额
                        {
                            if (IsSameIndex1 == 1)
                            {
                                OldCustomerCharge += decimal.Parse(Discount);
                            }
                            // The stored sum for the old row adds the frozen amount and the
                            // payments already made on top of the share, so those stay on the
                            // original bill.
                            returnCode = KeepFailure(returnCode, CustomerChargeDetailUpdate(chargeDetailID, ChargeID, "", dtActiveDate.AddDays(-1).ToString("yyyy-MM-dd"), ShouldChargeDate, (decChargeSum + FrozenChargeSum + decHadPaid).ToString(), IsCheck, CheckUserID, CheckDate));
                            returnCode = KeepFailure(returnCode, CustomerChargeDetailAdd(HouseID, CustomerName, NewCustomerID, ChargeID, TransferDate, CalcEndDate, ShouldChargeDate, OldCustomerCharge.ToString(), ChargeSource, Price, Amount, chargeDetailID));   //租房费用
                        }
                        else
                        {
                            if (IsSameIndex1 == 1)
                            {
                                OldCustomerCharge += decimal.Parse(Discount);
                            }
                            // The sum written equals decChargeSum + decHadPaid + FrozenChargeSum,
                            // the same expression as the other sub-case. The old row therefore
                            // holds the share, the base payments and the frozen amount together.
                            returnCode = KeepFailure(returnCode, CustomerChargeDetailUpdate(chargeDetailID, ChargeID, "", dtActiveDate.AddDays(-1).ToString("yyyy-MM-dd"), ShouldChargeDate, (decChargeSum + decimal.Parse(PaidChargeSum) - DelayPaidSum + FrozenChargeSum).ToString(), IsCheck, CheckUserID, CheckDate));
                            returnCode = KeepFailure(returnCode, CustomerChargeDetailAdd(HouseID, CustomerName, NewCustomerID, ChargeID, TransferDate, CalcEndDate, ShouldChargeDate, OldCustomerCharge.ToString(), ChargeSource, Price, Amount, chargeDetailID));   //租房费用
                        }
                    }
                    returnCode = KeepFailure(returnCode, UpdateNewChargeDetailID(HouseID, backUpID));
                    // Both link updates run for every row in this branch, whichever IsPaid and
                    // frozen combination applied.
                    returnCode = KeepFailure(returnCode, UpdateTenementSalesID(Mode, HouseID, backUpID));
                }
                else if (dtActiveDate <= dtCalcStartDate && TransferDate != "") //退租日期在账单开始日期之前
                {
                    // This branch uses the backup variant whose SQL has no line break before
                    // SELECT SCOPE_IDENTITY().
                    returnCode = KeepFailure(returnCode, SaveOldChargeDetailNew(chargeDetailID, out backUpID));
                    // A bill that is partly paid, frozen or discounted is not simply reassigned.
                    // The three sub-cases decide how the discount moves.
                    if (IsPaid == "1" || isFrozen || hasDiscount)//部分收清 或者 挂帐 或者 有减免
                    {
                        // With IsSameIndex2 set to 1, an unpaid discounted bill is reassigned
                        // whole, discount included, to the new customer. The -1.00 update runs
                        // first only when IsSameIndex1 is also 1.
                        if (IsPaid == "0" && hasDiscount && IsSameIndex2 == 1)
                        {
                            sql = " UPDATE Wygl_Charge_CustomerChargeDetail SET CustomerID=@CustomerID  WHERE ID=" + chargeDetailID;
                            if (IsSameIndex1 == 1)
                            {
                                // The value "-1.00" is passed as ChargeSum, the same placeholder
                                // the update helper uses for "no change" on Discount.
                                returnCode = KeepFailure(returnCode, CustomerChargeDetailUpdate(chargeDetailID, ChargeID, "", "", "", "-1.00", IsCheck, CheckUserID, CheckDate));
                            }
                            returnCode = KeepFailure(returnCode, ExecuteWithCustomerID(sql, NewCustomerID));
                        }
                        else if (IsPaid == "0" && hasDiscount && IsSameIndex1 == 1)
                        {
                            decimal OldCustomerCharge = RentArrearsAmount;
                            OldCustomerCharge += decimal.Parse(Discount);
                            // Before reassigning, the discount is folded back into the actual sum
                            // and Discount is cleared, so the new occupant takes on the full
                            // undiscounted amount.
                            sql = " UPDATE Wygl_Charge_CustomerChargeDetail SET CustomerID=@CustomerID,ActualChargeSum = ActualChargeSum + Discount,Discount = 0 WHERE ID=" + chargeDetailID;
                            // The update gets RentArrearsAmount + Discount as the sum and "0" as
                            // the discount. Example: base 300 and discount 20 give 320. The UPDATE
                            // then moves the row to the new customer.
                            returnCode = KeepFailure(returnCode, CustomerChargeDetailUpdate(chargeDetailID, ChargeID, "", "", "", OldCustomerCharge.ToString(), IsCheck, CheckUserID, CheckDate,"0"));
                            returnCode = KeepFailure(returnCode, ExecuteWithCustomerID(sql, NewCustomerID));
                        }
                        else
                        {
                            // The old row's sum is base payments plus discount plus frozen amount.
                            // Example: paid 100, late-fee paid 0, discount 20 and frozen 0 give
                            // 120.
                            decimal decHadPaid = decimal.Parse(PaidChargeSum) - DelayPaidSum + decimal.Parse(Discount) + FrozenChargeSum;
                            // Negative results are clamped to zero before being written as the old
                            // bill's sum.
                            if (decHadPaid < 0) decHadPaid = 0;
                            // A positive discount is passed through as the discount argument.
                            // Otherwise the overload with the default "-1" is used.
                            if(decimal.Parse(Discount) > 0)
                            {
                               returnCode = KeepFailure(returnCode, CustomerChargeDetailUpdate(chargeDetailID,ChargeID,"","","",decHadPaid.ToString(),IsCheck,CheckUserID, CheckDate,Discount));
                            }
                            else
                            {
                               returnCode = KeepFailure(returnCode, CustomerChargeDetailUpdate(chargeDetailID, ChargeID, "", "", "", decHadPaid.ToString(), IsCheck, CheckUserID, CheckDate));
                            }
                            // The new row covers the whole original period with the base amount
                            // RentArrearsAmount, plus the discount when IsSameIndex1 is 1.
                            decimal OldCustomerCharge = RentArrearsAmount;
                            if (IsSameIndex1 == 1)
                            {
                               OldCustomerCharge += decimal.Parse(Discount);
                            }
                            returnCode = KeepFailure(returnCode, CustomerChargeDetailAdd(HouseID, CustomerName, NewCustomerID, ChargeID, CalcStartDate, CalcEndDate, ShouldChargeDate, OldCustomerCharge.ToString(), ChargeSource, Price, Amount, chargeDetailID));
                        }
                    }
                    else
                    {
                        // Since hasDiscount is false here, Discount is zero or less, so adding it
                        // changes the sum only when the discount is negative.
                        if (IsSameIndex1 == 1)
                        {
                            decimal OldCustomerCharge = RentArrearsAmount;
                            OldCustomerCharge += decimal.Parse(Discount);
                            sql = " UPDATE Wygl_Charge_CustomerChargeDetail SET CustomerID=@CustomerID,ActualChargeSum = ActualChargeSum + Discount,Discount = 0 WHERE ID=" + chargeDetailID;
                            returnCode = KeepFailure(returnCode, CustomerChargeDetailUpdate(chargeDetailID, ChargeID, "", "", "", OldCustomerCharge.ToString(), IsCheck, CheckUserID, CheckDate,"0"));
                        }
                        else
                        {
                            sql = " UPDATE Wygl_Charge_CustomerChargeDetail SET CustomerID=@CustomerID  WHERE ID=" + chargeDetailID;
                            returnCode = KeepFailure(returnCode, CustomerChargeDetailUpdate(chargeDetailID, ChargeID, "", "", "", "-1.00", IsCheck, CheckUserID, CheckDate));
                        }
                        // Runs whichever UPDATE was chosen, moving the row to NewCustomerID, after
                        // the procedure call.
                        returnCode = KeepFailure(returnCode, ExecuteWithCustomerID(sql, NewCustomerID));
                    }
                    // Only the sale or rent link is written in this branch.
                    returnCode = KeepFailure(returnCode, UpdateTenementSalesID(Mode, HouseID, backUpID));
                }
                else if (dtActiveDate > dtCalcEndDate || TransferDate == "") //退租日期在账单终止日之后
                {
                    if (IsClosing == "1")//自动结转金额 
                    {
                        returnCode = KeepFailure(returnCode, SaveOldChargeDetail(chargeDetailID, out backUpID));
                        //为所有人计算账单金额计算应退金额和租房业主欠款金额
                        decimal decChargeSum;
                        // Example: RentArrearsAmount 300, amount 100, discount 10 and IsSameIndex1
                        // 1 give the original row 110 and the new row 200 + 10 = 210.
                        decChargeSum = decimal.Parse(_IsClosing);
                        decimal OldCustomerCharge = RentArrearsAmount - decChargeSum;   //退租费用
                        decChargeSum = decChargeSum + decimal.Parse(Discount);
                        if (IsSameIndex1 == 1)
                        {
                            OldCustomerCharge += decimal.Parse(Discount);
                        }

                        returnCode = KeepFailure(returnCode, CustomerChargeDetailUpdate(chargeDetailID, ChargeID, "", "", ShouldChargeDate, decChargeSum.ToString(), IsCheck, CheckUserID, CheckDate));
                        returnCode = KeepFailure(returnCode, CustomerChargeDetailAdd(HouseID, CustomerName, NewCustomerID, ChargeID, CalcStartDate, CalcEndDate, ShouldChargeDate, OldCustomerCharge.ToString(), ChargeSource, Price, Amount, chargeDetailID));

                        returnCode = KeepFailure(returnCode, UpdateNewChargeDetailID(HouseID, backUpID));
                        returnCode = KeepFailure(returnCode, UpdateTenementSalesID(Mode, HouseID, backUpID));
                    }
                }
            }
            if (returnCode.Code < 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// This is the mirror of a transfer: bills stay on NewCustomerID from the move-in date on,
        /// and the part before move-in is added as a new row for OldCustomerID. Entries are matched
        /// by row position, with no approval-flow checks.
        /// </summary>
        public bool DoCustomerChargeTransferForMoveIn(string HouseID, string OldCustomerID, string NewCustomerID, string TransferInfo, int Mode)
        {
            ReturnCode returnCode;
            DataTable dt;
            string TransferDate = "";
            if (TransferInfo != null && TransferInfo.Length > 0)
            {
                TransferDate = TransferInfo.Split('#')[0];
            }

            if (TransferDate == null || TransferDate.Length == 0)
            {
                TransferDate = DateTime.Now.ToString("yyyy-MM-dd");
            }
            returnCode = new ReturnCode();
            returnCode.Code = 0;
           
            // The rows are the new customer's type-1 bills on the house. TransferInfo entries are
            // matched to them by position through dotCount, with no approval-flow checks.
            dt = this.QueryGeneralChargeForMoveIn(HouseID, NewCustomerID , TransferDate);
            string sql = "";
            int dotCount = 0;
            foreach (DataRow dataRow in dt.Rows)
            {
                string chargeDetailID = dataRow["ID"].ToString();
                
                string CustomerName = dataRow["CustomerName"].ToString().Length > 10 ? dataRow["CustomerName"].ToString().Substring(0, 6) + "..." : dataRow["CustomerName"].ToString();
                string HouseName = dataRow["HouseName"].ToString();
                string ChargeName = dataRow["ChargeName"].ToString();
                string ShouldChargeDate = Convert.ToDateTime(PublicFuction.CNullToDate(dataRow["ShouldChargeDate"].ToString())).ToString("yyyy-MM-dd");
                string CalcStartDate = Convert.ToDateTime(PublicFuction.CNullToDate(dataRow["CalcStartDate"].ToString())).ToString("yyyy.MM.dd");
                string CalcEndDate = Convert.ToDateTime(PublicFuction.CNullToDate(dataRow["CalcEndDate"].ToString())).ToString("yyyy.MM.dd");
                DateTime dtCalcStartDate = (DateTime)dataRow["CalcStartDate"];
                DateTime dtCalcEndDate = (DateTime)dataRow["CalcEndDate"];
                DateTime dtMoveInDate = DateTime.Parse(TransferDate);
                string Amount = dataRow["Amount"].ToString();
                string Price = dataRow["Price"].ToString();
                string ActualChargeSum = dataRow["ActualChargeSum"].ToString();
                string IsCheck = dataRow["IsCheck"].ToString();
                string CheckUserID = dataRow["CheckUserID"].ToString();
                string CheckDate = PublicFuction.CNullToDate(dataRow["CheckDate"]).ToString("yyyy-MM-dd");
                string Discount = dataRow["Discount"].ToString();
                string IsPaid = dataRow["IsPaid"].ToString();
                string ChargeItemID = dataRow["ChargeItemID"].ToString();
                string ChargeID = dataRow["ChargeID"].ToString();
                string ChargeSource = dataRow["ChargeSource"].ToString();
                string PaidChargeSum = dataRow["PaidChargeSum"].ToString();

                string IsClosing = "0";
                dotCount += 1;
                // Positional, as in DoCustomerChargeTransferNew. A TransferInfo with fewer entries
                // than rows throws IndexOutOfRangeException.
                IsClosing = TransferInfo.Split('#')[dotCount].Split('&')[0];
                string _IsClosing = TransferInfo.Split('#')[dotCount].Split('&')[1];
                
                long backUpID = 0;
                // Strict on both ends, so a move-in on the end date goes to the last branch.
                if (dtMoveInDate > dtCalcStartDate && dtMoveInDate < dtCalcEndDate) //入住日期在账单日期范围内
                {
                    returnCode = KeepFailure(returnCode, SaveOldChargeDetail(chargeDetailID, out backUpID));
                    if (IsPaid == "0")//应收
                    {
                        //为所有人计算账单金额计算应退金额和租房业主欠款金额
                        decimal decChargeSum;
                        if (IsClosing == "0")
                        {
                            // The share here is the part before the move-in date, which goes to
                            // the old customer.
                            decChargeSum = CalcOldCustomerCharge(decimal.Parse(ActualChargeSum), dtCalcStartDate, dtCalcEndDate, dtMoveInDate);
                        }
                        else
                        {
                            decChargeSum = decimal.Parse(_IsClosing);
                        }
                        decimal OldCustomerCharge = decimal.Parse(ActualChargeSum) - decChargeSum;   //租房费用
                        decChargeSum = decChargeSum + decimal.Parse(Discount);
                        // Here the original row keeps the later part (move-in date to end), and
                        // the old customer gets the earlier part as a new row.
                        returnCode = KeepFailure(returnCode, CustomerChargeDetailUpdate(chargeDetailID, ChargeID, dtMoveInDate.ToString("yyyy-MM-dd"), CalcEndDate, ShouldChargeDate, OldCustomerCharge.ToString(), IsCheck, CheckUserID, CheckDate));
                        // Example: actual 300, a 30-day period and move-in on day 11. The original
                        // row keeps 200 from the move-in date to the end, and a new row of 100
                        // plus the discount covers the start to the day before move-in for
                        // OldCustomerID.
                        returnCode = KeepFailure(returnCode, CustomerChargeDetailAdd(HouseID, CustomerName, OldCustomerID, ChargeID, CalcStartDate, dtMoveInDate.AddDays(-1).ToString("yyyy-MM-dd"), ShouldChargeDate, decChargeSum.ToString(), ChargeSource, Price, Amount, chargeDetailID));   //退租费用
                    }
                    else if (IsPaid == "1")//部分收清
                    {
                        //为所有人计算账单金额计算应退金额和租房业主欠款金额
                        decimal decChargeSum;
                        if (IsClosing == "0")
                        {
                            decChargeSum = CalcOldCustomerCharge(decimal.Parse(ActualChargeSum), dtCalcStartDate, dtCalcEndDate, dtMoveInDate);
                        }
                        else
                        {
                            decChargeSum = decimal.Parse(_IsClosing);
                        }
                        decimal OldCustomerCharge = decimal.Parse(ActualChargeSum) - decChargeSum;   //退租费用
                        decChargeSum = decChargeSum + decimal.Parse(Discount);
                        
                        decimal decHadPaid = decimal.Parse(PaidChargeSum);
                        // The paid sum is compared with the old customer's share including the
                        // discount.
                        if (decHadPaid < decChargeSum) //租客收取的费用小于业主应收金额
                        {

                            returnCode = KeepFailure(returnCode, CustomerChargeDetailUpdate(chargeDetailID, ChargeID, dtMoveInDate.ToString("yyyy-MM-dd"), CalcEndDate, ShouldChargeDate, OldCustomerCharge.ToString(), IsCheck, CheckUserID, CheckDate));
                            returnCode = KeepFailure(returnCode, CustomerChargeDetailAdd(HouseID, CustomerName, OldCustomerID, ChargeID, CalcStartDate, dtMoveInDate.AddDays(-1).ToString("yyyy-MM-dd"), ShouldChargeDate, decChargeSum.ToString(), ChargeSource, Price, Amount, chargeDetailID));   //租房费用
                        }
                        else
                        {
                            // Example: actual 300, paid 150 and share 100. The original row, now
                            // starting on the move-in date, is written with 150 and an empty end
                            // date, and the old customer's new row gets 150.
                            decChargeSum = decHadPaid;
                            OldCustomerCharge = decimal.Parse(ActualChargeSum) - decChargeSum;

                            returnCode = KeepFailure(returnCode, CustomerChargeDetailUpdate(chargeDetailID, ChargeID, dtMoveInDate.ToString("yyyy-MM-dd"), "", "", decChargeSum.ToString(), IsCheck, CheckUserID, CheckDate));
                            returnCode = KeepFailure(returnCode, CustomerChargeDetailAdd(HouseID, CustomerName, OldCustomerID, ChargeID, CalcStartDate, dtMoveInDate.AddDays(-1).ToString("yyyy-MM-dd"), ShouldChargeDate, OldCustomerCharge.ToString(), ChargeSource, Price, Amount, chargeDetailID));   //租房费用
                        }
                    }
                    returnCode = KeepFailure(returnCode, UpdateNewChargeDetailID(HouseID, backUpID));
                    // The backup is tied to the open move-in record (MoveInFlag 0) of the new
                    // customer. More than one such record makes the subquery fail.
                    returnCode = KeepFailure(returnCode, UpdateMoveInID(HouseID,NewCustomerID,backUpID));

                }
                else if (dtMoveInDate <= dtCalcStartDate)
                {
                    // Bills that start on or after the move-in date change only when the entry
                    // asks for a fixed amount. Otherwise nothing happens, not even a backup.
                    if (IsClosing == "1")//结转
                    {
                        returnCode = KeepFailure(returnCode, SaveOldChargeDetail(chargeDetailID, out backUpID));
                        decimal decChargeSum = decimal.Parse(_IsClosing);
                        decimal OldCustomerCharge = decimal.Parse(ActualChargeSum) - decChargeSum;
                        // Example: actual 300 and amount 80. The original row keeps 220 with its
                        // dates, and the old customer gets a new row of 80 for the full period.
                        // The discount is not added in this branch.
                        returnCode = KeepFailure(returnCode, CustomerChargeDetailUpdate(chargeDetailID, ChargeID, "", "", ShouldChargeDate, OldCustomerCharge.ToString(), IsCheck, CheckUserID, CheckDate));
                        returnCode = KeepFailure(returnCode, CustomerChargeDetailAdd(HouseID, CustomerName, OldCustomerID, ChargeID, CalcStartDate, CalcEndDate, ShouldChargeDate, decChargeSum.ToString(), ChargeSource, Price, Amount, chargeDetailID));
                        returnCode = KeepFailure(returnCode, UpdateNewChargeDetailID(HouseID, backUpID));
                        returnCode = KeepFailure(returnCode, UpdateMoveInID(HouseID, NewCustomerID, backUpID));
                    }
                }
                else if (dtMoveInDate >= dtCalcEndDate) //入住日期在账单日期范围之后
                {
                    // Here the backup is always taken, before the IsClosing test.
                    returnCode = KeepFailure(returnCode, SaveOldChargeDetail(chargeDetailID, out backUpID));
                    if (IsClosing == "0")//不结转
                    {
                        // A bill ending on or before the move-in date is handed back to the old
                        // customer in full.
                        sql = " UPDATE Wygl_Charge_CustomerChargeDetail SET CustomerID=@CustomerID WHERE ID=" + chargeDetailID;
                        // The whole row is reassigned to OldCustomerID, and the link updates still
                        // run after it.
                        returnCode = KeepFailure(returnCode, ExecuteWithCustomerID(sql, OldCustomerID));
                    }
                    else
                    {
                        decimal decChargeSum;
                        decChargeSum = decimal.Parse(_IsClosing);
                        decimal OldCustomerCharge = decimal.Parse(ActualChargeSum) - decChargeSum;
                        decChargeSum = decChargeSum + decimal.Parse(Discount);

                        // The fixed amount plus the discount goes to the old customer as a new
                        // full-period row, and the original keeps the rest. Example: actual 300,
                        // amount 100 and discount 10 give the original 200 and the new row 110.
                        returnCode = KeepFailure(returnCode, CustomerChargeDetailUpdate(chargeDetailID, ChargeID, "", "", ShouldChargeDate, OldCustomerCharge.ToString(), IsCheck, CheckUserID, CheckDate));
                        returnCode = KeepFailure(returnCode, CustomerChargeDetailAdd(HouseID, CustomerName, OldCustomerID, ChargeID, CalcStartDate, CalcEndDate, ShouldChargeDate, decChargeSum.ToString(), ChargeSource, Price, Amount, chargeDetailID));
                    }
                    returnCode = KeepFailure(returnCode, UpdateNewChargeDetailID(HouseID, backUpID));
                    returnCode = KeepFailure(returnCode, UpdateMoveInID(HouseID, NewCustomerID, backUpID));

                }
            }
            if (returnCode.Code < 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 保存应收款变更记录，保存backUpID
        /// </summary>
        /// <param name="ChargeDetailID">应收款ID</param>
        /// <param name="backUpID">变更记录ID</param>
        /// <returns></returns>
        private ReturnCode SaveOldChargeDetailNew(string ChargeDetailID, out long backUpID)
        {
            // Copies every listed column of the bill into the backup table, storing the source ID
            // in OldCustomerChargeDetailID. In the same batch it then selects SCOPE_IDENTITY(), so
            // the identity of the inserted backup row comes back as the only result.
            // ChargeDetailID is placed into the SQL text twice, once as a selected value and once
            // in the WHERE clause.
            string sql = "";
            backUpID = 0;
            //结转前将记录保存到备份表中
            sql = @"INSERT INTO Wygl_Charge_CustomerChargeDetail_Backup(OldCustomerChargeDetailID,[CustomerID],[HouseID],[MeterID],[ChargeItemID],[ChargeID],[ShouldChargeDate],[CalcStartDate],[CalcEndDate],[Price],[Amount],[ChargeSum],[Discount],[DelaySum],[DelayDays],[DelayDiscount],[ActualChargeSum],[Rate],[IsCheck],[CheckUserID],[CheckDate],[DelayDate],[ShouldPaid],[PaidChargeSum],[IsPaid],[PaidDate],[ChargeSource],[PaidCustomerType],[LastReadDegree],[CurrentReadDegree],[UseDegrees],[Dynameter],[IsClosing],[Remark],[DummyMeterID],[ServicesID],[IsEdit],[DiscountType],[PrecinctID])"
                     + "SELECT " + ChargeDetailID + ",[CustomerID],[HouseID],[MeterID],[ChargeItemID],[ChargeID],[ShouldChargeDate],[CalcStartDate],[CalcEndDate],[Price],[Amount],[ChargeSum],[Discount],[DelaySum],[DelayDays],[DelayDiscount],[ActualChargeSum],[Rate],[IsCheck],[CheckUserID],[CheckDate],[DelayDate],[ShouldPaid],[PaidChargeSum],[IsPaid],[PaidDate],[ChargeSource],[PaidCustomerType],[LastReadDegree],[CurrentReadDegree],[UseDegrees],[Dynameter],[IsClosing],[Remark],[DummyMeterID],[ServicesID],[IsEdit],[DiscountType],[PrecinctID]"
                     +"FROM Wygl_Charge_CustomerChargeDetail WHERE ID = " + ChargeDetailID + " "
                     + " SELECT SCOPE_IDENTITY() ";
            DataTable dt = new DataTable();
            // No parameter list is passed, because the ID is already in the SQL text.
            ReturnCode returnCode = DataSource.Query(sql, null, dt);
            if(dt !=null)
            {
                // This reads the first row without checking that it exists. It relies on the query
                // returning the SCOPE_IDENTITY row.
                backUpID = PublicFuction.CNullToInt64(dt.Rows[0][0]);
            }
            return returnCode;
        }

        /// <summary>
        /// 保存应收款变更记录，保存backUpID
        /// </summary>
        /// <param name="ChargeDetailID">应收款ID</param>
        /// <param name="backUpID">变更记录ID</param>
        /// <returns></returns>
        private ReturnCode SaveOldChargeDetail(string ChargeDetailID, out long backUpID)
        {
            // Same backup copy as SaveOldChargeDetailNew, with a line break before the final
            // SELECT. The transfer methods call this variant in every branch except one.
            backUpID = 0;
            string sql = "";
            //结转前将记录保存到备份表中
            sql = @"INSERT INTO Wygl_Charge_CustomerChargeDetail_Backup(OldCustomerChargeDetailID,[CustomerID],[HouseID],[MeterID],[ChargeItemID],[ChargeID],[ShouldChargeDate],[CalcStartDate],[CalcEndDate],[Price],[Amount],[ChargeSum],[Discount],[DelaySum],[DelayDays],[DelayDiscount],[ActualChargeSum],[Rate],[IsCheck],[CheckUserID],[CheckDate],[DelayDate],[ShouldPaid],[PaidChargeSum],[IsPaid],[PaidDate],[ChargeSource],[PaidCustomerType],[LastReadDegree],[CurrentReadDegree],[UseDegrees],[Dynameter],[IsClosing],[Remark],[DummyMeterID],[ServicesID],[IsEdit],[DiscountType],[PrecinctID])"
                     + "SELECT " + ChargeDetailID + ",[CustomerID],[HouseID],[MeterID],[ChargeItemID],[ChargeID],[ShouldChargeDate],[CalcStartDate],[CalcEndDate],[Price],[Amount],[ChargeSum],[Discount],[DelaySum],[DelayDays],[DelayDiscount],[ActualChargeSum],[Rate],[IsCheck],[CheckUserID],[CheckDate],[DelayDate],[ShouldPaid],[PaidChargeSum],[IsPaid],[PaidDate],[ChargeSource],[PaidCustomerType],[LastReadDegree],[CurrentReadDegree],[UseDegrees],[Dynameter],[IsClosing],[Remark],[DummyMeterID],[ServicesID],[IsEdit],[DiscountType],[PrecinctID]"
                     +"FROM Wygl_Charge_CustomerChargeDetail WHERE ID = " + ChargeDetailID + " \r\n"
                     + " SELECT SCOPE_IDENTITY() ";
            DataTable dt = new DataTable();
            ReturnCode returnCode = DataSource.Query(sql, null, dt);
            if (dt != null)
            {
                // The backup identity from the batch's result row becomes the out value, and the
                // caller uses it for the link updates.
                backUpID = PublicFuction.CNullToInt64(dt.Rows[0][0]);
            }
            return returnCode;
        }

        //结转后修改备份表中的结转后的应收款ID
        private ReturnCode UpdateNewChargeDetailID(string HouseID, long backUpID)
        {
            // @MaxID is declared as VARCHAR, so the highest bill ID for the house is passed as
            // text into the backup's NewCustomerChargeDetailID column. The read uses NOLOCK, so
            // uncommitted rows can be seen.
            string sql = "";
            sql = "DECLARE @MaxID VARCHAR(100) \r\n";
            // MAX(ID) is taken to be the row just added by CustomerChargeDetailAdd.
            sql += "SELECT @MaxID=MAX(ID) FROM Wygl_Charge_CustomerChargeDetail  with (nolock) WHERE HouseID=@HouseID \r\n";
            // backUpID is placed directly into the SQL text. With a value of 0, only a backup row
            // whose id is 0 could be updated.
            sql += "UPDATE Wygl_Charge_CustomerChargeDetail_Backup SET NewCustomerChargeDetailID=@MaxID WHERE id=" + backUpID;
            ParameterList parameterList = new ParameterList();
            parameterList.addParameter("@HouseID", SqlDbType.BigInt, 0, HouseID);
            return DataSource.Execute(sql, parameterList);
            
        }

        /// <summary>
        /// 结转后修改备份表中的转让或租赁ID
        /// Mode：0--转让时，1--租赁时
        /// </summary>
        /// <param name="Mode"></param>
        /// <param name="HouseID"></param>
        /// <param name="backUpID"></param>
        /// <returns></returns>
        private ReturnCode UpdateTenementSalesID(int Mode,string HouseID, long backUpID)
        {
            // Builds a three-part batch: declare, look up the newest sale or rent ID for the
            // house, and write it to the backup row.
            string sql = "";
            string tempMaxSalesIDWhere = "";
            sql = "DECLARE @MaxSalesID VARCHAR(100) \r\n";
            // Mode 0 links to the latest sale record for the house and Mode 1 to the latest rent
            // record. Any other value leaves @MaxSalesID null.
            if (Mode == 0)
            {
                tempMaxSalesIDWhere = "SELECT @MaxSalesID=MAX(ID) FROM Wygl_Tenement_Sales  with (nolock) WHERE HouseID=@HouseID \r\n";
            }
            else if (Mode == 1)
            {
                tempMaxSalesIDWhere = "SELECT @MaxSalesID=MAX(ID) FROM Wygl_Tenement_RentMaster with (nolock)  WHERE HouseID=@HouseID \r\n";
            }
            sql = sql + tempMaxSalesIDWhere;
            // MAX over no rows also gives NULL, so a house without sale or rent records gets a
            // NULL TenementSalesID on the backup row.
            sql = sql + "UPDATE Wygl_Charge_CustomerChargeDetail_Backup SET TenementSalesID =@MaxSalesID WHERE id=" + backUpID + " \r\n";
            ParameterList parameterList = new ParameterList();
            parameterList.addParameter("@HouseID", SqlDbType.BigInt, 0, HouseID);
            ReturnCode returnCode = DataSource.Execute(sql, parameterList);
            return returnCode;
        }

        /// <summary>
        /// 结转后修改备份表中的入住ID
        /// </summary>
        private ReturnCode UpdateMoveInID(string HouseID, string CustomerID, long backUpID)
        {
            // For move-in, the TenementSalesID column receives the ID of the customer's open
            // move-in record on the house. If there is no such record, the column is set to NULL.
            string sql = "";
            sql = "UPDATE Wygl_Charge_CustomerChargeDetail_Backup SET TenementSalesID \r\n"
                 + "=(select id from Wygl_Tenement_MoveInMaster where HouseID=@HouseID and CustomerID=@CustomerID and MoveInFlag=0) \r\n"
                 + "WHERE id=" + backUpID;
            ParameterList parameterList = new ParameterList();
            parameterList.addParameter("@HouseID", SqlDbType.BigInt, 0, HouseID);
            parameterList.addParameter("@CustomerID", SqlDbType.VarChar, 0, CustomerID);
            ReturnCode returnCode = DataSource.Execute(sql, parameterList);
            return returnCode;
        }

        private static ReturnCode KeepFailure(ReturnCode previous, ReturnCode current)
        {
            // Keeps the first failure. Example: a previous code of -999 and a current code of 5
            // give -999, while 0 and -1 give -1. A null previous returns current. Positive codes
            // are not failures, and CustomerChargeDetailAdd's code is a bill ID.
            return (previous != null && previous.Code < 0) ? previous : current;
        }

        private ReturnCode ExecuteWithCustomerID(string sql, string CustomerID)
        {
            // Only @CustomerID is bound, so every SQL passed here must use that exact parameter
            // name and carry any other values in its text.
            ParameterList parameterList = new ParameterList();
            parameterList.addParameter("@CustomerID", SqlDbType.VarChar, 0, CustomerID);
            return DataSource.Execute(sql, parameterList);
        }

        private ReturnCode CustomerChargeDetailAdd(string HouseID, string OldCustomerName, string NewCustomerID, string ChargeID, string CalcStartDate, string CalcEndDate, string ShouldChargeDate, string ChargeSum, string ChargeSource, string Price, string Amount)
        {
            // Sends RowID "0", which CNullToInt64 turns into 0 for the @RowID parameter.
            return CustomerChargeDetailAdd( HouseID,  OldCustomerName,  NewCustomerID,  ChargeID,  CalcStartDate,  CalcEndDate,  ShouldChargeDate,  ChargeSum,  ChargeSource,  Price,  Amount,  "0");
        }

        private ReturnCode CustomerChargeDetailAdd(string HouseID, string OldCustomerName, string NewCustomerID, string ChargeID, string CalcStartDate, string CalcEndDate, string ShouldChargeDate, string ChargeSum, string ChargeSource, string Price, string Amount, string RowID)
        {
            ReturnCode returnCode = new ReturnCode();
            string sqlStr = "";
            // The remark names an automatic carry-over of receivables on property transfer,
            // followed by the old customer's name as shortened by the caller. The same text is
            // written for sale, rent and move-in calls.
            string CusChargeDetailEditMemo = "房产转让自动结转应收款,老业主为:" + OldCustomerName;
            try
            {
                ParameterList parameterList = new ParameterList();
                parameterList.addParameter("@HouseID", SqlDbType.BigInt, 0, HouseID);
                // The new customer ID is sent as text of up to 36 characters.
                parameterList.addParameter("@CustomerID", SqlDbType.VarChar, 36, NewCustomerID);
                parameterList.addParameter("@MeterID", SqlDbType.BigInt, 0, 0);
                parameterList.addParameter("@DummyMeterID", SqlDbType.BigInt, 0, 0);
                parameterList.addParameter("@ChargeID", SqlDbType.BigInt, 0, ChargeID);
                // The dotted start and end strings, and the yyyy-MM-dd ones, are ten characters,
                // matching the declared size of 10.
                parameterList.addParameter("@CalcStartDate", SqlDbType.VarChar, 10, CalcStartDate);
                parameterList.addParameter("@CalcEndDate", SqlDbType.VarChar, 10, CalcEndDate);
                parameterList.addParameter("@ShouldChargeDate", SqlDbType.VarChar, 10, ShouldChargeDate);
                parameterList.addParameter("@Price", SqlDbType.Decimal, 0, Price);
                // Amount is converted with CNullToDec, while Price and ChargeSum are passed as the
                // strings the callers built.
                parameterList.addParameter("@Amount", SqlDbType.Decimal, 0, PublicFuction.CNullToDec(Amount));
                parameterList.addParameter("@ChargeSum", SqlDbType.Decimal, 0, ChargeSum);
                // The new row always starts with discount 0, rate 1, meter IDs 0, readings -1 and
                // Dynameter 1, whatever the original bill held.
                parameterList.addParameter("@Discount", SqlDbType.Decimal, 0, 0);
                parameterList.addParameter("@Rate", SqlDbType.Decimal, 0, 1);
                parameterList.addParameter("@IsCheck", SqlDbType.VarChar, 10, "1");//系统自动产生的应收款直接审核
                // These read the user from the current session, so the method only works inside an
                // ASP.NET request that has a logged-in user.
                parameterList.addParameter("@CheckUserID", SqlDbType.VarChar, 10, HttpContext.Current.Session["UserID"]);
                parameterList.addParameter("@CheckDate", SqlDbType.VarChar, 10, DateTime.Today.ToString("yyyy-MM-dd"));
                parameterList.addParameter("@ChargeSource", SqlDbType.VarChar, 10, ChargeSource);
                parameterList.addParameter("@LastReadDegree", SqlDbType.Decimal, 0, -1);
                parameterList.addParameter("@CurrentReadDegree", SqlDbType.Decimal, 0, -1);
                parameterList.addParameter("@UseDegrees", SqlDbType.Decimal, 0, -1);
                parameterList.addParameter("@Dynameter", SqlDbType.Decimal, 0, 1);
                parameterList.addParameter("@RowID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(RowID));
                parameterList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"]);
                // The procedure's ReturnCode becomes this method's result. Its Code is also used
                // below as the new row's ID.
                returnCode = DataSource.RunProc("Charge_Calc_AddChargeDetailForTransfer", parameterList);
                parameterList.clareParameters();
                // The procedure's return code is used as the new bill ID for the edit log. A
                // negative error code is logged as if it were an ID.
                sqlStr = "declare @NewID bigint \r\nselect @NewID=" + returnCode.Code.ToString() + " \r\n"
                       + "INSERT INTO Wygl_Charge_ChargeDetailEdit(ChargeDetailID,UserID,OperatorDate,Remark) VALUES(@NewID,@EditUserID,@OperatorDate,@Remark)";
                ParameterList editParameterList = new ParameterList();
                editParameterList.addParameter("@EditUserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"].ToString());
                // OperatorDate comes from DateTime.Now.ToString(), whose format follows the
                // current culture.
                editParameterList.addParameter("@OperatorDate", SqlDbType.VarChar, 0, DateTime.Now.ToString());
                editParameterList.addParameter("@Remark", SqlDbType.NVarChar, 0, CusChargeDetailEditMemo);
                DataSource.Execute(sqlStr, editParameterList);
            }
            catch (Exception ex)
            {
                // Any exception, including a missing session or a procedure error, becomes code
                // -999 with the message passed through GetReplacedMessage. KeepFailure then keeps
                // that code in the caller.
                returnCode.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                returnCode.Code = -999;
            }
            return returnCode;
        }

        private ReturnCode CustomerChargeDetailUpdate(string ID, string ChargeID, string CalcStartDate, string CalcEndDate, string ShouldChargeDate, string ChargeSum, string IsCheck, string CheckUserID, string CheckDate)
        {
            // The Discount value "-1" is passed to the stored procedure in place of a discount
            // amount.
            return CustomerChargeDetailUpdate( ID,  ChargeID,  CalcStartDate,  CalcEndDate,  ShouldChargeDate,  ChargeSum,  IsCheck,  CheckUserID,  CheckDate,  "-1");
        }

        private ReturnCode CustomerChargeDetailUpdate(string ID, string ChargeID, string CalcStartDate, string CalcEndDate, string ShouldChargeDate, string ChargeSum, string IsCheck, string CheckUserID, string CheckDate, string Discount)
        {
            ReturnCode returnCode = new ReturnCode();
            try
            {
                ParameterList parameterList = new ParameterList();
                parameterList.addParameter("@ID", SqlDbType.BigInt, 0, ID);
                parameterList.addParameter("@ChargeID", SqlDbType.BigInt, 0, ChargeID);
                // Callers pass empty strings where they set no new date. What the procedure does
                // with an empty value is decided inside it.
                parameterList.addParameter("@CalcStartDate", SqlDbType.VarChar, 10, CalcStartDate);
                parameterList.addParameter("@CalcEndDate", SqlDbType.VarChar, 10, CalcEndDate);
                parameterList.addParameter("@ShouldChargeDate", SqlDbType.VarChar, 10, ShouldChargeDate);
                parameterList.addParameter("@ChargeSum", SqlDbType.Decimal, 0, ChargeSum);
                // Discount is sent as text of up to ten characters, so both amounts and the "-1"
                // value fit through the same parameter.
                parameterList.addParameter("@Discount", SqlDbType.VarChar, 10, Discount);
                parameterList.addParameter("@IsCheck", SqlDbType.VarChar, 10, IsCheck);
                parameterList.addParameter("@CheckUserID", SqlDbType.VarChar, 10, CheckUserID);
                parameterList.addParameter("@CheckDate", SqlDbType.VarChar, 10, CheckDate);
                // ChargeSource is always "1" here, whatever the bill's own ChargeSource is.
                parameterList.addParameter("@ChargeSource", SqlDbType.VarChar, 10, "1");
                parameterList.addParameter("@LastReadDegree", SqlDbType.Decimal, 0, -1);
                parameterList.addParameter("@CurrentReadDegree", SqlDbType.Decimal, 0, -1);
                parameterList.addParameter("@UseDegrees", SqlDbType.Decimal, 0, -1);
                // The user ID comes from the session. Outside a request with a session, the
                // exception is caught and the call returns -999.
                parameterList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"]);
                returnCode = DataSource.RunProc("Charge_Calc_UpdateChargeDetail", parameterList);
                parameterList.clareParameters();
            }
            catch (Exception ex)
            {
                returnCode.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                returnCode.Code = -999;
            }
            return returnCode;
        }
        /// <summary>
        /// Runs Charge_Calc_Administrator for one house, customer, charge and date range, with
        /// ShouldChargeDate empty, ChargeSource 1 and IsCalc 0, filling the DataTable passed in.
        /// </summary>
        private ReturnCode CalcForAdministrator(string HouseID, string CustomerID, string CalcStartDate, string CalcEndDate, string CalcType, string ChargeID, DataTable dt)
        {
            ReturnCode returnCode = new ReturnCode();
            try
            {
                ParameterList parameterList = new ParameterList();
                parameterList.addParameter("@HouseID", SqlDbType.BigInt, 0, HouseID);
                parameterList.addParameter("@CustomerID", SqlDbType.VarChar, 36, CustomerID);
                parameterList.addParameter("@CalcStartDate", SqlDbType.VarChar, 10, CalcStartDate);
                parameterList.addParameter("@CalcEndDate", SqlDbType.VarChar, 10, CalcEndDate);
                parameterList.addParameter("@ShouldChargeDate", SqlDbType.VarChar, 10, "");
                parameterList.addParameter("@CalcType", SqlDbType.TinyInt, 0, CalcType);
                parameterList.addParameter("@ChargeSource", SqlDbType.TinyInt, 0, 1);
                parameterList.addParameter("@IsCalc", SqlDbType.TinyInt, 0, 0);
                parameterList.addParameter("@ChargeID", SqlDbType.BigInt, 0, ChargeID);
                parameterList.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"].ToString());
                returnCode = DataSource.RunProc("Charge_Calc_Administrator", parameterList, dt);
                parameterList.clareParameters();
            }
            catch (Exception ex)
            {
                returnCode.Code = -999;
                // Unlike the other helpers, the raw exception message is stored, without
                // GetReplacedMessage.
                returnCode.Summary = ex.Message;
            }
            return returnCode;
        }

        /// <summary>
        /// 为租房计算账款
        /// </summary>
        /// <param name="HouseID"></param>
        /// <param name="CustomerID"></param>
        /// <param name="dStartDate"></param>
        /// <param name="dEndDate"></param>
        /// <param name="ChargeID"></param>
        /// <returns></returns>
        public decimal CalcOldCustomerCharge(string HouseID, string CustomerID, DateTime dStartDate, DateTime dEndDate, string ChargeID)
        {
            DataTable drOfficeMasterInfo = new DataTable();
            // Asks the procedure to calculate with CalcType "1" over the given dates, formatted as
            // yyyy-MM-dd, and reads the first returned row.
            CalcForAdministrator(HouseID, CustomerID, dStartDate.ToString("yyyy-MM-dd"), dEndDate.ToString("yyyy-MM-dd"), "1", ChargeID, drOfficeMasterInfo);
            if (drOfficeMasterInfo != null && drOfficeMasterInfo.Rows.Count > 0)
            {
                // Uses the ChargeSum of the first row that Charge_Calc_Administrator returns. A
                // failure or empty result gives 0.
                return (decimal)drOfficeMasterInfo.Rows[0]["ChargeSum"];
            }
            return 0;
        }


        /// <summary>
        /// 为退租计算结转金额
        /// </summary>
        /// <param name="ActualChargeSum">账款总额</param>
        /// <param name="dStartDate">账款开始日期</param>
        /// <param name="dEndDate">账款终止日期</param>
        /// <param name="dTransferDate">退租生效日期</param>
        /// <returns></returns>
        public static decimal CalcOldCustomerCharge(decimal ActualChargeSum, DateTime dStartDate, DateTime dEndDate, DateTime dTransferDate)
        {
            // Static, so the transfer methods and other callers can use it without an instance. It
            // reads only its arguments.
            decimal decChargeSum = 0;
            // Days counts whole days from the start date up to, but not including, the transfer
            // date. This matches the old bill being cut off at the day before the transfer date.
            int iOldCustomer = (dTransferDate - dStartDate).Days;
            // The +1 makes the period inclusive of both the start and the end date. Example: 1 to
            // 30 June counts as 30 days, not 29.
            int ChargeDays = (dEndDate - dStartDate).Days + 1;
            // Prorates by whole days: the old occupant pays for days before the transfer date,
            // over an inclusive period length. Example: a bill of 300.0 for 1 to 30 June with
            // transfer on 11 June gives 10 days of 30, so 300 × 10 / 30 = 100.0. The result is
            // rounded to one decimal place, so the two shares can differ from an exact split by a
            // few hundredths. A transfer date before the start gives a negative share.
            return decChargeSum = Math.Round((ActualChargeSum * iOldCustomer / (decimal)ChargeDays), 1);
            
        }
        /// <summary>
        /// 费用结转(旧房客费用转为新房客费用的业务逻辑)
        /// </summary>
        /// <param name="chargeDetailId">旧房客明细ID</param>
        /// <param name="rentMasterID">出租ID</param>
        /// <param name="oldChargeSum">旧的金额</param>
        /// <param name="_oldChargeSum">新的金额</param>
        /// <param name="customerId">客户ID</param>
        /// <param name="transferStartDate">费用开始日期</param>
        /// <param name="transferEndDate">费用结束日期</param>
        /// <param name="newChargeSum">结转金额</param>
        /// <param name="userId">操作人ID</param>
        public ReturnCode RentChargeTransfer(string chargeDetailId, string rentMasterID, string oldChargeSum, string _oldChargeSum, string customerId, string transferStartDate
            , string transferEndDate, string newChargeSum, string userId)
        {
            // Wraps Charge_Calc_ChargeTransfer. All values arrive as strings and are converted by
            // the parameter list to the declared SQL types, so a non-numeric ID or amount, or an
            // unparsable date, fails there.
            ParameterList parameterList = new ParameterList();
            parameterList.addParameter("@ID",SqlDbType.BigInt,8,chargeDetailId);
            parameterList.addParameter("@RentMasterID",SqlDbType.BigInt,8,rentMasterID);
            parameterList.addParameter("@OldChargeSum",SqlDbType.Decimal,18,oldChargeSum);
            parameterList.addParameter("@_OldChargeSum",SqlDbType.Decimal,18,_oldChargeSum);
            parameterList.addParameter("@customerId", SqlDbType.BigInt, 8, customerId);
            parameterList.addParameter("@TransferStartDate",SqlDbType.DateTime,18,transferStartDate);
            parameterList.addParameter("@TransferEndDate",SqlDbType.DateTime,18,transferEndDate);
            parameterList.addParameter("@NewChargeSum",SqlDbType.Decimal,18,newChargeSum);
            parameterList.addParameter("@UserID",SqlDbType.BigInt,8,userId);
            // The procedure's ReturnCode is returned to the caller unchanged.
            ReturnCode returnCode = DataSource.RunProc("Charge_Calc_ChargeTransfer", parameterList);
            return returnCode;
        }


        public DataTable GetCustomerInfo(string CustomerID)
        {
            // Returns a table with the ID column only. It has one row when the customer exists and
            // none when it does not.
            string sql = " select ID from Wygl_Tenement_CustomerInfo  with (nolock) where ID=@CustomerID";

            ParameterList parameterList = new ParameterList();
            parameterList.addParameter("@CustomerID", SqlDbType.VarChar, 0, CustomerID);
            DataTable dt = new DataTable();
            ReturnCode returnCode = DataSource.Query(sql, parameterList, dt);
            return dt;
        }

        /// <summary>
        /// 查询是否可以上级财务确认
        /// </summary>
        /// <param name="TransferInfo"></param>
        public string CheckCustomerChargeTransfer(string TransferInfo)
        {
            string returnVal = "";
            // Needs a non-null TransferInfo. The layout matches DoCustomerChargeTransfer2, with
            // the bill ID in field 2 of each entry.
            int countIndex = TransferInfo.Split('#').Length;
            string[] tranInfo = TransferInfo.Split('#');
            if (countIndex > 2)
            {
                // Skips the date field and the two trailing flag fields, in the same layout as
                // DoCustomerChargeTransfer2. Returns the first non-empty approval list found.
                for (int i = 1; i <= tranInfo.Length - 3; i++)
                {
                    if (!string.IsNullOrEmpty(tranInfo[i]))
                    {
                        ShouldChargeDiscount shouldChargeDiscount = new ShouldChargeDiscount();
                        // Checks one bill at a time with ShouldChargeDiscount.GetInDiscountBPM, so
                        // the returned list covers only the first bill found in a flow.
                        returnVal = shouldChargeDiscount.GetInDiscountBPM(tranInfo[i].Split('&')[2]);
                        if (returnVal.Length > 0)
                        {
                            return returnVal;
                        }
                    }
                }
            }
            return returnVal;
        }

        /// <summary>
        /// 应收款是否在汇款中
        /// </summary>
        /// <param name="ids">应收款ID（xx,xx）</param>
        /// <returns></returns>
        public string IsChargeInRemittingBank(string ids)
        {
            // Returns "1" when any listed bill sits in a remittance that is unpaid (IsPaid 0) and
            // has an empty or NULL remark, and "0" otherwise. Because b.IsPaid is tested in WHERE,
            // detail rows without a matching remittance header never count.
            string returnVal = "0";
            string sqlStr = @"SELECT 1 FROM Wygl_Charge_ChargeRemittingBankDetail a WITH(NOLOCK) 
                            LEFT JOIN Wygl_Charge_ChargeRemittingBank b WITH(NOLOCK) ON a.RemittingID = b.ID
                            WHERE a.ChargeDetailID IN(SELECT F1 FROM dbo.f_splitstr(@IDS,','))
                            AND b.IsPaid = 0 and ISNULL(b.RemittingRemark,'')='' ";
            DataTable dt = new DataTable();
            ParameterList pa = new ParameterList();
            pa.addParameter("@IDS", SqlDbType.VarChar, 0, ids);
            // The query's ReturnCode is not examined. Only whether rows came back decides the
            // answer.
            DataSource.Query(sqlStr, pa, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                returnVal = "1";
            }
            return returnVal;
        }

    }
}
