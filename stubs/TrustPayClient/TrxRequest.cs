// Stand-in for the ABC (农行) TrustPay client SDK com.abc.trustpay.client: only the members the bank code calls.
// postJSONRequest posts {"TrxType", "Request", "OrderItems"} to the TrustPay server named by the appSetting
// "TrustPayServerURL" and answers the reply as a JSON.
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace com.abc.trustpay.client
{
    public abstract class TrxRequest
    {
        public Dictionary<string, string> dicRequest = new Dictionary<string, string>();

        protected abstract string TrxType { get; }

        protected virtual object Items { get { return null; } }

        public JSON postJSONRequest()
        {
            string body = JsonConvert.SerializeObject(new { TrxType, Request = dicRequest, OrderItems = Items });
            using (var wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                return new JSON(wc.UploadString(ConfigurationManager.AppSettings["TrustPayServerURL"], body));
            }
        }
    }
}
