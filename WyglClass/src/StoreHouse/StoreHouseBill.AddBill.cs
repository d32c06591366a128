/*
 * Builds one SQL Server batch that inserts a stock-in bill header and one detail row per line
 * item. The batch also updates related arrival or apply-buy records, the material reference price
 * and the running balance ledger, and it runs inside a transaction that rolls back on the first
 * @@Error. Before building the batch, addBill settles the bill number, checks month-closing rules
 * and duplicate bill numbers, runs a pre-closing step and assigns a file id. After a successful
 * run it can find the new bill through QuerySimple and pass it to InBillCheck. EscapeSqlText and
 * ToSqlNumber format the caller values placed in the batch.
 */
using System;
using System.Data;
using System.Collections.Generic;
using BelleRia;
using BelleRia.Base;
using BelleRia.Ado;
using WyglClass.StoreHouse.Model;
using System.Text;
using System.Web;
using System.Globalization;

namespace WyglClass.StoreHouse
{
    public partial class StoreHouseBill : BusinessBase
    {
        /// <summary>
        /// 增加单据
        /// </summary>
        /// <param name="BillNo">单据编号</param>
        /// <param name="IsManuCode">是否手工输入单据编号</param>
        /// <param name="BuyBillID">采购单据ID</param>
        /// <param name="inStoreHouseType">入库类型</param>
        /// <param name="DeliveryOrderCode">供应商送货单编号</param>
        public ReturnCode addBill(string BillNo, bool IsManuCode, string BuyBillID, int inStoreHouseType, string InOutOpDate,
            string BalanceDate, string InvoiceDate, string sBillType, string Flag, string StoreHouseID, string PurveyID,
            string PurveyCompanyName, string IsEstimated, string InOutUserID, string CreateUserID,
            string UpdateUserID, string Remark, string InvoiceNo, List<StoreHouseBillDetailEntity> BillDetails
            , string ManuBillNo, long ArrivalBillID, ref long FileID, string TableName1, string BusinessID,
            int BillSource, string RelateDepartmentID, string BuyBillNo, string DeliveryOrderCode)
        {
            // Early exits return this object with a negative code: -1 when InOutOpDate falls in a
            // closed month, -2 when the previous month is not closed, -3 when the final bill
            // number already exists. The normal path returns the ReturnCode from
            // DataSource.Execute instead.
            ReturnCode flag = new ReturnCode();
            flag.Code = 100;
            // Keeps the caller's bill number before it is replaced by a generated one, so that
            // detail lines carrying this original value as their batch can be renamed to the final
            // number further down.
            string inBillNo = BillNo;
            //编码规则设置
            if (!IsManuCode)
            {
                // For automatic numbering, types 0 and 1 expect BillNo as three '&'-separated
                // parts, for example "A&B&C" gives A, B and C, and pass them to ConfirmRoleCode
                // under a rule key chosen by type. With fewer than two '&' the Split indexing
                // throws IndexOutOfRangeException. Other types keep BillNo as passed.
                if (inStoreHouseType == 0)//采购物资
                {
                    BillNo = PublicFuction.ConfirmRoleCode("30502020", BillNo.Split('&')[0], BillNo.Split('&')[1], BillNo.Split('&')[2]);

                }
                else if (inStoreHouseType == 1)//物资申领
                {
                    BillNo = PublicFuction.ConfirmRoleCode("30502015", BillNo.Split('&')[0], BillNo.Split('&')[1], BillNo.Split('&')[2]);
                }
                else if (inStoreHouseType == 2)
                {
                    // Type 2 ignores the passed value and draws a new code from GetRoleCode,
                    // stripping every '&' from it.
                    BillNo = PublicFuction.GetRoleCode(null, "30502060").Replace("&", "");
                }
            }


            //检查结账情况
            if (new SystemParamValue().getParamValue("30502020", "4") == "1")
            {
                //禁止操作当月的单据
                if (MonthClosing.IsThisMonthClosing(InOutOpDate, StoreHouseID, "0"))
                {
                    // Both closing checks run only when the system parameter read above is "1";
                    // otherwise bills may be added in any month.
                    flag.Code = -1;
                    return flag;
                }

                //禁止月账没结上月账的单据
                if (!MonthClosing.IsLastMonthClosing(InOutOpDate, StoreHouseID, "0"))
                {
                    flag.Code = -2;
                    return flag;
                }
            }


            //检查单据号是否重复
            if (IsExistBillNo(BillNo))
            {
                // The duplicate check uses the final, possibly generated, bill number rather than
                // the caller's input.
                flag.Code = -3;
                return flag;
            }

            // mBalanceMode "0" makes the header be saved as already checked and makes each line
            // update SH_MaterialBalance at once; any other value skips both.
            // CheckMaterialPriceChange "1" enables the reference price update for each line.
            string mBalanceMode = new SystemParamValue().getParamValue("30502010", "1");
            string CheckMaterialPriceChange = new SystemParamValue().getParamValue("3050201510", "1");//物资入库物资价格修改时保存物资档案中的价格

            //入库反结账
            string Year = System.DateTime.Parse(InOutOpDate).ToString("yyyy");
            // Year and Month are four- and two-digit strings, so a date in March gives Month "03".
            // DoPreMonthClosing is called before the batch runs and outside its transaction, so it
            // is not undone if the batch later rolls back.
            string Month = System.DateTime.Parse(InOutOpDate).ToString("MM");

            //月结
            new MonthClosing().DoPreMonthClosing(Year, Month, UpdateUserID, StoreHouseID);

            //归档计划文件
            if (FileID == 0)
            {
                // FileID is a ref parameter: when the caller passes 0, a new id is fetched here,
                // written back to the caller and stored in the header row.
                FileID = new SystemFile().getFileId();
            }

            //供应商到货单编号不可重复
            string strSql = "";
            // DeliveryOrderCode must not be null, because .Length is read. An empty code skips the
            // check; otherwise the batch jumps to Err before inserting anything when any existing
            // bill already has this code, so the whole batch rolls back.
            if (DeliveryOrderCode.Length > 0)
            {
                strSql = strSql + @"IF EXISTS (SELECT 1 FROM SH_StoreHouseBill WITH(NOLOCK) WHERE DeliveryOrderCode='" + EscapeSqlText(DeliveryOrderCode) + @"')
                         BEGIN
                            goto Err
                         END ";
            }

            if (mBalanceMode == "0")
            {
                // This variant also sets IsCheck=1, CheckUserID to the current user and CheckDate
                // to the server time. StoreHouseID fills both the StoreHouseID and InStoreHouseID
                // columns.
                strSql = strSql + @"INSERT INTO SH_StoreHouseBill(BillNo,BuyBillID,StoreHouseID,InStoreHouseID,InOutOpdate,
                BalanceDate,InvoiceDate,BillType,BusinessFlag,InOutUserID,PurveyID,PurveyCompanyName,CreateUserID,UpdateUserID,Remark,
                InvoiceNo,IsEstimated,ManuBillNo,IsCheck,CheckUserID,CheckDate,ArrivalBillID,FileID,BillSource,RelateDepartmentID,
                BuyBillNo,DeliveryOrderCode) VALUES('" + EscapeSqlText(BillNo) + @"'," + ToSqlNumber(BuyBillID) + @"," + ToSqlNumber(StoreHouseID) + @"," + ToSqlNumber(StoreHouseID) + @",'" + EscapeSqlText(InOutOpDate) + @"',";
                // A null or empty BalanceDate becomes SQL NULL rather than an empty string;
                // InvoiceDate below follows the same rule.
                if (!string.IsNullOrEmpty(BalanceDate))
                {
                    strSql = strSql + @"'" + EscapeSqlText(BalanceDate) + @"',";
                }
                else
                {
                    strSql = strSql + @"null,";
                }

                if (!string.IsNullOrEmpty(InvoiceDate))
                {
                    strSql = strSql + @"'" + EscapeSqlText(InvoiceDate) + @"',";
                }
                else
                {
                    strSql = strSql + @"null,";
                }

                // The values must stay in the same order as the column list above. ArrivalBillID
                // and FileID are written as raw numbers, and BillSource is written as a quoted
                // string.
                strSql = strSql + @"'" + EscapeSqlText(sBillType) + @"','" + EscapeSqlText(Flag) + @"'," + ToSqlNumber(InOutUserID) + @"," + ToSqlNumber(PurveyID) + @",
                            '" + EscapeSqlText(PurveyCompanyName) + @"'," + ToSqlNumber(CreateUserID) + @"," + ToSqlNumber(UpdateUserID) + @",'" + EscapeSqlText(Remark) + @"','" + EscapeSqlText(InvoiceNo) + @"'," + ToSqlNumber(IsEstimated) + @"
                            ,'" + EscapeSqlText(ManuBillNo) + @"',1,'" + SystemUsers.UserID + @"',getdate()," + ArrivalBillID + "," + FileID + ",'"
                                + BillSource + "','" + EscapeSqlText(RelateDepartmentID) + "','" + EscapeSqlText(BuyBillNo) + @"','" + EscapeSqlText(DeliveryOrderCode) + @"') ";
            }
            else
            {
                // Same insert without IsCheck, CheckUserID and CheckDate, so those columns are
                // left to the table's defaults or NULL.
                strSql = strSql + @"INSERT INTO SH_StoreHouseBill(BillNo,BuyBillID,StoreHouseID,InStoreHouseID,InOutOpdate,
                BalanceDate,InvoiceDate,BillType,BusinessFlag,InOutUserID,PurveyID,PurveyCompanyName,CreateUserID,UpdateUserID,Remark,
                InvoiceNo,IsEstimated,ManuBillNo,"
                   + "ArrivalBillID,FileID,BillSource,RelateDepartmentID,BuyBillNo,DeliveryOrderCode) VALUES('" + EscapeSqlText(BillNo) + @"'," + ToSqlNumber(BuyBillID) + @"," + ToSqlNumber(StoreHouseID) + @"," + ToSqlNumber(StoreHouseID) + @",'" + EscapeSqlText(InOutOpDate) + @"',";
                if (!string.IsNullOrEmpty(BalanceDate))
                {
                    strSql = strSql + @"'" + EscapeSqlText(BalanceDate) + @"',";
                }
                else
                {
                    strSql = strSql + @" null,";
                }

                if (!string.IsNullOrEmpty(InvoiceDate))
                {
                    strSql = strSql + @"'" + EscapeSqlText(InvoiceDate) + @"',";
                }
                else
                {
                    strSql = strSql + @"null,";
                }
                strSql = strSql + @"'" + EscapeSqlText(sBillType) + @"','" + EscapeSqlText(Flag) + @"'," + ToSqlNumber(InOutUserID) + @"," + ToSqlNumber(PurveyID) + @",
                              '" + EscapeSqlText(PurveyCompanyName) + @"'," + ToSqlNumber(CreateUserID) + @"," + ToSqlNumber(UpdateUserID) + @",'" + EscapeSqlText(Remark) + @"','" + EscapeSqlText(InvoiceNo) + @"'," + ToSqlNumber(IsEstimated) + @",'" + EscapeSqlText(ManuBillNo) + @"',"
                             + ArrivalBillID + "," + FileID + ",'" + BillSource + "','" + EscapeSqlText(RelateDepartmentID) + "','" + EscapeSqlText(BuyBillNo) + @"','" + EscapeSqlText(DeliveryOrderCode) + @"') ";
            }
            // The header insert and each detail, arrival, price and balance statement are followed
            // by an @@Error check that jumps to Err.
            strSql = strSql + @" if @@Error<>0  goto Err ";


            // For type 2 the arrival bill named by ArrivalBillID is stamped with the current check
            // date and CheckState=1 in the same transaction.
            if (inStoreHouseType == 2)
            {
                strSql = strSql + @" update SH_MaterialArrivalBill set MaterialCheckDate = getdate(),CheckState=1,UpdateUserID=" + ToSqlNumber(UpdateUserID) + @",UpdateDateTime=getdate() where ID=" + ArrivalBillID + @" if @@Error<>0  goto Err ";
            }

            // These T-SQL variables are declared once for the whole batch and reassigned by each
            // detail line in turn.
            StringBuilder strSqlList = new StringBuilder(@"declare @MaterialID bigint 
declare @BillID bigint 
declare @MaterialCode varchar(100) 
declare @Price money 
declare @Balance money 
declare @Amount decimal(18,4) 
declare @RefPrice money 
declare @count int 
declare @MaterialCategory int 
");

            // With a null or empty BillDetails the batch holds only the header statements plus
            // these declarations.
            if (BillDetails != null)
            {
                int orderID = 0;
                foreach (StoreHouseBillDetailEntity detailItem in BillDetails)
                {
                    // orderID numbers the lines from 1 in list order and is written to the detail
                    // OrderID column.
                    orderID = orderID + 1;
                    // Lines with no batch, or with the number passed in before it was drawn, take
                    // the bill number as their batch. That keeps the balance key below non-empty.
                    if (string.IsNullOrEmpty(detailItem.BatchNo) || detailItem.BatchNo == inBillNo)
                    {
                        // This assignment changes the caller's entity objects, so after the call
                        // their BatchNo holds the final bill number.
                        detailItem.BatchNo = BillNo;
                    }

                    // For type 2 the price comes from the apply-buy detail linked to the arrival
                    // detail, and Balance is computed as Price*Amount, so a price of 2.5 and an
                    // amount of 4 gives 10. Other types take Price and Balance as supplied and
                    // look up the material id by code.
                    strSqlList.AppendLine(" SELECT @Amount=" + ToSqlNumber(detailItem.Amount));
                    if (inStoreHouseType == 2)
                    {
                        strSqlList.AppendLine(" SELECT @MaterialID=" + ToSqlNumber(detailItem.MaterialID));
                        strSqlList.AppendLine(" SELECT @Price= b.Price from SH_MaterialArrivalBillDetail a,SH_MaterialApplyBuyBillDetail b where a.MaterialApplyBuyBillDetailID = b.ID and a.ID=" + ToSqlNumber(detailItem.ArrivalBillDetailID));
                        strSqlList.AppendLine(" SELECT @MaterialCode=a.MaterialCode from Sh_Material a where a.ID=@MaterialID");
                        strSqlList.AppendLine(" SELECT @Balance=@Price*@Amount");
                    }
                    else
                    {
                        strSqlList.AppendLine(" SELECT @MaterialID=ID FROM Sh_Material WHERE MaterialCode='" + EscapeSqlText(detailItem.MaterialCode) + "'");
                        strSqlList.AppendLine(" SELECT @Price=" + ToSqlNumber(detailItem.Price));
                        strSqlList.AppendLine(" SELECT @MaterialCode='" + EscapeSqlText(detailItem.MaterialCode) + "'");
                        strSqlList.AppendLine(" SELECT @Balance=" + ToSqlNumber(detailItem.Balance));
                    }
                    // @BillID is read back by BillNo for each line. This works because the header
                    // insert ran earlier in the same transaction.
                    strSqlList.AppendLine(" SELECT @BillID=ID FROM SH_StoreHouseBill where BillNo='" + EscapeSqlText(BillNo) + "'");
                    // A positive MaterialCategory on the line wins; zero or below falls back to
                    // the material master's value.
                    if (detailItem.MaterialCategory > 0)
                    {
                        strSqlList.AppendLine(" SELECT @MaterialCategory='" + detailItem.MaterialCategory + "'");
                    }
                    else
                    {
                        strSqlList.AppendLine(" SELECT @MaterialCategory=MaterialCategory FROM SH_Material WHERE MaterialCode='" + EscapeSqlText(detailItem.MaterialCode) + "'");
                    }
                    // ProductDate and ValidDate pass through DateTimeExtend before being quoted
                    // into the VALUES list.
                    strSqlList.AppendLine(@" INSERT INTO Sh_StoreHouseBillDetail(StoreHouseBillID,OrderID,MaterialID,BatchNo,
Price,Amount,Balance,NoTaxPrice,NoTaxAmount,TaxRate,Application,UpdateUserID,Remark,Purvey,PurveyPhone,ProductDate,ValidDate,PurveyID,
ActualUnit,ActualAmount,ActualPrice,ActualNoTaxPrice,MaterialCategory,Usage,UseDepartment,DeliveryOrderDetailCode)");
                    // The detail BatchNo column is written from detailItem.BatchNo, the same value
                    // the balance ledger below uses.
                    strSqlList.AppendLine("Values(@BillID," + orderID + @",@MaterialID,'" + EscapeSqlText(detailItem.BatchNo) + @"',@Price,@Amount,@Balance,"
+ ToSqlNumber(detailItem.NoTaxPrice) + @",'" + EscapeSqlText(detailItem.NoTaxAmount) + @"','" + EscapeSqlText(detailItem.TaxRate)
+ @"','" + EscapeSqlText(detailItem.Application) + @"'," + ToSqlNumber(UpdateUserID) + @",'" + EscapeSqlText(detailItem.Remark)
+ @"','" + EscapeSqlText(detailItem.Purvey) + @"','" + EscapeSqlText(detailItem.PurveyPhone) + @"','" + DateTimeExtend.ToDateTimeString(
DateTimeExtend.ToSqlDateTime(detailItem.ProductDate)) + @"','" + DateTimeExtend.ToDateTimeString(DateTimeExtend.ToSqlDateTime(detailItem.ValidDate)) + @"','" + EscapeSqlText(detailItem.PurveyID) + @"','"
+ EscapeSqlText(detailItem.ActualUnit) + "'," + ToSqlNumber(detailItem.ActualAmount) + "," + ToSqlNumber(detailItem.ActualPrice) + "," + ToSqlNumber(detailItem.ActualNoTaxPrice)
+ @",@MaterialCategory,'" + EscapeSqlText(detailItem.Usage) + "','" + EscapeSqlText(detailItem.UseDepartment) + "','" + EscapeSqlText(detailItem.DeliveryOrderDetailCode) + @"') if @@Error<>0  goto Err ");
                    // Type 1 links each line to its apply-buy detail through
                    // SH_StoreHouseBill_ApplyBuyDetail, then stamps the new bill id back onto that
                    // apply-buy detail.
                    if (inStoreHouseType == 1)
                    {
                       
                        strSqlList.AppendLine(@"INSERT INTO SH_StoreHouseBill_ApplyBuyDetail(StoreHouseBillID,MaterialApplyBuyDetailID
,Price,Amount,Balance) ");
                        strSqlList.AppendLine(" VALUES(@BillID," + ToSqlNumber(detailItem.ApplyBuyBillDetailID) + ",@Price,@Amount,@Balance) if @@Error<>0  goto Err ");
                        strSqlList.AppendLine(" Update SH_MaterialApplyBuyBillDetail SET StoreHouseBillID=@BillID WHERE ID=" + ToSqlNumber(detailItem.ApplyBuyBillDetailID) + " if @@Error<>0  goto Err ");
                        
                    }
                    else if (inStoreHouseType == 2)
                    {
                       
                        // Type 2 records the line amount as the received count on the matching
                        // arrival detail.
                        strSqlList.AppendLine(" update SH_MaterialArrivalBillDetail set MaterialReceiveCount=@Amount,UpdateUserID=" + ToSqlNumber(UpdateUserID) + @",UpdateDateTime = getdate() where ID=" + ToSqlNumber(detailItem.ArrivalBillDetailID) + " if @@Error<>0  goto Err ");
                    }

                    //当物资的价格发生变化的时候，保存修改后的价格
                    if (inStoreHouseType != 3)
                    {
                        // The old RefPrice is read first so the log can show old and new values.
                        // The update treats a NULL RefPrice as 0. The log row is written only when
                        // @RefPrice<>@Price, so a NULL old price produces an update but no log
                        // row. HttpContext.Current must exist; outside an HTTP request this line
                        // throws.
                        if (CheckMaterialPriceChange == "1")
                        {
                            strSqlList.AppendLine("  select @RefPrice = RefPrice from Sh_Material WHERE MaterialCode=@MaterialCode ");
                            strSqlList.AppendLine("  Update Sh_Material set RefPrice=@Price WHERE MaterialCode=@MaterialCode And isnull(RefPrice,0)<>@Price if @@Error<>0  goto Err ");
                            strSqlList.AppendLine("  IF (@RefPrice<>@Price) BEGIN ");
                            strSqlList.AppendLine("  INSERT INTO System_OperationLog(UserID,Summary,OperatorDate,IP,TypeID) SELECT " + SystemUsers.UserID.ToString() + ",'员工['+A.UserName+']修改物资编号['+@MaterialCode+']的单价，从['+CONVERT(VARCHAR(50),@RefPrice)+']修改为['+convert(varchar,@Price) +']',getdate(),'" + HttpContext.Current.Request.UserHostAddress + "',null FROM SYSTEM_USERS A WHERE USERID =" + SystemUsers.UserID.ToString() + "  ");
                            strSqlList.AppendLine("  END ");
                        }
                    }
                    
                    //写入零库存台账
                    if (mBalanceMode == "0")//实时统计
                    {
                        // The ledger is keyed by material, store house and batch. An existing row
                        // has the amount and balance added and its price replaced, so 10 units
                        // worth 50 plus a line of 4 worth 20 gives 14 worth 70. UpdateDate is the
                        // application server's local time, formatted in the current culture.
                        strSqlList.AppendLine(@" SELECT @count=COUNT(*) FROM SH_MaterialBalance WHERE MaterialID=@MaterialID AND StoreHouseID=" +
ToSqlNumber(StoreHouseID) + @" AND BatchNo='" + EscapeSqlText(detailItem.BatchNo) + @"' IF @count>0 UPDATE SH_MaterialBalance SET Amount=Amount+(@Amount),Balance=Balance+(@Balance),
Price=@Price,UpdateUserID=" + ToSqlNumber(UpdateUserID) + @",UpdateDate='" + DateTime.Now.ToString() + @"' WHERE MaterialID=@MaterialID AND StoreHouseID=" + ToSqlNumber(StoreHouseID) + @" 
AND BatchNo='" + EscapeSqlText(detailItem.BatchNo) + @"' ELSE INSERT INTO SH_MaterialBalance(MaterialID,BatchNo,StoreHouseID,Amount,Balance,Price,UpdateUserID)
 VALUES(@MaterialID,'" + EscapeSqlText(detailItem.BatchNo) + "'," + ToSqlNumber(StoreHouseID) + @",@Amount,@Balance,@Price," + ToSqlNumber(UpdateUserID) + @") if @@Error<>0  goto Err 
");
                    }
                }

            }

            // The detail statements come after the header and arrival statements so that the
            // @BillID lookups can find the inserted header.
            strSql = strSql + strSqlList.ToString();

            // Only the exact table name "SR_Services" adds the work-order link. @BillID is set
            // only inside the detail loop, so with no lines it is still NULL here.
            if (TableName1 == "SR_Services")
            {
                //绑定单据到工单去

                strSql = strSql + @" INSERT INTO Wygl_Charge_Business_RefDetail(BusinessTableName,BusinessID,ReferTableName,ReferID) VALUES('" + TableName1 + @"'," + ToSqlNumber(BusinessID) + @",'SH_StoreHouseBill',@BillID) if @@Error<>0  goto Err ";

            }
            // On success the batch commits and returns before reaching the Err label; any goto Err
            // rolls back every statement above.
            strSql = "BEGIN TRANSACTION " + strSql +
                     " COMMIT TRANSACTION return Err: ROLLBACK TRANSACTION return";

            ReturnCode r = DataSource.Execute(strSql);
            // ReturnData carries the final bill number whatever the code, so callers can learn a
            // generated number.
            r.ReturnData = BillNo;

            //物资入库如果状态是已出库，须立即出具出入库单，更新物资库存
            if (r.Code > 0 && Flag == "9027")
            {
                // When the batch succeeded and Flag is "9027", the bill is looked up by number.
                // InBillCheck runs only for exactly one match, after the commit and outside that
                // transaction.
                DataTable dt = QuerySimple(" AND a.BillNo='" + EscapeSqlText(BillNo) + "'");
                if (dt.Rows.Count == 1)
                {
                    new StoreHouseBill().InBillCheck(dt.Rows[0]["ID"].ToString(), CreateUserID, UpdateUserID);
                }
            }
            return r;
        }

        /// <summary>
        /// strWhere is appended verbatim after "WHERE 1=1", so it must begin with AND. Only the ID
        /// and BusinessFlag columns are returned, read with NOLOCK.
        /// </summary>
        public DataTable QuerySimple(string strWhere)
        {
            string strSql = @"SELECT a.ID,a.BusinessFlag FROM SH_StoreHouseBill a WITH (NOLOCK) WHERE 1=1 " + strWhere;


            DataTable dt = new DataTable();
            DataSource.Query(strSql, dt);

            return dt;
        }

        /// <summary>
        /// Doubles every apostrophe so the text can sit inside a quoted SQL literal, for example
        /// it's becomes it''s. A null value yields an empty string.
        /// </summary>
        private static string EscapeSqlText(object value)
        {
            string text = Convert.ToString(value);
            return text == null ? "" : text.Replace("'", "''");
        }

        /// <summary>
        /// Accepts invariant-culture decimals, including sign, exponent and surrounding spaces, and
        /// returns the original text unchanged, so "1e3" is written as is. The word null in any
        /// case passes through and becomes SQL NULL. An empty or non-numeric value throws
        /// ArgumentException, which aborts addBill before any SQL runs.
        /// </summary>
        private static string ToSqlNumber(object value)
        {
            string text = Convert.ToString(value) ?? "";
            decimal number;
            if (decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                || string.Equals(text.Trim(), "null", StringComparison.OrdinalIgnoreCase))
            {
                return text;
            }
            throw new ArgumentException("Value is not a number: " + text);
        }

    }
}
