// Stand-in for the KFT (快付通) gateway SDK SzfsWebserviceV2Api: only the members the bank code calls.
namespace SzfsWebserviceV2Api.Response
{
    public class TransResponse
    {
        public string status { get; set; }
        public string remark { get; set; }
    }
}
