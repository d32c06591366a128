// Stand-in for the KFT (快付通) gateway SDK SzfsWebserviceV2Api: only the members the bank code calls.
namespace SzfsWebserviceV2Api.Entity
{
    public class BatchTrnDetailEntity
    {
        public int lstno { get; set; }
        public string contractno { get; set; }
        public string custbankno { get; set; }
        public string custaccno { get; set; }
        public string custaccname { get; set; }
        public decimal money { get; set; }
        public string outid { get; set; }
        // the same entity as sent line by line to the ICBC collection gateway
        public string agmtno { get; set; }
        public string accno { get; set; }
        public string accname { get; set; }
        public string amount { get; set; }
        public string transeq { get; set; }
        public string stmtid { get; set; }
        public string sessionParams { get; set; }
    }
}
