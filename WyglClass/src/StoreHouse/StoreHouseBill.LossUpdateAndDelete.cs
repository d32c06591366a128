/*
 * Updates a loss-type stock bill and deletes several kinds of warehouse bills by building each
 * change as one SQL text batch, wrapped in BEGIN/COMMIT TRANSACTION and sent to the database in a
 * single call. Each delete method normalises a comma-separated ID list, then reads each bill's
 * header and runs a chain of guards: check flag, current and previous month closing, move-bill
 * origin and backflush links. A rejected bill records a negative status code, and an accepted one
 * appends SQL that adjusts frozen stock in SH_MaterialBalance before removing detail and header
 * rows. The methods read state through the shared objDs data source, and the static helpers at the
 * end turn input strings into SQL literals.
 */
using System;
using System.Linq;
using System.Data;
using System.Globalization;
using BelleRia.Ado;
using BelleRia.Base;
using BelleRia;
using System.Security.Policy;
using System.Web;
using WyglClass;

namespace WyglClass.StoreHouse
{
    public partial class StoreHouseBill : BelleRia.BusinessBase
    {
        /// <summary>
        /// Returns -1 when the bill's month is closed for this warehouse, -2 when the previous
        /// month is not closed, -4 when another detail line backflushes one of this bill's lines,
        /// and otherwise the Code of the executed batch. The guards run in that order, and no SQL
        /// is built until all of them pass.
        /// </summary>
        public int updateLoss(string ID, string BillNo, string InOutOpDate, string StoreHouseID, string InOutUserID, string UpdateUserID, string UpdateDate, string Remark, string[] BillDetails, string LossCheckUserID)
        {
            if (MonthClosing.IsThisMonthClosing(InOutOpDate, StoreHouseID, "0"))
            {
                // A closed month rejects the edit outright, before anything is parsed or queried.
                return -1;
            }
            else if (!MonthClosing.IsLastMonthClosing(InOutOpDate, StoreHouseID, "0"))
            {
                return -2;
            }
            else if (this.IsExistsBackFlush(ID))
            {
                return -4;
            }
            else
            {
                // ToSqlId parses each ID as a long, so a non-numeric, empty or overflowing ID
                // throws here, before any SQL is sent.
                ID = ToSqlId(ID);
                StoreHouseID = ToSqlId(StoreHouseID);
                InOutUserID = ToSqlId(InOutUserID);
                UpdateUserID = ToSqlId(UpdateUserID);
                LossCheckUserID = ToSqlId(LossCheckUserID);
                // Rewrites every header field and always resets BuyBillID to 0. The trailing
                // newline separates it from the statements appended later.
                string sql = "UPDATE SH_StoreHouseBill SET BillNo='" + ToSqlText(BillNo) + @"',BuyBillID=0,StoreHouseID=" + StoreHouseID + @",InOutOpdate='" + ToSqlText(InOutOpDate) + @"',InOutUserID=" + InOutUserID + @",UpdateUserID=" + UpdateUserID + @",UpdateDate='" + ToSqlText(UpdateDate) + @"',Remark='" + (Remark ?? "").Replace("'", "''") + @"',LossCheckUserID=" + LossCheckUserID + @" WHERE ID=" + ID + @" 
";
                // These T-SQL variables are declared once and reused by every detail line appended
                // below.
                string SubSql = @"declare @MaterialID bigint 
declare @BillID bigint 
declare @count int 
";
                // The old detail rows are deleted inside the batch, but the freeze release for
                // them uses values read below, before the batch runs.
                SubSql = SubSql + " DELETE FROM Sh_StoreHouseBillDetail WHERE StoreHouseBillID=" + ID;
                InstanceDataSource objDs = new InstanceDataSource();
                // The old freeze is released from the warehouse stored on the bill, not from the
                // new StoreHouseID argument. So when a bill moves from warehouse 1 to 2, the lines
                // are unfrozen in 1 and frozen again in 2. It stays "0" if the header row is not
                // found.
                string BillStoreHouseID = "0";
                string query = "SELECT * FROM Sh_StoreHouseBill   with (nolock) WHERE ID=" + ID;
                DataTable dt = new DataTable();
                objDs.Query(query, null, dt);
                if (dt.Rows.Count == 1)
                {
                    BillStoreHouseID = dt.Rows[0]["StoreHouseID"].ToString();
                }

                // Each old line adds a literal subtraction; for example, Amount 5 produces
                // FreezeAmount=FreezeAmount-5 for that material, warehouse and batch.
                query = "SELECT * FROM Sh_StoreHouseBillDetail   with (nolock) WHERE StoreHouseBillID=" + ID;
                dt = new DataTable();
                objDs.Query(query, null, dt);
                for (int k = 0; k <= dt.Rows.Count - 1; k++)
                {
                    string BatchNo = dt.Rows[k]["BatchNo"].ToString();
                    SubSql = SubSql + " UPDATE SH_MaterialBalance SET FreezeAmount=FreezeAmount-" + dt.Rows[k]["Amount"].ToString() + " WHERE MaterialID=" + dt.Rows[k]["MaterialID"].ToString() + " AND StoreHouseID=" + BillStoreHouseID + " AND BatchNo='" + ToSqlText(BatchNo) + "'";
                }
                // With a null array, the batch only updates the header, deletes the old lines and
                // releases their freeze.
                if (BillDetails != null)
                {
                    // Lines are numbered 1, 2, 3… in array order and stored as OrderID.
                    int DetailID = 0;
                    foreach (string strBillDetail in BillDetails)
                    {
                        DetailID = DetailID + 1;
                        // Each entry is split on '&' and needs at least 11 fields, or the indexing
                        // throws IndexOutOfRangeException. Field 0 goes only to
                        // GetResidueNoTaxAmount, while field 3 is stored in the Price column.
                        string strPrice = strBillDetail.Split('&')[0];
                        string strMaterialCode = strBillDetail.Split('&')[1];
                        string strBatchNo = strBillDetail.Split('&')[2];
                        string strBuyPrice = strBillDetail.Split('&')[3];
                        string strAmount = strBillDetail.Split('&')[4];
                        string strBalance = strBillDetail.Split('&')[5];
                        string LossMaterialBuyDate = strBillDetail.Split('&')[6];
                        string LossMaterialOutDate = strBillDetail.Split('&')[7];
                        string LossCheckResult = strBillDetail.Split('&')[8];
                        string LossBillDetail = strBillDetail.Split('&')[9];
                        string strFromDetailID = strBillDetail.Split('&')[10];
                        string strNoTaxPrice = "0";
                        string strNoTaxAmount = "0";
                        // The two no-tax fields are read together, so an extended entry must carry
                        // both fields 11 and 12. Otherwise both default to "0".
                        if (strBillDetail.Split('&').Length > 11)
                        {
                            strNoTaxPrice = strBillDetail.Split('&')[11];
                            strNoTaxAmount = strBillDetail.Split('&')[12];
                        }
                        // The stored NoTaxAmount is whatever this call returns, not the raw field
                        // 12.
                        strNoTaxAmount = GetResidueNoTaxAmount(strPrice, strFromDetailID, strAmount, strNoTaxAmount, 0L);
                        // @BillID is looked up by BillNo at run time, after the header UPDATE
                        // earlier in the same batch, so the new bill number is the one matched.
                        // The balance row is keyed by material, warehouse and batch. If it exists,
                        // FreezeAmount grows by the line amount. If not, a row is created with
                        // the line amount frozen and no stock; for example, amount 3 gives Amount 0
                        // and FreezeAmount 3.
                        SubSql = SubSql + " SET @MaterialID=NULL";
                        // Because @MaterialID is cleared first, an unknown material code inserts a
                        // NULL MaterialID rather than the previous line's ID. ToSqlDecimal and
                        // decimal.Parse throw on a non-numeric price, amount or balance, which
                        // aborts the whole update before execution.
                        SubSql = SubSql + " SELECT @MaterialID=ID FROM Sh_Material   with (nolock) WHERE MaterialCode='" + ToSqlText(strMaterialCode) + "' SELECT @BillID=ID FROM SH_StoreHouseBill  with (nolock)  where BillNo='" + ToSqlText(BillNo) + "' INSERT INTO Sh_StoreHouseBillDetail(StoreHouseBillID,OrderID,MaterialID,BatchNo,Price,Amount,Balance,NoTaxPrice,NoTaxAmount,UpdateUserID,LossMaterialBuyDate,LossMaterialOutDate,LossCheckResult,Remark,fromDetialID)Values(@BillID," + DetailID + ",@MaterialID,'" + ToSqlText(strBatchNo) + "'," + ToSqlDecimal(strBuyPrice) + "," + ToSqlDecimal(strAmount) + "," + ToSqlDecimal(strBalance) + "," + ToSqlDecimal(strNoTaxPrice) + "," + ToSqlDecimal(strNoTaxAmount) + "," + UpdateUserID + ",'" + ToSqlText(LossMaterialBuyDate) + "','" + ToSqlText(LossMaterialOutDate) + "','" + LossCheckResult.Replace("'", "''") + "','" + LossBillDetail.Replace("'", "''") + "','" + ToSqlText(strFromDetailID) + "') "
 + " SELECT @count=COUNT(*) FROM SH_MaterialBalance WHERE MaterialID=@MaterialID AND StoreHouseID=" + StoreHouseID + " AND BatchNo='" + ToSqlText(strBatchNo) + "' IF @count>0 UPDATE SH_MaterialBalance SET FreezeAmount=FreezeAmount+" + decimal.Parse(strAmount) + ",UpdateUserID=" + UpdateUserID + ",UpdateDate='" + ToSqlText(UpdateDate) + "' WHERE MaterialID=@MaterialID AND StoreHouseID=" + StoreHouseID + " AND BatchNo='" + ToSqlText(strBatchNo) + "' ELSE INSERT INTO SH_MaterialBalance(MaterialID,BatchNo,StoreHouseID,Amount,Balance,FreezeAmount,UpdateUserID) VALUES(@MaterialID,'" + ToSqlText(strBatchNo) + "'," + StoreHouseID + ",0,0," + decimal.Parse(strAmount) + "," + UpdateUserID + ") \r\n";
                    }
                }
                // Final order in the batch is: header update, variable declarations, old-detail
                // delete, release of the old freeze, then per-line insert and freeze.
                sql = sql + SubSql;

                sql = @"BEGIN TRANSACTION 
" + sql + @" 
COMMIT TRANSACTION";

                // The result is the Code from Execute, which callers see alongside the negative
                // guard codes above.
                return objDs.Execute(sql).Code;



            }
        }

        /// <summary>
        /// Returns how many bills were queued for deletion, or, when none were, the code of the
        /// last rejected bill: -3 checked, -1 month closed, -2 previous month open, -4 moved out.
        /// An empty CID fails in ToSqlIdList because long.Parse("") throws.
        /// </summary>
        public int delete(string CID)
        {
            CID = ToSqlIdList(CID);
            SystemParamValue spv = new SystemParamValue();
            // When this parameter is not "0", checked bills are skipped. When it is "0", each
            // found bill is first unchecked through InBillUnCheck, which runs at once and outside
            // the batch. A negative result from it returns immediately and sends no batch.
            string sfyscc = spv.getParamValue("30502010", "1");
            string query = "declare @storehouseid bigint ";
            string tmpSql = "";
            string StoreHouseID = "";
            string InStoreHouseID ="";
            string InOutOpDate = "";
            int DelCount = 0;
            int IsClosing = 0;

            // The count of requested IDs is the first result set of the batch.
            query = query + @" Select Count(*) As Count From SH_StoreHouseBill   with (nolock) Where ID IN( " + CID + ") \n";
            string[] arrCID = CID.Split(',');
            for (int m = 0; m <= arrCID.Length - 1; m++)
            {
                string sID = arrCID[m];
                tmpSql = "SELECT * FROM SH_StoreHouseBill WITH(NOLOCK) WHERE ID=" + sID;
                DataTable dtStyle = new DataTable();
                objDs.Query(tmpSql, null, dtStyle);
                // The header fields are declared outside the loop, so an ID with no header row is
                // checked with the previous bill's warehouse and date, or with empty strings if it
                // comes first.
                if (dtStyle.Rows.Count > 0)
                {
                    StoreHouseID = dtStyle.Rows[0]["StoreHouseID"].ToString();
                    InStoreHouseID = dtStyle.Rows[0]["InStoreHouseID"].ToString();
                    InOutOpDate = dtStyle.Rows[0]["InOutOpDate"].ToString();
                    if (sfyscc != "0")
                    {
                        if (dtStyle.Rows[0]["IsCheck"].ToString() == "1")
                        {
                            //已审核的领料单不能删除
                            IsClosing = -3;
                            continue;
                        }
                    }
                    else
                    {
                        int returnresult = new StoreHouseBill().InBillUnCheck(sID, SystemUsers.UserID.ToString());
                        if (returnresult < 0) return returnresult;
                    }
                }
                // Only the first failing guard sets IsClosing, and a later rejected bill
                // overwrites an earlier code.
                if (MonthClosing.IsThisMonthClosing(InOutOpDate, StoreHouseID, StoreHouseID))
                {
                    IsClosing = -1;
                }
                else if (!MonthClosing.IsLastMonthClosing(InOutOpDate, StoreHouseID, StoreHouseID))
                {
                    IsClosing = -2;
                }
                else if (IsOutFromMoveBill(sID))
                {
                    IsClosing = -4;
                }
                else
                {
                    // For this flag, t.Amount is the negated sum per warehouse, material and
                    // batch, so subtracting it raises FreezeAmount. For example, lines of 2 and 3
                    // give t.Amount -5, and FreezeAmount goes from 10 to 15. The UPDATE precedes
                    // the detail delete so that the join still finds the lines.
                    if (PublicFuction.CNullToStr(dtStyle.Rows[0]["BusinessFlag"]) == "9011")
                    {
                        query = query + @" UPDATE M set m.FreezeAmount = m.FreezeAmount - t.Amount
			                FROM SH_MaterialBalance M
			                INNER JOIN 
			                (
				                SELECT b.StoreHouseID,a.MaterialID,a.BatchNo,SUM(-1 * a.Amount) AS Amount
				                FROM SH_StoreHouseBillDetail a WITH(NOLOCK)
				                LEFT JOIN SH_StoreHouseBill b WITH(NOLOCK) ON a.StoreHouseBillID=b.ID 
				                WHERE b.ID=" + sID + @"
				                GROUP BY b.StoreHouseID,a.MaterialID,a.BatchNo
			                ) t ON m.StoreHouseID=t.StoreHouseID AND m.BatchNo=t.BatchNo AND m.MaterialID=t.MaterialID " +
                       " Delete SH_StoreHouseBillDetail WHERE StoreHouseBillID IN( " + sID + @") 
 Delete SH_StoreHouseBill Where  ID IN( " + sID + ") \n";
                    }
                    else
                    {
                        // Other bills change no balance. Instead they unlink apply-buy, buy-bill
                        // and check-result rows by setting StoreHouseBillID to 0, and delete the
                        // two link tables.
                        query = query + " Delete SH_StoreHouseBillDetail WHERE StoreHouseBillID IN( " + sID + @") 
 Delete SH_StoreHouseBill Where  ID IN( " + sID + @") 
 Update SH_MaterialApplyBuyBillDetail SET StoreHouseBillID=0 WHERE StoreHouseBillID IN( " + sID + @") 
 DELETE FROM SH_StoreHouseBill_ApplyBuyDetail WHERE StoreHouseBillID IN( " + sID + @") 
 Update SH_MaterialBuyBillDetail SET StoreHouseBillID=0 WHERE StoreHouseBillID IN( " + sID + @") 
 DELETE FROM SH_StoreHouseBill_BuyDetail WHERE StoreHouseBillID IN( " + sID + @") 
 Update SH_CheckResult SET StoreHouseBillID=0 WHERE StoreHouseBillID IN( " + sID + @") 
";
                    }
                    // The bill is counted when its SQL is queued, not when the batch succeeds.
                    DelCount = DelCount + 1;
                }
            }
            // Every queued bill is deleted in the same transaction.
            query = @"BEGIN TRANSACTION 
" + query + @" 
COMMIT TRANSACTION";

            InstanceDataSource objDsExecute = new InstanceDataSource();
            DataTable dtExecute = new DataTable();
            // The result table is discarded, so the return value depends only on the counters
            // above.
            objDsExecute.Query(query, null, dtExecute);
            if (DelCount == 0)
            {
                return IsClosing;
            }
            else
                return DelCount;
        }

        /// <summary>
        /// Works like delete but for buy bills: it also returns -5 when a second parameter is "1"
        /// and the bill is tied to an apply-buy bill with States=1. It does not touch
        /// SH_MaterialApplyBuyBillDetail or any balance.
        /// </summary>
        public int deleteBuyBill(string CID)
        {
            CID = ToSqlIdList(CID);
            SystemParamValue spv = new SystemParamValue();
            string sfyscc = spv.getParamValue("30502010", "1");
            // This flag is read once, before the loop, and enables the apply-bill check below.
            bool isReleatedApplyBill =  spv.getParamValue("30502020", "5") == "1";
            string query = "declare @storehouseid bigint ";
            string tmpSql = "";
            string StoreHouseID = "";
            string InStoreHouseID = "";
            string InOutOpDate = "";
            int DelCount = 0;
            int IsClosing = 0;

            query = query + @" Select Count(*) As Count From SH_StoreHouseBill   with (nolock) Where ID IN( " + CID + ") \n";
            string[] arrCID = CID.Split(',');
            for (int m = 0; m <= arrCID.Length - 1; m++)
            {
                string sID = arrCID[m];
                tmpSql = "SELECT * FROM SH_StoreHouseBill WITH(NOLOCK) WHERE ID=" + sID;
                DataTable dtStyle = new DataTable();
                objDs.Query(tmpSql, null, dtStyle);
                if (dtStyle.Rows.Count > 0)
                {
                    StoreHouseID = dtStyle.Rows[0]["StoreHouseID"].ToString();
                    InStoreHouseID = dtStyle.Rows[0]["InStoreHouseID"].ToString();
                    InOutOpDate = dtStyle.Rows[0]["InOutOpDate"].ToString();
                    if (sfyscc != "0")
                    {
                        if (dtStyle.Rows[0]["IsCheck"].ToString() == "1")
                        {
                            //已审核的领料单不能删除
                            IsClosing = -3;
                            continue;
                        }
                    }
                    else
                    {
                        // A negative result from the uncheck call aborts the whole call with that
                        // code, before any batch is built or sent.
                        int returnresult = new StoreHouseBill().InBillUnCheck(sID, SystemUsers.UserID.ToString());
                        if (returnresult < 0) return returnresult;
                    }
                }
                if (MonthClosing.IsThisMonthClosing(InOutOpDate, StoreHouseID, StoreHouseID))
                {
                    IsClosing = -1;
                }
                else if (!MonthClosing.IsLastMonthClosing(InOutOpDate, StoreHouseID, StoreHouseID))
                {
                    IsClosing = -2;
                }
                else if (IsOutFromMoveBill(sID))
                {
                    IsClosing = -4;
                }
                else
                {
                    if (isReleatedApplyBill)
                    {
                        // The WHERE on c.States makes the LEFT JOINs behave as inner joins. COUNT
                        // always yields one row, so Rows[0] exists.
                        tmpSql = @"SELECT COUNT(0) FROM SH_StoreHouseBill a with(nolock)
                            LEFT JOIN SH_MaterialBuyBillDetail b with(nolock) ON a.ID = b.StoreHouseBillID
                            LEFT JOIN SH_MaterialApplyBuyBill c with(nolock) ON b.MaterialApplyBuyBillID = c.ID
                            WHERE c.States=1 AND a.ID =" + sID;
                        dtStyle = new DataTable();
                        objDs.Query(tmpSql, null, dtStyle);
                        if (dtStyle != null && PublicFuction.CNullToInt(dtStyle.Rows[0][0]) > 0)
                        {
                            // The -5 code skips only this bill, and the loop continues with the
                            // next ID.
                            IsClosing = -5;
                            continue;
                        }
                    }
                    // Unlinks buy-bill detail and check results and removes the buy link rows
                    // together with the bill.
                    query = query + " Delete SH_StoreHouseBillDetail WHERE StoreHouseBillID IN( " + sID + @") 
 Delete SH_StoreHouseBill Where  ID IN( " + sID + @") 
 Update SH_MaterialBuyBillDetail SET StoreHouseBillID=0 WHERE StoreHouseBillID IN( " + sID + @") 
 DELETE FROM SH_StoreHouseBill_BuyDetail WHERE StoreHouseBillID IN( " + sID + @") 
 Update SH_CheckResult SET StoreHouseBillID=0 WHERE StoreHouseBillID IN( " + sID + @") 
";
                    DelCount = DelCount + 1;
                }
            }
            query = @"BEGIN TRANSACTION 
" + query + @" 
COMMIT TRANSACTION";

            InstanceDataSource objDsExecute = new InstanceDataSource();
            DataTable dtExecute = new DataTable();
            objDsExecute.Query(query, null, dtExecute);
            if (DelCount == 0)
            {
                return IsClosing;
            }
            else
                return DelCount;
        }
        //领用单，出库单，领用还冲单，出库还冲单删除都在这个方法里
        public int deleteDrawOut(string CID)
        {
            // If IsBackflushOrRedOffset is true for the list, the call returns -9100 and nothing
            // is checked or deleted. Unlike the other delete methods, there is no move-bill guard
            // here, and the uncheck step uses OutBillUnCheck.
            CID = ToSqlIdList(CID);
            SystemParamValue spv = new SystemParamValue();
            string sfyscc = spv.getParamValue("30502010", "1");
            if (IsBackflushOrRedOffset(CID))
            {
                return -9100;
            }
            // @isred is reloaded for each bill inside the batch, so the freeze release reads the
            // header value at run time.
            string query = " declare @storehouseid bigint \r\n declare @isred tinyint \r\n";
            string tmpSql = "";
            string StoreHouseID = "";
            string InStoreHouseID = "";
            string InOutOpDate = "";
            int DelCount = 0;
            int IsClosing = 0;

            query = query + @" Select Count(*) As Count From SH_StoreHouseBill   with (nolock) Where ID IN( " + CID + ") \n";
            string[] arrCID = CID.Split(',');
            for (int m = 0; m <= arrCID.Length - 1; m++)
            {
                string sID = arrCID[m];
                tmpSql = "SELECT * FROM SH_StoreHouseBill   with (nolock) WHERE ID=" + sID;
                DataTable dtStyle = new DataTable();
                objDs.Query(tmpSql, null, dtStyle);
                if (dtStyle.Rows.Count > 0)
                {
                    StoreHouseID = dtStyle.Rows[0]["StoreHouseID"].ToString();
                    InStoreHouseID = dtStyle.Rows[0]["InStoreHouseID"].ToString();
                    InOutOpDate = dtStyle.Rows[0]["InOutOpDate"].ToString();
                    if (sfyscc != "0")
                    {
                        if (dtStyle.Rows[0]["IsCheck"].ToString() == "1")
                        {
                            //已审核的出库单不能删除
                            IsClosing = -3;
                            continue;
                        }
                    }
                    else
                    {
                        // A negative result from OutBillUnCheck returns at once with that code,
                        // and nothing is sent.
                        int returnresult = new StoreHouseBill().OutBillUnCheck(sID, SystemUsers.UserID.ToString());
                        if (returnresult < 0) return returnresult;
                    }
                }
                if (MonthClosing.IsThisMonthClosing(InOutOpDate, StoreHouseID, StoreHouseID))
                {
                    IsClosing = -1;
                }
                else if (!MonthClosing.IsLastMonthClosing(InOutOpDate, StoreHouseID, StoreHouseID))
                {
                    IsClosing = -2;
                }
                else
                {
                    // @storehouseid is reassigned for each bill before its own freeze updates, so
                    // bills from different warehouses in one batch do not mix.
                    query = query + " SELECT  @storehouseid=StoreHouseID,@isred=IsRed FROM SH_StoreHouseBill  with (nolock)  WHERE ID=" + sID + " \n";
                    string SubSql = "SELECT * FROM Sh_StoreHouseBillDetail  with (nolock)  WHERE StoreHouseBillID=" + sID;
                    DataTable dtLogType = new DataTable();
                    objDs.Query(SubSql, null, dtLogType);
                    for (int k = 0; k <= dtLogType.Rows.Count - 1; k++)
                    {
                        // Red bills (IsRed=1) keep their frozen quantity; any other bill releases
                        // each line, for example Amount 4 lowers FreezeAmount by 4.
                        query = query + " IF @isred<>1  UPDATE SH_MaterialBalance SET FreezeAmount=FreezeAmount-" + dtLogType.Rows[k]["Amount"].ToString() + " WHERE MaterialID=" + dtLogType.Rows[k]["MaterialID"].ToString() + " AND StoreHouseID=@storehouseid  AND BatchNo='" + ToSqlText(dtLogType.Rows[k]["BatchNo"].ToString()) + "' ";
                    }
                    // Besides detail and header, only the check-result links are cleared for this
                    // bill type.
                    query = query + @" Delete SH_StoreHouseBillDetail WHERE StoreHouseBillID IN( " + sID + @") 
 Delete SH_StoreHouseBill Where  ID IN( " + sID + @") 
 Update SH_CheckResult SET StoreHouseBillID=0 WHERE StoreHouseBillID IN( " + sID + @") 
";
                    DelCount = DelCount + 1;
                }
            }
            query = @"BEGIN TRANSACTION 
" + query + @" 
COMMIT TRANSACTION";
            InstanceDataSource objDsExecute = new InstanceDataSource();
            DataTable dtExecute = new DataTable();
            objDsExecute.Query(query, null, dtExecute);
            if (DelCount == 0)
            {
                return IsClosing;
            }
            else
                return DelCount;
        }

        /// <summary>
        /// Has no check-parameter step. Its guard codes are -1, -2, -3 for a moved-out bill and -4
        /// for a checked bill. A bill with backflush links makes the whole call return -5 at once,
        /// discarding everything queued and executing nothing.
        /// </summary>
        public int deleteMove(string CID)
        {
            CID = ToSqlIdList(CID);
            // @lastrefid starts at 0 and carries each processed bill's RefID forward, so that the
            // paired bill is not released twice.
            string query = " declare @storehouseid bigint \r\n declare @instorehouseid bigint \r\n declare @flag varchar(20) \r\n declare @refid bigint \r\n declare @lastrefid bigint \r\n set @lastrefid=0 \r\n";
            string tmpSql = "";
            string StoreHouseID = "";
            string InStoreHouseID = "";
            string InOutOpDate = "";
            int DelCount = 0;
            int IsClosing = 0;
            string IsCheck = "0";
            query = query + @" Select Count(*) As Count From SH_StoreHouseBill  with (nolock)  Where ID IN( " + CID + ") \n";
            string[] arrCID = CID.Split(',');
            for (int m = 0; m <= arrCID.Length - 1; m++)
            {
                string sID = arrCID[m];
                tmpSql = "SELECT * FROM SH_StoreHouseBill   with (nolock) WHERE ID=" + sID;
                DataTable dtStyle = new DataTable();
                objDs.Query(tmpSql, null, dtStyle);
                if (dtStyle.Rows.Count > 0)
                {
                    StoreHouseID = dtStyle.Rows[0]["StoreHouseID"].ToString();
                    InStoreHouseID = dtStyle.Rows[0]["InStoreHouseID"].ToString();
                    InOutOpDate = dtStyle.Rows[0]["InOutOpDate"].ToString();
                    IsCheck = dtStyle.Rows[0]["IsCheck"].ToString();
                }
                if (MonthClosing.IsThisMonthClosing(InOutOpDate, StoreHouseID, StoreHouseID))
                {
                    IsClosing = -1;
                }
                else if (!MonthClosing.IsLastMonthClosing(InOutOpDate, StoreHouseID, StoreHouseID))
                {
                    IsClosing = -2;
                }
                else if (IsOutFromMoveBill(sID))
                {
                    IsClosing = -3;
                }
                else if (IsCheck == "1")
                {
                    IsClosing = -4;
                }
                else
                {
                    if (IsExistsBackFlush(sID))
                    {
                        // Returning here drops bills already accepted earlier in the loop, because
                        // the batch is never executed.
                        return -5;
                    }
                    query = query + " SELECT @storehouseid=StoreHouseID,@instorehouseid=InStoreHouseID,@flag=BusinessFlag,@refid=RefID FROM SH_StoreHouseBill WHERE ID=" + sID + " \n";
                    // If the previous bill's RefID equals this ID, the freeze release is skipped.
                    // For example, with bill 10 referencing 11 and a list "10,11", after 10
                    // @lastrefid is 11, so bill 11's release is skipped.
                    query = query + " IF @lastrefid<>" + sID + " BEGIN";
                    string SubSql = "SELECT * FROM Sh_StoreHouseBillDetail  with (nolock)  WHERE StoreHouseBillID=" + sID;
                    DataTable dtLogType = new DataTable();
                    objDs.Query(SubSql, null, dtLogType);
                    for (int k = 0; k <= dtLogType.Rows.Count - 1; k++)
                    {
                        string BatchNo = ToSqlText(dtLogType.Rows[k]["BatchNo"].ToString());
                        // This flag releases from the outgoing warehouse, and any other flag from
                        // the incoming one. Parentheses keep negative amounts correct, since -3
                        // becomes FreezeAmount-(-3).
                        query = query + " IF @flag='9008' BEGIN UPDATE SH_MaterialBalance SET FreezeAmount=FreezeAmount-(" + dtLogType.Rows[k]["Amount"].ToString() + ") WHERE MaterialID=" + dtLogType.Rows[k]["MaterialID"].ToString() + " AND StoreHouseID=@storehouseid  AND BatchNo='" + BatchNo + "' END " +
                             " ELSE  " +
                             "BEGIN UPDATE SH_MaterialBalance SET FreezeAmount=FreezeAmount-(" + dtLogType.Rows[k]["Amount"].ToString() + ") WHERE MaterialID=" + dtLogType.Rows[k]["MaterialID"].ToString() + " AND StoreHouseID=@instorehouseid  AND BatchNo='" + BatchNo + "' END ";
                    }
                    query += " END";
                    query += " SET @lastrefid=@refid \r\n";
                    query = query + " DELETE SH_StoreHouseBillDetail WHERE StoreHouseBillID=" + sID;
                    query = query + " DELETE SH_StoreHouseBill WHERE ID=" + sID;
                    // The referenced partner bill is deleted together with this one, inside the
                    // same transaction.
                    query += " DELETE SH_StoreHouseBillDetail WHERE StoreHouseBillID=@refid";
                    query += " DELETE SH_StoreHouseBill WHERE ID=@refid";
                    DelCount = DelCount + 1;
                }
            }
            query = @"BEGIN TRANSACTION 
" + query + @" 
COMMIT TRANSACTION";
            InstanceDataSource objDsExecute = new InstanceDataSource();
            DataTable dtExecute = new DataTable();
            objDsExecute.Query(query, null, dtExecute);
            if (DelCount == 0)
            {
                return IsClosing;
            }
            return DelCount;
        }

        /// <summary>
        /// Guard codes are -1, -2 and -99 for checked. A bill with backflush links returns -4
        /// immediately and sends no batch, even for bills already accepted.
        /// </summary>
        public int deleteLoss(string CID)
        {
            CID = ToSqlIdList(CID);
            string query = " declare @storehouseid bigint \r\n declare @isred tinyint \r\n";
            string tmpSql = "";
            string StoreHouseID = "";
            string InStoreHouseID = "";
            string InOutOpDate = "";
            string IsCheck = "0";
            int DelCount = 0;
            int IsClosing = 0;

            query = query + @" Select Count(*) As Count From SH_StoreHouseBill  with (nolock)  Where ID IN( " + CID + ") \n";
            string[] arrCID = CID.Split(',');
            for (int m = 0; m <= arrCID.Length - 1; m++)
            {
                string sID = arrCID[m];
                tmpSql = "SELECT * FROM SH_StoreHouseBill  with (nolock)  WHERE ID=" + sID;
                DataTable dtStyle = new DataTable();
                objDs.Query(tmpSql, null, dtStyle);
                if (dtStyle.Rows.Count > 0)
                {
                    StoreHouseID = dtStyle.Rows[0]["StoreHouseID"].ToString();
                    InStoreHouseID = dtStyle.Rows[0]["InStoreHouseID"].ToString();
                    InOutOpDate = dtStyle.Rows[0]["InOutOpDate"].ToString();
                    IsCheck = dtStyle.Rows[0]["IsCheck"].ToString();
                }
                if (MonthClosing.IsThisMonthClosing(InOutOpDate, StoreHouseID, StoreHouseID))
                {
                    IsClosing = -1;
                }
                else if (!MonthClosing.IsLastMonthClosing(InOutOpDate, StoreHouseID, StoreHouseID))
                {
                    IsClosing = -2;
                }
                else if (IsCheck == "1")
                {
                    IsClosing = -99;
                }
                else
                {
                    if (IsExistsBackFlush(sID))
                    {
                        return -4;
                    }
                    query = query + " SELECT  @storehouseid=StoreHouseID FROM SH_StoreHouseBill   with (nolock) WHERE ID=" + sID + " \n";
                    string SubSql = "SELECT * FROM Sh_StoreHouseBillDetail   with (nolock) WHERE StoreHouseBillID=" + sID;
                    DataTable dtLogType = new DataTable();
                    objDs.Query(SubSql, null, dtLogType);
                    // IsCheck is not "1" at this point. The freeze is released only when its value
                    // is 2 or less, and lines of a bill with a higher value are deleted without
                    // touching the balance.
                    if (PublicFuction.CNullToInt(dtStyle.Rows[0]["IsCheck"]) <= 2)
                    {
                        for (int k = 0; k <= dtLogType.Rows.Count - 1; k++)
                        {
                            // SubSql is reused here to hold the escaped batch number for the line.
                            SubSql = ToSqlText(dtLogType.Rows[k]["BatchNo"].ToString());
                            query = query + " UPDATE SH_MaterialBalance SET FreezeAmount=FreezeAmount-" + dtLogType.Rows[k]["Amount"].ToString() + " WHERE MaterialID=" + dtLogType.Rows[k]["MaterialID"].ToString() + " AND StoreHouseID=@storehouseid  AND BatchNo='" + SubSql + "'";
                        }
                    }
                    query = query + @" Delete SH_StoreHouseBillDetail WHERE StoreHouseBillID IN( " + sID + @") 
 Delete SH_StoreHouseBill Where  ID IN( " + sID + @") 
";
                    // As in the other delete methods, the count reflects bills queued, not rows
                    // actually removed.
                    DelCount = DelCount + 1;
                }
            }
            query = @"BEGIN TRANSACTION 
" + query + @" 
COMMIT TRANSACTION";
            InstanceDataSource objDsExecute = new InstanceDataSource();
            DataTable dtExecute = new DataTable();
            objDsExecute.Query(query, null, dtExecute);
            if (DelCount == 0)
            {
                return IsClosing;
            }
            else
                return DelCount;
        }



        /// <summary>
        /// True when any detail row's BackflushDetailId points at one of this bill's detail lines.
        /// A bill without details yields only a NULL in the IN list, which matches nothing, so the
        /// result is false.
        /// </summary>
        public bool IsExistsBackFlush(string ID)
        {
            // The ID is passed as quoted text and compared with the numeric a.ID, relying on SQL
            // Server's implicit conversion.
            string strSql = " select 1 from SH_StoreHouseBillDetail   with (nolock) where BackflushDetailId in ( select b.ID from SH_StoreHouseBill a  with (nolock)  left join SH_StoreHouseBillDetail b  with (nolock)  on a.ID = b.StoreHouseBillID  where a.ID = '" + ToSqlText(ID) + "') ";
            DataTable dt = new DataTable();
            objDs.Query(strSql, null, dt);
            if (dt.Rows.Count > 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Null becomes an empty string, and each single quote is doubled, so O'Neil becomes
        /// O''Neil inside a '…' literal.
        /// </summary>
        private static string ToSqlText(string value)
        {
            return (value ?? "").Replace("'", "''");
        }

        /// <summary>
        /// long.Parse accepts surrounding whitespace and a sign, so " 12" becomes "12". Letters
        /// throw FormatException, and values beyond the long range throw OverflowException.
        /// </summary>
        private static string ToSqlId(string value)
        {
            return long.Parse(value).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Each element is parsed separately, so "3, 5" becomes "3,5", while an empty element such
        /// as in "3,,5" throws.
        /// </summary>
        private static string ToSqlIdList(string value)
        {
            return string.Join(",", value.Split(',').Select(s => ToSqlId(s)));
        }

        /// <summary>
        /// Parsing uses the current culture but the output is invariant, so the SQL always sees '.'
        /// as the decimal separator. Scale is kept, as in "1.50" staying "1.50".
        /// </summary>
        private static string ToSqlDecimal(string value)
        {
            return decimal.Parse(value).ToString(CultureInfo.InvariantCulture);
        }
    }
}
