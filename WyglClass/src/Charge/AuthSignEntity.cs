/*
 * Holds one authorization-signing record as twelve plain get/set properties, each backed by its
 * own private field with no validation, so whatever a caller assigns, including null or empty
 * strings, is stored and returned unchanged.
 */
namespace WyglClass.Charge
{

    /// <summary>
    /// A new instance starts with every string property null and both integer properties zero, so
    /// code reading a freshly built entity sees those defaults until each setter has run.
    /// </summary>
    public class AuthSignEntity
    {
        private string _HouseID;
        /// <summary>
        /// 房号
        /// </summary>
        public string HouseID
        {
            get { return _HouseID; }
            set { _HouseID = value; }
        }

        private string _CustomerID;
        /// <summary>
        /// 客户ID
        /// </summary>
        public string CustomerID
        {
            get { return _CustomerID; }
            set { _CustomerID = value; }
        }

        private string _BankValue;
        /// <summary>
        /// 银行编码
        /// </summary>
        public string BankValue
        {
            get { return _BankValue; }
            set { _BankValue = value; }
        }

        private string _SignType;
        /// <summary>
        /// 授权方式
        /// </summary>
        public string SignType
        {
            get { return _SignType; }
            set { _SignType = value; }
        }

        private string _AccName;
        /// <summary>
        /// 银行账户
        /// </summary>
        public string AccName
        {
            get { return _AccName; }
            set { _AccName = value; }
        }

        /// <summary>
        /// Kept as an int rather than a bool, so the setter accepts any integer; the code here
        /// gives no meaning to values other than the zero default.
        /// </summary>
        private int _IsSign;
        /// <summary>
        /// 是否已签约
        /// </summary>
        public int IsSign
        {
            get { return _IsSign; }
            set { _IsSign = value; }
        }

        /// <summary>
        /// Card, identity and mobile numbers are stored as strings, so leading zeros and any
        /// separators are kept exactly as supplied rather than lost to numeric conversion.
        /// </summary>
        private string _CardNo;
        /// <summary>
        /// 信用卡号
        /// </summary>
        public string CardNo
        {
            get { return _CardNo; }
            set { _CardNo = value; }
        }

        private string _IDCode;
        /// <summary>
        /// 身份证号码
        /// </summary>
        public string IDCode
        {
            get { return _IDCode; }
            set { _IDCode = value; }
        }

        private string _MobileNo;
        /// <summary>
        /// 手机号码
        /// </summary>
        public string MobileNo
        {
            get { return _MobileNo; }
            set { _MobileNo = value; }
        }

        /// <summary>
        /// The two signing numbers live in separate fields, so setting one leaves the other
        /// untouched and both can be present at once.
        /// </summary>
        private string _AgentSignNo;
        /// <summary>
        /// 代扣签约号
        /// </summary>
        public string AgentSignNo
        {
            get { return _AgentSignNo; }
            set { _AgentSignNo = value; }
        }

        private string _PaySignNo;
        /// <summary>
        /// 支付签约号
        /// </summary>
        public string PaySignNo
        {
            get { return _PaySignNo; }
            set { _PaySignNo = value; }
        }

        /// <summary>
        /// Like IsSign, an int flag that reads zero until assigned and accepts any integer.
        /// </summary>
        private int _IsFirst;
        /// <summary>
        /// 是否第一次支付
        /// </summary>
        public int IsFirst
        {
            get { return _IsFirst; }
            set { _IsFirst = value; }
        }
    }
}
