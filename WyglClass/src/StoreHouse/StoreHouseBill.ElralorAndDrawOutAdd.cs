/*
 * Records stock bills in the database by building one T-SQL batch per bill and sending it through
 * BelleRia.DataSource.Execute. addBillForElralor writes an inbound bill: a header row, its detail
 * rows, links to purchase or arrival documents, optional reference-price changes with a log row,
 * and optional balance-table upserts. The addDrawOut overloads write outbound draw bills; the
 * shorter ones only fill defaults and forward to longer ones. Both paths work out BillNo first,
 * stop with negative codes when month-closing or duplicate checks fail, then wrap the concatenated
 * statements in BEGIN/COMMIT TRANSACTION. Detail statements find the header through @BillID,
 * looked up by BillNo, so the header INSERT must come first in the batch.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BelleRia.Base;
using System.Data;
using BelleRia;
using System.Web;
using WyglClass.StoreHouse.Model;
using Newtonsoft.Json;
using System.Linq;

namespace WyglClass.StoreHouse
{
    /// <summary>
    /// 入库单
    /// </summary>
    public partial class StoreHouseBill : BusinessBase
    {
        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="BillNo">单据编号</param>
        /// <param name="IsManuCode">单据编号是否手动输入,true is manual,false is not manual</param>
        /// <param name="BuyBillID">材料采购单ID</param>
        /// <param name="inStoreHouseType">入库类型0:无单入库1:采购入库2:到货单入库</param>
        /// <param name="InOutOpDate">经手时间</param>
        /// <param name="CloseAccountDate">记账日期</param>
        /// <param name="BalanceDate">结账日期</param>
        /// <param name="InvoiceDate">票据日期</param>
        /// <param name="sBillType">单据类型0:手动1:自动</param>
        /// <param name="Flag">标志(此选项可定义为入库、出库,采购,损耗等2:采购3:销售4:调拨5:盘点11:损耗)</param>
        /// <param name="StoreHouseID">仓库编码ID</param>
        /// <param name="PurveyID">供应商编码</param>
        /// <param name="PurveyCompanyName">供应商名称</param>
        /// <param name="IsEstimated">是否暂估,0暂估1非暂估</param>
        /// <param name="InOutUserID">经手员编码ID</param>
        /// <param name="CreateUserID">操作用户</param>
        ///	<param name="UpdateUserID">更新用户</param>
        /// <param name="Remark">备注</param>
        /// <param name="InvoiceNo">发票单号</param>
        /// <param name="BillDetails">StoreHouseBillDetailEntity List单据明细实体表集合</param>
        /// <param name="ManuBillNo">单据编号</param>
        /// <param name="ArrivalBillID">到货单编号</param>
        /// <returns>ReturnCode状态码定义</returns>
        public ReturnCode addBillForElralor(string BillNo, bool IsManuCode, string BuyBillID, int inStoreHouseType,
              string InOutOpDate, string CloseAccountDate
            , string BalanceDate, string InvoiceDate, string sBillType, string Flag,
            string StoreHouseID, string PurveyID, string PurveyCompanyName, string IsEstimated,
            string InOutUserID, string CreateUserID, string UpdateUserID, string Remark,
            string InvoiceNo, List<StoreHouseBillDetailEntity> BillDetails, string ManuBillNo, long ArrivalBillID, ref long FileID
            , string TableName1, string BusinessID, int BillSource, string RelateDepartmentID, string BuyBillNo, string ZALVADORFinanceCompany, string SSBNCProjectName, string SSBNCProjectCode)
        {

            // Any early exit returns rc with Code -1, -2 or -3. Otherwise the method returns the
            // ReturnCode that Execute produces for the batch. FileID is passed by ref, so a newly
            // allocated id reaches the caller.
            ReturnCode rc = new ReturnCode();
            rc.Code = 100;
          
            // For an automatic number, types 0 and 1 expect BillNo as three '&'-separated parts;
            // "A&B&C" passes A, B and C to ConfirmRoleCode. Fewer than three parts throws
            // IndexOutOfRangeException. Type 2 ignores the passed BillNo and takes GetRoleCode
            // with '&' removed. Any other type keeps BillNo exactly as passed.
            if (!IsManuCode)
            {

                if (inStoreHouseType == 0)
                {
                    BillNo = BelleRia.Base.PublicFuction.ConfirmRoleCode("30502020",
                     BillNo.Split('&')[0], BillNo.Split('&')[1], BillNo.Split('&')[2]);
                }
                else if (inStoreHouseType == 1)
                {
                    BillNo = BelleRia.Base.PublicFuction.ConfirmRoleCode("30502015",
                     BillNo.Split('&')[0],
                     BillNo.Split('&')[1], BillNo.Split('&')[2]);
                }
                else if (inStoreHouseType == 2)
                {
                    BillNo = BelleRia.Base.PublicFuction.GetRoleCode(null, "30502060").Replace("&", "");
                }
                
            }
            // The month-closing checks run only when this parameter value is "1". They use
            // InOutOpDate as received, before it is reformatted further down.
            BelleRia.Ado.SystemParamValue spv = new BelleRia.Ado.SystemParamValue();
            string CheckMonthType = spv.getParamValue("30502020", "4");
           
            //入库环节月结验证
            if (CheckMonthType == "1")
            {
                //已月结 返回状态数-1
                if (MonthClosing.IsThisMonthClosing(InOutOpDate, StoreHouseID, "0"))
                {
                    rc.Code = -1;
                    return rc;
                }
                //未上月结 返回状态数-2
                if (!MonthClosing.IsLastMonthClosing(InOutOpDate, StoreHouseID, "0"))
                {
                    rc.Code = -2;
                    return rc;
                }
            }
            //单据编号重复性 返回状态数-3
            if (IsExistBillNo(BillNo))
            {
                rc.Code = -3;
                return rc;
            }

            // A value of "0" here selects the header column set that includes the check columns,
            // and also turns on the SH_MaterialBalance upsert for each detail row.
            string UpdateAmountBalanceParamvalue = new BelleRia.Ado.SystemParamValue().getParamValue("30502010", "1");

            // A value of "1" enables the reference-price update and log statements for each detail
            // row, except for type 3.
            string RefPriceUpdateParamvalue = new BelleRia.Ado.SystemParamValue().getParamValue("3050201510", "1");


            // DateTime.Parse throws FormatException on text it cannot read. A date in March yields
            // Mon "03", because "MM" is always two digits.
            string Years = System.DateTime.Parse(InOutOpDate).ToString("yyyy");//计算入库的年月格式
            string Mon = System.DateTime.Parse(InOutOpDate).ToString("MM");

            // This call runs on its own, before the batch is built, so it is not part of the
            // BEGIN/COMMIT transaction that wraps the insert.
            MonthClosing mc = new MonthClosing();
            //在入库时检查有无前月的月结 没有则自动加上，修复月结总账BUG
            mc.DoPreMonthClosing(Years, Mon,UpdateUserID,StoreHouseID);

            //订单新增语句
            if (FileID == 0)
            {
                // Zero means no file id was supplied. The new id is written into the bill row and
                // returned through the ref parameter.
                FileID = new BelleRia.Ado.SystemFile().getFileId();
            }

            string EffectSentence = "";
            // The reformatted value is what gets stored. The month checks and the year/month split
            // above used the original text.
            InOutOpDate = formartBusinessDate(InOutOpDate);
            //BillType 0:手动1:自动
            if (UpdateAmountBalanceParamvalue == "0")
            {
                //月结为 手动
                EffectSentence = "INSERT INTO SH_StoreHouseBill(BillNo,BuyBillID,StoreHouseID" +
                    ",InStoreHouseID,InOutOpdate,CloseAccountDate,BalanceDate,InvoiceDate,BillType,BusinessFlag" +
                    ",InOutUserID,PurveyID,PurveyCompanyName,CreateUserID,UpdateUserID,Remark,InvoiceNo,IsEstimated,ManuBillNo," +
                                "IsCheck,CheckUserID,CheckDate,ArrivalBillID,FileID,BillSource,RelateDepartmentID,BuyBillNo,ZALVADORFinanceCompany" +
                                ",SSBNCProjectName,SSBNCProjectCode) " +
                 "VALUES('" + SqlLiteral(BillNo) + "'," + BuyBillID + "," + StoreHouseID + "," + StoreHouseID + ",'" + SqlLiteral(InOutOpDate) + "',";
                // An empty or null date becomes SQL null instead of '', so the column stays NULL
                // rather than receiving a converted empty string.
                if (!string.IsNullOrEmpty(CloseAccountDate))
                {
                    EffectSentence += "'" + SqlLiteral(CloseAccountDate) + "',";
                }
                else
                {
                    EffectSentence += "null,";
                }
                if (!string.IsNullOrEmpty(BalanceDate))
                {
                    EffectSentence += "'" + SqlLiteral(BalanceDate) + "',";
                }
                else
                {
                    EffectSentence += "null,";
                }
               
                if (!string.IsNullOrEmpty(InvoiceDate))
                {
                    EffectSentence += "'" + SqlLiteral(InvoiceDate) + "',";
                }
                else
                {
                    EffectSentence += "null,";
                }
               
                // BuyBillID, InOutUserID, PurveyID, CreateUserID, UpdateUserID, IsEstimated,
                // ArrivalBillID and FileID are concatenated without quotes. Each must be numeric
                // text, or the batch is not valid SQL and Execute fails. The values must follow
                // the column list order exactly.
                EffectSentence += "'" + SqlLiteral(sBillType) + "','" + SqlLiteral(Flag) + "'," + InOutUserID + "," + PurveyID + ",'" + SqlLiteral(PurveyCompanyName) + "'," + CreateUserID +
                    "," + UpdateUserID + ",'" + SqlLiteral(Remark) + "','" + SqlLiteral(InvoiceNo) + "'," + IsEstimated + ",'" + SqlLiteral(ManuBillNo) + "',1,'" + BelleRia.Ado.SystemUsers.UserID + "',getdate()," + ArrivalBillID + "," + FileID + ",'" + BillSource + "','" + SqlLiteral(RelateDepartmentID) + "','" + SqlLiteral(BuyBillNo) + "','" + SqlLiteral(ZALVADORFinanceCompany)
                    + "','" + SqlLiteral(SSBNCProjectName) + "','" + SqlLiteral(SSBNCProjectCode) + "') ";
            }
            else
            {

                //月结为 自动
                EffectSentence = "INSERT INTO SH_StoreHouseBill(BillNo,BuyBillID,StoreHouseID,InStoreHouseID,InOutOpdate,"+
                   "BalanceDate,InvoiceDate,BillType,BusinessFlag,InOutUserID,PurveyID,PurveyCompanyName,CreateUserID" +
                   ",UpdateUserID,Remark,InvoiceNo,IsEstimated,ManuBillNo,ArrivalBillID,FileID,BillSource,RelateDepartmentID,BuyBillNo,ZALVADORFinanceCompany" +
                     ",SSBNCProjectName,SSBNCProjectCode) "
                  +"VALUES('" + SqlLiteral(BillNo) + "'," + BuyBillID + "," + StoreHouseID + "," + StoreHouseID + ",'" + SqlLiteral(InOutOpDate)  + "',";

                // The automatic branch has no CloseAccountDate value, so the date placeholders
                // start at BalanceDate. They must stay aligned with this shorter column list.
                if (!string.IsNullOrEmpty(BalanceDate))
                {
                    EffectSentence += "'" + SqlLiteral(BalanceDate) + "',";
                }
                else
                {
                    EffectSentence += " null,";
                }
               
                if (!string.IsNullOrEmpty(InvoiceDate))
                {
                    EffectSentence += "'" + SqlLiteral(InvoiceDate) + "',";
                }
                else
                {
                    EffectSentence += "null,";
                }
               
                // Unlike the other branch, no IsCheck, CheckUserID or CheckDate values are
                // written, so those columns take their table defaults.
                EffectSentence += "'" + SqlLiteral(sBillType) + "','" + SqlLiteral(Flag) + "'," + InOutUserID + "," + PurveyID + ",'" + SqlLiteral(PurveyCompanyName) + "'," + CreateUserID +
                    "," + UpdateUserID + ",'" + SqlLiteral(Remark) + "','" + SqlLiteral(InvoiceNo) + "'," + IsEstimated + ",'" + SqlLiteral(ManuBillNo) + "'," + ArrivalBillID + "," + FileID + ",'" + BillSource + "','" + SqlLiteral(RelateDepartmentID) + "','" + SqlLiteral(BuyBillNo) + "','" + SqlLiteral(ZALVADORFinanceCompany)
                    + "','" + SqlLiteral(SSBNCProjectName) + "','" + SqlLiteral(SSBNCProjectCode) + "') ";
            }
            //到货单入库时，修改到货单入库状态为完成
            if (inStoreHouseType == 2)
            {
                // This statement is appended right after the header insert, inside the same
                // transaction. It marks the arrival bill with CheckState=1 and stamps its check
                // and update times.
                EffectSentence = EffectSentence + " update SH_MaterialArrivalBill set MaterialCheckDate = getdate(),CheckState=1,UpdateUserID=" +
                    UpdateUserID + ",UpdateDateTime=getdate() where ID=" + ArrivalBillID;
            }

            // These variables are declared once and reassigned for each detail row. When a SELECT
            // assignment matches no row, T-SQL leaves the variable unchanged: it keeps the
            // previous row's value, or NULL on the first row.
            StringBuilder OrderSentence = new StringBuilder("declare @MaterialID bigint \r\n" +
                "declare @BillID bigint \r\n" +
                "declare @MaterialCode varchar(100) \r\n" +
                "declare @Price money \r\n" +
                "declare @Balance money \r\n" +
                "declare @Amount decimal(18,4) \r\n" +
                "declare @RefPrice money \r\n" +
                "declare @count int \r\n" +
                "declare @MaterialCategory int \r\n");
            //添加订单数据
            if (BillDetails != null)
            {
                // i becomes each detail's OrderID, numbered 1, 2, 3 in list order.
                int i = 0;
                foreach (StoreHouseBillDetailEntity de in BillDetails)
                {
                    
                    i = i + 1;
                    //批次号通常会遗漏。当遗漏时，直接取单据号。
                    if (string.IsNullOrEmpty(de.BatchNo))
                    {
                        // This changes the caller's entity. A row without a batch falls back to
                        // the final BillNo, and the balance upsert below is keyed on that batch.
                        de.BatchNo = BillNo;
                    }

                    OrderSentence.AppendLine(" SELECT @Amount="+de.Amount);
                    // For arrival bills the price comes from the apply-buy detail linked to the
                    // arrival detail, and Balance is recomputed. For example, Price 2.5 and Amount
                    // 4 give 10. Other types take Price and Balance from the entity unchanged.
                    if(inStoreHouseType==2)
                    {
                        OrderSentence.AppendLine(" SELECT @MaterialID=" + de.MaterialID);
                        OrderSentence.AppendLine(" SELECT @Price= b.Price from SH_MaterialArrivalBillDetail a,SH_MaterialApplyBuyBillDetail b where a.MaterialApplyBuyBillDetailID = b.ID and a.ID=" + de.ArrivalBillDetailID);
                        OrderSentence.AppendLine(" SELECT @MaterialCode=a.MaterialCode from Sh_Material a where a.ID=@MaterialID");
                        OrderSentence.AppendLine(" SELECT @Balance=@Price*@Amount");
                    }
                    else
                    {
                        OrderSentence.AppendLine(" SELECT @MaterialID=ID FROM Sh_Material WHERE MaterialCode='" + SqlLiteral(de.MaterialCode) + "'");
                        OrderSentence.AppendLine(" SELECT @Price="+de.Price);
                        OrderSentence.AppendLine(" SELECT @MaterialCode='" + SqlLiteral(de.MaterialCode) + "'");
                        OrderSentence.AppendLine(" SELECT @Balance=" + de.Balance);
                    }
                    // This finds the header inserted earlier in the same batch. It relies on
                    // BillNo being unique, which the duplicate check above ensures.
                    OrderSentence.AppendLine(" SELECT @BillID=ID FROM SH_StoreHouseBill where BillNo='" + SqlLiteral(BillNo) + "'");

                    // A positive category on the entity wins. Otherwise the category is read from
                    // SH_Material by MaterialCode.
                    if (de.MaterialCategory > 0)
                    {
                        OrderSentence.AppendLine(" SELECT @MaterialCategory='" + de.MaterialCategory + "'");
                    }
                    else
                    {
                        OrderSentence.AppendLine(" SELECT @MaterialCategory=MaterialCategory FROM SH_Material WHERE MaterialCode='" + SqlLiteral(de.MaterialCode) + "'");
                    }

                    // NoTaxPrice, ActualAmount, ActualPrice and ActualNoTaxPrice are concatenated
                    // unquoted, while NoTaxAmount and TaxRate are quoted. ProductDate and
                    // ValidDate are converted to SQL date text through DateTimeExtend before they
                    // are inserted.
                    OrderSentence.AppendLine(@" INSERT INTO Sh_StoreHouseBillDetail(StoreHouseBillID,OrderID,MaterialID,BatchNo,Price,Amount"
                          + @",Balance,NoTaxPrice,NoTaxAmount,TaxRate,Application,UpdateUserID,Remark,Purvey,PurveyPhone,ProductDate,ValidDate,PurveyID,"+
                          "ActualUnit,ActualAmount,ActualPrice,ActualNoTaxPrice,MaterialCategory,Usage,UseDepartment)"
                         + "Values(@BillID," + i + ",@MaterialID,'" + SqlLiteral(de.BatchNo) + "',"
                         + "@Price" + "," + "@Amount" + "," + "@Balance," + de.NoTaxPrice + ",'" + SqlLiteral(de.NoTaxAmount) + "','" + SqlLiteral(de.TaxRate)
                         + "','" + SqlLiteral(de.Application) + "'," + UpdateUserID + ",'" + SqlLiteral(de.Remark) + "','" + SqlLiteral(de.Purvey) + "','" + SqlLiteral(de.PurveyPhone) + "','"
                         + BelleRia.Base.DateTimeExtend.ToDateTimeString(BelleRia.Base.DateTimeExtend.ToSqlDateTime(de.ProductDate)) + "','" + BelleRia.Base.DateTimeExtend.ToDateTimeString(BelleRia.Base.DateTimeExtend.ToSqlDateTime(de.ValidDate)) + "','" +
                         SqlLiteral(de.PurveyID) + "','"+SqlLiteral(de.ActualUnit)+"',"+de.ActualAmount+","+de.ActualPrice+","+de.ActualNoTaxPrice+",@MaterialCategory,'"+SqlLiteral(de.Usage)+"','"+SqlLiteral(de.UseDepartment)+"') ");

                    // Purchase inbound (type 1) records a link row for each detail and writes
                    // @BillID back to the apply-buy detail. Arrival inbound (type 2) sets the
                    // received count to @Amount.
                    if (inStoreHouseType == 1)
                    {
                        OrderSentence.AppendLine(@"INSERT INTO SH_StoreHouseBill_ApplyBuyDetail(StoreHouseBillID,MaterialApplyBuyDetailID,Price,Amount,Balance) ");
                        OrderSentence.AppendLine(" VALUES(@BillID," + de.ApplyBuyBillDetailID + ",@Price,@Amount,@Balance)");
                        OrderSentence.AppendLine(" Update SH_MaterialApplyBuyBillDetail SET StoreHouseBillID=@BillID WHERE ID=" + de.ApplyBuyBillDetailID);
                    }
                    else if (inStoreHouseType == 2)
                    {
                        OrderSentence.AppendLine(" update SH_MaterialArrivalBillDetail set MaterialReceiveCount=@Amount,UpdateUserID=" + UpdateUserID + ",UpdateDateTime = getdate() where ID=" + de.ArrivalBillDetailID);
                    }
                    //委托外修入库时不做委外物资定价更新
                    if (inStoreHouseType != 3)
                    {
                        //供应商如果选择非标物资，则价格更新。并保存价格。
                        if (RefPriceUpdateParamvalue == "1")
                        {
                            // The old RefPrice is read before the update, so the IF below compares
                            // against the old value. If the old RefPrice is NULL, the update still
                            // runs because isnull treats it as 0, but the IF is not true and no
                            // log row is written.
                            OrderSentence.AppendLine("  select @RefPrice = RefPrice from Sh_Material WHERE MaterialCode=@MaterialCode ");
                            OrderSentence.AppendLine("  Update Sh_Material set RefPrice=@Price WHERE MaterialCode=@MaterialCode And isnull(RefPrice,0)<>@Price");
                            OrderSentence.AppendLine("  IF (@RefPrice<>@Price) BEGIN ");
                            // The log row takes the request's host address from
                            // HttpContext.Current. This path needs a web request; outside one,
                            // HttpContext.Current is null and a NullReferenceException is thrown
                            // while the batch is being built.
                            OrderSentence.AppendLine("  INSERT INTO System_OperationLog(UserID,Summary,OperatorDate,IP,TypeID) SELECT " + BelleRia.Ado.SystemUsers.UserID.ToString() + ",'员工['+A.UserName+']修改物资编号['+@MaterialCode+']的单价，从['+CONVERT(VARCHAR(50),@RefPrice)+']修改为['+convert(varchar,@Price) +']',getdate(),'" + System.Web.HttpContext.Current.Request.UserHostAddress + "',null FROM SYSTEM_USERS A WHERE USERID =" + BelleRia.Ado.SystemUsers.UserID.ToString() + "  ");
                            OrderSentence.AppendLine("  END ");
                        }
                    }
                    //按实际存入余量表
                    if (UpdateAmountBalanceParamvalue == "0")
                    {
                        // This is an upsert keyed on material, storehouse and batch. An existing
                        // row gets Amount and Balance added and Price overwritten: 10 units plus 5
                        // gives 15. A missing row is inserted. UpdateDate is the application
                        // server's DateTime.Now as culture-formatted text.
                        OrderSentence.AppendLine(" SELECT @count=COUNT(*) FROM SH_MaterialBalance WHERE MaterialID=@MaterialID AND StoreHouseID=" + StoreHouseID + " AND BatchNo='" + SqlLiteral(de.BatchNo) + "'"
                            + " IF @count>0 UPDATE SH_MaterialBalance SET Amount=Amount+(@Amount),Balance=Balance+(@Balance),Price=@Price,UpdateUserID=" + UpdateUserID + ",UpdateDate='" + DateTime.Now.ToString() + "' WHERE MaterialID=@MaterialID AND StoreHouseID=" + StoreHouseID + " AND BatchNo='" + SqlLiteral(de.BatchNo) + "'"
                            + " ELSE INSERT INTO SH_MaterialBalance(MaterialID,BatchNo,StoreHouseID,Amount,Balance,Price,UpdateUserID) VALUES(@MaterialID,'" + SqlLiteral(de.BatchNo) + "'," + StoreHouseID + ",@Amount,@Balance,@Price," + UpdateUserID + ") \r\n");
                    }
                }
            }
            // The detail statements are appended after the header insert and any arrival-bill
            // update, keeping the order the @BillID lookups need.
            EffectSentence += OrderSentence.ToString();
            if (TableName1 == "SR_Services")
            {

                // @BillID holds the value set by the last detail row. With no detail rows it was
                // never assigned, so NULL is inserted as ReferID.
                EffectSentence = EffectSentence + " INSERT INTO Wygl_Charge_Business_RefDetail(BusinessTableName,BusinessID,ReferTableName,ReferID) VALUES('" + TableName1 + "'," + BusinessID + ",'SH_StoreHouseBill',@BillID) ";

            }
            // The whole text is sent as one command, and its ReturnCode becomes the method's
            // result.
            EffectSentence = "BEGIN TRANSACTION \r\n" + EffectSentence + " \r\nCOMMIT TRANSACTION";
            return BelleRia.DataSource.Execute(EffectSentence);
        }

        /// <summary>
        /// 物资余额量直接扣除
        /// </summary>
        /// <param name="BillNo">单据编号</param>
        /// <param name="IsManuCode">单据编号是否手动输入,true is manual,false is not manual</param>
        /// <param name="InOutOpDate">经手时间</param>
        /// <param name="Flag">标志(此选项可定义为入库、出库,采购,损耗等2:采购3:销售4:调拨5:盘点11:损耗)</param>
        /// <param name="StoreHouseID">仓库编码ID</param>
        /// <param name="IsRed"></param>
        /// <param name="InOutUserID">经手员编码ID</param>
        /// <param name="DrawUserID">领用人ID</param>
        /// <param name="DrawDepartmentID">领用部门</param>
        /// <param name="CreateUserID">操作用户</param>
        /// <param name="UpdateUserID">更新用户</param>
        /// <param name="Remark">备注</param>
        /// <param name="BillDetails">单据明细实体表集合</param>
        /// <param name="TableName">业务表表名</param>
        /// <param name="BusinessID">业务ID</param>
        /// <param name="Usage"></param>
        /// <param name="ManuBillNo"></param>
        /// <returns></returns> 
        public int addDrawOut(string BillNo, bool IsManuCode, string InOutOpDate, string Flag, string StoreHouseID, string IsRed,
            string InOutUserID, string DrawUserID, string DrawDepartmentID, string CreateUserID, string UpdateUserID
            , string Remark, string[] BillDetails, string TableName, string BusinessID, string Usage, string ManuBillNo
          )
        {

            // Draw bills always use a single numbering key and the same three-part '&' format.
            // Fewer than three parts throws IndexOutOfRangeException.
            if (!IsManuCode)
            {
                BillNo = BelleRia.Base.PublicFuction.ConfirmRoleCode("30502025",
               BillNo.Split('&')[0], BillNo.Split('&')[1], BillNo.Split('&')[2]);
            }

            //已月结
            if (MonthClosing.IsThisMonthClosing(InOutOpDate, StoreHouseID, "0"))
            {
                return -1;
            }
            //未上月结 
            if (!MonthClosing.IsLastMonthClosing(InOutOpDate, StoreHouseID, "0"))
            {
                return -2;
            }
            if (IsExistBillNo(BillNo))
            {
                return -3;
            }

            //物资余额量直接扣除
            string EffectSentence = "INSERT INTO SH_StoreHouseBill(BillNo,StoreHouseID,InStoreHouseID,InOutOpdate,BusinessFlag" +
                        ",InOutUserID,DrawUserID,DrawDepartmentID,IsRed,CreateUserID,UpdateUserID,Remark,MaterialUsage,ManuBillNo) " +
                         "VALUES('" + SqlLiteral(BillNo) + "'," + StoreHouseID + "," + StoreHouseID + ",'" + SqlLiteral(InOutOpDate) + "','" + SqlLiteral(Flag)
                        + "'," + InOutUserID + "," + DrawUserID + ",'" + SqlLiteral(DrawDepartmentID) + "'," + IsRed + "," + CreateUserID + "," + UpdateUserID
                        + ",'" + SqlLiteral(Remark) + "','" + SqlLiteral(Usage) + "','" + SqlLiteral(ManuBillNo) + "') ";

            string OrderSentence = "declare @MaterialID bigint \r\n" +
                "declare @BillID bigint \r\n" +
                "declare @count int \r\n";
            //添加订单数据
            if (BillDetails != null)
            {
                int i = 0;
                // Each detail string needs at least ten '&'-separated fields, in order:
                // MaterialID, MaterialCode, BatchNo, Price, Amount, SumAmount, Back,
                // CostCheckItemID, CostCheckDetailID, FromDetailID. Fewer fields throw
                // IndexOutOfRangeException.
                foreach (string be in BillDetails)
                {
                    i = i + 1;
                    string MaterialID = be.Split('&')[0];
                    string MaterialCode = be.Split('&')[1];
                    string BatchNo = be.Split('&')[2];
                    string Price = be.Split('&')[3];
                    string Amount = be.Split('&')[4];
                    string SumAmount = be.Split('&')[5];
                    string Back = be.Split('&')[6];
                    string CostCheckItemID = be.Split('&')[7];
                    string CostCheckDetailID = be.Split('&')[8];
                    string FromDetailID = be.Split('&')[9];
                    decimal Balance = 0;
                    // The current balance for this storehouse, material and batch caps SumAmount.
                    // If SumAmount is 12 and the balance is 8, 8 is stored. decimal.Parse throws
                    // if SumAmount is not a number.
                    Balance = QueryMaterialBalance(StoreHouseID, MaterialCode, BatchNo);
                    if (decimal.Parse(SumAmount) > Balance)//若待物出数量大于物出总数，传物资余额
                    {
                        SumAmount = Balance.ToString();
                    }

                    // Both branches insert the same detail row: SumAmount goes to Balance, Back to
                    // Remark, and CostCheckDetailID to the DrawUserID column. When IsRed is "1",
                    // no balance row is touched.
                    if (IsRed == "1")
                    {
                        OrderSentence = OrderSentence + " SELECT @MaterialID=ID FROM Sh_Material WHERE MaterialCode='" + SqlLiteral(MaterialCode) + "' SELECT @BillID=ID FROM SH_StoreHouseBill where BillNo='" + SqlLiteral(BillNo)
                        + "' INSERT INTO Sh_StoreHouseBillDetail(StoreHouseBillID,OrderID,MaterialID,BatchNo,Price,Amount,Balance,UpdateUserID,Remark,CostCheckItemID,DrawUserID,FromDetialID)Values(@BillID," + i + ",@MaterialID,'" + SqlLiteral(BatchNo) + "',"
                        + Price + "," + Amount + "," + SumAmount + "," + UpdateUserID + ",'" + SqlLiteral(Back) + "'," + CostCheckItemID + "," + CostCheckDetailID + "," + FromDetailID
                        + ") ";
                    }
                    else
                    {
                        OrderSentence = OrderSentence + " SELECT @MaterialID=ID FROM Sh_Material WHERE MaterialCode='" + SqlLiteral(MaterialCode) + "' SELECT @BillID=ID FROM SH_StoreHouseBill where BillNo='" + SqlLiteral(BillNo)
                       + "' INSERT INTO Sh_StoreHouseBillDetail(StoreHouseBillID,OrderID,MaterialID,BatchNo,Price,Amount,Balance,UpdateUserID,Remark,CostCheckItemID,DrawUserID,FromDetialID)Values(@BillID," + i + ",@MaterialID,'" + SqlLiteral(BatchNo) + "',"
                       + Price + "," + Amount + "," + SumAmount + "," + UpdateUserID + ",'" + SqlLiteral(Back) + "'," + CostCheckItemID + "," + CostCheckDetailID + "," + FromDetailID
                       + ") ";
                        //修改物资余额量
                        OrderSentence = OrderSentence + "UPDATE SH_MaterialBalance SET FreezeAmount=FreezeAmount+" + Amount + " WHERE MaterialID=@MaterialID AND StoreHouseID=" + StoreHouseID + " AND BatchNo='" + SqlLiteral(BatchNo) + "' \r\n";
                    }

                }
            }
            EffectSentence += OrderSentence;

            if (TableName == "SR_Services")
            {

                // As on the inbound path, @BillID comes from the last detail row and is NULL when
                // there are no details.
                EffectSentence = EffectSentence + " INSERT INTO Wygl_Charge_Business_RefDetail(BusinessTableName,BusinessID,ReferTableName,ReferID) VALUES('" + TableName + "'," + BusinessID + ",'SH_StoreHouseBill',@BillID) ";

            }
            EffectSentence = "BEGIN TRANSACTION \r\n" + EffectSentence + " \r\nCOMMIT TRANSACTION";
            // Only the status code is kept. The steps below run whatever that code is.
            int iCode = BelleRia.DataSource.Execute(EffectSentence).Code;
            //解除设备保养
            if (TableName == "Wygl_Equip_Maintain" || TableName == "Wygl_Equip_MaintainPlan")
            {
                EffectSentence = " SELECT ID FROM SH_StoreHouseBill   with (nolock) where BillNo='" + SqlLiteral(BillNo) + "'";
                DataTable dt = new DataTable();
                BelleRia.DataSource.Query(EffectSentence, null, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    // The unboxing cast requires the ID value to be a long, or
                    // InvalidCastException is thrown. In the default unchecked context, an ID
                    // above int.MaxValue wraps to a different number.
                    return (int)(long)dt.Rows[0]["ID"];
                }
                else
                {
                    return -110;
                }
            }
            else
            {
                BelleRia.Ado.SystemParamValue spv = new BelleRia.Ado.SystemParamValue();
                string UpdateAmountBalanceParamvalue = spv.getParamValue("30502010", "1");
                // With this parameter at "0", the new bill is checked right away through
                // OutBillCheck, with the current user passed for both user arguments. The method
                // still returns iCode from the insert batch, not CheckResultCode.
                if (UpdateAmountBalanceParamvalue == "0")//按实际结存表余额直接扣
                {
                    // The filter fragment assumes that Query's SQL gives the bill table the alias
                    // a.
                    DataTable dt = Query(" and a.BillNo='" + SqlLiteral(BillNo) + "'");
                    // The check is skipped unless exactly one row matches this BillNo.
                    if (dt.Rows.Count == 1)
                    {
                        int CheckResultCode = new StoreHouseBill().OutBillCheck(dt.Rows[0]["ID"].ToString(),BelleRia.Ado.SystemUsers.UserID.ToString(),BelleRia.Ado.SystemUsers.UserID.ToString());
                    }
                }
                return iCode;
            }
        }
        /// <summary>
        /// 物资余额量直接扣除
        /// </summary>
        /// <param name="BillNo"></param>
        /// <param name="IsManuCode"></param>
        /// <param name="InOutOpDate"></param>
        /// <param name="Flag"></param>
        /// <param name="StoreHouseID"></param>
        /// <param name="IsRed"></param>
        /// <param name="InOutUserID"></param>
        /// <param name="DrawUserID"></param>
        /// <param name="DrawDepartmentID"></param>
        /// <param name="CreateUserID"></param>
        /// <param name="UpdateUserID"></param>
        /// <param name="Remark"></param>
        /// <param name="BillDetails"></param>
        /// <param name="TableName"></param>
        /// <param name="BusinessID"></param>
        /// <param name="Usage"></param>
        /// <param name="ManuBillNo"></param>
        /// <param name="DrawUName"></param>
        /// <param name="ShareDeptID"></param>
        /// <returns></returns> 
        public int addDrawOut(string BillNo, bool IsManuCode, string InOutOpDate, string Flag, string StoreHouseID, string IsRed,
           string InOutUserID, string DrawUserID, string DrawDepartmentID, string CreateUserID, string UpdateUserID
           , string Remark, string[] BillDetails, string TableName, string BusinessID, string Usage, string ManuBillNo, string DrawUName, string ShareDeptID
         )
        {
            // This passes 22 strings: RepairOrderNo, CostDeparmetID and ApplyBuyBillNo are empty.
            // That resolves to the overload taking RepairOrderNo, which passes null and an out
            // summary on to a longer overload.
            return addDrawOut(BillNo, IsManuCode, InOutOpDate, Flag, StoreHouseID, IsRed,
            InOutUserID, DrawUserID, DrawDepartmentID, CreateUserID, UpdateUserID
            , Remark, BillDetails, TableName, BusinessID, Usage, ManuBillNo, "", DrawUName, ShareDeptID, "", "");
        }


        /// <summary>
        /// 物资余额量直接扣除
        /// </summary>
        /// <param name="BillNo"></param>
        /// <param name="IsManuCode"></param>
        /// <param name="InOutOpDate"></param>
        /// <param name="Flag"></param>
        /// <param name="StoreHouseID"></param>
        /// <param name="IsRed"></param>
        /// <param name="InOutUserID"></param>
        /// <param name="DrawUserID"></param>
        /// <param name="DrawDepartmentID"></param>
        /// <param name="CreateUserID"></param>
        /// <param name="UpdateUserID"></param>
        /// <param name="Remark"></param>
        /// <param name="BillDetails"></param>
        /// <param name="TableName"></param>
        /// <param name="BusinessID"></param>
        /// <param name="Usage"></param>
        /// <param name="ManuBillNo"></param>
        /// <param name="DrawUName"></param>
        /// <param name="ShareDeptID"></param>
        /// <param name="CostDeparmetID"></param>
        /// <returns></returns> 
        public int addDrawOut(string BillNo, bool IsManuCode, string InOutOpDate, string Flag, string StoreHouseID, string IsRed,
           string InOutUserID, string DrawUserID, string DrawDepartmentID, string CreateUserID, string UpdateUserID
           , string Remark, string[] BillDetails, string TableName, string BusinessID, string Usage, string ManuBillNo, string DrawUName, string ShareDeptID, string CostDeparmetID, string ApplyBuyBillNo
         )
        {
            // The summary produced by the longer overload is received here and then dropped; only
            // the int result reaches the caller.
            string summary = string.Empty;
            return addDrawOut(BillNo, IsManuCode, InOutOpDate, Flag, StoreHouseID, IsRed,
            InOutUserID, DrawUserID, DrawDepartmentID, CreateUserID, UpdateUserID
            , Remark, BillDetails, TableName, BusinessID, Usage, ManuBillNo, "", DrawUName, ShareDeptID, CostDeparmetID, ApplyBuyBillNo,null, out summary);
        }

        /// <summary>
        /// 物资余额量直接扣除
        /// </summary>
        /// <param name="BillNo"></param>
        /// <param name="IsManuCode"></param>
        /// <param name="InOutOpDate"></param>
        /// <param name="Flag"></param>
        /// <param name="StoreHouseID"></param>
        /// <param name="IsRed"></param>
        /// <param name="InOutUserID"></param>
        /// <param name="DrawUserID"></param>
        /// <param name="DrawDepartmentID"></param>
        /// <param name="CreateUserID"></param>
        /// <param name="UpdateUserID"></param>
        /// <param name="Remark"></param>
        /// <param name="BillDetails"></param>
        /// <param name="TableName"></param>
        /// <param name="BusinessID"></param>
        /// <param name="Usage"></param>
        /// <param name="ManuBillNo"></param>
        /// <param name="RepairOrderNo"></param>
        /// <param name="DrawUName"></param>
        /// <param name="ShareDeptID"></param>
        /// <param name="CostDeparmetID"></param>
        /// <returns></returns> 
        public int addDrawOut(string BillNo, bool IsManuCode, string InOutOpDate, string Flag, string StoreHouseID, string IsRed,
           string InOutUserID, string DrawUserID, string DrawDepartmentID, string CreateUserID, string UpdateUserID
           , string Remark, string[] BillDetails, string TableName, string BusinessID, string Usage, string ManuBillNo, string RepairOrderNo, string DrawUName, string ShareDeptID, string CostDeparmetID, string ApplyBuyBillNo
         )
        {
            // Same forwarding as above, except RepairOrderNo is passed through; the summary is
            // dropped again.
            string summary = string.Empty;
            return addDrawOut(BillNo, IsManuCode, InOutOpDate, Flag, StoreHouseID, IsRed,
            InOutUserID, DrawUserID, DrawDepartmentID, CreateUserID, UpdateUserID
            , Remark, BillDetails, TableName, BusinessID, Usage, ManuBillNo, RepairOrderNo, DrawUName, ShareDeptID, CostDeparmetID, ApplyBuyBillNo,null, out summary);
        }

        /// <summary>
        /// 物资余额量直接扣除
        /// </summary>
        /// <param name="BillNo"></param>
        /// <param name="IsManuCode"></param>
        /// <param name="InOutOpDate"></param>
        /// <param name="Flag"></param>
        /// <param name="StoreHouseID"></param>
        /// <param name="IsRed"></param>
        /// <param name="InOutUserID"></param>
        /// <param name="DrawUserID"></param>
        /// <param name="DrawDepartmentID"></param>
        /// <param name="CreateUserID"></param>
        /// <param name="UpdateUserID"></param>
        /// <param name="Remark"></param>
        /// <param name="BillDetails"></param>
        /// <param name="TableName"></param>
        /// <param name="BusinessID"></param>
        /// <param name="Usage"></param>
        /// <param name="ManuBillNo"></param>
        /// <param name="DrawUName"></param>
        /// <param name="ShareDeptID"></param>
        /// <param name="CostDeparmetID"></param>
        /// <returns></returns> 
        public int addDrawOut(string BillNo, bool IsManuCode, string InOutOpDate, string Flag, string StoreHouseID, string IsRed,
           string InOutUserID, string DrawUserID, string DrawDepartmentID, string CreateUserID, string UpdateUserID
           , string Remark, string[] BillDetails, string TableName, string BusinessID, string Usage, string ManuBillNo, string DrawUName, string ShareDeptID, string CostDeparmetID, string ApplyBuyBillNo,out string summary
         )
        {
            // This overload gives the caller the summary through its own out parameter.
            // RepairOrderNo is empty, and null fills the argument before it.
            return addDrawOut(BillNo, IsManuCode, InOutOpDate, Flag, StoreHouseID, IsRed,
            InOutUserID, DrawUserID, DrawDepartmentID, CreateUserID, UpdateUserID
            , Remark, BillDetails, TableName, BusinessID, Usage, ManuBillNo, "", DrawUName, ShareDeptID, CostDeparmetID, ApplyBuyBillNo,null, out summary);
        }

        /// <summary>
        /// 将值转为SQL字符串常量内容(单引号加倍)
        /// </summary>
        private static string SqlLiteral(object value)
        {
            // Single quotes are doubled, so "a'b" becomes "a''b". The caller supplies the
            // surrounding quotes. Null becomes an empty string, so the column receives '' rather
            // than NULL.
            return value == null ? string.Empty : value.ToString().Replace("'", "''");
        }

    }
}
