/*
 * Handles attachment bookkeeping for two bill kinds, storehouse bills and material return bills,
 * picking the table from a type code passed by the caller. One path gives a bill a file-store ID
 * once and reads back whichever ID is stored, and another reads a bill's NC sync status. The push
 * path reduces a comma-separated ID list to numbers and validates all listed bills in one SQL
 * batch. It then selects the eligible bills, calls the remote upload for each, and flags the
 * uploaded ones in a single batched update. The last method logs interface calls, marking earlier
 * log rows for the same bill and interface as re-pushed before inserting the new one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using BelleRia;
using BelleRia.Base;
using BelleRia.Ado;
using Newtonsoft.Json;
using WyglClass.StoreHouse.Model;

namespace WyglClass.StoreHouse
{
    /// <summary>
    /// Holds no state; each method builds its own parameters and tables. The log method returns
    /// nothing, and the others report through a ReturnCode.
    /// </summary>
    public class CommonHandler
    {
        /// <summary>
        /// 创建FSFileID
        /// </summary>
        /// <param name="BillID">表ID</param>
        /// <param name="TableType">1：入库单主表、2：退料单主表</param>
        /// <returns>FSFileID</returns>
        public ReturnCode CreateFSFileID(long BillID, int TableType)
        {
            ReturnCode m_Return = new ReturnCode();
            // Code 100 is the success value that later checks compare against; once a query runs,
            // m_Return is replaced by the query's own ReturnCode.
            m_Return.Code = 100;
            try
            {
                DataTable dt = new DataTable();
                SystemFile SF = new SystemFile();
                // A new ID is drawn on every call, even when the bill already has one and the new
                // value goes unused.
                long FSFileID = SF.getFileId(); //取得FileID
                if (FSFileID > 0)
                {
                    string str_SQL = "";
                    ParameterList p;
                    if (TableType == 1)
                    {
                        // The update fires only when the bill has no positive FSFileID, and the
                        // trailing SELECT returns whatever is stored, so repeated calls hand back
                        // the first ID. Example: the bill holds 500 and the new ID is 900, so no
                        // update runs and 500 is returned.
                        str_SQL = @"IF NOT EXISTS (SELECT 1 FROM SH_StoreHouseBill WHERE ID=@BillID AND FSFileID > 0)
                                    BEGIN
	                                    UPDATE SH_StoreHouseBill SET FSFileID=@FSFileID WHERE ID=@BillID
                                    END
                                    SELECT FSFileID FROM SH_StoreHouseBill WHERE ID=@BillID";
                        p = new ParameterList();
                        p.addParameter("@FSFileID", System.Data.SqlDbType.BigInt, 0, FSFileID);
                        p.addParameter("@BillID", System.Data.SqlDbType.BigInt, 0, BillID);
                        // From here Code and Summary come from DataSource rather than the defaults
                        // set above.
                        m_Return = DataSource.Query(str_SQL, p, dt);
                        // If no row matches BillID, ReturnData is left as the query returned it.
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            m_Return.ReturnData = PublicFuction.CNullToInt64(dt.Rows[0][0]);
                        }
                    }
                    else if (TableType == 2)
                    {
                        // Same once-only assignment as above, applied to the material return
                        // table.
                        str_SQL = @"IF NOT EXISTS (SELECT 1 FROM SH_Material_Returned WHERE ID=@BillID AND FSFileID > 0)
                                    BEGIN
	                                    UPDATE SH_Material_Returned SET FSFileID=@FSFileID WHERE ID=@BillID
                                    END
                                    SELECT FSFileID FROM SH_Material_Returned WHERE ID=@BillID";
                        p = new ParameterList();
                        p.addParameter("@FSFileID", System.Data.SqlDbType.BigInt, 0, FSFileID);
                        p.addParameter("@BillID", System.Data.SqlDbType.BigInt, 0, BillID);
                        m_Return = DataSource.Query(str_SQL, p, dt);
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            m_Return.ReturnData = PublicFuction.CNullToInt64(dt.Rows[0][0]);
                        }
                    }
                    else
                    {
                        // Any TableType other than 1 or 2 ends here without a query and reports
                        // the same message as a failed ID draw.
                        m_Return.Code = -100;
                        m_Return.Summary = "FileID生成失败，请联系管理员；";
                    }
                }
                else
                {
                    m_Return.Code = -100;
                    m_Return.Summary = "FileID生成失败，请联系管理员；";
                }
            }
            catch (Exception ex)
            {
                // Exceptions from getFileId or the query become Code -100 with the exception text.
                m_Return.Code = -100;
                m_Return.Summary = ex.Message;
            }

            return m_Return;
        }

        /// <summary>
        /// 获取NC状态
        /// </summary>
        public ReturnCode GetNCStatus(long BillID, int TableType)
        {
            ReturnCode m_Return = new ReturnCode();
            m_Return.Code = 100;
            // These defaults survive only when TableType is neither 1 nor 2; in that case no query
            // runs, and the caller gets Code 100 with status 0.
            m_Return.ReturnData = 0;
            try
            {
                DataTable dt = new DataTable();
                string str_SQL = "";
                ParameterList p;
                if (TableType == 1)
                {
                    // WITH(NOLOCK) reads without waiting on writers' locks, so the status may
                    // reflect an uncommitted change.
                    str_SQL = "SELECT NCSyncStatus FROM SH_StoreHouseBill WITH(NOLOCK) WHERE ID=@BillID";
                    p = new ParameterList();
                    p.addParameter("@BillID", System.Data.SqlDbType.BigInt, 0, BillID);
                    m_Return = DataSource.Query(str_SQL, p, dt);
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        m_Return.ReturnData = PublicFuction.CNullToInt64(dt.Rows[0][0]);
                    }
                }
                else if (TableType == 2)
                {
                    str_SQL = "SELECT NCSyncStatus FROM SH_Material_Returned WITH(NOLOCK) WHERE ID=@BillID";
                    p = new ParameterList();
                    p.addParameter("@BillID", System.Data.SqlDbType.BigInt, 0, BillID);
                    m_Return = DataSource.Query(str_SQL, p, dt);
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        m_Return.ReturnData = PublicFuction.CNullToInt64(dt.Rows[0][0]);
                    }
                }
            }
            catch (Exception ex)
            {
                m_Return.Code = -100;
                m_Return.Summary = ex.Message;
            }
            return m_Return;
        }

        /// <summary>
        /// 推送附件到NC
        /// </summary>
        public ReturnCode UploadFileToFinanceShare(string BillIDs, int BillType)
        {
            ReturnCode ret = new ReturnCode();
            ret.Code = 100;
            try
            {
                // After this the string holds only integers and commas, which are spliced directly
                // into the IN lists below.
                BillIDs = ToIdList(BillIDs);
                string str_SQL = "";
                // Types 1, 2, 3, 5 and 6 use the storehouse bill table; every other value, 4
                // included, uses the material return table.
                if (BillType == 1 || BillType == 2 || BillType == 3 ||
                    BillType == 5 || BillType == 6)
                {
                    // The checks are ordered: a bill not in NCSyncStatus 3 is reported before any
                    // already uploaded bill, and only the first matching BillNo is named. The
                    // batch ends with one row holding the message, which is empty when every bill
                    // passes.
                    str_SQL = @"DECLARE @ErrMsg VARCHAR(500) =''
                                DECLARE @BillNo VARCHAR(500) =''
                                IF EXISTS (SELECT 1 FROM SH_StoreHouseBill WITH(NOLOCK) WHERE NCSyncStatus != 3 AND ID IN(" + BillIDs + @"))
                                BEGIN
	                                SELECT TOP 1 @BillNo=BillNo FROM SH_StoreHouseBill WITH(NOLOCK) WHERE NCSyncStatus != 3 AND ID IN(" + BillIDs + @")
	                                SELECT @ErrMsg='只有待提取状态的NC单据才可以推送附件，单据号：'+ @BillNo
                                END
                                ELSE IF EXISTS (SELECT 1 FROM SH_StoreHouseBill WITH(NOLOCK) WHERE FSUploadStatus =1 AND ID IN(" + BillIDs + @"))
                                BEGIN
	                                SELECT TOP 1 @BillNo=BillNo FROM SH_StoreHouseBill WITH(NOLOCK) WHERE FSUploadStatus =1 AND ID IN(" + BillIDs + @")
	                                SELECT @ErrMsg='附件已推送成功的单据无法再次推送，单据号：'+ @BillNo
                                END
                                SELECT @ErrMsg";
                }
                else
                {
                    str_SQL = @"DECLARE @ErrMsg VARCHAR(500) =''
                            DECLARE @BillNo VARCHAR(500) =''
                            IF EXISTS (SELECT 1 FROM SH_Material_Returned WITH(NOLOCK) WHERE NCSyncStatus != 3 AND ID IN(" + BillIDs + @"))
                            BEGIN
	                            SELECT TOP 1 @BillNo=ReturnBillNo FROM SH_Material_Returned WITH(NOLOCK) WHERE NCSyncStatus != 3 AND ID IN(" + BillIDs + @")
	                            SELECT @ErrMsg='只有待提取状态的NC单据才可以推送附件，单据号：'+ @BillNo
                            END
                            ELSE IF EXISTS (SELECT 1 FROM SH_Material_Returned WITH(NOLOCK) WHERE FSUploadStatus =1 AND ID IN(" + BillIDs + @"))
                            BEGIN
	                            SELECT TOP 1 @BillNo=ReturnBillNo FROM SH_Material_Returned WITH(NOLOCK) WHERE FSUploadStatus =1 AND ID IN(" + BillIDs + @")
	                            SELECT @ErrMsg='附件已推送成功的单据无法再次推送，单据号：'+ @BillNo
                            END
                            SELECT @ErrMsg";
                }
                DataTable dt = new DataTable();
                // A failed query stops the push, as does a non-empty message in the first cell.
                ReturnCode qr = DataSource.Query(str_SQL, null, dt);
                if (qr.Code != 100)
                {
                    ret.Code = -100;
                    ret.Summary = qr.Summary;
                    return ret;
                }
                if (dt != null && dt.Rows.Count > 0)
                {
                    // An empty message means all listed bills passed both checks.
                    if (PublicFuction.CNullToStr(dt.Rows[0][0]).Length > 0)
                    {
                        ret.Code = -100;
                        ret.Summary = PublicFuction.CNullToStr(dt.Rows[0][0]);
                        return ret;
                    }
                }

                str_SQL = "";
                if (BillType == 1 || BillType == 2 || BillType == 3 ||
                    BillType == 5 || BillType == 6)
                {
                     // Bills whose storehouse IsAutoSyncNc is not 2 or 4 are dropped here without
                     // an error, so a call can return Code 100 having uploaded nothing.
                     str_SQL = @"SELECT DISTINCT a.ID,a.BillNo,a.PushNCBillNo,b.ManagerUserID,b.NCProjectCode,su.UserName AS ManagerUserName,su.Account AS ManagerUserAccount
                                FROM SH_StoreHouseBill a WITH(NOLOCK)
                                LEFT JOIN SH_StoreHouse b WITH(NOLOCK) ON a.StoreHouseID = b.ID
                                LEFT JOIN System_Users su WITH(NOLOCK) ON b.ManagerUserID = su.UserID
                                WHERE b.IsAutoSyncNc IN (2,4) AND a.NCSyncStatus = 3 AND a.FSUploadStatus != 1 AND a.ID IN(" + BillIDs + ")";
                }
                else
                {
                    // A return bill reaches its storehouse through its detail lines and the
                    // originating storehouse bill. DISTINCT folds the per-detail rows into one row
                    // per bill when their storehouse columns agree.
                    str_SQL = @"SELECT DISTINCT b.ID,b.ReturnBillNo AS BillNo,b.PushNCBillNo,sh.ManagerUserID,sh.NCProjectCode,su.UserName AS ManagerUserName,su.Account AS ManagerUserAccount
                                FROM SH_Material_Returned_Detail a WITH(NOLOCK)
                                LEFT JOIN SH_Material_Returned b WITH(NOLOCK) ON a.ReturnedID = b.ID
                                LEFT JOIN SH_StoreHouseBillDetail c WITH(NOLOCK) ON a.StoreHouseBillDetailID = c.ID
                                LEFT JOIN SH_StoreHouseBill d WITH(NOLOCK) ON c.StoreHouseBillID = d.ID
                                LEFT JOIN SH_StoreHouse sh WITH(NOLOCK) ON d.StoreHouseID = sh.ID
                                LEFT JOIN System_Users su WITH(NOLOCK) ON sh.ManagerUserID = su.UserID
                                WHERE sh.IsAutoSyncNc IN (2,4) AND b.NCSyncStatus = 3 AND b.FSUploadStatus != 1 AND b.ID IN(" + BillIDs + ")";
                }
                DataTable dt2 = new DataTable();
                qr = DataSource.Query(str_SQL, null, dt2);
                if (qr.Code != 100)
                {
                    ret.Code = -100;
                    ret.Summary = qr.Summary;
                    return ret;
                }
                // With no eligible rows, ret keeps Code 100.
                if (dt2 != null && dt2.Rows.Count > 0)
                {
                    string strSQL = "";
                    try
                    {
                    foreach (DataRow dr in dt2.Rows)
                    {
                        WyglClass.Charge.NcFileUpload ncFileUpload = new WyglClass.Charge.NcFileUpload();
                        string receiveResult = ncFileUpload.FileUpload(PublicFuction.CNullToStr(dr["BillNo"]), PublicFuction.CNullToStr(dr["PushNCBillNo"]), PublicFuction.CNullToStr(dr["ManagerUserAccount"]), PublicFuction.CNullToStr(dr["ManagerUserName"]), PublicFuction.CNullToStr(dr["NCProjectCode"]));
                        NcFileUploadResponse responseN = JsonConvert.DeserializeObject<NcFileUploadResponse>(receiveResult); //反序列化
                        // Only a response code of 1 counts as success, and only those bills get an
                        // update queued.
                        if (responseN.code == 1)
                        {
                            if (BillType == 1 || BillType == 2 || BillType == 3 ||
                                BillType == 5 || BillType == 6)
                            {
                                 // The ID comes from the query result converted to Int64, so only
                                 // a number is concatenated.
                                 strSQL += "UPDATE SH_StoreHouseBill SET FSUploadStatus=1 WHERE ID=" + PublicFuction.CNullToInt64(dr["ID"]) + " \r\n";
                            }
                            else
                            {
                                strSQL += "UPDATE SH_Material_Returned SET FSUploadStatus=1 WHERE ID=" + PublicFuction.CNullToInt64(dr["ID"]) + " \r\n";
                            }
                        }
                        else
                        {
                            // A failure does not stop the loop: later bills are still tried, and
                            // the caller sees the message from the last failure.
                            ret.Code = -100;
                            ret.Summary = PublicFuction.CNullToStr(responseN.msg);
                        }
                     
                    }
                    }
                    finally
                    {
                    // FSUploadStatus is written in one batch after the loop, also when an
                    // exception occurs partway through.
                    if (strSQL.Length > 0)
                    {
                        DataSource.Execute(strSQL, null);
                    }
                    }
                }

            }
            catch (Exception ex)
            {
                // This is also reached after the finally block has written any updates queued
                // before the exception, so those bills stay flagged even though Code is -100.
                ret.Code = -100;
                ret.Summary = ex.Message; ;
            }
            return ret;
        }

        /// <summary>
        /// Splits on commas, trims spaces and single quotes from both ends of each part, and keeps
        /// only parts that parse as long, rewritten in canonical form. Example: " '12', 7 ,abc"
        /// gives "12,7", and "007" becomes "7". Null input, or input with no valid part, yields an
        /// empty string.
        /// </summary>
        private static string ToIdList(string ids)
        {
            List<string> list = new List<string>();
            foreach (string s in (ids ?? "").Split(','))
            {
                long id;
                if (long.TryParse(s.Trim(' ', '\''), out id))
                {
                    list.Add(id.ToString());
                }
            }
            return string.Join(",", list);
        }

        /// <summary>
        /// 添加接口推送log
        /// </summary>
        public void InsertInterfaceLog(SHInterfaceLogE e)
        {
            // Earlier rows for the same bill, bill type and interface that still have IsRepushed 0
            // are flagged 1 before the new row is added. As a result, older attempts stop counting
            // as un-repushed once a newer one is logged.
            string strSQL = @"UPDATE SH_InterfaceLog SET IsRepushed = 1 WHERE IsRepushed=0 AND BillType=@BillType AND InterfaceType=@InterfaceType AND BillID=@BillID 
                        
                        INSERT INTO SH_InterfaceLog(BillID,BillNo,BillType,BillTypeName,InterfaceType,InterfaceTypeName,RequestURL,RequestTime,RequestMsg,ResponseTime,ResponseMsg,IsSuccess)
                        VALUES(@BillID,@BillNo,@BillType,@BillTypeName,@InterfaceType,@InterfaceTypeName,@RequestURL,@RequestTime,@RequestMsg,@ResponseTime,@ResponseMsg,@IsSuccess)

 
                        DELETE FROM SH_InterfaceLog WHERE IsRepushed = 0 AND IsSuccess=0 AND CreateTime > GETDATE() + 60";
            // BillID, BillType and InterfaceType feed both the UPDATE filter and the INSERT, so
            // they must describe the same call being logged.
            ParameterList pl = new ParameterList();
            pl.addParameter("@BillID", System.Data.SqlDbType.BigInt, 0, e.BillID);
            pl.addParameter("@BillNo", System.Data.SqlDbType.VarChar, 100, e.BillNo);
            pl.addParameter("@BillType", System.Data.SqlDbType.Int, 10, e.BillType);
            pl.addParameter("@BillTypeName", System.Data.SqlDbType.VarChar, 100, e.BillTypeName);
            pl.addParameter("@InterfaceType", System.Data.SqlDbType.Int, 10, e.InterfaceType);
            pl.addParameter("@InterfaceTypeName", System.Data.SqlDbType.NVarChar, 50, e.InterfaceTypeName);
            pl.addParameter("@RequestURL", System.Data.SqlDbType.VarChar, 500, e.RequestURL);
            pl.addParameter("@RequestTime", System.Data.SqlDbType.DateTime, 0, e.RequestTime);
            pl.addParameter("@RequestMsg", System.Data.SqlDbType.VarChar, 0, e.RequestMsg);
            pl.addParameter("@ResponseTime", System.Data.SqlDbType.DateTime, 0, e.ResponseTime);
            pl.addParameter("@ResponseMsg", System.Data.SqlDbType.VarChar, 0, e.ResponseMsg);
            pl.addParameter("@IsSuccess", System.Data.SqlDbType.Int, 2, e.IsSuccess);
            DataSource.Execute(strSQL, pl);
        }
    }
}
