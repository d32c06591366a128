/*
 * Reads and writes rows of the Quality_QualityRecordAdvice table by building SQL text and handing
 * it to DataSource. Insert and Update take a Hashtable whose keys are column names and whose
 * values become quoted literals, with an empty value stored as Null. Insert ends its batch with
 * SCOPE_IDENTITY so the new ID comes back through the out parameter. The paged queries wrap the
 * caller's condition and order in a row_number subquery, and one overload also counts the matching
 * rows. Both Delete overloads run a single statement; the string overload first filters its list
 * through SafeIds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using BelleRia;
using System.Data;
using BelleRia.Base;
using BelleRia.Ado;


namespace WyglClass.Quality
{
	#region 品质跟进记录的MODEL类

	public class QualityRecordAdvice
	{
        ////插入数据
        public ReturnCode Insert(Hashtable ht, out long id)
        {
            // Names and values come from one pass of the same enumerator, so the Nth column always
            // lines up with the Nth value, though Hashtable order itself is not fixed.
            IDictionaryEnumerator selfhs = ht.GetEnumerator();
            StringBuilder sb = new StringBuilder();
            StringBuilder sbName = new StringBuilder("");      //字段
            StringBuilder sbValue = new StringBuilder("");     //值
            while (selfhs.MoveNext())
            {
                // Keys go through CStrToSqlStr, lose every space and are wrapped in brackets, each
                // followed by a comma.
                sbName.Append("[" + PublicFuction.CStrToSqlStr(selfhs.Key.ToString()).Replace(" ", "") + "],");
                // Only an exactly empty string becomes Null here; a value of spaces is kept as a
                // quoted literal, unlike Update, which trims first.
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
                sb.AppendLine("Insert into Quality_QualityRecordAdvice ");
                sb.AppendLine("(");
                // Substring drops the trailing comma left by the loop, e.g. "[A],[B]," becomes
                // "[A],[B]".
                sb.AppendLine(sbName.ToString().Substring(0, sbName.ToString().Length - 1));
                sb.AppendLine(")");
                sb.AppendLine("values");
                sb.AppendLine("(");
                sb.AppendLine(sbValue.ToString().Substring(0, sbValue.ToString().Length - 1));
                sb.AppendLine(")");
                // Running SCOPE_IDENTITY in the same batch returns the identity made by this
                // insert as a one-row result.
                sb.AppendLine("select SCOPE_IDENTITY()");
            }
            DataTable dt = new DataTable();
            ReturnCode rc = DataSource.Query(sb.ToString(), null, dt);
            // With no result row, id falls back to 0.
            id = dt.Rows.Count > 0 ? PublicFuction.CNullToInt64(dt.Rows[0][0]) : 0;
            return rc;
        }
        ////更新数据
        public ReturnCode Update(Hashtable ht, long id)
        {
            StringBuilder sb = new StringBuilder();
            IDictionaryEnumerator selfhs = ht.GetEnumerator();
            sb.AppendLine("Update Quality_QualityRecordAdvice Set");
            int i = 1;
            while (selfhs.MoveNext())
            {
                // i starts at 1, so the first pair gets no comma and moves i to 2; each later pair
                // is prefixed with one.
                if (i > 1)
                    sb.Append(",");
                else
                    i++;
                // A "]" in the key is doubled so the name stays inside its brackets.
                sb.Append("[" + selfhs.Key.ToString().Replace("]", "]]") + "]=");
                // Values that are empty after Trim are written as Null; other values have single
                // quotes doubled and are quoted.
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
                sb.AppendLine(" where ID=" + id);
            }

            ReturnCode result = DataSource.Execute(sb.ToString(), null);//1，执行正确，2，执行出错
            return result;
        }
        ////删除数据(一条或多条)
        public ReturnCode Delete(string ids)
        {
            ReturnCode rc = new ReturnCode();
            // SafeIds reduces the list to the tokens that parse as numbers before they are placed
            // in the IN list.
            rc = DataSource.Execute("Delete from Quality_QualityRecordAdvice where id in(" + SafeIds(ids) + ")", null);
            return rc;
        }
        ////删除数据(一条)
        public ReturnCode Delete(long id)
        {
            ReturnCode rc = new ReturnCode();
            rc = DataSource.Execute("Delete from Quality_QualityRecordAdvice where id =" + id, null);
            return rc;
        }
        ////根据查询条件获得列表数据
        public DataTable GetByQuery(int pageSize, int currentPage, string condition, string orderby, out int totalCount)
        {
            // With no order given, rows are numbered by newest ID first.
            orderby = string.IsNullOrEmpty(orderby) ? "A.ID desc" : orderby;
            StringBuilder sbSql = new StringBuilder();
            sbSql.AppendLine("select * from ");
            sbSql.AppendLine("(");
            sbSql.AppendLine("	    select row_number()over (order by " + orderby + ") rowIndex,");
            sbSql.AppendLine("         a.*,b.UserName");
            sbSql.AppendLine("     from Quality_QualityRecordAdvice a");
            sbSql.AppendLine("     left join system_Users b on a.UserID=b.UserID");
            sbSql.AppendLine("     where 1=1 " + condition);
            sbSql.AppendLine(") mail");
            // currentPage counts from 0: with pageSize 20 and currentPage 2 the bounds are 41 and
            // 60, the third page.
            sbSql.AppendLine("where mail.rowIndex between " + ((pageSize * currentPage) + 1) + " and  " + (pageSize * (currentPage + 1)) + "");
            sbSql.AppendLine("");
            // The count uses the same join and condition, so totalCount matches the rows being
            // paged; it arrives as the second table of the DataSet.
            sbSql.AppendLine("select COUNT(*) from Quality_QualityRecordAdvice a left join system_Users b on a.UserID=b.UserID where 1=1 " + condition);
            DataSet ds = new DataSet();
            DataSource.Query(sbSql.ToString(), ds);
            totalCount = PublicFuction.CNullToInt(ds.Tables[1].Rows[0][0]);
            return ds.Tables[0];
        }
        ////根据查询条件获得列表数据
        public DataTable GetByQuery(int pageSize, int currentPage, string condition, string orderby)
        {
            // Same paging as the overload above but without the user join or the count query, so
            // UserName is absent.
            orderby = string.IsNullOrEmpty(orderby) ? "A.ID desc" : orderby;
            StringBuilder sbSql = new StringBuilder();
            sbSql.AppendLine("select * from ");
            sbSql.AppendLine("(");
            sbSql.AppendLine("	    select row_number()over (order by " + orderby + ") rowIndex,");
            sbSql.AppendLine("         a.*");
            sbSql.AppendLine("     from Quality_QualityRecordAdvice a");
            sbSql.AppendLine("     where 1=1 " + condition);
            sbSql.AppendLine(") mail");
            sbSql.AppendLine("where mail.rowIndex between " + ((pageSize * currentPage) + 1) + " and  " + (pageSize * (currentPage + 1)) + "");
            sbSql.AppendLine("");
            DataSet ds = new DataSet();
            DataSource.Query(sbSql.ToString(), ds);
            return ds.Tables[0];
        }
        ////根据查询条件获得列表数据记录数
        public int GetByQueryCount(string condition)
        {
            StringBuilder sbSql = new StringBuilder();
            // Alias a is kept so a condition written for GetByQuery also works here.
            sbSql.AppendLine("select COUNT(*) from Quality_QualityRecordAdvice a where 1=1 " + condition);
            DataSet ds = new DataSet();
            DataSource.Query(sbSql.ToString(), ds);
            return PublicFuction.CNullToInt(ds.Tables[0].Rows[0][0]);
        }
        ////根据条件查询数据
        public DataTable Get(long id)
        {
            DataTable dt = new DataTable();
            // Returns an empty table when no row has this Id.
            DataSource.Query("select * from Quality_QualityRecordAdvice a where a.Id=" + id, null, dt);
            return dt;
        }

        ////只保留数字ID
        private static string SafeIds(string ids)
        {
            // Splits on commas, trims spaces and single quotes and keeps each part that parses as
            // a long, e.g. "1, '2',x" becomes "1,2"; input with no numbers gives an empty string.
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
