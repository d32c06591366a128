namespace WyglClass.Charge
{
    /// <summary>TCIS (provider 4) request for the invoice file.</summary>
    public class GetfpRequest
    {
        public string fpdm { get; set; }
        public string fphm { get; set; }
        public string nsrsbh { get; set; }
        public string pkey { get; set; }
    }
}
