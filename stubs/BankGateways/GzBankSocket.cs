// Stand-in for the GZ bank's (广银) CFBS socket front end: takes CFBS-framed messages on a TCP port, and answers
// each on a new connection to the caller's own listening socket (ReplyHost:ReplyPort), as the bank does.
// Sign-in (900101): the reply is the request with the answer code at 98..105, CT0I1000 when the request names
// an organisation number (34..45), CT0I9999 otherwise.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using cfbs.api;

namespace BankGateways
{
    public class GzBankSocket : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public string ReplyHost;
        public int ReplyPort;

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public GzBankSocket()
        {
            listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        private void Loop()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream s = client.GetStream();
                byte[] head = new byte[8];
                while (ReadAll(s, head))
                {
                    byte[] body = new byte[int.Parse(Encoding.ASCII.GetString(head))];
                    if (!ReadAll(s, body)) return;
                    byte[] frame = new byte[8 + body.Length];
                    head.CopyTo(frame, 0);
                    body.CopyTo(frame, 8);
                    Reply(Answer(CFBSMsgUtil.unpackCfbsRspMsg(frame)));
                }
            }
        }

        private static bool ReadAll(NetworkStream s, byte[] buffer)
        {
            int read = 0, n;
            while (read < buffer.Length && (n = s.Read(buffer, read, buffer.Length - read)) > 0) read += n;
            return read == buffer.Length;
        }

        private static string Answer(string msg)
        {
            if (msg.StartsWith("900101") && msg.Length >= 106)
            {
                bool known = msg.Substring(34, 12).Trim().Length > 0;
                return msg.Substring(0, 98) + (known ? "CT0I1000" : "CT0I9999") + msg.Substring(106);
            }
            return msg.Substring(0, Math.Min(6, msg.Length)) + "CT0I9999";
        }

        private void Reply(string msg)
        {
            using (var back = new TcpClient(ReplyHost, ReplyPort))
            {
                byte[] b = CFBSMsgUtil.packCfbsReqMsg(msg);
                back.GetStream().Write(b, 0, b.Length);
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
