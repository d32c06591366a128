/*
 * Holds the header of one arrival bill: its ID and number, the receiving store house, and the
 * supplier's ID and name.
 */
namespace WyglClass.StoreHouse
{
    /// <summary>Header of an arrival bill (SH_MaterialArrivalBill).</summary>
    public class ArrivalBillEntity
    {
        public long ID { get; set; }
        public string BillNo { get; set; }
        public long StoreHouseID { get; set; }
        public long PurveyID { get; set; }
        public string PurveyName { get; set; }
    }
}
