using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Web;

namespace BelleRia
{
    /// <summary>
    /// Base of paged lists: the pieces of the key query and the data query, and the page's bound condition
    /// ("Key=Value&amp;Key2=Value2", URL-encoded) read into a Hashtable.
    /// </summary>
    public partial class PaginationQuery
    {
        public string BusinessKey { get; private set; }
        public string SelectKeySql { get; private set; }
        public string SelectDataSql { get; private set; }
        public string FromAndJoinSql { get; private set; }
        public string WhereSql { get; set; }
        public string OrderSql { get; private set; }
        /// <summary>The user the list is drawn up for.</summary>
        public string UserID { get; set; }

        public void DefineBusinessKey(string key) { BusinessKey = key; }
        public void DefineSelectKeySql(string sql) { SelectKeySql = sql; }
        public void DefineSelectDataSql(string sql) { SelectDataSql = sql; }
        public void DefineFromAndJoinSql(string sql) { FromAndJoinSql = sql; }
        public void DefineWhereSql(string sql) { WhereSql = sql; }
        public void DefineOrderSql(string sql) { OrderSql = sql; }

        /// <summary>Adds the bound condition to WhereSql; subclasses add their own filters.</summary>
        public virtual void SetWhereSql(string BindCondition)
        {
            Hashtable ht;
            WhereSql += GetStandardWhereSql(BindCondition, out ht);
        }

        /// <summary>
        /// Reads the bound condition into ht (keys as the page sends them: HouseID, BeginDate, EndDate, ...).
        /// The returned SQL is the part every list shares, which is none: each list turns the keys into its own filters.
        /// </summary>
        public string GetStandardWhereSql(string BindCondition, out Hashtable ht)
        {
            ht = new Hashtable();
            var pairs = HttpUtility.ParseQueryString(BindCondition ?? "");
            foreach (string key in pairs.AllKeys)
            {
                if (!string.IsNullOrEmpty(key)) ht[key] = pairs[key];
            }
            return "";
        }

        /// <summary>Values of column for rows start..start+rows-1 (1-based), comma-separated.</summary>
        public string GetStringArray(DataTable dt, int start, int rows, string column)
        {
            List<string> values = new List<string>();
            for (int i = start - 1; i < dt.Rows.Count && i < start - 1 + rows; i++)
            {
                if (i >= 0) values.Add(dt.Rows[i][column].ToString());
            }
            return string.Join(",", values.ToArray());
        }
    }
}
