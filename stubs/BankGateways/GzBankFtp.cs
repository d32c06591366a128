// Stand-in for the GZ bank's (广银) statement FTP server (param 30350067/8-10), which TrustPayBack4 lists (NLST) and
// downloads (RETR) the day's collection statements from: a small FTP server on 127.0.0.1 (passive mode) taking one user
// and password. Each statement is named DTLTYP1202100301 + the organisation number + the day (yyyyMMdd), a line for each
// 100301 debit the bank's socket front end (GzBankSocket) made that day for the organisation: the 16-digit record number,
// the amount in fen (15 digits) and the answer code; the file is ciphered under the channel's key as CFBS files are.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using cfbs.api;

namespace BankGateways
{
    public class GzBankFtp : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly GzBankSocket bank;
        private readonly string user, password, key;

        public GzBankFtp(GzBankSocket bank, string user, string password, string key)
        {
            this.bank = bank;
            this.user = user;
            this.password = password;
            this.key = key;
            listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public string Url { get { return "ftp://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/frecv/"; } }

        /// <summary>The statement files, by name.</summary>
        public string[] Names()
        {
            lock (bank.Debits)
                return bank.Debits.Select(d => "DTLTYP1202100301" + d.Org + d.Date).Distinct().ToArray();
        }

        private byte[] Statement(string name)
        {
            var text = new StringBuilder();
            lock (bank.Debits)
                foreach (var d in bank.Debits.Where(d => "DTLTYP1202100301" + d.Org + d.Date == name))
                    text.Append(d.RecordNo).Append(d.AmountFen.ToString("D15")).Append("CT1I1000").Append("\r\n");
            lock (typeof(CFBSMsgUtil))
            {
                CFBSMsgUtil.KEY = key;
                return CFBSMsgUtil.Encrypt(Encoding.UTF8.GetBytes(text.ToString()));
            }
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
            try
            {
                using (client)
                {
                    NetworkStream s = client.GetStream();
                    var reader = new StreamReader(s, Encoding.ASCII);
                    TcpListener data = null;
                    bool userOk = false, loggedIn = false;
                    Reply(s, "220 GZ bank statements");
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        int sp = line.IndexOf(' ');
                        string cmd = (sp < 0 ? line : line.Substring(0, sp)).ToUpperInvariant(), arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
                        string name = arg.Substring(arg.LastIndexOf('/') + 1);
                        if (cmd == "USER") { userOk = arg == user; Reply(s, "331 Password required"); continue; }
                        if (cmd == "PASS") { loggedIn = userOk && arg == password; Reply(s, loggedIn ? "230 Logged in" : "530 Login incorrect"); continue; }
                        if (cmd == "QUIT") { Reply(s, "221 Bye"); return; }
                        if (!loggedIn) { Reply(s, "530 Not logged in"); continue; }
                        switch (cmd)
                        {
                            case "SYST": Reply(s, "215 UNIX Type: L8"); break;
                            case "PWD": Reply(s, "257 \"/frecv\" is the current directory"); break;
                            // CWD, TYPE, OPTS, MODE and STRU are all answered 200 and change
                            // nothing, so every path lists and serves the same files; a standard
                            // FTP server answers a successful CWD with 250 and moves to the named
                            // directory.
                            case "CWD": case "TYPE": case "OPTS": case "MODE": case "STRU": Reply(s, "200 OK"); break;
                            case "PASV":
                            case "EPSV":
                                data = new TcpListener(IPAddress.Loopback, 0);
                                data.Start();
                                int port = ((IPEndPoint)data.LocalEndpoint).Port;
                                Reply(s, cmd == "PASV" ? "227 Entering Passive Mode (127,0,0,1," + (port >> 8) + "," + (port & 255) + ")"
                                    : "229 Entering Extended Passive Mode (|||" + port + "|)");
                                break;
                            case "SIZE":
                                if (Names().Contains(name)) Reply(s, "213 " + Statement(name).Length);
                                else Reply(s, "550 No such file");
                                break;
                            case "NLST":
                            case "LIST":
                                Send(s, ref data, Encoding.ASCII.GetBytes(string.Concat(Names().Select(n => n + "\r\n"))));
                                break;
                            case "RETR":
                                if (Names().Contains(name)) Send(s, ref data, Statement(name));
                                else Reply(s, "550 No such file");
                                break;
                            default: Reply(s, "502 Command not implemented"); break;
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        private static void Send(NetworkStream s, ref TcpListener data, byte[] content)
        {
            if (data == null) { Reply(s, "425 Use PASV first"); return; }
            Reply(s, "150 Opening data connection");
            using (TcpClient conn = data.AcceptTcpClient())
                conn.GetStream().Write(content, 0, content.Length);
            data.Stop();
            data = null;
            Reply(s, "226 Transfer complete");
        }

        private static void Reply(NetworkStream s, string text)
        {
            byte[] b = Encoding.ASCII.GetBytes(text + "\r\n");
            s.Write(b, 0, b.Length);
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
