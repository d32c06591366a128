/*
 * Read-side queries for store-house bills, their detail rows and material stock balances. Each
 * method builds its own SQL text, runs it through DataSource.Query (or RunProc for batch lookup),
 * and returns a DataTable or a value read from its first row. List queries that take strWhere
 * paste that fragment after a fixed "Where 1=1" or after fixed conditions. Id and code lookups
 * bind their inputs as parameters instead. Stock helpers read SH_MaterialBalance, where available
 * quantity is Amount minus FreezeAmount, and sum SH_StoreHouseBillDetail rows per bill, material
 * code and batch. The short add overload only forwards to the full one with default trailing
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using BelleRia;
using BelleRia.Base;
using System.Data;
using System.Linq;
namespace WyglClass.StoreHouse
{
    //出入库单
    public partial class StoreHouseBill : BelleRia.BusinessBase
    {
        //查询明细
        public DataTable QueryDetail(string strWhere)
        {
            // Detail list with derived columns. YAmount is the store's total Amount minus
            // FreezeAmount for the material. IsBackflush is 1 when another detail row names this
            // row in BackflushDetailId. UserName falls back to DrawUserName when no user row
            // matches. ApplyBillDetailIDs is the row's own ID on a '9015' bill, otherwise its
            // ApplyBillDetailID. ApplyCanOutAmount subtracts every referencing amount, checked or
            // not, from that base. Example: the apply row has Amount 10 and two rows reference it
            // with 3 and 4, giving 10 - 7 = 3. DISTINCT folds the duplicates that the a2 join
            // makes when several rows backflush one detail.
            string sql = @"SELECT distinct a.*,YAmount,CAST(a.Amount As float) fAmount,b.MaterialCode,b.MaterialName,b.Spec,b.Unit,c.ID as CostCheckItemID,'(' + c.ItemCode +')' + c.ItemName as ItemCodeName,d.UserID,S.StoreHouseID, 
 case when d.UserName is null then a.DrawUserName else  d.UserName end as UserName, b.Brand, s.BillNo AS OutStoreHouseBillNo,s.ID AS OutStoreHouseBillID,e.CompanyName AS PurveyCompanyName,case when  isnull(a2.BackflushDetailId,0) >0 then 1 else 0 end as IsBackflush --是否回冲 
,p.ParamValueName As UnitName,CASE WHEN bb.ID IS NOT NULL THEN bb.BillNo ELSE s.BillNo END AS SLBillNo, s.InOutOpdate, sd.DepartmentName as UseDepartmentName  ,CASE WHEN  s.BusinessFlag='9015' THEN a.ID  ELSE a.ApplyBillDetailID END AS ApplyBillDetailIDs,AppInfo.GetAmount,CASE WHEN  s.BusinessFlag='9015' then a.Amount ELSE applydetail.Amount END AS ApplyAmount,  CASE WHEN  s.BusinessFlag='9015' then a.Amount- ISNULL(AppInfoUncheck1.GetAmount,0) ELSE ISNULL(applydetail.Amount,0)- ISNULL(AppInfoUncheck2.GetAmount,0) END as ApplyCanOutAmount FROM SH_StoreHouseBillDetail a with (nolock)  
 left join SH_StoreHouseBill s with (nolock) on a.storeHouseBillID=s.ID  LEFT JOIN SH_Material b  with (nolock)  ON a.MaterialID=b.ID 
LEFT JOIN SH_MaterialCostCheckItem c   with (nolock) ON a.CostCheckItemID = c.ID 
LEFT JOIN System_Users d   with (nolock) ON a.DrawUserID = d.UserID 
left join SH_StoreHouseBillDetail a2   with (nolock) on a.ID=a2.BackflushDetailId 
 LEFT JOIN System_ParamValue p  with (nolock)  ON p.ParamTypeID='1060' and CAST(p.ParamValueID AS VARCHAR(MAX))=b.Unit  
 LEFT JOIN SH_StoreHouseBill bb WITH(NOLOCK) ON bb.BusinessFlag='9015' AND bb.BillNo=a.BatchNo 
 LEFT JOIN System_ParamValue para WITH(NOLOCK) ON a2.Application=convert(varchar(20),para.ParamValueID) AND para.ParamTypeID = '30506230' 
 LEFT JOIN System_ParamValue para2 WITH(NOLOCK) ON a2.TaxRate=convert(varchar(20),para2.ParamValueID) AND para2.ParamTypeID = '30506235' 
 LEFT JOIN (SELECT StoreHouseID,MaterialID,SUM(Amount)-SUM(FreezeAmount) YAmount  FROM SH_MaterialBalance WITH (NOLOCK) GROUP BY StoreHouseID,MaterialID) AAA ON AAA.StoreHouseID=S.StoreHouseID and AAA.MaterialID= a.MaterialID  
 LEFT JOIN dbo.CRM_PurveyCompany e  with (nolock)  ON e.ID = a.PurveyID  LEFT JOIN System_Department sd on a.UseDepartment = sd.DepartmentID  LEFT JOIN (SELECT a.ApplyBillDetailID,SUM(a.Amount) AS GetAmount FROM dbo.SH_StoreHouseBillDetail a LEFT JOIN dbo.SH_StoreHouseBill b ON a.StoreHouseBillID=b.ID WHERE ISNULL(a.ApplyBillDetailID,0) <> 0 AND b.IsCheck=1 GROUP BY ApplyBillDetailID) AppInfo ON a.ID = AppInfo.ApplyBillDetailID  LEFT JOIN (SELECT a.ApplyBillDetailID,SUM(a.Amount) AS GetAmount FROM dbo.SH_StoreHouseBillDetail a LEFT JOIN dbo.SH_StoreHouseBill b ON a.StoreHouseBillID=b.ID WHERE ISNULL(a.ApplyBillDetailID,0) <> 0 GROUP BY ApplyBillDetailID) AppInfoUncheck1 ON a.ID = AppInfoUncheck1.ApplyBillDetailID  LEFT JOIN (SELECT a.ApplyBillDetailID,SUM(a.Amount) AS GetAmount FROM dbo.SH_StoreHouseBillDetail a LEFT JOIN dbo.SH_StoreHouseBill b ON a.StoreHouseBillID=b.ID WHERE ISNULL(a.ApplyBillDetailID,0) <> 0 GROUP BY ApplyBillDetailID) AppInfoUncheck2 ON a.ApplyBillDetailID = AppInfoUncheck2.ApplyBillDetailID   LEFT JOIN SH_StoreHouseBillDetail applydetail WITH(NOLOCK) ON a.ApplyBillDetailID = applydetail.ID ";



            // "Where 1=1" lets a filter always start with " AND ..." whether or not other
            // conditions exist.
            sql += " Where 1=1 ";

            // strWhere is appended verbatim, so it must begin with AND/OR and use the aliases
            // above (a, s, b, c, d, e, sd, p). Null means no extra filter.
            if (strWhere != null) sql += strWhere;

            // OrderID then ID keeps detail rows in entry order, with ID breaking ties.
            sql += " Order By A.OrderID,A.ID ";
            DataTable dt = new DataTable();
            // No parameter list is passed, because every filter value is already inside the SQL
            // text.
            DataSource.Query(sql, null, dt);
            return dt;
        }

        //出库明细数量
        public int QueryDetailCount(long StoreHouseBillID)
        {
            // COUNT over the bill's detail rows. An aggregate always returns one row, so the
            // result is 0 for a bill with no details.
            string sql = "SELECT COUNT(1) FROM dbo.SH_StoreHouseBillDetail WITH(NOLOCK) WHERE StoreHouseBillID=@StoreHouseBillID";
            DataTable dt = new DataTable();

            BelleRia.Base.ParameterList pl = new BelleRia.Base.ParameterList();
            pl.addParameter("@StoreHouseBillID", System.Data.SqlDbType.BigInt, 0, StoreHouseBillID);

            DataSource.Query(sql, pl, dt);

            // Guard for an empty or null table. In that case the method returns 0 just like a
            // count of zero.
            if (dt != null && dt.Rows.Count > 0)
            {
                return PublicFuction.CNullToInt(dt.Rows[0][0]);
            }

            return 0;
        }

        //查询入库明细
        public DataTable QueryInStoreHouseDetail(long StoreHouseBillID)
        {
            // Inbound detail view. The a2 subquery is DISTINCT, so each detail matches at most one
            // backflush row and is never duplicated. IsBackflush is 1 when any row points back at
            // it. The TaxRate name is matched against ParamValue text, while UnitName is matched
            // through ParamValueID.
            string sql = @"SELECT a.*,sm.MaterialCode,sm.MaterialName,sm.Spec,sm.Unit,sm.Brand,p.ParamValueName As UnitName,p2.ParamValueName As TaxRateName,
                                cpc.CompanyName AS PurveyCompanyName,sd.DepartmentName as UseDepartmentName,
                                b.BillNo,b.InOutOpdate,
                                case when  isnull(a2.BackflushDetailId,0) >0 then 1 else 0 end as IsBackflush
                            FROM SH_StoreHouseBillDetail a WITH(NOLOCK)
                            LEFT JOIN SH_StoreHouseBill b WITH(NOLOCK) ON a.StoreHouseBillID = b.ID
                            LEFT JOIN (SELECT DISTINCT BackflushDetailId FROM SH_StoreHouseBillDetail  WITH(NOLOCK)) a2 ON a.ID=a2.BackflushDetailId 
                            LEFT JOIN SH_Material sm WITH(NOLOCK) ON a.MaterialID = sm.ID
                            LEFT JOIN CRM_PurveyCompany cpc WITH(NOLOCK) ON cpc.ID = a.PurveyID
                            LEFT JOIN System_Department sd WITH(NOLOCK) ON a.UseDepartment = sd.DepartmentID
                            LEFT JOIN System_ParamValue p WITH(NOLOCK) ON p.ParamTypeID = '1060' AND CAST(p.ParamValueID AS VARCHAR(100)) = sm.Unit  
                            LEFT JOIN System_ParamValue p2 WITH(NOLOCK) ON p2.ParamTypeID = '30506235' AND CAST(p2.ParamValue AS VARCHAR(100)) = a.TaxRate  
                            WHERE a.StoreHouseBillID=@StoreHouseBillID
                            Order By A.OrderID,A.ID ";

            DataTable dt = new DataTable();
            BelleRia.Base.ParameterList pl = new BelleRia.Base.ParameterList();
            pl.addParameter("@StoreHouseBillID", System.Data.SqlDbType.BigInt, 0, StoreHouseBillID);

            DataSource.Query(sql, pl, dt);
            return dt;
        }

        //查询出库明细
        public DataTable QueryOutStoreHouseBillDetail(long StoreHouseBillID)
        {
            // Outbound detail view with the cost item as "(code)name" and the drawing user.
            // ApplyBillDetailIDs uses the same rule as QueryDetail: own ID on a '9015' bill, else
            // the linked apply detail. Under SQL Server's default null concatenation, ItemCodeName
            // is NULL when no cost item matches.
            string sql = @"SELECT a.ID,a.FromDetialID,a.Amount,a.BatchNo,a.Price,a.NoTaxPrice,a.Balance,a.NoTaxAmount,a.Remark,a.MaterialRemark,a.MaterialCategory,a.MaterialCategoryS,a.CostCheckItemID,a.AssetCode,a.NCUsage,a.NCAssetCode,
                            sm.MaterialCode,sm.MaterialName,sm.Spec,sm.Brand,p1.ParamValueName AS UnitName,b.IsCheck,
                            '(' + smcc.ItemCode + ')' + smcc.ItemName as ItemCodeName,b.StoreHouseID,su1.UserID,su1.UserName,
                            CASE WHEN b.BusinessFlag = '9015' THEN a.ID ELSE a.ApplyBillDetailID END AS ApplyBillDetailIDs
                            FROM SH_StoreHouseBillDetail a WITH(NOLOCK)
                            LEFT JOIN SH_StoreHouseBill b WITH(NOLOCK) ON a.StoreHouseBillID = b.ID
                            LEFT JOIN SH_Material sm WITH(NOLOCK) ON a.MaterialID = sm.ID
                            LEFT JOIN SH_MaterialCostCheckItem smcc WITH(NOLOCK) ON a.CostCheckItemID = smcc.ID
                            LEFT JOIN System_Users su1 WITH(NOLOCK) ON a.DrawUserID = su1.UserID
                            LEFT JOIN System_ParamValue p1  with(nolock)  ON p1.ParamTypeID = '1060' and CAST(p1.ParamValueID AS VARCHAR(100)) = sm.Unit 
                        WHERE a.StoreHouseBillID=@StoreHouseBillID
                        Order By A.OrderID,A.ID";

            DataTable dt = new DataTable();
            BelleRia.Base.ParameterList pl = new BelleRia.Base.ParameterList();
            pl.addParameter("@StoreHouseBillID", System.Data.SqlDbType.BigInt, 0, StoreHouseBillID);

            DataSource.Query(sql, pl, dt);
            return dt;
        }

        //查询移库明细
        public DataTable QueryMoveStoreHouseBillDetail(long StoreHouseBillID)
        {
            // Transfer detail view. It adds InHouseStockLeft and OutHouseStockLeft, the stock
            // figures stored on each detail row for the two sides of the move.
            string sql = @"SELECT a.ID,a.FromDetialID,a.Amount,a.BatchNo,a.Price,a.NoTaxPrice,a.Balance,a.NoTaxAmount,a.Remark,a.InHouseStockLeft,a.OutHouseStockLeft,
                            sm.MaterialCode,sm.MaterialName,sm.Spec,sm.Brand,p1.ParamValueName AS UnitName,
                            b.IsCheck
                            FROM SH_StoreHouseBillDetail a WITH(NOLOCK)
                            LEFT JOIN SH_StoreHouseBill b WITH(NOLOCK) ON a.StoreHouseBillID = b.ID
                            LEFT JOIN SH_Material sm WITH(NOLOCK) ON a.MaterialID = sm.ID
                            LEFT JOIN System_ParamValue p1 WITH(NOLOCK) ON p1.ParamTypeID = '1060' and CAST(p1.ParamValueID AS VARCHAR(100)) = sm.Unit  
                        WHERE a.StoreHouseBillID=@StoreHouseBillID
                        Order By A.OrderID,A.ID";

            DataTable dt = new DataTable();
            BelleRia.Base.ParameterList pl = new BelleRia.Base.ParameterList();
            pl.addParameter("@StoreHouseBillID", System.Data.SqlDbType.BigInt, 0, StoreHouseBillID);

            DataSource.Query(sql, pl, dt);
            return dt;
        }

        //查询提交数据
        public DataTable QueryDetailByService(string strWhere)
        {
            // Distinct material/user pairs drawn on bills that are linked to service records
            // through Wygl_Charge_Business_RefDetail. One row is returned per combination, not per
            // detail line.
            string sql = @"SELECT distinct a.MaterialID,b.MaterialCode,b.MaterialName,b.Spec,b.Unit,p.ParamValueName As UnitName,d.UserID,d.UserName 
FROM SH_StoreHouseBillDetail a    with (nolock) 
LEFT JOIN SH_Material b   with (nolock) ON a.MaterialID=b.ID 
LEFT JOIN SH_MaterialCostCheckItem c   with (nolock) ON a.CostCheckItemID = c.ID 
LEFT JOIN System_Users d   with (nolock) ON a.DrawUserID = d.UserID 
left join SH_StoreHouseBillDetail a2   with (nolock) on a.ID=a2.BackflushDetailId 
LEFT JOIN dbo.CRM_PurveyCompany e   with (nolock) ON e.ID = a.PurveyID 
LEFT JOIN dbo.SH_StoreHouseBill f   with (nolock)  ON f.ID = a.StoreHouseBillID 
LEFT JOIN System_ParamValue p  with (nolock)  ON p.ParamTypeID='1060' and CAST(p.ParamValueID AS VARCHAR(MAX))=b.Unit 
LEFT JOIN Wygl_Charge_Business_RefDetail cb   with (nolock) ON cb.ReferID = A.StoreHouseBillID 
";

            // Filtering on cb and f columns in WHERE drops rows where those left joins found
            // nothing, so only linked bills with the listed BusinessFlag values remain.
            sql += @" Where 1=1 AND cb.ReferTableName='SH_StoreHouseBill' AND cb.BusinessTableName='SR_Services' 
                    AND f.BusinessFlag IN ('9005','9006','9007','9016','9017')";

            // The caller's fragment follows the fixed conditions, so it must start with AND or OR.
            if (strWhere != null) sql += strWhere;

            sql += " Order By a.MaterialID,b.MaterialCode ";

            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);
            return dt;
        }

        /// <summary>
        /// 查询仓库
        /// </summary>
        /// <returns></returns>
        public DataTable QueryStoreHouseName()
        {
            // Delegates to StoreHouse.QueryStoreHouse with an empty filter string.
            StoreHouse bll = new StoreHouse();
            return bll.QueryStoreHouse("");
        }


        /// <summary>
        /// 查询供应商
        /// </summary>
        /// <returns></returns>
        public DataTable QueryPurveyName()
        {
            // All suppliers, ID and name only, in ID order.
            string sql = "SELECT ID,CompanyName FROM CRM_PurveyCompany a  with (nolock) ";

            sql += " Order By A.ID ";
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);
            return dt;
        }

        /// <summary>
        /// 查询出入库方向
        /// </summary>
        /// <returns></returns>
        public DataTable QueryBusnissFlag()
        {
            // Subjects whose ParentID is 90, ordered by SubjectCode, with no debit filter.
            string sql = "SELECT * FROM Wygl_Charge_SysSubject A  with (nolock)  WHERE  A.ParentID=90";

            sql += " Order By A.SubjectCode ";
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);
            return dt;
        }

        /// <summary>
        /// 查询出入库方向
        /// </summary>
        /// <param name="IsDebit">借贷借方向 费用会计科目的借方数据查询可以改为 '1,10,2,20,3,4,30' 或不传</param>
        /// <returns></returns>
        public DataTable QueryBusnissFlag(string IsDebit)
        {
            // Parameterised variant. IsDebit is split on commas, and each piece is trimmed of
            // spaces and single quotes. Example: "'1', 10 ,,2" yields @IsDebit0='1',
            // @IsDebit1='10', @IsDebit2='2'.
            BelleRia.Base.ParameterList pl = new BelleRia.Base.ParameterList();
            List<string> names = new List<string>();
            foreach (string value in (IsDebit ?? "").Split(','))
            {
                // Stripping quotes lets callers pass a quoted SQL-style list and still bind plain
                // values.
                string item = value.Trim().Trim('\'').Trim();
                // Empty pieces from doubled commas or a blank input are skipped without using up a
                // parameter number.
                if (item.Length == 0) continue;
                // The name comes from the count of accepted items, so the numbering has no gaps
                // when pieces are skipped.
                string name = "@IsDebit" + names.Count;
                names.Add(name);
                pl.addParameter(name, System.Data.SqlDbType.VarChar, 50, item);
            }

            string sql = "SELECT * FROM Wygl_Charge_SysSubject A  with (nolock)  WHERE  A.ParentID=90";
            // With no usable values there is no IN clause, and the result matches the
            // parameterless overload.
            if (names.Count > 0)
                sql += string.Format(" AND A.IsDebit IN ({0})", string.Join(",", names.ToArray()));

            sql += " Order By A.SubjectCode ";
            DataTable dt = new DataTable();
            DataSource.Query(sql, pl, dt);
            return dt;
        }

        /// <summary>
        /// 获得物料库存
        /// </summary>
        /// <returns></returns>
        public decimal QueryMaterialAmount(string StoreHouseID, string MaterialCode, string Batch)
        {
            // Available stock for one store, material code and batch. A NULL FreezeAmount counts
            // as nothing frozen.
            string sql = "SELECT CASE WHEN FreezeAmount IS NULL THEN Amount ELSE Amount-FreezeAmount END as Amount " +
                        " FROM SH_MaterialBalance A   with (nolock) LEFT JOIN SH_Material B  with (nolock)  ON A.MaterialID=B.ID WHERE A.StoreHouseID=@StoreHouseID AND B.MaterialCode=@MaterialCode AND BatchNo=@BatchNo \n";

            BelleRia.Base.ParameterList pl = new BelleRia.Base.ParameterList();
            // The store id arrives as text and is converted to a 64-bit integer before binding.
            pl.addParameter("@StoreHouseID", System.Data.SqlDbType.BigInt, 8, PublicFuction.CNullToInt64(StoreHouseID));
            pl.addParameter("@MaterialCode", System.Data.SqlDbType.VarChar, 50, MaterialCode ?? "");
            pl.addParameter("@BatchNo", System.Data.SqlDbType.VarChar, 100, Batch ?? "");

            DataTable dt = new DataTable();
            DataSource.Query(sql, pl, dt);

            // Only the first matching balance row is read. No row means no stock, and the method
            // returns 0.
            if (dt.Rows.Count > 0)
            {
                return (decimal)dt.Rows[0]["Amount"];
            }
            else
            {
                return 0;
            }
        }


        /// <summary>
        /// 查询一次性出库的物料的库存
        /// </summary>
        /// <param name="StoreHouseID">仓库ID</param>
        /// <param name="MaterialCode">物料编码</param>
        /// <param name="Batch">批次</param>
        /// <param name="BillID">出入库单ID</param>
        /// <returns></returns>
        public string QueryMaterialLeftAmount(string StoreHouseID, string MaterialCode, string Batch, string BillID)
        {
            // One batch computes four totals in T-SQL variables that start at 0. TotalAmount is
            // all batches of the material in the store. ThisBatchAmount is the given batch's
            // available amount; it stays 0 when no row matches, and when several match the
            // assignment keeps the value from the last row read. ThisBillAmount sums the bill's
            // detail rows for the material. ThisBatchThisBillAmount limits that sum to the batch.
            // Store and bill ids are converted to long before being spliced in.
            string sql = @"DECLARE @TotalAmount DECIMAL(18,4)=0,@ThisBatchAmount DECIMAL(18,4)=0,@ThisBillAmount DECIMAL(18,4)=0,@ThisBatchThisBillAmount DECIMAL(18,4)=0

                            SELECT @TotalAmount=ISNULL(SUM(Amount-ISNULL(FreezeAmount,0)),0)  FROM SH_MaterialBalance A WITH(NOLOCK) 
                            LEFT JOIN SH_Material B  with (nolock) ON A.MaterialID=B.ID 
                            WHERE A.StoreHouseID=" + PublicFuction.CNullToInt64(StoreHouseID) + @" AND B.MaterialCode=@MaterialCode

                            SELECT @ThisBatchAmount=ISNULL(Amount-ISNULL(FreezeAmount,0),0)  FROM SH_MaterialBalance A WITH(NOLOCK) 
                            LEFT JOIN SH_Material B  with (nolock) ON A.MaterialID=B.ID 
                            WHERE A.StoreHouseID=" + PublicFuction.CNullToInt64(StoreHouseID) + @" AND B.MaterialCode= @MaterialCode AND BatchNo=@BatchNo

                            SELECT @ThisBillAmount=ISNULL(SUM(a.Amount),0)
                            FROM SH_StoreHouseBillDetail A  WITH(NOLOCK) 
                            LEFT JOIN SH_Material B WITH(NOLOCK) ON A.MaterialID=B.ID
                            WHERE A.StoreHouseBillID=" + PublicFuction.CNullToInt64(BillID) + @" and B.MaterialCode=@MaterialCode

                            SELECT @ThisBatchThisBillAmount=ISNULL(SUM(a.Amount),0)
                            FROM SH_StoreHouseBillDetail A  WITH(NOLOCK) 
                            LEFT JOIN SH_Material B WITH(NOLOCK) ON A.MaterialID=B.ID
                            WHERE A.StoreHouseBillID=" + PublicFuction.CNullToInt64(BillID) + @" and B.MaterialCode=@MaterialCode AND a.BatchNo=@BatchNo

                            SELECT @TotalAmount,@ThisBatchAmount,@ThisBillAmount,@ThisBatchThisBillAmount ";

            // Only the code and batch are bound as parameters. The two ids are already numeric
            // text in the SQL.
            BelleRia.Base.ParameterList pl = new BelleRia.Base.ParameterList();
            pl.addParameter("@MaterialCode", System.Data.SqlDbType.VarChar, 50, MaterialCode ?? "");
            pl.addParameter("@BatchNo", System.Data.SqlDbType.VarChar, 100, Batch ?? "");

            DataTable dt = new DataTable();
            DataSource.Query(sql, pl, dt);

            if (dt.Rows.Count > 0)
            {
                // Returns the four totals comma-separated with two decimals. Example: 12.5, 5, 3,
                // 2 becomes "12.50,5.00,3.00,2.00".
                return PublicFuction.CNullToDec(dt.Rows[0][0]).ToString("F2") + "," + PublicFuction.CNullToDec(dt.Rows[0][1]).ToString("F2") + "," + PublicFuction.CNullToDec(dt.Rows[0][2]).ToString("F2") + "," + PublicFuction.CNullToDec(dt.Rows[0][3]).ToString("F2");
            }
            else
            {
                // The no-row fallback uses plain "0" values without two-decimal formatting.
                return "0,0,0,0";
            }
        }

        /// <summary>
        /// 查询物料的数量总和
        /// </summary>
        /// <param name="StoreHouseBillID"></param>
        /// <param name="MaterialCode"></param>
        /// <returns></returns>
        public string GetMaterialAmount(string StoreHouseBillID, string MaterialCode)
        {
            // Sums the quantity of every detail row on the bill whose material has the given code,
            // across all batches.
            string sql = "select sum(A.amount)  from   SH_StoreHouseBillDetail A  with (nolock)  LEFT JOIN SH_Material B    with (nolock) ON A.MaterialID=B.ID where storeHOuseBillID=@StoreHouseBillID and B.MaterialCode=@MaterialCode";
            BelleRia.Base.ParameterList pl = new BelleRia.Base.ParameterList();
            pl.addParameter("@StoreHouseBillID", System.Data.SqlDbType.BigInt, 8, PublicFuction.CNullToInt64(StoreHouseBillID));
            pl.addParameter("@MaterialCode", System.Data.SqlDbType.VarChar, 50, MaterialCode ?? "");
            DataTable dt = new DataTable();
            DataSource.Query(sql, pl, dt);
            // SUM over no rows gives one row holding NULL, which is returned as "0". Any other
            // value uses the decimal's default ToString, not a fixed format.
            return (dt.Rows[0][0] == null || Convert.IsDBNull(dt.Rows[0][0])) ? "0" : dt.Rows[0][0].ToString();

        }
        /// <summary>
        /// 查询物料的数量总和
        /// </summary>
        /// <param name="StoreHouseBillID"></param>
        /// <param name="MaterialCode"></param>
        /// <returns></returns>
        public string GetMaterialAmountByBatch(string StoreHouseBillID, string MaterialCode, string Batch)
        {
            // Takes column 0 (the summed Amount) from GetMaterialByBatch. The Balance column is
            // ignored.
            DataTable dt1 = GetMaterialByBatch(StoreHouseBillID, MaterialCode, Batch);
            return dt1.Rows.Count == 0 ? "0" : dt1.Rows[0][0].ToString();
        }
        public DataTable GetMaterialByBatch(string StoreHouseBillID, string MaterialCode, string Batch)
        {
            // Totals Amount and Balance for one bill, material code and batch. As an aggregate, it
            // always returns exactly one row.
            string sql = "select sum(A.amount) as Amount,sum(Balance) as Balance from   SH_StoreHouseBillDetail A  with (nolock)  LEFT JOIN SH_Material B    with (nolock) ON A.MaterialID=B.ID where storeHOuseBillID=@StoreHouseBillID and B.MaterialCode=@MaterialCode AND BatchNo=@BatchNo \n";
            BelleRia.Base.ParameterList pl = new BelleRia.Base.ParameterList();
            pl.addParameter("@StoreHouseBillID", System.Data.SqlDbType.BigInt, 8, PublicFuction.CNullToInt64(StoreHouseBillID));
            pl.addParameter("@MaterialCode", System.Data.SqlDbType.VarChar, 50, MaterialCode ?? "");
            pl.addParameter("@BatchNo", System.Data.SqlDbType.VarChar, 100, Batch ?? "");
            DataTable dt1 = new DataTable();
            DataSource.Query(sql, pl, dt1);
            return dt1;
        }

        /// <summary>
        /// Like GetMaterialByBatch, but it also sums NoTaxAmount and can narrow the rows to one
        /// source detail.
        /// </summary>
        public DataTable GetMaterialByDetialID(string StoreHouseBillID, string MaterialCode, string Batch, string DetialID)
        {
            long FromId = 0;
            // A non-numeric or empty DetialID leaves FromId at 0, which turns the source-detail
            // filter off.
            long.TryParse(DetialID, out FromId);

            string sql = "select sum(A.amount) as Amount,sum(Balance) as Balance,sum(NoTaxAmount) as NoTaxAmount from   SH_StoreHouseBillDetail A  with (nolock)  LEFT JOIN SH_Material B    with (nolock) ON A.MaterialID=B.ID where storeHOuseBillID=@StoreHouseBillID and B.MaterialCode=@MaterialCode AND BatchNo=@BatchNo \n";

            if (FromId > 0)
            {
                // FromId is a parsed long, so only digits are appended to the SQL.
                sql += " and a.FromDetialID=" + FromId;
            }

            BelleRia.Base.ParameterList pl = new BelleRia.Base.ParameterList();
            pl.addParameter("@StoreHouseBillID", System.Data.SqlDbType.BigInt, 8, PublicFuction.CNullToInt64(StoreHouseBillID));
            pl.addParameter("@MaterialCode", System.Data.SqlDbType.VarChar, 50, MaterialCode ?? "");
            pl.addParameter("@BatchNo", System.Data.SqlDbType.VarChar, 100, Batch ?? "");

            DataTable dt1 = new DataTable();
            DataSource.Query(sql, pl, dt1);
            return dt1;
        }


        /// <summary>
        /// 获得库存余额
        /// </summary>
        /// <returns></returns>
        public decimal QueryMaterialBalance(string StoreHouseID, string MaterialCode, string Batch)
        {
            // Stored monetary balance for one store, material code and batch. Only the first
            // matching row is used.
            string sql = "SELECT Balance FROM SH_MaterialBalance A  with (nolock)  LEFT JOIN SH_Material B  with (nolock)  ON A.MaterialID=B.ID WHERE A.StoreHouseID=@StoreHouseID AND B.MaterialCode=@MaterialCode AND BatchNo=@BatchNo \n";

            BelleRia.Base.ParameterList pl = new BelleRia.Base.ParameterList();
            pl.addParameter("@StoreHouseID", System.Data.SqlDbType.BigInt, 8, PublicFuction.CNullToInt64(StoreHouseID));
            pl.addParameter("@MaterialCode", System.Data.SqlDbType.VarChar, 50, MaterialCode ?? "");
            pl.addParameter("@BatchNo", System.Data.SqlDbType.VarChar, 100, Batch ?? "");

            DataTable dt = new DataTable();
            DataSource.Query(sql, pl, dt);

            // No balance row yields 0.
            if (dt.Rows.Count > 0)
            {
                return (decimal)dt.Rows[0]["Balance"];
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// 单号是否已经存在
        /// </summary>
        /// <param name="BillNo"></param>
        /// <returns></returns>
        private bool IsExistBillNo(string BillNo)
        {
            // True when any bill already uses this number. A null BillNo is looked up as an empty
            // string.
            string sql = "SELECT 1 FROM SH_StoreHouseBill A   with (nolock) WHERE  A.BillNo=@BillNo \n";

            BelleRia.Base.ParameterList pl = new BelleRia.Base.ParameterList();
            pl.addParameter("@BillNo", System.Data.SqlDbType.VarChar, 100, BillNo ?? "");

            DataTable dt = new DataTable();
            DataSource.Query(sql, pl, dt);

            if (dt.Rows.Count > 0)
                return true;
            return false;
        }

        /// <summary>
        /// 出入库单号是否可编辑
        /// </summary>
        /// <returns></returns>
        public static bool IsStoreHouseBillNoEditable()
        {
            // Reads the System_ParamValue rows of type 90100525. Bill numbers are editable only if
            // the first row's ParamValue text is exactly "1". With no rows, or any other value,
            // the method returns false.
            string sql = " SELECT * FROM [System_ParamValue]   with (nolock) WHERE [ParamTypeID]=90100525";

            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);

            if (dt.Rows.Count > 0 && dt.Rows[0]["ParamValue"].ToString() == "1")
                return true;
            return false;
        }


        /// <summary>
        /// 查询物料的批次
        /// </summary>
        /// <param name="strWhere"></param>
        /// <param name="Order"></param>
        /// <returns></returns>
        public DataTable QueryMaterialBatch(string strWhere, string Order)
        {
            // Batch stock list. AvailableAmount is Amount minus FreezeAmount. AvailableBalance
            // subtracts the Balance of unchecked bills with flag 9005, 9006 or 9007 for the same
            // batch and material code. Example: stored Balance 500 with pending rows of 120 and 80
            // gives 300.
            string sql = @"SELECT a.*,a.Amount-a.FreezeAmount as AvailableAmount,b.MaterialCode,b.MaterialName,b.Spec,b.Unit,
a.Balance-(  select isnull(sum(isnull(balance,0)),0) from SH_StoreHouseBillDetail X
                 left join SH_StoreHouseBill y  on x.storeHouseBillID=y.ID 
                 left join SH_Material z on x.MaterialID=z.ID
             where  y.businessFlag in(9005,9006,9007)  and y.isCheck=0
                 and x.BatchNo=a.BatchNo	   and z.MaterialCode=b.MaterialCode
         ) 
as AvailableBalance 
FROM [SH_MaterialBalance] a   with (nolock) LEFT JOIN [SH_Material] b   with (nolock) ON a.MaterialID=b.ID";

            // Keeps batches with no freeze recorded, or with a positive unfrozen quantity. When
            // FreezeAmount is NULL, the AvailableAmount expression evaluates to NULL.
            sql += " Where (1=1) AND ((a.FreezeAmount IS NULL) OR (a.Amount-a.FreezeAmount>0)) ";
            if (strWhere != null) sql += strWhere;

            // Order is pasted right after "A.ID", for example " DESC". Null or empty leaves
            // ascending order.
            sql += " Order By A.ID " + Order;
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);
            return dt;
        }

        //根据批次库存表查询物料的批次库
        public DataTable QueryMaterialBatch2(string MaterialCode,string StoreHouseID)
        {
            // Default form: MaterialID "0" and bill id 0 are passed to the full overload.
            return QueryMaterialBatch2(MaterialCode,StoreHouseID, "0", 0);
        }
        //根据批次库存表查询物料的批次库

        public DataTable QueryMaterialBatch2(string MaterialCode, string StoreHouseID, string MaterialID, long StoreHouseBillID)
        {
            DataTable dt = new DataTable();
            BelleRia.Base.ParameterList pl = new BelleRia.Base.ParameterList();

            pl.addParameter("@MaterialCode", System.Data.SqlDbType.VarChar, 50, MaterialCode);
            pl.addParameter("@StoreHouseID", System.Data.SqlDbType.BigInt, 8, PublicFuction.CNullToInt64(StoreHouseID));
            pl.addParameter("@MaterialID", System.Data.SqlDbType.BigInt, 8, PublicFuction.CNullToInt64(MaterialID));
            // All ids are converted to bigint. The bill id is sent as @UpdateStoreHouseBillID, and
            // the stored procedure decides the result columns.
            pl.addParameter("@UpdateStoreHouseBillID", System.Data.SqlDbType.BigInt, 8, PublicFuction.CNullToInt64(StoreHouseBillID));          

            DataSource.RunProc("Wygl_SH_GetMaterialBatchs", pl, dt);

            return dt;
        }

        //查询二次出库批次
        public DataTable QueryMaterialBatchTwiceOutStoreHouse(string MaterialCode, string StoreHouseID)
        {
            // Batches created by '9023' bills: a balance row's BatchNo is matched to that bill's
            // BillNo, then to its detail line for the same material, which supplies ID and
            // InAmount. AvailableBalance is the unfrozen quantity times Price. Example: Amount 10,
            // Freeze 4, Price 2.5 gives 6 and 15. The WHERE test on shb.BusinessFlag drops balance
            // rows without such a bill. A bill with several lines of the material repeats the
            // balance row.
            string sql = @"SELECT mb.BatchNo,(mb.Amount-mb.FreezeAmount)*mb.Price AS AvailableBalance,(mb.Amount-mb.FreezeAmount) AS AvailableAmount,
mb.Price,shbd.ID,shb.CreateDate,mb.FreezeAmount,(mb.Amount-mb.FreezeAmount) AS YAmount,shbd.Amount AS InAmount
FROM dbo.SH_MaterialBalance mb WITH(NOLOCK)
LEFT JOIN dbo.SH_Material m WITH(NOLOCK) ON m.ID=mb.MaterialID
LEFT JOIN dbo.SH_StoreHouseBill shb WITH(NOLOCK) ON shb.BillNo=mb.BatchNo
LEFT JOIN dbo.SH_StoreHouseBillDetail shbd WITH(NOLOCK) ON shbd.StoreHouseBillID=shb.ID AND m.id=shbd.MaterialID
WHERE m.MaterialCode=@MaterialCode AND mb.StoreHouseID=@StoreHouseID and shb.BusinessFlag='9023' ";

            BelleRia.Base.ParameterList pl = new BelleRia.Base.ParameterList();
            pl.addParameter("@MaterialCode", System.Data.SqlDbType.VarChar, 50, MaterialCode ?? "");
            pl.addParameter("@StoreHouseID", System.Data.SqlDbType.BigInt, 8, PublicFuction.CNullToInt64(StoreHouseID));

            DataTable dt = new DataTable();
            DataSource.Query(sql, pl, dt);
            return dt;
        }


        /// <summary>
        /// 增加
        /// </summary>
        public int add(string BillNo, bool IsManuCode, string BuyBillID, string InOutOpDate, string BalanceDate, string InvoiceDate,
                       string sBillType, string Flag, string StoreHouseID, string PurveyID, string PurveyCompanyName, string IsEstimated, string InOutUserID, string CreateUserID,
                       string UpdateUserID, string Remark, string InvoiceNo, string[] BillDetails, string ManuBillNo, long FileID, string TableName1, string BusinessID)
        {
            // Forwards every argument unchanged and supplies 0, "", "0" and "" as the longer
            // overload's last four arguments.
            return add(BillNo, IsManuCode, BuyBillID, InOutOpDate, BalanceDate, InvoiceDate, sBillType, Flag, StoreHouseID, PurveyID, PurveyCompanyName, IsEstimated, InOutUserID, CreateUserID,
                        UpdateUserID, Remark, InvoiceNo, BillDetails, ManuBillNo, FileID, TableName1, BusinessID, 0, "", "0", "");
        }
    }
}
