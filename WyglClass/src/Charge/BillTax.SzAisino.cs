/*
 * Builds an electronic invoice request from billing rows, encrypts it, sends it through a service
 * client and records the outcome. PostSzAisinoDzfp loads tax settings, runs a stored procedure for
 * the bill rows, and turns each row into a request detail plus a BillDetail for later storage. The
 * request content is serialized to JSON, encrypted by EncryptByAES (hex output from
 * ByteArrayToHexString) and wrapped with the tax number before sending. On return code "0000",
 * "0108" or "0111" the invoice header is saved through SaveDzBillInfo and its lines through
 * SaveBillDetail, which first clears old lines with DeleteBillDetail. Every database call goes to
 * a connection chosen by DBID: a decrypted routed connection string when DBID is greater than 1,
 * otherwise the default data source.
 */
using BelleRia;
using BelleRia.Ado;
using BelleRia.Base;
using BelleRia.Log;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Newtonsoft.Json;
using System.Text;
using System.Security.Cryptography;
using System.Data.Common;
using WyglClass.szAisinoDzfp;

namespace WyglClass.Charge
{
    public partial class BillTax
    {
        /// <summary>
        /// Returns the first element of the service's JSON array reply. It throws when the signed
        /// total exceeds a positive quota. The request is sent only after every row has been
        /// processed, because the sign flag and totals must be complete before the content is
        /// built.
        /// </summary>
        public SzAisinoDzfpResult PostSzAisinoDzfp(string FPQQLSH, string billTitle, string paymentIDs, string preIDs, string SessionID, int DBID, string chargeBacklist)
        {
            List<BillDetail> bdlist = new List<BillDetail>();
            String xmldoc = String.Empty;
            String message = String.Empty;
            SzAisinoDzfp szAisinoFp = new SzAisinoDzfp();
            SzAisinoDzfpContent praseContent = new SzAisinoDzfpContent();
            List<SzAisinoDzfpDetail> details = new List<SzAisinoDzfpDetail>();
            SzAisinoDzfpResult szAisinoResult = new SzAisinoDzfpResult();
            HouseTaxInfo taxObj = new HouseTaxInfo();

            // An empty paymentIDs means the bill is identified by preIDs, so the tax settings are
            // looked up from those instead.
            if (PublicFuction.CNullToStr(paymentIDs) == "")
            {
                taxObj = GetHouseTaxSetting2(preIDs, DBID);
            }
            else
            {
                taxObj = GetHouseTaxSetting(paymentIDs, DBID);
            }

            string appid = string.Empty;
            string appkey = string.Empty;
            SystemParamValue spv = new SystemParamValue();
            appid = taxObj.AppID;
            appkey = taxObj.AppKey;
            // AppID and AppKey from the tax settings take precedence. The system parameters are
            // read only when a value is empty.
            if (string.IsNullOrEmpty(appid))
            {
                appid = spv.getParamValue("3035200605", "6");
            }
            if (string.IsNullOrEmpty(appkey))
            {
                appkey = spv.getParamValue("3035200605", "7");
            }

            // When this flag is 1, each detail takes its quantity from PeriodCnt and its unit from
            // PriceUnit. Any other value keeps quantity 1 and a blank unit.
            int debitFlag = PublicFuction.CNullToInt(spv.getParamValue("3035200605", "19"));
            // UseQty is a sign multiplier for the totals and stored amounts. It changes from 1 to
            // -1 at the first negative row and never changes back, and fply follows it.
            int UseQty = 1;
            string bz = "";
            decimal fse = 0;
            decimal se = 0;
            decimal jshj = 0;
            string fply = "1";
            string invform = "";
            DataTable dt = new DataTable();
            ReturnCode rc = new ReturnCode();
            ParameterList parmsList = new ParameterList();
            parmsList.addParameter("@PaymentIDs", SqlDbType.VarChar, 0, paymentIDs);
            parmsList.addParameter("@SessionID", SqlDbType.VarChar, 1000, SessionID);
            parmsList.addParameter("@PreIDs", SqlDbType.VarChar, 0, preIDs);
            parmsList.addParameter("@ChargeBacklist", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(chargeBacklist));
            parmsList.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            // Same routing rule as the other database calls: DBID above 1 uses the decrypted
            // routed connection string.
            if (DBID > 1)
            {
                string connServers = SubConnStringRouteByDBID(DBID);
                SqlConnection conn = new SqlConnection(PublicFuction.Decrypt(connServers));
                rc = DataSource.RunProc(conn, "Charge_Bill_DisplayForDZFP", parmsList, dt);
            }
            else
            {
                rc = DataSource.RunProc("Charge_Bill_DisplayForDZFP", parmsList, dt);
            }
            // Rows are read only when the procedure reports a positive code. Otherwise details and
            // bdlist stay empty and all totals stay 0.
            if (rc.Code > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    DataRow dr = dt.Rows[i];
                    //项目一
                    SzAisinoDzfpDetail detail1 = new SzAisinoDzfpDetail();

                    decimal AMOUNT = PublicFuction.CNullToDec(dr["BillFund"]);
                    // When YFPHM is set, a positive BillFund is negated. This makes the request a
                    // negative invoice that refers to YFPDM and YFPHM.
                    if (AMOUNT > 0 && PublicFuction.CNullToStr(YFPHM) != "")
                    {
                        AMOUNT = 0 - AMOUNT;
                    }

                    if (AMOUNT < 0)
                    {
                        UseQty = -1;
                        fply = "2";
                    }

                    decimal Qty = 1;
                    string PriceUnit = "";
                    if (debitFlag == 1)
                    {
                        Qty = PublicFuction.CNullToDec(dr["PeriodCnt"]);
                        PriceUnit = PublicFuction.CNullToStr(dr["PriceUnit"]);
                    }

                    // The "0" format drops the decimals, so a rate of 13.00 becomes "13".
                    string sl = PublicFuction.CNullToDec(dr["TaxRate"]).ToString("0");
                    string money = ((PublicFuction.CNullToDec(dr["NotTaxAmount"]) + PublicFuction.CNullToDec(dr["TaxAmount"])) * UseQty).ToString("0.00");
                    // RMBJE gets the unsigned gross amount in default decimal form; for example,
                    // NotTaxAmount 94.34 plus TaxAmount 5.66 gives "100.00".
                    string money1 = (PublicFuction.CNullToDec(dr["NotTaxAmount"]) + PublicFuction.CNullToDec(dr["TaxAmount"])).ToString();
                    // The item name and CalcDate are joined with no separator. The same text is
                    // reused as SPMC in the stored detail.
                    detail1.KPMC = PublicFuction.CNullToStr(dr["ChargeItemName"]) + PublicFuction.CNullToStr(dr["CalcDate"]);
                    detail1.GGXH = "";
                    detail1.KPDW = PriceUnit;
                    detail1.KPSL = Qty.ToString();
                    detail1.SPFWSSBM = PublicFuction.CNullToStr(dr["GoodsTaxNo"]);
                    detail1.YHZCBS = "";
                    detail1.LSLBS = "";
                    detail1.ZZSTSGL = "";
                    detail1.SL = sl;
                    detail1.RMBJE = money1;
                    // A discount is sent only when it is positive, with two decimals. Zero or a
                    // negative value leaves the field empty.
                    detail1.ZKJE = PublicFuction.CNullToDec(dr["DisCount"]) > 0 ? PublicFuction.CNullToDec(dr["DisCount"]).ToString("0.00") : "";
                    details.Add(detail1);

                    if (PublicFuction.CNullToDec(dt.Rows[i]["UseDegrees"]) > 0)
                    {
                        string lastdegree = ",上期读数:" + PublicFuction.CNullToDec(dt.Rows[i]["LastReadDegree"]).ToString("0.00")
                        + ",本期读数:" + PublicFuction.CNullToDec(dt.Rows[i]["CurrentReadDegree"]).ToString("0.00")
                        + ",使用度数:" + PublicFuction.CNullToDec(dt.Rows[i]["UseDegrees"]).ToString("0.00");

                        invform = invform + PublicFuction.CNullToStr(dt.Rows[i]["ChargeItemName"])
                            + lastdegree
                            + ",单价:" + PublicFuction.CNullToDec(dt.Rows[i]["Price"]).ToString("0.00")
                            + ",金额:" + PublicFuction.CNullToDec(dt.Rows[i]["BillFund"]).ToString("0.00")
                            + ";" ;
                    }
                    else
                    {
                        invform = invform + PublicFuction.CNullToStr(dt.Rows[i]["ChargeItemName"])
                            + ",面积:" + PublicFuction.CNullToDec(dt.Rows[i]["Amount"]).ToString("0.00")
                            + ",单价:" + PublicFuction.CNullToDec(dt.Rows[i]["Price"]).ToString("0.00")
                            + ",金额:" + PublicFuction.CNullToDec(dt.Rows[i]["BillFund"]).ToString("0.00")
                            + ";";
                    }

                    // The totals are signed by UseQty, and for each row jshj equals the
                    // NotTaxAmount plus the TaxAmount added to fse and se. jshj is the figure
                    // compared with the quota.
                    fse = fse + PublicFuction.CNullToDec(dr["NotTaxAmount"]) * UseQty;
                    se = se + PublicFuction.CNullToDec(dr["TaxAmount"]) * UseQty;
                    jshj = jshj + (PublicFuction.CNullToDec(dr["NotTaxAmount"]) + PublicFuction.CNullToDec(dr["TaxAmount"])) * UseQty;
                    // xmdj is the gross amount less the discount, for example 100.00 - 10.00 =
                    // 90.00.
                    decimal xmdj = PublicFuction.CNullToDec(money1) - PublicFuction.CNullToDec(dr["DisCount"]);
                    //BillDetail剔除减免
                    BillDetail bd = new BillDetail();
                    bd.GoodsTaxNo = PublicFuction.CNullToStr(dr["GoodsTaxNo"]);
                    bd.SPMC = detail1.KPMC;
                    bd.XMDJ = xmdj.ToString();
                    bd.XMSL = detail1.KPSL;
                    // The net amount is worked back from the discounted gross and rounded to 2
                    // places. The tax is the remainder, so net plus tax always equals xmdj *
                    // UseQty. At a rate of 6, 90.00 / 1.06 = 84.905… gives 84.91 and a tax of
                    // 5.09. With UseQty -1 these become -84.91 and -5.09.
                    bd.NotTaxAmount = Math.Round(xmdj / (PublicFuction.CNullToDec(dr["TaxRate"]) / 100 + 1), 2) * UseQty;
                    bd.TaxAmount = xmdj * UseQty - bd.NotTaxAmount;
                    bd.TaxRate = PublicFuction.CNullToDec(dr["TaxRate"]);
                    bdlist.Add(bd);
                }
            }
            // The absolute total is compared, so negative invoices are limited too. A Quota of 0
            // or less turns the check off.
            if (taxObj.Quota > 0 && taxObj.Quota < Math.Abs(PublicFuction.CNullToDec(jshj.ToString())))
            {
                throw new Exception("开具单笔电子发票金额最大不能超过" + taxObj.Quota);
            }
            // For a negative invoice, BillRemark is replaced entirely by the reference to the
            // original code and number. Either text is then cut to its first 100 characters.
            bz = PublicFuction.CNullToStr(BillRemark);
            if (UseQty == -1)
            {
                bz = "对应正数发票代码:" + PublicFuction.CNullToStr(YFPDM)
                    + "号码:" + PublicFuction.CNullToStr(YFPHM);
            }
            if (bz.Length > 100)
            {
                bz = bz.Substring(0, 100);
            }

            praseContent.details = details;
            // SFFFP is "1" only when any row made UseQty -1.
            praseContent.SFFFP = "0";
            if (UseQty == -1)
            {
                praseContent.SFFFP = "1";
            }
            praseContent.HCSDYLZFPDM = PublicFuction.CNullToStr(YFPDM);
            praseContent.HCSDYLZFPHM = PublicFuction.CNullToStr(YFPHM);
            praseContent.GFQYMC = PublicFuction.CNullToStr(billTitle);
            praseContent.GFQYSH = PublicFuction.CNullToStr(CustomerTaxCode);
            praseContent.GFYHZH = PublicFuction.CNullToStr(CustomerBankAccount);
            praseContent.GFDZDH = PublicFuction.CNullToStr(CustomerAddressPhone);
            praseContent.BZ = bz;
            praseContent.GJC1 = FPQQLSH;
            praseContent.GJC2 = "";
            praseContent.GFPHONE = "";
            praseContent.GFEMAIL = "";
            praseContent.FPLB = "3";
            // Each signer name falls back in order: the specific user name first, then the current
            // user name, then "admin". KPR, SKR and FHR follow the same chain.
            praseContent.KPR = PublicFuction.CNullToStr(KPRUserName) == "" ? PublicFuction.CNullToStr(SystemUsers.UserName) == "" ? "admin" : SystemUsers.UserName : PublicFuction.CNullToStr(KPRUserName);
            praseContent.SKR = PublicFuction.CNullToStr(SKRUserName) == "" ? PublicFuction.CNullToStr(SystemUsers.UserName) == "" ? "admin" : SystemUsers.UserName : PublicFuction.CNullToStr(SKRUserName);
            praseContent.FHR = PublicFuction.CNullToStr(FHRUserName) == "" ? PublicFuction.CNullToStr(SystemUsers.UserName) == "" ? "admin" : SystemUsers.UserName : PublicFuction.CNullToStr(FHRUserName);
            praseContent.UID = appid;

            //转json
            string jsonConent = Newtonsoft.Json.JsonConvert.SerializeObject(praseContent);
            dbLog.LogMessage("电子发票请求CONTENT加密前内容:" + jsonConent);
            InsertSystemLog("电子发票请求CONTENT加密前内容:" + jsonConent);
            //CONTENT加密
            string content = EncryptByAES(jsonConent, appkey);
            dbLog.LogMessage("电子发票请求CONTENT加密后内容:" + content);
            InsertSystemLog("电子发票请求CONTENT加密后内容:" + content);
            //整体内容赋值
            szAisinoFp.CONTENT = content;
            szAisinoFp.QYSH = taxObj.TaxNo;

            //转json
            message = Newtonsoft.Json.JsonConvert.SerializeObject(szAisinoFp);
            dbLog.LogMessage("电子发票请求:" + message);
            InsertSystemLog("电子发票请求:" + message);

            SzAisinoDzfpCommServicePortTypeClient service = new SzAisinoDzfpCommServicePortTypeClient();
            // The reply is parsed as a JSON array and only its first element is used. An empty
            // array makes resultObj[0] throw.
            xmldoc = service.dzfpSKpQz(message);
            List<SzAisinoDzfpResult> resultObj = Newtonsoft.Json.JsonConvert.DeserializeObject<List<SzAisinoDzfpResult>>(xmldoc);
            szAisinoResult = resultObj[0];

            // Both branches log the same raw reply. They differ only in the final success or
            // failure note, which adds the serial number, the ID lists and RETURNMSG.
            if (szAisinoResult.RETURNCODE == "0000")
            {
                dbLog.LogMessage("电子发票返回:" + xmldoc);
                InsertSystemLog("电子发票返回:" + xmldoc + ",流水号:" + FPQQLSH + ",缴款明细ID:" + paymentIDs + ",预收款明细ID:" + preIDs + ",电子发票请求成功:" + szAisinoResult.RETURNMSG);
            }
            else
            {
                dbLog.LogMessage("电子发票返回:" + xmldoc);
                InsertSystemLog("电子发票返回:" + xmldoc + ",流水号:" + FPQQLSH + ",缴款明细ID:" + paymentIDs + ",预收款明细ID:" + preIDs + ",电子发票请求失败:" + szAisinoResult.RETURNMSG);
            }

            long DzID = 0;
            // Code "0000" saves the header with flag 1. Codes "0108" and "0111" save it with flag
            // 0 and also delete the session. Any other code saves nothing and only returns the
            // reply. Detail lines are written only when the header save returns a positive ID.
            if (szAisinoResult.RETURNCODE == "0000")
            {
                DzID = SaveDzBillInfo(taxObj.PrecinctID, paymentIDs, preIDs, SessionID, billTitle, CustomerTaxCode,
                    CustomerAddressPhone, CustomerBankAccount, szAisinoResult.GJC1, FPQQLSH, taxObj.TaxNo, appid, bz, 1, DBID);
                if (DzID > 0)
                {
                    SaveBillDetail(bdlist, DzID, DBID);
                }
            }
            else if (szAisinoResult.RETURNCODE == "0108" || szAisinoResult.RETURNCODE == "0111")
            {
                DzID = SaveDzBillInfo(taxObj.PrecinctID, paymentIDs, preIDs, SessionID, billTitle, CustomerTaxCode,
                      CustomerAddressPhone, CustomerBankAccount, szAisinoResult.GJC1, FPQQLSH, taxObj.TaxNo, appid, bz, 0, DBID);
                if (DzID > 0)
                {
                    SaveBillDetail(bdlist, DzID, DBID);
                }
                DeleteSessionID(SessionID);
            }

            return szAisinoResult;
        }

        /// <summary>
        /// Uses the UTF-8 bytes of key as the Rijndael key with ECB mode and PKCS7 padding. With
        /// the default 128-bit block this is AES, so the key must be 16, 24 or 32 bytes or setting
        /// Key throws. Padding rounds the output up to the next multiple of 16 bytes: a 20-byte
        /// input gives 32 bytes, which is 64 hex characters.
        /// </summary>
        public static string EncryptByAES(string toEncrypt, string key)
        {
            byte[] keyArray = Encoding.UTF8.GetBytes(key);
            byte[] toEncryptArray = Encoding.UTF8.GetBytes(toEncrypt);

            RijndaelManaged rm = new RijndaelManaged();
            rm.Key = keyArray;
            rm.Mode = CipherMode.ECB;
            rm.Padding = PaddingMode.PKCS7;
            ICryptoTransform cTransform = rm.CreateEncryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
            return ByteArrayToHexString(resultArray);
        }
        /// <summary>
        /// Writes each byte as two hex digits. PadLeft adds the leading zero for values below 16,
        /// so 0x0A becomes "0a".
        /// </summary>
        public static string ByteArrayToHexString(byte[] data)
        {
            StringBuilder sb = new StringBuilder(data.Length * 3);
            foreach (byte b in data)
            {
                sb.Append(Convert.ToString(b, 16).PadLeft(2, '0'));
            }
            return sb.ToString().ToLower();
        }

        /// <summary>
        /// Deletes existing lines first, so calling it again for the same DzID replaces the lines
        /// rather than duplicating them. An empty list leaves the invoice with no lines. The save
        /// procedure runs once per detail on the routed connection.
        /// </summary>
        public void SaveBillDetail(List<BillDetail> bdlist, long DzID, int DBID)
        {
            DeleteBillDetail(DzID, DBID);
            foreach (BillDetail bd in bdlist)
            {
                ParameterList parmsList = new ParameterList();
                parmsList.addParameter("@DzID", SqlDbType.BigInt, 0, DzID);
                parmsList.addParameter("@GoodsTaxNo", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(bd.GoodsTaxNo));
                parmsList.addParameter("@SPMC", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(bd.SPMC));
                parmsList.addParameter("@XMDJ", SqlDbType.Decimal, 0, PublicFuction.CNullToDec(bd.XMDJ));
                parmsList.addParameter("@XMSL", SqlDbType.Decimal, 0, PublicFuction.CNullToDec(bd.XMSL));
                parmsList.addParameter("@TaxRate", SqlDbType.Decimal, 0, PublicFuction.CNullToDec(bd.TaxRate));
                parmsList.addParameter("@NotTaxAmount", SqlDbType.Decimal, 0, PublicFuction.CNullToStr(bd.NotTaxAmount));
                parmsList.addParameter("@TaxAmount", SqlDbType.Decimal, 0, PublicFuction.CNullToStr(bd.TaxAmount));
                parmsList.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
                DataTable dt = new DataTable();
                if (DBID > 1)
                {
                    string connServers = SubConnStringRouteByDBID(DBID);
                    SqlConnection conn = new SqlConnection(PublicFuction.Decrypt(connServers));
                    DataSource.RunProc(conn, "Wygl_APP_DzBillDetail_Save", parmsList, dt);
                }
                else
                {
                    DataSource.RunProc("Wygl_APP_DzBillDetail_Save", parmsList, dt);
                }
                
            }
        }

        /// <summary>
        /// Removes every detail row for DzID through a parameterized statement. SaveBillDetail
        /// calls it before inserting.
        /// </summary>
        public void DeleteBillDetail(long DzID, int DBID)
        {
            ParameterList prams = new ParameterList();
            prams.addParameter("@DzID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(DzID));
            string sql = "delete from Bill_DzBillInfoDetail where DzID = @DzID";
            if (DBID > 1)
            {
                string connServers = SubConnStringRouteByDBID(DBID);
                SqlConnection conn = new SqlConnection(PublicFuction.Decrypt(connServers));
                DataSource.Execute(conn, sql, prams);
            }
            else
            {
                DataSource.Execute(sql, prams);
            }
        }
    }
}
