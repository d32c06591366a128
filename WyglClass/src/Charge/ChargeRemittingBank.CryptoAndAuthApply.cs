/*
 * Builds, encrypts, signs and posts bank sign-in and card-agreement requests, and records
 * successful agreements through InsertSignData. EncryptData/DecryptData apply TripleDES with a
 * Base64 key, and Md5WithRsa/CheckSign sign and verify with RSA keys converted from Base64 key
 * encodings into .NET XML form. LoginCCB must succeed before AuthApplyCCB sends its request; a
 * stored flag lets later calls skip the sign-in exchange. AuthApplyABC and AuthApplyICBC hand the
 * same deserialized request to SDK client objects instead of building XML. The remaining helpers
 * resolve a house's database and read or set the IsLogin state in Wygl_Charge_NCInterface.
 */
using System;
using System.Text;
using BelleRia.Base;
using BelleRia;
using System.Data.SqlClient;
using System.Data;
using System.Data.SqlTypes;
using System.IO;
using BelleRia.Log;
using BelleRia.Ado;
using System.Net;
using System.Net.Http;
using ikvm.extensions;

using System.Net.Http.Headers;
using System.Web;
using System.Xml;
using Newtonsoft.Json;
using System.Data.Common;

using System.Linq;
using BelleRia.Ado;
using System.Security.Cryptography;

using System.Net;




using System.Runtime.InteropServices;

using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using System.Text;

using System.Runtime.CompilerServices;

using Org.BouncyCastle.Crypto;
using BelleRia.Ado;
using System.Linq.Expressions;

using sdk_cop;
using com.abc.trustpay.client;
using com.abc.trustpay.client.ebus;

namespace WyglClass.Charge
{
    public partial class ChargeRemittingBank : PaginationQuery
    {
        #region 加密解密和验签方法

        /// <summary>
        /// Encrypts the UTF-8 bytes of plainText with TripleDES in ECB mode and default padding,
        /// and returns the ciphertext as Base64; DecryptData is its inverse when given the decoded
        /// bytes.
        /// </summary>
        public static string EncryptData(string plainText, string key)
        {
            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
            tdes.Mode = CipherMode.ECB;
            byte[] input = Encoding.UTF8.GetBytes(plainText);
            // The key arrives as Base64 and must decode to a length TripleDES accepts, such as 16
            // or 24 bytes, or creating the encryptor throws.
            byte[] keyBytes = Convert.FromBase64String(key);
            MemoryStream stream = new MemoryStream();

            // The key bytes are also passed as the IV argument; ECB mode does not use an IV.
            CryptoStream cstream = new
            CryptoStream(stream, tdes.CreateEncryptor(keyBytes, keyBytes), CryptoStreamMode.Write);
            cstream.Write(input, 0, input.Length);
            // Close flushes the final padded block into the memory stream, so the stream must be
            // closed before ToArray or the last block would be missing.
            cstream.Close();
            return Convert.ToBase64String(stream.ToArray());
        }

        /// <summary>
        /// Takes raw ciphertext bytes rather than Base64, because the callers cut them straight out
        /// of the binary response frame.
        /// </summary>
        public static string DecryptData(byte[] b_input, string key)
        {

            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
            tdes.Mode = CipherMode.ECB;
            byte[] keyBytes = Convert.FromBase64String(key);
            MemoryStream stream = new MemoryStream();
            CryptoStream cstream = new CryptoStream(stream, tdes.CreateDecryptor(keyBytes, keyBytes), CryptoStreamMode.Write);

            cstream.Write(b_input, 0, b_input.Length);
            // FlushFinalBlock processes the last block and strips the padding; ciphertext that is
            // not a whole number of blocks, or that has bad padding, throws here.
            cstream.FlushFinalBlock();

            return Encoding.UTF8.GetString(stream.ToArray());
        }

        /// <summary>
        /// Signs the UTF-8 bytes of str with RSA over an MD5 hash and returns the signature as
        /// Base64; privateKey is a Base64 key that RSAPrivateKeyJava2DotNet turns into XML first.
        /// </summary>
        public static string Md5WithRsa(string str, string privateKey)
        {
            RSACryptoServiceProvider crypt = new RSACryptoServiceProvider();
            crypt.FromXmlString(RSAPrivateKeyJava2DotNet(privateKey));
            byte[] signData = crypt.SignData(Encoding.UTF8.GetBytes(str), "MD5");

            return Convert.ToBase64String(signData.ToArray());
        }

        /// <summary>
        /// Checks that sign is an RSA/MD5 signature of the UTF-8 bytes of str under the Base64
        /// public key; a wrong key or altered text returns false, not an exception.
        /// </summary>
        public static bool CheckSign(string str, string pubKey, byte[] sign)
        {
            RSACryptoServiceProvider crypt = new RSACryptoServiceProvider();
            crypt.FromXmlString(RSAPublicKeyJava2DotNet(pubKey));
            byte[] signData = Encoding.UTF8.GetBytes(str);

            return crypt.VerifyData(signData, "MD5", sign);
        }

        /// <summary>
        /// Decodes a Base64 private key with BouncyCastle and rewrites its CRT components as the
        /// RSAKeyValue XML that RSACryptoServiceProvider.FromXmlString reads; the cast throws if
        /// the key is not an RSA key with CRT parameters.
        /// </summary>
        public static string RSAPrivateKeyJava2DotNet(string privateKey)
        {
            RsaPrivateCrtKeyParameters privateKeyParam = (RsaPrivateCrtKeyParameters)PrivateKeyFactory.CreateKey(Convert.FromBase64String(privateKey));

            // The XML Exponent is the public exponent and D is the private exponent; each value is
            // written as unsigned big-endian bytes in Base64, as the .NET XML format expects.
            return string.Format("<RSAKeyValue><Modulus>{0}</Modulus><Exponent>{1}</Exponent><P>{2}</P><Q>{3}</Q><DP>{4}</DP><DQ>{5}</DQ><InverseQ>{6}</InverseQ><D>{7}</D></RSAKeyValue>",
                Convert.ToBase64String(privateKeyParam.Modulus.ToByteArrayUnsigned()),
                Convert.ToBase64String(privateKeyParam.PublicExponent.ToByteArrayUnsigned()),
                Convert.ToBase64String(privateKeyParam.P.ToByteArrayUnsigned()),
                Convert.ToBase64String(privateKeyParam.Q.ToByteArrayUnsigned()),
                Convert.ToBase64String(privateKeyParam.DP.ToByteArrayUnsigned()),
                Convert.ToBase64String(privateKeyParam.DQ.ToByteArrayUnsigned()),
                Convert.ToBase64String(privateKeyParam.QInv.ToByteArrayUnsigned()),
                Convert.ToBase64String(privateKeyParam.Exponent.ToByteArrayUnsigned()));
        }

        /// <summary>
        /// Decodes a Base64 public key with BouncyCastle and returns only Modulus and Exponent as
        /// RSAKeyValue XML for verification.
        /// </summary>
        public static string RSAPublicKeyJava2DotNet(string publicKey)
        {
            RsaKeyParameters publicKeyParam = (RsaKeyParameters)PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKey));
            return string.Format("<RSAKeyValue><Modulus>{0}</Modulus><Exponent>{1}</Exponent></RSAKeyValue>",
                 Convert.ToBase64String(publicKeyParam.Modulus.ToByteArrayUnsigned()),
                 Convert.ToBase64String(publicKeyParam.Exponent.ToByteArrayUnsigned()));
        }
        #endregion

        #region 建行签到，签约
        /// <summary>
        /// Returns true at once when the stored sign-in flag is already "1"; otherwise sends the
        /// sign-in message and sets that flag only when the reply decrypts, verifies and reports
        /// COMPLETE. Every exception is logged and becomes false.
        /// </summary>
        public bool LoginCCB()
        {
            try
            {
                SystemParamValue sys = new SystemParamValue();

                // Parameter "7" of this group is the sign-in flag: the update at the end sets it
                // to "1" and nothing in this method clears it, so after one success every later
                // call skips the network exchange.
                string isLogined = sys.getParamValue("30350068", "7");
                if (isLogined == "1")
                {
                    return true;
                }

                string netuser = sys.getParamValue("30350068", "1");
                string chanlCustNo = sys.getParamValue("30350068", "2");
                string key = sys.getParamValue("30350068", "3");
                string privateKey = sys.getParamValue("30350068", "4");
                string loginUrl = sys.getParamValue("30350068", "5");
                string pubKey = sys.getParamValue("30350068", "6");

                // Three separate DateTime.Now reads can straddle a second or midnight, so
                // SYS_REQ_TIME, TXN_DT and TXN_TM may disagree slightly.
                string SysReqTime = DateTime.Now.ToString("yyyyMMddHHmmss");
                string TxnDt = DateTime.Now.ToString("yyyyMMdd");
                string TxnTm = DateTime.Now.ToString("HHmmss");
                string TxnStffID = sys.getParamValue("30350068", "9");

                string xmlStr = "";
                // The header values are inserted into CDATA sections, so characters such as < or &
                // in them need no escaping; the body is an empty Transaction_Body element.
                xmlStr = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
                xmlStr += "<Transaction><Transaction_Header>";
                xmlStr += "<SYS_TX_CODE><![CDATA[P1OPME001]]></SYS_TX_CODE>";
                xmlStr += "<SYS_MSG_LEN><![CDATA[0000000000]]></SYS_MSG_LEN>";
                xmlStr += "<SYS_REQ_TIME><![CDATA[" + SysReqTime + "]]></SYS_REQ_TIME>";
                xmlStr += "<SYS_TX_VRSN><![CDATA[01]]></SYS_TX_VRSN>";
                xmlStr += "<TXN_DT><![CDATA[" + TxnDt + "]]></TXN_DT>";
                xmlStr += "<TXN_TM><![CDATA[" + TxnTm + "]]></TXN_TM>";
                xmlStr += "<TXN_STFF_ID><![CDATA[" + TxnStffID + "]]></TXN_STFF_ID>";
                xmlStr += "<MULTI_TENANCY_ID><![CDATA[CN000]]></MULTI_TENANCY_ID>";
                xmlStr += "<LNG_ID><![CDATA[zh-cn]]></LNG_ID>";
                xmlStr += "<REC_IN_PAGE><![CDATA[]]></REC_IN_PAGE>";
                xmlStr += "<PAGE_JUMP><![CDATA[]]></PAGE_JUMP>";
                xmlStr += "<STS_TRACE_ID><![CDATA[]]></STS_TRACE_ID>";
                xmlStr += "<CHNL_CUST_NO><![CDATA[" + chanlCustNo + "]]></CHNL_CUST_NO>";
                xmlStr += "<IttParty_Jrnl_No><![CDATA[]]></IttParty_Jrnl_No>";
                xmlStr += "<Txn_Itt_IP_Adr><![CDATA[" + netuser + "]]></Txn_Itt_IP_Adr>";
                xmlStr += "</Transaction_Header><Transaction_Body/></Transaction>";

                addLog(conn, "建行签到原始报文:" + xmlStr, 1);


                // The same plaintext XML is both encrypted and signed, and the signature covers
                // the plaintext, not the ciphertext.
                string encryptDataStr = EncryptData(xmlStr, key);

                addLog(conn, "建行签到加密后报文:" + encryptDataStr, 1);

                string signature = Md5WithRsa(xmlStr, privateKey);
                addLog(conn, "建行签到签名:" + signature, 1);
                string requestStr = "";

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(loginUrl);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                // Each field is URL-encoded because Base64 output can contain + / and =, which
                // would otherwise be altered in a form body.
                string content = string.Format("signature={0}&xml={1}&chanl_cust_no={2}", HttpUtility.UrlEncode(signature), HttpUtility.UrlEncode(encryptDataStr), HttpUtility.UrlEncode(chanlCustNo));
                addLog(conn, "建行签到请求:" + content, 1);
                byte[] data = Encoding.UTF8.GetBytes(content);
                request.ContentLength = data.Length;

                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                // HttpWebRequest.GetResponse throws WebException for error statuses, so those
                // reach the catch block; the StatusCode check below only sees responses that did
                // not throw.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    requestStr = string.Format("POST failed. Received HTTP {0}", response.StatusCode);
                    response.Close();

                    return false;
                }
                else
                {
                    // The whole reply is read into memory in 4096-byte chunks before parsing,
                    // since the frame layout needs absolute offsets.
                    byte[] b_input = new byte[4096];
                    Stream responseStream = response.GetResponseStream();
                    MemoryStream memoryStream = new MemoryStream();
                    int count = 0;
                    while ((count = responseStream.Read(b_input, 0, 4096)) > 0)
                    {
                        memoryStream.Write(b_input, 0, count);
                    }
                    b_input = memoryStream.ToArray();
                    // Logs the reply as comma-separated decimal byte values, because it holds
                    // binary signature and cipher bytes that cannot be shown as text.
                    string s = "";
                    for (int i = 0; i < memoryStream.Length; i++)
                    {
                        s += b_input[i] + ",";
                    }
                    addLog(conn, "建行签到返回报文:" + s, 1);

                    //取前10位长度
                    byte[] len_arr = new byte[10];
                    // The reply frame is a 10-byte ASCII length, then that many signature bytes,
                    // then the ciphertext. For example, a header "0000000128" gives a 128-byte
                    // signature at offsets 10 to 137 and ciphertext from offset 138 to the end.
                    Array.Copy(b_input, 0, len_arr, 0, 10);

                    string lenStr = System.Text.Encoding.UTF8.GetString(len_arr);

                    // A header that does not convert to a length matching the frame makes the
                    // Array.Copy calls below throw, which ends in the catch block.
                    int sing_len = PublicFuction.CNullToInt(lenStr);
                    byte[] b_signature = new byte[sing_len];

                    //取签名值
                    Array.Copy(b_input, 10, b_signature, 0, sing_len);
                    addLog(conn, "建行签到返回签名:" + Convert.ToBase64String(b_signature), 1);

                    responseStream.Close();
                    response.Close();

                    //取加密数据
                    byte[] b_encDate = new byte[memoryStream.Length - 10 - sing_len];
                    // The cipher length is the total length minus 10 header bytes minus the
                    // signature length; a reply of 1162 bytes with a 128-byte signature gives 1024
                    // cipher bytes.
                    Array.Copy(b_input, 10 + sing_len, b_encDate, 0, memoryStream.Length - 10 - sing_len);
                    // The reply uses the same symmetric key as the request.
                    string originalStr = DecryptData(b_encDate, key);

                    addLog(conn, "建行签到返回解密后报文:" + originalStr, 1);

                    //验签
                    if (!CheckSign(originalStr, pubKey, b_signature))
                    {
                        // Verification runs on the decrypted text, so a reply that decrypts but
                        // was signed over different text is rejected here.
                        addLog(conn, "建行签到验签失败", 1);
                        return false;
                    }

                    //签到成功则写入表更新状态

                    XmlDocument doc = new XmlDocument();
                    // Trim removes whitespace around the decrypted text before parsing.
                    doc.LoadXml(originalStr.Trim());

                    // Only the first tran_response element is checked; if it is absent, xn is null
                    // and the next line throws into the catch block.
                    XmlNode xn = doc.GetElementsByTagName("tran_response")[0];

                    XmlNode xn1 = xn.ChildNodes[0];

                    // contains is the Java-style string method from ikvm.extensions; success means
                    // the first child's text includes COMPLETE anywhere.
                    if (!xn1.InnerText.contains("COMPLETE"))
                    {
                        return false;
                    }

                    StringBuilder SQL = new StringBuilder();
                    // Stores "1" in the sign-in flag so the early return at the top applies to
                    // later calls, including those made by AuthApplyCCB.
                    SQL.AppendFormat(" Update System_ParamValue Set ParamValue = '{0}' " +
                        "WHERE ParamTypeID = '{1}' AND ParamValueID = '{2}'; ", "1", "30350068", "7");
                    DataSource.Execute(SQL.ToString(), null);

                    return true;
                }


            }
            catch (Exception ex)
            {
                // Network, crypto, parsing and database errors all land here and become false, so
                // callers cannot tell which step failed except from the log.
                addLog(conn, "建行签到失败:" + ex.Message, 1);
                return false;
            }
        }

        /// <summary>
        /// Signs a card agreement: deserializes the JSON request, makes sure sign-in has succeeded,
        /// sends an encrypted and signed XML message, verifies the reply and records the agreement
        /// under a new 16-character id.
        /// </summary>
        public AuthApplyEntityRet AuthApplyCCB(string entityString)
        {
            AuthApplyEntityRet entity = new AuthApplyEntityRet();
            // Deserialization sits outside the try block, so malformed JSON throws to the caller
            // instead of becoming a 9999 result.
            AuthApplyEntity req = JsonConvert.DeserializeObject<AuthApplyEntity>(entityString);
            try
            {
                // LoginCCB returns false for every failure, so this branch covers both a rejected
                // sign-in and any exception inside it.
                if (!LoginCCB())
                {
                    entity.ReturnCode = "9999";
                    entity.ErrorMessage = "签到失败";
                    return entity;
                }

                string xmlStr = "";

                string SysReqTime = DateTime.Now.ToString("yyyyMMddHHmmss");
                string TxnDt = DateTime.Now.ToString("yyyyMMdd");
                string TxnTm = DateTime.Now.ToString("HHmmss");

                SystemParamValue sys = new SystemParamValue();


                string netuser = sys.getParamValue("30350068", "1");
                string chanlCustNo = sys.getParamValue("30350068", "2");
                string key = sys.getParamValue("30350068", "3");
                string privateKey = sys.getParamValue("30350068", "4");
                string signURL = sys.getParamValue("30350068", "5");
                string pubKey = sys.getParamValue("30350068", "6");
                string projid = sys.getParamValue("30350068", "8");
                // A GUID without hyphens is 32 hex characters; the first 16 become the agreement
                // id sent as EBnk_SvAr_ID and returned as OrderNo.
                string app_guid = Guid.NewGuid().ToString().Replace("-", "").Substring(0, 16);
                string TxnStffID = sys.getParamValue("30350068", "9");

                // Parameter "5" is used as the URL here, the same parameter LoginCCB posts its
                // sign-in to.
                xmlStr += "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Transaction><Transaction_Header>";
                xmlStr += "<SYS_TX_CODE><![CDATA[P1CLPT960]]></SYS_TX_CODE>";
                xmlStr += "<SYS_MSG_LEN><![CDATA[0000000000]]></SYS_MSG_LEN>";
                xmlStr += "<SYS_REQ_TIME><![CDATA[" + SysReqTime + "]]></SYS_REQ_TIME>";
                xmlStr += "<SYS_TX_VRSN><![CDATA[01]]></SYS_TX_VRSN>";
                xmlStr += "<TXN_DT><![CDATA[" + TxnDt + "]]></TXN_DT>";
                xmlStr += "<TXN_TM><![CDATA[" + TxnTm + "]]></TXN_TM>";
                xmlStr += "<TXN_STFF_ID><![CDATA[" + TxnStffID + "]]></TXN_STFF_ID>";
                xmlStr += "<MULTI_TENANCY_ID><![CDATA[CN000]]></MULTI_TENANCY_ID>";
                xmlStr += "<LNG_ID><![CDATA[zh-cn]]></LNG_ID>";
                xmlStr += "<REC_IN_PAGE><![CDATA[]]></REC_IN_PAGE><PAGE_JUMP><![CDATA[]]></PAGE_JUMP><STS_TRACE_ID><![CDATA[]]></STS_TRACE_ID>";
                xmlStr += "<CHNL_CUST_NO><![CDATA[" + chanlCustNo + "]]></CHNL_CUST_NO>"; ;
                xmlStr += "<IttParty_Jrnl_No><![CDATA[]]></IttParty_Jrnl_No>";
                xmlStr += "<Txn_Itt_IP_Adr><![CDATA[" + netuser + "]]></Txn_Itt_IP_Adr>";
                xmlStr += "</Transaction_Header>";
                xmlStr += "<Transaction_Body><request>";
                xmlStr += "<Entrst_Prj_ID><![CDATA[" + projid + "]]></Entrst_Prj_ID>";
                xmlStr += "<EBnk_SvAr_ID><![CDATA[" + app_guid + "]]></EBnk_SvAr_ID>";
                xmlStr += "<Mnplt_TpCd><![CDATA[0]]></Mnplt_TpCd>";
                xmlStr += "<SRP_Cst_TpCd><![CDATA[1]]></SRP_Cst_TpCd>";
                xmlStr += "<OurBnk_OBnk_Ind><![CDATA[0]]></OurBnk_OBnk_Ind>";
                // Card number, account name, certificate number and mobile number come directly
                // from the deserialized request; null values produce empty CDATA sections.
                xmlStr += "<TrdPCt_AccNo><![CDATA[" + req.CardNo + "]]></TrdPCt_AccNo>";
                xmlStr += "<Acc_AccNm><![CDATA[" + req.AccName + "]]></Acc_AccNm>";
                xmlStr += "<TrdPCt_Crdt_No><![CDATA[" + req.CertificateNo + "]]></TrdPCt_Crdt_No>";
                xmlStr += "<TrdPCt_Crdt_TpCd><![CDATA[1010]]></TrdPCt_Crdt_TpCd>";
                xmlStr += "<TrdPCt_ID_Fst_ID><![CDATA[]]></TrdPCt_ID_Fst_ID>";
                xmlStr += "<TrdPCt_ID_Snd_ID><![CDATA[]]></TrdPCt_ID_Snd_ID>";
                xmlStr += "<MblPh_No><![CDATA[" + req.MobileNo + "]]></MblPh_No>";
                // OrderDate is parsed with the current culture and reformatted as yyyyMMdd; a null
                // or unparseable value throws and is reported as 9999 with the exception message.
                xmlStr += "<StrtUs_Dt><![CDATA[" + DateTime.Parse(req.OrderDate).ToString("yyyyMMdd") + "]]></StrtUs_Dt>";
                xmlStr += "<Vld_CODt><![CDATA[]]></Vld_CODt>";
                xmlStr += "<Per_Txn_Qot><![CDATA[]]></Per_Txn_Qot>";
                xmlStr += "<SRP_Cyc><![CDATA[]]></SRP_Cyc>";
                xmlStr += "<Use_Dsc><![CDATA[]]></Use_Dsc>";
                xmlStr += "<Rsrv_Fld_1><![CDATA[]]></Rsrv_Fld_1>";
                xmlStr += "<Rsrv_Fld_2><![CDATA[]]></Rsrv_Fld_2>";
                xmlStr += "<Rsrv_Fld_3><![CDATA[]]></Rsrv_Fld_3>";
                xmlStr += "<Rsrv_Fld_4><![CDATA[]]></Rsrv_Fld_4>";
                xmlStr += "<Rsrv_Fld_5><![CDATA[]]></Rsrv_Fld_5>";
                xmlStr += "<Rsrv_Fld_6><![CDATA[]]></Rsrv_Fld_6>";
                xmlStr += "</request> </Transaction_Body></Transaction>";

                addLog(conn, "建行签约原始报文:" + xmlStr, 1);

                // Encryption and signing follow the same pattern as LoginCCB: encrypt the
                // plaintext XML, sign the same plaintext.
                string encryptDataStr = EncryptData(xmlStr, key);

                addLog(conn, "建行签约加密后报文:" + encryptDataStr, 1);


                string signature = Md5WithRsa(xmlStr, privateKey);
                addLog(conn, "建行签约签名:" + signature, 1);
                addLog(conn, "建行签约请求URL:" + signURL, 1);
                string requestStr = "";

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(signURL);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                string content = string.Format("signature={0}&xml={1}&chanl_cust_no={2}", HttpUtility.UrlEncode(signature), HttpUtility.UrlEncode(encryptDataStr), HttpUtility.UrlEncode(chanlCustNo));
                addLog(conn, "建行签约请求:" + content, 1);
                byte[] data = Encoding.UTF8.GetBytes(content);
                request.ContentLength = data.Length;

                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();


                // On a non-OK status that did not throw, nothing is set on entity and it is
                // returned as it was constructed.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    requestStr = string.Format("POST failed. Received HTTP {0}", response.StatusCode);
                    response.Close();
                }
                else
                {

                    // The reply frame is parsed exactly as in LoginCCB: 10-byte length header,
                    // signature, then ciphertext.
                    byte[] b_input = new byte[4096];
                    Stream responseStream = response.GetResponseStream();
                    MemoryStream memoryStream = new MemoryStream();
                    int count = 0;
                    while ((count = responseStream.Read(b_input, 0, 4096)) > 0)
                    {
                        memoryStream.Write(b_input, 0, count);
                    }
                    b_input = memoryStream.ToArray();
                    string s = "";
                    for (int i = 0; i < memoryStream.Length; i++)
                    {
                        s += b_input[i] + ",";
                    }
                    addLog(conn, "建行签约返回报文:" + s, 1);

                    //取前10位长度
                    byte[] len_arr = new byte[10];
                    Array.Copy(b_input, 0, len_arr, 0, 10);

                    string lenStr = System.Text.Encoding.UTF8.GetString(len_arr);

                    int sing_len = PublicFuction.CNullToInt(lenStr);
                    byte[] b_signature = new byte[sing_len];

                    //取签名值
                    Array.Copy(b_input, 10, b_signature, 0, sing_len);
                    addLog(conn, "建行签约返回签名:" + Convert.ToBase64String(b_signature), 1);

                    responseStream.Close();
                    response.Close();

                    //取加密数据
                    byte[] b_encDate = new byte[memoryStream.Length - 10 - sing_len];
                    Array.Copy(b_input, 10 + sing_len, b_encDate, 0, memoryStream.Length - 10 - sing_len);

                    // A decryption failure throws a CryptographicException, which the catch block
                    // turns into 9999 with the exception message.
                    string originalStr = DecryptData(b_encDate, key);

                    addLog(conn, "建行签约返回解密后报文:" + originalStr, 1);

                    //验签
                    if (!CheckSign(originalStr, pubKey, b_signature))
                    {
                        // A failed verification returns 9999 without reading the reply XML.
                        addLog(conn, "建行签约验签失败", 1);

                        entity.ReturnCode = "9999";
                        entity.ErrorMessage = "建行签约验签失败";
                        return entity;
                    }

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(originalStr.Trim());

                    // Both elements are looked up before the result is checked; FalRs is read only
                    // on failure, so a missing FalRs then throws into the catch block instead of
                    // returning the rejection message.
                    XmlNode xn = doc.GetElementsByTagName("Sign_Rslt")[0];
                    XmlNode xn1 = doc.GetElementsByTagName("FalRs")[0];

                    // Success means the Sign_Rslt text contains the character 0 anywhere, so both
                    // "0" and "10" pass this check.
                    if (!xn.InnerText.contains("0") )
                    {
                        entity.ReturnCode = "9999";
                        entity.ErrorMessage = "建行签约失败," + xn1.InnerText;
                        return entity;
                    }

                    entity.ReturnCode = "0000";
                    entity.ErrorMessage = "";
                    entity.OrderNo = app_guid;
                    // The agreement is recorded only after verification and a passing result, with
                    // the raw request JSON and an empty fourth argument.
                    InsertSignData(req.HouseID, app_guid, entityString, "");
                }

                return entity;
            }
            catch (Exception ex)
            {
                // Exceptions, including a missing Sign_Rslt element, become ReturnCode 9999 with
                // the exception message.
                entity.ReturnCode = "9999";
                entity.ErrorMessage = ex.Message;
                return entity;
            }
        }
        #endregion


        /// <summary>
        /// 农行签约
        /// </summary>
        /// <param name="entityString"></param>
        /// <returns></returns>
        public AuthApplyEntityRet AuthApplyABC(string entityString)
        {

            AuthApplyEntityRet entity = new AuthApplyEntityRet();
            // As in AuthApplyCCB, JSON deserialization sits outside the try block, so bad input
            // throws to the caller.
            AuthApplyEntity req = JsonConvert.DeserializeObject<AuthApplyEntity>(entityString);

            try
            {
                // A hyphen-free GUID is exactly 32 characters, so Substring(0, 32) keeps all of
                // it; this is the local order number sent in the request.
                string orderNo = Guid.NewGuid().ToString().Replace("-", "").Substring(0, 32);


                QuickAgentSignContractRequest agentSignReq = new QuickAgentSignContractRequest();
                agentSignReq.dicRequest["OrderDate"] = req.OrderDate; //当前日期
                agentSignReq.dicRequest["OrderTime"] = req.OrderTime; //当前时间
                agentSignReq.dicRequest["OrderNo"] = orderNo; //订单系统内唯一序列号
                agentSignReq.dicRequest["PaymentLinkType"] = "2"; //支付链接类型：1-借记卡网银支付链接，2-借记卡快捷支付，3-贷记卡网银支付链接，4-贷记卡快捷支付
                agentSignReq.dicRequest["MerCustomNo"] = ""; //客户号
                agentSignReq.dicRequest["AgentSignNo"] = req.AgentSignNo; //签约协议编号
                agentSignReq.dicRequest["CardNo"] = req.CardNo; //付款卡号
                agentSignReq.dicRequest["CardType"] = req.CardType; //0-借记卡，1-贷记卡
                agentSignReq.dicRequest["MobileNo"] = req.MobileNo; //手机号
                agentSignReq.dicRequest["InvaidDate"] = req.InvaidDate; //失效日期 yyMMdd格式
                agentSignReq.dicRequest["IsSign"] = req.IsSign; //是否需要执行签约动作， 0：只验证卡验证码，不执行签约动 Y：执行签约动作
                agentSignReq.dicRequest["AccName"] = req.AccName; //账户名称
                agentSignReq.dicRequest["CertificateNo"] = req.CertificateNo;
                agentSignReq.dicRequest["CertificateType"] = req.CertificateType;
                agentSignReq.dicRequest["CardDueDate"] = req.CardDueDate; //贷记卡有效期 
                agentSignReq.dicRequest["CVV2"] = req.CVV2; //贷记卡CVV2码


                // postJSONRequest sends the dictionary filled above, and the outcome is read only
                // from the ReturnCode and ErrorMessage keys of the returned JSON.
                JSON json = agentSignReq.postJSONRequest();
                string ReturnCode = json.GetKeyValue("ReturnCode");
                string ErrorMessage = json.GetKeyValue("ErrorMessage");

                // If GetKeyValue returns null for ReturnCode, this call throws and the catch block
                // reports 9999.
                if (ReturnCode.Equals("0000"))
                {
                    entity.ReturnCode = ReturnCode;
                    entity.ErrorMessage = ErrorMessage;
                    entity.OrderNo = json.GetKeyValue("OrderNo");
                    entity.TrxType = json.GetKeyValue("TrxType");

                    InsertSignData(req.HouseID, orderNo, entityString, "");
                }
                else if (ReturnCode.Equals("500803"))
                {
                    // Code 500803 is also recorded as an agreement, but OrderNo comes from the
                    // locally generated number rather than from the response as in the 0000 case.
                    InsertSignData(req.HouseID, orderNo, entityString, "");
                    entity.ReturnCode = ReturnCode;
                    entity.ErrorMessage = ErrorMessage;
                    entity.OrderNo = orderNo;
                }
                else
                {
                    // Any other code is passed back with its message and nothing is recorded.
                    entity.ReturnCode = ReturnCode;
                    entity.ErrorMessage = ErrorMessage;
                }

                return entity;
            }
            catch (Exception ex)
            {
                // Errors from building the request, the SDK call or reading the response all
                // become 9999 with the exception message.
                entity.ReturnCode = "9999";
                entity.ErrorMessage = ex.Message;

                return entity;
            }
        }

        #region
        /// <summary>
        /// 工行签约
        /// </summary>
        /// <param name="entityString"></param>
        /// <returns></returns>
        public AuthApplyEntityRet AuthApplyICBC(string entityString)
        {
            AuthApplyEntityRet entity = new AuthApplyEntityRet();

            try
            {
                // Unlike the other two sign methods, deserialization here is inside the try block,
                // so malformed JSON comes back as 9999 instead of throwing.
                AuthApplyEntity req = Newtonsoft.Json.JsonConvert.DeserializeObject<AuthApplyEntity>(entityString);

                SystemParamValue sys = new SystemParamValue();
                // These settings come from parameter group "30350066", separate from the group
                // used by LoginCCB and AuthApplyCCB; CNullToStr is applied to each value before
                // use.
                string appId = PublicFuction.CNullToStr(sys.getParamValue("30350066", "10"));

                string projId = PublicFuction.CNullToStr(sys.getParamValue("30350066", "5"));//项目ID 
                string publicKey = PublicFuction.CNullToStr(sys.getParamValue("30350066", "6")); //支付平台获取的时公钥
                string gatewayUrl = PublicFuction.CNullToStr(sys.getParamValue("30350066", "7"));//支付平台网关
                string notifyUrl = PublicFuction.CNullToStr(sys.getParamValue("30350066", "8"));//回调地址
                // The full 32-character hyphen-free GUID is used as the order number and is passed
                // to client.execute with the request.
                string orderNo = Guid.NewGuid().ToString().Replace("-", "").Substring(0, 32);//订单号

                //请求sdk对象构建
                DefaultIcbcClient client = new DefaultIcbcClient(appId, IcbcConstants.SIGN_TYPE_RSA2, publicKey, notifyUrl);
                // The client receives the notify URL from parameter "8", but the request's own
                // notify URL is set to an empty string below and the gateway from parameter "7" is
                // set as the service URL.
                PersonalSignVersifyRequestV1 request = new PersonalSignVersifyRequestV1();//请求对象构建
                PersonalSignVersifyRequestV1.PersonalSignVersifyRequestV1Biz bizContent = new PersonalSignVersifyRequestV1.PersonalSignVersifyRequestV1Biz();//业务参数构建
                //设置通知地址和链接地址
                request.setNotifyUrl("");
                request.setServiceUrl(gatewayUrl);
                //设置业务参数
                bizContent.setMobile(req.MobileNo);//设置银行手机号
                bizContent.setAcct_name(req.AccName);//设置账号姓名
                bizContent.setAcct_no(req.CardNo);//设置银行账号
                // Certificate type "0" and transaction type "01" are fixed here; only mobile,
                // name, account, certificate number and project id vary.
                bizContent.setId_type("0");//设置证件类型
                bizContent.setId_no(req.CertificateNo);//设置证件号
                bizContent.setTrx_type("01");//设置交易类型
                bizContent.setProject_id(projId);//设置项目ID
                request.setBizContent(bizContent);
                //发送post请求并获得response对象
                PersonalSignVersifyResponseV1 response = (PersonalSignVersifyResponseV1)client.execute(request, orderNo);


                // A numeric return code of 0 means success; the order is recorded with the send
                // number from the response as the fourth InsertSignData argument.
                if (response.getReturnCode() == 0)
                {
                    entity.ReturnCode = "0000";
                    entity.ErrorMessage = response.getReturnMsg();
                    entity.OrderNo = orderNo;
                    InsertSignData(req.HouseID, orderNo, entityString, response.getSendNo());
                }
                else
                {
                    // Non-zero codes are returned as their decimal text, so callers compare
                    // against strings such as "0000" for success only.
                    entity.ReturnCode = response.getReturnCode().ToString();
                    entity.ErrorMessage = response.getReturnMsg();
                }

                return entity;
            }
            catch (Exception ex)
            {
                // Exceptions, including a bad JSON string or an SDK failure, become 9999 with the
                // exception message.
                entity.ReturnCode = "9999";
                entity.ErrorMessage = ex.Message;

                return entity;
            }

        }
        #endregion


        /// <summary>
        /// Counts UTF-16 code units in U+4E00..U+9FBB; for "ab中文1" the result is 2. Characters
        /// outside that range, including supplementary ones stored as surrogate pairs, are not
        /// counted, and a null string throws.
        /// </summary>
        public int ChineseNum(string str)
        {
            char[] t = str.ToCharArray();    //把字符串变成一个char（字符）数组
            int num = 0;
            for (int i = 0; i < t.Length; i++)
            {
                if (t[i] >= 0x4E00 && t[i] <= 0x9FBB) //在unicode中，中文汉字位于0x4E00到0x9FBB之间，超出这个范围的不是中文
                    num++;
            }
            // Each code unit is tested once, so the count is at most str.Length.
            return num;
        }


        /// <summary>
        /// 获取当前登录账号访问小区的物业公司信息
        /// </summary>
        /// <returns></returns>
        public DataTable GetOrgBankInfo(string houseIds)
        {
            // Resolves which database holds the house: GetSubHouseID gives the database id and
            // sub-house id in its first row, and an empty result makes Rows[0] throw.
            DataTable db = new ChargeDao().GetSubHouseID(houseIds);
            // Both values go through CNullToInt64, so the sub-house id is inserted into the SQL as
            // numeric text.
            long dbId = PublicFuction.CNullToInt64(db.Rows[0]["DBID"]);
            string subHouseID = PublicFuction.CNullToInt64(db.Rows[0]["SubHouseID"]).ToString();
            // Picks the DBAccess entry whose Id equals the database id; if none matches, indexing
            // [0] on the next line throws.
            DBAccess[] _dbAccess = (from tt in new DBAccessPageUrl().GetDBAccessAll() where tt.Id == dbId select tt).ToArray();

            // Stored connection strings are encrypted and are decrypted before a connection is
            // opened.
            string str = PublicFuction.Decrypt(_dbAccess[0].ConnStr);

            SqlConnection conn = new SqlConnection(str);

            // The subquery maps the house to its PrecinctID, and the interface row is looked up by
            // that precinct; with '=' the subquery must return at most one row or SQL Server
            // raises an error.
            string sql = "select OrgBankNumber,OrgNumber,IsLogin from Wygl_Charge_NCInterface with(nolock) where HouseID = (select PrecinctID from CRM_HouseInfo with(nolock) where id = " + subHouseID + ");";
            DataTable dt = new DataTable();
            // Returns OrgBankNumber, OrgNumber and IsLogin for the precinct; the table is empty if
            // no interface row exists.
            DataSource.Query(conn, sql, null, dt);

            return dt;
        }

        /// <summary>
        /// Same lookup as GetOrgBankInfo, but against the default DataSource connection instead of
        /// resolving the house's own database.
        /// </summary>
        public DataTable GetOrgBankInfoSub(string houseID)
        {
            // The house id is parsed through CNullToInt64 before being placed in the SQL.
            string sql = "select OrgBankNumber,OrgNumber,IsLogin from Wygl_Charge_NCInterface with(nolock) where HouseID = (select PrecinctID from CRM_HouseInfo with(nolock) where id = " + PublicFuction.CNullToInt64(houseID) + ");";
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);

            return dt;
        }

        /// <summary>
        /// Same lookup on a connection built from an encrypted connection string supplied by the
        /// caller, which is decrypted first.
        /// </summary>
        public DataTable GetOrgBankInfoSub(string connectString, string houseID)
        {
            SqlConnection conn = new SqlConnection(PublicFuction.Decrypt(connectString));

            string sql = "select OrgBankNumber,OrgNumber,IsLogin from Wygl_Charge_NCInterface with(nolock) where HouseID = (select PrecinctID from CRM_HouseInfo with(nolock) where id = " + PublicFuction.CNullToInt64(houseID) + ");";
            DataTable dt = new DataTable();
            DataSource.Query(conn, sql, null, dt);

            return dt;
        }


        /// <summary>
        /// 工行建行修改登录状态
        /// </summary>
        /// <param name="houseIds"></param>
        public void UpdateLogin(string houseIds)
        {
            // Resolves the house's database exactly as GetOrgBankInfo does, with the same
            // exceptions when no row or no matching DBAccess is found.
            DataTable db = new ChargeDao().GetSubHouseID(houseIds);
            long dbId = PublicFuction.CNullToInt64(db.Rows[0]["DBID"]);
            string subHouseID = PublicFuction.CNullToInt64(db.Rows[0]["SubHouseID"]).ToString();
            DBAccess[] _dbAccess = (from tt in new DBAccessPageUrl().GetDBAccessAll() where tt.Id == dbId select tt).ToArray();

            string str = PublicFuction.Decrypt(_dbAccess[0].ConnStr);

            SqlConnection conn = new SqlConnection(str);

            // Sets IsLogin to 1 on the interface row for the house's precinct; there is no branch
            // here that sets it back to 0.
            string sql = "Update Wygl_Charge_NCInterface Set IsLogin = 1 where HouseID = (select PrecinctID from CRM_HouseInfo with(nolock) where id = " + subHouseID + ");";
            DataTable dt = new DataTable();
            // The update is run through DataSource.Query, and the filled table is discarded.
            DataSource.Query(conn, sql, null, dt);
        }

        /// <summary>
        /// Sets IsLogin to 1 for the house's precinct on a connection from a caller-supplied
        /// encrypted string, using DataSource.Execute.
        /// </summary>
        public void UpdateLoginSub(string connectString, string houseId)
        {
            SqlConnection conn = new SqlConnection(PublicFuction.Decrypt(connectString));

            string sql = "Update Wygl_Charge_NCInterface Set IsLogin = 1 where HouseID = (select PrecinctID from CRM_HouseInfo with(nolock) where id = " + PublicFuction.CNullToInt64(houseId) + ");";
            DataSource.Execute(conn, sql, null);
        }


        /// <summary>
        /// 获取当前登录账号访问小区的物业公司信息
        /// </summary>
        /// <returns></returns>
        public DataTable GetOrgBankInfoNew(SqlConnection conn,string houseIds)
        {
            // Despite the plural parameter name, houseIds is parsed as one Int64 house id; the
            // caller owns the connection passed in.
            string sql = "select OrgBankNumber,OrgNumber,IsLogin from Wygl_Charge_NCInterface with(nolock) where HouseID = (select PrecinctID from CRM_HouseInfo with(nolock) where id = " + PublicFuction.CNullToInt64(houseIds) + ");";
            DataTable dt = new DataTable();
            DataSource.Query(conn, sql, null, dt);

            return dt;
        }
    }
}
