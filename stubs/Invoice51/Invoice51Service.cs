// Stand-in for the "51" e-invoice web service (provider 7), an outside HTTP service (a port of stubs/Listener).
// A request is a form post RequestParam (Base64 of the interface XML, url-encoded) and Signature (HMAC-SHA1,
// hex, of that Base64 with the enterprise's AppKey); Data/content is the inner XML encrypted AES-ECB/PKCS7
// (Base64) with its AppID. The enterprise is known by the token of globalInfo, registered with Register.
// DZFPKJ issues the invoice of REQUEST_FPKJXX through the TaxPlatform stand-in under its DDLSH; DZFPCX answers
// the invoice of a DDLSH (OUTSTR: FP_DM, FP_HM, KPRQ, XZM = download code). Answers: <RESPONSE><CODE>..
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using StubListener;
using TaxPlatform;
using static StubListener.StubHttpHost;

namespace Stubs.Invoice51
{
    public class Invoice51Service
    {
        /// <summary>The base URL of the service (for the setting that names it).</summary>
        public string Url { get; private set; }

        readonly Dictionary<string, string[]> apps = new Dictionary<string, string[]>();

        public static Invoice51Service Start()
        {
            var s = new Invoice51Service();
            s.Url = StubHttpHost.Serve(0, r => s.Handle(r.Path, r.Text));
            return s;
        }

        /// <summary>Registers an enterprise: its token (tax number) with its AppID and AppKey.</summary>
        public void Register(string token, string appId, string appKey)
        {
            lock (apps) apps[token ?? ""] = new[] { appId, appKey };
        }

        string Handle(string path, string body)
        {
            try
            {
                string b64 = Field(body, "RequestParam");
                while (b64.Contains("%")) b64 = Uri.UnescapeDataString(b64);
                var doc = new XmlDocument { XmlResolver = null };
                doc.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(b64)));
                string[] app;
                lock (apps) if (!apps.TryGetValue(Text(doc, "//token"), out app)) return Error("9101", "token无效");
                using (var h = new HMACSHA1(Encoding.UTF8.GetBytes(app[1])))
                    if (BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(b64))).Replace("-", "").ToLower() != Field(body, "Signature"))
                        return Error("9102", "签名错误");
                var inner = new XmlDocument { XmlResolver = null };
                byte[] c = Convert.FromBase64String(Text(doc, "//content"));
                using (var aes = new RijndaelManaged { Key = Encoding.UTF8.GetBytes(app[0]), Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 })
                    inner.LoadXml(Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(c, 0, c.Length)));
                string code = Text(doc, "//interfaceCode");
                if (code == "DZFPKJ")
                {
                    if (inner.SelectNodes("//FPKJXX_XMXX").Count == 0) return Error("9999", "发票明细不能为空");
                    decimal amount;
                    decimal.TryParse(Text(inner, "//KPHJJE"), out amount);
                    Platform.Issue(Text(inner, "//DDLSH"), Text(inner, "//NSRSBH"), Text(inner, "//GHFMC"), Text(inner, "//YFP_HM"), Text(inner, "//YFP_DM"), amount, Text(inner, "//KPY"));
                    return "<RESPONSE><CODE>0000</CODE><MESSAGE>受理成功</MESSAGE></RESPONSE>";
                }
                if (code == "DZFPCX")
                {
                    var inv = Platform.FindBySerial(Text(inner, "//DDLSH"));
                    if (inv == null) return Error("0001", "开票中");
                    return "<RESPONSE><CODE>0000</CODE><OUTSTR><FP_DM>" + inv.InvoiceCode + "</FP_DM><FP_HM>" + inv.InvoiceNo + "</FP_HM><KPRQ>"
                        + inv.InvoiceDate + "</KPRQ><XZM>" + inv.InvoiceCode + "_" + inv.InvoiceNo + ".pdf</XZM></OUTSTR></RESPONSE>";
                }
                return Error("9404", "未知接口");
            }
            catch (ArgumentException ex) { return Error("9999", ex.Message); }
            catch (FormatException ex) { return Error("9998", ex.Message); }
            catch (XmlException ex) { return Error("9998", ex.Message); }
            catch (CryptographicException ex) { return Error("9998", ex.Message); }
        }

        static string Text(XmlDocument doc, string path)
        {
            var n = doc.SelectSingleNode(path);
            return n == null ? "" : n.InnerText;
        }

        static string Error(string code, string message)
        {
            return "<RESPONSE><CODE>" + code + "</CODE><ErrData><ERRMSG>" + System.Security.SecurityElement.Escape(message) + "</ERRMSG></ErrData></RESPONSE>";
        }
    }
}
