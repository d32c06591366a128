namespace WyglClass.StoreHouse
{
    /// <summary>Lines of an arrival bill (SH_MaterialArrivalBillDetail); the stock-in writes their received counts.</summary>
    public class ArrivalBillDetail
    {
    }
}
