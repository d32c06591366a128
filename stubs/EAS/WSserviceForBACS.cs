// Stand-in for the generated client of the EAS BACS service (WyglClass.WSserviceForBACS):
// deleteBySourceId removes a source bill that EAS holds and answers {success, message} as JSON.
using Newtonsoft.Json.Linq;

namespace WyglClass.WSserviceForBACS
{
    public class WSserviceForBACSSrvProxyService
    {
        public string deleteBySourceId(string json)
        {
            var req = JObject.Parse(json);
            string id = (string)req["sourceBillId"];
            bool removed;
            lock (StubEas.EasSystem.SourceBills) removed = id != null && StubEas.EasSystem.SourceBills.Remove(id);
            return new JObject { ["success"] = removed, ["message"] = removed ? "" : "单据" + id + "不存在" }.ToString();
        }
    }
}
