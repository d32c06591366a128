using System.Collections.Generic;
using BelleRia;
using System.Data.SqlClient;
namespace WyglClass.Charge
{
    /// <summary>
    /// Result of resending the verification code for an authorisation; ReturnCode "0000" means
    /// success, and ErrorMessage is only meaningful otherwise.
    /// </summary>
    public class AuthResendEntityRet
    {
        /// <summary>
        /// 返回代码成功0000，失败其他代码
        /// </summary>
        public string ReturnCode { get; set; }
        /// <summary>
        /// 失败原因
        /// </summary>
        public string ErrorMessage { get; set; }
        /// <summary>
        /// 交易类型
        /// </summary>
        public string TrxType { get; set; }
        /// <summary>
        /// 订单号
        /// </summary>
        public string OrderNo { get; set; }
        /// <summary>
        /// 卡号
        /// </summary>
        public string CardNo { get; set; }
    }
    public class AuthApplyICBCEntityRet
    {
        /// <summary>
        /// The property name matches its type name, so the JSON key and the class share the same
        /// lowercase spelling; renaming either breaks deserialization of the bank reply.
        /// </summary>
        public response_biz_content response_biz_content { get; set; }
        /// <summary>
        /// Signature over the response content as returned by the bank; kept as a raw string so it
        /// can be checked against the exact text received.
        /// </summary>
        public string sign { get; set; }
    }
    /// <summary>
    /// Lowercase snake_case names mirror the JSON keys of the bank response; renaming a property
    /// changes which key it binds to.
    /// </summary>
    public class response_biz_content
    {
        /// <summary>
        /// Holds the bank's own result code, which is separate from the four-character success code
        /// used by the other result classes in this file.
        /// </summary>
        public string return_code { get; set; }
        public string return_msg { get; set; }
        public string msg_id { get; set; }
        public string send_no { get; set; }
    }
    /// <summary>
    /// Request to resend the verification code; OrderNo should match the order used when the
    /// authorisation was applied for.
    /// </summary>
    public class AuthResendEntity
    {
        /// <summary>
        /// 订单号
        /// </summary>
        public string OrderNo { get; set; }
        /// <summary>
        /// 卡号
        /// </summary>
        public string CardNo { get; set; }
    }
    /// <summary>
    /// Result of confirming an authorisation with a verification code; on success AgentSignNo
    /// carries the agreement number used for later debits.
    /// </summary>
    public class AuthConfirmEntityRet
    {
        /// <summary>
        /// 返回代码成功0000，失败其他代码
        /// </summary>
        public string ReturnCode { get; set; }
        /// <summary>
        /// 失败原因
        /// </summary>
        public string ErrorMessage { get; set; }
        /// <summary>
        /// 交易类型
        /// </summary>
        public string TrxType { get; set; }
        /// <summary>
        /// 订单号
        /// </summary>
        public string OrderNo { get; set; }
        /// <summary>
        /// 协议编号
        /// </summary>
        public string AgentSignNo { get; set; }
        /// <summary>
        /// 代扣单位
        /// </summary>
        public string WithholdingUnit { get; set; }
    }
    /// <summary>
    /// Query by main account, project name and order number for the state of an existing
    /// authorisation.
    /// </summary>
    public class AuthQueryInfoEntity
    {
        /// <summary>
        /// 主账号
        /// </summary>
        public string TrdPCt_AccNo { get; set; }
        /// <summary>
        /// 项目名称
        /// </summary>
        public string Entrst_Prj_Nm { get; set; }
        /// <summary>
        /// 订单号
        /// </summary>
        public string OrderNo { get; set; }
    }
    /// <summary>
    /// Inherits ReturnCode, ErrorMessage, TrxType, OrderNo, AgentSignNo and WithholdingUnit, so a
    /// query result can be handled wherever a confirm result is expected.
    /// </summary>
    public class AuthQueryInfoRet : AuthConfirmEntityRet
    {
        /// <summary>
        /// 代扣单位名称
        /// </summary>
        public string WithholdingUnitName { get; set; }
        /// <summary>
        /// 状态代码
        /// </summary>
        public string SRP_AR_StCd { get; set; }
    }
    /// <summary>
    /// Second step of authorisation: the OrderNo from the apply step plus the code the cardholder
    /// received.
    /// </summary>
    public class AuthConfirmEntity
    {
        /// <summary>
        /// 订单号
        /// </summary>
        public string OrderNo { get; set; }
        /// <summary>
        /// 验证码
        /// </summary>
        public string VerifyCode { get; set; }
    }
    /// <summary>
    /// Result of the apply step; a "0000" ReturnCode means the bank accepted the request and a
    /// confirm step with the same OrderNo can follow.
    /// </summary>
    public class AuthApplyEntityRet
    {
        /// <summary>
        /// 返回代码 ，成功为0000
        /// </summary>
        public string ReturnCode { get; set; }
        /// <summary>
        /// 失败原因
        /// </summary>
        public string ErrorMessage { get; set; }
        /// <summary>
        /// 交易类型
        /// </summary>
        public string TrxType { get; set; }
        /// <summary>
        /// 订单号
        /// </summary>
        public string OrderNo { get; set; }
        /// <summary>
        /// 协议编号
        /// </summary>
        public string AgentSignNo { get; set; }
    }
    /// <summary>
    /// All values are strings, including dates, times and type codes, so format and padding must
    /// match what the bank expects; nothing here validates them.
    /// </summary>
    public class AuthApplyEntity
    {
        /// <summary>
        /// 房号
        /// </summary>
        public string HouseID { get; set; }
        /// <summary>
        /// 订单日期
        /// </summary>
        public string OrderDate { get; set; }
        /// <summary>
        /// 订单时间
        /// </summary>
        public string OrderTime { get; set; }
        /// <summary>
        /// 客户流水号
        /// </summary>
        public string MerCustomNo { get; set; }
        /// <summary>
        /// 协议编号
        /// </summary>
        public string AgentSignNo { get; set; }
        /// <summary>
        /// 卡号/账号
        /// </summary>
        public string CardNo { get; set; }
        /// <summary>
        /// 卡/账户类型
        /// 信用卡和存折为1,借记卡为2,企业账户为3,同行账户为4
        /// </summary>
        public string CardType { get; set; }
        /// <summary>
        /// 手机号
        /// </summary>
        public string MobileNo { get; set; }
        /// <summary>
        /// 有效期
        /// </summary>
        public string InvaidDate { get; set; }
        /// <summary>
        /// 签约标识
        /// </summary>
        public string IsSign { get; set; }
        /// <summary>
        /// 账户姓名
        /// </summary>
        public string AccName { get; set; }
        /// <summary>
        /// 证件号
        /// </summary>
        public string CertificateNo { get; set; }
        /// <summary>
        /// 证件类型
        /// </summary>
        public string CertificateType { get; set; }
        /// <summary>
        /// 信用卡有效期
        /// </summary>
        public string CardDueDate { get; set; }
        /// <summary>
        /// 卡效验号
        /// 信用卡必输
        /// </summary>
        public string CVV2 { get; set; }
        /// <summary>
        /// 签约类型
        /// 为4代表谈判网银 
        /// </summary>
        public string SignType { get; set; }
        /// <summary>
        /// 民生行号
        /// </summary>
        public string BankNo { get; set; }
        /// <summary>
        /// 计费行号
        /// </summary>
        public string CalcBankNo { get; set; }
        /// <summary>
        /// 银行ID代码
        /// 0500海康中心 
        /// 0501海康县区 
        /// 0502新余分行 
        /// 0503吉安分行 
        /// 0504宜春分行 
        /// 0505鹰潭分行 
        /// 0506萍乡分行 
        /// 0507赣州分行 
        /// 0508九江分行 
        /// 0509景德镇分行 
        /// 0510上饶分行 
        /// 0511抚州分行 
        /// 正式环境
        /// </summary>
        public string BankID { get; set; }
    }
    /// <summary>
    /// One row of a batch debit; money is decimal so that summing rows matches
    /// TrustPayEntity.totalmoney without rounding drift.
    /// </summary>
    public class BatchTrustPayDetailEntity
    {
        /// <summary>
        /// 合同编号
        /// </summary>
        public string contractno { get; set; }
        /// <summary>
        /// 客户账户名称
        /// </summary>
        public string custaccname { get; set; }
        /// <summary>
        /// 客户账户
        /// </summary>
        public string custaccno { get; set; }
        /// <summary>
        /// 客户账户银行名称
        /// </summary>
        public string custbankno { get; set; }
        /// <summary>
        /// 流水号
        /// </summary>
        public int lstno { get; set; }
        /// <summary>
        /// 金额
        /// </summary>
        public decimal money { get; set; }
        /// <summary>
        /// The fields from here on carry no bank-side descriptions and link the row back to the
        /// house, charge item and remittance it debits.
        /// </summary>
        public long RemittingID { get; set; }
        public long HouseID { get; set; }
        public string CertificateNo { get; set; }
        public long ChargeItemID { get; set; }
        public string CalcDate { get; set; }
        public string RemittingBankDate { get; set; }
    }
    /// <summary>
    /// Header of a batch debit; totalmoney and totalnum are expected to equal the sum of money and
    /// the count of the detail rows.
    /// </summary>
    public class TrustPayEntity
    {
        /// <summary>
        /// 银行代号
        /// </summary>
        public string bankno { get; set; }
        /// <summary>
        /// 批次号
        /// </summary>
        public string batno { get; set; }
        /// <summary>
        /// 企业编号
        /// </summary>
        public string corpno { get; set; }
        /// <summary>
        /// 提交日期
        /// </summary>
        public string subdate { get; set; }
        /// <summary>
        /// 收费项目
        /// </summary>
        public string feeitem { get; set; }
        /// <summary>
        /// 总金额
        /// </summary>
        public decimal totalmoney { get; set; }
        /// <summary>
        /// 总笔数
        /// </summary>
        public int totalnum { get; set; }
    }
    #region  批量扣款已经繳費用明細查詢，返回实体类
    /// <summary>
    /// PaidDate is passed as a string, so its format is set by the receiving service rather than by
    /// a date type.
    /// </summary>
    public class ChargePaidCCBRequest
    {
        public string PaidDate { get; set; }
    }

    /// <summary>
    /// 返回参数
    /// </summary>
    public class ChargePaidCCBRet
    {
        /// <summary>
        /// Result code and message for the whole query; chargePaidCCB may be null or empty when
        /// nothing was paid on the date.
        /// </summary>
        public string retCode { get; set; }
        public string retMsg { get; set; }
        public List<ChargePaidCCB> chargePaidCCB { get; set; }
    }
    public class ChargePaidCCB
    {
        public string OrderNo { get; set; }
        public string PayType { get; set; }
        /// <summary>
        /// Amounts here are strings, unlike the decimal amounts in the batch classes, and need
        /// parsing before any arithmetic.
        /// </summary>
        public string PayAmount { get; set; }
        public string SendOrderNo { get; set; }
        public string ThirdOrderNo { get; set; }
        public string OrderDate { get; set; }
        public string OrderTime { get; set; }
        public string OrderStatus { get; set; }
        public string CommunityId { get; set; }
        public string CommunityName { get; set; }
        public string CompanyId { get; set; }
        public string CompanyName { get; set; }
        public string AreaId { get; set; }
        public string AreaName { get; set; }
        public string CustomerName { get; set; }
        public string CustomerMobile { get; set; }
        public string HouseId { get; set; }
        public string HouseName { get; set; }
        public string PayPosNo { get; set; }
        public string SubDBConfigID { get; set; }
        /// <summary>
        /// Billed items settled by this order; one order can cover several charge details.
        /// </summary>
        public List<GoodsInfoList> GoodsInfoList { get; set; }
    }
    public class GoodsInfoList
    {
        /// <summary>
        /// Amounts are strings here too; ChargeAmount, DiscountAmount and BillAmount must be parsed
        /// before they can be compared or summed.
        /// </summary>
        public string ChargeDetailID { get; set; }
        public string ChargeAmount { get; set; }
        public string DiscountAmount { get; set; }
        public string NCBillNo { get; set; }
        public string GoodsNo { get; set; }
        public string GoodsName { get; set; }
        public string BillAmount { get; set; }
        public string BillDate { get; set; }
        public string NCStatus { get; set; }
        public string VoucherDate { get; set; }
    }
    #endregion
}
