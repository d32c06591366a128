// Stand-in for the e-invoice front service of provider 1 (setting 3035200605/5), an outside HTTP service on a port of
// its own of the stub host (stubs/Listener). A request is the XML envelope <interface><globalInfo>(appId DZFPQZ,
// interfaceCode FPKJ, requestCode, ...)</globalInfo><Data><content>Base64 of REQUEST_COMMON_FPKJ</content></Data>;
// it issues the invoice through the TaxPlatform stand-in and answers <returnStateInfo> with, on success, the Base64
// of the invoice (FP_DM, FP_HM, KPRQ, PDF_URL, JPG_URL) in <Data><content>.
using System;
using System.Globalization;
using System.Security;
using System.Text;
using System.Xml;
using StubListener;
using TaxPlatform;

namespace Stubs.DzfpQz
{
    public class DzfpQzService
    {
        /// <summary>The base URL of the service (for the setting that names it).</summary>
        public string Url { get; private set; }

        public static DzfpQzService Start()
        {
            var s = new DzfpQzService();
            s.Url = StubHttpHost.Serve(0, r => s.Handle(r.Path, r.Text));
            return s;
        }

        string Handle(string path, string body)
        {
            try
            {
                var envelope = new XmlDocument { XmlResolver = null };
                envelope.LoadXml(body);
                if (Text(envelope, "//globalInfo/interfaceCode") != "FPKJ") return Answer("9404", "接口编码不支持", null);
                if (Text(envelope, "//globalInfo/requestCode") == "") return Answer("9101", "请求标识无效", null);
                var request = new XmlDocument { XmlResolver = null };
                request.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(Text(envelope, "//Data/content"))));
                if (request.SelectNodes("//COMMON_FPKJ_XMXX").Count == 0) return Answer("9999", "发票明细不能为空", null);
                var inv = Platform.Issue(Text(request, "//FPQQLSH"), Text(request, "//XSF_NSRSBH"), Text(request, "//GMF_MC"), Text(request, "//YFP_HM"),
                    Text(request, "//YFP_DM"), decimal.Parse(Text(request, "//JSHJ"), CultureInfo.InvariantCulture), Text(request, "//KPR"));
                return Answer("0000", "开票成功", "<RESPONSE_FPKJ><FP_DM>" + inv.InvoiceCode + "</FP_DM><FP_HM>" + inv.InvoiceNo + "</FP_HM><KPRQ>" + inv.InvoiceDate
                    + "</KPRQ><PDF_URL>" + inv.PdfUrl + "</PDF_URL><JPG_URL>" + inv.JpgUrl + "</JPG_URL></RESPONSE_FPKJ>");
            }
            catch (ArgumentException ex) { return Answer("9998", ex.Message, null); }
            catch (Exception ex) when (ex is XmlException || ex is FormatException) { return Answer("9999", "报文解析失败", null); }
        }

        static string Text(XmlDocument doc, string xpath)
        {
            XmlNode n = doc.SelectSingleNode(xpath);
            return n == null ? "" : n.InnerText;
        }

        static string Answer(string code, string message, string content)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><interface><returnStateInfo><returnCode>" + code + "</returnCode><returnMessage>"
                + SecurityElement.Escape(message) + "</returnMessage></returnStateInfo><Data><content>"
                + (content == null ? "" : Convert.ToBase64String(Encoding.UTF8.GetBytes(content))) + "</content></Data></interface>";
        }
    }
}
