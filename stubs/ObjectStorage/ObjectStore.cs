// Stand-in for the object storage that OssHelper.DownloadFS reads photos and files from (setting OssEndpoint): objects
// kept by bucket and key, served on StubHttpHost at the path-style address {OssEndpoint}/{bucket}/{key}.
using System.Collections.Generic;
using StubListener;

namespace ObjectStorage
{
    public static class ObjectStore
    {
        private static readonly Dictionary<string, byte[]> objects = new Dictionary<string, byte[]>();

        /// <summary>Keeps the object and answers GET /bucket/key with it (404 for another method).</summary>
        public static void Put(string bucket, string key, byte[] content)
        {
            string path = "/" + bucket + "/" + key.TrimStart('/');
            lock (objects) objects[path] = content;
            StubHttpHost.Map(path, Get);
        }

        private static string Get(StubRequest req)
        {
            byte[] content;
            lock (objects) objects.TryGetValue(req.Path, out content);
            if (req.Method != "GET" || content == null)
            {
                req.Status = 404;
                return "NoSuchKey: " + req.Path;
            }
            req.ReplyType = "application/octet-stream";
            req.ReplyBytes = content;
            return "";
        }
    }
}
