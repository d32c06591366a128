// Stand-in for the IBMS building-management system that the nwibms connector talks to. The system itself
// (gates, intercom terminals, alarm panels, BA controllers) is not rebuilt: this class holds its state, which
// the connector's calls change and read. Devices' own events (repair alarms, BA states, gate passes) are
// rows that the building adds to Alarms, Devices and Passes.
using System.Collections.Generic;
using System.Data;

namespace nwibms
{
    public static class Building
    {
        public static readonly Dictionary<string, DataRow> Customers = new Dictionary<string, DataRow>();
        public static readonly DataTable CustomerTable = Table("房间", "客户编码", "客户名称", "性别", "生日", "关系", "主客户编码", "卡号");
        public static readonly DataTable Autos = Table("房间", "车辆描述", "车牌号", "品牌", "预约时间", "外来车辆");
        public static readonly DataTable Passes = Table("客户名称", "房间", "车牌号", "进出", "时间");
        public static readonly DataTable Alarms = Table("报警ID", "报警时间", "报警主题", "报警内容", "报警处理意见", "报警处理时间", "报警处理人",
            "报警责任人", "报警处理结果", "报警回馈时间", "报警状态", "楼", "单元", "房间");
        public static readonly DataTable Devices = Table("设备描述", "设备型号", "IP地址", "楼名称", "单元名称", "端口号", "端口描述", "状态", "时间");
        public static readonly List<string> Messages = new List<string>();

        private static DataTable Table(params string[] columns)
        {
            DataTable dt = new DataTable();
            foreach (string c in columns) dt.Columns.Add(c);
            return dt;
        }

        internal static DataTable Select(DataTable source, System.Func<DataRow, bool> keep)
        {
            lock (source)
            {
                DataTable result = source.Clone();
                foreach (DataRow r in source.Rows)
                    if (keep(r)) result.ImportRow(r);
                return result;
            }
        }

        internal static bool InRange(string time, string start, string end)
        {
            System.DateTime t, s, e;
            if (!System.DateTime.TryParse(time, out t)) return string.IsNullOrEmpty(start) && string.IsNullOrEmpty(end);
            if (!string.IsNullOrEmpty(start) && System.DateTime.TryParse(start, out s) && t < s) return false;
            if (!string.IsNullOrEmpty(end) && System.DateTime.TryParse(end, out e) && t > e) return false;
            return true;
        }

        internal static BelleRia.Base.ReturnCode Result(bool ok, string message)
        {
            return new BelleRia.Base.ReturnCode { Code = ok ? 100 : -100, Message = message, Summary = message };
        }
    }
}
