/*
 * Reads settings from System_ParamValue, where each row is keyed by a type id and a value id.
 * getParamValue returns one value, optionally on a caller's connection, and
 * GetParamValueByValueString maps a value back to its name. findByType lists a type's rows and
 * query filters rows by caller text. Missing rows give "" or an empty table.
 */
using System.Data;
using System.Data.SqlClient;
using BelleRia.Base;

namespace BelleRia.Ado
{
    /// <summary>
    /// Settings kept in System_ParamValue (ParamTypeID, ParamValueID, ParamValue, ParamValueName, ParamText).
    /// </summary>
    public partial class SystemParamValue
    {
        /// <summary>The values of a type, filled by SystemParamType.getValues.</summary>
        public DataSet Data { get; set; }

        /// <summary>
        /// The text ends with a space and aliases the table as A, so the Where clauses that
        /// findByType and query append can name columns through A.
        /// </summary>
        private const string Select = "Select A.ParamTypeID,A.ParamValueID,A.ParamValue,A.ParamValueName,A.ParamText From System_ParamValue A WITH(NOLOCK) ";

        /// <summary>ParamValue of type/id, "" when there is none.</summary>
        public string getParamValue(string paramTypeID, string paramValueID)
        {
            // A null connection makes the lookup use DataSource's default connection.
            return getParamValue(null, paramTypeID, paramValueID);
        }

        public string getParamValue(SqlConnection conn, string paramTypeID, string paramValueID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@ParamTypeID", SqlDbType.VarChar, 50, paramTypeID);
            pl.addParameter("@ParamValueID", SqlDbType.VarChar, 50, paramValueID);
            DataTable dt = new DataTable();
            string sql = "Select ParamValue From System_ParamValue WITH(NOLOCK) Where ParamTypeID=@ParamTypeID And ParamValueID=@ParamValueID";
            // A non-null conn runs the query on that connection instead of the default one.
            if (conn == null) DataSource.Query(sql, pl, dt); else DataSource.Query(conn, sql, pl, dt);
            // When several rows match, the first one returned is used, and a NULL ParamValue reads
            // as "".
            return dt.Rows.Count > 0 ? PublicFuction.CNullToStr(dt.Rows[0][0]) : "";
        }

        public string GetParamValue(long paramTypeID, int paramValueID)
        {
            // Numeric ids are passed as their decimal text: (30320002, 1) looks up type "30320002"
            // with id "1".
            return getParamValue(paramTypeID.ToString(), paramValueID.ToString());
        }

        /// <summary>ParamValueName of the row of the type whose ParamValue is value.</summary>
        public string GetParamValueByValueString(string paramTypeID, string value)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@ParamTypeID", SqlDbType.VarChar, 50, paramTypeID);
            pl.addParameter("@ParamValue", SqlDbType.NVarChar, 4000, value);
            DataTable dt = new DataTable();
            DataSource.Query("Select ParamValueName From System_ParamValue WITH(NOLOCK) Where ParamTypeID=@ParamTypeID And ParamValue=@ParamValue", pl, dt);
            // If several rows of the type hold the same value, whichever name the database returns
            // first is used.
            return dt.Rows.Count > 0 ? PublicFuction.CNullToStr(dt.Rows[0][0]) : "";
        }

        public DataTable findByType(string paramTypeID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@ParamTypeID", SqlDbType.VarChar, 50, paramTypeID);
            DataTable dt = new DataTable();
            // The rows are sorted by ParamValueID, so callers such as GetDBAccessAll see them in
            // that order.
            DataSource.Query(Select + "Where A.ParamTypeID=@ParamTypeID Order By A.ParamValueID", pl, dt);
            return dt;
        }

        /// <summary>Rows matching the caller's " And A...." condition text.</summary>
        public DataTable query(string andCondition)
        {
            DataTable dt = new DataTable();
            // The condition goes after "Where 1=1" as it is; it must start with And and can use
            // the alias A.
            DataSource.Query(Select + "Where 1=1 " + andCondition, null, dt);
            return dt;
        }
    }
}
