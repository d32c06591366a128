// Stand-in for the generated client of the EAS login service with cookies (WyglClass.EASLoginWH):
// login opens a session in StubEas.EasSystem when all credentials are given.
using System.Net;

namespace WyglClass.EASLoginWH
{
    public class WSContext
    {
        public string sessionId { get; set; }
        public string userName { get; set; }
        public string password { get; set; }
        public string slnName { get; set; }
        public string dcName { get; set; }
        public int dbType { get; set; }
    }

    public class EASLoginProxyService
    {
        public CookieContainer CookieContainer { get; set; }

        public WSContext login(string userName, string password, string slnName, string dcName, string language, int dbType)
        {
            return new WSContext { sessionId = StubEas.EasSystem.Login(userName, password, slnName, dcName), userName = userName, slnName = slnName, dcName = dcName, dbType = dbType };
        }
    }
}
