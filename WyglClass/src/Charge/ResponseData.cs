/*
 * Response shapes returned after pushing bills. Success flags are Y/N strings rather than bools,
 * and each response carries an error text and a list of per-bill results.
 */
using System.Collections.Generic;

namespace WyglClass.Charge
{
    public class ResponseData //返回发送成功的批次号
    {
        public string pk_org { get; set; }//NC系统的组织编码(sysCode)
        public string errinfo { get; set; }//异常信息
        /// <summary>
        /// issuccessful concerns write-back of the receipt bill, separate from issuccess for the
        /// push itself.
        /// </summary>
        public string issuccessful { get; set; }//是否收款单回写成功(Y/N)
        public string issuccess { get; set; }//推送是否成功 （Y/N），Y成功，N失败
        public List<DetailData> data { get; set; }//结果主体

    }

    public class ResultGatherbillPk//接口响应结果
    {
        public string issuccess { get; set; }//推送是否成功
        public string errinfo { get; set; }//提示信息
        /// <summary>
        /// One entry per bill, each holding only the bill's primary key.
        /// </summary>
        public List<ResultGatherbillPkData> data { get; set; }//主键信息
    }

    public class ResultGatherbillPkData
    {
        public string pk { get; set; }//收款单主键
    }

    public class DetailData
    {
        /// <summary>
        /// Per its comment, code holds the external receipt number, the same kind of value sent as
        /// receiveid.
        /// </summary>
        public string code { get; set; }//外部收款单号
        public string name { get; set; }//收款单号
        public string pk { get; set; }//收款单主键
        public string org_code { get; set; }//缴款组织编码
        public string org_name { get; set; }//组织名称
    }
}
