/*
 * Retries electronic invoices whose results were never recorded, by asking the invoicing provider
 * for each failed row's outcome and saving it. The connection-based BillInputAgain reads the
 * invoicing method once. Each row's saved configuration may replace that method. The method then
 * decides whether the row is queried by serial and order, looked up by order for its PDF, or
 * issued again. A successful result is stored in one of two ways. Rows whose remark holds the
 * correction marker update each linked payment and prepayment and the invoice links. Other rows go
 * through one save procedure keyed by the failed record. FailBillInput chooses an entry point by
 * company id, and DataSyncBillInput runs the connection-based retry on each linked database with
 * its own connection and id.
 */
using BelleRia;
using BelleRia.Ado;
using BelleRia.Base;
using com.baiwang.bop.response.entity;
using Newsee.ElecInvoice;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Cryptography;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Services.Description;
using System.Web.UI;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Newtonsoft.Json.Serialization;

namespace WyglClass.Charge
{
    public partial class BillTax
    {
        /// <summary>
        /// 发票重开
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="cnn"></param>
        /// <param name="dbID"></param>
        public void BillInputAgain(DataTable dt, SqlConnection cnn, int dbID = 0)
        {
            // Created only to read the single invoicing-method parameter below, which is looked up
            // by the two keys exactly as written.
            SystemParamValue systemParamValue = new SystemParamValue();
            // This is the system-wide invoicing method, read once before the loop. A row's own
            // stored type can override it for that row only. Only the values 13, 3, 11 and 10 lead
            // to any work; any other value leaves the row untouched.
            int dzfpkjfsSetting = PublicFuction.CNullToInt(systemParamValue.getParamValue("3035200605", "8"));
            // Holds the tax configuration of the row being processed; each row assigns it again
            // from one of the two lookups before its DzfpType is read.
            HouseTaxInfo houseTaxInfo;
            // The outer try covers the row count and the loop setup; a null table raises on Rows
            // and lands in this catch, so the method returns without processing any row.
            try
            {
                //发票重开
                if (dt.Rows.Count > 0)
                {
                    // Created before the loop, but every row replaces it with the saved
                    // configuration of its own payment or prepayment before using it.
                    houseTaxInfo = new HouseTaxInfo();  //单张发票的税务信息
                    // Rows are handled one at a time in table order on the shared connection, so
                    // each provider call and save for row i finishes before row i+1 starts.
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // A row that throws is left for the next run; the rows after it still run.
                        try
                        {
                        // Reset to the system setting on every row, so one row's override cannot
                        // leak into the next. For example, if row 0 has a saved type "3" and row 1
                        // has none, row 1 uses the system value again.
                        int dzfpkjfs = dzfpkjfsSetting;
                        // The failed-invoice record id; the plain save, DoCancelFailInfo,
                        // DoFailInfo and DoFailDzBillInfo all receive it, tying each outcome back
                        // to the row that was read.
                        long DzID = PublicFuction.CNullToInt64(dt.Rows[i]["ID"]);
                        string CustomerName = PublicFuction.CNullToStr(dt.Rows[i]["CustomerName"]);
                        // The three buyer fields go to the plain save in every branch and, for
                        // method 10, into the reissue client as well.
                        string CustomerTaxCode = PublicFuction.CNullToStr(dt.Rows[i]["CustomerTaxCode"]);
                        string CustomerAddressPhone = PublicFuction.CNullToStr(dt.Rows[i]["CustomerAddressPhone"]);
                        string CustomerBankAccount = PublicFuction.CNullToStr(dt.Rows[i]["CustomerBankAccount"]);
                        // The request serial saved with the failed record; it may be empty, and
                        // the two query branches then take it from the provider's response and
                        // write it back.
                        string Fpqqlsh = PublicFuction.CNullToStr(dt.Rows[i]["Fpqqlsh"]);
                        // The order number drives every provider call in this method: the query,
                        // the PDF lookup, the reissue and the serial write-back.
                        string OrderNo = PublicFuction.CNullToStr(dt.Rows[i]["OrderNo"]);
                        // TaxNo reaches UpdateCodeJPG in every branch and the plain save in
                        // branches 13, 3 and 11, but the method-10 plain save does not send it.
                        string TaxNo = PublicFuction.CNullToStr(dt.Rows[i]["TaxNo"]);
                        // Passed unchanged to the provider query, UpdateCodeJPG and the save;
                        // nothing in this method reads its content.
                        string BillIdentity = PublicFuction.CNullToStr(dt.Rows[i]["BillIdentity"]);
                        // Whether the remark contains the correction marker is what chooses
                        // between the correction path and the plain save in all four branches of
                        // this overload.
                        string BillRemark = PublicFuction.CNullToStr(dt.Rows[i]["Remark"]);
                        // A zero or empty creator falls back to the current user, so every
                        // correction and save is attributed to someone.
                        long UserID = PublicFuction.CNullToInt64(dt.Rows[i]["CreateUserID"]) == 0 ? SystemUsers.UserID : PublicFuction.CNullToInt64(dt.Rows[i]["CreateUserID"]); ;
                        // Comma-separated payment ids, possibly empty; its emptiness also decides
                        // which of the two configuration lookups runs below.
                        string ChargePaymentID = PublicFuction.CNullToStr(dt.Rows[i]["ChargePaymentID"]);
                        // Comma-separated prepayment ids; used for the configuration lookup only
                        // when no payment id is present.
                        string ChargePreID = PublicFuction.CNullToStr(dt.Rows[i]["ChargePreID"]);
                        // Used only by the method-11 branch, which passes it to the PDF lookup
                        // and, for a referenced order, to the BuyAuto procedure.
                        long precinctID = PublicFuction.CNullToInt64(dt.Rows[i]["PrecinctID"]);
                        // Used only by the method-10 branch, both in the reissue request and to
                        // choose the bill type through GetBillType together with dbID.
                        int InvType = PublicFuction.CNullToInt(dt.Rows[i]["InvType"]);


                        //取之前开票项目的配置信息
                        if (PublicFuction.CNullToStr(ChargePaymentID) == "")
                        {
                            //取预缴账单配置信息
                            houseTaxInfo = GetHouseTaxSetting2(ChargePreID, dbID);
                        }
                        else
                        {
                            //取当前账单缴费记录的配置信息
                            houseTaxInfo = GetHouseTaxSetting(ChargePaymentID, dbID);
                        }

                        // DzfpType comes from the configuration saved when the bill was first
                        // invoiced. An empty or non-numeric value keeps the current method, so a
                        // setting like "abc" is ignored instead of throwing.
                        var DzfpType = houseTaxInfo.DzfpType;
                        // Only a non-empty saved type is considered; the parse below then decides
                        // whether it replaces the system value.
                        if (!string.IsNullOrEmpty(DzfpType))
                        {
                            // TryParse leaves this at 0 when parsing fails, but the value is
                            // applied only when parsing succeeds.
                            int k = 0;
                            // Any parsed number replaces the method for this row, even one outside
                            // the four handled values; a saved "7" would make the row match no
                            // branch and stay unchanged.
                            if (int.TryParse(DzfpType, out k))
                            {
                                //以前的开具方式配置错误，开具方式以当前配置为准
                                dzfpkjfs = k;
                            }
                        }


                        //开具航信开票结果
                        if (dzfpkjfs == 13)
                        {
                            // Looks up the earlier request by identity, request serial and order
                            // number, with DzID passed along. Only the first entry of the returned
                            // list is read below.
                            QueryElectricKpResult outStr_KpInfo = QueryElectricKp(BillIdentity, Fpqqlsh, OrderNo, DzID);
                            // A row counts as issued only when the provider reports success and
                            // the first result carries an invoice number. Otherwise the row is
                            // skipped with no change, so it stays in the failure list and is tried
                            // again on the next run.
                            if (outStr_KpInfo.result == "success" && PublicFuction.CNullToStr(outStr_KpInfo.list[0].c_fphm) != "")
                            {
                                // An empty request serial means the serial was never saved for
                                // this order. The provider's serial is written back first so
                                // UpdateCodeJPG and later runs match it.
                                if (Fpqqlsh == "")
                                {
                                    // The provider's serial from the first list entry replaces the
                                    // empty local value, so the correction calls, UpdateCodeJPG
                                    // and the plain save below all receive it.
                                    Fpqqlsh = outStr_KpInfo.list[0].c_fpqqlsh;
                                    // Written by order number before any other write, so if a
                                    // later step of this row throws, the serial is still stored
                                    // for the next run.
                                    UpdateFpqqlsh(OrderNo, Fpqqlsh, cnn);
                                }

                                // A remark containing this marker identifies a red-letter
                                // (negative) correction of an earlier positive invoice. Such rows
                                // update each linked payment and prepayment, not the single
                                // failed-invoice record, and then clear the failure flag.
                                if (BillRemark.Contains("对应正数发票代码"))
                                {
                                    // This try covers only the correction path. A plain save in
                                    // the else branch that throws goes to the per-row catch
                                    // instead, and DoFailInfo is not called for it.
                                    try
                                    {
                                        // ChargePaymentID and ChargePreID hold comma-separated
                                        // ids, for example "12,15" becomes two calls. The Length
                                        // check skips an empty list, because splitting "" would
                                        // give one empty id.
                                        if (ChargePaymentID.Length > 0)
                                        {
                                            // Split keeps empty entries, so "12," gives the ids
                                            // "12" and "", and both are passed to PaymentCorrect.
                                            string[] strSplit = ChargePaymentID.Split(',');
                                            for (int row = 0; row < strSplit.Length; row++)
                                            {
                                                // PaymentCorrect takes the new number, then the
                                                // code, then the bill type from GetDZBillType on the
                                                // shared connection, the same type later given to
                                                // UpdateCodeJPG.
                                                PaymentCorrect(UserID, strSplit[row], BillRemark, PublicFuction.CNullToStr(outStr_KpInfo.list[0].c_fphm), PublicFuction.CNullToStr(outStr_KpInfo.list[0].c_fpdm), GetDZBillType(cnn), cnn);
                                            }
                                        }
                                        // Prepayments are corrected after all payments; a single
                                        // record may carry both lists.
                                        if (ChargePreID.Length > 0)
                                        {
                                            string[] strSplit = ChargePreID.Split(',');
                                            for (int row = 0; row < strSplit.Length; row++)
                                            {
                                                // PrePaymentCorrect takes the bill type before the
                                                // number and code, the reverse of PaymentCorrect;
                                                // keep that order when editing either call.
                                                PrePaymentCorrect(UserID, strSplit[row], BillRemark, GetDZBillType(cnn), PublicFuction.CNullToStr(outStr_KpInfo.list[0].c_fphm), PublicFuction.CNullToStr(outStr_KpInfo.list[0].c_fpdm), cnn);
                                            }
                                        }
                                        // Stores number, code, type and both links against the
                                        // serial and order. The fourth argument is always empty
                                        // here, and the customer name fills two consecutive slots.
                                        UpdateCodeJPG(
                                            outStr_KpInfo.list[0].c_fphm,
                                            outStr_KpInfo.list[0].c_fpdm,
                                            GetDZBillType(cnn),
                                            "",
                                            PublicFuction.CNullToStr(outStr_KpInfo.list[0].c_jpg_url),
                                            PublicFuction.CNullToStr(outStr_KpInfo.list[0].c_url),
                                            CustomerName,
                                            CustomerName,
                                            Fpqqlsh,
                                            OrderNo,
                                            TaxNo,
                                            BillIdentity,
                                            cnn);
                                        // The failure flag is cleared only after every correction
                                        // and the link update have run. Any exception before this
                                        // point marks the record as failed again through the catch
                                        // below.
                                        DoCancelFailInfo(DzID, cnn);
                                    }
                                    catch (Exception ex)
                                    {
                                        // An exception during the correction is recorded instead
                                        // of rethrown, so one bad row does not stop the rest of
                                        // the batch.
                                        DoFailInfo(DzID, cnn);
                                    }
                                }
                                else
                                {
                                    // A fresh parameter list is built for each save, so no
                                    // parameter from a previous row is reused.
                                    ParameterList SearchParam = new ParameterList();
                                    DataTable dt1 = new DataTable();
                                    // The number and code come from the first entry of the
                                    // provider result, the same entry tested by the success check
                                    // above.
                                    SearchParam.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(outStr_KpInfo.list[0].c_fphm));
                                    SearchParam.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(outStr_KpInfo.list[0].c_fpdm));
                                    // The bill type is looked up on the shared connection, the
                                    // same source the correction path uses.
                                    SearchParam.addParameter("@BillType", SqlDbType.VarChar, 10, GetDZBillType(cnn));
                                    // The customer name is the invoice title here, the same value
                                    // UpdateCodeJPG receives twice on the correction path.
                                    SearchParam.addParameter("@BillTitle", SqlDbType.VarChar, 1000, CustomerName);
                                    // DzID tells the procedure which failed record to update; this
                                    // save sends no payment or prepayment id lists, unlike the
                                    // method-10 save.
                                    SearchParam.addParameter("@DzID", SqlDbType.BigInt, 0, DzID);
                                    // This provider returns separate image and PDF links, so each
                                    // slot gets its own field, unlike methods 10 and 11, which put
                                    // one value in both.
                                    SearchParam.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(outStr_KpInfo.list[0].c_jpg_url));
                                    SearchParam.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(outStr_KpInfo.list[0].c_url));
                                    // The remark is saved unchanged; reaching this branch means it
                                    // lacks the correction marker.
                                    SearchParam.addParameter("@BillRemark", SqlDbType.VarChar, 1000, BillRemark);
                                    SearchParam.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, CustomerTaxCode);
                                    SearchParam.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, CustomerAddressPhone);
                                    SearchParam.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, CustomerBankAccount);
                                    // Either the row's own serial or, if that was empty, the
                                    // provider's serial just written back.
                                    SearchParam.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, Fpqqlsh);
                                    SearchParam.addParameter("@OrderNo", SqlDbType.VarChar, 1000, OrderNo);
                                    // TaxNo and @Identity are sent here; the method-10 save leaves
                                    // both out.
                                    SearchParam.addParameter("@TaxNo", SqlDbType.VarChar, 1000, TaxNo);
                                    SearchParam.addParameter("@Identity", SqlDbType.VarChar, 1000, BillIdentity);
                                    SearchParam.addParameter("@UserID", SqlDbType.BigInt, 8, UserID);
                                    // For a normal invoice, one procedure call saves the number,
                                    // code, links and customer details against the failed record,
                                    // identified by DzID.
                                    DataSource.RunProc(cnn, "Wygl_APP_Bill_InputSave", SearchParam, dt1);
                                }
                            }
                        }
                        else if (dzfpkjfs == 3)//普贤电子发票
                        {
                            // Same query as method 13. Every step in this branch matches that
                            // branch, so a change to one usually calls for the same change in the
                            // other.
                            QueryElectricKpResult outStr_KpInfo = QueryElectricKp(BillIdentity, Fpqqlsh, OrderNo, DzID);
                            // Same success rule as method 13: result "success" and a non-empty
                            // invoice number in the first list entry.
                            if (outStr_KpInfo.result == "success" && PublicFuction.CNullToStr(outStr_KpInfo.list[0].c_fphm) != "")
                            {
                                // Serial write-back as in method 13, done before the correction or
                                // save so both see the provider's serial.
                                if (Fpqqlsh == "")
                                {
                                    Fpqqlsh = outStr_KpInfo.list[0].c_fpqqlsh;
                                    UpdateFpqqlsh(OrderNo, Fpqqlsh, cnn);
                                }

                                // Correction path, chosen by the same marker text in the remark.
                                if (BillRemark.Contains("对应正数发票代码"))
                                {
                                    // Only this correction block marks the record failed on error;
                                    // the plain save in the else branch is outside it.
                                    try
                                    {
                                        if (ChargePaymentID.Length > 0)
                                        {
                                            string[] strSplit = ChargePaymentID.Split(',');
                                            for (int row = 0; row < strSplit.Length; row++)
                                            {
                                                // Same argument order as method 13: number, code,
                                                // then bill type.
                                                PaymentCorrect(UserID, strSplit[row], BillRemark, PublicFuction.CNullToStr(outStr_KpInfo.list[0].c_fphm), PublicFuction.CNullToStr(outStr_KpInfo.list[0].c_fpdm), GetDZBillType(cnn), cnn);
                                            }
                                        }
                                        if (ChargePreID.Length > 0)
                                        {
                                            string[] strSplit = ChargePreID.Split(',');
                                            for (int row = 0; row < strSplit.Length; row++)
                                            {
                                                // Bill type first, then number and code, matching
                                                // the other prepayment calls.
                                                PrePaymentCorrect(UserID, strSplit[row], BillRemark, GetDZBillType(cnn), PublicFuction.CNullToStr(outStr_KpInfo.list[0].c_fphm), PublicFuction.CNullToStr(outStr_KpInfo.list[0].c_fpdm), cnn);
                                            }
                                        }
                                        // Link update for the correction, with c_jpg_url as the
                                        // image link and c_url as the PDF link.
                                        UpdateCodeJPG(
                                            outStr_KpInfo.list[0].c_fphm,
                                            outStr_KpInfo.list[0].c_fpdm,
                                            GetDZBillType(cnn),
                                            "",
                                            PublicFuction.CNullToStr(outStr_KpInfo.list[0].c_jpg_url),
                                            PublicFuction.CNullToStr(outStr_KpInfo.list[0].c_url),
                                            CustomerName,
                                            CustomerName,
                                            Fpqqlsh,
                                            OrderNo,
                                            TaxNo,
                                            BillIdentity,
                                            cnn);
                                        DoCancelFailInfo(DzID, cnn);
                                    }
                                    catch (Exception ex)
                                    {
                                        // Records the failure on the shared connection, as methods
                                        // 13 and 11 do; method 10 records it by database id
                                        // instead.
                                        DoFailInfo(DzID, cnn);
                                    }
                                }
                                else
                                {
                                    // Plain save with the same sixteen parameters as method 13,
                                    // including @DzID and the row's buyer details.
                                    ParameterList SearchParam = new ParameterList();
                                    DataTable dt1 = new DataTable();
                                    SearchParam.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(outStr_KpInfo.list[0].c_fphm));
                                    SearchParam.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(outStr_KpInfo.list[0].c_fpdm));
                                    SearchParam.addParameter("@BillType", SqlDbType.VarChar, 10, GetDZBillType(cnn));
                                    SearchParam.addParameter("@BillTitle", SqlDbType.VarChar, 1000, CustomerName);
                                    SearchParam.addParameter("@DzID", SqlDbType.BigInt, 0, DzID);
                                    SearchParam.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(outStr_KpInfo.list[0].c_jpg_url));
                                    SearchParam.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(outStr_KpInfo.list[0].c_url));
                                    SearchParam.addParameter("@BillRemark", SqlDbType.VarChar, 1000, BillRemark);
                                    SearchParam.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, CustomerTaxCode);
                                    SearchParam.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, CustomerAddressPhone);
                                    SearchParam.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, CustomerBankAccount);
                                    SearchParam.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, Fpqqlsh);
                                    SearchParam.addParameter("@OrderNo", SqlDbType.VarChar, 1000, OrderNo);
                                    SearchParam.addParameter("@TaxNo", SqlDbType.VarChar, 1000, TaxNo);
                                    SearchParam.addParameter("@Identity", SqlDbType.VarChar, 1000, BillIdentity);
                                    SearchParam.addParameter("@UserID", SqlDbType.BigInt, 8, UserID);
                                    // Runs on the connection the caller supplied; FailBillInput
                                    // reads the failed rows through that same connection, so reads
                                    // and saves hit one database.
                                    DataSource.RunProc(cnn, "Wygl_APP_Bill_InputSave", SearchParam, dt1);
                                }
                            }
                        }
                        else if (dzfpkjfs == 11)//乐税电子发票
                        {     

                            // A new provider client per row, built without arguments, unlike the
                            // method-10 client, which takes the buyer details.
                            InvoiceLeShui invoiceleshui = new InvoiceLeShui();
                           // Only the order number and precinct are passed. The provider looks up
                           // the issued invoice by order.
                           var Str_KpInfo = invoiceleshui.GetPdf(precinctID,"", "", OrderNo,"", "","", cnn);

                            // objects is checked for null before the invoice number is read,
                            // because the response can carry no object when nothing has been
                            // issued yet.
                            if (Str_KpInfo.objects!=null&&PublicFuction.CNullToStr(Str_KpInfo.objects.invNo) != "")
                            {

                                // For method 11 the only success test is a non-empty invNo, and
                                // this branch never writes a request serial back.
                                if (BillRemark.Contains("对应正数发票代码"))
                                {
                                    // This try covers both the referenced-order save and the
                                    // direct correction, so a throw in either marks the record
                                    // failed.
                                    try
                                    {

                                        // This provider may return a correction that refers to
                                        // another order. When a referenced order number exists,
                                        // the invoice is saved against that order with @IsRef = 1
                                        // instead of updating the payments directly. In this case
                                        // the failure flag is not cleared here.
                                        string RefOrderNo = IsRefOrderNo(OrderNo, cnn);
                                        // IsRefOrderNo yields the referenced order number or an
                                        // empty string; only the empty case goes on to the direct
                                        // correction.
                                        if (RefOrderNo != "")
                                        {
                                            // The BuyAuto save sends seven parameters: number,
                                            // code, type, precinct, user, the reference flag and
                                            // the referenced order, with no DzID.
                                            ParameterList SearchParam = new ParameterList();
                                            DataTable dt1 = new DataTable();
                                            SearchParam.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Str_KpInfo.objects.invNo));
                                            SearchParam.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Str_KpInfo.objects.invCode));
                                            SearchParam.addParameter("@BillType", SqlDbType.VarChar, 10, GetDZBillType(cnn));
                                            SearchParam.addParameter("@PrecinctID", SqlDbType.BigInt, 8, precinctID);
                                            SearchParam.addParameter("@UserID", SqlDbType.BigInt, 8, UserID);
                                            // This is the only place in this method that sends
                                            // @IsRef, always as 1.
                                            SearchParam.addParameter("@IsRef", SqlDbType.Int, 8, 1);
                                            // The referenced order is sent, not the row's own
                                            // order number, with a declared size of 100 instead of
                                            // 1000.
                                            SearchParam.addParameter("@OrderNo", SqlDbType.VarChar, 100, RefOrderNo);
                                            DataSource.RunProc(cnn, "Wygl_APP_Bill_BuyAuto", SearchParam, dt1);

                                        }
                                        else
                                        {
                                            // Direct correction for an order with no reference,
                                            // using invNo and invCode from the PDF lookup.
                                            if (ChargePaymentID.Length > 0)
                                            {
                                                string[] strSplit = ChargePaymentID.Split(',');
                                                for (int row = 0; row < strSplit.Length; row++)
                                                {
                                                    // Number, code, then bill type, the same order as
                                                    // the other payment corrections.
                                                    PaymentCorrect(UserID, strSplit[row], BillRemark, PublicFuction.CNullToStr(Str_KpInfo.objects.invNo), PublicFuction.CNullToStr(Str_KpInfo.objects.invCode), GetDZBillType(cnn), cnn);
                                                }
                                            }
                                            if (ChargePreID.Length > 0)
                                            {
                                                string[] strSplit = ChargePreID.Split(',');
                                                for (int row = 0; row < strSplit.Length; row++)
                                                {
                                                    // Bill type before number and code, as in every
                                                    // prepayment correction here.
                                                    PrePaymentCorrect(UserID, strSplit[row], BillRemark, GetDZBillType(cnn), PublicFuction.CNullToStr(Str_KpInfo.objects.invNo), PublicFuction.CNullToStr(Str_KpInfo.objects.invCode), cnn);
                                                }
                                            }
                                            // This provider returns only one link, so pdfUrl fills
                                            // both the image and the PDF slots.
                                            UpdateCodeJPG(
                                                Str_KpInfo.objects.invNo,
                                                Str_KpInfo.objects.invCode,
                                                GetDZBillType(cnn),
                                                "",
                                                PublicFuction.CNullToStr(Str_KpInfo.objects.pdfUrl),
                                                PublicFuction.CNullToStr(Str_KpInfo.objects.pdfUrl),
                                                CustomerName,
                                                CustomerName,
                                                Fpqqlsh,
                                                OrderNo,
                                                TaxNo,
                                                BillIdentity,
                                                cnn);
                                            DoCancelFailInfo(DzID, cnn);
                                        }

                                    }
                                    catch (Exception ex)
                                    {
                                        // Marks the record failed on the shared connection when
                                        // the reference lookup, the BuyAuto save, a correction or
                                        // the link update throws.
                                        DoFailInfo(DzID, cnn);
                                    }
                                }
                                else
                                {
                                    // Plain save for method 11: the same sixteen parameters as
                                    // method 13, but pdfUrl fills both link slots.
                                    ParameterList SearchParam = new ParameterList();
                                    DataTable dt1 = new DataTable();
                                    SearchParam.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Str_KpInfo.objects.invNo));
                                    SearchParam.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Str_KpInfo.objects.invCode));
                                    SearchParam.addParameter("@BillType", SqlDbType.VarChar, 10, GetDZBillType(cnn));
                                    SearchParam.addParameter("@BillTitle", SqlDbType.VarChar, 1000, CustomerName);
                                    SearchParam.addParameter("@DzID", SqlDbType.BigInt, 0, DzID);
                                    SearchParam.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Str_KpInfo.objects.pdfUrl));
                                    SearchParam.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Str_KpInfo.objects.pdfUrl));
                                    SearchParam.addParameter("@BillRemark", SqlDbType.VarChar, 1000, BillRemark);
                                    SearchParam.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, CustomerTaxCode);
                                    SearchParam.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, CustomerAddressPhone);
                                    SearchParam.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, CustomerBankAccount);
                                    // The row's Fpqqlsh is sent as read, which may be empty, since
                                    // this branch never takes a serial from the provider.
                                    SearchParam.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, Fpqqlsh);
                                    SearchParam.addParameter("@OrderNo", SqlDbType.VarChar, 1000, OrderNo);
                                    SearchParam.addParameter("@TaxNo", SqlDbType.VarChar, 1000, TaxNo);
                                    SearchParam.addParameter("@Identity", SqlDbType.VarChar, 1000, BillIdentity);
                                    SearchParam.addParameter("@UserID", SqlDbType.BigInt, 8, UserID);
                                    DataSource.RunProc(cnn, "Wygl_APP_Bill_InputSave", SearchParam, dt1);
                                }
                            }
                         
                        }
                        else if (dzfpkjfs == 10)//白望电子发票
                        {
                            // The customer details from the failed record are passed so the
                            // reissued invoice carries the same buyer data.
                            Newsee.ElecInvoice.InvoiceBaiWang Invoice_Bw = new Newsee.ElecInvoice.InvoiceBaiWang(CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, BillRemark, "", "", "", MobilePhone);

                            // This branch issues the invoice again through the provider rather
                            // than querying an earlier request. A non-empty invoiceNo is the only
                            // sign of success.
                            InvoiceOpenResponse outStr_KpInfo = Invoice_Bw.PostDZFPBillInfoBw(OrderNo, CustomerName, ChargePaymentID, ChargePreID, "", dbID, InvType, "", "");

                            // Only the invoice number is tested; invoiceCode, message and
                            // requestId are used as returned, even when empty.
                            if (PublicFuction.CNullToStr(outStr_KpInfo.invoiceNo) != "") //开票成功
                            {
                                // The correction path here takes its bill type from
                                // GetBillType(dbID, InvType) instead of GetDZBillType, so the type
                                // depends on the database id and the row's invoice type.
                                if (BillRemark.Contains("对应正数发票代码"))
                                {
                                    // A throw in any correction or in the link update goes to the
                                    // catch below, which skips DoCancelFailInfo.
                                    try
                                    {
                                        if (ChargePaymentID.Length > 0)
                                        {
                                            string[] strSplit = ChargePaymentID.Split(',');
                                            for (int row = 0; row < strSplit.Length; row++)
                                            {
                                                // The bill type is worked out from dbID and InvType
                                                // for each id, matching the type later passed to
                                                // UpdateCodeJPG.
                                                PaymentCorrect(UserID, strSplit[row], BillRemark, PublicFuction.CNullToStr(outStr_KpInfo.invoiceNo), PublicFuction.CNullToStr(outStr_KpInfo.invoiceCode), GetBillType(dbID, InvType), cnn);
                                            }
                                        }
                                        if (ChargePreID.Length > 0)
                                        {
                                            string[] strSplit = ChargePreID.Split(',');
                                            for (int row = 0; row < strSplit.Length; row++)
                                            {
                                                // Bill type before number and code, as in every
                                                // prepayment correction here.
                                                PrePaymentCorrect(UserID, strSplit[row], BillRemark, GetBillType(dbID, InvType), PublicFuction.CNullToStr(outStr_KpInfo.invoiceNo), PublicFuction.CNullToStr(outStr_KpInfo.invoiceCode), cnn);
                                            }
                                        }
                                        // The message field of this response is stored as both the
                                        // image link and the PDF link.
                                        UpdateCodeJPG(
                                            outStr_KpInfo.invoiceNo,
                                            outStr_KpInfo.invoiceCode,
                                            GetBillType(dbID, InvType),
                                            "",
                                            PublicFuction.CNullToStr(outStr_KpInfo.message),
                                            PublicFuction.CNullToStr(outStr_KpInfo.message),
                                            CustomerName,
                                            CustomerName,
                                            Fpqqlsh,
                                            OrderNo,
                                            TaxNo,
                                            BillIdentity,
                                            cnn);
                                        // The failure flag is cleared on the shared connection,
                                        // although a failure in this branch is recorded by
                                        // database id.
                                        DoCancelFailInfo(DzID, cnn);
                                    }
                                    catch (Exception ex)
                                    {
                                        // This branch records failure with dbID instead of the
                                        // shared connection, which lets the failure reach the
                                        // database of the company being processed.
                                        DoFailDzBillInfo(DzID, dbID);
                                    }
                                }
                                else
                                {
                                    // The method-10 plain save builds its own parameter set: it
                                    // adds the raw id lists and an empty session id, and leaves
                                    // out TaxNo and @Identity.
                                    ParameterList SearchParam = new ParameterList();
                                    // The number and code come straight from the reissue response,
                                    // not from an earlier request.
                                    SearchParam.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(outStr_KpInfo.invoiceNo));
                                    SearchParam.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(outStr_KpInfo.invoiceCode));
                                    // The bill type is chosen by database id and invoice type, as
                                    // in the correction path above.
                                    SearchParam.addParameter("@BillType", SqlDbType.VarChar, 10, GetBillType(dbID, InvType));
                                    SearchParam.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerName));
                                    // This provider's save passes the raw id lists, with no DzID
                                    // lookup on the payment side, and uses the provider's
                                    // requestId as the request serial.
                                    SearchParam.addParameter("@ChargePaymentIDs", SqlDbType.VarChar, 0, ChargePaymentID);
                                    SearchParam.addParameter("@ChargePreIDs", SqlDbType.VarChar, 0, ChargePreID);
                                    // The session id is always sent empty from this retry.
                                    SearchParam.addParameter("@SessionID", SqlDbType.VarChar, 1000, "");
                                    SearchParam.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(outStr_KpInfo.message));
                                    SearchParam.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(outStr_KpInfo.message));
                                    SearchParam.addParameter("@BillRemark", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(BillRemark));
                                    SearchParam.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerTaxCode));
                                    SearchParam.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerAddressPhone));
                                    SearchParam.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerBankAccount));
                                    // The stored request serial is the requestId of this new
                                    // request, not the serial read from the row.
                                    SearchParam.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(outStr_KpInfo.requestId));
                                    SearchParam.addParameter("@OrderNo", SqlDbType.VarChar, 1000, OrderNo);
                                    SearchParam.addParameter("@UserID", SqlDbType.BigInt, 8, UserID);
                                    // DzID is still sent, alongside the id lists, so the procedure
                                    // can match the save to the failed record.
                                    SearchParam.addParameter("@DzID", SqlDbType.BigInt, 0, DzID);
                                    // A new empty result table is passed inline, and the call runs
                                    // on the shared connection.
                                    DataSource.RunProc(cnn, "Wygl_APP_Bill_InputSave", SearchParam, new DataTable());
                                }
                            }
                        }
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// 发票重开
        /// </summary>
        /// <param name="dt"></param>
        public void BillInputAgain(DataTable dt)
        {
            // This overload works on the default connection for a single database and supports
            // only one query-based provider.
            if (dt.Rows.Count > 0)
            {

                // Unlike the connection overload, this one has no outer try and no per-row method
                // override; every row goes to the same query provider.
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    // The columns are read outside the try below, so a missing column throws out
                    // of the method and stops the remaining rows.
                    long DzID = PublicFuction.CNullToInt64(dt.Rows[i]["ID"]);
                    string CustomerName = PublicFuction.CNullToStr(dt.Rows[i]["CustomerName"]);
                    string CustomerTaxCode = PublicFuction.CNullToStr(dt.Rows[i]["CustomerTaxCode"]);
                    string CustomerAddressPhone = PublicFuction.CNullToStr(dt.Rows[i]["CustomerAddressPhone"]);
                    string CustomerBankAccount = PublicFuction.CNullToStr(dt.Rows[i]["CustomerBankAccount"]);
                    string Fpqqlsh = PublicFuction.CNullToStr(dt.Rows[i]["Fpqqlsh"]);
                    string OrderNo = PublicFuction.CNullToStr(dt.Rows[i]["OrderNo"]);
                    string TaxNo = PublicFuction.CNullToStr(dt.Rows[i]["TaxNo"]);
                    string BillIdentity = PublicFuction.CNullToStr(dt.Rows[i]["BillIdentity"]);
                    string BillRemark = PublicFuction.CNullToStr(dt.Rows[i]["Remark"]);
                    // Falls back to the current user when the creator is zero, as in the
                    // connection overload.
                    long UserID = PublicFuction.CNullToInt64(dt.Rows[i]["CreateUserID"]) == 0 ? SystemUsers.UserID : PublicFuction.CNullToInt64(dt.Rows[i]["CreateUserID"]); ;
                    string ChargePaymentID = PublicFuction.CNullToStr(dt.Rows[i]["ChargePaymentID"]);
                    string ChargePreID = PublicFuction.CNullToStr(dt.Rows[i]["ChargePreID"]);


                    // Exceptions from the query, the corrections, the save or the failure
                    // recording are caught here, and the loop moves on to the next row.
                    try
                    {
                        // This query overload takes the tax number, both id lists and the serial.
                        // It returns a response whose code, url and object fields drive the steps
                        // below.
                        TCISDZFPResponse outStr_KpInfo = QueryElectricKp(BillIdentity, TaxNo, OrderNo, ChargePaymentID, ChargePreID, Fpqqlsh);
                        // Result codes "1" and "3" both count as issued. Any other code leaves the
                        // row for a later run.
                        if (outStr_KpInfo.code == "1" || outStr_KpInfo.code == "3")
                        {
                            // Here a non-empty request serial is what marks the row as a
                            // correction; the remark is not checked. A row with no serial is saved
                            // as a new invoice.
                            if (Fpqqlsh != "")
                            {
                                //红冲处理
                                try
                                {
                                    // Same comma splitting as the connection overload, but these
                                    // correction calls take no connection argument.
                                    if (ChargePaymentID.Length > 0)
                                    {
                                        string[] strSplit = ChargePaymentID.Split(',');
                                        for (int row = 0; row < strSplit.Length; row++)
                                        {
                                            // The number and code come from fphm and fpdm of the
                                            // response object.
                                            PaymentCorrect(UserID, strSplit[row], BillRemark, PublicFuction.CNullToStr(outStr_KpInfo.@object.fphm), PublicFuction.CNullToStr(outStr_KpInfo.@object.fpdm), GetDZBillType());
                                        }
                                    }
                                    if (ChargePreID.Length > 0)
                                    {
                                        string[] strSplit = ChargePreID.Split(',');
                                        for (int row = 0; row < strSplit.Length; row++)
                                        {
                                            // Bill type first, then number and code, matching the
                                            // other prepayment calls.
                                            PrePaymentCorrect(UserID, strSplit[row], BillRemark, GetDZBillType(), PublicFuction.CNullToStr(outStr_KpInfo.@object.fphm), PublicFuction.CNullToStr(outStr_KpInfo.@object.fpdm));
                                        }
                                    }
                                    // The response's url fills both the image and the PDF slots.
                                    UpdateCodeJPG(
                                        outStr_KpInfo.@object.fphm,
                                        outStr_KpInfo.@object.fpdm,
                                        GetDZBillType(),
                                        "",
                                        PublicFuction.CNullToStr(outStr_KpInfo.url),
                                        PublicFuction.CNullToStr(outStr_KpInfo.url),
                                        CustomerName,
                                        CustomerName,
                                        Fpqqlsh,
                                        OrderNo,
                                        TaxNo,
                                        BillIdentity);
                                    // Called without a connection, and only after every correction
                                    // and the link update have returned.
                                    DoCancelFailInfo(DzID);
                                }
                                catch (Exception ex)
                                {
                                    // Records the failure through DoFailDzBillInfo with 0 as the
                                    // database id, since this overload has no dbID parameter.
                                    DoFailDzBillInfo(DzID, 0);
                                }
                            }
                            else
                            {
                                //开票处理
                                ParameterList SearchParam = new ParameterList();
                                // Plain save for this provider. The number and code come from the
                                // response object, and the ids are sent as raw lists, as in the
                                // method-10 save of the other overload.
                                SearchParam.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(outStr_KpInfo.@object.fphm));
                                SearchParam.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(outStr_KpInfo.@object.fpdm));
                                SearchParam.addParameter("@BillType", SqlDbType.VarChar, 10, GetDZBillType());
                                SearchParam.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerName));
                                SearchParam.addParameter("@ChargePaymentIDs", SqlDbType.VarChar, 0, ChargePaymentID);
                                SearchParam.addParameter("@ChargePreIDs", SqlDbType.VarChar, 0, ChargePreID);
                                SearchParam.addParameter("@SessionID", SqlDbType.VarChar, 1000, "");
                                // Both link parameters carry url with a declared size of 0, while
                                // the other text fields here use 1000.
                                SearchParam.addParameter("@BillJPGUrl", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(outStr_KpInfo.url));
                                SearchParam.addParameter("@BillPDFUrl", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(outStr_KpInfo.url));
                                SearchParam.addParameter("@BillRemark", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(BillRemark));
                                SearchParam.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerTaxCode));
                                SearchParam.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerAddressPhone));
                                SearchParam.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerBankAccount));
                                // This save stores the response's fpjym value in the
                                // request-serial column instead of the row's own serial.
                                SearchParam.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(outStr_KpInfo.@object.fpjym));
                                SearchParam.addParameter("@UserID", SqlDbType.BigInt, 8, UserID);
                                SearchParam.addParameter("@DzID", SqlDbType.BigInt, 0, DzID);
                                // Uses the RunProc overload without a connection, unlike every
                                // save in the connection-based overload.
                                DataSource.RunProc("Wygl_APP_Bill_InputSave", SearchParam, new DataTable());
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
        }



        /// <summary>
        /// 税控服务器开票
        /// </summary>
        /// <param name="FPQQLSH">发票请求流水号 </param>
        /// <param name="billTitle">发票抬头 </param>
        /// <param name="paymentIDs"></param>
        /// <param name="preIDs"></param>
        /// <param name="SessionID"></param>
        /// <param name="chargeBacklist"></param>
        /// <returns></returns>
        public SzAisinoDzfpResult PostSzAisinoDzfp(string FPQQLSH, string billTitle, string paymentIDs, string preIDs, string SessionID, string chargeBacklist)
        {
            // Passing 0 as the database id targets the current database.
            return PostSzAisinoDzfp(FPQQLSH, billTitle, paymentIDs, preIDs, SessionID, 0, chargeBacklist);
        }


        /// <summary>
        /// 税控服务器开票
        /// </summary>
        /// <param name="FPQQLSH">发票请求流水号 </param>
        /// <param name="billTitle">发票抬头 </param>
        /// <param name="paymentIDs"></param>
        /// <param name="preIDs"></param>
        /// <param name="SessionID"></param>
        /// <returns></returns>
        public SzAisinoDzfpResult PostSzAisinoDzfp(string FPQQLSH, string billTitle, string paymentIDs, string preIDs, string SessionID)
        {
            // Forwards with database id 0 and an empty charge-back list.
            return PostSzAisinoDzfp(FPQQLSH, billTitle, paymentIDs, preIDs, SessionID, 0, "");
        }

        /// <summary>
        /// Loads the failed invoices through the given connection and retries them, tagging the
        /// work with dbID so failures are recorded in that database.
        /// </summary>
        public void FailBillInput(SqlConnection cnn, int dbID=0)
        {
            // The failed rows are read through the connection that BillInputAgain then uses for
            // every save, so both sides work on one database.
            DataTable dt = QueryElectricKpFailInfo(cnn);
            // dbID is passed through unchanged. It reaches the configuration lookups, the
            // method-10 reissue, GetBillType and DoFailDzBillInfo.
            BillInputAgain(dt, cnn, dbID);
        }

        /// <summary>
        /// Only company 45 retries on its own database. Company 172 retries across every linked
        /// database. Any other company does nothing.
        /// </summary>
        public void FailBillInput()
        {

            // The two company checks are separate ifs, but 45 and 172 cannot both match, so at
            // most one path runs per call.
            if (SystemCompany.Company.CompanyID == 45)
            {
                // Reads the failures without a connection and hands them to the overload that uses
                // none.
                DataTable dt = QueryElectricKpFailInfo();
                BillInputAgain(dt);
            }
            if (SystemCompany.Company.CompanyID == 172)
            {
                // Goes through the linked database list, not through a read of failures on the
                // current connection.
                DataSyncBillInput();
            }
        }

        /// <summary>
        /// Runs the connection-based retry once for each entry of the database access list, in the
        /// order GetDBAccessAll returns them.
        /// </summary>
        public void DataSyncBillInput()
        {
            // Each connection string is stored encrypted and is decrypted before use.
            DBAccess[] DBAccessAll = new DBAccessPageUrl().GetDBAccessAll();
            // Reassigned on each pass; only the current entry's decrypted string is compared and
            // used.
            string connStr = string.Empty;
            // No exception from FailBillInput is caught here, so an error while reading one
            // database's failures ends the loop over the remaining entries.
            foreach (DBAccess MDLDBAccess in DBAccessAll)
            {
                // For example, id 1 with the system's own string is skipped, id 1 with any other
                // string is processed, and id 3 is processed whatever its string.
                connStr = PublicFuction.Decrypt(MDLDBAccess.ConnStr);
                // A database is skipped only when it is this system's own connection and its id is
                // 1 or lower. Every other entry is processed with its own connection.
                if (connStr != SysConfig.ConnectionString || MDLDBAccess.DBAccessID > 1)//非本系统
                {
                    // Only constructed here; the same instance serves both the failure query and
                    // every save for that database.
                    SqlConnection netCnn = new SqlConnection(connStr);
                    // The DBAccessID is passed as dbID so that bill types and failure records are
                    // resolved against that company's database.
                    FailBillInput(netCnn, int.Parse(MDLDBAccess.DBAccessID.ToString()));
                }
            }
        }
    }
}
