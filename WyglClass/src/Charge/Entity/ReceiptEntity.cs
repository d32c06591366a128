using System.Collections.Generic;

namespace WyglClass.Charge.Entity
{
    /// <summary>
    /// Receipt import request of the settlement system.
    /// </summary>
    public class ReceiptEntity
    {
        public shead shead { get; set; }
        public List<arReceiptHeadersList> arReceiptHeadersList { get; set; }
    }
}
