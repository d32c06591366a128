using System.Data;
using BelleRia;
using BelleRia.Base;

namespace WyglClass.Charge
{
    /// <summary>
    /// 收费后数据上推：把一笔缴费交给下游服务（由数据库过程 Charge_API_ChargeToS / Charge_API_ChargeToS2 登记上推）
    /// </summary>
    public class ChargeToService
    {
        /// <summary>
        /// 冲销、作废后的缴费上推
        /// </summary>
        public ReturnCode ChargeToS(long ChargePaymentID)
        {
            return Push("Charge_API_ChargeToS", ChargePaymentID);
        }

        /// <summary>
        /// 接口缴费后的缴费上推
        /// </summary>
        public ReturnCode ChargeToS2(long ChargePaymentID)
        {
            return Push("Charge_API_ChargeToS2", ChargePaymentID);
        }

        private ReturnCode Push(string proc, long ChargePaymentID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@ChargePaymentID", SqlDbType.BigInt, 0, ChargePaymentID);
            return DataSource.RunProc(proc, pl);
        }
    }
}
