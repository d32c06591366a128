/*
 * Rewrites an existing stock-in bill and all its detail lines in one of two forms: one tied to
 * apply-buy detail lines, the other to material buy bill detail lines. Each method first checks
 * month closing for the operation date and store house, then calls DoPreMonthClosing. It then
 * builds one T-SQL batch that updates the header, drops and re-inserts the details from
 * '&'-separated strings, and relinks the source lines. The batch is wrapped in BEGIN/COMMIT
 * TRANSACTION and the method returns the Code from DataSource.Execute. updateBuyBill adds two more
 * checks that can stop before anything is executed, returning -4 or -101.
 */
using System;

using BelleRia;
using BelleRia.Ado;
using BelleRia.Base;
using System.Data;
using System.Web;
using System.Linq;
using System.Data.SqlClient;
using Newtonsoft.Json;
using WyglClass;

namespace WyglClass.StoreHouse
{
    public partial class StoreHouseBill : BusinessBase
    {
        /// <summary>
        /// Returns -1 when the month of InOutOpDate is already closed for the store house, and -2
        /// when the previous month is not yet closed. Otherwise it returns the Code of the executed
        /// batch.
        /// </summary>
        public int update(string ID, string BillNo, string BuyBillID, string InOutOpDate, string StoreHouseID, string PurveyID, string PurveyCompanyName, string IsEstimated, string InVoiceNo, string InOutUserID, string UpdateUserID, string UpdateDate, string Remark, string[] BillDetails, string ManuBillNo,string BillType)
        {
            //月结验证
            if (MonthClosing.IsThisMonthClosing(InOutOpDate, StoreHouseID, "0")) return -1;
            if (!MonthClosing.IsLastMonthClosing(InOutOpDate, StoreHouseID, "0")) return -2;

            // When this parameter reads "1", the loop adds statements that push each line's Price
            // into the material's RefPrice and log the change.
            string materialRefPrice = new SystemParamValue().getParamValue("3050201510", "1");
            // DateTime.Parse throws on an unparseable InOutOpDate. This only happens after both
            // closing checks have passed, because they receive the raw string.
            string YEAR = DateTime.Parse(InOutOpDate).ToString("yyyy");
            string MONTH = DateTime.Parse(InOutOpDate).ToString("MM");
            // Runs on its own, outside the transaction built below, so it has already happened
            // whether or not the batch later succeeds.
            new MonthClosing().DoPreMonthClosing(YEAR, MONTH, UpdateUserID, StoreHouseID);

            string sql = @"UPDATE SH_StoreHouseBill SET BillNo='"
                              + BillNo + "',BuyBillID=" + BuyBillID + ",InVoiceNo='"
                              + InVoiceNo + "',StoreHouseID=" + StoreHouseID + ",InOutOpdate='"
                              + InOutOpDate + "',InOutUserID=" + InOutUserID + ",PurveyID="
                              + PurveyID + ",PurveyCompanyName='" + PurveyCompanyName 
                              + "',UpdateUserID=" + UpdateUserID + ",UpdateDate='"
                              + UpdateDate + "',Remark='" + Remark + "',IsEstimated="
                              + IsEstimated + ",ManuBillNo='" + ManuBillNo + "',BillType='"+BillType+"' WHERE ID=" + ID + @" 
";
            // Variables are declared once at the top of the batch and reused by every detail line.
            // A later SELECT that finds no row leaves the previous line's value in place.
            string sqlDetails = @"declare @MaterialID bigint 
declare @BillID bigint 
 declare @RefPrice money  
declare @count int 
";
            // Clears the old details and link rows, and resets the source lines' StoreHouseBillID
            // to 0, so lines dropped from the bill are released. This runs even when BillDetails
            // is null, which leaves the bill with no details.
            sqlDetails += " DELETE FROM Sh_StoreHouseBillDetail WHERE StoreHouseBillID=" + ID;
            sqlDetails += " Update SH_MaterialApplyBuyBillDetail SET StoreHouseBillID=0 WHERE StoreHouseBillID=" + ID;
            sqlDetails += " DELETE FROM SH_StoreHouseBill_ApplyBuyDetail WHERE StoreHouseBillID=" + ID;
            if (BillDetails != null)
            {
                int intOrderID = 0;
                foreach (string strDetail in BillDetails)
                {
                    intOrderID++;
                    // The fields are read by position. For "17&M001&x&2.5&4&10&…", Fapplydetailid
                    // is 17, MaterialCode is M001, Price is 2.5, Amount is 4 and Balance is 10.
                    // Index 2 is not read, and BatchNo always comes from BillNo.
                    string Fapplydetailid = strDetail.Split('&')[0]; string MaterialCode = strDetail.Split('&')[1];
                    string BatchNo = BillNo; string Price = strDetail.Split('&')[3]; string Amount = strDetail.Split('&')[4];
                    string Balance = strDetail.Split('&')[5];
                    string DetailRemark = strDetail.Split('&')[6]; string Purvey = strDetail.Split('&')[7]; string DetailPurveyID = strDetail.Split('&')[8];
                    string PurveyPhone = strDetail.Split('&')[9]; string ProductDate = PublicFuction.CDateToEmpty(strDetail.Split('&')[10]).ToString(); string ValidDate = PublicFuction.CDateToEmpty(strDetail.Split('&')[11]).ToString();
                    string NoTaxAmount = ""; string TaxRate = ""; string NoTaxPrice = "";

                    // Indices 12 and 13 are read only when there are at least 14 fields, and index
                    // 14 only when there are at least 15. Otherwise these values stay "".
                    if (strDetail.Split('&').Length > 13)
                    {
                        NoTaxAmount = strDetail.Split('&')[12]; TaxRate = strDetail.Split('&')[13];
                    }
                    if (strDetail.Split('&').Length > 14)
                    {
                        NoTaxPrice = strDetail.Split('&')[14];
                    }

                    // @BillID is looked up by BillNo, not by ID. Because the header UPDATE runs
                    // earlier in the same batch, the lookup already sees the new BillNo.
                    sqlDetails += @" SELECT @MaterialID=ID FROM Sh_Material   with (nolock) WHERE MaterialCode='" + MaterialCode + @"' SELECT @BillID=ID FROM SH_StoreHouseBill  with (nolock)  where BillNo='" + BillNo + @"'" +
                        " INSERT INTO Sh_StoreHouseBillDetail(StoreHouseBillID,OrderID,MaterialID,BatchNo,Price,Amount,Balance,NoTaxPrice,NoTaxAmount,TaxRate,UpdateUserID,Remark,Purvey,PurveyPhone,ProductDate,ValidDate,PurveyID)" +
                        "Values(@BillID," + intOrderID + ",@MaterialID,'" + BatchNo + "'," + Price + "," + Amount + "," + Balance + "," + NoTaxPrice + "," + NoTaxAmount + ",'" + TaxRate + "'," + UpdateUserID +
                        ",'" + DetailRemark + "','" + Purvey + "','" + PurveyPhone + "','" + ProductDate + "','" + ValidDate + "','" + DetailPurveyID + "') ";
                    sqlDetails += @"INSERT INTO SH_StoreHouseBill_ApplyBuyDetail(StoreHouseBillID,MaterialApplyBuyDetailID,Price,Amount,Balance) 
VALUES(@BillID,"+ Fapplydetailid + ","+Price+","+Amount+","+Balance+@") 
";
                    // Links the source apply-buy line back to this bill. This undoes the reset
                    // done before the loop for every line still present.
                    sqlDetails += " Update SH_MaterialApplyBuyBillDetail SET StoreHouseBillID=@BillID WHERE ID=" + Fapplydetailid;

                    if (materialRefPrice == "1")//入库后是否更新物资采购参考价
                    {
                        // The old RefPrice is captured before the update so the log entry can show
                        // both the old and the new value. The update itself only touches rows
                        // whose isnull(RefPrice,0) differs from Price.
                        sqlDetails += @" select @RefPrice = RefPrice from Sh_Material WHERE MaterialCode='"+ MaterialCode + @"' ";
                        sqlDetails += @" Update Sh_Material set RefPrice="+Price+@" WHERE MaterialCode='" + MaterialCode + @"' And isnull(RefPrice,0)<>"+Price;
                        sqlDetails += " IF (@RefPrice<>" + Price + ") BEGIN ";
                        // Depends on SystemUsers.UserID and HttpContext.Current.Request, so this
                        // path needs a current web request and a current user.
                        sqlDetails += @" INSERT INTO System_OperationLog(UserID,Summary,OperatorDate,IP,TypeID) SELECT " + SystemUsers.UserID.ToString() + @",'员工['+A.UserName+']修改物资编号["+ MaterialCode + "]的单价，从['+CONVERT(VARCHAR(50),@RefPrice)+']修改为["+Price+"]',getdate(),'" + HttpContext.Current.Request.UserHostAddress + @"',null FROM SYSTEM_USERS A WHERE USERID =" + SystemUsers.UserID.ToString() + "  ";
                        sqlDetails += " END ";
                    }
                }
            }
            sql += sqlDetails;

            // All statements go to the server as one batch inside a single explicit transaction.
            sql = @"BEGIN TRANSACTION 
" + sql + @" 
COMMIT TRANSACTION";
            return DataSource.Execute(sql, null).Code;
        }

        /// <summary>
        /// Returns -1 or -2 from the month closing checks, -4 when the buy bill check below fires,
        /// and -101 when the detail categories mix assets and non-assets. Otherwise it returns the
        /// Code of the executed batch.
        /// </summary>
        public int updateBuyBill(string ID, string BillNo, string BuyBillID, string InOutOpDate, string StoreHouseID, string PurveyID, string PurveyCompanyName, string IsEstimated, string InVoiceNo, string InOutUserID, string UpdateUserID, string UpdateDate, string Remark, string[] BillDetails, string ManuBillNo, string RelateDepartmentID, string BuyBillNo)
        {

            //月结验证
            if (MonthClosing.IsThisMonthClosing(InOutOpDate, StoreHouseID, "0")) return -1;
            if (!MonthClosing.IsLastMonthClosing(InOutOpDate, StoreHouseID, "0")) return -2;

            // When parameter 30502020/5 is "1", the update is refused with -4 if the buy bill with
            // this BuyBillNo has States=1 and at least one detail row. The count in the single
            // result row decides this.
            if (new SystemParamValue().getParamValue("30502020", "5") == "1")
            {
                DataTable dtMonthControl = new DataTable();
                string sqlMonthControl = @"SELECT  count(0) FROM  SH_MaterialBuyBillDetail b with(nolock)  
                            LEFT JOIN SH_MaterialBuyBill c with(nolock) ON b.MaterialBuyBillID = c.ID
                            WHERE c.States =1 AND c.BillNo='" + BuyBillNo + "'";
                DataSource.Query(sqlMonthControl, null, dtMonthControl);
                if (dtMonthControl != null && PublicFuction.CNullToInt(dtMonthControl.Rows[0][0]) > 0)
                {
                    return -4;
                }
            }

            string materialRefPrice = new SystemParamValue().getParamValue("3050201510", "1");
            string YEAR = DateTime.Parse(InOutOpDate).ToString("yyyy");
            string MONTH = DateTime.Parse(InOutOpDate).ToString("MM");
            // Placed after the -4 check but before the -101 check, so it runs even when -101 is
            // returned later.
            new MonthClosing().DoPreMonthClosing(YEAR, MONTH, UpdateUserID, StoreHouseID);

            // An NCSyncStatus of 5 becomes 6, and any other value is left unchanged. The link to
            // the source is stored in MaterialBuyBillID.
            string sql = @"UPDATE SH_StoreHouseBill SET NCSyncStatus=CASE WHEN NCSyncStatus=5 THEN 6 ELSE NCSyncStatus END,BillNo='"
                              + BillNo + "',MaterialBuyBillID=" + BuyBillID + ",InVoiceNo='"
                              + InVoiceNo + "',StoreHouseID=" + StoreHouseID + ",InOutOpdate='"
                              + InOutOpDate + "',InOutUserID=" + InOutUserID + ",PurveyID="
                              + PurveyID + ",PurveyCompanyName='" + PurveyCompanyName
                              + "',UpdateUserID=" + UpdateUserID + ",UpdateDate='"
                              + UpdateDate + "',Remark='" + Remark + "',IsEstimated="
                              + IsEstimated + ",ManuBillNo='" + ManuBillNo + "',RelateDepartmentID='" + RelateDepartmentID + "',BuyBillNo='" + BuyBillNo + "'  WHERE ID=" + ID + @" 
";
            string sqlDetails = @"declare @MaterialID bigint 
declare @BillID bigint 
 declare @RefPrice money  
declare @count int 
declare @MaterialCategory int 
";
            sqlDetails += " DELETE FROM Sh_StoreHouseBillDetail WHERE StoreHouseBillID=" + ID;
            sqlDetails += " Update SH_MaterialBuyBillDetail SET StoreHouseBillID=0 WHERE StoreHouseBillID=" + ID;
            sqlDetails += " DELETE FROM SH_StoreHouseBill_BuyDetail WHERE StoreHouseBillID=" + ID;
            if (BillDetails != null)
            {
                int intOrderID = 0;
                // Collects every line's MaterialCategory followed by a comma, for example
                // "3,3,7,". Lines with 22 fields or fewer contribute an empty entry.
                string str = "";
                foreach (string strDetail in BillDetails)
                {
                    intOrderID++;
                    string FbuydetailID = strDetail.Split('&')[0]; string MaterialCode = strDetail.Split('&')[1];
                    string BatchNo = BillNo; string Price = strDetail.Split('&')[3]; string Amount = strDetail.Split('&')[4];
                    string Balance = strDetail.Split('&')[5];
                    string DetailRemark = strDetail.Split('&')[6]; string Purvey = strDetail.Split('&')[7]; string DetailPurveyID = strDetail.Split('&')[8];
                    string PurveyPhone = strDetail.Split('&')[9]; string ProductDate = strDetail.Split('&')[10]; string ValidDate = strDetail.Split('&')[11];
                    string NoTaxAmount = ""; string TaxRate = ""; string NoTaxPrice = ""; string ActualUnit = ""; string ActualAmount = ""; string ActualPrice = ""; string ActualNoTaxPrice = "";
                    string Usage = ""; string UseDepartment = ""; string MaterialCategory = "";
                    // Indices 15 to 21 are read only when there are more than 15 fields, so such a
                    // line must carry at least 22 fields.
                    if (strDetail.Split('&').Length > 15)
                    {
                        ActualUnit = strDetail.Split('&')[15];//实际单位
                        ActualAmount = strDetail.Split('&')[16];//实际数量
                        ActualPrice = strDetail.Split('&')[17];//实际单价
                        ActualNoTaxPrice = strDetail.Split('&')[18];//实际未税单价
                        Usage = strDetail.Split('&')[19];
                        UseDepartment = strDetail.Split('&')[20];
                        MaterialCategory = strDetail.Split('&')[21];
                    }
                    str += MaterialCategory + ",";

                    if (strDetail.Split('&').Length > 13)
                    {
                        NoTaxAmount = strDetail.Split('&')[12]; TaxRate = strDetail.Split('&')[13];
                    }

                    if (strDetail.Split('&').Length > 14)
                    {
                        NoTaxPrice = strDetail.Split('&')[14];
                    }

                    // ProductDate and ValidDate are inserted as empty strings here. The category
                    // is copied into @MaterialCategory so the same value reaches both the detail
                    // row and the buy detail update.
                    sqlDetails += @" SELECT @MaterialID=ID FROM Sh_Material   with (nolock) WHERE MaterialCode='" + MaterialCode + @"' SELECT @BillID=ID FROM SH_StoreHouseBill  with (nolock)  where BillNo='" + BillNo + @"' SELECT @MaterialCategory="+ MaterialCategory + " INSERT INTO Sh_StoreHouseBillDetail(StoreHouseBillID,OrderID,MaterialID,BatchNo,Price,Amount,Balance,NoTaxAmount,TaxRate,NoTaxPrice,UpdateUserID,Remark,Purvey,PurveyPhone,ProductDate,ValidDate,PurveyID,ActualUnit,ActualAmount,ActualPrice,ActualNoTaxPrice,MaterialCategory,Usage,UseDepartment)" +
                        "Values(@BillID," + intOrderID + ",@MaterialID,'" + BatchNo + "'," + Price + "," + Amount + "," + Balance + "," + NoTaxAmount + ",'" + TaxRate + "'," + NoTaxPrice + "," + UpdateUserID +
                        ",'" + DetailRemark + "','" + Purvey + "','" + PurveyPhone + "','','','" + DetailPurveyID + "','" + ActualUnit + "'," + ActualAmount + "," + ActualPrice + "," + ActualNoTaxPrice + ",@MaterialCategory,'" + Usage + "','" + UseDepartment + "') ";
                    sqlDetails += @"INSERT INTO SH_StoreHouseBill_BuyDetail(StoreHouseBillID,MaterialBuyDetailID,Price,Amount,Balance) 
VALUES(@BillID," + FbuydetailID + "," + Price + ","+ Amount + ","+ Balance + @") 
";
                    // Relinks the buy detail line to this bill and stamps it with the line's
                    // category.
                    sqlDetails += " Update SH_MaterialBuyBillDetail SET StoreHouseBillID=@BillID,MaterialCategory=@MaterialCategory WHERE ID=" + FbuydetailID;
                }

                //判断是同一个大类的物资？
                if (PublicFuction.CNullToStr(new SystemParamValue().getParamValue("30502020", "30")) == "1")
                {
                    // Removes the trailing comma, so "3,3,7," becomes "3,3,7".
                    str = str.Substring(0, str.Length - 1);
                    // Splits the category list and the asset category list held in parameter
                    // 30502020/11, then returns the distinct IsAssets flags. With categories 3 and
                    // 7 and an asset list of "7", the query returns the two rows 0 and 1.
                    string chkstr = @"DECLARE @strAssets VARCHAR(50)
                        SELECT @strAssets=ParamValue FROM System_ParamValue WHERE ParamTypeID = '30502020' AND ParamValueID='11'
                        SELECT DISTINCT CASE WHEN ff.AssetsCategoryID IS NULL THEN 0 ELSE 1 END AS IsAssets
                        FROM (Select F1 AS MaterialCategory From f_splitstr('" + str + "',',')) a  LEFT JOIN (Select F1 AS AssetsCategoryID From f_splitstr(@strAssets,',')) ff ON a.MaterialCategory = ff.AssetsCategoryID";
                    DataTable dt = new DataTable();
                    BelleRia.DataSource.Query(chkstr, null, dt);
                    // More than one row means assets and non-assets are mixed. The method then
                    // returns -101 before the batch is executed, so nothing is written.
                    if (dt != null && dt.Rows.Count > 1)
                    {
                        return -101;
                    }
                }
            }
            sql += sqlDetails;

            sql = @"BEGIN TRANSACTION 
" + sql + @" 
COMMIT TRANSACTION";
            // Nothing is sent to the database for the header or details until this call.
            return DataSource.Execute(sql, null).Code;
        }
    }
}
