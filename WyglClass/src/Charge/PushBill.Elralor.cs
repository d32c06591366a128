/*
 * Pushes charge bills to an external finance interface as JSON, in two forms: receivables and
 * receipts. Each public push method first gets a bearer token through GetToken. For every
 * comma-separated bill ID it then loads a header table and a detail table from
 * Charge_API_GetBillService and maps them into the receivable or receipt DTOs. It posts the
 * serialized envelope with that token and records the outcome through a status procedure. A
 * rejected bill stops the batch and returns the error text, a finished batch returns "1" and a
 * missing token returns "0". GetUnicode is a standalone helper that escapes every character
 * outside printable ASCII.
 */
using System;
using System.Data;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;


using BelleRia;
using BelleRia.Ado;
using BelleRia.Base;
using System.Net;
using System.IO;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;

namespace WyglClass.Charge
{
    public partial class PushBill
    {
        /// <summary>
        /// Static, so one logger instance is shared by every PushBill object; it records debug
        /// timing lines for both successful and failed pushes.
        /// </summary>
        private static BelleRia.Log.ILogger DBLog = new BelleRia.Log.DBLogger();

        /// <summary>
        /// Decrypted once during type initialization; if the ConnectionString app setting is
        /// absent, the indexer yields null, ToString throws and the whole class fails to
        /// initialize.
        /// </summary>
        public static string mainConnStr = PublicFuction.Decrypt(System.Configuration.ConfigurationSettings.AppSettings["ConnectionString"].ToString());
        /// <summary>
        /// 推送业财接口--应收
        /// </summary>
        /// <param name="paramString">ID,ID,ID</param>
        /// <returns></returns>
        public string PushReceivableForElralor(string paramString)
        {
            // Receivable endpoint URL comes from system parameter group 303534100, item 1; the
            // token and receipt URLs use items 2 and 3 of the same group.
            string strUrl = new SystemParamValue().getParamValue("303534100", "1");

            // One token is fetched per call and reused for every ID in the batch.
            string token=GetToken();
            int i = 0;
            string res = "0";
            // GetToken returns an empty string on any failure, so the batch is abandoned before
            // any database or HTTP work.
            if (token == "") //获取Token失败
            {
                return res;
            }
            // Split on commas with no trimming, so "12, 13" passes " 13" as the second ID; empty
            // input still yields one empty element, since Split always returns at least one item.
            string[] idList = paramString.Split(',');
            if (idList.Length > 0)
            {
                foreach (string param in idList)
                {
                    //根据ID获取账单开票信息
                    ParameterList parms = new ParameterList();
                    parms.addParameter("@ID", SqlDbType.BigInt, 0, param);
                    // VoucherType 1 asks the shared procedure for receivable data; the receipt
                    // push calls the same procedure with 2.
                    parms.addParameter("@VoucherType",SqlDbType.Int,0,1);
                    DataSet dst = new DataSet();
                    DataSource.RunProc("Charge_API_GetBillService", parms, dst); //获取账单信息
                    // The procedure must return a header table and a detail table; IDs that return
                    // fewer tables or no header row are skipped silently.
                    if (dst.Tables.Count > 1 && dst.Tables[0].Rows.Count > 0)
                    {
                        DataTable dtBillMain = dst.Tables[0];
                        DataTable dtBillList = dst.Tables[1];
                        // Kept aside because the status write-back and SubmitReturnToNCCW both use
                        // this batch GUID, not only the bill ID.
                        string VoucherBatchGuid = PublicFuction.CNullToStr(dtBillMain.Rows[0]["VoucherBatchGuid"]);
                        ReceivableBill pushBill = new ReceivableBill();//推送对象
                        PushReceivable msg = new PushReceivable();//推送单据类型对象
                        #region 拼接推送内容
                        msg.businessFinanceCorp = PublicFuction.CNullToStr(dtBillMain.Rows[0]["Dep_Code"]); //公司编码
                        // Formatted with zero padding, so day 5 of month 3 gives the form
                        // yyyy-03-05.
                        msg.billDate = PublicFuction.CNullToDate(dtBillMain.Rows[0]["VoucherDate"]).ToString("yyyy-MM-dd"); //单据日期
                        // The same batch GUID is also sent as imageCode.
                        msg.imageCode = PublicFuction.CNullToStr(dtBillMain.Rows[0]["VoucherBatchGuid"]); //影像流水号
                        // Sent as text exactly as CNullToStr renders it, not reformatted to a
                        // fixed number of decimals.
                        msg.totalAmount = PublicFuction.CNullToStr(dtBillMain.Rows[0]["VoucherAmount"]); //凭证金额
                        // Row 0 of the detail table is read only when it exists, so an empty
                        // detail table is skipped by the row-count check below.
                        msg.isSharedDocument = dtBillList.Rows.Count > 0 && PublicFuction.CNullToStr(dtBillList.Rows[0]["IsShare"]) == "1" ? "Y" : "N"; //是否共享单据
                        if (dtBillList.Rows.Count > 0)
                        {
                            // One detail DTO per row of the detail table, in the order the
                            // procedure returns them.
                            List<PushReceivableDetailList> list = new List<PushReceivableDetailList>();
                            for (int j = 0; j < dtBillList.Rows.Count; j++)
                            {
                                PushReceivableDetailList detail = new PushReceivableDetailList();
                                detail.projectManagementRegional = PublicFuction.CNullToStr(dtBillList.Rows[j]["DepartmentName"]);//区域公司名称
                                detail.projectName = PublicFuction.CNullToStr(dtBillList.Rows[j]["HouseName"]);//房间名称
                                detail.costtype = PublicFuction.CNullToStr(dtBillList.Rows[j]["Remark"]);//备注
                                detail.chargeProject = PublicFuction.CNullToStr(dtBillList.Rows[j]["ChargeItemCode"]);//收费项目
                                detail.amount = PublicFuction.CNullToStr(dtBillList.Rows[j]["TotalAmount"]);//总金额
                                detail.amountws = PublicFuction.CNullToStr(dtBillList.Rows[j]["NotTaxAmount"]);//金额不含税
                                // TaxRate is stored as a percentage and sent as a fraction with
                                // two decimals, e.g. 9 becomes "0.09" and 13 becomes "0.13"; a
                                // null TaxRate is sent as 0.
                                detail.taxRate = PublicFuction.CNullToStr(((dtBillList.Rows[j]["TaxRate"] == DBNull.Value ? 0m : Convert.ToDecimal(dtBillList.Rows[j]["TaxRate"])) / 100).ToString("#0.00"));//税率
                                // Only CustomerType "2" sends the row's CustomerCode as
                                // counterparty; every other type, including empty, sends the fixed
                                // label "业主".
                                detail.transactionObject = PublicFuction.CNullToStr(dtBillList.Rows[j]["CustomerType"]) == "2" ? PublicFuction.CNullToStr(dtBillList.Rows[j]["CustomerCode"]) : "业主";//客户名称

                                // Receivable rows are always flagged "Y"; the receipt push instead
                                // derives this flag from ChargeItemID.
                                detail.sendNc = "Y";
                                // Type "1" or the text "个人客户" both map to transactionType "1";
                                // anything else, such as "2" or an empty value, maps to "2".
                                if (PublicFuction.CNullToStr(dtBillList.Rows[j]["CustomerType"]) == "1" || PublicFuction.CNullToStr(dtBillList.Rows[j]["CustomerType"]) == "个人客户")
                                {
                                    detail.transactionType = "1";
                                }
                                else
                                {
                                    detail.transactionType = "2";
                                }

                                list.Add(detail);
                            }
                            msg.xscEntityDetailList = list;
                            #endregion
                            // Envelope constants; only billType differs between the two push
                            // methods ("receivable" here, "receipt" there).
                            pushBill.codeSet = "unicode";
                            pushBill.billSource = "XSC";
                            pushBill.patternType = "0";
                            pushBill.billType = "receivable";
                            pushBill.jsonObject = msg;
                            // Newtonsoft serializes public property names, so the keys are
                            // codeSet, billSource, patternType, billType and jsonObject, with the
                            // header nested inside; the private backing field names never appear.
                            string strJson = JsonConvert.SerializeObject(pushBill);//推送参数
                            // The request body and URL are logged before posting, so the payload
                            // is on record even if the post throws; nothing in this method catches
                            // exceptions, so a throw from the post, the parsing or a database call
                            // ends the batch.
                            InsertSystemLog("推送销售应收单到财务接口-发送:" + strJson+",Url:"+strUrl);
                            //POST方式传输
                            string returnMsg = DoHttpPost.DoPostJsonForELRALOR(strJson, strUrl, token);
                            InsertSystemLog("推送销售应收单到财务接口-返回:" + returnMsg);

                            // Every square bracket in the reply is removed, so a reply wrapped as
                            // a one-element JSON array deserializes as a single object.
                            PushReceivableReturn returnObj = JsonConvert.DeserializeObject<PushReceivableReturn>(returnMsg.Replace("[", "").Replace("]",""));
                            // messageType "1" is the only value treated as success; any other
                            // value, including null, takes the failure branch.
                            if (returnObj.messageType == "1")
                            {
                                parms = new ParameterList();
                                parms.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, VoucherBatchGuid);
                                parms.addParameter("@ID", SqlDbType.BigInt, 0, param);
                                // On success the finance bill number is stored and IsPush is set
                                // to 1 for this ID and batch.
                                parms.addParameter("@NcBillNo", SqlDbType.VarChar, 0, returnObj.billNo);
                                parms.addParameter("@IsPush", SqlDbType.Int, 0, 1);
                                DataSet dststr = new DataSet();
                                DataSource.RunProc("Charge_API_PushReceivableBillService", parms, dststr);
                                InsertSystemLog("推送销售应收单到财务接口成功:" + strJson);
                                DBLog.LogDebugTime("推送销售应收单到财务接口成功:" + strJson);
                                res ="1";
                                // The Excel export needs both checks to pass for this ID, while
                                // the bill-center submission below needs only NeedCreateFile;
                                // export runs first.
                                if (NeedCreateFile(param) && IsPushExcel(param))
                                    ToExcelReceivable(param);
                                //审核账单中心返回单据号
                                if (NeedCreateFile(param))
                                    SubmitReturnToNCCW(VoucherBatchGuid, "1");
                            }
                            else
                            {
                                //审核失败
                                if (returnObj.errorDetailInfos == null) { returnObj.errorDetailInfos = ""; }
                                if (returnObj.errorInfo == null) { returnObj.errorInfo = ""; }
                                // Detail info comes before summary info with no separator, e.g.
                                // "A" and "B" give "AB".
                                string errMsg = returnObj.errorDetailInfos+ returnObj.errorInfo;
                                parms = new ParameterList();
                                parms.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, VoucherBatchGuid);
                                parms.addParameter("@ID", SqlDbType.BigInt, 0, param);
                                // On failure the error text is stored in the NcBillNo parameter in
                                // place of a bill number, with IsPush 0.
                                parms.addParameter("@NcBillNo", SqlDbType.VarChar, 0, errMsg);
                                parms.addParameter("@IsPush", SqlDbType.Int, 0, 0);
                                DataSet dststr = new DataSet();
                                DataSource.RunProc("Charge_API_PushReceivableBillService", parms, dststr);
                                // Messages name the bill by the HouseName of the first detail row
                                // only and include errorDetailInfos but not errorInfo.
                                InsertSystemLog("推送销售应收单到财务接口失败[" + PublicFuction.CNullToStr(dtBillList.Rows[0]["HouseName"]) + "]：" + returnObj.errorDetailInfos);

                                DBLog.LogDebugTime("推送销售应收单到财务接口失败[" + PublicFuction.CNullToStr(dtBillList.Rows[0]["HouseName"]) + "]：" + returnObj.errorDetailInfos);
                                // Returning here ends the batch: IDs before this one stay pushed
                                // and recorded, IDs after it are not attempted.
                                return res = "推送销售应收单到财务接口失败[" + PublicFuction.CNullToStr(dtBillList.Rows[0]["HouseName"]) + "]：" + returnObj.errorDetailInfos;
                            }
                        }
                    }
                }
                // Reached once every ID has been processed; IDs skipped for missing tables or rows
                // still end with this "1".
                res = "1";
            }
            return res;
        }

        /// <summary>
        /// 推送业财接口--收款
        /// </summary>
        /// <param name="paramString">ID,ID,ID</param>
        /// <returns></returns>
        public string PushReceiptForElralor(string paramString)
        {
            // Receipt endpoint uses item 3 of the same parameter group.
            string strUrl = new SystemParamValue().getParamValue("303534100", "3");

            int i = 0;
            string tokenmsg = "";
            if (i == 0)
            {
                tokenmsg = GetToken();
            }
            string res = "0";
            // As in the receivable push, an empty token ends the call with "0" before any ID is
            // read.
            if (tokenmsg == "")//获取Token失败
            {
                return res;
            }
            string[] idList = paramString.Split(',');
            if (idList.Length > 0)
            {
                foreach (string param in idList)
                {
                    //根据ID获取账单开票信息
                    ParameterList parms = new ParameterList();
                    parms.addParameter("@ID", SqlDbType.BigInt, 0, param);
                    // VoucherType 2 asks the shared bill procedure for receipt data.
                    parms.addParameter("@VoucherType", SqlDbType.Int, 0, 2);
                    DataSet dst = new DataSet();
                    DataSource.RunProc("Charge_API_GetBillService", parms, dst); //获取账单信息
                    if (dst.Tables.Count > 1 && dst.Tables[0].Rows.Count > 0)
                    {
                        DataTable dtBillMain = dst.Tables[0];
                        DataTable dtBillList = dst.Tables[1];
                        string VoucherBatchGuid = PublicFuction.CNullToStr(dtBillMain.Rows[0]["VoucherBatchGuid"]);
                        ReceiptBill pushBill = new ReceiptBill();//推送对象
                        PushReceipt msg = new PushReceipt();//推送单据类型对象
                        #region 拼接推送内容
                        msg.businessFinanceCorp = PublicFuction.CNullToStr(dtBillMain.Rows[0]["Dep_Code"]); //公司编码
                        msg.billDate = PublicFuction.CNullToDate(dtBillMain.Rows[0]["VoucherDate"]).ToString("yyyy-MM-dd"); //单据日期
                        msg.imageCode = PublicFuction.CNullToStr(dtBillMain.Rows[0]["VoucherBatchGuid"]); //影像流水号
                        // ybje and bbje both receive VoucherAmount, so the two header amounts are
                        // always equal.
                        msg.ybje = PublicFuction.CNullToStr(dtBillMain.Rows[0]["VoucherAmount"]); //凭证金额
                        msg.bbje= PublicFuction.CNullToStr(dtBillMain.Rows[0]["VoucherAmount"]); //凭证金额
                        // As in the receivable push, detail row 0 is read only when it exists,
                        // so an empty detail table is skipped by the row-count check.
                        msg.isSharedDocument = dtBillList.Rows.Count > 0 && PublicFuction.CNullToStr(dtBillList.Rows[0]["IsShare"]) == "1" ? "Y" : "N"; //是否共享单据
                        if (dtBillList.Rows.Count > 0)
                        {
                            List<PushReceiptDetailList> list = new List<PushReceiptDetailList>();
                            for (int j = 0; j < dtBillList.Rows.Count; j++)
                            {
                                PushReceiptDetailList detail = new PushReceiptDetailList();
                                detail.projectManagementRegional = PublicFuction.CNullToStr(dtBillList.Rows[j]["DepartmentName"]);//区域公司名称
                                detail.projectName = PublicFuction.CNullToStr(dtBillList.Rows[j]["HouseName"]);//房间名称
                                // Remark goes to kxlb here, whereas the receivable push sends it
                                // as costtype; the receipt DTO's costtype is left null.
                                detail.kxlb = PublicFuction.CNullToStr(dtBillList.Rows[j]["Remark"]);//备注
                                detail.chargeProject = PublicFuction.CNullToStr(dtBillList.Rows[j]["ChargeItemCode"]);//收费项目
                                // Settlement method is sent as the SquareTypeName text.
                                detail.settlementMethod = PublicFuction.CNullToStr(dtBillList.Rows[j]["SquareTypeName"]);
                                // dfbbje and dfybje both take TotalAmount, and dfbbwsje and
                                // dfybwsje below both take NotTaxAmount, so each pair always
                                // matches.
                                detail.dfbbje = PublicFuction.CNullToStr(dtBillList.Rows[j]["TotalAmount"]);//贷方金额
                                detail.dfybje = PublicFuction.CNullToStr(dtBillList.Rows[j]["TotalAmount"]);//贷方金额

                                // bbhl is fixed at "1.00" and currencyName at "人民币" for every row.
                                detail.bbhl = "1.00";
                                detail.currencyName = "人民币";
                                detail.dfbbwsje = PublicFuction.CNullToStr(dtBillList.Rows[j]["NotTaxAmount"]);//贷方本币税前金额
                                detail.dfybwsje = PublicFuction.CNullToStr(dtBillList.Rows[j]["NotTaxAmount"]);//贷方原币税前金额
                                detail.accnum = PublicFuction.CNullToStr(dtBillList.Rows[j]["BankAccount"]);//客账收款银行账户
                                // zy carries the row's PayBillNo.
                                detail.zy = PublicFuction.CNullToStr(dtBillList.Rows[j]["PayBillNo"]);//摘要（暂用支付流水号）
                                // Same conversion as the receivable push: a stored 6 becomes
                                // "0.06", a null becomes "0.00".
                                detail.taxRate = PublicFuction.CNullToStr(((dtBillList.Rows[j]["TaxRate"] == DBNull.Value ? 0m : Convert.ToDecimal(dtBillList.Rows[j]["TaxRate"])) / 100).ToString("#0.00"));//税率
                                detail.transactionObject = PublicFuction.CNullToStr(dtBillList.Rows[j]["CustomerType"]) == "2" ? PublicFuction.CNullToStr(dtBillList.Rows[j]["CustomerCode"]) : "业主";//客户名称
                                // ChargeItemID "0" sends "Y"; any other value, including empty,
                                // sends "N".
                                detail.sendNc = PublicFuction.CNullToStr(dtBillList.Rows[j]["ChargeItemID"]) == "0" ? "Y" : "N";//如果是押金为N
                                if (PublicFuction.CNullToStr(dtBillList.Rows[j]["CustomerType"]) == "1" || PublicFuction.CNullToStr(dtBillList.Rows[j]["CustomerType"]) == "个人客户")
                                {
                                    detail.transactionType = "1";
                                }
                                else
                                {
                                    detail.transactionType = "2";
                                }

                                list.Add(detail);
                            }
                            msg.xscEntityDetailList = list;
                            #endregion
                            pushBill.codeSet = "unicode";
                            pushBill.billSource = "XSC";
                            pushBill.patternType = "0";
                            // The only envelope value that differs from the receivable push.
                            pushBill.billType = "receipt";
                            pushBill.jsonObject = msg;
                            string strJson = JsonConvert.SerializeObject(pushBill);//推送参数
                            InsertSystemLog("推送销售收款单到财务接口-发送:" + strJson + ",Url:" + strUrl);
                            //POST方式传输
                            string returnMsg = DoHttpPost.DoPostJsonForELRALOR(strJson, strUrl, tokenmsg);
                            InsertSystemLog("推送销售收款单到财务接口-返回:" + returnMsg);
                            // The reply is parsed with the receivable return type, with the same
                            // bracket stripping and the same messageType "1" success test.
                            PushReceivableReturn returnObj = JsonConvert.DeserializeObject<PushReceivableReturn>(returnMsg.Replace("[", "").Replace("]", ""));

                            if (returnObj.messageType == "1")
                            {
                                parms = new ParameterList();
                                parms.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, VoucherBatchGuid);
                                parms.addParameter("@ID", SqlDbType.BigInt, 0, param);
                                parms.addParameter("@NcBillNo", SqlDbType.VarChar, 0, returnObj.billNo);
                                parms.addParameter("@IsPush", SqlDbType.Int, 0, 1);
                                DataSet dststr = new DataSet();
                                // Receipt outcomes go to Charge_API_PushCollectionBillService
                                // instead of the receivable status procedure, with the same
                                // parameters.
                                DataSource.RunProc("Charge_API_PushCollectionBillService", parms, dststr);


                                InsertSystemLog("推送销售收款单到财务接口成功:" + strJson);
                                DBLog.LogDebugTime("推送销售收款单到财务接口成功:" + strJson);
                                res = "1";
                                // Export uses ToExcelCollection here; the NeedCreateFile and
                                // IsPushExcel gating matches the receivable push.
                                if (NeedCreateFile(param) && IsPushExcel(param))
                                    ToExcelCollection(param);
                                //审核账单中心返回单据号
                                if (NeedCreateFile(param))
                                    SubmitReturnToNCCW(VoucherBatchGuid, "1"); 
                            }
                            else
                            {
                                //审核失败
                                if (returnObj.errorDetailInfos==null) { returnObj.errorDetailInfos = ""; }
                                if (returnObj.errorInfo == null) { returnObj.errorInfo = ""; }
                                // Stored below in NcBillNo with IsPush 0, as in the receivable
                                // push.
                                string errMsg = returnObj.errorDetailInfos + returnObj.errorInfo;

                                parms = new ParameterList();
                                parms.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, VoucherBatchGuid);
                                parms.addParameter("@ID", SqlDbType.BigInt, 0, param);
                                parms.addParameter("@NcBillNo", SqlDbType.VarChar, 0, errMsg);
                                parms.addParameter("@IsPush", SqlDbType.Int, 0, 0);
                                DataSet dststr = new DataSet();
                                DataSource.RunProc("Charge_API_PushCollectionBillService", parms, dststr);
                                InsertSystemLog("推送销售收款单到财务接口失败[" + PublicFuction.CNullToStr(dtBillList.Rows[0]["HouseName"]) + "]：" + returnObj.errorDetailInfos);

                                DBLog.LogDebugTime("推送销售收款单到财务接口失败[" + PublicFuction.CNullToStr(dtBillList.Rows[0]["HouseName"]) + "]：" + returnObj.errorDetailInfos);
                                // Returning here stops the batch; later IDs are not attempted.
                                return res = "推送销售收款单到财务接口失败[" + PublicFuction.CNullToStr(dtBillList.Rows[0]["HouseName"]) + "]：" + returnObj.errorDetailInfos;
                            }
                        }
                    }
                }
                // Set after every ID has been handled, including IDs skipped for missing data.
                res = "1";
            }


            return res;
        }

        /// <summary>
        /// Gets the bearer token with a GET to item 2 of parameter group 303534100 and returns it,
        /// or an empty string when anything fails.
        /// </summary>
        private string GetToken()
        {
            string strUrl = new SystemParamValue().getParamValue("303534100", "2");
            string token = "";
            try

            {

                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)WebRequest.Create(strUrl);
                // 20-second limit; a timeout throws and is caught below, giving "".
                request.Timeout = 20000;
                request.Method = "GET";
                request.KeepAlive = true;
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                // Logged only after a response arrives, so a failed request leaves just the
                // failure entry.
                InsertSystemLog("示例客户发送token接口：" + strUrl);

                StreamReader reader = new StreamReader(response.GetResponseStream());
                string str = reader.ReadToEnd();
                // Only the body length is logged, not the body itself.
                InsertSystemLog("示例客户获取token接口：已返回，长度" + str.Length);


                // The body must be a JSON object whose "data" member holds a "token" member; a
                // parse error falls to the catch.
                JObject json = JObject.Parse(str);
                JToken gettoken = json["data"];
                // A data value that renders as empty leaves token empty; a missing "data" key
                // leaves gettoken null, ToString throws and the catch returns "".
                if (gettoken.ToString() != string.Empty) token = gettoken["token"].ToString();

            }
            catch (Exception ex)
            {
                // Every failure is logged with the full exception text and swallowed, so callers
                // only see "".
                InsertSystemLog("示例客户获取token接口失败：" + ex.ToString());
            }
            return token;

        }
        /// <summary>
        /// 汉字转Unicode编码
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string GetUnicode(string text)
        {
            // Builds the escaped string one character at a time; a null text throws on
            // text.Length.
            string val = "";
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] > 32 && text[i] < 127)
                {
                    val += text[i].ToString();
                }
                else
                    val += string.Format("\\u{0:x4}", (int)text[i]);
            }
            return val;
        }



    }
}
