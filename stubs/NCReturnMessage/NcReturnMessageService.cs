// Stand-in for NC's return-message SOAP service (ReturnBillMessage.saveRetutrnMsg) that
// StoreHouseNCSync.SubmitReturnToNC posts to (setting 30502007/7 points at StubHttpHost on this machine):
// it files the return message of a document under its document number and answers, inside <return>,
// the JSON {"successful":1} the caller parses; a message without document number or bill type is refused (0).
using System.Collections.Generic;
using System.Xml;

namespace StubNCReturnMessage
{
    public static class NcReturnMessageService
    {
        /// <summary>One filed message: its fields as posted.</summary>
        public class ReturnMessage
        {
            public string DocNo, BillType, Details, Person, Nature, Time, Reason;
        }

        /// <summary>Filed messages by document number, oldest first.</summary>
        public static readonly Dictionary<string, List<ReturnMessage>> Messages = new Dictionary<string, List<ReturnMessage>>();

        public static void Register(string path)
        {
            StubListener.StubHttpHost.Map(path, req => Save(req.Text));
        }

        static string Reply(int successful, string message)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                + "<ns:saveRetutrnMsgResponse xmlns:ns=\"http://elralor.itf.nc/ReturnBillMessage\"><return>"
                + System.Security.SecurityElement.Escape("{\"successful\":" + successful + ",\"message\":\"" + message + "\"}")
                + "</return></ns:saveRetutrnMsgResponse></soap:Body></soap:Envelope>";
        }

        static string Save(string envelope)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(envelope);
            XmlNode vo = doc.SelectSingleNode("//returnMessageVO");
            if (vo == null) return Reply(0, "missing returnMessageVO");
            ReturnMessage m = new ReturnMessage
            {
                DocNo = Text(vo, "docno"), BillType = Text(vo, "billtype"), Details = Text(vo, "reDetails"), Person = Text(vo, "rePerson"),
                Nature = Text(vo, "reNature"), Time = Text(vo, "reTime"), Reason = Text(vo, "reReason")
            };
            if (m.DocNo.Length == 0 || m.BillType.Length == 0) return Reply(0, "docno and billtype are required");
            lock (Messages)
            {
                if (!Messages.ContainsKey(m.DocNo)) Messages[m.DocNo] = new List<ReturnMessage>();
                Messages[m.DocNo].Add(m);
            }
            return Reply(1, "saved");
        }

        static string Text(XmlNode parent, string name)
        {
            XmlNode n = parent.SelectSingleNode(name);
            return n == null ? "" : n.InnerText;
        }
    }
}
