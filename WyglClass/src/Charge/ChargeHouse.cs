/*
 * Reads and maintains the charge standards assigned to houses (Wygl_Charge_HouseChargeStandard)
 * and the paying-customer rows linked to them (Wygl_Charge_HouseChargeStandardCustomer). The query
 * methods build T-SQL text by concatenation. An optional recursive CTE or AncestorID path match
 * limits rows to a house and its descendants, and a role check decides whether rows are restricted
 * to the user's charge items or filtered by a system-parameter flag. Writes go through the batch
 * add, the per-ID edit, the inherited Parameters/submit pair and the two delAll variants. Several
 * methods read "UserID" from the HttpContext session, so they need a live request with that entry.
 */
using System;
using System.Data;
using System.Globalization;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using BelleRia;
using BelleRia.Base;
using BelleRia.Ado;
namespace WyglClass.Charge
{
    /// <summary>
    /// Passes the table name Wygl_Charge_HouseChargeStandard to BusinessBase; the four-argument
    /// add, update, update2 and delete put their values on the inherited Parameters and hand them
    /// to submit.
    /// </summary>
    public class ChargeHouse : BusinessBase
    {
        /// <summary>
        /// After each successful update, edit sets this to the updated row's house name and
        /// compares it with the next row's. It is never reset, so its value stays on the instance
        /// into later edit calls.
        /// </summary>
        string housename= "";
        public ChargeHouse()
            : base("Wygl_Charge_HouseChargeStandard")
        {

        }

        /// <summary>
        /// 分页查询房间收费设置
        /// </summary>
        /// <param name="strWhere"></param>
        /// <param name="HouseID"></param>        
        /// <returns></returns>
        public DataTable findChargeHouse(string strWhere, int HouseID, int PageSize, int CurrentPage, out int Count)
        {
            // Page bounds are 1-based and inclusive and are matched against ROW_NUMBER: PageSize
            // 20 and CurrentPage 3 give StartItem 41 and EndItem 60. A CurrentPage of 0 or less
            // gives a range ending below 1, so the page comes back empty.
            int StartItem, EndItem;
            StartItem = PageSize * (CurrentPage - 1) + 1;
            EndItem = PageSize * CurrentPage;
            string WhereIsWork = "";
            //是否按机构数配置地产数据过滤
            SystemParamValue objPara = new SystemParamValue();
            // This flag only builds WhereIsWork, which is applied later only when the role check
            // does not restrict rows to charge items. When the flag is "1", a charge item whose
            // IsWork is null still counts as working because of isnull(...,'1').
            string FilterCMPPowerEnable = objPara.GetParamValue(3035402080, 1);
            if (FilterCMPPowerEnable.Equals("1"))
            {
                WhereIsWork += " and isnull(c.IsWork,'1')='1' ";
            }
            string strSql = string.Empty;
            string strSqlCount = string.Empty;
            // A negative HouseID becomes 0, and 0 means no house restriction, because the CTE and
            // its join are added only when HouseID > 0.
            if (HouseID < 0)
            {
                HouseID = 0;
            }

            //更改收费对象房间查询权限
            strSql += " Declare @HouseID varchar(200) \n Set @HouseID='" + HouseID + "' \n Declare @UserID BigInt \n Set @UserID=" + HttpContext.Current.Session["UserID"].ToString() + " \n";
            // The recursive CTE starts at the given house and follows ParentID downward. Joining
            // it later keeps the settings of that house and of every house beneath it.
            if (HouseID > 0)
            {
                strSql += ";WITH cte AS( \n SELECT ID FROM dbo.CRM_HouseInfo WITH(NOLOCK) WHERE ID = " + HouseID + " \n UNION ALL \n SELECT a.ID FROM CRM_HouseInfo a WITH(NOLOCK) \nINNER JOIN cte b ON a.ParentID = b.ID) \n";
            }


            #region 新增计量表按计费标准修改查询条件
            // The count query starts from the same declarations, CTE and join list as the page
            // query, but without the cbb3 join and without the paging wrapper. Every later filter
            // is appended to both strings so that Count describes the rows the page is drawn from.
            strSqlCount += strSql + " Select count(0) \n From Wygl_Charge_HouseChargeStandard A WITH(NOLOCK) \n Left Join Wygl_Charge_ChargeStandard B WITH(NOLOCK) On A.ChargeID=B.ID  \n Left Join Wygl_Charge_ChargeItem C WITH(NOLOCK) On B.ChargeItemID=C.ID \n Left Join Wygl_Charge_HouseMeter M WITH(NOLOCK) On IsNull(A.MeterID,0)=M.ID \n Left Join Wygl_Charge_ChargeStandard cbb WITH(NOLOCK) On cbb.ID=M.ChargeID2 \n left join Wygl_Charge_ChargeStandard cbb2 with(nolock) on cbb2.ID=M.ChargeID3 \n Left Join System_ParamValue BB with(nolock) On BB.ParamTypeID=30350000 And C.ChargeItemTypeID=BB.ParamValue \n INNER Join CRM_HouseInfo D WITH(NOLOCK) On A.HouseID=D.ID AND ISNULL(D.IsDelete,0)=0 \n";

            // The page query is wrapped in a derived table so that RowID can be filtered in an
            // outer WHERE. The closing ") t" is appended only after all filters.
            strSql += " select * from (  ";
            #endregion

            #region 按计费标准乘计量表份数计算
            // RowID numbers rows by a.ID, while output is ordered by OrderID, so each page is a
            // block of IDs re-sorted by OrderID. Price takes the row's own Price when it is above
            // 0, otherwise the standard's Price. ChargeName appends up to three auxiliary
            // standards from the meter, each as '|' + name + '(辅助)', so main "A" with cbb "B"
            // gives "A|B(辅助)".
            strSql += " Select ROW_NUMBER() OVER(ORDER BY a.ID) AS RowID, A.ID AS CID,D.HouseName,IsNull(A.MeterID,0) AS MeterID,a.BeginDate,a.EndDate,C.ChargeItemName,BB.ParamValueName As ChargeItemTypeName,M.MeterID As MeterCode,case when isnull(A.Price,0)>0 then A.Price else B.Price end as Price, \n B.ChargeName+(case when isnull(cbb.ChargeName,'')<>'' then '|'+cbb.ChargeName+'(辅助)' else '' end)+(case when isnull(cbb2.ChargeName,'')<>'' then '|'+cbb2.ChargeName+'(辅助)' else '' end) +(case when isnull(cbb3.ChargeName,'')<>'' then '|'+cbb3.ChargeName+'(辅助)' else '' end) as ChargeName,D.OrderID \n From Wygl_Charge_HouseChargeStandard A WITH(NOLOCK) \n Left Join Wygl_Charge_ChargeStandard B WITH(NOLOCK) On A.ChargeID=B.ID  \n Left Join Wygl_Charge_ChargeItem C WITH(NOLOCK) On B.ChargeItemID=C.ID \n Left Join Wygl_Charge_HouseMeter M WITH(NOLOCK) On IsNull(A.MeterID,0)=M.ID \n Left Join Wygl_Charge_ChargeStandard cbb WITH(NOLOCK) On cbb.ID=M.ChargeID2 \n left join Wygl_Charge_ChargeStandard cbb2 with(nolock) on cbb2.ID=M.ChargeID3 \n left join Wygl_Charge_ChargeStandard cbb3 with(nolock) on cbb3.ID=M.ChargeID4 \n Left Join System_ParamValue BB with(nolock) On BB.ParamTypeID=30350000 And C.ChargeItemTypeID=BB.ParamValue \n INNER Join CRM_HouseInfo D WITH(NOLOCK) On A.HouseID=D.ID AND ISNULL(D.IsDelete,0)=0 \n";
            #endregion

            if (HouseID > 0)
            {
                strSql += "INNER JOIN cte r ON r.ID = a.HouseID \n";
                strSqlCount += "INNER JOIN cte r ON r.ID = a.HouseID \n";
            }

            // Settings whose meter has a RefMeterID are excluded. Settings without a meter get a
            // null M row, which passes through ISNULL as 0.
            strSql += " Where 1=1  AND ISNULL(m.RefMeterID,0)=0 \n";
            strSqlCount += " Where 1=1  AND ISNULL(m.RefMeterID,0)=0 \n";
            // strWhere is appended verbatim after the WHERE, so it must begin with " and" and use
            // the aliases A, B, C, D, M, BB, cbb or cbb2. cbb3 exists only in the page query.
            if (strWhere != null && !strWhere.Equals(""))
            {
                strSql += strWhere;
                strSqlCount += strWhere;
            }

            //更权限检查
            string NeedRoleCheck = " declare @count int \r\nset @count=1\r\nif exists(select * from  System_RoleChargeItem  with (nolock) where roleid in (select roleid from system_roleuser with (nolock)  where userid = @UserID))\r\nbegin\r\nselect @count=count(roleid) from system_roleuser  with (nolock) where userid = @UserID and RoleID not in (select RoleID from  System_RoleChargeItem with (nolock) )\r\nend\t\r\nselect @count as NeedRoleCheck";
            // NeedRoleCheck returns 1 when none of the user's roles has rows in
            // System_RoleChargeItem; otherwise it counts the user's roles that have none. A result
            // of 0 therefore means every role of the user is tied to charge items. Only then are
            // rows restricted to those items; any other result applies WhereIsWork instead.
            ParameterList pl = new ParameterList();
            // The role check takes the user from SystemUsers.UserID as a parameter, while the main
            // query's @UserID is taken from the session value.
            pl.addParameter("@UserID", System.Data.SqlDbType.Int, 0, SystemUsers.UserID);
            DataTable Dt = new DataTable();

            DataSource.Query(NeedRoleCheck, pl, Dt);
            // The batch ends in a select of @count, so Rows[0] always exists here.
            if (PublicFuction.CNullToInt(Dt.Rows[0][0]) == 0)
            {
                strSql += " and C.ID in (select ChargeItemID from System_RoleChargeItem  with (nolock) where roleid in (select roleid from system_roleuser  with (nolock) where userid = " + SystemUsers.UserID + ")) \n";
                strSqlCount += " and C.ID in (select ChargeItemID from System_RoleChargeItem  with (nolock) where roleid in (select roleid from system_roleuser  with (nolock) where userid = " + SystemUsers.UserID + ")) \n";
            }
            else
            {
                strSql += WhereIsWork;
                strSqlCount += WhereIsWork;
            }

            #region 仅计费计量设置修改
            // Closes the derived table, keeps RowID from StartItem to EndItem, and orders only
            // that page by OrderID.
            strSql += ") t where  t.RowID BETWEEN " + StartItem + " AND " + EndItem + " Order By OrderID ";
            #endregion

            // The count query runs first and its single scalar fills the out parameter. A fresh
            // table is then created for the page rows.
            Count = 0;
            DataTable dtemp = new DataTable();
            DataSource.Query(strSqlCount, null, dtemp);
            Count = PublicFuction.CNullToInt(dtemp.Rows[0][0]);
            dtemp = new DataTable();

            DataSource.Query(strSql, null, dtemp);
            return dtemp;
        }
        /// <summary>
        /// Returns every matching setting without paging, using the same house CTE, meter-reference
        /// and role filters as the paged overload. Price is converted to varchar(50), ChargeName
        /// lists at most two auxiliary standards (cbb and cbb2), and rows are ordered by D.OrderID.
        /// </summary>
        public DataTable findChargeHouse(string strWhere, int HouseID)
        {
            string WhereIsWork = "";
            //是否按机构数配置地产数据过滤
            SystemParamValue objPara = new SystemParamValue();
            string FilterCMPPowerEnable = objPara.GetParamValue(3035402080, 1);
            if (FilterCMPPowerEnable.Equals("1"))
            {
                WhereIsWork += " and isnull(c.IsWork,'1')='1' ";
            }
            string strSql = string.Empty;
            if (HouseID < 0)
            {
                HouseID = 0;
            }

            //更改收费对象房间查询权限
            strSql += " Declare @HouseID varchar(200) \n Set @HouseID='" + HouseID + "' \n Declare @UserID BigInt \n Set @UserID=" + HttpContext.Current.Session["UserID"].ToString() + " \n";
            if (HouseID > 0)
            {
                strSql += ";WITH cte AS( \n SELECT ID FROM dbo.CRM_HouseInfo WITH(NOLOCK) WHERE ID = " + HouseID + " \n UNION ALL \n SELECT a.ID FROM CRM_HouseInfo a WITH(NOLOCK) \nINNER JOIN cte b ON a.ParentID = b.ID) \n";
            }

            strSql += " Select A.ID AS CID,D.HouseName,IsNull(A.MeterID,0) AS MeterID,a.BeginDate,a.EndDate,C.ChargeItemName,BB.ParamValueName As ChargeItemTypeName,M.MeterID As MeterCode,convert(varchar(50),case when isnull(A.Price,0)>0 then A.Price else B.Price end) as Price, \n B.ChargeName+(case when isnull(cbb.ChargeName,'')<>'' then '|'+cbb.ChargeName+'(辅助)' else '' end)+(case when isnull(cbb2.ChargeName,'')<>'' then '|'+cbb2.ChargeName+'(辅助)' else '' end) as ChargeName \n From Wygl_Charge_HouseChargeStandard A WITH(NOLOCK) \n Left Join Wygl_Charge_ChargeStandard B WITH(NOLOCK) On A.ChargeID=B.ID  \n Left Join Wygl_Charge_ChargeItem C WITH(NOLOCK) On B.ChargeItemID=C.ID \n Left Join Wygl_Charge_HouseMeter M WITH(NOLOCK) On IsNull(A.MeterID,0)=M.ID \n Left Join Wygl_Charge_ChargeStandard cbb WITH(NOLOCK) On cbb.ID=M.ChargeID2 \n left join Wygl_Charge_ChargeStandard cbb2 with(nolock) on cbb2.ID=M.ChargeID3 \n Left Join System_ParamValue BB with(nolock) On BB.ParamTypeID=30350000 And C.ChargeItemTypeID=BB.ParamValue \n INNER Join CRM_HouseInfo D WITH(NOLOCK) On A.HouseID=D.ID AND ISNULL(D.IsDelete,0)=0 \n";
            if (HouseID > 0)
            {
                strSql += "INNER JOIN cte r ON r.ID = a.HouseID \n";
            }
            strSql += " Where 1=1  AND ISNULL(m.RefMeterID,0)=0 \n";
            if (strWhere != null && !strWhere.Equals(""))
            {
                strSql += strWhere;
            }

            //更权限检查
            string NeedRoleCheck = " declare @count int \r\nset @count=1\r\nif exists(select * from  System_RoleChargeItem  with (nolock) where roleid in (select roleid from system_roleuser with (nolock)  where userid = @UserID))\r\nbegin\r\nselect @count=count(roleid) from system_roleuser  with (nolock) where userid = @UserID and RoleID not in (select RoleID from  System_RoleChargeItem with (nolock) )\r\nend\t\r\nselect @count as NeedRoleCheck";
            ParameterList pl = new ParameterList();
            pl.addParameter("@UserID", System.Data.SqlDbType.Int, 0, SystemUsers.UserID);
            DataTable Dt = new DataTable();

            DataSource.Query(NeedRoleCheck, pl, Dt);
            // Same rule as the paged overload: a 0 count restricts rows to the user's role charge
            // items; anything else applies WhereIsWork.
            if (PublicFuction.CNullToInt(Dt.Rows[0][0]) == 0)
            {
                strSql += " and C.ID in (select ChargeItemID from System_RoleChargeItem  with (nolock) where roleid in (select roleid from system_roleuser  with (nolock) where userid = " + SystemUsers.UserID + ")) \n";
            }
            else
            {
                strSql += WhereIsWork;
            }
            strSql += " Order By D.OrderID ";

            DataTable dt = new DataTable();
            DataSource.Query(strSql, null, dt);

            return dt;
        }

        /// <summary>
        /// 费用设置,接收CLIENT传过来的字符串
        /// 每组7项以“︱”为间隔，每组以“—”为间隔
        /// </summary>
        /// <param name="IntoHouseChargeStandardString"></param>
        /// <returns></returns>
        public string add(string IntoHouseChargeStandardString, int HouseID)
        {
            // Parses the client string into rows of #ChargeHouseTemp, then runs one batch that
            // applies every parsed standard to every house the user may see under HouseID. Return
            // values: "-2" for a group without exactly 7 fields, "-3" when a field fails to parse,
            // "-4" for a negative HouseID, "-5" when no count row comes back, otherwise
            // "updated|inserted".
            string Price = string.Empty;
            // Remark is always inserted as null, and MeterID is not filled by the inserts below.
            string SqlText = " \n Create Table #ChargeHouseTemp( \n  ChargeID BigInt, \n  BeginDate DateTime, \n  EndDate DateTime, \n  IsCustomer int, \n  Remark varchar(200), \n  Price decimal(18,4), \n  MeterID bigint, \n  PaidCustomerID varchar(200) \n ) \n  \n";
            SqlText += " --IsCustomer： 1 租户承担， 0 业主承担  \n";
            // Groups are split on '—' and fields on '︱', both full-width characters rather than
            // ASCII '-' and '|'. A trailing '—' yields an empty group of one field, which returns
            // "-2".
            string[] arr = IntoHouseChargeStandardString.Split('—');
            foreach (string value in arr)
            {
                //拆分字符 ' ︱ '
                string[] innArr = value.Split('︱');
                if (!(innArr.Length == 7))
                {
                    return "-2";
                }
                string ChargeID = string.Empty;
                string ChargeStandardID = string.Empty;
                string BeginDate = string.Empty;
                string IsCustomer = string.Empty;
                string strEndDate = string.Empty;
                string CustomerId = string.Empty;

                try
                {
                    // Field 0 is parsed into ChargeID, but field 1 (ChargeStandardID) is what goes
                    // into the temp table's ChargeID column.
                    ChargeID = PublicFuction.CStrToInt(innArr[0]).ToString();
                    ChargeStandardID = PublicFuction.CStrToInt(innArr[1]).ToString();
                    // ToShortDateString uses the current culture, and the resulting text is placed
                    // in quotes in the SQL.
                    BeginDate = PublicFuction.CStrToDate(innArr[2]).ToShortDateString();
                    IsCustomer = "0";
                    // Any value other than "0", "1" or "2" is stored as 0.
                    switch (innArr[3])
                    {
                        case "2":
                            IsCustomer = "2";//客户分摊
                            break;
                        case "1":
                            IsCustomer = "1";//租户
                            break;
                        case "0":
                            IsCustomer = "0";//业主
                            break;
                        default:
                            IsCustomer = "0";//业主
                            break;
                    }
                    // An empty field becomes the SQL literal NULL. CustomerId goes through
                    // long.Parse and Price through invariant-culture decimal.Parse, so text such
                    // as "abc" throws and the method returns "-3".
                    strEndDate = innArr[4].ToString().Equals("") ? "NULL" : PublicFuction.CNullToDate(innArr[4]).ToShortDateString();
                    CustomerId = innArr[5].ToString().Equals("") ? "NULL" : long.Parse(innArr[5]).ToString();
                    Price = innArr[6].ToString().Equals("") ? "NULL" : decimal.Parse(innArr[6], CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                }
                catch
                {
                    return "-3";
                }

                // The two inserts differ only in EndDate: the literal null, or the date in quotes.
                if (strEndDate == "NULL")
                {
                    SqlText += " Insert Into #ChargeHouseTemp(ChargeID,BeginDate,IsCustomer,Remark,PaidCustomerID,EndDate,Price)values(" + ChargeStandardID + ",'" + BeginDate + "'," + IsCustomer + ",null," + CustomerId + ", null," + Price + " ) \n";
                }
                else
                {
                    SqlText += " Insert Into #ChargeHouseTemp(ChargeID,BeginDate,IsCustomer,Remark,PaidCustomerID,EndDate,Price)values(" + ChargeStandardID + ",'" + BeginDate + "'," + IsCustomer + ",null," + CustomerId + ",'" + strEndDate + "'," + Price + ") \n";
                }
            }

            // HouseID is checked only after parsing, so a malformed string reports "-2" or "-3"
            // even when HouseID is also negative.
            if (HouseID < 0)
            {
                return "-4";
            }

            //更改收费对象房间查询权限
            SqlText += " Declare @UserID bigint \n set @UserID=" + HttpContext.Current.Session["UserID"].ToString() + " \n Declare @HouseID varchar(200) \n set @HouseID=convert(varchar(200),convert(int,'" + HouseID.ToString() + "')) \n  \n select DISTINCT a.HouseID Into #SetHouseRoomID \n from Crm_roominfo a WITH(NOLOCK) \n left join CRM_HouseInfo y WITH(NOLOCK) on a.HouseID = y.ID  \n";
            // For any user other than "1", houses come from rooms linked to crm_operatorhouse rows
            // for that operator through AncestorID path matching, and only rooms whose RoomStatus
            // has 0 as its 6th character are kept. User "1" skips the join and only excludes
            // deleted rooms.
            if (!HttpContext.Current.Session["UserID"].ToString().Equals("1"))
            {
                SqlText += " left join crm_operatorhouse x WITH(NOLOCK) on x.AncestorID like '%|'+convert(varchar(20),y.id)+'|%'  \n or y.AncestorID + convert(varchar(20),y.id) + '|'  like +'%|'+convert(varchar(20),x.HouseID)+'|%' or @UserID=1 \n where 1 = 1 and substring(a.roomstatus,6,1) = 0  \n and x.operatorcode = @UserID \n";
            }
            else
            {
                SqlText += " Where 1=1 AND ISNULL(a.IsDelete,0)=0 ";//admin登录不显示已删除房屋
            }
            // AncestorID is a '|'-delimited path. Appending the house's own id and '|' before
            // matching '%|id|%' keeps the house and its descendants: AncestorID "|1|5|" for house
            // 9 becomes "|1|5|9|", which matches HouseID 5.
            if (HouseID > 0)
            {
                SqlText += "  and (y.ancestorid + convert(varchar(20),y.id ) + '|'  like  '%|'+@HouseID+'|%' ) \n";
            }
            // #AddSetChargeRoom pairs every selected house with every parsed standard (join on
            // 1=1) and adds the standard's ChargeItemID. A pair whose house already has a setting
            // for that charge item goes to #UpdateHouseChargeStandard. The first result set lists
            // old and new charge for logging, and e is joined on 1=1, so each updated row appears
            // once per parsed standard. Updated settings then take the new ChargeID, dates and
            // Price, their meter takes the new ChargeID, and their customer rows are deleted and
            // rebuilt.
            SqlText += "order by A.HouseID  \n  \n Select A.*,B.*,C.ChargeItemID Into #AddSetChargeRoom From #SetHouseRoomID A Left Join #ChargeHouseTemp B On 1=1 \n"
                + " Left Join Wygl_Charge_ChargeStandard C  with (nolock) on B.ChargeID=C.ID \n  \n Drop Table #SetHouseRoomID \n  \n  \n  \n Declare @UpdateRowsCount int,@InertRowsCount int \n Select @UpdateRowsCount=0, @InertRowsCount=0 \n  \n Select A.*,B.ID Into #UpdateHouseChargeStandard  From #AddSetChargeRoom A  \n"
                + " Left Join (Select A.*,B.ChargeItemID From  Wygl_Charge_HouseChargeStandard A WITH(NOLOCK) \n"
                + " Left Join Wygl_Charge_ChargeStandard B  with (nolock) on A.ChargeID=B.ID ) B ON A.HouseID=B.HouseID And A.ChargeItemID=B.ChargeItemID  \n"
                + " Where B.ID Is Not Null --And( A.ChargeID<>B.ChargeID OR A.BeginDate<>B.BeginDate ) \n"
                + "select B.HouseID,C.HouseName,e.ID ChargeID,e.ChargeName,b.ChargeID BeforeChargeID,d.ChargeName BeforeChargeName \n"
                + "from #UpdateHouseChargeStandard a \n"
                + "left join Wygl_Charge_HouseChargeStandard b with(nolock) on b.ID=a.ID \n"
                + "left join CRM_HouseInfo c with(nolock) on C.ID=B.HouseID \n"
                + "left join Wygl_Charge_ChargeStandard d with(nolock) on d.ID=b.ChargeID \n"
                + "left join (select b.ID,b.ChargeName from #ChargeHouseTemp a \n"
                + "\t\t\tleft join  Wygl_Charge_ChargeStandard  b with(nolock) on b.ID=a.ChargeID) e on 1=1  \n"
                + " Drop Table #ChargeHouseTemp  --费用标准发生和开始时间变化时进行调整 \n"
                + " --以下用于收费对象设置,只修改费用标准发生变化时的房间,不删除费用标准没有变化的收费对象承担比率\n"
                + " Select A.*,B.ID Into #UpdateHouseChargeCustomerStandard  From #AddSetChargeRoom A  \n"
                + " Left Join (Select A.*,B.ChargeItemID From  Wygl_Charge_HouseChargeStandard A WITH(NOLOCK) \n"
                + " Left Join Wygl_Charge_ChargeStandard B  with (nolock) on A.ChargeID=B.ID ) B ON A.HouseID=B.HouseID And A.ChargeItemID=B.ChargeItemID  \n"
                + " Where B.ID Is Not Null -- And A.ChargeID<>B.ChargeID  \n"
                + "  \n"
                + " Select A.*,B.ID Into #InsertHouseChargeStandard From #AddSetChargeRoom A  \n"
                + " inner join Wygl_Charge_ChargeItem ct with(nolock) on ct.ID=A.ChargeItemID \n"
                + " inner join Crm_RoomInfo ri with(nolock) on ri.HouseID=A.HouseID \n"
                + " Left Join (Select A.*,B.ChargeItemID From Wygl_Charge_HouseChargeStandard A WITH(NOLOCK) \n"
                + " Left Join Wygl_Charge_ChargeStandard B  with (nolock) on A.ChargeID=B.ID ) B ON A.HouseID=B.HouseID And A.ChargeItemID=B.ChargeItemID \n"
                + " Where B.ID Is Null \n"
                + " and ((ct.IsBigOwner=1 and A.IsCustomer=2 and substring(ri.RoomStatus,1,1)=0) or ct.IsBigOwner=0)  \n"
                + " Drop Table #AddSetChargeRoom \n"
                + "  \n"
                + " Update Wygl_Charge_HouseChargeStandard  \n"
                + " Set ChargeID=B.ChargeID, BeginDate=B.BeginDate,EndDate=B.EndDate,Price=B.Price \n"
                + " From Wygl_Charge_HouseChargeStandard A, #UpdateHouseChargeStandard B \n"
                + " Where A.ID=B.ID \n"
                + " Update Wygl_Charge_HouseMeter set ChargeID=B.ChargeID from Wygl_Charge_HouseMeter a inner join  Wygl_Charge_HouseChargeStandard b on a.ID=b.MeterID inner join #UpdateHouseChargeStandard c on c.ID=b.ID \n"
                + "  \n"
                + " Delete Wygl_Charge_HouseChargeStandardCustomer Where HouseChargeID IN(Select ID From #UpdateHouseChargeCustomerStandard) \n"
                + "  \n"
                + " Insert Into Wygl_Charge_HouseChargeStandardCustomer (HouseChargeID,CustomerID,Rate,PaidCustomerType) \n"
                + " Select A.ID,Case  \n"
                + "  When A.IsCustomer=2 Then A.PaidCustomerID \n"
                + "  When A.IsCustomer=1 And C.RentCustomerID Is Not Null  Then C.RentCustomerID \n"
                + "  When B.CustomerID IS NOT NULL Then B.CustomerID \n"
                + "  Else isnull(A.PaidCustomerID,0) \n"
                + "  End As CustomerID ,\n"
                + "  1 As Rate ,\n"
                + "\t Case  \n"
                + "  When A.IsCustomer=2 Then '3' \n"
                + "  When A.IsCustomer=1 And C.RentCustomerID Is Not Null Then '2' \n"
                + "  When B.CustomerID IS NOT NULL Then '1' \n"
                + "  Else '3' end As PaidCustomerType \n"
                + " From #UpdateHouseChargeCustomerStandard A \n"
                + "  Left Join Wygl_Tenement_Sales B WITH(NOLOCK) On A.HouseID=B.HouseID And B.TenementStatus IN ('1') \n"
                + "  Left Join Wygl_Tenement_RentMaster C WITH(NOLOCK) On A.HouseID=C.HouseID And C.IsCeased IN (1) \n"
                + " --Where B.CustomerID Is Not Null  \n";

            // @MaxID is read before the insert, so the new settings are found afterwards as A1.ID
            // > @MaxID, matched by HouseID and ChargeID. Inserted settings get MeterID 0. Each
            // customer row gets Rate 1, and the payer is chosen in this order: IsCustomer 2 uses
            // PaidCustomerID (type 3); IsCustomer 1 with an active rent uses RentCustomerID (type
            // 2); a sale record uses its CustomerID (type 1); otherwise PaidCustomerID or 0 (type
            // 3).
            SqlText += " Declare @MaxID BigInt \n Select @MaxID=IsNull(Max(ID),0) From Wygl_Charge_HouseChargeStandard \n Insert Into Wygl_Charge_HouseChargeStandard (HouseID,ChargeID,BeginDate,EndDate,Price,MeterID) \n Select a.HouseID,a.ChargeID,a.BeginDate,a.EndDate,a.Price,0 From #InsertHouseChargeStandard  a WITH(NOLOCK)   \n  \n Insert Into Wygl_Charge_HouseChargeStandardCustomer (HouseChargeID,CustomerID,Rate,PaidCustomerType) \n Select A1.ID,Case  \n"
                + "  When A.IsCustomer=2 Then A.PaidCustomerID \n"
                + "  When A.IsCustomer=1 And C.RentCustomerID Is Not Null  Then C.RentCustomerID \n"
                + "  When B.CustomerID IS NOT NULL Then B.CustomerID \n"
                + "  Else isnull(A.PaidCustomerID,0) \n"
                + "  End As CustomerID ,\n"
                + "  1 As Rate ,\n"
                + "\t Case  \n"
                + "  When A.IsCustomer=2 Then '3' \n"
                + "  When A.IsCustomer=1 And C.RentCustomerID Is Not Null  Then '2' \n"
                + "  When B.CustomerID IS NOT NULL Then '1' \n"
                + "  Else '3' end As PaidCustomerType \n"
                + "  From #InsertHouseChargeStandard A \n"
                + "  Left Join Wygl_Charge_HouseChargeStandard A1 WITH(NOLOCK) ON A.HouseID=A1.HouseID And A.ChargeID=A1.ChargeID \n"
                + "  Left Join Wygl_Tenement_Sales B WITH(NOLOCK) On A.HouseID=B.HouseID And B.TenementStatus IN ('1') \n"
                + "  Left Join Wygl_Tenement_RentMaster C WITH(NOLOCK) On A.HouseID=C.HouseID And C.IsCeased IN (1) \n"
                + " Where A1.ID>@MaxID \n"
                + " --And B.CustomerID Is Not Null \n";
            // The final select is the batch's second result set, after the log list, which is what
            // makes Tables[0] and Tables[1] below line up.
            SqlText += "  \n Select @UpdateRowsCount=Count(*) From #UpdateHouseChargeStandard \n Select @InertRowsCount=Count(*) From #InsertHouseChargeStandard \n Drop Table #UpdateHouseChargeStandard \n Drop Table #UpdateHouseChargeCustomerStandard \n Drop Table #InsertHouseChargeStandard \n  \n  \n Select @UpdateRowsCount As UpdateRowsCount,@InertRowsCount As InertRowsCount \n ";

            DataSet ds = new DataSet();
            DataSource.Query(SqlText, ds);

            DataTable dtUpdate = ds.Tables[0];
            DataTable dtReturn = ds.Tables[1];
            // Each row of the first table writes one operation-log entry, and the counts come back
            // joined by '|', for example "3|5" for 3 updates and 5 inserts.
            if (dtReturn.Rows.Count < 1)
            {
                return "-5";
            }
            else
            {
                foreach (DataRow dr in dtUpdate.Rows)
                {
                    // Placeholders {4} and {5} hold the previous charge and {2} and {3} the new
                    // one.
                    string log = string.Format("修改房间收费设置:  [HouseID]:[{0}]   [HouseName]:[{1}]   收费设置由[ChargeID]:[{4}]   [ChargeName]:[{5}]修改为[ChargeID]:[{2}]   [ChargeName]:[{3}]", dr["HouseID"], dr["HouseName"], dr["ChargeID"], dr["ChargeName"],dr["BeforeChargeID"],dr["BeforeChargeName"]);
                    new SystemOperationLog().add(SystemUsers.UserID.ToString(), log, "", "", 0);
                }

                return dtReturn.Rows[0][0].ToString() + "|" + dtReturn.Rows[0][1].ToString();
            }
        }

        /// <summary>
        /// 费用设置 修改，接收CLIENT传过来的字符串
        /// 参数以“︱”为间隔，CIDS为以“,”分隔的收费设置ID
        /// </summary>
        /// <param name="IntoHouseChargeStandardString"></param>
        /// <returns></returns>
        public string edit(string IntoHouseChargeStandardString, string CIDS)
        {
            // Applies one setting to each ID in CIDS and returns successes and failures as
            // "successes_failures". With three IDs where one clashes, the result is "2_1"; with no
            // clashes it is "2_". An ID whose house name equals the last updated row's house is
            // skipped without being counted.
            string messagestr = "";
            string message = "";
            int i = 0;
            int BeforeChargeID = 0;
            string ChargeID = string.Empty;
            string ChargeStandardID = string.Empty;
            string BeginDate = string.Empty;
            string IsCustomer = "0";
            string PaidCustomerType = "0";
            string strEndDate = string.Empty;
            string CustomerId = string.Empty;
            string Price = "0";
            string SqlText = "";

            // The string needs at least 7 '︱'-separated fields, or indexing throws. arr[1]
            // supplies the ChargeID written to each row.
            string[] arr = IntoHouseChargeStandardString.Split('︱');

            ChargeStandardID = PublicFuction.CStrToInt(arr[0]).ToString();
            ChargeID = PublicFuction.CStrToInt(arr[1]).ToString();
            BeginDate = arr[2].ToString();
            IsCustomer = "0";
            // Maps the payer choice to PaidCustomerType: "2" gives 3 (customer), "1" gives 2
            // (tenant), and anything else gives 1 (owner).
            switch (arr[3])
            {
                case "2":
                    IsCustomer = "2";//客户分摊
                    PaidCustomerType = "3";//客户
                    break;
                case "1":
                    IsCustomer = "1";
                    PaidCustomerType = "2";//租户
                    break;
                case "0":
                    IsCustomer = "0";
                    PaidCustomerType = "1";//业主
                    break;
                default:
                    IsCustomer = "0";
                    PaidCustomerType = "1";//业主
                    break;
            }
            strEndDate = arr[4].ToString();
            // CustomerId and Price are kept as raw text. Price is parsed only when an update is
            // built.
            CustomerId = arr[5].ToString().Equals("") ? "" : PublicFuction.CNullToStr(arr[5]).ToString();
            Price = arr[6].ToString().Equals("") ? "" : PublicFuction.CNullToStr(arr[6]).ToString();

            //CIDS
            string[] str2 = CIDS.Split(',');
            string ids = "";
            int splitid = 0;
            for (; splitid < str2.Length; splitid++)
            {
                int count = 0;
                ids = long.Parse(str2[splitid]).ToString();
                // Each house starts from the customer field as given, so one house's resolved customer is not kept for the next.
                CustomerId = arr[5].ToString();

                //如果收费对象为空，则自动修改为租户或业主或房间收费对象
                if (string.IsNullOrEmpty(CustomerId))
                {
                    // With no customer given, this looks up the setting's house sale customer and
                    // active rent customer. Type "0" takes the sale customer, "1" the rent
                    // customer, and "2" keeps the empty field. Rows[0] assumes the ID exists.
                    DataTable dt3 = new DataTable();
                    string EditSql_customer = @"SELECT ISNULL(s.CustomerID,'') AS CustomerID,ISNULL(rm.RentCustomerID,'') AS RentCustomerID  FROM Wygl_Charge_HouseChargeStandard a with(nolock)
                                                            left join CRM_HouseInfo c with(nolock) on a.HouseID=c.ID
                                                            LEFT JOIN dbo.Wygl_Tenement_Sales s ON c.ID =  s.HouseID AND s.TenementStatus = 1
                				                                LEFT JOIN dbo.Wygl_Tenement_RentMaster rm with(nolock) ON c.ID = rm.HouseID AND rm.IsCeased = 1
                                                            where a.ID=	" + ids + " ";

                    DataSource.Query(EditSql_customer, null, dt3);
                    switch (arr[3])
                    {
                        case "0":
                            CustomerId = PublicFuction.CNullToStr(dt3.Rows[0][0]);
                            break;
                        case "1":
                            CustomerId = PublicFuction.CNullToStr(dt3.Rows[0][1]);
                            break;
                        case "2":
                            CustomerId = PublicFuction.CNullToStr(arr[5]).ToString();
                            break;
                        default:
                            break;
                    }
                }

                DataTable dt2 = new DataTable();
                // The left join to customer rows gives one row per customer row of the setting.
                // The first row supplies the house name, the previous values for the log, and
                // LastCustomerID.
                string EditSql = @"select c.HouseName,d.ChargeName, a.*,b.*,b.CustomerID as LastCustomerID from Wygl_Charge_HouseChargeStandard a with(nolock)
                                left join Wygl_Charge_HouseChargeStandardCustomer b with(nolock) on a.ID=b.HouseChargeID 
                                left join Wygl_Charge_ChargeStandard d with(nolock) on d.ID=a.ChargeID
                                left join CRM_HouseInfo c with(nolock) on a.HouseID=c.ID
                                where a.ID=" + ids + " ";

                DataSource.Query(EditSql, null, dt2);
                string currentHouseName = dt2.Rows[0][0].ToString();

                //如果收费设置为空，则自动修改为切换的上一个收费对象
                if (string.IsNullOrEmpty(CustomerId) || CustomerId == "0")
                {
                    CustomerId = dt2.Rows[0]["LastCustomerID"].ToString();
                }

                //判断收费设置是否占用
                DataTable dt1 = new DataTable();
                // Another setting with the same ChargeID in a house of the same HouseName counts
                // as a failure. The match is by name, so different houses sharing a name also
                // clash.
                string EditSql2 = @"select c.HouseName,d.ChargeName, a.*,b.* from Wygl_Charge_HouseChargeStandard a with(nolock)
                                left join Wygl_Charge_HouseChargeStandardCustomer b with(nolock) on a.ID=b.HouseChargeID 
                                left join Wygl_Charge_ChargeStandard d with(nolock) on d.ID=a.ChargeID
                                left join CRM_HouseInfo c with(nolock) on a.HouseID=c.ID
                                where c.HouseName='" + currentHouseName.Replace("'", "''") + "' and a.ChargeID='" + ChargeID + "' and a.ID<>" + ids;

                DataSource.Query(EditSql2, null, dt1);
                if (dt1.Rows.Count > 0)
                {
                    i++;//设置失败的次数
                    message = (i).ToString();
                    count = -1;
                }

                if (count == 0)
                {
                    // The first success of this call always proceeds. After that, a row proceeds
                    // only when its house name differs from the last updated one.
                    if (BeforeChargeID == 0 || (BeforeChargeID >= 1 && housename != currentHouseName))
                    {
                        SqlText += " Update Wygl_Charge_HouseChargeStandard  \n Set ChargeID='" + ChargeID + "',\n";
                        if (!string.IsNullOrEmpty(BeginDate))
                        {
                            // BeginDate is written as the client text with quotes doubled; an
                            // empty value sets it to null.
                            SqlText = SqlText + " BeginDate='" + BeginDate.Replace("'", "''") + "',\n";
                        }
                        else
                        {
                            SqlText += " BeginDate=null,\n";
                        }

                        //Price
                        if (!string.IsNullOrEmpty(Price))
                        {
                            SqlText = SqlText + " Price=" + decimal.Parse(Price, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) + ",\n";
                        }

                        //EndDate
                        if (!string.IsNullOrEmpty(strEndDate))
                        {
                            SqlText = SqlText + " EndDate='" + strEndDate.Replace("'", "''") + "'\n";
                        }
                        else
                        {
                            SqlText += " EndDate=null \n";
                        }

                        SqlText = SqlText + " Where ID=" + ids + " \n";

                        // The customer row is updated only when the setting has at most one
                        // customer row, a customer is known, and the payer type is 3. For owner or
                        // tenant types the customer rows are left unchanged.
                        if (dt2.Rows.Count <= 1 && CustomerId != "" && PaidCustomerType == "3")
                        {
                            SqlText = SqlText + " update Wygl_Charge_HouseChargeStandardCustomer \n  set CustomerID='" + CustomerId.Replace("'", "''") + "',PaidCustomerType='" + PaidCustomerType + "',remark=''\nwhere HouseChargeID=" + ids + " \n";
                        }

                        // A negative return code throws with its summary, which ends the loop and
                        // the method.
                        ReturnCode rc = DataSource.Execute(SqlText, null);
                        if (rc.Code < 0)
                        {
                            throw new Exception(rc.Summary);
                        }
                        else
                        {
                            BeforeChargeID++;
                            messagestr = (BeforeChargeID).ToString();

                            housename = dt2.Rows[0]["HouseName"].ToString();
                            // The log lists only the fields whose text differs between the
                            // pre-update row and the incoming values. Dates are compared as
                            // strings, so a different format also counts as a change.
                            string log = "修改[HouseID]:["+ dt2.Rows[0]["HouseID"] + "][HouseName]:[" + dt2.Rows[0]["HouseName"] + "]的收费设置:";
                            if (dt2.Rows[0]["ChargeID"].ToString() != ChargeID)
                                log += "收费对象[ChargeID]由:["+ dt2.Rows[0]["ChargeID"] + "]修改为["+ ChargeID + "]；";
                            if (dt2.Rows[0]["BeginDate"].ToString()!=BeginDate)
                                log += "开始时间[BeginDate]由:["+ dt2.Rows[0]["BeginDate"] + "]修改为["+ BeginDate + "]；";
                            if (dt2.Rows[0]["EndDate"].ToString() != strEndDate)
                                log += "结束时间[EndDate]由:[" + dt2.Rows[0]["EndDate"] + "]修改为[" + strEndDate + "]；";
                            if (dt2.Rows[0]["CustomerID"].ToString() != CustomerId)
                                log += "客户ID[CustomerID]由:[" + dt2.Rows[0]["CustomerID"] + "]修改为[" + CustomerId + "]；";
                            if (dt2.Rows[0]["PaidCustomerType"].ToString() != PaidCustomerType)
                                log += "缴费对象类型[PaidCustomerType]由:[" + dt2.Rows[0]["PaidCustomerType"] + "]修改为[" + PaidCustomerType + "]；";
                            new SystemOperationLog().add(SystemUsers.UserID.ToString(), log, "", "", 0);
                        }
                    }
                }
            }
            string str_succ = messagestr + "_" + message;
            return str_succ.ToString();
        }
        /// <summary>
        /// Remark is added only when not null. The result is whatever submit returns for
        /// OperatorType.Add.
        /// </summary>
        public int add(string HouseID, string ChargeID, string BeginDate, string Remark)
        {
            Parameters.addParameter("@HouseID", HouseID);
            Parameters.addParameter("@ChargeID", ChargeID);
            Parameters.addParameter("@BeginDate", BeginDate);
            if (Remark != null)
                Parameters.addParameter("@Remark", Remark);

            return submit(OperatorType.Add, LoggerType.Add);
        }
        /// <summary>
        /// Only non-null arguments become parameters. ID goes through long.Parse, so a non-numeric
        /// ID throws before submit.
        /// </summary>
        public int update(string HouseID, string ChargeID, string BeginDate, string Remark, string ID)
        {
            if (HouseID != null)
                Parameters.addParameter("@HouseID", HouseID);
            if (ChargeID != null)
                Parameters.addParameter("@ChargeID", ChargeID);
            if (Remark != null)
                Parameters.addParameter("@Remark", Remark);
            if (BeginDate != null)
                Parameters.addParameter("@BeginDate", BeginDate);

            Parameters.addConditions(StrComb.And, "ID=" + long.Parse(ID).ToString());

            return submit(OperatorType.Modify, LoggerType.Add);
        }
        /// <summary>
        /// Only Remark (when not null) and EndDate (when not empty) are set, on the row selected by
        /// ID.
        /// </summary>
        public int update2(string HouseID, string ChargeID, string EndDate, string Remark, string ID)
        {
            if (Remark != null)
                Parameters.addParameter("@Remark", Remark);
            if (PublicFuction.CNullToStr(EndDate)!="")
                Parameters.addParameter("@EndDate", EndDate);
            Parameters.addConditions(StrComb.And, "ID=" + long.Parse(ID).ToString());

            return submit(OperatorType.Modify, LoggerType.Add);
        }
        public int delete(string ID)
        {
            // ID goes through long.Parse before being used in the condition.
            Parameters.addConditions(StrComb.And, "ID=" + long.Parse(ID).ToString());

            return submit(OperatorType.Delete);
        }
        public int delAll(string ID)
        {
            // The normalised list is run through dynamic Exec. The first Exec returns the count of
            // matching settings, which is the only result read. The second deletes their customer
            // rows first and then the settings.
            string SqlText = " Declare @ID varchar(1000)  \n Set @ID='" + PublicFuction.CStrToSqlStr(ToIdList(ID)) + "' \n Declare @ExecStr varchar(8000) \n Declare @MeterID bigint \n Set @ExecStr='Select Count(*) As Count From Wygl_Charge_HouseChargeStandard WITH(NOLOCK) Where ID In ('+@ID+') ' \n Exec(@ExecStr) \n Set @ExecStr=' Delete Wygl_Charge_HouseChargeStandardCustomer Where HouseChargeID IN ('+@ID+') ' \n Set @ExecStr=@ExecStr+' Delete Wygl_Charge_HouseChargeStandard Where ID In ('+@ID+') ' \n Exec(@ExecStr) \n";
            DataTable dt = new DataTable();
            DataSource.Query(SqlText, null, dt);
            // Returns -2 when no count row comes back. Otherwise it logs the full SQL text and
            // returns the count taken before deletion.
            if (dt.Rows.Count < 1)
            {
                return -2;
            }
            else
            {
                new SystemOperationLog().add(SystemUsers.UserID.ToString(), "删除房间收费设置:" + SqlText, "", "30350515", "删除房间收费设置", 0);

                return PublicFuction.CNullToInt(dt.Rows[0][0]);
            }

        }

        /// <summary>
        /// Normalises a comma list by passing each part through long.Parse: "12, 007" becomes
        /// "12,7". An empty part, such as one left by a trailing comma, throws FormatException.
        /// </summary>
        private static string ToIdList(string ID)
        {
            string[] parts = ID.Split(',');
            for (int k = 0; k < parts.Length; k++)
            {
                parts[k] = long.Parse(parts[k]).ToString();
            }
            return string.Join(",", parts);
        }

        #region 全部删除房间收费设置,增加条件及房间过滤
        /// <summary>
        /// Deletes every setting matched by strWhere and the house filter, together with its
        /// customer rows, and returns how many settings matched. The role and meter-reference
        /// filters of findChargeHouse are not applied here.
        /// </summary>
        public int delAll(string strWhere, int HouseID)
        {
            string sql = string.Empty;
            if (HouseID < 0)
            {
                HouseID = 0;
            }
            //加入对HouseID的判断
            sql += " Select distinct isnull(A.ID,0) \n From Wygl_Charge_HouseChargeStandard A WITH(NOLOCK) \n Left Join Wygl_Charge_ChargeStandard B WITH(NOLOCK) On A.ChargeID=B.ID  \n Left Join Wygl_Charge_ChargeItem C WITH(NOLOCK) On B.ChargeItemID=C.ID \n Left Join Wygl_Charge_HouseMeter M WITH(NOLOCK) On IsNull(A.MeterID,0)=M.ID \n Left Join System_ParamValue BB WITH(NOLOCK) On BB.ParamTypeID=30350000 And C.ChargeItemTypeID=BB.ParamValue  Left Join CRM_HouseInfo D WITH(NOLOCK) On A.HouseID=D.ID \n Where 1=1 \n";
            if (HouseID > 0)
            {
                // Uses the same AncestorID path match as the batch add, so the house and all its
                // descendants are included.
                sql += " And (D.ancestorid + convert(varchar(20),D.id ) + '|'  like  '%|'+@HouseID+'|%' ) \n";
            }
            if (strWhere != null && !strWhere.Equals(""))
            {
                sql += strWhere;
            }
            // @HouseID must be declared before the embedded selections that use it. The count runs
            // before the deletes, so it reflects the rows about to be removed.
            string SqlText = " Declare @HouseID varchar(200) \n Set @HouseID='" + HouseID + "' \n Declare @UserID BigInt \n Set @UserID=" + HttpContext.Current.Session["UserID"].ToString() + " \n Select Count(*) As Count From Wygl_Charge_HouseChargeStandard WITH(NOLOCK) Where ID In (" + sql + ") \n Delete Wygl_Charge_HouseChargeStandardCustomer Where HouseChargeID IN (" + sql + ")\n Delete Wygl_Charge_HouseChargeStandard Where ID In (" + sql + ") \n ";
            DataTable dt = new DataTable();
            DataSource.Query(SqlText, null, dt);
            if (dt.Rows.Count < 1)
            {
                return -2;
            }
            else
            {
                new SystemOperationLog().add(SystemUsers.UserID.ToString(), "全部删除房间收费设置:" + SqlText, "", "30350515", "全部删除房间收费设置", 0);

                return PublicFuction.CNullToInt(dt.Rows[0][0]);
            }
        }
        #endregion

        /// <summary>
        /// 根据计量表ID获得收费设置对象
        /// </summary>
        /// <param name="MeterID"></param>
        /// <returns></returns>
        public DataTable GetHouseChargeIDByMeterID(string MeterID, int HouseID)
        {
            // MeterID goes through long.Parse and becomes an M.ID filter on the non-paged query.
            // The full settings table for that meter is returned, not a single ID.
            return findChargeHouse(" and M.ID=" + long.Parse(MeterID).ToString(), HouseID);
        }
    }
}
