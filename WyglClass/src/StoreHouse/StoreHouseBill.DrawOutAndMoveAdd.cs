/*
 * Records stock-out bills and warehouse transfer bills by building one block of T-SQL text per
 * bill and running it inside a single transaction. addDrawOut runs its checks in order: month
 * closing (only when a system parameter enables it), then bill-number uniqueness, then a separate
 * stock query that can stop the bill before anything is written. After those checks it executes
 * the header insert, the detail inserts and the stock-freeze updates together. Both bill methods
 * call GetResidueNoTaxAmount for each detail line, so a line that takes the last of its source
 * detail's quantity also takes the rest of that detail's untaxed amount. addMoveBill writes a pair
 * of bills, the given number and the number plus "_1", that point at each other through RefID.
 * Rejections return small negative codes; otherwise the database result code is returned, or the
 * new bill ID for some table names.
 */
using System;
using System.Linq;
using BelleRia;
using BelleRia.Base;
using System.Data;
using System.Web;
using WyglClass.StoreHouse.Model;
using BelleRia.Ado;
using Newtonsoft.Json;
using System.Data.SqlClient;
namespace WyglClass.StoreHouse
{
    /// <summary>
    /// 出入库明细管理类
    /// </summary>
    public partial class StoreHouseBill : BelleRia.BusinessBase
    {
        /// <summary>
        /// 出库
        /// </summary>
        /// <param name="BillNo">单据号</param>
        /// <param name="InOutOpDate">出入库时间</param>
        /// <param name="Flag">业务类型</param>
        /// <param name="StoreHouseID">仓库ID</param>
        /// <param name="IsRed">是否红冲</param>
        /// <param name="InOutUserID">出入库经办人ID</param>
        /// <param name="DrawUserID">领用人ID</param>
        /// <param name="DrawDepartmentID">领用部门ID</param>
        /// <param name="CreateUserID">创建人ID</param>
        /// <param name="UpdateUserID">更新人ID</param>
        /// <param name="Remark">备注</param>
        /// <param name="BillDetails">单据明细数组</param>
        /// <param name="TableName">关联业务表名</param>
        /// <param name="BusinessID">关联业务表主键</param>
        /// <returns></returns>
        public int addDrawOut(string BillNo,bool IsManuCode, string InOutOpDate, string Flag, string StoreHouseID, string IsRed, string InOutUserID, string DrawUserID, string DrawDepartmentID,
                              string CreateUserID,string UpdateUserID, string Remark, string[] BillDetails,string TableName,string BusinessID,string Usage,
                              string ManuBillNo, string RepairOrderNo,string DrawUName,string ShareDeptID,string CostDeparmetID,string ApplyBillID, StoreHouseBillEntity e,out string summary)
        {
            // Holds the result of each database call; its Code and Summary end up as the method's
            // return value and out message.
            ReturnCode rt = new ReturnCode();
            int ResultCode = 0;
            summary = string.Empty;
            BelleRia.Log.DBLogger log = new BelleRia.Log.DBLogger();
            // When the number is not typed by hand, BillNo must hold at least three '&'-separated
            // parts, which are passed with a rule code to ConfirmRoleCode to build the final
            // number; fewer parts throws IndexOutOfRangeException.
            if (!IsManuCode)
            {
                BillNo = PublicFuction.ConfirmRoleCode("30502025",BillNo.Split('&')[0], BillNo.Split('&')[1], BillNo.Split('&')[2]);
            }

            BelleRia.Ado.SystemParamValue SPV = new SystemParamValue();
            // The closing checks run only when this system parameter returns "1"; with any other
            // value the bill can be dated into any period. A closed current month gives -1 and an
            // unclosed previous month gives -2, and both set summary. The third argument "0"
            // stands in the second-warehouse position.
            if (SPV.getParamValue("30502020", "4") == "1")
            {
                if (MonthClosing.IsThisMonthClosing(InOutOpDate, StoreHouseID, "0"))
                {
                    summary= "本月已经结账,不能操作";
                    return -1; // 本月已经结账,不能操作
                }
                if (!MonthClosing.IsLastMonthClosing(InOutOpDate, StoreHouseID, "0"))
                {
                    summary = "上月没有结账,不能操作";
                    return -2; // 上月没有结账,不能操作
                }
            }
            // Rejecting a duplicate number here matters because every later statement finds the
            // new header again by looking up BillNo, not by a returned identity.
            if (IsExistBillNo(BillNo))//单据已经存在
            {
                summary = "单据号已存在";
                return -3;
            }

            // The date is normalised before it goes into the SQL text and the log, so both see the
            // same value.
            InOutOpDate = formartBusinessDate(InOutOpDate);
            log.LogMessage("出入库时间：" + InOutOpDate);

            // The entity is optional; with a null e every NC column is written as an empty string
            // rather than NULL.
            string NCBusinessClassCode = e == null ? "" : e.NCBusinessClassCode;
            string NCBusinessDetailCode = e == null ? "" : e.NCBusinessDetailCode;
            string NCServiceClassCode = e == null ? "" : e.NCServiceClassCode;
            string NCService = e == null ? "" : e.NCService;
            string NCServiceCode = e == null ? "" : e.NCServiceCode;
            string NCUsageCode = e == null ? "" : e.NCUsageCode;
            string NCCostDeparmetName = e == null ? "" : PublicFuction.CNullToStr(e.CostDeparmetName);


            // The header stores StoreHouseID as both the source and the in-warehouse. Numeric IDs
            // are joined in as raw text, so they must already be valid numbers, while text values
            // pass through EscapeSqlText.
            string returnSQL = "INSERT INTO SH_StoreHouseBill(BillNo,StoreHouseID,InStoreHouseID,InOutOpdate,BusinessFlag,InOutUserID,DrawUserID,DrawDepartmentID,IsRed,CreateUserID,UpdateUserID,Remark,MaterialUsage,ManuBillNo,RepairOrderNo,DrawUName,ShareDeptID,CostDeparmetID,ApplyBillID,NCBusinessClassCode,NCBusinessDetailCode,NCServiceClassCode,NCService,NCServiceCode,NCUsageCode,NCCostDeparmetName) " +
                            "VALUES('" + EscapeSqlText(BillNo) + "'," + StoreHouseID + "," + StoreHouseID + ",'" +
                            EscapeSqlText(InOutOpDate) + "','" + EscapeSqlText(Flag) + "'," + InOutUserID + "," + PublicFuction.CNullToInt64(DrawUserID) + ",'" + EscapeSqlText(DrawDepartmentID) + "'," + IsRed + "," + CreateUserID +
                            "," + UpdateUserID + ",'" + EscapeSqlText(Remark) + "','" + EscapeSqlText(Usage) + "','" + EscapeSqlText(ManuBillNo) + "','" + EscapeSqlText(RepairOrderNo) + "','" + EscapeSqlText(DrawUName) + "','" + EscapeSqlText(ShareDeptID) + "','" + EscapeSqlText(CostDeparmetID) + "','" + EscapeSqlText(ApplyBillID) + "','" +
                            EscapeSqlText(NCBusinessClassCode) + "','" + EscapeSqlText(NCBusinessDetailCode) + "','" + EscapeSqlText(NCServiceClassCode) + "','"+ EscapeSqlText(NCService) + "','" + EscapeSqlText(NCServiceCode) + "','" + EscapeSqlText(NCUsageCode) + "','" + EscapeSqlText(NCCostDeparmetName) + "') ";


            // strSqlDet declares the variables that every detail statement reuses inside the
            // transaction. InsSQL is a separate batch run before the transaction, so it needs its
            // own @MaterialID declaration.
            string strSqlDet = "declare @MaterialID bigint \r\ndeclare @BillID bigint \r\ndeclare @count int \r\n";
            string InsSQL = "declare @MaterialID bigint \r\n ";
            if (BillDetails != null)
            {
                // OrderID numbers the lines from 1 in the order the details arrive.
                int OrderID = 0;
                foreach (string BillDetail in BillDetails)
                {
                    OrderID ++;
                    // Each detail is an '&'-separated record. Fields 0 to 11 are read without a
                    // length check, so a shorter record throws. Fields 12 to 18 are optional and
                    // are read only when present.
                    string[] Detail = BillDetail.Split('&');
                    string MaterialID = Detail[0];
                    string MaterialCode = Detail[1];
                    string BatchNo = Detail[2];
                    string Price = Detail[3];
                    string Amount = Detail[4];
                    string Balance = Detail[5];
                    string NoTaxAmount = Detail[6];
                    string DetailId = Detail[10];
                    string NoTaxPrice = "0";
                    // For batches where CheckIsSL returns 0, the stored Balance is capped at the
                    // stock amount; for example, a requested 120.00 against 100.00 in stock is
                    // written as 100.00. decimal.Parse throws if Balance is not numeric.
                    if (CheckIsSL(BatchNo) == 0 )
                    {
                        decimal StockAmount = QueryMaterialBalance(StoreHouseID, MaterialCode, BatchNo);
                        log.LogMessage("库存金额:" + StockAmount);
                        if (decimal.Parse(Balance) > StockAmount)
                        {
                            Balance = StockAmount.ToString();
                        }
                    }


                    // Passing "0" as the row ID excludes no earlier row, so every existing line
                    // drawn from DetailId counts toward the amount already taken out.
                    NoTaxAmount = GetResidueNoTaxAmount("0", DetailId, Amount, NoTaxAmount);
                    log.LogMessage("不含税金额:" + NoTaxAmount);

                    string DetailRemark = Detail[7];
                    string CostCheckItemID = Detail[8];
                    string DetailDrawUserID = Detail[9];
                    string DrawUserName = Detail[11];

                    string MaterialRemark = string.Empty;
                    string ApplyBillDetailID = "";
                    string MaterialCategory = "";
                    string AssetCode = "";
                    string NCUsage = "";
                    string MaterialCategoryS = "";
                    // Fields 12 and 13 are read together, so the material remark and untaxed price
                    // arrive as a pair. NoTaxPrice stays "0" when the pair is absent.
                    if (Detail.Length > 12)
                    {
                        MaterialRemark = Detail[12];
                        NoTaxPrice = Detail[13];
                    }
                    if (Detail.Length > 14)
                    {
                        ApplyBillDetailID = Detail[14];
                    }
                    if (Detail.Length > 15)
                    {
                        MaterialCategory = Detail[15];
                    }
                    if (Detail.Length > 16)
                    {
                        AssetCode = Detail[16];
                    }
                    if (Detail.Length > 17)
                    {
                        NCUsage = Detail[17];
                    }
                    if (Detail.Length > 18)
                    {
                        MaterialCategoryS = Detail[18];
                    }

                    // A positive draw-user ID is kept only when CheckDrawUserName accepts it with
                    // the given name, and is otherwise reset to 0. With no ID, the ID is taken
                    // from UpdateDrawUserID using the name.
                    if (PublicFuction.CNullToInt64(DetailDrawUserID) > 0)
                    {
                        if (!CheckDrawUserName(DrawUserName, PublicFuction.CNullToInt64(DetailDrawUserID)))
                        {
                            DetailDrawUserID = "0";
                        }
                    }
                    else
                    {
                        DetailDrawUserID = PublicFuction.CNullToStr(UpdateDrawUserID(DrawUserName));
                    }

                    // Each line looks up @MaterialID by material code and @BillID by bill number.
                    // This works because the header insert comes earlier in the same batch.
                    strSqlDet = strSqlDet + @" SELECT @MaterialID=ID FROM Sh_Material   with (nolock) WHERE MaterialCode='" + EscapeSqlText(MaterialCode) +
                                              "' SELECT @BillID=ID FROM SH_StoreHouseBill   with (nolock) where BillNo='" + EscapeSqlText(BillNo) + "'" +
                                              " INSERT INTO Sh_StoreHouseBillDetail(StoreHouseBillID,OrderID,MaterialID,BatchNo,Price,NoTaxPrice,Amount,Balance,NoTaxAmount,UpdateUserID,Remark,CostCheckItemID,DrawUserID,FromDetialID,DrawUserName,MaterialRemark,ApplyBillDetailID,MaterialCategory,AssetCode,NCUsage,MaterialCategoryS)" +
                                              "Values(@BillID," + OrderID + ",@MaterialID,'" + EscapeSqlText(BatchNo) +
                                              "'," + SqlNumberOrText(Price) + "," + SqlNumberOrText(NoTaxPrice) + "," + SqlNumberOrText(Amount) + "," + SqlNumberOrText(Balance) + "," + SqlNumberOrText(NoTaxAmount) + "," + UpdateUserID + ",'" + EscapeSqlText(DetailRemark) + "'," + SqlNumberOrText(CostCheckItemID) + "," + PublicFuction.CNullToInt64(DetailDrawUserID) + "," + SqlNumberOrText(DetailId) + ",'" + EscapeSqlText(DrawUserName) + "','" + EscapeSqlText(MaterialRemark) + "','" + EscapeSqlText(ApplyBillDetailID) + "','" + EscapeSqlText(MaterialCategory) + "','" + EscapeSqlText(AssetCode) + "','" + EscapeSqlText(NCUsage) + "','" + EscapeSqlText(MaterialCategoryS) + "' ) ";


                    // Red bills, and batches where CheckIsSL is not 0, skip both the stock check
                    // and the freeze. For the others, the check query returns a message row when
                    // available stock (Amount − FreezeAmount − ReturnAmount) is below the
                    // requested amount; for example, 50 − 10 − 5 = 35 available against 40
                    // requested gives a message. The matching FreezeAmount increase goes into the
                    // transactional batch.
                    if (IsRed != "1" && CheckIsSL(BatchNo) == 0)
                    {
                        InsSQL += @" SELECT @MaterialID=ID FROM Sh_Material   with (nolock) WHERE MaterialCode='" + EscapeSqlText(MaterialCode) + @"' 
                                               SELECT '物资:' + b.MaterialName + '('+ b.Spec +'),批次:' + a.BatchNo + '的可用库存为【' + CAST(a.Amount-a.FreezeAmount-a.ReturnAmount  AS varchar(100) )+ '】，请重新填写出库数量' FROM SH_MaterialBalance a WITH(NOLOCK)
                                                LEFT JOIN SH_Material b WITH(NOLOCK) ON a.MaterialID = b.ID 
                                                WHERE a.Amount - a.FreezeAmount - a.ReturnAmount < " + SqlNumberOrText(Amount) + @"
                                                    AND MaterialID=@MaterialID AND StoreHouseID=" + StoreHouseID + " AND BatchNo='" + EscapeSqlText(BatchNo) + "' \r\n";

                        //冻结库存
                        strSqlDet += "UPDATE SH_MaterialBalance SET FreezeAmount=FreezeAmount+" + SqlNumberOrText(Amount) + " WHERE MaterialID=@MaterialID AND StoreHouseID=" + StoreHouseID + " AND BatchNo='" + EscapeSqlText(BatchNo) + "' \r\n";
                    }

                }
            }
            // Detail, freeze and reference statements follow the header so that the header row
            // exists before they look it up.
            returnSQL = returnSQL + strSqlDet;
            // 如果业务关联表名 为 "SR_Services，Wygl_Equip_Maintain" 则插入 Wygl_Charge_Business_RefDetail 记录关联出库单
            if ((TableName == "SR_Services" || TableName == "Wygl_Equip_Maintain")
                && PublicFuction.CNullToInt64(BusinessID) > 0)
            {
                // TableName can only be one of the two literals checked above at this point.
                // @BillID gets a value only from the detail statements, so the reference row
                // carries the bill ID only when at least one detail was given.
                returnSQL = returnSQL + " INSERT INTO Wygl_Charge_Business_RefDetail(BusinessTableName,BusinessID,ReferTableName,ReferID) VALUES('" + TableName + "'," + BusinessID + ",'SH_StoreHouseBill',@BillID) ";
            }
            DataTable dt2 = new DataTable();
            // The stock check runs on its own before the transaction. If any line comes back
            // short, the first message becomes summary and -902 is returned with nothing written.
            DataSource.Query(InsSQL, null, dt2);
            if (dt2 != null && dt2.Rows.Count > 0)
            {
                summary = PublicFuction.CNullToStr(dt2.Rows[0][0]);
                return -902; //创建数据失败
            }

            // XACT_ABORT ON makes any runtime error roll back the whole batch, so the header,
            // lines, freezes and reference row are all saved or none is.
            returnSQL = "SET XACT_ABORT ON \r\nBEGIN TRANSACTION \r\n" +
                        returnSQL +
                        " \r\nCOMMIT TRANSACTION";
            rt = DataSource.Execute(returnSQL, null);

            log.LogMessage("事务处理结果：" + rt.Code + "||" + rt.Summary);
            // The method result is the Execute code and summary, unless the table-name branch
            // below replaces them.
            ResultCode = rt.Code;
            summary = rt.Summary;

            // For these two table names the method returns the new bill's ID instead of the result
            // code and skips the automatic check below. It returns -110 when no bill with this
            // number is found, as happens when the transaction did not commit.
            if (TableName == "Wygl_Equip_Maintain" || TableName == "Wygl_Equip_MaintainPlan")
            {
                returnSQL = " SELECT ID FROM SH_StoreHouseBill   with (nolock) where BillNo='" + BillNo + "'";
                DataTable dt = new DataTable();
                rt = DataSource.Query(returnSQL, null, dt);
                summary = rt.Summary;
                if (dt != null && dt.Rows.Count > 0)
                    return int.Parse(dt.Rows[0]["ID"].ToString());
                return -110;
            }

            // The automatic check runs when the first parameter is "0", or when the second
            // parameter holds a comma list that does not contain Flag; for example, a list "A,B"
            // with Flag "C" triggers it. An empty list with any other first value skips the check.
            string flags = new BelleRia.Ado.SystemParamValue().getParamValue("30502010", "1");
            string[] strs = new string[] { };
            string str = new BelleRia.Ado.SystemParamValue().getParamValue("30502020", "22");
            if (!string.IsNullOrEmpty(str))
            {
                strs = str.Split(',');
            }
            int rs = 0;
            if (flags == "0" || (!string.IsNullOrEmpty(str) && !strs.Contains(Flag)))
            {
              
                // The check runs only when the filter finds exactly one bill, and it uses the
                // current user for both user arguments. Its outcome does not change the returned
                // ResultCode.
                DataTable dt33 = Query(" and a.BillNo='" + BillNo + "'");

                if (dt33.Rows.Count == 1)
                {
                    rs = new StoreHouseBill().OutBillCheck(dt33.Rows[0]["ID"].ToString(), SystemUsers.UserID.ToString(), SystemUsers.UserID.ToString());
                }
              
             
            }
            return ResultCode;
        }

        /// <summary>
        /// 获取领用出库金额
        /// </summary>
        private string GetResidueNoTaxAmount(string ID,string fromDetailID,string CurrentOutMount,string CurrentNoTaxAmount,long BillID = 0)
        {
            // The source detail's quantity and untaxed amount are compared with the sums already
            // taken out by other rows, excluding @ID. If the current quantity equals what remains,
            // the leftover untaxed amount is returned; otherwise the caller's value comes back.
            // For example, a source of 10 units and 900.00, with 6 units and 540.00 already out,
            // makes a 4-unit line return 360.00 even if 359.99 was passed. With no earlier rows
            // the sums are NULL, the equality is not true and the caller's amount is returned.
            string strSql = @"DECLARE @ID BIGINT,@FromDetialID BIGINT,@CurrentOutMount DECIMAL(18,4),@CurrentNoTaxAmount MONEY,@TaxRate VARCHAR(20),@NoTaxAmount MONEY,
@Amount DECIMAL(18,4),@OutStoreHouseAmount DECIMAL(18,4),@OutStoreHouseNoTaxAmount MONEY
SELECT @FromDetialID={0},@CurrentOutMount={1},@CurrentNoTaxAmount={2},@ID={3}
SELECT @OutStoreHouseAmount=SUM(Amount),@OutStoreHouseNoTaxAmount=SUM(NoTaxAmount) FROM SH_StoreHouseBillDetail WITH(NOLOCK) WHERE FromDetialID=@FromDetialID AND ID <> @ID
SELECT @Amount=Amount,@NoTaxAmount=NoTaxAmount,@TaxRate=TaxRate FROM SH_StoreHouseBillDetail WITH(NOLOCK) WHERE ID=@FromDetialID
IF @CurrentOutMount = (@Amount-@OutStoreHouseAmount)
	SELECT @NoTaxAmount-@OutStoreHouseNoTaxAmount
ELSE
	SELECT @CurrentNoTaxAmount";
            // Placeholders {0} to {3} are filled in the order source detail, quantity, amount and
            // row ID; each value goes through SqlNumberOrText.
            strSql = string.Format(strSql, SqlNumberOrText(fromDetailID), SqlNumberOrText(CurrentOutMount), SqlNumberOrText(CurrentNoTaxAmount), SqlNumberOrText(ID));

            // With a bill ID, the remainder also requires the current row to be the highest-ID row
            // of that bill drawing from the same source. This way only the last such line on the
            // bill absorbs the remainder.
            if (BillID > 0)
            {
                strSql = @"DECLARE @ID BIGINT,@FromDetialID BIGINT,@CurrentOutMount DECIMAL(18,4),@CurrentNoTaxAmount MONEY,@TaxRate VARCHAR(20),@NoTaxAmount MONEY,
                    @Amount DECIMAL(18,4),@OutStoreHouseAmount DECIMAL(18,4),@OutStoreHouseNoTaxAmount MONEY,@LastID BIGINT
                    SELECT @FromDetialID={0},@CurrentOutMount={1},@CurrentNoTaxAmount={2},@ID={3}
                    SELECT @OutStoreHouseAmount=SUM(Amount),@OutStoreHouseNoTaxAmount=SUM(NoTaxAmount) FROM SH_StoreHouseBillDetail WITH(NOLOCK) WHERE FromDetialID=@FromDetialID AND ID <> @ID
                    SELECT @Amount=Amount,@NoTaxAmount=NoTaxAmount,@TaxRate=TaxRate FROM SH_StoreHouseBillDetail WITH(NOLOCK) WHERE ID=@FromDetialID
                    SELECT TOP 1 @LastID=ID  FROM SH_StoreHouseBillDetail WITH(NOLOCK) WHERE StoreHouseBillID={4} AND FromDetialID={0} ORDER BY ID DESC
                    IF @CurrentOutMount = (@Amount-@OutStoreHouseAmount) AND @LastID={3}
	                    SELECT @NoTaxAmount-@OutStoreHouseNoTaxAmount
                    ELSE
	                    SELECT @CurrentNoTaxAmount";
                strSql = string.Format(strSql, SqlNumberOrText(fromDetailID), SqlNumberOrText(CurrentOutMount), SqlNumberOrText(CurrentNoTaxAmount), SqlNumberOrText(ID), BillID);
            }

            DataTable dt = new DataTable();
            // The first cell of the first row is the result as text. The caller's amount is
            // returned only when the query yields no row.
            DataSource.Query(strSql, null, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                
                return dt.Rows[0][0].ToString();
            }
            return CurrentNoTaxAmount;

        }

        /// <summary>
        /// 调拨
        /// </summary>
        /// <param name="BillNo">单据号</param>
        /// <param name="InOutOpDate">出入库时间</param>
        /// <param name="MoveOutStoreHouseID">调出仓库</param>
        /// <param name="MoveInStoreHouseID">调入仓库</param>
        /// <param name="InOutUserID">出入库经办人ID</param>
        /// <param name="CreateUserID">创建人ID</param>
        /// <param name="UpdateUserID">更新人ID</param>
        /// <param name="Remark">备注</param>
        /// <param name="BillDetails">单据明细数组</param>
        /// <returns></returns>
        public int addMoveBill(string BillNo,bool IsManuCode, string InOutOpDate, string MoveOutStoreHouseID, string MoveInStoreHouseID, string InOutUserID, string CreateUserID, string UpdateUserID, string Remark,
                               string[] BillDetails,string IsFactor,string AllotType, string AdjustAllotReason, string AllotTaxRate)
        {
            // Same number-building rule as addDrawOut, with a different rule code, and BillNo
            // again needs at least three '&' parts.
            if (!IsManuCode)
            {
                BillNo = PublicFuction.ConfirmRoleCode("30502030",BillNo.Split('&')[0], BillNo.Split('&')[1], BillNo.Split('&')[2]);
            }
            // Here the closing checks always run, cover both warehouses and return only the code,
            // with no message.
            if (MonthClosing.IsThisMonthClosing(InOutOpDate, MoveOutStoreHouseID, MoveInStoreHouseID))
            {
                return -1; // 本月已经结账,不能操作
            }
            if (!MonthClosing.IsLastMonthClosing(InOutOpDate, MoveOutStoreHouseID, MoveInStoreHouseID))
            {
                return -2; // 上月没有结账,不能操作
            }
            if (IsExistBillNo(BillNo))//单据已经存在
            {
                return -3;
            }

            InOutOpDate = formartBusinessDate(InOutOpDate);

            // The first bill takes the out-warehouse as StoreHouseID and the in-warehouse as
            // InStoreHouseID, with flag '9008'.
            string returnSQL = "INSERT INTO SH_StoreHouseBill(BillNo,StoreHouseID,InStoreHouseID,InOutOpdate,BusinessFlag,InOutUserID,CreateUserID,UpdateUserID,Remark,IsFactor,AllotType,AdjustAllotReason,AllotTaxRate) " +
                "VALUES('" + EscapeSqlText(BillNo) + "'," + MoveOutStoreHouseID + "," + MoveInStoreHouseID + ",'" + EscapeSqlText(InOutOpDate) + "','9008'," + InOutUserID + "," + CreateUserID + "," +
                UpdateUserID + ",'" + EscapeSqlText(Remark) + "','" + EscapeSqlText(IsFactor) + "','" + EscapeSqlText(AllotType) + "','" + EscapeSqlText(AdjustAllotReason) + "','" + EscapeSqlText(AllotTaxRate) + "') ";
            // @ID first holds the first bill's ID so that the "_1" bill, with the warehouses
            // swapped and flag '9009', can store it in RefID. @ID is then reloaded with the "_1"
            // bill's ID and written back to the first bill, so each bill references the other; for
            // example, MV01 points at MV01_1 and MV01_1 points at MV01.
            returnSQL = returnSQL + " declare @ID bigint \r\n";
            returnSQL = returnSQL + " SELECT  @ID=ID FROM SH_StoreHouseBill WHERE BillNo='" + EscapeSqlText(BillNo) + "'";

            returnSQL = returnSQL + "INSERT INTO SH_StoreHouseBill(BillNo,StoreHouseID,InStoreHouseID,InOutOpdate,BusinessFlag,InOutUserID,RefID,CreateUserID,UpdateUserID,Remark,IsFactor,AllotType,AdjustAllotReason,AllotTaxRate) " +
                "VALUES('" + EscapeSqlText(BillNo) + "_1'," + MoveInStoreHouseID + "," + MoveOutStoreHouseID + ",'" + EscapeSqlText(InOutOpDate) + "','9009'," + InOutUserID + ",@ID," + CreateUserID + "," +
                UpdateUserID + ",'" + EscapeSqlText(Remark) + "','" + EscapeSqlText(IsFactor) + "','" + EscapeSqlText(AllotType) + "','" + EscapeSqlText(AdjustAllotReason) + "','" + EscapeSqlText(AllotTaxRate) + "') ";
            returnSQL = returnSQL + " SELECT  @ID=ID FROM SH_StoreHouseBill WHERE BillNo='" + EscapeSqlText(BillNo) + "_1'";
            returnSQL = returnSQL + " UPDATE SH_StoreHouseBill SET RefID=@ID WHERE BillNo='" + EscapeSqlText(BillNo) + "'";

            // These declarations are shared by every detail line and by the final update after the
            // loop.
            string strSqlDet = "declare @MaterialID bigint \r\ndeclare @BillID bigint \r\ndeclare @BillID_I bigint \r\ndeclare @count int \r\ndeclare @TaxRate varchar(20) \r\ndeclare @AllotTaxRateName DECIMAL(6,2) \r\ndeclare @leftBalance money \r\n"; //声明参数
            // 处理单据明细 
            if (BillDetails != null)
            {
                int OrderID = 0;
                foreach (string BillDetail in BillDetails)
                {  
                    OrderID ++;
                    // Fields 0 to 7, 10 and 11 are read without a length check, so each record
                    // needs at least 12 '&'-separated fields. Fields 8 and 9 are read only when
                    // the record is longer than 8.
                    string MaterialID = BillDetail.Split('&')[0];
                    string MaterialCode = BillDetail.Split('&')[1];
                    string BatchNo = BillDetail.Split('&')[2];
                    string Price = BillDetail.Split('&')[3];
                    string Amount = BillDetail.Split('&')[4];
                    string Balance = BillDetail.Split('&')[5];
                    string DetailRemark = BillDetail.Split('&')[6];
                    string FromDetial = BillDetail.Split('&')[7];
                    string NoTaxPrice = "0";
                    string NoTaxAmount = "0";
                    if (BillDetail.Split('&').Length > 8)
                    {
                        NoTaxPrice = BillDetail.Split('&')[8];
                        NoTaxAmount = BillDetail.Split('&')[9];
                    }
                    // The two stock-left values are converted to integers with CNullToInt before
                    // being written to both detail rows.
                    int OutHouseStockLeft = PublicFuction.CNullToInt(BillDetail.Split('&')[10]);
                    int InHouseStockLeft = PublicFuction.CNullToInt(BillDetail.Split('&')[11]);

                    //计算不含税金额
                    NoTaxAmount = GetResidueNoTaxAmount(MaterialID, FromDetial, Amount, NoTaxAmount);
                    
                    // Each line looks up the material ID and the IDs of both bills by number; both
                    // headers were inserted earlier in the same batch.
                    strSqlDet = strSqlDet + " SELECT @MaterialID=ID FROM Sh_Material WHERE MaterialCode='" + EscapeSqlText(MaterialCode) +
                                       "' SELECT @BillID=ID FROM SH_StoreHouseBill WHERE BillNo='" + EscapeSqlText(BillNo) + "' SELECT @BIllID_I=ID FROM SH_StoreHouseBill WHERE BillNo='" + EscapeSqlText(BillNo) + "_1'";
                    // If a balance row exists for this material, out-warehouse and batch, its
                    // FreezeAmount rises by the quantity; otherwise a row is created with zero
                    // Amount and Balance and FreezeAmount set to the quantity. decimal.Parse
                    // throws on a non-numeric Amount before any SQL runs.
                    strSqlDet = strSqlDet + @" SELECT @count=COUNT(*) FROM SH_MaterialBalance WHERE MaterialID=@MaterialID AND StoreHouseID=" + MoveOutStoreHouseID + " AND BatchNo='" + EscapeSqlText(BatchNo) + @"' SELECT @TaxRate='' " +
                                       @" IF @count>0 UPDATE SH_MaterialBalance SET FreezeAmount=FreezeAmount+(" + SqlNumberOrText(Amount) + @") WHERE MaterialID=@MaterialID AND StoreHouseID=" + MoveOutStoreHouseID + @" AND BatchNo='" + EscapeSqlText(BatchNo) + @"'" +
                                       @" ELSE INSERT INTO SH_MaterialBalance(MaterialID,BatchNo,StoreHouseID,Amount,Price,Balance,UpdateUserID,FreezeAmount) VALUES(@MaterialID,'" + EscapeSqlText(BatchNo) + "'," + MoveOutStoreHouseID + ",0," + SqlNumberOrText(Price) + ",0," + UpdateUserID + "," + decimal.Parse(Amount) + @") " + "\r\n";
                    // Every line produces two detail rows with the same OrderID. The first-bill
                    // row keeps the source detail link, and the "_1" row is written without one.
                    // Both rows start with an empty TaxRate.
                    strSqlDet = strSqlDet + @"    INSERT INTO Sh_StoreHouseBillDetail(StoreHouseBillID,OrderID,MaterialID,BatchNo,Price,Amount,Balance,UpdateUserID,Remark,fromDetialID,NoTaxAmount,NoTaxPrice,TaxRate,OutHouseStockLeft,InHouseStockLeft) 
     Values(@BillID," + OrderID + ",@MaterialID,'" + EscapeSqlText(BatchNo) + "'," + SqlNumberOrText(Price) + "," + SqlNumberOrText(Amount) + "," + SqlNumberOrText(Balance) + "," + UpdateUserID + ",'" + EscapeSqlText(DetailRemark) + "','"+ EscapeSqlText(FromDetial) + "'," + SqlNumberOrText(NoTaxAmount) + "," + SqlNumberOrText(NoTaxPrice) + ",@TaxRate," + OutHouseStockLeft + "," + InHouseStockLeft + @")
      INSERT INTO Sh_StoreHouseBillDetail(StoreHouseBillID,OrderID,MaterialID,BatchNo,Price,Amount,Balance,UpdateUserID,Remark,NoTaxAmount,NoTaxPrice,TaxRate,OutHouseStockLeft,InHouseStockLeft)
     Values(@BillID_I," + OrderID + ",@MaterialID,'" + EscapeSqlText(BatchNo) + "'," + SqlNumberOrText(Price) + "," + SqlNumberOrText(Amount) + "," + SqlNumberOrText(Balance) + "," + UpdateUserID + ",'" + EscapeSqlText(DetailRemark) + "'," + SqlNumberOrText(NoTaxAmount) + "," + SqlNumberOrText(NoTaxPrice) + ",@TaxRate," + OutHouseStockLeft + "," + InHouseStockLeft + @") 
 ";
                }

                // After all lines, rows on whichever of the two bills has flag '9009' get
                // FromDetialID 0 and the transfer tax rate. This runs only when details were
                // supplied.
                strSqlDet = strSqlDet + @" Update Sh_StoreHouseBillDetail set fromDetialId =0,TaxRate='" + EscapeSqlText(AllotTaxRate) + @"' --更新调拨入库的FromDetialID为 0  
 where StoreHouseBillID IN ( select ID from SH_StoreHouseBill where (ID=@BillID or ID =@BillID_I) and BusinessFlag='9009') 
";
            }

            returnSQL = returnSQL + strSqlDet;

            // The header pair, balance changes and detail rows are sent as one transaction, and
            // only the Execute code is returned.
            returnSQL = "BEGIN TRANSACTION \r\n" +
                        returnSQL +
                        " \r\nCOMMIT TRANSACTION";
            return DataSource.Execute(returnSQL, null).Code;
        }

    }
}
