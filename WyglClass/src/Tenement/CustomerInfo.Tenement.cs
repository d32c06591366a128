/*
 * Adds to the partial CustomerInfo class the lookups and SQL builders its customer editing relies
 * on. Reads go straight through DataSource.Query and return DataTables. JoinUpdateSql and
 * GetBusinessSaveString only build SQL text for a caller to run. EditIndividual encrypts phones
 * when IsPhoneNumberEncrypt is true and runs one batch updating the customer, the personal row and
 * the main-house flags. With a business given, it then logs the change through
 * AddCustomerChangeDetail, using the phones as they were before encryption. QueryCustomer and
 * EditIndividual turn a failed ReturnCode into an exception, while AddCustomerChangeDetail returns
 * it.
 */
using System;
using System.Collections;
using System.Data;
using System.Text;
using BelleRia;
using BelleRia.Base;

namespace WyglClass.Tenement
{
    /// <summary>
    /// CustomerInfo members that its other parts call and that no part holds.
    /// </summary>
    public partial class CustomerInfo
    {
        /// <summary>1 when the site runs with partition databases (appSettings UsingDBAccess = "1").</summary>
        public int IsUsingDBAccess
        {
            // The setting is read on every access. Any value other than exactly "1", a missing key
            // included, gives 0.
            get { return System.Configuration.ConfigurationManager.AppSettings["UsingDBAccess"] == "1" ? 1 : 0; }
        }

        public int GetCompanyID()
        {
            return BelleRia.Ado.SystemCompany.Company.CompanyID;
        }

        /// <summary>The customer's own row (its main house in HouseID).</summary>
        public DataTable FindCustomer(string ID)
        {
            DataTable dt = new DataTable();
            // A null or empty ID runs no query and returns an empty DataTable with no columns.
            if (!string.IsNullOrEmpty(ID))
            {
                ParameterList pl = new ParameterList();
                pl.addParameter("@ID", SqlDbType.VarChar, 0, ID);
                DataSource.Query("select * from Wygl_Tenement_CustomerInfo where ID=@ID", pl, dt);
            }
            return dt;
        }

        /// <summary>The main centre's house row for a partition house.</summary>
        public DataTable FindMasterHouseID(string HouseID, long dbid)
        {
            // Delegates to a new OwnerInfo; nothing is added here.
            return new OwnerInfo().FindMasterHouseID(HouseID, dbid);
        }

        /// <summary>Departments the user manages (System_UserPermission.ManageDepartmentsID); "0" means all.</summary>
        public string getManagerDepart(string UserID)
        {
            ParameterList pl = new ParameterList();
            // A null UserID is sent as an empty string.
            pl.addParameter("@UserID", SqlDbType.NVarChar, 0, UserID ?? "");
            DataTable dt = new DataTable();
            DataSource.Query("SELECT ManageDepartmentsID FROM System_UserPermission WHERE UserID=@UserID", pl, dt);
            // Only exactly one matching row counts. None or several give "", which differs from
            // the "0" that means all departments.
            return dt.Rows.Count == 1 ? PublicFuction.CNullToStr(dt.Rows[0]["ManageDepartmentsID"]) : "";
        }

        /// <summary>A link phone holds one or more numbers separated by commas, each encrypted on its own.</summary>
        public string DecryptLinkPhone(string phone)
        {
            // A null phone is treated as "", which splits into one empty part. The number of parts
            // is preserved, so the result has as many commas as the input.
            string[] parts = (phone ?? "").Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                // Each part is trimmed before decrypting. A blank part skips Decrypt, and when
                // Decrypt yields null or empty the part is kept as stored, untrimmed.
                string plain = parts[i].Trim().Length == 0 ? "" : PublicFuction.Decrypt(parts[i].Trim());
                parts[i] = string.IsNullOrEmpty(plain) ? parts[i] : plain;
            }
            return string.Join(",", parts);
        }

        /// <summary>
        /// "Column=value,..." for each form key of the list present in the Hashtable. The key's first letter is its
        /// kind ('s' text, 'i' number) and the rest the column; values follow FormatAdd (empty is Null, "@x" is SQL).
        /// </summary>
        public string JoinUpdateSql(Hashtable ht, string[] keys)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string key in keys)
            {
                // The Hashtable indexer returns null for an absent key, so keys missing from the
                // table add nothing, while a key present with an empty value writes Null.
                if (ht[key] == null)
                {
                    continue;
                }
                string value = ht[key].ToString();
                // The '@' test comes before the kind test, so "@..." wins even for an 'i' key.
                // Example: keys {"sName","iAge"} with values "abc" and "30" give
                // Name=N'abc',Age=30, with the text first passed through ToSqlText.
                string sql = value.Length == 0 ? "Null"
                    : value.StartsWith("@") ? PublicFuction.CStrToSqlStr(value)
                    : key.StartsWith("i") ? PublicFuction.CNullToInt64(value).ToString()
                    : "N'" + ToSqlText(value) + "'";
                // Substring(1) drops the kind letter to get the column. A comma goes only between
                // entries, and no present keys give "".
                sb.Append((sb.Length == 0 ? "" : ",") + key.Substring(1) + "=" + sql);
            }
            return sb.ToString();
        }

        /// <summary>
        /// SQL that stores the customer's business flags: the customer type flags and the special identity, for the
        /// customer whose ID is the SQL expression idExpr (a number or a variable such as @ID). Empty values change nothing.
        /// </summary>
        public string GetBusinessSaveString(string idExpr, string customerType, string specialIdentity)
        {
            StringBuilder sb = new StringBuilder();
            // An expression starting with '@' is used as given. Anything else is written as the
            // number CNullToInt64 returns for it.
            string id = idExpr.StartsWith("@") ? idExpr : PublicFuction.CNullToInt64(idExpr).ToString();
            // Each non-empty flag adds its own UPDATE line. Both empty give an empty string, so
            // running the result changes nothing.
            if (!string.IsNullOrEmpty(customerType))
            {
                sb.AppendLine("    update Wygl_Tenement_CustomerInfo set CustomerType='" + ToSqlText(customerType) + "' where ID=" + id);
            }
            if (!string.IsNullOrEmpty(specialIdentity))
            {
                sb.AppendLine("    update Wygl_Tenement_CustomerInfo set SpecialIdentity='" + ToSqlText(specialIdentity) + "' where ID=" + id);
            }
            return sb.ToString();
        }

        /// <summary>Logs a change of a customer's details for a business (Wygl_Tenement_CustomerChangeDetail).</summary>
        public ReturnCode AddCustomerChangeDetail(string CustomerID, string Business, string Content, long UserID, string BusinessID)
        {
            ParameterList pl = new ParameterList();
            // The customer ID is converted to a number, and null text arguments are stored as
            // empty strings. CreateDate comes from the server's getdate().
            pl.addParameter("@CustomerID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(CustomerID));
            pl.addParameter("@Business", SqlDbType.NVarChar, 0, Business ?? "");
            pl.addParameter("@Content", SqlDbType.NVarChar, 0, Content ?? "");
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, UserID);
            pl.addParameter("@BusinessID", SqlDbType.NVarChar, 0, BusinessID ?? "");
            return DataSource.Execute("insert into Wygl_Tenement_CustomerChangeDetail(CustomerID,Business,Content,UserID,BusinessID,CreateDate) "
                + "values(@CustomerID,@Business,@Content,@UserID,@BusinessID,getdate())", pl);
        }

        /// <summary>Customers that match the condition string (no paging), newest first.</summary>
        public DataTable QueryCustomer(string Condition, string UserID, string OrderBy)
        {
            StringBuilder sbSql = new StringBuilder();
            // The text from GetCteString is placed ahead of the select statement.
            sbSql.AppendLine(GetCteString(Condition));
            sbSql.AppendLine("select distinct a.*,d.WorkPhone,d.HomePhone,d.MobilePhone,c.LinkPhone,c.LinkMobilePhone,y.HouseName");
            sbSql.AppendLine("     from Wygl_Tenement_CustomerInfo a WITH(NOLOCK) ");
            sbSql.AppendLine(GetCustomeJoinSql());
            // 1=1 keeps the WHERE valid when GetConditionSql adds no condition.
            sbSql.AppendLine("where 1=1 ");
            sbSql.AppendLine(GetConditionSql(Condition, UserID, 0));
            // OrderBy is inserted verbatim; an empty value sorts newest ID first.
            sbSql.AppendLine("order by " + (string.IsNullOrEmpty(OrderBy) ? "a.ID desc" : OrderBy));
            DataTable dt = new DataTable();
            // No parameters are passed, so every condition is already inline in the SQL text. A
            // negative code becomes an exception carrying rc.Message.
            ReturnCode rc = DataSource.Query(sbSql.ToString(), null, dt);
            if (rc.Code < 0)
            {
                throw new Exception(rc.Message);
            }
            // Rows go through DecryptPhone before being returned.
            return DecryptPhone(dt);
        }

        /// <summary>
        /// Edits an individual customer: the customer row and the personal details (phones encrypted when param
        /// 30250008 is 1), and the main-house flag of the house (TableFlag "0" owner, else renter); with a business
        /// given, the change is logged.
        /// </summary>
        public void EditIndividual(string CustomerName, string CustomerSurName, string CustomerFirstName, string Appellation,
                                    string IDType, string IDNumber, string Gender, string Birthday, string NativePlace, string CountryID,
                                    string ProvinceID, string CityID, string PostCode, string Address, string MailAddress, string IDAddress,
                                    string HttpAddress, string WorkPhone, string HomePhone, string MobilePhone, string Pas, string Email, string Msn,
                                    string QQ, string LinkMan, string HurryPhone, string Remark, string AssociateType,
                                    string LogName, string LogPwd, string NickName, string CardNumber, string Fax, string HouseID, string TableFlag,
                                    string CustomerID, string DepartmentID, string Business, string BusinessID)
        {
            // The unencrypted home and mobile numbers are kept so the change log below records
            // readable values.
            string plainHome = HomePhone, plainMobile = MobilePhone;
            if (IsPhoneNumberEncrypt == true)
            {
                // Null or empty values become "" without calling Encrypt.
                WorkPhone = string.IsNullOrEmpty(WorkPhone) ? "" : PublicFuction.Encrypt(WorkPhone);
                HomePhone = string.IsNullOrEmpty(HomePhone) ? "" : PublicFuction.Encrypt(HomePhone);
                MobilePhone = string.IsNullOrEmpty(MobilePhone) ? "" : PublicFuction.Encrypt(MobilePhone);
                Fax = string.IsNullOrEmpty(Fax) ? "" : PublicFuction.Encrypt(Fax);
                Pas = string.IsNullOrEmpty(Pas) ? "" : PublicFuction.Encrypt(Pas);
            }
            // All statements run as one batch. Every main-house flag of the customer is cleared in
            // both RentMaster and Sales, then one is set: the Sales row with TenementStatus '1'
            // for an owner, otherwise the RentMaster row with IsCeased '1'. If that row doesn't
            // exist, the customer ends with no main house.
            string sql = "update Wygl_Tenement_CustomerInfo set CustomerName=@CustomerName,CardNumber=@CardNumber,LogName=@LogName,LogPwd=@LogPwd,"
                + "NickName=@NickName,HouseID=@HouseID,DepartmentID=@DepartmentID,UpdateDate=getdate() where ID=@CustomerID;\n"
                + "update Wygl_Tenement_IndividualInfo set CustomerSurName=@CustomerSurName,CustomerFirstName=@CustomerFirstName,Appellation=@Appellation,"
                + "IDType=@IDType,IDNumber=@IDNumber,Gender=@Gender,Birthday=@Birthday,NativePlace=@NativePlace,CountryID=@CountryID,ProvinceID=@ProvinceID,"
                + "CityID=@CityID,PostCode=@PostCode,Address=@Address,MailAddress=@MailAddress,IDAddress=@IDAddress,HttpAddress=@HttpAddress,"
                + "WorkPhone=@WorkPhone,HomePhone=@HomePhone,MobilePhone=@MobilePhone,Pas=@Pas,Email=@Email,Msn=@Msn,QQ=@QQ,LinkMan=@LinkMan,"
                + "HurryPhone=@HurryPhone,Remark=@Remark,AssociateType=@AssociateType,Fax=@Fax where CustomerID=@CustomerID;\n"
                + "update Wygl_Tenement_RentMaster set IsMainHouse='0' where RentCustomerID=@CustomerID and IsMainHouse='1';\n"
                + "update Wygl_Tenement_Sales set IsMainHouse='0' where CustomerID=@CustomerID and IsMainHouse='1';\n"
                + (TableFlag == "0"
                    ? "update Wygl_Tenement_Sales set IsMainHouse='1' where CustomerID=@CustomerID and HouseID=@HouseID and TenementStatus='1';\n"
                    : "update Wygl_Tenement_RentMaster set IsMainHouse='1' where RentCustomerID=@CustomerID and HouseID=@HouseID and IsCeased='1';\n");
            ParameterList pl = new ParameterList();
            // names and values are parallel arrays matched by index. A new column needs an entry
            // at the same position in both, or the wrong value is bound; a values array shorter
            // than names throws.
            string[] names = { "CustomerName", "CardNumber", "LogName", "LogPwd", "NickName", "HouseID", "DepartmentID", "CustomerID",
                "CustomerSurName", "CustomerFirstName", "Appellation", "IDType", "IDNumber", "Gender", "Birthday", "NativePlace", "CountryID",
                "ProvinceID", "CityID", "PostCode", "Address", "MailAddress", "IDAddress", "HttpAddress", "WorkPhone", "HomePhone", "MobilePhone",
                "Pas", "Email", "Msn", "QQ", "LinkMan", "HurryPhone", "Remark", "AssociateType", "Fax" };
            string[] values = { CustomerName, CardNumber, LogName, LogPwd, NickName, HouseID, DepartmentID, CustomerID,
                CustomerSurName, CustomerFirstName, Appellation, IDType, IDNumber, Gender, Birthday, NativePlace, CountryID,
                ProvinceID, CityID, PostCode, Address, MailAddress, IDAddress, HttpAddress, WorkPhone, HomePhone, MobilePhone,
                Pas, Email, Msn, QQ, LinkMan, HurryPhone, Remark, AssociateType, Fax };
            for (int i = 0; i < names.Length; i++)
            {
                // Every value, including IDs and dates, is bound through AddTextParameter.
                AddTextParameter(pl, "@" + names[i], values[i]);
            }
            ReturnCode rc = DataSource.Execute(sql, pl);
            if (rc.Code < 0)
            {
                // A failed update throws here, so no change log is written for it.
                throw new Exception(rc.Message);
            }
            if (!string.IsNullOrEmpty(Business))
            {
                // The log records the name, address, plain home and mobile phone and gender. The
                // user comes from SystemUsers.UserID, not from an argument.
                rc = AddCustomerChangeDetail(CustomerID, Business, "客户姓名:" + CustomerName + ";居住地址:" + Address + ";家庭电话:" + plainHome
                    + ";手机:" + plainMobile + ";性别:" + Gender, BelleRia.Ado.SystemUsers.UserID, BusinessID);
                if (rc.Code < 0)
                {
                    throw new Exception(rc.Message);
                }
            }
        }
    }
}
