/*
 * Updates company-type customers and builds the customer list and count queries for this customer
 * class. EditGroupInfo and EditGroup each send one T-SQL batch that updates
 * Wygl_Tenement_CustomerInfo, Wygl_Tenement_GroupInfo and related rows. They then report the
 * change through RoomInfo.SetMq: EditGroupInfo does so every time, EditGroup only when
 * GetCompanyID() returns 172. GetCustomer and GetCustomerCount assemble the same filtered customer
 * query from GetCteString, GetCustomeJoinSql and GetConditionSql, with ConvertCondition parsing
 * the condition string. GetCustomerByAdvanced hands paging and filtering to a stored procedure.
 * FindGroup, GetCustomer and GetCustomerByAdvanced pass their DataTable through DecryptPhone
 * before returning it.
 */
using System;
using System.Collections;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using BelleRia;
using BelleRia.Base;
using WyglClass.Tenement;

namespace WyglClass.Tenement
{
    /// <summary>
    /// 客户管理
    /// </summary>
    public partial class CustomerInfo
    {
        /// <summary>
        /// Binds a text value as NVarChar with size 0, turning null into an empty string, so the
        /// database receives '' rather than DBNull; for example a null LinkFax is stored as an
        /// empty fax number.
        /// </summary>
        private static void AddTextParameter(ParameterList pl, string name, string value)
        {
            pl.addParameter(name, SqlDbType.NVarChar, 0, value ?? "");
        }

        /// <summary>
        /// Updates one customer and its group row from explicit arguments in a single batch, then
        /// posts a cust_dtl UPDATE message for the customer's house; the message step runs only if
        /// the database step did not throw.
        /// </summary>
        public void EditGroupInfo(string CustomerName, string GroupKind, decimal RegisteFund, string sEstablishDate, string OperationRange,
            string Synopsis, string ArtificialPerson, string RegisteAddress, string Licence, string LinkMan, string LinkPhone, string LinkFax,
            string PostCode, string MailAddress, string LogName, string LogPwd, string NickName, string CardNumber, string HouseID, string sTSStatus,
            string TableFlag, string CustomerID, string Remark, string LimitBusiness, string sScopeBusiness, string sCustomerBank,
            string sCustomerBankAccount, string sCustomerAddress, string sCustomerAddressPhone,
             string SocialCreditCode, string AgentName, string AgentIDCard, string AgentTel, string AgentAddress, string DepartmentID //对接社会信用代码 插入委托人等
            )
        {
            // Any failure inside this block, including a negative ReturnCode, reaches the caller
            // as a plain Exception carrying only the original message.
            try//客户信息更新
            {
                // The batch first clears IsMainHouse on every RentMaster and Sales row of the
                // customer, then sets it again on one kind only: Sales rows with TenementStatus
                // '1' when @TableFlag is '0', otherwise RentMaster rows with IsCeased '1', in both
                // cases only for @HouseID. Because clearing comes first, the old main house loses
                // its flag even when no row matches the new HouseID.
                string sql = "begin transaction \n"
                                + " update Wygl_Tenement_CustomerInfo set CustomerName=@CustomerName,CardNumber=@CardNumber, \n"
                                + " LogName=@LogName,LogPwd=@LogPwd,NickName=@NickName,HouseID=@HouseID,DepartmentID=@DepartmentID,"
                                + "CustomerBank=@CustomerBank,"
                                + "CustomerBankAccount=@CustomerBankAccount,"
                                + "CustomerAddress=@CustomerAddress,"
                                + "CustomerAddressPhone=@CustomerAddressPhone"
                                + " where ID=@CustomerID \n"
                                + " if @@Error<>0 \n"
                                + " begin \n"
                                + "  rollback transaction \n"
                                + " end \n"
                                + " update Wygl_Tenement_RentMaster set IsMainHouse='0' where RentCustomerID=@CustomerID and IsMainHouse='1' \n"
                                + " update Wygl_Tenement_Sales set IsMainHouse='0' where CustomerID=@CustomerID and IsMainHouse='1' \n"
                                + " if (@TableFlag='0') \n"
                                + " begin \n" //当是业主时，把业主信息下的关联房源信息更新成主房源
                                + " update Wygl_Tenement_Sales set IsMainHouse='1' where CustomerID=@CustomerID and HouseID=@HouseID and TenementStatus='1' end \n"
                                + " else \n"
                                + " begin \n" //租客时，把租客信息下的关联房源信息更新成主房源
                                + " update Wygl_Tenement_RentMaster set IsMainHouse='1' where RentCustomerID=@CustomerID and HouseID=@HouseID and IsCeased='1'  end \n"
                                + " update Wygl_Tenement_GroupInfo set GroupKind = @GroupKind,RegisteFund=@RegisteFund, \n"
                                + " OperationRange=@OperationRange,Synopsis=@Synopsis,ArtificialPerson=@ArtificialPerson, \n"
                                + " RegisteAddress=@RegisteAddress,Licence=@Licence,TSStatus=@TSStatus, \n"
                                + " LinkMan=@LinkMan,LinkPhone=@LinkPhone,LinkFax=@LinkFax,PostCode=@PostCode, \n"
                                + " Remark=@Remark,LimitBusiness=@LimitBusiness,SocialCreditCode=@SocialCreditCode,AgentName=@AgentName,AgentIDCard=@AgentIDCard,AgentTel=@AgentTel,AgentAddress=@AgentAddress,\n"
                                + " MailAddress=@MailAddress,EstablishDate=@EstablishDate,ScopeBusiness=@ScopeBusiness"
                                + "  where CustomerID=@CustomerID"
                                + " \n if @@Error<>0 \n"
                                + " begin \n"
                                + "  rollback transaction \n"
                                + " end \n"
                                + " commit transaction \r\n";
                // Each @name placeholder in the batch above needs a matching entry here; adding a
                // column to the SQL without adding its parameter makes the batch fail.
                ParameterList pl = new ParameterList();
                AddTextParameter(pl, "@CustomerName", CustomerName);
                AddTextParameter(pl, "@CardNumber", CardNumber);
                AddTextParameter(pl, "@LogName", LogName);
                AddTextParameter(pl, "@LogPwd", LogPwd);
                AddTextParameter(pl, "@NickName", NickName);
                AddTextParameter(pl, "@HouseID", HouseID);
                AddTextParameter(pl, "@DepartmentID", DepartmentID);
                AddTextParameter(pl, "@CustomerBank", sCustomerBank);
                AddTextParameter(pl, "@CustomerBankAccount", sCustomerBankAccount);
                AddTextParameter(pl, "@CustomerAddress", sCustomerAddress);
                AddTextParameter(pl, "@CustomerAddressPhone", sCustomerAddressPhone);
                AddTextParameter(pl, "@CustomerID", CustomerID);
                AddTextParameter(pl, "@TableFlag", TableFlag);
                AddTextParameter(pl, "@GroupKind", GroupKind);
                // RegisteFund is the only value bound as Decimal; every other value goes through
                // AddTextParameter as text.
                pl.addParameter("@RegisteFund", SqlDbType.Decimal, 0, RegisteFund);
                AddTextParameter(pl, "@OperationRange", OperationRange);
                AddTextParameter(pl, "@Synopsis", Synopsis);
                AddTextParameter(pl, "@ArtificialPerson", ArtificialPerson);
                AddTextParameter(pl, "@RegisteAddress", RegisteAddress);
                AddTextParameter(pl, "@Licence", Licence);
                AddTextParameter(pl, "@TSStatus", sTSStatus);
                AddTextParameter(pl, "@LinkMan", LinkMan);
                AddTextParameter(pl, "@LinkPhone", LinkPhone);
                AddTextParameter(pl, "@LinkFax", LinkFax);
                AddTextParameter(pl, "@PostCode", PostCode);
                AddTextParameter(pl, "@Remark", Remark);
                AddTextParameter(pl, "@LimitBusiness", LimitBusiness);
                AddTextParameter(pl, "@SocialCreditCode", SocialCreditCode);
                AddTextParameter(pl, "@AgentName", AgentName);
                AddTextParameter(pl, "@AgentIDCard", AgentIDCard);
                AddTextParameter(pl, "@AgentTel", AgentTel);
                AddTextParameter(pl, "@AgentAddress", AgentAddress);
                AddTextParameter(pl, "@MailAddress", MailAddress);
                // The establish date is bound as text, not as a date value, so an empty or null
                // sEstablishDate reaches the database as ''.
                AddTextParameter(pl, "@EstablishDate", sEstablishDate);
                AddTextParameter(pl, "@ScopeBusiness", sScopeBusiness);
                // DataSource.Execute reports failure through a negative ReturnCode.Code rather
                // than an exception, so the check below turns it into one.
                ReturnCode rc = DataSource.Execute(sql, pl);
                if (rc.Code < 0)
                {
                    throw new Exception(rc.Message);
                }


            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            // dbID starts at 1 and is replaced by the current DBAccessID when an access entity is
            // found; 1 is the value the code treats as the main center.
            DBAccessPageUrl dbHelper = new DBAccessPageUrl();
            DBAccess DBAccessEntity = dbHelper.GetDBAccess();
            long dbID = 1;
            if (DBAccessEntity != null)
            {
                dbID = PublicFuction.CNullToInt64(DBAccessEntity.DBAccessID);
            }
            // Outside the main center the local house ID is mapped to its master ID: with dbID 3
            // and HouseID "25", a lookup row with ID 900 gives masterDataId "900" and dataId "25";
            // no row gives masterDataId "".
            string housecode = HouseID;
            //总中心不同步
            if (dbID != 1)
            {
                DataTable houseCodedt = FindMasterHouseID(HouseID, dbID);
                if (houseCodedt != null && houseCodedt.Rows.Count > 0)
                {
                    housecode = houseCodedt.Rows[0]["ID"].ToString();
                }
                else
                {
                    housecode = "";
                }
            }
            #region 同步消息队列
            // The timestamp uses local server time with a 24-hour clock.
            string timeStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string msgID = Guid.NewGuid().ToString();
            string tableName = "cust_dtl";
            string action = "UPDATE";
            // Every JSON value is written as a quoted string, dbID included, and custId is always
            // empty; the text is then handed to SetMq together with HouseID converted to an
            // integer, the same msgID, dbID and CustomerID.
            string jsonStr = "{" +
                "\"alterType\":\"" + action + "\"," +
                "\"dataCode\":\"" + tableName + "\"," +
                "\"masterDataId\":\"" + housecode + "\"," +
                "\"dataId\":\"" + HouseID + "\"," +
                "\"custId\":\"" + "" + "\"," +
                "\"msgId\":\"" + msgID + "\"," +
                "\"srcSystemCode\":\"" + "SRC_NEW_WINDOW" + "\"," +
                "\"timestamp\":\"" + timeStr + "\"," +
                "\"dataOrigin\":\"" + dbID + "\"" +
                "}";
            //消息队列
            new WyglClass.House.RoomInfo().SetMq(PublicFuction.CNullToInt(HouseID), msgID, jsonStr, dbID, 0, CustomerID);
            #endregion
        }
        /// <summary>
        /// 修改团体客户信息
        /// </summary>
        /// <param name="Ht"></param>
        /// <returns></returns>
        public void EditGroup(Hashtable Ht, string CustomerID)
        {
            // Updates a customer and its group row from a Hashtable of form values, appends
            // business-type data from GetBusinessSaveString, links files uploaded today by the
            // current user, and for company 172 mirrors the phone to the main center and posts a
            // queue message.
            try
            {
                // A null CustomerID makes the method return without touching the database; an
                // empty string is not caught here.
                if (CustomerID == null)
                {
                    return;
                }
                // The SET lists come from JoinUpdateSql over Ht with params1 and params6, so only
                // keys those lists cover are written. UpdateUserID and the System_File filter read
                // Session["UserID"], so a current HTTP session holding UserID is required,
                // otherwise ToString throws and the outer catch rethrows. The System_File step
                // gives Ht["sFileID"] to rows with FileID 0 created on the same calendar day by
                // this user.
                string sql = " begin transaction \n" +
          "		update Wygl_Tenement_CustomerInfo set " + JoinUpdateSql(Ht, params1) + ",UpdateUserID=" + System.Web.HttpContext.Current.Session["UserID"].ToString() + " where ID=@CustomerID \n     if @@Error<>0 \n" +
          "			begin \n" +
          "				rollback transaction \n" +
          "			end \n" +
          "		update Wygl_Tenement_GroupInfo set " + JoinUpdateSql(Ht, params6) + " where CustomerID=@CustomerID \n" +
          "		if @@Error<>0 \n" +
          "			begin \n" +
          "				rollback transaction \n" +
          "			end \n" +
          GetBusinessSaveString(PublicFuction.CNullToInt64(CustomerID).ToString(), PublicFuction.CNullToStr(Ht["BBCustomerType"]), PublicFuction.CNullToStr(Ht["BBSpecialIdentity"]))//获取公司业务信息
          + "\n" +
          "		if @@Error<>0 \n" +
          "			begin \n" +
          "				rollback transaction \n" +
          "			end \n" +
          "         Update System_File set FileID= " + PublicFuction.CNullToInt64(Ht["sFileID"]) + " where FileID=0 and DateDiff(DD,getdate(),datetime)=0 and CreateUserID=" + System.Web.HttpContext.Current.Session["UserID"].ToString() + " \n" +
          " commit transaction \r\n";
                ParameterList pl = new ParameterList();
                // @CustomerID is the only bound parameter; all other values are already part of
                // the SQL text.
                AddTextParameter(pl, "@CustomerID", CustomerID);
                ReturnCode rc = DataSource.Execute(sql, pl);
                if (rc.Code < 0)
                {
                    throw new Exception(rc.Message);
                }

                #region 同步法人固话的修改
                //指定公司要同步修改电话
                if (this.GetCompanyID() == 172)
                {
                    // The inner try has an empty catch, so a failure while mirroring the phone or
                    // posting the message never undoes or fails the committed edit.
                    ReturnCode rcCopy = new ReturnCode();
                    SqlConnection sqlConn = null;
                    try
                    {
                        DBAccessPageUrl dbHelper = new DBAccessPageUrl();
                        DBAccess DBAccessEntity = dbHelper.GetDBAccess();
                        long dbID = 1;

                        // The phone is copied to the main center only in multi-center mode
                        // (IsUsingDBAccess 1) and only when this center's dbID is not 1; the row
                        // there is found by SubGroupID equal to this CustomerID plus DBID.
                        if (IsUsingDBAccess == 1)//多中心模式
                        {
                            if (DBAccessEntity != null)
                            {
                                dbID = PublicFuction.CNullToInt64(DBAccessEntity.DBAccessID);
                            }
                            //不是总中心
                            if (dbID != 1)
                            {
                                DataTable dt = new DataTable();
                                //总中心连接字符串
                                string connStr = new DBAccessPageUrl().GetMainServer();
                                // This connection is built from GetMainServer, so the update goes
                                // to the main center's database, not to the one DataSource uses by
                                // default.
                                sqlConn = new SqlConnection(connStr);
                                sql = "update Wygl_Tenement_GroupInfo set LinkPhone=@LinkPhone where SubGroupID=@SubGroupID and  DBID=@DBID";
                                ParameterList pmList = new ParameterList();
                                AddTextParameter(pmList, "@LinkPhone", PublicFuction.CNullToStr(Ht["sLinkPhone"]));
                                AddTextParameter(pmList, "@SubGroupID", CustomerID);
                                pmList.addParameter("@DBID", SqlDbType.BigInt, 0, dbID);
                                rcCopy = DataSource.Query(sqlConn, sql, pmList, dt);
                            }
                        }
                        // dbID is read again outside the multi-center branch, so the message below
                        // carries the access entity's ID even when IsUsingDBAccess is not 1.
                        if (DBAccessEntity != null)
                        {
                            dbID = PublicFuction.CNullToInt64(DBAccessEntity.DBAccessID);
                        }
                        // The house used for the message is the customer's HouseID from
                        // FindCustomer; with no row it stays "" and the master lookup below runs
                        // on an empty ID.
                        DataTable dtCustomer = this.FindCustomer(PublicFuction.CNullToStr(CustomerID));
                        string HouseID = "";
                        if (dtCustomer != null && dtCustomer.Rows.Count > 0)
                        {
                            HouseID = dtCustomer.Rows[0]["HouseID"].ToString();
                        }
                        string housecode = HouseID;
                        //总中心不同步
                        if (dbID != 1)
                        {
                            DataTable houseCodedt = FindMasterHouseID(HouseID, dbID);
                            if (houseCodedt != null && houseCodedt.Rows.Count > 0)
                            {
                                housecode = houseCodedt.Rows[0]["ID"].ToString();
                            }
                            else
                            {
                                housecode = "";
                            }
                        }
                        #region 同步消息队列
                        string timeStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        string msgID = Guid.NewGuid().ToString();
                        string tableName = "cust_dtl";
                        string action = "UPDATE";
                        // Same message layout as in EditGroupInfo, so consumers see no difference
                        // between the two edit paths.
                        string jsonStr = "{" +
                            "\"alterType\":\"" + action + "\"," +
                            "\"dataCode\":\"" + tableName + "\"," +
                            "\"masterDataId\":\"" + housecode + "\"," +
                            "\"dataId\":\"" + HouseID + "\"," +
                            "\"custId\":\"" + "" + "\"," +
                            "\"msgId\":\"" + msgID + "\"," +
                            "\"srcSystemCode\":\"" + "SRC_NEW_WINDOW" + "\"," +
                            "\"timestamp\":\"" + timeStr + "\"," +
                            "\"dataOrigin\":\"" + dbID + "\"" +
                            "}";
                        //消息队列
                        new WyglClass.House.RoomInfo().SetMq(PublicFuction.CNullToInt(HouseID), msgID, jsonStr, dbID, 0, CustomerID);
                        #endregion
                    }
                    catch (Exception ex)
                    {
                    }
                }
                #endregion
            }
            catch (System.Exception ex)
            {
                // The rethrown Exception keeps only the message, so callers cannot tell a SQL
                // failure from a missing session.
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// 获取客户信息
        /// </summary>
        /// <param name="CustomerID"></param>
        /// <returns></returns>
        public DataTable FindGroup(string CustomerID)
        {
            try
            {
                // The left join keeps a customer with no GroupInfo row, returning null group
                // columns; if several GroupInfo rows share the CustomerID, the customer appears
                // once per row.
                string sql = "select * from Wygl_Tenement_CustomerInfo a WITH(NOLOCK) \n"
                    + " left join Wygl_Tenement_GroupInfo b WITH(NOLOCK) on a.ID=b.CustomerID \n"
                    + " where a.ID=@CustomerID";
                ParameterList pl = new ParameterList();
                AddTextParameter(pl, "@CustomerID", CustomerID);
                DataTable dt = new DataTable();
                ReturnCode rc = DataSource.Query(sql, pl, dt);
                if (rc.Code < 0)
                {
                    throw new Exception(rc.Message);
                }
                else
                {
                    // Phone columns pass through DecryptPhone before the table is returned.
                    return DecryptPhone(dt);
                }
            }
            catch (System.Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        #region 客户查询方法（知道房源查客户、高级查询）
        /// <summary>
        /// 查询客户信息
        /// </summary>
        /// <param name="Condition">查询条件</param>
        /// <param name="UserID">用户ID</param>
        /// <returns></returns>
        public DataTable QueryCustomer(string Condition, string UserID)
        {
            // Delegates to the three-argument overload with an empty third argument.
            return this.QueryCustomer(Condition, UserID, "");
        }
        private string GetCteString(string Condition)
        {
            // Builds a recursive CTE named cte only when the condition holds a non-empty
            // txtHouseID, otherwise it returns "". For house 10 with children 11 and 12 and
            // grandchild 13, cte yields 10, 11, 12 and 13. The value is converted with
            // CNullToInt64 before being concatenated, and the leading ';' ends any previous
            // statement, which a WITH clause requires.
            StringBuilder sbSql = new StringBuilder();
            Hashtable ParameterHash1 = ConvertCondition(Condition);
            if (!PublicFuction.CNullToStr(ParameterHash1["txtHouseID"]).Equals(""))
            {
                sbSql.AppendLine(";with cte as(");
                sbSql.AppendLine("select ID from CRM_HouseInfo with(nolock) where id = " + PublicFuction.CNullToInt64(ParameterHash1["txtHouseID"]));
                sbSql.AppendLine("union all");
                sbSql.AppendLine("select a.ID from CRM_HouseInfo a with(nolock)");
                sbSql.AppendLine("inner join cte b on a.ParentID = b.ID)");
                sbSql.AppendLine("");
            }
            return sbSql.ToString();
        }
        //查询客户信息（带分页）
        public DataTable GetCustomer(int PageSize, int CurrentPage, string Condition, string UserID)
        {
            Hashtable ParameterHash = ConvertCondition(Condition);
            StringBuilder sbSql = new StringBuilder();

            // Numbers every matching customer from 1 by identity; since the insert is ordered by
            // dd.ID descending, the newest customer gets IndexID 1, and paging below relies on
            // this numbering.
            sbSql.AppendLine("create table #PageIndex (IndexID int identity(1,1),iID BigInt)");
            string strcte = this.GetCteString(Condition);
            sbSql.AppendLine(strcte);

            sbSql.AppendLine("insert into #PageIndex(iID)");
            sbSql.AppendLine(" select distinct dd.ID from(");
            // When the department join finds no System_Department row, the customer's own
            // DepartmentID is used, or '-1' when that is null; rows with '-1' drop out whenever
            // the permission join below is added.
            sbSql.AppendLine("     select a.ID,CASE WHEN b.ID IS NULL THEN ISNULL(a.DepartmentID,'-1') ELSE b.DepartmentID END DepartmentID ");
            sbSql.AppendLine("     from Wygl_Tenement_CustomerInfo a WITH(NOLOCK) ");
            sbSql.AppendLine(GetCustomeJoinSql());
            // '1=1' lets GetConditionSql append its clauses, which begin with 'and', without a
            // special first case.
            sbSql.AppendLine("where 1=1 ");
            sbSql.AppendLine(GetConditionSql(Condition, UserID, 0));
            sbSql.AppendLine(") dd");
            //数据加载权限(客户没有部门所以不突然)
            if (UserID != "1")
            {
                string IsCheckDepartment = new BelleRia.Ado.SystemParamValue().getParamValue("30255020", "1");//是否开启部门集团权限判断
                if (PublicFuction.CNullToInt(IsCheckDepartment) == 0)
                {
                    string departmentID = getManagerDepart(UserID).Trim();
                    if (!departmentID.Equals("0"))
                    {
                        if (!string.IsNullOrEmpty(departmentID))
                        {
                            sbSql.AppendLine("INNER JOIN Fn_System_UserDepartmentRight_GetDepartmentID(" + PublicFuction.CNullToInt64(UserID) + ") dr ON dr.DepartmentID=dd.DepartmentID");
                        }
                    }
                }
            }

            sbSql.AppendLine("order by dd.ID desc");

            // For each paged customer, keeps the highest Sales ID among active main-house sales on
            // houses not marked deleted, so the later join to ee matches at most one sales row per
            // customer.
            sbSql.AppendLine("SELECT MAX(m.ID) SalesID INTO #TempSale FROM Wygl_Tenement_Sales m with(nolock)");
            sbSql.AppendLine("INNER JOIN Wygl_Tenement_CustomerInfo n WITH(NOLOCK) ON m.CustomerID=n.ID");
            sbSql.AppendLine("INNER JOIN #PageIndex p ON p.iID=n.ID");
            sbSql.AppendLine("inner join Crm_HouseInfo y with(nolock) On m.HouseID=Y.ID");
            sbSql.AppendLine("WHERE m.TenementStatus='1' AND m.IsMainHouse=1 and ISNULL(y.IsDelete,0)=0 ");
            sbSql.AppendLine("GROUP BY m.CustomerID,m.IsMainHouse,m.TenementStatus");

            // Kind, ID number and gender are labelled in SQL: kind '1' reads as an individual with
            // IDNumber from the individual row, anything else as a company with the GroupInfo
            // licence; gender '1' and '0' map to labels, other values to ''.
            sbSql.AppendLine("select distinct A.*,d.WorkPhone,d.HomePhone,d.MobilePhone,d.Birthday,c.LinkPhone,C.linkFax,C.LinkMobilePhone, f.UserName UpdateUserName,");
            sbSql.AppendLine("     case a.CustomerKind when '1' then '个人客户' else '企业客户' end KindName,");
            sbSql.AppendLine("     Case a.CustomerKind When '1' Then D.IDNumber  Else C.Licence End As IDNumber ,");
            sbSql.AppendLine("     case d.Gender when '1' then '男' when '0' then '女' else  '' end Gender, ");
            sbSql.AppendLine("     Y.HouseName ,Y.ResKind,e.TenementStatus,bank.IsSigned,bank.SignedDate,isnull(class.ParamValueName,'') as CustomerClass ");

            sbSql.AppendLine("from Wygl_Tenement_CustomerInfo a with(nolock) ");
            sbSql.AppendLine("left join Wygl_Tenement_GroupInfo c with(nolock) on a.ID=c.CustomerID");
            sbSql.AppendLine("left join Wygl_Tenement_IndividualInfo d with(nolock) on a.ID=d.CustomerID");
            // Restricting ee to #TempSale stops a customer with several active main-house sales
            // from being repeated; HouseName, ResKind and bank signing data all come from that one
            // sale.
            sbSql.AppendLine("left join Wygl_Tenement_Sales ee with(nolock) on a.ID=ee.CustomerID and ee.TenementStatus='1' and ee.IsMainHouse=1 AND ee.id IN(SELECT SalesID FROM #TempSale)");


            sbSql.AppendLine("left join Crm_HouseInfo y with(nolock) On ee.HouseID=y.ID");
            sbSql.AppendLine("left join Wygl_Tenement_CustomerBankInfo bank with(nolock) On ee.HouseID = bank.HouseID and a.ID = bank.CustomerID ");
            sbSql.AppendLine("left join Wygl_Tenement_Sales e with(nolock) on a.ID=e.CustomerID and e.TenementStatus='0'");

            sbSql.AppendLine("left join System_ParamValue class with(nolock) on d.CustomerClass=class.ParamValue and class.ParamTypeID='30250050'");
            sbSql.AppendLine("left join System_Users f with(nolock) on a.UpdateUserID=f.UserID");
            sbSql.AppendLine("join #PageIndex z on (a.ID=z.iID )");
            // CurrentPage is zero-based: with PageSize 20, CurrentPage 0 selects IndexID 1 to 20
            // and CurrentPage 2 selects 41 to 60.
            sbSql.AppendLine("where z.IndexId between " + (PageSize * CurrentPage + 1) + " and " + PageSize * (CurrentPage + 1) + "");
            sbSql.AppendLine("order by a.ID desc");
            // Both temp tables are dropped at the end of the same batch.
            sbSql.AppendLine("drop table #TempSale ");
            sbSql.AppendLine("drop table #PageIndex ");
            DataTable dt = new DataTable();
            // The whole batch, statements and temp tables alike, runs in one Query call with no
            // bound parameters.
            BelleRia.DataSource.Query(sbSql.ToString(), null, dt);
            return DecryptPhone(dt);
        }
        /// <summary>
        /// 分页条件查询得客户记录条数
        /// </summary>
        /// <param name="Condition">查询条件</param>
        /// <param name="UserID">用户ID</param>
        /// <returns></returns>
        public int GetCustomerCount(string Condition, string UserID)
        {
            // Repeats GetCustomer's inner query and permission join without the paging table, so
            // the count matches the pages only while both methods build the same filter; a change
            // to one needs the same change to the other.
            StringBuilder sbSql = new StringBuilder();
            string strcte = this.GetCteString(Condition);
            sbSql.AppendLine(strcte);
            // Counting the distinct dd.ID list keeps customers multiplied by the joins in
            // GetCustomeJoinSql from being counted twice.
            sbSql.AppendLine("select count(1) from ( ");
            sbSql.AppendLine(" select distinct dd.ID from(");
            sbSql.AppendLine("     select a.ID,CASE WHEN b.ID IS NULL THEN ISNULL(a.DepartmentID,'-1') ELSE b.DepartmentID END DepartmentID ");
            sbSql.AppendLine("     from Wygl_Tenement_CustomerInfo a WITH(NOLOCK) ");
            sbSql.AppendLine(GetCustomeJoinSql());
            sbSql.AppendLine("where 1=1 ");
            sbSql.AppendLine(GetConditionSql(Condition, UserID, 0));
            sbSql.AppendLine(") dd");
            //数据加载权限(客户没有部门所以不突然)
            if (UserID != "1")
            {
                string IsCheckDepartment = new BelleRia.Ado.SystemParamValue().getParamValue("30255020", "1");//是否开启部门集团权限判断
                if (PublicFuction.CNullToInt(IsCheckDepartment) == 0)
                {
                    string departmentID = getManagerDepart(UserID).Trim();
                    if (!departmentID.Equals("0"))
                    {
                        if (!string.IsNullOrEmpty(departmentID))
                        {
                            sbSql.AppendLine("INNER JOIN Fn_System_UserDepartmentRight_GetDepartmentID(" + PublicFuction.CNullToInt64(UserID) + ") dr ON dr.DepartmentID=dd.DepartmentID");
                        }
                    }
                }
            }
            sbSql.AppendLine(") a");
            DataTable dt = new DataTable();
            BelleRia.DataSource.Query(sbSql.ToString(), null, dt);
            // count(1) over a derived table returns a single row, so Rows[0][0] holds the total.
            return PublicFuction.CNullToInt(dt.Rows[0][0]);
        }
        /// <summary>
        /// 获取客户房源
        /// </summary>
        /// <param name="pageSize">每页记录数</param>
        /// <param name="pageIndex">从1开始</param>
        /// <param name="condition">查询条件</param>
        /// <param name="orderby">排序</param>
        /// <param name="managerDepartmentIDs">集团查看权限</param>
        /// <returns>结果集</returns>
        public DataTable GetCustomerByAdvanced(int pageSize, int pageIndex, string condition, string orderby, string managerDepartmentIDs, out int totalCount, long houseID)
        {
            // Delegates with getMultiHouse set to 0.
            return this.GetCustomerByAdvanced(pageSize, pageIndex, condition, orderby, managerDepartmentIDs, out totalCount, 0, houseID);
        }
        public DataTable GetCustomerByAdvanced(int pageSize, int pageIndex, string condition, string orderby, string managerDepartmentIDs, out int totalCount, int getMultiHouse, long houseID)
        {
            // Filtering, ordering and paging happen inside Wygl_Tenement_GetCustomerByAdvanced;
            // the condition is sent whole as @WhereCondition, and the user ID comes from the
            // logged-in SystemUsers.UserID rather than from an argument.
            ParameterList pl = new ParameterList();
            pl.addParameter("@WhereCondition", System.Data.SqlDbType.NVarChar, 0, condition);
            pl.addParameter("@OrderByExpression", System.Data.SqlDbType.NVarChar, 250, orderby);
            pl.addParameter("@PageIndex", System.Data.SqlDbType.Int, 8, pageIndex);
            pl.addParameter("@PageSize", System.Data.SqlDbType.Int, 8, pageSize);
            pl.addParameter("@HouseID", System.Data.SqlDbType.BigInt, 0, houseID);
            pl.addParameter("@GetMultiHouse", System.Data.SqlDbType.Int, 8, getMultiHouse);
            pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, BelleRia.Ado.SystemUsers.UserID);
            DataTable dt = new DataTable();
            ReturnCode rt = BelleRia.DataSource.RunProc("Wygl_Tenement_GetCustomerByAdvanced", pl, dt);
            // The procedure's ReturnCode.Code is taken as the total number of matching rows, so
            // this overload does not treat it as a failure flag.
            totalCount = rt.Code;
            return DecryptPhone(dt);
        }
        private string GetCustomeJoinSql()
        {
            StringBuilder sbSql = new StringBuilder();
            // These left joins give the aliases b, c, d, relation, cus, ind, y and ss that the
            // inner query's CASE and the appended condition text can use; the relation and sales
            // joins can return several rows per customer, which is why callers select distinct
            // dd.ID.
            sbSql.AppendLine("     left join System_Department b with(nolock) on a.DepartmentID=b.ID");
            sbSql.AppendLine("     left join Wygl_Tenement_GroupInfo c with(nolock) on a.ID=c.CustomerID");
            sbSql.AppendLine("     left join Wygl_Tenement_IndividualInfo d with(nolock) on a.ID=d.CustomerID");
            sbSql.AppendLine("     left join CRM_CustomerRelation relation with(nolock) on a.CustomerID=relation.CustomerID ");
            sbSql.AppendLine("     left join Wygl_Tenement_CustomerInfo cus with(nolock) on relation.AnotherCustomerID=cus.CustomerID ");
            sbSql.AppendLine("     left join Wygl_Tenement_IndividualInfo ind with(nolock) on cus.ID=ind.CustomerID");
            sbSql.AppendLine("     Left Join Crm_HouseInfo y with(nolock) On A.HouseID=Y.ID");
            //以下几个代码是筛选客户列表字段中关联房源的代码
            sbSql.AppendLine("     Left Join Wygl_Tenement_Sales ss with(nolock) On ss.CustomerID=a.ID and ss.TenementStatus=1 ");
            return sbSql.ToString();
        }
        /// <summary>
        /// 将查询条件转换为Hashtable以便赋值
        /// </summary>
        /// <param name="condition"></param>
        /// <returns></returns>
        public Hashtable ConvertCondition(string condition)
        {
            // The condition is a list of key=value pairs each ending with '§'.
            // "txtHouseID=10§txtName=abc§" splits into three parts, and the loop skips the empty
            // last one, giving two entries; without the trailing '§' the final pair is dropped. A
            // value keeps only the text before a second '='. A part without '=' throws
            // IndexOutOfRangeException, a repeated key makes Hashtable.Add throw, parts with an
            // empty key are skipped, and a null condition throws.
            string[] ps = condition.Split('§');
            Hashtable Hconds = new Hashtable();
            for (int i = 0; i < ps.Length - 1; i++)
            {
                string[] key_value = ps[i].Split('=');
                if (key_value[0].Length > 0)
                {
                    Hconds.Add(key_value[0], key_value[1]);
                }
            }
            return Hconds;
        }
        #endregion
    }
}
