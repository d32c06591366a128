/*
 * Drives a fee-reduction workflow whose records live on a main database and are mirrored to a
 * partition database chosen per task. On submission (empty StepID), DoCustomBusiness copies the
 * request's header and detail rows from main to the partition, using one bulk-copy transaction per
 * table. It then records the partition ID and sets IsSubmitCheck to 1. Later steps set 1 while
 * running and 2 when finished, with the final update also applied on the partition. The business
 * procedure then runs on the partition connection, or on the default source when no partition
 * configuration is found. Batch approval and rejection use the default source only, and each stage
 * is written to System_OperationLog through AddLog.
 */
namespace PrideNex.Process
{
    using System;
    using System.Data;
    using System.Xml;
    using System.IO.Compression;
    using System.Data.SqlClient;
    using System.Collections;
    using BelleRia;
    using BelleRia.Base;
    using BelleRia.BPMWorkFlow;
    using System.Configuration;

    /// <summary>
    /// 收费减免 CustomBPM Handler
    /// </summary>
    public class ChargeBackMoneyProcess : CustomBPMHandler
    {
        public ChargeBackMoneyProcess()
        {
            processName = "收费减免流程";
        }

        public ChargeBackMoneyProcess(int taskid)
            : base(taskid)
        {
            processName = "收费减免流程";
        }
		public ChargeBackMoneyProcess(int taskid, string processName)
			: base(taskid, processName)
		{
            processName = "收费减免流程";
		}

        /// <summary>
        /// 从主服务器获取数据
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="mainConn"></param>
        /// <returns></returns>
        private System.Data.DataTable GetDataFromMain(string sql,string mainConn)
        {
            // Runs the given SQL without parameters on a new connection built from mainConn, and
            // returns whatever rows DataSource.Query fills in.
            System.Data.DataTable dt = new System.Data.DataTable();
            System.Data.SqlClient.SqlConnection sqlCon = new System.Data.SqlClient.SqlConnection(mainConn);
            DataSource.Query(sqlCon, sql, null, dt);
            return dt;
        }

        private System.Collections.Hashtable GetColumnName(string connStr,string tableName)
        {
            try
            {
                System.Collections.Hashtable ht = new Hashtable();
                System.Data.DataTable dt = new System.Data.DataTable();
                System.Data.SqlClient.SqlConnection sqlCon = new System.Data.SqlClient.SqlConnection(connStr);
                // Reads the destination table's column names from the catalog. Each name becomes
                // both key and value, so the caller can use the pairs directly as bulk-copy
                // mappings.
                string sql = "select name from syscolumns where id=object_id(N'" + tableName + "')";
                DataSource.Query(sqlCon, sql, null, dt);
                if (dt != null)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        string columnName = dt.Rows[i]["name"].ToString();
                        // ID is dropped in any casing, for example "Id", so the identity column is
                        // never mapped.
                        if (!columnName.ToUpper().Equals("ID"))
                        {
                            ht.Add(columnName, columnName);
                        }
                    }
                }
                return ht;
            }
            catch(Exception)
            {
                // Any failure yields null, which AddDataToSubServer treats as no explicit
                // mappings, so SqlBulkCopy falls back to mapping columns by position.
                return null;
            }
        }

        private void AddLog(string msg)
        {
            // Each message becomes one row stamped with the server time, the current system user,
            // an empty IP and type 0.
            string sql = @"INSERT INTO dbo.System_OperationLog( UserID ,Summary ,OperatorDate ,IP ,TypeID )
                            VALUES (@UserID,@Summary,GETDATE(),'',0)";
            ParameterList pList = new ParameterList();
            pList.addParameter("@UserID", SqlDbType.BigInt, 0, BelleRia.Ado.SystemUsers.UserID);
            pList.addParameter("@Summary", SqlDbType.VarChar, 500, msg);
            DataSource.Execute(sql, pList);
        }

        public BelleRia.Base.DBAccess GetDBAccess(string mainConnString)
        {
            // Looks up the partition entry through the DBID stored on the task's
            // Wygl_BPM_ShouldChargeDiscount row. ConnStr is copied as stored, without decryption.
            string sql = "select * from System_ParamValue where ParamTypeID = 90100585 and ParamValueID = (\r\n\t                            SELECT TOP 1 DBID FROM dbo.Wygl_BPM_ShouldChargeDiscount WHERE TaskID = " + taskID + @"
                            )";
            BelleRia.Base.DBAccess dbAccess = new DBAccess();
            System.Data.DataTable dt = new System.Data.DataTable();
            System.Data.SqlClient.SqlConnection sqlCon = new System.Data.SqlClient.SqlConnection(mainConnString);
            DataSource.Query(sqlCon, sql, null, dt);
            if (dt.Rows.Count > 0)
            {
                dbAccess.DBAccessID = long.Parse(dt.Rows[0]["ParamValueID"].ToString());
                dbAccess.DBAccessName = dt.Rows[0]["ParamValueName"].ToString();
                dbAccess.ConnStr = dt.Rows[0]["ParamValue"].ToString();
            }
            // When no row matches, a default DBAccess is still returned rather than null, so
            // DoCustomBusiness takes the partition branch anyway.
            return dbAccess;
        }

        /// <summary>
        /// 从应收数减免申请表Wygl_BPM_ShouldChargeDiscountBack获取DBID获取分区连接
        /// </summary>
        /// <param name="mainConnString"></param>
        /// <returns></returns>
        private SqlConnection GetBllServer(string mainConnString,out string connString)
        {
            SqlConnection bllConnection = null;
            connString = string.Empty;
            // Resolves the partition from the DBID on the task's Wygl_BPM_ShouldChargeDiscountBack
            // row, which is the column DoCustomBusiness fills at submission.
            string sql = "select * from System_ParamValue where ParamTypeID = 90100585 and ParamValueID = (\r\n\t                            SELECT TOP 1 DBID FROM dbo.Wygl_BPM_ShouldChargeDiscountBack WHERE TaskID = " + taskID + @"
                            )";
            System.Data.DataTable dtDbAccess = new System.Data.DataTable();
            try
            {
                System.Data.SqlClient.SqlConnection sqlCon = new System.Data.SqlClient.SqlConnection(mainConnString);
                DataSource.Query(sqlCon, sql, null, dtDbAccess);
                if (dtDbAccess != null && dtDbAccess.Rows.Count > 0)
                {
                    // ParamValue is decrypted. The result is both handed out through connString
                    // and used for the returned connection, which is not opened here.
                    connString = PublicFuction.Decrypt(PublicFuction.CNullToStr(dtDbAccess.Rows[0]["ParamValue"]));
                    bllConnection = new System.Data.SqlClient.SqlConnection(connString);
                }
            }
            catch (Exception e)
            {
                string errorMsg = string.Format("收费减免流程TaskID={0}" + e.Message + " " + e.StackTrace, taskID);
                // On failure the error and stack trace are logged, and null is returned with
                // connString left empty.
                AddLog(errorMsg);
            }
            return bllConnection;
        }

        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            // The TaskID argument appears only in log text; the database calls below use the
            // inherited taskID field.
            string msg = string.Format("收费减免流程TaskID={0} DoCustomBusiness开始 StepID={1} IsFinished={2}",TaskID, StepID, IsFinished);
            AddLog(msg);
            System.Data.DataTable dt = new System.Data.DataTable();
            ReturnCode rtc = new ReturnCode();
            try
            {
                string sql = string.Empty;
                System.Data.SqlClient.SqlConnection subSqlCon = null;
                BelleRia.Base.DBAccessPageUrl dbAccessUrlHelp = new DBAccessPageUrl();
                BelleRia.Base.DBAccess dbAccess = null;

                // A partition is looked up only when the UsingDBAccess app setting is exactly "1".
                // Otherwise dbAccess stays null, and the procedure runs on the default source in
                // the else branch.
                if (System.Configuration.ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                {
                    dbAccess = dbAccessUrlHelp.GetDBAccess();
                }
                ParameterList param = new ParameterList();
                param.addParameter("@TaskID", System.Data.SqlDbType.VarChar, 50, taskID);
                param.addParameter("@StepID", System.Data.SqlDbType.VarChar, 50, StepID);
                param.addParameter("@IsSaved", System.Data.SqlDbType.VarChar, 50, isSaved);
                param.addParameter("@IsFinished", System.Data.SqlDbType.VarChar, 50, IsFinished);
                param.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                string procName = "Wygl_ChargeBackMoneyProcess_BPM_CustomBusiness";
                string subConn = string.Empty;
                //获取分区连接字符串
                if (StepID != "" && dbAccess == null)
                {
                    // For a later step with no page-level access info, the partition entry is read
                    // from the main server using the DBID recorded at submission.
                    if (System.Configuration.ConfigurationSettings.AppSettings["UsingDBAccess"] == "1")
                    {
                        dbAccess = GetDBAccess(dbAccessUrlHelp.GetMainServer());
                    }
                }
                if (dbAccess != null)
                {
                    string mainConn = dbAccessUrlHelp.GetMainServer();
                    // An empty StepID with a real task ID marks the first submission, and the
                    // partition is the one the current page's DBAccess points to. Every other case
                    // resolves the partition from the DBID already stored with the request.
                    if (StepID == "" && taskID != -1)
                    {
                        subConn = PublicFuction.Decrypt(dbAccess.ConnStr);
                        subSqlCon = new System.Data.SqlClient.SqlConnection(subConn);
                    }
                    else
                    {
                        subSqlCon = GetBllServer(mainConn, out subConn);
                    }

                    if (StepID == "" && taskID != -1)
                    {
                        param.addParameter("@DBID", System.Data.SqlDbType.Int, 0, dbAccess.DBAccessID);
                        string msg1 = string.Format("收费减免申请TaskID={0} mainConn={1}", taskID, string.IsNullOrEmpty(mainConn) ? "空" : "已设置");
                        string msg2 = string.Format("收费减免申请TaskID={0} SubConn={1}", taskID, string.IsNullOrEmpty(subConn) ? "空" : "已设置");
                        AddLog(msg1);
                        AddLog(msg2);
                        // The header table is copied before the detail table. A negative code from
                        // either copy (-100 on exception) returns at once, so the DBID and
                        // IsSubmitCheck update below does not run.
                        ReturnCode copyRtc = AddDataToSubServer("Wygl_BPM_ShouldChargeDiscountBack", mainConn, subConn);
                        if (copyRtc.Code < 0)
                            return copyRtc.Summary;
                        copyRtc = AddDataToSubServer("Wygl_BPM_ShouldChargeDiscountBackInfo", mainConn, subConn);
                        if (copyRtc.Code < 0)
                            return copyRtc.Summary;
                        // This update runs after both copies, so the partition rows keep the
                        // values they had on main at copy time. It goes through DataSource's
                        // default connection, not subSqlCon.
                        sql = @"UPDATE Wygl_BPM_ShouldChargeDiscountBack SET IsSubmitCheck = 1,DBID = " + dbAccess.DBAccessID + @" WHERE TaskID = " + taskID;
                        string msg3 = string.Format("更新分区编号sql={0} TaskID={1}", sql, taskID);
                        AddLog(msg3);
                        DataSource.Execute(sql, null);
                    }
                    // IsFinished "0" marks an intermediate step; the request stays at state 1,
                    // written to the default source only.
                    if (StepID != "" && IsFinished == "0")
                    {
                        sql = @"UPDATE Wygl_BPM_ShouldChargeDiscountBack SET IsSubmitCheck = 1 WHERE TaskID = " + taskID;
                        DataSource.Execute(sql, null);
                    }
                    if (StepID != "" && IsFinished == "1")
                    {
                        // On the final step the partition connection is resolved again. State 2 is
                        // written both to the default source and to the partition, before the
                        // procedure runs there.
                        subSqlCon = GetBllServer(mainConn, out subConn);
                        string finLog = string.Format("收费减免申请TaskID={0} 流程结束", taskID);
                        AddLog(finLog);
                        sql = @"UPDATE Wygl_BPM_ShouldChargeDiscountBack SET IsSubmitCheck = 2 WHERE TaskID = " + taskID;
                        DataSource.Execute(sql, null);
                        DataSource.Execute(subSqlCon, sql, null);
                    }
                    // The procedure runs on the partition connection with a timeout argument of
                    // 1800, and its first result row is parsed below as "code|summary".
                    rtc = DataSource.RunProc(subSqlCon, procName, param, dt, 1800);
                }
                else
                {
                    string log1 = string.Format("收费减免申请TaskID={0} dbAccess=null", taskID);
                    AddLog(log1);
                    // Without partition info, the same procedure runs on the default source
                    // without a timeout argument.
                    rtc = DataSource.RunProc(procName, param, dt);
                }
                if (dt != null && dt.Rows.Count > 0)
                {
                    string msg1 = dt.Rows[0][0].ToString();
                    // Text before the first '|' becomes the code and the second segment becomes
                    // the summary; for example, "-5|Amount exceeds" gives -5 and "Amount exceeds".
                    if (msg1.IndexOf("|") > 0)
                    {
                        rtc.Code = PublicFuction.CNullToInt(msg1.Split('|')[0]);
                        rtc.Summary = msg1.Split('|')[1];
                    }
                }
            }
            catch (Exception Err)
            {
                rtc.Summary = new PublicFrame().GetReplacedMessage(Err.Message);
                rtc.Code = -999;
                string msg2 = string.Format("收费减免流程TaskID={0} DoCustomBusiness异常[{1}]",TaskID, rtc.Summary);
                AddLog(msg2);
            }
            // Errors are logged, and a failed copy or procedure returns its message so the
            // step is not approved.
            if (rtc.Code < 0)
                return rtc.Summary;
            // Only negative codes fail here. A parsed 0 or any positive code, for example
            // "1|note", returns an empty string and the step proceeds.
            return string.Empty;
        }

        /// <summary>
        /// 把表的数据现从主服务器获取，再插入到分区
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="mainConn"></param>
        /// <param name="subConn"></param>
        private ReturnCode AddDataToSubServer(string tableName, string mainConn, string subConn)
        {
            ReturnCode rt = new ReturnCode();
            SqlTransaction myTransaction = null;
            // The connection targets the partition. It is opened only if main returned rows, and
            // it is closed in finally.
            System.Data.SqlClient.SqlConnection sqlCon = new System.Data.SqlClient.SqlConnection(subConn);
            try
            {
                string str = "SELECT * FROM " + tableName + " with(nolock) WHERE TaskID = " + taskID;
                // The explicit column list applies only to Wygl_BPM_ShouldChargeDiscount; other
                // tables are read with SELECT *.
                if (tableName == "Wygl_BPM_ShouldChargeDiscount")
                {
                    str = "SELECT TaskID,Number,Title,Department,DepartmentFullName,DraftPerson,DraftUserID,CreateDate,FileID,PrecinctID,PrecinctName,IsCanceled,IsSubmitCheck,OpDate,OpUserId,ModifyReason,TotalBeforeAmount,TotalModifyAmount,TotalAfterAmount,DBID FROM " + tableName + " with(nolock) WHERE TaskID = " + taskID;
                }
                
                DataTable dt = GetDataFromMain(str, mainConn);
                if (dt != null && dt.Rows.Count > 0)
                {
                    // Mappings use the partition's column names. Every partition column except ID
                    // must therefore also exist in the main result set, or WriteToServer throws
                    // and the copy rolls back.
                    System.Collections.Hashtable ht = GetColumnName(subConn, tableName);
                    if (sqlCon.State == ConnectionState.Closed)
                        sqlCon.Open();
                    using (myTransaction = sqlCon.BeginTransaction())
                    {
                        // The bulk copy is enlisted in the transaction, so the Commit below
                        // publishes either all of the table's rows or none.
                        using (SqlBulkCopy bulkCopy = new SqlBulkCopy(sqlCon, SqlBulkCopyOptions.KeepIdentity, myTransaction))
                        {
                            if (ht != null)
                            {
                                foreach (string key in ht.Keys)
                                {
                                    if (key != "ID")
                                        bulkCopy.ColumnMappings.Add(key, ht[key].ToString());
                                }
                            }
                            // Rows are sent in batches of 3000 within the one transaction, and the
                            // timeout of 6000 is in seconds.
                            bulkCopy.BatchSize = 3000;
                            bulkCopy.BulkCopyTimeout = 6000;
                            bulkCopy.DestinationTableName = tableName;
                            bulkCopy.WriteToServer(dt);
                        }
                        myTransaction.Commit();
                    }
                    // Code 100 is set only when rows were copied. When the main table is empty,
                    // the event is logged and the code is left as constructed.
                    rt.Code = 100;
                    string msg1 = string.Format("收费减免申请TaskID={0} 主服务器表{1}同步完成", taskID, tableName);
                    AddLog(msg1);
                }
                else
                {
                    string msg1 = string.Format("收费减免申请TaskID={0} 主服务器表[{1}]无数据", taskID, tableName);
                    AddLog(msg1);
                }
            }
            catch (Exception ex)
            {
                // After Commit the transaction's Connection is null, so a failure raised after
                // committing skips the rollback. A failure before BeginTransaction leaves
                // myTransaction null.
                if (null != myTransaction && myTransaction.Connection != null)
                {
                    myTransaction.Rollback();
                }
                rt.Code = -100;
                rt.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                string msg1 = string.Format("应收数减免申请TaskID={0} 异常[{1}]", taskID, rt.Summary);
                AddLog(msg1);
            }
            finally
            {
                if (sqlCon != null && sqlCon.State == ConnectionState.Open)
                {
                    sqlCon.Close();
                    sqlCon.Dispose();
                }
            }
            return rt;
        }

        public override string StepBtachApproved(bool isTaskFinish, int stepid)
        {
            // Batch approval calls the same procedure on the default source only, with IsSaved
            // fixed at "0" and the finish flag mapped from the bool (true gives "1"). No copy or
            // IsSubmitCheck update is done.
            string bFinsh = isTaskFinish ? "1" : "0";
            string msg = string.Format("收费减免流程批量同意TaskID={0} DoCustomBusiness开始 StepID={1} IsFinished={2}", TaskID, stepid, bFinsh);
            AddLog(msg);
            System.Data.DataTable dt = new System.Data.DataTable();
            ReturnCode rtc = new ReturnCode();
            try
            {
                ParameterList param = new ParameterList();

                param.addParameter("@TaskID", System.Data.SqlDbType.VarChar, 50, TaskID);
                param.addParameter("@StepID", System.Data.SqlDbType.VarChar, 50, stepid);
                param.addParameter("@IsSaved", System.Data.SqlDbType.VarChar, 50, "0");
                param.addParameter("@IsFinished", System.Data.SqlDbType.VarChar, 50, bFinsh);
                param.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                string procName = "Wygl_ChargeBackMoneyProcess_BPM_CustomBusiness";
                string subSql = string.Format("收费减免流程程批量同意TaskID={0} dbAccess=null", taskID);
                AddLog(subSql);
                rtc = DataSource.RunProc(procName, param, dt);

                if (dt != null && dt.Rows.Count > 0)
                {
                    string msgStr = dt.Rows[0][0].ToString();
                    if (msgStr.IndexOf("|") > 0)
                    {
                        rtc.Code = PublicFuction.CNullToInt(msgStr.Split('|')[0]);
                        rtc.Summary = msgStr.Split('|')[1];
                    }
                }
            }
            catch (Exception Err)
            {
                rtc.Summary = new PublicFrame().GetReplacedMessage(Err.Message);
                rtc.Code = -999;
                string msg2 = string.Format("收费减免流程批量同意TaskID={0} DoCustomBusiness异常[{1}]", TaskID, rtc.Summary);
                AddLog(msg2);
            }
            // As in DoCustomBusiness, only negative codes stop the batch step.
            if (rtc.Code < 0)
                return rtc.Summary;
            return string.Empty;
        }

        public override string Reject(bool fromBPM)
        {
            System.Data.DataTable dt = new System.Data.DataTable();
            ReturnCode rtc = new ReturnCode();
            try
            {
                ParameterList param = new ParameterList();
                param.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                // Rejection reuses the business procedure with IsReject set to 1 and without step
                // or flag parameters. Unlike the other paths in this class, it requires code 100
                // to succeed.
                param.addParameter("@IsReject", System.Data.SqlDbType.Int, 0, 1);
                param.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                string procName = "Wygl_ChargeBackMoneyProcess_BPM_CustomBusiness";
                rtc = DataSource.RunProc(procName, param, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string msg = dt.Rows[0][0].ToString();
                    if (msg.IndexOf("|") > 0)
                    {
                        rtc.Code = PublicFuction.CNullToInt(msg.Split('|')[0]);
                        rtc.Summary = msg.Split('|')[1];
                    }
                }
            }
            catch (Exception Err)
            {
                rtc.Summary = new PublicFrame().GetReplacedMessage(Err.Message);
                rtc.Code = -999;
            }
            if (rtc.Code == 100)//100是正常，负数是错误
                return "";//业务结束
            else
                return rtc.Summary;
        }

        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            // Recede-back is always refused by throwing, whatever steps are given.
            throw new NSBPMException("该流程不能取回，请使用调度功能！");
        }

        public override bool BeforeAbort(bool fromBPM)
        {
            // Abort is always refused the same way, and the message points users to deletion
            // instead.
            throw new NSBPMException("该流程不能撤销，要作废流程请使用删除功能！");
        }

    }
}
