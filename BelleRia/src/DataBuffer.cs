/*
 * Gives the whole process one shared, thread-safe key-value store through the static Instance; a
 * value stays until it is overwritten under the same key.
 */
using System.Collections.Concurrent;

namespace BelleRia
{
    /// <summary>Process-wide store of page key sets, by business key.</summary>
    public partial class DataBuffer
    {
        public static readonly DataBuffer Instance = new DataBuffer();
        private readonly ConcurrentDictionary<string, object> data = new ConcurrentDictionary<string, object>();

        public void SetData(string key, object value) { data[key] = value; }

        public object GetData(string key)
        {
            object value;
            // A missing key and a stored null both give null.
            return data.TryGetValue(key, out value) ? value : null;
        }
    }
}
