/*
 * Issues an electronic invoice through whichever provider a stored system parameter selects, then
 * records the issued invoice with the stored procedure Wygl_APP_Bill_InputSave and returns the
 * table that procedure fills. DZFPBillInputSave reads the selector once, builds one ParameterList
 * and enters at most one provider branch. Each branch calls that provider's posting method with
 * the order number, invoice title and payment and prepayment IDs, then tests the provider's own
 * success marker. Only on success does it map the response onto the shared parameter names and run
 * the procedure. On failure nothing is written, and the provider's message and code, followed by
 * skMessage, are returned through Message.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Data;

using System.Security.Cryptography;
using System.Data.SqlClient;

using BelleRia.Base;
using BelleRia.Ado;
using BelleRia;

using WyglClass;
using WyglClass.eliWebService;



using Newsee.ElecInvoice;
using WyglClass.Charge;


namespace WyglClass.Charge
{
    public partial class BillTax
    {

        /// <summary>
        /// 电子发票数据保存
        /// </summary>
        /// <param name="FPQQLSH">订单号</param>
        /// <param name="CustomerName">发票抬头</param>
        /// <param name="CustomerTaxCode">纳税人识别号</param>
        /// <param name="CustomerAddressPhone">地址电话</param>
        /// <param name="CustomerBankAccount">银行账号</param>
        /// <param name="Remark">备注</param>
        /// <param name="ChargePaymentID">交费ID</param>
        /// <param name="ChargePreID">预交费ID</param>
        /// <param name="kPRUserName">开票人</param>
        /// <param name="fHRUserName">复核人</param>
        /// <param name="sKRUserName">收款人</param>
        /// <param name="MobilePhone">手机号码</param>
        /// <param name="SessionID">当前用户会话ID</param>
        /// <param name="IsAlipayCharge">是否支付宝交费</param>
        /// <param name="DBID">数据库ID</param>
        public DataTable DZFPBillInputSave(string FPQQLSH, string CustomerName, string CustomerTaxCode, string CustomerAddressPhone,
            string CustomerBankAccount, string Remark, string ChargePaymentID, string ChargePreID, string kPRUserName,
            string fHRUserName, string sKRUserName, string MobilePhone, string SessionID, int IsAlipayCharge, int DBID, string Email, string UID, out string Message)
        {
            // Message starts empty so success can be told apart from failure. Every failure branch
            // overwrites it.
            Message = "";
            // Stays a new, column-less table unless a provider succeeds and the stored procedure
            // fills it. Every branch passes this same instance to RunProc, so it is the method's
            // only data result.
            DataTable TTable = new DataTable();
            // Everything from reading the setting to the database write runs inside this try. A
            // network, parsing or SQL failure in any branch therefore reaches the single catch
            // below, not Message.
            try
            {
                // The provider is chosen on each call from a stored system parameter. The value is
                // converted to int and compared with EnumElectronicInvoice members, so changing
                // the parameter switches providers. A value that matches no member runs no branch:
                // the table and Message both stay empty.
                BelleRia.Ado.SystemParamValue SysParamValue = new BelleRia.Ado.SystemParamValue();
                int ToOpenInvoice = PublicFuction.CNullToInt(SysParamValue.getParamValue("3035200605", "8"));

                // BT is a second BillTax built from the buyer details and the three signatory
                // names. The BiQuanYou, WH, TianCheng, SzAisino and both DianShi branches post
                // through it. The GZSYKJ branch calls the current instance, and the other branches
                // build their own provider class from the same eight arguments. CustomerName is
                // not among them and is passed to each posting call instead.
                BillTax BT = new BillTax(CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark, kPRUserName,fHRUserName, sKRUserName, MobilePhone);

                // One list per call, filled only inside the success branch that runs, so fields
                // from two providers never mix. The parameter names used here are what the stored
                // procedure receives, so every branch uses the same names for the same meaning.
                ParameterList TParaList = new ParameterList();
                if (ToOpenInvoice == (int)EnumElectronicInvoice.NewseeTech)//根据系统配置确认调用何种服务器开票
                {
                    // Posts through InvoiceNuonuo with the Invoicing status. The fifth argument is
                    // an empty string here, while the GZSYKJ branch passes SessionID in that
                    // position.
                    InvoiceNuonuo IW = new InvoiceNuonuo(CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark, kPRUserName, fHRUserName, sKRUserName, MobilePhone);
                    Newsee.ElecInvoice.QueryElectricKpResult QueryDZFPResponse = IW.PostDZFPBillInfoCxfServerKp(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID, "", DBID,(int)EnumInvoiceStatus.Invoicing);

                    // Success needs both the exact string "success" and a non-empty invoice number
                    // in the first list entry. list[0] is read without a count check, so an empty
                    // list throws, and the catch below rethrows the error.
                    if ((QueryDZFPResponse.result == "success") && PublicFuction.CNullToStr(QueryDZFPResponse.list[0].c_fphm) != "")
                    {
                        ReturnCode BackInfo = new ReturnCode();
                     
                        // Number and code come from the first list entry. For example, c_fphm
                        // "12345678" and c_fpdm "044001" are stored as @BillNum "12345678" and
                        // @BillCode "044001".
                        TParaList.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(QueryDZFPResponse.list[0].c_fphm));
                        TParaList.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(QueryDZFPResponse.list[0].c_fpdm));
                        // Only this branch and the GZSYKJ branch pass DBID to GetDZBillType. Other
                        // branches call the overload without it, or take the type from the
                        // provider's response.
                        TParaList.addParameter("@BillType", SqlDbType.VarChar, 10, GetDZBillType(DBID));
                        TParaList.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerName));
                        // Both ID strings are passed through unchanged with size 0. Every branch
                        // uses that same size for these two parameters.
                        TParaList.addParameter("@ChargePaymentIDs", SqlDbType.VarChar, 0, ChargePaymentID);
                        TParaList.addParameter("@ChargePreIDs", SqlDbType.VarChar, 0, ChargePreID);
                        TParaList.addParameter("@SessionID", SqlDbType.VarChar, 1000, SessionID);
                        // This provider returns separate picture and PDF links, c_jpg_url and
                        // c_url, so the two URL parameters can differ here.
                        TParaList.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(QueryDZFPResponse.list[0].c_jpg_url));
                        TParaList.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(QueryDZFPResponse.list[0].c_url));
                        TParaList.addParameter("@BillRemark", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Remark));
                        TParaList.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerTaxCode));
                        TParaList.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerAddressPhone));
                        TParaList.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerBankAccount));
                        // @Fpqqlsh takes the serial echoed back in the response, while @OrderNo
                        // keeps the caller's FPQQLSH. The two values are stored separately for
                        // this provider.
                        TParaList.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(QueryDZFPResponse.list[0].c_fpqqlsh));
                        TParaList.addParameter("@OrderNo", SqlDbType.VarChar, 1000, FPQQLSH);
                        // @TaxNo and @Identity are sent only by this branch and the GZSYKJ branch;
                        // the other branches leave them out.
                        TParaList.addParameter("@TaxNo", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(QueryDZFPResponse.taxNo));
                        TParaList.addParameter("@Identity", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(QueryDZFPResponse.identity));
                        // The user ID comes from the static SystemUsers, not from the SessionID
                        // argument, and is sent as BigInt with size 8.
                        TParaList.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);
                        // DBID 2 or above writes to another company's database; 0, 1 or a negative
                        // value uses the default connection. For DBID 3,
                        // SubConnStringRouteByDBID(3) supplies the string and the procedure runs
                        // on that connection.
                        if (DBID > 1)//其他公司账户
                        {
                            // The looked-up string goes through Decrypt before SqlConnection
                            // receives it; the stored form is not passed to SqlConnection
                            // directly.
                            string TConnString = SubConnStringRouteByDBID(DBID);
                            SqlConnection TConnection = new SqlConnection(PublicFuction.Decrypt(TConnString));
                            // The overload that takes a connection runs the same procedure with
                            // the same parameters and table, only against the routed database.
                            BackInfo = DataSource.RunProc(TConnection, "Wygl_APP_Bill_InputSave", TParaList, TTable);
                        }
                        else//关联数据库账户
                        {

                            // No connection is given, so RunProc uses its default database.
                            BackInfo = DataSource.RunProc("Wygl_APP_Bill_InputSave", TParaList, TTable);
                        }
                    }
                    else
                    {
                        // Splits the two failure kinds. A call that succeeded but returned no
                        // number reports the first entry's c_resultmsg with c_status in brackets.
                        // A failed call reports errorMsg with the result string. Example: result
                        // "fail" and errorMsg "timeout" give "timeout[fail]" followed by
                        // skMessage.
                        if (QueryDZFPResponse.result == "success")
                        {
                            Message = QueryDZFPResponse.list[0].c_resultmsg + "[" + QueryDZFPResponse.list[0].c_status + "]" + skMessage;
                        }
                        else
                        {
                            Message = QueryDZFPResponse.errorMsg + "[" + QueryDZFPResponse.result + "]" + skMessage;
                        }
                      
                    }
                }
                else if (ToOpenInvoice == (int)EnumElectronicInvoice.GZSYKJ)//根据系统配置确认调用何种服务器开票
                {
            
                    // Calls this instance's own PostDZFPBillInfoCxfServerKp instead of BT or a
                    // provider object, passing SessionID and the Invoicing status. It returns the
                    // same QueryElectricKpResult type as the NewseeTech branch, so the checks,
                    // mapping and DBID routing below mirror that branch.
                    QueryElectricKpResult Result = PostDZFPBillInfoCxfServerKp(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID, SessionID, DBID, (int)EnumInvoiceStatus.Invoicing);
                    // Same rule as the NewseeTech branch: the literal "success" plus a non-empty
                    // number in list[0]. An empty list throws and ends in the catch.
                    if ((Result.result == "success") && PublicFuction.CNullToStr(Result.list[0].c_fphm) != "")
                    {
                        ReturnCode BackInfo = new ReturnCode();

                        TParaList.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Result.list[0].c_fphm));
                        TParaList.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Result.list[0].c_fpdm));
                        TParaList.addParameter("@BillType", SqlDbType.VarChar, 10, GetDZBillType(DBID));
                        TParaList.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerName));
                        TParaList.addParameter("@ChargePaymentIDs", SqlDbType.VarChar, 0, ChargePaymentID);
                        TParaList.addParameter("@ChargePreIDs", SqlDbType.VarChar, 0, ChargePreID);
                        TParaList.addParameter("@SessionID", SqlDbType.VarChar, 1000, SessionID);
                        TParaList.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Result.list[0].c_jpg_url));
                        TParaList.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Result.list[0].c_url));
                        TParaList.addParameter("@BillRemark", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Remark));
                        TParaList.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerTaxCode));
                        TParaList.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerAddressPhone));
                        TParaList.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerBankAccount));
                        TParaList.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Result.list[0].c_fpqqlsh));
                        TParaList.addParameter("@OrderNo", SqlDbType.VarChar, 1000, FPQQLSH);
                        TParaList.addParameter("@TaxNo", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Result.taxNo));
                        TParaList.addParameter("@Identity", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Result.identity));
                        TParaList.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);
                        // Same routing as above: DBID above 1 uses the decrypted routed
                        // connection, otherwise the default one.
                        if (DBID > 1)//其他公司账户
                        {
                            string TConnString = SubConnStringRouteByDBID(DBID);
                            SqlConnection TConnection = new SqlConnection(PublicFuction.Decrypt(TConnString));
                            BackInfo = DataSource.RunProc(TConnection, "Wygl_APP_Bill_InputSave", TParaList, TTable);
                        }
                        else//关联数据库账户
                        {

                            BackInfo = DataSource.RunProc("Wygl_APP_Bill_InputSave", TParaList, TTable);
                        }
                    }
                    else
                    {
                        // Same two-way message as the NewseeTech branch: the entry's message and
                        // status when the call succeeded without a number, otherwise errorMsg and
                        // result.
                        if (Result.result == "success")
                        {
                            Message = Result.list[0].c_resultmsg + "[" + Result.list[0].c_status + "]" + skMessage;
                        }
                        else
                        {
                            Message = Result.errorMsg + "[" + Result.result + "]" + skMessage;
                        }
                    }

                }
                else if (ToOpenInvoice == (int)EnumElectronicInvoice.BiQuanYou)//根据系统配置确认调用何种服务器开票
                {
                    // Only the exact code "0000" counts as success. Unlike the WH and SzAisino
                    // branches, a returned invoice number alone is not enough.
                    ReturnElectronice Result = BT.PostDZFPBillInfA9(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID, SessionID, DBID);
                    if (Result.returnCode == "0000")
                    {
                        ReturnCode BackInfo = new ReturnCode();
                        TParaList.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Result.FP_HM));
                        TParaList.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Result.FP_DM));
                        // The overload without DBID is used, here and in every later branch that
                        // does not read the type from the response.
                        TParaList.addParameter("@BillType", SqlDbType.VarChar, 10, GetDZBillType());
                        TParaList.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerName));
                        TParaList.addParameter("@ChargePaymentIDs", SqlDbType.VarChar, 0, ChargePaymentID);
                        TParaList.addParameter("@ChargePreIDs", SqlDbType.VarChar, 0, ChargePreID);
                        TParaList.addParameter("@SessionID", SqlDbType.VarChar, 1000, SessionID);
                        // This provider gives a single link, PDF_URL, which fills both the picture
                        // and the PDF URL parameters.
                        TParaList.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Result.PDF_URL));
                        TParaList.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Result.PDF_URL));
                        TParaList.addParameter("@BillRemark", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Remark));
                        TParaList.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerTaxCode));
                        TParaList.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerAddressPhone));
                        TParaList.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerBankAccount));
                        // @Fpqqlsh and @OrderNo are both the caller's FPQQLSH here, because the
                        // response supplies no separate serial.
                        TParaList.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, FPQQLSH);
                        TParaList.addParameter("@OrderNo", SqlDbType.VarChar, 1000, FPQQLSH);
                        TParaList.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);

                        // The write always uses the default connection; this branch has no DBID
                        // routing, even though the provider call receives DBID.
                        BackInfo = DataSource.RunProc("Wygl_APP_Bill_InputSave", TParaList, TTable);
                    }
                    else
                    {
                        // Message has the form returnMsg[returnCode]skMessage, for example "error
                        // text[1001]" followed by skMessage.
                        Message = Result.returnMsg + "[" + Result.returnCode + "]" + skMessage;
                    }
                }
                else if (ToOpenInvoice == (int)EnumElectronicInvoice.WHExternalInvoice)//根据系统配置确认调用何万弘电子发票开票
                {
                    // Posts through BT with the same six arguments as the BiQuanYou branch but
                    // reads the upper-case fields of WHHZMResponse.
                    WHHZMResponse Result = BT.WHPostDZFPBillInfA9(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID, SessionID, DBID);

                    // Either condition is enough. Code "0000" with an empty FP_HM still saves,
                    // with an empty @BillNum, and any other code with a non-empty FP_HM also
                    // saves. Example: RETURNCODE "2001" and FP_HM "00001234" take this branch.
                    if ((Result.RETURNCODE == "0000" || PublicFuction.CNullToStr(Result.FP_HM) != ""))
                    {
                        ReturnCode BackInfo = new ReturnCode();
                        TParaList.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Result.FP_HM));
                        TParaList.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Result.FP_DM));
                        TParaList.addParameter("@BillType", SqlDbType.VarChar, 10, GetDZBillType());
                        TParaList.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerName));
                        TParaList.addParameter("@ChargePaymentIDs", SqlDbType.VarChar, 0, ChargePaymentID);
                        TParaList.addParameter("@ChargePreIDs", SqlDbType.VarChar, 0, ChargePreID);
                        TParaList.addParameter("@SessionID", SqlDbType.VarChar, 1000, SessionID);
                        // PDF_URL fills both URL parameters, as in the BiQuanYou branch.
                        TParaList.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Result.PDF_URL));
                        TParaList.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Result.PDF_URL));
                        TParaList.addParameter("@BillRemark", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Remark));
                        TParaList.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerTaxCode));
                        TParaList.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerAddressPhone));
                        TParaList.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerBankAccount));
                        TParaList.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, FPQQLSH);
                        TParaList.addParameter("@OrderNo", SqlDbType.VarChar, 1000, FPQQLSH);
                        TParaList.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);

                        // Default connection only; DBID has no effect on where this row is
                        // written.
                        BackInfo = DataSource.RunProc("Wygl_APP_Bill_InputSave", TParaList, TTable);
                    }
                    else
                    {
                        // Reached only when the code is not "0000" and the number is empty, so the
                        // message carries the provider's own explanation.
                        Message = Result.RETURNMESSAGE + "[" + Result.RETURNCODE + "]" + skMessage;
                    }
                }
                else if (ToOpenInvoice == (int)EnumElectronicInvoice.TianCheng)
                {
                    PublicTools Tools = new PublicTools();
                    // TianCheng receives neither the order number nor DBID, only the title, the
                    // two ID strings and SessionID.
                    TCISDZFPResponse Result = BT.PostDZFPBillInfoTCIS(CustomerName, ChargePaymentID, ChargePreID, SessionID);

                    // Success is the string "3". Any other code, including "0", goes to the else
                    // branch.
                    if (Result.code == "3")
                    {
                        // `@object` is C#'s escaped identifier for a response member named object.
                        // That member holds the invoice number, the code and the value stored as
                        // @Fpqqlsh.
                        TParaList.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Result.@object.fphm));
                        TParaList.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Result.@object.fpdm));
                        TParaList.addParameter("@BillType", SqlDbType.VarChar, 10, GetDZBillType());
                        TParaList.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerName));
                        TParaList.addParameter("@ChargePaymentIDs", SqlDbType.VarChar, 0, ChargePaymentID);
                        TParaList.addParameter("@ChargePreIDs", SqlDbType.VarChar, 0, ChargePreID);
                        TParaList.addParameter("@SessionID", SqlDbType.VarChar, 1000, SessionID);
                        // The two URL parameters use size 0 here instead of 1000, and both take
                        // Result.url.
                        TParaList.addParameter("@BillJPGUrl", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(Result.url));
                        TParaList.addParameter("@BillPDFUrl", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(Result.url));
                        TParaList.addParameter("@BillRemark", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Remark));
                        TParaList.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerTaxCode));
                        TParaList.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerAddressPhone));
                        TParaList.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerBankAccount));
                        // @Fpqqlsh takes fpjym from the response. This branch adds no @OrderNo,
                        // @TaxNo or @Identity, so the procedure receives fewer parameters than
                        // from the other branches.
                        TParaList.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Result.@object.fpjym));
                        TParaList.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);

                        // Runs on the default connection, like every branch after the first two.
                        ReturnCode BackInfo = DataSource.RunProc("Wygl_APP_Bill_InputSave", TParaList, TTable);
                    }
                    else
                    {
                        // Message has the form message[code]skMessage, for example a code "1"
                        // result ends in "[1]".
                        Message = Result.message + "[" + Result.code + "]" + skMessage;
                    }
                }
                else if (ToOpenInvoice == (int)EnumElectronicInvoice.DianShiDYJH)//根据系统配置确认调用电实iTax电子发票开票
                {
                    // PostDZFPBillInfo is called without DBID, and the response's integer
                    // ReturnCode is 0 on success.
                    ReturnCode BackInfo = new ReturnCode();
                    DZFPResponse Result = BT.PostDZFPBillInfo(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID, SessionID);

                    if (Result.ReturnCode == 0)
                    {

                        TParaList.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Result.BillNum));
                        TParaList.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Result.BillCode));
                        // BillType comes from the response rather than from GetDZBillType. The
                        // DianShiDLLJH, FuJianBWKJ and GuoXin branches do the same.
                        TParaList.addParameter("@BillType", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(Result.BillType));
                        TParaList.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerName));
                        TParaList.addParameter("@ChargePaymentIDs", SqlDbType.VarChar, 0, ChargePaymentID);
                        TParaList.addParameter("@ChargePreIDs", SqlDbType.VarChar, 0, ChargePreID);
                        TParaList.addParameter("@SessionID", SqlDbType.VarChar, 1000, SessionID);
                        TParaList.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Result.BillJPGUrl));
                        TParaList.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Result.BillPDFUrl));
                        TParaList.addParameter("@BillRemark", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Remark));
                        TParaList.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerTaxCode));
                        TParaList.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerAddressPhone));
                        TParaList.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerBankAccount));
                        TParaList.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, FPQQLSH);
                        TParaList.addParameter("@OrderNo", SqlDbType.VarChar, 1000, FPQQLSH);
                        TParaList.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);
                        BackInfo = DataSource.RunProc("Wygl_APP_Bill_InputSave", TParaList, TTable);
                    }
                    else
                    {
                        // ReturnCode is an int, so the bracket holds its decimal text, for example
                        // -1 gives "[-1]".
                        Message = Result.ReturnMsg + "[" + Result.ReturnCode + "]" + skMessage;

                    }
                }
                else if (ToOpenInvoice == (int)EnumElectronicInvoice.SzAisinoDzfp)
                {
                    // The last argument is an empty string. DBID reaches the provider, but the
                    // save below still uses the default connection.
                    SzAisinoDzfpResult Result = BT.PostSzAisinoDzfp(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID, SessionID, DBID,"");

                    // Same either-or rule as the WH branch. Code "0000", or any code with a
                    // non-empty FPHM, leads to a save.
                    if ((Result.RETURNCODE == "0000" || PublicFuction.CNullToStr(Result.FPHM) != ""))
                    {
                        ReturnCode BackInfo = new ReturnCode();
                        TParaList.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Result.FPHM));
                        TParaList.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Result.FPDM));
                        TParaList.addParameter("@BillType", SqlDbType.VarChar, 10, GetDZBillType());
                        TParaList.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerName));
                        TParaList.addParameter("@ChargePaymentIDs", SqlDbType.VarChar, 0, ChargePaymentID);
                        TParaList.addParameter("@ChargePreIDs", SqlDbType.VarChar, 0, ChargePreID);
                        TParaList.addParameter("@SessionID", SqlDbType.VarChar, 1000, SessionID);
                        // PDFURL fills both URL parameters.
                        TParaList.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Result.PDFURL));
                        TParaList.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Result.PDFURL));
                        TParaList.addParameter("@BillRemark", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Remark));
                        TParaList.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerTaxCode));
                        TParaList.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerAddressPhone));
                        TParaList.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerBankAccount));
                        TParaList.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, FPQQLSH);
                        TParaList.addParameter("@OrderNo", SqlDbType.VarChar, 1000, FPQQLSH);
                        TParaList.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);

                        BackInfo = DataSource.RunProc("Wygl_APP_Bill_InputSave", TParaList, TTable);
                    }
                    else
                    {
                        // Reached only with a code other than "0000" and an empty FPHM.
                        Message = Result.RETURNMSG + "[" + Result.RETURNCODE + "]" + skMessage;
                    }
                }
                else if (ToOpenInvoice == (int)EnumElectronicInvoice.DianShiDLLJH)//根据系统配置确认调用电实iTax电子发票开票,使用dll函数方式接入客户接口
                {
                    ReturnCode BackInfo = new ReturnCode();
                    // Same response type, checks and mapping as the DianShiDYJH branch. Only the
                    // posting method differs: PostDZFPBillInfo51 also receives DBID.
                    DZFPResponse Result = BT.PostDZFPBillInfo51(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID, SessionID, DBID);


                    if (Result.ReturnCode == 0)
                    {

                        TParaList.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Result.BillNum));
                        TParaList.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Result.BillCode));
                        TParaList.addParameter("@BillType", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(Result.BillType));
                        TParaList.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerName));
                        TParaList.addParameter("@ChargePaymentIDs", SqlDbType.VarChar, 0, ChargePaymentID);
                        TParaList.addParameter("@ChargePreIDs", SqlDbType.VarChar, 0, ChargePreID);
                        TParaList.addParameter("@SessionID", SqlDbType.VarChar, 1000, SessionID);
                        TParaList.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Result.BillJPGUrl));
                        TParaList.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Result.BillPDFUrl));
                        TParaList.addParameter("@BillRemark", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Remark));
                        TParaList.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerTaxCode));
                        TParaList.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerAddressPhone));
                        TParaList.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerBankAccount));
                        TParaList.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, FPQQLSH);
                        TParaList.addParameter("@OrderNo", SqlDbType.VarChar, 1000, FPQQLSH);
                        TParaList.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);
                        BackInfo = DataSource.RunProc("Wygl_APP_Bill_InputSave", TParaList, TTable);
                    }
                    else
                    {
                        // Same int-code message format as the DianShiDYJH branch.
                        Message = Result.ReturnMsg + "[" + Result.ReturnCode + "]" + skMessage;

                    }
                }
                else if (ToOpenInvoice == (int)EnumElectronicInvoice.FuJianBWKJ)//根据福建百望发票
                {
                    ReturnCode BackInfo = new ReturnCode();
                    // InvoiceFJBW returns the Newsee.ElecInvoice DZFPResponse shape, so the
                    // success test and mapping below match the DianShi branches.
                    InvoiceFJBW IFJBW = new InvoiceFJBW(CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark, kPRUserName, fHRUserName, sKRUserName, MobilePhone);
                    Newsee.ElecInvoice.DZFPResponse RES = IFJBW.PostDZFPBillInfoFJ(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID,SessionID, DBID);

                    if (RES.ReturnCode == 0)
                    {

                        TParaList.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(RES.BillNum));
                        TParaList.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(RES.BillCode));
                        TParaList.addParameter("@BillType", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(RES.BillType));
                        TParaList.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerName));
                        TParaList.addParameter("@ChargePaymentIDs", SqlDbType.VarChar, 0, ChargePaymentID);
                        TParaList.addParameter("@ChargePreIDs", SqlDbType.VarChar, 0, ChargePreID);
                        TParaList.addParameter("@SessionID", SqlDbType.VarChar, 1000, SessionID);
                        TParaList.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(RES.BillJPGUrl));
                        TParaList.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(RES.BillPDFUrl));
                        TParaList.addParameter("@BillRemark", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Remark));
                        TParaList.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerTaxCode));
                        TParaList.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerAddressPhone));
                        TParaList.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerBankAccount));
                        TParaList.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, FPQQLSH);
                        TParaList.addParameter("@OrderNo", SqlDbType.VarChar, 1000, FPQQLSH);
                        TParaList.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);
                        BackInfo = DataSource.RunProc("Wygl_APP_Bill_InputSave", TParaList, TTable);
                    }
                    else
                    {
                        // Message is ReturnMsg with the integer ReturnCode in brackets, then
                        // skMessage.
                        Message = RES.ReturnMsg + "[" + RES.ReturnCode + "]" + skMessage;

                    }
                }
                else if (ToOpenInvoice == (int)EnumElectronicInvoice.HeYou)
                {
                    ReturnCode BackInfo = new ReturnCode();
                    // HeYou reports success with the upper-case string "SUCCESS". The comparison
                    // below is case-sensitive, so "success" counts as a failure here.
                    InvoiceHY tIFJBW = new InvoiceHY(CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark, kPRUserName, fHRUserName, sKRUserName, MobilePhone);
                    BussResult RES = tIFJBW.PostDZFPBillInfoHY(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID,SessionID,DBID);

                    if (RES.result == "SUCCESS")
                    {

                        // Number and code come from fp_hm and fp_dm, and url fills both link
                        // parameters.
                        TParaList.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(RES.fp_hm));
                        TParaList.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(RES.fp_dm));
                        TParaList.addParameter("@BillType", SqlDbType.VarChar, 10, GetDZBillType());
                        TParaList.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerName));
                        TParaList.addParameter("@ChargePaymentIDs", SqlDbType.VarChar, 0, ChargePaymentID);
                        TParaList.addParameter("@ChargePreIDs", SqlDbType.VarChar, 0, ChargePreID);
                        TParaList.addParameter("@SessionID", SqlDbType.VarChar, 1000, SessionID);
                        TParaList.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(RES.url));
                        TParaList.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(RES.url));
                        TParaList.addParameter("@BillRemark", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Remark));
                        TParaList.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerTaxCode));
                        TParaList.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerAddressPhone));
                        TParaList.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerBankAccount));
                        TParaList.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, FPQQLSH);
                        TParaList.addParameter("@OrderNo", SqlDbType.VarChar, 1000, FPQQLSH);
                        TParaList.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);
                        BackInfo = DataSource.RunProc("Wygl_APP_Bill_InputSave", TParaList, TTable);
                    }
                    else
                    {
                        // Message is msg followed by the result string in brackets, so a failed
                        // call reads like "reason[FAIL]" plus skMessage.
                        Message = RES.msg + "[" + RES.result + "]" + skMessage;

                    }
                }
                else if (ToOpenInvoice == (int)EnumElectronicInvoice.BaiWang)//根据系统配置确认调用百望
                {
                    ReturnCode BackInfo = new ReturnCode();
                    InvoiceBaiWang IBW = new InvoiceBaiWang(CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark, kPRUserName, fHRUserName, sKRUserName, MobilePhone);
                    // The two trailing arguments are fixed at 0 and an empty string, so the
                    // caller's DBID is not passed. The write below also uses the default
                    // connection.
                    com.baiwang.bop.response.entity.InvoiceOpenResponse RES = IBW.PostDZFPBillInfoBw(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID, SessionID,0,"");


                    // Success is judged only by a non-empty invoice number. When it is empty,
                    // nothing is saved and Message carries the response's message.
                    if (PublicFuction.CNullToStr(RES.invoiceNo) != "")
                    {
                        TParaList.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(RES.invoiceNo));
                        TParaList.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(RES.invoiceCode));
                        TParaList.addParameter("@BillType", SqlDbType.VarChar, 10, GetDZBillType());
                        TParaList.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerName));
                        TParaList.addParameter("@ChargePaymentIDs", SqlDbType.VarChar, 0, ChargePaymentID);
                        TParaList.addParameter("@ChargePreIDs", SqlDbType.VarChar, 0, ChargePreID);
                        TParaList.addParameter("@SessionID", SqlDbType.VarChar, 1000, SessionID);
                        // The response's message field fills both URL parameters for this
                        // provider.
                        TParaList.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(RES.message));
                        TParaList.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(RES.message));
                        TParaList.addParameter("@BillRemark", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Remark));
                        TParaList.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerTaxCode));
                        TParaList.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerAddressPhone));
                        TParaList.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerBankAccount));
                        TParaList.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, FPQQLSH);
                        TParaList.addParameter("@OrderNo", SqlDbType.VarChar, 1000, FPQQLSH);
                        TParaList.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);

                        BackInfo = DataSource.RunProc("Wygl_APP_Bill_InputSave", TParaList, TTable);
                    }
                    else
                    {
                        // message goes through CNullToStr, while code is concatenated directly.
                        // String concatenation renders a null code as nothing, giving for example
                        // "text[]".
                        Message = PublicFuction.CNullToStr(RES.message) + "[" + RES.code + "]" + skMessage;
                    }
                }
                else if (ToOpenInvoice == (int)EnumElectronicInvoice.LeShui)//乐税电子发票
                {
                    ReturnCode BackInfo = new ReturnCode();
                    InvoiceLeShui IBW = new InvoiceLeShui(CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark, kPRUserName, fHRUserName, sKRUserName, MobilePhone);
                    // The only branch that forwards Email and UID to the provider. An empty string
                    // sits between SessionID and DBID, and the Invoicing status comes last.
                    InvoicePdfResult RES = IBW.PostDZFPBillInfoSL(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID, SessionID, "", DBID, Email, UID,((int)EnumInvoiceStatus.Invoicing));


                    // objects is checked for null first. Because && short-circuits, invNo is never
                    // read on a null objects, and that case falls to the else branch.
                    if (RES.objects != null && PublicFuction.CNullToStr(RES.objects.invNo) != "")
                    {
                        TParaList.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(RES.objects.invNo));
                        TParaList.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(RES.objects.invCode));
                        TParaList.addParameter("@BillType", SqlDbType.VarChar, 10, GetDZBillType());
                        TParaList.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerName));
                        TParaList.addParameter("@ChargePaymentIDs", SqlDbType.VarChar, 0, ChargePaymentID);
                        TParaList.addParameter("@ChargePreIDs", SqlDbType.VarChar, 0, ChargePreID);
                        TParaList.addParameter("@SessionID", SqlDbType.VarChar, 1000, SessionID);
                        TParaList.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(RES.objects.pdfUrl));
                        TParaList.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(RES.objects.pdfUrl));
                        TParaList.addParameter("@BillRemark", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Remark));
                        TParaList.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerTaxCode));
                        TParaList.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerAddressPhone));
                        TParaList.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerBankAccount));
                        // @Fpqqlsh takes billGuid from the response, while @OrderNo keeps the
                        // caller's FPQQLSH.
                        TParaList.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(RES.objects.billGuid));
                        TParaList.addParameter("@OrderNo", SqlDbType.VarChar, 1000, FPQQLSH);
                        TParaList.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);
                        // @Uid is added only in this branch, so only LeShui saves pass the
                        // caller's UID to the procedure.
                        TParaList.addParameter("@Uid", SqlDbType.VarChar, 1000, UID);

                        BackInfo = DataSource.RunProc("Wygl_APP_Bill_InputSave", TParaList, TTable);
                    }
                    else
                    {
                        // Also reached when objects is null, in which case msg and code are the
                        // only details returned.
                        Message = RES.msg + "[" + RES.code + "]" + skMessage;
                    }
                }
                else if (ToOpenInvoice == (int)EnumElectronicInvoice.GuoXin)//国信电子发票
                {

                    ReturnCode BackInfo = new ReturnCode();
                    InvoiceGuoxin IBW = new InvoiceGuoxin(CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark, kPRUserName, fHRUserName, sKRUserName, MobilePhone);
                    // InvoiceGuoxin's PostDZFPBillInfo takes no DBID. GxDZFPResponse uses an
                    // integer ReturnCode where 0 means success.
                    GxDZFPResponse Result = IBW.PostDZFPBillInfo(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID,SessionID);

                    if (Result.ReturnCode == 0)
                    {

                        TParaList.addParameter("@BillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Result.BillNum));
                        TParaList.addParameter("@BillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Result.BillCode));
                        // BillType is read from the response, as in the DianShi and FuJianBWKJ
                        // branches.
                        TParaList.addParameter("@BillType", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(Result.BillType));
                        TParaList.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerName));
                        TParaList.addParameter("@ChargePaymentIDs", SqlDbType.VarChar, 0, ChargePaymentID);
                        TParaList.addParameter("@ChargePreIDs", SqlDbType.VarChar, 0, ChargePreID);
                        TParaList.addParameter("@SessionID", SqlDbType.VarChar, 1000, SessionID);
                        TParaList.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Result.BillJPGUrl));
                        TParaList.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Result.BillPDFUrl));
                        TParaList.addParameter("@BillRemark", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(Remark));
                        TParaList.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerTaxCode));
                        TParaList.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerAddressPhone));
                        TParaList.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerBankAccount));
                        TParaList.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, FPQQLSH);
                        TParaList.addParameter("@OrderNo", SqlDbType.VarChar, 1000, FPQQLSH);
                        TParaList.addParameter("@UserID", SqlDbType.BigInt, 8, SystemUsers.UserID);
                        // Default connection; the row lands in the default database whatever DBID
                        // was.
                        BackInfo = DataSource.RunProc("Wygl_APP_Bill_InputSave", TParaList, TTable);
                    }
                    else
                    {
                        // Same int-code message format as the other ReturnCode branches.
                        Message = Result.ReturnMsg + "[" + Result.ReturnCode + "]" + skMessage;

                    }
                }
            }
            catch (Exception ex)
            {
                // Wraps any failure in a new base Exception that carries only the message text.
                // Callers cannot catch by the original type, and the original exception is not
                // attached as InnerException.
                throw new Exception(ex.Message);
            }
            // After a save, the table holds what Wygl_APP_Bill_InputSave returned and Message is
            // empty. After a provider failure the table has no columns and Message gives the
            // reason, so callers tell the two apart by Message.
            return TTable;
        }
    }
}
