// The one HTTP host on 127.0.0.1 of the stand-ins for the outside HTTP services that own code calls by URL from a
// setting. Start(port) serves the paths that stand-ins Map (NC finance JSON interface, settlement system, image
// service, EAS voucher import, central-procurement platform, NC payable and asset services); Serve(port, handler)
// gives a service every path of a port of its own (e-invoice providers, banks, event services, POS gateway, face
// API, chat robot). The test starts the host and points the settings here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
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
        /// <summary>The answer's status and content type, which the handler may change.</summary>
        public int Status = 200;
        public string ReplyType = "application/json; charset=utf-8";
        /// <summary>A binary answer (a file), sent instead of the handler's text when set.</summary>
        public byte[] ReplyBytes;
    }

    public static class StubHttpHost
    {
        static readonly HttpListener listener = new HttpListener();
        static readonly Dictionary<string, Func<StubRequest, string>> routes = new Dictionary<string, Func<StubRequest, string>>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<int, Func<StubRequest, string>> ports = new Dictionary<int, Func<StubRequest, string>>();
        public static string BaseUrl { get; private set; }

        /// <summary>Registers the answer for a path (e.g. "/nc/addRecBillInfo").</summary>
        public static void Map(string path, Func<StubRequest, string> handler)
        {
            lock (routes) routes[path] = handler;
        }

        /// <summary>Starts the host once on the given port; returns the base URL.</summary>
        public static string Start(int port)
        {
            lock (routes) return BaseUrl ?? (BaseUrl = Listen(port));
        }

        /// <summary>Answers every path of the port (a free one when 0) with the handler; returns its base URL.</summary>
        public static string Serve(int port, Func<StubRequest, string> handler)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            lock (routes)
            {
                ports[port] = handler;
                return Listen(port);
            }
        }

        /// <summary>Answers 404 on a port that Serve opened (it stays bound, so that a later Serve on it finds the
        /// connections that its clients keep alive).</summary>
        public static void Close(int port)
        {
            lock (routes) ports[port] = null;
        }

        static string Listen(int port)
        {
            string url = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(url + "/");
            if (!listener.IsListening)
            {
                listener.Start();
                new Thread(Loop) { IsBackground = true }.Start();
            }
            return url;
        }

        static void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Answer(ctx));
            }
        }

        static void Answer(HttpListenerContext ctx)
        {
            var req = new StubRequest { Method = ctx.Request.HttpMethod, Path = ctx.Request.Url.AbsolutePath, ContentType = ctx.Request.ContentType, Authorization = ctx.Request.Headers["Authorization"], Query = ctx.Request.QueryString, Headers = ctx.Request.Headers };
            string answer;
            try
            {
                var ms = new MemoryStream();
                ctx.Request.InputStream.CopyTo(ms);
                req.Body = ms.ToArray();
                Func<StubRequest, string> h;
                lock (routes)
                    if (!ports.TryGetValue(ctx.Request.LocalEndPoint.Port, out h)) routes.TryGetValue(req.Path, out h);
                if (h == null) { req.Status = 404; answer = "no such path: " + req.Path; }
                else answer = h(req);
            }
            catch (Exception ex) { req.Status = 500; answer = ex.Message; }
            var bytes = req.ReplyBytes ?? Encoding.UTF8.GetBytes(answer ?? "");
            ctx.Response.StatusCode = req.Status;
            ctx.Response.ContentType = req.ReplyType;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        /// <summary>A field of an url-encoded form body ("" when missing).</summary>
        public static string Field(string body, string name)
        {
            foreach (string pair in body.Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0 && Uri.UnescapeDataString(pair.Substring(0, eq)) == name)
                    return Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
            }
            return "";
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
