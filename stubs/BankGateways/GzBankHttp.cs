// Stand-in for the GZ bank's (广银) HTTP side, on StubHttpHost. The withholding service that TrustPaySend4 posts a batch
// to (param 30350067/3, its path .../dstnormalcharge/startWithhold rewritten): .../wygl_mobilePayment/Pay2/startWithhold
// debits ACCNO by RemittingBankMoney from the Ledger and answers {respid, respmsg} ("00" when debited), keeping the
// record number of each debit ("1", dbid in two digits, line ID, 16 digits); .../Pay1/startWithhold opens the link.
// The payment relay (code 5304) that AgentPaymentInterface posts to (param 30350067/7): the body is the request JSON
// AES-encrypted with the channel's key (param 30350067/11); the relay takes the payment message it carries.
using System.Collections.Generic;
using System.Globalization;
using BelleRia;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StubListener;

namespace BankGateways
{
    public class GzBankHttp
    {
        public readonly Ledger Ledger = new Ledger();
        /// <summary>Record number and amount of each debit the withholding service made.</summary>
        public readonly List<KeyValuePair<string, decimal>> Debits = new List<KeyValuePair<string, decimal>>();
        /// <summary>The "Data" part of each payment request the relay took.</summary>
        public readonly List<JObject> Payments = new List<JObject>();
        /// <summary>The AES key the relay shares with the channel.</summary>
        public string Key;

        public GzBankHttp(int port)
        {
            string url = StubHttpHost.Start(port);
            WithholdUrl = url + "/gz/dstnormalcharge/startWithhold";
            RelayUrl = url + "/gz/relay";
            StubHttpHost.Map("/gz/wygl_mobilePayment/Pay2/startWithhold", Withhold);
            StubHttpHost.Map("/gz/wygl_mobilePayment/Pay1/startWithhold", r => JsonConvert.SerializeObject(new { respid = "00", respmsg = "连接已建立" }));
            StubHttpHost.Map("/gz/relay", Relay);
        }

        public string WithholdUrl { get; private set; }
        public string RelayUrl { get; private set; }

        private string Withhold(StubRequest r)
        {
            decimal amount;
            int dbid;
            string error;
            if (!decimal.TryParse(r.Query["RemittingBankMoney"], NumberStyles.Number, CultureInfo.InvariantCulture, out amount)) error = "金额错误";
            else if (!int.TryParse(r.Query["dbid"], out dbid) || string.IsNullOrEmpty(r.Query["ID"])) error = "记录号错误";
            else
            {
                lock (Ledger) error = Ledger.Debit(r.Query["ACCNO"], amount);
                if (error == null)
                    lock (Debits) Debits.Add(new KeyValuePair<string, decimal>(("1" + dbid.ToString("00") + r.Query["ID"]).PadLeft(16, '0'), amount));
            }
            return JsonConvert.SerializeObject(new { respid = error == null ? "00" : "E001", respmsg = error ?? "代扣成功" });
        }

        private string Relay(StubRequest r)
        {
            JObject request;
            try { request = JObject.Parse(AES.Decrypt(r.Text, Key)); }
            catch (System.Exception) { return JsonConvert.SerializeObject(new { Response = new { Head = new { NWRespCode = "9999", NWErrMsg = "报文解密失败" } } }); }
            if ((string)request.SelectToken("Request.Head.NWCode") != "5304" || string.IsNullOrEmpty((string)request.SelectToken("Request.Data.Msg")))
                return JsonConvert.SerializeObject(new { Response = new { Head = new { NWRespCode = "9999", NWErrMsg = "请求无效" } } });
            lock (Payments) Payments.Add((JObject)request.SelectToken("Request.Data"));
            return JsonConvert.SerializeObject(new { Response = new { Head = new { NWRespCode = "0000", NWErrMsg = "" } } });
        }
    }
}
