// Stand-in for the token endpoint of the Elralor business-finance interface (setting 303534100/2,
// served by StubListener): a GET with an appid issues a token as {"data":{"token":...}}.
using System;
using Newtonsoft.Json.Linq;

namespace StubElralor
{
    public static class ElralorApi
    {
        public static void Register(string tokenPath)
        {
            StubListener.StubHttpHost.Map(tokenPath, r => string.IsNullOrEmpty(r.Query["appid"])
                ? new JObject { ["data"] = "", ["msg"] = "appid为空" }.ToString()
                : new JObject { ["data"] = new JObject { ["token"] = Guid.NewGuid().ToString("N") } }.ToString());
        }
    }
}
