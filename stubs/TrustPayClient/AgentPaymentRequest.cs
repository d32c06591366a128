// Stand-in for the ABC (农行) TrustPay client SDK com.abc.trustpay.client: only the members the bank code calls.
using System.Collections.Generic;

namespace com.abc.trustpay.client.ebus
{
    public class AgentPaymentRequest : TrxRequest
    {
        protected override string TrxType { get { return "AgentPay"; } }

        public Dictionary<int, Dictionary<string, string>> dic = new Dictionary<int, Dictionary<string, string>>();

        protected override object Items { get { return dic; } }
    }
}
