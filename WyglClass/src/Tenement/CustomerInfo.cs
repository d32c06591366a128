/*
 * Builds and runs SQL text batches that create individual customer records, plus helpers for
 * sub-database ID lookups and the phone-encryption switch. The string arrays are column lists.
 * FormatAdd turns a Hashtable into "(columns) Values (values)" text from one of them, and
 * InsertIndividual and AddIndividual(Hashtable) append that text after an "Insert Into" table
 * name. InsertIndividual runs the customer, individual-info and investigation inserts in one
 * transaction, then reads the customer back and hands a JSON change message to RoomInfo.SetMq. The
 * shorter string-parameter AddIndividual overloads and AddIndividualWithLog fill in defaults and
 * pass to the longest AddIndividual, which may encrypt phone fields, inserts inside its own
 * transaction and can write a change-detail log. IsPhoneNumberEncrypt caches its system parameter
 * on each instance after the first read.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Collections;
using BelleRia;
using BelleRia.Base;
namespace WyglClass.Tenement
{
    public partial class CustomerInfo
    {
        /// <summary>
        /// Supplies the DBAccess whose DBAccessID InsertIndividual copies into dbID after a
        /// successful insert.
        /// </summary>
        protected DBAccessPageUrl dbHelper = new DBAccessPageUrl();
        /// <summary>
        /// Set only by InsertIndividual, which sends it as dataOrigin in the JSON text and as its
        /// own argument to SetMq. When GetDBAccess returns null it keeps its earlier value, which
        /// is 0 on a new instance.
        /// </summary>
        protected long dbID = 0;
        private string[] params1 = { "sCustomerKind", "sCustomerID", "iCustomerStatus", "sCustomerName", "sLogName", "sLogPwd", "sNickName", "sWhoInput"
                                   , "sDepartmentID", "sCardNumber", "sCustomerType"
                                   , "sSomethingCareOf", "sOwnershipType", "sReceiveDate", "sTransferDate", "sPropertyChargeStartDate", "sPropertyChargeEndDate", "sOwnerIcCard"
                                   , "sFileID", "sIsIntrabranch", "sCustomerTaxCode", "sCustomerBank", "sCustomerBankAccount", "sCustomerAddress", "sCustomerAddressPhone"
                                   , "sCustomerCredit","sCW_Code","sCW_Name", "sBillTitle", "sBillTitleType"};

        private string[] params2 = { "sCustomerID","sCustomerSurName","sCustomerFirstName","sAppellation","sIDType","sIDNumber","sGender","sBirthday",
                                     "sNativePlace","sCountryID","sProvinceID","sCityID","sPostCode","sAddress","sMailAddress","sHttpAddress","sWorkPhone",
                                     "sFax","sPas","sHomePhone","sMobilePhone","sEmail","sMsn","sQQ","sIDAddress","sAssociateType",
                                     "sLinkMan","sHurryPhone","sRemark","sWorkUnit","sWorkPlace","sBankID","sBankCardNumber" ,
                                     "sBirthPlace",//出生地
                                     "sNationality",//民族
                                     "sWorkUnitPropertyID",//单位性质
                                     "sWorkUnitScaleID",//单位规模
                                     "sLivingCity",//现居住城市
                                     "sResidencePlace",//户籍地
                                     "sUrgentLinkAddress",//紧急联系人地址
                                     "sEthnicGroup",//紧急联系人关系
                                     "sIsResidencePlace",//户口是否属实
                                    "sResidenceCatagory",//户口类型
                                    "sBankCardName" //户名
                                    ,"sBankAddress"//开户行地址
                                    ,"sAgreementNo"//协议号
                                    ,"sBankAccountKind"//账户性质
                                    ,"sReceiveInfo"//是否提交卡信息
                                    ,"sWithholdingUnitID" //代扣单位
                                    ,"sBankCode"//开户行行号
                                    ,"sCardTypeID"//银行卡类型
                                    ,"sBankRemitChargeArray"//银行扣款费用项目数组
                                    , "sEduLevel","sCustomerClass", "sCollectionNo","sTSStatus", "sPropertyOwnershipCertificate", "sAgentName", "sAgentIDCard", "sAgentTel", "sAgentAddress" ,"sIsAge60", "sMobileRemark" };

        private string[] params3 = { "sCustomerID","sCountryID","sProvinceID","sCityID","sPostCode","sAddress","sMailAddress" ,
                                     "sHttpAddress","sPhone","sFax","sPas","sWorkPhone","sHomePhone","sMobilePhone","sEmail","sMsn","sQQ","sIDAddress","sAssociateType" };

        private string[] params4 = { "sCustomerID", "sCustomerType", "sSpecialIdentity", "sOriginID", "sRelationID", "sCreditID", "sWorthID","sPhaseID"};

        private string[] params5 = { "sCustomerID","sIndustryID","sVocationID","sIsCompanyMember","sCompanyName",
                                    "sDutyID","sChargeBusiness","sEducationID","sEarningID","sInterest","sLeague",
                                    "sHoldCarID","sCarType","iCarPrice","sIsMarriage","sFamilyID","sHouseType","sHouseName",
                                    "sBuyIntent","sCarClubName","sSubCarType"
                                  };

        private string[] params6 = { "sCustomerID","sGroupKind","sRegisteFund","sEstablishDate","sOperationRange",
                                     "sSynopsis","sArtificialPerson","sRegisteAddress","sLicence","sLinkMan","sLinkPhone","sLinkFax",
                                     "sPostCode","sMailAddress","sLinkMobilePhone","sLinkEmail","sUrgentLinkMan","sUrgentLinkPhone",
                                     "sUrgentLinkManSecond","sUrgentLinkPhoneSecond","sUrgentLinkMobilePhone","sUrgentLinkEmail",
                                     "sBankID","sBankCardName", "sBankCode","sBankCardNumber", "sAgreementNo", "sCollectionNo","sTSStatus","sRemark",
                                     "sLimitBusiness","sScopeBusiness","sSocialCreditCode","sAgentName","sAgentIDCard","sAgentTel","sAgentAddress"};
        /// <summary>
        /// Customer columns for AddIndividual(Hashtable). FormatAdd walks them in this order and
        /// keeps only the names whose Hashtable value is non-null, so the caller's keys are looked
        /// up by exactly these names.
        /// </summary>
        private string[] Wygl_Tenement_CustomerInfo = { "CustomerID", "CustomerName", "CustomerKind", "HouseID", "DepartmentID","OwnerIcCard"};
        /// <summary>
        /// Individual-info columns for AddIndividual(Hashtable). That method writes the phone
        /// values as given and has no encryption step of its own.
        /// </summary>
        private string[] Wygl_Tenement_IndividualInfo = { "CustomerID", "CustomerSurName", "CustomerFirstName", "HomePhone", "MobilePhone"};
        /// <summary>
        /// Customer columns written by InsertIndividual. CustomerID and CustomerKind are always
        /// present because InsertIndividual sets both keys before calling FormatAdd. Every other
        /// column appears only when the caller's Hashtable holds a non-null value for it.
        /// </summary>
        private string[] Wygl_Tenement_CustomerInfoInsert = { "CustomerID", "CustomerName","CustomerKind","HouseID","CardNumber"
                                                    ,"LogName","LogPwd","NickName","WhoInput"
                                                    ,"CustomerStatus","DepartmentID","CustomerType","SomethingCareOf","OwnershipType","ReceiveDate"
                                                    ,"TransferDate","PropertyChargeStartDate","PropertyChargeEndDate","OwnerIcCard"
                                                      ,"FileID","IsIntrabranch"};
        private string[] Wygl_Tenement_GroupInfoInsert = {"CustomerID","GroupKind","RegisteFund","OperationRange","Synopsis",
                                     "ArtificialPerson","RegisteAddress","Licence","LinkMan","LinkPhone","LinkFax",
                                     "PostCode","MailAddress","LinkMobilePhone","LinkEmail","UrgentLinkMan","UrgentLinkPhone",
                                     "UrgentLinkManSecond","UrgentLinkPhoneSecond","UrgentLinkMobilePhone","UrgentLinkEmail" };
        private string[] Wygl_Tenement_IndividualInfoInsert = { "CustomerID","CustomerSurName","CustomerFirstName","Appellation","IDType","IDNumber","Gender","Birthday",
                                     "NativePlace","CountryID","ProvinceID","CityID","PostCode","Address","MailAddress","HttpAddress","WorkPhone",
                                     "Fax","Pas","PhotofileID","SignfileID","HomePhone","MobilePhone","Email","Msn","QQ","IDAddress","AssociateType",
                                     "LinkMan","HurryPhone","Remark","WorkUnit","WorkPlace","BankID","BankCardNumber",
                                       "BirthPlace",//出生地
                                     "Nationality",//民族
                                     "WorkUnitPropertyID",//单位性质
                                     "WorkUnitScaleID",//单位规模
                                     "LivingCity",//现居住城市
                                     "ResidencePlace",//户籍地
                                     "UrgentLinkAddress",//紧急联系人地址
                                     "EthnicGroup",//紧急联系人关系
                                     "IsResidencePlace",//户口是否属实
                                     "ResidenceCatagory",//户口类型
                                    "BankCardName" //户名
                                    ,"BankAddress"//开户行地址
                                    ,"AgreementNo"//协议号
                                    ,"BankAccountKind"//账户性质
                                    ,"ReceiveInfo"//是否提交卡信息
                                    ,"WithholdingUnitID" //代扣单位
                                    ,"BankCode"//开户行行号
                                    ,"CardTypeID"//银行卡类型
                                    , "EduLevel", "CustomerClass"
                                      , "TSStatus", "PropertyOwnershipCertificate","AgentName", "AgentIDCard", "AgentTel", "AgentAddress","IsAge60", "MobileRemark"
                                      };
        private string[] CRM_CustomerInvestigateInsert = { "CustomerID", "IndustryID", "VocationID", "IsCompanyMember", "CompanyName",
                                    "DutyID", "ChargeBusiness", "EducationID", "EarningID", "Interest", "League",
                                    "HoldCarID", "CarType", "CarPrice", "IsMarriage", "FamilyID", "HouseType", "HouseName",
                                    "BuyIntent", "CarClubName", "SubCarType"
                                  };
        private static Comparison<CustomerEntityX> bzx;
        #region 是否进行手机加密
        private bool? isPhoneNumberEncrypt = null;
        /// <summary>
        /// Loaded lazily. The first get reads the system parameter and caches the answer on this
        /// instance, and later gets reuse it. Assigning true or false overrides the parameter, and
        /// assigning null makes the next get read the parameter again.
        /// </summary>
        public bool? IsPhoneNumberEncrypt
        {
            get
            {
                // 如果获取不了，则认为不加密
                if (!isPhoneNumberEncrypt.HasValue)
                {
                    // GetIsPhoneNumberEncrypt returns only true or false, never null. After this
                    // line the cache is filled, so the parameter is read at most once until the
                    // setter clears it.
                    isPhoneNumberEncrypt = GetIsPhoneNumberEncrypt();
                }
                return isPhoneNumberEncrypt;
            }
            set
            {
                isPhoneNumberEncrypt = value;
            }
        }


        /// <summary>
        /// Reads the first row returned for system parameter type 30250008. Only a ParamValue whose
        /// text is exactly "1" gives true. Any other text, a DBNull value, a null table or an empty
        /// table gives false.
        /// </summary>
        private bool? GetIsPhoneNumberEncrypt()
        {
            BelleRia.Ado.SystemParamValue paraObj = new BelleRia.Ado.SystemParamValue();
            string sType = "30250008";//手机加密
            DataTable dt = paraObj.findByType(sType);
            if (dt != null && dt.Rows.Count > 0)
            {
                return (dt.Rows[0]["ParamValue"].ToString() == "1") ? true : false; ;
            }
            else
            {
                return false;
            }
        }
        #endregion

        /// <summary>
        /// Doubles single quotes so the value stays inside the quoted SQL literal it is placed in;
        /// for example it's becomes it''s. A null input stays null, and when the callers
        /// concatenate that null between quotes it becomes the empty literal ''.
        /// </summary>
        private static string ToSqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Maps a customer ID to the ID used in the sub database. If the row stores
        /// SubCustomerInfoID 0, the input ID is returned, so ID 100 gives 100; if it stores 7, ID
        /// 100 gives 7. No matching row gives -1. The long id is concatenated as digits.
        /// </summary>
        public long GetIDInSubDB(long id)
        {
            string sql = " select SubCustomerInfoID from WYgl_tenement_customerInfo WITH(NOLOCK) where ID=" + id;
            DataTable dt = new DataTable();
            BelleRia.DataSource.Query(sql, null, dt);

            if (dt != null && dt.Rows.Count > 0)
            {
                long iSubCustomerInfoID = PublicFuction.CNullToInt64(dt.Rows[0]["SubCustomerInfoID"]);
                return iSubCustomerInfoID == 0 ? id : iSubCustomerInfoID;
            }
            else return -1;
        }

        /// <summary>
        /// Returns the DBID stored on the customer row with this ID, or -1 when no row matches.
        /// </summary>
        public long GetSubDBID(long id)
        {
            string sql = " select DBID from WYgl_tenement_customerInfo WITH(NOLOCK) where ID=" + id;
            DataTable dt = new DataTable();
            BelleRia.DataSource.Query(sql, null, dt);

            if (dt != null && dt.Rows.Count > 0)
            {
                return PublicFuction.CNullToInt64(dt.Rows[0]["DBID"]);
            }
            else return -1;
        }
        /// <summary>
        /// 拼写Insert语句
        /// </summary>
        /// <param name="ht">字段名及字段值结合</param>
        /// <param name="TableName">数据存储结构，表名列表</param>
        /// <returns></returns>
        public string FormatAdd(Hashtable ht, string[] TableName)
        {
            // Both builders start with "(", so a Length of 1 marks the first entry and decides
            // whether a comma goes before it. The result is only the tail of an insert statement,
            // "(cols)\nValues\n(vals) \n", which callers append after "Insert Into" and a table
            // name.
            StringBuilder TableNameString = new StringBuilder("(");
            StringBuilder TableValueString = new StringBuilder("(");
            string sTemp;
            string sValue;

            foreach (string s in TableName)
            {
                sTemp = s;
                // A missing key reads as null from the Hashtable, so only names with a non-null
                // value become columns, in the order of the TableName array. Each accepted name
                // appends exactly one value, which keeps the column list and the value list the
                // same length.
                if (ht[sTemp] != null)
                {
                    // The escaped text is used only in the quoted cases below. The "@" case passes
                    // the raw value to CStrToSqlStr instead.
                    sValue = ToSqlText(ht[sTemp].ToString());
                    TableNameString.Append(TableNameString.Length == 1 ? sTemp : ("," + sTemp));
                    // Each value takes one of three forms. Text starting with "@" is handed to
                    // CStrToSqlStr instead of being quoted here, which is the path
                    // InsertIndividual's "@ID" and "@MaxCustomerID" take. An empty string becomes
                    // Null. Anything else is quoted, with an N prefix only for CustomerName. For
                    // example, CustomerName "Li" and CardNumber "" give N'Li' and Null.
                    if (sTemp == "CustomerName")
                        TableValueString.Append((TableValueString.Length == 1 ? "" : ",") + (ht[sTemp].ToString().Length > 0 && ht[sTemp].ToString().Substring(0, 1).Equals("@") ? PublicFuction.CStrToSqlStr(ht[sTemp].ToString()) : (ht[sTemp].ToString().Length == 0 ? "Null" : "N'" + sValue + "'")));
                    else
                        TableValueString.Append((TableValueString.Length == 1 ? "" : ",") + (ht[sTemp].ToString().Length > 0 && ht[sTemp].ToString().Substring(0, 1).Equals("@") ? PublicFuction.CStrToSqlStr(ht[sTemp].ToString()) : (ht[sTemp].ToString().Length == 0 ? "Null" : "'" + sValue + "'")));
                }
            }
            // The value list is copied in after the column list and then closed, so a Hashtable
            // that matches no names still yields "()\nValues\n() \n".
            TableNameString.Append(")\nValues\n");
            TableNameString.Append(TableValueString);
            TableNameString.Append(") \n");
            return TableNameString.ToString();
        }
        /// <summary>
        /// 增加个人客户(新需求，解决bug)
        /// </summary>
        /// <param name="ht">所有参数列表</param>

        public long InsertIndividual(Hashtable ht)
        {
            // The whole batch is assembled as one text and sent in a single Query call. This keeps
            // @ID and @MaxCustomerID, declared next, visible to every statement in it.
            StringBuilder sbSql = new StringBuilder();
            sbSql.AppendLine("declare @ID bigint,@MaxCustomerID varchar(100)");
            // With XACT_ABORT ON, a run-time error in any statement rolls back the whole open
            // transaction and stops the batch. This way a customer row is not left behind without
            // its individual-info row.
            sbSql.AppendLine("SET XACT_ABORT ON");
            sbSql.AppendLine("BEGIN TRANSACTION");
            // These assignments change the caller's Hashtable. CustomerID becomes the placeholder
            // "0" for the first insert and is overwritten twice below, and CustomerKind is forced
            // to "1" whatever the caller passed.
            ht["CustomerID"] = "0";
            ht["CustomerKind"] = "1";
            sbSql.AppendLine("    Insert Into Wygl_Tenement_CustomerInfo" + FormatAdd(ht, Wygl_Tenement_CustomerInfoInsert));
            // SCOPE_IDENTITY returns the identity generated by the insert just above in this
            // scope. The next statement copies it into CustomerID, so both columns hold the same
            // number.
            sbSql.AppendLine("    Select @ID=SCOPE_IDENTITY()");
            sbSql.AppendLine(" update Wygl_Tenement_CustomerInfo set CustomerID=@ID where ID=@ID ");
            // @MaxCustomerID is a varchar copy of @ID and serves as the CustomerID of the
            // investigation row.
            sbSql.AppendLine(" select @MaxCustomerID=@ID\t ");
            // Requires a current HTTP session that holds UserID. Its text is concatenated directly
            // into the update.
            sbSql.AppendLine("    update Wygl_Tenement_CustomerInfo set UpdateUserID=" + HttpContext.Current.Session["UserID"].ToString() + " where ID=@ID ");
            // With "@ID" in the key, FormatAdd emits the variable instead of a quoted literal, so
            // the individual-info row points at the new customer. The key changes again before the
            // investigation insert, so the order of these assignments matters.
            ht["CustomerID"] = "@ID";

            sbSql.AppendLine("    Insert Into Wygl_Tenement_IndividualInfo" + FormatAdd(ht, Wygl_Tenement_IndividualInfoInsert));
            ht["CustomerID"] = "@MaxCustomerID";
            // The investigation insert is skipped when a row already exists with this customer
            // number.
            sbSql.AppendLine("    if not Exists(select 1 from CRM_CustomerInvestigate WITH(NOLOCK) where CustomerID=@MaxCustomerID) ");
            sbSql.AppendLine("        Insert Into CRM_CustomerInvestigate" + FormatAdd(ht, CRM_CustomerInvestigateInsert));
            // GetBusinessSaveString returns further SQL for the new @ID built from BCustomerType
            // and BSpecialIdentity. That SQL runs inside the same transaction.
            sbSql.AppendLine(GetBusinessSaveString("@ID",
                PublicFuction.CNullToStr(ht["BCustomerType"]),
                PublicFuction.CNullToStr(ht["BSpecialIdentity"])));
            // When FileID is given, System_File rows that still hold FileID 0 and were created
            // today by the WhoInput user are moved to that FileID. DateDiff in days equal to 0
            // means the same calendar day. Both IDs pass through CNullToInt64 before being
            // concatenated.
            if (ht["FileID"] != null)
            {
                //20141125 原控制范围放的太宽，此处增加时间及更新人限制
                sbSql.AppendLine("    Update System_File set FileID= " + PublicFuction.CNullToInt64(ht["FileID"])
                    + " where FileID=0 and DateDiff(DD,getdate(),datetime)=0 and CreateUserID=" + PublicFuction.CNullToInt64(ht["WhoInput"]));
            }
                 sbSql.AppendLine("COMMIT TRANSACTION");
            // The batch ends by selecting the new ID, or -1 when @ID is null. This is the single
            // value read from dataTable further down.
            sbSql.AppendLine(" Select isnull(@ID,-1) ");
            DataTable dataTable = new DataTable();
            ReturnCode result = BelleRia.DataSource.Query(sbSql.ToString(), null, dataTable);
            // A negative ReturnCode turns into an exception before the read-back and message
            // steps, so nothing is sent for a failed batch.
            if (result.Code < 0)
            {
                throw new Exception(result.Message);
            }

            // dbID is refreshed from the current DBAccess only when one is available. It travels
            // with the message as its origin.
            BelleRia.Base.DBAccess dbAccess = dbHelper.GetDBAccess();
            if (dbAccess != null)
            {
                dbID = BelleRia.Base.PublicFuction.CNullToInt64(dbAccess.DBAccessID);
            }
          


            // The new customer is read back through FindCustomer to get its HouseID. If no row
            // comes back, the house ID stays empty.
            DataTable dataTableResult = FindCustomer(PublicFuction.CNullToStr(dataTable.Rows[0][0]));
            string houseId = "";
            if (dataTableResult != null && dataTableResult.Rows.Count > 0)
            {
                houseId = dataTableResult.Rows[0]["HouseID"].ToString();
            }
            string masterDataId = "";
            // Local time in yyyy-MM-dd HH:mm:ss form, used as the message timestamp.
            string time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // A fresh GUID identifies the message. The same msgId goes both into the JSON text and
            // to SetMq as a separate argument.
            string msgId = Guid.NewGuid().ToString();
            string dataCode = "cust_dtl";
            string alterType = "CREATE";
            // The JSON text is built by concatenation: a CREATE change with dataCode cust_dtl, the
            // house ID as dataId, empty masterDataId and custId, and dbID as dataOrigin. For house
            // 12 and dbID 3, it starts
            // {"alterType":"CREATE","dataCode":"cust_dtl","masterDataId":"","dataId":"12" and ends
            // ,"dataOrigin":"3"}.
            string mqData = "{\"alterType\":\"" + alterType + "\"" +
                    ",\"dataCode\":\"" + dataCode + "\"" +
                    ",\"masterDataId\":\"" + masterDataId + "\"" +
                    ",\"dataId\":\"" + houseId + "\"" +
                    ",\"custId\":\"" + "" + "\"" +
                    ",\"msgId\":\"" + msgId + "\"" +
                    ",\"srcSystemCode\":\"" + "SRC_NEW_WINDOW" + "\"" +
                    ",\"timestamp\":\"" + time + "\"" +
                    ",\"dataOrigin\":\"" + dbID + "\"}";
            // SetMq receives the house ID converted to a number, the message ID and text, dbID, a
            // fixed 0, and the new customer ID as text.
            new WyglClass.House.RoomInfo().SetMq(BelleRia.Base.PublicFuction.CNullToInt(houseId), msgId, mqData, dbID, 0, PublicFuction.CNullToStr(dataTable.Rows[0][0]));
            // Returns the ID selected at the end of the batch, which is -1 when the identity was
            // null.
            return PublicFuction.CNullToInt64(dataTable.Rows[0][0]);
        }




        /// <summary>
        /// Adds a customer from a Hashtable without an explicit transaction, so each statement
        /// stands on its own. It writes only the short column lists, and it does no phone
        /// encryption and sends no message.
        /// </summary>
        public long AddIndividual(Hashtable ht)
        {
            StringBuilder sbSql = new StringBuilder();

            sbSql.Append("declare @ID bigint,@MaxCustomerID varchar(36),@CurrentError int \n");
            // CustomerID must hold a non-null value so that FormatAdd includes the column. "0" is
            // a placeholder that the identity replaces right after the insert.
            if (ht["CustomerID"] != null)
                ht["CustomerID"] = "0";
            else
                ht.Add("CustomerID", "0");

            sbSql.Append(" Insert Into Wygl_Tenement_CustomerInfo" + FormatAdd(ht, Wygl_Tenement_CustomerInfo));
            // This follows the same identity pattern as InsertIndividual: read SCOPE_IDENTITY,
            // copy it into CustomerID, keep a varchar copy, then stamp UpdateUserID from the
            // session.
            sbSql.Append(" Select @ID=SCOPE_IDENTITY() ");
            sbSql.Append(" update Wygl_Tenement_CustomerInfo set CustomerID=@ID where ID=@ID ");
            sbSql.Append(" select @MaxCustomerID=@ID ");
            sbSql.Append(" update Wygl_Tenement_CustomerInfo set UpdateUserID=" + HttpContext.Current.Session["UserID"].ToString() + " where ID=@ID ");
            // From here on CustomerID is "@ID". Both the department update and the individual-info
            // insert below rely on it.
            ht["CustomerID"] = "@ID";
            // DepartmentID must be present in the Hashtable. The value "-1" asks for the
            // department to be taken from the house's precinct: the house row gives PrecinctID,
            // and that precinct row's departmentid is written onto the new customer.
            if (ht["DepartmentID"].ToString() == "-1")
            {
                //2013 .7.15 才增加，解决网站make_cust_act未填cust_dtp时按楼栋取业务城市
                sbSql.Append(" declare @DepartmentID varchar(20) \n");
                // HouseID goes through CNullToInt64 before concatenation, so only a number reaches
                // this lookup.
                sbSql.Append("select @DepartmentID = departmentid from CRM_HouseInfo WITH(NOLOCK) where ID in ( select PrecinctID  from CRM_HouseInfo WITH(NOLOCK) where ID = " + PublicFuction.CNullToInt64(ht["HouseID"]) + ") \n");
                // At this point ht["CustomerID"] is "@ID", so the update targets the customer just
                // inserted.
                sbSql.Append(" Update Wygl_Tenement_CustomerInfo Set DepartmentID = @DepartmentID where ID = " + ht["CustomerID"].ToString());
            }
            sbSql.Append(" Insert Into Wygl_Tenement_IndividualInfo" + FormatAdd(ht, Wygl_Tenement_IndividualInfo));
            // The batch's last select returns @ID. An empty result table makes the method return
            // -1.
            sbSql.Append(" Select @ID \n");
            DataTable dt = new DataTable();
            BelleRia.DataSource.Query(sbSql.ToString(), null, dt);

            if (dt.Rows.Count > 0)
                return PublicFuction.CNullToInt64(dt.Rows[0][0]);
            else return -1;
        }

        /// <summary>
        /// 增加个人客户
        /// </summary>
        /// <param name="CustomerName">客户名称</param>
        /// <param name="CustomerSurName">客户姓</param>
        /// <param name="CustomerFirstName">客户名</param>
        /// <param name="Appellation">客户称呼</param>
        /// <param name="IDType">证件类型</param>
        /// <param name="IDNumber">身份证号</param>
        /// <param name="Gender">性别</param>
        /// <param name="Birthday">生日</param>
        /// <param name="NativePlace">籍贯</param>
        /// <param name="CountryID">国家</param>
        /// <param name="ProvinceID">省份</param>
        /// <param name="CityID">城市</param>
        /// <param name="PostCode">邮编</param>
        /// <param name="Address">居住地址</param>
        /// <param name="MailAddress">邮寄地址</param>
        /// <param name="IDAddress">身份证地址</param>
        /// <param name="HttpAddress">网站</param>
        /// <param name="WorkPhone">工作电话</param>
        /// <param name="HomePhone">家庭电话</param>
        /// <param name="MobilePhone">手机</param>
        /// <param name="Pas">传呼</param>
        /// <param name="Email">邮箱</param>
        /// <param name="Msn">MSN</param>
        /// <param name="QQ">QQ</param>
        /// <param name="LinkMan">常用上门联系人</param>
        /// <param name="HurryPhone">常用上门联系电话</param>
        /// <param name="Remark">备注</param>
        /// <param name="AssociateType">关联方式</param>
        /// <param name="LogName">登录名</param>
        /// <param name="LogPwd">登录密码 </param>
        /// <param name="NickName">昵称</param>
        /// <param name="CardNumber">会员卡号</param>
        /// <param name="Fax">传真</param>
        /// <param name="DepartmentID">直属单位ID</param>
        public long AddIndividual(string CustomerName, string CustomerSurName, string CustomerFirstName, string Appellation,
                                    string IDType, string IDNumber, string Gender, string Birthday, string NativePlace, string CountryID,
                                    string ProvinceID, string CityID, string PostCode, string Address, string MailAddress, string IDAddress,
                                    string HttpAddress, string WorkPhone, string HomePhone, string MobilePhone, string Pas, string Email, string Msn,
                                    string QQ, string LinkMan, string HurryPhone, string Remark, string AssociateType,
                                    string LogName, string LogPwd, string NickName, string CardNumber, string Fax, string DepartmentID, string UserID)
        {
            // This is the shortest overload. Every field the signature lacks (urgent link address,
            // work unit, duty, work place, customer type, bank ID and card number, log business
            // data and collection number) goes on as an empty string, and needLog is false.
            return AddIndividual(CustomerName, CustomerSurName, CustomerFirstName, Appellation,
                                    IDType, IDNumber, Gender, Birthday, NativePlace, CountryID,
                                    ProvinceID, CityID, PostCode, Address, MailAddress, IDAddress,
                                    HttpAddress, WorkPhone, HomePhone, MobilePhone, Pas, Email, Msn,
                                    QQ, LinkMan, HurryPhone, "", Remark, AssociateType,
                                    LogName, LogPwd, NickName, CardNumber, Fax, DepartmentID, "", "", "", UserID, "","","",false,"","","");
        }

        /// <summary>
        /// 增加个人客户(带日志)
        /// </summary>
        /// <param name="CustomerName">客户名称</param>
        /// <param name="CustomerSurName">客户姓</param>
        /// <param name="CustomerFirstName">客户名</param>
        /// <param name="Appellation">客户称呼</param>
        /// <param name="IDType">证件类型</param>
        /// <param name="IDNumber">身份证号</param>
        /// <param name="Gender">性别</param>
        /// <param name="Birthday">生日</param>
        /// <param name="NativePlace">籍贯</param>
        /// <param name="CountryID">国家</param>
        /// <param name="ProvinceID">省份</param>
        /// <param name="CityID">城市</param>
        /// <param name="PostCode">邮编</param>
        /// <param name="Address">居住地址</param>
        /// <param name="MailAddress">邮寄地址</param>
        /// <param name="IDAddress">身份证地址</param>
        /// <param name="HttpAddress">网站</param>
        /// <param name="WorkPhone">工作电话</param>
        /// <param name="HomePhone">家庭电话</param>
        /// <param name="MobilePhone">手机</param>
        /// <param name="Pas">传呼</param>
        /// <param name="Email">邮箱</param>
        /// <param name="Msn">MSN</param>
        /// <param name="QQ">QQ</param>
        /// <param name="LinkMan">常用上门联系人</param>
        /// <param name="HurryPhone">常用上门联系电话</param>
        /// <param name="Remark">备注</param>
        /// <param name="AssociateType">关联方式</param>
        /// <param name="LogName">登录名</param>
        /// <param name="LogPwd">登录密码 </param>
        /// <param name="NickName">昵称</param>
        /// <param name="CardNumber">会员卡号</param>
        /// <param name="Fax">传真</param>
        /// <param name="DepartmentID">直属单位ID</param>
        public long AddIndividualWithLog(string CustomerName, string CustomerSurName, string CustomerFirstName, string Appellation,
                                    string IDType, string IDNumber, string Gender, string Birthday, string NativePlace, string CountryID,
                                    string ProvinceID, string CityID, string PostCode, string Address, string MailAddress, string IDAddress,
                                    string HttpAddress, string WorkPhone, string HomePhone, string MobilePhone, string Pas, string Email, string Msn,
                                    string QQ, string LinkMan, string HurryPhone, string Remark, string AssociateType,
                                    string LogName, string LogPwd, string NickName, string CardNumber, string Fax, string DepartmentID, string UserID,string Bussiness,string BussinessID)
        {
            // Uses the same defaults as the shortest overload but sets needLog to true. The
            // longest overload therefore also records a change detail with Business and
            // BussinessID.
            return AddIndividual(CustomerName, CustomerSurName, CustomerFirstName, Appellation,
                                    IDType, IDNumber, Gender, Birthday, NativePlace, CountryID, 
                                    ProvinceID, CityID, PostCode, Address, MailAddress, IDAddress,
                                    HttpAddress, WorkPhone, HomePhone, MobilePhone, Pas, Email, Msn,
                                    QQ, LinkMan, HurryPhone,  "", Remark, AssociateType,
                                    LogName, LogPwd, NickName, CardNumber, Fax, DepartmentID, "", "", "", UserID, "", "", "", true, Bussiness, BussinessID, "");
        }

        public long AddIndividual(string CustomerName, string CustomerSurName, string CustomerFirstName, string Appellation,
                                    string IDType, string IDNumber, string Gender, string Birthday, string NativePlace, string CountryID,
                                    string ProvinceID, string CityID, string PostCode, string Address, string MailAddress, string IDAddress,
                                    string HttpAddress, string WorkPhone, string HomePhone, string MobilePhone, string Pas, string Email, string Msn,
                                    string QQ, string LinkMan, string HurryPhone, string Remark, string AssociateType,
                                    string LogName, string LogPwd, string NickName, string CardNumber, string Fax, string DepartmentID,
                                    string WorkUnit, string WorkPlace, string UserID,string CustomerType)
        {
            // Passes WorkUnit, WorkPlace and CustomerType through. DutyID, bank data and
            // CollectionNo are empty strings, and no log is written.
            return AddIndividual(CustomerName, CustomerSurName, CustomerFirstName, Appellation,
                                    IDType, IDNumber, Gender, Birthday, NativePlace, CountryID,
                                    ProvinceID, CityID, PostCode, Address, MailAddress, IDAddress,
                                    HttpAddress, WorkPhone, HomePhone, MobilePhone, Pas, Email, Msn,
                                    QQ, LinkMan, HurryPhone,  "", Remark, AssociateType,LogName, LogPwd, NickName, CardNumber, Fax,
                                    DepartmentID, WorkUnit, "", WorkPlace, UserID,CustomerType,"","",false,"","","");
        }

        public long AddIndividual(string CustomerName, string CustomerSurName, string CustomerFirstName, string Appellation,
                                 string IDType, string IDNumber, string Gender, string Birthday, string NativePlace, string CountryID,
                                 string ProvinceID, string CityID, string PostCode, string Address, string MailAddress, string IDAddress,
                                 string HttpAddress, string WorkPhone, string HomePhone, string MobilePhone, string Pas, string Email, string Msn,
                                 string QQ, string LinkMan, string HurryPhone,  string UrgentLinkAddress, string Remark, string AssociateType,
                                 string LogName, string LogPwd, string NickName, string CardNumber, string Fax, string DepartmentID,
                                 string WorkUnit, string WorkPlace, string UserID, string CustomerType,string BankID,string BankCardNumber)
        {
            // Adds BankID and BankCardNumber to the values passed through. DutyID and CollectionNo
            // go on as empty strings, and needLog is false.
            return AddIndividual(CustomerName, CustomerSurName, CustomerFirstName, Appellation,
                                    IDType, IDNumber, Gender, Birthday, NativePlace, CountryID,
                                    ProvinceID, CityID, PostCode, Address, MailAddress, IDAddress,
                                    HttpAddress, WorkPhone, HomePhone, MobilePhone, Pas, Email, Msn,
                                    QQ, LinkMan, HurryPhone, "", Remark, AssociateType, LogName, LogPwd, NickName, CardNumber, Fax,
                                    DepartmentID, WorkUnit, "", WorkPlace, UserID, CustomerType, BankID, BankCardNumber,false, "","","");
        }

//CollectionNo
        public long AddIndividual(string CustomerName, string CustomerSurName, string CustomerFirstName, string Appellation,
                                 string IDType, string IDNumber, string Gender, string Birthday, string NativePlace, string CountryID,
                                 string ProvinceID, string CityID, string PostCode, string Address, string MailAddress, string IDAddress,
                                 string HttpAddress, string WorkPhone, string HomePhone, string MobilePhone, string Pas, string Email, string Msn,
                                 string QQ, string LinkMan, string HurryPhone, string UrgentLinkAddress, string Remark, string AssociateType,
                                 string LogName, string LogPwd, string NickName, string CardNumber, string Fax, string DepartmentID,
                                 string WorkUnit, string WorkPlace, string UserID, string CustomerType, string BankID, string BankCardNumber, string CollectionNo)
        {
            // Works like the bank overload, with CollectionNo also passed through.
            return AddIndividual(CustomerName, CustomerSurName, CustomerFirstName, Appellation,
                                    IDType, IDNumber, Gender, Birthday, NativePlace, CountryID,
                                    ProvinceID, CityID, PostCode, Address, MailAddress, IDAddress,
                                    HttpAddress, WorkPhone, HomePhone, MobilePhone, Pas, Email, Msn,
                                    QQ, LinkMan, HurryPhone, "", Remark, AssociateType, LogName, LogPwd, NickName, CardNumber, Fax,
                                    DepartmentID, WorkUnit, "", WorkPlace, UserID, CustomerType, BankID, BankCardNumber, false, "", "", CollectionNo);
        }

        public long AddIndividual(string CustomerName, string CustomerSurName, string CustomerFirstName, string Appellation,
                                    string IDType, string IDNumber, string Gender, string Birthday, string NativePlace, string CountryID,
                                    string ProvinceID, string CityID, string PostCode, string Address, string MailAddress, string IDAddress,
                                    string HttpAddress, string WorkPhone, string HomePhone, string MobilePhone, string Pas, string Email, string Msn,
                                    string QQ, string LinkMan, string HurryPhone, string UrgentLinkAddress, string Remark, string AssociateType,
                                    string LogName, string LogPwd, string NickName, string CardNumber, string Fax, string DepartmentID,
                                    string WorkUnit, string DutyID, string WorkPlace, string UserID, string CustomerType, string BankID,
                                    string BankCardNumber, bool needLog, string Business, string BussinessID)
        {
            // Passes every value through, including needLog and the log business fields, and fills
            // only CollectionNo with an empty string.
            return AddIndividual(CustomerName, CustomerSurName, CustomerFirstName, Appellation,
                                    IDType, IDNumber, Gender, Birthday, NativePlace, CountryID,
                                    ProvinceID, CityID, PostCode, Address, MailAddress, IDAddress,
                                    HttpAddress, WorkPhone, HomePhone, MobilePhone, Pas, Email, Msn,
                                    QQ, LinkMan, HurryPhone, UrgentLinkAddress, Remark, AssociateType, LogName, LogPwd, NickName, CardNumber, Fax,
                                    DepartmentID, WorkUnit, DutyID, WorkPlace, UserID, CustomerType, BankID, BankCardNumber, needLog, Business, BussinessID, "");
        }


        /// <summary>
        /// 增加个人客户
        /// </summary>
        /// <param name="CustomerName">客户名称</param>
        /// <param name="CustomerSurName">客户姓</param>
        /// <param name="CustomerFirstName">客户名</param>
        /// <param name="Appellation">客户称呼</param>
        /// <param name="IDType">证件类型</param>
        /// <param name="IDNumber">身份证号</param>
        /// <param name="Gender">性别</param>
        /// <param name="Birthday">生日</param>
        /// <param name="NativePlace">籍贯</param>
        /// <param name="CountryID">国家</param>
        /// <param name="ProvinceID">省份</param>
        /// <param name="CityID">城市</param>
        /// <param name="PostCode">邮编</param>
        /// <param name="Address">居住地址</param>
        /// <param name="MailAddress">邮寄地址</param>
        /// <param name="IDAddress">身份证地址</param>
        /// <param name="HttpAddress">网站</param>
        /// <param name="WorkPhone">工作电话</param>
        /// <param name="HomePhone">家庭电话</param>
        /// <param name="MobilePhone">手机</param>
        /// <param name="Pas">传呼</param>
        /// <param name="Email">邮箱</param>
        /// <param name="Msn">MSN</param>
        /// <param name="QQ">QQ</param>
        /// <param name="LinkMan">常用上门联系人</param>
        /// <param name="HurryPhone">常用上门联系电话</param>
        /// <param name="Remark">备注</param>
        /// <param name="AssociateType">关联方式</param>
        /// <param name="LogName">登录名</param>
        /// <param name="LogPwd">登录密码 </param>
        /// <param name="NickName">昵称</param>
        /// <param name="CardNumber">会员卡号</param>
        /// <param name="Fax">传真</param>
        /// <param name="DepartmentID">直属单位ID</param>
        public long AddIndividual(string CustomerName, string CustomerSurName, string CustomerFirstName, string Appellation,
                                    string IDType, string IDNumber, string Gender, string Birthday, string NativePlace, string CountryID,
                                    string ProvinceID, string CityID, string PostCode, string Address, string MailAddress, string IDAddress,
                                    string HttpAddress, string WorkPhone, string HomePhone, string MobilePhone, string Pas, string Email, string Msn,
                                    string QQ, string LinkMan, string HurryPhone,  string UrgentLinkAddress, string Remark, string AssociateType,
                                    string LogName, string LogPwd, string NickName, string CardNumber, string Fax, string DepartmentID,
                                    string WorkUnit, string DutyID, string WorkPlace, string UserID, string CustomerType, string BankID, 
                                    string BankCardNumber, bool needLog,string Business,string BussinessID,string CollectionNo)
        {

            #region
            #region
            // The parameter is read directly here, not through IsPhoneNumberEncrypt, so a value
            // assigned to that property has no effect on this method. The returned table is
            // expected to hold at least one row.
            DataTable dt = new BelleRia.Ado.SystemParamValue().findByType("30250008");
            if (dt.Rows[0]["ParamValue"].ToString() == "1")
            {
                // When the parameter is "1", each of these five fields is encrypted if it is
                // non-empty and set to "" if it is null or empty. Otherwise all five pass through
                // unchanged. HurryPhone and the other text fields are never encrypted here.
                WorkPhone = string.IsNullOrEmpty(WorkPhone) ? "" : BelleRia.Base.PublicFuction.Encrypt(WorkPhone);
                HomePhone = string.IsNullOrEmpty(HomePhone) ? "" : BelleRia.Base.PublicFuction.Encrypt(HomePhone);
                MobilePhone = string.IsNullOrEmpty(MobilePhone) ? "" : BelleRia.Base.PublicFuction.Encrypt(MobilePhone);
                Fax = string.IsNullOrEmpty(Fax) ? "" : BelleRia.Base.PublicFuction.Encrypt(Fax);
                Pas = string.IsNullOrEmpty(Pas) ? "" : BelleRia.Base.PublicFuction.Encrypt(Pas);

            }
            #endregion
            #endregion

           


            // Receives the single MaxID row selected at the end of the batch.
            DataTable dt1 = new DataTable();
            try
            {
                // @@Error is saved right after each insert because every later statement resets
                // it. The customer row gets CustomerKind 1 and UserID as both WhoInput and
                // UpdateUserID, and CustomerID is then set to the new identity. The individual row
                // and an investigation row holding DutyID follow. The final select gives MaxID,
                // which is 0 when an error was captured; for example, a failed individual insert
                // returns 0 instead of the ID.
                string TableNameString =
                            "declare @MaxID bigint,@MaxCustomerID varchar(36),@CurrentError int \n" +
                            "begin transaction \n" +
                            "select @MaxCustomerID = 0 \n" +

                            "insert into Wygl_Tenement_CustomerInfo(CustomerID,CustomerName,CustomerKind,CardNumber,LogName,LogPwd,NickName,WhoInput,DepartmentID,CustomerType,UpdateUserID) \n" +
                            "values(@MaxCustomerID,'" + ToSqlText(CustomerName) + "',1,'" + ToSqlText(CardNumber) + "','" + ToSqlText(LogName) + "','" + ToSqlText(LogPwd) + "','" + ToSqlText(NickName) + "','" + ToSqlText(UserID) + "','" + ToSqlText(DepartmentID) + "','" + ToSqlText(CustomerType) + "','" + ToSqlText(UserID) + "') \n" +
                            "select @CurrentError = @@Error \n" +
                        "select @MaxID= SCOPE_IDENTITY() \n" +
                            "update Wygl_Tenement_CustomerInfo set CustomerID=@MaxID where ID=@MaxID\t \n " +
                            "select @MaxCustomerID=@MaxID\t \n" +

                            "if @CurrentError<>0 \n" +
                            "begin \n" +
                            "    rollback transaction \n" +
                            "end \n" +
                            "else begin \n" +
                            "    insert into Wygl_Tenement_IndividualInfo(CustomerID,CustomerSurName,CustomerFirstName,Appellation,IDType,IDNumber,Gender, \n" +
                            "        Birthday,NativePlace,CountryID,ProvinceID,CityID,PostCode,Address,MailAddress,IDAddress,HttpAddress,WorkPhone,HomePhone, \n" +
                            "        MobilePhone,Pas,Email,Msn,QQ,LinkMan,HurryPhone,UrgentLinkAddress,AssociateType,Fax,Remark,WorkUnit,WorkPlace,BankID,BankCardNumber,CollectionNo) \n" +
                            "    values(@MaxID,'" + ToSqlText(CustomerSurName) + "','" + ToSqlText(CustomerFirstName) + "','" + ToSqlText(Appellation) + "','" + ToSqlText(IDType) + "','" + ToSqlText(IDNumber) + "','" + ToSqlText(Gender) + "', \n" +
                            "'" + ToSqlText(Birthday) + "','" + ToSqlText(NativePlace) + "','" + ToSqlText(CountryID) + "','" + ToSqlText(ProvinceID) + "','" + ToSqlText(CityID) + "','" + ToSqlText(PostCode) + "','" + ToSqlText(Address) + "','" + ToSqlText(MailAddress) + "', \n" +
                            "'" + ToSqlText(IDAddress) + "','" + ToSqlText(HttpAddress) + "','" + ToSqlText(WorkPhone) + "','" + ToSqlText(HomePhone) + "','" + ToSqlText(MobilePhone) + "','" + ToSqlText(Pas) + "','" + ToSqlText(Email) + "','" + ToSqlText(Msn) + "','" + ToSqlText(QQ) + "','" + ToSqlText(LinkMan) + "', \n" +
                            "'" + ToSqlText(HurryPhone) + "','" + ToSqlText(UrgentLinkAddress) + "','" + ToSqlText(AssociateType) + "','" + ToSqlText(Fax) + "','" + ToSqlText(Remark) + "','" + ToSqlText(WorkUnit) + "','" + ToSqlText(WorkPlace) + "','" + ToSqlText(BankID) + "','" + ToSqlText(BankCardNumber) + "','" + ToSqlText(CollectionNo) + "') \n" +
                            "    select @CurrentError = @@Error \n" +
                            "    if @CurrentError<>0 \n" +
                            "    begin \n" +
                            "        rollback transaction \n" +
                            "    end \n" +
                            "    else \n" +
                            "    begin \n" +
                            "        INSERT INTO CRM_CustomerInvestigate(CustomerID,DutyID) VALUES(@MaxCustomerID,'" + ToSqlText(DutyID) + "') \r\n" +
                            "    end \n" +
                            "end \n" +
                            "select case when @CurrentError<>0 then 0 else @MaxID end MaxID \n" +
                            "commit transaction \r\n"
                            ;

                ReturnCode result = BelleRia.DataSource.Query(TableNameString, null, dt1);
                // A negative ReturnCode becomes an exception, which the catch below wraps again.
                if (result.Code < 0)
                {
                    throw new Exception(result.Message);
                }

                // The log text is built from the values after the encryption step. With encryption
                // on, the home and mobile phone therefore appear in it encrypted.
                if (needLog)
                {
                    // Read as text for the change-detail call. It is "0" when the batch reported
                    // an insert error.
                    string customerID = dt1.Rows[0]["MaxID"].ToString();

                    string Content = "客户姓名:" + CustomerName;
                    Content += ";居住地址:" + Address;
                    Content += ";家庭电话:" + HomePhone;
                    Content += ";手机:" + MobilePhone;
                    Content += ";性别:" + Gender;


                    // AddCustomerChangeDetail records the change for the new customer, with UserID
                    // converted by CStrToInt64. A negative ReturnCode aborts with its message.
                    result = AddCustomerChangeDetail(
                        customerID,
                    Business,
                       Content,
                     PublicFuction.CStrToInt64(UserID),
                 BussinessID
                        );
                    if (result.Code<0)
                    {
                        throw new Exception(result.Message);
                    }
                }
                // Returns the MaxID from the batch: the new customer ID, or 0 when an insert error
                // was captured.
                return PublicFuction.CNullToInt64(dt1.Rows[0]["MaxID"]);
            }
            catch (Exception ex)
            {
                // Rethrows as a plain Exception that carries only the message, so callers see
                // neither the original exception type nor its stack trace.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 修改个人客户
        /// </summary>
        /// <param name="CustomerName">客户名称</param>
        /// <param name="CustomerSurName">客户姓</param>
        /// <param name="CustomerFirstName">客户名</param>
        /// <param name="Appellation">客户称呼</param>
        /// <param name="IDType">证件类型</param>
        /// <param name="IDNumber">身份证号</param>
        /// <param name="Gender">性别</param>
        /// <param name="Birthday">生日</param>
        /// <param name="NativePlace">籍贯</param>
        /// <param name="CountryID">国家</param>
        /// <param name="ProvinceID">省份</param>
        /// <param name="CityID">城市</param>
        /// <param name="PostCode">邮编</param>
        /// <param name="Address">居住地址</param>
        /// <param name="MailAddress">邮寄地址</param>
        /// <param name="IDAddress">身份证地址</param>
        /// <param name="HttpAddress">网站</param>
        /// <param name="WorkPhone">工作电话</param>
        /// <param name="HomePhone">家庭电话</param>
        /// <param name="MobilePhone">手机</param>
        /// <param name="Pas">传呼</param>
        /// <param name="Email">邮箱</param>
        /// <param name="Msn">MSN</param>
        /// <param name="QQ">QQ</param>
        /// <param name="LinkMan">常用上门联系人</param>
        /// <param name="HurryPhone">常用上门联系电话</param>
        /// <param name="Remark">备注</param>
        /// <param name="AssociateType">关联方式</param>
        /// <param name="LogName">登录名</param>
        /// <param name="LogPwd">登录密码 </param>
        /// <param name="NickName">昵称</param>
        /// <param name="CardNumber">会员卡号</param>
        /// <param name="Fax">传真</param>
        /// <param name="HouseID">房屋ID</param>
        /// <param name="TableFlag">产权产籍标志</param>
        /// <param name="CustomerID">客户ID</param>
        /// <param name="DepartmentID">直属单位ID</param>

        public void EditIndividual(string CustomerName, string CustomerSurName, string CustomerFirstName, string Appellation,
                                    string IDType, string IDNumber, string Gender, string Birthday, string NativePlace, string CountryID,
                                    string ProvinceID, string CityID, string PostCode, string Address, string MailAddress, string IDAddress,
                                    string HttpAddress, string WorkPhone, string HomePhone, string MobilePhone, string Pas, string Email, string Msn,
                                    string QQ, string LinkMan, string HurryPhone, string Remark, string AssociateType,
                                    string LogName, string LogPwd, string NickName, string CardNumber, string Fax, string HouseID, string TableFlag,
                                    string CustomerID, string DepartmentID)
        {
            // Forwards every argument to the EditIndividual overload that takes two more trailing
            // parameters, and passes empty strings for both.
            EditIndividual(CustomerName, CustomerSurName, CustomerFirstName, Appellation,
                                   IDType, IDNumber, Gender, Birthday, NativePlace, CountryID,
                                   ProvinceID, CityID, PostCode, Address, MailAddress, IDAddress,
                                   HttpAddress, WorkPhone, HomePhone, MobilePhone, Pas, Email, Msn,
                                   QQ, LinkMan, HurryPhone, Remark, AssociateType,
                                    LogName, LogPwd, NickName, CardNumber, Fax, HouseID, TableFlag,
                                   CustomerID, DepartmentID, "", "");

        }

    }
}
