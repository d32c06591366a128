using System.Runtime.Serialization;

namespace sdk_cop
{
    /// <summary>
    /// The bank's answer to the signing confirmation (PersonalSignVersifyRequestV2). As in V1, return_code
    /// starts at -1, so a reply without it never counts as success.
    /// </summary>
    [System.Serializable]
    [DataContract]
    public class PersonalSignVersifyResponseV2 : IcbcResponse
    {
        [DataMember]
        private int return_code = -1;
        [DataMember]
        private string return_msg = "unexpected error.";

        public int getReturnCode()
        {
            return this.return_code;
        }

        public string getReturnMsg()
        {
            return this.return_msg;
        }
    }
}
