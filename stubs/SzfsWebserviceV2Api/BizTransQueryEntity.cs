// Stand-in for the KFT (快付通) gateway SDK SzfsWebserviceV2Api: only the members the bank code calls.
namespace SzfsWebserviceV2Api.Entity
{
    public class BizTransQueryEntity
    {
        public string querytype { get; set; }
        public string omsgtype { get; set; }
        public string oversion { get; set; }
        public string osubnode { get; set; }
        public string oseqid { get; set; }
    }
}
