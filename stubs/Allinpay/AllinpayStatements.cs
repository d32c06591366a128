// Stand-in for allinpay's (通联) statement service that ChargeVerify fetches a merchant's day statement from (setting
// AllinpayTrxFileUrl), on StubHttpHost: POST /apiweb/trxfile/get with appid, cusid, date (yyyyMMdd), randomstr and sign
// (upper-case MD5 of "appid=..&cusid=..&date=..&key=<merchant key>&randomstr=.."). For a known merchant and a good sign it
// answers the download url of that day's statement: a zip holding one CSV of the transactions booked for the merchant.
// Otherwise retcode FAIL.
// StubHttpHost answers text, sent as UTF-8; so the zip is built as text: one stored (uncompressed) entry whose header
// numbers (CRC, sizes, offsets) have no byte above 0x7F, which makes the UTF-8 form of the text the archive itself. The
// CSV is laid out (spaces before an amount, \n or \r\n after a line) until its CRC and size allow that.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using StubListener;

namespace Allinpay
{
    public class AllinpayStatements
    {
        public class Merchant { public string AppId, Key; }

        /// <summary>Merchants by cusid.</summary>
        public readonly Dictionary<string, Merchant> Merchants = new Dictionary<string, Merchant>();
        private readonly List<string[]> transactions = new List<string[]>();
        private readonly string baseUrl;

        /// <summary>Starts (or joins) StubHttpHost on the port; the statement endpoint is Url.</summary>
        public AllinpayStatements(int port)
        {
            baseUrl = StubHttpHost.Start(port);
            Url = baseUrl + "/apiweb/trxfile/get";
            StubHttpHost.Map("/apiweb/trxfile/get", Get);
        }

        public string Url { get; private set; }

        /// <summary>A payment the merchant took on a day (yyyy-MM-dd), with the fee allinpay keeps.</summary>
        public void Book(string cusid, string date, string time, string trxNo, string orderNo, decimal amount, decimal fee)
        {
            lock (transactions) transactions.Add(new[] { cusid, date, time, trxNo, orderNo, Money(amount), Money(fee), Money(amount - fee) });
        }

        private string Get(StubRequest req)
        {
            var form = HttpUtility.ParseQueryString(req.Text);
            Merchant m;
            if (!Merchants.TryGetValue(form["cusid"] ?? "", out m) || m.AppId != form["appid"])
                return JsonConvert.SerializeObject(new { retcode = "FAIL", retmsg = "商户不存在" });
            string signed = "appid=" + form["appid"] + "&cusid=" + form["cusid"] + "&date=" + form["date"] + "&key=" + m.Key + "&randomstr=" + form["randomstr"];
            if (Md5(signed) != form["sign"])
                return JsonConvert.SerializeObject(new { retcode = "FAIL", retmsg = "签名错误" });
            DateTime day;
            if (!DateTime.TryParseExact(form["date"] ?? "", "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day))
                return JsonConvert.SerializeObject(new { retcode = "FAIL", retmsg = "日期错误" });
            List<string[]> rows;
            lock (transactions) rows = transactions.Where(t => t[0] == form["cusid"] && t[1] == day.ToString("yyyy-MM-dd")).ToList();
            if (rows.Count == 0)
                return JsonConvert.SerializeObject(new { retcode = "FAIL", retmsg = "当日无交易" });
            string name = form["cusid"] + "_" + form["date"];
            string zip = Zip(name + ".csv", rows);
            StubHttpHost.Map("/apiweb/trxfile/down/" + name + ".zip", r => zip);
            return JsonConvert.SerializeObject(new { retcode = "SUCCESS", url = baseUrl + "/apiweb/trxfile/down/" + name + ".zip" });
        }

        // The statement CSV (header line, then one line a transaction) in a zip of one stored entry, as text.
        private static string Zip(string entry, List<string[]> rows)
        {
            for (int layout = 0; layout < 1 << 16; layout++)
            {
                int bit = 0;
                Func<bool> next = () => (layout >> bit++ & 1) == 1;
                var csv = new StringBuilder("商户号,交易日期,交易时间,交易单号,订单号,交易类型,交易金额,手续费,结算金额,商户备注").Append(next() ? "\r\n" : "\n");
                foreach (var t in rows)
                {
                    csv.Append(string.Join(",", t[0], t[1], t[2], t[3], t[4], "消费"));
                    for (int i = 5; i < 8; i++) csv.Append(',').Append(' ', layout >> 8 & (i == 5 && t == rows[0] ? 0xFF : 0)).Append(next() ? " " : "").Append(t[i]);
                    csv.Append(",").Append(next() ? "\r\n" : "\n");
                }
                byte[] data = Encoding.UTF8.GetBytes(csv.ToString());
                uint crc = Crc32(data);
                if (!Low(crc) || !Low((uint)data.Length)) continue;
                int pad = 0;
                while (!Low((uint)(30 + entry.Length + 4 + pad + data.Length))) pad++;
                var z = new StringBuilder();
                z.Append("PK\u0003\u0004").Append(U16(10)).Append(U16(0)).Append(U16(0)).Append(U16(0)).Append(U16(0x21))
                    .Append(U32(crc)).Append(U32((uint)data.Length)).Append(U32((uint)data.Length)).Append(U16(entry.Length)).Append(U16(4 + pad))
                    .Append(entry).Append(U16(0x6C65)).Append(U16(pad)).Append('\0', pad).Append(csv);
                uint cdOffset = (uint)(30 + entry.Length + 4 + pad + data.Length);
                z.Append("PK\u0001\u0002").Append(U16(20)).Append(U16(10)).Append(U16(0)).Append(U16(0)).Append(U16(0)).Append(U16(0x21))
                    .Append(U32(crc)).Append(U32((uint)data.Length)).Append(U32((uint)data.Length)).Append(U16(entry.Length)).Append(U16(0))
                    .Append(U16(0)).Append(U16(0)).Append(U16(0)).Append(U32(0)).Append(U32(0)).Append(entry);
                z.Append("PK\u0005\u0006").Append(U16(0)).Append(U16(0)).Append(U16(1)).Append(U16(1)).Append(U32((uint)(46 + entry.Length)))
                    .Append(U32(cdOffset)).Append(U16(0));
                return z.ToString();
            }
            throw new InvalidOperationException("no layout of the statement fits a text zip");
        }

        private static bool Low(uint v) { return (v & 0x80808080) == 0; }
        private static string U16(int v) { return new string(new[] { (char)(v & 0xFF), (char)(v >> 8 & 0xFF) }); }
        private static string U32(uint v) { return U16((int)(v & 0xFFFF)) + U16((int)(v >> 16)); }

        private static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? crc >> 1 ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }

        private static string Money(decimal v) { return v.ToString("0.00", CultureInfo.InvariantCulture); }

        private static string Md5(string s)
        {
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "");
        }
    }
}
