/*
 * Holds the WH answer to an issue request: string codes, messages and invoice data, plus HJBHSJE
 * and HJSE as doubles, which stay 0 when not set.
 */
namespace WyglClass.Charge
{
    /// <summary>WH (provider 5) answer of an issue: status, invoice data and links.</summary>
    public class WHHZMResponse
    {
        public string RETURNCODE { get; set; }
        public string RETURNMESSAGE { get; set; }
        public string RETCODE { get; set; }
        public string FP_DM { get; set; }
        public string FP_HM { get; set; }
        public string KPRQ { get; set; }
        /// <summary>
        /// These two are doubles, unlike the strings around them, so they are read as numbers.
        /// </summary>
        public double HJBHSJE { get; set; }
        public double HJSE { get; set; }
        public string SSYF { get; set; }
        public string FWMW { get; set; }
        public string JYM { get; set; }
        public string SZQM { get; set; }
        public string EWM { get; set; }
        public string PDF_URL { get; set; }
    }
}
