using System.Data;
using BelleRia.Base;

namespace BelleRia.BPMWorkFlow
{
    /// <summary>
    /// Data access for calls made from inside the workflow engine: the same database, no web request to log against.
    /// </summary>
    public static partial class BPMDataSource
    {
        public static ReturnCode Query(string sql, ParameterList pl, DataTable dt)
        {
            return DataSource.Run(null, sql, pl, CommandType.Text, dt, 0, false);
        }
    }
}
