// Stand-in for the EAS voucher web service (importVoucher, URL setting 30320004/1, served by
// StubListener): with a session that EAS opened it books each WSWSVoucher entry under its voucher
// number (also as a source bill that deleteBySourceId can remove) and answers code 0000, else an error code.
using System.Linq;
using System.Xml;

namespace StubEas
{
    public static class EasVoucherImport
    {
        public static void Register(string path)
        {
            StubListener.StubHttpHost.Map(path, r => Import(r.Text));
        }

        static string Reply(string voucherNumber, string company, string code, string description)
        {
            return "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Body>"
                + "<ns1:importVoucherResponse xmlns:ns1=\"http://webservice.app.gl.fi.eas.kingdee.com\"><importVoucherReturn><item>"
                + "<voucherNumber>" + voucherNumber + "</voucherNumber><companyNumber>" + company + "</companyNumber><periodYear/><periodNumber/>"
                + "<code>" + code + "</code><description>" + description + "</description>"
                + "</item></importVoucherReturn></ns1:importVoucherResponse></soapenv:Body></soapenv:Envelope>";
        }

        static string Import(string soap)
        {
            var doc = new XmlDocument { XmlResolver = null };
            doc.LoadXml(soap);
            var session = doc.GetElementsByTagName("SessionId", "http://login.webservice.bos.kingdee.com");
            bool known; lock (EasSystem.Sessions) known = session.Count > 0 && EasSystem.Sessions.Contains(session[0].InnerText);
            if (!known) return Reply("", "", "9001", "会话无效，请重新登录");
            var entries = doc.GetElementsByTagName("*").Cast<XmlElement>().Where(e => e.LocalName == "WSWSVoucher").ToList();
            if (entries.Count == 0) return Reply("", "", "9002", "没有凭证分录");
            string Text(XmlElement e, string name) { var n = e.GetElementsByTagName(name); return n.Count > 0 ? n[0].InnerText : ""; }
            foreach (var e in entries)
                foreach (var field in new[] { "companyNumber", "accountNumber", "voucherNumber", "voucherType" })
                    if (Text(e, field) == "") return Reply(Text(e, "voucherNumber"), Text(e, "companyNumber"), "9003", "分录" + Text(e, "entrySeq") + "缺少" + field);
            string number = Text(entries[0], "voucherNumber"), company = Text(entries[0], "companyNumber");
            lock (EasSystem.SourceBills) EasSystem.SourceBills.Add(number);
            return Reply(number, company, "0000", "导入成功" + entries.Count + "条分录");
        }
    }
}
