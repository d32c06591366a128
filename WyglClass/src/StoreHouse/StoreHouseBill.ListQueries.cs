/*
 * Builds read-only SQL over storehouse bills, their detail lines and joined lookup tables, and
 * runs each statement through BelleRia.DataSource.Query into a new DataTable. Two export methods
 * return one row per detail line for a list of bill IDs and differ only in a material-category
 * filter. QueryByPage and QueryCount build the same joined bill list and the same
 * department-permission branch, so a page and its total agree only while their FROM, JOIN and
 * WHERE parts stay identical. QueryMoveBill joins two business-flag variants of one bill query
 * with UNION. Caller filter fragments and ID lists are pasted into the SQL text, so callers pass
 * them already written as SQL.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Web;
using BelleRia.Ado;
using BelleRia.Base;



namespace WyglClass.StoreHouse
{
    /// <summary>
    /// 库房业务单据
    /// /// 20150417 添加 分摊部门和成本核算部门
    /// </summary>
    public partial class StoreHouseBill : BelleRia.BusinessBase
    {
        /// <summary>
        /// 获取出库列表
        /// </summary>
        /// <param name="BillIDs"></param>
        /// <returns></returns>
        public DataTable QueryOutAssestList(string BillIDs)
        {
            // Returns one row per detail line, not per bill. NCService uses the bill's own
            // NCService when it is non-empty; otherwise the inner CASE maps a fixed set of
            // NCServiceCode values to names. An empty code gives '', and a code not in the list
            // gives NULL because that CASE has no ELSE. NCSyncStatus values outside the listed
            // ones (for example 7) give ''. CheckDate is NULL unless IsCheck is 1. CostItem
            // becomes NULL when ItemCode or ItemName is NULL, because SQL Server string
            // concatenation with NULL yields NULL by default. sp2 matches only when its
            // fatherParamValueID equals the bill's NCBusinessClassCode.
            string sql = @"SELECT 
                    sh.FinanceCompany,sh.StoreHouseName,b.BillNo,sd.DepartmentName,b.InOutOpdate,
                    sm.MaterialCode,sm.MaterialName,A.AssetCode,ISNULL(sm.Spec,'_') AS Spec,F.ParamValueName AS Unit,a.Amount,CAST(a.NoTaxPrice AS DECIMAL(18,2)) AS NoTaxPrice,CAST(a.NoTaxAmount AS DECIMAL(18,2)) AS NoTaxAmount,a.MaterialRemark,'('+mcci.ItemCode+')'+mcci.ItemName AS CostItem,
                    sp1.ParamValueName NCBusinessClass,sp2.ParamValueName NCBusinessDetail,sp3.ParamValueName NCServiceClass,
                    CASE ISNULL(B.NCService,'') WHEN '' THEN 
	                    CASE ISNULL(B.NCServiceCode,'') WHEN '' THEN ''
	                    WHEN '1010203' THEN '示例置业有限公司'
	                    WHEN '13001594' THEN '广州白云第五建筑工程公司'
	                    WHEN '13001595' THEN '广州白云华邦贸易装饰工程公司'
	                    WHEN '13004741' THEN '广州白云区曼恩高尔夫用品经营部'
	                    WHEN '14004237' THEN '广州白云永泰环卫设备机械有限公司'
	                    WHEN '15000032' THEN '中国银行股份有限公司广州白云支行'
	                    WHEN '16000872' THEN '广州白云国际机场商旅股份有限公司'
	                    WHEN '16014029' THEN '示例置业有限公司清算组'
	                    WHEN '16022033' THEN '广州白云国际机场商旅服务有限公司'
	                    WHEN '16022839' THEN '广州白云山航空客货服务有限公司'
	                    WHEN '16024707' THEN '广州白云山医院有限公司'
	                    WHEN '16041085' THEN '广州白云区万富酒店管理有限公司万富希尔顿酒店'
	                    END
	                    ELSE
	                    B.NCService
                    END NCService,
                    sp4.ParamValueName NCUsage,sp5.ParamValueName MaterialCategoryName,
                    CASE b.IsCheck WHEN 1 THEN '已审核' ELSE '未审核' END AS CheckName,CASE b.IsCheck WHEN 1 THEN b.CheckDate ELSE NULL END AS CheckDate,
                    CASE b.NCSyncStatus WHEN -1 THEN '放弃同步' WHEN 0 THEN '未同步' WHEN 1 THEN '已同步' WHEN 2 THEN '部分同步' WHEN 3 THEN '待提取' WHEN 4 THEN '审批通过' WHEN 5 THEN '已退单' WHEN 6 THEN '已修改' WHEN 9 THEN '同步失败' ELSE '' END AS NCSyncStatusName,g.UserName AS InOutUserName

                    FROM SH_StoreHouseBillDetail a WITH(NOLOCK)
                    LEFT JOIN SH_StoreHouseBill b WITH(NOLOCK) ON a.StoreHouseBillID=b.ID
                    LEFT JOIN SH_StoreHouse sh WITH(NOLOCK) ON b.StoreHouseID=sh.ID
                    LEFT JOIN SH_Material sm WITH(NOLOCK) ON A.MaterialID=sm.ID
                    LEFT JOIN System_ParamValue F WITH(NOLOCK) ON sm.Unit=F.ParamValue AND F.ParamTypeID='1060'
                    LEFT JOIN System_Users G WITH(NOLOCK) ON B.InOutUserID=G.UserID
                    LEFT JOIN System_Department sd WITH(NOLOCK) ON b.DrawDepartmentID=sd.DepartmentID
                    LEFT JOIN SH_MaterialCostCheckItem mcci WITH(NOLOCK) ON a.CostCheckItemID=mcci.ID
                    LEFT JOIN System_ParamValue sp1 ON B.NCBusinessClassCode = sp1.ParamValue And sp1.ParamTypeID='3050202008'
                    LEFT JOIN System_ParamValue sp2 ON B.NCBusinessDetailCode = sp2.ParamValue And sp2.ParamTypeID='3050202009' And sp2.fatherParamValueID = B.NCBusinessClassCode
                    LEFT JOIN System_ParamValue sp3 ON B.NCServiceClassCode = sp3.ParamValue And sp3.ParamTypeID='3050202010'
                    LEFT JOIN System_ParamValue sp4 ON A.NCUsage = sp4.ParamValue And sp4.ParamTypeID='3050202007'
                    LEFT JOIN System_ParamValue sp5 ON A.MaterialCategory = sp5.ParamValue And sp5.ParamTypeID='3050200525'
                    WHERE a.MaterialCategory IN (1,4,5) AND b.ID IN (" + ToSqlIdList(BillIDs) + ")";

            // Query fills this table in place; the null argument means the statement carries no
            // SQL parameters.
            DataTable outtable = new DataTable();
            BelleRia.DataSource.Query(sql,null,outtable);

            return outtable;
        }

        /// <summary>
        /// Runs the same select, joins and column labels as QueryOutAssestList without the
        /// a.MaterialCategory IN (1,4,5) filter, so every detail line of the listed bills is
        /// returned. Column changes must be made in both methods to keep the two exports alike.
        /// </summary>
        public DataTable QueryOutListForExcel(string BillIDs)
        {
            string sql = @"SELECT 
                    sh.FinanceCompany,sh.StoreHouseName,b.BillNo,sd.DepartmentName,b.InOutOpdate,
                    sm.MaterialCode,sm.MaterialName,A.AssetCode,ISNULL(sm.Spec,'_') AS Spec,F.ParamValueName AS Unit,a.Amount,CAST(a.NoTaxPrice AS DECIMAL(18,2)) AS NoTaxPrice,CAST(a.NoTaxAmount AS DECIMAL(18,2)) AS NoTaxAmount,a.MaterialRemark,'('+mcci.ItemCode+')'+mcci.ItemName AS CostItem,
                    sp1.ParamValueName NCBusinessClass,sp2.ParamValueName NCBusinessDetail,sp3.ParamValueName NCServiceClass,
                    CASE ISNULL(B.NCService,'') WHEN '' THEN 
	                    CASE ISNULL(B.NCServiceCode,'') WHEN '' THEN ''
	                    WHEN '1010203' THEN '示例置业有限公司'
	                    WHEN '13001594' THEN '广州白云第五建筑工程公司'
	                    WHEN '13001595' THEN '广州白云华邦贸易装饰工程公司'
	                    WHEN '13004741' THEN '广州白云区曼恩高尔夫用品经营部'
	                    WHEN '14004237' THEN '广州白云永泰环卫设备机械有限公司'
	                    WHEN '15000032' THEN '中国银行股份有限公司广州白云支行'
	                    WHEN '16000872' THEN '广州白云国际机场商旅股份有限公司'
	                    WHEN '16014029' THEN '示例置业有限公司清算组'
	                    WHEN '16022033' THEN '广州白云国际机场商旅服务有限公司'
	                    WHEN '16022839' THEN '广州白云山航空客货服务有限公司'
	                    WHEN '16024707' THEN '广州白云山医院有限公司'
	                    WHEN '16041085' THEN '广州白云区万富酒店管理有限公司万富希尔顿酒店'
	                    END
	                    ELSE
	                    B.NCService
                    END NCService,
                    sp4.ParamValueName NCUsage,sp5.ParamValueName MaterialCategoryName,
                    CASE b.IsCheck WHEN 1 THEN '已审核' ELSE '未审核' END AS CheckName,CASE b.IsCheck WHEN 1 THEN b.CheckDate ELSE NULL END AS CheckDate,
                    CASE b.NCSyncStatus WHEN -1 THEN '放弃同步' WHEN 0 THEN '未同步' WHEN 1 THEN '已同步' WHEN 2 THEN '部分同步' WHEN 3 THEN '待提取' WHEN 4 THEN '审批通过' WHEN 5 THEN '已退单' WHEN 6 THEN '已修改' WHEN 9 THEN '同步失败' ELSE '' END AS NCSyncStatusName,g.UserName AS InOutUserName

                    FROM SH_StoreHouseBillDetail a WITH(NOLOCK)
                    LEFT JOIN SH_StoreHouseBill b WITH(NOLOCK) ON a.StoreHouseBillID=b.ID
                    LEFT JOIN SH_StoreHouse sh WITH(NOLOCK) ON b.StoreHouseID=sh.ID
                    LEFT JOIN SH_Material sm WITH(NOLOCK) ON A.MaterialID=sm.ID
                    LEFT JOIN System_ParamValue F WITH(NOLOCK) ON sm.Unit=F.ParamValue AND F.ParamTypeID='1060'
                    LEFT JOIN System_Users G WITH(NOLOCK) ON B.InOutUserID=G.UserID
                    LEFT JOIN System_Department sd WITH(NOLOCK) ON b.DrawDepartmentID=sd.DepartmentID
                    LEFT JOIN SH_MaterialCostCheckItem mcci WITH(NOLOCK) ON a.CostCheckItemID=mcci.ID
                    LEFT JOIN System_ParamValue sp1 ON B.NCBusinessClassCode = sp1.ParamValue And sp1.ParamTypeID='3050202008'
                    LEFT JOIN System_ParamValue sp2 ON B.NCBusinessDetailCode = sp2.ParamValue And sp2.ParamTypeID='3050202009' And sp2.fatherParamValueID = B.NCBusinessClassCode
                    LEFT JOIN System_ParamValue sp3 ON B.NCServiceClassCode = sp3.ParamValue And sp3.ParamTypeID='3050202010'
                    LEFT JOIN System_ParamValue sp4 ON A.NCUsage = sp4.ParamValue And sp4.ParamTypeID='3050202007'
                    LEFT JOIN System_ParamValue sp5 ON A.MaterialCategory = sp5.ParamValue And sp5.ParamTypeID='3050200525'
                    WHERE b.ID IN (" + ToSqlIdList(BillIDs) + ")";

            // Same fill pattern as the other queries: a new table per call and no SQL parameters.
            DataTable outtable = new DataTable();
            BelleRia.DataSource.Query(sql, null, outtable);

            return outtable;
        }
        /// <summary>
        /// 根据条件列表查询
        /// </summary>
        /// <param name="strWhere">条件语句</param>
        /// <returns></returns>
        public System.Data.DataTable QueryByPage(string strWhere, int Type, int start, int end)
        {
            // Builds three nested levels. The innermost is a DISTINCT select of bill columns. T
            // adds RowIndex, numbered by InOutOpdate descending. TT filters on RowIndex, so paging
            // runs after all joins and filters.
            StringBuilder strSql = new StringBuilder();
            strSql.Append(" SELECT * FROM ( ");
            strSql.Append(" SELECT ROW_NUMBER() OVER (Order By T.InOutOpdate DESC) AS RowIndex, T.* ");
            strSql.Append(" FROM ( ");
            // The join to detail lines (l) repeats a bill once per detail line. DISTINCT collapses
            // those copies back to one row per bill only while every selected column is equal
            // across them. A bill with several matching P rows therefore still appears more than
            // once.
            strSql.Append(" SELECT DISTINCT a.ID,a.BillNo,a.BuyBillID,a.StoreHouseID,a.InStoreHouseID,a.InOutOpdate,a.BusinessFlag,a.InOutUserID,a.DrawUserID,a.PurveyID, ");
            strSql.Append(" a.IsRed,a.RefID,a.CreateUserID,a.CreateDate,a.UpdateUserID,a.UpdateDate,a.IsCheck,a.CheckUserID,a.CheckDate,a.Remark,a.InvoiceNo,a.LossCheckUserID,a.IsEstimated, ");
            strSql.Append(" a.MaterialUsage,a.ManuBillNo,a.DrawDepartmentID,a.FromBillId,a.PurveyCompanyName,a.ArrivalBillID,a.FileID,a.DrawUName,a.TaskID,a.ShareDeptID,a.CostDeparmetID,a.TaskCheckStatus, ");
            strSql.Append(" a.BillSource,a.BalanceDate,a.InvoiceDate,a.RepairOrderNo,a.MaterialBuyBillID,a.ApplyBillID,a.ProcInstUrl,a.ProcInstID ");
            // SHManageUserName and SHManageAccount are always empty strings here.
            // GetSHManagerAccountName is the method in this class that turns an ID list into
            // comma-joined names and accounts.
            strSql.Append(" ,c.SHManageUserID,'' SHManageUserName,'' as SHManageAccount,para.[ParamValueName] AS BillType,b.BillNo as BuyBillNo,mbb.BillNo as MaterialBuyBillNo,c.StoreHouseName, ");
            strSql.Append(" d.StoreHouseCode as InStoreHouseCode,d.StoreHouseName as InStoreHouseName,e.SubjectName as BusinessName,sd.AncestorName as DrawDepartmentName,share.AncestorName AS ShareDeptName, ");
            strSql.Append(" f.UserName as InOutUserName,case when g.UserName is null then a.DrawUName else g.UserName end as DrawUserName,a.PurveyCompanyName CompanyName,g.Account as DrawUserAccount, ");
            // Aliases h, i, l and m add no selected columns. They exist only as joined rows, so
            // conditions in strWhere can refer to them.
            strSql.Append(" j.UserName as UpdateUserName,k.UserName as CheckUserName,n.UserName as LossCheckUserName,  Q.ServicesID,P.BusinessID,  cos.AncestorName as CostDeparmetName, ");
            // IsCheck 1, 2 and 3 get labels; any other value, NULL included, is shown as not yet
            // checked.
            strSql.Append(" CASE WHEN a.IsCheck='1' then '已审核' WHEN a.IsCheck='2' then '审核中' WHEN a.IsCheck='3' then '拒绝' else '未审核' end IsCheckDes,sshb.BillNo AS ApplyBillNo ");
            strSql.Append(" FROM SH_StoreHouseBill a with (nolock) ");
            strSql.Append(" LEFT JOIN SH_MaterialApplyBuyBill b  with (nolock) ON a.BuyBillID=b.ID ");
            strSql.Append(" LEFT JOIN SH_StoreHouse c with (nolock) ON a.StoreHouseID=c.ID ");
            strSql.Append(" LEFT JOIN SH_StoreHouse d with (nolock) ON a.InStoreHouseID=d.ID ");
            strSql.Append(" LEFT JOIN Wygl_Charge_SysSubject e with (nolock) ON a.BusinessFlag=e.SubjectCode ");
            strSql.Append(" LEFT JOIN System_Users f with (nolock) ON a.InOutUserID=f.UserID ");
            strSql.Append(" LEFT JOIN System_Users g with (nolock) ON a.DrawUserID=g.UserID ");
            strSql.Append(" LEFT JOIN System_Department sd with (nolock) ON a.DrawDepartmentID=sd.DepartmentID ");
            strSql.Append(" LEFT JOIN System_Department share with (nolock) ON a.ShareDeptID=share.DepartmentID ");
            strSql.Append(" LEFT JOIN CRM_PurveyCompany h with (nolock) ON a.PurveyID=h.ID ");
            strSql.Append(" LEFT JOIN System_Users i with (nolock) ON a.CreateUserID=i.UserID ");
            strSql.Append(" LEFT JOIN System_Users j with (nolock) ON a.UpdateUserID=j.UserID ");
            strSql.Append(" LEFT JOIN System_Users k with (nolock) ON a.CheckUserID=k.UserID ");
            // Joining detail lines lets strWhere filter bills by material, and it is also why the
            // outer SELECT needs DISTINCT.
            strSql.Append(" LEFT JOIN SH_StoreHouseBillDetail l with (nolock) ON a.ID=l.StoreHouseBillID ");
            strSql.Append(" LEFT JOIN SH_Material m with (nolock) ON l.MaterialID=m.ID ");
            strSql.Append(" LEFT JOIN System_Users n with (nolock) ON a.LossCheckUserID=n.UserID ");
            strSql.Append(" LEFT JOIN [Wygl_Charge_Business_RefDetail] P  with (nolock) ON A.ID=P.ReferID AND P.BusinessTableName='SR_Services' AND P.ReferTableName='SH_StoreHouseBill' ");
            strSql.Append(" LEFT JOIN [SR_Services] Q with (nolock) ON P.BusinessID=Q.ID ");
            strSql.Append(" LEFT JOIN System_Department cos with (nolock) ON a.CostDeparmetID=cos.DepartmentID  ");
            strSql.Append(" LEFT JOIN [System_ParamValue] para ON (a.BillType=para.ParamValue AND para.ParamTypeID=30350005)");
            strSql.Append(" LEFT JOIN SH_MaterialBuyBill mbb with (nolock) ON a.MaterialBuyBillID=mbb.ID ");
            // sshb is a second copy of the bill table, reached through ApplyBillID, and supplies
            // ApplyBillNo. QueryCount has no matching column, so any filter on it belongs only in
            // this method.
            strSql.Append(" LEFT JOIN SH_StoreHouseBill sshb with (nolock) ON a.ApplyBillID=sshb.ID ");
            // A nonzero Type skips the department restriction entirely. Type 0 restricts rows only
            // when the session holds a non-empty ManageDepartmentsID.
            if (Type != 0)
                strSql.Append(" Where 1=1 ");
            else
            {
                // Only the emptiness of this session value matters; its contents are never placed
                // into the SQL. HttpContext.Current is null outside a web request, and this line
                // then throws.
                string ManageDepartmentsID = PublicFuction.CNullToStr(HttpContext.Current.Session["ManageDepartmentsID"]);
                if (!string.IsNullOrEmpty(ManageDepartmentsID))
                {
                    // The udr.UserID test in WHERE discards the rows the LEFT JOIN left unmatched,
                    // so it acts as an inner join. Only bills whose storehouse department
                    // (c.DepartmentID) has a right row for SystemUsers.UserID remain. The JOIN
                    // must be written before the Where keyword, which is why this branch emits
                    // both.
                    strSql.AppendFormat(@" LEFT JOIN dbo.System_UserDepartmentRight udr ON udr.UserID={0} AND udr.DepartmentID=c.DepartmentID 
                                    Where 1=1 AND udr.UserID={0} ", SystemUsers.UserID);
                }
                else
                {
                    // Every branch ends in "Where 1=1", so strWhere can always start with " AND
                    // ...".
                    strSql.Append(" Where 1=1 ");
                }
            }
            // Appended unchanged inside the innermost derived table. It must start with a
            // connector such as AND and must not contain ORDER BY, which SQL Server rejects in a
            // derived table without TOP. Null adds nothing.
            if (strWhere != null)
                strSql.Append(strWhere);

            // Closes the DISTINCT level (T) and the ROW_NUMBER level (TT), in that order.
            strSql.Append(" )T)TT ");
            // Paging applies only when both bounds are positive, and BETWEEN includes both ends.
            // For example, start 21 and end 40 return the 20 rows from the 21st newest onward. A
            // zero or negative bound returns the whole filtered list.
            if (start > 0 && end > 0)
            {
                strSql.Append(" WHERE RowIndex BETWEEN " + start + " AND " + end + " ");
            }

            DataTable dt = new DataTable();
            // The result includes RowIndex as its first column, ahead of the bill columns.
            BelleRia.DataSource.Query(strSql.ToString(), null, dt);

            return dt;
        }

        /// <summary>
        /// 根据条件查询记录数
        /// </summary>
        /// <param name="strWhere">条件语句</param>
        /// <returns></returns>
        public int QueryCount(string strWhere, int Type)
        {
            // Counts what QueryByPage pages over: the same DISTINCT inner select, joins,
            // permission branch and strWhere, wrapped in count(1) instead of ROW_NUMBER. Any join
            // or filter change must be made in both methods.
            StringBuilder strSql = new StringBuilder();
            strSql.Append(" SELECT count(1) FROM ( ");
            strSql.Append(" SELECT DISTINCT a.ID,a.BillNo,a.BuyBillID,a.StoreHouseID,a.InStoreHouseID,a.InOutOpdate,a.BusinessFlag,a.InOutUserID,a.DrawUserID,a.PurveyID, ");
            strSql.Append(" a.IsRed,a.RefID,a.CreateUserID,a.CreateDate,a.UpdateUserID,a.UpdateDate,a.IsCheck,a.CheckUserID,a.CheckDate,a.Remark,a.InvoiceNo,a.LossCheckUserID,a.IsEstimated, ");
            strSql.Append(" a.MaterialUsage,a.ManuBillNo,a.DrawDepartmentID,a.FromBillId,a.PurveyCompanyName,a.ArrivalBillID,a.FileID,a.DrawUName,a.TaskID,a.ShareDeptID,a.CostDeparmetID,a.TaskCheckStatus, ");
            strSql.Append(" a.BillSource,a.BalanceDate,a.InvoiceDate,a.RepairOrderNo,a.MaterialBuyBillID ");
            strSql.Append(" ,c.SHManageUserID,'' SHManageUserName,'' as SHManageAccount,para.[ParamValueName] AS BillType,b.BillNo as BuyBillNo,mbb.BillNo as MaterialBuyBillNo,c.StoreHouseName, ");
            strSql.Append(" d.StoreHouseCode as InStoreHouseCode,d.StoreHouseName as InStoreHouseName,e.SubjectName as BusinessName,sd.AncestorName as DrawDepartmentName,share.AncestorName AS ShareDeptName, ");
            strSql.Append(" f.UserName as InOutUserName,case when g.UserName is null then a.DrawUName else g.UserName end as DrawUserName,a.PurveyCompanyName CompanyName,g.Account as DrawUserAccount, ");
            strSql.Append(" j.UserName as UpdateUserName,k.UserName as CheckUserName,n.UserName as LossCheckUserName,  Q.ServicesID,P.BusinessID,  cos.AncestorName as CostDeparmetName, ");
            strSql.Append(" CASE WHEN a.IsCheck='1' then '已审核' WHEN a.IsCheck='2' then '审核中' WHEN a.IsCheck='3' then '拒绝' else '未审核' end IsCheckDes ");
            strSql.Append(" FROM SH_StoreHouseBill a with (nolock) ");
            strSql.Append(" LEFT JOIN SH_MaterialApplyBuyBill b  with (nolock) ON a.BuyBillID=b.ID ");
            strSql.Append(" LEFT JOIN SH_StoreHouse c with (nolock) ON a.StoreHouseID=c.ID ");
            strSql.Append(" LEFT JOIN SH_StoreHouse d with (nolock) ON a.InStoreHouseID=d.ID ");
            strSql.Append(" LEFT JOIN Wygl_Charge_SysSubject e with (nolock) ON a.BusinessFlag=e.SubjectCode ");
            strSql.Append(" LEFT JOIN System_Users f with (nolock) ON a.InOutUserID=f.UserID ");
            strSql.Append(" LEFT JOIN System_Users g with (nolock) ON a.DrawUserID=g.UserID ");
            strSql.Append(" LEFT JOIN System_Department sd with (nolock) ON a.DrawDepartmentID=sd.DepartmentID ");
            strSql.Append(" LEFT JOIN System_Department share with (nolock) ON a.ShareDeptID=share.DepartmentID ");
            strSql.Append(" LEFT JOIN CRM_PurveyCompany h with (nolock) ON a.PurveyID=h.ID ");
            strSql.Append(" LEFT JOIN System_Users i with (nolock) ON a.CreateUserID=i.UserID ");
            strSql.Append(" LEFT JOIN System_Users j with (nolock) ON a.UpdateUserID=j.UserID ");
            strSql.Append(" LEFT JOIN System_Users k with (nolock) ON a.CheckUserID=k.UserID ");
            strSql.Append(" LEFT JOIN SH_StoreHouseBillDetail l with (nolock) ON a.ID=l.StoreHouseBillID ");
            strSql.Append(" LEFT JOIN SH_Material m with (nolock) ON l.MaterialID=m.ID ");
            strSql.Append(" LEFT JOIN System_Users n with (nolock) ON a.LossCheckUserID=n.UserID ");
            strSql.Append(" LEFT JOIN [Wygl_Charge_Business_RefDetail] P  with (nolock) ON A.ID=P.ReferID AND P.BusinessTableName='SR_Services' AND P.ReferTableName='SH_StoreHouseBill' ");
            strSql.Append(" LEFT JOIN [SR_Services] Q with (nolock) ON P.BusinessID=Q.ID ");
            strSql.Append(" LEFT JOIN System_Department cos with (nolock) ON a.CostDeparmetID=cos.DepartmentID  ");
            strSql.Append(" LEFT JOIN [System_ParamValue] para ON (a.BillType=para.ParamValue AND para.ParamTypeID=30350005)");
            strSql.Append(" LEFT JOIN SH_MaterialBuyBill mbb with (nolock) ON a.MaterialBuyBillID=mbb.ID ");
            strSql.Append(" LEFT JOIN SH_StoreHouseBill sshb with (nolock) ON a.ApplyBillID=sshb.ID ");
            // Same Type and session rules as QueryByPage. A different branch here would give
            // totals that do not match the listed rows.
            if (Type != 0)
                strSql.Append(" Where 1=1 ");
            else
            {
                string ManageDepartmentsID = PublicFuction.CNullToStr(HttpContext.Current.Session["ManageDepartmentsID"]);
                if (!string.IsNullOrEmpty(ManageDepartmentsID))
                {
                    strSql.AppendFormat(@" LEFT JOIN dbo.System_UserDepartmentRight udr ON udr.UserID={0} AND udr.DepartmentID=c.DepartmentID 
                                    Where 1=1 AND udr.UserID={0} ", SystemUsers.UserID);
                }
                else
                {
                    strSql.Append(" Where 1=1 ");
                }
            }
            // Receives the same fragment that QueryByPage gets, so the count covers exactly the
            // filtered set.
            if (strWhere != null)
                strSql.Append(strWhere);

            // No paging here; the count always covers the whole filtered set.
            strSql.Append(" )T  ");
            DataTable dt = new DataTable();
            BelleRia.DataSource.Query(strSql.ToString(), null, dt);
            // COUNT yields one row, so its first cell is parsed as the total. -1 is returned only
            // if the table comes back without rows.
            if (dt != null && dt.Rows.Count > 0)
            {
                return Int32.Parse(dt.Rows[0][0].ToString());
            }
            return -1;
        }
        /// <summary>
        /// shmanagerid is a comma-separated list of user IDs pasted into both IN clauses. Each
        /// STUFF(... FOR XML PATH(''),1,1,'') joins matching values with leading commas and removes
        /// the first one. Names "A" and "B" become ",A,B" and then "A,B". The result is always a
        /// single row. If no IDs match, both columns are NULL. An empty string makes "IN ()", which
        /// SQL Server rejects. Values are converted to varchar(20), and the order of the joined
        /// values is not fixed by any ORDER BY.
        /// </summary>
        public System.Data.DataTable GetSHManagerAccountName(string shmanagerid)
        {
            string sql = "select STUFF((select ',' + CONVERT(varchar(20),UserName) from System_Users where UserID in (" + shmanagerid + ") for xml path('')),1,1,'') as Username  ,STUFF((select ',' + CONVERT(varchar(20),Account) from System_Users where UserID in (" + shmanagerid + ") for xml path('')),1,1,'') as Account ";
            DataTable dt = new DataTable();
            BelleRia.DataSource.Query(sql, null, dt);
            return dt;
        }
        /// <summary>
        /// 查询调拨单
        /// </summary>
        /// <param name="strWhere1"></param>
        /// <param name="strWhere2"></param>
        /// <returns></returns>
        public DataTable QueryMoveBill(string strWhere1, string strWhere2)
        {
            // First branch: bills with BusinessFlag 9008, where StoreHouseID (c) is reported as
            // the move-out storehouse and InStoreHouseID (d) as the move-in one. The parentheses
            // in DISTINCT(a.ID) only wrap a column; DISTINCT still applies to the whole row, and
            // a.* repeats ID.
            string sql = " (SELECT DISTINCT(a.ID),a.*,b.BillNo as BuyBillNo,c.StoreHouseName as MoveOutStoreHouseName,d.StoreHouseName as MoveInStoreHouseName,e.SubjectName as BusinessName, f.UserName as InOutUserName,g.UserName as DrawUserName,h.CompanyName,j.UserName as UpdateUserName,  k.UserName CheckUserName,c.IsAutoSyncNc,  CASE WHEN a.IsCheck='1' then '已审核' WHEN a.IsCheck='2' then '审核中' WHEN a.IsCheck='3' then '拒绝' else '未审核' end IsCheckDes  FROM SH_StoreHouseBill a   with (nolock)  LEFT JOIN SH_MaterialApplyBuyBill b   with (nolock) ON a.BuyBillID=b.ID  LEFT JOIN SH_StoreHouse c   with (nolock) ON a.StoreHouseID=c.ID  LEFT JOIN SH_StoreHouse d   with (nolock) ON a.InStoreHouseID=d.ID  LEFT JOIN Wygl_Charge_SysSubject e   with (nolock) ON a.BusinessFlag=e.SubjectCode  LEFT JOIN System_Users f   with (nolock) ON a.InOutUserID=f.UserID  LEFT JOIN System_Users g   with (nolock) ON a.DrawUserID=g.UserID  LEFT JOIN CRM_PurveyCompany h   with (nolock) ON a.PurveyID=h.ID  LEFT JOIN System_Users i   with (nolock) ON a.CreateUserID=i.UserID  LEFT JOIN System_Users j   with (nolock) ON a.UpdateUserID=j.UserID  LEFT JOIN System_Users k   with (nolock) ON a.CheckUserID=k.UserID  LEFT JOIN SH_StoreHouseBillDetail l   with (nolock) ON a.ID=l.StoreHouseBillID  LEFT JOIN SH_Material m   with (nolock) ON l.MaterialID=m.ID ";

            sql += " Where 1=1 AND a.BusinessFlag='9008'";
            // Reads the user ID from session; a missing entry throws a NullReferenceException at
            // ToString.
            string UserID = System.Web.HttpContext.Current.Session["UserID"].ToString();
            // The returned list is pasted into IN (...) on both branches and must already be valid
            // SQL list text.
            string ManageDepartmentsID = QueryUserManageDepartmentsID(UserID);

            // A bill is kept when either of its storehouses belongs to a managed department. A
            // null or empty list means no restriction.
            if (ManageDepartmentsID != null && ManageDepartmentsID.Length > 0)
            {
                //已授权仓库
                sql += " AND ( C.DepartmentID IN(" + ManageDepartmentsID + ") OR  D.DepartmentID IN(" + ManageDepartmentsID + "))";
            }

            // strWhere1 filters only the 9008 branch and strWhere2 only the 9009 branch. A
            // condition meant for both must be passed in both.
            if (strWhere1 != null)
                sql += strWhere1;
            sql += ") ";
            // UNION requires both branches to return the same number of columns in the same order,
            // and it also removes duplicate rows. Both selects must therefore change together.
            sql += "UNION \r\n";
            // Second branch: BusinessFlag 9009 with the storehouse names swapped, so
            // InStoreHouseID (d) is the move-out side and StoreHouseID (c) the move-in side.
            // IsAutoSyncNc still comes from c in both branches.
            sql += " (SELECT DISTINCT(a.ID),a.*,b.BillNo as BuyBillNo,d.StoreHouseName as MoveOutStoreHouseName,c.StoreHouseName as MoveInStoreHouseName,e.SubjectName as BusinessName, f.UserName as InOutUserName,g.UserName as DrawUserName,h.CompanyName,j.UserName as UpdateUserName,  k.UserName CheckUserName, c.IsAutoSyncNc, CASE WHEN a.IsCheck='1' then '已审核' WHEN a.IsCheck='2' then '审核中' WHEN a.IsCheck='3' then '拒绝' else '未审核' end IsCheckDes  FROM SH_StoreHouseBill a   with (nolock)  LEFT JOIN SH_MaterialApplyBuyBill b   with (nolock) ON a.BuyBillID=b.ID  LEFT JOIN SH_StoreHouse c   with (nolock) ON a.StoreHouseID=c.ID  LEFT JOIN SH_StoreHouse d   with (nolock) ON a.InStoreHouseID=d.ID  LEFT JOIN Wygl_Charge_SysSubject e  with (nolock)  ON a.BusinessFlag=e.SubjectCode  LEFT JOIN System_Users f  with (nolock)  ON a.InOutUserID=f.UserID  LEFT JOIN System_Users g   with (nolock) ON a.DrawUserID=g.UserID  LEFT JOIN CRM_PurveyCompany h   with (nolock) ON a.PurveyID=h.ID  LEFT JOIN System_Users i   with (nolock) ON a.CreateUserID=i.UserID  LEFT JOIN System_Users j  with (nolock)  ON a.UpdateUserID=j.UserID  LEFT JOIN System_Users k   with (nolock) ON a.CheckUserID=k.UserID  LEFT JOIN SH_StoreHouseBillDetail l   with (nolock) ON a.ID=l.StoreHouseBillID  LEFT JOIN SH_Material m   with (nolock) ON l.MaterialID=m.ID ";

            sql += " Where 1=1 AND a.BusinessFlag='9009'";
            if (ManageDepartmentsID != null && ManageDepartmentsID.Length > 0)
            {
                //已授权仓库
                sql += " AND  (C.DepartmentID IN(" + ManageDepartmentsID + ") OR  D.DepartmentID IN(" + ManageDepartmentsID + "))";
            }
            if (strWhere2 != null)
                sql += strWhere2;
            // Each branch is wrapped in parentheses so its own WHERE and strWhere cannot leak into
            // the other.
            sql += ") ";

            DataTable dt = new DataTable();
            // Rows come back in no set order, since the union has no ORDER BY.
            BelleRia.DataSource.Query(sql, null, dt);

            return dt;
        
        }
    } 
}
