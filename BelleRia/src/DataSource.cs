/*
 * Runs SQL text and stored procedures against the application database, either filling a DataTable
 * or DataSet or executing with no result set. Every public overload funnels into the
 * seven-argument Run with timeout 0, which keeps the command's default timeout. Run logs the
 * statement, gets a connection, executes, and then maps the outcome onto a ReturnCode. When a
 * caller passes its own connection, Run leaves it in the state it found it; otherwise Run creates
 * one and disposes it per call. Exceptions from opening and executing come back as negative codes
 * instead of being thrown.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using BelleRia.Base;

namespace BelleRia
{
    /// <summary>
    /// ADO.NET access to the application database (setting "ConnectionString", stored encrypted).
    /// Every call returns a ReturnCode: 100 on success, a negative Code with the server's text on failure.
    /// </summary>
    public static partial class DataSource
    {
        internal static string ConnectionString
        {
            // The setting is read and decrypted again on every access; if this throws inside Run,
            // the general catch turns it into Code -1.
            get { return PublicFuction.Decrypt(ConfigurationManager.AppSettings["ConnectionString"]); }
        }

        public static ReturnCode Query(string sql, ParameterList pl, DataTable dt) { return Run(null, sql, pl, CommandType.Text, dt, 0); }
        public static ReturnCode Query(string sql, ParameterList pl, DataSet ds) { return Run(null, sql, pl, CommandType.Text, ds, 0); }
        public static ReturnCode Query(string sql, DataTable dt) { return Run(null, sql, null, CommandType.Text, dt, 0); }
        public static ReturnCode Query(string sql, DataSet ds) { return Run(null, sql, null, CommandType.Text, ds, 0); }
        public static ReturnCode Query(SqlConnection conn, string sql, ParameterList pl, DataTable dt) { return Run(conn, sql, pl, CommandType.Text, dt, 0); }
        public static ReturnCode Query(SqlConnection conn, string sql, ParameterList pl, DataSet ds) { return Run(conn, sql, pl, CommandType.Text, ds, 0); }
        public static ReturnCode QueryDataSet(string sql, ParameterList pl, DataSet ds) { return Run(null, sql, pl, CommandType.Text, ds, 0); }

        public static ReturnCode Execute(string sql) { return Run(null, sql, null, CommandType.Text, null, 0); }
        public static ReturnCode Execute(string sql, ParameterList pl) { return Run(null, sql, pl, CommandType.Text, null, 0); }
        public static ReturnCode Execute(SqlConnection conn, string sql) { return Run(conn, sql, null, CommandType.Text, null, 0); }
        public static ReturnCode Execute(SqlConnection conn, string sql, ParameterList pl) { return Run(conn, sql, pl, CommandType.Text, null, 0); }

        public static ReturnCode RunProc(string proc, ParameterList pl) { return Run(null, proc, pl, CommandType.StoredProcedure, null, 0); }
        public static ReturnCode RunProc(string proc, ParameterList pl, DataTable dt) { return Run(null, proc, pl, CommandType.StoredProcedure, dt, 0); }
        public static ReturnCode RunProc(string proc, ParameterList pl, DataSet ds) { return Run(null, proc, pl, CommandType.StoredProcedure, ds, 0); }
        public static ReturnCode RunProc(SqlConnection conn, string proc, ParameterList pl, DataTable dt) { return Run(conn, proc, pl, CommandType.StoredProcedure, dt, 0); }
        public static ReturnCode RunProc(SqlConnection conn, string proc, ParameterList pl, DataSet ds) { return Run(conn, proc, pl, CommandType.StoredProcedure, ds, 0); }
        public static ReturnCode RunProc(SqlConnection conn, string proc, ParameterList pl, DataTable dt, int timeout) { return Run(conn, proc, pl, CommandType.StoredProcedure, dt, timeout); }

        /// <summary>Starts the procedure in the background; the ReturnCode says it was started.</summary>
        public static ReturnCode RunProcAsync(string proc, ParameterList pl)
        {
            // The connection string is read on the calling thread, so a config or decryption
            // failure throws here rather than inside the task.
            string connStr = ConnectionString;
            // The task's ReturnCode is discarded and logging is off, so the caller never learns
            // whether the procedure itself succeeded.
            Task.Run(() => Run(new SqlConnection(connStr), proc, pl, CommandType.StoredProcedure, null, 0, false));
            return new ReturnCode { Code = 100, Summary = "started" };
        }

        internal static ReturnCode Run(SqlConnection conn, string sql, ParameterList pl, CommandType type, object target, int timeout)
        {
            // The public overloads all come through here, so every statement they run is logged.
            return Run(conn, sql, pl, type, target, timeout, true);
        }

        internal static ReturnCode Run(SqlConnection conn, string sql, ParameterList pl, CommandType type, object target, int timeout, bool log)
        {
            ReturnCode rc = new ReturnCode();
            // own records whether Run created the connection, which decides whether it is disposed
            // at the end.
            bool own = conn == null;
            if (log) Log(sql);
            try
            {
                if (own) conn = new SqlConnection(ConnectionString);
                // A connection that is already open is used as it is and left open; one that Run
                // opens is closed again in the inner finally, even when execution throws.
                bool opened = conn.State != ConnectionState.Open;
                if (opened) conn.Open();
                try
                {
                    using (SqlCommand cmd = new SqlCommand(sql, conn))
                    {
                        cmd.CommandType = type;
                        if (timeout > 0) cmd.CommandTimeout = timeout;
                        if (pl != null)
                        {
                            foreach (SqlParameter p in pl.Items)
                            {
                                // The null is replaced on the caller's own parameter, since
                                // ADO.NET treats a null Value as a parameter that was not
                                // supplied.
                                if (p.Value == null) p.Value = DBNull.Value;
                                // A clone is added because a SqlParameter can belong to only one
                                // parameter collection; this lets the same ParameterList be passed
                                // to several calls.
                                cmd.Parameters.Add(((ICloneable)p).Clone());
                            }
                        }
                        SqlParameter ret = null;
                        if (type == CommandType.StoredProcedure)
                        {
                            // This return-value parameter is read after execution to decide the
                            // final Code below.
                            ret = cmd.Parameters.Add("@RETURN_VALUE", SqlDbType.Int);
                            ret.Direction = ParameterDirection.ReturnValue;
                        }
                        if (target is DataTable)
                        {
                            new SqlDataAdapter(cmd).Fill((DataTable)target);
                            // ReturnData is the table's row count after filling, which includes
                            // any rows it already held.
                            rc.ReturnData = ((DataTable)target).Rows.Count;
                        }
                        else if (target is DataSet)
                        {
                            new SqlDataAdapter(cmd).Fill((DataSet)target);
                            // For a DataSet, ReturnData is the number of tables rather than a row
                            // count.
                            rc.ReturnData = ((DataSet)target).Tables.Count;
                        }
                        else
                        {
                            rc.ReturnData = cmd.ExecuteNonQuery();
                        }
                        // Success is set first, and the procedure's return value below can still
                        // replace the code.
                        rc.Code = 100;
                        rc.Summary = rc.Message = "成功";
                        // A procedure that returns a negative value reports that value as its failure code,
                        // a positive one (a count, as Wygl_Tenement_GetCustomerByAdvanced returns) as its code;
                        // 0 stays 100 (done), unless it answered a table with no rows (a search that found nothing): then 0.
                        if (ret != null && ret.Value is int && (int)ret.Value < 0)
                        {
                            // E.g. a procedure returning -3 gives Code -3 with the failure text,
                            // and one returning 7 gives Code 7 with the success text.
                            rc.Code = (int)ret.Value;
                            rc.Summary = rc.Message = "失败";
                        }
                        else if (ret != null && ret.Value is int && ((int)ret.Value > 0
                            || target is DataTable && ((DataTable)target).Columns.Count > 0 && ((DataTable)target).Rows.Count == 0))
                        {
                            rc.Code = (int)ret.Value;
                        }
                    }
                }
                finally
                {
                    if (opened) conn.Close();
                }
            }
            catch (SqlException ex)
            {
                // A server error number N becomes Code -N; a number of 0 falls back to -1.
                rc.Code = ex.Number > 0 ? -ex.Number : -1;
                rc.Summary = rc.Message = ex.Message;
                LogError(sql, ex);
            }
            catch (Exception ex)
            {
                // Any other exception also becomes Code -1, with its message as the text.
                rc.Code = -1;
                rc.Summary = rc.Message = ex.Message;
                LogError(sql, ex);
            }
            finally
            {
                // Only a connection that Run created is disposed; a connection the caller passed
                // in stays with the caller.
                if (own && conn != null) conn.Dispose();
            }
            return rc;
        }

        // Logger needs log4net's "WyglLogger" and a web request; without them the statement just isn't logged.
        private static void Log(string sql)
        {
            try { if (System.Web.HttpContext.Current != null) new Logger().LogMessage(sql); } catch { }
        }

        private static void LogError(string sql, Exception ex)
        {
            try { if (System.Web.HttpContext.Current != null) new Logger().LogException(sql, ex); } catch { }
        }
    }
}
