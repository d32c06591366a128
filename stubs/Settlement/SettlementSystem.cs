// Stand-in for the ELROTIX settlement system (settings 3035151070/1..3, served by StubListener):
// an OAuth password grant issues a bearer token; sales orders and receipts sent with a valid token
// are booked by sourceSystemNum and answered with retCode 000000, others with 999999 and the reason.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Newtonsoft.Json.Linq;

namespace StubSettlement
{
    public class SettlementDoc { public string Kind, SourceSystemNum, ServiceId; public decimal Amount; }

    public static class SettlementSystem
    {
        public static readonly List<SettlementDoc> Booked = new List<SettlementDoc>();
        static readonly HashSet<string> tokens = new HashSet<string>();

        public static void Register(string tokenPath, string salePath, string receiptPath)
        {
            StubListener.StubHttpHost.Map(tokenPath, Token);
            StubListener.StubHttpHost.Map(salePath, r => Import(r, "sale", "arSalesOrders", "settleAmount"));
            StubListener.StubHttpHost.Map(receiptPath, r => Import(r, "receipt", "arReceiptHeadersList", "receiptAmount"));
        }

        static string Token(StubListener.StubRequest req)
        {
            var f = HttpUtility.ParseQueryString(req.Text);
            if (f["grant_type"] != "password" || string.IsNullOrEmpty(f["client_id"]) || string.IsNullOrEmpty(f["client_secret"]) || string.IsNullOrEmpty(f["username"]) || string.IsNullOrEmpty(f["password"]))
                throw new UnauthorizedAccessException("invalid_grant");
            string t = Guid.NewGuid().ToString("N");
            lock (tokens) tokens.Add(t);
            return new JObject { ["access_token"] = t, ["token_type"] = "bearer" }.ToString();
        }

        static string Reply(string code, string message)
        {
            var ret = new JArray();
            if (message != null) ret.Add(new JObject { ["retMessage"] = message });
            return new JObject { ["shead"] = new JObject { ["retCode"] = code, ["ret"] = ret } }.ToString();
        }

        static string Import(StubListener.StubRequest req, string kind, string listName, string amountName)
        {
            string auth = req.Authorization ?? "";
            bool ok; lock (tokens) ok = auth.StartsWith("Bearer ") && tokens.Contains(auth.Substring(7));
            if (!ok) return Reply("999999", "token无效");
            var body = JObject.Parse(req.Text);
            string serviceId = (string)body["shead"]?["serviceId"];
            var docs = body[listName] as JArray;
            if (string.IsNullOrEmpty(serviceId)) return Reply("999999", "serviceId为空");
            if (docs == null || docs.Count == 0) return Reply("999999", "没有单据");
            lock (Booked)
            {
                foreach (JObject d in docs)
                {
                    string num = (string)d["sourceSystemNum"];
                    decimal amount; decimal.TryParse((string)d[amountName], out amount);
                    if (amount <= 0) return Reply("999999", num + "金额必须大于0");
                    if (Booked.Any(b => b.Kind == kind && b.SourceSystemNum == num)) return Reply("999999", num + "重复推送");
                    Booked.Add(new SettlementDoc { Kind = kind, SourceSystemNum = num, ServiceId = serviceId, Amount = amount });
                }
            }
            return Reply("000000", null);
        }
    }
}
