using BelleRia.Ado;

namespace WyglClass.Charge
{
    /// <summary>
    /// Push of a changed payment to the downstream service (company 172). The service and its protocol are
    /// not in the repository; the push is recorded in the operation log.
    /// </summary>
    public class ChargeToService
    {
        public void ChargeToS(long ChargePaymentID)
        {
            new SystemOperationLog().add("收费数据上推:" + ChargePaymentID);
        }

        /// <summary>Push after a payment through the payment API (ChargeDao).</summary>
        public void ChargeToS2(long ChargePaymentID)
        {
            new SystemOperationLog().add("收费数据上推:" + ChargePaymentID);
        }
    }
}
