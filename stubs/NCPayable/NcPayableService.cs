// Stand-in for NC's payable-bill SOAP service (PushProjectPayableBillBz) that StoreHouseNCSync posts
// to (setting 30502007/5 points at StubListener on this machine): it books a bill whose body lines add
// up to its header amount under a new NC number, and refuses a bill code it has booked already.
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace StubNCPayable
{
    public static class NcPayableService
    {
        /// <summary>Booked bills: push bill code -> NC bill number.</summary>
        public static readonly Dictionary<string, string> Bills = new Dictionary<string, string>();

        public static void Register(string path)
        {
            StubListener.StubHttpHost.Map(path, req => Push(req.Text));
        }

        static string Reply(int success, string errcode, string message)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                + "<ns:PushProjectPayableBillBzResponse xmlns:ns=\"http://model/PushProjectPayableBillBzService\"><return><success>" + success
                + "</success><errcode>" + errcode + "</errcode><message>" + System.Security.SecurityElement.Escape(message) + "</message></return>"
                + "</ns:PushProjectPayableBillBzResponse></soap:Body></soap:Envelope>";
        }

        static string Push(string envelope)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(envelope);
            XmlNode head = doc.SelectSingleNode("//PayableBillHeaderBz");
            if (head == null) return Reply(0, "1000", "缺少单据头");
            string code = head.SelectSingleNode("billcode") == null ? "" : head.SelectSingleNode("billcode").InnerText;
            decimal total = Amount(head.SelectSingleNode("ybje"));
            decimal lines = 0;
            XmlNodeList body = doc.SelectNodes("//PayableBillBodyBz");
            foreach (XmlNode line in body) lines += Amount(line.SelectSingleNode("dfybje"));
            if (code.Length == 0 || body.Count == 0) return Reply(0, "1000", "单据编号或明细为空");
            if (lines != total) return Reply(0, "1002", "表头金额" + total + "与明细合计" + lines + "不符");
            lock (Bills)
            {
                if (Bills.ContainsKey(code)) return Reply(0, "1001", "单据" + code + "已存在，NC单号" + Bills[code]);
                string ncNo = "AP" + (Bills.Count + 1).ToString("D8");
                Bills[code] = ncNo;
                return Reply(1, "", ncNo);
            }
        }

        static decimal Amount(XmlNode node)
        {
            decimal d;
            return node != null && decimal.TryParse(node.InnerText, NumberStyles.Number, CultureInfo.InvariantCulture, out d) ? d : 0;
        }
    }
}
