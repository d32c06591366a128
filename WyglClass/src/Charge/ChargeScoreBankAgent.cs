/*
 * Calls an HTTP JSON service after a token handshake. Each doRequest first calls getToken, which
 * sends a GET to url + "auth" with appid and secret and returns the token when the reply's code is
 * "200". It then POSTs the UTF-8 request body to url + ApiCode with that token as the
 * Authorization header and returns the response text unchanged.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using Newtonsoft.Json;

namespace WyglClass.Charge
{
    /// <summary>
    /// php 积分 银行对接
    /// </summary>
    public class ChargeScoreBankAgent
    {
        private string url = "http://203.0.113.16:8181/";
        private string appid = "YOUR_APP_ID";
        private string secret = "YOUR_APP_SECRET";

        /// <summary>
        /// The built-in url, appid and secret are replaced together only when url is non-empty. In
        /// that case appid and secret are taken as given, even if null or empty.
        /// </summary>
        public ChargeScoreBankAgent(string url, string appid, string secret)
        {
            if (!string.IsNullOrEmpty(url))
            {
                this.url = url;
                this.appid = appid;
                this.secret = secret;
            }
        }


        public string doRequest(string ApiCode, string ReqData)
        {
           // A new token is fetched on every call and nothing is cached, so each request costs two
           // round trips.
           string Token= getToken();
            string result = "";

            // url is concatenated directly with ApiCode, so it must end with '/', as the default
            // does.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(this.url + ApiCode);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Headers["Authorization"] = Token;

            byte[] bytes = Encoding.UTF8.GetBytes(ReqData);
            System.IO.Stream outstream = request.GetRequestStream();
            outstream.Write(bytes, 0, bytes.Length);
            outstream.Close();

            // GetResponse throws a WebException for error HTTP statuses, so such failures reach
            // the caller as exceptions rather than in result.
            WebResponse response = request.GetResponse();
            StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8);

            result = sr.ReadToEnd();
            return result;
        }

        /// <summary>  
        /// 获取token
        /// </summary>  
        private string getToken()
        {
            string result = "";

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(this.url + "auth?appid=" + this.appid + "&secret=" + this.secret);
            request.Method = "GET";

            WebResponse response = request.GetResponse();
            StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8);

            result = sr.ReadToEnd();

            GetTokenResponseEntity entity= JsonConvert.DeserializeObject<GetTokenResponseEntity>(result);
            // code is compared as text; any value other than "200" throws, with the service's msg
            // as the exception message.
            if ("200".Equals(entity.code))
            {
                return entity.data.token;
            }
            else
            { 
               throw new Exception( entity.msg);
            }

        }


        class GetTokenResponseEntity
        {
            /// <summary>
            /// 状态代码
            /// </summary>
            public string code;
            /// <summary>
            /// 状态描述
            /// </summary>
            public string msg;
            /// <summary>
            /// token值
            /// </summary>
            public GetTokenResponseDataEntity data;
        }

        class GetTokenResponseDataEntity
        {
            /// <summary>
            /// 公共id
            /// </summary>
            public string appId;
            /// <summary>
            /// 有效时间(小时)
            /// </summary>
            public int expire;
            /// <summary>
            /// token值
            /// </summary>
            public string token;
        }
    }
}
