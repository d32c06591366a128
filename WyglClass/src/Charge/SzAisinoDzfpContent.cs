/*
 * Holds the SZ Aisino invoice content as string header fields plus details.
 */
using System.Collections.Generic;

namespace WyglClass.Charge
{
    /// <summary>SZ Aisino (provider 6) invoice content.</summary>
    public class SzAisinoDzfpContent
    {
        /// <summary>
        /// Lines keep their list order. The list is null until assigned, and nothing here requires
        /// it to be non-empty.
        /// </summary>
        public List<SzAisinoDzfpDetail> details { get; set; }
        public string SFFFP { get; set; }
        public string HCSDYLZFPDM { get; set; }
        public string HCSDYLZFPHM { get; set; }
        public string GFQYMC { get; set; }
        public string GFQYSH { get; set; }
        public string GFYHZH { get; set; }
        public string GFDZDH { get; set; }
        public string BZ { get; set; }
        public string GJC1 { get; set; }
        public string GJC2 { get; set; }
        public string GFPHONE { get; set; }
        public string GFEMAIL { get; set; }
        public string FPLB { get; set; }
        public string KPR { get; set; }
        public string SKR { get; set; }
        public string FHR { get; set; }
        public string UID { get; set; }
    }
}
