namespace BelleRia.Tools.NSCache.CacheKey
{
    /// <summary>Kinds of cached data.</summary>
    public enum SystemCacheKey { DepartmentUser }
}
