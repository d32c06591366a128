/*
 * Writes invoice image, PDF and title data onto Bill_BillUsed rows, and runs the payment and
 * prepayment correction stored procedures against either the default database or a partition
 * database chosen by DBID. A DBID above 1 is turned into a connection string by
 * SubConnStringRouteByDBID, which reads Wygl_System_SubConnConfig; the string is decrypted and
 * used for a new SqlConnection on each call, while DBID 0 or 1 uses DataSource's default
 * connection. Short overloads fill in DBID 0 and zero customer and charge flags, then forward to
 * the full versions. The correction and check methods share one result rule: a negative return
 * code throws, and otherwise a non-empty first cell in the first result row throws, except for one
 * tolerated procedure message. Two small readers test System_ParamValue flags, and a private
 * helper builds a comma-joined list of house names from payment IDs.
 */
using System;
using System.Linq;
using BelleRia;
using BelleRia.Base;
using System.Data.SqlClient;
using System.Data;

namespace WyglClass.Charge
{
    public partial class BillTax
    {

        /// <summary>
        /// Updates every Bill_BillUsed row whose BillType, BillNum and BillCode all equal the
        /// arguments. It writes both titles, the image and PDF fields, Fpqqlsh, and the order
        /// number, tax number and identity. Each string goes through PublicFuction.CNullToStr
        /// before binding. The code does not check how many rows changed, so a bill key that
        /// matches nothing passes without error.
        /// </summary>
        public void UpdateCodeJPG(string BillNum, string BillCode, string BillType,
                                 string BillJPG, string BillJPGUrl, string BillPDFUrl,
                                 string BillTitle, string NewBillTitle,string Fpqqlsh,
                                 string OrderNo, string TaxNo, string Identity, int DBID)
        {
            BelleRia.Base.ParameterList ParamList = new ParameterList();

            ParamList.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(BillNum));
            ParamList.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(BillCode));
            ParamList.addParameter("@BillType", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(BillType));

            ParamList.addParameter("@BillJPG", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(BillJPG));
            ParamList.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(BillJPGUrl));
            ParamList.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(BillPDFUrl));
            ParamList.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(BillTitle));
            ParamList.addParameter("@NewBillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(NewBillTitle));
            ParamList.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Fpqqlsh));
            ParamList.addParameter("@OrderNo", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(OrderNo));
            ParamList.addParameter("@TaxNo", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(TaxNo));
            ParamList.addParameter("@Identity", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Identity));
            // Columns BillOrderNo, BillTaxNo and BillIdentity take @OrderNo, @TaxNo and @Identity;
            // the parameter names differ from the column names, so renaming one means changing
            // both the parameter list above and this SQL text.
            string UpStr = " update Bill_BillUsed set NewBillTitle=@NewBillTitle, BillTitle=@BillTitle, BillJPG=@BillJPG,BillJPGUrl=@BillJPGUrl,BillPDFUrl=@BillPDFUrl,Fpqqlsh=@Fpqqlsh,BillOrderNo=@OrderNo,BillTaxNo=@TaxNo,BillIdentity=@Identity where BillType = @BillType "
                            + " and BillNum = @BillNum and BillCode = @BillCode ";


            // Only DBID values above 1 route to a partition database; 0 and 1 both use the default
            // connection, which is what the shorter overloads rely on when they pass 0.
            if (DBID > 1)
            {
                string ConnStr = SubConnStringRouteByDBID(DBID);
                // An unknown DBID comes back as an empty string, and the method throws instead of
                // quietly running the update on the default database.
                if (ConnStr == "") throw new Exception("参数[" + "分区数据库编号" + "]未找到对应的分区数据库链接");
                // The configured connection string is passed through PublicFuction.Decrypt before
                // a new SqlConnection is built for this single execution.
                SqlConnection cnnSub = new SqlConnection(PublicFuction.Decrypt(ConnStr));
                DataSource.Execute(cnnSub, UpStr, ParamList);
            }
            else
            {
                DataSource.Execute(UpStr, ParamList);
            }
        }

        /// <summary>
        /// Performs the same update as the DBID overload but on the connection the caller supplies,
        /// with no partition lookup, so the caller chooses the database through that connection.
        /// </summary>
        public void UpdateCodeJPG(string BillNum, string BillCode, string BillType,
                                 string BillJPG, string BillJPGUrl, string BillPDFUrl,
                                 string BillTitle, string NewBillTitle, string Fpqqlsh,
                                 string OrderNo,string TaxNo,string Identity, SqlConnection cnn)
        {
            BelleRia.Base.ParameterList ParamList = new ParameterList();

            ParamList.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(BillNum));
            ParamList.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(BillCode));
            ParamList.addParameter("@BillType", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(BillType));

            ParamList.addParameter("@BillJPG", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(BillJPG));
            ParamList.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(BillJPGUrl));
            ParamList.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(BillPDFUrl));            
            ParamList.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(BillTitle));
            ParamList.addParameter("@NewBillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(NewBillTitle));
            ParamList.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Fpqqlsh));
            ParamList.addParameter("@OrderNo", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(OrderNo));
            ParamList.addParameter("@TaxNo", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(TaxNo));
            ParamList.addParameter("@Identity", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Identity));
            string UpStr = " update Bill_BillUsed set NewBillTitle=@NewBillTitle, BillTitle=@BillTitle, BillJPG=@BillJPG,BillJPGUrl=@BillJPGUrl,BillPDFUrl=@BillPDFUrl,Fpqqlsh=@Fpqqlsh,BillOrderNo=@OrderNo,BillTaxNo=@TaxNo,BillIdentity=@Identity where BillType = @BillType "
                            + " and BillNum = @BillNum and BillCode = @BillCode ";
            DataSource.Execute(cnn, UpStr, ParamList);
        }

        /// <summary>
        /// Forwards with DBID 0, so this short form always updates the default database and leaves
        /// Fpqqlsh, order, tax and identity untouched.
        /// </summary>
        public void UpdateCodeJPG(string BillNum, string BillCode, string BillType,
                                string BillJPG, string BillJPGUrl, string BillPDFUrl,
                                string BillTitle, string NewBillTitle)
        {
            this.UpdateCodeJPG(BillNum, BillCode, BillType, BillJPG, BillJPGUrl, BillPDFUrl, BillTitle, NewBillTitle, 0);
        }

        /// <summary>
        /// Updates only the two titles, JPG, JPG URL and PDF URL of the matching Bill_BillUsed
        /// rows. Unlike the 13-argument overloads, it leaves the Fpqqlsh, order, tax and identity
        /// columns as they were. It routes by DBID in the same way.
        /// </summary>
        public void UpdateCodeJPG(string BillNum, string BillCode, string BillType,
                                 string BillJPG, string BillJPGUrl, string BillPDFUrl,
                                 string BillTitle, string NewBillTitle, int DBID)
        {
            BelleRia.Base.ParameterList ParamList = new ParameterList();

            ParamList.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(BillNum));
            ParamList.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(BillCode));
            ParamList.addParameter("@BillType", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(BillType));

            ParamList.addParameter("@BillJPG", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(BillJPG));
            ParamList.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(BillJPGUrl));
            ParamList.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(BillPDFUrl));
            ParamList.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(BillTitle));
            ParamList.addParameter("@NewBillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(NewBillTitle));

            string UpStr = " update Bill_BillUsed set NewBillTitle=@NewBillTitle, BillTitle=@BillTitle, BillJPG=@BillJPG,BillJPGUrl=@BillJPGUrl,BillPDFUrl=@BillPDFUrl where BillType = @BillType "
                            + " and BillNum = @BillNum and BillCode = @BillCode ";


            if (DBID > 1)
            {
                string ConnStr = SubConnStringRouteByDBID(DBID);
                if (ConnStr == "") throw new Exception("参数[" + "分区数据库编号" + "]未找到对应的分区数据库链接");
                SqlConnection cnnSub = new SqlConnection(PublicFuction.Decrypt(ConnStr));
                DataSource.Execute(cnnSub, UpStr, ParamList);
            }
            else
            {
                DataSource.Execute(UpStr, ParamList);
            }
        }

        /// <summary>
        /// Runs Charge_Calc_PaymentCorrect for one payment row on the caller's connection, using
        /// the user ID passed in rather than the one in SystemUsers. Charge paid, refund flag,
        /// charge flag and customer ID are fixed at zero, and square type and bank card number at
        /// empty strings.
        /// </summary>
        public void PaymentCorrect(long UserID,string RowID, string Remark,string BillNum, string BillCode, string BillType, SqlConnection cnn)
        {
            BelleRia.Base.ParameterList ParamList = new ParameterList();
            // RowID arrives as a string but is bound to a BigInt parameter, so it must hold a
            // 64-bit integer in text form.
            ParamList.addParameter("@RowID", SqlDbType.BigInt, 0, RowID);
            ParamList.addParameter("@Remark", SqlDbType.VarChar, 80, Remark);
            ParamList.addParameter("@ChargePaid", SqlDbType.Decimal, 0, 0);
            ParamList.addParameter("@BillType", SqlDbType.VarChar, 20, BillType);
            ParamList.addParameter("@BillNum", SqlDbType.VarChar, 20, BillNum);
            ParamList.addParameter("@BillCode", SqlDbType.VarChar, 50, BillCode);
            ParamList.addParameter("@UserID", SqlDbType.Int, 0, UserID);
            ParamList.addParameter("@IsRefunds", SqlDbType.Int, 0, 0);
            ParamList.addParameter("@SquareTypeID", SqlDbType.VarChar, 50, "");
            ParamList.addParameter("@BankCardNumber", SqlDbType.VarChar, 1000, "");
            ParamList.addParameter("@IsCharge", SqlDbType.Int, 0, 0);
             ParamList.addParameter("@PurveyCompanyID", SqlDbType.BigInt, 0, 0);

            DataTable dt = new DataTable();
            // The procedure reports rejection in two ways, a negative rc.Code and a message in the
            // first column of its first result row; both are checked below in that order.
            ReturnCode rc = DataSource.RunProc(cnn,  "Charge_Calc_PaymentCorrect", ParamList, dt);
            if (rc.Code < 0)
            {
                throw new Exception("电子发票红冲失败：" + rc.Summary);
            }
            else
            {
                if (dt.Rows.Count > 0)
                {
                    DataRow row = dt.Rows[0];
                    // No result row, or an empty first cell, counts as success.
                    if (row[0].ToString().Length > 0)
                    {
                        // This one procedure message does not throw, so execution falls through to
                        // the company check below as though the correction succeeded. Any other
                        // non-empty message becomes the exception text after the fixed prefix.
                        if (row[0].ToString() != "该挂账业务存在销账，不允许红冲！")
                            throw new Exception("电子发票红冲失败：" + row[0].ToString());
                    }
                }
            }


            // For the company whose ID is 172 only, the row ID is converted with CNullToInt64 and
            // passed to ChargeToService.ChargeToS. This runs after the result check, so it is
            // skipped whenever the correction threw.
            if (BelleRia.Ado.SystemCompany.Company.CompanyID == 172)
            {
                ChargeToService ctos = new ChargeToService();
                ctos.ChargeToS(PublicFuction.CNullToInt64(RowID));
            }
        }
        /// <summary>
        /// Same parameters, result rule and company follow-up as the connection overload, but the
        /// procedure runs on DataSource's default connection.
        /// </summary>
        public void PaymentCorrect(long UserID,string RowID, string Remark,string BillNum, string BillCode, string BillType)
        {
            BelleRia.Base.ParameterList ParamList = new ParameterList();
            ParamList.addParameter("@RowID", SqlDbType.BigInt, 0, RowID);
            ParamList.addParameter("@Remark", SqlDbType.VarChar, 80, Remark);
            ParamList.addParameter("@ChargePaid", SqlDbType.Decimal, 0, 0);
            ParamList.addParameter("@BillType", SqlDbType.VarChar, 20, BillType);
            ParamList.addParameter("@BillNum", SqlDbType.VarChar, 20, BillNum);
            ParamList.addParameter("@BillCode", SqlDbType.VarChar, 50, BillCode);
            ParamList.addParameter("@UserID", SqlDbType.Int, 0, UserID);
            ParamList.addParameter("@IsRefunds", SqlDbType.Int, 0, 0);
            ParamList.addParameter("@SquareTypeID", SqlDbType.VarChar, 50, "");
            ParamList.addParameter("@BankCardNumber", SqlDbType.VarChar, 1000, "");
           ParamList.addParameter("@IsCharge", SqlDbType.Int, 0, 0);
            ParamList.addParameter("@PurveyCompanyID", SqlDbType.BigInt, 0, 0);

            DataTable dt = new DataTable();
            ReturnCode rc = BelleRia.DataSource.RunProc("Charge_Calc_PaymentCorrect", ParamList, dt);
            if (rc.Code < 0)
            {
                throw new Exception("电子发票红冲失败：" + rc.Summary);
            }
            else
            {
                if (dt.Rows.Count > 0)
                {
                    DataRow row = dt.Rows[0];
                    if (row[0].ToString().Length > 0)
                    {
                        if (row[0].ToString() != "该挂账业务存在销账，不允许红冲！")
                            throw new Exception("电子发票红冲失败：" + row[0].ToString());
                    }
                }
            }


            if (BelleRia.Ado.SystemCompany.Company.CompanyID == 172)
            {
                ChargeToService ctos = new ChargeToService();
                ctos.ChargeToS(PublicFuction.CNullToInt64(RowID));
            }
        }

        public void PrePaymentCorrect(long UserID,string RowID, string Remark,string BillType, string BillNum, string BillCode, SqlConnection cnn)
        {
            ParameterList ParamList = new ParameterList();
            ParamList.addParameter("@RowID", SqlDbType.BigInt, 0, RowID);
            ParamList.addParameter("@Remark", SqlDbType.VarChar, 80, Remark);
            ParamList.addParameter("@ChargePaid", SqlDbType.Decimal, 0, 0);
            ParamList.addParameter("@BillType", SqlDbType.VarChar, 20, BillType);
            ParamList.addParameter("@BillNum", SqlDbType.VarChar, 20, BillNum);
            ParamList.addParameter("@BillCode", SqlDbType.VarChar, 50, BillCode);
            ParamList.addParameter("@IsRefunds", SqlDbType.Int, 0, 0);
            ParamList.addParameter("@UserID", SqlDbType.BigInt, 0, UserID);
            ParamList.addParameter("@BankCardNumber", SqlDbType.VarChar, 1000, "");
            ParamList.addParameter("@IsCharge", SqlDbType.Int, 0, 0);
            ParamList.addParameter("@PurveyCompanyID", SqlDbType.BigInt, 0, 0);

            DataTable dt = new DataTable();
            ReturnCode rc = DataSource.RunProc(cnn,  "Charge_Calc_PrePaymentCorrect", ParamList, dt);
            if (rc.Code < 0)
            {
                throw new Exception("电子发票红冲失败：" + rc.Summary);
            }
            else
            {
                if (dt.Rows.Count > 0)
                {
                    DataRow row = dt.Rows[0];
                    if (row[0].ToString().Length > 0)
                    {
                        // The same message is tolerated as on the payment path; when it appears,
                        // the method returns normally.
                        if (row[0].ToString() != "该挂账业务存在销账，不允许红冲！")
                            throw new Exception("电子发票红冲失败：" + row[0].ToString());
                    }
                }
            }
        }
        /// <summary>
        /// Same as the connection overload, with the procedure run on the default connection.
        /// </summary>
        public void PrePaymentCorrect(long UserID,string RowID, string Remark, string BillType, string BillNum, string BillCode)
        {
            ParameterList ParamList = new ParameterList();
            ParamList.addParameter("@RowID", SqlDbType.BigInt, 0, RowID);
            ParamList.addParameter("@Remark", SqlDbType.VarChar, 80, Remark);
            ParamList.addParameter("@ChargePaid", SqlDbType.Decimal, 0, 0);
            ParamList.addParameter("@BillType", SqlDbType.VarChar, 20, BillType);
            ParamList.addParameter("@BillNum", SqlDbType.VarChar, 20, BillNum);
            ParamList.addParameter("@BillCode", SqlDbType.VarChar, 50, BillCode);
            ParamList.addParameter("@IsRefunds", SqlDbType.Int, 0, 0);
            ParamList.addParameter("@UserID", SqlDbType.BigInt, 0, UserID);
           ParamList.addParameter("@BankCardNumber", SqlDbType.VarChar, 1000, "");
            ParamList.addParameter("@IsCharge", SqlDbType.Int, 0, 0);
            ParamList.addParameter("@PurveyCompanyID", SqlDbType.BigInt, 0, 0);

            DataTable dt = new DataTable();
            ReturnCode rc = BelleRia.DataSource.RunProc("Charge_Calc_PrePaymentCorrect", ParamList, dt);
            if (rc.Code < 0)
            {
                throw new Exception("电子发票红冲失败：" + rc.Summary);
            }
            else
            {
                if (dt.Rows.Count > 0)
                {
                    DataRow row = dt.Rows[0];
                    if (row[0].ToString().Length > 0)
                    {
                        if (row[0].ToString() != "该挂账业务存在销账，不允许红冲！")
                            throw new Exception("电子发票红冲失败：" + row[0].ToString());
                    }
                }
            }
        }


         /// <summary>
         /// Forwards with DBID 0, which then reaches the 10-argument overload with CustomerID and
         /// IsCharge both 0 against the default database.
         /// </summary>
         public void PaymentCorrect(string RowID, string Remark,string BillNum, string BillCode, string BillType,int IsRefunds,string bankCardNumber)
        {

            this.PaymentCorrect(RowID, Remark, BillNum, BillCode, BillType, IsRefunds, bankCardNumber, 0);
          
        }
         public void PaymentCorrect(string RowID, string Remark, string BillNum, string BillCode, string BillType, int IsRefunds, string bankCardNumber, int DBID)
         {
             // Passes CustomerID and IsCharge as 0, so on this path @PurveyCompanyID and @IsCharge
             // are both zero.
             this.PaymentCorrect(RowID, Remark, BillNum, BillCode, BillType, IsRefunds, bankCardNumber,0, 0 ,DBID);

         }

         /// <summary>
         /// Full payment correction. Unlike the connection overloads, it reads the user from
         /// BelleRia.Ado.SystemUsers.UserID and takes the refund flag, bank card number, customer
         /// ID and charge flag from the caller. It chooses the database by DBID in the same way as
         /// UpdateCodeJPG.
         /// </summary>
         public void PaymentCorrect(string RowID, string Remark, string BillNum, string BillCode, string BillType, int IsRefunds, string bankCardNumber,long CustomerID,int IsCharge, int DBID)
         {
             BelleRia.Base.ParameterList ParamList = new ParameterList();
             ParamList.addParameter("@RowID", SqlDbType.BigInt, 0, RowID);
             ParamList.addParameter("@Remark", SqlDbType.VarChar, 80, Remark);
             ParamList.addParameter("@ChargePaid", SqlDbType.Decimal, 0, 0);
             ParamList.addParameter("@BillType", SqlDbType.VarChar, 20, BillType);
             ParamList.addParameter("@BillNum", SqlDbType.VarChar, 20, BillNum);
             ParamList.addParameter("@BillCode", SqlDbType.VarChar, 50, BillCode);
             ParamList.addParameter("@UserID", SqlDbType.Int, 0, BelleRia.Ado.SystemUsers.UserID);
             ParamList.addParameter("@IsRefunds", SqlDbType.Int, 0, IsRefunds);
             ParamList.addParameter("@SquareTypeID", SqlDbType.VarChar, 50, "");
             ParamList.addParameter("@BankCardNumber", SqlDbType.VarChar, 1000, bankCardNumber);
             ParamList.addParameter("@IsCharge", SqlDbType.Int, 0,PublicFuction.CNullToInt(IsCharge));
             ParamList.addParameter("@PurveyCompanyID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt(CustomerID));

             DataTable dt = new DataTable();
             ReturnCode rc = new ReturnCode();
             if (DBID > 1)
             {
                 string ConnStr = this.SubConnStringRouteByDBID(DBID);
                 if (ConnStr == "") throw new Exception("参数[" + "分区数据库编号" + "]未找到对应的分区数据库链接");
                 SqlConnection cnnSub = new SqlConnection(PublicFuction.Decrypt(ConnStr));
                 rc = DataSource.RunProc(cnnSub, "Charge_Calc_PaymentCorrect", ParamList, dt);
             }
             else
             {
                 rc = DataSource.RunProc("Charge_Calc_PaymentCorrect", ParamList, dt);
             }
             // Result handling matches the connection overloads: a negative code throws with
             // rc.Summary, and a non-empty first cell throws unless it is the tolerated message.
             if (rc.Code < 0)
             {
                 throw new Exception("电子发票红冲失败：" + rc.Summary);
             }
             else
             {
                 if (dt.Rows.Count > 0)
                 {
                     DataRow row = dt.Rows[0];
                     if (row[0].ToString().Length > 0)
                     {
                         if (row[0].ToString() != "该挂账业务存在销账，不允许红冲！")
                             throw new Exception("电子发票红冲失败：" + row[0].ToString());
                     }
                 }
             }


             // The same company-specific ChargeToS follow-up as the other PaymentCorrect
             // overloads. It is reached on success and also when the tolerated message was
             // returned.
             if (BelleRia.Ado.SystemCompany.Company.CompanyID == 172)
             {
                 ChargeToService ctos = new ChargeToService();
                 ctos.ChargeToS(PublicFuction.CNullToInt64(RowID));
             }
         }
         /// <summary>
         /// Forwards with DBID 0 to the default database.
         /// </summary>
         public void PrePaymentCorrect(string RowID, string Remark, string BillType, string BillNum, string BillCode, int IsRefunds, string bankCardNumber)
         {
             this.PrePaymentCorrect(RowID, Remark, BillType, BillNum, BillCode, IsRefunds, bankCardNumber, 0);
         }
        /// <summary>
        /// Fills CustomerID and IsCharge with 0 before calling the full overload.
        /// </summary>
        public void PrePaymentCorrect(string RowID, string Remark, string BillType, string BillNum, string BillCode, int IsRefunds, string bankCardNumber, int DBID)
         {
             this.PrePaymentCorrect(RowID, Remark, BillType, BillNum, BillCode, IsRefunds, bankCardNumber, 0, 0, DBID);   
         }

        public void PrePaymentCorrect(string RowID, string Remark, string BillType, string BillNum, string BillCode, int IsRefunds, string bankCardNumber, long CustomerID, int IsCharge, int DBID)
        {
            ParameterList ParamList = new ParameterList();
            ParamList.addParameter("@RowID", SqlDbType.BigInt, 0, RowID);
            ParamList.addParameter("@Remark", SqlDbType.VarChar, 80, Remark);
            ParamList.addParameter("@ChargePaid", SqlDbType.Decimal, 0, 0);
            ParamList.addParameter("@BillType", SqlDbType.VarChar, 20, BillType);
            ParamList.addParameter("@BillNum", SqlDbType.VarChar, 20, BillNum);
            ParamList.addParameter("@BillCode", SqlDbType.VarChar, 50, BillCode);
            ParamList.addParameter("@IsRefunds", SqlDbType.Int, 0, IsRefunds);
            ParamList.addParameter("@UserID", SqlDbType.BigInt, 0, BelleRia.Ado.SystemUsers.UserID);
            ParamList.addParameter("@BankCardNumber", SqlDbType.VarChar, 1000, bankCardNumber);
            ParamList.addParameter("@IsCharge", SqlDbType.Int, 0,PublicFuction.CNullToInt(IsCharge));
            ParamList.addParameter("@PurveyCompanyID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt(CustomerID));

            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            if (DBID > 1)
            {
                string ConnStr = this.SubConnStringRouteByDBID(DBID);
                if (ConnStr == "") throw new Exception("参数[" + "分区数据库编号" + "]未找到对应的分区数据库链接");
                SqlConnection cnnSub = new SqlConnection(PublicFuction.Decrypt(ConnStr));
                rc = DataSource.RunProc(cnnSub, "Charge_Calc_PrePaymentCorrect", ParamList, dt);
            }
            else
            {
                rc = DataSource.RunProc("Charge_Calc_PrePaymentCorrect", ParamList, dt);
            }
            if (rc.Code < 0)
            {
                throw new Exception("电子发票红冲失败：" + rc.Summary);
            }
            else
            {
                if (dt.Rows.Count > 0)
                {
                    DataRow row = dt.Rows[0];
                    if (row[0].ToString().Length > 0)
                    {
                        if (row[0].ToString() != "该挂账业务存在销账，不允许红冲！")
                            throw new Exception("电子发票红冲失败：" + row[0].ToString());
                    }
                }
            }
        }
        /// <summary>
        /// Forwards with DBID 0, so the check runs on the default database.
        /// </summary>
        public void CheckCorrect(string RowID)
        {
            this.CheckCorrect(RowID, 0);
        }
        public void CheckCorrect(string RowID, int DBID)
        {
            ParameterList ParamList = new ParameterList();
            ParamList.addParameter("@RowID", SqlDbType.BigInt, 0, RowID);
            ParamList.addParameter("@ChargePaid", SqlDbType.Decimal, 0, 0);
            ParamList.addParameter("@UserID", SqlDbType.Int, 0, BelleRia.Ado.SystemUsers.UserID);
            ParamList.addParameter("@IsCheck", SqlDbType.Int, 0, 1);
            ParamList.addParameter("@SquareTypeID", SqlDbType.VarChar, 50, "");

            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            if (DBID > 1)
            {
                string ConnStr = this.SubConnStringRouteByDBID(DBID);
                if (ConnStr == "") throw new Exception("参数[" + "分区数据库编号" + "]未找到对应的分区数据库链接");
                SqlConnection cnnSub = new SqlConnection(PublicFuction.Decrypt(ConnStr));
                rc = DataSource.RunProc(cnnSub, "Charge_Calc_PaymentCorrect", ParamList, dt);
            }
            else
            {
                rc = DataSource.RunProc("Charge_Calc_PaymentCorrect", ParamList, dt);
            }
            if (rc.Code < 0)
            {
                throw new Exception("电子发票无法红冲：" + rc.Summary);
            }
            else
            {
                if (dt.Rows.Count > 0)
                {
                    DataRow row = dt.Rows[0];
                    if (row[0].ToString().Length > 0)
                    {
                        if (row[0].ToString() != "该挂账业务存在销账，不允许红冲！")
                            throw new Exception("电子发票无法红冲：" + row[0].ToString());
                    }
                }
            }
        }
        public void CheckPreCorrect(string RowID, int DBID)
        {
            ParameterList ParamList = new ParameterList();
            ParamList.addParameter("@RowID", SqlDbType.BigInt, 0, RowID);
            ParamList.addParameter("@ChargePaid", SqlDbType.Decimal, 0, 0);
            ParamList.addParameter("@UserID", SqlDbType.Int, 0, BelleRia.Ado.SystemUsers.UserID);
            ParamList.addParameter("@IsCheck", SqlDbType.Int, 0, 1);
            ParamList.addParameter("@SquareTypeID", SqlDbType.VarChar, 50, "");

            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            if (DBID > 1)
            {
                string ConnStr = this.SubConnStringRouteByDBID(DBID);
                if (ConnStr == "") throw new Exception("参数[" + "分区数据库编号" + "]未找到对应的分区数据库链接");
                SqlConnection cnnSub = new SqlConnection(PublicFuction.Decrypt(ConnStr));
                rc = DataSource.RunProc(cnnSub, "Charge_Calc_PrePaymentCorrect", ParamList, dt);
            }
            else
            {
                rc = DataSource.RunProc("Charge_Calc_PrePaymentCorrect", ParamList, dt);
            }
            // When the return code is negative, a message in the result row is thrown, or the
            // summary when there is no row. When the code is zero or positive, the row is checked
            // as in CheckCorrect. When the code
            // is negative and the row's first cell is empty, nothing is thrown.
            if (rc.Code < 0)
            {
                if (dt.Rows.Count > 0)
                {
                    DataRow row = dt.Rows[0];
                    if (row[0].ToString().Length > 0)
                    {
                        // When the code is negative, the row message takes priority over
                        // rc.Summary. It is thrown with the failure prefix even if it equals the
                        // message that is tolerated elsewhere.
                        throw new Exception("电子发票红冲失败：" + row[0].ToString());

                    }
                }
                else
                {
                    throw new Exception("电子发票无法红冲：" + rc.Summary);
                }
            }
            else
            {
                if (dt.Rows.Count > 0)
                {
                    DataRow row = dt.Rows[0];
                    if (row[0].ToString().Length > 0)
                    {
                        if (row[0].ToString() != "该挂账业务存在销账，不允许红冲！")
                            throw new Exception("电子发票无法红冲：" + row[0].ToString());
                    }
                }
            }
        }
        /// <summary>
        /// Looks up ConnString for the given DBID in Wygl_System_SubConnConfig and returns the
        /// first row's value through CNullToStr, or an empty string when no row matches. The query
        /// runs on the default connection, so the lookup table is read from there. Callers decrypt
        /// the result themselves.
        /// </summary>
        private string SubConnStringRouteByDBID(int DBID)
        {
            string str = "";
            string strSql = "SELECT ConnString FROM Wygl_System_SubConnConfig WHERE DBID=@DBID";
            ParameterList ParamList = new ParameterList();
            ParamList.addParameter("@DBID", SqlDbType.Int, 0, DBID);
            DataTable dt = new DataTable();
            DataSource.Query(strSql, ParamList, dt);
            if ((dt != null) && (dt.Rows.Count > 0))
            {
                str = PublicFuction.CNullToStr(dt.Rows[0]["ConnString"]);
            }
            return str;
        }

        /// <summary>
        /// Returns the distinct house names for a comma-separated list of payment IDs, joined with
        /// commas, or an empty string. Example: the input " 12, x ,7" keeps 12 and 7, giving IN
        /// (12,7); if both payments belong to the same house, DISTINCT yields a single name, which
        /// is returned alone.
        /// </summary>
        private string GetHouseList(string paymentIDs,int DBID)
        {
           string str="";
           // Each token is trimmed and kept only if it parses as a long, so the list spliced into
           // the SQL text contains only numbers. Input with no numeric token returns an empty
           // string before any query runs.
           string idList = string.Join(",", PublicFuction.CNullToStr(paymentIDs).Split(',').Select(s => s.Trim()).Where(s => { long v; return long.TryParse(s, out v); }).ToArray());
           if (idList == "") return str;
           // The LEFT JOIN keeps payments that have no matching house; their HouseName is null and
           // goes through CNullToStr in the loop below.
           string sql=@"SELECT DISTINCT c.[HouseName] FROM [Wygl_Charge_ChargePayment] a with (nolock) 
LEFT JOIN [CRM_HouseInfo] c  with (nolock) ON c.[ID] = a.[HouseID]
WHERE a.[ID] IN ("+idList+")";
           DataTable dt = new DataTable();
           if (DBID > 1)
           {
               string ConnStr = this.SubConnStringRouteByDBID(DBID);
               SqlConnection cnnSub = new SqlConnection(PublicFuction.Decrypt(ConnStr));
               DataSource.Query(cnnSub, sql, null, dt);
           }
           else
           {
               DataSource.Query(sql, null, dt);
           }
           if (dt.Rows.Count > 0)
           {
               for (int i = 0; i < dt.Rows.Count; i++)
               {
                   // Each name is followed by a comma, and the final one is trimmed after the
                   // loop, so names A and B become "A,B".
                   str += PublicFuction.CNullToStr(dt.Rows[i][0])+",";
               }
           }
           if(str!="")
           {
            str=str.Substring(0,str.Length-1);
           }
           return str;

        } 
        /// <summary>
        /// Returns 1 when the System_ParamValue row with ParamTypeID 303534050 and ParamValueID 1
        /// lists the given charge item in its comma-separated ParamValue, and 0 otherwise,
        /// including when no such row exists.
        /// </summary>
        public int IsShowCalc(string chargeitem)
        {
            int returnV = 0;
            ParameterList ParamList = new ParameterList();
            ParamList.addParameter("@chargeitem", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(chargeitem));
            // Commas wrap both sides so that only whole items match. With ParamValue "A,B,C", the
            // left side is "%,A,B,C,%"; item "B" gives the pattern "%,B,%", which matches, while
            // item "AB" gives "%,AB,%", which does not.
            string str = " select 1 from System_ParamValue with(nolock) where ParamTypeID='303534050' and ParamValueID=1 "
            + "  and '%,'+ParamValue+',%' like '%,'+@chargeitem+',%'";           

            DataTable dt = new DataTable();
            DataSource.Query(str, ParamList, dt);

            if (dt.Rows.Count > 0)
            {
                returnV= 1;
            }            
            return returnV;
        }
        /// <summary>
        /// Returns 1 only when the row with ParamTypeID 303534092 and ParamValueID 1 has ParamValue
        /// exactly '1'. Any other value, or no row at all, gives 0.
        /// </summary>
        public int IsShowCalc2()
        {
            int returnV = 0;
            string str = " select 1 from System_ParamValue  with(nolock)  where ParamTypeID='303534092' and ParamValueID=1 and ParamValue='1' ";

            DataTable dt = new DataTable();
            DataSource.Query(str, null, dt);

            if (dt.Rows.Count > 0)
            {
                returnV = 1;
            }
            return returnV;
        }

    }
}
