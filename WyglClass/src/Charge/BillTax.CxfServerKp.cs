/*
 * Issues an electronic invoice through a remote invoicing service, and later fetches the invoice's
 * file link. PostDZFPBillInfoCxfServerKp works in order: it reads the tax settings for the payment
 * or prepayment IDs and loads the bill rows through a stored procedure. It turns each row into a
 * detail line plus a remark fragment and saves a pending record. It then posts the encrypted order
 * and, once the order is accepted, polls the query endpoint for the result. Instance members such
 * as YFPDM, YFPHM, BillRemark, MobilePhone and the customer tax fields feed the order, and a
 * non-empty YFPHM makes the whole request negative. GetPDF picks a provider from a system
 * parameter and writes the returned link into the Bill_BillUsed row, using EscapeSqlString for the
 * SQL text.
 */
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using Newtonsoft.Json;

namespace WyglClass.Charge
{
    public partial class BillTax
    {
        #region 电子发票-高新寄蜂接口
        /// <summary>
        /// 高新寄蜂
        /// 开具票据信息
        /// </summary>
        public QueryElectricKpResult PostDZFPBillInfoCxfServerKp(string FPQQLSH, string billTitle, string paymentIDs, string preIDs, string SessionID, int DBID, int IsAlipayCharge)
        {
            // The rows are built into two parallel collections. list is saved locally through
            // SaveBillDetail, while detail goes into the outgoing order; both carry the same name,
            // price, quantity and signed amounts.
            List<BillDetail> list = new List<BillDetail>();
            string postData = string.Empty;
            string reqJson = string.Empty;
            // root carries the invoice body and order wraps it with the key. The two result
            // objects are created up front so the catch block can read the issue status even when
            // a failure comes before any reply.
            CxfServerKpOrderSync root = new CxfServerKpOrderSync();
            CxfServerKpOrder order = new CxfServerKpOrder();
            List<CxfServerKpDetail> detail = new List<CxfServerKpDetail>();
            CxfServerKpResult cxfServerKpResult = new CxfServerKpResult();
            QueryElectricKpResult queryElectricKpResult = new QueryElectricKpResult();
            HouseTaxInfo houseTaxInfo = new HouseTaxInfo();
            //获取配置信息
            if (BelleRia.Base.PublicFuction.CNullToStr(paymentIDs) == "")
            {
                // With no payment IDs, the settings come from the prepayment IDs instead; both
                // lookups also take DBID.
                houseTaxInfo = GetHouseTaxSetting2(preIDs, DBID);
            }
            else
            {
                houseTaxInfo = GetHouseTaxSetting(paymentIDs, DBID);
            }

            string appKey = string.Empty;
            BelleRia.Ado.SystemParamValue sysUtil = new BelleRia.Ado.SystemParamValue();
            // A key on the tax settings wins. The system parameter is read only when that key is
            // null or empty.
            appKey = houseTaxInfo.AppKey;
            if (string.IsNullOrEmpty(appKey))
            {
                appKey = sysUtil.getParamValue("3035200605", "7");//开票秘钥
            }
            // Both endpoints share this base address: one issues the order and the other queries
            // its state. Without the address, the method throws before any bill rows are loaded.
            string taxrateUrl = sysUtil.getParamValue("3035200605", "5");
            string url = "";
            string urlQueryElectricKp = "";
            if (!string.IsNullOrEmpty(taxrateUrl))//请求地址
            {
                url = taxrateUrl + "/cxfKp/cxfServerKpOrderSync.action";
                urlQueryElectricKp = taxrateUrl + "/ecOd/queryElectricKp.action";
            }
            else
            {
                throw new Exception("未设置税控电子开票服务器地址,参数[3035200605]");
            }
            // This check runs after the fallback, so it throws only when both the settings key and
            // the parameter are empty.
            if (string.IsNullOrEmpty(appKey))
            {
                throw new Exception("未设置税控电子开票秘钥");
            }
            //是否发票发送至商品明细
            string isListing = BelleRia.Base.PublicFuction.CNullToStr(sysUtil.getParamValue("303534090", "1"));
            //是否使用实际的商品数量和单价
            int isUseShuLian = BelleRia.Base.PublicFuction.CNullToInt(sysUtil.getParamValue("3035200605", "19"));

            // num is the sign multiplier applied to every amount and quantity: 1 for a normal
            // invoice, -1 for a negative one. invType is the kptype sent along with it, and num8
            // holds the local record ID returned by SaveDzBillInfo.
            int num = 1;
            // fpmx collects one remark fragment per row, each ending in a semicolon. The three
            // sums are signed totals, and only hjje is checked, against the quota.
            string fpmx = "";
            decimal notTaxAmountSum = 0;
            decimal taxAmountSum = 0;
            decimal hjje = 0;
            string invType = "1";
            string remark = "";
            long num8 = 0;
            try
            {
                DataTable dtbl = new DataTable();
                BelleRia.Base.ReturnCode retCode = new BelleRia.Base.ReturnCode();
                BelleRia.Base.ParameterList list2 = new BelleRia.Base.ParameterList();
                list2.addParameter("@PaymentIDs", SqlDbType.VarChar, 0, paymentIDs);
                list2.addParameter("@SessionID", SqlDbType.VarChar, 0x3e8, SessionID);
                list2.addParameter("@PreIDs", SqlDbType.VarChar, 0, preIDs);
                list2.addParameter("@UserID", SqlDbType.BigInt, 0, BelleRia.Ado.SystemUsers.UserID);
                // A DBID above 1 selects a routed database: its stored connection string is
                // decrypted and the procedure runs on that connection. Other values use the
                // default source.
                if (DBID > 1)
                {
                    string decStr = SubConnStringRouteByDBID(DBID);
                    SqlConnection connection = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(decStr));
                    retCode = BelleRia.DataSource.RunProc(connection, "Charge_Bill_DisplayForDZFP", list2, dtbl);
                }
                else
                {
                    retCode = BelleRia.DataSource.RunProc("Charge_Bill_DisplayForDZFP", list2, dtbl);
                }
                // A return code of 0 or less skips the row loop. detail then stays empty and all
                // totals stay zero, yet the method still goes on to save and send.
                if (retCode.Code > 0)
                {
                    // A value of 0 here drops the calculation date from every goods name.
                    int ISShowCalcNum = IsShowCalc2();
                    // The same sign check as in the loop below runs over all rows first, so the
                    // sign multiplier is settled before any row is built.
                    foreach (DataRow scanRow in dtbl.Rows)
                    {
                        decimal scanFund = BelleRia.Base.PublicFuction.CNullToDec(scanRow["BillFund"]);
                        if ((scanFund < 0) || ((scanFund > 0) && (BelleRia.Base.PublicFuction.CNullToStr(this.YFPHM) != "")))
                        {
                            num = -1;
                            invType = "2";
                        }
                    }
                    // row and dtbl.Rows[j] are the same row; the template code below reads it
                    // through either name.
                    for (int j = 0; j < dtbl.Rows.Count; j++)
                    {
                        DataRow row = dtbl.Rows[j];
                        CxfServerKpDetail item = new CxfServerKpDetail();
                        // num4 only decides the sign. The amounts sent below are read again from
                        // NotTaxAmount and TaxAmount and multiplied by num.
                        decimal num4 = BelleRia.Base.PublicFuction.CNullToDec(row["BillFund"]);
                        if ((num4 > 0) && (BelleRia.Base.PublicFuction.CNullToStr(this.YFPHM) != ""))
                        {
                            num4 = 0 - num4;
                        }
                        // One negative row switches the whole request to kind "2" and sets the
                        // sign multiplier num to -1. Every row, earlier or later, is then
                        // multiplied by -1, and num never goes back to 1 for the rest of the loop.
                        if (num4 < 0)
                        {
                            num = -1;
                            invType = "2";
                        }
                        // The rate column is a percentage and is sent as a fraction; for example,
                        // 6 becomes "0.06".
                        string str4 = (BelleRia.Base.PublicFuction.CNullToDec(row["TaxRate"]) / 100M).ToString("0.00");
                        // This is the gross line amount with tax included: NotTaxAmount 94.34 plus
                        // TaxAmount 5.66 gives "100.00", or "-100.00" when num is -1.
                        string str5 = ((BelleRia.Base.PublicFuction.CNullToDec(row["NotTaxAmount"]) + BelleRia.Base.PublicFuction.CNullToDec(row["TaxAmount"])) * num).ToString("0.00");
                        // num5 is the unsigned gross. The unit price is derived from it, so the
                        // price stays positive while the quantity carries the sign.
                        decimal num5 = BelleRia.Base.PublicFuction.CNullToDec(row["NotTaxAmount"]) + BelleRia.Base.PublicFuction.CNullToDec(row["TaxAmount"]);
                        // The name defaults to the item name plus the calculation date; either of
                        // the two checks below reverts it to the bare item name.
                        item.goodsname = BelleRia.Base.PublicFuction.CNullToStr(row["ChargeItemName"]) + BelleRia.Base.PublicFuction.CNullToStr(row["CalcDate"]);
                        if (ISShowCalcNum == 0)
                        {
                            item.goodsname = BelleRia.Base.PublicFuction.CNullToStr(row["ChargeItemName"]);
                        }
                        if (BelleRia.Base.PublicFuction.CNullToStr(dtbl.Rows[j]["CalcDate"]) == "-")
                        {
                            item.goodsname = BelleRia.Base.PublicFuction.CNullToStr(row["ChargeItemName"]);
                        }
                        // Names are cut to their first 40 characters, and the cut name is used
                        // both in the order and in the saved detail.
                        if (item.goodsname.Length > 40)
                        {
                            item.goodsname = item.goodsname.Substring(0, 40);
                        }
                        // Without the quantity setting, each row is one unit priced at its full
                        // gross amount.
                        decimal num6 = 1M;
                        string priceUnit = "";
                        if (isUseShuLian == 1)
                        {
                            num6 = BelleRia.Base.PublicFuction.CNullToDec(row["PeriodCnt"]);
                            priceUnit = BelleRia.Base.PublicFuction.CNullToStr(row["PriceUnit"]);
                            // A row with no period count stays one unit.
                            if (num6 == 0) num6 = 1M;
                        }
                        // Example with PeriodCnt 3, gross 100 and num -1: the quantity is -3 and
                        // the price is 100/3 rounded to 8 places, 33.33333333. Quantity times
                        // price therefore matches the signed gross to within rounding.
                        item.num = (num6 * num).ToString();
                        item.price = System.Math.Round((decimal)(num5 / num6), 8).ToString();
                        // These line fields are fixed values; of the remaining fields, only spbm
                        // comes from the row.
                        item.hsbz = "1";
                        item.taxrate = str4;
                        item.spec = "";
                        item.unit = priceUnit;
                        item.spbm = BelleRia.Base.PublicFuction.CNullToStr(row["GoodsTaxNo"]);
                        item.zsbm = "";
                        item.fphxz = "0";
                        item.yhzcbs = "0";
                        item.zzstsgl = "";
                        item.lslbs = "";
                        // The net and tax parts are signed the same way as the gross, so
                        // taxfreeamt plus tax equals taxamt before each is formatted to two
                        // places.
                        item.taxfreeamt = (BelleRia.Base.PublicFuction.CNullToDec(row["NotTaxAmount"]) * num).ToString("0.00");
                        item.tax = (BelleRia.Base.PublicFuction.CNullToDec(row["TaxAmount"]) * num).ToString("0.00");
                        item.taxamt = str5;
                        detail.Add(item);
                        // str8 starts from the configured remark template, and its bracketed
                        // placeholders are filled from this row.
                        string str8 = isListing;
                        // A row with meter usage fills the reading placeholder with the last,
                        // current and used readings. Otherwise the placeholder is removed together
                        // with one neighbouring comma, the leading comma first, so no empty entry
                        // remains.
                        if (BelleRia.Base.PublicFuction.CNullToDec(dtbl.Rows[j]["UseDegrees"]) > 0M)
                        {
                            string newValue = str8;
                            string[] textArray6 = new string[] { "上期读数:", BelleRia.Base.PublicFuction.CNullToDec(dtbl.Rows[j]["LastReadDegree"]).ToString("0.00"), ",本期读数:", BelleRia.Base.PublicFuction.CNullToDec(dtbl.Rows[j]["CurrentReadDegree"]).ToString("0.00"), ",使用度数:", BelleRia.Base.PublicFuction.CNullToDec(dtbl.Rows[j]["UseDegrees"]).ToString("0.00") };
                            str8 = newValue.Replace("[仪表读数]", string.Concat(textArray6));
                        }
                        else if (str8.Contains(",[仪表读数]"))
                        {
                            str8 = str8.Replace(",[仪表读数]", "");
                        }
                        else
                        {
                            str8 = str8.Replace("[仪表读数],", "");
                        }
                        // When the item shows its period and the template has no separate period
                        // placeholder, the period is appended to the item name so it still
                        // appears. When a period placeholder exists, the period goes there instead
                        // and is not shown twice.
                        if ((this.IsShowCalc(BelleRia.Base.PublicFuction.CNullToStr(dtbl.Rows[j]["ChargeItem"])) == 1) && !str8.Contains("[计费周期]"))
                        {
                            str8 = str8.Replace("[收费项目]", BelleRia.Base.PublicFuction.CNullToStr(dtbl.Rows[j]["ChargeItemName"]) + BelleRia.Base.PublicFuction.CNullToStr(dtbl.Rows[j]["CalcDate"]));
                        }
                        else
                        {
                            str8 = str8.Replace("[收费项目]", BelleRia.Base.PublicFuction.CNullToStr(dtbl.Rows[j]["ChargeItemName"]));
                        }
                        str8 = str8.Replace("[计费周期]", BelleRia.Base.PublicFuction.CNullToStr(dtbl.Rows[j]["CalcDate"]));
                        // The price is inserted as stored, while area or usage and amount are
                        // formatted to two places. The amount is the raw BillFund, not the signed
                        // value sent in the order.
                        str8 = str8.Replace("[单价]", "单价:" + BelleRia.Base.PublicFuction.CNullToStr(dtbl.Rows[j]["Price"]));
                        str8 = str8.Replace("[面积/用量]", "面积/用量:" + BelleRia.Base.PublicFuction.CNullToDec(dtbl.Rows[j]["Amount"]).ToString("0.00"));
                        str8 = str8.Replace("[面积]", "面积:" + BelleRia.Base.PublicFuction.CNullToDec(dtbl.Rows[j]["Amount"]).ToString("0.00"));
                        str8 = str8.Replace("[金额]", "金额:" + BelleRia.Base.PublicFuction.CNullToDec(dtbl.Rows[j]["BillFund"]).ToString("0.00"));

                        // Only the first row keeps the full property name placeholder, so the
                        // remark built below fills it at most once.
                        if (j > 0)
                        {
                            str8 = str8.Replace("[房产全称],", "");
                        }
                        // Example: fragments A and B give "A;B;". The trailing semicolon is
                        // removed when fpmx becomes the remark.
                        fpmx = fpmx + str8 + ";";
                        notTaxAmountSum += BelleRia.Base.PublicFuction.CNullToDec(row["NotTaxAmount"]) * num;
                        taxAmountSum += BelleRia.Base.PublicFuction.CNullToDec(row["TaxAmount"]) * num;
                        hjje += ((BelleRia.Base.PublicFuction.CNullToDec(row["NotTaxAmount"]) + BelleRia.Base.PublicFuction.CNullToDec(row["TaxAmount"]))) * num;

                        // The local detail copies the strings sent in the order, so the saved
                        // price and quantity match what was issued.
                        BillDetail item2 = new BillDetail();
                        item2.GoodsTaxNo = BelleRia.Base.PublicFuction.CNullToStr(row["GoodsTaxNo"]);
                        item2.SPMC = item.goodsname;
                        item2.XMDJ = item.price;
                        item2.XMSL = item.num;
                        item2.NotTaxAmount = BelleRia.Base.PublicFuction.CNullToDec(row["NotTaxAmount"]) * num;
                        item2.TaxAmount = BelleRia.Base.PublicFuction.CNullToDec(row["TaxAmount"]) * num;
                        item2.TaxRate = BelleRia.Base.PublicFuction.CNullToDec(row["TaxRate"]);
                        list.Add(item2);
                    }
                }

                // A quota of 0 or less disables this check. Otherwise the absolute total is
                // compared, so a total of -12000 fails a quota of 10000 just as a positive 12000
                // would.
                if ((houseTaxInfo.Quota > 0M) && (houseTaxInfo.Quota < System.Math.Abs(hjje)))
                {
                    throw new Exception("开具单笔电子发票金额最大不能超过" + houseTaxInfo.Quota);
                }
                //支付宝的备注需要拿到房产全称，替换其中的[房产全称],
                if (BelleRia.Base.PublicFuction.CNullToStr(paymentIDs) != "" && BelleRia.Base.PublicFuction.CNullToStr(this.BillRemark) == "" && IsAlipayCharge == 1)
                {
                    // The built fragments become the remark only for payment-based Alipay issues
                    // that have no remark set on the instance; every other case takes BillRemark
                    // as given.
                    if (fpmx != "")
                    {
                        remark = fpmx.Substring(0, fpmx.Length - 1);
                    }
                    // Replace covers every occurrence of the placeholder with its comma, although
                    // after the loop only the first fragment can still hold one.
                    remark = remark.Replace("[房产全称],", GetHouseList(paymentIDs, DBID) + ";");
                }
                else
                {
                    remark = BelleRia.Base.PublicFuction.CNullToStr(this.BillRemark);
                }

                // A negative invoice replaces any remark with a reference to the original invoice:
                // the code is padded to 12 digits and the number to 8, so code "123" becomes
                // "000000000123".
                if (num == -1)
                {
                    remark = "对应正数发票代码:" + BelleRia.Base.PublicFuction.CNullToStr(this.YFPDM).PadLeft(12, '0') + "号码:" + BelleRia.Base.PublicFuction.CNullToStr(this.YFPHM).PadLeft(8, '0');
                }

                // The remark is capped at 100 characters, and the capped text is both sent and
                // saved.
                if (remark.Length > 100)
                {
                    remark = remark.Substring(0, 100);
                }
                // This trims the MobilePhone member itself, so the shortened value stays on the
                // instance after the call.
                if (BelleRia.Base.PublicFuction.CNullToStr(MobilePhone).Length > 13)
                {
                    MobilePhone = BelleRia.Base.PublicFuction.CNullToStr(MobilePhone).Substring(0, 13);
                }

                // order carries the key as identity and wraps root, the invoice body; root.detail
                // points at the lines built above.
                order.identity = appKey;
                root.buyername = BelleRia.Base.PublicFuction.CNullToStr(billTitle);
                root.taxnum = BelleRia.Base.PublicFuction.CNullToStr(CustomerTaxCode);
                // An empty phone is sent as "1".
                root.phone = BelleRia.Base.PublicFuction.CNullToStr(MobilePhone) == "" ? "1" : BelleRia.Base.PublicFuction.CNullToStr(MobilePhone);
                root.address = BelleRia.Base.PublicFuction.CNullToStr(CustomerAddressPhone);
                root.account = BelleRia.Base.PublicFuction.CNullToStr(CustomerBankAccount);
                root.orderno = FPQQLSH;
                root.invoicedate = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // Each signer name falls back in two steps: the configured name if set, otherwise
                // the logged-in user's name when a user ID is set, otherwise "admin".
                root.clerk = BelleRia.Base.PublicFuction.CNullToStr(KPRUserName) == ""
                    ? BelleRia.Ado.SystemUsers.UserID > 0
                    ? BelleRia.Ado.SystemUsers.UserName
                    : "admin"
                    : BelleRia.Base.PublicFuction.CNullToStr(KPRUserName);
                root.payee = BelleRia.Base.PublicFuction.CNullToStr(SKRUserName) == ""
                    ? BelleRia.Ado.SystemUsers.UserID > 0
                    ? BelleRia.Ado.SystemUsers.UserName
                    : "admin"
                    : BelleRia.Base.PublicFuction.CNullToStr(SKRUserName);
                root.checker = BelleRia.Base.PublicFuction.CNullToStr(FHRUserName) == ""
                    ? BelleRia.Ado.SystemUsers.UserID > 0
                    ? BelleRia.Ado.SystemUsers.UserName
                    : "admin"
                    : BelleRia.Base.PublicFuction.CNullToStr(FHRUserName);
                // The seller fields come from the tax settings; the bank name and bank number are
                // joined with no separator.
                root.saleaccount = houseTaxInfo.BankName + houseTaxInfo.BankNo;
                root.salephone = houseTaxInfo.LinkPhone;
                root.saleaddress = houseTaxInfo.Address;
                root.saletaxnum = houseTaxInfo.TaxNo;
                root.kptype = invType;
                root.message = remark;
                // The original code and number are sent padded only when they are set; otherwise
                // they are sent empty.
                root.fpdm = BelleRia.Base.PublicFuction.CNullToStr(this.YFPDM) != "" ? BelleRia.Base.PublicFuction.CNullToStr(this.YFPDM).PadLeft(12, '0') : ""; 
                root.fphm = BelleRia.Base.PublicFuction.CNullToStr(this.YFPHM) != "" ? BelleRia.Base.PublicFuction.CNullToStr(this.YFPHM).PadLeft(8, '0') : "";
                root.tsfs = "-1";
                root.email = "";
                root.qdbz = "0";
                root.qdxmmc = "";
                root.telephone = "";
                root.dkbz = "0";
                root.deptid = houseTaxInfo.AppDepartment;
                root.clerkid = "";
                root.detail = detail;
                order.order = root;
                num8 = 0;
                // A pending record is saved before anything is sent, with an empty provider serial
                // and flag 0. Its ID lets the detail rows be stored and a failure be recorded
                // against it. An ID of 0 or less skips the detail save but not the request.
                num8 = SaveDzBillInfo(houseTaxInfo.PrecinctID, paymentIDs, preIDs, SessionID, billTitle, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, "", FPQQLSH, houseTaxInfo.TaxNo, appKey, remark, 0, DBID);
                if (num8 > 0)
                {
                    SaveBillDetail(list, num8, DBID);
                }
                // The body is serialized, encrypted and posted as the urlencoded order field. The
                // logs get the body with the key replaced by asterisks, once as text and once
                // through the same encryption.
                postData = JsonConvert.SerializeObject(order);
                string logData = postData.Replace(appKey, "******");
                dbLog.LogMessage("电子发票开票请求:" + url + "?order=" + logData);
                InsertSystemLog("电子发票开票请求:" + url + "?order=" + logData);
                dbLog.LogMessage("电子发票开票请求:" + url + "?order=" + new com.aisino.DESDZFP().Encrypt(logData));
                InsertSystemLog("电子发票开票请求:" + url + "?order=" + new com.aisino.DESDZFP().Encrypt(logData));
                reqJson = BelleRia.Base.DoHttpPost.DoPostUrlencoded("order=" + new com.aisino.DESDZFP().Encrypt(postData), url);
                dbLog.LogMessage("电子发票开票返回:" + reqJson);
                InsertSystemLog("电子发票开票返回:" + reqJson);
                // Only status "0000" counts as accepted; any other status marks the record as
                // failed and throws.
                cxfServerKpResult = JsonConvert.DeserializeObject<CxfServerKpResult>(reqJson);
                if (cxfServerKpResult.status == "0000")
                {
                    dbLog.LogMessage("电子发票开票请求:" + url + "?order=" + logData);
                    InsertSystemLog("电子发票开票请求:" + url + "?order=" + logData + ",流水号:" + FPQQLSH + ",缴款明细ID:" + paymentIDs + ",预收款明细ID:" + preIDs + ",电子发票请求成功:" + cxfServerKpResult.message + ",发票请求流水号" + cxfServerKpResult.fpqqlsh);
                    // The query asks by the provider's serial from the reply, not by the local
                    // FPQQLSH.
                    QueryElectricKp query = new QueryElectricKp();
                    query.identity = appKey;
                    List<string> fpqqlshlist = new List<string>();
                    fpqqlshlist.Add(cxfServerKpResult.fpqqlsh);
                    query.fpqqlsh = fpqqlshlist;
                    postData = JsonConvert.SerializeObject(query);
                    logData = postData.Replace(appKey, "******");
                    // The wait between polls is in seconds: the system parameter's value when it
                    // is positive, otherwise 2.
                    int tt_WaitTime = BelleRia.Base.PublicFuction.CNullToInt(sysUtil.getParamValue("3035200625", "1")) > 0 ? BelleRia.Base.PublicFuction.CNullToInt(sysUtil.getParamValue("3035200625", "1")) : 2;//开票查询时间
                    // Both the loop step and the extra increment after a failed poll advance i, so
                    // i takes the values 0, 2, 4, 6, 8 and 10. That gives up to six queries, each
                    // followed by a wait when the invoice is not ready; setting i to 11 stops the
                    // loop at once on status "2".
                    for (int i = 0; i < 11; i++)
                    {
                        reqJson = BelleRia.Base.DoHttpPost.DoPostUrlencoded("order=" + new com.aisino.DESDZFP().Encrypt(postData), urlQueryElectricKp);
                        dbLog.LogMessage("电子发票开票返回:" + reqJson);
                        InsertSystemLog("电子发票开票返回:" + reqJson);
                        queryElectricKpResult = JsonConvert.DeserializeObject<QueryElectricKpResult>(reqJson);
                        // The first list entry is read as the invoice for this request.
                        if (queryElectricKpResult.result == "success" && BelleRia.Base.PublicFuction.CNullToStr(queryElectricKpResult.list[0].c_status) == "2")
                        {
                            i = 11;//成功立马结束
                        }
                        else
                        {
                            Thread.Sleep(tt_WaitTime * 1000);
                            i++;
                        }
                    }
                    // The two branches differ only in what they log; the stored state is decided
                    // further below.
                    if (queryElectricKpResult.result == "success")
                    {
                        dbLog.LogMessage("电子发票查询请求:" + urlQueryElectricKp + "?order=" + logData);
                        InsertSystemLog("电子发票查询请求:" + urlQueryElectricKp + "?order=" + logData + ",流水号:" + FPQQLSH + ",缴款明细ID:" + paymentIDs + ",预收款明细ID:" + preIDs + ",电子发票请求成功:" + queryElectricKpResult.errorMsg + ",发票请求流水号" + cxfServerKpResult.fpqqlsh);
                    }
                    else
                    {
                        dbLog.LogMessage("电子发票查询请求:" + urlQueryElectricKp + "?order=" + logData);
                        InsertSystemLog("电子发票查询请求:" + urlQueryElectricKp + "?order=" + logData + ",流水号:" + FPQQLSH + ",缴款明细ID:" + paymentIDs + ",预收款明细ID:" + preIDs + ",电子发票请求失败:" + queryElectricKpResult.errorMsg + ",发票请求流水号" + cxfServerKpResult.fpqqlsh);
                    }
                }
                else
                {
                    dbLog.LogMessage("电子发票开票请求:" + url + "?order=" + logData);
                    InsertSystemLog("电子发票开票请求:" + url + "?order=" + logData + ",流水号:" + FPQQLSH + ",缴款明细ID:" + paymentIDs + ",预收款明细ID:" + preIDs + ",电子发票请求失败:" + cxfServerKpResult.message);
                    // The failed reply's message and status are recorded on the pending record.
                    // The throw then reaches the catch below, which rethrows because the status is
                    // not "0000".
                    DoFailDzBill(num8, DBID, cxfServerKpResult.message + "[" + cxfServerKpResult.status + "]");
                    throw new Exception("航信错误：" + cxfServerKpResult.message + "[" + cxfServerKpResult.status + "]" + this.skMessage);
                }
                // The caller gets the seller tax number and the key on the result, alongside the
                // query reply.
                queryElectricKpResult.taxNo = houseTaxInfo.TaxNo;
                queryElectricKpResult.identity = appKey;
                // When an invoice number came back, the record is saved again with the provider
                // serial and flag 1. If the order was accepted but no number came back, the record
                // is saved with flag 0, the result is still reported as success, and the session
                // is deleted.
                if ((queryElectricKpResult.result == "success") && (BelleRia.Base.PublicFuction.CNullToStr(queryElectricKpResult.list[0].c_fphm) != ""))
                {
                    num8 = SaveDzBillInfo(houseTaxInfo.PrecinctID, paymentIDs, preIDs, SessionID, billTitle, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, cxfServerKpResult.fpqqlsh, FPQQLSH, houseTaxInfo.TaxNo, appKey, remark, 1, DBID);

                }
                else if (cxfServerKpResult.status == "0000")
                {
                    queryElectricKpResult.result = "success";
                    num8 = SaveDzBillInfo(houseTaxInfo.PrecinctID, paymentIDs, preIDs, SessionID, billTitle, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, cxfServerKpResult.fpqqlsh, FPQQLSH, houseTaxInfo.TaxNo, appKey, remark, 0, DBID);
                    DeleteSessionID(SessionID);
                }

            }
            catch (Exception exception)
            {
                // Once the order was accepted, any later failure, such as one during polling or
                // the final save, is absorbed: the record is saved with flag 0 and the result is
                // reported as success. Before acceptance, only the exception's message is carried
                // into the new exception.
                if (cxfServerKpResult.status == "0000")
                {
                    num8 = 0;
                    queryElectricKpResult.result = "success";
                    num8 = SaveDzBillInfo(houseTaxInfo.PrecinctID, paymentIDs, preIDs, SessionID, billTitle, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, cxfServerKpResult.fpqqlsh, FPQQLSH, houseTaxInfo.TaxNo, appKey, remark, 0, DBID);
                    DeleteSessionID(SessionID);
                }
                else
                {
                    throw new Exception(exception.Message);
                }
            }
            return queryElectricKpResult;
        }

        /// <summary>
        /// Returns the file link for an issued invoice. A system parameter selects the provider:
        /// values 8, 9, 5, 6, 10 and 11 each call their own fetcher, and any other value queries
        /// this service directly by order number. When a fetcher returns a non-empty link, it is
        /// stored in both the image and PDF columns of the Bill_BillUsed row with ID BillUsedID. An
        /// empty link is returned without updating the row.
        /// </summary>
        public string GetPDF(string Fpqqlsh, long BillUsedID)
        {
            string c_url = "";
            BelleRia.Ado.SystemParamValue sysUtil = new BelleRia.Ado.SystemParamValue();
            int PDFType = BelleRia.Base.PublicFuction.CNullToInt(sysUtil.getParamValue("3035200605", "8"));
            if (PDFType == 8)//泛捷邦微
            {
                Newsee.ElecInvoice.InvoiceFJBW a = new Newsee.ElecInvoice.InvoiceFJBW();
                // Type 8 fetches by BillUsedID alone and type 5 by Fpqqlsh alone; the other types
                // pass both.
                c_url = a.FPCFDZDZPT(BillUsedID);
                if (c_url != "")
                {
                    // Both columns get the same link, and quotes are doubled before the value goes
                    // into the SQL text.
                    string strSql2 = "update Bill_BillUsed set BillJPGUrl='" + EscapeSqlString(c_url) + "', BillPDFUrl='" + EscapeSqlString(c_url) + "' where ID=" + BillUsedID;
                    BelleRia.DataSource.Execute(strSql2, null);
                }
                return c_url;
            }
            else if (PDFType == 9)//航信旭丽
            {
                Newsee.ElecInvoice.InvoiceHY a = new Newsee.ElecInvoice.InvoiceHY();
                c_url = a.FPCFDZDZPT(Fpqqlsh, BillUsedID);
                if (c_url != "")
                {
                    string strSql2 = "update Bill_BillUsed set BillJPGUrl='" + EscapeSqlString(c_url) + "',BillPDFUrl='" + EscapeSqlString(c_url) + "' where ID=" + BillUsedID;
                    BelleRia.DataSource.Execute(strSql2, null);
                }
                return c_url;
            }
            else if (PDFType == 5)//金财
            {
                // Types 5 and 6 use FPCFDZDZPT overloads on this class rather than a separate
                // provider object.
                c_url = FPCFDZDZPT(Fpqqlsh);
                if (c_url != "")
                {
                    string strSql2 = "update Bill_BillUsed set BillJPGUrl='" + EscapeSqlString(c_url) + "',BillPDFUrl='" + EscapeSqlString(c_url) + "' where ID=" + BillUsedID;
                    BelleRia.DataSource.Execute(strSql2, null);
                }
                return c_url;
            }
            else if (PDFType == 6)//特拉
            {
                c_url = FPCFDZDZPT(Fpqqlsh, BillUsedID);
                if (c_url != "")
                {
                    string strSql2 = "update Bill_BillUsed set BillJPGUrl='" + EscapeSqlString(c_url) + "',BillPDFUrl='" + EscapeSqlString(c_url) + "' where ID=" + BillUsedID;
                    BelleRia.DataSource.Execute(strSql2, null);
                }
                return c_url;
            }
            else if (PDFType == 10)//百旺
            {
                Newsee.ElecInvoice.InvoiceBaiWang a = new Newsee.ElecInvoice.InvoiceBaiWang();
                c_url = a.FPCFDZDZPT(Fpqqlsh, BillUsedID);
                if (c_url != "")
                {
                    string strSql2 = "update Bill_BillUsed set BillJPGUrl='" + EscapeSqlString(c_url) + "',BillPDFUrl='" + EscapeSqlString(c_url) + "' where ID=" + BillUsedID;
                    BelleRia.DataSource.Execute(strSql2, null);
                }
                return c_url;
            }
            else if (PDFType == 11)//乐税新
            {
                Newsee.ElecInvoice.InvoiceLeShui a = new Newsee.ElecInvoice.InvoiceLeShui();
                c_url = a.FPCFDZDZPT(Fpqqlsh, BillUsedID);
                if (c_url != "")
                {
                    string strSql2 = "update Bill_BillUsed set BillJPGUrl='" + EscapeSqlString(c_url) + "',BillPDFUrl='" + EscapeSqlString(c_url) + "' where ID=" + BillUsedID;
                    BelleRia.DataSource.Execute(strSql2, null);
                }
                return c_url;
            }
            else
            {
                c_url = "";
                string postData = string.Empty;
                string reqJson = string.Empty;
                CxfServerKpOrderSync root = new CxfServerKpOrderSync();
                CxfServerKpOrder order = new CxfServerKpOrder();
                CxfServerKpResult cxfServerKpResult = new CxfServerKpResult();
                QueryElectricKpResult queryElectricKpResult = new QueryElectricKpResult();
                HouseTaxInfo houseTaxInfo = new HouseTaxInfo();
                //获取配置信息
                houseTaxInfo = GetHouseTaxSetting(BillUsedID);

                string appKey = string.Empty;
                appKey = houseTaxInfo.AppKey;
                if (string.IsNullOrEmpty(appKey))
                {
                    appKey = sysUtil.getParamValue("3035200605", "7");//开票秘钥
                }
                string taxrateUrl = sysUtil.getParamValue("3035200605", "5");
                string urlQueryElectricKp = "";
                if (!string.IsNullOrEmpty(taxrateUrl))//请求地址
                {
                    urlQueryElectricKp = taxrateUrl + "/ecOd/queryElectricKp.action";
                }
                else
                {
                    throw new Exception("未设置税控电子开票服务器地址,参数[3035200605]");
                }
                if (string.IsNullOrEmpty(appKey))
                {
                    throw new Exception("未设置税控电子开票秘钥");
                }
                dbLog.LogMessage("电子发票查询请求:" + urlQueryElectricKp + "?order=" + postData);
                InsertSystemLog("电子发票查询请求:" + urlQueryElectricKp + "?order=" + postData);

                #region
                // QueryElectricKp2 sends Fpqqlsh in its orderno field, matching the orderno the
                // issuing request set from FPQQLSH.
                QueryElectricKp2 query2 = new QueryElectricKp2();
                query2.identity = appKey;
                List<string> fpqqlshlist = new List<string>();
                fpqqlshlist.Add(Fpqqlsh);
                query2.orderno = fpqqlshlist;
                postData = JsonConvert.SerializeObject(query2);
                #endregion

                reqJson = BelleRia.Base.DoHttpPost.DoPostUrlencoded("order=" + new com.aisino.DESDZFP().Encrypt(postData), urlQueryElectricKp);
                dbLog.LogMessage("电子发票开票返回:" + reqJson);
                InsertSystemLog("电子发票开票返回:" + reqJson);
                queryElectricKpResult = JsonConvert.DeserializeObject<QueryElectricKpResult>(reqJson);
                // Only status "2" in the first entry counts as ready, and then only the PDF column
                // is updated. Anything else, including a success reply with another status, throws
                // with the reply's error message.
                if (queryElectricKpResult.result == "success" && BelleRia.Base.PublicFuction.CNullToStr(queryElectricKpResult.list[0].c_status) == "2")
                {
                    c_url = queryElectricKpResult.list[0].c_url;
                    string strSql2 = "update Bill_BillUsed set BillPDFUrl='" + EscapeSqlString(queryElectricKpResult.list[0].c_url) + "' where ID=" + BillUsedID;
                    BelleRia.DataSource.Execute(strSql2, null);
                }
                else
                {
                    throw new Exception(queryElectricKpResult.errorMsg);
                }
                return c_url;
            }
        }

        /// <summary>
        /// Doubles each single quote so the value fits inside a quoted SQL literal; for example,
        /// a'b becomes a''b. Null is returned as null.
        /// </summary>
        private static string EscapeSqlString(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
        #endregion 电子发票-高新寄蜂接口

        #region 开具票据信息

        /// <summary>
        /// 开具票据信息
        /// </summary>
        /// <param name="BillNum">发票流水号</param>
        /// <param name="BillCode">发票代码</param>
        /// <param name="BillTitle">发票抬头</param>
        /// <param name="Remark">发票备注</param>
        /// <param name="ChargePaymentID">缴款明细ID，多个用逗号隔开</param>
        /// <param name="ChargePreID">预收款明细ID，多个用逗号隔开</param>
        /// <param name="NewBillTitle">发票抬头</param>
        /// <param name="CustomerTaxCode">纳税人识别号</param>
        /// <param name="CustomerAddressPhone">地址、电话</param>
        /// <param name="CustomerBankAccount">开户行及账号</param>
        public string PostDZFPBillInfo(string BillNum, string BillCode, string BillTitle, string Remark, string ChargePaymentID, string ChargePreID, string NewBillTitle, string CustomerTaxCode, string CustomerAddressPhone, string CustomerBankAccount)
        {
            // Forwards the call with IsRefunds 0, an empty bank card number and BDID 0.
            return PostDZFPBillInfo(BillNum, BillCode, BillTitle, Remark, ChargePaymentID, ChargePreID, NewBillTitle, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, 0, "", 0);
        }

        /// <summary>
        /// 开具票据信息
        /// </summary>
        /// <param name="bankCardNumber">银行卡号</param>
        public string PostDZFPBillInfo(string BillNum, string BillCode, string BillTitle, string Remark, string ChargePaymentID, string ChargePreID, string NewBillTitle, string CustomerTaxCode, string CustomerAddressPhone, string CustomerBankAccount, int IsRefunds, string bankCardNumber, int BDID)
        {
            // Inserts two further zero arguments before BDID and passes everything on to the
            // longer overload.
            return PostDZFPBillInfo(BillNum, BillCode, BillTitle, Remark, ChargePaymentID, ChargePreID, NewBillTitle, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, IsRefunds, bankCardNumber, 0, 0, BDID);
        }
        #endregion
    }
}
#pragma warning restore 1591
