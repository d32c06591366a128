// Stand-in for the ICBC open-platform SDK (namespace sdk_cop): the base class of every API request.
// Holds the service URL, the extra parameters and the biz content that DefaultIcbcClient sends.
using System;
using System.Collections.Generic;

namespace sdk_cop
{
    public abstract class AbstractIcbcRequest<T> where T : IcbcResponse
    {
        private readonly Dictionary<string, string> extraParams = new Dictionary<string, string>();
        private string serviceUrl;
        private BizContent bizContent;

        public abstract Type getResponseClass();
        public abstract bool isNeedEncrypt();
        public abstract string getMethod();
        public abstract Type getBizContentClass();

        public Dictionary<string, string> getExtraParams()
        {
            return extraParams;
        }

        public string getServiceUrl()
        {
            return serviceUrl;
        }

        public void setServiceUrl(string value)
        {
            serviceUrl = value;
        }

        public BizContent getBizContent()
        {
            return bizContent;
        }

        public void setBizContent(BizContent value)
        {
            bizContent = value;
        }
    }
}
