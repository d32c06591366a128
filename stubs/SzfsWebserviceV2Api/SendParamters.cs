// Stand-in for the KFT (快付通) gateway SDK SzfsWebserviceV2Api: only the members the bank code calls.
namespace SzfsWebserviceV2Api.Entity
{
    public class SendParamters
    {
        public TransferType transferType { get; set; }
        public string encryptCrtPath { get; set; }
        public string signPfxPath { get; set; }
        public string signPfxPwd { get; set; }
        public string wsAddr { get; set; }
    }
}
