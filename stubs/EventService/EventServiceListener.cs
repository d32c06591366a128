// Stand-in for the two event services that BelleRia.GenNum posts workflow events to (Server.config appSettings
// JavaServiceBase and NewseeServerSite), on a port of their own of the stub host (stubs/Listener). The Java
// service's own business is not here: it checks the event request and acknowledges it in its reply format. The .NET
// event site does its part: it loads the named assembly, makes the named class with the task id, runs the named
// method and answers its result, encrypted with the key the two sides share.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using StubListener;

namespace Stubs.EventService
{
    public class EventServiceListener
    {
        private readonly int port;
        private readonly string replyKey;

        /// <param name="port">port on 127.0.0.1</param>
        /// <param name="replyKey">AES key of the .NET event site's replies</param>
        public EventServiceListener(int port, string replyKey)
        {
            this.port = port;
            this.replyKey = replyKey;
        }

        /// <summary>The Java events acknowledged so far: "service|NWCode|eventname|taskid|stepid".</summary>
        public readonly List<string> JavaEvents = new List<string>();

        public void Start()
        {
            StubHttpHost.Serve(port, Answer);
        }

        public void Stop()
        {
            StubHttpHost.Close(port);
        }

        private string Answer(StubRequest request)
        {
            string path = request.Path.Trim('/');
            request.ReplyType = "text/plain;charset=utf-8";
            if (path.StartsWith("java/", StringComparison.OrdinalIgnoreCase))
                return "[" + Response(JavaEvent(path.Substring(5), request.Text)) + "]";
            if (path.Equals("net", StringComparison.OrdinalIgnoreCase))
                return Encrypt(Response(NetEvent(request.Text)));
            request.Status = 404;
            return "";
        }

        private static string Response(string[] codeAndMessage)
        {
            JObject data = new JObject { ["NWRespCode"] = codeAndMessage[0], ["NWErrMsg"] = codeAndMessage[1] };
            return new JObject { ["Response"] = new JObject { ["Data"] = data } }.ToString(Newtonsoft.Json.Formatting.None);
        }

        // [{"Request":{"Head":{"NWCode"},"Data":{taskid, stepid, curruserid, eventname, uid}}}]
        private string[] JavaEvent(string service, string body)
        {
            try
            {
                JToken request = JArray.Parse(body)[0]["Request"];
                JToken data = request["Data"];
                int taskId;
                if (!int.TryParse((string)data["taskid"], out taskId) || string.IsNullOrEmpty((string)data["eventname"]))
                    return new[] { "1001", "缺少任务号或事件名" };
                lock (JavaEvents)
                    JavaEvents.Add(string.Join("|", service, (string)request["Head"]["NWCode"], (string)data["eventname"], taskId, (string)data["stepid"]));
                return new[] { "0000", "" };
            }
            catch (Exception e)
            {
                return new[] { "1000", "请求格式错误：" + e.Message };
            }
        }

        // {"Request":{"Head":{"NWCode"},"Data":{dllname, fullclassname, methodname, taskid, stepid, curruserid, uid}}}
        private static string[] NetEvent(string body)
        {
            try
            {
                JToken data = JObject.Parse(body)["Request"]["Data"];
                Type type = Assembly.Load((string)data["dllname"]).GetType((string)data["fullclassname"], false);
                if (type == null)
                    return new[] { "1002", "找不到类 " + (string)data["fullclassname"] };
                object handler = Activator.CreateInstance(type, int.Parse((string)data["taskid"]));
                foreach (MethodInfo m in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    ParameterInfo[] ps = m.GetParameters();
                    if (m.Name != (string)data["methodname"] || Array.Exists(ps, p => p.ParameterType != typeof(bool)))
                        continue;
                    object result = m.Invoke(handler, Array.ConvertAll(ps, p => (object)true));
                    if (result is bool)
                        return (bool)result ? new[] { "0000", "" } : new[] { "1003", m.Name + " 不允许" };
                    string text = Convert.ToString(result);
                    return text == "" ? new[] { "0000", "" } : new[] { "1003", text };
                }
                return new[] { "1002", "找不到方法 " + (string)data["methodname"] };
            }
            catch (TargetInvocationException e)
            {
                return new[] { "9999", e.InnerException.Message };
            }
            catch (Exception e)
            {
                return new[] { "1000", "请求格式错误：" + e.Message };
            }
        }

        private string Encrypt(string text)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = Encoding.UTF8.GetBytes(replyKey);
                byte[] b = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(b, 0, b.Length));
            }
        }
    }
}
