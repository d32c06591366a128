// Stand-in for the workflow engine's client SDK (BPM.CnnData): the data of a connection to the engine's store.
namespace BPM
{
    public class CnnData
    {
        public CnnData(string connectionString, string account, string password, int dbType)
        {
            ConnectionString = connectionString;
            Account = account;
            Password = password;
            DBType = dbType;
        }

        public string ConnectionString { get; private set; }
        public string Account { get; private set; }
        public string Password { get; private set; }
        public int DBType { get; private set; }
    }
}
