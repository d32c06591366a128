/*
 * Holds a TCIS request to issue a blue invoice. Every field is a string except taxType, an int
 * that stays 0 unless set.
 */
namespace WyglClass.Charge
{
    /// <summary>TCIS (provider 4) request to issue a blue invoice.</summary>
    public class TCISDZFPRequest
    {
        public string xfnsrsbh { get; set; }
        public string gfnsrsbh { get; set; }
        public string gfmc { get; set; }
        public string gfyhmczh { get; set; }
        public string gfdzdh { get; set; }
        public string jehj { get; set; }
        /// <summary>
        /// spobj is typed as a single string rather than a Spobj or a list, so whatever it carries
        /// travels as one text value.
        /// </summary>
        public string spobj { get; set; }
        public string phone { get; set; }
        public string email { get; set; }
        public string wechat { get; set; }
        public string kpr { get; set; }
        public string skr { get; set; }
        public string fhr { get; set; }
        public string memo { get; set; }
        public string pkey { get; set; }
        public string type { get; set; }
        public int taxType { get; set; }
    }
}
