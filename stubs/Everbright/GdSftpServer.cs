// Stand-in for 光大's SFTP drop (params 3035006784/1-5), where AgentPayment5 uploads a batch's collection file and
// TrustPayBack5 fetches the return file: an SSH server on 127.0.0.1 (Microsoft.DevTunnels.Ssh) taking one user and
// password, whose "sftp" subsystem serves the SFTP v3 requests SSH.NET's SftpClient makes (realpath, open, read, write,
// stat, close) over the files it holds in memory (Files, by full path).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Algorithms;
using Microsoft.DevTunnels.Ssh.Events;

namespace Everbright
{
    public class GdSftpServer : IDisposable
    {
        // The host key, written in its blob as "ssh-rsa" (the library writes the signature algorithm's name there).
        private class HostKey : Rsa.KeyPair, IKeyPair
        {
            public HostKey() : base(2048) { }
            Microsoft.DevTunnels.Ssh.Buffer IKeyPair.GetPublicKeyBytes(string algorithmName) { return GetPublicKeyBytes("ssh-rsa"); }
        }

        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly HostKey key = new HostKey();
        private readonly string user, password;
        /// <summary>The files of the drop by full path ("/upload/a.txt").</summary>
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();

        public GdSftpServer(string user, string password)
        {
            this.user = user;
            this.password = password;
            listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        private void Loop()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                var session = new SshServerSession(new SshSessionConfiguration(), new System.Diagnostics.TraceSource("GdSftp"));
                session.Credentials = new SshServerCredentials(key);
                session.Authenticating += (s, e) =>
                {
                    if (e.AuthenticationType == SshAuthenticationType.ClientPassword && e.Username == user && e.Password == password)
                        e.AuthenticationTask = Task.FromResult(new ClaimsPrincipal(new ClaimsIdentity("password")));
                };
                session.ChannelOpening += (s, e) => e.Channel.Request += (s2, r) =>
                {
                    // Any subsystem request is accepted and served as SFTP whatever name it
                    // carries, where an SSH server starts only the subsystem named; exec and shell
                    // requests are refused.
                    r.IsAuthorized = r.RequestType == "subsystem";
                    if (r.IsAuthorized)
                    {
                        var stream = new SshStream(e.Channel);
                        new Thread(() => Serve(stream)) { IsBackground = true }.Start();
                    }
                };
                session.ConnectAsync(client.GetStream(), CancellationToken.None);
            }
        }

        private void Serve(Stream s)
        {
            var handles = new Dictionary<string, KeyValuePair<string, MemoryStream>>();
            try
            {
                while (true)
                {
                    byte[] len = ReadAll(s, 4);
                    var p = new Reader(ReadAll(s, (int)Reader.U32(len, 0)));
                    byte type = p.Byte();
                    if (type == 1) { Send(s, 2, w => w.U32(3)); continue; }
                    uint id = p.U32();
                    switch (type)
                    {
                        case 16: // realpath
                            string path = Full(p.Str());
                            Send(s, 104, w => { w.U32(id); w.U32(1); w.Str(path); w.Str(path); w.U32(0); });
                            break;
                        case 3: // open
                            string name = Full(p.Str());
                            uint flags = p.U32();
                            byte[] content;
                            lock (Files)
                            {
                                if (!Files.TryGetValue(name, out content) && (flags & 0x08) == 0) { Status(s, id, 2, "No such file"); break; }
                                if ((flags & 0x10) != 0 || content == null) content = new byte[0];
                            }
                            string h = Guid.NewGuid().ToString("N");
                            var ms = new MemoryStream();
                            ms.Write(content, 0, content.Length);
                            handles[h] = new KeyValuePair<string, MemoryStream>(name, ms);
                            Send(s, 102, w => { w.U32(id); w.Str(h); });
                            break;
                        case 5: // read
                        {
                            // A handle that was never opened throws here, and the catch ends the
                            // whole session without a reply, where an SFTP server answers that
                            // request with a failure status.
                            var f = handles[p.Str()];
                            long offset = (long)p.U64();
                            int count = (int)Math.Min(p.U32(), Math.Max(0, f.Value.Length - offset));
                            if (count == 0) { Status(s, id, 1, "EOF"); break; }
                            byte[] data = new byte[count];
                            Array.Copy(f.Value.GetBuffer(), offset, data, 0, count);
                            Send(s, 103, w => { w.U32(id); w.Bytes(data); });
                            break;
                        }
                        case 6: // write
                        {
                            var f = handles[p.Str()];
                            f.Value.Position = (long)p.U64();
                            byte[] data = p.Bytes();
                            f.Value.Write(data, 0, data.Length);
                            Status(s, id, 0, "");
                            break;
                        }
                        case 4: // close
                        {
                            string h2 = p.Str();
                            KeyValuePair<string, MemoryStream> f;
                            if (handles.TryGetValue(h2, out f))
                            {
                                // Written bytes reach Files only when the handle is closed, so a
                                // stat by path or another open sees the old content until then,
                                // unlike a server writing through to disk.
                                lock (Files) Files[f.Key] = f.Value.ToArray();
                                handles.Remove(h2);
                            }
                            Status(s, id, 0, "");
                            break;
                        }
                        case 7: case 17: case 8: // lstat, stat, fstat
                        {
                            string target = p.Str();
                            long size = -1;
                            KeyValuePair<string, MemoryStream> f;
                            byte[] c;
                            if (type == 8 && handles.TryGetValue(target, out f)) size = f.Value.Length;
                            else lock (Files) if (Files.TryGetValue(Full(target), out c)) size = c.Length;
                            if (size < 0) { Status(s, id, 2, "No such file"); break; }
                            // Only size and permissions are sent, the same permissions for every
                            // file, with no owner or times as an SFTP server would report.
                            Send(s, 105, w => { w.U32(id); w.U32(1 | 4); w.U64((ulong)size); w.U32(0x81A4); });
                            break;
                        }
                        // These succeed without doing anything: attributes are not stored and
                        // mkdir makes no directory, so a later stat of that directory path still
                        // fails.
                        case 9: case 10: case 14: // setstat, fsetstat, mkdir
                            Status(s, id, 0, "");
                            break;
                        // Requests such as opendir, readdir, remove and rename land here and are
                        // refused, which an SFTP v3 server would carry out.
                        default:
                            Status(s, id, 8, "Operation unsupported");
                            break;
                    }
                }
            }
            catch (Exception) { }
        }

        private static string Full(string path)
        {
            var parts = new List<string>();
            foreach (string part in (path ?? "").Replace('\\', '/').Split('/'))
            {
                if (part == "" || part == ".") continue;
                if (part == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
                else parts.Add(part);
            }
            return "/" + string.Join("/", parts);
        }

        private static void Status(Stream s, uint id, uint code, string message)
        {
            Send(s, 101, w => { w.U32(id); w.U32(code); w.Str(message); w.Str(""); });
        }

        private static void Send(Stream s, byte type, Action<Writer> body)
        {
            var w = new Writer();
            w.Byte(type);
            body(w);
            byte[] packet = w.ToArray();
            var framed = new Writer();
            framed.U32((uint)packet.Length);
            framed.Raw(packet);
            byte[] all = framed.ToArray();
            lock (s) { s.Write(all, 0, all.Length); s.Flush(); }
        }

        private static byte[] ReadAll(Stream s, int n)
        {
            byte[] b = new byte[n];
            int read = 0, r;
            while (read < n && (r = s.Read(b, read, n - read)) > 0) read += r;
            if (read < n) throw new EndOfStreamException();
            return b;
        }

        private class Reader
        {
            private readonly byte[] b;
            private int at;
            public Reader(byte[] b) { this.b = b; }
            public static uint U32(byte[] b, int at) { return (uint)(b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3]); }
            public byte Byte() { return b[at++]; }
            public uint U32() { uint v = U32(b, at); at += 4; return v; }
            public ulong U64() { ulong hi = U32(); return hi << 32 | U32(); }
            public byte[] Bytes() { int n = (int)U32(); byte[] v = new byte[n]; Array.Copy(b, at, v, 0, n); at += n; return v; }
            public string Str() { return Encoding.UTF8.GetString(Bytes()); }
        }

        private class Writer
        {
            private readonly MemoryStream ms = new MemoryStream();
            public void Byte(byte v) { ms.WriteByte(v); }
            public void U32(uint v) { Raw(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }); }
            public void U64(ulong v) { U32((uint)(v >> 32)); U32((uint)v); }
            public void Raw(byte[] v) { ms.Write(v, 0, v.Length); }
            public void Bytes(byte[] v) { U32((uint)v.Length); Raw(v); }
            public void Str(string v) { Bytes(Encoding.UTF8.GetBytes(v)); }
            public byte[] ToArray() { return ms.ToArray(); }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
