// Stand-in for the nwibms connector (IBMS building system): the alarm log of the building (repair calls and
// others), read by time range, subject and room, and after a given alarm ID.
using System.Data;

namespace nwibms
{
    public class FixInfo
    {
        public DataTable Query(string startTime, string endTime, string title, string code, string helpInput, string roomCode)
        {
            return Query(startTime, endTime, title, code, helpInput, roomCode, "0");
        }

        public DataTable Query(string startTime, string endTime, string title, string code, string helpInput, string roomCode, string afterAlarmID)
        {
            long after;
            long.TryParse(afterAlarmID, out after);
            return Building.Select(Building.Alarms, r =>
            {
                long id;
                long.TryParse(r["报警ID"].ToString(), out id);
                string room = r["楼"] + "-" + r["单元"] + "-" + r["房间"];
                return id > after
                    && (string.IsNullOrEmpty(title) || r["报警主题"].ToString().Contains(title))
                    && (string.IsNullOrEmpty(code) || r["报警ID"].ToString() == code)
                    && (string.IsNullOrEmpty(roomCode) || room == roomCode)
                    && Building.InRange(r["报警时间"].ToString(), startTime, endTime);
            });
        }
    }
}
