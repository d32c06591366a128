// A small HTTP host on 127.0.0.1 for the outside HTTP services that own code calls by URL from a
// setting (NC finance JSON interface, settlement system, image service, EAS voucher import, central-procurement
// platform, NC payable and asset services).
// Each stand-in registers its paths; the test starts the host and points the settings here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace StubListener
{
    public class StubRequest
    {
        public string Method, Path, ContentType, Authorization;
        public byte[] Body;
        public System.Collections.Specialized.NameValueCollection Query, Headers;
        public string Text { get { return Encoding.UTF8.GetString(Body); } }
    }

    public static class StubHttpHost
    {
        static HttpListener listener;
        static readonly Dictionary<string, Func<StubRequest, string>> routes = new Dictionary<string, Func<StubRequest, string>>(StringComparer.OrdinalIgnoreCase);
        public static string BaseUrl { get; private set; }

        /// <summary>Registers the answer for a path (e.g. "/nc/addRecBillInfo").</summary>
        public static void Map(string path, Func<StubRequest, string> handler)
        {
            lock (routes) routes[path] = handler;
        }

        /// <summary>Starts the host once on the given port; returns the base URL.</summary>
        public static string Start(int port)
        {
            if (listener != null) return BaseUrl;
            BaseUrl = "http://127.0.0.1:" + port;
            listener = new HttpListener();
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
            return BaseUrl;
        }

        static void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
            }
        }

        static void Serve(HttpListenerContext ctx)
        {
            int status = 200; string answer;
            try
            {
                var ms = new MemoryStream();
                ctx.Request.InputStream.CopyTo(ms);
                var req = new StubRequest { Method = ctx.Request.HttpMethod, Path = ctx.Request.Url.AbsolutePath, ContentType = ctx.Request.ContentType, Authorization = ctx.Request.Headers["Authorization"], Body = ms.ToArray(), Query = ctx.Request.QueryString, Headers = ctx.Request.Headers };
                Func<StubRequest, string> h;
                lock (routes) routes.TryGetValue(req.Path, out h);
                if (h == null) { status = 404; answer = "no such path: " + req.Path; }
                else answer = h(req);
            }
            catch (Exception ex) { status = 500; answer = ex.Message; }
            var bytes = Encoding.UTF8.GetBytes(answer ?? "");
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        /// <summary>Text fields and the file part of a multipart/form-data body.</summary>
        public static Dictionary<string, string> FormFields(StubRequest req, out byte[] file, out string fileName)
        {
            file = null; fileName = null;
            var fields = new Dictionary<string, string>();
            string body = Encoding.UTF8.GetString(req.Body);
            int nl = body.IndexOf("\r\n", StringComparison.Ordinal);
            if (nl < 0) return fields;
            string delim = body.Substring(0, nl);
            foreach (var part in body.Split(new[] { delim }, StringSplitOptions.RemoveEmptyEntries))
            {
                int h = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (h < 0) continue;
                string head = part.Substring(0, h), value = part.Substring(h + 4);
                if (value.EndsWith("\r\n")) value = value.Substring(0, value.Length - 2);
                int n = head.IndexOf("name=\"", StringComparison.Ordinal);
                if (n < 0) continue;
                string name = head.Substring(n + 6, head.IndexOf('"', n + 6) - n - 6);
                int f = head.IndexOf("filename=\"", StringComparison.Ordinal);
                if (f >= 0)
                {
                    fileName = head.Substring(f + 10, head.IndexOf('"', f + 10) - f - 10);
                    file = Encoding.UTF8.GetBytes(value);
                }
                else fields[name] = value.TrimEnd('\r', '\n');
            }
            return fields;
        }
    }
}
