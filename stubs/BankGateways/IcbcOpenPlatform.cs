// Stand-in for ICBC's open platform endpoint of the signing interface ICBC_PEEBANK_CERTVERIFY_NEW, called by
// sdk_cop.DefaultIcbcClient: without verify_code it checks the holder's data and "texts" a code (SentCodes by
// send_no, the reply's send_no); with verify_code and send_no it confirms the agreement.
using System;
using System.Collections.Generic;
using System.Net;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BankGateways
{
    public class IcbcOpenPlatform : GatewayListener
    {
        public readonly Dictionary<string, string> SentCodes = new Dictionary<string, string>();
        public readonly HashSet<string> Agreements = new HashSet<string>();
        private readonly Random random = new Random();

        protected override string Handle(HttpListenerRequest request, string body)
        {
            var form = body.Split('&').Select(p => p.Split(new[] { '=' }, 2))
                .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p.Length > 1 ? p[1].Replace('+', ' ') : ""));
            JObject biz = JObject.Parse(form["biz_content"]);
            Func<string, string> get = k => (string)biz[k] ?? "";
            int code = 0;
            string msg = "处理成功", sendNo = null;
            if (get("verify_code") == "")
            {
                if (get("mobile") == "" || get("acct_no") == "" || get("acct_name") == "" || get("id_no") == "")
                {
                    code = 1001;
                    msg = "签约信息不完整";
                }
                else
                {
                    sendNo = Guid.NewGuid().ToString("N").Substring(0, 20);
                    SentCodes[sendNo] = random.Next(100000, 999999).ToString();
                }
            }
            else
            {
                string sent;
                if (!SentCodes.TryGetValue(get("send_no"), out sent) || sent != get("verify_code"))
                {
                    code = 1002;
                    msg = "验证码错误";
                }
                else
                {
                    SentCodes.Remove(get("send_no"));
                    Agreements.Add(get("acct_no"));
                }
            }
            return JsonConvert.SerializeObject(new { response_biz_content = new { return_code = code, return_msg = msg, msg_id = form["msg_id"], send_no = sendNo } });
        }
    }
}
