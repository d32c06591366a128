/*
 * Issues an electronic invoice for a set of already-recorded charge payments and prepayments, then
 * writes the returned invoice number and code back onto those records. PostDZFPBillInfo first runs
 * CheckCorrect and CheckPreCorrect on each id that converts to a positive number, builds a request
 * serial (Fpqqlsh), and reads a system parameter whose integer value selects one of thirteen
 * provider branches. Each branch sends the request and tests that provider's own success signal.
 * On success it calls PaymentCorrect for the payments, PrePaymentCorrect for the prepayments and
 * finally UpdateCodeJPG, in that order. A provider rejection returns its message, while an
 * exception calls DoFailDzBillInfo for the serial and returns the exception text.
 */
using System;
using BelleRia.Base;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Drawing.Imaging;
using BelleRia.Ado;
using System.Web;
using System.Web.Services;
namespace WyglClass.Charge
{
    public partial class BillTax
    {
        /// <summary>
        /// 收费补录开票
        /// </summary>
        /// <param name="CustomerID"></param>
        /// <param name="BillNum"></param>
        /// <param name="BillCode"></param>
        /// <param name="BillTitle"></param>
        /// <param name="Remark"></param>
        /// <param name="IsCharge">1收费2预收</param>
        /// <param name="DBID"></param>
        /// <returns></returns>
        public string PostDZFPBillInfo(string BillNum, string BillCode, string BillTitle, string Remark, string ChargePaymentID, string ChargePreID, string NewBillTitle, string CustomerTaxCode, string CustomerAddressPhone, string CustomerBankAccount, int IsRefunds,string bankCardNumber, long CustomerID, int isCharge, int DBID)
        {
            // The comma-separated payment ids are split once here, and the same array is reused by
            // the success path of every branch. A null ChargePaymentID throws at Split before the
            // try block, so it reaches the caller as an exception rather than as a returned
            // message.
            string ChargePaymentIDs = ChargePaymentID;
            string[] ChargePaymentIDArr = ChargePaymentIDs.Split(',');
            for (int i = 0; i < ChargePaymentIDArr.Length; i++)
            {
                // Only entries whose CNullToInt64 value is above zero reach CheckCorrect. This
                // loop runs before the try block, so an exception thrown by CheckCorrect
                // propagates to the caller. In that case no provider is contacted and
                // DoFailDzBillInfo is not called.
                if (PublicFuction.CNullToInt64(ChargePaymentIDArr[i])>0)
                    CheckCorrect(ChargePaymentIDArr[i],DBID);
            }
            // Prepayment ids get the same split-and-check treatment. CheckPreCorrect also runs
            // outside the try, so its exceptions go straight to the caller as well. This array is
            // used only for validation, because the success paths split ChargePreID again.
            string ChargePreIDs = ChargePreID;
            string[] ChargePreIDArr = ChargePreIDs.Split(',');
            for (int i = 0; i < ChargePreIDArr.Length; i++)
            {
                if (PublicFuction.CNullToInt64(ChargePreIDArr[i]) > 0)
                    CheckPreCorrect(ChargePreIDArr[i], DBID);
            }
            // returnMsg is the result when issuing succeeds. Only the type 3 branch ever assigns
            // it, to report a failed follow-up check, so every other success path returns it
            // empty.
            string returnMsg = "";
            ParameterList paraList = new ParameterList();
            DataTable dt = new DataTable();
            SystemParamValue paramValue = new SystemParamValue();
            // The integer value of this system parameter selects the provider branch below. A
            // value that matches none of the branches, such as 0, skips all of them, so the method
            // returns the empty returnMsg without issuing anything.
            int ElecInvoiceType = PublicFuction.CNullToInt(paramValue.getParamValue("3035200605", "8"));
            // A fresh serial from GuidTo16String is handed to GetFpqqlshByBillNum together with
            // the bill number, code and type, and that call's result replaces it. The final
            // Fpqqlsh is sent in every branch's request except type 4's. It is also the key passed
            // to DoFailDzBillInfo in every failure handler.
            string Fpqqlsh = GuidTo16String();
            // GetDZBillType(DBID) supplies the bill type written in branches 2, 3, 4, 5, 6, 9, 10
            // and 11. Branches 1, 7, 8 and 12 write the type the provider returns, and branch 13
            // writes GetBillType(1).
            string BillType = GetDZBillType(DBID);
            Fpqqlsh = GetFpqqlshByBillNum(BillNum, BillCode, BillType, Fpqqlsh, DBID);
            // An exception thrown while sending a request or reading its response lands in the
            // outer catch, which calls DoFailDzBillInfo with DBID and returns the exception
            // message. Exceptions from the local updates after a successful issue are handled by
            // each branch's inner catch instead.
            try
            {
                if (ElecInvoiceType == 3)
                {
                    // Type 3 sends the serial, the new title, both raw id lists and DBID through
                    // PostDZFPBillInfoCxfServerKp.
                    QueryElectricKpResult Response = PostDZFPBillInfoCxfServerKp(Fpqqlsh, NewBillTitle, ChargePaymentID, ChargePreID, "", DBID);
                    // Issuing counts as successful only when result is "success" and the first
                    // list entry carries a non-empty c_fphm. That entry's c_fphm and c_fpdm then
                    // become the invoice number and code stored locally.
                    if (Response.result == "success" && PublicFuction.CNullToStr(Response.list[0].c_fphm) != "")
                    {
                        // Once the provider has issued the invoice, a failure in the local updates
                        // is caught here. DoFailDzBillInfo is then called with 0 rather than DBID,
                        // and the error message is returned.
                        try
                        {
                            // Each positive payment id is marked with the invoice number, code,
                            // bill type, refund flag, bank card number, customer id and charge
                            // flag. If one PaymentCorrect call throws, the remaining ids, the
                            // prepayments and UpdateCodeJPG are not processed, and the inner catch
                            // returns the message.
                            for (int i = 0; i < ChargePaymentIDArr.Length; i++)
                            {
                                if (PublicFuction.CNullToInt64(ChargePaymentIDArr[i]) > 0)
                                    PaymentCorrect(ChargePaymentIDArr[i], Remark, PublicFuction.CNullToStr(Response.list[0].c_fphm), PublicFuction.CNullToStr(Response.list[0].c_fpdm), BillType, IsRefunds, bankCardNumber,CustomerID, isCharge, DBID);
                            }
                            // Unlike the payment loop, every entry of the re-split ChargePreID is
                            // passed on without a positive-number filter. Only an empty
                            // ChargePreID skips the loop.
                            if (ChargePreID.Length > 0)
                            {
                                string[] ChargePreIDArr1 = ChargePreID.Split(',');
                                for (int j = 0; j < ChargePreIDArr1.Length; j++)
                                {
                                    // PrePaymentCorrect takes the bill type before the invoice
                                    // number and code, the reverse of PaymentCorrect's argument
                                    // order.
                                    PrePaymentCorrect(ChargePreIDArr1[j], Remark, BillType, PublicFuction.CNullToStr(Response.list[0].c_fphm), PublicFuction.CNullToStr(Response.list[0].c_fpdm), IsRefunds, bankCardNumber,CustomerID, isCharge, DBID);
                                }
                            }
                            // UpdateCodeJPG runs last, after every payment and prepayment has been
                            // marked. Here c_jpg_url fills the BillJPGUrl slot and c_url fills
                            // BillPDFUrl. The provider's own c_fpqqlsh goes in the Fpqqlsh slot,
                            // the local Fpqqlsh is passed as OrderNo, and the response's taxNo and
                            // identity fill the last two text slots.
                            UpdateCodeJPG(Response.list[0].c_fphm, Response.list[0].c_fpdm, BillType, "", PublicFuction.CNullToStr(Response.list[0].c_jpg_url), PublicFuction.CNullToStr(Response.list[0].c_url), BillTitle, NewBillTitle, Response.list[0].c_fpqqlsh, Fpqqlsh, Response.taxNo, Response.identity, DBID);
                        }
                        catch (Exception ex) { DoFailDzBillInfo(Fpqqlsh, 0); return ex.Message; }

                        // This follow-up runs only after the local updates succeeded, since the
                        // inner catch returns early. An exception here is not covered by the inner
                        // catch and goes to the outer one. The connection string comes from the
                        // ConnectionString app setting, decrypted by PublicFuction.Decrypt, and
                        // the connection is handed to getParamValue to read a second system
                        // parameter.
                        string sConnectionString = PublicFuction.Decrypt(System.Configuration.ConfigurationSettings.AppSettings["ConnectionString"].ToString());
                        SqlConnection SqlCon = new SqlConnection(sConnectionString);
                        string Tongbupostcontracheck = paramValue.getParamValue(SqlCon, "3035200615", "1");
                        if (PublicFuction.CNullToStr(Tongbupostcontracheck) != "")
                        {
                            Newsee.ElecInvoice.RedFlushInvoice redFlushInvoice = new Newsee.ElecInvoice.RedFlushInvoice();
                            // A non-empty parameter value turns the check on, and the issued
                            // invoice number and code are sent to GetRedFlushInvoiceJson.
                            Newsee.ElecInvoice.RedResult RedRes = redFlushInvoice.GetRedFlushInvoiceJson(Response.list[0].c_fphm, Response.list[0].c_fpdm);
                            // A status that converts to a positive number other than 100 sets
                            // returnMsg to a notice followed by RedRes.msg. That notice becomes
                            // the method's result even though the invoice was issued and recorded.
                            // Status 100, or a status that does not convert to a positive number,
                            // leaves returnMsg empty.
                            if (PublicFuction.CNullToInt(RedRes.status) > 0 && RedRes.status != 100)
                            {
                                returnMsg = "红冲成功，同步失败：" + RedRes.msg;
                            }
                        }
                    }
                    else
                    {
                        // When result is "success" but no invoice number came back, the first list
                        // entry's message and status are reported. Otherwise errorMsg and result
                        // are reported. Both forms append skMessage and returnMsg, which is still
                        // empty on this path.
                        if (Response.result == "success")
                        {
                            return "航信错误：" + Response.list[0].c_resultmsg + "[" + Response.list[0].c_status + "]" + skMessage + returnMsg;
                        }
                        else
                        {
                            return "航信错误：" + Response.errorMsg + "[" + Response.result + "]" + skMessage + returnMsg;

                        }
                    }
                }
                else if (ElecInvoiceType == 4)
                {
                    // Type 4's request carries neither the serial nor DBID. Code "3" is its only
                    // success value, and fphm and fpdm on @object are the invoice number and code.
                    TCISDZFPResponse Response = PostDZFPBillInfoTCIS(NewBillTitle, ChargePaymentID, ChargePreID, "");
                    if (Response.code =="3")
                    {
                        try
                        {
                            // The update calls here end with an empty string and 0, so the bank
                            // card number, customer id and charge flag that type 3 passes are not
                            // supplied.
                            for (int i = 0; i < ChargePaymentIDArr.Length; i++)
                            {
                                if (PublicFuction.CNullToInt64(ChargePaymentIDArr[i]) > 0)
                                    PaymentCorrect(ChargePaymentIDArr[i], Remark, PublicFuction.CNullToStr(Response.@object.fphm), PublicFuction.CNullToStr(Response.@object.fpdm), BillType, IsRefunds, "", 0);
                            }
                            if (ChargePreID.Length > 0)
                            {
                                string[] ChargePreIDArr1 = ChargePreID.Split(',');
                                for (int j = 0; j < ChargePreIDArr1.Length; j++)
                                {
                                    PrePaymentCorrect(ChargePreIDArr1[j], Remark, BillType, PublicFuction.CNullToStr(Response.@object.fphm), PublicFuction.CNullToStr(Response.@object.fpdm), IsRefunds, "", 0);
                                }
                            }
                            // Response.url fills both URL slots, and @object.fpjym is passed both
                            // as the serial and in the final slot. The local Fpqqlsh is still
                            // stored as OrderNo.
                            UpdateCodeJPG(Response.@object.fphm, Response.@object.fpdm, BillType, "", PublicFuction.CNullToStr(Response.url), PublicFuction.CNullToStr(Response.url), BillTitle, NewBillTitle, Response.@object.fpjym, Fpqqlsh, "", Response.@object.fpjym, DBID);
                        }
                        catch (Exception ex) { DoFailDzBillInfo(Fpqqlsh, 0); return ex.Message; }
                    }
                    else
                    {
                        return Response.message + "[" + Response.code + "]" + skMessage;
                    }
                }
                else if (ElecInvoiceType == 5)
                {
                    // Type 5 sends the serial, new title, id lists and DBID through
                    // WHPostDZFPBillInfA9.
                    WHHZMResponse Response = WHPostDZFPBillInfA9(Fpqqlsh, NewBillTitle, ChargePaymentID, ChargePreID, "", DBID);
                    // Either a "0000" return code or a non-empty FP_HM counts as success, so a
                    // response carrying another code but an invoice number is still recorded.
                    if (Response.RETURNCODE == "0000" || PublicFuction.CNullToStr(Response.FP_HM) != "")
                    {
                        try
                        {
                            for (int i = 0; i < ChargePaymentIDArr.Length; i++)
                            {
                                if (PublicFuction.CNullToInt64(ChargePaymentIDArr[i]) > 0)
                                    PaymentCorrect(ChargePaymentIDArr[i], Remark, PublicFuction.CNullToStr(Response.FP_HM), PublicFuction.CNullToStr(Response.FP_DM), BillType, IsRefunds, "", DBID);
                            }
                            if (ChargePreID.Length > 0)
                            {
                                string[] ChargePreIDArr1 = ChargePreID.Split(',');
                                for (int j = 0; j < ChargePreIDArr1.Length; j++)
                                {
                                    PrePaymentCorrect(ChargePreIDArr1[j], Remark, BillType, PublicFuction.CNullToStr(Response.FP_HM), PublicFuction.CNullToStr(Response.FP_DM), IsRefunds, "", DBID);
                                }
                            }
                            // PDF_URL fills both URL slots, and the local Fpqqlsh is passed as
                            // both serial and OrderNo.
                            UpdateCodeJPG(Response.FP_HM, Response.FP_DM, BillType, "", PublicFuction.CNullToStr(Response.PDF_URL), PublicFuction.CNullToStr(Response.PDF_URL), BillTitle, NewBillTitle, Fpqqlsh, Fpqqlsh, "", "", DBID);
                        }
                        catch (Exception ex) { DoFailDzBillInfo(Fpqqlsh, 0); return ex.Message; }
                    }
                    else
                    {
                        return Response.RETURNMESSAGE + "[" + Response.RETURNCODE + "]" + skMessage;
                    }
                }
                else if (ElecInvoiceType == 2)
                {

                    // Type 2 sends the same arguments as type 5 through PostDZFPBillInfA9.
                    WyglClass.eliWebService.ReturnElectronice Response = PostDZFPBillInfA9(Fpqqlsh, NewBillTitle, ChargePaymentID, ChargePreID, "", DBID);
                    // Unlike type 5, only returnCode "0000" is accepted here; an invoice number
                    // alone does not count as success.
                    if (Response.returnCode == "0000")
                    {
                        try
                        {
                            for (int i = 0; i < ChargePaymentIDArr.Length; i++)
                            {
                                if (PublicFuction.CNullToInt64(ChargePaymentIDArr[i]) > 0)
                                    PaymentCorrect(ChargePaymentIDArr[i], Remark, PublicFuction.CNullToStr(Response.FP_HM), PublicFuction.CNullToStr(Response.FP_DM), BillType, IsRefunds,"", DBID);
                            }
                            if (ChargePreID.Length > 0)
                            {
                                string[] ChargePreIDArr1 = ChargePreID.Split(',');
                                for (int j = 0; j < ChargePreIDArr1.Length; j++)
                                {
                                    PrePaymentCorrect(ChargePreIDArr1[j], Remark, BillType, PublicFuction.CNullToStr(Response.FP_HM), PublicFuction.CNullToStr(Response.FP_DM), IsRefunds,"", DBID);
                                }
                            }
                            UpdateCodeJPG(Response.FP_HM, Response.FP_DM, BillType, "", PublicFuction.CNullToStr(Response.PDF_URL), PublicFuction.CNullToStr(Response.PDF_URL), BillTitle, NewBillTitle, Fpqqlsh, Fpqqlsh, "", "", DBID);
                        }
                        catch (Exception ex) { DoFailDzBillInfo(Fpqqlsh, 0); return ex.Message; }
                    }
                    else
                    {
                        return Response.returnMsg + "[" + Response.returnCode + "]" + skMessage;
                    }
                }
                else if (ElecInvoiceType == 1)
                {
                    // Type 1's request takes no DBID.
                    DZFPResponse Response = PostDZFPBillInfo(Fpqqlsh, NewBillTitle, ChargePaymentID, ChargePreID, "");
                    // Success is ReturnCode 0. The provider's own BillNum, BillCode and BillType
                    // are written, so GetDZBillType's result is not used in this branch.
                    if (Response.ReturnCode == 0)
                    {
                        try
                        {
                            // These calls use the seven-argument PaymentCorrect and
                            // PrePaymentCorrect forms, which end with the refund flag and an empty
                            // string.
                            for (int i = 0; i < ChargePaymentIDArr.Length; i++)
                            {
                                if (PublicFuction.CNullToInt64(ChargePaymentIDArr[i]) > 0)
                                    PaymentCorrect(ChargePaymentIDArr[i], Remark, PublicFuction.CNullToStr(Response.BillNum), PublicFuction.CNullToStr(Response.BillCode), PublicFuction.CNullToStr(Response.BillType), IsRefunds,"");
                            }
                            if (ChargePreID.Length > 0)
                            {
                                string[] ChargePreIDArr1 = ChargePreID.Split(',');
                                for (int j = 0; j < ChargePreIDArr1.Length; j++)
                                {
                                    PrePaymentCorrect(ChargePreIDArr1[j], Remark, PublicFuction.CNullToStr(Response.BillType), PublicFuction.CNullToStr(Response.BillNum), PublicFuction.CNullToStr(Response.BillCode), IsRefunds,"");
                                }
                            }
                            // The response supplies separate BillJPGUrl and BillPDFUrl values, and
                            // UpdateCodeJPG receives 0 rather than DBID as its last argument.
                            UpdateCodeJPG(Response.BillNum, Response.BillCode, Response.BillType, "", PublicFuction.CNullToStr(Response.BillJPGUrl), PublicFuction.CNullToStr(Response.BillPDFUrl), BillTitle, NewBillTitle, Fpqqlsh, Fpqqlsh, "", "",0);
                        }
                        catch (Exception ex) { DoFailDzBillInfo(Fpqqlsh, 0); return ex.Message; }
                    }
                    else
                    {
                        return Response.ReturnMsg + "[" + Response.ReturnCode + "]" + skMessage;
                    }
                }
                else if (ElecInvoiceType == 6)
                {
                    // Type 6 sends its request with DBID and one extra empty argument.
                    SzAisinoDzfpResult szResponse = PostSzAisinoDzfp(Fpqqlsh, NewBillTitle, ChargePaymentID, ChargePreID, "", DBID,"");
                    // As in type 5, either a "0000" RETURNCODE or a non-empty FPHM is enough to
                    // treat the invoice as issued. PDFURL then fills both URL slots.
                    if (szResponse.RETURNCODE == "0000" || PublicFuction.CNullToStr(szResponse.FPHM) != "")
                    {
                        try
                        {
                            for (int i = 0; i < ChargePaymentIDArr.Length; i++)
                            {
                                if (PublicFuction.CNullToInt64(ChargePaymentIDArr[i]) > 0)
                                    PaymentCorrect(ChargePaymentIDArr[i], Remark, PublicFuction.CNullToStr(szResponse.FPHM), PublicFuction.CNullToStr(szResponse.FPDM), BillType, IsRefunds,"", DBID);
                            }
                            if (ChargePreID.Length > 0)
                            {
                                string[] ChargePreIDArr1 = ChargePreID.Split(',');
                                for (int j = 0; j < ChargePreIDArr1.Length; j++)
                                {
                                    PrePaymentCorrect(ChargePreIDArr1[j], Remark, BillType, PublicFuction.CNullToStr(szResponse.FPHM), PublicFuction.CNullToStr(szResponse.FPDM), IsRefunds,"", DBID);
                                }
                            }
                            UpdateCodeJPG(szResponse.FPHM, szResponse.FPDM, BillType, "", PublicFuction.CNullToStr(szResponse.PDFURL), PublicFuction.CNullToStr(szResponse.PDFURL), BillTitle, NewBillTitle, Fpqqlsh, Fpqqlsh, "", "", DBID);
                        }
                        catch (Exception ex) { DoFailDzBillInfo(Fpqqlsh, 0); return ex.Message; }
                    }
                    else
                    {
                        return szResponse.RETURNMSG + "[" + szResponse.RETURNCODE + "]" + skMessage;
                    }
                }
                else if (ElecInvoiceType == 7)
                {

                    // Type 7 follows type 1 step for step, except that the request goes through
                    // PostDZFPBillInfo51 with DBID and UpdateCodeJPG receives DBID instead of 0.
                    DZFPResponse Response = PostDZFPBillInfo51(Fpqqlsh, NewBillTitle, ChargePaymentID, ChargePreID, "", DBID);
                    if (Response.ReturnCode == 0)
                    {
                        try
                        {
                            for (int i = 0; i < ChargePaymentIDArr.Length; i++)
                            {
                                if (PublicFuction.CNullToInt64(ChargePaymentIDArr[i]) > 0)
                                    PaymentCorrect(ChargePaymentIDArr[i], Remark, PublicFuction.CNullToStr(Response.BillNum), PublicFuction.CNullToStr(Response.BillCode), PublicFuction.CNullToStr(Response.BillType), IsRefunds,"");
                            }
                            if (ChargePreID.Length > 0)
                            {
                                string[] ChargePreIDArr1 = ChargePreID.Split(',');
                                for (int j = 0; j < ChargePreIDArr1.Length; j++)
                                {
                                    PrePaymentCorrect(ChargePreIDArr1[j], Remark, PublicFuction.CNullToStr(Response.BillType), PublicFuction.CNullToStr(Response.BillNum), PublicFuction.CNullToStr(Response.BillCode), IsRefunds,"");
                                }
                            }
                            UpdateCodeJPG(Response.BillNum, Response.BillCode, Response.BillType, "", PublicFuction.CNullToStr(Response.BillJPGUrl), PublicFuction.CNullToStr(Response.BillPDFUrl), BillTitle, NewBillTitle, Fpqqlsh, Fpqqlsh, "", "", DBID);
                        }
                        catch (Exception ex) { DoFailDzBillInfo(Fpqqlsh, 0); return ex.Message; }
                    }
                    else
                    {
                        return Response.ReturnMsg + "[" + Response.ReturnCode + "]" + skMessage;
                    }
                }
                else if (ElecInvoiceType == 8)//放心开
                {

                    // Type 8 builds its client from the bill number and code plus the customer's
                    // tax code, address-and-phone and bank account. Types 9 to 12 pass the same
                    // five values to their own clients.
                    Newsee.ElecInvoice.InvoiceFJBW FJFPKJ = new Newsee.ElecInvoice.InvoiceFJBW(BillNum, BillCode, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount);

                    Newsee.ElecInvoice.DZFPResponse Response = FJFPKJ.PostDZFPBillInfoFJ(Fpqqlsh, NewBillTitle, ChargePaymentID, ChargePreID, "", DBID);
                    // As in type 1, success is ReturnCode 0 and the bill type written is the one
                    // in the response.
                    if (Response.ReturnCode == 0)
                    {
                        try
                        {
                            for (int i = 0; i < ChargePaymentIDArr.Length; i++)
                            {
                                if (PublicFuction.CNullToInt64(ChargePaymentIDArr[i]) > 0)
                                    PaymentCorrect(ChargePaymentIDArr[i], Remark, PublicFuction.CNullToStr(Response.BillNum), PublicFuction.CNullToStr(Response.BillCode), PublicFuction.CNullToStr(Response.BillType), IsRefunds, "");
                            }
                            if (ChargePreID.Length > 0)
                            {
                                string[] ChargePreIDArr1 = ChargePreID.Split(',');
                                for (int j = 0; j < ChargePreIDArr1.Length; j++)
                                {
                                    PrePaymentCorrect(ChargePreIDArr1[j], Remark, PublicFuction.CNullToStr(Response.BillType), PublicFuction.CNullToStr(Response.BillNum), PublicFuction.CNullToStr(Response.BillCode), IsRefunds, "");
                                }
                            }
                            UpdateCodeJPG(Response.BillNum, Response.BillCode, Response.BillType, "", PublicFuction.CNullToStr(Response.BillJPGUrl), PublicFuction.CNullToStr(Response.BillPDFUrl), BillTitle, NewBillTitle, Fpqqlsh, Fpqqlsh, "", "", DBID);
                        }
                        catch (Exception ex) { DoFailDzBillInfo(Fpqqlsh, 0); return ex.Message; }
                    }
                    else
                    {
                        return Response.ReturnMsg + "[" + Response.ReturnCode + "]" + skMessage;
                    }
                }
                else if (ElecInvoiceType == 9)//航宇一云
                {

                    // Type 9's client is built from the same five values as type 8's.
                    Newsee.ElecInvoice.InvoiceHY HYFPKJ = new Newsee.ElecInvoice.InvoiceHY(BillNum, BillCode, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount);

                    Newsee.ElecInvoice.BussResult resultBuss = HYFPKJ.PostDZFPBillInfoHY(Fpqqlsh, NewBillTitle, ChargePaymentID, ChargePreID, "", DBID);
                    // The result is compared with the upper-case "SUCCESS", unlike the lower-case
                    // "success" tested in types 3 and 13.
                    if (resultBuss.result == "SUCCESS")
                    {
                        try
                        {
                            for (int i = 0; i < ChargePaymentIDArr.Length; i++)
                            {
                                if (PublicFuction.CNullToInt64(ChargePaymentIDArr[i]) > 0)
                                    PaymentCorrect(ChargePaymentIDArr[i], Remark, PublicFuction.CNullToStr(resultBuss.fp_hm), PublicFuction.CNullToStr(resultBuss.fp_dm), BillType, IsRefunds, "");
                            }
                            if (ChargePreID.Length > 0)
                            {
                                string[] ChargePreIDArr1 = ChargePreID.Split(',');
                                for (int j = 0; j < ChargePreIDArr1.Length; j++)
                                {
                                    PrePaymentCorrect(ChargePreIDArr1[j], Remark, BillType, PublicFuction.CNullToStr(resultBuss.fp_hm), PublicFuction.CNullToStr(resultBuss.fp_dm), IsRefunds, "");
                                }
                            }
                            // fp_hm and fp_dm are the number and code, url fills both URL slots,
                            // and BillType comes from GetDZBillType.
                            UpdateCodeJPG(PublicFuction.CNullToStr(resultBuss.fp_hm), PublicFuction.CNullToStr(resultBuss.fp_dm), BillType, "", PublicFuction.CNullToStr(resultBuss.url), PublicFuction.CNullToStr(resultBuss.url), BillTitle, NewBillTitle, Fpqqlsh, Fpqqlsh, "", "", DBID);
                        }
                        catch (Exception ex) { DoFailDzBillInfo(Fpqqlsh, 0); return ex.Message; }
                    }
                    else
                    {
                        return resultBuss.msg + "[" + resultBuss.result + "]" + skMessage;
                    }
                }
                else if (ElecInvoiceType == 10)
                {

                    // Success is decided only by a non-empty invoiceNo. A failed issue returns
                    // the response message.
                    Newsee.ElecInvoice.InvoiceBaiWang BWFPKJ = new Newsee.ElecInvoice.InvoiceBaiWang(BillNum, BillCode, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount);

                    // Type 10 reads invoiceNo and invoiceCode as the number and code. Its failure
                    // text is built from message and code.
                    com.baiwang.bop.response.entity.InvoiceOpenResponse resultFPKJ = BWFPKJ.PostDZFPBillInfoBw(Fpqqlsh, NewBillTitle, ChargePaymentID, ChargePreID, "", DBID, "");
                    if (PublicFuction.CNullToStr(resultFPKJ.invoiceNo) != "")
                    {
                        try
                        {
                            for (int i = 0; i < ChargePaymentIDArr.Length; i++)
                            {
                                if (PublicFuction.CNullToInt64(ChargePaymentIDArr[i]) > 0)
                                    PaymentCorrect(ChargePaymentIDArr[i], Remark, PublicFuction.CNullToStr(resultFPKJ.invoiceNo), PublicFuction.CNullToStr(resultFPKJ.invoiceCode), BillType, IsRefunds, "");
                            }
                            if (ChargePreID.Length > 0)
                            {
                                string[] ChargePreIDArr1 = ChargePreID.Split(',');
                                for (int j = 0; j < ChargePreIDArr1.Length; j++)
                                {
                                    PrePaymentCorrect(ChargePreIDArr1[j], Remark, BillType, PublicFuction.CNullToStr(resultFPKJ.invoiceNo), PublicFuction.CNullToStr(resultFPKJ.invoiceCode), IsRefunds, "");
                                }
                            }
                            UpdateCodeJPG(PublicFuction.CNullToStr(resultFPKJ.invoiceNo), PublicFuction.CNullToStr(resultFPKJ.invoiceCode), BillType, "", PublicFuction.CNullToStr(resultFPKJ.message), PublicFuction.CNullToStr(resultFPKJ.message), BillTitle, NewBillTitle, Fpqqlsh, Fpqqlsh, "", "", DBID);
                        }
                        catch (Exception ex) { DoFailDzBillInfo(Fpqqlsh, 0); return ex.Message; }
                    }
                    else
                    {
                        return PublicFuction.CNullToStr(resultFPKJ.message) + "[" + resultFPKJ.code + "]" + skMessage;
                    }
                }
                else if (ElecInvoiceType == 11)//航宇乐税
                {

                    Newsee.ElecInvoice.InvoiceLeShui BWFPKJ = new Newsee.ElecInvoice.InvoiceLeShui(BillNum, BillCode, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount);

                    Newsee.ElecInvoice.InvoicePdfResult resultFPKJ = BWFPKJ.PostDZFPBillInfoSL(Fpqqlsh, NewBillTitle, ChargePaymentID, ChargePreID, "", "", DBID);
                    // objects is checked for null before invNo is read, so a response without
                    // objects returns msg and code instead of throwing into the outer catch.
                    if (resultFPKJ.objects != null && PublicFuction.CNullToStr(resultFPKJ.objects.invNo) != "")
                    {
                        try
                        {
                            for (int i = 0; i < ChargePaymentIDArr.Length; i++)
                            {
                                if (PublicFuction.CNullToInt64(ChargePaymentIDArr[i]) > 0)
                                    PaymentCorrect(ChargePaymentIDArr[i], Remark, PublicFuction.CNullToStr(resultFPKJ.objects.invNo), PublicFuction.CNullToStr(resultFPKJ.objects.invCode), BillType, IsRefunds, "");
                            }
                            if (ChargePreID.Length > 0)
                            {
                                string[] ChargePreIDArr1 = ChargePreID.Split(',');
                                for (int j = 0; j < ChargePreIDArr1.Length; j++)
                                {
                                    PrePaymentCorrect(ChargePreIDArr1[j], Remark, BillType, PublicFuction.CNullToStr(resultFPKJ.objects.invNo), PublicFuction.CNullToStr(resultFPKJ.objects.invCode), IsRefunds, "");
                                }
                            }
                            // pdfUrl fills both URL slots. The response's billGuid is stored as
                            // the serial, while the local Fpqqlsh is kept as OrderNo.
                            UpdateCodeJPG(PublicFuction.CNullToStr(resultFPKJ.objects.invNo), PublicFuction.CNullToStr(resultFPKJ.objects.invCode), BillType, "", PublicFuction.CNullToStr(resultFPKJ.objects.pdfUrl), PublicFuction.CNullToStr(resultFPKJ.objects.pdfUrl), BillTitle, NewBillTitle, PublicFuction.CNullToStr(resultFPKJ.objects.billGuid), Fpqqlsh, "", "", DBID);
                        }
                        catch (Exception ex) { DoFailDzBillInfo(Fpqqlsh, 0); return ex.Message; }
                    }
                    else
                    {
                        return resultFPKJ.msg + "[" + resultFPKJ.code + "]" + skMessage;
                    }
                }
                else if (ElecInvoiceType == 12)//国信
                {

                    // Type 12 follows the type 1 pattern: ReturnCode 0, the bill type from the
                    // provider, the seven-argument update forms, and 0 as UpdateCodeJPG's last
                    // argument.
                    Newsee.ElecInvoice.InvoiceGuoxin GXFPKJ = new Newsee.ElecInvoice.InvoiceGuoxin(BillNum, BillCode, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount);

                    Newsee.ElecInvoice.GxDZFPResponse Response = GXFPKJ.PostDZFPBillInfo(Fpqqlsh, NewBillTitle, ChargePaymentID, ChargePreID, "");
                    if (Response.ReturnCode == 0)
                    {
                        try
                        {
                            for (int i = 0; i < ChargePaymentIDArr.Length; i++)
                            {
                                if (PublicFuction.CNullToInt64(ChargePaymentIDArr[i]) > 0)
                                    PaymentCorrect(ChargePaymentIDArr[i], Remark, PublicFuction.CNullToStr(Response.BillNum), PublicFuction.CNullToStr(Response.BillCode), PublicFuction.CNullToStr(Response.BillType), IsRefunds, "");
                            }
                            if (ChargePreID.Length > 0)
                            {
                                string[] ChargePreIDArr1 = ChargePreID.Split(',');
                                for (int j = 0; j < ChargePreIDArr1.Length; j++)
                                {
                                    PrePaymentCorrect(ChargePreIDArr1[j], Remark, PublicFuction.CNullToStr(Response.BillType), PublicFuction.CNullToStr(Response.BillNum), PublicFuction.CNullToStr(Response.BillCode), IsRefunds, "");
                                }
                            }
                            UpdateCodeJPG(Response.BillNum, Response.BillCode, Response.BillType, "", PublicFuction.CNullToStr(Response.BillJPGUrl), PublicFuction.CNullToStr(Response.BillPDFUrl), BillTitle, NewBillTitle, Fpqqlsh, Fpqqlsh, "", "", 0);
                        }
                        catch (Exception ex) { DoFailDzBillInfo(Fpqqlsh, 0); return ex.Message; }
                    }
                    else
                    {
                        return Response.ReturnMsg + "[" + Response.ReturnCode + "]" + skMessage;
                    }
                }
                else if (ElecInvoiceType == 13)//诺诺
                {
                    // Type 13 builds its client from the customer tax code, address-and-phone,
                    // bank account and Remark, plus KPRUserName, FHRUserName, SKRUserName and
                    // MobilePhone.
                    Newsee.ElecInvoice.InvoiceNuonuo nuonuoFpkj = new Newsee.ElecInvoice.InvoiceNuonuo(CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark, 
                        KPRUserName, FHRUserName, SKRUserName, MobilePhone);
                    // This request sends the original BillTitle rather than NewBillTitle, and ends
                    // with DBID and 1.
                    Newsee.ElecInvoice.QueryElectricKpResult Response = nuonuoFpkj.PostDZFPBillInfoCxfServerKp(Fpqqlsh, BillTitle, ChargePaymentID, ChargePreID, "", DBID, 1);
                    // Success is judged as in type 3: result "success" and a non-empty c_fphm in
                    // the first list entry. The bill type written in every call below is
                    // GetBillType(1).
                    if (Response.result == "success" && PublicFuction.CNullToStr(Response.list[0].c_fphm) != "")
                    {
                        try
                        {
                            for (int i = 0; i < ChargePaymentIDArr.Length; i++)
                            {
                                if (PublicFuction.CNullToInt64(ChargePaymentIDArr[i]) > 0)
                                    PaymentCorrect(ChargePaymentIDArr[i], Remark, PublicFuction.CNullToStr(Response.list[0].c_fphm), PublicFuction.CNullToStr(Response.list[0].c_fpdm), GetBillType(1), IsRefunds, "");
                            }
                            if (ChargePreID.Length > 0)
                            {
                                string[] ChargePreIDArr1 = ChargePreID.Split(',');
                                for (int j = 0; j < ChargePreIDArr1.Length; j++)
                                {
                                    PrePaymentCorrect(ChargePreIDArr1[j], Remark, GetBillType(1), PublicFuction.CNullToStr(Response.list[0].c_fphm), PublicFuction.CNullToStr(Response.list[0].c_fpdm), IsRefunds, "");
                                }
                            }
                            // c_jpg_url and c_url fill the two URL slots, and the local Fpqqlsh is
                            // passed as both serial and OrderNo.
                            UpdateCodeJPG(PublicFuction.CNullToStr(Response.list[0].c_fphm), PublicFuction.CNullToStr(Response.list[0].c_fpdm), GetBillType(1), "", PublicFuction.CNullToStr(Response.list[0].c_jpg_url), PublicFuction.CNullToStr(Response.list[0].c_url), BillTitle, NewBillTitle, Fpqqlsh, Fpqqlsh, "", "", DBID);
                        }
                        catch (Exception ex) { DoFailDzBillInfo(Fpqqlsh, 0); return ex.Message; }
                    }
                    else
                    {
                        // A failed issue returns only the result text, with no provider message
                        // and no skMessage.
                        return Response.result;
                    }
                }
            }
            catch (Exception ex)
            {
                // Unlike the inner handlers, this catch passes DBID to DoFailDzBillInfo.
                DoFailDzBillInfo(Fpqqlsh, DBID);
                return ex.Message;
            }
            // Reached after a successful issue in any branch, or when no branch matched. The
            // result is empty here except when the type 3 follow-up has set its notice.
            return returnMsg;
        }

        /// <summary>
        /// Forwards every argument unchanged to the thirteen-argument UpdateCodeJPG and supplies 0
        /// as the final argument, the same value branches 1 and 12 pass explicitly.
        /// </summary>
        public void UpdateCodeJPG(string BillNum, string BillCode, string BillType, string BillJPG, string BillJPGUrl, string BillPDFUrl, string BillTitle, string NewBillTitle, string Fpqqlsh, string OrderNo, string TaxNo, string Identity)
        {
            UpdateCodeJPG(BillNum, BillCode, BillType, BillJPG, BillJPGUrl, BillPDFUrl, BillTitle, NewBillTitle, Fpqqlsh, OrderNo, TaxNo, Identity, 0);
        }
    }
}
