namespace WyglClass.Charge
{
    /// <summary>CxfServerKp (provider 3) answer of an order: status, message and request serial.</summary>
    public class CxfServerKpResult
    {
        public string status { get; set; }
        public string message { get; set; }
        public string fpqqlsh { get; set; }
    }
}
