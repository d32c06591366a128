// Stand-in for the nwibms connector (IBMS building system): residents and their relations. A resident synced
// to a room gets an identity card number.
using System.Data;

namespace nwibms
{
    public class CustomerSync
    {
        public BelleRia.Base.ReturnCode SyncCustomer(string roomCode, string customerCode, string customerName, string gender, string birthday, string remark)
        {
            if (string.IsNullOrEmpty(roomCode) || string.IsNullOrEmpty(customerCode) || string.IsNullOrEmpty(customerName))
                return Building.Result(false, "房间、客户编码、客户名称不能为空");
            lock (Building.CustomerTable)
            {
                DataRow r;
                if (!Building.Customers.TryGetValue(customerCode, out r))
                {
                    r = Building.CustomerTable.NewRow();
                    r["客户编码"] = customerCode;
                    r["卡号"] = "IC" + customerCode.PadLeft(8, '0');
                    Building.CustomerTable.Rows.Add(r);
                    Building.Customers[customerCode] = r;
                }
                r["房间"] = roomCode; r["客户名称"] = customerName; r["性别"] = gender; r["生日"] = birthday; r["关系"] = "";
            }
            return Building.Result(true, "同步成功");
        }

        public BelleRia.Base.ReturnCode DelRelationCustomer(string customerCode)
        {
            lock (Building.CustomerTable)
            {
                foreach (DataRow r in Building.CustomerTable.Select("主客户编码 = '" + (customerCode ?? "").Replace("'", "''") + "'"))
                    Building.CustomerTable.Rows.Remove(r);
            }
            return Building.Result(true, "删除成功");
        }

        public BelleRia.Base.ReturnCode SyncRelationCustomer(string customerCode, string relation, string customerName, string gender, string birthday)
        {
            lock (Building.CustomerTable)
            {
                DataRow main;
                if (customerCode == null || !Building.Customers.TryGetValue(customerCode, out main))
                    return Building.Result(false, "主客户不存在");
                DataRow r = Building.CustomerTable.NewRow();
                r["房间"] = main["房间"]; r["客户名称"] = customerName; r["性别"] = gender; r["生日"] = birthday;
                r["关系"] = relation; r["主客户编码"] = customerCode;
                r["卡号"] = main["卡号"] + "-" + (Building.CustomerTable.Select("主客户编码 = '" + customerCode.Replace("'", "''") + "'").Length + 1);
                Building.CustomerTable.Rows.Add(r);
            }
            return Building.Result(true, "同步成功");
        }
    }
}
