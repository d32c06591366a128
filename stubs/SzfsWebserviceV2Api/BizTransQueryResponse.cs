// Stand-in for the KFT (快付通) gateway SDK SzfsWebserviceV2Api: only the members the bank code calls.
using System.Collections.Generic;

namespace SzfsWebserviceV2Api.Response
{
    public class BizTransQueryResponse : TransResponse
    {
        public string status2 { get; set; }
        public string remark2 { get; set; }
        public string osubdate { get; set; }
        public List<BizTransResponseDetail> detaillist { get; set; }
    }
}
