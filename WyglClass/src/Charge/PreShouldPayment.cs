/*
 * Builds and runs T-SQL batches against a table of expected charges per customer, house, charge
 * item and billing period, each row tracking ShouldPaid, PaidChargeSum, an IsPaid status of 0, 1
 * or 2, and an IsUse flag that marks rows as active. Reads expand an optional comma-separated
 * house list into that house tree before filtering. Writes either insert or update a row, apply or
 * reverse a paid amount, or clear IsUse. Each amount change first writes a summary row to
 * Wygl_Charge_PreShouldPayOpLog, which GetLog pages through. Paid amounts are tied to prepayment
 * detail rows through Wygl_Charge_PrePaymentToPreShouldPay: UpdateActualPaid adds a link row and
 * UpdateActualPaidBack reads and removes it.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using BelleRia.Ado;
using System.Data;
using BelleRia;
using BelleRia.Base;
namespace WyglClass.Charge
{
    /// <summary>
    /// 预收应收
    /// </summary>
    public class PreShouldPayment
    {
        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="strWhere"></param>
        /// <returns></returns>
        public System.Data.DataTable GetPreShouldPayment(string strWhere,string houseId)
        {
            // When houseId is given, a temp table #House is filled with each listed house plus all
            // its descendants found by a recursive CTE over ParentID, so "5,9" also selects every
            // child house under 5 and 9.
            System.Text.StringBuilder strSql = new System.Text.StringBuilder();
            if (!string.IsNullOrEmpty(houseId))
            {
                strSql.Append(" create table #House(HouseID\tbigint); ");
                // dbo.f_splitstr splits the comma list; single quotes are doubled so the value
                // stays inside the SQL string literal.
                strSql.AppendFormat(" ;with cte as (select ID from CRM_HouseInfo with (nolock) where ID IN(SELECT F1 FROM dbo.f_splitstr('{0}',','))  ", houseId.Replace("'", "''"));
                strSql.Append(" union all   select b.ID from CRM_HouseInfo b  ");
                strSql.Append(" with (nolock) inner join cte c on b.ParentID = c.ID )   ");
                strSql.Append(" insert #House select ID from cte;       "); 
            }

            // ShouldPay is the outstanding amount, e.g. ShouldPaid 300 and PaidChargeSum 120 give
            // 180.
            strSql.Append(" SELECT a.ID,a.HouseID,a.CustomerID,a.ChargeItemID,b.ResName,b.HouseName,c.CustomerName,d.ChargeItemName,a.CalcStartDate,a.CalcEndDate,a.ShouldPaid,a.PaidChargeSum, ");
            // IsPaid codes 0, 1 and 2 are turned into text labels; any other value yields NULL,
            // because the CASE has no ELSE.
            strSql.Append(" (a.ShouldPaid - a.PaidChargeSum) AS ShouldPay,CASE a.IsPaid WHEN 0 THEN '未缴清' WHEN 1 THEN '部分缴清' WHEN 2 THEN '已缴清' END AS IsPaid, ");
            strSql.Append(" a.ChargeSource,a.Remark ");
            strSql.Append(" FROM    Wygl_Charge_PreShouldPayment a ");
            strSql.Append(" LEFT JOIN dbo.CRM_HouseInfo b ON a.HouseID = b.ID ");
            strSql.Append(" LEFT JOIN dbo.Wygl_Tenement_CustomerInfo c ON a.CustomerID = c.ID ");

            if (!string.IsNullOrEmpty(houseId))
            {
                // This inner join sits among left joins and keeps only rows whose house is in
                // #House; it is added only when that table was created above.
                strSql.Append("   inner JOIN #House cte on cte.HouseID = a.HouseID                                                           ");
            }

            strSql.Append(" LEFT JOIN dbo.Wygl_Charge_ChargeItem d ON a.ChargeItemID = d.ID ");
            // IsUse = 1 hides soft-deleted rows; strWhere is appended verbatim after it, so it
            // must start with a connector such as AND and use the aliases a, b, c or d.
            strSql.AppendFormat(" WHERE a.IsUse = 1 {0}; ", string.IsNullOrEmpty(strWhere) ? "" : strWhere);

            if (!string.IsNullOrEmpty(houseId))
            {
                // The temp table is dropped in the same batch once the select has run.
                strSql.Append("   drop table #House;                                                                                          ");
            } 

             

            DataTable dt = new DataTable();
            // No parameter list is passed, because every value is already written into the SQL
            // text.
            DataSource.Query(strSql.ToString(), null, dt);
            return dt;
        }

        /// <summary>
        /// 删除预收应收
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public int Delete(string ids)
        {
            System.Text.StringBuilder strSql = new System.Text.StringBuilder();
            // Rows are not removed; IsUse is set to 0, so they drop out of GetPreShouldPayment,
            // Check and CheckExistPreShouldPay, which all require IsUse = 1.
            strSql.AppendFormat(" Update Wygl_Charge_PreShouldPayment Set IsUse = 0 WHERE ID IN ({0}) ", ToIdList(ids));
            return DataSource.Execute(strSql.ToString(), null).Code;
        }

        private static string ToIdList(string ids)
        {
            // Splits on commas, drops empty entries, and parses and reprints each ID as a long, so
            // " 3, 07,,12" becomes "3,7,12"; null gives an empty string, and a non-numeric entry
            // throws FormatException.
            return string.Join(",", (ids ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => long.Parse(s.Trim()).ToString()));
        }

        /// <summary>
        /// 检查客户是否存在应收款
        /// </summary>
        /// <param name="id"></param>
        /// <param name="customerId"></param>
        /// <param name="houseId"></param>
        /// <param name="chargeItemId"></param>
        /// <param name="calcStartDate"></param>
        /// <param name="calcEndDate"></param>
        /// <returns></returns>
        public System.Data.DataTable Check(long id,long customerId,long houseId,int chargeItemId,string calcStartDate,string calcEndDate)
        {
            // Check returns one row and one column: 1 if an active row matches customer, house,
            // item and both dates, 2 if only Wygl_Charge_CustomerChargeDetail has such a row,
            // otherwise 3.
            ParameterList pl = new ParameterList();
            pl.addParameter("@ID", System.Data.SqlDbType.BigInt, 100, id);
            pl.addParameter("@CustomerID", System.Data.SqlDbType.BigInt, 100, customerId);
            pl.addParameter("@HouseID", System.Data.SqlDbType.BigInt, 100, houseId);
            pl.addParameter("@ChargeItemID", System.Data.SqlDbType.BigInt, 100,  chargeItemId);
            pl.addParameter("@CalcStartDate", System.Data.SqlDbType.VarChar, 20, calcStartDate);
            pl.addParameter("@CalcEndDate", System.Data.SqlDbType.VarChar, 20, calcEndDate);
            StringBuilder strSql = new StringBuilder();
            //根据客户、房屋、收费项目，账单起始日期和账单截止日期 校验预收应收
            strSql.Append(" IF EXISTS(SELECT 1 FROM Wygl_Charge_PreShouldPayment with (nolock) WHERE CustomerID = @CustomerID AND HouseID = @HouseID AND ChargeItemID = @ChargeItemID AND CalcStartDate = @CalcStartDate AND CalcEndDate = @CalcEndDate AND ISUSE = 1) BEGIN SELECT 1 END ");
            // The IF/ELSE order gives precedence: a match in both tables returns 1, never 2.
            strSql.Append(" ELSE IF EXISTS(SELECT * FROM Wygl_Charge_CustomerChargeDetail with (nolock) WHERE CustomerID = @CustomerID AND HouseID = @HouseID AND ChargeItemID = @ChargeItemID AND CalcStartDate = @CalcStartDate AND CalcEndDate = @CalcEndDate) BEGIN SELECT 2 END ELSE BEGIN SELECT 3 END ");
            System.Data.DataTable dt1 = new System.Data.DataTable();
            DataSource.Query(strSql.ToString(), pl, dt1);
            return dt1;
        }
        /// <summary>
        /// 如果预收应收有的话，校验如果客户有预收款存在(有收)校验通过,允许客户操作
        /// </summary>
        /// <param name="houseId"></param>
        /// <param name="customerId"></param>
        /// <param name="chargeItemId"></param>
        /// <param name="calcStartDate"></param>
        /// <param name="calcEndDate"></param>
        /// <returns></returns>
        public System.Data.DataTable CheckExistPreShouldPay(long houseId, long customerId, int chargeItemId, string calcStartDate, string calcEndDate)
        {
            // The result has one row per active match still not fully paid (IsPaid != 2); an empty
            // table means there is no such row or every match is fully paid.
            ParameterList pl = new ParameterList();
            pl.addParameter("@CustomerID", System.Data.SqlDbType.BigInt, 100, customerId);
            pl.addParameter("@HouseID", System.Data.SqlDbType.BigInt, 100, houseId);
            pl.addParameter("@ChargeItemID", System.Data.SqlDbType.BigInt, 100, chargeItemId);
            pl.addParameter("@CalcStartDate", System.Data.SqlDbType.VarChar, 20, calcStartDate);
            pl.addParameter("@CalcEndDate", System.Data.SqlDbType.VarChar, 20, calcEndDate);
            StringBuilder strSql = new StringBuilder();
            strSql.Append(" SELECT 1 FROM Wygl_Charge_PreShouldPayment with (nolock) WHERE CustomerID = @CustomerID AND HouseID = @HouseID AND ChargeItemID = @ChargeItemID AND CalcStartDate = @CalcStartDate AND CalcEndDate = @CalcEndDate AND ISUSE = 1 AND IsPaid != 2  ");
            System.Data.DataTable dt = new System.Data.DataTable();
            DataSource.Query(strSql.ToString(), pl, dt);
            return dt;
        }
        #region 增加预收应收（冲减不到判断）
        /// <summary>
        /// 增加预收应收（冲减不到判断）
        /// </summary>
        /// <param name="id"></param>
        /// <param name="customerId"></param>
        /// <param name="houseId"></param>
        /// <param name="chargeItemId"></param>
        /// <param name="calcStartDate"></param>
        /// <param name="calcEndDate"></param>
        /// <param name="shouldPaid"></param>
        /// <param name="remark"></param>
        /// <returns></returns>
        public int AddOrEdit(long id, long customerId, long houseId, int chargeItemId, string calcStartDate, string calcEndDate, decimal shouldPaid, string remark)
        {
            // An id above 0 takes the update path; zero or a negative id inserts a new row.
            ParameterList pl = new ParameterList();
            pl.addParameter("@ID", System.Data.SqlDbType.BigInt, 100, id);
            pl.addParameter("@CustomerID", System.Data.SqlDbType.BigInt, 100, customerId);
            pl.addParameter("@HouseID", System.Data.SqlDbType.BigInt, 100, houseId);
            pl.addParameter("@ChargeItemID", System.Data.SqlDbType.BigInt, 100, chargeItemId);
            pl.addParameter("@CalcStartDate", System.Data.SqlDbType.VarChar, 20, calcStartDate);
            pl.addParameter("@CalcEndDate", System.Data.SqlDbType.VarChar, 20, calcEndDate);
            pl.addParameter("@ShouldPaid", System.Data.SqlDbType.Decimal, 4, shouldPaid);
            pl.addParameter("@Remark", System.Data.SqlDbType.VarChar, 1000, remark);
            System.Text.StringBuilder strSql = new System.Text.StringBuilder();
            if (id > 0)
            {
                //修改前记录
                strSql.Append(" INSERT INTO Wygl_Charge_PreShouldPayOpLog(HouseID,Summary,UserID,CreateTime,PreShouldPayID) ");
                // The log insert runs before the UPDATE, so it reads the old ShouldPaid and
                // records both old and new amounts in one summary; the new amount is formatted
                // into the SQL text.
                strSql.AppendFormat(" SELECT HouseID,CASE IsPaid WHEN 0 THEN '未缴款' WHEN 1 THEN '部分缴款' END + "+
                    "'的预收应收金额从' + CAST(ShouldPaid AS VARCHAR(100)) +'调整到了' + CAST({0} AS VARCHAR(100)) AS 'Summary',", shouldPaid);
                // The acting user is taken from SystemUsers.UserID and written into the log row.
                strSql.AppendFormat("{0} AS 'UserID',GETDATE() AS 'CreateTime',ID AS 'PreShouldPayID' FROM Wygl_Charge_PreShouldPayment WHERE ID = {1}; ", SystemUsers.UserID, id);
                strSql.Append(@" UPDATE Wygl_Charge_PreShouldPayment SET CustomerID = @CustomerID,HouseID = @HouseID,");
                strSql.Append(@" ChargeItemID = @ChargeItemID,CalcStartDate = @CalcStartDate,CalcEndDate = @CalcEndDate,");
                strSql.Append(@" Remark = @Remark,ShouldPaid = @ShouldPaid,UpdateTime = GETDATE(), ");
                // IsPaid is recomputed from the existing PaidChargeSum against the new amount:
                // with 100 already paid, a new ShouldPaid of 150 gives 1 and 80 gives 2, while
                // nothing paid always gives 0.
                strSql.Append(@" IsPaid = (CASE WHEN PaidChargeSum = 0 THEN 0 WHEN @ShouldPaid > PaidChargeSum THEN 1 ELSE 2 END) ");
                strSql.Append(@" WHERE ID = @ID; "); 
            }
            else
            {
                // A new row starts unpaid: IsPaid 0, PaidChargeSum 0 and an empty ChargeSource.
                strSql.Append(" INSERT INTO [dbo].[Wygl_Charge_PreShouldPayment] ");
                strSql.Append(" (CustomerID,HouseID,ChargeItemID,CalcStartDate,CalcEndDate,ShouldPaid, ");
                strSql.Append(" IsPaid,ChargeSource,Remark,UserID,PaidChargeSum,PrecinctID) ");
                strSql.Append(" VALUES (@CustomerID,@HouseID,@ChargeItemID,@CalcStartDate,@CalcEndDate,@ShouldPaid,0,'',@Remark, ");
                // PrecinctID comes from the house's AncestorID with its first character dropped
                // and the house ID appended, passed to dbo.Get_StrArrayStrOfIndex with separator
                // '|' and index 2.
                strSql.AppendFormat(" {0}, 0,(SELECT dbo.Get_StrArrayStrOfIndex(SUBSTRING(AncestorID, 2,LEN(AncestorID) - 1) + CONVERT(VARCHAR(10), ID),'|', 2) FROM CRM_HouseInfo WHERE ID = @HouseID) ) ", SystemUsers.UserID); 
            }
            // Only the Code of the execution result is returned to the caller.
            return DataSource.Execute(strSql.ToString(), pl).Code;
                    
                  
        }
        #endregion
        /// <summary>
        /// 调整预收应收实收，冲缴
        /// </summary>
        /// <param name="customerId"></param>
        /// <param name="actualPaid"></param>
        /// <returns></returns>
        public int UpdateActualPaid(long preShouldPayId,long customerId, decimal actualPaid)
        {
            // Adds actualPaid to one active, not fully paid row owned by the customer, logs the
            // change, and links that row to the customer's latest prepayment detail.
            System.Text.StringBuilder strSql = new System.Text.StringBuilder();
            strSql.Append(" DECLARE @preShouldPay BIGINT;DECLARE @prePay BIGINT; ");
            // @preShouldPay is read before the update; if no active unpaid row matches, it stays
            // NULL and the later link row holds NULL.
            strSql.AppendFormat(" SELECT  TOP 1 @preShouldPay = ID FROM Wygl_Charge_PreShouldPayment with (nolock) WHERE ID = {0} AND CustomerID = {1} AND IsPaid != 2 AND IsUse = 1; ",preShouldPayId,customerId);
            strSql.Append(" INSERT INTO Wygl_Charge_PreShouldPayOpLog(HouseID,Summary,UserID,CreateTime,PreShouldPayID) ");
            strSql.AppendFormat(" SELECT HouseID,CASE IsPaid WHEN 0 THEN '未缴款' WHEN 1 THEN '部分缴款' END + "+
                "'的预收实收金额从' + CAST(PaidChargeSum AS VARCHAR(100)) +'调整到了' + CAST((PaidChargeSum + {0}) AS VARCHAR(100)) AS 'Summary',", actualPaid);
            // The log is written before the UPDATE, so it shows the old PaidChargeSum and that sum
            // plus actualPaid.
            strSql.AppendFormat("{0} AS 'UserID',GETDATE() AS 'CreateTime',ID AS 'PreShouldPayID' FROM Wygl_Charge_PreShouldPayment with (nolock) WHERE ID = {1} AND CustomerID = {2} AND IsPaid != 2; ", SystemUsers.UserID, preShouldPayId,customerId);
            strSql.AppendFormat(" UPDATE Wygl_Charge_PreShouldPayment SET PaidChargeSum = PaidChargeSum + {0},PaidDate = GETDATE(), ",actualPaid);
            // In an UPDATE, PaidChargeSum on the right-hand side is the pre-update value:
            // ShouldPaid 300, paid 200 and actualPaid 100 give 300 and status 2, while actualPaid
            // 50 gives 250 and status 1.
            strSql.AppendFormat(" IsPaid = (CASE WHEN PaidChargeSum + {0} >= ShouldPaid THEN 2 WHEN PaidChargeSum + {0} > 0 THEN 1 ELSE 0 END),UpdateTime = GETDATE() ", actualPaid);
            strSql.AppendFormat(" WHERE ID = {0} AND CustomerID = {1} AND IsPaid != 2 AND IsUse = 1; ",preShouldPayId,customerId);
            // House and item are reread without the IsPaid filter, so they are found even after
            // the update has set IsPaid to 2.
            strSql.AppendFormat(" DECLARE @houseid BIGINT,@chargeitemid INT; SELECT @houseid = HouseID,@chargeitemid = ChargeItemID FROM Wygl_Charge_PreShouldPayment WHERE ID = {0} AND CustomerID = {1};",preShouldPayId,customerId);
            // The newest prepayment detail by OperatorDate for the same house, item and customer
            // is the one linked.
            strSql.AppendFormat(" SELECT TOP 1 @prePay = ID FROM Wygl_Charge_PrePaymentDetail with (nolock) WHERE HouseID = @houseid AND ChargeItemID = @chargeitemid AND CustomerID = {0} ORDER BY OperatorDate DESC; ",customerId);
            // The values are positional, with the pre-receivable ID first and the prepayment ID
            // second; UpdateActualPaidBack looks the link up by PrePaymentID.
            strSql.Append(" INSERT INTO Wygl_Charge_PrePaymentToPreShouldPay VALUES(@preShouldPay,@prePay); ");
            return DataSource.Execute(strSql.ToString(), null).Code;
        }
        /// <summary>
        /// 预收款的pre+收运算回退对预收应收实收的影响
        /// </summary>
        /// <param name="prepaymentId"></param>
        /// <returns></returns>
        public int UpdateActualPaidBack(long prepaymentId)
        {
            // Reverses a prepayment's effect: it finds the linked row, uses the negated
            // OccurBalance as the change, logs, updates, and then deletes the link.
            System.Text.StringBuilder strSql = new System.Text.StringBuilder();
            strSql.Append(" DECLARE @preShouldPay BIGINT;DECLARE @actualPay DECIMAL(18,2); ");
            // If no link exists, @preShouldPay is NULL, and the log insert and the UPDATE match no
            // row, since ID = NULL is never true.
            strSql.AppendFormat(" SELECT @preShouldPay = PreShouldPayID FROM Wygl_Charge_PrePaymentToPreShouldPay with (nolock) WHERE PrePaymentID = {0} ",prepaymentId);
            // An OccurBalance of 100 gives @actualPay -100, so a PaidChargeSum of 250 falls to
            // 150.
            strSql.AppendFormat(" SELECT @actualPay = -OccurBalance FROM Wygl_Charge_PrePaymentDetail with (nolock) WHERE ID = {0} ",prepaymentId);
            strSql.Append(" INSERT INTO Wygl_Charge_PreShouldPayOpLog(HouseID,Summary,UserID,CreateTime,PreShouldPayID) ");
            strSql.AppendFormat(" SELECT HouseID,CASE IsPaid WHEN 0 THEN '未缴款' WHEN 1 THEN '部分缴款' END + " +
                "'的预收实收金额从' + CAST(PaidChargeSum AS VARCHAR(100)) +'调整到了' + CAST((PaidChargeSum + @actualPay) AS VARCHAR(100)) AS 'Summary',");
            strSql.AppendFormat("{0} AS 'UserID',GETDATE() AS 'CreateTime',ID AS 'PreShouldPayID' FROM Wygl_Charge_PreShouldPayment with (nolock) WHERE ID = @preShouldPay; ", SystemUsers.UserID);
            strSql.AppendFormat(" UPDATE Wygl_Charge_PreShouldPayment SET PaidChargeSum = PaidChargeSum + @actualPay,PaidDate = GETDATE(), ");
            // Status follows the same rule as in UpdateActualPaid, so the example above with
            // ShouldPaid 300 moves the row back to 1.
            strSql.AppendFormat(" IsPaid = (CASE WHEN PaidChargeSum + @actualPay >= ShouldPaid THEN 2 WHEN PaidChargeSum + @actualPay > 0 THEN 1 ELSE 0 END),UpdateTime = GETDATE() ");
            strSql.Append(" WHERE ID = @preShouldPay ; ");
            // The link is deleted last, because the statements before it still read PreShouldPayID
            // through it.
            strSql.AppendFormat(" DELETE FROM  Wygl_Charge_PrePaymentToPreShouldPay WHERE PrePaymentID = {0} ",prepaymentId);
            return DataSource.Execute(strSql.ToString(), null).Code;
        }
        /// <summary>
        /// 获取日志
        /// </summary>
        /// <param name="houseId"></param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        public System.Data.DataTable GetLog(string houseId, int start, int end)
        {
            // Returns one page of log rows, optionally limited to a house tree built the same way
            // as in GetPreShouldPayment.
            System.Text.StringBuilder strSql = new System.Text.StringBuilder();
            if (!string.IsNullOrEmpty(houseId))
            {
                strSql.Append(" create table #House(HouseID\tbigint); ");
                strSql.AppendFormat(" ;with cte as (select ID from CRM_HouseInfo with (nolock) where ID IN(SELECT F1 FROM dbo.f_splitstr('{0}',','))  ", houseId.Replace("'", "''"));
                strSql.Append(" union all   select b.ID from CRM_HouseInfo b  ");
                strSql.Append(" with (nolock) inner join cte c on b.ParentID = c.ID )   ");
                strSql.Append(" insert #House select ID from cte;       ");
            } 


            // ROW_NUMBER is computed after the joins, so with a house filter only matching log
            // rows are numbered, in log ID order.
            strSql.Append(" SELECT ROW_NUMBER() OVER (ORDER BY a.ID) AS OrderNumber, b.ResName,a.Summary,a.CreateTime,c.UserName ");
            strSql.Append(" INTO #temp FROM dbo.Wygl_Charge_PreShouldPayOpLog a WITH(NOLOCK) ");
            strSql.Append(" LEFT JOIN dbo.CRM_HouseInfo b WITH(NOLOCK) ON a.HouseID = b.ID ");
            strSql.Append(" LEFT JOIN dbo.System_Users c WITH(NOLOCK) ON a.UserID = c.UserID ");


            if (!string.IsNullOrEmpty(houseId))
            {
                strSql.Append("   inner JOIN #House cte on cte.HouseID = a.HouseID                                                           ");
            }


            // BETWEEN is inclusive, so start 11 and end 20 return ten rows, the second page of
            // ten.
            strSql.AppendFormat(" SELECT * FROM #temp WITH(NOLOCK) WHERE OrderNumber BETWEEN {0} AND {1}; DROP TABLE #temp; ", start, end);
          
            DataTable dt = new DataTable();
            DataSource.Query(strSql.ToString(), null,dt);
            return dt;
        }
    }
}
