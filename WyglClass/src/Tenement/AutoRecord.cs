/*
 * Reads and writes vehicle records in Wygl_Tenement_AutoRecord and vehicle reservations in
 * Wygl_Tenement_AutoReservation by building T-SQL text and passing it to DataSource.Query or
 * DataSource.Execute. Text arguments are spliced into quoted literals after SqlText doubles their
 * single quotes, while numeric ids are concatenated as they are. Several methods read
 * Session["UserID"] from HttpContext.Current, so they need a live web request with that key set.
 * Some listings use that id to keep only houses tied to the operator in CRM_OperatorHouse. Houses
 * form a tree: a house's own path is AncestorID + ID + '|', and a LIKE '%|id|%' test matches any
 * house whose path contains that id between bars. FindAutoRecordByCustomer can send its query to
 * another database whose connection string is looked up by id.
 */
using System;
using System.Text;
using System.Data;
using System.Web;
using BelleRia;
using BelleRia.Base;

using System.Data.SqlClient;

namespace WyglClass.Tenement
{
    ///<summary>
    ///车辆处理
    ///</summary>
    public class AutoRecord
    {
        /// <summary>
        /// The class keeps no fields; each call builds its own SQL text and result table.
        /// </summary>
        public AutoRecord()
        {
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a '...' T-SQL literal; null stays
        /// null, and concatenating null into a C# string adds nothing, so a null argument ends up
        /// as ''.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Returns true only when exactly one Wygl_Tenement_Sales row for the house has
        /// TenementStatus '1'. Zero rows, two or more rows, a negative ReturnCode and any exception
        /// all give false, so callers cannot tell a failed query from a house with no sale.
        /// </summary>
        public bool IsSales(long HouseID)
        {
            try
            {
                string SqlSentence = "select * from Wygl_Tenement_Sales where HouseID=" + HouseID + " and TenementStatus='1'";
                DataTable RetrunTable = new DataTable();
                ReturnCode RetrunValue = DataSource.Query(SqlSentence, null, RetrunTable);
                // A negative Code is DataSource's failure signal; this throw is caught just below
                // and turned into false.
                if (RetrunValue.Code < 0)
                {
                    throw new Exception(RetrunValue.Message);
                }
                if (RetrunTable.Rows.Count == 1)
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
                return false;
            }
        }

        ///<summary>
        ///查询车辆信息
        ///</summary>
        public DataTable FindAutoRecord(string HouseID,string Condition)
        {
            try
            {
                // The CRM_OperatorHouse join matches when the operator's assigned path contains
                // this house's id, or this house's path contains the operator's assigned house id,
                // so the operator sees houses both above and below an assignment. Because the
                // WHERE tests x.operatorcode, houses with no matching assignment drop out. Rows
                // are not de-duplicated, so a car matched by several assignment rows appears once
                // per match.
                string SqlSentence = @"select b.CustomerName,isnull(s.CustomerName,a.carOwnerCustomerName)  OwnerCustomerName,isnull(y.HouseName,'') HouseName ,a.AutoID,a.SiteID,a.AutoBodyID,a.AutoMotorID,a.Remark,
	pv.ParamValueName AutoTypeName,pu.ParamValueName AutoColorName,isnull(pp.HouseName,'') ParkingSpaceName ,a.IsUsing from Wygl_Tenement_AutoRecord a 
 left join Wygl_Tenement_CustomerInfo b on a.CustomerID = b.ID 
 left join Wygl_Tenement_CustomerInfo s on a.OwnerCustomerID =s.ID  left join CRM_RoomInfo c on c.HouseID = a.HouseID 
 left join CRM_HouseInfo y on y.ID = a.HouseID 
 left join CRM_HouseInfo pp on pp.ID = a.ParkingSpaceID 
 left join System_ParamValue pv on a.AutoTypeID = pv.ParamValueID and pv.ParamTypeID='30250005' 
 left join System_ParamValue pu on a.AutoColorID = pu.ParamValueID and pu.ParamTypeID='30250000' 
 Left join crm_operatorhouse x on x.AncestorID like '%|'+convert(varchar(20),y.id)+'|%'  
  or y.AncestorID + convert(varchar(20),y.id) + '|'  like +'%|'+convert(varchar(20),x.HouseID)+'|%' 
 where   x.operatorcode = " + HttpContext.Current.Session["UserID"].ToString() + @" and isnull(y.isDelete,0)=0 
";

                // Empty or "0" means no house filter. Otherwise the car's house must be that house
                // or lie beneath it: with HouseID "12", a house 40 whose AncestorID is "|3|12|"
                // has the path "|3|12|40|", which contains "|12|".
                if (HouseID != "" && HouseID != "0")
                {
                    SqlSentence += " And (y.ancestorid + convert(varchar(20),y.id ) + '|'  like  '%|" + SqlText(HouseID) + "|%' ) \n";
                }

                // Condition is appended as raw SQL with no separator, so callers must start it
                // with a space and a clause such as " and ..." or " order by ...".
                SqlSentence += Condition;

                DataTable RetrunTable = new DataTable();
                ReturnCode RetrunValue = DataSource.Query(SqlSentence, null, RetrunTable);
                if (RetrunValue.Code < 0)
                {
                    throw new Exception(RetrunValue.Message);
                }

                return RetrunTable;
            }
            catch (Exception e)
            {
                // Only the message is carried over; the original exception type and stack trace
                // are not kept.
                throw new Exception(e.Message);
            }
        }

        //通过数据库ID获取连接
        private string SubConnStringRouteByDBID(long DBID)
        {
            // The AppSettings value passes through PublicFuction.Decrypt to give the main
            // database's connection string, where the routing table lives.
            string strConn = PublicFuction.Decrypt(System.Configuration.ConfigurationSettings.AppSettings["ConnectionString"].ToString());

            SqlConnection myConn = new SqlConnection(strConn);

            string strDbConn = "";
            string strSql = "SELECT ConnString FROM Wygl_System_SubConnConfig WHERE DBID=@DBID";

            ParameterList pl = new ParameterList();
            pl.addParameter("@DBID", SqlDbType.Int, 0, DBID);
            DataTable retTable = new DataTable();
            // The ReturnCode is not checked, so only the row count decides the result: with no row
            // for DBID the method returns an empty string.
            DataSource.Query(myConn, strSql, pl, retTable);

            if (retTable != null && retTable.Rows.Count > 0)
            {
                // Only the first row is read if several share the DBID. The stored string is
                // returned as it is, and FindAutoRecordByCustomer passes it through Decrypt.
                strDbConn = PublicFuction.CNullToStr(retTable.Rows[0]["ConnString"]);
            }

            return strDbConn;
        }


        ///<summary>
        ///车辆查询
        ///</summary>
        public DataTable FindAutoRecordByCustomer(long customerID, long dbID = 0)
        {
            // Lists only cars with IsUsing=1 whose CustomerID equals the argument, and binds the
            // id as a BigInt parameter. The owner name falls back to carOwnerCustomerName when the
            // owner customer row is missing, and Summary is always an empty string column.
            string strSql = @"
                 Select A.*,P.ParamValueName As ColorName ,PV.ParamValueName As AutoTypeName,isnull(C.CustomerName,a.carOwnerCustomerName) As CarCustomerName, 
                 R.ChargeArea,R.RoomStatus,'' as Summary,CH.HouseName as ParkingSpaceName 
                 From Wygl_Tenement_AutoRecord A 
                 Left Join System_ParamValue P On P.ParamTypeID = 30250000 And A.AutoColorID=P.ParamValueID  
                 Left Join System_ParamValue PV On PV.ParamTypeID = 30250005 And A.AutoTypeID=PV.ParamValueID  
                 Left Join CRM_HouseInfo CH On CH.ID = ParkingSpaceID 
                 Left Join Wygl_Tenement_CustomerInfo C On A.OwnerCustomerID=C.ID  Left Join CRM_RoomInfo  R On A.HouseID=R.HouseID 
                 Left Join Crm_HouseInfo y On A.HouseID=y.ID 
                 Where 1=1 and a.IsUsing=1  And  A.CustomerID=@CustomerID ";

            ParameterList pl = new ParameterList();
            pl.addParameter("@CustomerID", SqlDbType.BigInt, 0, customerID);
            DataTable dtResult = new DataTable();
            // dbID defaults to 0, which means the main database; a positive id runs the same query
            // and parameters on the sub-database whose connection string SubConnStringRouteByDBID
            // returns.
            if (dbID > 0)
            {
                string strConn = SubConnStringRouteByDBID(dbID);
                SqlConnection myConn = new SqlConnection(PublicFuction.Decrypt(strConn));
                DataSource.Query(myConn, strSql, pl, dtResult);
            }
            else
            {
                // In both branches the ReturnCode is ignored, so callers get whatever rows the
                // query filled in, possibly none.
                DataSource.Query(strSql, pl, dtResult);
            }

            return dtResult;
        }

        ///<summary>
        ///车辆查询
        ///</summary>
        public DataTable BindAutoRecord(long HouseID, string Flag, string AutoID, string SiteID, string CustomerName, string OwnerCustomerName, string IsParkingSpace, string IsUsing, string AutoType)
        {
            // Each non-empty text argument adds a LIKE '%value%' filter. IsUsing and
            // IsParkingSpace act only on "0" or "1", and any other value leaves that filter off.
            // isnull(a.IsUsing,0) makes a NULL flag count as 0, and ParkingSpaceID 0 marks a car
            // with no space.
            string tempSql = "";
            if (AutoID != "") tempSql += " and a.AutoID like '%" + SqlText(AutoID) + "%' \n";
            if (SiteID != "") tempSql += " and a.SiteID like '%" + SqlText(SiteID) + "%' \n";
            if (CustomerName != "") tempSql += " and b.CustomerName like '%" + SqlText(CustomerName) + "%' \n";
            // This filters on c.CustomerName only, so a car whose owner name comes only from
            // carOwnerCustomerName never matches, although the listing shows that name.
            if (OwnerCustomerName != "") tempSql += " and c.CustomerName like '%" + SqlText(OwnerCustomerName) + "%' \n";
            if (IsUsing == "0") tempSql += " and isnull(a.IsUsing,0) = 0 \n";
            if (IsUsing == "1") tempSql += " and isnull(a.IsUsing,0) = 1 \n";
            if (IsParkingSpace == "0")
            {
                tempSql += " and a.ParkingSpaceID = 0 \n";
            }
            if (IsParkingSpace == "1")
            {
                tempSql += " and a.ParkingSpaceID <> 0 \n";
            }

            if (AutoType != "")
            {
                // AutoType is matched against the type's display name from the System_ParamValue
                // row aliased d, not against the stored AutoTypeID.
                tempSql += " and d.ParamValueName like '%" + SqlText(AutoType) + "%' \n";
            }

            try
            {

                string sqlSentence;
                // The result is one T-SQL batch that branches on the server. If the house has no
                // sale row with TenementStatus '1', the batch lists every car whose house path or
                // parking space path contains HouseID. Otherwise it reads the buyer into
                // @CustomerID, and Flag picks the set: '0' lists the other customers' cars and any
                // other value lists the buyer's own cars. The inner join on y drops cars whose
                // HouseID has no CRM_HouseInfo row.
                sqlSentence = " if not exists(select * from Wygl_Tenement_Sales where HouseID="
                            + HouseID + " and TenementStatus='1') \n begin \n"
                            +
                            @" select a.*,b.CustomerID CustomerNum,b.CustomerName,c.CustomerID OwnerCustomerNum,isnull(c.CustomerName,a.carOwnerCustomerName)  OwnerCustomerName, 
 d.ParamValueName AutoTypeName ,e.HouseName ParkingSpaceName,f.UserName OperatorName,y.HouseName 
 from Wygl_Tenement_AutoRecord a  with(nolock) 
 left join Wygl_Tenement_CustomerInfo b with(nolock)  on a.CustomerID = b.ID 
 left join Wygl_Tenement_CustomerInfo c with(nolock)  on a.OwnerCustomerID = c.ID 
 left join System_ParamValue d with(nolock)  on a.AutoTypeID = d.ParamValueID and d.ParamTypeID='30250005' 
 left join CRM_HouseInfo e with(nolock)  on a.ParkingSpaceID = e.ID 
 inner join CRM_HouseInfo y  with(nolock)  on a.HouseID = y.ID 
 left join System_users f  with(nolock)  on a.OperatorID = f.UserID 
 where (y.AncestorID + convert(varchar(20),y.ID) + '|' like  '%|' + '" + HouseID + @"' + '|%' or  e.AncestorID + convert(varchar(20),e.ID) + '|' like  '%|' + '" + HouseID + @"' + '|%' )
";
                            // tempSql already holds this parking filter, so this branch tests it
                            // twice; the repeated AND does not change which rows come back.
                            if (IsParkingSpace == "0")
                            {
                                sqlSentence += " and a.ParkingSpaceID = 0 \n";
                            }
                            if (IsParkingSpace == "1")
                            {
                                sqlSentence += " and a.ParkingSpaceID <> 0 \n";
                            }
                            if (tempSql != "")
                                sqlSentence += tempSql;
                            sqlSentence += "order by y.OrderStr  \n";
                            // Flag is compared inside the SQL as a quoted literal, so the server,
                            // not C#, chooses between the two inner branches.
                            sqlSentence += " end \n else \n begin \n"
                            + " declare @CustomerID bigint \n select @CustomerID = CustomerID from Wygl_Tenement_Sales with(nolock)  where HouseID=" + HouseID + " and TenementStatus='1'  \n"
                            + " if ('" + SqlText(Flag) + "'='0') \n begin \n"
                            +
                            @" select a.*,b.CustomerID CustomerNum,b.CustomerName,c.CustomerID OwnerCustomerNum,isnull(c.CustomerName,a.carOwnerCustomerName)  OwnerCustomerName, 
 d.ParamValueName AutoTypeName ,e.HouseName ParkingSpaceName,f.UserName OperatorName ,y.HouseName
 from Wygl_Tenement_AutoRecord a  with(nolock)  
 left join Wygl_Tenement_CustomerInfo b with(nolock)  on a.CustomerID = b.ID 
 left join Wygl_Tenement_CustomerInfo c with(nolock)  on a.OwnerCustomerID = c.ID 
 left join System_ParamValue d with(nolock)  on a.AutoTypeID = d.ParamValueID and d.ParamTypeID='30250005' 
 left join CRM_HouseInfo e with(nolock)  on a.ParkingSpaceID = e.ID 
 inner join CRM_HouseInfo y with(nolock)  on a.HouseID = y.ID 
 left join System_users f  with(nolock)  on a.OperatorID = f.UserID 
 where (y.AncestorID + convert(varchar(20),y.ID) + '|' like  '%|' + '" + HouseID + @"' + '|%' or  e.AncestorID + convert(varchar(20),e.ID) + '|' like  '%|' + '" + HouseID + @"' + '|%' ) and a.CustomerID<>@CustomerID ";
                            if (tempSql != "")
                                sqlSentence += tempSql;
                            sqlSentence += "order by y.OrderStr  \n";
                            // This branch differs from the one above only in the CustomerID test:
                            // here the car must belong to the buyer.
                            sqlSentence += " end \n else \n begin \n"
                            +
                            @" select a.*,b.CustomerID CustomerNum,b.CustomerName,c.CustomerID OwnerCustomerNum,isnull(c.CustomerName,a.carOwnerCustomerName)  OwnerCustomerName, 
 d.ParamValueName AutoTypeName ,e.HouseName ParkingSpaceName,f.UserName OperatorName,y.HouseName 
 from Wygl_Tenement_AutoRecord a  with(nolock)  
 left join Wygl_Tenement_CustomerInfo b with(nolock)  on a.CustomerID = b.ID 
 left join Wygl_Tenement_CustomerInfo c with(nolock)  on a.OwnerCustomerID = c.ID 
 left join System_ParamValue d with(nolock)  on a.AutoTypeID = d.ParamValueID and d.ParamTypeID='30250005' 
 left join CRM_HouseInfo e with(nolock)  on a.ParkingSpaceID = e.ID 
 inner join CRM_HouseInfo y with(nolock)  on a.HouseID = y.ID 
 left join System_users f  with(nolock)  on a.OperatorID = f.UserID 
 where (y.AncestorID + convert(varchar(20),y.ID) + '|' like  '%|' + '" + HouseID + @"' + '|%' or  e.AncestorID + convert(varchar(20),e.ID) + '|' like  '%|' + '" + HouseID + @"' + '|%' ) and a.CustomerID=@CustomerID ";
                            if (tempSql != "")
                                sqlSentence += tempSql;
                            sqlSentence += "order by y.OrderStr  \n";
                            // The first end closes the Flag if/else, and the second end closes the
                            // outer else block.
                            sqlSentence += " end \n end \n";
                DataTable retTable = new DataTable();
                // The IF branches exclude each other, so exactly one SELECT runs and the batch
                // fills a single table.
                ReturnCode retValue = DataSource.Query(sqlSentence, null, retTable);
                if (retValue.Code < 0)
                {
                    throw new Exception(retValue.Message);
                }
                return retTable;
            }
            catch (Exception e)
            {
                throw new Exception("查询客户车辆失败！原因：" + e.Message);
            }
        }

        ///<summary>
        ///车辆查询
        ///</summary>
        public DataTable BindAutoRecord(int pageSize, int currentPage, out int totalCount, long HouseID, string Flag, string AutoID, string SiteID, string CustomerName, string OwnerCustomerName, string IsParkingSpace, string IsUsing, string AutoType, string sParkingExpiryEndDate)
        {
            // Takes the same filter arguments as the unpaged overload, plus a parking expiry
            // cut-off. currentPage is zero-based, and totalCount returns the number of matching
            // rows before paging.
            string tempSql = "";
            if (AutoID != "") tempSql += " and a.AutoID like '%" + SqlText(AutoID) + "%' \n";
            if (SiteID != "") tempSql += " and a.SiteID like '%" + SqlText(SiteID) + "%' \n";
            if (CustomerName != "") tempSql += " and b.CustomerName like '%" + SqlText(CustomerName) + "%' \n";
            if (OwnerCustomerName != "") tempSql += " and c.CustomerName like '%" + SqlText(OwnerCustomerName) + "%' \n";
            if (IsUsing == "0") tempSql += " and isnull(a.IsUsing,0) = 0 \n";
            if (IsUsing == "1") tempSql += " and isnull(a.IsUsing,0) = 1 \n";
            if (IsParkingSpace == "0")
            {
                tempSql += " and a.ParkingSpaceID = 0 \n";
            }
            if (IsParkingSpace == "1")
            {
                tempSql += " and a.ParkingSpaceID <> 0 \n";
            }

            if (AutoType != "")
            {
                tempSql += " and d.ParamValueName like '%" + SqlText(AutoType) + "%' \n";
            }

            //临停缴费-记一卡通到期时间查询
            if (!string.IsNullOrEmpty(sParkingExpiryEndDate))
            {
                // Keeps cars whose ParkingExpiryEndDate falls before the day after the given date,
                // so every time on that date itself still matches. DATEADD moves the date one day
                // forward, and style 121 cut to 10 characters gives a yyyy-mm-dd string to compare
                // against.
                tempSql += @" and a.ParkingExpiryEndDate < convert(varchar(10),DATEADD(day,1,'" + SqlText(sParkingExpiryEndDate) + @"'),121) 
";
            }
            


            try
            {
                StringBuilder strSql = new StringBuilder();
                StringBuilder strFirst = new StringBuilder();
                StringBuilder strSecond = new StringBuilder();
                StringBuilder strInfo = new StringBuilder();
                StringBuilder strParkingSpace = new StringBuilder();
                StringBuilder strNot = new StringBuilder();
                StringBuilder strYes = new StringBuilder();

                // strInfo holds the FROM, JOIN and WHERE shared by the page query and the count
                // query, so both see the same rows.
                strInfo.AppendLine(" from Wygl_Tenement_AutoRecord a  with(nolock)  ");
                strInfo.AppendLine(" left join Wygl_Tenement_CustomerInfo b  with(nolock)  on a.CustomerID = b.ID  ");
                strInfo.AppendLine(" left join Wygl_Tenement_CustomerInfo c  with(nolock)  on a.OwnerCustomerID = c.ID  ");
                strInfo.AppendLine(" left join System_ParamValue d  with(nolock)  on a.AutoTypeID = d.ParamValueID and d.ParamTypeID='30250005'  ");
                strInfo.AppendLine(" left join CRM_HouseInfo e  with(nolock)  on a.ParkingSpaceID = e.ID  ");
                strInfo.AppendLine(" inner join CRM_HouseInfo y  with(nolock)  on a.HouseID = y.ID  ");
                strInfo.AppendLine(" left join System_users f  with(nolock)  on a.OperatorID = f.UserID  ");

                strInfo.AppendLine("  where (y.AncestorID + convert(varchar(20),y.ID) + '|' like  '%|' + '" + HouseID + "' + '|%' or  e.AncestorID + convert(varchar(20),e.ID) + '|' like  '%|' + '" + HouseID + "' + '|%' ) ");

                if (tempSql != "")
                {
                    strInfo.AppendLine(tempSql);
                }
                // strParkingSpace, strNot and strYes are filter fragments. Each one is appended
                // right after strFirst, which ends inside the numbered subquery's WHERE, and again
                // right after strSecond, which ends inside the count query's WHERE. This keeps the
                // paged rows and the total in step.
                if (IsParkingSpace == "0")
                {
                    strParkingSpace.AppendLine(" and a.ParkingSpaceID = 0  ");
                }
                if (IsParkingSpace == "1")
                {
                    strParkingSpace.AppendLine(" and a.ParkingSpaceID <> 0  ");
                }
                strNot.AppendLine(" and a.CustomerID<>@CustomerID ");
                strYes.AppendLine(" and a.CustomerID=@CustomerID ");

                strFirst.AppendLine("select * from ( ");
                // row_number over y.OrderStr numbers the filtered rows so one page can be cut out.
                // ParkingExpiryDate joins the begin and end dates as "begin~end", and it is NULL
                // when either date is NULL.
                strFirst.AppendLine(" select row_number()over (order by y.OrderStr ) rowIndex,a.ID,a.AutoID,a.SiteID,a.CarOwnerPhone,a.IsUsing,a.RegisterDate,b.CustomerID CustomerNum,b.CustomerName,c.CustomerID OwnerCustomerNum,isnull(c.CustomerName,a.carOwnerCustomerName)  OwnerCustomerName, ");
                strFirst.AppendLine(" d.ParamValueName AutoTypeName ,e.HouseName ParkingSpaceName,f.UserName OperatorName,y.HouseName,convert(varchar(10),a.ParkingExpiryBeginDate,121)+'~'+convert(varchar(10),a.ParkingExpiryEndDate,121) as ParkingExpiryDate ");
                strFirst.AppendLine(strInfo.ToString());
                strSecond.AppendLine(" )info ");
                // With pageSize 20, currentPage 0 selects rowIndex 1 to 20, and currentPage 2
                // selects 41 (20*2+1) to 60 (20*3).
                strSecond.AppendLine(" where info.rowIndex between " + (pageSize * currentPage + 1) + " and  " + pageSize * (currentPage + 1));
                strSecond.AppendLine(" select COUNT(1) ");
                strSecond.AppendLine(strInfo.ToString());


                // This is the same server-side branching as the unpaged overload: with no current
                // sale it lists all cars under the house, otherwise Flag '0' excludes the buyer's
                // cars and any other Flag keeps only them.
                strSql.AppendLine("  if not exists(select 1 from Wygl_Tenement_Sales  with(nolock)  where HouseID=" + HouseID + " and TenementStatus='1') ");
                strSql.AppendLine(" begin \n");
                strSql.AppendLine(strFirst.ToString());
                strSql.AppendLine(strParkingSpace.ToString());
                strSql.AppendLine(strSecond.ToString());
                strSql.AppendLine(strParkingSpace.ToString());
                strSql.AppendLine(" end \n");
                strSql.AppendLine(" else \n");
                strSql.AppendLine(" begin \n");
                // @CustomerID is declared inside this block because only the sold-house branches
                // use it.
                strSql.AppendLine(" declare @CustomerID bigint \n");
                strSql.AppendLine(" select @CustomerID = CustomerID from Wygl_Tenement_Sales  with(nolock)  where HouseID=" + HouseID + " and TenementStatus='1' \n");
                strSql.AppendLine(" if ('" + SqlText(Flag) + "'='0') \n");
                strSql.AppendLine("  begin \n");
                strSql.AppendLine(strFirst.ToString());
                strSql.AppendLine(strNot.ToString());
                strSql.AppendLine(strSecond.ToString());
                strSql.AppendLine(strNot.ToString());
                strSql.AppendLine(" end \n");
                strSql.AppendLine(" else \n");
                strSql.AppendLine(" begin \n");
                strSql.AppendLine(strFirst.ToString());
                strSql.AppendLine(strYes.ToString());
                strSql.AppendLine(strSecond.ToString());
                strSql.AppendLine(strYes.ToString());
                strSql.AppendLine(" end \n");
                strSql.AppendLine(" end \n");
                DataSet ds = new DataSet();
                // The batch returns two result sets, the page and then the count, so Tables[0] is
                // the page and Tables[1] holds one count cell. If fewer tables come back, the
                // indexing throws, and the catch wraps that message.
                DataSource.Query(strSql.ToString(), ds);
                totalCount = BelleRia.Base.PublicFuction.CNullToInt(ds.Tables[1].Rows[0][0]);
                return ds.Tables[0];
            }
            catch (Exception e)
            {
                throw new Exception("查询客户车辆失败！原因：" + e.Message);
            }
        }

        ///<summary>
        ///增加车辆
        ///</summary>
        public string AddAutoRecord(long CustomerID, long HouseID, string SiteID, string AutoID, string AutoBodyID, string AutoMotorID, string AutoColorID, string AutoTypeID, long OwnerCustomerID, string Remark)
        {
            // Passes ParkingSpaceID 0, which the listing filters treat as a car with no parking
            // space.
            return AddAutoRecord(CustomerID, HouseID, SiteID, AutoID, AutoBodyID, AutoMotorID, AutoColorID, AutoTypeID, OwnerCustomerID, Remark, 0);
        }

        ///<summary>
        ///增加车辆
        ///</summary>
        public string AddAutoRecord(long CustomerID, long HouseID, string SiteID, string AutoID, string AutoBodyID, string AutoMotorID, string AutoColorID, string AutoTypeID, long OwnerCustomerID, string Remark, long ParkingSpaceID)
        {
            try
            {
                string sqlSentence;
                // The insert and the SCOPE_IDENTITY read run in one batch, so the value read is
                // the new row's identity, which is returned as a string. OperatorID comes from
                // Session["UserID"] and CreateDate from the server clock, and the color and type
                // ids are written as quoted strings.
                sqlSentence = "declare @MaxID bigint \ninsert into Wygl_Tenement_AutoRecord"
                            + "(CustomerID,HouseID,SiteID,AutoID,AutoBodyID,AutoMotorID,AutoColorID,AutoTypeID,OwnerCustomerID,Remark,ParkingSpaceID,OperatorID,CreateDate) \n"
                            + "values(" + CustomerID + "," + HouseID + ",'" + SqlText(SiteID) + "','" + SqlText(AutoID) + "','" + SqlText(AutoBodyID) + "','" + SqlText(AutoMotorID) + "','" + SqlText(AutoColorID) + "','" + SqlText(AutoTypeID) + "'," + OwnerCustomerID + ",'" + SqlText(Remark) + "'," + ParkingSpaceID.ToString() + "," + HttpContext.Current.Session["UserID"].ToString() + ",getdate()) \n"
                            + "select @MaxID=SCOPE_IDENTITY() \n"
                            + "select @MaxID MaxID";
                DataTable retTable = new DataTable();
                ReturnCode retValue = DataSource.Query(sqlSentence, null, retTable);
                if (retValue.Code < 0)
                {
                    throw new Exception(retValue.Message);
                }
                // If the batch gives back no row, Rows[0] throws and the catch rethrows its
                // message.
                return PublicFuction.CNullToStr(retTable.Rows[0]["MaxID"]);
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        ///<summary>
        ///增加车辆
        ///</summary>
        public string AddAutoRecord(long CustomerID, long HouseID, string SiteID, string AutoID, string AutoBodyID, string AutoMotorID, string AutoColorID, string AutoTypeID, long OwnerCustomerID, string Remark, long ParkingSpaceID, string IsUsing, string CarOwnerCustomerName, string IcCard, string RegisterDate, string ParkingExpiryBeginDate, string ParkingExpiryEndDate, string CarOwnerPhone, string UseCustomerName, string CarRoomNo)
        {
            try
            {
                string sqlSentence;
                // An empty IsUsing is stored as NULL, which the listings count as 0 through
                // isnull; a null IsUsing throws on Equals, and the catch rethrows that message.
                // The date arguments go in as quoted text, so their format must be one the server
                // can convert.
                sqlSentence = "declare @MaxID bigint \ninsert into Wygl_Tenement_AutoRecord"
                            + "(CustomerID,HouseID,SiteID,AutoID,AutoBodyID,AutoMotorID,AutoColorID,AutoTypeID,OwnerCustomerID,Remark,ParkingSpaceID,IsUsing,CarOwnerCustomerName,OperatorID,CreateDate,IcCard,RegisterDate,ParkingExpiryBeginDate,ParkingExpiryEndDate,CarOwnerPhone,UseCustomerName,CarRoomNo) \n"
                            + "values(" + CustomerID + "," + HouseID + ",'" + SqlText(SiteID) + "','" + SqlText(AutoID) + "','" + SqlText(AutoBodyID) + "','" + SqlText(AutoMotorID) + "','" + SqlText(AutoColorID) + "','" + SqlText(AutoTypeID) + "'," + OwnerCustomerID + ",'" + SqlText(Remark) + "'," + ParkingSpaceID.ToString() + "," + (IsUsing.Equals("") ? "null" : "'" + SqlText(IsUsing) + "'") + " ,'" + SqlText(CarOwnerCustomerName) + "'," + HttpContext.Current.Session["UserID"].ToString() + ",getdate(),'" + SqlText(IcCard) + "','" + SqlText(RegisterDate) + "','" + SqlText(ParkingExpiryBeginDate) + "','" + SqlText(ParkingExpiryEndDate) + "','" + SqlText(CarOwnerPhone) + "','" + SqlText(UseCustomerName) + "','" + SqlText(CarRoomNo) + "') \n"
                            + "select @MaxID=SCOPE_IDENTITY() \n"
                            + "select @MaxID MaxID";
                DataTable retTable = new DataTable();
                ReturnCode retValue = DataSource.Query(sqlSentence, null, retTable);
                if (retValue.Code < 0)
                {
                    throw new Exception(retValue.Message);
                }
                return PublicFuction.CNullToStr(retTable.Rows[0]["MaxID"]);
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        ///<summary>
        ///修改车辆
        ///</summary>
        public void EditAutoRecord(long ID, string SiteID, string AutoID, string AutoBodyID, string AutoMotorID, string AutoColorID, string AutoTypeID, long OwnerCustomerID, string Remark)
        {
            // Passes ParkingSpaceID 0, so this overload also clears any parking space the car had.
            EditAutoRecord(ID, SiteID, AutoID, AutoBodyID, AutoMotorID, AutoColorID, AutoTypeID, OwnerCustomerID, Remark, 0);
        }

        ///<summary>
        ///修改车辆
        ///</summary>
        public void EditAutoRecord(long ID, string SiteID, string AutoID, string AutoBodyID, string AutoMotorID, string AutoColorID, string AutoTypeID, long OwnerCustomerID, string Remark, long ParkingSpaceID)
        {
            try
            {
                string sqlSentence;
                // Every listed column is overwritten, so callers must pass the current values of
                // fields they are not changing. IsUsing is forced to 1 and LastUpdateDateTime is
                // stamped, while CustomerID and HouseID keep their stored values.
                sqlSentence = "update Wygl_Tenement_AutoRecord set"
                            + " SiteID='" + SqlText(SiteID) + "',AutoID='" + SqlText(AutoID) + "',AutoBodyID='" + SqlText(AutoBodyID)
                            + "',AutoMotorID='" + SqlText(AutoMotorID) + "',AutoColorID='" + SqlText(AutoColorID) + "',AutoTypeID='" + SqlText(AutoTypeID)
                            + "',OwnerCustomerID=" + OwnerCustomerID + ",Remark='" + SqlText(Remark) + "',ParkingSpaceID=" + ParkingSpaceID.ToString() + ",IsUsing=1,LastUpdateDateTime=GETDATE() where ID=" + ID + " \n";
                ReturnCode retValue = DataSource.Execute(sqlSentence, null);
                if (retValue.Code < 0)
                {
                    throw new Exception(retValue.Message);
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        ///<summary>
        ///修改车辆
        ///</summary>
        public void EditAutoRecord(long ID, string SiteID, string AutoID, string AutoBodyID, string AutoMotorID, string AutoColorID, string AutoTypeID, long OwnerCustomerID, string Remark, long ParkingSpaceID, string IsUsing, string CarOwnerCustomerName, string IcCard, string RegisterDate, string ParkingExpiryBeginDate, string ParkingExpiryEndDate, string CarOwnerPhone, string UseCustomerName, string CarRoomNo)
        {
            try
            {
                string sqlSentence;
                // Unlike the shorter overload, IsUsing comes from the caller and is written as a
                // quoted value; a null IsUsing throws at ToString before any SQL runs.
                sqlSentence = "update Wygl_Tenement_AutoRecord set"
                            + " SiteID='" + SqlText(SiteID) + "',AutoID='" + SqlText(AutoID) + "',AutoBodyID='" + SqlText(AutoBodyID)
                            + "',AutoMotorID='" + SqlText(AutoMotorID) + "',AutoColorID='" + SqlText(AutoColorID) + "',AutoTypeID='" + SqlText(AutoTypeID)
                            + "',OwnerCustomerID=" + OwnerCustomerID + ",Remark='" + SqlText(Remark) + "',ParkingSpaceID=" + ParkingSpaceID.ToString() + ",IsUsing='" + SqlText(IsUsing.ToString()) + "',CarOwnerCustomerName='" + SqlText(CarOwnerCustomerName) + "',IcCard='" + SqlText(IcCard) + "',RegisterDate='" + SqlText(RegisterDate) + "',ParkingExpiryBeginDate='" + SqlText(ParkingExpiryBeginDate) + "',ParkingExpiryEndDate='" + SqlText(ParkingExpiryEndDate) + "',CarOwnerPhone='" + SqlText(CarOwnerPhone) + "',UseCustomerName='" + SqlText(UseCustomerName) + "',CarRoomNo='" + SqlText(CarRoomNo) + "',LastUpdateDateTime=GETDATE() where ID=" + ID + " \n";
                ReturnCode retValue = DataSource.Execute(sqlSentence, null);
                if (retValue.Code < 0)
                {
                    throw new Exception(retValue.Message);
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        ///<summary>
        ///删除车辆
        ///</summary>
        public void DeleteAutoRecord(long ID)
        {
            try
            {
                string sqlSentence;
                // Removes the single row with this ID; the code here touches no other table.
                sqlSentence = "delete from  Wygl_Tenement_AutoRecord  where ID=" + ID + " \n";
                ReturnCode retValue = DataSource.Execute(sqlSentence, null);
                if (retValue.Code < 0)
                {
                    throw new Exception(retValue.Message);
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        ///<summary>
        ///通过产权编号查询车辆信息
        ///</summary>
        public DataTable FindAutoRecord(string HouseID)
        {
            try
            {
                // Returns a blank vehicle template for a house rather than stored cars. The
                // vehicle columns are NULL or constants (IsUsing 1, PhotofileID 0), and only the
                // current buyer (TenementStatus '1') and current tenant (IsCeased=1) are filled
                // in. Starting from CRM_HouseInfo keeps one row for the house even with no sale or
                // rent, but several matching sale or rent rows multiply it.
                string strSql = @" select a.CustomerID,b.CustomerID CustomerNum,b.CustomerName,null OwnerCustomerNum,null OwnerCustomerName,null SiteID,null AutoID,null AutoBodyID,null IcCard, null AutoMotorID,null AutoColorID,null AutoTypeID,null OwnerCustomerID,null Remark,0 PhotofileID,'' PhotoURL ,1 IsUsing,d.CustomerName RentCustomerName, 
 0 OperatorID,null OperatorName,null CreateDate,null ParkingExpiryBeginDate,null ParkingExpiryEndDate,null CarOwnerPhone,null UseCustomerName,null CarRoomNo 
 from CRM_HouseInfo a0  
     left join Wygl_Tenement_Sales a on a0.ID=a.HouseID and a.TenementStatus='1' 
     left join Wygl_Tenement_CustomerInfo b on a.CustomerID = b.ID 
     left join Wygl_Tenement_RentMaster c on a0.ID = c.HouseID and c.IsCeased=1 
     left join Wygl_Tenement_CustomerInfo d on c.RentCustomerID = d.ID 
 where a0.ID='" + SqlText(HouseID) + @"'
";
                DataTable retTable = new DataTable();
                ReturnCode retValue = DataSource.Query(strSql, null, retTable);
                if (retValue.Code < 0)
                {
                    throw new Exception(retValue.Message);
                }
                return retTable;
            }
            catch (Exception e)
            {
                throw new Exception("查询车辆信息失败！原因：" + e.Message);
            }
        }

        //查询房源，入口的房源编号跟收费的房源是否一致
        public DataTable GetHouse(string CustomerID, string UserID, string HouseID)
        {
            string sSql = "";
            // A customer of "0" is treated the same as no customer.
            if (CustomerID == "0") CustomerID = "";
            // With both a customer and a house, the query lists Reskind 9 houses the customer
            // holds a current sale for, plus those the customer rents with IsCeased=1 (names
            // prefixed "(租)"), limited to houses tied to UserID in CRM_OperatorHouse. HouseID only
            // gates this branch; the SQL does not use it, and UNION drops duplicate rows.
            if (CustomerID != "" && HouseID != "")
            {
                sSql = @"select a.HouseID, b.HouseName
from Wygl_Tenement_Sales a
left join CRM_HouseInfo b on b.ID = a.HouseID
left join CRM_OperatorHouse x on x.AncestorID like '%|' + convert(varchar(20),b.ID) + '|%' or b.AncestorID + convert(varchar(20),b.ID) + '|'  like + '%|' + convert(varchar(20),x.HouseID) + '|%'
where a.CustomerID = '" + SqlText(CustomerID) + "' and a.TenementStatus = 1 and b.Reskind=9 and x.OperatorCode = '" + SqlText(UserID) + @"'
 union 
select  a.HouseID, '(租)'+b.HouseName as HouseName
from Wygl_Tenement_RentMaster a
left join CRM_HouseInfo b on b.ID = a.HouseID
left join CRM_OperatorHouse x on x.AncestorID like '%|' + convert(varchar(20),b.ID) + '|%' or b.AncestorID + convert(varchar(20),b.ID) + '|'  like + '%|' + convert(varchar(20),x.HouseID) + '|%'
where a.RentCustomerID = '" + SqlText(CustomerID) + "' and a.IsCeased = 1 and b.Reskind=9 and x.OperatorCode = '" + SqlText(UserID) + "'";
            }
            // With no customer, only the given house is returned, and only when its reskind is
            // '9'. When HouseID is empty, neither branch runs and sSql stays empty.
            if (CustomerID == "" && HouseID != "")
            {
                sSql += " select ID HouseID,HouseName from crm_houseinfo where reskind = '9' and ID = '" + SqlText(HouseID) + "'";
            }
            DataTable retTable = new DataTable();
            // The ReturnCode is ignored, so a failed query comes back as an empty table.
            DataSource.Query(sSql, null, retTable);
            return retTable;
        }

        ///<summary>
        ///查询车辆信息
        ///</summary>
        public DataTable FindAutoRecord(long ID)
        {
            try
            {
                // Loads one car by primary key with its customer, owner, photo URL (through
                // PhotofileID), operator name and current tenant. The tenant comes from rent
                // records with IsCeased=1 on the same house, so several such records return
                // several rows for one car.
                string strSql = @" select a.*,b.CustomerID CustomerNum, b.CustomerName,c.CustomerID OwnerCustomerNum,isnull(c.CustomerName,a.carOwnerCustomerName)  OwnerCustomerName,d.URL PhotoURL,n.CustomerName RentCustomerName,u.UserName OperatorName  from Wygl_Tenement_AutoRecord a 
 left join Wygl_Tenement_CustomerInfo b on a.CustomerID = b.ID 
 left join Wygl_Tenement_CustomerInfo c on a.OwnerCustomerID = c.ID 
 left join System_file d on a.PhotofileID=d.FileID 
 left join system_users u on a.operatorID=u.UserID 
 left join Wygl_Tenement_RentMaster m on a.HouseID = m.HouseID and m.IsCeased=1 
 left join Wygl_Tenement_CustomerInfo n on m.RentCustomerID = n.ID 
 where a.ID=" + ID + @" 
";
                DataTable retTable = new DataTable();
                ReturnCode retValue = DataSource.Query(strSql, null, retTable);
                if (retValue.Code < 0)
                {
                    throw new Exception(retValue.Message);
                }
                return retTable;
            }
            catch (Exception e)
            {
                throw new Exception("查询车辆信息失败！原因：" + e.Message);
            }
        }

        /// <summary>
        /// All values, ids included, are written as quoted strings. The ReturnCode's Code is
        /// returned as it is, negative on failure, instead of being thrown.
        /// </summary>
        public int AddAutoReservation(string AutoID, string AutoType, string HouseID, string CustomerID, string ReservationTime, string AutoColor, string Remark)
        {
            string sqlSentence = "INSERT INTO Wygl_Tenement_AutoReservation(CustomerID,HouseID,AutoID,AutoColorID,AutoTypeID,AutoDescription,ReservationTime) \r\n" +
                                 "VALUES('" + SqlText(CustomerID) + "','" + SqlText(HouseID) + "','" + SqlText(AutoID) + "','" + SqlText(AutoColor) + "','" + SqlText(AutoType) + "','" + SqlText(Remark) + "','" + SqlText(ReservationTime) + "') \r\n";
            ReturnCode retValue = DataSource.Execute(sqlSentence, null);
            return retValue.Code;
        }

        //查询预约车辆
        public DataTable QueryAutoReservation(string strWhere)
        {
            // The CRM_OperatorHouse join uses the same two-way ancestor match as FindAutoRecord,
            // so the operator sees reservations for houses above or below an assignment, once per
            // matching assignment row.
            string sqlSentence = @"SELECT A.AutoID,A.ReservationTime,B.CustomerName,C.HouseName,D.ParamValueName as AutoType,E.ParamValueName as AutoColor FROM Wygl_Tenement_AutoReservation A 
LEFT JOIN [Wygl_Tenement_CustomerInfo] B ON A.CustomerID=B.ID 
LEFT JOIN [Crm_HouseInfo] C ON A.HouseID=C.ID 
LEFT JOIN System_ParamValue D ON A.AutoTypeID=D.ParamValueID AND D.ParamTypeID='30250005' 
LEFT JOIN System_ParamValue E ON A.AutoColorID=E.ParamValueID AND E.ParamTypeID='30250000' 
LEFT JOIN CRM_OperatorHouse x on x.AncestorID like '%|' + convert(varchar(20),C.ID) + '|%' or C.AncestorID + convert(varchar(20),C.ID) + '|' like + '%|' + convert(varchar(20),x.HouseID) + '|%'
";
            // "1=1" lets strWhere always begin with " AND ...". The operator filter from
            // Session["UserID"] applies before any caller filter.
            sqlSentence += " Where 1=1 AND x.OperatorCode='" + HttpContext.Current.Session["UserID"].ToString() + "'";
            // A null strWhere adds no filter; a non-null one is appended raw, so it must start
            // with a space and AND.
            if (strWhere != null)
            {
                sqlSentence += strWhere;
            }
            // Rows come back in A.ID order, which is the order the reservations were inserted if
            // A.ID is an identity column.
            sqlSentence += " Order By A.ID ";
            DataTable dt = new DataTable();
            DataSource.Query(sqlSentence, null, dt);
            return dt;
        }
    }
}
