// Stand-in for ABC's (农行) TrustPay server, the endpoint that com.abc.trustpay.client posts to: direct-debit
// agreements (sign with an SMS code, confirm, resend), agent payments against the Ledger, and the daily
// settlement statement of the payments it accepted. Point the appSetting TrustPayServerURL at Url.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StubListener;

namespace BankGateways
{
    public class AbcTrustPayServer : GatewayListener
    {
        public readonly Ledger Ledger = new Ledger();
        /// <summary>The SMS code last sent for each signing order.</summary>
        public readonly Dictionary<string, string> SentCodes = new Dictionary<string, string>();
        private readonly Dictionary<string, string> pendingCards = new Dictionary<string, string>();
        private readonly Dictionary<string, string> agreements = new Dictionary<string, string>();
        private readonly List<string[]> settled = new List<string[]>();
        private readonly Random random = new Random();

        public AbcTrustPayServer(string url) : base(url)
        {
        }

        protected override string Handle(StubRequest request, string body)
        {
            JObject o = JObject.Parse(body);
            string trx = (string)o["TrxType"];
            var r = o["Request"].ToObject<Dictionary<string, string>>();
            Func<string, string> get = k => r.ContainsKey(k) ? r[k] ?? "" : "";
            var reply = new Dictionary<string, string> { { "TrxType", trx }, { "OrderNo", get("OrderNo") } };
            string error = null;
            switch (trx)
            {
                case "AgentSignContract":
                    if (get("OrderNo") == "" || get("CardNo") == "" || get("MobileNo") == "" || get("AccName") == "" || get("CertificateNo") == "")
                        error = "签约信息不完整";
                    else
                    {
                        pendingCards[get("OrderNo")] = get("CardNo");
                        SendCode(get("OrderNo"));
                    }
                    break;
                case "AgentSignResend":
                    if (!pendingCards.ContainsKey(get("OrderNo"))) error = "订单不存在";
                    else SendCode(get("OrderNo"));
                    break;
                case "AgentSignConfirm":
                    string code;
                    if (!SentCodes.TryGetValue(get("OrderNo"), out code)) error = "订单不存在";
                    else if (code != get("VerifyCode")) error = "验证码错误";
                    else
                    {
                        string signNo = "AS" + get("OrderNo");
                        agreements[signNo] = pendingCards[get("OrderNo")];
                        SentCodes.Remove(get("OrderNo"));
                        reply["AgentSignNo"] = signNo;
                    }
                    break;
                case "AgentPay":
                    string card;
                    decimal amount;
                    if (!agreements.TryGetValue(get("AgentSignNo"), out card) || card != get("CardNo")) error = "未签约或协议与卡号不符";
                    else if (!decimal.TryParse(get("Amount"), NumberStyles.Number, CultureInfo.InvariantCulture, out amount)) error = "金额错误";
                    else if ((error = Ledger.Debit(card, amount)) == null)
                        settled.Add(new[] { get("OrderDate"), get("OrderTime"), get("OrderNo"), amount.ToString("0.00", CultureInfo.InvariantCulture), trx });
                    break;
                case "Settle":
                    var rows = settled.Where(x => x[0] == get("SettleDate")).ToList();
                    reply["DetailRecords"] = string.Join("^^", new[] { get("SettleDate") + "|" + rows.Count }.Concat(rows.Select(x => string.Join("|", x))));
                    break;
                default:
                    error = "不支持的交易";
                    break;
            }
            reply["ReturnCode"] = error == null ? "0000" : "2001";
            reply["ErrorMessage"] = error ?? "交易成功";
            return JsonConvert.SerializeObject(reply);
        }

        private void SendCode(string orderNo)
        {
            SentCodes[orderNo] = random.Next(100000, 999999).ToString();
        }
    }
}
