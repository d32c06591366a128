/*
 * Handles red offsets and their reversal for in and out bills, bill printing queries, material
 * changes on a received batch, cancelling transfer bills, deleting draw bills and single-bill
 * check and uncheck, all as methods of the partial StoreHouseBill class that talk to the database
 * through DataSource. Each method builds its own ParameterList and then either calls a stored
 * procedure, mapping known negative ReturnCode values to readable Summary text, or assembles a
 * T-SQL batch and runs it with DataSource.Query. Comma-separated bill ID lists become numbered
 * BigInt parameters through the shared AddIdListParameters helper. AdjustMaterial calls
 * IsBackflushOrRedOffset as a guard before it edits anything, and several batches report their
 * outcome by selecting -1, -2 or 1, which the method copies into ReturnCode.Code.
 */
using System;
using System.Linq;
using System.Text;
using BelleRia.Base;
using System.Data;
using BelleRia;
using System.Collections;

namespace WyglClass.StoreHouse
{
    /// <summary>
    /// 出入库单操作类，继承自BelleRia.BusinessBase类
    /// </summary>
    public partial class StoreHouseBill : BelleRia.BusinessBase
    {
        #region 红冲、回冲
        /// <summary>
        ///红冲
        /// </summary>
        /// <param name="inBillID"></param>
        /// <param name="inOutUserID"></param>
        /// <param name="inOutOpDate"></param>
        /// <param name="invoiceNo"></param>
        /// <param name="manuBillNo"></param>
        /// <param name="remark"></param>
        /// <param name="detailInfo"></param>
        /// <param name="opUserID"></param>
        /// <returns></returns>
        public ReturnCode InBillOffset(string inBillID, string inOutUserID, string inOutOpDate, string invoiceNo, string manuBillNo,
                                                                                      string remark, string detailInfo, string opUserID,string AdjustAllotReason, 
                                                                                      string ReverseOrderCode)
        {
            //格式化成yyyy-MM-dd格式
            inOutOpDate = formartBusinessDate(inOutOpDate);
            // The stored procedure does all of the offset work, and this method only binds the
            // arguments. ID arguments are declared BigInt and the date is DateTime, so the string
            // values must convert to those types when the command runs.
            ParameterList paramater = new ParameterList();
            paramater.addParameter("@InBillID", SqlDbType.BigInt, 8, inBillID);
            paramater.addParameter("@InOutUserID", SqlDbType.BigInt, 8, inOutUserID);
            paramater.addParameter("@InOutOpDate", SqlDbType.DateTime, 8, inOutOpDate);
            paramater.addParameter("@InvoiceNo", SqlDbType.VarChar, 100, invoiceNo);
            paramater.addParameter("@ManuBillNo", SqlDbType.VarChar, 100, manuBillNo);
            paramater.addParameter("@Remark", SqlDbType.VarChar, 800, remark);
            paramater.addParameter("@DetailInfo", SqlDbType.VarChar, 8000, detailInfo);//红冲传的参数格式DetailInfo:DetialID:InAmount:调价后的金额:调账差额|DetialID:InAmount:调价后的金额:调账差额|..........
            paramater.addParameter("@OpUserID", SqlDbType.BigInt, 8, opUserID);
            paramater.addParameter("@AdjustAllotReason", SqlDbType.VarChar, 20, AdjustAllotReason);
            paramater.addParameter("@ReverseOrderCode", SqlDbType.VarChar, 400, ReverseOrderCode);
            // The ReturnCode from RunProc is returned to the caller. Only its Summary is rewritten
            // below, and only for the codes listed.
            ReturnCode rtn = DataSource.RunProc("SH_InBillOffset", paramater);

            // Each listed negative code from SH_InBillOffset gets a fixed message. Any other
            // negative code keeps whatever Summary RunProc produced.
            if (rtn.Code == -9100) rtn.Summary = "入库单不存在";
            if (rtn.Code == -9200) rtn.Summary = "入库单未审核";
            if (rtn.Code == -9300) rtn.Summary = "该月已月结";
            if (rtn.Code == -9400) rtn.Summary = "上月未月结";
            if (rtn.Code == -9500) rtn.Summary = "已经存在红冲或回冲，不能红冲";
            if (rtn.Code == -9600) rtn.Summary = "该入库的物资存在出库，不能红冲";
            if (rtn.Code == -9700) rtn.Summary = "该批次没有月结，不能红冲";
            if (rtn.Code == -9701) rtn.Summary = "库存数量不足，不能红冲";
            // A positive code counts as success. That code value itself is the argument handed to
            // StoreHouseJCSync.RedBillJCSync. Zero and negative results skip the sync call.
            if (rtn.Code > 0)
            {
                StoreHouseJCSync s = new StoreHouseJCSync();
                s.RedBillJCSync(rtn.Code);
            }
            return rtn;
        }

        /// <summary>
        ///出库单红冲
        /// </summary>
        /// <param name="inBillID"></param>
        /// <param name="inOutUserID"></param>
        /// <param name="inOutOpDate"></param>
        /// <param name="invoiceNo"></param>
        /// <param name="manuBillNo"></param>
        /// <param name="remark"></param>
        /// <param name="detailInfo"></param>
        /// <param name="opUserID"></param>
        /// <returns></returns>
        public ReturnCode OutBillOffset(string inBillID, string inOutUserID, string inOutOpDate, string invoiceNo, string manuBillNo,
                                                                                      string remark, string detailInfo, string opUserID)
        {
            // Unlike InBillOffset, the date string is passed through with no reformatting, and the
            // first argument is bound as @OutBillID for SH_OutBillOffset.
            ParameterList paramater = new ParameterList();
            paramater.addParameter("@OutBillID", SqlDbType.BigInt, 8, inBillID);
            paramater.addParameter("@InOutUserID", SqlDbType.BigInt, 8, inOutUserID);
            paramater.addParameter("@InOutOpDate", SqlDbType.DateTime, 8, inOutOpDate);
            paramater.addParameter("@InvoiceNo", SqlDbType.VarChar, 100, invoiceNo);
            paramater.addParameter("@ManuBillNo", SqlDbType.VarChar, 100, manuBillNo);
            paramater.addParameter("@Remark", SqlDbType.VarChar, 800, remark);
            paramater.addParameter("@DetailInfo", SqlDbType.VarChar, 8000, detailInfo);
            paramater.addParameter("@OpUserID", SqlDbType.BigInt, 8, opUserID);
            ReturnCode rtn = DataSource.RunProc("SH_OutBillOffset", paramater);

            // Known negative codes from SH_OutBillOffset are translated into messages. No sync
            // call follows a successful out-bill offset.
            if (rtn.Code == -9100) rtn.Summary = "出库单不存在";
            if (rtn.Code == -9200) rtn.Summary = "出库单未审核，不能红冲";
            if (rtn.Code == -9300) rtn.Summary = "该月已月结";
            if (rtn.Code == -9400) rtn.Summary = "上月未月结";
            if (rtn.Code == -9500) rtn.Summary = "出库单已经红冲，不能重复红冲";
            if (rtn.Code == -9510) rtn.Summary = "出库单已经红冲或回冲，不能再次红冲";
            if (rtn.Code == -9600) rtn.Summary = "不是出库单";
            if (rtn.Code == -9700) rtn.Summary = "该批次没有月结，不能红冲";
            if (rtn.Code == -9500) rtn.Summary = "已经存在红冲或回冲";

            return rtn;
        }

        /// <summary>
        ///撤消红冲
        /// </summary>
        /// <param name="detailId"></param>
        /// <param name="opUserId"></param>
        /// <returns></returns>
        public ReturnCode InBillUnOffset(string detailId, string opUserId)
        {
            // Reversing an offset is keyed by a single detail ID rather than a bill ID, and both
            // values are bound as BigInt.
            ParameterList paramater = new ParameterList();
            paramater.addParameter("@DetailId", SqlDbType.BigInt, 8, detailId);
            paramater.addParameter("@OpUserId", SqlDbType.BigInt, 8, opUserId);

            ReturnCode rtn = DataSource.RunProc("SH_InBillUnOffset", paramater);

            // These codes come from SH_InBillUnOffset. They include the blocks for a later
            // reversal, an offset already synced to NC and a centrally purchased red bill.
            if (rtn.Code == -9100) rtn.Summary = "红字入库单不存在";
            if (rtn.Code == -9110) rtn.Summary = "红冲后，存在单到回冲，不能撤消红冲";
            if (rtn.Code == -9120) rtn.Summary = "红冲单已同步NC，不能撤消红冲";
            if (rtn.Code == -9130) rtn.Summary = "集采入库红冲单不允许撤销，如操作失误，请至集采平台进行重新入库！";
            if (rtn.Code == -9200) rtn.Summary = "该月已月结";
            if (rtn.Code == -9300) rtn.Summary = "上月未月结";
            return rtn;
        }

        /// <summary>
        ///撤消红冲
        /// </summary>
        /// <param name="detailId"></param>
        /// <param name="opUserId"></param>
        /// <returns></returns>
        public ReturnCode OutBillUnOffset(string detailId, string opUserId)
        {
            ParameterList paramater = new ParameterList();
            paramater.addParameter("@DetailId", SqlDbType.BigInt, 8, detailId);
            paramater.addParameter("@OpUserId", SqlDbType.BigInt, 8, opUserId);

            ReturnCode rtn = DataSource.RunProc("SH_OutBillUnOffset", paramater);

            // These codes come from SH_OutBillUnOffset. Code -9400 covers the case where the
            // inbound quantity is too low to undo the offset.
            if (rtn.Code == -9100) rtn.Summary = "红字出库单不存在";
            if (rtn.Code == -9200) rtn.Summary = "该月已月结";
            if (rtn.Code == -9300) rtn.Summary = "上月未月结";
            if (rtn.Code == -9400) rtn.Summary = "入库的数量不够，不能撤消红冲";

            return rtn;
        }


        //判断出入库单据是否存在回冲或红冲
        public bool IsBackflushOrRedOffset(string billId)
        {
            ParameterList paramater = new ParameterList();
            // This query joins detail rows to themselves. A row a2 whose BackflushDetailId points
            // at a detail a of one of the listed bills means that bill was offset or reversed. The
            // billId list is expanded into @BillID0, @BillID1 and so on.
            string sql = "select COUNT(1) from SH_StoreHouseBillDetail a  with (nolock) ,SH_StoreHouseBillDetail a2   with (nolock) \r\n" +
                "where a.ID=a2.BackflushDetailId and a.StoreHouseBillID in(" + AddIdListParameters(paramater, "BillID", billId) + ") \r\n";

            DataTable dt = new DataTable();
            DataSource.Query(sql, paramater, dt);
            // COUNT(1) always returns exactly one row, even with no match, so Rows[0][0] is read
            // without a row check. For example, with bills "12,15" where one detail of 15 is
            // referenced, the count is 1 and the method returns true.
            return PublicFuction.CNullToInt( dt.Rows[0][0]) > 0;
        }

        /// <summary>
        /// 判断单据是否结算
        /// </summary>
        /// <returns></returns>
        public bool IsBillSettle(string billId)
        {
            ParameterList paramater = new ParameterList();
            // A bill counts as settled when SettlementTaskID > 0 or IsJCSettled > 0. One such bill
            // anywhere in the list is enough for the method to return true.
            string sql = string.Format(@"SELECT COUNT(1) FROM SH_StoreHouseBill WITH(NOLOCK) WHERE (SettlementTaskID > 0 or IsJCSettled > 0) AND id IN ({0})", AddIdListParameters(paramater, "BillID", billId));

            DataTable dt = new DataTable();
            DataSource.Query(sql, paramater, dt);
            return PublicFuction.CNullToInt(dt.Rows[0][0]) > 0;
        }
        #endregion

        #region 入库单&出库单打印

        public DataTable ApplyStoreHouseBillPrintQuery(string condition)
        {
            Hashtable hash = new Hashtable();
            // StringToHashTable is called with '§' and '=' as its separator arguments, and only
            // the BillIDs entry of the result is used.
            hash = new WyglClass.StoreHouse.ApplyBuyBill().StringToHashTable(condition, '§', '=', true);
            ParameterList paramater = new ParameterList();
            // The BillIDs value is passed whole as one NVarChar(4000) string. The procedure, not
            // this code, splits it into IDs.
            paramater.addParameter("@BillIDs", SqlDbType.NVarChar, 4000, PublicFuction.CNullToStr(hash["BillIDs"]));

            DataTable dt = new DataTable();
            // The procedure fills dt. The ReturnCode is not checked, so callers get only the table
            // and cannot see whether the call failed.
            ReturnCode rtn = DataSource.RunProc("SH_ApplyStoreHouseBillPrintQuery", paramater, dt);
            return dt;
        }

        //出库单打印
        public DataTable OutStoreHouseBillPrintQuery(string condition)
        {
            Hashtable hash = new Hashtable();
            // Same flow as the inbound print query: parse the condition, pass BillIDs unchanged,
            // and return the table that SH_OutStoreHouseBillPrintQuery fills.
            hash = new WyglClass.StoreHouse.ApplyBuyBill().StringToHashTable(condition, '§', '=', true);
            ParameterList paramater = new ParameterList();
            paramater.addParameter("@BillIDs", SqlDbType.NVarChar, 4000, PublicFuction.CNullToStr(hash["BillIDs"]));

            DataTable dt = new DataTable();
            ReturnCode rtn = DataSource.RunProc("SH_OutStoreHouseBillPrintQuery", paramater, dt);
            return dt;
        }

        #endregion


        #region 入库变更物资
        /// <summary>
        /// 批次号是否可以调账
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="BillNo"></param>
        /// <returns></returns>
        public int CanEdit(string ID,string BillNo)
        {
            //判断批次号
            string strSql = "SELECT 1 FROM SH_StoreHouseBillDetail   with (nolock) WHERE StoreHouseBillID <>@ID and BatchNo=@BatchNo \r\n";
            // The ID parameter excludes the bill being edited, so only other bills that share the
            // batch number are counted.
            ParameterList paramater = new ParameterList();
            paramater.addParameter("@ID", SqlDbType.BigInt, 8, ID);
            paramater.addParameter("@BatchNo", SqlDbType.NVarChar, 200, PublicFuction.CNullToStr(BillNo));
            DataTable tab = new DataTable();
            DataSource.Query(strSql, paramater, tab);
            // Returns 0 when another bill already uses this batch number and 1 otherwise. For
            // example, batch "B01" on bills 7 and 9 gives CanEdit("7","B01") = 0, while a batch
            // only on bill 7 gives 1.
            if (tab.Rows.Count > 0)
            {
                return 0;
            }
            else
                return 1;
        }

        /// <summary>
        /// 物资变更
        /// </summary>
        /// <param name="ID">入库单ID</param>
        /// <param name="BillNo"></param>
        /// <param name="InOutOpDate">单据日期</param>
        /// <param name="Flag"></param>
        /// <param name="StoreHouseID"></param>
        /// <param name="PurveyID"></param>
        /// <param name="PurveyCompanyName"></param>
        /// <param name="IsEstimated"></param>
        /// <param name="InOutUserID"></param>
        /// <param name="UpdateUserID"></param>
        /// <param name="UpdateDate"></param>
        /// <param name="Remark"></param>
        /// <param name="BillDetails"></param>
        /// <returns></returns>
        public int AdjustMaterial(string ID,
                                               string BillNo,
                                               string InOutOpDate,
                                               string Flag,
                                               string StoreHouseID,
                                               string PurveyID,
                                               string PurveyCompanyName,
                                               string IsEstimated,
                                               string InOutUserID,
                                               string UpdateUserID,
                                               string UpdateDate,
                                               string Remark,
                                               string[] BillDetails,
                                               string InvoiceNo,
                                               string ManuBillNo)

        {
            #region 验证是否回冲或红冲后重做的单据
            // Checked first. A bill with an offset or reversal linked to it returns -9100 before
            // any query or update runs.
            if (IsBackflushOrRedOffset(ID))
            {
                return -9100;
            }

            #endregion
            #region 验证是否领用过的批次
            // Rejects the change with -9101 when the batch number appears on a detail whose bill
            // has BusinessFlag '9008'. The IN list holds a single parameter, so it behaves as an
            // equality test.
            string sqll = "select * from SH_StoreHouseBillDetail a   with (nolock) \r\n"+
                " left join SH_StoreHouseBill b   with (nolock) on a.StoreHouseBillID=b.ID   where a.BatchNo in(@BatchNo) and b.BusinessFlag='9008' \r\n";
            ParameterList batchParam = new ParameterList();
            // BillNo is bound here as the batch number, the same way CanEdit uses it.
            batchParam.addParameter("@BatchNo", SqlDbType.NVarChar, 200, PublicFuction.CNullToStr(BillNo));


            DataTable dtll = new DataTable();
            DataSource.Query(sqll, batchParam, dtll);
            if (dtll.Rows.Count > 0)
            {
                return -9101;
            }

            #endregion
            string SQL = "";
            string Temp = "";
            // Starts one T-SQL batch. It declares the working variables and the #tempMaterialLog
            // table, which collects one outcome row for each processed detail.
            Temp = "declare @MaterialID bigint \r\ndeclare @BillID bigint \r\ndeclare @scount int \r\ndeclare @count int \r\n" +
            " create table #tempMaterialLog("+
            "      OldMC varchar(50)	"+
            "      ,      NewMC varchar(50)	"+
            "      ,      Code int)	 ";
            string s = "";
            ParameterList sqlParam = new ParameterList();
            // @BillNo is shared by every generated block. Each block uses it to find the bill ID
            // again on the server.
            sqlParam.addParameter("@BillNo", SqlDbType.NVarChar, 200, PublicFuction.CNullToStr(BillNo));
            // index supplies a numeric suffix so that each detail's parameters (@OldMC0,
            // @MaterialCode0, @OldMC1 and so on) have distinct names in the one shared
            // ParameterList.
            int index = 0;

            if (BillDetails != null)
            {
                #region
                // Each entry is '&'-separated: position 0 is the detail ID, 1 the new material
                // code and 2 the batch number, and positions 4 and 5 are also read. An entry with
                // fewer than six parts throws IndexOutOfRangeException.
                foreach ( string BillDetailStr in BillDetails )
                {
                    string DetailID = BillDetailStr.Split('&')[0];
                    string MaterialCode = BillDetailStr.Split('&')[1];
                    string BatchNo = BillDetailStr.Split('&')[2];
                    string Amount = BillDetailStr.Split('&')[4];
                    string Price = BillDetailStr.Split('&')[5];
                    
                    //取得原来的物资信息
                    string Msql = "SELECT a.*,b.MaterialCode,b.MaterialName FROM SH_StoreHouseBillDetail a   with (nolock) \r\n left join Sh_Material b   with (nolock) on a.MaterialID=b.ID \r\n"+
                    " WHERE a.ID =@DetailID \r\n";
                    ParameterList detailParam = new ParameterList();
                    detailParam.addParameter("@DetailID", SqlDbType.BigInt, 8, DetailID);

                    DataTable dtmsql = new DataTable();
                    // Loads the current detail row together with its material code so the new code
                    // can be compared against it.
                    DataSource.Query(Msql, detailParam, dtmsql);
                    // A detail ID with no matching row is skipped. It adds no log row and does not
                    // use up a suffix number.
                    if (dtmsql.Rows.Count > 0)
                    {
                        string OldStrID = dtmsql.Rows[0]["MaterialID"].ToString();
                        string OldAmount = dtmsql.Rows[0]["Amount"].ToString();
                        string OldPrice = dtmsql.Rows[0]["Price"].ToString();
                        string OldBalance = dtmsql.Rows[0]["Balance"].ToString();
                        string n = index.ToString();
                        index++;
                        sqlParam.addParameter("@OldMC" + n, SqlDbType.NVarChar, 200, dtmsql.Rows[0]["MaterialCode"].ToString());
                        sqlParam.addParameter("@MaterialCode" + n, SqlDbType.NVarChar, 200, MaterialCode.Trim());
                        // Codes are compared after Trim on both sides, so a difference only in
                        // surrounding spaces counts as no change.
                        if (dtmsql.Rows[0]["MaterialCode"].ToString().Trim() != MaterialCode.Trim())
                        {
                            sqlParam.addParameter("@OldMaterialID" + n, SqlDbType.BigInt, 8, OldStrID);
                            sqlParam.addParameter("@DetailID" + n, SqlDbType.BigInt, 8, DetailID);
                            sqlParam.addParameter("@BatchNo" + n, SqlDbType.NVarChar, 200, BatchNo);
                            sqlParam.addParameter("@StoreHouseID" + n, SqlDbType.BigInt, 8, StoreHouseID);
                            // The generated block looks up the new material by code. It then
                            // counts other detail lines of the same bill that use the old or the
                            // new material. A nonzero count or an unknown code logs -1 and changes
                            // nothing. Otherwise it moves the batch's detail rows and
                            // SH_MaterialBalance rows in the given storehouse to the new material
                            // and logs 1.
                            Temp = Temp + " SET @MaterialID=NULL SELECT @MaterialID=ID FROM Sh_Material   with (nolock) WHERE MaterialCode=@MaterialCode" + n + " "
                                                                                              + " SELECT @BillID=ID FROM SH_StoreHouseBill  with (nolock)  where BillNo=@BillNo "
                                               + " SELECT @count=COUNT(*) FROM SH_StoreHouseBillDetail   with (nolock) WHERE StoreHouseBillID=@BillID AND (MaterialID=@OldMaterialID" + n +
                                               " OR MaterialID=@MaterialID) AND ID<>@DetailID" + n + " "
                                              + " IF @count>0 OR @MaterialID IS NULL insert into #tempMaterialLog(OldMC,NewMC,Code) SELECT @OldMC" + n
                + " as OldMC,@MaterialCode" + n + " as NewMC, -1 AS code "
                                                     + "ELSE "
                                                     + " BEGIN "
                                                     + "      UPDATE SH_StoreHouseBillDetail SET MaterialID=@MaterialID"
                                                     + "      WHERE BatchNo=@BatchNo" + n + " AND MaterialID=@OldMaterialID" + n + " "
                                                     + "    UPDATE SH_MaterialBalance SET MaterialID=@MaterialID "
                                                     + "        WHERE MaterialID=@OldMaterialID" + n + " AND StoreHouseID=@StoreHouseID" + n + " AND BatchNo=@BatchNo" + n
                                                     + "    insert into #tempMaterialLog(OldMC,NewMC,Code) SELECT @OldMC" + n
                + " as OldMC,@MaterialCode" + n + " as NewMC,1 AS code "
                                                     + " END ";
                        }
                        else
                        {
                            // An unchanged code still writes a log row, with Code 0, so every
                            // detail that was found appears in the result.
                            Temp = Temp + "  insert into #tempMaterialLog(OldMC,NewMC,Code) SELECT @OldMC" + n
                + " as OldMC,@MaterialCode" + n + " as NewMC,0 AS code ";
                        }
                    }
                }
                #endregion

            }

            SQL += Temp;

            // The whole generated script runs in one transaction. It returns the log table as its
            // result set and drops the temp table before committing.
            SQL = "BEGIN TRANSACTION \r\n" + SQL + " select * from #tempMaterialLog \r\n drop table #tempMaterialLog COMMIT TRANSACTION";
            int executeResult = 0;
            int edit = 0;
            int wz=0;
            DataTable dta = new DataTable();
            // executeResult starts as the Query ReturnCode. It keeps that value when no detail
            // logs 1 or -1.
            executeResult = DataSource.Query(SQL, sqlParam, dta).Code;

            if (dta.Rows.Count > 0)
            {
                // Counts successful changes (Code 1) and rejected ones (Code -1). Code 0 rows are
                // ignored.
                for (int rowIndex = 0, cou = dta.Rows.Count; rowIndex < cou; rowIndex++)
                {
                    if (dta.Rows[rowIndex]["Code"].ToString() == "1")
                    {
                        s = s + " 物资编号:[" + dta.Rows[rowIndex]["OldMC"].ToString() + "]修改为[" + dta.Rows[rowIndex]["NewMC"].ToString()
                                                                                     + "]；";
                        edit++;
                    }
                    if (dta.Rows[rowIndex]["Code"].ToString() == "-1")
                    {
                        wz++;
                    }
                }
                // A success count overrides a rejection count. For example, codes 1, -1, 1 give wz
                // = 1 and edit = 2, so the method returns 2. All -1 rows return their count, which
                // is also positive.
                if (wz > 0)
                    executeResult = wz;
                if (edit > 0)
                    executeResult = edit;
                if (executeResult > 0)
                {
                    // s is only non-empty when some row had Code 1, so the operation log is
                    // written only when a material code actually changed.
                    if (!s.ToString().Equals(""))
                    {
                        s = "仓储管理入库单物资变更操作：入库单据号:[" + BillNo + "]," + s;
                        BelleRia.Ado.SystemOperationLog so = new BelleRia.Ado.SystemOperationLog();
                        so.add(s, null);
                    } 
                }
            }

            return executeResult;
        }

        /// <summary>
        /// Looks up the UserID for a user name. It returns 0 when no user has that name.
        /// </summary>
        public long UpdateDrawUserID(string UserName)
        {
            long userID = 0;
            DataTable dt = new DataTable();
            string sql = "select UserID from  System_Users   with (nolock) where UserName=@UserName";
            ParameterList paramater = new ParameterList();
            paramater.addParameter("@UserName", SqlDbType.NVarChar, 200, PublicFuction.CNullToStr(UserName));
            DataSource.Query(sql, paramater, dt);
            if (dt.Rows.Count > 0)
            {
                userID = PublicFuction.CNullToInt64(dt.Rows[0]["UserID"]);
            }
            return userID;
        }
        /// <summary>
        /// Returns true only when one user row matches both the given ID and the given name.
        /// </summary>
        public bool CheckDrawUserName(string UserName, long UserID)
        {
            bool ischeck = false;
            DataTable dt = new DataTable();
            // UserID is a long, so the value concatenated into the SQL can only be digits and a
            // sign.
            string sql = "select 1 from  System_Users  with (nolock)  where UserID=" + UserID + " and UserName=@UserName";
            ParameterList paramater = new ParameterList();
            paramater.addParameter("@UserName", SqlDbType.NVarChar, 200, PublicFuction.CNullToStr(UserName));
            DataSource.Query(sql, paramater, dt);
            if (dt.Rows.Count > 0)
            {
                ischeck = true;
            }
            return ischeck;
        }
        #endregion
        /// <summary>
        /// 撤销调拨单
        /// </summary>
        /// <param name="CID"></param>
        /// <returns></returns>
        public int RejectMove(string CID)
        {
            // Server-side variables for the cancel script. @lastrefid remembers the RefID of the
            // previous cancelled bill so that a paired bill is not processed twice.
            string SQL2 = @" declare @storehouseid bigint 
 declare @instorehouseid bigint 
 declare @flag varchar(20) 
 declare @refid bigint 
 declare @lastrefid bigint 
 set @lastrefid=0 
";
            string strSql = "";
            string storeHouseID = "";
            string inStoreHouseID = "";
            string billDate = "";
            int RejectCount = 0; //撤销有效操作计数器
            int Warning = 0;  //1 月结2 月未结
            // Holds the IsCheck value of the current bill as text. The value "1" marks an
            // already-checked bill.
            string check = "0";
            ParameterList moveParam = new ParameterList();
            // The count query comes first in the script. Its parameters use the "CID" prefix,
            // which keeps them apart from the per-bill @BillID{i} names added later.
            SQL2 +=" Select Count(*) As Count From SH_StoreHouseBill   with (nolock) Where ID IN( "+AddIdListParameters(moveParam, "CID", CID)+") \n";
            string[] ids = CID.Split(',');
            for (int i = 0; i < ids.Length; i++)//取得调拨出入库单
            {
                string BillID = ids[i];
                strSql = "SELECT * FROM SH_StoreHouseBill   with (nolock) WHERE ID=@ID";
                ParameterList billParam = new ParameterList();
                billParam.addParameter("@ID", SqlDbType.BigInt, 8, BillID.Trim());
                DataTable dt = new DataTable();
                // Reads the bill's storehouses, date and check state, which the month-closing and
                // check tests below need.
                DataSource.Query(strSql, billParam, dt);
                if (dt.Rows.Count > 0)
                {
                    storeHouseID = dt.Rows[0]["StoreHouseID"].ToString();
                    inStoreHouseID = dt.Rows[0]["InStoreHouseID"].ToString();
                    billDate = dt.Rows[0]["InOutOpDate"].ToString();
                    check = dt.Rows[0]["IsCheck"].ToString();
                }
                // The tests run in this order and the first one that fails decides. Warning keeps
                // the code of the most recently rejected bill: -1 when this month is closed, -2
                // when last month is not closed, -3 when the bill was drawn against, and -4 when
                // it is already checked.
                if (MonthClosing.IsThisMonthClosing(billDate, storeHouseID, inStoreHouseID))//判断是否当月月结
                {
                    Warning = -1;
                }
                else if (!MonthClosing.IsLastMonthClosing(billDate, storeHouseID, inStoreHouseID))//是否上月已月结
                {
                    Warning = -2;
                }
                else if (IsOutFromMoveBill(BillID))//一张入库单在多张出库单中领用过，撤销拿出库单中的物资无法对应
                {
                    Warning = -3;
                }
                else if (check == "1")//已经审核的调拨单不能撤销
                {
                    Warning = -4;
                }
                else if (IsExistsBackFlush(BillID))//调拨单的入库单已经出回冲，撤销无法找到出库单
                {
                    // Unlike the other failures, this one returns -5 at once. The accumulated
                    // script is never executed, so bills accepted earlier in the loop are not
                    // cancelled either.
                    return -5;
                }
                else
                {
                    string billIdName = "@BillID" + i;
                    moveParam.addParameter(billIdName, SqlDbType.BigInt, 8, BillID.Trim());
                    // On the server, this re-reads the bill's out and in storehouses, BusinessFlag
                    // and RefID into the declared variables.
                    SQL2 += " SELECT @storehouseid=StoreHouseID,@instorehouseid=InStoreHouseID,@flag=BusinessFlag,@refid=RefID FROM SH_StoreHouseBill   with (nolock) WHERE ID=" + billIdName + " \n";
                    // Skips the freeze release when this bill is the RefID partner of the bill
                    // just processed. For example, with "10,11" where bill 10 has RefID 11, bill
                    // 10 releases its freeze and sets @lastrefid to 11, so bill 11 skips the
                    // release and is only marked.
                    SQL2 += " IF @lastrefid<>"+billIdName+" BEGIN";
                    string sqlStr = "SELECT * FROM Sh_StoreHouseBillDetail   with (nolock) WHERE StoreHouseBillID=@ID";
                    DataTable dta = new DataTable();
                    DataSource.Query(sqlStr, billParam, dta);
                    for (int rowIndex = 0; rowIndex <= dta.Rows.Count - 1; rowIndex++)
                    {
                        string BatchNo = dta.Rows[rowIndex]["BatchNo"].ToString();
                        string batchName = "@BatchNo" + i + "_" + rowIndex;
                        moveParam.addParameter(batchName, SqlDbType.NVarChar, 200, BatchNo);
                        // Each detail's Amount is taken off FreezeAmount for its material and
                        // batch. The out storehouse is used when the flag is '9008' and the in
                        // storehouse otherwise. Amount and MaterialID come from the database row
                        // and are written into the SQL text.
                        SQL2 += " IF @flag='9008' BEGIN UPDATE SH_MaterialBalance SET FreezeAmount=FreezeAmount-(" + dta.Rows[rowIndex]["Amount"].ToString() + ") WHERE MaterialID=" + dta.Rows[rowIndex]["MaterialID"].ToString() + " AND StoreHouseID=@storehouseid  AND BatchNo=" + batchName + " END "
                        + " ELSE "
                        + " BEGIN UPDATE SH_MaterialBalance SET FreezeAmount=FreezeAmount-(" + dta.Rows[rowIndex]["Amount"].ToString() + ") WHERE MaterialID=" + dta.Rows[rowIndex]["MaterialID"].ToString() + " AND StoreHouseID=@instorehouseid  AND BatchNo=" + batchName + " END ";
                    }
                    SQL2 += " END";
                    SQL2 += " SET @lastrefid=@refid \r\n";
                    // Both the bill and the bill named by its RefID get isCheck=3.
                    SQL2 += " update  SH_StoreHouseBill set isCheck=3 WHERE ID=" + billIdName + "";
                    SQL2 += " update SH_StoreHouseBill set isCheck=3 WHERE ID=@refid";
                    RejectCount++;
                }
            }
            // The script runs as one transaction even when no bill was accepted. In that case it
            // only holds the count query.
            SQL2 = "BEGIN TRANSACTION \r\n" + SQL2 + " \r\nCOMMIT TRANSACTION";

            DataTable dt2 = new DataTable();
            DataSource.Query(SQL2, moveParam, dt2);
            // A positive count of cancelled bills wins. Only when none was cancelled is the last
            // Warning code returned.
            if (RejectCount == 0)
            {
                return Warning;
            }
            else
                return RejectCount;//1 月结2 月未结
        }

        /// <summary>
        /// 住库用户信息
        /// </summary>
        /// <returns></returns>
        public DataTable GetOpUserDepartmentInfo()
        {
            // Returns the logged-in user's row from BelleRia.Ado.SystemUsers.UserID, plus the
            // department's AncestorName. A user without a department still returns a row, with a
            // null AncestorName.
            string strSql = "SELECT b.AncestorName,a.* FROM dbo.System_Users a WITH(NOLOCK) LEFT JOIN dbo.System_Department b WITH(NOLOCK) ON a.DepartmentID=b.DepartmentID "
                + "WHERE a.UserID='" + BelleRia.Ado.SystemUsers.UserID + "'";

            DataTable dt = new DataTable();
            DataSource.Query(strSql, null, dt);
            return dt;
        }

        /// <summary>
        /// 根据科室ID获取服务中心库房
        /// </summary>
        /// <param name="serviceDepartmentID"></param>
        /// <returns></returns>
        public DataTable GetServiceStoreHouse(string serviceDepartmentID)
        {
            // ServiceDepartmentID holds a comma list, and padding both sides with commas matches
            // whole entries only. For example, ",3,12,45," matches '%,12,%' but not '%,2,%'. TOP 1
            // returns a single storehouse even if several match.
            string strSql = "SELECT TOP 1 * FROM dbo.SH_StoreHouse WITH(NOLOCK) WHERE ','+ServiceDepartmentID+',' LIKE '%,'+@ServiceDepartmentID+',%'";
            ParameterList paramater = new ParameterList();
            paramater.addParameter("@ServiceDepartmentID", SqlDbType.NVarChar, 200, PublicFuction.CNullToStr(serviceDepartmentID));

            DataTable dt = new DataTable();
            DataSource.Query(strSql, paramater, dt);
            return dt;
        }

        /// <summary>
        /// 删除物资领料单
        /// </summary>
        /// <param name="storeHouseBillID"></param>
        /// <returns></returns>
        public ReturnCode DelDrawBill(string storeHouseBillID)
        {
            string delSql = string.Empty;
            ParameterList paramater = new ParameterList();
            // System parameter value 1 disables the freeze release below, as does an active
            // workflow business.
            int ZGY = PublicFuction.CNullToInt(new BelleRia.Ado.SystemParamValue().getParamValue("30502020", "23"));


            string sqlCheckFlow = @"Select A.* From WF_Business A  Where A.BusinessCode =30502023";
            DataTable dtFlow = new DataTable();
            DataSource.Query(sqlCheckFlow, null, dtFlow);
            // flag is 1 only when the workflow business row exists and its Status is 1.
            int flag = dtFlow.Rows.Count > 0 && PublicFuction.CNullToInt(dtFlow.Rows[0]["Status"]) == 1 ? 1 : 0;

            //参数未启用 审批单据关闭业务 需要冻结解冻
            if (ZGY != 1 && flag == 0)
            {
                // @StoreHouseBillID is bound as a single BigInt, so the freeze release applies to
                // one bill ID only.
                paramater.addParameter("@StoreHouseBillID", SqlDbType.BigInt, 8, storeHouseBillID);
                // Copies each detail into a table variable with an IDENTITY column, taking the
                // batch number from the source detail through FromDetialID. It then walks IDs
                // 1..@Count and subtracts each Amount from the matching FreezeAmount.
                delSql = @" DECLARE @BatchNo VARCHAR(100),@MaterialID Bigint,@StoreHouseID BIGINT, @Amount DECIMAL(18,4) 
                                        DECLARE @TempDetail TABLE(
	                                            ID BIGINT IDENTITY,
	                                            StoreHouseID BIGINT,
	                                            MaterialID BIGINT,
	                                            Amount DECIMAL(18,4),
	                                            BatchNo VARCHAR(100)
                                            )
                                            INSERT INTO @TempDetail(StoreHouseID,MaterialID,Amount,BatchNo)
                                            SELECT b.StoreHouseID,a.MaterialID,a.Amount,c.BatchNo
                                            FROM SH_StoreHouseBillDetail a WITH(NOLOCK)
                                            INNER JOIN SH_StoreHouseBill b WITH(NOLOCK) ON a.StoreHouseBillID=b.ID
                                            LEFT JOIN SH_StoreHouseBillDetail c WITH(NOLOCK) ON c.ID=a.FromDetialID
                                            WHERE  b.ID=@StoreHouseBillID

                                            DECLARE @Count INT,@index INT
                                            SELECT @Count=COUNT(*) FROM @TempDetail
                                            SELECT @index=1

                                            WHILE(@index<=@Count)
                                            BEGIN
	                                            SELECT @StoreHouseID=StoreHouseID,@MaterialID=MaterialID,@Amount=Amount,@BatchNo=BatchNo FROM @TempDetail WHERE ID=@index
	
	                                            UPDATE SH_MaterialBalance SET FreezeAmount=FreezeAmount - @Amount WHERE MaterialID=@MaterialID AND StoreHouseID=@StoreHouseID AND BatchNo=@BatchNo 

	                                            SELECT @index=@index+1
                                            END";

            }

            StringBuilder sb = new StringBuilder();
            // The ID list parameters are added to the same ParameterList as @StoreHouseBillID.
            // Their @BillID{i} names do not clash with it.
            string billIds = AddIdListParameters(paramater, "BillID", storeHouseBillID);
            // If any listed bill has a nonzero TaskCheckStatus, the batch selects -1 and changes
            // nothing.
            sb.AppendLine("IF EXISTS(SELECT 1 FROM SH_StoreHouseBill WITH(NOLOCK) WHERE TaskCheckStatus != 0 AND ID IN(" + billIds + "))");
            sb.AppendLine("BEGIN");
            sb.AppendLine("     SELECT -1");
            sb.AppendLine("END");
            sb.AppendLine("ELSE");
            sb.AppendLine("BEGIN");
            // delSql is empty when the freeze release is disabled, and then only the deletes run.
            sb.AppendLine(delSql);
            // Detail rows are deleted before their bill headers, so no detail is left pointing at
            // a removed bill.
            sb.AppendLine("     DELETE FROM SH_StoreHouseBillDetail WHERE StoreHouseBillID IN(" + billIds + ")");
            sb.AppendLine("     DELETE FROM SH_StoreHouseBill WHERE ID IN(" + billIds + ")");
            sb.AppendLine("     SELECT 1");
            sb.AppendLine("END");

            DataTable data = new DataTable();
            ReturnCode rtn = DataSource.Query(sb.ToString(), paramater, data);
            // The selected -1 or 1 replaces the Query ReturnCode. If no row comes back, the Query
            // code is kept.
            if (data.Rows.Count > 0)
            {
                int result = PublicFuction.CNullToInt(data.Rows[0][0]);
                rtn.Code = result;
            }

            return rtn;
        }

        #region 验证SL调值单
        /// <summary>
        /// 验证SL调值单
        /// </summary>
        /// <param name="batchNo">批次号</param>
        /// <returns></returns>
        public int CheckIsSL(string batchNo)
        {
            int num = 0;
            // Counts bills whose BillNo equals the given batch number and whose BusinessFlag is
            // '9015'. A result above 0 means such a bill exists.
            string strSql = @"SELECT count(1) FROM SH_StoreHouseBill WITH(NOLOCK) WHERE BillNo=@BillNo AND BusinessFlag='9015'";
            ParameterList paramater = new ParameterList();
            paramater.addParameter("@BillNo", SqlDbType.NVarChar, 200, PublicFuction.CNullToStr(batchNo));

            DataTable dt = new DataTable();
            DataSource.Query(strSql, paramater, dt);
            if (dt.Rows.Count > 0)
            {
                num = PublicFuction.CNullToInt(dt.Rows[0][0]);
            }
            return num;
        }
        #endregion

        /// <summary>
        /// 单个出入库单出入库审核
        /// </summary>
        /// <param name="storeHouseBillID"></param>
        /// <param name="CheckUserID"></param>
        /// <returns></returns>
        public ReturnCode CheckApplyBill(string storeHouseBillID, string CheckUserID)
        {
            StringBuilder sb = new StringBuilder();
            ParameterList paramater = new ParameterList();
            string billIds = AddIdListParameters(paramater, "BillID", storeHouseBillID);
            paramater.addParameter("@CheckUserID", SqlDbType.NVarChar, 200, PublicFuction.CNullToStr(CheckUserID));
            // Refuses with -1 when any listed bill has both TaskCheckStatus != 0 and IsCheck != 0.
            // A bill with only one of these set can still be checked.
            sb.AppendLine("IF EXISTS(SELECT 1 FROM SH_StoreHouseBill WITH(NOLOCK) WHERE (TaskCheckStatus != 0 AND IsCheck != 0) AND ID IN(" + billIds + "))");
            sb.AppendLine("BEGIN");
            sb.AppendLine("     SELECT -1");
            sb.AppendLine("END");
            sb.AppendLine("ELSE");
            sb.AppendLine("BEGIN");
            // Marks every listed bill checked (IsCheck=1, TaskCheckStatus=2) and stamps the
            // checker and the server time.
            sb.AppendLine("     UPDATE SH_StoreHouseBill SET IsCheck=1,TaskCheckStatus=2,CheckUserID=@CheckUserID,CheckDate=GETDATE(),UpdateDate=GETDATE() WHERE  ID IN(" + billIds + ")");
            sb.AppendLine("     SELECT 1");
            sb.AppendLine("END");

            DataTable dt = new DataTable();
            ReturnCode rtn = DataSource.Query(sb.ToString(), paramater,dt);
            if (dt.Rows.Count > 0)
            {
                int result = PublicFuction.CNullToInt(dt.Rows[0][0]);
                rtn.Code = result;
            }
            return rtn;
        }

        /// <summary>
        /// 单个单据反审核
        /// </summary>
        /// <param name="storeHouseBillID"></param>
        /// <returns></returns>
        public ReturnCode UnCheckApplyBill(string storeHouseBillID)
        {
            StringBuilder sb = new StringBuilder();
            ParameterList paramater = new ParameterList();
            string billIds = AddIdListParameters(paramater, "BillID", storeHouseBillID);
            // -1 when any listed bill has neither TaskCheckStatus 2 nor IsCheck 1, meaning it is
            // not in a checked state.
            sb.AppendLine("IF EXISTS(SELECT 1 FROM SH_StoreHouseBill WITH(NOLOCK) WHERE TaskCheckStatus != 2 AND IsCheck != 1 AND ID IN(" + billIds + "))");
            sb.AppendLine("BEGIN");
            sb.AppendLine("     SELECT -1");
            sb.AppendLine("END");
            // -2 when another bill refers to one of these through ApplyBillID. Such bills are left
            // checked.
            sb.AppendLine("ELSE IF EXISTS(SELECT 1 FROM SH_StoreHouseBill WITH(NOLOCK) WHERE ApplyBillID IN(" + billIds + "))");
            sb.AppendLine("BEGIN");
            sb.AppendLine("     SELECT -2");
            sb.AppendLine("END");
            sb.AppendLine("ELSE");
            sb.AppendLine("BEGIN");
            // Resets the check fields so the bill returns to the unchecked state.
            sb.AppendLine("     UPDATE SH_StoreHouseBill SET IsCheck=0,TaskCheckStatus=0,CheckUserID='',CheckDate='',UpdateDate=GETDATE() WHERE  ID IN(" + billIds + ")");
            sb.AppendLine("     SELECT 1");
            sb.AppendLine("END");

            DataTable dt = new DataTable();
            ReturnCode rtn = DataSource.Query(sb.ToString(), paramater, dt);
            if (dt.Rows.Count > 0)
            {
                int result = PublicFuction.CNullToInt(dt.Rows[0][0]);
                rtn.Code = result;
            }

            return rtn;
        }

        /// <summary>
        /// 判断单据是否已经生成结算任务/是否被审核通过
        /// </summary>
        /// <param name="IDs"></param>
        /// <returns></returns>
        public int CheckIsCanSettlement(string IDs)
        {
            // -1 is returned only if the query yields no row. Otherwise the result is the number
            // of listed bills that already have a settlement task or are unchecked (IsCheck <= 0),
            // and 0 means all can be settled.
            int num = -1;
            ParameterList paramater = new ParameterList();
            string strSql = string.Format(
                @"SELECT COUNT(1) FROM dbo.SH_StoreHouseBill WITH(NOLOCK) WHERE (SettlementTaskID > 0 or IsCheck <= 0) AND id IN ({0})", AddIdListParameters(paramater, "BillID", IDs));

            DataTable dt = new DataTable();
            DataSource.Query(strSql, paramater, dt);
            if (dt.Rows.Count > 0)
            {
                num = PublicFuction.CNullToInt(dt.Rows[0][0]);
            }
            return num;
        }

        private static string AddIdListParameters(ParameterList paramater, string prefix, string ids)
        {
            // Splits the list on commas and trims each part. Every part, even an empty one from a
            // trailing comma, gets its own parameter.
            string[] parts = PublicFuction.CNullToStr(ids).Split(',');
            string[] names = new string[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                // Names are @{prefix}{i}. For example, prefix "BillID" with "5, 7" adds @BillID0 =
                // "5" and @BillID1 = "7" and returns "@BillID0,@BillID1" for an IN clause. Calling
                // it twice with the same prefix on one ParameterList would repeat names.
                names[i] = "@" + prefix + i;
                paramater.addParameter(names[i], SqlDbType.BigInt, 8, parts[i].Trim());
            }
            return string.Join(",", names);
        }
    }
}
