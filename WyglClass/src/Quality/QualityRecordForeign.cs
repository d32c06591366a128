/*
 * Manages visitor service records in Quality_QualityRecordForeign through an entity class and a
 * data-access class. The entity methods bind every value as a typed parameter, stamp the current
 * SystemUsers.UserID and GetDate() as creator or updater, and return the new ID after an insert.
 * Reads go through the Quality_QualityRecordForeign_GetByQuery procedure, and ConvertEntity maps
 * each row, including name columns looked up beside the IDs, onto QualityRecordForeignEntity.
 * Hashtable-based Insert and Update overloads build literal SQL in the same way as the other
 * quality record classes. GetServeType lists the parameter values used as serve types.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using BelleRia;
using System.Data;
using BelleRia.Base;
using BelleRia.Ado;
using System.Data.SqlClient;

namespace WyglClass.Quality
{
	#region 品质外来访人员Model类

	/// <summary>
	/// Holds one visitor record together with the display names read alongside its IDs; the name
	/// fields are filled only when read and are not written back by Insert or Update.
	/// </summary>
	public class QualityRecordForeignEntity
	{
        public QualityRecordForeignEntity()
        {
        }
        /// <summary>
        /// The two serve dates arrive as plain DateTime but are stored in nullable fields, so this
        /// constructor always sets them.
        /// </summary>
        public QualityRecordForeignEntity(long id,long precinctID,string precinctName,string departmentID,string departmentName,string ancestorName,string foreignLinkMan,string foreignLinkPhone,int serveType,string serveTypeName,string serveArea,string serveSpace,DateTime beginServeDate,DateTime endServeDate,long fileID,long createUserID,string createUserName,DateTime createDate,long updateUserID,string updateUserName,DateTime updateDate)
			{
			    _ID = id;
			    _PrecinctID = precinctID;
                _PrecinctName = precinctName;
			    _DepartmentID = departmentID;
                _DepartmentName = departmentName;
                _AncestorName = ancestorName;
			    _ForeignLinkMan = foreignLinkMan;
			    _ForeignLinkPhone = foreignLinkPhone;
                _ServeType = serveType;
                _ServeTypeName = serveTypeName;   
			    _ServeArea = serveArea;
			    _ServeSpace = serveSpace;
			    _BeginServeDate = beginServeDate;
			    _EndServeDate = endServeDate;
			    _FileID = fileID;
			    _CreateUserID = createUserID;
			    _CreateUserName = createUserName;
			    _CreateDate = createDate;
			    _UpdateUserID = updateUserID;
			    _UpdateUserName = updateUserName;
			    _UpdateDate = updateDate;
			}
        

		 long _ID;
		 long _PrecinctID;
		 string _PrecinctName;
		 string _DepartmentID;
		 string _DepartmentName;
		 string _AncestorName;
		 string _ForeignLinkMan;
		 string _ForeignLinkPhone;
		 int _ServeType;
		 string _ServeTypeName;
		 string _ServeArea;
		 string _ServeSpace;
		 /// <summary>
		 /// Nullable so a row with no begin or end date can be represented; ConvertEntity leaves
		 /// them null when the column is empty.
		 /// </summary>
		 DateTime? _BeginServeDate;
		 DateTime? _EndServeDate;
		 long _FileID; 
		 long _CreateUserID;
		 string _CreateUserName;
		 DateTime _CreateDate;
		 long _UpdateUserID;
		 string _UpdateUserName;
		 DateTime _UpdateDate;
		
		public long ID
		{
			get{ return _ID;}
			set{_ID=value;}
		}

		public long PrecinctID
		{
			get{ return _PrecinctID;}
			set{_PrecinctID=value;}
		}
        public string PrecinctName
        {
            get { return _PrecinctName; }
            set { _PrecinctName = value; }
        }
        public string DepartmentID
        {
            get { return _DepartmentID; }
            set { _DepartmentID = value; }
        }
		public string DepartmentName
		{
            get { return _DepartmentName; }
            set { _DepartmentName = value; }
		}
        public string AncestorName
        {
			get { return _AncestorName; }
            set { _AncestorName = value; }
        }
		public string ForeignLinkMan
		{
			get{ return _ForeignLinkMan;}
			set{_ForeignLinkMan=value;}
		}

		public string ForeignLinkPhone
		{
			get{ return _ForeignLinkPhone;}
			set{_ForeignLinkPhone=value;}
		}

		public int ServeType
		{
			get{ return _ServeType;}
			set{_ServeType=value;}
		}
        public string ServeTypeName
        {
            get { return _ServeTypeName; }
            set { _ServeTypeName = value; }
        }
		public string ServeArea
		{
			get{ return _ServeArea;}
			set{_ServeArea=value;}
		}

		public string ServeSpace
		{
			get{ return _ServeSpace;}
			set{_ServeSpace=value;}
		}

        public DateTime? BeginServeDate
		{
			get{ return _BeginServeDate;}
			set{_BeginServeDate=value;}
		}

        public DateTime? EndServeDate
		{
			get{ return _EndServeDate;}
			set{_EndServeDate=value;}
		}
        public long FileID
        {
            get { return _FileID; }
            set { _FileID = value; }
        }
		public long CreateUserID
		{
			get{ return _CreateUserID;}
			set{_CreateUserID=value;}
		}

		public string CreateUserName
		{
			get{ return _CreateUserName;}
			set{_CreateUserName=value;}
		}

		public DateTime CreateDate
		{
			get{ return _CreateDate;}
			set{_CreateDate=value;}
		}

		public long UpdateUserID
		{
			get{ return _UpdateUserID;}
			set{_UpdateUserID=value;}
		}

		public string UpdateUserName
		{
			get{ return _UpdateUserName;}
			set{_UpdateUserName=value;}
		}

		public DateTime UpdateDate
		{
			get{ return _UpdateDate;}
			set{_UpdateDate=value;}
		}
	}
	#endregion

	#region 品质外来访人员类

	public class QualityRecordForeign
	{
        ////插入数据
        public ReturnCode Insert(QualityRecordForeignEntity QualityRecordForeign,out long id)
        {
            // Binds each writable field with the SQL type and size of its parameter; the name
            // fields, ID and audit fields of the entity are not sent.
            ParameterList pars = new ParameterList();
            pars.addParameter("@PrecinctID", SqlDbType.BigInt, 8, QualityRecordForeign.PrecinctID);
            pars.addParameter("@DepartmentID", SqlDbType.VarChar, 16, QualityRecordForeign.DepartmentID);
            pars.addParameter("@ForeignLinkMan", SqlDbType.NVarChar, 50, QualityRecordForeign.ForeignLinkMan);
            pars.addParameter("@ForeignLinkPhone", SqlDbType.NVarChar, 50, QualityRecordForeign.ForeignLinkPhone);
            pars.addParameter("@ServeType", SqlDbType.Int, 4, QualityRecordForeign.ServeType);
            pars.addParameter("@ServeArea", SqlDbType.NVarChar, 100, QualityRecordForeign.ServeArea);
            pars.addParameter("@ServeSpace", SqlDbType.NVarChar, 50, QualityRecordForeign.ServeSpace);
            pars.addParameter("@BeginServeDate", SqlDbType.DateTime, 8, QualityRecordForeign.BeginServeDate);
            pars.addParameter("@EndServeDate", SqlDbType.DateTime, 8, QualityRecordForeign.EndServeDate);
            pars.addParameter("@FileID", SqlDbType.BigInt, 8, QualityRecordForeign.FileID);
            // One @UserID parameter fills both CreateUserID and UpdateUserID, and GetDate() fills
            // both dates, so a new row starts with creator and updater the same.
            pars.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Insert Into  Quality_QualityRecordForeign(PrecinctID,DepartmentID,ForeignLinkMan,ForeignLinkPhone,ServeType,ServeArea,ServeSpace,BeginServeDate,EndServeDate,FileID,CreateUserID,CreateDate,UpdateUserID,UpdateDate)");
            sb.AppendLine("     values(@PrecinctID,@DepartmentID,@ForeignLinkMan,@ForeignLinkPhone,@ServeType,@ServeArea,@ServeSpace,@BeginServeDate,@EndServeDate,@FileID,@UserID,GetDate(),@UserID,GetDate())");
            // The trailing SELECT returns the identity of the row this batch inserted.
            sb.AppendLine("Select SCOPE_IDENTITY()");
            DataTable dtTemp = new DataTable();
            ReturnCode result = DataSource.Query(sb.ToString(),pars,dtTemp);
            if (dtTemp.Rows.Count > 0)
            {
                id = PublicFuction.CNullToInt64(dtTemp.Rows[0][0]);
                // Besides the out parameter, the new ID is copied into result.Code, cast to int.
                result.Code = (int)id;
            }
            else
            {
                // No result row means the insert did not return an ID, so id is 0 and Code is left
                // as DataSource set it.
                id = 0;
            }
            return result;
        }
        ////更新数据
        public ReturnCode Update(QualityRecordForeignEntity QualityRecordForeign)
        {
            ParameterList pars = new ParameterList();
            pars.addParameter("@ID", SqlDbType.BigInt, 8, QualityRecordForeign.ID);
            pars.addParameter("@PrecinctID", SqlDbType.BigInt, 8, QualityRecordForeign.PrecinctID);
            pars.addParameter("@DepartmentID", SqlDbType.VarChar, 16, QualityRecordForeign.DepartmentID);
            pars.addParameter("@ForeignLinkMan", SqlDbType.NVarChar, 50, QualityRecordForeign.ForeignLinkMan);
            pars.addParameter("@ForeignLinkPhone", SqlDbType.NVarChar, 50, QualityRecordForeign.ForeignLinkPhone);
            pars.addParameter("@ServeType", SqlDbType.Int, 4, QualityRecordForeign.ServeType);
            pars.addParameter("@ServeArea", SqlDbType.NVarChar, 100, QualityRecordForeign.ServeArea);
            pars.addParameter("@ServeSpace", SqlDbType.NVarChar, 50, QualityRecordForeign.ServeSpace);
            pars.addParameter("@BeginServeDate", SqlDbType.DateTime, 8, QualityRecordForeign.BeginServeDate);
            pars.addParameter("@EndServeDate", SqlDbType.DateTime, 8, QualityRecordForeign.EndServeDate);
            pars.addParameter("@FileID", SqlDbType.BigInt, 8, QualityRecordForeign.FileID);
            // Only the updater and update time are stamped here; CreateUserID and CreateDate are
            // not in the Set list and keep their values.
            pars.addParameter("@UpdateUserID", SqlDbType.BigInt, 8, SystemUsers.UserID);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Update Quality_QualityRecordForeign set " +
                "PrecinctID=@PrecinctID," +
                "DepartmentID=@DepartmentID," +
                "ForeignLinkMan=@ForeignLinkMan," +
                "ForeignLinkPhone=@ForeignLinkPhone," +
                "ServeType=@ServeType," +
                "ServeArea=@ServeArea," +
                "ServeSpace=@ServeSpace," +
                "BeginServeDate=@BeginServeDate," +
                "EndServeDate=@EndServeDate," +
                "FileID=@FileID," +
                "UpdateUserID=@UpdateUserID,UpdateDate=GetDate()");
            // The row is chosen by the entity's ID, so it must hold the ID of an existing record.
            sb.AppendLine("Where ID=@ID");
            ReturnCode result = DataSource.Execute(sb.ToString(),pars);
            return result;
        }
        ////删除数据(一条或多条)
        public ReturnCode Delete(string ids)
        {
            ReturnCode rc = new ReturnCode();
            // SafeIds keeps only the numeric tokens of ids before they go into the IN list.
            rc = DataSource.Execute("Delete from Quality_QualityRecordForeign where ID in(" + SafeIds(ids) + ");", null);
            return rc;
        }

        ////删除数据(一条)
        public ReturnCode Delete(long id)
        {
            // Goes through the string overload, so a single ID follows the same path as a list.
            return Delete(id.ToString());
        }

        //根据查询条件获得数据
        public QualityRecordForeignEntity GetEntity(long id)
        {
            // Reads the first row of the result, so an ID with no matching record throws instead
            // of returning null.
            DataTable dt = Get(id);
            return ConvertEntity(dt.Rows[0]);
        }
        //根据条件查找数据
        private DataTable Get(long id)
        {
            // Page size 1 and page 0 ask the procedure for just the first matching row.
            return GetByQuery(1, 0, " and a.ID=" + id, "");
        }
        
        /// <summary>
        /// 转换可被序列化的实体数据
        /// </summary>
        private  QualityRecordForeignEntity ConvertEntity(DataRow dr)
        {
            QualityRecordForeignEntity QualityRecordForeign = new QualityRecordForeignEntity();
            // ID, PrecinctID, ServeType and both user IDs use Parse, so a null or empty value in
            // those columns throws.
            QualityRecordForeign.ID = long.Parse(dr["ID"].ToString());
            QualityRecordForeign.PrecinctID = long.Parse(dr["PrecinctID"].ToString());
            // Name columns such as PrecinctName are not in the table written by Insert; they must
            // be present in the procedure's result set or the indexer throws.
            QualityRecordForeign.PrecinctName = dr["PrecinctName"].ToString();
            QualityRecordForeign.DepartmentID = dr["DepartmentID"].ToString();
            QualityRecordForeign.DepartmentName = dr["DepartmentName"].ToString();
            QualityRecordForeign.AncestorName = dr["AncestorName"].ToString();
            QualityRecordForeign.ForeignLinkMan = dr["ForeignLinkMan"].ToString();
            QualityRecordForeign.ForeignLinkPhone = dr["ForeignLinkPhone"].ToString();
            QualityRecordForeign.ServeType = int.Parse(dr["ServeType"].ToString());
            QualityRecordForeign.ServeTypeName = dr["ServeTypeName"].ToString();
            QualityRecordForeign.ServeArea = dr["ServeArea"].ToString();
            QualityRecordForeign.ServeSpace = dr["ServeSpace"].ToString();
            // A null date column gives an empty string, so the nullable date stays null instead of
            // failing in DateTime.Parse.
            if (dr["BeginServeDate"].ToString()!="")
            {
                QualityRecordForeign.BeginServeDate = DateTime.Parse(dr["BeginServeDate"].ToString());
            }
            if (dr["EndServeDate"].ToString()!="")
            {
                QualityRecordForeign.EndServeDate =DateTime.Parse(dr["EndServeDate"].ToString());
            }
            // FileID goes through CNullToInt64 rather than Parse, so an empty file reference does
            // not throw here.
            QualityRecordForeign.FileID = PublicFuction.CNullToInt64(dr["FileID"].ToString());
            QualityRecordForeign.CreateUserID = long.Parse(dr["CreateUserID"].ToString());
            QualityRecordForeign.CreateUserName = dr["CreateUserName"].ToString();
            // CreateDate and UpdateDate are not nullable, so an empty column leaves them at
            // DateTime's default value.
            if (dr["CreateDate"].ToString()!="")
            {
                QualityRecordForeign.CreateDate = DateTime.Parse(dr["CreateDate"].ToString());
            }
            QualityRecordForeign.UpdateUserID = long.Parse(dr["UpdateUserID"].ToString());
            QualityRecordForeign.UpdateUserName = dr["UpdateUserName"].ToString();
            if (dr["UpdateDate"].ToString()!="")
            {
                QualityRecordForeign.UpdateDate = DateTime.Parse(dr["UpdateDate"].ToString());
            }
            return QualityRecordForeign;
        }
        //根据查询条件获得列表数据
        public List<QualityRecordForeignEntity> GetListByQuery(int pageSize, int currentPage, string condition, String orderby, out int totalCount)
        {
            // totalCount is passed through from the procedure; each returned row is mapped by
            // ConvertEntity, so every name column must be present.
            DataTable dt = GetByQuery(pageSize, currentPage, condition, orderby, out totalCount);
            List<QualityRecordForeignEntity> List = new List<QualityRecordForeignEntity>();
            foreach (DataRow dr in dt.Rows)
            {
                QualityRecordForeignEntity temp = ConvertEntity(dr);
                List.Add(temp);
            }
            return List;
        }

        ////插入数据
        public ReturnCode Insert(Hashtable ht, out long id)
        {
            // Same literal-building insert as the other quality record classes: keys are bracketed
            // with spaces removed, exactly empty values become Null, and the trailing commas are
            // trimmed.
            IDictionaryEnumerator selfhs = ht.GetEnumerator();
            StringBuilder sb = new StringBuilder();
            StringBuilder sbName = new StringBuilder("");      //字段
            StringBuilder sbValue = new StringBuilder("");     //值
            while (selfhs.MoveNext())
            {
                sbName.Append("[" + PublicFuction.CStrToSqlStr(selfhs.Key.ToString()).Replace(" ", "") + "],");
                if (!selfhs.Value.ToString().Equals(""))
                {
                    sbValue.Append("'" + PublicFuction.CStrToSqlStr(selfhs.Value.ToString()) + "',");
                }
                else
                {
                    sbValue.Append("Null,");
                }
            }
            if (sbName.Length > 0)
            {
                sb.AppendLine("Insert Into Quality_QualityRecordForeign ");
                sb.AppendLine("(");
                sb.AppendLine(sbName.ToString().Substring(0, sbName.ToString().Length - 1));
                sb.AppendLine(")");
                sb.AppendLine("values");
                sb.AppendLine("(");
                sb.AppendLine(sbValue.ToString().Substring(0, sbValue.ToString().Length - 1));
                sb.AppendLine(")");
                sb.AppendLine("Select SCOPE_IDENTITY()");
            }
            DataTable dt = new DataTable();
            ReturnCode rc = DataSource.Query(sb.ToString(), null, dt);
            // Unlike the typed Insert, this reads Rows[0] without checking the count, so a batch
            // that returns no row throws here.
            id = PublicFuction.CNullToInt64(dt.Rows[0][0]);
            return rc;
        }
        ////更新数据
        public ReturnCode Update(Hashtable ht, long id)
        {
            StringBuilder sb = new StringBuilder();
            IDictionaryEnumerator selfhs = ht.GetEnumerator();
            sb.AppendLine("Update Quality_QualityRecordForeign Set");
            int i = 1;
            // The counter leaves out the comma before the first pair and adds one before each
            // later pair.
            while (selfhs.MoveNext())
            {
                if (i > 1)
                    sb.Append(",");
                else
                    i++;
                sb.Append("[" + selfhs.Key.ToString().Replace("]", "]]") + "]=");
                // Values that trim to empty are stored as Null; others have single quotes doubled
                // and are quoted.
                if (!selfhs.Value.ToString().Trim().Equals(""))
                {
                    sb.Append("'" + selfhs.Value.ToString().Replace("'", "''") + "'");
                }
                else
                {
                    sb.Append("Null");
                }
            }
            string sTemp = string.Empty;
            if (sb.Length > 0)
            {
                sb.AppendLine(" Where ID=" + id);
            }

            ReturnCode result = DataSource.Execute(sb.ToString(), null);//1，执行正确，2，执行出错
            return result;
        }

        ////根据查询条件获得列表数据
        private DataTable GetByQuery(int pageSize, int currentPage, string condition, string orderby, out int totalCount)
        {
            // Paging and filtering are done by the stored procedure; currentPage is passed as
            // @PageIndex, and Get calls it with 0 for the first page.
            ParameterList parameterList = new ParameterList();
            parameterList.addParameter("@PageIndex", SqlDbType.Int, 4, currentPage);
            parameterList.addParameter("@PageSize", SqlDbType.Int, 4, pageSize);
            parameterList.addParameter("@Condition", SqlDbType.NVarChar, 1000, condition);
            parameterList.addParameter("@OrderBy", SqlDbType.NVarChar, 250, orderby);
            DataSet ds = new DataSet();
            ReturnCode rc = DataSource.RunProc("Quality_QualityRecordForeign_GetByQuery", parameterList, ds);
            // The total count is read from the first cell of the procedure's second result set, so
            // the procedure must return two tables.
            totalCount = PublicFuction.CNullToInt(ds.Tables[1].Rows[0][0]);
            return ds.Tables[0];
        }
        public DataTable GetServeType()
        {
            DataTable dt = new DataTable();
            Database db = new Database();
            // Reads names and values from System_ParamValue for one fixed ParamTypeID, using a
            // Database instance directly instead of DataSource.
            string sql = "select ParamValueName, ParamValue from System_ParamValue where ParamTypeID =30551556";
            db.ExecuteDataset(sql, null, dt);
            return dt;
        }
        ////根据查询条件获得列表数据
        private DataTable GetByQuery(int pageSize, int currentPage, string condition, string orderby)
        {
            // Runs the counting overload and throws the total away.
            int totalCount = 0;
            return GetByQuery(pageSize, currentPage, condition, orderby, out  totalCount);
        }

        ////只保留数字ID
        private static string SafeIds(string ids)
        {
            // Splits on commas, strips spaces and single quotes from each part and keeps only the
            // parts that parse as a long, e.g. "5,'6',a" becomes "5,6"; with nothing valid the
            // result is an empty string.
            List<string> list = new List<string>();
            if (!string.IsNullOrEmpty(ids))
            {
                foreach (string s in ids.Split(','))
                {
                    long value;
                    if (long.TryParse(s.Trim().Trim('\''), out value))
                        list.Add(value.ToString());
                }
            }
            return string.Join(",", list.ToArray());
        }

	};
	#endregion
}
