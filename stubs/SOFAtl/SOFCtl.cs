// Stand-in for the CA signing COM control SOFAtl_proxy.SOFCtl (not served). It loads the trust list,
// the taxpayer's pfx and the platform's certificate, signs data with the pfx key (RSA-SHA1) and packs
// it as [ "SOF1" | signature length | signature | data ]; unpack reverses that. The control's own
// CMS envelope is not rebuilt: data travels signed, not encrypted.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SOFAtl_proxy
{
    public interface SOFCtl
    {
        bool setTrusts(string trusts);
        bool setDecryptPfx(byte[] pfx, string password);
        bool setSignedPfx(byte[] pfx, string password);
        int validateCert(string cert);
        object signedAndEnveloped(string cert, byte[] data);
        object unpack(byte[] data, ref string cert, ref string pfx, ref string trusts);
    }

    public class SOFCtlClass : SOFCtl
    {
        static readonly byte[] Magic = Encoding.ASCII.GetBytes("SOF1");
        string trusts;
        X509Certificate2 decryptPfx, signedPfx;

        public bool setTrusts(string trusts)
        {
            this.trusts = trusts;
            return !string.IsNullOrWhiteSpace(trusts);
        }

        public bool setDecryptPfx(byte[] pfx, string password) { return LoadPfx(pfx, password, out decryptPfx); }

        public bool setSignedPfx(byte[] pfx, string password) { return LoadPfx(pfx, password, out signedPfx); }

        static bool LoadPfx(byte[] pfx, string password, out X509Certificate2 cert)
        {
            cert = null;
            try { cert = new X509Certificate2(pfx, password, X509KeyStorageFlags.Exportable); return cert.HasPrivateKey; }
            catch (CryptographicException) { return false; }
        }

        /// <summary>1 when the certificate (PEM or DER text) parses and is within its validity dates.</summary>
        public int validateCert(string cert)
        {
            X509Certificate2 c = Parse(cert);
            return c != null && c.NotBefore <= DateTime.Now && DateTime.Now <= c.NotAfter ? 1 : 0;
        }

        public object signedAndEnveloped(string cert, byte[] data)
        {
            if (signedPfx == null || Parse(cert) == null) throw new CryptographicException("证书未设置");
            byte[] sig;
            using (RSA rsa = signedPfx.GetRSAPrivateKey()) sig = rsa.SignData(data, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
            var ms = new MemoryStream();
            ms.Write(Magic, 0, 4);
            ms.Write(BitConverter.GetBytes(sig.Length), 0, 4);
            ms.Write(sig, 0, sig.Length);
            ms.Write(data, 0, data.Length);
            return ms.ToArray();
        }

        public object unpack(byte[] data, ref string cert, ref string pfx, ref string trusts)
        {
            if (decryptPfx == null || data == null || data.Length < 8 || Encoding.ASCII.GetString(data, 0, 4) != "SOF1")
                throw new CryptographicException("数据解包失败");
            int n = BitConverter.ToInt32(data, 4);
            byte[] body = new byte[data.Length - 8 - n];
            Buffer.BlockCopy(data, 8 + n, body, 0, body.Length);
            return body;
        }

        static X509Certificate2 Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            try
            {
                string b64 = text.Replace("-----BEGIN CERTIFICATE-----", "").Replace("-----END CERTIFICATE-----", "").Trim();
                return new X509Certificate2(Convert.FromBase64String(b64));
            }
            catch (FormatException) { return null; }
            catch (CryptographicException) { return null; }
        }
    }
}
