/*
 * Reads the first row of System_Company in the constructor and copies its id, name and title into
 * read-only properties. When the table is empty they keep their defaults: 0 for CompanyID and null
 * for the strings.
 */
using System.Data;
using BelleRia.Base;

namespace BelleRia.Ado
{
    /// <summary>The company this installation serves (the row of System_Company).</summary>
    public partial class SystemCompany
    {
        public int CompanyID { get; private set; }
        public string CompanyName { get; private set; }
        public string SysTitle { get; private set; }

        public SystemCompany()
        {
            DataTable dt = new DataTable();
            DataSource.Query("Select CompanyID,CompanyName,SysTitle From System_Company WITH(NOLOCK)", null, dt);
            if (dt.Rows.Count > 0)
            {
                CompanyID = PublicFuction.CNullToInt(dt.Rows[0]["CompanyID"]);
                CompanyName = PublicFuction.CNullToStr(dt.Rows[0]["CompanyName"]);
                SysTitle = PublicFuction.CNullToStr(dt.Rows[0]["SysTitle"]);
            }
        }

        /// <summary>
        /// Each read builds a new instance and so runs the query again; keep the returned object
        /// when several fields are needed.
        /// </summary>
        public static SystemCompany Company { get { return new SystemCompany(); } }
    }
}
