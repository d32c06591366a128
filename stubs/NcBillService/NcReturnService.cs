// Stand-in for NC's return-message web service (saveRetutrnMsg, setting 30502007/7, served by StubListener): it keeps the
// notice that a bill was sent back (document number, who, why) and answers, in the SOAP reply's <return>, {"successful":1},
// or {"successful":0} when the notice names no document.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace StubNcErp
{
    public class NcReturnNotice { public string DocNo, BillType, Details, Person, Nature, Time, Reason; }

    public static class NcReturnService
    {
        public static readonly List<NcReturnNotice> Received = new List<NcReturnNotice>();

        public static void Register(string path)
        {
            StubListener.StubHttpHost.Map(path, r => Save(r.Text));
        }

        static string Save(string soap)
        {
            XElement vo = XDocument.Parse(soap).Descendants("returnMessageVO").Single();
            var notice = new NcReturnNotice
            {
                DocNo = (string)vo.Element("docno"), BillType = (string)vo.Element("billtype"), Details = (string)vo.Element("reDetails"),
                Person = (string)vo.Element("rePerson"), Nature = (string)vo.Element("reNature"), Time = (string)vo.Element("reTime"),
                Reason = (string)vo.Element("reReason")
            };
            int ok = string.IsNullOrEmpty(notice.DocNo) ? 0 : 1;
            if (ok == 1) lock (Received) Received.Add(notice);
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                + "<ns1:saveRetutrnMsgResponse xmlns:ns1=\"http://elralor.itf.nc/ReturnBillMessage\"><return>{\"successful\":" + ok
                + "}</return></ns1:saveRetutrnMsgResponse></soap:Body></soap:Envelope>";
        }
    }
}
