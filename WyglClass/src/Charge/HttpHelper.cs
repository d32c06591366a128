/*
 * Posts JSON to a bank collection gateway. login builds a base URL from url and an optional port,
 * signs with the lowercase hex MD5 of sysId followed by key, and returns the session string.
 * batchTRNDetail then posts to the same base URL. login must run first on the same instance,
 * because batchTRNDetail reads the base URL that login stores.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SzfsWebserviceV2Api.Entity;

namespace WyglClass.Charge
{
    /// <summary>
    /// HTTP calls to the banks' collection gateways. The ICBC gateway: login (system number and the MD5 of
    /// system number + key) gives session parameters that each debit line (batchTRNDetail) carries.
    /// </summary>
    public class HttpHelper
    {
        /// <summary>
        /// Set only by login and read by batchTRNDetail.
        /// </summary>
        private string baseUrl;

        public string login(string url, string sysId, string key, string port)
        {
            UriBuilder ub = new UriBuilder(url);
            // An empty port keeps the URL's own port, and a non-numeric one makes int.Parse throw.
            if (!string.IsNullOrEmpty(port)) ub.Port = int.Parse(port);
            baseUrl = ub.Uri.ToString().TrimEnd('/');
            string sign;
            using (MD5 md5 = MD5.Create())
                sign = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(sysId + key))).Replace("-", "").ToLower();
            string reply = Send(baseUrl + "/login", JsonConvert.SerializeObject(new { sysid = sysId, sign }));
            JObject o = JObject.Parse(reply);
            // Any respid other than "0000" is thrown as an exception carrying respmsg.
            if ((string)o["respid"] != "0000") throw new Exception((string)o["respmsg"]);
            return (string)o["session"];
        }

        public BatchTrnReturnEntity batchTRNDetail(BatchTrnDetailEntity entity)
        {
            return JsonConvert.DeserializeObject<BatchTrnReturnEntity>(Send(baseUrl + "/batchTRNDetail", JsonConvert.SerializeObject(entity)));
        }

        public HttpWebResponse Post(string url, string data, string contentType, CookieContainer cookies)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = contentType;
            req.CookieContainer = cookies;
            byte[] body = Encoding.UTF8.GetBytes(data ?? "");
            req.ContentLength = body.Length;
            using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            // GetResponse throws WebException on an HTTP error status, so callers see such
            // failures as exceptions.
            return (HttpWebResponse)req.GetResponse();
        }

        private string Send(string url, string json)
        {
            // The response and reader are disposed after the whole body is read, which releases
            // the connection.
            using (HttpWebResponse resp = Post(url, json, "application/json;charset=utf-8", null))
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }
    }
}
