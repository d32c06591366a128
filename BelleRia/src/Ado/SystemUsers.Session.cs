/*
 * Gives the signed-in user's identity from the ASP.NET session and looks up System_Users rows for
 * password tasks: by account, by active mobile phone, or by UserID with permission columns joined.
 * It can also write a new password. Every session read goes through SessionValue, so without a
 * request or session state the properties yield 0 or "".
 */
using System;
using System.Data;
using System.Web;
using BelleRia.Base;

namespace BelleRia.Ado
{
    /// <summary>
    /// The rest of SystemUsers: the signed-in user of the web session, and the lookups the password jobs call.
    /// </summary>
    public partial class SystemUsers
    {
        public SystemUsers() : base("System_Users") { }

        private static object SessionValue(string key)
        {
            HttpContext ctx = HttpContext.Current;
            // A context can exist without session state, for example in a handler that does not
            // use sessions, so both are checked before indexing.
            return ctx != null && ctx.Session != null ? ctx.Session[key] : null;
        }

        /// <summary>Session["UserID"]; 0 when nobody is signed in.</summary>
        public static long UserID { get { return PublicFuction.CNullToInt64(SessionValue("UserID")); } }

        public static string UserName { get { return PublicFuction.CNullToStr(SessionValue("UserName")); } }

        public static string Account { get { return PublicFuction.CNullToStr(SessionValue("Account")); } }

        /// <summary>UserID of the account; 0 when there is none.</summary>
        public long GetUserIDByAccount(string account)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@Account", SqlDbType.VarChar, 100, account);
            DataTable dt = new DataTable();
            DataSource.Query("Select UserID From System_Users WITH(NOLOCK) Where Account=@Account", pl, dt);
            // If several rows share the account, the first one returned is used.
            return dt.Rows.Count > 0 ? PublicFuction.CNullToInt64(dt.Rows[0][0]) : 0;
        }

        /// <summary>The active user with this mobile phone (stored plain or encrypted).</summary>
        public ReturnCode GetUser(string phone, ref DataRow user)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@Phone", SqlDbType.VarChar, 200, phone);
            // Encrypt uses a fixed key and IV, so encrypting the input reproduces a stored
            // encrypted number exactly; null or "" encrypts to "".
            pl.addParameter("@PhoneEnc", SqlDbType.VarChar, 200, PublicFuction.Encrypt(phone));
            DataTable dt = new DataTable();
            ReturnCode rc = DataSource.Query("Select UserID,UserName,Account,MobilePhone,Email From System_Users WITH(NOLOCK) Where UserStatus=1 And (MobilePhone=@Phone Or MobilePhone=@PhoneEnc)", pl, dt);
            // A failed query (negative code) is returned as it is, before the not-found check.
            if (rc.Code < 0) return rc;
            // An empty phone is refused even when rows came back, because "" would match users
            // whose MobilePhone is empty.
            if (string.IsNullOrEmpty(phone) || dt.Rows.Count == 0)
            {
                return new ReturnCode { Code = -100, Summary = "手机号码没有对应的员工" };
            }
            // Only the in-memory row changes: its MobilePhone is set to the number as given, so
            // callers see plain text whichever form matched.
            dt.Rows[0]["MobilePhone"] = phone;
            // When several active users share the number, only the first one returned is handed
            // back.
            user = dt.Rows[0];
            return rc;
        }

        /// <summary>Stores the plain password encoded as the page sends it, with the date of the change.</summary>
        public ReturnCode UpdatePassword(long userID, string password, DateTime changeDate, int pwdStatus, long opUserID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, userID);
            // The new password, its status, the change date and the changing user are all written
            // in one UPDATE.
            pl.addParameter("@Password", SqlDbType.VarChar, 100, Util.Encode(password));
            pl.addParameter("@ChargePwdDate", SqlDbType.DateTime, 0, changeDate);
            pl.addParameter("@PwdStatus", SqlDbType.Int, 0, pwdStatus);
            pl.addParameter("@UpdateUserID", SqlDbType.BigInt, 0, opUserID);
            ReturnCode rc = DataSource.Execute("Update System_Users Set Password=@Password,ChargePwdDate=@ChargePwdDate,PwdStatus=@PwdStatus,UpdateUserID=@UpdateUserID Where UserID=@UserID", pl);
            // Only a positive code gets the fixed success summary; a failure keeps DataSource's
            // own summary.
            if (rc.Code > 0) rc.Summary = "密码修改成功";
            return rc;
        }

        /// <summary>The user with this UserID, as findUser(account, company) returns it.</summary>
        public DataTable findUser(string userID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(userID));
            DataTable dt = new DataTable();
            // The left join keeps users that have no System_UserPermission row, whose
            // ManageDepartmentsID and Skin are then DBNull. A userID that is not numeric becomes
            // 0.
            DataSource.Query("select A.UserID,A.AgentID,A.CompanyID, A.Account,A.UserName, A.Password, A.ValidityDate, A.DepartmentID, A.CertificateName,  A.UserStatus,B.ManageDepartmentsID ,A.ChargePwdDate,A.UnderLings,A.SpecialFunction,B.Skin  From System_Users A  WITH(NOLOCK) \n Left Join System_UserPermission B  WITH(NOLOCK) ON A.UserID=B.UserID \n where A.UserID = @UserID", pl, dt);
            return dt;
        }
    }
}
