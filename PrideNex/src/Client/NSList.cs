using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;

namespace PrideNex.Client
{
    /// <summary>
    /// A page of entities read from a query's rows: each column fills the entity property of the same name.
    /// </summary>
    public class NSList<T> : List<T> where T : new()
    {
        protected NSList()
        {
        }

        public NSList(DataTable dt)
        {
            Fill(dt);
        }

        /// <summary>The total number of matches over all pages.</summary>
        public int RecodeCount { get; set; }

        protected void Fill(DataTable dt)
        {
            foreach (DataRow row in dt.Rows)
            {
                T item = new T();
                foreach (DataColumn col in dt.Columns)
                {
                    PropertyInfo p = typeof(T).GetProperty(col.ColumnName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    if (p == null || !p.CanWrite || row[col] == DBNull.Value)
                        continue;
                    Type type = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                    p.SetValue(item, Convert.ChangeType(row[col], type), null);
                }
                Add(item);
            }
        }
    }
}
