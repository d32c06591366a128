/*
 * Keeps the IsAudit state of a Wygl_Equip_MaintainPlanPrimary row in step with the workflow task
 * that reviews it. DoCustomBusiness finds the row by the PlanID field of the form XML. On the
 * start step (empty StepID) it writes IsAudit 2 and stores the task number in CheckTaskID. On a
 * finished later step it writes IsAudit 1 with the audit date. Reject, Approved, Abort and
 * Continue find the row by CheckTaskID instead, so they only reach rows that the start step has
 * linked. BeforeDelete and BeforeAbort answer yes/no from the current database state, and each
 * string-returning method gives an empty string on success and message text on failure.
 */
using System;
using System.Data;
using System.Xml;
using BelleRia;
using BelleRia.Base;
using BelleRia.BPMWorkFlow;

namespace PrideNex.Process
{
    /// <summary>
    /// 设施设备维护流程完成后的后续处理流程类
    /// </summary>
    public class MaintainPlanPrimaryCheck : CustomBPMHandler
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public MaintainPlanPrimaryCheck()
            : base()
        {
            processName = "设施设备维保计划审核流程";
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="taskid">TaskID</param>
        public MaintainPlanPrimaryCheck(int taskid)
            : base(taskid)
        {
            processName = "设施设备维保计划审核流程";
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="taskid">TaskID</param>
        /// <param name="processName"></param>
        public MaintainPlanPrimaryCheck(int taskid, string processName)
            : base(taskid, processName)
        {
            processName = "设施设备维保计划审核流程";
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
            // A failed update or an exception returns its message; success returns an empty string.
            ReturnCode returnCode = new ReturnCode();
            try
            {
                // id stays 0 when the form has no PlanID node, so the update then targets ID=0.
                long id = 0;
                XmlNode RecordID = doc.SelectSingleNode("XForm/FormData/BPM_LC_设施设备维保计划审核/PlanID");
                if (RecordID != null)
                {
                    // The node text is trimmed before it is converted to a long.
                    id = PublicFuction.CNullToInt64(RecordID.InnerText.Trim());
                }

                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                // An empty StepID marks the start step. It writes IsAudit 2, the same value
                // Continue writes, and CheckTaskID receives the task number that the later hooks
                // filter on. A non-numeric TaskID makes Convert.ToInt32 throw, and the catch turns
                // that into the returned message.
                if (StepID == "")
                {
                    sb.AppendFormat(" update Wygl_Equip_MaintainPlanPrimary set IsAudit={0},CheckTaskID={1} "
                        , 2
                        , Convert.ToInt32(TaskID)
                        );
                    // The WHERE clause is appended as its own fragment. With PlanID 15 and TaskID
                    // 57 the text becomes update ... set IsAudit=2,CheckTaskID=57 where ID=15.
                    sb.AppendFormat(" where ID={0}", id);
                }

                // Only a finished step after the start marks the plan approved. DateTime.Now is
                // written as text, in the current culture's format, inside quotes.
                if (StepID != "" && IsFinished == "1")
                {
                    sb.AppendFormat(" update Wygl_Equip_MaintainPlanPrimary set IsAudit={0},AuditDate='{1}' "
                        , 1
                        , DateTime.Now
                        );
                    sb.AppendFormat(" where ID={0}", id);
                }

                // The two branches test opposite StepID conditions, so sb holds at most one
                // update, and an unfinished later step leaves it empty.
                returnCode = DataSource.Execute(sb.ToString(), null);
                // A step that writes nothing sends no statement, so only a failed update is returned.
                if (sb.Length > 0 && returnCode.Code < 0)
                {
                    return returnCode.Summary;
                }
            }
            catch (Exception e)
            {
                // Any exception, including a failed conversion, becomes code -999 with the message
                // passed through GetReplacedMessage.
                returnCode.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                returnCode.Code = -999;
                return returnCode.Summary;
            }
            return "";
        }

        /// <summary>
        /// 流程驳回时调用
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns>为空表示成功，不为空代表失败信息</returns>
        public override string Reject(bool fromBPM)
        {
            string strSql = "";
            ReturnCode ret = new ReturnCode();
            try
            {
                // This uses the handler's TaskID property rather than a form field. TaskID 57
                // gives ... IsAudit=3,AuditDate='<now>' where CheckTaskID=57, so a plan whose
                // start step never ran is not touched.
                strSql = " update Wygl_Equip_MaintainPlanPrimary set IsAudit="
                    + 3 //审批驳回
                    + ",AuditDate='" + DateTime.Now
                    + "' where CheckTaskID="
                    + Convert.ToInt32(TaskID);

                ret = DataSource.Execute(strSql, null);
            }
            catch (Exception e)
            {
                ret.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                ret.Code = -999;
                return ret.Summary;
            }
            // A negative Code from Execute is a failure; any other code counts as success.
            return ret.Code < 0 ? ret.Summary : "";
        }

        /// <summary>
        /// 流程审批通过时调用
        /// </summary>
        /// <returns>为空表示成功，不为空代表失败信息</returns>
        public override string Approved()
        {
            string strSql = "";
            ReturnCode ret = new ReturnCode();
            try
            {
                // These are the same values as the finished step in DoCustomBusiness, but the row
                // is matched through CheckTaskID.
                strSql = " update Wygl_Equip_MaintainPlanPrimary set IsAudit="
                    + 1 // 完成审批
                    + ",AuditDate='" + DateTime.Now
                    + "' where CheckTaskID="
                    + Convert.ToInt32(TaskID);

                ret = DataSource.Execute(strSql, null);

            }
            catch (Exception e)
            {
                ret.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                ret.Code = -999;
                return ret.Summary;
            }
            return ret.Code < 0 ? ret.Summary : "";
        }

        /// <summary>
        /// 在此方法中判断当前流程能否被删除
        /// </summary>
        /// <param name="fromBPM">是否通过BPM调用的</param>
        /// <returns>如果允许删除则返回True，否则返回false</returns>
        public override bool BeforeDelete(bool fromBPM)
        {
            DataTable dt = new DataTable();
            long ID = 0;
            // Counts the plan rows linked to this task.
            string strSql = "select count(1) nums from "
                + "" + " Wygl_Equip_MaintainPlanPrimary " + " where CheckTaskID = "
                + Convert.ToInt32(TaskID) + "";
            DataSource.Query(strSql, null, dt);
            // With no result row the count stays 0.
            if (dt != null && dt.Rows.Count == 1)
                ID = PublicFuction.CNullToInt64(dt.Rows[0][0]);

            // Deletion is allowed only when no plan references the task, so a count of 1 returns
            // false.
            return (ID <= 0);
        }

        /// <summary>
        /// 流程撤销时调用
        /// </summary>
        /// <param name="fromBPM">是否通过BPM调用的</param>
        /// <returns>为空表示成功，不为空代表失败信息</returns>
        public override string Abort(bool fromBPM)
        {
            string strSql = "";
            ReturnCode ret = new ReturnCode();
            try
            {
                // Abort writes IsAudit 4 and leaves AuditDate as it was.
                strSql = " update Wygl_Equip_MaintainPlanPrimary set IsAudit="
                    + 4 // 审批撤销
                    + " where CheckTaskID="
                    + Convert.ToInt32(TaskID);

                ret = DataSource.Execute(strSql, null);
            }
            catch (Exception e)
            {
                ret.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                ret.Code = -999;
                return ret.Summary;
            }
            return ret.Code < 0 ? ret.Summary : "";
        }

        /// <summary>
        /// 在此方法中判断当前流程能否被撤销
        /// </summary>
        /// <param name="fromBPM">是否通过BPM调用的</param>
        /// <returns>如果允许撤销则返回True，否则返回false</returns>
        public override bool BeforeAbort(bool fromBPM)
        {
            DataTable dt = new DataTable();
            string state = "";
            // The join returns the task's State only when a plan row has this task as its
            // CheckTaskID.
            string strSql = "select a.State from  "
                + "" + BPMDBSetting.DBNameSql + "BPMInstTasks a , " + " Wygl_Equip_MaintainPlanPrimary b where a.TaskID=b.CheckTaskID and "
                + " a.TaskID = " + Convert.ToInt32(TaskID) + "";
            DataSource.Query(strSql, null, dt);
            // With no row, or more than one, state stays empty.
            if (dt != null && dt.Rows.Count == 1)
                state = (PublicFuction.CNullToStr(dt.Rows[0][0])).Trim();

            // Abort is refused only when the task is already Aborted, so a task with no linked
            // plan returns true.
            return (state != "Aborted");
        }

        /// <summary>
        /// 流程继续时调用
        /// </summary>
        /// <param name="fromBPM">是否通过BPM调用的</param>
        /// <returns>为空表示成功，不为空代表失败信息</returns>
        public override string Continue(bool fromBPM)
        {
            string strSql = "";
            ReturnCode ret = new ReturnCode();
            try
            {
                // Continue puts the plan back to IsAudit 2, the same value the start step writes,
                // without touching AuditDate.
                strSql = " update Wygl_Equip_MaintainPlanPrimary set IsAudit="
                    + 2 // 恢复审批
                    + " where CheckTaskID="
                    + Convert.ToInt32(TaskID);

                ret = DataSource.Execute(strSql, null);

            }
            catch (Exception e)
            {
                ret.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                ret.Code = -999;
                return ret.Summary;
            }
            return ret.Code < 0 ? ret.Summary : "";
        }
    }
}
