/*
 * Holds the reply to a V1 personal sign verification: return code, message, message ID and the
 * client serial number. isSuccess turns the code into a yes or no.
 */
using System.Runtime.Serialization;

namespace sdk_cop
{

    [System.Serializable]
    [DataContract]
    public class PersonalSignVersifyResponseV1: IcbcResponse
    {
        /// <summary>
        /// An instance built with new starts at -1 with a generic error message, so until a real
        /// code is set it counts as a failure.
        /// </summary>
        [DataMember]
        private int return_code = -1;
        [DataMember]
        private string return_msg = "unexpected error.";
        [DataMember]
        private string msg_id;
        [DataMember]
        private string send_no;

        public string getSendNo()
        {
            return this.send_no;
        }

        public void setSendNo(string value)
        {
            this.send_no = value;
        }

        public string getMsgId()
        {
            return this.msg_id;
        }

        public void setMsgId(string value)
        {
            this.msg_id = value;
        }

        public int getReturnCode()
        {
            return this.return_code;
        }

        public void setReturnCode(int value)
        {
            this.return_code = value;
        }

        public string getReturnMsg()
        {
            return this.return_msg;
        }

        public void setReturnMsg(string value)
        {
            this.return_msg = value;
        }

        /// <summary>
        /// Only a return code of exactly 0 counts as success; the default -1 and every other code
        /// count as failure.
        /// </summary>
        public bool isSuccess()
        {
            return return_code == 0;
        }
    }
	

}
