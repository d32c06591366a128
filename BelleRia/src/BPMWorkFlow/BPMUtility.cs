namespace BelleRia.BPMWorkFlow
{
    /// <summary>Workflow helpers.</summary>
    public static partial class BPMUtility
    {
        /// <summary>The workflow database name; with withDots, followed by ".." for a table prefix.</summary>
        public static string GetDbName(bool withDots)
        {
            return withDots ? BPMDBSetting.DBNameSql : BPMDBSetting.DBName;
        }
    }
}
