namespace WyglClass.Charge
{
    /// <summary>
    /// Voucher kinds of the EAS vouchers (收费应收、收费收款、付款).
    /// </summary>
    public enum CreditType
    {
        ChargeYSV = 1,
        ChargeSKV = 2,
        PayV = 3
    }
}
