// Stand-in for the generated SOAP client WyglClass.eInvWS.IEInvWebService of the WH signing service
// (provider 5, ECXML.FPQZ.BC.E.INV). It opens the signed request (the SOFAtl stand-in's packing), finds
// the invoice named by FP_DM/FP_HM on the TaxPlatform stand-in and answers the signed PDF's file name and
// link, packed the same way, gzip-compressed and Base64-encoded in Data/content.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using TaxPlatform;
using W = WyglClass.IEInvWebService.IEInvWebService;

namespace WyglClass.eInvWS
{
    public class IEInvWebService
    {
        public string eiInterface(string xml)
        {
            var doc = W.Load(xml);
            byte[] packed = Convert.FromBase64String(W.Text(doc, "//content"));
            if (packed.Length < 8 || Encoding.ASCII.GetString(packed, 0, 4) != "SOF1")
                return W.Envelope("9999", "签章请求无法解包", "");
            int n = BitConverter.ToInt32(packed, 4);
            var inner = W.Load(Encoding.UTF8.GetString(packed, 8 + n, packed.Length - 8 - n));
            var inv = Platform.FindByNumber(W.Text(inner, "//FP_DM"), W.Text(inner, "//FP_HM"));
            if (inv == null) return W.Envelope("9999", "发票不存在", "");
            string body = "<RESPONSE_FPQZ class=\"RESPONSE_FPQZ\"><FPQQLSH>" + inv.Serial + "</FPQQLSH><FP_DM>" + inv.InvoiceCode
                + "</FP_DM><FP_HM>" + inv.InvoiceNo + "</FP_HM><PDF_FILE>" + inv.InvoiceCode + "_" + inv.InvoiceNo + ".pdf</PDF_FILE><PDF_URL>"
                + inv.PdfUrl + "</PDF_URL></RESPONSE_FPQZ>";
            byte[] data = Encoding.UTF8.GetBytes(body);
            var ms = new MemoryStream();
            using (var gz = new GZipStream(ms, CompressionMode.Compress, true))
            {
                gz.Write(Encoding.ASCII.GetBytes("SOF1"), 0, 4);
                gz.Write(BitConverter.GetBytes(0), 0, 4);
                gz.Write(data, 0, data.Length);
            }
            string env = W.Envelope("0000", "签章成功", "");
            return env.Replace("<content></content>", "<content>" + Convert.ToBase64String(ms.ToArray()) + "</content>");
        }
    }
}
