/*
 * Issues an electronic invoice for a charge payment or prepayment by calling one of several
 * invoicing services, then writes the returned invoice number and code to the database through
 * stored procedures. The service is picked by an integer selector. It is read from a system
 * parameter and overridden by the house tax setting's DzfpType when that parses as an integer.
 * Each branch follows the same order. When IsdztaxType is above zero, a first request built from
 * the source bill number and code runs under a fresh serial. Its invoice number and code become
 * the opposing bill. The main request then runs under FPQQLSH, and on success one shared parameter
 * list goes to Charge_Bill_ChargeBillDetail or Charge_Bill_ChargeDzBillDetail. Any service or
 * procedure failure is raised as an Exception, and nothing is returned.
 */
using System;
using System.Web;
using System.Data;
using System.Data.SqlClient;
using System.Web.Services;
using System.Security.Cryptography;
using BelleRia;
using BelleRia.Base;

namespace WyglClass.Charge
{
    /// <summary>
    /// 开票功能
    /// </summary>
    public partial class BillTax
    {
        public void ChargeDzBill(string FPQQLSH, string CustomerName, string CustomerTaxCode, string CustomerAddressPhone, string CustomerBankAccount, string Remark,
           string ChargePaymentID, string ChargePreID, string kPRUserName, string fHRUserName, string sKRUserName,
            string SourBillType, string SourBillNum, string SourBillCode, string SourList, string DestBillType, string DestList,
            string BillProcessState, string OpposeBillType, string OpposeBillNum, string OpposeBillCode, string IsSourToDest,
            string IsDestToSour, long PrecinctID, int dztaxType, string UnitValue, int IsdztaxType, string Email, int dbid = 0)
        {
            // The selector starts as the integer form of this system parameter. A value that
            // CNullToInt cannot convert gives whatever that helper returns; the house tax setting
            // below can still replace it.
            BelleRia.Ado.SystemParamValue paramValue = new BelleRia.Ado.SystemParamValue();//系统参数
            int NSMChargePrint = BelleRia.Base.PublicFuction.CNullToInt(paramValue.getParamValue("3035200605", "8"));//省市県票据打印接口
            ReturnCode returnCode = new ReturnCode();
            DataTable dt = new DataTable();
            // This list collects the parameters for Charge_Bill_ChargeDzBillDetail and
            // Charge_Bill_ChargeBillDetail. Branches add the destination and opposing invoice
            // fields to it later. The selector-11 and failure paths instead discard it and build a
            // smaller one.
            BelleRia.Base.ParameterList list = new BelleRia.Base.ParameterList();
            list.addParameter("@SourBillType", SqlDbType.VarChar, 20, SourBillType);
            list.addParameter("@SourBillNum", SqlDbType.VarChar, 20, SourBillNum);
            list.addParameter("@SourBillCode", SqlDbType.VarChar, 50, SourBillCode);
            list.addParameter("@SourList", SqlDbType.VarChar, 0, SourList);
            list.addParameter("@DestBillType", SqlDbType.VarChar, 20, DestBillType);
            // A size of -1 on a VarChar parameter is the SqlClient convention for varchar(max), so
            // DestList is not cut to a fixed length.
            list.addParameter("@DestList", SqlDbType.VarChar, -1, DestList);
            list.addParameter("@BillProcessState", SqlDbType.Int, 0, BillProcessState);
            list.addParameter("@OpposeBillType", SqlDbType.VarChar, 20, OpposeBillType);
            // With IsdztaxType equal to 0 the caller's opposing bill number and code are stored as
            // given. Above 0 they are left out here and added later from the first service call's
            // result. A negative value adds them at neither point.
            if (IsdztaxType == 0)
            {
                list.addParameter("@OpposeBillNum", SqlDbType.VarChar, 20, OpposeBillNum);
                list.addParameter("@OpposeBillCode", SqlDbType.VarChar, 100, OpposeBillCode);
            }
            list.addParameter("@IsSourToDest", SqlDbType.VarChar, 1, IsSourToDest);
            list.addParameter("@IsDestToSour", SqlDbType.VarChar, 1, IsDestToSour);
            // CNullToStr turns a null customer field into a string before it is bound, so a
            // missing title or tax code does not reach the procedure as null.
            list.addParameter("@BillTitle", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerName));
            list.addParameter("@CustomerTaxCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerTaxCode));
            list.addParameter("@CustomerAddressPhone", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerAddressPhone));
            list.addParameter("@CustomerBankAccount", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(CustomerBankAccount));
            // The same request serial is bound under two parameter names, so the stored procedure
            // can match the record by either.
            list.addParameter("@Fpqqlsh", SqlDbType.VarChar, 1000, FPQQLSH);
            list.addParameter("@OrderNo", SqlDbType.VarChar, 1000, FPQQLSH);
            list.addParameter("@PrecinctID", SqlDbType.VarChar, 1000, PrecinctID);
            list.addParameter("@UserID", SqlDbType.Int, 0, BelleRia.Ado.SystemUsers.UserID);

            // A separate serial for the opposing issuance keeps its request distinct from the main
            // one that uses FPQQLSH.
            string serialNo = GuidTo16String();
            // This instance carries the customer, remark, user and email details. Selectors 1
            // through 7, apart from 11 and 13, use it for the main issuance.
            BillTax bill = new BillTax(CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark, kPRUserName,
            fHRUserName, sKRUserName, Email);

            HouseTaxInfo hti = new HouseTaxInfo();
            // A blank or null ChargePaymentID means the invoice is for a prepayment, so the tax
            // setting is looked up by ChargePreID instead.
            if (PublicFuction.CNullToStr(ChargePaymentID) == "")
            {
                hti = GetHouseTaxSetting2(ChargePreID, 0);
            }
            else
            {
                hti = GetHouseTaxSetting(ChargePaymentID, 0);
            }
            // A non-empty, integer DzfpType on the house setting replaces the system parameter.
            // For example, if the parameter gives 6 and DzfpType is "11", the selector becomes 11.
            // A DzfpType of "x" or "" leaves it at 6.
            string dzfpTypeStr = hti.DzfpType;
            if (!string.IsNullOrEmpty(dzfpTypeStr))
            {
                var dzfpTypeInt = 0;
                if (int.TryParse(dzfpTypeStr, out dzfpTypeInt))
                {
                    NSMChargePrint = dzfpTypeInt;
                }
            }

            // Selector 11 is handled apart from the others. Its success checks use a result code
            // or an objects payload instead of the list-based results of the later branches.
            if (NSMChargePrint == 11)
            {

                Newsee.ElecInvoice.InvoiceLeShui kpem = new Newsee.ElecInvoice.InvoiceLeShui(CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark, kPRUserName,
                fHRUserName, sKRUserName, Email);
                // The two flows differ. Above 1, the opposing invoice number is written back and
                // the bill detail procedure runs on the default connection. At 1 or below, only
                // the service's "200" code is checked and a rebuilt list is written, with optional
                // database routing by dbid.
                if (dztaxType > 1)
                {
                    if (IsdztaxType > 0)
                    {
                        var kpemSHZ = new Newsee.ElecInvoice.InvoiceLeShui(SourBillNum, SourBillCode, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount);
                        // The opposing request uses serialNo and passes 0 as the database id, so
                        // this flow never routes by dbid.
                        var result = kpemSHZ.PostDZFPBillInfoSL(serialNo, CustomerName, ChargePaymentID, ChargePreID, "", "", 0);
                        // Success means a non-null objects payload with a non-empty invNo.
                        // Anything else throws with the service message and code, before the main
                        // invoice is requested.
                        if (result.objects != null && PublicFuction.CNullToStr(result.objects.invNo) != "")
                        {
                            list.addParameter("@OpposeBillNum", SqlDbType.VarChar, 20, PublicFuction.CNullToStr(result.objects.invNo));
                            list.addParameter("@OpposeBillCode", SqlDbType.VarChar, 20, PublicFuction.CNullToStr(result.objects.invCode));
                        }
                        else { throw new Exception(result.msg + "[" + result.code + "]"); }
                    }
                    // The main invoice is requested under the caller's FPQQLSH. In this flow
                    // dztaxType is passed as the last argument.
                    Newsee.ElecInvoice.InvoicePdfResult results = kpem.PostDZFPBillInfoSL(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID, "", "", 0,"","", dztaxType);
                    if (results.objects != null && PublicFuction.CNullToStr(results.objects.invNo) != "")
                    {
                        list.addParameter("@DestBillNum", SqlDbType.VarChar, 20, PublicFuction.CNullToStr(results.objects.invNo));
                        list.addParameter("@DestBillCode", SqlDbType.VarChar, 50, PublicFuction.CNullToStr(results.objects.invCode));
                        // Only this flow binds @ChargePaymentID for Charge_Bill_ChargeBillDetail;
                        // the other branches call that procedure without it.
                        list.addParameter("@ChargePaymentID", SqlDbType.VarChar, -1, ChargePaymentID);
                        returnCode = DataSource.RunProc("Charge_Bill_ChargeBillDetail", list, dt);
                        // A negative return code from RunProc is treated as a database failure and
                        // its Summary becomes the exception message.
                        if (returnCode.Code < 0)
                        {
                            throw new Exception(returnCode.Summary);
                        };
                        // The procedure can also report a business error as text in the first cell
                        // of its result. Any non-empty value there is thrown, even though the call
                        // itself returned a non-negative code.
                        if (dt.Rows.Count > 0 && dt.Rows[0][0].ToString().Length > 0)
                        {
                            throw new Exception(dt.Rows[0][0].ToString());
                        };
                    }
                    else { throw new Exception(results.msg + "[" + results.code + "]"); }
                }
                else
                {
                    if (IsdztaxType > 0)
                    {
                        var kpemSHZ = new Newsee.ElecInvoice.InvoiceLeShui(SourBillNum, SourBillCode, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount);
                        // Here the opposing request passes dbid, and its result is only checked
                        // for code "200". The invoice number it returns is not added to the
                        // parameter list.
                        var result = kpemSHZ.PostDZFPBillInfoSL(serialNo, CustomerName, ChargePaymentID, ChargePreID, "", "", dbid);
                        if (result.code != "200")
                        {
                            throw new Exception(result.msg + "[" + result.code + "]");
                        }
                    }
                    // UnitValue and dbid are forwarded to the main issuance only in this flow; the
                    // other branches pass an empty string and 0 in these positions, where they
                    // take them at all.
                    Newsee.ElecInvoice.InvoicePdfResult kpemresults = kpem.PostDZFPBillInfoSL(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID, "", UnitValue, dbid);
                    if (kpemresults.code == "200")
                    {
                        // When an opposing invoice was issued, its serial is linked to the main
                        // request's FPQQLSH so the two can be related later.
                        if (IsdztaxType > 0)
                        {
                            SaveRefOrderNo(serialNo, FPQQLSH);
                        }

                        // The earlier list is replaced, so the customer fields, @Fpqqlsh and
                        // @PrecinctID bound above are not sent to Charge_Bill_ChargeDzBillDetail
                        // on this path.
                        list = new BelleRia.Base.ParameterList();
                        list.addParameter("@SourBillType", SqlDbType.VarChar, 20, SourBillType);
                        list.addParameter("@SourBillNum", SqlDbType.VarChar, 20, SourBillNum);
                        list.addParameter("@SourBillCode", SqlDbType.VarChar, 50, SourBillCode);
                        list.addParameter("@FPQQLSH", SqlDbType.VarChar, 100, FPQQLSH);
                        list.addParameter("@DestBillType", SqlDbType.VarChar, 20, DestBillType);
                        list.addParameter("@DestList", SqlDbType.VarChar, -1, DestList);
                        // BillProcessState is fixed at 3 here whatever the caller passed. The
                        // caller's opposing number and code are used, not values from a service
                        // result.
                        list.addParameter("@BillProcessState", SqlDbType.Int, 0, 3);
                        list.addParameter("@OpposeBillType", SqlDbType.VarChar, 20, OpposeBillType);
                        list.addParameter("@OpposeBillNum", SqlDbType.VarChar, 20, OpposeBillNum);
                        list.addParameter("@OpposeBillCode", SqlDbType.VarChar, 100, OpposeBillCode);
                        list.addParameter("@UserID", SqlDbType.Int, 0, BelleRia.Ado.SystemUsers.UserID);
                        // A positive dbid sends the write to a database chosen by
                        // SubConnStringRouteByDBID. That string is decrypted before the connection
                        // is built; a dbid of 0 or less uses RunProc's default connection.
                        if (dbid > 0)
                        {
                            var connString = SubConnStringRouteByDBID(dbid);
                            SqlConnection sqlConn = new SqlConnection(BelleRia.Base.PublicFuction.Decrypt(connString));
                            returnCode = DataSource.RunProc(sqlConn, "Charge_Bill_ChargeDzBillDetail", list, dt);
                        }
                        else
                        {
                            returnCode = DataSource.RunProc("Charge_Bill_ChargeDzBillDetail", list, dt);
                        }

                        // Unlike the other branches, this path does not read the procedure's
                        // result table for an error message; only a negative return code fails it.
                        if (returnCode.Code < 0)
                        {
                            throw new Exception(returnCode.Summary);
                        };
                    }
                    else { throw new Exception(kpemresults.msg + "[" + kpemresults.code + "]"); }
                }
            }
            else
            {
                if (NSMChargePrint == 13)
                {
                    #region 区县航信

                    // The service object for selector 13 gets MobilePhone as its last constructor
                    // argument, where most other branches pass Email or an empty string.
                    Newsee.ElecInvoice.InvoiceNuonuo kpem = new Newsee.ElecInvoice.InvoiceNuonuo(CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark, kPRUserName, fHRUserName, sKRUserName, MobilePhone);

                    #region 
                    if (IsdztaxType > 0)
                    {
                        // The opposing request here passes 1 as its last argument, while the main
                        // request below passes dztaxType in that position.
                        Newsee.ElecInvoice.QueryElectricKpResult resultBill = kpem.PostDZFPBillInfoCxfServerKp(serialNo, CustomerName, ChargePaymentID, ChargePreID, "", 0,1);
                        // Success needs both result "success" and a non-empty invoice number in
                        // list[0]. Either check failing leads to an exception, and the message
                        // uses the item's text only when the call itself succeeded.
                        if ((resultBill.result == "success") && (PublicFuction.CNullToStr(resultBill.list[0].c_fphm) != ""))
                        {
                            list.addParameter("@OpposeBillNum", SqlDbType.VarChar, 20, PublicFuction.CNullToStr(resultBill.list[0].c_fphm));
                            list.addParameter("@OpposeBillCode", SqlDbType.VarChar, 20, PublicFuction.CNullToStr(resultBill.list[0].c_fpdm));
                        }
                        else
                        {
                            if (resultBill.result == "success")
                            {
                                throw new Exception("航信错误：" + resultBill.list[0].c_resultmsg + "[" + resultBill.list[0].c_status + "]" + skMessage);
                            }
                            else
                            {
                                throw new Exception("航信错误：" + resultBill.errorMsg + "[" + resultBill.result + "]" + skMessage);
                            }
                        }
                    }

                    // The main invoice request under FPQQLSH. It runs only after any opposing
                    // invoice has been issued and its number bound.
                    Newsee.ElecInvoice.QueryElectricKpResult result = kpem.PostDZFPBillInfoCxfServerKp(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID, "", 0,dztaxType);

                    if ((result.result == "success") && (PublicFuction.CNullToStr(result.list[0].c_fphm) != ""))
                    {
                        list.addParameter("@DestBillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.list[0].c_fphm));
                        list.addParameter("@DestBillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.list[0].c_fpdm));
                        // Both the image URL and the PDF URL from list[0] are stored with the
                        // invoice number and code.
                        list.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.list[0].c_jpg_url));
                        list.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.list[0].c_url));
                        returnCode = DataSource.RunProc("Charge_Bill_ChargeBillDetail", list, dt);
                        if (returnCode.Code < 0)
                        {
                            throw new Exception(returnCode.Summary);
                        };
                        if (dt.Rows.Count > 0 && dt.Rows[0][0].ToString().Length > 0)
                        {
                            throw new Exception(dt.Rows[0][0].ToString());
                        };
                    }
                    else
                    {
                        // A "success" result with no invoice number still records the request. The
                        // list is rebuilt with the caller's values and written through
                        // Charge_Bill_ChargeDzBillDetail, then the item's message and status are
                        // thrown, so the row exists even though the call fails.
                        if (result.result == "success")
                        {
                            // This rebuilt list has no @OpposeBillCode and keeps the caller's
                            // BillProcessState, unlike the selector-11 rebuild that fixes it at 3.
                            list = new BelleRia.Base.ParameterList();
                            list.addParameter("@SourBillType", SqlDbType.VarChar, 20, SourBillType);
                            list.addParameter("@SourBillNum", SqlDbType.VarChar, 20, SourBillNum);
                            list.addParameter("@SourBillCode", SqlDbType.VarChar, 50, SourBillCode);
                            list.addParameter("@FPQQLSH", SqlDbType.VarChar, 100, FPQQLSH);
                            list.addParameter("@DestBillType", SqlDbType.VarChar, 20, DestBillType);
                            list.addParameter("@DestList", SqlDbType.VarChar, -1, DestList);
                            list.addParameter("@BillProcessState", SqlDbType.Int, 0, BillProcessState);
                            list.addParameter("@OpposeBillType", SqlDbType.VarChar, 20, OpposeBillType);
                            list.addParameter("@OpposeBillNum", SqlDbType.VarChar, 20, OpposeBillNum);
                            list.addParameter("@UserID", SqlDbType.Int, 0, BelleRia.Ado.SystemUsers.UserID);
                            returnCode = DataSource.RunProc("Charge_Bill_ChargeDzBillDetail", list, dt);
                            if (returnCode.Code < 0)
                            {
                                throw new Exception(returnCode.Summary);
                            };
                            // The exception is raised only after the write, so a procedure error
                            // reported as a negative code takes precedence over the service
                            // message.
                            throw new Exception("航信错误：" + result.list[0].c_resultmsg + "[" + result.list[0].c_status + "]" + skMessage);
                        }
                        else
                        {
                            // A result other than "success" writes nothing, and the service error
                            // text, result and skMessage are thrown.
                            throw new Exception("航信错误：" + result.errorMsg + "[" + result.result + "]" + skMessage);
                        }
                    }
                    #endregion
                    #endregion
                }
                else if (NSMChargePrint == 3)
                {
                    #region 沈阳航信
                    if (IsdztaxType > 0)
                    {
                        // Selectors 3, 2, 4, 1, 5, 6 and 7 build the opposing request on a second
                        // BillTax created from the source bill number and code. The main request
                        // uses the instance with remark, users and email built before the switch.
                        BillTax bill1 = new BillTax(SourBillNum, SourBillCode, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount);
                        // Same calling convention as selector 13, but through this class's own
                        // PostDZFPBillInfoCxfServerKp, which takes no dztaxType.
                        QueryElectricKpResult dzresult = bill1.PostDZFPBillInfoCxfServerKp(serialNo, CustomerName, ChargePaymentID, ChargePreID, "", 0);

                        if ((dzresult.result == "success") && (PublicFuction.CNullToStr(dzresult.list[0].c_fphm) != ""))
                        {
                            list.addParameter("@OpposeBillNum", SqlDbType.VarChar, 20, PublicFuction.CNullToStr(dzresult.list[0].c_fphm));
                            list.addParameter("@OpposeBillCode", SqlDbType.VarChar, 20, PublicFuction.CNullToStr(dzresult.list[0].c_fpdm));
                        }
                        else
                        {
                            if (dzresult.result == "success")
                            {
                                throw new Exception("航信错误：" + dzresult.list[0].c_resultmsg + "[" + dzresult.list[0].c_status + "]" + skMessage);
                            }
                            else
                            {
                                throw new Exception("航信错误：" + dzresult.errorMsg + "[" + dzresult.result + "]" + skMessage);
                            }
                        }
                    }

                    // The main request is issued on the instance built before the switch, which
                    // carries the remark, the three user names and the email.
                    QueryElectricKpResult result = bill.PostDZFPBillInfoCxfServerKp(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID, "", 0);

                    if ((result.result == "success") && (PublicFuction.CNullToStr(result.list[0].c_fphm) != ""))
                    {
                        list.addParameter("@DestBillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.list[0].c_fphm));
                        list.addParameter("@DestBillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.list[0].c_fpdm));
                        list.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.list[0].c_jpg_url));
                        list.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(result.list[0].c_url));
                        returnCode = DataSource.RunProc("Charge_Bill_ChargeBillDetail", list, dt);
                        if (returnCode.Code < 0)
                        {
                            throw new Exception(returnCode.Summary);
                        };
                        if (dt.Rows.Count > 0 && dt.Rows[0][0].ToString().Length > 0)
                        {
                            throw new Exception(dt.Rows[0][0].ToString());
                        };
                    }
                    else
                    {
                        // As in selector 13, a successful call without an invoice number is still
                        // written through Charge_Bill_ChargeDzBillDetail before the exception is
                        // thrown.
                        if (result.result == "success")
                        {
                            list = new BelleRia.Base.ParameterList();
                            list.addParameter("@SourBillType", SqlDbType.VarChar, 20, SourBillType);
                            list.addParameter("@SourBillNum", SqlDbType.VarChar, 20, SourBillNum);
                            list.addParameter("@SourBillCode", SqlDbType.VarChar, 50, SourBillCode);
                            list.addParameter("@FPQQLSH", SqlDbType.VarChar, 100, FPQQLSH);
                            list.addParameter("@DestBillType", SqlDbType.VarChar, 20, DestBillType);
                            list.addParameter("@DestList", SqlDbType.VarChar, -1, DestList);
                            list.addParameter("@BillProcessState", SqlDbType.Int, 0, BillProcessState);
                            list.addParameter("@OpposeBillType", SqlDbType.VarChar, 20, OpposeBillType);
                            list.addParameter("@OpposeBillNum", SqlDbType.VarChar, 20, OpposeBillNum);
                            list.addParameter("@UserID", SqlDbType.Int, 0, BelleRia.Ado.SystemUsers.UserID);
                            returnCode = DataSource.RunProc("Charge_Bill_ChargeDzBillDetail", list, dt);
                            if (returnCode.Code < 0)
                            {
                                throw new Exception(returnCode.Summary);
                            };
                            // Reaching here means the write returned a non-negative code, so the
                            // row is saved and the caller still gets an exception.
                            throw new Exception("航信错误：" + result.list[0].c_resultmsg + "[" + result.list[0].c_status + "]" + skMessage);
                        }
                        else
                        {
                            throw new Exception("航信错误：" + result.errorMsg + "[" + result.result + "]" + skMessage);
                        }
                    }

                    #endregion

                }
                else if (NSMChargePrint == 2)
                {
                    #region A9
                    if (IsdztaxType > 0)
                    {
                        BillTax bill1 = new BillTax(SourBillNum, SourBillCode, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount);
                        eliWebService.ReturnElectronice dzresult = bill1.PostDZFPBillInfA9(serialNo, CustomerName, ChargePaymentID, ChargePreID, "");

                        // For selector 2 the returnCode "0000" alone decides success; the invoice
                        // number is not checked for emptiness before being bound.
                        if (dzresult.returnCode == "0000")
                        {
                            list.addParameter("@OpposeBillNum", SqlDbType.VarChar, 20, PublicFuction.CNullToStr(dzresult.FP_HM));
                            list.addParameter("@OpposeBillCode", SqlDbType.VarChar, 20, PublicFuction.CNullToStr(dzresult.FP_DM));
                        }
                        else
                        {
                            throw new Exception(dzresult.returnMsg + "[" + dzresult.returnCode + "]" + skMessage);
                        }
                    }

                    // The main request under FPQQLSH. A failure here throws after any opposing
                    // invoice was already issued, and nothing is written to the database.
                    eliWebService.ReturnElectronice results = bill.PostDZFPBillInfA9(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID, "");
                    if (results.returnCode == "0000")
                    {
                        list.addParameter("@DestBillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(results.FP_HM));
                        list.addParameter("@DestBillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(results.FP_DM));
                        // This service returns one URL, so PDF_URL is stored for both the image
                        // and the PDF columns.
                        list.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(results.PDF_URL));
                        list.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(results.PDF_URL));
                        returnCode = DataSource.RunProc("Charge_Bill_ChargeBillDetail", list, dt);
                        if (returnCode.Code < 0)
                        {
                            throw new Exception(returnCode.Summary);
                        };
                        if (dt.Rows.Count > 0 && dt.Rows[0][0].ToString().Length > 0)
                        {
                            throw new Exception(dt.Rows[0][0].ToString());
                        };
                    }
                    else
                    {
                        throw new Exception(results.returnMsg + "[" + results.returnCode + "]" + skMessage);
                    }
                    #endregion
                }
                else if (NSMChargePrint == 4)
                {
                    #region 天财
                    if (IsdztaxType > 0)
                    {
                        BillTax bill1 = new BillTax(SourBillNum, SourBillCode, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount);
                        // This request takes no serial argument, so neither serialNo nor FPQQLSH
                        // reaches the service in this branch.
                        TCISDZFPResponse dzresult = bill1.PostDZFPBillInfoTCIS(CustomerName, ChargePaymentID, ChargePreID, "");
                        // Success for this service is a code of "3". The opposing number and code
                        // are read from the response's object member.
                        if (dzresult.code == "3")
                        {
                            list.addParameter("@OpposeBillNum", SqlDbType.VarChar, 20, PublicFuction.CNullToStr(dzresult.@object.fphm));
                            list.addParameter("@OpposeBillCode", SqlDbType.VarChar, 20, PublicFuction.CNullToStr(dzresult.@object.fpdm));
                        }
                        else
                        {
                            throw new Exception(dzresult.message + "[" + dzresult.code + "]" + skMessage);
                        }
                    }
                    TCISDZFPResponse results = bill.PostDZFPBillInfoTCIS(CustomerName, ChargePaymentID, ChargePreID, "");
                    if (results.code == "3")
                    {
                        list.addParameter("@DestBillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(results.@object.fphm));
                        list.addParameter("@DestBillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(results.@object.fpdm));
                        // The single url from the response fills both URL parameters. They are
                        // bound with size 0, where the other branches use 1000.
                        list.addParameter("@BillJPGUrl", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(results.url));
                        list.addParameter("@BillPDFUrl", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(results.url));
                        returnCode = DataSource.RunProc("Charge_Bill_ChargeBillDetail", list, dt);
                        if (returnCode.Code < 0)
                        {
                            throw new Exception(returnCode.Summary);
                        };
                        if (dt.Rows.Count > 0 && dt.Rows[0][0].ToString().Length > 0)
                        {
                            throw new Exception(dt.Rows[0][0].ToString());
                        };
                    }
                    else
                    {
                        throw new Exception(results.message + "[" + results.code + "]" + skMessage);
                    }
                    #endregion
                }
                else if (NSMChargePrint == 1)
                {
                    #region 珠江航信
                    if (IsdztaxType > 0)
                    {
                        BillTax bill1 = new BillTax(SourBillNum, SourBillCode, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount);
                        DZFPResponse dzresult = bill1.PostDZFPBillInfo(serialNo, CustomerName, ChargePaymentID, ChargePreID, "");

                        // Selectors 1, 7, 8 and 12 all treat a numeric ReturnCode of 0 as success
                        // and read BillNum and BillCode.
                        if (dzresult.ReturnCode == 0)
                        {
                            list.addParameter("@OpposeBillNum", SqlDbType.VarChar, 20, PublicFuction.CNullToStr(dzresult.BillNum));
                            list.addParameter("@OpposeBillCode", SqlDbType.VarChar, 20, PublicFuction.CNullToStr(dzresult.BillCode));
                        }
                        else
                        {
                            throw new Exception(dzresult.ReturnMsg + "[" + dzresult.ReturnCode + "]" + skMessage);
                        }
                    }

                    // The main issuance for selector 1 under FPQQLSH; its image and PDF URLs come
                    // back as separate fields.
                    DZFPResponse results = bill.PostDZFPBillInfo(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID, "");
                    if (results.ReturnCode == 0)
                    {
                        list.addParameter("@DestBillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(results.BillNum));
                        list.addParameter("@DestBillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(results.BillCode));
                        list.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(results.BillJPGUrl));
                        list.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(results.BillPDFUrl));
                        returnCode = DataSource.RunProc("Charge_Bill_ChargeBillDetail", list, dt);
                        if (returnCode.Code < 0)
                        {
                            throw new Exception(returnCode.Summary);
                        };
                        if (dt.Rows.Count > 0 && dt.Rows[0][0].ToString().Length > 0)
                        {
                            throw new Exception(dt.Rows[0][0].ToString());
                        };
                    }
                    else
                    {
                        throw new Exception(results.ReturnMsg + "[" + results.ReturnCode + "]" + skMessage);
                    }

                    #endregion

                }
                else if (NSMChargePrint == 5)
                {
                    #region 武航
                    if (IsdztaxType > 0)
                    {
                        BillTax bill1 = new BillTax(SourBillNum, SourBillCode, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount);
                        WHHZMResponse dzresult = bill1.WHPostDZFPBillInfA9(serialNo, CustomerName, ChargePaymentID, ChargePreID, "", 0);

                        // Either a "0000" code or a non-empty FP_HM counts as success. A response
                        // with an invoice number but another code is still accepted.
                        if ((dzresult.RETURNCODE == "0000") || (PublicFuction.CNullToStr(dzresult.FP_HM) != ""))
                        {
                            list.addParameter("@OpposeBillNum", SqlDbType.VarChar, 20, PublicFuction.CNullToStr(dzresult.FP_HM));
                            list.addParameter("@OpposeBillCode", SqlDbType.VarChar, 20, PublicFuction.CNullToStr(dzresult.FP_DM));
                        }
                        else
                        {
                            throw new Exception(dzresult.RETURNMESSAGE + "[" + dzresult.RETURNCODE + "]" + skMessage);
                        }
                    }

                    // The main request uses the same success rule as the opposing one, so an
                    // invoice number alone is enough to store it.
                    WHHZMResponse results = bill.WHPostDZFPBillInfA9(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID, "", 0);
                    if (results.RETURNCODE == "0000" || PublicFuction.CNullToStr(results.FP_HM) != "")
                    {
                        list.addParameter("@DestBillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(results.FP_HM));
                        list.addParameter("@DestBillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(results.FP_DM));
                        // PDF_URL is bound directly without CNullToStr, unlike the other URL
                        // fields in this method.
                        list.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, results.PDF_URL);
                        list.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, results.PDF_URL);
                        returnCode = DataSource.RunProc("Charge_Bill_ChargeBillDetail", list, dt);
                        if (returnCode.Code < 0)
                        {
                            throw new Exception(returnCode.Summary);
                        };
                        if (dt.Rows.Count > 0 && dt.Rows[0][0].ToString().Length > 0)
                        {
                            throw new Exception(dt.Rows[0][0].ToString());
                        };
                    }
                    else
                    {
                        throw new Exception(results.RETURNMESSAGE + "[" + results.RETURNCODE + "]" + skMessage);
                    }
                    #endregion
                }
                else if (NSMChargePrint == 6)
                {
                    #region aisino
                    if (IsdztaxType > 0)
                    {
                        BillTax bill1 = new BillTax(SourBillNum, SourBillCode, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount);
                        SzAisinoDzfpResult dzresult = bill1.PostSzAisinoDzfp(serialNo, CustomerName, ChargePaymentID, ChargePreID, "", "");

                        // The same rule as selector 5: "0000" or a non-empty FPHM is accepted as
                        // success.
                        if ((dzresult.RETURNCODE == "0000") || (PublicFuction.CNullToStr(dzresult.FPHM) != ""))
                        {
                            list.addParameter("@OpposeBillNum", SqlDbType.VarChar, 20, PublicFuction.CNullToStr(dzresult.FPHM));
                            list.addParameter("@OpposeBillCode", SqlDbType.VarChar, 20, PublicFuction.CNullToStr(dzresult.FPDM));
                        }
                        else
                        {
                            throw new Exception(dzresult.RETURNMSG + "[" + dzresult.RETURNCODE + "]" + skMessage);
                        }
                    }

                    // The empty strings in the last two positions are passed as given; the single
                    // PDFURL is then stored for both URL columns.
                    SzAisinoDzfpResult results = bill.PostSzAisinoDzfp(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID, "", "");
                    if (results.RETURNCODE == "0000" || PublicFuction.CNullToStr(results.FPHM) != "")
                    {
                        list.addParameter("@DestBillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(results.FPHM));
                        list.addParameter("@DestBillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(results.FPDM));
                        list.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(results.PDFURL));
                        list.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(results.PDFURL));
                        returnCode = DataSource.RunProc("Charge_Bill_ChargeBillDetail", list, dt);
                        if (returnCode.Code < 0)
                        {
                            throw new Exception(returnCode.Summary);
                        };
                        if (dt.Rows.Count > 0 && dt.Rows[0][0].ToString().Length > 0)
                        {
                            throw new Exception(dt.Rows[0][0].ToString());
                        };
                    }
                    else
                    {
                        throw new Exception(results.RETURNMSG + "[" + results.RETURNCODE + "]" + skMessage);
                    }
                    #endregion
                }
                else if (NSMChargePrint == 7)//西航
                {
                    #region 西航
                    if (IsdztaxType > 0)
                    {
                        BillTax bill1 = new BillTax(SourBillNum, SourBillCode, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount);
                        // Selector 7 uses PostDZFPBillInfo51 with the same DZFPResponse shape and
                        // success check as selector 1.
                        DZFPResponse dzresult = bill1.PostDZFPBillInfo51(serialNo, CustomerName, ChargePaymentID, ChargePreID, "", 0);

                        if (dzresult.ReturnCode == 0)
                        {
                            list.addParameter("@OpposeBillNum", SqlDbType.VarChar, 20, PublicFuction.CNullToStr(dzresult.BillNum));
                            list.addParameter("@OpposeBillCode", SqlDbType.VarChar, 20, PublicFuction.CNullToStr(dzresult.BillCode));
                        }
                        else
                        {
                            throw new Exception(dzresult.ReturnMsg + "[" + dzresult.ReturnCode + "]" + skMessage);
                        }
                    }

                    DZFPResponse results = bill.PostDZFPBillInfo51(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID, "", 0);
                    if (results.ReturnCode == 0)
                    {
                        list.addParameter("@DestBillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(results.BillNum));
                        list.addParameter("@DestBillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(results.BillCode));
                        list.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(results.BillJPGUrl));
                        list.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(results.BillPDFUrl));
                        returnCode = DataSource.RunProc("Charge_Bill_ChargeBillDetail", list, dt);
                        if (returnCode.Code < 0)
                        {
                            throw new Exception(returnCode.Summary);
                        };
                        if (dt.Rows.Count > 0 && dt.Rows[0][0].ToString().Length > 0)
                        {
                            throw new Exception(dt.Rows[0][0].ToString());
                        };
                    }
                    else
                    {
                        throw new Exception(results.ReturnMsg + "[" + results.ReturnCode + "]" + skMessage);
                    }
                    #endregion
                }
                else if (NSMChargePrint == 8) //福建彩商用户
                {
                    #region 福建彩商用户
                    if (IsdztaxType > 0)
                    {
                        // From selector 8 onward, dedicated service classes replace BillTax. The
                        // opposing object is built from the source bill number, source code and
                        // customer fields.
                        Newsee.ElecInvoice.InvoiceFJBW kpemSHZ = new Newsee.ElecInvoice.InvoiceFJBW(SourBillNum, SourBillCode, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount);
                        Newsee.ElecInvoice.DZFPResponse dzresult = kpemSHZ.PostDZFPBillInfoFJ(serialNo, CustomerName, ChargePaymentID, ChargePreID, "", 0);

                        if (dzresult.ReturnCode == 0)
                        {
                            list.addParameter("@OpposeBillNum", SqlDbType.VarChar, 20, PublicFuction.CNullToStr(dzresult.BillNum));
                            list.addParameter("@OpposeBillCode", SqlDbType.VarChar, 20, PublicFuction.CNullToStr(dzresult.BillCode));
                        }
                        else
                        {
                            throw new Exception(dzresult.ReturnMsg + "[" + dzresult.ReturnCode + "]" + skMessage);
                        }
                    }
                    // The main-request object takes remark and user names, with an empty string as
                    // its last argument where BillTax is given Email.
                    Newsee.ElecInvoice.InvoiceFJBW kpem = new Newsee.ElecInvoice.InvoiceFJBW(CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark, kPRUserName,
                        fHRUserName, sKRUserName, "");
                    Newsee.ElecInvoice.DZFPResponse results = kpem.PostDZFPBillInfoFJ(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID, "", 0);
                    if (results.ReturnCode == 0)
                    {
                        list.addParameter("@DestBillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(results.BillNum));
                        list.addParameter("@DestBillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(results.BillCode));
                        list.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(results.BillJPGUrl));
                        list.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(results.BillPDFUrl));
                        returnCode = DataSource.RunProc("Charge_Bill_ChargeBillDetail", list, dt);
                        if (returnCode.Code < 0)
                        {
                            throw new Exception(returnCode.Summary);
                        };
                        if (dt.Rows.Count > 0 && dt.Rows[0][0].ToString().Length > 0)
                        {
                            throw new Exception(dt.Rows[0][0].ToString());
                        };
                    }
                    else
                    {
                        throw new Exception(results.ReturnMsg + "[" + results.ReturnCode + "]" + skMessage);
                    }
                    #endregion
                }
                else if (NSMChargePrint == 9)//海

                {
                    #region 海
                    if (IsdztaxType > 0)
                    {
                        Newsee.ElecInvoice.InvoiceHY kpemSHZ = new Newsee.ElecInvoice.InvoiceHY(SourBillNum, SourBillCode, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount);
                        Newsee.ElecInvoice.BussResult dzresult = kpemSHZ.PostDZFPBillInfoHY(serialNo, CustomerName, ChargePaymentID, ChargePreID, "", 0);

                        // Selector 9 compares the result to upper-case "SUCCESS", unlike the
                        // lower-case "success" of selectors 3 and 13.
                        if (dzresult.result == "SUCCESS")
                        {
                            list.addParameter("@OpposeBillNum", SqlDbType.VarChar, 20, PublicFuction.CNullToStr(dzresult.fp_hm));
                            list.addParameter("@OpposeBillCode", SqlDbType.VarChar, 20, PublicFuction.CNullToStr(dzresult.fp_dm));
                        }
                        else
                        {
                            throw new Exception(dzresult.msg + "[" + dzresult.result + "]" + skMessage);
                        }
                    }
                    Newsee.ElecInvoice.InvoiceHY kpem = new Newsee.ElecInvoice.InvoiceHY(CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark, kPRUserName,
                        fHRUserName, sKRUserName, "");
                    Newsee.ElecInvoice.BussResult results = kpem.PostDZFPBillInfoHY(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID, "", 0);
                    // One url from the response fills both the image and PDF parameters.
                    if (results.result == "SUCCESS")
                    {
                        list.addParameter("@DestBillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(results.fp_hm));
                        list.addParameter("@DestBillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(results.fp_dm));
                        list.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(results.url));
                        list.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(results.url));
                        returnCode = DataSource.RunProc("Charge_Bill_ChargeBillDetail", list, dt);
                        if (returnCode.Code < 0)
                        {
                            throw new Exception(returnCode.Summary);
                        };
                        if (dt.Rows.Count > 0 && dt.Rows[0][0].ToString().Length > 0)
                        {
                            throw new Exception(dt.Rows[0][0].ToString());
                        };
                    }
                    else
                    {
                        throw new Exception(results.msg + "[" + results.result + "]" + skMessage);
                    }
                    #endregion
                }
                else if (NSMChargePrint == 10)//百旺
                {

                    #region 百旺
                    if (IsdztaxType > 0)
                    {
                        Newsee.ElecInvoice.InvoiceBaiWang kpemSHZ = new Newsee.ElecInvoice.InvoiceBaiWang(SourBillNum, SourBillCode, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount);
                        // The opposing request forwards dztaxType and Email, which most other
                        // branches do not pass to their services.
                        var dzResp = kpemSHZ.PostDZFPBillInfoBw(serialNo, CustomerName, ChargePaymentID, ChargePreID, "", 0, dztaxType, "", Email);
                        // Success is judged only by a non-empty invoiceNo. The error message built
                        // on failure does not append skMessage.
                        if (PublicFuction.CNullToStr(dzResp.invoiceNo) != "")
                        {
                            list.addParameter("@OpposeBillNum", SqlDbType.VarChar, 20, PublicFuction.CNullToStr(dzResp.invoiceNo));
                            list.addParameter("@OpposeBillCode", SqlDbType.VarChar, 20, PublicFuction.CNullToStr(dzResp.invoiceCode));
                        }
                        else
                        {
                            throw new Exception(dzResp.message + "[" + dzResp.code + "]");
                        }
                    }
                    Newsee.ElecInvoice.InvoiceBaiWang kpem = new Newsee.ElecInvoice.InvoiceBaiWang(CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark, kPRUserName,
                        fHRUserName, sKRUserName, "");
                    // The main issuance uses the same arguments as the opposing one apart from the
                    // serial, FPQQLSH instead of serialNo.
                    var resp = kpem.PostDZFPBillInfoBw(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID, "", 0, dztaxType, "", Email);
                    if (PublicFuction.CNullToStr(resp.invoiceNo) != "")
                    {
                        list.addParameter("@DestBillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(resp.invoiceNo));
                        list.addParameter("@DestBillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(resp.invoiceCode));
                        // The response's message field is what gets stored as both the image and
                        // PDF URL for this service.
                        list.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(resp.message));
                        list.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(resp.message));
                        returnCode = DataSource.RunProc("Charge_Bill_ChargeBillDetail", list, dt);
                        if (returnCode.Code < 0)
                        {
                            throw new Exception(returnCode.Summary);
                        };
                        if (dt.Rows.Count > 0 && dt.Rows[0][0].ToString().Length > 0)
                        {
                            throw new Exception(dt.Rows[0][0].ToString());
                        };
                    }
                    else
                    {
                        throw new Exception(resp.message + "[" + resp.code + "]");
                    }

                    #endregion
                }
                else if (NSMChargePrint == 12) //国信用户
                {
                    #region 国信
                    if (IsdztaxType > 0)
                    {
                        Newsee.ElecInvoice.InvoiceGuoxin kpemSHZ = new Newsee.ElecInvoice.InvoiceGuoxin(SourBillNum, SourBillCode, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount);
                        Newsee.ElecInvoice.GxDZFPResponse dzresult = kpemSHZ.PostDZFPBillInfo(serialNo, CustomerName, ChargePaymentID, ChargePreID, "");

                        // Selector 12 uses its own GxDZFPResponse type, but the same ReturnCode 0
                        // rule as selector 1.
                        if (dzresult.ReturnCode == 0)
                        {
                            list.addParameter("@OpposeBillNum", SqlDbType.VarChar, 20, PublicFuction.CNullToStr(dzresult.BillNum));
                            list.addParameter("@OpposeBillCode", SqlDbType.VarChar, 20, PublicFuction.CNullToStr(dzresult.BillCode));
                        }
                        else
                        {
                            throw new Exception(dzresult.ReturnMsg + "[" + dzresult.ReturnCode + "]" + skMessage);
                        }
                    }
                    Newsee.ElecInvoice.InvoiceGuoxin kpem = new Newsee.ElecInvoice.InvoiceGuoxin(CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark, kPRUserName,
                        fHRUserName, sKRUserName, "");
                    Newsee.ElecInvoice.GxDZFPResponse results = kpem.PostDZFPBillInfo(FPQQLSH, CustomerName, ChargePaymentID, ChargePreID, "");
                    // A selector with no matching branch, including 0, skips the service calls and
                    // database writes, and the method returns without error.
                    if (results.ReturnCode == 0)
                    {
                        list.addParameter("@DestBillNum", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(results.BillNum));
                        list.addParameter("@DestBillCode", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(results.BillCode));
                        list.addParameter("@BillJPGUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(results.BillJPGUrl));
                        list.addParameter("@BillPDFUrl", SqlDbType.VarChar, 1000, PublicFuction.CNullToStr(results.BillPDFUrl));
                        returnCode = DataSource.RunProc("Charge_Bill_ChargeBillDetail", list, dt);
                        if (returnCode.Code < 0)
                        {
                            throw new Exception(returnCode.Summary);
                        };
                        if (dt.Rows.Count > 0 && dt.Rows[0][0].ToString().Length > 0)
                        {
                            throw new Exception(dt.Rows[0][0].ToString());
                        };
                    }
                    else
                    {
                        throw new Exception(results.ReturnMsg + "[" + results.ReturnCode + "]" + skMessage);
                    }
                    #endregion
                }
            }


        }
    }
}
