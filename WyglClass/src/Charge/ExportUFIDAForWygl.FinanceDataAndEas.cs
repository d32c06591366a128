/*
 * Builds finance-interface payloads from charge vouchers, posts them over HTTP, and deletes pushed
 * documents through a web service. CreateCWToInterface and UpdateCWTax run the staging stored
 * procedures. GetCWToInterfaceMain and GetCWToInterfaceDetail read one row of
 * Wygl_Charge_CW_Interface_Main and the detail rows of its batch as DataTables, which
 * PostCWToInterface expects as its input. PostCWToInterface picks one of three JSON shapes and
 * endpoints by VoucherType, posts the body, and writes the returned primary keys back through
 * UpdateReceivePK. MappGatherbillPk looks up a primary key by batch number, and CancelVoucher_HX
 * calls EASLogin before each delete-by-source-ID request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using BelleRia.Base;
using Newtonsoft.Json;
using BelleRia.Ado;
using System.Data.SqlClient;
using BelleRia;
using System.Web;
using System.Security.Cryptography;
using WyglClass.EASLogin;
using WyglClass.WSserviceForBACS;

/*
    描述：生成财务接口数据 集中式 和 本地财务共用
 */
namespace WyglClass.Charge
{
    public partial class ExportUFIDAForWygl
    {
        /// <summary>
        /// Posts a body holding VoucherBatchGuid to url and returns the pk of the first entry in
        /// the reply's data list. An empty list gives "". An HTTP error, an unparsable reply or a
        /// null data list throws into the empty catch and also gives "", so callers must treat ""
        /// as not found.
        /// </summary>
        public string MappGatherbillPk(string VoucherBatchGuid,string url)
        {
            string pk = "";
            try
            {
                ResultGatherbillPk result = new ResultGatherbillPk();
                // The batch number is concatenated straight into the JSON text, so the body is
                // exactly {"parm1":"<VoucherBatchGuid>"}.
                string jsonStr = "{\"parm1\":\"" + VoucherBatchGuid + "\"}";
                new BelleRia.Ado.SystemOperationLog().add("分批次号查询收款单主键请求数据:"+ jsonStr);
                dbLog.LogMessage("分批次号查询收款单主键请求数据:" + jsonStr);
                string responseStr = DoHttpPost.DoPost(jsonStr, url);
                result = Newtonsoft.Json.JsonConvert.DeserializeObject<ResultGatherbillPk>(responseStr);
                // Only the first entry is read, and any further entries in data are ignored.
                if (result.data.Count > 0)
                {
                    pk = result.data[0].pk;
                }
            }
            catch (Exception ex)
            { }
            return pk;
        }

           /// <summary>
        /// 创建财务临时数据
        /// </summary>
        /// <param name="BatchType">批次类型  0- 单笔预收 1-多笔预收</param>
        /// <param name="SessionID">登录SessionID</param>
        /// <param name="PrecinctID">账单小区ID</param>
        /// <param name="VoucherNo">票据号</param>
        /// <param name="VoucherAmount">票据总金额</param>
        /// <param name="VoucherBatchGuid">批次流水号</param>
        /// <returns></returns>
        public int CreateCWToInterface(int BatchType, string SessionID, long PrecinctID, string VoucherNo, decimal VoucherAmount, string VoucherBatchGuid, string CW_Code, string ChargeItemBusiness)
        {
            // Stays 0 unless the procedure returns at least two result sets; otherwise the first
            // cell of the second set becomes the result. If that set has no rows, the indexer
            // throws, the message is logged and 0 is returned.
            int result = 0;
            try
            {
                ResultData parResult = new ResultData();
                string ResultStr = string.Empty;
                string urlStr = string.Empty;

                ParameterList pList = new ParameterList();
                // The user is taken from SystemUsers.UserID, not from the arguments.
                pList.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
                pList.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 50, VoucherBatchGuid);
                pList.addParameter("@SessionID", SqlDbType.VarChar, 50, SessionID);
                pList.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PrecinctID);
                pList.addParameter("@BatchType", SqlDbType.Int, 0, BatchType);
                pList.addParameter("@VoucherNo", SqlDbType.VarChar, 50, VoucherNo);
                pList.addParameter("@VoucherAmount", SqlDbType.Decimal, 50, VoucherAmount);
                pList.addParameter("@CW_Code", SqlDbType.VarChar, 100, CW_Code);
                pList.addParameter("@ChargeItemBusiness", SqlDbType.VarChar, 100, ChargeItemBusiness);
                pList.addParameter("@Flag", SqlDbType.Int, 0, 1);
                DataSet DS = new DataSet();
                BelleRia.DataSource.RunProc("Charge_API_CWInterface_Save", pList, DS);
                if (DS.Tables.Count > 1)
                {
                    result = PublicFuction.CNullToInt(DS.Tables[1].Rows[0][0]);
                }

            }
            catch (Exception ex)
            {
                dbLog.LogMessage("生成NC财务数据失败:" + ex.Message);
            }
            return result;
        }

        //处理票据税额尾差
        public int UpdateCWTax(string VoucherNo)
        {
            // This value is 0 on every path, whether the procedure succeeds or throws. A failure
            // shows only as a log message, so callers must check the log, not the return, to
            // detect it.
            int result = 0;
            try
            {
                ResultData parResult = new ResultData();
                string ResultStr = string.Empty;
                string urlStr = string.Empty;

                ParameterList pList = new ParameterList();
                pList.addParameter("@VoucherNo", SqlDbType.VarChar, 100, VoucherNo);
                pList.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);

                DataSet DS = new DataSet();
                // The result sets loaded into DS are not read; the procedure is run only for its
                // effect on the rows of VoucherNo.
                BelleRia.DataSource.RunProc("Charge_API_CWInterface_UpdateTax", pList, DS);
            }
            catch (Exception ex)
            {
                dbLog.LogMessage("处理票据税额尾差处理数据失败:" + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// 获取推送数据--主表
        /// </summary>
        /// <returns></returns>
        public DataTable GetCWToInterfaceMain(string ID)
        {

            // ID arrives as a string and is converted with CNullToInt before it is bound as
            // BigInt, so the filter uses whatever that conversion returns.
            ParameterList pList = new ParameterList();
            pList.addParameter("@ID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt(ID));

            StringBuilder sbBuilder = new StringBuilder();
            // This select list supplies every main column that PostCWToInterface reads, including
            // VoucherType, which picks the payload shape and endpoint.
            sbBuilder.AppendLine("   SELECT  VoucherNo,VoucherAmount,VoucherBatchGuid,VoucherBatchAmount,ReceiveID,BillCount,Org_Code,Org_Name,Dep_Code,Dept_Name,VoucherDate, ");
            // ServiceType 1 and 2 become the two text labels and any other value an empty string.
            // DBID is System_Configs.DBPartitionID, or 1 when it is null, and is repeated on each
            // row.
            sbBuilder.AppendLine("   CASE when ServiceType=1 THEN '包干制' WHEN  ServiceType=2 THEN '酬金制' ELSE '' END AS ServiceType,VoucherUserID,VoucherUserAccount,VoucherUserName,VoucherType,(select isnull(DBPartitionID,1) from System_Configs) AS DBID,ChargeItemBusiness ");
            // Account is the account of the user whose UserID equals IsCharge when IsCharge is
            // above 1, and VoucherUserAccount otherwise. The left join keeps the main row when no
            // user matches, but Account is then null. NOLOCK reads can return uncommitted data.
            sbBuilder.AppendLine("  ,IsDz,case when a.IsCharge>1 then u.Account else VoucherUserAccount end Account FROM  Wygl_Charge_CW_Interface_Main a with (nolock) left join System_Users u WITH(NOLOCK) on u.UserID=a.IsCharge  WHERE a.ID=@ID  ");
            DataTable DT = new DataTable();
            BelleRia.DataSource.Query(sbBuilder.ToString(), pList, DT);
            return DT;
        }
        /// <summary>
        /// 获取推送数据--子表
        /// </summary>
        /// <returns></returns>
        public DataTable GetCWToInterfaceDetail(string ID)
        {

            ParameterList pList = new ParameterList();
            pList.addParameter("@ID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt(ID));

            StringBuilder sbBuilder = new StringBuilder();
            // Detail rows are linked through the main row's VoucherBatchGuid, not through ID, so
            // every detail row of that batch comes back. An unknown ID makes the subquery null and
            // returns no rows. Because of SELECT *, every detail column that PostCWToInterface
            // reads must exist in Wygl_Charge_CW_Interface_Detail.
            sbBuilder.AppendLine(" SELECT * FROM Wygl_Charge_CW_Interface_Detail with (nolock) WHERE VoucherBatchGuid=(SELECT  VoucherBatchGuid from Wygl_Charge_CW_Interface_Main WHERE ID=@ID)");
            DataTable DT = new DataTable();
            BelleRia.DataSource.Query(sbBuilder.ToString(), pList, DT);
            return DT;
        }

        /// <summary>
        /// 推送财务数据接口
        /// </summary>
        /// <returns></returns>
        public ResultData PostCWToInterface(DataTable dtMain,DataTable dtDetail,string VoucherNo,string ClosingDay)
        {
            // result stays an empty ResultData when dtMain has no rows, when no API URL is
            // configured, or when the reply is empty. Exceptions from the parameter read, the HTTP
            // call or deserialisation are not caught here and reach the caller.
            ResultData result = new ResultData();
            string ResultStr = string.Empty;
            string postUrl = string.Empty;
            System.Web.Script.Serialization.JavaScriptSerializer jsonS = new System.Web.Script.Serialization.JavaScriptSerializer();   //实例化一个能进行Json序列化的类
            // Raising MaxJsonLength stops Serialize from throwing on batches whose many detail
            // rows exceed the default length limit.
            jsonS.MaxJsonLength = Int32.MaxValue; //取得最大數值

      

            if (dtMain.Rows.Count > 0)
            {
                // Both the payload shape and the endpoint depend only on the first main row's
                // VoucherType. Values 3 to 9 build CWInterFaceMain, 2 and below build
                // CWInterFaceMain2, and 10 and above build CWInterFaceMain3. For example,
                // VoucherType 5 takes the first branch and is posted to /addRecBillInfo.
                int VoucherType = PublicFuction.CNullToInt(dtMain.Rows[0]["VoucherType"]);
                string UserID = PublicFuction.CNullToStr(dtMain.Rows[0]["VoucherBatchGuid"]);
                //预收
                if (VoucherType > 2 && VoucherType < 10)
                {
                    // One main object is built from row 0 and wrapped in a one-element list, so
                    // the JSON body is an array.
                    List<CWInterFaceMain> mainList = new List<CWInterFaceMain>();
                    CWInterFaceMain main = new CWInterFaceMain();
                    // receiveid is the VoucherNo argument, not a column of dtMain.
                    main.receiveid = VoucherNo;
                    main.org_code = PublicFuction.CNullToStr(dtMain.Rows[0]["Org_Code"]);
                    main.dept_code = PublicFuction.CNullToStr(dtMain.Rows[0]["Dep_Code"]);
                    // billdate comes from ClosingDay with a time part, not from the row's
                    // VoucherDate.
                    main.billdate = PublicFuction.CNullToDate(ClosingDay).ToString("yyyy-MM-dd HH:mm:ss");
                    main.creator = PublicFuction.CNullToStr(dtMain.Rows[0]["VoucherUserAccount"]);
                    // In this branch allpaymny and batchmny are sent unrounded, while the
                    // CWInterFaceMain2 branch rounds them to two decimals.
                    main.allpaymny = PublicFuction.CNullToStr(dtMain.Rows[0]["VoucherAmount"]);
                    main.billcount = PublicFuction.CNullToStr(dtMain.Rows[0]["BillCount"]);
                    main.batchmny = PublicFuction.CNullToStr(dtMain.Rows[0]["VoucherBatchAmount"]);
                    main.batchsno = PublicFuction.CNullToStr(dtMain.Rows[0]["VoucherBatchGuid"]);
                    main.servicetype = PublicFuction.CNullToStr(dtMain.Rows[0]["ServiceType"]);
                    main.raetype = PublicFuction.CNullToStr(dtMain.Rows[0]["VoucherType"]);
                    main.dbid = PublicFuction.CNullToInt(dtMain.Rows[0]["DBID"]).ToString();
                    main.business = PublicFuction.CNullToStr(dtMain.Rows[0]["ChargeItemBusiness"]);
                    main.def42 = PublicFuction.CNullToInt(dtMain.Rows[0]["IsDz"]).ToString();

                    List<CWInterFaceDetail> detailList = new List<CWInterFaceDetail>();
                    // Every detail row is attached to the single main object without checking its
                    // VoucherBatchGuid, so the caller must pass detail rows of that batch only, as
                    // GetCWToInterfaceDetail returns.
                    for (int j = 0; j < dtDetail.Rows.Count; j++)
                    {
                        CWInterFaceDetail detail = new CWInterFaceDetail();
                        DataRow dr = dtDetail.Rows[j];
                        detail.customertype = PublicFuction.CNullToStr(dr["CustomerType"]);
                        detail.project = PublicFuction.CNullToStr(dr["ChargeItemCode"]);
                        detail.bankaccount = PublicFuction.CNullToStr(dr["BankAccount"]);
                        detail.settlementmethod = PublicFuction.CNullToStr(dr["SquareTypeCode"]);
                        detail.customer = PublicFuction.CNullToStr(dr["CustomerCode"]);
                        detail.invoiceno = PublicFuction.CNullToStr(dr["BillNum"]);
                        detail.raetype = PublicFuction.CNullToStr(dr["VoucherType"]);
                        // Math.Round on a decimal to 2 places uses banker's rounding: 12.345
                        // becomes 12.34 and 12.355 becomes 12.36.
                        detail.firstquarter = PublicFuction.CNullToStr(Math.Round(PublicFuction.CNullToDec(dr["FirstQuarter"]), 2));
                        detail.secondquarter = PublicFuction.CNullToStr(Math.Round(PublicFuction.CNullToDec(dr["SecondQuarter"]), 2));
                        detail.thirdquarter = PublicFuction.CNullToStr(Math.Round(PublicFuction.CNullToDec(dr["ThirdQuarter"]), 2));
                        detail.fourthquarter = PublicFuction.CNullToStr(Math.Round(PublicFuction.CNullToDec(dr["FourthQuarter"]), 2));
                        detail.taxmny = PublicFuction.CNullToStr(Math.Round(PublicFuction.CNullToDec(dr["TotalAmount"]), 2));
                        // taxrate is sent as an integer string, and taxcount and othermoney pass
                        // through without rounding.
                        detail.taxrate = PublicFuction.CNullToInt(dr["TaxRate"]).ToString();
                        detail.taxcount = PublicFuction.CNullToStr(dr["TaxAmount"]);
                        detail.pamount = PublicFuction.CNullToStr(Math.Round(PublicFuction.CNullToDec(dr["BeforeYearAmount"]), 2));
                        detail.aamount = PublicFuction.CNullToStr(Math.Round(PublicFuction.CNullToDec(dr["AfterAmount"]), 2));
                        detail.remark = PublicFuction.CNullToStr(dr["Remark"]);
                        detail.paymentno = PublicFuction.CNullToStr(dr["PayBillNo"]);
                        detail.othermoney = PublicFuction.CNullToStr(dr["NotTaxAmount"]);
                        //收款日期
						detail.paymentdate = PublicFuction.CNullToDate(dr["PaymentDate"]).ToString("yyyy-MM-dd");
                        // The deposit type is filled only in this branch; the CWInterFaceMain2
                        // branch sends an empty string.
                        detail.yajinleixing = PublicFuction.CNullToStr(dr["DepositType"]);

                        //电子票据 PDF文件URL地址、发票类型、发票请求流水号、发票税号、发票特征
                        detail.def54 = PublicFuction.CNullToStr(dr["BillPDFUrl"]);
                        detail.def55 = PublicFuction.CNullToStr(dr["BillTypeName"]);
                        detail.def57 = PublicFuction.CNullToStr(dr["Fpqqlsh"]);
                        detail.def58 = PublicFuction.CNullToStr(dr["BillTaxNo"]);
                        detail.def59 = PublicFuction.CNullToStr(dr["BillIdentity"]);

                        detailList.Add(detail);
                    }

                    main.receivdetail = detailList;
                    mainList.Add(main);
                    postUrl = jsonS.Serialize(mainList).Replace(@"\u003e", ">");
                }
                else //收款
                    if (VoucherType <= 2)
                {
                    // Same row-0 layout as the branch above, but it uses receiptid and
                    // receiptdetail, rounds the main amounts, and leaves yajinleixing blank.
                    List<CWInterFaceMain2> mainList = new List<CWInterFaceMain2>();
                    CWInterFaceMain2 main = new CWInterFaceMain2();
                    main.receiptid = VoucherNo;
                    main.org_code = PublicFuction.CNullToStr(dtMain.Rows[0]["Org_Code"]);
                    main.dept_code = PublicFuction.CNullToStr(dtMain.Rows[0]["Dep_Code"]);
                    main.billdate = PublicFuction.CNullToDate(ClosingDay).ToString("yyyy-MM-dd HH:mm:ss");
                    main.creator = PublicFuction.CNullToStr(dtMain.Rows[0]["VoucherUserAccount"]);
                    // With banker's rounding, an amount of 1000.005 is sent as 1000.00 and
                    // 1000.015 as 1000.02.
                    main.allpaymny = PublicFuction.CNullToStr(Math.Round(PublicFuction.CNullToDec(dtMain.Rows[0]["VoucherAmount"]), 2));
                    main.billcount = PublicFuction.CNullToStr(dtMain.Rows[0]["BillCount"]);
                    main.batchmny = PublicFuction.CNullToStr(Math.Round(PublicFuction.CNullToDec(dtMain.Rows[0]["VoucherBatchAmount"]), 2));
                    main.batchsno = PublicFuction.CNullToStr(dtMain.Rows[0]["VoucherBatchGuid"]);
                    main.servicetype = PublicFuction.CNullToStr(dtMain.Rows[0]["ServiceType"]);
                    main.raetype = PublicFuction.CNullToStr(dtMain.Rows[0]["VoucherType"]);
                    main.dbid = PublicFuction.CNullToInt(dtMain.Rows[0]["DBID"]).ToString();
                    main.business = PublicFuction.CNullToStr(dtMain.Rows[0]["ChargeItemBusiness"]);
                    main.def42 = PublicFuction.CNullToInt(dtMain.Rows[0]["IsDz"]).ToString();

                    List<CWInterFaceDetail> detailList = new List<CWInterFaceDetail>();
                    for (int j = 0; j < dtDetail.Rows.Count; j++)
                    {
                        CWInterFaceDetail detail = new CWInterFaceDetail();
                        DataRow dr = dtDetail.Rows[j];
                        detail.customertype = PublicFuction.CNullToStr(dr["CustomerType"]);
                        detail.project = PublicFuction.CNullToStr(dr["ChargeItemCode"]);
                        detail.bankaccount = PublicFuction.CNullToStr(dr["BankAccount"]);
                        detail.settlementmethod = PublicFuction.CNullToStr(dr["SquareTypeCode"]);
                        detail.customer = PublicFuction.CNullToStr(dr["CustomerCode"]);
                        detail.invoiceno = PublicFuction.CNullToStr(dr["BillNum"]);
                        detail.raetype = PublicFuction.CNullToStr(dr["VoucherType"]);
                        detail.firstquarter = PublicFuction.CNullToStr(Math.Round(PublicFuction.CNullToDec(dr["FirstQuarter"]), 2));
                        detail.secondquarter = PublicFuction.CNullToStr(Math.Round(PublicFuction.CNullToDec(dr["SecondQuarter"]), 2));
                        detail.thirdquarter = PublicFuction.CNullToStr(Math.Round(PublicFuction.CNullToDec(dr["ThirdQuarter"]), 2));
                        detail.fourthquarter = PublicFuction.CNullToStr(Math.Round(PublicFuction.CNullToDec(dr["FourthQuarter"]), 2));
                        detail.taxmny = PublicFuction.CNullToStr(Math.Round(PublicFuction.CNullToDec(dr["TotalAmount"]), 2));
                        detail.taxrate = PublicFuction.CNullToInt(dr["TaxRate"]).ToString();
                        detail.taxcount = PublicFuction.CNullToStr(dr["TaxAmount"]);
                        detail.pamount = PublicFuction.CNullToStr(Math.Round(PublicFuction.CNullToDec(dr["BeforeYearAmount"]), 2));
                        detail.aamount = PublicFuction.CNullToStr(Math.Round(PublicFuction.CNullToDec(dr["AfterAmount"]), 2));
                        detail.remark = PublicFuction.CNullToStr(dr["Remark"]);
                        detail.paymentno = PublicFuction.CNullToStr(dr["PayBillNo"]);
                        detail.othermoney = PublicFuction.CNullToStr(dr["NotTaxAmount"]);
                        //收款日期
                        detail.paymentdate = PublicFuction.CNullToDate(dr["PaymentDate"]).ToString("yyyy-MM-dd");
                        detail.yajinleixing = "";

                        //电子票据 PDF文件URL地址、发票类型、发票请求流水号、发票税号、发票特征
                        detail.def54 = PublicFuction.CNullToStr(dr["BillPDFUrl"]);
                        detail.def55 = PublicFuction.CNullToStr(dr["BillTypeName"]);
                        detail.def57 = PublicFuction.CNullToStr(dr["Fpqqlsh"]);
                        detail.def58 = PublicFuction.CNullToStr(dr["BillTaxNo"]);
                        detail.def59 = PublicFuction.CNullToStr(dr["BillIdentity"]);

                        detailList.Add(detail);
                    }

                    main.receiptdetail = detailList;
                    mainList.Add(main);
                    postUrl = jsonS.Serialize(mainList).Replace(@"\u003e", ">");

                }else
                if (VoucherType > 9)
                {
                    //开票信息
                    List<CWInterFaceMain3> mainList = new List<CWInterFaceMain3>();
                    // Unlike the other branches, one CWInterFaceMain3 is built for each main row.
                    // Each object collects only the detail rows with the same VoucherBatchGuid,
                    // and a main row with no match is still sent with an empty detail list.
                    for (int i = 0; i < dtMain.Rows.Count; i++)
                    {
                        CWInterFaceMain3 main = new CWInterFaceMain3();
                        List<CWInterFaceDetail3> detail_List = new List<CWInterFaceDetail3>();
                        main.receiveid = VoucherNo;
                        main.org_code = PublicFuction.CNullToStr(dtMain.Rows[i]["Org_Code"]);
                        main.dept_code = PublicFuction.CNullToStr(dtMain.Rows[i]["Dep_Code"]);
                        main.billdate = PublicFuction.CNullToDate(ClosingDay).ToString("yyyy-MM-dd HH:mm:ss");
                      
                        main.creator = PublicFuction.CNullToStr(dtMain.Rows[i]["VoucherUserAccount"]);
                        main.billcount = PublicFuction.CNullToStr(dtMain.Rows[i]["BillCount"]);
                        // psndoc takes the computed Account column: the IsCharge user's account
                        // when IsCharge is above 1, and VoucherUserAccount otherwise.
                        main.psndoc = PublicFuction.CNullToStr(dtMain.Rows[i]["Account"]);
                        main.batchsno = PublicFuction.CNullToStr(dtMain.Rows[i]["VoucherBatchGuid"]);
                        main.dbid = PublicFuction.CNullToInt(dtMain.Rows[i]["DBID"]).ToString();
                        main.business = PublicFuction.CNullToStr(dtMain.Rows[i]["ChargeItemBusiness"]);
                        // In this shape batchmny is not rounded, and no allpaymny is sent.
                        main.batchmny = PublicFuction.CNullToStr(dtMain.Rows[i]["VoucherBatchAmount"]);
                        main.zyx18 = PublicFuction.CNullToInt(dtMain.Rows[i]["IsDz"]).ToString();

                        for (int j = 0; j < dtDetail.Rows.Count; j++)
                        {
                            DataRow dr = dtDetail.Rows[j];
                            // Each main row is compared with every detail row, so the work grows
                            // with main rows times detail rows.
                            if (PublicFuction.CNullToStr(dtMain.Rows[i]["VoucherBatchGuid"]) == PublicFuction.CNullToStr(dr["VoucherBatchGuid"]))
                            {
                                CWInterFaceDetail3 detail = new CWInterFaceDetail3();
                                // tradeobject, bankaccount and customer belong to the main object
                                // but are overwritten by each matching detail row, so the values
                                // of the last match are sent.
                                main.tradeobject = PublicFuction.CNullToStr(dr["CustomerType"]);
                                main.bankaccount = PublicFuction.CNullToStr(dr["BankAccount"]);
                                main.customer = PublicFuction.CNullToStr(dr["CustomerCode"]);
                                detail.invoiceno = PublicFuction.CNullToStr(dr["BillNum"]);
                                // Amounts here pass through CNullToStr without Math.Round and keep
                                // the scale they have in the database.
                                detail.taxmny = PublicFuction.CNullToStr(dr["TotalAmount"]);
                                detail.taxrate = PublicFuction.CNullToInt(dr["TaxRate"]).ToString();
                                detail.taxcount = PublicFuction.CNullToStr(dr["TaxAmount"]);
                                detail.firstquarter = PublicFuction.CNullToStr(dr["FirstQuarter"]);
                                detail.secondquarter = PublicFuction.CNullToStr(dr["SecondQuarter"]);
                                detail.thirdquarter = PublicFuction.CNullToStr(dr["ThirdQuarter"]);
                                detail.fourthquarter = PublicFuction.CNullToStr(dr["FourthQuarter"]);
                                detail.pamount = PublicFuction.CNullToStr(dr["BeforeYearAmount"]);
                                detail.aamount = PublicFuction.CNullToStr(dr["AfterAmount"]);
                                detail.othermoney = PublicFuction.CNullToStr(dr["NotTaxAmount"]);
                                detail.remark = PublicFuction.CNullToStr(dr["Remark"]);
                                detail.szxmid = PublicFuction.CNullToStr(dr["ChargeItemCode"]);

                                detail.defitem39 = PublicFuction.CNullToStr(dr["BillPDFUrl"]);
                                detail.defitem40 = PublicFuction.CNullToStr(dr["BillTypeName"]);
                                detail.defitem41 = PublicFuction.CNullToStr(dr["Fpqqlsh"]);
                                detail.defitem42 = PublicFuction.CNullToStr(dr["BillTaxNo"]);
                                detail.defitem43 = PublicFuction.CNullToStr(dr["BillIdentity"]);
                                detail.defitem45 = PublicFuction.CNullToStr(dr["RefBillNum"]);
                                // RefBillNum and RefCustomerCode are sent only in this branch.
                                detail.zyx19 = PublicFuction.CNullToStr(dr["RefCustomerCode"]);
                                detail_List.Add(detail);
                            }
                        }
                        main.receivdetail = detail_List;
                        mainList.Add(main);
                    }
                    postUrl = jsonS.Serialize(mainList).Replace(@"\u003e", ">");
                }

                // The base URL is parameter 30320002, entry 1, read over a connection to the
                // server that GetMainServer returns.
                DBAccessPageUrl dbAccess = new DBAccessPageUrl();
                string strConn = dbAccess.GetMainServer();
                SqlConnection conn_main = new SqlConnection(strConn);
                SystemParamValue sysValue = new SystemParamValue();
                string ApiUrl = sysValue.getParamValue(conn_main, "30320002", "1").ToString();

                // With an empty base URL nothing is posted and ResultStr stays empty, so the
                // method returns an empty ResultData without logging.
                if (!string.IsNullOrEmpty(ApiUrl))
                {
                    // The suffix uses the same VoucherType ranges as the payload, which keeps
                    // shape and endpoint in step. Every integer falls into exactly one of the
                    // three ranges.
                    if (VoucherType > 2 && VoucherType < 10)
                    {
                        ApiUrl = ApiUrl + "/addRecBillInfo";
                    }
                    else if (VoucherType <= 2)
                    {
                        ApiUrl = ApiUrl + "/addGatherBillInfo";
                    }
                    else if (VoucherType > 9)
                    {
                        ApiUrl = ApiUrl + "/createSubmitBill";
                    }

                    // The full request body is written to both logs before it is sent.
                    dbLog.LogMessage("推送财务数据到财务接口请求数据:" + postUrl);
                    new BelleRia.Ado.SystemOperationLog().add("推送财务数据到财务接口请求数据:" + postUrl);
                    ResultStr = DoHttpPost.DoPost(postUrl, ApiUrl);
                }
                if (PublicFuction.CNullToStr(ResultStr) != "")
                {
                    result = JsonConvert.DeserializeObject<ResultData>(ResultStr);
                    // A result of "0" with a non-empty success list means the post was accepted.
                    // Each returned batchno and pk pair is then written back through
                    // UpdateReceivePK together with VoucherNo.
                    if (PublicFuction.CNullToStr(result.result).Equals("0") && result.success.Count > 0)
                    {
                        for (int i = 0; i < result.success.Count; i++)
                        {
                            UpdateReceivePK(result.success[i].batchno, result.success[i].pk, VoucherNo);
                        }
                        new BelleRia.Ado.SystemOperationLog().add("推送财务数据到财务接口成功,postUrl:" + postUrl);
                        new BelleRia.Ado.SystemOperationLog().add("推送财务数据到财务接口成功,responseStr:" + ResultStr);

                        dbLog.LogMessage("推送财务数据到财务接口成功,postUrl:" + postUrl);
                        dbLog.LogMessage("推送财务数据到财务接口成功,responseStr:" + ResultStr);
                    }
                    else
                    if (PublicFuction.CNullToStr(result.result).Equals("1") && result.fail != null && result.fail.Count > 0)
                    {
                        // For result "1", fail entries that still carry a pk are written back the
                        // same way, and entries with an empty pk are skipped. This path logs the
                        // same success text as result "0".
                        for (int i = 0; i < result.fail.Count; i++)
                        {
                            if (PublicFuction.CNullToStr(result.fail[i].pk) != "")
                                UpdateReceivePK(result.fail[i].batchno, result.fail[i].pk, VoucherNo);
                        }
                        new BelleRia.Ado.SystemOperationLog().add("推送财务数据到财务接口成功,postUrl:" + postUrl);
                        new BelleRia.Ado.SystemOperationLog().add("推送财务数据到财务接口成功,responseStr:" + ResultStr);

                        dbLog.LogMessage("推送财务数据到财务接口成功,postUrl:" + postUrl);
                        dbLog.LogMessage("推送财务数据到财务接口成功,responseStr:" + ResultStr);
                    }
                    else
                    {
                        // Any other reply, including "0" with an empty success list, is only
                        // logged as a failure. The parsed ResultData is still returned for the
                        // caller to inspect.
                        new BelleRia.Ado.SystemOperationLog().add("推送财务数据到财务接口失败,postUrl:" + postUrl);
                        new BelleRia.Ado.SystemOperationLog().add("推送财务数据到财务接口失败,responseStr:" + ResultStr);
                        dbLog.LogMessage("推送财务数据到财务接口失败,postUrl:" + postUrl);
                        dbLog.LogMessage("推送财务数据到财务接口失败,responseStr:" + ResultStr);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Reads the login settings from parameter group 30320004: entries 2 to 5 give the user
        /// name, password, solution name and data-centre name, and entries 7 and 8 give the proxy
        /// host and port. It logs in through EASLoginProxyService and returns the session id as a
        /// string. Exceptions from the parameter reads or from login reach the caller.
        /// </summary>
        public string EASLogin()
        {
            string sessionId = "";
            SystemParamValue sysValue = new SystemParamValue();
            string proxyHost = PublicFuction.CNullToStr(sysValue.getParamValue("30320004", "7"));
            int proxyPort = PublicFuction.CNullToInt(sysValue.getParamValue("30320004", "8"));
            WSContext context = new WSContext();
            context.userName = PublicFuction.CNullToStr(sysValue.getParamValue("30320004", "2"));
            context.password = PublicFuction.CNullToStr(sysValue.getParamValue("30320004", "3"));
            context.slnName = PublicFuction.CNullToStr(sysValue.getParamValue("30320004", "4"));
            context.dcName = PublicFuction.CNullToStr(sysValue.getParamValue("30320004", "5"));

            EASLoginProxyService loginService = new EASLoginProxyService();
            WSContext result = loginService.login(context.userName, context.password, context.slnName, context.dcName, proxyHost, proxyPort);
            sessionId = PublicFuction.CNullToStr(result.sessionId);
            return sessionId;
        }
		
        /// <summary>
        /// Deletes a document in the external system by its source ID. It logs in first, then sends
        /// a serialised DeleteBySourceIdRequest to deleteBySourceId. It returns the success text,
        /// or the failure prefix followed by the service's message. If login gives no session id,
        /// only the login-failure message is returned and the service is not called.
        /// </summary>
        public string CancelVoucher_HX(string sourceBillId, string Sourcefunc) {
            string backstr = "删除失败:";
            
            // A new login is made on every call; no session is kept between calls.
            string sessionId = EASLogin();

            if (PublicFuction.CNullToStr(sessionId) == "")
            {
                backstr = "金蝶删除单据接口登录失败";
            }
            else
            {
                SystemParamValue sysValue = new SystemParamValue();
                //删除单据
                DeleteBySourceIdRequest delele = new DeleteBySourceIdRequest();
                delele.sourceBillId = sourceBillId;
                delele.sourceFunc = Sourcefunc; 
                delele.sourceSys = "208";
                WSserviceForBACSSrvProxyService wsForBAS = new WSserviceForBACSSrvProxyService();
                string deleResult = string.Empty;
                string jsonStr = string.Empty;

                jsonStr = JsonConvert.SerializeObject(delele);
                dbLog.LogMessage("金蝶删除单据接口请求:" + jsonStr);
                deleResult = wsForBAS.deleteBySourceId(jsonStr);
                dbLog.LogMessage("金蝶删除单据接口返回:" + deleResult);
                // A reply that is not a JSON object makes this line or the next one throw, and
                // nothing in this method catches it.
                DeleteBySourceIdResponse result = JsonConvert.DeserializeObject<DeleteBySourceIdResponse>(deleResult);
                if (result.success)
                {
                    backstr = "删除成功";

                    // After a successful delete, Sourcefunc "2081" calls the CancelVoucher_HX
                    // overload that takes an int with 0, and "2082" calls it with 1; other values
                    // do nothing more. That call's result is ignored, so backstr keeps the success
                    // text.
                    if(Sourcefunc== "2081")  CancelVoucher_HX(sourceBillId, 0);
                    if (Sourcefunc == "2082") CancelVoucher_HX(sourceBillId, 1);
                }
                else
                {
                    // On failure the service's message is appended to the failure prefix, and a
                    // null message adds nothing.
                    backstr += PublicFuction.CNullToStr(result.message);
                }
            }

            return backstr;
        }
    }

}
