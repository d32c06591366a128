/*
 * Reconciles a batch of withholding details against bank results, with one method per bank
 * channel. Each method reads the batch's detail rows, decides each row's outcome, records it
 * through RemittBankBack, RemittBankBack5 or TrustPayFail, and returns a summary string of counts.
 * TrustPayBack2 queries the bank for each successful row over a signed, encrypted HTTP post.
 * TrustPayBack4 has FileCheck list, download and decrypt statement files into per-date folders,
 * which CheckBill then scans; TrustPayBack5 fetches one statement over SFTP through FileCheck5 and
 * scans it with CheckBill5. The date folders on disk are the state shared by the download and
 * check steps, so downloading must run first. SettleRequest pulls a settlement list and marks
 * matching details successful in every configured database, and AuthApply routes an authorization
 * request by its sign type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using BelleRia;
using BelleRia.Base;
using System.Net;
using System.Web;
using BelleRia.Ado;
using System.Xml;
using System.IO;
using System.Text;
using cfbs.api;
using BelleRia.Log;
using BelleRia.Tools;
using Newtonsoft.Json;
using System.Linq;
namespace WyglClass.Charge
{
    public partial class ChargeRemittingBank : BelleRia.PaginationQuery
    {
        #region 代扣增
        /// <summary>
        /// Handles only rows with KStatus 2 or 3; rows with any other status are neither recorded
        /// nor counted. The summary reports successes, failures and unknowns, where unknown means a
        /// failed row whose Remark carries no bracketed code.
        /// </summary>
        public string TrustPayBack2(long ID, int BankType)
        {
            string backStr = "";
            int NotKnow = 0;//状态未知
            int sucessCount = 0;//成功
            int failCount = 0;//失败

            DataTable dt = new DataTable();
            ParameterList paraList = new ParameterList();
            paraList.addParameter("@ID", SqlDbType.BigInt, 0, ID);

            // The inner join keeps only details that have a remitting record linked through
            // KftDetailID, because RemittBankBack needs that record's ID. Ordering by Lstno fixes
            // the order in which rows are processed and logged.
            string strSQL = @"    SELECT a.*,b.ID as RemittingID
  FROM Wygl_Charge_KftRemittingBankDetail a  WITH(nolock) 
  inner join Wygl_Charge_ChargeRemittingBank b  WITH(nolock) on a.ID=b.KftDetailID
  WHERE a.KftID=@ID order by Lstno ";
            DataSource.Query(strSQL, paraList, dt);
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    string Remark = dt.Rows[i]["Remark"].CNullToStr();
                    int KStatus = dt.Rows[i]["KStatus"].CNullToInt();//状态
                    decimal PayMoney = dt.Rows[i]["PayMoney"].CNullToDec();//支付金额
                    Int64 RemittingID = dt.Rows[i]["RemittingID"].CNullToInt64();
                    Int64 KftID = dt.Rows[i]["KftID"].CNullToInt64();
                    Int64 KftDetailID = dt.Rows[i]["ID"].CNullToInt64();//实付ID
                    string ContractNo = dt.Rows[i]["ContractNo"].CNullToStr();
                    if (KStatus == 2)//失败
                    {
                        // A failed row is recorded as failed only when its Remark holds both '['
                        // and ']'. Otherwise it is counted as unknown and its records are left
                        // untouched.
                        if (Remark.Contains("[") && Remark.Contains("]"))
                        {
                            RemittBankBack(KftID, RemittingID, Remark, 2, PayMoney, BankType, 0);//失败
                            failCount++;
                        }
                        else
                        {
                            NotKnow++;//状态未知
                        }
                        continue;
                    }
                    else if (KStatus == 3)//成功
                    {
                        string xml = "";
                        // The request timestamps come from the moment each row's request is built,
                        // so every row gets its own header time.
                        string fildFormatLab = DateTime.Now.ToString("yyyyMMddHHmmss");
                        string txnDt = DateTime.Now.ToString("yyyyMMdd");
                        string txnTm = DateTime.Now.ToString("HHmmss");
                        SystemParamValue SystemParamValue = new SystemParamValue();
                        // The connection settings are read by index from one system parameter
                        // group, and they are read again for every successful row.
                        string Txn_Itt_Ip_Adr = SystemParamValue.getParamValue("30350068", "1");
                        string ebnkSvArId = SystemParamValue.getParamValue("30350068", "2");

                        string entityPubKeyStr = SystemParamValue.getParamValue("30350068", "3");
                        string myselrPrivKeyStr = SystemParamValue.getParamValue("30350068", "4");
                        string SystemTransId = SystemParamValue.getParamValue("30350068", "6");
                        string ebnkSvArIp = SystemParamValue.getParamValue("30350068", "8");
                        string txnStffId = SystemParamValue.getParamValue("30350068", "9");
                        string MultiTenanCyId = SystemParamValue.getParamValue("30350068", "10");
                        string Url = SystemParamValue.getParamValue("30350068", "5");
                        string vchID = Guid.NewGuid().ToString().Replace("-", "").Substring(0, 16);


                        // The request XML is built by string concatenation. Each value sits in a
                        // CDATA section, so characters such as '<' or '&' in a contract number
                        // need no escaping.
                        xml = xml + "<?xml version=" + "\"1.0\"" + " encoding=" + "\"UTF-8\"" + "?><Transaction><Transaction_Header>";
                        xml = xml + "<SYS_TX_CODE><![CDATA[P1CLP1055]]></SYS_TX_CODE>";
                        xml = xml + "<SYS_MSG_LEN><![CDATA[0000000000]]></SYS_MSG_LEN>";
                        xml = xml + "<SYS_REQ_TIME><![CDATA[" + fildFormatLab + "]]></SYS_REQ_TIME>";
                        xml = xml + "<SYS_TX_VRSN><![CDATA[01]]></SYS_TX_VRSN><TXN_DT><![CDATA[" + txnDt + "]]></TXN_DT>";
                        xml = xml + "<TXN_TM><![CDATA[" + txnTm + "]]></TXN_TM>";
                        xml = xml + "<TXN_STFF_ID><![CDATA[" + txnStffId + "]]></TXN_STFF_ID>";
                        xml = xml + "<MULTI_TENANCY_ID><![CDATA[CN000]]></MULTI_TENANCY_ID>";
                        xml = xml + "<LNG_ID><![CDATA[zh-cn]]></LNG_ID>";
                        xml = xml + "<REC_IN_PAGE><![CDATA[100]]></REC_IN_PAGE><PAGE_JUMP><![CDATA[1]]></PAGE_JUMP><STS_TRACE_ID><![CDATA[]]></STS_TRACE_ID>";
                        xml = xml + "<CHNL_CUST_NO><![CDATA[" + ebnkSvArId + "]]></CHNL_CUST_NO>";
                        xml = xml + "<IttParty_Jrnl_No><![CDATA[]]></IttParty_Jrnl_No>";
                        xml = xml + "<Txn_Itt_IP_Adr><![CDATA[" + Txn_Itt_Ip_Adr + "]]></Txn_Itt_IP_Adr></Transaction_Header>";
                        xml = xml + "<Transaction_Body><request>";
                        // The detail ID is sent as the transaction serial and ContractNo as the
                        // voucher ID, which ties the query to this single detail row.
                        xml = xml + "<Txn_SN><![CDATA[" + KftDetailID +"]]></Txn_SN>";//实付ID
                        xml = xml + "<EBnk_SvAr_ID><![CDATA[" + ebnkSvArId + "]]></EBnk_SvAr_ID>";
                        xml = xml + "<EtrUnt_ID><![CDATA[" + ebnkSvArId + "]]></EtrUnt_ID>";
                        xml = xml + "<VchID><![CDATA[" + ContractNo + "]]></VchID>";
                        xml = xml + "<Ret_Rslt_Cd><![CDATA[1]]></Ret_Rslt_Cd>";
                        xml = xml + "<Fmt_File_TpCd><![CDATA[1]]></Fmt_File_TpCd>";
                        xml = xml + "</request> </Transaction_Body></Transaction>";
                        InsertSystemLog("建行代扣查询明细原始报文:" + xml);
                        // The plain XML is encrypted with the bank's public key, while the
                        // signature below is computed over the same plain XML with the local
                        // private key. The bank therefore verifies the text after it decrypts it.
                        string runCodeBinaryStr1 = EncryptData(xml, entityPubKeyStr);
                        InsertSystemLog("建行代扣查询明细加密后报文:" + runCodeBinaryStr1);

                        //产生签名
                        string signature = Md5WithRsa(xml, myselrPrivKeyStr);
                        InsertSystemLog("建行代扣查询明细签名:" + signature);
                        InsertSystemLog("建行代扣查询明细请求URL:" + Url);
                        string returnData = "";
                        //post请求
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url);
                        request.Method = "POST";
                        request.ContentType = "application/x-www-form-urlencoded";
                        // All three form fields are URL-encoded, because the Base64-style
                        // signature and ciphertext can contain '+', '/' and '='.
                        string PostData = string.Format("signature={0}&xml={1}&chanl_cust_no={2}", HttpUtility.UrlEncode(signature), HttpUtility.UrlEncode(runCodeBinaryStr1), HttpUtility.UrlEncode(ebnkSvArId));
                        InsertSystemLog("建行代扣查询明细请求:" + PostData);
                        byte[] parameterBytes = Encoding.UTF8.GetBytes(PostData);
                        request.ContentLength = parameterBytes.Length;
                        using (Stream stream = request.GetRequestStream())
                        {
                            stream.Write(parameterBytes, 0, parameterBytes.Length);
                        }
                        //获取响应消息
                        HttpWebResponse webResponse = (HttpWebResponse)request.GetResponse();
                        if (webResponse.StatusCode != HttpStatusCode.OK)
                        {
                            returnData = string.Format("POST failed. Received HTTP {0}", webResponse.StatusCode);
                            webResponse.Close();
                        }
                        else
                        {
                            Byte[] buffer = new Byte[4096];
                            Stream responseStream = webResponse.GetResponseStream();
                            MemoryStream ms = new MemoryStream();
                            int count = 0;
                            while ((count = responseStream.Read(buffer, 0, 4096)) > 0)
                            {
                                ms.Write(buffer, 0, count);
                            }
                            Byte[] responseBytes = ms.ToArray();

                            // The response body is laid out as a 10-byte ASCII length, then a
                            // signature of that length, then the encrypted payload. For example, a
                            // header of "0000000128" gives a 128-byte signature at offset 10 and a
                            // payload starting at offset 138.
                            byte[] byteSignature = new byte[10];
                            Array.Copy(responseBytes, 0, byteSignature, 0, 10);
                            string getSignature = Encoding.UTF8.GetString(byteSignature);
                            int signatureLength = getSignature.CNullToInt();
                            byte[] byteSignature1 = new byte[signatureLength];
                            Array.Copy(responseBytes, 10, byteSignature1, 0, signatureLength);
                            InsertSystemLog("建行代扣查询明细返回签名:" + Convert.ToBase64String(byteSignature1));
                            responseStream.Close();
                            webResponse.Close();
                            // The payload length is the total length minus the 10-byte header
                            // minus the signature length. For a 1000-byte response with a 128-byte
                            // signature, that is 862 bytes.
                            Byte[] outBytes = new byte[ms.Length - 10 - signatureLength];
                            Array.Copy(responseBytes, (10 + signatureLength), outBytes, 0, ms.Length - 10 - signatureLength);
                            //解密返回数据
                            returnData = DecryptData(outBytes, entityPubKeyStr);
                            InsertSystemLog("建行代扣查询明细解密后报文:" + returnData);
                            // The signature is checked against the decrypted text using the system
                            // transaction ID. A mismatch is recorded as a failure for the row,
                            // with a fixed remark in place of the row's own Remark.
                            if (!CheckSign(returnData, SystemTransId, byteSignature1))
                            {
                                InsertSystemLog("建行代扣查询明细验签失败");
                                RemittBankBack(ID, RemittingID, "建行对账验签失败", 2, PayMoney, BankType, 0);
                                failCount++;
                                continue;
                            }

                            XmlDocument xmlDoc = new XmlDocument();
                            xmlDoc.LoadXml(returnData.Trim());
                            // Scss_Dnum is read as a count of successful items; a value of zero
                            // marks the row as failed with its existing Remark.
                            XmlNode node = xmlDoc.GetElementsByTagName("Scss_Dnum")[0];
                            if (node.InnerText.CNullToInt() == 0)
                            {
                                RemittBankBack(KftID, RemittingID, Remark, 2, PayMoney, BankType, 0);//失败
                                failCount++;
                                continue;
                            }
                        }
                        // A row reaches this point when verification passed and Scss_Dnum was
                        // non-zero, and it is then recorded as successful with status 3.
                        RemittBankBack(KftID, RemittingID, Remark, 3, PayMoney, BankType, 0);//成功
                        sucessCount++;
                    }
                }
            }
            backStr = "回盘完成:成功" + sucessCount + ",失败" + failCount + ",异常" + NotKnow;
            return backStr;
        }

        #endregion

        #region 创世
        /// <summary>
        /// Checks each row's detail ID against downloaded statement files for the batch's creation
        /// day and the next day. A found row is marked as being processed and is not yet final. One
        /// batch-level failure record is written if any row was not found.
        /// </summary>
        public string TrustPayBack4(long ID, int BankType)
        {
            string backStr = "";
            int NotKnow = 0;//状态未知
            int sucessCount = 0;//成功
            int failCount = 0;//失败

            DataTable dt = new DataTable();
            ParameterList paraList = new ParameterList();
            paraList.addParameter("@ID", SqlDbType.BigInt, 0, ID);

            string strSQL = @"    SELECT a.*,b.ID as RemittingID,b.HouseID AS HouseIDCondition
  FROM Wygl_Charge_KftRemittingBankDetail a  WITH(nolock) 
  inner join Wygl_Charge_ChargeRemittingBank b  WITH(nolock) on a.ID=b.KftDetailID
  WHERE a.KftID=@ID order by Lstno ";
            DataSource.Query(strSQL, paraList, dt);
            if (dt.Rows.Count > 0)
            {
                // Stamps the batch with the current user before any statement work, so the stamp
                // is kept even if the download fails afterwards.
                string sql = "update Wygl_Charge_KftRemittingBank set UpdateUserID=" + SystemUsers.UserID + " where ID=" + ID.CNullToStr();
                DataSource.Execute(sql);

                // Both dates come from the first row's CreateTime. For example, a CreateTime of 31
                // Jan gives folders for 0131 and 0201, so a row listed in either day's file is
                // found.
                string toDay = dt.Rows[0]["CreateTime"].CNullToDate().ToString("yyyyMMdd");
                string tomorrow = dt.Rows[0]["CreateTime"].CNullToDate().AddDays(1).ToString("yyyyMMdd");
                // The first row's house picks the organisation number used in the statement file
                // names, so the whole batch is matched against that one organisation's files.
                DataTable houseInfo = GetOrgBankInfoSub(dt.Rows[0]["HouseIDCondition"].ToString());
                try
                {
                    //下载并解密对账单
                    FileCheck(toDay, tomorrow, houseInfo.Rows[0]["OrgNumber"].ToString());
                }
                catch (Exception err)
                {
                    backStr = "回盘失败:对账单下载失败";
                    // A download or decryption error ends the method here, before any row is
                    // updated.
                    addLog(conn, "广银下载对账单失败:" + err.Message, 1);
                    return backStr;
                }

                // These values are overwritten on every iteration, so after the loop they hold the
                // last row's IDs. The single failure record below uses them.
                Int64 KftID = 0;
                KftID = dt.Rows[0]["KftID"].CNullToInt64();
                Int64 RemittingID = dt.Rows[0]["RemittingID"].CNullToInt64();
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    string Remark = dt.Rows[i]["Remark"].CNullToStr();
                    int KStatus = dt.Rows[i]["KStatus"].CNullToInt();//状态
                    decimal PayMoney = dt.Rows[i]["PayMoney"].CNullToDec();//支付金额
                    RemittingID = dt.Rows[i]["RemittingID"].CNullToInt64();
                    KftID = dt.Rows[i]["KftID"].CNullToInt64();
                    // Statuses 0 and 2 are handled exactly like status 3. A row found in either
                    // day's statement gets status 4 through TrustPayFail and is counted in
                    // sucessCount, which the summary labels as being processed.
                    if (KStatus == 2 || KStatus == 0)
                    {
                        if (CheckBill(dt.Rows[i]["ID"].ToString(), toDay) || CheckBill(dt.Rows[i]["ID"].ToString(), tomorrow))
                        {
                            TrustPayFail(dt.Rows[i]["ID"].ToString().CNullToInt64(), "[CT1I1000][正在回盘]", 4);
                            sucessCount++;
                        }
                        else
                        {
                            failCount++;
                        }
                    }
                    else if (KStatus == 3)
                    {
                        if (CheckBill(dt.Rows[i]["ID"].ToString(), toDay) || CheckBill(dt.Rows[i]["ID"].ToString(), tomorrow))
                        {
                            TrustPayFail(dt.Rows[i]["ID"].ToString().CNullToInt64(), "[CT1I1000][正在回盘]", 4);
                            sucessCount++;
                        }
                        else
                        {
                            failCount++;
                        }
                    }
                }
                // Failures produce one record for the whole batch, with amount 0 and the last
                // argument set to 1, rather than one record per row.
                if (failCount > 0)
                {
                    RemittBankBack(KftID, RemittingID, "", 2, 0, BankType, 1);//失败
                }
            }
            // NotKnow is never incremented in this method, so the unknown count here is always 0.
            backStr = "回盘完成:正在回盘" + sucessCount + ",失败" + failCount + ",异常" + NotKnow;
            return backStr;
        }
        #endregion
        #region 光大托收
        /// <summary>
        /// Fetches the batch's statement file by the file name stored on the batch, then checks
        /// each row in status 1 by its ContractNo. A match records success and a miss records
        /// failure.
        /// </summary>
        public string TrustPayBack5(long ID, int BankType)
        {
            string backStr = "";
            int NotKnow = 0;//状态未知
            int sucessCount = 0;//成功
            int failCount = 0;//失败

            DataTable dt = new DataTable();
            ParameterList paraList = new ParameterList();
            paraList.addParameter("@ID", SqlDbType.BigInt, 0, ID);

            // The left join brings in the batch's fileName, which names the statement file to
            // fetch over SFTP.
            string strSQL = @"     SELECT a.*,c.HouseID AS HouseIDCondition,c.fileName
    FROM Wygl_Charge_KftRemittingBankDetail a  WITH(nolock) 
    left join Wygl_Charge_KftRemittingBank c  WITH(nolock) on a.KftID=c.ID
   WHERE a.KftID=@ID order by Lstno ";
            DataSource.Query(strSQL, paraList, dt);
            if (dt.Rows.Count > 0)
            {
                // A status of 5 on the first row stops the whole batch and returns a retry
                // message, before any download.
                int KStatus = dt.Rows[0]["KStatus"].CNullToInt();//状态
                if (KStatus == 5)
                {
                    backStr = "银行未完成代扣，请稍后待银行代扣完成后，再操作回盘!";
                    return backStr;
                }
                string nowDate = "";
                string date = "";
                // Both variables are the creation date in the same format, so the two CheckBill5
                // calls below search the same folder.
                nowDate = dt.Rows[0]["CreateTime"].CNullToDate().ToString("yyyyMMdd");
                date = dt.Rows[0]["CreateTime"].CNullToDate().ToString("yyyyMMdd");

                try
                {
                    //下载对账单
                    if (FileCheck5(dt.Rows[0]["fileName"].ToString(), nowDate) != "")
                    {
                        backStr = "回盘失败:对账单下载失败";
                        addLog(conn, "光大下载对账单失败:" + backStr, 1);
                        return backStr;
                    }
                }
                catch (Exception err)
                {
                    backStr = "回盘失败:对账单下载失败";
                    addLog(conn, "光大下载对账单失败:" + err.Message, 1);
                    return backStr;
                }
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    string Remark = dt.Rows[i]["Remark"].CNullToStr();
                    KStatus = dt.Rows[i]["KStatus"].CNullToInt();//状态
                    decimal PayMoney = dt.Rows[i]["PayMoney"].CNullToDec();//支付金额
                    Int64 KftDetailID = dt.Rows[i]["ID"].CNullToInt64();//实付ID
                    Int64 KftID = dt.Rows[i]["KftID"].CNullToInt64();

                    // Only rows in status 1 are reconciled; rows in any other status are skipped
                    // and not counted.
                    if (KStatus == 1)
                    {
                        if (CheckBill5(dt.Rows[i]["ContractNo"].ToString(), nowDate) || CheckBill5(dt.Rows[i]["ContractNo"].ToString(), date))
                        {
                            // On a match, TrustPayFail is called with status 3 and a success
                            // remark before RemittBankBack5 records the success. Without a match,
                            // only the failure record is written.
                            TrustPayFail(dt.Rows[i]["ID"].ToString().CNullToInt64(), "[扣款成功]", 3);
                            RemittBankBack5(KftID, Remark, 3, PayMoney, BankType, KftDetailID);
                            sucessCount++;
                        }
                        else
                        {
                            RemittBankBack5(KftID, Remark, 2, PayMoney, BankType, KftDetailID);//失败
                            failCount++;
                        }
                    }
                }
            }
            backStr = "回盘完成:成功" + sucessCount + ",失败" + failCount + ",异常" + NotKnow;
            return backStr;
        }
        //从FRECV文件夹下载对账单
        public string FileCheck5(string fileName, string date)
        {
            // Downloads the named statement file over SFTP into the local date folder that
            // CheckBill5 later scans. Errors are reported as a returned string instead of an
            // exception.
            SystemParamValue SystemParamValue = new SystemParamValue();
            //获取银行托收接口地址
            var Ftp_Path = PublicFuction.CNullToStr(SystemParamValue.getParamValue("3035006784", "1"));
            var Ftp_User = PublicFuction.CNullToStr(SystemParamValue.getParamValue("3035006784", "2"));
            var Ftp_Pwd = PublicFuction.CNullToStr(SystemParamValue.getParamValue("3035006784", "3"));
            var Port = PublicFuction.CNullToStr(SystemParamValue.getParamValue("3035006784", "4"));
            var FilePath = PublicFuction.CNullToStr(SystemParamValue.getParamValue("3035006784", "5"));

            // All five settings must be present. If any one is empty, nothing is downloaded and
            // the message names the parameter group.
            if (Ftp_Path == "" || Ftp_User == "" || Ftp_Pwd == "" || Port == "" || FilePath == "")
            {
                return "光大托收接口地址未配置，参数【3035006784】";
            }
            try
            {
                // The local folder is built from the web application root, so HttpContext.Current
                // must be available; this method only works inside a web request.
                string localFile = HttpContext.Current.Server.MapPath("~") + "\\upload\\file\\RemittingBankBack\\" + date + "\\";
                SftpUntil sftpUntil = new SftpUntil(Ftp_Path, Ftp_Pwd, Port, Ftp_User);
                sftpUntil.Get(FilePath, localFile, fileName);
            }
            catch (Exception err)
            {
                // The whole exception text, including the stack, is returned, and the caller
                // treats any non-empty result as a failure.
                return err.ToString();
            }
            return "";
        }
        //校验账单是否有合同
        public bool CheckBill5(string ID, string date)
        {
            // Scans every file in the date folder for a line whose first 16 characters contain the
            // given text. The folder is created when it is missing, so a date with no download
            // simply returns false.
            string filePath = HttpContext.Current.Server.MapPath("~") + "\\upload\\file\\RemittingBankBack\\" + date;
            //如果没有则创建
            if (!Directory.Exists(filePath))
            {
                Directory.CreateDirectory(filePath);
            }
            DirectoryInfo dir = new DirectoryInfo(filePath);
            FileInfo[] files = dir.GetFiles();
            for (int i = 0; i < files.Count(); i++)
            {
                StreamReader sr = new StreamReader(filePath + "\\" + files[i].Name, Encoding.Default); //如果是utf-8的加上后缀Encoding.UTF8 
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    // Matching is by substring: an ID of "1234" matches a line starting with
                    // "0000000000001234". A line shorter than 16 characters makes Substring throw,
                    // which ends the scan with an exception.
                    string a = line.Substring(0, 16);
                    if (a.Contains(ID))
                        return true;
                }
                sr.Close();
            }
            return false;
        }
        #endregion
        #region 广银
        public bool CheckBill(string ID, string date)
        {
            // Reads the decrypted statement folder that FileCheck fills for the given date, and
            // creates it when missing so a date without files returns false.
            string filePath = System.AppDomain.CurrentDomain.BaseDirectory + "GZBankFileDec" + "\\" + date + "\\";
            //如果没有则创建
            if (!Directory.Exists(filePath))
            {
                Directory.CreateDirectory(filePath);
            }
            DirectoryInfo dir = new DirectoryInfo(filePath);
            FileInfo[] files = dir.GetFiles();
            for (int i = 0; i < files.Count(); i++)
            {
                StreamReader sr = new StreamReader(filePath + "\\" + files[i].Name, Encoding.Default); //如果是utf-8的加上后缀Encoding.UTF8 

                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    string a = line.Substring(0, 16);
                    // The first 16 characters are parsed as a number to drop the leading zeros,
                    // and then the first three digits are cut off. For example, "0000000123456789"
                    // becomes 123456789, then "456789", which matches an ID of "456789". A
                    // non-numeric prefix or a number shorter than three digits throws.
                    if (long.Parse(a).ToString().Substring(3) == ID)
                        return true;
                }
                sr.Close();
            }
            return false;
        }
        //文件下载解密
        public void FileCheck(string date, string dateAfter, string orgNumber)
        {
            // The file name prefix is a fixed code followed by the organisation number and the
            // date. Every server file starting with that prefix is fetched, so a day split across
            // several files is fully covered.
            string fileName = "DTLTYP1202100301" + orgNumber + date;
            string fileNameAfter = "DTLTYP1202100301" + orgNumber + dateAfter;

            //今天范围内的长度
            List<string> smallerFiles = GetFileList("*.*").Where(cfa => cfa.ToString().StartsWith(fileName)).ToList();
            //次日的长度
            List<string> smallerFilesAfter = GetFileList("*.*").Where(cfb => cfb.ToString().StartsWith(fileNameAfter)).ToList();
            // If GetFileList returns null after an FTP error, the Where calls above throw. That
            // exception reaches TrustPayBack4's catch as a download failure.
            if (smallerFiles.Count > 0)
            {
                foreach (string _fileName in smallerFiles)
                {
                    fileName = _fileName;
                    // A file that can't be downloaded fails the check, so no payment is judged on a missing statement.
                    string downloaded = DownloadFile(fileName, date);
                    // This comparison depends on DownloadFile returning exactly its success text
                    // for the same file name, so the two strings must be changed together.
                    if (downloaded != string.Format("服务器文件{0}已成功下载", fileName))
                    {
                        throw new Exception(downloaded);
                    }
                }
            }
            if (smallerFilesAfter.Count > 0)
            {
                foreach (string _fileName in smallerFilesAfter)
                {
                    fileName = _fileName;
                    string downloaded = DownloadFile(fileName, dateAfter);
                    if (downloaded != string.Format("服务器文件{0}已成功下载", fileName))
                    {
                        throw new Exception(downloaded);
                    }
                }
            }
            // Decryption works on every file in the day's download folder, including files fetched
            // on earlier runs, so a rerun re-processes them.
            string filePath = System.AppDomain.CurrentDomain.BaseDirectory + "GZBankFile" + "\\" + date + "\\";
            //明文对账单
            string filePath2 = System.AppDomain.CurrentDomain.BaseDirectory + "GZBankFileDec" + "\\" + date + "\\";
            //如果没有则创建
            if (!Directory.Exists(filePath2))
            {
                Directory.CreateDirectory(filePath2);
            }

            DirectoryInfo dir = new DirectoryInfo(filePath);
            FileInfo[] files = dir.GetFiles();
            //解密FILE
            SystemParamValue SystemParamValue = new SystemParamValue();
            string signKeyfour = SystemParamValue.getParamValue("30350067", "5");
            //对账单密钥
            CFBSMsgUtil.KEY = @signKeyfour;
            // KEY and DEBUG are static settings of CFBSMsgUtil shared by every caller. They must
            // be set before the first fileDec call.
            CFBSMsgUtil.DEBUG = false;
            for (int i = 0; i < files.Count(); i++)
            {
                //fileDec文件夹对账单下载解密
                string getDec = CFBSMsgUtil.fileDec(filePath + "", files[i].Name);
                // fileDec returns the name of the decrypted file it writes into the download
                // folder. That file is moved to the plain-text folder, or deleted when a file of
                // that name is already there, so the first decrypted copy is kept.
                if (!string.IsNullOrEmpty(getDec) && !File.Exists(filePath2 + "\\" + getDec))
                {
                    File.Move((filePath + "\\") + getDec, (filePath2 + "\\") + getDec);
                }
                else if (!string.IsNullOrEmpty(getDec) && File.Exists(filePath2 + "\\" + getDec))
                {
                    File.Delete((filePath + "\\") + getDec);
                }
            }
            //次日
            string filePathAfter = System.AppDomain.CurrentDomain.BaseDirectory + "GZBankFile" + "\\" + dateAfter + "\\";
            //明文对账单
            string filePathAfter2 = System.AppDomain.CurrentDomain.BaseDirectory + "GZBankFileDec" + "\\" + dateAfter + "\\";
            //如果没有则创建
            if (!Directory.Exists(filePathAfter))
            {
                // Both next-day folders are created before GetFiles, so a day for which nothing
                // was downloaded yields an empty list instead of an error.
                Directory.CreateDirectory(filePathAfter);
            }
            if (!Directory.Exists(filePathAfter2))
            {
                Directory.CreateDirectory(filePathAfter2);
            }

            DirectoryInfo dirAfter = new DirectoryInfo(filePathAfter);
            FileInfo[] filesAfter = dirAfter.GetFiles();
            for (int i = 0; i < filesAfter.Count(); i++)
            {
                //fileDec文件夹对账单下载解密
                string getDec = CFBSMsgUtil.fileDec(filePathAfter + "", filesAfter[i].Name);
                if (!string.IsNullOrEmpty(getDec) && !File.Exists(filePathAfter2 + "\\" + getDec))
                {
                    File.Move((filePathAfter + "\\") + getDec, (filePathAfter2 + "\\") + getDec);
                }
                else if (!string.IsNullOrEmpty(getDec) && File.Exists(filePathAfter2 + "\\" + getDec))
                {
                    File.Delete((filePathAfter + "\\") + getDec);
                }
            }
        }
        //文件下载
        public string DownloadFile(string fileName, string date)
        {
            try
            {
                // Downloads one statement file over FTP into the day's folder and returns a
                // success or failure sentence. FileCheck compares that sentence word for word.
                DateTime now = DateTime.Now;
                string today = date;
                //如果没有则创建
                string filePath = System.AppDomain.CurrentDomain.BaseDirectory + "GZBankFile" + "\\" + today + "\\";
                if (!Directory.Exists(filePath))
                {
                    Directory.CreateDirectory(filePath);
                }
                string filePathOne = filePath + fileName;
                SystemParamValue SystemParamValue = new SystemParamValue();
                // A file already present locally is not fetched again, yet it is still reported as
                // downloaded, so reruns reuse earlier downloads.
                if (!File.Exists(filePathOne))
                {
                    //ftp
                    string ftpServerIP = string.IsNullOrEmpty(SystemParamValue.getParamValue("30350067", "8")) ? "ftp://203.0.113.10//yajl/frecv/" : SystemParamValue.getParamValue("30350067", "8");
                    string targetFilePath = ftpServerIP + fileName;
                    FtpWebRequest SDebugingfilef = (FtpWebRequest)FtpWebRequest.Create(new Uri(targetFilePath));
                    SDebugingfilef.UseBinary = true;
                    string ftpUserNamef = string.IsNullOrEmpty(SystemParamValue.getParamValue("30350067", "9")) ? "FTP_USER_PLACEHOLDER" : SystemParamValue.getParamValue("30350067", "9");
                    string ftpUserPasswordf = string.IsNullOrEmpty(SystemParamValue.getParamValue("30350067", "10")) ? "FTP_PASSWORD_PLACEHOLDER" : SystemParamValue.getParamValue("30350067", "10");
                    SDebugingfilef.Credentials = new NetworkCredential(ftpUserNamef, ftpUserPasswordf);
                    FtpWebResponse target_res = (FtpWebResponse)SDebugingfilef.GetResponse();
                    Stream target_st = target_res.GetResponseStream();
                    long target_fileLength = target_res.ContentLength;
                    int BufferSize = 2048;
                    int target_readCount;
                    byte[] target_res_buffFile = new byte[BufferSize];
                    // The file is copied in 2048-byte chunks until a read returns 0.
                    target_readCount = target_st.Read(target_res_buffFile, 0, BufferSize);
                    FileStream target_wFILE = new FileStream(filePathOne, FileMode.Create);
                    while (target_readCount > 0)
                    {
                        target_wFILE.Write(target_res_buffFile, 0, target_readCount);
                        target_readCount = target_st.Read(target_res_buffFile, 0, BufferSize);
                    }
                    target_st.Close();
                    target_wFILE.Close();
                    target_res.Close();
                }
                return string.Format("服务器文件{0}已成功下载", fileName);
            }
            catch (Exception ex)
            {
                // Errors are logged and turned into a failure sentence rather than thrown, and
                // FileCheck then raises that sentence as an exception.
                addLog(conn, "FTP获取对账单:" + ex.Message, 1);
                return string.Format("因{0},无法下载", ex.Message);
            }
        }
        //获取文件夹下的文件列表
        public string[] GetFileList(string mask)
        {
            // Lists file names in the FTP statement folder with NLST and returns them as an array.
            // It returns null on any error.
            SystemParamValue SystemParamValue = new SystemParamValue();
            StringBuilder listStr = new StringBuilder();
            try
            {
                //ftp
                string ftpServerIP = string.IsNullOrEmpty(SystemParamValue.getParamValue("30350067", "8")) ? "ftp://203.0.113.10//yajl/frecv/" : SystemParamValue.getParamValue("30350067", "8");
                FtpWebRequest request = (FtpWebRequest)FtpWebRequest.Create(new Uri(ftpServerIP));
                request.UseBinary = true;
                string ftpUserName = string.IsNullOrEmpty(SystemParamValue.getParamValue("30350067", "9")) ? "FTP_USER_PLACEHOLDER" : SystemParamValue.getParamValue("30350067", "9");
                string ftpUserPassword = string.IsNullOrEmpty(SystemParamValue.getParamValue("30350067", "10")) ? "FTP_PASSWORD_PLACEHOLDER" : SystemParamValue.getParamValue("30350067", "10");
                request.Credentials = new NetworkCredential(ftpUserName, ftpUserPassword);
                request.Method = "NLST";
                request.UsePassive = true;
                WebResponse response = request.GetResponse();
                StreamReader stream = new StreamReader(response.GetResponseStream(), Encoding.Default);
                string line = stream.ReadLine();
                while (line != null)
                {
                    // A blank mask or "*.*" keeps every name. Any other mask is cut at its first
                    // '*' and used as a prefix, so "ABC*" keeps names that begin with "ABC".
                    if (mask.Trim() != string.Empty && mask.Trim() != "*.*")
                    {
                        string mask_ = mask.Substring(0, mask.IndexOf("*"));
                        if (line.Substring(0, mask_.Length) == mask_)
                        {
                            listStr.Append(line);
                            listStr.Append("\n");
                        }
                    }
                    else
                    {
                        listStr.Append(line);
                        listStr.Append("\n");
                    }
                    line = stream.ReadLine();
                }
                // This removes the trailing newline before splitting. An empty listing has no
                // newline, so LastIndexOf gives -1, Remove throws, and the catch returns null.
                listStr.Remove(listStr.ToString().LastIndexOf('\n'), 1);
                stream.Close();
                response.Close();
                return listStr.ToString().Split('\n');
            }
            catch (Exception ex)
            {
                addLog(conn, "FTP获取对账单列表:" + ex.Message, 1);
                // A null result tells callers that the listing failed; FileCheck does not check
                // for it before filtering.
                string[] downloadFiles;
                downloadFiles = null;
                return downloadFiles;
            }
        }
        #endregion
        #region 农行接口
        public string SettleRequest(string SettleDate)
        {
            // Returns an empty string when the settlement query succeeds, the bank's error message
            // and code when it does not, or an exception message.
            string backStr = "";
            try
            {
                com.abc.trustpay.client.ebus.SettleRequest SettleRequest = new com.abc.trustpay.client.ebus.SettleRequest();
                // The settlement date is sent in yyyy/MM/dd form; for example, "2024-03-05"
                // becomes "2024/03/05".
                SettleRequest.dicRequest["SettleDate"] = PublicFuction.CNullToDate(SettleDate).ToString("yyyy/MM/dd");
                //压缩结构形式 0-返回明细结构的Base64加压缩结果，1-返回列表结果，其他同0
                SettleRequest.dicRequest["ZIP"] = "0";
                string jsonStr = JsonConvert.SerializeObject(SettleRequest);
                dbLog.LogMessage("农行托收对账单查询:" + jsonStr);
                InsertSystemLog("农行托收对账单查询:" + jsonStr);
                com.abc.trustpay.client.JSON json = SettleRequest.postJSONRequest();
                StringBuilder sb = new StringBuilder("");
                String ReturnCode = json.GetKeyValue("ReturnCode");
                String ErrorMessage = json.GetKeyValue("ErrorMessage");
                // Only return code "0000" leads to processing the detail records; any other code
                // is returned as text.
                if (ReturnCode.Equals("0000"))
                {
                    string DetailRecords = json.GetKeyValue("DetailRecords");
                    dbLog.LogMessage("农行托收对账单返回:" + DetailRecords);
                    InsertSystemLog("农行托收对账单返回:" + DetailRecords);

                    // Records are separated by "^^", which is replaced with '#' so that a
                    // single-character split can be used. Element 0 is skipped by UpdateSettle, so
                    // at least two elements are needed before any update happens.
                    DetailRecords = DetailRecords.Replace("^^", "#");
                    //取所有支付库
                    DBAccessPageUrl da = new DBAccessPageUrl();
                    // The same records are applied to every configured database, each through its
                    // own decrypted connection string.
                    BelleRia.Base.DBAccess[] dbAccess = da.GetDBAccessAll();
                    string[] Records = DetailRecords.Split('#');
                    if (Records.Length > 1)
                    {
                        foreach (BelleRia.Base.DBAccess itemAccess in dbAccess)
                        {
                            string connStr = BelleRia.Base.PublicFuction.Decrypt(itemAccess.ConnStr);
                            SqlConnection cnn = new SqlConnection(connStr);
                            UpdateSettle(Records, cnn);
                        }
                    }
                }
                else
                {
                    backStr = ErrorMessage + "[" + ReturnCode + "]";
                }
            }
            catch (Exception err)
            {
                backStr = err.Message;
            }
            return backStr;
        }
        public void UpdateSettle(string[] Records,SqlConnection cnn)
        {
            // Starts at index 1 because element 0 of the split records is not a detail record.
            for (int i = 1; i < Records.Length; i++)
            {
                try
                {
                    string[] item = Records[i].Split('|');
                    // The third '|'-separated field is taken as the contract number. Every detail
                    // row with that ContractNo is set to status 3 with the current user and time.
                    string merchantID = item[2];
                    string sqlcmd = @"  update Wygl_Charge_KftRemittingBankDetail  set KStatus=3, UpdateTime=Getdate(),UpdateUserID="+SystemUsers.UserID+
                        " where ContractNo=@ContractNo";
                    ParameterList paraList = new ParameterList();
                    paraList.addParameter("@ContractNo", SqlDbType.NVarChar, 100, merchantID);
                    DataSource.Execute(cnn, sqlcmd, paraList);
                }
                catch (Exception err)
                {

                }
            }
        }
        public void UpdateSettle(string ID)
        {
            // The new Remark wraps the row's Lstno in brackets; for example, Lstno 17 gives "[17]"
            // followed by fixed text and "[0000]". Because both brackets are present,
            // TrustPayBack2's bracket test accepts it.
            string sqlcmd = "  update Wygl_Charge_KftRemittingBankDetail  set Remark='[' + CAST(Lstno AS VARCHAR(20)) + ']交易成功[0000]' where ID =@ID";
            ParameterList paraList = new ParameterList();
            paraList.addParameter("@ID", SqlDbType.NVarChar, 50, ID);
            DataSource.Execute(sqlcmd, paraList);
        }
        #endregion
        public AuthApplyEntityRet AuthApply(string entityString)
        {
            AuthApplyEntityRet EntityRet = new AuthApplyEntityRet();
            // The JSON is deserialized here only to read SignType. Each handler receives the
            // original string and parses it again.
            AuthApplyEntity entity = JsonConvert.DeserializeObject<AuthApplyEntity>(entityString);
            //保存授权请求
            if (entity.SignType == "1")
            {
                //农行授权
                EntityRet = AuthApplyABC(entityString);
            }
            else if (entity.SignType == "2")
            {
                //建行授权
                EntityRet = AuthApplyCCB(entityString);
            }
            else if (entity.SignType == "3")
            {
                //工行授权
                EntityRet = AuthApplyICBC(entityString);
            }
            else if (entity.SignType == "4")
            {
                //广银联授权申请
                EntityRet = AuthApplyGZBC(entityString);
            }
            // A SignType other than "1" to "4" returns a new, empty result object without saving
            // anything.
            return EntityRet;
        }
    }
}
