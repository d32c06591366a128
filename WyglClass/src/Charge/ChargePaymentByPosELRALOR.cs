/*
 * Builds order, refund and order-query requests for a POS payment gateway from charge data in the
 * database, sends them over HTTP and reads the gateway's JSON replies. It also offers lookups that
 * turn payment IDs or bill numbers into order numbers, and a check on order payment status. The
 * order and refund calls share one pattern: fill the request entities, serialize them with
 * Newtonsoft.Json, AES-encrypt them with a key from system parameters, post them to a URL from the
 * same parameter group, decrypt the reply and test NWRespCode against "0000". The order query
 * posts plain JSON with no AES step. Order numbers pass between methods as delimited strings:
 * PayByPos and CheckOrder use '|', while QueryOrderByPayId, QueryRefundOrderBill and ChargeRefund
 * use ','.
 */
using BelleRia;
using BelleRia.Base;
using BelleRia.Ado;
using BelleRia.Log;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using WyglClass.Charge.Entity;

namespace WyglClass.Charge
{
    /// <summary>
    /// POS刷卡类
    /// </summary>
    public class ChargePaymentByPosELRALOR
    {
        /// <summary>
        /// Static, so one logger is shared by every instance; each message below is written both
        /// here and to the operation log.
        /// </summary>
        private static ILogger dbLog = new DBLogger();
        private static SystemOperationLog dbOperationLog = new SystemOperationLog();
        /// <summary>
        /// Per-instance reader of system parameters; entry "2" of the group supplies the AES key
        /// and entry "1" the gateway URL.
        /// </summary>
        SystemParamValue systemParamValue = new SystemParamValue();

        /// <summary>
        /// POS调用下单接口
        /// </summary>
        public string PayByPos(string ids, string dataType,
            string dataJson = "",
            string HouseId = "", string CustomerId = "", string ChargeItemId = "", string OccurBalances = "")
        {
            // Any exception from the procedure call, JSON handling, HTTP post or crypto is logged
            // and turned into "-1", the same value returned when the gateway rejects the order.
            try
            {
                //数据库实体
                ParameterList parm = new ParameterList();
                parm.addParameter("@IDS", SqlDbType.VarChar, 5000, ids);
                parm.addParameter("@DataType", SqlDbType.Int, 0, PublicFuction.CNullToInt(dataType));
                // For dataType "1" only the IDs and type reach the procedure; every other type
                // also passes house, customer, charge items and balances, with the two IDs
                // converted through CNullToInt64.
                if (dataType != "1")
                {
                    parm.addParameter("@HouseID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(HouseId));
                    parm.addParameter("@CustomerID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(CustomerId));
                    parm.addParameter("@ChargeItemID", SqlDbType.VarChar, 1000, ChargeItemId);
                    parm.addParameter("@OccurBalances", SqlDbType.VarChar, 1000, OccurBalances);
                }
                DataTable dt = new DataTable();
                // The procedure fills dt with one row per charge line; the header fields below
                // come from row 0, and each row becomes one split-account item.
                ReturnCode rtn = BelleRia.DataSource.RunProc("Charge_API_PaymentByPosELRALOR", parm, dt);

                //接口封装
                PaymentByPosELRALOREntity.Request1 request1 = new PaymentByPosELRALOREntity.Request1();
                // With no rows, request1.Request stays unset and the serialized request1 is still
                // encrypted and posted.
                if (dt.Rows.Count > 0)
                {
                    request1.Request = new PaymentByPosELRALOREntity.Request();
                    request1.Request.Head = new PaymentByPosELRALOREntity.Head();
                    request1.Request.Head.NWCode = "5101";
                    request1.Request.Head.NWVersion = "1";
                    request1.Request.Head.SubDBConfigID = "0";

                    request1.Request.Data = new PaymentByPosELRALOREntity.Data();
                    request1.Request.Data.PushType = "0";
                    request1.Request.Data.PayType = "8";
                    // Subject is customer name followed by house name in brackets, e.g.
                    // "Customer(Room 101)", both taken from the first row.
                    request1.Request.Data.SubjectName = string.Format("{0}({1})", dt.Rows[0]["CustomerName"], dt.Rows[0]["HouseName"]);
                    request1.Request.Data.ContractNos = "";
                    request1.Request.Data.CustomerID = dt.Rows[0]["CustomerID"].ToString();
                    request1.Request.Data.OrderAddress = dt.Rows[0]["HouseName"].ToString();
                    if (dataType == "2")
                    {
                        // For dataType "2", dataJson must hold one PreDetail object; malformed
                        // JSON throws and the method returns "-1".
                        var preDetailtmp = Newtonsoft.Json.JsonConvert.DeserializeObject<PaymentByPosELRALOREntity.PreDetail>(dataJson);
                        request1.Request.Data.PreDetail = new List<PaymentByPosELRALOREntity.PreDetail>();
                        request1.Request.Data.PreDetail.Add(preDetailtmp);
                    }

                    if (dataType == "3")
                    {
                        // Same as the PreDetail branch, but dataType "3" reads a single
                        // DepositDetail object.
                        var depositDetail = Newtonsoft.Json.JsonConvert.DeserializeObject<PaymentByPosELRALOREntity.DepositDetail>(dataJson);
                        request1.Request.Data.DepositDetail = new List<PaymentByPosELRALOREntity.DepositDetail>();
                        request1.Request.Data.DepositDetail.Add(depositDetail);
                    }
                    request1.Request.Data.SplitAccInfoItems = new List<PaymentByPosELRALOREntity.SplitAccInfoItems>();
                    decimal orderAmount = 0;
                    // Each row adds one split item and its amount to the total, so the order
                    // amount always equals the sum of the split amounts sent.
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        PaymentByPosELRALOREntity.SplitAccInfoItems splitAccInfoItems = new PaymentByPosELRALOREntity.SplitAccInfoItems();
                        splitAccInfoItems.ChargeItemID = dt.Rows[i]["ChargeItemID"].ToString();
                        splitAccInfoItems.DataType = dataType;
                        splitAccInfoItems.OrderOrg = dt.Rows[i]["OrderOrg"].ToString();
                        splitAccInfoItems.PrecinctID = dt.Rows[i]["PrecinctID"].ToString();
                        splitAccInfoItems.ProductName = dt.Rows[i]["ProductName"].ToString();
                        splitAccInfoItems.SplitAmount = dt.Rows[i]["ActualChargeSum"].ToString();
                        splitAccInfoItems.SubMerID = dt.Rows[i]["SubMerID"].ToString();
                        splitAccInfoItems.SubMerName = dt.Rows[i]["SubMerName"].ToString();
                        if (dataType == "1")
                        {
                            // Builds CompanyID-rowID-index entries, e.g. company 7 with row IDs 11
                            // and 12 gives "7-11-0,7-12-1," before the trailing comma is trimmed.
                            request1.Request.Data.ContractNos += string.Format("{0}-{1}-{2},", SystemCompany.Company.CompanyID.ToString(), dt.Rows[i]["ID"], i);
                        }
                        request1.Request.Data.SplitAccInfoItems.Add(splitAccInfoItems);
                        // Split amounts are summed as decimals, e.g. "100.50" and "20" give an
                        // OrderAmount of "120.50".
                        orderAmount += PublicFuction.CNullToDec(splitAccInfoItems.SplitAmount);
                    }
                    request1.Request.Data.dContractNos = "";
                    request1.Request.Data.OrderAmount = orderAmount.ToString();
                    request1.Request.Data.PrecinctShortName = dt.Rows[0]["PrecinctName"].ToString();
                    if (dataType == "1")
                    {
                        // Drops the trailing comma; rows exist inside this block, so the string is
                        // never empty here. Other data types send an empty ContractNos.
                        request1.Request.Data.ContractNos = request1.Request.Data.ContractNos.Substring(0, request1.Request.Data.ContractNos.Length - 1);
                    }
                    else
                    {
                        request1.Request.Data.ContractNos = "";
                    }
                    // dContractNos always carries the same value as the final ContractNos.
                    request1.Request.Data.dContractNos = request1.Request.Data.ContractNos;
                }

                string requestjson = Newtonsoft.Json.JsonConvert.SerializeObject(request1);

                dbLog.LogMessage(string.Format("示例置业POS机下单接口，传递JSON：{0}", requestjson));
                dbOperationLog.add(string.Format("示例置业POS机下单接口，传递JSON：{0}", requestjson));

                //读取参数
                string elralorKey = systemParamValue.getParamValue("3035151041", "2");
                // Both values come from the same parameter group and are read on each call, so
                // changes to the parameters take effect without a restart.
                string posUrl = systemParamValue.getParamValue("3035151041", "1");

                // The reply is decrypted below with this same key, so the gateway must use one
                // shared key for both directions.
                string encryptJson = AES.Encrypt(requestjson, elralorKey);
                dbLog.LogMessage(string.Format("示例置业POS机下单接口，加密前数据：{0}", encryptJson));
                dbOperationLog.add(string.Format("示例置业POS机下单接口，加密前数据：{0}", encryptJson));
                string result = DoHttpPost.DoPostJson(encryptJson, posUrl);
                dbLog.LogMessage(string.Format("示例置业POS机下单接口，返回解密前数据：{0}", result));
                dbOperationLog.add(string.Format("示例置业POS机下单接口，返回解密前数据：{0}", result));
                string decryptJson = AES.Decrypt(result, elralorKey);
                dbLog.LogMessage(string.Format("示例置业POS机下单接口，返回JSON：{0}", result + "_" + decryptJson));
                dbOperationLog.add(string.Format("示例置业POS机下单接口，返回JSON：{0}", result + "_" + decryptJson));

                string orders = "";
                // If the reply has no Response or Data, the access throws and the catch returns
                // "-1".
                var posResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<PaymentByPosELRALOREntity.Response1>(decryptJson);
                if (posResponse.Response.Data.NWRespCode != "0000")
                {
                    dbLog.LogMessage(string.Format("示例置业POS机调用下单接口失败，失败原因：{0}", posResponse.Response.Data.NWErrMsg));
                    dbOperationLog.add(string.Format("示例置业POS机调用下单接口失败，失败原因：{0}", posResponse.Response.Data.NWErrMsg));
                    orders = "-1";
                }
                else
                {
                    // Joins the returned order numbers with '|', e.g. records A001 and A002 give
                    // "A001|A002"; an empty Record list makes the Substring length -1 and ends in
                    // the catch with "-1".
                    for (int i = 0; i < posResponse.Response.Data.Record.Count; i++)
                    {
                        orders = orders + posResponse.Response.Data.Record[i].OrderNo + "|";
                    }
                    orders = orders.Substring(0, orders.Length - 1);
                }

                // Returns either the '|'-joined order numbers, which CheckOrder can split, or
                // "-1".
                return orders;
            }
            catch (Exception ex)
            {
                dbLog.LogMessage(string.Format("示例置业POS机调用下单接口失败，失败原因：{0}", ex.Message));
                dbOperationLog.add(string.Format("示例置业POS机调用下单接口失败，失败原因：{0}", ex.Message));
                return "-1";
            }
        }

        /// <summary>
        /// 退款
        /// </summary>
        public bool ChargeRefund(string orders, string bankNo)
        {
            // Any exception, including a missing order row, is logged and returns false, and
            // orders after the failing one are not processed.
            try
            {

                // Starts true and is only ever set false, so the result is true only when every
                // order passes both gateway steps; a failed order does not stop the loop.
                bool isSucess = true;
                ParameterList parm = new ParameterList();
                parm.addParameter("@IDS", SqlDbType.VarChar, 5000, orders);
                // Expects comma-separated order numbers, the format returned by QueryOrderByPayId
                // and QueryRefundOrderBill.
                string[] orderArray = orders.Split(',');
                var sb = new StringBuilder();
                //读取参数
                string elralorKey = systemParamValue.getParamValue("3035151041", "2");
                // Key and URL are read once and reused for every order and both requests per
                // order.
                string posUrl = systemParamValue.getParamValue("3035151041", "1");
                if (orderArray.Length > 0)
                {
                    for (int i = 0; i < orderArray.Length; i++)
                    {
                        sb = new StringBuilder();
                        sb.Append(" SELECT OrderNo,OrderAmount,PrecinctShortName,UserID,SquareTypeID FROM dbo.Wygl_Charge_Orders WITH(NOLOCK) WHERE OrderNo = @OrderNo ");
                        ParameterList queryParm = new ParameterList();
                        queryParm.addParameter("@OrderNo", SqlDbType.VarChar, 200, orderArray[i]);
                        DataTable dtctmp = new DataTable();
                        // Each order number is looked up on its own; if no row matches, Rows[0]
                        // below throws and the method returns false.
                        DataSource.Query(sb.ToString(), queryParm, dtctmp);
                        //申请退款
                        PaymentByPosELRALOREntity.RefundOrderEntity1 request2 = new PaymentByPosELRALOREntity.RefundOrderEntity1();
                        request2.Request = new PaymentByPosELRALOREntity.Request3();
                        request2.Request.Head = new PaymentByPosELRALOREntity.Head();
                        // Each order takes two gateway calls: this request with code "5109ABC"
                        // first, and the "5109" request only when this one answers "0000".
                        request2.Request.Head.NWCode = "5109ABC";
                        request2.Request.Head.NWVersion = "1";
                        request2.Request.Head.SubDBConfigID = "0";

                        request2.Request.Data = new PaymentByPosELRALOREntity.DataRefund1();
                        request2.Request.Data.OrderNo = dtctmp.Rows[0]["OrderNo"].ToString();
                        request2.Request.Data.OperId = dtctmp.Rows[0]["UserID"].ToString();
                        // bankNo is sent only for orders whose SquareTypeID is "111"; for others
                        // the field is left unset.
                        if (dtctmp.Rows[0]["SquareTypeID"].ToString() == "111")
                        {
                            request2.Request.Data.bankNo = bankNo;
                        }
                        string requestjson = Newtonsoft.Json.JsonConvert.SerializeObject(request2);

                        dbLog.LogMessage(string.Format("示例置业POS机退款接口5109ABC，传递JSON：{0}", requestjson));
                        dbOperationLog.add(string.Format("示例置业POS机退款接口5109ABC，传递JSON：{0}", requestjson));

                        string encryptJson = AES.Encrypt(requestjson, elralorKey);
                        dbLog.LogMessage(string.Format("示例置业POS机退款接口5109ABC，加密后数据：{0}", encryptJson));
                        dbOperationLog.add(string.Format("示例置业POS机退款接口5109ABC，加密后数据：{0}", encryptJson));
                        string result = DoHttpPost.DoPostJson(encryptJson, posUrl);
                        dbLog.LogMessage(string.Format("示例置业POS机退款接口5109ABC，返回解密前数据：{0}", result));
                        dbOperationLog.add(string.Format("示例置业POS机退款接口5109ABC，返回解密前数据：{0}", result));
                        string decryptJson = AES.Decrypt(result, elralorKey);
                        dbLog.LogMessage(string.Format("示例置业POS机退款接口5109ABC，返回JSON：{0}", result + "_" + decryptJson));
                        dbOperationLog.add(string.Format("示例置业POS机退款接口5109ABC，返回JSON：{0}", result + "_" + decryptJson));

                        PaymentByPosELRALOREntity.ResponseRefund posResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<PaymentByPosELRALOREntity.ResponseRefund>(decryptJson);
                        // A rejection here skips the second request for this order and marks the
                        // whole refund as failed.
                        if (posResponse.Response.Data.NWRespCode != "0000")
                        {
                            dbLog.LogMessage(string.Format("示例置业POS机退款失败，失败原因：{0}", posResponse.Response.Data.NWErrMsg));
                            dbOperationLog.add(string.Format("示例置业POS机退款失败，失败原因：{0}", posResponse.Response.Data.NWErrMsg));
                            isSucess = false;
                        }
                        else
                        {
                            //退费
                            PaymentByPosELRALOREntity.RefundOrderEntity request = new PaymentByPosELRALOREntity.RefundOrderEntity();
                            // The second request carries amount and precinct from the stored order
                            // row and PayType "8", the same pay type PayByPos sends.
                            request.Request = new PaymentByPosELRALOREntity.Request2();
                            request.Request.Head = new PaymentByPosELRALOREntity.Head();
                            request.Request.Head.NWCode = "5109";
                            request.Request.Head.NWVersion = "1";
                            request.Request.Head.SubDBConfigID = "0";

                            request.Request.Data = new PaymentByPosELRALOREntity.DataRefund();
                            request.Request.Data.OrderNo = dtctmp.Rows[0]["OrderNo"].ToString();
                            request.Request.Data.OrderAmount = dtctmp.Rows[0]["OrderAmount"].ToString();
                            request.Request.Data.PrecinctShortName = dtctmp.Rows[0]["PrecinctShortName"].ToString();
                            request.Request.Data.PayType = "8";

                            requestjson = Newtonsoft.Json.JsonConvert.SerializeObject(request);

                            dbLog.LogMessage(string.Format("示例置业POS机退款接口5109，传递JSON：{0}", requestjson));
                            dbOperationLog.add(string.Format("示例置业POS机退款接口5109，传递JSON：{0}", requestjson));

                            encryptJson = AES.Encrypt(requestjson, elralorKey);
                            dbLog.LogMessage(string.Format("示例置业POS机退款接口5109，加密后数据：{0}", encryptJson));
                            dbOperationLog.add(string.Format("示例置业POS机退款接口5109，加密后数据：{0}", encryptJson));
                            result = DoHttpPost.DoPostJson(encryptJson, posUrl);
                            dbLog.LogMessage(string.Format("示例置业POS机退款接口5109，返回解密前数据：{0}", result));
                            dbOperationLog.add(string.Format("示例置业POS机退款接口5109，返回解密前数据：{0}", result));
                            decryptJson = AES.Decrypt(result, elralorKey);
                            dbLog.LogMessage(string.Format("示例置业POS机退款接口5109，返回JSON：{0}", result + "_" + decryptJson));
                            dbOperationLog.add(string.Format("示例置业POS机退款接口5109，返回JSON：{0}", result + "_" + decryptJson));

                            PaymentByPosELRALOREntity.ResponseRefund posResponse1 = Newtonsoft.Json.JsonConvert.DeserializeObject<PaymentByPosELRALOREntity.ResponseRefund>(decryptJson);
                            // Failure of the second step also marks the whole refund as failed,
                            // even though the first step for this order succeeded.
                            if (posResponse1.Response.Data.NWRespCode != "0000")
                            {
                                dbLog.LogMessage(string.Format("示例置业POS机退款失败，失败原因：{0}", posResponse1.Response.Data.NWErrMsg));
                                dbOperationLog.add(string.Format("示例置业POS机退款失败，失败原因：{0}", posResponse1.Response.Data.NWErrMsg));
                                isSucess = false;
                            }
                        }
                    }
                }

                // True when every order passed both steps; an empty orders string yields one empty
                // order number, whose lookup finds no row and ends in the catch.
                return isSucess;
            }
            catch (Exception ex)
            {
                dbLog.LogMessage(string.Format("示例置业POS机退款失败，失败原因：{0}", ex.Message));
                dbOperationLog.add(string.Format("示例置业POS机退款失败，失败原因：{0}", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// 查询订单
        /// </summary>
        public PaymentByPosELRALOREntity.ResponseOrder QueryOrder(string order)
        {
            // On any exception the method logs and returns null, so callers must check for null
            // before reading Data.
            try
            {
                PaymentByPosELRALOREntity.QueryOrderEntity request = new PaymentByPosELRALOREntity.QueryOrderEntity();
                // For a null or empty order number, Head and Data stay unset and the empty request
                // is still posted.
                if (!string.IsNullOrEmpty(order))
                {
                    request.Head = new PaymentByPosELRALOREntity.Head();
                    request.Head.NWCode = "5106";
                    request.Head.NWVersion = "1";
                    request.Head.SubDBConfigID = "0";

                    request.Data = new PaymentByPosELRALOREntity.DataOrder();
                    request.Data.OrderNO = order;
                }
                string requestjson = Newtonsoft.Json.JsonConvert.SerializeObject(request);
                dbLog.LogMessage(string.Format("示例置业订单查询接口，传递JSON：{0}", requestjson));
                dbOperationLog.add(string.Format("示例置业订单查询接口，传递JSON：{0}", requestjson));
                //读取参数
                string posUrl = systemParamValue.getParamValue("3035151041", "1");

                // Unlike the order and refund calls, this request and reply are plain JSON without
                // the AES step.
                string result = DoHttpPost.DoPostJson(requestjson, posUrl);
                PaymentByPosELRALOREntity.ResponseOrder response = Newtonsoft.Json.JsonConvert.DeserializeObject<PaymentByPosELRALOREntity.ResponseOrder>(result);
                // Both branches return the parsed response; a code other than "0000" is only
                // logged, so callers must check NWRespCode themselves.
                if (response.Data.NWRespCode != "0000")
                {
                    dbLog.LogMessage(string.Format("示例置业POS机调用下单接口失败，失败原因：{0}", response.Data.NWErrMsg));
                    dbOperationLog.add(string.Format("示例置业POS机调用下单接口失败，失败原因：{0}", response.Data.NWErrMsg));

                    return response;
                }
                return response;

            }
            catch (Exception ex)
            {
                dbLog.LogMessage(string.Format("示例置业POS机调用下单接口失败，失败原因：{0}", ex.Message));
                dbOperationLog.add(string.Format("示例置业POS机调用下单接口失败，失败原因：{0}", ex.Message));
                return null;
            }
        }

        /// <summary>
        /// Maps comma-separated payment IDs to the distinct order numbers of type 8 linked to them,
        /// returned comma-joined.
        /// </summary>
        public string QueryOrderByPayId(string ids)
        {
            List<string> idList = new List<string>();
            // Null input is treated as empty, and pieces that do not parse as long are dropped,
            // e.g. "12, x ,15" keeps 12 and 15.
            foreach (string id in (ids ?? "").Split(','))
            {
                long value;
                if (long.TryParse(id.Trim(), out value))
                    idList.Add(value.ToString());
            }
            // With no usable IDs no query runs and the result is an empty string.
            if (idList.Count == 0)
                return "";
            StringBuilder sb = new StringBuilder();
            sb.Append(" SELECT DISTINCT c.OrderNo FROM Wygl_Charge_AlipayRelation a WITH(nolock) ");
            sb.Append(" INNER JOIN Wygl_Charge_Alipay b with(nolock) on b.ID = a.AlipayID ");
            sb.Append(" INNER JOIN Wygl_Charge_Orders c with(nolock) on c.ID = b.OrderID ");
            // Only the re-formatted numeric IDs are placed into the IN list, and only orders with
            // OrderType 8 are returned.
            sb.AppendFormat("WHERE a.ChargePaymentID IN ({0}) AND c.OrderType = 8 ", string.Join(",", idList.ToArray()));
            DataTable dt = new DataTable();
            DataSource.Query(sb.ToString(), null, dt);
            string orders = "";
            if (dt.Rows.Count > 0)
            {
                for (int j = 0; j < dt.Rows.Count; j++)
                {
                    // Joins with commas and then trims the last one, e.g. rows A001 and A002 give
                    // "A001,A002".
                    orders += string.Format("{0},", dt.Rows[j]["OrderNo"].ToString());
                }
                if (!string.IsNullOrEmpty(orders))
                    orders = orders.Substring(0, orders.Length - 1);
            }
            return orders;
        }

        /// <summary>
        /// 根据流水号查询订单号
        /// </summary>
        public string QueryRefundOrderBill(string ids)
        {
            ParameterList parm = new ParameterList();
            parm.addParameter("@IDS", SqlDbType.VarChar, 5000, ids);
            DataTable dt = new DataTable();
            // The procedure receives the bill numbers unchanged and fills dt with their order
            // numbers.
            ReturnCode rtn = DataSource.RunProc("Charge_API_GetOrderNoByBillNum", parm, dt);
            string orderNos = "";
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    // Comma-joined like QueryOrderByPayId, so the result can be passed straight to
                    // ChargeRefund.
                    orderNos += string.Format("{0},", dt.Rows[i]["OrderNo"].ToString());
                }
                if (!string.IsNullOrEmpty(orderNos))
                    orderNos = orderNos.Substring(0, orderNos.Length - 1);
            }
            return orderNos;
        }

        /// <summary>
        /// 根据订单编号查多条订单是否都是已付款状态
        /// </summary>
        public bool CheckOrder(string ids)
        {
            // Expects '|'-separated order numbers as returned by PayByPos; null input throws,
            // since the method has no try block.
            string[] arrays = ids.Split('|');
            string cids = "";
            ParameterList parm = new ParameterList();
            for (int i = 0; i < arrays.Length; i++)
            {
                cids += "@OrderNo" + i + ",";
                // One named parameter per order number, e.g. "A|B" builds the IN list
                // "@OrderNo0,@OrderNo1".
                parm.addParameter("@OrderNo" + i, SqlDbType.VarChar, 200, arrays[i]);
            }
            if (!string.IsNullOrEmpty(cids))
                cids = cids.Substring(0, cids.Length - 1);
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat(" SELECT OrderStatus, OrderNo FROM dbo.Wygl_Charge_Orders WITH(NOLOCK) WHERE OrderNo IN ({0}) ", cids);
            DataTable dt = new DataTable();
            DataSource.Query(sb.ToString(), parm, dt);
            // The result is true only if every returned row has OrderStatus "1" and every given
            // order number matches at least one row.
            bool isOrder = dt.Rows.Count > 0;
            // Order numbers are matched without regard to case, so a row "a001" satisfies an input
            // "A001".
            HashSet<string> matched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // Column 0 is OrderStatus and column 1 OrderNo, following the column order of the
                // SELECT above.
                isOrder = isOrder && (dt.Rows[i][0].ToString() == "1");
                matched.Add(dt.Rows[i][1].ToString());
            }
            // For example "A|B" where only A is found, even with status "1", returns false, and an
            // empty result set also returns false.
            return isOrder && arrays.All(a => matched.Contains(a));
        }
    }


}
