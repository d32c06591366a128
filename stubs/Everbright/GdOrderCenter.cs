// Stand-in for 光大's order centre (param 3035006784/7) where AgentPayment5 starts a batch's withholding, on StubHttpHost:
// POST /order-center/api/openapi/withhold/startWithHold {merchantCode, merchantName, srcBatchNo, batchTime, remark,
// fileName, dbid}. The batch's collection file must be in the SFTP drop (the drop folder, then fileName), every line of
// the merchant and that batch with an amount (merchant|item|contract|batch|amount|channel|confirmed|date|...); the batch
// is then taken for withholding ({"code":"200"}), else refused with the reason ({"code":"400"}).
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StubListener;

namespace Everbright
{
    public class GdOrderCenter
    {
        private readonly GdSftpServer drop;
        private readonly string folder;
        /// <summary>The lines (fields) of each batch taken, by its batch number.</summary>
        public readonly Dictionary<string, List<string[]>> Batches = new Dictionary<string, List<string[]>>();

        public GdOrderCenter(int port, GdSftpServer drop, string folder)
        {
            this.drop = drop;
            this.folder = folder.TrimEnd('/');
            BaseUrl = StubHttpHost.Start(port);
            StubHttpHost.Map("/order-center/api/openapi/withhold/startWithHold", Start);
        }

        public string BaseUrl { get; private set; }

        private string Start(StubRequest req)
        {
            JObject o = JObject.Parse(req.Text);
            string merchant = (string)o["merchantCode"] ?? "", batch = (string)o["srcBatchNo"] ?? "";
            byte[] file;
            lock (drop.Files)
                if (!drop.Files.TryGetValue(folder + "/" + (string)o["fileName"], out file)) return Refuse("代扣文件不存在");
            var lines = Encoding.UTF8.GetString(file).Split('\n').Where(l => l.Trim() != "").Select(l => l.Split('|')).ToList();
            decimal amount;
            if (merchant == "" || batch == "" || lines.Count == 0) return Refuse("批次信息不完整");
            if (lines.Any(f => f.Length < 8 || f[0] != merchant || f[3] != batch || !decimal.TryParse(f[4], NumberStyles.Number, CultureInfo.InvariantCulture, out amount) || amount <= 0))
                return Refuse("代扣文件内容错误");
            lock (Batches)
            {
                if (Batches.ContainsKey(batch)) return Refuse("批次号重复");
                Batches[batch] = lines;
            }
            return JsonConvert.SerializeObject(new { code = "200", message = "代扣已受理" });
        }

        private static string Refuse(string reason)
        {
            return JsonConvert.SerializeObject(new { code = "400", message = reason });
        }
    }
}
