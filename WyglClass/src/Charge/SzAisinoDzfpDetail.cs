/*
 * Holds one SZ Aisino invoice line as eleven string properties, so any numeric value must already
 * be formatted as text by the caller.
 */
namespace WyglClass.Charge
{
    /// <summary>SZ Aisino (provider 6) invoice line.</summary>
    public class SzAisinoDzfpDetail
    {
        public string KPMC { get; set; }
        public string GGXH { get; set; }
        public string KPDW { get; set; }
        public string KPSL { get; set; }
        public string SPFWSSBM { get; set; }
        public string YHZCBS { get; set; }
        public string LSLBS { get; set; }
        public string ZZSTSGL { get; set; }
        public string SL { get; set; }
        public string RMBJE { get; set; }
        public string ZKJE { get; set; }
    }
}
