using System.Collections;
using System.Data;

namespace BelleRia.Base
{
    /// <summary>Report text from a row, procedure parameters from a Hashtable.</summary>
    public partial class PublicFunction
    {
        /// <summary>Replaces each "{Column}" in the text with that column's value of the row.</summary>
        public static string DR2Report(DataRow dr, string text)
        {
            if (dr == null || text == null) return text;
            foreach (DataColumn c in dr.Table.Columns)
            {
                text = text.Replace("{" + c.ColumnName + "}", PublicFuction.CNullToStr(dr[c]));
            }
            return text;
        }

        /// <summary>One parameter per entry; a key without "@" gets it.</summary>
        public static ParameterList Hashtable2Pl(Hashtable ht)
        {
            ParameterList pl = new ParameterList();
            if (ht == null) return pl;
            foreach (DictionaryEntry e in ht)
            {
                string name = e.Key.ToString();
                pl.addParameter(name.StartsWith("@") ? name : "@" + name, e.Value);
            }
            return pl;
        }
    }
}
