/*
 * All three values, DBID included, are held as strings, so any numeric use needs a conversion.
 */
namespace WyglClass.Charge.Entity
{
    /// <summary>
    /// 抄表检查项 (ChargeDao.CheckMeterCharge)
    /// </summary>
    public class CheckMeterChargeItem
    {
        public string MainDataCode { get; set; }
        public string MeterDegreeID { get; set; }
        public string DBID { get; set; }
    }
}
