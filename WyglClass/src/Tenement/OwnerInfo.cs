/*
 * Reads and writes owner (sales) and tenant records and wraps calls to an external
 * building-management system. Instance methods build SQL text, add values through ParameterList,
 * and run it with DataSource.Query, Execute or RunProc. Where they check the ReturnCode, a
 * negative Code becomes an exception that carries only the message. Many queries limit results to
 * houses linked to the operator in crm_operatorhouse, by matching pipe-delimited AncestorID paths.
 * After their database write succeeds, AddOwner, EditOwner, StopOwner and CancelSale build a JSON
 * change message and pass it to RoomInfo.SetMq; when the database ID is not 1, the message carries
 * a master house ID read from the main server. Several static IBMS_ methods first test an on/off
 * switch in System_ParamValue, then map local rooms and customers to codes for the nwibms classes.
 */
using System;
using System.Linq;
using BelleRia;
using BelleRia.Base;
using System.Data;
using System.Data.SqlClient;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace WyglClass.Tenement
{
    /// <summary>
    /// Keeps no per-call state besides dbHelper, so one instance can serve several calls; the
    /// static IBMS_ members need no instance at all.
    /// </summary>
    public class OwnerInfo
    {
        /// <summary>
        /// Supplies the current DBAccess, whose DBAccessID becomes the DBID used by the MQ
        /// sections; when GetDBAccess returns null, those sections keep DBID 1.
        /// </summary>
        protected BelleRia.Base.DBAccessPageUrl dbHelper = new BelleRia.Base.DBAccessPageUrl();

        #region 构造函数
        public OwnerInfo()
        { }
        #endregion

        #region 查询业主信息
        /// <summary>
        /// Returns the sales contracts of houses the session user may see. Contract, start and end
        /// dates use style 126 cut to ten characters (yyyy-mm-dd), and the charge area is rounded
        /// to two decimals. TenementStatus '1' and '0' become the current and historical owner
        /// labels and any other value the unknown label. Rows are ordered by sales record ID.
        /// </summary>
        public DataTable FindTenement(string HouseID,string Condition)
        {
            try
            {
                ParameterList pl = new ParameterList();
                // Reads the operator ID from the ASP.NET session; with no session entry, ToString
                // throws and the caller gets the wrapped exception.
                pl.addParameter("@UserID", SqlDbType.VarChar, 0, System.Web.HttpContext.Current.Session["UserID"].ToString());
                // The operator join accepts a house when the operator row's AncestorID contains
                // the house ID, or when the house's path plus its own ID contains the operator's
                // HouseID, so an operator linked to a building sees the rooms below it. Example:
                // house 9 with AncestorID '|1|5|' gives '|1|5|9|', which matches an operator row
                // for house 5 through '%|5|%'. Rows flagged isDelete are dropped, and NULL counts
                // as not deleted.
                string sql = @" select a.ContractID,a.ContractName, 
 case when isnull(a.ContractDate,'') = '' then '' when isnull(a.ContractDate,'') <> '' then convert(varchar(10),a.ContractDate,126) end ContractDate, 
 case when isnull(a.FromDate,'') = '' then '' when isnull(a.FromDate,'') <> '' then convert(varchar(10),a.FromDate,126) end FromDate, 
 case when isnull(a.ToDate,'') = '' then '' when isnull(a.ToDate,'') <> '' then convert(varchar(10),a.ToDate,126) end ToDate, 
 a.UnitPrice,a.Amount,convert(decimal(20,2),c.ChargeArea) ChargeArea ,a.Remark,b.CustomerID CustomerNum,b.CustomerName,isnull(y.HouseName,'') HouseName, 
 case when TenementStatus = '1' then '当前业主' when TenementStatus = '0' then '历史业主' else '未知' end TenementStatusName from Wygl_Tenement_Sales a with(nolock) 
 left join Wygl_Tenement_CustomerInfo b with(nolock) on a.CustomerID = b.ID 
 left join CRM_RoomInfo c with(nolock) on c.HouseID = a.HouseID 
 left join CRM_HouseInfo y with(nolock) on y.ID = a.HouseID 
 Left join crm_operatorhouse x with(nolock) on x.AncestorID like '%|'+convert(varchar(20),y.id)+'|%'  
  or y.AncestorID + convert(varchar(20),y.id) + '|'  like +'%|'+convert(varchar(20),x.HouseID)+'|%' 
 where  x.operatorcode = @UserID" + " and isnull(y.isDelete,0)=0 \n";
                // Empty or "0" means no house filter. Otherwise the chosen house and every house
                // beneath it match, because the pattern is tested against the full path including
                // the house's own ID: HouseID "5" keeps house 5 itself and house 9 with path
                // '|1|5|9|'.
                if (HouseID != "" && HouseID != "0")
                {
                    sql = sql + " And (y.ancestorid + convert(varchar(20),y.id ) + '|'  like  '%|'+@HouseID+'|%' ) \n";
                    pl.addParameter("@HouseID", SqlDbType.VarChar, 0, HouseID);
                }   
                // Condition is inserted verbatim after the built WHERE clauses and before ORDER
                // BY, so callers pass either an empty string or text that starts with a connective
                // such as " and ".
                sql += Condition;
                sql += " order by a.ID ";
                DataTable dt = new DataTable();
                ReturnCode RC = DataSource.Query(sql, pl, dt);
                // A negative Code from DataSource marks a failed query; the message is raised as
                // an exception instead of returning an empty table.
                if (RC.Code < 0)
                {
                    throw new System.Exception(RC.Message);
                }
                return dt;
            }
            catch (System.Exception ex)
            {
                // The rethrown Exception keeps only the message text; the original exception type
                // and stack trace do not reach the caller.
                throw new System.Exception(ex.Message);
            }
        }

        /// <summary>
        /// 查询房间所有客户
        /// </summary>
        /// <param name="HouseID"></param>
        /// <param name="ResKind"></param>
        /// <param name="HouseKind"></param>
        /// <param name="Status"></param>
        /// <param name="CustomerID"></param>
        /// <returns></returns>
        public DataTable FindCustomerTenement(string HouseID, string ResKind, string HouseKind, string Status, string CustomerID)
        {
            // Forwards an empty CustomerName, so only the ID list can narrow by customer; the
            // ResKind argument becomes the HouseType filter.
            return FindCustomerTenement(HouseID, ResKind, HouseKind, Status, CustomerID, "");
        }
        /// <summary>
        /// Lists customers linked to rooms either as owners (Wygl_Tenement_Sales) or as tenants
        /// (Wygl_Tenement_RentMaster), as a UNION of two selects with the same filters and the same
        /// operator visibility join. Owner rows take their status label from TenementStatus and
        /// tenant rows from IsCeased; in both, 1 means current and 0 historical. UNION also drops
        /// identical rows. The combined result is sorted by the house OrderStr, then customer ID,
        /// then house name.
        /// </summary>
        public DataTable FindCustomerTenement(string HouseID, string HouseType,string HouseKind, string Status, string CustomerID,string CustomerName)
        {
            try
            {
                ParameterList pl = new ParameterList();
                pl.addParameter("@UserID", SqlDbType.VarChar, 0, System.Web.HttpContext.Current.Session["UserID"].ToString());
                // The IN-list parameters are registered once, before either half is built, and the
                // returned name list is spliced into both halves, so both selects share one set of
                // parameters. An empty filter registers none.
                string houseTypeList = HouseType.Equals("") ? "" : AddInParameters(pl, "HouseType", HouseType);
                string houseKindList = HouseKind.Equals("") ? "" : AddInParameters(pl, "HouseKind", HouseKind);
                // A CustomerID of "0" counts as empty and turns off the ID filter.
                string customerIDList = (!CustomerID.Equals("") && !CustomerID.Equals("0")) ? AddInParameters(pl, "CustomerID", CustomerID) : "";
                string sql = @"SELECT * FROM (
	Select 
		A.ID,
		A.CustomerName,
		ISNULL(y.HouseName,'') HouseName ,
		ISNULL(z.[ChargeArea],0) ChargeArea,
		ISNULL(z.[FloorSpace],0) FloorSpace,
		case s.[TenementStatus] 
			WHEN 0 THEN '历史业主'
			WHEN 1 THEN  '当前业主'
			else  '未知'
	END Status,
  y.[OrderStr]
	From Wygl_Tenement_CustomerInfo A with(nolock) 
	Left Join Wygl_Tenement_Sales S with(nolock) On A.ID = S.CustomerID 
	Left Join Crm_HouseInfo y with(nolock) On s.HouseID = Y.ID 
	LEFT JOIN [CRM_RoomInfo] z with(nolock) ON s.[HouseID] =  z.[HouseID]
	Left join crm_operatorhouse x with(nolock) on x.AncestorID like '%|'+convert(varchar(20),y.id)+'|%'  
	or y.AncestorID + convert(varchar(20),y.id) + '|'  like +'%|'+convert(varchar(20),x.HouseID)+'|%' 
 where  x.operatorcode = @UserID" + " \n";
                // @HouseID, @Status and @CustomerName are added only while the owner half is
                // built. The tenant half repeats the same conditions and reuses those parameters,
                // so the two sets of if-tests must stay in step or the tenant half would reference
                // an undeclared parameter.
                if (!HouseID.Equals("") && !HouseID.Equals("0"))
                {
                    sql = sql + @" and S.HouseID IN( 
 Select ID From Crm_HouseInfo y with(nolock) 
 Where y.ancestorid + convert(varchar(20),y.id )+ '|'  like  '%|'+@HouseID+'|%'  ) ";
                    pl.addParameter("@HouseID", SqlDbType.VarChar, 0, HouseID);
                }
                if (!HouseType.Equals(""))
                {
                    sql = sql + " and z.[HouseType] IN (" + houseTypeList + ") ";
                }
                if (!HouseKind.Equals(""))
                {
                    sql = sql + " and z.HouseKind in (" + houseKindList + ") ";
                }
                if (!Status.Equals(""))
                {
                    // The same @Status value is compared with TenementStatus here and with
                    // IsCeased in the tenant half, so Status "1" returns current owners together
                    // with active tenants.
                    sql = sql + " and s.[TenementStatus] = @Status ";
                    pl.addParameter("@Status", SqlDbType.VarChar, 0, Status);
                }
                // An explicit customer ID list takes precedence; the name filter, a contains
                // match, applies only when no ID is given.
                if (!CustomerID.Equals("") && !CustomerID.Equals("0"))
                {
                    sql = sql + "  and a.ID in (" + customerIDList + ") ";
                }
                else if (CustomerName.Length > 0)
                {
                    sql = sql + " and a.CustomerName like '%'+@CustomerName+'%'";
                    pl.addParameter("@CustomerName", SqlDbType.VarChar, 0, CustomerName);
                }
                // Second half of the UNION: the same column list taken from the rent table, joined
                // on RentCustomerID instead of CustomerID.
                sql = sql + @" Union
	Select 
		A.ID,
		A.CustomerName,
		ISNULL(y.HouseName,'') HouseName ,
		ISNULL(z.[ChargeArea],0) ChargeArea,
		ISNULL(z.[FloorSpace],0) FloorSpace,
		case s.[IsCeased] 
			WHEN 0 THEN '历史租户'
			WHEN 1 THEN  '当前租户'
			else  '未知'
	END Status,
  y.[OrderStr]
	From Wygl_Tenement_CustomerInfo A with(nolock) 
	Left Join Wygl_Tenement_RentMaster S with(nolock) On A.ID = S.RentCustomerID 
	Left Join Crm_HouseInfo y with(nolock) On s.HouseID = Y.ID 
	LEFT JOIN [CRM_RoomInfo] z with(nolock) ON s.[HouseID] =  z.[HouseID]
	Left join crm_operatorhouse x with(nolock) on x.AncestorID like '%|'+convert(varchar(20),y.id)+'|%'  
	or y.AncestorID + convert(varchar(20),y.id) + '|'  like +'%|'+convert(varchar(20),x.HouseID)+'|%' 
 where  x.operatorcode = @UserID" + " \n";
                // Uses the @HouseID parameter registered in the owner half.
                if (!HouseID.Equals("") && !HouseID.Equals("0"))
                {
                    sql = sql + @" and S.HouseID IN( 
 Select ID From Crm_HouseInfo y with(nolock) 
 Where y.ancestorid + convert(varchar(20),y.id )+ '|'  like  '%|'+@HouseID+'|%'  ) ";
                }
                if (!HouseType.Equals(""))
                {
                    sql = sql + " and z.[HouseType] IN (" + houseTypeList + ") ";
                }
                if (!HouseKind.Equals(""))
                {
                    sql = sql + " and z.HouseKind in (" + houseKindList + ") ";
                }
                if (!Status.Equals(""))
                {
                    // Uses the @Status parameter registered in the owner half.
                    sql = sql + "  and s.[IsCeased] = @Status";
                }
                if (!CustomerID.Equals("") && !CustomerID.Equals("0"))
                {
                    sql = sql + " and s.RentCustomerID in (" + customerIDList + ") ";
                }
                else if (CustomerName.Length > 0)
                {
                    sql = sql + " and a.CustomerName like '%'+@CustomerName+'%'";
                }
                // Closes the derived table m so that the ordering applies to the combined result.
                sql += ") m ORDER BY OrderStr, m.ID,[HouseName]";
                DataTable dt = new DataTable();
                ReturnCode RC = DataSource.Query(sql, pl, dt);
                if (RC.Code < 0)
                {
                    throw new System.Exception(RC.Message);
                }
                return dt;
            }
            catch (System.Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
        }


        /// <summary>
        /// 查询业主信息
        /// </summary>
        /// <param name="HouseID">房间ID</param>
        /// <param name="Status">入伙状态0未入伙,1入伙,2未入伙之前/ 1当前/0最近</param>
        /// <returns></returns>
        public DataTable FindOwner(string HouseID, string Status)
        {
            try
            {
                // Returns every column of the house's sales rows with the given status, plus the
                // customer number and name and the name of the house in BelongHouseID. A null
                // Status is sent as an empty string.
                string sql = @" select a.*,b.CustomerID CustomerNum,b.CustomerName,isnull(c.HouseName,'') BelongHouseName from Wygl_Tenement_Sales a with(nolock) 
 left join Wygl_Tenement_CustomerInfo b with(nolock) on a.CustomerID = b.ID 
 left join CRM_HouseInfo c with(nolock) on c.ID = a.BelongHouseID 
 where a.HouseID = @HouseID and a.TenementStatus=@Status";
                ParameterList pl = new ParameterList();
                pl.addParameter("@HouseID", SqlDbType.VarChar, 0, HouseID);
                pl.addParameter("@Status", SqlDbType.VarChar, 0, Status ?? "");
                DataTable dt = new DataTable();
                ReturnCode RC = DataSource.Query(sql, pl, dt);
                if (RC.Code < 0)
                {
                    throw new System.Exception(RC.Message);
                }
                return dt;
            }
            catch (System.Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
        }
        //查询业主信息2014-8-31
        public DataTable FindOwnerNew(string HouseID, string Status)
        {
            try
            {
                // Same filter as the FindOwner above but with an explicit sales-table column list
                // instead of a.*, so columns added to the table later do not show up here.
                string sql = @" select a.CustomerID,a.ContractID,a.BookDate,a.ContractDate,a.FromDate,a.ToDate,a.UnitPrice,
a.PayKind,a.Remark,a.ContractText,a.BelongHouseID,a.ContractName,a.SalesTeam,a.NewContractDate,
a.LicenseID,a.ReceiveDate,a.MortgageFundDate,a.Amount,a.IsMainHouse,a.FileID,
b.CustomerID CustomerNum,b.CustomerName,isnull(c.HouseName,'') BelongHouseName from Wygl_Tenement_Sales a with(nolock) 
 left join Wygl_Tenement_CustomerInfo b with(nolock) on a.CustomerID = b.ID 
 left join CRM_HouseInfo c with(nolock) on c.ID = a.BelongHouseID 
 where a.HouseID = @HouseID and a.TenementStatus=@Status";
                ParameterList pl = new ParameterList();
                pl.addParameter("@HouseID", SqlDbType.VarChar, 0, HouseID);
                pl.addParameter("@Status", SqlDbType.VarChar, 0, Status ?? "");
                DataTable dt = new DataTable();
                ReturnCode RC = DataSource.Query(sql, pl, dt);
                if (RC.Code < 0)
                {
                    throw new System.Exception(RC.Message);
                }
                return dt;
            }
            catch (System.Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
        }
        public DataTable FindOwner(string ID)
        {
            try
            {
                // Looks up one sales record by its primary ID, with the same joined customer and
                // belong-house columns; an unknown ID gives an empty table, not an error.
                string sql = @" select a.*,b.CustomerID CustomerNum,b.CustomerName,isnull(c.HouseName,'') BelongHouseName from Wygl_Tenement_Sales a with(nolock) 
 left join Wygl_Tenement_CustomerInfo b with(nolock) on a.CustomerID = b.ID left join CRM_HouseInfo c with(nolock) on c.ID = a.BelongHouseID 
 where a.ID = @ID";
                ParameterList pl = new ParameterList();
                pl.addParameter("@ID", SqlDbType.VarChar, 0, ID);
                DataTable dt = new DataTable();
                ReturnCode RC = DataSource.Query(sql, pl, dt);
                if (RC.Code < 0)
                {
                    throw new System.Exception(RC.Message);
                }
                return dt;
            }
            catch (System.Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
        }
        //查询业主信息2014-8-31
        public DataTable FindOwnerNew(string ID)
        {
            try
            {
                // ID-based counterpart of FindOwnerNew with the fixed column list.
                string sql = @" select a.CustomerID,a.ContractID,a.BookDate,a.ContractDate,a.FromDate,a.ToDate,a.UnitPrice,
a.PayKind,a.Remark,a.ContractText,a.BelongHouseID,a.ContractName,a.SalesTeam,a.NewContractDate,
a.LicenseID,a.ReceiveDate,a.MortgageFundDate,a.Amount,a.IsMainHouse,a.FileID,
b.CustomerID CustomerNum,b.CustomerName,isnull(c.HouseName,'') BelongHouseName from Wygl_Tenement_Sales a with(nolock) 
 left join Wygl_Tenement_CustomerInfo b with(nolock) on a.CustomerID = b.ID left join CRM_HouseInfo c with(nolock) on c.ID = a.BelongHouseID 
 where a.ID = @ID";
                ParameterList pl = new ParameterList();
                pl.addParameter("@ID", SqlDbType.VarChar, 0, ID);
                DataTable dt = new DataTable();
                ReturnCode RC = DataSource.Query(sql, pl, dt);
                if (RC.Code < 0)
                {
                    throw new System.Exception(RC.Message);
                }
                return dt;
            }
            catch (System.Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
        }
        #endregion

        #region 根据房间ID查询当前业主
        public DataTable FindCurrOwnerByHouseID(string HouseID)
        {
            try
            {
                // Returns the customer rows of a house's current owners (TenementStatus '1'). The
                // customer table is left-joined, so a sales row whose customer is missing yields a
                // row of nulls.
                string sql = @" select b.* from Wygl_Tenement_Sales a with(nolock) 
 left join Wygl_Tenement_CustomerInfo b with(nolock) on a.CustomerID = b.ID 
 where a.HouseID = @HouseID and a.TenementStatus='1'";
                ParameterList pl = new ParameterList();
                pl.addParameter("@HouseID", SqlDbType.VarChar, 0, HouseID);
                DataTable dt = new DataTable();
                ReturnCode RC = DataSource.Query(sql, pl, dt);
                if (RC.Code < 0)
                {
                    throw new System.Exception(RC.Message);
                }
                return dt;
            }
            catch (System.Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
        }
        #endregion

        #region 根据客户ID获取当前租售房间
        public DataTable GetHouse(string CustomerID, string UserID)
        {
            // Lists houses the customer currently owns, limited to houses the given operator may
            // see through the same path match used elsewhere; here the operator ID comes from the
            // argument, not from the session.
            string selSql = @"select a.HouseID, b.HouseName
from Wygl_Tenement_Sales a with(nolock)
left join CRM_HouseInfo b with(nolock) on b.ID = a.HouseID
left join CRM_OperatorHouse x with(nolock) on x.AncestorID like '%|' + convert(varchar(20),b.ID) + '|%' or b.AncestorID + convert(varchar(20),b.ID) + '|'  like + '%|' + convert(varchar(20),x.HouseID) + '|%'
where a.CustomerID = @CustomerID and a.TenementStatus = 1 and x.OperatorCode = @UserID";
            ParameterList pl = new ParameterList();
            pl.addParameter("@CustomerID", SqlDbType.VarChar, 0, CustomerID);
            pl.addParameter("@UserID", SqlDbType.VarChar, 0, UserID);
            DataTable dt = new DataTable();
            // The ReturnCode is not inspected, so this method raises no exception of its own on a
            // negative code.
            DataSource.Query(selSql, pl, dt);
            return dt;
        }
        #endregion

        #region 查询所有租售和非租旧仍在使用该房间的客户
        public DataTable GetHouseAll(string CustomerID, string HouseID, string UserID)
        {
            // Collects houses through four UNIONed selects, each limited to houses the operator
            // can see: houses the customer currently owns; houses the customer currently rents
            // (IsCeased = 1); active rentals of any renter with any rent record on @HouseID; and
            // houses currently owned by customers who hold an active rent record on @HouseID.
            // UNION removes duplicate HouseID and HouseName pairs.
            string selSql = @"select a.HouseID, b.HouseName
from Wygl_Tenement_Sales a WITH(NOLOCK)
left join CRM_HouseInfo b WITH(NOLOCK) on b.ID = a.HouseID
left join CRM_OperatorHouse x WITH(NOLOCK) on x.AncestorID like '%|' + convert(varchar(20),b.ID) + '|%' or b.AncestorID + convert(varchar(20),b.ID) + '|'  like + '%|' + convert(varchar(20),x.HouseID) + '|%'
where a.CustomerID = @CustomerID and a.TenementStatus = 1 and x.OperatorCode = @UserID 
union 
select a.HouseID,b.HouseName
from wygl_Tenement_RentMaster a WITH(NOLOCK)
left join CRM_HouseInfo b WITH(NOLOCK) on b.ID = a.HouseID
left join CRM_OperatorHouse x WITH(NOLOCK) on x.AncestorID like '%|' + convert(varchar(20),b.ID) + '|%' or b.AncestorID + convert(varchar(20),b.ID) + '|'  like + '%|' + convert(varchar(20),x.HouseID) + '|%'
where a.RentCustomerID = @CustomerID
and a.IsCeased = 1 and x.OperatorCode = @UserID
union 
select a.HouseID,b.HouseName
from wygl_Tenement_RentMaster a WITH(NOLOCK)
left join CRM_HouseInfo b WITH(NOLOCK) on b.ID = a.HouseID
left join CRM_OperatorHouse x WITH(NOLOCK) on x.AncestorID like '%|' + convert(varchar(20),b.ID) + '|%' or b.AncestorID + convert(varchar(20),b.ID) + '|'  like + '%|' + convert(varchar(20),x.HouseID) + '|%'
where a.Rentcustomerid in (select Rentcustomerid from wygl_Tenement_RentMaster WITH(NOLOCK) where houseid =@HouseID)
and a.IsCeased = 1 and x.OperatorCode = @UserID
union
select a.HouseID, b.HouseName
from Wygl_Tenement_Sales a WITH(NOLOCK)
left join CRM_HouseInfo b WITH(NOLOCK) on b.ID = a.HouseID
left join CRM_OperatorHouse x WITH(NOLOCK) on x.AncestorID like '%|' + convert(varchar(20),b.ID) + '|%' or b.AncestorID + convert(varchar(20),b.ID) + '|'  like + '%|' + convert(varchar(20),x.HouseID) + '|%'
where a.customerid in (select Rentcustomerid from wygl_Tenement_RentMaster WITH(NOLOCK) where houseid = @HouseID and IsCeased = 1)
and a.TenementStatus = 1 and x.OperatorCode = @UserID
";
            ParameterList pl = new ParameterList();
            pl.addParameter("@CustomerID", SqlDbType.VarChar, 0, CustomerID);
            pl.addParameter("@HouseID", SqlDbType.VarChar, 0, HouseID);
            pl.addParameter("@UserID", SqlDbType.VarChar, 0, UserID);
            DataTable dt = new DataTable();
            // As in GetHouse, the ReturnCode is not checked.
            DataSource.Query(selSql, pl, dt);
            return dt;
        }
        #endregion

        #region 绑定历史业主
        public DataTable BindOwner(string HouseID)
        {
            try
            {
                // Returns a house's historical owners (TenementStatus '0'), newest sales record
                // first, with the customer number and name, the customer row ID as CID, and the
                // UserName of the operator stored in OpUserID.
                string sql = @" select a.*,b.CustomerID CustomerNum,b.CustomerName,b.ID CID,C.UserName  from Wygl_Tenement_Sales a with(nolock) 
 left join Wygl_Tenement_CustomerInfo b with(nolock) on a.CustomerID = b.ID left join system_users c with(nolock) on a.OpUserID = c.UserID where a.HouseID = @HouseID and a.TenementStatus='0' order by a.ID desc ";
                ParameterList pl = new ParameterList();
                pl.addParameter("@HouseID", SqlDbType.VarChar, 0, HouseID);
                DataTable dt = new DataTable();
                ReturnCode RC = DataSource.Query(sql, pl, dt);
                if (RC.Code < 0)
                {
                    throw new System.Exception(RC.Message);
                }
                return dt;
            }
            catch (System.Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
        }
        #endregion

        #region 是否前业主
        public bool IsPreOwnerOfCurrOwner(string HouseID,string SalesID)
        {
            try
            {
                // Takes the highest sales ID among the house's historical records, so the method
                // answers whether SalesID is the most recent former owner record. Example: history
                // rows 12 and 30 give true only for "30".
                string sql = @" select max(ID) as ID from Wygl_Tenement_Sales a with(nolock) 
 where a.HouseID = @HouseID and a.TenementStatus='0'";
                ParameterList pl = new ParameterList();
                pl.addParameter("@HouseID", SqlDbType.VarChar, 0, HouseID);
                DataTable dt = new DataTable();
                ReturnCode RC = DataSource.Query(sql, pl, dt);
                if (RC.Code < 0)
                {
                    throw new System.Exception(RC.Message);
                }
                // An aggregate without GROUP BY always returns one row, so this test passes even
                // with no history. MAX is then NULL and ToString gives "", so only an empty
                // SalesID compares equal.
                if (dt.Rows.Count > 0)
                {
                    return SalesID.Equals(dt.Rows[0]["ID"].ToString());
                }
                return false;
            }
            catch (System.Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
        }
        #endregion

        #region 添加业主

        /// <summary>
        /// Creates an owner record through the Tenement_Owner_Add procedure and then queues an MQ
        /// change message. First it reads the customer's own HouseID: if that differs from the
        /// target house, IsNewHouse becomes 1 and the message is a CREATE with an empty
        /// masterDataId; otherwise it is an UPDATE, which on a database other than 1 carries the
        /// master house ID. A customer ID with no row makes Rows[0] throw before anything is
        /// written. The MQ section runs outside the try block, after the procedure has succeeded,
        /// so its failures reach the caller unwrapped.
        /// </summary>
        public void AddOwner(string CustomerID, string HouseID, string IsMainHouse, string ContractID, string ContractName, string ContractDate, string LicenseID, string FromDate,
          string ToDate, string ReceiveDate, string MoveInDate, string MortgageFundDate, decimal UnitPrice, decimal Amount, String CurrencyID, string Remark, string ContractText,
          int FileID, int DealUserID, string BelongHouseID, int IsChangeHouseChargeStandardCustomer, string BookDate, int PayKind, string SalesTeam, int IsTransfer, string OldContractDate)
        {
            ReturnCode RC = new ReturnCode();
            int IsNewHouse = 0;

            try
            {
                DataTable dt = new DataTable();
                string sql = " select * from Wygl_Tenement_CustomerInfo WITH(NOLOCK) where ID=@CustomerID  \n";
                ParameterList cpl = new ParameterList();
                cpl.addParameter("@CustomerID", SqlDbType.VarChar, 0, CustomerID);
                DataSource.Query(sql, cpl, dt);
                string CustomerHouseID = BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[0]["HouseID"]);
                // Compares the customer's stored HouseID with the target house as text.
                if (CustomerHouseID != HouseID)
                {
                    IsNewHouse = 1;
                }

                ParameterList pl = new ParameterList();

                // CustomerID, HouseID and BelongHouseID are declared BigInt, so they must hold
                // numeric text for the procedure call.
                pl.addParameter("@CustomerID", System.Data.SqlDbType.BigInt, 0, CustomerID);
                pl.addParameter("@HouseID", System.Data.SqlDbType.BigInt, 0, HouseID);
                // An empty or null IsMainHouse is sent as "0".
                pl.addParameter("@IsMainHouse", System.Data.SqlDbType.VarChar, 20, string.IsNullOrEmpty(IsMainHouse) ? "0" : IsMainHouse);
                pl.addParameter("@ContractID", System.Data.SqlDbType.VarChar, 20, ContractID);
                pl.addParameter("@ContractName", System.Data.SqlDbType.VarChar, 60, ContractName);
                // Date arguments go through AddParameter, which sends DBNull for blank text and a
                // converted DateTime otherwise.
                AddParameter(pl, "ContractDate", ContractDate);
                pl.addParameter("@LicenseID", System.Data.SqlDbType.VarChar, 20, LicenseID);
                AddParameter(pl, "FromDate", FromDate);
                AddParameter(pl, "ToDate", ToDate);
                AddParameter(pl, "ReceiveDate", ReceiveDate);
                AddParameter(pl, "MoveInDate", MoveInDate);
                AddParameter(pl, "MortgageFundDate", MortgageFundDate);
                pl.addParameter("@UnitPrice", System.Data.SqlDbType.Decimal, 0, UnitPrice);
                pl.addParameter("@Amount", System.Data.SqlDbType.Decimal, 0, Amount);
                // An empty CurrencyID is sent as "0"; a null one throws on Length.
                pl.addParameter("@CurrencyID", System.Data.SqlDbType.Int, 0, CurrencyID.Length == 0 ? "0" : CurrencyID);
                pl.addParameter("@Remark", System.Data.SqlDbType.VarChar, 250, Remark);
                pl.addParameter("@ContractText", System.Data.SqlDbType.Text, 0, ContractText);
                pl.addParameter("@FileID", System.Data.SqlDbType.Int, 250, FileID);
                pl.addParameter("@DealUserID", System.Data.SqlDbType.Int, 0, DealUserID);
                pl.addParameter("@BelongHouseID", System.Data.SqlDbType.BigInt, 0, BelongHouseID);
                pl.addParameter("@IsChangeHouseChargeStandardCustomer", System.Data.SqlDbType.Int, 4, IsChangeHouseChargeStandardCustomer);
                AddParameter(pl, "BookDate", BookDate);
                pl.addParameter("@PayKind", System.Data.SqlDbType.TinyInt, 0, PayKind);
                pl.addParameter("@SalesTeam", System.Data.SqlDbType.NVarChar, 100, SalesTeam);
                pl.addParameter("@IsTransfer", System.Data.SqlDbType.Int, 4, IsTransfer);
                AddParameter(pl, "OldContractDate", OldContractDate);

                // The procedure does all the inserting; clareParameters afterwards just empties
                // the list, which nothing else uses.
                RC = DataSource.RunProc("Tenement_Owner_Add", pl);
                pl.clareParameters();

                // A negative code aborts before any MQ message is built, so a failed insert queues
                // nothing.
                if (RC.Code < 0)
                {
                    throw new System.Exception(RC.Message);
                }
            }
            catch (System.Exception ex)
            {
                throw new System.Exception(ex.Message);
            }

            #region 发送MQ通知到第三方
            // Defaults to 1 when no DBAccess is resolved; any other DBID triggers the main-server
            // house lookup below.
            long DBID = 1;
            BelleRia.Base.DBAccess dba = dbHelper.GetDBAccess();

            if (dba != null)
            {
                DBID = BelleRia.Base.PublicFuction.CNullToInt64(dba.DBAccessID);
            }

            string masterDataId = "";
            //子集团，查询总公司房间ID
            if (DBID != 1 && IsNewHouse != 1)
            {
                // For an existing-house update on a database other than 1, the master ID is the ID
                // of the first main-server CRM_HouseInfo row whose SubHouseID is this house. It
                // stays empty with no match, for DBID 1, or for a new house.
                DataTable mdt = FindMasterHouseID(HouseID, DBID);
                if (mdt != null && mdt.Rows.Count > 0)
                {
                    masterDataId = mdt.Rows[0]["ID"].ToString();
                }
                else
                {
                    masterDataId = "";
                }
            }

            // Server local time, formatted without a time zone.
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // The same GUID goes into the JSON msgId and into SetMq, which ties the stored row to
            // its message body.
            string uuidMsgId = Guid.NewGuid().ToString();  //GUID
            string dataCode = "cust";
            string alterType = "CREATE";
            // A house the customer already held is reported as UPDATE instead of CREATE.
            if (IsNewHouse != 1)
            {
                alterType = "UPDATE";
            }
            // "1" when the newest sales row for this house and customer has TenementStatus 0,
            // otherwise "0".
            string isHistoryOwner = FindTenementStatus(HouseID, CustomerID);
            // Built by concatenation. Example for DBID 3 and an existing house 57:
            // {"alterType":"UPDATE","dataCode":"cust","masterDataId":"<main-server
            // ID>","dataId":"57","isHistoryOwner":"0",...,"dataOrigin":"3"}.
            string json = "{\"alterType\":\"" + alterType + "\",\"dataCode\":\"" + dataCode + "\",\"masterDataId\":\"" + masterDataId + "\",\"dataId\":\"" + HouseID + "\",\"isHistoryOwner\":\"" + isHistoryOwner + "\",\"custId\":\"\",\"msgId\":\"" + uuidMsgId + "\",\"srcSystemCode\":\"SRC_NEW_WINDOW\",\"timestamp\":\"" + timestamp + "\",\"dataOrigin\":\"" + DBID + "\"}";
            WyglClass.House.RoomInfo rt = new WyglClass.House.RoomInfo();
            // The house ID is converted to an int for SetMq, alongside the msgId, the JSON, the
            // DBID and the customer ID.
            rt.SetMq(BelleRia.Base.PublicFuction.CNullToInt(HouseID), uuidMsgId, json, DBID, 0, CustomerID);

            // Then rewrites this customer's pending message rows that were stored with HouseID 0.
            UpdateMq(CustomerID);
            #endregion
        }

        public void AddOwner(string CustomerID, string HouseID, string IsMainHouse, string ContractID, string ContractName, string ContractDate, string LicenseID, string FromDate,
          string ToDate, string ReceiveDate, string MoveInDate, string MortgageFundDate,decimal UnitPrice, decimal Amount, String CurrencyID, string Remark, string ContractText,
          int FileID, int DealUserID,string BelongHouseID,int IsChangeHouseChargeStandardCustomer,string BookDate,int PayKind,string SalesTeam, string OldContractDate)
        {
            // Overload without IsTransfer; forwards 0.
            AddOwner(CustomerID, HouseID, IsMainHouse, ContractID, ContractName, ContractDate, LicenseID, FromDate, ToDate, ReceiveDate,
                MoveInDate, MortgageFundDate, UnitPrice, Amount, CurrencyID, Remark, ContractText, FileID, DealUserID, BelongHouseID,
                IsChangeHouseChargeStandardCustomer, BookDate, PayKind, SalesTeam, 0, OldContractDate);
        }

        //添加业主2014-8-31
        public void AddOwner(string CustomerID, string HouseID, string IsMainHouse, string ContractID, string ContractName, string ContractDate, string LicenseID, string FromDate,
          string ToDate, string ReceiveDate, string MoveInDate, string MortgageFundDate, decimal UnitPrice, decimal Amount, String CurrencyID, string Remark, string ContractText,
          int FileID, int DealUserID, string BelongHouseID,int IsChangeHouseChargeStandardCustomer,int IsTransfer, string OldContractDate)
        {
            // Forwards an empty BookDate and SalesTeam and PayKind 0; the empty BookDate reaches
            // the procedure as NULL through AddParameter.
            AddOwner(CustomerID, HouseID, IsMainHouse, ContractID, ContractName, ContractDate, LicenseID, FromDate, ToDate, ReceiveDate,
             MoveInDate, MortgageFundDate, UnitPrice, Amount, CurrencyID, Remark, ContractText, FileID, DealUserID, BelongHouseID,
             IsChangeHouseChargeStandardCustomer, "", 0, "", IsTransfer, OldContractDate);
        }

        public void AddOwner(string CustomerID, string HouseID, string IsMainHouse, string ContractID, string ContractName, string ContractDate, string LicenseID, string FromDate,
       string ToDate, string ReceiveDate, string MoveInDate, string MortgageFundDate, decimal UnitPrice, decimal Amount, String CurrencyID, string Remark, string ContractText,
       int FileID, int DealUserID, string BelongHouseID,int IsChangeHouseChargeStandardCustomer)
        {
            // Shortest overload: besides the defaults above it sends IsTransfer 0 and reuses
            // ContractDate as OldContractDate.
            AddOwner(CustomerID, HouseID, IsMainHouse, ContractID, ContractName, ContractDate, LicenseID, FromDate, ToDate, ReceiveDate,
             MoveInDate, MortgageFundDate, UnitPrice, Amount, CurrencyID, Remark, ContractText, FileID, DealUserID, BelongHouseID,
             IsChangeHouseChargeStandardCustomer, "", 0, "", 0, ContractDate);
        }

        #endregion

        #region 修改业主
        public void EditOwner(string ID, string IsMainHouse, string ContractID, string ContractName, string ContractDate, string LicenseID, string FromDate,
           string ToDate, string ReceiveDate, string MoveInDate, decimal UnitPrice, decimal Amount, String CurrencyID, string Remark, string ContractText, int FileID)
        {
            // Edits a sales record without move-out or transfer details: those text fields are
            // sent as empty strings, and the null OldContractDate leaves the ContractDate column
            // untouched.
            EditOwner(ID, IsMainHouse, ContractID, ContractName, ContractDate, LicenseID, FromDate, ToDate, ReceiveDate, MoveInDate, UnitPrice, Amount, CurrencyID, Remark, ContractText, FileID,
                "",
                "",
                "", "", "", "",
                "",null
                );
        }

        /// <summary>
        /// Updates one sales record and marks its customer as a customer in one T-SQL batch, then
        /// queues an UPDATE MQ message. The ContractDate argument is written to NewContractDate;
        /// the ContractDate column changes only when OldContractDate is non-empty. Dates here are
        /// varchar parameters rather than AddParameter values, so an empty date is sent as an empty
        /// string, not as NULL.
        /// </summary>
        public void EditOwner(string ID, string IsMainHouse, string ContractID, string ContractName, string ContractDate, string LicenseID, string FromDate,
          string ToDate, string ReceiveDate, string MoveInDate, decimal UnitPrice, decimal Amount, String CurrencyID, string Remark, string ContractText,
          int FileID,
          string NewAddress, string NewContactInfo, string MoveHouseCard, string MoveHouseDate, string TransferDate, string BelongHouseID, string MortgageFundDate,string OldContractDate)
        {
            try
            {
                // UnitPrice, Amount and FileID are written into the SQL text as numbers and
                // OpUserID comes from SystemUsers.UserID; every other value is a parameter.
                string sql = " begin transaction \n update Wygl_Tenement_Sales set ContractID=@ContractID,ContractName=@ContractName, \n " +
              "NewContractDate=@ContractDate,LicenseID=@LicenseID,FromDate=@FromDate,ToDate=@ToDate,MortgageFundDate=@MortgageFundDate, \n " +
              "ReceiveDate=@ReceiveDate,MoveInDate=@MoveInDate,UnitPrice=" + UnitPrice + ",Amount=" + Amount + ",CurrencyID=@CurrencyID, \n " +
              "NewAddress=@NewAddress,NewContactInfo=@NewContactInfo,MoveHouseCard=@MoveHouseCard,MoveHouseDate=@MoveHouseDate,TransferDate=@TransferDate, \n " +
              "Remark=@Remark,ContractText=@ContractText,FileID=" + FileID + ", BelongHouseID=@BelongHouseID,UpdateDate=getdate(),OpUserID='" + BelleRia.Ado.SystemUsers.UserID + "'";
                //补充,修改合同相关时间时,判断如果有旧约定日期，一定要修改
                if (!string.IsNullOrEmpty(OldContractDate))
                {
                    sql = sql + ",ContractDate=@OldContractDate";
                }

                // Each statement is followed by an @@Error test that issues a rollback when the
                // statement failed.
                sql = sql + " where ID = @ID \n if @@Error<>0 \n begin \n  rollback transaction \n end \n "; //修改救护人员为客户状态
                // Sets the first character of the customer's CustomerType to '1' and keeps the
                // next seven, so '00100000' becomes '10100000'. The customer is found through the
                // CustomerID on this sales row.
                sql = sql + "update Wygl_Tenement_CustomerInfo set CustomerType = '1'+substring(CustomerType,2,7)  where ID=(select CustomerID  from Wygl_Tenement_Sales where ID=@ID ) \n if @@Error<>0 \n begin \n  rollback transaction \n end \n commit transaction";  
                ParameterList pl = new ParameterList();
                pl.addParameter("@ContractID", SqlDbType.VarChar, 0, ContractID ?? "");
                pl.addParameter("@ContractName", SqlDbType.VarChar, 0, ContractName ?? "");
                pl.addParameter("@ContractDate", SqlDbType.VarChar, 0, ContractDate ?? "");
                pl.addParameter("@LicenseID", SqlDbType.VarChar, 0, LicenseID ?? "");
                pl.addParameter("@FromDate", SqlDbType.VarChar, 0, FromDate ?? "");
                pl.addParameter("@ToDate", SqlDbType.VarChar, 0, ToDate ?? "");
                pl.addParameter("@MortgageFundDate", SqlDbType.VarChar, 0, MortgageFundDate ?? "");
                pl.addParameter("@ReceiveDate", SqlDbType.VarChar, 0, ReceiveDate ?? "");
                pl.addParameter("@MoveInDate", SqlDbType.VarChar, 0, MoveInDate ?? "");
                pl.addParameter("@CurrencyID", SqlDbType.VarChar, 0, CurrencyID ?? "");
                pl.addParameter("@NewAddress", SqlDbType.VarChar, 0, NewAddress ?? "");
                pl.addParameter("@NewContactInfo", SqlDbType.VarChar, 0, NewContactInfo ?? "");
                pl.addParameter("@MoveHouseCard", SqlDbType.VarChar, 0, MoveHouseCard ?? "");
                pl.addParameter("@MoveHouseDate", SqlDbType.VarChar, 0, MoveHouseDate ?? "");
                pl.addParameter("@TransferDate", SqlDbType.VarChar, 0, TransferDate ?? "");
                pl.addParameter("@Remark", SqlDbType.VarChar, 0, Remark ?? "");
                pl.addParameter("@ContractText", SqlDbType.Text, 0, ContractText ?? "");
                pl.addParameter("@BelongHouseID", SqlDbType.VarChar, 0, BelongHouseID ?? "");
                // Added only when the SQL above references @OldContractDate.
                if (!string.IsNullOrEmpty(OldContractDate))
                {
                    pl.addParameter("@OldContractDate", SqlDbType.VarChar, 0, OldContractDate);
                }
                pl.addParameter("@ID", SqlDbType.VarChar, 0, ID);
                // Execute runs the whole batch, transaction statements included, as one command.
                ReturnCode RC = DataSource.Execute(sql, pl);
                if (RC.Code < 0)
                {
                    throw new System.Exception(RC.Message);
                }
            }
            catch (System.Exception ex)
            {
                throw new System.Exception(ex.Message);
            }

            #region 发送MQ通知到第三方
            // Same DBID resolution as in AddOwner.
            long DBID = 1;
            BelleRia.Base.DBAccess dba = dbHelper.GetDBAccess();

            if (dba != null)
            {
                DBID = BelleRia.Base.PublicFuction.CNullToInt64(dba.DBAccessID);
            }

            //获取总公司ID
            DataTable dt = FindCustomer(BelleRia.Base.PublicFuction.CNullToStr(ID));
            // The house and customer for the message are read back from the sales row. With no
            // row, HouseId stays empty and the Rows[0] access in the SetMq call throws.
            string HouseId = "";
            if (dt != null && dt.Rows.Count > 0)
            {
                HouseId = dt.Rows[0]["HouseID"].ToString();
            }

            // Unlike AddOwner, masterDataId starts as the local house ID. On other databases it is
            // replaced by the main-server ID, or by an empty string when none is found.
            string MasterDataId = HouseId;

            //子集团，查询总公司房间ID
            if (DBID != 1)
            {
                DataTable mdt = FindMasterHouseID(HouseId, DBID);
                if (mdt != null && mdt.Rows.Count > 0)
                {
                    MasterDataId = mdt.Rows[0]["ID"].ToString();
                }
                else
                {
                    MasterDataId = "";
                }
            }

            // "1" when this sales row's TenementStatus is 0, otherwise "0".
            string isHistoryOwner = FindTenementStatusByID(ID);
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string uuidMsgId = Guid.NewGuid().ToString();  //GUID

            string dataCode = "cust";
            string alterType = "UPDATE";
            string json = "{\"alterType\":\"" + alterType + "\",\"dataCode\":\"" + dataCode + "\",\"masterDataId\":\"" + MasterDataId + "\",\"dataId\":\"" + HouseId + "\",\"isHistoryOwner\":\"" + isHistoryOwner + "\",\"custId\":\"\",\"msgId\":\"" + uuidMsgId + "\",\"srcSystemCode\":\"SRC_NEW_WINDOW\",\"timestamp\":\"" + timestamp + "\",\"dataOrigin\":\"" + DBID + "\"}";
            WyglClass.House.RoomInfo rt = new WyglClass.House.RoomInfo();
            // The customer ID sent with the message comes from the sales row, not from an
            // argument.
            rt.SetMq(BelleRia.Base.PublicFuction.CNullToInt(HouseId), uuidMsgId, json, DBID, 0, dt.Rows[0]["CustomerID"].ToString());
            #endregion
        }
        #endregion

        #region 发送MQ到客户系统 修改业主信息
        public void UpdateMq(string CustomerID)
        {
            // For one customer, finds Wygl_MqJsonSend rows with IsSend 2 and HouseID 0. For each,
            // it stores the customer's HouseID and rewrites the JSON: "dataId":"0" becomes that
            // house ID, and an empty masterDataId is replaced by ids, which is also empty.
            // Example: with customer house 57, '"dataId":"0"' becomes '"dataId":"57"'. Rows are
            // left unchanged when the customer has no record.
            DataTable dt = new DataTable();
            DataTable dt1 = new DataTable();
            string housid = "";
            // 先查询客户表 在查询房源 2018-01-05
            string sql = "SELECT * FROM Wygl_MqJsonSend WHERE IsSend = 2 and  HouseID=0 and CustomerID=@CustomerID";
            // Logs the SQL text through SystemOperationLog before running it.
            new BelleRia.Ado.SystemOperationLog().add("MQSQL查询：" + sql);
            ParameterList pl = new ParameterList();
            pl.addParameter("@CustomerID", SqlDbType.VarChar, 0, CustomerID);
            DataSource.Query(sql, pl, dt);
            if (dt != null)
            {
                if (dt.Rows.Count > 0)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        string ids = ""; //新公司不用查询
                        sql = "SELECT * FROM Wygl_Tenement_CustomerInfo WHERE ID=@CustomerID";
                        ParameterList cpl = new ParameterList();
                        cpl.addParameter("@CustomerID", SqlDbType.VarChar, 0, CustomerID);
                        // The customer lookup repeats for each pending row into the same dt1, so
                        // every row gets the same house ID.
                        DataSource.Query(sql, cpl, dt1);
                        if (dt1 != null && dt1.Rows.Count > 0)
                        {
                            housid = dt1.Rows[0]["HouseID"].ToString();
                            ids = "";
                            string Json = dt.Rows[i]["Json"].ToString().Replace("\"masterDataId\":\"\"", "\"masterDataId\":\"" + ids + "\"").Replace("\"dataId\":\"0\"", "\"dataId\":\"" + housid + "\"");
                            // IsSend stays 2; only HouseID and the JSON change, so the row no
                            // longer matches the HouseID=0 filter on later calls.
                            sql = "update Wygl_MqJsonSend set IsSend=2,HouseID=@HouseID,Json=@Json where id=@ID";
                            ParameterList upl = new ParameterList();
                            upl.addParameter("@HouseID", SqlDbType.VarChar, 0, housid);
                            upl.addParameter("@Json", SqlDbType.VarChar, 0, Json);
                            upl.addParameter("@ID", SqlDbType.VarChar, 0, dt.Rows[i]["ID"].ToString());
                            new BelleRia.Ado.SystemOperationLog().add("MQ主库查询：" + sql);
                            DataSource.Query(sql, upl, dt); ;
                        }

                    }
                }
            }
        }
        #endregion

        #region 查询总公司房间信息
        public DataTable FindMasterHouseID(string HouseID,long dbid)
        {
            // Looks up the house on the main server for a local house: CRM_HouseInfo rows, on the
            // connection string from GetMainServer, whose SubHouseID is HouseID and whose DBID is
            // dbid. Callers use the ID column of the first row as masterDataId. An empty HouseID
            // returns an empty table without a query, and the ReturnCode is not checked.
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            SqlConnection scon = null;
            if (!string.IsNullOrEmpty(HouseID))
            {
                string strCon = new DBAccessPageUrl().GetMainServer();
                scon = new SqlConnection(strCon);
                // dbid is a long, so inlining it adds only digits to the text.
                string sql = " select * from CRM_HouseInfo WITH(NOLOCK) where SubHouseID=@HouseID and DBID=" + dbid + "  \n";
                ParameterList pl = new ParameterList();
                pl.addParameter("@HouseID", SqlDbType.VarChar, 0, HouseID);
                rc = DataSource.Query(scon, sql, pl, dt);
            }
            return dt;
        }
        #endregion

        #region 查询customer信息
        public DataTable FindCustomer(string ID)
        {
            // Returns all columns of one sales row, which EditOwner uses for its HouseID and
            // CustomerID; an empty ID gives an empty table without a query.
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            if (!string.IsNullOrEmpty(ID))
            {
                string sql = "select *  from Wygl_Tenement_Sales where ID=@ID \n";
                ParameterList pl = new ParameterList();
                pl.addParameter("@ID", SqlDbType.VarChar, 0, ID);
                rc = DataSource.Query(sql, pl, dt);
            }
            return dt;
        }
        #endregion

        #region 查询TenementStatus状态
        public string FindTenementStatus(string HouseID, string CustomerID)
        {
            // Returns "1" when the newest sales row (highest id) for this house and customer has
            // TenementStatus 0. It returns "0" for any other status, when no row exists or when
            // HouseID is empty. Example: rows id 40 with status 0 and id 35 with status 1 give
            // "1". The MQ sections send the result as isHistoryOwner.
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            string TenementStatus = "0";
            if (!string.IsNullOrEmpty(HouseID))
            {
                string sql = "select TenementStatus  from Wygl_Tenement_Sales where HouseID=@HouseID and CustomerID=@CustomerID order by id desc \n";
                ParameterList pl = new ParameterList();
                pl.addParameter("@HouseID", SqlDbType.VarChar, 0, HouseID);
                pl.addParameter("@CustomerID", SqlDbType.VarChar, 0, CustomerID);
                rc = DataSource.Query(sql, pl, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    if (dt.Rows[0]["TenementStatus"].ToString() == "0")
                    {
                        TenementStatus = "1";
                    }
                }
            }
            return TenementStatus;
        }
        #endregion

        #region 查询TenementStatusByID状态
        public string FindTenementStatusByID(string ID)
        {
            // Same mapping for one sales row chosen by ID: status 0 gives "1", and any other
            // status, no row or an empty ID gives "0".
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            string TenementStatus = "0";
            if (!string.IsNullOrEmpty(ID))
            {
                string sql = "select TenementStatus  from Wygl_Tenement_Sales where ID=@ID  \n";
                ParameterList pl = new ParameterList();
                pl.addParameter("@ID", SqlDbType.VarChar, 0, ID);
                rc = DataSource.Query(sql, pl, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    if (dt.Rows[0]["TenementStatus"].ToString() == "0")
                    {
                        TenementStatus = "1";
                    }
                }
            }
            return TenementStatus;
        }
        #endregion

        #region 删除入住状态为未入住时，存在METER的数据
        public void DelMeterDegreesOnUpdate(string SalesID)
        {
            // Deletes the sales record's unclosed meter readings and their charge detail in one
            // batch. The detail ID is taken from a meter row of that record: if several rows
            // match, the variable keeps the value from one of them, and if none match it stays
            // NULL, so the detail DELETE removes nothing.
            string sql = @"begin transaction
 declare @CustomerChargeDetailID bigint 
select  @CustomerChargeDetailID =  CustomerChargeDetailID from Wygl_Charge_HouseMeterDegrees with(nolock) 
 where  SalesRecordID =@SalesID
delete from Wygl_Charge_HouseMeterDegrees  where SalesRecordID = @SalesID and IsClosing=0
delete from [Wygl_Charge_CustomerChargeDetail] where ID =@CustomerChargeDetailID
 if @@Error<>0 
 begin 
  rollback transaction 
 end 
 commit transaction";
            try
            {
                ParameterList pl = new ParameterList();
                pl.addParameter("@SalesID", SqlDbType.VarChar, 0, SalesID);
                ReturnCode RC = DataSource.Execute(sql, pl);
                if (RC.Code < 0)
                {
                    throw new System.Exception(RC.Message);
                }
            }
            catch (System.Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
        }
        #endregion

        #region 检查房间是否存在末关账的MeteDegree数据
        public DataTable IsExistsNotClosingMeterDegreesOnHouse(string HouseID)
        {
            // Returns a house's meter readings with IsClosing 0 and flag 0; callers look at
            // Rows.Count to see whether any exist.
            string sql = @" select * from Wygl_Charge_HouseMeterDegrees with(nolock)   where IsClosing=0 and flag=0 and HouseID=@HouseID";
            try
            {
                ParameterList pl = new ParameterList();
                pl.addParameter("@HouseID", SqlDbType.VarChar, 0, HouseID);
                DataTable dt = new DataTable();
                ReturnCode RC = DataSource.Query(sql, pl, dt);
                if (RC.Code < 0)
                {
                    throw new System.Exception(RC.Message);
                }
                return dt;
            }
            catch (System.Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
        }
        #endregion

        #region 停止入住 业主ID,房间ID,处理原因、处理人id
        public void StopOwner(string CustomerID, string HouseID, string Remark, int DealUserID)
        {
            // Stops ownership with no move-out details and IsStopTransfer 0.
            StopOwner(CustomerID, HouseID, Remark, DealUserID, "", "", "", "", "", 0);
        }

        public void StopOwner(string CustomerID, string HouseID, string Remark, int DealUserID, int IsStopTransfer)
        {
            // Same as above, but passes IsStopTransfer through.
            StopOwner(CustomerID, HouseID, Remark, DealUserID, "", "", "", "", "", IsStopTransfer);
        }

        public void StopOwner(string CustomerID, string HouseID, string Remark, int DealUserID, string NewAddress, string NewContactInfo, string MoveHouseCard, string MoveHouseDate, string TransferDate, int IsStopTransfer)
        {
            // Ends a customer's ownership of a house through Tenement_Owner_Stop, then queues an
            // UPDATE MQ message. Blank move and transfer dates reach the procedure as NULL through
            // AddParameter. isHistoryOwner is read after the procedure, so it reflects any status
            // change the procedure made.
            ReturnCode RC = new ReturnCode();

            try
            {
                ParameterList pl = new ParameterList();

                // Customer and house IDs are declared BigInt, so they must be numeric text.
                pl.addParameter("@CustomerID", System.Data.SqlDbType.BigInt, 0, CustomerID);
                pl.addParameter("@HouseID", System.Data.SqlDbType.BigInt, 0, HouseID);
                pl.addParameter("@NewAddress", System.Data.SqlDbType.VarChar, 100, NewAddress);
                pl.addParameter("@NewContactInfo", System.Data.SqlDbType.VarChar, 100, NewContactInfo);
                pl.addParameter("@MoveHouseCard", System.Data.SqlDbType.VarChar, 50, MoveHouseCard);
                AddParameter(pl, "MoveHouseDate", MoveHouseDate);
                AddParameter(pl, "TransferDate", TransferDate);
                pl.addParameter("@Remark", System.Data.SqlDbType.VarChar, 250, Remark);
                pl.addParameter("@DealUserID", System.Data.SqlDbType.Int, 0, DealUserID);
                pl.addParameter("@IsStopTransfer", System.Data.SqlDbType.Int, 0, IsStopTransfer);

                RC = DataSource.RunProc("Tenement_Owner_Stop", pl);
                pl.clareParameters();

                if (RC.Code < 0)
                {
                    throw new System.Exception(RC.Message);
                }
            }
            catch (System.Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
            #region 发送MQ通知到第三方
            /***原MQ机制发送MQ到队列并记录，现需求更改，生成MQ但未发送 2017-12-15***/
            
            long DBID = 1;
            BelleRia.Base.DBAccess dba = dbHelper.GetDBAccess();

            if (dba != null)
            {
                DBID = BelleRia.Base.PublicFuction.CNullToInt64(dba.DBAccessID);
            }

            // masterDataId starts as the local house ID; on databases other than 1 it becomes the
            // main-server ID, or empty when there is none.
            string masterDataId = HouseID;
            //子集团，查询总公司房间ID
            if (DBID != 1)
            {
                DataTable dt = new DataTable();
                dt = FindMasterHouseID(HouseID,DBID);
                if (dt != null && dt.Rows.Count > 0)
                {
                    masterDataId = dt.Rows[0]["ID"].ToString();
                }
                else
                {
                    masterDataId = "";
                }
            }
            
            // Reads the status of the newest sales row for this house and customer after the stop.
            string isHistoryOwner = FindTenementStatus(HouseID,CustomerID);
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string uuidMsgId = Guid.NewGuid().ToString();  //GUID

            string dataCode = "cust";
            string alterType = "UPDATE";
            string json = "{\"alterType\":\"" + alterType + "\",\"dataCode\":\"" + dataCode + "\",\"masterDataId\":\"" + masterDataId + "\",\"dataId\":\"" + HouseID + "\",\"isHistoryOwner\":\"" + isHistoryOwner + "\",\"custId\":\"\",\"msgId\":\"" + uuidMsgId + "\",\"srcSystemCode\":\"SRC_NEW_WINDOW\",\"timestamp\":\"" + timestamp + "\",\"dataOrigin\":\"" + DBID + "\"}";
            WyglClass.House.RoomInfo rt = new WyglClass.House.RoomInfo();
            rt.SetMq(BelleRia.Base.PublicFuction.CNullToInt(HouseID), uuidMsgId, json, DBID, 0,CustomerID);
            #endregion
        }
        #region 停止入住 业主ID,房间ID,处理原因、处理人

        public void StopOwner(string CustomerID, string HouseID, string Remark, int DealUserID, string NewAddress, string NewContactInfo, string MoveHouseCard, string MoveHouseDate, string TransferDate, int IsStopTransfer, int IsChangeHouseChargeStandardCustomer)
        {
            // Same as the StopOwner above, with an extra IsChangeHouseChargeStandardCustomer flag
            // passed to the procedure; the JSON has the same keys in a slightly different order.
            ReturnCode RC = new ReturnCode();

            try
            {
                ParameterList pl = new ParameterList();

                pl.addParameter("@CustomerID", System.Data.SqlDbType.BigInt, 0, CustomerID);
                pl.addParameter("@HouseID", System.Data.SqlDbType.BigInt, 0, HouseID);
                pl.addParameter("@NewAddress", System.Data.SqlDbType.VarChar, 100, NewAddress);
                pl.addParameter("@NewContactInfo", System.Data.SqlDbType.VarChar, 100, NewContactInfo);
                pl.addParameter("@MoveHouseCard", System.Data.SqlDbType.VarChar, 50, MoveHouseCard);
                AddParameter(pl, "MoveHouseDate", MoveHouseDate);
                AddParameter(pl, "TransferDate", TransferDate);
                pl.addParameter("@Remark", System.Data.SqlDbType.VarChar, 250, Remark);
                pl.addParameter("@DealUserID", System.Data.SqlDbType.Int, 0, DealUserID);
                pl.addParameter("@IsStopTransfer", System.Data.SqlDbType.Int, 0, IsStopTransfer);
                pl.addParameter("@IsChangeHouseChargeStandardCustomer", System.Data.SqlDbType.Int, 4, IsChangeHouseChargeStandardCustomer);

                RC = DataSource.RunProc("Tenement_Owner_Stop", pl);
                pl.clareParameters();

                if (RC.Code < 0)
                {
                    throw new System.Exception(RC.Message);
                }
            }
            catch (System.Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
            #region 发送MQ通知到第三方
            /***原MQ机制发送MQ到队列并记录，现需求更改，生成MQ但未发送 2017-12-15***/

            long DBID = 1;
            BelleRia.Base.DBAccess dba = dbHelper.GetDBAccess();

            if (dba != null)
            {
                DBID = BelleRia.Base.PublicFuction.CNullToInt64(dba.DBAccessID);
            }

            string masterDataId = HouseID;
            //子集团，查询总公司房间ID
            if (DBID != 1)
            {
                DataTable dt = new DataTable();
                dt = FindMasterHouseID(HouseID, DBID);
                if (dt != null && dt.Rows.Count > 0)
                {
                    masterDataId = dt.Rows[0]["ID"].ToString();
                }
                else
                {
                    masterDataId = "";
                }
            }
            string isHistoryOwner = FindTenementStatus(HouseID, CustomerID);
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string uuidMsgId = Guid.NewGuid().ToString();  //GUID
            string dataCode = "cust";
            string alterType = "UPDATE";
            string json = "{\"alterType\":\"" + alterType + "\",\"dataCode\":\"" + dataCode + "\",\"masterDataId\":\"" + masterDataId + "\",\"dataId\":\"" + HouseID + "\",\"custId\":\"\",\"isHistoryOwner\":\"" + isHistoryOwner + "\",\"msgId\":\"" + uuidMsgId + "\",\"srcSystemCode\":\"SRC_NEW_WINDOW\",\"timestamp\":\"" + timestamp + "\",\"dataOrigin\":\"" + DBID + "\"}";
            WyglClass.House.RoomInfo rt = new WyglClass.House.RoomInfo();
            rt.SetMq(BelleRia.Base.PublicFuction.CNullToInt(HouseID), uuidMsgId, json, DBID, 0, CustomerID);
            #endregion
        }
        #endregion
        #endregion

        #region 修改已停止入住的业主信息
        public void UpdateOwner(string OldSalesID, string NewSalesID, string ContractID, string ContractName, string ContractDate, string NewAddress, string NewContactInfo, string MoveHouseCard, string MoveHouseDate, string TransferDate)
        {
            try
            {
                // Writes the move-out details (new address, contact, move card, move and transfer
                // dates) to the old sales record. When NewSalesID is non-empty, it also writes the
                // contract ID, name and date to the new record, in the same transaction batch. A
                // null NewSalesID throws on Length before anything runs. Dates are string
                // parameters, so empty values are sent as empty strings.
                string sql = " begin transaction \n update Wygl_Tenement_Sales set  NewAddress=@NewAddress,NewContactInfo=@NewContactInfo,MoveHouseCard=@MoveHouseCard" +
              ",MoveHouseDate=@MoveHouseDate,TransferDate=@TransferDate" +
              ",UpdateDate=getdate(),OpUserID='" + BelleRia.Ado.SystemUsers.UserID + "' \n where ID = @OldSalesID \n if @@Error<>0 \n begin \n  rollback transaction \n end \n";

                ParameterList pl = new ParameterList();
                pl.addParameter("@NewAddress", SqlDbType.VarChar, 0, NewAddress ?? "");
                pl.addParameter("@NewContactInfo", SqlDbType.VarChar, 0, NewContactInfo ?? "");
                pl.addParameter("@MoveHouseCard", SqlDbType.VarChar, 0, MoveHouseCard ?? "");
                pl.addParameter("@MoveHouseDate", SqlDbType.VarChar, 0, MoveHouseDate ?? "");
                pl.addParameter("@TransferDate", SqlDbType.VarChar, 0, TransferDate ?? "");
                pl.addParameter("@OldSalesID", SqlDbType.VarChar, 0, OldSalesID);

                // The second UPDATE and its four parameters are added together, so @NewSalesID
                // exists only when the SQL references it.
                if (NewSalesID.Length > 0)
                {
                    sql = sql + " update Wygl_Tenement_Sales set ContractID=@ContractID,ContractName=@ContractName, \n " +
                    "ContractDate=@ContractDate,UpdateDate=getdate(),OpUserID='" + BelleRia.Ado.SystemUsers.UserID + "' where ID=@NewSalesID if @@Error<>0 \n begin \n  rollback transaction \n end \n";
                    pl.addParameter("@ContractID", SqlDbType.VarChar, 0, ContractID ?? "");
                    pl.addParameter("@ContractName", SqlDbType.VarChar, 0, ContractName ?? "");
                    pl.addParameter("@ContractDate", SqlDbType.VarChar, 0, ContractDate ?? "");
                    pl.addParameter("@NewSalesID", SqlDbType.VarChar, 0, NewSalesID);
                }

                // COMMIT is appended last, so both optional updates fall inside the one
                // transaction.
                sql = sql + " commit transaction";
                ReturnCode RC = DataSource.Execute(sql, pl);
                if (RC.Code < 0)
                {
                    throw new System.Exception(RC.Message);
                }
            }
            catch (System.Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
        }
        #endregion

        #region
        private static string AddInParameters(ParameterList pl, string prefix, string values)
        {
            // Turns a comma-separated list, whose items may be single-quoted with '' escapes, into
            // numbered parameters and returns their names for an IN clause. Names use each item's
            // original position, so skipped items leave gaps. Example: prefix HouseType and
            // "'a','', 'b''c'" add @HouseType0 = a and @HouseType2 = b'c and return
            // "@HouseType0,@HouseType2".
            string[] items = values.Split(',');
            System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
            for (int i = 0; i < items.Length; i++)
            {
                string item = items[i].Trim();
                // Quotes are removed only when both ends have one; a lone "'" stays as it is.
                if (item.Length >= 2 && item.StartsWith("'") && item.EndsWith("'"))
                {
                    item = item.Substring(1, item.Length - 2).Replace("''", "'");
                }
                // Items that are empty after trimming and unquoting add no parameter.
                if (item.Length == 0)
                {
                    continue;
                }
                string name = "@" + prefix + i;
                pl.addParameter(name, SqlDbType.VarChar, 0, item);
                names.Add(name);
            }
            // With nothing left it returns NULL, and IN (NULL) matches no rows.
            return names.Count > 0 ? string.Join(",", names.ToArray()) : "NULL";
        }

        private void AddParameter(ParameterList pl, string Parameter, string ParameterValue)
        {
            // Adds the value as a DateTime parameter named "@" plus Parameter: blank or
            // whitespace-only text becomes DBNull, anything else goes through CStrToDate. A null
            // value throws on Trim.
            if (ParameterValue.Trim().Equals(""))
            {
                pl.addParameter("@" + Parameter, System.Data.SqlDbType.DateTime, 0, System.DBNull.Value);
            }
            else
            {
                pl.addParameter("@" + Parameter, System.Data.SqlDbType.DateTime, 0, BelleRia.Base.PublicFuction.CStrToDate(ParameterValue));
            }
        }
        #endregion

        #region 客户搜索
        public DataTable OwnerQuery(string strWhere, int HouseID)
        {
            // Searches current owners (inner join on TenementStatus '1') with their house IDs,
            // ordered by customer code. strWhere is appended verbatim and must start with a
            // connective. The ReturnCode is not checked.
            string strSQL = string.Empty;

            // A negative house ID counts as 0, which means no house filter.
            if (HouseID < 0) HouseID = 0;
            // HouseID is an int, so it is inlined as digits into the varchar variable used by the
            // path LIKE below. @UserID is declared BigInt and set from the @OperatorID parameter.
            strSQL = strSQL + @" Declare @HouseID varchar(200) 
 Set @HouseID='" + HouseID + @"' 
 Declare @UserID BigInt 
 Set @UserID=@OperatorID 
 select a.ID CustomerID,a.customername ,b.houseid from  wygl_tenement_customerinfo a with(nolock) 
inner join wygl_tenement_sales b with(nolock) on a.id = b.customerid and b.TenementStatus = '1' 
left join CRM_HouseInfo y with(nolock) on b.HouseID = y.ID 
";
            // Session user "1" skips the operator visibility join; every other user sees only
            // houses linked through crm_operatorhouse.
            if (!System.Web.HttpContext.Current.Session["UserID"].ToString().Equals("1"))
            {
                strSQL = strSQL +
                @" Left join crm_operatorhouse x with(nolock) on x.AncestorID like '%|'+convert(varchar(20),y.id)+'|%'  
  or y.AncestorID + convert(varchar(20),y.id) + '|'  like +'%|'+convert(varchar(20),x.HouseID)+'|%' 
 where  x.operatorcode = @UserID 
";
            }
            else
            {
                // "Where 1=1" gives the later " And" fragments a clause to attach to when there is
                // no operator filter.
                strSQL = strSQL + " Where 1=1 ";
            }

            if (HouseID > 0)
            {
                // Matches the chosen house and every house below it, as in FindTenement.
                strSQL = strSQL + "  And (y.ancestorid + convert(varchar(20),y.id ) + '|'  like  '%|'+@HouseID+'|%' ) \n";
            }

            if (strWhere != null && !strWhere.Equals(""))
            {
                strSQL = strSQL + strWhere;
            }

            strSQL = strSQL + " Order By a.customerid  ";

            ParameterList pl = new ParameterList();
            pl.addParameter("@OperatorID", SqlDbType.VarChar, 0, System.Web.HttpContext.Current.Session["UserID"].ToString());
            DataTable dt = new DataTable();
            DataSource.Query(strSQL, pl, dt);

            return dt;
        }
        #endregion

        #region
        public string TestContractID(string ContractID)
        {
            DataTable dt = new DataTable();
            // Returns "1" when any sales record already uses the contract ID and "0" otherwise. A
            // null ContractID is searched as an empty string.
            string sql = @" if exists(select 1 from Wygl_Tenement_Sales with(nolock) where ContractID=@ContractID) 
 begin 
 select 1 as returnvalues 
 end 
 else 
 begin 
 select 0 as returnvalues 
 end";
            try
            {
                ParameterList pl = new ParameterList();
                pl.addParameter("@ContractID", SqlDbType.VarChar, 0, ContractID ?? "");
                DataSource.Query(sql, pl, dt);
                return dt.Rows[0]["returnvalues"].ToString();
            }
            catch
            {
                return "0";
            }
        }
        #endregion

        #region 注销
        /// <summary>
        /// 注销一个资产的租售关系
        /// </summary>
        /// <param name="HouseID">资产ID</param>
        /// <param name="CustomerID">注销的客户ID，传入0表示注销资产全部关系</param>
        /// <param name="UserID">操作用户ID</param>
        public void CancelSale(string HouseID, string CustomerID, string UserID)
        {
            // Runs Tenement_CancelSale with the house, customer and user sent as BigInt, then
            // queues a DELETE message for the house; this message has no isHistoryOwner field.
            ReturnCode RC = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();

                pl.addParameter("@HouseID", System.Data.SqlDbType.BigInt, 0, HouseID);
                pl.addParameter("@CustomerID", System.Data.SqlDbType.BigInt, 0, CustomerID);
                pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, UserID);

                RC = DataSource.RunProc("Tenement_CancelSale", pl);
                pl.clareParameters();
                if (RC.Code < 0)
                {
                    throw new System.Exception(RC.Message);
                }
            }
            catch (System.Exception ex)
            {
                throw new System.Exception(ex.Message);
            }

            #region 发送MQ通知到第三方
            /***原MQ机制发送MQ到队列并记录，现需求更改，生成MQ但未发送 2017-12-15***/
            
            long DBID = 1;
            BelleRia.Base.DBAccess dba = dbHelper.GetDBAccess();

            if (dba != null)
            {
                DBID = BelleRia.Base.PublicFuction.CNullToInt64(dba.DBAccessID);
            }

            // masterDataId starts as the local house ID and is replaced on databases other than 1,
            // as in StopOwner.
            string masterDataId = HouseID;
            //子集团，查询总公司房间ID
            if (DBID != 1)
            {
                DataTable dt = new DataTable();
                dt = FindMasterHouseID(HouseID,DBID);
                if (dt != null && dt.Rows.Count > 0)
                {
                    masterDataId = dt.Rows[0]["ID"].ToString();
                }
                else
                {
                    masterDataId = "";
                }
            }
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string uuidMsgId = Guid.NewGuid().ToString();  //GUID

            string dataCode = "cust";
            string alterType = "DELETE";
            string json = "{\"alterType\":\"" + alterType + "\",\"dataCode\":\"" + dataCode + "\",\"masterDataId\":\"" + masterDataId + "\",\"dataId\":\"" + HouseID + "\",\"custId\":\"\",\"msgId\":\"" + uuidMsgId + "\",\"srcSystemCode\":\"SRC_NEW_WINDOW\",\"timestamp\":\"" + timestamp + "\",\"dataOrigin\":\"" + DBID + "\"}";
            WyglClass.House.RoomInfo rt = new WyglClass.House.RoomInfo();
            rt.SetMq(BelleRia.Base.PublicFuction.CNullToInt(HouseID), uuidMsgId, json, DBID, 0, CustomerID);
            #endregion
        }


        #endregion

        #region IBMS相关接口封装
        #region 入驻客户
        public static bool IBMS_AddCustomer(string HouseID, string CustomerID)
        {
            // Pushes the customer who lives in a room to the building system. The room code comes
            // from the room's HelpInput through TransformRoomCode. The customer code, name, gender
            // label and birthday come from the customer tables: Gender 1 gives the male label, and
            // any other value, NULL included, gives the female one.
            string RoomCode = "";
            string CustomerCode = "";
            string CustomerName = "";
            string Birthday = "";
            string Gender = "";
            string HelpInput = "";
            string strSQL = "";
            bool Result = false;

            // With the customer-sync switch off it returns true without doing anything, so callers
            // cannot tell a skipped sync from a successful one.
            if (!IBMS_Enable_SyncCustomer())
            {
                return true;
            }

            strSQL = "SELECT HelpInput FROM CRM_RoomInfo with(nolock) WHERE HouseID=@HouseID";
            ParameterList pl = new ParameterList();
            pl.addParameter("@HouseID", SqlDbType.VarChar, 0, HouseID);
            DataTable dt = new DataTable();
            DataSource.Query(strSQL, pl, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                HelpInput = dt.Rows[0]["HelpInput"].ToString();
            }
            RoomCode = nwibms.PublicFuns.TransformRoomCode(HelpInput);

            strSQL = @"SELECT a.CustomerID,a.CustomerName,case when b.Gender=1 then '男' else '女' end as gender,b.birthday FROM Wygl_Tenement_CustomerInfo a with(nolock) 
LEFT JOIN Wygl_Tenement_IndividualInfo b with(nolock) on a.ID=b.CustomerID 
WHERE a.ID=@CustomerID";
            pl = new ParameterList();
            pl.addParameter("@CustomerID", SqlDbType.VarChar, 0, CustomerID);
            dt = new DataTable();
            DataSource.Query(strSQL, pl, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                CustomerCode = dt.Rows[0]["CustomerID"].ToString();
                CustomerName = dt.Rows[0]["CustomerName"].ToString();
                Gender = dt.Rows[0]["gender"].ToString();
                Birthday = dt.Rows[0]["Birthday"].ToString();
            }

            // Syncs only when room code, customer code and name are all non-empty; the result is
            // true only for a positive Code from SyncCustomer.
            if (RoomCode.Length > 0 && CustomerCode.Length > 0 && CustomerName.Length > 0)
            {
                BelleRia.Base.ReturnCode rc = new nwibms.CustomerSync().SyncCustomer(RoomCode, CustomerCode, CustomerName, Gender, Birthday, "");
                Result = (rc.Code > 0 ? true : false);
            }
            else
            {
                Result = false;
            }
            return Result;
        }
        #endregion

        #region 入驻客户扩展
        public static bool IBMS_AddRelationCustomer(string CustomerCode, string RelationInfos)
        {
            // Replaces a customer's related persons in the building system. RelationInfos holds
            // entries separated by '/', each a customer code and a CRM_CustomerRelationSet ID
            // separated by '§', e.g. "C001§3/C002§5". The ID is replaced by its RelationName when
            // one is found. When a lookup finds nothing, name, gender and birthday keep the
            // previous entry's values, and the result reflects only the last entry.
            string[] data;
            string[] relationInfo;
            DataTable dt;
            ParameterList pl;
            BelleRia.Base.ReturnCode rc;

            string CustomerName = "";
            string Gender = "";
            string Birthday = "";
            bool Result = false;
            string RelationCode = "";
            string QuereStr = "";

            if (!IBMS_Enable_SyncCustomer())
            {
                return true;
            }


            //清空旧客户扩展
            new nwibms.CustomerSync().DelRelationCustomer(CustomerCode);

            // Existing relations are already deleted at this point, so an empty RelationInfos
            // clears them all and returns true.
            if (RelationInfos == null || RelationInfos.Length == 0)
            {
                return true;
            }


            data = RelationInfos.Split('/');
            for (int i = 0; i < data.Length; i++)
            {
                // An entry without '§' makes relationInfo[1] throw.
                relationInfo = data[i].Split('§');
                QuereStr = @"SELECT a.CustomerName,case when b.Gender=1 then '男' else '女' end as gender,b.birthday FROM Wygl_Tenement_CustomerInfo a with(nolock) 
LEFT JOIN Wygl_Tenement_IndividualInfo b with(nolock) on a.ID=b.CustomerID 
WHERE a.CustomerID=@CustomerID";
                pl = new ParameterList();
                pl.addParameter("@CustomerID", SqlDbType.VarChar, 0, relationInfo[0]);
                dt = new DataTable();
                DataSource.Query(QuereStr, pl, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    CustomerName = dt.Rows[0]["CustomerName"].ToString();
                    Gender = dt.Rows[0]["gender"].ToString();
                    Birthday = dt.Rows[0]["Birthday"].ToString();
                }

                RelationCode = relationInfo[1];
                QuereStr = "SELECT RelationName FROM CRM_CustomerRelationSet with(nolock) WHERE id =@RelationID";
                pl = new ParameterList();
                pl.addParameter("@RelationID", SqlDbType.VarChar, 0, RelationCode);
                dt = new DataTable();
                DataSource.Query(QuereStr, pl, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    RelationCode = dt.Rows[0]["RelationName"].ToString();
                }

                // A blank customer name skips the sync for this entry and sets the result to
                // false, unless a later entry succeeds.
                if (CustomerCode.Length > 0 && CustomerName.Length > 0)
                {
                    rc = new nwibms.CustomerSync().SyncRelationCustomer(CustomerCode, RelationCode, CustomerName, Gender, Birthday);
                    Result = (rc.Code > 0 ? true : false);
                }
                else
                {
                    Result = false;
                }
            }

            return Result;
        }
        #endregion

        #region 同步车辆信息到IBMS
        public static bool IBMS_AddAutoInfo(string HouseID, string AutoDescription, string AutoNo, string AutoBrandID, string ReservationTime)
        {
            // Registers a vehicle for a room. It returns true when the vehicle switch is off, and
            // false when the room has no code or any exception occurs. Otherwise it returns
            // whether AddAutoInfo gave a positive Code. The brand name is read from
            // System_ParamValue by AutoBrandID; an unknown ID leaves Brand empty.
            string RoomCode;
            string HelpInput;
            string strSQL;
            bool Result;
            string Brand;

            RoomCode = "";
            HelpInput = "";
            Result = false;
            Brand = "";

            if (!IBMS_Enable_SyncAuto())
            {
                return true;
            }

            try
            {
                strSQL = "SELECT HelpInput FROM CRM_RoomInfo with(nolock) WHERE HouseID=@HouseID";
                ParameterList pl = new ParameterList();
                pl.addParameter("@HouseID", SqlDbType.VarChar, 0, HouseID);
                DataTable dt = new DataTable();
                DataSource.Query(strSQL, pl, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    HelpInput = dt.Rows[0]["HelpInput"].ToString();
                }
                RoomCode = nwibms.PublicFuns.TransformRoomCode(HelpInput);

                strSQL = "SELECT ParamValueName FROM System_ParamValue with(nolock) WHERE ParamTypeID='30250005' AND ParamValueID=@AutoBrandID";
                pl = new ParameterList();
                pl.addParameter("@AutoBrandID", SqlDbType.VarChar, 0, AutoBrandID);
                dt = new DataTable();
                DataSource.Query(strSQL, pl, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    Brand = dt.Rows[0]["ParamValueName"].ToString();
                }

                if (RoomCode.Length > 0)
                {
                    BelleRia.Base.ReturnCode rc = new nwibms.AutoInfoSync().AddAutoInfo(RoomCode, AutoDescription, AutoNo, Brand, ReservationTime);
                    Result = (rc.Code > 0 ? true : false);
                }
                else
                {
                    Result = false;
                }

                return Result;
            }
            catch
            {
                return false;
            }
        }
        #endregion

        #region 同步车辆信息到IBMS 外来车辆 2017-04-18
        public static bool IBMS_AddOuterAutoInfo(string HouseID, string AutoDescription, string AutoNo, string AutoBrandID, string ReservationTime)
        {
            // Same flow for an outside vehicle through AddOuterAutoInfo, but with no try/catch, so
            // exceptions reach the caller.
            string RoomCode;
            string HelpInput;
            string strSQL;
            bool Result;
            string Brand;

            RoomCode = "";
            HelpInput = "";
            Result = false;
            Brand = "";

            if (!IBMS_Enable_SyncAuto())
            {
                return true;
            }

            strSQL = "SELECT HelpInput FROM CRM_RoomInfo with(nolock) WHERE HouseID=@HouseID";
            ParameterList pl = new ParameterList();
            pl.addParameter("@HouseID", SqlDbType.VarChar, 0, HouseID);
            DataTable dt = new DataTable();
            DataSource.Query(strSQL, pl, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                HelpInput = dt.Rows[0]["HelpInput"].ToString();
            }
            RoomCode = nwibms.PublicFuns.TransformRoomCode(HelpInput);

            strSQL = "SELECT ParamValueName FROM System_ParamValue with(nolock) WHERE ParamTypeID='30250005' AND ParamValueID=@AutoBrandID";
            pl = new ParameterList();
            pl.addParameter("@AutoBrandID", SqlDbType.VarChar, 0, AutoBrandID);
            dt = new DataTable();
            DataSource.Query(strSQL, pl, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                Brand = dt.Rows[0]["ParamValueName"].ToString();
            }

            if (RoomCode.Length > 0)
            {
                BelleRia.Base.ReturnCode rc = new nwibms.AutoInfoSync().AddOuterAutoInfo(RoomCode, AutoDescription, AutoNo, Brand, ReservationTime);
                Result = (rc.Code > 0 ? true : false);
            }
            else
            {
                Result = false;
            }

            return Result;
        }
        #endregion

        #region 删除车辆信息到IBMS
        public static bool IBMS_DelAutoInfo(string ID)
        {
            // Deletes a vehicle in the building system using the AutoID on its
            // Wygl_Tenement_AutoRecord row. Returns true when the switch is off, and false when
            // the row or AutoID is missing or any exception occurs.
            bool Result = false;
            string AutoID = "";
            if (!IBMS_Enable_SyncAuto())
            {
                return true;
            }
            else
            {
                try
                {
                    string strSQL = "SELECT AutoID FROM [Wygl_Tenement_AutoRecord] with(nolock) WHERE ID=@ID";
                    ParameterList pl = new ParameterList();
                    pl.addParameter("@ID", SqlDbType.VarChar, 0, ID);
                    DataTable dt = new DataTable();
                    DataSource.Query(strSQL, pl, dt);
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        AutoID = dt.Rows[0]["AutoID"].ToString();
                    }

                    if (AutoID.Length > 0)
                    {
                        BelleRia.Base.ReturnCode rc = new nwibms.AutoInfoSync().DelAutoInfo(AutoID);
                        Result = (rc.Code > 0 ? true : false);
                    }
                    else
                    {
                        Result = false;
                    }

                    return Result;
                }
                catch
                {
                    return false;
                }
            }
        }
        #endregion

        #region 修改车辆信息到IBMS
        public static bool IBMS_UpdateAutoInfo(string ID, string NewAutoNo, string AutoDescription, string AutoBrandID)
        {
            // Updates a vehicle's number, description and brand name using the same AutoID lookup.
            // The brand lookup runs even when no AutoID is found, and then the result is false.
            bool Result = false;
            string AutoID = "";
            string Brand = "";

            if (!IBMS_Enable_SyncAuto())
            {
                return true;
            }
            else
            {
                try
                {
                    string strSQL = "SELECT AutoID FROM [Wygl_Tenement_AutoRecord] with(nolock) WHERE ID=@ID";
                    ParameterList pl = new ParameterList();
                    pl.addParameter("@ID", SqlDbType.VarChar, 0, ID);
                    DataTable dt = new DataTable();
                    DataSource.Query(strSQL, pl, dt);
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        AutoID = dt.Rows[0]["AutoID"].ToString();
                    }

                    strSQL = "SELECT ParamValueName FROM System_ParamValue with(nolock) WHERE ParamTypeID='30250005' AND ParamValueID=@AutoBrandID";
                    pl = new ParameterList();
                    pl.addParameter("@AutoBrandID", SqlDbType.VarChar, 0, AutoBrandID);
                    dt = new DataTable();
                    DataSource.Query(strSQL, pl, dt);
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        Brand = dt.Rows[0]["ParamValueName"].ToString();
                    }

                    if (AutoID.Length > 0)
                    {
                        BelleRia.Base.ReturnCode rc = new nwibms.AutoInfoSync().UpdateAutoInfo(AutoID, NewAutoNo, AutoDescription, Brand);
                        Result = (rc.Code > 0 ? true : false);
                    }
                    else
                    {
                        Result = false;
                    }

                    return Result;
                }
                catch
                {
                    return false;
                }
            }
        }
        #endregion

        #region IBMS接口:查询进出记录
        public static DataTable IBMS_QueryAutoInOutRecord(string CustomerName, string HouseID, string AutoNo,
            string InOut, string StartTime, string EndTime)
        {
            // Queries vehicle entry and exit records without testing a switch; for an unknown
            // house it passes whatever TransformRoomCode returns for an empty HelpInput.
            string RoomCode = "";
            string HelpInput = "";
            string strSQL = "SELECT HelpInput FROM CRM_RoomInfo with(nolock) WHERE HouseID=@HouseID";
            ParameterList pl = new ParameterList();
            pl.addParameter("@HouseID", SqlDbType.VarChar, 0, HouseID);
            DataTable dt = new DataTable();
            DataSource.Query(strSQL, pl, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                HelpInput = dt.Rows[0]["HelpInput"].ToString();
            }
            RoomCode = nwibms.PublicFuns.TransformRoomCode(HelpInput);
            return new nwibms.AutoInfoSync().QueryAutoInOutRecord(CustomerName, RoomCode, AutoNo, InOut, StartTime, EndTime);
        }
        #endregion

        #region IBMS接口:查询身份识别卡
        public static DataTable IBMS_QueryCardInfo(string ID)
        {
            // Maps the internal customer row ID to its CustomerID code and queries card
            // information by that code; an unknown ID passes an empty code.
            string CustomerID = "";
            string strSQL = "SELECT CustomerID FROM Wygl_Tenement_CustomerInfo with(nolock) WHERE ID=@ID";
            ParameterList pl = new ParameterList();
            pl.addParameter("@ID", SqlDbType.VarChar, 0, ID);
            DataTable dt = new DataTable();
            DataSource.Query(strSQL, pl, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                CustomerID = dt.Rows[0]["CustomerID"].ToString();
            }
            return new nwibms.CardInfo().QueryCardInfo(CustomerID);
        }
        #endregion

        #region 发送短信
        public static bool IBMS_SendMessage(string RoomCode, string Message, ref string ReturnInfo)
        {
            // Splits a room code into building, unit, floor and room for Send. With two parts the
            // unit is 1. The last part's final two digits are the room and the digits before them
            // the floor: "901-401" gives building 901, unit 1, floor 4, room 1, and "901-2-1203"
            // gives building 901, unit 2, floor 12, room 3. Other part counts leave all four at 0.
            // A non-numeric part, or a last part shorter than three characters, throws.
            int BuildID = 0;
            int UnitID = 0;
            int FloorID = 0;
            int RoomID = 0;

            //901-401
            if (RoomCode.Split('-').Length == 2)
            {
                BuildID = int.Parse(RoomCode.Split('-')[0]);
                UnitID = 1;
                FloorID = int.Parse(RoomCode.Split('-')[1].Substring(0, RoomCode.Split('-')[1].Length - 2));
                RoomID = int.Parse(RoomCode.Split('-')[1].Substring(RoomCode.Split('-')[1].Length - 2, 2));
            }

            //901-1-401
            if (RoomCode.Split('-').Length == 3)
            {
                BuildID = int.Parse(RoomCode.Split('-')[0]);
                UnitID = int.Parse(RoomCode.Split('-')[1]);
                FloorID = int.Parse(RoomCode.Split('-')[2].Substring(0, RoomCode.Split('-')[2].Length - 2));
                RoomID = int.Parse(RoomCode.Split('-')[2].Substring(RoomCode.Split('-')[2].Length - 2, 2));
            }

            return new nwibms.SendMessage().Send(BuildID, UnitID, FloorID, RoomID, Message, ref ReturnInfo);
        }
        #endregion

        #region 查询报修记录
        public static DataTable IBMS_QueryFixInfo(string StartTime, string EndTime, string title, string HouseID)
        {
            // Queries repair records by time range and title; the code, help-input and room-code
            // arguments are passed empty.
            string Code = "";
            string HelpInput = "";
            string RoomCode = "";
            return new nwibms.FixInfo().Query(StartTime, EndTime, title, Code, HelpInput, RoomCode);
        }
        #endregion

        #region 同步报修记录到系统
        public static bool IBMS_FixInfoToService()
        {
            // Copies repair records (title filter '报修') from the building system into
            // IBMS_WarningLog, then runs the stored procedure once after the loop. Returns true
            // whether or not rows existed; the Execute results are not checked.
            DataTable dt = new nwibms.FixInfo().Query("", "", "报修", "", "", "");
            int i = 0;
            string strSQL = "";

            if (dt != null && dt.Rows.Count > 0)
            {
                for (i = 0; i <= dt.Rows.Count - 1; i++)
                {
                    string AlarmID = dt.Rows[i]["报警ID"].ToString();
                    string AlarmTime = dt.Rows[i]["报警时间"].ToString();
                    string AlarmTitle = dt.Rows[i]["报警主题"].ToString();
                    string AlarmContent = dt.Rows[i]["报警内容"].ToString();
                    string AlarmHandle = dt.Rows[i]["报警处理意见"].ToString();
                    string AlarmHandleTime = dt.Rows[i]["报警处理时间"].ToString();
                    string AlarmUser = dt.Rows[i]["报警处理人"].ToString();
                    string AlarmPeopleText = dt.Rows[i]["报警责任人"].ToString();
                    string AlarmResult = dt.Rows[i]["报警处理结果"].ToString();
                    string AlarmFeeDBTime = dt.Rows[i]["报警回馈时间"].ToString();
                    string AlarmHandleStatus = dt.Rows[i]["报警状态"].ToString();
                    string BuildID = dt.Rows[i]["楼"].ToString();
                    string UnitID = dt.Rows[i]["单元"].ToString();
                    string RoomID = dt.Rows[i]["房间"].ToString();

                    // Inserts only when the alarm ID is not already logged, so repeated runs add
                    // no duplicates.
                    strSQL = "IF NOT EXISTS(SELECT 1 FROM IBMS_WarningLog with(nolock) WHERE 报警ID=@AlarmID) \r\n" +
                    "INSERT INTO IBMS_WarningLog(报警ID,报警时间,报警主题,报警内容,报警处理意见,报警处理时间,报警处理人,报警责任人,报警处理结果,报警回馈时间,报警状态,楼,单元,房间) \r\n" +
                    "VALUES(@AlarmID,@AlarmTime,@AlarmTitle,@AlarmContent,@AlarmHandle,@AlarmHandleTime,@AlarmUser,@AlarmPeopleText,@AlarmResult,@AlarmFeeDBTime,@AlarmHandleStatus,@BuildID,@UnitID,@RoomID)";
                    ParameterList pl = new ParameterList();
                    pl.addParameter("@AlarmID", SqlDbType.VarChar, 0, AlarmID);
                    pl.addParameter("@AlarmTime", SqlDbType.VarChar, 0, AlarmTime);
                    pl.addParameter("@AlarmTitle", SqlDbType.VarChar, 0, AlarmTitle);
                    pl.addParameter("@AlarmContent", SqlDbType.VarChar, 0, AlarmContent);
                    pl.addParameter("@AlarmHandle", SqlDbType.VarChar, 0, AlarmHandle);
                    pl.addParameter("@AlarmHandleTime", SqlDbType.VarChar, 0, AlarmHandleTime);
                    pl.addParameter("@AlarmUser", SqlDbType.VarChar, 0, AlarmUser);
                    pl.addParameter("@AlarmPeopleText", SqlDbType.VarChar, 0, AlarmPeopleText);
                    pl.addParameter("@AlarmResult", SqlDbType.VarChar, 0, AlarmResult);
                    pl.addParameter("@AlarmFeeDBTime", SqlDbType.VarChar, 0, AlarmFeeDBTime);
                    pl.addParameter("@AlarmHandleStatus", SqlDbType.VarChar, 0, AlarmHandleStatus);
                    pl.addParameter("@BuildID", SqlDbType.VarChar, 0, BuildID);
                    pl.addParameter("@UnitID", SqlDbType.VarChar, 0, UnitID);
                    pl.addParameter("@RoomID", SqlDbType.VarChar, 0, RoomID);
                    DataSource.Execute(strSQL, pl);
                }

                BelleRia.Base.ReturnCode rc = DataSource.RunProc("Services_IBMSFixToServices", null);
            }

            return true;
        }
        #endregion

        #region 查询BA设备状态
        public static DataTable IBMS_GetBAControl(string BAControlName, string StartTime, string EndTime, string BAStatus)
        {
            // Passes the filters straight to GetBAControlData and returns its table.
            DataTable dt = new nwibms.BAControl().GetBAControlData(BAControlName, StartTime, EndTime, BAStatus);
            return dt;
        }
        #endregion

        #region BA设备状态同步到提醒
        public static bool IBMS_BAToReminder()
        {
            // Turns abnormal device states into reminders and returns true in every path,
            // including when the time-message switch is off.
            if (!IBMS_Enable_TimeMessage())
            {
                return true;
            }

            DataTable dt = new nwibms.BAControl().GetBAControlData("", "", "", "");
            int i = 0;
            string strSQL = "";
            if (dt != null && dt.Rows.Count > 0)
            {
                for (i = 0; i <= dt.Rows.Count - 1; i++)
                {
                    string DeviceName = dt.Rows[i]["设备描述"].ToString();
                    string DeviceType = dt.Rows[i]["设备型号"].ToString();
                    string DeviceIP = dt.Rows[i]["IP地址"].ToString();
                    string BulidName = dt.Rows[i]["楼名称"].ToString();
                    string UnitName = dt.Rows[i]["单元名称"].ToString();
                    string DeviceCode = dt.Rows[i]["端口号"].ToString();
                    string DevicetCodeText = dt.Rows[i]["端口描述"].ToString();
                    string Condition = dt.Rows[i]["状态"].ToString();
                    string BATime = dt.Rows[i]["时间"].ToString();
                    // States that are unknown, running or normal are skipped; only the remaining
                    // states are stored and reported.
                    if (Condition == "未知" || Condition == "运行" || Condition == "正常")
                    {
                        continue;
                    }

                    // Inserts once per device name, port and time, and only that first insert adds
                    // a System_TimeMessage to user 1 that points at the device page.
                    strSQL = "IF NOT EXISTS(SELECT 1 FROM IBMS_BAControlStatus with(nolock) WHERE 设备描述=@DeviceName AND 端口号=@DeviceCode AND 时间=@BATime) \r\n" +
                    "BEGIN \r\n" +
                    "INSERT INTO IBMS_BAControlStatus(设备描述,设备型号,IP地址,楼名称,单元名称,端口号,端口描述,状态,时间) \r\n" +
                    "VALUES(@DeviceName,@DeviceType,@DeviceIP,@BulidName,@UnitName,@DeviceCode,@DevicetCodeText,@Condition,@BATime) \r\n" +
                    "INSERT INTO System_TimeMessage(touserid,senduserid,content,location) VALUES(1,1,'BA设备状态提醒','javascript:top.ResultFrame.location=''../PropertyManagement/Equip/Equip/BAControlIndex.aspx'';') \r\n" +
                    "END \r\n";

                    ParameterList pl = new ParameterList();
                    pl.addParameter("@DeviceName", SqlDbType.VarChar, 0, DeviceName);
                    pl.addParameter("@DeviceType", SqlDbType.VarChar, 0, DeviceType);
                    pl.addParameter("@DeviceIP", SqlDbType.VarChar, 0, DeviceIP);
                    pl.addParameter("@BulidName", SqlDbType.VarChar, 0, BulidName);
                    pl.addParameter("@UnitName", SqlDbType.VarChar, 0, UnitName);
                    pl.addParameter("@DeviceCode", SqlDbType.VarChar, 0, DeviceCode);
                    pl.addParameter("@DevicetCodeText", SqlDbType.VarChar, 0, DevicetCodeText);
                    pl.addParameter("@Condition", SqlDbType.VarChar, 0, Condition);
                    pl.addParameter("@BATime", SqlDbType.VarChar, 0, BATime);
                    DataSource.Execute(strSQL, pl);
                }
            }

            return true;
        }
        #endregion

        #region 报修记录到提醒
        public static bool IBMS_FixInfoToReminder()
        {
            // Pulls repair records using the highest logged alarm ID and adds each to
            // IBMS_WarningLog, with a reminder message for user 1. Unlike IBMS_FixInfoToService it
            // has no existence check; the only filter is the ID passed to Query.
            if (!IBMS_Enable_TimeMessage())
            {
                return true;
            }

            int i = 0;
            string strSQL = "";
            // MAX returns one row even on an empty log; its NULL becomes "" and then "0".
            strSQL = "select max(报警ID) as 报警ID_MAX FROM IBMS_WarningLog with(nolock) ";
            DataTable dt = new DataTable();
            DataSource.Query(strSQL, null, dt);
            string 报警ID_MAX = "0";
            if (dt != null && dt.Rows.Count >= 0)
            {
                报警ID_MAX = dt.Rows[0][0].ToString();
                if (报警ID_MAX.Length == 0)
                {
                    报警ID_MAX = "0";
                }
            }
            DataTable IBMSFixTable = new nwibms.FixInfo().Query("", "", "报修", "", "", "", 报警ID_MAX);
            if (IBMSFixTable != null && IBMSFixTable.Rows.Count > 0)
            {
                for (i = 0; i <= IBMSFixTable.Rows.Count - 1; i++)
                {
                    string AlarmID = IBMSFixTable.Rows[i]["报警ID"].ToString();
                    string AlarmTime = IBMSFixTable.Rows[i]["报警时间"].ToString();
                    string AlarmTitle = IBMSFixTable.Rows[i]["报警主题"].ToString();
                    string AlarmContent = IBMSFixTable.Rows[i]["报警内容"].ToString();
                    string AlarmHandle = IBMSFixTable.Rows[i]["报警处理意见"].ToString();
                    string AlarmHandleTime = IBMSFixTable.Rows[i]["报警处理时间"].ToString();
                    string AlarmUser = IBMSFixTable.Rows[i]["报警处理人"].ToString();
                    string AlarmPeopleText = IBMSFixTable.Rows[i]["报警责任人"].ToString();
                    string AlarmResult = IBMSFixTable.Rows[i]["报警处理结果"].ToString();
                    string AlarmFeeDBTime = IBMSFixTable.Rows[i]["报警回馈时间"].ToString();
                    string AlarmHandleStatus = IBMSFixTable.Rows[i]["报警状态"].ToString();
                    string BuildID = IBMSFixTable.Rows[i]["楼"].ToString();
                    string UnitID = IBMSFixTable.Rows[i]["单元"].ToString();
                    string RoomID = IBMSFixTable.Rows[i]["房间"].ToString();

                    // Each record produces both a log row and a reminder in one batch.
                    strSQL = "INSERT INTO IBMS_WarningLog(报警ID,报警时间,报警主题,报警内容,报警处理意见,报警处理时间,报警处理人,报警责任人,报警处理结果,报警回馈时间,报警状态,楼,单元,房间) \r\n" +
                    "VALUES(@AlarmID,@AlarmTime,@AlarmTitle,@AlarmContent,@AlarmHandle,@AlarmHandleTime,@AlarmUser,@AlarmPeopleText,@AlarmResult,@AlarmFeeDBTime,@AlarmHandleStatus,@BuildID,@UnitID,@RoomID) \r\n" +
                    "INSERT INTO System_TimeMessage(touserid,senduserid,content,location) VALUES(1,1,'报修提醒','javascript:top.ResultFrame.location=''../CrmManagement/ServiceManagement/FixReportIndex.aspx'';') \r\n";
                    ParameterList pl = new ParameterList();
                    pl.addParameter("@AlarmID", SqlDbType.VarChar, 0, AlarmID);
                    pl.addParameter("@AlarmTime", SqlDbType.VarChar, 0, AlarmTime);
                    pl.addParameter("@AlarmTitle", SqlDbType.VarChar, 0, AlarmTitle);
                    pl.addParameter("@AlarmContent", SqlDbType.VarChar, 0, AlarmContent);
                    pl.addParameter("@AlarmHandle", SqlDbType.VarChar, 0, AlarmHandle);
                    pl.addParameter("@AlarmHandleTime", SqlDbType.VarChar, 0, AlarmHandleTime);
                    pl.addParameter("@AlarmUser", SqlDbType.VarChar, 0, AlarmUser);
                    pl.addParameter("@AlarmPeopleText", SqlDbType.VarChar, 0, AlarmPeopleText);
                    pl.addParameter("@AlarmResult", SqlDbType.VarChar, 0, AlarmResult);
                    pl.addParameter("@AlarmFeeDBTime", SqlDbType.VarChar, 0, AlarmFeeDBTime);
                    pl.addParameter("@AlarmHandleStatus", SqlDbType.VarChar, 0, AlarmHandleStatus);
                    pl.addParameter("@BuildID", SqlDbType.VarChar, 0, BuildID);
                    pl.addParameter("@UnitID", SqlDbType.VarChar, 0, UnitID);
                    pl.addParameter("@RoomID", SqlDbType.VarChar, 0, RoomID);
                    DataSource.Execute(strSQL, pl);
                }
            }

            return true;
        }
        #endregion
        #endregion

        #region 启用远程抄表
        public static bool IBMS_Enable_AutoMeterRead()
        {
            // Returns true only when the first System_ParamValue row of its parameter type has
            // ParamValue exactly "1"; a missing row or any other value gives false. The other
            // IBMS_Enable_ methods follow the same pattern with their own type IDs.
            string Value = "";
            string strTsql = "SELECT ParamValue FROM [System_ParamValue] with(nolock) WHERE [ParamTypeID]='90100600'";
            DataTable tb = new DataTable();
            DataSource.Query(strTsql, null, tb);
            if (tb != null && tb.Rows.Count > 0)
            {
                Value = tb.Rows[0]["ParamValue"].ToString();

                if (Value == "1")
                {
                    return true;
                }
            }

            return false;
        }
        #endregion

        #region 同步客户中心客户信息
        public static bool IBMS_Enable_SyncCustomer()
        {
            // Switch read by IBMS_AddCustomer and IBMS_AddRelationCustomer.
            string Value = "";
            string strTsql = "SELECT ParamValue FROM [System_ParamValue] with(nolock) WHERE [ParamTypeID]='90100605'";
            DataTable tb = new DataTable();
            DataSource.Query(strTsql, null, tb);
            if (tb != null && tb.Rows.Count > 0)
            {
                Value = tb.Rows[0]["ParamValue"].ToString();

                if (Value == "1")
                {
                    return true;
                }
            }

            return false;
        }
        #endregion

        #region 同步车辆信息
        public static bool IBMS_Enable_SyncAuto()
        {
            // Switch read by the vehicle add, outside-vehicle add, delete and update methods.
            string Value = "";
            string strTsql = "SELECT ParamValue FROM [System_ParamValue] with(nolock) WHERE [ParamTypeID]='90100610'";
            DataTable tb = new DataTable();
            DataSource.Query(strTsql, null, tb);
            if (tb != null && tb.Rows.Count > 0)
            {
                Value = tb.Rows[0]["ParamValue"].ToString();

                if (Value == "1")
                {
                    return true;
                }
            }

            return false;
        }
        #endregion

        #region 身份验证卡
        public static bool IBMS_Enable_CardInfo()
        {
            // Same check for its own parameter type.
            string Value = "";
            string strTsql = "SELECT ParamValue FROM [System_ParamValue] with(nolock) WHERE [ParamTypeID]='90100615'";
            DataTable tb = new DataTable();
            DataSource.Query(strTsql, null, tb);
            if (tb != null && tb.Rows.Count > 0)
            {
                Value = tb.Rows[0]["ParamValue"].ToString();

                if (Value == "1")
                {
                    return true;
                }
            }

            return false;
        }
        #endregion

        #region 短信通知
        public static bool IBMS_Enable_SendMessage()
        {
            // Same check for its own parameter type.
            string Value = "";
            string strTsql = "SELECT ParamValue FROM [System_ParamValue] with(nolock) WHERE [ParamTypeID]='90100620'";
            DataTable tb = new DataTable();
            DataSource.Query(strTsql, null, tb);
            if (tb != null && tb.Rows.Count > 0)
            {
                Value = tb.Rows[0]["ParamValue"].ToString();

                if (Value == "1")
                {
                    return true;
                }
            }

            return false;
        }
        #endregion

        #region 时间制定提醒
        public static bool IBMS_Enable_TimeMessage()
        {
            // Switch read by IBMS_BAToReminder and IBMS_FixInfoToReminder.
            string Value = "";
            string strTsql = "SELECT ParamValue FROM [System_ParamValue] with(nolock) WHERE [ParamTypeID]='90100625'";
            DataTable tb = new DataTable();
            DataSource.Query(strTsql, null, tb);
            if (tb != null && tb.Rows.Count > 0)
            {
                Value = tb.Rows[0]["ParamValue"].ToString();

                if (Value == "1")
                {
                    return true;
                }
            }

            return false;
        }
        #endregion
    }
}
