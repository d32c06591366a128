// Stand-in for the KFT (快付通) gateway that MsgSender posts to: BATCHACP receives a batch (status "02",
// "已收妥") and debits each line from the Ledger; BIZTRANSQUERY answers for a batch number with status "00"
// and one detail per line (procode "0000" when debited, else the refusal), or "01" for an unknown batch.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StubListener;

namespace BankGateways
{
    public class KftGateway : GatewayListener
    {
        public readonly Ledger Ledger = new Ledger();
        private readonly Dictionary<string, JObject> batches = new Dictionary<string, JObject>();

        protected override string Handle(StubRequest request, string body)
        {
            JObject o = JObject.Parse(body);
            JObject b = (JObject)o["body"];
            if ((string)o["header"]["msgType"] == "BATCHACP")
            {
                var details = (JArray)b["details"];
                if (details == null || details.Count != (int)b["totalnum"] || details.Sum(d => (decimal)d["money"]) != (decimal)b["totalmoney"])
                    return JsonConvert.SerializeObject(new { status = "01", remark = "批次笔数或金额不符" });
                if (batches.ContainsKey((string)b["batno"]))
                    return JsonConvert.SerializeObject(new { status = "01", remark = "批次号重复" });
                foreach (JObject d in details)
                {
                    string error = Ledger.Debit((string)d["custaccno"], (decimal)d["money"]);
                    d["procode"] = error == null ? "0000" : "E001";
                    d["remark"] = error ?? "成功";
                }
                batches[(string)b["batno"]] = b;
                return JsonConvert.SerializeObject(new { status = "02", remark = "已收妥" });
            }
            JObject batch;
            if (!batches.TryGetValue((string)b["oseqid"] ?? "", out batch))
                return JsonConvert.SerializeObject(new { status = "01", remark = "批次不存在", status2 = "01", remark2 = "批次不存在" });
            return JsonConvert.SerializeObject(new
            {
                status = "00",
                remark = "查询成功",
                osubdate = (string)batch["subdate"],
                detaillist = batch["details"].Select(d => new { procode = (string)d["procode"], remark = (string)d["remark"], custaccno = (string)d["custaccno"], trnmoney = (decimal)d["money"], contractno = (string)d["contractno"], outid = (string)d["outid"] })
            });
        }
    }
}
