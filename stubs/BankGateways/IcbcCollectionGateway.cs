// Stand-in for ICBC's (工行) collection gateway: /login checks sign = md5(sysid + key) for the system numbers
// it knows (SystemKeys) and opens a session; /batchTRNDetail debits one line (accno, amount) from the Ledger
// for a live session and answers {respid, respmsg}.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StubListener;

namespace BankGateways
{
    public class IcbcCollectionGateway : GatewayListener
    {
        public readonly Ledger Ledger = new Ledger();
        public readonly Dictionary<string, string> SystemKeys = new Dictionary<string, string>();
        private readonly HashSet<string> sessions = new HashSet<string>();

        protected override string Handle(StubRequest request, string body)
        {
            JObject o = JObject.Parse(body);
            string error;
            if (request.Path.EndsWith("/login"))
            {
                string key;
                string sysid = (string)o["sysid"];
                if (!SystemKeys.TryGetValue(sysid ?? "", out key) || Md5(sysid + key) != (string)o["sign"])
                    return JsonConvert.SerializeObject(new { respid = "E100", respmsg = "签名错误" });
                string session = Guid.NewGuid().ToString("N");
                sessions.Add(session);
                return JsonConvert.SerializeObject(new { respid = "0000", respmsg = "登录成功", session });
            }
            decimal amount;
            if (!sessions.Contains((string)o["sessionParams"] ?? "")) error = "会话无效";
            else if (!decimal.TryParse((string)o["amount"], NumberStyles.Number, CultureInfo.InvariantCulture, out amount)) error = "金额错误";
            else error = Ledger.Debit((string)o["accno"], amount);
            return JsonConvert.SerializeObject(new { respid = error == null ? "0000" : "E001", respmsg = error ?? "扣款成功" });
        }

        private static string Md5(string s)
        {
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLower();
        }
    }
}
