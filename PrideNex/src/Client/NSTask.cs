/*
 * Reads a user's workflow tasks from the BPM database, runs paged task-history searches, and lists
 * process names and folders from two BPM back ends, one reached through a 4.7 client connection
 * and one through a 5.8 interface object. The pending-task calls all lead into QueryMyTaskTable,
 * which turns an optional comma list of process names into bound parameters before the rows are
 * loaded into a task collection. The QueryHistory overloads pass defaults down a chain to one
 * method that calls a stored procedure and expects two result sets: the page rows, then a count.
 * The timeliness checks compare finish times of specific workflow steps against a 72-hour limit.
 * The process-name methods open a BPM connection built from system parameters, close it in a
 * finally block, and GetFolderProcessNames flattens a folder tree into the quoted list that
 * QueryMyTaskTable accepts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

using BelleRia;
using BelleRia.Base;
using BelleRia.Ado;
using BelleRia.BPMWorkFlow;
namespace PrideNex.Client
{
	/// <summary>
	/// Has no fields, so every method builds its own SQL, parameter list and result container, and
	/// one instance can serve any number of calls in any order.
	/// </summary>
	public class NSTask
	{
	    /// <summary>
        /// 获取支持手机处理的流程号
	    /// </summary>
        public DataTable QueryProcessMobileMap()
        {
	        // Picks the ProcessName of each row flagged IsNewMobile = '1'; the query takes no
	        // input, so the parameter list stays empty.
	        string sql =
                @"select ProcessName
                        from BPM_ProcessMobileMap with(nolock)
                        where IsNewMobile ='1'";
            DataTable dt = new DataTable();
            ParameterList paraList = new ParameterList();
            DataSource.Query(sql, paraList, dt);
            return dt;
	    }

	    /// <summary>
		/// 查询我的待办任务
		/// </summary>
		/// <param name="account"></param>
		/// <returns></returns>
		public NSBPMTaskListCollection QueryMyTask(string account)
		{
            // An empty process filter means QueryMyTaskTable adds no IN clause, so pending steps
            // of every process are returned.
            return QueryMyTask(account, string.Empty);
		}

        /// <summary>
        /// 查询我的待办任务
        /// </summary>
        /// <param name="account"></param>
        /// <returns></returns>
        public NSBPMTaskListCollection QueryMyTask(string account, string processName)
        {            
			NSBPMTaskListCollection collNSBPMTaskList=new NSBPMTaskListCollection();
            // Read loads the joined step rows into the collection before third-system tasks are
            // merged in.
            collNSBPMTaskList.Read(QueryMyTaskTable(account, processName));
            // AddThirdSystemTask returns the collection that is handed back, replacing the local
            // reference, so the result holds whatever that call adds to the BPM rows.
            collNSBPMTaskList = new ThirdSystemTaskCollection(1).AddThirdSystemTask(collNSBPMTaskList);
			return collNSBPMTaskList;
		}
		/// <summary>
        /// 查询我的待办任务
		/// </summary>
		/// <param name="account"></param>
		/// <returns></returns>
		public DataTable QueryMyTaskTable(string account, string processName)
		{
            // Stays empty unless processName has text; the same fragment is placed into both UNION
            // branches through {1}.
            string extWhere = string.Empty;
            List<string> processNames = new List<string>();
            if (!string.IsNullOrEmpty(processName))
            {
                List<string> paraNames = new List<string>();
                // Accepts plain or quoted lists. Example: "'A', 'B''s'" splits into "'A'" and "
                // 'B''s'"; each is trimmed, its outer quotes removed and doubled quotes collapsed,
                // giving A bound to @ProcessName0 and B's bound to @ProcessName1.
                foreach (string item in processName.Split(','))
                {
                    string name = item.Trim();
                    // The length check keeps a lone "'" from counting as both the opening and
                    // closing quote, where Substring(1, -1) would throw.
                    if (name.Length >= 2 && name.StartsWith("'") && name.EndsWith("'"))
                    {
                        name = name.Substring(1, name.Length - 2).Replace("''", "'");
                    }
                    // The index is taken from processNames.Count before the value is added, so
                    // placeholder n always matches the value at index n that the loop below binds.
                    // An empty item, such as after a trailing comma, still gets a placeholder with
                    // an empty value.
                    paraNames.Add("@ProcessName" + processNames.Count);
                    processNames.Add(name);
                }
                // Only placeholder names go into the SQL text; the names themselves reach the
                // server as parameter values.
                extWhere = " And t.ProcessName in (" + string.Join(",", paraNames.ToArray()) + ") ";
            }
			// {0} is the BPM database prefix. The first UNION branch finds unfinished human steps
			// owned by the account with no agent, the second finds steps delegated to the account
			// as agent. Each forces its own index hint and limits ExtYear to the current year
			// minus three or later, and UNION drops rows that repeat across branches. The outer
			// query adds position name, owner name and department, newest StepID first.
			string sql=string.Format(
            @"
            Select 
                s.TaskID,s.StepID,
                s.NodeName as StepName,
                s.ReceiveAt,s.Share,
                s.TimeoutFirstNotifyDate,
                s.TimeoutDeadline,s.TimeoutNotifyCount,
                s.NodePath,
                s.OwnerPositionID,
                s.State,
                s.ProcessName,
                s.OwnerAccount,s.AgentAccount,
                s.CreateAt,s.Description,
                s.SerialNum,s.UrgentLevel,
                p.MemberFullName  as OwnerPosition,
                u.UserName as OwnerFullName,
                w.DepartmentName as CreatDepartment,s.Context
                From (
                    SELECT s.TaskID,s.StepID,
                    s.NodeName,
                    s.ReceiveAt,s.Share,t.State,
                    s.TimeoutFirstNotifyDate,
                    s.TimeoutDeadline,s.TimeoutNotifyCount,
                    s.NodePath,
                    s.OwnerPositionID,
                    t.ProcessName,
                    t.OwnerAccount,t.AgentAccount,
                    t.CreateAt,t.Description,
                    t.SerialNum,t.UrgentLevel,s.Context
                    FROM {0}BPMInstProcSteps s with(nolock,INDEX(YZIX_BPMInstProcSteps_OwnerAccount))
                    LEFT JOIN {0}BPMInstTasks t with(nolock) ON s.TaskID = t.TaskID 
                    WHERE t.State='Running' {1}
                    AND s.FinishAt IS NULL 
                    AND s.HumanStep=1
                    AND s.AgentAccount IS NULL 
		            AND s.OwnerAccount=@Account
                    And S.ExtYear>=YEAR(GetDate())-3--注意这里只查近3年的待办因索引需要年度信息
	                Union
                    SELECT s.TaskID,s.StepID,
                    s.NodeName,
                    s.ReceiveAt,s.Share,t.State,
                    s.TimeoutFirstNotifyDate,
                    s.TimeoutDeadline,s.TimeoutNotifyCount,
                    s.NodePath,
                    s.OwnerPositionID,
                    t.ProcessName,
                    t.OwnerAccount,t.AgentAccount,
                    t.CreateAt,t.Description,
                    t.SerialNum,t.UrgentLevel,s.Context
                    FROM {0}BPMInstProcSteps s with(nolock,INDEX(YZIX_BPMInstProcSteps_AgentAccount))
                    LEFT JOIN {0}BPMInstTasks t with(nolock) ON s.TaskID = t.TaskID 
                    WHERE t.State='Running' {1}
                    AND s.FinishAt IS NULL 
                    AND s.HumanStep=1                
		            AND s.AgentAccount=@Account
                    And S.ExtYear>=YEAR(GetDate())-3--注意这里只查近3年的待办因索引需要年度信息
                ) s
                LEFT JOIN {0}BPMSysMemberIDMap p with(nolock) ON s.OwnerPositionID = p.ID 
                left join System_Users u  with(nolock) on s.OwnerAccount = u.Account
                left join System_Department w with(nolock) on u.DepartmentID = w.DepartmentID                
                ORDER BY s.StepID DESC",BPMDBSetting.DBNameSql,extWhere);
		    ParameterList parameterList=new ParameterList();
			// A single @Account value serves both branches, once as owner and once as agent.
			parameterList.addParameter("@Account",SqlDbType.NVarChar,50, account);
            for (int i = 0; i < processNames.Count; i++)
            {
                // Binds the values collected above under the placeholder names already written
                // into the IN clause.
                parameterList.addParameter("@ProcessName" + i, SqlDbType.NVarChar, 0, processNames[i]);
            }
			
			DataTable dataTable=new DataTable();
			// No connection is passed, so DataSource.Query uses its default connection.
			DataSource.Query(sql,parameterList,dataTable);                    
            return dataTable;
		}
        /// <summary>
        /// 查询我的待办任务
        /// </summary>
        /// <param name="account"></param>
        /// <returns></returns>
        public NSBPMTaskListCollection QueryMyTask(string account,System.Data.SqlClient.SqlConnection BPMConn)
        {
            // Runs on the caller's connection and uses one OR condition instead of the UNION. It
            // has no database prefix, no index hints, no year limit and no process filter, joins
            // tasks with INNER JOIN, and skips the third-system merge.
            string sql = "SELECT s.TaskID,s.StepID,\r\n                t.ProcessName,p.MemberFullName  as OwnerPosition,\r\n                t.OwnerAccount,t.AgentAccount,\r\n                t.CreateAt,t.Description,s.NodeName as StepName,\r\n                s.ReceiveAt,s.Share,t.State,\r\n                t.SerialNum,s.TimeoutFirstNotifyDate,\r\n                s.TimeoutDeadline,s.TimeoutNotifyCount,\r\n                s.NodePath,t.UrgentLevel\r\n                FROM BPMInstProcSteps s with(nolock)\r\n                INNER JOIN BPMInstTasks t with(nolock) ON s.TaskID = t.TaskID \r\n                LEFT JOIN BPMSysMemberIDMap p with(nolock) ON s.OwnerPositionID = p.ID \r\n                WHERE t.State='Running' \r\n                AND s.FinishAt IS NULL \r\n                AND s.HumanStep=1\r\n                AND \r\n                (\r\n	                (\r\n		                s.AgentAccount IS NULL \r\n		                AND s.OwnerAccount=@Account\r\n	                ) \r\n	                OR \r\n	                (		                \r\n		                s.AgentAccount=@Account\r\n	                )\r\n                ) \r\n                ORDER BY s.StepID DESC";
            ParameterList parameterList = new ParameterList();	
			parameterList.addParameter("@Account",SqlDbType.NVarChar,50, account);
			
			DataTable dataTable=new DataTable();
            // The connection comes from the caller; this method only passes it on to
            // DataSource.Query.
            DataSource.Query(BPMConn, sql, parameterList, dataTable);
            NSBPMTaskListCollection collNSBPMTaskList = new NSBPMTaskListCollection();
            collNSBPMTaskList.Read(dataTable);
			return collNSBPMTaskList;
		}
        /// <summary>
        /// 查找在流程中分配给我的任务
        /// </summary>
        /// <param name="account"></param>
        /// <returns></returns>
        public NSBPMTaskListCollection QueryMyShareTask(string account)
        {
            // Reads the YZV_ShareTask view for the user, joining tasks on TaskID for Context and
            // users and departments for the owner's name, department and AncestorName.
            string sql =
                @"
                        SELECT t.*,d.AncestorName as OwnterDepartmentFullName,d.DepartmentName as CreatDepartment,
                        u.UserName as OwnerFullName,s.Context
                        FROM " + BPMDBSetting.DBNameSql + @"YZV_ShareTask t  with(nolock) 
                        INNER JOIN  " + BPMDBSetting.DBNameSql+ @"BPMInstTasks s with(nolock) on t.TaskID = s.TaskID
                        LEFT JOIN dbo.System_Users u  with(nolock) ON t.OwnerAccount=u.Account
                        LEFT JOIN dbo.System_Department d  with(nolock) ON u.DepartmentID = d.DepartmentID
                        WHERE UserAccount=@UserAccount";
            ParameterList paraList = new ParameterList();
            paraList.addParameter("@UserAccount", SqlDbType.NVarChar, 100, account);
            DataTable dt = new DataTable();
            DataSource.Query(sql, paraList, dt);
            // Built with the true argument, unlike the pending-task collections, which use the
            // parameterless constructor.
            NSBPMTaskListCollection coll = new NSBPMTaskListCollection(true);
            coll.Read(dt);
            return coll;
        }

        /// <summary>
        /// 查询流程历史
        /// </summary>
        /// <param name="processName"></param>
        /// <param name="taskTitle"></param>
        /// <param name="taskState"></param>
        /// <param name="serialNum"></param>
        /// <param name="ownerAccount"></param>
        /// <param name="currHandlerAccount"></param>
        /// <param name="createDateBegin"></param>
        /// <param name="createDateEnd"></param>
        /// <param name="finishDateBegin"></param>
        /// <param name="finishDateEnd"></param>
        /// <param name="nodeName"></param>
        /// <param name="opAccount"></param>
        /// <param name="opUserID"></param>
        /// <param name="isMyHistoryOnly"></param>
        /// <param name="exceptAccount"></param>
        /// <param name="BindType"></param>
        /// <param name="orderByType"></param>
        /// <param name="PageIndex"></param>
        /// <param name="PageSize"></param>
        /// <returns></returns>
        public NSList<NSTaskEntity> QueryHistory(string processName, string taskTitle, string taskState, string serialNum, string ownerAccount, string currHandlerAccount, string createDateBegin, string createDateEnd, string finishDateBegin, string finishDateEnd, string nodeName, string opAccount, long opUserID, bool isMyHistoryOnly, string exceptAccount, int BindType, int orderByType, int PageIndex, int PageSize)
        {
            // Passes an empty DepartmentID and ExcludeHanding false to the 21-parameter overload,
            // which then uses the default connection.
            return QueryHistory(processName, taskTitle, taskState, serialNum, ownerAccount, currHandlerAccount, createDateBegin, createDateEnd, finishDateBegin, finishDateEnd, nodeName, opAccount, opUserID, isMyHistoryOnly, exceptAccount, BindType, orderByType, PageIndex, PageSize, string.Empty, false);
        }
        /// <summary>
        /// Keeps the caller's connection while defaulting DepartmentID to empty and ExcludeHanding
        /// to false.
        /// </summary>
        public NSList<NSTaskEntity> QueryHistory(string processName, string taskTitle, string taskState, string serialNum, string ownerAccount, string currHandlerAccount, string createDateBegin, string createDateEnd, string finishDateBegin, string finishDateEnd, string nodeName, string opAccount, long opUserID, bool isMyHistoryOnly, string exceptAccount, int BindType, int orderByType, int PageIndex, int PageSize, System.Data.SqlClient.SqlConnection Conn)
        {
            // Passes empty department and user-name filters.
            return this.QueryHistory(processName, taskTitle, taskState, serialNum, ownerAccount, currHandlerAccount, createDateBegin, createDateEnd, finishDateBegin, finishDateEnd, nodeName, opAccount, opUserID, isMyHistoryOnly, exceptAccount, BindType, orderByType, PageIndex, PageSize, "", false, Conn,"","","");
        }
        /// <summary>
        /// Eighteen arguments match the overload below through its optional DepartmentID, so
        /// exceptAccount is empty and BindType ends up as 1.
        /// </summary>
        public NSList<NSTaskEntity> QueryHistory(string processName, string taskTitle, string taskState, string serialNum, string ownerAccount, string currHandlerAccount, string createDateBegin, string createDateEnd, string finishDateBegin, string finishDateEnd, string nodeName, string opAccount, long opUserID, bool isMyHistoryOnly, int orderByType, int PageIndex, int PageSize)
        {
            return QueryHistory(processName, taskTitle, taskState, serialNum, ownerAccount, currHandlerAccount, createDateBegin, createDateEnd, finishDateBegin, finishDateEnd, nodeName, opAccount, opUserID, isMyHistoryOnly, string.Empty, orderByType, PageIndex, PageSize);
        }
        public NSList<NSTaskEntity> QueryHistory(string processName, string taskTitle, string taskState, string serialNum, string ownerAccount, string currHandlerAccount, string createDateBegin, string createDateEnd, string finishDateBegin, string finishDateEnd, string nodeName, string opAccount, long opUserID, bool isMyHistoryOnly, string exceptAccount, int orderByType, int PageIndex, int PageSize,string DepartmentID="")
        {
            // BindType is fixed at 1 on this path, and ExcludeHanding is false.
            return QueryHistory(processName, taskTitle, taskState, serialNum, ownerAccount, currHandlerAccount, createDateBegin, createDateEnd, finishDateBegin, finishDateEnd, nodeName, opAccount, opUserID, isMyHistoryOnly, exceptAccount, 1, orderByType, PageIndex, PageSize, DepartmentID,false);
        }
        public NSList<NSTaskEntity> QueryHistory(string processName, string taskTitle, string taskState, string serialNum, string ownerAccount, string currHandlerAccount, string createDateBegin, string createDateEnd, string finishDateBegin, string finishDateEnd, string nodeName, string opAccount, long opUserID, bool isMyHistoryOnly, string exceptAccount, int BindType, int orderByType, int PageIndex, int PageSize, string DepartmentID,bool ExcludeHanding)
        {
            // A null Conn makes the full overload use the default connection; the department-name
            // and user-name filters are empty.
            return QueryHistory(processName, taskTitle, taskState, serialNum, ownerAccount, currHandlerAccount, createDateBegin, createDateEnd, finishDateBegin, finishDateEnd, nodeName, opAccount, opUserID, isMyHistoryOnly, exceptAccount, BindType, orderByType, PageIndex, PageSize, DepartmentID, ExcludeHanding, null, "", "", "");
        }
        public NSList<NSTaskEntity> QueryHistory(string processName, string taskTitle, string taskState, string serialNum, string ownerAccount, string currHandlerAccount, string createDateBegin, string createDateEnd, string finishDateBegin, string finishDateEnd, 
            string nodeName, string opAccount, long opUserID, bool isMyHistoryOnly, string exceptAccount, int BindType, int orderByType, int PageIndex, int PageSize, 
            string DepartmentID, bool ExcludeHanding, System.Data.SqlClient.SqlConnection Conn,string DepartmentName, string OwnerUserName, string CurrHandlerUserName)
        {
            // Every filter is added on each call, even when empty, so the stored procedure always
            // receives the same parameter set.
            ParameterList paraList = new ParameterList();
            paraList.addParameter("@PageIndex", SqlDbType.Int,0, PageIndex);
            paraList.addParameter("@PageSize", SqlDbType.Int, 0,PageSize);
            paraList.addParameter("@ProcessName", SqlDbType.NVarChar, 0, processName);
            paraList.addParameter("@Title", SqlDbType.NVarChar,100, taskTitle);
            paraList.addParameter("@State", SqlDbType.VarChar,10, taskState);
            paraList.addParameter("@SerialNum", SqlDbType.NVarChar,100, serialNum);
            paraList.addParameter("@OwnerAccount", SqlDbType.NVarChar, 100, ownerAccount);
            paraList.addParameter("@CurrHandlerAccount", SqlDbType.NVarChar,100, currHandlerAccount);
            paraList.addParameter("@CreateDateBegin", SqlDbType.VarChar,20, createDateBegin);
            paraList.addParameter("@CreateDateEnd", SqlDbType.VarChar,20, createDateEnd);
            paraList.addParameter("@FinishDateBegin", SqlDbType.VarChar,20, finishDateBegin);
            paraList.addParameter("@FinishDateEnd", SqlDbType.VarChar,20, finishDateEnd);
            paraList.addParameter("@NodeName", SqlDbType.NVarChar,100, nodeName);
            // Boolean flags travel as 0 or 1 integers; ExcludeHanding below follows the same rule.
            paraList.addParameter("@IsMyHistoryOnly", SqlDbType.Int,0, isMyHistoryOnly ? 1 : 0);
            paraList.addParameter("@OrderByType", SqlDbType.Int,0, orderByType);
            // The long is bound as VarChar(20), which fits any long in decimal, since the longest
            // value, -9223372036854775808, has 20 characters.
            paraList.addParameter("@OpUserID", SqlDbType.VarChar,20, opUserID);
            paraList.addParameter("@OpAccount", SqlDbType.NVarChar, 100, opAccount);
            paraList.addParameter("@ExceptAccount", SqlDbType.NVarChar,100, exceptAccount);
            paraList.addParameter("@BindType", SqlDbType.Int,100, BindType);
            paraList.addParameter("@DepartmentID", SqlDbType.NVarChar, 200, DepartmentID);
            paraList.addParameter("@ExcludeHanding", SqlDbType.Int, 0, ExcludeHanding?1:0);
            paraList.addParameter("@DepartmentName", SqlDbType.NVarChar, 100, DepartmentName);
            paraList.addParameter("@OwnerUserName", SqlDbType.NVarChar, 100, OwnerUserName);
            paraList.addParameter("@CurrHandlerUserName", SqlDbType.NVarChar, 100, CurrHandlerUserName);
            // The stored procedure fills this DataSet with one table per result set it returns.
            DataSet ds = new DataSet();
            // A caller-supplied connection is used as given; otherwise DataSource.RunProc picks
            // its default connection.
            if (Conn != null)
            {
                DataSource.RunProc(Conn, "BPM_TaskQuery", paraList, ds);
            }
            else
            {
                DataSource.RunProc("BPM_TaskQuery", paraList, ds);
            }
            // Exactly two tables are expected: task rows for the page, then a table whose first
            // cell holds the count. Any other shape returns null, so callers must check for null.
            if (ds.Tables.Count == 2)
            {
                NSList<NSTaskEntity> TaskList = new NSList<NSTaskEntity>(ds.Tables[0]);
                // RecodeCount is taken from the first column of the second table's first row,
                // converted with CNullToInt.
                TaskList.RecodeCount = PublicFuction.CNullToInt(ds.Tables[1].Rows[0][0]);
                return TaskList;
            }
            return null;
        }

        public NSList<NSTaskEntity> QueryHistory1(string processName, string taskTitle, string taskState, string serialNum, string ownerAccount, string currHandlerAccount, string createDateBegin, string createDateEnd, string finishDateBegin, string finishDateEnd,
           string nodeName, string opAccount, long opUserID, bool isMyHistoryOnly, string exceptAccount, int BindType, int orderByType, int PageIndex, int PageSize,
           string DepartmentID, bool ExcludeHanding, System.Data.SqlClient.SqlConnection Conn, string DepartmentName, string OwnerUserName, string CurrHandlerUserName, string Approver)
        {
            ParameterList paraList = new ParameterList();
            paraList.addParameter("@PageIndex", SqlDbType.Int, 0, PageIndex);
            paraList.addParameter("@PageSize", SqlDbType.Int, 0, PageSize);
            paraList.addParameter("@ProcessName", SqlDbType.NVarChar, 100, processName);
            paraList.addParameter("@Title", SqlDbType.NVarChar, 100, taskTitle);
            paraList.addParameter("@State", SqlDbType.VarChar, 10, taskState);
            paraList.addParameter("@SerialNum", SqlDbType.NVarChar, 100, serialNum);
            paraList.addParameter("@OwnerAccount", SqlDbType.NVarChar, 100, ownerAccount);
            paraList.addParameter("@CurrHandlerAccount", SqlDbType.NVarChar, 100, currHandlerAccount);
            paraList.addParameter("@CreateDateBegin", SqlDbType.VarChar, 20, createDateBegin);
            paraList.addParameter("@CreateDateEnd", SqlDbType.VarChar, 20, createDateEnd);
            paraList.addParameter("@FinishDateBegin", SqlDbType.VarChar, 20, finishDateBegin);
            paraList.addParameter("@FinishDateEnd", SqlDbType.VarChar, 20, finishDateEnd);
            paraList.addParameter("@NodeName", SqlDbType.NVarChar, 100, nodeName);
            paraList.addParameter("@IsMyHistoryOnly", SqlDbType.Int, 0, isMyHistoryOnly ? 1 : 0);
            paraList.addParameter("@OrderByType", SqlDbType.Int, 0, orderByType);
            paraList.addParameter("@OpUserID", SqlDbType.VarChar, 20, opUserID);
            paraList.addParameter("@OpAccount", SqlDbType.NVarChar, 100, opAccount);
            paraList.addParameter("@ExceptAccount", SqlDbType.NVarChar, 100, exceptAccount);
            paraList.addParameter("@BindType", SqlDbType.Int, 100, BindType);
            paraList.addParameter("@DepartmentID", SqlDbType.NVarChar, 200, DepartmentID);
            paraList.addParameter("@ExcludeHanding", SqlDbType.Int, 0, ExcludeHanding ? 1 : 0);
            paraList.addParameter("@DepartmentName", SqlDbType.NVarChar, 100, DepartmentName);
            paraList.addParameter("@OwnerUserName", SqlDbType.NVarChar, 100, OwnerUserName);
            paraList.addParameter("@CurrHandlerUserName", SqlDbType.NVarChar, 100, CurrHandlerUserName);
            // Approver is the only parameter that QueryHistory does not send.
            paraList.addParameter("@Approver", SqlDbType.NVarChar, 100, Approver);
            DataSet ds = new DataSet();
            if (Conn != null)
            {
                DataSource.RunProc(Conn, "BPM_TaskQuery", paraList, ds);
            }
            else
            {
                DataSource.RunProc("BPM_TaskQuery", paraList, ds);
            }
            // Same two-table rule as QueryHistory: any other result shape gives null.
            if (ds.Tables.Count == 2)
            {
                NSList<NSTaskEntity> TaskList = new NSList<NSTaskEntity>(ds.Tables[0]);
                TaskList.RecodeCount = PublicFuction.CNullToInt(ds.Tables[1].Rows[0][0]);
                
                return TaskList;
            }
            return null;
        }

        public NSList<NSTaskEntity> WaringQueryHistory(string processName, string taskTitle, string taskState, string serialNum, string ownerAccount, string currHandlerAccount, string createDateBegin, string createDateEnd, string finishDateBegin, string finishDateEnd, string nodeName, string exceptAccount, int BindType, int orderByType, int PageIndex, int PageSize)
        {
            // Adds an empty DepartmentID.
            return WaringQueryHistory(processName, taskTitle, taskState, serialNum, ownerAccount, currHandlerAccount, createDateBegin, createDateEnd, finishDateBegin, finishDateEnd, nodeName, exceptAccount, BindType, orderByType, PageIndex, PageSize, string.Empty);
        }
        public NSList<NSTaskEntity> WaringQueryHistory(string processName, string taskTitle, string taskState, string serialNum, string ownerAccount, string currHandlerAccount, string createDateBegin, string createDateEnd, string finishDateBegin, string finishDateEnd, string nodeName, string exceptAccount, int BindType, int orderByType, int PageIndex, int PageSize,string DepartmentID)
        {
            // Defaults the three name filters to empty and the connection to null.
            return WaringQueryHistory(processName, taskTitle, taskState, serialNum, ownerAccount, currHandlerAccount, createDateBegin, createDateEnd, finishDateBegin, finishDateEnd, nodeName, exceptAccount, BindType, orderByType, PageIndex, PageSize, DepartmentID, "", "", "",null);
        }
        public NSList<NSTaskEntity> WaringQueryHistory(string processName, string taskTitle, string taskState, string serialNum, string ownerAccount, string currHandlerAccount, string createDateBegin, string createDateEnd, string finishDateBegin, string finishDateEnd, string nodeName, string exceptAccount, int BindType, int orderByType, int PageIndex, int PageSize, string DepartmentID, 
            string DepartmentName, string OwnerUserName, string CurrHandlerUserName, SqlConnection Conn)
        {
            // Sends the shared search filters but not IsMyHistoryOnly, OpUserID, OpAccount or
            // ExcludeHanding.
            ParameterList paraList = new ParameterList();
            paraList.addParameter("@PageIndex", SqlDbType.Int,0, PageIndex);
            paraList.addParameter("@PageSize", SqlDbType.Int,0, PageSize);
            paraList.addParameter("@ProcessName", SqlDbType.NVarChar,100, processName);
            paraList.addParameter("@Title", SqlDbType.NVarChar,100, taskTitle);
            paraList.addParameter("@State", SqlDbType.VarChar,10, taskState);
            paraList.addParameter("@SerialNum", SqlDbType.NVarChar,100, serialNum);
            paraList.addParameter("@OwnerAccount", SqlDbType.NVarChar,100, ownerAccount);
            paraList.addParameter("@CurrHandlerAccount", SqlDbType.NVarChar,100, currHandlerAccount);
            paraList.addParameter("@CreateDateBegin", SqlDbType.VarChar,20, createDateBegin);
            paraList.addParameter("@CreateDateEnd", SqlDbType.VarChar,20, createDateEnd);
            paraList.addParameter("@FinishDateBegin", SqlDbType.VarChar,20, finishDateBegin);
            paraList.addParameter("@FinishDateEnd", SqlDbType.VarChar,20, finishDateEnd);
            paraList.addParameter("@NodeName", SqlDbType.NVarChar,100, nodeName);
            paraList.addParameter("@OrderByType", SqlDbType.Int,0, orderByType);
            paraList.addParameter("@ExceptAccount", SqlDbType.NVarChar,100, exceptAccount);
            paraList.addParameter("@BindType", SqlDbType.Int,100, BindType);
            paraList.addParameter("@DepartmentID", SqlDbType.NVarChar, 200, DepartmentID);
            paraList.addParameter("@DepartmentName", SqlDbType.NVarChar, 100, DepartmentName);
            paraList.addParameter("@OwnerUserName", SqlDbType.NVarChar, 100, OwnerUserName);
            paraList.addParameter("@CurrHandlerUserName", SqlDbType.NVarChar, 100, CurrHandlerUserName);
            DataSet ds = new DataSet();
            // Runs BPM_TaskQuery_WaringTask on the default connection, whatever Conn holds.
            DataSource.RunProc("BPM_TaskQuery_WaringTask", paraList, ds);
            // Uses the same two-table result shape as QueryHistory and returns null when it is not
            // met.
            if (ds.Tables.Count == 2)
            {
                NSList<NSTaskEntity> TaskList = new NSList<NSTaskEntity>(ds.Tables[0]);
                TaskList.RecodeCount = PublicFuction.CNullToInt(ds.Tables[1].Rows[0][0]);
                return TaskList;
            }
            return null;
        }

        public NSList<NSTaskEntity> QueryByTaskIDs(string taskIDs)
        {

            // Strips one leading and one trailing comma. Example: ",12,'34',x," becomes
            // "12,'34',x", which yields IDs 12 and 34, while x is dropped.
            if (taskIDs.StartsWith(","))
            {
                taskIDs = taskIDs.Substring(1);
            }
            if (taskIDs.EndsWith(","))
            {
                taskIDs = taskIDs.Substring(0, taskIDs.Length - 1);
            }
            DataTable dt = new DataTable();
            List<string> ids = new List<string>();
            foreach (string id in taskIDs.Split(','))
            {
                long value;
                // Spaces and then single quotes are trimmed; only text that parses as a long is
                // kept, and it is written back with ToString, so only digits and a sign reach the
                // SQL.
                if (long.TryParse(id.Trim().Trim('\''), out value))
                {
                    ids.Add(value.ToString());
                }
            }
            // When nothing parses, no query runs and the empty table yields an empty list.
            if (ids.Count > 0)
            {
                // The parsed numbers are joined straight into the IN list, so no parameter list is
                // needed.
                string sql = "select a.*,u.UserName as OwnerUserName from " + BPMDBSetting.DBNameSql + "BPMInstTasks a  with(nolock) left join  System_Users u  with(nolock) on a.OwnerAccount=u.Account  where a.TaskID in(" + string.Join(",", ids.ToArray()) + ")";
                DataSource.Query(sql, null, dt);
            }
            return new NSList<NSTaskEntity>(dt);
        }
        /// <summary>
        /// 查询是否产生催办
        /// </summary>
        /// <param name="Account"></param>
        /// <param name="bpmConn"></param>
        /// <returns></returns>
        public DataTable GetZxzgTixing(string Account,string bpmConn)
        {
            // Six months before now, formatted as yyyy-MM-dd, which is exactly the 10 characters
            // bound below.
            string BeginDate = DateTime.Now.AddMonths(-6).ToString("yyyy-MM-dd");

            // Finds unfinished human steps of running tasks whose process is in the fixed name
            // list.
            string sql = " select a.TaskID,a.StepID,a.NodeName from BPMInstProcSteps a with(nolock) inner join BPMInstTasks b with(nolock) ON a.TaskID = b.TaskID where b.State='Running' and a.FinishAt is null  and a.HumanStep=1  and b.ProcessName in ('投诉单','意见单','其他单','表扬单','园区服务单','APP投诉单','鹰眼单') ";
			// Adds the recipient match and the creation-date floor to the base query.
			string where = sql + " AND ExtRecipient=@Account and b.CreateAt >= @BeginDate ";

			ParameterList parameterList = new ParameterList();
			parameterList.addParameter("@Account", SqlDbType.NVarChar, 0, Account);
			parameterList.addParameter("@BeginDate", SqlDbType.NVarChar, 10, BeginDate);

			DataTable dt = new DataTable();
            // Built from the connection string passed in, then handed to DataSource.Query for this
            // one query.
            SqlConnection sqlConn = new SqlConnection(bpmConn);
            DataSource.Query(sqlConn, where, parameterList, dt);
			return dt;
        }
        /// <summary>
        /// 投诉是否及时或延期
        /// </summary>
        public string IsTimeliness(string TaskID)
        {
            //查询是否回退呼叫中心主管审核步骤  求出回退步骤到提交步骤的间隔时间
             
             string sql = "SELECT MAX(DATEDIFF(HH,a.FinishAt,b.FinishAt)) AS Hours  FROM " + BPMDBSetting.DBNameSql 
				 + "BPMInstProcSteps A  with(nolock)  LEFT JOIN " + BPMDBSetting.DBNameSql + "BPMInstProcSteps B  with(nolock) ON A.TaskID = B.TaskID  WHERE A.TaskID=@TaskID AND A.NodeName='呼叫中心主管审核'  AND b.NodeName='区域负责人处理' AND (B.StepID - A.StepID)>0 AND  NOT EXISTS(SELECT 1 FROM "+BPMDBSetting.DBNameSql+"BPMInstProcSteps D with(nolock)  WHERE D.NodeName='区域负责人处理' AND (D.StepID - B.StepID)<0 and D.TaskID = B.TaskID AND (D.StepID - A.StepID)>0) ";
             
			 // The query pairs each step at the first named node with later steps at the second
			 // named node. NOT EXISTS keeps only the first second-node step after each first-node
			 // step, and the largest hour gap across those pairs is returned.
			 ParameterList parameterList = new ParameterList();
			 parameterList.addParameter("@TaskID", SqlDbType.NVarChar, 0, TaskID);

			 DataTable dt = new DataTable();
			 DataSource.Query(sql, parameterList, dt);

			 // Both hour values start at 0 and stay there if no row comes back.
			 decimal dHour = 0;
			 decimal dPeriod = 0;
			 if(dt.Rows.Count > 0)
			 { 
				 // MAX gives NULL when no pair matches, so CNullToDec converts the cell to a
				 // decimal.
				 dHour=PublicFuction.CNullToDec(dt.Rows[0]["Hours"]);
			 }

             // Measures from a step at the return-visit review node whose SelAction is
             // sysRecedeBack to the next handling step. The pair is dropped if any step at either
             // node lies between them.
             sql = "SELECT MAX(DATEDIFF(HH,a.FinishAt,b.FinishAt)) AS Hours  FROM " + BPMDBSetting.DBNameSql
                 + "BPMInstProcSteps A  with(nolock)  LEFT JOIN " + BPMDBSetting.DBNameSql + "BPMInstProcSteps B  with(nolock) ON A.TaskID = B.TaskID  WHERE A.TaskID=@TaskID AND A.NodeName='呼叫中心主管审核回访' AND A.SelAction='sysRecedeBack'  AND b.NodeName='区域负责人处理' AND (B.StepID - A.StepID)>0 AND  NOT EXISTS(SELECT 1 FROM " + BPMDBSetting.DBNameSql + "BPMInstProcSteps D  with(nolock)  WHERE (D.NodeName='区域负责人处理' OR D.NodeName='呼叫中心主管审核回访') AND (D.StepID - B.StepID)<0 and D.TaskID = B.TaskID AND (D.StepID - A.StepID)>0) ";
             
			 // A new list binds the same @TaskID for the second query.
			 parameterList = new ParameterList();
			 parameterList.addParameter("@TaskID", SqlDbType.NVarChar, 0, TaskID);


			 dt = new DataTable();
			 DataSource.Query(sql, parameterList, dt);
			
			 if(dt.Rows.Count > 0)
			 { 
				 dPeriod=PublicFuction.CNullToDec(dt.Rows[0]["Hours"]);
			 }
			
			// Keeps the larger of the two gaps.
			if(dHour<dPeriod)
			 {
				 dHour=dPeriod;
			 }

			// Example: gaps of 50 and 80 hours give 80, so the result is "2"; gaps of 71 and 10
			// give "1". DATEDIFF with HH counts hour boundaries crossed, so 71.5 real hours can
			// count as 72.
			if(dHour<72)
			{
				return "1";
			}
			else
				return "2";
		
        }
        /// <summary>
        /// 已阅是否及时或延期
        /// </summary>
        public string IsTimelinessYY(string TaskID)
        {
             // Same pattern as IsTimeliness with one query: the gap from each submit step to the
             // first later step at the handling node, taking the largest.
             string sql = "SELECT MAX(DATEDIFF(HH,a.FinishAt,b.FinishAt)) AS Hours  FROM " + BPMDBSetting.DBNameSql 
				 + "BPMInstProcSteps A  with(nolock)  LEFT JOIN " + BPMDBSetting.DBNameSql + "BPMInstProcSteps B  with(nolock) ON A.TaskID = B.TaskID  WHERE A.TaskID=@TaskID AND A.NodeName='送审'  AND b.NodeName='分子公司负责人处理' AND (B.StepID - A.StepID)>0 AND  NOT EXISTS(SELECT 1 FROM " + BPMDBSetting.DBNameSql + "BPMInstProcSteps D  with(nolock) WHERE D.NodeName='分子公司负责人处理' AND (D.StepID - B.StepID)<0 and D.TaskID = B.TaskID AND (D.StepID - A.StepID)>0) ";
             
			 ParameterList parameterList = new ParameterList();
			 parameterList.addParameter("@TaskID", SqlDbType.NVarChar, 0, TaskID);

			 DataTable dt = new DataTable();
			 DataSource.Query(sql, parameterList, dt);

			 decimal dHour = 0;
			
			 if(dt.Rows.Count > 0)
			 { 
				 // A NULL MAX is converted by CNullToDec, as in IsTimeliness.
				 dHour=PublicFuction.CNullToDec(dt.Rows[0]["Hours"]);
			 }

			
			// Less than 72 hours gives "1", including when no steps match, because that counts as
			// 0 hours; otherwise the result is "2".
			if(dHour<72)
			{
				return "1";
			}
			else
				return "2";
		
        }

        /// <summary>
        /// Builds a flat list of names: first those from the 4.7 server, then those from the 5.8
        /// interface, with no duplicate check between the two.
        /// </summary>
        public List<MobileProcessNameEntity> GetProcessNames(string account)
        {
            List<MobileProcessNameEntity> userList = new List<MobileProcessNameEntity>();
            BPM.Client.BPMConnection cn = new BPM.Client.BPMConnection();
            SystemParamValue ad = new SystemParamValue();
            // The 4.7 connection string and database type are read from system parameters before
            // the connection is built.
            string strBpmConn = ad.getParamValue("100801", "5");
            int strBpmDBType = PublicFuction.CNullToInt(ad.getParamValue("100801", "6"));

            // 和服务器建立链接
            BPM.CnnData cnData = new BPM.CnnData(strBpmConn, SystemUsers.Account, string.Empty, strBpmDBType);
            //操作流程库，获取所有流程
            BPM.BPMObjectNameCollection coll = new BPM.BPMObjectNameCollection();
            // Open sits inside the try block, so the finally block closes the connection on every
            // path after construction.
            try
            {
                cn.Open(cnData);
                coll = BPM.Client.ProcessNameManager.GetProcessNames(cn);

                // One entity is created for each name, with CNullToStr converting the name first.
                string[] names = coll.ToArray();
                foreach (string item in names)
                {
                    MobileProcessNameEntity dr = new MobileProcessNameEntity();
                    dr.ProcessName = PublicFuction.CNullToStr(item);
                    userList.Add(dr);
                }
                Obtelix.Interface.YzInterface yz = new Obtelix.Interface.YzInterface();
                Obtelix.Interface.YzInterface.SearchProcessDetail p = yz.QueryBPMProcessByName();
                // The 5.8 names are added only when the interface reports a positive total.
                if (p.total > 0)
                {
                    foreach (Obtelix.Interface.YzInterface.SearchProcessChildrenItem pc in p.children)
                    {
                        MobileProcessNameEntity dr = new MobileProcessNameEntity();
                        dr.ProcessName = pc.ProcessName;
                        userList.Add(dr);
                    }
                }                
            }
            finally
            {
                cn.Close();
            }
            return userList;
        }

        /// <summary>
        /// Produces the same list as GetProcessNames, 4.7 names first and then 5.8 names, without
        /// an account argument.
        /// </summary>
        public List<MobileProcessNameEntity> GetProcessType()
        {
            List<MobileProcessNameEntity> userList = new List<MobileProcessNameEntity>();
            BPM.Client.BPMConnection cn = new BPM.Client.BPMConnection();
            SystemParamValue ad = new SystemParamValue();
            string strBpmConn = ad.getParamValue("100801", "5");
            int strBpmDBType = PublicFuction.CNullToInt(ad.getParamValue("100801", "6"));

            // 和服务器建立链接
            BPM.CnnData cnData = new BPM.CnnData(strBpmConn, SystemUsers.Account, string.Empty, strBpmDBType);
            //操作流程库，获取所有流程
            BPM.BPMObjectNameCollection coll = new BPM.BPMObjectNameCollection();
            try
            {
                cn.Open(cnData);
                // All process names the connection can see are fetched in one call rather than
                // folder by folder.
                coll = BPM.Client.ProcessNameManager.GetProcessNames(cn);
                string[] names = coll.ToArray();
                foreach (string item in names)
                {
                    MobileProcessNameEntity dr = new MobileProcessNameEntity();
                    dr.ProcessName = PublicFuction.CNullToStr(item);
                    userList.Add(dr);
                }
                Obtelix.Interface.YzInterface yz = new Obtelix.Interface.YzInterface();
                Obtelix.Interface.YzInterface.SearchProcessDetail p = yz.QueryBPMProcessByName();
                // As in GetProcessNames, children are read only when total is positive.
                if (p.total > 0)
                {
                    foreach (Obtelix.Interface.YzInterface.SearchProcessChildrenItem pc in p.children)
                    {
                        MobileProcessNameEntity dr = new MobileProcessNameEntity();
                        dr.ProcessName = pc.ProcessName;
                        userList.Add(dr);
                    }
                }
            }
            finally
            {
                cn.Close();
            }
            return userList;
        }

        /// <summary>
        /// Lists one folder level: subfolders with HasChild 1 and processes with HasChild 0, each
        /// tagged with the back end it came from so a later call can pass that version back in.
        /// </summary>
        public List<MobileProcessListEntity> GetProcessListType(string path, string BpmVersion)
        {      
            List<MobileProcessListEntity> userList = new List<MobileProcessListEntity>();
            BPM.Client.BPMConnection cn = new BPM.Client.BPMConnection();
            try
            {
                // An empty BpmVersion queries both back ends, 4.7 entries first; "4.7" or "5.8"
                // limits the list to one back end.
                if (BpmVersion == "" || BpmVersion == "4.7")
                {
                   #region
                    SystemParamValue ad = new SystemParamValue();
                    string strBpmConn = ad.getParamValue("100801", "5");
                    int strBpmDBType = PublicFuction.CNullToInt(ad.getParamValue("100801", "6"));

                    // 和服务器建立链接
                    BPM.CnnData cnData = new BPM.CnnData(strBpmConn, SystemUsers.Account, string.Empty, strBpmDBType);
                    cn.Open(cnData);

                    // Folders come from the Develope zone and processes are those with Run
                    // permission at the same path.
                    BPM.BPMObjectNameCollection folder = cn.GetFolders(BPM.StoreZoneType.Develope, path);
                    BPM.Client.BPMProcessCollection process = cn.GetProcessList(path, BPM.BPMPermision.Run);
                    foreach (string item in folder)
                    {
                        MobileProcessListEntity dr = new MobileProcessListEntity();
                        dr.ProcessName = item;
                        dr.HasChild = 1;
                        dr.BpmVersion = "4.7";
                        userList.Add(dr);
                    }
                    foreach (BPM.Client.BPMProcess item in process)
                    {
                        MobileProcessListEntity dr = new MobileProcessListEntity();
                        dr.ProcessName = item.Name;
                        dr.HasChild = 0;
                        dr.BpmVersion = "4.7";
                        userList.Add(dr);
                    }
                    #endregion
                }
                if (BpmVersion == "" || BpmVersion == "5.8")
                {
                    Obtelix.Interface.YzInterface yz = new Obtelix.Interface.YzInterface();
                    Obtelix.Interface.YzInterface.Catalog pd = yz.QueryBPMCatalog(path);
                    // The children list is checked for null before use, so an empty catalog adds
                    // nothing.
                    if (pd.children != null && pd.children.Count > 0)
                    {
                        foreach (Obtelix.Interface.YzInterface.CatalogChildrenItem item1 in pd.children)
                        {
                            MobileProcessListEntity dr1 = new MobileProcessListEntity();
                            dr1.ProcessName = item1.text;
                            dr1.HasChild = 1;
                            dr1.BpmVersion = "5.8";
                            userList.Add(dr1);
                        }
                    }

                    Obtelix.Interface.YzInterface.ProcessDetail ey = new Obtelix.Interface.YzInterface.ProcessDetail();
                    ey = yz.QueryBPMProcess(path);
                    // Processes are added only when total is positive and children is present and
                    // not empty.
                    if (ey.total > 0 && ey.children != null && ey.children.Count > 0)
                    {
                        foreach (Obtelix.Interface.YzInterface.ProcessDetailChildrenItem item2 in ey.children)
                        {
                            MobileProcessListEntity dr2 = new MobileProcessListEntity();
                            dr2.ProcessName = item2.ProcessName;
                            dr2.HasChild = 0;
                            dr2.BpmVersion = "5.8";
                            userList.Add(dr2);
                        }
                    }
                }
            }
            finally
            {
                // The connection is opened only in the 4.7 branch, so IsOpen decides whether Close
                // is needed.
                if (cn.IsOpen)
                {
                    cn.Close();
                }
            }
            return userList;
        }

        /// <summary>
        /// Walks the folder tree depth first, adding each process with Run permission once, because
        /// Contains skips names already in the shared list. Subfolder paths are joined with "/".
        /// </summary>
        public void EachFolderProcessName(BPM.Client.BPMConnection cn, List<string> processNameList, string path)
        {
            BPM.Client.BPMProcessCollection p = cn.GetProcessList(path, BPM.BPMPermision.Run);
            foreach (BPM.Client.BPMProcess item in p)
            {
                if (!processNameList.Contains(item.Name))
                {
                    processNameList.Add(item.Name);
                }
            }

            // Subfolders are read after the current folder's processes, so a parent's names come
            // before its children's in the list.
            BPM.BPMObjectNameCollection folders = cn.GetFolders(BPM.StoreZoneType.Develope, path);
            foreach (string folder in folders)
            {
                //顺便递归
                EachFolderProcessName(cn, processNameList, path + "/" + folder);
            }
        }

        /// <summary>
        /// This method adds names without checking for duplicates. Each catalog item below path adds
        /// its own processes and then recurses with "\\" plus item.path appended.
        /// </summary>
        public List<string> EachFolderProcessNameNew(Obtelix.Interface.YzInterface yzInterface, List<string> processNameList, string path)
        {   
            Obtelix.Interface.YzInterface.Catalog p = yzInterface.QueryBPMCatalog(path);
            Obtelix.Interface.YzInterface.ProcessDetail pr;
            foreach (Obtelix.Interface.YzInterface.CatalogChildrenItem item in p.children)
            {
                pr = new Obtelix.Interface.YzInterface.ProcessDetail();
                
                pr = yzInterface.QueryBPMProcess(path + "\\" + item.path);
                foreach (Obtelix.Interface.YzInterface.ProcessDetailChildrenItem p2 in pr.children)
                {
                    processNameList.Add(p2.ProcessName);
                }
                // The returned list is the same one that was passed in, so the reassignment keeps
                // one shared list through the recursion.
                processNameList = EachFolderProcessNameNew(yzInterface,processNameList,path + "\\" + item.path);                
            }
            return processNameList;
        }

        /// <summary>
        /// Expands a folder into a quoted, comma-separated list of the process names under it; in
        /// the other cases the given processName is returned unchanged.
        /// </summary>
        public string GetFolderProcessNames(string processName, string path, string bpmVersion, string HasChild)
        {
            // Expansion happens only when HasChild is not "0", processName is empty and path is
            // not empty. Every other case returns processName unchanged, including an empty string
            // when both are empty.
            if (HasChild == "0" || (processName == "" && path == "") || processName != "")
                return processName;
            else
            {
                string returnStr = "";
                List<string> processNameList = new List<string>();
                BPM.Client.BPMConnection cn = new BPM.Client.BPMConnection();
                try
                {
                    if (bpmVersion == "" || bpmVersion == "4.7")
                    {
                        #region
                        SystemParamValue ad = new SystemParamValue();
                        string strBpmConn = ad.getParamValue("100801", "5");
                        int strBpmDBType = PublicFuction.CNullToInt(ad.getParamValue("100801", "6"));
                        // 和服务器建立链接
                        BPM.CnnData cnData = new BPM.CnnData(strBpmConn, SystemUsers.Account, string.Empty, strBpmDBType);
                        cn.Open(cnData);
                        // Processes at path itself are added here, and EachFolderProcessName then
                        // reads the same path again; Contains keeps each name in the list once.
                        BPM.Client.BPMProcessCollection process = cn.GetProcessList(path, BPM.BPMPermision.Run);
                        foreach (BPM.Client.BPMProcess item in process)
                        {
                            if (!processNameList.Contains(item.Name))
                            {
                                processNameList.Add(item.Name);
                            }
                        }
                        EachFolderProcessName(cn, processNameList, path);
                        #endregion
                    }
                    // Names from the 5.8 tree are added without a duplicate check, so a name
                    // present on both back ends can appear twice.
                    if (bpmVersion == "" || bpmVersion == "5.8")
                    {
                        Obtelix.Interface.YzInterface yzInterface = new Obtelix.Interface.YzInterface();
                        Obtelix.Interface.YzInterface.ProcessDetail pa = new Obtelix.Interface.YzInterface.ProcessDetail();
                        pa = yzInterface.QueryBPMTreeProcess(path);
                        if (pa.children != null && pa.total > 0)
                        {                            
                            foreach (Obtelix.Interface.YzInterface.ProcessDetailChildrenItem p in pa.children)
                            {
                                processNameList.Add(p.ProcessName);
                            }
                        }
                    }
                    // With no names found, the empty string is returned.
                    if (processNameList.Count > 0)
                    {
                        // Example: A and B join to "A,B", the replace turns it into "A','B", and
                        // the format gives "'A','B'", the quoted form that QueryMyTaskTable
                        // unpacks.
                        returnStr = string.Join(",", processNameList.ToArray()).Replace(",", "','");
                        returnStr = string.Format("'{0}'", returnStr);                        
                    }
                    return returnStr;
                }
                finally
                {
                    // As in GetProcessListType, Close runs only if the 4.7 branch opened the
                    // connection.
                    if (cn.IsOpen)
                    {
                        cn.Close();
                    }
                }
            }
        }
    }
}
