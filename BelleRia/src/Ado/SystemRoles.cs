using System.Data;
using BelleRia.Base;

namespace BelleRia.Ado
{
    /// <summary>Roles and their special values (System_RoleSpecialValue by role, System_RoleUser).</summary>
    public partial class SystemRoles
    {
        /// <summary>TypeValue rows of special type typeID held through any role of the user.</summary>
        public DataTable GetSpecialRoleTypeValue(string typeID, string userID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@TypeID", SqlDbType.VarChar, 50, typeID);
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(userID));
            DataTable dt = new DataTable();
            DataSource.Query("Select a.TypeValue From System_RoleSpecialValue a WITH(NOLOCK) Inner Join System_RoleUser b WITH(NOLOCK) On a.RoleID=b.RoleID Where b.UserID=@UserID And a.TypeID=@TypeID", pl, dt);
            return dt;
        }
    }
}
