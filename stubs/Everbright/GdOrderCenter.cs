// Stand-in for 光大's order centre (param 3035006784/7) where AgentPayment5 starts a batch's withholding, on StubHttpHost:
// POST /order-center/api/openapi/withhold/startWithHold {merchantCode, merchantName, srcBatchNo, batchTime, remark,
// fileName, dbid}. The batch's collection file must be in the SFTP drop (the drop folder, then fileName), every line of
// the merchant and that batch with an amount (merchant|item|contract|batch|amount|channel|confirmed|date|...); the batch
// is then taken for withholding ({"code":"200"}), else refused with the reason ({"code":"400"}).
// Withhold(batch) is the bank's later withholding run: each line's agreement (contract) is debited from the Ledger, the
// debited lines go to a result file in the drop (contract in the first 16 characters, then the amount), and the result is
// written into the property database, as the order centre does: the batch's lines take 1 and the batch the file's name.
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BankGateways;
using StubListener;

namespace Everbright
{
    public class GdOrderCenter
    {
        private readonly GdSftpServer drop;
        private readonly string folder, database;
        public readonly Ledger Ledger = new Ledger();
        /// <summary>The lines (fields) of each batch taken, by its batch number.</summary>
        public readonly Dictionary<string, List<string[]>> Batches = new Dictionary<string, List<string[]>>();

        public GdOrderCenter(int port, GdSftpServer drop, string folder, string database)
        {
            this.drop = drop;
            this.folder = folder.TrimEnd('/');
            this.database = database;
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

        public void Withhold(string batch)
        {
            List<string[]> lines;
            lock (Batches) lines = Batches[batch];
            var result = new StringBuilder();
            foreach (string[] f in lines)
                if (Ledger.Debit(f[2], decimal.Parse(f[4], CultureInfo.InvariantCulture)) == null)
                    result.Append(f[2].PadRight(16) + "|" + f[4] + "\n");
            string name = batch + "_result.txt";
            lock (drop.Files) drop.Files[folder + "/" + name] = Encoding.UTF8.GetBytes(result.ToString());
            using (var conn = new SqlConnection(database))
            using (var cmd = new SqlCommand("update Wygl_Charge_KftRemittingBank set fileName = @name where BatNo = @batch; " +
                "update Wygl_Charge_KftRemittingBankDetail set KStatus = 1 where KftID in (select ID from Wygl_Charge_KftRemittingBank where BatNo = @batch)", conn))
            {
                cmd.Parameters.AddWithValue("@name", name);
                cmd.Parameters.AddWithValue("@batch", batch);
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        private static string Refuse(string reason)
        {
            return JsonConvert.SerializeObject(new { code = "400", message = reason });
        }
    }
}
