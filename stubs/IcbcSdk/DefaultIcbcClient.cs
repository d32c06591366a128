// Stand-in for the ICBC open-platform SDK (namespace sdk_cop): only the members the bank code calls.
// execute posts app_id, msg_id, sign_type, the extra parameters and biz_content (the data-contract JSON of the
// biz object) as a form to the request's service URL, and reads the reply's "response_biz_content" into the
// request's response class.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using Newtonsoft.Json.Linq;

namespace sdk_cop
{
    public class DefaultIcbcClient
    {
        private readonly string appId;
        private readonly string signType;
        private readonly string privateKey;
        private readonly string publicKey;

        public DefaultIcbcClient(string appId, string signType, string privateKey, string publicKey)
        {
            this.appId = appId;
            this.signType = signType;
            this.privateKey = privateKey;
            this.publicKey = publicKey;
        }

        public IcbcResponse execute<T>(AbstractIcbcRequest<T> request, string msgId) where T : IcbcResponse
        {
            var form = new NameValueCollection();
            form["app_id"] = appId;
            form["msg_id"] = msgId;
            form["sign_type"] = signType;
            foreach (var p in request.getExtraParams()) form[p.Key] = p.Value;
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(request.getBizContentClass()).WriteObject(ms, request.getBizContent());
                form["biz_content"] = Encoding.UTF8.GetString(ms.ToArray());
            }
            string reply;
            using (var wc = new WebClient())
                reply = Encoding.UTF8.GetString(wc.UploadValues(request.getServiceUrl(), request.getMethod(), form));
            string content = JObject.Parse(reply)["response_biz_content"].ToString();
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(content)))
                return (IcbcResponse)new DataContractJsonSerializer(request.getResponseClass()).ReadObject(ms);
        }
    }
}
