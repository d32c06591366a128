/*
 * Builds a POST request for the personal sign verification interface through the
 * AbstractIcbcRequest base. The constructor reads the service URL from a system parameter and
 * records the interface name in the extra parameters. The nested biz class carries the business
 * fields as DataMember strings. The response and biz types are given to the base by name, and the
 * notify URL is kept in the same extra-parameter collection.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace sdk_cop
{

    public class PersonalSignVersifyRequestV1:AbstractIcbcRequest<IcbcResponse>
    {
        public override Type getResponseClass()
        {
            // Resolved by name without throwOnError, so a renamed or missing type gives null
            // instead of an exception.
            return Type.GetType("sdk_cop.PersonalSignVersifyResponseV1");
        }

        /// <summary>
        /// DataMember on private fields makes the data contract serializer write them under their
        /// field names. Every value is a string, including the limit amount.
        /// </summary>
        [DataContract]
        public class PersonalSignVersifyRequestV1Biz : BizContent
        {
            [DataMember]
            private string mobile;
            [DataMember]
            private string acct_name;
            [DataMember]
            private string acct_no;
            [DataMember]
            private string id_type;
            [DataMember]
            private string id_no;
            [DataMember]
            private string trx_type;
            [DataMember]
            private string project_id;
            [DataMember]
            private string text_serno;
            [DataMember]
            private string prtl_lmt_amt;
            [DataMember]
            private string sms_note;
            [DataMember]
            private string template_params;

            /// <summary>
            /// Each get/set pair only reads or writes its field, with no checks; unset fields stay
            /// null.
            /// </summary>
            public string getMobile()
            {
                return this.mobile;
            }

            public void setMobile(string value)
            {
                this.mobile = value;
            }

            public string getAcct_name()
            {
                return this.acct_name;
            }

            public void setAcct_name(string value)
            {
                this.acct_name = value;
            }

            public string getAcct_no()
            {
                return this.acct_no;
            }

            public void setAcct_no(string value)
            {
                this.acct_no = value;
            }

            public string getId_type()
            {
                return this.id_type;
            }

            public void setId_type(string value)
            {
                this.id_type = value;
            }

            public string getId_no()
            {
                return this.id_no;
            }

            public void setId_no(string value)
            {
                this.id_no = value;
            }

            public string getTrx_type()
            {
                return this.trx_type;
            }

            public void setTrx_type(string value)
            {
                this.trx_type = value;
            }

            public string getProject_id()
            {
                return this.project_id;
            }

            public void setProject_id(string value)
            {
                this.project_id = value;
            }

            public string getText_serno()
            {
                return this.text_serno;
            }

            public void setText_serno(string value)
            {
                this.text_serno = value;
            }

            public string getPrtl_lmt_amt()
            {
                return this.prtl_lmt_amt;
            }

            public void setPrtl_lmt_amt(string value)
            {
                this.prtl_lmt_amt = value;
            }

            public string getSms_note()
            {
                return this.sms_note;
            }

            public void setSms_note(string value)
            {
                this.sms_note = value;
            }

            public string getTemplate_params()
            {
                return this.template_params;
            }

            public void setTemplate_params(string value)
            {
                this.template_params = value;
            }
        }

        public PersonalSignVersifyRequestV1()
        {
            // The service URL comes from a system parameter lookup and is converted to a string
            // before being set.
            BelleRia.Ado.SystemParamValue SystemParamValue = new BelleRia.Ado.SystemParamValue();
            string url = BelleRia.Base.PublicFuction.CNullToStr(SystemParamValue.getParamValue("30350066", "7"));
            // Added with Add, the same way setNotifyUrl adds notify_url.
            this.getExtraParams().Add("interfaceName", "ICBC_PEEBANK_CERTVERIFY_NEW");//接口名称
            this.setServiceUrl(url);
        }

        /// <summary>
        /// Tells the base request that no encryption is needed for this call.
        /// </summary>
        public override bool isNeedEncrypt()
        {
            return false;
        }

        public override string getMethod()
        {
            return "POST";
        }

        public override Type getBizContentClass()
        {
            // The '+' names the nested class. throwOnError is true, so a bad name throws here, and
            // ignoreCase is true, so letter case is not checked.
            return Type.GetType("sdk_cop.PersonalSignVersifyRequestV1+PersonalSignVersifyRequestV1Biz", true, true);
        }

        public string getNotifyUrl()
        {
            // Reads back the value that setNotifyUrl stored under notify_url in the extra
            // parameters.
            return this.getExtraParams()["notify_url"];
        }

        public void setNotifyUrl(string notifyUrl)
        {
            // Stored with Add, as the interface name is in the constructor.
            this.getExtraParams().Add("notify_url", notifyUrl);
        }
    }
}
