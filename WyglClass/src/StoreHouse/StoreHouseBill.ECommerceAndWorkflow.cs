/*
 * Handles e-commerce sales returns by reversing the inbound bill tied to a delivery order. It also
 * supplies helpers used around workflow approval: moving a business date past a monthly cutoff,
 * checking whether a business record is in approval, and marking workflow tasks deleted. The
 * return path reads three result sets in one batch and builds a pipe-delimited detail string from
 * them. It passes that string to InBillOffset on the same class, then reads back the bill number
 * that call produced. Workflow and parameter lookups go through DataSource and SystemParamValue.
 */
using System;
using System.Collections.Generic;
using BelleRia;
using BelleRia.Base;
using System.Data;
using System.Linq;
using BelleRia.Ado;
using WyglClass.StoreHouse.Model;
using WyglClass.StoreHouse.Common;
using System.Data.SqlClient;
using WyglClass.StoreHouse;

namespace WyglClass.StoreHouse
{
    public partial class StoreHouseBill : BelleRia.BusinessBase
    {
        #region 电商2.0
        /// <summary>
        /// 电商销售退货单，按发货单冲销入库单
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public ReturnCode InsertEStoreHouseReturnBill(ECommerceReturnBillEntity e)
        {
            // Every exit path either sets Code explicitly or returns the ReturnCode produced by
            // InBillOffset.
            ReturnCode rc = new ReturnCode();
            try
            {
                string no_InvoiceFlag = "2";//是否开票 1是  2否
                // One batch yields three tables in order. The first is a bill already keyed by the
                // reverse order code, the second the invoice flag mapped from the return reason,
                // and the third the original bill's detail lines. Those lines carry remaining
                // quantity and value from SH_MaterialBalance, matched by material, store house and
                // a batch number equal to the bill number. LeftBalance is the stored Balance when
                // nothing is frozen, otherwise the unfrozen quantity times price.
                string SelSql = @"SELECT BillNo FROM SH_StoreHouseBill WITH(NOLOCK) WHERE DeliveryOrderCode=@ReverseOrderCode 

                                SELECT ParamValue FROM System_ParamValue WITH(NOLOCK) WHERE ParamTypeID='3050202005' AND ParamValueName=@ReverseReason

                                SELECT b.ID AS BillID,a.ID AS DetailID,a.DeliveryOrderDetailCode,a.Price,a.NoTaxPrice,
                                    (c.Amount-c.FreezeAmount) AS LeftAmount,
                                    CASE WHEN c.FreezeAmount =0 THEN c.Balance ELSE (c.Amount - c.FreezeAmount) * c.Price END AS LeftBalance  
                                    FROM SH_StoreHouseBillDetail a WITH(NOLOCK)
                                    LEFT JOIN SH_StoreHouseBill b WITH(NOLOCK) ON a.StoreHouseBillID = b.ID
                                    LEFT JOIN SH_MaterialBalance c WITH(NOLOCK) ON a.MaterialID = c.MaterialID AND b.StoreHouseID=c.StoreHouseID AND b.BillNo=c.BatchNo
                                WHERE b.DeliveryOrderCode=@DeliveryOrderCode
                                ";
                DataSet ods = new DataSet();
                ParameterList plSel = new ParameterList();
                plSel.addParameter("@ReverseOrderCode", SqlDbType.VarChar, 400, PublicFuction.CNullToStr(e.reverseOrderCode));
                plSel.addParameter("@ReverseReason", SqlDbType.VarChar, 400, PublicFuction.CNullToStr(e.reverseReason));
                plSel.addParameter("@DeliveryOrderCode", SqlDbType.VarChar, 400, PublicFuction.CNullToStr(e.deliveryOrderCode));
                DataSource.QueryDataSet(SelSql, plSel, ods);
                if (ods != null && ods.Tables.Count > 0)
                {
                    // A bill already carrying this reverse order code means the return was
                    // processed before, so its BillNo is returned with Code 100 and no second
                    // offset is posted.
                    if (ods.Tables[0] != null && ods.Tables[0].Rows.Count > 0)
                    {
                        rc.Code = 100;
                        rc.ReturnData = PublicFuction.CNullToStr(ods.Tables[0].Rows[0][0]);
                        return rc;   //返回入库单BillNo 
                    }
                    else
                    {
                        if (ods.Tables[1] != null && ods.Tables[1].Rows.Count > 0)
                        {
                            // The parameter value becomes the flag only when it converts to a
                            // positive integer; any other value, or no matching reason, leaves
                            // "2".
                            no_InvoiceFlag = PublicFuction.CNullToInt(ods.Tables[1].Rows[0][0]) > 0 ? PublicFuction.CNullToInt(ods.Tables[1].Rows[0][0]).ToString() : "2";
                        }
                        if (ods.Tables[2] != null && ods.Tables[2].Rows.Count > 0)
                        {
                            string drawType = "1";  //领用方式

                            string detailInfo = "";
                            // Each return line must match a shipped line by code; the first
                            // unmatched line aborts with -100 before anything is written.
                            foreach (ECommerceBillReturnDetailEntity list in e.details)
                            {
                                // Single quotes are doubled because the code is embedded as a
                                // literal in a DataTable.Select filter expression.
                                DataRow[] rows = ods.Tables[2].Select("DeliveryOrderDetailCode='" + PublicFuction.CNullToStr(list.deliveryOrderLineCode).Replace("'", "''") + "'");
                                if (rows.Length > 0)
                                {
                                    // Each segment is DetailID,quantity,amount,remaining
                                    // quantity,remaining value,'' with amount = |reverseCount| ×
                                    // Price. For example, DetailID 55, reverseCount -2 and Price
                                    // 10 give 55,2,20,... so negative counts become positive
                                    // quantities.
                                    detailInfo += PublicFuction.CNullToStr(rows[0]["DetailID"]) + "," + Math.Abs(PublicFuction.CNullToInt(list.reverseCount)).ToString() + "," + (Math.Abs(PublicFuction.CNullToDec(list.reverseCount)) * PublicFuction.CNullToDec(rows[0]["Price"])).ToString() + "," + PublicFuction.CNullToDec(rows[0]["LeftAmount"]).ToString() + "," + PublicFuction.CNullToDec(rows[0]["LeftBalance"]).ToString() + ",''" + "|";
                                }
                                else
                                {
                                    rc.Code = -100;
                                    rc.Summary = "未找到对应发货明细编号：" + list.deliveryOrderLineCode;
                                    return rc;
                                }
                            }
                            // Drops the trailing '|' left by the loop.
                            if (detailInfo.Length > 0){ detailInfo = detailInfo.Substring(0, detailInfo.Length - 1); }
                            // All rows in the third table come from bills with this delivery order
                            // code; the first row's BillID is taken as the source bill.
                            string fromBillId = PublicFuction.CNullToInt64(ods.Tables[2].Rows[0]["BillID"]).ToString();
                            // Falls back to today as yyyy-MM-dd when the supplied date converts to
                            // an empty string.
                            string reverseDate = PublicFuction.CNullToDateString(e.reverseDate).Length > 0 ? PublicFuction.CNullToDateString(e.reverseDate) : DateTime.Now.ToString("yyyy-MM-dd");
                            // drawType "1" is passed in two argument positions, and the reverse
                            // order code is passed as the last argument.
                            rc = InBillOffset(fromBillId, drawType, reverseDate, "", "", PublicFuction.CNullToStr(e.reverseRemark), detailInfo, drawType, no_InvoiceFlag, e.reverseOrderCode);
                            if (rc.Code > 0)
                            {
                                // The newest bill with BusinessFlag 9011 that points at the source
                                // bill is read back; if none is found, ReturnData keeps whatever
                                // InBillOffset set.
                                SelSql = @"SELECT TOP 1 BillNo FROM SH_StoreHouseBill WITH(NOLOCK) WHERE FromBillId =@FromBillId AND BusinessFlag='9011' ORDER BY ID DESC ";
                                DataTable dt = new DataTable();
                                plSel = new ParameterList();
                                plSel.addParameter("@FromBillId", SqlDbType.BigInt, 0, fromBillId);
                                DataSource.Query(SelSql, plSel, dt);
                                if (dt != null && dt.Rows.Count > 0)
                                {
                                    rc.ReturnData = PublicFuction.CNullToStr(dt.Rows[0]["BillNo"]);
                                }
                            }
                        }
                        else
                        {
                            rc.Code = -100;
                            rc.Summary = "未找到对应入库单";
                        }
                    }
                }
                else
                {
                    rc.Code = -100;
                    rc.Summary = "SQL查询失败";
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown inside InBillOffset, becomes Code -100 with
                // the exception message as the summary.
                rc.Code = -100;
                rc.Summary = ex.Message;
            }
            return rc;
        }
        #endregion

        #region 流程审批统一调用，根据单据类型格式化业务日期
        /// <summary>
        /// 流程审批统一调用，根据单据类型格式化业务日期
        /// 日期超过系统参数中的截止日时，改为下月1日
        /// </summary>
        /// <param name="date">业务日期</param>
        /// <returns></returns>
        public string formartBusinessDate(string date)
        {
            // The cutoff day comes from a system parameter and defaults to 26 when it is missing
            // or not positive.
            string min = new SystemParamValue().getParamValue("30502020", "37");
            int lastDate = PublicFuction.CNullToInt(min) > 0 ? PublicFuction.CNullToInt(min) : 26;//获取系统参数中日期截止日期
            string returndate;
            DateTime formatdate;

            try
            {
                // Unparseable input falls back to the current time; either way returndate holds
                // the full default-format date and time string.
                formatdate = Convert.ToDateTime(date);
                returndate = formatdate.ToString();
            }
            catch (Exception)
            {
                formatdate = DateTime.Now;
                returndate = formatdate.ToString();
            }
            formatdate = Convert.ToDateTime(returndate);
            // Past the cutoff, the result is the first day of the month after the current month,
            // computed from today rather than the input. For example, cutoff 26 and an input on
            // day 28 give the 1st of next month as yyyy-MM-dd. Otherwise the parsed value is
            // returned in the default culture format, time included.
            if (formatdate.Day > lastDate)
            {
                formatdate = DateTime.Now;
                formatdate = formatdate.AddDays(1 - DateTime.Now.Day);
                formatdate = formatdate.AddMonths(1);
                returndate = formatdate.ToString("yyyy-MM-dd");
            }
            return returndate;
        }
        #endregion

        #region 判断单据是否进入流程
        /// <summary>
        /// 判断单据是否进入流程
        /// </summary>
        /// <param name="BusinessCode"></param>
        /// <returns>true:是 false:否</returns>
        public bool IsBPM(string BusinessCode)
        {
            // Only the first matching row counts: Status 1 returns true, while any other status or
            // no row returns false.
            string sql = @"SELECT Status FROM WF_Business WITH(NOLOCK) WHERE BusinessCode =@BusinessCode ";
            DataTable dt = new DataTable();
            ParameterList pl = new ParameterList();
            pl.addParameter("@BusinessCode", SqlDbType.VarChar, 400, PublicFuction.CNullToStr(BusinessCode));
            DataSource.Query(sql, pl, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                return PublicFuction.CNullToInt(dt.Rows[0]["Status"]) == 1 ? true : false;
            }
            return false;
        }
        #endregion

        #region 删除工作流
        /// <summary>
        /// 删除工作流
        /// </summary>
        /// <param name="TaskID">工作流关键字</param>
        public void delBPM(string TaskID)
        {
            // An empty string or "0" means no task; null passes this check but yields no valid IDs
            // in the loop below.
            if (TaskID != "" && TaskID != "0")
            {
                string sql = string.Empty;
                string bpmdbName = string.Empty;
                List<string> taskIds = new List<string>();
                // Each comma-separated piece is trimmed of spaces and single quotes and kept only
                // if it parses as a long, so " '12', 34,x" becomes 12,34. If none survive, no
                // update is issued.
                foreach (string id in (TaskID ?? string.Empty).Split(','))
                {
                    long taskId;
                    if (long.TryParse(id.Trim().Trim('\''), out taskId)) taskIds.Add(taskId.ToString());
                }
                if (taskIds.Count == 0) return;
                // The workflow database name comes from a system parameter and prefixes the table
                // in the database..table form.
                bpmdbName = new SystemParamValue().getParamValue("100801", "2");
                sql = "UPDATE " + bpmdbName + "..BPMInstTasks SET State= 'Deleted' WHERE TaskID IN (" + string.Join(",", taskIds) + ")";
                DataSource.Execute(sql, null);
            }
        }
        #endregion
    }
}
