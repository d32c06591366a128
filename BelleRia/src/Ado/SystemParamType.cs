using System.Data;

namespace BelleRia.Ado
{
    /// <summary>A type of System_ParamValue rows.</summary>
    public partial class SystemParamType
    {
        /// <summary>The values of the type, in .Data.Tables[0].</summary>
        public SystemParamValue getValues(string paramTypeID)
        {
            SystemParamValue v = new SystemParamValue();
            v.Data = new DataSet();
            v.Data.Tables.Add(v.findByType(paramTypeID));
            return v;
        }
    }
}
