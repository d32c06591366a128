using System.Collections;

namespace WyglClass.StoreHouse
{
    /// <summary>Purchase requests; here only the parsing of the front end's condition strings.</summary>
    public class ApplyBuyBill
    {
        /// <summary>
        /// Splits "k1&lt;p_2&gt;v1&lt;p_1&gt;k2&lt;p_2&gt;v2" into a table, URL-decoding the values when asked.
        /// A piece without p_2 or with an empty key is skipped; a repeated key keeps the last value.
        /// </summary>
        public Hashtable StringToHashTable(string condition_string, char p_1, char p_2, bool need_decode)
        {
            Hashtable hashtable = new Hashtable();
            foreach (string pair in (condition_string ?? "").Split(p_1))
            {
                int i = pair.IndexOf(p_2);
                if (i <= 0) continue;
                string value = pair.Substring(i + 1);
                hashtable[pair.Substring(0, i)] = need_decode ? System.Web.HttpUtility.UrlDecode(value) : value;
            }
            return hashtable;
        }
    }
}
