/*
 * Builds PDF attachments for warehouse bills from Word templates and records each one as a file in
 * the database. batchGenerate collects the IDs of bills flagged NeedReGenerate, grouped by type,
 * and passes each group to CreateBillPdf, which sends every ID to the Create*Pdf method for its
 * type. Each of those loads the bill through a stored procedure and checks the sync, approval and
 * sync-status gates. It then fills the template's bookmarks through SaveWordDocumentByAspose and
 * its last table row by row, and calls SavePdf to write the file and its records. CreateBillPdf
 * then calls updateNeedGenerate to clear or keep each bill's flag according to the outcome.
 */
using System;
using System.Linq;
using System.Data;
using System.IO;
using Aspose.Words;
using WyglClass.Charge;

namespace WyglClass.StoreHouse
{
    /// <summary>
    /// The class has no fields, so each call works only on its arguments and the database;
    /// CreateBillPdf even creates a fresh instance for every bill.
    /// </summary>
    public class GeneratePDF
    {
        /// <summary>
        /// 批量生成附件
        /// </summary>
        public void batchGenerate()
        {
            // Any exception, from the query or escaping CreateBillPdf, is caught and dropped, so
            // the remaining types in this run are not processed after such an error.
            try
            {
                // Yields four rows, one each for bill types 1, 2, 4 and 5. In each row FOR XML
                // PATH('') joins ",ID" for every flagged bill and STUFF removes the leading comma,
                // so IDs 5 and 7 give "5,7". Types 1 and 2 take bills whose BusinessFlag is a
                // subject under parent 90 with IsDebit 0 or 1, minus 9009 or 9008, and type 5
                // takes those two codes. Type 4 reads the returned-material table. A type with no
                // flagged bills yields a NULL list.
                string sql = @"SELECT STUFF((SELECT ',' + CONVERT(VARCHAR(20),ID) FROM SH_StoreHouseBill WITH(NOLOCK) WHERE BusinessFlag IN(SELECT SubjectCode FROM Wygl_Charge_SysSubject WHERE ParentID=90 AND IsDebit=0 AND SubjectCode !='9009') AND ISNULL(NeedReGenerate,0) = 1 for xml path('')),1,1,'') AS BillIDs,1 AS BillType
                                UNION ALL
                               SELECT STUFF((SELECT ',' + CONVERT(VARCHAR(20),ID) FROM SH_StoreHouseBill WITH(NOLOCK) WHERE BusinessFlag IN(SELECT SubjectCode FROM Wygl_Charge_SysSubject WHERE ParentID=90 AND IsDebit=1 AND SubjectCode !='9008') AND ISNULL(NeedReGenerate,0) = 1 for xml path('')),1,1,'') AS BillIDs,2 AS BillType
                                UNION ALL
                               SELECT STUFF((SELECT ',' + CONVERT(VARCHAR(20),ID) FROM SH_Material_Returned WITH(NOLOCK) WHERE ISNULL(NeedReGenerate,0) = 1 for xml path('')),1,1,'') AS BillIDs,4 AS BillType
                                UNION ALL
                               SELECT STUFF((SELECT ',' + CONVERT(VARCHAR(20),ID) FROM SH_StoreHouseBill WITH(NOLOCK) WHERE BusinessFlag IN('9008','9009') AND ISNULL(NeedReGenerate,0) = 1 for xml path('')),1,1,'') AS BillIDs,5 AS BillType
                                ";
                DataTable dtBill = new DataTable();
                BelleRia.DataSource.Query(sql, null, dtBill);
                if (dtBill != null && dtBill.Rows.Count > 0)
                {
                    foreach (DataRow row in dtBill.Rows)
                    {
                        // A row whose list converts to an empty string is skipped, so types with
                        // no flagged bills make no calls.
                        if (BelleRia.Base.PublicFuction.CNullToStr(row["BillIDs"]) != "")
                        {
                            // The whole comma list goes in one call; the returned ReturnCode is
                            // not used here.
                            CreateBillPdf(BelleRia.Base.PublicFuction.CNullToStr(row["BillIDs"]), BelleRia.Base.PublicFuction.CNullToInt(row["BillType"]));
                        }
                    }
                }
            }
            catch (Exception e)
            {
            }
        }
        /// <summary>
        ///单据类型：生成附件
        /// </summary>
        /// <param name="BillIDs"></param>
        /// <param name="BillType"></param>
        public BelleRia.Base.ReturnCode CreateBillPdf(string BillIDs, int BillType)
        {
            // Splits the comma list and generates one attachment per ID for the given type, then
            // updates the flags once for the whole list. The returned Code is the count of IDs
            // whose generator returned a Code above zero. Summary holds the most recent failure
            // text or the unknown-type message.
            BelleRia.Base.ReturnCode rc = new BelleRia.Base.ReturnCode();
            string strmsg = "";
            int bln = 0;
            // Both lists start as "0", so the SQL IN lists built from them are never empty even
            // when every ID lands in the other list. For example, ID 5 succeeding and ID 7 failing
            // gives "0,5" and "0,7".
            string str0 = "0";//成功IDs
            string str1 = "0";//失败IDs
            foreach (string id in BillIDs.Split(','))
            {
                GeneratePDF gp = new GeneratePDF();
                BelleRia.Base.ReturnCode r = new BelleRia.Base.ReturnCode();
                // Types 3 and 6 call no generator and leave r as constructed. An unknown type sets
                // strmsg, but the checks below still run on that untouched r.
                switch (BillType)
                {
                    case 1://入库单
                        r = gp.CreateInBillPdf(BelleRia.Base.PublicFuction.CNullToInt(id));
                        break;
                    case 2://出库单
                        r = gp.CreateOutBillPdf(BelleRia.Base.PublicFuction.CNullToInt(id));
                        break;
                    case 3://领用单
                        break;
                    case 4://退货单
                        r = gp.CreateReturnBillPdf(BelleRia.Base.PublicFuction.CNullToInt(id));
                        break;
                    case 5://调拨单
                        r = gp.CreateMoveBillPdf(BelleRia.Base.PublicFuction.CNullToInt(id));
                        break;
                    case 6://盘点单
                        break;
                    default:
                        strmsg = "未找到对应单据类型：" + BillType;
                        break;
                }
                // Codes above zero include 100, returned both for "no sync needed" and for a
                // completed SavePdf, so both count toward bln.
                if (r.Code > 0)
                {
                    bln++;
                }
                else
                {
                    strmsg = r.Summary;
                }
                // SavePdf returns -200 when a PDF with the same name already exists, and such a
                // bill is treated like a success: its flag is cleared. Every other outcome,
                // including the -100 gate failures and exceptions, keeps the bill flagged for the
                // next batch run.
                if (r.Code > 0 || r.Code == -200)//-200表示有附件但未删除
                {
                    str0 += "," + id;
                }
                else
                {
                    str1 += "," + id;
                }

            }
            // Runs once after the loop, so one pair of UPDATE statements covers every ID in the
            // list.
            updateNeedGenerate(BillType, str0, str1);
            rc.Code = bln;
            rc.Summary = strmsg;
            return rc;
        }
        /// <summary>
        /// 生成入库单Word
        /// </summary>
        /// <param name="InBillID"></param>
        /// <returns></returns>
        public BelleRia.Base.ReturnCode CreateInBillPdf(long InBillID)
        {
            // Generates the inbound bill attachment for one ID. SH_Bill_MaterialInBill returns one
            // row per line item, and header fields such as BillNo, IsAutoNcSync, CheckStatus and
            // NCSyncStatusCode are read from the first row. When the procedure returns no rows, rc
            // is returned as constructed and no file is made.
            BelleRia.Base.ReturnCode rc = new BelleRia.Base.ReturnCode();
            try
            {
                DataTable dtDetail = new DataTable();
                BelleRia.Base.ParameterList pl = new BelleRia.Base.ParameterList();
                pl.addParameter("@MaterialInBillID", System.Data.SqlDbType.BigInt, 0, InBillID);
                BelleRia.DataSource.RunProc("SH_Bill_MaterialInBill", pl, dtDetail);
                if (dtDetail.Rows.Count > 0)
                {
                    // Only IsAutoNcSync 2 or 4 gets an attachment. Any other value returns 100,
                    // which CreateBillPdf counts as a success, so the bill's flag is cleared
                    // without a file being written.
                    if (BelleRia.Base.PublicFuction.CNullToInt(dtDetail.Rows[0]["IsAutoNcSync"]) != 2 && BelleRia.Base.PublicFuction.CNullToInt(dtDetail.Rows[0]["IsAutoNcSync"]) != 4)
                    {
                        rc.Code = 100;
                        rc.Summary = "无需同步到影像系统！";
                        return rc;
                    }
                    string tempFilePath = System.AppDomain.CurrentDomain.BaseDirectory + @"\StoreHouseManagement\Template\入库单附件模板.doc";
                    Aspose.Words.Document doc = new Aspose.Words.Document(tempFilePath);
                    string BillNo = BelleRia.Base.PublicFuction.CNullToStr(dtDetail.Rows[0]["BillNo"]);//单据编号
                    string FileName = "物料入库单" + BillNo + ".pdf";
                    // BusinessFlag 9011 switches the file name prefix. The name also decides the
                    // path that SavePdf checks for duplicates.
                    if (BelleRia.Base.PublicFuction.CNullToStr(dtDetail.Rows[0]["BusinessFlag"]) == "9011")
                    {
                        FileName = "红冲入库单" + BillNo + ".pdf";
                    }
                    if (!File.Exists(tempFilePath))
                    {
                        rc.Code = -100;
                        rc.Summary = "入库单附件模板不存在！";
                        return rc;
                    }

                    // The gates run in order: template present, CheckStatus equal to 1, then
                    // NCSyncStatusCode not 3 or 4. Each failure returns -100, which keeps the bill
                    // flagged for a retry.
                    if (!(BelleRia.Base.PublicFuction.CNullToInt(dtDetail.Rows[0]["CheckStatus"]) == 1))
                    {
                        rc.Code = -100;
                        rc.Summary = "单据：" + BelleRia.Base.PublicFuction.CNullToStr(dtDetail.Rows[0]["BillNo"]) + "，尚未审核通过！";
                        return rc;
                    }

                    if (BelleRia.Base.PublicFuction.CNullToInt(dtDetail.Rows[0]["NCSyncStatusCode"]) == 3 || BelleRia.Base.PublicFuction.CNullToInt(dtDetail.Rows[0]["NCSyncStatusCode"]) == 4)
                    {
                        rc.Code = -100;
                        rc.Summary = "单据：" + BelleRia.Base.PublicFuction.CNullToStr(dtDetail.Rows[0]["BillNo"]) + "，已同步NC，无法更改附件信息！";
                        return rc;
                    }
                    // Bookmarks are filled before the table is touched. Every bookmark other than
                    // PrintDate needs a matching column in the first row; a missing column throws
                    // and lands in the catch below.
                    SaveWordDocumentByAspose(doc, dtDetail);
                    DocumentBuilder doc_b = new DocumentBuilder(doc);
                    NodeCollection tables = doc.GetChildNodes(NodeType.Table, true);
                    // Line items go into the document's last table, where row 0 is the header and
                    // row 1 is the blank line-item template.
                    int idx = tables.Count - 1;	// Last table
                    Aspose.Words.Tables.Table table = tables[idx] as Aspose.Words.Tables.Table;
                    Aspose.Words.Tables.Row row = table.Rows[1];
                    Aspose.Words.Node row2;
                    int insertRow = 0;
                    // For n line items, n-1 clones of the template row are inserted at positions 1
                    // to n-1, pushing the original down, so the last item is written into the
                    // original itself. With n = 3: item 1 inserts a clone at 1 (the original moves
                    // to 2) and writes row 1; item 2 inserts at 2 (the original moves to 3) and
                    // writes row 2; item 3 inserts nothing and writes row 3.
                    foreach (DataRow rw in dtDetail.Rows)
                    {
                        insertRow += 1;
                        if (insertRow != dtDetail.Rows.Count)
                        {
                            // Cloning from the original, which stays unwritten until the final
                            // pass, means every clone starts blank.
                            row2 = row.Clone(true);
                            table.Rows.Insert(insertRow, row2);
                        }

                        // MoveToCell(table, row, column, 0) puts the cursor at the start of a
                        // cell, so the column order below must match the template's eleven
                        // columns. Code, name, spec, unit and Amount are written as text, five
                        // money fields with two decimals (3.5 becomes "3.50"), then Remark.
                        doc_b.MoveToCell(idx, insertRow, 0, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToStr(rw["MaterialCode"]));
                        doc_b.MoveToCell(idx, insertRow, 1, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToStr(rw["MaterialName"]));
                        doc_b.MoveToCell(idx, insertRow, 2, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToStr(rw["Spec"]));
                        doc_b.MoveToCell(idx, insertRow, 3, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToStr(rw["Unit"]));
                        doc_b.MoveToCell(idx, insertRow, 4, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToStr(rw["Amount"]));
                        doc_b.MoveToCell(idx, insertRow, 5, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToDec(rw["Price"]).ToString("F2"));
                        doc_b.MoveToCell(idx, insertRow, 6, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToDec(rw["Balance"]).ToString("F2"));
                        doc_b.MoveToCell(idx, insertRow, 7, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToDec(rw["NoTaxPrice"]).ToString("F2"));
                        doc_b.MoveToCell(idx, insertRow, 8, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToDec(rw["NoTaxAmount"]).ToString("F2"));
                        doc_b.MoveToCell(idx, insertRow, 9, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToDec(rw["TaxMoney"]).ToString("F2"));
                        doc_b.MoveToCell(idx, insertRow, 10, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToStr(rw["Remark"]));
                    }
                    // Bill type 1 is stored with the SH_GeneratePDF record so that
                    // QueryGeneratePDF and updateNeedGenerate can find it by type later.
                    rc = SavePdf(doc, FileName, BillNo, InBillID, 1);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a template that cannot be opened or a missing column,
                // becomes -100 with its text in Message rather than Summary.
                rc.Code = -100;
                rc.Message = ex.Message;
            }
            return rc;
        }
        /// <summary>
        /// 生成出库单Word
        /// </summary>
        /// <param name="OutBillID"></param>
        /// <returns></returns>
        public BelleRia.Base.ReturnCode CreateOutBillPdf(long OutBillID)
        {
            // Same flow as CreateInBillPdf for outbound bills, through SH_Bill_MaterialOutBill. It
            // uses a single file name prefix and ten table columns, whose last three are CostItem,
            // AssetCode and Remark.
            BelleRia.Base.ReturnCode rc = new BelleRia.Base.ReturnCode();
            try
            {
                DataTable dtDetail = new DataTable();
                BelleRia.Base.ParameterList pl = new BelleRia.Base.ParameterList();
                pl.addParameter("@MaterialOutBillID", System.Data.SqlDbType.BigInt, 0, OutBillID);
                BelleRia.DataSource.RunProc("SH_Bill_MaterialOutBill", pl, dtDetail);
                if (dtDetail.Rows.Count > 0)
                {
                    // Same gate as for inbound bills: values other than 2 or 4 return 100, and the
                    // bill's flag is then cleared.
                    if (BelleRia.Base.PublicFuction.CNullToInt(dtDetail.Rows[0]["IsAutoNcSync"]) != 2 && BelleRia.Base.PublicFuction.CNullToInt(dtDetail.Rows[0]["IsAutoNcSync"]) != 4)
                    {
                        rc.Code = 100;
                        rc.Summary = "无需同步到影像系统！";
                        return rc;
                    }
                    string tempFilePath = System.AppDomain.CurrentDomain.BaseDirectory + @"\StoreHouseManagement\Template\出库单附件模板.doc";
                    Aspose.Words.Document doc = new Aspose.Words.Document(tempFilePath);
                    string BillNo = BelleRia.Base.PublicFuction.CNullToStr(dtDetail.Rows[0]["BillNo"]);//单据编号
                    string FileName = "物料出库单" + BillNo + ".pdf";
                    if (!File.Exists(tempFilePath))
                    {
                        rc.Code = -100;
                        rc.Summary = "出库单附件模板不存在！";
                        return rc;
                    }

                    if (!(BelleRia.Base.PublicFuction.CNullToInt(dtDetail.Rows[0]["CheckStatus"]) == 1))
                    {
                        rc.Code = -100;
                        rc.Summary = "单据：" + BelleRia.Base.PublicFuction.CNullToStr(dtDetail.Rows[0]["BillNo"]) + "，尚未审核通过！";
                        return rc;
                    }

                    if (BelleRia.Base.PublicFuction.CNullToInt(dtDetail.Rows[0]["NCSyncStatusCode"]) == 3 || BelleRia.Base.PublicFuction.CNullToInt(dtDetail.Rows[0]["NCSyncStatusCode"]) == 4)
                    {
                        rc.Code = -100;
                        rc.Summary = "单据：" + BelleRia.Base.PublicFuction.CNullToStr(dtDetail.Rows[0]["BillNo"]) + "，已同步NC，无法更改附件信息！";
                        return rc;
                    }
                    SaveWordDocumentByAspose(doc, dtDetail);
                    DocumentBuilder doc_b = new DocumentBuilder(doc);
                    NodeCollection tables = doc.GetChildNodes(NodeType.Table, true);
                    int idx = tables.Count - 1;	// Last table
                    Aspose.Words.Tables.Table table = tables[idx] as Aspose.Words.Tables.Table;
                    // Row 0 is the header and row 1 the template, and insertion follows the
                    // inbound pattern, so table row k holds line item k.
                    Aspose.Words.Tables.Row row = table.Rows[1];
                    Aspose.Words.Node row2;
                    int insertRow = 0;
                    foreach (DataRow rw in dtDetail.Rows)
                    {
                        insertRow += 1;
                        if (insertRow != dtDetail.Rows.Count)
                        {
                            row2 = row.Clone(true);
                            table.Rows.Insert(insertRow, row2);
                        }

                        doc_b.MoveToCell(idx, insertRow, 0, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToStr(rw["MaterialCode"]));
                        doc_b.MoveToCell(idx, insertRow, 1, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToStr(rw["MaterialName"]));
                        doc_b.MoveToCell(idx, insertRow, 2, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToStr(rw["Spec"]));
                        doc_b.MoveToCell(idx, insertRow, 3, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToStr(rw["Unit"]));
                        doc_b.MoveToCell(idx, insertRow, 4, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToStr(rw["Amount"]));
                        doc_b.MoveToCell(idx, insertRow, 5, 0);
                        // Only the tax-exclusive price and amount are written here, each as
                        // two-decimal text.
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToDec(rw["NoTaxPrice"]).ToString("F2"));
                        doc_b.MoveToCell(idx, insertRow, 6, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToDec(rw["NoTaxAmount"]).ToString("F2"));
                        doc_b.MoveToCell(idx, insertRow, 7, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToStr(rw["CostItem"]));
                        doc_b.MoveToCell(idx, insertRow, 8, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToStr(rw["AssetCode"]));
                        doc_b.MoveToCell(idx, insertRow, 9, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToStr(rw["Remark"]));
                    }
                    // Type 2 ties the SH_GeneratePDF record to the outbound bills selected by the
                    // IsDebit=1 branch of the batch query.
                    rc = SavePdf(doc, FileName, BillNo, OutBillID, 2);
                }
            }
            catch (Exception ex)
            {
                rc.Code = -100;
                rc.Message = ex.Message;
            }
            return rc;
        }
        /// <summary>
        /// 生成退货单Word
        /// </summary>
        /// <param name="ReturnBillID"></param>
        /// <returns></returns>
        public BelleRia.Base.ReturnCode CreateReturnBillPdf(long ReturnBillID)
        {
            // Returned-material bills come from SH_MaterialReturned_Print. Their number is read
            // from ReturnBillNo rather than BillNo, and it feeds the failure messages and the file
            // name.
            BelleRia.Base.ReturnCode rc = new BelleRia.Base.ReturnCode();
            try
            {
                DataTable dtDetail = new DataTable();
                BelleRia.Base.ParameterList pl = new BelleRia.Base.ParameterList();
                pl.addParameter("@MaterialReturnedBillID", System.Data.SqlDbType.BigInt, 0, ReturnBillID);
                BelleRia.DataSource.RunProc("SH_MaterialReturned_Print", pl, dtDetail);
                if (dtDetail.Rows.Count > 0)
                {
                    // Same sync gate as the other types; other values return 100 and clear the
                    // flag on SH_Material_Returned.
                    if (BelleRia.Base.PublicFuction.CNullToInt(dtDetail.Rows[0]["IsAutoNcSync"]) != 2 && BelleRia.Base.PublicFuction.CNullToInt(dtDetail.Rows[0]["IsAutoNcSync"]) != 4)
                    {
                        rc.Code = 100;
                        rc.Summary = "无需同步到影像系统！";
                        return rc;
                    }
                    string tempFilePath = System.AppDomain.CurrentDomain.BaseDirectory + @"\StoreHouseManagement\Template\退货单附件模板.doc";
                    Aspose.Words.Document doc = new Aspose.Words.Document(tempFilePath);
                    string BillNo = BelleRia.Base.PublicFuction.CNullToStr(dtDetail.Rows[0]["ReturnBillNo"]);//单据编号
                    string FileName = "物料退货单" + BillNo + ".pdf";
                    if (!File.Exists(tempFilePath))
                    {
                        rc.Code = -100;
                        rc.Summary = "退货单附件模板不存在！";
                        return rc;
                    }

                    if (!(BelleRia.Base.PublicFuction.CNullToInt(dtDetail.Rows[0]["CheckStatus"]) == 1))
                    {
                        rc.Code = -100;
                        rc.Summary = "单据：" + BillNo + "，尚未审核通过！";
                        return rc;
                    }

                    if (BelleRia.Base.PublicFuction.CNullToInt(dtDetail.Rows[0]["NCSyncStatusCode"]) == 3 || BelleRia.Base.PublicFuction.CNullToInt(dtDetail.Rows[0]["NCSyncStatusCode"]) == 4)
                    {
                        rc.Code = -100;
                        rc.Summary = "单据：" + BillNo + "，已同步NC，无法更改附件信息！";
                        return rc;
                    }
                    SaveWordDocumentByAspose(doc, dtDetail);
                    DocumentBuilder doc_b = new DocumentBuilder(doc);
                    NodeCollection tables = doc.GetChildNodes(NodeType.Table, true);
                    int idx = tables.Count - 1;	// Last table
                    Aspose.Words.Tables.Table table = tables[idx] as Aspose.Words.Tables.Table;
                    Aspose.Words.Tables.Row row = table.Rows[1];
                    Aspose.Words.Node row2;
                    int insertRow = 0;
                    foreach (DataRow rw in dtDetail.Rows)
                    {
                        insertRow += 1;
                        if (insertRow != dtDetail.Rows.Count)
                        {
                            row2 = row.Clone(true);
                            table.Rows.Insert(insertRow, row2);
                        }

                        doc_b.MoveToCell(idx, insertRow, 0, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToStr(rw["MaterialCode"]));
                        doc_b.MoveToCell(idx, insertRow, 1, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToStr(rw["MaterialName"]));
                        doc_b.MoveToCell(idx, insertRow, 2, 0);
                        // BatchNo takes column 2 here, which shifts Spec, Unit and Amount one
                        // column to the right compared with the inbound layout.
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToStr(rw["BatchNo"]));
                        doc_b.MoveToCell(idx, insertRow, 3, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToStr(rw["Spec"]));
                        doc_b.MoveToCell(idx, insertRow, 4, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToStr(rw["Unit"]));
                        doc_b.MoveToCell(idx, insertRow, 5, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToStr(rw["Amount"]));
                        doc_b.MoveToCell(idx, insertRow, 6, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToDec(rw["Price"]).ToString("F2"));
                        doc_b.MoveToCell(idx, insertRow, 7, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToDec(rw["Balance"]).ToString("F2"));
                        doc_b.MoveToCell(idx, insertRow, 8, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToDec(rw["NoTaxPrice"]).ToString("F2"));
                        doc_b.MoveToCell(idx, insertRow, 9, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToDec(rw["NoTaxAmount"]).ToString("F2"));
                    }
                    // Type 4 matters downstream: updateNeedGenerate uses it to update
                    // SH_Material_Returned instead of SH_StoreHouseBill.
                    rc = SavePdf(doc, FileName, BillNo, ReturnBillID, 4);
                }
            }
            catch (Exception ex)
            {
                rc.Code = -100;
                rc.Message = ex.Message;
            }
            return rc;
        }
        /// <summary>
        /// 生成调拨单Word
        /// </summary>
        /// <param name="MoveBillID"></param>
        /// <returns></returns>
        public BelleRia.Base.ReturnCode CreateMoveBillPdf(long MoveBillID)
        {
            // Transfer bills come from SH_Bill_MaterialMoveBill. The same procedure serves both
            // directions, and BusinessFlag chooses the file name.
            BelleRia.Base.ReturnCode rc = new BelleRia.Base.ReturnCode();
            try
            {
                DataTable dtDetail = new DataTable();
                BelleRia.Base.ParameterList pl = new BelleRia.Base.ParameterList();
                pl.addParameter("@MaterialMoveBillID", System.Data.SqlDbType.BigInt, 0, MoveBillID);
                BelleRia.DataSource.RunProc("SH_Bill_MaterialMoveBill", pl, dtDetail);
                if (dtDetail.Rows.Count > 0)
                {
                    if (BelleRia.Base.PublicFuction.CNullToInt(dtDetail.Rows[0]["IsAutoNcSync"]) != 2 && BelleRia.Base.PublicFuction.CNullToInt(dtDetail.Rows[0]["IsAutoNcSync"]) != 4)
                    {
                        rc.Code = 100;
                        rc.Summary = "无需同步到影像系统！";
                        return rc;
                    }
                    string tempFilePath = System.AppDomain.CurrentDomain.BaseDirectory + @"\StoreHouseManagement\Template\调拨单附件模板.doc";
                    Aspose.Words.Document doc = new Aspose.Words.Document(tempFilePath);
                    string BillNo = BelleRia.Base.PublicFuction.CNullToStr(dtDetail.Rows[0]["BillNo"]);//单据编号
                    string FileName = "";
                    // Flag 9008 gives the outbound transfer name and any other flag gives the
                    // inbound one; both are batched as type 5.
                    if (BelleRia.Base.PublicFuction.CNullToStr(dtDetail.Rows[0]["BusinessFlag"]) == "9008")
                    {
                        FileName = "调拨出库单" + BillNo + ".pdf";
                    }
                    else
                    {
                        FileName = "调拨入库单" + BillNo + ".pdf";
                    }

                    if (!File.Exists(tempFilePath))
                    {
                        rc.Code = -100;
                        rc.Summary = "调拨单附件模板不存在！";
                        return rc;
                    }

                    if (!(BelleRia.Base.PublicFuction.CNullToInt(dtDetail.Rows[0]["CheckStatus"]) == 1))
                    {
                        rc.Code = -100;
                        rc.Summary = "单据：" + BelleRia.Base.PublicFuction.CNullToStr(dtDetail.Rows[0]["BillNo"]) + "，尚未审核通过！";
                        return rc;
                    }

                    if (BelleRia.Base.PublicFuction.CNullToInt(dtDetail.Rows[0]["NCSyncStatusCode"]) == 3 || BelleRia.Base.PublicFuction.CNullToInt(dtDetail.Rows[0]["NCSyncStatusCode"]) == 4)
                    {
                        rc.Code = -100;
                        rc.Summary = "单据：" + BelleRia.Base.PublicFuction.CNullToStr(dtDetail.Rows[0]["BillNo"]) + "，已同步NC，无法更改附件信息！";
                        return rc;
                    }
                    SaveWordDocumentByAspose(doc, dtDetail);
                    DocumentBuilder doc_b = new DocumentBuilder(doc);
                    NodeCollection tables = doc.GetChildNodes(NodeType.Table, true);
                    int idx = tables.Count - 1;	// Last table
                    Aspose.Words.Tables.Table table = tables[idx] as Aspose.Words.Tables.Table;
                    // This template's header spans rows 0 and 1, so row 2 is the line-item
                    // template and every row index below is shifted by one.
                    Aspose.Words.Tables.Row row = table.Rows[2];
                    Aspose.Words.Node row2;
                    int insertRow = 0;
                    foreach (DataRow rw in dtDetail.Rows)
                    {
                        // With n = 2: item 1 inserts a clone at 2, pushing the original to 3, and
                        // writes row 2; item 2 inserts nothing and writes the original at row 3.
                        insertRow += 1;
                        if (insertRow != dtDetail.Rows.Count)
                        {
                            row2 = row.Clone(true);
                            table.Rows.Insert(insertRow + 1, row2);
                        }

                        doc_b.MoveToCell(idx, insertRow + 1, 0, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToStr(rw["MaterialCode"]));
                        doc_b.MoveToCell(idx, insertRow + 1, 1, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToStr(rw["MaterialName"]));
                        doc_b.MoveToCell(idx, insertRow + 1, 2, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToStr(rw["Spec"]));
                        doc_b.MoveToCell(idx, insertRow + 1, 3, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToStr(rw["Unit"]));
                        doc_b.MoveToCell(idx, insertRow + 1, 4, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToStr(rw["Amount"]));
                        doc_b.MoveToCell(idx, insertRow + 1, 5, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToDec(rw["Price"]).ToString("F2"));
                        doc_b.MoveToCell(idx, insertRow + 1, 6, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToDec(rw["Balance"]).ToString("F2"));
                        doc_b.MoveToCell(idx, insertRow + 1, 7, 0);
                        doc_b.Write(BelleRia.Base.PublicFuction.CNullToStr(rw["Remark"]));
                    }
                    // Type 5 links the record to transfer bills of either direction.
                    rc = SavePdf(doc, FileName, BillNo, MoveBillID, 5);
                }
            }

            catch (Exception ex)
            {
                rc.Code = -100;
                rc.Message = ex.Message;
            }
            return rc;
        }
        public BelleRia.Base.ReturnCode SavePdf(Aspose.Words.Document doc, string FileName, string BillNo, long BillID, int BillType)
        {
            // Writes doc as a PDF into the NcFile folder under the configured upload root. It then
            // records the file in System_File, as an NC file record through
            // NcFileUpload.InsertFile, and in SH_GeneratePDF, and finally updates the upload time
            // for BillNo. Returns 100 on success, -200 when the name is already taken, and -100
            // with Summary set on any failure.
            BelleRia.Base.ReturnCode rc = new BelleRia.Base.ReturnCode();
            rc.Code = 100;
            string absolutePath = null;
            try
            {
                // The root comes from system parameter 90100511, normalised by FormatPath; both
                // the folder and the file path are built from it.
                string saveFilePosition = BelleRia.Tools.FileUoload.FormatPath(new BelleRia.Ado.SystemParamValue().getParamValue("90100511", "1"));
                absolutePath = saveFilePosition + "\\NcFile\\" + FileName;
                string uploadFilePosition = saveFilePosition + "\\NcFile\\";
                // The folder is created on demand so the save below has a place to write.
                if (!Directory.Exists(uploadFilePosition))
                {
                    Directory.CreateDirectory(uploadFilePosition);
                }
                // Nothing is overwritten. An existing PDF with the same name (same prefix and bill
                // number) stops here with -200, which CreateBillPdf treats as done, so the file
                // must be removed, for example through DelGeneratePDF, before it can be
                // regenerated.
                if (File.Exists(absolutePath))
                {
                    rc.Code = -200;
                    rc.Summary = "存在相同名称的附件，请先删除。附件路径：" + absolutePath;
                    return rc;
                }
                // The file is written before any database row. If a later step fails, the catch
                // deletes the PDF again, so the next run for that bill writes it and its rows anew.
                doc.Save(absolutePath, Aspose.Words.SaveFormat.Pdf);//保存pdf到路径
                long fileId = new BelleRia.Ado.SystemFile().getFileId();
                // A user ID that is zero, negative or does not convert is stored as 0.
                long userId = (long)(BelleRia.Base.PublicFuction.CNullToInt(BelleRia.Ado.SystemUsers.UserID) > 0 ? BelleRia.Base.PublicFuction.CNullToInt(BelleRia.Ado.SystemUsers.UserID) : 0);
                string strSql = @" INSERT INTO System_File(FileID, FileName, URL, DateTime, CreateUserID) VALUES (@FileID, @FileName, @URL, GETDATE(), @UserID)";
                BelleRia.Base.ParameterList pm1 = new BelleRia.Base.ParameterList();
                pm1.addParameter("@FileID", System.Data.SqlDbType.BigInt, 0, fileId);
                pm1.addParameter("@FileName", System.Data.SqlDbType.VarChar, 0, FileName);
                // The URL is stored relative, under upload\file\NcFile, while absolutePath is
                // passed separately to the NC record and to SH_GeneratePDF.
                pm1.addParameter("@URL", System.Data.SqlDbType.VarChar, 0, "upload\\file\\NcFile\\" + FileName);
                pm1.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, userId);
                BelleRia.Base.ReturnCode fileRc = BelleRia.DataSource.Execute(strSql, pm1);
                // A negative Execute code is turned into an exception so that the catch removes
                // the PDF just written.
                if (fileRc.Code < 0)
                {
                    throw new Exception(fileRc.Summary);
                }
                NcFileUpload ncFileUpload = new NcFileUpload();
                long NcFileID = ncFileUpload.InsertFile(FileName, fileId, BillNo, "2", "2", absolutePath, userId);
                // InsertFile returning 0 means no record was saved; the exception triggers the
                // same cleanup.
                if (NcFileID == 0)
                {
                    throw new Exception("附件记录保存失败");
                }
                // Any exception from these two calls also reaches the catch, giving -100 and
                // deleting the file.
                InsertGeneratePDF(NcFileID, BillID, BillNo, BillType, FileName, absolutePath);
                StoreHouseNCSync shNcSync = new StoreHouseNCSync();
                shNcSync.UpdateFileUploadTime(BillNo);

            }
            catch (Exception ex)
            {
                rc.Code = -100;
                rc.Summary = ex.Message;
                // absolutePath is still null when the failure came before the path was built, for
                // example while reading the parameter, and then there is nothing to delete.
                if (absolutePath != null && File.Exists(absolutePath))
                {
                    File.Delete(absolutePath);
                }
            }
            return rc;
        }
        /// <summary>
        /// 更新NeedGenerateBill，避免反复全量扫描
        /// </summary>
        /// <param name="BillType"></param>
        /// <param name="BillIDs0"></param>
        /// <param name="BillIDs1"></param>
        public void updateNeedGenerate(int BillType, string BillIDs0, string BillIDs1)
        {
            // Sets NeedReGenerate to 0 for the IDs in BillIDs0 and to 1 for those in BillIDs1.
            // Type 4 targets SH_Material_Returned and every other type SH_StoreHouseBill. An empty
            // list becomes "0" so the IN clause always has an element.
            if (string.IsNullOrEmpty(BillIDs0))
            {
                BillIDs0 = "0";
            }
            if (string.IsNullOrEmpty(BillIDs1))
            {
                BillIDs1 = "0";
            }
            // Each token is parsed as a long and printed back, and anything else becomes 0, so
            // "0,12, 7,x" becomes "0,12,7,0". Only integers reach the SQL text concatenated below.
            BillIDs0 = string.Join(",", BillIDs0.Split(',').Select(x => { long v; return long.TryParse(x.Trim(), out v) ? v.ToString() : "0"; }).ToArray());
            BillIDs1 = string.Join(",", BillIDs1.Split(',').Select(x => { long v; return long.TryParse(x.Trim(), out v) ? v.ToString() : "0"; }).ToArray());
            try
            {
                string strSql = "";
                if (BillType == 4)
                {
                    strSql = " UPDATE SH_Material_Returned SET NeedReGenerate=0 WHERE ID IN (" + BillIDs0 + @")
                                UPDATE SH_Material_Returned SET NeedReGenerate=1 WHERE ID IN (" + BillIDs1 + ")";
                }
                else
                {
                    strSql = " UPDATE SH_StoreHouseBill SET NeedReGenerate=0 WHERE ID IN (" + BillIDs0 + @") 
                                UPDATE SH_StoreHouseBill SET NeedReGenerate=1 WHERE ID IN (" + BillIDs1 + ")";
                }
                // Both UPDATEs run as one batch. Exceptions are caught and dropped, so the caller
                // gets no sign of a failed update.
                BelleRia.DataSource.Execute(strSql, null);
            }
            catch (Exception ex)
            {
            }
        }
        public void InsertGeneratePDF(long NcFileID, long BillID, string BillNo, int BillType, string FileName, string AbsUrl)
        {
            // Links the NC file record to the bill's ID, number, type, name and absolute path.
            // DelGeneratePDF later reads AbsUrl to delete the file and BillType and BillID to flag
            // the bill again. The Execute return code is not checked.
            string strSQL = @"INSERT INTO SH_GeneratePDF(NcFileID,BillID,BillNo,BillType,FileName,AbsUrl)
                            VALUES
                            (@NcFileID,@BillID,@BillNo,@BillType,@FileName,@AbsUrl)";
            BelleRia.Base.ParameterList para = new BelleRia.Base.ParameterList();
            para.addParameter("@NcFileID", System.Data.SqlDbType.BigInt, 0, NcFileID);
            para.addParameter("@BillID", System.Data.SqlDbType.BigInt, 0, BillID);
            para.addParameter("@BillNo", System.Data.SqlDbType.VarChar, 0, BillNo);
            para.addParameter("@BillType", System.Data.SqlDbType.Int, 0, BillType);
            para.addParameter("@FileName", System.Data.SqlDbType.VarChar, 0, FileName);
            para.addParameter("@AbsUrl", System.Data.SqlDbType.VarChar, 0, AbsUrl);
            BelleRia.DataSource.Execute(strSQL, para);

        }
        public void DelGeneratePDF(long NcFileID, bool needGenerate)
        {
            // One batch first selects the SH_GeneratePDF row, so the path and bill are read before
            // the deletes. It then removes the System_File row (only where Attrflag is empty), the
            // System_NcFile row and the link row. dt is read as the result of that SELECT.
            string strSQL = @" SELECT * FROM SH_GeneratePDF WHERE NcFileID=@NcFileID
            DELETE FROM System_File WHERE FileID IN (SELECT FileID FROM System_NcFile WHERE ID = @NcFileID AND ISNULL(Attrflag,'')='') 
            DELETE FROM System_NcFile WHERE ID = @NcFileID AND Attrflag=''
            DELETE FROM SH_GeneratePDF WHERE NcFileID=@NcFileID";
            BelleRia.Base.ParameterList para = new BelleRia.Base.ParameterList();
            para.addParameter("@NcFileID", System.Data.SqlDbType.BigInt, 0, NcFileID);
            DataTable dt = new DataTable();
            BelleRia.DataSource.Query(strSQL, para, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                // The file is deleted after the database rows, using the path from the first
                // selected row.
                if (File.Exists(BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[0]["absUrl"])))
                {
                    File.Delete(BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[0]["absUrl"]));
                }
                // With needGenerate set, the success list is empty (it becomes "0") and the bill's
                // ID goes into the flag-to-1 list, so the next batchGenerate run produces the
                // attachment again.
                if (needGenerate)
                {
                    updateNeedGenerate(BelleRia.Base.PublicFuction.CNullToInt(dt.Rows[0]["BillType"]), "", BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[0]["BillID"]));
                }
            }
        }
        public DataTable QueryGeneratePDF(long BillID, int BillType)
        {
            // Returns every link row for the bill ID and type, or an empty table when the bill has
            // no generated attachment.
            string strSQL = "SELECT NcFileID,BillID,BillNo,BillType,FileName,AbsUrl FROM SH_GeneratePDF WITH(NOLOCK) WHERE BillID=@BillID AND BillType=@BillType";
            DataTable dt = new DataTable();
            BelleRia.Base.ParameterList para = new BelleRia.Base.ParameterList();
            para.addParameter("@BillID", System.Data.SqlDbType.BigInt, 0, BillID);
            para.addParameter("@BillType", System.Data.SqlDbType.Int, 2, BillType);
            BelleRia.DataSource.Query(strSQL, para, dt);
            return dt;
        }
        public void SaveWordDocumentByAspose(Aspose.Words.Document doc, DataTable dt)
        {
            // Fills each bookmark in the template. PrintDate gets the current local time in the
            // default format, and every other bookmark gets the value of the first row's column
            // with the same name, so bookmark names must match the procedure's columns and dt must
            // have a row.
            object strname = "";
            foreach (Aspose.Words.Bookmark markStart in doc.Range.Bookmarks) //遍历书签 
            {
                strname = markStart.Name;
                Aspose.Words.Bookmark Bm = doc.Range.Bookmarks[markStart.Name]; //取得当前书签值
                switch (markStart.Name)
                {
                    case "PrintDate":
                        Bm.Text = DateTime.Now.ToString();
                        // continue skips the generic assignment below, so PrintDate needs no
                        // matching column.
                        continue;
                }
                // The DataRow indexer throws for an unknown column name, and a DBNull value writes
                // empty text.
                Bm.Text = dt.Rows[0][markStart.Name].ToString();
            }
        }
    }
}
