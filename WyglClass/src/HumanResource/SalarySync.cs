/*
 * Sends payroll voucher amounts and pooled cost amounts to a remote payroll web service, recording
 * every step in BCRM_Salary_Voucher_SyncLog. doSalarySync and doCostSync follow the same path. A
 * stored procedure returns the figures, and each row becomes a SalaryData entry. The list is
 * serialized to JSON, the month is shifted back by one, and B1ServiceClient.PostPayroll receives
 * both. The reply is parsed into SalaryResponseData: Result "0" yields Code 100, and every other
 * outcome, exceptions included, yields Code -100 with a Summary for the caller.
 */
using BelleRia;
using BelleRia.Ado;
using BelleRia.Base;
using System;
using System.Collections.Generic;
using System.Data;
using Newtonsoft.Json;
using WyglClass.SalarySync;

namespace WyglClass.HumanResource
{
    /// <summary>
    /// 工资回传
    /// </summary>
    public class SalarySync
    {
        /// <summary>
        /// 工资回传
        /// </summary>
        /// <param name="SalaryMonth"></param>
        /// <param name="DepartmentID"></param>
        /// <returns></returns>
        public ReturnCode doSalarySync(string SalaryMonth, string DepartmentID,string IsAnnualBonus,string Address)
        {
            ReturnCode result = new ReturnCode();
            try {    //try-catch 用于存储日志信息
                // The month, department, bonus flag and current user's id feed
                // HR_SalaryVoucher_AmountQuery, which returns one row per amount to send.
                ParameterList parm = new ParameterList();
                parm.addParameter("@SalaryMonth", SqlDbType.VarChar, 20, SalaryMonth);
                parm.addParameter("@DepartmentID", SqlDbType.VarChar, 0, DepartmentID);
                parm.addParameter("@IsAnnualBonus", SqlDbType.VarChar, 0, IsAnnualBonus);
                parm.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);

                DataTable detailQuery = new DataTable();
                DataSource.RunProc("HR_SalaryVoucher_AmountQuery", parm, detailQuery);     //存储过程 用于调取工资数据

                string LogSummary = "";
                // No rows means no voucher exists yet. The else branch returns -100 with a message
                // asking for the voucher to be generated first.
                if (detailQuery.Rows.Count > 0)
                {
                    List<SalaryData> SalarysList = new List<SalaryData>();          //创建SalaryData类，用于返回一定格式的信息
                    for (var i = 0; i < detailQuery.Rows.Count; i++)
                    {
                        SalaryData Salarys = new SalaryData();

                        DataRow Row = detailQuery.Rows[i];
                        // The mapping renames columns: deptAbbreviation becomes projectCode,
                        // DepartmentName becomes projectName, SalaryID becomes payrollCode and
                        // SalaryName becomes payrollName. Every value is sent as text, Amount
                        // included.
                        Salarys.AccountName = Row["AccountName"].ToString();
                        Salarys.projectCode = Row["deptAbbreviation"].ToString();
                        Salarys.projectName = Row["DepartmentName"].ToString();
                        Salarys.payrollCode = Row["SalaryID"].ToString();
                        Salarys.payrollName = Row["SalaryName"].ToString();
                        Salarys.amount = Row["Amount"].ToString();          //调用数据库
                        SalarysList.Add(Salarys);
                    }

                    // Serialized before the month is shifted, so the payload carries no month. The
                    // month travels as the separate first argument of PostPayroll.
                    string PostJson = JsonConvert.SerializeObject(SalarysList);     //转换Json格式数据

                    //年终奖
                    if (IsAnnualBonus == "1")
                    {
                        var SalaryMonth1 = PublicFuction.CNullToDate(SalaryMonth);
                        SalaryMonth1 = SalaryMonth1.AddMonths(-1);
                        SalaryMonth = SalaryMonth1.Year.ToString() + "-13";
                    }
                    //工资
                    else
                    {
                        // Regular salary is sent for the month before SalaryMonth: February of
                        // year Y becomes Y-01, and January of Y becomes (Y-1)-12.
                        var SalaryMonth1 = PublicFuction.CNullToDate(SalaryMonth);
                        SalaryMonth1 = SalaryMonth1.AddMonths(-1);
                        SalaryMonth = SalaryMonth1.ToString("yyyy-MM");         //发送传回时间，需要减少工资月份一个月
                    }


                    LogSummary = "开始同步到第三方工资数据：" + PostJson;
                    // From here on SalaryMonth holds the shifted value. This log row, the later
                    // ones and any exception log therefore carry the month actually sent, not the
                    // one passed in.
                    AddLog(SalaryMonth, DepartmentID, LogSummary);

                    string Postresult = "";

                    // A null Address passes both tests and takes the first branch. Only an empty
                    // string or "0" falls back to the default endpoint from the client's
                    // configuration.
                    if (Address != "" && Address != "0")     //当客户端设置地址信息时使用此方法
                    {
                        // Uses the endpoint configuration named "SAPService", with its address
                        // replaced by the one supplied.
                        B1ServiceClient wsSoapClient = new B1ServiceClient("SAPService", Address);            //使用此方法调用webservice
                        Postresult = wsSoapClient.PostPayroll(SalaryMonth, PostJson);       //输入格式为：string SalaryMonth， Object[] Info，如：PostPayroll(“2023-01”, “[{******,******}]”);
                    }
                    else        //未设置地址信息时，直接从WSDL文件中获取地址数据
                    {
                        B1ServiceClient wsSoapClient = new B1ServiceClient();   //使用此方法调用webservice
                        Postresult = wsSoapClient.PostPayroll(SalaryMonth, PostJson);       //输入格式为：string SalaryMonth， Object[] Info，如：PostPayroll(“2023-01”, “[{******,******}]”);
                    }

                    LogSummary = "第三方返回结果," + Postresult;
                   

                    AddLog(SalaryMonth, DepartmentID, LogSummary);          //执行操作后的日志信息
                    // The raw reply is logged before parsing, so it is kept even when it is not
                    // JSON. A non-JSON reply throws and an empty one leaves Response null; both
                    // end in the catch with Code -100.
                    var Response = JsonConvert.DeserializeObject<SalaryResponseData>(Postresult);       //解析字段
                    if (Response.Result == "0")     //判断状态
                    {
                        LogSummary = "同步到第三方工资数据成功," + Postresult;
                        AddLog(SalaryMonth, DepartmentID, LogSummary);              //记录日志（成功日志）
                        result.Code = 100;
                    }
                    else
                    {
                        LogSummary = "同步到第三方工资数据失败," + Postresult;
                        AddLog(SalaryMonth, DepartmentID, LogSummary);              //记录日志（失败日志）
                        result.Code = -100;
                        // The service's data field is passed to the caller as the reason for
                        // failure.
                        result.Summary = "同步到第三方工资数据失败：" + Response.data;
                    }
                }
                else
                {
                    // The empty-result messages use the month as passed in, unshifted: the bonus
                    // message names its year and the salary message its yyyy-MM month.
                    if (IsAnnualBonus == "1")
                    {
                        var SalaryMonth1 = PublicFuction.CNullToDate(SalaryMonth);
                        SalaryMonth = SalaryMonth1.ToString("yyyy");
                        LogSummary = "同步到第三方工资数据失败,请先生成'" + SalaryMonth + "'年对应部门的年终奖凭证！";
                    }
                    else{
                        var SalaryMonth1 = PublicFuction.CNullToDate(SalaryMonth);
                        SalaryMonth = SalaryMonth1.ToString("yyyy-MM");
                        LogSummary = "同步到第三方工资数据失败,请先生成'" + SalaryMonth + "'月对应部门的工资凭证！";
                    }

                    AddLog(SalaryMonth, DepartmentID, LogSummary);

                    result.Code = -100;
                    result.Summary = LogSummary;
                }
            }
            catch (Exception ex)
            {                      //记录日志（异常日志）
                // Any exception, whether from the procedure, the service call or the parsing,
                // becomes Code -100 with the exception message. The ReturnCode from AddLog is
                // reused only as the object to fill.
                string LogSummary = "同步到第三方工资数据失败," + ex.Message;
                result = AddLog(SalaryMonth, DepartmentID, LogSummary);
                result.Code = -100;
                result.Summary = LogSummary;
            }
            return result;
        }

        /// <summary>
        /// 工资回传日志
        /// </summary>
        /// <param name="SalaryMonth"></param>
        /// <param name="DepartmentID"></param>
        /// <param name="Summary"></param>
        /// <returns></returns>
        public ReturnCode AddLog(string SalaryMonth, string DepartmentID, string Summary)      //记录日志（工资）
        {
            ReturnCode result = new ReturnCode();
            // Inserts one row per call, stamped with the server's GETDATE() and the signed-in user
            // as creator. Summary is bound as Text, so full JSON payloads and replies fit.
            string SQL = @"INSERT INTO BCRM_Salary_Voucher_SyncLog(SalaryMonth,DepartmentID,Summary,CreateUserID,CreateTime)VALUES(@SalaryMonth,@DepartmentID,@Summary,@CreateUserID,GETDATE())";
            ParameterList parm = new ParameterList();
            parm.addParameter("@SalaryMonth", SqlDbType.VarChar, 20, SalaryMonth);
            parm.addParameter("@DepartmentID", SqlDbType.VarChar, 0, DepartmentID);
            parm.addParameter("@Summary", SqlDbType.Text, 0, Summary);
            parm.addParameter("@CreateUserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            result = DataSource.Execute(SQL, parm);
            return result;
        }


        /// <summary>
        /// 统筹费用回传
        /// </summary>
        /// <param name="SalaryMonth"></param>
        /// <param name="DepartmentID"></param>
        /// <returns></returns>
        public ReturnCode doCostSync(string SalaryMonth, string DepartmentID, string Address)
        {
            ReturnCode result = new ReturnCode();
            try
            {    //try-catch 用于存储日志信息
                // There is no bonus flag here: HR_SalaryVoucher_CostQuery gets only month,
                // department and user, and cost figures always take the one-month shift.
                ParameterList parm = new ParameterList();
                parm.addParameter("@SalaryMonth", SqlDbType.VarChar, 20, SalaryMonth);
                parm.addParameter("@DepartmentID", SqlDbType.VarChar, 0, DepartmentID);
                parm.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);

                DataSet ds = new DataSet();
                DataSource.RunProc("HR_SalaryVoucher_CostQuery", parm, ds);     //存储过程 用于调取工资数据

                var projectTable = new DataTable();
                var accountTable = new DataTable();
                // The procedure is expected to return two result sets. The first holds the cost
                // items, with OverallCostID and OverallCostName. The second holds the department
                // rows, with one amount column per cost item, named after its OverallCostName.
                // With no result sets both tables stay empty and the else branch reports missing
                // configuration.
                if (ds.Tables.Count > 0)
                {
                    projectTable = ds.Tables[0];
                    accountTable = ds.Tables[1];
                }

                string LogSummary = "";
                if (accountTable.Rows.Count > 0)
                {
                    List<SalaryData> SalarysList = new List<SalaryData>();          //创建SalaryData类，用于返回一定格式的信息
                    if (accountTable.Rows.Count > 0 && projectTable.Rows.Count > 0)
                    {
                        // Builds the cross product with cost items in the outer loop. Two cost
                        // items and three department rows give six entries: all three departments
                        // for the first item, then all three for the second. With no cost items
                        // the list stays empty and "[]" is still posted.
                        for (var j = 0; j < projectTable.Rows.Count; j++)
                        {
                            var costID = projectTable.Rows[j]["OverallCostID"].ToString();
                            var costName = projectTable.Rows[j]["OverallCostName"].ToString();
                            for (var i = 0; i < accountTable.Rows.Count; i++)
                            {
                                SalaryData Salarys = new SalaryData();

                                DataRow Row = accountTable.Rows[i];
                                // AccountName is sent blank for every cost entry; the cost item
                                // fills payrollCode and payrollName instead.
                                Salarys.AccountName = "";
                                Salarys.projectCode = Row["deptAbbreviation"].ToString();
                                Salarys.projectName = Row["DepartmentName"].ToString();
                                Salarys.payrollCode = costID;
                                Salarys.payrollName = costName;
                                // Looks up the amount column by the cost item's name, so each
                                // OverallCostName must match a column of the second result set. A
                                // missing column throws and ends in the catch with Code -100.
                                Salarys.amount = Row[costName].ToString();          //调用数据库
                                SalarysList.Add(Salarys);
                            }
                        }
                    }

                    string PostJson = JsonConvert.SerializeObject(SalarysList);     //转换Json格式数据

                    var SalaryMonth1 = PublicFuction.CNullToDate(SalaryMonth);
                    SalaryMonth1 = SalaryMonth1.AddMonths(-1);
                    // The same one-month step back as regular salary: a SalaryMonth in January of
                    // year Y is sent as (Y-1)-12.
                    SalaryMonth = SalaryMonth1.ToString("yyyy-MM");         //发送传回时间，需要减少工资月份一个月

                    LogSummary = "开始同步到第三方统筹数据：" + PostJson;
                    AddLog(SalaryMonth, DepartmentID, LogSummary);
                    string Postresult = "";

                    if (Address != "" && Address != "0")     //当客户端设置地址信息时使用此方法
                    {
                        B1ServiceClient wsSoapClient = new B1ServiceClient("SAPService", Address);            //使用此方法调用webservice
                        Postresult = wsSoapClient.PostPayroll(SalaryMonth, PostJson);       //输入格式为：string SalaryMonth， Object[] Info，如：PostPayroll(“2023-01”, “[{******,******}]”);
                    }
                    else        //未设置地址信息时，直接从WSDL文件中获取地址数据
                    {
                        B1ServiceClient wsSoapClient = new B1ServiceClient();   //使用此方法调用webservice
                        Postresult = wsSoapClient.PostPayroll(SalaryMonth, PostJson);       //输入格式为：string SalaryMonth， Object[] Info，如：PostPayroll(“2023-01”, “[{******,******}]”);
                    }

                    LogSummary = "第三方统筹同步返回结果," + Postresult;
                    AddLog(SalaryMonth, DepartmentID, LogSummary);          //执行操作后的日志信息
                    // As in doSalarySync, a non-JSON or empty reply ends in the catch with Code
                    // -100.
                    var Response = JsonConvert.DeserializeObject<SalaryResponseData>(Postresult);       //解析字段
                    if (Response.Result == "0")     //判断状态
                    {
                        LogSummary = "同步到第三方统筹数据成功," + Postresult;
                        AddLog(SalaryMonth, DepartmentID, LogSummary);              //记录日志（成功日志）
                        result.Code = 100;
                    }
                    else
                    {
                        LogSummary = "同步到第三方统筹数据失败," + Postresult;
                        AddLog(SalaryMonth, DepartmentID, LogSummary);              //记录日志（失败日志）
                        result.Code = -100;
                        result.Summary = "同步到第三方统筹数据失败：" + Response.data;
                    }
                }
                else
                {
                    // The month is only reformatted here, not shifted, before it is logged with
                    // the configuration message.
                    var SalaryMonth1 = PublicFuction.CNullToDate(SalaryMonth);
                    SalaryMonth = SalaryMonth1.ToString("yyyy-MM");
                    LogSummary = "同步到第三方统筹数据失败,请配置统筹费用！";
                    AddLog(SalaryMonth, DepartmentID, LogSummary);

                    result.Code = -100;
                    result.Summary = LogSummary;
                }
            }
            catch (Exception ex)
            {                      //记录日志（异常日志）
                string LogSummary = "同步到第三方统筹数据失败," + ex.Message;
                result = AddLog(SalaryMonth, DepartmentID, LogSummary);
                result.Code = -100;
                result.Summary = LogSummary;
            }
            return result;
        }
    }

    /// <summary>
    /// 员工工资信息
    /// </summary>
    public class SalaryData
    {
        /// <summary>
        /// Serialized by Newtonsoft with these exact field names as JSON keys, so renaming a field
        /// changes the payload the service receives. amount is text, taken from the DataRow value's
        /// ToString.
        /// </summary>
        public string projectCode;
        public string projectName;
        public string AccountName;
        public string payrollCode;
        public string payrollName;
        public string amount;
    }

    public class SalaryResponseData
    {
        /// <summary>
        /// "0" is the only value treated as success. data is shown to the caller on failure.
        /// </summary>
        public string Result;
        public string data;
    }
}
