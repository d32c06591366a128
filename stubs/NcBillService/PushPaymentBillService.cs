// Stand-in for the generated WCF client of the NC payment-bill service (WyglClass.PushPaymentBillService):
// the call books the bill in StubNcErp.NcLedger and returns its document number.
using System.Linq;

namespace WyglClass.PushPaymentBillService
{
    public class PaymentBillHeader { public string corp, filldate, fromsys, totle, lrr, docno; }
    public class PaymentBillBody { public string digest, staffno, subject, dept, cbzx, sfbz, paytype, bankno, clientname, currency, area, project, amount, amountws, taxrate, zdy15, zdy16; }
    public class PushPaymentBillBz { public PaymentBillHeader BzPaymentBillHeader; public PaymentBillBody[] BzPaymentBillBodys; }
    public class BillReturn { public string success, message, errcode; }
    public class PushPaymentBillBzResponse { public BillReturn BzPaymentBillReturn; }

    public class PushPaymentBillBzServicePortTypeClient
    {
        /// <summary>
        /// A generated WCF client sends this request to its configured endpoint; this stub books it
        /// in-process through NcLedger and never sets errcode.
        /// </summary>
        public PushPaymentBillBzResponse PushPaymentBillBz(PushPaymentBillBz bill)
        {
            var h = bill.BzPaymentBillHeader ?? new PaymentBillHeader();
            var r = StubNcErp.NcLedger.Book("FK", h.corp, h.filldate, h.totle, (bill.BzPaymentBillBodys ?? new PaymentBillBody[0]).Select(b => b.amount), h.fromsys);
            return new PushPaymentBillBzResponse { BzPaymentBillReturn = new BillReturn { success = r[0], message = r[1] } };
        }
    }
}
