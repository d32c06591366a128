/*
 * Logs every pass through a monthly-report workflow step. For unfinished steps it then calls a
 * stored procedure that links report data to the task. The log entry is saved first with the
 * session user. Method then selects the procedure: "post" runs Sales_BPM_ManagerMonth_SetTaskID
 * and "process" runs Sales_BPM_ManagerMonth_SetSumAndItemID, each given TaskID as @TaskID.
 */
using System;
using System.Data;
using System.Xml;
using ObteLix.Sales.ManagerSum;
using BelleRia;
using BelleRia.BPMWorkFlow;
using System.Web;
using BelleRia.Base;

namespace PrideNex.Process
{
    /// <summary>
    /// 管理者月报流程
    /// </summary>
    public class ManagerMonthReport : CustomBPMHandler
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public ManagerMonthReport()
            : base()
        {
            processName = "管理者月报流程";
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="taskid">TaskID</param>
        public ManagerMonthReport(int taskid)
            : base(taskid)
        {
            processName = "管理者月报流程";
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="taskid">TaskID</param>
        /// <param name="processName"></param>
        public ManagerMonthReport(int taskid, string processName)
            : base(taskid, processName)
        {
        }

        /// <summary>
        /// 用这个方法实现这个的DoCustomBusiness方法
        /// </summary>
        /// <param name="TaskID"></param>
        /// <param name="StepID"></param>
        /// <param name="Method"></param>
        /// <param name="IsFinished"></param>
        /// <param name="doc"></param>
        /// <param name="isSaved"></param>
        /// <returns></returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            //当经过此节点时
            //记录操作记录
            ManagerMonthOpLog opLogObj = new ManagerMonthOpLog();
            // The session user ID is sent as text, or "0" when the session has none. This call
            // needs HttpContext.Current with a session and sits outside any try, so an exception
            // here reaches the caller.
            ReturnCode ret = opLogObj.Save(HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "0", TaskID);

            // Method is compared case-insensitively. Only unfinished steps (IsFinished "0") with a
            // non-empty TaskID reach the procedures.
            if (Method.ToLower() == "post" && !string.IsNullOrEmpty(TaskID) && IsFinished == "0")
            {
                //选中“管理者月报”或“工作总结”，保存数据，更新管理者月报/工作总结数据的流程ID
                DataTable dt = new DataTable();
                ReturnCode ret1 = new ReturnCode();
                try
                {
                    ParameterList pl = new ParameterList();
                    // TaskID is passed as text to an Int parameter declared with size 64.
                    pl.addParameter("@TaskID", SqlDbType.Int, 64, TaskID);
                    string procedureName = "Sales_BPM_ManagerMonth_SetTaskID";
                    // ret1 is not inspected after the call; only an exception produces a returned
                    // message.
                    ret1 = DataSource.RunProc(procedureName, pl, dt);
                }
                catch (Exception ee)
                {
                    ret1.Summary = new PublicFrame().GetReplacedMessage(ee.Message);
                    ret1.Code = -999;
                    return ret1.Summary;
                }
            }

            // "post" and "process" exclude each other, so at most one procedure runs per call.
            if (Method.ToLower() == "process" && !string.IsNullOrEmpty(TaskID) && IsFinished == "0")
            {
                //重填数据后，添加保存时，更新审批表关联月报/工作总结的流程ID
                DataTable dt = new DataTable();
                ReturnCode ret1 = new ReturnCode();
                try
                {
                    ParameterList pl = new ParameterList();
                    pl.addParameter("@TaskID", SqlDbType.Int, 64, TaskID);
                    string procedureName = "Sales_BPM_ManagerMonth_SetSumAndItemID";
                    ret1 = DataSource.RunProc(procedureName, pl, dt);
                }
                catch (Exception ee)
                {
                    ret1.Summary = new PublicFrame().GetReplacedMessage(ee.Message);
                    ret1.Code = -999;
                    return ret1.Summary;
                }
            }
            // The log result is not passed back. An empty string is returned unless a procedure
            // call throws, in which case its message is returned.
            return string.Empty;
        }

    }
}
