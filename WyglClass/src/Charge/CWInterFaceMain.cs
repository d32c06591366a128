/*
 * Data shapes for bills sent to another finance system: a receipt bill (CWInterFaceMain), a refund
 * bill (CWInterFaceMain2) and a refund bill raised from a housing record (CWInterFaceMain3). Each
 * holds flat header fields plus a list of detail rows. Every header field is a string, including
 * amounts and counts, so whoever fills them decides the number and date formats.
 */
using System.Collections.Generic;

namespace WyglClass.Charge
{
    //NC收款单
    public class CWInterFaceMain
    {
        public string raetype { get; set; }// 单据来源
        public string receiveid { get; set; }//外部收款单号
        public string org_code { get; set; }
        public string dept_code { get; set; }
        public string billdate { get; set; }
        public string creator { get; set; }
        /// <summary>
        /// Amounts and counts are strings, so no numeric check happens here; the total and bill
        /// count are not compared with the detail list.
        /// </summary>
        public string allpaymny { get; set; }
        public string billcount { get; set; }
        public string batchmny { get; set; }
        public string batchsno { get; set; }
        public string servicetype { get; set; }
        public string dbid { get; set; }
        public string business { get; set; }
        public string def42 { get; set; }
        /// <summary>
        /// The receipt detail list is named receivdetail, while the refund class uses
        /// receiptdetail, so a serializer that uses property names emits different keys.
        /// </summary>
        public List<CWInterFaceDetail> receivdetail { get; set; }
    }

    //NC退款单
    public class CWInterFaceMain2
    {
        public string raetype { get; set; }//单据来源
        /// <summary>
        /// Carries receiptid in place of the receiveid used by the receipt class.
        /// </summary>
        public string receiptid { get; set; }//外部退款单号
        public string org_code { get; set; }
        public string dept_code { get; set; }
        public string billdate { get; set; }
        public string creator { get; set; }
        public string allpaymny { get; set; }
        public string billcount { get; set; }
        public string batchmny { get; set; }
        public string batchsno { get; set; }
        public string servicetype { get; set; }
        public string dbid { get; set; }
        public string business { get; set; }
        public string def42 { get; set; }
        public List<CWInterFaceDetail> receiptdetail { get; set; }
    }

    //房源生成退款单
    public class CWInterFaceMain3
    {
        /// <summary>
        /// Unlike the other two classes it has no raetype or allpaymny, but adds trade object,
        /// person, bank account and customer fields.
        /// </summary>
        public string receiveid { get; set; }//外部收款单号
        public string org_code { get; set; }
        public string dept_code { get; set; }
        public string billdate { get; set; }
        public string creator { get; set; }
        public string tradeobject { get; set; }
        public string billcount { get; set; }
        public string psndoc { get; set; }
        public string bankaccount { get; set; }
        public string customer { get; set; }
        public string batchsno { get; set; }
        public string dbid { get; set; }
        public string business { get; set; }
        public string batchmny { get; set; }
        public string zyx18 { get; set; }//储金退款方式
        /// <summary>
        /// Detail rows use CWInterFaceDetail3, not the CWInterFaceDetail type the other two classes
        /// share.
        /// </summary>
        public List<CWInterFaceDetail3> receivdetail { get; set; }
    }
}
