/*
 * Updates an existing stock-out bill and a pair of linked transfer bills in the storehouse tables.
 * The UpdateOutBill overloads fill in a blank repair order number, a blank new bill number and a
 * null entity, and all of them end in the full overload. That overload may first reverse the
 * bill's check through OutBillUnCheck. It then turns each '&'-separated detail line into SQL rows
 * joined by UNION ALL, passes everything to the SH_InBillUpdate procedure, and may check the bill
 * again through OutBillCheck. updateMove runs a chain of guards that return negative codes, then
 * builds one transactional SQL batch that rewrites the transfer bill, its partner found through
 * RefID, their details and the frozen amounts in SH_MaterialBalance.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Data;

namespace WyglClass.StoreHouse
{
    public partial class StoreHouseBill:BelleRia.BusinessBase
    {

        /// <summary>
        /// 修改出库
        /// 用做程序调用 
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="InOutOpDate"></param>
        /// <param name="Flag"></param>
        /// <param name="StoreHouseID"></param>
        /// <param name="InOutUserID"></param>
        /// <param name="DrawUserID"></param>
        /// <param name="DrawDepartmentID"></param>
        /// <param name="UpdateUserID"></param>
        /// <param name="UpdateDate"></param>
        /// <param name="Remark"></param>
        /// <param name="BillDetials"></param>
        /// <param name="Usage"></param>
        /// <param name="ManuBillNo"></param>
        /// <returns></returns>
        public int UpdateOutBill(string ID, string InOutOpDate, string Flag, string StoreHouseID, string InOutUserID, string DrawUserID, string DrawDepartmentID, string UpdateUserID, string UpdateDate, string Remark, string[] BillDetails, string Usage, string ManuBillNo, string RepairOrderNo, string DrawUName, string ShareDeptID, string CostDeparmetID, string ApplyBuyBillNo)
        {
            // The message goes into a local variable and is discarded, so callers of this overload
            // only see the return code.
            string summary = string.Empty;
            // This call resolves to the overload that takes RepairOrderNo and an out Summary,
            // which then adds an empty NewBillNo and a null entity.
            return UpdateOutBill(ID, InOutOpDate, Flag, StoreHouseID, InOutUserID, DrawUserID, DrawDepartmentID, UpdateUserID, UpdateDate, Remark, BillDetails, Usage, ManuBillNo, RepairOrderNo, DrawUName, ShareDeptID, CostDeparmetID, ApplyBuyBillNo,out summary);
        }
        /// <summary>
        /// 修改出库单  报错消息作为输出参数
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="InOutOpDate"></param>
        /// <param name="Flag"></param>
        /// <param name="StoreHouseID"></param>
        /// <param name="InOutUserID"></param>
        /// <param name="DrawUserID"></param>
        /// <param name="DrawDepartmentID"></param>
        /// <param name="UpdateUserID"></param>
        /// <param name="UpdateDate"></param>
        /// <param name="Remark"></param>
        /// <param name="BillDetails"></param>
        /// <param name="Usage"></param>
        /// <param name="ManuBillNo"></param>
        /// <param name="Summary"></param>
        /// <returns></returns>
        public int UpdateOutBill(string ID, string InOutOpDate, string Flag, string StoreHouseID, string InOutUserID, string DrawUserID, string DrawDepartmentID, string UpdateUserID, string UpdateDate, string Remark, string[] BillDetails, string Usage, string ManuBillNo, string DrawUName, string ShareDeptID, string CostDeparmetID, string ApplyBuyBillNo, out string summary)
        {
            // Passes an empty RepairOrderNo, and ApplyBuyBillNo fills the ApplyBillID position of
            // the next overload.
            return UpdateOutBill(ID, InOutOpDate, Flag, StoreHouseID, InOutUserID, DrawUserID, DrawDepartmentID, UpdateUserID, UpdateDate, Remark, BillDetails, Usage, ManuBillNo,"", DrawUName, ShareDeptID, CostDeparmetID, ApplyBuyBillNo, out summary);
        }
        /// <summary>
        /// 修改出库单  报错消息作为输出参数
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="InOutOpDate"></param>
        /// <param name="Flag"></param>
        /// <param name="StoreHouseID"></param>
        /// <param name="InOutUserID"></param>
        /// <param name="DrawUserID"></param>
        /// <param name="DrawDepartmentID"></param>
        /// <param name="UpdateUserID"></param>
        /// <param name="UpdateDate"></param>
        /// <param name="Remark"></param>
        /// <param name="BillDetails"></param>
        /// <param name="Usage"></param>
        /// <param name="ManuBillNo"></param>
        /// <param name="Summary"></param>
        /// <returns></returns>
        public int UpdateOutBill(string ID, string InOutOpDate, string Flag, string StoreHouseID, string InOutUserID, string DrawUserID, string DrawDepartmentID, string UpdateUserID, string UpdateDate, string Remark, string[] BillDetails, string Usage, string ManuBillNo, string RepairOrderNo, string DrawUName, string ShareDeptID, string CostDeparmetID, string ApplyBillID, out string Summary)
        {
            // With an empty NewBillNo and a null entity, the six NC codes and the cost department
            // name reach the procedure as empty strings.
            return UpdateOutBill(ID, InOutOpDate, Flag, StoreHouseID, InOutUserID, DrawUserID, DrawDepartmentID, UpdateUserID, UpdateDate, Remark, BillDetails, Usage, ManuBillNo, RepairOrderNo, DrawUName, ShareDeptID, CostDeparmetID, ApplyBillID, "",null, out Summary);
        }
        /// <summary>
        /// 修改出库单  报错消息作为输出参数
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="InOutOpDate"></param>
        /// <param name="Flag"></param>
        /// <param name="StoreHouseID"></param>
        /// <param name="InOutUserID"></param>
        /// <param name="DrawUserID"></param>
        /// <param name="DrawDepartmentID"></param>
        /// <param name="UpdateUserID"></param>
        /// <param name="UpdateDate"></param>
        /// <param name="Remark"></param>
        /// <param name="BillDetails"></param>
        /// <param name="Usage"></param>
        /// <param name="ManuBillNo"></param>
        /// <param name="Summary"></param>
        /// <returns></returns>
        public int UpdateOutBill(string ID, string InOutOpDate, string Flag, string StoreHouseID, string InOutUserID,
            string DrawUserID, string DrawDepartmentID, string UpdateUserID,
            string UpdateDate, string Remark, string[] BillDetails, string Usage, string ManuBillNo,
            string RepairOrderNo, string DrawUName, string ShareDeptID, string CostDeparmetID,
            string ApplyBillID, string NewBillNo,WyglClass.StoreHouse.Model.StoreHouseBillEntity e,out string Summary)
        {
            
            // Summary is set first so that every early return leaves it defined.
            Summary = string.Empty;
            // When this system parameter is "0", the uncheck step below runs whatever the flag
            // list holds.
            string IsUnCheck = new BelleRia.Ado.SystemParamValue().getParamValue("30502010", "1");
            string bIsUnCheck = "1";
            string[] businessflags = new string[] { };
            // A comma-separated list of business flags, split only when it is non-empty. Otherwise
            // the array stays empty and every Contains call on it returns false.
            string businessflag = new BelleRia.Ado.SystemParamValue().getParamValue("30502020", "22");
            if (!string.IsNullOrEmpty(businessflag))
            {
                businessflags = businessflag.Split(',');
            }


            bool isCheck = false;
            string BusinessFlag = string.Empty;
            // The ID has its quotes doubled because Query takes raw condition text. dtBills is
            // used again in the detail loop, where its BillNo is read from Rows[0].
            DataTable dtBills = Query(" and A.ID='" + ID.CNullToStr().Replace("'", "''") + "' ");
            if (dtBills.Rows.Count > 0 && dtBills.Rows[0]["IsCheck"].ToString() == "1")
            {
                isCheck = true;
                BusinessFlag = dtBills.Rows[0]["businessflag"].ToString();
            }
            // Trace with a list {"X","Y"} and a stored checked bill with flag "X". A new Flag "Y"
            // is in the list, so bIsUnCheck stays "1" and no uncheck happens. A new Flag "Z" is
            // not in the list, so bIsUnCheck becomes "0".
            if (isCheck && (!businessflags.Contains(Flag) || (businessflags.Contains(Flag) && !businessflags.Contains(BusinessFlag))))
            {
                bIsUnCheck = "0";
            }

            // The uncheck path runs when the global parameter is "0", or when a list is configured
            // and the checked bill's flags fall outside it. An unchecked bill with the parameter
            // not "0" goes straight to building the details.
            if (IsUnCheck == "0" || (!string.IsNullOrEmpty(businessflag) && bIsUnCheck=="0"))
            {
                // The month-closing guard applies only when this parameter is "1". It returns -1
                // if the current month is closed and -2 if the previous month is not closed.
                if (new BelleRia.Ado.SystemParamValue().getParamValue("30502020", "4") == "1")
                {
                    //判断月结
                    if (MonthClosing.IsThisMonthClosing(InOutOpDate, StoreHouseID, "0"))
                    {
                        Summary = "本月已经结账,不能操作";
                        return -1;
                    }
                    if (!MonthClosing.IsLastMonthClosing(InOutOpDate, StoreHouseID, "0"))
                    {
                        Summary = "上月没有结账,不能操作";
                        return -2;
                    }
                }

                //判断是否存在已经生成红字的单据存在
                DataTable dt = new DataTable();
                BelleRia.Base.ParameterList redPar = new BelleRia.Base.ParameterList();
                // Any detail row of this bill with RedBackFlag above zero blocks the update with
                // -3.
                redPar.addParameter("@ID", System.Data.SqlDbType.BigInt, 8, ID);
                BelleRia.DataSource.Query("select 1 from SH_StoreHouseBillDetail  with (nolock) where StoreHouseBillID=@ID and RedBackFlag>0", redPar, dt);
                if (dt.Rows.Count > 0)
                {
                    Summary = "该出库单存在红字出库，不能修改";
                    return -3;
                }

                //删除以前的流水,释放资源 将库存减去，更新单据及明细
                int Code = new WyglClass.StoreHouse.StoreHouseBill().OutBillUnCheck(ID, BelleRia.Ado.SystemUsers.UserID.ToString());
                // A negative code from the uncheck is returned as is, Summary stays empty and the
                // update is not attempted.
                if (Code < 0) return Code;
            }
            
            // details collects one "select" row per detail line, joined by "union all", and each
            // row ends with its 1-based position.
            string details = "";
            int idx = 1;
            //填充Sh_StoreHouseBillDetail
            foreach (string BillDetail in BillDetails)
            {
                // A 12-field line gets "0" inserted after field 5 and another "0" appended, ending
                // with 14 fields. At 14 fields none of the length checks further down match it.
                string tempBillDetail = BillDetail;
                //出库明细比入库明细少一个属性
                if (tempBillDetail.Split('&').Length == 12)
                {
                    var s = tempBillDetail.Split('&');
                    s[5] = s[5] + "&0";
                    tempBillDetail = string.Join("&", s);
                    tempBillDetail = tempBillDetail + "&0";
                }
                else
                {
                    //免税和不免税判断
                    string MaterialID = tempBillDetail.Split('&')[0];
                    // Fields 0, 4, 10 and 6 are material, batch, red flag and amount, so these
                    // lines need at least 11 fields.
                    string BatchNo = tempBillDetail.Split('&')[4];
                    string RedFlag = tempBillDetail.Split('&')[10];
                    string Amount = tempBillDetail.Split('&')[6];

                    //单号不含_WCTZ时，需要根据单位成本计算无税金额
                    if (dtBills.Rows[0]["BillNo"].CNullToStr().IndexOf("_WCTZ") < 0)
                    {
                        // This runs only when the stored BillNo lacks "_WCTZ". The result replaces
                        // field 6 before the line is rebuilt.
                        Amount = GetResidueNoTaxAmount(MaterialID, RedFlag, BatchNo, Amount, ID.CNullToInt64());
                    }
                    var s = tempBillDetail.Split('&');
                    s[6] = Amount;
                    tempBillDetail = string.Join("&", s);
                }
                //不存在月末盘点的标志就增加一个标
                if (tempBillDetail.Split('&').Length == 15)
                {
                    // These three checks run in sequence. A 15-field line gains "&0", then "&3",
                    // then "&0", ending with 18 fields. A 16-field line gains "&3&0", a 17-field
                    // line gains "&0", and lines of other lengths are left as they are.
                    tempBillDetail = tempBillDetail + "&0";
                }
                //标志用来区分转移生成来的单据
                if (tempBillDetail.Split('&').Length == 16)
                {
                    tempBillDetail = tempBillDetail + "&3";
                }
                //没有成本核算类型时，加一个默认的成本核算类型
                if (tempBillDetail.Split('&').Length == 17)
                {
                    tempBillDetail = tempBillDetail + "&0";
                }
                if (idx == 1)
                {
                    // Trace: the line "M1&B'1" at idx 1 becomes select 'M1','B''1','1'. Quotes are
                    // doubled before each '&' becomes a column break, so a value that contains '&'
                    // turns into extra columns.
                    details += "select '" + tempBillDetail.Replace("'", "''").Replace("&", "','") + "','" + idx + "'";
                }
                else
                {
                    // UNION ALL needs every row to have the same column count, so all lines passed
                    // in one call should end with the same number of fields.
                    details += " union all select '" + tempBillDetail.Replace("'", "''").Replace("&", "','") + "','" + idx + "'";
                }

                idx++;

            }
            #region 储存过程
            // The date is normalized by formartBusinessDate before it is bound as DateTime.
            InOutOpDate = formartBusinessDate(InOutOpDate);
            BelleRia.Base.ParameterList par = new BelleRia.Base.ParameterList();
            par.addParameter("@OutBillID", System.Data.SqlDbType.BigInt, 8, ID);

            par.addParameter("@StoreHouseID", System.Data.SqlDbType.BigInt, 8, StoreHouseID);

            par.addParameter("@InOutOpDate", System.Data.SqlDbType.DateTime, 8, InOutOpDate);

            par.addParameter("@BusinessFlag", System.Data.SqlDbType.VarChar, 50, Flag);

            par.addParameter("@InOutUserID", System.Data.SqlDbType.BigInt, 8, InOutUserID);

            // DrawUserID is converted with CNullToInt64, while the other IDs are passed as
            // strings.
            par.addParameter("@DrawUserID", System.Data.SqlDbType.BigInt, 8, DrawUserID.CNullToInt64());

            par.addParameter("@DrawDepartmentID", System.Data.SqlDbType.VarChar, 16, DrawDepartmentID);

            par.addParameter("@UpdateUserID", System.Data.SqlDbType.BigInt, 8, UpdateUserID);

            par.addParameter("@Remark", System.Data.SqlDbType.VarChar, 500, Remark);

            par.addParameter("@MaterialUsage", System.Data.SqlDbType.BigInt, 8, Usage);

            par.addParameter("@ManuBillNo", System.Data.SqlDbType.VarChar, 50, ManuBillNo);

            par.addParameter("@RepairOrderNo", System.Data.SqlDbType.VarChar, 50, RepairOrderNo);

            // The UNION ALL text built above is passed as a Text parameter for the procedure to
            // read.
            par.addParameter("@BillDetails", System.Data.SqlDbType.Text, 999999, details);

            par.addParameter("@DrawUName", System.Data.SqlDbType.VarChar, 50, DrawUName);

            par.addParameter("@ShareDeptID", System.Data.SqlDbType.VarChar, 30, ShareDeptID);

            par.addParameter("@CostDeparmetID", System.Data.SqlDbType.VarChar, 100, CostDeparmetID);

            par.addParameter("@ApplyBillID", System.Data.SqlDbType.VarChar, 100, ApplyBillID);

            par.addParameter("@NewBillNo", System.Data.SqlDbType.VarChar, 100, NewBillNo);

            // Each NC code falls back to an empty string when no entity is given.
            par.addParameter("@NCBusinessClassCode", System.Data.SqlDbType.VarChar, 20, e == null ? "" : e.NCBusinessClassCode);

            par.addParameter("@NCBusinessDetailCode", System.Data.SqlDbType.VarChar, 20, e == null ? "" : e.NCBusinessDetailCode);

            par.addParameter("@NCServiceClassCode", System.Data.SqlDbType.VarChar, 20, e == null ? "" : e.NCServiceClassCode);

            par.addParameter("@NCService", System.Data.SqlDbType.VarChar, 20, e == null ? "" : e.NCService);

            par.addParameter("@NCServiceCode", System.Data.SqlDbType.VarChar, 20, e == null ? "" : e.NCServiceCode);

            par.addParameter("@NCUsageCode", System.Data.SqlDbType.VarChar, 20, e == null ? "" : e.NCUsageCode);
            par.addParameter("@CostDeparmetName", System.Data.SqlDbType.VarChar, 200, e == null ? "" : e.CostDeparmetName.CNullToStr());
            DataSet ds = new DataSet();
            BelleRia.Base.ReturnCode res = new BelleRia.Base.ReturnCode();
            // The out-bill update goes through the procedure named SH_InBillUpdate, and its result
            // sets are collected in ds.
            res = BelleRia.DataSource.RunProc("SH_InBillUpdate", par, ds);

            // This condition differs from the uncheck condition: it does not look at the stored
            // bill's flag or check state. It runs whatever code the procedure returned. For
            // example, with list {"X","Y"}, a new Flag "Z" triggers a check here even if the bill
            // was never unchecked.
            if (IsUnCheck == "0" || (!string.IsNullOrEmpty(businessflag) && !businessflags.Contains(Flag)))
            {


                int Code = new WyglClass.StoreHouse.StoreHouseBill().OutBillCheck(ID, BelleRia.Ado.SystemUsers.UserID.ToString(), BelleRia.Ado.SystemUsers.UserID.ToString());
                // A negative check code replaces the procedure's result, and Summary stays empty.
                if (Code < 0) return Code;
           }
            // For codes -901 and -902 the message is taken from the first cell of the first table
            // the procedure returned.
            if (res.Code == -901 || res.Code == -902)
            {
                Summary = ds.Tables[0].Rows[0][0].ToString();
            }
            else
            {
                Summary = res.Summary;
            }
            
            return res.Code;
            #endregion
        }
        /// <summary>
        /// Parses with invariant culture and writes the number back out the same way, so the text
        /// can be placed directly into SQL. "2.50" stays "2.50" and "1e3" becomes "1000". "1,5" or
        /// an empty string throws FormatException, because NumberStyles.Float does not allow group
        /// separators.
        /// </summary>
        private static string ToInvariantNumber(string value)
        {
            return decimal.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
        }
        bool IsOutFromMoveBill(string MoveBillId)
        {
            // Counts detail rows whose FromDetialID points at any detail of the given bill or of a
            // bill whose RefID equals it. In other words, it checks whether any later document was
            // created from this transfer pair.
            string sql=@"select count(*) from SH_StoreHouseBillDetail   with (nolock) 
  where FromDetialID in( 
          select a.ID from  SH_StoreHouseBillDetail a   with (nolock) join SH_StoreHouseBill b   with (nolock) on a.StoreHouseBillID=b.ID 
           where b.ID in(@MoveBillId) or b.RefID in (@MoveBillId) 
)
";
            BelleRia.Base.ParameterList par = new BelleRia.Base.ParameterList();
            par.addParameter("@MoveBillId", System.Data.SqlDbType.BigInt, 8, MoveBillId);
            DataTable dt = new DataTable();
            BelleRia.DataSource.Query(sql, par, dt);
            // COUNT always returns one row, so Rows[0] is present, and any positive count means
            // the pair has been drawn on.
            return dt.Rows[0][0].CNullToInt() > 0;
        }
        /// <summary>
        /// Returns -1 if the month is closed, -2 if the previous month is not closed, -3 if the
        /// pair has been drawn on, -5 if IsExistsBackFlush is true, -4 if the bill is checked, and
        /// -6 if TaskCheckStatus is "1". Otherwise it returns the code from the batch execution.
        /// </summary>
        public int updateMove(string ID, string BillNo, string InOutOpDate, string MoveOutStoreHouseID,
            string MoveInStoreHouseID, string InOutUserID, string UpdateUserID, string UpdateDate, string Remark, string[] BillDetails,string IsFactor,string AllotType,string AdjustAllotReason,string AllotTaxRate)
        {

            // Both the outgoing and incoming storehouse IDs are passed to the month-closing
            // checks.
            if (MonthClosing.IsThisMonthClosing(InOutOpDate, MoveOutStoreHouseID, MoveInStoreHouseID))
            {
                return -1;
            }

            if (MonthClosing.IsLastMonthClosing(InOutOpDate, MoveOutStoreHouseID, MoveInStoreHouseID) == false)
            {
                return -2;
            }

            // 检查是否已经被出库了，如果已经被出库了就不执行修改操作
            if (IsOutFromMoveBill(ID))
            {
                return -3;
            }

            if (IsExistsBackFlush(ID))
            {
                return -5;
            }

            // 检查是否已经被审核了，如果已经被审核了就不执行修改操作
            DataTable templateDt = Query(" and A.ID='" + ID.CNullToStr().Replace("'", "''") + "' ");
            // The -4 and -6 guards only apply when Query found the bill.
            if (templateDt.Rows.Count > 0 && templateDt.Rows[0]["IsCheck"].ToString() == "1")
            {
                return -4;
            }

            if (templateDt.Rows.Count > 0 && templateDt.Rows[0]["TaskCheckStatus"].ToString() == "1")
            {
                return -6;
            }

            // If the bill row is missing, these stay "0" and businessflag stays empty.
            string oldInHouseID = "0";
            string oldOutHouseID = "0";
            string businessflag = "";//存储的调拨单  （9008;9009）
            // par starts with @ID and is reused for both selects and the final batch, with more
            // parameters added each time.
            BelleRia.Base.ParameterList par = new BelleRia.Base.ParameterList();
            par.addParameter("@ID", System.Data.SqlDbType.BigInt, 8, ID);
            string selectSQLString = "SELECT * FROM Sh_StoreHouseBill WITH(NOLOCK) WHERE ID=@ID";
            DataTable mydt = new DataTable();
            BelleRia.DataSource.Query(selectSQLString, par, mydt);
            if (mydt.Rows.Count == 1)
            {
                // oldInHouseID holds the StoreHouseID column and oldOutHouseID holds
                // InStoreHouseID.
                oldInHouseID = mydt.Rows[0]["StoreHouseID"].ToString();
                oldOutHouseID = mydt.Rows[0]["InStoreHouseID"].ToString();
                businessflag = mydt.Rows[0]["BusinessFlag"].ToString();
            }
            // The date is normalized and then bound as VarChar here, unlike the DateTime binding
            // in UpdateOutBill.
            InOutOpDate = formartBusinessDate(InOutOpDate);
            par.addParameter("@BillNo", System.Data.SqlDbType.VarChar, 8000, BillNo.CNullToStr());
            par.addParameter("@MoveOutStoreHouseID", System.Data.SqlDbType.BigInt, 8, MoveOutStoreHouseID);
            par.addParameter("@MoveInStoreHouseID", System.Data.SqlDbType.BigInt, 8, MoveInStoreHouseID);
            par.addParameter("@InOutOpDate", System.Data.SqlDbType.VarChar, 50, InOutOpDate.CNullToStr());
            par.addParameter("@InOutUserID", System.Data.SqlDbType.BigInt, 8, InOutUserID);
            par.addParameter("@UpdateUserID", System.Data.SqlDbType.BigInt, 8, UpdateUserID);
            par.addParameter("@UpdateDate", System.Data.SqlDbType.VarChar, 50, UpdateDate.CNullToStr());
            par.addParameter("@Remark", System.Data.SqlDbType.VarChar, 8000, Remark.CNullToStr());
            par.addParameter("@IsFactor", System.Data.SqlDbType.VarChar, 50, IsFactor.CNullToStr());
            par.addParameter("@AllotType", System.Data.SqlDbType.VarChar, 50, AllotType.CNullToStr());
            par.addParameter("@AdjustAllotReason", System.Data.SqlDbType.VarChar, 8000, AdjustAllotReason.CNullToStr());
            par.addParameter("@AllotTaxRate", System.Data.SqlDbType.VarChar, 50, AllotTaxRate.CNullToStr());

            //基本部分

            string message = "";
            if (businessflag == "9008")
            {
            // NCSyncStatus 5 becomes 6, and any other value is kept.
            message = "UPDATE SH_StoreHouseBill SET NCSyncStatus=CASE WHEN NCSyncStatus=5 THEN 6 ELSE NCSyncStatus END,BillNo=@BillNo,StoreHouseID=@MoveOutStoreHouseID,InStoreHouseID=@MoveInStoreHouseID,InOutOpdate=@InOutOpDate,InOutUserID=@InOutUserID,UpdateUserID=@UpdateUserID,UpdateDate=@UpdateDate,Remark=@Remark,IsFactor=@IsFactor,AllotType=@AllotType,AdjustAllotReason=@AdjustAllotReason,AllotTaxRate=@AllotTaxRate WHERE ID=@ID \r\n";
                message += " declare @ID2 bigint \r\n";
                // The partner bill is found through RefID and its ID is held in @ID2 for the rest
                // of the batch.
                message += " SELECT  @ID2=RefID FROM SH_StoreHouseBill WITH(NOLOCK) WHERE ID=@ID \r\n";
                // The partner gets the two storehouses swapped and keeps its own BillNo.
                message+=" UPDATE SH_StoreHouseBill SET NCSyncStatus=CASE WHEN NCSyncStatus=5 THEN 6 ELSE NCSyncStatus END,StoreHouseID=@MoveInStoreHouseID,InStoreHouseID=@MoveOutStoreHouseID,InOutOpdate=@InOutOpDate,InOutUserID=@InOutUserID,UpdateUserID=@UpdateUserID,UpdateDate=@UpdateDate,Remark=@Remark,IsFactor=@IsFactor,AllotType=@AllotType,AdjustAllotReason=@AdjustAllotReason,AllotTaxRate=@AllotTaxRate WHERE ID=@ID2 \r\n";
            }
            else if (businessflag == "9009")
            {
                // This mirrors the 9008 branch, so in either case the 9008 bill of the pair ends
                // with StoreHouseID set to the move-out storehouse and the 9009 bill ends with the
                // move-in storehouse.
                message = "UPDATE SH_StoreHouseBill SET NCSyncStatus=CASE WHEN NCSyncStatus=5 THEN 6 ELSE NCSyncStatus END,BillNo=@BillNo,StoreHouseID=@MoveInStoreHouseID,InStoreHouseID=@MoveOutStoreHouseID,InOutOpdate=@InOutOpDate,InOutUserID=@InOutUserID,UpdateUserID=@UpdateUserID,UpdateDate=@UpdateDate,Remark=@Remark,IsFactor=@IsFactor,AllotType=@AllotType,AdjustAllotReason=@AdjustAllotReason,AllotTaxRate=@AllotTaxRate WHERE ID=@ID \r\n";
                message += " declare @ID2 bigint \r\n";
                message += " SELECT  @ID2=RefID FROM SH_StoreHouseBill WITH(NOLOCK) WHERE ID=@ID \r\n";
                message += " UPDATE SH_StoreHouseBill SET NCSyncStatus=CASE WHEN NCSyncStatus=5 THEN 6 ELSE NCSyncStatus END,StoreHouseID=@MoveOutStoreHouseID,InStoreHouseID=@MoveInStoreHouseID,InOutOpdate=@InOutOpDate,InOutUserID=@InOutUserID,UpdateUserID=@UpdateUserID,UpdateDate=@UpdateDate,Remark=@Remark,IsFactor=@IsFactor,AllotType=@AllotType,AdjustAllotReason=@AdjustAllotReason,AllotTaxRate=@AllotTaxRate WHERE ID=@ID2 \r\n";
            }
            //详细部分
            
            string message2 = "declare @MaterialID bigint \r\ndeclare @BillID bigint \r\ndeclare @count int \r\ndeclare @TaxRate varchar(20) \r\ndeclare @AllotTaxRateName DECIMAL(6,2)" +
            " \r\ndeclare @leftBalance money \r\n";
            // The deletes only run when the batch executes, so the query below still sees the old
            // rows.
            message2 += " DELETE FROM Sh_StoreHouseBillDetail WHERE StoreHouseBillID=@ID";
            message2 += " DELETE FROM Sh_StoreHouseBillDetail WHERE StoreHouseBillID=@ID2 ";

            //0.查询钱根据单据ID查询出要删除的从库存中更新FreezeAmount字段
            selectSQLString = "SELECT * FROM Sh_StoreHouseBillDetail   with (nolock) WHERE StoreHouseBillID=@ID";
            // The old details of @ID are read now, before the batch, so their frozen amounts can
            // be released.
            mydt = new DataTable();
            BelleRia.DataSource.Query(selectSQLString, par, mydt);
            // For 9008, oldInHouseID is the bill's StoreHouseID, which is the move-out storehouse.
            // For 9009, oldOutHouseID is its InStoreHouseID, which is also the move-out
            // storehouse. Either way, each old Amount is subtracted from FreezeAmount in the old
            // move-out storehouse.
            for (int i = 0; i < mydt.Rows.Count; i++)
            {
                string BatchNo = mydt.Rows[i]["BatchNo"].ToString().Replace("'", "''");
                if (businessflag == "9008")
                {
                    message2 = message2 + " UPDATE SH_MaterialBalance SET FreezeAmount=FreezeAmount-(" + mydt.Rows[i]["Amount"].ToString() +
                               ") WHERE MaterialID=" + mydt.Rows[i]["MaterialID"].ToString() + " AND StoreHouseID=" + oldInHouseID + " AND BatchNo='" + BatchNo + "'";
                }
                else if (businessflag == "9009")
                {
                    message2 = message2 + " UPDATE SH_MaterialBalance SET FreezeAmount=FreezeAmount-(" + mydt.Rows[i]["Amount"].ToString() +
                               ") WHERE MaterialID=" + mydt.Rows[i]["MaterialID"].ToString() + " AND StoreHouseID=" + oldOutHouseID + " AND BatchNo='" + BatchNo + "'";
                }

            }
            // With BillDetails null, the batch only releases freezes, deletes the details and
            // updates the headers.
            if (BillDetails != null)
            {
                // billDetailIdx is the 1-based OrderID, and the same value is used for both bills
                // of the pair.
                int billDetailIdx = 0;
                foreach (string BillDetail in BillDetails)
                {
                    billDetailIdx++;
                    // Field layout is material ID, code, batch, price, amount, quantity, remark,
                    // field 7, two no-tax values, then two detail IDs. Fields 10 and 11 are read
                    // unconditionally, so each line needs at least 12 fields.
                    string MaterialID = BillDetail.Split('&')[0];
                    string MaterialCode = BillDetail.Split('&')[1].Replace("'", "''");
                    string OldBatchNo = BillDetail.Split('&')[2].Replace("'", "''");
                    // Numbers go through ToInvariantNumber because they are concatenated into SQL
                    // bare. A parse failure throws before anything is executed.
                    string Price = ToInvariantNumber(BillDetail.Split('&')[3]);
                    string Amount = ToInvariantNumber(BillDetail.Split('&')[4]);
                    string Quantity = ToInvariantNumber(BillDetail.Split('&')[5]);
                    string DetailRemark = BillDetail.Split('&')[6].Replace("'", "''");
                    string ID2 = BillDetail.Split('&')[7];
                    string NoTaxPrice = "0";
                    string NoTaxAmount = "0";
                    // The no-tax values default to "0" unless the line has more than 8 fields.
                    if (BillDetail.Split('&').Length > 8)
                    {
                        NoTaxPrice = ToInvariantNumber(BillDetail.Split('&')[8]);
                        NoTaxAmount = ToInvariantNumber(BillDetail.Split('&')[9]);
                    }
                    int fromDetialId = BillDetail.Split('&')[10].CNullToInt(); //移出的ID
                     int inFromDetialId = BillDetail.Split('&')[11].CNullToInt();//移入的ID
                    // The no-tax amount is recomputed from the material, field 7, the amount and
                    // the given no-tax amount, then normalized again.
                    NoTaxAmount = ToInvariantNumber(GetResidueNoTaxAmount(MaterialID, ID2, Amount, NoTaxAmount, 0));

                    //1.更新移出库 更新库存
                    message2 += " SELECT @MaterialID=ID FROM Sh_Material   with (nolock) WHERE MaterialCode='" + MaterialCode + "'";
                    // Upsert on the move-out storehouse. With Amount 5 and an existing
                    // FreezeAmount of 2, the row becomes 7. With no row, one is inserted with
                    // Amount 0, Balance 0 and FreezeAmount 5. The material is looked up by
                    // MaterialCode, and DateTime.Now.ToString() follows the current culture's
                    // format.
                    message2 += " SELECT @count=COUNT(*) FROM SH_MaterialBalance WHERE MaterialID=@MaterialID " +
                    "AND StoreHouseID=@MoveOutStoreHouseID AND BatchNo='" + OldBatchNo + "' " +
                    "IF @count>0 UPDATE SH_MaterialBalance SET FreezeAmount=FreezeAmount+(" + Amount + ") ,UpdateUserID=@UpdateUserID,UpdateDate='" + System.DateTime.Now.ToString() + "' WHERE MaterialID=@MaterialID " +
                    "AND StoreHouseID=@MoveOutStoreHouseID AND BatchNo='" + OldBatchNo + "' " +
                    "ELSE INSERT INTO SH_MaterialBalance(MaterialID,BatchNo,StoreHouseID,Amount,Price,Balance,UpdateUserID,FreezeAmount) VALUES(@MaterialID,'" + OldBatchNo + "',@MoveOutStoreHouseID,0," + Price + ",0,@UpdateUserID," + Amount + ") \r\n";
                    // Inserted rows start with a blank TaxRate.
                    message2 += " SELECT @TaxRate='' ";
                    // Identical rows go to @ID and @ID2. Quantity goes into Balance, field 7 into
                    // fromDetialId, and fields 10 and 11 into OutHouseStockLeft and
                    // InHouseStockLeft. The trailing update clears fromDetialId and applies
                    // @AllotTaxRate on whichever bill of the pair is 9009, and it is repeated once
                    // for every line.
                    message2 += "     INSERT INTO Sh_StoreHouseBillDetail(StoreHouseBillID,OrderID,MaterialID,BatchNo,Price,Amount,Balance,UpdateUserID,Remark,fromDetialId,NoTaxAmount,NoTaxPrice,TaxRate,OutHouseStockLeft,InHouseStockLeft) \r\n     Values(@ID," + billDetailIdx + ",@MaterialID,'" + OldBatchNo + "'," + Price + "," + Amount + "," + Quantity
                   + ",@UpdateUserID,'" + DetailRemark + "','" + ID2.Replace("'", "''") + "'," + NoTaxAmount + "," + NoTaxPrice + ",@TaxRate," + fromDetialId + "," + inFromDetialId + ")" //移出单据
                   + "\r\n      INSERT INTO Sh_StoreHouseBillDetail(StoreHouseBillID,OrderID,MaterialID,BatchNo,Price,Amount,Balance,UpdateUserID,Remark,fromDetialId,NoTaxAmount,NoTaxPrice,TaxRate,OutHouseStockLeft,InHouseStockLeft)\r\n     Values(@ID2," + billDetailIdx + ",@MaterialID,'" + OldBatchNo + "'," + Price + "," + Amount + "," + Quantity
                   + ",@UpdateUserID,'" + DetailRemark + "','" + ID2.Replace("'", "''") + "'," + NoTaxAmount + "," + NoTaxPrice + ",@TaxRate," + fromDetialId + "," + inFromDetialId + ") \r\n" //移入单据
                   + " Update Sh_StoreHouseBillDetail set fromDetialId =0,TaxRate=@AllotTaxRate --更新调拨入库的FromDetialID为 0,调入税率为调拨单选择的税率  \r\n where StoreHouseBillID IN ( select ID from SH_StoreHouseBill WITH(NOLOCK) where (ID=@ID or ID =@ID2) and BusinessFlag='9009') \r\n";
                }
               
            }
            // The header SQL comes first because it declares @ID2, which the detail SQL uses.
            message += message2;
            // The header updates, deletes, freeze changes and inserts all run inside one explicit
            // transaction.
            message = "BEGIN TRANSACTION \r\n" + message + " \r\nCOMMIT TRANSACTION";
            
            // Only the result code of the execution is returned, and par supplies @ID and all the
            // header values.
            return BelleRia.DataSource.Execute(message, par).Code;
        }
    }
}
