/*
 * Pushes stock-in bill data for bills whose number starts with "JC" to an external HTTP JSON
 * service and logs each push. Each of the two sync methods follows the same path. It checks the
 * on/off switch and IsJCBill, then reads the bill's detail rows. It builds a request from the
 * nested request classes, serialises it with Json.NET, posts it through
 * WebServiceSoap.SoapWebServiceApplicationJson, and reads the reply into ReturnMsgE. A method that
 * passes both checks always writes a log row through CommonHandler.InsertInterfaceLog after the
 * try block, so failed pushes are logged as well. A method stopped by a check returns early and
 * writes no log.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using BelleRia;
using BelleRia.Base;
using BelleRia.Ado;
using WyglClass.StoreHouse.Model;
using Newsee.Interface;
using Newtonsoft.Json;

namespace WyglClass.StoreHouse
{
    public class StoreHouseJCSync
    {
        /// <summary>
        /// Read once, from parameter group "30502009" item "1", when the instance is constructed.
        /// Both sync methods go on only when it equals 1, so changing the parameter later has no
        /// effect on an instance that already exists.
        /// </summary>
        public int IsOpen = PublicFuction.CNullToInt(new SystemParamValue().getParamValue("30502009", "1"));
        /// <summary>
        /// Target URL for InBillJCSync, also read once at construction and copied into the log's
        /// RequestURL.
        /// </summary>
        public string PostUrlInBill = PublicFuction.CNullToStr(new SystemParamValue().getParamValue("30502009", "2"));
        /// <summary>
        /// Target URL for RedBillJCSync, read the same way as PostUrlInBill.
        /// </summary>
        public string PostUrlRedBill = PublicFuction.CNullToStr(new SystemParamValue().getParamValue("30502009", "3"));

        /// <summary>
        /// 入库单修改
        /// </summary>
        /// <param name="BillID">入库单ID</param>
        /// <returns></returns>
        public ReturnCode InBillJCSync(long BillID)
        {
            ReturnCode retCode = new ReturnCode();
            // 100 is the starting result. The two early returns keep it, so a disabled switch or a
            // non-JC bill gives callers Code 100, the same code as a successful push, and only
            // Summary tells them apart.
            retCode.Code = 100;
            if (IsOpen != 1)
            {
                retCode.Summary = "参数(30502009,1)未开启！";
                return retCode;
            }
            if (!IsJCBill(BillID))
            {
                retCode.Summary = "不是集采入库单！";
                return retCode;
            }

            // The log model is filled partly inside the try block (BillNo and times) and partly
            // after it. This lets the log row still be written when an exception cuts the try
            // block short.
            SHInterfaceLogE model = new SHInterfaceLogE();
            string RequestMsg = string.Empty;
            string ResponseMsg = string.Empty;
            try
            {
                #region

                string sql;
                // Returns one row per detail line. The tax rate's display name comes from
                // System_ParamValue entries of type '30506235'. Because the join is a LEFT JOIN, a
                // line with no matching entry still appears, with a null TaxRateName.
                sql = @"SELECT b.BillNo,a.MaterialID,a.TaxRate,sp.ParamValueName AS TaxRateName
                                FROM SH_StoreHouseBillDetail a WITH(NOLOCK)
                                LEFT JOIN SH_StoreHouseBill b WITH(NOLOCK) ON a.StoreHouseBillID = b.ID
                                LEFT JOIN System_ParamValue sp WITH(NOLOCK) ON a.TaxRate = sp.ParamValue AND sp.ParamTypeID = '30506235'
                                WHERE a.StoreHouseBillID = @BillID";

                DataTable dt = new DataTable();
                ParameterList pl1 = new ParameterList();
                pl1.addParameter("@BillID", SqlDbType.BigInt, 0, BillID);
                DataSource.Query(sql, pl1, dt);
                // With no detail rows, nothing is posted. Code stays 100, Summary stays unset, and
                // the log row is written with empty messages and IsSuccess 1.
                if (dt != null && dt.Rows.Count > 0)
                {
                    model.BillNo = PublicFuction.CNullToStr(dt.Rows[0]["BillNo"]);
                    InBillRequestE request = new InBillRequestE();
                    request.items = new List<InBillRequestDE>();
                    // Both the original and the present number are set to this bill's own BillNo
                    // from the first row.
                    request.original_inbound_sn = PublicFuction.CNullToStr(dt.Rows[0]["BillNo"]);
                    request.present_inbound_sn = PublicFuction.CNullToStr(dt.Rows[0]["BillNo"]);

                    foreach (DataRow item in dt.Rows)
                    {
                        InBillRequestDE itemDE = new InBillRequestDE();
                        itemDE.material_id = PublicFuction.CNullToInt64(item["MaterialID"]);
                        // Turns the display name into a number by removing "%". For example, "13%"
                        // becomes "13", which CNullToDec converts to 13.
                        itemDE.tax_rate = PublicFuction.CNullToDec(PublicFuction.CNullToStr(item["TaxRateName"]).Replace("%", ""));
                        request.items.Add(itemDE);
                    }

                    ReturnMsgE returnMsge = new ReturnMsgE();
                    RequestMsg = JsonConvert.SerializeObject(request);
                    model.RequestTime = DateTime.Now;
                    // The timestamps on either side of this call record how long the remote call
                    // took.
                    ResponseMsg = WebServiceSoap.SoapWebServiceApplicationJson(PostUrlInBill, RequestMsg);
                    model.ResponseTime = DateTime.Now;
                    // A reply that is not valid JSON for ReturnMsgE throws here, and the catch
                    // block turns that into Code -100.
                    returnMsge = JsonConvert.DeserializeObject<ReturnMsgE>(ResponseMsg);
                    if (!returnMsge.success)
                    {
                        retCode.Code = -100;
                    }
                    // The reply's data text becomes the Summary on both success and failure.
                    retCode.Summary = returnMsge.data;
                }

                #endregion
            }
            catch (Exception ex)
            {
                retCode.Code = -100;
                // RequestMsg and ResponseMsg keep whatever was set before the exception. The log
                // therefore shows how far the push got, for example a request with no response
                // when the post itself threw.
                retCode.Summary = ex.Message;
            }

            model.BillID = BillID;
            model.BillType = 1;
            model.BillTypeName = "物料入库单";
            model.InterfaceType = 1;
            model.InterfaceTypeName = "集采入库单修改";
            model.RequestURL = PostUrlInBill;
            model.RequestMsg = RequestMsg;
            model.ResponseMsg = ResponseMsg;
            // Derived from Code, so 100 gives 1 and -100 gives 0.
            model.IsSuccess = retCode.Code > 0 ? 1 : 0;

            CommonHandler handle = new CommonHandler();
            // This runs outside the try block, so an exception from inserting the log reaches the
            // caller instead of being turned into a ReturnCode.
            handle.InsertInterfaceLog(model);

            return retCode;
        }

        /// <summary>
        /// 入库红冲单
        /// </summary>
        /// <param name="RedBillID">入库红冲单ID</param>
        /// <returns></returns>
        public ReturnCode RedBillJCSync(long RedBillID)
        {
            ReturnCode retCode = new ReturnCode();
            retCode.Code = 100;
            if (IsOpen != 1)
            {
                retCode.Summary = "参数(30502009,1)未开启！";
                return retCode;
            }
            if (!IsJCBill(RedBillID))
            {
                retCode.Summary = "不是集采入库红冲单！";
                return retCode;
            }

            SHInterfaceLogE model = new SHInterfaceLogE();
            string RequestMsg = string.Empty;
            string ResponseMsg = string.Empty;

            try
            {
                #region

                string sql;
                // Each red-reversal line is joined through BackflushDetailId to the detail line it
                // reverses, which supplies JCOrderNo. The BillNo comes from the source bill
                // reached through FromBillId, not from the red bill itself. So inbound_sn names
                // the original inbound bill, while IsJCBill above tested the red bill's own
                // number.
                sql = @"SELECT fb.BillNo,a.MaterialID,a.Amount,fa.JCOrderNo
                                FROM SH_StoreHouseBillDetail a WITH(NOLOCK)
                                LEFT JOIN SH_StoreHouseBillDetail fa WITH(NOLOCK) ON a.BackflushDetailId=fa.ID
                                LEFT JOIN SH_StoreHouseBill b WITH(NOLOCK) ON a.StoreHouseBillID = b.ID
								LEFT JOIN SH_StoreHouseBill fb WITH(NOLOCK) ON b.FromBillId = fb.ID
                                WHERE a.StoreHouseBillID = @BillID";

                DataTable dt = new DataTable();
                ParameterList pl1 = new ParameterList();
                pl1.addParameter("@BillID", SqlDbType.BigInt, 0, RedBillID);
                DataSource.Query(sql, pl1, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    model.BillNo = PublicFuction.CNullToStr(dt.Rows[0]["BillNo"]);
                    RedBillRequestE request = new RedBillRequestE();
                    request.material = new List<RedBillRequestDE>();
                    request.inbound_sn = PublicFuction.CNullToStr(dt.Rows[0]["BillNo"]);

                    foreach (DataRow item in dt.Rows)
                    {
                        RedBillRequestDE itemDE = new RedBillRequestDE();
                        itemDE.id = PublicFuction.CNullToInt64(item["MaterialID"]);
                        // Amount is sent as an int, because RedBillRequestDE.num is declared as
                        // int.
                        itemDE.num = PublicFuction.CNullToInt(item["Amount"]);
                        itemDE.order_no = PublicFuction.CNullToStr(item["JCOrderNo"]);
                        request.material.Add(itemDE);
                    }

                    ReturnMsgE returnMsge = new ReturnMsgE();
                    RequestMsg = JsonConvert.SerializeObject(request);
                    model.RequestTime = DateTime.Now;
                    ResponseMsg = WebServiceSoap.SoapWebServiceApplicationJson(PostUrlRedBill, RequestMsg);
                    model.ResponseTime = DateTime.Now;
                    returnMsge = JsonConvert.DeserializeObject<ReturnMsgE>(ResponseMsg);
                    if (!returnMsge.success)
                    {
                        retCode.Code = -100;
                    }
                    retCode.Summary = returnMsge.data;
                }

                #endregion
            }
            catch (Exception ex)
            {
                retCode.Code = -100;
                retCode.Summary = ex.Message;
            }

            model.BillID = RedBillID;
            // BillType 3 and InterfaceType 2 mark this log row apart from InBillJCSync's rows,
            // which use 1 and 1.
            model.BillType = 3;
            model.BillTypeName = "入库红冲单";
            model.InterfaceType = 2;
            model.InterfaceTypeName = "集采入库单红冲";
            model.RequestURL = PostUrlRedBill;
            model.RequestMsg = RequestMsg;
            model.ResponseMsg = ResponseMsg;
            model.IsSuccess = retCode.Code > 0 ? 1 : 0;

            CommonHandler handle = new CommonHandler();
            handle.InsertInterfaceLog(model);

            return retCode;
        }

        /// <summary>
        /// 是否是集采单
        /// </summary>
        /// <param name="BillID">单据ID</param>
        /// <returns></returns>
        public bool IsJCBill(long BillID)
        {
            // Only the bill header's number is checked; the detail lines play no part.
            string sql = "SELECT BillNo FROM SH_StoreHouseBill WITH(NOLOCK) WHERE ID = @BillID";

            DataTable dt = new DataTable();
            ParameterList pl1 = new ParameterList();
            pl1.addParameter("@BillID", SqlDbType.BigInt, 0, BillID);
            DataSource.Query(sql, pl1, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                // IndexOf returns 0 only when the number begins with "JC". "JC" appearing later in
                // the number, or a missing bill row, gives false.
                if (PublicFuction.CNullToStr(dt.Rows[0]["BillNo"]).IndexOf("JC") == 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The JSON body for InBillJCSync. Json.NET uses the lower-case property names as the JSON
        /// keys unchanged, so renaming a property changes the wire format.
        /// </summary>
        class InBillRequestE
        {
            private string _original_inbound_sn;
            private string _present_inbound_sn;
            private List<InBillRequestDE> _items;
            public string original_inbound_sn
            {
                get { return _original_inbound_sn; }
                set { _original_inbound_sn = value; }
            }
            public string present_inbound_sn
            {
                get { return _present_inbound_sn; }
                set { _present_inbound_sn = value; }
            }
            public List<InBillRequestDE> items
            {
                get { return _items; }
                set { _items = value; }
            }
        }

        /// <summary>
        /// One entry in items, giving a material ID and its tax rate as a plain number, for example
        /// 13 for 13%.
        /// </summary>
        class InBillRequestDE
        {
            private long _material_id;
            private decimal _tax_rate;
            public long material_id
            {
                get { return _material_id; }
                set { _material_id = value; }
            }
            /// <summary>
            /// 税率
            /// </summary>
            public decimal tax_rate
            {
                get { return _tax_rate; }
                set { _tax_rate = value; }
            }
        }

        /// <summary>
        /// The JSON body for RedBillJCSync. inbound_sn carries the source bill's number, and
        /// material lists the reversed lines.
        /// </summary>
        class RedBillRequestE
        {
            private string _inbound_sn;
            private List<RedBillRequestDE> _material;
            public string inbound_sn
            {
                get { return _inbound_sn; }
                set { _inbound_sn = value; }
            }
            public List<RedBillRequestDE> material
            {
                get { return _material; }
                set { _material = value; }
            }
        }

        /// <summary>
        /// One reversed line: id carries the MaterialID, num the quantity, and order_no the
        /// JCOrderNo of the detail line it reverses.
        /// </summary>
        class RedBillRequestDE
        {
            private long _id;
            private int _num;
            private string _order_no;
            public long id
            {
                get { return _id; }
                set { _id = value; }
            }
            public int num
            {
                get { return _num; }
                set { _num = value; }
            }
            public string order_no
            {
                get { return _order_no; }
                set { _order_no = value; }
            }
        }

        /// <summary>
        /// Holds the service reply. success decides failure for both calls, and data carries the
        /// message text.
        /// </summary>
        public class ReturnMsgE
        {
            /// <summary>
            /// A reply that leaves out "success" keeps the bool default of false, so the sync
            /// methods count it as a failure.
            /// </summary>
            private bool _success;
            private string _data;
            public bool success
            {
                get { return _success; }
                set { _success = value; }
            }
            public string data
            {
                get { return _data; }
                set { _data = value; }
            }
        }
    }
}
