// Stand-in for the ABC (农行) TrustPay client SDK com.abc.trustpay.client: only the members the bank code calls.
using System.Collections.Generic;

namespace com.abc.trustpay.client.ebus
{
    public class SettleRequest : TrxRequest
    {
        protected override string TrxType { get { return "Settle"; } }
    }
}
