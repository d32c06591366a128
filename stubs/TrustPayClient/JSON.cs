// Stand-in for the ABC (农行) TrustPay client SDK com.abc.trustpay.client: only the members the bank code calls.
// postJSONRequest answers the reply as a JSON, whose GetKeyValue reads its keys.
using Newtonsoft.Json.Linq;

namespace com.abc.trustpay.client
{
    public class JSON
    {
        private readonly JObject reply;

        internal JSON(string json) { reply = JObject.Parse(json); }

        public string GetKeyValue(string key)
        {
            JToken t = reply[key];
            return t == null ? "" : (t.Type == JTokenType.String ? (string)t : t.ToString(Newtonsoft.Json.Formatting.None));
        }
    }
}
