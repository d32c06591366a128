// Stand-in for the mail server that BelleRia.Tools.Mail.SendMail sends through (settings SmtpServer, SmtpPort, MailFrom).
// An SMTP server on 127.0.0.1: it takes HELO/EHLO, MAIL FROM, RCPT TO, DATA, RSET, NOOP and QUIT, and keeps each message
// it accepted (sender, recipients, the message text as sent).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Smtp
{
    public class SmtpMessage
    {
        public string From;
        public List<string> To = new List<string>();
        public string Data;
    }

    public class SmtpServer
    {
        private readonly TcpListener listener;
        public readonly List<SmtpMessage> Received = new List<SmtpMessage>();

        public SmtpServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public SmtpServer Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
            return this;
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
                writer.WriteLine("220 127.0.0.1 ESMTP");
                SmtpMessage msg = new SmtpMessage();
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string verb = line.Length >= 4 ? line.Substring(0, 4).ToUpperInvariant() : line.ToUpperInvariant();
                    if (verb == "HELO" || verb == "EHLO") writer.WriteLine("250 127.0.0.1");
                    else if (verb == "MAIL") { msg = new SmtpMessage { From = Address(line) }; writer.WriteLine("250 OK"); }
                    else if (verb == "RCPT")
                    {
                        if (msg.From == null) { writer.WriteLine("503 need MAIL first"); continue; }
                        msg.To.Add(Address(line));
                        writer.WriteLine("250 OK");
                    }
                    else if (verb == "DATA")
                    {
                        if (msg.To.Count == 0) { writer.WriteLine("503 need RCPT first"); continue; }
                        writer.WriteLine("354 end with <CRLF>.<CRLF>");
                        var data = new StringBuilder();
                        while ((line = reader.ReadLine()) != null && line != ".")
                            data.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
                        msg.Data = data.ToString();
                        // An accepted message is only kept in Received; it is never delivered or
                        // relayed on.
                        lock (Received) Received.Add(msg);
                        msg = new SmtpMessage();
                        writer.WriteLine("250 OK queued");
                    }
                    else if (verb == "RSET") { msg = new SmtpMessage(); writer.WriteLine("250 OK"); }
                    else if (verb == "NOOP") writer.WriteLine("250 OK");
                    else if (verb == "QUIT") { writer.WriteLine("221 bye"); return; }
                    else writer.WriteLine("502 command not implemented");
                }
            }
        }

        private static string Address(string line)
        {
            int a = line.IndexOf('<'), b = line.IndexOf('>');
            return a >= 0 && b > a ? line.Substring(a + 1, b - a - 1) : line.Substring(line.IndexOf(':') + 1).Trim();
        }
    }
}
