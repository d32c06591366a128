/*
 * Reads and writes equipment maintenance records that belong to maintenance plans, using the
 * inherited Parameters, submit and DataSource members of BusinessBase. The readers check their ID
 * input with SqlNumber or SqlNumberList, place the parsed numbers into SQL text, and return null
 * for bad input or a failed query. The writers call SetParamters to fill Parameters before calling
 * submit. add and the long update then run a follow-up batch that links the current user's
 * uploaded files, copies EquipStatus onto the plan and, for FinishStatus "1" or "2", marks the
 * plan finished. BacthAdd copies one record and its linked rows onto other plans in a single
 * batch, and all quoted text goes through EscapeSql.
 */
using System;
using System.Data;
using System.Globalization;
using System.Text;
using BelleRia;
using BelleRia.Base;
using System.Web;

namespace WyglClass.Equip
{
    public class Maintenance : BelleRia.BusinessBase
    {
        /// <summary>
        /// The base receives the table name Wygl_Equip_Maintenance, which is the table the SQL
        /// below reads as b and copies within in BacthAdd.
        /// </summary>
        public Maintenance()
            : base("Wygl_Equip_Maintenance")
        { }


        /// <summary>
        /// 根据任务ID获取维护信息
        /// </summary>
        /// <param name="PlanID">任务ID</param>
        public DataTable getMaintenanceByPlanID(string PlanID)
        {
            string planID;
            try
            {
                // PlanID must parse as a long, so " 12 " becomes "12". Input such as "12a", an
                // empty string or null ends the method with null before any query runs.
                planID = SqlNumber(PlanID);
            }
            catch (FormatException)
            {
                return null;
            }
            // Starts from the plan, so the result has one row per maintenance record of that plan,
            // newest first. A plan with no records still gives one row with the b columns null,
            // and an unknown plan ID gives an empty table.
            string sql = @" select a1.IsAudit,b.CheckUserName,a.EquipStatus,b.ReMark MRemark, a.UnusualFinishReason,a.FinishStatus,
 d.UserName MaintainUserName0,
 e.UserName MonitorUserName,
 f.CustomerName MaintainCompanyName0,
 g.EquipName EquipName, g.EquipID EquipID, b.* 
 from Wygl_Equip_MaintainPlan a with(nolock)
 left join Wygl_Equip_MaintainPlanPrimary a1 with(nolock) on a.PrimaryPlanID=a1.ID left join Wygl_Equip_Maintenance b with(nolock) on a.ID = b.PlanID
 left join System_Users d with(nolock) on b.MaintainUserID = d.UserID
 left join System_Users e with(nolock) on b.MonitorUserID =  e.UserID
 left join Wygl_Tenement_CustomerInfo f with(nolock) on b.MaintainCompanyID =  f.ID
 left join Wygl_Equip_Equip g with(nolock) on a.EquipID = g.ID 
 where a.id=" + planID + @"
 order by b.ID desc";
            DataTable dt = new DataTable();

            try
            {
                // Any query failure also returns null, so callers cannot tell a failed query from
                // a non-numeric ID.
                DataSource.Query(sql, null, dt);
            }
            catch 
            {
                return null;
            }
            return dt;
        }

        /// <summary>
        /// 根据任务ID获取设备信息
        /// </summary>
        /// <param name="PlanID">任务ID</param>
        public DataTable getMainPlansByPlanID(string PlanID)
        {
            string planIDs;
            try
            {
                // Accepts a comma list, so "3, 5" becomes "3,5". An empty element, as in "3,,5",
                // fails the whole list and returns null.
                planIDs = SqlNumberList(PlanID);
            }
            catch (FormatException)
            {
                return null;
            }
            // Returns one row per listed plan with its equipment columns, ordered by equipment ID
            // descending. A plan without a matching equipment row keeps null equipment columns.
            string sql = @" select a1.IsAudit,a.id,b.*  from Wygl_Equip_MaintainPlan a with(nolock)
 left join Wygl_Equip_MaintainPlanPrimary a1 with(nolock) on a.PrimaryPlanID=a1.ID left join Wygl_Equip_Equip b with(nolock) on a.EquipID = b.ID
 where a.id in (" + planIDs + @")
 order by b.ID desc";
            DataTable dt = new DataTable();

            try
            {
                DataSource.Query(sql, null, dt);
            }
            catch
            {
                return null;
            }
            return dt;
        }

        /// <summary>
        /// 根据任务ID获取日常巡检信息
        /// </summary>
        /// <param name="planID">任务ID</param>
        public DataTable GetByClassScheduleID(string planID)
        {
            string maintainPlanID;
            try
            {
                // The argument is matched against MaintainPlanItem.MaintainPlanID, so it is a plan
                // ID whatever the method name says.
                maintainPlanID = SqlNumber(planID);
            }
            catch (FormatException)
            {
                return null;
            }
            // The comma join works as an inner join, so plan items without a matching schedule
            // item are left out of the result.
            string sql = @" select  a.*,b.ItemName from Wygl_Equip_MaintainPlanItem  a with(nolock) ,[Wygl_Equip_EquipClassSchduleItem] b with(nolock) where a.ClassSchduleItemID =b.id and a.MaintainPlanID ="+maintainPlanID+@"  order by a.ID desc";
            DataTable dt = new DataTable();

            try
            {
                DataSource.Query(sql, null, dt);
            }
            catch
            {
                return null;
            }
            return dt;
        }
        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="PlanID">任务ID</param>
        /// <param name="CheckContent">检查记录</param>
        /// <param name="CheckDate">检查时间</param>
        /// <param name="CheckUserID">检查人ID</param>
        /// <param name="CheckUserName">检查人</param>
        /// <param name="MaintainContent">维修记录</param>
        /// <param name="MaintainCompanyID">维修公司ID</param>
        /// <param name="MaintainCompanyName">维修公司</param>
        /// <param name="MaintainUserName">维修人</param>
        /// <param name="MaintainUserID">维修人ID</param>
        /// <param name="MaintainBeginDate">开始维修时间</param>
        /// <param name="MaintainEndDate">维修完成时间</param>
        /// <param name="MonitorContent">主管评估</param>
        /// <param name="MonitorUserID">主管评估ID</param>
        /// <param name="MonitorDate">主管评估时间</param>
        /// <param name="Attachment">附件</param>
        /// <param name="FileID">文件ID</param>
        /// <param name="EquipStatus">完好情况</param>
        /// <param name="ReMark">备注</param>
        public string add(string PlanID, string CheckContent, string CheckDate, string CheckUserID, string CheckUserName, string MaintainContent,
            string MaintainCompanyID, string MaintainCompanyName, string MaintainUserName, string MaintainUserID, string MaintainBeginDate, string MaintainEndDate,
            string ManHour, string MonitorContent, string MonitorUserID, string MonitorDate, string Attachment, string FileID, string BatchNo, string EquipStatus, string ReMark, string FinishStatus, string UnusualFinishReason)
        {
            string planID;
            try
            {
                // This check runs before any parameter is added, so a non-numeric PlanID returns
                // "-1" with nothing collected and nothing submitted.
                planID = SqlNumber(PlanID);
            }
            catch (FormatException)
            {
                return "-1";
            }

            // @PlanID receives the text as passed in. Its parsed form, planID, is used only in the
            // SQL strings built below.
            Parameters.addParameter("@PlanID", PlanID);
            // Type 1 marks text, date and hour columns that stay null when empty. Type 2 marks ID
            // columns, which become "0" when empty.
            SetParamters("CheckContent", CheckContent, 1);
            SetParamters("CheckDate", CheckDate, 1);
            SetParamters("CheckUserID", CheckUserID,2);
            SetParamters("CheckUserName", CheckUserName,1);
            SetParamters("MaintainContent", MaintainContent, 1);
            SetParamters("MaintainCompanyID", MaintainCompanyID, 2);
            SetParamters("MaintainCompanyName", MaintainCompanyName, 1);
            SetParamters("MaintainUserName", MaintainUserName, 1);
            SetParamters("MaintainUserID", MaintainUserID,2);
            SetParamters("MaintainBeginDate", MaintainBeginDate, 1);
            SetParamters("MaintainEndDate", MaintainEndDate, 1);
            SetParamters("ManHour", ManHour, 1);
            SetParamters("MonitorContent", MonitorContent, 1);
            SetParamters("MonitorUserID", MonitorUserID,2);
            SetParamters("MonitorDate", MonitorDate, 1);
            SetParamters("Attachment", Attachment, 1);
            SetParamters("BatchNo", BatchNo, 1);
            SetParamters("FileID", FileID,2);
            SetParamters("ReMark", ReMark,1);

            // FinishSql stays empty for any FinishStatus other than "1" or "2", null included, and
            // the plan's finish fields are then left unchanged.
            string FinishSql = string.Empty;
            if (FinishStatus == "1")
            {
                //正常巡检完成 0未完成，1完成
                FinishSql = @"Update Wygl_Equip_MaintainPlan Set FinishStatus = 1,Status=1, UnusualFinishReason ='" + EscapeSql(UnusualFinishReason) + "' where  ID= " + planID + "";
            }
            else if (FinishStatus == "2")
            {
                //异常完成
                FinishSql = @"Update Wygl_Equip_MaintainPlan Set FinishStatus = 2,Status=2, UnusualFinishReason ='" + EscapeSql(UnusualFinishReason) + "' where  ID= " + planID + "";
            }

            // Only code 100 counts as success. Any other code returns "-1" and skips the follow-up
            // batch.
            int code = submit(OperatorType.Add, LoggerType.None);
            if (code == 100)
            {
                DataTable dt = new DataTable();
                // Reading Session["UserID"] also happens inside this try, so a missing session
                // value returns "-1" just as an SQL failure does.
                try
                {
                    // An empty EquipStatus or FileID counts as 0, as SetParamters stores it. A
                    // non-numeric one throws here and is caught, so the method returns "-1" after the
                    // insert has already been submitted.
                    string equipStatus = SqlNumber(string.IsNullOrEmpty(EquipStatus) ? "0" : EquipStatus);
                    // The batch first selects the highest record ID for this plan and batch
                    // number, or 0 if none match. It then gives FileID to files that the session
                    // user created on the server's current day and that still have FileID 0.
                    // Finally it writes EquipStatus to the plan only when the value differs,
                    // followed by FinishSql. For planID 12 and BatchNo "B1", with records 40 and
                    // 41 matching, the select returns 41.
                    string UpdSql = @"select isnull(Max(id),0) from Wygl_Equip_Maintenance with(nolock) where PlanID = " + planID + @" and BatchNo = '" + EscapeSql(BatchNo) + @"';
"
+ @"Update System_File Set FileID = " + SqlNumber(string.IsNullOrEmpty(FileID) ? "0" : FileID) + " where FileID=0 and DATEDIFF(DD,GETDATE(),DateTime)=0 and CreateUserID=" + HttpContext.Current.Session["UserID"].ToString() + @";
" 
+ @"Update a Set a.EquipStatus = " + equipStatus + " from Wygl_Equip_MaintainPlan a  where  ID= " + planID + " and not exists(select 1 from Wygl_Equip_MaintainPlan with(nolock) where ID= " + planID + " and EquipStatus = " + equipStatus + " ) " + FinishSql + ";";

                    DataSource.Query(UpdSql, null, dt);
                }
                catch
                {
                    return "-1";
                }
                
                // Returns the first cell of dt as text, the ID from the leading select, for
                // example "41". It is "0" when no record has this PlanID and BatchNo.
                return dt.Rows[0][0].ToString();
            }
            else
                return "-1";
        }

        /// <summary>
        /// 修改
        /// </summary>
        /// <param name="MaintenanceID">维护ID</param>
        /// <param name="PlanID">任务ID</param>
        /// <param name="CheckContent">检查记录</param>
        /// <param name="CheckDate">检查时间</param>
        /// <param name="CheckUserID">检查人ID</param>
        /// <param name="CheckUserName">检查人</param>
        /// <param name="MaintainContent">维修记录</param>
        /// <param name="MaintainCompanyID">维修公司ID</param>
        /// <param name="MaintainCompanyName">维修公司</param>
        /// <param name="MaintainUserName">维修人</param>
        /// <param name="MaintainUserID">维修人ID</param>
        /// <param name="MaintainBeginDate">开始维修时间</param>
        /// <param name="MaintainEndDate">维修完成时间</param>
        /// <param name="MonitorContent">主管评估</param>
        /// <param name="MonitorUserID">主管评估ID</param>
        /// <param name="MonitorDate">主管评估时间</param>
        /// <param name="Attachment">附件</param>
        /// <param name="FileID">文件ID</param>
        /// <param name="EquipStatus">完好情况</param>
        /// <param name="ReMark">备注</param>
        public int update(string MaintenanceID, string PlanID, string CheckContent, string CheckDate, string CheckUserID, string CheckUserName, string MaintainContent,
            string MaintainCompanyID, string MaintainCompanyName, string MaintainUserName, string MaintainUserID, string MaintainBeginDate, string MaintainEndDate,
            string ManHour, string MonitorContent, string MonitorUserID, string MonitorDate, string Attachment, string FileID, string BatchNo, string EquipStatus, string ReMark, string FinishStatus, string UnusualFinishReason)
        {
            // Fills the same parameter set as add, so both writers pass the same columns to
            // submit.
            Parameters.addParameter("@PlanID", PlanID);
            SetParamters("CheckContent", CheckContent, 1);
            SetParamters("CheckDate", CheckDate, 1);
            SetParamters("CheckUserID", CheckUserID, 2);
            SetParamters("CheckUserName", CheckUserName, 1);
            SetParamters("MaintainContent", MaintainContent, 1);
            SetParamters("MaintainCompanyID", MaintainCompanyID, 2);
            SetParamters("MaintainCompanyName", MaintainCompanyName, 1);
            SetParamters("MaintainUserName", MaintainUserName, 1);
            SetParamters("MaintainUserID", MaintainUserID, 2);
            SetParamters("MaintainBeginDate", MaintainBeginDate, 1);
            SetParamters("MaintainEndDate", MaintainEndDate, 1);
            SetParamters("ManHour", ManHour, 1);
            SetParamters("MonitorContent", MonitorContent, 1);
            SetParamters("MonitorUserID", MonitorUserID, 2);
            SetParamters("MonitorDate", MonitorDate, 1);
            SetParamters("Attachment", Attachment, 1);
            SetParamters("BatchNo", BatchNo, 1);
            SetParamters("FileID", FileID, 2);
            SetParamters("ReMark", ReMark, 1);

            // Unlike add, this method runs no up-front check. A non-numeric PlanID, MaintenanceID,
            // EquipStatus or FileID throws FormatException to the caller; an empty EquipStatus or
            // FileID counts as 0, as SetParamters stores it.
            string planID = SqlNumber(PlanID);
            string FinishSql = string.Empty;
            if (FinishStatus == "1")
            {
                //正常巡检完成 0未完成，1完成
                FinishSql = @"Update Wygl_Equip_MaintainPlan Set FinishStatus = 1,Status=1, UnusualFinishReason ='" + EscapeSql(UnusualFinishReason) + "' where  ID= " + planID + "";
            }
            else if (FinishStatus == "2")
            {
                //异常完成
                FinishSql = @"Update Wygl_Equip_MaintainPlan Set FinishStatus = 2,Status=2, UnusualFinishReason ='" + EscapeSql(UnusualFinishReason) + "' where  ID= " + planID + "";
            }

            // This condition limits the modification to the single record whose ID is
            // MaintenanceID.
            Parameters.addConditions("AND", "ID=" + SqlNumber(MaintenanceID));
            // The code is not checked here: the follow-up batch below runs whatever submit
            // returns, and the caller receives the code.
            int code = submit(OperatorType.Modify, LoggerType.None);

            string equipStatus = SqlNumber(string.IsNullOrEmpty(EquipStatus) ? "0" : EquipStatus);
            // Same follow-up as in add, without the leading select. Session["UserID"] is read here
            // outside any try, so a missing value throws to the caller.
            string UpdSql = @"Update System_File Set FileID = " + SqlNumber(string.IsNullOrEmpty(FileID) ? "0" : FileID) + " where FileID=0 and DATEDIFF(DD,GETDATE(),DateTime)=0 and CreateUserID=" + HttpContext.Current.Session["UserID"].ToString() + @";
"
+ @"Update a Set a.EquipStatus = " + equipStatus + " from Wygl_Equip_MaintainPlan a  where  ID= " + planID + " and not exists(select 1 from Wygl_Equip_MaintainPlan with(nolock) where ID= " + planID + " and EquipStatus = " + equipStatus + " );" + FinishSql + ";";
            DataSource.Execute(UpdSql, null);
            return code;
        }

        /// <summary>
        /// 设置参数
        /// </summary>
        public void SetParamters(string ParamterName, string ParamterValue, int Type)
        {
            string value = null;
            // Only null and the empty string count as missing. A value such as " " is passed
            // through unchanged, and no value is checked against Type. ("MaintainUserID", "", 2)
            // adds @MaintainUserID = "0", while ("ReMark", "", 1) adds @ReMark = null.
            if (ParamterValue != null && !ParamterValue.Equals(""))
            { value = ParamterValue; }
            if (value == null)
            {
                switch (Type)
                { 
                    //String
                    case 1:
                        value = null;
                        break;
                    //Int,Decimal&NotNull
                    case 2:
                        value = "0";
                        break;
                    default:
                        value = null;
                        break;
                }
            }
            
            // Adds the @ prefix, which matches the @PlanID that callers add directly to
            // Parameters.
            Parameters.addParameter("@" + ParamterName, value);
        }

        /// <summary>
        /// 批量添加
        /// </summary>
        /// <param name="BatchNo">批次号</param>
        /// <param name="MaintenanceID">当前维护ID</param>
        /// <param name="PlanID">被维护的任务ID</param>
        public int BacthAdd(string BatchNo, string MaintenanceID, string PlanID)
        {
            string maintenanceID;
            string planIDs;
            try
            {
                // Both inputs are checked before any SQL is built. One bad element in the PlanID
                // list returns -1 and no statement runs.
                maintenanceID = SqlNumber(MaintenanceID);
                planIDs = SqlNumberList(PlanID);
            }
            catch (FormatException)
            {
                return -1;
            }

            // The first insert pairs the source record with every listed plan. With maintenanceID
            // 50 and PlanID "7,8" it creates two copies of record 50, one with PlanID 7 and one
            // with PlanID 8, and both keep its BatchNo. ReMark and FileID are not among the copied
            // columns.
            StringBuilder str = new StringBuilder();
            //复制主表维护信息
            str.Append(@" insert into Wygl_Equip_Maintenance(PlanID,CheckContent,CheckUserID ,CheckUserName, CheckDate,MaintainContent ,
 MaintainCompanyName ,MaintainCompanyID ,MaintainUserName ,MaintainUserID,
 MaintainBeginDate,MaintainEndDate,ManHour  ,MonitorContent	,
 MonitorUserID,MonitorDate,Attachment ,BatchNo)
 select b.id,a.CheckContent,a.CheckUserID ,a.CheckUserName, a.CheckDate,a.MaintainContent ,
 a.MaintainCompanyName ,a.MaintainCompanyID ,a.MaintainUserName ,a.MaintainUserID,
 a.MaintainBeginDate,a.MaintainEndDate,a.ManHour  ,a.MonitorContent	,
 a.MonitorUserID,a.MonitorDate,a.Attachment ,a.BatchNo	 from Wygl_Equip_Maintenance a with(nolock) , Wygl_Equip_MaintainPlan b with(nolock) 
" + " where a.id =" + maintenanceID + "  and b.id in (" + planIDs + @")
");
            //复制被维护任务关联【所属计划】的参考关系
            str.Append(@" insert into Wygl_Charge_Business_RefDetail(BusinessTableName,BusinessID,ReferTableName,ReferID)
 select 'Wygl_Equip_Maintenance',a.id,'SH_StoreHouseBill',b.ReferID from 
 Wygl_Equip_Maintenance a with(nolock),Wygl_Charge_Business_RefDetail b with(nolock) 
" + " where b.BusinessTableName='Wygl_Equip_Maintenance' and b.BusinessID="+ maintenanceID +" and a.BatchNo = '"+ EscapeSql(BatchNo) +"' and a.id <> " + maintenanceID + @"
");
            //复制工时
            str.Append(@" insert into Wygl_Equip_MaintainManHour(MaintainID,MaintianManID,MaintianManName,ManHour,ReMark,[Type])
 select b.id,a.MaintianManID,a.MaintianManName,a.ManHour,a.ReMark,a.[Type] 
 from Wygl_Equip_MaintainManHour a with(nolock) , Wygl_Equip_Maintenance b with(nolock) 
" + @" where b.BatchNo ='" + EscapeSql(BatchNo) + "' and b.id <> " + maintenanceID + " and a.MaintainID='"+EscapeSql(MaintenanceID)+"' and a.type='2'");

            //删除原来维护信息
            str.Append(@" delete  from Wygl_Equip_Maintenance  where ID<=" + maintenanceID + " and PlanID in ("+planIDs +@")");

            // The later statements find the copies by BatchNo and an ID other than maintenanceID,
            // and every record with that batch number counts, not only new ones. Each such record
            // gets the source's reference rows and its type '2' man-hour rows. The delete removes
            // rows for the listed plans whose ID is at most maintenanceID, so a copy remains only
            // if its ID is higher.
            try
            {
                // All four statements are sent as one text. The method returns its result code
                // unchanged and turns any exception into -1.
                return DataSource.Execute(str.ToString(), null).Code;
            }
            catch 
            {
                return -1;
            }
        }

        /// <summary>
        /// 复查
        /// </summary>
        /// <param name="MaintenanceID">维护ID</param>
        /// <param name="PlanID">任务ID</param>
        /// <param name="MonitorContent">主管评估</param>
        /// <param name="MonitorUserID">主管评估人ID</param>
        /// <param name="MonitorDate">主管评估时间</param>
        /// <param name="FileID2">文件ID</param>
        /// <param name="IsReCheckPass">是否通过复查</param>
        public int update(string MaintenanceID, string PlanID, string MonitorContent, string MonitorUserID, string MonitorDate, string FileID2, string IsReCheckPass)
        {
            // Fills only the review columns and @PlanID, and ReCheckStatus is always set to "1".
            Parameters.addParameter("@PlanID", PlanID);
            SetParamters("MonitorContent", MonitorContent, 1);
            SetParamters("MonitorUserID", MonitorUserID, 2);
            SetParamters("MonitorDate", MonitorDate, 1);
            SetParamters("ReCheckStatus", "1", 2);
            
            
            // A non-numeric MaintenanceID throws FormatException here before submit runs. Nothing
            // in this method catches it.
            Parameters.addConditions("AND", "ID=" + SqlNumber(MaintenanceID));
            // As in the longer update, the file link below runs whatever code submit returns.
            int code = submit(OperatorType.Modify, LoggerType.None);

            // Links today's unlinked uploads by the current user to FileID2, in the same way as
            // add; an empty FileID2 counts as 0.
            string UpdSql = @"Update System_File Set FileID = " + SqlNumber(string.IsNullOrEmpty(FileID2) ? "0" : FileID2) + " where FileID=0 and DATEDIFF(DD,GETDATE(),DateTime)=0 and CreateUserID=" + HttpContext.Current.Session["UserID"].ToString();
            DataSource.Execute(UpdSql, null);

            return code;
        }

        /// <summary>
        /// 日常巡检完成项目保存
        /// </summary>
        /// <param name="ID">项目ID</param>
        /// <param name="ProjectCompletor">完成人</param>
        /// <param name="ProjectCompletTime">完成时间</param>
        public int SaveItem(string ID, string ProjectCompletor, string ProjectCompletTime)
        {
            StringBuilder str = new StringBuilder();
            // Each value sits inside a quoted literal. A null value concatenates as an empty
            // string, so a null ProjectCompletor is written as ''.
            str.Append(@" update Wygl_Equip_MaintainPlanItem set ProjectCompletor='" + EscapeSql(ProjectCompletor) +"', ProjectCompletTime='"+EscapeSql(ProjectCompletTime)+"'\r\n");
            str.Append(@" where ID ='" + EscapeSql(ID) + "'");

            try
            {
                // Returns the result code of the execution, or -1 if it throws.
                return DataSource.Execute(str.ToString(), null).Code;
            }
            catch
            {
                return -1;
            }
        }

        private static string EscapeSql(string value)
        {
            // Doubles each single quote so the value fits inside a '...' literal: O'Neil becomes
            // O''Neil, and null stays null.
            return value == null ? null : value.Replace("'", "''");
        }

        private static string SqlNumber(string value)
        {
            long number;
            // Trims the value and allows only an optional leading sign followed by digits. "1.5",
            // "1e3", "" and values beyond the long range all fail, and so does null.
            if (value == null || !long.TryParse(value.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out number))
                throw new FormatException("Invalid numeric value: " + value);
            // Returns the number in standard form, so " 0042 " becomes "42" and "-7" stays "-7".
            return number.ToString(CultureInfo.InvariantCulture);
        }

        private static string SqlNumberList(string values)
        {
            if (values == null)
                throw new FormatException("Invalid numeric list.");
            // Checks each comma-separated part on its own, so one bad or empty part throws for the
            // whole list. " 3, 05" becomes "3,5".
            string[] parts = values.Split(',');
            for (int i = 0; i < parts.Length; i++)
                parts[i] = SqlNumber(parts[i]);
            return string.Join(",", parts);
        }
    }
}
