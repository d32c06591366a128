/*
 * Keeps a customer's prepayment balances per house and charge item by building T-SQL batches as
 * strings and running them through DataSource. Each save takes a batch from a GetPrePaymentSql
 * overload, which inserts a detail row, recomputes the totals from the detail rows, upserts the
 * summary row and selects the new row ID. The caller appends bill-usage calls, a commit and an
 * ERROR_HANDLER rollback label, then reads the first cell returned: -1 is a refused negative
 * balance, and a positive ID can trigger an invoice through BillTax. SaveData chains paired out
 * and in legs in one transaction, and cancellations map stored-procedure codes to messages.
 */
using System;
using System.Web;
using System.Data.SqlClient;
using System.Data;
using System.Text;
using BelleRia;
using Newtonsoft.Json;
using BelleRia.Base;

namespace WyglClass.Charge
{
    public class ChargePrePaymentSingle
    {
        /// <summary>
        /// Set only by the one-argument constructor. It is read by GetCustomerName,
        /// GetCollectivityBalance, GetDetailBalance, GetBalance, GetCollPrePay and every
        /// SaveBalance and SaveBalanceMore variant. Methods that declare their own CustomerID
        /// parameter shadow it and never read it: SaveData, the GetPrePaymentSql overloads,
        /// CheckCustomer and the operator-scoped lookups.
        /// </summary>
        private string CustomerID;
        public ChargePrePaymentSingle(string CustomerID)
        {
            // Stored as given. It is checked only when a query passes it through ToSqlNumber,
            // which throws ArgumentException for text that is not a whole number.
            this.CustomerID = CustomerID;
        }
        /// <summary>
        /// Leaves CustomerID null. Use this constructor only with methods that take their IDs as
        /// arguments, such as SaveData, Cancel, CancelByDzBill, OpBill, GetPrePayment and
        /// CheckCustomer.
        /// </summary>
        public ChargePrePaymentSingle()
        {

        }
        /// <summary>
        /// 根据客户ID得到客户名称
        /// </summary>
        public string GetCustomerName()
        {
            // Stays empty when no customer row matches, so an unknown ID returns "" rather than
            // throwing.
            string CustomerName = string.Empty;
            DataTable _tb = new DataTable();
            // ToSqlNumber rejects a non-numeric ID with ArgumentException before any SQL is sent.
            // The with (nolock) hint reads without waiting on row locks.
            string _strSql = "select CustomerName from Wygl_Tenement_CustomerInfo with (nolock) where ID = " + ToSqlNumber(CustomerID);
            ReturnCode _r = DataSource.Query(_strSql, null, _tb);
            // A code of zero or below counts as failure here. The data layer's summary text
            // becomes the exception message.
            if (_r.Code <= 0)
            {
                throw new Exception(_r.Summary);
            }

            if (_tb.Rows.Count > 0)
            {
                // Only the first row is used. ToString on a database null gives an empty string,
                // so a customer with no name also yields "".
                CustomerName = _tb.Rows[0][0].ToString();
            }

            return CustomerName;
        }
        /// <summary>
        /// 合计客户各收费项目预收余额
        /// </summary>
        public DataTable GetCollectivityBalance()
        {
            DataTable _tb = new DataTable();
            // Returns one row per summary row of the customer, ordered by item. Rows are not
            // grouped, so balances held on several houses for the same item come back as separate
            // rows. An item ID with no charge item row gets a null name from the left join.
            string _strSql = "select a.ChargeItemID, c.ChargeItemName, a.Balance\r\n"
                               + "from Wygl_Charge_PrePayment a  with (nolock) \r\n"
                               + "left join Wygl_Charge_ChargeItem c  with (nolock) on c.ID = a.ChargeItemID\r\n"
                               + "where a.CustomerID = " + ToSqlNumber(CustomerID) + "\r\n"
                               + "order by a.ChargeItemID";
            ReturnCode _r = DataSource.Query(_strSql, null, _tb);
            // Same failure rule as the other readers: zero or a negative code throws with the data
            // layer's summary.
            if (_r.Code <= 0)
            {
                throw new Exception(_r.Summary);
            }

            return _tb;
        }
        /// <summary>
        /// 根据客户ID和收费项目查询预收款明细
        /// </summary>
        public DataTable GetDetailBalance(string ChargeItemID)
        {
            // Checked up front because the value is spliced into the WHERE clause below. An empty
            // string passes ToSqlNumber unchanged and later means no item filter.
            ChargeItemID = ToSqlNumber(ChargeItemID);
            DataTable _tb = new DataTable();
            // The first join finds the settlement-type name in System_ParamValue under a fixed
            // parameter type, matching ParamValue to the row's SquareTypeID. The other joins add
            // item, subject and user names. isnull(IsCanceled,0) <> 1 treats a null flag as not
            // canceled, so only rows explicitly flagged 1 are hidden.
            string _strSql = "select a.ID, a.CustomerID, a.ChargeItemID, c.ChargeItemName, d.SubjectName, b.ParamValueName SquareTypeName, a.BeforeBalance, a.OccurBalance, a.AfterBalance, a.OperatorDate, e.UserName\r\n"
                               + "from Wygl_Charge_PrePaymentDetail a  with (nolock) \r\n"
                               + "left join System_ParamValue b  with (nolock) on b.ParamTypeID = '30350002' and b.ParamValue = a.SquareTypeID\r\n"
                               + "left join Wygl_Charge_ChargeItem c  with (nolock) on c.ID = a.ChargeItemID\r\n"
                               + "left join Wygl_Charge_SysSubject d  with (nolock) on d.SubjectCode = a.SubjectCode\r\n"
                               + "left join System_Users e  with (nolock) on e.UserID = a.UserID\r\n"
                               + "where isnull(IsCanceled,0) <> 1 and a.CustomerID = " + ToSqlNumber(CustomerID) + "\r\n";
            // An empty ChargeItemID adds no clause and returns the customer's whole history across
            // items and houses.
            if (ChargeItemID.Length > 0)
            {
                _strSql += "and a.ChargeItemID = " + ChargeItemID + "\r\n";
            }

            // Rows of one item sit together in time order, so each row's BeforeBalance should
            // follow the previous row's AfterBalance.
            _strSql += "order by a.ChargeItemID, OperatorDate";
            ReturnCode _r = DataSource.Query(_strSql, null, _tb);
            if (_r.Code <= 0)
            {
                throw new Exception(_r.Summary);
            }

            return _tb;
        }
        /// <summary>
        /// Records one prepayment movement, optional bill usage and, when cando is 1, an electronic
        /// invoice. The detail batch comes from the overload that writes calc dates as quoted text.
        /// Bill SQL, a commit and the rollback label are appended, the batch runs once, and the
        /// first returned cell decides what follows. BillUsedID comes back "0" unless DzTaxType is
        /// above 1 and PostBillInfo was called.
        /// </summary>
        public void SaveBalanceMore(string HouseID, string ChargeItemID, string SquareTypeID, string SubjectCode, decimal OccurBalance, string IsPublic
                                ,string BillType, string BillNum, string UserID, string Remark, string OperatorDate, string BillCode, string PayBankValueID, string calcStartDate, string calcEndDate
                                ,string CW_Code, int IsDevelopers,int DzTaxType,string BillRemark,string CustomerTaxCode,string CustomerAddressPhone,string CustomerBankAccount,string MobilePhone,int cando,out string BillUsedID)
        {
            // An empty HouseID becomes "0", so the balance is keyed to house 0 for this customer
            // and item and no empty number lands in the generated SQL.
            if (HouseID.Length == 0)
            {
                HouseID = "0";
            }
            // The out parameter is set before any path can return or throw. It changes only in the
            // PostBillInfo branch.
            BillUsedID = "0";
            ParameterList _parameter = new ParameterList();
            ReturnCode _r = new ReturnCode();
            // Resolves to the 20-argument overload whose calcStartDate and calcEndDate come before
            // CW_Code. IsPrefix true prepends the variable declarations. The returned text already
            // contains begin transaction and goto ERROR_HANDLER jumps, so the commit and label
            // appended below are needed for the batch to close its transaction and compile.
            string _strSql = GetPrePaymentSql(CustomerID, HouseID, ChargeItemID, SubjectCode, SquareTypeID, OccurBalance, IsPublic, UserID, true, BillType, BillNum, "0", Remark, OperatorDate, BillCode, PayBankValueID, calcStartDate, calcEndDate, CW_Code, IsDevelopers);
            string _strDz = "";
            DataTable _tb = new DataTable();
            // Bill usage is recorded only when both the bill type and the bill number are
            // non-empty. Otherwise the batch writes only the prepayment rows.
            if (BillType.Length > 0 && BillNum.Length > 0)
            {
                decimal p1 = OccurBalance;
                // GetPrePaymentSql stores these three subject codes negated, so the bill price and
                // fund take the same sign as the detail row. For example, OccurBalance 100 under
                // subject 301005 gives @Price=-100 and @BillFund=-100.
                if (SubjectCode.Equals("301002") || SubjectCode.Equals("301005") || SubjectCode.Equals("301007"))
                {
                    p1 = OccurBalance * -1;
                }
                if (OperatorDate != "")
                {
                    // Keeps the first ten characters, the date part of a yyyy-MM-dd HH:mm:ss
                    // value. A non-empty value shorter than ten characters throws
                    // ArgumentOutOfRangeException. The detail SQL was built above from the full
                    // value, so the detail row keeps the time while the bill entries get only the
                    // date.
                    OperatorDate = OperatorDate.Substring(0, 10);
                }
                // Runs in the same batch as the detail insert, so @preBusinessID still holds the
                // row ID captured by SCOPE_IDENTITY. It is passed below with the detail table name
                // as the bill's business key.
                _strDz = " exec Charge_Bill_AddUsedDetail @BillType='" + ToSqlText(BillType) + "',@BillNum='" + ToSqlText(BillNum) + "',@BillCode='" + ToSqlText(BillCode) + "',@CustomerID='" + ToSqlText(CustomerID) + "'";
                // @ChargeID is fixed at 0 and @Amount at 1, so the unit price equals the whole
                // signed movement.
                _strDz += ",@HouseID=" + ToSqlNumber(HouseID) + ",@ChargeItemID=" + ToSqlNumber(ChargeItemID) + ",@ChargeID=0,@SubjectCode='" + ToSqlText(SubjectCode) + "',@Amount=1,@Price=" + p1 + ",@Remark='" + ToSqlText(Remark) + "'";
                _strDz += ",@BillFund=" + p1 + ",@Content='',@TotalRemark='" + ToSqlText(Remark) + "',@UserID=" + ToSqlNumber(UserID) + ",@OperatorDate='" + ToSqlText(OperatorDate) + "'";
                _strDz += ",@TableName='Wygl_Charge_PrePaymentDetail',@BusinessID=@preBusinessID";
                // Emits another result set holding the same detail ID. The checks below read only
                // row 0, column 0 of the single DataTable.
                _strDz += " select @preBusinessID as BusinessID ";
                // Logs the bill operation for the user with a fixed description. ToSqlText doubles
                // single quotes in each text value spliced into the literals.
                _strDz += " EXEC Wygl_Charge_BillOperatorLog @BillNum='" + ToSqlText(BillNum) + "',@BillType='" + ToSqlText(BillType) + "',@BillCode='" + ToSqlText(BillCode) + "',@OpUserID=" + ToSqlNumber(UserID) + ",@OpDetail='预收款存入' ";
            }

            // The return after the commit ends the batch before the rollback. The ERROR_HANDLER
            // label is reached only by the generated goto lines when @@error is non-zero.
            _strSql = _strSql + _strDz + "commit transaction \r\n";
            _strSql = _strSql + "return \r\n";
            _strSql = _strSql + "ERROR_HANDLER: \r\n";
            _strSql = _strSql + "\tROLLBACK TRANSACTION \r\n";
            // The result rows are inspected before the return code, so a -1 refusal is reported
            // with its own message rather than the generic summary.
            _r = DataSource.Query(_strSql, null, _tb);
            // An empty table skips both the invoice and the refusal check. The return-code check
            // further down still runs.
            if (_tb.Rows.Count > 0)
            {
                if (cando == 1)
                {
                    // A positive first cell is the new detail row ID. A -1 refusal never enters
                    // the invoice branch.
                    if (PublicFuction.CNullToInt64(_tb.Rows[0][0]) > 0)
                    {
                        if (DzTaxType > 0)
                        {
                            // A fresh hex token from GuidTo16String is handed to BillTax with the
                            // customer's tax, address, bank and phone data.
                            string timesTamp = GuidTo16String();
                            BillTax b = new BillTax(CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark, "", "", "", MobilePhone);
                            // DzTaxType above 1 posts through PostBillInfo, passes DzTaxType on
                            // and keeps the returned ID as BillUsedID. Exactly 1 posts through
                            // PostDZFPBillInfo and leaves BillUsedID at "0". Both calls receive
                            // the detail row ID as text.
                            if(DzTaxType>1)
                                BillUsedID = b.PostBillInfo(timesTamp, BillRemark, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark, "", PublicFuction.CNullToStr(_tb.Rows[0][0]), "", "", "", MobilePhone, "", 0, DzTaxType);
                            else
                                b.PostDZFPBillInfo(timesTamp, BillRemark, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark, "", PublicFuction.CNullToStr(_tb.Rows[0][0]), "", "", "", MobilePhone, "");
                        }
                    }
                }
                // -1 comes from the negative-balance guard in the generated SQL. The guard has
                // already rolled back the transaction and ended the batch, so nothing from this
                // call is kept.
                if (PublicFuction.CNullToInt64(_tb.Rows[0][0]) == -1)
                {
                    throw new Exception("该操作将导致预收款余额为负,不允许操作");
                }
            }
            // Checked last, after the refusal check and any invoice post.
            if (_r.Code <= 0)
            {
                throw new Exception(_r.Summary);
            }
        }

        /// <summary>
        /// Same flow as SaveBalanceMore but without calc-date inputs. The detail batch comes from
        /// the overload that writes CW fields and converts its calc dates with
        /// CONVERT(DATETIME,...), and here both dates are empty. BillTax is built without the
        /// mobile phone, which only the post call receives.
        /// </summary>
        public void SaveBalanceMore2(string HouseID, string ChargeItemID, string SquareTypeID, string SubjectCode, decimal OccurBalance, string IsPublic
                                , string BillType, string BillNum, string UserID, string Remark, string OperatorDate, string BillCode, string PayBankValueID, string CW_Code, int IsDevelopers, int DzTaxType, string BillRemark, string CustomerTaxCode, string CustomerAddressPhone, string CustomerBankAccount, string MobilePhone,int cando,out string BillUsedID)
        {
            // Same house-0 default as the other save paths.
            if (HouseID.Length == 0)
            {
                HouseID = "0";
            }
            // Stays "0" unless the PostBillInfo branch assigns it.
            BillUsedID = "0";
            ParameterList _parameter = new ParameterList();
            ReturnCode _r = new ReturnCode();
            // Resolves to the 20-argument overload ending in CW_Code, IsDevelopers and the two
            // calc dates. Like every GetPrePaymentSql result used here, it opens the transaction
            // that the appended commit closes.
            string _strSql = GetPrePaymentSql(CustomerID, HouseID, ChargeItemID, SubjectCode, SquareTypeID, OccurBalance, IsPublic, UserID, true, BillType, BillNum, "0", Remark, OperatorDate, BillCode, PayBankValueID, CW_Code, IsDevelopers, "", "");
            string _strDz = "";

            DataTable _tb = new DataTable();
            if (BillType.Length > 0 && BillNum.Length > 0)
            {
                decimal p1 = OccurBalance;
                // Same sign rule as the detail row, so the bill carries the signed movement.
                if (SubjectCode.Equals("301002") || SubjectCode.Equals("301005") || SubjectCode.Equals("301007"))
                {
                    p1 = OccurBalance * -1;
                }
                if (OperatorDate != "")
                {
                    // Truncated only after the detail SQL was built, so only the bill entries lose
                    // the time of day.
                    OperatorDate = OperatorDate.Substring(0, 10);
                }
                _strDz = " exec Charge_Bill_AddUsedDetail @BillType='" + ToSqlText(BillType) + "',@BillNum='" + ToSqlText(BillNum) + "',@BillCode='" + ToSqlText(BillCode) + "',@CustomerID='" + ToSqlText(CustomerID) + "'";
                _strDz += ",@HouseID=" + ToSqlNumber(HouseID) + ",@ChargeItemID=" + ToSqlNumber(ChargeItemID) + ",@ChargeID=0,@SubjectCode='" + ToSqlText(SubjectCode) + "',@Amount=1,@Price=" + p1 + ",@Remark='" + ToSqlText(Remark) + "'";
                _strDz += ",@BillFund=" + p1 + ",@Content='',@TotalRemark='" + ToSqlText(Remark) + "',@UserID=" + ToSqlNumber(UserID) + ",@OperatorDate='" + ToSqlText(OperatorDate) + "'";
                _strDz += ",@TableName='Wygl_Charge_PrePaymentDetail',@BusinessID=@preBusinessID";
                _strDz += " select @preBusinessID as BusinessID ";
                _strDz += " EXEC Wygl_Charge_BillOperatorLog @BillNum='" + ToSqlText(BillNum) + "',@BillType='" + ToSqlText(BillType) + "',@BillCode='" + ToSqlText(BillCode) + "',@OpUserID=" + ToSqlNumber(UserID) + ",@OpDetail='预收款存入' ";
            }

            _strSql = _strSql + _strDz + "commit transaction \r\n";
            _strSql = _strSql + "return \r\n";
            _strSql = _strSql + "ERROR_HANDLER: \r\n";
            _strSql = _strSql + "\tROLLBACK TRANSACTION \r\n";
            // The first table cell is either -1 from the guard or the ID selected at the end of
            // the generated batch.
            _r = DataSource.Query(_strSql, null, _tb);
            if (_tb.Rows.Count > 0)
            {
                if (cando == 1)
                {
                    // An invoice is posted only when cando is 1, DzTaxType is positive and the
                    // first cell is a positive ID. Zero and -1 skip it.
                    if (DzTaxType > 0 && PublicFuction.CNullToInt64(_tb.Rows[0][0]) > 0)
                    {
                        string timesTamp = GuidTo16String();
                        BillTax b = new BillTax(CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark, "", "", "", "");
                        // Values above 1 use PostBillInfo and return BillUsedID. A value of 1 uses
                        // PostDZFPBillInfo and leaves BillUsedID at "0".
                        if (DzTaxType > 1)
                            BillUsedID = b.PostBillInfo(timesTamp, BillRemark, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark, "", PublicFuction.CNullToStr(_tb.Rows[0][0]), "", "", "", MobilePhone, "", 0, DzTaxType);
                        else
                            b.PostDZFPBillInfo(timesTamp, BillRemark, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark, "", PublicFuction.CNullToStr(_tb.Rows[0][0]), "", "", "", MobilePhone, "");                        
                    }
                }
                // The guard has already rolled back and returned, so throwing here tells the
                // caller that nothing was saved.
                if (PublicFuction.CNullToInt64(_tb.Rows[0][0]) == -1)
                {
                    throw new Exception("该操作将导致预收款余额为负,不允许操作");
                }
            }
            // Checked last, after any invoice post.
            if (_r.Code <= 0)
            {
                throw new Exception(_r.Summary);
            }
        }
        public void SaveBalance(string HouseID, string ChargeItemID, string SquareTypeID, string SubjectCode, decimal OccurBalance
                                ,string IsPublic, string UserID)
        {
            // Plain movement with no bill, remark, operator date or bill code. Empty BillType and
            // BillNum skip the bill SQL, and the chain ends in the 20-argument SaveBalance with
            // DzTaxType 0, so no invoice is posted.
            SaveBalance(HouseID, ChargeItemID, SquareTypeID, SubjectCode, OccurBalance
                                , IsPublic , "", "", UserID, "", "", "");

        }
        /// <summary>
        /// 存入预收款
        /// </summary>
        public void SaveBalance(string HouseID, string ChargeItemID, string SquareTypeID, string SubjectCode, decimal OccurBalance
                                ,string IsPublic, string BillType, string BillNum, string UserID, string Remark, string OperatorDate, string BillCode)
        {

            // Fills the bank, CW code, IsDevelopers, invoice type and customer tax fields with
            // empty strings or zeros. A DzTaxType of 0 keeps the invoice branch closed.
            SaveBalance(HouseID, ChargeItemID, SquareTypeID, SubjectCode, OccurBalance
                                , IsPublic, BillType, BillNum, UserID, Remark, OperatorDate, BillCode,"","",0,0,"","","","");

        }
        /// <summary>
        /// 存入预收款
        /// </summary>
        public void SaveBalance(string HouseID, string ChargeItemID, string SquareTypeID, string SubjectCode, decimal OccurBalance
                                ,string IsPublic, string BillType, string BillNum, string UserID, string Remark, string OperatorDate, string BillCode, string PayBankValueID, string CW_Code, int IsDevelopers,int DzTaxType,string BillRemark,string CustomerTaxCode,string CustomerAddressPhone,string CustomerBankAccount)
        {
            // Saves a movement through the CW-code overload with empty calc dates. Unlike
            // SaveBalanceMore2, it has no cando gate, always posts through PostDZFPBillInfo and
            // discards the result, and sends no mobile phone. An empty HouseID again becomes house
            // "0".
            if (HouseID.Length == 0)
            {
                HouseID = "0";
            }
            ParameterList _parameter = new ParameterList();
            ReturnCode _r = new ReturnCode();
            // The 20-argument overload ending in CW_Code, IsDevelopers and two empty calc dates.
            // It opens the transaction that the commit below closes.
            string _strSql = GetPrePaymentSql(CustomerID, HouseID, ChargeItemID, SubjectCode, SquareTypeID, OccurBalance, IsPublic, UserID, true, BillType, BillNum, "0", Remark, OperatorDate, BillCode, PayBankValueID, CW_Code, IsDevelopers,"","");

            string _strDz = "";

            DataTable _tb = new DataTable();
            if (BillType.Length > 0 && BillNum.Length > 0)
            {
                decimal p1 = OccurBalance;
                // Same sign flip as the detail row.
                if (SubjectCode.Equals("301002") || SubjectCode.Equals("301005") || SubjectCode.Equals("301007"))
                {
                    p1 = OccurBalance * -1;
                }
                if (OperatorDate != "")
                {
                    // Date-only text for the bill. A non-empty value must have at least ten
                    // characters.
                    OperatorDate = OperatorDate.Substring(0, 10);
                }
                _strDz = " exec Charge_Bill_AddUsedDetail @BillType='" + ToSqlText(BillType) + "',@BillNum='" + ToSqlText(BillNum) + "',@BillCode='" + ToSqlText(BillCode) + "',@CustomerID='" + ToSqlText(CustomerID) + "'";
                // Unlike the SaveBalanceMore variants, no @Remark is passed here. The remark
                // reaches the bill only as @TotalRemark on the next line.
                _strDz += ",@HouseID=" + ToSqlNumber(HouseID) + ",@ChargeItemID=" + ToSqlNumber(ChargeItemID) + ",@ChargeID=0,@SubjectCode='" + ToSqlText(SubjectCode) + "',@Amount=1,@Price=" + p1;
                _strDz += ",@BillFund=" + p1 + ",@Content='',@TotalRemark='" + ToSqlText(Remark) + "',@UserID=" + ToSqlNumber(UserID) + ",@OperatorDate='" + ToSqlText(OperatorDate) + "'";
                _strDz += ",@TableName='Wygl_Charge_PrePaymentDetail',@BusinessID=@preBusinessID";
                _strDz += " select @preBusinessID as BusinessID ";
                _strDz += " EXEC Wygl_Charge_BillOperatorLog @BillNum='" + ToSqlText(BillNum) + "',@BillType='" + ToSqlText(BillType) + "',@BillCode='" + ToSqlText(BillCode) + "',@OpUserID=" + ToSqlNumber(UserID) + ",@OpDetail='预收款存入' ";
            }

            _strSql = _strSql + _strDz + "commit transaction \r\n";
            _strSql = _strSql + "return \r\n";
            _strSql = _strSql + "ERROR_HANDLER: \r\n";
            _strSql = _strSql + "\tROLLBACK TRANSACTION \r\n";
            // Runs the whole batch once. The first cell is the new detail ID or the guard's -1.
            _r = DataSource.Query(_strSql, null, _tb);
            if (_tb.Rows.Count > 0)
            {
                // Any positive DzTaxType posts through PostDZFPBillInfo. There is no PostBillInfo
                // branch, so values above 1 are not treated differently here.
                if (DzTaxType > 0 && PublicFuction.CNullToInt64(_tb.Rows[0][0]) > 0)
                {
                    string timesTamp = GuidTo16String();
                    BillTax b = new BillTax(CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark, "", "","", "");
                    b.PostDZFPBillInfo(timesTamp, BillRemark, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark, "", PublicFuction.CNullToStr(_tb.Rows[0][0]), "", "", "", "", "");
                }
                // The refusal has already been rolled back inside the batch.
                if (PublicFuction.CNullToInt64(_tb.Rows[0][0]) == -1)
                {
                    throw new Exception("该操作将导致预收款余额为负,不允许操作");
                }
            }
            if (_r.Code <= 0)
            {
                throw new Exception(_r.Summary);
            }
        }

        /// <summary>
        /// 存入预收款
        /// </summary>
        public void SaveBalance(string HouseID, string ChargeItemID, string SquareTypeID, string SubjectCode, decimal OccurBalance
                                , string IsPublic, string BillType, string BillNum, string UserID, string Remark, string OperatorDate, string BillCode, string PayBankValueID, string calcStartDate, string calcEndDate, string CW_Code, int IsDevelopers, int DzTaxType, string BillRemark, string CustomerTaxCode, string CustomerAddressPhone, string CustomerBankAccount)
        {
            // Same as the 20-argument SaveBalance, but the calc period is forwarded to the
            // overload that writes calcStartDate and calcEndDate as quoted text.
            if (HouseID.Length == 0)
            {
                HouseID = "0";
            }
            ParameterList _parameter = new ParameterList();
            ReturnCode _r = new ReturnCode();
            // Resolves to the overload with the calc dates before CW_Code, the same one
            // SaveBalanceMore uses.
            string _strSql = GetPrePaymentSql(CustomerID, HouseID, ChargeItemID, SubjectCode, SquareTypeID, OccurBalance, IsPublic, UserID, true, BillType, BillNum, "0", Remark, OperatorDate, BillCode, PayBankValueID, calcStartDate, calcEndDate, CW_Code, IsDevelopers);

            string _strDz = "";

            DataTable _tb = new DataTable();
            if (BillType.Length > 0 && BillNum.Length > 0)
            {
                decimal p1 = OccurBalance;
                if (SubjectCode.Equals("301002") || SubjectCode.Equals("301005") || SubjectCode.Equals("301007"))
                {
                    // Gives the bill the sign the detail row is stored with.
                    p1 = OccurBalance * -1;
                }
                if (OperatorDate != "")
                {
                    OperatorDate = OperatorDate.Substring(0, 10);
                }
                _strDz = " exec Charge_Bill_AddUsedDetail @BillType='" + ToSqlText(BillType) + "',@BillNum='" + ToSqlText(BillNum) + "',@BillCode='" + ToSqlText(BillCode) + "',@CustomerID='" + ToSqlText(CustomerID) + "'";
                _strDz += ",@HouseID=" + ToSqlNumber(HouseID) + ",@ChargeItemID=" + ToSqlNumber(ChargeItemID) + ",@ChargeID=0,@SubjectCode='" + ToSqlText(SubjectCode) + "',@Amount=1,@Price=" + p1;
                _strDz += ",@BillFund=" + p1 + ",@Content='',@TotalRemark='" + ToSqlText(Remark) + "',@UserID=" + ToSqlNumber(UserID) + ",@OperatorDate='" + ToSqlText(OperatorDate) + "'";
                _strDz += ",@TableName='Wygl_Charge_PrePaymentDetail',@BusinessID=@preBusinessID";
                _strDz += " select @preBusinessID as BusinessID ";
                _strDz += " EXEC Wygl_Charge_BillOperatorLog @BillNum='" + ToSqlText(BillNum) + "',@BillType='" + ToSqlText(BillType) + "',@BillCode='" + ToSqlText(BillCode) + "',@OpUserID=" + ToSqlNumber(UserID) + ",@OpDetail='预收款存入' ";
            }

            _strSql = _strSql + _strDz + "commit transaction \r\n";
            _strSql = _strSql + "return \r\n";
            _strSql = _strSql + "ERROR_HANDLER: \r\n";
            _strSql = _strSql + "\tROLLBACK TRANSACTION \r\n";
            _r = DataSource.Query(_strSql, null, _tb);
            if (_tb.Rows.Count > 0)
            {
                // Posts only through PostDZFPBillInfo. The mobile phone field is sent empty.
                if (DzTaxType > 0 && PublicFuction.CNullToInt64(_tb.Rows[0][0]) > 0)
                {
                    string timesTamp = GuidTo16String();
                    BillTax b = new BillTax(CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark, "", "", "", "");
                    b.PostDZFPBillInfo(timesTamp, BillRemark, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark, "", PublicFuction.CNullToStr(_tb.Rows[0][0]), "", "", "", "", "");
                }
                // Refusal from the generated guard, already rolled back.
                if (PublicFuction.CNullToInt64(_tb.Rows[0][0]) == -1)
                {
                    throw new Exception("该操作将导致预收款余额为负,不允许操作");
                }
            }
            if (_r.Code <= 0)
            {
                throw new Exception(_r.Summary);
            }
        }

        /// <summary>
        /// 根据客户房产、收费项目编号取得预收款余额总和
        /// </summary>
        public DataTable GetBalance(long ChargeItem)
        {
            // ChargeItem 0 lists every item row except the general one. Any other value narrows
            // the list to that item. In both cases the union adds the customer's general row with
            // item '0'.
            DataTable _tb = new DataTable();
            // The general row is excluded here so that it appears only once, with a fixed label,
            // from the second select.
            string _strCondition = " where a.CustomerID=" + ToSqlNumber(CustomerID) + " and a.ChargeItemID<>'0'";
            if (ChargeItem != 0)
            {
                // Appended to the first select only, because the condition string sits between the
                // join and the union.
                _strCondition += " and a.ChargeItemID=" + ChargeItem;
            }

            string _strSql = " select a.ChargeItemID,b.ChargeItemName,a.Balance from Wygl_Charge_PrePayment a  with (nolock) \n"
                + " left join Wygl_Charge_ChargeItem b  with (nolock) on a.ChargeItemID=b.ID ";
            // UNION rather than UNION ALL removes identical rows. Two houses holding item 5 with
            // the same balance of 100 therefore collapse into one row, and no sum is formed.
            string _strSql2 = " union \n "
                    + " select ChargeItemID,'综合预收款',Balance from Wygl_Charge_PrePayment  with (nolock) where CustomerID=" + ToSqlNumber(CustomerID) + " and ChargeItemID='0'";
            ReturnCode _r = DataSource.Query(_strSql + _strCondition + _strSql2, null, _tb);

            // Zero or a negative code throws, as in the other readers.
            if (_r.Code <= 0)
            {
                throw new Exception(_r.Summary);
            }

            return _tb;
        }
        /// <summary>
        /// 取得客户综合预收款
        /// </summary>
        public decimal GetCollPrePay()
        {
            // Returns the customer's general balance (item '0'), or 0.00 when the customer has no
            // such row.
            try
            {
                DataTable _tb = new DataTable();
                // When no row matches, the first assignment leaves @Balance null. The second
                // isnull turns it into 0.00, so the final select returns a single non-null value.
                string _strSql = "declare @Balance decimal(18,2) \n"
                                       + "select @Balance=isnull(Balance,0.00) from Wygl_Charge_PrePayment  with (nolock) where CustomerID=" + ToSqlNumber(CustomerID) + " and ChargeItemID='0'"
                                       + "select @Balance=isnull(@Balance,0.00) \n"
                                       + "select @Balance ";
                // The return code is not checked. A failed query leaves the table empty, Rows[0]
                // then throws, and the catch below reports it.
                DataSource.Query(_strSql, null, _tb);
                return PublicFuction.CNullToDec(_tb.Rows[0][0]);
            }
            catch (Exception e)
            {
                // Rethrows as a plain Exception carrying only the message, so callers lose the
                // original exception type and stack trace.
                throw new Exception(e.Message);
            }
        }
        /// <summary>
        /// 取得房产的当前业主和当前租户
        /// </summary>
        public DataTable GetCustomerByHouse(string HouseId)
        {
            // Lists the house's owners and tenants, current and historic, with their names. The
            // value is validated because it is spliced into both inserts.
            HouseId = ToSqlNumber(HouseId);
            // The temp table merges owners (TenementStatus 1 or 0) and tenants (IsCeased 1 or 0)
            // so that one distinct select can join the names. Distinct drops a customer repeated
            // under the same label, and the table is dropped at the end of the batch.
            string _strSql = "create table #temp(\r\n\tCustomerType varchar(20) not null,\r\n\tCustomerID bigint not null\r\n)\r\n"
                            + "insert into #temp select case TenementStatus when 1 then '当前业主' when 0 then '历史业主' end CustomerType, CustomerID from Wygl_Tenement_Sales where HouseID = " + HouseId + "\r\n"
                            + "insert into #temp select case IsCeased when 1 then '当前租户' when 0 then '历史租户' end CustomerType, RentCustomerID CustomerID from Wygl_Tenement_RentMaster where HouseID = " + HouseId + "\r\n"
                            + "select distinct a.CustomerType, a.CustomerID, b.CustomerName\r\n"
                            + "from #temp a\r\n"
                            + "left join Wygl_Tenement_CustomerInfo b  with (nolock) on b.ID = a.CustomerID\r\n"
                            + "drop table #temp";
            DataTable _tb = new DataTable();
            // The return code is ignored, so a failed query returns an empty table.
            ReturnCode _r = DataSource.Query(_strSql, null, _tb);

            return _tb;
        }

        public DataTable GetDefaultCustomerByHouse(string HouseId)
        {
            // Picks one side only. If any rent row with IsCeased 1 exists, only those tenants are
            // returned. Otherwise only owners with TenementStatus 1 are returned.
            HouseId = ToSqlNumber(HouseId);
            // The exists over #temp left-joined to customers is true whenever #temp holds a row.
            // When the house has neither a tenant nor an owner, a single row of empty strings is
            // returned, so callers always receive one row.
            string _strSql = "create table #temp(\r\n\tCustomerType varchar(20) not null,\r\n\tCustomerID bigint not null\r\n)\r\n"
                            + " if (exists (select 1 from Wygl_Tenement_RentMaster  with (nolock) where IsCeased = 1 and HouseID=" + HouseId + ") )"
                            + "\t\tbegin \r\n"
                            + "\t\t\tinsert into #temp select '租户' CustomerType, RentCustomerID from Wygl_Tenement_RentMaster where IsCeased = 1 and HouseID = " + HouseId + "\r\n"
                            + "\t\tend \r\n"
                            + " else "
                            + "\t\tbegin \r\n"
                            + "\t\t\tinsert into #temp select '业主' CustomerType, CustomerID from Wygl_Tenement_Sales where TenementStatus = 1 and HouseID = " + HouseId + "\r\n"
                            + "\t\tend \r\n"
                            + " if exists (select 1 from #temp a left join Wygl_Tenement_CustomerInfo b on b.ID = a.CustomerID)"
                            + "\t\tbegin \r\n"
                            + "\t\t\tselect distinct a.CustomerType, a.CustomerID, b.CustomerName\r\n"
                            + "\t\t\tfrom #temp a\r\n"
                            + "\t\t\tleft join Wygl_Tenement_CustomerInfo b  with (nolock) on b.ID = a.CustomerID\r\n"
                            + "\t\tend \r\n"
                            + " else "
                            + "\t\tbegin \r\n"
                            + "\t\t\tselect '' as  CustomerType ,'' as  CustomerID , '' as CustomerName\r\n"
                            + "\t\tend \r\n"
                            + "\tdrop table #temp";
            DataTable _tb = new DataTable();
            // The return code is ignored, as in GetCustomerByHouse.
            ReturnCode _r = DataSource.Query(_strSql, null, _tb);

            return _tb;
        }
        /// <summary>
        /// 冲销流水，对双向流水一并取消
        /// </summary>
        public void Cancel(string RowID, string OpType, string UserID)
        {
            // Reverses a detail row through Charge_Calc_ChargePrePaymentCancel2. The procedure's
            // return code picks the message: -2, -3, -4, -5, -7, -8, -9, -21, -22 and -563 have
            // fixed texts, any other negative code uses the summary, and zero or above is success.
            ParameterList p1 = new ParameterList();
            // RowID and UserID are passed as strings for BigInt and Int parameters, and the data
            // layer converts them.
            p1.addParameter("@RowID", SqlDbType.BigInt, 0, RowID);
            // OpType is sent as @BillFlag, limited to two characters.
            p1.addParameter("@BillFlag", SqlDbType.VarChar, 2, OpType);
            p1.addParameter("@UserID", SqlDbType.Int, 0, UserID);
            ReturnCode _r = DataSource.RunProc("Charge_Calc_ChargePrePaymentCancel2", p1);
            if (_r.Code == -2)
            {
                throw new Exception("冲销此笔流水将导致预收款余额为负！");
            }
            else if (_r.Code == -3)
            {
                throw new Exception("对应业务已核销或交账！");
            }
            else if (_r.Code == -4)
            {
                throw new Exception("对应业务后有预收款结转、预收款退款、预收款转出，必须先冲销后面的！");
            }
            else if (_r.Code == -5)
            {
                throw new Exception("挂账已销账不能冲销，必须先冲销销账记录！");
            }
            else if (_r.Code == -7)
            {
                throw new Exception("冲销此业务后，对应的应收款的减免金额会小于零，不允许冲销！");
            }
            else if (_r.Code == -8)
            {
                throw new Exception("此业务对应的押金业务不是最后一笔，不允许冲销！");
            }
            else if (_r.Code == -9)
            {
                throw new Exception("先冲销此业务对应的缴款红冲业务后的缴款记录才能对冲正进行冲销！");
            }
            else if (_r.Code == -21)
            {
                throw new Exception("营改增发票不允许在已缴款中冲销，请到票据查询界面做冲销！");
            }
            else if (_r.Code == -22)
            {
                throw new Exception("该明细已传输NC收款单，不允许冲销！");
            }
            else if (_r.Code== -563)
            {
                throw new Exception("该预收款对应结转应收已同步NC，请删除应收单后再进行冲销！");
            }
            else
            if (_r.Code < 0)
            {
                throw new Exception(_r.Summary);
            }
        }

        ///对冲销流水
        public void CancelByDzBill(string RowID, string OpType, string UserID)
        {
            // Same procedure and code mapping as Cancel, plus @ByBill=1.
            ParameterList p1 = new ParameterList();
            p1.addParameter("@RowID", SqlDbType.BigInt, 0, RowID);
            p1.addParameter("@BillFlag", SqlDbType.VarChar, 2, OpType);
            // The fixed flag is what distinguishes this call from Cancel at the procedure.
            p1.addParameter("@ByBill", SqlDbType.Int, 0, 1);
            p1.addParameter("@UserID", SqlDbType.Int, 0, UserID);
            ReturnCode _r = DataSource.RunProc("Charge_Calc_ChargePrePaymentCancel2", p1);
            if (_r.Code == -2)
            {
                throw new Exception("冲销此笔流水将导致预收款余额为负！");
            }
            else if (_r.Code == -3)
            {
                throw new Exception("对应业务已核销或交账！");
            }
            else if (_r.Code == -4)
            {
                throw new Exception("对应业务后有预收款结转、预收款退款、预收款转出，必须先冲销后面的！");
            }
            else if (_r.Code == -5)
            {
                throw new Exception("挂账已销账不能冲销，必须先冲销销账记录！");
            }
            else if (_r.Code == -7)
            {
                throw new Exception("冲销此业务后，对应的应收款的减免金额会小于零，不允许冲销！");
            }
            else if (_r.Code == -8)
            {
                throw new Exception("此业务对应的押金业务不是最后一笔，不允许冲销！");
            }
            else if (_r.Code == -9)
            {
                throw new Exception("先冲销此业务对应的缴款红冲业务后的缴款记录才能对冲正进行冲销！");
            }
            else if (_r.Code == -21)
            {
                throw new Exception("营改增发票不允许在已缴款中冲销，请到票据查询界面做冲销！");
            }
            else if (_r.Code == -22)
            {
                throw new Exception("该明细已传输NC收款单，不允许冲销！");
            }
            else
                if (_r.Code < 0)
                {
                    throw new Exception(_r.Summary);
                }
        }
        /// <summary>
        /// 存储过程对应票据操作
        /// </summary>
        public void OpBill(string OpType, string BusinessID, string TableName)
        {
            // Runs Charge_Bill_Operate for the bill tied to a business row in the named table.
            // Only negative codes throw, so zero counts as success, unlike the readers that reject
            // zero.
            ParameterList p1 = new ParameterList();
            p1.addParameter("@OpType", SqlDbType.SmallInt, 0, OpType);
            p1.addParameter("@BusinessID", SqlDbType.BigInt, 0, BusinessID);
            p1.addParameter("@TableName", SqlDbType.VarChar, 50, TableName);
            ReturnCode _r = DataSource.RunProc("Charge_Bill_Operate", p1);
            if (_r.Code < 0)
            {
                throw new Exception(_r.Summary);
            }
        }
        public DataTable GetPrePayment(string RowID)
        {
            // Returns one summary row by ID with the customer, house and item names.
            RowID = ToSqlNumber(RowID);
            DataTable _tb = new DataTable();
            // A missing house name becomes '', a missing item name becomes the general-prepayment
            // label, and a null IsDevelopers becomes 0.
            string _strSql = "select a.CustomerID, b.CustomerName, a.HouseID, isnull(c.HouseName,'') HouseName, a.ChargeItemID, isnull(d.ChargeItemName,'综合预收款') ChargeItemName, a.Balance, a.IsPublic\r\n,isnull(a.IsDevelopers,0) IsDevelopers from Wygl_Charge_PrePayment a with (nolock) \r\n"
                                + "left join Wygl_Tenement_CustomerInfo b  with (nolock) on b.ID = a.CustomerID\r\n"
                                + "left join CRM_HouseInfo c  with (nolock) on c.ID = a.HouseID\r\n"
                                + "left join Wygl_Charge_ChargeItem d  with (nolock) on d.ID = a.ChargeItemID\r\n"
                                + "where a.ID = " + RowID;
            ReturnCode _r = DataSource.Query(_strSql, null, _tb);
            // Zero or a negative code throws.
            if (_r.Code <= 0)
            {
                throw new Exception(_r.Summary);
            }

            return _tb;
        }
        public DataTable GetPrePaymentDetail(string RowID)
        {
            // Returns the house, item and calc period of one detail row. The return code is not
            // checked, so a failed query returns an empty table.
            RowID = ToSqlNumber(RowID);
            string _strSql = "select distinct a.HouseID, y.HouseName, a.ChargeItemID, isnull(b.ChargeItemName,'综合预收款') ChargeItemName, \r\n"
                                + " a.CalcStartDate,a.CalcEndDate \r\n"
                                + "from Wygl_Charge_PrePaymentDetail a with (nolock) \r\n"
                                + "left join Wygl_Charge_ChargeItem b  with (nolock) on b.ID = a.ChargeItemID\r\n"
                                + "left join CRM_HouseInfo y  with (nolock) on y.ID = a.HouseID\r\n"
                                + "where a.ID = " + RowID + " ";
            DataTable _tb = new DataTable();
            DataSource.Query(_strSql, null, _tb);
            return _tb;
        }
        public DataTable GetPrePaymentDetail(string CustomerID, string UserID)
        {
            // UserID is compared as quoted text against OperatorCode, so it passes through
            // ToSqlText rather than ToSqlNumber.
            CustomerID = ToSqlNumber(CustomerID);
            UserID = ToSqlText(UserID);
            // The CRM_OperatorHouse join matches in two ways: the operator row's AncestorID
            // contains the house, or the house's own path contains the operator row's house. For
            // example, house 12 with AncestorID '|1|5|' has path '|1|5|12|', which an operator row
            // with HouseID 5 matches. The filter on z.OperatorCode drops unmatched rows, so the
            // left join acts as an inner join.
            string _strSql = "select distinct a.HouseID, y.HouseName, a.ChargeItemID, isnull(b.ChargeItemName,'综合预收款') ChargeItemName \r\n"
                                + "from Wygl_Charge_PrePaymentDetail a with (nolock) \r\n"
                                + "left join Wygl_Charge_ChargeItem b  with (nolock) on b.ID = a.ChargeItemID\r\n"
                                + "left join CRM_HouseInfo y  with (nolock) on y.ID = a.HouseID\r\n"
                                + "left join CRM_OperatorHouse z  with (nolock) on z.AncestorID like '%|' + convert(varchar(20),y.ID) + '|%' or y.AncestorID + convert(varchar(20),y.ID) + '|' like + '%|' + convert(varchar(20),z.HouseID) + '|%'\r\n"
                                + "where a.CustomerID = " + CustomerID + " and z.OperatorCode = '" + UserID + "'";
            DataTable _tb = new DataTable();
            // The return code is ignored, so a failed query returns an empty table.
            DataSource.Query(_strSql, null, _tb);
            return _tb;
        }

        public DataTable GetPrePaymentDetailSum(string CustomerID, string HouseID, string ChargeItemID, int IsDevelopers,string UserID)
        {
            // Each filter is optional: an empty value adds nothing. Passing only a customer sums
            // every visible house and item of that customer.
            CustomerID = ToSqlNumber(CustomerID);
            HouseID = ToSqlNumber(HouseID);
            ChargeItemID = ToSqlNumber(ChargeItemID);
            UserID = ToSqlText(UserID);
            string _sqlwhere = string.Empty;
            // Length is read right after ToSqlNumber, so these values are expected to be strings,
            // empty when unused.
            if (CustomerID.Length > 0)
            {
                _sqlwhere += " and a.CustomerID = " + CustomerID;
            }
            if (HouseID.Length > 0)
            {
                _sqlwhere += " and a.HouseID = " + HouseID;
            }
            if (ChargeItemID.Length > 0)
            {
                _sqlwhere += " and a.ChargeItemID = " + ChargeItemID;
            }
            // The inner distinct on a.ID keeps each summary row once even when several
            // operator-house rows match it through the hierarchy join. For example, row 7 with
            // balance 100 matched by two operator nodes yields one row, so the sum is 100, not
            // 200. The outer query then groups by customer name.
            string _strSql = "select a.CustomerName, isnull(sum(a.Balance),0) Balance from (select distinct a.ID, b.CustomerName, a.Balance\r\n"
                                + "from Wygl_Charge_PrePayment a with (nolock) \r\n"
                                + "left join Wygl_Tenement_CustomerInfo b  with (nolock) on b.ID = a.CustomerID\r\n"
                                + "left join CRM_HouseInfo y  with (nolock) on y.ID = a.HouseID\r\n"
                                + "left join CRM_OperatorHouse z with (nolock)  on z.AncestorID like '%|' + convert(varchar(20),y.ID) + '|%' or y.AncestorID + convert(varchar(20),y.ID) + '|' like + '%|' + convert(varchar(20),z.HouseID) + '|%'\r\n"
                                + "where z.OperatorCode = '" + UserID + "'" + _sqlwhere + "\r\n"
                                + ") a\r\n"
                                + "group by a.CustomerName";
            DataTable _tb = new DataTable();
            // The return code is ignored.
            DataSource.Query(_strSql, null, _tb);

            return _tb;
        }
        public DataTable GetHouseByCustomer(string CustomerID, string UserID)
        {
            // Lists every house the customer owns or rents, now or in the past, that the operator
            // can see through the same hierarchy join as the other lookups.
            CustomerID = ToSqlNumber(CustomerID);
            UserID = ToSqlText(UserID);
            // Any status other than 1 reads as historic here, while GetCustomerByHouse labels only
            // 0 as historic. MainHouseID is the house matching the customer record's own HouseID,
            // else 0. The union drops repeated house and label pairs, but a house both owned and
            // rented keeps two rows.
            string _strSql = "select a.HouseID, b.HouseName, b.ResKind, a.IsHistoryName, isnull(c.HouseID, 0) MainHouseID from (\r\n"
                                + "select HouseID, IsHistoryName = case TenementStatus when 1 then '当前业主' else '历史业主' end\r\n"
                                + "from Wygl_Tenement_Sales  with (nolock) \r\n"
                                + "where CustomerID = " + CustomerID + "\r\n"
                                + "union\r\n"
                                + "select HouseID, IsHistoryName = case IsCeased when 1 then '当前租户' else '历史租户' end\r\n"
                                + "from Wygl_Tenement_RentMaster with (nolock) \r\n"
                                + "where RentCustomerID = " + CustomerID + "\r\n"
                                + ") a\r\n"
                                + "left join CRM_HouseInfo b  with (nolock) on b.ID = a.HouseID\r\n"
                                + "left join Wygl_Tenement_CustomerInfo c  with (nolock) on c.ID = " + CustomerID + " and c.HouseID = a.HouseID\r\n"
                                + "left join CRM_OperatorHouse z  with (nolock) on z.AncestorID like '%|' + convert(varchar(20),b.ID) + '|%' or b.AncestorID + convert(varchar(20),b.ID) + '|' like + '%|' + convert(varchar(20),z.HouseID) + '|%'\r\n"
                                + "where z.OperatorCode = '" + UserID + "'";
            DataTable _tb = new DataTable();
            ReturnCode _r = DataSource.Query(_strSql, null, _tb);
            // Only negative codes throw here.
            if (_r.Code < 0)
            {
                throw new Exception(_r.Summary);
            }

            return _tb;
        }
        public void SaveData(string CustomerID, string HouseID, string ChargeItemID, string ParamInfo, string UserID)
        {
            // Defaults IsDevelopers to 0.
            SaveData(CustomerID, HouseID, ChargeItemID, 0, ParamInfo, UserID);
        }

        public void SaveData(string CustomerID, string HouseID, string ChargeItemID, int IsDevelopers, string ParamInfo, string UserID)
        {
            // Transfers balances from this call's customer, house and item to one or more targets
            // in a single batch. The batch holds shared declarations and begin transaction, then
            // for each target an out leg, an in leg and the TransID cross-link, then commit and
            // the rollback label.
            StringBuilder _strBuild = new StringBuilder();

            _strBuild.Append(GetPrefix());
            _strBuild.Append(" begin transaction ");
            //第一个参数：客户+房产+收费项目+金额
            string[] _strSubArray = ParamInfo.Split('§');
            foreach (string subParam in _strSubArray)
            {
                string[] _strPar = subParam.Split('￡');
                string InCustomerID = _strPar[0];
                string InHouseID = _strPar[1];
                string InChargeItemID = _strPar[2];
                // decimal.Parse uses the current culture and throws FormatException on bad text.
                // An entry with fewer than four fields throws IndexOutOfRangeException.
                decimal BalanceAmount = decimal.Parse(_strPar[3]);
                string BillCode = "";
                string InSquareTypeID = "";
                // More than four fields means both the bill code and the settlement type are read,
                // so an entry needs all six fields in that case.
                if (_strPar.Length > 4)
                {
                    BillCode = _strPar[4];
                    InSquareTypeID = _strPar[5];
                }

                // Checked while the batch is being built, so a self-transfer anywhere in the list
                // throws before any SQL is sent.
                if (InCustomerID == CustomerID && HouseID == InHouseID && ChargeItemID == InChargeItemID)
                {
                    throw new Exception("相同客户房产收费项目不需划转");
                }
                //转出
                // Resets the shared variables, so totals from one leg do not carry into the next.
                _strBuild.Append(GetClear());
                // Out leg: GetPrePaymentSql negates subject 301007, so 100.00 is written as
                // -100.00 on the source, and this leg carries the negative-balance guard. IsPrefix
                // is false because GetPrefix already declared the variables, and declaring them
                // again in one batch is an error.
                _strBuild.Append(GetPrePaymentSql(CustomerID, HouseID, ChargeItemID, "301007", InSquareTypeID, BalanceAmount, "0", UserID, false, string.Empty, string.Empty, BillCode, "0", IsDevelopers));
                _strBuild.Append(GetClear());
                // In leg: subject 301006 stores its new ID in @preBusinessID2, so the out leg's
                // @preBusinessID survives for the cross-link. This leg has no guard.
                _strBuild.Append(GetPrePaymentSql(InCustomerID, InHouseID, InChargeItemID, "301006", InSquareTypeID, BalanceAmount, "0", UserID, false, string.Empty, string.Empty, BillCode, "0", IsDevelopers));
                // Must follow both legs, since it reads the IDs each leg captured.
                _strBuild.Append(GetPostfixNew());
            }
            // A single commit after all entries, so a refusal or error in any entry undoes every
            // earlier transfer in the list.
            _strBuild.Append(" commit transaction");
            _strBuild.Append(" return ");
            _strBuild.Append(" ERROR_HANDLER:");
            _strBuild.Append("\tROLLBACK TRANSACTION ");
            // A negative code is a failure. The negative-balance guard rolls the batch back and
            // ends it with a -1 row, so the last result set tells a refused transfer.
            DataSet _ds = new DataSet();
            // A DataSet keeps every result set: each entry emits its out ID and then its in ID.
            ReturnCode _r = DataSource.Query(_strBuild.ToString(), null, _ds);
            if (_r.Code < 0)
            {
                throw new Exception(_r.Summary);
            }
            // With two entries where the second out leg would go negative, the sets are out ID, in
            // ID, -1. The -1 is last because the guard returns right after selecting it.
            if (_ds.Tables.Count > 0 && _ds.Tables[_ds.Tables.Count - 1].Rows.Count > 0 && PublicFuction.CNullToInt64(_ds.Tables[_ds.Tables.Count - 1].Rows[0][0]) == -1)
            {
                throw new Exception("该操作将导致预收款余额为负,不允许操作");
            }
        }
      
        private string GetPrefix()
        {
            // Declares the batch variables once for SaveData. This includes @MaxID,
            // @preBusinessID2, @PayBankName and @PayBankNo, which the 14-argument GetPrePaymentSql
            // overload assigns and inserts but does not declare when IsPrefix is false. The
            // amounts here are decimal(18,2).
            string _strRst = "declare @BeforeBalance decimal(18,2)\r\n"
                                 + "declare @AddSum decimal(18,2)\r\n"
                                 + "declare @SubtractSum decimal(18,2)\r\n"
                                 + "declare @Balance decimal(18,2)\r\n"
                                 + "declare @MaxID bigint,@preBusinessID bigint,@preBusinessID2 bigint \r\n"
                                 + "declare @DailyClosingHour int --日结时间 \r\n"
                                 + "declare @DailyClosingDay varchar(10) --日结日期 \r\n"
                                 + "DECLARE @PayBankName VARCHAR(1000),@PayBankNo VARCHAR(1000) \r\n";

            return _strRst;
        }

        /// <summary>
        /// 拼接每条业务流水语句的尾部，实质上主要是更新对应业务流水的TransID
        /// </summary>
        private string GetPostfix(int Offset)
        {
            // Copies @preBusinessID into @MaxID and sets that row's TransID to its own ID plus
            // Offset. For example, row 600 with Offset 1 gets TransID 601. A GetPrePaymentSql call
            // earlier in the same batch must have set @preBusinessID.
            string _strRst = "select @MaxID = @preBusinessID --Max(ID) from Wygl_Charge_PrePaymentDetail\r\n"
                                + "update Wygl_Charge_PrePaymentDetail set TransID = @MaxID + " + Offset + " where ID = @MaxID\r\n";

            return _strRst;
        }
        /// <summary>
        /// 冲销的调用方式
        /// </summary>
        private string GetPostfixNew()
        {
            // Cross-links the two legs. If the out leg inserted row 501 (@preBusinessID) and the
            // in leg row 502 (@preBusinessID2), row 502 gets TransID 501 and row 501 gets TransID
            // 502, so each row points at its partner.
            string _strRst = " update Wygl_Charge_PrePaymentDetail set TransID =@preBusinessID where ID = @preBusinessID2   \r\n"
                                 + " update Wygl_Charge_PrePaymentDetail set TransID=@preBusinessID2 where ID = @preBusinessID\r\n";

            return _strRst;
        }

        private string GetClear()
        {
            // Leaves @preBusinessID and @preBusinessID2 untouched. Each leg overwrites one of them
            // through SCOPE_IDENTITY.
            string _strRst = "select @BeforeBalance = 0, @AddSum = 0, @SubtractSum = 0, @Balance = 0, @MaxID = 0\r\n";

            return _strRst;
        }
       
        public string GetPrePaymentSql(string CustomerID, string HouseID, string ChargeItemID, string SubjectCode, string SquareTypeID, decimal OccurBalance, string IsPublic, string UserID, bool IsPrefix, string BillType, string BillNum, string DepositDetailID)
        {
            // Every value is spliced into the SQL text. Numeric inputs must pass ToSqlNumber, and
            // text inputs have their quotes doubled by ToSqlText.
            CustomerID = ToSqlNumber(CustomerID);
            HouseID = ToSqlNumber(HouseID);
            ChargeItemID = ToSqlNumber(ChargeItemID);
            IsPublic = ToSqlNumber(IsPublic);
            UserID = ToSqlNumber(UserID);
            DepositDetailID = ToSqlNumber(DepositDetailID);
            SubjectCode = ToSqlText(SubjectCode);
            SquareTypeID = ToSqlText(SquareTypeID);
            BillType = ToSqlText(BillType);
            BillNum = ToSqlText(BillNum);
            // The sign flip happens here once, so callers pass positive amounts for these three
            // subjects and they are stored as decreases.
            if (SubjectCode.Equals("301002") || SubjectCode.Equals("301005") || SubjectCode.Equals("301007"))
            {
                OccurBalance = OccurBalance * -1;
            }
            // Emitted only when IsPrefix is true. A batch that already declared these names must
            // pass false.
            string _strPrefix = "declare @BeforeBalance decimal(14,2)\r\n"
                                 + "declare @AddSum decimal(14,2)\r\n"
                                 + "declare @SubtractSum decimal(14,2)\r\n"
                                 + "declare @Balance decimal(14,2)\r\n"
                                 + "declare @preBusinessID bigint \r\n"
                                 + "declare @preBusinessID2 bigint \r\n"
                                 + "declare @DailyClosingHour int --日结时间 \r\n"
                                 + "declare @DailyClosingDay varchar(10) --日结日期 \r\n";

            // Becomes IsEnterAccount on the detail row. A row written with 0 is skipped by the
            // totals recomputed below, and its amount goes into FrozenHangSum instead.
            string _strCondition;
            //退款使用冻结金额，只会影响BeforeBalance
            if (SubjectCode.Equals("300135"))
            {
                _strCondition = "0";
            }
            else
            {
                _strCondition = "1";
            }

            // This plain variant has no @@error checks, no bank, tax or CW fields, no transaction
            // statements and no balance guard, and it takes the closing day from the database
            // clock. With closing hour 18, a write at 10:00 gets today's date and one at 19:30
            // gets tomorrow's; an invalid hour becomes 24, which always means today.
            // @BeforeBalance is Balance plus FrozenHangSum. With 300 and 50, an amount of -100
            // gives BeforeBalance 350 and AfterBalance 250.
            string _strSqlDup = "select @DailyClosingHour = ParamValue from System_ParamValue where ParamTypeID='10000000' and paramValueID = '91' \r\n"
                             + "if (@DailyClosingHour = 0 or @DailyClosingHour = null or @DailyClosingHour > 24 or @DailyClosingHour < 0) \r\n"
                             + "begin \r\n"
                             + "     set @DailyClosingHour = 24 \r\n"
                             + "end \r\n"
                             + "if(convert(int,convert(varchar(2),getdate(),114)) < @DailyClosingHour) \r\n"
                             + "begin \r\n"
                             + "     set @DailyClosingDay = convert(varchar(10),getdate(),120) \r\n"
                             + "end \r\n"
                             + "else \r\n"
                     + "begin \r\n"
                     + "     set @DailyClosingDay = convert(varchar(10),dateadd(d,1,getdate()),120) \r\n"
                     + "end \r\n"
                 + "select @BeforeBalance = Balance + FrozenHangSum from Wygl_Charge_PrePayment where CustomerID = " + CustomerID + " and HouseID = " + HouseID + " and ChargeItemID = " + ChargeItemID + "\r\n"
                   + "--插入\r\n"
                      + "insert into Wygl_Charge_PrePaymentDetail (CustomerID, HouseID, ChargeItemID, SubjectCode, SquareTypeID, BeforeBalance, OccurBalance, AfterBalance, UserID, BillType, BillNum,IsEnterAccount,DailyClosingDay,DepositDetailID)\r\n"
                         + "values (" + CustomerID + ", " + HouseID + ", " + ChargeItemID + ", '" + SubjectCode + "', '" + SquareTypeID + "', isnull(@BeforeBalance,0), " + OccurBalance + ", isnull(@BeforeBalance,0)+" + OccurBalance + ", " + UserID + ", '" + BillType + "', '" + BillNum + "'," + _strCondition + ",@DailyClosingDay," + DepositDetailID + ")\r\n";
            // The in-leg subject keeps its ID in @preBusinessID2 so that a preceding out leg's
            // @preBusinessID survives for GetPostfixNew.
            if (SubjectCode.Equals("301006"))
            {
                _strSqlDup += " Select @preBusinessID2 = SCOPE_IDENTITY() \r\n";
            }
            else
            {
                _strSqlDup += " Select @preBusinessID = SCOPE_IDENTITY() \r\n";
            }
            // Totals are rebuilt from all entered, non-canceled detail rows for the key, including
            // the row just inserted. For example, rows +500 and -120 give AddSum 500, SubtractSum
            // -120 and Balance 380.
            _strSqlDup += "--更新\r\n"
                             + "select @AddSum = isnull(sum(OccurBalance),0) from Wygl_Charge_PrePaymentDetail  with (nolock) where CustomerID = " + CustomerID + " and HouseID = " + HouseID + " and ChargeItemID = " + ChargeItemID + " and OccurBalance > 0 and isnull(IsCanceled,0) = 0 and IsEnterAccount = 1\r\n"
                             + "select @SubtractSum = isnull(sum(OccurBalance),0) from Wygl_Charge_PrePaymentDetail  with (nolock) where CustomerID = " + CustomerID + " and HouseID = " + HouseID + " and ChargeItemID = " + ChargeItemID + " and OccurBalance < 0 and isnull(IsCanceled,0) = 0  and IsEnterAccount = 1\r\n"
                             + "select @Balance = isnull(sum(OccurBalance),0) from Wygl_Charge_PrePaymentDetail  with (nolock) where CustomerID = " + CustomerID + " and HouseID = " + HouseID + " and ChargeItemID = " + ChargeItemID + " and isnull(IsCanceled,0) = 0  and IsEnterAccount = 1\r\n";
            if (SubjectCode.Equals("300135"))
            {
                // Besides the recomputed totals, subject 300135 adds its amount to FrozenHangSum,
                // or starts FrozenHangSum at that amount when a new summary row is inserted.
                _strSqlDup += "if (exists(select Balance from Wygl_Charge_PrePayment with (nolock)  where CustomerID = " + CustomerID + " and HouseID = " + HouseID + " and ChargeItemID = " + ChargeItemID + "))\r\n"
                    + "\tbegin\r\n"
                    + "\t\tupdate \tWygl_Charge_PrePayment set AddSum = isnull(@AddSum,0), SubtractSum = isnull(@SubtractSum,0), Balance = isnull(@Balance,0),FrozenHangSum=FrozenHangSum+ " + OccurBalance + "  where CustomerID = " + CustomerID + " and HouseID = " + HouseID + " and ChargeItemID = " + ChargeItemID + "\r\n"
                + "\tend\r\n"
                        + "else\r\n"
                        + "\tbegin\r\n"
                        + "\t\tinsert into Wygl_Charge_PrePayment (CustomerID, HouseID, ChargeItemID, AddSum, SubtractSum, Balance, IsPublic,FrozenHangSum) values (" + CustomerID + ", " + HouseID + ", " + ChargeItemID + ", isnull(@AddSum,0), isnull(@SubtractSum,0), isnull(@Balance,0), " + IsPublic + "," + OccurBalance + ")\r\n"
                        + "\tend\r\n"
                        + "\tSelect @preBusinessID preBusinessID \r\n";
            }
            else if (SubjectCode.Equals("301006"))
            {
                _strSqlDup += "if (exists(select Balance from Wygl_Charge_PrePayment  with (nolock) where CustomerID = " + CustomerID + " and HouseID = " + HouseID + " and ChargeItemID = " + ChargeItemID + "))\r\n"
                    + "\tbegin\r\n"
                    + "\t\tupdate \tWygl_Charge_PrePayment set AddSum = isnull(@AddSum,0), SubtractSum = isnull(@SubtractSum,0), Balance = isnull(@Balance,0) where CustomerID = " + CustomerID + " and HouseID = " + HouseID + " and ChargeItemID = " + ChargeItemID + "\r\n"
                + "\tend\r\n"
                        + "else\r\n"
                        + "\tbegin\r\n"
                        + "\t\tinsert into Wygl_Charge_PrePayment (CustomerID, HouseID, ChargeItemID, AddSum, SubtractSum, Balance, IsPublic) values (" + CustomerID + ", " + HouseID + ", " + ChargeItemID + ", isnull(@AddSum,0), isnull(@SubtractSum,0), isnull(@Balance,0), " + IsPublic + ")\r\n"
                        + "\tend\r\n"
                        + "\tSelect @preBusinessID2 preBusinessID \r\n";
            }
            else
            {
                _strSqlDup += "if (exists(select Balance from Wygl_Charge_PrePayment  with (nolock) where CustomerID = " + CustomerID + " and HouseID = " + HouseID + " and ChargeItemID = " + ChargeItemID + "))\r\n"
                            + "\tbegin\r\n"
                            + "\t\tupdate \tWygl_Charge_PrePayment set AddSum = isnull(@AddSum,0), SubtractSum = isnull(@SubtractSum,0), Balance = isnull(@Balance,0) where CustomerID = " + CustomerID + " and HouseID = " + HouseID + " and ChargeItemID = " + ChargeItemID + "\r\n"
                    + "\tend\r\n"
                            + "else\r\n"
                            + "\tbegin\r\n"
                            + "\t\tinsert into Wygl_Charge_PrePayment (CustomerID, HouseID, ChargeItemID, AddSum, SubtractSum, Balance, IsPublic) values (" + CustomerID + ", " + HouseID + ", " + ChargeItemID + ", isnull(@AddSum,0), isnull(@SubtractSum,0), isnull(@Balance,0), " + IsPublic + ")\r\n"
                            + "\tend\r\n"
                            + "\tSelect @preBusinessID preBusinessID \r\n";
            }

            // Without the prefix, the caller must already have declared every variable the batch
            // uses.
            if (IsPrefix)
            {
                return _strPrefix + _strSqlDup;
            }

            return _strSqlDup;
        }

        public string GetPrePaymentSql(string CustomerID, string HouseID, string ChargeItemID, string SubjectCode, string SquareTypeID, decimal OccurBalance, string IsPublic, string UserID, bool IsPrefix, string BillType, string BillNum, string PayBankValueID, string DepositDetailID, int IsDevelopers)
        {
            // The guarded variant that SaveData uses. Each write checks @@error and jumps to
            // ERROR_HANDLER, and the general branch ends with the negative-balance guard. It opens
            // no transaction and assigns @PayBankName and @PayBankNo without declaring them, so
            // the caller must declare them, as GetPrefix does.
            CustomerID = ToSqlNumber(CustomerID);
            HouseID = ToSqlNumber(HouseID);
            ChargeItemID = ToSqlNumber(ChargeItemID);
            IsPublic = ToSqlNumber(IsPublic);
            UserID = ToSqlNumber(UserID);
            DepositDetailID = ToSqlNumber(DepositDetailID);
            PayBankValueID = ToSqlNumber(PayBankValueID);
            SubjectCode = ToSqlText(SubjectCode);
            SquareTypeID = ToSqlText(SquareTypeID);
            BillType = ToSqlText(BillType);
            BillNum = ToSqlText(BillNum);
            if (SubjectCode.Equals("301002") || SubjectCode.Equals("301005") || SubjectCode.Equals("301007"))
            {
                OccurBalance = OccurBalance * -1;
            }
            // When a bank parameter ID is given, the name and number come from that parameter row.
            // If the settlement type's own parameter row carries CW_Code '04', they are replaced
            // by the row under that type for the house's room precinct, and a still-null number
            // defaults to 'POS'. SquareTypeID must be numeric for that step.
            string pam = " ";
            if (!string.IsNullOrEmpty(PayBankValueID))
            {
                pam += "SELECT @PayBankName=ParamValueName,@PayBankNo=ParamText FROM dbo.System_ParamValue with (nolock)  WHERE ParamTypeID=25051530 AND ParamValueID=" + PayBankValueID + " \r\n";
                pam += "  IF EXISTS(SELECT 1 FROM dbo.System_ParamValue with (nolock)  WHERE ParamTypeID='30350002' and ParamValue=" + ToSqlNumber(SquareTypeID) + " AND CW_Code='04')  ";
                pam += "BEGIN  SELECT @PayBankName=ParamValueName,@PayBankNo=ParamText FROM dbo.System_ParamValue WITH(NOLOCK)  WHERE ParamTypeID=25051530";
                pam += " AND fatherParamTypeID=" + ToSqlNumber(SquareTypeID) + " and PrecinctID  in (select PrecinctID from CRM_RoomInfo  with (nolock) where HouseID=" + HouseID + ")";
                pam += "   select @PayBankNo=isnull(@PayBankNo,'POS')   end    ";
            }

            string _strPrefix = "declare @BeforeBalance decimal(14,2)\r\n"
                                 + "declare @AddSum decimal(14,2)\r\n"
                                 + "declare @SubtractSum decimal(14,2)\r\n"
                                 + "declare @Balance decimal(14,2)\r\n"
                                 + "declare @preBusinessID bigint \r\n"
                                 + "declare @preBusinessID2 bigint \r\n"
                                 + "declare @DailyClosingHour int --日结时间 \r\n"
                                 + "declare @DailyClosingDay varchar(10) --日结日期 \r\n";

            string _strCondition;
            //退款使用冻结金额，只会影响BeforeBalance
            if (SubjectCode.Equals("300135"))
            {
                _strCondition = "0";
            }
            else
            {
                _strCondition = "1";
            }


            // The closing day is taken from the database clock, as in the plain variant.
            string _strSqlDup = "select @DailyClosingHour = ParamValue from System_ParamValue with (nolock)  where ParamTypeID='10000000' and paramValueID = '91' \r\n"
                             + "if (@DailyClosingHour = 0 or @DailyClosingHour = null or @DailyClosingHour > 24 or @DailyClosingHour < 0) \r\n"
                             + "begin \r\n"
                             + "     set @DailyClosingHour = 24 \r\n"
                             + "end \r\n"
                             + "if(convert(int,convert(varchar(2),getdate(),114)) < @DailyClosingHour) \r\n"
                             + "begin \r\n"
                             + "     set @DailyClosingDay = convert(varchar(10),getdate(),120) \r\n"
                             + "end \r\n"
                             + "else \r\n"
                     + "begin \r\n"
                     + "     set @DailyClosingDay = convert(varchar(10),dateadd(d,1,getdate()),120) \r\n"
                     + "end \r\n"
                 + "select @BeforeBalance = Balance + FrozenHangSum from Wygl_Charge_PrePayment with (nolock)  where CustomerID = " + CustomerID + " and HouseID = " + HouseID + " and ChargeItemID = " + ChargeItemID + "\r\n"
                   + "--插入\r\n"
                         + "insert into Wygl_Charge_PrePaymentDetail (CustomerID, HouseID, ChargeItemID, SubjectCode, SquareTypeID, BeforeBalance, OccurBalance, AfterBalance, UserID, BillType, BillNum,IsEnterAccount,DailyClosingDay,DepositDetailID,PayBankName,PayBankNO,IsDevelopers)\r\n"
                         + "values (" + CustomerID + ", " + HouseID + ", " + ChargeItemID + ", '" + SubjectCode + "', '" + SquareTypeID + "', isnull(@BeforeBalance,0), " + OccurBalance + ", isnull(@BeforeBalance,0)+" + OccurBalance + ", " + UserID + ", '" + BillType + "', '" + BillNum + "'," + _strCondition + ",@DailyClosingDay," + DepositDetailID + ",@PayBankName,@PayBankNo," + IsDevelopers + ")\r\n if @@error <> 0 goto ERROR_HANDLER \r\n";

            // The same split as the plain variant: an in leg stores its ID in @preBusinessID2 and
            // an out leg in @preBusinessID.
            if (SubjectCode.Equals("301006"))
            {
                _strSqlDup += " Select @preBusinessID2 = SCOPE_IDENTITY() \r\n";
            }
            else
            {
                _strSqlDup += " Select @preBusinessID = SCOPE_IDENTITY() \r\n";
            }
            _strSqlDup += "--更新\r\n"
                             + "select @AddSum = isnull(sum(OccurBalance),0) from Wygl_Charge_PrePaymentDetail  with (nolock) where CustomerID = " + CustomerID + " and HouseID = " + HouseID + " and ChargeItemID = " + ChargeItemID + " and OccurBalance > 0 and isnull(IsCanceled,0) = 0 and IsEnterAccount = 1  \r\n"
                               + "select @SubtractSum = isnull(sum(OccurBalance),0) from Wygl_Charge_PrePaymentDetail  with (nolock) where CustomerID = " + CustomerID + " and HouseID = " + HouseID + " and ChargeItemID = " + ChargeItemID + " and OccurBalance < 0 and isnull(IsCanceled,0) = 0  and IsEnterAccount = 1 \r\n"
                             + "select @Balance = isnull(sum(OccurBalance),0) from Wygl_Charge_PrePaymentDetail  with (nolock) where CustomerID = " + CustomerID + " and HouseID = " + HouseID + " and ChargeItemID = " + ChargeItemID + " and isnull(IsCanceled,0) = 0  and IsEnterAccount = 1 \r\n";
            if (SubjectCode.Equals("300135"))
            {
                // The @@error checks after the update and the insert send any failure to the
                // caller's ERROR_HANDLER rollback.
                _strSqlDup += "if exists(select top 1 1 from Wygl_Charge_PrePayment with (nolock)  where CustomerID = " + CustomerID + " and HouseID = " + HouseID + " and ChargeItemID = " + ChargeItemID + ") \r\n"
                   + "\tbegin\r\n"
                   + "\t\tupdate \tWygl_Charge_PrePayment set AddSum = isnull(@AddSum,0), SubtractSum = isnull(@SubtractSum,0), Balance = isnull(@Balance,0),FrozenHangSum=FrozenHangSum+ " + OccurBalance + "  where CustomerID = " + CustomerID + " and HouseID = " + HouseID + " and ChargeItemID = " + ChargeItemID + " \r\n"
                   + "if @@error <> 0 goto ERROR_HANDLER \r\n"
                       + "\tend\r\n"
                       + "else\r\n"
                       + "\tbegin\r\n"
                           + "\t\tinsert into Wygl_Charge_PrePayment (CustomerID, HouseID, ChargeItemID, AddSum, SubtractSum, Balance, IsPublic,FrozenHangSum,IsDevelopers) values (" + CustomerID + ", " + HouseID + ", " + ChargeItemID + ", isnull(@AddSum,0), isnull(@SubtractSum,0), isnull(@Balance,0), " + IsPublic + "," + OccurBalance + "," + IsDevelopers + ")\r\n"
                   + "if @@error <> 0 goto ERROR_HANDLER \r\n"
                       + "\tend\r\n"
                       + "\tSelect @preBusinessID preBusinessID \r\n";
            }
            else if (SubjectCode.Equals("301006"))
            {
                // The in-leg branch selects @preBusinessID2 and has no guard, so an incoming
                // amount never blocks the batch.
                _strSqlDup += "if exists(select top 1 1 from Wygl_Charge_PrePayment  with (nolock) where CustomerID = " + CustomerID + " and HouseID = " + HouseID + " and ChargeItemID = " + ChargeItemID + " )\r\n"
                   + "\tbegin\r\n"
                   + "\t\tupdate \tWygl_Charge_PrePayment set AddSum = isnull(@AddSum,0), SubtractSum = isnull(@SubtractSum,0), Balance = isnull(@Balance,0) where CustomerID = " + CustomerID + " and HouseID = " + HouseID + " and ChargeItemID = " + ChargeItemID + " \r\n"
                   + "if @@error <> 0 goto ERROR_HANDLER \r\n"
                       + "\tend\r\n"
                       + "else\r\n"
                       + "\tbegin\r\n"
                           + "\t\tinsert into Wygl_Charge_PrePayment (CustomerID, HouseID, ChargeItemID, AddSum, SubtractSum, Balance, IsPublic,IsDevelopers) values (" + CustomerID + ", " + HouseID + ", " + ChargeItemID + ", isnull(@AddSum,0), isnull(@SubtractSum,0), isnull(@Balance,0), " + IsPublic + "," + IsDevelopers + ")\r\n"
                   + "if @@error <> 0 goto ERROR_HANDLER \r\n"
                       + "\tend\r\n"
                       + "\tSelect @preBusinessID2 preBusinessID \r\n";
            }
            else
            {
                _strSqlDup += "if exists(select top 1 1 from Wygl_Charge_PrePayment  with (nolock) where CustomerID = " + CustomerID + " and HouseID = " + HouseID + " and ChargeItemID = " + ChargeItemID + " )\r\n"
                            + "\tbegin\r\n"
                            + "\t\tupdate \tWygl_Charge_PrePayment set AddSum = isnull(@AddSum,0), SubtractSum = isnull(@SubtractSum,0), Balance = isnull(@Balance,0) where CustomerID = " + CustomerID + " and HouseID = " + HouseID + " and ChargeItemID = " + ChargeItemID + " \r\n"
                    + "if @@error <> 0 goto ERROR_HANDLER \r\n"
                            + "\tend\r\n"
                            + "else\r\n"
                            + "\tbegin\r\n"
                               + "\t\tinsert into Wygl_Charge_PrePayment (CustomerID, HouseID, ChargeItemID, AddSum, SubtractSum, Balance, IsPublic,IsDevelopers) values (" + CustomerID + ", " + HouseID + ", " + ChargeItemID + ", isnull(@AddSum,0), isnull(@SubtractSum,0), isnull(@Balance,0), " + IsPublic + "," + IsDevelopers + ")\r\n"
                               + "if @@error <> 0 goto ERROR_HANDLER \r\n"
                            + "\tend\r\n";

                // Fires only for a negative amount that leaves the summary Balance below zero. For
                // example, Balance 80 and an out leg of 100 recompute to -20, so the batch rolls
                // back, selects -1 and ends. The rollback undoes the caller's whole transaction,
                // every earlier leg included.
                _strSqlDup += " if (" + OccurBalance + "<0) and exists(select top 1 1 from Wygl_Charge_PrePayment with(nolock) where  CustomerID = " + CustomerID + " and HouseID =" + HouseID
                      + " and ChargeItemID = " + ChargeItemID + " and Balance<0 )\r\n"
                       + "\tbegin\r\n ROLLBACK TRANSACTION \r\n select -1  as preBusinessID \r\n return \r\n\tend\r\n"
                            + "\tSelect @preBusinessID preBusinessID \r\n";
            }

            // The bank lookup is placed ahead of the body so its variables are set before the
            // insert reads them.
            _strSqlDup = pam + _strSqlDup;

            if (IsPrefix)
            {
                return _strPrefix + _strSqlDup;
            }

            return _strSqlDup;
        }

        public string GetPrePaymentSql(string CustomerID, string HouseID, string ChargeItemID, string SubjectCode, string SquareTypeID, decimal OccurBalance
                                        , string IsPublic, string UserID, bool IsPrefix, string BillType, string BillNum, string DepositDetailID, string Remark, string OperatorDate, string BillCode
            , string CalcStartDate, string CalcEndDate)
        {
            // Forwards with no bank ID, an empty CW_Code and IsDevelopers 0. With an empty CW_Code
            // the house's CW_Code column is used and CW_CompanyCode stays ''.
            return GetPrePaymentSql(CustomerID, HouseID, ChargeItemID, SubjectCode, SquareTypeID, OccurBalance, IsPublic, UserID, IsPrefix, BillType, BillNum, DepositDetailID, Remark, OperatorDate, BillCode, "", "", 0, CalcStartDate, CalcEndDate);
        }
        public string GetPrePaymentSql(string CustomerID, string HouseID, string ChargeItemID, string SubjectCode, string SquareTypeID, decimal OccurBalance, string IsPublic, string UserID, bool IsPrefix, string BillType, string BillNum, string DepositDetailID, string Remark, string OperatorDate, string BillCode, string PayBankValueID, string CW_Code, int IsDevelopers, string CalcStartDate, string CalcEndDate)
        {
            // Produces a self-contained batch. It declares its own bank and CW variables, opens a
            // transaction, derives the closing day from OperatorDate, adds tax figures from
            // F_GetTaxAmount and guards negative amounts in both branches. Those declarations are
            // emitted even when IsPrefix is false, so only one such result fits in a batch, and
            // the caller appends commit and ERROR_HANDLER.
            CustomerID = ToSqlNumber(CustomerID);
            HouseID = ToSqlNumber(HouseID);
            ChargeItemID = ToSqlNumber(ChargeItemID);
            IsPublic = ToSqlNumber(IsPublic);
            UserID = ToSqlNumber(UserID);
            DepositDetailID = ToSqlNumber(DepositDetailID);
            PayBankValueID = ToSqlNumber(PayBankValueID);
            SubjectCode = ToSqlText(SubjectCode);
            SquareTypeID = ToSqlText(SquareTypeID);
            BillType = ToSqlText(BillType);
            BillNum = ToSqlText(BillNum);
            Remark = ToSqlText(Remark);
            OperatorDate = ToSqlText(OperatorDate);
            BillCode = ToSqlText(BillCode);
            CW_Code = ToSqlText(CW_Code);
            CalcStartDate = ToSqlText(CalcStartDate);
            CalcEndDate = ToSqlText(CalcEndDate);
            // The signed amount is what F_GetTaxAmount and the guard below receive.
            if (SubjectCode.Equals("301002") || SubjectCode.Equals("301005") || SubjectCode.Equals("301007"))
            {
                OccurBalance = OccurBalance * -1;
            }
            // Declared unconditionally. Without a bank ID both stay null and the detail row stores
            // nulls.
            string pam = "DECLARE @PayBankName VARCHAR(1000),@PayBankNo VARCHAR(1000) \r\n";
            if (!string.IsNullOrEmpty(PayBankValueID))
            {
                pam += "SELECT @PayBankName=ParamValueName,@PayBankNo=ParamText FROM dbo.System_ParamValue with (nolock)  WHERE ParamTypeID=25051530 AND ParamValueID=" + PayBankValueID + " \r\n";
            }
            string _strPrefix = "declare @BeforeBalance decimal(14,2)\r\n"
                                 + "declare @AddSum decimal(14,2)\r\n"
                                 + "declare @SubtractSum decimal(14,2)\r\n"
                                 + "declare @Balance decimal(14,2)\r\n"
                                 + "declare @preBusinessID bigint \r\n"
                                 + "declare @DailyClosingHour int --日结时间 \r\n"
                                 + "declare @DailyClosingDay varchar(10) --日结日期 \r\n"
                                 + "DECLARE @TaxRate DECIMAL(18,2)\t\t--税率 \r\n"
                                 + "DECLARE @TaxAmount DECIMAL(18,4)\t    --税额 \r\n"
                                 + "DECLARE @NotTaxAmount DECIMAL(18,4)\t--不含税金额 \r\n";
            string _strCondition;
            //退款使用冻结金额，只会影响BeforeBalance
            if (SubjectCode.Equals("300135"))
            {
                _strCondition = "0";
            }
            else
            {
                _strCondition = "1";
            }

            // An empty OperatorDate becomes the web server's current time in yyyy-MM-dd HH:mm:ss.
            // Both the OperatorDate column and the closing day use it.
            if (OperatorDate == "")
            {
                OperatorDate = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }

            // CW_Code '2' reads CW_Code2 and CompanyCode2 from the house; any other value reads
            // CW_Code and leaves the company code ''. The closing hour is compared with the hour
            // of OperatorDate, so closing hour 18 with an 19:30 OperatorDate stamps the next day.
            // The same-day branch keeps the first ten characters of the text.
            string _strSqlDup = " DECLARE @CW_CompanyCode VARCHAR(1000)  SELECT @CW_CompanyCode=''  DECLARE @CW_CodeName VARCHAR(1000)  SELECT @CW_CodeName=''  if('" + CW_Code + "'='2')  begin  select @CW_CodeName=CW_Code2,@CW_CompanyCode=CompanyCode2  from CRM_HouseInfo with (nolock) where ID = " + HouseID + " end  else  begin  select @CW_CodeName=CW_Code  from CRM_HouseInfo with (nolock) where ID = " + HouseID + " end " +
                                "begin transaction \r\n"
                             + "select @DailyClosingHour = ParamValue from System_ParamValue with (nolock)  where ParamTypeID='10000000' and paramValueID = '91' \r\n"
                             + "if (@DailyClosingHour = 0 or @DailyClosingHour = null or @DailyClosingHour > 24 or @DailyClosingHour < 0) \r\n"
                             + "begin \r\n"
                             + "     set @DailyClosingHour = 24 \r\n"
                             + "end \r\n"
                             + "if(convert(int,convert(varchar(2),convert(datetime,'" + OperatorDate + "'),114)) < @DailyClosingHour) \r\n"
                             + "begin \r\n"
                             + "     set @DailyClosingDay = convert(varchar(10),'" + OperatorDate + "',120) \r\n"
                             + "end \r\n"
                             + "else \r\n"
                     + "begin \r\n"
                     + "     set @DailyClosingDay = convert(varchar(10),dateadd(d,1,convert(datetime,'" + OperatorDate + "')),120) \r\n"
                     + "end \r\n"
                 + "select @BeforeBalance = Balance + FrozenHangSum from Wygl_Charge_PrePayment with (nolock)  where CustomerID = " + CustomerID + " and HouseID = " + HouseID + " and ChargeItemID = " + ChargeItemID + " \r\n"
                     + "--插入\r\n"
    + "SELECT @TaxRate=TaxRate,@TaxAmount=TaxAmount,@NotTaxAmount=NotTaxAmount FROM F_GetTaxAmount(" + ChargeItemID + "," + OccurBalance + ",'" + BillType + "','" + BillCode + "','" + BillNum + "','" + HouseID + "')\r\n"
                      + "insert into Wygl_Charge_PrePaymentDetail (CustomerID, HouseID, ChargeItemID, SubjectCode, SquareTypeID,OperatorDate, BeforeBalance, OccurBalance, AfterBalance, UserID, BillType, BillNum,IsEnterAccount,DailyClosingDay,DepositDetailID,Remark,BillCode,TaxRate,TaxAmount,NotTaxAmount,PayBankName,PayBankNO,CW_Code,CW_CompanyCode,IsDevelopers,CalcStartDate, CalcEndDate)\r\n"
                         + "values (" + CustomerID + ", " + HouseID + ", " + ChargeItemID + ", '" + SubjectCode + "', '" + SquareTypeID + "','" + OperatorDate + "', isnull(@BeforeBalance,0), " + OccurBalance + ", isnull(@BeforeBalance,0)+" + OccurBalance + ", " + UserID + ", '" + BillType + "', '" + BillNum + "'," + _strCondition + ",@DailyClosingDay," + DepositDetailID + ",'" + Remark + "','" + BillCode + "',@TaxRate,@TaxAmount,@NotTaxAmount,@PayBankName,@PayBankNo,@CW_CodeName,@CW_CompanyCode," + IsDevelopers +
                         "\r\n ,CONVERT(DATETIME,'" + CalcStartDate + "'),CONVERT(DATETIME,'" + CalcEndDate + "'))" +
                            "\r\n if @@error <> 0 goto ERROR_HANDLER \r\n" +
                            "\r\n Select @preBusinessID = SCOPE_IDENTITY() \r\n";
            // Same full recomputation as the other overloads. SubtractSum holds a negative total.
            _strSqlDup += "--更新\r\n"
                             + "select @AddSum = isnull(sum(OccurBalance),0) from Wygl_Charge_PrePaymentDetail with (nolock)  where CustomerID = " + CustomerID + " and HouseID = " + HouseID + " and ChargeItemID = " + ChargeItemID + " and OccurBalance > 0 and isnull(IsCanceled,0) = 0 and IsEnterAccount = 1 \r\n"
                             + "select @SubtractSum = isnull(sum(OccurBalance),0) from Wygl_Charge_PrePaymentDetail with (nolock)  where CustomerID = " + CustomerID + " and HouseID = " + HouseID + " and ChargeItemID = " + ChargeItemID + " and OccurBalance < 0 and isnull(IsCanceled,0) = 0  and IsEnterAccount = 1 \r\n"
                             + "select @Balance = isnull(sum(OccurBalance),0) from Wygl_Charge_PrePaymentDetail with (nolock)  where CustomerID = " + CustomerID + " and HouseID = " + HouseID + " and ChargeItemID = " + ChargeItemID + " and isnull(IsCanceled,0) = 0  and IsEnterAccount = 1 \r\n";
            if (SubjectCode.Equals("300135"))
            {
                // Subject 300135 also moves FrozenHangSum by the amount. The guard that follows
                // checks only Balance, which excludes FrozenHangSum.
                _strSqlDup += "if exists(select top 1 1 from Wygl_Charge_PrePayment  with (nolock) where CustomerID = " + CustomerID + " and HouseID = " + HouseID + " and ChargeItemID = " + ChargeItemID + " )\r\n"
                    + "\tbegin\r\n"
                    + "\t\tupdate \tWygl_Charge_PrePayment set AddSum = isnull(@AddSum,0), SubtractSum = isnull(@SubtractSum,0), Balance = isnull(@Balance,0),FrozenHangSum=FrozenHangSum+ " + OccurBalance + "  where CustomerID = " + CustomerID + " and HouseID = " + HouseID + " and ChargeItemID = " + ChargeItemID + " \r\n"
                    + "if @@error <> 0 goto ERROR_HANDLER \r\n"
                        + "\tend\r\n"
                        + "else\r\n"
                        + "\tbegin\r\n"
                            + "\t\tinsert into Wygl_Charge_PrePayment (CustomerID, HouseID, ChargeItemID, AddSum, SubtractSum, Balance, IsPublic,FrozenHangSum,IsDevelopers) values (" + CustomerID + ", " + HouseID + ", " + ChargeItemID + ", isnull(@AddSum,0), isnull(@SubtractSum,0), isnull(@Balance,0), " + IsPublic + "," + OccurBalance + "," + IsDevelopers + ")\r\n"
                    + "if @@error <> 0 goto ERROR_HANDLER \r\n"
                        + "\tend\r\n";
                _strSqlDup += " if (" + OccurBalance + "<0) and exists(select top 1 1 from Wygl_Charge_PrePayment with(nolock) where  CustomerID = " + CustomerID + " and HouseID =" + HouseID
                      + " and ChargeItemID = " + ChargeItemID + " and Balance<0 )\r\n"
                       + "\tbegin\r\n ROLLBACK TRANSACTION \r\n select -1  as preBusinessID \r\n return \r\n\tend\r\n"
                            + "\tSelect @preBusinessID preBusinessID \r\n";
            }
            else
            {
                // The general branch handles out and in subjects alike. Here the guard applies to
                // any negative amount, whatever its subject.
                _strSqlDup += "if exists(select top 1 1 from Wygl_Charge_PrePayment  with (nolock) where CustomerID = " + CustomerID + " and HouseID = " + HouseID + " and ChargeItemID = " + ChargeItemID + " )\r\n"
                            + "\tbegin\r\n"
                            + "\t\tupdate \tWygl_Charge_PrePayment set AddSum = isnull(@AddSum,0), SubtractSum = isnull(@SubtractSum,0), Balance = isnull(@Balance,0) where CustomerID = " + CustomerID + " and HouseID = " + HouseID + " and ChargeItemID = " + ChargeItemID + " \r\n"
                            + "if @@error <> 0 goto ERROR_HANDLER \r\n"
                            + "\tend\r\n"
                            + "else\r\n"
                            + "\tbegin\r\n"
                            + "\t\tinsert into Wygl_Charge_PrePayment (CustomerID, HouseID, ChargeItemID, AddSum, SubtractSum, Balance, IsPublic,IsDevelopers) values (" + CustomerID + ", " + HouseID + ", " + ChargeItemID + ", isnull(@AddSum,0), isnull(@SubtractSum,0), isnull(@Balance,0), " + IsPublic + "," + IsDevelopers + ")\r\n"
                            + "if @@error <> 0 goto ERROR_HANDLER \r\n"
                            + "\tend\r\n";
                // Same guard as above. The final select returns the new detail ID.
                _strSqlDup += " if (" + OccurBalance + "<0) and exists(select top 1 1 from Wygl_Charge_PrePayment with(nolock) where  CustomerID = " + CustomerID + " and HouseID =" + HouseID
                      + " and ChargeItemID = " + ChargeItemID + " and Balance<0 )\r\n"
                       + "\tbegin\r\n ROLLBACK TRANSACTION \r\n select -1  as preBusinessID \r\n return \r\n\tend\r\n"
                            + "\tSelect @preBusinessID preBusinessID \r\n";
            }
            // The bank declarations and lookup run ahead of begin transaction and the insert.
            _strSqlDup = pam + _strSqlDup;
            if (IsPrefix)
            {
                return _strPrefix + _strSqlDup;
            }

            return _strSqlDup;
        }
        public string GetPrePaymentSql(string CustomerID, string HouseID, string ChargeItemID, string SubjectCode, string SquareTypeID, decimal OccurBalance, string IsPublic, string UserID, bool IsPrefix, string BillType, string BillNum, string DepositDetailID, string Remark, string OperatorDate, string BillCode, string PayBankValueID, string calcStartDate, string calcEndDate, string CW_Code, int IsDevelopers)
        {
            // Same as the CW-code overload, except that the calc dates are written as quoted text
            // instead of through CONVERT(DATETIME,...) and come before CW_Code in the parameter
            // list. SaveBalanceMore and the 22-argument SaveBalance use it.
            CustomerID = ToSqlNumber(CustomerID);
            HouseID = ToSqlNumber(HouseID);
            ChargeItemID = ToSqlNumber(ChargeItemID);
            IsPublic = ToSqlNumber(IsPublic);
            UserID = ToSqlNumber(UserID);
            DepositDetailID = ToSqlNumber(DepositDetailID);
            PayBankValueID = ToSqlNumber(PayBankValueID);
            SubjectCode = ToSqlText(SubjectCode);
            SquareTypeID = ToSqlText(SquareTypeID);
            BillType = ToSqlText(BillType);
            BillNum = ToSqlText(BillNum);
            Remark = ToSqlText(Remark);
            OperatorDate = ToSqlText(OperatorDate);
            BillCode = ToSqlText(BillCode);
            calcStartDate = ToSqlText(calcStartDate);
            calcEndDate = ToSqlText(calcEndDate);
            CW_Code = ToSqlText(CW_Code);
            // The same three subjects are negated before the amount reaches the tax function, the
            // insert and the guard.
            if (SubjectCode.Equals("301002") || SubjectCode.Equals("301005") || SubjectCode.Equals("301007"))
            {
                OccurBalance = OccurBalance * -1;
            }
            string pam = "DECLARE @PayBankName VARCHAR(1000),@PayBankNo VARCHAR(1000) \r\n";
            if (!string.IsNullOrEmpty(PayBankValueID))
            {
                pam += "SELECT @PayBankName=ParamValueName,@PayBankNo=ParamText FROM dbo.System_ParamValue with(nolock)  WHERE ParamTypeID=25051530 AND ParamValueID=" + PayBankValueID + " \r\n";
            }
            string _strPrefix = "declare @BeforeBalance decimal(14,2)\r\n"
                                 + "declare @AddSum decimal(14,2)\r\n"
                                 + "declare @SubtractSum decimal(14,2)\r\n"
                                 + "declare @Balance decimal(14,2)\r\n"
                                 + "declare @preBusinessID bigint \r\n"
                                 + "declare @DailyClosingHour int --日结时间 \r\n"
                                 + "declare @DailyClosingDay varchar(10) --日结日期 \r\n"
                                 + "DECLARE @TaxRate DECIMAL(18,2)\t\t--税率 \r\n"
                                 + "DECLARE @TaxAmount DECIMAL(18,4)\t    --税额 \r\n"
                                 + "DECLARE @NotTaxAmount DECIMAL(18,4)\t--不含税金额 \r\n";
            string _strCondition;
            //退款使用冻结金额，只会影响BeforeBalance
            if (SubjectCode.Equals("300135"))
            {
                _strCondition = "0";
            }
            else
            {
                _strCondition = "1";
            }

            // The server clock fills an empty OperatorDate, so the closing day follows the web
            // server's time.
            if (OperatorDate == "")
            {
                OperatorDate = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }

            // As in the other CW-code overload, this text declares variables and opens a
            // transaction, so a batch holds at most one result and the caller must append commit
            // and ERROR_HANDLER.
            string _strSqlDup = " DECLARE @CW_CompanyCode VARCHAR(1000)  SELECT @CW_CompanyCode=''  DECLARE @CW_CodeName VARCHAR(1000)  SELECT @CW_CodeName=''  if('" + CW_Code + "'='2')  begin  select @CW_CodeName=CW_Code2,@CW_CompanyCode=CompanyCode2  from CRM_HouseInfo with (nolock) where ID = " + HouseID + " end  else  begin  select @CW_CodeName=CW_Code  from CRM_HouseInfo with (nolock) where ID = " + HouseID + " end " +
                                "begin transaction \r\n"
                             + "select @DailyClosingHour = ParamValue from System_ParamValue with(nolock)  where ParamTypeID='10000000' and paramValueID = '91' \r\n"
                             + "if (@DailyClosingHour = 0 or @DailyClosingHour = null or @DailyClosingHour > 24 or @DailyClosingHour < 0) \r\n"
                             + "begin \r\n"
                             + "     set @DailyClosingHour = 24 \r\n"
                             + "end \r\n"
                             + "if(convert(int,convert(varchar(2),convert(datetime,'" + OperatorDate + "'),114)) < @DailyClosingHour) \r\n"
                             + "begin \r\n"
                             + "     set @DailyClosingDay = convert(varchar(10),'" + OperatorDate + "',120) \r\n"
                             + "end \r\n"
                             + "else \r\n"
                     + "begin \r\n"
                     + "     set @DailyClosingDay = convert(varchar(10),dateadd(d,1,convert(datetime,'" + OperatorDate + "')),120) \r\n"
                     + "end \r\n"
                 + "select @BeforeBalance = Balance + FrozenHangSum from Wygl_Charge_PrePayment with(nolock)  where CustomerID = " + CustomerID + " and HouseID = " + HouseID + " and ChargeItemID = " + ChargeItemID + "  \r\n"
                     + "--插入\r\n"
                     + "SELECT @TaxRate=TaxRate,@TaxAmount=TaxAmount,@NotTaxAmount=NotTaxAmount FROM F_GetTaxAmount(" + ChargeItemID + "," + OccurBalance + ",'" + BillType + "','" + BillCode + "','" + BillNum + "','" + HouseID + "')\r\n"
                          + "insert into Wygl_Charge_PrePaymentDetail (CustomerID, HouseID, ChargeItemID, SubjectCode, SquareTypeID,OperatorDate, BeforeBalance, OccurBalance, AfterBalance, UserID, BillType, BillNum,IsEnterAccount,DailyClosingDay,DepositDetailID,Remark,BillCode,TaxRate,TaxAmount,NotTaxAmount,PayBankName,PayBankNO,CalcStartDate,CalcEndDate,CW_Code,CW_CompanyCode,IsDevelopers)\r\n"
                         + "values (" + CustomerID + ", " + HouseID + ", " + ChargeItemID + ", '" + SubjectCode + "', '" + SquareTypeID + "','" + OperatorDate + "', isnull(@BeforeBalance,0), " + OccurBalance + ", isnull(@BeforeBalance,0)+" + OccurBalance + ", " + UserID + ", '" + BillType + "', '" + BillNum + "'," + _strCondition + ",@DailyClosingDay," + DepositDetailID + ",'" + Remark + "','" + BillCode + "',@TaxRate,@TaxAmount,@NotTaxAmount,@PayBankName,@PayBankNo,'" + calcStartDate + "','" + calcEndDate + "',@CW_CodeName,@CW_CompanyCode," + IsDevelopers + ")" +
                            "\r\n if @@error <> 0 goto ERROR_HANDLER \r\n" +
                            "\r\n Select @preBusinessID = SCOPE_IDENTITY() \r\n";
            _strSqlDup += "--更新\r\n"
                             + "select @AddSum = isnull(sum(OccurBalance),0) from Wygl_Charge_PrePaymentDetail with(nolock)  where CustomerID = " + CustomerID + " and HouseID = " + HouseID + " and ChargeItemID = " + ChargeItemID + " and OccurBalance > 0 and isnull(IsCanceled,0) = 0 and IsEnterAccount = 1 \r\n"
                             + "select @SubtractSum = isnull(sum(OccurBalance),0) from Wygl_Charge_PrePaymentDetail with(nolock)  where CustomerID = " + CustomerID + " and HouseID = " + HouseID + " and ChargeItemID = " + ChargeItemID + " and OccurBalance < 0 and isnull(IsCanceled,0) = 0  and IsEnterAccount = 1 \r\n"
                             + "select @Balance = isnull(sum(OccurBalance),0) from Wygl_Charge_PrePaymentDetail with(nolock)  where CustomerID = " + CustomerID + " and HouseID = " + HouseID + " and ChargeItemID = " + ChargeItemID + " and isnull(IsCanceled,0) = 0  and IsEnterAccount = 1 \r\n";
            if (SubjectCode.Equals("300135"))
            {
                _strSqlDup += "if exists(select top 1 1 from Wygl_Charge_PrePayment  with (nolock) where CustomerID = " + CustomerID + " and HouseID = " + HouseID + " and ChargeItemID = " + ChargeItemID + " )\r\n"
                    + "\tbegin\r\n"
                    + "\t\tupdate \tWygl_Charge_PrePayment set AddSum = isnull(@AddSum,0), SubtractSum = isnull(@SubtractSum,0), Balance = isnull(@Balance,0),FrozenHangSum=FrozenHangSum+ " + OccurBalance + "  where CustomerID = " + CustomerID + " and HouseID = " + HouseID + " and ChargeItemID = " + ChargeItemID + " \r\n"
                    + "if @@error <> 0 goto ERROR_HANDLER \r\n"
                        + "\tend\r\n"
                        + "else\r\n"
                        + "\tbegin\r\n"
                            + "\t\tinsert into Wygl_Charge_PrePayment (CustomerID, HouseID, ChargeItemID, AddSum, SubtractSum, Balance, IsPublic,FrozenHangSum,IsDevelopers) values (" + CustomerID + ", " + HouseID + ", " + ChargeItemID + ", isnull(@AddSum,0), isnull(@SubtractSum,0), isnull(@Balance,0), " + IsPublic + "," + OccurBalance + "," + IsDevelopers + ")\r\n"
                    + "if @@error <> 0 goto ERROR_HANDLER \r\n"
                        + "\tend\r\n";
                // The guard sits in the 300135 branch too. It fires only when the signed amount is
                // negative and Balance falls below zero.
                _strSqlDup += " if (" + OccurBalance + "<0) and exists(select top 1 1 from Wygl_Charge_PrePayment with(nolock) where  CustomerID = " + CustomerID + " and HouseID =" + HouseID
                      + " and ChargeItemID = " + ChargeItemID + " and Balance<0 )\r\n"
                       + "\tbegin\r\n ROLLBACK TRANSACTION \r\n select -1  as preBusinessID \r\n return \r\n\tend\r\n"
                            + "\tSelect @preBusinessID preBusinessID \r\n";
            }
            else
            {
                _strSqlDup += "if exists(select top 1 1 from Wygl_Charge_PrePayment  with (nolock) where CustomerID = " + CustomerID + " and HouseID = " + HouseID + " and ChargeItemID = " + ChargeItemID + " )\r\n"
                            + "\tbegin\r\n"
                            + "\t\tupdate \tWygl_Charge_PrePayment set AddSum = isnull(@AddSum,0), SubtractSum = isnull(@SubtractSum,0), Balance = isnull(@Balance,0) where CustomerID = " + CustomerID + " and HouseID = " + HouseID + " and ChargeItemID = " + ChargeItemID + "  \r\n"
                            + "if @@error <> 0 goto ERROR_HANDLER \r\n"
                            + "\tend\r\n"
                            + "else\r\n"
                            + "\tbegin\r\n"
                                + "\t\tinsert into Wygl_Charge_PrePayment (CustomerID, HouseID, ChargeItemID, AddSum, SubtractSum, Balance, IsPublic,IsDevelopers) values (" + CustomerID + ", " + HouseID + ", " + ChargeItemID + ", isnull(@AddSum,0), isnull(@SubtractSum,0), isnull(@Balance,0), " + IsPublic + "," + IsDevelopers + ")\r\n"
                            + "if @@error <> 0 goto ERROR_HANDLER \r\n"
                            + "\tend\r\n";
                // Refuses a negative movement that drives Balance below zero, then rolls back,
                // selects -1 and ends the batch.
                _strSqlDup += " if (" + OccurBalance + "<0) and exists(select top 1 1 from Wygl_Charge_PrePayment with(nolock) where  CustomerID = " + CustomerID + " and HouseID =" + HouseID
                      + " and ChargeItemID = " + ChargeItemID + " and Balance<0 )\r\n"
                       + "\tbegin\r\n ROLLBACK TRANSACTION \r\n select -1  as preBusinessID \r\n return \r\n\tend\r\n"
                            + "\tSelect @preBusinessID preBusinessID \r\n";
            }

            _strSqlDup = pam + _strSqlDup;
            if (IsPrefix)
            {
                return _strPrefix + _strSqlDup;
            }
            return _strSqlDup;
        }
        /// <summary>
        /// 获取GUID生成的16进制小写字符串
        /// </summary>
        private string GuidTo16String() {
            // Multiplies byte+1 over all 16 GUID bytes, subtracts DateTime.Now.Ticks and formats
            // the result as lowercase hex. The product of 16 factors of up to 256 can exceed the
            // long range and wraps in C#'s default unchecked arithmetic. A negative result prints
            // as 16 two's-complement hex digits.
            long i = 1;
            byte _test;
            Guid _result = Guid.NewGuid();
            byte[] _guidArray = _result.ToByteArray();
            // The loop body is empty. The header reads byte j, multiplies the running product and
            // then advances j.
            for (int j = 0; j < _guidArray.Length;_test = _guidArray[j],i *= ((int)_test + 1),j++) ;
            return string.Format("{0:x}", i - System.DateTime.Now.Ticks);
        }

        private static string ToSqlText(string value)
        {
            // Doubling quotes keeps the value inside the single-quoted literal it is spliced into:
            // O'Brien becomes O''Brien, which SQL reads back as O'Brien. A null value is returned
            // as null.
            return value == null ? value : value.Replace("'", "''");
        }

        private static string ToSqlNumber(string value)
        {
            long _n;
            // Null and empty pass unchanged so that optional filters can test Length. Anything
            // else must parse as a long: "123" and "-5" pass, while "12a" and "1.5" throw
            // ArgumentException. long.TryParse also accepts surrounding spaces, which are kept in
            // the returned text.
            if (string.IsNullOrEmpty(value) || long.TryParse(value, out _n))
            {
                return value;
            }
            throw new ArgumentException("参数格式不正确");
        }

        public int CheckCustomer(string CustomerID, string HouseID)
        {
            // Returns 1 when the customer is the house's owner with TenementStatus 1 or its tenant
            // with IsCeased 1, and 0 otherwise. The tenancy query runs only when the ownership
            // query finds nothing. Return codes are not checked, so a failed query counts as no
            // match.
            CustomerID = ToSqlNumber(CustomerID);
            HouseID = ToSqlNumber(HouseID);
            int _i = 0;
            DataTable _tb = new DataTable();
            string _strSql = "select 1 from Wygl_Tenement_Sales  with (nolock) where CustomerID = " + CustomerID + " and  HouseID=" + HouseID + " and TenementStatus=1";
            ReturnCode _r = DataSource.Query(_strSql, null, _tb);
            if (_tb.Rows.Count > 0)
            {
                _i = 1;
            }
            else
            {
                // A fresh table holds the second query's rows, so the row count below reflects
                // only the tenancy lookup.
                _tb = new DataTable();
                _strSql = "select 1 from Wygl_Tenement_RentMaster  with (nolock) where RentCustomerID = " + CustomerID + " and  HouseID=" + HouseID + " and IsCeased=1";
                _r = DataSource.Query(_strSql, null, _tb);
                if (_tb.Rows.Count > 0)
                {
                    _i = 1;
                }

            }
            return _i;
        }
    }
}
