/*
 * Downloads a stored object whole into a MemoryStream, building a path-style address unless a full
 * http(s) URL is passed.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;

namespace BelleRia.Tools.OSS
{
    /// <summary>Reads objects from the object storage at the setting OssEndpoint (path-style: endpoint/bucket/key).</summary>
    public static partial class OssHelper
    {
        public static MemoryStream DownloadFS(string bucketName, string url)
        {
            string address = url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? url
                : ConfigurationManager.AppSettings["OssEndpoint"].TrimEnd('/') + "/" + bucketName + "/" + url.TrimStart('/');
            using (WebClient client = new WebClient())
            {
                return new MemoryStream(client.DownloadData(address));
            }
        }
    }
}
