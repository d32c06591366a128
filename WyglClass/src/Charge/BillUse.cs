/*
 * Manages issued bill and receipt rows in Bill_BillUsed through the BelleRia DataSource. It
 * records a use with its detail lines, resets a row for reuse, destroys it, changes its number,
 * confirms or unconfirms it singly or in batches, and cancels it through stored procedures; it
 * also queries amounts and report rows. Write methods build SQL text or stored-procedure calls
 * with a ParameterList, run them with DataSource.Execute, Query or RunProc, and turn a negative
 * ReturnCode.Code into an exception carrying Summary or a fixed message. DoDestroy, DoChange,
 * UnCheckBill and HangBill first call IsBusinessClosed. It follows each bill through
 * Bill_BillUsedDetail and Bill_BillDetailBusiness to the four business tables. AddIdListParameters
 * is the shared helper that turns a comma-separated ID string into numbered parameters for IN
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using BelleRia;
using BelleRia.Ado;
using BelleRia.Base;
using WyglClass.Charge.Entity;

namespace WyglClass.Charge
{
    /// <summary>
    /// Declares no fields, so nothing is shared between calls. Each method builds its own
    /// ParameterList and talks to the database only through the static DataSource and the helpers
    /// it names, so an instance can be created per operation.
    /// </summary>
    public class BillUse
    {
        public BillUse()
        {
        }

        //由子程序调用，发票使用
        public void DoUse(string UsedDate, string BillTitle, string TotalBalance, string Remark, string itemInfo, string DealuserID, string RowID)
        {
            // The header update marks the row used and stamps OpDate on the server. The detail
            // inserts built below are appended to this same string, so one Execute call sends the
            // header update and every detail insert as a single batch separated by the trailing
            // line breaks.
            string updateSQL = "update Bill_BillUsed set BillTitle = @BillTitle, UsedDate = @UsedDate, BillFund = @BillFund, Remark = @Remark, IsUsed = 1, DealUserID = @DealUserID, OpDate = getDate() where ID = @RowID\r\n";
            ParameterList paraList = new ParameterList();
            // Text arguments are replaced by empty strings when null, but DealuserID and RowID are
            // passed through unchanged to Int and BigInt parameters.
            paraList.addParameter("@BillTitle", System.Data.SqlDbType.VarChar, 8000, BillTitle ?? "");
            paraList.addParameter("@UsedDate", System.Data.SqlDbType.VarChar, 100, UsedDate ?? "");
            // TotalBalance is bound as VarChar to the BillFund column, so any numeric conversion
            // is left to SQL Server when the statement runs.
            paraList.addParameter("@BillFund", System.Data.SqlDbType.VarChar, 100, TotalBalance ?? "");
            paraList.addParameter("@Remark", System.Data.SqlDbType.VarChar, 8000, Remark ?? "");
            paraList.addParameter("@DealUserID", System.Data.SqlDbType.Int, 0, DealuserID);
            paraList.addParameter("@RowID", System.Data.SqlDbType.BigInt, 0, RowID);
            // itemInfo holds items separated by '§', and each item holds fields separated by '￡';
            // only fields 0 to 3 are read below. For example, "A￡2￡10￡20§B￡1￡5￡5" gives two
            // inserts using @Content0..@ItemFund0 and @Content1..@ItemFund1. An empty itemInfo
            // splits into one empty item whose items[1] throws IndexOutOfRangeException before any
            // SQL runs, and a null itemInfo throws NullReferenceException.
            string[] item = itemInfo.Split(new char[] { '§' });			//key,item
            string[] items;
            int index = 0;
            foreach (string str in item)
            {
                items = str.Split(new char[] { '￡' });//0content,1amount,2price,3billfund,4render
                // Each insert reuses @RowID as BillUsedID. The parameter names get the loop index
                // as a suffix so that every item's values stay distinct within the one batch.
                updateSQL += "insert into Bill_BillUsedDetail (BillUsedID, Content, Amount, Price, BillFund) values (@RowID, @Content" + index + ", @Amount" + index + ", @Price" + index + ", @ItemFund" + index + ")\r\n";
                paraList.addParameter("@Content" + index, System.Data.SqlDbType.VarChar, 8000, items[0]);
                paraList.addParameter("@Amount" + index, System.Data.SqlDbType.VarChar, 100, items[1]);
                paraList.addParameter("@Price" + index, System.Data.SqlDbType.VarChar, 100, items[2]);
                paraList.addParameter("@ItemFund" + index, System.Data.SqlDbType.VarChar, 100, items[3]);
                index++;
            }
            // A negative Code is turned into an exception carrying Summary. No rows have been
            // reported as changed in that case, so callers treat any throw as a failed use.
            ReturnCode result = DataSource.Execute(updateSQL, paraList);
            if (result.Code < 0)
            {
                throw new Exception(result.Summary);
            }
        }

        //由子程序调用，发票作废再使用，删除明细，恢复至最初状态
        public void DoReUse(string RowID)
        {
            string sql = string.Empty;
            // The script reads the bill's BillType, then the DZReceiptType rule for that type.
            // When the rule is 1, it selects the current user's role special value for TypeID 85
            // and turns a null into '0'. Otherwise it returns a constant 1, so bill types without
            // that rule always pass. SystemUsers.UserID is concatenated into the text, and only
            // @RowID is a parameter.
            sql = "DECLARE @BillType VARCHAR(10)='' \n" +
             "DECLARE @DZReceiptType INT=0 \n" +
             "SELECT @BillType=BillType from Bill_BillUsed WITH(nolock) WHERE ID = @RowID \n" +
             "SELECT @DZReceiptType=DZReceiptType FROM Bill_BillBookSerailRule WITH(NOLOCK) WHERE BillType=@BillType \n" +
             "IF(@DZReceiptType=1) \n" +
             "BEGIN \n" +
             "--是否有电子发票启用权限  \n" +
             "SELECT  ISNULL(TypeValue,'0') AS TypeValue FROM    dbo.System_RoleSpecialValue a WITH(nolock) LEFT JOIN System_RoleUser b WITH(nolock) ON a.RoleID = b.RoleID WHERE   b.UserID = " + SystemUsers.UserID + " AND TypeID = 85 \n" +
             "END \n" +
             "ELSE \n" +
             "BEGIN \n" +
             "SELECT 1 AS TypeValue \n" +
             "end ";
            ParameterList queryParaList = new ParameterList();
            queryParaList.addParameter("@RowID", System.Data.SqlDbType.BigInt, 0, RowID);
            DataTable dtResult = new DataTable();
            DataSource.Query(sql, queryParaList, dtResult);
            // Only the first cell of the first row is read. A value converting to 0 stops the
            // reset before any data changes, so the permission check must stay ahead of the update
            // below.
            if (PublicFuction.CNullToInt(dtResult.Rows[0][0]) == 0)
            {
                throw new Exception("没有电子收据启用的权限，不能启用!");
            }
            // The update restores the header to its unused state: it clears the title, amounts,
            // user, customer, house list, check, change, destroy and day-closing fields. The
            // following delete removes all detail lines of the bill. Both run in one Execute, with
            // the header update first.
            string updateSQL = "update Bill_BillUsed set BillTitle = '', UsedDate = NULL, BillFund = 0, CheckUserID = NULL, CheckDate = NULL,"
                + "OpDate = NULL, DealUserID = NULL, Remark = '', CustomerID = NULL, HouseList = '',"
                + "IsChange = 0,ChangeDate=null,ChangeUserID=null,"
                + "IsDestroy = 0,IsDayClosing=0,"
                + "DestroyDate = NULL, IsUsed = 0,IsCheck=0 Where ID = @RowID;"
                + "delete from Bill_BillUsedDetail where BillUsedID = @RowID\r\n";
            ParameterList paraList = new ParameterList();
            paraList.addParameter("@RowID", System.Data.SqlDbType.BigInt, 0, RowID);
            ReturnCode result = DataSource.Execute(updateSQL, paraList);
            if (result.Code < 0)
            {
                throw new Exception(result.Summary);
            }
        }

        //由子程序调用，确认收据
        public void DoCheck(string UsedDate, string BillTitle, string TotalBalance, string Remark, string itemInfo, string CheckUserID, string RowID)
        {
            // Only RowID and CheckUserID are used. They are passed to CheckBill with an empty
            // account book, voucher number and check date, so the Charge_Calc_BillCheck procedure
            // receives RowID as a one-element ID list.
            CheckBill(RowID, string.Empty, CheckUserID, "", "");
        }

        //由子程序调用，收据作废
        public void DoDestroy(string UsedDate, string BillTitle, string TotalBalance, string Remark, string itemInfo, string DestroyUserID, string RowID)
        {
            // Destroying is refused when any business row linked to this bill's detail lines is
            // closed. The check queries the database before the update, so it reflects the state
            // at that moment.
            if (IsBusinessClosed(RowID))
            {
                throw new Exception("业务已结账！禁止票据操作！");
            }
            // Destroying sets IsUsed back to 0 and IsDestroy to 1 and stamps DestroyDate on the
            // server. Detail lines are left in place, unlike DoReUse, which deletes them.
            string updateSQL = "update Bill_BillUsed set Remark = @Remark, IsUsed = 0, IsDestroy = 1, DestroyDate = getDate(), DestroyUserID = @DestroyUserID,BatchDestoryId=1 where ID = @RowID\r\n";
            ParameterList paraList = new ParameterList();
            paraList.addParameter("@Remark", System.Data.SqlDbType.VarChar, 8000, Remark ?? "");
            // DestroyUserID is bound as VarChar here, while the other user IDs in this class are
            // bound as Int.
            paraList.addParameter("@DestroyUserID", System.Data.SqlDbType.VarChar, 100, DestroyUserID ?? "");
            paraList.addParameter("@RowID", System.Data.SqlDbType.BigInt, 0, RowID);
            ReturnCode result = DataSource.Execute(updateSQL, paraList);
            if (result.Code < 0)
            {
                throw new Exception(result.Summary);
            }
        }

        //发票批量确认
        public void DoBatchCheck(string CheckUserID, string BillDetailID)
        {
            // Every used bill belonging to one book detail is confirmed first. Only then is
            // CheckedNum for that book detail recounted from Bill_BillUsed, so the count includes
            // the rows just confirmed. Reversing the two statements would store the old count.
            string updateSQL = "update Bill_BillUsed set IsUsed = 1, IsCheck = 1, CheckUserID = @CheckUserID, CheckDate = getDate() where BillDetailID = @BillDetailID and IsUsed = 1\r\n" +
                "update Bill_BillInfoDetail set CheckedNum = (select count(*) from Bill_BillUsed where BillDetailID = @BillDetailID and IsUsed = 1 and IsCheck = 1) where ID = @BillDetailID\r\n";
            ParameterList paraList = new ParameterList();
            paraList.addParameter("@CheckUserID", System.Data.SqlDbType.Int, 0, CheckUserID);
            paraList.addParameter("@BillDetailID", System.Data.SqlDbType.BigInt, 0, BillDetailID);
            ReturnCode result = DataSource.Execute(updateSQL, paraList);
            if (result.Code < 0)
            {
                throw new Exception(result.Summary);
            }
        }

        private static string AddIdListParameters(ParameterList paraList, string prefix, string idList)
        {
            string[] ids = idList.Split(',');
            StringBuilder names = new StringBuilder();
            for (int i = 0; i < ids.Length; i++)
            {
                // A comma is written only before the second and later names, so the result never
                // starts or ends with one.
                if (i > 0)
                {
                    names.Append(",");
                }
                names.Append(prefix).Append(i);
                paraList.addParameter(prefix + i, SqlDbType.BigInt, 0, ids[i].Trim());
            }
            return names.ToString();
        }

        /// <summary>
        /// Works in two phases. One Query runs a batch that first selects generated UPDATE
        /// statements for the Wygl_Charge_ChargePayment rows linked to the given bills, then
        /// confirms the bills and recounts CheckedNum. After that, each generated statement is run
        /// with its own Execute call.
        /// </summary>
        public void BatchCheck(string CheckUserID, string ID)
        {
            string sqlBusiness = "";
            ParameterList paraList = new ParameterList();
            paraList.addParameter("@CheckUserID", System.Data.SqlDbType.Int, 0, CheckUserID);
            // The loop below writes @ID0, @ID1 and so on into each SELECT. They match the
            // parameters added here only because both come from splitting the same ID string on
            // ',' with the same index.
            string idParams = AddIdListParameters(paraList, "@ID", ID);
            string[] idArray = ID.Split(',');
            for (int i = 0; i < idArray.Length; i++)
            {
                // Each SELECT produces one UPDATE text per linked payment. The text embeds
                // CheckUserID and BusinessID as literals through convert, so the generated
                // statements need no parameters when run later.
                sqlBusiness = sqlBusiness
                    + "select "
                    + " 'update ' + a.TableName + ' set isCheck = 1 , CheckDate = getdate() ,CheckUserID = ' + convert(varchar(20), @CheckUserID) + ' from ' + a.TableName + ' where id =' + convert(varchar(20),a.BusinessID ) as ExecSql " +
                      " from Bill_BillDetailBusiness a  " +
                     " inner join Bill_BillUsedDetail b on a.billdetailid = b.id " +
                     " inner join Bill_BillUsed c on c.id = b.billusedid " +
                     " where a.TableName='Wygl_Charge_ChargePayment' and  c.id = @ID" + i + " \n";
                // UNION is written between consecutive SELECTs but not after the last. Plain UNION
                // removes duplicate statements, so a payment reached from two bills is updated
                // once.
                if (!(i == (idArray.Length - 1)))
                    sqlBusiness += " Union \n";
            }


            // The bills are confirmed only where IsUsed = 1. CheckedNum is then recomputed for
            // every Bill_BillInfoDetail row in the table, not just the affected books. The LEFT
            // JOIN and isnull set books with no confirmed bills to 0.
            string updateSQL = sqlBusiness +
                "update Bill_BillUsed set IsUsed = 1, IsCheck = 1, CheckUserID = @CheckUserID, CheckDate = getDate() where ID in( " + idParams + ") and IsUsed = 1\r\n" +
                "update Bill_BillInfoDetail set CheckedNum =  isnull(b.checkedcount,0) from Bill_BillInfoDetail a \n " +
                " left join  \n " +
                "  (select billdetailid,count(*) checkedcount from Bill_BillUsed where  IsUsed = 1  \n" +
                "and IsCheck = 1 group by billdetailid) b on a.id = b.billdetailid \n";

            DataTable dtResult = new DataTable();
            // Query is used instead of Execute because the ExecSql column produced by the leading
            // SELECTs must come back in dtResult for the second phase.
            ReturnCode result = DataSource.Query(updateSQL, paraList, dtResult);
            if (result.Code < 0)
            {
                throw new Exception(result.Summary);
            }
            if (dtResult != null)
            {
                for (int j = 0; j < dtResult.Rows.Count; j++)
                {
                    // Each generated statement runs without parameters. The loop stops at the
                    // first negative Code, and statements and header updates already run are not
                    // reversed here.
                    ReturnCode execResult = DataSource.Execute(dtResult.Rows[j]["ExecSql"].ToString(), null);
                    if (execResult.Code < 0)
                    {
                        throw new Exception(execResult.Summary);
                    }
                }
            }
        }

        //发票批量取消确认
        public void BatchUnCheck(string CheckUserID, string ID)
        {
            // Mirrors BatchCheck. The generated statements reset isCheck, CheckDate and
            // CheckUserID on linked payments, and only for bills that are still confirmed
            // (c.IsCheck = 1) when the batch starts.
            string sqlBusiness = "";
            ParameterList paraList = new ParameterList();
            string idParams = AddIdListParameters(paraList, "@ID", ID);
            string[] idArray = ID.Split(',');
            for (int i = 0; i < idArray.Length; i++)
            {
                sqlBusiness = sqlBusiness
                    + "select  " +
                     " 'update ' + a.TableName + ' set isCheck = 0 , CheckDate = null ,CheckUserID = 0 from ' + a.TableName + ' where id =' + convert(varchar(20),a.BusinessID ) as ExecSql \n" +
                     " from Bill_BillDetailBusiness a  \n" +
                     " inner join Bill_BillUsedDetail b on a.billdetailid = b.id \n" +
                     " inner join Bill_BillUsed c on c.id = b.billusedid \n" +
                     " where a.TableName='Wygl_Charge_ChargePayment'  and c.IsCheck = 1 and  c.id = @ID" + i + " \n";
                if (!(i == (idArray.Length - 1)))
                    sqlBusiness += " Union \n";
            }


            // Only rows that are used and confirmed are reset. IsUsed stays 1 and CheckUserID
            // becomes 0 rather than NULL. CheckedNum is recounted across all book details, as in
            // BatchCheck.
            string updateSQL = sqlBusiness +
                "update Bill_BillUsed set IsUsed = 1, IsCheck = 0, CheckUserID = 0 , CheckDate = NULL " +
                " where ID in( " + idParams + ") and IsUsed = 1 and IsCheck = 1 \r\n" +
                "update Bill_BillInfoDetail set CheckedNum = isnull(b.checkedcount,0) from Bill_BillInfoDetail a \n " +
                " left join  \n " +
                "  (select billdetailid,count(*) checkedcount from Bill_BillUsed where  IsUsed = 1  \n" +
                "and IsCheck = 1 group by billdetailid) b on a.id = b.billdetailid \n";

            DataTable dtResult = new DataTable();
            // As in BatchCheck, the first result set must carry the ExecSql column that the loop
            // below runs one statement at a time.
            ReturnCode result = DataSource.Query(updateSQL, paraList, dtResult);
            if (result.Code < 0)
            {
                throw new Exception(result.Summary);
            }
            if (dtResult != null)
            {
                for (int j = 0; j < dtResult.Rows.Count; j++)
                {
                    // A failing generated statement throws at once. Statements before it and the
                    // earlier header update remain applied.
                    ReturnCode execResult = DataSource.Execute(dtResult.Rows[j]["ExecSql"].ToString(), null);
                    if (execResult.Code < 0)
                    {
                        throw new Exception(execResult.Summary);
                    }
                }
            }
        }

        /// <summary>
        /// Returns used bills with a customer, together with customer name, house name, bill type
        /// name, a yes/no confirmed label and the names of the dealing and checking users. The
        /// customers are limited to those from sales or rent records of houses in scope, and
        /// results are ordered by bill type and number.
        /// </summary>
        public DataTable BillUsedQuery(string strWhere, int HouseID)
        {
            string sql = string.Empty;
            // A negative HouseID is clamped to 0. The house filters below are added only when
            // HouseID is above 0, so 0 means no house restriction.
            if (HouseID < 0)
            {
                HouseID = 0;
            }
            // @HouseID is declared as text so it can be concatenated into the LIKE pattern below.
            // @UserID comes from the session, and a missing session value throws
            // NullReferenceException when ToString is called.
            sql += " Declare @HouseID varchar(200) \n" +
                    " Set @HouseID='" + HouseID + "' \n" +
                    " Declare @UserID BigInt \n" +
                    " Set @UserID=" + System.Web.HttpContext.Current.Session["UserID"].ToString() + " \n";
            sql += " select b.CustomerName,d.Housename,g.ParamValueName BillTypeName,IsCheckName = case IsCheck when 0 then '否' when 1 then '是' end, \n"
                + " h.UserName DealUserName,i.UserName CheckUserName, \n"
                + " a.* from Bill_BillUsed a  with (nolock)  \n"
                + " inner join Wygl_Tenement_CustomerInfo b  with (nolock) on a.CustomerID = b.ID \n"
                + " inner join (  \n"
                + " \t\tselect CustomerID from Wygl_Tenement_Sales  a  with (nolock)  \n"
                + "      inner join CRM_HouseInfo b  with (nolock) on a.HouseID = b.ID ";

            if (HouseID > 0)
            {
                // The house's ancestor path plus its own ID and '|' is matched against '|' +
                // @HouseID + '|'. This selects the chosen house and every house below it. For
                // example, house 12 with AncestorID '|1|5|' becomes '|1|5|12|', which matches
                // @HouseID 1, 5 or 12.
                sql += " \t and (b.ancestorid + convert(varchar(20),b.id ) + '|'  like  '%|'+@HouseID+'|%' )  \n";
            }

            // Every session user except "1" is limited by crm_operatorhouse. A house qualifies
            // when it lies above or below a house assigned to @UserID, so the WHERE on
            // operatorcode turns the left join into a filter.
            if (!System.Web.HttpContext.Current.Session["UserID"].ToString().Equals("1"))
            {
                sql += " Left join crm_operatorhouse x  with (nolock) on x.AncestorID like '%|'+convert(varchar(20),b.id)+'|%'  \n"
                    + "  or b.AncestorID + convert(varchar(20),b.id) + '|'  like +'%|'+convert(varchar(20),x.HouseID)+'|%' \n"
                    + " where  x.operatorcode = @UserID \n";
            }
            // The second branch adds rent customers. The house and operator filters are repeated
            // because each side of the UNION has its own joins and WHERE.
            sql += " \t\tUnion  \n"
                + " \t\tselect RentCustomerID from Wygl_Tenement_RentMaster a with (nolock)  \n"
                + "      inner join CRM_HouseInfo b  with (nolock) on a.HouseID = b.ID ";
            if (HouseID > 0)
            {
                sql += " \t\tand (b.ancestorid + convert(varchar(20),b.id ) + '|'  like  '%|'+@HouseID+'|%' )  \n";
            }
            if (!System.Web.HttpContext.Current.Session["UserID"].ToString().Equals("1"))
            {
                sql += " Left join crm_operatorhouse x  with (nolock) on x.AncestorID like '%|'+convert(varchar(20),b.id)+'|%'  \n"
                    + "  or b.AncestorID + convert(varchar(20),b.id) + '|'  like +'%|'+convert(varchar(20),x.HouseID)+'|%' \n"
                    + " where  x.operatorcode = @UserID \n";
            }

            sql += " ) c on a.CustomerID = c.CustomerID \n"
                + " inner join CRM_HouseInfo d  with (nolock) on d.ID = b.HouseID  \n"
                + " inner join Bill_BillInfoDetail e  with (nolock) on a.BillDetailID = e.ID \n"
                + " left  join System_ParamValue g  with (nolock) on g.ParamTypeID = '30350005' and g.ParamValue = e.BillType \n"
                + " left  join System_Users h  with (nolock) on h.UserID = a.DealUserID \n"
                + " left  join System_Users i  with (nolock) on i.UserID = a.CheckUserID \n"
                + " where a.IsUsed = 1 and a.CustomerID > 0 \n";
            // strWhere is appended as-is after the fixed WHERE and before ORDER BY, so a non-empty
            // value has to begin with a connective such as " and ".
            if (strWhere != null && !strWhere.Equals(""))
            {
                sql += strWhere;
            }
            sql += " Order By  e.BillType,a.BillNum ";

            DataTable dtResult = new DataTable();
            DataSource.Query(sql, null, dtResult);
            return dtResult;
        }

        //收据换号
        public void DoChange(string RowID, string BillNo, string BillType)
        {
            // Changing the number is refused when any linked business row is closed, the same
            // guard used by DoDestroy.
            if (IsBusinessClosed(RowID))
            {
                throw new Exception("业务已结账！禁止票据操作！");
            }
            ReturnCode result = new ReturnCode();
            try
            {
                ParameterList paraList = new ParameterList();
                // RowID is converted to Int64 before binding. The renumbering itself happens
                // inside Charge_Calc_ChangeBillNo.
                paraList.addParameter("@BillUsedID", System.Data.SqlDbType.BigInt, 0, PublicFuction.CStrToInt64(RowID));
                paraList.addParameter("@BillNum", System.Data.SqlDbType.VarChar, 40, BillNo);
                paraList.addParameter("@BillType", System.Data.SqlDbType.VarChar, 20, BillType);
                result = DataSource.RunProc("Charge_Calc_ChangeBillNo", paraList);
                // The parameters are cleared after the procedure returns and before its result
                // code is examined.
                paraList.clareParameters();
                if (result.Code < 0)
                {
                    // A negative code throws an exception with no message. The catch below rewraps
                    // it, so callers get only the generic exception text and never result.Summary.
                    // Exceptions from building parameters or running the procedure are rewrapped
                    // the same way, keeping only their Message.
                    throw new Exception();
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        //发票冲销
        public void DoCancel(string RowID, string BillNum, string UserID)
        {
            // Cancels with BillFlag "1" and no BillCode, through the five-argument overload.
            DoCancel(RowID, BillNum, UserID, "1");
        }

        public void DoCancel(string RowID, string BillNum, string UserID, string BillFlag)
        {
            // Passes an empty BillCode, which the five-argument overload treats as absent and does
            // not send.
            DoCancel(RowID, BillNum, UserID, BillFlag, "");
        }
        /// <summary>
        /// 发票冲销（部分冲销以适应集团专票多张冲销到一张发票）
        /// </summary>
        public void DoCancel(string RowID, string BillNum, string UserID, string BillFlag, string BillCode)
        {
            // dt receives the rows the procedure returns. They are read only in the
            // company-specific step at the end.
            DataTable dt = new DataTable();
            ParameterList paraList = new ParameterList();
            // BillNum and RowID are sent only when non-empty, so the procedure can cancel by
            // number, by ID or by both. A null BillNum or RowID throws NullReferenceException on
            // Length, while BillCode below accepts null.
            if (BillNum.Length > 0)
            {
                paraList.addParameter("@BillNum", System.Data.SqlDbType.VarChar, 20, BillNum);
            }
            if (RowID.Length > 0)
            {
                paraList.addParameter("@BillUsedID", System.Data.SqlDbType.BigInt, 0, RowID);
            }
            if (!string.IsNullOrEmpty(BillCode))
            {
                paraList.addParameter("@BillCode", System.Data.SqlDbType.VarChar, 50, BillCode);
            }
            paraList.addParameter("@BillFlag", System.Data.SqlDbType.VarChar, 20, BillFlag);
            paraList.addParameter("@UserID", System.Data.SqlDbType.Int, 0, UserID);
            ReturnCode result = DataSource.RunProc("Charge_Calc_CancelByBill", paraList,dt);
            // Known negative codes are mapped to fixed user messages. Code -11 and any unlisted
            // negative code use the procedure's Summary instead.
            if (result.Code < 0)
            {
                string alertMsg = "";
                if (result.Code == -565)
                {
                    alertMsg = "没有冲销启用发票的权限！";
                }
                else if (result.Code == -570)
                {
                    alertMsg = "没有冲销废弃发票的权限！";
                }
                else if (result.Code == -4)
                {
                    alertMsg = "已交账不允许冲销！";
                }
                else if (result.Code == -3)
                {
                    alertMsg = "已核销不允许冲销！";
                }
                else if (result.Code == -5)
                {
                    alertMsg = "必须先冲销其后的缴款记录才能对冲正进行冲销！";
                }
                else if (result.Code == -6)
                {
                    alertMsg = "必须先冲销销账记录才能进行挂账冲销！";
                }
                else if (result.Code == -7)
                {
                    alertMsg = "冲销的减免金额必须小于或等于对应的应收款的总减免金额！";
                }
                else if (result.Code == -8)
                {
                    alertMsg = "对应业务后有预收款结转、预收款退款、预收款转出，必须先冲销后面的！";
                }
                else if (result.Code == -9)
                {
                    alertMsg = "冲销退款红冲后，退款金额会大于缴款金额，不允许冲销！";
                }
                else if (result.Code == -10)
                {
                    alertMsg = "必须先冲销其对应的退款业务才能进行销账冲销！";
                }
                else if (result.Code == -11)
                {
                    alertMsg = result.Summary;
                }
                else if (result.Code == -12)
                {
                    alertMsg = "冲销此笔流水将导致预收款余额为负！";
                }
                else if (result.Code == -13)
                {
                    alertMsg = "对应业务已核销或交账！";
                }
                else if (result.Code == -14)
                {
                    alertMsg = "对应业务后有预收款结转、预收款退款、预收款转出，必须先冲销后面的！";
                }
                else if (result.Code == -20)
                {
                    alertMsg = "该票据已产生报税单，不允许冲销！";
                }
                else if (result.Code == -24)
                {
                    alertMsg = "这笔业务存在后续操作，无法冲销！";
                }
                else if (result.Code == -101)
                {
                    alertMsg = "冲销红冲后，缴款金额会大于应收金额，不允许冲销，请到应收款调整模块调整相应的减免金额再冲销！";
                }
                else if(result.Code == -102)
                {
                    alertMsg = "必须先冲销违约金然后才能冲销本金！";
                }
                else if (result.Code == -999)
                {
                    alertMsg = "该笔业务通过移动缴款，无法冲销！";
                }
                else if (result.Code == -555)
                {
                    alertMsg = "该记录有红冲记录且已更换收费对象，不允许冲销！";
                }
                else if (result.Code == -556)
                {
                    alertMsg = "该应收款已经被拆分，不允许冲销！";
                }
                else if (result.Code == -558)
                {
                    alertMsg = "该明细已传输NC收款单，不允许冲销！";
                }
                else if(result.Code == -559)
                {
                    alertMsg = "该应收款已红冲，不允许冲销，请先删除负数应收款再做红冲！";
                }
                else if (result.Code == -81)
                {
                    alertMsg = "对应业务后有押金收入、押金退款、押金转出，必须先冲销后面的！";
                }
                else
                {
                    alertMsg = result.Summary;
                }
                // The failure is written to the operation log with the chosen message and RowID
                // before throwing. This happens for every negative code, including those with
                // fixed text.
                SystemOperationLog logAdo = new SystemOperationLog();
                logAdo.add("冲销失败,失败原因:" + alertMsg + ",发票编号:" + RowID);
                throw new Exception(alertMsg);
            }
            // Only when the current company's ID is 172, the first column of each returned row is
            // read as a payment ID and passed to ChargeToService.ChargeToS, one new service object
            // per row.
            if (SystemCompany.Company.CompanyID == 172)
            {
                if (dt.Rows.Count > 0)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        Int64 paymentid = PublicFuction.CNullToInt64(dt.Rows[i][0]);
                        ChargeToService scn = new ChargeToService();
                        scn.ChargeToS(paymentid);
                    }
                }
            }

        }

        /// <summary>
        /// Splits the comma-separated bill IDs into parameters and reaches every business row
        /// linked to their detail lines. Each row is left-joined to the four business tables, and
        /// only the join whose TableName matches can hit, so IsClosing is summed with missing
        /// values counted as 0. One row with a sum above 0 makes the result true. For example, a
        /// linked payment with IsClosing 1 gives a sum of 1. Bills with no linked business rows
        /// return false.
        /// </summary>
        public bool IsBusinessClosed(string RowIDArray)
        {
            bool blnResult = false;
            DataTable dt = new DataTable();
            ParameterList paraList = new ParameterList();
            string idParams = AddIdListParameters(paraList, "@RowID", RowIDArray);
            string strSQL = "select isnull(b.IsClosing, 0) + isnull(c.IsClosing,0) + isnull(d.IsClosing,0) + isnull(e.IsClosing,0) IsClosing from (\r\n"
                        + "    select TableName, BusinessID from Bill_BillDetailBusiness  with (nolock) where BillDetailID in (\r\n"
                        + "        select ID from Bill_BillUsedDetail  with (nolock) where BillUsedID in (" + idParams + ")\r\n"
                        + "    )\r\n"
                        + ") a\r\n"
                        + "left join Wygl_Charge_ChargePayment b  with (nolock) on a.TableName = 'Wygl_Charge_ChargePayment' and b.ID = a.BusinessID\r\n"
                        + "left join Wygl_Charge_PrePaymentDetail c  with (nolock) on a.TableName = 'Wygl_Charge_PrePaymentDetail' and c.ID = a.BusinessID\r\n"
                        + "left join Wygl_Charge_ChargeDepositDetail d  with (nolock) on a.TableName = 'Wygl_Charge_ChargeDepositDetail' and d.ID = a.BusinessID\r\n"
                        + "left join Card_CustomerCardDetail e  with (nolock) on a.TableName = 'Card_CustomerCardDetail' and e.ID = a.BusinessID";
            ReturnCode result = DataSource.Query(strSQL, paraList, dt);
            if (result.Code < 0)
            {
                throw new Exception(result.Summary);
            }
            foreach (DataRow dr in dt.Rows)
            {
                // The sum is never null because every term is wrapped in isnull, so int.Parse only
                // sees integer text.
                if (int.Parse(dr["IsClosing"].ToString()) > 0)
                {
                    blnResult = true;
                    break;
                }
            }
            return blnResult;
        }

        /// <summary>
        /// Reads system parameter "10000000"/"76" to choose between two queries. The result starts
        /// as true and becomes false as soon as any linked business row is not yet day-closed. Each
        /// join that finds nothing, or whose row is cancelled or excluded by subject code, defaults
        /// IsDayClosing to 1, so such rows never make the result false. No rows at all also leaves
        /// true.
        /// </summary>
        public bool IsBusinessDayClosed(string RowIDArray)
        {
            int jzIsZeroClose = PublicFuction.CNullToInt(new SystemParamValue().getParamValue("10000000", "76"));//获取参数中台账是够包含为0的业务

            bool blnResult = true;
            DataTable dt = new DataTable();
            ParameterList paraList = new ParameterList();
            string idParams = AddIdListParameters(paraList, "@RowID", RowIDArray);
            string strSQL = "select isnull(b.IsDayClosing,1) IsDayClosing1, isnull(c.IsDayClosing,1) IsDayClosing2, isnull(d.IsDayClosing,1) IsDayClosing3, isnull(e.IsDayClosing,1) IsDayClosing4 from (\r\n"
                        + "    select TableName, BusinessID from Bill_BillDetailBusiness WITH(NOLOCK) where BillDetailID in (\r\n"
                        + "        select ID from Bill_BillUsedDetail WITH(NOLOCK)  where BillUsedID in (" + idParams + ")\r\n"
                        + "    )\r\n"
                        + ") a\r\n"
                        + "left join Wygl_Charge_ChargePayment b WITH(NOLOCK) on a.TableName = 'Wygl_Charge_ChargePayment' and b.ID = a.BusinessID and b.IsCanceled = 0 and b.SubjectCode!='300140' \r\n"
                        + "left join Wygl_Charge_PrePaymentDetail c WITH(NOLOCK) on a.TableName = 'Wygl_Charge_PrePaymentDetail' and c.ID = a.BusinessID and isnull(c.IsCanceled,0) = 0 \r\n"
                        + "left join Wygl_Charge_ChargeDepositDetail d WITH(NOLOCK) on a.TableName = 'Wygl_Charge_ChargeDepositDetail' and d.ID = a.BusinessID and isnull(d.IsCanceled,0) = 0 \r\n"
                        + "left join Card_CustomerCardDetail e WITH(NOLOCK) on a.TableName = 'Card_CustomerCardDetail' and e.ID = a.BusinessID and isnull(e.IsCanceled,0) = 0 ";

            // When the parameter is 0, the query additionally excludes SubjectCode 300135 in every
            // join. Those rows then default to 1 and are ignored by the day-closing test.
            if (jzIsZeroClose == 0)//如果台账客制不包含金额为0的业务 则不允许冲销
            {
                strSQL = "select isnull(b.IsDayClosing,1) IsDayClosing1, isnull(c.IsDayClosing,1) IsDayClosing2, isnull(d.IsDayClosing,1) IsDayClosing3, isnull(e.IsDayClosing,1) IsDayClosing4 from (\r\n"
                    + "    select TableName, BusinessID from Bill_BillDetailBusiness WITH(NOLOCK) where BillDetailID in (\r\n"
                    + "        select ID from Bill_BillUsedDetail WITH(NOLOCK) where BillUsedID in (" + idParams + ")\r\n"
                    + "    )\r\n"
                    + ") a\r\n"
                    + "left join Wygl_Charge_ChargePayment b WITH(NOLOCK) on a.TableName = 'Wygl_Charge_ChargePayment' and b.ID = a.BusinessID and b.IsCanceled = 0 and b.SubjectCode!='300140' AND b.SubjectCode <> '300135' \r\n"
                    + "left join Wygl_Charge_PrePaymentDetail c WITH(NOLOCK) on a.TableName = 'Wygl_Charge_PrePaymentDetail' and c.ID = a.BusinessID and isnull(c.IsCanceled,0) = 0 AND c.SubjectCode <> '300135' \r\n"
                    + "left join Wygl_Charge_ChargeDepositDetail d WITH(NOLOCK) on a.TableName = 'Wygl_Charge_ChargeDepositDetail' and d.ID = a.BusinessID and isnull(d.IsCanceled,0) = 0 AND d.SubjectCode <> '300135' \r\n"
                    + "left join Card_CustomerCardDetail e WITH(NOLOCK) on a.TableName = 'Card_CustomerCardDetail' and e.ID = a.BusinessID and isnull(e.IsCanceled,0) = 0 AND e.SubjectCode <> '300135' ";
            }
            ReturnCode result = DataSource.Query(strSQL, paraList, dt);
            if (result.Code < 0)
            {
                throw new Exception(result.Summary);
            }
            if (dt.Rows.Count > 0)
            {
                int IsDayClosing1, IsDayClosing2, IsDayClosing3, IsDayClosing4;
                foreach (DataRow dr in dt.Rows)
                {
                    // All four columns are wrapped in isnull, so each parses as an integer. A
                    // single 0 in any column of any row is enough to return false. For example, an
                    // uncancelled linked payment with IsDayClosing 0 gives IsDayClosing1 = 0.
                    IsDayClosing1 = int.Parse(dr["IsDayClosing1"].ToString());
                    IsDayClosing2 = int.Parse(dr["IsDayClosing2"].ToString());
                    IsDayClosing3 = int.Parse(dr["IsDayClosing3"].ToString());
                    IsDayClosing4 = int.Parse(dr["IsDayClosing4"].ToString());
                    if (IsDayClosing1 == 0 || IsDayClosing2 == 0 || IsDayClosing3 == 0 || IsDayClosing4 == 0)
                    {
                        blnResult = false;
                        break;
                    }
                }
            }
            return blnResult;
        }

        /// <summary>
        /// Returns true when at least one uncancelled Wygl_Charge_ChargePayment row linked to the
        /// bill has IsEnterAccount = 0. The IF EXISTS script always returns exactly one row holding
        /// 1 or 0, which the text comparison below reads.
        /// </summary>
        public bool IsBillHang(string RowID)
        {
            bool blnResult = false;
            string strSQL = "if exists (select 1 from Wygl_Charge_ChargePayment with (nolock) where isnull(IsCanceled,0) = 0 and IsEnterAccount = 0 and ID in (\r\n"
                        + "select BusinessID from Bill_BillDetailBusiness with (nolock) where TableName = 'Wygl_Charge_ChargePayment' and BillDetailID in (select ID from Bill_BillUsedDetail  with (nolock) where BillUsedID = @RowID)))\r\n"
                        + "select 1 else select 0";
            ParameterList paraList = new ParameterList();
            paraList.addParameter("@RowID", System.Data.SqlDbType.BigInt, 0, RowID);
            DataTable dt = new DataTable();
            ReturnCode result = DataSource.Query(strSQL, paraList, dt);
            if (result.Code < 0)
            {
                throw new Exception(result.Summary);
            }
            if (dt.Rows.Count > 0)
            {
                DataRow dr = dt.Rows[0];
                if (dr[0].ToString().Equals("1"))
                {
                    blnResult = true;
                }
            }
            return blnResult;
        }
        /// <summary>
        /// Charge_Calc_GetBillAccoutBook builds the table for the given bill and user. The table is
        /// returned as filled, with a negative code raised as an exception.
        /// </summary>
        public DataTable GetBillAccountBook(string RowID, string UserID)
        {
            ParameterList paraList = new ParameterList();
            paraList.addParameter("@RowID", System.Data.SqlDbType.BigInt, 0, RowID);
            paraList.addParameter("@UserID", System.Data.SqlDbType.Int, 0, UserID);
            DataTable dt = new DataTable();
            ReturnCode result = DataSource.RunProc("Charge_Calc_GetBillAccoutBook", paraList, dt);
            if (result.Code < 0)
            {
                throw new Exception(result.Summary);
            }
            return dt;
        }

        //票据缴款;PrecinctIDAccountBook票据账本id字符串'1|2'，VoucherNum凭证号，UserID登录人ID，CheckDate缴款日期
        public void CheckBill(string RowIDArray, string PrecinctIDAccountBook, string UserID, string VoucherNum, string CheckDate)
        {
            // RowIDArray is sent as a single VarChar string of up to 8000 characters. Splitting it
            // into individual bills is left to Charge_Calc_BillCheck.
            ParameterList paraList = new ParameterList();
            paraList.addParameter("@RowID", System.Data.SqlDbType.VarChar, 8000, RowIDArray);
            paraList.addParameter("@PrecinctIDAccountBook", System.Data.SqlDbType.VarChar, 500, PrecinctIDAccountBook);
            paraList.addParameter("@UserID", System.Data.SqlDbType.Int, 0, UserID);
            paraList.addParameter("@VoucherNum", System.Data.SqlDbType.VarChar, 200, VoucherNum);
            paraList.addParameter("@CheckDate", System.Data.SqlDbType.VarChar, 100, CheckDate);
            ReturnCode result = DataSource.RunProc("Charge_Calc_BillCheck", paraList);
            if (result.Code < 0)
            {
                throw new Exception(result.Summary);
            }
        }

        //票据缴款;PrecinctIDAccountBook票据账本id字符串'1|2'，VoucherNum凭证号，UserID登录人ID，CheckDate缴款日期
        public void CheckBill(string RowIDArray, string PrecinctIDAccountBook, string UserID, string VoucherNum, string CheckDate, string SpecialRemark)
        {
            // Same call as the five-argument overload, plus @SpecialRemark, which is limited to
            // 100 characters.
            ParameterList paraList = new ParameterList();
            paraList.addParameter("@RowID", System.Data.SqlDbType.VarChar, 8000, RowIDArray);
            paraList.addParameter("@PrecinctIDAccountBook", System.Data.SqlDbType.VarChar, 500, PrecinctIDAccountBook);
            paraList.addParameter("@UserID", System.Data.SqlDbType.Int, 0, UserID);
            paraList.addParameter("@VoucherNum", System.Data.SqlDbType.VarChar, 200, VoucherNum);
            paraList.addParameter("@CheckDate", System.Data.SqlDbType.VarChar, 100, CheckDate);
            paraList.addParameter("@SpecialRemark", System.Data.SqlDbType.VarChar, 100, SpecialRemark);
            ReturnCode result = DataSource.RunProc("Charge_Calc_BillCheck", paraList);
            if (result.Code < 0)
            {
                throw new Exception(result.Summary);
            }
        }

        /// <summary>
        /// Refuses when any linked business row is closed. Then it calls Charge_Calc_BillUnCheck
        /// with the whole ID string.
        /// </summary>
        public void UnCheckBill(string RowIDArray, string UserID)
        {
            if (IsBusinessClosed(RowIDArray))
            {
                throw new Exception("业务已结账！禁止票据操作！");
            }
            ParameterList paraList = new ParameterList();
            paraList.addParameter("@RowID", System.Data.SqlDbType.VarChar, 8000, RowIDArray);
            paraList.addParameter("@UserID", System.Data.SqlDbType.Int, 0, UserID);
            ReturnCode result = DataSource.RunProc("Charge_Calc_BillUnCheck", paraList);
            // Codes -2 and -3 are tested before the general negative check so that they get their
            // specific messages, about existing settlement records and existing voucher records.
            // Any other negative code uses Summary.
            if (result.Code == -2)
            {
                throw new Exception("存在销账记录，不允许反销号！请冲销销账记录再来反销号！");
            }
            if (result.Code == -3)
            {
                throw new Exception("存在凭证记录，不允许反销号！请删除凭证记录后再来反销号！");
            }
            if (result.Code < 0)
            {
                throw new Exception(result.Summary);
            }
        }

        /// <summary>
        /// Applies the same closed-business guard as UnCheckBill, then leaves the hang operation to
        /// Charge_Calc_BillHang with the raw ID string and user.
        /// </summary>
        public void HangBill(string RowIDArray, string UserID)
        {
            if (IsBusinessClosed(RowIDArray))
            {
                throw new Exception("业务已结账！禁止票据操作！");
            }
            ParameterList paraList = new ParameterList();
            paraList.addParameter("@RowID", System.Data.SqlDbType.VarChar, 8000, RowIDArray);
            paraList.addParameter("@UserID", System.Data.SqlDbType.Int, 0, UserID);
            ReturnCode result = DataSource.RunProc("Charge_Calc_BillHang", paraList);
            if (result.Code < 0)
            {
                throw new Exception(result.Summary);
            }
        }

        /// <summary>
        /// Returns "0.00" when no bill has that number, and the first row's BillFund otherwise.
        /// When several bills share the number, only the first row returned is used. The value is
        /// the column's ToString, so its format follows the column type, and a NULL gives an empty
        /// string.
        /// </summary>
        public string GetBillFund(string BillNo)
        {
            string strBillFund = "0.00";
            string sql = "select billfund from bill_billused with (nolock) where billnum = @BillNo";
            ParameterList paraList = new ParameterList();
            paraList.addParameter("@BillNo", System.Data.SqlDbType.VarChar, 100, BillNo ?? "");
            DataTable dtResult = new DataTable();
            ReturnCode result = DataSource.Query(sql, paraList, dtResult);
            if (result.Code < 0)
            {
                throw new Exception(result.Summary);
            }
            if (dtResult.Rows.Count > 0)
            {
                strBillFund = dtResult.Rows[0][0].ToString();
            }
            return strBillFund;
        }


        /// <summary>
        /// Narrows the lookup by BillType. Unlike BillNo, a null BillType is not replaced by an
        /// empty string.
        /// </summary>
        public string GetBillFund(string BillNo,string BillType)
        {
            string strBillFund = "0.00";
            string sql = "select billfund from bill_billused with (nolock) WHERE BillNum = @BillNo AND BillType = @BillType";
            ParameterList paraList = new ParameterList();
            paraList.addParameter("@BillNo", System.Data.SqlDbType.VarChar, 100, BillNo ?? "");
            paraList.addParameter("@BillType", System.Data.SqlDbType.VarChar, 20, BillType);
            DataTable dtResult = new DataTable();
            ReturnCode result = DataSource.Query(sql, paraList, dtResult);
            if (result.Code < 0)
            {
                throw new Exception(result.Summary);
            }
            if (dtResult.Rows.Count > 0)
            {
                strBillFund = dtResult.Rows[0][0].ToString();
            }
            return strBillFund;
        }

        /// <summary>
        /// Narrows the lookup further by BillCode, which is replaced by an empty string when null.
        /// </summary>
        public string GetBillFund(string BillNo, string BillType,string BillCode)
        {
            string strBillFund = "0.00";
            string sql = "select billfund from bill_billused with (nolock) WHERE BillNum = @BillNo AND BillType = @BillType AND BillCode = @BillCode";
            ParameterList paraList = new ParameterList();
            paraList.addParameter("@BillNo", System.Data.SqlDbType.VarChar, 100, BillNo ?? "");
            paraList.addParameter("@BillType", System.Data.SqlDbType.VarChar, 20, BillType);
            paraList.addParameter("@BillCode", System.Data.SqlDbType.VarChar, 100, BillCode ?? "");
            DataTable dtResult = new DataTable();
            ReturnCode result = DataSource.Query(sql, paraList, dtResult);
            if (result.Code < 0)
            {
                throw new Exception(result.Summary);
            }
            if (dtResult.Rows.Count > 0)
            {
                strBillFund = dtResult.Rows[0][0].ToString();
            }
            return strBillFund;
        }


       /// <summary>
       /// Sums detail BillFund per settlement type across the four business tables and orders the
       /// sums by the type's OrderId. The result is formatted as "Name:Amount" pairs joined by ';'.
       /// For example, rows (Cash, 100.00) and (Card, 50.00) give "Cash:100.00;Card:50.00". No rows
       /// give an empty string.
       /// </summary>
       public string GetSquareTypeList(long billUsedId, int isChange)
        {
            string sql = "SELECT t.ParamValueName,t.OrderId,SUM(BillFund) AS BillFund  FROM (\r\n" +
	                        "SELECT p1.ParamValueName,b.BillFund,p1.OrderId\r\n" +
	                        "FROM Bill_BillUsed a with (nolock) \r\n" +
	                        "LEFT JOIN Bill_BillUsedDetail b  with (nolock) ON a.ID = b.BillUsedID\r\n" +
	                        "INNER JOIN Bill_BillDetailBusiness c with (nolock)  ON c.BillDetailID = b.ID AND c.TableName = 'Wygl_Charge_ChargePayment'\r\n" +
	                        "LEFT JOIN Wygl_Charge_ChargePayment d  with (nolock) ON d.ID = c.BusinessID\r\n" +
	                        "LEFT JOIN System_ParamValue p1  with (nolock) ON p1.ParamValue = d.SquareTypeID AND ParamTypeID = 30350002\r\n" +
	                        "WHERE a.ID = @BillUsedID and d.SubjectCode!='300140'\r\n" +
	                        "UNION ALL\r\n" +
	                        "SELECT p1.ParamValueName,b.BillFund,p1.OrderId\r\n" +
	                        "FROM Bill_BillUsed a with (nolock) \r\n" +
	                        "LEFT JOIN Bill_BillUsedDetail b  with (nolock) ON a.ID = b.BillUsedID\r\n" +
	                        "INNER JOIN Bill_BillDetailBusiness c  with (nolock) ON c.BillDetailID = b.ID AND c.TableName = 'Wygl_Charge_PrePaymentDetail'\r\n" +
	                        "LEFT JOIN dbo.Wygl_Charge_PrePaymentDetail d  with (nolock) ON d.ID = c.BusinessID\r\n" +
	                        "LEFT JOIN System_ParamValue p1  with (nolock) ON p1.ParamValue = d.SquareTypeID AND ParamTypeID = 30350002\r\n" +
	                        "WHERE a.ID = @BillUsedID and d.SubjectCode!='300140'\r\n" +
	                        "UNION ALL\r\n" +
	                        "SELECT p1.ParamValueName,b.BillFund,p1.OrderId\r\n" +
	                        "FROM Bill_BillUsed a with (nolock) \r\n" +
	                        "LEFT JOIN Bill_BillUsedDetail b  with (nolock) ON a.ID = b.BillUsedID\r\n" +
	                        "INNER JOIN Bill_BillDetailBusiness c  with (nolock) ON c.BillDetailID = b.ID AND c.TableName = 'Wygl_Charge_ChargeDepositDetail'\r\n" +
	                        "LEFT JOIN dbo.Wygl_Charge_ChargeDepositDetail d  with (nolock) ON d.ID = c.BusinessID\r\n" +
	                        "LEFT JOIN System_ParamValue p1  with (nolock) ON p1.ParamValue = d.SquareTypeID AND ParamTypeID = 30350002\r\n" +
	                        "WHERE a.ID = @BillUsedID and d.SubjectCode!='300140'\r\n" +
	                        "UNION ALL\r\n" +
	                        "SELECT p1.ParamValueName,b.BillFund,p1.OrderId\r\n" +
	                        "FROM Bill_BillUsed a with (nolock) \r\n" +
	                        "LEFT JOIN Bill_BillUsedDetail b  with (nolock) ON a.ID = b.BillUsedID\r\n" +
	                        "INNER JOIN Bill_BillDetailBusiness c  with (nolock) ON c.BillDetailID = b.ID AND c.TableName = 'Card_CustomerCardDetail'\r\n" +
	                        "LEFT JOIN dbo.Card_CustomerCardDetail d  with (nolock) ON d.ID = c.BusinessID\r\n" +
	                        "LEFT JOIN System_ParamValue p1  with (nolock) ON p1.ParamValue = d.SquareTypeID AND ParamTypeID = 30350002\r\n" +
	                        "WHERE a.ID = @BillUsedID\r\n" +
                        ") t\r\n" +
                        "GROUP BY t.ParamValueName,t.OrderId\r\n" +
                        "ORDER BY t.OrderId";
            // When isChange is 1, every occurrence of the exact, case-sensitive text "WHERE a.ID =
            // @BillUsedID" is replaced, one in each of the four branches. All branches then read
            // the bills that the given bill was changed to in Bill_BillUsedChangeDetail instead of
            // the bill itself.
            if (isChange == 1)
            {
                sql=sql.Replace("WHERE a.ID = @BillUsedID","where a.ID in (select ToBillUsedId from Bill_BillUsedChangeDetail  with (nolock) where  FromBillUsedId = @BillUsedID)");
            }
            ParameterList parameterList = new ParameterList();
            parameterList.addParameter("@BillUsedID", SqlDbType.BigInt, 0, billUsedId);
            DataTable dtResult = new DataTable();
            DataSource.Query(sql, parameterList, dtResult);
            string listSquareTypePayment = string.Empty;
            if (dtResult != null && dtResult.Rows.Count > 0)
            {
                for (int i = 0; i < dtResult.Rows.Count; i++)
                {
                    listSquareTypePayment += PublicFuction.CNullToStr(dtResult.Rows[i]["ParamValueName"])
                                          + ":"
                                          + PublicFuction.CNullToStr(dtResult.Rows[i]["BillFund"])
                                          + ";";
                }
            }
            if (listSquareTypePayment.Length > 0)
            {
                // Only the trailing ';' is removed, and only when at least one pair was written.
                listSquareTypePayment = listSquareTypePayment.Substring(0, listSquareTypePayment.Length - 1);
            }
            return listSquareTypePayment;
        }



        /// <summary>
        /// 客户收费业务整合版本冲销
        /// </summary>
        public void DoCancelNew(string RowID,  string UserID, string BillFlag, string Remark)
        {
            ParameterList paraList = new ParameterList();
            // An empty RowID leaves @BillUsedID out entirely, and a null RowID throws
            // NullReferenceException on Length.
            if (RowID.Length > 0)
            {
                paraList.addParameter("@BillUsedID", System.Data.SqlDbType.BigInt, 0, RowID);
            }
            paraList.addParameter("@BillFlag", System.Data.SqlDbType.VarChar, 20, BillFlag);
            paraList.addParameter("@UserID", System.Data.SqlDbType.Int, 0, UserID);
            paraList.addParameter("@Remark", System.Data.SqlDbType.VarChar, 200, Remark);
            ReturnCode result = DataSource.RunProc("Charge_Calc_CancelByBill", paraList);
            if (result.Code < 0)
            {
                if (result.Code == -4)
                {
                    throw new Exception("已交账不允许冲销！");
                }
                if (result.Code == -3)
                {
                    throw new Exception("已核销不允许冲销！");
                }
                if (result.Code == -5)
                {
                    throw new Exception("必须先冲销其后的缴款记录才能对冲正进行冲销！");
                }
                if (result.Code == -6)
                {
                    throw new Exception("必须先冲销销账记录才能进行挂账冲销！");
                }
                if (result.Code == -7)
                {
                    throw new Exception("冲销的减免金额必须小于或等于对应的应收款的总减免金额！");
                }
                if (result.Code == -8)
                {
                    throw new Exception("对应业务后有预收款结转、预收款退款、预收款转出，必须先冲销后面的！");
                }
                if (result.Code == -9)
                {
                    throw new Exception("冲销退款红冲后，退款金额会大于缴款金额，不允许冲销！");
                }
                if (result.Code == -10)
                {
                    throw new Exception("必须先冲销其对应的退款业务才能进行销账冲销！");
                }
                if (result.Code == -11)
                {
                    throw new Exception(result.Summary);
                }
                if (result.Code == -12)
                {
                    throw new Exception("冲销此笔流水将导致预收款余额为负！");
                }
                if (result.Code == -13)
                {
                    throw new Exception("对应业务已核销或交账！");
                }
                if (result.Code == -14)
                {
                    throw new Exception("对应业务后有预收款结转、预收款退款、预收款转出，必须先冲销后面的！");
                }
                if (result.Code == -20)
                {
                    throw new Exception("该票据已产生报税单，不允许冲销！");
                }
                if (result.Code == -24)
                {
                    throw new Exception("这笔业务存在后续操作，无法冲销！");
                }
                if (result.Code == -101)
                {
                    throw new Exception("冲销红冲后，缴款金额会大于应收金额，不允许冲销，请到应收款调整模块调整相应的减免金额再冲销！");
                }
                if (result.Code == -102)
                {
                    throw new Exception("必须先冲销违约金然后才能冲销本金！");
                }
                if (result.Code == -999)
                {
                    throw new Exception("该笔业务通过移动缴款，无法冲销！");
                }
                if (result.Code == -555)
                {
                    throw new Exception("该记录有红冲记录且已更换收费对象，不允许冲销！");
                }
                if (result.Code == -556)
                {
                    throw new Exception("该应收款已经被拆分，不允许冲销！");
                }

                throw new Exception(result.Summary);
            }
        }

        /// <summary>
        /// Builds one UNION ALL report over bills linked to charge payments, prepayment details and
        /// deposit details. Each part is grouped per bill number and settlement type with summed
        /// detail BillFund. IsLate is 0 when the bill's UsedDate falls on the same day as the
        /// business date, which is RealDoDate for payments and OperatorDate for the other two.
        /// condition is inserted after WHERE 1=1 in each part, so a non-empty value must start with
        /// a connective such as " AND ".
        /// </summary>
        public List<BillUsedDailyReportEntity> GetBillUsedRecord(string condition,string houseId)
        {
            List<BillUsedDailyReportEntity> result = new List<BillUsedDailyReportEntity>();
            StringBuilder sql = new StringBuilder();
            ParameterList paraList = null;
            // With a house ID list, a recursive CTE collects those houses and every descendant
            // through ParentID into the temp table #House. The detail rows are later restricted to
            // houses in that table, and the table is dropped at the end of the batch. Without a
            // house list, paraList stays null.
            if (!string.IsNullOrEmpty(houseId))
            {
                paraList = new ParameterList();
                paraList.addParameter("@HouseIDList", System.Data.SqlDbType.VarChar, 8000, houseId);
                sql.Append(" create table #House(HouseID	bigint); ");
                sql.Append(" ;with cte as (select ID from CRM_HouseInfo with (nolock) where ID IN(SELECT F1 FROM dbo.f_splitstr(@HouseIDList,','))  ");
                sql.Append(" union all   select b.ID from CRM_HouseInfo b  ");
                sql.Append(" with (nolock) inner join cte c on b.ParentID = c.ID )   ");
                sql.Append(" insert #House select ID from cte;       ");
            }
            StringBuilder sqlPay = new StringBuilder();

            sqlPay.Append(" SELECT DISTINCT d.SquareTypeID,p1.ParamValueName AS SquareTypeName,a.BillType,a.BillCode,p2.ParamValueName AS BillTypeName,SUM(b.BillFund) AS BillFund ,a.BillNum,a.IsUsed,a.IsDestroy, ");
            sqlPay.Append(" CASE WHEN (CONVERT(DATE, a.UsedDate, 120) = CONVERT(DATE, d.RealDoDate, 120)) THEN 0 ELSE 1 END AS IsLate FROM Bill_BillUsed a WITH ( NOLOCK ) ");
            sqlPay.Append(" LEFT JOIN Bill_BillUsedDetail b WITH ( NOLOCK ) ON a.ID = b.BillUsedID ");
            sqlPay.Append(" LEFT JOIN System_ParamValue p2  WITH ( NOLOCK ) ON p2.ParamValue = a.BillType AND p2.ParamTypeID = 30350005 ");
            

            StringBuilder sqlPrePay = new StringBuilder();
            sqlPrePay.Append(" SELECT DISTINCT d.SquareTypeID,p1.ParamValueName AS SquareTypeName,a.BillType,a.BillCode,p2.ParamValueName AS BillTypeName,SUM(b.BillFund) AS BillFund ,a.BillNum,a.IsUsed,a.IsDestroy, ");
            sqlPrePay.Append(" CASE WHEN (CONVERT(DATE, a.UsedDate, 120) = CONVERT(DATE, d.OperatorDate, 120)) THEN 0 ELSE 1 END AS IsLate FROM Bill_BillUsed a WITH ( NOLOCK ) ");
            sqlPrePay.Append(" LEFT JOIN Bill_BillUsedDetail b WITH ( NOLOCK ) ON a.ID = b.BillUsedID ");
            sqlPrePay.Append(" LEFT JOIN System_ParamValue p2  WITH ( NOLOCK ) ON p2.ParamValue = a.BillType AND p2.ParamTypeID = 30350005 ");

            if (!string.IsNullOrEmpty(houseId))
            {
                // The #House join is appended to both select builders before the business-table
                // joins, so it restricts all three parts of the union.
                sqlPay.Append("   inner JOIN #House cte on cte.HouseID = b.HouseID                                                           ");
                sqlPrePay.Append("   inner JOIN #House cte on cte.HouseID = b.HouseID                                                           ");
            }

            sql.Append(sqlPay);
            
            sql.Append(" INNER JOIN Bill_BillDetailBusiness c WITH ( NOLOCK ) ON c.BillDetailID = b.ID AND c.TableName = 'Wygl_Charge_ChargePayment' ");
            sql.Append(" LEFT JOIN Wygl_Charge_ChargePayment d WITH ( NOLOCK ) ON d.ID = c.BusinessID ");
            sql.Append(" LEFT JOIN System_ParamValue p1 WITH ( NOLOCK ) ON p1.ParamValue = d.SquareTypeID AND p1.ParamTypeID = 30350002 ");
            // The IsLate CASE expression appears both in the SELECT and in GROUP BY. The two
            // copies must stay identical, or the query fails to group by the selected expression.
            sql.AppendFormat(" WHERE 1=1 {0} GROUP BY d.SquareTypeID ,p1.ParamValueName,a.BillType,a.BillCode ,p2.ParamValueName,a.BillNum ,a.IsUsed ,a.IsDestroy,CASE WHEN (CONVERT(DATE, a.UsedDate, 120) = CONVERT(DATE, d.RealDoDate, 120)) THEN 0 ELSE 1 END ", condition);

            sql.Append(" UNION ALL ");
            sql.Append(sqlPrePay);

            sql.Append(" INNER JOIN Bill_BillDetailBusiness c WITH ( NOLOCK ) ON c.BillDetailID = b.ID AND c.TableName = 'Wygl_Charge_PrepaymentDetail' ");
            sql.Append(" LEFT JOIN Wygl_Charge_PrepaymentDetail d WITH ( NOLOCK ) ON d.ID = c.BusinessID ");
            sql.Append(" LEFT JOIN System_ParamValue p1 WITH ( NOLOCK ) ON p1.ParamValue = d.SquareTypeID AND p1.ParamTypeID = 30350002 ");
            sql.AppendFormat(" WHERE 1=1 {0} GROUP BY d.SquareTypeID ,p1.ParamValueName,a.BillType,a.BillCode ,p2.ParamValueName,a.BillNum ,a.IsUsed ,a.IsDestroy,CASE WHEN (CONVERT(DATE, a.UsedDate, 120) = CONVERT(DATE, d.OperatorDate, 120)) THEN 0 ELSE 1 END ", condition);
            sql.Append(" UNION ALL ");
            // The prepayment select builder is appended a second time for the deposit part.
            // Deposits therefore reuse the same columns and the OperatorDate-based IsLate.
            sql.Append(sqlPrePay);

            sql.Append(" INNER JOIN Bill_BillDetailBusiness c WITH ( NOLOCK ) ON c.BillDetailID = b.ID AND c.TableName = 'Wygl_Charge_ChargeDepositDetail' ");
            sql.Append(" LEFT JOIN Wygl_Charge_ChargeDepositDetail d WITH ( NOLOCK ) ON d.ID = c.BusinessID ");
            sql.Append(" LEFT JOIN System_ParamValue p1 WITH ( NOLOCK ) ON p1.ParamValue = d.SquareTypeID AND p1.ParamTypeID = 30350002 ");
            sql.AppendFormat(" WHERE 1=1 {0} GROUP BY d.SquareTypeID ,p1.ParamValueName,a.BillType,a.BillCode ,p2.ParamValueName,a.BillNum ,a.IsUsed ,a.IsDestroy,CASE WHEN (CONVERT(DATE, a.UsedDate, 120) = CONVERT(DATE, d.OperatorDate, 120)) THEN 0 ELSE 1 END ", condition);
            if (!string.IsNullOrEmpty(houseId))
            {
                sql.Append("   drop table #House;                                                                                          ");
            }
            DataTable dt = new DataTable();

            var sqlResult = BelleRia.DataSource.Query(sql.ToString(), paraList, dt);
            if (sqlResult.Code < 0)
            {
                throw new Exception(sqlResult.Summary);
            }

            // Each row is mapped with the null-tolerant PublicFuction conversions, so NULL lookups
            // such as a missing settlement type name become default values rather than errors.
            foreach (DataRow row in dt.Rows)
            {
                BillUsedDailyReportEntity entity = new BillUsedDailyReportEntity();
                entity.SquareTypeID = PublicFuction.CNullToInt(row["SquareTypeID"]);
                entity.SquareTypeName = PublicFuction.CNullToStr(row["SquareTypeName"]);
                entity.BillType = PublicFuction.CNullToInt(row["BillType"]);
                entity.BillCode = PublicFuction.CNullToStr(row["BillCode"]);
                entity.BillTypeName = PublicFuction.CNullToStr(row["BillTypeName"]);
                entity.BillFund = PublicFuction.CNullToDec(row["BillFund"]);
                entity.BillNum = PublicFuction.CNullToStr(row["BillNum"]);
                entity.IsUsed = PublicFuction.CNullToInt(row["IsUsed"]);
                entity.IsDestroy = PublicFuction.CNullToInt(row["IsDestroy"]);
                entity.IsLate = PublicFuction.CNullToInt(row["IsLate"]);
                result.Add(entity);
            }

            return result;
        }
        /// <summary>
        /// Has two modes. With notUse, it lists every bill drawn for the precinct of a single
        /// house, with BillFund fixed at 0. Otherwise it lists bills with summed detail amounts,
        /// optionally limited to a house subtree. IsReplace is always 0 in both modes.
        /// </summary>
        public List<BillUsedDailyReportEntity> GetBillRecord(string condition, string houseId,bool notUse)
        {
            List<BillUsedDailyReportEntity> result = new List<BillUsedDailyReportEntity>();
            StringBuilder sql = new StringBuilder();
            ParameterList paraList = null;
            if (notUse)
            {
                paraList = new ParameterList();
                paraList.addParameter("@HouseID", System.Data.SqlDbType.VarChar, 50, houseId);
                sql.Append(" DECLARE @PrecinctID VARCHAR(50);");
                // @PrecinctID is the element that dbo.Get_StrArrayStrOfIndex returns for index 2
                // of the house's ancestor path joined with its own ID. That value filters
                // Bill_BillDraw below.
                sql.Append(" SELECT @PrecinctID = dbo.Get_StrArrayStrOfIndex(SUBSTRING(AncestorID, 2,LEN(AncestorID) - 1) + CONVERT(VARCHAR(10), ID),'|', 2) ");
                sql.Append(" FROM CRM_HouseInfo WHERE ID = @HouseID; ");
                sql.Append(" SELECT DISTINCT  a.BillType,a.BillCode,p2.ParamValueName AS BillTypeName,0 AS BillFund,a.BillNum,a.IsUsed,a.IsDestroy, ");
                sql.Append(" 0 IsReplace FROM Bill_BillUsed a WITH (NOLOCK) ");
                sql.Append(" INNER JOIN Bill_BillDraw b WITH (NOLOCK) ON a.DrawID=b.ID ");
                sql.Append(" LEFT JOIN System_ParamValue p2 WITH ( NOLOCK ) ON p2.ParamValue = a.BillType AND p2.ParamTypeID = 30350005 ");
                // In this mode condition follows WHERE b.PrecinctID = @PrecinctID, so a non-empty
                // value must begin with a connective.
                sql.AppendFormat(" WHERE b.PrecinctID = @PrecinctID {0} ", condition);
                sql.Append(" GROUP BY a.BillType,a.BillCode,p2.ParamValueName,a.BillNum,a.IsUsed,a.IsDestroy; ");
            }
            else
            {
                if (!string.IsNullOrEmpty(houseId))
                {
                    paraList = new ParameterList();
                    paraList.addParameter("@HouseIDList", System.Data.SqlDbType.VarChar, 8000, houseId);
                    sql.Append(" create table #House(HouseID	bigint); ");
                    // Builds the same descendant-house temp table as GetBillUsedRecord, filled
                    // from the comma-separated @HouseIDList.
                    sql.Append(" ;with cte as (select ID from CRM_HouseInfo with (nolock) where ID IN(SELECT F1 FROM dbo.f_splitstr(@HouseIDList,','))  ");
                    sql.Append(" union all   select b.ID from CRM_HouseInfo b  ");
                    sql.Append(" with (nolock) inner join cte c on b.ParentID = c.ID )   ");
                    sql.Append(" insert #House select ID from cte;       ");
                }
                StringBuilder sqlPay = new StringBuilder();

                sqlPay.Append(" SELECT DISTINCT a.BillType,a.BillCode,p2.ParamValueName AS BillTypeName,SUM(b.BillFund) AS BillFund ,a.BillNum,a.IsUsed,a.IsDestroy, ");
                sqlPay.Append(" 0 IsReplace ");
                sqlPay.Append(" FROM Bill_BillUsed a WITH ( NOLOCK ) ");
                sqlPay.Append(" LEFT JOIN Bill_BillUsedDetail b WITH ( NOLOCK ) ON a.ID = b.BillUsedID ");
                sqlPay.Append(" LEFT JOIN System_ParamValue p2  WITH ( NOLOCK ) ON p2.ParamValue = a.BillType AND p2.ParamTypeID = 30350005 ");
                

                if (!string.IsNullOrEmpty(houseId))
                {
                    sqlPay.Append("   inner JOIN #House cte on cte.HouseID = b.HouseID                                                           ");
                 }
                sql.Append(sqlPay);
                // Here condition is appended directly after the joins with no WHERE of its own. A
                // non-empty value must therefore supply its own WHERE keyword, unlike the other
                // condition strings in this class.
                sql.Append(condition);
                sql.Append(" GROUP BY a.BillType,a.BillCode ,p2.ParamValueName,a.BillNum ,a.IsUsed ,a.IsDestroy; ");

            // The temp table exists only when this branch created it, so it is dropped only on the
            // same houseId test inside the branch.
            if (!string.IsNullOrEmpty(houseId))
            {
                sql.Append("   drop table #House;                                                                                          ");
            }
            }
            DataTable dt = new DataTable();

            var sqlResult = BelleRia.DataSource.Query(sql.ToString(), paraList, dt);
            if (sqlResult.Code < 0)
            {
                throw new Exception(sqlResult.Summary);
            }

            // Each result row becomes a report entity. Settlement type fields are not set here,
            // because neither query selects them.
            foreach (DataRow row in dt.Rows)
            {
                BillUsedDailyReportEntity entity = new BillUsedDailyReportEntity();
                entity.BillType = PublicFuction.CNullToInt(row["BillType"]);
                entity.BillCode = PublicFuction.CNullToStr(row["BillCode"]);
                entity.BillTypeName = PublicFuction.CNullToStr(row["BillTypeName"]);
                entity.BillFund = PublicFuction.CNullToDec(row["BillFund"]);
                entity.BillNum = PublicFuction.CNullToStr(row["BillNum"]);
                entity.IsUsed = PublicFuction.CNullToInt(row["IsUsed"]);
                entity.IsDestroy = PublicFuction.CNullToInt(row["IsDestroy"]);
                entity.IsReplace = PublicFuction.CNullToInt(row["IsReplace"]);
                result.Add(entity);
            }

            return result;
        }
    }
}
