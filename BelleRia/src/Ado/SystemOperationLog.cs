/*
 * Writes System_OperationLog rows. Every public add overload supplies defaults and calls the
 * private add. That add takes the user from the session when none is given and the IP from the
 * current request when it is null, then inserts one row stamped with the web server's local time.
 */
using System;
using System.Data;
using System.Web;
using BelleRia.Base;

namespace BelleRia.Ado
{
    /// <summary>Rows of System_OperationLog: who did what, from where.</summary>
    public partial class SystemOperationLog
    {
        public ReturnCode add(string summary) { return add(null, summary, null, "", null, "", 0); }

        public ReturnCode add(string summary, string operationType) { return add(null, summary, null, operationType, null, "", 0); }

        public ReturnCode add(string userID, string summary, string ip) { return add(userID, summary, ip, "", null, "", 0); }

        /// <summary>
        /// This overload and the next pass "" as the operation type, so their moduleCode and title
        /// land one argument further right in the private add.
        /// </summary>
        public ReturnCode add(string userID, string summary, string ip, string moduleCode, int logType) { return add(userID, summary, ip, "", moduleCode, "", logType); }

        public ReturnCode add(string userID, string summary, string ip, string moduleCode, string title, int logType) { return add(userID, summary, ip, "", moduleCode, title, logType); }

        private ReturnCode add(string userID, string summary, string ip, string operationType, string moduleCode, string title, int logType)
        {
            HttpContext ctx = HttpContext.Current;
            // An empty userID falls back to the session's UserID, which is 0 when nobody is signed
            // in or there is no session.
            if (string.IsNullOrEmpty(userID)) userID = SystemUsers.UserID.ToString();
            // Only null triggers the request lookup; an empty string passed by a caller is kept as
            // the IP.
            if (ip == null)
            {
                // Reading Request can throw HttpException when the context has no request
                // available, so the IP becomes empty rather than the log failing.
                try { ip = ctx != null ? ctx.Request.UserHostAddress : ""; } catch (HttpException) { ip = ""; }
            }
            ParameterList pl = new ParameterList();
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(userID));
            pl.addParameter("@Summary", SqlDbType.NVarChar, -1, summary);
            pl.addParameter("@IP", SqlDbType.VarChar, 50, ip);
            pl.addParameter("@OperationType", SqlDbType.VarChar, 50, operationType ?? "");
            pl.addParameter("@ModuleCode", SqlDbType.VarChar, 50, moduleCode ?? "");
            pl.addParameter("@Title", SqlDbType.NVarChar, 200, title ?? "");
            pl.addParameter("@LogType", SqlDbType.Int, 0, logType);
            // The time is the web server's DateTime.Now, not the database clock that System_File
            // rows use.
            pl.addParameter("@OpTime", SqlDbType.DateTime, 0, DateTime.Now);
            return DataSource.Execute("Insert Into System_OperationLog (UserID,Summary,IP,OperationType,ModuleCode,Title,LogType,OpTime) Values (@UserID,@Summary,@IP,@OperationType,@ModuleCode,@Title,@LogType,@OpTime)", pl);
        }
    }
}
