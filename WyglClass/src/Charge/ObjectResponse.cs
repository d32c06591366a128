/*
 * Holds the string fields of a TCIS invoice or token object. TCISDZFPResponse uses this type for
 * both its object and its map.
 */
namespace WyglClass.Charge
{
    /// <summary>TCIS (provider 4) invoice or token object.</summary>
    public class ObjectResponse
    {
        public string pkey { get; set; }
        public string nsrsbh { get; set; }
        public string id { get; set; }
        public string fpdm { get; set; }
        public string fphm { get; set; }
        public string fpjym { get; set; }
        public string url { get; set; }
    }
}
