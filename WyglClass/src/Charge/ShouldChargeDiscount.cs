/*
 * Answers whether charges are in a discount workflow by delegating to
 * CustomerChargeTransfer.GetInDiscountBPM.
 */
namespace WyglClass.Charge
{
    /// <summary>
    /// 应收款减免流程 (Wygl_BPM_ShouldChargeDiscount)
    /// </summary>
    public class ShouldChargeDiscount
    {
        /// <summary>
        /// 应收款所在的减免流程编号（"[n],[m]"），不在流程中为空
        /// </summary>
        public string GetInDiscountBPM(string ids)
        {
            return new CustomerChargeTransfer().GetInDiscountBPM(ids);
        }

        /// <summary>
        /// 应收款是否在减免流程中
        /// </summary>
        public bool IsInDiscountBPM(string id)
        {
            // Any non-empty result counts as in a workflow, e.g. "[5]" gives true and "" gives
            // false.
            return GetInDiscountBPM(id).Length > 0;
        }
    }
}
