/*
 * Holds one invoice from a CxfServerKp query answer with every field as a string. c_status and
 * c_resultmsg are left uninterpreted here.
 */
namespace WyglClass.Charge
{
    /// <summary>One invoice in a CxfServerKp (provider 3) query answer.</summary>
    public class QueryElectricKpItem
    {
        public string c_fphm { get; set; }
        public string c_fpdm { get; set; }
        public string c_url { get; set; }
        public string c_jpg_url { get; set; }
        public string c_fpqqlsh { get; set; }
        public string c_orderno { get; set; }
        public string c_status { get; set; }
        public string c_resultmsg { get; set; }
    }
}
