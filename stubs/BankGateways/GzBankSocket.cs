// Stand-in for the GZ bank's (广银) CFBS socket front end: takes CFBS-framed messages on a TCP port, and answers
// each on a new connection to the caller's own listening socket (ReplyHost:ReplyPort), as the bank does.
// Sign-in (900101): the reply is the request with the answer code at 98..105, CT0I1000 when the request names
// an organisation number (34..45), CT0I9999 otherwise. Payment (100301, AgentPayment4's fixed-width message): debits the
// card (155..189) by the amount in fen (the 15 digits 68 characters into the message's last 191) from the Ledger and keeps
// the debit (record number 10..25, day 26..33, organisation 60..71) for the day's statement (GzBankFtp); the reply is the
// message's first 26 characters with CT1I1000, or CT1I9999 when refused.
// Sign-up (400101, AuthApplyGZBC's fixed-width message, GBK widths): the reply is the request with the answer code at
// 77..84, CP0I1000 when the Ledger has the card's account (bytes 391..422), CP0I9999 otherwise.
using System;
using System.Collections.Generic;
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

        public readonly Ledger Ledger = new Ledger();
        public class Debit { public string RecordNo, Org, Date; public long AmountFen; }
        public readonly List<Debit> Debits = new List<Debit>();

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

        private string Answer(string msg)
        {
            if (msg.StartsWith("100301") && msg.Length >= 190 + 191)
            {
                long fen;
                string error = long.TryParse(msg.Substring(msg.Length - 191 + 68, 15), out fen) ? Ledger.Debit(msg.Substring(155, 35).Trim(), fen / 100m) : "金额错误";
                if (error == null)
                    lock (Debits) Debits.Add(new Debit { RecordNo = msg.Substring(10, 16), Date = msg.Substring(26, 8), Org = msg.Substring(60, 12).Trim(), AmountFen = fen });
                return msg.Substring(0, 26) + (error == null ? "CT1I1000" : "CT1I9999");
            }
            if (msg.StartsWith("400101") && msg.Length >= 85)
            {
                Encoding gbk = Encoding.GetEncoding(936);
                byte[] fixedWidth = gbk.GetBytes(msg);
                string card = fixedWidth.Length >= 423 ? gbk.GetString(fixedWidth, 391, 32).Trim() : "";
                return msg.Substring(0, 77) + (Ledger.Balances.ContainsKey(card) ? "CP0I1000" : "CP0I9999") + msg.Substring(85);
            }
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
