using System;
using System.Data;
using BelleRia.Base;

namespace WyglClass
{
    /// <summary>Sign-in support; here the mobile token keys (System_MobileTokenKey).</summary>
    public class Login
    {
        /// <summary>Stores token NWExID under key UserIDMac ("&lt;UserID&gt;_mac"), replacing an older one.</summary>
        public int MobileTokenKeySave(string UserIDMac, string NWExID)
        {
            string sql = @"DELETE FROM System_MobileTokenKey WHERE UserIDMac = @key;
                INSERT INTO System_MobileTokenKey (UserID, UserIDMac, NWExID, KeyTime) VALUES (@UserID, @key, @NWExID, GETDATE())";
            ParameterList pl = new ParameterList();
            pl.addParameter("@UserID", SqlDbType.VarChar, 50, (UserIDMac ?? "").Split('_')[0]);
            pl.addParameter("@key", SqlDbType.VarChar, 100, UserIDMac);
            pl.addParameter("@NWExID", SqlDbType.VarChar, 500, NWExID);
            return BelleRia.DataSource.Execute(sql, pl).Code;
        }
    }
}
