using System;
using System.Security.Cryptography;
using System.Text;

namespace BelleRia
{
    /// <summary>
    /// Encoding of passwords between the page and the database, and MD5 signatures.
    /// (One class: files write it BelleRia.Util and, in the framework, BelleRia.Base.Util.)
    /// </summary>
    public partial class Util
    {
        public static string Encode(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? ""));
        }

        /// <summary>Reverses Encode; "" when the text is not an encoded one (so a plain password stays as it is).</summary>
        public static string Decode(string text)
        {
            try
            {
                string plain = new UTF8Encoding(false, true).GetString(Convert.FromBase64String(text ?? ""));
                foreach (char c in plain) if (char.IsControl(c)) return "";
                return Encode(plain) == text ? plain : "";
            }
            catch (FormatException) { return ""; }
            catch (ArgumentException) { return ""; }
        }

        /// <summary>MD5 of the UTF-8 text as 32 lower-case hex digits.</summary>
        public static string MD5_32(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""))) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
