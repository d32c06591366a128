namespace WyglClass.Charge
{
    /// <summary>State of an e-invoice request.</summary>
    public enum EnumInvoiceStatus
    {
        Invoicing = 1
    }
}
