namespace BelleRia.Base
{
    /// <summary>Application settings.</summary>
    public static partial class SysConfig
    {
        /// <summary>The main database's connection string, decrypted.</summary>
        public static string ConnectionString
        {
            get { return DataSource.ConnectionString; }
        }
    }
}
