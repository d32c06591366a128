/*
 * Reads and writes rows of CRM_RoomInfo and a few neighbouring tables through the DataSource
 * helper, mixing parameterized SQL, SQL assembled from strings, and stored procedure calls. The
 * typed methods bind every RoomInfoEntity field as a parameter, while the Hashtable overloads turn
 * each key into a column name and each value into a literal. Read paths pass each DataRow through
 * ConvertEntity. SetMq queues JSON messages with a send status, and OnTimeMq later scans each sub
 * database for status 2 rows, fills their empty ID placeholders from the main database and resets
 * them to 0. DjMonitor and PostJson scan sub databases for stuck order pushes and post an alert to
 * a configured URL.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using BelleRia;
using BelleRia.Ado;
using BelleRia.Base;

namespace WyglClass.House
{
    /// <summary>
    /// Has no instance fields, so every call builds its own ParameterList and SQL text, and a new
    /// instance can be created for each use.
    /// </summary>
    public class RoomInfo
    {
        /// <summary>
        /// 创建RoomInfo实例
        /// </summary>
        /// <param name="roomInfo">RoomInfoEntity实体传入</param>
        public ReturnCode Insert(RoomInfoEntity roomInfo, out long id)
        {
            // Inserts one room row and returns its new identity in id. The INSERT and SELECT
            // SCOPE_IDENTITY() run as one batch through Query, so the identity comes back as the
            // first cell of the result table. ID itself is not bound because the table assigns it.
            ParameterList pList = new ParameterList();
         

            // Sizes follow the SQL type: 8 for BigInt and DateTime, 4 for Int, 9 for Decimal, and
            // the column width for VarChar and Char. Update and InsertUpdate bind the same fields
            // the same way, so a new column has to be added to all three methods and to
            // ConvertEntity.
            pList.addParameter("@HouseID", SqlDbType.BigInt, 8, roomInfo.HouseID);
            pList.addParameter("@BelongFloor", SqlDbType.VarChar, 3, roomInfo.BelongFloor);
            pList.addParameter("@RoomDetailID", SqlDbType.BigInt, 8, roomInfo.RoomDetailID);
            pList.addParameter("@HouseType", SqlDbType.VarChar, 2, roomInfo.HouseType);
            pList.addParameter("@OwnerType", SqlDbType.VarChar, 2, roomInfo.OwnerType);
            pList.addParameter("@HelpInput", SqlDbType.VarChar, 50, roomInfo.HelpInput);
            pList.addParameter("@RoomStatus", SqlDbType.Char, 10, roomInfo.RoomStatus);
            pList.addParameter("@ChargeArea", SqlDbType.Decimal, 9, roomInfo.ChargeArea);
            pList.addParameter("@FloorSpace", SqlDbType.Decimal, 9, roomInfo.FloorSpace);
            pList.addParameter("@HouseKind", SqlDbType.VarChar, 2, roomInfo.HouseKind);
            pList.addParameter("@PrecinctID", SqlDbType.BigInt, 8, roomInfo.PrecinctID);
            // Dates are bound exactly as they are here, so an entity whose dates were never set
            // sends DateTime's default value; InsertUpdate leaves such dates out instead.
            pList.addParameter("@DoupBeginDate", SqlDbType.DateTime, 8, roomInfo.DoupBeginDate);
            pList.addParameter("@DoupEndDate", SqlDbType.DateTime, 8, roomInfo.DoupEndDate);
            pList.addParameter("@ChargeAreaSecond", SqlDbType.Decimal, 9, roomInfo.ChargeAreaSecond);
            pList.addParameter("@RentStatus", SqlDbType.Int, 4, roomInfo.RentStatus);
            pList.addParameter("@HouseStatus", SqlDbType.Char, 10, roomInfo.HouseStatus);
            pList.addParameter("@BuildingArea", SqlDbType.Decimal, 9, roomInfo.BuildingArea);
            pList.addParameter("@HousePrice", SqlDbType.Decimal, 9, roomInfo.HousePrice);
            pList.addParameter("@GardenArea", SqlDbType.Decimal, 9, roomInfo.GardenArea);
            pList.addParameter("@GardenPrice", SqlDbType.Decimal, 9, roomInfo.GardenPrice);
            pList.addParameter("@TotalSum", SqlDbType.Decimal, 9, roomInfo.TotalSum);
            pList.addParameter("@ApportionArea", SqlDbType.Decimal, 9, roomInfo.ApportionArea);
            pList.addParameter("@SalesArea", SqlDbType.Decimal, 9, roomInfo.SalesArea);
            pList.addParameter("@PriceSchemeID", SqlDbType.BigInt, 8, roomInfo.PriceSchemeID);
            pList.addParameter("@BasementArea", SqlDbType.Decimal, 9, roomInfo.BasementArea);
            pList.addParameter("@GiftArea", SqlDbType.Decimal, 9, roomInfo.GiftArea);
            pList.addParameter("@StatsArea", SqlDbType.Decimal, 9, roomInfo.StatsArea);

            
            StringBuilder strSql = new StringBuilder();
            // The column list must match the VALUES list below one for one. Parameters are matched
            // by name, so the order of the addParameter calls above does not matter.
            strSql.AppendLine("Insert into  CRM_RoomInfo(HouseID,BelongFloor,RoomDetailID,HouseType,OwnerType,HelpInput,RoomStatus,ChargeArea,FloorSpace," +
                "HouseKind,PrecinctID,DoupBeginDate,DoupEndDate,ChargeAreaSecond,RentStatus,HouseStatus,BuildingArea,HousePrice,GardenArea,GardenPrice," +
                "TotalSum,ApportionArea,SalesArea,PriceSchemeID,BasementArea,GiftArea,StatsArea)");
            strSql.AppendLine("     values(@HouseID,@BelongFloor,@RoomDetailID,@HouseType,@OwnerType,@HelpInput,@RoomStatus,@ChargeArea,@FloorSpace,@HouseKind," +
                     "@PrecinctID,@DoupBeginDate,@DoupEndDate,@ChargeAreaSecond,@RentStatus,@HouseStatus,@BuildingArea,@HousePrice,@GardenArea,@GardenPrice," +
                    "@TotalSum,@ApportionArea,@SalesArea,@PriceSchemeID,@BasementArea,@GiftArea,@StatsArea)");
            // Runs in the same batch and scope as the INSERT, so it returns the identity produced
            // by this statement and not one produced by a trigger.
            strSql.AppendLine("select SCOPE_IDENTITY()");

            DataTable dt = new DataTable();
            ReturnCode code = DataSource.Query(strSql.ToString(), pList, dt);
            // If the batch returns no row, id is set to 0, while code still carries whatever
            // status Query reported.
            if (dt.Rows.Count > 0)
            {
                id = PublicFuction.CNullToInt64(dt.Rows[0][0]);
            }
            else
            {
                id = 0;
            }


            return code;
        }

        /// <summary>
        /// 更新数据
        /// </summary>
        public ReturnCode Update(RoomInfoEntity roomInfo)
        {
            // Overwrites every column of the row whose ID equals roomInfo.ID. Fields the caller
            // left at their defaults are written as those defaults, not skipped. A non-matching ID
            // updates nothing, and the returned code comes straight from Execute.
            ParameterList pList = new ParameterList();

     
            pList.addParameter("@ID", SqlDbType.BigInt, 8, roomInfo.ID);
            pList.addParameter("@HouseID", SqlDbType.BigInt, 8, roomInfo.HouseID);
            pList.addParameter("@BelongFloor", SqlDbType.VarChar, 3, roomInfo.BelongFloor);
            pList.addParameter("@RoomDetailID", SqlDbType.BigInt, 8, roomInfo.RoomDetailID);
            pList.addParameter("@HouseType", SqlDbType.VarChar, 2, roomInfo.HouseType);
            pList.addParameter("@OwnerType", SqlDbType.VarChar, 2, roomInfo.OwnerType);
            pList.addParameter("@HelpInput", SqlDbType.VarChar, 50, roomInfo.HelpInput);
            pList.addParameter("@RoomStatus", SqlDbType.Char, 10, roomInfo.RoomStatus);
            pList.addParameter("@ChargeArea", SqlDbType.Decimal, 9, roomInfo.ChargeArea);
            pList.addParameter("@FloorSpace", SqlDbType.Decimal, 9, roomInfo.FloorSpace);
            pList.addParameter("@HouseKind", SqlDbType.VarChar, 2, roomInfo.HouseKind);
            pList.addParameter("@PrecinctID", SqlDbType.BigInt, 8, roomInfo.PrecinctID);
            pList.addParameter("@DoupBeginDate", SqlDbType.DateTime, 8, roomInfo.DoupBeginDate);
            pList.addParameter("@DoupEndDate", SqlDbType.DateTime, 8, roomInfo.DoupEndDate);
            pList.addParameter("@ChargeAreaSecond", SqlDbType.Decimal, 9, roomInfo.ChargeAreaSecond);
            pList.addParameter("@RentStatus", SqlDbType.Int, 4, roomInfo.RentStatus);
            pList.addParameter("@HouseStatus", SqlDbType.Char, 10, roomInfo.HouseStatus);
            pList.addParameter("@BuildingArea", SqlDbType.Decimal, 9, roomInfo.BuildingArea);
            pList.addParameter("@HousePrice", SqlDbType.Decimal, 9, roomInfo.HousePrice);
            pList.addParameter("@GardenArea", SqlDbType.Decimal, 9, roomInfo.GardenArea);
            pList.addParameter("@GardenPrice", SqlDbType.Decimal, 9, roomInfo.GardenPrice);
            pList.addParameter("@TotalSum", SqlDbType.Decimal, 9, roomInfo.TotalSum);
            pList.addParameter("@ApportionArea", SqlDbType.Decimal, 9, roomInfo.ApportionArea);
            pList.addParameter("@SalesArea", SqlDbType.Decimal, 9, roomInfo.SalesArea);
            pList.addParameter("@PriceSchemeID", SqlDbType.BigInt, 8, roomInfo.PriceSchemeID);
            pList.addParameter("@BasementArea", SqlDbType.Decimal, 9, roomInfo.BasementArea);
            pList.addParameter("@GiftArea", SqlDbType.Decimal, 9, roomInfo.GiftArea);
            pList.addParameter("@StatsArea", SqlDbType.Decimal, 9, roomInfo.StatsArea);

            
            StringBuilder strSql = new StringBuilder();

            strSql.AppendLine("Update CRM_RoomInfo set HouseID=@HouseID,BelongFloor=@BelongFloor,RoomDetailID=@RoomDetailID,HouseType=@HouseType,OwnerType=@OwnerType,HelpInput=@HelpInput,RoomStatus=@RoomStatus,"
                                + "ChargeArea=@ChargeArea,FloorSpace=@FloorSpace,HouseKind=@HouseKind,PrecinctID=@PrecinctID,DoupBeginDate=@DoupBeginDate,DoupEndDate=@DoupEndDate,ChargeAreaSecond=@ChargeAreaSecond,"
                                + "RentStatus=@RentStatus,HouseStatus=@HouseStatus,BuildingArea=@BuildingArea,HousePrice=@HousePrice,GardenArea=@GardenArea,GardenPrice=@GardenPrice,TotalSum=@TotalSum,ApportionArea=@ApportionArea,"
                                + "SalesArea=@SalesArea,PriceSchemeID=@PriceSchemeID,BasementArea=@BasementArea,GiftArea=@GiftArea,StatsArea=@StatsArea");
 
            // The AppendLine above ends the SET list with a line break, which keeps the WHERE
            // keyword apart from the last assignment.
            strSql.AppendLine("where ID=@ID");

            ReturnCode code = DataSource.Execute(strSql.ToString(), pList);
            return code;

        }

        /// <summary>
        /// 删除数据
        /// </summary>
        public ReturnCode Delete(string ids)
        {
            // Accepts a comma-separated list of IDs. For "3, x,5,," ToIdList yields "3,5" and the
            // statement becomes a delete with in(3,5). When no part survives, a fresh ReturnCode
            // is returned and nothing reaches the database.
            ReturnCode code=new ReturnCode();
            string idList = ToIdList(ids);
            if (idList.Length == 0)
            {
                return code;
            }
            // Every item in idList was rebuilt by ToString from a parsed long, so the IN list
            // holds only numbers separated by commas.
            code = DataSource.Execute("Delete from CRM_RoomInfo where id in(" + idList + ")", null);
            return code;
        }

        /// <summary>
        /// A null input is treated as empty. Each part is trimmed, parsed and written back, which
        /// normalises it, so " +007" becomes "7"; duplicates are kept. Input with no valid part
        /// yields an empty string, which Delete checks before running anything.
        /// </summary>
        private static string ToIdList(string ids)
        {
            List<string> list = new List<string>();
            foreach (string part in (ids ?? string.Empty).Split(','))
            {
                long value;
                if (long.TryParse(part.Trim(), out value))
                {
                    list.Add(value.ToString());
                }
            }
            return string.Join(",", list.ToArray());
        }

        /// <summary>
        /// 删除数据
        /// </summary>
        public ReturnCode Delete(long id)
        {
            // Reuses the string overload, so a single ID takes the same parse and IN-list path;
            // zero or a negative ID still produces a statement.
            return Delete(id.ToString());
        }

        /// <summary>
        /// 获取实体
        /// </summary>
        public RoomInfoEntity GetEntity(long id)
        {
            // Expects the ID to exist. When no row matches, reading Rows[0] throws instead of
            // returning null, unlike GetEntityByHouseID.
            DataTable dt = Get(id);
            RoomInfoEntity obj = ConvertEntity(dt.Rows[0]);
            return obj;
        }

        /// <summary>
        /// Returns an entity only when exactly one row has this HouseID; zero rows and several rows
        /// both give null. WITH(NOLOCK) reads without shared locks, so uncommitted changes from
        /// other transactions can be seen.
        /// </summary>
        public RoomInfoEntity GetEntityByHouseID(long houseid)
        {
            string sql = "select * from CRM_RoomInfo WITH(NOLOCK) where HouseID= " + houseid;
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);

            if (dt.Rows.Count == 1)
            {
                return ConvertEntity(dt.Rows[0]);
            }
            return null;
        }
      


        /// <summary>
        /// 分页查询
        /// </summary>
        public List<RoomInfoEntity> GetListByQuery(int pageSize, int currentPage, string condition, string orderby, out int totalCount)
        {
            // currentPage is zero-based. totalCount counts every row matching condition, not just
            // this page. ConvertEntity reads columns by name, so the extra rowIndex column on each
            // page row is ignored.
            DataTable dt = GetByQuery(pageSize, currentPage, condition, orderby, out totalCount);

            List<RoomInfoEntity> list = new List<RoomInfoEntity>();
            RoomInfoEntity infoT;
            foreach (DataRow dr in dt.Rows)
            {
                infoT = ConvertEntity(dr);
                list.Add(infoT);
            }
            return list;
        }
                                 
        /// <summary>
        /// 将数据表集合转换为实体对象
        /// </summary>
        /// <param name="dr">数据行</param>
        private RoomInfoEntity ConvertEntity(DataRow dr)
        {
            // A DBNull turns into an empty string through ToString. For numeric and date columns
            // the field then keeps whatever value a new RoomInfoEntity has; string columns simply
            // become empty strings. Non-empty values are parsed back from their text under the
            // current culture, so each value's ToString output must be readable by the matching
            // Parse.
            RoomInfoEntity info = new RoomInfoEntity();
			// Every column named in this method must exist in the row's table, because the DataRow
			// indexer throws for an unknown name. The callers feed it rows selected with a.* or *
			// from CRM_RoomInfo.
			if(dr["ID"].ToString()!="")
			{
				info.ID = long.Parse(dr["ID"].ToString());
			}
			if(dr["HouseID"].ToString()!="")
			{
				info.HouseID = long.Parse(dr["HouseID"].ToString());
			}
			info.BelongFloor = dr["BelongFloor"].ToString();
			if(dr["RoomDetailID"].ToString()!="")
			{
				info.RoomDetailID = long.Parse(dr["RoomDetailID"].ToString());
			}
			info.HouseType = dr["HouseType"].ToString();
			info.OwnerType = dr["OwnerType"].ToString();
			info.HelpInput = dr["HelpInput"].ToString();
			info.RoomStatus = dr["RoomStatus"].ToString();
			if(dr["ChargeArea"].ToString()!="")
			{
				info.ChargeArea = decimal.Parse(dr["ChargeArea"].ToString());
			}
			if(dr["FloorSpace"].ToString()!="")
			{
				info.FloorSpace = decimal.Parse(dr["FloorSpace"].ToString());
			}
			info.HouseKind = dr["HouseKind"].ToString();
			if(dr["PrecinctID"].ToString()!="")
			{
				info.PrecinctID = long.Parse(dr["PrecinctID"].ToString());
			}
			if(dr["DoupBeginDate"].ToString()!="")
			{
				info.DoupBeginDate = DateTime.Parse(dr["DoupBeginDate"].ToString());
			}
			if(dr["DoupEndDate"].ToString()!="")
			{
				info.DoupEndDate = DateTime.Parse(dr["DoupEndDate"].ToString());
			}
			if(dr["ChargeAreaSecond"].ToString()!="")
			{
				info.ChargeAreaSecond = decimal.Parse(dr["ChargeAreaSecond"].ToString());
			}
			if(dr["RentStatus"].ToString()!="")
			{
				info.RentStatus = int.Parse(dr["RentStatus"].ToString());
			}
			info.HouseStatus = dr["HouseStatus"].ToString();
			if(dr["BuildingArea"].ToString()!="")
			{
				info.BuildingArea = decimal.Parse(dr["BuildingArea"].ToString());
			}
			if(dr["HousePrice"].ToString()!="")
			{
				info.HousePrice = decimal.Parse(dr["HousePrice"].ToString());
			}
			if(dr["GardenArea"].ToString()!="")
			{
				info.GardenArea = decimal.Parse(dr["GardenArea"].ToString());
			}
			if(dr["GardenPrice"].ToString()!="")
			{
				info.GardenPrice = decimal.Parse(dr["GardenPrice"].ToString());
			}
			if(dr["TotalSum"].ToString()!="")
			{
				info.TotalSum = decimal.Parse(dr["TotalSum"].ToString());
			}
			if(dr["ApportionArea"].ToString()!="")
			{
				info.ApportionArea = decimal.Parse(dr["ApportionArea"].ToString());
			}
			if(dr["SalesArea"].ToString()!="")
			{
				info.SalesArea = decimal.Parse(dr["SalesArea"].ToString());
			}
			if(dr["PriceSchemeID"].ToString()!="")
			{
				info.PriceSchemeID = long.Parse(dr["PriceSchemeID"].ToString());
			}
			if(dr["BasementArea"].ToString()!="")
			{
				info.BasementArea = decimal.Parse(dr["BasementArea"].ToString());
			}
			if(dr["GiftArea"].ToString()!="")
			{
				info.GiftArea = decimal.Parse(dr["GiftArea"].ToString());
			}
            if (dr["StatsArea"]!=null && dr["StatsArea"].ToString() != "")
            {
                info.StatsArea = decimal.Parse(dr["StatsArea"].ToString());
            }

            return info;
        }

      
        #region 公共方法
        /// <summary>
        /// 获取实体
        /// </summary>
        private DataTable Get(long id)
        {
            // The long ID is written into the SQL text. The status from Query is not kept, so
            // callers see only the table.
            StringBuilder strSql = new StringBuilder();
            strSql.AppendLine("select a.* from CRM_RoomInfo a ");
            strSql.AppendLine("where a.Id=" + id);
            DataTable dt = new DataTable();
            DataSource.Query(strSql.ToString(), null, dt);
            return dt;
        }

        /// <summary>
        /// 分页查询
        /// </summary>
        private DataTable GetByQuery(int pageSize, int currentPage, string condition, string orderby,out int totalCount)
        {
            // With no sort given, rows are numbered by A.ID descending. condition is appended
            // after "where 1=1 ", so it must be empty or start with and, e.g. " and a.HouseID=5".
            // It refers to the table through alias a, and the same text is reused in the count
            // query.
            orderby = string.IsNullOrEmpty(orderby) ? "A.ID desc" : orderby;        
            StringBuilder strSql = new StringBuilder();
            strSql.AppendLine("select * from ");
            strSql.AppendLine("(");
            strSql.AppendLine("	    select row_number()over (order by "+orderby+") rowIndex,");
            strSql.AppendLine("         a.*");
            strSql.AppendLine("     from CRM_RoomInfo a");
            strSql.AppendLine("     where 1=1 " + condition);
            strSql.AppendLine(") mail");
            // currentPage is zero-based: pageSize 20 with currentPage 2 gives rowIndex between 41
            // and 60, and currentPage 0 gives 1 to 20. A pageSize of 0 gives between 1 and 0,
            // which selects nothing.
            strSql.AppendLine("where mail.rowIndex between " + (pageSize * currentPage + 1) + " and  " + pageSize * (currentPage + 1));
            strSql.AppendLine();

            //相应的总数
            strSql.AppendLine("select COUNT(*) from CRM_RoomInfo a");
            // The count query shares the batch, so the DataSet receives two tables: index 0 holds
            // the page and index 1 holds the single COUNT(*) cell that is read into totalCount.
            strSql.AppendLine("where 1=1 " + condition);

            DataSet ds = new DataSet();
            DataSource.Query(strSql.ToString(), ds);
            totalCount = PublicFuction.CNullToInt(ds.Tables[1].Rows[0][0]);
            return ds.Tables[0];
        }


        /// <summary>
        /// 分页查询
        /// </summary>
        private DataTable GetByQuery(int pageSize, int currentPage, string condition, string orderby)
        {
            // Same paging SQL as the overload above but without the count query, so the DataSet
            // holds one table.
            orderby = string.IsNullOrEmpty(orderby) ? "A.ID desc" : orderby;
            StringBuilder strSql = new StringBuilder();
            strSql.AppendLine("select * from ");
            strSql.AppendLine("(");
            strSql.AppendLine("	    select row_number()over (order by " + orderby + ") rowIndex,");
            strSql.AppendLine("         a.*");
            strSql.AppendLine("     from CRM_RoomInfo a");
            strSql.AppendLine("     where 1=1 " + condition);
            strSql.AppendLine(") mail");
            strSql.AppendLine("where mail.rowIndex between " + (pageSize * currentPage + 1) + " and  " + pageSize * (currentPage + 1));
            strSql.AppendLine();

            DataSet ds = new DataSet();
            DataSource.Query(strSql.ToString(), ds);
            return ds.Tables[0];
        }

        /// <summary>
        /// 总数
        /// </summary>
        /// <param name="condition"></param>
        private int GetByQueryCount(string condition)
        {
            // Runs only the count part of the paging query; condition follows the same rule of
            // being empty or starting with and.
            StringBuilder strSql = new StringBuilder();
            strSql.AppendLine("select COUNT(*) from CRM_RoomInfo a");
            strSql.AppendLine("where 1=1 " + condition);

            DataSet ds = new DataSet();
            DataSource.Query(strSql.ToString(), ds);
            return PublicFuction.CNullToInt(ds.Tables[0].Rows[0][0]);

        }
        #endregion


        /// <summary>
        /// Each key becomes a bracketed column name and each value a quoted literal. Both are
        /// appended in the same enumeration pass, so columns and values stay paired in whatever
        /// order the Hashtable yields them. Every value must be non-null, since ToString is called
        /// on it, and SQL Server converts the quoted text to each column's type.
        /// </summary>
        public ReturnCode Insert(System.Collections.Hashtable ht, out long id)
        {
            ///获取哈希表的key和val值
            System.Collections.IDictionaryEnumerator myEnumerator = ht.GetEnumerator();
            StringBuilder strSql = new StringBuilder();
            StringBuilder sql_2 = new StringBuilder();
            StringBuilder sql_3 = new StringBuilder();

            while (myEnumerator.MoveNext())
            {

                // After CStrToSqlStr, spaces are removed from the key and any ] is doubled before
                // it is wrapped in brackets. Each entry ends with a comma, which the Substring
                // calls below cut off.
                sql_2.Append("[" + PublicFuction.CStrToSqlStr(myEnumerator.Key.ToString()).Replace(" ", "").Replace("]", "]]") + "],");
                // Only a value whose text is exactly empty becomes Null here. A blank value such
                // as " " is not turned into Null, unlike in the Hashtable Update, which trims
                // before testing.
                if (!(myEnumerator.Value.ToString().Equals("")))
                {
                    sql_3.Append("'" + PublicFuction.CStrToSqlStr(myEnumerator.Value.ToString()) + "',");
                }
                else
                {
                    sql_3.Append("Null,");
                }
            } 
            ///添加insert into 
            if (sql_2.Length > 0)
            {
                strSql.AppendLine("Insert into CRM_RoomInfo ");
                strSql.AppendLine("(");
                // Substring removes the trailing comma from each list, e.g. "[A],[B]," becomes
                // "[A],[B]".
                strSql.AppendLine(sql_2.ToString().Substring(0, sql_2.ToString().Length - 1));
                strSql.AppendLine(")");
                strSql.AppendLine("values");
                strSql.AppendLine("(");

                strSql.AppendLine(sql_3.ToString().Substring(0, sql_3.ToString().Length - 1));
                strSql.AppendLine(")");
                strSql.AppendLine("select SCOPE_IDENTITY()");
            }

            DataTable dt = new DataTable();
            ReturnCode ret = DataSource.Query(strSql.ToString(), null, dt);
            // The first row is read without a row-count check, so this method expects the batch to
            // return the SCOPE_IDENTITY() row.
            id = PublicFuction.CNullToInt64(dt.Rows[0][0]); ;
            return ret;
        }

        /// <summary>
        /// Builds one SET assignment per Hashtable entry and limits the statement to the row with
        /// the given ID; the returned code comes from Execute.
        /// </summary>
        public ReturnCode Update(System.Collections.Hashtable ht, long id)
        {
            StringBuilder strSql = new StringBuilder();
            ///获取哈希表的key和val值
            System.Collections.IDictionaryEnumerator myEnumerator = ht.GetEnumerator();


            strSql.AppendLine("Update CRM_RoomInfo Set");
            // num only marks the first pass. It moves from 1 to 2 without writing a comma, and
            // every later entry is preceded by one, so three keys give A=..,B=..,C=..
            int num = 1;
            while (myEnumerator.MoveNext())
            {
                ///增减逗号
                if (num > 1)
                {
                    strSql.Append(",");
                }
                else
                {
                    num += 1;
                }
                // The key is used unchanged apart from doubling ]: unlike the Hashtable Insert,
                // spaces are not stripped and CStrToSqlStr is not applied.
                strSql.Append("[" + myEnumerator.Key.ToString().Replace("]", "]]") + "]=");

                // A value that is empty or only whitespace after Trim becomes Null. Otherwise the
                // untrimmed text is quoted with each ' doubled, so it's is written as 'it''s'.
                if (!(myEnumerator.Value.ToString().Trim().Equals("")))
                {
                    strSql.Append("'" + myEnumerator.Value.ToString().Replace("'", "''") + "'");
                }
                else
                {
                    strSql.Append("Null");
                }
            }

            string sql_3 = string.Empty;
            ///添加where id=...
            if (strSql.Length > 0)
            {
                // strSql already holds the Update ... Set line, so its length is above zero and
                // the WHERE clause is appended on every call.
                strSql.AppendLine(" where ID=" + id);
            }

            ReturnCode ret = DataSource.Execute(strSql.ToString(), null);
            return ret;
        }

        /// <summary>
        /// Returns whatever table the procedure fills. The procedure's ReturnCode is not passed
        /// back, so callers see only rows.
        /// </summary>
        public DataTable GetBatchUpdateSalesArea(long houseID,long userID)
        {
            ParameterList pList = new ParameterList();
            pList.addParameter("@HouseID", SqlDbType.BigInt, 8, houseID);
            pList.addParameter("@UserID", SqlDbType.BigInt, 8, userID);

            DataTable dt = new DataTable();
            ReturnCode code = DataSource.RunProc("House_House_GetBatchUpdateSalesArea", pList, dt);

            return dt;
        }

        /// <summary>
        /// saveStr is bound as NVarChar with size -1, the max length, so long batch strings are not
        /// capped at 4000 characters. When the procedure reports -100, the message in the first
        /// cell of its result replaces Summary; that path expects at least one row.
        /// </summary>
        public ReturnCode SaveBatchUpdateSalesArea(long houseID, long userID, string saveStr)
        {
            ParameterList pList = new ParameterList();
            pList.addParameter("@HouseID", SqlDbType.BigInt, 8, houseID);
            pList.addParameter("@UserID", SqlDbType.BigInt, 8, userID);
            pList.addParameter("@SaveStr", SqlDbType.NVarChar, -1, saveStr);
            DataTable dt = new DataTable();
            ReturnCode code = DataSource.RunProc("House_House_SaveBatchUpdateSalesArea", pList, dt);
            if (code.Code == -100 && dt != null)
            {
                code.Summary = PublicFuction.CNullToStr(dt.Rows[0][0]);
            }

            return code;
        }
   
        /// <summary>
        /// Same shape as GetBatchUpdateSalesArea, but calls the short-name procedure.
        /// </summary>
        public DataTable GetBatchUpdateHouseShortName(long houseID, long userID)
        {
            ParameterList pList = new ParameterList();
            pList.addParameter("@HouseID", SqlDbType.BigInt, 8, houseID);
            pList.addParameter("@UserID", SqlDbType.BigInt, 8, userID);

            DataTable dt = new DataTable();
            ReturnCode code = DataSource.RunProc("House_House_GetBatchUpdateHouseShortName", pList, dt);

            return dt;
        }

        /// <summary>
        /// Mirrors SaveBatchUpdateSalesArea, including replacing Summary with the first result cell
        /// when the code is -100.
        /// </summary>
        public ReturnCode SaveBatchUpdateHouseShortName(long houseID, long userID, string saveStr)
        {
            ParameterList pList = new ParameterList();
            pList.addParameter("@HouseID", SqlDbType.BigInt, 8, houseID);
            pList.addParameter("@UserID", SqlDbType.BigInt, 8, userID);
            pList.addParameter("@SaveStr", SqlDbType.NVarChar, -1, saveStr);
            DataTable dt = new DataTable();
            ReturnCode code = DataSource.RunProc("House_House_SaveBatchUpdateHouseShortName", pList, dt);
            if (code.Code == -100 && dt != null)
            {
                code.Summary = PublicFuction.CNullToStr(dt.Rows[0][0]);
            }

            return code;
        }

        /// <summary>
        /// Passes the whole entity to House_House_RoomInfoUpdateInsert together with the operator's
        /// user ID and the two pre-sale prices, which the plain Insert and Update never bind. The
        /// caller gets the procedure's ReturnCode unchanged.
        /// </summary>
        public ReturnCode InsertUpdate(RoomInfoEntity roomInfo, long userID)
        {
            ParameterList pList = new ParameterList();

            //修改
            pList.addParameter("@ID", SqlDbType.BigInt, 8, roomInfo.ID);
            pList.addParameter("@HouseID", SqlDbType.BigInt, 8, roomInfo.HouseID);
            pList.addParameter("@BelongFloor", SqlDbType.VarChar, 3, roomInfo.BelongFloor);
            pList.addParameter("@RoomDetailID", SqlDbType.BigInt, 8, roomInfo.RoomDetailID);
            pList.addParameter("@HouseType", SqlDbType.VarChar, 2, roomInfo.HouseType);
            pList.addParameter("@OwnerType", SqlDbType.VarChar, 2, roomInfo.OwnerType);
            pList.addParameter("@HelpInput", SqlDbType.VarChar, 50, roomInfo.HelpInput);
            pList.addParameter("@RoomStatus", SqlDbType.Char, 10, roomInfo.RoomStatus);
            pList.addParameter("@ChargeArea", SqlDbType.Decimal, 9, roomInfo.ChargeArea);
            pList.addParameter("@FloorSpace", SqlDbType.Decimal, 9, roomInfo.FloorSpace);
            pList.addParameter("@HouseKind", SqlDbType.VarChar, 2, roomInfo.HouseKind);
            pList.addParameter("@PrecinctID", SqlDbType.BigInt, 8, roomInfo.PrecinctID);
            
            //为提高存储过程效率，不传NUll
            DateTime dt = new DateTime();
            // A date equal to new DateTime(), DateTime's default value, counts as unset, and its
            // parameter is left out so the procedure receives no value for it. Any other date is
            // bound normally.
            if (roomInfo.DoupBeginDate != dt)
            {
                pList.addParameter("@DoupBeginDate", SqlDbType.DateTime, 8, roomInfo.DoupBeginDate);
            }
            if (roomInfo.DoupEndDate != dt)
            {
                pList.addParameter("@DoupEndDate", SqlDbType.DateTime, 8, roomInfo.DoupEndDate);
            }

            pList.addParameter("@ChargeAreaSecond", SqlDbType.Decimal, 9, roomInfo.ChargeAreaSecond);
            pList.addParameter("@RentStatus", SqlDbType.Int, 4, roomInfo.RentStatus);
            pList.addParameter("@HouseStatus", SqlDbType.Char, 10, roomInfo.HouseStatus);
            pList.addParameter("@BuildingArea", SqlDbType.Decimal, 9, roomInfo.BuildingArea);
            pList.addParameter("@HousePrice", SqlDbType.Decimal, 9, roomInfo.HousePrice);
            pList.addParameter("@GardenArea", SqlDbType.Decimal, 9, roomInfo.GardenArea);
            pList.addParameter("@GardenPrice", SqlDbType.Decimal, 9, roomInfo.GardenPrice);
            pList.addParameter("@TotalSum", SqlDbType.Decimal, 9, roomInfo.TotalSum);
            pList.addParameter("@ApportionArea", SqlDbType.Decimal, 9, roomInfo.ApportionArea);
            pList.addParameter("@SalesArea", SqlDbType.Decimal, 9, roomInfo.SalesArea);
            pList.addParameter("@PriceSchemeID", SqlDbType.BigInt, 8, roomInfo.PriceSchemeID);
            pList.addParameter("@BasementArea", SqlDbType.Decimal, 9, roomInfo.BasementArea);
            pList.addParameter("@GiftArea", SqlDbType.Decimal, 9, roomInfo.GiftArea);
            pList.addParameter("@StatsArea", SqlDbType.Decimal, 9, roomInfo.StatsArea);
            //操作人
            pList.addParameter("@UserID", SqlDbType.BigInt, 8, userID);

            pList.addParameter("@PreSalePrice", SqlDbType.Decimal, 9, roomInfo.PreSalePrice);
            pList.addParameter("@PreSaleTotalPrice", SqlDbType.Decimal, 9, roomInfo.PreSaleTotalPrice);

            return DataSource.RunProc("House_House_RoomInfoUpdateInsert", pList);
        }


        /// <summary>
        /// 记录MQ发送状态的结果
        /// </summary>
        /// <param name="HouseID"></param>
        /// <param name="msgId"></param>
        /// <param name="setMessage"></param>
        /// <param name="DBID"></param>
        /// <param name="IsSend"></param>
        public void SetMq(int HouseID, string msgId, string setMessage, long DBID,int IsSend)
        {
            // Stores one message in Wygl_MqJsonSend with a send status. IsSend is forced to 2 when
            // HouseID is 0 or when the JSON holds an empty "masterDataId" or "custId" value; that
            // is the status OnTimeMq scans for and later fills. Other rows keep the status the
            // caller passed. Unless HouseID is 0, setMessage must not be null, since Contains is
            // called on it.
            if (HouseID == 0 || setMessage.Contains("\"masterDataId\":\"\"") || setMessage.Contains("\"custId\":\"\""))
            {
                IsSend = 2;
            }

            StringBuilder strSql = new StringBuilder();

            // UserID is taken from SystemUsers.UserID rather than from a parameter. HouseID,
            // IsSend and DBID are written into the text as numbers, while msgId and Json are bound
            // as NVarChar of max size.
            strSql.AppendLine("insert into Wygl_MqJsonSend(msgId,UserID,HouseID,IsSend,Json,DBID) values (@msgId," +SystemUsers.UserID + "," + HouseID  + "," + IsSend +",@Json," + DBID + ")  ");
            ParameterList pList = new ParameterList();
            pList.addParameter("@msgId", SqlDbType.NVarChar, -1, msgId);
            pList.addParameter("@Json", SqlDbType.NVarChar, -1, setMessage);
            DataSource.Execute(strSql.ToString(), pList);
        }
        /// <summary>
        /// 记录MQ发送状态的结果
        /// </summary>
        /// <param name="HouseID"></param>
        /// <param name="msgId"></param>
        /// <param name="setMessage"></param>
        /// <param name="DBID"></param>
        /// <param name="IsSend"></param>
        /// <param name="CustomerID"></param>
        public void SetMq(int HouseID, string msgId, string setMessage, long DBID,int IsSend,string CustomerID)
        {
            // Same as the overload above, plus CustomerID. OnTimeMq later reads that column: the
            // text "0" there means no customer, and only the house placeholder is filled.
            if (HouseID == 0 || setMessage.Contains("\"masterDataId\":\"\"") || setMessage.Contains("\"custId\":\"\""))
            {
                IsSend = 2;
            }

            StringBuilder strSql = new StringBuilder();

            strSql.AppendLine("insert into Wygl_MqJsonSend(msgId,UserID,HouseID,IsSend,Json,DBID,CustomerID) values (@msgId," + SystemUsers.UserID + "," + HouseID + "," + IsSend + ",@Json," + DBID + ",@CustomerID)  ");
            ParameterList pList = new ParameterList();
            pList.addParameter("@msgId", SqlDbType.NVarChar, -1, msgId);
            pList.addParameter("@Json", SqlDbType.NVarChar, -1, setMessage);
            pList.addParameter("@CustomerID", SqlDbType.VarChar, -1, CustomerID);
            DataSource.Execute(strSql.ToString(), pList);
        }
        /// <summary>
        /// 更新字段OrderID
        /// </summary>
        /// <param name="houseID"></param>
        public ReturnCode UpdateOrderID(long houseID)
        {
            // Hands the house ID to Crm_houseInfo_UpdateOrderID and returns its code unchanged.
            ParameterList pList = new ParameterList();
            pList.addParameter("@HouseID", SqlDbType.BigInt, 8, houseID);
            ReturnCode rc = DataSource.RunProc("Crm_houseInfo_UpdateOrderID", pList);
            return rc;
        }

        /// <summary>
        /// Returns the procedure's table for the house; the procedure's ReturnCode is discarded.
        /// </summary>
        public DataTable SalesRelationHouseGet(long houseID)
        {
            ParameterList pList = new ParameterList();
            pList.addParameter("@HouseID", SqlDbType.BigInt, 8, houseID);

            DataTable dt = new DataTable();
           ReturnCode code = DataSource.RunProc("CRM_RoomInfo_SalesRelationHouseGet", pList, dt);

            return dt;
        }
              
        /// <summary>
        /// Turns the procedure's known rejection codes into user messages. -9010: the main
        /// property's sale status is neither not-yet-for-sale nor unsold. -9020: its sale status
        /// differs from the main property's. -9030: their projects differ. -9040: the property is
        /// already bound. Any other code, success included, is returned unchanged.
        /// </summary>
        public ReturnCode SalesRelationHouseValidte(long newMainHouseID, long orgMainhouseID, long houseID)
        {
            ParameterList pList = new ParameterList();
            pList.addParameter("@NewMainHouseID", SqlDbType.BigInt, 8, newMainHouseID);
            pList.addParameter("@OrgMainhouseID", SqlDbType.BigInt, 8, orgMainhouseID);
            pList.addParameter("@HouseID", SqlDbType.BigInt, 8, houseID);

            ReturnCode rc = DataSource.RunProc("CRM_RoomInfo_SalesRelationHouseValidte", pList);

            if (rc.Code == -9010)
                rc.Summary = "仅当主房产的销售状态为[暂不可售]或[未售]，才允许绑定房产";
            else if (rc.Code == -9020)
                rc.Summary = "与主房产销售状态不一致，不允许绑定房产";
            else if (rc.Code == -9030)
                rc.Summary = "与主房产所在项目不一致，不允许绑定房产";
            else if (rc.Code == -9040)
                rc.Summary = "该房产已经绑定，不允许多次绑定";

            return rc; 
        }

        /// <summary>
        /// Uses the same code mapping as SalesRelationHouseValidte except for -9010, which here
        /// means a binding needs two or more properties. saveStr is declared as NVarChar 4000
        /// rather than the max size used by the batch save methods.
        /// </summary>
        public ReturnCode SalesRelationHouseSave(long newMainHouseID, long orgMainhouseID, string saveStr)
        {
            ParameterList pList = new ParameterList();
            pList.addParameter("@newMainHouseID", SqlDbType.BigInt, 8, newMainHouseID);
            pList.addParameter("@orgMainhouseID", SqlDbType.BigInt, 8, orgMainhouseID);
            pList.addParameter("@SaveStr", SqlDbType.NVarChar, 4000, saveStr);


            ReturnCode rc = DataSource.RunProc("CRM_RoomInfo_SalesRelationHouseSave", pList);

            if (rc.Code == -9010)
                rc.Summary = "绑定房产必须有两套或两套以上房产";
            else if (rc.Code == -9020)
                rc.Summary = "与主房产销售状态不一致，不允许绑定房产";
            else if (rc.Code == -9030)
                rc.Summary = "与主房产所在项目不一致，不允许绑定房产";
            else if (rc.Code == -9040)
                rc.Summary = "该房产已经绑定，不允许多次绑定";

            return rc;
        }

        /// <summary>
        /// 房产关联
        /// </summary>
        /// <param name="houseID"></param>
        /// <param name="relationhouseID"></param>
        public ReturnCode SetHouseRelation(long houseID, long relationhouseID, out long relationID)
        {
            // relationID starts at 0 and keeps that value when the batch returns no row; code is
            // then whatever Query returned.
            relationID = 0;

            StringBuilder strSql = new StringBuilder();
            // The batch refuses the link when relationhouseID is already a sub house under a
            // different main house, or is itself a main house, and signals this by selecting -100.
            // Otherwise it inserts houseID as main and relationhouseID as sub and selects the new
            // identity. The check and the insert travel in one batch.
            strSql.AppendLine("IF EXISTS(SELECT 1 FROM CRM_HouseInfo_Relation WITH(NOLOCK) WHERE (SubHouseID=@RelationhouseID AND MainHouseID != @HouseID) OR MainHouseID=@RelationhouseID)");
            strSql.AppendLine("BEGIN");
            strSql.AppendLine("     SELECT -100");
            strSql.AppendLine("END");
            strSql.AppendLine("ELSE");
            strSql.AppendLine("BEGIN");
                strSql.AppendLine("     INSERT INTO CRM_HouseInfo_Relation(MainHouseID,SubHouseID)");

            strSql.AppendLine("     Select @HouseID,@RelationhouseID ");
            strSql.AppendLine("     SELECT SCOPE_IDENTITY()");

            strSql.AppendLine("END");

            ParameterList pList = new ParameterList();
            pList.addParameter("@HouseID", SqlDbType.BigInt, 0, houseID);
            pList.addParameter("@RelationhouseID", SqlDbType.BigInt, 0, relationhouseID);
            
            DataTable dt = new DataTable();
            ReturnCode code = DataSource.Query(strSql.ToString(), pList, dt);
            if (dt != null)
            {
                if (dt.Rows.Count > 0)
                {
                    relationID = PublicFuction.CNullToInt64(dt.Rows[0][0]);
                    // A negative value marks the -100 branch: Code becomes -100 with a message
                    // that the room is already linked to another. Otherwise Code is set to 100 and
                    // the new relation ID is put into Summary as text.
                    if (relationID < 0)
                    {
                        code.Code = -100;
                        code.Summary = "该房号已关联了其他房号!";
                    }
                    else
                    {
                        code.Code = 100;
                        code.Summary = relationID.ToString();
                    }
                }
            }

            return code;
        }

        /// <summary>
        /// 删除房产关联
        /// </summary>
        /// <param name="relationID"></param>
        public ReturnCode DeleteHouseRelation(long relationID)
        {
            // Removes one link by its own relation ID, which is the RelationID column returned by
            // GetHouseRelation, not a house ID.
            StringBuilder strSql = new StringBuilder();
            strSql.AppendLine("DELETE FROM CRM_HouseInfo_Relation WHERE ID = @RelationID");

            ParameterList pList = new ParameterList();
            pList.addParameter("@RelationID", SqlDbType.BigInt, 0, relationID);

            return DataSource.Execute(strSql.ToString(), pList);
        }

        /// <summary>
        /// 房产关联
        /// </summary>
        /// <param name="houseID"></param>
        public DataTable GetHouseRelation(long houseID)
        {
            // Lists links from both sides of houseID. Rows where it is the main house return the
            // sub house with Relation 0; rows where it is the sub house return the main house with
            // Relation 1. Null or zero SubHouseID rows are excluded on the main side. LEFT JOIN
            // keeps a link whose other house has no CRM_HouseInfo row, with HouseName null, and
            // the union is ordered by the other house's OrderStr.
            StringBuilder strSql = new StringBuilder();
            strSql.AppendLine("SELECT d.RelationID,d.HouseID,d.HouseName,d.Relation FROM(");
            strSql.AppendLine("SELECT a.ID AS RelationID,a.SubHouseID AS HouseID,b.HouseName,0 AS Relation,b.OrderStr");
            strSql.AppendLine("FROM CRM_HouseInfo_Relation a WITH(NOLOCK) ");
            strSql.AppendLine("LEFT JOIN dbo.CRM_HouseInfo b WITH(NOLOCK) ON a.SubHouseID=b.ID");
            strSql.AppendLine("WHERE ISNULL(a.SubHouseID,0)>0 AND a.MainHouseID=@HouseID");
            strSql.AppendLine("UNION ALL");
            strSql.AppendLine("SELECT a.ID AS RelationID,a.MainHouseID AS HouseID,b.HouseName,1 AS Relation,b.OrderStr");
            strSql.AppendLine("FROM CRM_HouseInfo_Relation a WITH(NOLOCK) ");
            strSql.AppendLine("LEFT JOIN dbo.CRM_HouseInfo b WITH(NOLOCK) ON a.MainHouseID=b.ID");
            strSql.AppendLine("WHERE a.SubHouseID=@HouseID");
            strSql.AppendLine(") d ORDER BY d.OrderStr");
            
            ParameterList pList = new ParameterList();
            pList.addParameter("@HouseID", SqlDbType.BigInt, 0, houseID);

            DataTable dt = new DataTable();
            DataSource.Query(strSql.ToString(), pList, dt);

            return dt;
        }

        /// <summary>
        /// 根据DBID获取分库连接字符串
        /// </summary>
        private string SubConnStringRouteByDBID(long DBID)
        {
            // Looks up the sub database connection string for DBID, using the database named by
            // the decrypted ConnectionString app setting. Returns an empty string when no row
            // matches. DBID is a long bound as SqlDbType.Int, so its value has to fit in an int.
            string connStr = PublicFuction.Decrypt(ConfigurationSettings.AppSettings["ConnectionString"].ToString());
            SqlConnection conn = new SqlConnection(connStr);

            string connectStr = "";
            
            string sql = "SELECT ConnString FROM Wygl_System_SubConnConfig WHERE DBID=@DBID";

            ParameterList pList = new ParameterList();
            pList.addParameter("@DBID", SqlDbType.Int, 0, DBID);

            DataTable dt = new DataTable();
            DataSource.Query(conn, sql, pList, dt);

            if (dt != null && dt.Rows.Count > 0)
            {
                connectStr = PublicFuction.CNullToStr(dt.Rows[0]["ConnString"]);
            }

            return connectStr;
        }

        /// <summary>
        /// 扫描待发送给MQ的数据
        /// </summary>
        public void OnTimeMq()
        {
           
            // Works through every DBAccess entry with DBAccessID above 1, each over its own
            // decrypted connection string; entries with ID 1 or lower have their string decrypted
            // but are otherwise skipped.
            DBAccess[] dbAccess = new DBAccessPageUrl().GetDBAccessAll();
            string connectStr = string.Empty;
            foreach (DBAccess access in dbAccess)
            {
                //获取对应的分库
                connectStr = PublicFuction.Decrypt(access.ConnStr);
                if (access.DBAccessID > 1)
                {
                    SqlConnection myConnection = new SqlConnection(connectStr);
                    DataTable dt = new DataTable();
                    // The age threshold in minutes comes from a system parameter and must convert
                    // to an int. With a threshold of 8, a row created 10 minutes ago is picked up,
                    // but one whose DATEDIFF is exactly 8 is not, because the difference has to
                    // exceed the threshold.
                    int _time =Convert.ToInt32(new SystemParamValue().getParamValue("303534196", "8"));
                    string queryHouse = "SELECT * FROM Wygl_MqJsonSend WHERE IsSend = 2 and  DATEDIFF(MINUTE,CreateTime,GETDATE())>"+_time+ " ";
                    new SystemOperationLog().add("MQSQL查询：" + queryHouse + " ,DBID:" + access.DBAccessID);
                    DataSource.Query(myConnection, queryHouse, null, dt);
                    if (dt!=null && dt.Rows.Count>0)
                    {
                        for (int a = 0; a < dt.Rows.Count; a++)
                        {
                            //根据分表的客户ID查询总表对应的项目ID和客户ID
                            string masterDataId = "";
                            string custId = "";
                            // A CustomerID of "0" means the message has no customer. Any other
                            // text, including the empty string a DBNull gives, goes through
                            // FindMasterCustomerID, which returns an empty table for an empty ID,
                            // so such rows stay at status 2.
                            if (dt.Rows[a]["CustomerID"].ToString() != "0")
                            {
                                // Both lookups use the DBID stored on the message row, not
                                // access.DBAccessID, to find the main database records.
                                DataTable dt_Customer = FindMasterCustomerID(dt.Rows[a]["CustomerID"].ToString(), PublicFuction.CNullToInt(dt.Rows[a]["DBID"]));
                                if (dt_Customer != null && dt_Customer.Rows.Count > 0)
                                {
                                    DataTable dt_Mater = new WyglClass.Tenement.CustomerInfo().FindMasterHouseID(dt.Rows[a]["HouseID"].ToString(), PublicFuction.CNullToInt(dt.Rows[a]["DBID"]));
                                    if (dt_Mater != null && dt_Mater.Rows.Count > 0)
                                    {
                                        masterDataId = dt_Mater.Rows[0]["ID"].ToString();
                                        custId = dt_Customer.Rows[0]["ID"].ToString();
                                        // Only the literal empty placeholders "masterDataId":""
                                        // and "custId":"" are replaced, the same texts SetMq tests
                                        // for, so JSON with different spacing around the colon is
                                        // left as it is. Setting IsSend to 0 takes the row out of
                                        // later scans; rows whose lookups fail keep status 2 and
                                        // are retried on each run.
                                        string text = dt.Rows[a]["Json"].ToString().Replace("\"masterDataId\":\"\"", "\"masterDataId\":\""+masterDataId+"\"");
                                        text = text.Replace("\"custId\":\"\"", "\"custId\":\"" + custId + "\"");
                                        string queryUpData = "update Wygl_MqJsonSend set IsSend=0,Json=@Json where id=@ID";
                                        ParameterList pList = new ParameterList();
                                        pList.addParameter("@Json", SqlDbType.NVarChar, -1, text);
                                        pList.addParameter("@ID", SqlDbType.BigInt, 8, PublicFuction.CNullToInt64(dt.Rows[a]["ID"]));
                                        new SystemOperationLog().add("MQ主库查询：" + queryUpData + " ,DBID:" + access.DBAccessID+",MainCustomerID"+custId);
                                        DataSource.Query(myConnection, queryUpData, pList, dt);
                                    }

                                }
                            }
                            else
                            {
                                //客户ID为空的情况
                                DataTable dt_Mater = new WyglClass.Tenement.CustomerInfo().FindMasterHouseID(dt.Rows[a]["HouseID"].ToString(), PublicFuction.CNullToInt(dt.Rows[a]["DBID"]));
                                // Without a customer only masterDataId is filled. Any empty custId
                                // placeholder stays in the JSON while the row is still reset to 0.
                                if (dt_Mater != null && dt_Mater.Rows.Count > 0)
                                {
                                    masterDataId = dt_Mater.Rows[0]["ID"].ToString();
                                    string text = dt.Rows[a]["Json"].ToString().Replace("\"masterDataId\":\"\"", "\"masterDataId\":\"" + masterDataId + "\"");
                                    string queryUpData = "update Wygl_MqJsonSend set IsSend=0,Json=@Json where id=@ID";
                                    ParameterList pList = new ParameterList();
                                    pList.addParameter("@Json", SqlDbType.NVarChar, -1, text);
                                    pList.addParameter("@ID", SqlDbType.BigInt, 8, PublicFuction.CNullToInt64(dt.Rows[a]["ID"]));
                                    new SystemOperationLog().add("MQ主库查询：" + queryUpData + " ,DBID:" + access.DBAccessID);
                                    DataSource.Query(myConnection, queryUpData, pList, dt);
                                }
                                
                            }
                        }

                    }
                }
            }
            
        }

        /// <summary>
        /// Thin wrapper used by DjMonitor and PostJson; each call creates its own
        /// SystemOperationLog.
        /// </summary>
        public void InsertSystemLog(string message)
        {
            new SystemOperationLog().add(message);
        }

       /// <summary>
       /// Checks each sub database with DBAccessID above 1 for houses with ResKind 1. The whole
       /// scan sits in one try block, so an exception in any database is logged by its message and
       /// ends the run for every database after it.
       /// </summary>
       public void DjMonitor()
        {
            InsertSystemLog( "进入单据监控");
            try
            {
                DBAccess[] dbAccess = new DBAccessPageUrl().GetDBAccessAll();
                string connectStr = string.Empty;
                foreach (DBAccess access in dbAccess)
                {

                    connectStr = PublicFuction.Decrypt(access.ConnStr);
                    if (access.DBAccessID > 1)
                    {
                        // A new SqlConnection is built for each database and handed to DataSource
                        // for each query on that database.
                        SqlConnection myConnection = new SqlConnection(connectStr);
                        InsertSystemLog("进入单据监控分库:" + access.DBAccessID);
                        string queryHouse = "SELECT ID FROM dbo.CRM_HouseInfo  with(nolock)  WHERE  ResKind=1 ";
                        DataTable dt = new DataTable();
                        DataSource.Query(myConnection, queryHouse, null, dt);
                        if (dt.Rows.Count>0)
                        {
                          

                            for (int i=0;i<dt.Rows.Count;i++)
                            {
                                InsertSystemLog("进入单据监控项目ID" + dt.Rows[i][0]);
                                // A house with no main database counterpart is only logged.
                                // Otherwise its ID is passed as @PrecinctID to
                                // Charge_API_PushCharge_MQ on the sub database connection.
                                DataTable MasterPrecinctID = new WyglClass.Tenement.CustomerInfo().FindMasterHouseID(dt.Rows[i][0].ToString(), access.DBAccessID);
                                if (MasterPrecinctID.Rows.Count > 0)
                                {

                                    ParameterList pList = new ParameterList();
                                    pList.addParameter("@PrecinctID", SqlDbType.BigInt, 8, PublicFuction.CNullToInt(dt.Rows[i][0]));
                                    DataTable dtp = new DataTable();

                                    // If the procedure returned rows, any ChargePayment row with
                                    // IsMQ=1 raises the first alert, and failing that, any
                                    // Wygl_MqJsonSend_Order row with IsMQ=0 raises the second. If
                                    // it returned none, only the second check runs. At most one
                                    // alert is posted per house per run.
                                    ReturnCode code = DataSource.RunProc(myConnection, "Charge_API_PushCharge_MQ", pList, dtp);
                                    if(dtp.Rows.Count>0 && dtp!=null)
                                    {

                                        string queryChargePayment = "SELECT top 1 ID FROM dbo.Wygl_Charge_ChargePayment  with(nolock)  WHERE  IsMQ=1 ";
                                        DataTable dtChargePayment = new DataTable();
                                        DataSource.Query(myConnection, queryChargePayment, null, dtChargePayment);
                                        if (dtChargePayment.Rows.Count > 0 && dtChargePayment != null)
                                        {
                                            InsertSystemLog("订单中心-Charge_API_PushCharge_MQ查询数量大于1且未存在推送缴款订单");
                                            // The alert body is a JSON text message naming the sub
                                            // database ID; PostJson sends it to the configured
                                            // URL.
                                            string queryRes = "{\"msgtype\":\"text\",\"text\":{\"content\":\"异常情况导致无法推送数据到MQ，请检查数据库分库ID:" + access.DBAccessID.ToString() + "\"},\"safe\":0}";
                                            PostJson(queryRes);
                                        }
                                        else
                                        {
                                            string queryRetryPush = "SELECT * FROM dbo.Wygl_MqJsonSend_Order  with(nolock)  WHERE  IsMQ=0   ";
                                            DataTable dtRetryPush = new DataTable();
                                            DataSource.Query(myConnection, queryRetryPush, null, dtRetryPush);
                                            if (dtRetryPush.Rows.Count > 0 && dtRetryPush != null)
                                            {
                                                InsertSystemLog("订单中心-Charge_API_PushCharge_MQ查询数量大于0且未存在推送缴款订单");
                                                string queryRes = "{\"msgtype\":\"text\",\"text\":{\"content\":\"存在异常数据推送且补推MQ失败，请检查数据库分库ID:" + access.DBAccessID.ToString() + "\"},\"safe\":0}";
                                                PostJson(queryRes);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        string queryRetryPush = "SELECT * FROM dbo.Wygl_MqJsonSend_Order  with(nolock)  WHERE  IsMQ=0   ";
                                        DataTable dtRetryPush = new DataTable();
                                        DataSource.Query(myConnection, queryRetryPush, null, dtRetryPush);
                                        if (dtRetryPush.Rows.Count > 0 && dtRetryPush != null)
                                        {
                                            InsertSystemLog("订单中心-Charge_API_PushCharge_MQ查询数量等于0且未存在推送缴款订单");
                                            string queryRes = "{\"msgtype\":\"text\",\"text\":{\"content\":\"存在异常数据推送且补推MQ失败，请检查数据库分库ID:" + access.DBAccessID.ToString() + "\"},\"safe\":0}";
                                            PostJson(queryRes);
                                        }
                                    }
                                    


                                  
                                }
                                else
                                {
                                    InsertSystemLog("订单中心-没有对应主库项目ID:" + dt.Rows[i][0] + ",分库"+ access.DBAccessID);
                                }

                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                InsertSystemLog("单据监控抛出异常:" +ex.Message);
            }
                

        }

        /// <summary>
        /// Logs the body, reads the target URL from a system parameter and posts the JSON. The
        /// response string is not used, so the caller cannot tell whether the post was accepted.
        /// </summary>
        public void PostJson(string Json)
        {
            InsertSystemLog("订单中心-发送企微警告通知:"+ Json);
            SystemParamValue spv = new SystemParamValue();
            string XmlUrl = PublicFuction.CNullToStr( spv.getParamValue("303534196", "25"));

            string aa = BelleRia.Base.DoHttpPost.DoPostJson(Json, XmlUrl);
        }

        /// <summary>
        /// Maps a sub database customer ID to its main database rows by subcustomerInfoID and DBID,
        /// using the connection string from GetMainServer. A null or empty CustomerID skips the
        /// query and returns an empty table. The Query status is stored in code but not returned.
        /// </summary>
        public DataTable FindMasterCustomerID(string CustomerID, long dbid)
        {
            DataTable dt = new DataTable();
            ReturnCode code = new ReturnCode();
            SqlConnection myConnection = null;
            if (!string.IsNullOrEmpty(CustomerID))
            {
                //返回明细客户ID对应总表客户ID
                string strUrlMain= new DBAccessPageUrl().GetMainServer();
                myConnection = new SqlConnection(strUrlMain);
                string queryStr = " select * from Wygl_Tenement_CustomerInfo WITH(NOLOCK) where subcustomerInfoID=@CustomerID and DBID=" + dbid+"  \n";
                ParameterList pList = new ParameterList();
                pList.addParameter("@CustomerID", SqlDbType.VarChar, -1, CustomerID);
                code = DataSource.Query(myConnection, queryStr, pList, dt);
            }
            return dt;
        }


    }
}
