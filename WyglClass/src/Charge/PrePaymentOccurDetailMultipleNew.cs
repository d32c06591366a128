/*
 * Builds and runs paged SQL Server queries over prepayment detail rows that are not canceled,
 * limited to a house tree taken either from a HouseID condition or from the houses assigned to the
 * current user. The constructor registers the key, data, join, filter and order fragments with the
 * base query. GetBufferKeyNew rebuilds the filter, runs one batch that returns a page of IDs and
 * the total count, and stores the IDs and conditions in DataBuffer under the session-based key.
 * BindDataNew then reads full columns for those IDs, while BindAllDataNew gathers every matching
 * ID into a temp table and returns all rows at once.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;
using System.Data;
using BelleRia;
using BelleRia.Base;
using BelleRia.Ado;

namespace WyglClass.Charge
{
    public class PrePaymentOccurDetailMultipleNew : PaginationQuery
    {
        /// <summary>
        /// 构造函数。
        /// </summary>   
        public PrePaymentOccurDetailMultipleNew(string SessionID, string UserID)
        {
            // UserID selects the operator's assigned houses whenever the bind condition carries no
            // HouseID.
            this.UserID = UserID;

            // 缓冲区的唯一键
            DefineBusinessKey(SessionID + "_PRIMARYBUFFERKEY");
            // The fragments are kept separate so the page queries can pair the data select with
            // their own ID filter while reusing the same joins and ordering.
            DefineSelectKeySql(GetSelectKeySql());
            DefineSelectDataSql(GetSelectDataSql());
            DefineFromAndJoinSql(GetFromAndJoinSql());
            DefineWhereSql(GetWhereSql());
            DefineOrderSql(GetOrderSql());
        }

        /// <summary>
        /// 获取主键数据sql的Key字段部分
        /// </summary>
        /// <returns></returns>
        private string GetSelectKeySql()
        {
            // In this class the key select is used only inside the condition text stored in
            // DataBuffer; the paging batches write their own distinct key list.
            return
                "select distinct a.ID, a.CustomerID, a.HouseID, a.ChargeItemID\r\n";
        }



        /// <summary>
        /// 获取主键数据sql的Data字段部分
        /// </summary>
        /// <returns></returns>
        private string GetSelectDataSql()
        {
            // OccurBalance is split by sign: an amount of -30 gives OccurBalance1 = 0.00 and
            // OccurBalance2 = -30. Charge periods come from customer charge detail h when a linked
            // payment k matched (k.ID > 0), otherwise from the prepayment row. ChargeItemName
            // falls back to a fixed label when no charge item matches.
            return
                "select distinct a.ID, a.CustomerID, a.HouseID,a.PrecinctID,l.ResName, a.ChargeItemID, b.CustomerName, f.HouseName,j.ChargeName, f.HouseName, isnull(d.ChargeItemName,'综合预收款') ChargeItemName, c.ParamValueName SquareTypeName, e.SubjectName, a.BeforeBalance, a.OccurBalance,case when a.OccurBalance >=0 then a.OccurBalance  else 0.00 end OccurBalance1, case when a.OccurBalance <0 then a.OccurBalance  else 0.00 end OccurBalance2, a.AfterBalance, Convert(varchar(19),a.OperatorDate,120) OperatorDate, g.UserName,a.IsDayClosing, Convert(varchar(19),a.OperatorDate,120) OperatorDate, g.UserName,a.IsDayClosing " +
                ", case when k.ID>0 then convert(varchar(10),h.CalcStartDate,120) else convert(varchar(10),a.CalcStartDate,120) end CalcStartDate, case when k.ID>0 then convert(varchar(10),h.CalcEndDate,120) else convert(varchar(10),a.CalcEndDate,120) end CalcEndDate  \r\n";
        }

        /// <summary>
        /// 获取From and join sql
        /// </summary>
        /// <returns></returns>
        private string GetFromAndJoinSql()
        {
            // Every join is a left join, so a prepayment row survives any missing match; h and j
            // can only be filled when a payment row passes k's subject and cancel filters. Alias l
            // reuses the house table to name the precinct.
            return
                "from Wygl_Charge_PrePaymentDetail a with (nolock) \r\n" +
                "left join Wygl_Tenement_CustomerInfo b  with (nolock) on b.ID = a.CustomerID\r\n" +
                "left join System_ParamValue c  with (nolock) on c.ParamTypeID = '30350002' and c.ParamValue = a.SquareTypeID\r\n" +
                "left join Wygl_Charge_ChargeItem d  with (nolock) on d.ID = a.ChargeItemID\r\n" +
                "left join Wygl_Charge_SysSubject e  with (nolock) on e.SubjectCode = a.SubjectCode\r\n" +
                "left join CRM_HouseInfo f  with (nolock) on f.ID = a.HouseID\r\n" +
                "left join System_Users g  with (nolock) on g.UserID = a.UserID\r\n" +
                "left join wygl_charge_chargepayment k  with (nolock) on a.chargepaymentid = k.id and k.SubjectCode='301002' and k.IsCanceled=0 \r\n" +
                "left join wygl_charge_customerchargedetail h  with (nolock) on k.chargedetailid = h.id\r\n" +
                "left join wygl_charge_chargestandard j  with (nolock) on h.ChargeID = j.id\r\n" +
                "left join CRM_HouseInfo l  with (nolock) on l.ID = a.PrecinctID\r\n";
        }

        /// <summary>
        /// 获取Where sql
        /// </summary>
        /// <returns></returns>
        private string GetWhereSql()
        {
            // A null IsCanceled counts as not canceled because of the isnull default of 0.
            return
                "where isnull(a.IsCanceled,0) <> 1";
        }


        /// <summary>
        /// 获取排序字串
        /// </summary>
        /// <returns></returns>
        private string GetOrderSql()
        {
            // a.ID comes last so rows with equal customer, house, item and operator time still
            // keep a fixed order.
            return
                "order by a.CustomerID, a.HouseID, a.ChargeItemID,Convert(varchar(19),a.OperatorDate,120),a.ID";
        }

        /// <summary>
        /// Bind where sql
        /// </summary>
        /// <param name="BindCondition"></param>
        public override void SetWhereSql(string BindCondition)
        {
            // d receives the parsed condition values; BeginDate and EndDate are read from it
            // below.
            Hashtable d;
            this.WhereSql = WhereSql + GetStandardWhereSql(BindCondition, out d);

            //线下数据
            this.WhereSql += " and a.IsEnterAccount <> 2  \r\n";

            // 添加业务日期范围的过滤条件
            if (d.ContainsKey("BeginDate") &&
                d["BeginDate"].ToString().Length == 10)
            {
                // A date is used only if its text is exactly 10 characters, a yyyy-MM-dd style
                // value; the lower bound is inclusive and single quotes are doubled.
                this.WhereSql = this.WhereSql + " and a.OperatorDate >= '" +
                    d["BeginDate"].ToString().Replace("'", "''") + "'\r\n";
            }

            // The end bound is exclusive on the following day, so rows stamped at any time on the
            // end day are still included.
            if (d.ContainsKey("EndDate") &&
                d["EndDate"].ToString().Length == 10)
            {
                this.WhereSql = this.WhereSql + " and a.OperatorDate < '" +
                     PublicFuction.CNullToDate(d["EndDate"]).AddDays(1).ToString("yyyy-MM-dd") +
                     "'\r\n";
            }

            // The extended filter is registered back with the base query so later SQL uses it.
            DefineWhereSql(WhereSql);
        }


        /// <summary>
        /// 绑定数据 
        /// </summary>
        /// <param name="Restart">重新查询标志</param>
        /// <param name="CurrPage">当前显示的页码</param>
        /// <param name="PageRows">每页显示行数</param>
        /// <param name="TotalCount">总行数</param>
        /// <param name="BindCondition">绑定条件</param>
        /// <returns></returns>
        public DataTable BindDataNew(bool Restart, int CurrPage, int PageRows, string BindCondition, out int TotalCount)
        {
            // With no matching rows the empty table is returned without any data query.
            DataTable dt = new DataTable();
            // dtBuffer holds only this page's IDs because the key batch already filtered by row
            // number.
            DataTable dtBuffer = GetBufferKeyNew(Restart, BindCondition, CurrPage, PageRows, out TotalCount);
            if (TotalCount > 0)
            {
                // The full select reapplies the joins and the ordering for just the IDs of this
                // page.
                string WhereString = "where a.ID in (" + GetStringArray(dtBuffer, 1, PageRows, "ID") + ")\r\n";
                string s2 = SelectDataSql + FromAndJoinSql + WhereString + OrderSql;
                ReturnCode s3 = DataSource.Query(s2, null, dt);
                // A return code of zero or below is treated as failure and raised with its
                // summary.
                if (s3.Code <= 0) throw new Exception(s3.Summary);
            }

            return dt;
        }



        /// <summary>
        /// 获取主数据的关键字数据
        /// </summary> 
        /// <returns>核对成功返回数据表；核对不成功，返回异常</returns>
        public DataTable GetBufferKeyNew(bool Restart, string BindCondition)
        {
            // Page 1 of 50000 rows, so at most 50000 keys come back and the total count is
            // discarded.
            int n = 0;
            return GetBufferKeyNew(Restart, BindCondition, 1, 50000, out n);
        }

        /// <summary>
        /// 获取主数据的关键字数据
        /// </summary> 
        /// <returns>核对成功返回数据表；核对不成功，返回异常</returns>
        public DataTable GetBufferKeyNew(bool Restart, string BindCondition, int CurrPage, int PageRows, out int TotalCount)
        {

            DataTable dt = new DataTable();
            TotalCount = 0;

            if (Restart)
            {
                // SetWhereSql appends to WhereSql, so each restart begins again from the base filter.
                DefineWhereSql(GetWhereSql());
                // After the reset, the date and offline-record filters are appended to the base
                // filter.
                SetWhereSql(BindCondition);
                string WithSql = "";
                string CountSqlPart = "";
                Hashtable htCondition;
                // The condition is parsed again here only to check for HouseID.
                GetStandardWhereSql(BindCondition, out htCondition);
                if (htCondition.ContainsKey("HouseID"))
                {
                    // The HouseID list is normalized by ToIdList, and the recursive CTE adds every
                    // descendant through ParentID, so houses 5 and 7 bring in their children,
                    // their grandchildren and so on.
                    WithSql += @";with cte as (select ID from CRM_HouseInfo with (nolock) where ID in (" + ToIdList(PublicFuction.CNullToStr(htCondition["HouseID"])) +
                        @") 
union all select b.ID from CRM_HouseInfo b with (nolock) 
inner join cte c on b.ParentID = c.ID) 
";
                }
                else
                {
                    //用户有没有管辖的客户数据
                    WithSql += ";WITH cte AS(SELECT h.ID FROM dbo.CRM_HouseInfo h with (nolock) \r\ninner join CRM_OperatorHouse o with (nolock) on h.ID=o.HouseID where OperatorCode ='" + UserID.Replace("'", "''") + @"'
UNION ALL 
SELECT b.ID FROM dbo.CRM_HouseInfo b with (nolock) 
INNER JOIN cte c ON b.ParentID = c.ID) 
";
                }

                // The count query reuses the CTE text and the distinct inner set without paging;
                // it is appended after the page query, so its result is the second table.
                CountSqlPart = WithSql + @"  SELECT count(1) FROM ( 
     select distinct a.ID, a.CustomerID, a.HouseID, a.ChargeItemID,Convert(varchar(19),a.OperatorDate,120) AS OperatorDate
     from Wygl_Charge_PrePaymentDetail a with (nolock) 
     left join Wygl_Tenement_CustomerInfo b  with (nolock) on b.ID = a.CustomerID
     left join CRM_HouseInfo y  with (nolock) on y.ID = a.HouseID
     inner JOIN cte on cte.ID = a.HouseID
" + WhereSql + @"
  ) a 
";

                // Row numbers follow the same order as OrderSql; with PageRows 20 and CurrPage 3
                // the bounds are 41 to 60.
                WithSql += @"SELECT dd.* FROM ( 
  SELECT ROW_NUMBER() OVER(ORDER BY a.CustomerID,a.HouseID,a.ChargeItemID,a.OperatorDate,a.ID) RowNo,a.* FROM ( 
     select distinct a.ID, a.CustomerID, a.HouseID, a.ChargeItemID,Convert(varchar(19),a.OperatorDate,120) AS OperatorDate
     from Wygl_Charge_PrePaymentDetail a with (nolock) 
     left join Wygl_Tenement_CustomerInfo b  with (nolock) on b.ID = a.CustomerID
     left join CRM_HouseInfo y  with (nolock) on y.ID = a.HouseID
     inner JOIN cte on cte.ID = a.HouseID
" + WhereSql + @"
  ) a 
) dd WHERE dd.RowNo BETWEEN " + (PageRows * (CurrPage - 1) + 1) + " AND " + (PageRows * CurrPage) + @" 
";


                DataSet ds = new DataSet();
                // The batch holds two statements, each with its own CTE definition, so it returns
                // the page of IDs and then the count.
                ReturnCode rc = DataSource.QueryDataSet(WithSql + CountSqlPart, null, ds);
                if (rc.Code <= 0) throw new Exception(rc.Summary);
                // TotalCount stays 0 unless the count table came back.
                if (ds.Tables.Count > 1) TotalCount = PublicFuction.CNullToInt(ds.Tables[1].Rows[0][0]);
                dt = ds.Tables[0];

                // The page keys, the full condition text and the raw bind condition are stored
                // under the session key for later calls.
                DataBuffer.Instance.SetData(BusinessKey, dt);
                DataBuffer.Instance.SetData(BusinessKey + "_CONDITION", SelectKeySql + FromAndJoinSql + WhereSql);
                DataBuffer.Instance.SetData(BusinessKey + "_BINDCONDITION", BindCondition);
            }
            else
            {
                // A non-restart call reruns the query with the stored bind condition, so only the
                // page changes while the filter stays the same.
                return GetBufferKeyNew(true, PublicFuction.CNullToStr(DataBuffer.Instance.GetData(BusinessKey + "_BINDCONDITION")), CurrPage, PageRows, out TotalCount);
            }

            return dt;
        }


        /// <summary>
        /// 绑定单页数据集所有数据
        /// </summary>
        /// <param name="BindCondition"></param>
        /// <returns></returns>
        public DataTable BindAllDataNew(string BindCondition)
        {
            DataTable dt = new DataTable();
            StringBuilder sb = new StringBuilder();
            // The statements run as one batch: fill #TempID, select from it, then drop it.
            sb.AppendLine(GetBindAllSql(BindCondition));
            sb.AppendLine(SelectDataSql);
            sb.AppendLine(FromAndJoinSql);
            // There is no paging here; every ID in the temp table is returned.
            sb.AppendLine("where a.ID in (select ID from #TempID)");
            sb.AppendLine(OrderSql);
            sb.AppendLine("drop table #TempID");
            ReturnCode rc = DataSource.Query(sb.ToString(), null, dt);
            if (rc.Code <= 0) throw new Exception(rc.Summary);

            return dt;
        }

        private string GetBindAllSql(string BindCondition)
        {
            // This extends WhereSql with the date and offline-record filters before it is placed
            // into the temp table query.
            SetWhereSql(BindCondition);
            string s = "";
            Hashtable htCondition;
            GetStandardWhereSql(BindCondition, out htCondition);
            if (htCondition.ContainsKey("HouseID"))
            {
                s = s + ";with cte as (select ID from CRM_HouseInfo with (nolock) where ID  in (" + ToIdList(PublicFuction.CNullToStr(htCondition["HouseID"])) +
                    ") union all \t\tselect b.ID from CRM_HouseInfo b  with (nolock) inner join cte c on b.ParentID = c.ID\t ) ";
            }
            else
            {
                //用户有没有管辖的客户数据
                s += " ;WITH cte AS\t( SELECT h.ID FROM dbo.CRM_HouseInfo h with (nolock) inner join" +
                    "    CRM_OperatorHouse o with (nolock) on h.ID=o.HouseID where OperatorCode ='" + UserID.Replace("'", "''") + "'" +
                    "\tUNION ALL\tSELECT b.ID FROM dbo.CRM_HouseInfo b with (nolock) " +
                    " INNER JOIN cte c ON b.ParentID = c.ID\t)    ";
            }
            // Matching IDs go into #TempID using the same joins and house tree as the paging
            // queries.
            s += @"select a.ID into #TempID 
from Wygl_Charge_PrePaymentDetail a with (nolock) 
left join Wygl_Tenement_CustomerInfo b  with (nolock) on b.ID = a.CustomerID
left join CRM_HouseInfo y  with (nolock) on y.ID = a.HouseID
inner JOIN cte on cte.ID = a.HouseID
" + WhereSql + @"
";

            return s;
        }

        /// <summary>
        /// Splits on commas, drops empty entries, and trims and parses each item as a long, so "
        /// 5,,07" becomes "5,7". A null input gives an empty string, and a non-numeric item throws
        /// a FormatException.
        /// </summary>
        private static string ToIdList(string ids)
        {
            return string.Join(",", (ids ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => long.Parse(x.Trim()).ToString()));
        }


    }
}
