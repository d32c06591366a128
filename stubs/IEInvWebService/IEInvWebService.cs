// Stand-in for the generated SOAP client WyglClass.IEInvWebService.IEInvWebService of the WH e-invoice
// service (provider 5). eiInterface takes a draft-invoice request (EI.FPKJ.U.EC.INTRA, inner REQUEST_FPKJ
// in Base64) and issues the invoice through the TaxPlatform stand-in; fpkccxInterface answers the
// remaining stock of blank invoices of the seller (EI.FPKJKCCX.U.EC.INTRA). Answers use the interface
// envelope the client parses: returnStateInfo (message in Base64) and Data/content (Base64 inner XML).
using System;
using System.Globalization;
using System.Text;
using System.Xml;
using TaxPlatform;

namespace WyglClass.IEInvWebService
{
    public class IEInvWebService
    {
        /// <summary>Blank invoices a seller holds before any is issued.</summary>
        public const int Stock = 1000;

        public string eiInterface(string xml)
        {
            var doc = Load(xml);
            string seller = Text(doc, "//globalInfo/userName");
            var inner = Load(Encoding.UTF8.GetString(Convert.FromBase64String(Text(doc, "//Data/content"))));
            try
            {
                if (inner.SelectNodes("//FP_KJMX").Count == 0) throw new ArgumentException("发票明细不能为空");
                decimal amount = decimal.Parse(Text(inner, "//JSHJ"), CultureInfo.InvariantCulture);
                var inv = Platform.Issue(Text(inner, "//FPQQLSH"), seller, Text(inner, "//GHFMC"), Text(inner, "//YFP_HM"), Text(inner, "//YFP_DM"), amount, Text(inner, "//KPY"));
                string hjje = Text(inner, "//HJJE"), hjse = Text(inner, "//HJSE");
                string content = "<RESPONSE_FPKJ class=\"RESPONSE_FPKJ\"><RETCODE>0000</RETCODE>"
                    + "<FP_DM>" + inv.InvoiceCode + "</FP_DM><FP_HM>" + inv.InvoiceNo + "</FP_HM><KPRQ>" + inv.InvoiceDate + "</KPRQ>"
                    + "<HJBHSJE>" + hjje + "</HJBHSJE><HJSE>" + hjse + "</HJSE><SSYF>" + inv.InvoiceDate.Substring(0, 6) + "</SSYF>"
                    + "<FWMW>" + Platform.Digits("FWMW" + inv.InvoiceNo, 108) + "</FWMW><JYM>" + inv.CheckCode + "</JYM>"
                    + "<SZQM>" + Platform.Digits("SZQM" + inv.InvoiceNo, 32) + "</SZQM>"
                    + "<EWM>" + Convert.ToBase64String(Encoding.UTF8.GetBytes("01,10," + inv.InvoiceCode + "," + inv.InvoiceNo + "," + hjje + "," + inv.InvoiceDate.Substring(0, 8) + "," + inv.CheckCode)) + "</EWM>"
                    + "</RESPONSE_FPKJ>";
                return Envelope("0000", "开具成功", content);
            }
            catch (ArgumentException ex) { return Envelope("9999", ex.Message, ""); }
            catch (FormatException ex) { return Envelope("9999", ex.Message, ""); }
        }

        public string fpkccxInterface(string xml)
        {
            var doc = Load(xml);
            string seller = Text(doc, "//globalInfo/userName");
            int left = Stock - Platform.CountIssued(seller);
            return Envelope("0000", "查询成功", "<RESPONSE_FPKJKCCX class=\"RESPONSE_FPKJKCCX\"><SYFPFS>" + left + "</SYFPFS></RESPONSE_FPKJKCCX>");
        }

        internal static XmlDocument Load(string xml)
        {
            var doc = new XmlDocument { XmlResolver = null };
            doc.LoadXml(xml);
            return doc;
        }

        internal static string Text(XmlDocument doc, string path)
        {
            var n = doc.SelectSingleNode(path);
            return n == null ? "" : n.InnerText;
        }

        internal static string Envelope(string code, string message, string content)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><interface version=\"DZFP1.0\"><globalInfo/><returnStateInfo>"
                + "<returnCode>" + code + "</returnCode><returnMessage>" + Convert.ToBase64String(Encoding.UTF8.GetBytes(message)) + "</returnMessage>"
                + "</returnStateInfo><Data><dataDescription><zipCode>0</zipCode><encryptCode>0</encryptCode><codeType>0</codeType></dataDescription>"
                + "<content>" + Convert.ToBase64String(Encoding.UTF8.GetBytes(content)) + "</content></Data></interface>";
        }
    }
}
