using System.Data;
using BelleRia;
using BelleRia.Base;

namespace WyglClass.Charge
{
    /// <summary>A received payment (Wygl_Charge_ChargePayment).</summary>
    public class PaymentInfo
    {
        /// <summary>
        /// Reverses a payment, e.g. when its e-invoice could not be issued (OpType "1": by bill). The callers
        /// cancel again on their error paths, so a refusal comes back in the ReturnCode and is not thrown.
        /// </summary>
        public ReturnCode PaymentCancel(long PaymentID, string OpType, int UserID)
        {
            ParameterList p = new ParameterList();
            p.addParameter("@RowID", SqlDbType.BigInt, 0, PaymentID);
            p.addParameter("@BillFlag", SqlDbType.VarChar, 2, OpType);
            p.addParameter("@ByBill", SqlDbType.Int, 0, 1);
            p.addParameter("@UserID", SqlDbType.Int, 0, UserID);
            return DataSource.RunProc("Charge_Calc_PaymentCancel", p);
        }
    }
}
