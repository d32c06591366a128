/*
 * Holds the delete-bill response flag as a string rather than a bool.
 */
namespace WyglClass.Charge
{
    public class ResultDelBill
    {
        public string issuccessful { get; set; }//是否删除成功,true删除成功
    }
}
