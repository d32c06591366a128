/*
 * Builds a second POST request for the personal sign verification interface on the same
 * AbstractIcbcRequest base as V1. It differs from V1 in the system parameter that gives the
 * service URL and in the biz class, which has a larger set of fields. Callers fill a
 * PersonalSignVersifyRequestV2Biz through its setters, and the base finds that class and the
 * response class by name. The interface name and optional notify URL go into the extra parameters,
 * and the request reports that it needs no encryption. The same biz class is used for both the
 * send and the verify steps; only its deal_flag changes.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace sdk_cop
{

    /// <summary>
    /// Uses the same interfaceName as V1; the service URL lookup and biz type are what set the two
    /// apart.
    /// </summary>
    public class PersonalSignVersifyRequestV2:AbstractIcbcRequest<IcbcResponse>
    {
        public override Type getResponseClass()
        {
            // Looked up by name with no throw flag, so if no type has this exact name the method
            // returns null.
            return Type.GetType("sdk_cop.PersonalSignVersifyResponseV2");
        }

        /// <summary>
        /// Twenty-eight private DataMember string fields, serialized under their field names. Every
        /// value is a string, including the end date and the limit amount.
        /// </summary>
        [DataContract]
        public class PersonalSignVersifyRequestV2Biz : BizContent
        {
            [DataMember] 
            private string deal_flag;              //交易动作 1-发送 2-验证 
            [DataMember] 
            private string project_id;             //项目编码 
            [DataMember] 
            private string busi_code;              //业务代码 
            /// <summary>
            /// Kept as a string so that a 12-digit bank number keeps any leading zeros.
            /// </summary>
            [DataMember] 
            private string bank_no;                //签署项目对应的行号12位 
            [DataMember] 
            private string acct_no;                //卡（账户）号 
            [DataMember] 
            private string acct_name;              //账户姓名 
            [DataMember] 
            private string mobile;                 //手机号码 
            [DataMember] 
            private string verify_code;            //动态口令 
            [DataMember] 
            private string send_no;                //客户端流水号 
            [DataMember]
            private string id_type;                //证件类型 
            [DataMember] 
            private string id_no;                  //证件号码 
            [DataMember] 
            private string prt_enddate;            //协议终止日期 
            /// <summary>
            /// The fifteen query_item fields are free text placed in the request under their own
            /// names. Any the caller leaves unset stay null.
            /// </summary>
            [DataMember] 
            private string query_item1;            //客户自定义签约查询字段1 
            [DataMember] 
            private string query_item2;            //客户自定义签约查询字段2 
            [DataMember] 
            private string query_item3;            //客户自定义签约查询字段3 
            [DataMember] 
            private string query_item4;            //客户自定义签约查询字段4 
            [DataMember] 
            private string query_item5;            //客户自定义签约查询字段5 
            [DataMember] 
            private string query_item6;            //客户自定义签约查询字段6 
            [DataMember] 
            private string query_item7;            //客户自定义签约查询字段7 
            [DataMember] 
            private string query_item8;            //客户自定义签约查询字段8 
            [DataMember] 
            private string query_item9;            //客户自定义签约查询字段9 
            [DataMember] 
            private string query_item10;           //客户自定义签约查询字段10 
            [DataMember] 
            private string query_item11;           //客户自定义签约查询字段11 
            [DataMember] 
            private string query_item12;           //客户自定义签约查询字段12 
            [DataMember] 
            private string query_item13;           //客户自定义签约查询字段13 
            [DataMember] 
            private string query_item14;           //客户自定义签约查询字段14 
            [DataMember] 
            private string query_item15;           //客户自定义签约查询字段15 
            [DataMember] 
            private string prtl_lmt_amt;           //签约限额 

            /// <summary>
            /// Accessor names copy the field names in lower case, unlike V1's getMobile style, and
            /// C# matches names by case.
            /// </summary>
            public string getdeal_flag()
            {
                return this.deal_flag;
            }

            /// <summary>
            /// Like every setter here, it stores the value as given; nothing checks that it is 1 or
            /// 2.
            /// </summary>
            public void setdeal_flag(string value)
            {
                this.deal_flag = value;
            }

            public string getproject_id()
            {
                return this.project_id;
            }

            public void setproject_id(string value)
            {
                this.project_id = value;
            }

            public string getbusi_code()
            {
                return this.busi_code;
            }

            public void setbusi_code(string value)
            {
                this.busi_code = value;
            }

            public string getbank_no()
            {
                return this.bank_no;
            }

            public void setbank_no(string value)
            {
                this.bank_no = value;
            }

            public string getacct_no()
            {
                return this.acct_no;
            }

            public void setacct_no(string value)
            {
                this.acct_no = value;
            }

            public string getacct_name()
            {
                return this.acct_name;
            }

            public void setacct_name(string value)
            {
                this.acct_name = value;
            }

            public string getmobile()
            {
                return this.mobile;
            }

            public void setmobile(string value)
            {
                this.mobile = value;
            }

            /// <summary>
            /// Plain accessors: the value is passed through unchanged, and no length or format is
            /// checked.
            /// </summary>
            public string getverify_code()
            {
                return this.verify_code;
            }

            public void setverify_code(string value)
            {
                this.verify_code = value;
            }

            public string getsend_no()
            {
                return this.send_no;
            }

            public void setsend_no(string value)
            {
                this.send_no = value;
            }

            public string getid_type()
            {
                return this.id_type;
            }

            public void setid_type(string value)
            {
                this.id_type = value;
            }

            public string getid_no()
            {
                return this.id_no;
            }

            public void setid_no(string value)
            {
                this.id_no = value;
            }

            public string getprt_enddate()
            {
                return this.prt_enddate;
            }

            public void setprt_enddate(string value)
            {
                this.prt_enddate = value;
            }

            /// <summary>
            /// The fifteen query_item pairs only store and return their fields; gaps in the
            /// numbering are allowed.
            /// </summary>
            public string getquery_item1()
            {
                return this.query_item1;
            }

            public void setquery_item1(string value)
            {
                this.query_item1 = value;
            }

            public string getquery_item2()
            {
                return this.query_item2;
            }

            public void setquery_item2(string value)
            {
                this.query_item2 = value;
            }

            public string getquery_item3()
            {
                return this.query_item3;
            }

            public void setquery_item3(string value)
            {
                this.query_item3 = value;
            }

            public string getquery_item4()
            {
                return this.query_item4;
            }

            public void setquery_item4(string value)
            {
                this.query_item4 = value;
            }

            public string getquery_item5()
            {
                return this.query_item5;
            }

            public void setquery_item5(string value)
            {
                this.query_item5 = value;
            }

            public string getquery_item6()
            {
                return this.query_item6;
            }

            public void setquery_item6(string value)
            {
                this.query_item6 = value;
            }

            public string getquery_item7()
            {
                return this.query_item7;
            }

            public void setquery_item7(string value)
            {
                this.query_item7 = value;
            }

            public string getquery_item8()
            {
                return this.query_item8;
            }

            public void setquery_item8(string value)
            {
                this.query_item8 = value;
            }

            public string getquery_item9()
            {
                return this.query_item9;
            }

            public void setquery_item9(string value)
            {
                this.query_item9 = value;
            }

            public string getquery_item10()
            {
                return this.query_item10;
            }

            public void setquery_item10(string value)
            {
                this.query_item10 = value;
            }

            public string getquery_item11()
            {
                return this.query_item11;
            }

            public void setquery_item11(string value)
            {
                this.query_item11 = value;
            }

            public string getquery_item12()
            {
                return this.query_item12;
            }

            public void setquery_item12(string value)
            {
                this.query_item12 = value;
            }

            public string getquery_item13()
            {
                return this.query_item13;
            }

            public void setquery_item13(string value)
            {
                this.query_item13 = value;
            }

            public string getquery_item14()
            {
                return this.query_item14;
            }

            public void setquery_item14(string value)
            {
                this.query_item14 = value;
            }

            public string getquery_item15()
            {
                return this.query_item15;
            }

            public void setquery_item15(string value)
            {
                this.query_item15 = value;
            }

            /// <summary>
            /// The limit stays a string and is not parsed, so its format is the caller's choice.
            /// </summary>
            public string getprtl_lmt_amt()
            {
                return this.prtl_lmt_amt;
            }

            public void setprtl_lmt_amt(string value)
            {
                this.prtl_lmt_amt = value;
            }
        }
        /// <summary>
        /// Reads the URL from a different system parameter value than V1, then records the same
        /// interface name and sets the URL.
        /// </summary>
        public PersonalSignVersifyRequestV2()
        {
            BelleRia.Ado.SystemParamValue SystemParamValue = new BelleRia.Ado.SystemParamValue();
            string url = BelleRia.Base.PublicFuction.CNullToStr(SystemParamValue.getParamValue("30350066", "9"));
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
            // '+' names the nested class. A bad name throws because throwOnError is true, and
            // letter case is ignored because ignoreCase is true.
            return Type.GetType("sdk_cop.PersonalSignVersifyRequestV2+PersonalSignVersifyRequestV2Biz", true, true);
        }

        public string getNotifyUrl()
        {
            return this.getExtraParams()["notify_url"];
        }

        public void setNotifyUrl(string notifyUrl)
        {
            // Adds notify_url to the same extra parameters that already hold interfaceName.
            this.getExtraParams().Add("notify_url", notifyUrl);
        }
    }
}
