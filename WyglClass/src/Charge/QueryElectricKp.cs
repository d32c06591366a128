using System.Collections.Generic;

namespace WyglClass.Charge
{
    /// <summary>CxfServerKp (provider 3) query by request serials.</summary>
    public class QueryElectricKp
    {
        public string identity { get; set; }
        public List<string> fpqqlsh { get; set; }
    }
}
