// Stand-in for the KFT (快付通) gateway SDK SzfsWebserviceV2Api: only the members the bank code calls.
using System.Collections.Generic;

namespace SzfsWebserviceV2Api.Entity
{
    public class BatchAcpEntity
    {
        public string subdate { get; set; }
        public string batno { get; set; }
        public string corpno { get; set; }
        public string transcode { get; set; }
        public string feeitem { get; set; }
        public string bankno { get; set; }
        public string currency { get; set; }
        public int totalnum { get; set; }
        public decimal totalmoney { get; set; }
        public string nameflag { get; set; }
        public List<BatchTrnDetailEntity> details { get; set; }
    }
}
