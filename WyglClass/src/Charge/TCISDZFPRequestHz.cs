namespace WyglClass.Charge
{
    /// <summary>TCIS (provider 4) request to reverse (red-flush) an invoice.</summary>
    public class TCISDZFPRequestHz
    {
        public string nsrsbh { get; set; }
        public string fpdm { get; set; }
        public string fphm { get; set; }
        public string pkey { get; set; }
    }
}
