/*
 * Holds the WH answer to a signing request as seven strings, including PDF_FILE and PDF_URL, which
 * this class neither reads nor checks.
 */
namespace WyglClass.Charge
{
    /// <summary>WH (provider 5) answer of the signing request.</summary>
    public class WHHZMSignResponse
    {
        public string RETURNCODE { get; set; }
        public string RETURNMESSAGE { get; set; }
        public string FPQQLSH { get; set; }
        public string FP_DM { get; set; }
        public string FP_HM { get; set; }
        public string PDF_FILE { get; set; }
        public string PDF_URL { get; set; }
    }
}
