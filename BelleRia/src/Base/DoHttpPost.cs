/*
 * Sends HTTP POST requests and returns the response body as text. The public methods only choose
 * the content type, body and extra headers; all of them reach Post, which sends the body's UTF-8
 * bytes with an exact Content-Length and reads the reply with the same encoding. Form turns
 * dictionaries into URL-encoded text first.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

namespace BelleRia.Base
{
    /// <summary>HTTP POSTs to outside services; each returns the response body.</summary>
    public static partial class DoHttpPost
    {
        public static string DoPost(Dictionary<string, string> form, string url)
        {
            // This goes through DoPostUrlencoded, so it differs from DoPostUtf8 only in leaving
            // the charset out of the content type.
            return DoPostUrlencoded(Form(form, Encoding.UTF8), url);
        }

        public static string DoPost(string body, string url)
        {
            // The body must already be URL-encoded; it is sent as it is.
            return Post(url, body, "application/x-www-form-urlencoded", Encoding.UTF8, null);
        }

        public static string DoPostJson(string json, string url)
        {
            return Post(url, json, "application/json", Encoding.UTF8, null);
        }

        public static string DoPostUrlencoded(string body, string url)
        {
            return Post(url, body, "application/x-www-form-urlencoded", Encoding.UTF8, null);
        }

        public static string DoPostUtf8(Dictionary<string, string> form, string url)
        {
            return Post(url, Form(form, Encoding.UTF8), "application/x-www-form-urlencoded;charset=utf-8", Encoding.UTF8, null);
        }

        /// <summary>JSON with the access token in the "token" header.</summary>
        public static string DoPostJsonForELRALOR(string json, string url, string token)
        {
            return Post(url, json, "application/json", Encoding.UTF8, new Dictionary<string, string> { { "token", token } });
        }

        /// <summary>
        /// JSON to NC's finance interface (URL: param 30320002/1), identified by the sending system, the
        /// account key, the method and the MD5 sign, each in a header.
        /// </summary>
        public static string DoPostJsonForYJLLS(string json, string fromsys, string key, string method, string sign)
        {
            // The URL is read from the setting on every call; if the setting is empty,
            // WebRequest.Create throws before anything is sent.
            string url = new BelleRia.Ado.SystemParamValue().getParamValue("30320002", "1");
            return Post(url, json, "application/json", Encoding.UTF8, new Dictionary<string, string>
            {
                { "fromsys", fromsys }, { "key", key }, { "method", method }, { "sign", sign }
            });
        }

        private static string Form(Dictionary<string, string> form, Encoding enc)
        {
            // A null form gives an empty body and null values become empty: {a:"x y", b:null}
            // yields "a=x+y&b=". The pairs follow the dictionary's enumeration order.
            return string.Join("&", (form ?? new Dictionary<string, string>()).Select(p => HttpUtility.UrlEncode(p.Key, enc) + "=" + HttpUtility.UrlEncode(p.Value ?? "", enc)));
        }

        internal static string Post(string url, string body, string contentType, Encoding enc, Dictionary<string, string> headers)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = contentType;
            if (headers != null)
            {
                // Headers are set through the indexer, and null values are sent as empty strings.
                foreach (KeyValuePair<string, string> h in headers) req.Headers[h.Key] = h.Value ?? "";
            }
            byte[] data = enc.GetBytes(body ?? "");
            // ContentLength is the byte count after encoding, not the character count; "é" counts
            // as 2 UTF-8 bytes.
            req.ContentLength = data.Length;
            using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            // GetResponse throws WebException for error status codes, so those bodies are not
            // returned; the using blocks dispose the response and the reader.
            using (WebResponse resp = req.GetResponse())
            using (StreamReader r = new StreamReader(resp.GetResponseStream(), enc))
            {
                // The reply is decoded with enc whatever charset the server declares.
                return r.ReadToEnd();
            }
        }
    }
}
