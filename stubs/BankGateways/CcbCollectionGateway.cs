// Stand-in for CCB's (建行) collection gateway that TrustPaySend2 posts each debit line to (query string:
// ACCNO, RemittingBankMoney, ...): debits the Ledger and answers {respid, respmsg} ("00" when debited).
using System.Globalization;
using Newtonsoft.Json;
using StubListener;

namespace BankGateways
{
    public class CcbCollectionGateway : GatewayListener
    {
        public readonly Ledger Ledger = new Ledger();

        protected override string Handle(StubRequest request, string body)
        {
            decimal amount;
            string error = decimal.TryParse(request.Query["RemittingBankMoney"], NumberStyles.Number, CultureInfo.InvariantCulture, out amount)
                ? Ledger.Debit(request.Query["ACCNO"], amount) : "金额错误";
            return JsonConvert.SerializeObject(new { respid = error == null ? "00" : "E001", respmsg = error ?? "扣款成功" });
        }
    }
}
