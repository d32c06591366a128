/*
 * Holds plain data records for the warehouse module's exchanges with outside systems. These cover
 * returned-goods lines, status and result wrappers, a nested request envelope, a supplier price
 * record, a sync log row and a short output record. Every member is a public get/set pair with no
 * validation, so callers may fill any field in any order. Most numeric, flag and time values are
 * kept as strings, which leaves parsing to the code that uses them. ESBReqEntity, I_REQUEST,
 * MESSAGE, REQ_BASEINFO and REQ_ITEM nest into one tree, reached as I_REQUEST.REQ_BASEINFO and
 * I_REQUEST.MESSAGE.REQ_ITEM.
 */
using System;
using BelleRia.Base;

namespace WyglClass.StoreHouse.Model
{
    //--退回单 退货详情--
    public class ECommerceBillReturnDetailEntity
    {  
        /// <summary>
        /// 物资详情Guid
        /// </summary>
        private String _cgIndentProductGUID;
        /// <summary>
        /// Stored as a plain string with no format check, so any text, including null, is accepted;
        /// nothing in this class ties it to the line codes below.
        /// </summary>
        public String cgIndentProductGUID
        {
            get { return _cgIndentProductGUID; }
            set { _cgIndentProductGUID = value; }
        }

        /// <summary>
        /// 物资编号
        /// </summary>
        private String _materialId;
        public String materialId
        {
            get { return _materialId; }
            set { _materialId = value; }
        }

        /// <summary>
        /// 物资名称
        /// </summary>
        private String _materialName;
        public String materialName
        {
            get { return _materialName; }
            set { _materialName = value; }
        }

        /// <summary>
        /// 计量单位
        /// </summary>
        private String _baseUnit;
        public String baseUnit
        {
            get { return _baseUnit; }
            set { _baseUnit = value; }
        }

        /// <summary>
        /// 对应的出库单行号
        /// </summary>
        private String _deliveryOrderLineCode;
        /// <summary>
        /// Line codes are strings, so values such as "10" and "010" count as different keys
        /// wherever they are matched by string equality.
        /// </summary>
        public String deliveryOrderLineCode
        {
            get { return _deliveryOrderLineCode; }
            set { _deliveryOrderLineCode = value; }
        }

        /// <summary>
        /// 退货单行号
        /// </summary>
        private String _reverseOrderLineCode;
        public String reverseOrderLineCode
        {
            get { return _reverseOrderLineCode; }
            set { _reverseOrderLineCode = value; }
        }

        /// <summary>
        /// 退货数量
        /// </summary>
        private String _reverseCount;
        /// <summary>
        /// The returned quantity is text rather than a number, so code that sums or compares
        /// quantities must parse it and decide how to treat null, empty or non-numeric values; the
        /// setter stores whatever it is given.
        /// </summary>
        public String reverseCount
        {
            get { return _reverseCount; }
            set { _reverseCount = value; }
        }
    }

    //--退回单状态--
    public class ECommerceReturnEntity
    {
        
        //- 标记结果 - 
        private bool _success;
        /// <summary>
        /// A plain bool that defaults to false, so an instance whose success was never assigned
        /// reports failure.
        /// </summary>
        public bool success
        {
            get { return _success; }
            set { _success = value; }
        }

        //- 状态编码 - 
        private String _code;
        public String code
        {
            // Unlike success, the getter passes the stored value through PublicFuction.CNullToStr
            // on every read, while the setter keeps the raw value, so what is read back may differ
            // from what was assigned; error below works the same way.
            get { return PublicFuction.CNullToStr(_code); }
            set { _code = value; }
        }

        //- 错误消息 - 
        private String _error;
        public String error
        {
            get { return PublicFuction.CNullToStr(_error); }
            set { _error = value; }
        }
    }

    //--入库单返回结果-- 
    public  class ECommerceBillResult
    {
        /// <summary>
        /// 结果单据
        /// </summary>
        private ECommerceBillEntity _result;
        /// <summary>
        /// Starts null and stays null until assigned, so callers must check it before use;
        /// ECommerceReturnBillResult has the same shape for return bills.
        /// </summary>
        public ECommerceBillEntity result
        {
            get { return _result; }
            set { _result = value; }
        }
    }

    //--退回单返回结果-- 
    public class ECommerceReturnBillResult
    {
        /// <summary>
        /// 结果单据
        /// </summary>
        private ECommerceReturnBillEntity _result;
        public ECommerceReturnBillEntity result
        {
            get { return _result; }
            set { _result = value; }
        }
    }

    //物资系统统一返回结果--
    public  class InBillReturnEntity
    {
        //- 标记结果 -
        private bool _success;
        /// <summary>
        /// success uses an explicit backing field while the other members are auto-properties, and
        /// both kinds behave the same to callers. Unlike ECommerceReturnEntity, no member here goes
        /// through CNullToStr, so unset strings read as null.
        /// </summary>
        public bool success
        {
            get { return _success; }
            set { _success = value; }
        }
        //- 业务主键ID -
        public string business { get; set; }
        //- (单据,合同)编号
        public string businessCode { get; set; }
        //- 数据编码 -
        public string dataCode { get; set; }
        //- 错误消息 -
        public string errorMsg { get; set; }
        //- 电商回传ID -
        public string id { get; set; }
    }

    /// <summary>
    /// 协同办公返回的错误信息实体
    /// </summary>
    public class ESBReqEntity
    {

        /// <summary>
        /// The root of the envelope tree starts null, so reading I_REQUEST.REQ_BASEINFO or
        /// I_REQUEST.MESSAGE.REQ_ITEM on a new instance throws NullReferenceException unless each
        /// level has been set first.
        /// </summary>
        private I_REQUEST _I_REQUEST;

        public I_REQUEST I_REQUEST
        {
            get { return _I_REQUEST; }
            set { _I_REQUEST = value; }
        }
    }
    public class REQ_BASEINFO
    {
        /// <summary>
        /// 发送方标识(SGID发送方全局标识) C
        /// </summary>
        private String _REQ_TRACE_ID;
        /// <summary>
        /// Every header member, including times, retry counts and intervals, is a string, so this
        /// class enforces no range or format.
        /// </summary>
        public String REQ_TRACE_ID
        {
            get { return _REQ_TRACE_ID; }
            set { _REQ_TRACE_ID = value; }
        }
        /// <summary>
        /// 发送时间 C
        /// </summary>
        private String _REQ_SEND_TIME;
        public String REQ_SEND_TIME
        {
            get { return _REQ_SEND_TIME; }
            set { _REQ_SEND_TIME = value; }
        }
        /// <summary>
        /// 请求服务的发送方系统标识 (eKP) C
        /// </summary>
        private String _REQ_SRC_SYS;
        public String REQ_SRC_SYS
        {
            get { return _REQ_SRC_SYS; }
            set { _REQ_SRC_SYS = value; }
        }
        /// <summary>
        /// 目标系统标识 C
        /// </summary>
        private String _REQ_TAR_SYS;
        public String REQ_TAR_SYS
        {
            get { return _REQ_TAR_SYS; }
            set { _REQ_TAR_SYS = value; }
        }
        /// <summary>
        /// 服务名(接入ESB 的服务名) C
        /// </summary>
        private String _REQ_SERVER_NAME;
        public String REQ_SERVER_NAME
        {
            get { return _REQ_SERVER_NAME; }
            set { _REQ_SERVER_NAME = value; }
        }
        /// <summary>
        /// 同步异步标识 C
        /// 1) “0”表示异步消息; 
        ///2) “1”表示同步消息;
        /// </summary>
        private String _REQ_SYN_FLAG;
        public String REQ_SYN_FLAG
        {
            get { return _REQ_SYN_FLAG; }
            set { _REQ_SYN_FLAG = value; }
        }
        /// <summary>
        /// 业务流水号 C
        /// </summary>
        private String _REQ_BSN_ID;
        public String REQ_BSN_ID
        {
            get { return _REQ_BSN_ID; }
            set { _REQ_BSN_ID = value; }
        }
        /// <summary>
        /// 重发次数 C
        /// </summary>
        private String _REQ_RETRY_TIMES;
        /// <summary>
        /// Held as text, so any code that retries must parse it and handle null or non-numeric
        /// values itself.
        /// </summary>
        public String REQ_RETRY_TIMES
        {
            get { return _REQ_RETRY_TIMES; }
            set { _REQ_RETRY_TIMES = value; }
        }
        /// <summary>
        /// 消息重复标识 C
        /// “1”表示不可能重复 “2”表示可能重复
        /// </summary>
        private String _REQ_REPEAT_FLAG;
        public String REQ_REPEAT_FLAG
        {
            get { return _REQ_REPEAT_FLAG; }
            set { _REQ_REPEAT_FLAG = value; }
        }
        /// <summary>
        /// 重发消息的间隔秒
        /// </summary>
        private String _REQ_REPEAT_CYCLE;
        /// <summary>
        /// Despite the seconds in its summary, this is a string with no unit or range check.
        /// </summary>
        public String REQ_REPEAT_CYCLE
        {
            get { return _REQ_REPEAT_CYCLE; }
            set { _REQ_REPEAT_CYCLE = value; }
        }
        /// <summary>
        /// eKP系统的传送文件编码 C
        /// 属性:CF（CERFILE）
        /// </summary>
        private String _BIZTRANSACTIONID;
        public String BIZTRANSACTIONID
        {
            get { return _BIZTRANSACTIONID; }
            set { _BIZTRANSACTIONID = value; }
        }
        /// <summary>
        /// ESB 返回的条数
        /// </summary>
        private String _COUNT;
        /// <summary>
        /// A count held as a string; callers must parse it and cannot assume it matches the number
        /// of items actually present.
        /// </summary>
        public String COUNT
        {
            get { return _COUNT; }
            set { _COUNT = value; }
        }
    }
    /// <summary>
    /// 协同办公返回的错误信息ITEM
    /// </summary>
    public class REQ_ITEM
    {
        /// <summary>
        /// C eKP回调 （业务类别ID）
        /// </summary>
        private String _strBTID;
        /// <summary>
        /// Each member of this item is a string, even where its summary suggests a flag, an ID, a
        /// time or an enumerated value.
        /// </summary>
        public String strBTID
        {
            get { return _strBTID; }
            set { _strBTID = value; }
        }

        /// <summary>
        /// C eKP回调（待办任务ID）
        /// </summary>
        private String _strBOID;
        public String strBOID
        {
            get { return _strBOID; }
            set { _strBOID = value; }
        }

        /// <summary>
        /// B eKP回调（返回执行结果）
        /// </summary>
        private String _bSuccess;
        /// <summary>
        /// Because this is text, calling bool.Parse on it throws for null and for values such as
        /// "1", so it must be compared or parsed deliberately.
        /// </summary>
        public String bSuccess
        {
            get { return _bSuccess; }
            set { _bSuccess = value; }
        }
        /// <summary>
        /// I eKP回调（流程实例)
        /// </summary>
        private String _iProcInstID;
        /// <summary>
        /// The process instance ID is kept as text, so numeric comparison requires parsing first.
        /// </summary>
        public String iProcInstID
        {
            get { return _iProcInstID; }
            set { _iProcInstID = value; }
        }
        /// <summary>
        /// S eKP回调（跳转地址）
        /// </summary>
        private String _procURL;
        public String procURL
        {
            get { return _procURL; }
            set { _procURL = value; }
        }

        /// <summary>
        /// S eKP回调（返回结果消息）
        /// </summary>
        private String _strMessage;
        public String strMessage
        {
            get { return _strMessage; }
            set { _strMessage = value; }
        }

        /// <summary>
        /// S ekP回调（下一步节点名称）
        /// </summary>
        private String _strStepName;
        public String strStepName
        {
            get { return _strStepName; }
            set { _strStepName = value; }
        }
        /// <summary>
        /// S ekP回调（下一步节点处理人账号）
        /// </summary>
        private String _strApproverId;
        public String strApproverId
        {
            get { return _strApproverId; }
            set { _strApproverId = value; }
        }

        /// <summary>
        /// C ekP回调（操作类型）
        /// </summary>
        private String _eAction;
        public String eAction
        {
            get { return _eAction; }
            set { _eAction = value; }
        }
        /// <summary>
        /// S ekP回调（意见）
        /// </summary>
        private String _strComment;
        public String strComment
        {
            get { return _strComment; }
            set { _strComment = value; }
        }
        /// <summary>
        /// C ekP回调（操作时间）
        /// </summary>
        private String _dtTime;
        /// <summary>
        /// The operation time is a string with no format enforced here, so converting it to
        /// DateTime can fail on unexpected text.
        /// </summary>
        public String dtTime
        {
            get { return _dtTime; }
            set { _dtTime = value; }
        }

        /// <summary>
        /// C ekP回调（流程执行结果）
        /// </summary>
        private String _eProcessInstanceResult;
        public String eProcessInstanceResult
        {
            get { return _eProcessInstanceResult; }
            set { _eProcessInstanceResult = value; }
        }
    }
    /// <summary>
    /// 协同办公返回的错误信息MESSAGE
    /// </summary>
    public class MESSAGE
    {
        /// <summary>
        /// Holds a single REQ_ITEM rather than a collection, so one message carries at most one
        /// item.
        /// </summary>
        private REQ_ITEM _REQ_ITEM;
        public REQ_ITEM REQ_ITEM
        {
            get { return _REQ_ITEM; }
            set { _REQ_ITEM = value; }
        }
    }
    /// <summary>
    /// 协同办公返回的错误信息I_REQUEST
    /// </summary>
    public class I_REQUEST
    {
        /// <summary>
        /// The header and the message are independent properties, so either can be null while the
        /// other is set.
        /// </summary>
        private REQ_BASEINFO _REQ_BASEINFO;
        public REQ_BASEINFO REQ_BASEINFO
        {
            get { return _REQ_BASEINFO; }
            set { _REQ_BASEINFO = value; }
        }

        private MESSAGE _MESSAGE;
        public MESSAGE MESSAGE
        {
            get { return _MESSAGE; }
            set { _MESSAGE = value; }
        }
    }

    /// <summary>
    /// ExpiryDate is nullable, so a record may carry no expiry. PurveyID and Price are value types
    /// that read 0 when unset, which cannot be told apart from a real zero.
    /// </summary>
    public class MaterialPurveyCompanyDto
    {
        /// <summary>
        /// 厂家ID
        /// </summary>
        public int PurveyID { get; set; }
        /// <summary>
        /// 失效日期
        /// </summary>
        public DateTime? ExpiryDate { get; set; }
        /// <summary>
        /// 价格
        /// </summary>
        public decimal Price { get; set; }
    }

    /// <summary>
    /// 移动入库同步NC日志
    /// </summary>
    public class SH_NCSyncLog
    {
        
        /// <summary>
        /// IDs here are long, while BillDetailIDs is a single string, so any several detail IDs
        /// written to it share one text value whose separator depends on the writer.
        /// </summary>
        public long BillID { get; set; }

        public String BillDetailIDs { get; set; }

        public String BillNo { get; set; }

        public long StoreHouseID { get; set; }

        public String PushBillNo { get; set; }

        public int BillType { get; set; }

        public String BillTypeName { get; set; }

        public String URL { get; set; }

        /// <summary>
        /// XMLData and ReturnData keep whole payloads as strings, with no length limit applied in
        /// this class.
        /// </summary>
        public String XMLData { get; set; }

        public String ReturnData { get; set; }

        public String ReturnMessage { get; set; }

        public String ReturnErrorCode { get; set; }

        /// <summary>
        /// IsSuccess and IsAutoSyncNc are ints rather than bools, so any integer is accepted and
        /// both read 0 when unassigned.
        /// </summary>
        public int IsSuccess { get; set; }

        public int IsAutoSyncNc { get; set; }

        public long CreateUserID { get; set; }

        /// <summary>
        /// A non-nullable DateTime, so an unassigned value reads as DateTime.MinValue instead of
        /// null.
        /// </summary>
        public DateTime CreateTime { get; set; }

        public String NCBillNo { get; set; }
    }

    /// <summary>
    /// All three members are strings that start null; nothing in this class links SuccessCode,
    /// ErrCode and Message, so the caller decides which one signals the outcome.
    /// </summary>
    public class NCOutput
    {

        /// <summary>
        /// 错误代码
        /// </summary>	
        public String SuccessCode { get; set; }

        /// <summary>
        /// 描述
        /// </summary>	
        public String ErrCode { get; set; }

        /// <summary>
        /// 描述
        /// </summary>	
        public String Message { get; set; }
    }
}
