// Stand-in for the face-recognition HTTP API that RecordCheck calls (client-credentials token at
// /oauth/2.0/token, liveness check at /rest/2.0/face/v3/faceverify), on a port of its own of the stub host
// (stubs/Listener): it issues tokens to any client id/secret pair, and scores each posted photo itself. The real
// liveness model is not rebuilt; the score (0..1) is the spread of the photo's brightness, so a flat, washed-out
// picture (a photo of a photo or a screen) scores low.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Newtonsoft.Json.Linq;
using StubListener;

namespace BaiduFace
{
    public class FaceApiServer
    {
        private readonly int port;
        private readonly HashSet<string> tokens = new HashSet<string>();
        public string BaseUrl { get; private set; }

        public FaceApiServer(int port)
        {
            this.port = port;
            BaseUrl = "http://127.0.0.1:" + port;
        }

        public FaceApiServer Start()
        {
            StubHttpHost.Serve(port, Serve);
            return this;
        }

        private string Serve(StubRequest request)
        {
            return (request.Path == "/oauth/2.0/token" ? Token(request.Query)
                : request.Path == "/rest/2.0/face/v3/faceverify" ? Verify(request.Query["access_token"], request.Text)
                : new JObject { ["error_code"] = 3, ["error_msg"] = "Unsupported openapi method" }).ToString();
        }

        private JObject Token(System.Collections.Specialized.NameValueCollection q)
        {
            if (q["grant_type"] != "client_credentials")
                return new JObject { ["error"] = "unsupported_grant_type", ["error_description"] = "unsupported grant type" };
            if (string.IsNullOrEmpty(q["client_id"]) || string.IsNullOrEmpty(q["client_secret"]))
                return new JObject { ["error"] = "invalid_client", ["error_description"] = "unknown client id" };
            string token = "24." + Guid.NewGuid().ToString("N");
            lock (tokens) tokens.Add(token);
            return new JObject { ["access_token"] = token, ["expires_in"] = 2592000 };
        }

        private JObject Verify(string token, string body)
        {
            lock (tokens)
                if (token == null || !tokens.Contains(token))
                    return new JObject { ["error_code"] = 110, ["error_msg"] = "Access token invalid or no longer valid" };
            try
            {
                JObject face = (JObject)JArray.Parse(body)[0];
                byte[] image = Convert.FromBase64String((string)face["image"]);
                double score;
                using (var bmp = new Bitmap(new MemoryStream(image))) score = Spread(bmp);
                return new JObject
                {
                    ["error_code"] = 0, ["error_msg"] = "SUCCESS", ["log_id"] = DateTime.Now.Ticks, ["timestamp"] = DateTimeOffset.Now.ToUnixTimeSeconds(), ["cached"] = 0,
                    ["result"] = new JObject { ["thresholds"] = new JObject { ["frr_1e-4"] = 0.05 }, ["face_liveness"] = Math.Round(score, 4), ["face_list"] = new JArray() }
                };
            }
            catch (Exception)
            {
                return new JObject { ["error_code"] = 222203, ["error_msg"] = "image check fail" };
            }
        }

        /// <summary>Standard deviation of the brightness (0..255) over 128, capped at 1.</summary>
        private static double Spread(Bitmap bmp)
        {
            double sum = 0, sq = 0; int n = 0;
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++)
                {
                    Color c = bmp.GetPixel(x, y);
                    double v = 0.299 * c.R + 0.587 * c.G + 0.114 * c.B;
                    sum += v; sq += v * v; n++;
                }
            double mean = sum / n;
            return Math.Min(1.0, Math.Sqrt(Math.Max(0, sq / n - mean * mean)) / 128.0);
        }

        public void Stop()
        {
            StubHttpHost.Close(port);
        }
    }
}
