/*
 * A typed row that holds each square type and bill type as an int ID beside its name, with
 * BillFund as a decimal amount.
 */
namespace WyglClass.Charge.Entity
{
    /// <summary>
    /// 票据使用日报的一行 (BillUse.GetBillUsedRecord, GetBillRecord)
    /// </summary>
    public class BillUsedDailyReportEntity
    {
        public int SquareTypeID { get; set; }
        public string SquareTypeName { get; set; }
        public int BillType { get; set; }
        public string BillCode { get; set; }
        public string BillTypeName { get; set; }
        public decimal BillFund { get; set; }
        public string BillNum { get; set; }
        /// <summary>
        /// IsUsed, IsDestroy, IsLate and IsReplace are ints rather than bools, and each is read as
        /// its own flag.
        /// </summary>
        public int IsUsed { get; set; }
        public int IsDestroy { get; set; }
        public int IsLate { get; set; }
        public int IsReplace { get; set; }
    }
}
