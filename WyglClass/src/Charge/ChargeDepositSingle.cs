/*
 * Reads and changes one customer's deposit accounts. Each deposit has a main row in
 * Wygl_Charge_ChargeDeposit, whose Balance, AddSum and SubtractSum summarise its ledger rows in
 * Wygl_Charge_ChargeDepositDetail. Read methods build SQL from the instance's CustomerID and, when
 * ChargeDepositMultipleNew.NeedRoleRight asks for it, limit rows to the current user's role charge
 * items. Write methods send one T-SQL batch that opens a transaction, changes the main row, adds a
 * detail row, recomputes the sums, and commits or rolls back, selecting -1 to refuse a negative
 * balance. Bill logging, prepayment posting or invoicing follow some of these batches as separate
 * steps.
 */
using System;
using System.Data;
using BelleRia;
using BelleRia.Base;
using BelleRia.Ado;
using System.Data.SqlClient;
using System.Collections;

namespace WyglClass.Charge
{
    /// <summary>
    /// An instance holds nothing but a customer ID, so callers make one per customer. AddDeposit
    /// builds a new instance for every parsed row instead of reusing the one it runs on.
    /// UpdateBalance, UpdateBalanceOdd, ToPreBalance and ToTempBalance replace the stored customer
    /// ID with the one read back from the deposit row they changed. A second call on the same
    /// instance therefore works on that customer.
    /// </summary>
    public class ChargeDepositSingle
    {
        /// <summary>
        /// Most query and insert methods paste this value into SQL as a bare numeric literal, so it
        /// must hold a customer ID before those methods run. The parameterless constructor leaves
        /// it empty. That only suits the methods keyed by a row ID, such as Cancel,
        /// GetCollectivityBalance(long) or GetTotalDepositByID, which never read this field.
        /// </summary>
        private string CustomerID = string.Empty;
        /// <summary>
        /// Stores the ID as given, with no check. It goes into SQL text later, so it must be
        /// numeric.
        /// </summary>
        public ChargeDepositSingle(string CustomerID)
        {
            this.CustomerID = CustomerID;
        }

        /// <summary>
        /// Leaves CustomerID empty. Use it only for methods that take their keys as arguments.
        /// </summary>
        public ChargeDepositSingle()
        {

        }

        /// <summary>
        /// 获取客户名称
        /// </summary>
        /// <returns></returns>
        public string GetCustomerName()
        {
            // Stays empty when no customer row matches, so an unknown ID gives "" and not an
            // exception.
            string CustomerName = string.Empty;
            DataTable dt = new DataTable();
            // Only the first column of the first row is read. If several rows matched, the rest
            // would be ignored.
            string SQL = "select CustomerName from Wygl_Tenement_CustomerInfo  with (nolock) where ID = " + CustomerID + "";
            ReturnCode rc = DataSource.Query(SQL, null, dt);
            // The data layer reports failure as a code of zero or below. The method turns that
            // into an exception carrying the layer's summary text.
            if (rc.Code <= 0)
            {
                throw new Exception(rc.Summary);
            }
            if (dt.Rows.Count > 0)
            {
                CustomerName = dt.Rows[0][0].ToString();
            }
            return CustomerName;
        }

        /// <summary>
        /// 获取客户的所有科目余额
        /// </summary>
        /// <returns></returns>
        public DataTable GetCollectivityBalance()
        {
            // Holds optional extra AND clauses. They are spliced into the query between the
            // customer filter and the ORDER BY.
            string SQLWhere = string.Empty;
            //根据系统管理授权进行限制
            ChargeDepositMultipleNew depositOption = new ChargeDepositMultipleNew();
            // When role rights are on, only charge items assigned to a role of the current user
            // (SystemUsers.UserID) stay visible. For example, if the user's roles cover items 5
            // and 7, a customer holding deposits under items 5, 6 and 7 shows only two rows.
            if (depositOption.NeedRoleRight())
            {
                SQLWhere += " and a.ChargeID in (select ChargeItemID from System_RoleChargeDepositItem  with (nolock) where roleid in (select roleid from system_roleuser  with (nolock) where userid = " + SystemUsers.UserID + ")) \n";
            }
            DataTable dt = new DataTable();
            // The result has one row per main deposit row of type 0 for this customer, not one per
            // charge item. Two deposits under the same item appear twice. The name comes from a
            // left join on parameter type '30350004', so ChargeName is NULL when the item has no
            // parameter entry.
            string SQL = @"select a.ChargeID, c.ParamValueName ChargeName, a.Balance
from Wygl_Charge_ChargeDeposit a with (nolock) 
left join System_ParamValue c  with (nolock) on c.ParamTypeID = '30350004' and c.ParamValue = a.ChargeID
where a.ChargeType=0 and a.CustomerID = " + CustomerID + @"
" + SQLWhere + @"
order by a.ChargeID";
            // A query that succeeds but matches nothing returns an empty table, not an exception.
            ReturnCode rc = DataSource.Query(SQL, null, dt);
            if (rc.Code <= 0)
            {
                throw new Exception(rc.Summary);
            }
            return dt;
        }

        /// <summary>
        /// 获取收费项目余额
        /// </summary>
        /// <returns></returns>
        public DataTable GetCollectivityBalance(string chargeID)
        {

            // The filter is either an exact charge item or the role restriction, never both.
            string SQLWhere = string.Empty;

            // A non-empty chargeID is trusted as the only restriction and skips the role filter.
            // Callers that pass a specific item must already have checked the user's rights. A
            // null chargeID throws at the Length check.
            if (chargeID.Length > 0)
            {
                SQLWhere += " and a.ChargeID =" + chargeID;
            }
            else
            {
                //根据系统管理授权进行限制
                ChargeDepositMultipleNew depositOption = new ChargeDepositMultipleNew();
                if (depositOption.NeedRoleRight())
                {
                    SQLWhere += " and a.ChargeID in (select ChargeItemID from System_RoleChargeDepositItem  with (nolock) where roleid in (select roleid from system_roleuser  with (nolock) where userid = " + SystemUsers.UserID + ")) \n";
                }
            }
            // From here on the method is the same as the parameterless overload, so the two must
            // change together.
            DataTable dt = new DataTable();
            string SQL = @"select a.ChargeID, c.ParamValueName ChargeName, a.Balance
from Wygl_Charge_ChargeDeposit a with (nolock) 
left join System_ParamValue c  with (nolock) on c.ParamTypeID = '30350004' and c.ParamValue = a.ChargeID
where a.ChargeType=0 and a.CustomerID = " + CustomerID + @"
" + SQLWhere + @"
order by a.ChargeID";
            ReturnCode rc = DataSource.Query(SQL, null, dt);
            if (rc.Code <= 0)
            {
                throw new Exception(rc.Summary);
            }
            return dt;
        }

        /// <summary>
        /// 获取零星收费收取的收费项目余额
        /// </summary>
        /// <returns></returns>
        public DataTable GetCollectivityBalanceOdd(string chargeID)
        {

            // This works like GetCollectivityBalance(string) but reads the ChargeType 1 rows
            // written by AddBalanceOdd, which store HouseID -1 and a DepartmentID instead of a
            // house.
            string SQLWhere = string.Empty;

            if (chargeID.Length > 0)
            {
                SQLWhere += " and a.ChargeID =" + chargeID;
            }
            else
            {
                //根据系统管理授权进行限制
                ChargeDepositMultipleNew depositOption = new ChargeDepositMultipleNew();
                if (depositOption.NeedRoleRight())
                {
                    SQLWhere += " and a.ChargeID in (select ChargeItemID from System_RoleChargeDepositItem  with (nolock) where roleid in (select roleid from system_roleuser  with (nolock) where userid = " + SystemUsers.UserID + ")) \n";
                }
            }
            // Only the ChargeType value in the WHERE clause differs from the type 0 query above.
            DataTable dt = new DataTable();
            string SQL = @"select a.ChargeID, c.ParamValueName ChargeName, a.Balance
from Wygl_Charge_ChargeDeposit a with (nolock) 
left join System_ParamValue c  with (nolock) on c.ParamTypeID = '30350004' and c.ParamValue = a.ChargeID
where a.ChargeType=1 and a.CustomerID = " + CustomerID + @"
" + SQLWhere + @"
order by a.ChargeID";
            // Fails the same way as the other readers: a non-positive code throws with the
            // summary.
            ReturnCode rc = DataSource.Query(SQL, null, dt);
            if (rc.Code <= 0)
            {
                throw new Exception(rc.Summary);
            }
            return dt;
        }

        /// <summary>
        ///  获取其他科目余额
        /// </summary>
        /// <returns></returns>
        public DataTable GetCollectivityBalance(long MainID)
        {
            // This looks up exactly one main row by its ID. It checks neither the instance's
            // customer, ChargeType nor role rights, so any row ID the caller supplies is returned.
            string SQLWhere = string.Empty;
            ChargeDepositMultipleNew depositOption = new ChargeDepositMultipleNew();
            DataTable dt = new DataTable();
            // MainID is a long, so the text appended to the query can only be a number.
            string SQL = @"select a.ChargeID, c.ParamValueName ChargeName, a.Balance
from Wygl_Charge_ChargeDeposit a with (nolock) 
left join System_ParamValue c  with (nolock) on c.ParamTypeID = '30350004' and c.ParamValue = a.ChargeID
where a.ID = " + MainID + @"
";
            ReturnCode rc = DataSource.Query(SQL, null, dt);
            if (rc.Code <= 0)
            {
                throw new Exception(rc.Summary);
            }
            return dt;
        }

        /// <summary>
        /// 获取客户押金总余额
        /// </summary>
        /// <param name="customerID"></param>
        /// <returns></returns>
        public decimal GetCustomerTotalDeposit(long customerID)
        {
            // This reads its customer from the argument, not from the instance field, so it works
            // on an instance made with the parameterless constructor. Only type 0 rows count. SUM
            // always returns one row, which holds NULL when the customer has none.
            string strSQL = "select SUM(Balance) as TotalDeposit from Wygl_Charge_ChargeDeposit  with (nolock) where ChargeType=0 and CustomerID=" + customerID;
            DataTable dt = new DataTable();
            // The ReturnCode is not checked here. A failed query leaves the table empty, and the
            // method then returns 0.
            DataSource.Query(strSQL, null, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                // The single SUM row is converted with CNullToDec. For example, balances of 300
                // and 200 give 500.
                return PublicFuction.CNullToDec(dt.Rows[0]["TotalDeposit"]);
            }
            return 0;
        }
        /// <summary>
        /// 获取押金明细（指定科目）
        /// </summary>
        /// <param name="ChargeID"></param>
        /// <returns></returns>
        public DataTable GetDetailBalance(string ChargeID)
        {
            // The role filter is appended after the optional charge filter, so both can apply at
            // once. Here a specific ChargeID does not lift the role restriction, unlike
            // GetCollectivityBalance(string).
            string SQLWhere = string.Empty;
            //根据系统管理授权进行限制
            ChargeDepositMultipleNew depositOption = new ChargeDepositMultipleNew();
            if (depositOption.NeedRoleRight())
            {
                SQLWhere += " and a.ChargeID in (select ChargeItemID from System_RoleChargeDepositItem  with (nolock) where roleid in (select roleid from system_roleuser with (nolock)  where userid = " + SystemUsers.UserID + ")) \n";
            }
            DataTable dt = new DataTable();
            // Returns every uncancelled type 0 detail row of the customer. BillNum, BillType and
            // BillCode come from the detail row itself when it has non-blank values. Otherwise
            // they come from the bill-usage record linked through Bill_BillDetailBusiness.
            // CheckResult and BeginDeposit turn the 1 flags into display text. LinkSubjectCode
            // shows the subject of the row that LinkID points to, or '' when there is none.
            string SQL = @"select a.ID, a.SubjectCode, a.ChargeID, c.ParamValueName ChargeName, d.SubjectName, b.ParamValueName SquareTypeName, a.BeforeBalance, a.OccurBalance, a.AfterBalance,
a.OperatorDate, a.MainID, e.HouseName,
case when isnull(a.BillNum,'')<>'' then a.BillNum else h.BillNum end as BillNum,
case when isnull(a.BillType,'')<>'' then a.BillType else h.BillType end as BillType,
case when isnull(a.BillCode,'')<>'' then a.BillCode else h.BillCode end as BillCode,
a.IsDayClosing,a.Remark,g.BillUsedID,  
case when a.IsCheck=1 then '是' else '否' end as CheckResult,a.CheckDate,ISNULL(pp.SubjectCode,'') AS LinkSubjectCode 
,case when a.IsBeginDeposit=1 then '是' else '否' end as BeginDeposit 
from Wygl_Charge_ChargeDepositDetail a with (nolock) 
left join System_ParamValue b with (nolock)  on b.ParamTypeID = '30350002' and b.ParamValue = a.SquareTypeID
left join System_ParamValue c  with (nolock) on c.ParamTypeID = '30350004' and c.ParamValue = a.ChargeID
left join Wygl_Charge_SysSubject d  with (nolock) on d.SubjectCode = a.SubjectCode
left join CRM_HouseInfo e  with (nolock) on e.ID = a.HouseID
left join Bill_BillDetailBusiness f  with (nolock) on f.TableName = 'Wygl_Charge_ChargeDepositDetail' and f.BusinessID = a.ID
left join Bill_BillUsedDetail g  with (nolock) on g.ID = f.BillDetailID
left join Bill_BillUsed h  with (nolock) on h.ID = g.BillUsedID
LEFT JOIN Wygl_Charge_ChargeDepositDetail pp ON pp.ID=a.LinkID 
where isnull(a.IsCanceled,0) <> 1 and a.ChargeType=0 and a.CustomerID = " + CustomerID + @"
";
            // An empty ChargeID returns all items. The appended line starts with "and" because the
            // base query ends right after the customer condition.
            if (ChargeID.Length > 0)
            {
                SQL += "and a.ChargeID = " + ChargeID + "\r\n";
            }
            // The role clause starts with a space and ends with a newline, so it joins the text
            // before the ORDER BY without further separators.
            SQL += SQLWhere;
            SQL += @"order by a.ChargeID, OperatorDate";
            ReturnCode rc = DataSource.Query(SQL, null, dt);
            if (rc.Code <= 0)
            {
                throw new Exception(rc.Summary);
            }
            return dt;
        }

        /// <summary>
        /// 获取押金明细）指定业务ID（单次押金订单必用）
        /// </summary>
        /// <param name="RowID"></param>
        /// <returns></returns>
        public DataTable GetDetailBalance(long RowID)
        {
            // Same role-restricted detail query as the ChargeID overload, but narrowed by the main
            // deposit row instead of by charge item.
            string SQLWhere = string.Empty;
            //根据系统管理授权进行限制
            ChargeDepositMultipleNew depositOption = new ChargeDepositMultipleNew();
            if (depositOption.NeedRoleRight())
            {
                SQLWhere += " and a.ChargeID in (select ChargeItemID from System_RoleChargeDepositItem  with (nolock) where roleid in (select roleid from system_roleuser with (nolock)  where userid = " + SystemUsers.UserID + ")) \n";
            }
            DataTable dt = new DataTable();
            // Compared with the ChargeID overload, this adds Remark2 and a SerialNumber taken from
            // the linked Alipay payment record. A BillNo ending in "-1" loses its last two
            // characters: 'AB12-1' has length 6, so SUBSTRING(…,1,4) gives 'AB12'. Any other
            // BillNo is returned unchanged, and SerialNumber is NULL without a linked record.
            string SQL = @"select a.ID, a.SubjectCode, a.ChargeID, c.ParamValueName ChargeName, d.SubjectName, b.ParamValueName SquareTypeName, a.BeforeBalance, a.OccurBalance, a.AfterBalance,
a.OperatorDate, a.MainID, e.HouseName,
case when isnull(a.BillNum,'')<>'' then a.BillNum else h.BillNum end as BillNum,
case when isnull(a.BillType,'')<>'' then a.BillType else h.BillType end as BillType,
case when isnull(a.BillCode,'')<>'' then a.BillCode else h.BillCode end as BillCode,
a.IsDayClosing,a.Remark,a.Remark2,g.BillUsedID,  
case when a.IsCheck=1 then '是' else '否' end as CheckResult,a.CheckDate,ISNULL(pp.SubjectCode,'') AS LinkSubjectCode 
,case when a.IsBeginDeposit=1 then '是' else '否' end as BeginDeposit,case when ca.BillNo like '%-1' THEN SUBSTRING(ca.BillNo,1,case when LEN(ca.BillNo)>1 then LEN(ca.BillNo)-2 else LEN(ca.BillNo) end) else ca.BillNo end AS SerialNumber  
from Wygl_Charge_ChargeDepositDetail a with (nolock) 
left join System_ParamValue b with (nolock)  on b.ParamTypeID = '30350002' and b.ParamValue = a.SquareTypeID
left join System_ParamValue c  with (nolock) on c.ParamTypeID = '30350004' and c.ParamValue = a.ChargeID
left join Wygl_Charge_SysSubject d  with (nolock) on d.SubjectCode = a.SubjectCode
left join CRM_HouseInfo e  with (nolock) on e.ID = a.HouseID
left join Bill_BillDetailBusiness f  with (nolock) on f.TableName = 'Wygl_Charge_ChargeDepositDetail' and f.BusinessID = a.ID
left join Bill_BillUsedDetail g  with (nolock) on g.ID = f.BillDetailID
left join Bill_BillUsed h  with (nolock) on h.ID = g.BillUsedID
LEFT JOIN Wygl_Charge_ChargeDepositDetail pp ON pp.ID=a.LinkID 
LEFT  JOIN Wygl_Charge_AlipayRelation ar with(nolock) ON ar.ChargeDetailID = a.ID  and ar.ChargeID>0 
LEFT  join Wygl_Charge_Alipay ca with(nolock) ON ca.ID = ar.AlipayID  
where isnull(a.IsCanceled,0) <> 1 and a.ChargeType=0 and a.CustomerID = " + CustomerID + @"
";
            // A RowID of zero or less drops the MainID filter and lists every type 0 detail of the
            // customer.
            if (RowID > 0)
            {
                SQL += "and a.MainID = " + RowID + "\r\n";
            }
            SQL += SQLWhere;
            SQL += @"order by a.ChargeID, OperatorDate";
            ReturnCode rc = DataSource.Query(SQL, null, dt);
            if (rc.Code <= 0)
            {
                throw new Exception(rc.Summary);
            }
            return dt;
        }


        /// <summary>
        ///获取零星押金明细）指定业务ID（单次押金订单必用）
        /// </summary>
        /// <param name="RowID"></param>
        /// <returns></returns>
        public DataTable GetDetailBalanceOdd(long RowID)
        {
            // This variant serves the ChargeType 1 rows. It keeps the same optional MainID and
            // role filters as GetDetailBalance(long).
            string SQLWhere = string.Empty;
            //根据系统管理授权进行限制
            ChargeDepositMultipleNew depositOption = new ChargeDepositMultipleNew();
            if (depositOption.NeedRoleRight())
            {
                SQLWhere += " and a.ChargeID in (select ChargeItemID from System_RoleChargeDepositItem  with (nolock) where roleid in (select roleid from system_roleuser with (nolock)  where userid = " + SystemUsers.UserID + ")) \n";
            }
            DataTable dt = new DataTable();
            // HouseName is filled from the department name, because type 1 rows carry a
            // DepartmentID and store HouseID -1. The CRM_HouseInfo join stays in the query but
            // feeds no column. SerialNumber and Remark2 are not selected here.
            string SQL = @"select a.ID, a.SubjectCode, a.ChargeID, c.ParamValueName ChargeName, d.SubjectName, b.ParamValueName SquareTypeName, a.BeforeBalance, a.OccurBalance, a.AfterBalance,
a.OperatorDate, a.MainID,sd.DepartmentName as HouseName,
case when isnull(a.BillNum,'')<>'' then a.BillNum else h.BillNum end as BillNum,
case when isnull(a.BillType,'')<>'' then a.BillType else h.BillType end as BillType,
case when isnull(a.BillCode,'')<>'' then a.BillCode else h.BillCode end as BillCode,
a.IsDayClosing,a.Remark,g.BillUsedID,  
case when a.IsCheck=1 then '是' else '否' end as CheckResult,a.CheckDate,ISNULL(pp.SubjectCode,'') AS LinkSubjectCode 
,case when a.IsBeginDeposit=1 then '是' else '否' end as BeginDeposit 
from Wygl_Charge_ChargeDepositDetail a with (nolock) 
left join System_Department sd with(nolock)  on sd.DepartmentID=a.DepartmentID
left join System_ParamValue b with (nolock)  on b.ParamTypeID = '30350002' and b.ParamValue = a.SquareTypeID
left join System_ParamValue c  with (nolock) on c.ParamTypeID = '30350004' and c.ParamValue = a.ChargeID
left join Wygl_Charge_SysSubject d  with (nolock) on d.SubjectCode = a.SubjectCode
left join CRM_HouseInfo e  with (nolock) on e.ID = a.HouseID
left join Bill_BillDetailBusiness f  with (nolock) on f.TableName = 'Wygl_Charge_ChargeDepositDetail' and f.BusinessID = a.ID
left join Bill_BillUsedDetail g  with (nolock) on g.ID = f.BillDetailID
left join Bill_BillUsed h  with (nolock) on h.ID = g.BillUsedID
LEFT JOIN Wygl_Charge_ChargeDepositDetail pp ON pp.ID=a.LinkID 
where isnull(a.IsCanceled,0) <> 1 and a.ChargeType=1 and a.CustomerID = " + CustomerID + @"
";
            // A RowID of zero or less lists every type 0 detail… for type 1: every uncancelled
            // type 1 detail of the customer.
            if (RowID > 0)
            {
                SQL += "and a.MainID = " + RowID + "\r\n";
            }
            SQL += SQLWhere;
            SQL += @"order by a.ChargeID, OperatorDate";
            ReturnCode rc = DataSource.Query(SQL, null, dt);
            if (rc.Code <= 0)
            {
                throw new Exception(rc.Summary);
            }
            return dt;
        }
        /// <summary>
        /// 新增押金
        /// </summary>
        /// <param name="ParamString"></param>
        //可选择性
        public void AddDeposit(string ParamString)
        {
            // ParamString holds several deposits, split by '※'. Each deposit is a list of
            // key/value pairs split by '§', with '￡' between key and value. For example,
            // "CustomerID￡9§ChargeID￡5§Balance￡100※CustomerID￡9§ChargeID￡6§Balance￡50" makes two
            // AddBalance calls, one for 100 and one for 50.
            string AllString = ParamString;
            //分割
            string[] AllColumns = AllString.Split('※');
            //对象的字典属性
            Hashtable item = null;
            //添加一个数据 houseID,chargeID,squaretypeID,Operatordate,BillType,BillNumber,DealUserID,Balance,UserID,DelesToConfireID,TableName,BusinessID
            foreach (string s in AllColumns)
            {
                // A fresh table per deposit stops keys from one deposit leaking into the next.
                item = new Hashtable();
                //分割出各个属性
                string[] properties = s.Split('§');
                foreach (string p in properties)
                {
                    string[] pKeyValue = p.Split('￡');
                    // Hashtable.Add throws when a key repeats inside one deposit. A pair with no
                    // '￡' throws an IndexOutOfRangeException. Either failure stops the loop, and
                    // deposits already processed stay saved, because each AddBalance commits on
                    // its own.
                    item.Add(pKeyValue[0], pKeyValue[1]);
                }

                // A key that is missing from the pair list gives a null from the Hashtable, which
                // is handed to CNullToStr.
                string HouseID = PublicFuction.CNullToStr(item["HouseID"]);
                // This local shadows the instance field. Each parsed deposit uses its own
                // customer, whatever customer this instance was built with.
                string CustomerID = PublicFuction.CNullToStr(item["CustomerID"]);
                string ChargeID = PublicFuction.CNullToStr(item["ChargeID"]);
                string SquareTypeID = PublicFuction.CNullToStr(item["SquareTypeID"]);
                string OperatorDate = PublicFuction.CNullToStr(item["OperatorDate"]);
                string BillType = PublicFuction.CNullToStr(item["BillType"]);
                string BillNum = PublicFuction.CNullToStr(item["BillNumber"]);
                string DealUserID = PublicFuction.CNullToStr(item["DealUserID"]);
                // decimal.Parse below needs this text to be a number, so Balance is in effect a
                // required key.
                string Balance = PublicFuction.CNullToStr(item["Balance"]);
                string UserID = PublicFuction.CNullToStr(item["UserID"]);
                string SubjectCode = PublicFuction.CNullToStr(item["SubjectCode"]);
                string BusinessTableName = PublicFuction.CNullToStr(item["BusinessTableName"]);
                string BusinessID = PublicFuction.CNullToStr(item["BusinessID"]);
                string BillCode = PublicFuction.CNullToStr(item["BillCode"]);
                ChargeDepositSingle myCharge = new ChargeDepositSingle(CustomerID);
                // Passes ContractID 0 and an empty remark. The other values come straight from the
                // parsed text, including DealUserID and the optional business table and ID for the
                // reference row.
                myCharge.AddBalance(ChargeID, SquareTypeID, SubjectCode, decimal.Parse(Balance), BillType, BillNum, UserID, HouseID, OperatorDate, DealUserID, BusinessTableName, BusinessID, 0, "", BillCode);
            }
        }
        //不可选择性
        public void AddBalance(string HouseID, string ChargeID, string SquareTypeID, string SubjectCode, decimal OccurBalance, string BillType, string BillNum, string UserID, long ContractID, string Remark, string OperatorDate, string BillCode)
        {
            // Fills in an empty PayBankValueID and isBeginDeposit 0, then goes through the
            // 14-argument overload to the full AddBalance.
            AddBalance(HouseID, ChargeID, SquareTypeID, SubjectCode, OccurBalance, BillType, BillNum, UserID, ContractID, Remark, OperatorDate, BillCode, "", 0);
        }

        //兼容换楼
        public void AddBalance(string HouseID, string ChargeID, string SquareTypeID, string SubjectCode, decimal OccurBalance, string BillType, string BillNum, string UserID, long ContractID, string Remark)
        {
            // Used where no operation date or bill code is given. It books the deposit on today's
            // local date in yyyy-MM-dd form, uses UserID as the dealing user and writes no
            // business reference.
            AddBalance(ChargeID, SquareTypeID, SubjectCode, OccurBalance, BillType, BillNum, UserID, HouseID, System.DateTime.Today.ToString("yyyy-MM-dd"), UserID, string.Empty, string.Empty, ContractID, Remark, "");
        }

        /// <summary>
        /// 兼容结账收款接口
        /// </summary>
        /// <param name="HouseID"></param>
        /// <param name="ChargeID"></param>
        /// <param name="SquareTypeID"></param>
        /// <param name="SubjectCode"></param>
        /// <param name="OccurBalance"></param>
        /// <param name="BillType"></param>
        /// <param name="BillNum"></param>
        /// <param name="UserID"></param>
        /// <param name="ContractID"></param>
        /// <param name="Remark"></param>
        /// <param name="OperatorDate"></param>
        /// <param name="BillCode"></param>
        /// <param name="PayBankValueID"></param>
        public void AddBalance(string HouseID, string ChargeID, string SquareTypeID, string SubjectCode, decimal OccurBalance, string BillType, string BillNum, string UserID, long ContractID, string Remark, string OperatorDate, string BillCode, string PayBankValueID, int isBeginDeposit)
        {
            // Maps the house-first argument order onto the full overload. It reuses UserID as
            // DealUserID and leaves the business table and ID empty, so no
            // Wygl_Charge_Business_RefDetail row is written.
            AddBalance(ChargeID, SquareTypeID, SubjectCode, OccurBalance, BillType, BillNum, UserID, HouseID, OperatorDate, UserID, string.Empty, string.Empty, ContractID, Remark, BillCode, PayBankValueID, isBeginDeposit);
        }

        /// <summary>
        /// 零星收费收取押金
        /// </summary>
        /// <param name="HouseID"></param>
        /// <param name="ChargeID"></param>
        /// <param name="SquareTypeID"></param>
        /// <param name="SubjectCode"></param>
        /// <param name="OccurBalance"></param>
        /// <param name="BillType"></param>
        /// <param name="BillNum"></param>
        /// <param name="UserID"></param>
        /// <param name="ContractID"></param>
        /// <param name="Remark"></param>
        /// <param name="OperatorDate"></param>
        /// <param name="BillCode"></param>
        /// <param name="PayBankValueID"></param>
        /// <param name="PayBankName"></param>
        /// <param name="isBeginDeposit"></param>
        public void AddBalanceOdd(string HouseID, string ChargeID, string SquareTypeID, string SubjectCode, decimal OccurBalance, string BillType, string BillNum,string UserID, long ContractID, string Remark, string OperatorDate, string BillCode, string PayBankValueID,string PayBankName,int isBeginDeposit,string euDepartmentID,string euTitle,string CWCompanyCode,string CWCompanyName,string CWCode,string CWName)
        {
            // Forwards to the full type 1 overload with the HouseID argument in the DepartmentID
            // position. The value passed as the first argument is therefore stored as the
            // deposit's DepartmentID, and the house is written as -1.
            AddBalanceOdd(ChargeID, SquareTypeID, SubjectCode, OccurBalance, BillType, BillNum, UserID, HouseID, OperatorDate, UserID, string.Empty, string.Empty, ContractID, Remark, BillCode, PayBankValueID, PayBankName, isBeginDeposit, euDepartmentID, euTitle, CWCompanyCode,CWCompanyName,CWCode,CWName);
        }
        //完全定义类型
        public void AddBalance(string ChargeID, string SquareTypeID, string SubjectCode, decimal OccurBalance, string BillType, string BillNum, string UserID, string HouseID, string OperatorDate, string DealUserID, string BusinessTableName, string BusinessID, long ContractID, string Remark, string BillCode)
        {
            // Adds an empty PayBankValueID and isBeginDeposit 0, so no bank lookup runs in the
            // full overload.
            AddBalance(ChargeID, SquareTypeID, SubjectCode, OccurBalance, BillType, BillNum, UserID, HouseID, OperatorDate, DealUserID, BusinessTableName, BusinessID, ContractID, Remark, BillCode, "", 0);
        }

        /// <summary>
        /// 零星收费收取押金
        /// </summary>
        /// <param name="ChargeID"></param>
        /// <param name="SquareTypeID"></param>
        /// <param name="SubjectCode"></param>
        /// <param name="OccurBalance"></param>
        /// <param name="BillType"></param>
        /// <param name="BillNum"></param>
        /// <param name="UserID"></param>
        /// <param name="DepartmentID"></param>
        /// <param name="OperatorDate"></param>
        /// <param name="DealUserID"></param>
        /// <param name="BusinessTableName"></param>
        /// <param name="BusinessID"></param>
        /// <param name="ContractID"></param>
        /// <param name="Remark"></param>
        /// <param name="BillCode"></param>
        /// <param name="PayBankValueID"></param>
        /// <param name="PayBankName"></param>
        /// <param name="isBeginDeposit"></param>
        /// <param name="euDepartmentID"></param>
        /// <param name="euTitle"></param>
        public void AddBalanceOdd(string ChargeID, string SquareTypeID, string SubjectCode, decimal OccurBalance, string BillType, string BillNum, string UserID, string DepartmentID, string OperatorDate, string DealUserID, string BusinessTableName, string BusinessID, long ContractID, string Remark, string BillCode, string PayBankValueID,string PayBankName, int isBeginDeposit,string euDepartmentID,string euTitle,string CWCompanyCode,string CWCompanyName,string CWCode,string CWName)
        {
            // A bill code equal to the marker text 空 is cleared to an empty string before it is
            // stored or sent to the bill procedures.
            if (BillCode == "空")
            {
                BillCode = "";
            }
            //记录业务关系
            ParameterList pl = new ParameterList();
            ReturnCode rc = new ReturnCode();
            // Every type 1 detail is written as entering the account, so it always counts toward
            // AddSum and SubtractSum below.
            string isEnterAccount = "1";
            try
            {
                //付款行名称
                string txtSQL = @"DECLARE @PayBankName VARCHAR(1000),@PayBankNo VARCHAR(1000) 
";
                // The bank name and number come from the arguments, escaped with CStrToSqlStr. The
                // type 0 path looks them up from a parameter ID instead.
                txtSQL += @"set @PayBankName ='" + PublicFuction.CStrToSqlStr(PayBankName) + @"'  
set @PayBankNo ='" + PublicFuction.CStrToSqlStr(PayBankValueID) + @"'  
";
                txtSQL += " begin transaction " + "\r\n";
                txtSQL += @"--插入
";
                // Each call creates a new main row of ChargeType 1 with Balance equal to the
                // amount and HouseID -1. One deposit row therefore matches one receipt.
                // DepartmentID and CustomerID go in as bare literals and must be numeric.
                txtSQL += "insert into Wygl_Charge_ChargeDeposit (ChargeType,CustomerID, ChargeID, Balance,DepartmentID,ContractID,HouseID) values (1," + CustomerID + ", " + ChargeID + ", " + OccurBalance + "," + DepartmentID + "," + ContractID.ToString() + ",-1)\r\n";
                txtSQL += " if @@error <> 0 goto ERROR_HANDLER " + "\r\n";

                // @MainID takes the identity of the row just inserted. That is why this SELECT
                // must come straight after the insert. The closing hour is read from a system
                // parameter, and 0 or values outside 0..24 fall back to 24. If the current hour is
                // below it, the detail belongs to OperatorDate's own day, otherwise to the next
                // day. With a closing hour of 18, a call at 19:05 books the next day and one at
                // 17:30 books the same day.
                txtSQL += @"declare @MainID bigint
select @MainID = SCOPE_IDENTITY()
declare @DailyClosingHour int --日结时间 
declare @DailyClosingDay varchar(10) --日结日期 
select @DailyClosingHour = ParamValue from System_ParamValue  with (nolock)  where ParamTypeID='10000000' and paramValueID = '91' 
if (@DailyClosingHour = 0 or @DailyClosingHour = null or @DailyClosingHour > 24 or @DailyClosingHour < 0) 
begin 
     set @DailyClosingHour = 24 
end 
if(convert(int,convert(varchar(2),getdate(),114)) < @DailyClosingHour) 
begin 
     set @DailyClosingDay = convert(varchar(10),'" + OperatorDate + @"',120) 
end 
else 
begin 
     set @DailyClosingDay = convert(varchar(10),dateadd(d,1,'" + OperatorDate + @"'),120) 
end ";

                // The detail row records BeforeBalance 0 and AfterBalance equal to the amount,
                // since its main row was just created. The finance company and code fields and the
                // euTitle and euDepartmentID values are stored only on this type 1 detail.
                txtSQL += "insert into Wygl_Charge_ChargeDepositDetail (CW_CompanyCode,CW_CompanyName,CW_Code,CW_Name,euTitle,euDepartmentID,ChargeType,CustomerID, ChargeID, SubjectCode, SquareTypeID, BeforeBalance, OccurBalance, AfterBalance, UserID, MainID, HouseID,DepartmentID, OperatorDate,DailyClosingDay,Remark,IsEnterAccount,BillNum,BillType,BillCode,PayBankName,PayBankNo,IsBeginDeposit)" +
                    "values ('" + PublicFuction.CStrToSqlStr(CWCompanyCode) + "','" + PublicFuction.CStrToSqlStr(CWCompanyName) + "','" + PublicFuction.CStrToSqlStr(CWCode) + "','" + PublicFuction.CStrToSqlStr(CWName) + "','" + PublicFuction.CStrToSqlStr(euTitle) + "','" + PublicFuction.CStrToSqlStr(euDepartmentID) + "',1," + CustomerID + ", " + ChargeID + ", '" + SubjectCode + "', '" + SquareTypeID + "', 0, " + OccurBalance + ", " + OccurBalance + ", " + UserID + ", @MainID, " + -1 + "," + DepartmentID + ", '" + OperatorDate + "',@DailyClosingDay,'" + PublicFuction.CStrToSqlStr(Remark) + "', '" + isEnterAccount + "', '" + PublicFuction.CStrToSqlStr(BillNum) + "', '" + PublicFuction.CStrToSqlStr(BillType) + "', '" + PublicFuction.CStrToSqlStr(BillCode) + "',@PayBankName,@PayBankNo,'" + isBeginDeposit + "')\r\n";
                txtSQL += " if @@error <> 0 goto ERROR_HANDLER " + "\r\n";

                // @ID must be read right after the detail insert, so it points at the detail row.
                // The sums cover only uncancelled, entered details of this main row. Details of
                // +500, -200 and -100 give AddSum 500 and SubtractSum -300. AddDate is set to
                // OperatorDate.
                txtSQL += @"declare @ID bigint
select @ID = SCOPE_IDENTITY()
declare @AddSum decimal(14,2)
declare @SubtractSum decimal(14,2)
select @AddSum = isnull(sum(OccurBalance),0) from Wygl_Charge_ChargeDepositDetail  with (nolock)  where MainID = @MainID and OccurBalance > 0 and isnull(IsCanceled, 0) <> 1 and IsEnterAccount = 1
select @SubtractSum = isnull(sum(OccurBalance),0) from Wygl_Charge_ChargeDepositDetail  with (nolock)  where MainID = @MainID and OccurBalance < 0 and isnull(IsCanceled, 0) <> 1 and IsEnterAccount = 1
update Wygl_Charge_ChargeDeposit set AddSum = @AddSum, SubtractSum = @SubtractSum, AddDate = '" + OperatorDate + @"' where ID = @MainID
 if @@error <> 0 goto ERROR_HANDLER 
";
                // This runs only for a negative amount. Because the main row was created with
                // Balance equal to the amount, any negative amount leaves it below zero. The batch
                // then rolls back and selects -1, which the C# check below turns into an
                // exception.
                txtSQL += " if (" + OccurBalance + "<0) and exists(select 1 from Wygl_Charge_ChargeDeposit with(nolock) where ID =@MainID and Balance<0 )\r\n\tbegin\r\n ROLLBACK TRANSACTION \r\n select -1 ID  \r\n return \r\n\tend\r\n";

                #region 插入关联关系
                // The reference row ties the new detail to the calling business record. It is only
                // written when both the table name and ID are given. BusinessID is inserted
                // unquoted, so it must be numeric.
                if (BusinessTableName.Length > 0 && BusinessID.Length > 0)
                {
                    txtSQL += @"INSERT INTO Wygl_Charge_Business_RefDetail (BusinessTableName, BusinessID, ReferTableName, ReferID)
";
                    txtSQL += @"VALUES ('" + BusinessTableName + "', " + BusinessID + ", 'Wygl_Charge_ChargeDepositDetail',@ID)";
                    txtSQL += " if @@error <> 0 goto ERROR_HANDLER " + "\r\n";
                }
                #endregion
                // The new detail ID is selected before the bill statements. It is the value the C#
                // side tests for being negative.
                txtSQL += " select @ID ID " + "\r\n";
                DataTable dt = new DataTable();
                string sqlBill = "";
                //如果是单据收款，则插入一条单据流水
                if (BillType.Length > 0 && BillNum.Length > 0)
                {
                    //*******收款说明*****
                    string content = string.Empty;
                    // These two lookups run right away on their own connection calls, outside the
                    // batch's transaction. They only build the bill's description text: the
                    // subject name followed by the charge item name in brackets, so subject A with
                    // item B gives "A[B]". A missing name just leaves its part out.
                    DataTable subjectdt = new DataTable();
                    DataSource.Query(@"select SubjectName from Wygl_Charge_SysSubject  with (nolock) where SubjectCode = '" + SubjectCode + "'", null, subjectdt);
                    if (subjectdt.Rows.Count > 0)
                    {
                        content = content + subjectdt.Rows[0][0].ToString();
                    }
                    subjectdt = new DataTable();
                    DataSource.Query(@"select ParamValueName ChargeItemName from System_ParamValue  with (nolock) where ParamTypeID = '30350004' and ParamValue = '" + ChargeID + "'", null, subjectdt);
                    if (subjectdt.Rows.Count > 0)
                    {
                        content = content + "[" + subjectdt.Rows[0][0].ToString() + "]";
                    }
                    // The bill usage is recorded inside the same transaction. @BusinessID=@ID
                    // links it to the new detail row. HouseID is sent as 0 because type 1 deposits
                    // have no house, and the operator log entry follows in the same batch.
                    sqlBill = " exec Charge_Bill_AddUsedDetail @BillType='" + PublicFuction.CStrToSqlStr(BillType) + "',@BillNum='" + PublicFuction.CStrToSqlStr(BillNum) + "',@BillCode='" + PublicFuction.CStrToSqlStr(BillCode) + "',@CustomerID='" + CustomerID + "'";
                    sqlBill += ",@HouseID=0,@ChargeItemID=" + ChargeID + ",@ChargeID=" + ChargeID + ",@SubjectCode='" + SubjectCode + "',@Amount=1,@Price=" + OccurBalance + "";
                    sqlBill += ",@BillFund=" + OccurBalance + ",@Content='" + content + "',@Remark='" + PublicFuction.CStrToSqlStr(Remark) + "',@TotalRemark='" + PublicFuction.CStrToSqlStr(Remark) + "',@UserID=" + UserID + "";
                    sqlBill += ",@OpUserID=" + DealUserID + ",@OperatorDate='" + OperatorDate + "',@TableName='Wygl_Charge_ChargeDepositDetail',@BusinessID=@ID";
                    sqlBill += " EXEC Wygl_Charge_BillOperatorLog @BillNum='" + PublicFuction.CStrToSqlStr(BillNum) + "',@BillType='" + PublicFuction.CStrToSqlStr(BillType) + "',@BillCode='" + PublicFuction.CStrToSqlStr(BillCode) + "',@OpUserID=" + UserID + ",@OpDetail='零星收费收取' ";
                }
                txtSQL += sqlBill;
                //执行语句
                txtSQL += "commit transaction " + "\r\n";
                // The return after the commit keeps the success path from falling through to the
                // rollback label. Any "goto ERROR_HANDLER" skips the commit and undoes the whole
                // batch.
                txtSQL += "return " + "\r\n";
                txtSQL += "ERROR_HANDLER: " + "\r\n";
                txtSQL += "	ROLLBACK TRANSACTION " + "\r\n";
                // Success codes above zero still need the row check, because the negative-balance
                // refusal is a normal result set, not an error.
                rc = DataSource.Query(txtSQL, null, dt);
                if (rc.Code <= 0)
                {
                    throw new Exception(rc.Summary);
                }
                else
                {
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        // Only a negative first value means the balance rule refused the change.
                        // If the error path ran, nothing was selected and this check is skipped.
                        if (PublicFuction.CNullToInt64(dt.Rows[0][0]) < 0)
                        {
                            throw new Exception("该操作将导致押金余额为负,不允许操作");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the negative-balance refusal, reaches callers as a
                // plain Exception with the original message.
                throw new Exception(ex.Message);
            }
        }
        //完全定义类型
        public void AddBalance(string ChargeID, string SquareTypeID, string SubjectCode, decimal OccurBalance, string BillType, string BillNum, string UserID, string HouseID, string OperatorDate, string DealUserID, string BusinessTableName, string BusinessID, long ContractID, string Remark, string BillCode, string PayBankValueID, int isBeginDeposit)
        {
            if (BillCode == "空")
            {
                BillCode = "";
            }
            //记录业务关系
            ParameterList pl = new ParameterList();
            ReturnCode rc = new ReturnCode();
            // Subject 300135 is stored with IsEnterAccount 0 and all other subjects with 1. That
            // keeps 300135 details out of AddSum and SubtractSum and puts the amount into
            // FrozenHangSum instead of Balance.
            string isEnterAccount = string.Empty;
            //定金不入帐
            if (SubjectCode.Equals("300135"))
            {
                isEnterAccount = "0";
            }
            else
            {
                isEnterAccount = "1";
            }
            try
            {
                //付款行名称
                string txtSQL = @"DECLARE @PayBankName VARCHAR(1000),@PayBankNo VARCHAR(1000) 
";
                // Without a PayBankValueID both bank variables stay NULL. With one, they are
                // filled from parameter type 25051530, with the name from ParamValueName and the
                // number from ParamText. No match also leaves NULL.
                if (!string.IsNullOrEmpty(PayBankValueID))
                {
                    txtSQL += "SELECT @PayBankName=ParamValueName,@PayBankNo=ParamText FROM dbo.System_ParamValue  with (nolock) WHERE ParamTypeID=25051530 AND ParamValueID=" + PayBankValueID + " \r\n";
                }
                //装修押金或定金增加施工单位编码与名称
                txtSQL += @"  DECLARE @CW_Code VARCHAR(1000)  DECLARE @CW_CodeName VARCHAR(1000)  SELECT @CW_Code=''  SELECT @CW_CodeName=''  select @CW_Code=CW_Code,@CW_CodeName=CW_Name  from CRM_HouseInfo with (nolock) where ID = " + HouseID + " ";
                // The declarations and the house lookup before this line run outside the
                // transaction. Everything after it either commits together or is rolled back
                // together.
                txtSQL += " begin transaction " + "\r\n";
                txtSQL += @"--插入
";
                // For subject 300135 the amount goes into FrozenHangSum and Balance is not set on
                // the new main row. For other subjects it goes into Balance. Both branches create
                // a new type 0 main row tied to the house and contract.
                if (SubjectCode.Equals("300135"))
                {
                    //定金不入账
                    txtSQL += "insert into Wygl_Charge_ChargeDeposit (CustomerID, ChargeID, FrozenHangSum,HouseID,ContractID) values (" + CustomerID + ", " + ChargeID + ", " + OccurBalance + "," + HouseID + "," + ContractID.ToString() + ")\r\n";
                }
                else
                {
                    txtSQL += "insert into Wygl_Charge_ChargeDeposit (CustomerID, ChargeID, Balance,HouseID,ContractID) values (" + CustomerID + ", " + ChargeID + ", " + OccurBalance + "," + HouseID + "," + ContractID.ToString() + ")\r\n";
                }

                txtSQL += " if @@error <> 0 goto ERROR_HANDLER " + "\r\n";

                // Same daily-closing rule as in AddBalanceOdd. The closing hour comes from the
                // system parameter, and if the current hour is at or past it, the detail is booked
                // on the day after OperatorDate.
                txtSQL += @"declare @MainID bigint
select @MainID = SCOPE_IDENTITY()
declare @DailyClosingHour int --日结时间 
declare @DailyClosingDay varchar(10) --日结日期 
select @DailyClosingHour = ParamValue from System_ParamValue   with (nolock) where ParamTypeID='10000000' and paramValueID = '91' 
if (@DailyClosingHour = 0 or @DailyClosingHour = null or @DailyClosingHour > 24 or @DailyClosingHour < 0) 
begin 
     set @DailyClosingHour = 24 
end 
if(convert(int,convert(varchar(2),getdate(),114)) < @DailyClosingHour) 
begin 
     set @DailyClosingDay = convert(varchar(10),'" + OperatorDate + @"',120) 
end 
else 
begin 
     set @DailyClosingDay = convert(varchar(10),dateadd(d,1,'" + OperatorDate + @"'),120) 
end ";

                // BeforeBalance is 0 and AfterBalance equals the amount, because the main row is
                // new. CW_Code and CW_Name are copied from the house row read before the
                // transaction, and stay '' when the house has none.
                txtSQL += "insert into Wygl_Charge_ChargeDepositDetail (CustomerID, ChargeID, SubjectCode, SquareTypeID, BeforeBalance, OccurBalance, AfterBalance, UserID, MainID, HouseID, OperatorDate,DailyClosingDay,Remark,IsEnterAccount,BillNum,BillType,BillCode,PayBankName,PayBankNo,IsBeginDeposit,CW_Code,CW_Name)" +
                    "values (" + CustomerID + ", " + ChargeID + ", '" + SubjectCode + "', '" + SquareTypeID + "', 0, " + OccurBalance + ", " + OccurBalance + ", " + UserID + ", @MainID, " + HouseID + ", '" + OperatorDate + "',@DailyClosingDay,'" + PublicFuction.CStrToSqlStr(Remark) + "', '" + isEnterAccount + "', '" + PublicFuction.CStrToSqlStr(BillNum) + "', '" + PublicFuction.CStrToSqlStr(BillType) + "', '" + PublicFuction.CStrToSqlStr(BillCode) + "',@PayBankName,@PayBankNo,'" + isBeginDeposit + "',@CW_Code,@CW_CodeName)\r\n";
                txtSQL += " if @@error <> 0 goto ERROR_HANDLER " + "\r\n";

                // @ID holds the new detail's identity. The sums skip details with IsEnterAccount
                // 0, so a 300135 receipt leaves AddSum at 0 even though its detail row exists.
                txtSQL += @"declare @ID bigint
select @ID = SCOPE_IDENTITY()
declare @AddSum decimal(14,2)
declare @SubtractSum decimal(14,2)
select @AddSum = isnull(sum(OccurBalance),0) from Wygl_Charge_ChargeDepositDetail  with (nolock)  where MainID = @MainID and OccurBalance > 0 and isnull(IsCanceled, 0) <> 1 and IsEnterAccount = 1
select @SubtractSum = isnull(sum(OccurBalance),0) from Wygl_Charge_ChargeDepositDetail  with (nolock)  where MainID = @MainID and OccurBalance < 0 and isnull(IsCanceled, 0) <> 1 and IsEnterAccount = 1
update Wygl_Charge_ChargeDeposit set AddSum = @AddSum, SubtractSum = @SubtractSum, AddDate = '" + OperatorDate + @"' where ID = @MainID
 if @@error <> 0 goto ERROR_HANDLER 
";
                // A negative amount makes the new row's Balance negative, and the batch rolls back
                // with -1. This holds for every subject except 300135, whose amount never reaches
                // Balance.
                txtSQL += " if (" + OccurBalance + "<0) and exists(select 1 from Wygl_Charge_ChargeDeposit with(nolock) where ID =@MainID and Balance<0 )\r\n\tbegin\r\n ROLLBACK TRANSACTION \r\n select -1 ID  \r\n return \r\n\tend\r\n";

                #region 插入关联关系
                // Written only when the caller passes both a business table name and ID. The
                // overloads that forward empty strings never create this link.
                if (BusinessTableName.Length > 0 && BusinessID.Length > 0)
                {
                    txtSQL += @"INSERT INTO Wygl_Charge_Business_RefDetail (BusinessTableName, BusinessID, ReferTableName, ReferID)
";
                    txtSQL += @"VALUES ('" + BusinessTableName + "', " + BusinessID + ", 'Wygl_Charge_ChargeDepositDetail',@ID)";
                    txtSQL += " if @@error <> 0 goto ERROR_HANDLER " + "\r\n";
                }
                #endregion

                //批量收款后更新客户部门
                if (CustomerID != "" && HouseID != "")
                {
                    // After a receipt, the customer's DepartmentID is reset to that of an ancestor
                    // of the house. That ancestor is the element that dbo.Get_StrArrayStrOfIndex
                    // returns at index 3 of the house's ancestor path with its own ID added. When
                    // the lookup finds nothing, @fDepartmentID keeps its initial '', and '' is
                    // written.
                    txtSQL += @" declare  @PrecinctID bigint, @fDepartmentID varchar(1000)=''  select @PrecinctID = dbo.Get_StrArrayStrOfIndex(AncestorID+convert(varchar,ID)+'|','|',3) from CRM_HouseInfo where ID='" + HouseID + "'";
                    txtSQL += @" select @fDepartmentID = DepartmentID from CRM_HouseInfo  with (nolock)  where ID = @PrecinctID";
                    txtSQL += @" update Wygl_Tenement_CustomerInfo set DepartmentID=@fDepartmentID where ID='" + CustomerID + "'";
                }


                // The detail ID is selected last before the bill statements, and the C# side
                // checks it for a negative refusal.
                txtSQL += " select @ID ID " + "\r\n";
                DataTable dt = new DataTable();
                string sqlBill = "";
                //如果是单据收款，则插入一条单据流水
                if (BillType.Length > 0 && BillNum.Length > 0)
                {
                    //*******收款说明*****
                    string content = string.Empty;
                    // This reads names outside the transaction to build the bill content text
                    // "Subject[Item]". It is the same lookup as in AddBalanceOdd.
                    DataTable subjectdt = new DataTable();
                    DataSource.Query(@"select SubjectName from Wygl_Charge_SysSubject  with (nolock) where SubjectCode = '" + SubjectCode + "'", null, subjectdt);
                    if (subjectdt.Rows.Count > 0)
                    {
                        content = content + subjectdt.Rows[0][0].ToString();
                    }
                    subjectdt = new DataTable();
                    DataSource.Query(@"select ParamValueName ChargeItemName from System_ParamValue  with (nolock) where ParamTypeID = '30350004' and ParamValue = '" + ChargeID + "'", null, subjectdt);
                    if (subjectdt.Rows.Count > 0)
                    {
                        content = content + "[" + subjectdt.Rows[0][0].ToString() + "]";
                    }
                    // Unlike the type 1 path, the bill usage gets the real HouseID. The log entry
                    // names this operation as a deposit receipt.
                    sqlBill = " exec Charge_Bill_AddUsedDetail @BillType='" + PublicFuction.CStrToSqlStr(BillType) + "',@BillNum='" + PublicFuction.CStrToSqlStr(BillNum) + "',@BillCode='" + PublicFuction.CStrToSqlStr(BillCode) + "',@CustomerID='" + CustomerID + "'";
                    sqlBill += ",@HouseID=" + HouseID + ",@ChargeItemID=" + ChargeID + ",@ChargeID=" + ChargeID + ",@SubjectCode='" + SubjectCode + "',@Amount=1,@Price=" + OccurBalance + "";
                    sqlBill += ",@BillFund=" + OccurBalance + ",@Content='" + content + "',@Remark='" + PublicFuction.CStrToSqlStr(Remark) + "',@TotalRemark='" + PublicFuction.CStrToSqlStr(Remark) + "',@UserID=" + UserID + "";
                    sqlBill += ",@OpUserID=" + DealUserID + ",@OperatorDate='" + OperatorDate + "',@TableName='Wygl_Charge_ChargeDepositDetail',@BusinessID=@ID";
                    sqlBill += " EXEC Wygl_Charge_BillOperatorLog @BillNum='" + PublicFuction.CStrToSqlStr(BillNum) + "',@BillType='" + PublicFuction.CStrToSqlStr(BillType) + "',@BillCode='" + PublicFuction.CStrToSqlStr(BillCode) + "',@OpUserID=" + UserID + ",@OpDetail='押金收取' ";
                }
                txtSQL += sqlBill;
                //执行语句
                txtSQL += "commit transaction " + "\r\n";
                txtSQL += "return " + "\r\n";
                txtSQL += "ERROR_HANDLER: " + "\r\n";
                txtSQL += "	ROLLBACK TRANSACTION " + "\r\n";
                // The whole batch is one round trip. On rejection the table holds one -1 row, on
                // success the new detail ID.
                rc = DataSource.Query(txtSQL, null, dt);
                if (rc.Code <= 0)
                {
                    throw new Exception(rc.Summary);
                }
                else
                {
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        if (PublicFuction.CNullToInt64(dt.Rows[0][0]) < 0)
                        {
                            throw new Exception("该操作将导致押金余额为负,不允许操作");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 押金冲销（线上线下定金 不可冲销）
        /// </summary>
        /// <param name="RowID"></param>
        /// <param name="OpType">标志字段 1：核销后的冲销操作 2：交账后的冲销操作</param>
        public void Cancel(string RowID, string OpType, string UserID)
        {
            // Cancellation runs entirely in the stored procedure. This method only maps its
            // negative result codes to messages.
            ParameterList pl = new ParameterList();
            pl.addParameter("@RowID", SqlDbType.BigInt, 0, RowID);
            pl.addParameter("@BillFlag", SqlDbType.VarChar, 2, OpType);
            pl.addParameter("@UserID", SqlDbType.Int, 0, UserID);
            ReturnCode rc = DataSource.RunProc("Charge_Calc_ChargeDepositCancel", pl);
            // Only negative codes count as failure here, whereas the query-based methods also
            // treat 0 as failure. A code of 0 from this procedure passes silently.
            if (rc.Code < 0)
            {
                if (rc.Code == -2)
                {
                    throw new Exception("已交账无法冲销！");
                }
                if (rc.Code == -3)
                {
                    throw new Exception("已核销无法冲销！");
                }
                if (rc.Code == -4)
                {
                    throw new Exception("这笔业务存在后续操作，无法冲销！");
                }
                if (rc.Code == -5)
                {
                    throw new Exception("此业务对应的预收款业务后有预收款结转、预收款退款、预收款转出，必须先冲销对应的预收款后面的操作！");
                }
                if (rc.Code == -6)
                {
                    throw new Exception("该明细已传输NC收款单，不允许冲销！");
                }
                // Negative codes other than -2 to -6 surface the procedure's own summary text.
                throw new Exception(rc.Summary);
            }
        }
        /// <summary>
        /// 收款修改
        /// </summary>
        /// <param name="RowID"></param>
        /// <param name="SquareTypeID"></param>
        /// <param name="SubjectCode"></param>
        /// <param name="OccurBalance"></param>
        /// <param name="BillType"></param>
        /// <param name="BillNum"></param>
        /// <param name="UserID"></param>
        /// <param name="OperatorDate"></param>
        /// <param name="Remark"></param>
        /// <param name="BillCode"></param>
        public void UpdateBalance(string RowID, string SquareTypeID, string SubjectCode, decimal OccurBalance, string BillType, string BillNum, string UserID, string OperatorDate, string Remark, string BillCode)
        {
            //记录业务关系
            ParameterList pl = new ParameterList();
            // RowID is the ID of the main deposit row, not of a detail row. Each call appends one
            // adjustment detail to that row.
            ReturnCode rc = new ReturnCode();
            //当前指定的扣除类型，存储的是负数
            if (SubjectCode.Equals("302002"))
            {
                // For subject 302002 the caller passes a positive amount and the code stores it as
                // a negative one. Passing 80 records -80.
                OccurBalance = OccurBalance * -1;
            }
            // Before the update, the batch reads house, customer, charge item and the current
            // balance from the main row. The same values return at the end for the bill steps. The
            // daily-closing day is worked out as in AddBalance, from OperatorDate and the current
            // hour.
            try
            {
                //修改记录的操作
                string txtSQL = " begin transaction " + @"--前余额
declare @DailyClosingHour int --日结时间 
declare @DailyClosingDay varchar(10) --日结日期 
select @DailyClosingHour = ParamValue from System_ParamValue with (nolock)  where ParamTypeID='10000000' and paramValueID = '91' 
if (@DailyClosingHour = 0 or @DailyClosingHour = null or @DailyClosingHour > 24 or @DailyClosingHour < 0) 
begin 
     set @DailyClosingHour = 24 
end 
if(convert(int,convert(varchar(2),getdate(),114)) < @DailyClosingHour) 
begin 
     set @DailyClosingDay = convert(varchar(10),'" + OperatorDate + @"',120) 
end 
else 
begin 
     set @DailyClosingDay = convert(varchar(10),dateadd(d,1,convert(datetime,'" + OperatorDate + @"')),120) 
end 
declare @BeforeBalance decimal(9,2)
declare @CustomerID bigint
declare @HouseID bigint
declare @ChargeID int ,@BusinessID bigint 
select @HouseID = HouseID,@CustomerID = CustomerID, @ChargeID = ChargeID, @BeforeBalance = Balance from Wygl_Charge_ChargeDeposit with (nolock)  where ID = " + RowID + @"
";
                //修改类型
                if (SubjectCode.Equals("302002"))
                {
                    //扣除金额不小于0
                    txtSQL += " IF EXISTS(SELECT 1 FROM Wygl_Charge_ChargeDeposit  with (nolock) WHERE ID = " + RowID + " AND Balance" + OccurBalance + "<0)\r\nBEGIN\r\n    ROLLBACK TRANSACTION\r\n    select -1 BusinessID,-1 CustomerID,-1 HouseID,-1 ChargeID\r\n    RETURN\r\nEND\r\n";
                }
                //更新金额
                txtSQL += @"--更新
update Wygl_Charge_ChargeDeposit set Balance = Balance + " + OccurBalance + " where ID =" + RowID + "\r\n";
                // For 302002, a guard added before the update pastes the negated amount right
                // after "Balance". With 80 to deduct the text reads "Balance-80<0". A row holding
                // 50 fails that test, and the batch rolls back and selects -1 before anything
                // changes.
                txtSQL += " if @@error <> 0 goto ERROR_HANDLER " + "\r\n";
                //后余额
                txtSQL += @"--后余额
declare @AfterBalance decimal(9,2)
select @AfterBalance = Balance from Wygl_Charge_ChargeDeposit with (nolock)  where ID = " + RowID + @"
insert into Wygl_Charge_ChargeDepositDetail (CustomerID, ChargeID, SubjectCode, SquareTypeID,OperatorDate, BeforeBalance, OccurBalance, AfterBalance, UserID, MainID,DailyClosingDay,Remark,BillNum,BillType,BillCode)
values (@CustomerID, @ChargeID, '" + SubjectCode + "', '" + SquareTypeID + "','" + OperatorDate + "', @BeforeBalance, " + OccurBalance + ", @AfterBalance, " + UserID + "," + RowID + ",@DailyClosingDay,'" + PublicFuction.CStrToSqlStr(Remark) + "', '" + PublicFuction.CStrToSqlStr(BillNum) + "', '" + PublicFuction.CStrToSqlStr(BillType) + "', '" + PublicFuction.CStrToSqlStr(BillCode) + "')\r\n";
                txtSQL += " if @@error <> 0 goto ERROR_HANDLER " + "\r\n";
                // The detail is inserted after the update, so @AfterBalance holds the new balance.
                // A balance of 200 with +50 records Before 200 and After 250. The new detail's
                // identity becomes @BusinessID for the result row and the bill link.
                txtSQL += " select @BusinessID = SCOPE_IDENTITY() \r\n";

                //ADDSUM SUBTRACTSUM
                //AddSum与SubtractSum不会影响余额，所以放在第一步
                txtSQL += @"declare @AddSum decimal(9,2)
declare @SubtractSum decimal(9,2)
select @AddSum = isnull(sum(OccurBalance),0) from Wygl_Charge_ChargeDepositDetail  with (nolock) where MainID = " + RowID + " and OccurBalance > 0 and isnull(IsCanceled,0) <> 1\r\n";
                txtSQL += @"select @SubtractSum = isnull(sum(OccurBalance),0) from Wygl_Charge_ChargeDepositDetail  with (nolock) where MainID = " + RowID + " and OccurBalance < 0 and isnull(IsCanceled,0) <> 1\r\n";
                // Unlike the add methods, these sums include every uncancelled detail, whatever
                // its IsEnterAccount flag.
                txtSQL += @"update Wygl_Charge_ChargeDeposit set AddSum = @AddSum, SubtractSum = @SubtractSum where ID = " + RowID + "\r\n";
                txtSQL += " if @@error <> 0 goto ERROR_HANDLER " + "\r\n";
                //累计抵扣日期
                if (SubjectCode.Equals("302002"))
                {
                    // A deduction updates SubtractDate. Every other subject updates AddDate, both
                    // to OperatorDate.
                    txtSQL += "update Wygl_Charge_ChargeDeposit set SubtractDate = '" + OperatorDate + "' where ID = " + RowID + "\r\n";
                    txtSQL += " if @@error <> 0 goto ERROR_HANDLER " + "\r\n";
                }
                //累计余额日期
                else
                {
                    txtSQL += "update Wygl_Charge_ChargeDeposit set AddDate = '" + OperatorDate + "' where ID = " + RowID + "\r\n";
                    txtSQL += " if @@error <> 0 goto ERROR_HANDLER " + "\r\n";
                }
                //负余额操作控制 将押金的负数操作从全局性的ERROR_HANDLER中分离出来。否则可能导致余额的错误
                txtSQL += " if (" + OccurBalance + "<0) and exists(select 1 from Wygl_Charge_ChargeDeposit with(nolock) where ID = " + RowID + " and Balance<0 )\r\n\tbegin\r\n ROLLBACK TRANSACTION \r\n select -1 BusinessID,-1 CustomerID,-1 HouseID,-1 ChargeID  \r\n return \r\n\tend\r\n";
                //将业务id位置提前，因为没有业务相关的操作（例如单据核销等）必然会导致ERROR_Handler导致不能获得new_id，导致客户端判断错误
                txtSQL += "  select @BusinessID BusinessID,@CustomerID CustomerID,@HouseID HouseID,@ChargeID ChargeID \r\n";

                //执行语句
                txtSQL += "commit transaction";
                txtSQL += "\r\n return ";
                txtSQL += "\r\n ERROR_HANDLER:";
                txtSQL += "\r\n	ROLLBACK TRANSACTION ";
                // Default values for the bill step. They stay "0" when the batch returns no row,
                // for example after the error path rolled back.
                DataTable dt = new DataTable();
                string BusinessID = "0";
                string HouseID = "0";
                string ChargeID = "0";
                //执行语句
                rc = DataSource.Query(txtSQL, null, dt);
                if (rc.Code <= 0)
                {
                    throw new Exception(rc.Summary);
                }
                else
                {
                    // The -1 row from either negative guard is caught here before any value is
                    // copied out.
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        if (PublicFuction.CNullToInt64(dt.Rows[0][0]) < 0)
                        {
                            throw new Exception("该操作将导致押金余额为负,不允许操作");
                        }
                        BusinessID = dt.Rows[0][0].ToString();
                        // This writes to the instance's CustomerID field, not to a local. The
                        // customer read from the deposit row replaces the one the instance was
                        // built with.
                        CustomerID = dt.Rows[0]["CustomerID"].ToString();
                        HouseID = dt.Rows[0]["HouseID"].ToString();
                        ChargeID = dt.Rows[0]["ChargeID"].ToString();
                    }
                }
                //如果是单据收款，则插入一条单据操作
                if (BillType.Length > 0 && BillNum.Length > 0)
                {
                    //*******收款说明*****
                    string content = string.Empty;
                    DataTable subjectdt = new DataTable();
                    DataSource.Query(@"select SubjectName from Wygl_Charge_SysSubject  with (nolock) where SubjectCode = '" + SubjectCode + "'", null, subjectdt);
                    if (subjectdt.Rows.Count > 0)
                    {
                        content = content + subjectdt.Rows[0][0].ToString();
                    }
                    subjectdt = new DataTable();
                    DataSource.Query(@"select ParamValueName ChargeItemName from System_ParamValue  with (nolock) where ParamTypeID = '30350004' and ParamValue = '" + ChargeID + "'", null, subjectdt);
                    if (subjectdt.Rows.Count > 0)
                    {
                        content = content + "[" + subjectdt.Rows[0][0].ToString() + "]";
                    }
                    pl = new ParameterList();
                    pl.addParameter("@BillType", SqlDbType.VarChar, 20, BillType);
                    pl.addParameter("@BillNum", SqlDbType.VarChar, 20, BillNum);
                    pl.addParameter("@BillCode", SqlDbType.VarChar, 50, BillCode);
                    pl.addParameter("@CustomerID", SqlDbType.BigInt, 0, CustomerID);
                    pl.addParameter("@HouseID", SqlDbType.BigInt, 0, HouseID);
                    pl.addParameter("@ChargeItemID", SqlDbType.BigInt, 0, ChargeID);
                    // The bill line names the deposit's charge item through @ChargeItemID and
                    // sends "0" as @ChargeID. The insert path sends the item in both.
                    pl.addParameter("@ChargeID", SqlDbType.BigInt, 0, "0");
                    pl.addParameter("@SubjectCode", SqlDbType.VarChar, 20, SubjectCode);
                    pl.addParameter("@Amount", SqlDbType.Decimal, 0, 1);
                    pl.addParameter("@Price", SqlDbType.Decimal, 0, OccurBalance);
                    pl.addParameter("@BillFund", SqlDbType.Decimal, 0, OccurBalance);
                    pl.addParameter("@Content", SqlDbType.VarChar, 200, content);
                    pl.addParameter("@Remark", SqlDbType.VarChar, 200, "");
                    pl.addParameter("@UserID", SqlDbType.Int, 0, UserID);
                    // OperatorDate must be empty or at least ten characters long. Only its first
                    // ten characters, the date part, are sent, and a shorter non-empty value makes
                    // Substring throw.
                    pl.addParameter("@OperatorDate", SqlDbType.VarChar, 10, (OperatorDate == "") ? "" : OperatorDate.Substring(0, 10));
                    pl.addParameter("@TableName", SqlDbType.VarChar, 50, "Wygl_Charge_ChargeDepositDetail");
                    pl.addParameter("@BusinessID", SqlDbType.Int, 0, BusinessID);

                    // The bill procedures run after the batch has committed, as separate calls. If
                    // one of them fails, the exception reaches the caller, but the balance change
                    // and detail row stay saved.
                    rc = DataSource.RunProc("Charge_Bill_AddUsedDetail", pl);
                    if (rc.Code < 0)
                    {
                        throw new Exception(rc.Summary);
                    }
                    pl = new ParameterList();
                    pl.addParameter("@BillNum", SqlDbType.VarChar, 20, BillNum);
                    pl.addParameter("@BillType", SqlDbType.VarChar, 20, BillType);
                    pl.addParameter("@BillCode", SqlDbType.VarChar, 50, BillCode);
                    pl.addParameter("@OpUserID", SqlDbType.Int, 0, UserID);
                    pl.addParameter("@OpDetail", SqlDbType.VarChar, 200, "修改押金收取金额");
                    // The operator log records this as a change to the deposit receipt amount,
                    // under the same bill number, type and code.
                    rc = DataSource.RunProc("Wygl_Charge_BillOperatorLog", pl);
                    if (rc.Code < 0)
                    {
                        throw new Exception(rc.Summary);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 收款修改
        /// </summary>
        /// <param name="RowID"></param>
        /// <param name="SquareTypeID"></param>
        /// <param name="SubjectCode"></param>
        /// <param name="OccurBalance"></param>
        /// <param name="BillType"></param>
        /// <param name="BillNum"></param>
        /// <param name="UserID"></param>
        /// <param name="OperatorDate"></param>
        /// <param name="Remark"></param>
        /// <param name="BillCode"></param>
        public void UpdateBalance(string RowID, string SquareTypeID, string SubjectCode, decimal OccurBalance, string BillType, string BillNum, string UserID, string OperatorDate, string Remark, string BillCode,string PayBankNo,long customerID,int isCharge)
        {
            //记录业务关系
            ParameterList pl = new ParameterList();
            // Works like the ten-argument UpdateBalance, with three differences. Subject 302101 is
            // also treated as a deduction. An optional customer override goes into
            // PurveyCompanyID. A pay bank number and a charge flag are stored on the detail.
            ReturnCode rc = new ReturnCode();
            //当前指定的扣除类型，存储的是负数
            if (SubjectCode.Equals("302002")|| SubjectCode.Equals("302101"))
            {
                // Both 302002 and 302101 are entered as positive amounts and stored as negatives.
                OccurBalance = OccurBalance * -1;
            }
            try
            {
                //修改记录的操作
                string txtSQL = " begin transaction " + @"--前余额
declare @DailyClosingHour int --日结时间 
declare @DailyClosingDay varchar(10) --日结日期 
select @DailyClosingHour = ParamValue from System_ParamValue  with (nolock)  where ParamTypeID='10000000' and paramValueID = '91' 
if (@DailyClosingHour = 0 or @DailyClosingHour = null or @DailyClosingHour > 24 or @DailyClosingHour < 0) 
begin 
     set @DailyClosingHour = 24 
end 
if(convert(int,convert(varchar(2),getdate(),114)) < @DailyClosingHour) 
begin 
     set @DailyClosingDay = convert(varchar(10),'" + OperatorDate + @"',120) 
end 
else 
begin 
     set @DailyClosingDay = convert(varchar(10),dateadd(d,1,convert(datetime,'" + OperatorDate + @"')),120) 
end 
declare @BeforeBalance decimal(9,2)
declare @CustomerID bigint
declare @CustomerID2 bigint
declare @HouseID bigint
declare @ChargeID int ,@BusinessID bigint 
select @HouseID = HouseID,@CustomerID = CustomerID,@CustomerID2=CustomerID, @ChargeID = ChargeID, @BeforeBalance = Balance from Wygl_Charge_ChargeDeposit  with (nolock)  where ID = " + RowID + @"
";
                // A positive customerID replaces @CustomerID2, which only fills PurveyCompanyID on
                // the new detail. The detail's own CustomerID still comes from the deposit row.
                // Zero or less keeps the deposit's customer in both.
                if (customerID> 0)
                {
                    txtSQL += " select @CustomerID2 = " + customerID + "\r\n";
                }
                //修改类型
                if (SubjectCode.Equals("302002")|| SubjectCode.Equals("302101"))
                {
                    //扣除金额不小于0
                    txtSQL += " IF EXISTS(SELECT 1 FROM Wygl_Charge_ChargeDeposit   with (nolock) WHERE ID = " + RowID + " AND Balance" + OccurBalance + "<0)\r\nBEGIN\r\n    ROLLBACK TRANSACTION\r\n    select -1 BusinessID,-1 CustomerID,-1 HouseID,-1 ChargeID\r\n    RETURN\r\nEND\r\n";
                }
                //更新金额
                txtSQL += @"--更新
update Wygl_Charge_ChargeDeposit set Balance = Balance + " + OccurBalance + " where ID =" + RowID + "\r\n";
                // The bank name is looked up by matching the given number against ParamText of
                // parameter type 25051530. If nothing matches, @payBankName stays NULL, because
                // isnull only applies to a row that was found.
                txtSQL += " if @@error <> 0 goto ERROR_HANDLER " + "\r\n";
                //后余额
                txtSQL += @"--后余额
declare @AfterBalance decimal(9,2)
select @AfterBalance = Balance from Wygl_Charge_ChargeDeposit   with (nolock) where ID = " + RowID + @"
declare @payBankName varchar(500)
select @payBankName=isnull(ParamValueName,'') from System_ParamValue  with (nolock)  where ParamTypeID=25051530 and CONVERT(varchar(200),ParamText)='" + PublicFuction.CStrToSqlStr(PayBankNo) + @"'";
                // The detail stores both the raw PayBankNo and the name found for it. isCharge is
                // stored as given, after CNullToInt.
                txtSQL += @"insert into Wygl_Charge_ChargeDepositDetail (CustomerID, ChargeID, SubjectCode, SquareTypeID,OperatorDate, BeforeBalance, OccurBalance, AfterBalance, UserID, MainID,DailyClosingDay,Remark,BillNum,BillType,BillCode,PayBankNo,IsCharge,PurveyCompanyID,PayBankName)
values (@CustomerID, @ChargeID, '" + SubjectCode + "', '" + SquareTypeID + "','" + OperatorDate + "', @BeforeBalance, " + OccurBalance + ", @AfterBalance, " + UserID + "," + RowID + ",@DailyClosingDay,'" + PublicFuction.CStrToSqlStr(Remark) + "', '" + PublicFuction.CStrToSqlStr(BillNum) + "', '" + PublicFuction.CStrToSqlStr(BillType) + "', '" + PublicFuction.CStrToSqlStr(BillCode) + "','" + PublicFuction.CStrToSqlStr(PayBankNo) + "'," + PublicFuction.CNullToInt(isCharge) + ",@CustomerID2,@payBankName)\r\n";
                txtSQL += " if @@error <> 0 goto ERROR_HANDLER " + "\r\n";
                txtSQL += " select @BusinessID = SCOPE_IDENTITY() \r\n";

                //ADDSUM SUBTRACTSUM
                //AddSum与SubtractSum不会影响余额，所以放在第一步
                txtSQL += @"declare @AddSum decimal(9,2)
declare @SubtractSum decimal(9,2)
select @AddSum = isnull(sum(OccurBalance),0) from Wygl_Charge_ChargeDepositDetail  with (nolock)  where MainID = " + RowID + " and OccurBalance > 0 and isnull(IsCanceled,0) <> 1\r\n";
                txtSQL += @"select @SubtractSum = isnull(sum(OccurBalance),0) from Wygl_Charge_ChargeDepositDetail  with (nolock)  where MainID = " + RowID + " and OccurBalance < 0 and isnull(IsCanceled,0) <> 1\r\n";
                txtSQL += @"update Wygl_Charge_ChargeDeposit set AddSum = @AddSum, SubtractSum = @SubtractSum where ID = " + RowID + "\r\n";
                txtSQL += " if @@error <> 0 goto ERROR_HANDLER " + "\r\n";
                //累计抵扣日期
                if (SubjectCode.Equals("302002") || SubjectCode.Equals("302101"))
                {
                    txtSQL += "update Wygl_Charge_ChargeDeposit set SubtractDate = '" + OperatorDate + "' where ID = " + RowID + "\r\n";
                    txtSQL += " if @@error <> 0 goto ERROR_HANDLER " + "\r\n";
                }
                //累计余额日期
                else
                {
                    txtSQL += "update Wygl_Charge_ChargeDeposit set AddDate = '" + OperatorDate + "' where ID = " + RowID + "\r\n";
                    txtSQL += " if @@error <> 0 goto ERROR_HANDLER " + "\r\n";
                }
                //负余额操作控制 将押金的负数操作从全局性的ERROR_HANDLER中分离出来。否则可能导致余额的错误
                txtSQL += " if (" + OccurBalance + "<0) and exists(select 1 from Wygl_Charge_ChargeDeposit  with (nolock) where ID = " + RowID + " and Balance<0 )\r\n\tbegin\r\n ROLLBACK TRANSACTION \r\n select -1 BusinessID,-1 CustomerID,-1 HouseID,-1 ChargeID  \r\n return \r\n\tend\r\n";
                //将业务id位置提前，因为没有业务相关的操作（例如单据核销等）必然会导致ERROR_Handler导致不能获得new_id，导致客户端判断错误
                txtSQL += "  select @BusinessID BusinessID,@CustomerID CustomerID,@HouseID HouseID,@ChargeID ChargeID \r\n";

                //执行语句
                txtSQL += "commit transaction";
                txtSQL += "\r\n return ";
                txtSQL += "\r\n ERROR_HANDLER:";
                txtSQL += "\r\n	ROLLBACK TRANSACTION ";
                DataTable dt = new DataTable();
                string BusinessID = "0";
                string HouseID = "0";
                string ChargeID = "0";
                //执行语句
                rc = DataSource.Query(txtSQL, null, dt);
                if (rc.Code <= 0)
                {
                    throw new Exception(rc.Summary);
                }
                else
                {
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        if (PublicFuction.CNullToInt64(dt.Rows[0][0]) < 0)
                        {
                            throw new Exception("该操作将导致押金余额为负,不允许操作");
                        }
                        // The first column is the new detail ID. Like the shorter overload, the
                        // next line overwrites the instance's CustomerID field with the deposit's
                        // customer.
                        BusinessID = dt.Rows[0][0].ToString();
                        CustomerID = dt.Rows[0]["CustomerID"].ToString();
                        ChargeID = dt.Rows[0]["ChargeID"].ToString();
                        HouseID = dt.Rows[0]["HouseID"].ToString();
                    }
                }
                //如果是单据收款，则插入一条单据操作
                if (BillType.Length > 0 && BillNum.Length > 0)
                {
                    //*******收款说明*****
                    string content = string.Empty;
                    DataTable subjectdt = new DataTable();
                    DataSource.Query(@"select SubjectName from Wygl_Charge_SysSubject  with (nolock) where SubjectCode = '" + SubjectCode + "'", null, subjectdt);
                    if (subjectdt.Rows.Count > 0)
                    {
                        content = content + subjectdt.Rows[0][0].ToString();
                    }
                    subjectdt = new DataTable();
                    DataSource.Query(@"select ParamValueName ChargeItemName from System_ParamValue  with (nolock) where ParamTypeID = '30350004' and ParamValue = '" + ChargeID + "'", null, subjectdt);
                    if (subjectdt.Rows.Count > 0)
                    {
                        content = content + "[" + subjectdt.Rows[0][0].ToString() + "]";
                    }
                    pl = new ParameterList();
                    pl.addParameter("@BillType", SqlDbType.VarChar, 20, BillType);
                    pl.addParameter("@BillNum", SqlDbType.VarChar, 20, BillNum);
                    pl.addParameter("@BillCode", SqlDbType.VarChar, 50, BillCode);
                    pl.addParameter("@CustomerID", SqlDbType.BigInt, 0, CustomerID);
                    pl.addParameter("@HouseID", SqlDbType.BigInt, 0, HouseID);
                    pl.addParameter("@ChargeItemID", SqlDbType.BigInt, 0, ChargeID);
                    pl.addParameter("@ChargeID", SqlDbType.BigInt, 0, "0");
                    pl.addParameter("@SubjectCode", SqlDbType.VarChar, 20, SubjectCode);
                    pl.addParameter("@Amount", SqlDbType.Decimal, 0, 1);
                    pl.addParameter("@Price", SqlDbType.Decimal, 0, OccurBalance);
                    pl.addParameter("@BillFund", SqlDbType.Decimal, 0, OccurBalance);
                    pl.addParameter("@Content", SqlDbType.VarChar, 200, content);
                    pl.addParameter("@Remark", SqlDbType.VarChar, 200, "");
                    pl.addParameter("@UserID", SqlDbType.Int, 0, UserID);
                    pl.addParameter("@OperatorDate", SqlDbType.VarChar, 10, (OperatorDate == "") ? "" : OperatorDate.Substring(0, 10));
                    pl.addParameter("@TableName", SqlDbType.VarChar, 50, "Wygl_Charge_ChargeDepositDetail");
                    pl.addParameter("@BusinessID", SqlDbType.Int, 0, BusinessID);

                    rc = DataSource.RunProc("Charge_Bill_AddUsedDetail", pl);
                    if (rc.Code < 0)
                    {
                        throw new Exception(rc.Summary);
                    }
                    pl = new ParameterList();
                    pl.addParameter("@BillNum", SqlDbType.VarChar, 20, BillNum);
                    pl.addParameter("@BillType", SqlDbType.VarChar, 20, BillType);
                    pl.addParameter("@BillCode", SqlDbType.VarChar, 50, BillCode);
                    pl.addParameter("@OpUserID", SqlDbType.Int, 0, UserID);
                    pl.addParameter("@OpDetail", SqlDbType.VarChar, 200, "修改押金收取金额");
                    rc = DataSource.RunProc("Wygl_Charge_BillOperatorLog", pl);
                    if (rc.Code < 0)
                    {
                        throw new Exception(rc.Summary);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 零星收费收取押金
        /// </summary>
        /// <param name="RowID"></param>
        /// <param name="SquareTypeID"></param>
        /// <param name="SubjectCode"></param>
        /// <param name="OccurBalance"></param>
        /// <param name="BillType"></param>
        /// <param name="BillNum"></param>
        /// <param name="UserID"></param>
        /// <param name="OperatorDate"></param>
        /// <param name="Remark"></param>
        /// <param name="BillCode"></param>
        /// <param name="PayBankNo"></param>
        /// <param name="customerID"></param>
        /// <param name="isCharge"></param>
        public void UpdateBalanceOdd(string RowID, string SquareTypeID, string SubjectCode, decimal OccurBalance, string BillType, string BillNum, string UserID, string OperatorDate, string Remark, string BillCode, string PayBankNo, long customerID, int isCharge)
        {
            //记录业务关系
            ParameterList pl = new ParameterList();
            // Type 1 counterpart of the 13-argument UpdateBalance. It additionally carries the
            // main row's DepartmentID into the detail, and it stores HouseID -1 with ChargeType 1.
            ReturnCode rc = new ReturnCode();
            //当前指定的扣除类型，存储的是负数
            if (SubjectCode.Equals("302002") || SubjectCode.Equals("302101"))
            {
                OccurBalance = OccurBalance * -1;
            }
            try
            {
                //修改记录的操作
                string txtSQL = " begin transaction " + @"--前余额
declare @DailyClosingHour int --日结时间 
declare @DailyClosingDay varchar(10) --日结日期 
select @DailyClosingHour = ParamValue from System_ParamValue with (nolock)  where ParamTypeID='10000000' and paramValueID = '91' 
if (@DailyClosingHour = 0 or @DailyClosingHour = null or @DailyClosingHour > 24 or @DailyClosingHour < 0) 
begin 
     set @DailyClosingHour = 24 
end 
if(convert(int,convert(varchar(2),getdate(),114)) < @DailyClosingHour) 
begin 
     set @DailyClosingDay = convert(varchar(10),'" + OperatorDate + @"',120) 
end 
else 
begin 
     set @DailyClosingDay = convert(varchar(10),dateadd(d,1,convert(datetime,'" + OperatorDate + @"')),120) 
end 
declare @BeforeBalance decimal(9,2)
declare @CustomerID bigint
declare @CustomerID2 bigint
declare @HouseID bigint
declare @ChargeID int ,@BusinessID bigint 
declare @DepartmentID bigint 
select @HouseID = HouseID,@DepartmentID=DepartmentID,@CustomerID = CustomerID,@CustomerID2=CustomerID, @ChargeID = ChargeID, @BeforeBalance = Balance from Wygl_Charge_ChargeDeposit with (nolock)  where ID = " + RowID + @"
";
                // A positive customerID only changes PurveyCompanyID, as in the type 0 overload.
                if (customerID > 0)
                {
                    txtSQL += " select @CustomerID2 = " + customerID + "\r\n";
                }
                if (SubjectCode.Equals("302002") || SubjectCode.Equals("302101"))
                {
                    //扣除金额不小于0
                    txtSQL += " IF EXISTS(SELECT 1 FROM Wygl_Charge_ChargeDeposit with (nolock)  WHERE ID = " + RowID + " AND Balance" + OccurBalance + "<0)\r\nBEGIN\r\n    ROLLBACK TRANSACTION\r\n    select -1 BusinessID,-1 CustomerID,-1 HouseID,-1 ChargeID\r\n    RETURN\r\nEND\r\n";
                }
                //更新金额
                txtSQL += @"--更新
update Wygl_Charge_ChargeDeposit set Balance = Balance + " + OccurBalance + " where ID =" + RowID + "\r\n";
                txtSQL += " if @@error <> 0 goto ERROR_HANDLER " + "\r\n";
                //后余额
                txtSQL += @"--后余额
declare @AfterBalance decimal(9,2)
select @AfterBalance = Balance from Wygl_Charge_ChargeDeposit with (nolock)  where ID = " + RowID + @"
declare @payBankName varchar(500)
select @payBankName=isnull(ParamValueName,'') from System_ParamValue with (nolock)  where ParamTypeID=25051530 and CONVERT(varchar(200),ParamText)='" + PublicFuction.CStrToSqlStr(PayBankNo) + @"'";
                // HouseID is written as -1 and ChargeType as 1, so these details match what
                // AddBalanceOdd stores and appear in GetDetailBalanceOdd.
                txtSQL += @"insert into Wygl_Charge_ChargeDepositDetail (HouseID,ChargeType,DepartmentID,CustomerID, ChargeID, SubjectCode, SquareTypeID,OperatorDate, BeforeBalance, OccurBalance, AfterBalance, UserID, MainID,DailyClosingDay,Remark,BillNum,BillType,BillCode,PayBankNo,IsCharge,PurveyCompanyID,PayBankName)
values (-1,1,@DepartmentID,@CustomerID, @ChargeID, '" + SubjectCode + "', '" + SquareTypeID + "','" + OperatorDate + "', @BeforeBalance, " + OccurBalance + ", @AfterBalance, " + UserID + "," + RowID + ",@DailyClosingDay,'" + PublicFuction.CStrToSqlStr(Remark) + "', '" + PublicFuction.CStrToSqlStr(BillNum) + "', '" + PublicFuction.CStrToSqlStr(BillType) + "', '" + PublicFuction.CStrToSqlStr(BillCode) + "','" + PublicFuction.CStrToSqlStr(PayBankNo) + "'," + PublicFuction.CNullToInt(isCharge) + ",@CustomerID2,@payBankName)\r\n";
                txtSQL += " if @@error <> 0 goto ERROR_HANDLER " + "\r\n";
                txtSQL += " select @BusinessID = SCOPE_IDENTITY() \r\n";

                //ADDSUM SUBTRACTSUM
                //AddSum与SubtractSum不会影响余额，所以放在第一步
                txtSQL += @"declare @AddSum decimal(9,2)
declare @SubtractSum decimal(9,2)
select @AddSum = isnull(sum(OccurBalance),0) from Wygl_Charge_ChargeDepositDetail with (nolock)  where MainID = " + RowID + " and OccurBalance > 0 and isnull(IsCanceled,0) <> 1\r\n";
                txtSQL += @"select @SubtractSum = isnull(sum(OccurBalance),0) from Wygl_Charge_ChargeDepositDetail with (nolock) where MainID = " + RowID + " and OccurBalance < 0 and isnull(IsCanceled,0) <> 1\r\n";
                txtSQL += @"update Wygl_Charge_ChargeDeposit set AddSum = @AddSum, SubtractSum = @SubtractSum where ID = " + RowID + "\r\n";
                txtSQL += " if @@error <> 0 goto ERROR_HANDLER " + "\r\n";
                //累计抵扣日期
                if (SubjectCode.Equals("302002") || SubjectCode.Equals("302101"))
                {
                    txtSQL += "update Wygl_Charge_ChargeDeposit set SubtractDate = '" + OperatorDate + "' where ID = " + RowID + "\r\n";
                    txtSQL += " if @@error <> 0 goto ERROR_HANDLER " + "\r\n";
                }
                //累计余额日期
                else
                {
                    txtSQL += "update Wygl_Charge_ChargeDeposit set AddDate = '" + OperatorDate + "' where ID = " + RowID + "\r\n";
                    txtSQL += " if @@error <> 0 goto ERROR_HANDLER " + "\r\n";
                }
                //负余额操作控制 将押金的负数操作从全局性的ERROR_HANDLER中分离出来。否则可能导致余额的错误
                txtSQL += " if (" + OccurBalance + "<0) and exists(select 1 from Wygl_Charge_ChargeDeposit with(nolock) where ID = " + RowID + " and Balance<0 )\r\n\tbegin\r\n ROLLBACK TRANSACTION \r\n select -1 BusinessID,-1 CustomerID,-1 HouseID,-1 ChargeID  \r\n return \r\n\tend\r\n";
                //将业务id位置提前，因为没有业务相关的操作（例如单据核销等）必然会导致ERROR_Handler导致不能获得new_id，导致客户端判断错误
                txtSQL += "  select @BusinessID BusinessID,@CustomerID CustomerID,@HouseID HouseID,@ChargeID ChargeID \r\n";

                //执行语句
                txtSQL += "commit transaction";
                txtSQL += "\r\n return ";
                txtSQL += "\r\n ERROR_HANDLER:";
                txtSQL += "\r\n	ROLLBACK TRANSACTION ";
                DataTable dt = new DataTable();
                string BusinessID = "0";
                string HouseID = "0";
                string ChargeID = "0";
                //执行语句
                rc = DataSource.Query(txtSQL, null, dt);
                if (rc.Code <= 0)
                {
                    throw new Exception(rc.Summary);
                }
                else
                {
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        if (PublicFuction.CNullToInt64(dt.Rows[0][0]) < 0)
                        {
                            throw new Exception("该操作将导致押金余额为负,不允许操作");
                        }
                        BusinessID = dt.Rows[0][0].ToString();
                        CustomerID = dt.Rows[0]["CustomerID"].ToString();
                        ChargeID = dt.Rows[0]["ChargeID"].ToString();
                        // The HouseID read back is the main row's value, -1 for type 1 rows. It is
                        // sent as @HouseID to the bill procedure below.
                        HouseID = dt.Rows[0]["HouseID"].ToString();
                    }
                }
                //如果是单据收款，则插入一条单据操作
                if (BillType.Length > 0 && BillNum.Length > 0)
                {
                    //*******收款说明*****
                    string content = string.Empty;
                    DataTable subjectdt = new DataTable();
                    DataSource.Query(@"select SubjectName from Wygl_Charge_SysSubject  with (nolock) where SubjectCode = '" + SubjectCode + "'", null, subjectdt);
                    if (subjectdt.Rows.Count > 0)
                    {
                        content = content + subjectdt.Rows[0][0].ToString();
                    }
                    subjectdt = new DataTable();
                    DataSource.Query(@"select ParamValueName ChargeItemName from System_ParamValue  with (nolock) where ParamTypeID = '30350004' and ParamValue = '" + ChargeID + "'", null, subjectdt);
                    if (subjectdt.Rows.Count > 0)
                    {
                        content = content + "[" + subjectdt.Rows[0][0].ToString() + "]";
                    }
                    pl = new ParameterList();
                    pl.addParameter("@BillType", SqlDbType.VarChar, 20, BillType);
                    pl.addParameter("@BillNum", SqlDbType.VarChar, 20, BillNum);
                    pl.addParameter("@BillCode", SqlDbType.VarChar, 50, BillCode);
                    pl.addParameter("@CustomerID", SqlDbType.BigInt, 0, CustomerID);
                    pl.addParameter("@HouseID", SqlDbType.BigInt, 0, HouseID);
                    pl.addParameter("@ChargeItemID", SqlDbType.BigInt, 0, ChargeID);
                    pl.addParameter("@ChargeID", SqlDbType.BigInt, 0, "0");
                    pl.addParameter("@SubjectCode", SqlDbType.VarChar, 20, SubjectCode);
                    pl.addParameter("@Amount", SqlDbType.Decimal, 0, 1);
                    pl.addParameter("@Price", SqlDbType.Decimal, 0, OccurBalance);
                    pl.addParameter("@BillFund", SqlDbType.Decimal, 0, OccurBalance);
                    pl.addParameter("@Content", SqlDbType.VarChar, 200, content);
                    pl.addParameter("@Remark", SqlDbType.VarChar, 200, "");
                    pl.addParameter("@UserID", SqlDbType.Int, 0, UserID);
                    pl.addParameter("@OperatorDate", SqlDbType.VarChar, 10, (OperatorDate == "") ? "" : OperatorDate.Substring(0, 10));
                    pl.addParameter("@TableName", SqlDbType.VarChar, 50, "Wygl_Charge_ChargeDepositDetail");
                    pl.addParameter("@BusinessID", SqlDbType.Int, 0, BusinessID);

                    rc = DataSource.RunProc("Charge_Bill_AddUsedDetail", pl);
                    if (rc.Code < 0)
                    {
                        throw new Exception(rc.Summary);
                    }
                    pl = new ParameterList();
                    pl.addParameter("@BillNum", SqlDbType.VarChar, 20, BillNum);
                    pl.addParameter("@BillType", SqlDbType.VarChar, 20, BillType);
                    pl.addParameter("@BillCode", SqlDbType.VarChar, 50, BillCode);
                    pl.addParameter("@OpUserID", SqlDbType.Int, 0, UserID);
                    pl.addParameter("@OpDetail", SqlDbType.VarChar, 200, "修改押金收取金额");
                    rc = DataSource.RunProc("Wygl_Charge_BillOperatorLog", pl);
                    if (rc.Code < 0)
                    {
                        throw new Exception(rc.Summary);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 预收预转-签
        /// </summary>
        /// <param name="RowID"></param>
        /// <param name="SquareTypeID"></param>
        /// <param name="SubjectCode"></param>
        /// <param name="OccurBalance"></param>
        /// <param name="ChargeItemID"></param>
        /// <param name="UserID"></param>
        public void ToPreBalance(string RowID, string SquareTypeID, string SubjectCode, decimal OccurBalance, string ChargeItemID, string UserID)
        {
            //记录业务关系
            ParameterList pl = new ParameterList();
            // Moves an amount from a deposit row into prepayment in two committed steps. The first
            // is the deposit batch built here. The second is the prepayment SQL from
            // ChargePrePaymentSingle. If the second fails, the deposit change stays saved.
            ReturnCode rc = new ReturnCode();
            //当前指定为转预收款
            if (SubjectCode.Equals("302005"))
            {
                // Subject 302005 takes a positive amount off the deposit. Any other subject adds
                // it, and then the prepayment side below receives the opposite sign.
                OccurBalance = OccurBalance * -1;
            }
            // No operator date is taken. The daily-closing day and the detail's OperatorDate both
            // follow the database server's current time. Unlike UpdateBalance, there is no check
            // before the update. A negative result is caught only by the guard after it.
            string txtSQL = " begin transaction " + @"--前余额
declare @DailyClosingHour int --日结时间 
declare @DailyClosingDay varchar(10) --日结日期 
select @DailyClosingHour = ParamValue from System_ParamValue  with (nolock)  where ParamTypeID='10000000' and paramValueID = '91' 
if (@DailyClosingHour = 0 or @DailyClosingHour = null or @DailyClosingHour > 24 or @DailyClosingHour < 0) 
begin 
     set @DailyClosingHour = 24 
end 
if(convert(int,convert(varchar(2),getdate(),114)) < @DailyClosingHour) 
begin 
     set @DailyClosingDay = convert(varchar(10),getdate(),120) 
end 
else 
begin 
     set @DailyClosingDay = convert(varchar(10),dateadd(d,1,getdate()),120) 
end 
declare @BeforeBalance decimal(9,2)
declare @CustomerID bigint
declare @HouseID bigint
declare @ChargeID int ,@BusinessID bigint 
select @HouseID = HouseID,@CustomerID = CustomerID, @ChargeID = ChargeID, @BeforeBalance = Balance from Wygl_Charge_ChargeDeposit  with (nolock)  where ID = " + RowID + @"
--更新
update Wygl_Charge_ChargeDeposit set Balance = Balance + " + OccurBalance + " where ID =" + RowID + "\r\n";
            txtSQL += " if @@error <> 0 goto ERROR_HANDLER " + "\r\n";

            //押金明细表结转方式增加银行名称与行节点
            txtSQL += "declare @PayBankName varchar(100) \r\n";
            txtSQL += "declare @PayBankNo varchar(200) \r\n";
            // The new detail takes the bank name and number of the oldest positive detail of the
            // same deposit, the lowest ID, so the transfer shows the original payment bank. With
            // no positive detail, both stay NULL.
            txtSQL += " select top 1 @PayBankName=isnull(PayBankName,''),@PayBankNo=isnull(PayBankNo,'') from Wygl_Charge_ChargeDepositDetail  with (nolock)  where MainID=" + RowID + " and OccurBalance>0 order by ID \r\n";

            //后余额
            txtSQL += @"--后余额
declare @AfterBalance decimal(9,2)
select @AfterBalance = Balance from Wygl_Charge_ChargeDeposit  with (nolock)  where ID = " + RowID + @"
insert into Wygl_Charge_ChargeDepositDetail (PayBankName,PayBankNo,CustomerID, ChargeID, SubjectCode, SquareTypeID,OperatorDate, BeforeBalance, OccurBalance, AfterBalance, UserID, MainID,DailyClosingDay,HouseID)
values (@PayBankName,@PayBankNo,@CustomerID, @ChargeID, '" + SubjectCode + @"', '" + SquareTypeID + @"',convert(varchar(10),getdate(),120), @BeforeBalance, " + OccurBalance + ", @AfterBalance, " + UserID + "," + RowID + ",@DailyClosingDay,@HouseID)\r\n";
            txtSQL += " if @@error <> 0 goto ERROR_HANDLER " + "\r\n";
            // The new detail's identity is captured for the result row. It becomes the BusinessID
            // passed to the prepayment step.
            txtSQL += " select @BusinessID = SCOPE_IDENTITY() \r\n";

            //ADDSUM SUBTRACTSUM
            //AddSum与SubtractSum不会影响余额，所以放在第一步
            txtSQL += @"declare @AddSum decimal(9,2)
declare @SubtractSum decimal(9,2)
select @AddSum = isnull(sum(OccurBalance),0) from Wygl_Charge_ChargeDepositDetail  with (nolock)  where MainID = " + RowID + " and OccurBalance > 0 and isnull(IsCanceled,0) <> 1\r\n";
            txtSQL += @"select @SubtractSum = isnull(sum(OccurBalance),0) from Wygl_Charge_ChargeDepositDetail  with (nolock)  where MainID = " + RowID + " and OccurBalance < 0 and isnull(IsCanceled,0) <> 1\r\n";
            txtSQL += @"update Wygl_Charge_ChargeDeposit set AddSum = @AddSum, SubtractSum = @SubtractSum where ID = " + RowID + "\r\n";
            txtSQL += " if @@error <> 0 goto ERROR_HANDLER " + "\r\n";
            //累计抵扣日期
            if (SubjectCode.Equals("302005"))
            {
                txtSQL += "update Wygl_Charge_ChargeDeposit set SubtractDate = getDate() where ID = " + RowID + "\r\n";
                txtSQL += " if @@error <> 0 goto ERROR_HANDLER " + "\r\n";
            }
            //累计余额日期
            else
            {
                txtSQL += "update Wygl_Charge_ChargeDeposit set AddDate = getDate() where ID = " + RowID + "\r\n";
                txtSQL += " if @@error <> 0 goto ERROR_HANDLER " + "\r\n";
            }
            //负余额操作控制 将押金的负数操作从全局性的ERROR_HANDLER中分离出来。否则可能导致余额的错误
            txtSQL += " if (" + OccurBalance + "<0) and exists(select 1 from Wygl_Charge_ChargeDeposit  with (nolock) where ID = " + RowID + " and Balance<0 )\r\n\tbegin\r\n ROLLBACK TRANSACTION \r\n select -1 BusinessID,-1 CustomerID,-1 HouseID,-1 ChargeID  \r\n return \r\n\tend\r\n";
            //将业务id位置提前，因为没有业务相关的操作（例如单据核销等）必然会导致ERROR_Handler导致不能获得new_id，导致客户端判断错误
            txtSQL += "  select @BusinessID BusinessID,@CustomerID CustomerID,@HouseID HouseID,@ChargeID ChargeID \r\n";

            //执行语句
            txtSQL += "commit transaction";
            txtSQL += "\r\n return ";
            txtSQL += "\r\n ERROR_HANDLER:";
            txtSQL += "\r\n	ROLLBACK TRANSACTION ";
            DataTable dt = new DataTable();
            string BusinessID = "0";
            string HouseID = "0";
            string ChargeID = "0";
            //执行语句
            rc = DataSource.Query(txtSQL, null, dt);
            if (rc.Code <= 0)
            {
                throw new Exception(rc.Summary);
            }
            else
            {
                if (dt != null && dt.Rows.Count > 0)
                {
                    if (PublicFuction.CNullToInt64(dt.Rows[0][0]) < 0)
                    {
                        throw new Exception("该操作将导致押金余额为负,不允许操作");
                    }
                    // The customer, house and new detail ID read back here feed GetPrePaymentSql.
                    // This read has to happen before the prepayment SQL is built. The CustomerID
                    // assignment changes the instance field.
                    BusinessID = dt.Rows[0][0].ToString();
                    CustomerID = dt.Rows[0]["CustomerID"].ToString();
                    ChargeID = dt.Rows[0]["ChargeID"].ToString();
                    HouseID = dt.Rows[0]["HouseID"].ToString();
                }
            }
            //插入预收款业务操作 首先记录余额
            ChargePrePaymentSingle MyPrePayment = new ChargePrePaymentSingle();
            // The prepayment entry is always written with type "301020", whatever subject the
            // deposit detail used.
            string Type = "301020"; //预收约
            // The amount is negated again, so a 302005 transfer of 100 is -100 on the deposit and
            // +100 into prepayment. The two empty strings go in as bill type and number, so no
            // bill details are passed on.
            txtSQL = MyPrePayment.GetPrePaymentSql(CustomerID, HouseID, ChargeItemID, Type, SquareTypeID, OccurBalance * -1, "0", UserID, true, "", "", BusinessID);
            dt = new DataTable();

            // Runs the prepayment SQL as a separate round trip. A failure throws, but the deposit
            // change made above stays committed.
            rc = DataSource.Query(txtSQL, null, dt);
            if (rc.Code <= 0)
            {
                throw new Exception(rc.Summary);
            }
        }
        /// <summary>
        /// 预收预转,并返回发票ID
        /// </summary>
        /// <param name="RowID"></param>
        /// <param name="SquareTypeID"></param>
        /// <param name="SubjectCode"></param>
        /// <param name="OccurBalance"></param>
        /// <param name="ChargeItemID"></param>
        /// <param name="BillType"></param>
        /// <param name="BillNum"></param>
        /// <param name="BillCode"></param>
        /// <param name="Remark"></param>
        /// <param name="UserID"></param>
        /// <param name="HouseID"></param>
        /// <param name="CalcStartDate"></param>
        /// <param name="CalcEndDate"></param>
        public void ToPreBalance(string RowID, string SquareTypeID, string SubjectCode, decimal OccurBalance, string ChargeItemID, string BillType, string BillNum, string BillCode, string Remark, string UserID, string HouseID, string CalcStartDate, string CalcEndDate, int DzTaxType, string BillRemark, string CustomerTaxCode, string CustomerAddressPhone, string CustomerBankAccount, out string BillUsedID)
        {
            // Set at once because it is an out parameter. It stays "0" unless an invoice with
            // DzTaxType above 1 is posted.
            BillUsedID = "0";
            //记录业务关系
            ParameterList pl = new ParameterList();
            ReturnCode rc = new ReturnCode();
            // The C# side's local date. It is used for the prepayment SQL and the bill, while the
            // deposit detail itself uses the database server's date.
            string OperatorDate = System.DateTime.Now.ToString("yyyy-MM-dd");
            //当前指定为转预收款
            if (SubjectCode.Equals("302005"))
            {
                // As in the shorter ToPreBalance, 302005 turns a positive transfer amount into a
                // deduction from the deposit.
                OccurBalance = OccurBalance * -1;
            }
            // This deposit batch matches the six-argument ToPreBalance except for one thing: it
            // does not copy the pay bank name and number onto the new detail.
            string txtSQL = " begin transaction " + @"--前余额
declare @DailyClosingHour int --日结时间 
declare @DailyClosingDay varchar(10) --日结日期 
select @DailyClosingHour = ParamValue from System_ParamValue with(nolock)  where ParamTypeID='10000000' and paramValueID = '91' 
if (@DailyClosingHour = 0 or @DailyClosingHour = null or @DailyClosingHour > 24 or @DailyClosingHour < 0) 
begin 
     set @DailyClosingHour = 24 
end 
if(convert(int,convert(varchar(2),getdate(),114)) < @DailyClosingHour) 
begin 
     set @DailyClosingDay = convert(varchar(10),getdate(),120) 
end 
else 
begin 
     set @DailyClosingDay = convert(varchar(10),dateadd(d,1,getdate()),120) 
end 
declare @BeforeBalance decimal(9,2)
declare @CustomerID bigint
declare @HouseID bigint
declare @ChargeID int ,@BusinessID bigint 
select @HouseID = HouseID,@CustomerID = CustomerID, @ChargeID = ChargeID, @BeforeBalance = Balance from Wygl_Charge_ChargeDeposit with(nolock)  where ID = " + RowID + @"
--更新
update Wygl_Charge_ChargeDeposit set Balance = Balance + " + OccurBalance + " where ID =" + RowID + "\r\n";
            txtSQL += " if @@error <> 0 goto ERROR_HANDLER " + "\r\n";

            //后余额
            txtSQL += @"--后余额
declare @AfterBalance decimal(9,2)
select @AfterBalance = Balance from Wygl_Charge_ChargeDeposit with(nolock)  where ID = " + RowID + @"
insert into Wygl_Charge_ChargeDepositDetail (CustomerID, ChargeID, SubjectCode, SquareTypeID,OperatorDate, BeforeBalance, OccurBalance, AfterBalance, UserID, MainID,DailyClosingDay,HouseID)
values (@CustomerID, @ChargeID, '" + SubjectCode + @"', '" + SquareTypeID + @"',convert(varchar(10),getdate(),120), @BeforeBalance, " + OccurBalance + ", @AfterBalance, " + UserID + "," + RowID + ",@DailyClosingDay,@HouseID)\r\n";
            txtSQL += " if @@error <> 0 goto ERROR_HANDLER " + "\r\n";
            txtSQL += " select @BusinessID = SCOPE_IDENTITY() \r\n";

            //ADDSUM SUBTRACTSUM
            //AddSum与SubtractSum不会影响余额，所以放在第一步
            txtSQL += @"declare @AddSum decimal(9,2)
declare @SubtractSum decimal(9,2)
select @AddSum = isnull(sum(OccurBalance),0) from Wygl_Charge_ChargeDepositDetail with(nolock)  where MainID = " + RowID + " and OccurBalance > 0 and isnull(IsCanceled,0) <> 1\r\n";
            txtSQL += @"select @SubtractSum = isnull(sum(OccurBalance),0) from Wygl_Charge_ChargeDepositDetail with(nolock)  where MainID = " + RowID + " and OccurBalance < 0 and isnull(IsCanceled,0) <> 1\r\n";
            txtSQL += @"update Wygl_Charge_ChargeDeposit set AddSum = @AddSum, SubtractSum = @SubtractSum where ID = " + RowID + "\r\n";
            txtSQL += " if @@error <> 0 goto ERROR_HANDLER " + "\r\n";
            //累计抵扣日期
            if (SubjectCode.Equals("302005"))
            {
                txtSQL += "update Wygl_Charge_ChargeDeposit set SubtractDate = getDate() where ID = " + RowID + "\r\n";
                txtSQL += " if @@error <> 0 goto ERROR_HANDLER " + "\r\n";
            }
            //累计余额日期
            else
            {
                txtSQL += "update Wygl_Charge_ChargeDeposit set AddDate = getDate() where ID = " + RowID + "\r\n";
                txtSQL += " if @@error <> 0 goto ERROR_HANDLER " + "\r\n";
            }
            //负余额操作控制 将押金的负数操作从全局性的ERROR_HANDLER中分离出来。否则可能导致余额的错误
            txtSQL += " if (" + OccurBalance + "<0) and exists(select 1 from Wygl_Charge_ChargeDeposit  with(nolock) where ID = " + RowID + " and Balance<0 )\r\n\tbegin\r\n ROLLBACK TRANSACTION \r\n select -1 BusinessID,-1 CustomerID,-1 HouseID,-1 ChargeID  \r\n return \r\n\tend\r\n";
            //将业务id位置提前，因为没有业务相关的操作（例如单据核销等）必然会导致ERROR_Handler导致不能获得new_id，导致客户端判断错误
            txtSQL += "  select @BusinessID BusinessID,@CustomerID CustomerID,@HouseID HouseID,@ChargeID ChargeID \r\n";

            //执行语句
            txtSQL += "commit transaction";
            txtSQL += "\r\n return ";
            txtSQL += "\r\n ERROR_HANDLER:";
            txtSQL += "\r\n	ROLLBACK TRANSACTION ";
            DataTable dt = new DataTable();
            string BusinessID = "0";
            // HouseID is not read back here. The caller's HouseID argument goes on to the
            // prepayment and bill steps.
            string ChargeID = "0";
            //执行预押金操作
            rc = DataSource.Query(txtSQL, null, dt);
            if (rc.Code <= 0)
            {
                throw new Exception(rc.Summary);
            }
            else
            {
                if (dt != null && dt.Rows.Count > 0)
                {
                    if (PublicFuction.CNullToInt64(dt.Rows[0][0]) < 0)
                    {
                        throw new Exception("该操作将导致押金余额为负,不允许操作");
                    }
                    // The new deposit detail ID links the prepayment entry back to this transfer.
                    // The next line replaces the instance's CustomerID field.
                    BusinessID = dt.Rows[0][0].ToString();
                    CustomerID = dt.Rows[0]["CustomerID"].ToString();
                    ChargeID = dt.Rows[0]["ChargeID"].ToString();
                }
            }

            //插入预收款业务操作 首先记录余额
            ChargePrePaymentSingle MyPrePayment = new ChargePrePaymentSingle();
            string Type = "301020"; //预收约
            // This overload passes the bill data, remark, operator date, bill code and calculation
            // period through to the prepayment SQL. The text appended below sits inside that SQL's
            // batch.
            txtSQL = MyPrePayment.GetPrePaymentSql(CustomerID, HouseID, ChargeItemID, Type, SquareTypeID, OccurBalance * -1, "0", UserID, true, BillType, BillNum, BusinessID, Remark, OperatorDate, BillCode, CalcStartDate, CalcEndDate);
            dt = new DataTable();
            string sqlBill = "";
            //如果是单据收款，则插入一条单据流水
            if (BillType.Length > 0 && BillNum.Length > 0)
            {
                // The bill line shows the transfer as a positive amount. With the 302005 negation
                // this restores the caller's value: 100 becomes -100 and then 100 again.
                decimal price = OccurBalance*-1;
                sqlBill = " exec Charge_Bill_AddUsedDetail @BillType='" + PublicFuction.CStrToSqlStr(BillType) + "',@BillNum='" + PublicFuction.CStrToSqlStr(BillNum) + "',@BillCode='" + PublicFuction.CStrToSqlStr(BillCode) + "',@CustomerID='" + CustomerID;
                sqlBill += "',@HouseID=" + HouseID + ",@ChargeItemID=" + ChargeItemID + ",@ChargeID=0,@SubjectCode='" + SubjectCode + "',@Amount=1,@Price=" + price;
                sqlBill += ",@BillFund=" + price + ",@Content='',@TotalRemark='" + PublicFuction.CStrToSqlStr(Remark) + "',@UserID=" + UserID + ",@OperatorDate='" + OperatorDate ;
                // The bill links to the prepayment detail through @preBusinessID. The SQL returned
                // by GetPrePaymentSql must therefore declare and set that variable before this
                // point.
                sqlBill += "',@TableName='Wygl_Charge_PrePaymentDetail',@BusinessID=@preBusinessID";
            }
            // The commit, return and ERROR_HANDLER rollback appended below assume the prepayment
            // SQL opened a transaction and jumps to that label on error.
            txtSQL += sqlBill;

            //执行语句
            txtSQL += "commit transaction";
            txtSQL += "\r\n return ";
            txtSQL += "\r\n ERROR_HANDLER:";
            txtSQL += "\r\n	ROLLBACK TRANSACTION ";

            //执行语句
            rc = DataSource.Query(txtSQL, null, dt);
            // A failure here throws after the deposit batch has already committed.
            if (rc.Code <= 0)
            {
                throw new Exception(rc.Summary);
            }
            //是否需要开发票
            if (DzTaxType > 0 && dt.Rows.Count > 0)
            {
                // The order code comes from GuidTo16String for each invoice request, and both
                // posting methods receive it.
                string orderCode_diaozhao7 = GuidTo16String();
                // The first value of the prepayment result is sent as the item code on the
                // invoice.
                BillTax billtax = new BillTax(CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark, "", "", "", "");
                // A DzTaxType above 1 posts through PostBillInfo, which returns the bill usage ID
                // into the out parameter. A value of exactly 1 posts through PostDZFPBillInfo, and
                // BillUsedID stays "0".
                if (DzTaxType > 1)
                {
                    //申报操作
                    BillUsedID = billtax.PostBillInfo(
                    orderCode_diaozhao7,
                    BillRemark,//备注
                    CustomerTaxCode,//CustomerTaxCode
                    CustomerAddressPhone,//CustomerAddressPhone
                    CustomerBankAccount,//CustomerBankAccount
                    Remark,//ItemName商品名称
                    "",//规格
                    dt.Rows[0][0].ToString(),///Itemcode商品编码
                    "",//单位
                    "",//单价
                    "",//税码
                    "",//税率
                    "",//数量
                     0,
                    DzTaxType);
                }
                else//电子台账
                {
                    //申报操作
                    billtax.PostDZFPBillInfo(orderCode_diaozhao7,//业务标识    
                        BillRemark, //备注                
                        CustomerTaxCode,//CustomerTaxCode
                        CustomerAddressPhone,//CustomerAddressPhone
                        CustomerBankAccount,//CustomerBankAccount
                        Remark,//ItemName
                        "", //规格
                        dt.Rows[0][0].ToString(),//Itemcode
                        "",//单位
                        "",//单价
                        "",//税码
                        "",//税率
                        ""//数量
                        );
                }
            }
            // rc has not changed since the check above, so this repeats that result.
            if (rc.Code <= 0)
            {
                throw new Exception(rc.Summary);
            }
        }
        /// <summary>
        /// Multiplies together each byte of a new GUID plus one, subtracts the current tick count,
        /// and formats the result as lowercase hexadecimal. Unless overflow checking is turned on,
        /// the product wraps around within a long. A negative difference prints as its 16-digit
        /// two's-complement hex form.
        /// </summary>
        private String GuidTo16String()
        {
            long i = 1;
            foreach (byte b in Guid.NewGuid().ToByteArray())
                i *= ((int)b + 1);
            return string.Format("{0:x}", i - DateTime.Now.Ticks);
        }

        /// <summary>
        /// 押金单据操作
        /// </summary>
        /// <param name="OpType">操作类型OpType：0核销/1冲销/2结账/3作废交账</param>
        /// <param name="BusinessID">业务ID</param>
        /// <param name="TableName">业务表名</param>
        public void OpBill(string OpType,string BusinessID,string TableName)
        {
            // The stored procedure does the work. OpType is sent as a SmallInt and BusinessID as a
            // BigInt, so both strings must be numeric.
            ParameterList pl = new ParameterList();
            pl.addParameter("@OpType", SqlDbType.SmallInt, 0, OpType);
            pl.addParameter("@BusinessID", SqlDbType.BigInt, 0, BusinessID);
            pl.addParameter("@TableName", SqlDbType.VarChar, 50, TableName);
            ReturnCode rc = DataSource.RunProc("Charge_Bill_Operate", pl);
            // Only negative codes throw. Zero and positive codes return normally.
            if (rc.Code < 0)
            {
                throw new Exception(rc.Summary);
            }
        }

        /// <summary>
        /// 预收约转
        /// </summary>
        /// <param name="RowID"></param>
        /// <param name="SquareTypeID"></param>
        /// <param name="SubjectCode"></param>
        /// <param name="OccurBalance"></param>
        /// <param name="ChargeItemID"></param>
        /// <param name="BillType"></param>
        /// <param name="BillNum"></param>
        /// <param name="BillCode"></param>
        /// <param name="Remark"></param>
        /// <param name="UserID"></param>
        public void ToTempBalance(string RowID, string SquareTypeID, string SubjectCode, decimal OccurBalance, string ChargeItemID, string ChargeStandardID, string ShouldChargeDate, string CalcStartDate, string CalcEndDate, string Price, string BillType, string BillNum, string BillCode, string Remark, string UserID)
        {
            //记录业务关系
            ParameterList pl = new ParameterList();
            // Same two-step pattern as the six-argument ToPreBalance: a committed deposit batch,
            // then a separate prepayment batch. The transfer here uses subject 302006.
            ReturnCode rc = new ReturnCode();
            //当前指定为预收款转约
            if (SubjectCode.Equals("302006"))
            {
                // 302006 takes a positive amount off the deposit. GetDepositDetailID later looks
                // for the latest detail with this subject.
                OccurBalance = OccurBalance * -1;
            }
            // The dates here follow the database server's clock. As in ToPreBalance, only the
            // negative guard after the update stops an overdraft. A deposit of 60 with a 302006
            // transfer of 100 rolls back and throws.
            string txtSQL = " begin transaction " + @"--前余额
declare @DailyClosingHour int --日结时间 
declare @DailyClosingDay varchar(10) --日结日期 
select @DailyClosingHour = ParamValue from System_ParamValue with(nolock)  where ParamTypeID='10000000' and paramValueID = '91' 
if (@DailyClosingHour = 0 or @DailyClosingHour = null or @DailyClosingHour > 24 or @DailyClosingHour < 0) 
begin 
     set @DailyClosingHour = 24 
end 
if(convert(int,convert(varchar(2),getdate(),114)) < @DailyClosingHour) 
begin 
     set @DailyClosingDay = convert(varchar(10),getdate(),120) 
end 
else 
begin 
     set @DailyClosingDay = convert(varchar(10),dateadd(d,1,getdate()),120) 
end 
declare @BeforeBalance decimal(9,2)
declare @CustomerID bigint
declare @HouseID bigint
declare @ChargeID int ,@BusinessID bigint 
select @HouseID = HouseID,@CustomerID = CustomerID, @ChargeID = ChargeID, @BeforeBalance = Balance from Wygl_Charge_ChargeDeposit with(nolock)  where ID = " + RowID + @"
--更新
update Wygl_Charge_ChargeDeposit set Balance = Balance + " + OccurBalance + " where ID =" + RowID + "\r\n";
            txtSQL += " if @@error <> 0 goto ERROR_HANDLER " + "\r\n";

            //后余额
            txtSQL += @"--后余额
declare @AfterBalance decimal(9,2)
select @AfterBalance = Balance from Wygl_Charge_ChargeDeposit with(nolock)  where ID = " + RowID + @"
insert into Wygl_Charge_ChargeDepositDetail (CustomerID, ChargeID, SubjectCode, SquareTypeID,OperatorDate, BeforeBalance, OccurBalance, AfterBalance, UserID, MainID,DailyClosingDay,HouseID)
values (@CustomerID, @ChargeID, '" + SubjectCode + @"', '" + SquareTypeID + @"',convert(varchar(10),getdate(),120), @BeforeBalance, " + OccurBalance + ", @AfterBalance, " + UserID + "," + RowID + ",@DailyClosingDay,@HouseID)\r\n";
            txtSQL += " if @@error <> 0 goto ERROR_HANDLER " + "\r\n";
            txtSQL += " select @BusinessID = SCOPE_IDENTITY() \r\n";

            //ADDSUM SUBTRACTSUM
            //AddSum与SubtractSum不会影响余额，所以放在第一步
            txtSQL += @"declare @AddSum decimal(9,2)
declare @SubtractSum decimal(9,2)
select @AddSum = isnull(sum(OccurBalance),0) from Wygl_Charge_ChargeDepositDetail with(nolock)  where MainID = " + RowID + " and OccurBalance > 0 and isnull(IsCanceled,0) <> 1\r\n";
            txtSQL += @"select @SubtractSum = isnull(sum(OccurBalance),0) from Wygl_Charge_ChargeDepositDetail with(nolock)  where MainID = " + RowID + " and OccurBalance < 0 and isnull(IsCanceled,0) <> 1\r\n";
            txtSQL += @"update Wygl_Charge_ChargeDeposit set AddSum = @AddSum, SubtractSum = @SubtractSum where ID = " + RowID + "\r\n";
            txtSQL += " if @@error <> 0 goto ERROR_HANDLER " + "\r\n";
            //累计抵扣日期
            if (SubjectCode.Equals("302006"))
            {
                txtSQL += "update Wygl_Charge_ChargeDeposit set SubtractDate = getDate() where ID = " + RowID + "\r\n";
                txtSQL += " if @@error <> 0 goto ERROR_HANDLER " + "\r\n";
            }
            //累计余额日期
            else
            {
                txtSQL += "update Wygl_Charge_ChargeDeposit set AddDate = getDate() where ID = " + RowID + "\r\n";
                txtSQL += " if @@error <> 0 goto ERROR_HANDLER " + "\r\n";
            }
            //负余额操作控制 将押金的负数操作从全局性的ERROR_HANDLER中分离出来。否则可能导致余额的错误
            txtSQL += " if (" + OccurBalance + "<0) and exists(select 1 from Wygl_Charge_ChargeDeposit with(nolock) where ID = " + RowID + " and Balance<0 )\r\n\tbegin\r\n ROLLBACK TRANSACTION \r\n select -1 BusinessID,-1 CustomerID,-1 HouseID,-1 ChargeID  \r\n return \r\n\tend\r\n";
            //将业务id位置提前，因为没有业务相关的操作（例如单据核销等）必然会导致ERROR_Handler导致不能获得new_id，导致客户端判断错误
            txtSQL += "  select @BusinessID BusinessID,@CustomerID CustomerID,@HouseID HouseID,@ChargeID ChargeID \r\n";

            //执行语句
            txtSQL += "commit transaction";
            txtSQL += "\r\n return ";
            txtSQL += "\r\n ERROR_HANDLER:";
            txtSQL += "\r\n	ROLLBACK TRANSACTION ";
            DataTable dt = new DataTable();
            string BusinessID = "0";
            string HouseID = "0";
            string ChargeID = "0";
            //执行语句
            rc = DataSource.Query(txtSQL, null, dt);
            if (rc.Code <= 0)
            {
                throw new Exception(rc.Summary);
            }
            else
            {
                if (dt != null && dt.Rows.Count > 0)
                {
                    if (PublicFuction.CNullToInt64(dt.Rows[0][0]) < 0)
                    {
                        throw new Exception("该操作将导致押金余额为负,不允许操作");
                    }
                    BusinessID = dt.Rows[0][0].ToString();
                    CustomerID = dt.Rows[0]["CustomerID"].ToString();
                    ChargeID = dt.Rows[0]["ChargeID"].ToString();
                    HouseID = dt.Rows[0]["HouseID"].ToString();
                }
            }
            //插入预收款业务操作 首先记录余额
            ChargePrePaymentSingle MyPrePayment = new ChargePrePaymentSingle();
            string Type = "301020"; //预收约
            // The prepayment entry uses type "301020" and the negated amount, as in ToPreBalance.
            // The standard, date, period, price and bill arguments of this method do not reach
            // GetPrePaymentSql.
            txtSQL = MyPrePayment.GetPrePaymentSql(CustomerID, HouseID, ChargeItemID, Type, SquareTypeID, OccurBalance * -1, "0", UserID, true, "", "", BusinessID);
            dt = new DataTable();
            //执行语句
            rc = DataSource.Query(txtSQL, null, dt);
            // A failure in the prepayment step throws after the deposit batch has already
            // committed.
            if (rc.Code <= 0)
            {
                throw new Exception(rc.Summary);
            }
        }

        /// <summary>
        /// 押金退回
        /// </summary>
        /// <param name="RowID"></param>
        /// <param name="OccurBalance"></param>
        /// <param name="OperatorDate"></param>
        /// <param name="IsTempCharge"></param>
        /// <returns></returns>
        public long ChargeDepositReturned(long RowID, string OccurBalance, string OperatorDate,int IsTempCharge)
        {
            // Stays 0 when the procedure returns no row, so callers must treat 0 as "no new
            // record".
            long NewID = 0;
            ParameterList pl = new ParameterList();
            pl.addParameter("@RowID", SqlDbType.BigInt, 0, RowID);
            pl.addParameter("@OccurBalance", SqlDbType.Decimal, 0, PublicFuction.CNullToDec(OccurBalance));
            pl.addParameter("@OperatorDate", SqlDbType.VarChar, 0, OperatorDate);
            pl.addParameter("@IsTempCharge", SqlDbType.Int, 0, IsTempCharge);
            // The user comes from the logged-in session, not from an argument.
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            DataTable dt = new DataTable();
            // The procedure's return code is not checked. The outcome is judged only by the first
            // value of its first row.
            DataSource.RunProc("Charge_Charge_ChargeDepositReturned", pl, dt);
            if (dt.Rows.Count > 0)
            {
                NewID = PublicFuction.CNullToInt64(dt.Rows[0][0]);
            }
            return NewID;
        }
        /// <summary>
        /// Returns the Balance of one main row by its ID, ignoring the instance's customer. It
        /// gives 0 when no row matches or the query fails, so a missing row looks the same as a
        /// zero balance.
        /// </summary>
        public decimal GetTotalDepositByID(long DepositRowID)
        {
            string SQL = "select Balance from Wygl_Charge_ChargeDeposit  with (nolock) where ID=" + DepositRowID;
            DataTable dt = new DataTable();
            DataSource.Query(SQL, null, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                return PublicFuction.CNullToDec(dt.Rows[0]["Balance"]);
            }
            return 0;
        }

        /// <summary>
        /// 获取押金退款时，301020 预收款入账的明细
        /// </summary>
        /// <param name="DepositRowID"></param>
        /// <returns></returns>
        public long GetDepositDetailID(long DepositRowID)
        {
            // Finds the most recent detail with subject 302006 under the given main row, the
            // highest ID, which is the row ToTempBalance writes. Returns 0 when there is none.
            string SQL = "select top 1 ID from Wygl_Charge_ChargeDepositDetail  with (nolock) where SubjectCode='302006' and MainID=" + DepositRowID + " order by ID desc ";
            DataTable dt = new DataTable();
            DataSource.Query(SQL, null, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                return PublicFuction.CNullToInt64(dt.Rows[0][0]);
            }
            return 0;
        }
    }
}
