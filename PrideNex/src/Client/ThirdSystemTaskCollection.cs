using System.Data;
using BelleRia;
using BelleRia.Ado;
using BelleRia.Base;

namespace PrideNex.Client
{
    /// <summary>
    /// Pending tasks that a third system left for the signed-in user (table BPM_ThirdSystemTask), shown in the
    /// same to-do list as the workflow engine's.
    /// </summary>
    public class ThirdSystemTaskCollection
    {
        private readonly int systemType;

        public ThirdSystemTaskCollection(int systemType)
        {
            this.systemType = systemType;
        }

        /// <summary>Adds the third system's running tasks of the signed-in user to the list and returns it.</summary>
        public NSBPMTaskListCollection AddThirdSystemTask(NSBPMTaskListCollection coll)
        {
            string sql = "select TaskID,StepID,ProcessName,StepName,Description,ReceiveAt,State,Account as OwnerAccount,SystemType"
                + " from BPM_ThirdSystemTask where SystemType=@SystemType and Account=@Account and State='Running' order by ReceiveAt desc";
            ParameterList pl = new ParameterList();
            pl.addParameter("@SystemType", SqlDbType.Int, 0, systemType);
            pl.addParameter("@Account", SqlDbType.NVarChar, 50, SystemUsers.Account);
            DataTable dt = new DataTable();
            DataSource.Query(sql, pl, dt);
            coll.Read(dt);
            return coll;
        }
    }
}
