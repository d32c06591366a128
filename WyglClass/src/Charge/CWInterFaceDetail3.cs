/*
 * A refund detail line of plain string fields. It shares the invoice, amount, tax and quarter
 * fields of CWInterFaceDetail but has none of its customer, settlement or payment fields, and adds
 * fields of its own.
 */
namespace WyglClass.Charge
{
    /// <summary>
    /// 房源退款单明细 (receivdetail of CWInterFaceMain3); JSON keys are the property names.
    /// </summary>
    public class CWInterFaceDetail3
    {
        public string invoiceno { get; set; }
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
        /// <summary>
        /// szxmid, the defitem fields and zyx19 exist only here, not in CWInterFaceDetail.
        /// </summary>
        public string szxmid { get; set; }
        public string defitem39 { get; set; }
        public string defitem40 { get; set; }
        public string defitem41 { get; set; }
        public string defitem42 { get; set; }
        public string defitem43 { get; set; }
        public string defitem45 { get; set; }
        public string zyx19 { get; set; }
    }
}
