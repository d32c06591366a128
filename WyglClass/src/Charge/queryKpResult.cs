namespace WyglClass.Charge
{
    /// <summary>TCIS (provider 4) request for the result of an issue.</summary>
    public class queryKpResult
    {
        public string id { get; set; }
        public string nsrsbh { get; set; }
        public string pkey { get; set; }
    }
}
