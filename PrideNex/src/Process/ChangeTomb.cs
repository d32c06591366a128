/*
 * Connects the workflow engine's reject, recede-restart, delete and custom-step events for one
 * process to stored procedures named after each event. Every handler builds parameters for the
 * task and the session user, runs its procedure, then lets the first cell of the first result row,
 * shaped "code|summary", override the returned code and message. Code 100 counts as success:
 * string handlers return an empty string and BeforeDelete returns true. Any other code hands back
 * the summary or, for BeforeDelete, throws it. Exceptions are folded into code -999 with the
 * replaced message, so the same exit logic applies to them.
 */
namespace PrideNex.Process
{
    using System;
    using System.Data;
    using System.Xml;
    using System.IO.Compression;
    using System.Data.SqlClient;
    using BelleRia;
    using BelleRia.Base;
    using BelleRia.BPMWorkFlow;

    /// <summary>
    /// ChangeTomb CustomBPM Handler
    /// </summary>
    public class ChangeTomb : CustomBPMHandler
    {
        public ChangeTomb()
        {
            processName = "换墓流程";
        }

        public ChangeTomb(int taskid)
            : base(taskid)
        {
            processName = "换墓流程";
        }
		/// <summary>
		/// Unlike the other two constructors, this one leaves the process name to whatever the
		/// caller passes to the base.
		/// </summary>
		public ChangeTomb(int taskid, string processName)
			: base(taskid, processName)
		{
		}
		#region Overrided Methods

        public override string Reject(bool fromBPM)
		{
            DataTable dt = new DataTable();
            ReturnCode rtc = new ReturnCode();
            try
            {
                ParameterList pm = new ParameterList();
                // TaskID is converted to int for the Int parameter. The user comes from the web
                // session, falling back to "1" when no UserID is stored. Without a current
                // HttpContext the session access throws and is caught below as -999.
                pm.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                pm.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                string procName = "Sales_ChangeTomb_BPM_Reject";
                // RunProc's own ReturnCode stays the result when the procedure returns no rows, or
                // returns a first cell without a separator.
                rtc = DataSource.RunProc(procName, pm, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string msg = dt.Rows[0][0].ToString();
                    // IndexOf > 0 requires at least one character before the first '|', so "|text"
                    // or a message with no separator keeps RunProc's code. Example: "-2|Task
                    // locked" gives Code -2 and Summary "Task locked". "100|a|b" gives Code 100
                    // and Summary "a", since only the second segment is kept.
                    if (msg.IndexOf("|") > 0)
                    {
                        rtc.Code = PublicFuction.CNullToInt(msg.Split('|')[0]);
                        rtc.Summary = msg.Split('|')[1];
                    }
                }
            }
            catch (Exception Err)
			{
                // Any failure in building parameters, running the procedure or parsing becomes
                // code -999, which is not 100, so the summary is returned to the workflow.
                rtc.Summary = new PublicFrame().GetReplacedMessage(Err.Message);
                rtc.Code = -999;
			}
            // Only exactly 100 ends quietly; a parsed 0 or a positive code such as 1 still returns
            // its summary.
            if (rtc.Code == 100)//100是正常，负数是错误
                return "";//业务结束
            else
                return rtc.Summary;
        }

        public override string RecedeRestart(bool fromBPM)
		{
            DataTable dt = new DataTable();
            ReturnCode rtc = new ReturnCode();
            try
            {
                ParameterList pm = new ParameterList();
                pm.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                pm.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                // Same parameters, parsing and exit rule as Reject, against the recede-restart
                // procedure.
                string procName = "Sales_ChangeTomb_BPM_RecedeRestart";
                rtc = DataSource.RunProc(procName, pm, dt);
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
			catch(Exception Err)
			{
                rtc.Summary = new PublicFrame().GetReplacedMessage(Err.Message);
                rtc.Code = -999;
			}
            if (rtc.Code == 100)//100是正常，负数是错误
                return "";//业务结束
            else
                return rtc.Summary;
		}
        public override bool BeforeDelete(bool fromBPM)
        {
            DataTable dt = new DataTable();
            ReturnCode rtc = new ReturnCode();
            try
            {
                ParameterList pm = new ParameterList();
                pm.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                pm.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                string procName = "Sales_ChangeTomb_BPM_BeforeDelete";
                rtc = DataSource.RunProc(procName, pm, dt);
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
			catch(Exception Err)
			{
                rtc.Summary = new PublicFrame().GetReplacedMessage(Err.Message);
                rtc.Code = -999;
			}

            // Refusal is reported by throwing NSBPMException with the summary rather than
            // returning false, so a -999 from a caught exception also blocks deletion.
            if (rtc.Code == 100)//100是正常，负数是错误
                return true;//业务结束,可删除
            else
                throw new NSBPMException(rtc.Summary.ToString());//业务没有结束,不可删除.
        }

        public override string TaskDelete(bool fromBPM)
		{
            DataTable dt = new DataTable();
            ReturnCode rtc = new ReturnCode();
            try
            {
                ParameterList pm = new ParameterList();
                pm.addParameter("@TaskID", System.Data.SqlDbType.Int, 0, Convert.ToInt32(TaskID));
                pm.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                // Unlike BeforeDelete, a non-100 result here is returned as text rather than
                // thrown.
                string procName = "Sales_ChangeTomb_BPM_Delete";
                rtc = DataSource.RunProc(procName, pm, dt);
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


#region Utility
		/// <summary>
		/// The procedure's result is parsed. Any code other than 100, including -999 from an
		/// exception, returns the summary to the workflow and stops the step.
		/// </summary>
		public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
		{
            DataTable dt = new DataTable();
            ReturnCode rtc = new ReturnCode();
            try
            {
                ParameterList pm = new ParameterList();
                // Here TaskID is the method's string parameter, which hides the inherited
                // property. It is sent as VarChar(50), together with the step, saved and finished
                // flags exactly as received.
                pm.addParameter("@TaskID", System.Data.SqlDbType.VarChar, 50, TaskID);
                pm.addParameter("@StepID", System.Data.SqlDbType.VarChar, 50, StepID);
                pm.addParameter("@IsSaved", System.Data.SqlDbType.VarChar, 50, isSaved);
                pm.addParameter("@IsFinished", System.Data.SqlDbType.VarChar, 50, IsFinished);
                pm.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"] != null ? System.Web.HttpContext.Current.Session["UserID"].ToString() : "1");
                string procName = "Sales_ChangeTomb_BPM_CustomBusiness";
                rtc = DataSource.RunProc(procName, pm, dt);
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
#endregion
		#endregion
    }
}
