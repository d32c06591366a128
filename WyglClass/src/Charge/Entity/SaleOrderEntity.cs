using System.Collections.Generic;

namespace WyglClass.Charge.Entity
{
    /// <summary>
    /// Sales-order import request of the settlement system.
    /// </summary>
    public class SaleOrderEntity
    {
        public shead shead { get; set; }
        public List<arSalesOrders> arSalesOrders { get; set; }
    }
}
