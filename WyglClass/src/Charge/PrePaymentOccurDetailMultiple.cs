/*
 * Defines a paged list of prepayment detail entries for the pagination base class, joined to
 * customer, charge item, subject, house and user names. The constructor hands the base the key
 * select, data select, joins, base WHERE and ORDER BY pieces. SetWhereSql then appends conditions
 * parsed from a bound condition string and registers the full WHERE again. Results are always
 * limited to houses linked to the operator in UserID, and cancelled entries are always excluded.
 */
using System;
using System.Collections;
using BelleRia;

namespace WyglClass.Charge
{
    public class PrePaymentOccurDetailMultiple : PaginationQuery
    {
        private string UserID = string.Empty;
    	public PrePaymentOccurDetailMultiple(string SessionID, string UserID)
		{
            this.UserID = UserID;

            // The business key is built from SessionID, so each session gets its own key.
            this.DefineBusinessKey(SessionID + "_PRIMARYBUFFERKEY");

            // All five SQL pieces must be defined here, because SetWhereSql adds to the WHERE text
            // set by DefineWhereSql.
            base.DefineSelectKeySql(GetSelectKeySql());
            base.DefineSelectDataSql(GetSelectDataSql());
            base.DefineFromAndJoinSql(GetFromAndJoinSql());
            base.DefineWhereSql(GetWhereSql());
            base.DefineOrderSql(GetOrderSql());
		}




        /// <summary>
        /// 获取SELECT KEY SQL
        /// </summary>
        /// <returns></returns>
        private string GetSelectKeySql()
        {
            // Selects only the identifying columns, with DISTINCT so that duplicate rows from the
            // operator join collapse.
            string strSql = @"select distinct a.ID, a.CustomerID, a.ChargeItemID
";

            return strSql;
        }

        /// <summary>
        /// 获取SELECT DATA SQL
        /// </summary>
        /// <returns></returns>
        private string GetSelectDataSql()
        {
            // Style 120 gives yyyy-mm-dd hh:mi:ss, and varchar(19) keeps exactly that, without
            // milliseconds.
            string strSql = @"select distinct a.ID, a.CustomerID, a.ChargeItemID, b.CustomerName, f.HouseName, isnull(d.ChargeItemName,'综合物管费') ChargeItemName, c.ParamValueName SquareTypeName, e.SubjectName, a.BeforeBalance, a.OccurBalance, a.AfterBalance, Convert(varchar(19),a.OperatorDate,120) OperatorDate, g.UserName
";
            return strSql;
        }

        /// <summary>
        /// 获取FROM和JOIN SQL
        /// </summary>
        /// <returns></returns>
        private string GetFromAndJoinSql()
        {
            // The x, y and z joins link the customer through Wygl_Tenement_Sales to its houses and
            // the operator houses above or below them. The operator filter itself is added in
            // SetWhereSql.
            string strSql = @"from Wygl_Charge_PrePaymentDetail a with (nolock) 
left join Wygl_Tenement_CustomerInfo b  with (nolock) on b.ID = a.CustomerID
left join System_ParamValue c with (nolock)  on c.ParamTypeID = '30350002' and c.ParamValue = a.SquareTypeID
left join Wygl_Charge_ChargeItem d  with (nolock) on d.ID = a.ChargeItemID
left join Wygl_Charge_SysSubject e  with (nolock) on e.SubjectCode = a.SubjectCode
left join CRM_HouseInfo f  with (nolock) on f.ID = b.HouseID
left join System_Users g with (nolock)  on g.UserID = a.UserID
left join Wygl_Tenement_Sales x with (nolock)  on x.CustomerID = a.CustomerID
left join CRM_HouseInfo y  with (nolock) on y.ID = x.HouseID
left join CRM_OperatorHouse z  with (nolock) on z.AncestorID like '%|' + convert(varchar(20),y.ID) + '|%' or y.AncestorID + convert(varchar(20),y.ID) + '|' like + '%|' + convert(varchar(20),z.HouseID) + '|%'
";
            return strSql;
        }

        /// <summary>
        /// 获取WHERE SQL
        /// </summary>
        /// <returns></returns>
        private string GetWhereSql()
        {
            // A NULL IsCanceled counts as not cancelled. "1 = 1" lets every appended condition
            // begin with "and".
            string strSql = @"where 1 = 1 and isnull(a.IsCanceled,0) <> 1";
            return strSql;
        }
        
        /// <summary>
        /// 获取ORDER SQL
        /// </summary>
        /// <returns></returns>
        private string GetOrderSql()
        {
            string strSql = @" order by a.CustomerID, a.ChargeItemID";
            return strSql;
        }

        /// <summary>
        /// 设置查询条件
        /// </summary>
        public override void SetWhereSql(string BindCondition)
        {
            Hashtable hashTable=new Hashtable();
            // GetStandardWhereSql turns BindCondition into SQL and returns, through the hashtable,
            // the keys tested below.
            this.WhereSql += GetStandardWhereSql(BindCondition, out hashTable);
            
            if (hashTable.ContainsKey("HouseID"))
            {
                // Matches when the given house is the customer's house or any ancestor in its
                // path, for example '%|5|%' against a path ending in |5|12|. Quotes in the value
                // are doubled.
                WhereSql += " and y.AncestorID + convert(varchar(10),y.ID) + '|' like '%|" + hashTable["HouseID"].ToString().Replace("'", "''") + @"|%'
";
            }

            // Added whatever the bound condition holds, so no result ever escapes the operator
            // restriction.
            WhereSql += " and z.OperatorCode = '" + (this.UserID ?? string.Empty).Replace("'", "''") + @"'
";

            // Each date is used only when it is exactly 10 characters. It is compared as text with
            // the first 10 characters of the style-120 date, so yyyy-mm-dd text order equals date
            // order, and both bounds are inclusive.
            if (hashTable.ContainsKey("BeginDate") && hashTable["BeginDate"].ToString().Length == 10)
            {
                WhereSql += " and Convert(varchar(10),a.OperatorDate,120) >= '" + hashTable["BeginDate"].ToString().Replace("'", "''") + @"'
";
            }

            if (hashTable.ContainsKey("EndDate") && hashTable["EndDate"].ToString().Length == 10)
            {
                WhereSql += " and Convert(varchar(10),a.OperatorDate,120) <= '" + hashTable["EndDate"].ToString().Replace("'", "''") + @"'
";
            }

            // Registers the combined WHERE again so that the base class uses the added conditions.
            base.DefineWhereSql(WhereSql);
        }
    }
}
