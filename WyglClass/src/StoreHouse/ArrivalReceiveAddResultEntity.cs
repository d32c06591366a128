/*
 * Holds the result of booking one receipt: the arrival bill ID, a file ID, the time of the
 * operation and the ReturnCode.
 */
using System;
using BelleRia.Base;

namespace WyglClass.StoreHouse
{
    /// <summary>What booking one receipt gave.</summary>
    public class ArrivalReceiveAddResultEntity
    {
        public long ArrivalBillID { get; set; }
        public long FileID { get; set; }
        public DateTime OpDateTime { get; set; }
        public ReturnCode Result { get; set; }
    }
}
