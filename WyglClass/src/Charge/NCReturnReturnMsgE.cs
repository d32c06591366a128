/*
 * Holds a single integer named successful behind a plain get and set property, with no validation,
 * default or other logic.
 */
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;


namespace WyglClass.Charge
{
    public class NCReturnReturnMsgE
    {
        private int _successful;
        public int successful
        {
            set { _successful = value; }
            get { return _successful; }
        }
    
    }

}
