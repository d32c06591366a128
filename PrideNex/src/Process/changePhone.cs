/*
 * Lets each workflow event pass without action except completion, which runs the changePhone_BPM
 * procedure for the task. Approved calls GOBPM directly. DoCustomBusiness reaches GOBPM through
 * XML2Business only when IsFinished is not "0". GOBPM fills in the current user and the task ID
 * when they are missing, and turns any negative result into an NSBPMException so the workflow
 * action fails.
 */
namespace PrideNex.Process
{
    #region Initialization
    using System;
    using System.Xml;
    using System.IO.Compression;
    using System.Data.SqlClient;
    using System.Collections;
    using BelleRia;
    using BelleRia.Base;
    using BelleRia.BPMWorkFlow;
    using Newtonsoft.Json;

    #endregion
    ///<Summary>
    ///changePhone CustomBPM Handler
    ///</Summary>
    public class changePhone: CustomBPMHandler
    {
        public changePhone()
        {
            processName = "";
        }

        public changePhone(int taskid):base(taskid)
        {
            base.TaskID = taskid;
            processName = "";
        }
		public changePhone(int taskid, string processName):base(taskid, processName)
		{
		}

#region Overrided Methods
        public override bool BeforeReject(bool fromBPM)
        {
            return true;
        }

        public override string Reject(bool fromBPM)
        {
            return string.Empty;
        }

        public override bool BeforeRecedeRestart(bool fromBPM)
        {
            return true;
        }

        public override string RecedeRestart(bool fromBPM)
        {
            return string.Empty;
        }
        public override bool BeforeRecedeBack(int fromStepID, int[] toStepIDs)
        {
            return true;
        }

        public override string RecedeBack(bool fromBPM,int fromStepID, int[] toStepIDs)
        {
            return string.Empty;
        }

        public override string Abort(bool fromBPM)
        {
		    return string.Empty;
        }
        public override bool BeforeAbort(bool fromBPM)
        {
            return true;
        }

        public override string PickBackRestart(bool fromBPM)
        {
            return string.Empty;
        }

        public override string Continue(bool fromBPM)
        {
            return string.Empty;
        }

        public override bool BeforeContinue(bool fromBPM)
        {
            return true;
        }

        public override string Approved()//why: 重写不要动
        {
            // Only the task ID is supplied and GOBPM adds the user. Since GOBPM throws on failure,
            // its true result is not checked.
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", TaskID);
            GOBPM(ht);
            return string.Empty;
        }

        public override bool BeforeDelete(bool fromBPM)
        {
            return true;
        }

        public override string TaskDelete(bool fromBPM)
        {
            return string.Empty;
        }

        public override string DoCustomBusiness(string TaskID, string StepID, string Method, string IsFinished, XmlDocument doc, string isSaved)
        {
            // The string from XML2Business, either "" or "True", is discarded; failures surface
            // only as exceptions from GOBPM.
            XML2Business(doc, TaskID, StepID, IsFinished);
            return "";
        }

        ///<summary>
        ///把用户填写的表单XML数据填到数据库中：XML2Business
        ///</summary>
        public string XML2Business(XmlDocument doc, string TaskID, string StepID, string IsFinished)
        {
            // Any value other than "0", such as "1", continues on to the procedure.
            if (IsFinished.Equals("0"))//且不是最终步骤结束.
                return "";

            //最终步骤结束,调用GoBPM() 覆盖数据库合同状态信息.
            Hashtable ht = new Hashtable();
            ht.Add("@TaskID", TaskID);
            // GOBPM either returns true or throws, so this yields "True" on success.
            return GOBPM(ht).ToString();
        }

        public bool GOBPM(Hashtable ht)
        {
            // A missing key reads as null in a Hashtable. Caller-supplied values are kept, and the
            // checks keep Add from throwing on a duplicate key.
            if (ht["@UserID"] == null) 
            {
                // A user ID of 0 or less is refused before any database call.
                if (BelleRia.Ado.SystemUsers.UserID > 0)
                {
                    ht.Add("@UserID", BelleRia.Ado.SystemUsers.UserID);
                }
                else
                {
                    throw new NSBPMException("读取不到当前操作员信息，可能登录时间过长，请刷新后重试！");
                }
            }
            if (ht["@TaskID"] == null)
            {
                ht.Add("@TaskID", TaskID); //why: 流程完成时才执行这个函数，这是唯一变量。
            }

            ParameterList pl = PublicFunction.Hashtable2Pl(ht);
            ReturnCode rtc = new ReturnCode();
            try
            {
                // Exceptions are folded into -999 so that they, like any negative code from the
                // procedure, end in the throw below; zero or positive codes count as success.
                rtc = DataSource.RunProc("changePhone_BPM", pl);
            }
            catch (Exception Err)
            {
                rtc.Summary = new PublicFrame().GetReplacedMessage(Err.Message);
                rtc.Code = -999;
            }
            if (rtc.Code < 0)
            {
                throw new NSBPMException(rtc.Summary.ToString());
            }
            return true;
        }
		#endregion
    }
}
