/*
 * Builds paged and unpaged SQL queries over deposit detail rows in
 * Wygl_Charge_ChargeDepositDetail, joined to customer, house, parameter, subject, user and bill
 * tables, on top of PaginationQuery. Each constructor hands the key-select, data-select,
 * from/join, where and order fragments to the base; SetWhereSql then appends filters taken from
 * the bind condition to WhereSql and registers it again. In the New class, GetBufferKeyNew resets
 * the filter, builds a recursive house cte and runs the page-key query and the count in one batch,
 * caching the keys and the condition under a session-based key. BindDataNew then fetches full rows
 * for those keys, and other methods return all matching rows, per-precinct balance totals or
 * stored-procedure results.
 */
using System;
using System.Linq;

using System.Data;
using System.Data.SqlClient;
using System.Collections;

using BelleRia;
using BelleRia.Base;
using BelleRia.Ado;

namespace WyglClass.Charge
{
    /// <summary>
    /// 押金发生多表查询
    /// </summary>
    public class DepositOccurDetailMultiple : PaginationQuery
    {
        #region 变量

        /// <summary>
        /// Operator code used by SetWhereSql to keep only rows whose house is linked to this
        /// operator; it goes through Convert.ToInt64, so non-numeric text throws there.
        /// </summary>
        private string UserID = string.Empty;

        #endregion

        #region 构造函数

        /// <summary>
        /// Every fragment is registered with the base before any query runs; the buffer key is
        /// SessionID + "_PRIMARYBUFFERKEY", so two instances built with the same session share
        /// cached data.
        /// </summary>
        public DepositOccurDetailMultiple(string SessionID, string UserID)
        {
            this.UserID = UserID;
            base.DefineBusinessKey(SessionID + "_PRIMARYBUFFERKEY");
            base.DefineSelectKeySql(GetSelectKeySql());
            base.DefineSelectDataSql(GetSelectDataSql());
            base.DefineFromAndJoinSql(GetFromAndJoinSql());
            base.DefineWhereSql(GetWhereSql());
            base.DefineOrderSql(GetOrderSql());
        }

        #endregion

        #region 私有方法

        /// <summary>
        /// Only the three identifying columns are selected for buffering; distinct is needed
        /// because the x and z joins can return the same detail row several times.
        /// </summary>
        private string GetSelectKeySql()
        {
            return "select distinct a.ID, a.CustomerID, a.ChargeID\r\n";
        }

        private string GetSelectDataSql()
        {
            // Style 120 trimmed to 19 characters gives the date and time without milliseconds; the
            // parameter joins c and d supply the square-type and charge-item names.
            return "select distinct a.ID, a.CustomerID, a.ChargeID, b.CustomerName, f.HouseName, d.ParamValueName ChargeItemName, c.ParamValueName SquareTypeName, e.SubjectName, a.BeforeBalance, a.OccurBalance, a.AfterBalance, Convert(varchar(19),a.OperatorDate,120) OperatorDate, g.UserName, a.MainID\r\n";
        }

        /// <summary>
        /// z matches an operator house when its AncestorID path contains the record house ID, or
        /// when y's path plus its own ID contains z.HouseID. For example, y.AncestorID '|1|5|' with
        /// ID 9 gives '|1|5|9|', which matches '%|5|%' for z.HouseID 5. So z covers houses above,
        /// below or equal to the record's house.
        /// </summary>
        private string GetFromAndJoinSql()
        {
            //下面修改由于不同operator管理同一个收费项目产生的冲突 117566
            return "from Wygl_Charge_ChargeDepositDetail a with (nolock) \r\nleft join Wygl_Tenement_CustomerInfo b  with (nolock) on b.ID = a.CustomerID\r\nleft join System_ParamValue c  with (nolock) on c.ParamTypeID = '30350002' and c.ParamValue = a.SquareTypeID\r\nleft join System_ParamValue d  with (nolock) on d.ParamTypeID = '30350004' and d.ParamValue = a.ChargeID\r\nleft join Wygl_Charge_SysSubject e  with (nolock) on e.SubjectCode = a.SubjectCode\r\nleft join CRM_HouseInfo f  with (nolock) on f.ID = a.HouseID\r\nleft join System_Users g  with (nolock) on g.UserID = a.UserID\r\nleft join Wygl_Tenement_Sales x  with (nolock) on x.CustomerID = a.CustomerID\r\nleft join CRM_HouseInfo y  with (nolock) on y.ID = a.HouseID\r\nleft join CRM_OperatorHouse z  with (nolock) on z.AncestorID like '%|' + convert(varchar(20),y.ID) + '|%' or y.AncestorID + convert(varchar(20),y.ID) + '|' like + '%|' + convert(varchar(20),z.HouseID) + '|%'\r\n";
        }

        /// <summary>
        /// "1 = 1" lets every appended fragment start with " and"; a null IsCanceled counts as 0,
        /// so only rows flagged 1 are dropped.
        /// </summary>
        private string GetWhereSql()
        {
            return "where 1 = 1 and isnull(a.IsCanceled, 0) <> 1";
        }

        private string GetOrderSql()
        {
            return " order by a.CustomerID, a.ChargeID";
        }

        #endregion


        /// <summary>
        /// Appends to the current WhereSql instead of rebuilding it, so a second call on the same
        /// instance repeats every filter. GetStandardWhereSql returns a fragment and fills ht with
        /// the keys of the condition.
        /// </summary>
        public override void SetWhereSql(string BindCondition)
        {
            Hashtable ht = new Hashtable();
            this.WhereSql += GetStandardWhereSql(BindCondition, out ht);
            // The filter matches a record when its house's path plus its own ID contains the given
            // ID, so choosing a parent house also matches every house below it. Single quotes are
            // doubled before embedding.
            if (ht.ContainsKey("HouseID"))
            {
                //下面修改由于不同operator管理同一个收费项目产生的冲突 117566
                WhereSql += " and y.AncestorID + convert(varchar(10),y.ID) + '|' like '%|" + ht["HouseID"].ToString().Replace("'", "''") + "|%'\r\n";
            }


            //下面修改由于不同operator管理同一个收费项目产生的冲突 117566
            WhereSql += " and z.OperatorCode = " + Convert.ToInt64(this.UserID) + "\r\n";


            // Filters are added only for values exactly 10 characters long (yyyy-MM-dd). Comparing
            // the style-120 date text as a string makes the begin day inclusive whatever the time
            // of day.
            if (ht.ContainsKey("BeginDate") && ht["BeginDate"].ToString().Length == 10)
            {
                WhereSql += " and Convert(varchar(10),a.OperatorDate,120) >= '" + ht["BeginDate"].ToString().Replace("'", "''") + "'\r\n";
            }

            // Comparing date text, not datetime, keeps the whole end day: any time on that day
            // still gives text equal to EndDate.
            if (ht.ContainsKey("EndDate") && ht["EndDate"].ToString().Length == 10)
            {
                WhereSql += " and Convert(varchar(10),a.OperatorDate,120) <= '" + ht["EndDate"].ToString().Replace("'", "''") + "'\r\n";
            }

            // The accumulated text must be passed back to the base, because the queries the base
            // builds read its registered where fragment.
            base.DefineWhereSql(WhereSql);
        }
    }
    /// <summary>
    /// 押金发生多表查询New
    /// </summary>
    public class DepositOccurDetailMultipleNew : PaginationQuery
    {
        
        #region 构造函数
        //判断是否有过滤房间，true 代表：过了，反之，则没有过滤房间
        private bool IsHasHouse = false;
        //对用分布式得到结果集
        private string SubDBID = "1";

        /// <summary>
        /// Without a DBID, SubDBID stays "1", so BindDataNew and GetBufferKeyNew query the default
        /// data source.
        /// </summary>
        public DepositOccurDetailMultipleNew(string SessionID, string UserID)
        {
            this.UserID = UserID;
            base.DefineBusinessKey(SessionID + "_PRIMARYBUFFERKEY");
            base.DefineSelectKeySql(GetSelectKeySql());
            base.DefineSelectDataSql(GetSelectDataSql());
            base.DefineFromAndJoinSql(GetFromAndJoinSql());
            base.DefineWhereSql(GetWhereSql());
            base.DefineOrderSql(GetOrderSql());
        }

        /// <summary>
        /// Same setup as the two-argument constructor; a DBID above 1 makes the paged queries open
        /// a connection found by SubConnStringRouteByDBID.
        /// </summary>
        public DepositOccurDetailMultipleNew(string SessionID, string UserID, string DBID)
        {
            this.UserID = UserID;
            base.DefineBusinessKey(SessionID + "_PRIMARYBUFFERKEY");
            base.DefineSelectKeySql(GetSelectKeySql());
            base.DefineSelectDataSql(GetSelectDataSql());
            base.DefineFromAndJoinSql(GetFromAndJoinSql());
            base.DefineWhereSql(GetWhereSql());
            base.DefineOrderSql(GetOrderSql());
            this.SubDBID = DBID;
        }

        #endregion

        #region 私有方法

        /// <summary>
        /// Key columns of the buffer; GetBufferKeyNew builds its own key query with the same three
        /// columns plus RowNo.
        /// </summary>
        private string GetSelectKeySql()
        {
            return "select distinct a.ID, a.CustomerID, a.ChargeID\r\n";
        }

        private string GetSelectDataSql()
        {
            // ReportHouseName drops the text up to the first '>': for 'A>B>C', charindex is 2 and
            // len is 5, so substring from 3 for 3 gives 'B>C'; with no '>', charindex is 0 and the
            // whole name is kept. A detail row linked through l, m and n to more than one bill
            // record can appear once for each BillNum.
            return "select distinct a.ID, a.CustomerID, a.ChargeID, b.CustomerName, f.HouseName, substring(f.HouseName, charindex('>',f.HouseName) + 1, len(f.HouseName) - charindex('>',f.HouseName)) ReportHouseName, d.ParamValueName ChargeItemName, c.ParamValueName SquareTypeName, e.SubjectName, a.BeforeBalance, a.OccurBalance, a.AfterBalance, Convert(varchar(10),a.OperatorDate,120) OperatorDate, g.UserName, a.MainID, n.BillNum, h.HouseName PrecinctName,a.Remark\r\n";
        }

        private string GetFromAndJoinSql()
        {
            // No operator join here; GetBufferKeyNew and GetBindAllSql limit houses by joining a
            // recursive cte, and h supplies the precinct name through a.PrecinctID.
            return "from Wygl_Charge_ChargeDepositDetail a with (nolock) \r\nleft join Wygl_Tenement_CustomerInfo b with (nolock) on b.ID = a.CustomerID\r\nleft join System_ParamValue c with (nolock) on c.ParamTypeID = '30350002' and c.ParamValue = a.SquareTypeID\r\nleft join System_ParamValue d with (nolock) on d.ParamTypeID = '30350004' and d.ParamValue = a.ChargeID\r\nleft join Wygl_Charge_SysSubject e with (nolock) on e.SubjectCode = a.SubjectCode\r\nleft join CRM_HouseInfo f with (nolock) on f.ID = a.HouseID\r\nleft join System_Users g with (nolock) on g.UserID = a.UserID\r\nleft join CRM_HouseInfo h with (nolock) on h.ID = a.PrecinctID\r\nleft join Bill_BillDetailBusiness l with (nolock) on l.TableName = 'Wygl_Charge_ChargeDepositDetail' and l.BusinessID = a.ID\r\nleft join Bill_BillUsedDetail m with (nolock) on m.ID = l.BillDetailID\r\nleft join Bill_BillUsed n with (nolock) on n.ID = m.BillUsedID\r\n";
        }

        private string GetWhereSql()
        {
            // Unlike the first class there is no "1 = 1", so the fragment from GetStandardWhereSql
            // is placed directly after this condition.
            return "where isnull(a.IsCanceled, 0) <> 1";
        }

        private string GetOrderSql()
        {
            return " order by a.CustomerID, a.ChargeID";
        }

        #endregion


        /// <summary>
        /// Adds no house or operator filter; that limit comes from the cte built in
        /// GetBufferKeyNew. BeginDate is compared with the datetime column, so it means midnight of
        /// that day.
        /// </summary>
        public override void SetWhereSql(string BindCondition)
        {
            Hashtable ht = new Hashtable();
            this.WhereSql += GetStandardWhereSql(BindCondition, out ht);

            if (ht.ContainsKey("BeginDate") && ht["BeginDate"].ToString().Length == 10)
            {
                WhereSql += " and a.OperatorDate >= '" + ht["BeginDate"].ToString().Replace("'", "''") + "'\r\n";
            }

            // The end bound is the day after EndDate, exclusive, so rows at any time on the end
            // day stay in; for an EndDate of day D the filter is a.OperatorDate < D + 1.
            if (ht.ContainsKey("EndDate") && ht["EndDate"].ToString().Length == 10)
            {
                WhereSql += " and a.OperatorDate < '" + PublicFuction.CNullToDate(ht["EndDate"]).AddDays(1).ToString("yyyy-MM-dd") + "'\r\n";
            }

            base.DefineWhereSql(WhereSql);
        }
        /// <summary>
        /// 竣工结算免费需求调整新增--客户中心工程单独用查询方法
        /// </summary>
        /// <param name="BindCondition"></param>
        /// <returns></returns>
        public string SetBaseWhereSql(string BindCondition)
        {
            // Builds its fragment in a local string and returns it; WhereSql and the base
            // registration are left as they are, and dates are compared as style-120 text with
            // both ends inclusive.
            string strWhereSql = string.Empty;

            Hashtable ht = new Hashtable();
            strWhereSql += GetStandardWhereSql(BindCondition, out ht);


            if (ht.ContainsKey("BeginDate") && ht["BeginDate"].ToString().Length == 10)
            {
                strWhereSql += "and Convert(varchar(10),a.OperatorDate,120) >= '" + ht["BeginDate"].ToString().Replace("'", "''") + "'\r\n";
            }
            if (ht.ContainsKey("EndDate") && ht["EndDate"].ToString().Length == 10)
            {
                strWhereSql += "and Convert(varchar(10),a.OperatorDate,120) <= '" + ht["EndDate"].ToString().Replace("'", "''") + "'\r\n";
            }
            return strWhereSql;
        }
        /// <summary>
        /// 重写获取数据
        /// </summary>
        /// <param name="Restart"></param>
        /// <param name="CurrPage"></param>
        /// <param name="PageRows"></param>
        /// <param name="BindCondition"></param>
        /// <param name="TotalCount"></param>
        /// <returns></returns>
        public DataTable BindDataNew(bool Restart, int CurrPage, int PageRows, string BindCondition, out int TotalCount)
        {
            // TotalCount comes from GetBufferKeyNew and counts every match, not just this page.
            DataTable dataTable = new DataTable();
            DataTable tBufferKey = GetBufferKeyNew(Restart, BindCondition, CurrPage, PageRows, out TotalCount);
            // TotalCount is the count of all matches; the buffered keys are the requested page.
            if (tBufferKey.Rows.Count > 0)
            {
                // The buffered table already holds only the requested page, so the ID list starts
                // at position 1 and not at the page offset.
                string whereDataSql = "where a.ID in (" + base.GetStringArray(tBufferKey, 1, PageRows, "ID") + ")\r\n";
                string strBaseWhereSql = string.Empty;

                string strSql = string.Empty;
                ChargeDepositMultipleNew db_Charge = new ChargeDepositMultipleNew();
                // When role rights apply, charge items are limited to those granted to any role of
                // SystemUsers.UserID, the same rule the key query applies.
                if (db_Charge.NeedRoleRight())
                {
                    whereDataSql += " and a.ChargeID in (select ChargeItemID from System_RoleChargeDepositItem  with (nolock) where roleid in (select roleid from system_roleuser  with (nolock) where userid = " + SystemUsers.UserID + ")) \n";
                }
                // The data query reuses the registered select, joins and order, so rows come back
                // sorted by customer and charge item within the page.
                strSql = SelectDataSql + FromAndJoinSql + whereDataSql + OrderSql;
                ReturnCode tReturnCode = new ReturnCode();

                PaymentInfo info = new PaymentInfo();
                string SubConn = "";
                // DBIDs above 1 get a routed connection string that is decrypted before use; "1",
                // or a value that converts to 1 or less, uses the default source.
                if (PublicFuction.CNullToInt(this.SubDBID) > 1)
                {
                    SubConn = info.SubConnStringRouteByDBID(this.SubDBID);
                    SqlConnection DataConn = new SqlConnection(PublicFuction.Decrypt(SubConn));
                    tReturnCode = DataSource.Query(DataConn, strSql, null, dataTable);
                }
                else
                {
                    tReturnCode = DataSource.Query(strSql, null, dataTable);
                }
                // A return code of zero or below is treated as failure, and its Summary becomes
                // the exception message.
                if (tReturnCode.Code <= 0)
                {
                    throw new Exception(tReturnCode.Summary);
                }
            }
            // With no buffered keys no query runs, and the result is a new table with no columns
            // or rows.
            return dataTable;
        }
        /// <summary>
        /// 数据缓存-New
        /// </summary>
        /// <param name="Restart">是否重新获取条件集</param>
        /// <param name="BindCondition">查询条件</param>
        /// <returns></returns>
        public DataTable GetBufferKeyNew(bool Restart, string BindCondition)
        {
            // Fetches the first 50000 keys in one page and discards the total count.
            int TotalCount = 0;
            return GetBufferKeyNew(Restart, BindCondition, 1, 50000, out TotalCount);
        }

        /// <summary>
        /// 数据缓存-New
        /// </summary>
        /// <param name="Restart">是否重新获取条件集</param>
        /// <param name="BindCondition">查询条件</param>
        /// <param name="CurrPage">当前页码</param>
        /// <param name="PageRows">每页条数</param>
        /// <returns></returns>
        public DataTable GetBufferKeyNew(bool Restart, string BindCondition, int CurrPage, int PageRows, out int TotalCount)
        {
            // Both branches run the key query; the false branch only swaps in the condition cached
            // by an earlier call.
            TotalCount = 0;
            DataTable tBufferKey = new DataTable();
            if (Restart)
            {
                string strBaseWhereSql = string.Empty;
                ChargeDepositMultipleNew db_Charge = new ChargeDepositMultipleNew();
                // SetWhereSql appends to WhereSql, so each restart begins again from the base filter.
                base.DefineWhereSql(GetWhereSql());
                // Resetting to the base filter first keeps the appending SetWhereSql from stacking
                // filters from earlier restarts.
                SetWhereSql(BindCondition);
                string strPrecinctWhere = "";
                string strWhereNoLimit = "";
                Hashtable ht = new Hashtable();
                // Parsed again because the table filled inside SetWhereSql is local to that
                // method.
                GetStandardWhereSql(BindCondition, out ht);
                if (ht.ContainsKey("HouseID"))
                {
                    // Only digits and commas are kept, so "12, 34;x" becomes "12,34" before it
                    // goes into the in list.
                    string houseIDs = new string(PublicFuction.CNullToStr(ht["HouseID"]).Where(c => char.IsDigit(c) || c == ',').ToArray());
                    // The cte starts from the chosen houses and adds every descendant through
                    // ParentID, so a precinct ID also takes in its buildings and rooms.
                    strPrecinctWhere += ";with cte as (select ID from CRM_HouseInfo with (nolock) where ID in (" + houseIDs + ") \r\n" +
                            "union all select b.ID from CRM_HouseInfo b with (nolock) \r\n" +
                            "inner join cte c on b.ParentID = c.ID) \r\n";
                }
                else
                {
                    // With no house chosen, the cte starts from the houses linked to
                    // SystemUsers.UserID in CRM_OperatorHouse and adds their descendants.
                    strPrecinctWhere += ";WITH cte AS(SELECT h.ID FROM dbo.CRM_HouseInfo h with (nolock) \r\n" +
                        "inner join CRM_OperatorHouse o with (nolock) on h.ID=o.HouseID where OperatorCode =" + SystemUsers.UserID + "\r\n" +
                        "UNION ALL \r\n" +
                        "SELECT b.ID FROM dbo.CRM_HouseInfo b with (nolock) \r\n" +
                        "INNER JOIN cte c ON b.ParentID = c.ID) \r\n";
                }

                string strSqlCount = "";
                // The inner join to cte drops any detail row whose house is outside the tree;
                // distinct triples are counted so joined duplicates do not inflate the total.
                strSqlCount += strPrecinctWhere + "SELECT count(1) FROM ( \r\n" +
                         "     select distinct a.ID,a.CustomerID,a.ChargeID\r\n" +
                         "     from Wygl_Charge_ChargeDepositDetail a with (nolock) \r\n" +
                         "     left join Wygl_Tenement_CustomerInfo b with (nolock) on b.ID = a.CustomerID\r\n" +
                         "     left join CRM_HouseInfo y with (nolock) on y.ID = a.HouseID\r\n" +
                         "     inner JOIN cte on cte.ID = a.HouseID\r\n" +
                         WhereSql + "\r\n";
                if (db_Charge.NeedRoleRight())
                {
                    strSqlCount += string.Format(" and a.ChargeID in (select ChargeItemID from System_RoleChargeDepositItem with(nolock) where roleid in (select roleid from system_roleuser with(nolock) where userid = {0})) \n", SystemUsers.UserID);
                }
                strSqlCount += "  ) a \r\n";
                // ROW_NUMBER follows the same customer and charge-item order as OrderSql, so page
                // boundaries match the order BindDataNew returns.
                strWhereNoLimit += "SELECT dd.* FROM ( \r\n" +
                    " SELECT ROW_NUMBER() OVER(ORDER BY a.CustomerID, a.ChargeID) RowNo,a.* FROM ( \r\n" +
                         "     select distinct a.ID,a.CustomerID,a.ChargeID\r\n" +
                         "     from Wygl_Charge_ChargeDepositDetail a with (nolock) \r\n" +
                         "     left join Wygl_Tenement_CustomerInfo b with (nolock) on b.ID = a.CustomerID\r\n" +
                         "     left join CRM_HouseInfo y with (nolock) on y.ID = a.HouseID\r\n" +
                         "     inner JOIN cte on cte.ID = a.HouseID\r\n" +
                         WhereSql + "\r\n";
                if (db_Charge.NeedRoleRight())
                {
                    strWhereNoLimit += string.Format(" and a.ChargeID in (select ChargeItemID from System_RoleChargeDepositItem with(nolock) where roleid in (select roleid from system_roleuser with(nolock) where userid = {0})) \n", SystemUsers.UserID);
                }
                // For PageRows 20 and CurrPage 3, the range is rows 41 to 60.
                strWhereNoLimit += "  ) a \r\n" +
                                   ") dd WHERE dd.RowNo BETWEEN " + (PageRows * (CurrPage - 1) + 1) + " AND " + PageRows * CurrPage + " \r\n";


                DataSet ds = new DataSet();
                ReturnCode tReturnCode = new ReturnCode();

                PaymentInfo info = new PaymentInfo();
                string SubConn = "";
                if (PublicFuction.CNullToInt(this.SubDBID) > 1)
                {
                    SubConn = info.SubConnStringRouteByDBID(this.SubDBID);
                    SqlConnection DataConn = new SqlConnection(PublicFuction.Decrypt(SubConn));
                    // A cte lasts for one statement only, so strSqlCount carries its own copy of
                    // the cte definition; in the batch the page query comes first and the count
                    // second.
                    tReturnCode = DataSource.Query(DataConn, strPrecinctWhere + strWhereNoLimit + strSqlCount, null, ds);
                }
                else
                {

                    tReturnCode = DataSource.Query(strPrecinctWhere + strWhereNoLimit + strSqlCount, null, ds);
                }

                if (tReturnCode.Code <= 0)
                {
                    throw new Exception(tReturnCode.Summary);
                }
                //如果返回2个结果集，总数为第2个
                if (ds.Tables.Count > 1)
                {
                    // The count is read from the second result set; if only one set comes back,
                    // TotalCount stays 0.
                    TotalCount = PublicFuction.CNullToInt(ds.Tables[1].Rows[0][0]);
                }
                // The buffered table holds RowNo, ID, CustomerID and ChargeID for the requested
                // page only.
                tBufferKey = ds.Tables[0];

                // The page keys, the key SQL and the condition are cached under the session-based
                // business key. A call with Restart false runs the cached condition again for the
                // requested page.
                DataBuffer.Instance.SetData(this.BusinessKey, tBufferKey);
                DataBuffer.Instance.SetData(this.BusinessKey + "_CONDITION", this.SelectKeySql + this.FromAndJoinSql + this.WhereSql);
                DataBuffer.Instance.SetData(this.BusinessKey + "_BINDCONDITION", BindCondition);
            }
            else
            {
                // Because this recurses with Restart true, the buffer and the cached condition are
                // overwritten with the new page's keys.
                return GetBufferKeyNew(true, PublicFuction.CNullToStr(DataBuffer.Instance.GetData(this.BusinessKey + "_BINDCONDITION")), CurrPage, PageRows, out TotalCount);
            }
            return tBufferKey;
        }

        /// <summary>
        /// 获取数据
        /// </summary>
        /// <param name="BindCondition"></param>
        /// <returns></returns>
        public DataTable BindAllDataNew(string BindCondition)
        {
            DataTable dataTable = new DataTable();
            // Unlike the paged path, the cte here starts from houses of this instance's UserID,
            // and the query always uses the default data source with no row limit.
            string strSql = ";with cte as (select ID from CRM_HouseInfo with (nolock) where ID in (select HouseID from CRM_OperatorHouse with (nolock) where OperatorCode = " + Convert.ToInt64(UserID) + ")\r\n" +
                  "union all select b.ID from CRM_HouseInfo b with (nolock) inner join cte c on b.ParentID = c.ID)\r\n" + SelectDataSql + FromAndJoinSql +
                  "where a.ID in (\r\n" + GetBindAllSql(BindCondition) + ")\r\n" + OrderSql;
            ReturnCode tReturnCode = DataSource.Query(strSql, null, dataTable);
            // A return code of zero or below raises the Summary as an exception, as in the paged
            // methods.
            if (tReturnCode.Code <= 0)
            {
                throw new Exception(tReturnCode.Summary);
            }
            return dataTable;
        }

        public DataTable GetSquareBalanceList(string BindCondition)
        {
            // Detail rows are limited by the inner join to the temporary ID table, which the batch
            // fills before this part runs.
            string strSql = SelectDataSql + FromAndJoinSql +
                   "inner join #tempId t on t.ID = a.ID\r\n";

            // The batch creates #tempId, fills it from GetBindAllSql under the operator cte and
            // indexes it. For each house with ResKind 1, FOR XML PATH joins "name:sum" pairs with
            // spaces and STUFF drops the leading one, so totals of 100 and 50 give 'A:100 B:50'.
            // Houses with no totals are dropped, and detail rows attach where PrecinctName equals
            // the house name.
            string strSql2 = @"
                    create table #tempId(
	                    ID		bigint
                    )
                    ;with cte as(
	                    select ID from CRM_HouseInfo with (nolock) where ID in(select HouseID from CRM_OperatorHouse with (nolock) where OperatorCode = " + Convert.ToInt64(UserID) + @")
	                    union all
	                    select b.ID from CRM_HouseInfo b with (nolock) 
	                    inner join cte c on b.ParentID = c.ID
                    )
                    insert into #tempId
                    " + GetBindAllSql(BindCondition) + @"
                    CREATE INDEX idx_tempId_ID ON #tempId(ID)
                    SELECT * FROM (
                    SELECT
                        a.ID AS PrecinctID,a.HouseName,
	                    STUFF(
	                    (
		                    SELECT ' ' + subTitle.SquareBalance FROM 
			                    (
				                    SELECT a.PrecinctID, c.ParamValueName+ ':' + CONVERT(VARCHAR(10),SUM(a.OccurBalance)) AS SquareBalance
				                    from Wygl_Charge_ChargeDepositDetail a
				                    left join Wygl_Tenement_CustomerInfo b on b.ID = a.CustomerID
				                    left join System_ParamValue c on c.ParamTypeID = '30350002' and c.ParamValue = a.SquareTypeID
				                    LEFT JOIN dbo.CRM_HouseInfo d ON d.ID = a.PrecinctID
                                    inner join #tempId t on t.ID = a.ID
				                    GROUP BY a.PrecinctID, c.ParamValueName,c.OrderId
			                    ) as subTitle
		                    WHERE subTitle.PrecinctID = a.ID FOR XML PATH('')
	                    ),
                    1, 1, '') AS SquareBalance
                    FROM dbo.CRM_HouseInfo a
                    WHERE a.ResKind = 1
                    GROUP BY a.ID,a.HouseName
                    ) t
                    LEFT JOIN (
                        " + strSql + @"
                    ) t1 ON t1.PrecinctName = t.HouseName 
                    WHERE t.SquareBalance IS NOT NULL
                    order by t1.CustomerID, t1.ChargeID
                    drop table #tempId";

            // The table is filled by DataSource.Query and returned as it stands.
            DataTable dt = new DataTable();

            ReturnCode r = DataSource.Query(strSql2, null, dt);
            return dt;
        }

        /// <summary>
        /// 获取全部查询
        /// </summary>
        /// <param name="BindCondition"></param>
        /// <returns></returns>
        private string GetBindAllSql(string BindCondition)
        {
            // The returned SELECT joins to a cte named cte as z. Callers must prefix a matching
            // cte definition.
            SetWhereSql(BindCondition);

            // Rows with a null HouseID drop out at the inner cte join, and since SetWhereSql
            // appends, each call adds its filters on top of the previous ones.
            string strSql2 =  "select distinct a.ID\r\n" +
                             "from Wygl_Charge_ChargeDepositDetail a with (nolock) \r\n" +
                             "left join Wygl_Tenement_CustomerInfo b  with (nolock) on b.ID = a.CustomerID\r\n" +
                             "left join CRM_HouseInfo y  with (nolock) on y.ID = a.HouseID\r\n" +
                             "inner join cte z on z.ID =y.ID\r\n" +
                             WhereSql + "\r\n";

            ChargeDepositMultipleNew db_Charge = new ChargeDepositMultipleNew();
            // The role filter is added after WhereSql, so it joins the previous conditions with
            // "and".
            if (db_Charge.NeedRoleRight())
            {
                strSql2 += string.Format(" and a.ChargeID in (select ChargeItemID from System_RoleChargeDepositItem  with (nolock) where roleid in (select roleid from system_roleuser  with (nolock) where userid = {0})) \n", SystemUsers.UserID);
            }

            return strSql2;
        }

        /// <summary>
        /// 调用存储过程 - 收费预存发生明细表
        /// </summary>
        /// <param name="HouseID"></param>
        /// <param name="BeginDate"></param>
        /// <param name="EndDate"></param>
        /// <param name="ChargeID"></param>
        /// <param name="CustomerName"></param>
        /// <param name="PrintType"></param>
        /// <returns></returns>
        public DataTable GetDepositOccurDetail(string HouseID, string BeginDate, string EndDate, long ChargeID, string CustomerName, int PrintType)
        {
            // Dates go in as 10-character text; the user passed to the procedure is
            // SystemUsers.UserID, not this instance's UserID.
            ParameterList tParameterList = new ParameterList();

            tParameterList.addParameter("@HouseID", SqlDbType.VarChar, 0, HouseID);
            tParameterList.addParameter("@BeginDate", SqlDbType.VarChar, 10, BeginDate);
            tParameterList.addParameter("@EndDate", SqlDbType.VarChar, 10, EndDate);
            tParameterList.addParameter("@ChargeID", SqlDbType.BigInt, 0, ChargeID);
            tParameterList.addParameter("@CustomerName", SqlDbType.VarChar, 0, CustomerName);
            tParameterList.addParameter("@PrintType", SqlDbType.Int, 0, PrintType);
            tParameterList.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);

            DataTable tData = new DataTable();

            // The procedure fills tData, which is returned as it stands.
            DataSource.RunProc("Charge_Deposit_DepositOccurDetail", tParameterList, tData);
            return tData;
        }


        /// <summary>
        /// 调用存储过程 - 收费预存余额明细表
        /// </summary>
        /// <param name="HouseID"></param>
        /// <param name="OperatorDate"></param>
        /// <param name="ChargeID"></param>
        /// <param name="CustomerName"></param>
        /// <returns></returns>
        public DataTable GetDepositBalanceDetail(string HouseID, string OperatorDate, long ChargeID, string CustomerName, string SubtractType,
            string SubtractStartDate, string SubtractEndDate, string AddStartDate, string AddEndDate)
        {
            // Date-range parameters take up to 20 characters, while OperatorDate is limited to 10;
            // SubtractType goes in as text.
            ParameterList tParameterList = new ParameterList();

            tParameterList.addParameter("@HouseID", SqlDbType.VarChar, 0, HouseID);
            tParameterList.addParameter("@ChargeID", SqlDbType.BigInt, 0, ChargeID);
            tParameterList.addParameter("@CustomerName", SqlDbType.VarChar, 0, CustomerName);
            tParameterList.addParameter("@OperatorDate", SqlDbType.VarChar, 10, OperatorDate);
            tParameterList.addParameter("@SubtractType", SqlDbType.VarChar, 0, SubtractType);
            tParameterList.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            tParameterList.addParameter("@SubtractStartDate", SqlDbType.VarChar, 20, SubtractStartDate);
            tParameterList.addParameter("@SubtractEndDate", SqlDbType.VarChar, 20, SubtractEndDate);
            tParameterList.addParameter("@AddStartDate", SqlDbType.VarChar, 20, AddStartDate);
            tParameterList.addParameter("@AddEndDate", SqlDbType.VarChar, 20, AddEndDate);

            DataTable tData = new DataTable();

            // Results from Charge_Deposit_DepositBalanceDetail2 fill tData, which is returned as
            // it stands.
            DataSource.RunProc("Charge_Deposit_DepositBalanceDetail2", tParameterList, tData);
            return tData;
        }
    }
}
