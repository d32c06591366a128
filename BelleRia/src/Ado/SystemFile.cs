/*
 * Records uploaded files in System_File and reads them back. getFileId computes a FileID one above
 * the table's maximum, and add inserts a row under a given FileID, marked local (IsOSS 0) and
 * stamped with the session's user. Query returns rows filtered by caller condition text, and
 * GetFileInfo turns one row into a FileInfo.
 */
using System.Data;
using BelleRia.Base;

namespace BelleRia.Ado
{
    /// <summary>Uploaded files (System_File); files of one upload share a FileID.</summary>
    public partial class SystemFile
    {
        /// <summary>Where a file lives: OSS bucket and key, or a local URL.</summary>
        public partial class FileInfo
        {
            public bool OSS { get; set; }
            public string BucketName { get; set; }
            public string URL { get; set; }
        }

        /// <summary>A FileID not used yet.</summary>
        public long getFileId()
        {
            DataTable dt = new DataTable();
            // IsNull makes an empty table start at 1; a maximum of 41 gives 42. Nothing is written
            // here; the id is only used when add inserts it.
            DataSource.Query("Select IsNull(Max(FileID),0)+1 From System_File", null, dt);
            return dt.Rows.Count > 0 ? PublicFuction.CNullToInt64(dt.Rows[0][0]) : 1;
        }

        public ReturnCode add(string fileID, string fileName, string url, int fileSize)
        {
            ParameterList pl = new ParameterList();
            // The FileID arrives as text; text that does not parse as a number becomes 0.
            pl.addParameter("@FileID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(fileID));
            pl.addParameter("@FileName", SqlDbType.NVarChar, 500, fileName);
            pl.addParameter("@URL", SqlDbType.NVarChar, 1000, url);
            pl.addParameter("@FileSize", SqlDbType.BigInt, 0, fileSize);
            pl.addParameter("@CreateUserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            // The same URL is written to both URL and SavePath, and the row's time comes from the
            // database server's GetDate().
            return DataSource.Execute("Insert Into System_File (FileID,FileName,URL,SavePath,FileSize,CreateUserID,DateTime,IsOSS) Values (@FileID,@FileName,@URL,@URL,@FileSize,@CreateUserID,GetDate(),0)", pl);
        }

        /// <summary>Rows matching the caller's " AND ..." condition text.</summary>
        public DataTable Query(string andCondition)
        {
            DataTable dt = new DataTable();
            // The condition text is appended as it is after "Where 1=1", so it must start with
            // AND; an empty condition returns every row.
            DataSource.Query("Select * From System_File WITH(NOLOCK) Where 1=1 " + andCondition, null, dt);
            return dt;
        }

        public static FileInfo GetFileInfo(DataRow dr)
        {
            // Any IsOSS other than 1, including NULL, means the file is local.
            return new FileInfo
            {
                OSS = PublicFuction.CNullToInt(dr["IsOSS"]) == 1,
                BucketName = PublicFuction.CNullToStr(dr["BucketName"]),
                URL = PublicFuction.CNullToStr(dr["URL"])
            };
        }
    }
}
