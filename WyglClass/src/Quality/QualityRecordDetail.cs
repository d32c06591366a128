/*
 * Writes rows of Quality_QualityRecordDetail from Hashtables of column names and values, and reads
 * one row back by Id. Insert puts the names and values into one statement and returns the new ID
 * from SCOPE_IDENTITY. Update builds a Set list the same way, adds the ID filter and then runs any
 * extra SQL the caller appends, all in one Execute batch. The paged list and count are private
 * wrappers over the stored procedures Quality_QualityRecordDetail_GetByQuery and
 * Quality_QualityRecordDetail_GetByQueryCount.
 */
using System;
using System.Data;
using System.Collections;
using System.Text;
using BelleRia;
using BelleRia.Base;
using BelleRia.Ado;

namespace WyglClass.Quality
{
    #region 品质检查表Model类

    public class QualityRecordDetail
    {
        ////插入数据
        public ReturnCode Insert(Hashtable ht, out long id)
        {
            // Column and value lists come from one enumeration, so they stay paired; an exactly
            // empty value becomes Null, and each list's trailing comma is cut off before use.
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
                sb.AppendLine("Insert into Quality_QualityRecordDetail ");
                sb.AppendLine("(");
                sb.AppendLine(sbName.ToString().Substring(0, sbName.ToString().Length - 1));
                sb.AppendLine(")");
                sb.AppendLine("values");
                sb.AppendLine("(");
                sb.AppendLine(sbValue.ToString().Substring(0, sbValue.ToString().Length - 1));
                sb.AppendLine(")");
                sb.AppendLine("select SCOPE_IDENTITY()");
            }
            DataTable dt = new DataTable();
            ReturnCode rc = DataSource.Query(sb.ToString(), null, dt);
            // If the batch returns no row, id is 0.
            id = dt.Rows.Count > 0 ? PublicFuction.CNullToInt64(dt.Rows[0][0]) : 0;
            return rc;
        }
        ////更新数据
        public ReturnCode Update(Hashtable ht, long id, string appendSql)
        {
            StringBuilder sb = new StringBuilder();
            IDictionaryEnumerator selfhs = ht.GetEnumerator();
            sb.AppendLine("Update Quality_QualityRecordDetail Set");
            // The counter puts a comma before every pair except the first.
            int i = 1;
            while (selfhs.MoveNext())
            {
                if (i > 1)
                    sb.Append(",");
                else
                    i++;
                sb.Append("[" + selfhs.Key.ToString().Replace("]", "]]") + "]=");
                // A value that trims to empty is written as Null; otherwise its single quotes are
                // doubled and it is quoted.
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
            // appendSql follows the where clause in the same batch, so its statements run with the
            // update in one Execute call; pass an empty string to add nothing.
            sb.AppendLine(appendSql);

            ReturnCode result = DataSource.Execute(sb.ToString(), null);//1，执行正确，2，执行出错
            return result;
        }


        ////根据条件查找数据
        public DataTable Get(long id)
        {
            StringBuilder sbSql = new StringBuilder();
            // with(nolock) reads the row without waiting on other transactions' locks, so it can
            // return data those transactions have not yet committed.
            sbSql.AppendLine("select a.* from Quality_QualityRecordDetail a with(nolock) ");
            sbSql.AppendLine("where a.Id=" + id);
            DataTable dt = new DataTable();
            DataSource.Query(sbSql.ToString(), null, dt);
            return dt;
        }

       
       

        ////根据查询条件获得列表数据
        private DataTable GetByQuery(int pageSize, int currentPage, string condition, string orderby, out int totalCount)
        {
            // Paging, filtering and ordering are left to the stored procedure; condition is
            // limited to 1000 characters and orderby to 250 by the parameter sizes.
            ParameterList parameterList = new ParameterList();
            parameterList.addParameter("@PageIndex", SqlDbType.Int, 4, currentPage);
            parameterList.addParameter("@PageSize", SqlDbType.Int, 4, pageSize);
            parameterList.addParameter("@Condition", SqlDbType.NVarChar, 1000, condition);
            parameterList.addParameter("@OrderBy", SqlDbType.NVarChar, 250, orderby);
            DataSet ds = new DataSet();
            ReturnCode rc = DataSource.RunProc("Quality_QualityRecordDetail_GetByQuery", parameterList, ds);
            // The procedure's second result set holds the total count in its first cell.
            totalCount = PublicFuction.CNullToInt(ds.Tables[1].Rows[0][0]);
            return ds.Tables[0];
        }

        ////根据查询条件获得列表数据
        private DataTable GetByQuery(int pageSize, int currentPage, string condition, string orderby)
        {
            int totalCount = 0;
            // Calls the counting overload and discards the total.
            return GetByQuery(pageSize, currentPage, condition, orderby, out totalCount);
        }

        ////根据查询条件获得列表数据记录数
        private int GetByQueryCount(string condition)
        {
            ParameterList parameterList = new ParameterList();
            parameterList.addParameter("@Condition", SqlDbType.NVarChar, 1000, condition);
            DataSet ds = new DataSet();
            ReturnCode rc = DataSource.RunProc("Quality_QualityRecordDetail_GetByQueryCount", parameterList, ds);
            // The count is read from the first cell of the only table.
            return PublicFuction.CNullToInt(ds.Tables[0].Rows[0][0]);
        }
    }

    #endregion
}
