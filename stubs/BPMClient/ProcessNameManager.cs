// Stand-in for the workflow engine's client SDK (BPM.Client.ProcessNameManager): the names of all processes in the store.
namespace BPM.Client
{
    public static class ProcessNameManager
    {
        public static BPMObjectNameCollection GetProcessNames(BPMConnection cn)
        {
            BPMObjectNameCollection names = new BPMObjectNameCollection();
            foreach (System.Data.DataRow row in cn.Select("SELECT DISTINCT ProcessName FROM BPMStoreProcess ORDER BY ProcessName", null).Rows)
                names.Add(row[0].ToString());
            return names;
        }
    }
}
