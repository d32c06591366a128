using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;
using System.Drawing.Printing;
using System.Web;
using System.Web.Script.Serialization;
using System.Xml.Serialization;

namespace WyglClass.Charge
{
    /// <summary>
    /// SZ爱信诺发票开票结果类
    /// </summary>
    public class SzAisinoDzfpResult
    {
        /// <summary>
        /// 状态码的描述
        /// </summary>
        private string _RETURNMSG;
        /// <summary>
        /// 状态码的描述
        /// </summary>
        public string RETURNMSG
        {
            get { return _RETURNMSG; }
            set { _RETURNMSG = value; }
        }
        /// <summary>
        /// 返回码 成功000000
        /// </summary>
        private string _RETURNCODE;
        /// <summary>
        /// 返回码 成功000000
        /// </summary>
        public string RETURNCODE
        {
            // Kept as text so the leading zeros of the success code survive; compare it as a
            // string, since parsing it to a number would turn it into 0.
            get { return _RETURNCODE; }
            set { _RETURNCODE = value; }
        }
        /// <summary>
        /// 水单号
        /// </summary>
        private string _GJC1;
        /// <summary>
        /// 水单号
        /// </summary>
        public string GJC1
        {
            // Shares its name and meaning with GJC1 in SzAisinoDzfpQQz, so a result can be matched
            // to its confirmation request by this value.
            get { return _GJC1; }
            set { _GJC1 = value; }
        }
        /// <summary>
        /// 保留字段
        /// </summary>
        private string _GJC2;
        /// <summary>
        /// 保留字段
        /// </summary>
        public string GJC2
        {
            get { return _GJC2; }
            set { _GJC2 = value; }
        }
        /// <summary>
        /// 电子发票号码
        /// </summary>
        private string _FPHM;
        /// <summary>
        /// 电子发票号码
        /// </summary>
        public string FPHM
        {
            get { return _FPHM; }
            set { _FPHM = value; }
        }
        /// <summary>
        /// 电子发票代码
        /// </summary>
        private string _FPDM;
        /// <summary>
        /// 电子发票代码
        /// </summary>
        public string FPDM
        {
            get { return _FPDM; }
            set { _FPDM = value; }
        }
        /// <summary>
        /// 发票金额
        /// </summary>
        private string _FPJE;
        /// <summary>
        /// 发票金额
        /// </summary>
        public string FPJE
        {
            // The amount stays text exactly as set, with no parsing or range check here, so
            // callers convert it themselves and must cope with null or empty.
            get { return _FPJE; }
            set { _FPJE = value; }
        }
        /// <summary>
        /// 开票日期
        /// </summary>
        private string _KPRQ;
        /// <summary>
        /// 开票日期
        /// </summary>
        public string KPRQ
        {
            // The date is plain text too; its format is whatever the setter was given, so readers
            // parse it themselves.
            get { return _KPRQ; }
            set { _KPRQ = value; }
        }
        /// <summary>
        /// 防伪识别码
        /// </summary>
        private string _JYM;
        /// <summary>
        /// 防伪识别码
        /// </summary>
        public string JYM
        {
            get { return _JYM; }
            set { _JYM = value; }
        }
        /// <summary>
        /// PDF下载地址
        /// </summary>
        private string _PDFURL;
        /// <summary>
        /// PDF下载地址
        /// </summary>
        public string PDFURL
        {
            get { return _PDFURL; }
            set { _PDFURL = value; }
        }
    }
}
