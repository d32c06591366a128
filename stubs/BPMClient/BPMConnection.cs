// Stand-in for the workflow engine's client SDK (BPM.Client.BPMConnection). The engine itself is not here: this
// connection reads the engine's process store from the database that CnnData names, table
// BPMStoreProcess(FolderPath, ProcessName) (folders are the "/"-separated paths) and BPMStoreACL(ProcessName, Account, Permision).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace BPM.Client
{
    public class BPMConnection
    {
        private SqlConnection connection;
        private CnnData cnnData;

        public bool IsOpen
        {
            get { return connection != null && connection.State == ConnectionState.Open; }
        }

        public void Open(CnnData cnnData)
        {
            if (string.IsNullOrEmpty(cnnData.Account))
                throw new InvalidOperationException("BPM: no account to log on with.");
            this.cnnData = cnnData;
            connection = new SqlConnection(cnnData.ConnectionString);
            connection.Open();
        }

        public void Close()
        {
            if (connection != null)
                connection.Dispose();
            connection = null;
        }

        /// <summary>The sub-folders right below path.</summary>
        public BPMObjectNameCollection GetFolders(StoreZoneType zone, string path)
        {
            string prefix = Normalize(path);
            if (prefix != "")
                prefix += "/";
            BPMObjectNameCollection folders = new BPMObjectNameCollection();
            foreach (DataRow row in Select("SELECT DISTINCT FolderPath FROM BPMStoreProcess", null).Rows)
            {
                string folder = Normalize(row[0].ToString());
                if (folder.Length <= prefix.Length || !folder.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    continue;
                string child = folder.Substring(prefix.Length).Split('/')[0];
                if (!folders.Contains(child))
                    folders.Add(child);
            }
            return folders;
        }

        /// <summary>The processes in folder path on which the connected account holds the permission.</summary>
        public BPMProcessCollection GetProcessList(string path, BPMPermision permision)
        {
            Dictionary<string, object> pars = new Dictionary<string, object>();
            pars["@Account"] = cnnData.Account;
            pars["@Permision"] = permision.ToString();
            BPMProcessCollection list = new BPMProcessCollection();
            string sql = "SELECT DISTINCT p.ProcessName, p.FolderPath FROM BPMStoreProcess p INNER JOIN BPMStoreACL a ON a.ProcessName = p.ProcessName"
                + " WHERE a.Account = @Account AND a.Permision = @Permision ORDER BY p.ProcessName";
            foreach (DataRow row in Select(sql, pars).Rows)
            {
                if (string.Equals(Normalize(row[1].ToString()), Normalize(path), StringComparison.OrdinalIgnoreCase))
                    list.Add(new BPMProcess { Name = row[0].ToString() });
            }
            return list;
        }

        internal DataTable Select(string sql, Dictionary<string, object> pars)
        {
            if (!IsOpen)
                throw new InvalidOperationException("BPM: the connection is not open.");
            DataTable dt = new DataTable();
            using (SqlCommand cmd = new SqlCommand(sql, connection))
            {
                if (pars != null)
                    foreach (KeyValuePair<string, object> p in pars)
                        cmd.Parameters.AddWithValue(p.Key, p.Value);
                new SqlDataAdapter(cmd).Fill(dt);
            }
            return dt;
        }

        private static string Normalize(string path)
        {
            return (path ?? "").Replace('\\', '/').Trim('/');
        }
    }
}
