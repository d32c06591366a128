/*
 * Every field is a string, so amounts, tax rates and dates go out in whatever text form the
 * filling code gives them. No field is converted or checked here.
 */
namespace WyglClass.Charge
{
    /// <summary>
    /// NC 收款/退款单明细 (receivdetail / receiptdetail of CWInterFaceMain and CWInterFaceMain2); JSON keys are the property names.
    /// </summary>
    public class CWInterFaceDetail
    {
        /// <summary>
        /// Property names keep the receiver's lower-case spelling, and renaming one, even only to
        /// change its case, changes its key in the JSON.
        /// </summary>
        public string raetype { get; set; }
        public string customertype { get; set; }
        public string customer { get; set; }
        public string project { get; set; }
        public string invoiceno { get; set; }
        /// <summary>
        /// Amounts and rates are text: the receiver gets exactly the string set here, with no
        /// rounding or decimal formatting done by this class.
        /// </summary>
        public string taxmny { get; set; }
        public string taxrate { get; set; }
        public string taxcount { get; set; }
        public string firstquarter { get; set; }
        public string secondquarter { get; set; }
        public string thirdquarter { get; set; }
        public string fourthquarter { get; set; }
        public string pamount { get; set; }
        public string aamount { get; set; }
        public string othermoney { get; set; }
        public string remark { get; set; }
        public string settlementmethod { get; set; }
        public string paymentno { get; set; }
        public string paymentdate { get; set; }
        public string bankaccount { get; set; }
        public string yajinleixing { get; set; }
        public string def54 { get; set; }
        public string def55 { get; set; }
        public string def57 { get; set; }
        public string def58 { get; set; }
        public string def59 { get; set; }
    }
}
