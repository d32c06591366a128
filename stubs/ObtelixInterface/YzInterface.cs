// Stand-in for Obtelix.Interface.YzInterface, the client of the newer workflow engine (BpmVersion "5.8"). The engine is
// not here: this client reads its process catalogue from the database named by appSettings "YzBPMConnection", table
// YZStoreProcess(FolderPath, ProcessName), folders being "\"- or "/"-separated paths below "root".
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace Obtelix.Interface
{
    public class YzInterface
    {
        public class SearchProcessChildrenItem { public string ProcessName { get; set; } }
        public class SearchProcessDetail
        {
            public int total { get; set; }
            public List<SearchProcessChildrenItem> children { get; set; }
        }
        public class CatalogChildrenItem
        {
            public string text { get; set; }
            public string path { get; set; }
        }
        public class Catalog { public List<CatalogChildrenItem> children { get; set; } }
        public class ProcessDetailChildrenItem { public string ProcessName { get; set; } }
        public class ProcessDetail
        {
            public int total { get; set; }
            public List<ProcessDetailChildrenItem> children { get; set; }
        }

        /// <summary>Every process of the engine.</summary>
        public SearchProcessDetail QueryBPMProcessByName()
        {
            SearchProcessDetail result = new SearchProcessDetail { children = new List<SearchProcessChildrenItem>() };
            foreach (KeyValuePair<string, string> p in ReadStore())
                result.children.Add(new SearchProcessChildrenItem { ProcessName = p.Value });
            result.total = result.children.Count;
            return result;
        }

        /// <summary>The folders right below path.</summary>
        public Catalog QueryBPMCatalog(string path)
        {
            string prefix = Normalize(path);
            if (prefix != "")
                prefix += "/";
            Catalog result = new Catalog { children = new List<CatalogChildrenItem>() };
            foreach (KeyValuePair<string, string> p in ReadStore())
            {
                if (p.Key.Length <= prefix.Length || !p.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    continue;
                string child = p.Key.Substring(prefix.Length).Split('/')[0];
                if (!result.children.Exists(c => c.path == child))
                    result.children.Add(new CatalogChildrenItem { text = child, path = child });
            }
            return result;
        }

        /// <summary>The processes in folder path.</summary>
        public ProcessDetail QueryBPMProcess(string path)
        {
            return Processes(path, false);
        }

        /// <summary>The processes in folder path and in every folder below it.</summary>
        public ProcessDetail QueryBPMTreeProcess(string path)
        {
            return Processes(path, true);
        }

        private ProcessDetail Processes(string path, bool tree)
        {
            string folder = Normalize(path);
            ProcessDetail result = new ProcessDetail { children = new List<ProcessDetailChildrenItem>() };
            foreach (KeyValuePair<string, string> p in ReadStore())
            {
                bool match = string.Equals(p.Key, folder, StringComparison.OrdinalIgnoreCase)
                    || (tree && (folder == "" || p.Key.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase)));
                if (match)
                    result.children.Add(new ProcessDetailChildrenItem { ProcessName = p.Value });
            }
            result.total = result.children.Count;
            return result;
        }

        // (folder, process name) pairs of the store.
        private static List<KeyValuePair<string, string>> ReadStore()
        {
            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
            DataTable dt = new DataTable();
            using (SqlConnection cn = new SqlConnection(ConfigurationManager.AppSettings["YzBPMConnection"]))
            using (SqlCommand cmd = new SqlCommand("SELECT FolderPath, ProcessName FROM YZStoreProcess ORDER BY ProcessName", cn))
                new SqlDataAdapter(cmd).Fill(dt);
            foreach (DataRow row in dt.Rows)
                list.Add(new KeyValuePair<string, string>(Normalize(row[0].ToString()), row[1].ToString()));
            return list;
        }

        private static string Normalize(string path)
        {
            string p = (path ?? "").Replace('\\', '/').Trim('/');
            if (p.Equals("root", StringComparison.OrdinalIgnoreCase))
                return "";
            return p.StartsWith("root/", StringComparison.OrdinalIgnoreCase) ? p.Substring(5) : p;
        }
    }
}
