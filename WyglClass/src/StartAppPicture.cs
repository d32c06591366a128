/*
 * Stores and reads start-page picture records in the System_StartAppPicture table through the
 * BelleRia DataSource helper. StartAppPictureEntity carries one row's columns. The StartAppPicture
 * methods either bind an entity's properties as typed parameters or build SQL text from a
 * Hashtable of column names and values. Both insert paths run one batch that adds the row, sets
 * FileID on System_File rows belonging to the same user, and returns the new identity. Reads go
 * through a direct select by ID or through stored procedures for paged queries, and ConvertEntity
 * maps each returned row back into an entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BelleRia;
using BelleRia.Base;
using System.Data;
using System.Collections;

namespace WyglClass
{
    /// <summary>
    /// Plain holder for two index-and-name pairs, a target and an item, with no logic of its own.
    /// </summary>
    public class TargetItem
    {
        private int _TargeIndex;
        public int TargeIndex
        {
            get { return _TargeIndex; }
            set { _TargeIndex = value; }
        }
        private string _TargeName;
        public string TargeName
        {
            get { return _TargeName; }
            set { _TargeName = value; }
        }
        private int _ItemIndex;
        public int ItemIndex
        {
            get { return _ItemIndex; }
            set { _ItemIndex = value; }
        }
        private string _ItemName;
        public string ItemName
        {
            get { return _ItemName; }
            set { _ItemName = value; }
        }
    }
    /// <summary>
    /// Mirrors one System_StartAppPicture row plus CreateUserName, which Get fills from a join on
    /// System_Users; neither Insert nor Update writes CreateUserName back.
    /// </summary>
    public class StartAppPictureEntity
    {
        private Int64 _ID;
        private Int64 _CreateUserID;
        private string _CreateUserName;
        private DateTime _StartDate;
        private DateTime _EndDate;
        private string _Title;
        private Int64 _FileID;
        private int _IsStop;
        public StartAppPictureEntity()
        {
        }
        /// <summary>
        /// Sets every field except Category, which keeps its default of 0 until assigned through
        /// the property.
        /// </summary>
        public StartAppPictureEntity(Int64 iD, Int64 createUserID, string createUserName, DateTime startDate, DateTime endDate, string title, Int64 fileID, int isStop)
        {
            _ID = iD;
            _CreateUserID = createUserID;
            _CreateUserName = createUserName;
            _StartDate = startDate;
            _EndDate = endDate;
            _Title = title;
            _FileID = fileID;
            _IsStop = isStop;
        }
        
        public Int64 ID
        {
            get { return _ID; }
            set { _ID = value; }
        }
        
        public Int64 CreateUserID
        {
            get { return _CreateUserID; }
            set { _CreateUserID = value; }
        }
        
        public string CreateUserName
        {
            get { return _CreateUserName; }
            set { _CreateUserName = value; }
        }

        public DateTime StartDate
        {
            get { return _StartDate; }
            set { _StartDate = value; }
        }

        public DateTime EndDate
        {
            get { return _EndDate; }
            set { _EndDate = value; }
        }
        
        public string Title
        {
            get { return _Title; }
            set { _Title = value; }
        }
        
        public Int64 FileID
        {
            get { return _FileID; }
            set { _FileID = value; }
        }
        
        public int IsStop
        {
            get { return _IsStop; }
            set { _IsStop = value; }
        }

        /// <summary>
        /// 分类
        /// </summary>
        private int _Category;
        /// <summary>
        /// 分类
        /// </summary>
        public int Category
        {
            get { return _Category; }
            set { _Category = value; }
        }
    }
    public class StartAppPicture
    {

        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="startAppPicture">启动页信息</param>
        /// <param name="id">新增编号</param>
        public ReturnCode Insert(StartAppPictureEntity startAppPicture, out Int64 id)
        {
            // Binds every column except ID; the table generates ID, and the batch reads it back
            // with SCOPE_IDENTITY.
            ParameterList parameterList = new ParameterList();
            parameterList.addParameter("@CreateUserID", SqlDbType.BigInt, 8, startAppPicture.CreateUserID);
            parameterList.addParameter("@StartDate", SqlDbType.DateTime, 8, startAppPicture.StartDate);
            parameterList.addParameter("@EndDate", SqlDbType.DateTime, 8, startAppPicture.EndDate);
            parameterList.addParameter("@Title", SqlDbType.NVarChar, 200, startAppPicture.Title);
            parameterList.addParameter("@FileID", SqlDbType.BigInt, 8, startAppPicture.FileID);
            parameterList.addParameter("@IsStop", SqlDbType.Int, 4, startAppPicture.IsStop);
            parameterList.addParameter("@Category", SqlDbType.Int, 4, startAppPicture.Category);
            StringBuilder strSql = new StringBuilder();
            strSql.AppendLine("Insert into  System_StartAppPicture(CreateUserID,StartDate,EndDate,Title,FileID,IsStop,Category)");
            strSql.AppendLine("     values(@CreateUserID,@StartDate,@EndDate,@Title,@FileID,@IsStop,@Category)");
            // Links the user's files from today to the new record: System_File rows with FileID 0,
            // created by the same CreateUserID on the current calendar day (DateDiff in days
            // equals 0), get the new FileID. For example, with FileID 57 and user 12, every file
            // user 12 created today that still has FileID 0 becomes FileID 57.
            strSql.AppendLine("update System_File set FileID='" + startAppPicture.FileID + "' where FileID=0 and DateDiff(DD,DateTime,getdate())=0 and CreateUserID='" + startAppPicture.CreateUserID + "'");
            // SCOPE_IDENTITY returns the identity from the insert above, because the update in
            // between adds no rows.
            strSql.AppendLine("select SCOPE_IDENTITY()");
            DataTable dt = new DataTable();
            ReturnCode retCode = DataSource.Query(strSql.ToString(), parameterList, dt);
            // If the batch returns no row, id is 0; retCode is returned either way, so callers
            // check it as well as id.
            if (dt.Rows.Count > 0)
            {
                id = PublicFuction.CNullToInt64(dt.Rows[0][0]);
            }
            else
            {
                id = 0;
            }
            return retCode;
        }
        /// <summary>
        /// 修改
        /// </summary>
        /// <param name="startAppPicture">启动页信息</param>
        public ReturnCode Update(StartAppPictureEntity startAppPicture)
        {
            ParameterList parameterList = new ParameterList();
            parameterList.addParameter("@ID", SqlDbType.BigInt, 8, startAppPicture.ID);
            parameterList.addParameter("@CreateUserID", SqlDbType.BigInt, 8, startAppPicture.CreateUserID);
            parameterList.addParameter("@StartDate", SqlDbType.DateTime, 8, startAppPicture.StartDate);
            parameterList.addParameter("@EndDate", SqlDbType.DateTime, 8, startAppPicture.EndDate);
            parameterList.addParameter("@Title", SqlDbType.NVarChar, 200, startAppPicture.Title);
            parameterList.addParameter("@FileID", SqlDbType.BigInt, 8, startAppPicture.FileID);
            parameterList.addParameter("@IsStop", SqlDbType.Int, 4, startAppPicture.IsStop);
            parameterList.addParameter("@Category", SqlDbType.Int, 4, startAppPicture.Category);
            StringBuilder strSql = new StringBuilder();
            strSql.AppendLine("Update System_StartAppPicture set CreateUserID=@CreateUserID,StartDate=@StartDate,EndDate=@EndDate,Title=@Title,FileID=@FileID,IsStop=@IsStop,Category=@Category");
            strSql.AppendLine("where ID=@ID");
            ReturnCode retCode = DataSource.Execute(strSql.ToString(), parameterList);
            return retCode;
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="ids">要删除的编号字符串</param>
        public ReturnCode Delete(string ids)
        {
            List<string> idList = new List<string>();
            // A null ids is treated as an empty string. Each comma-separated part is trimmed of
            // spaces and then single quotes before parsing.
            foreach (string part in (ids ?? string.Empty).Split(','))
            {
                long value;
                // Parts that do not parse as a long are dropped, and kept values are rewritten
                // from the parsed number. For example, "3, '007',x" yields the list 3,7, and the
                // statement ends in "in(3,7)".
                if (long.TryParse(part.Trim().Trim('\''), out value))
                {
                    idList.Add(value.ToString());
                }
            }
            ReturnCode retCode = new ReturnCode();
            retCode = DataSource.Execute("Delete from System_StartAppPicture where id in(" + string.Join(",", idList) + ")", null);
            return retCode;
        }
        /// <summary>
        /// Routes a single ID through the string overload, so it follows the same parse-and-join
        /// path.
        /// </summary>
        public ReturnCode Delete(Int64 id)
        {
            return Delete(id.ToString());
        }
        /// <summary>
        /// 得到启动页信息
        /// </summary>
        /// <param name="id">编号</param>
        /// <returns>启动页信息</returns>
        public StartAppPictureEntity GetEntity(Int64 id)
        {
            DataTable dtMain = Get(id);
            return ConvertEntity(dtMain.Rows[0]);
        }
        /// <summary>
        /// 实体集
        /// </summary>
        /// <param name="pageSize">每页大小</param>
        /// <param name="currentPage">当前页</param>
        /// <param name="condition">查询条件</param>
        /// <param name="orderby">排序字段及顺序</param>
        /// <param name="totalCount">总记录数</param>
        /// <returns>启动页信息实体集</returns>
        public List<StartAppPictureEntity> GetListByQuery(int pageSize, int currentPage, string condition, string orderby, out int totalCount)
        {
            DataTable dt = GetByQuery(pageSize, currentPage, condition, orderby, out totalCount);
            List<StartAppPictureEntity> arr = new List<StartAppPictureEntity>();
            foreach (DataRow dr in dt.Rows)
            {
                StartAppPictureEntity startAppPicture = ConvertEntity(dr);
                arr.Add(startAppPicture);
            }
            return arr;
        }

        #region 供Web调用方法

        /// <summary>
        /// 插入数据
        /// </summary>
        public ReturnCode Insert(Hashtable ht, out Int64 id)
        {
            IDictionaryEnumerator itHt = ht.GetEnumerator();
            StringBuilder strSqlFile = new StringBuilder();
            StringBuilder strSqlFiled = new StringBuilder();
            StringBuilder strSqlValue = new StringBuilder();
            while (itHt.MoveNext())
            {
                // Each key goes through CStrToSqlStr, loses all spaces, has any "]" doubled, and
                // is wrapped in brackets. For example, the key "Is Stop" becomes "[IsStop]".
                strSqlFiled.Append("[" + PublicFuction.CStrToSqlStr(itHt.Key.ToString()).Replace(" ", "").Replace("]", "]]") + "],");
                // An exact empty string becomes SQL Null. Any other value is quoted as a string
                // literal after CStrToSqlStr, so the database converts it to the column's type.
                if (!itHt.Value.ToString().Equals(""))
                {
                    strSqlValue.Append("'" + PublicFuction.CStrToSqlStr(itHt.Value.ToString()) + "',");
                }
                else
                {
                    strSqlValue.Append("Null,");
                }
            }
            // With no entries, no SQL is built at all and the batch text stays empty.
            if (strSqlFiled.Length > 0)
            {
                strSqlFile.AppendLine("Insert into System_StartAppPicture ");
                strSqlFile.AppendLine("(");
                // Substring removes the trailing comma left by the loop. For example,
                // "[Title],[IsStop]," becomes "[Title],[IsStop]".
                strSqlFile.AppendLine(strSqlFiled.ToString().Substring(0, strSqlFiled.ToString().Length - 1));
                strSqlFile.AppendLine(")");
                strSqlFile.AppendLine("values");
                strSqlFile.AppendLine("(");
                strSqlFile.AppendLine(strSqlValue.ToString().Substring(0, strSqlValue.ToString().Length - 1));
                strSqlFile.AppendLine(")");
                // The batch reads the new ID, then takes the inserted row's FileID and the
                // session's UserID, and stamps that FileID on every System_File row of the user
                // whose FileID is 0 or less. Unlike the typed Insert, there is no same-day limit.
                strSqlFile.AppendLine("declare @ID bigint, @FileID bigint,@UserID bigint");
                strSqlFile.AppendLine("select @ID= SCOPE_IDENTITY()");
                // Session["UserID"] must be set in the current HttpContext; otherwise ToString on
                // the missing value throws before any SQL runs.
                strSqlFile.AppendLine("select @UserID=" + System.Web.HttpContext.Current.Session["UserID"].ToString() + ",@FileID=FileID from System_StartAppPicture  where ID=@ID");
                strSqlFile.AppendLine("Update System_File Set FileID=@FileID Where CreateUserID=@UserID And FileID<=0");
                strSqlFile.AppendLine("select @ID");
            }
            DataTable dt = new DataTable();
            ReturnCode retCode = DataSource.Query(strSqlFile.ToString(), null, dt);
            // Requires the batch to return a row, so ht needs at least one entry; an empty batch
            // leaves dt without rows and Rows[0] throws.
            id = PublicFuction.CNullToInt64(dt.Rows[0][0]);
            return retCode;
        }
        /// <summary>
        /// 修改数据
        /// </summary>
        public ReturnCode Update(Hashtable ht, Int64 id)
        {
            StringBuilder strSql = new StringBuilder();
            IDictionaryEnumerator itHt = ht.GetEnumerator();
            strSql.AppendLine("Update System_StartAppPicture Set");
            int in1 = 1;
            while (itHt.MoveNext())
            {
                if (in1 > 1)
                {
                    strSql.Append(",");
                }
                else
                {
                    in1++;
                }
                // Keys only have "]" doubled here; unlike Insert, they are not passed through
                // CStrToSqlStr and spaces are kept.
                strSql.Append("[" + itHt.Key.ToString().Replace("]", "]]") + "]=");
                // Values that are empty or only whitespace become Null, while Insert nulls only
                // the exact empty string. Other values are quoted with single quotes doubled.
                if (!itHt.Value.ToString().Trim().Equals(""))
                {
                    strSql.Append("'" + itHt.Value.ToString().Replace("'", "''") + "'");
                }
                else
                {
                    strSql.Append("Null");
                }
            }
            // The "Update ... Set" line is appended before the loop, so this test is always true
            // and the ID filter is always added.
            if (strSql.Length > 0)
            {
                strSql.AppendLine(" where ID=" + id);
            }
            ReturnCode retCode = DataSource.Execute(strSql.ToString(), null);
            return retCode;
        }

        #endregion
        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="id">编号</param>
        private DataTable Get(Int64 id)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.AppendLine("select a.*,a1.UserName as CreateUserName from System_StartAppPicture a ");
            strSql.AppendLine("          left join System_Users a1 on a.CreateUserID=a1.UserID ");
            strSql.AppendLine("where a.Id=" + id);
            DataTable dt = new DataTable();
            DataSource.Query(strSql.ToString(), null, dt);
            return dt;
        }

        /// <summary>
        /// 实体转换
        /// </summary>
        /// <param name="dr">数据行</param>
        /// <returns>对象实体</returns>
        private StartAppPictureEntity ConvertEntity(DataRow dr)
        {
            StartAppPictureEntity entity = new StartAppPictureEntity();
            if(dr["ID"].ToString()!="")
            {
                entity.ID = Int64.Parse(dr["ID"].ToString());
            }
            if(dr["CreateUserID"].ToString()!="")
            {
                entity.CreateUserID = Int64.Parse(dr["CreateUserID"].ToString());
            }
            entity.CreateUserName = dr["CreateUserName"].ToString();
            if (dr["StartDate"].ToString() != "")
            {
                // Dates are turned into text and parsed back using the current culture's formats.
                entity.StartDate = DateTime.Parse(dr["StartDate"].ToString());
            }
            if (dr["EndDate"].ToString() != "")
            {
                entity.EndDate = DateTime.Parse(dr["EndDate"].ToString());
            }
            entity.Title = dr["Title"].ToString();
            if(dr["FileID"].ToString()!="")
            {
                entity.FileID = Int64.Parse(dr["FileID"].ToString());
            }
            if(dr["IsStop"].ToString()!="")
            {
                entity.IsStop = int.Parse(dr["IsStop"].ToString());
            }
            if (dr["Category"].ToString() != "")
            {
                entity.Category = int.Parse( dr["Category"].ToString());
            }
            return entity;
        }

        /// <summary>
        /// 按查询条件
        /// </summary>
        /// <param name="pageSize">每页大小</param>
        /// <param name="currentPage">当前页</param>
        /// <param name="condition">查询条件</param>
        /// <param name="orderby">排序字段及顺序</param>
        /// <param name="totalCount">总记录数</param>
        private DataTable GetByQuery(int pageSize, int currentPage, string condition, string orderby, out int totalCount)
        {
            ParameterList parameterList = new ParameterList();
            parameterList.addParameter("@PageIndex", SqlDbType.Int,4,currentPage);
            parameterList.addParameter("@PageSize", SqlDbType.Int, 4, pageSize);
            parameterList.addParameter("@Condition", SqlDbType.NVarChar, 1000, condition);
            parameterList.addParameter("@OrderBy", SqlDbType.NVarChar, 250, orderby);
            DataSet ds = new DataSet();
            ReturnCode retCode = DataSource.RunProc("System_StartAppPicture_GetByQuery", parameterList, ds);
            totalCount = PublicFuction.CNullToInt(ds.Tables[1].Rows[0][0]);
            return ds.Tables[0];
        }
        /// <summary>
        /// 按查询条件
        /// </summary>
        /// <param name="pageSize">每页大小</param>
        /// <param name="currentPage">当前页</param>
        /// <param name="condition">查询条件</param>
        /// <param name="orderby">排序字段及顺序</param>
        private DataTable GetByQuery(int pageSize, int currentPage, string condition, string orderby)
        {
            int totalCount = 0;
            return GetByQuery(pageSize, currentPage, condition, orderby, out totalCount);
        }

        /// <summary>
        /// 按查询条件得到总记录数
        /// </summary>
        /// <param name="condition">查询条件</param>
        private int GetByQueryCount(string condition)
        {
            ParameterList parameterList = new ParameterList();
            parameterList.addParameter("@Condition", SqlDbType.NVarChar, 1000, condition);
            DataSet ds = new DataSet();
            ReturnCode retCode = DataSource.RunProc("System_StartAppPicture_GetByQueryCount", parameterList, ds);
            return PublicFuction.CNullToInt(ds.Tables[0].Rows[0][0]);
        }
    }
}
