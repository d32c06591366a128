/*
 * A mutable log record for one call to an external interface. It holds which bill the call
 * concerned, the interface type, the request URL and body with their time, and the response body
 * with its time and a success code. Each property is a plain get/set over a private field with no
 * validation. So BillType, InterfaceType and IsSuccess accept any number, and the name strings are
 * not derived from those codes.
 */
using System;

namespace WyglClass.StoreHouse.Model
{

    /// <summary>
    /// 仓库对接NC返回日志实体类
    /// </summary>
    public class SHInterfaceLogE
    {
        #region Fields
        /// <summary>
        /// 主键ID
        /// </summary>		
        private long _billid;

        /// <summary>
        /// 单据编号
        /// </summary>
        private string _billno;

        /// <summary>
        /// 单据类型1出库单;2入库单;3资产登记;4档案管理
        /// </summary>
        private long _billtype;

        /// <summary>
        /// Set independently of _billtype, so the name and the numeric type can disagree.
        /// </summary>
        private string _billtypename;

        /// <summary>
        /// 请求接口类型 1物资出库2物资入库3档案管理
        /// </summary>
        private int _interfacetype;

        /// <summary>
        /// Like _billtypename, this name is not kept in step with _interfacetype.
        /// </summary>
        private string _interfacetypename;

        /// <summary>
        /// 请求的URL
        /// </summary>
        private string _requesturl;

        /// <summary>
        /// Non-nullable DateTime that reads DateTime.MinValue until assigned; no ordering against
        /// _responsetime is enforced.
        /// </summary>
        private DateTime _requesttime;

        /// <summary>
        /// 请求的内容
        /// </summary>
        private string _requestmsg;

        /// <summary>
        /// 返回的时间
        /// </summary>
        private DateTime _responsetime;

        /// <summary>
        /// 返回的内容
        /// </summary>
        private string _responsemsg;

        /// <summary>
        /// 是否成功 1成功2失败
        /// </summary>
        private int _issuccess;


        #endregion

        #region Properties
        /// <summary>
        /// 主键ID
        /// </summary>
        public long BillID
        {
            get { return _billid; }
            set { _billid = value; }
        }

        /// <summary>
        /// 单据编号
        /// </summary>
        public string BillNo
        {
            get { return _billno; }
            set { _billno = value; }
        }

        /// <summary>
        /// 单据类型1物资出库单单;2物资入库单;3资产登记;4档案管理
        /// </summary>
        public long BillType
        {
            // A long, while InterfaceType is an int, even though both hold small code numbers.
            get { return _billtype; }
            set { _billtype = value; }
        }

        public string BillTypeName
        {
            get { return _billtypename; }
            set { _billtypename = value; }
        }

        /// <summary>
        /// 请求接口类型 1物资出库2物资入库3档案管理
        /// </summary>
        public int InterfaceType
        {
            get { return _interfacetype; }
            set { _interfacetype = value; }
        }

        public string InterfaceTypeName
        {
            get { return _interfacetypename; }
            set { _interfacetypename = value; }
        }

        /// <summary>
        /// 请求的URL
        /// </summary>
        public string RequestURL
        {
            get { return _requesturl; }
            set { _requesturl = value; }
        }

        public DateTime RequestTime
        {
            get { return _requesttime; }
            set { _requesttime = value; }
        }

        /// <summary>
        /// 请求的内容
        /// </summary>
        public string RequestMsg
        {
            get { return _requestmsg; }
            set { _requestmsg = value; }
        }

        /// <summary>
        /// 返回的时间
        /// </summary>
        public DateTime ResponseTime
        {
            // May be earlier than RequestTime or left at DateTime.MinValue; the class stores
            // whatever is assigned.
            get { return _responsetime; }
            set { _responsetime = value; }
        }

        /// <summary>
        /// 返回的内容
        /// </summary>
        public string ResponseMsg
        {
            get { return _responsemsg; }
            set { _responsemsg = value; }
        }

        /// <summary>
        /// 是否成功 1成功2失败
        /// </summary>
        public int IsSuccess
        {
            // An object that is never assigned reads 0, which is neither of the two listed codes,
            // so an unset result shows as neither success nor failure.
            get { return _issuccess; }
            set { _issuccess = value; }
        }

        #endregion
    }
}
