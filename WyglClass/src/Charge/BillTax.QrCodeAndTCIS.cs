/*
 * Issues electronic invoices through an HTTP invoicing service and records the results, along with
 * two helpers: one saves a QR-code image for an invoice and one stores an image name against an
 * issued bill. PostDZFPBillInfoTCIS drives the flow. It loads the tax settings for the bills, gets
 * a key from GetTCISToken, and builds the issue request with one of the two GetRequeset overloads.
 * It then posts that request, polls for the result, fetches the invoice file URL and saves the
 * outcome through SaveDzBillInfo. Whether a red (reversing) invoice or a normal one is issued
 * depends only on whether YFPHM is non-empty, which both PostDZFPBillInfoTCIS and GetRequeset
 * read. Every request and response is written to the system log with InsertSystemLog.
 */
using System.Data.SqlClient;
using System.Web;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using ThoughtWorks.QRCode.Codec;
using BelleRia;
using BelleRia.Ado;
using BelleRia.Base;
using System.Runtime.Serialization.Json;
using System.Text;
using System.IO;
using System.Threading;
using WyglClass.eliWebService;

namespace WyglClass.Charge
{
    public partial class BillTax
    {
        /// <summary>
        /// 电子发票需要显示的二维码图片
        /// </summary>
        /// <param name="enCodeString"></param>
        /// <returns></returns>
        private string DoCodeJPG(string enCodeString)
        {
            // Encodes the text as a QR code in byte mode with UTF-8, saves it as an image under
            // ~/dzfp/ and returns only the file name, not the full path, so callers store or build
            // URLs relative to that folder.
            QRCodeEncoder qrCodeEncoder = new QRCodeEncoder();

            qrCodeEncoder.QRCodeEncodeMode = QRCodeEncoder.ENCODE_MODE.BYTE;

            // Each QR module is drawn 3 pixels wide; a version 8 symbol is 49 modules a side (17 +
            // 4 × 8), so the code area is about 147 pixels before any border the encoder adds.
            qrCodeEncoder.QRCodeScale = 3;

            // The version is fixed rather than chosen from the input, so the text must fit a
            // version 8 symbol at error-correction level H.
            qrCodeEncoder.QRCodeVersion = 8;

            qrCodeEncoder.QRCodeErrorCorrect = QRCodeEncoder.ERROR_CORRECTION.H;
            System.Drawing.Bitmap image = qrCodeEncoder.Encode(enCodeString, System.Text.Encoding.UTF8);

            // The name is the current time in yyyyMMddHHmmss form, then the literal 0000, then a
            // random number from 1 to 9999, then .jpg.
            string filepath = DateTime.Now.ToString("yyyyMMddHHmmss") + "0000" + (new Random()).Next(1, 10000).ToString() + ".jpg";

            // MapPath goes through HttpContext.Current, so this method needs a current HTTP
            // request; the folder is created on first use.
            string FilePath = HttpContext.Current.Server.MapPath("~/dzfp/");
            if (!System.IO.Directory.Exists(FilePath))
            {
                System.IO.Directory.CreateDirectory(FilePath);
            }
            image.Save(FilePath + filepath);
            return filepath;
        }

        /// <summary>
        /// 更新电子发票图片数据
        /// </summary>
        /// <param name="BillNum"></param>
        /// <param name="BillCode"></param>
        /// <param name="BillType"></param>
        /// <param name="BillJPG"></param>
        public void UpdateCodeJPG(string BillNum, string BillCode, string BillType, string BillJPG)
        {
            // Passes DBID 0, which falls into the default-connection branch of the overload below.
            this.UpdateCodeJPG(BillNum, BillCode, BillType, BillJPG, 0);
        }
        /// <summary>
        /// 更新电子发票图片数据
        /// </summary>
        /// <param name="BillNum"></param>
        /// <param name="BillCode"></param>
        /// <param name="BillType"></param>
        /// <param name="BillJPG"></param>
        public void UpdateCodeJPG(string BillNum, string BillCode, string BillType, string BillJPG, int DBID)
        {
            // Writes the image name into the BillJPG column of the Bill_BillUsed row matched by
            // bill type, number and code together; null arguments become strings via CNullToStr,
            // and if nothing matches, no row changes.
            DataTable saveDattable = new DataTable();
            ParameterList saveParamlist = new ParameterList();

            saveParamlist.addParameter("@BillNum", SqlDbType.VarChar, 1000, BillNum.CNullToStr());
            saveParamlist.addParameter("@BillCode", SqlDbType.VarChar, 1000, BillCode.CNullToStr());
            saveParamlist.addParameter("@BillType", SqlDbType.VarChar, 10, BillType.CNullToStr());
            saveParamlist.addParameter("@BillJPG", SqlDbType.VarChar, 1000, BillJPG.CNullToStr());
            string UPDATESQL = "update Bill_BillUsed set BillJPG=@BillJPG  where BillType = @BillType and BillNum = @BillNum and BillCode = @BillCode";

            // Only a DBID above 1 routes to another database; 0 and 1 both use the default
            // DataSource connection.
            if (DBID > 1)
            {
                string ConnString = SubConnStringRouteByDBID(DBID);
                
                // The routed connection string from SubConnStringRouteByDBID is passed through
                // Decrypt before it is used to build the connection.
                SqlConnection conn = new SqlConnection(ConnString.Decrypt());
                DataSource.Execute(conn, UPDATESQL, saveParamlist);
            }
            else
            {
                DataSource.Execute(UPDATESQL, saveParamlist);
            }
        }
        /// <summary>
        /// 删除SessionID
        /// </summary>
        /// <param name="SessionID"></param>
        public void DeleteSessionID(string SessionID)
        {
            // Removes all Wygl_Charge_PaymentHelp rows with this session ID; the same SessionID is
            // what GetRequeset passes to Charge_Bill_DisplayForDZFP and what PostDZFPBillInfoTCIS
            // passes to SaveDzBillInfo.
            ParameterList deleteParamlist = new ParameterList();
            deleteParamlist.addParameter("@SessionID", SqlDbType.VarChar, 1000, SessionID.CNullToStr());
            string DELETESQL = "delete from Wygl_Charge_PaymentHelp where SessionID = @SessionID";
            DataSource.Execute(DELETESQL, deleteParamlist);
        }
        /// <summary>
        /// 生成电子发票 TCIS
        /// </summary>
        /// <param name="billTitle"></param>
        /// <param name="paymentIDs"></param>
        /// <param name="preIDs"></param>
        /// <param name="SessionID"></param>
        /// <returns></returns>
        public TCISDZFPResponse PostDZFPBillInfoTCIS(string billTitle, string paymentIDs, string preIDs, string SessionID)
        {
            string strLog = string.Empty;
            TCISDZFPResponse responseNsrmodel = new TCISDZFPResponse();

            //获取税控电子开票运维管理的参数
            HouseTaxInfo houseTaxInfo = new HouseTaxInfo();
            // Tax settings come from the payment IDs when any are given; only when paymentIDs is
            // null or empty are the pre-receipt IDs used instead.
            if (paymentIDs.CNullToStr() == "")
            {
                houseTaxInfo = GetHouseTaxSetting2(preIDs);
            }
            else
            {
                houseTaxInfo = GetHouseTaxSetting(paymentIDs);
            }

            //获取密钥
            ObjectResponse objectResponse = GetTCISToken(houseTaxInfo);

            SystemParamValue paramValue = new SystemParamValue();
            // The base URL of the invoicing service; when it is empty the method throws at the end
            // instead of calling the service.
            string strUri = paramValue.getParamValue("3035200605", "5");
            //开票查询间隔时间 (秒)，默认2秒
            int intervalTime = paramValue.getParamValue("3035200625", "1").CNullToInt() > 0 ? paramValue.getParamValue("3035200625", "1").CNullToInt() : 2;
            if (!string.IsNullOrEmpty(strUri))
            {

                Dictionary<string, string> paras = new Dictionary<string, string>();


                string openFPUrl = strUri + "/advSer/inv/openfp";
                string queryResultUrl = strUri + "/advSer/inv/queryKpResult";
                string getFpUrl = strUri + "/advSer/inv/getFp";
                // A red invoice posts to insertZf with only the original invoice code and number;
                // a normal invoice posts the full item list to openfp.
                if (YFPHM.CNullToStr() != "")//原发票号码不为空时表示开具红字票
                {
                    openFPUrl = strUri + "/advSer/inv/insertZf";
                    paras = GetRequeset(houseTaxInfo, objectResponse);
                }
                else
                {
                    paras = GetRequeset(houseTaxInfo, paymentIDs, preIDs, billTitle, objectResponse, SessionID);
                }

                // The issue response is logged and deserialized before any branch, so the returned
                // object holds this first response if polling is never reached.
                strLog = DoHttpPost.DoPost(paras, openFPUrl);
                InsertSystemLog("url:" + openFPUrl + ",发票抬头:" + billTitle + ",缴款明细ID:" + paymentIDs + ",预收款明细ID:" + preIDs + ",电子发票[开具电子发票]返回报文:" + strLog);
                responseNsrmodel = JsonConvert.DeserializeObject<TCISDZFPResponse>(strLog);
                //红票处理
                if (YFPHM.CNullToStr() != "")
                {
                    //红票查询
                    queryResultUrl = strUri + "/advSer/inv/queryZfList";
                    // Polling for the red invoice starts only when the service accepted the
                    // reversal with code 1; otherwise the insertZf response is returned as it came
                    // back and nothing is saved.
                    if (responseNsrmodel.code.CNullToInt() == 1)
                    {

                        // Asks for status-1 entries matching the original invoice code and number,
                        // first page of up to 10.
                        Dictionary<string, string> queryRequestHz = new Dictionary<string, string>();
                        queryRequestHz.Add("fpdm", YFPDM);
                        queryRequestHz.Add("fphm", YFPHM);
                        queryRequestHz.Add("status", "1");
                        queryRequestHz.Add("pageNo", "0");
                        queryRequestHz.Add("pageSize", "10");
                        queryRequestHz.Add("pkey", objectResponse.pkey);
                        try
                        {
                            TCISDZFPRResponse responseQuery = new TCISDZFPRResponse();

                            // Polls after sleeping intervalTime seconds each time, which blocks
                            // the calling thread; a code of 1 ends the loop early.
                            for (int i = 0; i < 5; i++)
                            {
                                Thread.Sleep(intervalTime * 1000);
                                strLog = DoHttpPost.DoPost(queryRequestHz, queryResultUrl);
                                InsertSystemLog("url:" + queryResultUrl + ",发票抬头:" + billTitle + ",缴款明细ID:" + paymentIDs + ",预收款明细ID:" + preIDs + ",电子发票[查询红字发票]返回报文:" + strLog);
                                responseQuery = JsonConvert.DeserializeObject<TCISDZFPRResponse>(strLog);
                                if (responseQuery.code.CNullToInt() == 1)
                                {
                                    i = 5;
                                }
                                else
                                {
                                    i++;
                                }
                            }
                            // On success only the first entry of the query result is used; its
                            // code and number identify the red invoice whose file is fetched.
                            if (responseQuery.code.CNullToInt() == 1)
                            {
                                Dictionary<string, string> getFpRequest = new Dictionary<string, string>();
                                getFpRequest.Add("fpdm", responseQuery.@object[0].fpdm);
                                getFpRequest.Add("fphm", responseQuery.@object[0].fphm);
                                getFpRequest.Add("nsrsbh", objectResponse.nsrsbh);
                                getFpRequest.Add("pkey", objectResponse.pkey);
                                GetfpRequest requestGetFp = new GetfpRequest();
                                requestGetFp.fpdm = responseQuery.@object[0].fpdm;
                                requestGetFp.fphm = responseQuery.@object[0].fphm;
                                requestGetFp.nsrsbh = objectResponse.nsrsbh;
                                requestGetFp.pkey = objectResponse.pkey;
                                string strRequest = JsonConvert.SerializeObject(requestGetFp);
                                TCISDZFPResponse responseGetFp = new TCISDZFPResponse();

                                InsertSystemLog("url:" + getFpUrl + ",发票抬头:" + billTitle + ",缴款明细ID:" + paymentIDs + ",预收款明细ID:" + preIDs + ",电子发票[提取发票电子版式文件]请求报文发票明细:" + strRequest);
                                strLog = DoHttpPost.DoPost(getFpRequest, getFpUrl);
                                InsertSystemLog("url:" + getFpUrl + ",发票抬头:" + billTitle + ",缴款明细ID:" + paymentIDs + ",预收款明细ID:" + preIDs + ",电子发票[提取发票电子版式文件]返回报文:" + strLog);
                                responseGetFp = JsonConvert.DeserializeObject<TCISDZFPResponse>(strLog);

                                // The result returned to the caller is rebuilt from the queried
                                // invoice code and number, and its code is forced to 3 even if the
                                // file fetch fails; the URL is filled in only when getFp returns
                                // code 1.
                                ObjectResponse objectResponse1 = new ObjectResponse();
                                objectResponse1.fpdm = responseQuery.@object[0].fpdm;
                                objectResponse1.fphm = responseQuery.@object[0].fphm;
                                //对responseNsrmodel赋值
                                responseNsrmodel.@object = objectResponse1;
                                //code状态为3处理对pdf的下载
                                responseNsrmodel.code = "3";
                                if (responseGetFp.code == "1")
                                {
                                    responseNsrmodel.url = responseGetFp.@object.url;
                                }
                                //保存发票数据
                                this.SaveDzBillInfo(houseTaxInfo.PrecinctID, paymentIDs, preIDs, SessionID, billTitle, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, YFPHM.CNullToStr(), requestGetFp.pkey, requestGetFp.nsrsbh, YFPDM.CNullToStr(), YFPHM.CNullToStr(), 1, 0);
                            }
                        }
                        catch (Exception)
                        {
                            // Any exception during polling, fetching or saving is caught here and
                            // the invoice is recorded with status 0 instead of 1.
                            this.SaveDzBillInfo(houseTaxInfo.PrecinctID, paymentIDs, preIDs, SessionID, billTitle, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, YFPHM.CNullToStr(), objectResponse.pkey, houseTaxInfo.TaxNo, YFPDM.CNullToStr(), YFPHM.CNullToStr(), 0, 0);
                        }
                    }
                }
                else
                {
                    // A normal invoice is polled only when openfp returned code 1 with an object;
                    // its id is the key used by queryKpResult.
                    if (responseNsrmodel.code.CNullToInt() == 1 && responseNsrmodel.@object != null)
                    {
                        queryKpResult queryKpResult = new queryKpResult();
                        queryKpResult.id = responseNsrmodel.@object.id.CNullToStr();
                        queryKpResult.nsrsbh = objectResponse.nsrsbh;
                        queryKpResult.pkey = objectResponse.pkey;
                        string strRequest = JsonConvert.SerializeObject(queryKpResult);
                        // The dictionary is what is posted; the serialized queryKpResult copy
                        // above is only written to the log.
                        Dictionary<string, string> queryResult = new Dictionary<string, string>();
                        queryResult.Add("id", responseNsrmodel.@object.id.CNullToStr());
                        queryResult.Add("nsrsbh", objectResponse.nsrsbh);
                        queryResult.Add("pkey", objectResponse.pkey);
                        // Code 4 keeps polling, with a sleep of intervalTime seconds before each
                        // request; any other code ends the loop, so responseNsrmodel holds the
                        // last poll's answer.
                        for (int i = 0; i < 10; i++)
                        {
                            Thread.Sleep(intervalTime * 1000);
                            InsertSystemLog("url:" + queryResultUrl + ",发票抬头:" + billTitle + ",缴款明细ID:" + paymentIDs + ",预收款明细ID:" + preIDs + ",电子发票[查询开票结果]请求报文发票明细:" + strRequest);
                            strLog = DoHttpPost.DoPost(queryResult, queryResultUrl);
                            responseNsrmodel = JsonConvert.DeserializeObject<TCISDZFPResponse>(strLog);
                            if (responseNsrmodel.code == "4")
                            {
                                i++;
                            }
                            else
                            {
                                i = 10;
                            }
                        }
                        // Only the last poll response is logged; the request is logged once per
                        // attempt inside the loop.
                        InsertSystemLog("url:" + queryResultUrl + ",发票抬头:" + billTitle + ",缴款明细ID:" + paymentIDs + ",预收款明细ID:" + preIDs + ",电子发票[查询开票结果]返回报文:" + strLog);
                        // The invoice file URL is fetched only when the last poll returned an
                        // object carrying fpdm and fphm; if getFp does not return code 1, url
                        // stays unset.
                        if (responseNsrmodel.@object != null)
                        {
                        Dictionary<string, string> getFpRequest = new Dictionary<string, string>();
                        getFpRequest.Add("fpdm", responseNsrmodel.@object.fpdm);
                        getFpRequest.Add("fphm", responseNsrmodel.@object.fphm);
                        getFpRequest.Add("nsrsbh", objectResponse.nsrsbh);
                        getFpRequest.Add("pkey", objectResponse.pkey);
                        GetfpRequest requestGetFp = new GetfpRequest();
                        requestGetFp.fpdm = responseNsrmodel.@object.fpdm;
                        requestGetFp.fphm = responseNsrmodel.@object.fphm;
                        requestGetFp.nsrsbh = objectResponse.nsrsbh;
                        requestGetFp.pkey = objectResponse.pkey;
                        strRequest = JsonConvert.SerializeObject(requestGetFp);
                        TCISDZFPResponse responseGetFp = new TCISDZFPResponse();


                        InsertSystemLog("url:" + getFpUrl + ",发票抬头:" + billTitle + ",缴款明细ID:" + paymentIDs + ",预收款明细ID:" + preIDs + ",电子发票[提取发票电子版式文件]请求报文发票明细:" + strRequest);
                        strLog = DoHttpPost.DoPost(getFpRequest, getFpUrl);
                        InsertSystemLog("url:" + getFpUrl + ",发票抬头:" + billTitle + ",缴款明细ID:" + paymentIDs + ",预收款明细ID:" + preIDs + ",电子发票[提取发票电子版式文件]返回报文:" + strLog);
                        responseGetFp = JsonConvert.DeserializeObject<TCISDZFPResponse>(strLog);


                        if (responseGetFp.code == "1")
                        {
                            responseNsrmodel.url = responseGetFp.@object.url;
                        }
                        }

                        // Code 3 from the final poll is the only case recorded with status 1;
                        // every other final code is saved with status 0. The memo comes from the
                        // request dictionary built by GetRequeset.
                        if (responseNsrmodel.code == "3")
                        {
                            //保存
                            this.SaveDzBillInfo(houseTaxInfo.PrecinctID, paymentIDs, preIDs, SessionID, billTitle, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, YFPHM.CNullToStr(), queryKpResult.id, queryKpResult.nsrsbh, queryKpResult.pkey, paras["memo"], 1, 0);
                        }
                        else
                        {
                            this.SaveDzBillInfo(houseTaxInfo.PrecinctID, paymentIDs, preIDs, SessionID, billTitle, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, YFPHM.CNullToStr(), queryKpResult.id, queryKpResult.nsrsbh, queryKpResult.pkey, paras["memo"], 0, 0);
                        }

                    }
                }

            }
            else
            {
                // Reached only when the service address parameter is empty, before anything is
                // posted.
                throw new Exception("获取电子发票失败：未设置税控电子开票服务器地址,参数[3035200605]");
            }
            // Returns the last response from the service, with url and, for red invoices, object
            // and code set as above.
            return responseNsrmodel;
        }
        /// <summary>
        /// 开具电子发票请求参数 TCIS
        /// </summary>
        /// <param name="houseTaxInfo"></param>
        /// <param name="paymentIDs"></param>
        /// <param name="preIDs"></param>
        /// <param name="billTitle"></param>
        /// <returns></returns>
        private Dictionary<string, string> GetRequeset(HouseTaxInfo houseTaxInfo, string paymentIDs, string preIDs, string billTitle, ObjectResponse objectResponse, string SessionID)
        {
            // Builds the openfp request for a normal invoice from the rows returned by
            // Charge_Bill_DisplayForDZFP; when the procedure's return code is not positive, an
            // empty dictionary is returned.
            SystemParamValue paramValue = new SystemParamValue();
            string strRequest = string.Empty;
            Dictionary<string, string> paras = new Dictionary<string, string>();
            int flag = 1;
            string memo = "";
            decimal totalIN = 0;
            decimal totalTAX = 0;
            decimal totalAll = 0;
            // When this parameter is 1, each row's PeriodCnt becomes the item quantity and
            // PriceUnit its unit; otherwise every row is one unit with no unit code.
            int IsFormulaCalc = paramValue.getParamValue("3035200605", "19").CNullToInt();
            TCISDZFPRequest requestNsrmodel = new TCISDZFPRequest();
            DataTable table = new DataTable();
            ParameterList list = new ParameterList();
            // The payment IDs, pre-receipt IDs and session ID are passed as unbounded strings
            // along with the current user; the procedure fills the table.
            list.addParameter("@PaymentIDs", SqlDbType.VarChar, 0, paymentIDs);
            list.addParameter("@SessionID", SqlDbType.VarChar, 0, SessionID);
            list.addParameter("@PreIDs", SqlDbType.VarChar, 0, preIDs);
            list.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            ReturnCode rCode = DataSource.RunProc("Charge_Bill_DisplayForDZFP", list, table);
            if (rCode.Code > 0)
            {
                //发票明细
                List<Spobj> spobjs = new List<Spobj>();
                foreach (DataRow item in table.Rows)
                {
                    // If YFPHM is set, a positive amount is negated here, so every row of a red
                    // invoice is treated as negative by the flag logic below.
                    decimal BillFund = item["BillFund"].CNullToDec();
                    //红字发票金额负数转正
                    if (BillFund > 0 && YFPHM.CNullToStr() != "")//原发票号码不为空时表示开具红字票
                    {
                        BillFund = 0 - BillFund;
                    }
                    // flag is set for each row. A row's quantity, tax and totals are multiplied by
                    // -1 only when that row's own amount is negative.
                    if (BillFund < 0)
                    {
                        flag = -1;
                    }
                    else
                    {
                        flag = 1;
                    }
                    // TaxRate is held as a percentage and sent as a fraction with two decimals;
                    // for example 13 becomes 0.13.
                    string taxRate = (item["TaxRate"].CNullToDec() / 100).ToString("0.00");
                    decimal count = 1;//乘数
                    string taxcode = ""; //计价单位字典码
                    if (IsFormulaCalc == 1)
                    {
                        count = item["PeriodCnt"].CNullToDec();
                        taxcode = item["PriceUnit"].CNullToStr();
                        // A row with no period count stays one unit, as without formula calculation.
                        if (count == 0) count = 1;

                    }
                    Spobj spobj = new Spobj();
                    spobj.spmc = item["ChargeItemName"].CNullToStr();
                    spobj.spbm = item["GoodsTaxNo"].CNullToStr();
                    spobj.ggxh = item["CalcDate"].CNullToStr();
                    spobj.dw = taxcode;
                    // Rows with a DummyMeterID above 0 send empty quantity and unit price, leaving
                    // only amount, rate and tax.
                    if (item["DummyMeterID"].CNullToInt() > 0)//虚拟表项目开发票单价与数量不用传入
                    {
                        spobj.sl = "";
                        spobj.dj = "";
                    }
                    else
                    {
                        spobj.sl = (flag * count).CNullToInt().ToString();//数量;
                        // The unit price is the tax-inclusive amount divided by the quantity,
                        // rounded to 8 places, for example 300 / 3 periods = 100.
                        spobj.dj = Math.Round((item["NotTaxAmount"].CNullToDec() + item["TaxAmount"].CNullToDec()) / count, 8).ToString();//单价
                    }
                    // The line amount is BillFund as it stands after the sign handling, while
                    // quantity and tax are signed through flag.
                    spobj.je = BillFund.ToString("0.00");//金额
                    spobj.slv = taxRate;
                    // Tax is signed by the row's own flag; for example a tax of 6 on a negative
                    // row is sent as -6.00.
                    spobj.se = (item["TaxAmount"].CNullToDec() * flag).ToString("0.00");//税额
                    spobjs.Add(spobj);

                    // The totals are signed per row, so negative rows reduce them; totalAll, the
                    // tax-inclusive sum, is sent as jehj.
                    totalIN += item["NotTaxAmount"].CNullToDec() * flag;
                    totalTAX += item["TaxAmount"].CNullToDec() * flag;
                    totalAll += (item["NotTaxAmount"].CNullToDec() + item["TaxAmount"].CNullToDec()) * flag;

                }
                //检查发票单笔金额限制
                if (houseTaxInfo.Quota > 0 && houseTaxInfo.Quota < Math.Abs(totalAll.ToString().CNullToDec()))
                {
                    // A positive Quota caps the absolute tax-inclusive total, so negative totals
                    // are checked too; for example Quota 10000 with totalAll -12000 fails, while
                    // Quota 0 disables the check.
                    throw new Exception("开具单笔电子发票金额最大不能超过" + houseTaxInfo.Quota);
                }
                //备注处理
                memo = BillRemark.CNullToStr();

                // The item list is sent as a JSON string inside one form field rather than as
                // separate fields.
                string strSpobjs = JsonConvert.SerializeObject(spobjs);

                paras.Add("xfnsrsbh", objectResponse.nsrsbh);
                paras.Add("gfnsrsbh", CustomerTaxCode.CNullToStr());
                paras.Add("gfmc", billTitle);
                paras.Add("gfyhmczh", CustomerBankAccount.CNullToStr());
                // The buyer address field comes from GetHouseList for the payment IDs with every >
                // character removed.
                paras.Add("gfdzdh", GetHouseList(paymentIDs, 0).CNullToStr().Replace(">", ""));
                paras.Add("jehj", totalAll.ToString());
                paras.Add("spobj", strSpobjs);
                paras.Add("phone", "");
                paras.Add("email", "");
                paras.Add("wechat", "");
                paras.Add("kpr", "");
                paras.Add("skr", "");
                paras.Add("fhr", "");
                paras.Add("memo", memo);
                paras.Add("pkey", objectResponse.pkey);
                paras.Add("type", "00XX0200");
                paras.Add("taxType", "1");


                // The TCISDZFPRequest copy mirrors the dictionary and is only serialized for the
                // log; the dictionary is what the caller posts, so a field changed in one must be
                // changed in the other.
                requestNsrmodel.xfnsrsbh = objectResponse.nsrsbh;
                requestNsrmodel.gfnsrsbh = CustomerTaxCode.CNullToStr();
                requestNsrmodel.gfmc = billTitle;
                requestNsrmodel.gfyhmczh = CustomerBankAccount.CNullToStr();
                requestNsrmodel.gfdzdh = GetHouseList(paymentIDs, 0).CNullToStr().Replace(">", "");
                requestNsrmodel.jehj = totalAll.ToString();
                requestNsrmodel.spobj = strSpobjs;
                requestNsrmodel.phone = "";
                requestNsrmodel.email = "";
                requestNsrmodel.wechat = "";
                requestNsrmodel.kpr = "";
                requestNsrmodel.skr = "";
                requestNsrmodel.fhr = "";
                requestNsrmodel.memo = memo;
                requestNsrmodel.pkey = objectResponse.pkey;
                requestNsrmodel.type = "00XX0200";
                requestNsrmodel.taxType = 1;

                strRequest = JsonConvert.SerializeObject(requestNsrmodel);
                InsertSystemLog("发票抬头:" + billTitle + ",缴款明细ID:" + paymentIDs + ",预收款明细ID:" + preIDs + ",电子发票[开具电子发票]请求报文发票明细:" + strRequest);
            }
            // The memo key is always present when rows were returned, and PostDZFPBillInfoTCIS
            // reads paras["memo"] when saving.
            return paras;
        }
        /// <summary>
        /// 开具红字发票请求参数 TCIS
        /// </summary>
        /// <param name="houseTaxInfo"></param>
        /// <param name="objectResponse"></param>
        /// <returns></returns>
        private Dictionary<string, string> GetRequeset(HouseTaxInfo houseTaxInfo, ObjectResponse objectResponse)
        {
            SystemParamValue paramValue = new SystemParamValue();
            string strRequest = string.Empty;
            Dictionary<string, string> paras = new Dictionary<string, string>();
            // Builds the insertZf request for a red invoice, which needs only the seller tax
            // number, key and the original invoice code and number held in YFPDM and YFPHM.
            TCISDZFPRequestHz requestNsrmodel = new TCISDZFPRequestHz();

            paras.Add("nsrsbh", objectResponse.nsrsbh);
            paras.Add("fpdm", YFPDM.CNullToStr());//原发票代码
            paras.Add("fphm", YFPHM.CNullToStr());//原发票号码
            paras.Add("pkey", objectResponse.pkey);

            requestNsrmodel.nsrsbh = objectResponse.nsrsbh;
            requestNsrmodel.fpdm = YFPDM.CNullToStr();
            requestNsrmodel.fphm = YFPHM.CNullToStr();
            requestNsrmodel.pkey = objectResponse.pkey;

            // As in the other overload, the model is serialized only for the log and the
            // dictionary is returned for posting.
            strRequest = JsonConvert.SerializeObject(requestNsrmodel);
            InsertSystemLog("电子发票[开具红字电子发票]请求报文发票明细:" + strRequest);

            return paras;
        }
        /// <summary>
        /// 获取电子发票请求密钥
        /// </summary>
        /// <returns></returns>
        public ObjectResponse GetTCISToken(HouseTaxInfo houseTaxInfo)
        {
            ObjectResponse objectResponse = new ObjectResponse();
            string strLog = "";
            string strAppid = string.Empty;
            string strAppkey = string.Empty;

            SystemParamValue paramValue = new SystemParamValue();
            //优先从物业配置的开票公司上的社会统一信用代码和密码，再从运维参数读取
            strAppid = houseTaxInfo.AppID;
            // The AppID and AppKey on the tax settings win; each is replaced from the system
            // parameters only when it is null or empty, and they are checked independently.
            strAppkey = houseTaxInfo.AppKey;
            if (string.IsNullOrEmpty(strAppid))
            {
                strAppid = paramValue.getParamValue("3035200605", "6");
            }
            if (string.IsNullOrEmpty(strAppkey))
            {
                strAppkey = paramValue.getParamValue("3035200605", "7");
            }
            // When the service address is empty, no request is made and an empty ObjectResponse is
            // returned; PostDZFPBillInfoTCIS then throws on the same empty address.
            string strUri = paramValue.getParamValue("3035200605", "5");
            if (!string.IsNullOrEmpty(strUri))
            {
                TCISDZFPResponse responseNsrmodel = new TCISDZFPResponse();
                string getTokenUrl = strUri + "/advSer/getToken";
                Dictionary<string, string> getTokenParas = new Dictionary<string, string>();
                getTokenParas.Add("appId", strAppid);
                getTokenParas.Add("appSecret", strAppkey);
                GetTokenRequest tokenRequestMdoel = new GetTokenRequest();
                tokenRequestMdoel.appId = strAppid;
                // Only the logged copy has its secret replaced with asterisks; the real secret
                // goes only in the posted dictionary.
                tokenRequestMdoel.appSecret = "******";
                string strRequest = JsonConvert.SerializeObject(tokenRequestMdoel);
                InsertSystemLog("url:" + getTokenUrl + ",电子发票[获取请求密钥]请求报文:" + strRequest);
                string strTcis = DoHttpPost.DoPost(getTokenParas, getTokenUrl);
                InsertSystemLog("url:" + getTokenUrl + ",电子发票[获取请求密钥]返回报文:" + strTcis);
                responseNsrmodel = JsonConvert.DeserializeObject<TCISDZFPResponse>(strTcis);
                // The key object is taken from map, not object, and only when code is 1 and map is
                // present; anything else throws with the service's message.
                if (responseNsrmodel.code == "1" && responseNsrmodel.map != null)
                {
                    objectResponse = responseNsrmodel.map;
                }
                else
                {
                    throw new Exception("获取电子发票请求密钥失败：" + responseNsrmodel.message);
                }
            }
            return objectResponse;
        }

        /// <summary>
        /// 生成电子发票 A9
        /// </summary>
        /// <param name="FPQQLSH">发票请求流水号(12位)。如果为空则服务内部按照规则生成</param>
        /// <param name="billTitle">发票抬头</param>
        /// <param name="paymentIDs">付款明细ID</param>
        /// <param name="preIDs">预收款明细ID</param>
        public ReturnElectronice PostDZFPBillInfA9(string FPQQLSH, string billTitle, string paymentIDs, string preIDs, string SessionID)
        {
            // Passes 0 as the last argument, the same pattern UpdateCodeJPG uses for its DBID
            // overload.
            return this.PostDZFPBillInfA9(FPQQLSH, billTitle, paymentIDs, preIDs, SessionID, 0);
        }
    }
}
