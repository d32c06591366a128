using System.Collections.Generic;
using System.Data;
using System.Web;

namespace BelleRia.Base
{
    /// <summary>
    /// Partition databases, rows of System_ParamValue type 90100585 (ParamValueID = id, ParamValueName = name,
    /// ParamValue = encrypted connection string), and the main database.
    /// </summary>
    public partial class DBAccessPageUrl
    {
        /// <summary>The partition of the signed-in user (Session["DBAccessID"]); null when none is chosen.</summary>
        public DBAccess GetDBAccess()
        {
            HttpContext ctx = HttpContext.Current;
            long id = ctx != null && ctx.Session != null ? PublicFuction.CNullToInt64(ctx.Session["DBAccessID"]) : 0;
            foreach (DBAccess a in GetDBAccessAll())
            {
                if (a.DBAccessID == id) return a;
            }
            return null;
        }

        public DBAccess[] GetDBAccessAll()
        {
            List<DBAccess> list = new List<DBAccess>();
            foreach (DataRow dr in new BelleRia.Ado.SystemParamValue().findByType("90100585").Rows)
            {
                list.Add(new DBAccess
                {
                    DBAccessID = PublicFuction.CNullToInt64(dr["ParamValueID"]),
                    DBAccessName = PublicFuction.CNullToStr(dr["ParamValueName"]),
                    ConnStr = PublicFuction.CNullToStr(dr["ParamValue"])
                });
            }
            return list.ToArray();
        }

        /// <summary>The main database's connection string, decrypted.</summary>
        public string GetMainServer()
        {
            return SysConfig.ConnectionString;
        }
    }
}
