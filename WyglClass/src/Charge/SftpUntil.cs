/*
 * Moves files to and from an SFTP server with SSH.NET, opening a fresh connection on each call
 * with the constructor's host, port, user and password. Get lets connection and transfer errors
 * propagate to the caller. Put catches every exception and reports it as false.
 */
using System;
using System.IO;
using Renci.SshNet;

namespace WyglClass.Charge
{
    /// <summary>
    /// SFTP file transfer with the bank's server (SSH.NET): download a statement, upload a collection file.
    /// </summary>
    public class SftpUntil
    {
        private readonly string host;
        private readonly string password;
        private readonly int port;
        private readonly string user;

        public SftpUntil(string host, string password, string port, string user)
        {
            this.host = host;
            this.password = password;
            // A null or empty port falls back to 22, and a non-numeric one throws here, at
            // construction.
            this.port = string.IsNullOrEmpty(port) ? 22 : int.Parse(port);
            this.user = user;
        }

        /// <summary>Downloads remoteDir/fileName into localDir (created when missing).</summary>
        public bool Get(string remoteDir, string localDir, string fileName)
        {
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(localDir);
            using (var client = new SftpClient(host, port, user, password))
            {
                client.Connect();
                // File.Create overwrites any local file with the same name.
                using (var fs = File.Create(Path.Combine(localDir, fileName)))
                    client.DownloadFile(remoteDir.TrimEnd('/') + "/" + fileName, fs);
                client.Disconnect();
            }
            return true;
        }

        /// <summary>Uploads localFile to remotePath; false when the transfer fails.</summary>
        public bool Put(string localFile, string remotePath)
        {
            try
            {
                using (var client = new SftpClient(host, port, user, password))
                {
                    client.Connect();
                    using (var fs = File.OpenRead(localFile))
                        client.UploadFile(fs, remotePath, true);
                    client.Disconnect();
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
