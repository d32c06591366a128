using System.Collections;
using System.Collections.Generic;
using System.Web;

namespace BelleRia.Tools.NSCache
{
    /// <summary>The web application's cache (HttpRuntime.Cache).</summary>
    public static partial class CacheManage
    {
        /// <summary>Removes every entry whose key contains one of the given keys.</summary>
        public static void DeleteLike(List<string> keys)
        {
            List<string> remove = new List<string>();
            foreach (DictionaryEntry e in HttpRuntime.Cache)
            {
                string k = e.Key.ToString();
                if (keys.Exists(x => !string.IsNullOrEmpty(x) && k.Contains(x))) remove.Add(k);
            }
            foreach (string k in remove) HttpRuntime.Cache.Remove(k);
        }
    }
}
