using System;
using System.IO;
using BelleRia.Ado;

namespace BelleRia.Tools
{
    /// <summary>Where uploaded files are kept (param 90100511/1; a relative path is under the application).</summary>
    public static partial class FileUoload
    {
        public static string SavePath
        {
            get { return FormatPath(new SystemParamValue().getParamValue("90100511", "1")); }
        }

        /// <summary>The folder as an absolute path without a trailing separator.</summary>
        public static string FormatPath(string path)
        {
            path = (path ?? "").Trim();
            if (!Path.IsPathRooted(path)) path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
            return path.TrimEnd('\\', '/');
        }
    }
}
