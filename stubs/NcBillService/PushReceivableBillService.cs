// Stand-in for the generated WCF client of the NC receivable-bill service (WyglClass.PushReceivableBillService):
// the call books the bill in StubNcErp.NcLedger and returns its document number.
using System.Linq;

namespace WyglClass.PushReceivableBillService
{
    public class ReceivableBillHeader { public string billcode, corp, filldate, fromsys, totle; }
    public class ReceivableBillBody { public string sfbz, costtype, clientname, area, project, amount, amountws, taxrate, jylb, zdy6; }
    public class PushReceivableBillBz { public ReceivableBillHeader BzReceivableBillHeader; public ReceivableBillBody[] BzReceivableBillBodys; }
    public class BillReturn { public string success, message, errcode; }
    public class PushReceivableBillBzResponse { public BillReturn BzReceivableReturn; }

    public class PushReceivableBillBzServicePortTypeClient
    {
        /// <summary>
        /// A generated WCF client sends this request to its configured endpoint; this stub books it
        /// in-process through NcLedger and never sets errcode.
        /// </summary>
        public PushReceivableBillBzResponse PushReceivableBillBz(PushReceivableBillBz bill)
        {
            var h = bill.BzReceivableBillHeader ?? new ReceivableBillHeader();
            var r = StubNcErp.NcLedger.Book("YS", h.corp, h.filldate, h.totle, (bill.BzReceivableBillBodys ?? new ReceivableBillBody[0]).Select(b => b.amount), h.fromsys);
            return new PushReceivableBillBzResponse { BzReceivableReturn = new BillReturn { success = r[0], message = r[1] } };
        }
    }
}
