// Stand-in for the Elralor business-finance interface (settings 303534100/1..3, served by StubListener): a GET of the token
// endpoint with an appid issues a token as {"data":{"token":...}}; the bill endpoints book a receivable or receipt bill sent
// with a token it issued, when the bill's total is the sum of its lines, and answer [{"messageType":"1","billNo":...}], else
// messageType "0" with the reason.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StubElralor
{
    public class ElralorBill { public string BillNo, BillType, Corp, ImageCode; public decimal Total; public int Lines; }

    public static class ElralorApi
    {
        public static readonly List<ElralorBill> Bills = new List<ElralorBill>();
        static readonly HashSet<string> tokens = new HashSet<string>();
        static int seq;

        public static void Register(string tokenPath)
        {
            StubListener.StubHttpHost.Map(tokenPath, r =>
            {
                if (string.IsNullOrEmpty(r.Query["appid"])) return new JObject { ["data"] = "", ["msg"] = "appid为空" }.ToString();
                string token = Guid.NewGuid().ToString("N");
                lock (tokens) tokens.Add(token);
                return new JObject { ["data"] = new JObject { ["token"] = token } }.ToString();
            });
        }

        /// <summary>A bill endpoint (receivable bills: amount per line; receipts: dfbbje per line, total ybje).</summary>
        public static void RegisterBills(string path)
        {
            StubListener.StubHttpHost.Map(path, r =>
            {
                bool known; lock (tokens) known = tokens.Contains(r.Headers["token"] ?? "");
                if (!known) return Reply("0", null, "token无效");
                JObject bill = JObject.Parse(r.Text);
                string type = (string)bill["billType"];
                var body = (JObject)bill["jsonObject"];
                var lines = (JArray)body["xscEntityDetailList"] ?? new JArray();
                Func<JToken, decimal> amount = t => decimal.Parse((string)t ?? "0", CultureInfo.InvariantCulture);
                decimal total = amount(type == "receipt" ? body["ybje"] : body["totalAmount"]);
                decimal sum = lines.Sum(l => amount(type == "receipt" ? l["dfbbje"] : l["amount"]));
                if (string.IsNullOrEmpty((string)body["businessFinanceCorp"])) return Reply("0", null, "公司编码为空");
                if (lines.Count == 0 || total != sum) return Reply("0", null, "表头金额" + total + "与表体合计" + sum + "不符");
                lock (Bills)
                {
                    string no = (type == "receipt" ? "SK" : "YS") + (++seq).ToString("D6");
                    Bills.Add(new ElralorBill { BillNo = no, BillType = type, Corp = (string)body["businessFinanceCorp"], ImageCode = (string)body["imageCode"], Total = total, Lines = lines.Count });
                    return Reply("1", no, null);
                }
            });
        }

        static string Reply(string messageType, string billNo, string error)
        {
            return new JArray(new JObject { ["messageType"] = messageType, ["billNo"] = billNo, ["billId"] = billNo, ["errorInfo"] = error }).ToString();
        }
    }
}
