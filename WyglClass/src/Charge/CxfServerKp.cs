/*
 * Plain data holders for an invoicing request. CxfServerKpOrder pairs a channel identity string
 * with one CxfServerKpOrderSync, which carries buyer, seller and invoice fields plus a list of
 * CxfServerKpDetail lines. Every property just reads or writes its private field, with no
 * validation, defaulting or conversion, so any field left unset stays null. Codes, flags and dates
 * are all held as strings, and their format is whatever the caller puts in.
 */
using System.Collections.Generic;


namespace WyglClass.Charge
{
    #region 开票订单
    /// <summary>
    /// Top-level wrapper. The order starts null, so the caller must assign it before anything reads
    /// its fields.
    /// </summary>
    public class CxfServerKpOrder
    {
        //渠道识别码
        private string _identity;

        public string identity
        {
            get { return _identity; }
            set { _identity = value; }
        }
        //销售清单
        private CxfServerKpOrderSync _order;

        public CxfServerKpOrderSync order
        {
            get { return _order; }
            set { _order = value; }
        }

        
    }

    //销售清单
    public class CxfServerKpOrderSync
    {

        //购买方名称
        private string _buyername;

        public string buyername
        {
            get { return _buyername; }
            set { _buyername = value; }
        }


        //购买方纳税人识别号
        private string _taxnum;

        public string taxnum
        {
            get { return _taxnum; }
            set { _taxnum = value; }
        }

        //购买方电话
        private string _phone;

        public string phone
        {
            get { return _phone; }
            set { _phone = value; }
        }


        //购买方地址
        private string _address;

        public string address
        {
            get { return _address; }
            set { _address = value; }
        }


        //购买方银行账户
        private string _account;

        public string account
        {
            get { return _account; }
            set { _account = value; }
        }


        //订单编号
        private string _orderno;

        public string orderno
        {
            get { return _orderno; }
            set { _orderno = value; }
        }


        //开票时间
        private string _invoicedate;

        public string invoicedate
        {
            get { return _invoicedate; }
            set { _invoicedate = value; }
        }


        //开票员
        private string _clerk;

        public string clerk
        {
            get { return _clerk; }
            set { _clerk = value; }
        }


        //销售方银行账户
        private string _saleaccount;

        /// <summary>
        /// The seller-side fields below mirror the buyer fields above, using the sale prefix.
        /// </summary>
        public string saleaccount
        {
            get { return _saleaccount; }
            set { _saleaccount = value; }
        }


        //销售方电话
        private string _salephone;

        public string salephone
        {
            get { return _salephone; }
            set { _salephone = value; }
        }


        //销售方地址
        private string _saleaddress;

        public string saleaddress
        {
            get { return _saleaddress; }
            set { _saleaddress = value; }
        }


        //销售方纳税人识别号
        private string _saletaxnum;

        public string saletaxnum
        {
            get { return _saletaxnum; }
            set { _saletaxnum = value; }
        }


        //开票类型（默认为0）
        //0-蓝字发票
        //1-蓝字红冲发票
        //2-蓝字发票补单
        //3-红字发票
        private string _kptype;

        /// <summary>
        /// The default of 0 named above is not applied here, so an unset kptype is null rather than
        /// "0". The value must be set as text such as "1", and nothing here checks that it falls in
        /// the range 0 to 3.
        /// </summary>
        public string kptype
        {
            get { return _kptype; }
            set { _kptype = value; }
        }


        //发票备注
        private string _message;

        public string message
        {
            get { return _message; }
            set { _message = value; }
        }


        //收款人
        private string _payee;

        public string payee
        {
            get { return _payee; }
            set { _payee = value; }
        }


        //复核人
        private string _checker;

        public string checker
        {
            get { return _checker; }
            set { _checker = value; }
        }


        //发票代码（红冲发票、作废、打印等使用时必须）
        private string _fpdm;

        /// <summary>
        /// The setter does not enforce this requirement, so a caller building a reversal, void or
        /// print request has to fill both fpdm and fphm itself.
        /// </summary>
        public string fpdm
        {
            get { return _fpdm; }
            set { _fpdm = value; }
        }


        //发票号码（红冲发票、作废、打印等使用时必须）
        private string _fphm;

        public string fphm
        {
            get { return _fphm; }
            set { _fphm = value; }
        }



        //后续投送方式
        //0-微信/支付宝
        //1-电子邮件
        //2-手机短信
        //多种类型后续投送方式，支持组合如1,2，保存一份对象仅需要2种方式
        private string _tsfs;

        /// <summary>
        /// Combined delivery methods are written as one comma-separated string, for example "1,2"
        /// for email plus SMS. The string is stored as given and is never split or checked here.
        /// </summary>
        public string tsfs
        {
            get { return _tsfs; }
            set { _tsfs = value; }
        }


        //电子邮件
        private string _email;

        public string email
        {
            get { return _email; }
            set { _email = value; }
        }


        //清单标志
        private string _qdbz;

        public string qdbz
        {
            get { return _qdbz; }
            set { _qdbz = value; }
        }


        //清单项目名称（qdbz为1时必须）
        private string _qdxmmc;

        /// <summary>
        /// This field and qdbz have independent setters, so the rule that qdxmmc is needed when
        /// qdbz is 1 is left to the caller.
        /// </summary>
        public string qdxmmc
        {
            get { return _qdxmmc; }
            set { _qdxmmc = value; }
        }

        

        //购买方电话
        private string _telephone;

        /// <summary>
        /// This is a second buyer phone field alongside phone. The two are stored separately, and
        /// setting one does not set the other.
        /// </summary>
        public string telephone
        {
            get { return _telephone; }
            set { _telephone = value; }
        }


        //代开标志（0为自开，1为代开）
        private string _dkbz;

        public string dkbz
        {
            get { return _dkbz; }
            set { _dkbz = value; }
        }


        //销售方部门
        private string _deptid;

        public string deptid
        {
            get { return _deptid; }
            set { _deptid = value; }
        }


        //开票员ID
        private string _clerkid;

        public string clerkid
        {
            get { return _clerkid; }
            set { _clerkid = value; }
        }

        //销售清单明细
        private List<CxfServerKpDetail> _detail;

        /// <summary>
        /// The list reference is stored as passed, so later changes to the caller's list show
        /// through this property. It stays null until it is assigned.
        /// </summary>
        public List<CxfServerKpDetail> detail
        {
            get { return _detail; }
            set { _detail = value; }
        }




    }



    #endregion




}
