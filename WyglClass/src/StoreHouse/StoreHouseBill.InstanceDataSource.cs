using System.Data;
using BelleRia.Base;

namespace WyglClass.StoreHouse
{
    public partial class StoreHouseBill
    {
        /// <summary>The data source the deletes of StoreHouseBill.LossUpdateAndDelete use as an object (objDs).</summary>
        private readonly InstanceDataSource objDs = new InstanceDataSource();

        /// <summary>BelleRia.DataSource's calls through an instance.</summary>
        private class InstanceDataSource
        {
            public ReturnCode Query(string sql, ParameterList parameters, DataTable dt) { return BelleRia.DataSource.Query(sql, parameters, dt); }
            public ReturnCode Execute(string sql) { return BelleRia.DataSource.Execute(sql); }
        }
    }
}
