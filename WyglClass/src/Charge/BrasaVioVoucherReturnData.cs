using System.Collections.Generic;

namespace WyglClass.Charge
{
    /// <summary>
    /// Reply of the UF master-data services with a list of records; issuccess is Y or N.
    /// </summary>
    public class BrasaVioVoucherReturnData
    {
        public string issuccess { get; set; }
        public List<BrasaVioVouchData> data { get; set; }
    }
}
