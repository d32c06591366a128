// Helper of the HTTP service stand-ins (stubs/CxfServerKp, stubs/Tcis): a listener on 127.0.0.1 on a free
// port that hands each request's path and raw body to the service and writes back its answer.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs.HttpStandIn
{
    public abstract class HttpStandIn
    {
        readonly HttpListener listener = new HttpListener();

        /// <summary>The base URL of the service (for the setting that names it).</summary>
        public string Url { get; private set; }

        protected void Listen()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Url = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        protected abstract string Handle(string path, string body);

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
                string body;
                using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                byte[] b = Encoding.UTF8.GetBytes(Handle(ctx.Request.Url.AbsolutePath, body));
                ctx.Response.ContentType = "application/json;charset=utf-8";
                ctx.Response.OutputStream.Write(b, 0, b.Length);
                ctx.Response.Close();
            }
        }

        /// <summary>A form field of an url-encoded body.</summary>
        protected static string Field(string body, string name)
        {
            foreach (string pair in body.Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0 && Uri.UnescapeDataString(pair.Substring(0, eq)) == name)
                    return Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
            }
            return "";
        }

        public void Stop() { listener.Close(); }
    }
}
