/*
 * Updates an existing store-house bill and fully replaces its detail rows, returning a status
 * code. The numeric arguments are first normalised, then system parameters decide whether
 * month-closing gates apply and whether the bill is unchecked before editing and checked again
 * afterwards. An optimistic concurrency query compares the stored UpdateDate with OldUpdateDate
 * before anything is written. The header UPDATE, the detail DELETE and one INSERT per detail row
 * are concatenated into a single T-SQL batch and run inside one transaction. Negative results mark
 * a refusal; otherwise the Code from the batch execution is returned.
 */
using BelleRia.Base;
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using BelleRia;
using BelleRia.Ado;

namespace WyglClass.StoreHouse
{
    public partial class StoreHouseBill : BelleRia.BusinessBase
    {
        #region  更新   
        public int update(string ID, string BillNo, string InOutOpDate, string BalanceDate, string InvoiceDate, string sBillType, string Flag, string StoreHouseID, string PurveyID, string PurveyCompanyName,
            string IsEstimated, string InOutUserID, string UpdateUserID, string UpdateDate, string Remark, string[] BillDetails, string InvoiceNo, string ManuBillNo, int BillSource, string IsProductDate, string RelateDepartmentID, string BuyBillNo, string OldUpdateDate)
        {
            // Each numeric argument is reparsed in invariant culture, so "1,234.50" becomes
            // "1234.50" and can be concatenated unquoted into SQL; a null or non-numeric value
            // throws FormatException before any database work.
            ID = SqlInvariantNumber(ID);
            Flag = SqlInvariantNumber(Flag);
            StoreHouseID = SqlInvariantNumber(StoreHouseID);
            PurveyID = SqlInvariantNumber(PurveyID);
            IsEstimated = SqlInvariantNumber(IsEstimated);
            InOutUserID = SqlInvariantNumber(InOutUserID);
            UpdateUserID = SqlInvariantNumber(UpdateUserID);
            #region 月度结账判断
            // Only the value "1" turns on the two month-closing gates below; any other value skips
            // them.
            string IsOpenMonthClosing = new BelleRia.Ado.SystemParamValue().getParamValue("30502020", "4");

            if (IsOpenMonthClosing == "1")
            {
                //如果操作日期在本月已结账期间，则禁止操作
                if (MonthClosing.IsThisMonthClosing(InOutOpDate, StoreHouseID, "0"))
                {

                    // Returned before the bill is unchecked or touched, so a refusal here leaves
                    // the database unchanged.
                    return -1;

                }
                else
                {

                    //如果操作日在上月本间未结账，则禁止操作
                    if (!MonthClosing.IsLastMonthClosing(InOutOpDate, StoreHouseID, "0"))
                    {
                        return -2;
                    }
                }
            }
            #endregion

            #region 自动审核入库单
            // Read once and reused: "0" means the bill is unchecked before editing and re-checked
            // on every later exit path, including -3 and -101.
            string stringParam_Check = new BelleRia.Ado.SystemParamValue().getParamValue("30502010", "1");
            int x;
            if (stringParam_Check == "0")
            {
                // A negative result from unchecking is returned as is, and nothing else runs.
                x = new StoreHouseBill().InBillUnCheck(ID, SystemUsers.UserID.ToString());
                if (x < 0) { return x; }
            }
            #endregion

            #region 物资修改单价后记录操作日志
            // When this is "1", each detail row also gets SQL that updates the material's RefPrice
            // and writes an operation log entry.
            string stringIs = new BelleRia.Ado.SystemParamValue().getParamValue("3050201510", "1");

            #endregion

            #region 根据单据日期月份初始化月度结账表
            // The year and month come from the operation date in four-digit and two-digit form, so
            // a date in March gives Month "03".
            string Year = DateTime.Parse(InOutOpDate).ToString("yyyy");
            string Month = DateTime.Parse(InOutOpDate).ToString("MM");
            new MonthClosing().DoPreMonthClosing(Year, Month, UpdateUserID, StoreHouseID);
            #endregion

            DataTable dt = new DataTable();
            // Exactly one row must match: same ID, stored UpdateDate rendered in style 20
            // (yyyy-mm-dd hh:mi:ss) equal to OldUpdateDate as text, not checked, and
            // TaskCheckStatus not 1. OldUpdateDate therefore has to arrive in that exact text
            // form.
            string filterGroup = "SELECT COUNT(0) FROM SH_StoreHouseBill WHERE ID=" + ID + " AND CONVERT(varchar(100),UpdateDate,20)=CONVERT(varchar(100),'" + EscapeSqlText(OldUpdateDate) + "',20) AND IsCheck=0 And ISNULL(TaskCheckStatus,0) <> 1";
            BelleRia.DataSource.Query(filterGroup, null, dt);
            // A count other than 1 means the bill has been changed since it was read, is missing
            // or is locked; it is re-checked if it was unchecked above, and -3 is returned.
            if (dt != null && BelleRia.Base.PublicFuction.CNullToInt(dt.Rows[0][0]) != 1)
            {
                if (stringParam_Check == "0")
                {
                    new StoreHouseBill().InBillCheck(ID, SystemUsers.UserID.ToString(), SystemUsers.UserID.ToString());
                }
                return -3;
            }
            // NCSyncStatus 5 is moved to 6 and any other value is kept, BuyBillID is reset to 0,
            // and the normalised numeric arguments go in unquoted while text goes through
            // EscapeSqlText.
            string sql = "UPDATE SH_StoreHouseBill SET NCSyncStatus=CASE WHEN NCSyncStatus=5 THEN 6 ELSE NCSyncStatus END,BillNo='" + EscapeSqlText(BillNo) + "',BuyBillID=0,BusinessFlag=" + Flag + ",StoreHouseID=" + StoreHouseID + ",InOutOpdate='" + EscapeSqlText(InOutOpDate) + "',";
            // A null or empty date writes NULL rather than an empty string.
            if (!string.IsNullOrEmpty(BalanceDate)) sql += "BalanceDate='" + EscapeSqlText(BalanceDate) + "',"; else sql += " BalanceDate=null,";
            if (!string.IsNullOrEmpty(InvoiceDate)) sql += "InvoiceDate='" + EscapeSqlText(InvoiceDate) + "',"; else sql += " InvoiceDate=null,";
            // Ends with a line break so that the detail statements can be appended to the same
            // batch.
            sql += " BillType='" + EscapeSqlText(sBillType) + "',InOutUserID=" + InOutUserID + ",PurveyID=" + PurveyID + ",PurveyCompanyName='" + EscapeSqlText(PurveyCompanyName) + "',UpdateUserID=" + UpdateUserID + ",UpdateDate='" + EscapeSqlText(UpdateDate) + "',Remark='" + EscapeSqlText(Remark) + "',InvoiceNo='" + EscapeSqlText(InvoiceNo) + "',IsEstimated=" + IsEstimated + ",ManuBillNo='" + EscapeSqlText(ManuBillNo) + "',BillSource='" + BillSource + "',RelateDepartmentID='" + EscapeSqlText(RelateDepartmentID) + "',BuyBillNo='" + EscapeSqlText(BuyBillNo) + "'  WHERE ID=" + ID + " " + "\r\n";
            // These variables are declared once for the whole batch and reused by every detail
            // row.
            string sqlDetail = "declare @MaterialID bigint " + "\r\n";
            sqlDetail += "declare @BillID bigint " + "\r\n";
            sqlDetail += "declare @RefPrice money  " + "\r\n";
            sqlDetail += "declare @count int " + "\r\n";
            sqlDetail += "declare @MaterialCategory int " + "\r\n";
            // Every existing detail row is deleted and the list is rebuilt from BillDetails, so an
            // empty or null list leaves the bill without details.
            sqlDetail += " DELETE FROM Sh_StoreHouseBillDetail WHERE StoreHouseBillID=" + ID + "";

            if (BillDetails != null)
            {
                // The counter becomes OrderID, numbering the rows from 1 in array order.
                int i = 0;
                // Builds a quoted IN list such as 'A','B', from which the trailing comma is
                // removed before the asset check.
                string pushLogMaterialCode = "";
                foreach (string tRowText in BillDetails)
                {
                    i++;
                    //采购入库物资明细
                    string nBuyBillDetailID = tRowText.Split('∴').First(p => p.StartsWith("BuyBillDetailID⊙")).Split("⊙".ToCharArray())[1]; //采购单明细ID
                    string nMaterialCode = tRowText.Split('∴').First(p => p.StartsWith("MaterialCode⊙")).Split("⊙".ToCharArray())[1];//物资编码
                    pushLogMaterialCode = pushLogMaterialCode + "'" + EscapeSqlText(nMaterialCode) + "',";
                    string sBillNo = BillNo;
                    // Price, quantity and amount fields pass through SqlInvariantNumber, so an
                    // empty value throws FormatException.
                    string sPrice = SqlInvariantNumber(tRowText.Split('∴').First(p => p.StartsWith("Price⊙")).Split("⊙".ToCharArray())[1]);//单价
                    string sMount = SqlInvariantNumber(tRowText.Split('∴').First(p => p.StartsWith("Mount⊙")).Split("⊙".ToCharArray())[1]);//数量
                    string sTotalPrice = SqlInvariantNumber(tRowText.Split('∴').First(p => p.StartsWith("TotalPrice⊙")).Split("⊙".ToCharArray())[1]);//金额
                    string sNoTaxPrice = SqlInvariantNumber(tRowText.Split('∴').First(p => p.StartsWith("NoTaxPrice⊙")).Split("⊙".ToCharArray())[1]);//未税单价
                    string sNoTaxAmount = SqlInvariantNumber(tRowText.Split('∴').First(p => p.StartsWith("NoTaxAmount⊙")).Split("⊙".ToCharArray())[1]);//未税金额
                    // The tax rate is kept as text and written quoted.
                    string sTaxRate = tRowText.Split('∴').First(p => p.StartsWith("TaxRate⊙")).Split("⊙".ToCharArray())[1];//税率
                    string sApplication = tRowText.Split('∴').First(p => p.StartsWith("Application⊙")).Split("⊙".ToCharArray())[1];//规格型号
                    string sRemark = tRowText.Split('∴').First(p => p.StartsWith("Remark⊙")).Split("⊙".ToCharArray())[1];//备注
                    string sBrand = tRowText.Split('∴').First(p => p.StartsWith("Brand⊙")).Split("⊙".ToCharArray())[1];//品牌
                    string spurveyCompanyName = tRowText.Split('∴').First(p => p.StartsWith("PurveyCompany⊙")).Split("⊙".ToCharArray())[1];//供应商
                    string spurveyPhone = tRowText.Split('∴').First(p => p.StartsWith("Phone⊙")).Split("⊙".ToCharArray())[1];//供应商电话
                    string sproductDate = tRowText.Split('∴').First(p => p.StartsWith("ProductDate⊙")).Split("⊙".ToCharArray())[1];//批次
                    string svalidDateDate = tRowText.Split('∴').First(p => p.StartsWith("ValidDate⊙")).Split("⊙".ToCharArray())[1];//有效日期
                    string sactualUnit = tRowText.Split('∴').First(p => p.StartsWith("ActualUnit⊙")).Split("⊙".ToCharArray())[1];//单位
                    // The actual amount and price fields go through CNullToDec instead of
                    // SqlInvariantNumber.
                    string nactualAmount = PublicFuction.CNullToDec(tRowText.Split('∴').First(p => p.StartsWith("ActualMount⊙")).Split("⊙".ToCharArray())[1]).ToString();//数量
                    string mactualPrice = PublicFuction.CNullToDec(tRowText.Split('∴').First(p => p.StartsWith("ActualPrice⊙")).Split("⊙".ToCharArray())[1]).ToString();//价格
                    string noactualTaxPrice = PublicFuction.CNullToDec(tRowText.Split('∴').First(p => p.StartsWith("ActualNoTaxPrice⊙")).Split("⊙".ToCharArray())[1]).ToString();
                    string lstrUsage = tRowText.Split('∴').First(p => p.StartsWith("Usage⊙")).Split("⊙".ToCharArray())[1];
                    string LstrUseDepartment = tRowText.Split('∴').First(p => p.StartsWith("UseDepartment⊙")).Split("⊙".ToCharArray())[1];
                    // A positive category from the row overrides the material's own category; zero
                    // or less takes MaterialCategory from Sh_Material.
                    int lintMaterialCategory = PublicFuction.CNullToInt(tRowText.Split('∴').First(p => p.StartsWith("MaterialCategory⊙")).Split("⊙".ToCharArray())[1]);
                    if (lintMaterialCategory > 0)
                    {
                        sqlDetail = sqlDetail + "SELECT @MaterialID=ID,@MaterialCategory=" + lintMaterialCategory + " FROM Sh_Material   with (nolock) WHERE MaterialCode='" + EscapeSqlText(nMaterialCode) + "'";
                    }
                    else
                    {
                        sqlDetail = sqlDetail + "SELECT @MaterialID=ID,@MaterialCategory=MaterialCategory FROM Sh_Material   with (nolock) WHERE MaterialCode='" + EscapeSqlText(nMaterialCode) + "'";
                    }
                    // The bill is looked up by the new BillNo, which works because the header
                    // UPDATE precedes this in the same batch. The bill number is also stored as
                    // BatchNo.
                    sqlDetail = sqlDetail + "  SELECT @BillID=ID FROM SH_StoreHouseBill   with (nolock) where BillNo='" + EscapeSqlText(BillNo) + "' INSERT INTO Sh_StoreHouseBillDetail(StoreHouseBillID,OrderID,MaterialID,BatchNo,Price,Amount,Balance,NoTaxPrice,NoTaxAmount,TaxRate,Application,UpdateUserID,Remark,Purvey,PurveyPhone,ProductDate,ValidDate,PurveyID,ActualUnit,ActualAmount,ActualPrice,ActualNoTaxPrice,MaterialCategory,Usage,UseDepartment)Values(@BillID," + i + ",@MaterialID,'" + EscapeSqlText(sBillNo) + "'," + sPrice + "," + sMount + "," + sTotalPrice + "," + sNoTaxPrice + "," + sNoTaxAmount + ",'" + EscapeSqlText(sTaxRate) + "','" + EscapeSqlText(sApplication) + "'," + UpdateUserID + ",'" + EscapeSqlText(sRemark) + "','" + EscapeSqlText(sBrand) + "','" + EscapeSqlText(spurveyPhone) + "','" + EscapeSqlText(sproductDate) + "','" + EscapeSqlText(svalidDateDate) + "','" + EscapeSqlText(spurveyCompanyName) + "','" + EscapeSqlText(sactualUnit) + "'," + nactualAmount + "," + mactualPrice + "," + noactualTaxPrice + ",@MaterialCategory,'" + EscapeSqlText(lstrUsage) + "','" + EscapeSqlText(LstrUseDepartment) + "') ";

                    //修改物资单价时记录修改价格
                    if (stringIs == "1")
                    {
                        // The old RefPrice is captured before the update, and the update runs only
                        // when the stored price (NULL treated as 0) differs. The log IF compares
                        // @RefPrice directly, so a NULL old price writes no log row.
                        sqlDetail = sqlDetail + " select @RefPrice = RefPrice from Sh_Material WHERE MaterialCode='" + EscapeSqlText(nMaterialCode) + "' ";
                        sqlDetail = sqlDetail + " Update Sh_Material set RefPrice=" + sPrice + " WHERE MaterialCode='" + EscapeSqlText(nMaterialCode) + "' And isnull(RefPrice,0)<>" + sPrice + "";
                        sqlDetail = sqlDetail + " IF (@RefPrice<>" + sPrice + ") BEGIN ";
                        // The log text includes the user's name from SYSTEM_USERS and the client
                        // IP from the current HTTP request.
                        sqlDetail = sqlDetail + " INSERT INTO System_OperationLog(UserID,Summary,OperatorDate,IP,TypeID) SELECT " + SystemUsers.UserID.ToString() + ",'员工['+A.UserName+']修改物资编号[" + EscapeSqlText(nMaterialCode) + "]的单价，从['+CONVERT(VARCHAR(50),@RefPrice)+']修改为[" + sPrice + "]',getdate(),'" + EscapeSqlText(System.Web.HttpContext.Current.Request.UserHostAddress) + "',null FROM SYSTEM_USERS A WHERE USERID =" + SystemUsers.UserID.ToString() + "  ";
                        sqlDetail = sqlDetail + " END ";
                    }
                }

                // Only the value "1" enables the check that a bill must not mix asset and
                // non-asset materials.
                if ((PublicFuction.CNullToStr(new BelleRia.Ado.SystemParamValue().getParamValue("30502020", "30"))) == "1")
                {
                    pushLogMaterialCode = pushLogMaterialCode.Substring(0, pushLogMaterialCode.Length - 1);
                    // Returns one distinct IsAssets value per kind, where 1 means the material's
                    // category is in the comma-separated list of parameter 11. For example, an
                    // asset code together with a non-asset code gives the rows 1 and 0.
                    string lsqldata = "DECLARE @strAssets VARCHAR(50)\r\n                                    SELECT @strAssets = ParamValue FROM System_ParamValue WHERE ParamTypeID = '30502020' AND ParamValueID = '11'\r\n                                    SELECT DISTINCT CASE WHEN ff.AssetsCategoryID IS NULL THEN 0 ELSE 1 END AS IsAssets\r\n                                    FROM SH_Material a WITH(NOLOCK)\r\n                                    LEFT JOIN (Select F1 AS AssetsCategoryID From f_splitstr(@strAssets, ',')) ff ON a.MaterialCategory = ff.AssetsCategoryID\r\n                                    WHERE MaterialCode  IN(" + pushLogMaterialCode + ")";
                    DataTable dtresult = new DataTable();
                    BelleRia.DataSource.Query(lsqldata, null, dtresult);
                    // More than one row means both kinds are present; the bill is re-checked if
                    // needed and -101 is returned before any write.
                    if (dtresult != null && dtresult.Rows.Count > 1)
                    {
                        if (stringParam_Check == "0")
                        {
                            new StoreHouseBill().InBillCheck(ID, SystemUsers.UserID.ToString(), SystemUsers.UserID.ToString());
                        }
                        return -101;
                    }
                }
            }
            sql += sqlDetail;

            // XACT_ABORT makes any runtime error roll back the whole batch, so the header update,
            // the delete and the inserts apply together or not at all.
            sql = "SET XACT_ABORT ON \r\nBEGIN TRANSACTION \r\n" + sql + " \r\nCOMMIT TRANSACTION";
            int num = BelleRia.DataSource.Execute(sql, null).Code;
            #region 入库自动审核
            if (stringParam_Check == "0")
            {
                // A failed re-check returns its negative code in place of the execution result.
                x = new StoreHouseBill().InBillCheck(ID, SystemUsers.UserID.ToString(), SystemUsers.UserID.ToString());
                if (x < 0) { return x; }
            }
            #endregion

            return num;
        }

        /// <summary>
        /// Doubles single quotes so that O'Neil becomes O''Neil inside a quoted literal; null stays
        /// null and is concatenated as empty text.
        /// </summary>
        private static string EscapeSqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// The input is parsed with NumberStyles.Number in invariant culture and written back the
        /// same way, so " 12.50 " gives "12.50" and "abc" throws.
        /// </summary>
        private static string SqlInvariantNumber(string value)
        {
            decimal d;
            if (value == null || !decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out d))
            {
                throw new FormatException("Invalid numeric value: " + value);
            }
            return d.ToString(CultureInfo.InvariantCulture);
        }

        #endregion

    }

}
