/*
 * Pushes warehouse bills whose detail rows have material category 4 or 5 to a remote NC endpoint
 * as JSON and records each push in SH_NCSyncLog. batchSubmit selects candidate outbound bills and
 * return bills, then calls OutBillSubmit or ReturnBillSubmit for each one with isAutoSubmit set to
 * true. Both submit methods build a head/body payload from one query, optionally enforce a
 * resubmit interval, and pass the serialized payload with a log entity to SubmitToNC. SubmitToNC
 * marks the bill status 7 before sending, turns the reply into an NCOutput, then writes the log.
 * Writing the log also sets the bill's final NCSyncStatus.
 */
using BelleRia;
using BelleRia.Base;
using Newsee.Interface;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using WyglClass.StoreHouse.Common;
using WyglClass.StoreHouse.Model;

namespace WyglClass.StoreHouse
{
    /// <summary>
    /// The nested classes below are serialized by Newtonsoft.Json. Their public property names,
    /// with their exact casing, become the JSON keys, so renaming a property changes the payload
    /// the endpoint receives. The private backing fields are not serialized.
    /// </summary>
    public class StoreHouseNCAssetSync
    {
        #region 数据结构
        /// <summary>
        /// Outer wrapper for the add payload. When serialized it gives
        /// {"data":{"head":{...},"body":[...]}}.
        /// </summary>
        public class AssetAddData
        {
            private AssetAdd _data;
            /// <summary>
            /// 数据集合
            /// </summary>
            public AssetAdd data
            {
                get { return _data; }
                set { _data = value; }
            }
        }

        /// <summary>
        /// Holds one bill header and one body entry per detail row. OutBillSubmit always creates
        /// both head and body before it fills them, so neither is null when serialized.
        /// </summary>
        public class AssetAdd
        {
            private AssetAddHead _head;
            private List<AssetAddBody> _body;
            /// <summary>
            /// 数据内容
            /// </summary>
            public AssetAddHead head
            {
                get { return _head; }
                set { _head = value; }
            }
            /// <summary>
            /// 明细数据
            /// </summary>
            public List<AssetAddBody> body
            {
                get { return _body; }
                set { _body = value; }
            }
        }

        /// <summary>
        /// Every field is a string. The date is already formatted by CNullToDateString, and
        /// OutBillSubmit sets def1 and def3 to empty strings instead of leaving them null.
        /// </summary>
        public class AssetAddHead
        {
            private string _sysbno;
            private string _corp;
            private string _busdate;
            private string _project;
            private string _dept;
            private string _zyx1;
            private string _zyx2;
            private string _def1;
            private string _def2;
            private string _def3;
            private string _def4;
            /// <summary>
            /// 系统内部单据号
            /// </summary>
            public string sysbno
            {
                get { return _sysbno; }
                set { _sysbno = value; }
            }
            /// <summary>
            /// 业务公司
            /// </summary>
            public string corp
            {
                get { return _corp; }
                set { _corp = value; }
            }
            /// <summary>
            /// 业务日期
            /// </summary>
            public string busdate
            {
                get { return _busdate; }
                set { _busdate = value; }
            }
            /// <summary>
            /// 项目
            /// </summary>
            public string project
            {
                get { return _project; }
                set { _project = value; }
            }
            /// <summary>
            /// 部门
            /// </summary>
            public string dept
            {
                get { return _dept; }
                set { _dept = value; }
            }
            /// <summary>
            /// 作业项1
            /// </summary>
            public string zyx1
            {
                get { return _zyx1; }
                set { _zyx1 = value; }
            }
            /// <summary>
            /// 作业项2
            /// </summary>
            public string zyx2
            {
                get { return _zyx2; }
                set { _zyx2 = value; }
            }
            /// <summary>
            /// 业务类型
            /// </summary>
            public string def1
            {
                get { return _def1; }
                set { _def1 = value; }
            }
            /// <summary>
            /// 业务事项
            /// </summary>
            public string def2
            {
                get { return _def2; }
                set { _def2 = value; }
            }
            /// <summary>
            /// 项目系统单号
            /// </summary>
            public string def3
            {
                get { return _def3; }
                set { _def3 = value; }
            }
            /// <summary>
            /// 仓库名称
            /// </summary>
            public string def4
            {
                get { return _def4; }
                set { _def4 = value; }
            }
        }

        /// <summary>
        /// One entry per outbound detail row. Amounts are preformatted strings with two decimals,
        /// and the quantity is always "1".
        /// </summary>
        public class AssetAddBody
        {
            private string _assetCode;
            private string _assetsName;
            private string _spec;
            private string _card_model;
            private string _assetsType;
            private string _assetsManagerDepartmentCode;
            private string _assetsUseDepartmentCode;
            private string _assetsLocation;
            private string _card_num;
            private string _currmoney;
            private string _tax_cost;
            private string _other_cost;
            private string _sum_money;
            private string _zyx1;
            private string _Zyx2;
            private string _Zyx3;

            /// <summary>
            /// 资产编码
            /// </summary>
            public string assetCode
            {
                get { return _assetCode; }
                set { _assetCode = value; }
            }
            /// <summary>
            /// 名称
            /// </summary>
            public string assetsName
            {
                get { return _assetsName; }
                set { _assetsName = value; }
            }
            /// <summary>
            /// 规格
            /// </summary>
            public string spec
            {
                get { return _spec; }
                set { _spec = value; }
            }
            /// <summary>
            /// 型号
            /// </summary>
            public string card_model
            {
                get { return _card_model; }
                set { _card_model = value; }
            }
            /// <summary>
            /// 资产类别
            /// </summary>
            public string assetsType
            {
                get { return _assetsType; }
                set { _assetsType = value; }
            }
            /// <summary>
            /// 管理部门
            /// </summary>
            public string assetsManagerDepartmentCode
            {
                get { return _assetsManagerDepartmentCode; }
                set { _assetsManagerDepartmentCode = value; }
            }
            /// <summary>
            /// 使用部门
            /// </summary>
            public string assetsUseDepartmentCode
            {
                get { return _assetsUseDepartmentCode; }
                set { _assetsUseDepartmentCode = value; }
            }
            /// <summary>
            /// 存放地点
            /// </summary>
            public string assetsLocation
            {
                get { return _assetsLocation; }
                set { _assetsLocation = value; }
            }
            /// <summary>
            /// 数量
            /// </summary>
            public string card_num
            {
                get { return _card_num; }
                set { _card_num = value; }
            }
            /// <summary>
            /// 金额
            /// </summary>
            public string currmoney
            {
                get { return _currmoney; }
                set { _currmoney = value; }
            }
            /// <summary>
            /// 税费
            /// </summary>
            public string tax_cost
            {
                get { return _tax_cost; }
                set { _tax_cost = value; }
            }
            /// <summary>
            /// 其它
            /// </summary>
            public string other_cost
            {
                get { return _other_cost; }
                set { _other_cost = value; }
            }
            /// <summary>
            /// 总金额
            /// </summary>
            public string sum_money
            {
                get { return _sum_money; }
                set { _sum_money = value; }
            }
            /// <summary>
            /// 备注
            /// </summary>
            public string zyx1
            {
                get { return _zyx1; }
                set { _zyx1 = value; }
            }
            /// <summary>
            /// The key is capitalized here while zyx1 is lowercase, so the JSON carries both "zyx1"
            /// and "Zyx2".
            /// </summary>
            public string Zyx2
            {
                get { return _Zyx2; }
                set { _Zyx2 = value; }
            }
            public string Zyx3
            {
                get { return _Zyx3; }
                set { _Zyx3 = value; }
            }
        }

        /// <summary>
        /// Outer wrapper for the return payload. When serialized it gives
        /// {"data":{"head":{...},"body":[...]}}.
        /// </summary>
        public class AssetDelData
        {
            private AssetDel _data;
            /// <summary>
            /// 数据集合
            /// </summary>
            public AssetDel data
            {
                get { return _data; }
                set { _data = value; }
            }
        }

        public class AssetDel
        {
            private AssetDelHead _head;
            private List<AssetDelBody> _body;
            /// <summary>
            /// 数据内容
            /// </summary>
            public AssetDelHead head
            {
                get { return _head; }
                set { _head = value; }
            }
            /// <summary>
            /// 明细数据
            /// </summary>
            public List<AssetDelBody> body
            {
                get { return _body; }
                set { _body = value; }
            }
        }

        /// <summary>
        /// Header of the return payload. ReturnBillSubmit puts the return bill number in both
        /// sysbno and barcode, and leaves scrappedType empty at head level.
        /// </summary>
        public class AssetDelHead
        {
            private string _sysbno;
            private string _scrappedDate;
            private string _corp;
            private string _scrappedType;
            private string _barcode;
            /// <summary>
            /// 单据编号
            /// </summary>
            public string sysbno
            {
                get { return _sysbno; }
                set { _sysbno = value; }
            }
            /// <summary>
            /// 报废日期
            /// </summary>
            public string scrappedDate
            {
                get { return _scrappedDate; }
                set { _scrappedDate = value; }
            }
            /// <summary>
            /// 公司
            /// </summary>
            public string corp
            {
                get { return _corp; }
                set { _corp = value; }
            }
            /// <summary>
            /// 报废类型
            /// </summary>
            public string scrappedType
            {
                get { return _scrappedType; }
                set { _scrappedType = value; }
            }
            /// <summary>
            /// 单据条形码
            /// </summary>
            public string barcode
            {
                get { return _barcode; }
                set { _barcode = value; }
            }
        }

        /// <summary>
        /// One entry per qualifying return detail row. ReturnBillSubmit copies corp from the first
        /// query row into every entry.
        /// </summary>
        public class AssetDelBody
        {
            private string _assetcode;
            private string _scrappedType;
            private string _corp;

            /// <summary>
            /// 资产编码
            /// </summary>
            public string assetcode
            {
                get { return _assetcode; }
                set { _assetcode = value; }
            }
            /// <summary>
            /// 报损原因
            /// </summary>
            public string scrappedType
            {
                get { return _scrappedType; }
                set { _scrappedType = value; }
            }
            /// <summary>
            /// 公司
            /// </summary>
            public string corp
            {
                get { return _corp; }
                set { _corp = value; }
            }
        }

        /// <summary>
        /// 流程节点返回结构
        /// </summary>
        public class NCReturnReturnMsgE
        {
            /// <summary>
            /// The endpoint's JSON reply is deserialized into these string fields. SubmitToNC
            /// converts success to an int with CNullToInt to decide whether the push is logged as
            /// successful.
            /// </summary>
            private string _success;
            private string _errcode;
            private string _message;
            /// <summary>
            /// 成功标识
            /// </summary>
            public string success { get { return _success; } set { _success = value; } }
            /// <summary>
            /// 错误码
            /// </summary>
            public string errcode { get { return _errcode; } set { _errcode = value; } }
            /// <summary>
            /// 提示内容
            /// </summary>
            public string message { get { return _message; } set { _message = value; } }
        }
        #endregion

        /// <summary>
        /// 批量同步
        /// </summary>
        /// <param name="isAutoSubmit">是否为定时触发</param>
        public void batchSubmit(bool isAutoSubmit)
        {
            //资产NC同步查询范围扩展到出库单、退库单
            foreach (int i in Enum.GetValues(typeof(Enums.NCBillType)))
            {
                //获取SQL
                string NCASSETBillIDSql = "";
                // A fresh table is created on every enum pass, so ids from one bill type never
                // carry over into the next.
                DataTable OutBillIDs = new DataTable();
                // The loop covers every value of NCBillType, but only these two values have a
                // branch. Any other value runs no query.
                if (i == (int)Enums.NCBillType.物资出库单)
                {
                    // Picks outbound bills with NCSyncStatus 0, 6 or 8, IsCheck 1, one of the
                    // listed BusinessFlag codes and at least one category 4 or 5 detail. LimitDay
                    // per department is the day after the last day of its latest closed SH month.
                    // For year Y and month M, the month-start string plus one month minus one day
                    // gives M's last day, and +1 gives the next month's first day. Bills dated
                    // before it are skipped. A department with no closing row compares the date to
                    // itself and passes. Store houses with IsAutoSyncNc 2 or 4 also need a
                    // System_NcFile row whose BatchNo equals the bill number.
                    NCASSETBillIDSql = @"SELECT DISTINCT shb.ID FROM SH_StoreHouseBill shb WITH(NOLOCK) 
	                            LEFT JOIN SH_StoreHouse sh WITH(NOLOCK) ON shb.StoreHouseID = sh.ID
	                            LEFT JOIN SH_StoreHouseBillDetail shbd WITH(NOLOCK) ON shbd.StoreHouseBillID  = shb.ID
	                            LEFT JOIN System_Department shsd WITH(NOLOCK) ON sh.DepartmentID=shsd.DepartmentID
	                            LEFT JOIN (SELECT DepartmentID,MAX(DATEADD(DAY,-1,DATEADD(MONTH,1,CAST(ClosingYear AS VARCHAR(4)) + '-' +CAST(ClosingMonth AS VARCHAR(2)) + '-1')) + 1) AS LimitDay FROM System_MonthClosing WITH(NOLOCK) WHERE ClosingType='SH' AND IsClosing=1 GROUP BY DepartmentID) mc ON mc.DepartmentID=shsd.DepartmentID
	                            LEFT JOIN (SELECT DISTINCT BatchNo FROM  System_NcFile WITH(NOLOCK)) sf  ON shb.BillNo =sf.BatchNo
                            WHERE sh.IsAutoSyncNc!=0 AND shb.NCSyncStatus IN (0,6,8) AND shb.IsCheck=1 AND shb.BusinessFlag IN ('9005','9006','9007','9016','9017') AND ISNULL(shbd.MaterialCategory,0) IN (4,5)
	                            AND shb.InOutOpdate >= ISNULL(mc.LimitDay,shb.InOutOpdate) AND sh.Status!=1
	                            AND (CASE WHEN sh.IsAutoSyncNc IN(2,4) THEN ISNULL(sf.BatchNo,'') ELSE 'YES' END) != '' ";
                    // DataSource.Query fills the table passed in. DISTINCT is needed because the
                    // detail join would otherwise repeat a bill id once per detail row.
                    DataSource.Query(NCASSETBillIDSql, null, OutBillIDs);
                    if (OutBillIDs != null && OutBillIDs.Rows.Count > 0)
                    {
                        foreach (DataRow dr in OutBillIDs.Rows)
                        {
                            // Passing true skips the resubmit-interval check in OutBillSubmit.
                            // Each bill is pushed, logged and updated on its own, and the NCOutput
                            // result is discarded.
                            OutBillSubmit(PublicFuction.CNullToInt64(dr["ID"]), true);
                        }
                    }
                }
                else if (i == (int)Enums.NCBillType.物资退库单)
                {
                    // Same filters as the outbound query, applied to return bills: BillType 1, a
                    // return date on or after the month-closing limit, and detail rows with
                    // positive NoTaxAmount and Amount. The store house and category come from the
                    // outbound detail each return line points to. The NcFile match uses
                    // ReturnBillNo.
                    NCASSETBillIDSql = @"SELECT DISTINCT smr.ID FROM SH_Material_Returned_Detail smrd WITH(NOLOCK)
                                LEFT JOIN SH_Material_Returned smr WITH(NOLOCK) ON smrd.ReturnedID = smr.id
                                LEFT JOIN SH_StoreHouseBillDetail shbd WITH(NOLOCK) ON smrd.StoreHouseBillDetailID  = shbd.ID
                                LEFT JOIN SH_StoreHouseBill shb WITH(NOLOCK) ON shb.ID = shbd.StoreHouseBillID
                                LEFT JOIN SH_StoreHouse sh WITH(NOLOCK) ON shb.StoreHouseID = sh.ID
                                LEFT JOIN System_Department shsd WITH(NOLOCK) ON sh.DepartmentID=shsd.DepartmentID
                                LEFT JOIN (SELECT DepartmentID,MAX(DATEADD(DAY,-1,DATEADD(MONTH,1,CAST(ClosingYear AS VARCHAR(4)) + '-' +CAST(ClosingMonth AS VARCHAR(2)) + '-1')) + 1) AS LimitDay FROM System_MonthClosing WITH(NOLOCK) WHERE ClosingType='SH' AND IsClosing=1 GROUP BY DepartmentID) mc ON mc.DepartmentID=shsd.DepartmentID
                                LEFT JOIN (SELECT DISTINCT BatchNo FROM  System_NcFile WITH(NOLOCK)) sf  ON smr.ReturnBillNo =sf.BatchNo
                            WHERE sh.IsAutoSyncNc!=0 AND smr.NCSyncStatus IN (0,6,8) AND smr.IsCheck=1 AND smr.BillType=1 AND ISNULL(shbd.MaterialCategory,0) IN (4,5)
                                AND smr.ReturnDate >= ISNULL(mc.LimitDay,smr.ReturnDate) AND smrd.NoTaxAmount > 0
                                AND smrd.Amount > 0 AND sh.Status!=1
                                AND (CASE WHEN sh.IsAutoSyncNc IN(2,4) THEN ISNULL(sf.BatchNo,'') ELSE 'YES' END) != '' ";
                    DataSource.Query(NCASSETBillIDSql, null, OutBillIDs);
                    if (OutBillIDs != null && OutBillIDs.Rows.Count > 0)
                    {
                        foreach (DataRow dr in OutBillIDs.Rows)
                        {
                            // Passing true skips the resubmit-interval check in ReturnBillSubmit.
                            // The result of each push is discarded.
                            ReturnBillSubmit(PublicFuction.CNullToInt64(dr["ID"]), true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 出库单推送
        /// </summary>
        public Model.NCOutput OutBillSubmit(long OutBillID, bool isAutoSubmit = false)
        {
            // SuccessCode starts at "0" and is also "0" for the empty and throttled exits, so
            // callers have to read Message to tell these cases apart from a failed push.
            Model.NCOutput oResult = new Model.NCOutput();
            oResult.SuccessCode = "0";

            //1.获取DataSet
            string sql = @"SELECT b.BillNo,b.InOutOpdate,b.StoreHouseID,sh.StoreHouseName,sh.FinanceCompany,sh.IsAutoSyncNc,sh.NCProjectName,sp1.ParamValueName AS NCBusinessClassName,sp2.ParamValueName AS NCBusinessDetailName,b.NCService,
                                a.AssetCode,sm.MaterialName,sm.Spec,sd.DepartmentName AS DrawDepartmentName,b.NCCostDeparmetName,b.CostDeparmetID,a.Balance,a.NoTaxAmount,a.MaterialRemark,
                                a.MaterialCategory,sp3.ParamValueName AS MaterialCategoryName,sp4.ParamValueName AS MaterialCategorySName
                                FROM SH_StoreHouseBillDetail a WITH(NOLOCK)
                                INNER JOIN SH_StoreHouseBill b WITH(NOLOCK) ON a.StoreHouseBillID=b.ID
                                INNER JOIN SH_Material sm WITH(NOLOCK) ON a.MaterialID=sm.ID
                                INNER JOIN SH_StoreHouse sh WITH(NOLOCK) ON b.StoreHouseID=sh.ID
                                INNER JOIN System_ParamValue sp1 WITH(NOLOCK) ON b.NCBusinessClassCode = sp1.ParamValue AND sp1.ParamTypeID='3050202008'
                                INNER JOIN System_ParamValue sp2 WITH(NOLOCK) ON b.NCBusinessDetailCode = sp2.ParamValue AND sp2.ParamTypeID='3050202009'
                                LEFT JOIN System_ParamValue sp3 WITH(NOLOCK) ON a.MaterialCategory = sp3.ParamValue AND sp3.ParamTypeID='3050200525'
                                LEFT JOIN System_ParamValue sp4 WITH(NOLOCK) ON a.MaterialCategoryS = sp4.ParamValue AND sp4.ParamTypeID='3050520601'
                                INNER JOIN System_Department sd WITH(NOLOCK) ON b.DrawDepartmentID = sd.DepartmentID
                            WHERE b.ID=" + OutBillID + " AND a.MaterialCategory IN (4,5)";
            DataTable dt = new DataTable();
            // The inner joins to the two business parameter values and to the draw department drop
            // any row without a match. Such a bill yields no rows and ends in the "没有需要推送NC的资产信息"
            // branch. Only detail rows with category 4 or 5 are returned.
            DataSource.Query(sql, null, dt);

            AssetAdd AssetAdd = new AssetAdd();
            AssetAdd.head = new AssetAddHead();
            AssetAdd.body = new List<AssetAddBody>();

            if (dt != null && dt.Rows.Count > 0)
            {
                // Header values all come from the first row. They are bill-level columns, so every
                // row carries the same values.
                AssetAdd.head.sysbno = PublicFuction.CNullToStr(dt.Rows[0]["BillNo"]);
                AssetAdd.head.corp = PublicFuction.CNullToStr(dt.Rows[0]["FinanceCompany"]);

                AssetAdd.head.busdate = PublicFuction.CNullToDateString(dt.Rows[0]["InOutOpdate"]);
                AssetAdd.head.project = PublicFuction.CNullToStr(dt.Rows[0]["NCProjectName"]);
                // dept receives the cost department id column, not a name, while the body
                // department fields below receive the draw department name.
                AssetAdd.head.dept = PublicFuction.CNullToStr(dt.Rows[0]["CostDeparmetID"]);
                AssetAdd.head.zyx1 = PublicFuction.CNullToStr(dt.Rows[0]["NCBusinessClassName"]);
                AssetAdd.head.zyx2 = PublicFuction.CNullToStr(dt.Rows[0]["NCBusinessDetailName"]);
                AssetAdd.head.def1 = "";
                AssetAdd.head.def2 = PublicFuction.CNullToStr(dt.Rows[0]["NCService"]);
                AssetAdd.head.def3 = "";
                AssetAdd.head.def4 = PublicFuction.CNullToStr(dt.Rows[0]["StoreHouseName"]);

                foreach (DataRow dr in dt.Rows)
                {
                    AssetAddBody assetAddBody = new AssetAddBody();
                    assetAddBody.assetCode = PublicFuction.CNullToStr(dr["AssetCode"]);
                    assetAddBody.assetsName = PublicFuction.CNullToStr(dr["MaterialName"]);
                    assetAddBody.spec = PublicFuction.CNullToStr(dr["Spec"]);
                    // card_model is filled from the same Spec column as spec, so both keys carry
                    // the same text.
                    assetAddBody.card_model = PublicFuction.CNullToStr(dr["Spec"]);
                    // Category 4 rows take the name looked up through MaterialCategoryS, and
                    // category 5 rows take the name looked up through MaterialCategory. Both
                    // lookups are left joins, so a missing parameter value gives an empty string
                    // instead of dropping the row.
                    assetAddBody.assetsType = PublicFuction.CNullToInt(dr["MaterialCategory"]) == 4 ? PublicFuction.CNullToStr(dr["MaterialCategorySName"]) : PublicFuction.CNullToStr(dr["MaterialCategoryName"]);
                    assetAddBody.assetsManagerDepartmentCode = PublicFuction.CNullToStr(dr["DrawDepartmentName"]);
                    assetAddBody.assetsUseDepartmentCode = PublicFuction.CNullToStr(dr["DrawDepartmentName"]);
                    assetAddBody.assetsLocation = "";
                    // Each detail row is sent as a single asset with quantity "1", whatever the
                    // row's own quantity.
                    assetAddBody.card_num = "1";
                    // F2 gives two decimals in the current culture: a NoTaxAmount of 1234.5
                    // becomes "1234.50". sum_money below takes Balance the same way.
                    assetAddBody.currmoney = PublicFuction.CNullToDec(dr["NoTaxAmount"]).ToString("F2");
                    assetAddBody.tax_cost = "";
                    assetAddBody.other_cost = "";
                    assetAddBody.sum_money = PublicFuction.CNullToDec(dr["Balance"]).ToString("F2"); ;
                    assetAddBody.zyx1 = PublicFuction.CNullToStr(dr["MaterialRemark"]);
                    assetAddBody.Zyx2 = "";
                    assetAddBody.Zyx3 = "";
                    AssetAdd.body.Add(assetAddBody);
                }

                // Manual calls must pass the interval check, which both reads and stamps
                // NCSyncTime in one SQL batch. Batch calls skip it entirely.
                if (!isAutoSubmit)
                {
                    //推送时间限制
                    int NCSyncMaxMinute = PublicFuction.CNullToInt(new BelleRia.Ado.SystemParamValue().getParamValue("30502020", "36")) > 1 ? PublicFuction.CNullToInt(new BelleRia.Ado.SystemParamValue().getParamValue("30502020", "36")) : 1;
                    // The interval comes from a system parameter, clamped to at least 1, and is
                    // added to NCSyncTime as seconds. With a value of 30 and NCSyncTime 10 seconds
                    // ago, the sum is still in the future, so the batch returns -1 and this method
                    // exits. A null NCSyncTime is treated as one day ago, so it passes. The ELSE
                    // branch stamps the current time before returning 1.
                    string IsSubmitSql = @"IF EXISTS (SELECT 1 FROM SH_StoreHouseBill WHERE DATEADD(SECOND," + NCSyncMaxMinute + ",ISNULL(NCSyncTime,GETDATE()-1)) > GETDATE() AND ID IN (" + OutBillID + @"))
                                BEGIN
                                    SELECT - 1
                                END
                                ELSE
                                BEGIN
                                    UPDATE SH_StoreHouseBill SET NCSyncTime = GETDATE() WHERE ID IN (" + OutBillID + @")
                                    SELECT 1
                                END";
                    DataTable dtIsSubmit = new DataTable();
                    DataSource.Query(IsSubmitSql, null, dtIsSubmit);
                    if (dtIsSubmit != null && dtIsSubmit.Rows.Count > 0)
                    {
                        // A negative value means the interval has not elapsed. The method returns
                        // without building the log or calling the endpoint, and the bill status is
                        // left unchanged.
                        if (PublicFuction.CNullToInt(dtIsSubmit.Rows[0][0]) < 0)
                        {
                            oResult.SuccessCode = "0";
                            oResult.Message = "存在推送中的数据，请稍后重试!";
                            return oResult;
                        }
                    }
                }

                // The add payload is serialized only after the interval check, so a throttled call
                // produces no log row.
                AssetAddData addData = new AssetAddData();
                addData.data = AssetAdd;

                //插入日志表
                Model.SH_NCSyncLog entity = new Model.SH_NCSyncLog();
                entity.BillID = OutBillID;
                entity.BillNo = PublicFuction.CNullToStr(dt.Rows[0]["BillNo"]);
                // BillNo and PushBillNo both take the bill number. PushBillNo is later written as
                // PushNCBillNo and passed to SubmitReturnToNC.
                entity.PushBillNo = PublicFuction.CNullToStr(dt.Rows[0]["BillNo"]);
                entity.StoreHouseID = PublicFuction.CNullToInt64(dt.Rows[0]["StoreHouseID"]);
                entity.BillType = (int)Enums.NCBillType.物资出库单;
                entity.BillTypeName = Enum.GetName(typeof(Enums.NCBillType), Enums.NCBillType.物资出库单);
                // The endpoint URL is read from a system parameter at each call. The return path
                // reads a different key of the same parameter group.
                entity.URL = PublicFuction.CNullToStr(new BelleRia.Ado.SystemParamValue().getParamValue("30502007", "9"));
                entity.XMLData = JsonConvert.SerializeObject(addData);
                entity.IsAutoSyncNc = PublicFuction.CNullToInt(dt.Rows[0]["IsAutoSyncNc"]);
                // SubmitToNC replaces oResult completely. The entity is sent both as separate
                // arguments and as the entity itself, which it also fills with the reply and logs.
                oResult = SubmitToNC(entity.XMLData, entity.URL, entity);
            }
            else
            {
                // This branch makes no database write and creates no log row.
                oResult.SuccessCode = "0";
                oResult.Message = "没有需要推送NC的资产信息";
            }
            return oResult;
        }

        /// <summary>
        /// 退货单退回
        /// </summary>
        public Model.NCOutput ReturnBillSubmit(long ReturnBillID, bool isAutoSubmit = false)
        {
            // SuccessCode starts at "0" for the empty and throttled exits, the same as in
            // OutBillSubmit.
            Model.NCOutput oResult = new Model.NCOutput();
            oResult.SuccessCode = "0";

            //1.获取DataSet
            string sql = @"SELECT b.ReturnBillNo,b.ReturnDate,sh.FinanceCompany,sh.IsAutoSyncNc,d.StoreHouseID,
                                c.AssetCode,sp1.ParamValueName AS ReduceTypeName
                                FROM SH_Material_Returned_Detail a WITH(NOLOCK)
                                INNER JOIN SH_Material_Returned b ON a.ReturnedID =b.ID
                                INNER JOIN System_ParamValue sp1 WITH(NOLOCK) ON a.ReduceType = sp1.ParamValue AND sp1.ParamTypeID='3050202015'
                                INNER JOIN SH_StoreHouseBillDetail c WITH(NOLOCK) ON a.StoreHouseBillDetailID = c.ID
                                INNER JOIN SH_StoreHouseBill d WITH(NOLOCK) ON c.StoreHouseBillID = d.ID
                                INNER JOIN SH_StoreHouse sh WITH(NOLOCK) ON d.StoreHouseID = sh.ID
                            WHERE a.Amount > 0 AND a.ReturnedID=" + ReturnBillID + " AND c.MaterialCategory IN (4,5)";
            DataTable dt = new DataTable();
            // Only return lines with a positive Amount whose linked outbound detail has category 4
            // or 5 are selected. The inner join on ReduceType drops lines without a matching
            // parameter value.
            DataSource.Query(sql, null, dt);

            AssetDel AssetDel = new AssetDel();
            AssetDel.head = new AssetDelHead();
            AssetDel.body = new List<AssetDelBody>();

            // With no rows, nothing is sent and nothing is logged, and the method returns the "no
            // asset data" message.
            if (dt != null && dt.Rows.Count > 0)
            {
                AssetDel.head.sysbno = PublicFuction.CNullToStr(dt.Rows[0]["ReturnBillNo"]);
                AssetDel.head.corp = PublicFuction.CNullToStr(dt.Rows[0]["FinanceCompany"]);

                AssetDel.head.scrappedDate = PublicFuction.CNullToDateString(dt.Rows[0]["ReturnDate"]);
                AssetDel.head.scrappedType = "";
                // barcode repeats the return bill number already placed in sysbno.
                AssetDel.head.barcode = PublicFuction.CNullToStr(dt.Rows[0]["ReturnBillNo"]);

                foreach (DataRow dr in dt.Rows)
                {
                    AssetDelBody assetDelBody = new AssetDelBody();
                    assetDelBody.assetcode = PublicFuction.CNullToStr(dr["AssetCode"]);
                    assetDelBody.scrappedType = PublicFuction.CNullToStr(dr["ReduceTypeName"]);
                    // corp is taken from the first row on purpose for every body entry, so all
                    // entries share the first line's finance company.
                    assetDelBody.corp = PublicFuction.CNullToStr(dt.Rows[0]["FinanceCompany"]);
                    AssetDel.body.Add(assetDelBody);
                }

                // Same interval logic as OutBillSubmit, applied to SH_Material_Returned. Its
                // NCSyncTime is stamped when the check passes.
                if (!isAutoSubmit)
                {
                    //推送时间限制
                    int NCSyncMaxMinute = PublicFuction.CNullToInt(new BelleRia.Ado.SystemParamValue().getParamValue("30502020", "36")) > 1 ? PublicFuction.CNullToInt(new BelleRia.Ado.SystemParamValue().getParamValue("30502020", "36")) : 1;
                    string IsSubmitSql = @"IF EXISTS (SELECT 1 FROM SH_Material_Returned WHERE DATEADD(SECOND," + NCSyncMaxMinute + ",ISNULL(NCSyncTime,GETDATE()-1)) > GETDATE() AND ID IN (" + ReturnBillID + @"))
                                BEGIN
                                    SELECT - 1
                                END
                                ELSE
                                BEGIN
                                    UPDATE SH_Material_Returned SET NCSyncTime = GETDATE() WHERE ID IN (" + ReturnBillID + @")
                                    SELECT 1
                                END";
                    DataTable dtIsSubmit = new DataTable();
                    DataSource.Query(IsSubmitSql, null, dtIsSubmit);
                    if (dtIsSubmit != null && dtIsSubmit.Rows.Count > 0)
                    {
                        // A negative value means a push for this return bill started within the
                        // interval. The method returns before the log entity is built.
                        if (PublicFuction.CNullToInt(dtIsSubmit.Rows[0][0]) < 0)
                        {
                            oResult.SuccessCode = "0";
                            oResult.Message = "存在推送中的数据，请稍后重试!";
                            return oResult;
                        }
                    }
                }

                AssetDelData delData = new AssetDelData();
                delData.data = AssetDel;

                //插入日志表
                Model.SH_NCSyncLog entity = new Model.SH_NCSyncLog();
                entity.BillID = ReturnBillID;
                entity.BillNo = PublicFuction.CNullToStr(dt.Rows[0]["ReturnBillNo"]);
                entity.PushBillNo = PublicFuction.CNullToStr(dt.Rows[0]["ReturnBillNo"]);
                entity.StoreHouseID = PublicFuction.CNullToInt64(dt.Rows[0]["StoreHouseID"]);
                entity.BillType = (int)Enums.NCBillType.物资退库单;
                entity.BillTypeName = Enum.GetName(typeof(Enums.NCBillType), Enums.NCBillType.物资退库单);
                // The return endpoint URL comes from a different key of the same parameter group
                // used by the outbound path.
                entity.URL = PublicFuction.CNullToStr(new BelleRia.Ado.SystemParamValue().getParamValue("30502007", "10"));
                entity.XMLData = JsonConvert.SerializeObject(delData);
                entity.IsAutoSyncNc = PublicFuction.CNullToInt(dt.Rows[0]["IsAutoSyncNc"]);
                // BillType is 物资退库单, which routes the status updates in SubmitToNC to
                // SH_Material_Returned and its detail table.
                oResult = SubmitToNC(entity.XMLData, entity.URL, entity);
            }
            else
            {
                oResult.SuccessCode = "0";
                oResult.Message = "没有需要推送NC的资产信息";
            }
            return oResult;
        }

        #region 公共方法
        /// <summary>
        /// 推送NC
        /// </summary>
        /// <param name="XmlData"></param>
        /// <param name="PostUrl"></param>
        /// <param name="e"></param>
        /// <returns></returns>
        private Model.NCOutput SubmitToNC(string XmlData, string PostUrl, Model.SH_NCSyncLog e)
        {
            // Every path, including an exception, ends by logging through InsertLog, which also
            // writes the bill's final NCSyncStatus.
            Model.NCOutput o = new Model.NCOutput();
            try
            {
                // This has to run before the send. It saves the current status into
                // OldNCSyncStatus and sets status 7, and UpdateData restores the saved value when
                // the push fails. An exception here is caught below and logged as a failure.
                UpdateNCSyncStatusUpdating(e);

                // The payload string is posted as JSON and the raw reply text is returned. The
                // last argument is the timeout the helper uses.
                string result = WebServiceSoap.SoapWebServiceApplicationJson(PostUrl, XmlData, 300000);
                // A reply with 超时 past its first character is treated as a timeout without
                // parsing. ErrCode TimeOut later leads UpdateData to set status 8, which
                // batchSubmit selects again.
                if (result.IndexOf("超时") > 0)
                {
                    o.SuccessCode = "0";
                    o.ErrCode = "TimeOut";
                    o.Message = result;
                }
                else
                {
                    // Any other reply is parsed as NCReturnReturnMsgE. A reply that is not valid
                    // JSON throws and goes to the catch block.
                    NCReturnReturnMsgE entity = JsonConvert.DeserializeObject<NCReturnReturnMsgE>(result);
                    o.SuccessCode = entity.success;
                    o.ErrCode = entity.errcode;
                    o.Message = entity.message;
                }
                //插入日志
                e.IsSuccess = PublicFuction.CNullToInt(o.SuccessCode);
                e.ReturnData = result;
                e.ReturnMessage = o.Message;
                e.ReturnErrorCode = o.ErrCode;
                // When IndexOf finds 已存在 at a position above zero, the push is logged as a success
                // whatever the success flag was, so the bill is marked as synced.
                if (o.Message.IndexOf("已存在") > 0)
                {
                    e.IsSuccess = 1;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the status update, the request or the parsing gives
                // SuccessCode "0". An exception message with 超时 past its first character is also
                // tagged TimeOut, so the bill gets status 8 instead of its restored old status.
                o.SuccessCode = "0";
                o.Message = "流程数据推送失败:" + ex.Message;
                if (ex.Message.IndexOf("超时") > 0)
                {
                    o.ErrCode = "TimeOut";
                    e.ReturnErrorCode = "TimeOut";
                }
                // ReturnMessage is not set on this path; the exception text is logged in
                // ReturnData instead.
                e.IsSuccess = 0;
                e.ReturnData = ex.Message;
            }
            // The follow-up call runs only for pushes logged as successful, including those
            // accepted through the 已存在 rule.
            if (e.IsSuccess == 1)
            {
                StoreHouseNCSync storeHouseNCSync = new StoreHouseNCSync();
                // SubmitReturnToNC is given the pushed bill number. A negative Code counts as a
                // failure of this follow-up step only.
                ReturnCode Code = storeHouseNCSync.SubmitReturnToNC(e.PushBillNo);
                if (Code.Code < 0)
                {
                    // Only the returned NCOutput changes to 901. e.IsSuccess stays 1, so the bill
                    // is still logged and marked as synced.
                    o.SuccessCode = "901";
                    o.Message = "单据同步成功，退回信息同步失败！失败原因：" + Code.Summary;
                }
            }
            // Logging comes last so that the reply, the IsSuccess override and the TimeOut tag are
            // all on the entity when the bill status is derived from it.
            InsertLog(e);
            return o;
        }

        /// <summary>
        /// 写日志
        /// </summary>
        private static void InsertLog(Model.SH_NCSyncLog e)
        {
            // All values are passed as parameters. CreateTime is sent as text, so its format
            // depends on the current culture of DateTime.ToString.
            string sql = @"INSERT INTO SH_NCSyncLog(BillID,BillDetailIDs,StoreHouseID,BillNo, PushBillNo, BillType, URL, XMLData, ReturnData, IsSuccess, ReturnMessage, ReturnErrorCode, CreateUserID, CreateTime)
                                VALUES (@BillID,@BillDetailIDs, @StoreHouseID, @BillNo, @PushBillNo, @BillType, @URL, @XMLData, @ReturnData, @IsSuccess, @ReturnMessage, @ReturnErrorCode, @CreateUserID, @CreateTime) ";
            ParameterList parameter = new ParameterList();
            parameter.addParameter("@BillID", SqlDbType.BigInt, 8, e.BillID);
            parameter.addParameter("@BillDetailIDs", SqlDbType.VarChar, 0, e.BillDetailIDs);
            parameter.addParameter("@StoreHouseID", SqlDbType.BigInt, 8, e.StoreHouseID);
            // The BillNo column receives an empty string, while the bill number is stored in
            // PushBillNo.
            parameter.addParameter("@BillNo", SqlDbType.VarChar, 50, "");
            parameter.addParameter("@PushBillNo", SqlDbType.VarChar, 50, e.PushBillNo);
            // The BillType column stores the enum name, not its integer value.
            parameter.addParameter("@BillType", SqlDbType.VarChar, 50, e.BillTypeName);
            parameter.addParameter("@URL", SqlDbType.VarChar, 500, e.URL);
            parameter.addParameter("@XMLData", SqlDbType.NText, 0, e.XMLData);
            parameter.addParameter("@ReturnData", SqlDbType.VarChar, 0, e.ReturnData);
            parameter.addParameter("@IsSuccess", SqlDbType.Int, 2, e.IsSuccess);
            parameter.addParameter("@ReturnMessage", SqlDbType.VarChar, 0, e.ReturnMessage);
            parameter.addParameter("@ReturnErrorCode", SqlDbType.VarChar, 0, e.ReturnErrorCode);
            // A CreateUserID of 0 is written as 1. These methods never set CreateUserID, so batch
            // and manual pushes are both logged under that id unless the model has a different
            // default.
            parameter.addParameter("@CreateUserID", SqlDbType.BigInt, 8, e.CreateUserID == 0 ? 1 : e.CreateUserID);
            parameter.addParameter("@CreateTime", SqlDbType.VarChar, 50, DateTime.Now.ToString());
            DataSource.Execute(sql, parameter);

            // The bill status is changed only after the log row is inserted. An exception from the
            // insert leaves the bill at status 7.
            UpdateData(e);
        }

        /// <summary>
        /// 更新推送状态
        /// </summary>
        private static void UpdateData(Model.SH_NCSyncLog e)
        {
            string sql = string.Empty;
            // Return bills update SH_Material_Returned. Every other bill type updates
            // SH_StoreHouseBill, and both sides have the same four branches in the same order.
            if ((int)Enums.NCBillType.物资退库单 == e.BillType)
            {
                sql = " ";
                // The order of the branches matters. A timeout wins over IsSuccess, so a timed-out
                // push gets status 8 even though IsSuccess is 0.
                if (e.ReturnErrorCode == "TimeOut")
                {
                    sql = sql + " UPDATE a SET a.NCSyncStatus=8 FROM SH_Material_Returned a  WHERE a.ID IN (" + e.BillID + ")";
                }
                else if (e.IsSuccess == 0)
                {
                    // A failed push restores the status saved by UpdateNCSyncStatusUpdating. If
                    // the saved status was 0, 6 or 8, the bill stays eligible for batchSubmit.
                    sql = sql + " UPDATE a SET a.NCSyncStatus=a.OldNCSyncStatus FROM SH_Material_Returned a WHERE a.ID IN (" + e.BillID + ")";
                }
                else if (e.IsAutoSyncNc == (int)Enums.IsAutoSyncNc.自动同步 || e.IsAutoSyncNc == (int)Enums.IsAutoSyncNc.同步后自动取NC单据编号)
                {
                    // For store houses set to 自动同步 or 同步后自动取NC单据编号, the detail rows get status 1.
                    // The header gets status 3, FSUploadStatus 2 and the pushed bill number.
                    sql = sql + " UPDATE SH_Material_Returned_Detail SET NCSyncStatus=1 WHERE ReturnedID IN (" + e.BillID + ") \r\n";
                    sql = sql + " UPDATE a SET a.NCSyncStatus=3,a.FSUploadStatus=2,a.PushNCBillNo=@PushNCBillNo FROM SH_Material_Returned a  WHERE a.ID IN (" + e.BillID + ")";
                }
                else
                {
                    // Success for any other IsAutoSyncNc value sets the header to status 4 instead
                    // of 3 and leaves FSUploadStatus unchanged.
                    sql = sql + " UPDATE SH_Material_Returned_Detail SET NCSyncStatus=1 WHERE ReturnedID IN (" + e.BillID + ") \r\n";
                    sql = sql + " UPDATE a SET a.NCSyncStatus=4,a.PushNCBillNo=@PushNCBillNo FROM SH_Material_Returned a  WHERE a.ID IN (" + e.BillID + ")";
                }
            }
            else
            {
                sql = " ";
                if (e.ReturnErrorCode == "TimeOut")
                {
                    // Same four branches as above, applied to SH_StoreHouseBill and
                    // SH_StoreHouseBillDetail.
                    sql = sql + " UPDATE a SET a.NCSyncStatus=8 FROM SH_StoreHouseBill a WHERE a.ID IN (" + e.BillID + ")";
                }
                else if (e.IsSuccess == 0)
                {
                    // Restores the outbound bill's status saved before the send.
                    sql = sql + " UPDATE a SET a.NCSyncStatus=a.OldNCSyncStatus FROM SH_StoreHouseBill a WHERE a.ID IN (" + e.BillID + ")";
                }
                else if (e.IsAutoSyncNc == (int)Enums.IsAutoSyncNc.自动同步 || e.IsAutoSyncNc == (int)Enums.IsAutoSyncNc.同步后自动取NC单据编号)
                {
                    // Marks every detail row of the bill with status 1, including rows outside
                    // categories 4 and 5.
                    sql = sql + " UPDATE SH_StoreHouseBillDetail SET NCSyncStatus=1 WHERE StoreHouseBillID IN (" + e.BillID + ") \r\n";
                    sql = sql + " UPDATE a SET a.NCSyncStatus=3,a.FSUploadStatus=2,a.PushNCBillNo=@PushNCBillNo FROM SH_StoreHouseBill a WHERE a.ID IN (" + e.BillID + ")";
                }
                else
                {
                    sql = sql + " UPDATE SH_StoreHouseBillDetail SET NCSyncStatus=1 WHERE StoreHouseBillID IN (" + e.BillID + ") \r\n";
                    sql = sql + " UPDATE a SET a.NCSyncStatus=4,a.PushNCBillNo=@PushNCBillNo FROM SH_StoreHouseBill a WHERE a.ID IN (" + e.BillID + ")";
                }
            }
            ParameterList parameter = new ParameterList();
            // @PushNCBillNo is always added, even for the timeout and failure statements that do
            // not use it.
            parameter.addParameter("@PushNCBillNo", SqlDbType.VarChar, 200, e.PushBillNo);
            DataSource.Execute(sql, parameter);
        }

        /// <summary>
        /// 更新同步中
        /// </summary>
        private static void UpdateNCSyncStatusUpdating(Model.SH_NCSyncLog e)
        {
            // Each bill id is handled on its own. The ID IN list always holds the single BillID
            // from the log entity.
            string sql = string.Empty;
            if ((int)Enums.NCBillType.物资退库单 == e.BillType)
            {
                // Copying NCSyncStatus into OldNCSyncStatus in the same statement lets UpdateData
                // put back the pre-push value on failure. A second call before UpdateData would
                // overwrite the saved value with 7.
                sql = @" UPDATE a SET a.OldNCSyncStatus=a.NCSyncStatus,a.NCSyncStatus=7 FROM SH_Material_Returned a  WHERE a.ID IN (" + e.BillID + ")";
            }
            else
            {
                sql = @" UPDATE a SET a.OldNCSyncStatus=a.NCSyncStatus,a.NCSyncStatus=7 FROM SH_StoreHouseBill a WHERE a.ID IN (" + e.BillID + ")";
            }
            // The parameter list is empty because the id is already part of the SQL text.
            ParameterList parameter = new ParameterList();
            DataSource.Execute(sql, parameter);
        }
        #endregion
    }
}
