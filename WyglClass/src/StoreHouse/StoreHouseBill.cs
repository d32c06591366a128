/*
 * Reads stock bills from SH_StoreHouseBill together with the names that their IDs point to,
 * alongside the update logic in the other part of this partial class. The list methods build one
 * SELECT with many LEFT JOINs that turn IDs into storehouse, user, department and parameter names.
 * When Type is 0 they may limit rows to departments tied to the current session user. They then
 * append the caller's WHERE fragment and either sort the result or wrap it in ROW_NUMBER paging
 * ordered by InOutOpdate descending. The single-bill readers for in, out and move bills take a
 * parameterised ID and return the header row with its joined names.
 */
using System;
using System.Data;
using BelleRia;
using BelleRia.Base;
using System.Net;           //导入后面需要的命名空间

namespace WyglClass.StoreHouse
{
    /// <summary>
    /// 物资出入库表相关操作类
    /// </summary>
    public partial class StoreHouseBill : BelleRia.BusinessBase
    {
        #region 类的初始化
        /// <summary>
        /// 类的初始化
        /// </summary>
        public StoreHouseBill()
            : base("SH_StoreHouseBill")
        {
        }
        #endregion
        #region 获取当前用户对应的仓库管理区域
        /// <summary>
        /// Returns the ManageDepartmentsID stored on the user's System_UserPermission row. Only a
        /// single matching row counts: zero rows and several rows both return the text of an empty
        /// SQL string literal, two single quotes, rather than an empty string.
        /// </summary>
        private string QueryUserManageDepartmentsID(string UserID)
        {
            string strSQL = "SELECT * FROM System_UserPermission   with (nolock) WHERE UserID=@UserID";
            ParameterList p = new ParameterList();
            // A null UserID is sent as DBNull. Since NULL never equals anything under =, the query
            // then finds no row and the method returns the two-quote text.
            p.addParameter("@UserID", System.Data.SqlDbType.NVarChar, 0, (object)UserID ?? DBNull.Value);
            DataTable dt = new DataTable();
            DataSource.Query(strSQL, p, dt);
            if (dt.Rows.Count == 1)
            {
                // If the column holds NULL, DBNull.ToString gives an empty string, so this path
                // can return empty while the no-row path returns two quotes.
                return dt.Rows[0]["ManageDepartmentsID"].ToString();//每个仓库管理员对应的主管部门
            }
            else
                return "''";
        }
        #endregion
        #region 查询
        /// <summary>
        /// Shorthand for Type 0 with no paging, so the result is limited to the session's managed
        /// departments and sorted, not paged.
        /// </summary>
        public DataTable Query(string strWhere)
        {
            return Query(strWhere, 0, 0, 0);
        }
        #endregion
        #region 查询
        /// <summary>
        /// Same as the full overload with paging off; any Type other than 0 drops the department
        /// limit.
        /// </summary>
        public DataTable Query(string strWhere, int Type)
        {
            return Query(strWhere, Type, 0, 0);
        }
        #endregion

        #region 查询
        /// <summary>
        /// Builds the wide bill list. strWhere is appended as given after WHERE 1=1 and the
        /// optional department filter, so it must start with a connector such as AND. It may use
        /// any alias of the query, such as a, c, l or m. Paging applies only when both PageIndex
        /// and PageSize are positive; otherwise every row is returned ordered by InOutOpdate
        /// descending.
        /// </summary>
        public DataTable Query(string strWhere, int Type, int PageIndex, int PageSize)
        {
            // The joins to detail lines l and materials m add one row per detail line but select
            // none of their columns. DISTINCT folds those rows back to one per bill, and the
            // aliases stay available to strWhere. IsCheck values 1, 2 and 3 map to the audited,
            // in-review and rejected labels, and any other value maps to unaudited. A null
            // MaterialApplyClassify is looked up as 1. ConfirmUserName takes TOP 1 from the bill's
            // detail lines with no ORDER BY.
            string strSQL = " SELECT DISTINCT a.*,c.SHManageUserID,'' SHManageUserName,'' as SHManageAccount,para.[ParamValueName] AS BillTypeName,b.BillNo as ApplyBuyBillNo,mbb.BillNo as MaterialBuyBillNo,c.StoreHouseName, d.StoreHouseCode as InStoreHouseCode,d.StoreHouseName as InStoreHouseName,e.SubjectName as BusinessName,sd.AncestorName as DrawDepartmentName,share.AncestorName AS ShareDeptName,  f.UserName as InOutUserName,case when g.UserName is null then a.DrawUName else g.UserName end as DrawUserName,a.PurveyCompanyName CompanyName,g.Account as DrawUserAccount, j.UserName as UpdateUserName,k.UserName as CheckUserName,n.UserName as LossCheckUserName,sd2.DepartmentName RelateDepartmentName,  Q.ServicesID,P.BusinessID,  cos.AncestorName as CostDeparmetName,sd3.DepartmentName as SimpDeparmetName,  CASE WHEN a.IsCheck='1' then '已审核' WHEN a.IsCheck='2' then '审核中' WHEN a.IsCheck='3' then '拒绝' else '未审核' end IsCheckDes,  CASE WHEN a.IsConfirm='1' then '已确认' else '未确认' end ConfirmStatus,  (select top 1 ConfirmUserName from SH_StoreHouseBillDetail shbd with (nolock) where shbd.StoreHouseBillID=a.ID) as ConfirmUserName,para2.ParamValueName as  MaterialApplyClassifyName  FROM SH_StoreHouseBill a with (nolock)  LEFT JOIN SH_MaterialApplyBuyBill b  with (nolock) ON a.BuyBillID=b.ID  LEFT JOIN SH_StoreHouse c with (nolock) ON a.StoreHouseID=c.ID  LEFT JOIN SH_StoreHouse d with (nolock) ON a.InStoreHouseID=d.ID  LEFT JOIN Wygl_Charge_SysSubject e with (nolock) ON a.BusinessFlag=e.SubjectCode  LEFT JOIN System_Users f with (nolock) ON a.InOutUserID=f.UserID  LEFT JOIN System_Users g with (nolock) ON a.DrawUserID=g.UserID  LEFT JOIN System_Department sd with (nolock) ON a.DrawDepartmentID=sd.DepartmentID  LEFT JOIN System_Department share with (nolock) ON a.ShareDeptID=share.DepartmentID  LEFT JOIN System_Department sd2 with (nolock) ON a.RelateDepartmentID=sd2.DepartmentID  LEFT JOIN CRM_PurveyCompany h with (nolock) ON a.PurveyID=h.ID  LEFT JOIN System_Users i with (nolock) ON a.CreateUserID=i.UserID  LEFT JOIN System_Users j with (nolock) ON a.UpdateUserID=j.UserID  LEFT JOIN System_Users k with (nolock) ON a.CheckUserID=k.UserID  LEFT JOIN SH_StoreHouseBillDetail l with (nolock) ON a.ID=l.StoreHouseBillID  LEFT JOIN SH_Material m with (nolock) ON l.MaterialID=m.ID  LEFT JOIN System_Users n with (nolock) ON a.LossCheckUserID=n.UserID  LEFT JOIN [Wygl_Charge_Business_RefDetail] P  with (nolock) ON A.ID=P.ReferID AND P.BusinessTableName='SR_Services' AND P.ReferTableName='SH_StoreHouseBill'  LEFT JOIN [SR_Services] Q with (nolock) ON P.BusinessID=Q.ID  LEFT JOIN System_Department cos with (nolock) ON a.CostDeparmetID=cos.DepartmentID   LEFT JOIN [System_ParamValue] para ON (a.BillType=para.ParamValue AND para.ParamTypeID=30350005) LEFT JOIN SH_MaterialBuyBill mbb with (nolock) ON a.MaterialBuyBillID=mbb.ID  LEFT JOIN System_Department sd3 with (nolock) ON c.DepartmentID=sd3.DepartmentID  LEFT JOIN System_ParamValue para2 ON ISNULL(a.MaterialApplyClassify,1)=para2.ParamValue AND para2.ParamTypeID=30502023001 Where 1=1 \n";
            ParameterList p = new ParameterList();
            string ManageDepartmentIds;
            // Type 0 restricts rows to storehouses whose DepartmentID is in the comma-separated
            // ManageDepartmentsID list kept in the web session. An empty or missing session value
            // leaves the list unrestricted. Reading the session needs HttpContext.Current, so this
            // branch only works inside a web request.
            if (Type == 0)
            {
                ManageDepartmentIds = PublicFuction.CNullToStr(System.Web.HttpContext.Current.Session["ManageDepartmentsID"]);
                if (!string.IsNullOrEmpty(ManageDepartmentIds))
                {
                    // The list is passed as one parameter and split in SQL by f_splitstr, whose F1
                    // column yields each ID. This text goes right after WHERE 1=1, which is why it
                    // starts with And.
                    strSQL += " And C.DepartmentID IN(SELECT F1 FROM dbo.f_splitstr(@ManageDepartmentIds,','))" + " \n";
                    p.addParameter("@ManageDepartmentIds", System.Data.SqlDbType.NVarChar, 0, ManageDepartmentIds);
                }
            }

            if (strWhere != null)
            {
                strSQL += strWhere;
            }
            //分页处理
            if (PageIndex > 0 && PageSize > 0)
            {
                // Converts a 1-based page into an inclusive row range: PageIndex 3 with PageSize
                // 20 gives rows 41 to 60.
                int FirtRecord = (PageIndex - 1) * PageSize + 1;
                int LastRecord = (PageIndex) * PageSize;
                // The whole query becomes a derived table, and ROW_NUMBER supplies the order. No
                // ORDER BY is appended in this branch because SQL Server rejects ORDER BY inside a
                // derived table without TOP.
                strSQL = string.Format("SELECT * FROM (SELECT ROW_NUMBER() OVER (ORDER BY t.InOutOpdate DESC) AS RowIndex, t.* FROM ({0})t)tt WHERE tt.RowIndex BETWEEN {1} and {2} \r\n", strSQL, FirtRecord, LastRecord);
            }
            else
            {
                strSQL += " Order By A.InOutOpdate DESC";
            }
            DataTable dt = new DataTable();
            DataSource.Query(strSQL, p, dt);
            return dt;
        }
        #endregion
        #region 查询入库单主表数据
        /// <summary>
        /// Returns the in-bill header for BillID with the storehouse's TaxpayerType, name,
        /// NCProjectName and Status (as SHstatus), plus the operator's name and the subject and
        /// related department names. LEFT JOINs keep the bill row even when a referenced row is
        /// missing; those columns are then null. A BillID with no bill gives an empty table.
        /// </summary>
        public DataTable QueryInBillMain(long BillID)
        {
            string strSQL = @"SELECT a.*,e.SubjectName as BusinessName,
                             sh.TaxpayerType,sh.StoreHouseName,sh.NCProjectName,su1.UserName AS InOutUserName,a.PurveyCompanyName AS CompanyName,
                             sd2.DepartmentName RelateDepartmentName,sh.Status as SHstatus
                             FROM SH_StoreHouseBill a WITH(NOLOCK)
                             LEFT JOIN SH_StoreHouse sh WITH(NOLOCK) ON a.StoreHouseID = sh.ID
                             LEFT JOIN System_Users su1 WITH(NOLOCK) ON a.InOutUserID = su1.UserID
 							 LEFT JOIN Wygl_Charge_SysSubject e with (nolock) ON a.BusinessFlag=e.SubjectCode
                             LEFT JOIN System_Department sd2 with (nolock) ON a.RelateDepartmentID=sd2.DepartmentID
                            WHERE A.ID=@BillID
                        "; ;
            ParameterList p = new ParameterList();
            p.addParameter("@BillID", System.Data.SqlDbType.BigInt, 0, BillID);
            DataTable dt = new DataTable();
            DataSource.Query(strSQL, p, dt);
            return dt;
        }
        #endregion

        #region 查询领用出库单主表数据
        /// <summary>
        /// Like QueryInBillMain but for issue bills: it adds the drawing user's name and resolves
        /// both DrawDepartmentID and CostDeparmetID against System_Department.
        /// </summary>
        public DataTable QueryOutBillMain(long BillID)
        {
            string strSQL = @"SELECT a.*,sh.StoreHouseName,su1.UserName AS InOutUserName,su2.UserName AS DrawUserName,
                             sd1.DepartmentName AS DrawDepartmentName,sd2.DepartmentName AS CostDeparmetName,sh.Status as SHstatus
                             FROM SH_StoreHouseBill a WITH(NOLOCK)
                             LEFT JOIN SH_StoreHouse sh WITH(NOLOCK) ON a.StoreHouseID = sh.ID
                             LEFT JOIN System_Users su1 WITH(NOLOCK) ON a.InOutUserID = su1.UserID
                             LEFT JOIN System_Users su2 WITH(NOLOCK) ON a.DrawUserID = su2.UserID
                             LEFT JOIN System_Department sd1 WITH(NOLOCK) ON a.DrawDepartmentID=sd1.DepartmentID
                             LEFT JOIN System_Department sd2 WITH(NOLOCK) ON a.CostDeparmetID=sd2.DepartmentID
                            WHERE A.ID=@BillID
                        "; ;
            ParameterList p = new ParameterList();
            p.addParameter("@BillID", System.Data.SqlDbType.BigInt, 0, BillID);
            DataTable dt = new DataTable();
            DataSource.Query(strSQL, p, dt);
            return dt;
        }
        #endregion

        #region 查询调拨单主表数据
        /// <summary>
        /// For transfer bills, SH_StoreHouse is joined twice, once on StoreHouseID for
        /// StoreHouseName and once on InStoreHouseID for InStoreHouseName.
        /// </summary>
        public DataTable QueryMoveBillMain(long BillID)
        {
            string strSQL = @"SELECT a.*,sh.StoreHouseName,insh.StoreHouseName AS InStoreHouseName,su1.UserName AS InOutUserName,sh.Status as SHstatus
                             FROM SH_StoreHouseBill a WITH(NOLOCK)
                             LEFT JOIN SH_StoreHouse sh WITH(NOLOCK) ON a.StoreHouseID = sh.ID
                             LEFT JOIN SH_StoreHouse insh WITH(NOLOCK) ON a.InStoreHouseID = insh.ID
                             LEFT JOIN System_Users su1 WITH(NOLOCK) ON a.InOutUserID = su1.UserID
                            WHERE A.ID=@BillID
                        "; ;
            ParameterList p = new ParameterList();
            p.addParameter("@BillID", System.Data.SqlDbType.BigInt, 0, BillID);
            DataTable dt = new DataTable();
            DataSource.Query(strSQL, p, dt);
            return dt;
        }
        #endregion

        #region 查询
        /// <summary>
        /// Lighter list for paged grids. startIndex and endIndex are inclusive ROW_NUMBER
        /// positions, not page numbers: 21 and 40 return the second page of 20. The returned
        /// DataSet holds two tables, the page rows first and then a single count of all rows that
        /// match the filter.
        /// </summary>
        public DataSet QueryBillByPage(string strWhere, int Type, int startIndex, int endIndex)
        {
            // BusinessName is filled only for subjects whose ParentID is 90; other BusinessFlag
            // values leave it null. ApplyBillNo comes from joining the bill table to itself on
            // ApplyBillID.
            string strSQL = @" SELECT DISTINCT a.ID,a.BillNo,a.InOutOpdate,a.UpdateDate,a.IsCheck,a.ManuBillNo,a.ApplyBillID,a.NCSyncStatus,a.TaskID,a.BusinessFlag,a.NCBillNo,a.PushNCBillNo,a.FSUploadStatus,a.NCReturnFlag,a.RepushNCReturnFlag,
                 c.StoreHouseName,e.SubjectName as BusinessName,sd.AncestorName as DrawDepartmentName,
                 f.UserName as InOutUserName,case when g.UserName is null then a.DrawUName else g.UserName end as DrawUserName,
                 j.UserName as UpdateUserName,k.UserName as CheckUserName,c.IsAutoSyncNc,
                 sshb.BillNo AS ApplyBillNo 
                 FROM SH_StoreHouseBill a with (nolock) 
                 LEFT JOIN SH_StoreHouse c with (nolock) ON a.StoreHouseID=c.ID 
                 LEFT JOIN Wygl_Charge_SysSubject e with (nolock) ON a.BusinessFlag=e.SubjectCode AND e.ParentID=90
                 LEFT JOIN System_Users f with (nolock) ON a.InOutUserID=f.UserID 
                 LEFT JOIN System_Users g with (nolock) ON a.DrawUserID=g.UserID 
                 LEFT JOIN System_Department sd with (nolock) ON a.DrawDepartmentID=sd.DepartmentID 
                 LEFT JOIN System_Users j with (nolock) ON a.UpdateUserID=j.UserID 
                 LEFT JOIN System_Users k with (nolock) ON a.CheckUserID=k.UserID 
                 LEFT JOIN SH_StoreHouseBillDetail l with (nolock) ON a.ID=l.StoreHouseBillID 
                 LEFT JOIN SH_Material m with (nolock) ON l.MaterialID=m.ID 
                 LEFT JOIN SH_StoreHouseBill sshb with (nolock) ON a.ApplyBillID=sshb.ID ";
            string ManageDepartmentIds;
            if (Type == 0)
            {
                ManageDepartmentIds = PublicFuction.CNullToStr(System.Web.HttpContext.Current.Session["ManageDepartmentsID"]);
                // With Type 0 and a non-empty session list, the filter does not use the list's
                // contents. Instead it joins System_UserDepartmentRight for the current user, and
                // the WHERE on udr.UserID discards rows where the left join found nothing. Only
                // storehouses whose department the user has a right on remain. An empty list, or
                // any other Type, adds just WHERE 1=1.
                if (!string.IsNullOrEmpty(ManageDepartmentIds))
                {
                    strSQL += string.Format(@" LEFT JOIN System_UserDepartmentRight udr with (nolock) ON udr.UserID={0} AND udr.DepartmentID=c.DepartmentID 
                                    Where 1=1 AND udr.UserID={0} ", BelleRia.Ado.SystemUsers.UserID);
                }
                else
                {
                    strSQL += " Where 1=1 \n";
                }
            }
            else
            {
                strSQL += " Where 1=1 \n";
            }
            if (strWhere != null)
            {
                strSQL += strWhere;
            }
            // Both statements run in one batch, which is why the DataSet comes back with two
            // tables.
            string subSQL = string.Format("SELECT * FROM (SELECT ROW_NUMBER() OVER (ORDER BY t.InOutOpdate DESC) AS RowIndex, t.* FROM ({0})t)tt WHERE tt.RowIndex BETWEEN {1} and {2} \r\n", strSQL, startIndex, endIndex);
            // The count wraps the same filtered query, DISTINCT included, so it counts bills
            // rather than detail lines and ignores the page bounds.
            string subSQLCount = string.Format("SELECT COUNT(1) FROM ({0}) t ", strSQL);
            string mergeQeury = subSQL + subSQLCount;
            DataSet ds = new DataSet();
            DataSource.QueryDataSet(mergeQeury, null, ds);
            return ds;
        }
        #endregion
        /// <summary>
        /// Paged list for in bills, built the same way as QueryBillByPage with the same department
        /// rule and two-table result. It also returns the supplier name, invoice, settlement, check
        /// date, related department and storehouse status columns.
        /// </summary>
        public DataSet QueryInBillByPage(string strWhere, int Type, int startIndex, int endIndex)
        {
            string strSQL = @" SELECT DISTINCT a.ID,a.BillNo,a.InOutOpdate,a.UpdateDate,a.IsCheck,a.ManuBillNo,a.ApplyBillID,a.NCSyncStatus,a.TaskID,a.BusinessFlag,a.PurveyCompanyName AS CompanyName,
                 a.InvoiceNo,a.SettlementTaskID,a.CheckDate,a.NCBillNo,a.PushNCBillNo,a.FSUploadStatus,a.NCReturnFlag,a.RepushNCReturnFlag,a.IsJCSettled,a.SSBNCProjectName,a.SSBFinanceCompany,
                 c.StoreHouseName,c.IsAutoSyncNc,e.SubjectName as BusinessName,sd.AncestorName as DrawDepartmentName,sd2.DepartmentName RelateDepartmentName,
                 f.UserName as InOutUserName,case when g.UserName is null then a.DrawUName else g.UserName end as DrawUserName,j.UserName as UpdateUserName,k.UserName as CheckUserName,
                 sshb.BillNo AS ApplyBillNo,c.Status as SHstatus
                 FROM SH_StoreHouseBill a with (nolock) 
                 LEFT JOIN SH_StoreHouse c with (nolock) ON a.StoreHouseID=c.ID 
                 LEFT JOIN Wygl_Charge_SysSubject e with (nolock) ON a.BusinessFlag=e.SubjectCode AND e.ParentID=90
                 LEFT JOIN System_Users f with (nolock) ON a.InOutUserID=f.UserID 
                 LEFT JOIN System_Users g with (nolock) ON a.DrawUserID=g.UserID 
                 LEFT JOIN System_Department sd with (nolock) ON a.DrawDepartmentID=sd.DepartmentID 
                 LEFT JOIN System_Users j with (nolock) ON a.UpdateUserID=j.UserID 
                 LEFT JOIN System_Users k with (nolock) ON a.CheckUserID=k.UserID 
                 LEFT JOIN SH_StoreHouseBillDetail l with (nolock) ON a.ID=l.StoreHouseBillID 
                 LEFT JOIN SH_Material m with (nolock) ON l.MaterialID=m.ID 
                 LEFT JOIN SH_StoreHouseBill sshb with (nolock) ON a.ApplyBillID=sshb.ID 
                 LEFT JOIN System_Department sd2 with (nolock) ON a.RelateDepartmentID=sd2.DepartmentID
                ";
            string ManageDepartmentIds;
            if (Type == 0)
            {
                ManageDepartmentIds = PublicFuction.CNullToStr(System.Web.HttpContext.Current.Session["ManageDepartmentsID"]);
                if (!string.IsNullOrEmpty(ManageDepartmentIds))
                {
                    strSQL += string.Format(@" LEFT JOIN System_UserDepartmentRight udr with (nolock) ON udr.UserID={0} AND udr.DepartmentID=c.DepartmentID 
                                    Where 1=1 AND udr.UserID={0} ", BelleRia.Ado.SystemUsers.UserID);
                }
                else
                {
                    strSQL += " Where 1=1 \n";
                }
            }
            else
            {
                strSQL += " Where 1=1 \n";
            }
            if (strWhere != null)
            {
                strSQL += strWhere;
            }
            string subSQL = string.Format("SELECT * FROM (SELECT ROW_NUMBER() OVER (ORDER BY t.InOutOpdate DESC) AS RowIndex, t.* FROM ({0})t)tt WHERE tt.RowIndex BETWEEN {1} and {2} \r\n", strSQL, startIndex, endIndex);
            string subSQLCount = string.Format("SELECT COUNT(1) FROM ({0}) t ", strSQL);
            string mergeQeury = subSQL + subSQLCount;
            DataSet ds = new DataSet();
            DataSource.QueryDataSet(mergeQeury, null, ds);
            return ds;
        }
    }
}
