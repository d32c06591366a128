// Stand-in for the ICBC open-platform SDK (namespace sdk_cop): the client that signs and posts a request to the
// bank's gateway. The gateway is not reachable here, so this client does its part of the signing-verification
// interface (ICBC_PEEBANK_CERTVERIFY_NEW) from the request itself: it checks the biz content, "sends" the SMS
// code (issues a send_no) or checks a send_no it issued, and answers in the request's own response class.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using Newtonsoft.Json.Linq;

namespace sdk_cop
{
    public class DefaultIcbcClient
    {
        private static readonly Dictionary<string, string> issuedSendNo = new Dictionary<string, string>();
        private readonly string appId;
        private readonly string signType;

        public DefaultIcbcClient(string appId, string signType, string key, string extra)
        {
            this.appId = appId;
            this.signType = signType;
        }

        public T execute<T>(AbstractIcbcRequest<T> request, string msgId) where T : IcbcResponse
        {
            JObject reply = Answer(request, msgId);
            Type responseType = request.getResponseClass();
            if (responseType == null)
            {
                throw new InvalidOperationException("response class not found");
            }
            var serializer = new DataContractJsonSerializer(responseType);
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(reply.ToString())))
            {
                return (T)serializer.ReadObject(ms);
            }
        }

        private JObject Answer<T>(AbstractIcbcRequest<T> request, string msgId) where T : IcbcResponse
        {
            string url = request.getServiceUrl() ?? "";
            if (string.IsNullOrEmpty(appId) || signType != IcbcConstants.SIGN_TYPE_RSA2)
                return Reply(500030, "invalid app_id or sign_type", msgId, null);
            if (!url.StartsWith("http://") && !url.StartsWith("https://"))
                return Reply(500031, "invalid service url", msgId, null);
            if (request.getBizContent() == null)
                return Reply(400011, "biz_content is empty", msgId, null);

            var serializer = new DataContractJsonSerializer(request.getBizContentClass());
            JObject biz;
            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, request.getBizContent());
                biz = JObject.Parse(Encoding.UTF8.GetString(ms.ToArray()));
            }
            string mobile = (string)biz["mobile"] ?? "";
            string acctNo = (string)biz["acct_no"] ?? "";
            string acctName = (string)biz["acct_name"] ?? "";
            if (acctNo.Length == 0 || acctName.Length == 0)
                return Reply(1001, "acct_no and acct_name are required", msgId, null);
            if (mobile.Length != 11 || !long.TryParse(mobile, out long _))
                return Reply(1002, "mobile must be 11 digits", msgId, null);

            string sendNo = (string)biz["send_no"];
            string verifyCode = (string)biz["verify_code"];
            lock (issuedSendNo)
            {
                if (!string.IsNullOrEmpty(verifyCode))
                {
                    // verification step: the send_no must be one this gateway issued for the same mobile
                    string issuedTo;
                    if (sendNo == null || !issuedSendNo.TryGetValue(sendNo, out issuedTo) || issuedTo != mobile)
                        return Reply(1003, "send_no unknown for this mobile", msgId, sendNo);
                    issuedSendNo.Remove(sendNo);
                    return Reply(0, "success", msgId, sendNo);
                }
                string newSendNo = DateTime.Now.ToString("yyyyMMddHHmmss") + (issuedSendNo.Count + 1).ToString("D6");
                issuedSendNo[newSendNo] = mobile;
                return Reply(0, "success", msgId, newSendNo);
            }
        }

        private static JObject Reply(int code, string msg, string msgId, string sendNo)
        {
            var o = new JObject { ["return_code"] = code, ["return_msg"] = msg, ["msg_id"] = msgId };
            if (sendNo != null) o["send_no"] = sendNo;
            return o;
        }
    }
}
