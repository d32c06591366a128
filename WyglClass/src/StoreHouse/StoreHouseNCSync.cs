/*
 * Pushes storehouse bills and returned-material bills to a remote SOAP service as payable bills,
 * then writes the outcome back to the bill tables. AutoSubmit and batchSubmit drive a scheduled
 * run. submitCombine and submitSplit pick eligible bills for each NCBillType, load their lines
 * through the SH_NCSyncQuery procedure and hand each group to BillSubmit, which builds the header
 * and body XML and calls SubmitToNC. SubmitToNC marks the bills as pushing, posts the envelope,
 * may push a return message, and then calls InsertLog, which writes the log row and sets the final
 * status through UpdateData. submitFs uploads attachments for bills that reached status 3, and the
 * remaining public methods serve upload callbacks, return-log lookups and view links. The fields
 * sql, billXml, billDetailXml, TotalPrice and XmlData are overwritten at each step, so calls on
 * one instance must not overlap.
 */
using BelleRia;
using BelleRia.Ado;
using BelleRia.Base;
using Newsee.Interface;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Xml;
using WyglClass.Charge;
using static WyglClass.StoreHouse.Common.Enums;
using WyglClass.StoreHouse.Model;

namespace WyglClass.StoreHouse
{
    /// <summary>
    /// Per-run working state lives in public fields, so a caller can read XmlData or TotalPrice
    /// after BillSubmit returns. The nested NCReturnReturnMsgE type maps the JSON carried inside
    /// the return-message reply.
    /// </summary>
    public class StoreHouseNCSync
    {
        //推送NC URL
        public string PostUrl = PublicFuction.CNullToStr(new SystemParamValue().getParamValue("30502007", "5"));
        /// <summary>
        /// PostReturnUrl is used only by SubmitReturnToNC for the return-message envelope.
        /// </summary>
        public string PostReturnUrl = PublicFuction.CNullToStr(new SystemParamValue().getParamValue("30502007", "7"));

        /// <summary>
        /// Shared scratch text. batchSubmit, submitCombine and submitSplit all overwrite it, and
        /// each type branch appends a second statement to its own first assignment, so a branch
        /// must assign before it appends.
        /// </summary>
        public string sql = string.Empty;
        //出入库XML
        public string billXml = string.Empty;
        //出入库明细XML
        public string billDetailXml = string.Empty;

        /// <summary>
        /// Reset to 0 by every BillSubmit call that has rows, and built up row by row from rounded
        /// amounts. It keeps the last call's total after the call, including when the call returns
        /// early from the throttle check.
        /// </summary>
        public decimal TotalPrice;
        //推送NC XML
        public string XmlData = string.Empty;

        #region 自动推送
        /// <summary>
        /// Entry point for a scheduler. The listed days are compared with the local day of the
        /// month, so an entry such as 31 never fires in shorter months, and an empty parameter
        /// turns automatic pushing off completely.
        /// </summary>
        public void AutoSubmit()
        {
            // Parameter (30502007, 4) is a comma list of days of the month, for example "1,15".
            // Pushing runs at most once per call, even if a day is listed twice. Entries that are
            // not numbers convert to 0 and never match.
            string days = PublicFuction.CNullToStr(new SystemParamValue().getParamValue("30502007", "4"));
            if (!string.IsNullOrEmpty(days))
            {
                // Split keeps empty entries, so "1,,15" gives three entries and the empty one can
                // never match a day.
                string[] daysList = days.Split(',');
                foreach (string day in daysList)
                {
                    if (PublicFuction.CNullToInt(day) == DateTime.Now.Day)
                    {
                        // true marks the run as automatic all the way down to BillSubmit and to
                        // the asset sync class.
                        batchSubmit(true);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Public, so a manual trigger can call it with false, and each BillSubmit then applies its
        /// per-row throttle as well. Any exception escaping a stage ends the whole run at the catch
        /// below, so the later stages do not run. submitFs catches its own exceptions and never
        /// stops the run.
        /// </summary>
        public void batchSubmit(bool isAutoSubmit)
        {
            try
            {
                #region 避免重复推送
                // Cross-process guard: the parameter row (30502007, 6) holds the last batch start
                // time. A second run within 60 minutes gets -1 and stops. Otherwise the time is
                // stamped in the same batch, so two schedulers do not both push.
                sql = @"IF EXISTS (SELECT 1 FROM System_ParamValue WHERE ParamTypeID='30502007' and ParamValueID=6 AND DATEDIFF(mi,CONVERT(DATETIME,ParamValue),getdate()) < 60)
	                        BEGIN
		                        SELECT -1
	                        END
                        ELSE 
	                        BEGIN
		                        UPDATE System_ParamValue SET ParamValue=CONVERT(VARCHAR(100), GETDATE(), 20) WHERE ParamTypeID='30502007' and ParamValueID=6
		                        SELECT 1
	                        END";

                DataTable dtCheck = new DataTable();
                // Only one branch of the IF batch runs, so dtCheck holds a single cell that is
                // either -1 or 1.
                BelleRia.DataSource.Query(sql, null, dtCheck);
                if (dtCheck != null && dtCheck.Rows.Count > 0)
                {
                    if (PublicFuction.CNullToInt(dtCheck.Rows[0][0]) == -1)
                    {
                        // The bare exception only exits through the empty catch below, which
                        // silently skips this run.
                        Exception ex = new Exception();
                        throw ex;
                    }
                }
                #endregion

                // Combined stores (IsAutoSyncNc 1 and 2) run first, then split stores (3 and 4),
                // then assets. submitFs runs after each stage so that bills reaching status 3 in
                // that stage get their attachments uploaded in the same run.
                submitCombine(isAutoSubmit);
                submitFs();
                submitSplit(isAutoSubmit);
                submitFs();
                // A new StoreHouseNCAssetSync instance is created for each run and receives the
                // same isAutoSubmit flag.
                new StoreHouseNCAssetSync().batchSubmit(isAutoSubmit);
                submitFs();
            }
            catch (Exception ex)
            {

            }
        }
        #endregion

        /// <summary>
        /// Walks the NCBillType values and, for each of the six types handled below, finds stores
        /// that have pending approved bills, then pushes one payable bill per store. Any other
        /// value falls to continue, including 调整出库 itself. Returned-goods bills reach 调整出库 only
        /// through the 退库 branch, which maps the type for both the procedure and BillSubmit.
        /// </summary>
        private void submitCombine(bool isAutoSubmit)
        {
            // Enum.GetValues returns the members in ascending numeric order, so the types are
            // processed in that order within one run. A source bill that UpdateData moves to
            // status 4 earlier in the loop can therefore already satisfy IsCanSync for a dependent
            // type later in the loop.
            foreach (int e in Enum.GetValues(typeof(NCBillType)))
            {
                if (e == (int)NCBillType.入库)
                {
                    // Conditions shared by every branch: the store is in mode 1 or 2 and its
                    // Status is not 1, the bill has IsCheck 1, NeedReGenerate is not set, and
                    // NCSyncStatus is 0 or 6. The BusinessFlag list decides which bills count as
                    // this type.
                    sql = @"SELECT DISTINCT shb.StoreHouseID FROM SH_StoreHouseBill shb WITH(NOLOCK) 
                        LEFT JOIN SH_StoreHouse sh WITH(NOLOCK) ON shb.StoreHouseID = sh.ID
                        WHERE sh.IsAutoSyncNc IN (1,2) AND sh.Status!=1 AND shb.NCSyncStatus IN (0,6) AND shb.IsCheck=1 AND ISNULL(shb.NeedReGenerate,0)=0 AND shb.BusinessFlag IN ('9001','9003','9004','9020','9021','9025','9027')";
                    // A second statement is appended, so the query returns two tables: the
                    // distinct store IDs, and the same IDs joined as a comma string. For example,
                    // stores 3, 7 and 9 give "3,7,9". STUFF removes the leading comma. This has to
                    // run after the first assignment, because it wraps that SELECT as a subquery.
                    sql += " SELECT STUFF((SELECT ','+ CAST(StoreHouseID AS VARCHAR(MAX)) FROM  ( " + sql + " ) A FOR xml path('')),1,1,'') ";
                }
                else if (e == (int)NCBillType.调整入库)
                {
                    // 调整入库 covers BusinessFlag 9011 only. IsCanSync uses the same flag when it
                    // looks up the source bills of these adjustments.
                    sql = @"SELECT DISTINCT shb.StoreHouseID FROM SH_StoreHouseBill shb WITH(NOLOCK) 
                        LEFT JOIN SH_StoreHouse sh WITH(NOLOCK) ON shb.StoreHouseID = sh.ID
                        WHERE sh.IsAutoSyncNc IN (1,2) AND sh.Status!=1 AND shb.NCSyncStatus IN (0,6) AND shb.IsCheck=1 AND ISNULL(shb.NeedReGenerate,0)=0 AND shb.BusinessFlag='9011' ";
                    sql += " SELECT STUFF((SELECT ','+ CAST(StoreHouseID AS VARCHAR(MAX)) FROM  ( " + sql + " ) A FOR xml path('')),1,1,'') ";
                }
                else if (e == (int)NCBillType.出库)
                {
                    // The detail join lets a bill qualify when any of its lines has a
                    // MaterialCategory outside 1, 4 and 5. A null category counts as 0 and passes,
                    // and so does a bill with no detail rows, because the LEFT JOIN yields a null
                    // category.
                    sql = @"SELECT DISTINCT shb.StoreHouseID FROM SH_StoreHouseBill shb WITH(NOLOCK) 
                        LEFT JOIN SH_StoreHouse sh WITH(NOLOCK) ON shb.StoreHouseID = sh.ID
                        LEFT JOIN SH_StoreHouseBillDetail shbd WITH(NOLOCK) ON shbd.StoreHouseBillID  = shb.ID
                        WHERE sh.IsAutoSyncNc IN (1,2) AND sh.Status!=1 AND shb.NCSyncStatus IN (0,6) AND shb.IsCheck=1 AND ISNULL(shb.NeedReGenerate,0)=0 AND shb.BusinessFlag IN ('9005','9006','9007','9016','9017') AND ISNULL(shbd.MaterialCategory,0) NOT IN (1,4,5) ";
                    sql += " SELECT STUFF((SELECT ','+ CAST(StoreHouseID AS VARCHAR(MAX)) FROM  ( " + sql + " ) A FOR xml path('')),1,1,'') ";
                }
                else if (e == (int)NCBillType.退库)
                {
                    // Returns are traced from their detail rows back through the original bill
                    // detail to the store, so the store settings of the source bill decide whether
                    // a return is pushed. The status, check and regenerate flags come from
                    // SH_Material_Returned, and only BillType 1 returns qualify.
                    sql = @"SELECT DISTINCT shb.StoreHouseID FROM SH_Material_Returned_Detail smrd WITH(NOLOCK)
                        LEFT JOIN SH_Material_Returned smr WITH(NOLOCK) ON smrd.ReturnedID = smr.id
                        LEFT JOIN SH_StoreHouseBillDetail shbd WITH(NOLOCK) ON smrd.StoreHouseBillDetailID  = shbd.ID
                        LEFT JOIN SH_StoreHouseBill shb WITH(NOLOCK) ON shb.ID = shbd.StoreHouseBillID
                        LEFT JOIN SH_StoreHouse sh WITH(NOLOCK) ON shb.StoreHouseID = sh.ID
                        WHERE sh.IsAutoSyncNc IN (1,2)  AND sh.Status!=1 AND smr.NCSyncStatus IN (0,6) AND smr.IsCheck=1 AND ISNULL(smr.NeedReGenerate,0)=0 AND smr.BillType=1 AND ISNULL(shbd.MaterialCategory,0) NOT IN (1,4,5) ";
                    sql += " SELECT STUFF((SELECT ','+ CAST(StoreHouseID AS VARCHAR(MAX)) FROM  ( " + sql + " ) A FOR xml path('')),1,1,'') ";
                }
                else if (e == (int)NCBillType.调拨出库)
                {
                    // 调拨出库 is flag 9008 and the next branch, 调拨入库, is 9009. IsCanSync checks both
                    // transfer types against either flag.
                    sql = @"SELECT DISTINCT shb.StoreHouseID FROM SH_StoreHouseBill shb WITH(NOLOCK) 
                        LEFT JOIN SH_StoreHouse sh WITH(NOLOCK) ON shb.StoreHouseID = sh.ID
                        WHERE sh.IsAutoSyncNc IN (1,2)  AND sh.Status!=1 AND shb.NCSyncStatus IN (0,6) AND shb.IsCheck=1 AND ISNULL(shb.NeedReGenerate,0)=0 AND shb.BusinessFlag='9008'";
                    sql += " SELECT STUFF((SELECT ','+ CAST(StoreHouseID AS VARCHAR(MAX)) FROM  ( " + sql + " ) A FOR xml path('')),1,1,'') ";
                }
                else if (e == (int)NCBillType.调拨入库)
                {
                    sql = @"SELECT DISTINCT shb.StoreHouseID FROM SH_StoreHouseBill shb WITH(NOLOCK) 
                        LEFT JOIN SH_StoreHouse sh WITH(NOLOCK) ON shb.StoreHouseID = sh.ID
                        WHERE sh.IsAutoSyncNc IN (1,2)  AND sh.Status!=1 AND shb.NCSyncStatus IN (0,6) AND shb.IsCheck=1 AND ISNULL(shb.NeedReGenerate,0)=0 AND shb.BusinessFlag='9009'";
                    sql += " SELECT STUFF((SELECT ','+ CAST(StoreHouseID AS VARCHAR(MAX)) FROM  ( " + sql + " ) A FOR xml path('')),1,1,'') ";
                }
                else
                {
                    continue;
                }

                // QueryDataSet returns one table per SELECT: Tables[0] holds the distinct IDs and
                // Tables[1] holds the single comma string. Both must have rows, and the string
                // must be non-empty, before the procedure is called.
                DataSet ds = new DataSet();
                BelleRia.DataSource.QueryDataSet(sql, null, ds);
                if (ds != null && ds.Tables.Count > 0)
                {
                    if (ds.Tables[0] != null && ds.Tables[0].Rows.Count > 0 && ds.Tables[1] != null && ds.Tables[1].Rows.Count > 0)
                    {
                        if (PublicFuction.CNullToStr(ds.Tables[1].Rows[0][0]).Length > 0)
                        {
                            DataTable dt = new DataTable();
                            ParameterList para = new ParameterList();
                            // The procedure gets all store IDs at once. The rows it returns must
                            // carry StoreHouseID, BillID, BillDetailIDs and PushBillNo, which this
                            // method reads, plus the amount and text columns that BillSubmit and
                            // GetBodyXML read.
                            para.addParameter("@StoreHouseIDs", System.Data.SqlDbType.VarChar, 0, PublicFuction.CNullToStr(ds.Tables[1].Rows[0][0]));
                            // Returned-goods bills (退库) are queried and pushed as 调整出库, which is
                            // the type that UpdateData and UpdateNCSyncStatusUpdating use to
                            // target SH_Material_Returned.
                            para.addParameter("@BillType", System.Data.SqlDbType.Int, 2, (e != (int)NCBillType.退库 ? e : (int)NCBillType.调整出库));
                            // dt holds the lines for every listed store. The loop below splits
                            // them per store in memory with DataTable.Select instead of querying
                            // once per store.
                            BelleRia.DataSource.RunProc("SH_NCSyncQuery", para, dt);
                            if (dt != null && dt.Rows.Count > 0)
                            {
                                // The loop runs over the store IDs from the first table, not over
                                // the procedure rows. A store the procedure returned nothing for
                                // therefore gets an empty array from Select, and BillSubmit
                                // returns its default result without pushing.
                                foreach (DataRow dr in ds.Tables[0].Rows)
                                {
                                    // Combined mode groups by store, so every bill row of one
                                    // store goes out as a single payable bill.
                                    DataRow[] drs = dt.Select("StoreHouseID=" + PublicFuction.CNullToInt64(dr["StoreHouseID"]));

                                    if (drs != null && e == (int)NCBillType.入库)
                                    {
                                        foreach (DataRow d in drs)
                                        {
                                            DataRow drbill = d;
                                            if (!string.IsNullOrEmpty(PublicFuction.CNullToStr(drbill["BillDetailIDs"])))
                                            {
                                                // Stamps the detail rows with the push number before
                                                // the push. For 调整入库, NCUniqueIdentifier2 is
                                                // BatchNo_TaxRate, for example "RK001_13".
                                                // GetBodyXML reads that value back as zdy19, so this
                                                // update has to run before BillSubmit.
                                                string updateStoreHouseBillSql = " update SH_StoreHouseBillDetail set NCUniqueIdentifier='" + PublicFuction.CNullToStr(drbill["PushBillNo"]) + "' where ID in(" + PublicFuction.CNullToStr(drbill["BillDetailIDs"]) + ")";
                                                BelleRia.DataSource.Execute(updateStoreHouseBillSql, null);
                                            }
                                        }
                                    }

                                    // Same stamping as the 入库 block above. The difference is that
                                    // 调整入库 also writes NCUniqueIdentifier2, which GetBodyXML
                                    // needs.
                                    if (drs != null && e == (int)NCBillType.调整入库)
                                    {
                                        foreach (DataRow d in drs)
                                        {
                                            DataRow drbill = d;
                                            if (!string.IsNullOrEmpty(PublicFuction.CNullToStr(drbill["BillDetailIDs"])))
                                            {
                                                // NCUniqueIdentifier2 is computed in SQL from each
                                                // detail's own BatchNo and TaxRate. A null TaxRate
                                                // leaves an empty suffix, for example "RK001_", and
                                                // a null BatchNo makes the whole value null under
                                                // SQL Server's default null concatenation.
                                                string updateStoreHouseBillSql = " update SH_StoreHouseBillDetail set NCUniqueIdentifier='" + PublicFuction.CNullToStr(drbill["PushBillNo"]) + "',NCUniqueIdentifier2=BatchNo+'_'+ISNULL(TaxRate,'') where ID in(" + PublicFuction.CNullToStr(drbill["BillDetailIDs"]) + ")";
                                                BelleRia.DataSource.Execute(updateStoreHouseBillSql, null);
                                            }
                                        }
                                    }

                                    // 入库 rows go out unfiltered. Every other type keeps only rows
                                    // whose source bills are already pushed (see IsCanSync). If
                                    // every row is filtered out, the empty array makes BillSubmit
                                    // return without pushing.
                                    if (drs != null && e != (int)NCBillType.入库)
                                    {
                                        List<DataRow> list = new List<DataRow>();
                                        foreach (DataRow d in drs)
                                        {
                                            DataRow drbill = d;
                                            bool IsCanSync = this.IsCanSync(PublicFuction.CNullToInt64(drbill["BillID"]), e);
                                            if (IsCanSync)
                                            {
                                                list.Add(drbill);
                                            }
                                        }
                                        var sss = list.ToArray();
                                        // All filtered rows of one store go out in a single call,
                                        // so a store with several eligible bills still produces
                                        // one payable bill, one push number and one log row.
                                        BillSubmit(sss, (e != (int)NCBillType.退库 ? e : (int)NCBillType.调整出库), isAutoSubmit);
                                    }
                                    else
                                    {
                                        // 入库 rows skip IsCanSync and reach BillSubmit exactly as
                                        // Select returned them.
                                        BillSubmit(drs, (e != (int)NCBillType.退库 ? e : (int)NCBillType.调整出库), isAutoSubmit);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private void submitSplit(bool isAutoSubmit)
        {
            foreach (int e in Enum.GetValues(typeof(NCBillType)))
            {
                if (e == (int)NCBillType.入库)
                {
                    // Split mode: one push per bill, only for stores set to IsAutoSyncNc 3 or 4.
                    // Bills dated before the day after the last closed 'SH' month are skipped;
                    // departments with no closed month pass. For example, closing 2023-05 gives
                    // LimitDay 2023-06-01.
                    sql = @"SELECT DISTINCT shb.ID FROM SH_StoreHouseBill shb WITH(NOLOCK) 
                                LEFT JOIN SH_StoreHouse sh WITH(NOLOCK) ON shb.StoreHouseID = sh.ID
                                LEFT JOIN System_Department shsd WITH(NOLOCK) ON sh.DepartmentID=shsd.DepartmentID
                                LEFT JOIN (SELECT DepartmentID,MAX(DATEADD(DAY,-1,DATEADD(MONTH,1,CAST(ClosingYear AS VARCHAR(4)) + '-' +CAST(ClosingMonth AS VARCHAR(2)) + '-1')) + 1) AS LimitDay FROM System_MonthClosing WITH(NOLOCK) WHERE ClosingType='SH' AND IsClosing=1 GROUP BY DepartmentID) mc ON mc.DepartmentID=shsd.DepartmentID
                                LEFT JOIN (SELECT DISTINCT BatchNo FROM  System_NcFile WITH(NOLOCK)) sf  ON shb.BillNo =sf.BatchNo
                            WHERE sh.IsAutoSyncNc IN (3,4)  AND sh.Status!=1 AND shb.NCSyncStatus IN (0,6) AND shb.IsCheck=1 AND ISNULL(shb.NeedReGenerate,0)=0 AND shb.BusinessFlag IN ('9001','9003','9004','9020','9021','9025','9027')
                                AND shb.InOutOpdate >= ISNULL(mc.LimitDay,shb.InOutOpdate)
                                AND (CASE WHEN sh.IsAutoSyncNc IN(2,4) THEN ISNULL(sf.BatchNo,'') ELSE 'YES' END) != '' /*需要同步财务共享的，必须有附件*/";
                    // Here the comma string lists bill IDs; for example, bills 101 and 205 give
                    // "101,205", which SH_NCSyncQuery receives as @BillIDs.
                    sql += " SELECT STUFF((SELECT ','+ CAST(ID AS VARCHAR(MAX)) FROM  ( " + sql + " ) A FOR xml path('')),1,1,'') ";
                }
                else if (e == (int)NCBillType.调整入库)
                {
                    // The WHERE clause keeps only modes 3 and 4, so in practice the file check in
                    // the CASE applies to mode 4. A mode 3 store always takes the 'YES' branch and
                    // passes. The file is matched on the bill's own BillNo against
                    // System_NcFile.BatchNo.
                    sql = @"SELECT DISTINCT shb.ID FROM SH_StoreHouseBill shb WITH(NOLOCK) 
                                LEFT JOIN SH_StoreHouse sh WITH(NOLOCK) ON shb.StoreHouseID = sh.ID
                                LEFT JOIN System_Department shsd WITH(NOLOCK) ON sh.DepartmentID=shsd.DepartmentID
                                LEFT JOIN (SELECT DepartmentID,MAX(DATEADD(DAY,-1,DATEADD(MONTH,1,CAST(ClosingYear AS VARCHAR(4)) + '-' +CAST(ClosingMonth AS VARCHAR(2)) + '-1')) + 1) AS LimitDay FROM System_MonthClosing WITH(NOLOCK) WHERE ClosingType='SH' AND IsClosing=1 GROUP BY DepartmentID) mc ON mc.DepartmentID=shsd.DepartmentID
                                LEFT JOIN (SELECT DISTINCT BatchNo FROM  System_NcFile WITH(NOLOCK)) sf  ON shb.BillNo =sf.BatchNo
                            WHERE sh.IsAutoSyncNc IN (3,4)  AND sh.Status!=1 AND shb.NCSyncStatus IN (0,6) AND shb.IsCheck=1 AND ISNULL(shb.NeedReGenerate,0)=0 AND shb.BusinessFlag='9011'
                                AND shb.InOutOpdate >= ISNULL(mc.LimitDay,shb.InOutOpdate)
                                AND (CASE WHEN sh.IsAutoSyncNc IN (2,4) THEN ISNULL(sf.BatchNo,'') ELSE 'YES' END) != '' ";
                    sql += " SELECT STUFF((SELECT ','+ CAST(ID AS VARCHAR(MAX)) FROM  ( " + sql + " ) A FOR xml path('')),1,1,'') ";
                }
                else if (e == (int)NCBillType.出库)
                {
                    // Bills of this type keep the MaterialCategory rule from combined mode, with
                    // the month-closing and file conditions added.
                    sql = @"SELECT DISTINCT shb.ID FROM SH_StoreHouseBill shb WITH(NOLOCK) 
                                LEFT JOIN SH_StoreHouse sh WITH(NOLOCK) ON shb.StoreHouseID = sh.ID
                                LEFT JOIN SH_StoreHouseBillDetail shbd WITH(NOLOCK) ON shbd.StoreHouseBillID  = shb.ID
                                LEFT JOIN System_Department shsd WITH(NOLOCK) ON sh.DepartmentID=shsd.DepartmentID
                                LEFT JOIN (SELECT DepartmentID,MAX(DATEADD(DAY,-1,DATEADD(MONTH,1,CAST(ClosingYear AS VARCHAR(4)) + '-' +CAST(ClosingMonth AS VARCHAR(2)) + '-1')) + 1) AS LimitDay FROM System_MonthClosing WITH(NOLOCK) WHERE ClosingType='SH' AND IsClosing=1 GROUP BY DepartmentID) mc ON mc.DepartmentID=shsd.DepartmentID
                                LEFT JOIN (SELECT DISTINCT BatchNo FROM  System_NcFile WITH(NOLOCK)) sf  ON shb.BillNo =sf.BatchNo
                            WHERE sh.IsAutoSyncNc IN (3,4)  AND sh.Status!=1 AND shb.NCSyncStatus IN (0,6) AND shb.IsCheck=1 AND ISNULL(shb.NeedReGenerate,0)=0 AND shb.BusinessFlag IN ('9005','9006','9007','9016','9017') AND ISNULL(shbd.MaterialCategory,0) NOT IN (1,4,5)
                                AND shb.InOutOpdate >= ISNULL(mc.LimitDay,shb.InOutOpdate)
                                AND (CASE WHEN sh.IsAutoSyncNc IN (2,4) THEN ISNULL(sf.BatchNo,'') ELSE 'YES' END) != '' ";
                    sql += " SELECT STUFF((SELECT ','+ CAST(ID AS VARCHAR(MAX)) FROM  ( " + sql + " ) A FOR xml path('')),1,1,'') ";
                }
                else if (e == (int)NCBillType.退库)
                {
                    // Returns select the SH_Material_Returned ID and are cut off by ReturnDate
                    // instead of InOutOpdate. They also need at least one detail with NoTaxAmount
                    // above 0, so a return whose lines are all zero or negative is not pushed in
                    // split mode. The file check uses the source bill's BillNo, not the return
                    // number.
                    sql = @"SELECT DISTINCT smr.ID FROM SH_Material_Returned_Detail smrd WITH(NOLOCK)
                                LEFT JOIN SH_Material_Returned smr WITH(NOLOCK) ON smrd.ReturnedID = smr.id
                                LEFT JOIN SH_StoreHouseBillDetail shbd WITH(NOLOCK) ON smrd.StoreHouseBillDetailID  = shbd.ID
                                LEFT JOIN SH_StoreHouseBill shb WITH(NOLOCK) ON shb.ID = shbd.StoreHouseBillID
                                LEFT JOIN SH_StoreHouse sh WITH(NOLOCK) ON shb.StoreHouseID = sh.ID
                                LEFT JOIN System_Department shsd WITH(NOLOCK) ON sh.DepartmentID=shsd.DepartmentID
                                LEFT JOIN (SELECT DepartmentID,MAX(DATEADD(DAY,-1,DATEADD(MONTH,1,CAST(ClosingYear AS VARCHAR(4)) + '-' +CAST(ClosingMonth AS VARCHAR(2)) + '-1')) + 1) AS LimitDay FROM System_MonthClosing WITH(NOLOCK) WHERE ClosingType='SH' AND IsClosing=1 GROUP BY DepartmentID) mc ON mc.DepartmentID=shsd.DepartmentID
                                LEFT JOIN (SELECT DISTINCT BatchNo FROM  System_NcFile WITH(NOLOCK)) sf  ON shb.BillNo =sf.BatchNo
                            WHERE sh.IsAutoSyncNc IN (3,4)  AND sh.Status!=1 AND smr.NCSyncStatus IN (0,6) AND smr.IsCheck=1 AND ISNULL(smr.NeedReGenerate,0)=0 AND smr.BillType=1 AND ISNULL(shbd.MaterialCategory,0) NOT IN (1,4,5)
                                AND smr.ReturnDate >= ISNULL(mc.LimitDay,smr.ReturnDate) AND smrd.NoTaxAmount > 0
                                AND (CASE WHEN sh.IsAutoSyncNc IN (2,4) THEN ISNULL(sf.BatchNo,'') ELSE 'YES' END) != ''";
                    sql += " SELECT STUFF((SELECT ','+ CAST(ID AS VARCHAR(MAX)) FROM  ( " + sql + " ) A FOR xml path('')),1,1,'') ";
                }
                else if (e == (int)NCBillType.调拨出库)
                {
                    sql = @"SELECT DISTINCT shb.ID FROM SH_StoreHouseBill shb WITH(NOLOCK) 
                                LEFT JOIN SH_StoreHouse sh WITH(NOLOCK) ON shb.StoreHouseID = sh.ID
                                LEFT JOIN System_Department shsd WITH(NOLOCK) ON sh.DepartmentID=shsd.DepartmentID
                                LEFT JOIN (SELECT DepartmentID,MAX(DATEADD(DAY,-1,DATEADD(MONTH,1,CAST(ClosingYear AS VARCHAR(4)) + '-' +CAST(ClosingMonth AS VARCHAR(2)) + '-1')) + 1) AS LimitDay FROM System_MonthClosing WITH(NOLOCK) WHERE ClosingType='SH' AND IsClosing=1 GROUP BY DepartmentID) mc ON mc.DepartmentID=shsd.DepartmentID
                                LEFT JOIN (SELECT DISTINCT BatchNo FROM  System_NcFile WITH(NOLOCK)) sf  ON shb.BillNo =sf.BatchNo
                            WHERE sh.IsAutoSyncNc IN (3,4)  AND sh.Status!=1 AND shb.NCSyncStatus IN (0,6) AND shb.IsCheck=1 AND ISNULL(shb.NeedReGenerate,0)=0 AND shb.BusinessFlag='9008'
                                AND shb.InOutOpdate >= ISNULL(mc.LimitDay,shb.InOutOpdate)
                                AND (CASE WHEN sh.IsAutoSyncNc IN (2,4) THEN ISNULL(sf.BatchNo,'') ELSE 'YES' END) != ''";
                    sql += " SELECT STUFF((SELECT ','+ CAST(ID AS VARCHAR(MAX)) FROM  ( " + sql + " ) A FOR xml path('')),1,1,'') ";
                }
                else if (e == (int)NCBillType.调拨入库)
                {
                    sql = @"SELECT DISTINCT shb.ID FROM SH_StoreHouseBill shb WITH(NOLOCK) 
                                LEFT JOIN SH_StoreHouse sh WITH(NOLOCK) ON shb.StoreHouseID = sh.ID
                                LEFT JOIN System_Department shsd WITH(NOLOCK) ON sh.DepartmentID=shsd.DepartmentID
                                LEFT JOIN (SELECT DepartmentID,MAX(DATEADD(DAY,-1,DATEADD(MONTH,1,CAST(ClosingYear AS VARCHAR(4)) + '-' +CAST(ClosingMonth AS VARCHAR(2)) + '-1')) + 1) AS LimitDay FROM System_MonthClosing WITH(NOLOCK) WHERE ClosingType='SH' AND IsClosing=1 GROUP BY DepartmentID) mc ON mc.DepartmentID=shsd.DepartmentID
                                LEFT JOIN (SELECT DISTINCT BatchNo FROM  System_NcFile WITH(NOLOCK)) sf  ON shb.BillNo =sf.BatchNo
                            WHERE sh.IsAutoSyncNc IN (3,4)  AND sh.Status!=1 AND shb.NCSyncStatus IN (0,6) AND shb.IsCheck=1 AND ISNULL(shb.NeedReGenerate,0)=0 AND shb.BusinessFlag='9009'
                                AND shb.InOutOpdate >= ISNULL(mc.LimitDay,shb.InOutOpdate)
                                AND (CASE WHEN sh.IsAutoSyncNc IN (2,4) THEN ISNULL(sf.BatchNo,'') ELSE 'YES' END) != '' ";
                    sql += " SELECT STUFF((SELECT ','+ CAST(ID AS VARCHAR(MAX)) FROM  ( " + sql + " ) A FOR xml path('')),1,1,'') ";
                }
                else
                {
                    continue;
                }

                DataSet ds = new DataSet();
                BelleRia.DataSource.QueryDataSet(sql, null, ds);
                if (ds != null && ds.Tables.Count > 0)
                {
                    if (ds.Tables[0] != null && ds.Tables[0].Rows.Count > 0 && ds.Tables[1] != null && ds.Tables[1].Rows.Count > 0)
                    {
                        if (PublicFuction.CNullToStr(ds.Tables[1].Rows[0][0]).Length > 0)
                        {
                            DataTable dt = new DataTable();
                            ParameterList para = new ParameterList();
                            // For 退库 the IDs in this list are SH_Material_Returned IDs, not
                            // storehouse bill IDs.
                            para.addParameter("@BillIDs", System.Data.SqlDbType.VarChar, 0, PublicFuction.CNullToStr(ds.Tables[1].Rows[0][0]));
                            para.addParameter("@BillType", System.Data.SqlDbType.Int, 2, (e != (int)NCBillType.退库 ? e : (int)NCBillType.调整出库));
                            BelleRia.DataSource.RunProc("SH_NCSyncQuery", para, dt);
                            if (dt != null && dt.Rows.Count > 0)
                            {
                                foreach (DataRow dr in ds.Tables[0].Rows)
                                {
                                    // Split mode groups by bill ID, so each bill becomes its own
                                    // payable bill.
                                    DataRow[] drs = dt.Select("BillID=" + PublicFuction.CNullToInt64(dr["ID"]));

                                    // The two stamping blocks repeat those in submitCombine. Each
                                    // row's PushBillNo comes from the procedure for that bill.
                                    if (drs != null && e == (int)NCBillType.入库)
                                    {
                                        foreach (DataRow d in drs)
                                        {
                                            DataRow drbill = d;
                                            if (!string.IsNullOrEmpty(PublicFuction.CNullToStr(drbill["BillDetailIDs"])))
                                            {
                                                string updateStoreHouseBillSql = " update SH_StoreHouseBillDetail set NCUniqueIdentifier='" + PublicFuction.CNullToStr(drbill["PushBillNo"]) + "' where ID in(" + PublicFuction.CNullToStr(drbill["BillDetailIDs"]) + ")";
                                                BelleRia.DataSource.Execute(updateStoreHouseBillSql, null);
                                            }
                                        }
                                    }

                                    if (drs != null && e == (int)NCBillType.调整入库)
                                    {
                                        foreach (DataRow d in drs)
                                        {
                                            DataRow drbill = d;
                                            if (!string.IsNullOrEmpty(PublicFuction.CNullToStr(drbill["BillDetailIDs"])))
                                            {
                                                string updateStoreHouseBillSql = " update SH_StoreHouseBillDetail set NCUniqueIdentifier='" + PublicFuction.CNullToStr(drbill["PushBillNo"]) + "',NCUniqueIdentifier2=BatchNo+'_'+ISNULL(TaxRate,'') where ID in(" + PublicFuction.CNullToStr(drbill["BillDetailIDs"]) + ")";
                                                BelleRia.DataSource.Execute(updateStoreHouseBillSql, null);
                                            }
                                        }
                                    }

                                    if (drs != null && e != (int)NCBillType.入库)
                                    {
                                        List<DataRow> list = new List<DataRow>();
                                        foreach (DataRow d in drs)
                                        {
                                            DataRow drbill = d;
                                            bool IsCanSync = this.IsCanSync(PublicFuction.CNullToInt64(drbill["BillID"]), e);
                                            if (IsCanSync)
                                            {
                                                list.Add(drbill);
                                            }
                                        }
                                        var sss = list.ToArray();
                                        // Here drs holds the lines of one bill, so the push number
                                        // and the log row belong to that bill alone.
                                        BillSubmit(sss, (e != (int)NCBillType.退库 ? e : (int)NCBillType.调整出库), isAutoSubmit);
                                    }
                                    else
                                    {
                                        BillSubmit(drs, (e != (int)NCBillType.退库 ? e : (int)NCBillType.调整出库), isAutoSubmit);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True only when every source bill referenced through the detail BatchNo (or, for returns,
        /// the bill with the matching BillNo) has NCSyncStatus 1 or 4. This keeps a dependent
        /// document from reaching finance before its source. If no source rows are found, the
        /// result is true. Type 入库 and any other type not listed always give true.
        /// </summary>
        public bool IsCanSync(long billId, int ncBillType)
        {
            // Starts true and can only turn false, so one blocking source row is enough. The loops
            // keep scanning after that, but the result does not change.
            bool isSync = true;
            string uploadSql;
            if (ncBillType == (int)NCBillType.调整入库)
            {
                // The source bills are those whose BillNo equals a BatchNo on this bill's detail
                // lines. For example, an adjustment whose lines carry BatchNo RK001 waits on the
                // bill numbered RK001.
                uploadSql = @"select NCSyncStatus from SH_StoreHouseBill where BillNo in( select distinct shbd.BatchNo from SH_StoreHouseBill shb left join SH_StoreHouseBillDetail shbd on shb.ID=shbd.StoreHouseBillID where shb.ID =" + billId + " and BusinessFlag='9011')";
                DataTable uploadDt = new DataTable();
                BelleRia.DataSource.Query(uploadSql, null, uploadDt);
                if (uploadDt != null && uploadDt.Rows.Count > 0)
                {
                    foreach (DataRow r in uploadDt.Rows)
                    {
                        // Status 3 counts as not ready here, so bills in the shared-finance path
                        // block their dependants until the status changes.
                        if (PublicFuction.CNullToStr(r["NCSyncStatus"]) != "1" && PublicFuction.CNullToStr(r["NCSyncStatus"]) != "4")
                        {
                            isSync = false;
                        }
                    }
                }

            }

            // Same rule as above, with the inner query limited to this bill's outgoing
            // BusinessFlag list.
            if (ncBillType == (int)NCBillType.出库)
            {
                uploadSql = @"select NCSyncStatus from SH_StoreHouseBill where BillNo in ( select  distinct shbd.BatchNo from SH_StoreHouseBill shb left join SH_StoreHouseBillDetail shbd on shb.ID=shbd.StoreHouseBillID where shb.ID =" + billId + " and shb.BusinessFlag in ('9005','9006','9007','9016','9017'))";
                DataTable uploadDt = new DataTable();
                BelleRia.DataSource.Query(uploadSql, null, uploadDt);
                if (uploadDt != null && uploadDt.Rows.Count > 0)
                {
                    foreach (DataRow r in uploadDt.Rows)
                    {
                        if (PublicFuction.CNullToStr(r["NCSyncStatus"]) != "1" && PublicFuction.CNullToStr(r["NCSyncStatus"]) != "4")
                        {
                            isSync = false;
                        }
                    }
                }
            }

            // Both transfer directions use one lookup, and the inner filter accepts either
            // transfer flag, so the caller's type does not restrict which flag the bill has.
            if (ncBillType == (int)NCBillType.调拨入库 || ncBillType == (int)NCBillType.调拨出库)
            {
                uploadSql = @"select NCSyncStatus,BillNo from SH_StoreHouseBill where BillNo in ( select  distinct shbd.BatchNo from SH_StoreHouseBill shb left join SH_StoreHouseBillDetail shbd on shb.ID=shbd.StoreHouseBillID where shb.ID =" + billId + " and shb.BusinessFlag in ('9009','9008'))";
                DataTable uploadDt = new DataTable();
                BelleRia.DataSource.Query(uploadSql, null, uploadDt);
                if (uploadDt != null && uploadDt.Rows.Count > 0)
                {
                    foreach (DataRow r in uploadDt.Rows)
                    {
                        if (PublicFuction.CNullToStr(r["NCSyncStatus"]) != "1" && PublicFuction.CNullToStr(r["NCSyncStatus"]) != "4")
                        {
                            isSync = false;
                        }
                    }
                }
            }

            if (ncBillType == (int)NCBillType.调整出库)
            {
                // For returns, billId is an SH_Material_Returned ID and the source is the
                // storehouse bill with the same BillNo. If no bill matches, the LEFT JOIN still
                // returns one row with a null status. That status does not equal 1 or 4, so it
                // blocks the push.
                uploadSql = @"select shb.NCSyncStatus from SH_Material_Returned smr left join SH_StoreHouseBill shb on smr.BillNo=shb.BillNo where smr.ID =" + billId;
                DataTable uploadDt = new DataTable();
                BelleRia.DataSource.Query(uploadSql, null, uploadDt);
                if (uploadDt != null && uploadDt.Rows.Count > 0)
                {
                    foreach (DataRow r in uploadDt.Rows)
                    {
                        if (PublicFuction.CNullToStr(r["NCSyncStatus"]) != "1" && PublicFuction.CNullToStr(r["NCSyncStatus"]) != "4")
                        {
                            isSync = false;
                        }
                    }
                }
            }

            return isSync;
        }

        /// <summary>
        /// Uploads attachments for pushed bills that sit at NCSyncStatus 3 with FSUploadStatus
        /// other than 1, for stores in mode 2 or 4. The first result set covers storehouse bills
        /// and the second covers returned-material bills, whose ReturnBillNo is sent as BillNo. A
        /// success sets FSUploadStatus to 1, so the bill is not picked up again; any other reply
        /// leaves it for the next call.
        /// </summary>
        public void submitFs()
        {
            try
            {
                // The store manager's account and name and the store's NCProjectCode go to the
                // upload together with the bill number and push number. A store without a manager
                // yields nulls from the LEFT JOIN for those two columns.
                string sq = @"SELECT DISTINCT a.ID,a.BillNo,a.PushNCBillNo,b.ManagerUserID,b.NCProjectCode,su.UserName AS ManagerUserName,su.Account AS ManagerUserAccount
                                FROM SH_StoreHouseBill a WITH(NOLOCK)
                                LEFT JOIN SH_StoreHouse b WITH(NOLOCK) ON a.StoreHouseID = b.ID
                                LEFT JOIN System_Users su WITH(NOLOCK) ON b.ManagerUserID = su.UserID
                                WHERE b.IsAutoSyncNc IN (2,4) AND b.Status!=1 AND a.NCSyncStatus=3 AND a.FSUploadStatus!=1

                                SELECT DISTINCT b.ID,b.ReturnBillNo AS BillNo,b.PushNCBillNo,sh.ManagerUserID,sh.NCProjectCode,su.UserName AS ManagerUserName,su.Account AS ManagerUserAccount
                                FROM SH_Material_Returned_Detail a WITH(NOLOCK)
                                LEFT JOIN SH_Material_Returned b WITH(NOLOCK) ON a.ReturnedID =b.ID
                                LEFT JOIN SH_StoreHouseBillDetail c WITH(NOLOCK) ON a.StoreHouseBillDetailID = c.ID
                                LEFT JOIN SH_StoreHouseBill d WITH(NOLOCK) ON c.StoreHouseBillID = d.ID
                                LEFT JOIN SH_StoreHouse sh WITH(NOLOCK) ON d.StoreHouseID = sh.ID
                                LEFT JOIN System_Users su WITH(NOLOCK) ON sh.ManagerUserID = su.UserID
                                WHERE sh.IsAutoSyncNc IN (2,4) AND sh.Status!=1 AND b.NCSyncStatus=3 AND b.FSUploadStatus!=1
                                 ";

                DataSet ds = new DataSet();
                BelleRia.DataSource.QueryDataSet(sq, null, ds);
                // Exactly two result tables are required; any other count uploads nothing.
                if (ds != null && ds.Tables.Count == 2)
                {
                    if (ds.Tables[0] != null && ds.Tables[0].Rows.Count > 0)
                    {
                        // Uploads are grouped in pages of 100, with all successful IDs of a page
                        // written in one batch. For example, 250 rows give pages 0–99, 100–199 and
                        // 200–249. A failure inside the loop exits through the outer catch, and
                        // the updates for the current page are lost.
                        int pagesize = 100, pageindex = 0;
                        // pageindex is the index of the first row of a page, not a page number, so
                        // it grows by pagesize on each pass.
                        for (pageindex = 0; pageindex < ds.Tables[0].Rows.Count; pageindex += pagesize)
                        {
                            string sql = "";
                            int end = Math.Min(pageindex + pagesize, ds.Tables[0].Rows.Count);
                            for (int i = pageindex; i < end; i++)
                            {
                                DataRow dr = ds.Tables[0].Rows[i];
                                // A new NcFileUpload is created for each bill. Its reply is JSON
                                // text, which is deserialized into NcFileUploadResponse.
                                NcFileUpload nc = new NcFileUpload();
                                string r = nc.FileUpload(PublicFuction.CNullToStr(dr["BillNo"]), PublicFuction.CNullToStr(dr["PushNCBillNo"]), PublicFuction.CNullToStr(dr["ManagerUserAccount"]), PublicFuction.CNullToStr(dr["ManagerUserName"]), PublicFuction.CNullToStr(dr["NCProjectCode"]));
                                NcFileUploadResponse e = JsonConvert.DeserializeObject<NcFileUploadResponse>(r);
                                // Only code 1 marks a bill as uploaded. A null or unparsable reply
                                // throws, and the remaining bills are skipped until the next run.
                                if (e.code == 1)
                                {
                                    // Successful IDs build one batch of UPDATE statements
                                    // separated by line breaks, which runs once per page.
                                    sql += "UPDATE SH_StoreHouseBill SET FSUploadStatus=1 WHERE ID=" + PublicFuction.CNullToInt64(dr["ID"]) + " \r\n";
                                }
                            }
                            if (!string.IsNullOrEmpty(sql))
                            {
                                // The page's batch runs only after every upload in that page has
                                // been tried.
                                BelleRia.DataSource.Execute(sql, null);
                            }
                        }
                    }

                    if (ds.Tables[1] != null && ds.Tables[1].Rows.Count > 0)
                    {
                        // Same paging as above, written to SH_Material_Returned and keyed by the
                        // return ID.
                        int pagesize = 100, pageindex = 0;
                        for (pageindex = 0; pageindex < ds.Tables[1].Rows.Count; pageindex += pagesize)
                        {
                            string sql = "";
                            int end = Math.Min(pageindex + pagesize, ds.Tables[1].Rows.Count);
                            for (int i = pageindex; i < end; i++)
                            {
                                DataRow dr = ds.Tables[1].Rows[i];
                                NcFileUpload nc = new NcFileUpload();
                                string r = nc.FileUpload(PublicFuction.CNullToStr(dr["BillNo"]), PublicFuction.CNullToStr(dr["PushNCBillNo"]), PublicFuction.CNullToStr(dr["ManagerUserAccount"]), PublicFuction.CNullToStr(dr["ManagerUserName"]), PublicFuction.CNullToStr(dr["NCProjectCode"]));
                                NcFileUploadResponse e = JsonConvert.DeserializeObject<NcFileUploadResponse>(r);
                                if (e.code == 1)
                                {
                                    sql += "UPDATE SH_Material_Returned SET FSUploadStatus=1 WHERE ID=" + PublicFuction.CNullToInt64(dr["ID"]) + " \r\n";
                                }
                            }
                            if (!string.IsNullOrEmpty(sql))
                            {
                                BelleRia.DataSource.Execute(sql, null);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Builds one payable bill from all given rows. The header takes the company and store from
        /// the first row. The amounts are the sum of the per-row amounts, each rounded to 2
        /// decimals before adding, so the header total matches the sum of the body lines. It also
        /// updates the billXml, billDetailXml, TotalPrice and XmlData fields, so one instance must
        /// not push in parallel.
        /// </summary>
        public NCOutput BillSubmit(DataRow[] drs, int BillType, bool isAutoSubmit = false)
        {
            // The default result says that nothing needed pushing. It is returned unchanged when
            // drs is null or empty, which is what an all-filtered group produces.
            NCOutput output = new NCOutput();
            output.SuccessCode = "0";
            output.Message = "无需要同步信息,请检查同步状态、同步信息、影像上传以及月结情况等";

            string digest = string.Empty;
            if (drs != null && drs.Length > 0)
            {
                //NC出入库单没有唯一识别码 为了区别以前的流程 因前面加RKD CKD
                int IsAutoSyncNc = PublicFuction.CNullToInt(drs[0]["IsAutoSyncNc"]);
                string batchNo = "";
                string strCode = "";
                // Outside modes 手动生成应付单 and 自动生成应付单上传影像, a new number is drawn once per call, with
                // SH plus yyMMdd as its seed. Every row in the call then shares the same prefixed
                // push number, for example "RKD" plus that code. In those two modes each row's own
                // BillNo is used instead, and the last row wins.
                if (IsAutoSyncNc != (int)NCAutoSync.手动生成应付单 && IsAutoSyncNc != (int)NCAutoSync.自动生成应付单上传影像)
                {
                    strCode = PublicFuction.ConfirmRoleCode("30502021", "SH" + DateTime.Now.ToString("yyMMdd"), "", "");
                }
                // billDetailXml and TotalPrice are cleared here. billXml and XmlData keep the
                // previous call's values until the header is built, and they still hold them if
                // this call returns early from the throttle.
                billDetailXml = "";
                TotalPrice = 0;
                string billDetailIDs = "";

                foreach (DataRow r in drs)
                {
                    // The switch sets only batchNo and digest. A BillType without a case keeps the
                    // values from earlier rows, or the empty strings they started with.
                    switch (BillType)
                    {
                        // The case values are the NCBillType numbers; the comparisons elsewhere in
                        // this method use the enum names.
                        case 1:
                            if (IsAutoSyncNc == (int)NCAutoSync.手动生成应付单 || IsAutoSyncNc == (int)NCAutoSync.自动生成应付单上传影像)
                            {
                                batchNo = PublicFuction.CNullToStr(r["BillNo"]);
                            }
                            else
                            {
                                // Each type has its own prefix (RKD, RKTZD, CKD, CKTZD, DBCKD,
                                // DBRKD), so numbers drawn from the same code sequence stay
                                // distinct across types.
                                batchNo = "RKD" + strCode;
                            }
                            // The digest is a '+'-joined summary of the row. Cases 1 and 3 share
                            // one layout with supplier and tax rate, cases 2 and 4 use the cost
                            // department name instead, and the transfer cases name both companies
                            // and both projects.
                            digest = "【材料款应付单（mimerel）】应付材料款+" + PublicFuction.CNullToDateString(r["InOutOpdate"]) + "+" + PublicFuction.CNullToStr(r["Supplier"]) + "+" + PublicFuction.CNullToStr(r["NCProjectName"])
                                + "+" + PublicFuction.CNullToStr(r["BillNo"]) + "+" + PublicFuction.CNullToStr(r["TaxRate"]);
                            break;
                        case 3:
                            if (IsAutoSyncNc == (int)NCAutoSync.手动生成应付单 || IsAutoSyncNc == (int)NCAutoSync.自动生成应付单上传影像)
                            {
                                batchNo = PublicFuction.CNullToStr(r["BillNo"]);
                            }
                            else
                            {
                                batchNo = "RKTZD" + strCode;
                            }
                            digest = "【材料款应付单（mimerel）】应付材料款+" + PublicFuction.CNullToDateString(r["InOutOpdate"]) + "+" + PublicFuction.CNullToStr(r["Supplier"]) + "+" + PublicFuction.CNullToStr(r["NCProjectName"])
                                + "+" + PublicFuction.CNullToStr(r["BillNo"]) + "+" + PublicFuction.CNullToStr(r["TaxRate"]);
                            break;
                        case 2:
                            if (IsAutoSyncNc == (int)NCAutoSync.手动生成应付单 || IsAutoSyncNc == (int)NCAutoSync.自动生成应付单上传影像)
                            {
                                batchNo = PublicFuction.CNullToStr(r["BillNo"]);
                            }
                            else
                            {
                                batchNo = "CKD" + strCode;
                            }
                            digest = "【材料出库单（mimerel）】" + PublicFuction.CNullToDateString(r["InOutOpdate"]) + "+" + PublicFuction.CNullToStr(r["NCProjectName"]) + "+" + PublicFuction.CNullToStr(r["CostDeparmetName"]) + "+日常经营领料出库+" + PublicFuction.CNullToStr(r["BillNo"]);
                            // Only case 2 appends AssetCode, and only when the row has one.
                            if (PublicFuction.CNullToStr(r["AssetCode"]).Length >0)
                            {
                                digest += "+" + PublicFuction.CNullToStr(r["AssetCode"]);
                            }
                            break;
                        case 4:
                            if (IsAutoSyncNc == (int)NCAutoSync.手动生成应付单 || IsAutoSyncNc == (int)NCAutoSync.自动生成应付单上传影像)
                            {
                                batchNo = PublicFuction.CNullToStr(r["BillNo"]);
                            }
                            else
                            {
                                batchNo = "CKTZD" + strCode;
                            }
                            digest = "【材料出库单（mimerel）】" + PublicFuction.CNullToDateString(r["InOutOpdate"]) + "+" + PublicFuction.CNullToStr(r["NCProjectName"]) + "+" + PublicFuction.CNullToStr(r["CostDeparmetName"]) + "+日常经营领料出库+" + PublicFuction.CNullToStr(r["BillNo"]);
                            break;
                        case 6:
                            if (IsAutoSyncNc == (int)NCAutoSync.手动生成应付单 || IsAutoSyncNc == (int)NCAutoSync.自动生成应付单上传影像)
                            {
                                batchNo = PublicFuction.CNullToStr(r["BillNo"]);
                            }
                            else
                            {
                                batchNo = "DBCKD" + strCode;
                            }
                            // Case 6 writes the row's own company and project first and the
                            // move-in side second. Case 5 reverses that order.
                            digest = "【调拨出库单（mimerel）】从" + PublicFuction.CNullToStr(r["FinanceCompany"]) + "+" + PublicFuction.CNullToStr(r["NCProjectName"]) + "+调拨物资入+" + PublicFuction.CNullToStr(r["MoveInFinanceCompany"])
                                + "+" + PublicFuction.CNullToStr(r["MoveInNCProjectName"]) + "+" + PublicFuction.CNullToStr(r["BillNo"]);
                            break;
                        case 5:
                            if (IsAutoSyncNc == (int)NCAutoSync.手动生成应付单 || IsAutoSyncNc == (int)NCAutoSync.自动生成应付单上传影像)
                            {
                                batchNo = PublicFuction.CNullToStr(r["BillNo"]);
                            }
                            else
                            {
                                batchNo = "DBRKD" + strCode;
                            }
                            digest = "【调拨入库单（mimerel）】从" + PublicFuction.CNullToStr(r["MoveInFinanceCompany"]) + "+" + PublicFuction.CNullToStr(r["MoveInNCProjectName"]) + "+调拨物资入+" + PublicFuction.CNullToStr(r["FinanceCompany"])
                                + "+" + PublicFuction.CNullToStr(r["NCProjectName"]) + "+" + PublicFuction.CNullToStr(r["BillNo"]);
                            break;
                        default:
                            break;
                    }

                    // Each row adds one PayableBillBodyBz element, in the order of drs.
                    billDetailXml += GetBodyXML(r, digest, BillType);
                    if (BillType == (int)NCBillType.出库 || BillType == (int)NCBillType.调整出库)
                    {
                        // Rounding each row before adding keeps the header equal to the F2 line
                        // amounts. For example, two rows of 10.004 add 10.00 twice, giving 20.00,
                        // where rounding the exact total would give 20.01.
                        TotalPrice += PublicFuction.CNullToDec(PublicFuction.CNullToDec(r["NoTaxAmount"]).ToString("F2"));
                    }
                    else if ((BillType == (int)NCBillType.调拨入库 || BillType == (int)NCBillType.调拨出库) && PublicFuction.CNullToStr(r["AdjustAllotReasonCode"]) == "1")
                    {
                        // Transfers with reason 1 are priced with tax: NoTaxAmount × (1 +
                        // rate/100). For example, 100.00 at "13%" gives 113.00. The rate is read
                        // as a whole number, so a rate such as "6.5%" does not convert cleanly.
                        // This must stay the same as the sum in GetBodyXML.
                        TotalPrice += PublicFuction.CNullToDec((PublicFuction.CNullToDec(r["NoTaxAmount"]) + PublicFuction.CNullToDec(r["NoTaxAmount"]) / 100 * PublicFuction.CNullToInt(PublicFuction.CNullToStr(r["TaxRate"]).Replace("%", ""))).ToString("F2"));
                    }
                    else if ((BillType == (int)NCBillType.调拨入库 || BillType == (int)NCBillType.调拨出库) && PublicFuction.CNullToStr(r["AdjustAllotReasonCode"]) == "2")
                    {
                        // Reason code 2 transfers use NoTaxAmount without tax. A transfer whose
                        // reason code is neither 1 nor 2 falls through to the Balance branch
                        // below.
                        TotalPrice += PublicFuction.CNullToDec(PublicFuction.CNullToDec(r["NoTaxAmount"]).ToString("F2"));
                    }
                    else
                    { 
                        // 入库, 调整入库 and transfers with any other reason code are summed from
                        // Balance.
                        TotalPrice += PublicFuction.CNullToDec(PublicFuction.CNullToDec(r["Balance"]).ToString("F2"));
                    }
                    if (PublicFuction.CNullToStr(r["BillDetailIDs"]).Length > 0)
                    {
                        // Each BillDetailIDs value is itself a comma list, so joining with commas
                        // gives one flat list; for example, "11,12" and "15" give "11,12,15".
                        billDetailIDs += PublicFuction.CNullToStr(r["BillDetailIDs"]) + ",";
                    }
                }

                // Removes the trailing comma. Rows with empty BillDetailIDs add nothing.
                if (billDetailIDs.Length > 0)
                { 
                    billDetailIDs=billDetailIDs.Substring(0, billDetailIDs.Length - 1);
                }

                // Manual pushes are throttled per detail row. Rows pushed less than secondsLimit
                // seconds ago (parameter 30502020/36, at least 1) block the whole call. Otherwise
                // the rows are stamped in the same batch. Automatic runs rely on the 60-minute
                // guard in batchSubmit instead.
                if (!isAutoSubmit)
                {
                    // The parameter is read twice. A value of 1 or less, including an unset one
                    // that converts to 0, becomes 1, so 30 stays 30 while 0 or -5 becomes 1.
                    int secondsLimit = PublicFuction.CNullToInt(new SystemParamValue().getParamValue("30502020", "36")) > 1 ? PublicFuction.CNullToInt(new SystemParamValue().getParamValue("30502020", "36")) : 1;
                    string sql = "";
                    if (BillType == (int)NCBillType.调整出库)
                    {
                        // A null NCSyncTime counts as one day ago, so a detail that was never
                        // pushed does not block. Returns are checked in
                        // SH_Material_Returned_Detail, because their BillDetailIDs come from that
                        // table.
                        sql = @"IF EXISTS (SELECT 1 FROM SH_Material_Returned_Detail WHERE DATEADD(SECOND," + secondsLimit + ",ISNULL(NCSyncTime,GETDATE()-1)) > GETDATE() AND ID IN (" + billDetailIDs + @"))
                                BEGIN
                                    SELECT - 1
                                END
                                ELSE
                                BEGIN
                                    UPDATE SH_Material_Returned_Detail SET NCSyncTime = GETDATE() WHERE ID IN (" + billDetailIDs + @")
                                    SELECT 1
                                END";
                    }
                    else
                    {
                        // The test compares NCSyncTime plus secondsLimit with now. With a limit of
                        // 30, a row stamped 20 seconds ago still blocks, and at 31 seconds it
                        // passes.
                        sql = @"IF EXISTS (SELECT 1 FROM SH_StoreHouseBillDetail WHERE DATEADD(SECOND," + secondsLimit + ",ISNULL(NCSyncTime,GETDATE()-1)) > GETDATE() AND ID IN (" + billDetailIDs + @"))
                                BEGIN
                                    SELECT - 1
                                END
                                ELSE
                                BEGIN
                                    UPDATE SH_StoreHouseBillDetail SET NCSyncTime = GETDATE() WHERE ID IN (" + billDetailIDs + @")
                                    SELECT 1
                                END";
                    }


                    DataTable dtCheck = new DataTable();
                    // A -1 returns before any status change, so the bills keep their NCSyncStatus
                    // and can be pushed again once the window has passed.
                    BelleRia.DataSource.Query(sql, null, dtCheck);
                    if (dtCheck != null && dtCheck.Rows.Count > 0)
                    {
                        if (PublicFuction.CNullToInt(dtCheck.Rows[0][0]) < 0)
                        {
                            output.SuccessCode = "0";
                            output.Message = "存在推送中的数据，请稍后重试!";
                            return output;
                        }
                    }
                }

                // The header is built after the loop, because it needs the finished total and push
                // number.
                billXml = GetHeadXML(drs[0], TotalPrice, BillType, batchNo);

                // XmlData stays on the instance and is copied into the log, so the exact envelope
                // that was sent can be read back from SH_NCSyncLog.
                XmlData = FormatXmlData(billXml, billDetailXml);
                SH_NCSyncLog log = new SH_NCSyncLog();
                log.BillID = 0;
                log.BillNo = "";
                log.PushBillNo = batchNo;
                // The store, like the header's company, comes from the first row.
                log.StoreHouseID = PublicFuction.CNullToInt64(drs[0]["StoreHouseID"]);
                log.BillType = BillType;
                // BillTypeName is the enum member name. InsertLog stores that name, and
                // NCGetBillURL later switches on it.
                log.BillTypeName = Enum.GetName(typeof(NCBillType), BillType);
                log.BillDetailIDs = billDetailIDs;
                log.XMLData = XmlData;
                log.URL = PostUrl;
                log.IsAutoSyncNc = IsAutoSyncNc;
                // SubmitToNC logs and writes back before it returns, and BillSubmit passes its
                // result through unchanged.
                output = SubmitToNC(XmlData, log);
            }
            return output;
        }

        /// <summary>
        /// Builds the inner elements of PayableBillHeaderBz. bbje and ybje both carry the same
        /// two-decimal total, filldate is today's local date in yyyy-MM-dd, and bustype is the
        /// NCBillType member name for the numeric type. zyx1 to zyx3, note and barcode are sent
        /// empty.
        /// </summary>
        private string GetHeadXML(DataRow dr, decimal TotalPrice, int BillType, string PushBillNo)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<billcode>" + PushBillNo + "</billcode>");
            sb.Append("<corp>" + PublicFuction.CNullToStr(dr["FinanceCompany"]) + "</corp>");
            sb.Append("<bbje>" + TotalPrice.ToString("F2") + "</bbje>");
            sb.Append("<ybje>" + TotalPrice.ToString("F2") + "</ybje>");
            // filldate is the push day, not the date of any bill in the group.
            sb.Append("<filldate>" + DateTime.Now.ToString("yyyy-MM-dd") + "</filldate>");
            sb.Append("<fromsys>xsc</fromsys>");
            sb.Append("<bustype>" + Enum.GetName(typeof(NCBillType), BillType) + "</bustype>");
            sb.Append("<note></note>");
            sb.Append("<barcode></barcode>");
            sb.Append("<zyx1></zyx1>");
            sb.Append("<zyx2></zyx2>");
            sb.Append("<zyx3></zyx3>");
            return sb.ToString();
        }

        /// <summary>
        /// Builds one PayableBillBodyBz element for a row. Free text that can contain XML-special
        /// characters (digest, supplier, project, department name, store name) goes through
        /// XmlText, while codes and numbers are inserted as they are. For a given row, ybje, bbje,
        /// dfybje and dfbbje always carry the same value.
        /// </summary>
        private string GetBodyXML(DataRow dr, string digest, int BillType)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<PayableBillBodyBz>");
            sb.Append("<digest>" + XmlText(digest) + "</digest>");
            sb.Append("<supplier>" + XmlText(dr["Supplier"]) + "</supplier>");
            sb.Append("<contractno></contractno>");
            sb.Append("<currency>CNY</currency>");
            sb.Append("<paytype></paytype>");
            // The line amounts follow the same rules as the TotalPrice sum in BillSubmit. Changing
            // one without the other puts the header out of balance.
            if (BillType == (int)NCBillType.出库 || BillType == (int)NCBillType.调整出库)
            {
                 // For 出库 and 调整出库 lines the amount is NoTaxAmount, the same value sent below as
                 // dfybwsje.
                 sb.Append("<ybje>" + PublicFuction.CNullToDec(dr["NoTaxAmount"]).ToString("F2") + "</ybje>");
                 sb.Append("<bbje>" + PublicFuction.CNullToDec(dr["NoTaxAmount"]).ToString("F2") + "</bbje>");
                 sb.Append("<dfybje>" + PublicFuction.CNullToDec(dr["NoTaxAmount"]).ToString("F2") + "</dfybje>");
                 sb.Append("<dfbbje>" + PublicFuction.CNullToDec(dr["NoTaxAmount"]).ToString("F2") + "</dfbbje>");
            }
            else if ((BillType == (int)NCBillType.调拨入库 || BillType == (int)NCBillType.调拨出库) && PublicFuction.CNullToStr(dr["AdjustAllotReasonCode"]) == "1")
            {
                // The same tax formula is repeated in all four elements, so a change to it has to
                // be made in all four and in the matching TotalPrice branch of BillSubmit.
                sb.Append("<ybje>" + PublicFuction.CNullToDec(PublicFuction.CNullToDec(PublicFuction.CNullToDec(dr["NoTaxAmount"]) + PublicFuction.CNullToDec(dr["NoTaxAmount"]) / 100 * PublicFuction.CNullToInt(PublicFuction.CNullToStr(dr["TaxRate"]).Replace("%", ""))).ToString("F2")) + "</ybje>");
                sb.Append("<bbje>" + PublicFuction.CNullToDec(PublicFuction.CNullToDec(PublicFuction.CNullToDec(dr["NoTaxAmount"]) + PublicFuction.CNullToDec(dr["NoTaxAmount"]) / 100 * PublicFuction.CNullToInt(PublicFuction.CNullToStr(dr["TaxRate"]).Replace("%", ""))).ToString("F2")) + "</bbje>");
                sb.Append("<dfybje>" + PublicFuction.CNullToDec(PublicFuction.CNullToDec(PublicFuction.CNullToDec(dr["NoTaxAmount"]) + PublicFuction.CNullToDec(dr["NoTaxAmount"]) / 100 * PublicFuction.CNullToInt(PublicFuction.CNullToStr(dr["TaxRate"]).Replace("%", ""))).ToString("F2")) + "</dfybje>");
                sb.Append("<dfbbje>" + PublicFuction.CNullToDec(PublicFuction.CNullToDec(PublicFuction.CNullToDec(dr["NoTaxAmount"]) + PublicFuction.CNullToDec(dr["NoTaxAmount"]) / 100 * PublicFuction.CNullToInt(PublicFuction.CNullToStr(dr["TaxRate"]).Replace("%", ""))).ToString("F2")) + "</dfbbje>");
            }
            else if ((BillType == (int)NCBillType.调拨入库 || BillType == (int)NCBillType.调拨出库) && PublicFuction.CNullToStr(dr["AdjustAllotReasonCode"]) == "2")
            {
                 sb.Append("<ybje>" + PublicFuction.CNullToDec(dr["NoTaxAmount"]).ToString("F2") + "</ybje>");
                 sb.Append("<bbje>" + PublicFuction.CNullToDec(dr["NoTaxAmount"]).ToString("F2") + "</bbje>");
                 sb.Append("<dfybje>" + PublicFuction.CNullToDec(dr["NoTaxAmount"]).ToString("F2") + "</dfybje>");
                 sb.Append("<dfbbje>" + PublicFuction.CNullToDec(dr["NoTaxAmount"]).ToString("F2") + "</dfbbje>");
            }
            else
            {
                 // Other types send Balance, so for 入库 lines the line amount and the tax-exclusive
                 // dfybwsje can differ.
                 sb.Append("<ybje>" + PublicFuction.CNullToDec(dr["Balance"]).ToString("F2") + "</ybje>");
                 sb.Append("<bbje>" + PublicFuction.CNullToDec(dr["Balance"]).ToString("F2") + "</bbje>");
                 sb.Append("<dfybje>" + PublicFuction.CNullToDec(dr["Balance"]).ToString("F2") + "</dfybje>");
                 sb.Append("<dfbbje>" + PublicFuction.CNullToDec(dr["Balance"]).ToString("F2") + "</dfbbje>");
            }

            sb.Append("<szxm></szxm>");
            // refguid carries the row's PushBillNo column from the procedure, not the batchNo
            // built in BillSubmit.
            sb.Append("<refguid>" + PublicFuction.CNullToStr(dr["PushBillNo"]) + "</refguid>");
            sb.Append("<group></group>");
            sb.Append("<internalcustomers></internalcustomers>");
            sb.Append("<datatype></datatype>");
            sb.Append("<project>" + XmlText(dr["NCProjectName"]) + "</project>");
            // For 出库 and 调整出库 a CostDeparmetID, when present, is sent as the department and the
            // escaped name is used only otherwise. All other types always send the name.
            if (BillType == (int)NCBillType.出库 || BillType == (int)NCBillType.调整出库)
            {
                if (PublicFuction.CNullToStr(dr["CostDeparmetID"]).Length > 0)
                {
                    sb.Append("<dept>" + PublicFuction.CNullToStr(dr["CostDeparmetID"]) + "</dept>");
                }
                else
                { 
                    sb.Append("<dept>" + XmlText(dr["CostDeparmetName"]) + "</dept>");
                }
            }
            else
            { 
                sb.Append("<dept>" + XmlText(dr["CostDeparmetName"]) + "</dept>");
            }          
            sb.Append("<subject></subject>");
            // The tax-exclusive amount is always NoTaxAmount, even when the line amount above
            // includes tax or uses Balance.
            sb.Append("<dfybwsje>" + PublicFuction.CNullToDec(dr["NoTaxAmount"]).ToString("F2") + "</dfybwsje>");
            sb.Append("<jfbbwsje></jfbbwsje>");
            sb.Append("<bbhl>1</bbhl>");
            // The rate is sent with the percent sign removed; for example, "13%" becomes "13".
            sb.Append("<taxrate>" + PublicFuction.CNullToStr(dr["TaxRate"]).Replace("%", "") + "</taxrate>");
            sb.Append("<dfybsj></dfybsj>");
            sb.Append("<dfbbsj></dfbbsj>");
            // zdy1 carries the row's own BillNo, while zdy18, for the two inbound types, carries
            // the PushBillNo that was stamped on the details.
            sb.Append("<zdy1>" + PublicFuction.CNullToStr(dr["BillNo"]) + "</zdy1>");
            sb.Append("<zdy2>" + PublicFuction.CNullToStr(dr["NCBusinessClass"]) + "</zdy2>");
            sb.Append("<zdy3>" + PublicFuction.CNullToStr(dr["NCBusinessDetail"]) + "</zdy3>");
            sb.Append("<zdy4>" + PublicFuction.CNullToStr(dr["NCUsage"]) + "</zdy4>");
            sb.Append("<zdy5>" + XmlText(dr["StoreHouseName"]) + "</zdy5>");
            sb.Append("<zdy6>" + PublicFuction.CNullToStr(dr["NCServiceClass"]) + "</zdy6>");
            sb.Append("<zdy7>" + PublicFuction.CNullToStr(dr["NCService"]) + "</zdy7>");
            sb.Append("<zdy8>" + PublicFuction.CNullToStr(dr["MaterialCategory"]) + "</zdy8>");
            sb.Append("<zdy9>" + PublicFuction.CNullToStr(dr["MoveInFinanceCompany"]) + "</zdy9>");
            sb.Append("<zdy10>" + PublicFuction.CNullToStr(dr["AdjustAllotReason"]) + "</zdy10>");
            sb.Append("<zdy11></zdy11>");
            sb.Append("<zdy12>" + PublicFuction.CNullToStr(dr["Zdy12"]) + "</zdy12>");
            sb.Append("<zdy13></zdy13>");
            sb.Append("<zdy14></zdy14>");
            sb.Append("<zdy15></zdy15>");
            sb.Append("<zdy16></zdy16>");
            sb.Append("<zdy17></zdy17>");
            if (BillType == (int)NCBillType.入库 || BillType == (int)NCBillType.调整入库)
            {
                sb.Append("<zdy18>" + PublicFuction.CNullToStr(dr["PushBillNo"]) + "</zdy18>");
            }
            else
            {
                sb.Append("<zdy18></zdy18>");
            }

            if (BillType == (int)NCBillType.调整入库)
            {
                string id = PublicFuction.CNullToStr(dr["BillID"]).ToString();
                // Reads the identifier stamped in submitCombine/submitSplit before the push. It
                // fails if BillDetailIDs is empty or matches no rows.
                string sql = @" select * from SH_StoreHouseBillDetail where id in ( " + PublicFuction.CNullToStr(dr["BillDetailIDs"]) + ")";
                DataTable dt = new DataTable();
                BelleRia.DataSource.Query(sql, null, dt);
                // Only the first row of the result is read, so zdy19 holds one identifier per body
                // line even when BillDetailIDs lists several details.
                sb.Append("<zdy19>" + PublicFuction.CNullToStr(dt.Rows[0]["NCUniqueIdentifier2"]) + "</zdy19>");
            }
            else
            {
                sb.Append("<zdy19></zdy19>");
            }

            sb.Append("<zdy20></zdy20>");
            sb.Append("</PayableBillBodyBz>");
            return sb.ToString();
        }

        /// <summary>
        /// SecurityElement.Escape replaces &lt;, &gt;, &amp;, double quote and apostrophe with
        /// their entities, so free text stays well-formed inside an element; for example, "A&amp;B"
        /// becomes "A&amp;amp;B". A null value passes through CNullToStr first.
        /// </summary>
        private static string XmlText(object value)
        {
            return System.Security.SecurityElement.Escape(PublicFuction.CNullToStr(value));
        }

        /// <summary>
        /// Wraps the header and body text in a SOAP 1.1 envelope for PushProjectPayableBillBz. The
        /// header goes inside PayableBillHeaderBz, and each body element follows it as a sibling
        /// inside the operation element.
        /// </summary>
        private string FormatXmlData(string BillXml, string DetailXml)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:pus=\"http://model/PushProjectPayableBillBzService\">");
            sb.Append("<soapenv:Header />");
            sb.Append("<soapenv:Body>");
            sb.Append("<pus:PushProjectPayableBillBz>");
            sb.Append("<PayableBillHeaderBz>");
            sb.Append(BillXml);
            sb.Append("</PayableBillHeaderBz>");
            sb.Append(DetailXml);
            sb.Append("</pus:PushProjectPayableBillBz>");
            sb.Append("</soapenv:Body>");
            sb.Append("</soapenv:Envelope>");
            return sb.ToString();
        }


        /// <summary>
        /// Performs the remote push for one prepared envelope and handles the status steps around
        /// it: mark as pushing, call, parse the reply, possibly push the return message, then log
        /// and write back. Errors from the status update, the call and the parsing become a failed
        /// result instead of an exception. SuccessCode ends as the service's success text, 0 on
        /// failure, or 901 when only the return push failed.
        /// </summary>
        private NCOutput SubmitToNC(string XmlData, SH_NCSyncLog e)
        {
            NCOutput output = new NCOutput();
            try
            {
                // The status is set to pushing before the SOAP call, so a crash during the call
                // leaves the bills at 7. Those bills drop out of the NCSyncStatus 0/6 selections
                // until something resets them.
                UpdateNCSyncStatusUpdating(e);
                // The reply text is returned as a string. A reply that is not XML and does not
                // contain the timeout word makes LoadXml throw, and the push is recorded as
                // failed.
                string s = Newsee.Interface.WebServiceSoap.XMLSoapWebService(PostUrl, XmlData);
                // The timeout is detected by the word 超时 in the reply or exception text. IndexOf >
                // 0 misses it when the word is at position 0, and then the reply is parsed as XML.
                if (s.IndexOf("超时") > 0)
                {
                    // The raw reply becomes the message. With ErrCode TimeOut, UpdateData sends
                    // the bills to status 8 instead of rolling them back.
                    output.SuccessCode = "0";
                    output.ErrCode = "TimeOut";
                    output.Message = s;
                }
                else
                {
                    XmlDocument xmldoc = new XmlDocument();
                    // A null XmlResolver stops the document from fetching external entities or
                    // DTDs that the reply refers to.
                    xmldoc.XmlResolver = null;
                    xmldoc.LoadXml(s);
                    // The reply must contain success, errcode and message nodes. A missing node
                    // throws here, and the catch records the push as failed.
                    output.SuccessCode = xmldoc.SelectSingleNode("//success").InnerText;
                    output.ErrCode = xmldoc.SelectSingleNode("//errcode").InnerText;
                    output.Message = xmldoc.SelectSingleNode("//message").InnerText;
                }

                // IsSuccess is the success text converted to int. The return push below runs only
                // when it is 1, while UpdateData treats only 0 as failure, so any other value is
                // written back through the success branches.
                e.IsSuccess = PublicFuction.CNullToInt(output.SuccessCode);
                e.ReturnData = s;
                // On success the message text is the finance bill number. UpdateData trims it
                // further for error code 1001.
                e.NCBillNo = output.Message;
                e.ReturnMessage = output.Message;
                e.ReturnErrorCode = output.ErrCode;

            }
            catch (Exception ex)
            {
                output.SuccessCode = "0";
                output.Message = "流程数据推送失败:" + ex.Message;
                // An exception text containing 超时 also counts as a timeout, with the same IndexOf
                // rule as the reply check, and the bills then go to status 8.
                if (ex.Message.IndexOf("超时") > 0)
                {
                    output.ErrCode = "TimeOut";
                    e.ReturnErrorCode = "TimeOut";
                }
                e.IsSuccess = 0;
                // This path does not set NCBillNo or ReturnMessage on the entity; only ReturnData
                // carries the exception text.
                e.ReturnData = ex.Message;
            }

            // The return message is pushed only after a successful bill push. If that step fails,
            // the result changes to code 901, but the log still records success.
            if (e.IsSuccess == 1)
            {
                //推送退回信息
                ReturnCode rc = SubmitReturnToNC(e.PushBillNo);
                if (rc.Code < 0)
                {
                    output.SuccessCode = "901";
                    output.Message = "单据同步成功，退回信息同步失败！失败原因：" + rc.Summary;
                }

            }

            // The log and the status write-back run in every case, including failure and timeout,
            // because InsertLog also calls UpdateData.
            InsertLog(e);

            return output;
        }

        /// <summary>
        /// Sends the newest pending return record for a push number to PostReturnUrl. Code is 100
        /// when there was nothing to send or the service accepted it, and -100 with a summary
        /// otherwise. SubmitToNC calls it after each successful push, and it is public for other
        /// callers.
        /// </summary>
        public ReturnCode SubmitReturnToNC(string BatchNo)
        {
            ReturnCode rk = new ReturnCode();
            // Code starts at 100, so when no record is pending the method reports success without
            // calling the service.
            rk.Code = 100;
            try
            {
                // Only the newest unpushed return record of type 2 for this push number is sent.
                // Older unpushed records stay unpushed.
                string sql = "SELECT TOP 1 * FROM System_NcReturnLog WITH(NOLOCK) WHERE IsPushed=0 AND DocNo=@DocNo AND BillType=@BillType ORDER BY ReTime DESC";

                DataTable dt = new DataTable();
                ParameterList para = new ParameterList();
                para.addParameter("@DocNo", System.Data.SqlDbType.VarChar, 0, BatchNo);
                para.addParameter("@BillType", System.Data.SqlDbType.VarChar, 0, "2");
                BelleRia.DataSource.Query(sql, para, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    var billu = new StringBuilder();
                    billu.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                    billu.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:ret=\"http://elralor.itf.nc/ReturnBillMessage\">");
                    billu.Append("<soapenv:Header />");
                    billu.Append("<soapenv:Body>");
                    billu.Append("<ret:saveRetutrnMsg>");
                    billu.Append("<returnMessageVO>");
                    // billtype takes the record's Type column, not its BillType column, and
                    // reReason takes StepReason. All values are inserted as they are stored.
                    billu.Append("<docno>" + PublicFuction.CNullToStr(dt.Rows[0]["DocNo"]) + "</docno>");
                    billu.Append("<billtype>" + PublicFuction.CNullToStr(dt.Rows[0]["Type"]) + "</billtype>");
                    billu.Append("<reDetails>" + PublicFuction.CNullToStr(dt.Rows[0]["ReDetails"]) + "</reDetails>");
                    billu.Append("<rePerson>" + PublicFuction.CNullToStr(dt.Rows[0]["RePerson"]) + "</rePerson>");
                    billu.Append("<reNature>" + PublicFuction.CNullToStr(dt.Rows[0]["ReNature"]) + "</reNature>");
                    billu.Append("<reTime>" + PublicFuction.CNullToStr(dt.Rows[0]["ReTime"]) + "</reTime>");
                    billu.Append("<reReason>" + PublicFuction.CNullToStr(dt.Rows[0]["StepReason"]) + "</reReason>");
                    billu.Append("</returnMessageVO>");
                    billu.Append("</ret:saveRetutrnMsg>");
                    billu.Append("</soapenv:Body>");
                    billu.Append("</soapenv:Envelope>");

                    string s = Newsee.Interface.WebServiceSoap.XMLSoapWebService(PostReturnUrl, billu.ToString());
                    XmlDocument xmldoc = new XmlDocument();
                    xmldoc.XmlResolver = null;
                    xmldoc.LoadXml(s);
                    // The reply wraps a JSON string in a return element, and only its successful
                    // field is read, with 1 meaning accepted.
                    string returnJson = xmldoc.SelectSingleNode("//return").InnerText;

                    // Return text that is not valid JSON throws into the catch below, which flags
                    // the bills for a re-push.
                    NCReturnReturnMsgE output = JsonConvert.DeserializeObject<NCReturnReturnMsgE>(returnJson);
                    ParameterList batchPara = new ParameterList();
                    batchPara.addParameter("@BatchNo", System.Data.SqlDbType.VarChar, 0, PublicFuction.CNullToStr(BatchNo));
                    // On success the log is marked pushed and the re-push flag is cleared. Any
                    // failure, including an exception, sets RepushNCReturnFlag=1 on both bill
                    // tables for this push number, so it can be retried.
                    if (output.successful == 1)
                    {
                        // The log row is addressed by its own ID, while the flag reset covers
                        // every bill in both tables that carries this push number.
                        string sql11 = @"UPDATE System_NcReturnLog SET IsPushed=1,UpdateTime=GETDATE() WHERE ID=" + PublicFuction.CNullToInt64(dt.Rows[0]["ID"]);
                        sql11 += " UPDATE SH_StoreHouseBill SET RepushNCReturnFlag=0 WHERE PushNCBillNo=@BatchNo";
                        sql11 += " UPDATE SH_Material_Returned SET RepushNCReturnFlag=0 WHERE PushNCBillNo=@BatchNo";

                        BelleRia.DataSource.Execute(sql11, batchPara);
                    }
                    else
                    {
                        string sql22 = @"UPDATE SH_StoreHouseBill SET RepushNCReturnFlag=1 WHERE PushNCBillNo=@BatchNo";
                        sql22 += " UPDATE SH_Material_Returned SET RepushNCReturnFlag=1 WHERE PushNCBillNo=@BatchNo";

                        BelleRia.DataSource.Execute(sql22, batchPara);

                        rk.Code = -100;
                        rk.Summary = "推送回退信息失败！";
                    }
                }
            }
            catch (Exception ex)
            {
                // The catch sets the same re-push flags as a rejected reply, so an exception and a
                // refusal leave the bills in the same state.
                string sql2 = @"UPDATE SH_StoreHouseBill SET RepushNCReturnFlag=1 WHERE PushNCBillNo=@BatchNo";
                sql2 += " UPDATE SH_Material_Returned SET RepushNCReturnFlag=1 WHERE PushNCBillNo=@BatchNo";

                ParameterList errorPara = new ParameterList();
                errorPara.addParameter("@BatchNo", System.Data.SqlDbType.VarChar, 0, PublicFuction.CNullToStr(BatchNo));
                BelleRia.DataSource.Execute(sql2, errorPara);

                rk.Code = -100;
                rk.Summary = ex.Message;
            }

            return rk;
        }

        /// <summary>
        /// 记录日志
        /// </summary>
        /// <param name="e">实体</param>
        static void InsertLog(SH_NCSyncLog e)
        {
            // Writes one SH_NCSyncLog row for the push and then updates the bill status. BillID
            // and BillNo are always stored as 0 and empty string whatever the entity carries. Rows
            // from a combined push are tied together only by PushBillNo and BillDetailIDs.
            // CreateUserID 0 is stored as 1.
            string sql = @"INSERT INTO SH_NCSyncLog(BillID,BillDetailIDs,StoreHouseID,BillNo, PushBillNo, BillType, URL, XMLData, ReturnData, IsSuccess, ReturnMessage, ReturnErrorCode, CreateUserID, CreateTime)
                                VALUES (@BillID,@BillDetailIDs, @StoreHouseID, @BillNo, @PushBillNo, @BillType, @URL, @XMLData, @ReturnData, @IsSuccess, @ReturnMessage, @ReturnErrorCode, @CreateUserID, @CreateTime) ";
            ParameterList para = new ParameterList();
            para.addParameter("@BillID", System.Data.SqlDbType.BigInt, 8, 0);
            para.addParameter("@BillDetailIDs", System.Data.SqlDbType.VarChar, 0, e.BillDetailIDs);
            para.addParameter("@StoreHouseID", System.Data.SqlDbType.BigInt, 8, e.StoreHouseID);
            para.addParameter("@BillNo", System.Data.SqlDbType.VarChar, 50, "");
            para.addParameter("@PushBillNo", System.Data.SqlDbType.VarChar, 50, e.PushBillNo);
            // The log stores the type name, not the number, under BillType, and NCGetBillURL reads
            // it back by that name.
            para.addParameter("@BillType", System.Data.SqlDbType.VarChar, 50, e.BillTypeName);
            para.addParameter("@URL", System.Data.SqlDbType.VarChar, 500, e.URL);
            para.addParameter("@XMLData", System.Data.SqlDbType.NText, 0, e.XMLData);
            para.addParameter("@ReturnData", System.Data.SqlDbType.VarChar, 0, e.ReturnData);
            para.addParameter("@IsSuccess", System.Data.SqlDbType.Int, 2, e.IsSuccess);
            para.addParameter("@ReturnMessage", System.Data.SqlDbType.VarChar, 0, e.ReturnMessage);
            para.addParameter("@ReturnErrorCode", System.Data.SqlDbType.VarChar, 0, e.ReturnErrorCode);
            para.addParameter("@CreateUserID", System.Data.SqlDbType.BigInt, 8, e.CreateUserID == 0 ? 1 : e.CreateUserID);
            // CreateTime is sent as DateTime.Now.ToString() text, so its format follows the
            // current culture of the server process.
            para.addParameter("@CreateTime", System.Data.SqlDbType.VarChar, 50, System.DateTime.Now.ToString());
            BelleRia.DataSource.Execute(sql, para);
            // UpdateData runs after the insert, so the log row is written before the status
            // write-back starts.
            UpdateData(e);
        }

        static void UpdateData(SH_NCSyncLog e)
        {
            string sql = string.Empty;

            // Status written back to the parent bills: 8 on timeout, the saved OldNCSyncStatus on
            // failure, and 3 or 4 on success depending on the sync mode. Status 3 with
            // FSUploadStatus 2 marks the bills that submitFs later picks up for the attachment
            // upload. The timeout check must come before IsSuccess, because a timeout also sets
            // IsSuccess to 0 and would otherwise roll the status back.
            if ((int)NCBillType.调整出库 == e.BillType)
            {
                sql = "";
                if (e.ReturnErrorCode == "TimeOut")
                {
                    sql += " UPDATE a SET a.NCSyncStatus=8 FROM SH_Material_Returned a LEFT JOIN SH_Material_Returned_Detail b ON b.ReturnedID = a.ID WHERE b.ID IN (" + e.BillDetailIDs + ")";
                }
                else if (e.IsSuccess == 0)
                {
                    sql += " UPDATE a SET a.NCSyncStatus=a.OldNCSyncStatus FROM SH_Material_Returned a LEFT JOIN SH_Material_Returned_Detail b ON b.ReturnedID = a.ID WHERE b.ID IN (" + e.BillDetailIDs + ")";
                }
                else if (e.IsAutoSyncNc == (int)NCAutoSync.自动生成凭证上传影像生成回单 || e.IsAutoSyncNc == (int)NCAutoSync.自动生成应付单上传影像)
                {
                    // On success the detail rows get NCSyncStatus 1 and the finance number, and
                    // the parent gets 3 or 4. IsCanSync reads the parent's value, not the
                    // detail's.
                    sql += " UPDATE SH_Material_Returned_Detail SET NCSyncStatus=1,NCBillNo=@NCBillNo WHERE ID IN (" + e.BillDetailIDs + ") \r\n";
                    sql += " UPDATE a SET a.NCSyncStatus=3,a.FSUploadStatus=2,a.NCBillNo=@NCBillNo,a.PushNCBillNo=@PushNCBillNo FROM SH_Material_Returned a LEFT JOIN SH_Material_Returned_Detail b ON b.ReturnedID = a.ID WHERE b.ID IN (" + e.BillDetailIDs + ")";
                }
                else
                {
                    sql += " UPDATE SH_Material_Returned_Detail SET NCSyncStatus=1,NCBillNo=@NCBillNo WHERE ID IN (" + e.BillDetailIDs + ") \r\n";
                    sql += " UPDATE a SET a.NCSyncStatus=4,a.NCBillNo=@NCBillNo,a.PushNCBillNo=@PushNCBillNo FROM SH_Material_Returned a LEFT JOIN SH_Material_Returned_Detail b ON b.ReturnedID = a.ID WHERE b.ID IN (" + e.BillDetailIDs + ")";
                }
            }
            else
            {
                sql = "";
                if (e.ReturnErrorCode == "TimeOut")
                {
                    // The branches for storehouse bills mirror those for returns above, joined
                    // through StoreHouseBillID instead of ReturnedID.
                    sql += " UPDATE a SET a.NCSyncStatus=8 FROM SH_StoreHouseBill a LEFT JOIN SH_StoreHouseBillDetail b ON b.StoreHouseBillID = a.ID WHERE b.ID IN (" + e.BillDetailIDs + ")";
                }
                else if (e.IsSuccess == 0)
                {
                    sql += " UPDATE a SET a.NCSyncStatus=a.OldNCSyncStatus FROM SH_StoreHouseBill a LEFT JOIN SH_StoreHouseBillDetail b ON b.StoreHouseBillID = a.ID WHERE b.ID IN (" + e.BillDetailIDs + ")";
                }
                else if (e.IsAutoSyncNc == (int)NCAutoSync.自动生成凭证上传影像生成回单 || e.IsAutoSyncNc == (int)NCAutoSync.自动生成应付单上传影像)
                {
                    sql += " UPDATE SH_StoreHouseBillDetail SET NCSyncStatus=1,NCBillNo=@NCBillNo WHERE ID IN (" + e.BillDetailIDs + ") \r\n";
                    sql += " UPDATE a SET a.NCSyncStatus=3,a.FSUploadStatus=2,a.NCBillNo=@NCBillNo,a.PushNCBillNo=@PushNCBillNo FROM SH_StoreHouseBill a LEFT JOIN SH_StoreHouseBillDetail b ON b.StoreHouseBillID = a.ID WHERE b.ID IN (" + e.BillDetailIDs + ")";
                }
                else
                {
                    sql += " UPDATE SH_StoreHouseBillDetail SET NCSyncStatus=1,NCBillNo=@NCBillNo WHERE ID IN (" + e.BillDetailIDs + ") \r\n";
                    sql += " UPDATE a SET a.NCSyncStatus=4,a.NCBillNo=@NCBillNo,a.PushNCBillNo=@PushNCBillNo FROM SH_StoreHouseBill a LEFT JOIN SH_StoreHouseBillDetail b ON b.StoreHouseBillID = a.ID WHERE b.ID IN (" + e.BillDetailIDs + ")";
                }
            }

            string ncBillNo = e.NCBillNo;
            // With error code 1001 the message text carries an existing payable bill number, and
            // only that number is stored as NCBillNo. Any other code keeps the whole message,
            // which SubmitToNC copied into NCBillNo.
            if (e.ReturnErrorCode == "1001")
            {
                try
                {
                    int index = ncBillNo.IndexOf("应付单【");
                    // Takes the 12 characters after the 4-character marker and drops a closing
                    // bracket, so a shorter number still ends up clean. If the marker is missing,
                    // IndexOf gives -1, so the cut starts at character 3; a message too short for
                    // the cut throws, is swallowed, and leaves NCBillNo as the whole message.
                    ncBillNo = ncBillNo.Substring(index + 4, 12).Replace("】", "");
                    e.NCBillNo = ncBillNo;
                }
                catch (Exception ex)
                {
                    
                }
            }
            ParameterList para = new ParameterList();
            // NCBillNo is the whole message, or the trimmed number for error 1001. PushNCBillNo is
            // the batch number built in BillSubmit.
            para.addParameter("@NCBillNo", System.Data.SqlDbType.VarChar, 200, e.NCBillNo);
            para.addParameter("@PushNCBillNo", System.Data.SqlDbType.VarChar, 200, e.PushBillNo);
            BelleRia.DataSource.Execute(sql, para);
        }

        /// <summary>
        /// Runs before the remote call. The parameter list is empty because the detail IDs are
        /// placed in the statement text.
        /// </summary>
        static void UpdateNCSyncStatusUpdating(SH_NCSyncLog e)
        {
            string sql = string.Empty;

            if ((int)NCBillType.调整出库 == e.BillType)
            {
                // Saves the current status in OldNCSyncStatus before setting 7 (pushing), so that
                // a failed push can restore it in UpdateData. Calling this twice without
                // UpdateData in between would overwrite the saved value with 7.
                sql += " UPDATE a SET a.OldNCSyncStatus=a.NCSyncStatus,a.NCSyncStatus=7,a.UpdateDate=GETDATE() FROM SH_Material_Returned a LEFT JOIN SH_Material_Returned_Detail b ON b.ReturnedID = a.ID WHERE b.ID IN (" + e.BillDetailIDs + ")";
            }
            else
            {
                sql += " UPDATE a SET a.OldNCSyncStatus=a.NCSyncStatus,a.NCSyncStatus=7,a.UpdateDate=GETDATE() FROM SH_StoreHouseBill a LEFT JOIN SH_StoreHouseBillDetail b ON b.StoreHouseBillID = a.ID WHERE b.ID IN (" + e.BillDetailIDs + ")";
            }
            ParameterList para = new ParameterList();
            BelleRia.DataSource.Execute(sql, para);
        }

        /// <summary>
        /// 更新文件上传标记和上传时间
        /// </summary>
        /// <param name="BatchNo"></param>
        public void UpdateFileUploadTime(string BatchNo)
        {
            // Status 5 moves to 6 on upload, which puts the bill back into the NCSyncStatus 0/6
            // push queries. FUploadTimeF keeps the first upload time; FUploadTimeL always takes
            // the latest.
            string sql = @"UPDATE SH_StoreHouseBill SET NCSyncStatus=CASE WHEN NCSyncStatus=5 THEN 6 ELSE NCSyncStatus END,FUploadTimeF=ISNULL(FUploadTimeF,GETDATE()),FUploadTimeL=GETDATE()  WHERE BillNo=@BatchNo
                                UPDATE SH_Material_Returned SET NCSyncStatus=CASE WHEN NCSyncStatus=5 THEN 6 ELSE NCSyncStatus END,FUploadTimeF=ISNULL(FUploadTimeF,GETDATE()),FUploadTimeL=GETDATE() WHERE ReturnBillNo=@BatchNo
                            ";
            // One number is matched against BillNo on storehouse bills and against ReturnBillNo on
            // returns, so one call updates whichever table holds the document.
            ParameterList para = new ParameterList();
            para.addParameter("@BatchNo", System.Data.SqlDbType.VarChar, 0, BatchNo);
            BelleRia.DataSource.Execute(sql, para);
        }

        /// <summary>
        /// 更新文件上传标记为上传成功
        /// </summary>
        /// <param name="PushNCBillNo"></param>
        public ReturnCode uploadSuccess(string PushNCBillNo)
        {
            ReturnCode rk = new ReturnCode();
            string sql = @"UPDATE SH_StoreHouseBill SET FSUploadStatus=1  WHERE PushNCBillNo=@PushNCBillNo
                              UPDATE SH_Material_Returned SET FSUploadStatus=1  WHERE PushNCBillNo=@PushNCBillNo
                            ";
            ParameterList para = new ParameterList();
            para.addParameter("@PushNCBillNo", System.Data.SqlDbType.VarChar, 0, PushNCBillNo);
            rk = BelleRia.DataSource.Execute(sql, para);
            return rk;
        }

        /// <summary>
        /// Returns every return record for the document, newest first, with two display columns
        /// added. StepReasonName is looked up in parameter type 1020200011 and is null when nothing
        /// matches. ReNatureName shows one label when ReNature is '1' and the other label for any
        /// other value, including null.
        /// </summary>
        public DataTable getNCReturnLog(string BillType, string DocNo)
        {
            DataTable dt = new DataTable();
            string sql = @"SELECT sp.ParamValueName AS StepReasonName,CASE a.ReNature WHEN '1' THEN '关键信息错误' ELSE '非关键信息错误' END AS ReNatureName,a.* 
                                    FROM System_NcReturnLog a WITH(NOLOCK)   
                                    LEFT JOIN dbo.System_ParamValue sp WITH(NOLOCK) ON a.StepReason = sp.ParamValueID AND sp.ParamTypeID='1020200011'
                                WHERE a.BillType=@BillType AND a.DocNo=@DocNo ORDER BY a.ReTime DESC ";
            ParameterList para = new ParameterList();
            para.addParameter("@BillType", System.Data.SqlDbType.VarChar, 0, BillType);
            para.addParameter("@DocNo", System.Data.SqlDbType.VarChar, 0, DocNo);
            BelleRia.DataSource.Query(sql, para, dt);
            return dt;
        }

        #region 定时任务推送管理后台

        /// <summary>
        /// Finds the latest push log for the push number. The detail IDs resolve the bill;
        /// otherwise the BillID from the log is used when it is above 0. The result is a view link
        /// signed in as the account in parameter (30502007, 8).
        /// </summary>
        public ReturnCode NCGetBillURL(string dcno)
        {
            ReturnCode rk = new ReturnCode();
            string NCAccount = PublicFuction.CNullToStr(new SystemParamValue().getParamValue("30502007", "8"));

            // The batch reads the newest log row for the push number and the user for the
            // configured account. The detail IDs are split through dbo.f_splitstr and matched on
            // its F1 column. Either name of the return type takes the SH_Material_Returned_Detail
            // lookup, where ReturnedID is the bill ID. With no matching log, and no positive
            // BillID, the batch returns no rows and the not-found result follows.
            string sql = @"DECLARE @BillID BIGINT,@DetailIDs VARCHAR(MAX),@BillType VARCHAR(20),@UserID BIGINT
                            SELECT TOP 1 @BillID=BillID,@DetailIDs=BillDetailIDs,@BillType=BillType FROM SH_NCSyncLog WITH(NOLOCK) WHERE PushBillNo=@dcno ORDER BY ID DESC
                            SELECT @UserID=UserID FROM System_Users WITH(NOLOCK) WHERE Account=@NCAccount

                            IF @BillType IN ('出库调整单','调整出库')
                            BEGIN
	                            SELECT TOP 1 @UserID AS UserID,@BillType AS BillType,ReturnedID AS BillID FROM SH_Material_Returned_Detail WITH(NOLOCK) WHERE ID IN 
	                            (SELECT F1 FROM dbo.f_splitstr(@DetailIDs,','))
                                UNION ALL 
								SELECT TOP 1 @UserID AS UserID,@BillType AS BillType,@BillID AS BillID WHERE  ISNULL(@BillID,0) > 0
                            END
                            ELSE
                            BEGIN
	                            SELECT TOP 1 @UserID AS UserID,@BillType AS BillType,StoreHouseBillID AS BillID FROM SH_StoreHouseBillDetail WITH(NOLOCK) WHERE ID IN 
                                (SELECT F1 FROM dbo.f_splitstr(@DetailIDs,','))
                                UNION ALL 
								SELECT TOP 1 @UserID AS UserID,@BillType AS BillType,@BillID AS BillID WHERE  ISNULL(@BillID,0) > 0
                            END 
                            ";

            ParameterList para = new ParameterList();
            para.addParameter("@dcno", System.Data.SqlDbType.VarChar, 0, dcno);
            para.addParameter("@NCAccount", System.Data.SqlDbType.VarChar, 0, NCAccount);

            DataTable dt = new DataTable();
            BelleRia.DataSource.Query(sql, para, dt);

            if (dt != null && dt.Rows.Count > 0)
            {
                rk.Code = 100;

                string url = "";
                // These names must match the values stored by InsertLog, which uses Enum.GetName
                // of NCBillType. Renaming an enum member breaks links for new logs.
                switch (PublicFuction.CNullToStr(dt.Rows[0]["BillType"]))
                {
                    case "入库":
                    case "物料入库单":
                        //物料入库单
                        url = "/StoreHouseManagement/MaterialStoreHouseBillDetail.aspx?func=view&ID=" + PublicFuction.CNullToInt64(dt.Rows[0]["BillID"]);
                        break;
                    case "调整入库":
                    case "入库调整单":
                        url = "/StoreHouseManagement/MaterialStoreHouseBillDetail.aspx?func=view&ID=" + PublicFuction.CNullToInt64(dt.Rows[0]["BillID"]);
                        break;
                    case "出库":
                    case "物料出库单":
                        //物料出库单
                        url = "/StoreHouseManagement/OutStoreHouseBillDetail.aspx?func=view&ID=" + PublicFuction.CNullToInt64(dt.Rows[0]["BillID"]);
                        break;
                    case "调整出库":
                    case "出库调整单":
                        url = "/StoreHouseManagement/MaterialBillReturnedDetail.aspx?func=view&ID=" + PublicFuction.CNullToInt64(dt.Rows[0]["BillID"]);
                        break;
                    case "调拨入库":
                    case "调拨入库单":
                        // Both transfer types open the same page in edit mode, while the other
                        // types use view mode.
                        url = "/StoreHouseManagement/MoveStoreHouseBillDetail.aspx?func=edit&ID=" + PublicFuction.CNullToInt64(dt.Rows[0]["BillID"]);
                        break;
                    case "调拨出库":
                    case "调拨出库单":
                        url = "/StoreHouseManagement/MoveStoreHouseBillDetail.aspx?func=edit&ID=" + PublicFuction.CNullToInt64(dt.Rows[0]["BillID"]);
                        break;
                    default:
                        rk.Code = -100;
                        rk.Summary = "单据类型[" + PublicFuction.CNullToStr(dt.Rows[0]["BillType"]) + "]不存在!";
                        break;
                }

                // When the configured account does not exist, @UserID stays null and converts to 0
                // here.
                long userID = PublicFuction.CNullToInt64(dt.Rows[0]["UserID"]);
                // This check comes after the type switch, so a missing account overrides an
                // unknown type error.
                if (userID == 0)
                {
                    rk.Code = -100;
                    rk.Summary = "账号：" + NCAccount + "，不存在，请配置参数（30502007，8）";
                    return rk;
                }
                var nwExID = getNWExID(userID);
                // The link is absolute: the site base from parameter (10000000, 143) is prefixed
                // to the relative page path.
                string ManageUrl = PublicFuction.CNullToStr(new SystemParamValue().getParamValue("10000000", "143"));
                // The ExID token is URL-encoded, because encoded output can contain characters
                // that are reserved in a query string.
                url = ManageUrl + url + "&NWExID=" + System.Web.HttpUtility.UrlEncode(nwExID);

                // With an unknown type, Code stays -100 but ReturnData still gets a link made of
                // the base, an empty page path and the token.
                rk.ReturnData = url;
            }
            else
            {
                rk.Code = -100;
                rk.Summary = "未找到相应单据!";
            }

            return rk;
        }

        /// <summary>
        /// The storage key is the user ID with "_mac" appended; for example, user 42 uses "42_mac".
        /// GetExID receives the same "mac" tag when a new token is needed.
        /// </summary>
        private string getNWExID(long UserID)
        {
            string UserIDMac = UserID.ToString() + "_mac";

            string nwsxrUrl = "";
            // Reuses the stored token for this user and key and refreshes its KeyTime. If none
            // exists, the empty string tells the code below to create and save a new one.
            string sql = @"IF EXISTS(SELECT NWExID FROM System_MobileTokenKey WITH(NOLOCK) WHERE UserID=@UserID AND UserIDMac=@key)
                            BEGIN
	                            UPDATE System_MobileTokenKey SET KeyTime=GETDATE() WHERE UserID=@UserID AND UserIDMac=@key
	                            SELECT NWExID FROM System_MobileTokenKey WHERE UserID=@UserID AND UserIDMac=@key
                            END
                            ELSE
                            BEGIN
	                            SELECT ''
                            END";
            ParameterList para = new ParameterList();
            // UserID is passed as VarChar and compared with the column through SQL Server's
            // implicit conversion.
            para.addParameter("@UserID", System.Data.SqlDbType.VarChar, 0, UserID);
            para.addParameter("@key", System.Data.SqlDbType.VarChar, 0, UserIDMac);
            DataTable dt = new DataTable();
            BelleRia.DataSource.Query(sql, para, dt);

            // Rows[0] exists in both branches of the batch, because the ELSE branch selects an
            // empty string.
            if (PublicFuction.CNullToStr(dt.Rows[0][0]).Length > 0)
            {
                nwsxrUrl = PublicFuction.CNullToStr(dt.Rows[0][0]);
            }
            else
            {
                nwsxrUrl = GetExID(UserID, "mac");
                // The new token is handed to MobileTokenKeySave together with the same key that
                // the lookup above used.
                new Login().MobileTokenKeySave(UserIDMac, nwsxrUrl);
            }

            return nwsxrUrl;
        }

        private string GetExID(long UserID, string mac)
        {
            // The token combines a random GUID, the user ID and the mac tag, so a new token is
            // unique for each call.
            string str = System.Guid.NewGuid().ToString("n") + "," + UserID.ToString() + "," + mac;
            // The comma-joined text is passed through Util.Encode, and the result is the token
            // that NCGetBillURL URL-encodes.
            str = Util.Encode(str);
            return str;
        }

        #endregion


        /// <summary>
        /// Target type for the JSON inside the return-message reply. Only successful is mapped, and
        /// Json.NET ignores the reply's other members by default. When the JSON lacks successful,
        /// it stays 0, which SubmitReturnToNC treats as a failure.
        /// </summary>
        public class NCReturnReturnMsgE
        {
            /// <summary>
            /// Backing field for successful.
            /// </summary>
            private int bzr;

            public int successful
            {
                get { return bzr; }
                set { bzr = value; }
            }
        }
    }

}
