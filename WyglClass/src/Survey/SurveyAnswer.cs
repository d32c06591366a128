/*
 * Inserts, updates, deletes and reads rows of Quality_SurveyAnswer by building SQL text and
 * running it through DataSource. Insert and update take a Hashtable that maps column names to
 * values, bracket each key as a column name and write NULL for blank values. The insert returns
 * the new identity from the same batch. The paged reads number rows with row_number over the
 * caller's order and pick a window by a zero-based page index. The condition text is appended
 * after "where 1=1", so it must be empty or start with a connective such as "and".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using BelleRia;
using BelleRia.Base;

namespace WyglClass.Survey
{
    public class SurveyAnswer
    {
        /// <summary>
        /// Columns and values are appended in the same loop, so they line up in the order the
        /// Hashtable enumerates its entries.
        /// </summary>
        public ReturnCode InsertSurveyAnswer(Hashtable ht, out long id)
        {
            IDictionaryEnumerator idm = ht.GetEnumerator();
            StringBuilder sb = new StringBuilder();
            StringBuilder sbcolumn = new StringBuilder();
            StringBuilder sbvalue = new StringBuilder();

            while (idm.MoveNext())
            {
                // Spaces are removed from the key and any ']' is doubled so the name stays inside
                // its brackets.
                sbcolumn.Append("[" + PublicFuction.CStrToSqlStr(idm.Key.ToString()).Replace(" ", "").Replace("]", "]]") + "],");

                // Only an exactly empty string becomes Null here; unlike the update, a value of
                // only spaces is kept as text.
                if (!idm.Value.ToString().Equals(""))
                {
                    sbvalue.Append("'" + PublicFuction.CStrToSqlStr(idm.Value.ToString()) + "',");
                }
                else
                {
                    sbvalue.Append("Null,");
                }
            }

            if (sbcolumn.Length > 0)
            {
                sb.AppendLine("Insert Into Quality_SurveyAnswer ");
                sb.AppendLine("(");
                // Substring drops the trailing comma that the loop leaves after the last column;
                // the values line below does the same.
                sb.AppendLine(sbcolumn.ToString().Substring(0, sbcolumn.ToString().Length - 1));
                sb.AppendLine(")");
                sb.AppendLine("values");
                sb.AppendLine("(");
                sb.AppendLine(sbvalue.ToString().Substring(0, sbvalue.ToString().Length - 1));
                sb.AppendLine(")");
                // SCOPE_IDENTITY runs in the same batch as the insert, so it yields the identity
                // of this row; the query's first row carries it.
                sb.AppendLine("select SCOPE_IDENTITY()");
            }

            DataTable dt = new DataTable();
            ReturnCode rc = DataSource.Query(sb.ToString(), null, dt);

            // The id is 0 when the batch returns no row.
            id = dt.Rows.Count > 0 ? PublicFuction.CNullToInt64(dt.Rows[0][0]) : 0;
            return rc;
        }

        public ReturnCode UpdateSurveyAnswer(Hashtable ht, long id)
        {
            StringBuilder sb = new StringBuilder();
            IDictionaryEnumerator idm = ht.GetEnumerator();
            sb.AppendLine("Update Quality_SurveyAnswer Set");

            // The flag puts a comma before every pair except the first, so {A:"x", B:""} gives
            // [A]='x',[B]=Null.
            int i = 1;
            while (idm.MoveNext())
            {
                if (i > 1)
                {
                    sb.Append(",");
                }
                else
                {
                    i++;
                }

                // Only ']' is doubled here; the key is not passed through CStrToSqlStr and spaces
                // are kept, unlike the insert.
                sb.Append("[" + idm.Key.ToString().Replace("]", "]]") + "]=");
                // Values that are empty after trimming become Null.
                if (!idm.Value.ToString().Trim().Equals(""))
                {
                    sb.Append("'" + idm.Value.ToString().Replace("'", "''") + "'");
                }
                else
                {
                    sb.Append("Null");
                }
            }

            // The header line is already in sb, so this test is always true and the WHERE clause
            // is always added.
            if (sb.Length > 0)
            {
                sb.AppendLine(" Where ID=" + id);
            }

            ReturnCode rc = DataSource.Execute(sb.ToString(), null);
            return rc;
        }

        public ReturnCode DeleteSurveyAnswer(string ids)
        {
            ReturnCode rc = new ReturnCode();
            List<string> idList = new List<string>();
            // Each part is trimmed of spaces and single quotes and kept only if it parses as a
            // long, so "'3', 7,x" becomes "3,7".
            foreach (string part in (ids ?? string.Empty).Split(','))
            {
                long value;
                if (long.TryParse(part.Trim().Trim('\''), out value))
                {
                    idList.Add(value.ToString());
                }
            }
            rc = DataSource.Execute("Delete From Quality_SurveyAnswer Where id in(" + string.Join(",", idList) + ")", null);
            return rc;
        }

        public ReturnCode DeleteSurveyAnswer(long id)
        {
            ReturnCode rc = new ReturnCode();
            rc = DataSource.Execute("Delete From Quality_SurveyAnswer Where id =" + id, null);
            return rc;
        }

        /// <summary>
        /// Runs two statements in one batch: the page rows land in Tables[0] and the total count of
        /// matching rows in Tables[1].
        /// </summary>
        public DataTable GetSurveyAnswerByQuery(int pageSize, int currentPage, string condition, string orderby, out int totalCount)
        {
            // When no order is given, the default is the newest ID first.
            orderby = string.IsNullOrEmpty(orderby) ? "A.ID desc" : orderby;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("select * from ");
            sb.AppendLine("(");
            sb.AppendLine("\t    select row_number()over (order by " + orderby + ") rowIndex,");
            sb.AppendLine("         a.*");
            sb.AppendLine("     from Quality_SurveyAnswer a WITH(NOLOCK)");
            sb.AppendLine("     where 1=1 " + condition);
            sb.AppendLine(") t");
            // currentPage is zero-based: pageSize 10 and currentPage 2 select rowIndex 21 to 30.
            sb.AppendLine("where t.rowIndex between " + ((pageSize * currentPage) + 1) + " and  " + (pageSize * (currentPage + 1)) + "");
            sb.AppendLine("");
            sb.AppendLine("select COUNT(*) from Quality_SurveyAnswer a WITH(NOLOCK) where 1=1 " + condition);
            DataSet ds = new DataSet();
            DataSource.Query(sb.ToString(), ds);
            // The total comes from the second result set, which uses the same condition without
            // paging.
            totalCount = PublicFuction.CNullToInt(ds.Tables[1].Rows[0][0]);
            return ds.Tables[0];
        }

        /// <summary>
        /// Builds the same page query as the overload above but skips the count, so only Tables[0]
        /// exists.
        /// </summary>
        public DataTable GetSurveyAnswerByQuery(int pageSize, int currentPage, string condition, string orderby)
        {
            orderby = string.IsNullOrEmpty(orderby) ? "A.ID desc" : orderby;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("select * from ");
            sb.AppendLine("(");
            sb.AppendLine("\t    select row_number()over (order by " + orderby + ") rowIndex,");
            sb.AppendLine("         a.*");
            sb.AppendLine("     from Quality_SurveyAnswer a WITH(NOLOCK)");
            sb.AppendLine("     where 1=1 " + condition);
            sb.AppendLine(") t");
            sb.AppendLine("where t.rowIndex between " + ((pageSize * currentPage) + 1) + " and  " + (pageSize * (currentPage + 1)) + "");
            sb.AppendLine("");
            DataSet ds = new DataSet();
            DataSource.Query(sb.ToString(), ds);
            return ds.Tables[0];
        }

        public int GetSurveyAnswerCountByQuery(string condition)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("select COUNT(*) from Quality_SurveyAnswer a WITH(NOLOCK) where 1=1 " + condition);
            DataSet ds = new DataSet();
            DataSource.Query(sb.ToString(), ds);

            // COUNT(*) always returns one row, so reading row 0 of the first table is safe even
            // when nothing matches.
            return PublicFuction.CNullToInt(ds.Tables[0].Rows[0][0]);
        }

        public DataTable GetSurveyAnswer(long id)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("select a.* from Quality_SurveyAnswer a WITH(NOLOCK) ");
            // The result table is empty when no row has this id.
            sb.AppendLine("where a.Id=" + id);
            DataTable dt = new DataTable();
            DataSource.Query(sb.ToString(), null, dt);
            return dt;
        }
    }
}
