/*
 * Declares plain property-bag message types for charge requests and replies, all nested in one
 * outer class. Most messages follow one shape: an outer type whose single property is a Request or
 * Response, which in turn holds a Head and an operation-specific Data part. QueryOrderEntity and
 * ResponseOrder skip the outer wrapper and carry Head and Data at the top level. Head is shared by
 * every message, while each operation has its own Data and reply types. No type has constructors,
 * initializers or logic, so every string and list property starts null until a caller sets it.
 */
using System.Collections.Generic;
using System.Web.UI;
using Newtonsoft.Json;
using System.Xml.Serialization;
using WyglClass.Charge.Entity;

namespace WyglClass.Charge.Entity
{
    /// <summary>
    /// All message types are nested here, so other code refers to them as
    /// PaymentByPosELRALOREntity.Head and so on.
    /// </summary>
    public class PaymentByPosELRALOREntity
    {
        #region 扫码支付实体类
        /// <summary>
        /// Outer envelope whose only member is the inner Request, so the Head and Data sit one
        /// level deeper than in QueryOrderEntity.
        /// </summary>
        public class Request1
        {
            public Request Request { get; set; }
        }
        public class Request
        {
            /// <summary>
            /// A C# property may share its type's name, so Data and Head here are both the property
            /// and the nested type.
            /// </summary>
            public Data Data { get; set; }
            public Head Head { get; set; }
        }
        #endregion


        #region 查询支付结果实体类
        /// <summary>
        /// Holds Head and Data directly with no Request wrapper, and its Data is DataOrder, which
        /// carries only an order number.
        /// </summary>
        public class QueryOrderEntity
        {
            public Head Head { get; set; }
            public DataOrder Data { get; set; }
        }
        /// <summary>
        /// Reaches Head and DataRefund through Request2, the same nesting that Request1 uses.
        /// </summary>
        public class RefundOrderEntity
        {
            public Request2 Request { get; set; }
        }
        public class Request2
        {
            public Head Head { get; set; }
            public DataRefund Data { get; set; }
        }
        public class DataRefund
        {
            public string OrderNo { get; set; }
            /// <summary>
            /// The amount is a string, so nothing in these types checks its format or range.
            /// </summary>
            public string OrderAmount { get; set; }
            public string PrecinctShortName { get; set; }
            public string PayType { get; set; }
        }
        #endregion


        #region 退款实体类
        /// <summary>
        /// Same envelope shape as RefundOrderEntity; the two differ only in their Data type,
        /// DataRefund versus DataRefund1.
        /// </summary>
        public class RefundOrderEntity1
        {
            public Request3 Request { get; set; }
        }
        public class Request3
        {
            public Head Head { get; set; }
            public DataRefund1 Data { get; set; }
        }
        public class DataRefund1
        {
            public string OrderNo { get; set; }
            public string OperId { get; set; }
            /// <summary>
            /// Spelled with a lower-case first letter, unlike its neighbours; the property name
            /// carries no attribute, so any name-based mapping uses this exact spelling.
            /// </summary>
            public string bankNo { get; set; }
        }
        #endregion
        #region
        /// <summary>
        /// Top-level reply with no Response wrapper, matching the shape of QueryOrderEntity.
        /// </summary>
        public class ResponseOrder   //返回查询结果接口类
        {
            public Head Head { get; set; }
            public DataReturnOrder Data { get; set; }
        }
        /// <summary>
        /// Reaches Head and DataReturnRefund through Response3, as Response1 does through Response.
        /// </summary>
        public class ResponseRefund   //返回退款结果接口类
        {
            public Response3 Response { get; set; }
        }
        public class Response3
        {
            public Head Head { get; set; }
            public DataReturnRefund Data { get; set; }
        }
        #endregion
        public class DataOrder
        {
            /// <summary>
            /// Spelled OrderNO, while the other types use OrderNo; with no renaming attribute the
            /// two spellings stay distinct names.
            /// </summary>
            public string OrderNO { get; set; }
        }

        #region 扫码支付接口实体类
        /// <summary>
        /// Reply counterpart of Request1, with the same one-property wrapper around Head and Data.
        /// </summary>
        public class Response1
        {
            public Response Response { get; set; }
        }
        public class Response
        {
            public Head Head { get; set; }
            public DataReturn Data { get; set; }
        }
        #endregion

        /// <summary>
        /// Request payload for Request; its three lists are null until assigned, so a caller
        /// filling them must create the list first.
        /// </summary>
        public class Data
        {

            public string PushType { get; set; }
            public string PayType { get; set; }
            public List<PreDetail> PreDetail { get; set; }
            public List<string> DiscountList { get; set; }
            public string SubjectName { get; set; }
            public string ContractNos { get; set; }
            public string CustomerID { get; set; }
            public string OrderAddress { get; set; }
            public List<SplitAccInfoItems> SplitAccInfoItems { get; set; }
            /// <summary>
            /// Kept separate from ContractNos and repeated on Record, so both request and reply
            /// carry the pair.
            /// </summary>
            public string dContractNos { get; set; }
            public string OrderAmount { get; set; }
            /// <summary>
            /// DepositDetail has the same fields as PreDetail except that its charge key is
            /// ChargeID rather than ChargeItemID.
            /// </summary>
            public List<DepositDetail> DepositDetail { get; set; }
            public string PrecinctShortName { get; set; }
        }
        /// <summary>
        /// Shared by every request and reply here; all six fields are strings that no type in this
        /// class fills or checks.
        /// </summary>
        public class Head
        {
            public string NWCode { get; set; }
            public string NWExID { get; set; }
            public string NWGUID { get; set; }
            public string NWRandom { get; set; }

            public string NWVersion { get; set; }

            public string SubDBConfigID { get; set; }

        }
        public class PreDetail
        {
            public string HouseID { get; set; }
            public string CustomerID { get; set; }
            /// <summary>
            /// Balance is a string like every amount here, so any arithmetic needs a parse step
            /// outside these types.
            /// </summary>
            public string Balance { get; set; }
            public string ChargeItemID { get; set; }
            public string Remark { get; set; }
            public string CustomerName { get; set; }
        }
        public class DepositDetail
        {
            public string HouseID { get; set; }
            public string CustomerID { get; set; }
            public string Balance { get; set; }
            public string ChargeID { get; set; }
            public string Remark { get; set; }
            public string CustomerName { get; set; }
        }
        /// <summary>
        /// A single item, despite the plural name; Data holds a list of them, and each item carries
        /// its own SplitAmount string.
        /// </summary>
        public class SplitAccInfoItems
        {
            public string ChargeItemID { get; set; }
            public string DataType { get; set; }
            public string OrderOrg { get; set; }
            public string PrecinctID { get; set; }
            public string ProductName { get; set; }
            public string SplitAmount { get; set; }
            public string SubMerID { get; set; }
            public string SubMerName { get; set; }
        }
        /// <summary>
        /// NWRespCode and NWErrMsg appear in all three reply data types, and only this one and
        /// DataReturnOrder add a Record list, which may be null.
        /// </summary>
        public class DataReturn //返回微信支付实体类
        {
         public   string NWRespCode { get; set; }
         public   string NWErrMsg { get; set; }
        public   List<Record> Record { get; set; }
        }
        /// <summary>
        /// Carries only the code and message pair, so a refund reply returns no records.
        /// </summary>
        public class DataReturnRefund //返回退款实体类
        {
            public string NWRespCode { get; set; }
            public string NWErrMsg { get; set; }
        }
        public class DataReturnOrder
        {
            public string NWRespCode { get; set; }
            public string NWErrMsg { get; set; }
           /// <summary>
           /// Uses RecordOrder, not Record, so query replies and payment replies have different
           /// record types.
           /// </summary>
           public List<RecordOrder> Record { get; set; }
        }

        /// <summary>
        /// Every field is a string, including times and amounts, so dates such as OrderTime are not
        /// parsed here.
        /// </summary>
        public class RecordOrder //返回查询支付结果类
        {
            public string HouseID { get; set; }
            public string HouseName { get; set; }
            public string CustomerID { get; set; }
            public string CustomerName { get; set; }
            public string OrderNo { get; set; }
            public string UserID { get; set; }
            public string UserName { get; set; }
            public string ChargeItemID { get; set; }
            public string ChargeItemName { get; set; }
            public string OrderAmount { get; set; }
            public string OrderTime { get; set; }
            public string OrderPayTime { get; set; }
            public string PaidChargeSum { get; set; }
            public string CalcStartDate { get; set; }
            public string CalcEndDate { get; set; }
            public string PayTypeName { get; set; }
            public string PayType { get; set; }
            public string BillNum { get; set; }
            public string BillJPGUrl { get; set; }
            public string BillJPG { get; set; }
            public string TransSerial { get; set; }
            public string ChannelType { get; set; }
            public string PayOrderID { get; set; }
            public string TransID { get; set; }
            public string CustomerTaxCode { get; set; }
            public string CustomerAddressPhone { get; set; }
            public string CustomerBankAccount { get; set; }
            public string BillTitle { get; set; }
            public string BillEnding1 { get; set; }
            public string BillEnding2 { get; set; }
            public string Remark { get; set; }
            public string BillRise { get; set; }
            public string BillRemark { get; set; }
            public string PreSaleNo { get; set; }
            public string KPRUserName { get; set; }
            public string FHRUserName { get; set; }
            public string IsCanBill { get; set; }
        }

        /// <summary>
        /// Repeats many Data fields, such as ContractNos, OrderAmount and PayType, alongside fields
        /// that Data lacks.
        /// </summary>
        public class Record  //返回扫码支付实体类
        {
            public string PrecinctShortName { get; set; }
            public string OrderNo { get; set; }
            public string ContractNos { get; set; }
            public string SubjectName { get; set; }
            public string OrderAddress { get; set; }
            public string OrderAmount { get; set; }
            public string PayType { get; set; }
            public string UsingDBAccess { get; set; }
            public string Return_code { get; set; }
            public string TradeNo { get; set; }
            public string DBID { get; set; }
            public string Flag { get; set; }
            public string PrepayId { get; set; }
            /// <summary>
            /// Reuses the request's PreDetail and DepositDetail types, so one instance can be
            /// copied from a request into a reply.
            /// </summary>
            public List<PreDetail> PreDetail { get; set; }
            public List<DepositDetail> DepositDetail { get; set; }
            public string PreSaleNo { get; set; }
            public string Mweb_url { get; set; }
    public string appId { get; set; }
    public string timeStamp { get; set; }
    public string nonceStr { get; set; }
    public string paySign { get; set; }
    public string dContractNos { get; set; }

    public string CustomerCode { get; set; }

    public string CW_Code { get; set; }

    public string CW_CompanyCode { get; set; }

    public string DiscountMode { get; set; }
    /// <summary>
    /// Same List&lt;string&gt; type as Data.DiscountList, and likewise null unless set.
    /// </summary>
    public List<string> DiscountList { get; set; }

    public string ScoreBankPaid { get; set; }
        }

    }
}
