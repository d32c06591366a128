// Stand-in for NC's signed JSON bill interface that DoHttpPost.DoPostJsonForYJLLS posts to (NC's interface address, param
// 30320002/1, served by StubListener). The headers name the account set (fromsys), its organisation key (key), the method
// (pushGatherBill, pushCmpPayBill, pushRecBill) and the sign: MD5 of key + the account set's secret + the minute
// (yyyyMMddHHmm). A signed bill is booked in NcLedger and answered {"success":"1","message":document number}, else
// success "0" with the reason.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace StubNcErp
{
    public static class NcJsonInterface
    {
        /// <summary>The account sets NC knows: code → { organisation key, secret }.</summary>
        public static readonly Dictionary<string, string[]> Accounts = new Dictionary<string, string[]>();

        public static void Register(string path)
        {
            StubListener.StubHttpHost.Map(path, Push);
        }

        static string Push(StubListener.StubRequest req)
        {
            string[] account;
            lock (Accounts) Accounts.TryGetValue(req.Headers["fromsys"] ?? "", out account);
            if (account == null || account[0] != req.Headers["key"]) return Reply("0", "账套或组织不存在");
            DateTime now = DateTime.Now;
            if (!new[] { now, now.AddMinutes(-1) }.Any(t => Md5(account[0] + account[1] + t.ToString("yyyyMMddHHmm")) == req.Headers["sign"]))
                return Reply("0", "签名错误");
            // the bill kind, and the names of its header, its lines, its total and a line's amount, as the client serialises it
            string[] kind;
            switch (req.Headers["method"])
            {
                case "pushGatherBill": kind = new[] { "SK", "CollectionBillHeaderBz", "CollectionBillBodyBz", "bbje", "dfbbje" }; break;
                case "pushCmpPayBill": kind = new[] { "FK", "BzPaymentBillHeader", "BzPaymentBillBodys", "totle", "amount" }; break;
                case "pushRecBill": kind = new[] { "YS", "BzReceivableBillHeader", "BzReceivableBillBodys", "totle", "amount" }; break;
                default: return Reply("0", "方法不存在:" + req.Headers["method"]);
            }
            JObject bill = JObject.Parse(req.Text);
            JObject head = bill[kind[1]] as JObject ?? new JObject();
            var lines = (bill[kind[2]] as JArray ?? new JArray()).Select(l => (string)l[kind[4]]);
            string[] r = NcLedger.Book(kind[0], (string)head["corp"], (string)head["filldate"], (string)head[kind[3]], lines, (string)head["fromsys"]);
            return Reply(r[0], r[1]);
        }

        static string Md5(string text)
        {
            using (MD5 md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        static string Reply(string success, string message)
        {
            return new JObject { ["success"] = success, ["message"] = message }.ToString();
        }
    }
}
