/*
 * Samples yesterday's check-in records from PhoneType 1 devices and scores each attached photo
 * with a remote face-liveness service, then writes a pass or fail mark back onto the record.
 * CheckIOS drives the run. It reads a switch and connection settings from parameter group 90100720
 * and gets an access token through GetToken. It then queries up to 200 random records, loads each
 * photo from object storage or disk, encodes it with ImgToBase64String, posts it through DoPost
 * and stores the score via UpdateRecord. DoPost returns either a response body or an error text,
 * so callers parse the result and log anything unparseable through AddLog into
 * HR_PhoneDevice_CollectLog.
 */
using BelleRia;
using BelleRia.Base;
using BelleRia.Tools.OSS;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.IO;
using System.Drawing.Imaging;
using System.Drawing;
using System.Web;
using System.Net;
using BelleRia.Log;
using Newtonsoft.Json;
using BelleRia.Ado;

namespace WyglClass.HumanResource
{
    public class RecordCheck
    {
        /// <summary>
        /// Shared by every instance because DoPost is static. It records transport exceptions,
        /// while service-level failures go to the database log through AddLog.
        /// </summary>
        private static ILogger logger_Err = new Logger();

        /// <summary>
        /// 获取百度access_token
        /// </summary>
        /// <returns></returns>
        public string GetToken()
        {
            SystemParamValue Param = new SystemParamValue();
            // Items 2, 3 and 4 of parameter group 90100720 supply the service base URL, the client
            // id and the client secret. CheckIOS reuses item 2 as the base for the verification
            // endpoint.
            string PhoneUrl = Param.getParamValue("90100720", "2");
            string Client_id = Param.getParamValue("90100720", "3");
            string Client_secret = Param.getParamValue("90100720", "4");
            // The credentials travel in the query string with the client_credentials grant, so
            // DoPost is called with an empty body.
            string url = PhoneUrl + "/oauth/2.0/token?grant_type=client_credentials&client_id=" + Client_id + "&client_secret=" + Client_secret;
            string doPostResult = "";
            // DoPost does not throw here: on a transport error it returns the exception message
            // instead of JSON, which makes the parsing below fail and routes control to the catch.
            doPostResult = DoPost("", url);
            BaiduTokenresponJson Token;
            string Access_token, LogSummary;
            try
            {
                Token = JsonConvert.DeserializeObject<BaiduTokenresponJson>(doPostResult);
                Access_token = "";
                // A well-formed error reply fills error and error_description and leaves the token
                // empty, so the method logs the description and returns an empty string. CheckIOS
                // treats that empty string as its signal to stop.
                if (!string.IsNullOrEmpty(Token.error))
                {
                    LogSummary = "IOS活体检测获取Token失败，失败原因：" + Token.error_description;
                    AddLog(LogSummary);
                }
                else
                {
                    Access_token = Token.access_token;
                }
                return Access_token;
            }
            catch
            {
                // Reached when the reply is not JSON of the expected shape, including error text
                // from DoPost. The raw reply is logged, and the empty token again tells CheckIOS
                // to stop.
                LogSummary = "IOS活体检测获取Token失败，失败原因：" + doPostResult;
                AddLog(LogSummary);
                return "";
            }

        }

        /// <summary>
        /// IOS活体抽查方法
        /// </summary>
        public string CheckIOS()
        {
            SystemParamValue Param = new SystemParamValue();
            // Item 1 is the on/off switch. Any value other than "1" ends the run at once with
            // "100", the same code a finished run returns.
            string openType = Param.getParamValue("90100720", "1");
            //开关是否打开
            if (openType != "1")
            {
                return "100";
            }
            string url = "";
            string doPostResult = "";
            string ProvinceFilePath = "";   //省公司文件存储路径
            string PathDirUrl = "";        //省公司文件存放路径
            long sizes;
            string LogSummary;
            var GovernanceUrl = Param.getParamValue("90100720", "2");
            string Access_token = GetToken();
            // Without a token no photo can be checked, so the run stops with "-100" before
            // touching the database. GetToken has already logged the reason.
            if (string.IsNullOrEmpty(Access_token))
            {
                return "-100";
            }
            DataTable A = new DataTable();
            // The window is a half-open day range built from date strings: from midnight yesterday
            // up to but excluding midnight today, whatever time the job runs. Ordering by the
            // per-row NewID() value and taking Top 200 gives a random sample of at most 200
            // PhoneType 1 records.
            string Sql = @" Select Top 200 A.*,NewID() as random 
 From HR_WorkCheckRecord A WITH(NOLOCK) 
 Where 1=1 AND A.PhoneType=1 AND A.CheckTime >='" + DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd") + @"' AND A.CheckTime< '" + DateTime.Now.ToString("yyyy-MM-dd") + @"'";
            Sql = Sql + " Order By random ";
            DataSource.Query(Sql, null, A);     //找出昨天打卡记录，取PhoneType=1（iPhone）的记录，并随机取200条   

            // The token goes in the query string, so one URL serves every record in the loop.
            url = GovernanceUrl + "/rest/2.0/face/v3/faceverify?access_token=" + Access_token;       //获取URL
            string Base64 = "";                       //声明图片Base64
            string AttendanceFilePath = string.Empty;  //声明本地文件路径
            string fileName = "";                     //声明文件名
            sizes = 0;
            if (A.Rows.Count > 0)    //判断是否有数据
            {
                for (var i = 0; i < A.Rows.Count; i++)
                {
                    var AttendanceFileID = A.Rows[i]["AttendanceFileID"].ToString();      //图片
                    var ID = A.Rows[i]["ID"].ToString();     //获取ID
                    // Records without an attached file id, or whose id matches no file row, are
                    // skipped without a log entry.
                    if (!string.IsNullOrEmpty(AttendanceFileID))    //判断此记录是否有图片
                    {
                        DataTable fileTable = new SystemFile().Query(" AND FileID='" + AttendanceFileID + "'");     //根据图片ID查找文件记录
                        if (fileTable.Rows.Count > 0)   //判断文件记录
                        {
                            BelleRia.Ado.SystemFile.FileInfo file = SystemFile.GetFileInfo(fileTable.Rows[0]);       //获取文件详情
                                                                                                                       //获取文件地址等（根据文件ID，文件名，文件类型，文件大小等）

                            fileName = fileTable.Rows[0]["FileName"].ToString();
                            AttendanceFilePath = fileTable.Rows[0]["URL"].ToString();
                            ProvinceFilePath = fileTable.Rows[0]["SavePath"].ToString();
                            // 绝对路径
                            if (!AttendanceFilePath.Equals(string.Empty))
                            {
                                // Paths are resolved in this order: SavePath prefixed to URL when
                                // SavePath is set; otherwise URL mapped under the web root when a
                                // request context exists; otherwise URL made relative to the
                                // application base directory. An empty URL leaves PathDirUrl
                                // empty, which only matters for files read from disk.
                                if (!ProvinceFilePath.Equals(string.Empty))
                                {
                                    PathDirUrl = ProvinceFilePath + AttendanceFilePath;
                                }
                                else
                                {
                                    if (HttpContext.Current != null)
                                    {
                                        PathDirUrl = HttpContext.Current.Server.MapPath("~\\" + AttendanceFilePath);
                                    }
                                    else
                                    {
                                        // Forward slashes become backslashes and a leading
                                        // backslash is trimmed. Path.Combine returns its second
                                        // argument unchanged when that argument is rooted, which
                                        // would drop the base directory.
                                        AttendanceFilePath = AttendanceFilePath.Replace("/", "\\");
                                        if (AttendanceFilePath.StartsWith("\\"))
                                        {
                                            AttendanceFilePath = AttendanceFilePath.TrimStart('\\');
                                        }
                                        PathDirUrl = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AttendanceFilePath);
                                    }
                                }
                            }
                            else
                            {
                                PathDirUrl = "";
                            }
                            sizes = PublicFuction.CNullToInt64(fileTable.Rows[0]["FileSize"]);
                            var myStream = new MemoryStream();      //创建MemoryStream类存储图片流
                            // Files flagged as stored in object storage are fetched by bucket and
                            // key. The local path computed above is used only in the else branch.
                            if (file.OSS)
                            {
                                myStream = BelleRia.Tools.OSS.OssHelper.DownloadFS(file.BucketName, file.URL);
                            }
                            else
                            {
                                // A missing local file skips the record silently. An existing file
                                // is decoded and re-encoded as JPEG, so the service receives JPEG
                                // bytes whatever the stored format.
                                if (File.Exists(PathDirUrl) == false) continue;
                                Bitmap Bit = new Bitmap(PathDirUrl);
                                Bit.Save(myStream, ImageFormat.Jpeg);
                            }
                            // ImgToBase64String closes the stream and returns an empty string on
                            // any read error, and that empty result skips the record.
                            Base64 = ImgToBase64String(myStream);
                            if (string.IsNullOrEmpty(Base64))
                            {
                                continue;
                            }
                            // The body is a JSON array holding one image object. The Base64 text
                            // needs no escaping, since its alphabet has no quote or backslash.
                            string SendText = "[{\"image\":\"" + Base64 + "\",\"image_type\":\"BASE64\",\"face_field\":\"age,beauty,expression\"}]";

                            doPostResult = "";
                            doPostResult = DoPost(SendText, url);      //发送请求，并获取返回数据
                            try
                            {
                                // An error reply leaves result null, so reading face_liveness
                                // throws and the catch logs the raw response. Either way the loop
                                // moves on to the next record.
                                var Token = JsonConvert.DeserializeObject<BaiduImageresponJson>(doPostResult);       //解析返回数据
                                var face_liveness = Token.result.face_liveness;      //获取返回分数
                                UpdateRecord(ID, face_liveness);            //将分数保存至数据库

                            }
                            catch
                            {
                                LogSummary = "IOS活体检测照片比对失败，失败原因：" + doPostResult;
                                AddLog(LogSummary);
                            }
                        }
                    }
                }
                // Logged once after the loop whenever records were found, even if some of them
                // were skipped or could not be scored.
                LogSummary = "IOS活体检测抽查成功";
                AddLog(LogSummary);
            }
            else       //没有数据则结束
            {
                LogSummary = "无IOS打卡，无需抽查";
                AddLog(LogSummary);
            }
            return "100";
        }

        /// <summary>
        /// 图片转Base64
        /// </summary>
        /// <param name="ms"></param>
        /// <returns></returns>
        protected String ImgToBase64String(Stream ms)
        {
            try
            {
                // Rewinds to the start, so a stream just written by Bitmap.Save is read from its
                // beginning. The whole length is then read in one call.
                byte[] arr = new byte[ms.Length];
                ms.Position = 0;
                ms.Read(arr, 0, (int)ms.Length);
                // The stream is closed here, so a caller cannot reuse it after this call.
                ms.Close();
                return Convert.ToBase64String(arr);
            }
            catch (Exception)
            {
                // Any failure yields an empty string, which CheckIOS takes as the signal to skip
                // the record.
                return "";
            }
        }

        /// <summary>
        /// 更新打卡记录活体分数
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="face_liveness"></param>
        /// <returns></returns>
        protected ReturnCode UpdateRecord(string ID, double face_liveness)
        {
            ReturnCode result = new ReturnCode();
            string CheckResult = "0";
            // Scores of 0.4 or more mark the record "1" and lower scores mark it "2": 0.4 gives
            // "1", 0.39 gives "2". The initial "0" is always replaced, so this method never writes
            // it.
            if (face_liveness >= 0.4)
            {
                CheckResult = "1";
            }
            else {
                CheckResult = "2";
            }
            string SQL = @"Update HR_WorkCheckRecord Set CheckResult=@CheckResult Where ID=@ID";

            ParameterList parm = new ParameterList();
            parm.addParameter("@CheckResult", SqlDbType.VarChar, 0, CheckResult);
            // ID arrives as text from the DataTable and is bound as BigInt. CheckIOS ignores the
            // returned ReturnCode.
            parm.addParameter("@ID", SqlDbType.BigInt, 0, ID);
            result = DataSource.Execute(SQL, parm);
            return result;
        }


        /// <summary>
        /// 发送请求方法
        /// </summary>
        /// <param name="json"></param>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string DoPost(string json, string url)
        {
            var result = "";
            // Even an empty body is sent with an explicit Content-Length, 0 in GetToken's case.
            byte[] jsonByt = System.Text.Encoding.UTF8.GetBytes(json);
            try {

                HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(url);
                req.Method = "POST";
                req.ContentLength = jsonByt.Length;
                req.ContentType = "application/json;charset=utf-8";
                using (Stream reqStream = req.GetRequestStream())
                {
                    reqStream.Write(jsonByt, 0, jsonByt.Length);
                }

                // HttpWebRequest raises WebException for error statuses, so the non-OK branch
                // below only sees other non-200 outcomes such as 204. Either way the caller gets a
                // plain message rather than JSON.
                HttpWebResponse response = (HttpWebResponse)req.GetResponse();

                //处理返回值  
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    var err = string.Format("POST failed. Received HTTP {0}", response.StatusCode);
                    result = err;
                }
                else
                {
                    Stream myResponseStream = response.GetResponseStream();
                    StreamReader myStreamReader = new StreamReader(myResponseStream);
                    result = myStreamReader.ReadToEnd();

                    myStreamReader.Close();
                    myResponseStream.Close();
                }
                response.Close();
            }
            catch (WebException ex)
            {
                // Errors come back as the exception message in place of a body. The method always
                // returns a string, so callers detect failure only by parsing it.
                result = ex.Message;
                logger_Err.LogException("远程接口调用失败，URL：" + url, ex);
            }
            catch (Exception ex)
            {
                result = ex.Message;
                logger_Err.LogException("远程接口调用失败，URL：" + url, ex);
            }
            return result;
        }

        /// <summary>
        /// Writes one row per call. UserID is fixed to "1", while CreateUserID comes from the
        /// signed-in user held by SystemUsers.
        /// </summary>
        public ReturnCode AddLog(string Summary)
        {

            string SQL = @"INSERT INTO HR_PhoneDevice_CollectLog(UserID,Summary,CreateUserID,CreateTime) 
SELECT @UserID,@Summary,@CreateUserID,GETDATE()";
            ParameterList parm = new ParameterList();
            parm.addParameter("@UserID", "1");
            parm.addParameter("@Summary", Summary);
            parm.addParameter("@CreateUserID", SystemUsers.UserID.ToString());
            return DataSource.Execute(SQL, parm);
        }
    }

    /// <summary>
    /// 获取token参数
    /// </summary>
    public class BaiduTokenresponJson {
        /// <summary>
        /// Field names match the JSON keys of the token reply, so Newtonsoft maps them directly. A
        /// successful reply fills access_token; an error reply fills error and error_description.
        /// </summary>
        public string access_token;
        public string error;
        public string error_description;
    }

    /// <summary>
    /// 活体参数
    /// </summary>
    public class BaiduImageresponJson
    {
        public string error_code;
        public string error_msg;
        public string log_id;
        public string timestamp;
        public string cached;
        /// <summary>
        /// Null when the service reports an error through error_code and error_msg, which is why
        /// CheckIOS wraps its read in a try.
        /// </summary>
        public result result;
    }
    public class result 
    {
        public thresholds thresholds;
        /// <summary>
        /// The liveness score that UpdateRecord compares with 0.4.
        /// </summary>
        public double face_liveness;
        public List<face_list> face_list;
    }
    public class thresholds
    {
        public string frr_1e;
    }
    public class face_list
    {
        public string age;
        public string beauty;
    }
}
