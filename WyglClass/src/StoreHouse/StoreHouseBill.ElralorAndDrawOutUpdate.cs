/*
 * Updates existing storehouse bills, in three flows: inbound bills, draw bills and outbound bills.
 * Each flow first checks month closing for the operation date and storehouse. When system
 * parameter 30502010/1 is "0", it un-checks the bill before editing and checks it again
 * afterwards. The inbound and draw edits build one T-SQL batch: it rewrites the header, deletes
 * every detail row, re-inserts the details from the caller's strings, and runs inside SET
 * XACT_ABORT ON and an explicit transaction. The outbound edit passes its details as a UNION ALL
 * text to a stored procedure instead. Values spliced into SQL go through SqlString and
 * SqlNumberOrText; negative returns mean the edit was refused.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using BelleRia;
using BelleRia.Base;
using BelleRia.Ado;
using System.Web;

namespace WyglClass.StoreHouse
{
    /// <summary>
    /// 单据管理类
    /// </summary>
    public partial class StoreHouseBill : BelleRia.BusinessBase
    {
        
        /// <summary>
        /// 编辑入库单
        /// </summary>
        /// <param name="ID">单据ID[String]</param>
        /// <param name="BillNo">编号[String]</param>
        /// <param name="sBillType">单据类型[String]</param>
        /// <param name="InOutOpDate">操作日期[String]</param>
        /// <param name="Flag">入库原因[String]</param>
        /// <param name="StoreHouseID">仓库ID[String]</param>
        /// <param name="PurveyID">供应商ID[String]</param>
        /// <param name="PurveyCompanyName">供应商名称[String]</param>
        /// <param name="IsEstimated">是否估价[String]</param>
        /// <param name="InOutUserID">保管人ID[String]</param>
        /// <param name="UpdateUserID">更新用户ID[String]</param>
        /// <param name="UpdateDate">更新时间[String]</param> 
        /// <param name="Remark">备注[String]</param>
        /// <param name="BillDetails">单据明细[String[]]</param>
        /// <returns>1:成功　0:失败</returns>
        public int updateForElralor(string ID, string BillNo, string InOutOpDate, string CloseAccountDate, string BalanceDate, string InvoiceDate, string sBillType, string Flag, string StoreHouseID, string PurveyID, string PurveyCompanyName, string IsEstimated, string InOutUserID, string UpdateUserID, string UpdateDate, string Remark, string[] BillDetails,  string InvoiceNo, string ManuBillNo,int BillSource,string IsProductDate,string RelateDepartmentID,string BuyBillNo,string OldUpdateDate,string SSBFinanceCompany,
            string SSBNCProjectName,
            string SSBNCProjectCode)
        {
            
            //判断当前登自收到日期是否结帐
            if (new BelleRia.Ado.SystemParamValue().getParamValue("30502020", "4") == "1")
            {
                // The closing checks run here only when parameter 30502020/4 is "1". -1 means the
                // month of InOutOpDate is already closed for this storehouse; nothing has been
                // changed yet.
                if (MonthClosing.IsThisMonthClosing(InOutOpDate, StoreHouseID, "0"))
                {
                    return -1;
                }
                // -2 means the previous month is not closed for this storehouse, so no bill dated
                // in this month may be edited.
                if (!MonthClosing.IsLastMonthClosing(InOutOpDate, StoreHouseID, "0"))
                {
                    return -2;
                }
            }



            // sCanInBill is read once and drives every later branch. When it is "0", the bill is
            // un-checked before the edit, and any exit after that point must check it again to
            // restore its state.
            string sCanInBill = new BelleRia.Ado.SystemParamValue().getParamValue("30502010", "1");
            //处理的时候判断如果使用审核的话，先取消审核,如果不基用审核的，不处理
            if (sCanInBill == "0")
            {
                // A negative result from the un-check is passed straight back to the caller; no
                // data has been written at this point.
                int iInBillUnCheck = new 
                    WyglClass.StoreHouse.StoreHouseBill().InBillUnCheck(ID, SystemUsers.UserID.ToString());
                if (iInBillUnCheck < 0) return iInBillUnCheck;
            }

            //获取入库时是否修改物资参考价格参数
            string sChangePrice = new BelleRia.Ado.SystemParamValue().getParamValue("3050201510", "1");
            // DateTime.Parse uses the current culture and throws on text it cannot parse, before
            // any write. The year and month feed the pre-closing call, which runs before the bill
            // changes.
            string sYear = System.DateTime.Parse(InOutOpDate).ToString("yyyy");
            string sMonth = System.DateTime.Parse(InOutOpDate).ToString("MM");

            //调用预结帐方法
            new MonthClosing().DoPreMonthClosing(sYear, sMonth, UpdateUserID, StoreHouseID);
            //待操作日期格式化为yyyy-MM-dd
            InOutOpDate = formartBusinessDate(InOutOpDate);
            // Concurrency guard: the bill must still carry the UpdateDate the caller loaded,
            // compared as style-20 text, so at one-second precision. It must also be unchecked and
            // have a TaskCheckStatus other than 1.
            System.Data.DataTable dtOldStoreHouseBill = new System.Data.DataTable();
            
                string sql = "SELECT COUNT(0) FROM SH_StoreHouseBill WHERE ID=@ID" +
                " AND CONVERT(varchar(100),UpdateDate,20)=CONVERT(varchar(100),@OldUpdateDate,20) AND IsCheck=0 And ISNULL(TaskCheckStatus,0) <> 1";
                BelleRia.Base.ParameterList plOldBill = new BelleRia.Base.ParameterList();
                plOldBill.addParameter("@ID", System.Data.SqlDbType.VarChar, 50, ID ?? "");
                plOldBill.addParameter("@OldUpdateDate", System.Data.SqlDbType.VarChar, 100, OldUpdateDate ?? "");
                BelleRia.DataSource.Query(sql, plOldBill, dtOldStoreHouseBill);
                // The DataTable is created above, so it is never null. COUNT always returns one
                // row, so Rows[0] exists.
                if (dtOldStoreHouseBill != null)
                {
                    // Any count other than 1 means another edit intervened or the bill was checked
                    // or locked meanwhile.
                    if (BelleRia.Base.PublicFuction.CNullToInt(dtOldStoreHouseBill.Rows[0][0]) != 1)
                    {
                        // This restores the check that was undone above, so a rejected edit leaves
                        // the bill checked as before; the caller receives -3.
                        if (sCanInBill == "0")
                            new WyglClass.StoreHouse.StoreHouseBill().InBillCheck(ID, SystemUsers.UserID.ToString(), SystemUsers.UserID.ToString());
                        return -3;
                    }
                }
            
            //编辑单据主体
            string strTemp = "UPDATE SH_StoreHouseBill SET BillNo=" + SqlString(BillNo) + ",BuyBillID=0,BusinessFlag=" + SqlNumberOrText(Flag) +
                                ",StoreHouseID=" + SqlNumberOrText(StoreHouseID) + ",InOutOpdate=" + SqlString(InOutOpDate) + "," 
                            + (string.IsNullOrEmpty(CloseAccountDate) ? " CloseAccountDate=null,"
                            : "CloseAccountDate=" + SqlString(CloseAccountDate) + ",")
                            + (string.IsNullOrEmpty(BalanceDate) ? " BalanceDate=null,"
                            : "BalanceDate=" + SqlString(BalanceDate) + ",")
                            + (string.IsNullOrEmpty(InvoiceDate) ? " InvoiceDate=null,"
                            : "InvoiceDate=" + SqlString(InvoiceDate) + ",")
                + " BillType=" + SqlString(sBillType)
                                + ",InOutUserID=" + SqlNumberOrText(InOutUserID) + ",PurveyID=" + SqlNumberOrText(PurveyID) + ",PurveyCompanyName=" + SqlString(PurveyCompanyName)
                                + ",UpdateUserID=" + SqlNumberOrText(UpdateUserID) + ",UpdateDate=" + SqlString(UpdateDate) + ",Remark=" + SqlString(Remark)
                                + ",InvoiceNo=" + SqlString(InvoiceNo)
                                + ",IsEstimated=" + SqlNumberOrText(IsEstimated) + ",ManuBillNo=" + SqlString(ManuBillNo) + ",BillSource='" + BillSource 
                                + "',RelateDepartmentID=" + SqlString(RelateDepartmentID) + ",BuyBillNo=" + SqlString(BuyBillNo) + ",SSBFinanceCompany=" + SqlString(SSBFinanceCompany) 
                                + ",SSBNCProjectName=" + SqlString(SSBNCProjectName) + ",SSBNCProjectCode=" + SqlString(SSBNCProjectCode)
                                + "  WHERE ID=" + SqlNumberOrText(ID) + " \r\n";
            //清除原单据明细
            string strSQL = "declare @MaterialID bigint \r\n" +
                              "declare @BillID bigint \r\n" + "declare @RefPrice money  \r\n" + "declare @count int \r\n" + "declare @MaterialCategory int \r\n" +
                              " DELETE FROM Sh_StoreHouseBillDetail WHERE StoreHouseBillID=" + SqlNumberOrText(ID);
            // o receives the header UPDATE followed by the detail SQL. In the header, an empty
            // CloseAccountDate, BalanceDate or InvoiceDate writes NULL, and BuyBillID is always
            // reset to 0. strSQL declares the T-SQL variables shared by every detail statement and
            // first deletes all existing details, so the details are fully replaced rather than
            // merged.
            string o;
            // With a null BillDetails the DELETE still runs, so the bill is saved with no details,
            // and the material-mix check below is skipped.
            if (BillDetails != null)
            {
                // i is the 1-based OrderID written into each detail row.
                int i = 0;
                // This collects quoted codes with a trailing comma, such as 'A','B',; the last
                // comma is cut off before the IN list is built.
                string sMaterialCodes = "";
                //单据明细
                foreach (string one in BillDetails)
                {
                    i++;
                    //通过指定参数动态否取明细中的单据参数值[·]
                    string sBuyBillDetailID = one.Split('∴').Where(p => p.StartsWith("BuyBillDetailID⊙")).First().Split('⊙')[1];
                    string MaterialCode = one.Split('∴').Where(p => p.StartsWith("MaterialCode⊙")).First().Split('⊙')[1];
                    sMaterialCodes = sMaterialCodes + SqlString(MaterialCode) + ",";
                    // Every detail row takes the bill number as its batch number.
                    string BatchNo = BillNo;
                    string Price = one.Split('∴').Where(p => p.StartsWith("Price⊙")).First().Split('⊙')[1];
                    string Mount = one.Split('∴').Where(p => p.StartsWith("Mount⊙")).First().Split('⊙')[1];
                    string TotalPrice = one.Split('∴').Where(p => p.StartsWith("TotalPrice⊙")).First().Split('⊙')[1];
                    string NoTaxPrice = one.Split('∴').Where(p => p.StartsWith("NoTaxPrice⊙")).First().Split('⊙')[1];
                    string NoTaxAmount = one.Split('∴').Where(p => p.StartsWith("NoTaxAmount⊙")).First().Split('⊙')[1];
                    string TaxRate = one.Split('∴').Where(p => p.StartsWith("TaxRate⊙")).First().Split('⊙')[1];
                    string Application = one.Split('∴').Where(p => p.StartsWith("Application⊙")).First().Split('⊙')[1];
                    string DetailRemark = one.Split('∴').Where(p => p.StartsWith("Remark⊙")).First().Split('⊙')[1];
                    string Brand = one.Split('∴').Where(p => p.StartsWith("Brand⊙")).First().Split('⊙')[1];
                    string sPurveyCompany = one.Split('∴').Where(p => p.StartsWith("PurveyCompany⊙")).First().Split('⊙')[1];
                    string sPhone = one.Split('∴').Where(p => p.StartsWith("Phone⊙")).First().Split('⊙')[1];
                    string sProductDate = one.Split('∴').Where(p => p.StartsWith("ProductDate⊙")).First().Split('⊙')[1];
                    string sValidDate = one.Split('∴').Where(p => p.StartsWith("ValidDate⊙")).First().Split('⊙')[1];
                    string sActualUnit = one.Split('∴').Where(p => p.StartsWith("ActualUnit⊙")).First().Split('⊙')[1];
                    // The actual amount and both actual prices are normalised through CNullToDec,
                    // so empty text becomes a decimal string rather than ''.
                    string sActualAmount = PublicFuction.CNullToDec(one.Split('∴').Where(p => p.StartsWith("ActualMount⊙")).First().Split('⊙')[1]).ToString();
                    string sActualPrice = PublicFuction.CNullToDec(one.Split('∴').Where(p => p.StartsWith("ActualPrice⊙")).First().Split('⊙')[1]).ToString();
                    string sActualNoTaxPrice = PublicFuction.CNullToDec(one.Split('∴').Where(p => p.StartsWith("ActualNoTaxPrice⊙")).First().Split('⊙')[1]).ToString();
                    string sUsage = one.Split('∴').Where(p => p.StartsWith("Usage⊙")).First().Split('⊙')[1];
                    string sUseDepartment = one.Split('∴').Where(p => p.StartsWith("UseDepartment⊙")).First().Split('⊙')[1];
                    // A positive category overrides the material's own category for this detail.
                    // 0, or a value CNullToInt turns into 0, keeps the category stored on the
                    // material.
                    int ilMaterialCategory = PublicFuction.CNullToInt(one.Split('∴').Where(p => p.StartsWith("MaterialCategory⊙")).First().Split('⊙')[1]);

                    //是否在物资档案中修改了单据类别
                    if (ilMaterialCategory > 0)
                    {
                        // The override is written as a literal integer alongside the material
                        // lookup.
                        strSQL += "SELECT @MaterialID=ID,@MaterialCategory=" + ilMaterialCategory + " FROM Sh_Material   with (nolock) WHERE MaterialCode=" + SqlString(MaterialCode);
                    }
                    else
                    {
                        strSQL += "SELECT @MaterialID=ID,@MaterialCategory=MaterialCategory FROM Sh_Material   with (nolock) WHERE MaterialCode=" + SqlString(MaterialCode);
                    }
                    // @BillID is looked up by BillNo. The header UPDATE runs earlier in the same
                    // batch, so the new number is found. A SELECT that matches no row leaves its
                    // variables unchanged, so an unknown material code keeps the previous detail's
                    // @MaterialID, or NULL on the first detail.
                    strSQL += "  SELECT @BillID=ID FROM SH_StoreHouseBill   with (nolock) where BillNo=" + SqlString(BillNo) + " " +
                        "INSERT INTO Sh_StoreHouseBillDetail(StoreHouseBillID,OrderID,MaterialID,BatchNo,Price,Amount,Balance,NoTaxPrice,NoTaxAmount,TaxRate,Application,UpdateUserID,Remark,Purvey,PurveyPhone,ProductDate,ValidDate,PurveyID,ActualUnit,ActualAmount,ActualPrice,ActualNoTaxPrice,MaterialCategory,Usage,UseDepartment)Values(@BillID," + i +
                        ",@MaterialID," + SqlString(BatchNo) + "," + SqlNumberOrText(Price) + "," + SqlNumberOrText(Mount) + "," + SqlNumberOrText(TotalPrice) + "," + SqlNumberOrText(NoTaxPrice) + "," + SqlNumberOrText(NoTaxAmount) + "," + SqlString(TaxRate) + "," + SqlString(Application) + "," + SqlNumberOrText(UpdateUserID) +
                        "," + SqlString(DetailRemark) + "," + SqlString(Brand) + "," + SqlString(sPhone) + "," + SqlString(sProductDate) + "," + SqlString(sValidDate) + "," + SqlString(sPurveyCompany)
                        + "," + SqlString(sActualUnit) + "," + SqlNumberOrText(sActualAmount)
                        + "," + SqlNumberOrText(sActualPrice) + "," + SqlNumberOrText(sActualNoTaxPrice) + ",@MaterialCategory," + SqlString(sUsage) + "," + SqlString(sUseDepartment) + ") ";
                    // When parameter 3050201510/1 is "1", each detail price becomes the material's
                    // reference price, and any change is logged.
                    if (sChangePrice == "1")
                    {
                        // The old reference price is captured before the UPDATE so the log can
                        // show the change from old to new.
                        strSQL += " select @RefPrice = RefPrice from Sh_Material WHERE MaterialCode=" + SqlString(MaterialCode) + " ";
                        //修改物资参考价格
                        strSQL += " Update Sh_Material set RefPrice=" + SqlNumberOrText(Price) + " WHERE MaterialCode=" + SqlString(MaterialCode) + " And isnull(RefPrice,0)<>" + SqlNumberOrText(Price);
                        // The log row is written only when @RefPrice differs from the new price; a
                        // NULL @RefPrice makes the IF false, so no log row is written. The client
                        // address comes from HttpContext.Current, which must be present, or this
                        // line throws.
                        strSQL += "" +
                            " IF (@RefPrice<>" + SqlNumberOrText(Price) + ") BEGIN " +
                            " INSERT INTO System_OperationLog(UserID,Summary,OperatorDate,IP,TypeID) " +
                            " SELECT " + SystemUsers.UserID + ",'员工['+A.UserName+']修改物资编号['+" + SqlString(MaterialCode) + "+']的单价，从['+CONVERT(VARCHAR(50),@RefPrice)+']修改为['+" + SqlString(Price) + "+']'" +
                            ",getdate()," + SqlString(System.Web.HttpContext.Current.Request.UserHostAddress) + ",null " +
                            " FROM SYSTEM_USERS A WHERE USERID =" + SystemUsers.UserID + "  ";
                        // This closes the BEGIN opened by the IF above.
                        strSQL += " END ";
                    }
                }

                #region 入库单新增物资编码检查
                //添加效验卡片物资是否会出现一张单据物资不一样
                string sCheckCard = new SystemParamValue().getParamValue("30502020", "30");
                // This check is enabled by parameter 30502020/30 and needs at least one detail
                // code.
                if (PublicFuction.CNullToStr(sCheckCard) == "1" && sMaterialCodes.Length > 0)
                {
                   // Drops the trailing comma: for example, 'A','B', becomes 'A','B'.
                   sMaterialCodes = sMaterialCodes.Substring(0, sMaterialCodes.Length - 1);
                   // The query returns the distinct IsAssets flags of the listed materials. A flag
                   // is 1 when the material's category appears in the comma list held in parameter
                   // 30502020/11, split by f_splitstr, and 0 otherwise.
                   string sqlCheckCard = @"DECLARE @strAssets VARCHAR(50)
                                    SELECT @strAssets = ParamValue FROM System_ParamValue WHERE ParamTypeID = '30502020' AND ParamValueID = '11'
                                    SELECT DISTINCT CASE WHEN ff.AssetsCategoryID IS NULL THEN 0 ELSE 1 END AS IsAssets
                                    FROM SH_Material a WITH(NOLOCK)
                                    LEFT JOIN (Select F1 AS AssetsCategoryID From f_splitstr(@strAssets, ',')) ff ON a.MaterialCategory = ff.AssetsCategoryID
                                    WHERE MaterialCode  IN(" + sMaterialCodes + ")";
                    DataTable dtCheckCard = new DataTable();
                    BelleRia.DataSource.Query(sqlCheckCard, null, dtCheckCard);
                    // Two rows mean the bill mixes asset-managed and ordinary materials. The bill
                    // is checked again and -101 is returned before anything is written.
                    if (dtCheckCard != null && dtCheckCard.Rows.Count > 1)
                    {
                        //判断入库单中明细中的物资是否同时有固定资产管理和与常规管理的物资
                        if (sCanInBill == "0")
                            new WyglClass.StoreHouse.StoreHouseBill().InBillCheck(ID, SystemUsers.UserID.ToString(), SystemUsers.UserID.ToString());
                        return -101;
                    }
                }
                #endregion
            }
            // The header UPDATE must come before the detail SQL so that the BillNo lookup for
            // @BillID sees the new number.
            o = strTemp;
            o += strSQL;
            //开启事务
            o = "SET XACT_ABORT ON \r\nBEGIN TRANSACTION \r\n" + o +" \r\nCOMMIT TRANSACTION";

            // With XACT_ABORT ON, a runtime error in any statement rolls back the whole batch, so
            // the header and details change together or not at all. The Code of the execution
            // result is what the caller receives.
            int iTem = DataSource.Execute(o, null).Code;
            //处理的时候判断如果使用审核的话，审核单据,如果不基用审核的，不处理
            if (sCanInBill == "0")
            {
                // The save has already committed at this point. A negative result from the
                // re-check replaces iTem as the return value, even though the data was written.
                int iInBillUnCheck = new
                    WyglClass.StoreHouse.StoreHouseBill().InBillCheck(ID, SystemUsers.UserID.ToString(), SystemUsers.UserID.ToString());
                if (iInBillUnCheck < 0) return iInBillUnCheck;
            }
            // This is reached either when auditing is off or when the re-check succeeded.
            return iTem;
        }
        /// <summary>
        /// 编辑领用单
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="BillNo"></param>
        /// <param name="InOutOpDate"></param>
        /// <param name="Flag"></param>
        /// <param name="StoreHouseID"></param>
        /// <param name="IsRed"></param>
        /// <param name="InOutUserID"></param>
        /// <param name="DrawUserID"></param>
        /// <param name="DrawDepartmentID"></param>
        /// <param name="UpdateUserID"></param>
        /// <param name="UpdateDate"></param>
        /// <param name="Remark"></param>
        /// <param name="BillDetails"></param>
        /// <returns></returns>
        public int updateDrawOut(string ID, string BillNo, string InOutOpDate, string Flag, string StoreHouseID, string IsRed, string InOutUserID, string DrawUserID, string DrawDepartmentID, string UpdateUserID, string UpdateDate, string Remark, string[] BillDetails, string Usage, string ManuBillNo)
        {
            //判断当前登自收到日期是否结帐
            if (MonthClosing.IsThisMonthClosing(InOutOpDate, StoreHouseID, "0"))
            {
                // Unlike the inbound edit, these closing checks always run, with no parameter
                // switch. -1 means the month is closed.
                return -1;
            }
            else if (!MonthClosing.IsLastMonthClosing(InOutOpDate, StoreHouseID, "0"))
            {
                // -2 means the previous month is not closed; no SQL has been built or run.
                return -2;
            }
            else
            {
                //编辑单据主体
                string strSQL = "UPDATE SH_StoreHouseBill SET BillNo=" + SqlString(BillNo) + ",StoreHouseID=" + SqlNumberOrText(StoreHouseID) + ",InOutOpdate=" + SqlString(InOutOpDate) + ",BusinessFlag=" + SqlString(Flag)
                                + ",InOutUserID=" + SqlNumberOrText(InOutUserID) + ",DrawUserID=" + SqlNumberOrText(DrawUserID) + ",DrawDepartmentID=" + SqlString(DrawDepartmentID) + ",IsRed=" + SqlNumberOrText(IsRed)
                                + ",UpdateUserID=" + SqlNumberOrText(UpdateUserID) + ",UpdateDate=" + SqlString(UpdateDate) + ",Remark=" + SqlString(Remark) + ",MaterialUsage=" + SqlString(Usage) + ",ManuBillNo=" + SqlString(ManuBillNo) + " WHERE ID=" + SqlNumberOrText(ID) + " \r\n";
                //清除原单据明细
                string strSQL2 = "declare @MaterialID bigint \r\n" +
                                    "declare @BillID bigint \r\n" + "declare @count int \r\n" +
                                    " DELETE FROM Sh_StoreHouseBillDetail WHERE StoreHouseBillID=" + SqlNumberOrText(ID);
                // These defaults stay "0" when the bill row is not found, so the stock releases
                // below would target storehouse 0.
                string strOldStoreHouseID = "0", strOldIsRed = "0";
                {
                    //原领用单据主体信息
                    string sql = "SELECT * FROM Sh_StoreHouseBill   with (nolock) WHERE ID=@ID";
                    BelleRia.Base.ParameterList plBill = new BelleRia.Base.ParameterList();
                    plBill.addParameter("@ID", System.Data.SqlDbType.VarChar, 50, ID ?? "");
                    System.Data.DataTable dt = new System.Data.DataTable();
                    DataSource.Query(sql, plBill, dt);
                    // Old values are taken only when exactly one header row matches the ID.
                    if (dt.Rows.Count == 1)
                    {
                        strOldStoreHouseID = dt.Rows[0]["StoreHouseID"].ToString();
                        strOldIsRed = dt.Rows[0]["IsRed"].ToString();
                    }
                }
                {
                    //原领用单据明细信息
                    string sql = "SELECT * FROM Sh_StoreHouseBillDetail   with (nolock) WHERE StoreHouseBillID=@ID";
                    BelleRia.Base.ParameterList plDetail = new BelleRia.Base.ParameterList();
                    plDetail.addParameter("@ID", System.Data.SqlDbType.VarChar, 50, ID ?? "");
                    System.Data.DataTable dt = new System.Data.DataTable();
                    DataSource.Query(sql, plDetail, dt);
                    // The old details are read before the transaction starts. For a bill that was
                    // not red, each old detail's Amount is subtracted from FreezeAmount in the old
                    // storehouse and batch. This mirrors the rule below, where only non-red
                    // details add to FreezeAmount.
                    for (int i = 0; i <= dt.Rows.Count - 1; i++)
                    {
                        if (strOldIsRed != "1")
                        {
                            strSQL2 += " UPDATE SH_MaterialBalance SET FreezeAmount=FreezeAmount-" + SqlNumberOrText(dt.Rows[i]["Amount"].ToString())
                                    + " WHERE MaterialID=" + SqlNumberOrText(dt.Rows[i]["MaterialID"].ToString()) + " AND StoreHouseID=" + SqlNumberOrText(strOldStoreHouseID)
                                    + " AND BatchNo=" + SqlString(dt.Rows[i]["BatchNo"].ToString()) + " ";
                        }
                    }
                }

                //处理添加的单据明细
                if (BillDetails != null)
                {
                    // i becomes the OrderID of each new detail, counting from 1.
                    int i = 0;
                    foreach (string one in BillDetails)
                    {
                        i++;
                        //[MaterialCode] as MaterialCode,BatchNo,Price,Mount,TotalPrice,Application,[CostCheckItemID]
                        string MaterialCode = one.Split('&')[1];
                        string BatchNo = one.Split('&')[2];
                        string Price = one.Split('&')[3];
                        string Mount = one.Split('&')[4];
                        string TotalPrice = one.Split('&')[5];
                        string Application = one.Split('&')[6];
                        string CostCheckItemID = one.Split('&')[7];
                        string DetailDrawUserID = one.Split('&')[8];
                        string FromDetialID = one.Split('&')[9];
                        // Application is stored in the detail's Remark column. @BillID is again
                        // resolved by the new BillNo, which the header UPDATE earlier in the batch
                        // has already set.
                        strSQL2 += " SELECT @MaterialID=ID FROM Sh_Material WHERE MaterialCode=" + SqlString(MaterialCode) +
                            " SELECT @BillID=ID FROM SH_StoreHouseBill where BillNo=" + SqlString(BillNo) + " " +
                            "INSERT INTO Sh_StoreHouseBillDetail(StoreHouseBillID,OrderID,MaterialID,BatchNo,Price,Amount,Balance,UpdateUserID,Remark,CostCheckItemID,DrawUserID,FromDetialID)Values(@BillID," + i +
                            ",@MaterialID," + SqlString(BatchNo) + "," + SqlNumberOrText(Price) + "," + SqlNumberOrText(Mount) + "," + SqlNumberOrText(TotalPrice) + "," + SqlNumberOrText(UpdateUserID) + "," + SqlString(Application) + "," + SqlNumberOrText(CostCheckItemID) + "," + SqlNumberOrText(DetailDrawUserID) + "," + SqlNumberOrText(FromDetialID) + ") ";
                        // The freeze is added using the new IsRed and StoreHouseID. Combined with
                        // the release above, changing the storehouse or the red flag moves the
                        // frozen amount rather than double-counting it.
                        if (IsRed != "1")
                        {
                            strSQL2 += "UPDATE SH_MaterialBalance SET FreezeAmount=FreezeAmount+" + SqlNumberOrText(Mount) + " WHERE MaterialID=@MaterialID AND StoreHouseID=" + SqlNumberOrText(StoreHouseID)
                                   + " AND BatchNo=" + SqlString(BatchNo) + " \r\n";
                        }
                    }
                }
                // Batch order: header update, variable declarations, detail delete, releases of
                // old freezes, then inserts and new freezes, all in one transaction.
                strSQL += strSQL2;
                //开启事务
                strSQL = "SET XACT_ABORT ON \r\nBEGIN TRANSACTION \r\n" + strSQL + " \r\nCOMMIT TRANSACTION";
                // The execution Code is returned; this flow does no un-check or re-check.
                return DataSource.Execute(strSQL, null).Code;
            }
        }


        /// <summary>
        /// 更改领出单据
        /// </summary>
        /// <param name="ID">商品出库单ID[String]</param>
        /// <param name="InOutOpDate">操作日期[String]</param>
        /// <param name="Flag">出库原因[String]</param>
        /// <param name="StoreHouseID">仓库ID[String]</param>
        /// <param name="InOutUserID">管理员ID[String]</param>
        /// <param name="DrawUserID">领用人ID[String]</param>
        /// <param name="UpdateUserID">更新用户ID[String]</param>
        /// <param name="UpdateDate">更新时间[String]</param>
        /// <param name="Remark">备注[String]</param>
        /// <param name="BillDetails">出库详情[String[]]</param>
        /// <returns>1:成功　0:失败</returns>
        public int UpdateOutBill(string ID, string InOutOpDate, string Flag, string StoreHouseID, string InOutUserID, string DrawUserID, string DrawDepartmentID, string UpdateUserID, string UpdateDate, string Remark, string[] BillDetails, string Usage, string ManuBillNo)
        {
            //判断当前登自收到日期是否结帐
            string CanInBill = new BelleRia.Ado.SystemParamValue().getParamValue("30502010", "1");
            //处理的时候判断如果使用审核的话，先取消审核再修改,如果不基用审核的，直接修改
            if (CanInBill == "0")
            {
                // In this flow the closing checks run only when auditing is on (CanInBill "0");
                // otherwise the edit goes straight to the procedure.
                if (MonthClosing.IsThisMonthClosing(InOutOpDate, StoreHouseID, "0"))
                {
                    return -1;
                }
                else if (!MonthClosing.IsLastMonthClosing(InOutOpDate, StoreHouseID, "0"))
                {
                    return -2;
                }

                // -3 is returned when any detail already has RedBackFlag above 0; such a bill is
                // not edited or un-checked.
                DataTable dt = new DataTable();
                BelleRia.Base.ParameterList plRedBack = new BelleRia.Base.ParameterList();
                plRedBack.addParameter("@ID", System.Data.SqlDbType.VarChar, 50, ID ?? "");
                DataSource.Query("select 1 from SH_StoreHouseBillDetail   with (nolock) where StoreHouseBillID=@ID and RedBackFlag>0", plRedBack, dt);
                if (dt.Rows.Count > 0)
                {
                    return -3;
                }

                // The bill is un-checked before the procedure runs; a negative result stops here.
                int iOutBillUnCheck = new
                   WyglClass.StoreHouse.StoreHouseBill().OutBillUnCheck(ID, SystemUsers.UserID.ToString());
                if (iOutBillUnCheck < 0) return iOutBillUnCheck;
            }
            // codes becomes a SELECT ... UNION ALL text holding one row per detail. Each '&' field
            // becomes a quoted column and the 1-based ordinal is appended. For example, a first
            // detail "A&2" gives select 'A','2','1'. Quotes are doubled before the '&'
            // replacement, so they stay inside the column literals.
            string codes = "";
            int i = 1;

            // A null BillDetails throws here. An empty array leaves codes as an empty string.
            foreach (string code in BillDetails)
            {
                if (i == 1)
                {
                    codes += "select '" + code.Replace("'", "''").Replace("&", "','") + "','" + i + "'";
                }
                else
                {
                    codes += " union all select '" + code.Replace("'", "''").Replace("&", "','") + "','" + i + "'";
                }
                i++;
            }
            BelleRia.Base.ParameterList pl = new BelleRia.Base.ParameterList();
            // UpdateDate is not passed to the procedure. Usage is sent as a BigInt, so it must be
            // numeric text.
            pl.addParameter("@OutBillID", System.Data.SqlDbType.BigInt, 8, ID);
            pl.addParameter("@StoreHouseID", System.Data.SqlDbType.BigInt, 8, StoreHouseID);
            pl.addParameter("@InOutOpDate", System.Data.SqlDbType.DateTime, 8, InOutOpDate);
            pl.addParameter("@BusinessFlag", System.Data.SqlDbType.VarChar, 50, Flag);
            pl.addParameter("@InOutUserID", System.Data.SqlDbType.BigInt, 8, InOutUserID);
            pl.addParameter("@DrawUserID", System.Data.SqlDbType.BigInt, 8, DrawUserID);
            pl.addParameter("@DrawDepartmentID", System.Data.SqlDbType.VarChar, 16, DrawDepartmentID);
            pl.addParameter("@UpdateUserID", System.Data.SqlDbType.BigInt, 8, UpdateUserID);
            pl.addParameter("@Remark", System.Data.SqlDbType.VarChar, 500, Remark);
            pl.addParameter("@MaterialUsage", System.Data.SqlDbType.BigInt, 8, Usage);
            pl.addParameter("@ManuBillNo", System.Data.SqlDbType.VarChar, 50, ManuBillNo);
            pl.addParameter("@BillDetails", System.Data.SqlDbType.Text, 999999, codes);
            // The named procedure performs the whole update; rc is not inspected before the
            // re-check below.
            BelleRia.Base.ReturnCode rc = BelleRia.DataSource.RunProc("SH_InBillUpdate", pl);
            //处理的时候判断如果使用审核的话，审核单据,如果不基用审核的，不处理
            if (CanInBill == "0")
            {
                // The re-check runs whatever rc.Code is. A negative re-check result replaces the
                // procedure's code as the return value.
                int iOutBillCheck = new
                    WyglClass.StoreHouse.StoreHouseBill().OutBillCheck(ID, SystemUsers.UserID.ToString(), SystemUsers.UserID.ToString());
                if (iOutBillCheck < 0) return iOutBillCheck;
            }

            // This is reached when auditing is off or the re-check succeeded.
            return rc.Code;
        }

        /// <summary>
        /// Forwards to the wider overload, passing an empty string in the position after ManuBillNo
        /// and for the final two arguments.
        /// </summary>
        public int UpdateOutBill(string ID, string InOutOpDate, string Flag, string StoreHouseID, string InOutUserID, string DrawUserID, string DrawDepartmentID, string UpdateUserID, string UpdateDate, string Remark, string[] BillDetails, string Usage, string ManuBillNo, string DrawUName, string ShareDeptID)
        {
            return this.UpdateOutBill(ID, InOutOpDate, Flag, StoreHouseID, InOutUserID, DrawUserID, DrawDepartmentID, UpdateUserID, UpdateDate, Remark, BillDetails, Usage, ManuBillNo, "", DrawUName, ShareDeptID, "", "");
        }

        /// <summary>
        /// Forwards to the overload with an out parameter; the CostCheckDeptIDs it returns is
        /// discarded.
        /// </summary>
        public int UpdateOutBill(string ID, string InOutOpDate, string Flag, string StoreHouseID, string InOutUserID, string DrawUserID, string DrawDepartmentID, string UpdateUserID, string UpdateDate, string Remark, string[] BillDetails, string Usage, string ManuBillNo, string DrawUName, string ShareDeptID, string CostDeparmetID, string ApplyBuyBillNo)
        {
            string CostCheckDeptIDs = string.Empty;
            return this.UpdateOutBill(ID, InOutOpDate, Flag, StoreHouseID, InOutUserID, DrawUserID, DrawDepartmentID, UpdateUserID, UpdateDate, Remark, BillDetails, Usage, ManuBillNo, "", DrawUName, ShareDeptID, CostDeparmetID, ApplyBuyBillNo,out CostCheckDeptIDs);
        }

        /// <summary>
        /// Wraps the value in single quotes and doubles any embedded quote, so a'b becomes 'a''b';
        /// null becomes ''.
        /// </summary>
        private static string SqlString(string value)
        {
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }

        /// <summary>
        /// Renders the value as a bare SQL number when it parses as one, and otherwise as a quoted
        /// string.
        /// </summary>
        private static string SqlNumberOrText(string value)
        {
            string v = (value ?? "").Trim();
            // The word null in any letter case, after trimming, becomes the SQL NULL keyword.
            if (string.Equals(v, "null", StringComparison.OrdinalIgnoreCase)) return "null";
            decimal d;
            // This parse uses the invariant culture with Float styles: sign, decimal point and
            // exponent are allowed, but thousands separators are not. The decimal keeps its scale,
            // so " 12.50 " becomes 12.50.
            if (decimal.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d.ToString(CultureInfo.InvariantCulture);
            // Anything else, including an empty string, is quoted from the untrimmed original
            // value.
            return SqlString(value);
        }

    }
}
