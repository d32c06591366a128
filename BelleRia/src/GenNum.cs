/*
 * Generates form numbers by asking SQL Server how many, or which highest, numbers already carry
 * the current month or year, and appending the next value to a date prefix. It also decides
 * whether a workflow task may be batch auto-approved by checking each listed approval node's
 * comment. It also posts event packets to two HTTP services. The static database methods open
 * connections from GetConnectionString. The event senders build the body with GetPackageContent,
 * post it, and record the outcome through WriteJavaEventLog, which falls back to WriteFileLog. The
 * only instance state, FromBPM, is read only by GetWorkOrderID.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using BelleRia.Ado;
using BelleRia.Base;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System.IO;

namespace BelleRia
{
    /// <summary>
    /// Instances exist only to carry FromBPM for GetWorkOrderID; every other member is static and
    /// ignores it.
    /// </summary>
    public class GenNum
    {
        public GenNum() { }

        /// <summary>
        /// Passing true routes GetWorkOrderID's query through BPMWorkFlow.BPMDataSource; the
        /// parameterless constructor leaves it on DataSource.
        /// </summary>
        public GenNum(bool BPMInvoke)
        {
            fromBPM = BPMInvoke;
        }

        /// <summary>
        /// 调用内部调用BPM
        /// </summary>
        private bool fromBPM = false;
        /// <summary>
        /// Can be changed after construction; GetWorkOrderID reads it on each call, so the value at
        /// call time decides the source.
        /// </summary>
        public bool FromBPM
        {
            get { return fromBPM; }
            set { this.fromBPM = value; }
        }

        /// <summary>
        /// Continues the highest work order number created this month, taking the first six
        /// characters as the yyyyMM prefix and the rest as a counter. For a maximum of yyyyMM000123
        /// the tail 000123 becomes 123, then 124, then 000124, giving yyyyMM000124. With no row or
        /// an empty maximum it returns CreateWorkOrderID's first number. A non-numeric tail makes
        /// Convert.ToInt32 throw, and that is not caught here.
        /// </summary>
        public string GetWorkOrderID()
        {
            string NewDispatNo = string.Empty;
            // The month filter uses the database clock through GETDATE(), while the prefix added
            // below uses the application clock. WITH(NOLOCK) reads without shared locks, so
            // uncommitted rows can count toward the maximum.
            string cmdText = @"select max(WorkOrderID) as MaxWorkOrderID from BPM_投诉处理单 WITH(NOLOCK) where YEAR(CreateDate)=YEAR(GETDATE()) and MONTH(CreateDate)=MONTH(GETDATE())";
            DataTable dt = new DataTable();
            if (FromBPM)
            {
                BPMWorkFlow.BPMDataSource.Query(cmdText, null, dt);
            }
            else
            {
                DataSource.Query(cmdText, null, dt);
            }
            if (dt.Rows.Count > 0)
            {
                string spcode = PublicFuction.CNullToStr(dt.Rows[0]["MaxWorkOrderID"]);
                if (string.IsNullOrEmpty(spcode))
                {
                    NewDispatNo = CreateWorkOrderID();
                }
                else
                {
                    // Drops the six-character yyyyMM prefix; a stored value shorter than six
                    // characters makes Substring throw.
                    spcode = spcode.Substring(6);
                    int codeadd = Convert.ToInt32(spcode);
                    codeadd = codeadd + 1;
                    // PadLeft only widens, so a counter past 999999 keeps all seven digits and the
                    // number grows longer.
                    spcode = codeadd.ToString().PadLeft(6, '0');
                    NewDispatNo = DateTime.Now.ToString("yyyyMM") + spcode;
                }
            }
            else
            {
                NewDispatNo = CreateWorkOrderID();
            }
            return NewDispatNo;
        }
        /// <summary>
        /// 生成本月第一个投诉处理单编号
        /// </summary>
        /// <returns></returns>
        private string CreateWorkOrderID()
        {
            // Yields the current yyyyMM from the application clock followed by the fixed counter
            // 000001.
            DateTime dt = new DateTime();
            dt = System.DateTime.Now;
            string Code = dt.ToString("yyyyMM") + "000001";
            return Code;
        }


        /// <summary>
        /// 生成BPM物业服务中心通报编码
        /// </summary>
        /// <returns></returns>
        public static string GetBPMCompFWNumber()
        {
            // Returns yyyy-NNNN, where NNNN is one more than the count of BPM_CompFW rows whose
            // Number starts with the current year, zero-padded to four digits. For 41 such rows
            // the scalar is 42, case 2 pads it to 0042, and the result is yyyy-0042. From 10000
            // upward the number has five digits, falls to default and is appended unpadded.
            string connStr = GetConnectionString();
            string newCode = "";

            SqlConnection myConn = new SqlConnection(connStr);
            myConn.Open();

            // Style 112 renders GETDATE() as yyyymmdd and varchar(4) keeps only the year; Isnull
            // turns a null Number into an empty string, which never matches.
            string sqlStr = "select count(*) + 1 as newnum  from BPM_CompFW WITH(NOLOCK) where left(Isnull(Number,''),4) = Convert(varchar(4),GETDATE(),112)";
            SqlCommand myCommand = new SqlCommand(sqlStr, myConn);
            string number = myCommand.ExecuteScalar().ToString();
            // Pads by string length up to four characters; longer strings pass through unchanged.
            switch (number.Length)
            {
                case 0:
                    number = "0001";
                    break;
                case 1:
                    if (number == "0")
                    {
                        number = "0001";
                    }
                    else
                    {
                        number = "000" + number;
                    }
                    break;
                case 2:
                    number = "00" + number;
                    break;
                case 3:
                    number = "0" + number;
                    break;
                case 4:
                    break;
                default:
                    break;
            }
            myConn.Close();
            // The year prefix comes from the application's DateTime.Today, whereas the filter
            // above used the database's GETDATE().
            newCode += DateTime.Today.ToString("yyyy");
            newCode += "-";
            newCode += number;
            return newCode;
        }





        /// <summary>
        /// 生成BPM物业服务中心通报编码
        /// </summary>
        /// <returns></returns>
        public static string GetBPMCompFWNum()
        {
            // Counts BPM_CompFW rows whose NumYear starts with the current year and returns that
            // count plus one as plain digits, with no padding and no year prefix: 41 such rows
            // give 42.
            string connStr = GetConnectionString();
            string newCode = "";

            SqlConnection myConn = new SqlConnection(connStr);
            myConn.Open();

            string sqlStr = "select count(*) + 1 as newnum  from BPM_CompFW WITH(NOLOCK) where left(Isnull(NumYear,''),4) = Convert(varchar(4),GETDATE(),112)";
            SqlCommand myCommand = new SqlCommand(sqlStr, myConn);
            string number = myCommand.ExecuteScalar().ToString();
            myConn.Close();
            newCode = number;
            return newCode;
        }

        /// <summary>
        /// 生成服务单编码
        /// </summary>
        /// <returns></returns>
        public static string GetServicesID()
        {
            // Returns yyyyMM plus a six-digit counter, one more than the BPM_投诉处理单 rows whose
            // ServicesID already starts with the current yyyyMM. With 122 such rows the scalar is
            // 123, case 3 adds 000, and the result is yyyyMM000123. This counter runs on
            // ServicesID and is independent of the WorkOrderID sequence that GetWorkOrderID keeps
            // on the same table.
            string connStr = GetConnectionString();
            string newCode = "";

            SqlConnection myConn = new SqlConnection(connStr);
            myConn.Open();

            // varchar(6) on style 112 keeps yyyymm, so only numbers issued in the database's
            // current calendar month are counted.
            string sqlStr = "select count(*) + 1 as newnum  from BPM_投诉处理单 WITH(NOLOCK) where left(Isnull(ServicesID,''),6) = Convert(varchar(6),GETDATE(),112)";
            SqlCommand myCommand = new SqlCommand(sqlStr, myConn);
            string number = myCommand.ExecuteScalar().ToString();
            // Pads by length to six digits; from 1000000 upward the default case appends the value
            // unpadded.
            switch (number.Length)
            {
                case 0:
                    number = "000001";
                    break;
                case 1:
                    if (number == "0")
                    {
                        number = "000001";
                    }
                    else
                    {
                        number = "00000" + number;
                    }                   
                    break;
                case 2:
                    number = "0000" + number;
                    break;
                case 3:
                    number = "000" + number;
                    break;
                case 4:
                    number = "00" + number;
                    break;
                case 5:
                    number = "0" + number;
                    break;                  
                case 6:
                    break;
                default:
                    break;
            }
            myConn.Close();
            // The prefix uses the application's date, while the count above filtered by the
            // database's month.
            newCode += DateTime.Today.ToString("yyyyMM");
            newCode += number;
            return newCode;
        }

        /// <summary>
        /// 生成其它事项单编码
        /// </summary>
        /// <returns></returns>
        public static string GetCommentsID()
        {
            // Same month-based scheme as GetServicesID, counted over ServicesID values in
            // BPM_CommentsHandle, so this form keeps its own counter: with 7 rows this month the
            // scalar is 8, case 1 adds 00000, and the result is yyyyMM000008.
            string connStr = GetConnectionString();
            string newCode = "";

            SqlConnection myConn = new SqlConnection(connStr);
            myConn.Open();

            string sqlStr = "select count(*) + 1 as newnum  from BPM_CommentsHandle WITH(NOLOCK) where left(Isnull(ServicesID,''),6) = Convert(varchar(6),GETDATE(),112)";
            SqlCommand myCommand = new SqlCommand(sqlStr, myConn);
            string number = myCommand.ExecuteScalar().ToString();
            switch (number.Length)
            {
                case 0:
                    number = "000001";
                    break;
                case 1:
                    if (number == "0")
                    {
                        number = "000001";
                    }
                    else
                    {
                        number = "00000" + number;
                    }
                    break;
                case 2:
                    number = "0000" + number;
                    break;
                case 3:
                    number = "000" + number;
                    break;
                case 4:
                    number = "00" + number;
                    break;
                case 5:
                    number = "0" + number;
                    break;
                case 6:
                    break;
                default:
                    break;
            }
            myConn.Close();
            newCode += DateTime.Today.ToString("yyyyMM");
            newCode += number;
            return newCode;
        }
        /// <summary>
        /// 生成咨询单编码
        /// </summary>
        /// <returns></returns>
        public static string GetConsultID()
        {
            // Same scheme over BPM_Consult.ServicesID; with 45 rows this month the scalar 46 is
            // padded by case 2 to 000046.
            string connStr = GetConnectionString();
            string newCode = "";

            SqlConnection myConn = new SqlConnection(connStr);
            myConn.Open();

            string sqlStr = "select count(*) + 1 as newnum  from BPM_Consult WITH(NOLOCK) where left(Isnull(ServicesID,''),6) = Convert(varchar(6),GETDATE(),112)";
            SqlCommand myCommand = new SqlCommand(sqlStr, myConn);
            string number = myCommand.ExecuteScalar().ToString();
            switch (number.Length)
            {
                case 0:
                    number = "000001";
                    break;
                case 1:
                    if (number == "0")
                    {
                        number = "000001";
                    }
                    else
                    {
                        number = "00000" + number;
                    }
                    break;
                case 2:
                    number = "0000" + number;
                    break;
                case 3:
                    number = "000" + number;
                    break;
                case 4:
                    number = "00" + number;
                    break;
                case 5:
                    number = "0" + number;
                    break;
                case 6:
                    break;
                default:
                    break;
            }
            myConn.Close();
            newCode += DateTime.Today.ToString("yyyyMM");
            newCode += number;
            return newCode;
        }

        /// <summary>
        /// 生成建议单编码
        /// </summary>
        /// <returns></returns>
        public static string GetAdviceID()
        {
            // Same scheme over BPM_AdviceForm.ServicesID; 4999 rows this month give 5000, which
            // case 4 pads to 005000.
            string connStr = GetConnectionString();
            string newCode = "";

            SqlConnection myConn = new SqlConnection(connStr);
            myConn.Open();

            string sqlStr = "select count(*) + 1 as newnum  from BPM_AdviceForm WITH(NOLOCK) where left(Isnull(ServicesID,''),6) = Convert(varchar(6),GETDATE(),112)";
            SqlCommand myCommand = new SqlCommand(sqlStr, myConn);
            string number = myCommand.ExecuteScalar().ToString();
            switch (number.Length)
            {
                case 0:
                    number = "000001";
                    break;
                case 1:
                    if (number == "0")
                    {
                        number = "000001";
                    }
                    else
                    {
                        number = "00000" + number;
                    }
                    break;
                case 2:
                    number = "0000" + number;
                    break;
                case 3:
                    number = "000" + number;
                    break;
                case 4:
                    number = "00" + number;
                    break;
                case 5:
                    number = "0" + number;
                    break;
                case 6:
                    break;
                default:
                    break;
            }
            myConn.Close();
            newCode += DateTime.Today.ToString("yyyyMM");
            newCode += number;
            return newCode;
        }
        /// <summary>
        ///生成其它联系单编码
        /// </summary>
        /// <returns></returns>
        public static string GetOtherID()
        {
            // Same scheme over BPM_OtherHandle.ServicesID; 99999 rows this month give 100000,
            // which case 6 leaves as it is.
            string connStr = GetConnectionString();
            string newCode = "";

            SqlConnection myConn = new SqlConnection(connStr);
            myConn.Open();

            string sqlStr = "select count(*) + 1 as newnum  from BPM_OtherHandle WITH(NOLOCK) where left(Isnull(ServicesID,''),6) = Convert(varchar(6),GETDATE(),112)";
            SqlCommand myCommand = new SqlCommand(sqlStr, myConn);
            string number = myCommand.ExecuteScalar().ToString();
            switch (number.Length)
            {
                case 0:
                    number = "000001";
                    break;
                case 1:
                    if (number == "0")
                    {
                        number = "000001";
                    }
                    else
                    {
                        number = "00000" + number;
                    }
                    break;
                case 2:
                    number = "0000" + number;
                    break;
                case 3:
                    number = "000" + number;
                    break;
                case 4:
                    number = "00" + number;
                    break;
                case 5:
                    number = "0" + number;
                    break;
                case 6:
                    break;
                default:
                    break;
            }
            myConn.Close();
            newCode += DateTime.Today.ToString("yyyyMM");
            newCode += number;
            return newCode;
        }

        /// <summary>
        ///  生成客户投诉及报失报修编码
        /// </summary>
        /// <returns></returns>
        public static string GetReportID()
        {
            // Same scheme over BPM_ComplaintReport, but the month prefix is matched on the Number
            // column rather than ServicesID; no rows this month give 1, padded to 000001.
            string connStr = GetConnectionString();
            string newCode = "";

            SqlConnection myConn = new SqlConnection(connStr);
            myConn.Open();

            string sqlStr = "select count(*) + 1 as newnum  from BPM_ComplaintReport WITH(NOLOCK) where left(Isnull(Number,''),6) = Convert(varchar(6),GETDATE(),112)";
            SqlCommand myCommand = new SqlCommand(sqlStr, myConn);
            string number = myCommand.ExecuteScalar().ToString();
            switch (number.Length)
            {
                case 0:
                    number = "000001";
                    break;
                case 1:
                    if (number == "0")
                    {
                        number = "000001";
                    }
                    else
                    {
                        number = "00000" + number;
                    }
                    break;
                case 2:
                    number = "0000" + number;
                    break;
                case 3:
                    number = "000" + number;
                    break;
                case 4:
                    number = "00" + number;
                    break;
                case 5:
                    number = "0" + number;
                    break;
                case 6:
                    break;
                default:
                    break;
            }
            myConn.Close();
            newCode += DateTime.Today.ToString("yyyyMM");
            newCode += number;
            return newCode;
        }


        /// <summary>
        /// 根据HouseID获取取投诉次数
        /// </summary>
        /// <param name="HouseID"></param>
        /// <returns></returns>
        public static string GetComplaintsCountByHouseID(string HouseID)
        {
            // Returns as a string how many BPM_投诉处理单 rows have CustomerRoomID equal to HouseID. An
            // empty ID or "0" returns "1" without touching the database, and any failure while
            // querying also returns "1". A room with no rows returns "0", because no one is added
            // to the count.
            string connStr = GetConnectionString();
            SqlConnection myConn = new SqlConnection(connStr);
            string count;
            if (HouseID == "" || HouseID == "0")
            {
                count = "1";
            }
            else
            {
                try
                {
                    myConn.Open();
                    string sqlStr = "select count(*) as newnum  from BPM_投诉处理单 WITH(NOLOCK) where CustomerRoomID = @HouseID";
                    SqlCommand myCommand = new SqlCommand(sqlStr, myConn);
                    // HouseID is bound as a parameter, so its text never becomes part of the SQL.
                    myCommand.Parameters.AddWithValue("@HouseID", HouseID);
                    count = myCommand.ExecuteScalar().ToString();
                }
                catch
                {
                    count = "1";
                }
                finally
                {
                    // Close runs after success and failure alike; SqlConnection allows closing a
                    // connection that never opened.
                    myConn.Close();
                }
            }
            return count;
        }


        /// <summary>
        /// 返回myISAMDB数据库链接
        /// </summary>
        /// <returns></returns>
        private static string GetConnectionString()
        {
            // Builds a SQL Server login string from four text elements under
            // /configuration/application/database in Server.config. The file is loaded by relative
            // path, so it is found from the process's current directory, while GetServerUrl and
            // GetNewSeeServerUrl look under the application base. A missing element makes
            // SelectSingleNode return null and InnerText throw. The password is wrapped in single
            // quotes inside the string.
            string myConnectionString = "";
            XmlDocument myXmlDoc = new XmlDocument();
            myXmlDoc.Load("Server.config");
            string Server = myXmlDoc.SelectSingleNode("/configuration/application/database/Server").InnerText.ToString();
            string Uid = myXmlDoc.SelectSingleNode("/configuration/application/database/Uid").InnerText.ToString();
            string Password = myXmlDoc.SelectSingleNode("/configuration/application/database/Password").InnerText.ToString();
            string Database = myXmlDoc.SelectSingleNode("/configuration/application/database/Database").InnerText.ToString();
            myConnectionString = "server=" + Server + ";database=" + Database + ";UId=" + Uid + ";Pwd='" + Password + "'";
            return myConnectionString;
        }


        /// <summary>
        /// 判断是否开启自动批量流程
        /// 当业务类型批量审批业务配置被开启后，提交到此审批节点会由系统自动批量审批，自动批量审批的报文如下：
        /// 1.流程节点为：客服部主任-》客服部主管 -》综合管理部主任(当业务公司交付审批时，支付材料价+鉴定费+装修期间水电费时，增填此审批节点，意见自动填写“属实，情况正常”)
        /// 2.业务流程中仅成绩件收费，点击【自动批量审批】根据流程节点自动填写意见“同意申请”
        /// 3.业务流程中仅成绩件收费退款，点击【自动批量审批】根据流程节点自动填写意见“同意申请”
        /// 注:点击【自动批量审批】当前业务代办列表上显示对应的数量
        /// </summary>
        /// <returns></returns>
        public static bool JudgeAutoAudit(object TaskID, string StepNameList, string NodeName, string Comments)
        {

            // Returns true only when every comma-separated node in StepNameList carries the
            // comment 同意原文意见. The node equal to NodeName is judged by the Comments argument, the
            // step being submitted now. Every other listed node is judged by its recorded steps. A
            // listed node with no recorded rows passes. Any exception, including one from a null
            // TaskID, yields false.
            try
            {
                string taskId = TaskID.ToString();
                if (string.IsNullOrEmpty(taskId))
                    return false;


                if (string.IsNullOrEmpty(StepNameList))
                    return false;

                // Split keeps spaces and empty entries, so "A, B" yields the names A and " B", and
                // matching below is exact.
                string[] neNames = StepNameList.Split(',');
                // Builds one placeholder per name, for example @Node0,@Node1 for two names, which
                // the loop below binds so node names never enter the SQL text.
                string neList = string.Join(",", neNames.Select((n, k) => "@Node" + k));

                DataTable dt = new DataTable();
                // NOT EXISTS keeps, for each node and owner, only the row with the largest StepID.
                // Each approver's latest human step at each listed node is checked, and earlier
                // steps by the same person are ignored.
                var cmdText = @"SELECT * FROM BPMInstProcSteps a
                                    WHERE a.TaskID=@TaskID and a.HumanStep=1 and NodeName IN(" + neList + @") 
                                    AND not exists(select 1 from BPMInstProcSteps b where b.TaskID=@TaskID AND b.HumanStep=1 and a.NodeName = b.NodeName and a.OwnerAccount=b.OwnerAccount and a.StepID < b.StepID)
                                    ORDER BY a.StepID DESC;";

                using(SqlConnection myConn = new SqlConnection(GetConnectionString()))
                {
                    myConn.Open(); 
                    SqlDataAdapter sda = new SqlDataAdapter(cmdText, myConn);
                    sda.SelectCommand.Parameters.AddWithValue("@TaskID", taskId);
                    for (int k = 0; k < neNames.Length; k++)
                    {
                        sda.SelectCommand.Parameters.AddWithValue("@Node" + k, neNames[k]);
                    }
                    sda.Fill(dt);
                    myConn.Close();
                }

                if (dt != null || dt.Rows.Count > 0)
                {
                    bool flag = true;
                    string[] nodename = StepNameList.Split(',');
                    // The flag is reset for each node and a false result returns at once, so the
                    // first failing node ends the check.
                    for (int i = 0; i < nodename.Length; i++)
                    {
                        flag = true;
                        // For the current node the passed Comments decides alone; its earlier
                        // recorded rows are not consulted.
                        if (nodename[i] == NodeName)
                        {
                            if (Comments != "同意原文意见")
                            {
                                flag = false;
                            }
                        }
                        else
                        {
                            // Any one latest row for this node with a different comment fails it,
                            // whichever owner wrote it.
                            for (int j = 0; j < dt.Rows.Count; j++)
                            {
                                if (nodename[i] == dt.Rows[j]["NodeName"].ToString())
                                {
                                    if (dt.Rows[j]["Comments"].ToString() != "同意原文意见")
                                    {
                                        flag = false;
                                        break;
                                    }
                                }
                            }
                        }

                        if (!flag)
                        {
                            return false;
                        }
                    }

                    return true;
                }
            }
            catch
            {
                return false;
            }
            
            return false;
        }

        /// <summary>
        /// 判断是否开启自动批量流程(成绩类 评审环节)
        /// </summary>
        /// <param name="TaskID"></param>
        /// <param name="StepNameList"></param>
        /// <param name="NodeName"></param>
        /// <param name="Comments"></param>
        /// <returns></returns>
        public static bool JudgeAutoAuditSpecial(object TaskID, string StepNameList, string NodeName, string Comments)
        {
            // Same check as JudgeAutoAudit, reading without shared locks, with two differences.
            // The node 参与评审部门意见 accepts an empty comment, both as the current Comments and in
            // recorded rows. The current node, once its own comment passes, is also checked
            // against its recorded rows.
            try
            {
                string taskId = TaskID.ToString();
                if (string.IsNullOrEmpty(taskId))
                    return false;

                if (string.IsNullOrEmpty(StepNameList))
                    return false;
                string[] neNames = StepNameList.Split(',');
                string neList = string.Join(",", neNames.Select((n, k) => "@Node" + k));

                DataTable dt = new DataTable();
                var cmdText = @"SELECT * FROM BPMInstProcSteps a WITH(NOLOCK)
                                    WHERE a.TaskID=@TaskID and a.HumanStep=1 and NodeName IN(" + neList + @") 
                                    AND not exists(select 1 from BPMInstProcSteps b WITH(NOLOCK) where b.TaskID=@TaskID AND b.HumanStep=1 and a.NodeName = b.NodeName and a.OwnerAccount=b.OwnerAccount and a.StepID < b.StepID)
                                    ORDER BY a.StepID DESC;";

                using (SqlConnection myConn = new SqlConnection(GetConnectionString()))
                {
                    myConn.Open();
                    SqlDataAdapter sda = new SqlDataAdapter(cmdText, myConn);
                    sda.SelectCommand.Parameters.AddWithValue("@TaskID", taskId);
                    for (int k = 0; k < neNames.Length; k++)
                    {
                        sda.SelectCommand.Parameters.AddWithValue("@Node" + k, neNames[k]);
                    }
                    sda.Fill(dt);
                    myConn.Close();
                }

                if (dt != null || dt.Rows.Count > 0)
                {
                    bool flag = true;
                    string[] nodename = StepNameList.Split(',');
                    // Example: the list is A,参与评审部门意见, NodeName is A and Comments is 同意原文意见. A's
                    // recorded rows all agree, and the review node has one blank and one agreeing
                    // row, so the result is true.
                    for (int i = 0; i < nodename.Length; i++)
                    {
                        flag = true;

                        if (nodename[i] == NodeName)
                        {
                            if (Comments != "同意原文意见")
                            {
                                flag = false;
                            }
                            // An empty current comment on 参与评审部门意见 cancels the failure set just
                            // above; any other text on that node still has to be the agreement
                            // comment.
                            if (nodename[i] == "参与评审部门意见")
                            {
                                if (string.IsNullOrEmpty(Comments)) //如果当前意见为空,则可以绕过检测
                                {
                                    flag = true;
                                }
                            }

                        }

                        if (flag) //如果当前环节检测不通过,则无需检测所选环节数据
                        {
                            // Unlike JudgeAutoAudit, this scan also covers the current node's own
                            // recorded rows.
                            for (int j = 0; j < dt.Rows.Count; j++)
                            {
                                if (nodename[i] == dt.Rows[j]["NodeName"].ToString())
                                {
                                    // For 参与评审部门意见 a blank recorded comment lets the scan move on
                                    // to the node's other rows, and a non-blank one must be the
                                    // agreement text.
                                    if (nodename[i] == "参与评审部门意见")
                                    {
                                        if (string.IsNullOrEmpty(dt.Rows[j]["Comments"].ToString()))//如果上一次填写的意见中存在空值--则直接通过检测
                                        {
                                            flag = true;
                                        }
                                        else if (dt.Rows[j]["Comments"].ToString() != "同意原文意见")
                                        {
                                            flag = false;
                                            break;
                                        }
                                    }
                                    else if (dt.Rows[j]["Comments"].ToString() != "同意原文意见")
                                    {
                                        flag = false;
                                        break;
                                    }
                                   
                                }
                            }
                        }

                        if (!flag)
                        {
                            return false;
                        }
                    }

                    return true;
                }
            }
            catch
            {
                return false;
            }

            return false;
        }











        /// <summary>
        /// 调用JAVA服务的事件（默认走配置文件中的默认JAVA服务地址）
        /// </summary>
        /// <param name="ServiceName">接口路径（入口文件名称）</param>
        /// <param name="NWCode">请求步骤</param>
        /// <param name="EventName">事件名称</param>
        /// <param name="TaskID">任务ID</param>
        /// <param name="StepID">步骤ID</param>
        /// <param name="CurrUserID">当前用户ID</param>
        public static void EventPublicService(string ServiceName, string NWCode, string EventName, string TaskID, string StepID, string CurrUserID)
        {
            // Sends one event to the Java service named by ServiceName and never throws to the
            // caller. The packet holds taskid, stepid, curruserid and eventname, plus the uid that
            // GetPackageContent adds. Success is logged with HandleStatus 0 and the service's
            // message. A failure in building, addressing, posting or parsing is logged with
            // HandleStatus 1 and the error text.
            string requestdata = "";
            string url = "";
            string returnmessage = "";
            try
            {
                Hashtable param = new Hashtable();
                param.Add("taskid", TaskID);
                param.Add("stepid", StepID);
                param.Add("curruserid", CurrUserID);
                param.Add("eventname", EventName);

                requestdata = GetPackageContent(NWCode, param);

                url = GetServerUrl(ServiceName); //获取JAVA服务访问地址

                returnmessage = SendPost(url, requestdata);

                WriteJavaEventLog(ServiceName, NWCode, EventName, TaskID, StepID, CurrUserID, returnmessage, requestdata, 0);
            }
            catch (Exception ex)
            {
                // url is still empty when the failure came from GetPackageContent or GetServerUrl,
                // and the logged reason shows that.
                WriteJavaEventLog(ServiceName, NWCode, EventName, TaskID, StepID, CurrUserID, ex.Message + ";" + url, requestdata, 1);
            }
        }

        /// <summary>
        /// 获取JAVA服务器完整路径
        /// </summary>
        /// <param name="ServiceName"></param>
        /// <returns></returns>
        private static string GetServerUrl(string ServiceName)
        {
            // Opens Server.config from the application base as an exe configuration and joins its
            // JavaServiceBase app setting with ServiceName. Trailing slashes are trimmed first, so
            // base/ and Entry give base/Entry rather than base//Entry. A missing setting or
            // unreadable file is rethrown wrapped in a message with a fixed prefix.
            string returnvalue = "";
            try
            {
                string servebase = "";
                string configpath = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "Server.config");
                ExeConfigurationFileMap configMap = new ExeConfigurationFileMap();
                configMap.ExeConfigFilename = configpath;
                System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration(configMap, ConfigurationUserLevel.None);
                if (config.AppSettings.Settings["JavaServiceBase"] == null)
                {
                    throw new Exception("获取Java服务器访问路径失败，请配置JavaServiceBase节点内容。");
                }
                else
                {
                    servebase = config.AppSettings.Settings["JavaServiceBase"].Value.TrimEnd('/');
                }
                returnvalue = string.Format("{0}/{1}", servebase, ServiceName);
            }
            catch (Exception ex)
            {
                throw new Exception("获取Java请求地址部分出错：" + ex.Message);
            }

            return returnvalue;
        }

        /// <summary>
        /// 获取要请求的数据包
        /// </summary>
        /// <param name="NWCode"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        private static string GetPackageContent(string NWCode, Hashtable param)
        {
            // Adds uid from Ado.SystemUsers.UserID when the caller did not supply one, which
            // changes the caller's Hashtable. Each entry is written as "key":"value" through
            // string formatting, so numbers also become strings, and values must contain no quotes
            // or backslashes for the packet to stay valid JSON. Hashtable order is not defined, so
            // field order can vary between calls.
            StringBuilder sb = new StringBuilder();
            if (!param.ContainsKey("uid"))
            {
                param.Add("uid", Ado.SystemUsers.UserID);
            }
            IDictionaryEnumerator et = param.GetEnumerator();
            while (et.MoveNext())
            {
                sb.Append(string.Format("\"{0}\":\"{1}\",", et.Key, et.Value));
            }
            if (sb.Length > 0)
            {
                // Removes the comma after the last pair; the uid entry means there is always at
                // least one pair.
                sb.Remove(sb.Length - 1, 1);
            }

            // Wraps the pairs in a one-element array. NWCode N1 with taskid 5 and uid 7 gives
            // [{"Request": {"Head": {"NWCode": "N1"}, "Data": {"taskid":"5","uid":"7"}}}], with
            // the fields possibly reordered.
            string requestdata = "[{\"Request\": {\"Head\": {\"NWCode\": \"" + NWCode + "\"}, \"Data\": {" + sb.ToString() + "}}}]";
            return requestdata;
        }

        /// <summary>
        /// 请求JAVA的接口方法
        /// </summary>
        /// <param name="url"></param>
        /// <param name="json"></param>
        /// <returns></returns>
        private static string SendPost(string url, string json)
        {
            // Posts the body as UTF-8, reads the reply, and returns NWErrMsg from the first array
            // element when its NWRespCode is 0000. Any other code, an empty array, a non-array
            // reply or a missing field becomes an exception. Every exception is rethrown with a
            // fixed prefix and whatever reply text was read, so callers get one exception type
            // with the raw reply attached.
            string returnvalue = "";
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(json);
                request = WebRequest.Create(url) as HttpWebRequest;
                request.Method = "POST";
                request.ContentLength = data.Length;
                request.ContentType = "text/xml;charset=utf-8";

                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                response = request.GetResponse() as HttpWebResponse;
                // GetResponse already throws WebException for error statuses, so this test catches
                // success codes other than 200.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new Exception(string.Format("请求失败，返回状态为: {0}", response.StatusCode));
                }
                Stream responseStream = response.GetResponseStream();
                StreamReader reader = new StreamReader(responseStream, Encoding.UTF8);
                returnvalue = reader.ReadToEnd();
                 
                reader.Close();
                responseStream.Close();
                //已知返回结果为json格式，json格式解析，以NWRespCode 为0000时当成功，其他均作为失败处理。
                JArray parseresult = JArray.Parse(returnvalue.Replace("\r\n", ""));
                if (parseresult.Count > 0)
                {
                    JToken jtoken = parseresult[0];
                    // SelectToken returns null for a missing path and ToString on it throws; the
                    // catch below wraps that exception like the others.
                    string nwrcode = ((object)jtoken.SelectToken("Response.Data.NWRespCode")).ToString();
                    if (nwrcode.Equals("0000")) //请求处理成功
                    {
                        return ((object)jtoken.SelectToken("Response.Data.NWErrMsg")).ToString();
                    }
                    else
                    {
                        throw new Exception("Java回复执行出错，错误码，【" + nwrcode + "】，错误提示" + ((object)jtoken.SelectToken("Response.Data.NWErrMsg")).ToString());
                    }
                }
                else
                {
                    throw new Exception("解析返回数据为空,返回数据" + returnvalue);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("发送请求部分出错：" + ex.Message + returnvalue);
            }
            finally
            {
                // Also runs after the return above, closing the response and aborting the request
                // so the connection is released.
                if (response != null)
                {
                    response.Close();
                }
                if (request != null)
                {
                    request.Abort();
                }
            }
        }

        /// <summary>
        /// 记录java事件执行日志
        /// </summary>
        /// <param name="NWCode"></param>
        /// <param name="EventName"></param>
        /// <param name="TaskID"></param>
        /// <param name="StepID"></param>
        /// <param name="CurrUserID"></param>
        /// <param name="HandleStatus"></param>
        /// <param name="FailReason"></param>
        private static void WriteJavaEventLog(string ServiceName, string NWCode, string EventName, string TaskID, string StepID, string CurrUserID, string FailReason, string RequestData, int HandleStatus)
        {
            // Inserts one row into BPM_EventBusinessOpLog per call, with the database time as
            // CreateDate. TaskID, StepID and CurrUserID arrive as strings but are declared Int and
            // BigInt, so SqlClient converts them at execution, and a non-numeric value makes the
            // insert fail. Any failure is written to error.txt through WriteFileLog and never
            // reaches the caller.
            try
            {
                string insertSql = @"INSERT INTO BPM_EventBusinessOpLog (TaskID,StepID,EventName,ServiceName,NWCode,
                            RequestData,HandleStatus,FailReason,CreateDate,CreateUserID)
                            VALUES (@TaskID,@StepID,@EventName,@ServiceName,@NWCode,@RequestData,@HandleStatus,@FailReason,GETDATE(),@CreateUserID)";
                using (SqlConnection myConn = new SqlConnection(GetConnectionString()))
                {
                    myConn.Open();
                    using (SqlCommand cmd = myConn.CreateCommand())
                    {
                        cmd.CommandText = insertSql;
                        cmd.CommandType = CommandType.Text;
                        cmd.Parameters.Add(new SqlParameter() { ParameterName = "@TaskID", SqlDbType = SqlDbType.Int, Size = 0, Value = TaskID });
                        cmd.Parameters.Add(new SqlParameter() { ParameterName = "@StepID", SqlDbType = SqlDbType.Int, Size = 0, Value = StepID });
                        cmd.Parameters.Add(new SqlParameter() { ParameterName = "@EventName", SqlDbType = SqlDbType.VarChar, Size = 100, Value = EventName });
                        cmd.Parameters.Add(new SqlParameter() { ParameterName = "@ServiceName", SqlDbType = SqlDbType.VarChar, Size = 100, Value = ServiceName });
                        cmd.Parameters.Add(new SqlParameter() { ParameterName = "@NWCode", SqlDbType = SqlDbType.VarChar, Size = 500, Value = NWCode });
                        // Size caps the characters sent, so request or failure texts longer than
                        // 4000 characters are cut off rather than rejected.
                        cmd.Parameters.Add(new SqlParameter() { ParameterName = "@RequestData", SqlDbType = SqlDbType.NVarChar, Size = 4000, Value = RequestData });
                        cmd.Parameters.Add(new SqlParameter() { ParameterName = "@HandleStatus", SqlDbType = SqlDbType.TinyInt, Size = 0, Value = HandleStatus });
                        cmd.Parameters.Add(new SqlParameter() { ParameterName = "@FailReason", SqlDbType = SqlDbType.NVarChar, Size = 4000, Value = FailReason });
                        cmd.Parameters.Add(new SqlParameter() { ParameterName = "@CreateUserID", SqlDbType = SqlDbType.BigInt, Size = 0, Value = CurrUserID });
                        cmd.ExecuteNonQuery();
                    }
                    myConn.Close();
                }
            }
            catch (Exception ex)
            {
                WriteFileLog(ex.Message);
            }
        }
        /// <summary>
        /// 记入文件日志
        /// </summary>
        /// <param name="msg"></param>
        private static void WriteFileLog(string msg)
        {
            // Appends a timestamp line and the message to error.txt in the application base,
            // creating the file if needed; every error is swallowed, so logging never fails the
            // caller.
            try
            {
                string logpath = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "error.txt");
                FileStream fs = new FileStream(logpath, FileMode.Append);
                byte[] data = Encoding.UTF8.GetBytes(DateTime.Now.ToString() + "\r\n" + msg + "\r\n");
                fs.Write(data, 0, data.Length);
                fs.Flush();
                fs.Close();
            }
            catch
            {
            }
        }



        /// <summary>
        /// 调用公共服务库的事件（默认走配置文件中的NewseeServer服务地址）
        /// </summary>
        /// <param name="FullClassName"></param>
        /// <param name="MethodName"></param>
        /// <param name="TaskID"></param>
        /// <param name="StepID"></param>
        /// <param name="CurrUserID"></param>
        public static void EventPublicServiceNet(string FullClassName, string MethodName, int TaskID, int StepID, string CurrUserID, ref string RCode, ref string RMsg)
        {
            // Asks the second service to run MethodName of FullClassName in a fixed library for
            // the given task step. It reports the reply through RCode and RMsg instead of
            // throwing. On any failure RCode is -9999 and RMsg holds the error text. Both outcomes
            // are logged through WriteJavaEventLog under a fixed service label, with MethodName in
            // the NWCode column and an empty event name.
            string requestdata = "";
            string url = "";
            string returnmessage = "";
            string interfaceName = "EventPublicServiceNet"; //固定接口名称
            string dllname = "PrideNex";//固定服务库名称
            try
            {
                Hashtable param = new Hashtable();
                param.Add("dllname", dllname);
                param.Add("fullclassname", FullClassName);
                param.Add("methodname", MethodName);
                param.Add("taskid", TaskID);
                param.Add("stepid", StepID);
                param.Add("curruserid", CurrUserID);

                // Removing every [ and ] turns the one-element array into a single object, and
                // also strips brackets from any value.
                requestdata = GetPackageContent(interfaceName, param).Replace("[", "").Replace("]", "") ;

                url = GetNewSeeServerUrl(); //获取NewseeServer服务访问地址

                // returnmessage is the decrypted reply body, stored as the log's reason on
                // success.
                returnmessage = SendPostNet(url, requestdata, ref RCode, ref RMsg);

                WriteJavaEventLog("NewseeServer", MethodName, "", TaskID.ToString(), StepID.ToString(), CurrUserID.ToString(), returnmessage, requestdata, 0);
            }
            catch (Exception ex)
            {
                RCode = "-9999";
                RMsg = ex.Message;
                WriteJavaEventLog("NewseeServer", MethodName, "", TaskID.ToString(), StepID.ToString(), CurrUserID.ToString(), ex.Message + ";" + url, requestdata, 1);
            }
        }

        /// <summary>
        /// 请求NewseeServer的接口方法
        /// </summary>
        /// <param name="url"></param>
        /// <param name="json"></param>
        /// <returns></returns>
        private static string SendPostNet(string url, string json, ref string RCode, ref string RMsg)
        {
            // Posts like SendPost, but the reply is passed through AES.Decrypt and parsed as one
            // JSON object. RCode and RMsg are copied from Response.Data without judging success,
            // which is left to the caller. Returns the decrypted body. On failure RCode becomes
            // -9999 and RMsg the error text before a new exception with the same message is
            // thrown.
            string returnvalue = "";
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(json);
                request = WebRequest.Create(url) as HttpWebRequest;
                request.Method = "POST";
                request.ContentLength = data.Length;
                request.ContentType = "text/xml;charset=utf-8";

                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                response = request.GetResponse() as HttpWebResponse;
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new Exception(string.Format("请求失败，返回状态为: {0}", response.StatusCode));
                }
                Stream responseStream = response.GetResponseStream();
                StreamReader reader = new StreamReader(responseStream, Encoding.UTF8);
                returnvalue = reader.ReadToEnd();


                returnvalue = AES.Decrypt(returnvalue, "AES_KEY_PLACEHOLDER_000000000000");

                //convert byte
                byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(returnvalue);
                returnvalue = System.Text.Encoding.UTF8.GetString(byteArray);



                reader.Close();
                responseStream.Close();
                //解析返回的json，取出NWRespCode和NWErrMsg
                JObject parseresult = JObject.Parse(returnvalue.Replace("\r\n", ""));
                // Count is the number of top-level properties, so only an empty object {} takes
                // the else branch; text that is not an object fails in Parse instead.
                if (parseresult.Count > 0)
                {
                    // A missing path yields null and ToString then throws, which the catch turns
                    // into RCode -9999.
                    RCode = ((object)parseresult.SelectToken("Response.Data.NWRespCode")).ToString();
                    RMsg = ((object)parseresult.SelectToken("Response.Data.NWErrMsg")).ToString();
                }
                else
                {
                    throw new Exception("解析返回数据为空,返回数据" + returnvalue);
                }
            }
            catch (Exception ex)
            {
                RCode = "-9999";
                RMsg = ex.Message;
                throw new Exception(ex.Message);
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
                if (request != null)
                {
                    request.Abort();
                }
            }
            return returnvalue;
        }

        /// <summary>
        /// 获取NewseeServer服务器完整路径
        /// </summary>
        /// <returns></returns>
        private static string GetNewSeeServerUrl()
        {
            // Reads the site app setting from Server.config in the application base and returns it
            // with trailing slashes trimmed. Unlike GetServerUrl, no path is appended, so the
            // setting must hold the full endpoint address.
            string returnvalue = "";
            try
            {
                string servebase = "";
                string configpath = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "Server.config");
                ExeConfigurationFileMap configMap = new ExeConfigurationFileMap();
                configMap.ExeConfigFilename = configpath;
                System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration(configMap, ConfigurationUserLevel.None);
                if (config.AppSettings.Settings["NewseeServerSite"] == null)
                {
                    throw new Exception("获取NewseeServer服务器访问路径失败，请配置NewseeServerSite节点内容。");
                }
                else
                {
                    servebase = config.AppSettings.Settings["NewseeServerSite"].Value.TrimEnd('/');
                }
                returnvalue = servebase;
            }
            catch (Exception ex)
            {
                throw new Exception("获取NewseeServer请求地址部分出错：" + ex.Message);
            }

            return returnvalue;
        }


        /// <summary>
        /// 写日志到文件
        /// </summary>
        /// <param name="msg"></param>
        public static void WriteLog(string msg)
        {
            // Public counterpart of WriteFileLog that writes to info.txt in the same format, and
            // errors are likewise swallowed.
            try
            {
                string logpath = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "info.txt");
                FileStream fs = new FileStream(logpath, FileMode.Append);
                byte[] data = Encoding.UTF8.GetBytes(DateTime.Now.ToString() + "\r\n" + msg + "\r\n");
                fs.Write(data, 0, data.Length);
                fs.Flush();
                fs.Close();
            }
            catch
            {
            }
        }
    }
}
