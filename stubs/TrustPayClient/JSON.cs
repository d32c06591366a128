// Stand-in for the ABC (农行) TrustPay client SDK com.abc.trustpay.client: only the members the bank code calls.
// GetKeyValue reads the reply of the most recent postJSONRequest, as the SDK does.
using Newtonsoft.Json.Linq;

namespace com.abc.trustpay.client
{
    public class JSON
    {
        private static JObject last = new JObject();

        internal static void SetResponse(string json) { last = JObject.Parse(json); }

        public static string GetKeyValue(string key)
        {
            JToken t = last[key];
            return t == null ? "" : (t.Type == JTokenType.String ? (string)t : t.ToString(Newtonsoft.Json.Formatting.None));
        }
    }
}
