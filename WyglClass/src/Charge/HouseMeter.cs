/*
 * Reads and maintains meter rows in Wygl_Charge_HouseMeter through a BusinessBase bound to that
 * table, with most SQL built as concatenated strings and run through DataSource. The meter queries
 * limit rows to a given house and its descendants, or, when no house is given and the user is not
 * 1, to the operator's houses and their descendants, and they hide rows that have a RefMeterID.
 * The bulk add clones XML item templates across many houses in one SQL batch, numbers them,
 * attaches charge standards and payers, and creates '_2'/'_3' sub-meter copies. The single add and
 * update fill the base Parameters per Item, shift OrderID, submit, then run
 * Charge_Calc_UpdateHouseChargeStandard. Most methods turn exceptions into negative codes or
 * fallback values.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BelleRia;
using BelleRia.Base;
using System.Data;
using System.Xml;
using BelleRia.Ado;

namespace WyglClass.Charge
{
    /// <summary>
    /// 房屋仪表User Defined Properties Table clsHouseMeter 的类名称
    /// 系统名称： 无忧物管系统
    /// </summary>
    public class HouseMeter : BusinessBase
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public HouseMeter() : base("Wygl_Charge_HouseMeter") { }
        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="strWhere">查询条件</param>
        /// <param name="HouseID">房屋ID</param>
        /// <param name="PageSize">页记录数</param>
        /// <param name="PageIndex">当前页</param>
        /// <param name="Count">记录条数</param>
        /// <returns>DataTable</returns>
        public DataTable queryHouseMeter(string strWhere,int HouseID,int PageSize,int PageIndex,out int Count)
        {
            // Page bounds are 1-based and inclusive on ROW_NUMBER: PageSize 20 and PageIndex 3
            // give rows 41 to 60, and PageIndex 1 starts at row 1. A PageSize of 0 gives start 1
            // and end 0, so the page is empty.
            int intStart = PageSize * (PageIndex - 1) + 1;
            int intEnd = PageSize * PageIndex;

            // dtCount receives the single-cell count query and dt the page; dt is returned even
            // when a query throws, so a failure yields an empty or partial table.
            DataTable dtCount = new DataTable();
            DataTable dt = new DataTable();
            try
            {
                // sb holds the recursive CTE text and stays empty when no scope applies; the same
                // text is inserted into both the count and the page statements.
                StringBuilder sb = new StringBuilder();

                string strSQL = string.Empty;
                string strHouseMeterSQL = string.Empty;
                // The current user's ID decides the scope when no house is given, and it is
                // written into the SQL as @UserID for the operator-house lookup.
                long UserID = SystemUsers.UserID;

                // A positive HouseID scopes the result to that house and every house below it: the
                // CTE starts at the row with ID=@HouseID and keeps adding houses whose ParentID is
                // already in the set. The leading semicolon ends the preceding Set statement,
                // which a WITH clause requires.
                if (HouseID > 0)
                {
                    sb.AppendLine(";with cte as (");
                    sb.AppendLine("     select ID from CRM_HouseInfo with(nolock) where ID=@HouseID");
                    sb.AppendLine("     union all");
                    sb.AppendLine("     select a.ID from CRM_HouseInfo a with(nolock)");
                    sb.AppendLine("     inner join cte b on a.ParentID=b.ID");
                    sb.AppendLine(")");
                    sb.AppendLine("");
                }
                else
                {
                    // Zero and negative IDs are both written into the SQL as 0. User 1 with no
                    // house gets no CTE and, further down, no house filter, so every meter is
                    // counted and paged.
                    HouseID = 0;

                    if (UserID != 1)
                    {
                        // For other users the CTE is seeded with the houses linked to the operator
                        // in crm_operatorhouse and expands to all their descendants in the same
                        // way.
                        sb.AppendLine(";with cte as (");
                        sb.AppendLine("     select ID from CRM_HouseInfo with(nolock) where ID in(select houseID from crm_operatorhouse WITH(NOLOCK) where OperatorCode=@UserID)");
                        sb.AppendLine("     union all");
                        sb.AppendLine("     select a.ID from CRM_HouseInfo a with(nolock)");
                        sb.AppendLine("     inner join cte b on a.ParentID=b.ID");
                        sb.AppendLine(")");
                        sb.AppendLine("");
                    }
                }

                // @HouseID and @UserID are declared ahead of the CTE because its text refers to
                // them by name. The count statement wraps the same select as the page statement in
                // a derived table, so strWhere can be appended to both before the closing ') t'.
                // The two strings must stay in step, or Count will not match the rows being paged.
                // MeterIDPlus adds the primary meter's MeterID in a bracketed suffix when one
                // exists; IsUsing 1 gets the first label and any other value, NULL included, the
                // second.
                strSQL = strSQL + "Declare @HouseID varchar(200) \r\n"+
                    "Set @HouseID='" + HouseID.ToString() + "' \r\n" +
                    "Declare @UserID BigInt \n" +
                    "Set @UserID=" + UserID + " \r\n" +
                    sb.ToString() +
                "select count(0) from ( "+
                "Select ROW_NUMBER() OVER(ORDER BY a.ID) AS RowID,A.*,Case \r\n"+
                "When A.IsUsing=1 Then '启用' \r\n"+
                "When A.IsUsing=0 Then '停用' \r\n" +
                "Else '停用' End As IsUsingName , \r\n"+
                "B.ChargeName,B.Price,D.HouseName,BB.ParamValueName As MeterTypeName,A1.MeterID PrimaryMeterName ,case when len(isnull(A1.MeterID,''))>0 then A.MeterID+' (主表:'+A1.MeterID+')' else A.MeterID   end  MeterIDPlus \r\n" +
                "from Wygl_Charge_HouseMeter A WITH(NOLOCK) \r\n" +
                "inner Join CRM_HouseInfo D WITH(NOLOCK) On A.HouseID=D.ID \r\n"+
                "Left Join System_ParamValue BB WITH(NOLOCK) On BB.ParamTypeID=30350001 And A.MeterTypeID=BB.ParamValue \r\n"+
                "Left Join Wygl_Charge_ChargeStandard B WITH(NOLOCK) On A.ChargeID=B.ID \r\n"+
                "Left Join Wygl_Charge_HouseMeter A1 WITH(NOLOCK) On A.PrimaryMeterID=A1.ID  \r\n" +
                "Where 1=1 \r\n";

                // The page statement repeats the variable declarations and CTE text because it
                // runs as a separate Query call from the count statement.
                strHouseMeterSQL = strHouseMeterSQL + 
                "Declare @HouseID varchar(200) \r\n" +
                "Set @HouseID='" + HouseID.ToString() + "' \r\n" +
                "Declare @UserID BigInt \n" +
                "Set @UserID=" + UserID + " \r\n" +
                sb.ToString();

                // Unlike the count select, this one also returns d.OrderStr, which the outer ORDER
                // BY of the page sorts on.
                strHouseMeterSQL += "select * from ( " +
                    "Select ROW_NUMBER() OVER(ORDER BY a.ID) AS RowID,A.*,Case \r\n" +
                    "When A.IsUsing=1 Then '启用' \r\n" +
                    "When A.IsUsing=0 Then '停用' \r\n" +
                    "Else '停用' End As IsUsingName , \r\n" +
                    "B.ChargeName,B.Price,D.HouseName,BB.ParamValueName As MeterTypeName,A1.MeterID PrimaryMeterName ,case when len(isnull(A1.MeterID,''))>0 then A.MeterID+' (主表:'+A1.MeterID+')' else A.MeterID   end  MeterIDPlus,d.OrderStr  \r\n" +
                    "from Wygl_Charge_HouseMeter A WITH(NOLOCK) \r\n" +
                    "inner Join CRM_HouseInfo D WITH(NOLOCK) On A.HouseID=D.ID \r\n" +
                    "Left Join System_ParamValue BB WITH(NOLOCK) On BB.ParamTypeID=30350001 And A.MeterTypeID=BB.ParamValue \r\n" +
                    "Left Join Wygl_Charge_ChargeStandard B WITH(NOLOCK) On A.ChargeID=B.ID \r\n" +
                    "Left Join Wygl_Charge_HouseMeter A1 WITH(NOLOCK) On A.PrimaryMeterID=A1.ID  \r\n" +
                    "Where 1=1 \r\n";

                // This condition is true exactly when a CTE was emitted above (a house was given,
                // or the user is not 1). Referencing cte without it would make the SQL fail, and
                // the catch would then return an empty result with Count 0.
                if (HouseID > 0 || UserID!=1)
                {
                    strHouseMeterSQL += "and d.ID in(select ID from cte) \r\n";
                    strSQL += "and d.ID in(select ID from cte) \r\n";
                }

                // Rows with a non-zero RefMeterID, such as the '_2'/'_3' copies the bulk add
                // creates, are left out, so the listing and its count show only main meters.
                strHouseMeterSQL += " AND ISNULL(A.RefMeterID,0)=0 \r\n ";
                strSQL += " AND ISNULL(A.RefMeterID,0)=0 \r\n ";

                // strWhere is appended raw after the fixed conditions, so it must begin with AND
                // or OR and use the inner aliases A, B, D, BB or A1; GetHouseMeterByIdList, for
                // example, passes ' AND A.ID IN (5,7)'.
                if (strWhere != null && !strWhere.Equals(""))
                {
                    strHouseMeterSQL = strHouseMeterSQL + strWhere;
                    strSQL = strSQL + strWhere;
                }
                strSQL = strSQL + " ) t ";
                // RowID is numbered by a.ID, so pages are cut in ID order, and each page is then
                // sorted by OrderStr, MeterTypeID and OrderID. A meter's place in the display
                // order therefore does not decide which page it lands on.
                strHouseMeterSQL = strHouseMeterSQL + ") t where t.RowID BETWEEN " + intStart + " AND " + intEnd +" Order By OrderStr,MeterTypeID,OrderID";

                // Count is the first cell of the count query; if either query throws, the catch
                // sets Count to 0 and returns whatever dt holds.
                DataSource.Query(strSQL, null, dtCount);
                Count = PublicFuction.CNullToInt(dtCount.Rows[0][0]);

                // The page query runs only after the count succeeded, and its rows keep the RowID
                // column used for the page window.
                DataSource.Query(strHouseMeterSQL, null, dt);

                return dt;
            }
            catch
            {
                // An out parameter must be assigned on every path, so the failure path reports
                // zero rows.
                Count = 0;
                return dt;
            }
        }

        /// <summary>
        /// 新增加的查询方法
        /// </summary>
        /// <param name="strWhere"></param>
        /// <param name="HouseID"></param>
        /// <returns></returns>
        public DataTable queryHouseMeter(string strWhere, int HouseID)
        {
            // MeterID 0 keeps the house/operator scope, so this overload applies the same
            // restrictions as the paged query, without paging or a count.
            return queryHouseMeter(strWhere, HouseID, 0);
        }
        /// <summary>
        /// Returns every matching main meter in display order. A MeterID of 0 joins the CTE so that
        /// only scoped houses count; any other value leaves the scope join out, so only strWhere
        /// and the RefMeterID filter limit the rows, and the value itself never enters the SQL.
        /// </summary>
        public DataTable queryHouseMeter(string strWhere, int HouseID, long MeterID)
        {
            DataTable dt = new DataTable();
            try
            {
                StringBuilder sb = new StringBuilder();

                string strHouseMeterSQL = string.Empty;

                long UserID = SystemUsers.UserID;
                // The scope rules match the paged overload: a positive HouseID seeds the CTE with
                // that house, and otherwise users other than 1 seed it with their operator houses.
                if (HouseID > 0)
                {
                    sb.AppendLine(";with cte as (");
                    sb.AppendLine("     select ID from CRM_HouseInfo with(nolock) where ID=@HouseID");
                    sb.AppendLine("     union all");
                    sb.AppendLine("     select a.ID from CRM_HouseInfo a with(nolock)");
                    sb.AppendLine("     inner join cte b on a.ParentID=b.ID");
                    sb.AppendLine(")");
                    sb.AppendLine("");
                }
                else
                {
                    HouseID = 0;

                    if (UserID != 1)
                    {
                        sb.AppendLine(";with cte as (");
                        sb.AppendLine("     select ID from CRM_HouseInfo with(nolock) where ID in(select houseID from crm_operatorhouse WITH(NOLOCK) where OperatorCode=@UserID)");
                        sb.AppendLine("     union all");
                        sb.AppendLine("     select a.ID from CRM_HouseInfo a with(nolock)");
                        sb.AppendLine("     inner join cte b on a.ParentID=b.ID");
                        sb.AppendLine(")");
                        sb.AppendLine("");
                    }
                }

                // Here the scope is applied as an inner join on cte rather than an IN filter, and
                // that join must sit between the house join and the later LEFT JOINs, which is why
                // the statement is assembled in pieces.
                strHouseMeterSQL = strHouseMeterSQL + "Declare @HouseID varchar(200) \r\n" +
                    "Set @HouseID='" + HouseID.ToString() + "' \r\n" +
                     "Declare @UserID BigInt \n" +
                    "Set @UserID=" + UserID + " \r\n" +
                    sb.ToString() +
                "Select A.*,Case \r\n" +
                "When A.IsUsing=1 Then '启用' \r\n" +
                "When A.IsUsing=0 Then '停用' \r\n" +
                "Else '停用' End As IsUsingName , \r\n" +
                "B.ChargeName,B.Price,D.HouseName,BB.ParamValueName As MeterTypeName,A1.MeterID PrimaryMeterName ,case when len(isnull(A1.MeterID,''))>0 then A.MeterID+' (主表:'+A1.MeterID+')' else A.MeterID   end  MeterIDPlus \r\n" +
                "from Wygl_Charge_HouseMeter A WITH(NOLOCK) \r\n" +
                "inner Join CRM_HouseInfo D WITH(NOLOCK) On A.HouseID=D.ID \r\n";

                // The scope join is added only when MeterID is 0 and a CTE was emitted; the inner
                // condition is the same one used in the paged query.
                if (MeterID == 0)
                {
                    if (HouseID > 0 || UserID != 1)
                    {
                        strHouseMeterSQL += "inner join cte cc on cc.ID=a.HouseID \r\n";
                    }
                }

                strHouseMeterSQL += "Left Join System_ParamValue BB WITH(NOLOCK) On BB.ParamTypeID=30350001 And A.MeterTypeID=BB.ParamValue \r\n" +
                "Left Join Wygl_Charge_ChargeStandard B WITH(NOLOCK) On A.ChargeID=B.ID \r\n" +
                "Left Join Wygl_Charge_HouseMeter A1 WITH(NOLOCK) On A.PrimaryMeterID=A1.ID  \r\n" +
                "Where 1=1 \r\n";

                // Sub-meter copies with a RefMeterID are excluded here too, so callers such as
                // GetHouseMeterByIdList never get them back even when their ID is asked for.
                strHouseMeterSQL += " AND ISNULL(A.RefMeterID,0)=0 \r\n";

                if (strWhere != null && !strWhere.Equals(""))
                {
                    strHouseMeterSQL = strHouseMeterSQL + strWhere;
                }
                // Without a derived table, the ORDER BY can use the real aliases D and A directly.
                strHouseMeterSQL = strHouseMeterSQL + " Order By D.OrderStr,A.MeterTypeID,A.OrderID";

                DataSource.Query(strHouseMeterSQL, null, dt);

                return dt;
            }
            catch
            {
                // Failures return the empty table instead of throwing, so a caller sees an error
                // and "no matches" the same way.
                return dt;
            }
        }
        /// <summary>
        /// 查询房屋房号
        /// </summary>
        /// <param name="strWhere"></param>
        /// <param name="HouseID"></param>
        /// <returns></returns>
        public DataTable QueryHouseInfo(string strWhere,int HouseID)
        {
            // Lists houses in the same house/operator scope, each with IsRoomName set to the first
            // label when a Crm_RoomInfo row is joined and to the second otherwise.
            DataTable dt = new DataTable();
            try
            {
                StringBuilder sb = new StringBuilder();

                string strSQL = string.Empty;

                long UserID = SystemUsers.UserID;
                if (HouseID > 0)
                {
                    sb.AppendLine(";with cte as (");
                    sb.AppendLine("     select ID from CRM_HouseInfo with(nolock) where ID=@HouseID");
                    sb.AppendLine("     union all");
                    sb.AppendLine("     select a.ID from CRM_HouseInfo a with(nolock)");
                    sb.AppendLine("     inner join cte b on a.ParentID=b.ID");
                    sb.AppendLine(")");
                    sb.AppendLine("");
                }
                else
                {
                    HouseID = 0;

                    if (UserID != 1)
                    {
                        sb.AppendLine(";with cte as (");
                        sb.AppendLine("     select ID from CRM_HouseInfo with(nolock) where ID in(select houseID from crm_operatorhouse WITH(NOLOCK) where OperatorCode=@UserID)");
                        sb.AppendLine("     union all");
                        sb.AppendLine("     select a.ID from CRM_HouseInfo a with(nolock)");
                        sb.AppendLine("     inner join cte b on a.ParentID=b.ID");
                        sb.AppendLine(")");
                        sb.AppendLine("");
                    }
                }

               

                // Houses without any room row are kept through 'B.ID is Null', and houses with
                // rooms only where the sixth character of roomstatus equals 0. Because this is a
                // left join, a house with several qualifying rooms appears once for each of them.
                strSQL = strSQL + " Declare @HouseID varchar(200) \r\n" +
                    " Set @HouseID='" + HouseID.ToString() + "' \r\n" +
                    " Declare @UserID BigInt \r\n" +
                    " Set @UserID=" + UserID + " \r\n" +
                     sb.ToString() +
                    " Select A.*,Case When B.ID Is Not Null Then '是' Else '否' End As IsRoomName \r\n" +
                    " From Crm_HouseInfo A with(nolock) \n" +
                    " Left Join Crm_RoomInfo B with(nolock) On A.ID=B.HouseID \n" +
                    " Where 1=1 " +
                    " And (substring(B.roomstatus,6,1) = 0 OR B.ID is Null) \n";
                if (HouseID > 0 || UserID != 1)
                {
                    strSQL += "and A.ID in(select ID from cte) \r\n";
                }
                // As in the meter queries, strWhere is appended raw and must start with AND or OR
                // and refer to the aliases A or B.
                if (strWhere != null && !strWhere.Equals(""))
                {
                    strSQL = strSQL + strWhere;
                }
                // Houses come back in their own OrderID order.
                strSQL = strSQL + " Order By A.OrderID";

                DataSource.Query(strSQL, null, dt);

                return dt;
            }
            catch
            {
                // Any failure returns the empty table.
                return dt;
            }
        }
        /// <summary>
        /// 判断表号是否重复
        /// </summary>
        /// <param name="MeterID"></param>
        /// <param name="OldID"></param>
        /// <returns></returns>
        public bool testMeterID(string MeterID,string OldID)
        {
            try
            {
                // Returns true when another meter already uses MeterID: it counts rows with that
                // MeterID whose ID is not in OldID. Example: MeterID 'W12' with OldID '40' counts
                // every 'W12' row except meter 40, so saving meter 40 without changing its number
                // returns false.
                string strSQL = " Select Count(ID) From Wygl_Charge_HouseMeter WITH(NOLOCK) ";
                // With an empty MeterID no filter is added, so the count then covers the whole
                // table.
                if (MeterID != null && !MeterID.Equals(""))
                {
                    strSQL = strSQL + " Where MeterID In ('" + PublicFuction.CStrToSqlStr(MeterID.Trim()) + "') ";
                }             
                if (OldID != null && !OldID.Equals(""))
                {
                    // OldID sits inside NOT IN without quotes, so it has to be a numeric ID or a
                    // comma-separated list of them.
                    strSQL = strSQL + " And ID Not In (" + PublicFuction.CStrToSqlStr(OldID.Trim()) + ") ";
                }
                DataTable dt = new DataTable();
                DataSource.Query(strSQL, null, dt);
                if(PublicFuction.CNullToInt(dt.Rows[0][0])>0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                // Any failure counts as a duplicate, so update returns -24 whenever this check
                // cannot run.
                return true;
            }
        }
        /// <summary>
        /// 根据ID列表查询结果
        /// </summary>
        /// <param name="IdList"></param>
        /// <param name="HouseID"></param>
        /// <returns></returns>
        public DataTable GetHouseMeterByIdList(string[] IdList, int HouseID)
        {
            DataTable dt = new DataTable();
            // Each entry is converted to Int64 before being joined with commas, e.g. {"5","7"}
            // gives ' AND A.ID IN (5,7)'. A null or empty array returns an empty table without
            // querying.
            if (IdList != null && IdList.Length > 0)
            {
                string strId = "";
                string Id;
                foreach (string ids in IdList)
                {
                    Id = PublicFuction.CNullToInt64(ids).ToString();
                    strId += Id + ",";
                }
                if (strId.Length > 0)
                    strId = strId.Remove(strId.Length - 1);

                string strWhere;
                strWhere = " AND A.ID IN (" + strId + ")";
                // The ID list only narrows the scoped query, so IDs outside the user's or house's
                // scope, and sub-meter copies, are still dropped.
                dt = queryHouseMeter(strWhere, HouseID);
            }
            return dt;
        }
        /// <summary>
        /// 增加
        /// </summary>
        /// <param name="strWhere"></param>
        /// <returns></returns>
        public int add(string  HouseID, string MeterXmlTable, int MenuType)
        {
            // Builds one T-SQL batch that creates meters for every listed house from the XML item
            // templates and runs it in a single Query call. It returns the number of main meters
            // created, -21 for an unusable house list, -22 for unreadable XML and -23 when the
            // batch fails. MenuType is written into every new meter and decides whether house
            // charge standards are created.
            MenuType = PublicFuction.CNullToInt(MenuType);

            
            //查询要生成仪表的房屋
           

            string sqlTemp = " Create Table #HouseInfoTemp( \n" +
                    "	HouseID bigint \n" +
                    " )\n"+

                    " Create Table #HouseMeterTemp( \n" +
                    "	CID int,\n"+
                    "	ChargeID2	bigint		,	ChargeID3	bigint		,	--第二、第三收费标准\n" +
                    " 	MeterID		varchar(100)	,	--表号 \n" +
                    " --\tHouseID\t\tbigint\t\t,\t--房间编号\n" +
                    "	MeterTypeID	varchar(20)	,	--表类型，数据字典中匹配，水表、电表、气表、油表等 \n" +
                    "	ChargeID	bigint		,	--费用编号，对应Wygl_Charge_ChargeStandard表中的ID\n" +
                    "	InstallDate	datetime	,	--安装日期\n" +
                    "	Specification	varchar(100)	,	--规格\n" +
                    "	Position	varchar(100)	,	--位置\n" +
                    "	Dynameter	decimal(18,2)	,	--倍率 \n" +
                    "	BaseDegree	decimal(18,2)	,	--表底数\n" +
                    "	MaxDegree	decimal(18,2)	,	--回程，最大读数\n" +
                    "	MeterKindID	tinyint default 1,	--表性质，如1-分表、2-总表、3-公摊表,4-电力负荷表\n" +
                    "	IsUsing		tinyint		,	--是否在使用 1-使用状态 0-未使用\n" +
                    "	Remark		varchar(250)	--备注\t\n" +
                    ") \n"+

                    " Create Table #HouseMeterTemp2( \n" +
                    " 	MeterID		varchar(100)	,	--表号 \n" +
                    " 	HouseID		bigint		,	--房间编号\n" +
                    "	MeterTypeID	varchar(20)	,	--表类型，数据字典中匹配，水表、电表、气表、油表等 \n" +
                    "	ChargeID	bigint		,	--费用编号，对应Wygl_Charge_ChargeStandard表中的ID\n" +
                    "	InstallDate	datetime	,	--安装日期\n" +
                    "	Specification	varchar(100)	,	--规格\n" +
                    "	Position	varchar(100)	,	--位置\n" +
                    "	Dynameter	decimal(18,2)	,	--倍率 \n" +
                    "	BaseDegree	decimal(18,2)	,	--表底数\n" +
                    "	MaxDegree	decimal(18,2)	,	--回程，最大读数\n" +
                    "	MeterKindID	tinyint default 1,	--表性质，如1-分表、2-总表、3-公摊表，4-电力负荷表\n" +
                    "	IsUsing		tinyint		,	--是否在使用 1-使用状态 0-未使用\n" +
                    "	Remark		varchar(250),	--备注\t\n" +
                    "	OrderID     int identity(1,1) \n" +
                    ") \n";

            // sqlTemp starts with the CREATE TABLE text, so the house and item inserts are
            // appended after it. #HouseInfoTemp holds the house IDs, #HouseMeterTemp one row per
            // valid item keyed by CID, and #HouseMeterTemp2 the final rows, whose identity OrderID
            // numbers them from 1.
            string[] strHouseID = HouseID.Split(',');
            string strHouseID1 = "";
            string inHouseID = "";
            try
            {
                // House IDs are grouped 100 per INSERT ... IN(...) statement: a group is flushed
                // at indexes 99, 199 and so on, and the remainder at the last index. 250 IDs give
                // groups of 100, 100 and 50; with exactly 200 the last index 199 takes the first
                // branch, so no empty group follows. Blank or non-positive entries are skipped but
                // still count toward the index.
                for (int i = 0; i < strHouseID.Length; i++)
                {
                    if ((strHouseID[i] != "") && PublicFuction.CStrToInt(strHouseID[i]) > 0)
                    {
                        strHouseID1 += strHouseID[i] + ',';
                    }


                    if (i % 100 == 99)
                    {
                        // If a group holds no valid ID, Substring(0, -1) throws and the method
                        // returns -21. Only IDs that exist in Crm_HouseInfo reach #HouseInfoTemp.
                        strHouseID1 = strHouseID1.Substring(0, strHouseID1.Length - 1);
                        inHouseID += "Insert Into #HouseInfoTemp (HouseID) Select ID From Crm_HouseInfo WITH(NOLOCK) Where ID IN (" + strHouseID1 + ") \n";
                        strHouseID1 = "";
                    }
                    else if (i == strHouseID.Length-1)
                    {
                        strHouseID1 = strHouseID1.Substring(0, strHouseID1.Length - 1);
                        inHouseID += "Insert Into #HouseInfoTemp (HouseID) Select ID From Crm_HouseInfo WITH(NOLOCK) Where ID IN (" + strHouseID1 + ") \n";
                    }
                }
            }
            catch
            {
                return -21;//没选择对象，已选对象为空
            }

            sqlTemp += inHouseID;

            string strMeterTypeID = "";
            
            // Both are reset for each item from its ChargeID2 and ChargeID3 elements, and a
            // missing element gives 0.
            int nChargeID2 = 0; //获得ChargeID2
            int nChargeID3 = 0;//获得ChargeID3
            // Each item keeps its own second and third standards; the sub-meter loops run when any item has one.
            bool AnyChargeID2 = false, AnyChargeID3 = false;

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(MeterXmlTable);
                // GetElementsByTagName finds Item elements at any depth of the document, in
                // document order.
                XmlNodeList xlist = doc.GetElementsByTagName("Item");
                string temps = "";
                for (int count = 0; count < xlist.Count; count++)
                {
                    // flag stays true only while the required fields are valid. An item with an
                    // empty MeterID, a MeterTypeID not above 0 or a negative ChargeID is dropped
                    // silently. A missing MeterID or MeterTypeID node throws instead, and the
                    // outer catch returns -22.
                    bool flag = true;
                    // CID is the item's position in the list. It later offsets the generated meter
                    // numbers and links each created meter back to its item's ChargeID2 and
                    // ChargeID3.
                    string tempstr = @"Insert Into #HouseMeterTemp(CID,MeterID,MeterTypeID,ChargeID,ChargeID2,ChargeID3,InstallDate,Specification,Position,Dynameter,BaseDegree,MaxDegree,MeterKindID,IsUsing,Remark)values(" + count.ToString() + ",";
                   
                    //表号
                    string tempstr10 = xlist[count].SelectSingleNode("MeterID").InnerText;
                    if (flag && tempstr10.Length > 0)
                    {
                        tempstr += "'" + PublicFuction.CStrToSqlStr(tempstr10) + "',";
                    }
                    else
                    {
                        flag = false;
                    }

                    //表类型
                    strMeterTypeID = xlist[count].SelectSingleNode("MeterTypeID//@CID").InnerText;
                    // MeterTypeID comes from the CID attribute under the MeterTypeID element, and
                    // only a positive value keeps the item.
                    if (flag && PublicFuction.CStrToInt(strMeterTypeID) > 0)
                    {
                        tempstr += "'" + strMeterTypeID + "',";
                    }
                    else
                    {
                        flag = false;
                    }

                    //费用编号
                    string tempstr5 = xlist[count].SelectSingleNode("ChargeID//@CID").InnerText;

                    //获得ChargeID2
                    try{
                        nChargeID2 = PublicFuction.CNullToInt(xlist[count].SelectSingleNode("ChargeID2").InnerText);
                    }catch{
                        nChargeID2 = 0;
                    }

                    try{
                        nChargeID3 = PublicFuction.CNullToInt(xlist[count].SelectSingleNode("ChargeID3").InnerText);
                    }catch{
                        nChargeID3 = 0;
                    }
                    AnyChargeID2 = AnyChargeID2 || nChargeID2 > 0;
                    AnyChargeID3 = AnyChargeID3 || nChargeID3 > 0;

                    // A ChargeID of 0 is accepted (>= 0). The value is re-converted to Int64, so
                    // only a number reaches the SQL, followed by ChargeID2 and ChargeID3 in column
                    // order.
                    if (flag && PublicFuction.CStrToInt(tempstr5) >= 0)
                    {
                        tempstr += PublicFuction.CNullToInt64(tempstr5).ToString() + "," + nChargeID2 + "," + nChargeID3 + ",";
                    }
                    else
                    {
                        flag = false;
                    }

                    string tempstr15;
                    //安装日期
                    try
                    {
                        // A blank date becomes NULL, and a missing node also becomes NULL through
                        // the catch. Otherwise the parsed date is written quoted in the current
                        // culture's short date format.
                        tempstr15 = xlist[count].SelectSingleNode("InstallDate").InnerText;
                        if (!tempstr15.Equals(""))
                        {
                            tempstr += "'" + PublicFuction.CStrToDate(tempstr15).ToShortDateString() + "',";
                        }
                        else
                        {
                            tempstr += "NULL,";
                        }
                    }
                    catch
                    {
                        tempstr += "NULL,";
                    }
                    //规格
                    try
                    {
                        // Line breaks are stored as <BR/> and the text is cut to 100 characters,
                        // the size of the varchar(100) column; a missing node gives NULL. Position
                        // below follows the same rule.
                        string tempstr20 = xlist[count].SelectSingleNode("Specification").InnerText.Replace("\n","<BR/>");
                        tempstr20 = tempstr20.Length > 100 ? tempstr20.Substring(0, 100) : tempstr20;
                        tempstr += "'" + PublicFuction.CStrToSqlStr(tempstr20) + "',";
                    }
                    catch
                    {
                        tempstr += "NULL,";
                    }
                    //位置
                    try
                    {
                        string tempstr25 = xlist[count].SelectSingleNode("Position").InnerText.Replace("\n", "<BR/>");
                        tempstr25 = tempstr25.Length > 100 ? tempstr25.Substring(0, 100) : tempstr25;
                        tempstr += "'" + PublicFuction.CStrToSqlStr(tempstr25) + "',";
                    }
                    catch
                    {
                        tempstr += "NULL,";
                    }
                    //倍率
                    try
                    {
                        string tempstr30 = xlist[count].SelectSingleNode("Dynameter").InnerText;
                        // Numeric fields go through CStrToDec and are written unquoted, and a
                        // missing node gives NULL; BaseDegree and MaxDegree below work the same
                        // way.
                        tempstr += " " + PublicFuction.CStrToDec(tempstr30).ToString() + ",";
                    }
                    catch
                    {
                        tempstr += "NULL,";
                    }
                    //表底数
                    try
                    {
                        string tempstr35 = xlist[count].SelectSingleNode("BaseDegree").InnerText;
                        tempstr += " " + PublicFuction.CStrToDec(tempstr35).ToString() + ",";
                    }
                    catch
                    {
                        tempstr += "NULL,";
                    }
                    //回程
                    try
                    {
                        string tempstr40 = xlist[count].SelectSingleNode("MaxDegree").InnerText;
                        tempstr += " " + PublicFuction.CStrToDec(tempstr40).ToString() + ",";
                    }
                    catch
                    {
                        tempstr += "NULL,";
                    }
                    //表性质
                    try
                    {
                        string tempstr45 = xlist[count].SelectSingleNode("MeterKindID//@CID").InnerText;
                        // Kinds 1 to 4 are kept, and any other value or a missing node becomes 1,
                        // which is also the column default.
                        switch (tempstr45)
                        {
                            case "1":
                                tempstr += "1,";
                                break;
                            case "2":
                                tempstr += "2,";
                                break;
                            case "3":
                                tempstr += "3,";
                                break;
                            case "4":
                                tempstr += "4,";
                                break;
                            default:
                                tempstr += "1,";
                                break;
                     
                        }
                    }
                    catch
                    {
                        tempstr += "1,";
                    }
                    //是否在使用
                    try
                    {
                        string tempstr50 = xlist[count].SelectSingleNode("IsUsing//@CID").InnerText;
                        // Only '0' marks the meter as not in use; any other value or a missing
                        // node gives 1.
                        switch (tempstr50)
                        {
                            case "0":
                                tempstr += "0,";
                                break;
                            default:
                                tempstr += "1,";
                                break;
                        }
                    }
                    catch
                    {
                        tempstr += "1,";
                    }
                    //备注
                    try
                    {
                        string tempstr55 = xlist[count].SelectSingleNode("Remark").InnerText.Replace("\n","<BR/>");
                        // Remark is limited to 250 characters, the size of its column.
                        tempstr55 = tempstr55.Length > 250 ? tempstr55.Substring(0, 250) : tempstr55;
                        tempstr += "'" + PublicFuction.CStrToSqlStr(tempstr55) + "') \n";
                    }
                    catch
                    {
                        tempstr += "NULL) \n";
                    }
                    // Only valid items add their insert to the batch. A dropped item leaves a gap
                    // in the CID sequence but does not shift the CIDs of the others.
                    if (flag)
                    {
                        temps += tempstr;
                    }
                }
                sqlTemp += temps;
            }
            catch
            {
                return -22;//XML格式转换出错
            }
            //获得后台更新表计ChargeID2的sql语句
            string strUpdateMeter2Sql = "";
            // The loop walks new meter IDs from @MaxID+1 to @Count1 and finds each meter's item
            // through #HouseMeter (by final MeterID) and #HouseMeterTemp (by CID). When that
            // item's ChargeID2 is positive it inserts a copy with MeterID+'_2', the second
            // standard as ChargeID and RefMeterID set to the original, then stores the copy in
            // SubMeterID1. Example: new meters 101 to 103 where only 102's item has ChargeID2 9
            // produce one '_2' copy with ChargeID 9 and RefMeterID 102.
            if (AnyChargeID2)
            {
                strUpdateMeter2Sql = @"
        set @Index1=@MaxID
        select @Count1=Max(ID) from Wygl_Charge_HouseMeter where ID>@MaxID
        while(@Index1<@Count1)
        begin
            set @Index1=@Index1+1
            --每块表取它那一项的第2收费标准
            set @SubChargeID=(select top 1 t.ChargeID2 from Wygl_Charge_HouseMeter m, #HouseMeter h, #HouseMeterTemp t where m.ID=@Index1 and h.MeterID=m.MeterID and t.CID=h.CID)
            if @SubChargeID>0
            begin
            INSERT INTO dbo.Wygl_Charge_HouseMeter(MeterID,HouseID,MeterTypeID,ChargeID,InstallDate,Specification,Position,Dynameter,BaseDegree,MaxDegree,MeterKindID,IsUsing,
		    Remark,OrderID,MeterName,LineName,HouseholdsNumber,LicenseNumber,MenuType,RefMeterID)
		    SELECT MeterID+'_2',HouseID,MeterTypeID,@SubChargeID,InstallDate,Specification,Position,Dynameter,BaseDegree,MaxDegree,MeterKindID,IsUsing,
		    Remark,OrderID,MeterName,LineName,HouseholdsNumber,LicenseNumber,MenuType,ID
		    FROM Wygl_Charge_HouseMeter WHERE ID=@Index1
		
		    SELECT @NewMeterID = SCOPE_IDENTITY()
		
		    --更新仪表收费标准房间对象
		    EXEC Charge_Calc_UpdateHouseChargeStandardDetail @MeterID=@NewMeterID,@ChargeID=@SubChargeID	
		
		    UPDATE Wygl_Charge_HouseMeter SET SubMeterID1=@NewMeterID,ChargeID2=@SubChargeID WHERE ID=@Index1
            end
        end
        ";
            }
            //后台更新表计ChargeID3的sql语句
            string strUpdateMeter3Sql = "";
            // This loop restarts at @MaxID but keeps @Count1 from before the second-standard loop
            // ran, so it visits only the original new meters and never the '_2' copies above them.
            // Its copies get '_3', and the original gets SubMeterID2 and ChargeID3.
            if (AnyChargeID3)
            {
                strUpdateMeter3Sql = @"
        set @Index1=@MaxID
        while(@Index1<@Count1)
        begin
            set @Index1=@Index1+1
            --每块表取它那一项的第3收费标准
            set @SubChargeID=(select top 1 t.ChargeID3 from Wygl_Charge_HouseMeter m, #HouseMeter h, #HouseMeterTemp t where m.ID=@Index1 and h.MeterID=m.MeterID and t.CID=h.CID)
            if @SubChargeID>0
            begin
            INSERT INTO dbo.Wygl_Charge_HouseMeter(MeterID,HouseID,MeterTypeID,ChargeID,InstallDate,Specification,Position,Dynameter,BaseDegree,MaxDegree,MeterKindID,IsUsing,
		    Remark,OrderID,MeterName,LineName,HouseholdsNumber,LicenseNumber,MenuType,RefMeterID)
		    SELECT MeterID+'_3',HouseID,MeterTypeID,@SubChargeID,InstallDate,Specification,Position,Dynameter,BaseDegree,MaxDegree,MeterKindID,IsUsing,
		    Remark,OrderID,MeterName,LineName,HouseholdsNumber,LicenseNumber,MenuType,ID
		    FROM Wygl_Charge_HouseMeter WHERE ID=@Index1
		
		    SELECT @NewMeterID = SCOPE_IDENTITY()
		
		    --更新仪表收费标准房间对象
		    EXEC Charge_Calc_UpdateHouseChargeStandardDetail @MeterID=@NewMeterID,@ChargeID=@SubChargeID	
		
		    UPDATE Wygl_Charge_HouseMeter SET SubMeterID2=@NewMeterID,ChargeID3=@SubChargeID WHERE ID=@Index1
            end
        end";
            }

            //获得表类型对应的最大OrderID
            string maxOrderIDByMeterType = GetMaxOrderIDByMeterType(strMeterTypeID);

            // @MaxID is read before any meter is inserted, so every later statement finds this
            // batch's rows by ID > @MaxID. #HouseMeter is the cross product of houses and valid
            // items, so 3 houses and 2 items give 6 rows. Each MeterID is the house ID, a '-', and
            // the item's MeterID with the room placeholder replaced by the house's ResID and the
            // type placeholder by MeterTypeID.
            sqlTemp += " Declare @MeterAddCount Int,@MaxID BigInt \n" +
                    " Select @MaxID=Isnull(Max(ID),0) From Wygl_Charge_HouseMeter \n"+
                    " --生成将要添加的仪表 \n" +
                    " Select C.CID, \n" +
                    " convert(varchar(20),a.HouseID)+'-'+Replace(Replace(C.MeterID,'{房间编号}',B.ResID),'{仪表类型}',C.MeterTypeID) \n" +
                    " As MeterID, \n" +
                    " A.HouseID,C.MeterTypeID,C.ChargeID,C.InstallDate, \n" +
                    " C.Specification,C.Position,C.Dynameter,C.BaseDegree,C.MaxDegree, \n" +
		            "\tC.MeterKindID,C.IsUsing,C.Remark ,Convert(varchar(20),'') As MeterCount \n" +
                    " Into #HouseMeter \n" +
                    " From #HouseInfoTemp A  \n" +
                    " Left Join Crm_HouseInfo B WITH(NOLOCK) On A.HouseID=B.ID  \n" +
                    " Left Join #HouseMeterTemp C WITH(NOLOCK) On 1=1 \n" +
                    " --更新自增量编号 \n" +
                    " Select A.MeterID,\n" +
                    " --B.MeterID As B,\n" +
                    " --substring(Replace(B.MeterID,Replace(A.MeterID,'{0}',''),''),1,1) As MaxMeterID \n" +
                    " Max(Convert(bigint,Replace(B.MeterID,Replace(A.MeterID,'{0}',''),''))) As MaxMeterID  \n" +
                    " Into #HouseMeter2  \n" +
                    "  From #HouseMeter A \n" +
                    " Left Join Wygl_Charge_HouseMeter B WITH(NOLOCK) On B.MeterID like Replace(A.MeterID,'{0}','')+'%'\n" +
                    " and ISNUMERIC(Replace(B.MeterID,Replace(A.MeterID,'{0}',''),''))=1 \n" +
                    " and Replace(B.MeterID,Replace(A.MeterID,'{0}',''),'')<>B.MeterID \n" +
                    " Where substring(Replace(B.MeterID,Replace(A.MeterID,'{0}',''),''),1,1)>'0' \n" +
                    " And substring(Replace(B.MeterID,Replace(A.MeterID,'{0}',''),''),1,1)<='9' \n" +
                    " Group By A.MeterID \n" +
                    " Update  #HouseMeter \n" +
                    " Set MeterCount=Convert(bigint,IsNull(B.MaxMeterID,1))+A.CID , \n" +
                    " MeterID=Replace(A.MeterID,'{0}',Convert(varchar(10),Convert(bigint,IsNull(B.MaxMeterID,0))+A.CID+1)) \n"+
                    " \n" +
                    " From #HouseMeter A  \n" +
                    " Left Join #HouseMeter2 B  \n" +
                    "  On A.MeterID=B.MeterID \n" +
                    " --Where A.MeterID<>'{0}' \n" +

                    " Insert Into #HouseMeterTemp2(  \n" +
                    " MeterID,HouseID,MeterTypeID,ChargeID,InstallDate, \n" +
                    " Specification,Position,Dynameter,BaseDegree,MaxDegree, \n" +
		            "\tMeterKindID,IsUsing,Remark )  \n" +
                    " Select MeterID,HouseID,MeterTypeID,ChargeID,InstallDate, \n" +
                    " Specification,Position,Dynameter,BaseDegree,MaxDegree, \n" +
                    " MeterKindID,IsUsing,Remark From #HouseMeter \n" +

                    " Insert Into Wygl_Charge_HouseMeter(  \n" +
                    " MeterID,HouseID,MeterTypeID,ChargeID,InstallDate, \n" +
                    " Specification,Position,Dynameter,BaseDegree,MaxDegree, \n" +
		            "\tMeterKindID,IsUsing,Remark,OrderID,MenuType )  \n" +
                    " Select MeterID,HouseID,MeterTypeID,ChargeID,InstallDate, \n" +
                    " Specification,Position,Dynameter,BaseDegree,MaxDegree, \n" +
                    " MeterKindID,IsUsing,Remark ,OrderID,"+MenuType+" From #HouseMeterTemp2 \n" +
                    " update Wygl_Charge_HouseMeter set  OrderID =OrderID+5 where  ID>@MaxID \n"+
                    " declare @nMeterID int  \n"+
                    " select @nMeterID=ID from Wygl_Charge_HouseMeter where ID>@MaxID \n"+
                    " Declare @MaxHouseChargeID bigint \n" +
                    " Select @MaxHouseChargeID=IsNull(Max(ID),0) From Wygl_Charge_HouseChargeStandard \n";

            // Each new house charge standard then gets one payer at Rate 1. A rent record with
            // IsCeased 1 supplies RentCustomerID with type '2'; failing that, a sale with
            // TenementStatus '1' supplies CustomerID with type '1'. Because the filter requires
            // B.CustomerID, standards whose house has no such sale get no payer, even if the house
            // has a tenant.
            if (MenuType != 1)  //水电气秒功能 暂时不添加，不添加的话仪表收费标准有收费项目没有收费对象 
                sqlTemp += " Insert Into Wygl_Charge_HouseChargeStandard (MeterID,HouseID,ChargeID,BeginDate)  \n" +
                      "	Select ID,HouseID,ChargeID,IsNull(InstallDate,getDate()) From  Wygl_Charge_HouseMeter WITH(NOLOCK) Where ID>@MaxID \n";


            //增加收费标准的收费对象信息
            sqlTemp += " Insert Into Wygl_Charge_HouseChargeStandardCustomer (HouseChargeID,CustomerID,Rate,PaidCustomerType) \n" +
                       "	 Select A.ID,Case  \n" +
                       "	  When C.RentCustomerID Is Not Null Then C.RentCustomerID \n" +
                       "	  When B.CustomerID IS NOT NULL Then B.CustomerID \n" +
                       "	  End As CustomerID ,1 As Rate, Case  \n" +
                       "	  When C.RentCustomerID Is Not Null Then '2' \n" +
                       "	  When B.CustomerID IS NOT NULL Then '1' \n" +
                       "	  End As PaidCustomerType \n" +
                       "	 From Wygl_Charge_HouseChargeStandard A WITH(NOLOCK) \n" +
                       "	  Left Join Wygl_Tenement_Sales B WITH(NOLOCK) On A.HouseID=B.HouseID And B.TenementStatus IN ('1') \n" +
                       "	  Left Join Wygl_Tenement_RentMaster C WITH(NOLOCK) On A.HouseID=C.HouseID And C.IsCeased IN (1) \n" +
                       "	 Where A.ID>@MaxHouseChargeID And B.CustomerID Is Not Null \n";

            // The sub-meter SQL runs after all main meters and standards exist because it copies
            // those rows and calls Charge_Calc_UpdateHouseChargeStandardDetail for each copy;
            // @Count1 is the highest new ID at this point. The temp tables are dropped before the
            // closing select, which counts rows above @MaxID whose MeterID does not end in '_2' or
            // '_3'.
            sqlTemp += " DECLARE @NewMeterID BIGINT,@SubChargeID BIGINT \n" +
                        " declare @Count1 bigint \n" +
                        " declare @Index1 bigint \n" +
                        " select @Count1=Max(ID) from Wygl_Charge_HouseMeter where ID>@MaxID \n" +
                        strUpdateMeter2Sql + " \n" +
                        strUpdateMeter3Sql + " \n" +
                        " Drop Table #HouseMeter \n"+
                        " Drop Table #HouseInfoTemp \n"+
                        " Drop Table #HouseMeterTemp \n" +
                        " Drop Table #HouseMeter2 \n" +
                        " Drop Table #HouseMeterTemp2 \n" +
                        " Select IsNull(Count(*),0) From Wygl_Charge_HouseMeter WITH(NOLOCK) Where ID>@MaxID and right(MeterID,2)<>'_2' and right(MeterID,2)<>'_3'\n";

            try
            {
                DataTable dt = new DataTable();
                DataSource.Query(sqlTemp, null, dt);
                // The count from the closing select is read from the first cell, so 3 houses with
                // 2 valid items return 6; any SQL error returns -23.
                return PublicFuction.CNullToInt(dt.Rows[0][0]);
            }
            catch
            {
                return -23;
            }
        }

        /// <summary>
        /// Creates one meter per XML Item through the base Parameters and submit, using each item's
        /// MeterID as given and its own HouseID. Failures return early: -11 for an empty MeterID,
        /// -12 for a MeterTypeID or HouseID that is not positive, -13 for a negative ChargeID, and
        /// other codes for missing optional nodes. Items submitted before the failing one stay
        /// submitted. 100 means every item was processed.
        /// </summary>
        public int add(string MeterXmlTable)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(MeterXmlTable);
                XmlNodeList xlist = doc.GetElementsByTagName("Item");

                for (int count = 0; count < xlist.Count; count++)
                {
                    //表号
                    string tempstr10 = xlist[count].SelectSingleNode("MeterID").InnerText.Trim();
                    if (tempstr10.Length > 0)
                    {
                        Parameters.addParameter("@MeterID", tempstr10);
                    }
                    else
                    {
                        return -11;
                    }
                    
                    //表类型
                    string tempstr15 = xlist[count].SelectSingleNode("MeterTypeID").InnerText;
                    if (PublicFuction.CStrToInt(tempstr15) > 0)
                    {
                        Parameters.addParameter("@MeterTypeID", tempstr15);
                    }
                    else
                    {
                        return -12;
                    }
                    
                    //房屋编号
                    string tempstr20 = xlist[count].SelectSingleNode("HouseID").InnerText;
                    if (PublicFuction.CStrToInt(tempstr20) > 0)
                    {
                        Parameters.addParameter("@HouseID", tempstr20);
                    }
                    else
                    {
                        return -12;
                    }

                    //费用编号
                    string tempstr25 = xlist[count].SelectSingleNode("ChargeID").InnerText;
                    if (PublicFuction.CStrToInt(tempstr25) >= 0)
                    {
                        Parameters.addParameter("@ChargeID", tempstr25);
                    }
                    else
                    {
                        return -13;
                    }

                    // 增加了带读数的收费标准
                    long chargeID2 = 0;
                    // ChargeID2 to ChargeID4 are optional and go into the row only when positive,
                    // but they are always passed to the stored procedure below, as 0 when the node
                    // is missing.
                    if (xlist[count].SelectSingleNode("ChargeID2") != null)
                    {
                        chargeID2 = PublicFuction.CNullToInt64(xlist[count].SelectSingleNode("ChargeID2").InnerText);

                        if (chargeID2 > 0)
                        {
                            Parameters.addParameter("@ChargeID2", chargeID2.ToString());
                        }
                    }

                    long chargeID3 = 0;
                    if (xlist[count].SelectSingleNode("ChargeID3") != null)
                    {
                        chargeID3 = PublicFuction.CNullToInt64(xlist[count].SelectSingleNode("ChargeID3").InnerText);

                        if (chargeID3 > 0)
                        {
                            Parameters.addParameter("@ChargeID3", chargeID3.ToString());
                        }
                    }

                    long chargeID4 = 0;
                    if (xlist[count].SelectSingleNode("ChargeID4") != null)
                    {
                        chargeID4 = PublicFuction.CNullToInt64(xlist[count].SelectSingleNode("ChargeID4").InnerText);

                        if (chargeID4 > 0)
                        {
                            Parameters.addParameter("@ChargeID4", chargeID4.ToString());
                        }
                    }

                    //安装日期
                    string tempstr30;
                    // A blank InstallDate is stored as NULL and a missing node returns -14;
                    // BaseDate below follows the same rule with -34.
                    try
                    {
                        tempstr30 = xlist[count].SelectSingleNode("InstallDate").InnerText.Trim();
                        if (!tempstr30.Equals(""))
                        {
                            Parameters.addParameter("@InstallDate", tempstr30);
                        }
                        else
                        {
                            Parameters.addParameter("@InstallDate", null);
                        }
                    }
                    catch
                    {
                        return -14;
                    }

                    //基准日期
                    string tempstr30_1;
                    try
                    {
                        tempstr30_1 = xlist[count].SelectSingleNode("BaseDate").InnerText.Trim();
                        if (!tempstr30_1.Equals(""))
                        {
                            Parameters.addParameter("@BaseDate", tempstr30_1);
                        }
                        else
                        {
                            Parameters.addParameter("@BaseDate", null);
                        }
                    }
                    catch
                    {
                        return -34;
                    }

                    //规格
                    string tempstr35;
                    // Specification, Position, Dynameter, BaseDegree and MaxDegree are passed as
                    // trimmed text without conversion, and each missing node returns its own code
                    // from -15 to -19.
                    try
                    {
                        tempstr35 = xlist[count].SelectSingleNode("Specification").InnerText.Trim();

                        Parameters.addParameter("@Specification", tempstr35);
                    }
                    catch
                    {
                        return -15;
                    }
                   
                    //位置
                    string tempstr40;
                    try
                    {
                        tempstr40 = xlist[count].SelectSingleNode("Position").InnerText.Trim();

                        Parameters.addParameter("@Position", tempstr40);
                    }
                    catch
                    {
                        return -16;
                    }

                    //倍率
                    string tempstr45;
                    try
                    {
                        tempstr45 = xlist[count].SelectSingleNode("Dynameter").InnerText.Trim();
                        
                        Parameters.addParameter("@Dynameter", tempstr45);
                    }
                    catch
                    {
                        return -17;
                    }

                    //表底数
                    string tempstr50;
                    try
                    {
                        tempstr50 = xlist[count].SelectSingleNode("BaseDegree").InnerText.Trim();
                        
                        Parameters.addParameter("@BaseDegree", tempstr50);
                    }
                    catch
                    {
                        return -18;
                    }

                    //回程
                    string tempstr55;
                    try
                    {
                        tempstr55 = xlist[count].SelectSingleNode("MaxDegree").InnerText.Trim();
                       
                        Parameters.addParameter("@MaxDegree", tempstr55);
                    }
                    catch
                    {
                        return -19;
                    }

                    //表性质
                    string tempstr60;
                    try
                    {
                        tempstr60 = xlist[count].SelectSingleNode("MeterKindID").InnerText;
                        // Unlike the bulk add, MeterKindID and IsUsing are read from the element
                        // text, not a CID attribute; kinds 1 to 4 are kept and anything else
                        // becomes 1.
                        switch (PublicFuction.CStrToInt(tempstr60))
                        {
                            case 1:
                                Parameters.addParameter("@MeterKindID", "1");
                                break;
                            case 2:
                                Parameters.addParameter("@MeterKindID", "2");
                                break;
                            case 3:
                                Parameters.addParameter("@MeterKindID", "3");
                                break;
                            case 4:
                                Parameters.addParameter("@MeterKindID", "4");
                                break;
                            default:
                                Parameters.addParameter("@MeterKindID", "1");
                                break;
                        }
                    }
                    catch
                    {
                        return -20;
                    }

                    //是否在使用
                    string tempstr65;
                    try
                    {
                        tempstr65 = xlist[count].SelectSingleNode("IsUsing").InnerText;
                        // Only 0 stores the meter as not in use; anything else, including text
                        // that does not convert, stores 1.
                        switch (PublicFuction.CStrToInt(tempstr65))
                        {
                            case 0:
                                Parameters.addParameter("@IsUsing", "0");
                                break;
                            default:
                                Parameters.addParameter("@IsUsing", "1");
                                break;
                        }
                    }
                    catch
                    {
                        return -21;
                    }
                    //备注
                    string tempstr70;
                    try
                    {
                        tempstr70 = xlist[count].SelectSingleNode("Remark").InnerText.Trim();
                        // Remark and the OrderID text are cut to 250 characters; MeterName,
                        // LineName, HouseholdsNumber, LicenseNumber and MenuType are cut to 100.
                        tempstr70 = tempstr70.Length > 250 ? tempstr70.Substring(0, 250) : tempstr70;

                        Parameters.addParameter("@Remark", tempstr70);
                    }
                    catch
                    {
                        return -22;
                    }
                    //序列号
                    string tempstrOrder = string.Empty;
                    try
                    {
                        // OrderID is the position requested for the new meter within its type, and
                        // radioOrderID below decides how a meter already at that position is
                        // moved.
                        tempstrOrder = xlist[count].SelectSingleNode("OrderID").InnerText.Trim();
                        tempstrOrder = tempstrOrder.Length > 250 ? tempstrOrder.Substring(0, 250) : tempstrOrder;

                        Parameters.addParameter("@OrderID", tempstrOrder);
                    }
                    catch
                    {
                        return -23;
                    }

                    //表名字
                    string tempstrMeterName = string.Empty;
                    try
                    {
                        tempstrMeterName = xlist[count].SelectSingleNode("MeterName").InnerText.Trim();
                        tempstrMeterName = tempstrMeterName.Length > 100 ? tempstrMeterName.Substring(0, 100) : tempstrMeterName;

                        Parameters.addParameter("@MeterName", tempstrMeterName);
                    }
                    catch
                    {
                        return -28;
                    }

                    //线名字
                    string tempstrLineName = string.Empty;
                    try
                    {
                        // LineName, HouseholdsNumber, LicenseNumber, MenuType and PrimaryMeterID
                        // default to an empty string when their node is missing, while a missing
                        // MeterName node returns -28.
                        tempstrLineName = xlist[count].SelectSingleNode("LineName") == null ? "" : xlist[count].SelectSingleNode("LineName").InnerText.Trim();
                        tempstrLineName = tempstrLineName.Length > 100 ? tempstrLineName.Substring(0, 100) : tempstrLineName;

                        Parameters.addParameter("@LineName", tempstrLineName);
                    }
                    catch
                    {
                        return -29;
                    }

                    //户号
                    string tempstrHouseholdsNumber = string.Empty;
                    try
                    {
                        tempstrHouseholdsNumber = xlist[count].SelectSingleNode("HouseholdsNumber") == null ? "" : xlist[count].SelectSingleNode("HouseholdsNumber").InnerText.Trim();
                        tempstrHouseholdsNumber = tempstrHouseholdsNumber.Length > 100 ? tempstrHouseholdsNumber.Substring(0, 100) : tempstrHouseholdsNumber;

                        Parameters.addParameter("@HouseholdsNumber", tempstrHouseholdsNumber);
                    }
                    catch
                    {
                        return -30;
                    }

                    //证书
                    string tempstrLicenseNumber = string.Empty;
                    try
                    {
                        tempstrLicenseNumber = xlist[count].SelectSingleNode("LicenseNumber") == null ? "" : xlist[count].SelectSingleNode("LicenseNumber").InnerText.Trim();
                        tempstrLicenseNumber = tempstrLicenseNumber.Length > 100 ? tempstrLicenseNumber.Substring(0, 100) : tempstrLicenseNumber;

                        Parameters.addParameter("@LicenseNumber", tempstrLicenseNumber);
                    }
                    catch
                    {
                        return -31;
                    }
                    //菜单类型
                    string tempstrMenuType = string.Empty;
                    try
                    {
                        tempstrMenuType = xlist[count].SelectSingleNode("MenuType") == null ? "" : xlist[count].SelectSingleNode("MenuType").InnerText.Trim();
                        tempstrMenuType = tempstrMenuType.Length > 100 ? tempstrMenuType.Substring(0, 100) : tempstrMenuType;

                        Parameters.addParameter("@MenuType", tempstrMenuType);
                    }
                    catch
                    {
                        return -32;
                    }

                    //主表编号
                    string tempstrPrimaryMeterID = string.Empty;
                    try
                    {
                        tempstrPrimaryMeterID = xlist[count].SelectSingleNode("PrimaryMeterID") == null ? "" : xlist[count].SelectSingleNode("PrimaryMeterID").InnerText.Trim();

                        Parameters.addParameter("@PrimaryMeterID", tempstrPrimaryMeterID);
                    }
                    catch
                    {
                        return -33;
                    }

                    // radioOrderID is read without a null check, so a missing node throws and the
                    // outer catch returns -31.
                    string radioOrderID = xlist[count].SelectSingleNode("radioOrderID").InnerText.Trim();


                    string updateOrderID = "";
                    // maxorderID is the next free OrderID for the type, e.g. "8" when the highest
                    // is 7. With "1" the meter holding the requested OrderID moves to that free
                    // number so the new meter can take it. With "0" every meter of the type at or
                    // after the requested position moves down one, so requesting 3 turns 3, 4, 5
                    // into 4, 5, 6. Any other value changes nothing. These statements run before
                    // submit.
                    string maxorderID = GetMaxOrderIDByMeterType(tempstr15);
                    if (radioOrderID.Equals("1"))
                    {
                        updateOrderID = " update Wygl_Charge_HouseMeter set OrderID=" + maxorderID + " where MeterTypeID=" + tempstr15 + " and OrderID='" + PublicFuction.CStrToSqlStr(tempstrOrder) + "'";
                        DataSource.Execute(updateOrderID);
                    }
                    else if (radioOrderID.Equals("0"))
                    {
                        updateOrderID = " update Wygl_Charge_HouseMeter set OrderID=OrderID+1 where MeterTypeID=" + tempstr15 + " and OrderID>='" + PublicFuction.CStrToSqlStr(tempstrOrder) + "'";
                        DataSource.Execute(updateOrderID);
                    }
              

                    // The insert uses everything added to Parameters above.
                    // Charge_Calc_UpdateHouseChargeStandard runs afterwards and receives the
                    // MeterID text and the charge IDs rather than a row ID.
                    base.submit(OperatorType.Add,LoggerType.Add);

                    ParameterList parameterList = new ParameterList();

                    parameterList.addParameter("@MeterID", SqlDbType.VarChar, 100, PublicFuction.CNullToStr(tempstr10));
                    parameterList.addParameter("@ChargeID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(tempstr25));
                    parameterList.addParameter("@ChargeID2", SqlDbType.BigInt, 0, chargeID2);
                    parameterList.addParameter("@ChargeID3", SqlDbType.BigInt, 0, chargeID3);
                    parameterList.addParameter("@ChargeID4", SqlDbType.BigInt, 0, chargeID4);
                    DataSource.RunProc("Charge_Calc_UpdateHouseChargeStandard", parameterList);
                }

                // 100 is returned only after every item; an exception anywhere else, such as a
                // missing MeterID or MeterTypeID node, returns -31, the same code used for a
                // LicenseNumber failure.
                return 100;
            }
            catch
            {
                return -31;
            }
        }

        /// <summary>
        /// Updates existing meters from XML Items with the same field rules and codes as
        /// add(string), with these differences: each item must carry a positive ID (-23 otherwise),
        /// its MeterID must not belong to another meter (-24), HouseID is not changed, and
        /// ChargeID2 to ChargeID4 reach only the stored procedure. Returns 100 when every item was
        /// processed.
        /// </summary>
        public int update(string MeterXmlTable)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(MeterXmlTable);
                XmlNodeList xlist = doc.GetElementsByTagName("Item");

                for (int count = 0; count < xlist.Count; count++)
                {
                    //表号
                    string tempstr10 = xlist[count].SelectSingleNode("MeterID").InnerText.Trim();
                    if (tempstr10.Length > 0)
                    {
                        Parameters.addParameter("@MeterID", tempstr10);
                    }
                    else
                    {
                        return -11;
                    }
                    
                    //表类型
                    string tempstr15 = xlist[count].SelectSingleNode("MeterTypeID").InnerText;
                    if (PublicFuction.CStrToInt(tempstr15) > 0)
                    {
                        Parameters.addParameter("@MeterTypeID", tempstr15);
                    }
                    else
                    {
                        return -12;
                    }

                    //费用编号
                    string tempstr25 = xlist[count].SelectSingleNode("ChargeID").InnerText;
                    if (PublicFuction.CStrToInt(tempstr25) >= 0)
                    {
                        Parameters.addParameter("@ChargeID", tempstr25);
                    }
                    else
                    {
                        return -13;
                    }

                    // Missing ChargeID2 to ChargeID4 nodes are sent to the procedure as 0.
                    long chargeID2 = 0;
                    if (xlist[count].SelectSingleNode("ChargeID2") != null)
                    {
                        chargeID2 = PublicFuction.CNullToInt64(xlist[count].SelectSingleNode("ChargeID2").InnerText);
                    }

                    long chargeID3 = 0;
                    if (xlist[count].SelectSingleNode("ChargeID3") != null)
                    {
                        chargeID3 = PublicFuction.CNullToInt64(xlist[count].SelectSingleNode("ChargeID3").InnerText);
                    }

                    long chargeID4 = 0;
                    if (xlist[count].SelectSingleNode("ChargeID4") != null)
                    {
                        chargeID4 = PublicFuction.CNullToInt64(xlist[count].SelectSingleNode("ChargeID4").InnerText);
                    }

                    //安装日期
                    string tempstr30;
                    try
                    {
                        tempstr30 = xlist[count].SelectSingleNode("InstallDate").InnerText.Trim();
                        if (!tempstr30.Equals(""))
                        {
                            Parameters.addParameter("@InstallDate", tempstr30);
                        }
                        else
                        {
                            Parameters.addParameter("@InstallDate", null);
                        }
                    }
                    catch
                    {
                        return -14;
                    }

                    //基准日期
                    string tempstr30_1;
                    try
                    {
                        tempstr30_1 = xlist[count].SelectSingleNode("BaseDate").InnerText.Trim();
                        if (!tempstr30_1.Equals(""))
                        {
                            Parameters.addParameter("@BaseDate", tempstr30_1);
                        }
                        else
                        {
                            Parameters.addParameter("@BaseDate", null);
                        }
                    }
                    catch
                    {
                        return -34;
                    }

                    //规格
                    string tempstr35;
                    try
                    {
                        tempstr35 = xlist[count].SelectSingleNode("Specification").InnerText.Trim();

                        Parameters.addParameter("@Specification", tempstr35);
                    }
                    catch
                    {
                        return -15;
                    }
                   
                    //位置
                    string tempstr40;
                    try
                    {
                        tempstr40 = xlist[count].SelectSingleNode("Position").InnerText.Trim();

                        Parameters.addParameter("@Position", tempstr40);
                    }
                    catch
                    {
                        return -16;
                    }

                    //倍率
                    string tempstr45;
                    try
                    {
                        tempstr45 = xlist[count].SelectSingleNode("Dynameter").InnerText.Trim();
                        
                        Parameters.addParameter("@Dynameter", tempstr45);
                    }
                    catch
                    {
                        return -17;
                    }

                    //表底数
                    string tempstr50;
                    try
                    {
                        tempstr50 = xlist[count].SelectSingleNode("BaseDegree").InnerText.Trim();
                        
                        Parameters.addParameter("@BaseDegree", tempstr50);
                    }
                    catch
                    {
                        return -18;
                    }

                    //回程
                    string tempstr55;
                    try
                    {
                        tempstr55 = xlist[count].SelectSingleNode("MaxDegree").InnerText.Trim();
                       
                        Parameters.addParameter("@MaxDegree", tempstr55);
                    }
                    catch
                    {
                        return -19;
                    }

                    //表性质
                    string tempstr60;
                    try
                    {
                        tempstr60 = xlist[count].SelectSingleNode("MeterKindID").InnerText;
                        switch (PublicFuction.CStrToInt(tempstr60))
                        {
                            case 1:
                                Parameters.addParameter("@MeterKindID", "1");
                                break;
                            case 2:
                                Parameters.addParameter("@MeterKindID", "2");
                                break;
                            case 3:
                                Parameters.addParameter("@MeterKindID", "3");
                                break;
                            case 4:
                                Parameters.addParameter("@MeterKindID", "4");
                                break;
                            default:
                                Parameters.addParameter("@MeterKindID", "1");
                                break;
                        }
                    }
                    catch
                    {
                        return -20;
                    }

                    //是否在使用
                    string tempstr65;
                    try
                    {
                        tempstr65 = xlist[count].SelectSingleNode("IsUsing").InnerText;
                        switch (PublicFuction.CStrToInt(tempstr65))
                        {
                            case 0:
                                Parameters.addParameter("@IsUsing", "0");
                                break;
                            default:
                                Parameters.addParameter("@IsUsing", "1");
                                break;
                        }
                    }
                    catch
                    {
                        return -21;
                    }
                    //备注
                    string tempstr70;
                    try
                    {
                        tempstr70 = xlist[count].SelectSingleNode("Remark").InnerText.Trim();
                        tempstr70 = tempstr70.Length > 250 ? tempstr70.Substring(0, 250) : tempstr70;

                        Parameters.addParameter("@Remark", tempstr70);
                    }
                    catch
                    {
                        return -22;
                    }

                    string tempstr75;
                    // The ID must be positive. testMeterID then looks for another meter with this
                    // MeterID, excluding this ID, and returns true when its query fails, so both
                    // cases return -24. The ID becomes the WHERE condition for the submit below.
                    tempstr75 = xlist[count].SelectSingleNode("ID").InnerText;
                    if (PublicFuction.CStrToInt(tempstr75) > 0)
                    {
                        if (testMeterID(tempstr10, tempstr75))
                        {
                            return -24;
                        }
                        Parameters.addConditions("AND", "ID="+tempstr75);
                    }
                    else
                    {
                        return -23;
                    }
                 

                  
                    //序列号
                    string tempstrOrder = string.Empty;
                    try
                    {
                        tempstrOrder = xlist[count].SelectSingleNode("OrderID").InnerText.Trim();
                        tempstrOrder = tempstrOrder.Length > 250 ? tempstrOrder.Substring(0, 250) : tempstrOrder;

                        Parameters.addParameter("@OrderID", tempstrOrder);
                    }
                    catch
                    {
                        return -27;
                    }

                    //表名字
                    string tempstrMeterName = string.Empty;
                    try
                    {
                        tempstrMeterName = xlist[count].SelectSingleNode("MeterName").InnerText.Trim();
                        tempstrMeterName = tempstrMeterName.Length > 100 ? tempstrMeterName.Substring(0, 100) : tempstrMeterName;

                        Parameters.addParameter("@MeterName", tempstrMeterName);
                    }
                    catch
                    {
                        return -28;
                    }

                    //线名字
                    string tempstrLineName = string.Empty;
                    try
                    {
                        tempstrLineName = xlist[count].SelectSingleNode("LineName")==null?"": xlist[count].SelectSingleNode("LineName").InnerText.Trim();
                        tempstrLineName = tempstrLineName.Length > 100 ? tempstrLineName.Substring(0, 100) : tempstrLineName;

                        Parameters.addParameter("@LineName", tempstrLineName);
                    }
                    catch
                    {
                        return -29;
                    }

                    //户号
                    string tempstrHouseholdsNumber = string.Empty;
                    try
                    {
                        tempstrHouseholdsNumber = xlist[count].SelectSingleNode("HouseholdsNumber")==null?"": xlist[count].SelectSingleNode("HouseholdsNumber").InnerText.Trim();
                        tempstrHouseholdsNumber = tempstrHouseholdsNumber.Length > 100 ? tempstrHouseholdsNumber.Substring(0, 100) : tempstrHouseholdsNumber;

                        Parameters.addParameter("@HouseholdsNumber", tempstrHouseholdsNumber);
                    }
                    catch
                    {
                        return -30;
                    }

                    //证书
                    string tempstrLicenseNumber = string.Empty;
                    try
                    {
                        tempstrLicenseNumber = xlist[count].SelectSingleNode("LicenseNumber") == null ? "" : xlist[count].SelectSingleNode("LicenseNumber").InnerText.Trim();
                        tempstrLicenseNumber = tempstrLicenseNumber.Length > 100 ? tempstrLicenseNumber.Substring(0, 100) : tempstrLicenseNumber;

                        Parameters.addParameter("@LicenseNumber", tempstrLicenseNumber);
                    }
                    catch
                    {
                        return -31;
                    }

                    //主表编号
                    string tempstrPrimaryMeterID = string.Empty;
                    try
                    {
                        tempstrPrimaryMeterID = xlist[count].SelectSingleNode("PrimaryMeterID") == null ? "" : xlist[count].SelectSingleNode("PrimaryMeterID").InnerText.Trim();

                        Parameters.addParameter("@PrimaryMeterID", tempstrPrimaryMeterID);
                    }
                    catch
                    {
                        return -33;
                    }

                    // With "1" the two meters swap positions: this meter's current OrderID, read
                    // before submit writes the new one, goes to whichever meter of the type holds
                    // the requested OrderID. Moving meter 40 from 2 to 5 gives the old holder of 5
                    // the number 2. With "0" meters at or after the requested number shift down
                    // one, as in add.
                    string radioOrderID = xlist[count].SelectSingleNode("radioOrderID").InnerText.Trim();
                    string updateOrderID = "";
                    if (radioOrderID.Equals("1"))
                    {
                        updateOrderID = "declare @CurrentOrderID int\r\n select @CurrentOrderID=OrderID from Wygl_Charge_HouseMeter WITH(NOLOCK) where ID=" + tempstr75 + "\r\n" +
                                        " update Wygl_Charge_HouseMeter set OrderID=@CurrentOrderID where 1=1  and MeterTypeID=" + tempstr15 + " and OrderID='" + PublicFuction.CStrToSqlStr(tempstrOrder) + "'";
                        DataSource.Execute(updateOrderID);
                    }
                    else if (radioOrderID.Equals("0"))
                    {
                        updateOrderID = " update Wygl_Charge_HouseMeter set OrderID=OrderID+1 where MeterTypeID=" + tempstr15 + " and OrderID>='" + PublicFuction.CStrToSqlStr(tempstrOrder) + "'";
                        DataSource.Execute(updateOrderID);
                    }

                    // Submit writes the row before the procedure runs with its ID, so a procedure
                    // failure returns -26 after the row change has been submitted.
                    base.submit(OperatorType.Update,LoggerType.Add);
                 
                    try
                    {
                        ParameterList parameterList = new ParameterList();
                        parameterList.addParameter("@ID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(tempstr75));
                        parameterList.addParameter("@ChargeID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(tempstr25));
                        parameterList.addParameter("@ChargeID2", SqlDbType.BigInt, 0, chargeID2);
                        parameterList.addParameter("@ChargeID3", SqlDbType.BigInt, 0, chargeID3);
                        parameterList.addParameter("@ChargeID4", SqlDbType.BigInt, 0, chargeID4);
                        DataSource.RunProc("Charge_Calc_UpdateHouseChargeStandard", parameterList);
                    }
                    catch
                    {
                        return -26;
                    }
                }
                // 100 only after every item; any other exception returns -31.
                return 100;
            }
            catch (Exception)
            {
                return -31;
            }
        }

        /// <summary>
        /// 客户转让,转出表、转入表入口
        /// </summary>
        /// <param name="MeterXmlTable"></param>
        /// <param name="MeterID"></param>
        /// <param name="HouseID"></param>
        /// <returns></returns>
        public int MoveMeter(string MeterXmlTable, string MeterID, string HouseID)
        {
            try
            {
                // The house move runs only when update returns exactly 100. Any other update code
                // becomes -99, so the caller no longer sees which field failed, and an exception
                // gives -100.
                if (update(MeterXmlTable) == 100)
                {
                    return UpdatePaidCustomerAndHouseIDOfMeter(MeterID, HouseID);
                }
                else
                {
                    return -99;
                }
            }
            catch
            {
                return -100;
            }
        }

        /// <summary>
        ///客户转账时修改表信息
        /// </summary>
        /// <param name="MeterID"></param>
        /// <param name="HouseID"></param>
        /// <returns></returns>
        public int UpdatePaidCustomerAndHouseIDOfMeter(string MeterID, string HouseID)
        {
            // Both values are forced through Int64 conversion, so only numbers are written into
            // the SQL below.
            MeterID = PublicFuction.CNullToInt64(MeterID).ToString();
            HouseID = PublicFuction.CNullToInt64(HouseID).ToString();
            // @TempID collects the meter and every meter whose RefMeterID points to it, such as
            // its '_2' and '_3' copies, and UNION removes a duplicate. Meter 102 with copies 150
            // and 151 gives 102, 150 and 151.
            string sql = " DECLARE @TempID TABLE(MeterID BIGINT) \n";
            sql += " INSERT INTO @TempID(MeterID) \n";
            sql += " SELECT " + MeterID;
            sql += " UNION SELECT ID FROM Wygl_Charge_HouseMeter WHERE RefMeterID=" + MeterID + " \n";
            // In one transaction the meters move to the new house, the payer rows of their house
            // charge standards are deleted, and those standards move to the new house with
            // BeginDate reset to now. No payer rows are recreated here.
            sql+="BEGIN TRANSACTION\r\n UPDATE [Wygl_Charge_HouseMeter] SET [HouseID]="+HouseID + " WHERE [ID] IN(SELECT MeterID FROM @TempID) \r\n"
                +" DELETE FROM Wygl_Charge_HouseChargeStandardCustomer WHERE HouseChargeID In (select ID from Wygl_Charge_HouseChargeStandard WITH(NOLOCK) where MeterID IN(SELECT MeterID FROM @TempID))"
                +" \r\nUPDATE Wygl_Charge_HouseChargeStandard set HouseID="+HouseID+" ,BeginDate = getDate() WHERE ID In (select ID from Wygl_Charge_HouseChargeStandard WITH(NOLOCK) where MeterID IN(SELECT MeterID FROM @TempID) )\r\n COMMIT TRANSACTION";
            return DataSource.Execute(sql).Code;
        }
        
        /// <summary>
        /// 退租删除
        /// </summary>
        /// <param name="strWhere"></param>
        /// <returns></returns>
        public int delete(string ID)
        {
            // The ID is converted to Int64 before it becomes the WHERE condition for the base
            // class's delete submit.
            Parameters.addConditions("AND", "ID=" + PublicFuction.CNullToInt64(ID).ToString());

            return submit(OperatorType.Delete);
        }

        /// <summary>
        /// 删除表计
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        public string delAll(string ID)
        {
            try
            {
                ParameterList parameterList = new ParameterList();

                // The ID is passed as varchar to Charge_Calc_DeleteHouseMeter, and the first row's
                // two cells are joined with '|', so cells 3 and 0 give "3|0". An empty result
                // makes Rows[0] throw, so it returns "-12|" like any other error.
                parameterList.addParameter("@ID", SqlDbType.VarChar, 0, ID);

                DataTable dt = new DataTable();
                DataSource.RunProc("Charge_Calc_DeleteHouseMeter", parameterList,dt);

                if (dt != null)
                {
                    return dt.Rows[0][0].ToString()+"|"+dt.Rows[0][1].ToString();
                }
                return "0|0";
            }
            catch (Exception)
            {
                return "-12|";
            }
        }

        // 根据表类型查找最大值
        public string GetMaxOrderIDByMeterType(string MeterTypeID)
        {
            // Returns the next OrderID for a meter type as text: the highest OrderID plus 1, e.g.
            // "8" when the highest is 7, and "1" for a type without meters, since IsNull turns the
            // missing maximum into 0. A failed query returns "-1", which add(string) writes into
            // its SQL unchanged.
            string strSQL = "select IsNull(Max(OrderID),0)+1 as OrderID from Wygl_Charge_HouseMeter WITH(NOLOCK) where MeterTypeID='" + PublicFuction.CStrToSqlStr(MeterTypeID) + "'";
            DataTable dt = new DataTable();
            try
            {
                DataSource.Query(strSQL, null, dt);
                if (dt.Rows.Count > 0)
                {
                    return dt.Rows[0][0].ToString();
                }
                else
                {
                    return "1";
                }
            }
            catch
            {
                return "-1";
            }
        }
        //根据表类型和序列号，测试数据库里面有没有相等的数据，没有则返回0
        public string TestIsExistsOrderID(string MeterTypeID, string OrderID)
        {
            // Returns "1" when a meter of the type already has that OrderID, "0" when none does
            // and "-1" when the query fails; both values are compared as quoted text.
            string strSQL = "select top 1 1 from Wygl_Charge_HouseMeter WITH(NOLOCK) where MeterTypeID='" + PublicFuction.CStrToSqlStr(MeterTypeID) + "' and OrderID='" + PublicFuction.CStrToSqlStr(OrderID) + "'";
            DataTable dt = new DataTable();
            try
            {
                DataSource.Query(strSQL, null, dt);
                if (dt.Rows.Count > 0)
                {
                    return "1";
                }
                else
                {
                    return "0";
                }
            }
            catch
            {
                return "-1";
            }


        }

        public int TestPrimaryMeterID(long PrimaryMeterID, long ID)
        {
            // Returns 1 when meter PrimaryMeterID has a non-zero PrimaryMeterID of its own, 2 when
            // some meter already names ID as its PrimaryMeterID, 0 when neither holds and 3 on a
            // query error. The first check wins when both hold, and an ID of 0 makes the second
            // query return nothing through the ID<>0 term.
            string strSQL = @" select top 1 ID from Wygl_Charge_HouseMeter WITH(NOLOCK) where ID= " +
                             PrimaryMeterID + " and isnull(PrimaryMeterID,0)>0 ";
            string strSQL2 = @" select top 1 ID from Wygl_Charge_HouseMeter WITH(NOLOCK) where PrimaryMeterID= " +
                             ID + " and "+ID+"<>0";
            DataTable dt = new DataTable();
            DataTable dt2 = new DataTable();
            try
            {
                DataSource.Query(strSQL, null, dt);
                DataSource.Query(strSQL2, null, dt2);
                if (PublicFuction.CNullToInt(dt.Rows.Count) > 0)
                {
                    return 1;
                }
                else if (PublicFuction.CNullToInt(dt2.Rows.Count) > 0)
                {
                    return 2;
                }
                else
                {
                    return 0;
                }
            }
            catch
            {
                return 3;
            }
        }

        /// <summary>
        /// 修改表计
        /// </summary>
        /// <param name="MeterXmlTable"></param>
        /// <returns></returns>
        public int editMeterMore(string strWhere,long HouseID,long ChargeID)
        {
            try
            {
                ParameterList parameterList = new ParameterList();

                // The filter text, ChargeID and HouseID are handed to
                // Charge_Calc_UpdateMeterHouseChargeID, which applies them; this method reports
                // only success (100) or any exception (-100).
                parameterList.addParameter("@StrWhere", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(strWhere));
                parameterList.addParameter("@ChargeID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(ChargeID));
                parameterList.addParameter("@HouseID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(HouseID));
                DataSource.RunProc("Charge_Calc_UpdateMeterHouseChargeID", parameterList);

                return 100;
            }
            catch
            {
                return -100;
            }
        }
    }
}
