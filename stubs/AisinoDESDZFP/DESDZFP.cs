// Stand-in for the Aisino SDK class com.aisino.DESDZFP: encrypts the order JSON that is posted to the
// CxfServerKp service (DES-CBC, Base64). The provider's own key is not known; the stand-in service in
// stubs/CxfServerKp decrypts with this same class.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace com.aisino
{
    public class DESDZFP
    {
        static readonly byte[] Key = Encoding.ASCII.GetBytes("DZFPSTUB");

        public string Encrypt(string text)
        {
            using (var des = DES.Create())
            using (var ms = new MemoryStream())
            {
                using (var cs = new CryptoStream(ms, des.CreateEncryptor(Key, Key), CryptoStreamMode.Write))
                {
                    byte[] b = Encoding.UTF8.GetBytes(text ?? "");
                    cs.Write(b, 0, b.Length);
                }
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        public string Decrypt(string text)
        {
            using (var des = DES.Create())
            {
                byte[] b = Convert.FromBase64String(text);
                return Encoding.UTF8.GetString(des.CreateDecryptor(Key, Key).TransformFinalBlock(b, 0, b.Length));
            }
        }
    }
}
