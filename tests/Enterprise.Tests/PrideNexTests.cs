/*
 * Exercises the PrideNex workflow client and its business-event handlers against a live database.
 * Each test writes rows straight into the workflow and business tables through the positional Exec
 * helper, calls one NSTask query or one handler member, then reads the effect back with Rows or
 * Cell. The constructor runs before every test, so sign-in and the three 100801 parameters are
 * reset each time. Handlers are built with a task id and driven through DoCustomBusiness and their
 * step events, with the form XML built by Form. The event listener is shared: a static field
 * created once under a lock.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Xml;
using BelleRia;
using BelleRia.Base;
using BelleRia.BPMWorkFlow;
using PrideNex.Client;
using PrideNex.Process;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>The workflow engine's part: a handler made with a task id, then the member of the event.</summary>
    public class PrideNexTests
    {
        /// <summary>
        /// Connection string from the YzBPMConnection setting. The constructor stores it as
        /// parameter 100801/5, and tests also pass it straight to calls that take a connection or a
        /// connection string, such as QueryMyTask and GetZxzgTixing.
        /// </summary>
        static readonly string StandIn = ConfigurationManager.AppSettings["YzBPMConnection"];
        /// <summary>
        /// Lock held only while eventSite is checked and created, so two tests reaching that code
        /// together start one listener rather than two.
        /// </summary>
        static readonly object gate = new object();
        /// <summary>
        /// Static, so once the listener is started it serves every later test in the run instead of
        /// being rebuilt for each test instance.
        /// </summary>
        static Stubs.EventService.EventServiceListener eventSite;

        /// <summary>
        /// xUnit creates a new instance for each test, so this runs before every test. It starts
        /// the host, signs in user 6601 under the pn.user account and rewrites the 100801
        /// parameters, which undoes whatever a previous test left in them.
        /// </summary>
        public PrideNexTests()
        {
            TestHost.Start();
            WebHost.SignIn(6601, "流程测试员", "pn.user");
            Param("100801", "2", "BPM");      // workflow database name
            Param("100801", "5", StandIn);    // the older engine's store
            Param("100801", "6", "0");
        }

        static void Param(string type, string id, string value)
        {
            Exec("delete from System_ParamValue where ParamTypeID=@0 and ParamValueID=@1", type, id);
            Exec("insert into System_ParamValue(ParamTypeID,ParamValueID,ParamValue,ParamValueName) values(@0,@1,@2,@1)", type, id, value);
        }

        static void Exec(string sql, params object[] values)
        {
            ParameterList pl = new ParameterList();
            for (int i = 0; i < values.Length; i++) pl.addParameter("@" + i, values[i]);
            ReturnCode rc = DataSource.Execute(sql, pl);
            Assert.True(rc.Code > 0, rc.Summary);
        }

        /// <summary>
        /// Uses the same positional binding as Exec. A failed query fails the test with its
        /// Summary, and the filled table is returned even when it has no rows.
        /// </summary>
        static DataTable Rows(string sql, params object[] values)
        {
            ParameterList pl = new ParameterList();
            for (int i = 0; i < values.Length; i++) pl.addParameter("@" + i, values[i]);
            DataTable dt = new DataTable();
            ReturnCode rc = DataSource.Query(sql, pl, dt);
            Assert.True(rc.Code > 0, rc.Summary);
            return dt;
        }

        /// <summary>
        /// Returns the first column of the first row, or null when the query yields no rows. A row
        /// whose column is NULL comes back as DBNull instead, which is why tests check some cells
        /// with "is DBNull".
        /// </summary>
        static object Cell(string sql, params object[] values)
        {
            DataTable dt = Rows(sql, values);
            return dt.Rows.Count > 0 ? dt.Rows[0][0] : null;
        }

        /// <summary>
        /// SerialNum is derived from the id, so task 66101 gets "SN66101". A missing recipient is
        /// cast to object and replaced by DBNull.Value, so SQL NULL is written.
        /// </summary>
        static void Task(int taskId, string process, string state, string owner, DateTime createAt, string recipient = null)
        {
            Exec("insert into BPMInstTasks(TaskID,ProcessName,OwnerAccount,CreateAt,State,SerialNum,ExtRecipient) values(@0,@1,@2,@3,@4,@5,@6)",
                taskId, process, owner, createAt, state, "SN" + taskId, (object)recipient ?? DBNull.Value);
        }

        /// <summary>
        /// Writes a human step with no owner, finish time or deadline. Tests that need those fields
        /// set them with a separate update afterwards.
        /// </summary>
        static void Step(int stepId, int taskId, string node)
        {
            Exec("insert into BPMInstProcSteps(StepID,TaskID,NodeName,HumanStep) values(@0,@1,@2,1)", stepId, taskId, node);
        }

        /// <summary>
        /// Wraps the fields as XForm/FormData/&lt;table&gt;, the shape the handlers read their form
        /// from. The fields are concatenated raw, so Form("T", "&lt;PlanID&gt;1&lt;/PlanID&gt;")
        /// yields one PlanID element, and malformed markup makes LoadXml throw.
        /// </summary>
        static XmlDocument Form(string table, string fields)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<XForm><FormData><" + table + ">" + fields + "</" + table + "></FormData></XForm>");
            return doc;
        }

        // ---- NSTask: the mobile task client ----

        [Fact]
        public void MobileMapListsOnlyNewMobileProcesses()
        {
            // One process is flagged '1' and one '0'. The assertions prove that the query filters
            // on the flag rather than listing every mapped process.
            Exec("insert into BPM_ProcessMobileMap(ProcessName,IsNewMobile) values('PN移动流程','1'),('PN旧流程','0')");
            DataTable dt = new NSTask().QueryProcessMobileMap();
            List<string> names = new List<string>();
            foreach (DataRow r in dt.Rows) names.Add(r[0].ToString());
            Assert.Contains("PN移动流程", names);
            Assert.DoesNotContain("PN旧流程", names);
        }

        [Fact]
        public void MyTaskOnCallersConnectionTakesOwnerAndAgentSteps()
        {
            Task(66101, "PN请假", "Running", "pn.a", DateTime.Now);
            Task(66102, "PN请假", "Approved", "pn.a", DateTime.Now);
            Exec("insert into BPMInstProcSteps(StepID,TaskID,NodeName,HumanStep,OwnerAccount) values(661011,66101,'审核',1,'pn.todo'),(661021,66102,'审核',1,'pn.todo')");
            Exec("insert into BPMInstProcSteps(StepID,TaskID,NodeName,HumanStep,OwnerAccount,AgentAccount) values(661012,66101,'复核',1,'pn.other','pn.todo')");
            NSBPMTaskListCollection coll = new NSTask().QueryMyTask("pn.todo", new System.Data.SqlClient.SqlConnection(StandIn));
            Assert.Equal(new[] { 661012, 661011 }, coll.ConvertAll(t => t.StepID).ToArray());
            Assert.Equal("复核", coll[0].StepName);
        }

        [Fact]
        public void MyTaskTakesTheEngineAndThirdSystemsTasksOfTheSignedInUser()
        {
            // Two outside-system tasks for pn.user, one Running and one Finished. Only the Running
            // one should appear, carrying SystemType 1.
            Exec("insert into BPM_ThirdSystemTask(SystemType,Account,TaskID,ProcessName,StepName,State,ReceiveAt) values(1,'pn.user',99001,'外部报修','处理','Running',@0),(1,'pn.user',99002,'外部报修','处理','Finished',@0)", DateTime.Now);
            Task(66111, "PN报修", "Running", "pn.a", DateTime.Now);
            Task(66112, "PN请假", "Running", "pn.a", DateTime.Now);
            // ExtYear is the current year on both steps. The one-argument QueryMyTask covers the
            // signed-in user across all processes, while the two-argument form below limits the
            // result to the named process.
            Exec("insert into BPMInstProcSteps(StepID,TaskID,NodeName,HumanStep,OwnerAccount,ExtYear) values(661111,66111,'处理',1,'pn.user',@0),(661121,66112,'审核',1,'pn.user',@0)", DateTime.Now.Year);
            NSBPMTaskListCollection coll = new NSTask().QueryMyTask("pn.user");
            NSTaskEntity third = coll.Find(t => t.TaskID == 99001);
            Assert.NotNull(third);
            Assert.Equal(1, third.SystemType);
            Assert.Null(coll.Find(t => t.TaskID == 99002));
            Assert.Equal("处理", coll.Find(t => t.TaskID == 66111).StepName);
            Assert.NotNull(coll.Find(t => t.TaskID == 66112));
            // Only the named processes' steps.
            NSBPMTaskListCollection repairs = new NSTask().QueryMyTask("pn.user", "PN报修");
            Assert.NotNull(repairs.Find(t => t.TaskID == 66111));
            Assert.Null(repairs.Find(t => t.TaskID == 66112));
        }

        [Fact]
        public void SharedTasksOfAnAccount()
        {
            // Task 66201 belongs to pn.owner, and the share row grants it to pn.share, who owns
            // nothing. The single result can therefore only come from sharing, and the collection
            // is flagged IsShareTask.
            Task(66201, "PN共享", "Running", "pn.owner", DateTime.Now);
            Exec("insert into YZV_ShareTask(TaskID,UserAccount,OwnerAccount,ProcessName) values(66201,'pn.share','pn.owner','PN共享')");
            NSBPMTaskListCollection coll = new NSTask().QueryMyShareTask("pn.share");
            Assert.True(coll.IsShareTask);
            Assert.Equal(66201, Assert.Single(coll).TaskID);
        }

        [Fact]
        public void HistoryPagesTheMatchingTasksAndWarnsOfOverdueSteps()
        {
            // The tasks are created two days ago, one day ago and now, so newest-first order is
            // 66213, 66212, 66211. 66211 is Approved; the other two are Running.
            Task(66211, "PN历史", "Approved", "pn.h1", DateTime.Now.AddDays(-2));
            Task(66212, "PN历史", "Running", "pn.h1", DateTime.Now.AddDays(-1));
            Task(66213, "PN历史", "Running", "pn.h2", DateTime.Now);
            Step(662111, 66211, "审核");
            // pn.op finished the step of 66211. pn.op also holds the step of 66212, which is
            // unfinished, and its deadline is set an hour in the past.
            Exec("update BPMInstProcSteps set OwnerAccount='pn.op',FinishAt=@0 where StepID=662111", DateTime.Now);
            Step(662121, 66212, "审核");
            Exec("update BPMInstProcSteps set OwnerAccount='pn.op',TimeoutDeadline=@0 where StepID=662121", DateTime.Now.AddHours(-1));
            NSTask nst = new NSTask();

            // Newest first, page 1 of size 2; the count is of all pages.
            NSList<NSTaskEntity> page = nst.QueryHistory("PN历史", "", "", "", "", "", "", "", "", "", "", "pn.op", 0L, false, 0, 1, 2);
            // RecodeCount is 3 although the page holds two rows. In the exclusion call further
            // down, leaving out pn.h1 drops 66211 and 66212 and leaves only 66213, owned by pn.h2.
            Assert.Equal(3, page.RecodeCount);
            Assert.Equal(new[] { 66213, 66212 }, page.ConvertAll(t => t.TaskID).ToArray());
            // Only the tasks with a step that the account finished.
            Assert.Equal(66211, Assert.Single(nst.QueryHistory("PN历史", "", "", "", "", "", "", "", "", "", "", "pn.op", 0L, true, 0, 1, 20)).TaskID);
            // The tasks that the excepted account owns are left out.
            Assert.Equal(66213, Assert.Single(nst.QueryHistory("PN历史", "", "", "", "", "", "", "", "", "", "", "pn.op", 0L, false, "pn.h1", 1, 0, 1, 20)).TaskID);
            // Warnings: tasks with an open step past its deadline.
            NSList<NSTaskEntity> late = nst.WaringQueryHistory("PN历史", "", "", "", "", "", "", "", "", "", "", "", 1, 0, 1, 20);
            // 66212 is the only task whose step is unfinished and past its TimeoutDeadline. The
            // step of 66211 has a finish time, and 66213 has no step.
            Assert.Equal(66212, Assert.Single(late).TaskID);
        }

        [Fact]
        public void TasksByIdListKeepsOnlyNumbers()
        {
            Task(66301, "PN按号", "Running", "pn.a", DateTime.Now);
            Task(66302, "PN按号", "Running", "pn.a", DateTime.Now);
            // The list mixes a quoted id, a non-numeric entry, a bare id and an entry with
            // trailing text. The result holds exactly 66301 and 66302, in that order.
            NSList<NSTaskEntity> list = new NSTask().QueryByTaskIDs(",'66301', x ,66302,66303 or 1=1,");
            Assert.Equal(new[] { 66301, 66302 }, list.ConvertAll(t => t.TaskID).ToArray());
        }

        [Fact]
        public void ReminderCheckTakesRecentRunningComplaints()
        {
            // Three running tasks for recipient pn.zx: a complaint from three days ago, a
            // complaint from seven months ago, and a task of another process created now. Only the
            // first comes back, so both the process and the age of the task limit the result.
            Task(66401, "投诉单", "Running", "pn.a", DateTime.Now.AddDays(-3), "pn.zx");
            Task(66402, "投诉单", "Running", "pn.a", DateTime.Now.AddMonths(-7), "pn.zx");
            Task(66403, "请假单", "Running", "pn.a", DateTime.Now, "pn.zx");
            Step(664011, 66401, "处理"); Step(664021, 66402, "处理"); Step(664031, 66403, "处理");
            DataTable dt = new NSTask().GetZxzgTixing("pn.zx", StandIn);
            Assert.Equal(66401, Convert.ToInt32(Assert.Single(dt.Select()).ItemArray[0]));
        }

        [Fact]
        public void TimelinessIsLateAfterSeventyTwoHours()
        {
            // Only steps are written here, no task rows. For 67401 the second node finishes 100
            // hours after the first, which is over 72, so the answer is "2". For 67402 the gap is
            // 5 hours, so the answer is "1". The two methods read different pairs of node names.
            DateTime t0 = DateTime.Now.AddDays(-10);
            Step(674011, 67401, "呼叫中心主管审核"); Step(674012, 67401, "区域负责人处理");
            Exec("update BPMInstProcSteps set FinishAt=@0 where StepID=674011", t0);
            Exec("update BPMInstProcSteps set FinishAt=@0 where StepID=674012", t0.AddHours(100));
            Step(674021, 67402, "送审"); Step(674022, 67402, "分子公司负责人处理");
            Exec("update BPMInstProcSteps set FinishAt=@0 where StepID=674021", t0);
            Exec("update BPMInstProcSteps set FinishAt=@0 where StepID=674022", t0.AddHours(5));
            // Over 72 hours between the two nodes is late ("2"), within is in time ("1").
            NSTask nst = new NSTask();
            Assert.Equal("2", nst.IsTimeliness("67401"));
            Assert.Equal("1", nst.IsTimelinessYY("67402"));
        }

        [Fact]
        public void ProcessCatalogueOfBothEngines()
        {
            // PN无权 gets no ACL row for pn.user. GetProcessNames still lists it, while
            // GetFolderProcessNames below leaves it out.
            Exec("insert into BPMStoreProcess(FolderPath,ProcessName) values('PN行政','PN用车'),('PN行政/PN后勤','PN维修'),('PN行政','PN无权')");
            Exec("insert into BPMStoreACL(ProcessName,Account,Permision) values('PN用车','pn.user','Run'),('PN维修','pn.user','Run')");
            Exec("insert into YZStoreProcess(FolderPath,ProcessName) values('PN行政','PN新用车'),('PN行政/PN新后勤','PN新维修')");
            NSTask nst = new NSTask();

            List<string> names = nst.GetProcessNames("pn.user").ConvertAll(p => p.ProcessName);
            Assert.Contains("PN无权", names);
            Assert.Contains("PN新维修", names);

            // Returns the direct children of the folder, older store first. Subfolders come with
            // HasChild 1 before processes with 0, and each row is tagged with its engine version,
            // 4.7 or 5.8.
            List<MobileProcessListEntity> level = nst.GetProcessListType("PN行政", "");
            Assert.Equal(new[] { "PN后勤|1|4.7", "PN用车|0|4.7", "PN新后勤|1|5.8", "PN新用车|0|5.8" },
                level.ConvertAll(e => e.ProcessName + "|" + e.HasChild + "|" + e.BpmVersion).ToArray());

            // With "1", the names under the folder and its subfolders in both stores come back
            // quoted and comma-joined, ready for an IN list. With "0", the given process name is
            // returned unquoted.
            Assert.Equal("'PN用车','PN维修','PN新用车','PN新维修'", nst.GetFolderProcessNames("", "PN行政", "", "1"));
            Assert.Equal("PN用车", nst.GetFolderProcessNames("PN用车", "PN行政", "", "0"));
        }

        [Fact]
        public void NewEngineWalkEndsAtTheLeaves()
        {
            Exec("insert into YZStoreProcess(FolderPath,ProcessName) values('PN树/PN甲','PN甲流程'),('PN树/PN甲/PN乙','PN乙流程')");
            // The walk descends from PN甲 into PN乙, appending each folder's process in that order,
            // and ends at the folder with no subfolders.
            List<string> names = new NSTask().EachFolderProcessNameNew(new Obtelix.Interface.YzInterface(), new List<string>(), "PN树");
            Assert.Equal(new[] { "PN甲流程", "PN乙流程" }, names.ToArray());
        }

        // ---- Handlers ----

        // Through GenNum.EventPublicServiceNet and EventPublicService
        [Fact]
        public void EventSiteRunsTheNamedHandler()
        {
            // The listener is created on first use only; later tests reuse the one already
            // running.
            lock (gate)
            {
                if (eventSite == null)
                {
                    eventSite = new Stubs.EventService.EventServiceListener(int.Parse(ConfigurationManager.AppSettings["EventServicePort"]), "AES_KEY_PLACEHOLDER_000000000000");
                    eventSite.Start();
                }
            }
            // The plan waits for audit (IsAudit 2) under check task 67201, which is the state the
            // Approved event moves on from.
            Exec("insert into Wygl_Equip_MaintainPlanPrimary(ID,IsAudit,CheckTaskID) values(67201,2,67201)");
            string code = "", msg = "";
            // The handler is named by its full type name and the event by name. The outcome comes
            // back through code and msg, where "0000" means success.
            GenNum.EventPublicServiceNet("PrideNex.Process.MaintainPlanPrimaryCheck", "Approved", 67201, 3, "6601", ref code, ref msg);
            Assert.True(code == "0000", code + " " + msg);
            // Approved sets IsAudit to 1. MaintainPlanAuditFollowsTheFlow reaches the same end
            // state by calling the handler directly.
            Assert.Equal(1L, Convert.ToInt64(Cell("select IsAudit from Wygl_Equip_MaintainPlanPrimary where ID=67201")));
            // The call is logged with what was asked.
            Assert.Contains("MaintainPlanPrimaryCheck", (string)Cell("select RequestData from BPM_EventBusinessOpLog where TaskID=67201 and HandleStatus=0"));
            // An event for the Java service is acknowledged there and logged.
            GenNum.EventPublicService("bpmEvent", "NW01", "TaskFinished", "67203", "3", "6601");
            // The listener records each Java event as its arguments joined by '|', without the
            // last argument.
            Assert.Contains("bpmEvent|NW01|TaskFinished|67203|3", eventSite.JavaEvents);
            Assert.Equal("bpmEvent", Cell("select ServiceName from BPM_EventBusinessOpLog where TaskID=67203 and HandleStatus=0"));
            // ChargeBackMoneyProcess refuses BeforeAbort by throwing. Through this entry point the
            // refusal arrives as code "9999" with the handler's message, not as an exception.
            GenNum.EventPublicServiceNet("PrideNex.Process.ChargeBackMoneyProcess", "BeforeAbort", 67202, 3, "6601", ref code, ref msg);
            Assert.Equal("9999", code);
            Assert.Contains("不能撤销", msg);
        }

        [Fact]
        public void ManagerMonthReportLinksTheReportAndSummaryToTheTask()
        {
            // The form row ties report 66511 and summary 66512 to task 66501. Neither business row
            // carries a TaskID yet.
            Exec("insert into Sales_ManagerMonth(ID,UserID,ReportMonth) values(66511,6601,'2026-11')");
            Exec("insert into Sales_WorkSum(ID,UserID,Title) values(66512,6601,'PN月总结')");
            Exec("insert into BPM_管理者月报流程(TaskID,ManagerMonthID,WorkSumID) values(66501,66511,66512)");
            ManagerMonthReport h = new ManagerMonthReport(66501);

            // The arguments are task id, step, action, a flag that these tests set to "1" on the
            // flow's last step, the form, and a final "0". An empty answer means success.
            Assert.Equal("", h.DoCustomBusiness("66501", "3", "Post", "0", null, "0"));
            Assert.Equal(6601L, Convert.ToInt64(Cell("select UserID from Sales_ManagerMonthOpLog where TaskID=66501")));
            Assert.Equal(66501L, Convert.ToInt64(Cell("select TaskID from Sales_ManagerMonth where ID=66511")));
            Assert.Equal(66501L, Convert.ToInt64(Cell("select TaskID from Sales_WorkSum where ID=66512")));

            // The report filled in again for the task: the form points at the new one.
            Exec("insert into Sales_ManagerMonth(ID,UserID,ReportMonth,TaskID) values(66513,6601,'2026-11',66501)");
            // A second report row now exists for the same task. After Process, the form points at
            // 66513, while WorkSumID keeps 66512.
            Assert.Equal("", h.DoCustomBusiness("66501", "4", "Process", "0", null, "0"));
            Assert.Equal(66513L, Convert.ToInt64(Cell("select ManagerMonthID from BPM_管理者月报流程 where TaskID=66501")));
            Assert.Equal(66512L, Convert.ToInt64(Cell("select WorkSumID from BPM_管理者月报流程 where TaskID=66501")));
        }

        [Fact]
        public void ChangePhoneTakesTheNewNumberWhenTheFlowEnds()
        {
            Exec("insert into Wygl_Tenement_IndividualInfo(CustomerID,MobilePhone) values(66611,'13800006611')");
            Exec("insert into BPM_changePhone(TaskID,CustomerID,NewMobilePhone) values(66601,66611,'13900006611')");
            Func<object> phone = () => Cell("select MobilePhone from Wygl_Tenement_IndividualInfo where CustomerID=66611");
            changePhone h = new changePhone(66601);
            // With the flag "0" the number stays unchanged. Only the call with "1" writes the new
            // number and logs the change under the signed-in user 6601.
            Assert.Equal("", h.DoCustomBusiness("66601", "2", "Post", "0", null, "0"));
            Assert.Equal("13800006611", phone());
            Assert.Equal("", h.DoCustomBusiness("66601", "5", "Post", "1", null, "0"));
            Assert.Equal("13900006611", phone());
            Assert.Equal(6601L, Convert.ToInt64(Cell("select UserID from Wygl_Tenement_CustomerChangeDetail where CustomerID=66611 and BusinessID='66601'")));

            // A task without its change request stops the step with the procedure's message.
            NSBPMException e = Assert.Throws<NSBPMException>(() => new changePhone(66602).Approved());
            Assert.Contains("找不到", e.Message);

            // Clearing the current HTTP context removes the signed-in operator, so the end-of-flow
            // call throws the operator message.
            System.Web.HttpContext.Current = null;
            e = Assert.Throws<NSBPMException>(() => h.DoCustomBusiness("66601", "2", "Post", "1", null, "0"));
            Assert.Contains("读取不到当前操作员信息", e.Message);
        }

        [Fact]
        public void ChangeTombMovesTheOwnerWhenTheFlowEnds()
        {
            Exec("insert into Wygl_Tenement_CustomerInfo(ID,CustomerName,HouseID) values(66711,'PN换墓',66721)");
            Exec("insert into Wygl_Tenement_Sales(CustomerID,HouseID,TenementStatus,IsMainHouse) values(66711,66721,'1','1')");
            // Two requests for the same customer and old house, moving to 66722 and 66723, so the
            // status helper can find each request by its new house.
            Exec("insert into Sales_ChangeTomb(TaskID,CustomerID,OldHouseID,NewHouseID,Status) values(66701,66711,66721,66722,0)");
            Exec("insert into Sales_ChangeTomb(TaskID,CustomerID,OldHouseID,NewHouseID,Status) values(66702,66711,66721,66723,0)");
            Func<int, object> status = t => Cell("select Status from Sales_ChangeTomb where NewHouseID=@0", t);
            ChangeTomb h = new ChangeTomb(66701);

            // An unknown task is answered with a message string rather than an exception.
            Assert.Equal("", h.DoCustomBusiness("66701", "", "Post", "0", null, "0"));
            Assert.Equal("找不到该流程的换墓申请", h.DoCustomBusiness("66799", "", "Post", "0", null, "0"));
            Assert.Equal(1L, Convert.ToInt64(status(66722)));
            // Status goes to 1 on submit, 3 on Reject, 0 on RecedeRestart and 2 on the final step.
            // The final step also moves the customer's house to 66722 in both the sales and the
            // customer tables.
            Assert.Equal("", h.Reject(true));
            Assert.Equal(3L, Convert.ToInt64(status(66722)));
            Assert.Equal("", h.RecedeRestart(true));
            Assert.Equal(0L, Convert.ToInt64(status(66722)));
            h.DoCustomBusiness("66701", "9", "Post", "1", null, "0");
            Assert.Equal(2L, Convert.ToInt64(status(66722)));
            Assert.Equal(66722L, Convert.ToInt64(Cell("select HouseID from Wygl_Tenement_Sales where CustomerID=66711 and TenementStatus='1'")));
            Assert.Equal(66722L, Convert.ToInt64(Cell("select HouseID from Wygl_Tenement_CustomerInfo where ID=66711")));
            // A finished change cannot be deleted; an open one goes back to a draft without its task.
            Assert.Contains("不能删除", Assert.Throws<NSBPMException>(() => h.BeforeDelete(true)).Message);
            ChangeTomb open = new ChangeTomb(66702);
            // The still-open request may be deleted. TaskDelete then clears its TaskID to NULL,
            // leaving it as a draft.
            Assert.True(open.BeforeDelete(true));
            Assert.Equal("", open.TaskDelete(true));
            Assert.True(Cell("select TaskID from Sales_ChangeTomb where NewHouseID=66723") is DBNull);
        }

        [Fact]
        public void MaintainPlanAuditFollowsTheFlow()
        {
            Exec("insert into Wygl_Equip_MaintainPlanPrimary(ID,IsAudit) values(66801,0)");
            Task(66801, "设施设备维保计划审核流程", "Running", "pn.a", DateTime.Now);
            MaintainPlanPrimaryCheck h = new MaintainPlanPrimaryCheck(66801);
            Func<object> audit = () => Cell("select IsAudit from Wygl_Equip_MaintainPlanPrimary where ID=66801");

            // Deletion is allowed while IsAudit is still 0.
            Assert.True(h.BeforeDelete(true));
            // The plan id is read from PlanID in the form. Submitting sets IsAudit to 2 and links
            // CheckTaskID, and from then on deletion is refused.
            h.DoCustomBusiness("66801", "", "Post", "0", Form("BPM_LC_设施设备维保计划审核", "<PlanID>66801</PlanID>"), "0");
            Assert.Equal(2L, Convert.ToInt64(audit()));
            Assert.Equal(66801L, Convert.ToInt64(Cell("select CheckTaskID from Wygl_Equip_MaintainPlanPrimary where ID=66801")));
            Assert.False(h.BeforeDelete(true));

            // IsAudit goes to 3 on Reject, 4 on Abort, back to 2 on Continue, and 1 on the final
            // approval.
            h.Reject(true); Assert.Equal(3L, Convert.ToInt64(audit()));
            h.Abort(true); Assert.Equal(4L, Convert.ToInt64(audit()));
            h.Continue(true); Assert.Equal(2L, Convert.ToInt64(audit()));
            h.DoCustomBusiness("66801", "7", "Post", "1", Form("BPM_LC_设施设备维保计划审核", "<PlanID>66801</PlanID>"), "0");
            Assert.Equal(1L, Convert.ToInt64(audit()));

            // BeforeAbort answers true while the task is Running and false once its state is
            // Aborted.
            Assert.True(h.BeforeAbort(true));
            Exec("update BPMInstTasks set State='Aborted' where TaskID=66801");
            Assert.False(h.BeforeAbort(true));
        }

        [Fact]
        public void MaterialApplyLinksTheBillToTheTask()
        {
            Exec("insert into SH_StoreHouseBill(ID,TaskCheckStatus,StoreHouseID) values(66901,0,669)");
            Exec("insert into SH_StoreHouseBillDetail(ID,StoreHouseBillID,MaterialID,BatchNo) values(669001,66900,6691,'B669')");
            Exec("insert into SH_StoreHouseBillDetail(ID,StoreHouseBillID,MaterialID,Amount,FromDetialID) values(669002,66901,6691,3.5,669001)");
            Exec("insert into SH_MaterialBalance(MaterialID,StoreHouseID,BatchNo,Amount,FreezeAmount) values(6691,669,'B669',10,0)");
            // Departments are stored as prefixed text like the values below. The handler keeps the
            // part between the prefix and the first hyphen, which gives D669 and C669.
            Exec("insert into BPM_物品领用单的流程(TaskID,StoreHouseBillID,DraftAccount,DepartmentFullName,CostDepartmentID,CreateDate) values(66901,66901,'pn.drawer','ObtelixOU://D669-领用部','ObtelixOU://C669-成本部',@0)",
                new DateTime(2024, 5, 6));
            // The user row is recreated so the drawer account resolves to UserID 66902.
            Exec("delete from System_Users where UserID=66902");
            Exec("insert into System_Users(UserID,Account,UserName) values(66902,'pn.drawer','领用人')");
            Step(669011, 66901, "开始");
            MaterialApplyUser h = new MaterialApplyUser(66901);
            Func<string> bill = () => { DataRow r = Rows("select TaskCheckStatus,TaskID,CheckUserID from SH_StoreHouseBill where ID=66901").Rows[0]; return r[0] + "|" + r[1] + "|" + r[2]; };
            Func<decimal> frozen = () => Convert.ToDecimal(Cell("select FreezeAmount from SH_MaterialBalance where MaterialID=6691"));

            // Back at the start node (StepName from the workflow database) the bill is linked again with status 1, its stock
            // frozen, and the drawer, departments and date taken from the form.
            Assert.Equal("", h.DoCustomBusiness("66901", "669011", "Post", "0", null, "0"));
            // Status 1, linked to task 66901, with no CheckUserID yet. The 3.5 frozen is the
            // amount of the bill's line.
            Assert.Equal("1|66901|", bill());
            Assert.Equal(3.5m, frozen());
            DataRow drawn = Rows("select DrawUserID,DrawUName,DrawDepartmentID,CostDeparmetID,InOutOpdate from SH_StoreHouseBill where ID=66901").Rows[0];
            Assert.Equal(66902L, Convert.ToInt64(drawn["DrawUserID"]));
            Assert.Equal("领用人", drawn["DrawUName"]);
            Assert.Equal("D669", drawn["DrawDepartmentID"]);
            Assert.Equal("C669", drawn["CostDeparmetID"]);
            Assert.Equal(new DateTime(2024, 5, 6), Convert.ToDateTime(drawn["InOutOpdate"]));
            // Reject sets status 3, records operator 6601 and releases the frozen 3.5.
            // RecedeRestart then sets status 4, and TaskDelete returns both status and TaskID to
            // 0.
            Assert.True(string.IsNullOrEmpty(h.Reject(true)));
            Assert.Equal("3|66901|6601", bill());
            Assert.Equal(0m, frozen());
            Assert.True(string.IsNullOrEmpty(h.RecedeRestart(true)));
            Assert.StartsWith("4|", bill());
            Assert.True(string.IsNullOrEmpty(h.TaskDelete(true)));
            Assert.StartsWith("0|0|", bill());
        }

        [Fact]
        public void ChargeBackMoneyDiscountsTheChargesWhenTheFlowEnds()
        {
            // A charge of 300 with no discount, and request 67001 to discount 50 of it. A second
            // request, 67002, has no lines and is used only for Reject.
            Exec("insert into Wygl_Charge_CustomerChargeDetail(ID,ChargeSum,Discount) values(67011,300,0)");
            Exec("insert into Wygl_BPM_ShouldChargeDiscountBack(TaskID,Title,IsSubmitCheck) values(67001,'PN减免',0)");
            Exec("insert into Wygl_BPM_ShouldChargeDiscountBackInfo(TaskID,ChargeID,Amount) values(67001,67011,50)");
            Exec("insert into Wygl_BPM_ShouldChargeDiscountBack(TaskID,Title,IsSubmitCheck) values(67002,'PN减免退回',0)");
            Func<int, long> state = t => Convert.ToInt64(Cell("select IsSubmitCheck from Wygl_BPM_ShouldChargeDiscountBack where TaskID=@0", t));
            ChargeBackMoneyProcess h = new ChargeBackMoneyProcess(67001);

            // Submitting moves IsSubmitCheck to 1. The final step moves it to 2, and that is where
            // the 50 is applied.
            Assert.Equal("", h.DoCustomBusiness("67001", "", "Post", "0", null, "0"));
            Assert.Equal(1L, state(67001));
            Assert.Equal("", h.DoCustomBusiness("67001", "5", "Post", "1", null, "0"));
            Assert.Equal(2L, state(67001));
            // A batch approval of the finished request does not discount it twice.
            Assert.Equal("", h.StepBtachApproved(true, 5));
            // Both the charge's Discount and the sum of its discount detail rows are still 50
            // after the batch approval.
            Assert.Equal(50m, Convert.ToDecimal(Cell("select Discount from Wygl_Charge_CustomerChargeDetail where ID=67011")));
            Assert.Equal(50m, Convert.ToDecimal(Cell("select sum(Discount) from Wygl_Charge_DiscountDetail where ChargeDetailID=67011")));
            Assert.Equal("", new ChargeBackMoneyProcess(67002).Reject(true));
            Assert.Equal(3L, state(67002));
            // The handler refuses to recede or to abort this request; it throws NSBPMException for
            // both.
            Assert.Throws<NSBPMException>(() => h.BeforeRecedeBack(2, new[] { 1 }));
            Assert.Throws<NSBPMException>(() => h.BeforeAbort(true));
        }

        [Fact]
        public void MaterialBuyFreezesAndReleasesBudget()
        {
            Param("30502020", "5", "1");
            // A budget of 1000 and two bills of 600 on the same plan and item, so the first bill
            // fits and the second cannot.
            Exec("insert into Fin_ForeignBudget(PlanID,ItemCode,Amount,FrozenAmount,UsedAmount) values('PN2026','PN-OFFICE',1000,0,0)");
            Exec("insert into SH_MaterialApplyBuyBill(ID,IsCheck,BudgetPlanID,BudgetItemCode,BudgetItemName) values(67101,0,'PN2026','PN-OFFICE','办公'),(67102,0,'PN2026','PN-OFFICE','办公')");
            Exec("insert into BPM_标准_物料申购审核(TaskID,RecordID,IsEditMaterial,Number,备注,合计金额) values(67101,67101,'1','CG-1','打印纸\\A4',600),(67102,67102,'1','CG-2','硒鼓',600)");
            Task(67101, "物料申购", "Running", "pn.a", DateTime.Now);
            Task(67102, "物料申购", "Running", "pn.a", DateTime.Now);
            Func<decimal> frozen = () => Convert.ToDecimal(Cell("select FrozenAmount from Fin_ForeignBudget where PlanID='PN2026'"));
            XmlDocument form = Form("BPM_标准_物料申购审核", "<RecordID>67101</RecordID><IsEditMaterial>1</IsEditMaterial>");

            // Submitting freezes the bill's 600 and links the bill to its task.
            new MaterialApplyBuyBill(67101).DoCustomBusiness("67101", "", "Post", "0", form, "0");
            Assert.Equal(600m, frozen());
            Assert.Equal(67101L, Convert.ToInt64(Cell("select TaskID from SH_MaterialApplyBuyBill where ID=67101")));

            // The second bill finds too little left: the budget system's refusal stops the step before the bill is linked.
            string refused = new MaterialApplyBuyBill(67102).DoCustomBusiness("67102", "", "Post", "0", Form("BPM_标准_物料申购审核", "<RecordID>67102</RecordID>"), "0");
            // Only 1000 - 600 = 400 is left, so the second 600 is refused. The refusal is returned
            // as a message, not thrown, and the bill keeps no TaskID.
            Assert.Contains("不足", refused);
            Assert.True(Cell("select TaskID from SH_MaterialApplyBuyBill where ID=67102") is DBNull);

            // Rejecting the first bill releases its 600, which brings FrozenAmount back to 0.
            new MaterialApplyBuyBill(67101).Reject(true);
            Assert.Equal(0m, frozen());
        }

        [Fact]
        public void MaterialBuyReleasesOnRecedeToStartAndSpendsOnApproval()
        {
            Param("30502020", "5", "1");
            Exec("insert into Fin_ForeignBudget(PlanID,ItemCode,Amount,FrozenAmount,UsedAmount) values('PN2027','PN-TOOL',500,0,0)");
            Exec("insert into SH_MaterialApplyBuyBill(ID,IsCheck,BudgetPlanID,BudgetItemCode,BudgetItemName) values(67301,0,'PN2027','PN-TOOL','工具')");
            Exec("insert into BPM_标准_物料申购审核(TaskID,RecordID,IsEditMaterial,Number,备注,合计金额) values(67301,67301,'0','CG-3','扳手',200)");
            Task(67301, "物料申购", "Running", "pn.a", DateTime.Now);
            // A start step and a department step, used as the targets of the two recedes below.
            Step(673011, 67301, "开始"); Step(673012, 67301, "部门审核");
            Func<string> budget = () => { DataRow r = Rows("select FrozenAmount,UsedAmount from Fin_ForeignBudget where PlanID='PN2027'").Rows[0]; return Convert.ToDecimal(r[0]).ToString("0") + "|" + Convert.ToDecimal(r[1]).ToString("0"); };
            MaterialApplyBuyBill h = new MaterialApplyBuyBill(67301);
            XmlDocument form = Form("BPM_标准_物料申购审核", "<RecordID>67301</RecordID>");

            // 200 of the 500 budget is frozen and none is used.
            Assert.Equal("", h.DoCustomBusiness("67301", "", "Post", "0", form, "0"));
            Assert.Equal("200|0", budget());
            // Receding to the department step keeps the freeze; receding to the start step
            // releases it.
            Assert.Equal("", h.RecedeBack(true, 673013, new[] { 673012 }));
            Assert.Equal("200|0", budget());
            h.RecedeBack(true, 673013, new[] { 673011 });
            Assert.Equal("0|0", budget());

            // After resubmitting and marking the task Approved, Approved moves the 200 from frozen
            // to used, giving "0|200".
            h.DoCustomBusiness("67301", "", "Post", "0", form, "0");
            Exec("update BPMInstTasks set State='Approved' where TaskID=67301");
            h.Approved();
            Assert.Equal("0|200", budget());
        }
    }
}
