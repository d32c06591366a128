namespace WyglClass.StoreHouse.Model
{
    /// <summary>Base of the store-house entities.</summary>
    public class NSEntityBase
    {
    }
}
