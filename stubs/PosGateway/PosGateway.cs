// Stand-in for the POS payment gateway that WyglClass.Charge.ChargePaymentByPosELRALOR posts to (System_ParamValue
// 3035151041/1 points at it, 3035151041/2 is the shared AES key). On a port of its own of the stub host (stubs/Listener)
// it does the gateway's part: 5101 places one order per split item, 5106 looks an order up (plain JSON), 5109ABC
// applies for a refund and 5109 refunds an order whose amount matches. Requests and replies of 5101/5109ABC/5109 are
// AES (ECB, PKCS7) and Base64.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using StubListener;

namespace Stubs.PosGateway
{
    public class PosGateway
    {
        public class Order
        {
            public string OrderNo, PrecinctShortName, CustomerID, ChargeItemID, ProductName;
            public decimal Amount;
            public string Status = "0"; // 0 unpaid, 1 paid, 2 refund applied, 3 refunded
        }

        readonly int port;
        readonly string key;
        readonly Dictionary<string, Order> orders = new Dictionary<string, Order>();
        int next;

        /// <summary>The NWCodes received, in order.</summary>
        public readonly List<string> Calls = new List<string>();

        public PosGateway(int port, string key)
        {
            this.port = port;
            this.key = key;
        }

        public void Start()
        {
            StubHttpHost.Serve(port, Serve);
        }

        public void Stop()
        {
            StubHttpHost.Close(port);
        }

        /// <summary>An order known to the gateway (placed and paid at the terminal).</summary>
        public void AddOrder(string orderNo, decimal amount, string status)
        {
            lock (orders) orders[orderNo] = new Order { OrderNo = orderNo, Amount = amount, Status = status };
        }

        public Order Find(string orderNo)
        {
            Order o;
            lock (orders) return orders.TryGetValue(orderNo ?? "", out o) ? o : null;
        }

        string Serve(StubRequest request)
        {
            try { return Answer(request.Text); } catch (Exception ex) { return Reply(null, false, "9999", ex.Message, null); }
        }

        string Answer(string body)
        {
            bool plain = body.TrimStart().StartsWith("{");
            JObject msg = JObject.Parse(plain ? body : Crypt(body, false));
            JObject request = msg["Request"] as JObject ?? msg;
            string code = (string)request.SelectToken("Head.NWCode");
            JObject data = request["Data"] as JObject;
            lock (Calls) Calls.Add(code);
            if (code == null || data == null) return Reply(code, !plain, "1001", "报文缺少Head或Data", null);
            switch (code)
            {
                case "5101": return PlaceOrders(data);
                case "5106": return QueryOrder(data);
                case "5109ABC": return Refund(data, true);
                case "5109": return Refund(data, false);
            }
            return Reply(code, !plain, "1002", "未知接口" + code, null);
        }

        string PlaceOrders(JObject data)
        {
            JArray items = data["SplitAccInfoItems"] as JArray;
            if (items == null || items.Count == 0) return Reply("5101", true, "1003", "无分账明细", null);
            decimal total = 0;
            foreach (JToken i in items) total += Dec(i["SplitAmount"]);
            if (total != Dec(data["OrderAmount"])) return Reply("5101", true, "1004", "订单金额与分账金额不符", null);
            var records = new JArray();
            foreach (JToken i in items)
            {
                var o = new Order
                {
                    OrderNo = "POS" + DateTime.Now.ToString("yyyyMMddHHmmss") + Interlocked.Increment(ref next).ToString("D4"),
                    Amount = Dec(i["SplitAmount"]),
                    PrecinctShortName = (string)data["PrecinctShortName"],
                    CustomerID = (string)data["CustomerID"],
                    ChargeItemID = (string)i["ChargeItemID"],
                    ProductName = (string)i["ProductName"]
                };
                lock (orders) orders[o.OrderNo] = o;
                records.Add(new JObject { { "OrderNo", o.OrderNo }, { "OrderAmount", o.Amount.ToString(CultureInfo.InvariantCulture) },
                    { "PrecinctShortName", o.PrecinctShortName }, { "ContractNos", (string)data["ContractNos"] }, { "PayType", (string)data["PayType"] } });
            }
            return Reply("5101", true, "0000", "", records);
        }

        string QueryOrder(JObject data)
        {
            Order o = Find((string)data["OrderNO"]);
            if (o == null) return Reply("5106", false, "1005", "订单不存在", null);
            return Reply("5106", false, "0000", "", new JArray(new JObject { { "OrderNo", o.OrderNo }, { "OrderAmount", o.Amount.ToString(CultureInfo.InvariantCulture) },
                { "CustomerID", o.CustomerID }, { "ChargeItemID", o.ChargeItemID }, { "ChargeItemName", o.ProductName }, { "PayType", "8" }, { "IsCanBill", o.Status == "1" ? "1" : "0" } }));
        }

        string Refund(JObject data, bool apply)
        {
            string code = apply ? "5109ABC" : "5109";
            Order o = Find((string)data["OrderNo"]);
            if (o == null) return Reply(code, true, "1005", "订单不存在", null);
            if (apply)
            {
                if (o.Status != "1") return Reply(code, true, "1006", "订单未支付或已退款", null);
                o.Status = "2";
                return Reply(code, true, "0000", "", null);
            }
            if (o.Status != "2") return Reply(code, true, "1007", "订单未申请退款", null);
            if (Dec(data["OrderAmount"]) != o.Amount) return Reply(code, true, "1008", "退款金额与订单金额不符", null);
            o.Status = "3";
            return Reply(code, true, "0000", "", null);
        }

        string Reply(string code, bool encrypt, string respCode, string errMsg, JArray records)
        {
            var d = new JObject { { "NWRespCode", respCode }, { "NWErrMsg", errMsg } };
            if (records != null) d["Record"] = records;
            var body = new JObject { { "Head", new JObject { { "NWCode", code } } }, { "Data", d } };
            // 5106 answers Head and Data at the top; the others wrap them in "Response".
            string json = (code == "5106" ? body : new JObject { { "Response", body } }).ToString(Newtonsoft.Json.Formatting.None);
            return encrypt ? Crypt(json, true) : json;
        }

        static decimal Dec(JToken t)
        {
            decimal d;
            return decimal.TryParse((string)t, NumberStyles.Number, CultureInfo.InvariantCulture, out d) ? d : 0;
        }

        string Crypt(string text, bool encrypt)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = Encoding.UTF8.GetBytes(key);
                byte[] b = encrypt ? Encoding.UTF8.GetBytes(text) : Convert.FromBase64String(text);
                using (ICryptoTransform t = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
                {
                    byte[] r = t.TransformFinalBlock(b, 0, b.Length);
                    return encrypt ? Convert.ToBase64String(r) : Encoding.UTF8.GetString(r);
                }
            }
        }
    }
}
