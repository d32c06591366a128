using System.Text;
using BelleRia.Base;

namespace BelleRia.Service
{
    /// <summary>Posts an XML request (HTTP or HTTPS) and returns the reply.</summary>
    public partial class DoPostHttps
    {
        public static string DoHttpPost(string xml, string url)
        {
            return BelleRia.Base.DoHttpPost.Post(url, xml, "text/xml;charset=utf-8", Encoding.UTF8, null);
        }
    }
}
