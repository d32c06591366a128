/*
 * Re-runs electronic invoice issuance for one stored request record (DzID) and writes the outcome
 * back through stored procedures and helper calls. BillInputAgain loads the record with
 * QueryElectricKpInfo and resolves a provider type: a system-wide parameter, replaced by the
 * house-level DzfpType when that parses as an integer. For reversal records it first looks up the
 * id lists and the original invoice number and code. The branch for that type then calls its
 * provider class. On success it either runs per-charge corrections plus UpdateCodeJPG, or saves
 * through Wygl_APP_Bill_InputSave (Wygl_APP_Bill_BuyAuto in one case). The result travels only in
 * the returned ReturnCode, and the closing catch turns any exception that escapes into Code -100.
 */
using BelleRia;
using BelleRia.Ado;
using BelleRia.Base;
using Newsee.ElecInvoice;
using System;
using System.Data;
using System.Web;
using WyglClass.IEInvWebService;

namespace WyglClass.Charge
{
    public partial class BillTax
    {
        /// <summary>
        /// 重新生成电子发票
        /// </summary>
        /// <param name="DzID"></param>
        /// <returns></returns>
        public ReturnCode BillInputAgain(long DzID)
        {
            SystemParamValue systemParamValue = new SystemParamValue();

            // The provider type starts from a system parameter read here, converted with
            // CNullToInt. It is only a default: a house-level DzfpType read further down replaces
            // it whenever that text parses as an integer.
            int cnDzfpType = PublicFuction.CNullToInt(systemParamValue.getParamValue("3035200605", "8"));
            ReturnCode returncode = new ReturnCode();
            // Code 100 is returned whenever nothing later overwrites returncode. That covers an
            // empty query result, a provider type matching no branch, every reversal path, and the
            // provider failures that have no else branch. In those cases the caller gets 100 with
            // no Summary, unless a red-flush sync message is added.
            returncode.Code = 100;
            // Everything runs inside this one try. Exceptions not absorbed by an inner catch reach
            // the handler at the bottom, which reports Code -100 with the exception message. That
            // includes the exceptions thrown on purpose in the InvoiceBaiWang and InvoiceGuoxin
            // branches.
            try
            {
                // The initial HouseTaxInfo is only a placeholder: both arms of the id check below
                // replace it before DzfpType is read.
                var model = new HouseTaxInfo();
                // QueryElectricKpInfo returns the stored request for DzID, and only its first row
                // is ever read. With zero rows no provider is contacted and the method returns the
                // initial Code 100.
                DataTable dtquery = QueryElectricKpInfo(DzID);
                if (dtquery.Rows.Count > 0)
                {
                    // Every column goes through CNullToStr, CNullToInt64 or CNullToInt, so
                    // database nulls become plain values before they are compared with "" or
                    // passed on to providers and procedures.
                    string curCustomerName = PublicFuction.CNullToStr(dtquery.Rows[0]["CustomerName"]);
                    string curCustomerTaxCode = PublicFuction.CNullToStr(dtquery.Rows[0]["CustomerTaxCode"]);
                    string curCustomerAddressPhone = PublicFuction.CNullToStr(dtquery.Rows[0]["CustomerAddressPhone"]);
                    string curCustomerBankAccount = PublicFuction.CNullToStr(dtquery.Rows[0]["CustomerBankAccount"]);
                    string curFpqqlsh = PublicFuction.CNullToStr(dtquery.Rows[0]["Fpqqlsh"]);
                    string curOrderNo = PublicFuction.CNullToStr(dtquery.Rows[0]["OrderNo"]);
                    string curTaxNO = PublicFuction.CNullToStr(dtquery.Rows[0]["TaxNo"]);
                    string curbillidentity = PublicFuction.CNullToStr(dtquery.Rows[0]["BillIdentity"]);
                    string curRemark = PublicFuction.CNullToStr(dtquery.Rows[0]["Remark"]);
                    // A CreateUserID of 0, or a null that CNullToInt64 turns into 0, falls back to
                    // SystemUsers.UserID. A stored 57 is kept as 57, and a stored 0 becomes the
                    // current SystemUsers.UserID. curUserID feeds every correction call and most
                    // saves; the saves in the type 4, 5 and 12 branches pass SystemUsers.UserID
                    // directly instead.
                    long curUserID = PublicFuction.CNullToInt64(dtquery.Rows[0]["CreateUserID"]) == 0 ? BelleRia.Ado.SystemUsers.UserID : PublicFuction.CNullToInt64(dtquery.Rows[0]["CreateUserID"]);
                    // Both id columns are later split on ',', so each may list several charge
                    // rows. An empty string means none, and every loop below is guarded by a
                    // Length check for that reason.
                    string curChargePaymentID = PublicFuction.CNullToStr(dtquery.Rows[0]["ChargePaymentID"]);
                    string curChargePreID = PublicFuction.CNullToStr(dtquery.Rows[0]["ChargePreID"]);
                    long curPrecinctID = PublicFuction.CNullToInt64(dtquery.Rows[0]["PrecinctID"]);
                    // curInvType picks the bill type through GetBillType in the type 10, 11 and 12
                    // branches. In the type 12 branch it also decides between two posting calls.
                    var curInvType = PublicFuction.CNullToInt(dtquery.Rows[0]["InvType"]);
                    // cacheKey keeps the Xml1 column. It is sent only as @Uid in the non-reversal
                    // save of the type 11 branch.
                    string cacheKey = PublicFuction.CNullToStr(dtquery.Rows[0]["Xml1"]);
                    // eleInvoicedt, betFpHm and beftFpDm are filled only for reversal records
                    // whose original invoice row is found. Only the type 10 branch reads the
                    // number and code.
                    DataTable eleInvoicedt;
                    string betFpHm = "";
                    string beftFpDm = "";


                    // The house setting is taken from the payment ids when there are any,
                    // otherwise from the pre-payment ids. A record covering only prepayments
                    // therefore still resolves its house setting.
                    if (PublicFuction.CNullToStr(curChargePaymentID) == "")
                    {
                        model = GetHouseTaxSetting2(curChargePreID);
                    }
                    else
                    {
                        model = GetHouseTaxSetting(curChargePaymentID);
                    }
                    // dajisjn holds the house-level type as text. Example: the system parameter
                    // gives 7 and dajisjn is "12", so cnDzfpType becomes 12. With "" or "x" the
                    // value stays 7, because the empty check or TryParse rejects it.
                    var dajisjn = model.DzfpType;
                    if (!string.IsNullOrEmpty(dajisjn))
                    {
                        int diaflbsdk = 0;
                        if (int.TryParse(dajisjn, out diaflbsdk))
                        {
                            cnDzfpType = diaflbsdk;
                        }

                    }       //获取房间是否单独设置开电子发票
                    //红冲开票
                    if (curRemark.Contains("对应正数发票代码"))
                    {
                        // For reversal records the stored id lists are passed through
                        // GetChargePaymentID and GetChargePreID. The returned lists, not the raw
                        // columns, are what every correction loop and provider call below splits
                        // and sends.
                        curChargePaymentID = GetChargePaymentID(curChargePaymentID);
                        curChargePreID = GetChargePreID(curChargePreID);
                        // Payment ids win: when both lists are non-empty only the payment lookup
                        // runs.
                        if (curChargePaymentID.Length > 0)
                        {
                            // The two lookups read the original invoice number from differently
                            // named columns, BillNo here and BillNum in the pre-payment lookup.
                            // Both read the code from BillCode.
                            eleInvoicedt = GetYBillInfoBYChargePaymentID(curChargePaymentID);
                            // If no original row comes back, betFpHm stays empty and the type 10
                            // branch falls back to its ordinary InvoiceBaiWang constructor.
                            if (eleInvoicedt.Rows.Count > 0)
                            {
                                betFpHm = PublicFuction.CNullToStr(eleInvoicedt.Rows[0]["BillNo"]);
                                beftFpDm = PublicFuction.CNullToStr(eleInvoicedt.Rows[0]["BillCode"]);
                            }
                        }
                        else if (curChargePreID.Length > 0)
                        {
                            eleInvoicedt = GetYBillInfoBYChargePreID(curChargePreID);
                            if (eleInvoicedt.Rows.Count > 0)
                            {
                                betFpHm = PublicFuction.CNullToStr(eleInvoicedt.Rows[0]["BillNum"]);
                                beftFpDm = PublicFuction.CNullToStr(eleInvoicedt.Rows[0]["BillCode"]);
                            }
                        }
                    }
                    // Dispatch on the resolved type. Types 13 and 3 share identical logic, while
                    // 10, 7, 4, 11, 5 and 12 each call their own provider. Any other value matches
                    // nothing and the method returns Code 100.
                    if (cnDzfpType == 13)
                    {
                        // The QueryElectricKp overload taking identity, request serial, order
                        // number and DzID supplies the invoice state this branch works from.
                        QueryElectricKpResult queryElectricKpObject = QueryElectricKp(curbillidentity, curFpqqlsh, curOrderNo, DzID);

                        // Success needs both an exact "success" result and a non-empty invoice
                        // number on the first list item. A "success" whose first item has no
                        // number goes to the error branch, which then reports that item's own
                        // message and status.
                        if (queryElectricKpObject.result == "success" && PublicFuction.CNullToStr(queryElectricKpObject.list[0].c_fphm) != "")
                        {
                            // When the stored record has no request serial, the serial from the
                            // response is adopted and written back by order number with
                            // UpdateFpqqlsh. This happens before UpdateCodeJPG or the save use it,
                            // so both receive the same value.
                            if (curFpqqlsh == "")
                            {
                                curFpqqlsh = queryElectricKpObject.list[0].c_fpqqlsh;
                                UpdateFpqqlsh(curOrderNo, curFpqqlsh);
                            }
                            // Reversal records skip Wygl_APP_Bill_InputSave. Each charge row is
                            // corrected one by one against the new invoice, and the invoice
                            // details are then stored through UpdateCodeJPG.
                            if (curRemark.Contains("对应正数发票代码"))
                            {
                                try
                                {
                                    // The Length guard matters because "".Split(',') would yield
                                    // one empty id. "101,102" becomes two PaymentCorrect calls,
                                    // one for each id.
                                    if (curChargePaymentID.Length > 0)
                                    {
                                        string[] ary = curChargePaymentID.Split(',');
                                        for (int i = 0; i < ary.Length; i++)
                                        {
                                            // PaymentCorrect takes invoice number, code and then
                                            // bill type. PrePaymentCorrect, further down, takes
                                            // bill type first and then number and code, so the
                                            // argument orders differ between the two loops.
                                            PaymentCorrect(curUserID, ary[i], curRemark, PublicFuction.CNullToStr(queryElectricKpObject.list[0].c_fphm), PublicFuction.CNullToStr(queryElectricKpObject.list[0].c_fpdm), GetDZBillType());
                                        }
                                    }
                                    if (curChargePreID.Length > 0)
                                    {
                                        string[] ary = curChargePreID.Split(',');
                                        for (int i = 0; i < ary.Length; i++)
                                        {
                                            PrePaymentCorrect(curUserID, ary[i], curRemark, GetDZBillType(), PublicFuction.CNullToStr(queryElectricKpObject.list[0].c_fphm), PublicFuction.CNullToStr(queryElectricKpObject.list[0].c_fpdm));
                                        }
                                    }
                                    // UpdateCodeJPG receives, in order: number, code, bill type,
                                    // an empty string, image URL, PDF URL, the customer name
                                    // twice, serial, order number, tax number and identity. It
                                    // runs only after all per-row corrections.
                                    UpdateCodeJPG(queryElectricKpObject.list[0].c_fphm,
                                        queryElectricKpObject.list[0].c_fpdm,
                                        GetDZBillType(),
                                        "",
                                        PublicFuction.CNullToStr(queryElectricKpObject.list[0].c_jpg_url),
                                        PublicFuction.CNullToStr(queryElectricKpObject.list[0].c_url),

                                        curCustomerName,
                                        curCustomerName,
                                        curFpqqlsh,
                                        curOrderNo,

                                        curTaxNO,
                                        curbillidentity);
                                    // DoCancelFailInfo is reached only when every correction and
                                    // UpdateCodeJPG completed without an exception.
                                    DoCancelFailInfo(DzID);
                                }
                                catch (Exception err)
                                {
                                    // An exception in any step above ends up here. The remaining
                                    // steps are skipped and DoFailDzBillInfo gets DzID and 0. The
                                    // method then carries on rather than reporting -100, so
                                    // returncode still shows Code 100.
                                    DoFailDzBillInfo(DzID, 0);
                                }
                                //红冲成功  同步发票信息到红冲的票据
                                RedFlushInvoice redflushinfo = new RedFlushInvoice();
                                // The red-flush sync runs after the try/catch whether or not the
                                // corrections succeeded, using the new invoice's number and code.
                                RedResult syncRedInv = redflushinfo.GetRedFlushInvoiceJson(queryElectricKpObject.list[0].c_fphm, queryElectricKpObject.list[0].c_fpdm);
                                // Only a positive status other than 100 counts as a sync failure.
                                // It adds a Summary but leaves Code at 100, so callers must read
                                // Summary to notice it; status 0 or 100 adds nothing.
                                if (PublicFuction.CNullToInt(syncRedInv.status) > 0 && syncRedInv.status != 100)
                                {
                                    returncode.Summary = "红冲成功，同步失败：" + syncRedInv.msg;
                                }
                            }
                            else
                            {
                                // Non-reversal records are saved in a single stored-procedure call
                                // that stores the invoice, buyer details and DzID.
                                ParameterList objprolist = new ParameterList();

                                // insertDataTable receives the procedure's result rows. Its first
                                // cell becomes the Summary when the returned Code is negative; a
                                // Code of -1 with one row holding a message yields that message.
                                DataTable insertDataTable = new DataTable();
                                objprolist.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(queryElectricKpObject.list[0].c_fphm));//发票号码
                                objprolist.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(queryElectricKpObject.list[0].c_fpdm));//发票代码
                                objprolist.addParameter("@BillType", SqlDbType.VarChar, 10, GetDZBillType());//发票种类
                                objprolist.addParameter("@BillTitle", SqlDbType.VarChar, 1000, curCustomerName);//发票抬头
                                objprolist.addParameter("@DzID", SqlDbType.BigInt, 0, DzID);//电子发票ID
                                objprolist.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(queryElectricKpObject.list[0].c_jpg_url));//图片地址
                                objprolist.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(queryElectricKpObject.list[0].c_url));//发票地址

                                objprolist.addParameter("@BillRemark", SqlDbType.VarChar, 1000, curRemark);//发票内容备注
                                objprolist.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, curCustomerTaxCode);//发票购方税号
                                objprolist.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, curCustomerAddressPhone);//购方地址电话
                                objprolist.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, curCustomerBankAccount);//购方开户行账号
                                objprolist.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, curFpqqlsh);//电子发票的发票请求流水号值
                                objprolist.addParameter("@OrderNo", SqlDbType.VarChar, 1000, curOrderNo);//触发发票时的交易流水号值
                                objprolist.addParameter("@TaxNo", SqlDbType.VarChar, 1000, curTaxNO);//购方税号
                                objprolist.addParameter("@Identity", SqlDbType.VarChar, 1000, curbillidentity);//发票种类
                                objprolist.addParameter("@UserID", SqlDbType.BigInt, 8, curUserID);//操作员ID


                                // returncode is replaced entirely by the procedure's result, so
                                // its Code, not the initial 100, is what the caller sees.
                                returncode = DataSource.RunProc("Wygl_APP_Bill_InputSave", objprolist, insertDataTable);
                                if (returncode.Code < 0 && insertDataTable.Rows.Count > 0)
                                { returncode.Summary = PublicFuction.CNullToStr(insertDataTable.Rows[0][0]); }
                            }
                        }
                        else
                        {
                            //航信开票异常
                            returncode.Code = -100;
                            // Two failure shapes get separate wording. A call that returned
                            // "success" without an invoice number reports the first item's result
                            // message and status. Any other result reports the top-level errorMsg
                            // and result code. skMessage is appended either way.
                            if (queryElectricKpObject.result == "success")
                            {
                                returncode.Summary = "航信错误：" + queryElectricKpObject.list[0].c_resultmsg + "[" + queryElectricKpObject.list[0].c_status + "]" + skMessage;
                            }
                            else
                            {
                                returncode.Summary = "航信错误：" + queryElectricKpObject.errorMsg + "[" + queryElectricKpObject.result + "]" + skMessage;
                            }
                        }
                    }
                    else if (cnDzfpType == 10)
                    {
                        // The default InvoiceBaiWang takes buyer tax code, address and phone, bank
                        // account, remark, three empty strings and MobilePhone. The reversal
                        // lookup's number and code switch to the other constructor, which drops
                        // the remark and MobilePhone.
                        InvoiceBaiWang baiwang = new InvoiceBaiWang(curCustomerTaxCode, curCustomerAddressPhone, curCustomerBankAccount, curRemark, "", "", "", MobilePhone);
                        if (betFpHm != "")
                        {
                            baiwang = new InvoiceBaiWang(betFpHm, beftFpDm, curCustomerTaxCode, curCustomerAddressPhone, curCustomerBankAccount);
                        }
                        // PostDZFPBillInfoBw gets the order number, customer name, both id lists,
                        // an empty string, 0, curInvType, the literal "10" and another empty
                        // string. The returned invoiceNo decides success.
                        com.baiwang.bop.response.entity.InvoiceOpenResponse obj = baiwang.PostDZFPBillInfoBw(PublicFuction.CNullToStr(curOrderNo), curCustomerName, PublicFuction.CNullToStr(curChargePaymentID), PublicFuction.CNullToStr(curChargePreID), "", 0, curInvType, "10", "");
                        // An empty invoiceNo is a failure. The exception below carries the
                        // response message, code and skMessage to the outer catch, which reports
                        // Code -100.
                        if (PublicFuction.CNullToStr(obj.invoiceNo) != "")
                        {
                            // Unlike the query-based branches, this reversal path has no red-flush
                            // sync after its corrections.
                            if (curRemark.Contains("对应正数发票代码"))
                            {
                                try
                                {
                                    if (curChargePaymentID.Length > 0)
                                    {
                                        string[] ary = curChargePaymentID.Split(',');
                                        for (int i = 0; i < ary.Length; i++)
                                        {
                                            // Bill type here comes from GetBillType(curInvType),
                                            // not GetDZBillType as in the query-based branches.
                                            PaymentCorrect(curUserID, ary[i], curRemark, PublicFuction.CNullToStr(obj.invoiceNo), PublicFuction.CNullToStr(obj.invoiceCode), GetBillType(curInvType));
                                        }
                                    }
                                    if (curChargePreID.Length > 0)
                                    {
                                        string[] ary = curChargePreID.Split(',');
                                        for (int i = 0; i < ary.Length; i++)
                                        {
                                            PrePaymentCorrect(curUserID, ary[i], curRemark, GetBillType(curInvType), PublicFuction.CNullToStr(obj.invoiceNo), PublicFuction.CNullToStr(obj.invoiceCode));
                                        }
                                    }

                                    // obj.message is passed as both the image and the PDF address,
                                    // the same as in the save below.
                                    UpdateCodeJPG(obj.invoiceNo,
                                        obj.invoiceCode,
                                        GetBillType(curInvType),
                                        "",
                                        PublicFuction.CNullToStr(obj.message),
                                        PublicFuction.CNullToStr(obj.message),

                                        curCustomerName,
                                        curCustomerName,
                                        curFpqqlsh,
                                        curOrderNo,

                                        curTaxNO,
                                        curbillidentity);
                                    // Skipped whenever any correction above threw, because the
                                    // catch below takes over.
                                    DoCancelFailInfo(DzID);
                                }
                                catch (Exception err)
                                {
                                    // As in the other branches, a failed correction is absorbed
                                    // here and returncode keeps Code 100.
                                    DoFailDzBillInfo(DzID, 0);
                                }
                            }
                            else
                            {
                                // This save differs from the query-based ones. It sends both id
                                // lists and an empty @SessionID, takes @Fpqqlsh from the
                                // response's requestId, and has no @TaxNo or @Identity.
                                ParameterList objprolist = new ParameterList();

                                objprolist.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(obj.invoiceNo));//发票号码
                                objprolist.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(obj.invoiceCode));//发票代码
                                objprolist.addParameter("@BillType", SqlDbType.VarChar, 10, GetBillType(curInvType));//发票种类
                                objprolist.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(curCustomerName));//发票抬头

                                objprolist.addParameter("@ChargePaymentIDs", SqlDbType.VarChar, 0, curChargePaymentID);//收费PK
                                objprolist.addParameter("@ChargePreIDs", SqlDbType.VarChar, 0, curChargePreID);//预收PK
                                objprolist.addParameter("@SessionID", SqlDbType.VarChar, 1000, "");
                                objprolist.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(obj.message));//图片地址
                                objprolist.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(obj.message));//发票地址

                                objprolist.addParameter("@BillRemark", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(curRemark));//发票内容备注
                                objprolist.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(curCustomerTaxCode));//发票购方税号
                                objprolist.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(curCustomerAddressPhone));//购方地址电话
                                objprolist.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(curCustomerBankAccount));//购方开户行账号
                                objprolist.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(obj.requestId));//电子发票的发票请求流水号值
                                objprolist.addParameter("@OrderNo", SqlDbType.VarChar, 1000, curOrderNo);//触发发票时的交易流水号值
                                objprolist.addParameter("@UserID", SqlDbType.BigInt, 8, curUserID);//操作员ID
                                objprolist.addParameter("@DzID", SqlDbType.BigInt, 0, DzID);//电子发票ID

                                // Results are written into dtquery rather than a fresh table, and
                                // no Summary is copied out on a negative Code.
                                returncode = DataSource.RunProc("Wygl_APP_Bill_InputSave", objprolist, dtquery);
                            }
                        }
                        else
                        {
                            throw new Exception(obj.message + "[" + obj.code + "]" + skMessage);
                        }
                    }
                    else if (cnDzfpType == 3)
                    {
                        //辰星
                        QueryElectricKpResult queryElectricKpObject = QueryElectricKp(curbillidentity, curFpqqlsh, curOrderNo, DzID);
                        // Apart from the type value this block matches the type 13 block step for
                        // step. That includes serial adoption, the reversal corrections, the
                        // red-flush sync and the error wording.
                        if (queryElectricKpObject.result == "success" && PublicFuction.CNullToStr(queryElectricKpObject.list[0].c_fphm) != "")
                        {
                            if (curFpqqlsh == "")
                            {
                                curFpqqlsh = queryElectricKpObject.list[0].c_fpqqlsh;
                                UpdateFpqqlsh(curOrderNo, curFpqqlsh);
                            }
                            // Reversal records take the correction path, mirroring the type 13
                            // branch.
                            if (curRemark.Contains("对应正数发票代码"))
                            {
                                try
                                {
                                    if (curChargePaymentID.Length > 0)
                                    {
                                        string[] ary = curChargePaymentID.Split(',');
                                        for (int i = 0; i < ary.Length; i++)
                                        {
                                            PaymentCorrect(curUserID, ary[i], curRemark, PublicFuction.CNullToStr(queryElectricKpObject.list[0].c_fphm), PublicFuction.CNullToStr(queryElectricKpObject.list[0].c_fpdm), GetDZBillType());
                                        }
                                    }
                                    if (curChargePreID.Length > 0)
                                    {
                                        string[] ary = curChargePreID.Split(',');
                                        for (int i = 0; i < ary.Length; i++)
                                        {
                                            PrePaymentCorrect(curUserID, ary[i], curRemark, GetDZBillType(), PublicFuction.CNullToStr(queryElectricKpObject.list[0].c_fphm), PublicFuction.CNullToStr(queryElectricKpObject.list[0].c_fpdm));
                                        }
                                    }
                                    UpdateCodeJPG(queryElectricKpObject.list[0].c_fphm,
                                        queryElectricKpObject.list[0].c_fpdm,
                                        GetDZBillType(),
                                        "",
                                        PublicFuction.CNullToStr(queryElectricKpObject.list[0].c_jpg_url),
                                        PublicFuction.CNullToStr(queryElectricKpObject.list[0].c_url),

                                        curCustomerName,
                                        curCustomerName,
                                        curFpqqlsh,
                                        curOrderNo,

                                        curTaxNO,
                                        curbillidentity);
                                    // Reached only when every correction and UpdateCodeJPG
                                    // succeeded.
                                    DoCancelFailInfo(DzID);
                                }
                                catch (Exception err)
                                {
                                    // Exceptions from the corrections stop here, so returncode
                                    // keeps Code 100.
                                    DoFailDzBillInfo(DzID, 0);
                                }
                                //红冲成功  同步发票信息到红冲的票据
                                RedFlushInvoice redflushinfo = new RedFlushInvoice();
                                RedResult syncRedInv = redflushinfo.GetRedFlushInvoiceJson(queryElectricKpObject.list[0].c_fphm, queryElectricKpObject.list[0].c_fpdm);
                                if (PublicFuction.CNullToInt(syncRedInv.status) > 0 && syncRedInv.status != 100)
                                {
                                    // A sync failure is reported only in Summary; Code stays 100.
                                    returncode.Summary = "红冲成功，同步失败：" + syncRedInv.msg;
                                }
                            }
                            else
                            {
                                ParameterList objprolist = new ParameterList();

                                DataTable insertDataTable = new DataTable();
                                objprolist.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(queryElectricKpObject.list[0].c_fphm));//发票号码
                                objprolist.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(queryElectricKpObject.list[0].c_fpdm));//发票代码
                                objprolist.addParameter("@BillType", SqlDbType.VarChar, 10, GetDZBillType());//发票种类
                                objprolist.addParameter("@BillTitle", SqlDbType.VarChar, 1000, curCustomerName);//发票抬头
                                objprolist.addParameter("@DzID", SqlDbType.BigInt, 0, DzID);//电子发票ID
                                objprolist.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(queryElectricKpObject.list[0].c_jpg_url));//图片地址
                                objprolist.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(queryElectricKpObject.list[0].c_url));//发票地址

                                objprolist.addParameter("@BillRemark", SqlDbType.VarChar, 1000, curRemark);//发票内容备注
                                objprolist.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, curCustomerTaxCode);//发票购方税号
                                objprolist.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, curCustomerAddressPhone);//购方地址电话
                                objprolist.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, curCustomerBankAccount);//购方开户行账号
                                objprolist.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, curFpqqlsh);//电子发票的发票请求流水号值
                                objprolist.addParameter("@OrderNo", SqlDbType.VarChar, 1000, curOrderNo);//触发发票时的交易流水号值
                                objprolist.addParameter("@TaxNo", SqlDbType.VarChar, 1000, curTaxNO);//购方税号
                                objprolist.addParameter("@Identity", SqlDbType.VarChar, 1000, curbillidentity);//发票种类
                                objprolist.addParameter("@UserID", SqlDbType.BigInt, 8, curUserID);//操作员ID


                                // A negative Code takes its Summary from the first cell of
                                // insertDataTable when the procedure returned rows.
                                returncode = DataSource.RunProc("Wygl_APP_Bill_InputSave", objprolist, insertDataTable);
                                if (returncode.Code < 0 && insertDataTable.Rows.Count > 0)
                                { returncode.Summary = PublicFuction.CNullToStr(insertDataTable.Rows[0][0]); }
                            }
                        }
                        else
                        {
                            //航信开票异常
                            returncode.Code = -100;
                            if (queryElectricKpObject.result == "success")
                            {
                                // The provider answered "success" but without an invoice number,
                                // so the first item's message and status are shown.
                                returncode.Summary = "航信错误：" + queryElectricKpObject.list[0].c_resultmsg + "[" + queryElectricKpObject.list[0].c_status + "]" + skMessage;
                            }
                            else
                            {
                                returncode.Summary = "航信错误：" + queryElectricKpObject.errorMsg + "[" + queryElectricKpObject.result + "]" + skMessage;
                            }
                        }
                    }
                    else if (cnDzfpType == 7)
                    {
                        // QueryElectricKp51 takes precinct, tax number, request serial, order
                        // number and DzID, and a ReturnCode of 0 is success. This branch neither
                        // adopts a serial from the response nor runs the red-flush sync.
                        DZFPResponse obj = QueryElectricKp51(curPrecinctID, curTaxNO, curFpqqlsh, curOrderNo, DzID);
                        if (obj.ReturnCode == 0)
                        {
                            //发票请求开具或查询处理成功  若成功开具则返回请求流水号。
                            if (curRemark.Contains("对应正数发票代码"))
                            {
                                try
                                {
                                    if (curChargePaymentID.Length > 0)
                                    {
                                        string[] ary = curChargePaymentID.Split(',');
                                        for (int i = 0; i < ary.Length; i++)
                                        {
                                            // Number and code come from BillNum and BillCode of
                                            // the response, the same fields the save below uses.
                                            PaymentCorrect(curUserID, ary[i], curRemark, PublicFuction.CNullToStr(obj.BillNum), PublicFuction.CNullToStr(obj.BillCode), GetDZBillType());
                                        }
                                    }
                                    if (curChargePreID.Length > 0)
                                    {
                                        string[] ary = curChargePreID.Split(',');
                                        for (int i = 0; i < ary.Length; i++)
                                        {
                                            PrePaymentCorrect(curUserID, ary[i], curRemark, GetDZBillType(), PublicFuction.CNullToStr(obj.BillNum), PublicFuction.CNullToStr(obj.BillCode));
                                        }
                                    }
                                    UpdateCodeJPG(obj.BillNum,
                                        obj.BillCode,
                                        GetDZBillType(),
                                        "",
                                        PublicFuction.CNullToStr(obj.BillJPGUrl),
                                        PublicFuction.CNullToStr(obj.BillPDFUrl),

                                        curCustomerName,
                                        curCustomerName,
                                        curFpqqlsh,
                                        curOrderNo,

                                        curTaxNO,
                                        curbillidentity);
                                    // Only reached when no correction threw.
                                    DoCancelFailInfo(DzID);
                                }
                                catch (Exception err)
                                {
                                    // A failed correction is absorbed and the method still returns
                                    // Code 100.
                                    DoFailDzBillInfo(DzID, 0);
                                }
                            }
                            else
                            {
                                ParameterList objprolist = new ParameterList();

                                DataTable insertDataTable = new DataTable();
                                objprolist.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(obj.BillNum));//发票号码
                                objprolist.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(obj.BillCode));//发票代码
                                objprolist.addParameter("@BillType", SqlDbType.VarChar, 10, GetDZBillType());//发票种类
                                objprolist.addParameter("@BillTitle", SqlDbType.VarChar, 1000, curCustomerName);//发票抬头
                                objprolist.addParameter("@DzID", SqlDbType.BigInt, 0, DzID);//电子发票ID
                                objprolist.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(obj.BillJPGUrl));//图片地址
                                objprolist.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(obj.BillPDFUrl));//发票地址

                                objprolist.addParameter("@BillRemark", SqlDbType.VarChar, 1000, curRemark);//发票内容备注
                                objprolist.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, curCustomerTaxCode);//发票购方税号
                                objprolist.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, curCustomerAddressPhone);//购方地址电话
                                objprolist.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, curCustomerBankAccount);//购方开户行账号
                                objprolist.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, curFpqqlsh);//电子发票的发票请求流水号值
                                objprolist.addParameter("@OrderNo", SqlDbType.VarChar, 1000, curOrderNo);//触发发票时的交易流水号值
                                objprolist.addParameter("@TaxNo", SqlDbType.VarChar, 1000, curTaxNO);//购方税号
                                objprolist.addParameter("@Identity", SqlDbType.VarChar, 1000, curbillidentity);//发票种类
                                objprolist.addParameter("@UserID", SqlDbType.BigInt, 8, curUserID);//操作员ID


                                // The save mirrors the type 13 one, but its addresses come from
                                // BillJPGUrl and BillPDFUrl of the response.
                                returncode = DataSource.RunProc("Wygl_APP_Bill_InputSave", objprolist, insertDataTable);
                                if (returncode.Code < 0 && insertDataTable.Rows.Count > 0)
                                { returncode.Summary = PublicFuction.CNullToStr(insertDataTable.Rows[0][0]); }
                            }
                        }
                        else
                        {
                            // Any non-zero ReturnCode is a failure. The Summary is the response
                            // message, its code in brackets and skMessage.
                            returncode.Code = -100;
                            returncode.Summary = obj.ReturnMsg + "[" + obj.ReturnCode + "]" + skMessage;
                        }
                    }
                    else if (cnDzfpType == 4)
                    {
                        //百应通
                        TCISDZFPResponse obj = QueryElectricKp(curbillidentity, curTaxNO, curOrderNo, curChargePaymentID, curChargePreID, curFpqqlsh);
                        // Codes "1" and "3" both count as success. Any other code has no else
                        // branch, so the method returns Code 100 with no Summary.
                        if (obj.code == "1" || obj.code == "3")
                        {
                            // This branch chooses its path by whether the stored request serial is
                            // non-empty, not by the reversal marker in the remark. A record with a
                            // serial is corrected row by row; one without is saved.
                            if (curFpqqlsh != "")
                            {
                                try
                                {
                                    if (curChargePaymentID.Length > 0)
                                    {
                                        string[] ary = curChargePaymentID.Split(',');
                                        for (int i = 0; i < ary.Length; i++)
                                        {
                                            // Invoice number and code come from the fphm and fpdm
                                            // of the response's nested object.
                                            PaymentCorrect(curUserID, ary[i], curRemark, PublicFuction.CNullToStr(obj.@object.fphm), PublicFuction.CNullToStr(obj.@object.fpdm), GetDZBillType());
                                        }
                                    }
                                    if (curChargePreID.Length > 0)
                                    {
                                        string[] ary = curChargePreID.Split(',');
                                        for (int i = 0; i < ary.Length; i++)
                                        {
                                            PrePaymentCorrect(curUserID, ary[i], curRemark, GetDZBillType(), PublicFuction.CNullToStr(obj.@object.fphm), PublicFuction.CNullToStr(obj.@object.fpdm));
                                        }
                                    }
                                    // The response's url serves as both image and PDF address.
                                    UpdateCodeJPG(obj.@object.fphm,
                                        obj.@object.fpdm,
                                        GetDZBillType(),
                                        "",
                                        PublicFuction.CNullToStr(obj.url),
                                        PublicFuction.CNullToStr(obj.url),

                                        curCustomerName,
                                        curCustomerName,
                                        curFpqqlsh,
                                        curOrderNo,

                                        curTaxNO,
                                        curbillidentity);
                                    DoCancelFailInfo(DzID);
                                }
                                catch (Exception err)
                                {
                                    // Exceptions from the correction path stop here and returncode
                                    // stays at Code 100.
                                    DoFailDzBillInfo(DzID, 0);
                                }
                            }
                            else
                            {
                                // insertDataTable supplies the Summary if the procedure returns a
                                // negative Code with rows.
                                DataTable insertDataTable = new DataTable();
                                ParameterList objprolist = new ParameterList();

                                objprolist.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(obj.@object.fphm));//发票号码
                                objprolist.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(obj.@object.fpdm));//发票代码
                                objprolist.addParameter("@BillType", SqlDbType.VarChar, 10, GetDZBillType());//发票种类
                                objprolist.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(curCustomerName));//发票抬头

                                objprolist.addParameter("@ChargePaymentIDs", SqlDbType.VarChar, 0, curChargePaymentID);//收费PK
                                objprolist.addParameter("@ChargePreIDs", SqlDbType.VarChar, 0, curChargePreID);//预收PK
                                objprolist.addParameter("@SessionID", SqlDbType.VarChar, 1000, "");
                                // Both URL parameters are declared with size 0 here, unlike the
                                // 1000 used elsewhere.
                                objprolist.addParameter("@BillJPGUrl", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(obj.url));//图片地址
                                objprolist.addParameter("@BillPDFUrl", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(obj.url));//发票地址

                                objprolist.addParameter("@BillRemark", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(curRemark));//发票内容备注
                                objprolist.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(curCustomerTaxCode));//发票购方税号
                                objprolist.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(curCustomerAddressPhone));//购方地址电话
                                objprolist.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(curCustomerBankAccount));//购方开户行账号
                                // @Fpqqlsh is filled from the response's fpjym rather than the
                                // stored serial. There is no @OrderNo, and the operator is
                                // SystemUsers.UserID rather than curUserID.
                                objprolist.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(obj.@object.fpjym));//电子发票的发票请求流水号值
                                objprolist.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);//操作员ID
                                objprolist.addParameter("@DzID", SqlDbType.BigInt, 0, DzID);

                                returncode = DataSource.RunProc("Wygl_APP_Bill_InputSave", objprolist, insertDataTable);
                                if (returncode.Code < 0 && insertDataTable.Rows.Count > 0)
                                { returncode.Summary = PublicFuction.CNullToStr(insertDataTable.Rows[0][0]); }
                            }
                        }
                    }
                    else if (cnDzfpType == 11)
                    {
                        // The provider is reached through InvoiceLeShui.GetPdf with precinct and
                        // order number, every other argument empty.
                        InvoiceLeShui leshui = new InvoiceLeShui();
                        var objint = leshui.GetPdf(curPrecinctID, "", "", curOrderNo, "", "", "");
                        // Success needs a non-null objects and a non-empty invNo. A null objects
                        // goes to the failure branch before invNo is read.
                        if (objint.objects != null && PublicFuction.CNullToStr(objint.objects.invNo) != "")
                        {
                            if (curRemark.Contains("对应正数发票代码"))
                            {
                                try
                                {
                                    // For reversal records IsRefOrderNo is asked for a related
                                    // order number. When one comes back, the invoice goes to
                                    // Wygl_APP_Bill_BuyAuto and no per-row corrections,
                                    // UpdateCodeJPG or DoCancelFailInfo run. An empty result falls
                                    // back to the usual correction path.
                                    string orderno = this.IsRefOrderNo(curOrderNo);
                                    if (orderno != "")
                                    {
                                        ParameterList objprolist = new ParameterList();

                                        DataTable insertDataTable = new DataTable();
                                        objprolist.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(objint.objects.invNo));//发票号码
                                        objprolist.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(objint.objects.invCode));//发票代码
                                        objprolist.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(objint.objects.pdfUrl));//图片地址
                                        objprolist.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(objint.objects.pdfUrl));//发票地址
                                        objprolist.addParameter("@BillType", SqlDbType.VarChar, 10, GetBillType(curInvType));
                                        objprolist.addParameter("@PrecinctID", SqlDbType.BigInt, 8, curPrecinctID);//房间PK
                                        objprolist.addParameter("@UserID", SqlDbType.BigInt, 8, curUserID);//操作员ID
                                        objprolist.addParameter("@IsRef", SqlDbType.Int, 8, 1);
                                        // The order number sent is the one returned by
                                        // IsRefOrderNo, not curOrderNo.
                                        objprolist.addParameter("@OrderNo", SqlDbType.VarChar, 100, orderno);
                                        objprolist.addParameter("@DzID", SqlDbType.BigInt, 0, DzID);

                                        // returncode takes BuyAuto's result, and insertDataTable
                                        // is not read for a Summary.
                                        returncode = DataSource.RunProc("Wygl_APP_Bill_BuyAuto", objprolist, insertDataTable);
                                    }
                                    else
                                    {
                                        // Without a related order number, the same per-row
                                        // correction sequence as the other branches runs, using
                                        // GetBillType(curInvType) and pdfUrl for both addresses.
                                        if (curChargePaymentID.Length > 0)
                                        {
                                            string[] ary = curChargePaymentID.Split(',');
                                            for (int i = 0; i < ary.Length; i++)
                                            {
                                                PaymentCorrect(curUserID, ary[i], curRemark, PublicFuction.CNullToStr(objint.objects.invNo), PublicFuction.CNullToStr(objint.objects.invCode), GetBillType(curInvType));
                                            }
                                        }
                                        if (curChargePreID.Length > 0)
                                        {
                                            string[] ary = curChargePreID.Split(',');
                                            for (int i = 0; i < ary.Length; i++)
                                            {
                                                PrePaymentCorrect(curUserID, ary[i], curRemark, GetBillType(curInvType), PublicFuction.CNullToStr(objint.objects.invNo), PublicFuction.CNullToStr(objint.objects.invCode));
                                            }
                                        }
                                        UpdateCodeJPG(objint.objects.invNo,
                                            objint.objects.invCode,
                                            GetBillType(curInvType),
                                            "",
                                            PublicFuction.CNullToStr(objint.objects.pdfUrl),
                                            PublicFuction.CNullToStr(objint.objects.pdfUrl),

                                            curCustomerName,
                                            curCustomerName,
                                            curFpqqlsh,
                                            curOrderNo,

                                            curTaxNO,
                                            curbillidentity);
                                        // Reached only when every correction and UpdateCodeJPG
                                        // succeeded.
                                        DoCancelFailInfo(DzID);
                                    }
                                }
                                catch (Exception err)
                                {
                                    // This catch also covers exceptions from IsRefOrderNo and
                                    // BuyAuto. They are absorbed and returncode keeps its last
                                    // value.
                                    DoFailDzBillInfo(DzID, 0);
                                }
                            }
                            else
                            {
                                // The non-reversal save uses pdfUrl for both addresses and adds
                                // @Uid, which no other branch sends.
                                ParameterList objprolist = new ParameterList();

                                DataTable insertDataTable = new DataTable();
                                objprolist.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(objint.objects.invNo));//发票号码
                                objprolist.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(objint.objects.invCode));//发票代码
                                objprolist.addParameter("@BillType", SqlDbType.VarChar, 10, GetBillType(curInvType));//发票种类
                                objprolist.addParameter("@BillTitle", SqlDbType.VarChar, 1000, curCustomerName);//发票抬头
                                objprolist.addParameter("@DzID", SqlDbType.BigInt, 0, DzID);//电子发票ID
                                objprolist.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(objint.objects.pdfUrl));//图片地址
                                objprolist.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(objint.objects.pdfUrl));//发票地址

                                objprolist.addParameter("@BillRemark", SqlDbType.VarChar, 1000, curRemark);//发票内容备注
                                objprolist.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, curCustomerTaxCode);//发票购方税号
                                objprolist.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, curCustomerAddressPhone);//购方地址电话
                                objprolist.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, curCustomerBankAccount);//购方开户行账号
                                objprolist.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, curFpqqlsh);//电子发票的发票请求流水号值
                                objprolist.addParameter("@OrderNo", SqlDbType.VarChar, 1000, curOrderNo);//触发发票时的交易流水号值
                                objprolist.addParameter("@TaxNo", SqlDbType.VarChar, 1000, curTaxNO);//购方税号
                                objprolist.addParameter("@Identity", SqlDbType.VarChar, 1000, curbillidentity);//发票种类
                                // @Uid carries cacheKey, the Xml1 column read at the start.
                                objprolist.addParameter("@Uid", SqlDbType.VarChar, 1000, cacheKey);
                                objprolist.addParameter("@UserID", SqlDbType.BigInt, 8, curUserID);//操作员ID

                                returncode = DataSource.RunProc("Wygl_APP_Bill_InputSave", objprolist, insertDataTable);
                                // A negative Code takes its Summary from the first result cell
                                // when rows exist.
                                if (returncode.Code < 0 && insertDataTable.Rows.Count > 0)
                                { returncode.Summary = PublicFuction.CNullToStr(insertDataTable.Rows[0][0]); }

                            }
                        }
                        else
                        {
                            // Failure reports the response's msg and code in brackets plus
                            // skMessage, with Code -100.
                            returncode.Code = -100;
                            returncode.Summary = objint.msg + "[" + objint.code + "]" + skMessage;
                        }
                    }
                    else if (cnDzfpType == 5)
                    {
                        //税易通

                        string strx = PublicFuction.CNullToStr(dtquery.Rows[0]["Xml1"]);
                        // Xml1 is sent unchanged to the web service. Xml2 and Xml3 are only handed
                        // to WHHZMDealResponse along with the response.
                        string stry = PublicFuction.CNullToStr(dtquery.Rows[0]["Xml2"]);
                        string strz = PublicFuction.CNullToStr(dtquery.Rows[0]["Xml3"]);
                        // The count for the stored request serial is passed on to
                        // WHHZMDealResponse.
                        int noCount = QueryElectricKpCount(curFpqqlsh);

                        // This branch talks to the generated IEInvWebService proxy directly
                        // instead of a provider wrapper class.
                        WyglClass.IEInvWebService.IEInvWebService ws = new WyglClass.IEInvWebService.IEInvWebService();

                        // Logging the request before and the response after the call means a
                        // response that later fails to yield an invoice is still on record.
                        InsertSystemLog("电子发票请求:" + strx);
                        string strResult = ws.eiInterface(strx);
                        InsertSystemLog("电子发票返回:" + strResult);

                        WHHZMResponse obj = new WHHZMResponse();
                        // WHHZMDealResponse fills obj in place from the raw response, Xml2, Xml3,
                        // tax number, serial, count and remark. Everything after reads RETURNCODE,
                        // FP_HM, FP_DM and PDF_URL from it.
                        WHHZMDealResponse(strResult, obj, stry, strz, curTaxNO, curFpqqlsh, noCount, curRemark);

                        // Success is RETURNCODE "0000" or any non-empty FP_HM, so a response
                        // carrying an invoice number counts even with another code. There is no
                        // else branch, so failure returns Code 100. This branch has no separate
                        // reversal path.
                        if (obj.RETURNCODE == "0000" || PublicFuction.CNullToStr(obj.FP_HM) != "")
                        { 
                        
                            // DoCancelFailInfo gets the raw response text and runs before the
                            // save. It has already run even if the save then returns a negative
                            // Code.
                            DoCancelFailInfo(DzID, strResult);
                            //发票请求开具或查询处理成功  若成功开具则返回请求流水号。
                            ParameterList objprolist = new ParameterList();

                            DataTable insertDataTable = new DataTable();
                            objprolist.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(obj.FP_HM));//发票号码
                            objprolist.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(obj.FP_DM));//发票代码
                            objprolist.addParameter("@BillType", SqlDbType.VarChar, 10, GetDZBillType());//发票种类
                            objprolist.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(curCustomerName));//发票抬头
                            objprolist.addParameter("@DzID", SqlDbType.BigInt, 0, DzID);//电子发票ID
                            // PDF_URL is passed without CNullToStr, unlike the other fields, and
                            // fills both the image and the PDF address.
                            objprolist.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, obj.PDF_URL);//图片地址
                            objprolist.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, obj.PDF_URL);//发票地址

                            objprolist.addParameter("@BillRemark", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(curRemark));//发票内容备注
                            objprolist.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(curCustomerTaxCode));//发票购方税号
                            objprolist.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(curCustomerAddressPhone));//购方地址电话
                            objprolist.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(curCustomerBankAccount));//购方开户行账号
                            // The operator here is SystemUsers.UserID, not curUserID.
                            objprolist.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);//操作员ID

                            objprolist.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, curFpqqlsh);//电子发票的发票请求流水号值
                            // Both @Fpqqlsh and @OrderNo receive the stored request serial;
                            // curOrderNo is not sent.
                            objprolist.addParameter("@OrderNo", SqlDbType.VarChar, 1000, curFpqqlsh);//发票请求单号


                            returncode = DataSource.RunProc("Wygl_APP_Bill_InputSave", objprolist, insertDataTable);
                            // A negative Code takes its Summary from the first result cell when
                            // rows exist.
                            if (returncode.Code < 0 && insertDataTable.Rows.Count > 0)
                            { returncode.Summary = PublicFuction.CNullToStr(insertDataTable.Rows[0][0]); }
                        }
                    }
                    else if (cnDzfpType == 12)
                    {
                        // InvoiceGuoxin is built with the same argument shape as the default
                        // InvoiceBaiWang. The reversal lookup values are not used in this branch.
                        InvoiceGuoxin guoxin = new InvoiceGuoxin(curCustomerTaxCode, curCustomerAddressPhone, curCustomerBankAccount, curRemark, "", "", "", MobilePhone);
                        GxDZFPResponse obj = new GxDZFPResponse();
                        // InvType above 1 posts through PostBillInfoSL and takes its bill type
                        // from GetBillType. A value of 1 or below, including 0 from a null, uses
                        // PostDZFPBillInfo and the bill type and addresses reported in its
                        // response.
                        if (curInvType > 1)
                        {
                            obj = guoxin.PostBillInfoSL(curOrderNo,
                                                        curCustomerName,
                                                        curChargePaymentID,
                                                        curChargePreID,
                                                        "",
                                                        curInvType,
                                                        0,
                                                        ""
                                                        );
                            // A non-zero ReturnCode has no else in this sub-branch, so the method
                            // returns Code 100 with no Summary.
                            if (obj.ReturnCode == 0)
                            {
                                ParameterList objprolist = new ParameterList();

                                objprolist.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(obj.BillNum));//发票号码
                                objprolist.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(obj.BillCode));//发票代码
                                // No image or PDF address is sent in this save.
                                objprolist.addParameter("@BillType", SqlDbType.VarChar, 10, GetBillType(curInvType));//发票种类
                                objprolist.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(curCustomerName));//发票抬头

                                objprolist.addParameter("@ChargePaymentIDs", SqlDbType.VarChar, 0, curChargePaymentID);//收费PK
                                objprolist.addParameter("@ChargePreIDs", SqlDbType.VarChar, 0, curChargePreID);//预收PK
                                objprolist.addParameter("@SessionID", SqlDbType.VarChar, 1000, "");

                                objprolist.addParameter("@BillRemark", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(curRemark));//发票内容备注
                                objprolist.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(curCustomerTaxCode));//发票购方税号
                                objprolist.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(curCustomerAddressPhone));//购方地址电话
                                objprolist.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(curCustomerBankAccount));//购方开户行账号
                                // Both @Fpqqlsh and @OrderNo take curOrderNo.
                                objprolist.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, curOrderNo);//电子发票的发票请求流水号值
                                objprolist.addParameter("@OrderNo", SqlDbType.VarChar, 1000, curOrderNo);//触发发票时的交易流水号值
                                objprolist.addParameter("@DzID", SqlDbType.BigInt, 0, DzID);
                                objprolist.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);//操作员ID

                                // Results go into dtquery, and no Summary is copied out on a
                                // negative Code.
                                returncode = DataSource.RunProc("Wygl_APP_Bill_InputSave", objprolist, dtquery);
                            }
                        }
                        else
                        {
                            // The arguments are order number, customer name, both id lists and an
                            // empty string.
                            obj = guoxin.PostDZFPBillInfo(curOrderNo,
                                                          curCustomerName,
                                                          curChargePaymentID,
                                                          curChargePreID,
                                                          "");
                            //发票请求开具或查询处理成功  若成功开具则返回请求流水号。
                            if (obj.ReturnCode == 0)
                            {
                                ParameterList objprolist = new ParameterList();

                                objprolist.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(obj.BillNum));//发票号码
                                objprolist.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(obj.BillCode));//发票代码
                                // The bill type is whatever the response reports, passed through
                                // CNullToStr.
                                objprolist.addParameter("@BillType", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(obj.BillType));//发票种类
                                objprolist.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(curCustomerName));//发票抬头

                                objprolist.addParameter("@ChargePaymentIDs", SqlDbType.VarChar, 0, curChargePaymentID);//收费PK
                                objprolist.addParameter("@ChargePreIDs", SqlDbType.VarChar, 0, curChargePreID);//预收PK
                                objprolist.addParameter("@SessionID", SqlDbType.VarChar, 1000, "");
                                objprolist.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(obj.BillJPGUrl));//图片地址
                                objprolist.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(obj.BillPDFUrl));//发票地址

                                objprolist.addParameter("@BillRemark", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(curRemark));//发票内容备注
                                objprolist.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(curCustomerTaxCode));//发票购方税号
                                objprolist.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(curCustomerAddressPhone));//购方地址电话
                                objprolist.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(curCustomerBankAccount));//购方开户行账号
                                // As in the other sub-branch, the serial and the order number both
                                // take curOrderNo.
                                objprolist.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, curOrderNo);//电子发票的发票请求流水号值
                                objprolist.addParameter("@OrderNo", SqlDbType.VarChar, 1000, curOrderNo);//触发发票时的交易流水号值
                                objprolist.addParameter("@DzID", SqlDbType.BigInt, 0, DzID);
                                objprolist.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);//操作员ID

                                // Results again go into dtquery, and a negative Code carries no
                                // extracted Summary.
                                returncode = DataSource.RunProc("Wygl_APP_Bill_InputSave", objprolist, dtquery);
                            }
                            else
                            {
                                // The exception carries only ReturnMsg, without skMessage. The
                                // outer catch turns it into Code -100.
                                throw new Exception(obj.ReturnMsg);
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                // The exceptions reaching here are those not absorbed by the inner catches. They
                // include the deliberate throws in the type 10 and 12 branches and any error from
                // the query, a provider call or a save outside the correction blocks.
                returncode.Code = -100;
                // The exception message replaces any Summary set earlier.
                returncode.Summary = err.Message;
            }
            // The single exit: returncode holds the initial 100, a procedure result, or -100 with
            // a message.
            return returncode;
        }


    }
}
