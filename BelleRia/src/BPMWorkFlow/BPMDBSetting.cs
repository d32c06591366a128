using BelleRia.Ado;

namespace BelleRia.BPMWorkFlow
{
    /// <summary>
    /// Name of the workflow engine's database (param 100801/2); DBNameSql is the prefix for its tables ("" when it is the same database).
    /// </summary>
    public static partial class BPMDBSetting
    {
        public static string DBName
        {
            get { return new SystemParamValue().getParamValue("100801", "2"); }
        }

        public static string DBNameSql
        {
            get { string name = DBName; return string.IsNullOrEmpty(name) ? "" : name + ".."; }
        }
    }
}
