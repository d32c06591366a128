// Stand-in for the NC image centre: the multipart upload/delete endpoint (setting 3035151040/3,
// served by StubListener) books files under their barcode and hands back an attrflag; the query
// web service (WyglClass.ImageService) answers from what is booked, after checking the ticket.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace StubImageCenter
{
    public class ImageFile { public string Attrflag, Barcode, FileName, UserAccount, BranchCode; public int Length; }

    public static class ImageCenter
    {
        public static readonly List<ImageFile> Files = new List<ImageFile>();
        /// <summary>Key shared with the client for the query ticket (the client reads it from 3035151040/6).</summary>
        public static string TicketKey = "";

        public static void Register(string path)
        {
            StubListener.StubHttpHost.Map(path, Handle);
        }

        static string Handle(StubListener.StubRequest req)
        {
            byte[] file; string fileName;
            var f = StubListener.StubHttpHost.FormFields(req, out file, out fileName);
            string optype;
            f.TryGetValue("optype", out optype);
            lock (Files)
            {
                if (optype == "2")
                {
                    string flag; f.TryGetValue("attrflag", out flag);
                    int n = Files.RemoveAll(x => x.Attrflag == flag);
                    return new JObject { ["Result"] = n > 0 ? 0 : 1, ["errormsg"] = n > 0 ? "" : "附件不存在:" + flag }.ToString();
                }
                string barcode; f.TryGetValue("barcode", out barcode);
                if (file == null || string.IsNullOrEmpty(barcode))
                    return new JObject { ["Result"] = 1, ["errormsg"] = "缺少附件或条码" }.ToString();
                if (file.Length == 0)
                    return new JObject { ["Result"] = 2, ["errormsg"] = "附件" + fileName + "为空" }.ToString();
                var img = new ImageFile { Attrflag = Guid.NewGuid().ToString("N"), Barcode = barcode, FileName = fileName, Length = file.Length, UserAccount = f.ContainsKey("useraccount") ? f["useraccount"] : "", BranchCode = f.ContainsKey("branchcode") ? f["branchcode"] : "" };
                Files.Add(img);
                return new JObject { ["Result"] = 0, ["errormsg"] = "", ["attrflag"] = img.Attrflag }.ToString();
            }
        }

        internal static string Query(string xml)
        {
            var doc = new System.Xml.XmlDocument();
            doc.LoadXml(xml);
            Func<string, string> v = tag => { var n = doc.GetElementsByTagName(tag); return n.Count > 0 ? n[0].InnerText : ""; };
            string expect;
            using (var md5 = MD5.Create())
                expect = string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(v("time") + v("servicecode") + v("clientcode") + TicketKey)).Select(b => b.ToString("x2")));
            if (!string.Equals(expect, v("ticket"), StringComparison.OrdinalIgnoreCase))
                return "<response><result>1</result><errormsg>ticket校验失败</errormsg></response>";
            string barcode = v("barcode");
            int count;
            lock (Files) count = Files.Count(x => x.Barcode == barcode);
            if (count == 0) return "<response><result>1</result><errormsg>条码" + barcode + "没有影像</errormsg></response>";
            return "<response><result>0</result><items><item><success>" + count + "</success></item></items></response>";
        }
    }
}

namespace WyglClass.ImageService
{
    /// <summary>Stand-in for the generated client of the image centre's query web service.</summary>
    public class AutoImageCenterService
    {
        public string ImageInterfaceService(string xml)
        {
            return StubImageCenter.ImageCenter.Query(xml);
        }
    }
}
