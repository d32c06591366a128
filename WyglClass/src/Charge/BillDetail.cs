
/*
 * Holds one invoice line as a plain data object: the goods code, name, unit price and quantity are
 * kept as strings, and the tax rate and the pre-tax and tax amounts as decimals, with no checks or
 * calculations.
 */
namespace WyglClass.Charge
{
    /// <summary>
    /// 发票明细
    /// </summary>
    public class BillDetail
    {
        private string _GoodsTaxNo;

        /// <summary>
        /// 商品编号
        /// </summary>
        public string GoodsTaxNo
        {
            get { return _GoodsTaxNo; }
            set { _GoodsTaxNo = value; }
        }

        private string _SPMC;

        /// <summary>
        /// 商品名称
        /// </summary>
        public string SPMC
        {
            get { return _SPMC; }
            set { _SPMC = value; }
        }

        /// <summary>
        /// Unit price is held as text, so nothing here makes sure it parses as a number; an unset
        /// value reads back as null.
        /// </summary>
        private string _XMDJ;

        /// <summary>
        /// 项目单价
        /// </summary>
        public string XMDJ
        {
            get { return _XMDJ; }
            set { _XMDJ = value; }
        }

        private string _XMSL;

        /// <summary>
        /// 项目数量
        /// </summary>
        public string XMSL
        {
            get { return _XMSL; }
            set { _XMSL = value; }
        }

        /// <summary>
        /// Unset decimal fields read back as 0, so a missing rate cannot be told apart from a real
        /// zero rate.
        /// </summary>
        private decimal _TaxRate;

        /// <summary>
        /// 税率
        /// </summary>
        public decimal TaxRate
        {
            get { return _TaxRate; }
            set { _TaxRate = value; }
        }
        private decimal _NotTaxAmount;

        /// <summary>
        /// 不含税金额
        /// </summary>
        public decimal NotTaxAmount
        {
            get { return _NotTaxAmount; }
            set { _NotTaxAmount = value; }
        }
        /// <summary>
        /// The tax amount is set on its own and is never derived from TaxRate and NotTaxAmount
        /// here, so any consistency between them rests on the caller.
        /// </summary>
        private decimal _TaxAmount;

        /// <summary>
        /// 税金
        /// </summary>
        public decimal TaxAmount
        {
            get { return _TaxAmount; }
            set { _TaxAmount = value; }
        }
    }
}
