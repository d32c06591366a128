// Stand-in for the tax authority's e-invoice platform that every invoice provider fronts (outside system).
// It issues an invoice number and code for a request serial from the request itself, keeps what it issued
// (in memory, for this process) so that later queries, downloads and reversals find it, and refuses what a
// platform refuses: a request without a buyer, a reversal of an invoice it never issued or already reversed.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace TaxPlatform
{
    public class IssuedInvoice
    {
        public string Serial;
        public string SellerTaxNo;
        public string BuyerName;
        public string Drawer;
        public string InvoiceCode;
        public string InvoiceNo;
        public string InvoiceDate;
        public bool Red;
        public bool Reversed;
        public decimal Amount;
        public string PdfUrl { get { return "http://127.0.0.1/invoice/" + InvoiceCode + "/" + InvoiceNo + ".pdf"; } }
        public string JpgUrl { get { return "http://127.0.0.1/invoice/" + InvoiceCode + "/" + InvoiceNo + ".jpg"; } }
        public string CheckCode { get { return Platform.Digits("JYM" + InvoiceCode + InvoiceNo, 20); } }
    }

    public static class Platform
    {
        static readonly object sync = new object();
        static readonly Dictionary<string, IssuedInvoice> bySerial = new Dictionary<string, IssuedInvoice>();
        static readonly Dictionary<string, IssuedInvoice> byNumber = new Dictionary<string, IssuedInvoice>();
        static readonly Dictionary<string, int> nextNo = new Dictionary<string, int>();

        /// <summary>Issues a blue invoice, or a red one when the original number and code are given.
        /// The same serial issued twice returns the first invoice. Throws with the platform's message when refused.</summary>
        public static IssuedInvoice Issue(string serial, string sellerTaxNo, string buyerName, string yfphm, string yfpdm, decimal amount, string drawer = null)
        {
            if (string.IsNullOrEmpty(serial)) throw new ArgumentException("发票请求流水号不能为空");
            if (string.IsNullOrEmpty(buyerName)) throw new ArgumentException("购方名称不能为空");
            lock (sync)
            {
                IssuedInvoice inv;
                if (bySerial.TryGetValue(serial, out inv)) return inv;
                bool red = !string.IsNullOrEmpty(yfphm);
                IssuedInvoice orig = null;
                if (red)
                {
                    if (!byNumber.TryGetValue((yfpdm ?? "") + "|" + yfphm, out orig)) throw new ArgumentException("原发票不存在:" + yfpdm + "/" + yfphm);
                    if (orig.Reversed) throw new ArgumentException("原发票已红冲:" + yfpdm + "/" + yfphm);
                }
                string code = "0" + Digits("FPDM" + (sellerTaxNo ?? ""), 11);
                int no;
                if (!nextNo.TryGetValue(code, out no)) no = 1 + int.Parse(Digits("FPHM" + code, 4));
                nextNo[code] = no + 1;
                inv = new IssuedInvoice
                {
                    Serial = serial, SellerTaxNo = sellerTaxNo ?? "", BuyerName = buyerName, Drawer = drawer ?? "", InvoiceCode = code,
                    InvoiceNo = no.ToString("00000000"), InvoiceDate = DateTime.Now.ToString("yyyyMMddHHmmss"), Red = red,
                    Amount = red && amount > 0 ? -amount : amount
                };
                if (orig != null) orig.Reversed = true;
                bySerial[serial] = inv;
                byNumber[code + "|" + inv.InvoiceNo] = inv;
                return inv;
            }
        }

        public static IssuedInvoice FindBySerial(string serial)
        {
            lock (sync) { IssuedInvoice inv; return serial != null && bySerial.TryGetValue(serial, out inv) ? inv : null; }
        }

        public static IssuedInvoice FindByNumber(string code, string no)
        {
            lock (sync)
            {
                foreach (var inv in byNumber.Values)
                    if (inv.InvoiceNo == no && (string.IsNullOrEmpty(code) || inv.InvoiceCode == code)) return inv;
                return null;
            }
        }

        /// <summary>How many invoices the platform issued for a seller.</summary>
        public static int CountIssued(string sellerTaxNo)
        {
            lock (sync) { int n = 0; foreach (var inv in bySerial.Values) if (inv.SellerTaxNo == (sellerTaxNo ?? "")) n++; return n; }
        }

        /// <summary>Digits derived from a text (stable for the same text).</summary>
        public static string Digits(string text, int count)
        {
            byte[] h;
            using (var sha = SHA256.Create()) h = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
            var sb = new StringBuilder();
            for (int i = 0; sb.Length < count; i++) sb.Append((h[i % h.Length] + i / h.Length) % 10);
            return sb.ToString();
        }
    }
}
