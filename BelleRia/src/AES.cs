/*
 * Encrypts and decrypts text with AES in ECB mode using PKCS7 padding. Each call asks Create for a
 * fresh Aes object built from the text key, then runs the whole buffer through one
 * TransformFinalBlock. Encrypt and Decrypt must be given the same key string for the text to come
 * back.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace BelleRia
{
    /// <summary>AES (ECB, PKCS7) with a text key of 16, 24 or 32 bytes; cipher text in Base64.</summary>
    public static partial class AES
    {
        public static string Encrypt(string text, string key)
        {
            using (ICryptoTransform t = Create(key).CreateEncryptor())
            {
                // Null text is encrypted as empty input, which PKCS7 pads to one 16-byte block,
                // giving a 24-character Base64 string.
                byte[] b = Encoding.UTF8.GetBytes(text ?? "");
                return Convert.ToBase64String(t.TransformFinalBlock(b, 0, b.Length));
            }
        }

        public static string Decrypt(string text, string key)
        {
            using (ICryptoTransform t = Create(key).CreateDecryptor())
            {
                byte[] b = Convert.FromBase64String(text ?? "");
                return Encoding.UTF8.GetString(t.TransformFinalBlock(b, 0, b.Length));
            }
        }

        private static Aes Create(string key)
        {
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.PKCS7;
            // The key's UTF-8 byte count, not its character count, must be 16, 24 or 32, or
            // setting Key throws; characters outside ASCII take several bytes each.
            aes.Key = Encoding.UTF8.GetBytes(key);
            return aes;
        }
    }
}
