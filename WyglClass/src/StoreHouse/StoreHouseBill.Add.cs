/*
 * Turns each '&'-separated detail string into a StoreHouseBillDetailEntity by field position and
 * passes the list, with the header values, to addBill. Only the Code of addBill's ReturnCode is
 * returned. Flag "9021" decides two things: which ID field the first column fills, and the
 * stock-in type passed along. Trailing optional groups are read only when the string is long
 * enough.
 */
using System.Collections.Generic;
using BelleRia.Base;

namespace WyglClass.StoreHouse
{
    public partial class StoreHouseBill
    {
        /// <summary>
        /// Adds a stock-in bill from detail strings laid out as add(20) reads them
        /// ("BuyBillDetailID&amp;MaterialCode&amp;-&amp;Price&amp;Amount&amp;Balance&amp;Remark&amp;Purvey&amp;PurveyID&amp;Phone&amp;ProductDate&amp;ValidDate
        /// [&amp;NoTaxAmount&amp;TaxRate[&amp;NoTaxPrice[&amp;ActualUnit&amp;ActualAmount&amp;ActualPrice&amp;ActualNoTaxPrice&amp;Usage&amp;UseDepartment&amp;MaterialCategory]]]"),
        /// with the balance and invoice dates, the business link and the supplier's delivery order.
        /// </summary>
        public int add(string BillNo, bool IsManuCode, string BuyBillID, string InOutOpDate, string BalanceDate, string InvoiceDate,
                       string sBillType, string Flag, string StoreHouseID, string PurveyID, string PurveyCompanyName, string IsEstimated, string InOutUserID, string CreateUserID,
                       string UpdateUserID, string Remark, string InvoiceNo, string[] BillDetails, string ManuBillNo, long FileID, string TableName1, string BusinessID,
                       int BillSource, string RelateDepartmentID, string BuyBillNo, string DeliveryOrderCode)
        {
            List<StoreHouseBillDetailEntity> details = new List<StoreHouseBillDetailEntity>();
            // A null BillDetails array gives an empty detail list, and addBill is still called.
            foreach (string item in BillDetails ?? new string[0])
            {
                // Every string needs at least 12 fields (indexes 0 to 11), or an
                // IndexOutOfRangeException is thrown. Field 2 is never read.
                string[] f = item.Split('&');
                StoreHouseBillDetailEntity d = new StoreHouseBillDetailEntity();
                // The first field fills BuyBillDetailID for flag "9021" and ApplyBuyBillDetailID
                // for any other flag; the other ID stays 0.
                if (Flag == "9021") d.BuyBillDetailID = PublicFuction.CNullToInt64(f[0]);
                else d.ApplyBuyBillDetailID = PublicFuction.CNullToInt64(f[0]);
                d.MaterialCode = f[1];
                d.BatchNo = IsManuCode ? BillNo : "";
                d.Price = PublicFuction.CNullToDec(f[3]);
                d.Amount = PublicFuction.CNullToDec(f[4]);
                d.Balance = PublicFuction.CNullToDec(f[5]);
                d.Remark = f[6];
                d.Purvey = f[7];
                d.PurveyID = PublicFuction.CNullToInt(f[8]);
                d.PurveyPhone = f[9];
                d.ProductDate = PublicFuction.CNullToDate(f[10]);
                d.ValidDate = PublicFuction.CNullToDate(f[11]);
                // Thresholds work on the field count. 14 or more fields read NoTaxAmount and
                // TaxRate, and 15 or more add NoTaxPrice. With exactly 13 fields, field 12 is
                // ignored.
                if (f.Length > 13)
                {
                    d.NoTaxAmount = PublicFuction.CNullToDec(f[12]);
                    d.TaxRate = f[13];
                }
                if (f.Length > 14) d.NoTaxPrice = PublicFuction.CNullToDec(f[14]);
                // Once there are more than 15 fields, all of indexes 15 to 21 are read, so such a
                // string needs 22 fields. With 16 to 21 fields the code throws.
                if (f.Length > 15)
                {
                    d.ActualUnit = f[15];
                    d.ActualAmount = PublicFuction.CNullToDec(f[16]);
                    d.ActualPrice = PublicFuction.CNullToDec(f[17]);
                    d.ActualNoTaxPrice = PublicFuction.CNullToDec(f[18]);
                    d.Usage = f[19];
                    d.UseDepartment = f[20];
                    d.MaterialCategory = PublicFuction.CNullToInt(f[21]);
                }
                details.Add(d);
            }
            // Example: flag "9021" gives 3 whatever BuyBillID is. Flag "9001" gives 1 when
            // BuyBillID is "12" and 0 when it is exactly "0".
            int inStoreHouseType = Flag == "9021" ? 3 : (BuyBillID != "0" ? 1 : 0);
            return addBill(BillNo, IsManuCode, BuyBillID, inStoreHouseType, InOutOpDate, BalanceDate, InvoiceDate, sBillType, Flag, StoreHouseID, PurveyID,
                PurveyCompanyName, IsEstimated, InOutUserID, CreateUserID, UpdateUserID, Remark, InvoiceNo, details, ManuBillNo, 0, ref FileID,
                TableName1, BusinessID, BillSource, RelateDepartmentID, BuyBillNo, DeliveryOrderCode).Code;
        }
    }
}
