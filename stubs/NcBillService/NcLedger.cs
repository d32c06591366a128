// Stand-in for the NC finance ERP behind the generated bill-push web-service clients
// (WyglClass.PushCollectionBillService, PushPaymentBillService, PushReceivableBillService):
// it books each bill it receives and answers with the NC document number, or refuses a bill
// whose header is incomplete or whose total differs from the sum of its lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace StubNcErp
{
    public class NcBooking
    {
        public string DocNo; public string BillType; public string Corp; public decimal Total; public int Lines; public string Source;
    }

    public static class NcLedger
    {
        public static readonly List<NcBooking> Booked = new List<NcBooking>();
        static int seq;

        public static decimal Amount(string s)
        {
            decimal d;
            return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : 0m;
        }

        /// <summary>Books a bill; returns (success "1", document number) or ("0", reason).</summary>
        public static string[] Book(string billType, string corp, string filldate, string total, IEnumerable<string> lineAmounts, string source)
        {
            var lines = (lineAmounts ?? new string[0]).ToList();
            if (string.IsNullOrEmpty(corp)) return new[] { "0", "公司编码为空" };
            DateTime d;
            if (!DateTime.TryParse(filldate, out d)) return new[] { "0", "单据日期错误:" + filldate };
            if (lines.Count == 0) return new[] { "0", "单据没有表体" };
            decimal sum = lines.Sum(Amount);
            if (total != null && Amount(total) != sum) return new[] { "0", "表头金额" + total + "与表体合计" + sum + "不符" };
            lock (Booked)
            {
                string no = billType + d.ToString("yyyyMMdd") + (++seq).ToString("D5");
                Booked.Add(new NcBooking { DocNo = no, BillType = billType, Corp = corp, Total = sum, Lines = lines.Count, Source = source });
                return new[] { "1", no };
            }
        }
    }
}
