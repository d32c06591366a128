using System.Collections.Generic;

namespace WyglClass.StoreHouse
{
    /// <summary>A receipt of an arrival bill, to be booked as a stock-in bill.</summary>
    public class ArrivalReceiveEntity
    {
        public long ArrivalBillID { get; set; }
        public List<ArrivalReceiveDetailEntity> DetailList { get; set; }
        public long ReceiveUserID { get; set; }
        public string Remark { get; set; }
    }
}
