// Stand-in for the generated WCF client of the NC collection-bill service (WyglClass.PushCollectionBillService):
// the call books the bill in StubNcErp.NcLedger and returns its document number.
using System.Linq;

namespace WyglClass.PushCollectionBillService
{
    public class CollectionBillHeader { public string billcode, corp, filldate, fromsys, bbje, ybje, zdy1, zdy2; }
    public class CollectionBillBody { public string sfbz, paytype, bankno, dfbbje, dfybje, kxlb, clientname, currency, bbhl, area, project, zjyw, dfbbwsje, dfybwsje, taxrate, zdy6, zy, zdy1; }
    public class PushCollectionBillBz { public CollectionBillHeader CollectionBillHeaderBz; public CollectionBillBody[] CollectionBillBodyBz; }
    public class BillReturn { public string success, message, errcode; }
    public class PushCollectionBillBzResponse { public BillReturn BillReturnBz; }

    public class PushCollectionBillBzServicePortTypeClient
    {
        /// <summary>
        /// A generated WCF client sends this request to its configured endpoint; this stub books it
        /// in-process through NcLedger and never sets errcode.
        /// </summary>
        public PushCollectionBillBzResponse PushCollectionBillBz(PushCollectionBillBz bill)
        {
            var h = bill.CollectionBillHeaderBz ?? new CollectionBillHeader();
            var r = StubNcErp.NcLedger.Book("SK", h.corp, h.filldate, h.bbje, (bill.CollectionBillBodyBz ?? new CollectionBillBody[0]).Select(b => b.dfbbje), h.fromsys);
            return new PushCollectionBillBzResponse { BillReturnBz = new BillReturn { success = r[0], message = r[1] } };
        }
    }
}
