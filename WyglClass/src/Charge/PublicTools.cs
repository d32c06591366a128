namespace WyglClass.Charge
{
    /// <summary>Shared helpers of the charge screens; BillTax only creates one.</summary>
    public class PublicTools
    {
    }
}
