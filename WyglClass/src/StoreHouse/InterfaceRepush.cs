/*
 * Lists and re-runs entries from the SH_InterfaceLog table. Each entry is pushed again by sending
 * its BillID to StoreHouseJCSync, using either the in-bill or the red-bill sync as the row's
 * InterfaceType decides. The batch method re-runs every entry that was neither repushed nor
 * successful, one at a time. The automatic variant runs that batch only when a system parameter
 * switches it on, and at most once per 60 minutes.
 */
using System;
using BelleRia.Base;
using BelleRia;

namespace WyglClass.StoreHouse
{
    /// <summary>
    /// 接口失败重推
    /// </summary>
    public class InterfaceRepush
    {
        /// <summary>
        /// 获取日志列表
        /// </summary>
        /// <param name="strWhere"></param>
        /// <returns></returns>
        public System.Data.DataTable LogList(string strWhere)
        {
            // Passing 0 for both bounds skips the RowIndex filter, so every matching row is
            // returned.
            return LogList(strWhere, 0, 0);
        }

        /// <summary>
        /// 获取日志列表
        /// </summary>
        /// <param name="strWhere"></param>
        /// <param name="BeginRow"></param>
        /// <param name="EndRow"></param>
        /// <returns></returns>
        public System.Data.DataTable LogList(string strWhere, int BeginRow, int EndRow)
        {
            // Rows are numbered newest first by ID. strWhere is appended right after IsRepushed=0,
            // so it must be empty or start with a connector such as AND.
            string strSql = @"SELECT * FROM (SELECT ROW_NUMBER() OVER (ORDER BY a.ID DESC) AS RowIndex,a.*
                            FROM SH_InterfaceLog a WITH(NOLOCK)
                        WHERE a.IsRepushed=0  ";
            strSql += strWhere;
            strSql += " ) t";
            // Paging applies only when both bounds are positive, and BETWEEN is inclusive:
            // BeginRow 11 and EndRow 20 return the second page of ten.
            if (BeginRow > 0 && EndRow > 0) {
                strSql += " WHERE RowIndex BETWEEN " + BeginRow + " AND " + EndRow + " ";
            }
            System.Data.DataTable dt = new System.Data.DataTable();
            DataSource.Query(strSql, null, dt);
            return dt;
        }

        /// <summary>
        /// 手动重推接口
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        public ReturnCode RepushInterface(long ID)
        {
            ReturnCode rc = new ReturnCode();
            string strSql = "SELECT * FROM SH_InterfaceLog WHERE ID =" + ID;
            System.Data.DataTable dt = new System.Data.DataTable();
            DataSource.Query(strSql, null, dt);
            // An ID with no row gives Code -100.
            if (dt != null && dt.Rows.Count > 0)
            {
                long BillID = PublicFuction.CNullToInt64(dt.Rows[0]["BillID"]);
                // The result is whatever ReturnCode the chosen sync call returns; any other type
                // value gives Code -100.
                switch (PublicFuction.CNullToInt(dt.Rows[0]["InterfaceType"]))//1:进仓 2：红冲
                {
                    case (int)InterfaceType.入仓:
                        rc = new StoreHouseJCSync().InBillJCSync(BillID);
                        break;
                    case (int)InterfaceType.红冲:
                        rc = new StoreHouseJCSync().RedBillJCSync(BillID);
                        break;
                    default:
                        rc.Code = -100;
                        rc.Summary = "未找到相应的业务";
                        break;
                }
            }
            else {
                rc.Code = -100;
                rc.Summary = "未找到数据";
            }
            return rc;
        }

        /// <summary>
        /// 批量重推接口
        /// </summary>
        public void batchRepushFailed()
        {
            // Unlike LogList, this also requires IsSuccess=0.
            string strSql = "SELECT ID FROM SH_InterfaceLog WITH(NOLOCK) WHERE IsRepushed=0 AND IsSuccess=0";
            System.Data.DataTable dt = new System.Data.DataTable();
            DataSource.Query(strSql, null, dt);
            if (dt != null && dt.Rows.Count > 0) {
                foreach (System.Data.DataRow rows in dt.Rows) {
                    // Each ReturnCode is discarded. An exception from one call ends the loop and
                    // propagates.
                    RepushInterface(PublicFuction.CNullToInt64(rows["ID"]));
                }
            }
        }

        /// <summary>
        /// 批量重推接口（非手动）
        /// </summary>
        public void autobatchRepushFailed()
        {
            // Any exception, whether from the throttle below or from batchRepushFailed, is
            // swallowed by the empty catch, so callers see no failure.
            try {
                // 30502011/2 switches the job on; 30502011/3 keeps the time of the last run, so a run
                // within 60 minutes of it is skipped.
                if (PublicFuction.CNullToStr(new BelleRia.Ado.SystemParamValue().getParamValue("30502011", "2")) == "1") {
                    // The check and the stamp run as one batch. If the last run was stamped 10:00,
                    // a call at 10:45 gets -1. A call at 11:00 stores the current time and gets 1,
                    // so the stamp is written before the repush runs.
                    string strSql = @"IF EXISTS (SELECT 1 FROM System_ParamValue WHERE ParamTypeID='30502011' and ParamValueID=3 AND DATEDIFF(mi,CONVERT(DATETIME,ParamValue),getdate()) < 60)
	                        BEGIN
		                        SELECT -1
	                        END
                        ELSE 
	                        BEGIN
		                        UPDATE System_ParamValue SET ParamValue=CONVERT(VARCHAR(100), GETDATE(), 20) WHERE ParamTypeID='30502011' and ParamValueID=3
		                        SELECT 1
	                        END";
                    System.Data.DataTable dt = new System.Data.DataTable();
                    DataSource.Query(strSql, null, dt);
                    if (dt != null && dt.Rows.Count > 0) {
                        // Throwing jumps to the empty catch, which skips batchRepushFailed.
                        if (PublicFuction.CNullToInt(dt.Rows[0][0]) == -1) {
                            throw new Exception();
                        }
                    }
                    batchRepushFailed();
                }
            } catch (Exception) {
            }
        }
    }
}
