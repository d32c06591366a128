/*
 * Approves and reverses approval of warehouse inbound and outbound bills, keeping the
 * per-material, per-batch stock rows in SH_MaterialBalance in step with each bill. It also wraps
 * stored procedures for backflush, undoing a backflush, red offset and backflush queries, and
 * answers simple status questions about bills. Inbound check and uncheck build one SQL batch in
 * C#, wrap it in BEGIN/COMMIT TRANSACTION and run it with a ParameterList; outbound check and
 * uncheck hand the work to stored procedures. After the database step succeeds, follow-up calls
 * update purchase occupancy through BuyBill.ChangeCheckState, sync centralized-purchase bills
 * through StoreHouseJCSync, and create or delete bill PDFs through GeneratePDF when IsBPM returns
 * true for the given code. Three helpers render checkbox lists from System_ParamValue rows into a
 * PlaceHolder.
 */
using System;
using System.Data;
using System.Web.UI.WebControls;
using System.Web.UI;
using BelleRia.Ado;
using BelleRia.Base;
using System.Collections.Generic;


namespace WyglClass.StoreHouse
{
    /// <summary>
    /// 物管公司仓库单据
    /// </summary>
    public partial class StoreHouseBill : BelleRia.BusinessBase  
    {
        /// <summary>
        /// Approves an inbound bill in four steps: guard, read the unchecked detail lines, run one
        /// transactional batch that marks the header checked and moves stock, then run follow-up
        /// syncs. It returns a numeric code, where 100 is the only value this method treats as
        /// success.
        /// </summary>
        public int InBillCheck(string BillID, string CheckUserID, string UpdateUserID)
        {
            //单据是否回冲
            if (IsBackflushOrRedOffset(BillID))
            {
                // Returned before any query runs, so a backflushed or red-offset bill is left
                // untouched.
                return -9100;
            }
            string subSQL = string.Empty;

            // The text form of this timestamp follows the current thread culture and is embedded
            // as a quoted literal, so the database must be able to read that format as a date.
            string checkDate = DateTime.Now.ToString();
            // The B.IsCheck!=1 filter makes an already checked bill return no rows; the batch then
            // holds only the header update and no stock changes. The bill ID passes through
            // CNullToInt64 before concatenation, so only its numeric form reaches the SQL.
            string materialQuerySQL = " SELECT A.*,B.StoreHouseID,b.BillNo,b.BusinessFlag FROM [SH_StoreHouseBillDetail] A   with (nolock) " +
                                      " LEFT JOIN [SH_StoreHouseBill] B   with (nolock) " +
                                      " ON A.StoreHouseBillID=B.ID WHERE B.IsCheck!=1 AND A.StoreHouseBillID=" + PublicFuction.CNullToInt64(BillID);
            DataTable materialDT = new DataTable();
            BelleRia.DataSource.Query(materialQuerySQL, null, materialDT);

            // @count is declared once at the top of the batch and reused by every per-row
            // existence check appended below.
            subSQL = "DECLARE @count int \r\n";

            // The header update is placed first in the same batch, so it commits or fails together
            // with the balance changes.
            subSQL += "UPDATE SH_StoreHouseBill SET IsCheck=1,TaskCheckStatus=2,CheckUserID=" + PublicFuction.CNullToInt64(CheckUserID) + ",CheckDate='" + checkDate + "'  WHERE ID=" + PublicFuction.CNullToInt64(BillID) + " \r\n";

            //检查是否是集采的单据（入库时需要回传入库单号到合格证编码中）
            bool isJC = false;
            // Taken from the first row only; every row comes from the same bill, so the header
            // column is the same on all of them.
            string businessFlag = string.Empty;
            // Collects parameters for the whole batch; rowIndex keeps their names unique, e.g.
            // @BatchNo_0, @MaterialCategory_0, then @BatchNo_1 for the second row.
            ParameterList parlist = new ParameterList();
            int rowIndex = 0;
            if (materialDT != null && materialDT.Rows.Count > 0)
            {
                businessFlag = PublicFuction.CNullToStr(materialDT.Rows[0]["BusinessFlag"]);
                foreach (DataRow row in materialDT.Rows)
                {
                    string materialID = row["MaterialID"].ToString();
                    string batchNo = row["BatchNo"].ToString();
                    string storeHouseID = row["StoreHouseID"].ToString();
                    string amount = row["Amount"].ToString();
                    decimal price = PublicFuction.CNullToDec(row["Price"]);
                    decimal balance = PublicFuction.CNullToDec(row["Balance"]);

                    string materialCategory = row["MaterialCategory"].ToString();

                    // IndexOf("JC") == 0 means the bill number starts with JC. For example,
                    // "JC001" gives 0 and sets isJC, while "RK-JC01" gives 3 and does not.
                    if (PublicFuction.CNullToStr(row["BillNo"]).IndexOf("JC") == 0 && businessFlag != "9011")//如果是集采的单据入库并且不是集采撤单的单据
                    {
                        isJC = true;
                    }

                    // For ordinary bills each row appends an upsert keyed on material, storehouse,
                    // batch and category. Example: an existing row with Amount 10 and Balance 100,
                    // plus a detail line with Amount 5 and Balance 50, ends at 15 and 150, and
                    // Price is overwritten with the line's price. With no match, a new row is
                    // inserted.
                    if (businessFlag != "9011")
                    {
                        string batchNoParam = "@BatchNo_" + rowIndex;
                        string categoryParam = "@MaterialCategory_" + rowIndex;
                        rowIndex++;
                        parlist.addParameter(batchNoParam, SqlDbType.VarChar, 8000, batchNo);
                        parlist.addParameter(categoryParam, SqlDbType.VarChar, 8000, materialCategory);
                        // Amount and balance are wrapped in parentheses, so a negative line value
                        // such as -3 becomes Amount+(-3) rather than broken SQL.
                        subSQL += " SELECT @count=COUNT(*) FROM SH_MaterialBalance  with (nolock) WHERE MaterialID=" + materialID + " AND StoreHouseID=" + storeHouseID + " AND BatchNo=" + batchNoParam + " AND MaterialCategory=" + categoryParam + " IF @count>0 UPDATE SH_MaterialBalance SET Amount=Amount+(" + amount + "),Balance=Balance+(" + balance + "),Price=" + price + ",UpdateUserID=" + PublicFuction.CNullToInt64(UpdateUserID) + ",UpdateDate='" + DateTime.Now.ToString() + "' WHERE MaterialID=" + materialID + " AND StoreHouseID=" + storeHouseID + " AND BatchNo=" + batchNoParam + " AND MaterialCategory=" + categoryParam + " ELSE INSERT INTO SH_MaterialBalance(MaterialID,BatchNo,StoreHouseID,Amount,Balance,Price,UpdateUserID,MaterialCategory) VALUES(" + materialID + "," + batchNoParam + "," + storeHouseID + "," + amount + "," + balance + "," + price + "," + PublicFuction.CNullToInt64(UpdateUserID) + "," + categoryParam + ") \r\n";
                    }
                }

                // Flag 9011 uses one set-based update instead of the per-row upsert. The subquery
                // negates the detail amounts, so a line with Amount -3 gives t.Amount 3, which
                // lowers both Amount and FreezeAmount by 3. Only balance rows that already exist
                // for the same storehouse, material and batch are changed; category is not part of
                // this match.
                if (businessFlag == "9011")//红冲入库不用存储过程
                {
                    subSQL += @" UPDATE M set m.Amount = m.Amount - t.Amount,m.Balance = m.Balance - t.Balance,m.FreezeAmount = m.FreezeAmount - t.Amount
			                FROM SH_MaterialBalance M
			                INNER JOIN 
			                (
				                SELECT b.StoreHouseID,a.MaterialID,a.BatchNo,SUM(-1 * a.Amount) AS Amount,SUM(a.Balance) AS Balance  -- 红冲入库数量为负数
				                FROM SH_StoreHouseBillDetail a WITH(NOLOCK)
				                LEFT JOIN SH_StoreHouseBill b WITH(NOLOCK) ON a.StoreHouseBillID=b.ID 
				                WHERE b.ID=" + PublicFuction.CNullToInt64(BillID) + @"
				                GROUP BY b.StoreHouseID,a.MaterialID,a.BatchNo
			                ) t ON m.StoreHouseID=t.StoreHouseID AND m.BatchNo=t.BatchNo AND m.MaterialID=t.MaterialID";
                }
            }

            // The BEGIN/COMMIT wrapper makes the header update and all balance changes one unit of
            // work.
            subSQL = "BEGIN TRANSACTION \r\n" + subSQL + " \r\nCOMMIT TRANSACTION";
            ReturnCode rc = BelleRia.DataSource.Execute(subSQL, parlist);

            // Follow-ups run only on code 100. rc is then replaced by ChangeCheckState's result,
            // so that call's code is what the method finally returns.
            if (rc.Code == 100)
            {
                //回写采购占用
                rc = new BuyBill().ChangeCheckState(PublicFuction.CStrToInt64(BillID));
                //集采的物资审核，将审核信息回传集采仓库
                if (isJC && businessFlag != "9011")//不是集采撤单的单据
                {
                    // Centralized-purchase bills report their approval back through
                    // StoreHouseJCSync once the stock change has committed.
                    new StoreHouseJCSync().InBillJCSync(PublicFuction.CNullToInt64(BillID));
                }
                // PDF creation depends on IsBPM for this code; the argument 1 selects the inbound
                // bill kind, matching the 1 used when these PDFs are deleted on uncheck.
                if (IsBPM("30502022"))
                {
                    GeneratePDF gp = new GeneratePDF();
                    gp.CreateBillPdf(BillID, 1);//入库单
                    if (businessFlag == "9011" && isJC)
                    {
                        StoreHouseJCSync jc = new StoreHouseJCSync();
                        jc.RedBillJCSync(PublicFuction.CNullToInt64(BillID));
                    }
                }
            }
              // This may be ChangeCheckState's code rather than the batch's, because rc is
              // reassigned on success.
              return rc.Code;
        }

        /// <summary>
        /// Reverses an inbound approval. The guards run in order and each returns early:
        /// backflushed or red-offset (-9100), goods returned (-9030), settled (-9040), month closed
        /// (-10), and not enough free stock (-5). Only after all of them pass does it clear the
        /// header and reverse the stock changes.
        /// </summary>
        public int InBillUnCheck(string BillID, string UpdateUserID)
        {
            //单据是否回冲
            if (IsBackflushOrRedOffset(BillID))
            {
                return -9100;
            }

            MaterialReturned mr = new MaterialReturned();
            int isRetunedBill;

            isRetunedBill = mr.IsRetunedBill(BillID);

            // IsRetunedBill reports returns as the integer 1; any other value lets the check
            // continue.
            if (isRetunedBill == 1)
            {
                return -9030;
            }
            else if (IsBillSettle(BillID))//已经结算的单据不能反审核
            {
                return -9040;
            }

            string storeHouseID = "";
            string inStoreHouseID = "";
            string inOutDate = "";
            // The header supplies the storehouse and operation date for the month-closing check.
            // If no row is found, both stay empty strings.
            string querySQL = "SELECT * FROM SH_StoreHouseBill  with (nolock) WHERE ID=" + PublicFuction.CNullToInt64(BillID);
            DataTable materialDT = new DataTable();
            BelleRia.DataSource.Query(querySQL, null, materialDT);

            if (materialDT.Rows.Count > 0)
            {
                 storeHouseID = materialDT.Rows[0]["StoreHouseID"].ToString();
                 inStoreHouseID = materialDT.Rows[0]["InStoreHouseID"].ToString();
                 inOutDate = materialDT.Rows[0]["InOutOpDate"].ToString();
            }
            //月结检查
            if (MonthClosing.IsThisMonthClosing(inOutDate, storeHouseID, storeHouseID))
            {
                return -10;
            }

            // Starts as "0", and each detail row appends its bill's TaskID. Two rows with TaskID
            // 77 give "0,77,77", which is passed to delBPM after the reversal.
            string TaskID = "0";
            string materialQuerySQL = " SELECT A.*,B.StoreHouseID,B.BusinessFlag,B.BillNo,B.TaskID FROM [SH_StoreHouseBillDetail] A  with (nolock) LEFT JOIN [SH_StoreHouseBill] B  with (nolock) ON A.StoreHouseBillID=B.ID WHERE A.StoreHouseBillID=" + PublicFuction.CNullToInt64(BillID);
            string subSQL = "";
            string sql = "";
            DataTable dt = new DataTable();
            BelleRia.DataSource.Query(materialQuerySQL, null, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    TaskID = TaskID + ","+PublicFuction.CNullToInt64(dr["TaskID"]).ToString();
                    string materialID = dr["MaterialID"].ToString();
                    string batchNo = dr["BatchNo"].ToString();
                    string storeHouseID1 = dr["StoreHouseID"].ToString();
                    string amount1 = dr["Amount"].ToString();
                    // Free stock is Amount - FreezeAmount. Example: Amount 10 and FreezeAmount 4
                    // give 6; a detail line of 8 fails the test and the method returns -5 before
                    // anything changes. When no balance row exists, the test is skipped for that
                    // line.
                    sql = " SELECT Amount-FreezeAmount as BalanceAmount FROM SH_MaterialBalance  with (nolock)  WHERE MaterialID=" + materialID + " AND StoreHouseID=" + storeHouseID1 + " AND BatchNo=@BatchNo";
                    ParameterList balanceParams = new ParameterList();
                    // Each pre-check query has its own parameter list, so reusing the plain name
                    // @BatchNo on every row does not clash.
                    balanceParams.addParameter("@BatchNo", SqlDbType.VarChar, 8000, batchNo);
                    DataTable materialBalanceDT = new DataTable();
                    BelleRia.DataSource.Query(sql, balanceParams, materialBalanceDT);

                    if (materialBalanceDT != null && materialBalanceDT.Rows.Count > 0)
                    {
                        string balance = materialBalanceDT.Rows[0]["BalanceAmount"].ToString();
                        if (decimal.Parse(balance) < decimal.Parse(amount1))
                        {
                            // Stops at the first line that fails, before the header or balances
                            // are touched.
                            return -5;
                        }
                    }
                }
            }
            
            // This header reset runs in its own Query call, before and apart from the transaction
            // built below. It also nulls TaskID, which is why the TaskID list was collected
            // earlier.
            string updateSQL = "UPDATE SH_StoreHouseBill SET IsCheck=0,CheckUserID=0,TaskID=NULL  WHERE ID=" + PublicFuction.CNullToInt64(BillID) + " \r\n";
            
            // The detail rows are re-read in the same call, right after the header reset, and
            // drive the reversal statements.
            updateSQL = updateSQL + " SELECT A.*,B.StoreHouseID,B.BusinessFlag,b.BillNo,b.TaskID FROM [SH_StoreHouseBillDetail] A  with (nolock) LEFT JOIN [SH_StoreHouseBill] B  with (nolock) ON A.StoreHouseBillID=B.ID WHERE A.StoreHouseBillID=" + PublicFuction.CNullToInt64(BillID);
            dt = new DataTable();
            BelleRia.DataSource.Query(updateSQL, null, dt);
            ParameterList parlist = new ParameterList();

            if (dt != null && dt.Rows.Count > 0)
            {
                string billNo = PublicFuction.CNullToStr(dt.Rows[0]["BillNo"]);
                // A mirror of the 9011 branch in InBillCheck. A line with Amount -3 gives t.Amount
                // 3, which adds 3 back to Amount and FreezeAmount; Balance is negated here as well
                // and added back.
                if (PublicFuction.CNullToStr(dt.Rows[0]["BusinessFlag"]) == "9011")//红冲入库不用存储过程
                {
                    subSQL += @" UPDATE M set m.Amount = m.Amount + t.Amount,m.Balance = m.Balance + t.Balance,m.FreezeAmount = m.FreezeAmount + t.Amount
			                FROM SH_MaterialBalance M
			                INNER JOIN 
			                (
				                SELECT b.StoreHouseID,a.MaterialID,a.BatchNo,SUM(-1 * a.Amount) AS Amount,SUM(-1 * a.Balance) AS Balance  -- 红冲入库数量为负数
				                FROM SH_StoreHouseBillDetail a WITH(NOLOCK)
				                LEFT JOIN SH_StoreHouseBill b WITH(NOLOCK) ON a.StoreHouseBillID=b.ID 
				                WHERE b.ID=" + PublicFuction.CNullToInt64(BillID) + @"
				                GROUP BY b.StoreHouseID,a.MaterialID,a.BatchNo
			                ) t ON m.StoreHouseID=t.StoreHouseID AND m.BatchNo=t.BatchNo AND m.MaterialID=t.MaterialID";
                }
                else
                {
                    // Per-row reversal: subtract the line's amount and balance, then delete the
                    // balance row if its Amount has reached 0. Example: Amount 5 minus a line of 5
                    // leaves 0, and the row is removed. Rows are matched on material, storehouse
                    // and batch only, without category.
                    int rowIndex = 0;
                    foreach (DataRow dr in dt.Rows)
                    {

                        string materialID = dr["MaterialID"].ToString();
                        string batchNo = dr["BatchNo"].ToString();
                        string storeHouseID1 = dr["StoreHouseID"].ToString();
                        string amount1 = dr["Amount"].ToString();
                        decimal price = PublicFuction.CNullToDec(dr["Price"]);
                        decimal balance = PublicFuction.CNullToDec(dr["Balance"]);


                        // The parameter names are numbered per row so the one shared parlist can
                        // carry every batch number in the single batch.
                        string batchNoParam = "@BatchNo_" + rowIndex;
                        rowIndex++;
                        parlist.addParameter(batchNoParam, SqlDbType.VarChar, 8000, batchNo);

                        subSQL = subSQL + " UPDATE SH_MaterialBalance SET Amount=Amount-(" + amount1 + "),Balance=Balance-(" + balance + "),UpdateUserID=" + PublicFuction.CNullToInt64(UpdateUserID) + ",UpdateDate='" + DateTime.Now.ToString() + "' WHERE MaterialID=" + materialID + " AND StoreHouseID=" + storeHouseID1 + " AND BatchNo=" + batchNoParam + "  \n" +
                                        "delete from SH_MaterialBalance  where amount=0 and MaterialID=" + materialID + " AND StoreHouseID=" + storeHouseID1 + " AND BatchNo=" + batchNoParam + " ---如果数量为0,则删除此库存 \n";
                    }
                }
                
            }

            // If no detail rows were read, the batch is only BEGIN/COMMIT and balances are left
            // unchanged.
            subSQL = "BEGIN TRANSACTION \r\n" + subSQL + " \r\nCOMMIT TRANSACTION";
            ReturnCode rc = BelleRia.DataSource.Execute(subSQL, parlist);

            if (rc.Code == 100)
            {
                // Removes the workflow tasks listed in the TaskID string collected before the
                // header reset.
                if (IsBPM("30502022"))
                {
                    delBPM(TaskID);
                }
                //回写采购占用
                rc = new BuyBill().ChangeCheckState(PublicFuction.CStrToInt64(BillID));

                // Generated inbound PDFs (kind 1) are deleted after a successful reversal, whether
                // or not IsBPM is true. Each stored file ID is passed to DelGeneratePDF with
                // false.
                GeneratePDF gp = new GeneratePDF();
                DataTable ncFileDT = new DataTable();
                ncFileDT = gp.QueryGeneratePDF(PublicFuction.CStrToInt64(BillID), 1);
                if (ncFileDT != null && ncFileDT.Rows.Count > 0)
                {
                    foreach (DataRow drNcFile in ncFileDT.Rows)
                    {
                        gp.DelGeneratePDF(PublicFuction.CNullToInt64(drNcFile["NcFileID"]), false);
                    }
                }
            }
           return rc.Code;
        }

        /// <summary>
        /// Approves an outbound bill by calling the stored procedure SH_OutStoreHouseBill_Check and
        /// mapping three known negative codes to Chinese summaries.
        /// </summary>
        public int OutBillCheck(string BillID, string CheckUserID, string UpdateUserID)
        {
            ParameterList parlist = new ParameterList();
            parlist.addParameter("@OutBillID", SqlDbType.BigInt, 8, BillID);
            parlist.addParameter("@CheckUserID", SqlDbType.VarChar, 8, CheckUserID);
            parlist.addParameter("@UpdateUserID", SqlDbType.VarChar, 8, UpdateUserID);

            ReturnCode rc = BelleRia.DataSource.RunProc("SH_OutStoreHouseBill_Check", parlist);
            switch (rc.Code)
            {
                case -9030: rc.Summary = "来自入库ID不明确，不能进行出库审核"; break;
                case -9020: rc.Summary = "只有领料出库、其它出库、二次出库，才能进行出库审核"; break;
                case -9010: rc.Summary = "出库单已审核，不能再次审核"; break;
            }

            // Any positive code counts as success here, unlike InBillCheck, which requires exactly
            // 100.
            if (rc.Code > 0)
            {
                if (IsBPM("30502018"))//审核生成PDF
                {
                    GeneratePDF gp = new GeneratePDF();
                    // Kind 2 marks the outbound bill, matching the kind OutBillUnCheck uses to
                    // find PDFs to delete.
                    gp.CreateBillPdf(BillID, 2);//出库单
                }
            }
            return rc.Code;
        }

        /// <summary>
        /// Reverses an outbound approval. It refuses backflushed or red-offset bills (-9100) and
        /// returned bills (-9030), reads the workflow TaskID, then runs
        /// SH_OutStoreHouseBill_UnCheck.
        /// </summary>
        public int OutBillUnCheck(string BillID, string UpdateUserID)
        {
            //单据是否回冲
            if (IsBackflushOrRedOffset(BillID))
            {
                return -9100;
            }

            ReturnCode rc=new ReturnCode();

            MaterialReturned mr = new MaterialReturned();

            int isRetunedBill;

            isRetunedBill = mr.IsRetunedBill(BillID);

            if (isRetunedBill==1)
            {
                rc.Code = -9030;
                rc.Summary = "出库单已被退货，请先删除退货单后再反审核";
                return rc.Code;
            }

            // TaskID is read before the procedure runs, and this value is what delBPM later
            // receives; it stays 0 if no header row is found.
            long taskId = 0;
            string queryTaskIDSQL = "SELECT TaskID FROM SH_StoreHouseBill WITH(NOLOCK) WHERE ID=" + PublicFuction.CNullToInt64(BillID);
            DataTable queryTaskIDDT = new DataTable();
            BelleRia.DataSource.Query(queryTaskIDSQL, null, queryTaskIDDT);
            if (queryTaskIDDT != null && queryTaskIDDT.Rows.Count > 0)
            {
                taskId = PublicFuction.CNullToInt64(queryTaskIDDT.Rows[0]["TaskID"]);
            }

            ParameterList parlist = new ParameterList();
            parlist.addParameter("@OutBillID", SqlDbType.BigInt, 8, BillID);
            parlist.addParameter("@UpdateUserID", SqlDbType.BigInt, 8, UpdateUserID);
            rc = BelleRia.DataSource.RunProc("SH_OutStoreHouseBill_UnCheck", parlist);

            switch (rc.Code)
            {
                case -9020: rc.Summary = "只有领料出库、其它出库，才能进行出库反审核"; break;
                case -9010: rc.Summary = "出库单未审核，或已同步NC，不能反审核"; break;
            }

            // Here both workflow cleanup and PDF deletion require a positive code and IsBPM. In
            // InBillUnCheck, by contrast, PDF deletion does not depend on IsBPM.
            if (rc.Code > 0 && IsBPM("30502018"))
            {
                delBPM(taskId.ToString());

                GeneratePDF gp = new GeneratePDF();
                DataTable ncFileDT = new DataTable();
                ncFileDT = gp.QueryGeneratePDF(PublicFuction.CStrToInt64(BillID), 2);
                if (ncFileDT != null && ncFileDT.Rows.Count > 0)
                {
                    foreach (DataRow dr in ncFileDT.Rows)
                    {
                        gp.DelGeneratePDF(PublicFuction.CNullToInt64(dr["NcFileID"]),false);
                    }
                }
            }
            return rc.Code;
        }

        /// <summary>
        /// Renders one checkbox per System_ParamValue row of this parameter type, in OrderID order.
        /// All boxes share the name MaterialUsage, so the select-all links can find them with
        /// getElementsByName.
        /// </summary>
        public void BindMaterialUsage(PlaceHolder ph)
        {
            DataTable dt = new DataTable();
            string strSQL = " Select * From System_ParamValue  with (nolock) Where ParamTypeID='90100630' order by OrderID \n";
            BelleRia.DataSource.Query(strSQL, null, dt);

            if (dt != null)
            {
                if (dt.Rows.Count > 0)
                {
                    // The script and the select-all links are emitted only when rows exist.
                    // BindBuyClass and BindBuyType emit identical CheckedAll and UnCheckedAll
                    // functions, so a page using several of them defines the same functions more
                    // than once.
                    ph.Controls.Add(new LiteralControl("<script language=\"javascript\">function CheckedAll(name){var objs = document.getElementsByName(name); for(var i=0; i<objs.length; i++){objs[i].checked = true;}}function UnCheckedAll(name){var objs = document.getElementsByName(name);for(var i=0; i<objs.length; i++){objs[i].checked = false;}}</script>"));

                    ph.Controls.Add(new LiteralControl("<a href='javascript:CheckedAll(\"MaterialUsage\")'>全选</a> <a href='javascript:UnCheckedAll(\"MaterialUsage\")'>不全选</a><br/>"));
                }

                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    // The id is "MaterialUsage_" plus the value, so the Label's for attribute
                    // toggles its box. A posted form then carries every checked value under the
                    // name MaterialUsage.
                    ph.Controls.Add(new LiteralControl("<input type=\"checkbox\" class=\"CheckBox\" name=\"MaterialUsage\"  value=\"" + dt.Rows[i]["ParamValue"].ToString() + "\" id=\"MaterialUsage_" + dt.Rows[i]["ParamValue"].ToString() + "\"><Label for=\"MaterialUsage_" + dt.Rows[i]["ParamValue"].ToString() + "\">" + dt.Rows[i]["ParamValueName"].ToString() + "</Label>"));
                }
            }
        }

        /// <summary>
        /// Same pattern as BindMaterialUsage, with its own parameter type, and both the checkbox
        /// name and the id prefix set to BuyClass.
        /// </summary>
        public void BindBuyClass(PlaceHolder ph)
        {
            DataTable dt = new DataTable();
            string strSQL = " Select * From System_ParamValue  with (nolock) Where ParamTypeID='90100655' order by OrderID \n";
            BelleRia.DataSource.Query(strSQL, null, dt);

            if (dt != null)
            {
                if (dt.Rows.Count > 0)
                {
                    ph.Controls.Add(new LiteralControl("<script language=\"javascript\">function CheckedAll(name){var objs = document.getElementsByName(name); for(var i=0; i<objs.length; i++){objs[i].checked = true;}}function UnCheckedAll(name){var objs = document.getElementsByName(name);for(var i=0; i<objs.length; i++){objs[i].checked = false;}}</script>"));

                    ph.Controls.Add(new LiteralControl("<a href='javascript:CheckedAll(\"BuyClass\")'>全选</a> <a href='javascript:UnCheckedAll(\"BuyClass\")'>不全选</a><br/>"));
                }

                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    ph.Controls.Add(new LiteralControl("<input type=\"checkbox\" class=\"CheckBox\" name=\"BuyClass\"  value=\"" + dt.Rows[i]["ParamValue"].ToString() + "\" id=\"BuyClass_" + dt.Rows[i]["ParamValue"].ToString() + "\"><Label for=\"BuyClass_" + dt.Rows[i]["ParamValue"].ToString() + "\">" + dt.Rows[i]["ParamValueName"].ToString() + "</Label>"));
                }
            }
        }


        /// <summary>
        /// Same pattern again, with its own parameter type, and both the checkbox name and the id
        /// prefix set to BuyType.
        /// </summary>
        public void BindBuyType(PlaceHolder ph)
        {
            DataTable dt = new DataTable();
            string strSQL = " Select * From System_ParamValue  with (nolock) Where ParamTypeID='30502001' order by OrderID \n";
            BelleRia.DataSource.Query(strSQL, null, dt);

            if (dt != null)
            {
                if (dt.Rows.Count > 0)
                {
                    ph.Controls.Add(new LiteralControl("<script language=\"javascript\">function CheckedAll(name){var objs = document.getElementsByName(name); for(var i=0; i<objs.length; i++){objs[i].checked = true;}}function UnCheckedAll(name){var objs = document.getElementsByName(name);for(var i=0; i<objs.length; i++){objs[i].checked = false;}}</script>"));

                    ph.Controls.Add(new LiteralControl("<a href='javascript:CheckedAll(\"BuyType\")'>全选</a> <a href='javascript:UnCheckedAll(\"BuyType\")'>不全选</a><br/>"));
                }

                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    ph.Controls.Add(new LiteralControl("<input type=\"checkbox\" class=\"CheckBox\" name=\"BuyType\"  value=\"" + dt.Rows[i]["ParamValue"].ToString() + "\" id=\"BuyType_" + dt.Rows[i]["ParamValue"].ToString() + "\"><Label for=\"BuyType_" + dt.Rows[i]["ParamValue"].ToString() + "\">" + dt.Rows[i]["ParamValueName"].ToString() + "</Label>"));
                }
            }
        }

        /// <summary>
        /// 已经审核的单据不能修改和删除
        /// </summary>
        /// <returns></returns>
        public bool IsBillCheck(string BillID)
        {
            // Returns true only when the bill row exists and IsCheck reads as "1"; a missing bill
            // gives false.
            string sql = "SELECT IsCheck FROM SH_StoreHouseBill with (nolock) WHERE ID=" + PublicFuction.CNullToInt64(BillID) + " \r\n";
            DataTable dt = new DataTable();
            BelleRia.DataSource.Query(sql, null, dt);

            if (dt.Rows.Count > 0)
            {
                if (dt.Rows[0]["IsCheck"].ToString() == "1")//单据审核状态 0：待审核  1：已审核
                {
                    return true;
                }
            }
            return false;

        }

        /// <summary>
        /// 已审核且NC同步状态允许时才能反审核
        /// </summary>
        /// <returns></returns>
        public bool CanUnCheck(string BillID)
        {
            // The default query excludes bills with business flags 9011, 9012 and 9027, so for
            // those no row comes back and the method returns false.
            string sql = "SELECT IsCheck,NCSyncStatus FROM SH_StoreHouseBill with (nolock) WHERE BusinessFlag NOT IN ('9011','9012','9027') AND ID=" + PublicFuction.CNullToInt64(BillID) + " \r\n";
            
            // If the current user has any rows for special role type "101", the query is swapped
            // for one that allows flag 9027 as well.
            DataTable dtBPM1 = new SystemRoles().GetSpecialRoleTypeValue("101", SystemUsers.UserID.ToString());
            if (dtBPM1 != null && dtBPM1.Rows.Count > 0)
            {
                //调拨单可以强制反审核
                sql = "SELECT IsCheck,NCSyncStatus FROM SH_StoreHouseBill with (nolock) WHERE BusinessFlag NOT IN ('9011','9012') AND ID=" + PublicFuction.CNullToInt64(BillID) + " \r\n";
            }

            DataTable dt = new DataTable();
            BelleRia.DataSource.Query(sql, null, dt);
            if (dt.Rows.Count > 0)
            {
                // Requires IsCheck "1" and an NCSyncStatus of 0, 9, -1, 5 or 6. For example,
                // status 5 returns true, while status 1 or an unchecked bill returns false.
                if (dt.Rows[0]["IsCheck"].ToString() == "1" &&
                    (PublicFuction.CNullToInt(dt.Rows[0]["NCSyncStatus"]).Equals(0) ||
                    PublicFuction.CNullToInt(dt.Rows[0]["NCSyncStatus"]).Equals(9) ||
                    PublicFuction.CNullToInt(dt.Rows[0]["NCSyncStatus"]).Equals(-1) ||
                    PublicFuction.CNullToInt(dt.Rows[0]["NCSyncStatus"]).Equals(5) ||
                    PublicFuction.CNullToInt(dt.Rows[0]["NCSyncStatus"]).Equals(6))
                    )
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 指定多个的单据的未审核个数
        /// </summary>
        /// <returns></returns>
        public string BillsUncheckCount(string BillIDs)
        {
            // A null input is treated as empty and splits into one piece. Each piece is trimmed
            // and passed through CNullToInt64, so the IN list holds only numbers; "12, 15" becomes
            // IN (12,15).
            List<string> ids = new List<string>();
            foreach (string id in (BillIDs ?? string.Empty).Split(','))
            {
                ids.Add(PublicFuction.CNullToInt64(id.Trim()).ToString());
            }
            // Rows whose IsCheck is NULL are not counted, because <> is not true for NULL.
            string sql = string.Format("SELECT Count(1) FROM SH_StoreHouseBill with (nolock) WHERE ID in ({0}) and IsCheck<>'1'", string.Join(",", ids.ToArray()));

            DataTable dt = new DataTable();
            BelleRia.DataSource.Query(sql, null, dt);

            if (dt.Rows.Count > 0)
            {
                // The count is returned as text; "0" is the fallback when no row is read.
                return dt.Rows[0][0].ToString();
            }
            return "0";
        }

        public DataTable GetDepartment(string userId)
        {
            // The LEFT JOIN still returns a row, with null department columns, for a user who has
            // no matching department. AncestorName is returned under the name departmentName.
            string sql = "select a.departmentId,b.AncestorName departmentName from system_users a  with (nolock)   \nleft join system_Department b  with (nolock) on a.departmentID=b.departmentID \nwhere a.userId=" + PublicFuction.CNullToInt64(userId);

            DataTable dt = new DataTable();
            BelleRia.DataSource.Query(sql, null, dt);

            return dt;
        }

        /// <summary>
        /// 回冲入库单
        /// </summary>
        /// <param name="billId"></param>
        /// <param name="saveStr"></param>
        /// <returns></returns>
        public ReturnCode Backflush(string billId, string inOutUserID, string inOutOpDate, string invoiceNo, string manuBillNo, string remark, string saveStr, string opUserId, string open)
        {
            // Passes the backflush header fields and the detail string to SH_Backflush and returns
            // the whole ReturnCode, with a summary set for known codes.
            ParameterList parlist = new ParameterList();
            parlist.addParameter("@InBillID", SqlDbType.BigInt, 8, billId);
            parlist.addParameter("@InOutUserID", SqlDbType.BigInt, 8, inOutUserID);
            parlist.addParameter("@InOutOpDate", SqlDbType.DateTime, 8, inOutOpDate);
            parlist.addParameter("@InvoiceNo", SqlDbType.VarChar, 100, invoiceNo);
            parlist.addParameter("@ManuBillNo", SqlDbType.VarChar, 100, manuBillNo);
            parlist.addParameter("@Remark", SqlDbType.VarChar, 255, remark);
            // saveStr is passed through unchanged as @DetailInfo; its format is read only by the
            // procedure.
            parlist.addParameter("@DetailInfo", SqlDbType.VarChar, 4000, saveStr);
            parlist.addParameter("@OpUserID", SqlDbType.BigInt, 8, opUserId);
            parlist.addParameter("@Open", SqlDbType.VarChar, 100, open);
            ReturnCode rc = BelleRia.DataSource.RunProc("SH_Backflush", parlist);

            if (rc.Code == -9000) rc.Summary = "入库单不存在";
            // Codes -9001 and -9004 map to the same message.
            if (rc.Code == -9001) rc.Summary = "不是估价入库不能回冲";
            if (rc.Code == -9002) rc.Summary = "入库单未审核，不能回冲";
            if (rc.Code == -9003) rc.Summary = "该月已月结";
            if (rc.Code == -9008) rc.Summary = "上月未月结";
            if (rc.Code == -9004) rc.Summary = "不是估价入库不能回冲";
            if (rc.Code == -9005) rc.Summary = "当月入库的不能回冲";
            if (rc.Code == -9006) rc.Summary = "该批次没有月结，不能回冲";
            if (rc.Code == -9007) rc.Summary = "存在使用批次出库，不能回冲";
            return rc;
        }

        /// <summary>
        /// 撤消回冲
        /// </summary>
        /// <param name="billId"></param>
        /// <param name="opUserId"></param>
        /// <returns></returns>
        public ReturnCode UnBackflush(string billId, string opUserId)
        {
            // Whole-bill undo: only the bill and operator are sent, without a detail ID, op type
            // or open flag.
            ParameterList parlist = new ParameterList();
            parlist.addParameter("@InBillID", SqlDbType.BigInt, 8, billId);
            parlist.addParameter("@OpUserID", SqlDbType.BigInt, 8, opUserId);
            ReturnCode rc = BelleRia.DataSource.RunProc("SH_UnBackflush", parlist);

            // -9001 is the only code this overload maps to a summary.
            if (rc.Code == -9001) rc.Summary = "蓝字回冲入库已有被出库，不能撤消回冲";
            return rc;
        }

        /// <summary>
        /// 撤消回冲
        /// </summary>
        /// <param name="billId"></param>
        /// <param name="opUserId"></param>
        /// <returns></returns>
        public ReturnCode UnBackflush(string billId, string detailId, string opUserId, string open)
        {
            // Detail-level undo sharing the procedure with the two-argument overload; @OpType is
            // always 3 here.
            ParameterList parlist = new ParameterList();
            parlist.addParameter("@InBillID", SqlDbType.BigInt, 8, billId);
            parlist.addParameter("@DetailID", SqlDbType.BigInt, 8, detailId);
            parlist.addParameter("@OpUserID", SqlDbType.BigInt, 8, opUserId);
            parlist.addParameter("@OpType", SqlDbType.BigInt, 8, 3);
            parlist.addParameter("@Open", SqlDbType.VarChar, 100, open);

            ReturnCode rc = BelleRia.DataSource.RunProc("SH_UnBackflush", parlist);

            if (rc.Code == -9000) rc.Summary = "蓝字回冲入库已有被出库，不能撤消回冲";
            // In this overload -9100 means the month is closed, while InBillCheck and its sibling
            // methods return -9100 for a backflushed or red-offset bill.
            if (rc.Code == -9100) rc.Summary = "该月已月结";
            if (rc.Code == -9200) rc.Summary = "上月未月结";
            return rc;
        }

        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="billId"></param>
        /// <returns></returns>
        public DataTable QueryBackflushDetail(string billId)
        {
            // queryType 2 asks SH_GetBackflushDetail for detail rows. The ReturnCode is ignored,
            // so the caller receives the table, which may be empty.
            ParameterList parlist = new ParameterList();
            parlist.addParameter("@InBillID", SqlDbType.BigInt, 8, billId);
            parlist.addParameter("@queryType", SqlDbType.SmallInt, 8, 2);

            DataTable dt = new DataTable();
            ReturnCode rc = BelleRia.DataSource.RunProc("SH_GetBackflushDetail", parlist, dt);
            return dt;
        }
        
        /// <summary>
        /// 回冲信息
        /// </summary>
        /// <param name="billId"></param>
        /// <returns></returns>
        public DataTable QueryBackflush(string billId)
        {
            // Same procedure with queryType 1 for the backflush header information; here too only
            // the table is returned.
            ParameterList parlist = new ParameterList();
            parlist.addParameter("@InBillID", SqlDbType.BigInt, 8, billId);
            parlist.addParameter("@queryType", SqlDbType.SmallInt, 8, 1);

            DataTable dt = new DataTable();
            ReturnCode rc = BelleRia.DataSource.RunProc("SH_GetBackflushDetail", parlist, dt);
            return dt;
        }
        
        /// <summary>
        /// 红冲入库
        /// </summary>
        /// <param name="billId"></param>
        /// <param name="inOutUserID">入库人员</param>
        /// <param name="inOutOpDate">入库日期</param>
        /// <param name="invoiceNo">发票单号</param>
        /// <param name="manuBillNo">厂商票号</param>
        /// <param name="remark">备注</param>
        /// <param name="opUserId">操作人员</param>
        /// <returns></returns>
        public ReturnCode InBillOffset(string billId, string inOutUserID, string inOutOpDate, string invoiceNo, string manuBillNo, string remark, string opUserId)
        {
            // Red-offsets an inbound bill through SH_InBillOffset and maps its negative codes to
            // summaries.
            ParameterList parlist = new ParameterList();
            parlist.addParameter("@InBillID", SqlDbType.BigInt, 8, billId);
            parlist.addParameter("@InOutUserID", SqlDbType.BigInt, 8, inOutUserID);
            parlist.addParameter("@InOutOpDate", SqlDbType.DateTime, 8, inOutOpDate);
            parlist.addParameter("@InvoiceNo", SqlDbType.VarChar, 100, invoiceNo);
            parlist.addParameter("@ManuBillNo", SqlDbType.VarChar, 100, manuBillNo);
            parlist.addParameter("@Remark", SqlDbType.VarChar, 255, remark);
            parlist.addParameter("@OpUserID", SqlDbType.BigInt, 8, opUserId);
            ReturnCode rc = BelleRia.DataSource.RunProc("SH_InBillOffset", parlist);

            // Here -9100 means the bill does not exist, which differs from its meaning in
            // InBillCheck and in the detail-level UnBackflush.
            if (rc.Code == -9100) rc.Summary = "入（出）库单不存在";
            if (rc.Code == -9200) rc.Summary = "入（出）库单未审核，不能回冲";
            if (rc.Code == -9300) rc.Summary = "该月已月结";
            if (rc.Code == -9400) rc.Summary = "上月未月结";
            if (rc.Code == -9500) rc.Summary = "入（出）库单已经红冲，不能重复红冲";
            if (rc.Code == -9510) rc.Summary = "入（出）库单已经红冲或回冲，不能再次红冲";
            if (rc.Code == -9600) rc.Summary = "该入库的物资存在出库，不能红冲";
            if (rc.Code == -9700) rc.Summary = "该批次没有月结，不能回冲";
            return rc;
        }

    } 
}
