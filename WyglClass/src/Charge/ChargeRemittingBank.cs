/*
 * Lists, groups, generates and exports bank collection (托收) records for a paging query class. A
 * filter string is first unpacked by GetStandardWhereSql into the shared KeyValuePair table. From
 * there it takes one of two paths. BindDataNew turns it into stored procedure parameters. BindData
 * and the two grouping queries instead turn it into an inline WHERE fragment. When a HouseID is
 * given, the inline queries first fill #TempHouse with that house and all its descendants and join
 * against it, then drop it at the end of the same batch. BatchAdd creates collection records
 * through a stored procedure, and Export writes the bank files from the per-card grouping.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Threading;
using BelleRia;
using BelleRia.Ado;
using BelleRia.Base;

namespace WyglClass.Charge
{
    public partial class ChargeRemittingBank : BelleRia.PaginationQuery
    {
        /// <summary>
        /// Shared filter state: both GetWhereAddSql overloads replace it on every call, so its
        /// contents always belong to the most recent filter parsed on this instance.
        /// </summary>
        Hashtable KeyValuePair = new Hashtable();
        /// <summary>
        /// Evaluated once per instance, when the field initializers run, and converted to int by
        /// PublicFuction.CNullToInt.
        /// </summary>
        int p30350070 = PublicFuction.CNullToInt(sp.getParamValue(conn, "30350071", "1"));
        public Dictionary<string, MySession> dic_ClientSocket = new Dictionary<string, MySession>();
        Dictionary<string, Thread> dic_ClientThread = new Dictionary<string, Thread>();
        bool Flag_Listen = false;

        #region 缴存基数调整
        /// <summary>
        /// Paged list served entirely by a stored procedure. The filter becomes typed parameters
        /// rather than SQL text, and page size, page number, the detail switch and the current user
        /// are added. total is preset to 0 so callers get 0 whenever the procedure does not return
        /// its expected shape.
        /// </summary>
        public System.Data.DataTable BindDataNew(string BindCondition, int pageSize, int curPage, int IsDetail, out int total)
        {
            total = 0;
            ParameterList pl = new ParameterList();
            // Adds only the filter parameters whose keys are present and non-empty, leaving the
            // procedure's own defaults for the rest.
            pl = GetWhereAddSql(BindCondition, pl);
            pl.addParameter("@PageSize", System.Data.SqlDbType.Int, 4, pageSize);
            pl.addParameter("@CurPage", System.Data.SqlDbType.Int, 4, curPage);
            pl.addParameter("@IsDetail", System.Data.SqlDbType.Int, 4, IsDetail);
            pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, BelleRia.Ado.SystemUsers.UserID);

            DataSet ds = new DataSet();
            DataTable dt = new DataTable();
            BelleRia.DataSource.RunProc("Wygl_Charge_ChargeRemittingBankList", pl, ds);

            // The procedure is expected to return the page rows first and a one-cell total second.
            // Any other table count leaves dt empty and total 0. When two tables come back, the
            // second must hold at least one row, or Rows[0] throws.
            if (ds.Tables.Count == 2)
            {
                dt = ds.Tables[0];
                total = PublicFuction.CNullToInt(ds.Tables[1].Rows[0][0]);
            }
            return dt;
        }
        #endregion

        /// <summary>
        /// 按房间分类查询
        /// </summary>
        /// <param name="BindCondition"></param>
        /// <returns></returns>

        public System.Data.DataTable BindData(string BindCondition)
        {

            // Room-level list with one row per collection record. It adds the outstanding amount,
            // withholding unit and card type names, a combined period text and a remark for
            // manually paid records. houseID is set by GetWhereAddSql and must be known before
            // GetCteSql, because both the CTE and the inner join depend on it.
            long houseID = 0;
            string innerSql = string.Empty;
            string sWhere = GetWhereAddSql(BindCondition, out houseID);
            if (houseID > 0)
            {
                // Restricts rows to houses in #TempHouse. The same fragment is reused in the a0
                // subquery so its sums cover the same houses.
                innerSql = "inner join #TempHouse hh on hh.ID=a.HouseID \r\n";
            }

            string sCte = GetCteSql(houseID) + "\r\n";

            string sql = sCte + "";

            if (houseID > 0)
            {
                // Permission gate: it looks for a CRM_OperatorHouse row for the current user whose
                // HouseId is among the ids returned by F_House_GetFatherID for the chosen house.
                // If none exists, #TempHouse is emptied, so the inner joins return no rows and the
                // result is empty rather than an error.
                sql += string.Format("IF NOT EXISTS(SELECT 1 FROM CRM_OperatorHouse WITH(NOLOCK) WHERE OperatorCode ={0} and HouseId in (SELECT ID FROM F_House_GetFatherID({1})) ) ", BelleRia.Ado.SystemUsers.UserID, houseID) + "\r\n";
                sql += " BEGIN delete from #TempHouse   END\r\n";
            }

            sql += " Select a.*,a0.ActualChargeSum ActualChargeSum, \r\n";
            sql += "isnull(b.WithholdingUnitID,0) as WithholdingUnitID,isnull(p1.ParamValueName,'') as WithholdingUnitName,\r\n";
            sql += "isnull(b.CardTypeID,0) as CardTypeID ,isnull(p2.ParamValueName,'') as CardTypeName, \r\n";
            sql += "convert(varchar(10),a.CalcStartDate,120)+'至'+convert(varchar(10),a.CalcEndDate,120) as  CalcDate, \r\n";
            // For manually paid records, RemittingRemark2 reports the amount still unpaid from a0.
            // With detail rows of 100 charged and 60 paid, plus 50 charged and 50 paid, the sum is
            // 40, so the first branch applies. A record with no detail rows has a NULL sum, fails
            // both tests and falls through to RemittingRemark.
            sql += " case when a.IsManualPaid=1 and a0.ActualChargeSum>0 then '手动缴款，尚余'+convert(varchar,ActualChargeSum)+'未缴，请重新产生托收单。' \r\n";
            sql += " when  a.IsManualPaid=1 and a0.ActualChargeSum=0 then '手动缴款，尚余'+convert(varchar,ActualChargeSum)+'未缴。'  \r\n";
            sql += " else a.RemittingRemark  end as RemittingRemark2 ,\r\n"; 

            sql += " Round(convert(decimal(18,2),a.ShouldPaidBalance),2) as  ShouldPaidBalance2 ,Round(convert(decimal(18,2),a.PaidBalance),2) as  PaidBalance2  \r\n";
            sql += "FROM Wygl_Charge_ChargeRemittingBank_View a  with (nolock) \r\n";
            sql += innerSql;//楼盘搜索
            // a0 sums ActualChargeSum minus PaidChargeSum over every detail row linked to each
            // record, grouped by record ID. sWhere is not applied inside it; only the outer join
            // on a.ID narrows the result.
            sql += "left join (select a.ID,Sum(c.ActualChargeSum-c.PaidChargeSum) ActualChargeSum from Wygl_Charge_ChargeRemittingBank_View a  with (nolock) \r\n";
            sql += innerSql;//楼盘搜索
            sql += "inner join Wygl_Charge_ChargeRemittingBankDetail b  with (nolock) on a.Id = b.RemittingID \r\n";
            sql += "inner join Wygl_Charge_CustomerChargeDetail c  with (nolock) on b.ChargeDetailId = c.ID \r\n";
            
            sql += "group by a.ID \r\n";
            sql += ") a0 on a.ID = a0.ID \r\n";
            sql += "left join Wygl_Tenement_IndividualInfo b  with (nolock) on b.CustomerID = a.CustomerID \r\n";
            // cb must stay joined here because the WithholdingUnitID filter built by
            // GetWhereAddSql refers to alias cb when nType is not 1.
            sql += "left join Wygl_Tenement_CustomerBankInfo cb with (nolock) on cb.CustomerID=a.CustomerID and cb.HouseID=a.HouseID \r\n";
            sql += "left join System_ParamValue p1  with (nolock) on p1.ParamTypeID = '30250021' and p1.ParamValue = convert(varchar,isnull(b.WithholdingUnitID,0)) \r\n";
            sql += "left join System_ParamValue p2  with (nolock) on p2.ParamTypeID = '30250020' and p2.ParamValue = convert(varchar,isnull(b.CardTypeID,0)) \r\n";
            // The leading 1 = 1 lets every fragment from sWhere start with "and".
            sql += "where 1 = 1 " + sWhere + " \r\n";
            sql += "order by a.ID desc \r\n";
            if (houseID > 0)
            {
                // The temp table is created and dropped in this one batch, so a query error before
                // this point leaves the drop unreached for that batch.
                sql += "drop table #TempHouse \r\n";
            }

            System.Data.DataTable dt = new DataTable();
            // A Code of zero or below is treated as failure and raised with the returned summary,
            // so callers see an exception rather than an empty table.
            BelleRia.Base.ReturnCode rs = BelleRia.DataSource.Query(sql, null, dt);
            if (rs.Code <= 0)
            {
                throw new Exception(rs.Summary);
            }
            return dt;
        }
        /// <summary>
        /// 按银行卡号分组查询
        /// </summary>
        /// <param name="BindCondition"></param>
        /// <returns></returns>
        public System.Data.DataTable BindDataGroupByBankCardID(string BindCondition, int nType = 0)
        {
            // One row per bank card and collection date, used by ExportToTxt for the detail file.
            // Manually paid records and those with a non-zero KftID are excluded. Descriptive
            // columns use max() to collapse each group: two charges of 10.00 and 5.50 on the same
            // card and date give one row of 15.50. If that card spans several houses, the
            // alphabetically largest HouseName is kept. nType is passed on so the withholding unit
            // filter can switch to BankTypeNew.
            long houseID = 0;
            string innerSql = string.Empty;
            string sWhere = GetWhereAddSql(BindCondition, out houseID, nType);
            if (houseID > 0)
            {
                innerSql = "inner join #TempHouse hh on hh.ID=a.HouseID \r\n";
            }

            string sCte = GetCteSql(houseID) + "\r\n";

            string sql = sCte + " Select max(a.HouseName) as HouseName,max(a.CustomerName) as CustomerName ,a.BankCardID,max(cb.BankCardName) as BankCardName,isnull(sum(isnull(a.ShouldPaidBalance,0)),0) ShouldPaidBalance,MAX(a.ChargeItemName) as ChargeItemName,\r\n";
            sql += "max(isnull(c1.ParamValueName,'')) as BankName,max(isnull(cb.BankAddress,'')) as BankAddress, max(isnull(b.AgreementNo,'')) as AgreementNo,max(isnull(b.BankAccountKind,'')) as BankAccountKind ,\r\n";
            sql += "max(isnull(c2.ParamValueName,'')) as WithholdingUnitName,max(isnull(cb.BankCode,''))as BankCode,max(isnull(cb.BankCardType,0)) as CardTypeID, \r\n";
            sql += "max(isnull(p2.ParamValueName,'')) as IDTypeName,max(isnull(b.IDNumber,'')) as IDNubmer,convert(varchar(10),a.RemittingBankDate,120) as RemittingBankDate, \r\n";
            // BankDate is the server's current date in yyyy-mm-dd form, the same on every row of
            // one run.
            sql += " max(isnull(b.CollectionNo,'')) as CollectionNo, convert(varchar(10),getdate(),120) as BankDate \r\n";
            sql += "FROM Wygl_Charge_ChargeRemittingBank_View a  with (nolock) \r\n";
            sql += innerSql;
            sql += "left join Wygl_Tenement_IndividualInfo b  with (nolock) on b.CustomerID = a.CustomerID \r\n";
            sql += "left join Wygl_Tenement_CustomerBankInfo cb with (nolock) on cb.CustomerID=a.CustomerID and cb.HouseID=a.HouseID \r\n";
            sql += "left join system_paramvalue c1  with (nolock) on c1.ParamValue = convert(varchar,cb.BankID) and c1.paramtypeid='30250025' \r\n";
            sql += "left join System_ParamValue c2  with (nolock) on c2.ParamTypeID = '30250021' and c2.ParamValue = convert(varchar,isnull(cb.WithholdingUnitID,0))  \r\n";
            // Joins on b.IDType directly, while the other lookups here convert their id with
            // convert(varchar, ...).
            sql += "left join System_ParamValue p2  with (nolock) on p2.ParamTypeID='1003' and p2.ParamValue = b.IDType \r\n";
            sql += "where 1 = 1 and a.IsManualPaid = 0 and a.KftID=0 " + sWhere + " \r\n";
            sql += " Group By a.BankCardID,a.RemittingBankDate \r\n";

            if (houseID > 0)
            {
                sql += "drop table #TempHouse \r\n";
            }

            System.Data.DataTable dt = new DataTable();
            BelleRia.Base.ReturnCode rs = BelleRia.DataSource.Query(sql, null, dt);
            if (rs.Code <= 0)
            {
                throw new Exception(rs.Summary);
            }
            return dt;
        }
        /// <summary>
        /// 按房号分组查询
        /// </summary>
        /// <param name="BindCondition"></param>
        /// <returns></returns>
        public System.Data.DataTable BindDataGroupByHouse(string BindCondition)
        {
            // Like the card grouping, but also grouped by house and customer name, so a card used
            // for two houses yields two rows. nType is fixed at 0, so the withholding unit filter
            // always refers to cb.
            long houseID = 0;
            string innerSql = string.Empty;
            string sWhere = GetWhereAddSql(BindCondition, out houseID, 0);
            if (houseID > 0)
            {
                innerSql = "inner join #TempHouse hh on hh.ID=a.HouseID \r\n";
            }

            string sCte = GetCteSql(houseID) + "\r\n";

            // Bank fields come from the per-house bank record cb when one exists, and otherwise
            // from the customer's individual record b. The test is on cb.ID, so a matched cb row
            // with empty fields still wins.
            string sql = sCte + " Select a.HouseName as HouseName,a.CustomerName as CustomerName ,a.BankCardID,max(case when cb.ID is not null then cb.BankCardName else b.BankCardName end) as BankCardName,isnull(sum(isnull(a.ShouldPaidBalance,0)),0) ShouldPaidBalance,MAX(a.ChargeItemName) as ChargeItemName,\r\n";
            sql += "max(case when cb.ID is not null then isnull(c1.ParamValueName,'') else isnull(c.ParamValueName,'') end) as BankName,max(case when cb.ID is not null then isnull(cb.BankAddress,'') else isnull(b.BankAddress,'') end) as BankAddress, max(isnull(b.AgreementNo,'')) as AgreementNo,max(isnull(b.BankAccountKind,'')) as BankAccountKind ,\r\n";
            sql += "max(case when cb.ID is not null then isnull(c2.ParamValueName,'') else isnull(p1.ParamValueName,'') end) as WithholdingUnitName,max(case when cb.ID is not null then isnull(cb.BankCode,'') else isnull(b.BankCode,'') end)as BankCode,max(case when cb.ID is not null then isnull(cb.BankCardType,0) else isnull(b.CardTypeID,0) end) as CardTypeID, \r\n";
            sql += "max(isnull(p2.ParamValueName,'')) as IDTypeName,max(isnull(b.IDNumber,'')) as IDNubmer,convert(varchar(10),a.RemittingBankDate,120) as RemittingBankDate, \r\n";
            sql += " max(isnull(b.CollectionNo,'')) as CollectionNo, convert(varchar(10),getdate(),120) as BankDate \r\n";
            sql += "FROM Wygl_Charge_ChargeRemittingBank_View a  with (nolock) \r\n";
            sql += innerSql;
            sql += "left join Wygl_Tenement_IndividualInfo b  with (nolock) on b.CustomerID = a.CustomerID \r\n";
            sql += "left join Wygl_Tenement_CustomerBankInfo cb with (nolock) on cb.CustomerID=a.CustomerID and cb.HouseID=a.HouseID \r\n";
            // Two bank name lookups are needed because the bank id can come either from the view
            // (a.BankID) or from cb.BankID, matching the fallback above.
            sql += "left join system_paramvalue c  with (nolock) on c.ParamValue = convert(varchar,a.BankID) and c.paramtypeid='30250025' \r\n";
            sql += "left join system_paramvalue c1  with (nolock) on c1.ParamValue = convert(varchar,cb.BankID) and c1.paramtypeid='30250025' \r\n";
            sql += "left join System_ParamValue p1  with (nolock) on p1.ParamTypeID = '30250021' and p1.ParamValue = convert(varchar,isnull(b.WithholdingUnitID,0))  \r\n";
            sql += "left join System_ParamValue c2  with (nolock) on c2.ParamTypeID = '30250021' and c2.ParamValue = convert(varchar,isnull(cb.WithholdingUnitID,0))  \r\n";
            sql += "left join System_ParamValue p2  with (nolock) on p2.ParamTypeID='1003' and p2.ParamValue = b.IDType \r\n";
            sql += "where 1 = 1 and a.IsManualPaid = 0 and a.KftID=0 " + sWhere + " \r\n";
            sql += " Group By a.BankCardID,a.RemittingBankDate,a.HouseName,a.CustomerName \r\n";

            if (houseID > 0)
            {
                sql += "drop table #TempHouse \r\n";
            }

            System.Data.DataTable dt = new DataTable();
            BelleRia.Base.ReturnCode rs = BelleRia.DataSource.Query(sql, null, dt);
            if (rs.Code <= 0)
            {
                throw new Exception(rs.Summary);
            }
            return dt;
        }
        /// <summary>
        /// 获取楼盘门牌cte 信息
        /// </summary>
        /// <param name="houseID">houseID</param>
        /// <returns></returns>
        private string GetCteSql(long houseID)
        {
            // Builds a recursive CTE that collects the house and every descendant by ParentID into
            // #TempHouse. For example, house 5 with child 8, which has child 12, gives {5, 8, 12}.
            // The leading semicolon ends any previous statement, as WITH requires. For houseID of
            // zero or below the result is an empty string, and callers then add neither the join
            // nor the drop.
            System.Text.StringBuilder strSql = new StringBuilder();
            if (houseID > 0)
            {
                strSql.AppendLine(";WITH cte AS ( ");
                strSql.AppendLine("SELECT ID FROM CRM_HouseInfo  with (nolock) WHERE ID = " + houseID);
                strSql.AppendLine("UNION ALL");
                strSql.AppendLine("SELECT b.ID	FROM CRM_HouseInfo b with (nolock) ");
                strSql.AppendLine("INNER JOIN cte c ON b.ParentID = c.ID");
                strSql.AppendLine(") select ID into #TempHouse from cte");
            }
            return strSql.ToString();
        }
        /// <summary>
        /// 获取SQL条件-到存储过程处理
        /// </summary>
        /// <param name="BindCondition">查询条件</param>
        /// <param name="pl">入参</param>
        /// <returns></returns>
        private BelleRia.Base.ParameterList GetWhereAddSql(string BindCondition, BelleRia.Base.ParameterList pl)
        {
            // Parameter form of the filter for BindDataNew. Numeric id keys with the value "0" and
            // text keys with an empty value are skipped, meaning no filter. HouseID and the four
            // date keys are added whenever the key exists, even if empty.
            GetStandardWhereSql(BindCondition, out KeyValuePair);
            //--------结果筛选条件-----------          
            if ((KeyValuePair.ContainsKey("HouseID")))
            {
                // Only the id is passed; expanding to descendant houses is left to the stored
                // procedure, unlike the inline path, which builds #TempHouse.
                pl.addParameter("@HouseID", System.Data.SqlDbType.BigInt, 8, PublicFuction.CNullToInt64(KeyValuePair["HouseID"]));
            }
            if (KeyValuePair.ContainsKey("HouseName") && !string.IsNullOrEmpty(KeyValuePair["HouseName"].ToString()))
            {
                pl.addParameter("@HouseName", System.Data.SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(KeyValuePair["HouseName"]));
            }
            if ((KeyValuePair.ContainsKey("CalcStartDate")))
            {
                pl.addParameter("@CalcStartDate", System.Data.SqlDbType.VarChar, 10, PublicFuction.CNullToStr(KeyValuePair["CalcStartDate"]));
            }
            if ((KeyValuePair.ContainsKey("CalcEndDate")))
            {
                pl.addParameter("@CalcEndDate", System.Data.SqlDbType.VarChar, 10, PublicFuction.CNullToStr(KeyValuePair["CalcEndDate"]));

            }
            if ((KeyValuePair.ContainsKey("RemittingBankBeginDate")))
            {
                pl.addParameter("@RemittingBankBeginDate", System.Data.SqlDbType.VarChar, 10, PublicFuction.CNullToStr(KeyValuePair["RemittingBankBeginDate"]));
            }
            if ((KeyValuePair.ContainsKey("RemittingBankEndDate")))
            {
                pl.addParameter("@RemittingBankEndDate", System.Data.SqlDbType.VarChar, 10, PublicFuction.CNullToStr(KeyValuePair["RemittingBankEndDate"]));
            }
            if ((KeyValuePair.ContainsKey("ChargeItemID")) && (KeyValuePair["ChargeItemID"].ToString() != "0"))
            {
                pl.addParameter("@ChargeItemID", System.Data.SqlDbType.BigInt, 8, PublicFuction.CNullToInt64(KeyValuePair["ChargeItemID"]));
            }
            if ((KeyValuePair.ContainsKey("BankID")) && (KeyValuePair["BankID"].ToString() != "0"))
            {
                pl.addParameter("@BankID", System.Data.SqlDbType.Int, 8, PublicFuction.CNullToInt64(KeyValuePair["BankID"]));
            }
            if ((KeyValuePair.ContainsKey("IsPaidName")) && (KeyValuePair["IsPaidName"].ToString() != ""))
            {
                pl.addParameter("@IsPaidName", System.Data.SqlDbType.VarChar, 100, PublicFuction.CNullToStr(KeyValuePair["IsPaidName"]));
            }
            if ((KeyValuePair.ContainsKey("IsManualPaid")) && (KeyValuePair["IsManualPaid"].ToString() != ""))
            {
                pl.addParameter("@IsManualPaid", System.Data.SqlDbType.Int, 8, PublicFuction.CNullToInt64(KeyValuePair["IsManualPaid"]));
            }
            if ((KeyValuePair.ContainsKey("WithholdingUnitID")) && (KeyValuePair["WithholdingUnitID"].ToString() != "0"))
            {
                pl.addParameter("@WithholdingUnitID", System.Data.SqlDbType.Int, 8, PublicFuction.CNullToInt64(KeyValuePair["WithholdingUnitID"]));
            }
            if ((KeyValuePair.ContainsKey("CustomerName")) && (KeyValuePair["CustomerName"].ToString() != ""))
            {

                pl.addParameter("@CustomerName", System.Data.SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(KeyValuePair["CustomerName"]));
            }
            if ((KeyValuePair.ContainsKey("BankCardID")) && (KeyValuePair["BankCardID"].ToString() != ""))
            {

                pl.addParameter("@BankCardID", System.Data.SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(KeyValuePair["BankCardID"]));
            }
            if ((KeyValuePair.ContainsKey("CreateUserID")) && (KeyValuePair["CreateUserID"].ToString() != "0"))
            {

                pl.addParameter("@CreateUserID", System.Data.SqlDbType.BigInt, 8, PublicFuction.CNullToInt64(KeyValuePair["CreateUserID"]));

            }
            if ((KeyValuePair.ContainsKey("RemittingUserID")) && (KeyValuePair["RemittingUserID"].ToString() != "0"))
            {
                pl.addParameter("@RemittingUserID", System.Data.SqlDbType.BigInt, 8, PublicFuction.CNullToInt64(KeyValuePair["RemittingUserID"]));
            }

            // Runs whenever both collection date bounds are present, so BindDataNew triggers it as
            // a side effect of building parameters, before the procedure runs.
            if (KeyValuePair.ContainsKey("RemittingBankBeginDate") && KeyValuePair.ContainsKey("RemittingBankEndDate"))
            {
                DeteleRepeatRemittingBank(PublicFuction.CNullToStr(KeyValuePair["RemittingBankBeginDate"]), PublicFuction.CNullToStr(KeyValuePair["RemittingBankEndDate"]));
            }
            return pl;
        }
        /// <summary>
        /// SQL字符串转义
        /// </summary>
        private static string SqlText(object value)
        {
            // Doubles single quotes so a value sits inside a T-SQL string literal. For example,
            // a'b becomes a''b. Numeric filters elsewhere go through CNullToInt64 instead and are
            // never quoted.
            return PublicFuction.CNullToStr(value).Replace("'", "''");
        }
        /// <summary>
        /// 获取SQL条件
        /// </summary>
        /// <param name="BindCondition">查询条件</param>
        /// <param name="houseID">房号</param>
        /// <returns></returns>
        private string GetWhereAddSql(string BindCondition, out long houseID, int nType = 0)
        {
            // Inline form of the filter. Each present key appends a line beginning with "and", to
            // follow the callers' "where 1 = 1". houseID is returned separately instead of as a
            // condition, so callers can build #TempHouse. Text filters use LIKE '%value%', and ids
            // and dates use direct comparisons.
            string sWhere = string.Empty;
            houseID = 0;

            GetStandardWhereSql(BindCondition, out KeyValuePair);
            //--------结果筛选条件-----------          
            if ((KeyValuePair.ContainsKey("HouseID")))
            {
                houseID = PublicFuction.CNullToInt64(KeyValuePair["HouseID"]);
            }
            if (KeyValuePair.ContainsKey("HouseName") && !string.IsNullOrEmpty(KeyValuePair["HouseName"].ToString()))
            {
                sWhere += "and a.HouseName like '%" + SqlText(KeyValuePair["HouseName"]) + "%' \r\n";
            }
            if ((KeyValuePair.ContainsKey("CalcStartDate")))
            {

                // Dates are compared as quoted text, leaving their conversion to SQL Server.
                // Period filters apply to a.CalcStartDate and a.CalcEndDate separately, so a
                // record is kept only if its whole period lies within the bounds.
                sWhere += "and a.CalcStartDate >= '" + SqlText(KeyValuePair["CalcStartDate"]) + "'\r\n";
            }
            if ((KeyValuePair.ContainsKey("CalcEndDate")))
            {

                sWhere += "and a.CalcEndDate <= '" + SqlText(KeyValuePair["CalcEndDate"]) + "'\r\n";
            }
            if ((KeyValuePair.ContainsKey("RemittingBankBeginDate")))
            {

                sWhere += "and a.RemittingBankDate >= '" + SqlText(KeyValuePair["RemittingBankBeginDate"]) + "'\r\n";
            }
            if ((KeyValuePair.ContainsKey("RemittingBankEndDate")))
            {
                // The upper bound is "before the day after the end date", so records stamped at
                // any time on the end date are still included. A plain <= against the date would
                // drop anything after midnight.
                sWhere += "and a.RemittingBankDate < CONVERT(VARCHAR(10),DATEADD(DAY,1,'" + SqlText(KeyValuePair["RemittingBankEndDate"]) + "'),121)  \r\n";
            }
            if ((KeyValuePair.ContainsKey("ChargeItemID")) && (KeyValuePair["ChargeItemID"].ToString() != "0"))
            {
                sWhere += "and a.ChargeItemID =" + PublicFuction.CNullToInt64(KeyValuePair["ChargeItemID"]) + "\r\n";
            }
            if ((KeyValuePair.ContainsKey("BankID")) && (KeyValuePair["BankID"].ToString() != "0"))
            {
                sWhere += "and a.BankID =" + PublicFuction.CNullToInt64(KeyValuePair["BankID"]) + "\r\n";
            }
            if ((KeyValuePair.ContainsKey("IsPaidName")) && (KeyValuePair["IsPaidName"].ToString() != ""))
            {
                sWhere += "and a.IsPaidName ='" + SqlText(KeyValuePair["IsPaidName"]) + "'\r\n";
            }
            if ((KeyValuePair.ContainsKey("IsManualPaid")) && (KeyValuePair["IsManualPaid"].ToString() != ""))
            {
                // Compared as a quoted string, unlike the integer parameter used on the stored
                // procedure path.
                sWhere += "and a.IsManualPaid ='" + SqlText(KeyValuePair["IsManualPaid"]) + "'\r\n";
            }
            if ((KeyValuePair.ContainsKey("WithholdingUnitID")) && (KeyValuePair["WithholdingUnitID"].ToString() != "0"))
            {
                if (nType == 1)
                {
                    sWhere += "and a.BankTypeNew=" + PublicFuction.CNullToInt64(KeyValuePair["WithholdingUnitID"]) + "\r\n";
                }
                else
                {
                    // With nType 1 the filter uses the view's BankTypeNew. Otherwise it refers to
                    // alias cb, which the room list and the card and house grouping queries join.
                    sWhere += "and isnull(cb.WithholdingUnitID,'')=" + PublicFuction.CNullToInt64(KeyValuePair["WithholdingUnitID"]) + "\r\n";
                }
            }
            if ((KeyValuePair.ContainsKey("CustomerName")) && (KeyValuePair["CustomerName"].ToString() != ""))
            {

                sWhere += "and a.CustomerName like '%" + SqlText(KeyValuePair["CustomerName"]) + "%' \r\n";
            }
            if ((KeyValuePair.ContainsKey("BankCardID")) && (KeyValuePair["BankCardID"].ToString() != ""))
            {

                sWhere += "and a.BankCardID like '%" + SqlText(KeyValuePair["BankCardID"]) + "%' \r\n";
            }
            if ((KeyValuePair.ContainsKey("CreateUserID")) && (KeyValuePair["CreateUserID"].ToString() != "0"))
            {

                sWhere += "and a.CreateUserID =" + PublicFuction.CNullToInt64(KeyValuePair["CreateUserID"]) + "\r\n";

            }
            if ((KeyValuePair.ContainsKey("RemittingUserID")) && (KeyValuePair["RemittingUserID"].ToString() != "0"))
            {
                sWhere += "and a.RemittingUserID =" + PublicFuction.CNullToInt64(KeyValuePair["RemittingUserID"]) + "\r\n";
            }
            if (KeyValuePair.ContainsKey("RemittingBankBeginDate") && KeyValuePair.ContainsKey("RemittingBankEndDate"))
            {
                // Same side effect as in the parameter overload: every inline list or export with
                // both collection dates set invokes it before its query runs.
                DeteleRepeatRemittingBank(PublicFuction.CNullToStr(KeyValuePair["RemittingBankBeginDate"]), PublicFuction.CNullToStr(KeyValuePair["RemittingBankEndDate"]));
            }
            return sWhere;
        }

        /// <summary>
        /// 生成银行托收单
        /// </summary>
        /// <param name="HouseID">房号</param>
        /// <param name="ChargeItemID">费项</param>
        /// <param name="CalcStartDate">账期起始日</param>
        /// <param name="CalcEndDate">账期结束日</param>
        /// <param name="RemittingBankDate">提交银行托收日</param>
        /// <returns></returns>
        public BelleRia.Base.ReturnCode BatchAdd(string HouseID, string ChargeItemID, string CalcStartDate, string CalcEndDate, string RemittingBankDate, int isDelaySum)
        {
            // Generates collection records in one stored procedure call, passing the house and
            // charge item selections as text and isDelaySum as a VarChar parameter. Any exception,
            // including a missing UserID in the session that makes ToString fail, is caught and
            // returned as Code -999 with the message from GetReplacedMessage. Callers must
            // therefore check rc.Code and not rely on exceptions.
            BelleRia.Base.ReturnCode rc = new BelleRia.Base.ReturnCode();

            try
            {
                ParameterList pl = new ParameterList();
                pl.addParameter("@HouseID", System.Data.SqlDbType.VarChar, 0, HouseID);
                pl.addParameter("@ChargeItemID", System.Data.SqlDbType.VarChar, 0, ChargeItemID);
                pl.addParameter("@CalcStartDate", System.Data.SqlDbType.VarChar, 10, CalcStartDate);
                pl.addParameter("@CalcEndDate", System.Data.SqlDbType.VarChar, 10, CalcEndDate);
                pl.addParameter("@RemittingBankDate", System.Data.SqlDbType.VarChar, 10, RemittingBankDate);
                pl.addParameter("@IsDelaySum", System.Data.SqlDbType.VarChar, 10, isDelaySum);
                pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"].ToString());

                rc = BelleRia.DataSource.RunProc("Charge_RemittingBankBatchAdd", pl);
                // Clears the list after the call; rc already holds the procedure result.
                pl.clareParameters();

            }
            catch (Exception err)
            {
                PublicFrame m = new PublicFrame();
                rc.Summary = m.GetReplacedMessage(err.Message);
                rc.Code = -999;
            }
            return rc;

        }
        /// <summary>
        /// 托收文件导出
        /// </summary>
        /// <param name="HouseID">房号</param>
        /// <param name="BankID">银行</param>
        /// <param name="RemittingBankDate">托收单提交日期</param>
        /// <param name="Condition">查询条件</param>
        public void Export(int HouseID, int BankID, string RemittingBankDate, string RemittingBankEndDate, string Condition, int nType = 0)
        {
            // Resolves the export folder and hands off to the writer chosen by the bank's file
            // settings. The folder is upload\file\RemittingBank\<begin>~<end>_<HouseID>\ under the
            // site root; HouseID 15 gives a folder ending "_15\". Any FileType other than txt or
            // dbf writes nothing and raises no error.
            ChargeRemittingBankFileSetItem setItem = new ChargeRemittingBankFileSetItem(HouseID, BankID);
            RemittingBankDate = RemittingBankDate + "~" + RemittingBankEndDate;
            string sPath = "RemittingBank\\" + RemittingBankDate + "_" + HouseID.ToString() + "\\";
            string sAbPath = System.Web.HttpContext.Current.Server.MapPath("~") + "\\upload\\file\\" + sPath;
            string sBaseFullPath = System.IO.Path.GetFullPath(System.Web.HttpContext.Current.Server.MapPath("~") + "\\upload\\file\\RemittingBank\\");
            string sAbFullPath = System.IO.Path.GetFullPath(sAbPath);
            // GetFullPath resolves any ".." in the date text. The export is refused if the
            // resolved folder falls outside the RemittingBank base or is the base itself, the case
            // where the length is not greater.
            if (!sAbFullPath.StartsWith(sBaseFullPath, StringComparison.OrdinalIgnoreCase) || sAbFullPath.Length <= sBaseFullPath.Length)
            {
                throw new Exception("托收文件路径无效！");
            }
            //文件导出分两种 FileType=txt,dbf
            //导出为txt时文件为 详细-总数两个文本文档，分别标记
            if (setItem.FileType == "txt")
            {
                ExportToTxt(setItem, sAbPath, Condition, nType);
            }
            else if (setItem.FileType == "dbf")
            {
                ExportToDbf(setItem, sAbPath, Condition, nType);
            }
        }
        /// <summary>
        /// 托收文件导出 txt格式
        /// </summary>
        /// <param name="remittingItem">托收文件配置</param>
        /// <param name="sPath">文件路径</param>
        /// <param name="Condition">条件</param>
        public void ExportToTxt(ChargeRemittingBankFileSetItem remittingItem, string sPath, string Condition, int nType = 0)
        {
            // Writes two text files from the card grouping: a detail file with one templated line
            // per card, and a total file with the sum and row count. The detail must be written
            // first, because the same builder is then cleared and reused for the total. Every
            // failure, including the no-records case, reaches the caller as a plain Exception
            // carrying only the message.
            System.Text.StringBuilder strSql = new StringBuilder();

            decimal ShouldPaidBalance = 0.00M;
            try
            {
                DataTable dt = new DataTable();
                dt = BindDataGroupByBankCardID(Condition, nType);
                if (dt != null && dt.Rows.Count > 0)
                {
                    for (int i = 0; dt != null && i < dt.Rows.Count; i++)
                    {
                        // The template is copied from the settings on each row, so placeholders
                        // replaced for one card never leak into the next.
                        string DetailFileStyle = remittingItem.DetailFileStyle;
                        //客户房号
                        DetailFileStyle = DetailFileStyle.Replace("{客户房号}", dt.Rows[i]["HouseName"].ToString());
                        //客户名称
                        DetailFileStyle = DetailFileStyle.Replace("{客户名称}", dt.Rows[i]["CustomerName"].ToString());
                        //开户姓名
                        DetailFileStyle = DetailFileStyle.Replace("{开户姓名}", dt.Rows[i]["BankCardName"].ToString());
                        //银行卡号
                        DetailFileStyle = DetailFileStyle.Replace("{银行卡号}", dt.Rows[i]["BankCardID"].ToString());

                        //应收金额
                        DetailFileStyle = DetailFileStyle.Replace("{应收金额}", Math.Round(PublicFuction.CNullToDec(dt.Rows[i]["ShouldPaidBalance"]), 2).ToString().PadLeft(10));
                        // The amount uses Math.Round(decimal, 2), which rounds halves to even, and
                        // is right-aligned to 10 characters. For example, 12.345 becomes 12.34 and
                        // prints as five spaces plus "12.34".
                        strSql.Append(DetailFileStyle);
                        strSql.Append("\r\n");
                        // The total adds the already rounded values, so it always equals the sum
                        // of the amounts printed in the detail file. Rows of 12.34 and 5.10 give
                        // 17.44.
                        ShouldPaidBalance += Math.Round(PublicFuction.CNullToDec(dt.Rows[i]["ShouldPaidBalance"]), 2);
                    }
                    WriteFile(sPath, remittingItem.DetailFileName, strSql);
                    // Setting Length to 0 empties the builder so the total file holds only the
                    // summary line.
                    strSql.Length = 0;
                    // {汇总记录} is the number of grouped card rows, not the number of underlying
                    // collection records.
                    strSql.Append(remittingItem.TotalFileStyle.Replace("{汇总金额}", (ShouldPaidBalance.ToString())).Replace("{汇总记录}", dt.Rows.Count.ToString()).ToString());
                    WriteFile(sPath, remittingItem.TotalFileName, strSql);
                }
                else
                {
                    // An empty grouping, which also results from the house permission check
                    // emptying #TempHouse, aborts before any file is written.
                    throw new Exception("没有银行托收单无法产生托收文件，请先产生银行托收单！");
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

        }



    }
}
