using System.Data;
using System.Xml;
using BelleRia.Base;

namespace BelleRia.BPMWorkFlow
{
    /// <summary>
    /// Base class of the workflow handlers. The workflow engine constructs a handler with the task id and calls
    /// the member of the event: DoCustomBusiness at each step, Reject, RecedeRestart, TaskDelete, ... after an
    /// action, and Before* ahead of one. An action's result "" means success; any other text is the error shown.
    /// A Before* member returns false or throws NSBPMException to block the action.
    /// </summary>
    public class CustomBPMHandler
    {
        /// <summary>The task handled; -1 when the handler was made without one.</summary>
        protected int taskID = -1;
        /// <summary>The process the handler serves.</summary>
        protected string processName = "";
        private string stepName;

        public CustomBPMHandler()
        {
        }

        public CustomBPMHandler(int taskid)
        {
            taskID = taskid;
        }

        public CustomBPMHandler(int taskid, string processName)
            : this(taskid)
        {
            this.processName = processName;
        }

        public int TaskID
        {
            get { return taskID; }
            set { taskID = value; stepName = null; }
        }

        /// <summary>The node name of the task's latest step, read from the workflow database.</summary>
        public string StepName
        {
            get
            {
                if (stepName == null)
                {
                    DataTable dt = new DataTable();
                    ParameterList pl = new ParameterList();
                    pl.addParameter("@TaskID", SqlDbType.Int, 0, taskID);
                    DataSource.Query("select NodeName from " + BPMDBSetting.DBNameSql + "BPMInstProcSteps where TaskID=@TaskID order by StepID desc", pl, dt);
                    stepName = dt.Rows.Count > 0 ? PublicFuction.CNullToStr(dt.Rows[0][0]) : "";
                }
                return stepName;
            }
        }

        /// <summary>Runs at each step; IsFinished "1" when the step ended the flow.</summary>
        public virtual string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            return "";
        }

        /// <summary>Runs when the steps of a batch approval pass.</summary>
        public virtual string StepBtachApproved(bool isTaskFinish, int stepid)
        {
            return "";
        }

        public virtual string Approved()
        {
            return "";
        }

        public virtual bool BeforeReject(bool fromBPM)
        {
            return true;
        }

        public virtual string Reject(bool fromBPM)
        {
            return "";
        }

        public virtual bool BeforeRecedeRestart(bool fromBPM)
        {
            return true;
        }

        public virtual string RecedeRestart(bool fromBPM)
        {
            return "";
        }

        public virtual bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            return true;
        }

        public virtual string RecedeBack(bool fromBPM, int fromStepID, int[] toStepIDs)
        {
            return "";
        }

        public virtual string PickBackRestart(bool fromBPM)
        {
            return "";
        }

        public virtual bool BeforeAbort(bool fromBPM)
        {
            return true;
        }

        public virtual string Abort(bool fromBPM)
        {
            return "";
        }

        public virtual bool BeforeContinue(bool fromBPM)
        {
            return true;
        }

        public virtual string Continue(bool fromBPM)
        {
            return "";
        }

        public virtual bool BeforeDelete(bool fromBPM)
        {
            return true;
        }

        public virtual string TaskDelete(bool fromBPM)
        {
            return "";
        }
    }
}
