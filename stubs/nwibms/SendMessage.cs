// Stand-in for the nwibms connector (IBMS building system): a text message to a room's intercom terminal.
namespace nwibms
{
    public class SendMessage
    {
        public bool Send(int buildID, int unitID, int floorID, int roomID, string message, ref string returnInfo)
        {
            string room = buildID + "-" + unitID + "-" + floorID + roomID.ToString("D2");
            string room2 = buildID + "-" + floorID + roomID.ToString("D2");
            bool known = Building.Select(Building.CustomerTable, r => r["房间"].ToString() == room || (unitID == 1 && r["房间"].ToString() == room2)).Rows.Count > 0;
            if (!known || string.IsNullOrEmpty(message))
            {
                returnInfo = known ? "消息内容为空" : "房间" + room + "无终端";
                return false;
            }
            lock (Building.Messages) Building.Messages.Add(room + ":" + message);
            returnInfo = "发送成功";
            return true;
        }
    }
}
