/*
 * Carries a single string value, GJC1, and has no other state or logic.
 */
using System.Web.Script.Serialization;
using Newtonsoft.Json.Linq;

namespace WyglClass.Charge
{
    /// <summary>
    /// 收款方确认类
    /// </summary>
    public class SzAisinoDzfpQQz
    {
        /// <summary>
        /// 发票单号--bill表中的requestSerialNumber字段（水单号）--CJUniqueID
        /// </summary>
        private string _GJC1;
        /// <summary>
        /// 发票单号--bill表中的requestSerialNumber字段（水单号）--CJUniqueID
        /// </summary>
        public string GJC1
        {
            // Plain pass-through with no null or format check; if GJC1 is never set, it reads back
            // as null.
            get { return _GJC1; }
            set { _GJC1 = value; }
        }
    }
}
