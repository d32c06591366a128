/*
 * Builds a new T from one DataRow by reflection. Each writable property whose name is a column of
 * the row's table takes that column's value, converted to the property's type.
 */
using System;
using System.Data;
using System.Reflection;

namespace WyglClass.StoreHouse.Common
{
    /// <summary>Fills an entity from a data row: each writable property takes the column of its name.</summary>
    public class ConvertHelper<T> where T : new()
    {
        public static T FillModel(DataRow dr)
        {
            if (dr == null) return default(T);
            T model = new T();
            foreach (PropertyInfo pi in typeof(T).GetProperties())
            {
                if (!pi.CanWrite || !dr.Table.Columns.Contains(pi.Name)) continue;
                object value = dr[pi.Name];
                if (value == null || value == DBNull.Value) continue;
                // A Nullable<int> property is converted to int here, because Convert.ChangeType
                // cannot target a Nullable type. Null and DBNull cells were skipped above, so such
                // a property keeps null.
                Type type = Nullable.GetUnderlyingType(pi.PropertyType) ?? pi.PropertyType;
                pi.SetValue(model, type.IsEnum ? Enum.ToObject(type, value) : Convert.ChangeType(value, type), null);
            }
            return model;
        }
    }
}
