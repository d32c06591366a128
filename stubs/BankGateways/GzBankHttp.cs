// Stand-in for the GZ bank's (广银) HTTP side, on StubHttpHost. The withholding service that TrustPaySend4 posts a batch
// to, once (param 30350067/3, its path .../dstnormalcharge/startWithhold rewritten): .../wygl_mobilePayment/Pay2/startWithhold
// takes the batch by its number (batno) from the property database of dbid (Databases), debits each line not yet collected
// (its card, its amount) from the Ledger, keeping the record number of each debit ("1", dbid in two digits, line ID, 16
// digits), and answers {respid, respmsg} ("00" when the batch was taken); .../Pay1/startWithhold opens the link.
// The payment relay (code 5304) that AgentPaymentInterface posts to (param 30350067/7): the body is the request JSON
// AES-encrypted with the channel's key (param 30350067/11); the relay takes the payment message it carries.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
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
        /// <summary>The connection strings of the property databases the withholding service reads batches from, by dbid.</summary>
        public readonly Dictionary<string, string> Databases = new Dictionary<string, string>();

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
            string database;
            int dbid;
            lock (Databases) Databases.TryGetValue(r.Query["dbid"] ?? "", out database);
            if (database == null || !int.TryParse(r.Query["dbid"], out dbid)) return JsonConvert.SerializeObject(new { respid = "E002", respmsg = "数据库不存在" });
            var lines = new DataTable();
            using (var read = new SqlDataAdapter("select d.ID, d.CustaccNo, d.PayMoney from Wygl_Charge_KftRemittingBankDetail d join Wygl_Charge_KftRemittingBank k on k.ID = d.KftID where k.BatNo = @batno", database))
            {
                read.SelectCommand.Parameters.AddWithValue("@batno", r.Query["batno"] ?? "");
                read.Fill(lines);
            }
            if (lines.Rows.Count == 0) return JsonConvert.SerializeObject(new { respid = "E002", respmsg = "批次不存在" });
            int paid = 0, refused = 0;
            lock (Debits)
                foreach (DataRow line in lines.Rows)
                {
                    string no = ("1" + dbid.ToString("00") + line["ID"]).PadLeft(16, '0');
                    if (Debits.Any(d => d.Key == no)) continue;
                    decimal amount = Convert.ToDecimal(line["PayMoney"]);
                    string error;
                    lock (Ledger) error = Ledger.Debit((string)line["CustaccNo"], amount);
                    if (error == null) { Debits.Add(new KeyValuePair<string, decimal>(no, amount)); paid++; }
                    else refused++;
                }
            return JsonConvert.SerializeObject(new { respid = "00", respmsg = "代扣完成:成功" + paid + ",失败" + refused });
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
