// Stand-in plumbing for the banks' HTTP endpoints: a small HttpListener on 127.0.0.1 that hands each request
// (path, query, body) to the bank stand-in and writes back its answer. Tests start it; settings point at it.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BankGateways
{
    public abstract class GatewayListener : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public string Url { get; private set; }

        /// <summary>Listens on a free port of 127.0.0.1.</summary>
        protected GatewayListener() : this(null)
        {
        }

        /// <summary>Listens on the given http://127.0.0.1:port/ address (a setting's value).</summary>
        protected GatewayListener(string url)
        {
            if (url == null)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
                probe.Stop();
            }
            Url = url;
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        protected abstract string Handle(HttpListenerRequest request, string body);

        private void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Answer(ctx));
            }
        }

        private void Answer(HttpListenerContext ctx)
        {
            string reply;
            try
            {
                string body;
                using (var sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = sr.ReadToEnd();
                lock (this) reply = Handle(ctx.Request, body);
                ctx.Response.StatusCode = 200;
            }
            catch (Exception ex)
            {
                reply = ex.Message;
                ctx.Response.StatusCode = 500;
            }
            byte[] b = Encoding.UTF8.GetBytes(reply);
            ctx.Response.ContentType = "application/json;charset=utf-8";
            ctx.Response.OutputStream.Write(b, 0, b.Length);
            ctx.Response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
