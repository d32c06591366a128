/*
 * Issues an electronic invoice for a group of charge payments and pre-payments through one of
 * several invoicing clients, then stores the result with the stored procedure
 * Wygl_APP_Bill_InputSave. An integer system parameter picks the branch. Each branch calls its
 * client, applies that client's own success test, and on success fills the same save parameters
 * from that client's response fields. When the client reports failure, the branch throws; for
 * non-Alipay charges it first cancels every listed payment and pre-payment and clears the session.
 * Every exception ends in the one catch block, which reads the keepPayments flag set by the
 * branches for types 3 and 13, always calls DoFailDzBillInfo and rethrows with a fixed prefix.
 */
using System;
using BelleRia;
using BelleRia.Ado;
using System.Data;
using System.Web;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BelleRia.Base;
using Newsee.ElecInvoice;


namespace WyglClass.Charge
{
    /// <summary>
    /// 发票类（非自然排序）
    /// </summary>
    public partial class BillTax
    {
        /// <summary>
        /// 电子发票接口（普通票）
        /// </summary>
        /// <param name="FPQQLSH">发票请求流水号，32位</param>
        /// <param name="CustomerName">客户名称</param>
        /// <param name="CustomerTaxCode">客户纳税人识别号</param>
        /// <param name="CustomerAddressPhone">客户地址电话</param>
        /// <param name="CustomerBankAccount">客户银行账号</param>
        /// <param name="Remark">备注</param>
        /// <param name="ChargePaymentID">收款单ID</param>
        /// <param name="ChargePreID">预收款单ID</param>
        /// <param name="kPRUserName">开票人姓名</param>
        /// <param name="fHRUserName">复核人姓名</param>
        /// <param name="sKRUserName">收款人姓名</param>
        /// <param name="MobilePhone">手机</param>
        /// <param name="SessionID">缴费流程唯一号</param>
        /// <param name="IsAlipayCharge">是否支付宝缴费(1:是，0：否)</param>
        /// <param name="chargeBacklist">数电作废票需要设置为作废的FPQQLSH 为空串表示无作废</param>
        // 2020-06-01 增加接口传递单元号来进行纳税人和开票人匹配
        public void PostDZFPBillInfo(string FPQQLSH, string CustomerName, string CustomerTaxCode, string CustomerAddressPhone, string CustomerBankAccount,
            string Remark, string ChargePaymentID, string ChargePreID, string kPRUserName, string fHRUserName, string sKRUserName, string MobilePhone,
            string SessionID, int IsAlipayCharge, string chargeBacklist, string UnitValue)
        {
            // Control flow: read the provider type, call exactly one invoicing client, then either
            // save and clear the session, or undo the payments and throw. A provider type with no
            // branch below, for example 0 or 14, matches none of the else-if tests. The method
            // then returns without calling any client, saving anything or throwing.
            SystemParamValue sh = new SystemParamValue();
            // The provider type comes from a system parameter converted by CNullToInt. Every
            // branch below compares it with a fixed integer, so one value selects exactly one
            // client.
            int payIntnofaceType = PublicFuction.CNullToInt(sh.getParamValue("3035200605", "8"));
            // These locals are declared outside the try only because of C# scoping; keepPayments
            // is the one the catch block actually reads.
            BillTax bill;
            ParameterList p;
            DataTable dt;
            // Only the failure paths of types 3 and 13 set this to true, and only when
            // IsAlipayCharge is 0. It stays false everywhere else. The catch block reads it to
            // skip a second round of payment cancellation.
            bool keepPayments = false;
            try
            {
                // The customer and signer fields go into this BillTax instance. Types 1, 2, 4, 5,
                // 6 and 7 call their client methods on it. Type 3 calls its method on the current
                // instance. Types 8 to 13 each build their own client object from the same eight
                // values.
                bill = new BillTax(CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark,
                    kPRUserName, fHRUserName, sKRUserName, MobilePhone);
                // The list starts empty and only one branch fills it, so every parameter name is
                // added once per call.
                p = new ParameterList();
                // The table is only handed to RunProc; nothing in this method reads its rows
                // afterwards.
                dt = new DataTable();
                if (payIntnofaceType == 3)
                {
                    // This call runs on the current instance rather than on bill, and it takes a
                    // trailing 0 that no other branch passes in this form.
                    QueryElectricKpResult result = PostDZFPBillInfoCxfServerKp(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID, SessionID, 0);
                    // Both tests must hold: the result text is "success" and the first list entry
                    // has a non-empty invoice number. If the service answers "success" but c_fphm
                    // is empty, the call goes to the else branch, and keepPayments is set there.
                    if (result.result.ToString() == "success" && PublicFuction.CNullToStr(result.list[0].c_fphm) != "")
                    {
                        //将发票流水号CustomerCode与返回的Pdfurl
                        ReturnCode rsb = new ReturnCode();

                        // The invoice number and code come from the first entry of the result
                        // list. The bill type is not taken from the response but from
                        // GetDZBillType.
                        p.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.list[0].c_fphm));
                        p.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.list[0].c_fpdm));
                        p.addParameter("@BillType", SqlDbType.VarChar, 10, GetDZBillType());
                        p.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerName));
                        // Both ID lists are passed whole as the caller's comma-separated strings;
                        // the stored procedure, not this method, works with the individual IDs on
                        // success.
                        p.addParameter("@ChargePaymentIDs", SqlDbType.VarChar, 0, ChargePaymentID);
                        p.addParameter("@ChargePreIDs", SqlDbType.VarChar, 0, ChargePreID);
                        p.addParameter("@SessionID", SqlDbType.VarChar, 1000, SessionID);
                        // This response gives the image link and the PDF link separately. Several
                        // later branches put one link into both fields.
                        p.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.list[0].c_jpg_url));
                        p.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.list[0].c_url));
                        p.addParameter("@BillRemark", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Remark));
                        p.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerTaxCode));
                        p.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerAddressPhone));
                        p.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerBankAccount));
                        // Here Fpqqlsh holds the serial number returned by the service, while
                        // OrderNo keeps the caller's FPQQLSH, so the two columns can differ for
                        // this provider.
                        p.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.list[0].c_fpqqlsh));
                        p.addParameter("@OrderNo", SqlDbType.VarChar, 1000, FPQQLSH);
                        // TaxNo and Identity are added only in the branches for types 3 and 13,
                        // which share this response shape.
                        p.addParameter("@TaxNo", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.taxNo));
                        p.addParameter("@Identity", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.identity));
                        p.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);
                        // A positive Code counts as a saved bill. Zero or a negative value takes
                        // the else path.
                        rsb = DataSource.RunProc("Wygl_APP_Bill_InputSave", p, dt);
                        if (rsb.Code > 0)
                        {
                            // The session is cleared only after the bill row is saved. A failed
                            // save leaves it in place.
                            DeleteSessionID(SessionID);
                        }
                        else
                        {
                            // A failed save records the failure but does not throw, so the method
                            // returns normally. The caller is not told by an exception, and the
                            // payments stay as they are.
                            DoFailDzBillInfo(FPQQLSH, 0);
                        }
                    }
                    else
                    {
                        // For IsAlipayCharge 1 the payments and the session are left alone and
                        // only the error is thrown. The catch block also skips its rollback for
                        // that value.
                        if (IsAlipayCharge == 0)
                        {
                            // Example: result "success" with an empty c_fphm sets keepPayments to
                            // true. The cancellation below is then skipped, and so is the catch
                            // block's rollback. Any other result text leaves the flag false and
                            // cancels the payments.
                            keepPayments = result.result.ToString() == "success";
                            if (result.result.ToString() != "success")
                            {
                                // Split on commas yields one entry per ID. For example, "101,102"
                                // cancels payment 101 and then 102. An empty string still gives
                                // one empty entry, so PaymentCancel is called once.
                                string[] payIDs = ChargePaymentID.Split(',');
                                for (int i = 0; i < payIDs.Length; i++)
                                {
                                    new PaymentInfo().PaymentCancel(PublicFuction.CNullToInt64(payIDs[i]), "1", PublicFuction.CNullToInt(SystemUsers.UserID.ToString()));
                                }
                                // Unlike the payment list, an empty pre-payment string is guarded
                                // here, so no pre-payment cancellation is attempted.
                                if (ChargePreID.Length > 0)
                                {
                                    string[] prepayIDs = ChargePreID.Split(',');
                                    for (int i = 0; i < prepayIDs.Length; i++)
                                    {
                                        new ChargePrePaymentSingle().CancelByDzBill(PublicFuction.CNullToStr(prepayIDs[i]), "1", SystemUsers.UserID.ToString());
                                    }
                                }
                            }
                            // The session is cleared in both sub-cases, whether the payments were
                            // kept or cancelled.
                            DeleteSessionID(SessionID);
                            if (result.result.ToString() == "success")
                            {
                                // With a "success" result, the service's own per-invoice message
                                // and status from the first list entry explain the failure.
                                // skMessage is appended at the end.
                                throw new Exception("航信错误：" + result.list[0].c_resultmsg + "[" + result.list[0].c_status + "]" + skMessage);
                            }
                            else
                            {
                                // Without "success", the top-level errorMsg and the result text go
                                // into the message.
                                throw new Exception("航信错误：" + result.errorMsg + "[" + result.result + "]" + skMessage);
                            }
                        }
                        else
                        {
                            // The Alipay path throws the same two message forms as above, but
                            // touches neither the payments nor the session.
                            if (result.result.ToString() == "success")
                            {
                                throw new Exception("航信错误：" + result.list[0].c_resultmsg + "[" + result.list[0].c_status + "]" + skMessage);
                            }
                            else
                            {
                                throw new Exception("航信错误：" + result.errorMsg + "[" + result.result + "]" + skMessage);
                            }
                        }
                        
                    }
                }
                else if(payIntnofaceType == 2)
                {
                    // Type 2 calls PostDZFPBillInfA9 on bill, passing the caller's serial number
                    // and session.
                    WyglClass.eliWebService.ReturnElectronice result = bill.PostDZFPBillInfA9(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID, SessionID);
                    // Only the exact code "0000" counts as success. Any other code, including an
                    // empty one, goes to the failure branch.
                    if (result.returnCode == "0000")
                    {
                        //将发票流水号CustomerCode与返回的Pdfurl
                        ReturnCode rsb = new ReturnCode();

                        // Invoice number and code come from FP_HM and FP_DM, and the bill type
                        // from GetDZBillType.
                        p.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.FP_HM));
                        p.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.FP_DM));
                        p.addParameter("@BillType", SqlDbType.VarChar, 10, GetDZBillType());
                        p.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerName));
                        p.addParameter("@ChargePaymentIDs", SqlDbType.VarChar, 0, ChargePaymentID);
                        p.addParameter("@ChargePreIDs", SqlDbType.VarChar, 0, ChargePreID);
                        p.addParameter("@SessionID", SqlDbType.VarChar, 1000, SessionID);
                        // This response has a single PDF_URL, so the same link fills both the JPG
                        // and the PDF fields.
                        p.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.PDF_URL));
                        p.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.PDF_URL));
                        p.addParameter("@BillRemark", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Remark));
                        p.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerTaxCode));
                        p.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerAddressPhone));
                        p.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerBankAccount));
                        // For this provider Fpqqlsh and OrderNo both hold the caller's FPQQLSH.
                        p.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, FPQQLSH);
                        p.addParameter("@OrderNo", SqlDbType.VarChar, 1000, FPQQLSH);
                        p.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);
                        // The save and its follow-up match the other branches: a positive Code
                        // clears the session, and otherwise DoFailDzBillInfo runs without a throw.
                        rsb = DataSource.RunProc("Wygl_APP_Bill_InputSave", p, dt);
                        if (rsb.Code > 0)
                        {
                            DeleteSessionID(SessionID);
                        }
                        else
                        {
                            DoFailDzBillInfo(FPQQLSH, 0);
                        }
                    }
                    else
                    {
                        // Failure handling: cancel each payment ID, then each pre-payment ID if
                        // any, clear the session and throw. The throw lands in this method's own
                        // catch block, which for a provider other than 11 runs the cancellation
                        // again.
                        if (IsAlipayCharge == 0)
                        {
                            string[] payIDs = ChargePaymentID.Split(',');
                            for (int i = 0; i < payIDs.Length; i++)
                            {
                                new PaymentInfo().PaymentCancel(PublicFuction.CNullToInt64(payIDs[i]), "1", PublicFuction.CNullToInt(SystemUsers.UserID.ToString()));
                            }
                            if (ChargePreID.Length > 0)
                            {
                                string[] prepayIDs = ChargePreID.Split(',');
                                for (int i = 0; i < prepayIDs.Length; i++)
                                {
                                    new ChargePrePaymentSingle().CancelByDzBill(PublicFuction.CNullToStr(prepayIDs[i]), "1", SystemUsers.UserID.ToString());
                                }
                            }
                            DeleteSessionID(SessionID);
                            // The message has the form returnMsg[returnCode] followed by
                            // skMessage. The catch block later prefixes it again.
                            throw new Exception(result.returnMsg + "[" + result.returnCode + "]" + skMessage);
                        }
                        else
                        {
                            // For Alipay charges only the error is raised; payments and session
                            // are untouched here and in the catch block.
                            throw new Exception(result.returnMsg + "[" + result.returnCode + "]" + skMessage);
                        }
                    }
                }
                else if (payIntnofaceType == 4)
                {
                    // Type 4 is the only client call that does not receive the caller's FPQQLSH.
                    // It gets only the customer name, the two ID lists and the session.
                    TCISDZFPResponse result = bill.PostDZFPBillInfoTCIS(CustomerName, ChargePaymentID, ChargePreID, SessionID);
                    // Only the exact code "3" is treated as success here. Every other code takes
                    // the failure path.
                    if(result.code == "3")
                    {
                        //将发票流水号CustomerCode与返回的Pdfurl
                        p.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.@object.fphm));
                        // Invoice number and code are read from the nested @object of the
                        // response, while the link below comes from the top-level url field.
                        p.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.@object.fpdm));
                        p.addParameter("@BillType", SqlDbType.VarChar, 10, GetDZBillType());
                        p.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerName));
                        p.addParameter("@ChargePaymentIDs", SqlDbType.VarChar, 0, ChargePaymentID);
                        p.addParameter("@ChargePreIDs", SqlDbType.VarChar, 0, ChargePreID);
                        p.addParameter("@SessionID", SqlDbType.VarChar, 1000, SessionID);
                        // Both link fields take the same top-level url and are declared with size
                        // 0, unlike the size-1000 link fields in the other branches.
                        p.addParameter("@BillJPGUrl", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(result.url));
                        p.addParameter("@BillPDFUrl", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(result.url));
                        p.addParameter("@BillRemark", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Remark));
                        p.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerTaxCode));
                        p.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerAddressPhone));
                        p.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerBankAccount));
                        // Fpqqlsh takes the fpjym value from the response. This branch adds no
                        // @OrderNo parameter, so the caller's FPQQLSH is not saved with the bill.
                        p.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.@object.fpjym));
                        p.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);
                        // Here the save result is declared at the point of the call rather than
                        // before the response check.
                        ReturnCode rsb = DataSource.RunProc("Wygl_APP_Bill_InputSave", p, dt);
                        // Clearing the session also needs a non-empty url. Example: Code 1 with an
                        // empty url leaves the session in place and records no failure. Code 0
                        // also matches neither test, so the method returns quietly in both cases.
                        if (rsb.Code > 0  && PublicFuction.CNullToStr(result.url) != "")
                        {
                            DeleteSessionID(SessionID);
                        }
                        else if(rsb.Code < 0)
                        {
                            // Only a negative save code is recorded as a failed invoice in this
                            // branch.
                            DoFailDzBillInfo(FPQQLSH, 0);
                        }
                    }
                    else
                    {
                        // Failure handling for non-Alipay charges matches type 2: cancel the
                        // payments and pre-payments, clear the session and throw into the catch
                        // block.
                        if (IsAlipayCharge == 0)
                        {
                            string[] payIDs = ChargePaymentID.Split(',');
                            for (int i = 0; i < payIDs.Length; i++)
                            {
                                new PaymentInfo().PaymentCancel(PublicFuction.CNullToInt64(payIDs[i]), "1", PublicFuction.CNullToInt(SystemUsers.UserID.ToString()));
                            }
                            if (ChargePreID.Length > 0)
                            {
                                string[] prepayIDs = ChargePreID.Split(',');
                                for (int i = 0; i < prepayIDs.Length; i++)
                                {
                                    new ChargePrePaymentSingle().CancelByDzBill(PublicFuction.CNullToStr(prepayIDs[i]), "1", SystemUsers.UserID.ToString());
                                }
                            }
                            DeleteSessionID(SessionID);
                            // The message has the form message[code] followed by skMessage.
                            throw new Exception(result.message + "[" + result.code + "]" + skMessage);
                        }
                        else
                        {
                            throw new Exception(result.message + "[" + result.code + "]" + skMessage);
                        }
                    }
                }
                else if (payIntnofaceType == 1)
                {
                    // Type 1 calls PostDZFPBillInfo on bill. Its response carries the bill type
                    // itself.
                    ReturnCode rsb = new ReturnCode();
                    //将发票流水号CustomerCode与返回的Pdfurl
                    DZFPResponse result = bill.PostDZFPBillInfo(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID, SessionID);
                    // ReturnCode is compared as a number; only 0 is success.
                    if (result.ReturnCode == 0)
                    {
                        p.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.BillNum));
                        p.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.BillCode));
                        // The bill type is saved from the response instead of GetDZBillType. Types
                        // 7, 8 and 12 follow the same rule.
                        p.addParameter("@BillType", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(result.BillType));
                        p.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerName));
                        p.addParameter("@ChargePaymentIDs", SqlDbType.VarChar, 0, ChargePaymentID);
                        p.addParameter("@ChargePreIDs", SqlDbType.VarChar, 0, ChargePreID);
                        p.addParameter("@SessionID", SqlDbType.VarChar, 1000, SessionID);
                        p.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.BillJPGUrl));
                        p.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.BillPDFUrl));
                        p.addParameter("@BillRemark", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Remark));
                        p.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerTaxCode));
                        p.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerAddressPhone));
                        p.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerBankAccount));
                        // Fpqqlsh and OrderNo both keep the caller's FPQQLSH.
                        p.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, FPQQLSH);
                        p.addParameter("@OrderNo", SqlDbType.VarChar, 1000, FPQQLSH);
                        p.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);
                        rsb = DataSource.RunProc("Wygl_APP_Bill_InputSave", p, dt);
                        // When the save fails, DoFailDzBillInfo is called and the session stays
                        // as it is.
                        if (rsb.Code > 0)
                        {
                            DeleteSessionID(SessionID);
                        }
                        else
                        {
                            DoFailDzBillInfo(FPQQLSH, 0);
                        }
                    }
                    else
                    {
                        // On failure for non-Alipay charges, each payment and pre-payment is
                        // cancelled, the session is cleared, and the throw goes on to the catch
                        // block.
                        if (IsAlipayCharge == 0)
                        {
                            string[] payIDs = ChargePaymentID.Split(',');
                            for (int i = 0; i < payIDs.Length; i++)
                            {
                                new PaymentInfo().PaymentCancel(PublicFuction.CNullToInt64(payIDs[i]), "1", PublicFuction.CNullToInt(SystemUsers.UserID.ToString()));
                            }
                            if (ChargePreID.Length > 0)
                            {
                                string[] prepayIDs = ChargePreID.Split(',');
                                for (int i = 0; i < prepayIDs.Length; i++)
                                {
                                    new ChargePrePaymentSingle().CancelByDzBill(PublicFuction.CNullToStr(prepayIDs[i]), "1", SystemUsers.UserID.ToString());
                                }
                            }
                            DeleteSessionID(SessionID);
                            // The message has the form ReturnMsg[ReturnCode] followed by
                            // skMessage.
                            throw new Exception(result.ReturnMsg + "[" + result.ReturnCode + "]" + skMessage);
                        }
                        else
                        {
                            throw new Exception(result.ReturnMsg + "[" + result.ReturnCode + "]" + skMessage);
                        }
                    }
                }
                else if (payIntnofaceType == 5)
                {
                    // Type 5 passes an empty string where the other clients receive SessionID,
                    // plus a trailing 0. The session ID is still used for the save and for
                    // clearing afterwards.
                    WHHZMResponse result = bill.WHPostDZFPBillInfA9(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID, "", 0);
                    // Either test is enough. A code other than "0000" still counts as issued when
                    // FP_HM is not empty, and "0000" counts even with an empty FP_HM.
                    if (result.RETURNCODE == "0000" || PublicFuction.CNullToStr(result.FP_HM) != "")
                    {
                        //将发票流水号CustomerCode与返回的Pdfurl

                        p.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.FP_HM));
                        p.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.FP_DM));
                        p.addParameter("@BillType", SqlDbType.VarChar, 10, GetDZBillType());
                        p.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerName));
                        p.addParameter("@ChargePaymentIDs", SqlDbType.VarChar, 0, ChargePaymentID);
                        p.addParameter("@ChargePreIDs", SqlDbType.VarChar, 0, ChargePreID);
                        p.addParameter("@SessionID", SqlDbType.VarChar, 1000, SessionID);
                        // PDF_URL is passed as is, without CNullToStr, and fills both link fields.
                        p.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, result.PDF_URL);
                        p.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, result.PDF_URL);
                        p.addParameter("@BillRemark", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Remark));
                        p.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerTaxCode));
                        p.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerAddressPhone));
                        p.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerBankAccount));
                        // The parameter order differs from other branches: UserID comes before
                        // Fpqqlsh and OrderNo, both of which hold the caller's FPQQLSH.
                        p.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);
                        p.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, FPQQLSH);
                        p.addParameter("@OrderNo", SqlDbType.VarChar, 1000, FPQQLSH);
                        //将发票流水号CustomerCode与返回的Pdfurl
                        ReturnCode rsb = DataSource.RunProc("Wygl_APP_Bill_InputSave", p, dt);
                        // A positive save code clears the session. Otherwise the failure is
                        // recorded and the method returns without throwing.
                        if (rsb.Code > 0)
                        {
                            DeleteSessionID(SessionID);
                        }
                        else
                        {
                            DoFailDzBillInfo(FPQQLSH, 0);
                        }
                    }
                    else
                    {
                        // Failure handling for non-Alipay charges cancels the payments and
                        // pre-payments, clears the session and throws into the catch block.
                        if (IsAlipayCharge == 0)
                        {
                            string[] payIDs = ChargePaymentID.Split(',');
                            for (int i = 0; i < payIDs.Length; i++)
                            {
                                new PaymentInfo().PaymentCancel(PublicFuction.CNullToInt64(payIDs[i]), "1", PublicFuction.CNullToInt(SystemUsers.UserID.ToString()));
                            }
                            if (ChargePreID.Length > 0)
                            {
                                string[] prepayIDs = ChargePreID.Split(',');
                                for (int i = 0; i < prepayIDs.Length; i++)
                                {
                                    new ChargePrePaymentSingle().CancelByDzBill(PublicFuction.CNullToStr(prepayIDs[i]), "1", SystemUsers.UserID.ToString());
                                }
                            }
                            DeleteSessionID(SessionID);
                            // The message has the form RETURNMESSAGE[RETURNCODE] followed by
                            // skMessage.
                            throw new Exception(result.RETURNMESSAGE + "[" + result.RETURNCODE + "]" + skMessage);
                        }
                        else
                        {
                            throw new Exception(result.RETURNMESSAGE + "[" + result.RETURNCODE + "]" + skMessage);
                        }
                    }
                }
                else if(payIntnofaceType == 6)
                {
                    // Type 6 is the only branch that forwards chargeBacklist to its client, so
                    // only it can act on the serial numbers listed there.
                    SzAisinoDzfpResult result = bill.PostSzAisinoDzfp(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID, SessionID, chargeBacklist);
                    // As with type 5, either the code "0000" or a non-empty FPHM marks the invoice
                    // as issued.
                    if (result.RETURNCODE == "0000" || PublicFuction.CNullToStr(result.FPHM) != "")
                    {
                        //将发票流水号CustomerCode与返回的Pdfurl
                        ReturnCode rsb = new ReturnCode();

                        p.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.FPHM));
                        p.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.FPDM));
                        p.addParameter("@BillType", SqlDbType.VarChar, 10, GetDZBillType());
                        p.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerName));
                        p.addParameter("@ChargePaymentIDs", SqlDbType.VarChar, 0, ChargePaymentID);
                        p.addParameter("@ChargePreIDs", SqlDbType.VarChar, 0, ChargePreID);
                        p.addParameter("@SessionID", SqlDbType.VarChar, 1000, SessionID);
                        // The one PDFURL fills both link fields. Fpqqlsh and OrderNo below both
                        // hold the caller's FPQQLSH.
                        p.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.PDFURL));
                        p.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.PDFURL));
                        p.addParameter("@BillRemark", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Remark));
                        p.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerTaxCode));
                        p.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerAddressPhone));
                        p.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerBankAccount));
                        p.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, FPQQLSH);
                        p.addParameter("@OrderNo", SqlDbType.VarChar, 1000, FPQQLSH);
                        p.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);
                        rsb = DataSource.RunProc("Wygl_APP_Bill_InputSave", p, dt);
                        // A positive save code clears the session and, when a list was given, runs
                        // the write-back below.
                        if (rsb.Code > 0)
                        {
                            DeleteSessionID(SessionID);
                            // 数电票红冲回写
                            if (PublicFuction.CNullToStr(chargeBacklist) != "")
                            {
                                // The write-back runs only after the new bill is saved and only
                                // when chargeBacklist is not empty. It passes the list with the
                                // new invoice number, the new invoice code and the bill type. When
                                // the save fails, it is skipped.
                                ChargeBack(chargeBacklist, PublicFuction.CNullToStr(result.FPHM), PublicFuction.CNullToStr(result.FPDM), GetDZBillType());
                            }
                        }
                        else
                        {
                            // A failed save records the failure without throwing and without
                            // running the write-back.
                            DoFailDzBillInfo(FPQQLSH, 0);
                        }
                    }
                    else
                    {
                        // Failure handling for non-Alipay charges cancels the payments and
                        // pre-payments, clears the session and throws into the catch block.
                        if (IsAlipayCharge == 0)
                        {
                            string[] payIDs = ChargePaymentID.Split(',');
                            for (int i = 0; i < payIDs.Length; i++)
                            {
                                new PaymentInfo().PaymentCancel(PublicFuction.CNullToInt64(payIDs[i]), "1", PublicFuction.CNullToInt(SystemUsers.UserID.ToString()));
                            }
                            if (ChargePreID.Length > 0)
                            {
                                string[] prepayIDs = ChargePreID.Split(',');
                                for (int i = 0; i < prepayIDs.Length; i++)
                                {
                                    new ChargePrePaymentSingle().CancelByDzBill(PublicFuction.CNullToStr(prepayIDs[i]), "1", SystemUsers.UserID.ToString());
                                }
                            }
                            DeleteSessionID(SessionID);
                            // The message has the form RETURNMSG[RETURNCODE] followed by
                            // skMessage.
                            throw new Exception(result.RETURNMSG + "[" + result.RETURNCODE + "]" + skMessage);
                        } 
                        else
                        {
                            throw new Exception(result.RETURNMSG + "[" + result.RETURNCODE + "]" + skMessage);
                        }
                    }
                }
                else if(payIntnofaceType == 7)
                {
                    //将发票流水号CustomerCode与返回的Pdfurl
                    ReturnCode rsb = new ReturnCode();
                    // Provider 7 follows the same ReturnCode 0 rule and response shape as provider
                    // 1, and a failed save also calls DoFailDzBillInfo.
                    DZFPResponse result = bill.PostDZFPBillInfo51(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID, SessionID, 0);
                    if (result.ReturnCode == 0)
                    {
                        p.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.BillNum));
                        p.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.BillCode));
                        p.addParameter("@BillType", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(result.BillType));
                        p.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerName));
                        p.addParameter("@ChargePaymentIDs", SqlDbType.VarChar, 0, ChargePaymentID);
                        p.addParameter("@ChargePreIDs", SqlDbType.VarChar, 0, ChargePreID);
                        p.addParameter("@SessionID", SqlDbType.VarChar, 1000, SessionID);
                        p.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.BillJPGUrl));
                        p.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.BillPDFUrl));
                        p.addParameter("@BillRemark", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Remark));
                        p.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerTaxCode));
                        p.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerAddressPhone));
                        p.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerBankAccount));
                        p.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, FPQQLSH);
                        p.addParameter("@OrderNo", SqlDbType.VarChar, 1000, FPQQLSH);
                        p.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);
                        // The save and its follow-up use the same Code test as types 1 and 2.
                        rsb = DataSource.RunProc("Wygl_APP_Bill_InputSave", p, dt);
                        if (rsb.Code > 0)
                        {
                            DeleteSessionID(SessionID);
                        }
                        else
                        {
                            DoFailDzBillInfo(FPQQLSH, 0);
                        }
                    }
                    else
                    {
                        // On failure for non-Alipay charges, the payments and pre-payments are
                        // cancelled, the session is cleared and the catch block gets the
                        // exception.
                        if (IsAlipayCharge == 0)
                        {
                            string[] payIDs = ChargePaymentID.Split(',');
                            for (int i = 0; i < payIDs.Length; i++)
                            {
                                new PaymentInfo().PaymentCancel(PublicFuction.CNullToInt64(payIDs[i]), "1", PublicFuction.CNullToInt(SystemUsers.UserID.ToString()));
                            }
                            if (ChargePreID.Length > 0)
                            {
                                string[] prepayIDs = ChargePreID.Split(',');
                                for (int i = 0; i < prepayIDs.Length; i++)
                                {
                                    new ChargePrePaymentSingle().CancelByDzBill(PublicFuction.CNullToStr(prepayIDs[i]), "1", SystemUsers.UserID.ToString());
                                }
                            }
                            DeleteSessionID(SessionID);
                            // The message has the form ReturnMsg[ReturnCode] followed by
                            // skMessage.
                            throw new Exception(result.ReturnMsg + "[" + result.ReturnCode + "]" + skMessage);
                        }
                        else
                        {
                            throw new Exception(result.ReturnMsg + "[" + result.ReturnCode + "]" + skMessage);
                        }
                    }
                }
                else if (payIntnofaceType == 8)
                {
                    //将发票流水号CustomerCode与返回的Pdfurl
                    ReturnCode rsb = new ReturnCode();
                    // Provider 8 builds its own client with the same customer and signer fields,
                    // and its response is the provider library's DZFPResponse type, not the local one.
                    InvoiceFJBW invoiceFJBW = new InvoiceFJBW(CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark,
                        kPRUserName, fHRUserName, sKRUserName, MobilePhone);
                    // The client also gets a trailing 0, and the response fields are read with the
                    // same names as the local DZFPResponse.
                    Newsee.ElecInvoice.DZFPResponse result = invoiceFJBW.PostDZFPBillInfoFJ(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID, SessionID, 0);
                    // Only ReturnCode 0 is success. The bill type, links and numbers are then all
                    // taken from the response.
                    if (result.ReturnCode == 0)
                    {
                        p.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.BillNum));
                        p.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.BillCode));
                        p.addParameter("@BillType", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(result.BillType));
                        p.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerName));
                        p.addParameter("@ChargePaymentIDs", SqlDbType.VarChar, 0, ChargePaymentID);
                        p.addParameter("@ChargePreIDs", SqlDbType.VarChar, 0, ChargePreID);
                        p.addParameter("@SessionID", SqlDbType.VarChar, 1000, SessionID);
                        p.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.BillJPGUrl));
                        p.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.BillPDFUrl));
                        p.addParameter("@BillRemark", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Remark));
                        p.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerTaxCode));
                        p.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerAddressPhone));
                        p.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerBankAccount));
                        p.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, FPQQLSH);
                        p.addParameter("@OrderNo", SqlDbType.VarChar, 1000, FPQQLSH);
                        p.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);
                        rsb = DataSource.RunProc("Wygl_APP_Bill_InputSave", p, dt);
                        // A positive save code clears the session; otherwise DoFailDzBillInfo runs
                        // and the method returns normally.
                        if (rsb.Code > 0)
                        {
                            DeleteSessionID(SessionID);
                        }
                        else
                        {
                            DoFailDzBillInfo(FPQQLSH, 0);
                        }
                    }
                    else
                    {
                        // Failure handling for non-Alipay charges matches the other branches:
                        // cancel, clear the session, throw into the catch block.
                        if (IsAlipayCharge == 0)
                        {
                            string[] payIDs = ChargePaymentID.Split(',');
                            for (int i = 0; i < payIDs.Length; i++)
                            {
                                new PaymentInfo().PaymentCancel(PublicFuction.CNullToInt64(payIDs[i]), "1", PublicFuction.CNullToInt(SystemUsers.UserID.ToString()));
                            }
                            if (ChargePreID.Length > 0)
                            {
                                string[] prepayIDs = ChargePreID.Split(',');
                                for (int i = 0; i < prepayIDs.Length; i++)
                                {
                                    new ChargePrePaymentSingle().CancelByDzBill(PublicFuction.CNullToStr(prepayIDs[i]), "1", SystemUsers.UserID.ToString());
                                }
                            }
                            DeleteSessionID(SessionID);
                            // The message has the form ReturnMsg[ReturnCode] followed by
                            // skMessage.
                            throw new Exception(result.ReturnMsg + "[" + result.ReturnCode + "]" + skMessage);
                        }
                        else
                        {
                            throw new Exception(result.ReturnMsg + "[" + result.ReturnCode + "]" + skMessage);
                        }
                    }
                }
                else if (payIntnofaceType == 9)
                {
                    //将发票流水号CustomerCode与返回的Pdfurl
                    ReturnCode rsb = new ReturnCode();
                    // Type 9 builds an InvoiceHY client from the same eight customer and signer
                    // values used for bill.
                    InvoiceHY invoiceHY = new InvoiceHY(CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark,
                        kPRUserName, fHRUserName, sKRUserName, MobilePhone);
                    // The call passes a trailing 0 and returns a BussResult whose result field is
                    // tested as text.
                    BussResult result = invoiceHY.PostDZFPBillInfoHY(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID, SessionID, 0);
                    // The test is an exact, case-sensitive match on "SUCCESS" in capitals. Type 3
                    // instead compares against the lowercase "success".
                    if (result.result.ToString() == "SUCCESS")
                    {
                        p.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.fp_hm));
                        p.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.fp_dm));
                        p.addParameter("@BillType", SqlDbType.VarChar, 10, GetDZBillType());
                        p.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerName));
                        p.addParameter("@ChargePaymentIDs", SqlDbType.VarChar, 0, ChargePaymentID);
                        p.addParameter("@ChargePreIDs", SqlDbType.VarChar, 0, ChargePreID);
                        p.addParameter("@SessionID", SqlDbType.VarChar, 1000, SessionID);
                        // One url fills both link fields. The bill type comes from GetDZBillType.
                        p.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.url));
                        p.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.url));
                        p.addParameter("@BillRemark", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Remark));
                        p.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerTaxCode));
                        p.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerAddressPhone));
                        p.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerBankAccount));
                        p.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, FPQQLSH);
                        p.addParameter("@OrderNo", SqlDbType.VarChar, 1000, FPQQLSH);
                        p.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);
                        rsb = DataSource.RunProc("Wygl_APP_Bill_InputSave", p, dt);
                        // A positive save code clears the session; otherwise the failure is
                        // recorded and no exception is raised.
                        if (rsb.Code > 0)
                        {
                            DeleteSessionID(SessionID);
                        }
                        else
                        {
                            DoFailDzBillInfo(FPQQLSH, 0);
                        }
                    }
                    else
                    {
                        // Failure handling for non-Alipay charges cancels every payment and
                        // pre-payment, clears the session and throws into the catch block.
                        if (IsAlipayCharge == 0)
                        {
                            string[] payIDs = ChargePaymentID.Split(',');
                            for (int i = 0; i < payIDs.Length; i++)
                            {
                                new PaymentInfo().PaymentCancel(PublicFuction.CNullToInt64(payIDs[i]), "1", PublicFuction.CNullToInt(SystemUsers.UserID.ToString()));
                            }
                            if (ChargePreID.Length > 0)
                            {
                                string[] prepayIDs = ChargePreID.Split(',');
                                for (int i = 0; i < prepayIDs.Length; i++)
                                {
                                    new ChargePrePaymentSingle().CancelByDzBill(PublicFuction.CNullToStr(prepayIDs[i]), "1", SystemUsers.UserID.ToString());
                                }
                            }
                            DeleteSessionID(SessionID);
                            // The message has the form msg[result] followed by skMessage.
                            throw new Exception(result.msg + "[" + result.result + "]" + skMessage);
                        }
                        else
                        {
                            throw new Exception(result.msg + "[" + result.result + "]" + skMessage);
                        }
                    }
                }
                else if (payIntnofaceType == 10)//百旺
                {
                    //将发票流水号CustomerCode与返回的Pdfurl
                    ReturnCode rsb = new ReturnCode();
                    // Type 10 builds an InvoiceBaiWang client from the same eight customer and
                    // signer values.
                    Newsee.ElecInvoice.InvoiceBaiWang invoiceBW = new Newsee.ElecInvoice.InvoiceBaiWang(CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark,
                        kPRUserName, fHRUserName, sKRUserName, MobilePhone);
                    // The call passes a trailing 0 and an empty string after the session ID.
                    com.baiwang.bop.response.entity.InvoiceOpenResponse response = invoiceBW.PostDZFPBillInfoBw(FPQQLSH, CustomerName
                        , ChargePaymentID, ChargePreID, SessionID, 0,"");
                    // Success is judged only by a non-empty invoiceNo; the response code is not
                    // checked on this path.
                    if (PublicFuction.CNullToStr(response.invoiceNo) != "")
                    {
                        p.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(response.invoiceNo));
                        p.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(response.invoiceCode));
                        p.addParameter("@BillType", SqlDbType.VarChar, 10, GetDZBillType());
                        p.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerName));
                        p.addParameter("@ChargePaymentIDs", SqlDbType.VarChar, 0, ChargePaymentID);
                        p.addParameter("@ChargePreIDs", SqlDbType.VarChar, 0, ChargePreID);
                        p.addParameter("@SessionID", SqlDbType.VarChar, 1000, SessionID);
                        // Both link fields are filled from response.message, the same field used
                        // as the error text on failure.
                        p.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(response.message));
                        p.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(response.message));
                        p.addParameter("@BillRemark", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Remark));
                        p.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerTaxCode));
                        p.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerAddressPhone));
                        p.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerBankAccount));
                        // Fpqqlsh takes the requestId from the response, while OrderNo keeps the
                        // caller's FPQQLSH.
                        p.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(response.requestId));
                        p.addParameter("@OrderNo", SqlDbType.VarChar, 1000, FPQQLSH);
                        p.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);
                        rsb = DataSource.RunProc("Wygl_APP_Bill_InputSave", p, dt);
                        // A positive save code clears the session; otherwise DoFailDzBillInfo runs
                        // and the method returns normally.
                        if (rsb.Code > 0)
                        {
                            DeleteSessionID(SessionID);
                        }
                        else
                        {
                            DoFailDzBillInfo(FPQQLSH, 0);
                        }
                    }
                    else
                    {
                        // On failure this branch throws. With IsAlipayCharge 0 it cancels and
                        // clears the session first. With IsAlipayCharge 1 it only throws.
                        if (IsAlipayCharge == 0)
                        {
                            string[] payIDs = ChargePaymentID.Split(',');
                            for (int i = 0; i < payIDs.Length; i++)
                            {
                                new PaymentInfo().PaymentCancel(PublicFuction.CNullToInt64(payIDs[i]), "1", PublicFuction.CNullToInt(SystemUsers.UserID.ToString()));
                            }
                            if (ChargePreID.Length > 0)
                            {
                                string[] prepayIDs = ChargePreID.Split(',');
                                for (int i = 0; i < prepayIDs.Length; i++)
                                {
                                    new ChargePrePaymentSingle().CancelByDzBill(PublicFuction.CNullToStr(prepayIDs[i]), "1", SystemUsers.UserID.ToString());
                                }
                            }
                            DeleteSessionID(SessionID);
                        }
                        // The single throw serves both Alipay cases. The message is
                        // CNullToStr(message)[code] followed by skMessage.
                        throw new Exception(PublicFuction.CNullToStr(response.message) + "[" + response.code + "]" + skMessage);
                    }
                }
                else if (payIntnofaceType == 11)
                {
                    //将发票流水号CustomerCode与返回的Pdfurl
                    ReturnCode rsb = new ReturnCode();
                    // Type 11 builds an InvoiceLeShui client from the same eight customer and
                    // signer values.
                    InvoiceLeShui invoiceLs = new InvoiceLeShui(CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark, 
                        kPRUserName, fHRUserName, sKRUserName, MobilePhone);
                    // This is the only branch that passes UnitValue to its client, together with a
                    // trailing 0.
                    InvoicePdfResult result = invoiceLs.PostDZFPBillInfoSL(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID,
                        SessionID, UnitValue,0);
                    // Success is judged only by a non-null objects field. The code is not
                    // consulted on this path.
                    if (result.objects != null)
                    {
                        p.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.objects.invNo));
                        p.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.objects.invCode));
                        p.addParameter("@BillType", SqlDbType.VarChar, 10, GetDZBillType());
                        p.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerName));
                        p.addParameter("@ChargePaymentIDs", SqlDbType.VarChar, 0, ChargePaymentID);
                        p.addParameter("@ChargePreIDs", SqlDbType.VarChar, 0, ChargePreID);
                        p.addParameter("@SessionID", SqlDbType.VarChar, 1000, SessionID);
                        // The single pdfUrl fills both link fields. Invoice number and code come
                        // from invNo and invCode.
                        p.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.objects.pdfUrl));
                        p.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.objects.pdfUrl));
                        p.addParameter("@BillRemark", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Remark));
                        p.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerTaxCode));
                        p.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerAddressPhone));
                        p.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerBankAccount));
                        // Fpqqlsh takes billGuid from the response, and OrderNo keeps the caller's
                        // FPQQLSH.
                        p.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.objects.billGuid));
                        p.addParameter("@OrderNo", SqlDbType.VarChar, 1000, FPQQLSH);
                        p.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);
                        rsb = DataSource.RunProc("Wygl_APP_Bill_InputSave", p, dt);
                        // A positive save code clears the session; otherwise DoFailDzBillInfo runs
                        // without a throw.
                        if (rsb.Code > 0)
                        {
                            DeleteSessionID(SessionID);
                        }
                        else
                        {
                            DoFailDzBillInfo(FPQQLSH, 0);
                        }
                    }
                    else
                    {
                        if (IsAlipayCharge == 0)
                        {
                            // Example: objects is null and code is "200". The payments are kept
                            // and only the session is cleared before the throw. Any other code,
                            // such as "500", cancels every payment and pre-payment first.
                            if (result.code.ToString() != "200")
                            {
                                string[] payIDs = ChargePaymentID.Split(',');
                                for (int i = 0; i < payIDs.Length; i++)
                                {
                                    new PaymentInfo().PaymentCancel(PublicFuction.CNullToInt64(payIDs[i]), "1", PublicFuction.CNullToInt(SystemUsers.UserID.ToString()));
                                }
                                if (ChargePreID.Length > 0)
                                {
                                    string[] prepayIDs = ChargePreID.Split(',');
                                    for (int i = 0; i < prepayIDs.Length; i++)
                                    {
                                        new ChargePrePaymentSingle().CancelByDzBill(PublicFuction.CNullToStr(prepayIDs[i]), "1", SystemUsers.UserID.ToString());
                                    }
                                }
                            }
                            // The session is cleared whether or not the payments were cancelled.
                            // The catch block then skips its rollback for type 11.
                            DeleteSessionID(SessionID);
                            // The message has the form msg[code] followed by skMessage.
                            throw new Exception(result.msg + "[" + result.code + "]" + skMessage);
                        }
                        else
                        {
                            throw new Exception(result.msg + "[" + result.code + "]" + skMessage);
                        }
                    }
                }
                else if (payIntnofaceType == 12)
                {
                    //将发票流水号CustomerCode与返回的Pdfurl
                    ReturnCode rsb = new ReturnCode();
                    // Type 12 builds an InvoiceGuoxin client from the same eight customer and
                    // signer values.
                    InvoiceGuoxin guoxin = new InvoiceGuoxin(CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark,
                        kPRUserName, fHRUserName, sKRUserName, MobilePhone);
                    // The call takes the caller's serial number and session with no trailing flag,
                    // and returns a GxDZFPResponse.
                    GxDZFPResponse result = guoxin.PostDZFPBillInfo(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID, SessionID);
                    // Only ReturnCode 0 is success. The bill type is then saved from the response,
                    // as in types 1, 7 and 8.
                    if (result.ReturnCode == 0)
                    {
                        p.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.BillNum));
                        p.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.BillCode));
                        p.addParameter("@BillType", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(result.BillType));
                        p.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerName));
                        p.addParameter("@ChargePaymentIDs", SqlDbType.VarChar, 0, ChargePaymentID);
                        p.addParameter("@ChargePreIDs", SqlDbType.VarChar, 0, ChargePreID);
                        p.addParameter("@SessionID", SqlDbType.VarChar, 1000, SessionID);
                        p.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.BillJPGUrl));
                        p.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.BillPDFUrl));
                        p.addParameter("@BillRemark", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Remark));
                        p.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerTaxCode));
                        p.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerAddressPhone));
                        p.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerBankAccount));
                        p.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, FPQQLSH);
                        p.addParameter("@OrderNo", SqlDbType.VarChar, 1000, FPQQLSH);
                        p.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);
                        // A positive save code clears the session; otherwise the failure is
                        // recorded and the method returns normally.
                        rsb = DataSource.RunProc("Wygl_APP_Bill_InputSave", p, dt);
                        if (rsb.Code > 0)
                        {
                            DeleteSessionID(SessionID);
                        }
                        else
                        {
                            DoFailDzBillInfo(FPQQLSH, 0);
                        }
                    }
                    else
                    {
                        // Failure handling for non-Alipay charges cancels the payments and
                        // pre-payments, clears the session and throws into the catch block.
                        if (IsAlipayCharge == 0)
                        {
                            string[] payIDs = ChargePaymentID.Split(',');
                            for (int i = 0; i < payIDs.Length; i++)
                            {
                                new PaymentInfo().PaymentCancel(PublicFuction.CNullToInt64(payIDs[i]), "1", PublicFuction.CNullToInt(SystemUsers.UserID.ToString()));
                            }
                            if (ChargePreID.Length > 0)
                            {
                                string[] prepayIDs = ChargePreID.Split(',');
                                for (int i = 0; i < prepayIDs.Length; i++)
                                {
                                    new ChargePrePaymentSingle().CancelByDzBill(PublicFuction.CNullToStr(prepayIDs[i]), "1", SystemUsers.UserID.ToString());
                                }
                            }
                            DeleteSessionID(SessionID);
                            // The message has the form ReturnMsg[ReturnCode] followed by
                            // skMessage.
                            throw new Exception(result.ReturnMsg + "[" + result.ReturnCode + "]" + skMessage);
                        }
                        else
                        {
                            throw new Exception(result.ReturnMsg + "[" + result.ReturnCode + "]" + skMessage);
                        }
                    }
                }
                else if (payIntnofaceType == 13)
                {
                    // Type 13 builds an InvoiceNuonuo client, whose result has the same field
                    // layout as type 3, including list, taxNo and identity.
                    InvoiceNuonuo nuonuo = new InvoiceNuonuo(CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark,
                        kPRUserName, fHRUserName, sKRUserName, MobilePhone);
                    // The call passes trailing arguments 0 and 1, and returns the library's
                    // QueryElectricKpResult.
                    Newsee.ElecInvoice.QueryElectricKpResult result = nuonuo.PostDZFPBillInfoCxfServerKp(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID, SessionID, 0,1);

                    // result is compared directly with "success", without ToString. As with type
                    // 3, an empty invoice number in the first list entry sends a "success" answer
                    // to the else branch.
                    if (result.result == "success" && PublicFuction.CNullToStr(result.list[0].c_fphm) != "")
                    {
                        //将发票流水号CustomerCode与返回的Pdfurl
                        ReturnCode rsb = new ReturnCode();

                        p.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.list[0].c_fphm));
                        p.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.list[0].c_fpdm));
                        p.addParameter("@BillType", SqlDbType.VarChar, 10, GetDZBillType());
                        p.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerName));
                        p.addParameter("@ChargePaymentIDs", SqlDbType.VarChar, 0, ChargePaymentID);
                        p.addParameter("@ChargePreIDs", SqlDbType.VarChar, 0, ChargePreID);
                        p.addParameter("@SessionID", SqlDbType.VarChar, 1000, SessionID);
                        p.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.list[0].c_jpg_url));
                        p.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.list[0].c_url));
                        p.addParameter("@BillRemark", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Remark));
                        p.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerTaxCode));
                        p.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerAddressPhone));
                        p.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerBankAccount));
                        // Fpqqlsh comes from the service's c_fpqqlsh, while OrderNo keeps the
                        // caller's FPQQLSH. TaxNo and Identity are added as in type 3.
                        p.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.list[0].c_fpqqlsh));
                        p.addParameter("@OrderNo", SqlDbType.VarChar, 1000, FPQQLSH);
                        p.addParameter("@TaxNo", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.taxNo));
                        p.addParameter("@Identity", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.identity));
                        p.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);
                        rsb = DataSource.RunProc("Wygl_APP_Bill_InputSave", p, dt);
                        // A positive save code clears the session; otherwise DoFailDzBillInfo runs
                        // without a throw.
                        if (rsb.Code > 0)
                        {
                            DeleteSessionID(SessionID);
                        }
                        else
                        {
                            DoFailDzBillInfo(FPQQLSH, 0);
                        }
                    }
                    else
                    {
                        if (IsAlipayCharge == 0)
                        {
                            // A "success" answer without an invoice number keeps the payments and
                            // sets the flag, so the catch block will not cancel them either.
                            keepPayments = result.result.ToString() == "success";
                            if (result.result.ToString() != "success")
                            {
                                string[] payIDs = ChargePaymentID.Split(',');
                                for (int i = 0; i < payIDs.Length; i++)
                                {
                                    new PaymentInfo().PaymentCancel(PublicFuction.CNullToInt64(payIDs[i]), "1", PublicFuction.CNullToInt(SystemUsers.UserID.ToString()));
                                }
                                if (ChargePreID.Length > 0)
                                {
                                    string[] prepayIDs = ChargePreID.Split(',');
                                    for (int i = 0; i < prepayIDs.Length; i++)
                                    {
                                        new ChargePrePaymentSingle().CancelByDzBill(PublicFuction.CNullToStr(prepayIDs[i]), "1", SystemUsers.UserID.ToString());
                                    }
                                }
                            }
                            // The session is cleared in both sub-cases before the throw.
                            DeleteSessionID(SessionID);
                            if (result.result.ToString() == "success")
                            {
                                // With "success", the per-invoice message and status from the
                                // first list entry are reported.
                                throw new Exception("航信错误：" + result.list[0].c_resultmsg + "[" + result.list[0].c_status + "]" + skMessage);
                            }
                            else
                            {
                                throw new Exception("航信错误：" + result.errorMsg + "[" + result.result + "]" + skMessage);
                            }
                        }
                        else
                        {
                            // The Alipay path raises the same messages but changes neither the
                            // payments nor the session.
                            if (result.result.ToString() == "success")
                            {
                                throw new Exception("航信错误：" + result.list[0].c_resultmsg + "[" + result.list[0].c_status + "]" + skMessage);
                            }
                            else
                            {
                                throw new Exception("航信错误：" + result.errorMsg + "[" + result.result + "]" + skMessage);
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Rollback in the catch applies only when IsAlipayCharge is 0, the provider is
                // not 11, and providers 3 and 13 did not keep the payments on purpose. Provider
                // 11 depends solely on its own code check above, so a "200" response is never
                // cancelled here.
                if (IsAlipayCharge == 0)
                {
                    // Worked trace: type 1, ReturnCode -1, IsAlipayCharge 0, ChargePaymentID
                    // "101,102" and empty ChargePreID. The branch cancels 101 and 102, clears the
                    // session and throws. Here, with the type not 11 and keepPayments false, 101
                    // and 102 are cancelled again and the session is cleared again.
                    if (payIntnofaceType != 11 && !keepPayments)
                    {
                        // The same comma split is used as in the branches, so an empty
                        // ChargePaymentID still triggers one PaymentCancel call with an empty
                        // entry.
                        string[] payIDs = ChargePaymentID.Split(',');
                        for (int i = 0; i < payIDs.Length; i++)
                        {
                            new PaymentInfo().PaymentCancel(PublicFuction.CNullToInt64(payIDs[i]), "1", PublicFuction.CNullToInt(SystemUsers.UserID.ToString()));
                        }
                        // An empty pre-payment string skips this step, as in the branches.
                        if (ChargePreID.Length > 0)
                        {
                            string[] prepayIDs = ChargePreID.Split(',');
                            for (int i = 0; i < prepayIDs.Length; i++)
                            {
                                new ChargePrePaymentSingle().CancelByDzBill(PublicFuction.CNullToStr(prepayIDs[i]), "1", SystemUsers.UserID.ToString());
                            }
                        }
                        // The session is cleared here only when this rollback ran. The Alipay
                        // path, type 11 and kept payments leave it as the branch left it.
                        DeleteSessionID(SessionID);
                    }
                }
                // The failure record is written for every exception, whatever the provider type,
                // IsAlipayCharge or keepPayments, and also after a branch that already cleared the
                // session.
                DoFailDzBillInfo(FPQQLSH, 0);
                // Only the inner message text is carried over. Example: a type 2 failure with
                // returnMsg "x" and returnCode "9" reaches the caller as "获取电子发票失败：x[9]" followed
                // by skMessage.
                throw new Exception("获取电子发票失败：" + ex.Message);
            }
        }
    }
}
