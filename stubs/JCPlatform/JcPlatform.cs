// Stand-in for the central-procurement (集采) platform's JSON interface that StoreHouseJCSync posts to
// (settings 30502009/2 and /3 point at StubListener on this machine): it books the receipts it is told
// about and takes red offsets only against a receipt it knows, answering {success, data}.
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace StubJCPlatform
{
    public static class JcPlatform
    {
        /// <summary>Booked receipts: receipt number -> material id -> quantity returned by red offsets.</summary>
        public static readonly Dictionary<string, Dictionary<long, int>> Receipts = new Dictionary<string, Dictionary<long, int>>();

        public static void Register(string inBillPath, string redBillPath)
        {
            StubListener.StubHttpHost.Map(inBillPath, req => InBill(JObject.Parse(req.Text)));
            StubListener.StubHttpHost.Map(redBillPath, req => RedBill(JObject.Parse(req.Text)));
        }

        static string Answer(bool success, string data)
        {
            return new JObject { ["success"] = success, ["data"] = data }.ToString();
        }

        static string InBill(JObject request)
        {
            string sn = (string)request["present_inbound_sn"];
            JArray items = request["items"] as JArray;
            if (string.IsNullOrEmpty(sn) || items == null || items.Count == 0) return Answer(false, "入库单号或物资为空");
            lock (Receipts)
            {
                string old = (string)request["original_inbound_sn"];
                if (!string.IsNullOrEmpty(old) && old != sn) Receipts.Remove(old);
                var lines = new Dictionary<long, int>();
                foreach (JToken item in items) lines[(long)item["material_id"]] = 0;
                Receipts[sn] = lines;
            }
            return Answer(true, "入库单" + sn + "已更新");
        }

        static string RedBill(JObject request)
        {
            string sn = (string)request["inbound_sn"];
            lock (Receipts)
            {
                Dictionary<long, int> lines;
                if (sn == null || !Receipts.TryGetValue(sn, out lines)) return Answer(false, "入库单" + sn + "不存在");
                foreach (JToken m in (JArray)request["material"] ?? new JArray())
                {
                    long id = (long)m["id"];
                    if (!lines.ContainsKey(id)) return Answer(false, "入库单" + sn + "没有物资" + id);
                    lines[id] += (int)m["num"];
                }
            }
            return Answer(true, "入库单" + sn + "已红冲");
        }
    }
}
