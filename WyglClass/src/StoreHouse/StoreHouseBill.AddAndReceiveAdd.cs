/*
 * Creates warehouse in/out bills by building one T-SQL batch that inserts a SH_StoreHouseBill
 * header and its Sh_StoreHouseBillDetail rows, writes link rows to the source order or apply-buy
 * detail, and can also update reference prices and SH_MaterialBalance stock. add parses
 * '&'-delimited detail strings from a form, and AddByReceive and BatchAddByReceive build details
 * from arrival receipts. All of these end in the full addBill overload, which picks a bill-number
 * rule, runs the month-closing, duplicate and buy-bill checks, then executes everything inside one
 * transaction. The integer inStoreHouseType chosen by the callers decides the numbering rule, the
 * link table and the price source. The codes -101 and -1 to -4 mark rejections made before the
 * batch runs.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using BelleRia;
using BelleRia.Base;
using WyglClass.StoreHouse.Model;

namespace WyglClass.StoreHouse
{
    public partial class StoreHouseBill : BusinessBase
    {
        /// <summary>
        /// 入出库添加单据
        /// </summary>
        /// <param name="BillNo">单据编号</param>
        /// <param name="IsManuCode">是否使用自定义编码</param>
        /// <param name="BuyBillID">物品订单号</param>
        /// <param name="InOutOpDate">出入库时间</param>
        /// <param name="Flag">业务标志</param>
        /// <param name="StoreHouseID">仓库ID</param>
        /// <param name="PurveyID">供应商ID</param>
        /// <param name="PurveyCompanyName">供应商全称</param>
        /// <param name="IsEstimated">是否暂估单</param>
        /// <param name="InOutUserID">出入库经办人</param>
        /// <param name="CreateUserID">制单人</param>
        /// <param name="UpdateUserID">更新人</param>
        /// <param name="Remark">备注</param>
        /// <param name="InvoiceNo">发票编号</param>
        /// <param name="BillDetails">单据明细</param>
        /// <param name="ManuBillNo">手工编号</param>
        /// <param name="BillType">票据类型</param>
        /// <param name="FileID">附件ID</param>
        /// <param name="RelateDepartmentID">关联部门</param>
        /// <param name="BuyBillNo">请购单编号</param>
        /// <returns></returns>
        public int add(
                string BillNo, bool IsManuCode, string BuyBillID, string InOutOpDate, string Flag,
                string StoreHouseID, string PurveyID, string PurveyCompanyName, string IsEstimated,
                string InOutUserID, string CreateUserID, string UpdateUserID, string Remark, string InvoiceNo,
                string[] BillDetails, string ManuBillNo, string BillType, long FileID, string RelateDepartmentID, string BuyBillNo)
        {
            // Each detail string is split on '&' by position: 0 source detail ID, 1 material code,
            // 3 price, 4 amount, 5 balance, 6 remark, 7 to 9 supplier name, ID and phone, 10 and
            // 11 production and valid dates, then optional fields 12 to 21. Position 2 is not
            // read, because BatchNo comes from IsManuCode instead.
            List<StoreHouseBillDetailEntity> details = new List<StoreHouseBillDetailEntity>();
            if (BillDetails != null)
            {
                int cnt = 0;
                // Collects each detail's raw MaterialCategory text followed by a comma for the
                // asset mix check below; categories 5 and 7 give "5,7,".
                string guid = "";
                foreach (string item in BillDetails)
                {
                    cnt++;
                    string BuyBillDetailID = item.Split('&')[0];
                    string MaterialCode = item.Split('&')[1];
                    // With a manual code the bill number also serves as the batch number.
                    // Otherwise the batch is left empty, and addBill later fills any empty BatchNo
                    // with the final BillNo.
                    string BatchNo = IsManuCode ? BillNo : "";
                    string Price = item.Split('&')[3];
                    string Amount = item.Split('&')[4];
                    string Balance = item.Split('&')[5];
                    string Remark2 = item.Split('&')[6];
                    string Purvey = item.Split('&')[7];
                    string PurveyID2 = item.Split('&')[8];
                    string PurveyPhone = item.Split('&')[9];
                    string ProductDate = item.Split('&')[10];
                    string ValidDate = item.Split('&')[11];
                    string NoTaxAmount = "";
                    string TaxRate = "";
                    string NoTaxPrice = "";
                    string ActualUnit = "";
                    string ActualAmount = "";
                    string ActualPrice = "";
                    string ActualNoTaxPrice = "";
                    string Usage = "";
                    string UseDepartment = "";
                    string MaterialCategory = "";
                    // The extended fields 15 to 21 are read only when the string has more than 15
                    // parts. Fields 12 to 14 have their own guards below: a 14-part string yields
                    // NoTaxAmount and TaxRate but no NoTaxPrice, and a 15-part string adds
                    // NoTaxPrice.
                    if (item.Split('&').Length > 15)
                    {
                        ActualUnit = item.Split('&')[15];
                        ActualAmount = item.Split('&')[16];
                        ActualPrice = item.Split('&')[17];
                        ActualNoTaxPrice = item.Split('&')[18];
                        Usage = item.Split('&')[19];
                        UseDepartment = item.Split('&')[20];
                        MaterialCategory = item.Split('&')[21];
                    }
                    if (item.Split('&').Length > 13)
                    {
                        NoTaxAmount = item.Split('&')[12];
                        TaxRate = item.Split('&')[13];
                    }
                    if (item.Split('&').Length > 14)
                    {
                        NoTaxPrice = item.Split('&')[14];
                    }
                    StoreHouseBillDetailEntity detail = new StoreHouseBillDetailEntity();
                    // Flag "9021" marks a buy-order entry, so the first field is stored as a
                    // buy-bill detail ID. For any other flag it is stored as an apply-buy detail
                    // ID. addBill reads BuyBillDetailID for type 3 and ApplyBuyBillDetailID for
                    // type 1, matching the type chosen below.
                    if (Flag == "9021")
                    {
                        detail.BuyBillDetailID = PublicFuction.CNullToInt64(BuyBillDetailID);
                    }
                    else
                    {
                        detail.ApplyBuyBillDetailID = PublicFuction.CNullToInt64(BuyBillDetailID);
                    }

                    detail.MaterialCode = MaterialCode;
                    detail.BatchNo = BatchNo;
                    detail.Price = PublicFuction.CNullToDec(Price);
                    detail.Amount = PublicFuction.CNullToDec(Amount);
                    detail.Balance = PublicFuction.CNullToDec(Balance);
                    detail.Remark = Remark2;
                    detail.Purvey = Purvey;
                    detail.PurveyID = PublicFuction.CNullToInt(PurveyID2);
                    detail.PurveyPhone = PurveyPhone;
                    detail.ProductDate = PublicFuction.CNullToDate(ProductDate);
                    detail.ValidDate = PublicFuction.CNullToDate(ValidDate);
                    detail.NoTaxAmount = PublicFuction.CNullToDec(NoTaxAmount);
                    detail.TaxRate = PublicFuction.CNullToStr(TaxRate);
                    detail.NoTaxPrice = PublicFuction.CNullToDec(NoTaxPrice);
                    detail.ActualUnit = ActualUnit;
                    detail.ActualAmount = PublicFuction.CNullToDec(ActualAmount);
                    detail.ActualPrice = PublicFuction.CNullToDec(ActualPrice);
                    detail.ActualNoTaxPrice = PublicFuction.CNullToDec(ActualNoTaxPrice);
                    detail.Usage = Usage;
                    detail.UseDepartment = UseDepartment;
                    // The entity gets the category as an int, while guid keeps the raw text for
                    // the SQL check.
                    detail.MaterialCategory = PublicFuction.CNullToInt(MaterialCategory);
                    guid += MaterialCategory + ",";
                    details.Add(detail);
                }

                //资产分类及非资产分类不能混单(资产用途参数配置时)
                string paramValue = PublicFuction.CNullToStr(new BelleRia.Ado.SystemParamValue().getParamValue("30502020", "30"));
                // When system parameter 30502020/30 is "1", one bill may not mix asset and
                // non-asset categories. The query splits the collected categories and the asset
                // category list held in parameter 30502020/11, and returns one distinct IsAssets
                // value for each kind present. Two rows mean both kinds occur: categories "5,7"
                // with asset list "5" give rows 1 and 0, so the bill is rejected with -101.
                if (paramValue == "1")
                {
                    // Drops the trailing comma, so "5,7," becomes "5,7".
                    guid = guid.Substring(0, guid.Length - 1);
                    string sql = "DECLARE @strAssets VARCHAR(50)\r\n                        SELECT @strAssets=ParamValue FROM System_ParamValue WHERE ParamTypeID = '30502020' AND ParamValueID='11'\r\n                        SELECT DISTINCT CASE WHEN ff.AssetsCategoryID IS NULL THEN 0 ELSE 1 END AS IsAssets\r\n                        FROM (Select F1 AS MaterialCategory From f_splitstr('" + SqlText(guid) + "',',')) a  LEFT JOIN (Select F1 AS AssetsCategoryID From f_splitstr(@strAssets,',')) ff ON a.MaterialCategory = ff.AssetsCategoryID";
                    DataTable dt4 = new DataTable();
                    BelleRia.DataSource.Query(sql, null, dt4);
                    if (dt4 != null && dt4.Rows.Count > 1)
                    {
                        return -101;
                    }
                }
            }

            // Maps the entry to an addBill type. Flag 9021 is a buy-order entry (3), a BuyBillID
            // other than "0" is a requisition issue against apply-buy details (1), and anything
            // else is the generic module (0).
            int inStoreHouseType = 0;
            if (Flag == "9021")
            {
                inStoreHouseType = 3;
            }
            else if (BuyBillID != "0")
            {
                inStoreHouseType = 1;
            }
            else
            {
                inStoreHouseType = 0;
            }
            // ArrivalBillID is 0 because form bills are not tied to an arrival receipt. Only the
            // Code of the ReturnCode comes back. Any FileID that addBill allocates stays inside
            // this method, because add receives FileID by value.
            return addBill(BillNo, IsManuCode, BuyBillID, inStoreHouseType, InOutOpDate, Flag,
                StoreHouseID, PurveyID, PurveyCompanyName, IsEstimated,
                InOutUserID, CreateUserID, UpdateUserID, Remark, InvoiceNo, BillType, details, ManuBillNo, 0, RelateDepartmentID, BuyBillNo, ref FileID).Code;
        }


        /// <summary>
        /// 根据接收单批量插入入库单
        /// </summary>
        public List<ArrivalReceiveAddResultEntity> BatchAddByReceive(List<ArrivalReceiveEntity> receiveList)
        {
            // Receipts are processed in list order, each through its own addBill transaction. A
            // rejected receipt shows its code in that entry's Result and the loop moves on, while
            // receipts already processed stay committed.
            List<ArrivalReceiveAddResultEntity> resultList = new List<ArrivalReceiveAddResultEntity>();

            for (int i = 0; i < receiveList.Count; i++)
            {
                ArrivalReceiveAddResultEntity result = AddByReceive(receiveList[i]);
                resultList.Add(result);
            }
            return resultList;
        }

        /// <summary>
        /// 根据接收单插入入库单
        /// </summary>
        public ArrivalReceiveAddResultEntity AddByReceive(ArrivalReceiveEntity item)
        {
            Material m = new Material();
            // Whether bill numbers are editable sets IsManuCode. When it is false, addBill
            // generates the number from rule 30502060 for type 2.
            bool IsManuCode = IsStoreHouseBillNoEditable();
            // The store house and the supplier are taken from the arrival bill header, not from
            // the receipt.
            ArrivalBillEntity receive = new ArrivalBill().Query(item.ArrivalBillID);
            string StoreHouseID = receive.StoreHouseID.ToString();
            List<StoreHouseBillDetailEntity> cList = new List<StoreHouseBillDetailEntity>();
            ArrivalBillDetail detail = new ArrivalBillDetail();
            if (item.DetailList != null)
            {
                // Each receipt line becomes a detail that carries only the arrival detail ID, the
                // received count as Amount and the material ID. For type 2, addBill works out the
                // price, material code and balance in SQL from the linked apply-buy detail.
                foreach (ArrivalReceiveDetailEntity receiveDetail in item.DetailList)
                {
                    StoreHouseBillDetailEntity cDetail = new StoreHouseBillDetailEntity();
                    cDetail.ArrivalBillDetailID = receiveDetail.BillDetailID;
                    cDetail.Amount = (decimal)receiveDetail.MaterialReceiveCount;
                    cDetail.MaterialID = receiveDetail.MaterialID;
                    cList.Add(cDetail);
                }
            }
            // A FileID of 0 makes addBill allocate a new attachment ID, which comes back through
            // ref and is copied into the result.
            long FileID = 0;
            // Calls the 20-argument overload, which supplies an empty BillType and BuyBillNo. It
            // passes type 2, flag "9020", BuyBillID "0", IsEstimated "0", RelateDepartmentID "0"
            // and the current time as the operation date. The current system user is both creator
            // and updater, and the receiving user is the in/out handler.
            ReturnCode result = addBill("", IsManuCode, "0", 2, DateTimeExtend.ToDateTimeString(DateTimeExtend.ToSqlDateTime(DateTime.Now)), "9020",
                StoreHouseID, receive.PurveyID.ToString(), receive.PurveyName, "0",
                item.ReceiveUserID.ToString(), BelleRia.Ado.SystemUsers.UserID.ToString(), BelleRia.Ado.SystemUsers.UserID.ToString(), item.Remark, "", cList, "", item.ArrivalBillID, "0", ref FileID);

            ArrivalReceiveAddResultEntity addResult = new ArrivalReceiveAddResultEntity();
            addResult.ArrivalBillID = item.ArrivalBillID;
            addResult.FileID = FileID;
            // OpDateTime is read after addBill returns, so it is slightly later than the operation
            // date written to the bill.
            addResult.OpDateTime = DateTime.Now;
            addResult.Result = result;
            return addResult;
        }

        /// <summary>
        /// Shorter overload that forwards with BillType and BuyBillNo set to empty strings. With an
        /// empty BuyBillNo, the buy-bill check in the full overload looks for BillNo ''.
        /// </summary>
        public ReturnCode addBill(
                string BillNo, bool IsManuCode, string BuyBillID, int inStoreHouseType, string InOutOpDate, string Flag,
                string StoreHouseID, string PurveyID, string PurveyCompanyName, string IsEstimated,
                string InOutUserID, string CreateUserID, string UpdateUserID, string Remark, string InvoiceNo,
                List<StoreHouseBillDetailEntity> BillDetails, string ManuBillNo, long ArrivalBillID, string RelateDepartmentID, ref long FileID)
        {
            return addBill(BillNo, IsManuCode, BuyBillID, inStoreHouseType, InOutOpDate, Flag,
                StoreHouseID, PurveyID, PurveyCompanyName, IsEstimated,
                InOutUserID, CreateUserID, UpdateUserID, Remark, InvoiceNo, "", BillDetails, ManuBillNo, ArrivalBillID, RelateDepartmentID, "", ref FileID);
        }

        /// <summary>
        /// 入出库添加单据
        /// </summary>
        /// <param name="BillNo">单据编号</param>
        /// <param name="IsManuCode">是否使用自定义编码</param>
        /// <param name="BuyBillID">物品订单号</param>
        /// <param name="InOutOpDate">出入库时间</param>
        /// <param name="Flag">业务标志</param>
        /// <param name="StoreHouseID">仓库ID</param>
        /// <param name="PurveyID">供应商ID</param>
        /// <param name="PurveyCompanyName">供应商全称</param>
        /// <param name="IsEstimated">是否暂估单</param>
        /// <param name="InOutUserID">出入库经办人</param>
        /// <param name="CreateUserID">制单人</param>
        /// <param name="UpdateUserID">更新人</param>
        /// <param name="Remark">备注</param>
        /// <param name="InvoiceNo">发票编号</param>
        /// <param name="BillType">票据类型</param>
        /// <param name="BillDetails">单据明细</param>
        /// <param name="ManuBillNo">手工编号</param>
        /// <param name="FileID">附件ID</param>
        /// <param name="RelateDepartmentID">关联部门</param>
        /// <param name="BuyBillNo">请购单编号</param>
        /// <returns></returns>
        public ReturnCode addBill(
                string BillNo, bool IsManuCode, string BuyBillID,int inStoreHouseType, string InOutOpDate, string Flag,
                string StoreHouseID, string PurveyID, string PurveyCompanyName, string IsEstimated,
                string InOutUserID, string CreateUserID, string UpdateUserID, string Remark, string InvoiceNo,string BillType,
                List<StoreHouseBillDetailEntity> BillDetails, string ManuBillNo, long ArrivalBillID, string RelateDepartmentID,string BuyBillNo, ref long FileID)
        {
            // Code 100 only matters for the early exits. A run that reaches the batch returns the
            // ReturnCode from DataSource.Execute instead.
            ReturnCode rc = new ReturnCode();
            rc.Code = 100;
            // Without a manual code, the numbering rule depends on the type. For types 0, 1 and 3,
            // BillNo must hold three '&'-separated parts, which go to ConfirmRoleCode under their
            // own rule. Type 2 ignores the incoming BillNo and takes a fresh code from rule
            // 30502060 with '&' removed. Any other type keeps BillNo as given.
            if (!IsManuCode)
            {
                //inStoreHouseType 0:（通用模块）代表出（入）库，1:领用出库   2：物品接收入库  3：请购单入库
                if (inStoreHouseType == 0)//通用模块入库
                {
                    BillNo = PublicFuction.ConfirmRoleCode("30502020", BillNo.Split('&')[0], BillNo.Split('&')[1], BillNo.Split('&')[2]);
                }
                else if (inStoreHouseType == 1)//领用出库
                {
                    BillNo = PublicFuction.ConfirmRoleCode("30502015", BillNo.Split('&')[0], BillNo.Split('&')[1], BillNo.Split('&')[2]);
                }
                else if (inStoreHouseType == 2)//物品接收入库
                {
                    BillNo = PublicFuction.GetRoleCode(null, "30502060").Replace("&", "");
                }
                else if (inStoreHouseType == 3)//请购单入库
                {
                    BillNo = PublicFuction.ConfirmRoleCode("30502017", BillNo.Split('&')[0], BillNo.Split('&')[1], BillNo.Split('&')[2]);
                }
            }

            // Parameter 30502020/4 = "1" turns on the month-closing guard for the operation date
            // and store house. The bill is rejected with -1 if that month is already closed and
            // with -2 if the previous month is not yet closed.
            if (new BelleRia.Ado.SystemParamValue().getParamValue("30502020", "4") == "1")//当月关帐时不允许开单
            {
                if (MonthClosing.IsThisMonthClosing(InOutOpDate, StoreHouseID, "0"))
                {
                    rc.Code = -1;
                    return rc;
                }
                else
                {
                    if (!MonthClosing.IsLastMonthClosing(InOutOpDate, StoreHouseID, "0"))
                    {
                        rc.Code = -2;
                        return rc;
                    }
                }
            }
            //判断单据编号是否已存在
            if (IsExistBillNo(BillNo))
            {
                rc.Code = -3;
                return rc;
            }
            // 出库时，判断是否存在请购单
            if (new BelleRia.Ado.SystemParamValue().getParamValue("30502020", "5") == "1")
            {
                DataTable dt = new DataTable();
                string checkSql = @"SELECT  count(0) FROM  SH_MaterialBuyBillDetail b with(nolock)  
                            LEFT JOIN SH_MaterialBuyBill c with(nolock) ON b.MaterialBuyBillID = c.ID
                            WHERE c.States =1 AND c.BillNo='" + SqlText(BuyBillNo) + "'";
                BelleRia.DataSource.Query(checkSql, null, dt);
                if (dt.Rows.Count == 1 && PublicFuction.CNullToInt(dt.Rows[0][0]) > 0)
                {
                    rc.Code = -4;
                    return rc;
                }
            }
            // isEstimated (parameter 30502010/1) decides whether the header is inserted as already
            // checked and whether stock balances are posted. isRefPrice (parameter 3050201510/1)
            // decides whether Sh_Material.RefPrice follows the bill price.
            string isEstimated = new BelleRia.Ado.SystemParamValue().getParamValue("30502010", "1");
            string isRefPrice = new BelleRia.Ado.SystemParamValue().getParamValue("3050201510", "1");//自动更新计划价   
            // InOutOpDate must be parseable by DateTime.Parse, or an exception is thrown before
            // anything is written. The four-digit year and two-digit month go to DoPreMonthClosing
            // for this store house before the bill batch runs.
            string syear = DateTime.Parse(InOutOpDate).ToString("yyyy");
            string smonth = DateTime.Parse(InOutOpDate).ToString("MM");
            new MonthClosing().DoPreMonthClosing(syear, smonth, UpdateUserID, StoreHouseID);
            // A nonzero FileID from the caller is kept. A FileID of 0 requests a new one, which
            // flows back to the caller through ref.
            if (FileID == 0)
            {
                FileID = new BelleRia.Ado.SystemFile().getFileId();
            }
            string sql = "";
            // fileName is the header column that receives BuyBillID: MaterialBuyBillID for
            // buy-order entries (type 3), BuyBillID for every other type.
            string fileName = "BuyBillID";
            if (inStoreHouseType == 3)
            {
                fileName = "MaterialBuyBillID";
            }
            // When isEstimated is "0", the header is inserted already checked, with IsCheck 1, the
            // current user as checker and the server time as check date. Otherwise these columns
            // are left out. In both forms, StoreHouseID fills both StoreHouseID and
            // InStoreHouseID.
            if (isEstimated == "0")
            {
                sql = "INSERT INTO SH_StoreHouseBill(BillNo," + fileName + ",StoreHouseID,InStoreHouseID,InOutOpdate,BusinessFlag,InOutUserID,PurveyID,PurveyCompanyName,CreateUserID,UpdateUserID,Remark,InvoiceNo,BillType,IsEstimated,ManuBillNo,IsCheck,CheckUserID,CheckDate,ArrivalBillID,FileID,RelateDepartmentID,BuyBillNo) "
                    + "VALUES('" + SqlText(BillNo) + "'," + SqlNumber(BuyBillID) + "," + SqlNumber(StoreHouseID) + "," + SqlNumber(StoreHouseID) + ",'" + SqlText(InOutOpDate) + "','" + SqlText(Flag) + "'," + SqlNumber(InOutUserID) + "," + SqlNumber(PurveyID) + ",'" + SqlText(PurveyCompanyName) + "'," + SqlNumber(CreateUserID) + "," + SqlNumber(UpdateUserID) + ",'" + SqlText(Remark) + "','" + SqlText(InvoiceNo) + "','" + SqlText(BillType) + "'," + SqlNumber(IsEstimated) + ",'" + SqlText(ManuBillNo) + "',1,'" + BelleRia.Ado.SystemUsers.UserID + "',getdate()," + ArrivalBillID + "," + FileID + ",'" + SqlText(RelateDepartmentID) + "','" + SqlText(BuyBillNo) + "') ";
            }
            else
            {
                sql = "INSERT INTO SH_StoreHouseBill(BillNo," + fileName + ",StoreHouseID,InStoreHouseID,InOutOpdate,BusinessFlag,InOutUserID,PurveyID,PurveyCompanyName,CreateUserID,UpdateUserID,Remark,InvoiceNo,BillType,IsEstimated,ManuBillNo,ArrivalBillID,FileID,RelateDepartmentID,BuyBillNo) "
                    + "VALUES('" + SqlText(BillNo) + "'," + SqlNumber(BuyBillID) + "," + SqlNumber(StoreHouseID) + "," + SqlNumber(StoreHouseID) + ",'" + SqlText(InOutOpDate) + "','" + SqlText(Flag) + "'," + SqlNumber(InOutUserID) + "," + SqlNumber(PurveyID) + ",'" + SqlText(PurveyCompanyName) + "'," + SqlNumber(CreateUserID) + "," + SqlNumber(UpdateUserID) + ",'" + SqlText(Remark) + "','" + SqlText(InvoiceNo) + "','" + SqlText(BillType) + "'," + SqlNumber(IsEstimated) + ",'" + SqlText(ManuBillNo) + "'," + ArrivalBillID + "," + FileID + ",'" + SqlText(RelateDepartmentID) + "','" + SqlText(BuyBillNo) + "') ";
            }
            //物品接收入库
            if (inStoreHouseType == 2)
            {
                // For a receipt, the arrival bill is marked checked (CheckState 1) in the same
                // batch as the header, so both commit or roll back together.
                sql += " update SH_MaterialArrivalBill set MaterialCheckDate = getdate(),CheckState=1,UpdateUserID=" + SqlNumber(UpdateUserID) + ",UpdateDateTime=getdate() where ID=" + ArrivalBillID;
            }

            // The T-SQL variables are declared once for the whole batch and reassigned for each
            // detail line.
            StringBuilder sb = new StringBuilder("declare @MaterialID bigint \r\ndeclare @BillID bigint \r\ndeclare @MaterialCode varchar(100) \r\ndeclare @Price money \r\ndeclare @Balance money \r\ndeclare @Amount decimal(18,4) \r\ndeclare @NoTaxAmount decimal(18,4) \r\ndeclare @TaxRate varchar(20) \r\ndeclare @NoTaxPrice decimal(18,6) \r\ndeclare @RefPrice money \r\ndeclare @count int \r\ndeclare @MaterialCategory int \r\n");
            if (BillDetails != null)
            {
                int cnt = 0;
                foreach (StoreHouseBillDetailEntity item in BillDetails)
                {
                    cnt++;
                    // An empty batch number defaults to the final BillNo. This changes the
                    // caller's own entity objects.
                    if (String.IsNullOrEmpty(item.BatchNo))
                    {
                        item.BatchNo = BillNo;
                    }

                    sb.AppendLine(@" SELECT @Amount=" + item.Amount);
                    sb.AppendLine(@" SELECT @NoTaxAmount=" + PublicFuction.CNullToDec(item.NoTaxAmount));
                    sb.AppendLine(@" SELECT @TaxRate='" + SqlText(PublicFuction.CNullToStr(item.TaxRate)) + "'");
                    // For type 3 the category is the value already parsed from the form. Other
                    // types read it from SH_Material, by ID when MaterialID is positive (as for
                    // receipts) and by MaterialCode otherwise.
                    if (inStoreHouseType == 3)
                    {
                        sb.AppendLine(@" SELECT @MaterialCategory=" + item.MaterialCategory);
                    }
                    else
                    {
                        sb.AppendLine(@" SELECT @MaterialCategory=MaterialCategory FROM SH_Material WHERE " + (item.MaterialID > 0 ? "ID='" + item.MaterialID + "'" : "MaterialCode='" + SqlText(item.MaterialCode) + "'"));
                    }
                    sb.AppendLine(@" SELECT @NoTaxPrice=" + PublicFuction.CNullToDec(item.NoTaxPrice));

                    // Receipt details carry only MaterialID and Amount. The price therefore comes
                    // from the apply-buy detail linked to the arrival detail, the code comes from
                    // the material, and the balance is computed: price 6 and amount 4 give a
                    // balance of 24. Other types take the price and balance from the entity and
                    // look up MaterialID by code.
                    if (inStoreHouseType == 2)
                    {
                        sb.AppendLine(@" SELECT @MaterialID=" + item.MaterialID);
                        sb.AppendLine(@" SELECT @Price= b.Price from SH_MaterialArrivalBillDetail a,SH_MaterialApplyBuyBillDetail b where a.MaterialApplyBuyBillDetailID = b.ID and a.ID=" + item.ArrivalBillDetailID);
                        sb.AppendLine(@" SELECT @MaterialCode=a.MaterialCode from Sh_Material a where a.ID=@MaterialID");
                        sb.AppendLine(@" SELECT @Balance=@Price*@Amount");
                    }
                    else
                    {
                        sb.AppendLine(@" SELECT @MaterialID=ID FROM Sh_Material WHERE MaterialCode='" + SqlText(item.MaterialCode) + "'");
                        sb.AppendLine(@" SELECT @Price=" + item.Price);
                        sb.AppendLine(@" SELECT @MaterialCode='" + SqlText(item.MaterialCode) + "'");
                        sb.AppendLine(@" SELECT @Balance=" + item.Balance);
                    }
                    // @BillID is found by BillNo in the header inserted earlier in this same
                    // batch, which is how each detail links to it.
                    sb.AppendLine(@" SELECT @BillID=ID FROM SH_StoreHouseBill where BillNo='" + SqlText(BillNo) + "'");
                    sb.AppendLine(@" INSERT INTO Sh_StoreHouseBillDetail(StoreHouseBillID,OrderID,MaterialID,BatchNo,Price,Amount,Balance,NoTaxAmount,TaxRate,NoTaxPrice,UpdateUserID,Remark,Purvey,PurveyPhone,ProductDate,ValidDate,PurveyID,ActualUnit,ActualAmount,ActualPrice,ActualNoTaxPrice,MaterialCategory,Usage,UseDepartment)");
                    // OrderID is the 1-based position of the detail in the list, so three details
                    // get 1, 2 and 3.
                    sb.AppendLine("Values(@BillID," + cnt + ",@MaterialID,'" + SqlText(BillNo) + "'," +
                        "@Price,@Amount,@Balance," +
                        "@NoTaxAmount,@TaxRate,@NoTaxPrice," +
                        SqlNumber(UpdateUserID) + ",'" + SqlText(item.Remark) + "','" + SqlText(item.Purvey) + "'," +
                        "'" + SqlText(item.PurveyPhone) + "','" + DateTimeExtend.ToDateTimeString(DateTimeExtend.ToSqlDateTime(item.ProductDate)) + "','" + DateTimeExtend.ToDateTimeString(DateTimeExtend.ToSqlDateTime(item.ValidDate)) + "','" + item.PurveyID + "'," +
                        "'" + SqlText(item.ActualUnit) + "'," + item.ActualAmount + "," + item.ActualPrice + "," + item.ActualNoTaxPrice + ",@MaterialCategory,'" + SqlText(item.Usage) + "','" + SqlText(item.UseDepartment) + "') ");
                    // Type 1 adds a link row to the apply-buy detail and stamps that detail with
                    // the bill ID. Type 2 writes the received amount back to the arrival detail.
                    // Type 3 adds a link row to the buy-order detail and stamps both the bill ID
                    // and the category on it.
                    if (inStoreHouseType == 1)
                    {
                        sb.AppendLine(@"INSERT INTO SH_StoreHouseBill_ApplyBuyDetail(StoreHouseBillID,MaterialApplyBuyDetailID,Price,Amount,Balance) ");
                        sb.AppendLine(@" VALUES(@BillID," + item.ApplyBuyBillDetailID + ",@Price,@Amount,@Balance)");
                        sb.AppendLine(@" Update SH_MaterialApplyBuyBillDetail SET StoreHouseBillID=@BillID WHERE ID=" + item.ApplyBuyBillDetailID);
                    }
                    else if (inStoreHouseType == 2)
                    {
                        sb.AppendLine(@" update SH_MaterialArrivalBillDetail set MaterialReceiveCount=@Amount,UpdateUserID=" + SqlNumber(UpdateUserID) + ",UpdateDateTime = getdate() where ID=" + item.ArrivalBillDetailID);
                    }
                    else if (inStoreHouseType == 3)
                    {
                        sb.AppendLine(@"INSERT INTO SH_StoreHouseBill_BuyDetail(StoreHouseBillID,MaterialBuyDetailID,Price,Amount,Balance) ");
                        sb.AppendLine(@" VALUES(@BillID," + item.BuyBillDetailID + ",@Price,@Amount,@Balance)");
                        sb.AppendLine(@" Update SH_MaterialBuyBillDetail SET StoreHouseBillID=@BillID,MaterialCategory=@MaterialCategory WHERE ID=" + item.BuyBillDetailID);
                    }
                    // With automatic reference price on, the material's RefPrice is overwritten
                    // with this line's price when they differ; a null RefPrice counts as 0 in that
                    // comparison.
                    if (isRefPrice == "1")
                    {
                        sb.AppendLine(@"  select @RefPrice = RefPrice from Sh_Material WHERE MaterialCode=@MaterialCode ");
                        sb.AppendLine(@"  Update Sh_Material set RefPrice=@Price WHERE MaterialCode=@MaterialCode And isnull(RefPrice,0)<>@Price");
                    }
                    // Stock is posted only when isEstimated is "0". The SH_MaterialBalance row for
                    // this material, store house and batch is added to, or inserted if none
                    // exists. For example, Amount 10 and Balance 50 plus a line of amount 4 and
                    // balance 24 at price 6 become Amount 14 and Balance 74, with Price replaced
                    // by 6. UpdateDate is the application server's clock as text.
                    if (isEstimated == "0")
                    {
                        sb.AppendLine(@" SELECT @count=COUNT(*) FROM SH_MaterialBalance WHERE MaterialID=@MaterialID AND StoreHouseID=" + SqlNumber(StoreHouseID) + " AND BatchNo='" + SqlText(item.BatchNo) + "' IF @count>0 UPDATE SH_MaterialBalance SET " +
                            "Amount=Amount+(@Amount),Balance=Balance+(@Balance),Price=@Price,UpdateUserID=" + SqlNumber(UpdateUserID) + ",UpdateDate='" + DateTime.Now.ToString() + "' " +
                            "WHERE MaterialID=@MaterialID AND StoreHouseID=" + SqlNumber(StoreHouseID) + " AND BatchNo='" + SqlText(item.BatchNo) + "' ELSE INSERT INTO SH_MaterialBalance(MaterialID,BatchNo,StoreHouseID,Amount,Balance,Price,UpdateUserID) VALUES(" +
                            "@MaterialID,'" + SqlText(item.BatchNo) + "'," + SqlNumber(StoreHouseID) + ",@Amount,@Balance,@Price," + SqlNumber(UpdateUserID) + ") \r\n");
                    }
                }
            }
            sql += sb.ToString();
            // XACT_ABORT makes any runtime error roll back the whole transaction. The header,
            // details, link rows, price and balance updates therefore commit together or not at
            // all.
            sql = "SET XACT_ABORT ON \r\nBEGIN TRANSACTION \r\n" + sql + " \r\nCOMMIT TRANSACTION";
            return BelleRia.DataSource.Execute(sql, null);
            }
        /// <summary>
        /// Forwards to the longer overload with BillSource 0, RelateDepartmentID "0" and an empty
        /// BuyBillNo.
        /// </summary>
        public ReturnCode addBill(
            string BillNo, bool IsManuCode, string BuyBillID,int inStoreHouseType, string InOutOpDate,
            string BalanceDate, string InvoiceDate,string sBillType, string Flag, string StoreHouseID, string PurveyID, string PurveyCompanyName, string IsEstimated,
            string InOutUserID, string CreateUserID, string UpdateUserID, string Remark, string InvoiceNo,
            List<StoreHouseBillDetailEntity> BillDetails, string ManuBillNo, long ArrivalBillID, ref long FileID, string TableName1, string BusinessID)
        {
            return addBill(BillNo, IsManuCode, BuyBillID, inStoreHouseType, InOutOpDate, BalanceDate, InvoiceDate, sBillType, Flag, StoreHouseID, PurveyID, 
                PurveyCompanyName, IsEstimated, InOutUserID, CreateUserID, UpdateUserID, Remark, InvoiceNo, BillDetails, ManuBillNo, 
                ArrivalBillID, ref FileID, TableName1, BusinessID, 0,"0","");

        }
        /// <summary>
        /// Forwards every argument and adds a trailing empty string for the overload that takes one
        /// more parameter.
        /// </summary>
        public ReturnCode addBill(
            string BillNo, bool IsManuCode, string BuyBillID,int inStoreHouseType, string InOutOpDate,
            string BalanceDate, string InvoiceDate,string sBillType, string Flag, string StoreHouseID, string PurveyID, string PurveyCompanyName, string IsEstimated,
            string InOutUserID, string CreateUserID, string UpdateUserID, string Remark, string InvoiceNo,
            List<StoreHouseBillDetailEntity> BillDetails, string ManuBillNo, long ArrivalBillID, ref long FileID, string TableName1, string BusinessID, int BillSource,
            string RelateDepartmentID,string BuyBillNo)
        {
            return addBill(BillNo, IsManuCode, BuyBillID, inStoreHouseType, InOutOpDate, BalanceDate, InvoiceDate, sBillType, Flag, StoreHouseID, PurveyID,
                PurveyCompanyName, IsEstimated, InOutUserID, CreateUserID, UpdateUserID, Remark, InvoiceNo, BillDetails, ManuBillNo,
                ArrivalBillID, ref FileID, TableName1, BusinessID, BillSource, RelateDepartmentID, BuyBillNo, "");
        }

        /// <summary>
        /// Escapes a value for a single-quoted T-SQL literal by doubling each quote, so a'b becomes
        /// a''b. A null value stays null, and concatenating it produces no text.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Wraps the escaped text as CONVERT(bigint, '...'), so "12" becomes CONVERT(bigint, '12').
        /// The conversion happens in SQL Server, so a non-numeric value fails there, and inside
        /// addBill's transaction that error rolls back the batch.
        /// </summary>
        private static string SqlNumber(string value)
        {
            return "CONVERT(bigint, '" + SqlText(value) + "')";
        }
    }
}
