namespace WyglClass.Tenement
{
    /// <summary>
    /// Element type of CustomerInfo's customer comparison (its only use).
    /// </summary>
    public class CustomerEntityX
    {
    }
}
