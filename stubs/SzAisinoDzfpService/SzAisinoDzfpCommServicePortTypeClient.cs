// Stand-in for the generated WCF client WyglClass.szAisinoDzfp.SzAisinoDzfpCommServicePortTypeClient of the
// SZ Aisino service (provider 6). A request is {CONTENT, QYSH}; CONTENT is the invoice JSON encrypted
// AES-ECB/PKCS7 (hex) with the key that the seller registered with the service: appSetting
// "szAisinoDzfp.Key.<QYSH>". dzfpSKpQz issues the invoice through the TaxPlatform stand-in; dzfpQQz answers
// the signed PDF link of the invoice whose request serial is GJC1. Answers: a JSON list of one result.
using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TaxPlatform;

namespace WyglClass.szAisinoDzfp
{
    public class SzAisinoDzfpCommServicePortTypeClient
    {
        public string dzfpSKpQz(string message)
        {
            JObject content;
            string error = Open(message, out content);
            if (error != null) return Answer("0101", error, null, null);
            string serial = (string)content["GJC1"];
            try
            {
                decimal amount = 0;
                var details = content["details"] as JArray;
                if (details == null || details.Count == 0) throw new ArgumentException("发票明细不能为空");
                foreach (var d in details) amount += decimal.Parse((string)d["RMBJE"] ?? "0");
                var inv = Platform.Issue(serial, (string)JObject.Parse(message)["QYSH"], (string)content["GFQYMC"],
                    (string)content["HCSDYLZFPHM"], (string)content["HCSDYLZFPDM"], amount, (string)content["KPR"]);
                return Answer("0000", "开票成功", serial, inv);
            }
            catch (ArgumentException ex) { return Answer("0108", ex.Message, serial, null); }
        }

        public string dzfpQQz(string message)
        {
            JObject content;
            string error = Open(message, out content);
            if (error != null) return Answer("0101", error, null, null);
            var inv = Platform.FindBySerial((string)content["GJC1"]);
            return inv == null ? Answer("0111", "发票不存在", (string)content["GJC1"], null) : Answer("0000", "签章成功", inv.Serial, inv);
        }

        static string Open(string message, out JObject content)
        {
            content = null;
            var env = JObject.Parse(message);
            string key = ConfigurationManager.AppSettings["szAisinoDzfp.Key." + (string)env["QYSH"]];
            if (string.IsNullOrEmpty(key)) return "企业未注册";
            string hex = (string)env["CONTENT"] ?? "";
            byte[] data = new byte[hex.Length / 2];
            for (int i = 0; i < data.Length; i++) data[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            try
            {
                using (var aes = new RijndaelManaged { Key = Encoding.UTF8.GetBytes(key), Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 })
                    content = JObject.Parse(Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, 0, data.Length)));
            }
            catch (CryptographicException) { return "报文解密失败"; }
            return null;
        }

        static string Answer(string code, string msg, string serial, IssuedInvoice inv)
        {
            var r = new JObject { ["RETURNCODE"] = code, ["RETURNMSG"] = msg, ["GJC1"] = serial, ["GJC2"] = "" };
            if (inv != null)
            {
                r["FPHM"] = inv.InvoiceNo; r["FPDM"] = inv.InvoiceCode; r["FPJE"] = inv.Amount.ToString("0.00");
                r["KPRQ"] = inv.InvoiceDate; r["JYM"] = inv.CheckCode; r["PDFURL"] = inv.PdfUrl;
            }
            return new JArray(r).ToString(Formatting.None);
        }
    }
}
