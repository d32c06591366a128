// Stand-in for the 金蝶 EAS server behind the generated login and BACS clients: it keeps the
// sessions it opened and the source bills it holds, so a delete answers from what was booked.
using System;
using System.Collections.Generic;

namespace StubEas
{
    public static class EasSystem
    {
        public static readonly HashSet<string> Sessions = new HashSet<string>();
        /// <summary>Source bills known to EAS (sourceBillId); the tests book them as imported vouchers.</summary>
        public static readonly HashSet<string> SourceBills = new HashSet<string>();

        public static string Login(string user, string password, string sln, string dc)
        {
            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password) || string.IsNullOrEmpty(sln) || string.IsNullOrEmpty(dc)) return null;
            string id = Guid.NewGuid().ToString("N");
            lock (Sessions) Sessions.Add(id);
            return id;
        }
    }
}
