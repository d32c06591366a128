/*
 * Only PayAmount is numeric, and the dates and bill numbers stay as text.
 */
namespace WyglClass.Charge.Entity
{
    /// <summary>
    /// 支付宝对账文件中的一条缴费明细 (ChargeDao.CheckAlipayFileResult)
    /// </summary>
    public class PayDetailEntity
    {
        public string ContractNo { get; set; }
        /// <summary>
        /// A decimal, so amounts keep exact cents.
        /// </summary>
        public decimal PayAmount { get; set; }
        public string BillNo { get; set; }
        public string BillDate { get; set; }
        public string BankBillNo { get; set; }
    }
}
