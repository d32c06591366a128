/*
 * Sends a voucher's charge data to the finance interface and records what comes back.
 * PostCWToInterface gets a header table and a detail table from the Charge_API_CWInterface_Save
 * procedure, shapes them into one of three JSON layouts chosen by BatchType, and posts the result
 * to an endpoint built from a configured base URL. The reply decides what happens next: pk values
 * it returns are written to the interface tables through UpdateReceivePK, and rejected batches are
 * marked error and their charge rows detached through DeleteVoucherBatchGuid or DeleteVoucherNo.
 * If anything in that exchange throws, the method waits and asks finance for a pk through
 * MappGatherbillPk before it gives up. GetVoucherAmount and DelGatherBill are separate calls that
 * use the same procedure layer and the same configured URL.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using BelleRia;
using BelleRia.Ado;
using BelleRia.Base;
using Newtonsoft.Json;

namespace WyglClass.Charge
{
    public partial class ExportUFIDAForWygl
    {
        /// <summary>
        /// 把数据传送到财务。
        /// </summary>
        public ResultData PostCWToInterface(int BatchType, string SessionID, long PrecinctID, string VoucherNo, decimal VoucherAmount, string VoucherBatchGuid, string CW_Code, string ChargeItemBusiness, string ClosingDay)
        {
            //把json序列化的最大值设置为int的最大值。
            JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };

            // This object is returned unchanged when the finance reply is empty, so callers then
            // get a ResultData with only its default field values. In the recovery path of the
            // catch block, its result and success fields are filled in by hand.
            ResultData resultData = new ResultData();
            string responseStr = string.Empty;
            string strJson = string.Empty;

            // Every argument except ClosingDay goes to the procedure; ClosingDay is used only for
            // the billdate field of the payload. UserID comes from the static
            // BelleRia.Ado.SystemUsers.UserID, not from an argument.
            BelleRia.Base.ParameterList paradata = new BelleRia.Base.ParameterList();
            paradata.addParameter("@UserID", SqlDbType.BigInt, 0, BelleRia.Ado.SystemUsers.UserID);
            paradata.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, VoucherBatchGuid);
            paradata.addParameter("@SessionID", SqlDbType.VarChar, 50, SessionID);
            paradata.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PrecinctID);
            paradata.addParameter("@BatchType", SqlDbType.Int, 0, BatchType);
            paradata.addParameter("@VoucherNo", SqlDbType.VarChar, 50, VoucherNo);
            paradata.addParameter("@VoucherAmount", SqlDbType.Decimal, 50, VoucherAmount);
            paradata.addParameter("@CW_Code", SqlDbType.VarChar, 100, CW_Code);
            paradata.addParameter("@ChargeItemBusiness", SqlDbType.VarChar, 100, ChargeItemBusiness);
            DataSet ds = new DataSet();
            BelleRia.DataSource.RunProc("Charge_API_CWInterface_Save", paradata, ds);
            // With fewer than two tables no payload is built and responseStr stays empty. The
            // posting block below still runs with that empty string.
            if (ds.Tables.Count > 1)//0:主表1:付款对象
            {
                #region 主插入明细
                // BatchType selects both the JSON shape here and the endpoint further down, using
                // the same three ranges: 3 to 9, 2 or less, and 10 or more. For example, BatchType
                // 5 builds one CWInterFaceMain and posts it to addRecBillInfo. BatchType 1 builds
                // a CWInterFaceMain2 for addGatherBillInfo. BatchType 12 builds one
                // CWInterFaceMain3 per header row for createSubmitBill. A range changed in one
                // place but not the other sends a payload to the wrong endpoint.
                if (BatchType > 2 && BatchType < 10)
                {
                    #region  不是批量收款
                    //返回数据总体json对象
                    List<CWInterFaceMain> cwRetMainObject = new List<CWInterFaceMain>();

                    //批量付款-供应商+顾客
                    //返回数据开头对象-主表
                    CWInterFaceMain cwMain = new CWInterFaceMain();
                    // Only the first row of table 0 is read, so this layout sends exactly one
                    // header. An empty table 0 makes Rows[0] throw before the try block is
                    // reached, so the exception goes straight to the caller.
                    DataTable main = ds.Tables[0];
                    DataTable detail = ds.Tables[1];
                    cwMain.receiveid = PublicFuction.CNullToStr(main.Rows[0]["VoucherNo"]); //  单据号//替换编码
                    cwMain.org_code = PublicFuction.CNullToStr(main.Rows[0]["Org_Code"]);
                    cwMain.dept_code = PublicFuction.CNullToStr(main.Rows[0]["Dep_Code"]);
                    // billdate comes from the ClosingDay argument, not from the procedure's rows,
                    // and is formatted with a time part; the detail paymentdate below keeps only
                    // the date.
                    cwMain.billdate = PublicFuction.CNullToDate(ClosingDay).ToString("yyyy-MM-dd HH:mm:ss");
                    cwMain.creator = PublicFuction.CNullToStr(main.Rows[0]["VoucherUserAccount"]);//外服登录名
                    cwMain.allpaymny = PublicFuction.CNullToStr(main.Rows[0]["VoucherAmount"]);//交易金额
                    cwMain.billcount = PublicFuction.CNullToStr(main.Rows[0]["BillCount"]);//数量
                    cwMain.batchmny = PublicFuction.CNullToStr(main.Rows[0]["VoucherBatchAmount"]);//批次合计
                    cwMain.batchsno = PublicFuction.CNullToStr(main.Rows[0]["VoucherBatchGuid"]); //批次号
                    cwMain.servicetype = PublicFuction.CNullToStr(main.Rows[0]["ServiceType"]);//服务性质
                    cwMain.raetype = PublicFuction.CNullToStr(main.Rows[0]["VoucherType"]);//预提单据类型
                    cwMain.business = PublicFuction.CNullToStr(main.Rows[0]["ChargeItemBusiness"]);//业态
                    // dbid and def42 pass through CNullToInt before ToString, so they are sent as
                    // integer text rather than the column's own string form.
                    cwMain.dbid = PublicFuction.CNullToInt(main.Rows[0]["DBID"]).ToString();//库123
                    cwMain.def42 = PublicFuction.CNullToInt(main.Rows[0]["IsDz"]).ToString();//是否大宗供货(1:是 0 否)
                    //返回json对象-明细
                    List<CWInterFaceDetail> cwRetDetailObject = new List<CWInterFaceDetail>();
                    //批量付款-供应商+顾客
                    for (int j = 0; j < detail.Rows.Count; j++)
                    {
                        // Every row of table 1 becomes one detail entry, in table order, with no
                        // filtering by batch. The multi-batch layout further down works
                        // differently: it matches details to headers by VoucherBatchGuid.
                        CWInterFaceDetail cwDetail = new CWInterFaceDetail();
                        DataRow detailRow = detail.Rows[j];
                        cwDetail.customertype = PublicFuction.CNullToStr(detailRow["CustomerType"]);
                        cwDetail.project = PublicFuction.CNullToStr(detailRow["ChargeItemCode"]);//收费项目号
                        cwDetail.bankaccount = PublicFuction.CNullToStr(detailRow["BankAccount"]);//顾客账号
                        cwDetail.settlementmethod = PublicFuction.CNullToStr(detailRow["SquareTypeCode"]);//结算方式号
                        cwDetail.customer = PublicFuction.CNullToStr(detailRow["CustomerCode"]);//业主号
                        cwDetail.invoiceno = PublicFuction.CNullToStr(detailRow["BillNum"]);//发票号
                        cwDetail.raetype = PublicFuction.CNullToStr(detailRow["VoucherType"]);
                        cwDetail.firstquarter = PublicFuction.CNullToStr(detailRow["FirstQuarter"]);//第一季度
                        cwDetail.secondquarter = PublicFuction.CNullToStr(detailRow["SecondQuarter"]);//第二季度
                        cwDetail.thirdquarter = PublicFuction.CNullToStr(detailRow["ThirdQuarter"]);//第三季度
                        cwDetail.fourthquarter = PublicFuction.CNullToStr(detailRow["FourthQuarter"]);//第四季度
                        cwDetail.taxmny = PublicFuction.CNullToStr(detailRow["TotalAmount"]);//金额
                        // taxrate goes through CNullToInt and is sent as integer text, while
                        // amounts such as taxmny and taxcount keep the column's own string form.
                        cwDetail.taxrate = PublicFuction.CNullToInt(detailRow["TaxRate"]).ToString();//税率
                        cwDetail.taxcount = PublicFuction.CNullToStr(detailRow["TaxAmount"]);//税额
                        cwDetail.pamount = PublicFuction.CNullToStr(detailRow["BeforeYearAmount"]);//往年金额
                        cwDetail.aamount = PublicFuction.CNullToStr(detailRow["AfterAmount"]);//未开票金额
                        cwDetail.remark = PublicFuction.CNullToStr(detailRow["Remark"]);//备注
                        cwDetail.paymentno = PublicFuction.CNullToStr(detailRow["PayBillNo"]);//付款单号
                        cwDetail.othermoney = PublicFuction.CNullToStr(detailRow["NotTaxAmount"]);//非税
                        cwDetail.paymentdate = PublicFuction.CNullToDate(detailRow["PaymentDate"]).ToString("yyyy-MM-dd");//付款日期
                        cwDetail.yajinleixing = PublicFuction.CNullToStr(detailRow["DepositType"]);//押金类型
                        cwDetail.def54 = PublicFuction.CNullToStr(detailRow["BillPDFUrl"]);//电子发票
                        cwDetail.def55 = PublicFuction.CNullToStr(detailRow["BillTypeName"]);//数电发票类型
                        cwDetail.def57 = PublicFuction.CNullToStr(detailRow["Fpqqlsh"]);//发票请求号
                        cwDetail.def58 = PublicFuction.CNullToStr(detailRow["BillTaxNo"]);//销售方税号
                        cwDetail.def59 = PublicFuction.CNullToStr(detailRow["BillIdentity"]);//数电发票代码

                        cwRetDetailObject.Add(cwDetail);
                    }
                    // Details are attached after the loop, so an empty table 1 still yields a
                    // header whose receivdetail list is empty.
                    cwMain.receivdetail = cwRetDetailObject;

                    cwRetMainObject.Add(cwMain);
                    //结束--------------------

                    // 序列化对象生成json字符串

                    responseStr = js.Serialize(cwRetMainObject).Replace(@"\u003e", ">");
                    #endregion
                }
                else if (BatchType <= 2)
                {
                    #region 批量收款
                    //返回数据总体json对象
                    List<CWInterFaceMain2> cwRetMainObject = new List<CWInterFaceMain2>();

                    //返回数据开头对象-主表
                    CWInterFaceMain2 cwMain = new CWInterFaceMain2();
                    // This branch matches the one above field for field, with three differences:
                    // the header uses receiptid and receiptdetail as its JSON names, and
                    // yajinleixing is sent empty. A column added to one layout therefore does not
                    // reach the other.
                    DataTable main = ds.Tables[0];
                    DataTable detail = ds.Tables[1];
                    cwMain.receiptid = PublicFuction.CNullToStr(main.Rows[0]["VoucherNo"]); //  单据号//替换编码
                    cwMain.org_code = PublicFuction.CNullToStr(main.Rows[0]["Org_Code"]);
                    cwMain.dept_code = PublicFuction.CNullToStr(main.Rows[0]["Dep_Code"]);
                    cwMain.billdate = PublicFuction.CNullToDate(ClosingDay).ToString("yyyy-MM-dd HH:mm:ss");
                    cwMain.creator = PublicFuction.CNullToStr(main.Rows[0]["VoucherUserAccount"]);//外服登录名
                    cwMain.allpaymny = PublicFuction.CNullToStr(main.Rows[0]["VoucherAmount"]);//交易金额
                    cwMain.billcount = PublicFuction.CNullToStr(main.Rows[0]["BillCount"]);//数量
                    cwMain.batchmny = PublicFuction.CNullToStr(main.Rows[0]["VoucherBatchAmount"]);//批次合计
                    cwMain.batchsno = PublicFuction.CNullToStr(main.Rows[0]["VoucherBatchGuid"]); //批次号
                    cwMain.servicetype = PublicFuction.CNullToStr(main.Rows[0]["ServiceType"]);//服务性质
                    cwMain.raetype = PublicFuction.CNullToStr(main.Rows[0]["VoucherType"]);//预提单据类型
                    cwMain.dbid = PublicFuction.CNullToInt((main.Rows[0]["DBID"])).ToString();//库123
                    cwMain.business = PublicFuction.CNullToStr(main.Rows[0]["ChargeItemBusiness"]);//业态
                    cwMain.def42 = PublicFuction.CNullToInt(main.Rows[0]["IsDz"]).ToString();//是否大宗供货(1:是 0 否)

                    //返回json对象-明细
                    List<CWInterFaceDetail> cwRetDetailObject = new List<CWInterFaceDetail>();
                    //批量收款-顾客
                    for (int j = 0; j < detail.Rows.Count; j++)
                    {
                        CWInterFaceDetail cwDetail = new CWInterFaceDetail();
                        DataRow detailRow = detail.Rows[j];
                        cwDetail.customertype = PublicFuction.CNullToStr(detailRow["CustomerType"]);
                        cwDetail.project = PublicFuction.CNullToStr(detailRow["ChargeItemCode"]);//收费项目号
                        cwDetail.bankaccount = PublicFuction.CNullToStr(detailRow["BankAccount"]);//顾客账号
                        cwDetail.settlementmethod = PublicFuction.CNullToStr(detailRow["SquareTypeCode"]);//结算方式号
                        cwDetail.customer = PublicFuction.CNullToStr(detailRow["CustomerCode"]);//业主号
                        cwDetail.invoiceno = PublicFuction.CNullToStr(detailRow["BillNum"]);//发票号
                        cwDetail.raetype = PublicFuction.CNullToStr(detailRow["VoucherType"]);
                        cwDetail.firstquarter = PublicFuction.CNullToStr(detailRow["FirstQuarter"]);//第一季度
                        cwDetail.secondquarter = PublicFuction.CNullToStr(detailRow["SecondQuarter"]);//第二季度
                        cwDetail.thirdquarter = PublicFuction.CNullToStr(detailRow["ThirdQuarter"]);//第三季度
                        cwDetail.fourthquarter = PublicFuction.CNullToStr(detailRow["FourthQuarter"]);//第四季度
                        cwDetail.taxmny = PublicFuction.CNullToStr(detailRow["TotalAmount"]);//金额
                        cwDetail.taxrate = PublicFuction.CNullToInt(detailRow["TaxRate"]).ToString();//税率
                        cwDetail.taxcount = PublicFuction.CNullToStr(detailRow["TaxAmount"]);//税额
                        cwDetail.pamount = PublicFuction.CNullToStr(detailRow["BeforeYearAmount"]);//往年金额
                        cwDetail.aamount = PublicFuction.CNullToStr(detailRow["AfterAmount"]);//未开票金额
                        cwDetail.remark = PublicFuction.CNullToStr(detailRow["Remark"]);//备注
                        cwDetail.paymentno = PublicFuction.CNullToStr(detailRow["PayBillNo"]);//付款单号
                        cwDetail.othermoney = PublicFuction.CNullToStr(detailRow["NotTaxAmount"]);//非税
                        cwDetail.paymentdate = PublicFuction.CNullToDate(detailRow["PaymentDate"]).ToString("yyyy-MM-dd");//付款日期
                        // Sent empty in this layout, because DepositType is not read when
                        // BatchType is 2 or less.
                        cwDetail.yajinleixing = "";//押金类型
                        cwDetail.def54 = PublicFuction.CNullToStr(detailRow["BillPDFUrl"]);//电子发票
                        cwDetail.def55 = PublicFuction.CNullToStr(detailRow["BillTypeName"]);//数电发票类型
                        cwDetail.def57 = PublicFuction.CNullToStr(detailRow["Fpqqlsh"]);//发票请求号
                        cwDetail.def58 = PublicFuction.CNullToStr(detailRow["BillTaxNo"]);//销售方税号
                        cwDetail.def59 = PublicFuction.CNullToStr(detailRow["BillIdentity"]);//数电发票代码


                        cwRetDetailObject.Add(cwDetail);
                    }
                    // As in the other single-header layout, an empty table 1 still yields a header
                    // whose receiptdetail list is empty.
                    cwMain.receiptdetail = cwRetDetailObject;
                    cwRetMainObject.Add(cwMain);
                    //结束--------------------

                    // 序列化对象生成json字符串
                    responseStr = js.Serialize(cwRetMainObject).Replace(@"\u003e", ">");
                    #endregion
                }
                else
                {
                    #region 多批次调整
                    //返回数据总体json对象
                    List<CWInterFaceMain3> cwRetMainObject = new List<CWInterFaceMain3>();

                    // Here table 0 may hold several header rows. Each becomes its own
                    // CWInterFaceMain3 in the serialized array, in table order.
                    DataTable cwMain = ds.Tables[0];
                    DataTable detail = ds.Tables[1];

                    for (int i = 0; i < cwMain.Rows.Count; i++)
                    {
                        // 返回对象
                        CWInterFaceMain3 cwSubMain = new CWInterFaceMain3();
                        System.Collections.Generic.List<CWInterFaceDetail3> cwRetDetailObject = new System.Collections.Generic.List<CWInterFaceDetail3>();


                        // receiveid takes the VoucherNo argument for every header instead of a
                        // column value. All headers in one call therefore share the same number,
                        // even though each carries its own batchsno.
                        cwSubMain.receiveid = VoucherNo;
                        cwSubMain.org_code = PublicFuction.CNullToStr(cwMain.Rows[i]["Org_Code"]); //合作方编码
                        cwSubMain.dept_code = PublicFuction.CNullToStr(cwMain.Rows[i]["Dep_Code"]); //园区编码
                        cwSubMain.billdate = PublicFuction.CNullToDate(ClosingDay).ToString("yyyy-MM-dd HH:mm:ss");
                        cwSubMain.creator = PublicFuction.CNullToStr(cwMain.Rows[i]["VoucherUserAccount"]);//外服登录名
                        cwSubMain.billcount = PublicFuction.CNullToStr(cwMain.Rows[i]["BillCount"]);//数量
                        // psndoc and zyx18 exist only in this layout. IsDz goes to zyx18 here, not
                        // to def42 as in the single-header layouts.
                        cwSubMain.psndoc = PublicFuction.CNullToStr(cwMain.Rows[i]["Account"]); //客户经理(操作员拼音)
                        cwSubMain.batchsno = PublicFuction.CNullToStr(cwMain.Rows[i]["VoucherBatchGuid"]); //批次号
                        cwSubMain.dbid = PublicFuction.CNullToInt(cwMain.Rows[i]["DBID"]).ToString();//打印交易凭证使用
                        cwSubMain.business = PublicFuction.CNullToStr(cwMain.Rows[i]["ChargeItemBusiness"]);//业态
                        cwSubMain.batchmny = PublicFuction.CNullToStr(cwMain.Rows[i]["VoucherBatchAmount"]);//批次合计
                        cwSubMain.zyx18 = PublicFuction.CNullToInt(cwMain.Rows[i]["IsDz"]).ToString();//是否大宗供货(1:是 0 否)
                        // Details are matched to the current header by comparing VoucherBatchGuid
                        // as strings, so this loop runs header rows times detail rows. A detail
                        // whose batch id matches no header is not sent. A detail matching two
                        // headers with the same id is sent under both.
                        for (int j = 0; j < detail.Rows.Count; j++)
                        {
                            DataRow detailRow = detail.Rows[j];
                            //附表(批次号相同就插入)
                            if (PublicFuction.CNullToStr(cwMain.Rows[i]["VoucherBatchGuid"]) == PublicFuction.CNullToStr(detailRow["VoucherBatchGuid"]))
                            {
                                //返回json对象-明细
                                CWInterFaceDetail3 cwDetail = new CWInterFaceDetail3();
                                // tradeobject, bankaccount and customer belong to the header in
                                // this layout but are read from detail rows. Each matching row
                                // overwrites them, so the header ends up with the values of the
                                // last matching row. A header with no matching rows never has them
                                // assigned.
                                cwSubMain.tradeobject = PublicFuction.CNullToStr(detailRow["CustomerType"]);//收付对象类型1 供应商 2:顾客 3:员工 4:部门 5:项目
                                cwSubMain.bankaccount = PublicFuction.CNullToStr(detailRow["BankAccount"]);//顾客账号
                                cwSubMain.customer = PublicFuction.CNullToStr(detailRow["CustomerCode"]);//业主号
                                cwDetail.invoiceno = PublicFuction.CNullToStr(detailRow["BillNum"]);//发票号
                                cwDetail.taxmny = PublicFuction.CNullToStr(detailRow["TotalAmount"]);//金额
                                cwDetail.taxrate = PublicFuction.CNullToInt(detailRow["TaxRate"]).ToString();//税率
                                cwDetail.taxcount = PublicFuction.CNullToStr(detailRow["TaxAmount"]);//税额
                                cwDetail.firstquarter = PublicFuction.CNullToStr(detailRow["FirstQuarter"]);//第一季度
                                cwDetail.secondquarter = PublicFuction.CNullToStr(detailRow["SecondQuarter"]);//第二季度
                                cwDetail.thirdquarter = PublicFuction.CNullToStr(detailRow["ThirdQuarter"]);//第三季度
                                cwDetail.fourthquarter = PublicFuction.CNullToStr(detailRow["FourthQuarter"]);//第四季度
                                cwDetail.pamount = PublicFuction.CNullToStr(detailRow["BeforeYearAmount"]);//往年金额
                                cwDetail.aamount = PublicFuction.CNullToStr(detailRow["AfterAmount"]);//未开票金额
                                cwDetail.othermoney = PublicFuction.CNullToStr(detailRow["NotTaxAmount"]);//非税
                                cwDetail.remark = PublicFuction.CNullToStr(detailRow["Remark"]);//备注
                                cwDetail.szxmid = PublicFuction.CNullToStr(detailRow["ChargeItemCode"]);//获取业务项目
                                cwDetail.defitem39 = PublicFuction.CNullToStr(detailRow["BillPDFUrl"]);//电子发票存储
                                cwDetail.defitem40 = PublicFuction.CNullToStr(detailRow["BillTypeName"]);//数电发票类型
                                cwDetail.defitem41 = PublicFuction.CNullToStr(detailRow["Fpqqlsh"]);//发票请求号
                                cwDetail.defitem42 = PublicFuction.CNullToStr(detailRow["BillTaxNo"]);//发票税号
                                cwDetail.defitem43 = PublicFuction.CNullToStr(detailRow["BillIdentity"]);//数电发票代码
                                // RefBillNum and RefCustomerCode are read only by this layout; the
                                // single-header layouts do not send them.
                                cwDetail.defitem45 = PublicFuction.CNullToStr(detailRow["RefBillNum"]);//原发票号
                                cwDetail.zyx19 = PublicFuction.CNullToStr(detailRow["RefCustomerCode"]);//原发票客户编码

                                cwRetDetailObject.Add(cwDetail);
                            }
                        }
                        // A header with no matching details still goes into the array, with an
                        // empty receivdetail list.
                        cwSubMain.receivdetail = cwRetDetailObject;
                        cwRetMainObject.Add(cwSubMain);
                    }

                    // 序列化对象生成json字符串
                    responseStr = js.Serialize(cwRetMainObject).Replace(@"\u003e", ">");
                    #endregion
                }
                #endregion
            }

            #region 调取接口重试机制

            // The base URL is read from system parameter 30320002 through a connection string
            // taken from GetMainServer. If that value is empty, the post is skipped and strJson
            // stays empty, which leads to the voucher-wide error handling below.
            DBAccessPageUrl hzp = new DBAccessPageUrl();
            string sqlcon = hzp.GetMainServer();
            SqlConnection scon = new SqlConnection(sqlcon);
            SystemParamValue sysParam = new SystemParamValue();
            string url = sysParam.getParamValue(scon, "30320002", "1").ToString(); //接口url


            // resultStr is built from the base URL before any endpoint suffix is added, and gives
            // the pk lookup address used in the catch block. It is computed even when the URL is
            // empty.
            string resultStr = url + "/mappGatherbillPk";
            try
            {
                if (!string.IsNullOrEmpty(url))
                {
                    // These are the same BatchType ranges as the payload choice above, so each
                    // JSON layout goes to its matching endpoint.
                    if (BatchType > 2 && BatchType < 10)
                    {
                        //批量付款
                        url = url + "/addRecBillInfo";
                    }
                    else if (BatchType <= 2)
                    {
                        url = url + "/addGatherBillInfo";
                    }
                    else
                    {
                        url = url + "/createSubmitBill";
                    }

                    //记录发送日志
                    new SystemOperationLog().add("推送财务数据到财务接口请求数据:" + responseStr);
                    // The request body is written to both logs before the post, so it is recorded
                    // even when the post throws.
                    dbLog.LogMessage("推送财务数据到财务接口请求数据:" + responseStr);
                    // DoPost sends responseStr as the body and returns the reply text. Anything it
                    // throws lands in the catch block, which tries to recover a pk instead of
                    // running the error-and-detach steps.
                    strJson = DoHttpPost.DoPost(responseStr, url);
                }
                // An empty reply, like an empty URL, goes to the final else: the whole voucher is
                // marked error and its charge rows are detached.
                if (PublicFuction.CNullToStr(strJson) != "")
                {
                    // The reply's result field selects one of three outcomes: "0" with a non-empty
                    // success list, "1" with a non-empty fail list, or anything else. A reply that
                    // fails to deserialize lands in the catch block.
                    resultData = JsonConvert.DeserializeObject<ResultData>(strJson);

                    //正确时的批次号
                    if (PublicFuction.CNullToStr(resultData.result).Equals("0") && resultData.success.Count > 0)
                    {
                        // Each success entry's pk is written to the interface main and detail rows
                        // of the batch it names. The batch ids in the reply therefore have to
                        // match VoucherBatchGuid values stored for this voucher.
                        for (int i = 0; i < resultData.success.Count; i++)
                        {
                            UpdateReceivePK(resultData.success[i].batchno, resultData.success[i].pk);
                        }

                        //记录推送日志
                        new SystemOperationLog().add("推送财务数据到财务接口成功,postUrl:" + responseStr);
                        new SystemOperationLog().add("推送财务数据到财务接口成功,responseStr:" + strJson);

                        //写入日志
                        dbLog.LogMessage("推送财务数据到财务接口成功,postUrl:" + responseStr);
                        dbLog.LogMessage("推送财务数据到财务接口成功,responseStr:" + strJson);
                    }
                    else if (PublicFuction.CNullToStr(resultData.result).Equals("1") && resultData.fail != null && resultData.fail.Count > 0)
                    {
                        // A "1" reply with a fail list is logged with the success wording. Only
                        // fail entries that carry a non-empty pk have it stored. Entries without a
                        // pk leave their batch untouched: it is neither marked error nor detached.
                        for (int i = 0; i < resultData.fail.Count; i++)
                        {
                            if (PublicFuction.CNullToStr(resultData.fail[i].pk) != "")
                            {
                                UpdateReceivePK(resultData.fail[i].batchno, resultData.fail[i].pk);
                            }

                        }

                        //记录推送日志
                        new SystemOperationLog().add("推送财务数据到财务接口成功,postUrl:" + responseStr);
                        new SystemOperationLog().add("推送财务数据到财务接口成功,responseStr:" + strJson);

                        //写入日志
                        dbLog.LogMessage("推送财务数据到财务接口成功,postUrl:" + responseStr);
                        dbLog.LogMessage("推送财务数据到财务接口成功,responseStr:" + strJson);
                    }
                    else
                    {
                        // A batch the finance system rejects has ReceiveID set to error, and its
                        // charge rows are then detached from the batch so the next daily closing
                        // can pick them up again. A reply that lists no failed batch does this for
                        // every batch under the voucher, as no reply does.
                        if (resultData.fail == null || resultData.fail.Count == 0)
                        {
                            UpdateReceivePK(VoucherNo);
                            DeleteVoucherNo(VoucherNo);
                        }
                        // The null check sits in the loop condition, so a reply with no fail list
                        // runs zero iterations here after the voucher-wide handling above.
                        for (int i = 0; resultData.fail != null && i < resultData.fail.Count; i++)
                        {
                            // Each step is a separate database call: the error mark goes to the
                            // interface main and detail tables, and the detach goes to the
                            // payment, prepayment and deposit tables.
                            UpdateReceivePK(resultData.fail[i].batchno, "error");

                            DeleteVoucherBatchGuid(resultData.fail[i].batchno);
                        }

                        //记录推送日志
                        new SystemOperationLog().add("推送财务数据到财务接口失败,postUrl:" + responseStr);
                        new SystemOperationLog().add("推送财务数据到财务接口失败,responseStr:" + strJson);

                        //写入日志
                        dbLog.LogMessage("推送财务数据到财务接口失败,postUrl:" + responseStr);
                        dbLog.LogMessage("推送财务数据到财务接口失败,responseStr:" + strJson);
                    }
                }
                else
                {
                    // This is the same voucher-wide handling as a reply with no fail list: every
                    // batch under VoucherNo is marked error and its charge rows are detached. An
                    // empty URL also reaches this branch.
                    UpdateReceivePK(VoucherNo);
                    DeleteVoucherNo(VoucherNo);
                    //记录推送日志
                    new SystemOperationLog().add("推送财务数据到财务接口失败,postUrl:" + responseStr);
                    new SystemOperationLog().add("推送财务数据到财务接口失败,responseStr:" + strJson);


                    //写入日志
                    dbLog.LogMessage("推送财务数据到财务接口失败,postUrl:" + responseStr);
                    dbLog.LogMessage("推送财务数据到财务接口失败,responseStr:" + strJson);
                }
            }
            catch (Exception)
            {
                // Any exception in the try block ends up here, whether from the HTTP post, the
                // deserialization or the database updates. After a five-second pause,
                // MappGatherbillPk asks the finance side for a pk by VoucherBatchGuid, and a
                // non-empty pk is then treated as a successful post.
                System.Threading.Thread.Sleep(5000);

                string pk = MappGatherbillPk(VoucherBatchGuid, resultStr);


                // Recovery applies only when BatchType is below 10; the multi-batch layout goes
                // straight to the throw. The synthesized success entry carries the pk but no
                // batchno, and UpdateReceivePK is not called here, so the pk reaches only the
                // returned ResultData. If a reply was parsed before the exception, its other
                // fields keep their values.
                if (pk != "" && BatchType < 10)
                {
                    resultData.result = "0";
                    ResultSuccess success = new ResultSuccess();
                    success.pk = pk;
                    List<ResultSuccess> s = new List<ResultSuccess>();
                    s.Add(success);
                    resultData.success = s;
                }
                else
                {
                    // These logs record the endpoint URL rather than the payload. The exception
                    // thrown carries strJson as its message, which is empty when the post itself
                    // failed.
                    new SystemOperationLog().add("推送财务数据到财务接口失败,postUrl:" + url);
                    new SystemOperationLog().add("推送财务数据到财务接口失败,responseStr:" + strJson);

                    //写入日志
                    dbLog.LogMessage("推送财务数据到财务接口失败,postUrl:" + url);
                    dbLog.LogMessage("推送财务数据到财务接口失败,responseStr:" + strJson);
                    throw new Exception(strJson);
                }
            }
            #endregion

            return resultData;
        }

        /// <summary>
        /// 随机数
        /// </summary>
        private string GuidTo16String()
        {
            // The loop multiplies (byte + 1) over the 16 GUID bytes, each factor between 1 and
            // 256, so for most GUIDs the product overflows long and wraps in C#'s default
            // unchecked context. Subtracting the current tick count and formatting with {0:x}
            // gives lowercase hex of the 64-bit value. A negative result prints in its 16-digit
            // two's-complement form, and a small positive one gives fewer digits.
            long i = 1;
            foreach (byte b in Guid.NewGuid().ToByteArray())
                i *= ((int)b + 1);
            return string.Format("{0:x}", i - DateTime.Now.Ticks);
        }

        /// <summary>
        /// 更新Pk和单据号
        /// </summary>
        public void UpdateReceivePK(string voucherBatchGuid, string receivePK, string VoucherNo)
        {
            // Sets both the pk and the voucher number on the interface main row, and the pk on its
            // detail rows, all matched by VoucherBatchGuid. The detail update does not read
            // VoucherNo, so the order of the two statements does not matter. Both go to the
            // database in one Execute call.
            ParameterList paradata = new ParameterList();
            paradata.addParameter("@receivePK", SqlDbType.VarChar, 0, receivePK);//主键
            paradata.addParameter("@VoucherNo", SqlDbType.VarChar, 0, VoucherNo);//单据号
            paradata.addParameter("@voucherBatchGuid", SqlDbType.VarChar, 0, voucherBatchGuid);

            System.Text.StringBuilder s = new System.Text.StringBuilder();
            s.AppendLine("UPDATE dbo.Wygl_Charge_CW_Interface_Main SET ReceiveID=@receivePK,VoucherNo=@VoucherNo WHERE VoucherBatchGuid=@voucherBatchGuid");
            s.AppendLine("UPDATE dbo.Wygl_Charge_CW_Interface_Detail SET ReceiveID=@receivePK WHERE VoucherBatchGuid=@voucherBatchGuid");

            BelleRia.DataSource.Execute(s.ToString(), paradata);
        }

        /// <summary>
        /// 按批次号更新Pk
        /// </summary>
        public void UpdateReceivePK(string voucherBatchGuid, string receivePK)
        {
            // Writes the finance pk, or the literal "error" from the rejection path, into
            // ReceiveID on the main and detail interface rows of one batch. A batch id that
            // matches nothing updates no rows.
            ParameterList paradata = new ParameterList();
            paradata.addParameter("@receivePK", SqlDbType.VarChar, 0, receivePK);//主键
            paradata.addParameter("@voucherBatchGuid", SqlDbType.VarChar, 0, voucherBatchGuid);

            System.Text.StringBuilder s = new System.Text.StringBuilder();
            s.AppendLine("UPDATE dbo.Wygl_Charge_CW_Interface_Main SET ReceiveID=@receivePK WHERE VoucherBatchGuid=@voucherBatchGuid");
            s.AppendLine("UPDATE dbo.Wygl_Charge_CW_Interface_Detail SET ReceiveID=@receivePK WHERE VoucherBatchGuid=@voucherBatchGuid");

            BelleRia.DataSource.Execute(s.ToString(), paradata);
        }


        /// <summary>
        /// 推送财务后返回错误,按单据号<VoucherNo>把财务回传主键<ReceiveID>置为error
        /// </summary>
        public void UpdateReceivePK(string VoucherNo)
        {
            // Marks every batch under a voucher number as "error". The detail update finds its
            // batches through a subquery on the main table by VoucherNo. Because the first
            // statement changes only ReceiveID, that subquery still sees the same batches.
            ParameterList paradata = new ParameterList();
            paradata.addParameter("@VoucherNo", SqlDbType.VarChar, 0, VoucherNo);

            System.Text.StringBuilder s = new System.Text.StringBuilder();
            s.AppendLine("UPDATE dbo.Wygl_Charge_CW_Interface_Main SET ReceiveID='error' WHERE VoucherNo=@VoucherNo");
            s.AppendLine("UPDATE dbo.Wygl_Charge_CW_Interface_Detail SET ReceiveID='error' WHERE VoucherBatchGuid in (select VoucherBatchGuid from Wygl_Charge_CW_Interface_Main WHERE VoucherNo=@VoucherNo)");
            BelleRia.DataSource.Execute(s.ToString(), paradata);
        }

        /// <summary>
        /// 推送财务出错后重刷应收单
        /// </summary>
        public void DeleteVoucherBatchGuid(string voucherBatchGuid)
        {
            // Detaches a rejected batch's charge rows in payments, prepayment details and deposit
            // details by clearing VoucherBatchGuid and resetting IsDayClosing to 0. The interface
            // main and detail rows stay in place and keep the ReceiveID written just before.
            ParameterList paradata = new ParameterList();
            paradata.addParameter("@voucherBatchGuid", SqlDbType.VarChar, 0, voucherBatchGuid);

            System.Text.StringBuilder s = new System.Text.StringBuilder();
            // A blank batch id runs nothing. With an empty key, the WHERE clauses would match
            // every row already detached, because detaching itself writes an empty
            // VoucherBatchGuid.
            if (PublicFuction.CNullToStr(voucherBatchGuid) != "")
            {
                s.AppendLine("UPDATE dbo.Wygl_Charge_ChargePayment SET VoucherBatchGuid='',IsDayClosing=0 WHERE VoucherBatchGuid=@voucherBatchGuid");
                s.AppendLine("UPDATE dbo.Wygl_Charge_PrePaymentDetail SET VoucherBatchGuid='',IsDayClosing=0 WHERE VoucherBatchGuid=@voucherBatchGuid");
                s.AppendLine("UPDATE dbo.Wygl_Charge_ChargeDepositDetail SET VoucherBatchGuid='',IsDayClosing=0 WHERE VoucherBatchGuid=@voucherBatchGuid");

                BelleRia.DataSource.Execute(s.ToString(), paradata);
            }
        }


        public void DeleteVoucherNo(string VoucherNo)
        {
            // This is the voucher-wide form of DeleteVoucherBatchGuid: the batches come from the
            // interface main table by VoucherNo, so only batches recorded there under that number
            // are detached. A VoucherNo with no main rows matches nothing.
            ParameterList paradata = new ParameterList();
            paradata.addParameter("@VoucherNo", SqlDbType.VarChar, 0, VoucherNo);

            System.Text.StringBuilder s = new System.Text.StringBuilder();
            s.AppendLine("UPDATE dbo.Wygl_Charge_ChargePayment SET VoucherBatchGuid='',IsDayClosing=0 WHERE VoucherBatchGuid in (select VoucherBatchGuid from Wygl_Charge_CW_Interface_Main WHERE VoucherNo=@VoucherNo)");
            s.AppendLine("UPDATE dbo.Wygl_Charge_PrePaymentDetail SET VoucherBatchGuid='',IsDayClosing=0 WHERE VoucherBatchGuid in (select VoucherBatchGuid from Wygl_Charge_CW_Interface_Main WHERE VoucherNo=@VoucherNo)");
            s.AppendLine("UPDATE dbo.Wygl_Charge_ChargeDepositDetail SET VoucherBatchGuid='',IsDayClosing=0 WHERE VoucherBatchGuid in (select VoucherBatchGuid from Wygl_Charge_CW_Interface_Main WHERE VoucherNo=@VoucherNo)");
            BelleRia.DataSource.Execute(s.ToString(), paradata);
        }



        /// <summary>
        /// 根据会话获取格子入账的总金额
        /// </summary>
        public decimal GetVoucherAmount(string SessionID)
        {
            // Returns 0 when the procedure yields no rows; otherwise it returns the first column
            // of the first row, converted through CNullToDec. It passes the same UserID source as
            // PostCWToInterface, together with the session.
            decimal VoucherAmount = 0;
            ParameterList paradata = new ParameterList();
            paradata.addParameter("@UserID", SqlDbType.BigInt, 0, BelleRia.Ado.SystemUsers.UserID);
            paradata.addParameter("@SessionID", SqlDbType.VarChar, 50, SessionID);
            System.Data.DataTable dt = new System.Data.DataTable();
            BelleRia.Base.ReturnCode RetCode1 = BelleRia.DataSource.RunProc("Charge_API_CWInterface_VoucherAmount", paradata, dt);
            if (dt.Rows.Count > 0)
            {
                VoucherAmount = PublicFuction.CNullToDec(dt.Rows[0][0]);
            }
            return VoucherAmount;
        }


        /// <summary>
        /// 财务推送失败调用财务删除
        /// </summary>
        public ResultData DelGatherBill(string pk_bill, int VoucherType)
        {
            // Deletes a bill on the finance side by pk. The endpoint follows the same ranges as
            // PostCWToInterface but is keyed on VoucherType: 3 to 9 uses delRecBill, 2 or less
            // uses delGatherBill, and 10 or more uses delSubmitBill. For example, VoucherType 1
            // posts to the base URL plus /delGatherBill?pk_bill= followed by the pk.
            ResultData resultData = new ResultData();
            string responseStr = string.Empty;
            DBAccessPageUrl hzp = new DBAccessPageUrl();
            string sqlcon = hzp.GetMainServer();
            SqlConnection scon = new SqlConnection(sqlcon);
            SystemParamValue sysParam = new SystemParamValue();
            string url = sysParam.getParamValue(scon, "30320002", "1").ToString(); //接口url
            if (!string.IsNullOrEmpty(url))
            {
                if (VoucherType > 2 && VoucherType < 10)
                {
                    url = url + "/delRecBill?pk_bill=" + pk_bill;
                }
                else if (VoucherType <= 2)
                {
                    url = url + "/delGatherBill?pk_bill=" + pk_bill;
                }
                else
                {
                    url = url + "/delSubmitBill?pk_bill=" + pk_bill;
                }

                // pk_bill travels in the query string exactly as given, and the post body is
                // empty.
                responseStr = DoHttpPost.DoPost("", url);
            }
            // With an empty URL or an empty reply, nothing is parsed or logged and a default
            // ResultData is returned.
            if (PublicFuction.CNullToStr(responseStr) != "")
            {
                try
                {
                    // A reply that cannot be deserialized into ResultData throws here, is logged,
                    // and resurfaces as an Exception whose message is the raw reply text. The
                    // catch also covers anything thrown by the logging calls inside the try.
                    resultData = JsonConvert.DeserializeObject<ResultData>(responseStr);

                    // Only result "0" with a non-empty success list is logged as success. The
                    // parsed ResultData is returned in every case that doesn't throw, so callers
                    // have to check result and success themselves.
                    if (PublicFuction.CNullToStr(resultData.result).Equals("0") && resultData.success != null)
                    {
                        if (resultData.success.Count > 0)
                        {
                            //写入日志
                            dbLog.LogMessage("推送财务数据到财务接口成功,postUrl:" + url);
                            dbLog.LogMessage("推送财务数据到财务接口成功,responseStr:" + responseStr);
                        }
                        else
                        {
                            //写入日志
                            dbLog.LogMessage("推送财务数据到财务接口失败,postUrl:" + url);
                            dbLog.LogMessage("推送财务数据到财务接口失败,responseStr:" + responseStr);
                        }

                    }
                    else
                    {
                        //写入日志
                        dbLog.LogMessage("推送财务数据到财务接口失败,postUrl:" + url);
                        dbLog.LogMessage("推送财务数据到财务接口失败,responseStr:" + responseStr);


                    }
                }
                catch (Exception)
                {
                    //写入日志
                    dbLog.LogMessage("推送财务数据到财务接口失败,postUrl:" + url);
                    dbLog.LogMessage("推送财务数据到财务接口失败,responseStr:" + responseStr);

                    throw new Exception(responseStr);
                }

            }

            return resultData;
        }
    }
}
