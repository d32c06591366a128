namespace WyglClass.Charge
{
#if PUSH_RECEIPT_DETAIL_SHORT // the fuller copy of PushReceiptDetailList (with costtype, HLBBHL) is in ____-__.cs
    /// <summary>
    /// Holds one receipt detail line for the push. Every field is a plain string, including amounts
    /// and the tax rate, so nothing here parses, rounds or checks values. Callers must supply text
    /// already in the form the receiving side expects. Any field never set stays null.
    /// </summary>
    public class PushReceiptDetailList
    {

        // 经营主体对应项目分区     
        private string _projectManagementRegional;
        public string projectManagementRegional
        {
            get { return _projectManagementRegional; }
            set { _projectManagementRegional = value; }
        }

        //项目名称
        private string _projectName;
        public string projectName
        {
            get { return _projectName; }
            set { _projectName = value; }
        }

        // 客商类型     
        private string _kxlb;
        public string kxlb
        {
            get { return _kxlb; }
            set { _kxlb = value; }
        }

        // 费用项目 
        private string _chargeProject;
        public string chargeProject
        {
            get { return _chargeProject; }
            set { _chargeProject = value; }
        }

        // 结算方式/收支项目
        private string _settlementMethod;
        public string settlementMethod
        {
            get { return _settlementMethod; }
            set { _settlementMethod = value; }
        }

        //单方原币金额
        private string _dfybje;
        /// <summary>
        /// The original-currency and local-currency amounts are stored independently. This class
        /// does not keep the pair, or the taxed and untaxed pair, consistent with each other or
        /// with the tax rate.
        /// </summary>
        public string dfybje
        {
            get { return _dfybje; }
            set { _dfybje = value; }
        }

        //单方本币金额
        private string _dfbbje;
        public string dfbbje
        {
            get { return _dfbbje; }
            set { _dfbbje = value; }
        }

        private string _bbhl;
        public string bbhl
        {
            get { return _bbhl; }
            set { _bbhl = value; }
        }
        // 币种名称
        private string _currencyName;
        public string currencyName
        {
            get { return _currencyName; }
            set { _currencyName = value; }
        }

        //单方原币未税金额
        private string _dfybwsje;
        public string dfybwsje
        {
            get { return _dfybwsje; }
            set { _dfybwsje = value; }
        }

        //金额本币未税金额
        private string _dfbbwsje;
        public string dfbbwsje
        {
            get { return _dfbbwsje; }
            set { _dfbbwsje = value; }
        }


        // 税率
        private string _taxRate;
        /// <summary>
        /// Stored as text, so a rate and a percentage form are both accepted unchanged; the format
        /// must be agreed by whoever fills and reads it.
        /// </summary>
        public string taxRate
        {
            get { return _taxRate; }
            set { _taxRate = value; }
        }

        //收款银行账户
        private string _accnum;
        public string accnum
        {
            get { return _accnum; }
            set { _accnum = value; }
        }

        //是否推送到NC
        private string _sendNc;
        /// <summary>
        /// This flag is a string, not a bool. Any text is accepted, and an unset value is null, so
        /// checks must compare against the exact agreed text.
        /// </summary>
        public string sendNc
        {
            get { return _sendNc; }
            set { _sendNc = value; }
        }

        //交易类型
        private string _transactionType;
        public string transactionType
        {
            get { return _transactionType; }
            set { _transactionType = value; }
        }
        //交易对象
        private string _transactionObject;
        public string transactionObject
        {
            get { return _transactionObject; }
            set { _transactionObject = value; }
        }

        private string _zy;
        public string zy
        {
            get { return _zy; }
            set { _zy = value; }
        }
    }

#endif
    /// <summary>
    /// Reply to a receivable push. All members are strings and default to null, so a field absent
    /// from the reply reads as null rather than empty.
    /// </summary>
    public class PushReceivableReturn
    {
        // 单据ID
        private string _billId;
        public string billId
        {
            get { return _billId; }
            set { _billId = value; }
        }

        // 单据编码
        private string _billNo;
        public string billNo
        {
            get { return _billNo; }
            set { _billNo = value; }
        }

        // 来源系统单据编码
        private string _businessSystemNo;
        public string businessSystemNo
        {
            get { return _businessSystemNo; }
            set { _businessSystemNo = value; }
        }

        // 对应单据池子的ID
        private string _docPoolBillId;
        public string docPoolBillId
        {
            get { return _docPoolBillId; }
            set { _docPoolBillId = value; }
        }


        // 对应单据池子的编码
        private string _docPoolBillNo;
        public string docPoolBillNo
        {
            get { return _docPoolBillNo; }
            set { _docPoolBillNo = value; }
        }

        // NC应收单类型
        private string _ncBillType;
        public string ncBillType
        {
            get { return _ncBillType; }
            set { _ncBillType = value; }
        }

        // 返回消息类型 
        private string _messageType;
        /// <summary>
        /// The message type is kept as received and never interpreted here. Deciding success or
        /// failure, and whether the error fields apply, is left to the caller.
        /// </summary>
        public string messageType
        {
            get { return _messageType; }
            set { _messageType = value; }
        }

        // 错误信息
        private string _errorInfo;
        public string errorInfo
        {
            get { return _errorInfo; }
            set { _errorInfo = value; }
        }

        // 错误详细信息
        private string _errorDetailInfos;
        public string errorDetailInfos
        {
            get { return _errorDetailInfos; }
            set { _errorDetailInfos = value; }
        }


    }

    /// <summary>
    /// Reply to a push call. The success flag is a string, not a bool, so a test for success must
    /// match its exact text and handle null when the reply leaves it out.
    /// </summary>
    public class PushNCLSReturn
    {
        private string _success;
        public string success
        {
            get { return _success; }
            set { _success = value; }
        }

        private string _errcode;
        public string errcode
        {
            get { return _errcode; }
            set { _errcode = value; }
        }

        private string _message;
        public string message
        {
            get { return _message; }
            set { _message = value; }
        }

        private string _Delete;
        public string Delete
        {
            get { return _Delete; }
            set { _Delete = value; }
        }
    }

}
