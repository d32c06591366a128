namespace WyglClass.StoreHouse
{
    /// <summary>SH_InterfaceLog.InterfaceType: which central-procurement call a log row records.</summary>
    public enum InterfaceType
    {
        入仓 = 1,
        红冲 = 2
    }
}
