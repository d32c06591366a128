/*
 * Keeps an SH_MaterialApplyBuyBill purchase request's approval columns in step with its workflow
 * task. When IsAgileCostControl is on, it also calls the budget service through
 * AgileCostControl.sendRequest. At the start step DoCustomBusiness sends Fin_ForeignBudget_Frozen
 * with the bill's budget line, and it reads the bill ID from the form XML; the lifecycle hooks
 * instead resolve the bill from BPM_标准_物料申购审核 by TaskID. Reject, delete, both restarts, a recede
 * to the start node and approval each call AgileWorkFlowAction first, which sends
 * Fin_ForeignBudget_UnFrozen, and they stop before touching the bill if it returns a message. A
 * ReturnCode of 100 is treated as success; any other code returns its Message.
 */
using Obtelix.Interface;
using BelleRia;
using BelleRia.Ado;
using BelleRia.Base;
using BelleRia.BPMWorkFlow;
using System;
using System.Collections;
using System.Data;
using System.Xml;
using System.Web;
namespace PrideNex.Process
{
    /// <summary>
    /// 物料申购流程流程结束处理类
    /// </summary>
    public class MaterialApplyBuyBill : CustomBPMHandler
    {
        /// <summary>
        /// 是否启用敏捷成本控制
        /// </summary>
        public bool IsAgileCostControl = new SystemParamValue().getParamValue("30502020", "5") == "1";

        /// <summary>
        /// 构造函数
        /// </summary>
        public MaterialApplyBuyBill()
            : base()
        {
            processName = "";//流程名称
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="taskid">TaskID</param>
        public MaterialApplyBuyBill(int taskid)
            : base(taskid)
        {
            processName = "";
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="taskid">TaskID</param>
        /// <param name="processName"></param>
        public MaterialApplyBuyBill(int taskid, string processName)
            : base(taskid,processName)
        {
            processName = "";
        }


        /// <summary>
        /// 流程驳回时调用
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns>为空表示成功，不为空代表失败信息</returns>
        public override string Reject(bool fromBPM)
        {
            //敏捷成本解冻金额
            string result = AgileWorkFlowAction();
            // If the budget call fails, the bill is left unchanged and the budget message is
            // returned.
            if (result != "")
            {
                return result;
            }
            // Reject marks the bill checked (IsCheck 1) with ApproveResult 0.
            ReturnCode ret = UpdateRecord(Convert.ToInt32(TaskID), "Reject");
            if (ret.Code != 100)
            {
                return ret.Message;
            }
            return "";
        }
        /// <summary>
        /// 流程删除时调用
        /// </summary>
        /// <returns>为空表示成功，不为空代表失败信息</returns>
        public override string TaskDelete(bool fromBPM)
        {
            string result = AgileWorkFlowAction();
            if (result != "")
            {
                return result;
            }
            // Delete detaches the bill from the task and clears every check and approval field,
            // setting ApproveResult to 100.
            ReturnCode ret = UpdateRecord(Convert.ToInt32(TaskID), "Delete");
            if (ret.Code != 100)
            {
                return ret.Message;
            }
            return "";
        }
        /// <summary>
        /// 流程回退重做时调用
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns>为空表示成功，不为空代表失败信息</returns>
        public override string RecedeRestart(bool fromBPM)
        {
            string result = AgileWorkFlowAction();
            if (result != "")
            {
                return result;
            }
            // Recede-restart only resets IsCheck to 0 and leaves the dates and results as they
            // were.
            ReturnCode ret = UpdateRecord(Convert.ToInt32(TaskID), "RecedeRestart");
            if (ret.Code != 100)
            {
                return ret.Message;
            }
            return "";
        }
        /// <summary>
        /// 流程取回重做时调用
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns>为空表示成功，不为空代表失败信息</returns>
        public override string PickBackRestart(bool fromBPM)
        {
            string result = AgileWorkFlowAction();
            if (result != "")
            {
                return result;
            }
            // Pick-back restart shares the RecedeRestart branch, so both leave the bill in the
            // same state.
            ReturnCode ret = UpdateRecord(Convert.ToInt32(TaskID), "RecedeRestart");
            if (ret.Code != 100)
            {
                return ret.Message;
            }
            return "";
        }
        /// <summary>
        /// 流程回退时调用
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <param name="fromStepID">出发节点id</param>
        /// <param name="toStepIDs">目标节点id</param>
        /// <returns>为空表示成功，不为空代表失败信息</returns>
        public override string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            //回退到开始节点时取消冻结
            string strSql = " select NodeName from " + BPMDBSetting.DBName + "..BPMInstProcSteps a where a.StepID=" + toStepIDs[0];
            // toStepIDs must hold at least one ID. Only the first target is looked up, in the BPM
            // database named by BPMDBSetting.DBName.
            DataTable dt = new DataTable();
            DataSource.Query(strSql, null, dt);
            // Unless exactly one row comes back and the node is named 开始, nothing is sent or
            // updated and success is returned.
            if (dt.Rows.Count == 1)
            {
                string NodeName = PublicFuction.CNullToStr(dt.Rows[0][0]).Trim();
                if (NodeName.Equals("开始"))
                {
                    //敏捷成本解冻金额
                    string result = AgileWorkFlowAction();
                    if (result != "")
                    {
                        return result;
                    }
                    ReturnCode ret = UpdateRecord(Convert.ToInt32(TaskID), "RecedeRestart");
                    if (ret.Code != 100)
                    {
                        return ret.Message;
                    }
                }
            }
            return "";
        }
        /// <summary>
        /// 流程结束时处理
        /// </summary>
        /// <param name="doc">XmlDocument</param>
        /// <param name="TaskID">TaskID</param>
        /// <param name="StepID">StepID</param>
        /// <param name="Method">Method</param>
        /// <param name="IsFinished">IsFinished</param>
        /// <param name="isSaved">isSaved</param>
        /// <returns>自定义的业务，每当流程流转一次调用此方法，通过Method为Submit可知流转到下个节点</returns>
        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            XmlNode nodeRecordID = doc.SelectSingleNode("XForm/FormData/BPM_标准_物料申购审核/RecordID");
            XmlNode nodeIsEditMaterial = doc.SelectSingleNode("XForm/FormData/BPM_标准_物料申购审核/IsEditMaterial");
            //开始节点
            if (StepID == "" && IsAgileCostControl)
            {
                // The process query must return a row, because Rows[0] is read without a check.
                DataTable dtb = getProcessData(TaskID.ToString());
                // The one-element JSON array is built by hand. ItemName and Detail are escaped
                // with JavaScriptStringEncode, the other values are inserted as they are, and
                // ForeignID is the task number, so TaskID 57 gives "ForeignID":"57".
                string detail = "[{";
                detail += "\"PlanID\":\"" + PublicFuction.CNullToStr(dtb.Rows[0]["BudgetPlanID"]) + "\",";
                detail += "\"ItemCode\":\"" + PublicFuction.CNullToStr(dtb.Rows[0]["BudgetItemCode"]) + "\",";
                detail += "\"ItemName\":\"" + HttpUtility.JavaScriptStringEncode(PublicFuction.CNullToStr(dtb.Rows[0]["BudgetItemName"])) + "\",";
                detail += "\"Money\":\"" + PublicFuction.CNullToStr(dtb.Rows[0]["Money"]) + "\",";
                detail += "\"ForeignID\":\"" + TaskID + "\",";
                detail += "\"Detail\":\"" + HttpUtility.JavaScriptStringEncode(PublicFuction.CNullToStr(dtb.Rows[0]["Remarks"])) + "\"";
                detail += "}]";

                Hashtable ht = new Hashtable();
                ht.Add("TaskID", TaskID);
                ht.Add("Num", PublicFuction.CNullToStr(dtb.Rows[0]["Number"]));
                // The finished JSON is URL-encoded before it goes into the request table.
                ht.Add("Detail", HttpUtility.UrlEncode(detail));

                // A non-empty reply is an error and ends the call before any bill update.
                string info = new AgileCostControl().sendRequest("Fin_ForeignBudget_Frozen", ht);
                if (!string.IsNullOrEmpty(info))
                {
                    return info;
                }
            }
            //审批结果不通过、重新编辑更新记录TaskID
            if (IsFinished.Equals("0") && nodeRecordID != null && !nodeRecordID.InnerText.Equals("") && !TaskID.Equals("") && !TaskID.Equals("-1"))
            {
                // This is reached on unfinished steps only when RecordID has text and TaskID is
                // neither empty nor -1. The bill is first re-linked to this task. Non-numeric
                // RecordID text throws here, outside any try.
                int id = Convert.ToInt32(nodeRecordID.InnerText);
                ReturnCode retInfo = UpdateRecordInfo(id, Convert.ToInt32(TaskID));
                if (retInfo.Code != 100)
                {
                    return retInfo.Message;
                }
                //编辑物料信息
                if (nodeIsEditMaterial != null)
                {
                    //不编辑
                    if (nodeIsEditMaterial.InnerText.Equals("0") || nodeIsEditMaterial.InnerText.Equals(""))
                    {
                        // IsEditMaterial "0" or empty stores IsCheck 2, and "1" stores 0. Any
                        // other value, or a missing node, leaves IsCheck unchanged.
                        ReturnCode retInfo1 = UpdateRecord(id, 2, TaskID, StepID);
                        if (retInfo1.Code != 100)
                        {
                            return retInfo1.Message;
                        }
                    }//编辑后需要重新审批
                    else if (nodeIsEditMaterial.InnerText.Equals("1"))
                    {
                        ReturnCode retInfo1 = UpdateRecord(id, 0, TaskID, StepID);
                        if (retInfo1.Code != 100)
                        {
                            return retInfo1.Message;
                        }
                    }
                }
            }
            //结果通过更新状态

            if (IsFinished.Equals("1") && nodeRecordID != null && !nodeRecordID.InnerText.Equals(""))
            {
                //敏捷成本预算扣减金额
                string result = AgileWorkFlowAction();
                // On a finished step the unfreeze runs before the bill is marked approved, so a
                // failed budget call leaves the bill unapproved.
                if (result != "")
                {
                    return result;
                }
                int ApproveResult = 1;//通过
                int id = Convert.ToInt32(nodeRecordID.InnerText);
                // Status 1 together with ApproveResult 1 records the approval.
                ReturnCode retInfo = UpdateRecord(id, 1, TaskID, StepID, ApproveResult);
                if (retInfo.Code != 100)
                {
                    return retInfo.Message;
                }
            }
            return "";
        }
        /// <summary>
        /// 更新记录表taskID
        /// </summary>
        /// <param name="id">记录表ID</param>
        /// <param name="taskId">taskID</param>
        /// <returns></returns>
        private ReturnCode UpdateRecordInfo(int id, int taskId)
        {
            // Both values are bound as parameters rather than placed in the text.
            string strSql = "update SH_MaterialApplyBuyBill set TaskID=@TaskID where ID=@RecordID";
            ParameterList pl = new ParameterList();
            pl.addParameter("@TaskID", SqlDbType.Int, 0, taskId);
            pl.addParameter("@RecordID", SqlDbType.BigInt, 0, id);
            return DataSource.Execute(strSql, pl);
        }
        /// <summary>
        /// 更新审批状态 StepID=""表示非流程走动
        /// </summary>
        /// <param name="id">记录表ID</param>
        /// <param name="Status">0:审批驳回重新编辑,1:审批通过,2:审批驳回不编辑</param>
        /// <param name="TaskID"></param>
        /// <param name="StepID"></param>
        /// <returns></returns>
        private ReturnCode UpdateRecord(int id, int Status, string TaskID, string StepID)
        {
            SystemParamValue spv = new SystemParamValue();
            string dbV2 = spv.getParamValue("100801", "2");
            string strSql = "";

            strSql += " declare @UserID bigint ";
            strSql += "  select @UserID=" + SystemUsers.UserID + " ";
            // Only IsCheck changes, with @Status and @RecordID bound as parameters.
            strSql += " update SH_MaterialApplyBuyBill set IsCheck=@Status where ID=@RecordID";
            ParameterList pl = new ParameterList();
            pl.addParameter("@Status", SqlDbType.Int, 0, Status);
            pl.addParameter("@RecordID", SqlDbType.BigInt, 0, id);
            return DataSource.Execute(strSql, pl);
        }

        /// <summary>
        /// 更新审批状态 审批结果通过或不通过
        /// </summary>
        /// <param name="id">记录表ID</param>
        /// <param name="Status">0:审批驳回重新编辑,1:审批通过,2:审批驳回不编辑</param>
        /// <param name="TaskIDstring"></param>
        /// <param name="StepID"></param>
        /// <param name="ApproveResult">审批结果 1:审批通过,0：审批不通过</param>
        /// <returns></returns>
        private ReturnCode UpdateRecord(int id, int Status, string TaskIDstring, string StepID, int ApproveResult)
        {
            SystemParamValue spv = new SystemParamValue();
            string dbV2 = spv.getParamValue("100801", "2");
            string strSql = "";

            strSql += " declare @UserID bigint ";
            strSql += "  select @UserID=" + SystemUsers.UserID + " ";

            // The check and approval dates come from the server clock, and both the checker and
            // the approver are set to the current user. ApproveResult is inserted as a literal
            // number.
            strSql += " update SH_MaterialApplyBuyBill set IsCheck=@Status,CheckDate=getdate(),CheckerID=@UserID,ApproveDate=getdate(),ApproveResult= " + ApproveResult + ",ApproverID=@UserID where ID=@RecordID;";
            //若启用参数“采购申请使用审批调价”且物料经过了审批阶段，则将修改后的物料单价赋值到价格栏位
            SystemParamValue systemParamValue = new SystemParamValue();
            if (systemParamValue.getParamValue("3050201515", "1") == "1")
            {
                // Runs in the same batch, after the bill update. A detail line with no CheckPrice
                // gets price 0.
                strSql += " update SH_MaterialApplyBuyBillDetail set Price=IsNull(CheckPrice,0) where MaterialApplyBuyBillID=@RecordID;";
            }
            ParameterList pl = new ParameterList();
            pl.addParameter("@Status", SqlDbType.Int, 0, Status);
            pl.addParameter("@RecordID", SqlDbType.BigInt, 0, id);
            return DataSource.Execute(strSql, pl);
        }

        /// <summary>
        /// 按流程状态更新审批的单据
        /// </summary>
        private ReturnCode UpdateRecord(int TaskID, string TypeName)
        {
            SystemParamValue spv = new SystemParamValue();
            string dbV2 = spv.getParamValue("100801", "2");
            string strSql = "";
            strSql += " declare @RecordID bigint ";
            // The bill ID is looked up in SQL from the database named by system parameter 100801.
            // When no row matches, @RecordID stays NULL and every following update matches
            // nothing.
            strSql += " select @RecordID=RecordID from " + dbV2 + "..BPM_标准_物料申购审核 a where a.TaskID=" + TaskID + " ";
            //驳回
            if (TypeName == "Reject")
            {
                strSql += " declare @UserID bigint";
                strSql += "  select @UserID=" + SystemUsers.UserID + " ";
                strSql += " update SH_MaterialApplyBuyBill set IsCheck='1',CheckDate=getdate(),ApproveResult='0',ApproveDate=getdate(),ApproverID=@UserID,CheckerID=@UserID where ID=@RecordID ";
            }
            //删除
            if (TypeName == "Delete")
                strSql += " update SH_MaterialApplyBuyBill set TaskID='0',IsCheck='0',CheckDate=null,ApproveResult='100',ApproveDate=null,ApproverID=null,CheckerID=null where ID=@RecordID";
            //回退重做
            if (TypeName == "RecedeRestart")
                strSql += " update SH_MaterialApplyBuyBill set IsCheck='0' where ID=@RecordID";

            // Values are inlined in the text, so the parameter list is empty. An unknown TypeName
            // runs only the lookup.
            ParameterList pl = new ParameterList();
            return DataSource.Execute(strSql, pl);
        }



        /// <summary>
        /// 流程审批通过时调用
        /// </summary>
        /// <returns>为空表示成功，不为空代表失败信息</returns>
        public override string Approved()
        {
            //敏捷成本预算扣减金额
            string result = AgileWorkFlowAction();
            if (result != "")
            {
                return result;
            }
            // Approved resolves RecordID by TaskID. With no single matching row, nothing is
            // updated and success is returned.
            string strSql = " select RecordID from " + BPMDBSetting.DBName + "..BPM_标准_物料申购审核 a where a.TaskID=" + TaskID;
            DataTable dt = new DataTable();
            DataSource.Query(strSql, null, dt);
            int RecordID = 0;
            if (dt.Rows.Count == 1)
            {
                RecordID = PublicFuction.CNullToInt(dt.Rows[0][0]);
                // This is the same update a finished step makes in DoCustomBusiness.
                ReturnCode retInfo = UpdateRecord(RecordID, 1, "", "", 1);
                if (retInfo.Code != 100)
                {
                    return retInfo.Message;
                }
            }
            return "";
        }

        /// <summary>
        /// 敏捷成本工作流控制
        /// </summary>
        /// <returns></returns>
        public string AgileWorkFlowAction()
        {
            // With the flag off, this returns an empty string without any query.
            if (IsAgileCostControl)
            {
                DataTable dtb = getProcessData(TaskID.ToString());

                Hashtable ht = new Hashtable();
                ht.Add("TaskID", TaskID);
                // Every caller sends this same request; only the State read from BPMInstTasks
                // differs, and the query trims it.
                ht.Add("State", PublicFuction.CNullToStr(dtb.Rows[0]["State"]));

                string info = new AgileCostControl().sendRequest("Fin_ForeignBudget_UnFrozen", ht);
                if (!string.IsNullOrEmpty(info))
                {
                    return info;
                }
            }
            return "";
        }



        private DataTable getProcessData(string taskID)
        {
            SystemParamValue spv = new SystemParamValue();
            // The LEFT JOINs keep the row even when the bill or task row is missing, leaving those
            // columns null. Backslashes in 备注 become full-width commas. The query filters on the
            // handler's TaskID property.
            string strSql = @"SELECT Number,REPLACE(备注,'\', '，') as Remarks,合计金额 as Money,RTRIM(LTRIM(c.State)) as State,b.BudgetPlanID,b.BudgetPlanName,b.BudgetItemCode,b.BudgetItemName FROM " + BPMDBSetting.DBName + @"..BPM_标准_物料申购审核 a 
                            LEFT JOIN SH_MaterialApplyBuyBill b ON a.RecordID = b.ID
                            LEFT JOIN " + BPMDBSetting.DBName + @"..BPMInstTasks c ON a.TaskID=c.TaskID
                            WHERE   a.TaskID=" + TaskID + @" ";
            ParameterList pl = new ParameterList();
            DataTable dt = new DataTable();
            DataSource.Query(strSql, pl, dt);
            return dt;
        }
    }
}
