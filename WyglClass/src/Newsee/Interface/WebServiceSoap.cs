/*
 * Each public method passes to Post, changing only the content type and the timeout (100000 ms, or
 * 100 seconds, unless one is given). Post writes the body as UTF-8 and reads the reply through
 * Read. A reply with an HTTP error status has its body returned just like a success, while other
 * web failures are rethrown.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Newsee.Interface
{
    /// <summary>
    /// Posts a SOAP envelope or a JSON body to a web service and returns the reply's body. A reply
    /// that does not come within the time allowed returns a text with "超时" (timed out) in it.
    /// </summary>
    public static class WebServiceSoap
    {
        public static string XMLSoapWebService(string url, string xml)
        {
            return Post(url, xml, "text/xml; charset=utf-8", 100000);
        }

        public static string SoapWebServiceApplicationJson(string url, string json)
        {
            return Post(url, json, "application/json; charset=utf-8", 100000);
        }

        public static string SoapWebServiceApplicationJson(string url, string json, int timeout)
        {
            return Post(url, json, "application/json; charset=utf-8", timeout);
        }

        private static string Post(string url, string body, string contentType, int timeout)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = contentType;
            // The same timeout limits the wait for the response and each read or write on the
            // streams.
            request.Timeout = timeout;
            request.ReadWriteTimeout = timeout;
            // A null body is sent as an empty one.
            byte[] data = Encoding.UTF8.GetBytes(body ?? "");
            try
            {
                using (Stream s = request.GetRequestStream()) s.Write(data, 0, data.Length);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    return Read(response);
            }
            catch (WebException ex)
            {
                if (ex.Status == WebExceptionStatus.Timeout) return "接口请求超时:" + ex.Message;
                // An error reply's body is returned as plain text, so callers must inspect the
                // text to tell it from a success.
                if (ex.Response != null) using (ex.Response) return Read((HttpWebResponse)ex.Response);
                throw;
            }
        }

        private static string Read(HttpWebResponse response)
        {
            // The body is decoded as UTF-8 whatever charset the reply declares.
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }
}
