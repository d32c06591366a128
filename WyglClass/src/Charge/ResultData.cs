/*
 * Response to a bill push. Successful and failed records share ResultSuccess, so a failed record
 * carries errorinfo next to its key and batch number.
 */
using System.Collections.Generic;

namespace WyglClass.Charge
{
    public class ResultData//推单接口响应数据
    {
        /// <summary>
        /// The outcome is the string true or false, not a bool.
        /// </summary>
        public string result { get; set; }//成功true || 失败false
        public List<ResultSuccess> success { get; set; }//推送成功的记录
        public List<ResultSuccess> fail { get; set; }//推送失败的记录
    }

    public class ResultSuccess//推送成功的记录
    {
        public string pk { get; set; }//收款单主键
        public string batchno { get; set; }//回执批次号
        public string errorinfo { get; set; }//错误信息
    }
}
