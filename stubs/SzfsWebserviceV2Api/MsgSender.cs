// Stand-in for the KFT (快付通) gateway SDK SzfsWebserviceV2Api: only the members the bank code calls.
// Posts {"header":..., "body":...} as JSON to the gateway address and fills the response from the JSON reply.
using System.Net;
using System.Text;
using Newtonsoft.Json;
using SzfsWebserviceV2Api.Entity;

namespace SzfsWebserviceV2Api
{
    public class MsgSender
    {
        private readonly MsgHeader header;
        private readonly object body;
        private readonly SendParamters parameters;

        public MsgSender(MsgHeader header, object body, SendParamters parameters)
        {
            this.header = header;
            this.body = body;
            this.parameters = parameters;
        }

        public void Send(object response)
        {
            using (var wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                string reply = wc.UploadString(parameters.wsAddr, JsonConvert.SerializeObject(new { header, body }));
                JsonConvert.PopulateObject(reply, response);
            }
        }
    }
}
