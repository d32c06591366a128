/*
 * Moves material quantities between storehouse balance rows for stock bills: it checks and
 * unchecks transfer bills, and creates, checks and unchecks bills built by addLoss. Each method
 * reads bill rows with DataSource.Query and appends UPDATE/INSERT statements for
 * SH_MaterialBalance and SH_StoreHouseBill into one T-SQL string. That string is wrapped in
 * BEGIN/COMMIT TRANSACTION and sent in a single DataSource.Execute call. addLoss raises
 * FreezeAmount, LossCheck then subtracts Amount, Balance and FreezeAmount, and uncheck adds them
 * back. MoveBillCheck moves quantity from a source to a destination storehouse and MoveUnCheck
 * reverses it; both also touch generated PDFs when IsBPM("30502015") is true.
 */
using System;
using System.Data;
using BelleRia.Base;
using BelleRia;
using System.Web;
using BelleRia.Ado;
using Newtonsoft.Json;
namespace WyglClass.StoreHouse
{
    /// <summary>
    /// 库存单
    /// </summary>
    public partial class StoreHouseBill : BusinessBase
    {
        #region 调拨单审核
        /// <summary>
        /// 调拨单审核
        /// </summary>
        /// <param name="BillID"></param>
        /// <param name="CheckUserID"></param>
        /// <param name="UpdateUserID"></param>
        /// <returns></returns>
        public int MoveBillCheck(string BillID, string CheckUserID, string UpdateUserID)
        {
            // @count is declared once at the top of the batch because a T-SQL variable can be
            // declared only once per batch, and every detail row below reuses it.
            string Sql = " declare @count bigint ";
            string RefID = "";

            // Joining each detail row to its header gives every row the header's StoreHouseID,
            // InStoreHouseID, BusinessFlag and RefID, so the loop needs no second query.
            string sqlDet = "SELECT a.*,b.StoreHouseID,b.InStoreHouseID,b.BusinessFlag,b.RefID FROM Sh_StoreHouseBillDetail a   with (nolock) " +
                "left join SH_StoreHouseBill b  with (nolock)  on a.StoreHouseBillID= b.id " +
                "WHERE a.StoreHouseBillID=" + PublicFuction.CStrToInt64(BillID);
            DataTable dtDet = new DataTable();
            DataSource.Query(sqlDet, null, dtDet);
            for (int i = 0; i <= dtDet.Rows.Count - 1; i++)
            {
                // RefID is overwritten on every row, and after the loop it holds the last row's
                // value. All rows come from one header, so the value is the same. With no detail
                // rows it stays empty.
                RefID = dtDet.Rows[i]["RefID"].ToString();
                string MaterialID = dtDet.Rows[i]["MaterialID"].ToString();
                string Amount = dtDet.Rows[i]["Amount"].ToString();
                string Price = dtDet.Rows[i]["Price"].ToString();
                string BusinessFlag = dtDet.Rows[i]["BusinessFlag"].ToString();
                // Source and destination are chosen from the flag. With 9008, goods leave
                // StoreHouseID and enter InStoreHouseID; with 9009 the two are swapped; with any
                // other flag both resolve to InStoreHouseID.
                string OutHouseStoreID = BusinessFlag == "9008" ? dtDet.Rows[i]["StoreHouseID"].ToString() : dtDet.Rows[i]["InStoreHouseID"].ToString();//调拨单
                string InHouseStoreID = BusinessFlag == "9009" ? dtDet.Rows[i]["StoreHouseID"].ToString() : dtDet.Rows[i]["InStoreHouseID"].ToString();//入出库
                string BatchNo = dtDet.Rows[i]["BatchNo"].ToString();
                // The source row loses the quantity from both Amount and FreezeAmount and loses
                // Amount*Price from Balance. For example, Amount 10 and Price 2.5 subtract 10, 10
                // and 25. The product is computed in C# and written into the SQL as a literal.
                Sql += " UPDATE SH_MaterialBalance SET Amount=Amount-" + PublicFuction.CNullToDec(Amount) + ",Balance=Balance-" + (PublicFuction.CNullToDec(Amount) * PublicFuction.CNullToDec(Price)) +
                     ",FreezeAmount=FreezeAmount-" + PublicFuction.CNullToDec(Amount) + " ,UpdateUserID=" + UpdateUserID + ",UpdateDate='" + System.DateTime.Now.ToString() +
                    "' WHERE MaterialID='" + MaterialID + "' AND StoreHouseID='" + OutHouseStoreID + "' AND BatchNo='" + BatchNo + "' \r\n";

                // The destination is upserted. If a balance row for the material, storehouse and
                // batch exists, Amount and Balance are increased; otherwise a new row is inserted
                // with Amount, Price and Amount*Price. FreezeAmount is not set on the destination,
                // so the incoming stock is not frozen there.
                Sql += " select @count=count(*) from SH_MaterialBalance   with (nolock) WHERE MaterialID='" + MaterialID + "' AND StoreHouseID=" + InHouseStoreID + " AND BatchNo='" + BatchNo + "' " +
                    "\r\n if @count>0 update SH_MaterialBalance set Amount=Amount+" + PublicFuction.CNullToDec(Amount) + ",Balance=Balance+" + (PublicFuction.CNullToDec(Amount) * PublicFuction.CNullToDec(Price)) + " ,UpdateUserID=" + UpdateUserID +
                    ",UpdateDate='" + System.DateTime.Now.ToString() + "' WHERE MaterialID='" + MaterialID + "' AND StoreHouseID='" + InHouseStoreID + "' AND BatchNo='" + BatchNo + "' " +
                    "\r\nelse insert into SH_MaterialBalance(MaterialID,BatchNo,StoreHouseID,Amount,Price,Balance,UpdateUserID) values('" + MaterialID + "','" + BatchNo + "'," + InHouseStoreID + "," + PublicFuction.CNullToDec(Amount) + "," + PublicFuction.CNullToDec(Price) + "," + (PublicFuction.CNullToDec(Amount) * PublicFuction.CNullToDec(Price)) + "," + UpdateUserID + ")";
            }
            // Both this bill and its RefID partner are marked checked with TaskCheckStatus 2. The
            // businessFlag filter limits the update to rows flagged 9008 or 9009.
            Sql += "update SH_StoreHouseBill set isCheck=1,TaskCheckStatus=2,CheckUserID='" + CheckUserID + "',CheckDate=getdate() where id in ('" + RefID + "','" + PublicFuction.CStrToInt64(BillID) + "') and businessFlag in('9008','9009') --更新调拨（出入）单为已审核 \r\n";
            // Every balance change and the status update go to the server as one explicit
            // transaction, in the order they were appended.
            Sql = "BEGIN TRANSACTION \r\n" + Sql + " \r\nCOMMIT TRANSACTION";
            ReturnCode reCode = DataSource.Execute(Sql, null);

            // A positive Code is treated as success. The PDF is only generated after the batch
            // succeeded, and it receives both ids joined by a comma with type 5.
            if (reCode.Code > 0)
            {
                if (IsBPM("30502015"))
                {
                    GeneratePDF GeneratePDF = new GeneratePDF();
                    GeneratePDF.CreateBillPdf(BillID + "," + RefID, 5);//param1=id, param2=type
                }
            }

            return reCode.Code;
        }
        #endregion

        #region 调拨单反审核
        /// <summary>
        /// 调拨单反审核
        /// </summary>
        /// <param name="CID"></param>
        /// <returns></returns>
        public int MoveUnCheck(string CID)
        {
            // Sql starts as "0" so that appending ",TaskID" for each detail row always yields a
            // comma list such as "0,15,15" for delBPM, even when no rows are found.
            string Sql = "0";
            string StrBillID = "";
            string CheckIDs = "";
            string Sqlb;
            string str = CID;
            #region 调拨反审批基础信息筛选
            // CID is a comma-separated id list. Each entry is converted with CStrToInt64 before it
            // is put into the SQL.
            foreach (string j in str.Split(','))
            {
                string BillID = PublicFuction.CStrToInt64(j).ToString();
                Sqlb = " select a.*,b.NCSyncStatus AS BNCSyncStatus from Sh_StoreHouseBill a  with (nolock) LEFT JOIN Sh_StoreHouseBill b  with (nolock) ON a.RefID = b.ID  " +
                          " where a.ID  =" + BillID + " ";
                DataTable dtb = new DataTable();
                DataSource.Query(Sqlb, null, dtb);
                if (dtb.Rows.Count > 0)
                {
                    // A bill is processed only when both its own NCSyncStatus and that of its
                    // RefID partner are one of -1, 0, 5, 6 or 9. Any other id is skipped without
                    // an error code.
                    if ((PublicFuction.CNullToInt(dtb.Rows[0]["NCSyncStatus"]) == -1 || PublicFuction.CNullToInt(dtb.Rows[0]["NCSyncStatus"]) == 0 ||
                      PublicFuction.CNullToInt(dtb.Rows[0]["NCSyncStatus"]) == 5 || PublicFuction.CNullToInt(dtb.Rows[0]["NCSyncStatus"]) == 6 || PublicFuction.CNullToInt(dtb.Rows[0]["NCSyncStatus"]) == 9)
                      && (PublicFuction.CNullToInt(dtb.Rows[0]["BNCSyncStatus"]) == -1 || PublicFuction.CNullToInt(dtb.Rows[0]["BNCSyncStatus"]) == 0 ||
                      PublicFuction.CNullToInt(dtb.Rows[0]["BNCSyncStatus"]) == 5 || PublicFuction.CNullToInt(dtb.Rows[0]["BNCSyncStatus"]) == 6 || PublicFuction.CNullToInt(dtb.Rows[0]["BNCSyncStatus"]) == 9))
                    {
                        string BusinessFlag = dtb.Rows[0]["BusinessFlag"].ToString();
                        string RefID = dtb.Rows[0]["RefID"].ToString();

                        // Selections are normalised to the 9008 bill. Selecting 9009 bill 21
                        // (RefID 20) together with 9008 bill 20 yields a single "20", so each pair
                        // is reversed only once.
                        if (BusinessFlag == "9008")
                        {
                            // Wrapping both sides in commas makes the test match whole ids only,
                            // so "12" is not found inside "112".
                            if (!("," + StrBillID + ",").Contains("," + BillID + ","))
                                StrBillID += BillID + ",";
                        }
                        else if (BusinessFlag == "9009")
                        {
                            if (!("," + StrBillID + ",").Contains("," + RefID + ","))
                                StrBillID += RefID + ",";
                        }
                    }
                }
            }
            if (StrBillID.Length > 0)
                StrBillID = StrBillID.Substring(0, StrBillID.Length - 1);
            #endregion

            string Sqla = "";
            Sqla += " declare @MaterialID bigint, @Amount decimal(18,4),@Price money,@StoreHouseID bigint,@Batch varchar(50),@InStoreHouseID bigint,@RefID bigint ";
            foreach (string i in StrBillID.Split(','))
            {
                string BillID = i;
                // Returning -3 here happens before Execute, so no bill in the list is changed,
                // including ones already added to Sqla.
                if (IsOutFromMoveBill(BillID))
                {
                    return -3;
                }
                // Only checked bills (isCheck=1) return rows. A bill that is already unchecked
                // adds no balance statements, but it is still reset below.
                string SqlQueryDet = "select a.StoreHouseID,a.InStoreHouseID,a.RefID,a.TaskID,b.* from SH_StoreHouseBill a   with (nolock) " +
                    "left join SH_StoreHouseBillDetail b   with (nolock) on a.ID = b.StoreHouseBillID where a.isCheck=1 and a.ID=" + BillID + " ";
                DataTable dtDet1 = new DataTable();
                DataSource.Query(SqlQueryDet, null, dtDet1);
                string TmpRefID = "";
                //出入库数据循环
                for (int j = 0; j < dtDet1.Rows.Count; j++)
                {
                    Sql = Sql + "," + PublicFuction.CNullToInt64(dtDet1.Rows[j]["TaskID"]);
                    string OutStoreHouse = dtDet1.Rows[j]["StoreHouseID"].ToString();
                    string InStoreHouse = dtDet1.Rows[j]["InStoreHouseID"].ToString();
                    TmpRefID = dtDet1.Rows[j]["RefID"].ToString();
                    string BatchNo = dtDet1.Rows[j]["BatchNo"].ToString();
                    string MaterialID = dtDet1.Rows[j]["MaterialID"].ToString();
                    string Amount = dtDet1.Rows[j]["Amount"].ToString();
                    string Price = dtDet1.Rows[j]["Price"].ToString();
                    // This reverses the source step of MoveBillCheck. Because the normalised bill
                    // carries flag 9008, its StoreHouseID is the source there. Amount, Balance and
                    // FreezeAmount are added back, with Amount*Price evaluated by the server.
                    Sqla += "  UPDATE SH_MaterialBalance SET Amount=Amount+" + PublicFuction.CNullToDec(Amount) +
                    ",Balance=Balance+" + PublicFuction.CNullToDec(Amount) + "*" + PublicFuction.CNullToDec(Price) +
                    ",FreezeAmount=FreezeAmount+" + PublicFuction.CNullToDec(Amount) +
                    " ,UpdateUserID=" + SystemUsers.UserID +
                    ",UpdateDate=getdate() WHERE MaterialID=" + MaterialID +
                    " AND StoreHouseID=" + OutStoreHouse +
                    " AND BatchNo='" + BatchNo + "'";
                    // The destination only loses quantity and value here, and no row is inserted.
                    // If no balance row matches the material, storehouse and batch, this statement
                    // changes nothing for that line.
                    Sqla += "  UPDATE SH_MaterialBalance SET Amount=Amount-" + PublicFuction.CNullToDec(Amount) +
                    ",Balance=Balance-" + PublicFuction.CNullToDec(Amount) + "*" + PublicFuction.CNullToDec(Price) +
                    " ,UpdateUserID=" + SystemUsers.UserID +
                    ",UpdateDate=getdate() WHERE MaterialID=" + MaterialID +
                    " AND StoreHouseID=" + InStoreHouse +
                    " AND BatchNo='" + BatchNo + "'  ";
                }
                // Both bills of the pair are reset to unchecked, and their TaskID and check fields
                // are cleared.
                Sqla = Sqla + "update SH_StoreHouseBill set isCheck=0,TaskID = null,CheckUserID=null,CheckDate=null where ID in (" + TmpRefID + "," + BillID + ")  \r\n";
                // CheckIDs collects every id of every pair so that PDFs for both sides can be
                // removed after a successful commit.
                CheckIDs = CheckIDs + TmpRefID + "," + BillID + ",";
            }
            if (CheckIDs.Length > 0)
            {
                CheckIDs = CheckIDs.Substring(0, CheckIDs.Length - 1);
            }
            Sqla = "BEGIN TRANSACTION \r\n" + Sqla + " \r\nCOMMIT TRANSACTION";
            ReturnCode reCode = DataSource.Execute(Sqla, null);
            if (reCode.Code > 0)
            {
                if (IsBPM("30502015"))
                {
                    // delBPM receives the TaskID list built in Sql, which starts with "0".
                    delBPM(Sql);
                    foreach (var item in CheckIDs.Split(','))
                    {

                        GeneratePDF GeneratePDF = new GeneratePDF();
                        // Each id is queried for generated files of type 5, the type MoveBillCheck
                        // creates. Every returned record is deleted by its NcFileID.
                        var dt = GeneratePDF.QueryGeneratePDF(PublicFuction.CStrToInt64(item), 5);
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            foreach (DataRow dr in dt.Rows)
                            {
                                GeneratePDF.DelGeneratePDF(PublicFuction.CNullToInt64(dr["NcFileID"]), false);
                            }
                        }

                    }
                }
            }

            return reCode.Code;
        }
        #endregion

        #region 新增报损单
        /// <summary>
        /// 新增报损单
        /// </summary>
        /// <param name="BillNo"></param>
        /// <param name="IsManuCode"></param>
        /// <param name="InOutOpDate"></param>
        /// <param name="Flag"></param>
        /// <param name="StoreHouseID"></param>
        /// <param name="InOutUserID"></param>
        /// <param name="CreateUserID"></param>
        /// <param name="UpdateUserID"></param>
        /// <param name="Remark"></param>
        /// <param name="BillDetails"></param>
        /// <param name="LossCheckUserID"></param>
        /// <returns></returns>
        public int addLoss(string BillNo, bool IsManuCode, string InOutOpDate, string Flag, string StoreHouseID, string InOutUserID, string CreateUserID, string UpdateUserID,
            string Remark, string[] BillDetails, string LossCheckUserID)
        {
            if (!IsManuCode)
            {
                // When the number is not entered manually, BillNo must hold three '&'-separated
                // parts, and these are passed to ConfirmRoleCode. Fewer parts throw
                // IndexOutOfRangeException.
                BillNo = PublicFuction.ConfirmRoleCode("30502035", BillNo.Split('&')[0], BillNo.Split('&')[1], BillNo.Split('&')[2]);
            }
            // The checks return -1 when the operation date's month is already closed for the
            // storehouse, -2 when the previous month is not closed, and -3 when the bill number
            // exists. Each one returns before any SQL runs.
            if (MonthClosing.IsThisMonthClosing(InOutOpDate, StoreHouseID, "0"))
            {
                return -1;
            }
            if (!MonthClosing.IsLastMonthClosing(InOutOpDate, StoreHouseID, "0"))
            {
                return -2;
            }
            if (IsExistBillNo(BillNo))
            {
                return -3;
            }
            // The same StoreHouseID is written to both StoreHouseID and InStoreHouseID. LossCheck
            // and uncheck later read only StoreHouseID.
            string Sql = "INSERT INTO SH_StoreHouseBill(BillNo,StoreHouseID,InStoreHouseID,InOutOpdate,BusinessFlag,InOutUserID,CreateUserID,UpdateUserID,Remark,LossCheckUserID) " +
                "VALUES('" + EscapeSqlText(BillNo) + "'," + StoreHouseID + "," + StoreHouseID + ",'" + EscapeSqlText(InOutOpDate) + "','" + EscapeSqlText(Flag) + "'," + InOutUserID + "," + CreateUserID + "," + UpdateUserID + ",'" + EscapeSqlText(Remark) + "'," + LossCheckUserID + ") ";
            string sqlDel = "declare @MaterialID bigint \r\ndeclare @BillID bigint \r\ndeclare @count int \r\n";
            if (BillDetails != null)
            {
                int jj = 0;
                foreach (string i in BillDetails)
                {
                    //  付增明细信息
                    jj++;

                    // Each detail is an '&'-separated record with at least 11 fields: detail id,
                    // material code, batch, price, amount, balance, buy date, out date, check
                    // result, remark and source detail id.
                    string BillDetailID = i.Split('&')[0];
                    string MaterialCode = i.Split('&')[1];
                    string BatchNo = i.Split('&')[2];
                    string Price = i.Split('&')[3];
                    string Amount = i.Split('&')[4];
                    string Balance = i.Split('&')[5];
                    string LossMaterialBuyDate = i.Split('&')[6];
                    string LossMaterialOutDate = i.Split('&')[7];
                    string LossCheckResult = i.Split('&')[8];
                    string LossRemark = i.Split('&')[9];
                    string fromDetialID = i.Split('&')[10];
                    string NoTaxPrice = "0";
                    string NoTaxAmount1 = "0";
                    // When 13 or more fields are present, fields 11 and 12 supply NoTaxPrice and
                    // NoTaxAmount; otherwise both default to "0".
                    if (i.Split('&').Length > 11)
                    {
                        NoTaxPrice = i.Split('&')[11];
                        NoTaxAmount1 = i.Split('&')[12];
                    }
                    //不含税金额重新计算
                    NoTaxAmount1 = GetResidueNoTaxAmount(BillDetailID, fromDetialID, Amount, NoTaxAmount1, 0L);
                    // @BillID is found by BillNo from the header inserted earlier in the same
                    // batch. OrderID is the 1-based position of the detail. decimal.Parse throws
                    // FormatException on a malformed price or amount before anything executes.
                    sqlDel += " SELECT @MaterialID=ID FROM Sh_Material   with (nolock) WHERE MaterialCode='" + EscapeSqlText(MaterialCode) + "' SELECT @BillID=ID FROM SH_StoreHouseBill   with (nolock) where BillNo='" + EscapeSqlText(BillNo) + "'" +
                    " INSERT INTO Sh_StoreHouseBillDetail(StoreHouseBillID,OrderID,MaterialID,BatchNo,Price,Amount,Balance,NoTaxPrice,NoTaxAmount,UpdateUserID,LossMaterialBuyDate,LossMaterialOutDate,LossCheckResult,Remark,fromDetialID)" +
                    "Values(@BillID," + jj + ",@MaterialID,'" + EscapeSqlText(BatchNo) + "'," + decimal.Parse(Price) + "," + decimal.Parse(Amount) + "," + SqlNumberOrText(Balance) + "," + SqlNumberOrText(NoTaxPrice) + "," + SqlNumberOrText(NoTaxAmount1) + "," + UpdateUserID + ",'" + EscapeSqlText(LossMaterialBuyDate) + "','" + EscapeSqlText(LossMaterialOutDate) + "','" + EscapeSqlText(LossCheckResult) + "','" + EscapeSqlText(LossRemark) + "','" + EscapeSqlText(fromDetialID) + "') ";
                    // Stock is only reserved here: FreezeAmount rises by the amount. If no balance
                    // row exists, one is created with zero Amount and Balance and the amount as
                    // FreezeAmount.
                    sqlDel += " SELECT @count=COUNT(*) FROM SH_MaterialBalance WHERE MaterialID=@MaterialID AND StoreHouseID=" + StoreHouseID + " AND BatchNo='" + EscapeSqlText(BatchNo) + "'" +
                         " IF @count>0  UPDATE SH_MaterialBalance SET FreezeAmount=FreezeAmount+" + decimal.Parse(Amount) +
                         " WHERE MaterialID=@MaterialID AND StoreHouseID=" + StoreHouseID + " AND BatchNo='" + EscapeSqlText(BatchNo) + "'" +
                         " \r\n ELSE INSERT INTO SH_MaterialBalance(MaterialID,BatchNo,StoreHouseID,Amount,Balance,FreezeAmount,UpdateUserID) " +
                         "VALUES(@MaterialID,'" + EscapeSqlText(BatchNo) + "'," + StoreHouseID + ",0,0," + decimal.Parse(Amount) + "," + UpdateUserID + ") \r\n";
                }
            }
            // The header insert comes before the detail statements so that the BillNo lookup for
            // @BillID finds the new row.
            Sql += sqlDel;
            Sql = "BEGIN TRANSACTION \r\n" + Sql + " \r\nCOMMIT TRANSACTION";
            return DataSource.Execute(Sql, null).Code;
        }
        #endregion

        #region 报损单--审核
        /// <summary>
        /// 报损单--审核
        /// </summary>
        /// <param name="LossID"></param>
        /// <param name="CheckUserID"></param>
        /// <param name="UpdateUserID"></param>
        /// <returns></returns>
        public int LossCheck(string LossID, string CheckUserID, string UpdateUserID)
        {
            string Sql = "";
            // Only an unchecked bill (isCheck=0) returns rows, so checking a bill twice deducts
            // its stock only once.
            string SqlDet = "select a.StoreHouseID,b.* from SH_StoreHouseBill a   with (nolock) left join SH_StoreHouseBillDetail b   with (nolock) on a.ID = b.StoreHouseBillID where a.isCheck=0 and a.ID=" + PublicFuction.CStrToInt64(LossID) + " ";
            DataTable dtDet = new DataTable();
            DataSource.Query(SqlDet, null, dtDet);
            for (int i = 0; i < dtDet.Rows.Count; i++)
            {
                string StoreHouseID = dtDet.Rows[i]["StoreHouseID"].ToString();
                string BatchNo = dtDet.Rows[i]["BatchNo"].ToString();
                string MaterialID = dtDet.Rows[i]["MaterialID"].ToString();
                string Amount = dtDet.Rows[i]["Amount"].ToString();
                string Price = dtDet.Rows[i]["Price"].ToString();
                // Each line is deducted at the bill's storehouse, which undoes the reservation
                // made by addLoss. For example, Amount 3 and Price 4 subtract 3 from Amount, 12
                // from Balance and 3 from FreezeAmount.
                Sql += "  UPDATE SH_MaterialBalance SET Amount=Amount-" + PublicFuction.CNullToDec(Amount) +
                     ",Balance=Balance-" + PublicFuction.CNullToDec(Amount) + "*" + PublicFuction.CNullToDec(Price) +
                     ",FreezeAmount=FreezeAmount-" + PublicFuction.CNullToDec(Amount) +
                     " ,UpdateUserID=" + UpdateUserID +
                     ",UpdateDate='" + System.DateTime.Now.ToString() +
                     "' WHERE MaterialID=" + MaterialID +
                     " AND StoreHouseID=" + StoreHouseID +
                     " AND BatchNo='" + BatchNo + "' ";
            }
            // The status update runs even when no rows were found. An already checked bill
            // therefore gets its CheckUserID and CheckDate overwritten.
            Sql = Sql + "update SH_StoreHouseBill set isCheck=1,CheckUserID='" + CheckUserID + "',CheckDate=getdate() where ID=" + PublicFuction.CStrToInt64(LossID) + "  \r\n";
            Sql = "BEGIN TRANSACTION \r\n" + Sql + " \r\nCOMMIT TRANSACTION";
            return DataSource.Execute(Sql, null).Code;
        }
        #endregion

        #region 反审核
        /// <summary>
        /// 反审核(标记报损单即出库时可用)
        /// </summary>
        /// <param name="CID"></param>
        /// <returns></returns>
        public int uncheck(string CID)
        {
            string Sql = "";
            Sql = Sql + " ";
            // Every id in CID adds its statements to one batch, so all listed bills are reverted
            // in a single transaction.
            foreach (string i in CID.Split(','))
            {
                string LossID = PublicFuction.CStrToInt64(i).ToString();
                // Only checked bills return rows. An unchecked id adds no balance statements, but
                // its status is still reset.
                string SqlDet = "select a.StoreHouseID,b.* from SH_StoreHouseBill a   with (nolock) left join SH_StoreHouseBillDetail b " +
                    "  with (nolock) on a.ID = b.StoreHouseBillID where a.isCheck=1 and a.ID=" + LossID + " ";
                DataTable dtDet = new DataTable();
                DataSource.Query(SqlDet, null, dtDet);
                for (int j = 0; j < dtDet.Rows.Count; j++)
                {
                    string StoreHouseID = dtDet.Rows[j]["StoreHouseID"].ToString();
                    string BatchNo = dtDet.Rows[j]["BatchNo"].ToString();
                    string MaterialID = dtDet.Rows[j]["MaterialID"].ToString();
                    string Amount = dtDet.Rows[j]["Amount"].ToString();
                    string Price = dtDet.Rows[j]["Price"].ToString();
                    // This reverses LossCheck: Amount, Balance and FreezeAmount are added back,
                    // leaving the stock reserved as it was after addLoss. The updating user is
                    // taken from SystemUsers.UserID rather than from a parameter.
                    Sql += "  UPDATE SH_MaterialBalance SET Amount=Amount+" + PublicFuction.CNullToDec(Amount) +
                    ",Balance=Balance+" + PublicFuction.CNullToDec(Amount) + "*" + PublicFuction.CNullToDec(Price) +
                    ",FreezeAmount=FreezeAmount+" + PublicFuction.CNullToDec(Amount) +
                    " ,UpdateUserID=" + SystemUsers.UserID +
                    ",UpdateDate=getdate() WHERE MaterialID=" + MaterialID +
                    " AND StoreHouseID=" + StoreHouseID +
                    " AND BatchNo='" + BatchNo + "' ";
                }
                Sql = Sql + "update SH_StoreHouseBill set isCheck=0,CheckUserID=null,CheckDate=null where ID in (" + LossID + ")  \r\n";
            }
            Sql = "BEGIN TRANSACTION \r\n" + Sql + " \r\nCOMMIT TRANSACTION";
            return DataSource.Execute(Sql, null).Code;
        }
        #endregion

        #region 编辑供暖报损单
        /// <summary>
        /// 编辑供暖报损单
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="BillNo"></param>
        /// <param name="BuyBillID"></param>
        /// <param name="InOutOpDate"></param>
        /// <param name="StoreHouseID"></param>
        /// <param name="PurveyID"></param>
        /// <param name="PurveyCompanyName"></param>
        /// <param name="IsEstimated"></param>
        /// <param name="InVoiceNo"></param>
        /// <param name="InOutUserID"></param>
        /// <param name="UpdateUserID"></param>
        /// <param name="UpdateDate"></param>
        /// <param name="Remark"></param>
        /// <param name="BillDetails"></param>
        /// <param name="ManuBillNo"></param>
        /// <returns></returns>
        public int update(string ID, string BillNo, string BuyBillID, string InOutOpDate, string StoreHouseID,
            string PurveyID, string PurveyCompanyName, string IsEstimated, string InVoiceNo, string InOutUserID, string UpdateUserID, string UpdateDate, string Remark,
            string[] BillDetails, string ManuBillNo)
        {
            // Delegates to the update overload that takes one more string argument, passing an
            // empty string for it.
            return update(ID, BillNo, BuyBillID, InOutOpDate, StoreHouseID, PurveyID, PurveyCompanyName, IsEstimated, InVoiceNo, InOutUserID, UpdateUserID, UpdateDate, Remark, BillDetails, ManuBillNo, "");
        }
        #endregion
    }
}
