/*
 * Records purchased bill stock as a purchase batch row in Bill_BillInfo plus detail rows in
 * Bill_BillInfoDetail, each detail covering a numbered range of bill pages. The insert and update
 * methods take one '§'-separated string and check the batch name with IsBatchNameExist and the
 * number range with an ExistsRepeatBill variant. They then build one multi-statement SQL batch and
 * send it through DataSource.Execute, throwing the returned Summary when Code is negative. Header
 * inserts capture SCOPE_IDENTITY() into @MaxID so the detail inserts in the same batch link to the
 * new row. Detail ranges are worked out from a begin number by the decimal-string adder
 * TwoBigNumAdd, quoted text goes through SqlText and unquoted numbers through SqlNumber.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using BelleRia.Ado;
using BelleRia;
using BelleRia.Base;

namespace WyglClass.Charge
{
    /// <summary>
    /// 收费票据
    /// </summary>
    public class BillBuy
    {

        /// <summary>
        /// 构造函数
        /// </summary>
        public BillBuy()
        {
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string SqlText(string value)
        {
            // Doubles each single quote so the value can sit inside a '...' SQL literal, e.g.
            // O'Neil becomes O''Neil; a null input returns null, which string concatenation then
            // adds as nothing.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// 校验SQL中不带引号的数字值
        /// </summary>
        private static string SqlNumber(string value)
        {
            // Guards values that are placed into SQL without quotes: a null or empty value raises
            // FormatException before any character is checked.
            if (string.IsNullOrEmpty(value))
            {
                throw new FormatException("数字值不能为空！");
            }
            // Every character must be an ASCII digit 0–9, so signs, decimal points, spaces and
            // separators all raise FormatException; the string is returned unchanged, so "007"
            // comes back as "007" with its leading zeros.
            foreach (char c in value)
            {
                if (c < '0' || c > '9')
                {
                    throw new FormatException("数字值格式不正确：" + value);
                }
            }
            return value;
        }

        /// <summary>
        /// 判断批次名称是否存在
        /// </summary>
        /// <param name="BatchName">批次名称</param>
        /// <param name="RowID">修改时自己的id,增加时为空</param>
        /// <returns></returns>
        public bool IsBatchNameExist(string BatchName, string RowID)
        {
            // True means another batch already uses the name. With an empty RowID (insert) any
            // match counts; with a RowID (edit) only the first returned row's ID is compared, so
            // editing ID 7 while the name belongs to ID 7 gives false, and ID 9 holding the name
            // gives true. RowID must not be null, since its Length is read.
            bool b = false;
            string sql = "select ID from Bill_BillInfo  with (nolock) where BatchName = '" + SqlText(BatchName) + "'";
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);
            if (dt.Rows.Count > 0)
            {
                if (RowID.Length > 0)
                {
                    if (!RowID.Equals(dt.Rows[0][0].ToString()))
                    {
                        b = true;
                    }
                }
                else
                {
                    b = true;
                }
            }
            return b;
        }

        /// <summary>
        /// 新增，修改
        /// </summary>
        /// <param name="ParamValue"></param>
        /// <param name="UserID"></param>
        public string InsertData(string ParamValue, string UserID )
        {
            // message is never assigned, so on success the method returns an empty string and
            // failures surface only as exceptions.
            string message = "";
            string sql = string.Empty;
            string value = ParamValue;
            // Fields 0–2 are batch name, buy date and supplying company, and field 4 is converted
            // with CNullToInt as the tax flag; detail segments are read from index 3 onward in the
            // loop below.
            string[] values = value.Split('§');

            string batchName = values[0];
            string buyDate = values[1];
            string fromCompany = values[2];
            int IsCalcTax = BelleRia.Base.PublicFuction.CNullToInt(values[4]);

            //判断是否存在
            if (IsBatchNameExist(batchName, string.Empty))
            {
                // The name check runs before any SQL is built, so a duplicate name writes nothing.
                throw (new Exception("购入批次 " + batchName + " 已存在！"));
            }

            // UserID goes in unquoted and must be all digits; IsCalcTax is an int and is appended
            // as is.
            sql += @"insert into Bill_BillInfo (BatchName, BuyDate, FromCompany, UserID,IsCalcTax) values ('" + SqlText(batchName) + @"','" + SqlText(buyDate) + "','" + SqlText(fromCompany) + "', " + SqlNumber(UserID) + "," + IsCalcTax + ")\r\n";
            // SCOPE_IDENTITY() returns the identity just produced by the header insert in this
            // same batch, so @MaxID holds the new Bill_BillInfo ID; this declare must stay after
            // the header insert and before the detail inserts that use it.
            sql += @"declare @MaxID bigint
select @MaxID = SCOPE_IDENTITY()
";

            for (int i = 3; i < values.Length; i++)
            {
                string each = values[i];
                // Each detail segment is split on '￡' into detail name, bill type, from number, to
                // number and page count; fewer than five parts raise IndexOutOfRangeException, and
                // the page count must be plain digits for SqlNumber.
                string[] thisValues = each.Split('￡');

                string billDetailName = thisValues[0];
                string billType = thisValues[1];
                string fromNum = thisValues[2];
                string toNum = thisValues[3];
                string preNum = thisValues[4];

                sql += "insert into Bill_BillInfoDetail (BillID, BillDetailName, BillType, FromNum, ToNum, PreNum) values (@MaxID, '" + SqlText(billDetailName) + "', '" + SqlText(billType) + "', '" + SqlText(fromNum) + "', '" + SqlText(toNum) + "', " + SqlNumber(preNum) + ")\r\n";
            }

            // Every statement built above is sent in this single Execute call; a negative Code
            // becomes an exception carrying Summary.
            ReturnCode ret = DataSource.Execute(sql, null);

            if (ret.Code < 0)
            {
                throw (new Exception(ret.Summary));
            }

            return message;
        }


        /// <summary>
        /// 新增，修改
        /// </summary>
        /// <param name="ParamValue"></param>
        /// <param name="RowID"></param>
        public string UpdateData(string ParamValue,string RowID)
        {
            string message = "";
            string sql = string.Empty;
            string value = ParamValue;
            // Layout: 0 batch name, 1 buy date, 2 company, 3 bill code, 4 tax flag.
            string[] values = value.Split('§');

            string batchName = values[0];
            string buyDate = values[1];
            string fromCompany = values[2];
            string billCode = "";
            int IsCalcTax = BelleRia.Base.PublicFuction.CNullToInt(values[4]);
            try
            {
                // The bill code is trimmed; if reading it throws, the code falls back to empty.
                billCode = values[3].Trim();
            }
            catch (Exception ex)
            {
                billCode = "";
            }

            //判断是否存在
            if (IsBatchNameExist(batchName, RowID))
            {
                // Passing RowID lets the batch keep its own name while still blocking a name held
                // by another batch.
                throw (new Exception("购入批次 " + batchName + " 已存在！"));
            }

            // RowID is checked as digits before it is used unquoted in the where clauses.
            sql += @"update Bill_BillInfo set BatchName = '" + SqlText(batchName) + @"', BuyDate = '" + SqlText(buyDate) + "', FromCompany = '" + SqlText(fromCompany) + "',BillCode = '" + SqlText(billCode) + "',IsCalcTax=" +  IsCalcTax + " where ID = " + SqlNumber(RowID) + "\r\n";
            // The bill code is copied down every table under this batch: its detail rows by
            // BillID, then Bill_BillUsed and Sales_Bill_BillUsed rows by detail ID, then
            // Bill_BillTaxDetail rows by used ID, so all linked records carry the header's code.
            sql += @"update Bill_BillInfoDetail set BillCode = '" + SqlText(billCode) + @"' where BillID = " + SqlNumber(RowID) + @" 
update Bill_BillUsed set BillCode = '" + SqlText(billCode) + @"' where BillDetailID in (select ID from Bill_BillInfoDetail where BillID = " + SqlNumber(RowID) + @" ) 
update Sales_Bill_BillUsed set BillCode = '" + SqlText(billCode) + @"' where BillDetailID in (select ID from Bill_BillInfoDetail where BillID = " + SqlNumber(RowID) + @" ) 
update Bill_BillTaxDetail set BillCode = '" + SqlText(billCode) + @"' where BillUsedID in (select ID from Bill_BillUsed where BillDetailID in (select ID from Bill_BillInfoDetail where BillID = " + SqlNumber(RowID) + @" )) 
";


            ReturnCode ret = DataSource.Execute(sql, null);

            if (ret.Code < 0)
            {
                throw (new Exception(ret.Summary));
            }

            return message;
        }

        /// <summary>
        /// 获取票据与序列号规则表
        /// </summary>
        /// <returns></returns>
        public DataTable GetBillBookSerialRule()
        {
            // Starts from the parameter values with Status = 1 of one parameter type and
            // left-joins the serial rule per bill type, so a type with no rule still appears with
            // null rule columns; the value comes back as BillType and its name as BillTypeName.
            string sql = @"select a.ParamValue BillType, a.ParamValueName BillTypeName, b.SerialRule, b.PageAmount, b.SimpleName, b.Quantum,b.Limit,b.RollType,b.TaxType,b.DZTaxType,b.DZReceiptType
from System_ParamValue a with (nolock) 
left join Bill_BillBookSerailRule b with (nolock) on b.BillType = a.ParamValue
where a.ParamTypeID = '30350005' AND a.Status = 1";
            DataTable dt = new DataTable();
            ReturnCode ret = DataSource.Query(sql, null, dt);
            if (ret.Code < 0)
            {
                throw (new Exception(ret.Summary));
            }
            return dt;
        }

        /// <summary>
        /// 查询是否有票据重复
        /// </summary>
        /// <param name="BillType"></param>
        /// <param name="BeginNumber"></param>
        /// <param name="EndNumber"></param>
        /// <param name="BillCode"></param>
        /// <returns></returns>
        public string ExistsRepeatBillNew(string BillType, string BeginNumber, string EndNumber, string BillCode)
        {
            // A system parameter read with default "0" picks the check: "0" delegates to the
            // three-argument ExistsRepeatBill, which ignores the bill code, and any other value
            // runs the same range test limited to rows with the given BillCode.
            string isBranCompany = new BelleRia.Ado.SystemParamValue().getParamValue("303534", "0");
            if (isBranCompany.Equals("0"))
            {
                return ExistsRepeatBill(BillType, BeginNumber, EndNumber);
            }
            string ret = "0";

            StringBuilder sb = new StringBuilder();
            // BillType is placed unquoted, so it must be digits.
            sb.AppendFormat("SELECT * FROM Bill_BillInfoDetail WHERE 1=1 AND BillType = {0} AND BillCode = '{1}'\r\n", SqlNumber(BillType), SqlText(BillCode));
            // The four OR'd cases find a stored range overlapping [Begin, End]: Begin lies inside
            // it, End lies inside it, its FromNum lies in the new range, or its ToNum does.
            // Numbers compare as strings, which follows numeric order only at equal length, hence
            // the LEN tests; stored 0001–0050 against new 0040–0060 matches the first case, but a
            // stored range whose FromNum length differs from Begin's and whose ToNum length
            // differs from End's never matches.
            sb.AppendFormat("AND (('{0}' >= CAST(FromNum AS varchar(40)) AND '{0}' <= CAST(ToNum AS varchar(40)) AND LEN(FromNum) = {1})\r\n", SqlNumber(BeginNumber), BeginNumber.Length);
            sb.AppendFormat("OR ('{0}'  >= CAST(FromNum AS varchar(40)) AND '{0}'  <= CAST(ToNum AS varchar(40)) AND LEN(ToNum) = {1} )\r\n", SqlNumber(EndNumber), EndNumber.Length);
            sb.AppendFormat("OR (CAST(FromNum AS varchar(40)) >= '{0}' AND CAST(FromNum AS varchar(40)) <= '{1}' AND LEN(FromNum) = {2} AND LEN(ToNum) = {3})\r\n", SqlNumber(BeginNumber), SqlNumber(EndNumber), BeginNumber.Length, EndNumber.Length);
            sb.AppendFormat("OR (CAST(ToNum AS varchar(40)) >= '{0}' AND CAST(ToNum AS varchar(40)) <= '{1}' AND LEN(FromNum) = {2} AND LEN(ToNum) = {3}))\r\n", SqlNumber(BeginNumber), SqlNumber(EndNumber), BeginNumber.Length, EndNumber.Length);
            DataTable dt = new DataTable();
            ReturnCode qret = DataSource.Query(sb.ToString(), null, dt);
            if (qret.Code < 0)
            {
                throw (new Exception(qret.Summary));
            }
            // Returns "1" when any overlapping row is found and "0" otherwise; callers compare
            // this string rather than a bool.
            if (dt != null && dt.Rows.Count > 0)
            {
                ret = "1";
            }
            return ret;
        }

        /// <summary>
        /// 查询是否有票据重复
        /// </summary>
        /// <param name="BillType"></param>
        /// <param name="BeginNumber"></param>
        /// <param name="EndNumber"></param>
        /// <returns></returns>
        public string ExistsRepeatBill(string BillType,string BeginNumber, string EndNumber)
        {
            // Runs the same four-case overlap test as ExistsRepeatBillNew, across all rows of the
            // bill type whatever their bill code.
            string ret = "0";

            StringBuilder sb = new StringBuilder();
            // Begin and End are validated as digits and inserted as quoted strings, so leading
            // zeros are kept and the values are compared as strings with the varchar columns.
            sb.AppendFormat("SELECT * FROM Bill_BillInfoDetail with(nolock) WHERE 1=1 AND BillType = {0}\r\n", SqlNumber(BillType));
            sb.AppendFormat("AND (('{0}' >= CAST(FromNum AS varchar(40)) AND '{0}' <= CAST(ToNum AS varchar(40)) AND LEN(FromNum) = {1})\r\n", SqlNumber(BeginNumber), BeginNumber.Length);
            sb.AppendFormat("OR ('{0}'  >= CAST(FromNum AS varchar(40)) AND '{0}'  <= CAST(ToNum AS varchar(40)) AND LEN(ToNum) = {1} )\r\n", SqlNumber(EndNumber), EndNumber.Length);
            sb.AppendFormat("OR (CAST(FromNum AS varchar(40)) >= '{0}' AND CAST(FromNum AS varchar(40)) <= '{1}' AND LEN(FromNum) = {2} AND LEN(ToNum) = {3})\r\n", SqlNumber(BeginNumber), SqlNumber(EndNumber),BeginNumber.Length,EndNumber.Length);
            sb.AppendFormat("OR (CAST(ToNum AS varchar(40)) >= '{0}' AND CAST(ToNum AS varchar(40)) <= '{1}' AND LEN(FromNum) = {2} AND LEN(ToNum) = {3}))\r\n", SqlNumber(BeginNumber), SqlNumber(EndNumber), BeginNumber.Length, EndNumber.Length);
            DataTable dt = new DataTable();
            ReturnCode qret = DataSource.Query(sb.ToString(), null, dt);
            if (qret.Code < 0)
            {
                throw (new Exception(qret.Summary));
            }
            if (dt != null && dt.Rows.Count >0) {
                ret = "1";
            }
            return ret;
        }

        /// <summary>
        /// 查询是否有票据重复
        /// </summary>
        /// <param name="BillType"></param>
        /// <param name="BeginNumber"></param>
        /// <param name="EndNumber"></param>
        /// <param name="CNPrefix"></param>
        /// <returns></returns>
        public string ExistsRepeatBill(string BillType, string BeginNumber, string EndNumber,string CNPrefix)
        {
            // Same overlap test, but each case also requires the stored CNPrefix to equal the
            // given prefix, so identical numbers under a different prefix do not count as repeats.
            string ret = "0";

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("SELECT * FROM Bill_BillInfoDetail WHERE 1=1 AND BillType = {0}\r\n", SqlNumber(BillType));
            sb.AppendFormat("AND (('{0}' >= CAST(FromNum AS varchar(40)) AND '{0}' <= CAST(ToNum AS varchar(40)) AND LEN(FromNum) = {1} and CNPrefix = '{2}' )\r\n", SqlNumber(BeginNumber), BeginNumber.Length, SqlText(CNPrefix));
            sb.AppendFormat("OR ('{0}'  >= CAST(FromNum AS varchar(40)) AND '{0}'  <= CAST(ToNum AS varchar(40)) AND LEN(ToNum) = {1} and CNPrefix = '{2}')\r\n", SqlNumber(EndNumber), EndNumber.Length, SqlText(CNPrefix));
            sb.AppendFormat("OR (CAST(FromNum AS varchar(40)) >= '{0}' AND CAST(FromNum AS varchar(40)) <= '{1}' AND LEN(FromNum) = {2} AND LEN(ToNum) = {3} and CNPrefix = '{4}' )\r\n", SqlNumber(BeginNumber), SqlNumber(EndNumber), BeginNumber.Length, EndNumber.Length, SqlText(CNPrefix));
            sb.AppendFormat("OR (CAST(ToNum AS varchar(40)) >= '{0}' AND CAST(ToNum AS varchar(40)) <= '{1}' AND LEN(FromNum) = {2} AND LEN(ToNum) = {3} and CNPrefix = '{4}'))\r\n", SqlNumber(BeginNumber), SqlNumber(EndNumber), BeginNumber.Length, EndNumber.Length, SqlText(CNPrefix));
            DataTable dt = new DataTable();
            ReturnCode qret = DataSource.Query(sb.ToString(), null, dt);
            if (qret.Code < 0)
            {
                throw (new Exception(qret.Summary));
            }
            if (dt != null && dt.Rows.Count > 0)
            {
                ret = "1";
            }
            return ret;
        }
        /// <summary>
        /// 购入新增
        /// </summary>
        /// <param name="ParamValue"></param>
        /// <param name="UserID"></param>
        /// <returns></returns>
        public string InsertNewData(string ParamValue, string UserID,string iDepartmentID)
        {
            string message = "";
            string sql = string.Empty;
            string value = ParamValue;
            // Layout: 0 batch name, 1 buy date, 3 company, 4 bill type, 5 first detail name, 6
            // number of books, 7 pages per book, 8 page balance, 9 bill code, 10 begin number, 11
            // end number, 12 tax flag. Book and page counts go through int.Parse, so non-numeric
            // text throws FormatException.
            string[] values = value.Split('§');

            string batchName = values[0];
            string buyDate = values[1];
            int depart = 0;
            // An empty department ID stores 0 as BranCompanyID; otherwise it must parse as an int.
            if (!string.IsNullOrEmpty(iDepartmentID))
            {
                depart = int.Parse(iDepartmentID);
            }
            string fromCompany = values[3];
            string bllId = values[5];
            string billType = values[4];
            int billQuantity = int.Parse(values[6]);
            int billPageQuantity = int.Parse(values[7]);
            string SumBillPageQuantity = values[8];
            // An empty page balance becomes "0" so it still passes SqlNumber.
            if (SumBillPageQuantity.Length == 0) {
                SumBillPageQuantity = "0";
            }
            string billCode = values[9].Trim();//票据代码
            string deginNum = values[10];
            string endNum = values[11];
            int IsCalcTax = BelleRia.Base.PublicFuction.CNullToInt(values[12]);
            
            int temlen = deginNum.Length;

            //判断是否存在
            if (IsBatchNameExist(batchName, string.Empty))
            {
                throw (new Exception("购入批次 " + batchName + " 已存在！"));
            }
            // The overlap check takes the entered end number, while the stored ranges below come
            // only from the begin number, pages per book and book count; the check also runs the
            // begin number through SqlNumber.
            string iseRepeat = ExistsRepeatBillNew(billType, deginNum, endNum, billCode);
            if (iseRepeat.Equals("1"))
            {
                throw (new Exception("购入票据号码有重复！"));
            }
            
            // The department value is an int and is appended unquoted as BranCompanyID.
            sql += @"insert into Bill_BillInfo (BatchName, BuyDate, FromCompany,BillCode, UserID,IsCalcTax,BranCompanyID) values ('" + SqlText(batchName) + @"','" + SqlText(buyDate) + "','" + SqlText(fromCompany) + "','" + SqlText(billCode) + "', " + SqlNumber(UserID) + "," + IsCalcTax + "," + depart + ")\r\n";
            sql += @"declare @MaxID bigint
select @MaxID = SCOPE_IDENTITY()
";

            // One detail row per book, i = 0 to billQuantity − 1; a count of 0 or less inserts
            // only the header.
            for (int i = 0; i < billQuantity; i++)
            {
                string BillDetailName = bllId;
                // The detail name is split at the first occurrence of the current year: the part
                // before it is kept, and the year plus the rest is parsed as a long and raised by
                // i, so "PJ" + year + "0001" gives book 2 the name "PJ" + year + "0003". Without
                // the year Substring throws ArgumentOutOfRangeException, and non-digits after it
                // make long.Parse throw.
                int pos = BillDetailName.IndexOf(DateTime.Today.Year.ToString());
                string bllIDName = BillDetailName.Substring(0, pos);
                string days = BillDetailName.Substring(pos);
                BillDetailName = bllIDName + (long.Parse(days) + i).ToString();

                bllIDName = string.Empty;
                string billFromNum = deginNum;
                // Book i starts at begin + i × pages and ends at begin + (i + 1) × pages − 1, so
                // books are contiguous; with begin "00001" and 50 pages, book 0 is 00001–00050 and
                // book 1 is 00051–00100, leading zeros kept by TwoBigNumAdd.
                billFromNum = TwoBigNumAdd(deginNum, (i * billPageQuantity).ToString());
                for (int k = 0; k < temlen - billFromNum.Length; k++)
                {
                    bllIDName += "0";
                }
                billFromNum = bllIDName + billFromNum;
                bllIDName = string.Empty;
                string billEndNum = deginNum;
                billEndNum = TwoBigNumAdd(deginNum, ((i + 1) * billPageQuantity - 1).ToString());
                for (int k = 0; k < temlen - billEndNum.Length; k++)
                {
                    bllIDName += "0";
                }
                billEndNum = bllIDName + billEndNum;
                // From and to numbers are the digit strings built above; PageBalance takes the
                // page balance field and PreNum the pages per book.
                sql += "insert into Bill_BillInfoDetail (BillID, BillDetailName, BillType, PageBalance, FromNum, ToNum, PreNum,BillCode, UserID) values (" +
                    "@MaxID, '" + SqlText(BillDetailName) + "', '" + SqlText(billType) + "'," + SqlNumber(SumBillPageQuantity) + " ,'" + billFromNum + "', '" + billEndNum + "', " + billPageQuantity.ToString() + ",'" + SqlText(billCode) + "', " + SqlNumber(UserID) + ")\r\n";
            }

            ReturnCode ret = DataSource.Execute(sql, null);

            if (ret.Code < 0)
            {
                throw (new Exception(ret.Summary));
            }

            return message;
        }

        /// <summary>
        /// 购入新增 老方法
        /// </summary>
        /// <param name="ParamValue"></param>
        /// <param name="UserID"></param>
        /// <returns></returns>
        public string InsertNewData2(string ParamValue, string UserID)
        {
            string message = "";
            string sql = string.Empty;
            string value = ParamValue;
            // Layout: 0 batch name, 1 buy date, 2 company, 3 bill type, 4 first detail name, 5
            // number of books, 6 pages per book, 7 page balance, 8 bill code (not trimmed), 9 CN
            // prefix, 10 begin number, 12 end number for the overlap check.
            string[] values = value.Split('§');

            string batchName = values[0];
            string buyDate = values[1];
            string fromCompany = values[2];
            string billType = values[3];
            string bllId = values[4];
            int billQuantity = int.Parse(values[5]);
            int billPageQuantity = int.Parse(values[6]);
            string SumBillPageQuantity = values[7];
            if (SumBillPageQuantity.Length == 0)
            {
                SumBillPageQuantity = "0";
            }
            string deginNum = values[10];
            string endNum = values[11];
            string billCode = values[8];
            string deginNum1 = values[9];
            string endNum1 = values[12];
            int temlen = deginNum.Length;

            //判断是否存在
            if (IsBatchNameExist(batchName, string.Empty))
            {
                throw (new Exception("购入批次 " + batchName + " 已存在！"));
            }
            // Uses the prefix overload, so only ranges under the same CNPrefix count as repeats.
            string iseRepeat = ExistsRepeatBill(billType, deginNum, endNum1, deginNum1);
            if (iseRepeat.Equals("1"))
            {
                throw (new Exception("购入票据号码有重复！"));
            }

            // Unlike InsertNewData, this header carries no tax flag or department.
            sql += @"insert into Bill_BillInfo (BatchName, BuyDate, FromCompany,BillCode, UserID) values ('" + SqlText(batchName) + @"','" 
                + SqlText(buyDate) + "','" + SqlText(fromCompany) + "','" + SqlText(billCode) + "', " + SqlNumber(UserID) + ")\r\n";
            sql += @"declare @MaxID bigint
select @MaxID = SCOPE_IDENTITY()
";

            // Detail names and number ranges are derived as in InsertNewData, and each row also
            // stores the CN prefix.
            for (int i = 0; i < billQuantity; i++)
            {
                string BillDetailName = bllId;
                int pos=BillDetailName.IndexOf(DateTime.Today.Year.ToString());
                string bllIDName = BillDetailName.Substring(0,pos);
                string days = BillDetailName.Substring(pos);
                BillDetailName = bllIDName + (long.Parse(days) + i).ToString();
                bllIDName = string.Empty;
                string billFromNum = deginNum;
                billFromNum = TwoBigNumAdd(deginNum, (i * billPageQuantity).ToString());
                for (int k = 0; k < temlen - billFromNum.Length;k++)
                {
                    bllIDName += "0";
                }
                billFromNum = bllIDName + billFromNum;
                bllIDName = string.Empty;
                string billEndNum = deginNum;
                billEndNum = TwoBigNumAdd(deginNum, ((i + 1) * billPageQuantity - 1).ToString());
                for (int k = 0; k < temlen - billEndNum.Length; k++)
                {
                    bllIDName +="0";
                }
                billEndNum=bllIDName + billEndNum;
                sql += "insert into Bill_BillInfoDetail (BillID, BillDetailName, BillType, PageBalance, FromNum, ToNum, PreNum,BillCode, UserID,CNPrefix) values (" +
                    "@MaxID, '" + SqlText(BillDetailName) + "', '" + SqlText(billType) + "'," + SqlNumber(SumBillPageQuantity) + " ,'" + billFromNum + "', '" + billEndNum + "', " + billPageQuantity.ToString() + ",'" + SqlText(billCode) + "', " + SqlNumber(UserID) + ",'" + SqlText(deginNum1) + "')\r\n";
            }

            ReturnCode ret = DataSource.Execute(sql, null);

            if (ret.Code < 0)
            {
                throw (new Exception(ret.Summary));
            }

            return message;
        }

        /// <summary>
        /// 购入明细修改
        /// </summary>
        /// <param name="ParamValue"></param>
        /// <param name="UserID"></param>
        /// <returns></returns>
        public string UpdateNewData(string ParamValue, string UserID)
        {
            string message = "";
            string sql = string.Empty;
            string value = ParamValue;
            // Adds more books to an existing purchase: no header is written and no batch-name
            // check runs, and every detail takes the purchase ID from field 11, checked as digits.
            // Layout: 3 bill type, 4 first detail name, 5 books, 6 pages per book, 7 page balance,
            // 8 bill code, 9 begin, 10 end, 11 purchase ID.
            string[] values = value.Split('§');

            string billType = values[3];
            string bllId = values[4];
            int billQuantity = int.Parse(values[5]);
            int billPageQuantity = int.Parse(values[6]);
            string SumBillPageQuantity = values[7];
            if (SumBillPageQuantity.Length == 0)
            {
                SumBillPageQuantity = "0";
            }
            string billCode = values[8].Trim();//票据代码
            string deginNum = values[9];
            string endNum = values[10];
            string BillID = values[11]; //购入ID
            int temlen = deginNum.Length;

            // The new range is checked against all stored rows, including those already under this
            // purchase.
            string iseRepeat = ExistsRepeatBillNew(billType, deginNum, endNum, billCode);
            if (iseRepeat.Equals("1"))
            {
                throw (new Exception("购入票据号码有重复！"));
            }
            
            // Name and range derivation match InsertNewData; with a book count of 0 the batch
            // passed to Execute is empty.
            for (int i = 0; i < billQuantity; i++)
            {
                string BillDetailName = bllId;
                int pos = BillDetailName.IndexOf(DateTime.Today.Year.ToString());
                string bllIDName = BillDetailName.Substring(0, pos);
                string days = BillDetailName.Substring(pos);
                BillDetailName = bllIDName + (long.Parse(days) + i).ToString();

                bllIDName = string.Empty;
                string billFromNum = deginNum;
                billFromNum = TwoBigNumAdd(deginNum, (i * billPageQuantity).ToString());
                for (int k = 0; k < temlen - billFromNum.Length; k++)
                {
                    bllIDName += "0";
                }
                billFromNum = bllIDName + billFromNum;
                bllIDName = string.Empty;
                string billEndNum = deginNum;
                billEndNum = TwoBigNumAdd(deginNum, ((i + 1) * billPageQuantity - 1).ToString());
                for (int k = 0; k < temlen - billEndNum.Length; k++)
                {
                    bllIDName += "0";
                }
                billEndNum = bllIDName + billEndNum;
                sql += "insert into Bill_BillInfoDetail (BillID, BillDetailName, BillType, PageBalance, FromNum, ToNum, PreNum,BillCode, UserID) values (" +
                    SqlNumber(BillID) + ", '" + SqlText(BillDetailName) + "', '" + SqlText(billType) + "'," + SqlNumber(SumBillPageQuantity) + " ,'" + billFromNum + "', '" + billEndNum + "', " + billPageQuantity.ToString() + ",'" + SqlText(billCode) + "', " + SqlNumber(UserID) + ")\r\n";
            }

            ReturnCode ret = DataSource.Execute(sql, null);

            if (ret.Code < 0)
            {
                throw (new Exception(ret.Summary));
            }

            return message;
        }

        /// <summary>
        /// 购入明细修改 老方法
        /// </summary>
        /// <param name="ParamValue"></param>
        /// <param name="UserID"></param>
        /// <returns></returns>
        public string UpdateNewData2(string ParamValue, string UserID)
        {
            string message = "";
            string sql = string.Empty;
            string value = ParamValue;
            // Prefix layout: 2 bill type, 3 first detail name, 4 books, 5 pages per book, 6 page
            // balance, 7 bill code, 8 CN prefix, 9 begin, 11 end for the overlap check, 12
            // purchase ID.
            string[] values = value.Split('§');

            string billType = values[2];
            string bllId = values[3];
            int billQuantity = int.Parse(values[4]);
            int billPageQuantity = int.Parse(values[5]);
            string SumBillPageQuantity = values[6];
            if (SumBillPageQuantity.Length == 0)
            {
                SumBillPageQuantity = "0";
            }
            string billCode = values[7];
            string deginNum = values[9];
            string endNum = values[10];
            string deginNum1 = values[8];
            string endNum1 = values[11];
            string BillID = values[12];//票据ID
            int temlen = deginNum.Length;

            // Repeats are judged only within the same CN prefix.
            string iseRepeat = ExistsRepeatBill(billType, deginNum, endNum1, deginNum1);
            if (iseRepeat.Equals("1"))
            {
                throw (new Exception("购入票据号码有重复！"));
            }

            for (int i = 0; i < billQuantity; i++)
            {
                string BillDetailName = bllId;
                int pos = BillDetailName.IndexOf(DateTime.Today.Year.ToString());
                string bllIDName = BillDetailName.Substring(0, pos);
                string days = BillDetailName.Substring(pos);
                BillDetailName = bllIDName + (long.Parse(days) + i).ToString();
                bllIDName = string.Empty;
                string billFromNum = deginNum;
                billFromNum = TwoBigNumAdd(deginNum, (i * billPageQuantity).ToString());
                for (int k = 0; k < temlen - billFromNum.Length; k++)
                {
                    bllIDName += "0";
                }
                billFromNum = bllIDName + billFromNum;
                bllIDName = string.Empty;
                string billEndNum = deginNum;
                billEndNum = TwoBigNumAdd(deginNum, ((i + 1) * billPageQuantity - 1).ToString());
                for (int k = 0; k < temlen - billEndNum.Length; k++)
                {
                    bllIDName += "0";
                }
                billEndNum = bllIDName + billEndNum;
                sql += "insert into Bill_BillInfoDetail (BillID, BillDetailName, BillType, PageBalance, FromNum, ToNum, PreNum,BillCode, UserID,CNPrefix) values (" +
                    SqlNumber(BillID) + ", '" + SqlText(BillDetailName) + "', '" + SqlText(billType) + "'," + SqlNumber(SumBillPageQuantity) + " ,'" + billFromNum + "', '" + billEndNum + "', " + billPageQuantity.ToString() + ",'" + SqlText(billCode) + "', " + SqlNumber(UserID) + ",'" + SqlText(deginNum1) + "')\r\n";
            }

            ReturnCode ret = DataSource.Execute(sql, null);

            if (ret.Code < 0)
            {
                throw (new Exception(ret.Summary));
            }

            return message;
        }

        /// <summary>
        /// 获取购入明细
        /// </summary>
        /// <param name="BillID"></param>
        /// <param name="BillType"></param>
        /// <param name="BeginBillNum"></param>
        /// <param name="EndBillNum"></param>
        /// <param name="BeginDate"></param>
        /// <param name="EndDate"></param>
        /// <param name="BeginBillDetailName"></param>
        /// <param name="EndBillDetailName"></param>
        /// <returns></returns>
        public DataTable GetBillInfoDetail(string BillID, string BillType, string BeginBillNum, string EndBillNum, string BeginDate, string EndDate, string BeginBillDetailName, string EndBillDetailName, string BillCode)
        {
            // Returns detail rows with their batch name, limited to IsDraw 0 or 2; each non-empty
            // argument adds one more filter.
            string sql = @"select a.*,b.BatchName from Bill_BillInfoDetail a 
 inner join Bill_BillInfo b on a.BillID = b.ID 
 where ( a.IsDraw = 0  or IsDraw = 2 ) 
";
            string where1 = "";
            string where2 = "";
            if(!string.IsNullOrEmpty(BillCode))
            {
                // The bill code is trimmed and matched as a substring.
                sql += " and a.BillCode like '%" + SqlText(BillCode.Trim()) + "%' \r\n";
            }

            // BillID is matched against the batch name as a substring, not against an ID column.
            if (BillID != "")
                sql += " and b.BatchName like '%" + SqlText(BillID) + "%' \r\n";

            // Both date bounds are inclusive.
            if (BeginDate != "")
                sql += " and b.BuyDate >='" + SqlText(BeginDate) + "' \r\n";

            if (EndDate != "")
                sql += " and b.BuyDate <='" + SqlText(EndDate) + "' \r\n";

            if (BillType != "")
                sql += " and a.BillType ='" + SqlText(BillType) + "' \r\n";

            // where1 tests whether a detail's FromNum lies in [Begin, End] and where2 whether its
            // ToNum does, and a row passes if either holds; with Begin "0100" and End "0200", a
            // row 0050–0150 passes through ToNum. An empty begin becomes 1=1, so the clause is
            // always appended, and comparisons are between strings.
            if (BeginBillNum != "")
            {
                where1 += "a.FromNum >= '" + SqlText(BeginBillNum) + "' \r\n";
                where2 += "a.ToNum >= '" + SqlText(BeginBillNum) + "' \r\n";
            }
            else
            {
                where1 += "1=1 \r\n";
                where2 += "1=1 \r\n";
            }

            if (EndBillNum != "")
            {
                where1 += " and a.FromNum <= '" + SqlText(EndBillNum) + "' \r\n";
                where2 += " and a.ToNum <= '" + SqlText(EndBillNum) + "' \r\n";
            }
            if (where1 != "")
                sql += " and ((" + where1 + ") or (" + where2 + ")) \r\n";

            if (BeginBillDetailName != "")
                sql += " and a.BillDetailName >='" + SqlText(BeginBillDetailName) + "' \r\n";

            if (EndBillDetailName != "")
                sql += " and a.BillDetailName <='" + SqlText(EndBillDetailName) + "' \r\n";

            // A system parameter read with default "0": when it is "0", only rows whose UserID
            // equals SystemUsers.UserID are returned, otherwise rows of all users are.
            string isBranCompany = new BelleRia.Ado.SystemParamValue().getParamValue("303535", "0");
            if (isBranCompany == "0")
            {
                sql += " and a.UserID= " + BelleRia.Ado.SystemUsers.UserID;
            }
            // Rows are ordered by bill code, then by FromNum as stored.
            sql += " ORDER BY a.BillCode,a.FromNum ";

            DataTable dt = new DataTable();
            ReturnCode ret = DataSource.Query(sql, null, dt);
            if (ret.Code < 0)
            {
                throw (new Exception(ret.Summary));
            }
            return dt;
        }

        /// <summary>
        /// 两个数字字符串相加
        /// </summary>
        /// <param name="firstNum"></param>
        /// <param name="secondNum"></param>
        /// <returns></returns>
        public static string TwoBigNumAdd(string firstNum, string secondNum)
        {
            // Adds two non-negative decimal strings digit by digit, so lengths beyond long's range
            // work; each character goes through int.Parse, so a non-digit throws FormatException.
            int carry = 0;
            int maxLength = firstNum.Length > secondNum.Length ? firstNum.Length : secondNum.Length;
            List<int> sum = new List<int>();
            List<int> firstDigits = new List<int>();
            List<int> secondDigits = new List<int>();

            //位数不足的在前面补0
            for (int n = 0; n < maxLength; n++)
            {
                // The shorter number is left-padded with zeros: digits are appended while n is
                // inside the string, and each further position inserts a 0 at index n − length,
                // keeping padding ahead of the real digits; "7" with maxLength 3 goes [7], [0,7],
                // [0,0,7].
                if (n < firstNum.Length)
                {
                    firstDigits.Add(int.Parse(firstNum[n].ToString()));
                }
                else
                {
                    firstDigits.Insert(n - firstNum.Length, 0);
                }

                if (n < secondNum.Length)
                {
                    secondDigits.Add(int.Parse(secondNum[n].ToString()));
                }
                else
                {
                    secondDigits.Insert(n - secondNum.Length, 0);
                }
            }

            // sum has one slot more than the longest input to hold a final carry.
            for (int n = 0; n <= maxLength; n++)
            {
                sum.Add(0);
            }

            // Right to left, each column adds the carry already in sum[n + 1] to both digits,
            // keeps the last digit there and adds the carry to sum[n]; a column totals at most 9 +
            // 9 + 1 = 19, so the carry is 0 or 1.
            for (int n = maxLength - 1; n >= 0; n--)
            {
                int digitSum = sum[n + 1] + firstDigits[n] + secondDigits[n];
                sum[n + 1] = digitSum % 10;
                carry = digitSum / 10;
                sum[n] += carry;
            }

            // Only the extra carry slot is dropped when zero, so input leading zeros survive:
            // "00001" + "50" gives "00051", "0999" + "1" gives "1000", and "999" + "1" gives
            // "1000", one digit longer.
            if (sum[0] == 0)
            {
                sum.RemoveAt(0);
            }

            StringBuilder sb = new StringBuilder();
            for (int n = 0; n < sum.Count; n++)
            {
                sb.Append(sum[n]);
            }
            return sb.ToString();
        }
    }
}
