/*
 * Builds one Excel workbook per voucher batch id, listing either receivable bills or collection
 * bills, and saves it under the upload save path. It then registers the file as a system file,
 * passes it to NcFileUpload and sets NcState to 1 on the batch's main row. Both methods follow the
 * same pipeline: parse the comma-separated ids, write a header row, append queried detail rows
 * while keeping running totals, append grouped subtotal rows from a second query, then write a
 * grand-total row. Columns are auto-fitted before saving. Nothing catches exceptions, so a failure
 * on one id stops every id after it in the list.
 */
using BelleRia;
using BelleRia.Base;
using System;
using System.IO;
using System.Data;
using Aspose.Cells;

namespace WyglClass.Charge
{
    public partial class PushBill
    {
        //应收单转Excel表
        public void ToExcelReceivable(string paramString)
        {
            // The argument is a comma-separated list of batch ids; "12, 40,x" yields three
            // entries, and doubled commas yield empty entries that the parse below skips.
            string[] strParam = paramString.Split(',');//传入vouchbatchGuid数组
            for (int iStr = 0; iStr < strParam.Length; iStr++)
            {
                string strVouchbatchGuid = strParam[iStr];
                long lVouchbatchId;
                // Only entries that parse as a long are exported; "x" or "" fails here and the
                // loop moves to the next entry without touching the database or the file system.
                if (!long.TryParse(strVouchbatchGuid.Trim(), out lVouchbatchId))
                {
                    continue;
                }
                // The id text is replaced by the parsed number's canonical form, so " 0012 "
                // becomes "12"; that form is spliced into every WHERE clause below and into the
                // file name.
                strVouchbatchGuid = lVouchbatchId.ToString();

                //创建Excel表
                Workbook workbook = new Workbook();
                workbook.Worksheets[0].Name = "应收单单据";
                // The file name depends only on the batch id, so exporting the same id again
                // targets the same path under NcFile.
                string Name = "应收单单据(" + strVouchbatchGuid + ").xlsx";

                ValidationCollection sheetValidations = workbook.Worksheets[0].Validations;

                Aspose.Cells.Cells cells = workbook.Worksheets[0].Cells;
                Style stylet = new Style();
                // Row 0 holds ten headers in columns A to J; the detail, subtotal and total writes
                // below use the same zero-based column order 0 to 9.
                cells["A1"].PutValue("小区");
                cells["B1"].PutValue("计费开始日期");
                cells["C1"].PutValue("计费结束日期");
                cells["D1"].PutValue("收费项目");
                cells["E1"].PutValue("生成日期");
                cells["F1"].PutValue("应收金额");
                cells["G1"].PutValue("不含税金额");
                cells["H1"].PutValue("税额");
                cells["I1"].PutValue("税率");
                cells["J1"].PutValue("备注");

                // Detail rows come from two sources linked to the interface detail by its ID:
                // charge detail rows with their stored amounts, and discount rows turned into
                // negative amounts. For a discount, the untaxed part is the negated discount
                // divided by 1 plus the linked charge row's tax rate, rounded to 2 places, and tax
                // is the remainder; discount 10 at rate 0.06 gives total -10, untaxed -9.43, tax
                // -0.57. The filter on b.ID keeps only rows that found a main row.
                string strSql = @"SELECT b.VoucherBatchGuid,
							a.CustomerName as DepartmentName,
							a.ChargeItemName,
							b.VoucherDate,
                            c.ChargeSum as TotalAmount,
                            c.TaxAmount,
                            c.NotTaxAmount,
                            c.CalcStartDate,
                            c.CalcEndDate,
                            c.TaxRate,
                            c.Remark
                            FROM Wygl_Charge_CW_Interface_Detail a  WITH(nolock)
                            LEFT JOIN Wygl_Charge_CW_Interface_Main b WITH(NOLOCK)
                            ON a.VoucherBatchGuid = b.VoucherBatchGuid
							INNER JOIN Wygl_Charge_CustomerChargeDetail c WITH(NOLOCK) 
							ON a.ID = c.VoucherBatchID 
                            WHERE b.ID =" + strVouchbatchGuid +
						@"UNION ALL
							SELECT b.VoucherBatchGuid,
							a.CustomerName as DepartmentName,
							a.ChargeItemName,
							b.VoucherDate,
                            - c.Discount as TotalAmount, 
                            cast(- c.Discount - round(- c.Discount  /(1 + e.TaxRate),2) as decimal(18,2)) as  TaxAmount,
                            cast(round(- c.Discount  /(1 + e.TaxRate),2) as decimal(18,2)) as NotTaxAmount, 
							e.CalcStartDate,
							e.CalcEndDate,
							e.TaxRate,
							c.Remark
                            FROM Wygl_Charge_CW_Interface_Detail a  WITH(nolock)
                            LEFT JOIN Wygl_Charge_CW_Interface_Main b WITH(NOLOCK)
                            ON a.VoucherBatchGuid = b.VoucherBatchGuid
                            INNER JOIN Wygl_Charge_DiscountDetail c WITH(NOLOCK) 
                            ON a.ID = c.VoucherBatchID inner join Wygl_Charge_CustomerChargeDetail e WITH(nolock) 
							on e.ID=c.ChargeDetailID
                            WHERE b.ID =" + strVouchbatchGuid;

                DataTable cSubject = new DataTable();
                // The batch id is already part of the SQL text, so no parameter collection is
                // passed.
                DataSource.Query(strSql, null, cSubject);
                //定义合计值
                decimal TotalAmount = 0;
                decimal NotTaxAmount = 0;
                decimal TaxAmount = 0;
                // The grand totals accumulate from detail rows only, never from the subtotal rows
                // written later, so the final row is not counted twice.
                for (int iSub = 0; iSub < cSubject.Rows.Count; iSub++)
                {
                    DataRow dr = cSubject.Rows[iSub];
                    // Result row k goes to sheet row k+1 because row 0 holds the headers.
                    cells[iSub + 1, 0].PutValue(dr["DepartmentName"].ToString());
                    cells[iSub + 1, 1].PutValue(dr["CalcStartDate"].ToString());
                    cells[iSub + 1, 2].PutValue(dr["CalcEndDate"].ToString());
                    cells[iSub + 1, 3].PutValue(dr["ChargeItemName"].ToString());
                    cells[iSub + 1, 4].PutValue(dr["VoucherDate"].ToString());
                    cells[iSub + 1, 5].PutValue(dr["TotalAmount"].ToString());
                    cells[iSub + 1, 6].PutValue(dr["NotTaxAmount"].ToString());
                    // Tax is derived as total minus untaxed instead of being read from the query's
                    // TaxAmount; 106.00 and 100.00 put 6.00 here. This is the only cell in the row
                    // written as a decimal; the others are written as text through ToString.
                    cells[iSub + 1, 7].PutValue(PublicFuction.CNullToDec(dr["TotalAmount"].ToString()) - PublicFuction.CNullToDec(dr["NotTaxAmount"].ToString()));
                    cells[iSub + 1, 8].PutValue(dr["TaxRate"].ToString());
                    cells[iSub + 1, 9].PutValue(dr["Remark"].ToString());
                    TotalAmount += PublicFuction.CNullToDec(dr["TotalAmount"].ToString());
                    NotTaxAmount += PublicFuction.CNullToDec(dr["NotTaxAmount"].ToString());
                    // Uses the same derivation as the tax cell, so the grand-total tax equals the
                    // sum of the tax cells in the detail rows.
                    TaxAmount += (PublicFuction.CNullToDec(dr["TotalAmount"].ToString()) - PublicFuction.CNullToDec(dr["NotTaxAmount"].ToString()));
                }
                // Subtotals are summed from the interface detail table's own TotalAmount and
                // NotTaxAmount, not recomputed from the rows written above. Rows are grouped by
                // customer, customer type, charge item and voucher date. Customer type is a
                // grouping key but is not written, so two subtotal rows can show the same customer
                // and item.
                strSql = @"
						SELECT b.VoucherBatchGuid,
							a.CustomerName as DepartmentName,
                            a.ChargeItemName,
                            b.VoucherDate,
							a.CustomerType,
                            sum(a.TotalAmount) as TotalAmount,
                            sum(a.TaxAmount) as TaxAmount,
                            sum(a.NotTaxAmount) as NotTaxAmount
                            FROM Wygl_Charge_CW_Interface_Detail a  WITH(nolock)
                            LEFT JOIN Wygl_Charge_CW_Interface_Main b WITH(NOLOCK)
                            ON a.VoucherBatchGuid = b.VoucherBatchGuid
                            WHERE b.ID =" + strVouchbatchGuid + " group by b.VoucherBatchGuid,a.CustomerName,a.CustomerType,a.ChargeItemName,b.VoucherDate " ;
                DataTable send = new DataTable();
                DataSource.Query(strSql, null, send);
                for (int i = 0; i < send.Rows.Count; i++)
                {
                    DataRow dr = send.Rows[i];
                    // Subtotal rows start right after the last detail row; with 3 detail rows,
                    // subtotal i lands on sheet row i+4.
                    cells[i + cSubject.Rows.Count + 1, 0].PutValue(dr["DepartmentName"].ToString());
                    cells[i + cSubject.Rows.Count + 1, 1].PutValue("");
                    cells[i + cSubject.Rows.Count + 1, 2].PutValue("");
                    // The 小计 suffix on the item name marks the row as a subtotal; the date, rate
                    // and remark cells stay blank.
                    cells[i + cSubject.Rows.Count + 1, 3].PutValue(dr["ChargeItemName"].ToString() + "小计");
                    cells[i + cSubject.Rows.Count + 1, 4].PutValue("");
                    cells[i + cSubject.Rows.Count + 1, 5].PutValue(dr["TotalAmount"].ToString());
                    cells[i + cSubject.Rows.Count + 1, 6].PutValue(dr["NotTaxAmount"].ToString());
                    // Subtotal tax uses the same total-minus-untaxed rule as the detail rows,
                    // computed from the grouped sums.
                    cells[i + cSubject.Rows.Count + 1, 7].PutValue(PublicFuction.CNullToDec(dr["TotalAmount"].ToString()) - PublicFuction.CNullToDec(dr["NotTaxAmount"].ToString()));
                    cells[i + cSubject.Rows.Count + 1, 8].PutValue("");
                    cells[i + cSubject.Rows.Count + 1, 9].PutValue("");
                }
                // The total row sits below all subtotals; with 3 detail rows and 2 subtotal rows
                // it is sheet row 6. The three sums are written as strings made by concatenating
                // each decimal with "".
                cells[cSubject.Rows.Count + send.Rows.Count + 1, 0].PutValue("合计");
                cells[cSubject.Rows.Count + send.Rows.Count + 1, 1].PutValue("");
                cells[cSubject.Rows.Count + send.Rows.Count + 1, 2].PutValue("");
                cells[cSubject.Rows.Count + send.Rows.Count + 1, 3].PutValue("");
                cells[cSubject.Rows.Count + send.Rows.Count + 1, 4].PutValue("");
                cells[cSubject.Rows.Count + send.Rows.Count + 1, 5].PutValue(TotalAmount + "");
                cells[cSubject.Rows.Count + send.Rows.Count + 1, 6].PutValue(NotTaxAmount + "");
                cells[cSubject.Rows.Count + send.Rows.Count + 1, 7].PutValue(TaxAmount + "");
                cells[cSubject.Rows.Count + send.Rows.Count + 1, 8].PutValue("");
                cells[cSubject.Rows.Count + send.Rows.Count + 1, 9].PutValue("");

                //自动列宽
                int row = cells.MaxRow;//行数
                // MaxRow and MaxColumn are zero-based indexes of the last used row and column,
                // read after every data row has been written.
                int col = cells.MaxColumn;//列数

                for (int i = 0; i < col; i++)
                {
                    // Each column is fitted to its content from row 0 through the last row, and
                    // the second loop then widens it by 30 pixels. The fit must come first because
                    // the widening reads the fitted width.
                    workbook.Worksheets[0].AutoFitColumn(i, 0, row);
                }
                for (int j = 0; j < col; j++)
                {
                    cells.SetColumnWidthPixel(j, cells.GetColumnWidthPixel(j) + 30);
                }

                //保存
                string strFileName = DateTime.Now.ToString("yyyyMMddhhmmss") + Name;
                string FileName = BelleRia.Tools.FileUoload.SavePath + "\\NcFile\\" + Name;
                string strPath = BelleRia.Tools.FileUoload.SavePath + "\\NcFile\\";
                // The NcFile folder under the configured save path is created on first use;
                // Directory.CreateDirectory also creates any missing parent folders.
                if (!Directory.Exists(strPath))
                {
                    Directory.CreateDirectory(strPath);
                }
                string filePath = BelleRia.Tools.FileUoload.SavePath + "\\NcFile\\" + Name;
                // The workbook is written to disk before any registration, so the file exists when
                // SystemFile and NcFileUpload receive its name and path.
                workbook.Save(filePath);

                // A fresh file id is fetched once and reused for both the system file record and
                // the NcFileUpload.InsertFile call, which ties the two records together.
                long iFileId = new BelleRia.Ado.SystemFile().getFileId();
                // The bill id is the VoucherBatchGuid of the first detail row; every detail row
                // shares it because all are filtered on one batch id. With no detail rows this
                // indexing throws after the workbook has already been saved, so no file record or
                // state update is made for that batch.
                string BillId = cSubject.Rows[0]["VoucherBatchGuid"].ToString();
                // The system file record stores a relative path under upload\file\NcFile, while
                // InsertFile below receives the absolute path built from SavePath.
                new BelleRia.Ado.SystemFile().add(iFileId.ToString(), Name, "upload\\file\\NcFile\\" + Name, 0);
                NcFileUpload FileUpload1 = new NcFileUpload();
                FileUpload1.InsertFile(Name, iFileId, BillId, "1", "1", FileName);
                // The bill id is passed as both arguments.
                FileUpload1.FileUpload(BillId, BillId);

                // The state update runs last, so a batch gets NcState = 1 only if the save,
                // registration and upload calls all returned without throwing. Single quotes in
                // the guid are doubled so they stay inside the SQL string literal.
                strSql = @"UPDATE Wygl_Charge_CW_Interface_Main SET NcState = 1 WHERE VoucherBatchGuid = '" + BillId.Replace("'", "''") + "'";
                DataSource.Execute(strSql, null);
            }
        }
        //收款单转Excel表
        public void ToExcelCollection(string paramString)
        {
            // Uses the same id parsing as ToExcelReceivable: blank or non-numeric entries are
            // skipped, and the id is normalized before it is used in SQL or the file name.
            string[] strParam = paramString.Split(',');//传入vouchbatchGuid数组
            for (int iStr = 0; iStr < strParam.Length; iStr++)
            {
                string strVouchbatchGuid = strParam[iStr];
                long lVouchbatchId;
                if (!long.TryParse(strVouchbatchGuid.Trim(), out lVouchbatchId))
                {
                    continue;
                }
                strVouchbatchGuid = lVouchbatchId.ToString();
                Workbook workbook = new Workbook();
                workbook.Worksheets[0].Name = "收款单单据";
                // As in the receivable export, the file name depends only on the batch id.
                string Name = "收款单单据(" + strVouchbatchGuid + ").xlsx";

                ValidationCollection sheetValidations = workbook.Worksheets[0].Validations;

                Aspose.Cells.Cells cells = workbook.Worksheets[0].Cells;
                Style stylet = new Style();
                // Thirteen headers fill A to M; the detail, subtotal and total writes use columns
                // 0 to 12 in this order.
                cells["A1"].PutValue("小区");
                cells["B1"].PutValue("房间");
                cells["C1"].PutValue("收费类型");
                cells["D1"].PutValue("操作员");
                cells["E1"].PutValue("收费项目");
                cells["F1"].PutValue("结算方式");
                cells["G1"].PutValue("操作日期");
                cells["H1"].PutValue("发生额");
                cells["I1"].PutValue("已缴滞纳金");
                cells["J1"].PutValue("税额");
                cells["K1"].PutValue("不含税金额");
                cells["L1"].PutValue("税率");
                cells["M1"].PutValue("备注");

                // Detail rows are a UNION ALL of three sources matched on VoucherBatchGuid. Charge
                // payments carry their stored tax figures. Deposit details count as untaxed: rate,
                // tax and late fee are 0 and the untaxed amount equals the amount. Prepayment
                // details fall back to '综合预收款' when no charge item matches. Every branch must
                // return the same columns in the same order; the result column names come from the
                // first branch.
                string strSql = @" SELECT 
                            b.VoucherBatchGuid,
                            d.HouseName as PrecinctName,
							d1.HouseName,
							e.ChargeItemName,
                            b.SquareTypeName AS SquareTypeName,
							c.RealDoDate,
                            c.ChargePaid,
                            c.TaxRate,
                            c.TaxAmount,
                            c.NotTaxAmount,
                            c.DelaySum,
                            c.Remark,
							users.UserName,
							sub.SubjectName
                            FROM  Wygl_Charge_CW_Interface_Main b WITH(NOLOCK)
                            INNER JOIN dbo.Wygl_Charge_ChargePayment c WITH(NOLOCK)
                            ON b.VoucherBatchGuid = c.VoucherBatchGuid
                            LEFT JOIN dbo.CRM_HouseInfo d WITH(NOLOCK)
                            ON c.PrecinctID = d.ID
							LEFT JOIN dbo.CRM_HouseInfo d1 WITH(NOLOCK)
                            ON c.HouseID = d1.ID 

							LEFT JOIN dbo.System_Users users WITH(NOLOCK)
                            ON c.UserID = users.UserID 
							LEFT JOIN Wygl_Charge_SysSubject sub WITH(NOLOCK)
							ON c.SubjectCode = sub.SubjectCode
                            LEFT JOIN dbo.Wygl_Charge_ChargeItem e WITH(NOLOCK)
                            ON c.ChargeItemID = e.ID 
                            LEFT JOIN dbo.System_ParamValue sq WITH(NOLOCK)
                            ON c.SquareTypeID = sq.ParamValue AND sq.ParamTypeID = '30350002'
                            WHERE b.ID =" + strVouchbatchGuid +
                            @" UNION ALL 
 
                            SELECT 
                            b.VoucherBatchGuid,
                            d.HouseName as PrecinctName,
							d1.HouseName,
							e.ParamValueName AS ChargeItemName,
                            b.SquareTypeName AS SquareTypeName,
							c.OperatorDate as RealDoDate,
                            c.OccurBalance as ChargePaid,
                            0  as TaxRate,
                            0  as TaxAmount,
                            c.OccurBalance  as NotTaxAmount,
                            0  as DelaySum,
                            c.Remark,
							users.UserName,
							sub.SubjectName
                            FROM  Wygl_Charge_CW_Interface_Main b WITH(NOLOCK)
                            INNER JOIN dbo.Wygl_Charge_ChargeDepositDetail c WITH(NOLOCK)
                            ON b.VoucherBatchGuid = c.VoucherBatchGuid
                            LEFT JOIN dbo.CRM_HouseInfo d WITH(NOLOCK)
                            ON c.PrecinctID = d.ID
							LEFT JOIN dbo.CRM_HouseInfo d1 WITH(NOLOCK)
                            ON c.HouseID = d1.ID 
							LEFT JOIN dbo.System_Users users WITH(NOLOCK)
                            ON c.UserID = users.UserID 
							LEFT JOIN Wygl_Charge_SysSubject sub WITH(NOLOCK)
							ON c.SubjectCode = sub.SubjectCode 
                            left join System_ParamValue e with(nolock)
							on e.ParamTypeID = '30350004' and e.ParamValue = c.ChargeID
                            LEFT JOIN dbo.System_ParamValue sq WITH(NOLOCK)
                            ON c.SquareTypeID = sq.ParamValue AND sq.ParamTypeID = '30350002'
                            WHERE b.ID =" + strVouchbatchGuid +
                            @" UNION ALL 
 
                            SELECT 
                            b.VoucherBatchGuid,
                            d.HouseName as PrecinctName,
							d1.HouseName,
							isnull(e.ChargeItemName,'综合预收款') ChargeItemName,
                            b.SquareTypeName AS SquareTypeName,
							c.OperatorDate as RealDoDate,
                            c.OccurBalance as ChargePaid,
                            c.TaxRate,
                            c.TaxAmount,
                            c.NotTaxAmount,
                            0 as DelaySum,
                            c.Remark,
							users.UserName,
							sub.SubjectName
                            FROM  Wygl_Charge_CW_Interface_Main b WITH(NOLOCK)
                            INNER JOIN dbo.Wygl_Charge_PrePaymentDetail c WITH(NOLOCK)
                            ON b.VoucherBatchGuid = c.VoucherBatchGuid
                            LEFT JOIN dbo.CRM_HouseInfo d WITH(NOLOCK)
                            ON c.PrecinctID = d.ID
							LEFT JOIN dbo.CRM_HouseInfo d1 WITH(NOLOCK)
                            ON c.HouseID = d1.ID 
							LEFT JOIN dbo.System_Users users WITH(NOLOCK)
                            ON c.UserID = users.UserID 
							LEFT JOIN Wygl_Charge_SysSubject sub WITH(NOLOCK)
							ON c.SubjectCode = sub.SubjectCode 
                            LEFT JOIN dbo.Wygl_Charge_ChargeItem e WITH(NOLOCK)
                            ON c.ChargeItemID = e.ID 
                            LEFT JOIN dbo.System_ParamValue sq WITH(NOLOCK)
                            ON c.SquareTypeID = sq.ParamValue AND sq.ParamTypeID = '30350002'
                            WHERE b.ID =" + strVouchbatchGuid + "";
                // The result table's columns follow the first branch's aliases, which are the
                // names the loop below reads.
                DataTable cSubject = new DataTable();
                DataSource.Query(strSql, null, cSubject);
                //定义合计值
                decimal ChargePaid = 0;
                decimal DelaySum = 0;
                decimal NotTaxAmount = 0;
                decimal TaxAmount = 0;
                // Unlike the receivable export, tax is read as stored, so the grand-total tax is
                // the plain sum of the TaxAmount column.
                for (int iSub = 0; iSub < cSubject.Rows.Count; iSub++)
                {
                    DataRow dr = cSubject.Rows[iSub];
                    cells[iSub + 1, 0].PutValue(dr["PrecinctName"].ToString());
                    cells[iSub + 1, 1].PutValue(dr["HouseName"].ToString());
                    // Column 2 takes the subject name found through SubjectCode. Column 5 receives
                    // the main row's SquareTypeName, which is the same for every row of the batch.
                    cells[iSub + 1, 2].PutValue(dr["SubjectName"].ToString());
                    cells[iSub + 1, 3].PutValue(dr["UserName"].ToString());
                    cells[iSub + 1, 4].PutValue(dr["ChargeItemName"].ToString());
                    cells[iSub + 1, 5].PutValue(dr["SquareTypeName"].ToString());
                    cells[iSub + 1, 6].PutValue(dr["RealDoDate"].ToString());
                    cells[iSub + 1, 7].PutValue(dr["ChargePaid"].ToString());
                    cells[iSub + 1, 8].PutValue(dr["DelaySum"].ToString());
                    cells[iSub + 1, 9].PutValue(dr["TaxAmount"].ToString());
                    cells[iSub + 1, 10].PutValue(dr["NotTaxAmount"].ToString());
                    cells[iSub + 1, 11].PutValue(dr["TaxRate"].ToString());
                    cells[iSub + 1, 12].PutValue(dr["Remark"].ToString());
                    ChargePaid += PublicFuction.CNullToDec(dr["ChargePaid"].ToString());
                    DelaySum += PublicFuction.CNullToDec(dr["DelaySum"].ToString());
                    TaxAmount += PublicFuction.CNullToDec(dr["TaxAmount"].ToString());
                    NotTaxAmount += PublicFuction.CNullToDec(dr["NotTaxAmount"].ToString());
                }
                 // Subtotals repeat the three sources but sum them per precinct, charge item and
                 // settlement type. The grouping also includes sq.ParamValueName, which is not
                 // selected, so rows with different parameter names under the same visible keys
                 // produce separate subtotal lines. The deposit branch casts its untaxed sum to
                 // decimal(18,4) and uses 0 for tax and late fee, matching the detail query.
                 strSql = @" SELECT 
                            d.HouseName as PrecinctName,
                            e.ChargeItemName,
                            b.SquareTypeName AS SquareTypeName,
                            SUM(c.ChargePaid) AS ChargePaid,
                            SUM(c.TaxAmount) AS TaxAmount,
                            SUM(c.NotTaxAmount) AS NotTaxAmount,
                            SUM(c.DelaySum) AS DelaySum
                            FROM  Wygl_Charge_CW_Interface_Main b WITH(NOLOCK)
                            INNER JOIN dbo.Wygl_Charge_ChargePayment c WITH(NOLOCK)
                            ON b.VoucherBatchGuid = c.VoucherBatchGuid
                            LEFT JOIN dbo.CRM_HouseInfo d WITH(NOLOCK)
                            ON c.PrecinctID = d.ID
                            LEFT JOIN dbo.Wygl_Charge_ChargeItem e WITH(NOLOCK)
                            ON c.ChargeItemID = e.ID
                            LEFT JOIN dbo.System_ParamValue sq WITH(NOLOCK)
                            ON c.SquareTypeID = sq.ParamValue AND sq.ParamTypeID = '30350002'
                            WHERE b.ID =" + strVouchbatchGuid +
                            @" GROUP BY d.HouseName ,e.ChargeItemName,sq.ParamValueName,b.SquareTypeName 
                            UNION ALL
                            SELECT 
                            d.HouseName as PrecinctName,
							e.ParamValueName AS ChargeItemName,
                            b.SquareTypeName AS SquareTypeName,
                            SUM(c.OccurBalance) AS ChargePaid,
                            SUM(0) AS TaxAmount,
                            CAST(SUM(c.OccurBalance) AS DECIMAL(18,4)) AS NotTaxAmount,
                            SUM(0) AS DelaySum
                            FROM  Wygl_Charge_CW_Interface_Main b WITH(NOLOCK)
                            INNER JOIN dbo.Wygl_Charge_ChargeDepositDetail c WITH(NOLOCK)
                            ON b.VoucherBatchGuid = c.VoucherBatchGuid
                            LEFT JOIN dbo.CRM_HouseInfo d WITH(NOLOCK)
                            ON c.PrecinctID = d.ID 
                            left join System_ParamValue e with(nolock)
                            on e.ParamTypeID = '30350004' and e.ParamValue = c.ChargeID
                            LEFT JOIN dbo.System_ParamValue sq WITH(NOLOCK)
                            ON c.SquareTypeID = sq.ParamValue AND sq.ParamTypeID = '30350002'
                            WHERE b.ID =" + strVouchbatchGuid +
                            @" GROUP BY d.HouseName ,e.ParamValueName,sq.ParamValueName,b.SquareTypeName 
                            UNION ALL
                            SELECT 
                            d.HouseName as PrecinctName,
							isnull(e.ChargeItemName,'综合预收款') ChargeItemName,
                            b.SquareTypeName AS SquareTypeName,
                            SUM(c.OccurBalance)  AS ChargePaid,
                            SUM(c.TaxAmount) AS TaxAmount,
                            SUM(c.NotTaxAmount) AS NotTaxAmount,
                            SUM(0) AS DelaySum
                            FROM  Wygl_Charge_CW_Interface_Main b WITH(NOLOCK)
                            INNER JOIN dbo.Wygl_Charge_PrePaymentDetail c WITH(NOLOCK)
                            ON b.VoucherBatchGuid = c.VoucherBatchGuid
                            LEFT JOIN dbo.CRM_HouseInfo d WITH(NOLOCK)
                            ON c.PrecinctID = d.ID
                            LEFT JOIN dbo.Wygl_Charge_ChargeItem e WITH(NOLOCK)
                            ON c.ChargeItemID = e.ID
                            LEFT JOIN dbo.System_ParamValue sq WITH(NOLOCK)
                            ON c.SquareTypeID = sq.ParamValue AND sq.ParamTypeID = '30350002'
                            WHERE b.ID =" + strVouchbatchGuid + " GROUP BY d.HouseName ,e.ChargeItemName,sq.ParamValueName,b.SquareTypeName ";
                DataTable send = new DataTable();
                DataSource.Query(strSql, null, send);
                for (int i = 0; i < send.Rows.Count; i++)
                {
                    DataRow dr = send.Rows[i];
                    // Subtotal rows follow the detail rows with the same offset as the receivable
                    // export: with 5 detail rows, subtotal i is on sheet row i+6.
                    cells[i + cSubject.Rows.Count + 1, 0].PutValue(dr["PrecinctName"].ToString());
                    cells[i + cSubject.Rows.Count + 1, 1].PutValue("");
                    cells[i + cSubject.Rows.Count + 1, 2].PutValue("");
                    cells[i + cSubject.Rows.Count + 1, 3].PutValue("");
                    // Both the item cell and the settlement cell carry 小计, so the row reads as a
                    // subtotal; the room, subject, operator, date, rate and remark cells stay
                    // blank.
                    cells[i + cSubject.Rows.Count + 1, 4].PutValue(dr["ChargeItemName"].ToString() + "小计");
                    cells[i + cSubject.Rows.Count + 1, 5].PutValue(dr["SquareTypeName"].ToString() + "小计");
                    cells[i + cSubject.Rows.Count + 1, 6].PutValue("");
                    cells[i + cSubject.Rows.Count + 1, 7].PutValue(dr["ChargePaid"].ToString());
                    cells[i + cSubject.Rows.Count + 1, 8].PutValue(dr["DelaySum"].ToString());
                    cells[i + cSubject.Rows.Count + 1, 9].PutValue(dr["TaxAmount"].ToString());
                    cells[i + cSubject.Rows.Count + 1, 10].PutValue(dr["NotTaxAmount"].ToString());
                    cells[i + cSubject.Rows.Count + 1, 11].PutValue("");
                    cells[i + cSubject.Rows.Count + 1, 12].PutValue("");
                }
                // The grand-total row sits below the subtotals and shows the four sums taken from
                // detail rows only, each written as a string.
                cells[cSubject.Rows.Count + send.Rows.Count + 1, 0].PutValue("合计");
                cells[cSubject.Rows.Count + send.Rows.Count + 1, 1].PutValue("");
                cells[cSubject.Rows.Count + send.Rows.Count + 1, 2].PutValue("");
                cells[cSubject.Rows.Count + send.Rows.Count + 1, 3].PutValue("");
                cells[cSubject.Rows.Count + send.Rows.Count + 1, 4].PutValue("");
                cells[cSubject.Rows.Count + send.Rows.Count + 1, 5].PutValue("");
                cells[cSubject.Rows.Count + send.Rows.Count + 1, 6].PutValue("");
                cells[cSubject.Rows.Count + send.Rows.Count + 1, 7].PutValue(ChargePaid + "");
                cells[cSubject.Rows.Count + send.Rows.Count + 1, 8].PutValue(DelaySum + "");
                cells[cSubject.Rows.Count + send.Rows.Count + 1, 9].PutValue(TaxAmount + "");
                cells[cSubject.Rows.Count + send.Rows.Count + 1, 10].PutValue(NotTaxAmount + "");
                cells[cSubject.Rows.Count + send.Rows.Count + 1, 11].PutValue("");
                cells[cSubject.Rows.Count + send.Rows.Count + 1, 12].PutValue("");

                //自动列宽
                int row = cells.MaxRow;//行数
                // Column sizing works as in the receivable export: each column is auto-fitted over
                // all used rows, then widened by 30 pixels.
                int col = cells.MaxColumn;//列数

                for (int i = 0; i < col; i++)
                {
                    workbook.Worksheets[0].AutoFitColumn(i, 0, row);
                }
                for (int j = 0; j < col; j++)
                {
                    cells.SetColumnWidthPixel(j, cells.GetColumnWidthPixel(j) + 30);
                }

                //保存
                string strFileName = DateTime.Now.ToString("yyyyMMddhhmmss") + Name;
                string FileName = BelleRia.Tools.FileUoload.SavePath + "\\NcFile\\" + Name;
                string strPath = BelleRia.Tools.FileUoload.SavePath + "\\NcFile\\";
                // The NcFile folder is shared with the receivable export; the two exports' file
                // names differ by their prefix.
                if (!Directory.Exists(strPath))
                {
                    Directory.CreateDirectory(strPath);
                }
                string filePath = BelleRia.Tools.FileUoload.SavePath + "\\NcFile\\" + Name;
                // The file is saved before the bill id is read, so a batch with no detail rows
                // still leaves a workbook on disk when the next line throws.
                workbook.Save(filePath);
                long iFileId = new BelleRia.Ado.SystemFile().getFileId();
                // All detail rows share one VoucherBatchGuid because every branch filters on the
                // same batch id, so the first row stands for the batch.
                string BillId = cSubject.Rows[0]["VoucherBatchGuid"].ToString();
                new BelleRia.Ado.SystemFile().add(iFileId.ToString(), Name, "upload\\file\\NcFile\\" + Name, 0);
                NcFileUpload FileUpload1 = new NcFileUpload();
                FileUpload1.InsertFile(Name, iFileId, BillId, "1", "1", FileName);
                FileUpload1.FileUpload(BillId, BillId);

                // The batch's main row is marked with NcState = 1 only after saving, registration
                // and upload have all returned; quotes in the guid are doubled for the SQL
                // literal.
                strSql = @"UPDATE Wygl_Charge_CW_Interface_Main SET NcState = 1 WHERE VoucherBatchGuid = '" + BillId.Replace("'", "''") + "'";
                DataSource.Execute(strSql, null);
            }
        }
    }
}
