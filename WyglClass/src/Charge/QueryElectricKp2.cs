using System.Collections.Generic;

namespace WyglClass.Charge
{
    /// <summary>CxfServerKp (provider 3) query by order numbers.</summary>
    public class QueryElectricKp2
    {
        public string identity { get; set; }
        public List<string> orderno { get; set; }
    }
}
