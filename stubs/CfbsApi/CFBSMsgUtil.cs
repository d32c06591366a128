// Stand-in for the GZ bank's CFBS message SDK (cfbs.api.CFBSMsgUtil): frames and ciphers the bank's socket
// messages and statement files. Frame: 8 ASCII digits of body length, then the body, 3DES-ECB under MD5(KEY).
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace cfbs.api
{
    public static class CFBSMsgUtil
    {
        public static string KEY;
        public static bool DEBUG;

        static ICryptoTransform Cipher(bool encrypt)
        {
            var des = TripleDES.Create();
            des.Key = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(KEY ?? ""));
            des.Mode = CipherMode.ECB;
            des.Padding = PaddingMode.PKCS7;
            return encrypt ? des.CreateEncryptor() : des.CreateDecryptor();
        }

        public static byte[] Encrypt(byte[] plain) { return Cipher(true).TransformFinalBlock(plain, 0, plain.Length); }
        public static byte[] Decrypt(byte[] body) { return Cipher(false).TransformFinalBlock(body, 0, body.Length); }

        public static byte[] packCfbsReqMsg(string msg)
        {
            byte[] body = Encrypt(Encoding.UTF8.GetBytes(msg));
            byte[] head = Encoding.ASCII.GetBytes(body.Length.ToString("D8"));
            byte[] all = new byte[head.Length + body.Length];
            head.CopyTo(all, 0);
            body.CopyTo(all, head.Length);
            return all;
        }

        public static string unpackCfbsRspMsg(byte[] msg)
        {
            int len = int.Parse(Encoding.ASCII.GetString(msg, 0, 8));
            byte[] body = new byte[len];
            Array.Copy(msg, 8, body, 0, len);
            return Encoding.UTF8.GetString(Decrypt(body));
        }

        /// <summary>Decrypts the statement file dir/name into dir/name.txt; returns the new file's name, "" on failure.</summary>
        public static string fileDec(string dir, string name)
        {
            try
            {
                string path = Path.Combine(dir, name);
                if (name.EndsWith(".txt")) return "";
                File.WriteAllBytes(path + ".txt", Decrypt(File.ReadAllBytes(path)));
                return name + ".txt";
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
