/*
 * Reads a customer's prepayment balances from the database for one operator, either as a single
 * sum or as rows per prepayment or per charge item. Each public method builds a WHERE clause, puts
 * it into a fixed query, runs it through DataSource.Query into a new DataTable, and throws when
 * the returned code is negative. Caller text is quoted by SqlText, and house ID lists are filtered
 * by SqlIdList. Every query joins the prepayment's house to CRM_OperatorHouse and keeps only rows
 * whose OperatorCode equals the stored UserID. The stored CustomerID limits every query except the
 * developer balance.
 */
using System;
using System.Text;
using BelleRia;
using System.Data;
using BelleRia.Base;

namespace WyglClass.Charge
{
    public class PrePaymentForPayment
    {
        /// <summary>
        /// Set only by the public constructor and never changed afterwards. CustomerID filters
        /// every query except GetBalanceDevelopers, and UserID filters every query through
        /// z.OperatorCode.
        /// </summary>
        private string CustomerID = string.Empty;
        private string UserID = string.Empty;

        /// <summary>
        /// Private, so code outside the class must use the two-argument constructor; this one
        /// leaves both IDs empty.
        /// </summary>
        PrePaymentForPayment()
        {

        }

        public PrePaymentForPayment(string CustomerID, string UserID)
        {
            this.CustomerID = CustomerID;
            this.UserID = UserID;
        }

        /// <summary>
        /// Wraps the value in single quotes and doubles any quote inside it, so O'Neil becomes
        /// 'O''Neil'; null is treated as empty and gives ''.
        /// </summary>
        private static string SqlText(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }

        /// <summary>
        /// Keeps only digits, commas, spaces and hyphens and drops every other character, so "12,
        /// 15;x" becomes "12, 15". Input with none of these characters gives an empty string.
        /// </summary>
        private static string SqlIdList(string value)
        {
            StringBuilder builder = new StringBuilder();
            foreach (char c in value ?? string.Empty)
            {
                if (char.IsDigit(c) || c == ',' || c == ' ' || c == '-')
                {
                    builder.Append(c);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// 根据房屋取得余额
        /// </summary>
        public decimal GetBalance(string HouseID, string ChargeItemID)
        {
            // Passes empty strings for IsPublic and ExceptHouseID, so the four-argument overload
            // skips both of those filters.
            return GetBalance(HouseID, ChargeItemID, string.Empty, string.Empty);
        }

        /// <summary>
        /// 根据开发商预收款端取得开发商的预收款余额
        /// </summary>
        public decimal GetBalanceDevelopers(string HouseID, string ChargeItemID)
        {
            decimal returnValue = 0;

            // HouseID and ChargeItemID must not be null because their Length is read; an empty
            // string skips that filter.
            string conditionStr = "where z.OperatorCode = " + SqlText(this.UserID);

            if (HouseID.Length > 0)
            {
                // HouseID may be a comma-separated list here, so it goes into an IN list instead
                // of a quoted equality.
                conditionStr += " and a.HouseID in ( " + SqlIdList(HouseID) + ")";
            }

            if (ChargeItemID.Length > 0)
            {
                conditionStr += " and a.ChargeItemID = " + SqlText(ChargeItemID);
            }
         
            // Sums only developer prepayments with a positive balance; a NULL IsDevelopers flag
            // counts as 0, so such rows are left out here.
            conditionStr += " and isnull(IsDevelopers,0)=1 and isnull(a.Balance,0)>0 ";

            // The operator join matches when the operator row's ancestor path contains the house,
            // or when the house's path plus its own ID contains the operator's house. Because the
            // WHERE clause tests z.OperatorCode, rows with no match drop out. DISTINCT on ID and
            // Balance counts a prepayment once even when several operator rows match: two matches
            // of one 50.00 prepayment add 50.00, not 100.00.
            string sql = @"select isnull(sum(a.Balance),0) Balance from (select distinct a.ID, a.Balance
from Wygl_Charge_PrePayment a with (nolock) 
left join CRM_HouseInfo y  with (nolock) on y.ID = a.HouseID
left join CRM_OperatorHouse z  with (nolock) on z.AncestorID like '%|' + convert(varchar(20),y.ID) + '|%' or y.AncestorID + convert(varchar(20),y.ID) + '|' like + '%|' + convert(varchar(20),z.HouseID) + '|%'
" + conditionStr + @"
) a";
            DataTable dt = new DataTable();
            ReturnCode rtc = DataSource.Query(sql, null, dt);

            if (rtc.Code < 0)
            {
                // A negative return code ends the call with the data layer's summary as the
                // message, and no partial value is returned.
                throw new Exception(rtc.Summary);
            }

            if (dt.Rows.Count > 0)
            {
                // An aggregate without GROUP BY returns one row, and isnull turns an empty sum
                // into 0, so the cell parses to 0 instead of failing on DBNull.
                returnValue = decimal.Parse(dt.Rows[0][0].ToString());
            }

            return returnValue;
        }

        /// <summary>
        /// 根据房屋取得余额
        /// </summary>
        public decimal GetBalance(string HouseID, string ChargeItemID, string IsPublic, string ExceptHouseID)
        {
            decimal returnValue = 0;

            // Unlike the developer sum, this one is also limited to the stored CustomerID.
            string conditionStr = "where z.OperatorCode = " + SqlText(this.UserID) + " and a.CustomerID = " + SqlText(this.CustomerID);

            if (HouseID.Length > 0)
            {
                // Takes a single house and compares it for equality, so a comma list here would
                // match nothing.
                conditionStr += " and a.HouseID = " + SqlText(HouseID);
            }

            if (ChargeItemID.Length > 0)
                conditionStr += " and a.ChargeItemID = " + SqlText(ChargeItemID);

            if (IsPublic.Length > 0)
            {
                conditionStr += " and a.IsPublic = " + SqlText(IsPublic);
            }

            if (ExceptHouseID.Length > 0)
            {
                // Leaves the balance of that one house out of the sum.
                conditionStr += " and a.HouseID <> " + SqlText(ExceptHouseID);
            }

            // The opposite of the developer query: only rows whose IsDevelopers is 0 or NULL, with
            // a positive balance.
            conditionStr += "  and isnull(IsDevelopers,0)=0 and isnull(a.Balance,0)>0 ";

            string sql = @"select isnull(sum(a.Balance),0) Balance from (select distinct a.ID, a.Balance
from Wygl_Charge_PrePayment a with (nolock) 
left join CRM_HouseInfo y  with (nolock) on y.ID = a.HouseID
left join CRM_OperatorHouse z  with (nolock) on z.AncestorID like '%|' + convert(varchar(20),y.ID) + '|%' or y.AncestorID + convert(varchar(20),y.ID) + '|' like + '%|' + convert(varchar(20),z.HouseID) + '|%'
" + conditionStr + @"
) a";
            DataTable dt = new DataTable();
            ReturnCode rtc = DataSource.Query(sql, null, dt);

            if (rtc.Code < 0)
            {
                throw new Exception(rtc.Summary);
            }

            if (dt.Rows.Count > 0)
            {
                returnValue = decimal.Parse(dt.Rows[0][0].ToString());
            }

            return returnValue;
        }







        /// <summary>
        /// 取得有房屋有款项的余额
        /// </summary>
        public DataTable GetBalanceWithHouse()
        {
            // Returns one row per prepayment with no balance or IsDevelopers filter, so
            // zero-balance and developer rows are included, ordered by house and then charge item.
            string conditionStr = "where z.OperatorCode = " + SqlText(this.UserID) + " and a.CustomerID = " + SqlText(this.CustomerID);

            // ChargeItemName falls back to a fixed label when no charge item row joins, for
            // example when ChargeItemID is NULL.
            string sql = @"select distinct a.ID, a.HouseID, y.ResID, a.ChargeItemID, isnull(b.ChargeItemName,'综合预收款') ChargeItemName, a.Balance, a.IsPublic
from Wygl_Charge_PrePayment a with (nolock) 
left join Wygl_Charge_ChargeItem b  with (nolock) on b.ID = a.ChargeItemID
left join CRM_HouseInfo y  with (nolock) on y.ID = a.HouseID
left join CRM_OperatorHouse z  with (nolock) on z.AncestorID like '%|' + convert(varchar(20),y.ID) + '|%' or y.AncestorID + convert(varchar(20),y.ID) + '|' like + '%|' + convert(varchar(20),z.HouseID) + '|%'
" + conditionStr + @"
order by a.HouseID, a.ChargeItemID";
            DataTable dt = new DataTable();
            ReturnCode rtc = DataSource.Query(sql, null, dt);

            if (rtc.Code < 0)
            {
                throw new Exception(rtc.Summary);
            }

            return dt;
        }

        /// <summary>
        /// 取得费用余额
        /// </summary>
        public DataTable GetBalanceNoHouse()
        {
            string conditionStr = "where z.OperatorCode = " + SqlText(this.UserID) + " and a.CustomerID = " + SqlText(this.CustomerID);

            // The inner DISTINCT removes duplicates made by the operator join before the outer
            // query groups by charge item. Without it, a balance matched by two operator rows
            // would be summed twice.
            string sql = @"select a.ChargeItemID, a.ChargeItemName, isnull(sum(a.Balance),0) Balance from (
select distinct a.ID, a.HouseID, y.ResID, a.ChargeItemID, isnull(b.ChargeItemName,'综合预收款') ChargeItemName, a.Balance
from Wygl_Charge_PrePayment a with (nolock) 
left join Wygl_Charge_ChargeItem b  with (nolock) on b.ID = a.ChargeItemID
left join CRM_HouseInfo y  with (nolock) on y.ID = a.HouseID
left join CRM_OperatorHouse z  with (nolock) on z.AncestorID like '%|' + convert(varchar(20),y.ID) + '|%' or y.AncestorID + convert(varchar(20),y.ID) + '|' like + '%|' + convert(varchar(20),z.HouseID) + '|%'
" + conditionStr + @"
) a
group by a.ChargeItemID, a.ChargeItemName";
            DataTable dt = new DataTable();
            ReturnCode rtc = DataSource.Query(sql, null, dt);

            if (rtc.Code < 0)
            {
                throw new Exception(rtc.Summary);
            }

            return dt;
        }
    }
}
