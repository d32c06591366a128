/*
 * Decides with one query against the role tables whether deposit items are limited by role for the
 * signed-in user.
 */
using System.Data;
using BelleRia;
using BelleRia.Ado;
using BelleRia.Base;

namespace WyglClass.Charge
{
    /// <summary>
    /// 押金（多客户）
    /// </summary>
    public class ChargeDepositMultipleNew
    {
        /// <summary>
        /// 当前用户的押金科目是否按角色授权限制：用户的角色都在 System_RoleChargeDepositItem 中授权过
        /// （同 ChargeHouse 对收费科目 System_RoleChargeItem 的检查）
        /// </summary>
        public bool NeedRoleRight()
        {
            // Yields 1 only when at least one of the user's roles has deposit-item rows and none
            // of the user's roles lacks them. A user with no roles, or with one unlisted role
            // among listed ones, gets 0.
            string sql = "select case when exists(select 1 from System_RoleChargeDepositItem with (nolock) where RoleID in (select RoleID from System_RoleUser with (nolock) where UserID = @UserID))"
                + " and not exists(select 1 from System_RoleUser with (nolock) where UserID = @UserID and RoleID not in (select RoleID from System_RoleChargeDepositItem with (nolock))) then 1 else 0 end";
            ParameterList pl = new ParameterList();
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            DataTable dt = new DataTable();
            DataSource.Query(sql, pl, dt);
            return dt.Rows.Count > 0 && PublicFuction.CNullToInt(dt.Rows[0][0]) == 1;
        }
    }
}
