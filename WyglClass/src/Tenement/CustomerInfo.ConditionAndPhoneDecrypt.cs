/*
 * Builds the SQL condition fragment for the customer search from a packed condition string, and
 * decrypts or encrypts phone-related values in customer data. GetConditionSql turns the condition
 * into a Hashtable through ConvertCondition, then appends one " and …" clause for each filled-in
 * field. Free text goes through EscapeSqlText, and id lists go through ToNumberList so only
 * integers reach the SQL. The DecryptPhone overloads share one worker that matches the requested
 * column names against the table and rewrites non-empty cells in place.
 */
using System;
using System.Data;
using System.Collections;
using BelleRia.Base;
using BelleRia.Ado;
namespace WyglClass.Tenement
{
    public partial class CustomerInfo
    {
        /// <summary>
        /// 组合检索条件查询Sql
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="condition"></param>
        /// <returns></returns>
        private string GetConditionSql(string condition, string userId, int isDepartment)
        {
            // Every clause starts with " and", so an empty condition returns "" and the result can
            // be appended directly after an existing WHERE.
            string sqlCondition = "";
            Hashtable ht = ConvertCondition(condition);

            //客户编码
            if (PublicFuction.CNullToStr(ht["txtCustomerID"]) != "")
            {
                // An exact match; EscapeSqlText doubles single quotes, so ab'c becomes 'ab''c'
                // inside the literal.
                sqlCondition += " and a.CustomerID='" + EscapeSqlText(PublicFuction.CNullToStr(ht["txtCustomerID"])) + "'";
            }
            //组织架构
            if (PublicFuction.CNullToStr(ht["sDepartmentID"]) != "" && PublicFuction.CNullToStr(ht["sDepartmentID"]) != "0")
            {
                // Appending -1 keeps the list well formed; for example "3,x,5" gives IN (3,5,-1),
                // and a list with no numbers gives IN (NULL,-1).
                sqlCondition += " and a.DepartmentID IN (" + ToNumberList(PublicFuction.CNullToStr(ht["sDepartmentID"])) + ",-1)";
            }
            //客户名称
            if (PublicFuction.CNullToStr(ht["txtCustomerName"]) != "")
            {
                // Matches either a substring through LIKE or the exact name as an N-prefixed
                // Unicode literal; %, _ and [ in the input keep their LIKE meaning.
                sqlCondition += " and (a.CustomerName like '%" + EscapeSqlText(PublicFuction.CNullToStr(ht["txtCustomerName"])) + "%' or a.CustomerName=N'" + EscapeSqlText(PublicFuction.CNullToStr(ht["txtCustomerName"])) + "')";
            }
            //登录名
            if (PublicFuction.CNullToStr(ht["txtLogName"]) != "")
            {
                sqlCondition += " and a.LogName like '%" + EscapeSqlText(PublicFuction.CNullToStr(ht["txtLogName"])) + "%'";
            }
            //客户昵称
            if (PublicFuction.CNullToStr(ht["txtNickName"]) != "")
            {
                sqlCondition += " and a.NickName like '%" + EscapeSqlText(PublicFuction.CNullToStr(ht["txtNickName"])) + "%'";
            }
            //客户类型：个人客户or个体工商户 or 企业客户
            if (PublicFuction.CNullToStr(ht["CblCustomerKind"]) != "")
            {
                // Quotes are escaped before commas are expanded, so "1,3" becomes in ('1','3').
                sqlCondition += " and a.CustomerKind in ('" + EscapeSqlText(PublicFuction.CNullToStr(ht["CblCustomerKind"])).Replace(",", "','") + "')";
            }
            //修改时间
            if (PublicFuction.CDateToStr(ht["txtUpdateDateBegin"]) != "")
            {
                // Style 120 cut to 10 characters yields yyyy-mm-dd text, so both bounds compare
                // whole days inclusively as strings.
                sqlCondition += " and convert(varchar(10),A.UpdateDate,120) >= '" + PublicFuction.CDateToStr(ht["txtUpdateDateBegin"]) + "'";
            }
            if (PublicFuction.CDateToStr(ht["txtUpdateDateEnd"]) != "")
            {
                sqlCondition += " and convert(varchar(10),A.UpdateDate,120) <= '" + PublicFuction.CDateToStr(ht["txtUpdateDateEnd"]) + "'";
            }
            //客户状态
            if (PublicFuction.CNullToStr(ht["CblStatus"]) != "")
            {
                sqlCondition += " and a.CustomerStatus in (" + ToNumberList(PublicFuction.CNullToStr(ht["CblStatus"])) + ")";
            }
            //租约签署状态
            if (PublicFuction.CNullToStr(ht["CblSignType"]) != "")
            {
                // The subquery keeps customers with a current main-house record and bank data for
                // that same house; the WHERE built next chooses among signing states.
                sqlCondition += " and a.ID IN ( Select A.ID From Wygl_Tenement_CustomerInfo A WITH(NOLOCK) \n Inner Join Wygl_Tenement_Sales S WITH(NOLOCK) On A.ID=S.CustomerID And S.TenementStatus='1' AND S.IsMainHouse=1  \n Inner Join Wygl_Tenement_CustomerBankInfo bank WITH(NOLOCK) On A.ID = bank.CustomerID AND S.HouseID = bank.HouseID ";
                var CblSignType = PublicFuction.CNullToStr(ht["CblSignType"]);
                var whereMonth = " Where ";
                // Each selected digit adds an OR branch that ends in "or". AND binds tighter than
                // OR in SQL, so each IsSigned/SignedDate pair stays grouped; for example "0,2"
                // keeps unsigned rows and rows whose SignedDate is already past.
                if (CblSignType.Contains("0"))
                {
                    whereMonth += " bank.IsSigned = 0 or";
                }
                if (CblSignType.Contains("1"))
                {
                    whereMonth += " bank.IsSigned = 1 and bank.SignedDate >= GETDATE() or";
                }
                if (CblSignType.Contains("2"))
                {
                    whereMonth += " bank.IsSigned = 1 and bank.SignedDate < GETDATE() or";
                }
                if (!string.IsNullOrEmpty(whereMonth))
                {
                    // Cuts the last two characters, which removes the trailing "or" of the final
                    // branch.
                    whereMonth = whereMonth.Substring(0, whereMonth.Length - 2);
                }
                // The closing parenthesis ends the "a.ID IN (" subquery opened above.
                sqlCondition += whereMonth + ")";
            }
            //联系电话
            if (PublicFuction.CNullToStr(ht["txtPhone"]) != "")
            {
                // The escaped text is searched in six phone and fax columns of aliases D and C, so
                // the query this fragment joins must define those aliases.
                string phone = EscapeSqlText(PublicFuction.CNullToStr(ht["txtPhone"]));
                sqlCondition += " And ( \n Isnull(D.WorkPhone,'') like '%" + phone + "%' \n" +
                    " Or Isnull(D.HomePhone,'') like '%" + phone + "%' \n" +
                    " Or Isnull(D.MobilePhone,'') like '%" + phone + "%' \n" +
                    " Or Isnull(C.LinkPhone,'' )like '%" + phone + "%' \n" +
                    " Or Isnull(C.LinkFax,'') like '%" + phone + "%' \n" +
                    " Or Isnull(D.Pas,'') like '%" + phone + "%' \n ) \n";
            }
            //客户属性
            if (PublicFuction.CNullToStr(ht["CblCustomerType"]) != "")
            {
                // CustomerType is read as a flag string in which a '1' at position n marks
                // attribute n. The first selected digit opens " And ( " and later ones add " OR ",
                // so "2,5" tests positions 2 and 5 with OR.
                string sqlType = "";
                if (PublicFuction.CNullToStr(ht["CblCustomerType"]).IndexOf("1") >= 0)
                {
                    sqlType += " And ( Substring(a.CustomerType,1,1)='1' ";
                }
                if (PublicFuction.CNullToStr(ht["CblCustomerType"]).IndexOf("2") >= 0)
                {
                    sqlType += sqlType.Equals("") ? " And ( " : " OR ";
                    sqlType += " Substring(a.CustomerType,2,1)='1' ";
                }
                if (PublicFuction.CNullToStr(ht["CblCustomerType"]).IndexOf("3") >= 0)
                {
                    sqlType += sqlType.Equals("") ? " And ( " : " OR ";
                    sqlType += " Substring(a.CustomerType,3,1)='1' ";
                }
                if (PublicFuction.CNullToStr(ht["CblCustomerType"]).IndexOf("4") >= 0)
                {
                    sqlType += sqlType.Equals("") ? " And ( " : " OR ";
                    sqlType += " Substring(a.CustomerType,4,1)='1' ";
                }
                if (PublicFuction.CNullToStr(ht["CblCustomerType"]).IndexOf("5") >= 0)
                {
                    sqlType += sqlType.Equals("") ? " And ( " : " OR ";
                    sqlType += " Substring(a.CustomerType,5,1)='1' ";
                }
                if (PublicFuction.CNullToStr(ht["CblCustomerType"]).IndexOf("6") >= 0)
                {
                    sqlType += sqlType.Equals("") ? " And ( " : " OR ";
                    sqlType += " Substring(a.CustomerType,6,1)='1' ";
                }
                // This parenthesis closes the group opened by the first selected digit.
                sqlCondition += sqlType + " ) \n";
            }
            //证件号码
            if (PublicFuction.CNullToStr(ht["txtCardNumber"]) != "")
            {
                sqlCondition += " and a.CardNumber like '%" + EscapeSqlText(PublicFuction.CNullToStr(ht["txtCardNumber"])) + "%'";
            }
            // User "1" skips the house-permission restriction.
            if (userId != "1")
            {
                SystemParamValue sys = new SystemParamValue();
                string paramV = sys.getParamValue("30255020", "1"); //Query排查的时候，管理权限层级参数控制
                // Only a parameter value of 1 turns on the restriction to the operator's houses.
                if (PublicFuction.CNullToInt(paramV) == 1)//参数为1，以管理权限的层级限制
                {
                    // This applies only when no house name is given.
                    if (PublicFuction.CNullToStr(ht["txtHouseName"]).Equals(""))
                    {
                        // Allowed houses are those whose ancestor path plus own id contains
                        // '|'+assigned id+'|' (an assigned house and its descendants), the
                        // assigned houses themselves, and 0. For example, if ancestorid were
                        // '|1|4|' and id 9, the path '|1|4|9|' matches an assignment of 4.
                        sqlCondition += " and ss.HouseID in (select hi.ID from CRM_HouseInfo hi WITH(NOLOCK), CRM_OperatorHouse oh WITH(NOLOCK)  where hi.ancestorid + convert(varchar(20),hi.id )+ '|' like '%|'+CONVERT(varchar, oh.HouseID)+'|%'  and oh.OperatorCode='" + EscapeSqlText(userId) + "' union select HouseID from CRM_OperatorHouse WITH(NOLOCK) where OperatorCode='" + EscapeSqlText(userId) + "' union select 0 ) ";
                    }
                }
            }
            //工位/车位
            if (!PublicFuction.CNullToStr(ht["txtCarNumber"]).Equals(""))
            {
                // The same text is matched against the site id and the vehicle identifiers of auto
                // records.
                string SiteID = EscapeSqlText(PublicFuction.CNullToStr(ht["txtCarNumber"]));
                sqlCondition += " and a.ID IN ( Select CustomerID From Wygl_Tenement_AutoRecord WITH(NOLOCK) \n" +
                    " Where SiteID like '%" + SiteID + "%' \n" +
                    " Or AutoID like '%" + SiteID + "%' \n" +
                    " Or AutoBodyID like '%" + SiteID + "%' \n" +
                    " Or AutoMotorID like '%" + SiteID + "%' \n" +
                    " ) \n";
            }
            //房屋
            if (!PublicFuction.CNullToStr(ht["txtHouseID"]).Equals(""))
            {
                // meg restricts owner rows and meg1 restricts renter rows; both start as 1=1. If
                // only the owner box is checked, the result is (… TenementStatus='1') or (1=0), so
                // only current owners match. If neither box is checked, any relation matches. The
                // house set comes from a CTE named cte that the enclosing query must define.
                string meg = "(1=1";
                string meg1 = "(1=1";
                if (PublicFuction.CNullToStr(ht["ckbIsCurOwner"]).Equals("1"))
                {
                    meg += " and TenementStatus='1'";
                    if (!PublicFuction.CNullToStr(ht["ckbIsCurRenter"]).Equals("1"))
                    {
                        meg1 = "(1=0";
                    }
                }
                if (PublicFuction.CNullToStr(ht["ckbIsCurRenter"]).Equals("1"))
                {
                    meg1 += " and IsCeased='1'";
                    if (!PublicFuction.CNullToStr(ht["ckbIsCurOwner"]).Equals("1"))
                    {
                        meg = "(1=0";
                    }
                }
                meg += ")";
                meg1 += ")";
                sqlCondition += " and a.ID IN (SELECT ID FROM dbo.Wygl_Tenement_CustomerHouse_View WITH(NOLOCK) WHERE HouseID IN(SELECT ID FROM cte)";
                sqlCondition += " and (" + meg + " or " + meg1 + ")";
                sqlCondition += ")";

            }
            //房屋名称
            if (!PublicFuction.CNullToStr(ht["txtHouseName"]).Equals(""))
            {
                // Left joins let a customer match through either a sale or a rent record whose
                // house has a matching ResID, ResName or HouseName.
                string sql = PublicFuction.CStrToSqlStr(PublicFuction.CNullToStr(ht["txtHouseName"]));
                sqlCondition += " and a.ID IN ( Select A.ID From Wygl_Tenement_CustomerInfo A WITH(NOLOCK) \n" +
                    " Left Join Wygl_Tenement_Sales S WITH(NOLOCK) On A.ID=S.CustomerID --And S.TenementStatus='1' \n" +
                    " Left Join Wygl_Tenement_RentMaster R WITH(NOLOCK) On A.ID=R.RentCustomerID --And R.IsCeased='1' \n" +
                    " Where S.HouseID IN( Select ID From Crm_HouseInfo y WITH(NOLOCK) \n" +
                    "	Where  ResID like  '%" + sql + "%' Or ResName like  '%" + sql + "%' Or HouseName like  '%" + sql + "%'\n" +
                    " ) \n Or R.HouseID  IN( Select ID From Crm_HouseInfo y WITH(NOLOCK) \n" +
                    "	Where ResID like  '%" + sql + "%' Or ResName like  '%" + sql + "%' Or HouseName like  '%" + sql + "%' \n" +
                    " ) \n ) \n";
            }
            //备用联系人
            if (PublicFuction.CNullToStr(ht["txtRelationCustomer"]) != "")
            {
                // Aliases cus and ind, used here and in the next filter, must exist in the
                // enclosing query.
                string RelationCustomer = EscapeSqlText(PublicFuction.CNullToStr(ht["txtRelationCustomer"]));
                sqlCondition += " and cus.CustomerName like '%" + RelationCustomer + "%' \n";
            }
            //备用联系人联系电话
            if (PublicFuction.CNullToStr(ht["txtRelationCustomerPhone"]) != "")
            {
                string RelationCustomerPhone = EscapeSqlText(PublicFuction.CNullToStr(ht["txtRelationCustomerPhone"]));
                sqlCondition += " and (ind.WorkPhone like '%" + RelationCustomerPhone + "%' \n OR ind.HomePhone like '%" + RelationCustomerPhone + "%' OR ind.MobilePhone like '%" + RelationCustomerPhone + "%' \n OR ind.Pas like '%" + RelationCustomerPhone + "%') \n";
            }
            //最后编辑人
            if (PublicFuction.CNullToStr(ht["LastEditor"]) != "")
            {
                // Ids are read from hidLastEditor; if none parse as numbers, the clause becomes IN
                // (NULL), which matches no row.
                var lastEditor = PublicFuction.CNullToStr(ht["hidLastEditor"]);
                sqlCondition += " and a.UpdateUserID IN (" + ToNumberList(lastEditor) + ")";
            }//生日类型
            if (PublicFuction.CNullToStr(ht["BirthDayType"]) != "")
            {
                // The birthday is moved into the current year and compared with today in days.
                // Birthdays already past give a negative difference and fail ">= 0"; one 10 days
                // away fails a limit of 7. SQL Server converts the quoted limit to a number for
                // the comparison.
                var birthDayType = EscapeSqlText(PublicFuction.CNullToStr(ht["BirthDayType"]));
                sqlCondition += @" and Exists (
                            SELECT 1 FROM Wygl_Tenement_IndividualInfo T WITH(NOLOCK) 
                            WHERE DATEDIFF(day,GetDate(),DATEADD(year,(Year(GetDate())-Year(T.Birthday)),T.Birthday)) <= '" + birthDayType + @"' AND DATEDIFF(day,GetDate(),DATEADD(year,(Year(GetDate())-Year(T.Birthday)),T.Birthday)) >= 0 
                                and A.ID = T.CustomerID
                            )";
            }
            return sqlCondition;
        }

        /// <summary>
        /// Null passes through unchanged; only single quotes are doubled.
        /// </summary>
        private static string EscapeSqlText(string value)
        {
            return value == null ? value : value.Replace("'", "''");
        }

        /// <summary>
        /// Each comma-separated part is trimmed and parsed as a long, and parts that fail are
        /// dropped. The kept numbers are written back in invariant culture, so " 3, a,-2" gives
        /// "3,-2", and null or empty input gives "NULL".
        /// </summary>
        private static string ToNumberList(string value)
        {
            var numbers = new System.Collections.Generic.List<string>();
            foreach (string part in (value ?? "").Split(','))
            {
                long number;
                if (long.TryParse(part.Trim(), out number))
                {
                    numbers.Add(number.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            return numbers.Count == 0 ? "NULL" : string.Join(",", numbers.ToArray());
        }


        /// <summary>
        /// 批量解密客户联系方式，涉及电话或传真字段字段
        /// </summary>
        /// <param name="dtCustomer">含客户联系方式的DT</param>
        /// <param name="DecryptColumnNames">要解密的字段名数组</param>
        /// <returns></returns>
        public DataTable DecryptPhone(DataTable dtCustomer, string[] DecryptColumnNames)
        {
            //需要解密的列
            string[] phoneColumnNames = DecryptColumnNames;

            //要解密的字段
            string[] columnNames = new string[phoneColumnNames.Length];

            // j counts matched names, which fill columnNames from the front; unused slots stay
            // null and are skipped later.
            int j = 0;

            //加载需要解密的字段名
            foreach (DataColumn dc in dtCustomer.Columns)
            {
                foreach (string s in phoneColumnNames)
                {
                    // The match ignores case but stores the requested spelling. The break means
                    // each table column takes one slot even if its name is requested twice.
                    if (dc.ColumnName.ToLower() == s.ToLower())
                    {
                        columnNames.SetValue(s, j++);
                        break;
                    }
                }
            }


            string dPhone;
            //解密所有电话号码
            foreach (DataRow row in dtCustomer.Rows)
            {
                // A cell is overwritten only when decryption returns a non-empty value; otherwise
                // the original text stays.
                dPhone = "";
                foreach (string c in columnNames)
                {
                    if (!string.IsNullOrEmpty(c))
                    {
                        if (!string.IsNullOrEmpty(row[c].ToString()))
                        {
                            // This exact-case check works because c holds the requested spelling,
                            // so "Phone" from the default list reaches DecryptLinkPhone.
                            if (c == "Phone") // 联系电话单独处理
                                dPhone = DecryptLinkPhone(row[c].ToString());
                            else
                                dPhone = PublicFuction.Decrypt(row[c].ToString());
                            if (!string.IsNullOrEmpty(dPhone))
                            {
                                row[c] = dPhone;
                            }
                        }
                    }
                }
            }

            // The same table instance is changed in place and returned.
            return dtCustomer;
        }
        /// <summary>
        /// Uses the default set of contact column names and delegates to the worker above.
        /// </summary>
        public DataTable DecryptPhone(DataTable dtCustomer)
        {
            //需要解密的列
            string[] phoneColumnNames = new string[] { "MobilePhone", "WorkPhone", "HomePhone", "Phone", "Fax", "Pas", "LinkMobilePhone", "LinkPhone", "LinkMobilePhone" };
            return DecryptPhone(dtCustomer, phoneColumnNames);
        }

        /// <summary>
        /// 销管相关解密（租客，推荐人）
        /// </summary>
        /// <param name="dtCustomer"></param>
        /// <returns></returns>
        public DataTable DecryptPhoneForSales(DataTable dtCustomer)
        {
            //需要解密的列
            string[] phoneColumnNames = new string[] { "MobilePhone", "CustomerMPhone", "MPhone", "手机1", "手机2", "手机3", "手机号码", "ReferrerMobilePhone", "CustomerMobilePhone", "CustomerMobile" };
            return DecryptPhone(dtCustomer, phoneColumnNames);
        }

        /// <summary>
        /// Encrypts only when IsPhoneNumberEncrypt is true and the phone is non-empty; otherwise
        /// the input, including null, is returned as is.
        /// </summary>
        public string EncryptPhoneForSales(string phone)
        {
            if (this.IsPhoneNumberEncrypt.HasValue && this.IsPhoneNumberEncrypt.Value && !string.IsNullOrEmpty(phone))
                return PublicFuction.Encrypt(phone);
            else
                return phone;
        }
    }
}
