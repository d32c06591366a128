// Stand-in for the NC finance "CW" JSON interface (setting 30320002/1, served by StubListener):
// it books receipt, collection and invoice bills under an NC primary key, finds a key by batch,
// deletes bills by key, and answers the master-data mapping queries from the records it holds.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Newtonsoft.Json.Linq;

namespace StubNcErp
{
    public class NcCwBill { public string Pk, BatchNo, Kind, OrgCode; public int Lines; public JObject Main; }
    public class NcMasterRecord { public string Kind, Company, code, name, pk, org_code, org_name; }

    public static class NcCwInterface
    {
        /// <summary>
        /// Bills and master records live only in these static lists in this process, so they are
        /// lost when it stops, unlike NC, which keeps them in its own database; the mapping queries
        /// find only records that have been added to MasterData.
        /// </summary>
        public static readonly List<NcCwBill> Bills = new List<NcCwBill>();
        /// <summary>Master data the ERP holds (orgs, orgdept, balatype, ...), keyed by Kind.</summary>
        public static readonly List<NcMasterRecord> MasterData = new List<NcMasterRecord>();
        static int seq;

        public static void Register(string basePath)
        {
            foreach (var kind in new[] { "addRecBillInfo", "addGatherBillInfo", "createSubmitBill" })
            {
                string k = kind;
                StubListener.StubHttpHost.Map(basePath + "/" + k, r => Add(k, r));
            }
            foreach (var kind in new[] { "delRecBill", "delGatherBill", "delSubmitBill" })
                StubListener.StubHttpHost.Map(basePath + "/" + kind, Delete);
            StubListener.StubHttpHost.Map(basePath + "/mappGatherbillPk", FindPk);
            foreach (var kind in new[] { "orgs", "orgdept", "balatype", "inoutbusi", "customerinfo", "bankaccbas", "projectinfo" })
            {
                string k = kind;
                string path = "mapp" + char.ToUpper(k[0]) + k.Substring(1);
                if (k == "customerinfo") path = "mappCustomerInfo";
                if (k == "bankaccbas") path = "mappBankaccbas";
                if (k == "projectinfo") path = "mappProjectInfo";
                StubListener.StubHttpHost.Map(basePath + "/" + path, r => Mapping(k, r));
            }
        }

        // The body is the JSON array the client serialised (sent as a form body without a key).
        static string Add(string kind, StubListener.StubRequest req)
        {
            var success = new JArray(); var fail = new JArray();
            foreach (JObject main in JArray.Parse(req.Text))
            {
                string batch = (string)main["batchsno"];
                var lines = (main["receivdetail"] ?? main["receiptdetail"]) as JArray;
                string err = string.IsNullOrEmpty((string)main["org_code"]) ? "组织编码为空" : lines == null || lines.Count == 0 ? "没有明细" : null;
                lock (Bills)
                {
                    if (err == null && Bills.Any(b => b.BatchNo == batch)) err = "批次" + batch + "已存在";
                    if (err != null) { fail.Add(new JObject { ["batchno"] = batch, ["errorinfo"] = err }); continue; }
                    var bill = new NcCwBill { Pk = "1001NC" + (++seq).ToString("D8"), BatchNo = batch, Kind = kind, OrgCode = (string)main["org_code"], Lines = lines.Count, Main = main };
                    Bills.Add(bill);
                    success.Add(new JObject { ["pk"] = bill.Pk, ["batchno"] = batch });
                }
            }
            return new JObject { ["result"] = fail.Count == 0 ? "0" : "1", ["success"] = success, ["fail"] = fail }.ToString();
        }

        static string Delete(StubListener.StubRequest req)
        {
            string pk = req.Query["pk_bill"];
            int n; lock (Bills) n = Bills.RemoveAll(b => b.Pk == pk);
            var entry = new JObject { ["pk"] = pk };
            if (n == 0) entry["errorinfo"] = "单据" + pk + "不存在";
            return new JObject { ["result"] = n > 0 ? "0" : "1", ["success"] = n > 0 ? new JArray(entry) : new JArray(), ["fail"] = n > 0 ? new JArray() : new JArray(entry) }.ToString();
        }

        static string FindPk(StubListener.StubRequest req)
        {
            string batch = (string)JObject.Parse(req.Text)["parm1"];
            List<NcCwBill> found; lock (Bills) found = Bills.Where(b => b.BatchNo == batch).ToList();
            return new JObject { ["issuccess"] = found.Count > 0 ? "Y" : "N", ["data"] = new JArray(found.Select(b => new JObject { ["pk"] = b.Pk })) }.ToString();
        }

        // ?kind={"parm1":company or condition,"parm2":condition}; records of that kind, of the company, whose code or name holds the condition.
        static string Mapping(string kind, StubListener.StubRequest req)
        {
            var p = JObject.Parse(req.Query[kind] ?? "{}");
            bool orgOnly = p["parm2"] == null;
            string company = orgOnly ? "" : (string)p["parm1"];
            string cond = (string)(orgOnly ? p["parm1"] : p["parm2"]) ?? "";
            List<NcMasterRecord> hits;
            lock (MasterData)
                hits = MasterData.Where(m => m.Kind == kind && (company == "" || m.Company == company)
                    && (cond == "" || (m.code ?? "").Contains(cond) || (m.name ?? "").Contains(cond))).ToList();
            return new JObject { ["issuccess"] = hits.Count > 0 ? "Y" : "N", ["errinfo"] = hits.Count > 0 ? "" : "没有数据",
                ["data"] = new JArray(hits.Select(m => new JObject { ["code"] = m.code, ["name"] = m.name, ["pk"] = m.pk, ["org_code"] = m.org_code, ["org_name"] = m.org_name })) }.ToString();
        }
    }
}
