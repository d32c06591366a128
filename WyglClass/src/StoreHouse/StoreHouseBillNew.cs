/*
 * Splits the asset-type detail lines (MaterialCategory 4 or 5) of a stock bill into one line per
 * unit, each with its own asset code, and rewrites them in the database. SplitOutBillAsset reads
 * the lines along with their code prefix and the warehouse project code, then calls
 * GenerateAssetCode per unit through a stored procedure. It checks the resulting codes against
 * other bills with CheckIsExistAssetCode and sends one batch that deletes the old lines and
 * inserts the split ones. Values are embedded as quoted literals through SqlText, and the current
 * SystemUsers.UserID is passed to the procedure as creator.
 */
using System;
using System.Collections.Generic;
using System.Data;
using WyglClass.StoreHouse.Model;
using WyglClass.StoreHouse.Common;
using BelleRia.Base;
using BelleRia;
using System.Data.SqlClient;
using BelleRia.Ado;
namespace WyglClass.StoreHouse
{
    /// <summary>
    /// 资产拆分及资产编码生成
    /// </summary>
    public class StoreHouseBillNew
    {
        #region 资产拆分
        /// <summary>
        /// 资产拆分
        /// </summary>
        /// <param name="BillID"></param>
        /// <returns></returns>
        public ReturnCode SplitOutBillAsset(long BillID)
        {
            // Code starts at 100, so a bill with no category 4 or 5 lines returns success without
            // touching the database.
            ReturnCode rc = new ReturnCode();
            rc.Code = 100;
            List<OutStoreHouseBillDetailEntity> AssetList = new List<OutStoreHouseBillDetailEntity>();
            // Category 5 lines use the fixed prefix '01', while other lines take the ParamText of
            // their subcategory; only this bill's category 4 and 5 lines are read.
            string SelSql = @"SELECT CASE WHEN a.MaterialCategory=5 THEN '01' ELSE sp.ParamText END AS Prefix,sh.ProjectCode,sp.ParamValueName,
                            a.* 
                            FROM SH_StoreHouseBillDetail a WITH(NOLOCK)
                            LEFT JOIN SH_StoreHouseBill b WITH(NOLOCK) ON a.StoreHouseBillID=b.ID
                            LEFT JOIN dbo.SH_StoreHouse sh WITH(NOLOCK) ON b.StoreHouseID=sh.ID
                            LEFT JOIN System_ParamValue sp WITH(NOLOCK) ON a.MaterialCategoryS=sp.ParamValueID AND sp.ParamTypeID='3050520601'
                            WHERE b.ID=" + BillID + " AND a.MaterialCategory IN (4,5)";
            DataTable tb = new DataTable();
            DataSource.Query(SelSql, null, tb);

            string DelSql = " DELETE SH_StoreHouseBillDetail WHERE StoreHouseBillID=" + BillID + " AND MaterialCategory IN (4,5) \n";

            if (tb!=null &&tb.Rows.Count > 0)
            {
                // The project code is taken from the first row; every row belongs to the same bill
                // and so to the same store house, so one check covers all of them.
                string ProjectCode = PublicFuction.CNullToStr(tb.Rows[0]["ProjectCode"]);
                if (string.IsNullOrEmpty(ProjectCode))
                {
                    rc.Code = -100;
                    rc.Summary = "仓库项目代码为空，请联系管理员维护！";
                    return rc;
                }
                foreach (DataRow dr in tb.Rows)
                {
                    if (string.IsNullOrEmpty(PublicFuction.CNullToStr(dr["Prefix"])))
                    {
                        rc.Code = -100;
                        rc.Summary = PublicFuction.CNullToStr(dr["ParamValueName"])+"资产类别编码未维护，请联系管理员维护！";
                        return rc;
                    }
                    // The prefix is Y + project code + "-01-" + category prefix; for example,
                    // project P1 with category prefix 02 gives YP1-01-02.
                    string Prefix = "Y" + ProjectCode + "-01-"+PublicFuction.CNullToStr(dr["Prefix"]);
                    int Amount = PublicFuction.CNullToInt(dr["Amount"]);
                    decimal Balance = PublicFuction.CNullToDec(dr["Balance"]);
                    decimal NoTaxAmount = PublicFuction.CNullToDec(dr["NoTaxAmount"]);
                    decimal TempBalance = PublicFuction.CNullToDec(dr["Balance"]);
                    decimal TempNoTaxAmount = PublicFuction.CNullToDec(dr["NoTaxAmount"]);
                    OutStoreHouseBillDetailEntity obj = new OutStoreHouseBillDetailEntity();
                    obj = ConvertHelper<OutStoreHouseBillDetailEntity>.FillModel(dr);
                        // A single-unit line is copied as is and keeps any asset code it already
                        // has; a code is generated only when it is blank.
                        if (Amount == 1)
                        {
                            OutStoreHouseBillDetailEntity objNew = new OutStoreHouseBillDetailEntity();
                            objNew = CommonBll.DeepCopy<OutStoreHouseBillDetailEntity>(obj);
                            //检查是否有资产编码，没有则生成
                            if (string.IsNullOrEmpty(objNew.AssetCode))
                            {
                                objNew.AssetCode = GenerateAssetCode(Prefix, PublicFuction.CNullToInt(dr["MaterialCategory"]));
                                if (string.IsNullOrEmpty(objNew.AssetCode))
                                {
                                    rc.Code = -100;
                                    rc.Summary = "资产编码生成失败，请重试！";
                                    return rc;
                                }
                            }
                            AssetList.Add(objNew);
                        }
                        else
                        {
                            // A line of N units becomes N single-unit lines, each given a new
                            // code. A line with Amount 0 or less adds nothing here, so it is
                            // deleted below without a replacement.
                            for (int i = 0; i < Amount; i++)
                            {
                                OutStoreHouseBillDetailEntity objNew = new OutStoreHouseBillDetailEntity();
                                objNew = CommonBll.DeepCopy<OutStoreHouseBillDetailEntity>(obj);
                                // Each unit gets Balance/N rounded to two decimals through F2
                                // formatting; for example, 100 over 3 gives 33.33.
                                objNew.Balance = PublicFuction.CNullToDec((Balance / Amount).ToString("F2"));
                                objNew.NoTaxAmount = PublicFuction.CNullToDec((NoTaxAmount / Amount).ToString("F2"));
                                // For example, 100 over 3: the first two units get 33.33 each,
                                // leaving 33.34 for the last.
                                if (i + 1 == Amount)
                                {
                                    //最后一条取剩余金额，保证合计不变
                                    objNew.Balance = TempBalance;
                                    objNew.NoTaxAmount = TempNoTaxAmount;
                                }
                                objNew.Amount = 1;
                                objNew.AssetCode = GenerateAssetCode(Prefix, PublicFuction.CNullToInt(dr["MaterialCategory"]));
                                // The running remainders drop by each assigned share and reach
                                // zero after the last unit.
                                TempBalance = TempBalance - objNew.Balance;
                                TempNoTaxAmount = TempNoTaxAmount - objNew.NoTaxAmount;
                                if (string.IsNullOrEmpty(objNew.AssetCode))
                                {
                                    rc.Code = -100;
                                    rc.Summary = "资产编码生成失败，请重试！";
                                    return rc;
                                }
                                AssetList.Add(objNew);
                            }
                        }
                }
                // Codes are joined as a quoted, comma-separated list for the SQL IN clause.
                string AssetCodeStr = "";
                foreach (OutStoreHouseBillDetailEntity item in AssetList)
                {
                    AssetCodeStr += SqlText(item.AssetCode) + ",";
                }
                if (AssetCodeStr.Length > 0) AssetCodeStr = AssetCodeStr.Substring(0, AssetCodeStr.Length - 1);
                // A code already used on a line of any other bill aborts the split; this bill's
                // own lines are excluded because they are about to be replaced.
                if (CheckIsExistAssetCode(AssetCodeStr, BillID)&& AssetCodeStr.Length > 0)
                {
                    rc.Code = -100;
                    rc.Summary = "资产编号生成失败，存在生成了重复的资产编码，请联系管理员！";
                    return rc;
                }
                // The delete heads the batch, so the old category 4 and 5 lines are removed in the
                // same Execute call that inserts the split ones.
                string InsertSql = DelSql;
                int ResetCount = 0;
                InsertSql += " INSERT INTO Sh_StoreHouseBillDetail(StoreHouseBillID,OrderID,MaterialID,BatchNo,Price,NoTaxPrice,Amount,Balance,NoTaxAmount,UpdateUserID,Remark,CostCheckItemID,DrawUserID,FromDetialID,DrawUserName,MaterialRemark,ApplyBillDetailID,MaterialCategory,AssetCode,NCUsage,MaterialCategoryS) VALUES \n";
                foreach (OutStoreHouseBillDetailEntity item in AssetList)
                {
                    OutStoreHouseBillDetailEntity obj = item;
                    if (ResetCount != 0) InsertSql += ",";
                    // OrderID is set to the 0-based position in AssetList. MaterialID and
                    // UpdateUserID are inserted unquoted, while free-text fields have their single
                    // quotes doubled.
                    InsertSql += "(" + BillID + "," + SqlText(ResetCount) + "," + obj.MaterialID + "," + SqlText(obj.BatchNo) + "," + SqlText(obj.Price) + "," + SqlText(obj.NoTaxPrice) + "," + SqlText(obj.Amount) + "," + SqlText(obj.Balance) + "," + SqlText(obj.NoTaxAmount) + "," + obj.UpdateUserID + ",'" + PublicFuction.CNullToStr(obj.Remark).Replace("'", "''") + "'," + SqlText(obj.CostCheckItemID) + "," + SqlText(obj.DrawUserID) + "," + SqlText(obj.FromDetialID) + ",'" + PublicFuction.CNullToStr(obj.DrawUserName).Replace("'", "''") + "','" + PublicFuction.CNullToStr(obj.MaterialRemark).Replace("'", "''") + "'," + SqlText(obj.ApplyBillDetailID) + "," + SqlText(obj.MaterialCategory) + "," + SqlText(obj.AssetCode) + "," + SqlText(obj.NCUsage) + "," + SqlText(obj.MaterialCategoryS) + ")";
                    ResetCount++;
                }
                rc = DataSource.Execute(InsertSql, null);
            }
            return rc;
        }

        /// <summary>
        /// Wraps the value's string form in single quotes with embedded quotes doubled; a null
        /// value becomes ''.
        /// </summary>
        private static string SqlText(object value)
        {
            return "'" + Convert.ToString(value).Replace("'", "''") + "'";
        }
        
        #endregion

        #region 资产生成相关
        /// <summary>
        /// //检查资产编码是否有且重复
        /// </summary>
        /// <param name="AssetCodeList"></param>
        /// <returns></returns>
        public bool CheckIsExistAssetCode(string AssetCodeList, long BillID)
        {
            // Counts lines on other bills whose AssetCode is in the list, which must already be
            // quoted and comma separated.
            string Sql = @"SELECT COUNT(0) FROM SH_StoreHouseBillDetail WITH(NOLOCK) WHERE AssetCode IN (" + AssetCodeList + ") AND StoreHouseBillID != " + BillID;
            DataTable dt = new DataTable();
            DataSource.Query(Sql, null, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                if (PublicFuction.CNullToInt(dt.Rows[0][0]) > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        ///生成相关
        /// </summary>
        /// <param name="Prefix"></param>
        public string GenerateAssetCode(string Prefix, int MaterialCategory)
        {
            string AssetCode = "";
            try
            {
                DataTable dt = new DataTable();
                ParameterList paramConfig = new ParameterList();
                paramConfig.addParameter("@Prefix", Prefix);
                paramConfig.addParameter("@MaterialCategory", SqlDbType.Int, 32, MaterialCategory);
                paramConfig.addParameter("@CreateUserID", SqlDbType.Int, 64, SystemUsers.UserID);
                // The procedure's first column of the first row is the new code; no row, or any
                // exception, yields an empty string, which the callers treat as failure.
                DataSource.RunProc("Proc_SH_AssetCode_Create", paramConfig, dt);
                if (dt.Rows.Count > 0)
                {
                    AssetCode = PublicFuction.CNullToStr(dt.Rows[0][0]);
                }
            }
            catch (Exception)
            {
            }
            return AssetCode;
        }
        #endregion
        

    }
}
