/*
 * Keeps attachment rows in the System_NcFile table in step with a remote image service, which is
 * reached by multipart HTTP posts for upload and delete and by a web-service call for queries.
 * Batch upload reads a batch's rows whose Attrflag is empty, loads each file from its AbsUrl path
 * and posts it. A zero Result from the service makes UpdateFile store the returned attrflag on the
 * matching rows. Deletion runs the other way: rows that carry an Attrflag are sent to the service
 * with optype 2, and the local rows are removed or cleared only after the service returns a zero
 * Result. Per-file methods return JSON with code 0 on success, while the batch wrappers return
 * code 1 and stop at the first failing file.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using BelleRia;
using BelleRia.Ado;
using BelleRia.Base;
using System.Net;
using System.Configuration;
using System.Collections.Generic;
using System.Xml;
using Newtonsoft.Json;
using WyglClass.StoreHouse.Model;

using WyglClass.ImageService;
using BelleRia.Log;

namespace WyglClass.Charge
{
    /// <summary>
    /// NC影像附件上传
    /// </summary>
    public class NcFileUpload
    {
        /// <summary>
        /// Static, so every instance shares it; getParamValue with the key "3035151040" and sub-key
        /// "3" supplies the URL used by both upload and delete, and sub-keys "4" to "8" fill the
        /// query request.
        /// </summary>
        static SystemParamValue systemParamValue = new SystemParamValue();
        /// <summary>
        /// Shared logger; each request head, response text and error message is written here and
        /// also to a newly created SystemOperationLog.
        /// </summary>
        static ILogger dbLog = new DBLogger();
        static SystemOperationLog dbOperationLog = new SystemOperationLog();
        /// <summary>
        /// 二进制读取
        /// </summary>
        /// <param name="fileUrl"></param>
        /// <returns></returns>
        public byte[] GetFileData(string fileUrl)
        {
            // Loads the whole file at a local path into one array sized from the stream length, so
            // the caller can send data.Length as the exact size of the file part; a missing or
            // unreadable path throws to the caller.
            FileStream fs = new FileStream(fileUrl, FileMode.Open, FileAccess.Read);
            byte[] data = new byte[(int)fs.Length];
            fs.Read(data, 0, data.Length);
            fs.Close();
            return data;
        }

        /// <summary>
        /// 多附件上传
        /// </summary>
        /// <param name="batchNo"></param>
        /// <param name="orginalNo"></param>
        /// <returns></returns>
        public string FileUpload(string batchNo, string orginalNo = "")
        {
            DataTable dt = new DataTable();
            StringBuilder strSql = new StringBuilder();
            // FileName falls back to the System_File name when the row has none; rows come back
            // grouped by FileType and then in creation order, which is the order they are
            // uploaded.
            strSql.Append(" SELECT a.ID,ISNULL(a.FileName,c.FileName) AS FileName,c.URL,a.AbsUrl,a.FileType,a.CreateTime,a.FileID FROM System_NcFile a WITH(NOLOCK) ");
            strSql.Append(" LEFT JOIN dbo.System_File c WITH(NOLOCK) ON a.FileID = c.FileID ");
            // LEN(Attrflag) = 0 selects rows whose flag is an empty string or only spaces;
            // LEN(NULL) yields NULL, so rows with a NULL Attrflag are not picked up.
            strSql.Append(" WHERE a.BatchNo = @BatchNo and LEN(Attrflag) = 0 ORDER BY a.FileType,a.CreateTime ");
            ParameterList parameters = new ParameterList();
            // A null batchNo is sent as an empty string, so it matches only rows with an empty
            // BatchNo and never raises an error.
            parameters.addParameter("@BatchNo", SqlDbType.NVarChar, 0, batchNo ?? "");
            DataSource.Query(strSql.ToString(), parameters, dt);

            string rslt = JsonConvert.SerializeObject(new { code = 1, msg = "" });
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    string filename = dt.Rows[i]["FileName"].ToString();
                    // This loop has no catch, so an unreadable AbsUrl throws out of the batch
                    // method, and files uploaded before it keep their new flags.
                    byte[] data = GetFileData(dt.Rows[i]["AbsUrl"].ToString());
                    // FileID is the System_File key; together with batchNo it tells UpdateFile
                    // which rows receive the returned attrflag.
                    int fileID = PublicFuction.CNullToInt(dt.Rows[i]["FileID"].ToString());
                    // The MIME type comes from the extension of the display name rather than from
                    // AbsUrl; for example, "contract.pdf" gives ".pdf".
                    string mimeType = FileContentType.GetMimeType(Path.GetExtension(filename));
                    rslt = FileUpload(filename, data, mimeType, data.Length, fileID, batchNo, orginalNo);
                    var rsltDe = JsonConvert.DeserializeObject<MsgEntity>(rslt);
                    // The single upload reports success as code "0"; any other code ends the loop
                    // and returns -1 with the service or exception message.
                    if (rsltDe.code != "0")
                    {
                        return JsonConvert.SerializeObject(new { code = -1, msg = rsltDe.msg });
                    }
                }
            }
            // Success is code 1, and a batch with no matching rows also returns 1.
            return JsonConvert.SerializeObject(new { code = 1, msg = "" });
        }

        /// <summary>
        /// 单附件上传
        /// </summary>
        /// <param name="fileName"></param>
        public string FileUpload(string fileName, byte[] data, string contentType, int lengthFile, int fileID, string batchNo, string orginalNo = "")
        {
            // Sends one file as a multipart/form-data POST, then reads the service's JSON reply
            // and records the returned attrflag locally when Result is 0.
            try
            {
                // A GUID without dashes has 32 hex characters, and the first 16 are kept; when
                // orginalNo is empty, barcode and flowflag both carry this same value.
                string guidID = Guid.NewGuid().ToString().Replace("-", "").Substring(0, 16);
                Dictionary<string, string> nameValue = new Dictionary<string, string>();
                // The instance fields set through the five-argument FileUpload take priority; an
                // empty field falls back to the logged-in user's account.
                nameValue.Add("useraccount", string.IsNullOrEmpty(UserAccount) ? SystemUsers.Account : UserAccount);
                nameValue.Add("barcode", string.IsNullOrEmpty(orginalNo) ? guidID : orginalNo);
                nameValue.Add("flowflag", string.IsNullOrEmpty(orginalNo) ? guidID : orginalNo);
                // With no CompanyCode set, the branch code is the CompanyID of a new
                // SystemCompany.
                nameValue.Add("branchcode", string.IsNullOrEmpty(CompanyCode) ? new SystemCompany().CompanyID.ToString() : CompanyCode);
                nameValue.Add("typecode", "xscjzwy");
                nameValue.Add("typename", "附件");
                nameValue.Add("username", string.IsNullOrEmpty(UserName) ? SystemUsers.UserName : UserName);
                nameValue.Add("bussinfo", "");
                nameValue.Add("serverid", "");
                nameValue.Add("optype", "");

                string uploadUrl = systemParamValue.getParamValue("3035151040", "3");
                var httpReq = (HttpWebRequest)WebRequest.Create(uploadUrl);

                httpReq.Method = "post";
                // The boundary is the current tick count in hexadecimal, so it differs between
                // calls; the delimiter lines are "--" plus this boundary.
                string boundary = DateTime.Now.Ticks.ToString("x");
                string ltlineBoundary = "--" + boundary;
                httpReq.ContentType = "\r\nmultipart/form-data; boundary=" + boundary;
                httpReq.KeepAlive = true;
                StringBuilder sbHead = new StringBuilder();

                foreach (KeyValuePair<string, string> kv in nameValue)
                {
                    // Each text field becomes its own part: a delimiter, a Content-Disposition
                    // header naming the field, a blank line, and then the value.
                    sbHead.Append(ltlineBoundary + "\r\nContent-Disposition: form-data; name=\"" + kv.Key + "\"\r\n\r\n" + kv.Value + "\r\n");
                }

                // The file part is named myFile and carries the file name and content type; the
                // raw bytes are written after this header block and are not included in it.
                sbHead.Append(ltlineBoundary + "\r\nContent-Disposition: form-data; name=\"myFile\"; filename=\"");
                sbHead.Append(fileName);
                sbHead.Append("\"\r\nContent-Type: " + contentType + "\r\n\r\n");

                string strHead = sbHead.ToString();
                SystemOperationLog systemOperationLog = new SystemOperationLog();
                systemOperationLog.add("影像附件上传接口，请求头：" + strHead);
                dbLog.LogMessage("影像附件上传接口，请求头：" + strHead);

                // The head is encoded as UTF-8 so that non-ASCII field values and file names are
                // counted in bytes; the tail is the closing delimiter, which ends in "--".
                byte[] head = Encoding.UTF8.GetBytes(strHead);
                byte[] tail = Encoding.ASCII.GetBytes("\r\n" + ltlineBoundary + "--\r\n");

                // ContentLength must equal exactly the bytes written below, because HttpWebRequest
                // rejects a body that is longer or shorter; for example, a 600-byte head, a
                // 10,000-byte file and a 24-byte tail give 10,624.
                long contentLength = head.Length + lengthFile + tail.Length;
                httpReq.ContentLength = contentLength;
                Stream sw = httpReq.GetRequestStream();

                Stream streamResponse;
                HttpWebResponse httpResp;
                try
                {
                    sw.Write(head, 0, head.Length);
                    // Only the first lengthFile bytes of data are sent; the batch caller passes
                    // data.Length, so the whole array goes.
                    sw.Write(data, 0, lengthFile);
                    sw.Write(tail, 0, tail.Length);

                    // GetResponse also throws WebException for error HTTP statuses; that case is
                    // returned as code -1 with the exception message, without writing a log entry.
                    httpResp = (HttpWebResponse)httpReq.GetResponse();

                    streamResponse = httpResp.GetResponseStream();
                }
                catch (WebException e)
                {
                    return JsonConvert.SerializeObject(new { code = -1, msg = e.Message });
                }
                finally
                {
                    // The request stream is closed on both the success path and the WebException
                    // path.
                    sw.Close();
                }

                Encoding encode = Encoding.GetEncoding("UTF-8");
                StreamReader streamReader = new StreamReader(streamResponse, encode);
                StringBuilder responseStr = new StringBuilder();
                string strLine;
                // Lines are joined without their line breaks; this does not affect JSON parsing
                // when the breaks fall between tokens.
                while ((strLine = streamReader.ReadLine()) != null)
                {
                    responseStr.Append(strLine);
                }
                streamResponse.Close();
                new SystemOperationLog().add("影像附件上传接口，返回值：" + responseStr.ToString());
                dbLog.LogMessage("影像附件上传接口，返回值：" + responseStr.ToString());
                // An empty reply deserializes to null, so reading Result then throws and the outer
                // catch returns code -1.
                NcFileUploadResponse list = JsonConvert.DeserializeObject<NcFileUploadResponse>(responseStr.ToString());
                if (list.Result == 0)
                {
                    // Success is reported from the service Result alone, whatever UpdateFile
                    // returns.
                    UpdateFile(list, fileID, batchNo);
                    return JsonConvert.SerializeObject(new { code = list.Result, msg = "" });
                }
                else
                {
                    // A nonzero Result is passed back as the code together with the service's
                    // errormsg, so the batch loop stops on it.
                    return JsonConvert.SerializeObject(new { code = list.Result, msg = list.errormsg });
                }
            }
            catch (Exception ex)
            {
                // Any other failure, such as a bad upload URL or unparseable JSON, is logged twice
                // and returned as code -1 with the exception text.
                SystemOperationLog systemOperationLog = new SystemOperationLog();
                systemOperationLog.add("影像附件上传接口出错，错误原因：" + ex.Message);
                dbLog.LogMessage("影像附件上传接口出错，错误原因：" + ex.Message);
                return JsonConvert.SerializeObject(new { code = -1, msg = ex.Message });
            }
        }

        /// <summary>
        /// 批量附件删除
        /// </summary>
        /// <param name="batchNo"></param>
        /// <param name="FileType"></param>
        /// <returns></returns>
        public string FileDelete(string batchNo, string FileType, string dbid = "")
        {
            // Asks the service to delete every flagged file of one FileType in a batch, and stops
            // at the first failure.
            DataTable dt = new DataTable();
            StringBuilder strSql = new StringBuilder();
            strSql.Append(" SELECT a.ID,ISNULL(a.FileName,c.FileName) AS FileName,c.URL,a.FileType,a.CreateTime,a.FileID,a.AttrFlag FROM System_NcFile a WITH(NOLOCK) ");
            strSql.Append(" LEFT JOIN dbo.System_File c WITH(NOLOCK) ON a.FileID = c.FileID ");
            // LEN(Attrflag) > 0 limits the query to rows that already hold a service flag, which
            // is the opposite of the upload query's filter.
            strSql.Append(" WHERE a.BatchNo = @BatchNo and FileType = @FileType and LEN(Attrflag) > 0 ORDER BY a.FileType,a.CreateTime ");
            ParameterList parameters = new ParameterList();
            parameters.addParameter("@BatchNo", SqlDbType.NVarChar, 0, batchNo ?? "");
            parameters.addParameter("@FileType", SqlDbType.NVarChar, 0, FileType ?? "");
            if (!string.IsNullOrEmpty(dbid))
            {
                // When dbid is given, the query runs against the decrypted connection string of
                // the DBAccess entry with that ID; if no entry matches, indexing [0] throws, and
                // this method does not catch it.
                DBAccessPageUrl dbAccessPageUrl = new DBAccessPageUrl();
                var dbAccess = dbAccessPageUrl.GetDBAccessAll().Where(item => item.DBAccessID == PublicFuction.CNullToInt(dbid)).ToArray();
                var connectionStrings = PublicFuction.Decrypt(dbAccess[0].ConnStr);
                SqlConnection connect = new SqlConnection(connectionStrings);
                DataSource.Query(connect, strSql.ToString(), parameters, dt);
            }
            else
            {
                DataSource.Query(strSql.ToString(), parameters, dt);
            }
            string rslt = JsonConvert.SerializeObject(new { code = 1, msg = "" });
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    string attrFlag = dt.Rows[i]["AttrFlag"].ToString();
                    // The row's own ID is passed, not its FileID, because DeleteFile locates rows
                    // by System_NcFile.ID.
                    int fileID = PublicFuction.CNullToInt(dt.Rows[i]["ID"].ToString());
                    rslt = FileDelete(attrFlag, fileID, dbid);
                    var rsltDe = JsonConvert.DeserializeObject<MsgEntity>(rslt);
                    // The single delete returns "0" on success; anything else returns -1 with its
                    // message, and the rows already deleted stay deleted.
                    if (rsltDe.code != "0")
                    {
                        return JsonConvert.SerializeObject(new { code = -1, msg = rsltDe.msg });
                    }
                }
            }
            return JsonConvert.SerializeObject(new { code = 1, msg = "" });
        }

        /// <summary>
        /// 全部附件删除
        /// </summary>
        /// <param name="batchNo"></param>
        /// <returns></returns>
        public string FileDelete(string batchNo, string dbid = "")
        {
            // Does the same as the FileType overload but across all file types; a call with just
            // two strings binds here, because C# prefers the overload that needs no default
            // argument.
            DataTable dt = new DataTable();
            StringBuilder strSql = new StringBuilder();
            strSql.Append(" SELECT a.ID,ISNULL(a.FileName,c.FileName) AS FileName,c.URL,a.FileType,a.CreateTime,a.FileID,a.AttrFlag FROM System_NcFile a WITH(NOLOCK) ");
            strSql.Append(" LEFT JOIN dbo.System_File c WITH(NOLOCK) ON a.FileID = c.FileID ");
            strSql.Append(" WHERE a.BatchNo = @BatchNo and LEN(Attrflag) > 0 ORDER BY a.FileType,a.CreateTime ");
            ParameterList parameters = new ParameterList();
            parameters.addParameter("@BatchNo", SqlDbType.NVarChar, 0, batchNo ?? "");
            if (!string.IsNullOrEmpty(dbid))
            {
                DBAccessPageUrl dbAccessPageUrl = new DBAccessPageUrl();
                var dbAccess = dbAccessPageUrl.GetDBAccessAll().Where(item => item.DBAccessID == PublicFuction.CNullToInt(dbid)).ToArray();
                var connectionStrings = PublicFuction.Decrypt(dbAccess[0].ConnStr);
                SqlConnection connect = new SqlConnection(connectionStrings);
                DataSource.Query(connect, strSql.ToString(), parameters, dt);
            }
            else
            {
                DataSource.Query(strSql.ToString(), parameters, dt);
            }
            string rslt = JsonConvert.SerializeObject(new { code = 1, msg = "" });
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    string attrFlag = dt.Rows[i]["AttrFlag"].ToString();
                    int fileID = PublicFuction.CNullToInt(dt.Rows[i]["ID"].ToString());
                    rslt = FileDelete(attrFlag, fileID, dbid);
                    var rsltDe = JsonConvert.DeserializeObject<MsgEntity>(rslt);
                    if (rsltDe.code != "0")
                    {
                        return JsonConvert.SerializeObject(new { code = -1, msg = rsltDe.msg });
                    }
                }
            }
            return JsonConvert.SerializeObject(new { code = 1, msg = "" });
        }

        /// <summary>
        /// 附件删除
        /// </summary>
        /// <param name="attrFlag"></param>
        /// <param name="fileID"></param>
        /// <returns></returns>
        public string FileDelete(string attrFlag, long fileID, string dbid = "")
        {
            // Sends one delete request for a service attrflag; only after the service returns
            // Result 0 are the local rows removed or cleared by DeleteFile.
            try
            {
                Dictionary<string, string> nameValue = new Dictionary<string, string>();
                nameValue.Add("attrflag", attrFlag);
                // optype "2" is sent with the attrflag; this request has no user, barcode or file
                // part.
                nameValue.Add("optype", "2");

                string uploadUrl = systemParamValue.getParamValue("3035151040", "3");
                var httpReq = (HttpWebRequest)WebRequest.Create(uploadUrl);

                httpReq.Method = "post";
                string boundary = DateTime.Now.Ticks.ToString("x");
                string ltlineBoundary = "--" + boundary;
                httpReq.ContentType = "\r\nmultipart/form-data; boundary=" + boundary;
                httpReq.KeepAlive = true;
                StringBuilder sbHead = new StringBuilder();

                foreach (KeyValuePair<string, string> kv in nameValue)
                {
                    sbHead.Append(ltlineBoundary + "\r\nContent-Disposition: form-data; name=\"" + kv.Key + "\"\r\n\r\n" + kv.Value + "\r\n");
                }
                string strHead = sbHead.ToString();
                SystemOperationLog systemOperationLog = new SystemOperationLog();
                systemOperationLog.add("影像附件删除接口，请求头：" + strHead);
                dbLog.LogMessage("影像附件删除接口，请求头：" + strHead);

                byte[] head = Encoding.UTF8.GetBytes(strHead);
                byte[] tail = Encoding.ASCII.GetBytes("\r\n" + ltlineBoundary + "--\r\n");

                // The body is only the text parts and the closing delimiter, so ContentLength is
                // head plus tail.
                long contentLength = head.Length + tail.Length;
                httpReq.ContentLength = contentLength;
                Stream sw = httpReq.GetRequestStream();

                Stream streamResponse;
                HttpWebResponse httpResp;
                try
                {
                    sw.Write(head, 0, head.Length);
                    sw.Write(tail, 0, tail.Length);

                    httpResp = (HttpWebResponse)httpReq.GetResponse();

                    streamResponse = httpResp.GetResponseStream();
                }
                catch (WebException e)
                {
                    // WebException, including error HTTP statuses, returns code -1 without a log
                    // entry, and the local rows are left unchanged.
                    return JsonConvert.SerializeObject(new { code = -1, msg = e.Message });
                }
                finally
                {
                    sw.Close();
                }


                Encoding encode = Encoding.GetEncoding("UTF-8");
                StreamReader streamReader = new StreamReader(streamResponse, encode);
                StringBuilder responseStr = new StringBuilder();
                string strLine;
                while ((strLine = streamReader.ReadLine()) != null)
                {
                    responseStr.Append(strLine);
                }
                streamResponse.Close();
                new SystemOperationLog().add("影像附件删除接口，返回值：" + responseStr.ToString());
                dbLog.LogMessage("影像附件删除接口，返回值：" + responseStr.ToString());
                // An empty reply gives a null object, and the outer catch turns the resulting
                // exception into code -1.
                NcFileDeleteResponse list = JsonConvert.DeserializeObject<NcFileDeleteResponse>(responseStr.ToString());
                if (list.Result == 0)
                {
                    // fileID here is the System_NcFile ID; for BussinessType '2' DeleteFile keeps
                    // the row and only clears its Attrflag.
                    DeleteFile(fileID, dbid);
                    return JsonConvert.SerializeObject(new { code = list.Result, msg = "" });
                }
                else
                {
                    return JsonConvert.SerializeObject(new { code = list.Result, msg = list.errormsg });
                }
            }
            catch (Exception ex)
            {
                // Failures such as a bad URL or unparseable JSON are logged and returned as code
                // -1, and the database is not touched.
                SystemOperationLog systemOperationLog = new SystemOperationLog();
                systemOperationLog.add("影像附件删除接口出错，错误原因：" + ex.Message);
                dbLog.LogMessage("影像附件删除接口出错，错误原因：" + ex.Message);
                return JsonConvert.SerializeObject(new { code = -1, msg = ex.Message });
            }
        }

        /// <summary>
        /// 1、附件；2、视图
        /// </summary>
        public DataTable GetFileList(string BatchNo, string BussinessType, int DBID = 0)
        {
            // Lists a batch's rows of one business type, with the uploader's user name and a
            // fallback file name taken from System_File.
            DataTable dt = new DataTable();
            StringBuilder strSql = new StringBuilder();
            strSql.Append(" SELECT a.ID,a.AbsUrl,ISNULL(a.FileName,c.FileName) AS FileName,c.URL,b.UserName,a.FileType,a.CreateTime FROM System_NcFile a WITH(NOLOCK) ");
            strSql.Append(" LEFT JOIN dbo.System_Users b WITH(NOLOCK) ON a.CreateUserID = b.UserID ");
            strSql.Append(" LEFT JOIN dbo.System_File c WITH(NOLOCK) ON a.FileID = c.FileID ");
            strSql.Append(" WHERE a.BatchNo = @BatchNo AND a.BussinessType = @BussinessType ORDER BY a.FileType,a.CreateTime ");
            ParameterList parameters = new ParameterList();
            parameters.addParameter("@BatchNo", SqlDbType.NVarChar, 0, BatchNo ?? "");
            parameters.addParameter("@BussinessType", SqlDbType.NVarChar, 0, BussinessType ?? "");
            // A DBID of 0 or 1 uses the default connection; higher values read a connection string
            // from the sub-connection table and decrypt it.
            if (DBID > 1)
            {
                string subConnString = SubConnStringRouteByDBID(PublicFuction.CNullToStr(DBID));
                SqlConnection connSub = new SqlConnection(PublicFuction.Decrypt(subConnString));
                DataSource.Query(connSub, strSql.ToString(), parameters, dt);
            }
            else
            {
                DataSource.Query(strSql.ToString(), parameters, dt);
            }
            return dt;
        }

        /// <summary>
        /// 子系统数据连接配置
        /// </summary>
        /// <param name="DBID"></param>
        /// <returns></returns>
        private string SubConnStringRouteByDBID(string DBID)
        {
            // The routing table always lives in the database named by the ConnectionString app
            // setting, which is decrypted before use.
            var connectionString = PublicFuction.Decrypt(ConfigurationSettings.AppSettings["ConnectionString"].ToString());
            SqlConnection conn = new SqlConnection(connectionString);
            string dbstring = "";
            string strSql = "SELECT ConnString FROM Wygl_System_SubConnConfig WHERE DBID=@DBID";
            ParameterList parameters = new ParameterList();
            parameters.addParameter("@DBID", SqlDbType.Int, 0, DBID);
            DataTable dt = new DataTable();
            DataSource.Query(conn, strSql, parameters, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                // The stored ConnString is returned as it is, still encrypted; GetFileList
                // decrypts it.
                dbstring = PublicFuction.CNullToStr(dt.Rows[0]["ConnString"]);
            }
            // An empty string comes back when no row exists for the DBID.
            return dbstring;
        }


        /// <summary>
        /// NC影像附件上传
        /// NC影像附件添加
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="fileID"></param>
        /// <param name="batchNo"></param>
        /// <param name="bussinessType"></param>
        /// <param name="fileType"></param>
        public bool InsertFile(string fileName, long fileID, string batchNo, string bussinessType, string fileType, string absUrl)
        {
            // Adds one attachment row with the current user as creator; Attrflag is not set here,
            // so that column gets whatever the table supplies.
            StringBuilder strSql = new StringBuilder();
            strSql.Append(" INSERT INTO [dbo].[System_NcFile] ([BatchNo],[BussinessType],[FileType],[FileName],[CreateUserID],[FileID],[AbsUrl]) ");
            strSql.Append(" VALUES(@BatchNo,@BussinessType,@FileType,@FileName,@CreateUserID,@FileID,@AbsUrl) ");
            ParameterList parameters = new ParameterList();
            parameters.addParameter("@BatchNo", SqlDbType.NVarChar, 0, batchNo ?? "");
            parameters.addParameter("@BussinessType", SqlDbType.NVarChar, 0, bussinessType ?? "");
            parameters.addParameter("@FileType", SqlDbType.NVarChar, 0, fileType ?? "");
            parameters.addParameter("@FileName", SqlDbType.NVarChar, 0, fileName ?? "");
            parameters.addParameter("@CreateUserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            parameters.addParameter("@FileID", SqlDbType.BigInt, 0, fileID);
            parameters.addParameter("@AbsUrl", SqlDbType.NVarChar, 0, absUrl ?? "");
            var rslt = DataSource.Execute(strSql.ToString(), parameters);
            // Returns true when the Code of the Execute result is positive.
            return rslt.Code > 0;
        }

        /// <summary>
        /// NC影像附件上传
        /// NC影像附件添加
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="fileID"></param>
        /// <param name="batchNo"></param>
        /// <param name="bussinessType"></param>
        /// <param name="fileType"></param>
        public long InsertFile(string fileName, long fileID, string batchNo, string bussinessType, string fileType, string absUrl,long UserID)
        {
            // Same insert as the bool overload, but takes the creator ID as a parameter and
            // returns the new row's identity value.
            StringBuilder strSql = new StringBuilder();
            strSql.Append(" INSERT INTO [dbo].[System_NcFile] ([BatchNo],[BussinessType],[FileType],[FileName],[CreateUserID],[FileID],[AbsUrl]) ");
            strSql.Append(" VALUES(@BatchNo,@BussinessType,@FileType,@FileName,@CreateUserID,@FileID,@AbsUrl) ");
            // @@IDENTITY is selected in the same batch as the insert, so the value comes back as a
            // one-row result read by Query.
            strSql.Append(" SELECT @@IDENTITY AS NcFileID ");
            ParameterList parameters = new ParameterList();
            parameters.addParameter("@BatchNo", SqlDbType.NVarChar, 0, batchNo ?? "");
            parameters.addParameter("@BussinessType", SqlDbType.NVarChar, 0, bussinessType ?? "");
            parameters.addParameter("@FileType", SqlDbType.NVarChar, 0, fileType ?? "");
            parameters.addParameter("@FileName", SqlDbType.NVarChar, 0, fileName ?? "");
            parameters.addParameter("@CreateUserID", SqlDbType.BigInt, 0, UserID);
            parameters.addParameter("@FileID", SqlDbType.BigInt, 0, fileID);
            parameters.addParameter("@AbsUrl", SqlDbType.NVarChar, 0, absUrl ?? "");
            DataTable dt = new DataTable();
            DataSource.Query(strSql.ToString(), parameters, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                return PublicFuction.CNullToInt64(dt.Rows[0][0]);
            }
            // 0 is returned when the batch produced no row.
            return 0;
        }

        /// <summary>
        /// NC影像附件上传
        /// NC影像附件更新
        /// </summary>
        /// <param name="fList"></param>
        /// <param name="batchNo"></param>
        public bool UpdateFile(NcFileUploadResponse fList, int fileID, string batchNo)
        {
            StringBuilder strSql = new StringBuilder();
            // Matches on BatchNo and FileID rather than on the row ID, so every row in the batch
            // that shares that System_File entry receives the same flag.
            strSql.Append(" Update [dbo].[System_NcFile] Set Attrflag = @Attrflag Where BatchNo = @BatchNo AND FileID = @FileID;");
            ParameterList parameters = new ParameterList();
            // The cast to object lets ?? replace a null attrflag with an empty string.
            parameters.addParameter("@Attrflag", SqlDbType.NVarChar, 0, (object)fList.attrflag ?? "");
            parameters.addParameter("@BatchNo", SqlDbType.NVarChar, 0, batchNo ?? "");
            parameters.addParameter("@FileID", SqlDbType.Int, 0, fileID);
            var rslt = DataSource.Execute(strSql.ToString(), parameters);
            return rslt.Code > 0;
        }

        /// <summary>
        /// NC影像附件删除
        /// </summary>
        /// <param name="ID"></param>
        public bool DeleteFile(long ID, string dbid = "")
        {
            StringBuilder strSql = new StringBuilder();
            // The System_File row is deleted first because its subquery needs the System_NcFile
            // row that the next statement removes; ID is a long, so only a number is placed into
            // the SQL.
            strSql.AppendFormat(" DELETE FROM System_File WHERE FileID = (SELECT TOP 1 FileID FROM System_NcFile WHERE ID = {0} AND BussinessType!='2'); ", ID);
            strSql.AppendFormat(" DELETE FROM System_NcFile WHERE ID = {0} AND BussinessType!='2' ", ID);
            // Rows with BussinessType '2' are kept, and only their Attrflag is emptied, so the
            // batch upload query picks them up again.
            strSql.AppendFormat(" UPDATE System_NcFile SET Attrflag='' WHERE ID = {0} AND BussinessType='2' ", ID);
            if (!string.IsNullOrEmpty(dbid))
            {
                DBAccessPageUrl dbAccessPageUrl = new DBAccessPageUrl();
                var dbAccess = dbAccessPageUrl.GetDBAccessAll().Where(item => item.DBAccessID == PublicFuction.CNullToInt(dbid)).ToArray();
                var connectionStrings = PublicFuction.Decrypt(dbAccess[0].ConnStr);
                SqlConnection connect = new SqlConnection(connectionStrings);
                var rslt = DataSource.Execute(connect, strSql.ToString(), null);
                return rslt.Code > 0;
            }
            else
            {
                var rslt = DataSource.Execute(strSql.ToString(), null);
                return rslt.Code > 0;
            }
        }


        /// <summary>
        /// 视图附件 NC影像附件删除
        /// </summary>
        /// <param name="ID"></param>
        public bool DeleteSTFile(long ID, string dbid = "")
        {
            // Unlike DeleteFile, this removes the System_File and System_NcFile rows whatever the
            // BussinessType, including type 2.
            StringBuilder strSql = new StringBuilder();
            strSql.AppendFormat(" DELETE FROM System_File WHERE FileID = (SELECT TOP 1 FileID FROM System_NcFile WHERE ID = {0}); ", ID);
            strSql.AppendFormat(" DELETE FROM System_NcFile WHERE ID = {0} ", ID);
            if (!string.IsNullOrEmpty(dbid))
            {
                DBAccessPageUrl dbAccessPageUrl = new DBAccessPageUrl();
                var dbAccess = dbAccessPageUrl.GetDBAccessAll().Where(item => item.DBAccessID == PublicFuction.CNullToInt(dbid)).ToArray();
                var connectionStrings = PublicFuction.Decrypt(dbAccess[0].ConnStr);
                SqlConnection connect = new SqlConnection(connectionStrings);
                var rslt = DataSource.Execute(connect, strSql.ToString(), null);
                return rslt.Code > 0;
            }
            else
            {
                var rslt = DataSource.Execute(strSql.ToString(), null);
                return rslt.Code > 0;
            }
        }

        /// <summary>
        /// 单个删除附件
        /// </summary>
        /// <param name="ID"></param>
        public bool DeleteFileSingle(long ID, string dbid = "")
        {
            // Deletes one attachment by row ID, going through the service only when the row
            // carries an Attrflag.
            DataTable dt = new DataTable();
            StringBuilder strSql = new StringBuilder();
            strSql.Append(" SELECT a.ID,a.FileID,a.AttrFlag,a.BussinessType FROM System_NcFile a WITH(NOLOCK) ");
            strSql.AppendFormat(" WHERE a.ID = '{0}' ", ID);
            if (!string.IsNullOrEmpty(dbid))
            {
                DBAccessPageUrl dbAccessPageUrl = new DBAccessPageUrl();
                var dbAccess = dbAccessPageUrl.GetDBAccessAll().Where(item => item.DBAccessID == PublicFuction.CNullToInt(dbid)).ToArray();
                var connectionStrings = PublicFuction.Decrypt(dbAccess[0].ConnStr);
                SqlConnection connect = new SqlConnection(connectionStrings);
                DataSource.Query(connect, strSql.ToString(), null, dt);
            }
            else
            {
                DataSource.Query(strSql.ToString(), null, dt);
            }
            string rslt = "";
            if (dt.Rows.Count > 0)
            {
                // Without an Attrflag the delete is local only: type 2 rows are removed fully by
                // DeleteSTFile, and other types go through DeleteFile.
                if (string.IsNullOrEmpty(dt.Rows[0]["AttrFlag"].ToString()))
                {
                    if (PublicFuction.CNullToInt(dt.Rows[0]["BussinessType"]) == 2)
                    {
                        return DeleteSTFile(ID, dbid);
                    }
                    else
                    {
                        return DeleteFile(ID, dbid);
                    }
                }
                else
                {
                    string attrFlag = dt.Rows[0]["AttrFlag"].ToString();
                    // With an Attrflag the service is called first; for example, a type 2 row with
                    // a flag is deleted remotely, and then its local row stays with an empty
                    // Attrflag.
                    rslt = FileDelete(attrFlag, ID, dbid);
                    var rsltDe = JsonConvert.DeserializeObject<MsgEntity>(rslt);
                    if (rsltDe.code != "0")
                    {
                        return false;
                    }
                    return true;
                }
            }
            // false when no row has this ID.
            return false;
        }

        /// <summary>
        /// 附件查询
        /// </summary>
        /// <param name="batNo"></param>
        public string QueryFile(string batNo)
        {
            // Asks the image service about a barcode through a web-service call with an XML
            // request, and returns the text of the first item's success element.
            try
            {
                AutoImageCenterService webSevice = new AutoImageCenterService();
                string xmlRequest = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
                string clientCode = systemParamValue.getParamValue("3035151040", "4");
                xmlRequest += "<params><safety><clientcode>" + clientCode + "</clientcode>"; //部门/项目代码
                string serviceCode = systemParamValue.getParamValue("3035151040", "5");
                xmlRequest += "<servicecode>" + serviceCode + "</servicecode>"; //系统代码
                var time = DateTime.Now.ToString("yyyyMMddHHmmss");
                xmlRequest += "<time>" + time + "</time>"; //当前请求时间。格式如：20160303154022
                var tickKeyOut = systemParamValue.getParamValue("3035151040", "6");
                // The ticket is the lowercase 32-character MD5 of the time, service code, client
                // code and parameter "6" joined in that order, so all four must match what the
                // service expects.
                var noTicket = Util.MD5_32(time + serviceCode + clientCode + tickKeyOut).ToLower();
                xmlRequest += "<ticket>" + noTicket + "</ticket></safety>";//唯一验证码
                string serverName = systemParamValue.getParamValue("3035151040", "7");
                xmlRequest += "<serverbody><servername>" + serverName + "</servername>"; //本次/交互操作标识
                xmlRequest += "<servertype></servertype>";	 //交换类型
                xmlRequest += "<services><service><serviceid>1</serviceid>";  //本次/交互操作序列号
                // batNo is placed into the XML as it is given.
                xmlRequest += "<barcode>" + batNo + "</barcode>"; //唯一标识（根据类型而定）
                string type = systemParamValue.getParamValue("3035151040", "8");
                xmlRequest += "<type>" + type + "</type>"; ;//类型
                xmlRequest += "<evaluation>1</evaluation>";	//是否包含GOOGS2图像数据元，1 包含；0 不包含
                xmlRequest += "<candownprint>1</candownprint>"; //是否有打印权限，1 有；0 没有
                xmlRequest += "<commenttype>0</commenttype>";//批注位置，0 前端；1 后端；2 前后端都有
                xmlRequest += "<page>1</page>";//第几页，在批注位置为1的时候生效
                xmlRequest += "<imageop>0</imageop>";//附加子系统标识，0，1
                xmlRequest += "<useraccount>zhangsan</useraccount>"; //操作人
                // accountdate uses the request date in yyyy-MM-dd format, separate from the
                // yyyyMMddHHmmss time used in the ticket.
                xmlRequest += "<accountdate>" + DateTime.Now.ToString("yyyy-MM-dd") + "</accountdate>"; //操作时间“yyyy-MM-dd”
                xmlRequest += "<showother>1</showother></service></services></serverbody></params>"; //是否有操作其他附件权
                SystemOperationLog systemOperationLog = new SystemOperationLog();
                systemOperationLog.add("影像附件查询接口，请求报文：" + xmlRequest);
                dbLog.LogMessage("影像附件查询接口，请求报文：" + xmlRequest);

                var xmlResult = webSevice.ImageInterfaceService(xmlRequest);
                new SystemOperationLog().add("影像附件查询接口，返回报文：" + xmlResult);
                dbLog.LogMessage("影像附件查询接口，返回报文：" + xmlResult);
                XmlDocument xd = new XmlDocument();
                // The reply is trimmed before parsing; a missing result, item or errormsg element
                // leads to a null reference, which the catch turns into code -1.
                xd.LoadXml(xmlResult.Trim());
                XmlNode info = xd.GetElementsByTagName("result")[0];
                // A result of "0" means success; the success text of the first item is returned
                // with code 0.
                if (info.InnerText == "0")
                {
                    XmlNode cInfo = xd.GetElementsByTagName("item")[0];
                    foreach (XmlNode node in cInfo.ChildNodes)
                    {
                        if (node.Name == "success")
                        {
                            return JsonConvert.SerializeObject(new { code = 0, msg = node.InnerText });
                        }
                    }
                }
                else
                {
                    // Any other result returns -1 with the errormsg element's text.
                    XmlNode errormsg = xd.GetElementsByTagName("errormsg")[0];
                    return JsonConvert.SerializeObject(new { code = -1, msg = errormsg.InnerText });
                }
                // code 0 with an empty message when the first item has no success child.
                return JsonConvert.SerializeObject(new { code = 0, msg = "" });
            }
            catch (Exception ex)
            {
                SystemOperationLog systemOperationLog = new SystemOperationLog();
                systemOperationLog.add("影像附件查询接口出错，错误原因：" + ex.Message);
                dbLog.LogMessage("影像附件查询接口出错，错误原因：" + ex.Message);
                return JsonConvert.SerializeObject(new { code = -1, msg = ex.Message });
            }
        }

        public NcFileUpload()
        {
        }

        /// <summary>
        /// Per-instance overrides for the upload's useraccount, username and branchcode fields;
        /// empty values fall back to the current user and company.
        /// </summary>
        public string UserAccount = "";
        public string UserName = "";
        public string CompanyCode = "";

        /// <summary>
        /// Sets the three overrides and then runs the batch upload; the values stay on the
        /// instance, so later uploads through the same object use them too.
        /// </summary>
        public string FileUpload(string batchNo, string orginalNo, string uAccount, string uName, string cCode)
        {
            UserAccount = uAccount;
            UserName = uName;
            CompanyCode = cCode;
            return FileUpload(batchNo, orginalNo);
        }
    }
}
