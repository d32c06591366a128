// Stand-in for the nwibms connector (IBMS building system): states of the BA (building automation) devices.
using System.Data;

namespace nwibms
{
    public class BAControl
    {
        public DataTable GetBAControlData(string deviceName, string startTime, string endTime, string status)
        {
            return Building.Select(Building.Devices, r =>
                (string.IsNullOrEmpty(deviceName) || r["设备描述"].ToString().Contains(deviceName))
                && (string.IsNullOrEmpty(status) || r["状态"].ToString() == status)
                && Building.InRange(r["时间"].ToString(), startTime, endTime));
        }
    }
}
