// Stand-in for NC's fixed-asset JSON interface that StoreHouseNCAssetSync posts to (settings 30502007/9
// add, /10 dispose, pointing at StubListener on this machine): it makes one asset card per body line
// under its asset code, refuses a code that has a card already, and disposes only cards it holds.
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace StubNCAsset
{
    public static class NcAssetService
    {
        /// <summary>Asset cards: asset code -> the issue bill (sysbno) that made it.</summary>
        public static readonly Dictionary<string, string> Cards = new Dictionary<string, string>();

        public static void Register(string addPath, string deletePath)
        {
            StubListener.StubHttpHost.Map(addPath, req => Add((JObject)JObject.Parse(req.Text)["data"]));
            StubListener.StubHttpHost.Map(deletePath, req => Delete((JObject)JObject.Parse(req.Text)["data"]));
        }

        static string Answer(bool success, string errcode, string message)
        {
            return new JObject { ["success"] = success ? "1" : "0", ["errcode"] = errcode, ["message"] = message }.ToString();
        }

        static string Add(JObject data)
        {
            string bill = (string)data["head"]["sysbno"];
            JArray body = (JArray)data["body"];
            lock (Cards)
            {
                foreach (JToken line in body)
                {
                    string code = (string)line["assetCode"];
                    if (string.IsNullOrEmpty(code)) return Answer(false, "1000", "资产编码为空");
                    if (Cards.ContainsKey(code)) return Answer(false, "1001", "资产编码" + code + "已存在");
                }
                foreach (JToken line in body) Cards[(string)line["assetCode"]] = bill;
            }
            return Answer(true, "", "单据" + bill + "生成资产卡片" + body.Count + "张");
        }

        static string Delete(JObject data)
        {
            JArray body = (JArray)data["body"];
            lock (Cards)
            {
                foreach (JToken line in body)
                    if (!Cards.ContainsKey((string)line["assetcode"])) return Answer(false, "1002", "资产卡片" + (string)line["assetcode"] + "不存在");
                foreach (JToken line in body) Cards.Remove((string)line["assetcode"]);
            }
            return Answer(true, "", "减少资产卡片" + body.Count + "张");
        }
    }
}
