namespace BelleRia.Tools.NSCache.CacheKey
{
    /// <summary>How cache keys are written: "kind_id".</summary>
    public static partial class KeyRule
    {
        public static string GenKey(SystemCacheKey kind, string id)
        {
            return kind + "_" + id;
        }
    }
}
