/*
 * Keeps an SH_StoreHouseBill requisition in step with its workflow task and freezes or releases
 * the stock it draws. Each hook finds the bill through GetStoreHouseBillID, which reads
 * BPM_物品领用单的流程 by TaskID. It then writes TaskCheckStatus: 1 at the start step, 2 on a finished
 * step, 3 on reject, 4 on recede-restart and 0 on delete. The start step adds each detail line's
 * amount to SH_MaterialBalance.FreezeAmount through UpdateStoreMaterialBalance; reject, restart
 * and delete subtract it. Delete skips the subtraction when the status is already 3 or 4, so a
 * released freeze is not released again.
 */
using BelleRia;
using BelleRia.Ado;
using BelleRia.Base;
using BelleRia.BPMWorkFlow;
using System;
using System.Data;
using System.Xml;
namespace PrideNex.Process
{
    /// <summary>
    /// 物料领用流程流程结束处理类
    /// </summary>
    public class MaterialApplyUser : CustomBPMHandler
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public MaterialApplyUser()
            : base()
        {
            processName = "";//流程名称
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="taskid">TaskID</param>
        public MaterialApplyUser(int taskid)
            : base(taskid)
        {
            processName = "";
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="taskid">TaskID</param>
        /// <param name="processName"></param>
        public MaterialApplyUser(int taskid, string processName)
            : base(taskid,processName)
        {
            processName = "";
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
            ReturnCode ret = new ReturnCode();
            try
            {
                // The ID is 0 when the form table has no row for the task.
                long StoreHouseBillID = GetStoreHouseBillID();//申请ID
                string BillSQL = string.Empty;
                // A finished step after the start marks the bill approved and checked by the
                // current user. Execute's result is not inspected.
                if (StepID != "" && IsFinished == "1")
                {
                    BillSQL= "UPDATE SH_StoreHouseBill SET TaskCheckStatus=2,TaskID=@TaskID,IsCheck=1,CheckUserID='"
                        + SystemUsers.UserID + "',CheckDate=GETDATE() WHERE ID=" + StoreHouseBillID;
                    ParameterList pl = new ParameterList();
                    pl.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID ?? "");
                    DataSource.Execute(BillSQL, pl);
                }
                // The start branch also covers a step named 开始 and is skipped when the base taskID
                // field is -1. It links the bill to the task and freezes its stock.
                if ((StepID == "" || StepName == "开始") && taskID != -1)
                {
                    BillSQL = "UPDATE SH_StoreHouseBill SET TaskCheckStatus=1,TaskID=@TaskID WHERE ID=" + StoreHouseBillID;
                    ParameterList pl = new ParameterList();
                    pl.addParameter("@TaskID", SqlDbType.VarChar, 50, TaskID ?? "");
                    DataSource.Execute(BillSQL, pl);
                    // isAdd 1 adds the detail amounts to FreezeAmount.
                    UpdateStoreMaterialBalance(PublicFuction.CNullToInt(TaskID), StoreHouseBillID, 1);
                }
                // Every unfinished pass refreshes the drawer, the departments and the date from
                // the form.
                if (IsFinished != "1" && taskID != -1)
                {
                    //更新领用部门，日期，领用人，领用人姓名
                    UpdateBillInfo(StoreHouseBillID);
                }
            }
            catch (Exception e)
            {
                ret.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                ret.Code = -999;
            }
            // Only the catch block sets a code in this method.
            return ret.Code < 0 ? ret.Summary : string.Empty;
        }

        /// <summary>
        /// 获取领用单ID
        /// </summary>
        /// <returns></returns>
        private long GetStoreHouseBillID()
        {
            long storeHouseBillID = 0;
            string strSQl = "SELECT * FROM " + BPMUtility.GetDbName(false) + "..BPM_物品领用单的流程 with(nolock) where TaskID=" + TaskID;
            DataTable dt = new DataTable();
            DataSource.Query(strSQl, null, dt);
            if (dt.Rows.Count > 0)
            {
                storeHouseBillID = PublicFuction.CNullToInt64(dt.Rows[0]["storeHouseBillID"]);
            }
            return storeHouseBillID;
        }

        /// <summary>
        /// 回退重做
        /// </summary>
        public override string RecedeRestart(bool fromBPM)
        {
            ReturnCode ret = new ReturnCode();
            try
            {
                // Status 4 keeps the TaskID link and releases the freeze.
                long StoreHouseBillID = GetStoreHouseBillID();//申请ID
                string BillSQL = "UPDATE SH_StoreHouseBill SET TaskCheckStatus=4,TaskID='"
                    + TaskID + "' WHERE ID=" + StoreHouseBillID;
                DataSource.Execute(BillSQL, null);
                UpdateStoreMaterialBalance(TaskID, StoreHouseBillID, 0);
            }
            catch (Exception e)
            {
                ret.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                ret.Code = -999;
            }

            // The result is an empty string only when ret.Code is 100; in this method ret is
            // written only by the catch block.
            if (ret.Code == 100)
            {
                return "";
            }
            else
                return ret.Summary;
        }

        /// <summary>
        /// 流程驳回时调用
        /// </summary>
        /// <param name="fromBPM"></param>
        /// <returns>为空表示成功，不为空代表失败信息</returns>
        public override string Reject(bool fromBPM)
        {
            ReturnCode ret = new ReturnCode();
            try
            {
                long StoreHouseBillID = GetStoreHouseBillID();//申请ID
                // Reject records the checker and the check date, then releases the freeze.
                string BillSQL = "UPDATE SH_StoreHouseBill SET TaskCheckStatus=3,TaskID='"
                    + TaskID + "',IsCheck=1,CheckUserID='" + SystemUsers.UserID + "',CheckDate=GETDATE() WHERE ID=" + StoreHouseBillID;
                DataSource.Execute(BillSQL, null);
                UpdateStoreMaterialBalance(TaskID, StoreHouseBillID, 0);
            }
            catch (Exception e)
            {
                ret.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                ret.Code = -999;
            }

            if (ret.Code == 100)
            {
                return "";
            }
            else
                return ret.Summary;
        }

        /// <summary>
        /// 流程删除时调用
        /// </summary>
        public override string TaskDelete(bool fromBPM)
        {
            ReturnCode ret = new ReturnCode();

            try
            {
                long StoreHouseBillID = GetStoreHouseBillID();//申请ID
                // Status 3 or 4 means Reject or RecedeRestart has already released the freeze. A
                // rejected bill therefore skips the release, while a bill still at status 1 is
                // released once here.
                int taskStatus = GetTaskCheckStatus(StoreHouseBillID);
                //非系统驳回的情况下，则解冻冻结库存
                if (taskStatus != 3 && taskStatus != 4)
                {
                    UpdateStoreMaterialBalance(TaskID, StoreHouseBillID, 0);
                }
                // TaskID 0 detaches the bill from the task.
                string BillSQL = "UPDATE SH_StoreHouseBill SET TaskCheckStatus=0,TaskID=0 WHERE ID=" + StoreHouseBillID;
                DataSource.Execute(BillSQL, null);
            }
            catch (Exception e)
            {
                ret.Summary = new PublicFrame().GetReplacedMessage(e.Message);
                ret.Code = -999;
            }

            if (ret.Code == 100)
            {
                return "";
            }
            else
                return ret.Summary;
        }

        /// <summary>
        /// Returns 0 when the bill row is missing.
        /// </summary>
        private int GetTaskCheckStatus(long storeHouseBillID)
        {
            int result = 0;
            string strSQl = "SELECT TaskCheckStatus FROM SH_StoreHouseBill WITH(NOLOCK) WHERE ID=" + storeHouseBillID;
            DataTable dt = new DataTable();
            DataSource.Query(strSQl, null, dt);
            if (dt.Rows.Count > 0)
            {
                result = PublicFuction.CNullToInt(dt.Rows[0][0]);
            }
            return result;
        }
        private void UpdateStoreMaterialBalance(int TaskID, long storeHouseBillID, int isAdd)
        {
            // Any isAdd other than 1 subtracts.
            string add = "-@Amount";
            if (isAdd == 1)
            {
                add = "+@Amount";
            }
            // The detail lines are copied into a table variable numbered 1..N by IDENTITY and
            // walked in order. The filter on both TaskID and bill ID means a bill linked to
            // another task changes nothing. For lines of 5 and 3 units, rows 1 and 2 adjust their
            // matching balances by 5 and 3. BatchNo comes from the source detail through
            // FromDetialID, and a NULL BatchNo matches no balance row.
            string UpdateStoreMaterialBalanceSQL = @"
                DECLARE @TempDetail TABLE(
	                ID BIGINT IDENTITY,
	                StoreHouseID BIGINT,
	                MaterialID BIGINT,
	                Amount DECIMAL(18,4),
	                BatchNo VARCHAR(100)
                )
                INSERT INTO @TempDetail(StoreHouseID,MaterialID,Amount,BatchNo)
                SELECT b.StoreHouseID,a.MaterialID,a.Amount,c.BatchNo
                FROM SH_StoreHouseBillDetail a WITH(NOLOCK)
                INNER JOIN SH_StoreHouseBill b WITH(NOLOCK) ON a.StoreHouseBillID=b.ID
                LEFT JOIN SH_StoreHouseBillDetail c WITH(NOLOCK) ON c.ID=a.FromDetialID
                WHERE b.TaskID=" + TaskID + " AND b.ID=" + storeHouseBillID + @"

                DECLARE @Count INT,@index INT
                SELECT @Count=COUNT(*) FROM @TempDetail
                SELECT @index=1

                WHILE(@index<=@Count)
                BEGIN
	                DECLARE @StoreHouseID BIGINT,@MaterialID BIGINT,@Amount DECIMAL(18,4),@BatchNo VARCHAR(100)
	                SELECT @StoreHouseID=StoreHouseID,@MaterialID=MaterialID,@Amount=Amount,@BatchNo=BatchNo FROM @TempDetail WHERE ID=@index
	
	                UPDATE SH_MaterialBalance SET FreezeAmount=FreezeAmount" + add + " WHERE MaterialID=@MaterialID AND StoreHouseID=@StoreHouseID AND BatchNo=@BatchNo \r\n" + @"

	                SELECT @index=@index+1
                END
            ";

            DataSource.Execute(UpdateStoreMaterialBalanceSQL, null);
        }

        private void UpdateBillInfo(long storeHouseBillID)
        {
            // Each department ID is the text before the first hyphen with the URL-style prefix
            // removed. For example, the prefix followed by D01-Sales gives D01, and a value with
            // no hyphen gives an empty ID. CreateDate becomes yyyy-mm-dd, and the drawer is the
            // System_Users row whose Account matches DraftAccount.
            string UpdateUserInfoSQL = @"
                DECLARE @DrawDepartmentID VARCHAR(100),@CostDeparmetID VARCHAR(100),@Account VARCHAR(100),@UserID BIGINT,@UserName VARCHAR(100),@CreateDate varchar(10)
                SELECT @Account=DraftAccount,
                @DrawDepartmentID=Replace(Substring(DepartmentFullName,0,charindex('-',DepartmentFullName)),'ObtelixOU://',''),
                @CostDeparmetID=Replace(Substring(CostDepartmentID,0,charindex('-',CostDepartmentID)),'ObtelixOU://',''),
                @CreateDate=convert(varchar(10),CreateDate,121)
                FROM  " + BPMUtility.GetDbName(false) + @"..BPM_物品领用单的流程 WITH(NOLOCK) WHERE TaskID='" + TaskID + @"'
                SELECT @UserID=UserID,@UserName=UserName FROM dbo.System_Users WITH(NOLOCK) WHERE Account=@Account
                UPDATE dbo.SH_StoreHouseBill SET DrawUserID=@UserID,DrawUName=@UserName,DrawDepartmentID=@DrawDepartmentID,CostDeparmetID=@CostDeparmetID,InOutOpdate=@CreateDate WHERE ID='" + storeHouseBillID + "'";
            DataSource.Execute(UpdateUserInfoSQL, null);
        }
    }


}
