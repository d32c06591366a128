using System.Data;
using BelleRia.Base;

namespace BelleRia.Ado
{
    /// <summary>A plain SQL runner on the site's database.</summary>
    public class Database
    {
        /// <summary>Fills dt with the rows of sql.</summary>
        public ReturnCode ExecuteDataset(string sql, ParameterList pl, DataTable dt)
        {
            return DataSource.Query(sql, pl, dt);
        }
    }
}
