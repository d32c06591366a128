/*
 * Reconciles one precinct's bank statement for one day against stored charges. start looks up the
 * merchant credentials and records a run. Unless rows for that merchant and date are already
 * stored, it then fetches a signed download link, downloads and unzips the statement, parses the
 * CSV and inserts its rows. Finally it hands matching to a stored procedure. The precinct short
 * name and date live in two private properties that query or start set first and every helper
 * reads, so helpers only work after one of those two calls. query lists the latest runs, and
 * downloadWenZhouBank separately asks a second XML service for a statement link and only returns
 * it.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Net;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib;
using BelleRia.Base;
using Newtonsoft.Json.Linq;
using System.Xml;

namespace WyglClass.Charge
{
    /// <summary>
    /// 银行对账
    /// </summary>
    public class ChargeVerify
    {
        /// <summary>
        /// 项目简称
        /// </summary>
        private string precinctShortName { get; set; }
        /// <summary>
        /// Held as text in yyyy-MM-dd form and bound as VarChar everywhere, so stored TransDate
        /// values match only when they use the same text form; the download request strips the
        /// hyphens to get yyyyMMdd.
        /// </summary>
        private string transDate { get; set; }
        /// <summary>
        /// 查询最近的对账记录
        /// </summary>
        /// <param name="precinctShortName"></param>
        /// <returns></returns>
        public DataSet query(string precinctShortName, DateTime transDate)
        {
            // query also sets the shared properties, so helpers called later on the same instance
            // see these values.
            this.precinctShortName = precinctShortName;
            this.transDate = transDate.ToString("yyyy-MM-dd");

            ParameterList pl = new ParameterList();
            DataSet ds = new DataSet();
            // top 50 with ID descending returns the most recent runs first; several runs on the
            // same day appear as separate rows.
            string sql = "select top 50 ID, PrecinctShortName, MerchantId, TransDate, StartTime, EndTime, VerifyStatus, AbnormalMsg from Wygl_Charge_BankAccount_VerifyRecord " +
                         "where PrecinctShortName = @PrecinctShortName and TransDate = @TransDate order by ID desc";
            pl.addParameter("@PrecinctShortName", System.Data.SqlDbType.VarChar, 50, PublicFuction.CNullToStr(this.precinctShortName));
            pl.addParameter("@TransDate", System.Data.SqlDbType.VarChar, 50, this.transDate);
            BelleRia.DataSource.Query(sql, pl, ds);
            return ds;
        }

        /// <summary>
        /// 启动对账
        /// </summary>
        /// <param name="precinctShortName"></param>
        /// <param name="transDate"></param>
        public void start(string precinctShortName, DateTime transDate)
        {
            this.precinctShortName = precinctShortName;
            this.transDate = transDate.ToString("yyyy-MM-dd");
            ParameterList pl = new ParameterList();
            DataTable dt = new DataTable();
            string sql = string.Empty;
            long id = 0;
            try
            {
                // 查询商户商城信息
                sql = "SELECT top 1 b.* FROM Wygl_System_SubPrecinctConfig a INNER JOIN Wygl_System_ESetting b ON a.eID=b.ID WHERE a.PrecinctShortName=@PrecinctShortName";
                // Joins the precinct's sub-config to its settings row; only the first matching row
                // is used.
                pl.addParameter("@PrecinctShortName", System.Data.SqlDbType.VarChar, 50, PublicFuction.CNullToStr(this.precinctShortName));
                BelleRia.DataSource.Query(sql, pl, dt);
                // The same parameter list is used again in the catch block for the status update.
                pl.clareParameters();

                // The settings row supplies the merchant id, the app id (MallId column) and the
                // signing key (Remark column); all three feed the download-link request.
                string custId = PublicFuction.CNullToStr(dt.Rows[0]["MerchantId"]);
                string appId = PublicFuction.CNullToStr(dt.Rows[0]["MallId"]);
                string key = PublicFuction.CNullToStr(dt.Rows[0]["Remark"]);

                // 添加对账记录
                id = addVerifyRecoed(custId);

                // The download and import run only when no row exists yet for this merchant and
                // date. A rerun for the same day therefore goes straight to matching against the
                // rows already stored; a failed import leaves no rows, so it is fetched again.
                if (hasBankAccountImported(custId) != 1)
                {
                    // 银行流水对账
                    // 获取下载链接
                    string downloadUrl = getBankAccountDownloadUrl(custId, appId, key);
                    // 下载文件
                    string filePath = downloadFile(downloadUrl);
                    // 解压文件
                    filePath = unZipFile(filePath);
                    // 读取文件
                    DataTable ft = readFile(filePath);
                    // 导入文件到数据库
                    importFile(ft, custId);
                }
                // 启动对账
                doVerify(id);
            }
            catch (Exception ex)
            {
                // Any failure from the lookup, download, unzip, read, import or matching marks the
                // run with status 2 and keeps the message. Status 1, set on insert, means started.
                // Exceptions are not rethrown to the caller. A failure before the run was recorded
                // (no configuration for the precinct) records the run here, so that it shows.
                if (id == 0)
                {
                    // The run is recorded here with an empty merchant id; if this insert fails as
                    // well, its exception escapes start.
                    id = addVerifyRecoed(string.Empty);
                }
                // EndTime is set only on failure in this method.
                sql = "update Wygl_Charge_BankAccount_VerifyRecord set EndTime = GETDATE(), VerifyStatus = 2, AbnormalMsg = @AbnormalMsg where ID = @ID";
                pl.addParameter("@ID", System.Data.SqlDbType.BigInt, 10, id);
                pl.addParameter("@AbnormalMsg", System.Data.SqlDbType.VarChar, 500, ex.Message);
                BelleRia.DataSource.Query(sql, pl, dt);
                pl.clareParameters();
            }
        }

        private long addVerifyRecoed(string cusid)
        {
            // Returns 0 only if no exception occurs and the identity comes back null or empty;
            // failures are rethrown with a prefix, so start's catch block retries the insert with
            // an empty merchant id.
            long r = 0;
            try
            {
                ParameterList pl = new ParameterList();
                DataTable dt = new DataTable();
                // SCOPE_IDENTITY in the same batch returns the id of this insert, not one made by
                // another session at the same moment.
                string sql = "insert into Wygl_Charge_BankAccount_VerifyRecord (PrecinctShortName, MerchantId, TransDate, StartTime, VerifyStatus) values (@PrecinctShortName, @MerchantId, @TransDate, GETDATE(), 1); SELECT SCOPE_IDENTITY()";
                pl.addParameter("@PrecinctShortName", System.Data.SqlDbType.VarChar, 50, precinctShortName);
                pl.addParameter("@MerchantId", System.Data.SqlDbType.VarChar, 50, cusid);
                pl.addParameter("@TransDate", System.Data.SqlDbType.VarChar, 50, transDate);
                BelleRia.DataSource.Query(sql, pl, dt);
                r = PublicFuction.CNullToInt64(dt.Rows[0][0]);
            }
            catch (Exception ex)
            {
                throw new Exception("对账记录插入失败：" + ex.Message);
            }
            return r;
        }

        /// <summary>
        /// 验证数据库中是否已经有对应商户和对账日期的银行流水存在
        /// </summary>
        /// <returns></returns>
        private int hasBankAccountImported(string cusid)
        {
            // Returns 1 when at least one stored statement row has this merchant id and the shared
            // date text, else 0; rows whose TransDate is written in another form are not found.
            int r = 0;
            try
            {
                ParameterList pl = new ParameterList();
                DataTable dt = new DataTable();
                string sql = "select 1 from Wygl_Charge_BankAccount where MerchantId = @MerchantId and TransDate = @TransDate";
                pl.addParameter("@MerchantId", System.Data.SqlDbType.VarChar, 50, cusid);
                pl.addParameter("@TransDate", System.Data.SqlDbType.VarChar, 50, transDate);
                BelleRia.DataSource.Query(sql, pl, dt);
                if (dt != null && dt.Rows.Count > 0)
                {
                    r = 1;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return r;
        }

        /// <summary>
        /// 查询银行流水账单下载地址
        /// </summary>
        /// <returns></returns>
        private string getBankAccountDownloadUrl(string cusid, string appid, string key)
        {
            string retUrl = "";
            string respHTML = "";

            // yyyy-MM-dd becomes yyyyMMdd, the form the request's date field carries.
            string date = transDate.Replace("-", "");
            // The local time to the second serves as the random string.
            string randomstr = DateTime.Now.ToString("yyyyMMddHHmmss");
            // The fields are in alphabetical order and include the key only for signing; the
            // signature is the upper-cased 32-character MD5 of this exact string.
            string parms = "appid=" + appid + "&cusid=" + cusid + "&date=" + date + "&key=" + key + "&randomstr=" + randomstr;
            string sign = BelleRia.Util.MD5_32(parms).ToUpper();
            // The key pair is cut out and the signature appended, e.g.
            // appid=A&cusid=C&date=D&key=K&randomstr=R becomes
            // appid=A&cusid=C&date=D&randomstr=R&sign=S.
            parms = parms.Replace("&key=" + key, "") + "&sign=" + sign;

            try
            {
                // The endpoint comes from the AllinpayTrxFileUrl app setting, with a built-in
                // address used when the setting is absent.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(System.Configuration.ConfigurationManager.AppSettings["AllinpayTrxFileUrl"] ?? "https://vsp.allinpay.com/apiweb/trxfile/get");
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                byte[] payload = System.Text.Encoding.UTF8.GetBytes(parms);
                Stream writer = req.GetRequestStream();
                writer.Write(payload, 0, payload.Length);
                writer.Close();

                WebResponse response = req.GetResponse();
                StreamReader sr = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8);
                respHTML = sr.ReadToEnd();
            }
            catch (Exception ex)
            {
                throw new Exception("获取对账单接口请求失败：" + ex.Message);
            }

            try
            {
                var jObj = JObject.Parse(respHTML);
                // If the response has no url token, SelectToken yields null and ToString throws,
                // which lands in the catch below.
                retUrl = jObj.SelectToken("url").ToString();
            }
            catch (Exception)
            {
                // The whole raw response goes into the message, so the service's own error reply
                // ends up in the run's AbnormalMsg.
                throw new Exception("对账单下载地址解析失败：" + respHTML);
            }

            return retUrl;
        }

        /// <summary>
        /// 下载文件
        /// </summary>
        /// <param name="downloadUrl"></param>
        /// <returns></returns>
        private string downloadFile(string downloadUrl)
        {
            // The local file name is the text after the last slash, e.g. a link ending in /abc.zip
            // saves as abc.zip.
            string fileName = downloadUrl.Substring(downloadUrl.LastIndexOf("/") + 1);
            // Files go to a download folder under the application base directory, created on first
            // use.
            string path = System.AppDomain.CurrentDomain.BaseDirectory + "download\\";
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            string filePath = path + fileName;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(downloadUrl);
                WebResponse response = request.GetResponse();
                Stream reader = response.GetResponseStream();
                // FileMode.Create overwrites a file of the same name left by an earlier run.
                Stream writer = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite);
                byte[] buff = new byte[1024];
                // Copies 1 KB chunks until Read returns 0 at end of stream.
                int c = reader.Read(buff, 0, buff.Length);
                while (c > 0)
                {
                    writer.Write(buff, 0, c);
                    c = reader.Read(buff, 0, buff.Length);
                }
                writer.Close();
                reader.Close();
            }
            catch (Exception ex)
            {
                throw new Exception("对账单文件下载失败：" + ex.Message + "，URL：" + downloadUrl);
            }
            return filePath;
        }

        /// <summary>
        /// 解压缩下载的对账文件
        /// </summary>
        /// <param name="fileFullPath"></param>
        /// <returns></returns>
        private string unZipFile(string fileFullPath)
        {
            string returnFilePath = "";
            ZipFile zipFile = null;
            FileStream fs = null;
            Stream s = null;
            try
            {
                // Every entry is extracted into the same folder as the archive.
                zipFile = new ZipFile(fileFullPath);
                string path = fileFullPath.Substring(0, fileFullPath.LastIndexOf("\\") + 1);
                string basePath = Path.GetFullPath(path);
                foreach (ZipEntry zip in zipFile)
                {
                    // GetFullPath resolves .. segments, so an entry such as ../x.csv resolves
                    // outside the folder, fails the prefix check and aborts extraction.
                    string entryPath = Path.GetFullPath(Path.Combine(basePath, zip.Name));
                    if (!entryPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new Exception("压缩包条目路径无效：" + zip.Name);
                    }
                    fs = new FileStream(entryPath, FileMode.Create, FileAccess.ReadWrite); // 创建文件
                    s = zipFile.GetInputStream(zip); // 打开zip的一个进入流
                    byte[] bitArr = new byte[1024 * 10];
                    int size = 0;
                    while ((size = s.Read(bitArr, 0, (1024 * 10))) > 0)
                    {
                        fs.Write(bitArr, 0, size);
                    }
                    // Streams are closed per entry; the finally block closes the last pair if an
                    // exception interrupted the loop.
                    fs.Close();
                    s.Close();
                }
                // The result comes from the archive name, not from the entries written, so the
                // archive must hold a CSV with the same base name, e.g. abc.zip gives abc.csv.
                returnFilePath = fileFullPath.Replace(".zip", ".csv");
            }
            catch (Exception ex)
            {
                throw new Exception("对账单文件解压失败：" + ex.Message + "，路径：" + fileFullPath);
            }
            finally
            {
                if (zipFile != null)
                    zipFile.Close();
                if (fs != null)
                    fs.Close();
                if (s != null)
                    s.Close();
            }
            return returnFilePath;
        }

        /// <summary>
        /// 读取文件
        /// </summary>
        /// <param name="fileFullPath"></param>
        /// <returns></returns>
        private DataTable readFile(string fileFullPath)
        {
            // The first line supplies column names and each later line one row; fields are split
            // on every comma with no quote handling, so a comma inside a value shifts the fields
            // after it.
            DataTable dt = new DataTable();
            FileStream fs = null;
            StreamReader sr = null;
            try
            {
                fs = new FileStream(fileFullPath, FileMode.Open, FileAccess.Read); //文件流
                // Encoding.Default decodes with the system's default code page.
                sr = new StreamReader(fs, Encoding.Default);//流阅读器
                string line = "";
                string[] arrCol = null;
                string[] arrRow = null;
                bool isFirst = true;
                int colCount = 0;//表列数
                while ((line = sr.ReadLine()) != null)//遍历每一行
                {
                    if (isFirst)//增加表头
                    {
                        isFirst = false;
                        arrCol = line.Split(',');
                        colCount = arrCol.Length;
                        for (int i = 0; i < colCount; i++)
                        {
                            // A repeated header name makes Columns.Add throw, which is reported as
                            // a read failure.
                            DataColumn dc = new DataColumn(arrCol[i]);
                            dt.Columns.Add(dc);
                        }
                    }
                    else //增加数据行
                    {
                        arrRow = line.Split(',');
                        DataRow dr = dt.NewRow();
                        // Only the header's column count is copied, so extra fields are dropped; a
                        // line with fewer fields throws an index error and the whole read fails.
                        for (int j = 0; j < colCount; j++)
                        {
                            dr[j] = arrRow[j];
                        }
                        dt.Rows.Add(dr);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("对账单文件读取失败：" + ex.Message);
            }
            finally
            {
                if (sr != null)
                    sr.Close();
                if (fs != null)
                    fs.Close();
            }

            return dt;
        }

        /// <summary>
        /// Each CSV column is read by its header text; a missing header makes the row lookup throw,
        /// which runs the cleanup below.
        /// </summary>
        private void importFile(DataTable dt, string cusid)
        {
            try
            {
                // Rows are inserted one statement at a time with no transaction. If one row fails,
                // the rows before it are deleted again below, so the existence check in start lets
                // the next run import the whole statement.
                foreach (DataRow dr in dt.Rows)
                {
                    DataTable dttemp = new DataTable();
                    ParameterList pl = new ParameterList();
                    string sql = " insert into Wygl_Charge_BankAccount (MerchantId, TransDate, TransTime, TransNo, OrderNo, TransType, TransAmount, MerchantFee, SettlementAmount, TransRemark) values (@MerchantId, @TransDate, @TransTime, @TransNo, @OrderNo, @TransType, @TransAmount, @MerchantFee, @SettlementAmount, @TransRemark)";

                    // Merchant id and date are taken from the file itself, not from cusid and the
                    // shared date.
                    pl.addParameter("@MerchantId", System.Data.SqlDbType.VarChar, 200, PublicFuction.CNullToStr(dr["商户号"]));
                    pl.addParameter("@TransDate", System.Data.SqlDbType.VarChar, 50, PublicFuction.CNullToStr(dr["交易日期"]));
                    pl.addParameter("@TransTime", System.Data.SqlDbType.VarChar, 50, PublicFuction.CNullToStr(dr["交易时间"]));
                    pl.addParameter("@TransNo", System.Data.SqlDbType.VarChar, 200, PublicFuction.CNullToStr(dr["交易单号"]));
                    pl.addParameter("@OrderNo", System.Data.SqlDbType.VarChar, 50, PublicFuction.CNullToStr(dr["订单号"]));
                    pl.addParameter("@TransType", System.Data.SqlDbType.VarChar, 50, PublicFuction.CNullToStr(dr["交易类型"]));
                    // The three amounts are converted to decimal before binding; the rest are
                    // bound as text.
                    pl.addParameter("@TransAmount", System.Data.SqlDbType.Decimal, 10, PublicFuction.CNullToDec(dr["交易金额"]));
                    pl.addParameter("@MerchantFee", System.Data.SqlDbType.Decimal, 10, PublicFuction.CNullToDec(dr["手续费"]));
                    pl.addParameter("@SettlementAmount", System.Data.SqlDbType.Decimal, 10, PublicFuction.CNullToDec(dr["结算金额"]));
                    pl.addParameter("@TransRemark", System.Data.SqlDbType.VarChar, 50, PublicFuction.CNullToStr(dr["商户备注"]));
                    ReturnCode rc = BelleRia.DataSource.Query(sql, pl, dttemp);
                    // A negative code from Query marks a failed insert; throwing it runs the
                    // cleanup below.
                    if (rc.Code < 0)
                    {
                        throw new Exception(rc.Summary);
                    }
                }
            }
            catch (Exception ex)
            {
                ParameterList pl = new ParameterList();
                pl.addParameter("@MerchantId", System.Data.SqlDbType.VarChar, 50, cusid);
                pl.addParameter("@TransDate", System.Data.SqlDbType.VarChar, 50, transDate);
                // The delete matches on cusid and the shared yyyy-MM-dd date, so it removes the
                // inserted rows only when the file's merchant id and date carry those same values;
                // the existence check in start relies on the same match.
                BelleRia.DataSource.Execute("delete from Wygl_Charge_BankAccount where MerchantId = @MerchantId and TransDate = @TransDate", pl);

                throw new Exception("导入到数据库失败：" + ex.Message);
            }

        }

        /// <summary>
        /// Passes precinct, date and the run id to the stored procedure, which does the matching;
        /// the result set it fills is returned to the caller.
        /// </summary>
        private DataSet doVerify(long verifyResultID)
        {
            DataSet ds = new DataSet();
            ParameterList pl = new ParameterList();
            pl.addParameter("@PrecinctShortName", System.Data.SqlDbType.VarChar, 50, precinctShortName);
            pl.addParameter("@TransDate", System.Data.SqlDbType.VarChar, 50, transDate);
            pl.addParameter("@VerifyResultID", System.Data.SqlDbType.BigInt, 10, verifyResultID);
            var result = BelleRia.DataSource.RunProc("Charge_API_VerifyWithBankAccount", pl, ds);
            return ds;
        }

        /// <summary>
        /// Does not use the shared properties; it signs its own fixed parameters, posts them as XML
        /// and returns the download link from a SUCCESS reply.
        /// </summary>
        public string downloadWenZhouBank(DateTime transDate)
        {
            string appId = "YOUR_APP_ID";
            string apiId = "dlbill";
            // A fresh GUID without hyphens serves as the nonce for each request.
            string nonceStr = Guid.NewGuid().ToString("n");
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string date = transDate.ToString("yyyyMMdd");
            string cusid = "YOUR_MERCHANT_ID";
            string netflag = "1";
            string isall = "0";

            // Parameters are joined in alphabetical order of name, and the key is appended only
            // when computing the signature.
            string s = "api_id=" + apiId + "&app_id=" + appId + "&cusid=" + cusid + "&date=" + date + "&isall=" + isall + "&netflag=" + netflag + "&nonce_str=" + nonceStr + "&timestamp=" + timestamp;
            String sign = BelleRia.Util.MD5_32(s + "&key=YOUR_SIGN_KEY").ToUpper();

            string xml = "<xml>";
            xml += "<app_id>" + appId + "</app_id>";
            xml += "<api_id>" + apiId + "</api_id>";
            xml += "<nonce_str>" + nonceStr + "</nonce_str>";
            xml += "<timestamp>" + timestamp + "</timestamp>";
            xml += "<date>" + date + "</date>";
            xml += "<cusid>" + cusid + "</cusid>";
            xml += "<netflag>" + netflag + "</netflag>";
            xml += "<isall>" + isall + "</isall>";
            xml += "<sign>" + sign + "</sign>";
            xml += "</xml>";

            string returnUrl = string.Empty;

            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("https://wzefre.dhcccloud.com.cn/icmp-ums/dhc/api/service.do");
                req.Method = "POST";
                req.ContentType = "application/xml";
                byte[] payload = System.Text.Encoding.UTF8.GetBytes(xml);
                Stream writer = req.GetRequestStream();
                writer.Write(payload, 0, payload.Length);
                writer.Close();

                WebResponse response = req.GetResponse();
                StreamReader sr = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8);
                string respHTML = sr.ReadToEnd();

                XmlDocument doc = new XmlDocument();
                // With no resolver, LoadXml does not fetch external entities or DTDs named in the
                // response.
                doc.XmlResolver = null;
                doc.LoadXml(respHTML);
                // A missing ret_code, url or ret_msg node makes SelectSingleNode return null and
                // InnerText throw, which is wrapped below.
                string ret_code = doc.SelectSingleNode("/xml/ret_code").InnerText;

                if ("SUCCESS".Equals(ret_code))
                {
                    returnUrl = doc.SelectSingleNode("/xml/url").InnerText;
                }
                else
                {
                    string ret_msg = doc.SelectSingleNode("/xml/ret_msg").InnerText;
                    throw new Exception(ret_msg);
                }
            }
            catch (Exception ex)
            {
                // A ret_msg from the service is wrapped here too, so callers see one message
                // prefix for both transport and service failures.
                throw new Exception("对账单下载失败：" + ex.Message);
            }


            return returnUrl;
        }
    }
}
