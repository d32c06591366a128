/*
 * A property bag for one stock-in bill line. add(...) fills it from a split detail string, and
 * addBill takes a list of them. The several ID fields record which source line, if any, the line
 * came from.
 */
using System;

namespace WyglClass.StoreHouse
{
    /// <summary>One line of a stock-in bill as addBill takes it (SH_StoreHouseBillDetail).</summary>
    public class StoreHouseBillDetailEntity
    {
        /// <summary>
        /// add sets only one of ApplyBuyBillDetailID and BuyBillDetailID, depending on the flag,
        /// and leaves the other at 0.
        /// </summary>
        public long ApplyBuyBillDetailID { get; set; }
        public long BuyBillDetailID { get; set; }
        public long ArrivalBillDetailID { get; set; }
        public long MaterialID { get; set; }
        public string MaterialCode { get; set; }
        public string BatchNo { get; set; }
        public decimal Price { get; set; }
        public decimal Amount { get; set; }
        public decimal Balance { get; set; }
        public string Remark { get; set; }
        public string Purvey { get; set; }
        public int PurveyID { get; set; }
        public string PurveyPhone { get; set; }
        public DateTime ProductDate { get; set; }
        public DateTime ValidDate { get; set; }
        public decimal NoTaxAmount { get; set; }
        /// <summary>
        /// TaxRate is kept as the raw text of its field; it is not parsed into a number.
        /// </summary>
        public string TaxRate { get; set; }
        public decimal NoTaxPrice { get; set; }
        public string ActualUnit { get; set; }
        public decimal ActualAmount { get; set; }
        public decimal ActualPrice { get; set; }
        public decimal ActualNoTaxPrice { get; set; }
        public string Usage { get; set; }
        public string UseDepartment { get; set; }
        /// <summary>
        /// MaterialCategory is filled from field 21, and only when the detail string carries the
        /// actual-unit group.
        /// </summary>
        public int MaterialCategory { get; set; }
        public string Application { get; set; }
        public string DeliveryOrderDetailCode { get; set; }
    }
}
