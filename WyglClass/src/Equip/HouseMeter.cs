/*
 * Reads and writes meter rows in Wygl_Equip_HouseMeter by building T-SQL text and running it
 * through DataSource or through the base class's Parameters and submit. The query methods limit
 * results in one of two ways. A positive HouseID limits them to that house and its descendants,
 * found by a recursive CTE over CRM_HouseInfo.ParentID. With no house and a UserID other than 1,
 * they limit to the houses linked to the operator and their descendants. Bulk add expands an XML
 * template over many houses in one batch, numbers the meters, creates charge-standard, payer and
 * sub-meter rows, and counts what it created. Single add and update handle one XML Item at a time:
 * they fill Parameters, adjust OrderID, submit, and then run Equip_Calc_UpdateHouseEquipStandard.
 * MoveMeter runs update and then re-homes the meter's charges. Failures come back as negative
 * codes, and 100 means success.
 */
using System;
using System.Data;
using System.Text;
using System.Xml;
using BelleRia;
using BelleRia.Ado;
using BelleRia.Base;
using Newtonsoft.Json.Linq;
namespace WyglClass.Equip
{
    /// <summary>
    /// 仪表信息
    /// </summary>
	public class HouseMeter : BelleRia.BusinessBase
	{
		public HouseMeter() : base("Wygl_Equip_HouseMeter")
		{
		}
		//Grid列表
		public DataTable queryHouseMeter(string strWhere,int HouseID,int PageSize,int PageIndex,out int Count)
		{
			// RowID is 1-based and BETWEEN is inclusive, so PageSize 20 and PageIndex 3 give START
			// 41 and END 60. A PageIndex of 0 gives END 0, which matches no row.
			int START = PageSize*(PageIndex-1)+1;
			int END = PageSize*PageIndex;
			// dt receives the single count cell and dt1 receives the page. dt1 is returned from
			// the catch as well, so on any failure the caller gets an empty table and Count 0.
			DataTable dt = new DataTable();
            DataTable dt1 = new DataTable();
			try
			{
                StringBuilder sb = new StringBuilder();
                string SQLSel = string.Empty;
                string SQLCount = string.Empty;
                // UserID 1 is the only value that skips the house restriction when no HouseID is
                // given. This is the same in every query method here.
                long UserID = SystemUsers.UserID;
                // A positive HouseID seeds the CTE with that house. The recursive part then adds
                // every row whose ParentID is already in the set, so meters on child houses are
                // included too.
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
                    // Zero or negative HouseIDs are normalised to 0. After this, the house/user
                    // test further down is true exactly when a CTE was built.
                    HouseID = 0;
                    // Here the CTE is seeded with every house mapped to the operator in
                    // crm_operatorhouse and then expanded to descendants. UserID 1 with no house
                    // gets no CTE at all. That is why the filter that names cte must only be added
                    // under the same condition.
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
                // The header declares @HouseID and @UserID with their values inlined, so the CTE
                // text placed after it can refer to them. The leading semicolon of ";with" ends
                // the preceding Set statement. IsUsing 1 shows as enabled and any other value,
                // NULL included, shows as disabled. MeterIDPlus appends the primary meter's number
                // when the A1 self-join finds one with a non-empty MeterID, for example "W-7
                // (主表:W-1)". Otherwise it is just A.MeterID.
                SQLCount = @"Declare @HouseID varchar(200) 
Set @HouseID='" + HouseID.ToString() + @"' 
Declare @UserID BigInt 
Set @UserID=" + UserID + @" 
" + sb.ToString() + @"select count(0) from ( Select ROW_NUMBER() OVER(ORDER BY a.ID) AS RowID,A.*,Case 
When A.IsUsing=1 Then '启用' 
When A.IsUsing=0 Then '停用' 
Else '停用' End As IsUsingName , 
B.ChargeName,B.Price,D.HouseName,BB.ParamValueName As MeterTypeName,A1.MeterID PrimaryMeterName ,case when len(isnull(A1.MeterID,''))>0 then A.MeterID+' (主表:'+A1.MeterID+')' else A.MeterID   end  MeterIDPlus 
from Wygl_Equip_HouseMeter A WITH(NOLOCK) 
inner Join CRM_HouseInfo D WITH(NOLOCK) On A.HouseID=D.ID 
Left Join System_ParamValue BB WITH(NOLOCK) On BB.ParamTypeID=30350001 And A.MeterTypeID=BB.ParamValue 
Left Join Wygl_Charge_ChargeStandard B WITH(NOLOCK) On A.ChargeID=B.ID 
Left Join Wygl_Equip_HouseMeter A1 WITH(NOLOCK) On A.PrimaryMeterID=A1.ID  
Where 1=1 
";
                // The select text repeats the count text's joins and only adds d.OrderStr for the
                // final sort. ROW_NUMBER is ordered by a.ID, so the page boundaries follow meter
                // ID. Rows within a page are then shown in house OrderStr, MeterTypeID, OrderID
                // order.
                SQLSel = @"Declare @HouseID varchar(200) 
Set @HouseID='" + HouseID.ToString() + @"' 
Declare @UserID BigInt 
Set @UserID=" + UserID + @" 
" + sb.ToString() + @"select * from ( Select ROW_NUMBER() OVER(ORDER BY a.ID) AS RowID,A.*,Case 
When A.IsUsing=1 Then '启用' 
When A.IsUsing=0 Then '停用' 
Else '停用' End As IsUsingName , 
B.ChargeName,B.Price,D.HouseName,BB.ParamValueName As MeterTypeName,A1.MeterID PrimaryMeterName ,case when len(isnull(A1.MeterID,''))>0 then A.MeterID+' (主表:'+A1.MeterID+')' else A.MeterID   end  MeterIDPlus,d.OrderStr  
from Wygl_Equip_HouseMeter A WITH(NOLOCK) 
inner Join CRM_HouseInfo D WITH(NOLOCK) On A.HouseID=D.ID 
Left Join System_ParamValue BB WITH(NOLOCK) On BB.ParamTypeID=30350001 And A.MeterTypeID=BB.ParamValue 
Left Join Wygl_Charge_ChargeStandard B WITH(NOLOCK) On A.ChargeID=B.ID 
Left Join Wygl_Equip_HouseMeter A1 WITH(NOLOCK) On A.PrimaryMeterID=A1.ID  
Where 1=1 
";
                // This repeats the CTE-building condition on the normalised HouseID, so the clause
                // that names cte is added exactly when cte exists in the header.
                if (HouseID > 0 || UserID != 1)
                {
                    SQLSel += "and d.ID in(select ID from cte) ";
                    SQLSel += "\r\n";
                    SQLCount += "and d.ID in(select ID from cte) ";
                    SQLCount += "\r\n";
                }
                // Rows with RefMeterID set are hidden. Bulk add creates such rows as the "_2" and
                // "_3" copies for second and third charge standards, with RefMeterID pointing at
                // the parent meter.
                SQLSel += " AND ISNULL(A.RefMeterID,0)=0 \r\n ";
                SQLCount += " AND ISNULL(A.RefMeterID,0)=0 \r\n ";
				// strWhere is appended verbatim inside the derived table, after the RefMeterID
				// clause. It must therefore begin with AND and may use the aliases A, B, D, BB and
				// A1.
				if(strWhere!=null && !strWhere.Equals(""))
				{
					SQLSel += strWhere;
					SQLCount += strWhere;
				}
				// Closing the derived table lets the count run over the same filtered set as the
				// page, before any RowID range is applied.
				SQLCount += " ) t ";
				// The RowID range is applied outside the derived table, so paging happens after
				// every filter.
				SQLSel += ") t where t.RowID BETWEEN "+START+" AND "+ END+" Order By OrderStr,MeterTypeID,OrderID";
				// The count query runs first. If it throws, the page query is never run and the
				// catch reports Count 0.
				DataSource.Query(SQLCount,null,dt);
				Count = PublicFuction.CNullToInt(dt.Rows[0][0]);
				// The page is fetched only after the count succeeded, and it goes into a separate
				// table from the count.
				DataSource.Query(SQLSel,null,dt1);
				return dt1;
			}
			catch
			{
				// Count must be assigned on every path because it is an out parameter. Any failure
				// is therefore reported as zero rows.
				Count = 0;
				return dt1;
			}
		}
        //Grid列表
        public DataTable queryHouseMeter(string strWhere, int HouseID)
        {
            // Passing MeterID 0 keeps the house/operator restriction in place for this overload.
            return queryHouseMeter(strWhere, HouseID, 0);
        }
        /// <summary>
        /// This overload is unpaged and returns every matching row in one table. MeterID only acts
        /// as a switch: a nonzero value drops the CTE join and so the house/operator scope. It
        /// never filters on a meter itself.
        /// </summary>
        public DataTable queryHouseMeter(string strWhere, int HouseID, long MeterID)
        {
            DataTable dt = new DataTable();
            try
            {
                StringBuilder sb = new StringBuilder();
                string SQLSel = string.Empty;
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
                // The header is built the same way as in the paged query. When MeterID is nonzero
                // the CTE is still declared but nothing joins it.
                SQLSel = @"Declare @HouseID varchar(200) 
Set @HouseID='" + HouseID.ToString() + @"' 
Declare @UserID BigInt 
Set @UserID=" + UserID + @" 
" + sb.ToString() + @"Select A.*,Case 
When A.IsUsing=1 Then '启用' 
When A.IsUsing=0 Then '停用' 
Else '停用' End As IsUsingName , 
B.ChargeName,B.Price,D.HouseName,BB.ParamValueName As MeterTypeName,A1.MeterID PrimaryMeterName ,case when len(isnull(A1.MeterID,''))>0 then A.MeterID+' (主表:'+A1.MeterID+')' else A.MeterID   end  MeterIDPlus 
from Wygl_Equip_HouseMeter A WITH(NOLOCK) 
inner Join CRM_HouseInfo D WITH(NOLOCK) On A.HouseID=D.ID 
";
                // With MeterID 0 the scope is enforced by an inner join on cte. Without it, only
                // the A and D joins and strWhere restrict the rows.
                if (MeterID == 0)
                {
                    if (HouseID > 0 || UserID != 1)
                    {
                        // The inner join must come before the remaining joins and the WHERE text
                        // appended next, because JOIN clauses cannot follow WHERE.
                        SQLSel += "inner join cte cc on cc.ID=a.HouseID ";
                        SQLSel += "\r\n";
                    }
                }
                SQLSel += @"Left Join System_ParamValue BB WITH(NOLOCK) On BB.ParamTypeID=30350001 And A.MeterTypeID=BB.ParamValue 
Left Join Wygl_Charge_ChargeStandard B WITH(NOLOCK) On A.ChargeID=B.ID 
Left Join Wygl_Equip_HouseMeter A1 WITH(NOLOCK) On A.PrimaryMeterID=A1.ID  
Where 1=1 
";
                // As in the paged query, sub-meters with RefMeterID set are left out before the
                // caller's strWhere is added.
                SQLSel += " AND ISNULL(A.RefMeterID,0)=0 \r\n";
                if (strWhere != null && !strWhere.Equals(""))
                {
                    SQLSel += strWhere;
                }
                // Sorts by the house's OrderStr first, so meters are grouped by house, then by
                // meter type and OrderID.
                SQLSel += " Order By D.OrderStr,A.MeterTypeID,A.OrderID";
                DataSource.Query(SQLSel, null, dt);
                return dt;
            }
            catch
            {
                return dt;
            }
        }
		//查询房屋信息
		public DataTable QueryHouseInfo(string strWhere,int HouseID)
		{
            // Returns houses, not meters, in the same scope as the meter queries, plus IsRoomName,
            // which is '是' when a Crm_RoomInfo row exists for the house. A house with several room
            // rows appears once per room row.
            DataTable dt = new DataTable();
            try
            {
                StringBuilder sb = new StringBuilder();
                string SQLSel = string.Empty;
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
                // The header and CTE work as in the meter queries. Here the leading spaces are
                // part of the text, and the clause that uses cte is added after the room-status
                // filter.
                SQLSel = @" Declare @HouseID varchar(200) 
 Set @HouseID='" + HouseID.ToString() + @"' 
 Declare @UserID BigInt 
 Set @UserID=" + UserID + @" 
 " + sb.ToString() + @" Select A.*,Case When B.ID Is Not Null Then '是' Else '否' End As IsRoomName 
 From Crm_HouseInfo A with(nolock) 
 Left Join Crm_RoomInfo B with(nolock) On A.ID=B.HouseID 
 Where 1=1 ";
                // Keeps houses whose room status has '0' as its sixth character, and houses with
                // no room row at all. The IS NULL branch is needed because the left join leaves
                // B.roomstatus NULL for those.
                SQLSel += @" And (substring(B.roomstatus,6,1) = 0 OR B.ID is Null) 
";
                // The scope filter on A.ID is added only when the CTE was built, for the same
                // reason as in the meter queries.
                if (HouseID > 0 || UserID != 1)
                {
                    SQLSel += "and A.ID in(select ID from cte) ";
                    SQLSel += "\r\n";
                }
                if (strWhere != null && !strWhere.Equals(""))
                {
                    SQLSel += strWhere;
                }
                // Ordered by the house's OrderID only. strWhere comes before it, so it must not
                // contain an ORDER BY of its own.
                SQLSel += " Order By A.OrderID";
                DataSource.Query(SQLSel, null, dt);
                return dt;
            }
            catch
            {
                return dt;
            }
		}
        
		//验证仪表
		public bool testMeterID(string MeterID,string OldID)
		{
			// Returns true when another meter already uses MeterID. OldID is a comma list of row
			// IDs to leave out, such as the meter being edited. Any exception also returns true,
			// so update treats a failed check as a duplicate and returns -24.
			try
			{
				// Counts over the whole table. Only the clauses below narrow the count.
				string SQL = " Select Count(ID) From Wygl_Equip_HouseMeter WITH(NOLOCK) ";
				if(MeterID!=null && !MeterID.Equals(""))
				{
					// The trimmed MeterID goes through CStrToSqlStr and is quoted as the single
					// member of the In list, so this is an exact match.
					SQL += " Where MeterID In ('"+PublicFuction.CStrToSqlStr(MeterID.Trim())+"') ";
				}
				// Excluded IDs are added as "And ID Not In (...)" and rely on the Where clause
				// from the MeterID branch.
				if (OldID!=null && !OldID.Equals(""))
				{
					StringBuilder oldIdList = new StringBuilder();
					// Each piece is trimmed and converted with CNullToInt64 before it is joined,
					// so " 12, 7" becomes "12,7" in the Not In list.
					foreach (string oldId in OldID.Trim().Split(','))
					{
						if (oldIdList.Length > 0)
							oldIdList.Append(",");
						oldIdList.Append(PublicFuction.CNullToInt64(oldId.Trim()));
					}
					SQL += " And ID Not In ("+oldIdList.ToString()+") ";
				}
				// A COUNT query returns one row, so reading Rows[0][0] below does not depend on
				// matches existing.
				DataTable dt = new DataTable();
				DataSource.Query(SQL,null,dt);
				// A count above zero means at least one other row holds the same MeterID.
				if(PublicFuction.CNullToInt(dt.Rows[0][0])>0)
				{
					return true;
				}
				return false;
			}
			catch
			{
				// A failure is reported as "exists", which makes callers refuse the change rather
				// than go ahead.
				return true;
			}
		}
        /// <summary>
        /// 获取选中的数据记录
        /// </summary>
        /// <param name="IdList"></param>
        /// <returns></returns>
        public DataTable GetHouseMeterByIdList(string[] IdList,int HouseID)
        {
            DataTable dt = new DataTable();
            // A null or empty array skips the query and returns a DataTable with no columns and no
            // rows.
            if (IdList != null && IdList.Length > 0)
            {
                string idlist = "";
                foreach (string id in IdList)
                {
                    // Each id is converted to Int64 before it is concatenated, so the IN list
                    // holds only numbers. For example, ["5","9"] builds "5,9,".
                    idlist += PublicFuction.CNullToInt64(id) + ",";
                }
                // The trailing comma is removed, turning "5,9," into "5,9".
                if (idlist.Length > 0)
                    idlist = idlist.Remove(idlist.Length - 1);
                string wherestr = " AND A.ID IN ("+idlist+")";
                // Goes through the unpaged query, so the rows are still limited by HouseID or
                // operator scope and sub-meters stay hidden, even when their IDs are listed.
                dt = queryHouseMeter(wherestr, HouseID);
            }
            return dt;
        }
		//添加仪表
        //divide 分割符
        public int add(string HouseID, string MeterXmlTable, int MenuType)
        {
            // MenuType is later inlined as a number into the INSERT and also decides whether
            // charge-standard rows are created. Only the value 1 skips them.
            MenuType = PublicFuction.CNullToInt(MenuType);
            // #HouseInfoTemp lists the target houses. #HouseMeterTemp holds one row per accepted
            // XML Item, and its CID is the item's index, used both to number meters and to find
            // each item's second and third standards. The identity OrderID in #HouseMeterTemp2
            // gives the generated meters consecutive OrderIDs in insertion order.
            string SQL =
                @" Create Table #HouseInfoTemp( 
	HouseID bigint 
 )
 Create Table #HouseMeterTemp( 
	CID int,
	ChargeID2	bigint		,	ChargeID3	bigint		,	--第二、第三收费标准
 	MeterID		varchar(100)	,	--表号 
	--HouseID		bigint		,	--房间编号
	MeterTypeID	varchar(20)	,	--表类型，数据字典中匹配，水表、电表、气表、油表等 
	ChargeID	bigint		,	--费用编号，对应Wygl_Charge_ChargeStandard表中的ID
	InstallDate	datetime	,	--安装日期
	Specification	varchar(100)	,	--规格
	Position	varchar(100)	,	--位置
	Dynameter	decimal(18,2)	,	--倍率 
	BaseDegree	decimal(18,2)	,	--表底数
	MaxDegree	decimal(18,2)	,	--回程，最大读数
	MeterKindID	tinyint default 1,	--表性质，如1-分表、2-总表、3-公摊表,4-电力负荷表
	IsUsing		tinyint		,	--是否在使用 1-使用状态 0-未使用
	Remark		varchar(250)	--备注	
) 
 Create Table #HouseMeterTemp2( 
 	MeterID		varchar(100)	,	--表号 
 	HouseID		bigint		,	--房间编号
	MeterTypeID	varchar(20)	,	--表类型，数据字典中匹配，水表、电表、气表、油表等 
	ChargeID	bigint		,	--费用编号，对应Wygl_Charge_ChargeStandard表中的ID
	InstallDate	datetime	,	--安装日期
	Specification	varchar(100)	,	--规格
	Position	varchar(100)	,	--位置
	Dynameter	decimal(18,2)	,	--倍率 
	BaseDegree	decimal(18,2)	,	--表底数
	MaxDegree	decimal(18,2)	,	--回程，最大读数
	MeterKindID	tinyint default 1,	--表性质，如1-分表、2-总表、3-公摊表，4-电力负荷表
	IsUsing		tinyint		,	--是否在使用 1-使用状态 0-未使用
	Remark		varchar(250),	--备注	
	OrderID     int identity(1,1) 
) 
";
            //插入房间ID
            string[] HouseIDList = HouseID.Split(',');
            // inTemp collects the current batch of IDs and inHouse accumulates one INSERT
            // statement per batch.
            string inTemp = "";
            string inHouse = "";
            try
            {
                // IDs go into IN lists of at most 100 positions. With 250 entries, batches are
                // flushed at i=99, i=199 and i=249, giving 100, 100 and 50. Skipped entries still
                // use up a position in their batch.
                for (int i = 0; i < HouseIDList.Length; i++)
                {
                    // Empty or non-positive entries are left out. Positive IDs not found in
                    // Crm_HouseInfo are dropped by the INSERT…SELECT itself.
                    if (HouseIDList[i] != "" && PublicFuction.CStrToInt(HouseIDList[i]) > 0)
                    {
                        inTemp = inTemp + HouseIDList[i] + ",";
                    }
                    // Checked before the end-of-list branch, so when the last index also ends a
                    // batch it is flushed only once.
                    if (i % 100 == 99)
                    {
                        inTemp = inTemp.Substring(0, inTemp.Length - 1);
                        inHouse = inHouse + "Insert Into #HouseInfoTemp (HouseID) Select ID From Crm_HouseInfo WITH(NOLOCK) Where ID IN (" + inTemp + ") \n";
                        inTemp = "";
                    }
                    else if (i == HouseIDList.Length - 1)
                    {
                        // If a batch collected no valid ID, inTemp is empty and this Substring
                        // throws. The catch then returns -21 and nothing is run.
                        inTemp = inTemp.Substring(0, inTemp.Length - 1);
                        inHouse = inHouse + "Insert Into #HouseInfoTemp (HouseID) Select ID From Crm_HouseInfo WITH(NOLOCK) Where ID IN (" + inTemp + ") \n";
                    }
                }
            }
            catch
            {
                // -21 marks a failure while building the house list, before any SQL has been
                // executed.
                return -21;
            }
            //插入所有套房间里的表
            SQL = SQL + inHouse;

            //插入待添加的仪表
            string MeterTypeID = "";
            // Price2 and Price3 are reassigned for every item, so each row in #HouseMeterTemp
            // carries its own second and third standard IDs.
            int Price2 = 0;
            int Price3 = 0;
            // Each item keeps its own second and third standards; the sub-meter loops run when any item has one.
            bool AnyPrice2 = false, AnyPrice3 = false;
            // Any exception in this block, such as malformed XML or a missing MeterID, MeterTypeID
            // or ChargeID node, aborts the whole call with -22.
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, external DTDs and entities are not fetched while the XML is
                // loaded.
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(MeterXmlTable);
                // Every Item element in the document is processed, whatever its depth.
                XmlNodeList xmlItem = xmlDoc.GetElementsByTagName("Item");
                string MeterAdd = "";
                // i becomes each item's CID, so the CID values of the template items are 0, 1, 2
                // and so on, in document order.
                for (int i = 0; i < xmlItem.Count; i++)
                {
                    // Flag records whether the item passed the required checks. A failing item is
                    // silently left out, while the other items still go through.
                    bool Flag = true;
                    // The column list fixes the order in which the values below must be appended:
                    // CID, MeterID, type, the three charge IDs, date, the text and number fields,
                    // then kind, IsUsing and Remark.
                    string MeterInsert = "Insert Into #HouseMeterTemp(CID,MeterID,MeterTypeID,ChargeID,ChargeID2,ChargeID3,InstallDate,Specification,Position,Dynameter,BaseDegree,MaxDegree,MeterKindID,IsUsing,Remark)values(" + i.ToString() + ",";
                    // MeterID may hold the placeholders {房间编号}, {仪表类型} and {0}. The batch SQL
                    // replaces them per house and gives {0} a running number.
                    string MeterID = xmlItem[i].SelectSingleNode("MeterID").InnerText;
                    //表号
                    if (Flag && MeterID.Length > 0)
                    {
                        // The meter number is quoted after CStrToSqlStr. An empty value clears
                        // Flag instead of being appended.
                        MeterInsert = MeterInsert + "'" + PublicFuction.CStrToSqlStr(MeterID) + "',";
                    }
                    else
                    {
                        Flag = false;
                    }
                    //表类型ID
                    MeterTypeID = xmlItem[i].SelectSingleNode("MeterTypeID//@CID").InnerText;
                    // The meter type is read from the CID attribute of a MeterTypeID descendant
                    // and must convert to a positive integer. It is stored quoted because the
                    // column is varchar.
                    if (Flag && PublicFuction.CStrToInt(MeterTypeID) > 0)
                    {
                        MeterInsert = MeterInsert + "'" + PublicFuction.CStrToSqlStr(MeterTypeID) + "',";
                    }
                    else
                    {
                        Flag = false;
                    }
                    //收费标准ID
                    string strChargeID = xmlItem[i].SelectSingleNode("ChargeID//@CID").InnerText;
                    // Missing or unreadable ChargeID2 or ChargeID3 nodes fall back to 0, which
                    // means no sub-meter for that standard.
                    try
                    {
                        Price2 = PublicFuction.CNullToInt(xmlItem[i].SelectSingleNode("ChargeID2").InnerText);
                    }
                    catch
                    {
                        Price2 = 0;
                    }
                    try
                    {
                        Price3 = PublicFuction.CNullToInt(xmlItem[i].SelectSingleNode("ChargeID3").InnerText);
                    }
                    catch
                    {
                        Price3 = 0;
                    }
                    // These flags decide whether the sub-meter loops are added to the batch at
                    // all. They are raised even by items that are later dropped.
                    AnyPrice2 = AnyPrice2 || Price2 > 0;
                    AnyPrice3 = AnyPrice3 || Price3 > 0;
                    // The main charge ID must be 0 or more. For example, "12" with Price2 5 and
                    // Price3 0 appends "12,5,0,".
                    if (Flag && PublicFuction.CStrToInt(strChargeID) >= 0)
                    {
                        MeterInsert = MeterInsert + PublicFuction.CNullToInt64(strChargeID).ToString() + "," + Price2 + "," + Price3 + ",";
                    }
                    else
                    {
                        Flag = false;
                    }
                    //安装日期
                    try
                    {
                        // A missing node or an unparsable date ends up in the catch and stores
                        // NULL. An empty string stores NULL as well.
                        string InstallDate = xmlItem[i].SelectSingleNode("InstallDate").InnerText;
                        if (!InstallDate.Equals(""))
                        {
                            // The date is written in the current culture's short date format and
                            // quoted, so SQL Server parses that text.
                            MeterInsert = MeterInsert + "'" + PublicFuction.CStrToDate(InstallDate).ToShortDateString() + "',";
                        }
                        else
                        {
                            MeterInsert += "NULL,";
                        }
                    }
                    catch
                    {
                        MeterInsert += "NULL,";
                    }
                    //规格
                    try
                    {
                        // Newlines become <BR/> before truncation, so the 100-character cap
                        // matching varchar(100) counts the tag text too.
                        string Specification = xmlItem[i].SelectSingleNode("Specification").InnerText.Replace("\n", "<BR/>");
                        // Only values longer than 100 characters are cut. Shorter ones pass
                        // unchanged.
                        Specification = Specification.Length > 100 ? Specification.Substring(0, 100) : Specification;
                        MeterInsert = MeterInsert + "'" + PublicFuction.CStrToSqlStr(Specification) + "',";
                    }
                    catch
                    {
                        MeterInsert += "NULL,";
                    }
                    //位置
                    try
                    {
                        string Position = xmlItem[i].SelectSingleNode("Position").InnerText.Replace("\n", "<BR/>");
                        Position = Position.Length > 100 ? Position.Substring(0, 100) : Position;
                        MeterInsert = MeterInsert + "'" + PublicFuction.CStrToSqlStr(Position) + "',";
                    }
                    catch
                    {
                        MeterInsert += "NULL,";
                    }
                    //倍率
                    try
                    {
                        string Dynameter = xmlItem[i].SelectSingleNode("Dynameter").InnerText;
                        // Dynameter, BaseDegree and MaxDegree are inlined unquoted after
                        // CStrToDec. A missing node stores NULL.
                        MeterInsert = MeterInsert + " " + PublicFuction.CStrToDec(Dynameter).ToString() + ",";
                    }
                    catch
                    {
                        MeterInsert += "NULL,";
                    }
                    //表底数
                    try
                    {
                        string BaseDegree = xmlItem[i].SelectSingleNode("BaseDegree").InnerText;
                        MeterInsert = MeterInsert + " " + PublicFuction.CStrToDec(BaseDegree).ToString() + ",";
                    }
                    catch
                    {
                        MeterInsert += "NULL,";
                    }
                    //回程
                    try
                    {
                        string MaxDegree = xmlItem[i].SelectSingleNode("MaxDegree").InnerText;
                        MeterInsert = MeterInsert + " " + PublicFuction.CStrToDec(MaxDegree).ToString() + ",";
                    }
                    catch
                    {
                        MeterInsert += "NULL,";
                    }
                    //表类型：1-分表，2-总表，3-公摊表，4-电力负荷表
                    try
                    {
                        // Kind comes from the CID attribute, like the type and charge fields.
                        string MeterKindID = xmlItem[i].SelectSingleNode("MeterKindID//@CID").InnerText;
                        // Only "1" to "4" are kept as given. Any other value, or a missing node,
                        // stores 1.
                        switch (MeterKindID)
                        {
                            case "1":
                                MeterInsert += "1,";
                                break;
                            case "2":
                                MeterInsert += "2,";
                                break;
                            case "3":
                                MeterInsert += "3,";
                                break;
                            case "4":
                                MeterInsert += "4,";
                                break;
                            default:
                                MeterInsert += "1,";
                                break;
                        }
                    }
                    catch
                    {
                        MeterInsert += "1,";
                    }
                    //是否在用：0-停用，1-在用
                    try
                    {
                        // Only "0" stores 0. Any other value, or a missing node, stores 1.
                        string IsUsing = xmlItem[i].SelectSingleNode("IsUsing//@CID").InnerText;
                        switch (IsUsing)
                        {
                            case "0":
                                MeterInsert += "0,";
                                break;
                            default:
                                MeterInsert += "1,";
                                break;
                        }
                    }
                    catch
                    {
                        MeterInsert += "1,";
                    }
                    //备注
                    try
                    {
                        string Remark = xmlItem[i].SelectSingleNode("Remark").InnerText.Replace("\n", "<BR/>");
                        Remark = Remark.Length > 250 ? Remark.Substring(0, 250) : Remark;
                        // Both branches close the VALUES tuple and end the line, so every kept
                        // item forms one complete INSERT.
                        MeterInsert = MeterInsert + "'" + PublicFuction.CStrToSqlStr(Remark) + "') \n";
                    }
                    catch
                    {
                        MeterInsert += "NULL) \n";
                    }

                    // Only items that passed every required check reach the batch. An XML with no
                    // valid items produces no template rows, and so no meters.
                    if (Flag)
                    {
                        MeterAdd += MeterInsert;
                    }
                }
                // The item inserts follow the house inserts, so both temp tables are filled before
                // the numbering SQL runs.
                SQL = SQL + MeterAdd;
            }
            catch
            {
                // -22 covers XML loading and any required node that is missing.
                return -22;
            }

            //插入收费标准对象
            string renewMeter = "";
            // The block walks new meter IDs from @MaxID+1 to @Count1, the highest ID this call
            // inserted. For each meter it finds its item's ChargeID2 through #HouseMeter by
            // MeterID and #HouseMeterTemp by CID. When that value is positive, it inserts a copy
            // named MeterID+'_2' with RefMeterID set to the parent, and runs
            // Equip_Calc_UpdateHouseEquipStandardDetail for the copy. It then stores SubMeterID1
            // and ChargeID2 on the parent.
            if (AnyPrice2)
            {
                // @Count1 is read before any copy is inserted. With new meters 101–103, the loop
                // visits exactly 101, 102 and 103, and the "_2" rows with higher IDs are never
                // revisited. Gaps in IDs give a NULL @SubChargeID, which is skipped.
                renewMeter = @"
        set @Index1=@MaxID
        select @Count1=Max(ID) from Wygl_Equip_HouseMeter where ID>@MaxID
        while(@Index1<@Count1)
        begin
            set @Index1=@Index1+1
            --每块表取它那一项的第2收费标准
            set @SubChargeID=(select top 1 t.ChargeID2 from Wygl_Equip_HouseMeter m, #HouseMeter h, #HouseMeterTemp t where m.ID=@Index1 and h.MeterID=m.MeterID and t.CID=h.CID)
            if @SubChargeID>0
            begin
            INSERT INTO dbo.Wygl_Equip_HouseMeter(MeterID,HouseID,MeterTypeID,ChargeID,InstallDate,Specification,Position,Dynameter,BaseDegree,MaxDegree,MeterKindID,IsUsing,
		    Remark,OrderID,MeterName,LineName,HouseholdsNumber,LicenseNumber,MenuType,RefMeterID)
		    SELECT MeterID+'_2',HouseID,MeterTypeID,@SubChargeID,InstallDate,Specification,Position,Dynameter,BaseDegree,MaxDegree,MeterKindID,IsUsing,
		    Remark,OrderID,MeterName,LineName,HouseholdsNumber,LicenseNumber,MenuType,ID
		    FROM Wygl_Equip_HouseMeter WHERE ID=@Index1
		
		    SELECT @NewMeterID = SCOPE_IDENTITY()
		
		    --更新仪表收费标准房间对象
		    EXEC Equip_Calc_UpdateHouseEquipStandardDetail @MeterID=@NewMeterID,@ChargeID=@SubChargeID	
		
		    UPDATE Wygl_Equip_HouseMeter SET SubMeterID1=@NewMeterID,ChargeID2=@SubChargeID WHERE ID=@Index1
            end
        end
        ";
            }

            // The third-standard block is built only when some item carried a positive ChargeID3.
            string renewMeter2 = "";
            // Without any ChargeID3 this block is empty, so the batch runs only the first loop.
            if (AnyPrice3)
            {
                // @Count1 is not recomputed here. The loop therefore stops at the last original
                // meter and does not visit the "_2" copies. "_3" copies hang off the original
                // meters only, and their IDs go into SubMeterID2 and ChargeID3.
                renewMeter2 = @"
        set @Index1=@MaxID
        while(@Index1<@Count1)
        begin
            set @Index1=@Index1+1
            --每块表取它那一项的第3收费标准
            set @SubChargeID=(select top 1 t.ChargeID3 from Wygl_Equip_HouseMeter m, #HouseMeter h, #HouseMeterTemp t where m.ID=@Index1 and h.MeterID=m.MeterID and t.CID=h.CID)
            if @SubChargeID>0
            begin
            INSERT INTO dbo.Wygl_Equip_HouseMeter(MeterID,HouseID,MeterTypeID,ChargeID,InstallDate,Specification,Position,Dynameter,BaseDegree,MaxDegree,MeterKindID,IsUsing,
		    Remark,OrderID,MeterName,LineName,HouseholdsNumber,LicenseNumber,MenuType,RefMeterID)
		    SELECT MeterID+'_3',HouseID,MeterTypeID,@SubChargeID,InstallDate,Specification,Position,Dynameter,BaseDegree,MaxDegree,MeterKindID,IsUsing,
		    Remark,OrderID,MeterName,LineName,HouseholdsNumber,LicenseNumber,MenuType,ID
		    FROM Wygl_Equip_HouseMeter WHERE ID=@Index1
		
		    SELECT @NewMeterID = SCOPE_IDENTITY()
		
		    --更新仪表收费标准房间对象
		    EXEC Equip_Calc_UpdateHouseEquipStandardDetail @MeterID=@NewMeterID,@ChargeID=@SubChargeID	
		
		    UPDATE Wygl_Equip_HouseMeter SET SubMeterID2=@NewMeterID,ChargeID3=@SubChargeID WHERE ID=@Index1
            end
        end";
            }
            //获取最大序号
            string OrderID = GetMaxOrderIDByMeterType(MeterTypeID);


            // @MaxID marks the last existing row, and everything above it is treated as created by
            // this batch. #HouseMeter cross-joins every house with every template row. The prefix
            // is HouseID+'-', then {房间编号} is replaced by the house's ResID and {仪表类型} by the type.
            // #HouseMeter2 takes the largest numeric suffix among existing meters that start with
            // the prefix (the MeterID without '{0}') and whose suffix begins with 1–9. {0} then
            // becomes that maximum (or 0) plus CID plus 1. With an existing suffix of 3 and CID 1,
            // the result ends in 5.
            SQL =
                SQL +
                 @" Declare @MeterAddCount Int,@MaxID BigInt 
 Select @MaxID=Isnull(Max(ID),0) From Wygl_Equip_HouseMeter 
 --生成将要添加的仪表 
 Select C.CID, 
 convert(varchar(20),a.HouseID)+'-'+Replace(Replace(C.MeterID,'{房间编号}',B.ResID),'{仪表类型}',C.MeterTypeID) 
 As MeterID, 
 A.HouseID,C.MeterTypeID,C.ChargeID,C.InstallDate, 
 C.Specification,C.Position,C.Dynameter,C.BaseDegree,C.MaxDegree, 
	C.MeterKindID,C.IsUsing,C.Remark ,Convert(varchar(20),'') As MeterCount 
 Into #HouseMeter 
 From #HouseInfoTemp A  
 Left Join Crm_HouseInfo B WITH(NOLOCK) On A.HouseID=B.ID  
 Left Join #HouseMeterTemp C WITH(NOLOCK) On 1=1 
 --更新自增量编号 
 Select A.MeterID,
 --B.MeterID As B,
 --substring(Replace(B.MeterID,Replace(A.MeterID,'{0}',''),''),1,1) As MaxMeterID 
 Max(Convert(bigint,Replace(B.MeterID,Replace(A.MeterID,'{0}',''),''))) As MaxMeterID  
 Into #HouseMeter2  
  From #HouseMeter A 
 Left Join Wygl_Equip_HouseMeter B WITH(NOLOCK) On B.MeterID like Replace(A.MeterID,'{0}','')+'%'
 and ISNUMERIC(Replace(B.MeterID,Replace(A.MeterID,'{0}',''),''))=1 
 and Replace(B.MeterID,Replace(A.MeterID,'{0}',''),'')<>B.MeterID 
 Where substring(Replace(B.MeterID,Replace(A.MeterID,'{0}',''),''),1,1)>'0' 
 And substring(Replace(B.MeterID,Replace(A.MeterID,'{0}',''),''),1,1)<='9' 
 Group By A.MeterID 
 Update  #HouseMeter 
 Set MeterCount=Convert(bigint,IsNull(B.MaxMeterID,1))+A.CID , 
 MeterID=Replace(A.MeterID,'{0}',Convert(varchar(10),Convert(bigint,IsNull(B.MaxMeterID,0))+A.CID+1)) 
 
 From #HouseMeter A  
 Left Join #HouseMeter2 B  
  On A.MeterID=B.MeterID 
 --Where A.MeterID<>'{0}' 
 Insert Into #HouseMeterTemp2(  
 MeterID,HouseID,MeterTypeID,ChargeID,InstallDate, 
 Specification,Position,Dynameter,BaseDegree,MaxDegree, 
	MeterKindID,IsUsing,Remark )  
 Select MeterID,HouseID,MeterTypeID,ChargeID,InstallDate, 
 Specification,Position,Dynameter,BaseDegree,MaxDegree, 
 MeterKindID,IsUsing,Remark From #HouseMeter 
 Insert Into Wygl_Equip_HouseMeter(  
 MeterID,HouseID,MeterTypeID,ChargeID,InstallDate, 
 Specification,Position,Dynameter,BaseDegree,MaxDegree, 
	MeterKindID,IsUsing,Remark,OrderID,MenuType )  
 Select MeterID,HouseID,MeterTypeID,ChargeID,InstallDate, 
 Specification,Position,Dynameter,BaseDegree,MaxDegree, 
 MeterKindID,IsUsing,Remark ,OrderID," + MenuType + @" From #HouseMeterTemp2 
 update Wygl_Equip_HouseMeter set " +
@" OrderID =OrderID+5 where  ID>@MaxID 
 declare @nMeterID int  
 select @nMeterID=ID from Wygl_Equip_HouseMeter where ID>@MaxID 
 Declare @MaxHouseChargeID bigint 
 Select @MaxHouseChargeID=IsNull(Max(ID),0) From Wygl_Equip_HouseChargeStandard
";
            // Only MenuType values other than 1 create a Wygl_Equip_HouseChargeStandard row for
            // each new meter. Its BeginDate is the install date, or the current date when none was
            // given.
            if (MenuType != 1)
            {
                // These rows are created before the sub-meter loops run, so they cover only the
                // main meters. The sub-meters' standards come from the detail procedure called
                // inside the loops.
                SQL = SQL +
                    " Insert Into Wygl_Equip_HouseChargeStandard (MeterID,HouseID,ChargeID,BeginDate)  \n" +
                    "	Select ID,HouseID,ChargeID,IsNull(InstallDate,getDate()) From  Wygl_Equip_HouseMeter WITH(NOLOCK) Where ID>@MaxID \n";
            }
            // The payer step only looks at charge standards above @MaxHouseChargeID, that is,
            // those created just above. The renter from a RentMaster row with IsCeased 1 wins with
            // type '2', otherwise the sales customer with TenementStatus '1' is used with type
            // '1', and Rate is always 1. Rows without a sales customer are skipped. The DECLAREs
            // must come before the loops. The temp tables are dropped only after the loops have
            // read them. The final count leaves out "_2" and "_3" rows, so 3 houses × 2 items
            // returns 6.
            SQL = SQL + @" Insert Into Wygl_Equip_HouseChargeStandardCustomer (HouseChargeID,CustomerID,Rate,PaidCustomerType) 
	 Select A.ID,Case  
	  When C.RentCustomerID Is Not Null Then C.RentCustomerID 
	  When B.CustomerID IS NOT NULL Then B.CustomerID 
	  End As CustomerID ,1 As Rate, Case  
	  When C.RentCustomerID Is Not Null Then '2' 
	  When B.CustomerID IS NOT NULL Then '1' 
	  End As PaidCustomerType 
	 From Wygl_Equip_HouseChargeStandard A WITH(NOLOCK) 
	  Left Join Wygl_Tenement_Sales B WITH(NOLOCK) On A.HouseID=B.HouseID And B.TenementStatus IN ('1') 
	  Left Join Wygl_Tenement_RentMaster C WITH(NOLOCK) On A.HouseID=C.HouseID And C.IsCeased IN (1) 
	 Where A.ID>@MaxHouseChargeID And B.CustomerID Is Not Null 
 DECLARE @NewMeterID BIGINT,@SubChargeID BIGINT 
 declare @Count1 bigint 
 declare @Index1 bigint 
 select @Count1=Max(ID) from Wygl_Equip_HouseMeter where ID>@MaxID 
" + renewMeter + @" 
" + renewMeter2 + @" 
 Drop Table #HouseMeter 
 Drop Table #HouseInfoTemp 
 Drop Table #HouseMeterTemp 
 Drop Table #HouseMeter2 
 Drop Table #HouseMeterTemp2 
 Select IsNull(Count(*),0) From Wygl_Equip_HouseMeter WITH(NOLOCK) Where ID>@MaxID and right(MeterID,2)<>'_2' and right(MeterID,2)<>'_3'
";
            // The whole batch runs as one Query call, and its only result set is the final count.
            try
            {
                DataTable dt = new DataTable();
                DataSource.Query(SQL, null, dt);
                // The returned count can be 0 when no house or item was valid. -23 means the batch
                // itself failed.
                return PublicFuction.CNullToInt(dt.Rows[0][0]);
            }
            catch { return -23; }
        }
        /// <summary>
        /// Adds one meter per Item using this.Parameters and submit. Items are processed in order,
        /// and returning early for a later item does not undo the items already submitted. Required
        /// nodes (MeterID, MeterTypeID, HouseID, ChargeID, radioOrderID) that are missing throw
        /// into the outer catch, which returns -31. That is the same code the LicenseNumber step
        /// uses.
        /// </summary>
        public int add(string MeterXmlTable)
        {
            try
            {
                // As in bulk add, a null resolver keeps DTDs and external entities from being
                // fetched.
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(MeterXmlTable);
                XmlNodeList xmlItem = xmlDoc.GetElementsByTagName("Item");
                // Each iteration sets the parameters and submits before the next item is read.
                for (int i = 0; i < xmlItem.Count; i++)
                {
                    // Unlike bulk add, the type, house and charge IDs are read from the nodes' own
                    // text, not from a CID attribute, and no placeholders are expanded.
                    string MeterID = xmlItem[i].SelectSingleNode("MeterID").InnerText.Trim();
                    if (MeterID.Length > 0)
                    {
                        this.Parameters.addParameter("@MeterID", MeterID);
                    }
                    else
                    {
                        // An empty meter number stops the whole call with -11 before this item is
                        // written.
                        return -11;
                    }
                    // The meter type must convert to a positive integer, otherwise the call
                    // returns -12.
                    string MeterTypeID = xmlItem[i].SelectSingleNode("MeterTypeID").InnerText;
                    if (PublicFuction.CStrToInt(MeterTypeID) > 0)
                    {
                        this.Parameters.addParameter("@MeterTypeID", MeterTypeID);
                    }
                    else
                    {
                        return -12;
                    }
                    // A non-positive house returns -12, the same code as a bad meter type.
                    string HouseID = xmlItem[i].SelectSingleNode("HouseID").InnerText;
                    if (PublicFuction.CStrToInt(HouseID) > 0)
                    {
                        this.Parameters.addParameter("@HouseID", HouseID);
                    }
                    else
                    {
                        // Callers cannot tell a bad house from a bad meter type by this code
                        // alone.
                        return -12;
                    }

                    // A charge ID of 0 is accepted. Only negative results of CStrToInt are
                    // rejected.
                    string ChargeID = xmlItem[i].SelectSingleNode("ChargeID").InnerText;
                    if (PublicFuction.CStrToInt(ChargeID) >= 0)
                    {
                        this.Parameters.addParameter("@ChargeID", ChargeID);
                    }
                    else
                    {
                        return -13;
                    }
                    // ChargeID2 and ChargeID3 default to 0 and become parameters only when
                    // positive. Their values also go to the standard procedure after submit.
                    long ChargeId2 = 0;
                    // The second and third standards are optional nodes, checked for null before
                    // being read.
                    if (xmlItem[i].SelectSingleNode("ChargeID2") != null)
                    {
                        ChargeId2 = PublicFuction.CNullToInt64(xmlItem[i].SelectSingleNode("ChargeID2").InnerText);
                        if (ChargeId2 > 0)
                        {
                            this.Parameters.addParameter("@ChargeID2", ChargeId2.ToString());
                        }
                    }
                    long ChargeId3 = 0;
                    if (xmlItem[i].SelectSingleNode("ChargeID3") != null)
                    {
                        ChargeId3 = PublicFuction.CNullToInt64(xmlItem[i].SelectSingleNode("ChargeID3").InnerText);
                        if (ChargeId3 > 0)
                        {
                            this.Parameters.addParameter("@ChargeID3", ChargeId3.ToString());
                        }
                    }
                    //安装日期
                    try
                    {
                        // An empty install date is stored as a null parameter. A missing node
                        // returns -14.
                        string InstallDate = xmlItem[i].SelectSingleNode("InstallDate").InnerText.Trim();
                        if (!InstallDate.Equals(""))
                        {
                            this.Parameters.addParameter("@InstallDate", InstallDate);
                        }
                        else
                        {
                            // The null passed here stands for "no date" on this column.
                            this.Parameters.addParameter("@InstallDate", null);
                        }
                    }
                    catch
                    {
                        return -14;
                    }
                    try
                    {
                        // BaseDate follows the same rule as InstallDate, with -34 when the node is
                        // missing.
                        string BaseDate = xmlItem[i].SelectSingleNode("BaseDate").InnerText.Trim();
                        if (!BaseDate.Equals(""))
                        {
                            this.Parameters.addParameter("@BaseDate", BaseDate);
                        }
                        else
                        {
                            this.Parameters.addParameter("@BaseDate", null);
                        }
                    }
                    catch
                    {
                        return -34;
                    }
                    //规格
                    try
                    {
                        // Each optional text field has its own try, so a missing node returns that
                        // field's own code (-15 to -22) instead of a default value.
                        string Specification = xmlItem[i].SelectSingleNode("Specification").InnerText.Trim();
                        this.Parameters.addParameter("@Specification", Specification);
                    }
                    catch
                    {
                        return -15;
                    }
                    //位置
                    try
                    {
                        string Position = xmlItem[i].SelectSingleNode("Position").InnerText.Trim();
                        this.Parameters.addParameter("@Position", Position);
                    }
                    catch
                    {
                        return -16;
                    }
                    //倍率
                    try
                    {
                        string Dynameter = xmlItem[i].SelectSingleNode("Dynameter").InnerText.Trim();
                        this.Parameters.addParameter("@Dynameter", Dynameter);
                    }
                    catch
                    {
                        return -17;
                    }
                    //表底数
                    try
                    {
                        string BaseDegree = xmlItem[i].SelectSingleNode("BaseDegree").InnerText.Trim();
                        this.Parameters.addParameter("@BaseDegree", BaseDegree);
                    }
                    catch
                    {
                        return -18;
                    }
                    //回程
                    try
                    {
                        string MaxDegree = xmlItem[i].SelectSingleNode("MaxDegree").InnerText.Trim();
                        this.Parameters.addParameter("@MaxDegree", MaxDegree);
                    }
                    catch
                    {
                        return -19;
                    }
                    //表类型：1-分表，2-总表，3-公摊表，4-电力负荷表
                    try
                    {
                        // Kinds 1–4 are kept and any other number is stored as 1. A missing node
                        // returns -20.
                        string MeterKindID = xmlItem[i].SelectSingleNode("MeterKindID").InnerText;
                        switch (PublicFuction.CStrToInt(MeterKindID))
                        {
                            case 1:
                                this.Parameters.addParameter("@MeterKindID", "1");
                                break;
                            case 2:
                                this.Parameters.addParameter("@MeterKindID", "2");
                                break;
                            case 3:
                                this.Parameters.addParameter("@MeterKindID", "3");
                                break;
                            case 4:
                                this.Parameters.addParameter("@MeterKindID", "4");
                                break;
                            default:
                                this.Parameters.addParameter("@MeterKindID", "1");
                                break;
                        }
                    }
                    catch
                    {
                        return -20;
                    }

                    //是否在用：0-停用，1-在用
                    try
                    {
                        // 0 stores "0" and any other number stores "1". A missing node returns
                        // -21.
                        string IsUsing = xmlItem[i].SelectSingleNode("IsUsing").InnerText;
                        switch (PublicFuction.CStrToInt(IsUsing))
                        {
                            case 0:
                                this.Parameters.addParameter("@IsUsing", "0");
                                break;
                            default:
                                this.Parameters.addParameter("@IsUsing", "1");
                                break;
                        }
                    }
                    catch
                    {
                        return -21;
                    }
                    //备注
                    try
                    {
                        string Remark = xmlItem[i].SelectSingleNode("Remark").InnerText.Trim();
                        // Remark is cut to 250 characters. OrderID is capped the same way below.
                        Remark = Remark.Length > 250 ? Remark.Substring(0, 250) : Remark;
                        this.Parameters.addParameter("@Remark", Remark);
                    }
                    catch
                    {
                        return -22;
                    }
                    // OrderID is kept outside the try because the reordering step after the field
                    // checks needs it.
                    string OrderID = string.Empty;
                    try
                    {
                        OrderID = xmlItem[i].SelectSingleNode("OrderID").InnerText.Trim();
                        OrderID = OrderID.Length > 250 ? OrderID.Substring(0, 250) : OrderID;
                        this.Parameters.addParameter("@OrderID", OrderID);
                    }
                    catch
                    {
                        return -23;
                    }
                    //表名
                    string MeterName = string.Empty;
                    // MeterName is required as a node and returns -28 when missing. LineName,
                    // HouseholdsNumber, LicenseNumber, MenuType and PrimaryMeterID fall back to ""
                    // instead.
                    try
                    {
                        // The meter name is trimmed and cut to 100 characters before being set.
                        MeterName = xmlItem[i].SelectSingleNode("MeterName").InnerText.Trim();
                        MeterName = MeterName.Length > 100 ? MeterName.Substring(0, 100) : MeterName;
                        this.Parameters.addParameter("@MeterName", MeterName);
                    }
                    catch
                    {
                        return -28;
                    }
                    //回路编号
                    string LineName = string.Empty;
                    try
                    {
                        // A null check, rather than the catch, supplies "" when the node is
                        // absent. The catch is reached only for other errors.
                        LineName = xmlItem[i].SelectSingleNode("LineName") == null ? "" : xmlItem[i].SelectSingleNode("LineName").InnerText.Trim();
                        LineName = LineName.Length > 100 ? LineName.Substring(0, 100) : LineName;
                        this.Parameters.addParameter("@LineName", LineName);
                    }
                    catch
                    {
                        return -29;
                    }
                    //户号
                    string HouseholdsNumber = string.Empty;
                    try
                    {
                        HouseholdsNumber = xmlItem[i].SelectSingleNode("HouseholdsNumber") == null ? "" : xmlItem[i].SelectSingleNode("HouseholdsNumber").InnerText.Trim();
                        HouseholdsNumber = HouseholdsNumber.Length > 100 ? HouseholdsNumber.Substring(0, 100) : HouseholdsNumber;
                        this.Parameters.addParameter("@HouseholdsNumber", HouseholdsNumber);
                    }
                    catch
                    {
                        return -30;
                    }
                    string LicenseNumber = string.Empty;
                    try
                    {
                        LicenseNumber = xmlItem[i].SelectSingleNode("LicenseNumber") == null ? "" : xmlItem[i].SelectSingleNode("LicenseNumber").InnerText.Trim();
                        LicenseNumber = LicenseNumber.Length > 100 ? LicenseNumber.Substring(0, 100) : LicenseNumber;
                        this.Parameters.addParameter("@LicenseNumber", LicenseNumber);
                    }
                    catch
                    {
                        return -31;
                    }
                    // MenuType here is free text from the XML and is not limited to numbers as in
                    // bulk add.
                    string MenuType = string.Empty;
                    try
                    {
                        MenuType = xmlItem[i].SelectSingleNode("MenuType") == null ? "" : xmlItem[i].SelectSingleNode("MenuType").InnerText.Trim();
                        MenuType = MenuType.Length > 100 ? MenuType.Substring(0, 100) : MenuType;
                        this.Parameters.addParameter("@MenuType", MenuType);
                    }
                    catch
                    {
                        return -32;
                    }
                    // PrimaryMeterID is passed as trimmed text, without any conversion.
                    string PrimaryMeterID = string.Empty;
                    try
                    {
                        PrimaryMeterID = xmlItem[i].SelectSingleNode("PrimaryMeterID") == null ? "" : xmlItem[i].SelectSingleNode("PrimaryMeterID").InnerText.Trim();
                        this.Parameters.addParameter("@PrimaryMeterID", PrimaryMeterID);
                    }
                    catch
                    {
                        return -33;
                    }

                    // radioOrderID chooses how an OrderID that is already taken is made free for
                    // the new meter. Any value other than "0" or "1" changes no other rows.
                    string radioOrderID = xmlItem[i].SelectSingleNode("radioOrderID").InnerText.Trim();
                    string updSQL = "";
                    // This is the type's highest OrderID plus one, read before any change. It
                    // returns "-1" if the query fails.
                    string maxOrderID = GetMaxOrderIDByMeterType(MeterTypeID);
                    ParameterList orderPm = new ParameterList();
                    // One parameter list serves both update statements, so @MaxOrderID is sent
                    // even when only the shift uses the others.
                    orderPm.addParameter("@OrderID", SqlDbType.VarChar, 0, OrderID);
                    orderPm.addParameter("@MeterTypeID", SqlDbType.VarChar, 20, PublicFuction.CNullToStr(MeterTypeID));
                    orderPm.addParameter("@MaxOrderID", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(maxOrderID));
                    // "1" moves only the meter that holds the requested OrderID to the end. For
                    // example, if type 3 has OrderIDs 1–5 and 2 is requested, the holder of 2
                    // becomes 6.
                    if (radioOrderID.Equals("1"))
                    {
                        // Both the type and the OrderID must match, so meters of other types keep
                        // their order.
                        updSQL = " update Wygl_Equip_HouseMeter set OrderID=@MaxOrderID where MeterTypeID=@MeterTypeID and OrderID=@OrderID";
                        DataSource.Execute(updSQL, orderPm);
                    }
                    else if (radioOrderID.Equals("0"))
                    {
                        // "0" shifts every meter of the type at or after the requested OrderID up
                        // by one. Requesting 2 turns 2–5 into 3–6.
                        updSQL = " update Wygl_Equip_HouseMeter set OrderID=OrderID+1 where MeterTypeID=@MeterTypeID and OrderID>=@OrderID";
                        DataSource.Execute(updSQL, orderPm);
                    }
                    // Submitting after the reorder lets the new row take the OrderID that was just
                    // freed.
                    this.submit(OperatorType.Insert, LoggerType.Log);
                    // The procedure gets the meter number as @MeterID, not a row ID, together with
                    // the three charge IDs. Absent second and third standards are passed as 0.
                    ParameterList pm = new ParameterList();
                    pm.addParameter("@MeterID", SqlDbType.VarChar, 100, PublicFuction.CNullToStr(MeterID));
                    pm.addParameter("@ChargeID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(ChargeID));
                    pm.addParameter("@ChargeID2", SqlDbType.BigInt, 0, ChargeId2);
                    pm.addParameter("@ChargeID3", SqlDbType.BigInt, 0, ChargeId3);
                    // A procedure failure here is not caught per item. It reaches the outer catch
                    // and returns -31.
                    DataSource.RunProc("Equip_Calc_UpdateHouseEquipStandard", pm);
                }
                // 100 means every item was submitted. An XML with no Item also returns 100.
                return 100;
            }
            catch
            {
                // Any unexpected failure, including missing required nodes, ends here with -31.
                return -31;
            }
        }
		//编辑仪表
		public int update(string MeterXmlTable)
		{
			// Update follows the same field rules as the single add, with these differences: the
			// row is chosen by the ID node, which must be positive; MeterID must not clash with
			// another row; and ChargeID2 and ChargeID3 go only to the standard procedure, not into
			// Parameters.
			try
			{
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.XmlResolver = null;
				xmlDoc.LoadXml(MeterXmlTable);
				XmlNodeList xmlItem=xmlDoc.GetElementsByTagName("Item");
				for(int i=0;i<xmlItem.Count;i++)
				{
					// An empty meter number returns -11 before any row is touched.
					string MeterID=xmlItem[i].SelectSingleNode("MeterID").InnerText.Trim();
					if(MeterID.Length>0)
					{
						this.Parameters.addParameter("@MeterID",MeterID);
					}
					else
					{
						return -11;
					}
                    // The type is read from the node's own text and must be a positive integer,
                    // otherwise -12.
                    string MeterTypeID = xmlItem[i].SelectSingleNode("MeterTypeID").InnerText;
					if(PublicFuction.CStrToInt(MeterTypeID)>0)
					{
						this.Parameters.addParameter("@MeterTypeID",MeterTypeID);
					}
					else
					{
						return -12;
					}

                    // A charge ID of 0 passes the check. Only negative values return -13.
                    string ChargeID = xmlItem[i].SelectSingleNode("ChargeID").InnerText;
					if(PublicFuction.CStrToInt(ChargeID)>=0)
					{
						this.Parameters.addParameter("@ChargeID",ChargeID);
					}
					else
					{
						return -13;
					}
                    // These are read only when the node exists and are used only after submit, in
                    // the procedure call.
                    long ChargeId2 = 0;
                    if (xmlItem[i].SelectSingleNode("ChargeID2") != null)
                    {
                        ChargeId2 = PublicFuction.CNullToInt64(xmlItem[i].SelectSingleNode("ChargeID2").InnerText);
                    }
                    long ChargeId3 = 0;
                    if (xmlItem[i].SelectSingleNode("ChargeID3") != null)
                    {
                        ChargeId3 = PublicFuction.CNullToInt64(xmlItem[i].SelectSingleNode("ChargeID3").InnerText);
                    }
					//安装日期
					try
					{
						string InstallDate=xmlItem[i].SelectSingleNode("InstallDate").InnerText.Trim();
						if(!InstallDate.Equals(""))
						{
							this.Parameters.addParameter("@InstallDate",InstallDate);
						}
						else
						{
							this.Parameters.addParameter("@InstallDate",null);
						}
					}
					catch
					{
						return -14;
					}
                    try
                    {
                        string BaseDate = xmlItem[i].SelectSingleNode("BaseDate").InnerText.Trim();
                        if (!BaseDate.Equals(""))
                        {
                            this.Parameters.addParameter("@BaseDate", BaseDate);
                        }
                        else
                        {
                            this.Parameters.addParameter("@BaseDate", null);
                        }
                    }
                    catch
                    {
                        return -34;
                    }
					//规格
					try
					{
						string Specification=xmlItem[i].SelectSingleNode("Specification").InnerText.Trim();
						this.Parameters.addParameter("@Specification",Specification);
					}
					catch
					{
						return -15;
					}
					//位置
					try
					{
						string Position=xmlItem[i].SelectSingleNode("Position").InnerText.Trim();
						this.Parameters.addParameter("@Position",Position);
					}
					catch
					{
						return -16;
					}
					//倍率
					try
					{
						string Dynameter=xmlItem[i].SelectSingleNode("Dynameter").InnerText.Trim();
						this.Parameters.addParameter("@Dynameter",Dynameter);
					}
					catch
					{
						return -17;
					}
					//表底数
					try
					{
						string BaseDegree=xmlItem[i].SelectSingleNode("BaseDegree").InnerText.Trim();
						this.Parameters.addParameter("@BaseDegree",BaseDegree);
					}
					catch
					{
						return -18;
					}
					//回程
					try
					{
						string MaxDegree=xmlItem[i].SelectSingleNode("MaxDegree").InnerText.Trim();
						this.Parameters.addParameter("@MaxDegree",MaxDegree);
					}
					catch
					{
						return -19;
					}
					//表类型：1-分表，2-总表，3-公摊表，4-电力负荷表
					try
					{
                        string MeterKindID = xmlItem[i].SelectSingleNode("MeterKindID").InnerText;
						switch(PublicFuction.CStrToInt(MeterKindID))
						{
							case 1:
								this.Parameters.addParameter("@MeterKindID","1");
								break;
							case 2:
								this.Parameters.addParameter("@MeterKindID","2");
								break;
							case 3:
								this.Parameters.addParameter("@MeterKindID","3");
								break;
                            case 4:
                                this.Parameters.addParameter("@MeterKindID", "4");
                                break;
							default:
								this.Parameters.addParameter("@MeterKindID","1");
								break;
						}
					}
					catch
					{
						return -20;
					}

					//是否在用：0-停用，1-在用
					try
					{
                        string IsUsing = xmlItem[i].SelectSingleNode("IsUsing").InnerText;
						switch(PublicFuction.CStrToInt(IsUsing)){
							case 0:
								this.Parameters.addParameter("@IsUsing","0");
								break;
							default:
								this.Parameters.addParameter("@IsUsing","1");
								break;
						}
					}
					catch
					{
						return -21;
					}
					//备注
					try
					{
						string Remark=xmlItem[i].SelectSingleNode("Remark").InnerText.Trim();
                        Remark = Remark.Length > 250 ? Remark.Substring(0, 250) : Remark;
						this.Parameters.addParameter("@Remark",Remark);
					}
					catch
					{
						return -22;
					}
                    // The ID node is required, and a missing node sends the call to the outer
                    // catch (-31).
                    string ID = xmlItem[i].SelectSingleNode("ID").InnerText;
                    // A non-positive ID returns -23.
                    if (PublicFuction.CStrToInt(ID) > 0)
                    {
                        // The ID is converted to Int64 and back to text, so only digits reach the
                        // condition string.
                        ID = PublicFuction.CNullToInt64(ID).ToString();
                        // The current row is excluded from the duplicate check, so keeping one's
                        // own MeterID is allowed. Any clash, or a failed check, returns -24.
                        if (testMeterID(MeterID,ID))
                        { return -24; }
                        // The condition restricts the submit to this one row.
                        this.Parameters.addConditions("AND", "ID=" + ID);
                    }
                    else
                    {
                        // -23 is reached only when the ID does not convert to a positive integer.
                        return -23;
                    }
                    string OrderID = string.Empty;
                    try
                    {
                        OrderID = xmlItem[i].SelectSingleNode("OrderID").InnerText.Trim();
                        OrderID = OrderID.Length > 250 ? OrderID.Substring(0, 250) : OrderID;
                        this.Parameters.addParameter("@OrderID", OrderID);
                    }
                    catch
                    {
                        return -27;
                    }
                    //表名
                    string MeterName = string.Empty;
                    try
                    {
                        MeterName = xmlItem[i].SelectSingleNode("MeterName").InnerText.Trim();
                        MeterName = MeterName.Length > 100 ? MeterName.Substring(0, 100) : MeterName;
                        this.Parameters.addParameter("@MeterName", MeterName);
                    }
                    catch
                    {
                        return -28;
                    }
                    //回路编号
                    string LineName = string.Empty;
                    try
                    {
                        LineName = xmlItem[i].SelectSingleNode("LineName") == null ? "" : xmlItem[i].SelectSingleNode("LineName").InnerText.Trim();
                        LineName = LineName.Length > 100 ? LineName.Substring(0, 100) : LineName;
                        this.Parameters.addParameter("@LineName", LineName);
                    }
                    catch
                    {
                        return -29;
                    }
                    //户号
                    string HouseholdsNumber = string.Empty;
                    try
                    {
                        HouseholdsNumber = xmlItem[i].SelectSingleNode("HouseholdsNumber") == null ? "" : xmlItem[i].SelectSingleNode("HouseholdsNumber").InnerText.Trim();
                        HouseholdsNumber = HouseholdsNumber.Length > 100 ? HouseholdsNumber.Substring(0, 100) : HouseholdsNumber;
                        this.Parameters.addParameter("@HouseholdsNumber", HouseholdsNumber);
                    }
                    catch
                    {
                        return -30;
                    }
                    string LicenseNumber = string.Empty;
                    try
                    {
                        LicenseNumber = xmlItem[i].SelectSingleNode("LicenseNumber") == null ? "" : xmlItem[i].SelectSingleNode("LicenseNumber").InnerText.Trim();
                        LicenseNumber = LicenseNumber.Length > 100 ? LicenseNumber.Substring(0, 100) : LicenseNumber;
                        this.Parameters.addParameter("@LicenseNumber", LicenseNumber);
                    }
                    catch
                    {
                        return -31;
                    }
                    string PrimaryMeterID = string.Empty;
                    try
                    {
                        PrimaryMeterID = xmlItem[i].SelectSingleNode("PrimaryMeterID") == null ? "" : xmlItem[i].SelectSingleNode("PrimaryMeterID").InnerText.Trim();
                        this.Parameters.addParameter("@PrimaryMeterID", PrimaryMeterID);
                    }
                    catch
                    {
                        return -33;
                    }

                    // The ID is added to the order parameters so the "1" branch can read this
                    // meter's current OrderID.
                    string radioOrderID = xmlItem[i].SelectSingleNode("radioOrderID").InnerText.Trim();
                    string updSQL = "";
                    ParameterList orderPm = new ParameterList();
                    orderPm.addParameter("@OrderID", SqlDbType.VarChar, 0, OrderID);
                    orderPm.addParameter("@MeterTypeID", SqlDbType.VarChar, 20, PublicFuction.CNullToStr(MeterTypeID));
                    orderPm.addParameter("@ID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(ID));
                    // "1" swaps positions. The meter that holds the target OrderID takes this
                    // meter's old OrderID, read before submit. Moving from 4 to 2 gives the holder
                    // of 2 the value 4.
                    if (radioOrderID.Equals("1"))
                    {
                        // The current OrderID is read in the same batch, before the update, so it
                        // is the value from before this edit.
                        updSQL = "declare @CurrentOrderID int\r\n" +
                                 " select @CurrentOrderID=OrderID from Wygl_Equip_HouseMeter WITH(NOLOCK) where ID=@ID\r\n" +
                                 " update Wygl_Equip_HouseMeter set OrderID=@CurrentOrderID where 1=1 " +
                                 " and MeterTypeID=@MeterTypeID and OrderID=@OrderID";
                        DataSource.Execute(updSQL, orderPm);
                    }
                    else if (radioOrderID.Equals("0"))
                    {
                        // "0" shifts the target and everything after it up by one. If this meter
                        // was among them, submit then writes the requested OrderID over the
                        // shifted value.
                        updSQL = " update Wygl_Equip_HouseMeter set OrderID=OrderID+1 where MeterTypeID=@MeterTypeID and OrderID>=@OrderID";
                        DataSource.Execute(updSQL, orderPm);
                    }
					// The row is written only after the reorder has freed or swapped the target
					// OrderID.
					this.submit(OperatorType.Update, LoggerType.Log);
                    // The standard procedure gets the row ID here, where add passes the meter
                    // number.
                    try
                    {
                        ParameterList pm = new ParameterList();
                        pm.addParameter("@ID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(ID));
                        pm.addParameter("@ChargeID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(ChargeID));
                        pm.addParameter("@ChargeID2", SqlDbType.BigInt, 0, ChargeId2);
                        pm.addParameter("@ChargeID3", SqlDbType.BigInt, 0, ChargeId3);
                        // Zeros for ChargeID2 and ChargeID3 are passed when the nodes are absent.
                        DataSource.RunProc("Equip_Calc_UpdateHouseEquipStandard", pm);
                    }
                    catch
                    { return -26; }
				}
				// 100 means every item was submitted and its standards were recalculated. A
				// procedure failure returns -26, with the row already updated.
				return 100;
			}
			catch (Exception)
			{
				// Any unhandled failure, including missing required nodes, returns -31.
				return -31;
			}
		}
        /// <summary>
        /// 搬迁仪表
        /// </summary>
        /// <param name="MeterXmlTable"></param>
        /// <returns></returns>
        public int MoveMeter(string MeterXmlTable,string MeterID, string HouseID)
        {
            // The meter is re-homed only when update returned exactly 100. Any other update code
            // becomes -99, and exceptions become -100.
            try
            {
                // The XML update runs first, so the meter's fields are written before its house
                // changes.
                if (update(MeterXmlTable) == 100)
                {
                    return UpdatePaidCustomerAndHouseIDOfMeter(MeterID, HouseID);
                }
                else
                {
                    // -99 hides update's own code, so callers only learn that the edit failed.
                    return -99;
                }
            }
            catch
            {
                return -100;
            }
        }
        /// <summary>
        /// 变更仪表所属房间后，将仪表绑定的付款客户清空，同时将仪表对应的HouseID变更
        /// </summary>
        /// <param name="MeterID"></param>
        /// <param name="HouseID"></param>
        /// <returns></returns>
        public int UpdatePaidCustomerAndHouseIDOfMeter(string MeterID, string HouseID)
        {
            // @TempID gathers the meter's row ID together with every row whose RefMeterID points
            // to it, that is, its "_2" and "_3" sub-meters. Everything inside the transaction then
            // acts on that set.
            string Sql = " DECLARE @TempID TABLE(MeterID BIGINT) \n";
            Sql += " INSERT INTO @TempID(MeterID) \n";
            Sql = Sql + " SELECT @MeterID";
            // UNION removes duplicates, so the meter appears once even if a sub-meter references
            // it again.
            Sql = Sql + " UNION SELECT ID FROM Wygl_Equip_HouseMeter WHERE RefMeterID=@MeterID \n";
            // Three statements run in order: the meters get the new HouseID; payer rows tied to
            // their charge standards are deleted; and those charge standards are moved to the new
            // house with BeginDate reset to the current date.
            Sql = Sql +
@"BEGIN TRANSACTION
 UPDATE [Wygl_Equip_HouseMeter] SET [HouseID]=@HouseID WHERE [ID] IN(SELECT MeterID FROM @TempID) 
 DELETE FROM Wygl_Equip_HouseChargeStandardCustomer WHERE HouseChargeID In (select ID from Wygl_Equip_HouseChargeStandard WITH(NOLOCK) where MeterID IN(SELECT MeterID FROM @TempID))
UPDATE Wygl_Equip_HouseChargeStandard set HouseID=@HouseID ,BeginDate = getDate() WHERE ID In (select ID from Wygl_Equip_HouseChargeStandard WITH(NOLOCK) where MeterID IN(SELECT MeterID FROM @TempID) )
 COMMIT TRANSACTION";
            ParameterList pm = new ParameterList();
            pm.addParameter("@MeterID", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(MeterID));
            pm.addParameter("@HouseID", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(HouseID));
            // Both values are sent as varchar and converted by SQL Server against the BIGINT
            // column and the HouseID columns. The result is the Code of the execute call.
            return DataSource.Execute(Sql, pm).Code;
        }
		//删除仪表
		public int delete(string ID)
		{
			// The ID is converted to Int64 before it is concatenated, so only a number reaches the
			// condition.
			this.Parameters.addConditions("AND","ID="+PublicFuction.CNullToInt64(ID));
			// Returns the code from submit as it is.
			return this.submit(OperatorType.Delete);
		}
        /// <summary>
        /// Deletion is done by Equip_Calc_DeleteHouseMeter. Its first result row is returned as
        /// "col0|col1". If the procedure or the row read fails, the result is "-12|".
        /// </summary>
        public string delAll(string ID)
        {
            try
            {
                ParameterList pm = new ParameterList();
                // ID is passed as text, so the procedure decides how to read it, for example as a
                // list.
                pm.addParameter("@ID", SqlDbType.VarChar, 0, ID);
                DataTable dt = new DataTable();
                // The procedure's first result set fills dt. The next line reads its first row.
                DataSource.RunProc("Equip_Calc_DeleteHouseMeter", pm, dt);
                if (dt != null)
                {
                    // An empty result set makes Rows[0] throw, which is reported as "-12|".
                    return dt.Rows[0][0].ToString()+"|"+dt.Rows[0][1].ToString();
                }
                else
                {
                    return "0|0";
                }
            }
            catch
            {
                // The empty part after the bar keeps the "code|value" shape that callers can
                // split.
                return "-12|";
            }
        }

        /// <summary>
        /// Returns the highest OrderID plus one for the type, as text, or "-1" on failure. Bulk add
        /// and single add use it.
        /// </summary>
        public string GetMaxOrderIDByMeterType(string MeterTypeID)
        {
            // Max over a type with no meters gives NULL. The first cell's ToString then yields an
            // empty string, not a number.
            string SQL = "select Max(OrderID)+1 as OrderID from Wygl_Equip_HouseMeter WITH(NOLOCK) where MeterTypeID=@MeterTypeID";
            ParameterList pm = new ParameterList();
            pm.addParameter("@MeterTypeID", SqlDbType.VarChar, 20, PublicFuction.CNullToStr(MeterTypeID));
            DataTable dt = new DataTable();
            try
            {
                DataSource.Query(SQL, pm, dt);
                if (dt.Rows.Count > 0)
                {
                    // The single aggregate row is read as text, so callers get the value exactly
                    // as the database returned it.
                    return dt.Rows[0][0].ToString();
                }
                else
                {
                    return "1";
                }
            }
            catch
            {
                // "-1" signals a query failure and is distinct from a real OrderID.
                return "-1";
            }
        }

        /// <summary>
        /// Returns "1" when some meter of the type already has that OrderID, "0" when none does,
        /// and "-1" on failure.
        /// </summary>
        public string TestIsExistsOrderID(string MeterTypeID, string OrderID)
        {
            // "top 1 1" stops at the first match, so only whether a row exists matters.
            string SQL = "select top 1 1 from Wygl_Equip_HouseMeter WITH(NOLOCK) where MeterTypeID=@MeterTypeID and OrderID=@OrderID";
            ParameterList pm = new ParameterList();
            pm.addParameter("@MeterTypeID", SqlDbType.VarChar, 20, PublicFuction.CNullToStr(MeterTypeID));
            pm.addParameter("@OrderID", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(OrderID));
            DataTable dt = new DataTable();
            try
            {
                DataSource.Query(SQL, pm, dt);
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

        /// <summary>
        /// Checks a planned primary-meter link. It returns 1 when the proposed primary already has
        /// a primary of its own, 2 when the meter ID is already a primary for others, 0 when
        /// neither holds, and 3 on failure. Rule 1 wins over rule 2.
        /// </summary>
        public int TestPrimaryMeterID(long PrimaryMeterID, long ID)
        {
            // Both IDs are long values, so they can only add digits and a sign to the inlined SQL.
            string SQL = " select top 1 ID from Wygl_Equip_HouseMeter WITH(NOLOCK) where ID= " + PrimaryMeterID + " and isnull(PrimaryMeterID,0)>0 ";
            // The "ID<>0" term makes a new meter (ID 0) never count as an existing primary.
            string SQL1 = " select top 1 ID from Wygl_Equip_HouseMeter WITH(NOLOCK) where PrimaryMeterID= " + ID + " and " + ID + "<>0";
            DataTable dt = new DataTable();
            DataTable dt1 = new DataTable();
            ReturnCode rc = new BelleRia.Base.ReturnCode();
            try
            {
                DataSource.Query(SQL, null, dt);
                DataSource.Query(SQL1, null, dt1);
                // Both queries have already run, so a failure in either one returns 3 before any
                // rule is checked.
                if (PublicFuction.CNullToInt(dt.Rows.Count) > 0)
                {
                    return 1;
                }
                else
                {
                    // Only reached when the proposed primary has no primary of its own.
                    if (PublicFuction.CNullToInt(dt1.Rows.Count) > 0)
                    {
                        return 2;
                    }
                    else
                    {
                        return 0;
                    }
                }
            }
            catch
            {
                // 3 is distinct from every rule result, so callers can tell a failed check apart.
                return 3;
            }
        }

        /// <summary>
        /// Sets one charge standard on many meters at once through
        /// Equip_Calc_UpdateMeterHouseChargeID. strWhere, HouseID and ChargeID go in as parameters,
        /// and the result is 100 on success or -100 on any exception.
        /// </summary>
        public int editMeterMore(string strWhere, long HouseID, long ChargeID)
        {
            try
            {
                ParameterList pm = new ParameterList();
                // strWhere is sent as a varchar parameter, so how it is applied is up to the
                // procedure.
                pm.addParameter("@StrWhere", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(strWhere));
                pm.addParameter("@ChargeID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(ChargeID));
                pm.addParameter("@HouseID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(HouseID));
                // The procedure's own result is not read. Success only means no exception was
                // thrown.
                DataSource.RunProc("Equip_Calc_UpdateMeterHouseChargeID", pm);
                return 100;
            }
            catch
            {
                return -100;
            }
        }
	}
}
