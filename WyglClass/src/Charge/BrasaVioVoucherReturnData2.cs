namespace WyglClass.Charge
{
    /// <summary>
    /// Reply of the UF voucher query with one record; issuccess is Y or N.
    /// </summary>
    public class BrasaVioVoucherReturnData2
    {
        public string issuccess { get; set; }
        public BrasaVioVouchData data { get; set; }
    }
}
