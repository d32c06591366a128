// Stand-in for the KFT (快付通) gateway SDK SzfsWebserviceV2Api: only the members the bank code calls.
namespace SzfsWebserviceV2Api.Response
{
    public class BizTransResponseDetail
    {
        public string procode { get; set; }
        public string remark { get; set; }
        public string custaccno { get; set; }
        public decimal trnmoney { get; set; }
        public string contractno { get; set; }
        public string outid { get; set; }
    }
}
