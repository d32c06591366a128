// Stand-in for the group-chat robot webhook that RoomInfo.DjMonitor alerts through (param 303534196/25).
// On a port of its own of the stub host (stubs/Listener): it takes {"msgtype":"text","text":{"content":...}}
// posts, keeps the texts it was sent, and answers {"errcode":0,"errmsg":"ok"} (errcode 40008 for another message type).
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using StubListener;

namespace WeComRobot
{
    public class WebhookServer
    {
        private readonly int port;
        public readonly List<string> Received = new List<string>();
        public string Url { get; private set; }

        public WebhookServer(int port)
        {
            this.port = port;
            Url = "http://127.0.0.1:" + port + "/cgi-bin/webhook/send";
        }

        public WebhookServer Start()
        {
            StubHttpHost.Serve(port, Serve);
            return this;
        }

        private string Serve(StubRequest request)
        {
            try
            {
                JObject msg = JObject.Parse(request.Text);
                if ((string)msg["msgtype"] != "text" || msg["text"]?["content"] == null)
                    return new JObject { ["errcode"] = 40008, ["errmsg"] = "invalid message type" }.ToString();
                lock (Received) Received.Add((string)msg["text"]["content"]);
                return new JObject { ["errcode"] = 0, ["errmsg"] = "ok" }.ToString();
            }
            catch (Exception)
            {
                return new JObject { ["errcode"] = 40016, ["errmsg"] = "invalid json" }.ToString();
            }
        }

        public void Stop()
        {
            StubHttpHost.Close(port);
        }
    }
}
