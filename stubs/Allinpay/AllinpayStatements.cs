// Stand-in for allinpay's (通联) statement service that ChargeVerify fetches a merchant's day statement from (setting
// AllinpayTrxFileUrl), on StubHttpHost: POST /apiweb/trxfile/get with appid, cusid, date (yyyyMMdd), randomstr and sign
// (upper-case MD5 of "appid=..&cusid=..&date=..&key=<merchant key>&randomstr=.."). For a known merchant and a good sign it
// answers the download url of that day's statement: a zip holding one CSV of the transactions booked for the merchant.
// Otherwise retcode FAIL.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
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
            byte[] zip = Zip(name + ".csv", rows);
            StubHttpHost.Map("/apiweb/trxfile/down/" + name + ".zip", r => { r.ReplyType = "application/zip"; r.ReplyBytes = zip; return ""; });
            return JsonConvert.SerializeObject(new { retcode = "SUCCESS", url = baseUrl + "/apiweb/trxfile/down/" + name + ".zip" });
        }

        // The statement CSV (header line, then one line a transaction) in a zip of one entry.
        private static byte[] Zip(string entry, List<string[]> rows)
        {
            var csv = new StringBuilder("商户号,交易日期,交易时间,交易单号,订单号,交易类型,交易金额,手续费,结算金额,商户备注\r\n");
            foreach (var t in rows) csv.Append(string.Join(",", t[0], t[1], t[2], t[3], t[4], "消费", t[5], t[6], t[7], "")).Append("\r\n");
            var ms = new MemoryStream();
            using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(archive.CreateEntry(entry).Open(), Encoding.Default))
                writer.Write(csv.ToString());
            return ms.ToArray();
        }

        private static string Money(decimal v) { return v.ToString("0.00", CultureInfo.InvariantCulture); }

        private static string Md5(string s)
        {
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "");
        }
    }
}
