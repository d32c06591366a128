/*
 * All sixteen fields are strings, so prices, rates and amounts go out in whatever text form the
 * caller sets, with no conversion or check here.
 */
namespace WyglClass.Charge
{
    /// <summary>CxfServerKp (provider 3) invoice line.</summary>
    public class CxfServerKpDetail
    {
        public string goodsname { get; set; }
        public string num { get; set; }
        public string price { get; set; }
        /// <summary>
        /// hsbz and the other short codes are used as they stand, and this class gives them no
        /// meaning or default.
        /// </summary>
        public string hsbz { get; set; }
        public string taxrate { get; set; }
        public string spec { get; set; }
        public string unit { get; set; }
        public string spbm { get; set; }
        public string zsbm { get; set; }
        public string fphxz { get; set; }
        public string yhzcbs { get; set; }
        public string zzstsgl { get; set; }
        public string lslbs { get; set; }
        public string taxfreeamt { get; set; }
        public string tax { get; set; }
        public string taxamt { get; set; }
    }
}
