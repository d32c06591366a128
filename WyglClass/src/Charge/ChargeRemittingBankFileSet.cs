/*
 * Reads and maintains per-precinct bank collection file settings stored in
 * Wygl_Charge_ChargeRemittingBankFileSet, and starts generation of collection batches. The three
 * query methods resolve or look up the setting rows in SQL and throw when the data layer reports
 * Code <= 0. Add, FileSetAdd and FileSetEdit call stored procedures and return a ReturnCode,
 * turning any exception into Code -999. FileSetDel runs a parameterized DELETE and returns only
 * the code. ChargeRemittingBankFileSetItem calls QueryFileSet to load one house's setting for one
 * bank. The write procedures read the current user ID from the web session, so they need an HTTP
 * request context.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using BelleRia;
using BelleRia.Base;

namespace WyglClass.Charge
{
    public class ChargeRemittingBankFileSet : PaginationQuery
    {
        /// <summary>
        /// Filled by GetStandardWhereSql on each BindData call, and only its HouseID entry is read.
        /// Because it is an instance field, it holds the keys from the most recent call.
        /// </summary>
        Hashtable KeyValuePair = new Hashtable();

        /// <summary>
        /// 默认构造
        /// </summary>
        public ChargeRemittingBankFileSet()
        {
        }

        /// <summary>
        /// 查询银行托收文件设置
        /// </summary>
        /// <param name="BindCondition"></param>
        /// <returns></returns>
        public DataTable BindData(string BindCondition)
        {
            // The base-class helper parses BindCondition into KeyValuePair. A condition without a
            // HouseID key leaves HouseID at "0".
            GetStandardWhereSql(BindCondition, out KeyValuePair);
            string HouseID = "0";
            if (KeyValuePair.ContainsKey("HouseID"))
            {
                HouseID = KeyValuePair["HouseID"].ToString();
            }
            // The batch maps @HouseID to a precinct using the value dbo.Get_StrArrayStrOfIndex
            // returns for the house's ancestorid with '|' and 3. A result of 0 makes the house ID
            // itself the precinct. If no house row matches, the variable stays null and becomes 0.
            // Only settings for that precinct are returned, with the house's ResName as
            // PrecinctName and the joined parameter value's name as BankName.
            string strSql = @" declare @PrecinctID bigint 
 select @PrecinctID = dbo.Get_StrArrayStrOfIndex(ancestorid,'|',3) 
 from CRM_HouseInfo  
 where ID = @HouseID 
 if ( @PrecinctID = 0 ) 
   select @PrecinctID = @HouseID
 if ( @PrecinctID is null ) 
   select @PrecinctID = 0 
 Select  a.*,b.ResName PrecinctName,d.ParamValueName BankName 
 FROM Wygl_Charge_ChargeRemittingBankFileSet a   with (nolock) 
 left join CRM_HouseInfo b   with (nolock) on a.PrecinctID = b.ID 
 left join System_ParamValue d   with (nolock) on a.BankID = d.ParamValueID and d.ParamTypeID='30250025' 
 where a.PrecinctID = @PrecinctID ";
            BelleRia.Base.ParameterList para = new BelleRia.Base.ParameterList();
            para.addParameter("@HouseID", SqlDbType.VarChar, 50, HouseID);
            DataTable dt = new DataTable();
            ReturnCode r = DataSource.Query(strSql, para, dt);
            // A Code of 0 or below from the data layer counts as failure and surfaces as an
            // exception carrying its Summary. The write methods below return the code instead.
            if (r.Code <= 0)
            {
                throw new Exception(r.Summary);
            }
            return dt;
        }

        /// <summary>
        /// 查询银行文件设置
        /// </summary>
        /// <param name="HouseID">楼栋房ID</param>
        /// <param name="BankID">银行编号</param>
        /// <returns></returns>
        public DataTable QueryFileSet(int HouseID, int BankID)
        {
            // Uses the same precinct resolution as BindData, but HouseID and BankID are ints
            // written into the SQL text, and the rows are further limited to the given BankID.
            string strSql = @" declare @PrecinctID bigint 
 select @PrecinctID = dbo.Get_StrArrayStrOfIndex(ancestorid,'|',3) 
 from CRM_HouseInfo  
 where ID = " + HouseID + @" 
 if ( @PrecinctID = 0 ) 
   select @PrecinctID = " + HouseID + @"
 if ( @PrecinctID is null ) 
   select @PrecinctID = 0 
 Select  a.*,b.ResName PrecinctName,d.ParamValueName BankName 
 FROM Wygl_Charge_ChargeRemittingBankFileSet a   with (nolock) 
 left join CRM_HouseInfo b   with (nolock) on a.PrecinctID = b.ID 
 left join System_ParamValue d   with (nolock) on a.BankID = d.ParamValueID and d.ParamTypeID='30250025' 
 where a.PrecinctID = @PrecinctID  and BankID = "+BankID.ToString();
            
            DataTable dt = new DataTable();
            // No parameter list is passed because both values are already part of the SQL text.
            ReturnCode r = DataSource.Query(strSql,null, dt);
            if (r.Code <= 0)
            {
                throw new Exception(r.Summary);
            }
            return dt;
        }
        public DataTable GetFileSetInfo(string ID)
        {
                // Looks up one setting by its own ID and joins only the precinct name, so this
                // result has no BankName column.
                string strSql = @"Select  a.*,b.ResName PrecinctName 
 FROM Wygl_Charge_ChargeRemittingBankFileSet a   with (nolock) 
 left join CRM_HouseInfo b   with (nolock) on a.PrecinctID = b.ID 
 where a.ID = @ID";
            BelleRia.Base.ParameterList para = new BelleRia.Base.ParameterList();
            para.addParameter("@ID", SqlDbType.VarChar, 50, ID);
            DataTable dt = new DataTable();
            ReturnCode r = DataSource.Query(strSql, para, dt);
            if (r.Code <= 0)
            {
                throw new Exception(r.Summary);
                
            }
            return dt;
        }
        /// <summary>
        /// 批量银行托收批次生成,生成银行托收批次文档
        /// </summary>
        /// <param name="HouseID">楼栋房ID</param>
        /// <param name="ChargeItemID">收费项目</param>
        /// <param name="CalcStartDate">计算开始日期</param>
        /// <param name="CalcEndDate">计算截止日期</param>
        /// <param name="RemittingBankDate">批次日期</param>
        /// <returns></returns>
        public ReturnCode Add(string HouseID, string ChargeItemID, string CalcStartDate, string CalcEndDate, string RemittingBankDate)
        {
            ReturnCode returnV = new ReturnCode();
            try
            {
                BelleRia.Base.ParameterList para = new BelleRia.Base.ParameterList();
                para.addParameter("@HouseID", SqlDbType.VarChar, 20, HouseID);
                para.addParameter("@ChargeItemID", SqlDbType.VarChar, 20, ChargeItemID);
                para.addParameter("@CalcStartDate", SqlDbType.VarChar, 10, CalcStartDate);
                para.addParameter("@CalcEndDate", SqlDbType.VarChar, 10, CalcEndDate);
                para.addParameter("@RemittingBankDate", SqlDbType.VarChar, 10, RemittingBankDate);
                // Session["UserID"] is read through HttpContext.Current. Outside a request, or
                // with no UserID in the session, this throws, and the catch below reports it as
                // Code -999.
                para.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"].ToString());
                // The stored procedure generates the batch for the house, charge item and date
                // range. Its ReturnCode is passed back unchanged; the dates go in as strings,
                // declared as VarChar of size 10.
                returnV = BelleRia.DataSource.RunProc("Charge_RemittingBankBatchAdd", para);
                para.clareParameters();
            }
            catch (Exception ex)
            {
                // Any exception becomes Code -999, with its message passed through
                // GetReplacedMessage, so callers check Code rather than catching exceptions.
                returnV.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                returnV.Code = -999;
            }
            return returnV;
        }
        /// <summary>
        /// 新增银行文件设置
        /// </summary>
        /// <param name="HouseID"></param>
        /// <param name="BankID"></param>
        /// <param name="DetailFileName"></param>
        /// <param name="DetailFileStyle"></param>
        /// <param name="TotalFileName"></param>
        /// <param name="TotalFileStyle"></param>
        /// <returns></returns>
        public ReturnCode FileSetAdd(string HouseID, string BankID,string DetailFileName, string DetailFileStyle, string TotalFileName,
            string TotalFileStyle,string FileType,string FieldNameList,string FieldValueList,string FieldTypeList,string FieldLengthList,string FieldDecimalList)
        {
            ReturnCode returnV = new ReturnCode();
            try
            {
                BelleRia.Base.ParameterList para = new BelleRia.Base.ParameterList();
                // HouseID is stored as the setting's PrecinctID, so callers pass the precinct ID
                // here. A non-numeric value makes Convert.ToInt32 throw, and the call returns
                // -999.
                para.addParameter("@PrecinctID", SqlDbType.BigInt, 0, Convert.ToInt32(HouseID));
                para.addParameter("@BankID", SqlDbType.Int, 4, Convert.ToInt32(BankID));
                para.addParameter("@DetailFileName", SqlDbType.NVarChar, 100, DetailFileName);
                para.addParameter("@DetailFileStyle", SqlDbType.NVarChar, 200, DetailFileStyle);
                para.addParameter("@TotalFileName", SqlDbType.NVarChar, 100, TotalFileName);
                para.addParameter("@TotalFileStyle", SqlDbType.NVarChar, 200, TotalFileStyle);
                para.addParameter("@FileType", SqlDbType.NVarChar, 10, FileType);
                // The five Field*List values have the same '|'-delimited shape as the defaults in
                // ChargeRemittingBankFileSetItem, each declared as VarChar of size 1000.
                para.addParameter("@FieldNameList", SqlDbType.VarChar, 1000, FieldNameList);
                para.addParameter("@FieldValueList", SqlDbType.VarChar, 1000, FieldValueList);
                para.addParameter("@FieldTypeList", SqlDbType.VarChar, 1000, FieldTypeList);
                para.addParameter("@FieldLengthList", SqlDbType.VarChar, 1000, FieldLengthList);
                para.addParameter("@FieldDecimalList", SqlDbType.VarChar, 1000, FieldDecimalList);
                para.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"].ToString());
                returnV = BelleRia.DataSource.RunProc("Charge_RemittingBankFileSetAdd", para);
                para.clareParameters();
            }
            catch (Exception ex)
            {
                returnV.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                returnV.Code = -999;
            }
            return returnV;
        }
        /// <summary>
        /// 修改银行文件设置
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="PrecinctID"></param>
        /// <param name="BankID"></param>
        /// <param name="DetailFileName"></param>
        /// <param name="DetailFileStyle"></param>
        /// <param name="TotalFileName"></param>
        /// <param name="TotalFileStyle"></param>
        /// <returns></returns>
        public ReturnCode FileSetEdit(string ID, string PrecinctID, string BankID,string DetailFileName, string DetailFileStyle, string TotalFileName,
            string TotalFileStyle,string FileType,string FieldNameList, string FieldValueList, string FieldTypeList, string FieldLengthList, string FieldDecimalList)
        {
            ReturnCode returnV = new ReturnCode();
            try
            {
                BelleRia.Base.ParameterList para = new BelleRia.Base.ParameterList();
                // The row is identified by ID, and every setting, PrecinctID and BankID included,
                // is sent to the procedure with it, so callers supply all values, not only the
                // changed ones.
                para.addParameter("@ID", SqlDbType.BigInt, 0, Convert.ToInt32(ID));
                para.addParameter("@PrecinctID", SqlDbType.BigInt, 0, Convert.ToInt32(PrecinctID));
                para.addParameter("@BankID", SqlDbType.Int, 4, Convert.ToInt32(BankID));
                para.addParameter("@DetailFileName", SqlDbType.NVarChar, 100, DetailFileName);
                para.addParameter("@DetailFileStyle", SqlDbType.NVarChar, 200, DetailFileStyle);
                para.addParameter("@TotalFileName", SqlDbType.NVarChar, 100, TotalFileName);
                para.addParameter("@TotalFileStyle", SqlDbType.NVarChar, 200, TotalFileStyle);
                para.addParameter("@FileType", SqlDbType.NVarChar, 10, FileType);
                para.addParameter("@FieldNameList", SqlDbType.VarChar, 1000, FieldNameList);
                para.addParameter("@FieldValueList", SqlDbType.VarChar, 1000, FieldValueList);
                para.addParameter("@FieldTypeList", SqlDbType.VarChar, 1000, FieldTypeList);
                para.addParameter("@FieldLengthList", SqlDbType.VarChar, 1000, FieldLengthList);
                para.addParameter("@FieldDecimalList", SqlDbType.VarChar, 1000, FieldDecimalList);
                para.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"].ToString());
                returnV = BelleRia.DataSource.RunProc("Charge_RemittingBankFileSetEdit", para);
                para.clareParameters();
            }
            catch (Exception ex)
            {
                returnV.Summary = new PublicFrame().GetReplacedMessage(ex.Message);
                returnV.Code = -999;
            }
            return returnV;
        }
        /// <summary>
        /// 删除银行文件设置
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        public int FileSetDel(string ID)
        {
            ReturnCode returnV = new ReturnCode();
            BelleRia.Base.ParameterList para = new BelleRia.Base.ParameterList();
            // ID may hold several comma-separated IDs; null is treated as empty, which yields one
            // parameter with an empty value. For "5, 7" the loop builds "@ID0,@ID1" bound to "5"
            // and "7", so the values never enter the SQL text.
            string[] ids = (ID ?? "").Split(',');
            string inList = "";
            for (int i = 0; i < ids.Length; i++)
            {
                inList += (i > 0 ? "," : "") + "@ID" + i;
                para.addParameter("@ID" + i, SqlDbType.VarChar, 50, ids[i].Trim());
            }
            string strSql = @" delete Wygl_Charge_ChargeRemittingBankFileSet where ID in (" + inList + ")";
            // There is no try/catch here, unlike the procedure-based methods, and only the numeric
            // Code of the result is returned, without its Summary.
            returnV = DataSource.Execute(strSql, para);
            return returnV.Code;
        }
    }
}
