// Stand-in for the UF (用友) master-data web services whose generated clients ExportUFIDAForWygl
// loads by class name (WyglClass.IyfwyData*.*PortTypeClient.getData): it answers from the records
// it holds, by organisation, and a voucher by its batch uuid. Compiled into WyglClass (see
// WyglClass.csproj), where Type.GetType finds the clients by their bare names.
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace StubUfMasterData
{
    public class UfRecord { public string Kind, Org, Uuid, pk, code, name; }

    public static class UfMasterData
    {
        /// <summary>Records the UF system holds: Kind is voucher, dept, servicecenter or user.</summary>
        public static readonly List<UfRecord> Records = new List<UfRecord>();

        internal static string GetData(string kind, string xml)
        {
            var doc = new XmlDocument { XmlResolver = null };
            doc.LoadXml(xml);
            string org = doc.SelectSingleNode("/data/pk_org")?.InnerText ?? "";
            string uuid = doc.SelectSingleNode("/data/guuid")?.InnerText;
            List<UfRecord> hits;
            lock (Records) hits = Records.Where(r => r.Kind == kind && r.Org == org && (uuid == null || r.Uuid == uuid)).ToList();
            var data = hits.Select(r => new JObject { ["pk"] = r.pk, ["code"] = r.code, ["name"] = r.name });
            var reply = new JObject { ["issuccess"] = hits.Count > 0 ? "Y" : "N" };
            reply["data"] = uuid != null ? (JToken)data.FirstOrDefault() : new JArray(data);
            return reply.ToString();
        }
    }
}

namespace WyglClass.IyfwyDataVoucher
{
    public class IyfwyDataVoucherPortTypeClient { public string getData(string xml) { return StubUfMasterData.UfMasterData.GetData("voucher", xml); } }
}
namespace WyglClass.IyfwyDataDept
{
    public class IyfwyDataDeptPortTypeClient { public string getData(string xml) { return StubUfMasterData.UfMasterData.GetData("dept", xml); } }
}
namespace WyglClass.IyfwyDataServiceCenter
{
    public class IyfwyDataServiceCenterPortTypeClient { public string getData(string xml) { return StubUfMasterData.UfMasterData.GetData("servicecenter", xml); } }
}
namespace WyglClass.IyfwyDataUser
{
    public class IyfwyDataUserPortTypeClient { public string getData(string xml) { return StubUfMasterData.UfMasterData.GetData("user", xml); } }
}
