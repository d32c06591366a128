namespace WyglClass.StoreHouse
{
    /// <summary>A received line: the arrival bill line, the material and the count received.</summary>
    public class ArrivalReceiveDetailEntity
    {
        public long BillDetailID { get; set; }
        public decimal MaterialReceiveCount { get; set; }
        public long MaterialID { get; set; }
    }
}
