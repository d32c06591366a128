namespace BelleRia.Base
{
    /// <summary>A partition database: id, name and its encrypted connection string.</summary>
    public partial class DBAccess
    {
        public long DBAccessID { get; set; }
        public string DBAccessName { get; set; }
        public string ConnStr { get; set; }
        /// <summary>Other names callers use for DBAccessID.</summary>
        public long DBID { get { return DBAccessID; } set { DBAccessID = value; } }
        public long Id { get { return DBAccessID; } set { DBAccessID = value; } }
    }
}
