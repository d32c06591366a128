// Stand-in for the FJ tax-control e-invoice service (setting 3035200605/5) that BillTax.PostDZFPBillInfoFJ posts to, an
// outside HTTP service: registered on StubHttpHost. A request is the urlencoded Base64 of a <business> envelope whose
// FPXML holds the Base64 of the inner document. "DZFPKJ" (issue) carries the FPKJ invoice (seller, buyer, lines, sums)
// and is issued through the TaxPlatform stand-in, answered with RETURNCODE, FPQQLSH, FP_DM, FP_HM, KPRQ; "DZFPXZ"
// (download) carries fpdm/fphm and is answered with CODE and OUTSTR (FP_DM, FP_HM, KPRQ and the download code XZM,
// "code/number.pdf" under the platform's download root), or ErrData/ERRMSG.
using System;
using System.Globalization;
using System.Security;
using System.Text;
using System.Web;
using System.Xml;
using TaxPlatform;

namespace Stubs.FjInvoice
{
    public static class FjInvoiceService
    {
        /// <summary>Registers the service at a path of the listener host.</summary>
        public static void Register(string path)
        {
            StubListener.StubHttpHost.Map(path, req => Handle(req.Text));
        }

        static string Handle(string body)
        {
            XmlDocument envelope, inner;
            try
            {
                envelope = Load(Encoding.UTF8.GetString(Convert.FromBase64String(HttpUtility.UrlDecode(body, Encoding.UTF8))));
                inner = Load(Encoding.UTF8.GetString(Convert.FromBase64String(Text(envelope, "//FPXML"))));
            }
            catch (Exception ex) when (ex is XmlException || ex is FormatException)
            {
                return Issued("9999", "报文解析失败", "", null);
            }
            string business = envelope.DocumentElement.GetAttribute("id");
            if (business == "DZFPKJ") return Issue(envelope, inner);
            if (business == "DZFPXZ") return Download(envelope, inner);
            return Issued("9404", "业务类型不支持:" + business, "", null);
        }

        static string Issue(XmlDocument envelope, XmlDocument inv)
        {
            string serial = Text(inv, "//FPQQLSH");
            if (Text(envelope, "//JQBH") == "" || Text(envelope, "//Access_Token") == "") return Issued("1001", "机器编号或令牌为空", serial, null);
            if (Text(envelope, "//AppID") != Text(inv, "//XSF_NSRSBH")) return Issued("1002", "税号与开票信息不符", serial, null);
            XmlNodeList lines = inv.SelectNodes("//COMMON_FPKJ_XMXX");
            if (lines.Count == 0) return Issued("9999", "发票明细不能为空", serial, null);
            decimal total = 0;
            foreach (XmlNode line in lines) total += Number(line, "XMJE") + Number(line, "SE");
            decimal jshj = Number(inv.DocumentElement, "//JSHJ");
            if (total != jshj) return Issued("2001", "价税合计与明细不符", serial, null);
            try
            {
                IssuedInvoice issued = Platform.Issue(serial, Text(inv, "//XSF_NSRSBH"), Text(inv, "//GMF_MC"), Text(inv, "//YFP_HM"), Text(inv, "//YFP_DM"), jshj,
                    Text(inv, "//KPR"));
                return Issued("0000", "开具成功", serial, issued);
            }
            catch (ArgumentException ex) { return Issued("2002", ex.Message, serial, null); }
        }

        static string Download(XmlDocument envelope, XmlDocument query)
        {
            IssuedInvoice inv = Platform.FindByNumber(Text(query, "//fpdm"), Text(query, "//fphm"));
            if (inv == null || inv.SellerTaxNo != Text(envelope, "//NSRSBH"))
                return "<?xml version=\"1.0\" encoding=\"utf-8\"?><business id=\"DZFPXZ\"><CODE>3001</CODE><ErrData><ERRMSG>发票不存在</ERRMSG></ErrData></business>";
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><business id=\"DZFPXZ\"><CODE>0000</CODE><OUTSTR><FP_DM>" + inv.InvoiceCode + "</FP_DM><FP_HM>"
                + inv.InvoiceNo + "</FP_HM><KPRQ>" + inv.InvoiceDate + "</KPRQ><XZM>" + inv.InvoiceCode + "/" + inv.InvoiceNo + ".pdf</XZM></OUTSTR></business>";
        }

        static string Issued(string code, string message, string serial, IssuedInvoice inv)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><business id=\"DZFPKJ\"><RETURNCODE>" + code + "</RETURNCODE><RETURNMSG>" + SecurityElement.Escape(message)
                + "</RETURNMSG><FPQQLSH>" + SecurityElement.Escape(serial) + "</FPQQLSH><FP_DM>" + (inv == null ? "" : inv.InvoiceCode) + "</FP_DM><FP_HM>"
                + (inv == null ? "" : inv.InvoiceNo) + "</FP_HM><KPRQ>" + (inv == null ? "" : inv.InvoiceDate) + "</KPRQ></business>";
        }

        static XmlDocument Load(string xml)
        {
            var doc = new XmlDocument { XmlResolver = null };
            doc.LoadXml(xml);
            return doc;
        }

        static string Text(XmlDocument doc, string xpath)
        {
            XmlNode n = doc.SelectSingleNode(xpath);
            return n == null ? "" : n.InnerText;
        }

        static decimal Number(XmlNode node, string xpath)
        {
            XmlNode n = node.SelectSingleNode(xpath);
            decimal d;
            return n != null && decimal.TryParse(n.InnerText, NumberStyles.Number, CultureInfo.InvariantCulture, out d) ? d : 0;
        }
    }
}
