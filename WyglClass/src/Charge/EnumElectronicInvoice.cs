/*
 * Fixes the provider numbers 1 to 13 that the setting stores. A stored value maps back by number,
 * so existing members must not be renumbered.
 */
namespace WyglClass.Charge
{
    /// <summary>E-invoice providers, by the value of setting 3035200605/8.</summary>
    public enum EnumElectronicInvoice
    {
        DianShiDYJH = 1,
        BiQuanYou = 2,
        GZSYKJ = 3,
        TianCheng = 4,
        WHExternalInvoice = 5,
        SzAisinoDzfp = 6,
        DianShiDLLJH = 7,
        FuJianBWKJ = 8,
        HeYou = 9,
        BaiWang = 10,
        LeShui = 11,
        GuoXin = 12,
        NewseeTech = 13
    }
}
