/*
 * Holds one TCIS invoice line as nine string properties, so any number on the line is formatted by
 * whoever fills it.
 */
namespace WyglClass.Charge
{
    /// <summary>TCIS (provider 4) invoice line.</summary>
    public class Spobj
    {
        public string spmc { get; set; }
        public string spbm { get; set; }
        public string ggxh { get; set; }
        public string dw { get; set; }
        public string sl { get; set; }
        public string dj { get; set; }
        public string je { get; set; }
        public string se { get; set; }
        public string slv { get; set; }
    }
}
