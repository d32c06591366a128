// Stand-in for the nwibms connector (IBMS building system): vehicles admitted at the car-park gates, and the
// gate passes that the gates record.
using System.Data;

namespace nwibms
{
    public class AutoInfoSync
    {
        public BelleRia.Base.ReturnCode AddAutoInfo(string roomCode, string description, string autoNo, string brand, string reservationTime)
        {
            return Add(roomCode, description, autoNo, brand, reservationTime, "0");
        }

        public BelleRia.Base.ReturnCode AddOuterAutoInfo(string roomCode, string description, string autoNo, string brand, string reservationTime)
        {
            return Add(roomCode, description, autoNo, brand, reservationTime, "1");
        }

        private BelleRia.Base.ReturnCode Add(string roomCode, string description, string autoNo, string brand, string reservationTime, string outer)
        {
            if (string.IsNullOrEmpty(roomCode) || string.IsNullOrEmpty(autoNo))
                return Building.Result(false, "房间、车牌号不能为空");
            lock (Building.Autos)
            {
                if (Find(autoNo) != null) return Building.Result(false, "车牌号已存在");
                Building.Autos.Rows.Add(roomCode, description, autoNo, brand, reservationTime, outer);
            }
            return Building.Result(true, "同步成功");
        }

        public BelleRia.Base.ReturnCode DelAutoInfo(string autoNo)
        {
            lock (Building.Autos)
            {
                DataRow r = Find(autoNo);
                if (r == null) return Building.Result(false, "车辆不存在");
                Building.Autos.Rows.Remove(r);
            }
            return Building.Result(true, "删除成功");
        }

        public BelleRia.Base.ReturnCode UpdateAutoInfo(string autoNo, string newAutoNo, string description, string brand)
        {
            lock (Building.Autos)
            {
                DataRow r = Find(autoNo);
                if (r == null) return Building.Result(false, "车辆不存在");
                if (!string.IsNullOrEmpty(newAutoNo)) r["车牌号"] = newAutoNo;
                r["车辆描述"] = description; r["品牌"] = brand;
            }
            return Building.Result(true, "修改成功");
        }

        public DataTable QueryAutoInOutRecord(string customerName, string roomCode, string autoNo, string inOut, string startTime, string endTime)
        {
            return Building.Select(Building.Passes, r =>
                (string.IsNullOrEmpty(customerName) || r["客户名称"].ToString().Contains(customerName))
                && (string.IsNullOrEmpty(roomCode) || r["房间"].ToString() == roomCode)
                && (string.IsNullOrEmpty(autoNo) || r["车牌号"].ToString().Contains(autoNo))
                && (string.IsNullOrEmpty(inOut) || r["进出"].ToString() == inOut)
                && Building.InRange(r["时间"].ToString(), startTime, endTime));
        }

        private static DataRow Find(string autoNo)
        {
            foreach (DataRow r in Building.Autos.Rows)
                if (r["车牌号"].ToString() == autoNo) return r;
            return null;
        }
    }
}
