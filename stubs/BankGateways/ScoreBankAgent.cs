// Stand-in for the points (积分) bank agent that ChargeScoreBankAgent calls: GET auth?appid&secret issues a
// token for a registered app (Apps), and each API call must carry a live token in Authorization. The APIs
// keep a points balance per member: score/query, score/add and score/use ({"member", "points"}).
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StubListener;

namespace BankGateways
{
    public class ScoreBankAgent : GatewayListener
    {
        public readonly Dictionary<string, string> Apps = new Dictionary<string, string>();
        private readonly HashSet<string> tokens = new HashSet<string>();
        private readonly Dictionary<string, int> points = new Dictionary<string, int>();

        protected override string Handle(StubRequest request, string body)
        {
            string path = request.Path.Trim('/');
            if (path == "auth")
            {
                string secret;
                string appid = request.Query["appid"];
                if (!Apps.TryGetValue(appid ?? "", out secret) || secret != request.Query["secret"])
                    return JsonConvert.SerializeObject(new { code = "401", msg = "appid或secret错误" });
                string token = Guid.NewGuid().ToString("N");
                tokens.Add(token);
                return JsonConvert.SerializeObject(new { code = "200", msg = "成功", data = new { appId = appid, expire = 2, token } });
            }
            if (!tokens.Contains(request.Authorization ?? ""))
                return JsonConvert.SerializeObject(new { code = "401", msg = "token无效" });
            JObject o = JObject.Parse(body);
            string member = (string)o["member"] ?? "";
            int have, change = (int?)o["points"] ?? 0;
            points.TryGetValue(member, out have);
            if (path == "score/add") have += change;
            else if (path == "score/use")
            {
                if (change > have) return JsonConvert.SerializeObject(new { code = "400", msg = "积分不足", data = new { member, points = have } });
                have -= change;
            }
            else if (path != "score/query") return JsonConvert.SerializeObject(new { code = "404", msg = "接口不存在" });
            points[member] = have;
            return JsonConvert.SerializeObject(new { code = "200", msg = "成功", data = new { member, points = have } });
        }
    }
}
