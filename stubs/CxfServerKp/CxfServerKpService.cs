// Stand-in for the Aisino CxfServerKp e-invoice web service (provider 3), an outside HTTP service on a port of its
// own of the stub host (stubs/Listener). Requests are form posts "order=<com.aisino.DESDZFP-encrypted JSON>":
//   .../cxfKp/cxfServerKpOrderSync.action  an order {identity, order{orderno, buyername, fpdm, fphm, clerk, detail[]}}:
//       issues the invoice through the TaxPlatform stand-in, answers {status, message, fpqqlsh};
//   .../ecOd/queryElectricKp.action        {identity, fpqqlsh[] | orderno[]}: answers the invoices found
//       {result, errorMsg, list[{c_fphm, c_fpdm, c_url, c_jpg_url, c_fpqqlsh, c_status, c_resultmsg}]}.
using System;
using com.aisino;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StubListener;
using TaxPlatform;

namespace Stubs.CxfServerKp
{
    public class CxfServerKpService
    {
        /// <summary>The base URL of the service (for the setting that names it).</summary>
        public string Url { get; private set; }

        public static CxfServerKpService Start()
        {
            var s = new CxfServerKpService();
            s.Url = StubHttpHost.Serve(0, r => s.Handle(r.Path, r.Text));
            return s;
        }

        string Handle(string path, string body)
        {
            try
            {
                int at = body.IndexOf("order=", StringComparison.Ordinal);
                JObject req = JObject.Parse(new DESDZFP().Decrypt(body.Substring(at + 6)));
                return path.EndsWith("/cxfKp/cxfServerKpOrderSync.action") ? Order(req)
                    : path.EndsWith("/ecOd/queryElectricKp.action") ? Query(req)
                    : "{\"status\":\"9404\",\"message\":\"no such action\"}";
            }
            catch (Exception ex) when (ex is FormatException || ex is JsonException || ex is ArgumentException || ex is System.Security.Cryptography.CryptographicException)
            {
                return "{\"status\":\"9999\",\"message\":\"报文解析失败\"}";
            }
        }

        static string Order(JObject req)
        {
            var order = (JObject)req["order"];
            if (string.IsNullOrEmpty((string)req["identity"])) return Status("9101", "identity无效", null);
            var detail = order["detail"] as JArray;
            if (detail == null || detail.Count == 0) return Status("9999", "发票明细不能为空", null);
            decimal amount = 0;
            foreach (var d in detail) amount += decimal.Parse((string)d["taxamt"] ?? "0");
            try
            {
                var inv = Platform.Issue((string)order["orderno"], (string)order["saletaxnum"], (string)order["buyername"],
                    (string)order["fphm"], (string)order["fpdm"], amount, (string)order["clerk"]);
                return Status("0000", "同步成功", inv.Serial);
            }
            catch (ArgumentException ex) { return Status("9999", ex.Message, null); }
        }

        static string Query(JObject req)
        {
            if (string.IsNullOrEmpty((string)req["identity"])) return "{\"result\":\"failure\",\"errorMsg\":\"identity无效\",\"list\":[]}";
            var list = new JArray();
            foreach (var key in (JArray)(req["fpqqlsh"] ?? req["orderno"]) ?? new JArray())
            {
                var inv = Platform.FindBySerial((string)key);
                if (inv != null)
                    list.Add(new JObject { ["c_fphm"] = inv.InvoiceNo, ["c_fpdm"] = inv.InvoiceCode, ["c_url"] = inv.PdfUrl, ["c_jpg_url"] = inv.JpgUrl,
                        ["c_fpqqlsh"] = inv.Serial, ["c_status"] = "2", ["c_resultmsg"] = "开票成功" });
            }
            return list.Count == 0 ? "{\"result\":\"failure\",\"errorMsg\":\"未找到发票\",\"list\":[]}"
                : new JObject { ["result"] = "success", ["errorMsg"] = "", ["list"] = list }.ToString(Formatting.None);
        }

        static string Status(string status, string message, string fpqqlsh)
        {
            return new JObject { ["status"] = status, ["message"] = message, ["fpqqlsh"] = fpqqlsh }.ToString(Formatting.None);
        }
    }
}
