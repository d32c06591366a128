/*
 * Stages pending electronic-invoice requests in Bill_DzBillInfo, asks an external invoicing server
 * for the issuing result, and then moves each staged row's IsBill status. The two SaveDzBillInfo
 * overloads store a request through a stored procedure and return its new ID, and they share a
 * thread-static flag that limits them to one retry. Each query method reads the server base
 * address from system parameter group 3035200605, key 5, and each builds its own request: a JSON
 * order, a signed XML envelope, or form posts that use a token. The status helpers either go
 * through the default connection or, when DBID is above 1, go to a routed sub-database connection.
 * The private certificate and gzip helpers read key files from a WHinterface folder under the
 * given directory.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;
using BelleRia.Base;
using System.IO;

namespace WyglClass.Charge
{
    public partial class BillTax
    {
        #region 电子发票

        #region 私有方法

        /// <summary>
        /// 进行CA加密
        /// </summary>
        /// <param name="dataval"></param>
        /// <returns></returns>
        private static byte[] CAEnCode1(string dataval, string dir, string taxcode, string pfxPwd)
        {
            // The three file names come from system parameter keys 11, 12 and 13, and the method
            // loads them in a fixed order. The trust store is loaded first, then the pfx (used for
            // both decryption and signing), then the certificate. Each setup call that fails
            // throws an exception with a numbered message, so the number shows which stage
            // stopped.
            string certificateFile = string.Empty;
            string pfxFile = string.Empty;
            string trustStore = string.Empty;
            BelleRia.Ado.SystemParamValue ss = new BelleRia.Ado.SystemParamValue();

            certificateFile = ss.getParamValue("3035200605", "11");
            pfxFile = ss.getParamValue("3035200605", "12");
            trustStore = ss.getParamValue("3035200605", "13");


            SOFAtl_proxy.SOFCtl ctl = new SOFAtl_proxy.SOFCtlClass();

            byte[] f = null;
            // For company ID 224 the files sit in a sub-folder named after taxcode, for example
            // dir + "WHinterface\\" + taxcode + "\\" + trustStore. Every other company reads them
            // straight from the WHinterface folder.
            if(BelleRia.Ado.SystemCompany.Company.CompanyID==224)
            {
                f = szReadFile(dir + "WHinterface\\"+taxcode+"\\" + trustStore);
            }
            else
            {
                f = szReadFile(dir + "WHinterface\\" + trustStore);
            }
            
            if (!ctl.setTrusts(System.Text.Encoding.Default.GetString(f)))
                throw new Exception("TrustFile验证失败01");

            if (BelleRia.Ado.SystemCompany.Company.CompanyID == 224)
            {
                // In the 224 layout the pfx file name is not taken from a parameter: it is always
                // taxcode + ".pfx".
                f = szReadFile(dir + "WHinterface\\" + taxcode + "\\" + taxcode + ".pfx");
            }
            else
            {
                f = szReadFile(dir + "WHinterface\\" + pfxFile);
            }
            
            // The same pfx bytes and password are loaded twice, once as the decryption key and
            // once as the signing key. Both calls must return true before the certificate is
            // checked.
            if (!ctl.setDecryptPfx(f, pfxPwd))
                throw new Exception("PfxFile验证失败02");

            if (!ctl.setSignedPfx(f, pfxPwd))
                throw new Exception("PfxFile验证失败03");

            if (BelleRia.Ado.SystemCompany.Company.CompanyID == 224)
            {
                f = szReadFile(dir + "WHinterface\\" + taxcode + "\\" + certificateFile);
            }
            else
            {
                f = szReadFile(dir + "WHinterface\\" + certificateFile);
            }
            

            // Only a return value of exactly 1 counts as a valid certificate; any other value
            // throws.
            if (ctl.validateCert(System.Text.Encoding.UTF8.GetString(f)) != 1)
                    throw new Exception("CerFile验证失败04");

            byte[] data = System.Text.Encoding.UTF8.GetBytes(dataval);
            string cerStr = System.Text.Encoding.UTF8.GetString(f);
            // The payload is UTF-8 encoded, then signed and enveloped in one call, and the
            // control's object result is cast to a byte array.
            byte[] p = (byte[])ctl.signedAndEnveloped(cerStr, data);
            return p;
        }

        /// <summary>
        /// Reverses CAEnCode1 with the same trust and pfx setup, then unpacks the enveloped bytes
        /// in val. No certificate file is read or validated on this path.
        /// </summary>
        private static byte[] CADeCode1(byte[] val, string dir, string taxcode, string pfxPwd)
        {
            string certificateFile = string.Empty;
            string pfxFile = string.Empty;
            string trustStore = string.Empty;
            BelleRia.Ado.SystemParamValue ss = new BelleRia.Ado.SystemParamValue();
            certificateFile = ss.getParamValue("3035200605", "12");
            trustStore = ss.getParamValue("3035200605", "13");
            SOFAtl_proxy.SOFCtl ctl = new SOFAtl_proxy.SOFCtlClass();

            byte[] f = null;
            if (BelleRia.Ado.SystemCompany.Company.CompanyID == 224)
            {
                f = szReadFile(dir + "WHinterface\\" + taxcode + "\\"+trustStore);
            }
            else
            {
                f = szReadFile(dir + "WHinterface\\" + trustStore);
            }
            
            if (!ctl.setTrusts(System.Text.Encoding.Default.GetString(f)))
                throw new Exception("TrustFile验证失败01");

            if (BelleRia.Ado.SystemCompany.Company.CompanyID == 224)
            {
                f = szReadFile(dir + "WHinterface\\" + taxcode + "\\" + taxcode + ".pfx");
            }
            else
            {
                f = szReadFile(dir + "WHinterface\\" + certificateFile);
            }

            if (!ctl.setDecryptPfx(f,pfxPwd))
                throw new Exception("PfxFile验证失败02");

            if (!ctl.setSignedPfx(f, pfxPwd))
                throw new Exception("PfxFile验证失败03");

            string certOut = null;
            string pfxOut = null;
            string trustOut = null;
            // The certificate, pfx and trust text returned through the ref arguments are not used;
            // only the unpacked content bytes are returned.
            byte[] ss11 = (byte[])ctl.unpack(val, ref certOut, ref pfxOut, ref trustOut);

            return ss11;
        }

        /// <summary>
        /// 读取文件
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        private static byte[] szReadFile(string filename)
        {
            // FileMode.Open makes a missing file throw FileNotFoundException, and FileShare.Read
            // lets other readers keep the file open at the same time.
            FileStream inputFis = new System.IO.FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The buffer is sized to the whole file length, and the file is read with one Read
            // call into that buffer.
            byte[] inputBytes = new System.Byte[inputFis.Length];
            inputFis.Read(inputBytes, 0, inputBytes.Length);
            return inputBytes;
        }

        /// <summary>
        /// 解压字节数组
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        private static byte[] ZipBytes2Bytes(byte[] val)
        {
            // Decompresses a gzip byte array by pulling 4096-byte chunks from GZipInputStream and
            // appending them to a MemoryStream. It stops when Read returns 0. For example, 10,000
            // decompressed bytes could arrive as 4096, 4096 and 1808 bytes, followed by 0.
            MemoryStream inputBytes = new MemoryStream(val);
            ICSharpCode.SharpZipLib.GZip.GZipInputStream z = new ICSharpCode.SharpZipLib.GZip.GZipInputStream(inputBytes);
            MemoryStream outputBytes = new MemoryStream();
            try
            {
                byte[] iBuf = new byte[4096];
                int iSize;
                while (true)
                {
                    iSize = z.Read(iBuf, 0, iBuf.Length);
                    if (iSize > 0)
                    {
                        outputBytes.Write(iBuf, 0, iSize);
                    }
                    else
                    {
                        break;
                    }
                } 
            }
            finally
            {
                z.Close();
                inputBytes.Close();
                outputBytes.Close();
            }
            // MemoryStream.ToArray still returns the written bytes after the stream has been
            // closed, so the result can be read after the finally block has closed all three
            // streams.
            return outputBytes.ToArray();
        }

        #endregion

        #region 暂存待开电子发票 无紧急锁
        /// <summary>
        /// Because the flag is [ThreadStatic], each thread has its own copy. A failure on one
        /// thread does not block another thread's retry. The nested call sees the flag as true and
        /// does not retry again, and the finally blocks reset it to false even when the retry
        /// throws.
        /// </summary>
        [ThreadStatic]
        private static bool saveDzBillRetrying;
        /// <summary>
        /// 电子发票缓存
        /// </summary>
        /// <param name="PrecinctID"></param>
        /// <param name="ChargePaymentID">缴费明细IDs</param>
        /// <param name="ChargePreID">预收账IDs</param>
        /// <param name="SessionID"></param>
        /// <param name="CustomerName">客户姓名</param>
        /// <param name="CustomerTaxCode">客户税号</param>
        /// <param name="CustomerAddressPhone">客户地址电话</param>
        /// <param name="CustomerBankAccount">客户银行账号</param>
        /// <param name="Fpqqlsh">发票请求流水号</param>
        /// <param name="OrderNo">单据编号</param>
        /// <param name="TaxNo">企业税号</param>
        /// <param name="BillIdentity">秘钥</param>
        /// <param name="Remark">单据摘要</param>
        /// <param name="IsBill">是否不成功 0 不成功 1成功 2 作废</param>
        /// <returns>ID</returns>
        public long SaveDzBillInfo(long PrecinctID, string ChargePaymentID, string ChargePreID, string SessionID, string CustomerName, string CustomerTaxCode, string CustomerAddressPhone, string CustomerBankAccount, string Fpqqlsh, string OrderNo, string TaxNo, string BillIdentity, string Remark, int IsBill, int DBID)
        {
            // Returns the ID that the stored procedure puts in the first column of its first
            // result row. It returns 0 when the procedure returns no rows or when both attempts
            // fail.
            long ID = 0;
            try
            {
                BelleRia.Base.ParameterList parameter = new BelleRia.Base.ParameterList();
                parameter.addParameter("@PrecinctID", SqlDbType.BigInt, 0, BelleRia.Base.PublicFuction.CNullToInt64(PrecinctID));
                parameter.addParameter("@ChargePaymentIDs", SqlDbType.VarChar, 0, BelleRia.Base.PublicFuction.CNullToStr(ChargePaymentID));
                parameter.addParameter("@ChargePreIDs", SqlDbType.VarChar, 0, BelleRia.Base.PublicFuction.CNullToStr(ChargePreID));
                parameter.addParameter("@SessionID", SqlDbType.VarChar, 0, BelleRia.Base.PublicFuction.CNullToStr(SessionID));
                parameter.addParameter("@CustomerName", SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(CustomerName));
                parameter.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(CustomerTaxCode));
                parameter.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(CustomerAddressPhone));
                parameter.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(CustomerBankAccount));
                parameter.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(Fpqqlsh));
                parameter.addParameter("@OrderNo", SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(OrderNo));
                parameter.addParameter("@TaxNo", SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(TaxNo));
                parameter.addParameter("@Identity", SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(BillIdentity));
                parameter.addParameter("@Remark", SqlDbType.VarChar, 0, BelleRia.Base.PublicFuction.CNullToStr(Remark));
                parameter.addParameter("@IsBill", SqlDbType.Int, 0, BelleRia.Base.PublicFuction.CNullToInt(IsBill));
                // The saving user is always the current system user, not a parameter of the
                // method.
                parameter.addParameter("@UserID", SqlDbType.BigInt, 0, BelleRia.Ado.SystemUsers.UserID);

                DataTable dt = new DataTable();
                // A DBID above 1 routes the call to a sub-database: the connection string returned
                // for that DBID is decrypted and used for a new connection. A DBID of 0 or 1 uses
                // the default data source.
                if (DBID > 1)
                {
                    string Conn = SubConnStringRouteByDBID(DBID);
                    SqlConnection cnn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(Conn));
                    BelleRia.DataSource.RunProc(cnn, "Wygl_APP_DzBillInfo_Save", parameter, dt);
                }
                else
                {
                    BelleRia.DataSource.RunProc("Wygl_APP_DzBillInfo_Save", parameter, dt);
                }

                if (dt.Rows.Count > 0)
                {
                    ID = BelleRia.Base.PublicFuction.CNullToInt64(dt.Rows[0][0]);
                }
            }
            catch (System.Exception ex)
            {
                dbLog.LogMessage("电子发票保持待开票信息异常:Fpqqlsh=" + Fpqqlsh + "?Message=" + ex.Message);
                // On an exception this calls itself again once with the same arguments; if that
                // attempt also fails, 0 is returned.
                if (!saveDzBillRetrying)
                {
                    saveDzBillRetrying = true;
                    try
                    {
                        ID = SaveDzBillInfo(PrecinctID, ChargePaymentID, ChargePreID, SessionID, CustomerName, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Fpqqlsh, OrderNo, TaxNo, BillIdentity, Remark, IsBill, DBID);
                    }
                    finally
                    {
                        saveDzBillRetrying = false;
                    }
                }
            }
            return ID;
        }

        /// <summary>
        /// 电子发票缓存
        /// </summary>
        /// <param name="PrecinctID"></param>
        /// <param name="ChargePaymentID"></param>
        /// <param name="SessionID"></param>
        /// <param name="CustomerName"></param>
        /// <param name="CustomerTaxCode"></param>
        /// <param name="CustomerAddressPhone"></param>
        /// <param name="CustomerBankAccount"></param>
        /// <param name="Fpqqlsh"></param>
        /// <param name="OrderNo"></param>
        /// <param name="TaxNo"></param>
        /// <param name="BillIdentity"></param>
        /// <param name="Remark"></param>
        /// <param name="Xml1">发票请求报文</param>
        /// <param name="IsBill">是否不成功 0 不成功 1成功 2 作废</param>
        /// <param name="DBID">账套ID</param>
        /// <returns></returns>
        public long SaveDzBillInfo(long PrecinctID, string ChargePaymentID, string ChargePreID, string SessionID, string CustomerName, string CustomerTaxCode, string CustomerAddressPhone, string CustomerBankAccount, string Fpqqlsh, string OrderNo, string TaxNo, string BillIdentity, string Remark, string Xml1,string Xml2,string Xml3, int IsBill, int DBID)
        {
            // Works the same way as the overload above. It also sends the three XML texts as
            // unlimited-length VarChar parameters to the same stored procedure, so both overloads
            // write to the same table through one procedure.
            long ID = 0;
            try
            {
                BelleRia.Base.ParameterList parameter = new BelleRia.Base.ParameterList();
                parameter.addParameter("@PrecinctID", SqlDbType.BigInt, 0, BelleRia.Base.PublicFuction.CNullToInt64(PrecinctID));
                parameter.addParameter("@ChargePaymentIDs", SqlDbType.VarChar, 0, BelleRia.Base.PublicFuction.CNullToStr(ChargePaymentID));
                parameter.addParameter("@ChargePreIDs", SqlDbType.VarChar, 0, BelleRia.Base.PublicFuction.CNullToStr(ChargePreID));
                parameter.addParameter("@SessionID", SqlDbType.VarChar, 0, BelleRia.Base.PublicFuction.CNullToStr(SessionID));
                parameter.addParameter("@CustomerName", SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(CustomerName));
                parameter.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(CustomerTaxCode));
                parameter.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(CustomerAddressPhone));
                parameter.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(CustomerBankAccount));
                parameter.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(Fpqqlsh));
                parameter.addParameter("@OrderNo", SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(OrderNo));
                parameter.addParameter("@TaxNo", SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(TaxNo));
                parameter.addParameter("@Identity", SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(BillIdentity));
                parameter.addParameter("@Remark", SqlDbType.VarChar, 0, BelleRia.Base.PublicFuction.CNullToStr(Remark));
                parameter.addParameter("@Xml1", SqlDbType.VarChar, 0, BelleRia.Base.PublicFuction.CNullToStr(Xml1));
                parameter.addParameter("@Xml2", SqlDbType.VarChar, 0, BelleRia.Base.PublicFuction.CNullToStr(Xml2));
                parameter.addParameter("@Xml3", SqlDbType.VarChar, 0, BelleRia.Base.PublicFuction.CNullToStr(Xml3));
                parameter.addParameter("@IsBill", SqlDbType.Int, 0, BelleRia.Base.PublicFuction.CNullToInt(IsBill));
                parameter.addParameter("@UserID", SqlDbType.BigInt, 0, BelleRia.Ado.SystemUsers.UserID);

                DataTable dt = new DataTable();
                if (DBID > 1)
                {
                    string Conn = SubConnStringRouteByDBID(DBID);
                    SqlConnection cnn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(Conn));
                    BelleRia.DataSource.RunProc(cnn, "Wygl_APP_DzBillInfo_Save", parameter, dt);
                }
                else
                {
                    BelleRia.DataSource.RunProc("Wygl_APP_DzBillInfo_Save", parameter, dt);
                }

                if (dt.Rows.Count > 0)
                {
                    ID = BelleRia.Base.PublicFuction.CNullToInt64(dt.Rows[0][0]);
                }
            }
            catch (System.Exception ex)
            {
                dbLog.LogMessage("电子发票保持待开票信息异常:Fpqqlsh=" + Fpqqlsh + "?Message=" + ex.Message);
                // Same single self-retry as the other overload; each attempt writes another log
                // line, and 0 is returned if the retry also fails.
                if (!saveDzBillRetrying)
                {
                    saveDzBillRetrying = true;
                    try
                    {
                        ID = SaveDzBillInfo(PrecinctID, ChargePaymentID, ChargePreID, SessionID, CustomerName, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Fpqqlsh, OrderNo, TaxNo, BillIdentity, Remark, Xml1, Xml2, Xml3, IsBill, DBID);
                    }
                    finally
                    {
                        saveDzBillRetrying = false;
                    }
                }
            }
            return ID;
        }
        #endregion
        #region 电子发票开票提交接口相关方法

        /// <summary>
        /// 查询开票结果[BW]
        /// </summary>
        /// <returns></returns>
        public QueryElectricKpResult QueryElectricKp(string identity, string fpqqlsh, string FPQQLSH, long DzID)
        {
            // Builds the query URL, packs either the request serial number or the order number
            // into a JSON body, posts it encrypted, and deserializes the reply into
            // QueryElectricKpResult.
            QueryElectricKpResult Model = new QueryElectricKpResult();

            string RequestParam = "";
            string Result = "";

            BelleRia.Ado.SystemParamValue ss = new BelleRia.Ado.SystemParamValue();
            string rutp = ss.getParamValue("3035200605", "5");
            string url = "";
            if (!string.IsNullOrEmpty(rutp))
            {
                // If the configured base already contains "shop", only
                // "/ecOd/queryElectricKp.action" is appended. Otherwise the full
                // "/shop/buyer/allow/ecOd/queryElectricKp.action" path is added. For example, base
                // "x/shop" becomes "x/shop/ecOd/queryElectricKp.action".
                if (rutp.Contains("shop"))
                {
                    url = rutp + "/ecOd/queryElectricKp.action";
                }
                else
                {
                    url = rutp + "/shop/buyer/allow/ecOd/queryElectricKp.action";
                }
            }
            else
            {
                throw new System.Exception("未设置税控电子开票服务器地址,参数[3035200605]");
            }
            if (String.IsNullOrEmpty(identity))
            {
                throw new System.Exception("未设置税控电子开票秘钥");
            }
            // Only an exact empty string selects the order-number query. A null fpqqlsh is not
            // equal to "", so it takes the serial-number branch and is placed in a list holding
            // one null entry.
            if (fpqqlsh != "")
            {
                QueryElectricKp Query = new QueryElectricKp();
                List<string> forders = new List<string>();
                Query.identity = identity;
                forders.Add(fpqqlsh);
                Query.fpqqlsh = forders;
                RequestParam = Newtonsoft.Json.JsonConvert.SerializeObject(Query);

            }
            else
            {
                QueryElectricKp2 Query = new QueryElectricKp2();
                List<string> forders = new List<string>();
                Query.identity = identity;
                forders.Add(FPQQLSH);
                Query.orderno = forders;
                RequestParam = Newtonsoft.Json.JsonConvert.SerializeObject(Query);

            }
            // The JSON is encrypted by DESDZFP.Encrypt and sent as the single urlencoded field
            // "order". If the post or the deserialization throws, none of the request logging
            // below is written.
            Result = BelleRia.Base.DoHttpPost.DoPostUrlencoded("order=" + new com.aisino.DESDZFP().Encrypt(RequestParam), url);
            dbLog.LogMessage("电子发票开票返回:" + Result);
            InsertSystemLog("电子发票开票返回:" + Result);
            Model = Newtonsoft.Json.JsonConvert.DeserializeObject<QueryElectricKpResult>(Result);
            // The identity is replaced with asterisks before the request is logged. Every
            // occurrence of that identity text in the JSON is masked.
            string LogParam = RequestParam.Replace(identity, "******");
            dbLog.LogMessage("电子发票查询请求:" + url + "?order=" + LogParam);
            InsertSystemLog("电子发票查询请求:" + url + "?order=" + LogParam + ",流水号:" + FPQQLSH + ",DzID:" + DzID + ",电子发票请求返回:" + Model.errorMsg + ",发票请求流水号" + fpqqlsh);
            return Model;
        }


        /// <summary>
        /// 查询开票结果[TH]
        /// </summary>
        /// <returns></returns>
        public DZFPResponse QueryElectricKp51(long PrecinctID, string TaxNo, string fpqqlsh, string FPQQLSH, long DzID)
        {
            // Builds an XML query envelope with the interface code DZFPCX. It signs the envelope
            // with HMAC-SHA1 over its Base64 form, posts it, and passes the XML reply to
            // DealResponse51 together with orderRes.
            string resXml = string.Empty;
            string RequestParam = string.Empty;
            DZFPResponse orderRes = new DZFPResponse();
            BelleRia.Ado.SystemParamValue ss = new BelleRia.Ado.SystemParamValue();
            string rutp = ss.getParamValue("3035200605", "5");
            if (string.IsNullOrEmpty(rutp))
            {
                throw new System.Exception("未设置税控电子开票服务器地址,参数[3035200605]");
            }

            string pkey = string.Empty;
            string appId = string.Empty;
            HouseTaxInfo model = new HouseTaxInfo();
            // AppID and AppKey come from the precinct's house tax setting. Either one that is
            // empty falls back to system parameter key 6 or 7.
            model = GetHouseTaxSettingP(PrecinctID);
            appId = model.AppID;
            pkey = model.AppKey;
            if (string.IsNullOrEmpty(appId))
            {
                appId = ss.getParamValue("3035200605", "6");
            }
            if (string.IsNullOrEmpty(pkey))
            {
                pkey = ss.getParamValue("3035200605", "7");
            }

            string FPXX = "";//发票信息
            FPXX += "<FPXX>";
            FPXX += getXmlNode("NSRSBH", TaxNo);
            // The order serial sent to the server is the tax number joined with FPQQLSH. For
            // example, TaxNo "91A" and FPQQLSH "0001" give DDLSH "91A0001".
            FPXX += getXmlNode("DDLSH", TaxNo + FPQQLSH);//流水号：购方税号+参数上的流水号组成一个流水号
            FPXX += "</FPXX>";
            //content
            string resContent = BelleRia.AES.Encrypt(FPXX, appId);//AES

            string RequestXml = "";

            RequestXml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
            RequestXml += "<interface>";
            RequestXml += "<globalInfo>";
            RequestXml += getXmlNode("version", "4.0");//接口版本号（接口版本）电子发票1.0、税控盘2.0传50，税控盘3.0传51，税控盘4.0传4.0，税控盘5.1传5.0，税控盘5.2传5.1
            RequestXml += getXmlNode("interfaceCode", "DZFPCX");//窗口调用的标识代码
            RequestXml += getXmlNode("token", TaxNo);//纳税人识别号（token）
            RequestXml += getXmlNode("requestTime", System.DateTime.Now.ToString("yyyyMMddHHmmss"));//请求时间
            RequestXml += "</globalInfo>";
            RequestXml += "<Data>";
            RequestXml += "<content>";
            RequestXml += resContent;
            RequestXml += "</content>";
            RequestXml += "</Data>";
            RequestXml += "</interface>";

            string headUrl = HMACSHA1Encrypt(ToBase64String(RequestXml), pkey);//Headers中的Authorization

            dbLog.LogMessage("电子发票开票请求:" + rutp + "?RequestParam=" + RequestXml + "&Signature=" + headUrl);
            InsertSystemLog("电子发票开票请求:" + rutp + "?RequestParam=" + RequestXml + "&Signature=" + headUrl);

            dbLog.LogMessage("电子发票开票请求:" + rutp + "?RequestParam=" + ToBase64String(RequestXml) + "&Signature=" + headUrl);
            InsertSystemLog("电子发票开票请求:" + rutp + "?RequestParam=" + ToBase64String(RequestXml) + "&Signature=" + headUrl);

            // The Base64 text is URL-encoded as UTF-8 because Base64 can contain '+', '/' and '='.
            string t = System.Web.HttpUtility.UrlEncode(ToBase64String(RequestXml), Encoding.UTF8);//接口使用post，参数使用URLEncode编码

            System.Collections.Generic.Dictionary<string, string> Dictionary = new System.Collections.Generic.Dictionary<string, string>();
            Dictionary.Add("RequestParam", t);//参数名:RequestParam;   值：参数以及数据的xml经base64编码
            Dictionary.Add("Signature", headUrl);

            resXml = BelleRia.Base.DoHttpPost.DoPostUtf8(Dictionary, rutp);
            dbLog.LogMessage("电子发票开票返回:" + resXml);
            InsertSystemLog("电子发票开票返回:" + resXml);
            System.Xml.XmlDocument xml = new System.Xml.XmlDocument();
            // LoadXml throws XmlException if the reply is not well-formed XML.
            xml.LoadXml(resXml);
            // SelectSingleNode returns null when the root element has no CODE child, and reading
            // InnerText then throws NullReferenceException before DealResponse51 runs.
            string code = xml.DocumentElement.SelectSingleNode("CODE").InnerText;
            DealResponse51(resXml, orderRes);
            return orderRes;
        }

        /// <summary>
        /// Uses token-authenticated form posts. A non-empty Fpqqlsh runs a red-letter lookup and
        /// returns early. Otherwise the method queries the issuing result for FPQQLSH and then
        /// fetches the invoice file URL. If the server address parameter is empty, it returns an
        /// empty response without throwing.
        /// </summary>
        public TCISDZFPResponse QueryElectricKp(string Identity, string TaxNo, string FPQQLSH, string paymentIDs, string preIDs, string Fpqqlsh)
        {
            string resXml = string.Empty;
            TCISDZFPResponse orderRes = new TCISDZFPResponse();
            TCISDZFPResponse uRes = new TCISDZFPResponse();
            TCISDZFPResponse getfpRes = new TCISDZFPResponse();
            BelleRia.Ado.SystemParamValue ss = new BelleRia.Ado.SystemParamValue();
            string rutp = ss.getParamValue("3035200605", "5");
            if (!string.IsNullOrEmpty(rutp))
            {
                HouseTaxInfo model = new HouseTaxInfo();
                // The tax setting is looked up from the prepayment IDs only when paymentIDs is
                // null or empty. Otherwise it comes from the payment IDs.
                if (BelleRia.Base.PublicFuction.CNullToStr(paymentIDs) == "")
                {
                    model = GetHouseTaxSetting2(preIDs);
                }
                else
                {
                    model = GetHouseTaxSetting(paymentIDs);
                }

                ObjectResponse token = GetTCISToken(model);

                string kpurl = rutp + "/advSer/inv/openfp";//开票
                string kpConent = rutp + "/advSer/inv/queryKpResult";//查询发票

                string discon = rutp + "/advSer/inv/queryZfList";//查询发票是否可作废

                string getfp = rutp + "/advSer/inv/getFp";

                if (BelleRia.Base.PublicFuction.CNullToStr(Fpqqlsh) != "")
                {
                    //红冲

                    System.Collections.Generic.Dictionary<string, string> Dictionary1 = new System.Collections.Generic.Dictionary<string, string>();
                    // On this path Identity is sent as the invoice code (fpdm) and Fpqqlsh as the
                    // invoice number (fphm). The results are asked for in pages of 10, starting at
                    // page 0.
                    Dictionary1.Add("fpdm", Identity);
                    Dictionary1.Add("fphm", Fpqqlsh);
                    Dictionary1.Add("status", "1");//自定义
                    Dictionary1.Add("pageNo", "0");
                    Dictionary1.Add("pageSize", "10");
                    Dictionary1.Add("pkey", token.pkey);
                    resXml = BelleRia.Base.DoHttpPost.DoPost(Dictionary1, discon);
                    InsertSystemLog("url:" + discon + ",电子发票[查询红字发票]返回报文:" + resXml);
                    TCISDZFPRResponse resp = Newtonsoft.Json.JsonConvert.DeserializeObject<TCISDZFPRResponse>(resXml);
                    // Only code 1 continues. Any other code returns uRes with nothing set.
                    if (BelleRia.Base.PublicFuction.CNullToInt(resp.code) == 1)
                    {
                        System.Collections.Generic.Dictionary<string, string> Dictionary3 = new System.Collections.Generic.Dictionary<string, string>();
                        // The first listed invoice is used. An empty object list throws
                        // ArgumentOutOfRangeException here.
                        Dictionary3.Add("fpdm", resp.@object[0].fpdm);
                        Dictionary3.Add("fphm", resp.@object[0].fphm);
                        Dictionary3.Add("nsrsbh", TaxNo);
                        Dictionary3.Add("pkey", token.pkey);
                        // gfp carries the same four values as Dictionary3 and is serialized only
                        // so the request can be logged. The form dictionary is what is actually
                        // posted.
                        GetfpRequest gfp = new GetfpRequest();
                        gfp.fpdm = resp.@object[0].fpdm;
                        gfp.fphm = resp.@object[0].fphm;
                        gfp.nsrsbh = TaxNo;
                        gfp.pkey = token.pkey;
                        string gev = Newtonsoft.Json.JsonConvert.SerializeObject(gfp);

                        InsertSystemLog("url:" + getfp + ",电子发票[提取发票电子版式文件]请求报文发票明细:" + gev);

                        resXml = BelleRia.Base.DoHttpPost.DoPost(Dictionary3, getfp);
                        InsertSystemLog("url:" + getfp + ",电子发票[提取发票电子版式文件]返回报文:" + resXml);

                        getfpRes = Newtonsoft.Json.JsonConvert.DeserializeObject<TCISDZFPResponse>(resXml);

                        ObjectResponse end = new ObjectResponse();
                        end.fpdm = resp.@object[0].fpdm;
                        end.fphm = resp.@object[0].fphm;
                        uRes.@object = end;
                        // This result is marked with code "3", and the file URL is added only when
                        // the getFp reply has code "1".
                        uRes.code = "3";

                        if (getfpRes.code == "1")
                        {
                            uRes.url = getfpRes.@object.url;
                        }
                    }
                    return uRes;
                }



                //开票

                System.Collections.Generic.Dictionary<string, string> Dictionary = new System.Collections.Generic.Dictionary<string, string>();

                // The JSON form of Request is only logged; the same three values go into the
                // posted dictionary below.
                queryKpResult Request = new queryKpResult();
                Request.id = FPQQLSH;
                Request.nsrsbh = TaxNo;
                Request.pkey = token.pkey;
                string fv = Newtonsoft.Json.JsonConvert.SerializeObject(Request);
                Dictionary = new System.Collections.Generic.Dictionary<string, string>();

                Dictionary.Add("id", FPQQLSH);
                Dictionary.Add("nsrsbh", TaxNo);
                Dictionary.Add("pkey", token.pkey);

                InsertSystemLog("url:" + kpConent + ",电子发票[查询开票结果]请求报文发票明细:" + fv);

                //2.1查询开票结果
                resXml = BelleRia.Base.DoHttpPost.DoPost(Dictionary, kpConent);
                orderRes = Newtonsoft.Json.JsonConvert.DeserializeObject<TCISDZFPResponse>(resXml);
                InsertSystemLog("url:" + kpConent + ",电子发票[查询开票结果]返回报文:" + resXml);

                //提取发票电子版式文件
                System.Collections.Generic.Dictionary<string, string> Dictionary2 = new System.Collections.Generic.Dictionary<string, string>();
                // The invoice code and number come from the issuing-result reply. If that reply
                // has no object, this line throws NullReferenceException. orderRes is returned
                // whatever code it carries, with url filled only when getFp answers "1".
                Dictionary2.Add("fpdm", orderRes.@object.fpdm);
                Dictionary2.Add("fphm", orderRes.@object.fphm);
                Dictionary2.Add("nsrsbh", TaxNo);
                Dictionary2.Add("pkey", token.pkey);
                GetfpRequest gfp2 = new GetfpRequest();
                gfp2.fpdm = orderRes.@object.fpdm;
                gfp2.fphm = orderRes.@object.fphm;
                gfp2.nsrsbh = TaxNo;
                gfp2.pkey = token.pkey;
                string gev2 = Newtonsoft.Json.JsonConvert.SerializeObject(gfp2);
                InsertSystemLog("url:" + getfp + ",电子发票[提取发票电子版式文件]请求报文发票明细:" + gev2);
                resXml = BelleRia.Base.DoHttpPost.DoPost(Dictionary2, getfp);
                InsertSystemLog("url:" + getfp + ",电子发票[提取发票电子版式文件]返回报文:" + resXml);
                getfpRes = Newtonsoft.Json.JsonConvert.DeserializeObject<TCISDZFPResponse>(resXml);
                if (getfpRes.code == "1")
                {
                    orderRes.url = getfpRes.@object.url;
                }

            }
            return orderRes;

        }

        /// <summary>
        /// 查询电子发票开票信息
        /// </summary>
        /// <returns></returns>
        public System.Data.DataTable QueryElectricKpInfo(long DzID)
        {
            DataTable dt = new DataTable();
            // Returns every column of the single row whose ID matches DzID, or an empty table if
            // there is none.
            string sql = " select * from Bill_DzBillInfo where ID=" + DzID;

            BelleRia.DataSource.Query(sql, null, dt);

            return dt;
        }

        public System.Data.DataTable QueryElectricKpFailInfo(SqlConnection cnn)
        {
            DataTable dt = new DataTable();
            // Selects unissued rows (IsBill=0) created between 10 days and 1 minute ago, oldest
            // first. For example, when run at 12:00, a row created at 11:59:30 is left for a later
            // run. Rows whose Remark contains the marker text are skipped, and so are rows whose
            // Remark is NULL, because NOT LIKE on NULL is not true. NOLOCK reads without waiting
            // on locks.
            string sql = " select * from Bill_DzBillInfo with(nolock) where IsBill=0  and Remark not like '%对应正数发票代码%' and CreateDate>=DATEADD(Day,-10,GETDATE()) and CreateDate<=DATEADD(MINUTE,-1,GETDATE()) order by CreateDate ";

            BelleRia.DataSource.Query(cnn, sql, null, dt);

            return dt;
        }
        public System.Data.DataTable QueryElectricKpFailInfo()
        {
            DataTable dt = new DataTable();
            // Unlike the overload above, this one has no age window, no Remark filter and no
            // ordering.
            string sql = " select * from Bill_DzBillInfo with(nolock) where IsBill=0";

            BelleRia.DataSource.Query(sql, null, dt);

            return dt;
        }
        /// <summary>
        /// 设置开票成功
        /// </summary>
        /// <param name="DzID"></param>
        public void DoCancelFailInfo(long DzID)
        {
            // Sets IsBill to 1 for that ID; a missing ID updates nothing.
            string sql = " update Bill_DzBillInfo set IsBill=1 where ID=" + DzID;
            BelleRia.DataSource.Execute(sql, null);
        }
        public void DoCancelFailInfo(long DzID, SqlConnection cnn)
        {
            string sql = " update Bill_DzBillInfo set IsBill=1 where ID=" + DzID;
            BelleRia.DataSource.Execute(cnn, sql, null);
        }

        /// <summary>
        /// 设置未开票成功
        /// </summary>
        /// <param name="DzID"></param>
        /// <param name="cnn"></param>
        public void DoFailInfo(long DzID, SqlConnection cnn)
        {
            string sql = " update Bill_DzBillInfo set IsBill=0 where ID=" + DzID;
            BelleRia.DataSource.Execute(cnn, sql, null);
        }

        /// <summary>
        /// 设置未开票成功
        /// </summary>
        /// <param name="orderno"></param>
        /// <param name="DBID"></param>
        public void DoFailDzBillInfo(string orderno, int DBID)
        {
            BelleRia.Base.ParameterList parameter = new BelleRia.Base.ParameterList();
            parameter.addParameter("@orderno", SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(orderno));
            // Only rows currently at IsBill=1 are set back to 0, and every such row with the same
            // orderno is changed.
            string sql = " update Bill_DzBillInfo set IsBill=0 where IsBill=1 and orderno=@orderno";
            if (DBID > 1)
            {
                string Conn = SubConnStringRouteByDBID(DBID);
                SqlConnection cnn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(Conn));
                BelleRia.DataSource.Execute(cnn, sql, parameter);
            }
            else
            {
                BelleRia.DataSource.Execute(sql, parameter);
            }
        }

        /// <summary>
        /// 设置未开票成功
        /// </summary>
        /// <param name="DzID"></param>
        /// <param name="DBID"></param>
        public void DoFailDzBillInfo(long DzID, int DBID)
        {
            string sql = " update Bill_DzBillInfo set IsBill=0 where ID=" + DzID;
            if (DBID > 1)
            {
                string Conn = SubConnStringRouteByDBID(DBID);
                SqlConnection cnn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(Conn));
                BelleRia.DataSource.Execute(cnn, sql, null);
            }
            else
            {
                BelleRia.DataSource.Execute(sql, null);
            }
        }
        public void DoCancelFailInfo(long DzID, string xml)
        {
            BelleRia.Base.ParameterList parameter = new BelleRia.Base.ParameterList();
            parameter.addParameter("@Xml", SqlDbType.VarChar, 0, BelleRia.Base.PublicFuction.CNullToStr(xml));
            // Sets IsBill to 1 and stores the given XML in Xml1 in the same update. A null xml is
            // stored through CNullToStr.
            string sql = " update Bill_DzBillInfo set IsBill=1,Xml1=@Xml where ID=" + DzID;
            BelleRia.DataSource.Execute(sql, parameter);
        }
        public void UpdateFpqqlsh(string orderno, string fpqqlsh, SqlConnection cnn)
        {
            BelleRia.Base.ParameterList parameter = new BelleRia.Base.ParameterList();
            parameter.addParameter("@fpqqlsh", SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(fpqqlsh));
            parameter.addParameter("@orderno", SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(orderno));
            // Every row sharing orderno gets the new serial, not only one row.
            string sql = " update Bill_DzBillInfo set fpqqlsh=@fpqqlsh where orderno=@orderno";
            BelleRia.DataSource.Execute(cnn, sql, parameter);
        }
        public void UpdateFpqqlsh(string orderno, string fpqqlsh)
        {
            BelleRia.Base.ParameterList parameter = new BelleRia.Base.ParameterList();
            parameter.addParameter("@fpqqlsh", SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(fpqqlsh));
            parameter.addParameter("@orderno", SqlDbType.VarChar, 1000, BelleRia.Base.PublicFuction.CNullToStr(orderno));
            string sql = " update Bill_DzBillInfo set fpqqlsh=@fpqqlsh where orderno=@orderno";
            BelleRia.DataSource.Execute(sql, parameter);
        }

        /// <summary>
        /// 设置未开票成功，同时删除收款记录关系
        /// </summary>
        /// <param name="DzID"></param>
        /// <param name="DBID"></param>
        /// <param name="remark"></param>
        public void DoFailDzBill(long DzID, int DBID, string remark)
        {
            BelleRia.Base.ParameterList parameter = new BelleRia.Base.ParameterList();
            parameter.addParameter("@remark", SqlDbType.VarChar, 0, BelleRia.Base.PublicFuction.CNullToStr(remark));
            // The batch runs only while the row's Fpqqlsh is still empty. It sets the row's IsBill
            // to 2 with the given remark and sets DzID to 0 on the linked payment and
            // prepayment-detail rows, which frees them for a new staging. A row that already has a
            // serial is left unchanged.
            string sql = " if exists(select 1 from Bill_DzBillInfo with(nolock) where ID=" + DzID + " and Fpqqlsh='' ) ";
            sql += " begin   update Bill_DzBillInfo set IsBill=2,remark=@remark where Fpqqlsh='' and ID=" + DzID;
            sql += "  update Wygl_Charge_ChargePayment set DzID=0 where DzID=" + DzID;
            sql += "  update Wygl_Charge_PrePaymentDetail set DzID=0 where DzID=" + DzID;
            sql += " end ";
            if (DBID > 1)
            {
                string Conn = SubConnStringRouteByDBID(DBID);
                SqlConnection cnn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(Conn));
                BelleRia.DataSource.Execute(cnn, sql, parameter);
            }
            else
            {
                BelleRia.DataSource.Execute(sql, parameter);
            }
        }
        #endregion
        #endregion
    }
}
