// Stand-in for the WCF client generated from the payroll ERP's WSDL (service "SAPService", operation
// PostPayroll). The ERP is not reachable here, so the client does its part: it checks the month and each
// payroll line of the JSON and books them as one voucher, answering {"Result": "0" | "1", "data": ...}.
using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WyglClass.SalarySync
{
    public class B1ServiceClient
    {
        private static int voucherNo;
        private readonly string endpoint;

        public B1ServiceClient() : this("SAPService", null)
        {
        }

        public B1ServiceClient(string endpointConfigurationName, string remoteAddress)
        {
            endpoint = endpointConfigurationName;
        }

        public string PostPayroll(string month, string json)
        {
            DateTime m;
            string[] ym = (month ?? "").Split('-');
            bool bonus = ym.Length == 2 && ym[1] == "13";
            if (!bonus && !DateTime.TryParseExact(month, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out m))
                return Answer("1", "期间格式错误：" + month);
            JArray lines;
            try { lines = JArray.Parse(json ?? ""); }
            catch (JsonException ex) { return Answer("1", "数据格式错误：" + ex.Message); }
            if (lines.Count == 0) return Answer("1", "没有工资数据");
            decimal total = 0;
            for (int i = 0; i < lines.Count; i++)
            {
                decimal amount;
                if (string.IsNullOrEmpty((string)lines[i]["projectCode"]) || string.IsNullOrEmpty((string)lines[i]["payrollCode"]))
                    return Answer("1", "第" + (i + 1) + "行缺少项目或工资项目编码");
                if (!decimal.TryParse((string)lines[i]["amount"], NumberStyles.Number, CultureInfo.InvariantCulture, out amount))
                    return Answer("1", "第" + (i + 1) + "行金额无效");
                total += amount;
            }
            int no = System.Threading.Interlocked.Increment(ref voucherNo);
            return Answer("0", endpoint + " 凭证" + month + "-" + no.ToString("D4") + "，" + lines.Count + "行，合计" + total.ToString(CultureInfo.InvariantCulture));
        }

        private static string Answer(string result, string data)
        {
            return new JObject { ["Result"] = result, ["data"] = data }.ToString(Formatting.None);
        }
    }
}
