/*
 * Holds one CRM_RoomInfo record as settable properties. Long IDs link it to its house, room
 * detail, precinct and price scheme; strings hold its type and status codes; decimals hold its
 * areas and prices; and it carries two DateTime values and an int RentStatus.
 */
namespace WyglClass.House
{
    /// <summary>
    /// One room record of CRM_RoomInfo.
    /// </summary>
    public class RoomInfoEntity
    {
        public long ID { get; set; }
        public long HouseID { get; set; }
        public long RoomDetailID { get; set; }
        public long PrecinctID { get; set; }
        public long PriceSchemeID { get; set; }
        public string BelongFloor { get; set; }
        public string HouseType { get; set; }
        public string OwnerType { get; set; }
        public string HelpInput { get; set; }
        public string RoomStatus { get; set; }
        public string HouseKind { get; set; }
        public string HouseStatus { get; set; }
        /// <summary>
        /// Decimal keeps the areas and prices exact in base ten.
        /// </summary>
        public decimal ChargeArea { get; set; }
        public decimal FloorSpace { get; set; }
        public decimal ChargeAreaSecond { get; set; }
        public decimal BuildingArea { get; set; }
        public decimal HousePrice { get; set; }
        public decimal GardenArea { get; set; }
        public decimal GardenPrice { get; set; }
        public decimal TotalSum { get; set; }
        public decimal ApportionArea { get; set; }
        public decimal SalesArea { get; set; }
        public decimal BasementArea { get; set; }
        public decimal GiftArea { get; set; }
        public decimal StatsArea { get; set; }
        public decimal PreSalePrice { get; set; }
        public decimal PreSaleTotalPrice { get; set; }
        /// <summary>
        /// DateTime is a value type, so an unset date is DateTime.MinValue rather than null, and
        /// callers must test for that value.
        /// </summary>
        public System.DateTime DoupBeginDate { get; set; }
        public System.DateTime DoupEndDate { get; set; }
        /// <summary>
        /// RentStatus is an int while the other status fields are strings, so it compares as a
        /// number.
        /// </summary>
        public int RentStatus { get; set; }
    }
}
