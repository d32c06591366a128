// Stand-in for the KFT (快付通) gateway SDK SzfsWebserviceV2Api: only the members the bank code calls.
using System;

namespace SzfsWebserviceV2Api.Entity
{
    public class MsgHeader
    {
        public string msgType { get; set; }
        public string version { get; set; }
        public string subNode { get; set; }
        public long msgNo { get; set; }
        public string respType { get; set; }
        public string zipType { get; set; }
        public bool returnEncrypt { get; set; }
        public string gatewayVersion { get; set; }
        public DateTime sendTime { get; set; }
    }
}
