// Stand-in for the TCIS (天财) e-invoice web service (provider 4), an outside HTTP service (a port of stubs/Listener).
// Form posts under /advSer: getToken (appId, appSecret) hands out a request key and the taxpayer number of
// the application; inv/openfp issues the invoice of the request (lines in spobj) through the TaxPlatform
// stand-in; inv/queryKpResult answers its number and code (code 3 = issued); inv/getFp its link;
// inv/insertZf reverses an invoice, inv/queryZfList lists the red invoice. Answers: {code, message, object, map}.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StubListener;
using TaxPlatform;
using static StubListener.StubHttpHost;

namespace Stubs.Tcis
{
    public class TcisService
    {
        /// <summary>The base URL of the service (for the setting that names it).</summary>
        public string Url { get; private set; }

        readonly Dictionary<string, string> keys = new Dictionary<string, string>();

        public static TcisService Start()
        {
            var s = new TcisService();
            s.Url = StubHttpHost.Serve(0, r => s.Handle(r.Path, r.Text));
            return s;
        }

        string Handle(string path, string body)
        {
            if (path.EndsWith("/advSer/getToken"))
            {
                string app = Field(body, "appId"), secret = Field(body, "appSecret");
                if (app == "" || secret == "") return Answer("0", "appId或appSecret无效", null, null);
                string pkey = Platform.Digits("PKEY" + app + secret + Guid.NewGuid(), 32), nsrsbh = "91" + Platform.Digits("NSRSBH" + app, 16);
                lock (keys) keys[pkey] = nsrsbh;
                return Answer("1", "成功", null, new JObject { ["pkey"] = pkey, ["nsrsbh"] = nsrsbh });
            }
            string seller;
            lock (keys) if (!keys.TryGetValue(Field(body, "pkey"), out seller)) return Answer("0", "pkey无效", null, null);
            try
            {
                if (path.EndsWith("/advSer/inv/openfp"))
                {
                    var lines = JArray.Parse(Field(body, "spobj") == "" ? "[]" : Field(body, "spobj"));
                    if (lines.Count == 0) return Answer("0", "发票明细不能为空", null, null);
                    string id = Guid.NewGuid().ToString("N");
                    decimal amount;
                    decimal.TryParse(Field(body, "jehj"), out amount);
                    Platform.Issue(id, seller, Field(body, "gfmc"), null, null, amount, Field(body, "kpr"));
                    return Answer("1", "提交成功", new JObject { ["id"] = id }, null);
                }
                if (path.EndsWith("/advSer/inv/queryKpResult"))
                {
                    var inv = Platform.FindBySerial(Field(body, "id"));
                    return inv == null ? Answer("4", "开票中", null, null)
                        : Answer("3", "开票成功", new JObject { ["id"] = inv.Serial, ["fpdm"] = inv.InvoiceCode, ["fphm"] = inv.InvoiceNo, ["fpjym"] = inv.CheckCode }, null);
                }
                if (path.EndsWith("/advSer/inv/getFp"))
                {
                    var inv = Platform.FindByNumber(Field(body, "fpdm"), Field(body, "fphm"));
                    return inv == null ? Answer("0", "发票不存在", null, null) : Answer("1", "成功", new JObject { ["url"] = inv.PdfUrl }, null);
                }
                if (path.EndsWith("/advSer/inv/insertZf"))
                {
                    Platform.Issue("ZF" + Field(body, "fpdm") + Field(body, "fphm"), seller, "红字发票", Field(body, "fphm"), Field(body, "fpdm"), 0);
                    return Answer("1", "提交成功", null, null);
                }
                if (path.EndsWith("/advSer/inv/queryZfList"))
                {
                    var red = Platform.FindBySerial("ZF" + Field(body, "fpdm") + Field(body, "fphm"));
                    return red == null ? Answer("0", "无红字发票", null, null)
                        : new JObject { ["code"] = "1", ["message"] = "成功", ["object"] = new JArray(new JObject { ["fpdm"] = red.InvoiceCode, ["fphm"] = red.InvoiceNo }) }.ToString(Formatting.None);
                }
            }
            catch (ArgumentException ex) { return Answer("0", ex.Message, null, null); }
            catch (JsonException ex) { return Answer("0", ex.Message, null, null); }
            return Answer("0", "no such action", null, null);
        }

        static string Answer(string code, string message, JObject obj, JObject map)
        {
            return new JObject { ["code"] = code, ["message"] = message, ["object"] = obj, ["map"] = map }.ToString(Formatting.None);
        }
    }
}
