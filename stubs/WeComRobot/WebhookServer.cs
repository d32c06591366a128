// Stand-in for the group-chat robot webhook that RoomInfo.DjMonitor alerts through (param 303534196/25).
// A small listener on 127.0.0.1: it takes {"msgtype":"text","text":{"content":...}} posts, keeps the texts
// it was sent, and answers {"errcode":0,"errmsg":"ok"} (errcode 40008 for another message type).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace WeComRobot
{
    public class WebhookServer
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly List<string> Received = new List<string>();
        public string Url { get; private set; }

        public WebhookServer(int port)
        {
            Url = "http://127.0.0.1:" + port + "/cgi-bin/webhook/send";
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public WebhookServer Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            return this;
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch (Exception) { return; }
                JObject reply;
                try
                {
                    string body;
                    using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                    JObject msg = JObject.Parse(body);
                    if ((string)msg["msgtype"] != "text" || msg["text"]?["content"] == null)
                        reply = new JObject { ["errcode"] = 40008, ["errmsg"] = "invalid message type" };
                    else
                    {
                        lock (Received) Received.Add((string)msg["text"]["content"]);
                        reply = new JObject { ["errcode"] = 0, ["errmsg"] = "ok" };
                    }
                }
                catch (Exception)
                {
                    reply = new JObject { ["errcode"] = 40016, ["errmsg"] = "invalid json" };
                }
                byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString());
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        public void Stop()
        {
            listener.Stop();
        }
    }
}
