/*
 * Builds debit-collection batches from unpaid charges, sends each batch detail to the payment
 * gateway, and settles the results back onto the charges. TrustPay queries eligible charges
 * grouped per card and house and splits them into headers holding at most a configured number of
 * details. It writes one detail row per group, then has UpdateKftRemittingBank total each header.
 * TrustPaySend later loads a batch, resolves its sub-database connection string and starts
 * AgentPayment in the background for each detail; AgentPayment stores KStatus 1 or 2 and a remark
 * per detail. TrustPayBack reads those statuses and applies them to the charges through the
 * RemittBankBack procedure, so it only reflects sends that have already finished.
 */
namespace WyglClass.Charge
{
    using BelleRia;
    using BelleRia.Ado;
    using BelleRia.Base;
    using BelleRia.Log;
    using com.abc.trustpay.client;
    using com.abc.trustpay.client.ebus;
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Data;
    using System.Data.SqlClient;
    using System.Text;

    public partial class ChargeRemittingBank : PaginationQuery
    {
        /// <summary>
        /// These are set once in the static constructor and shared by every instance. In this file
        /// the static conn is read only for the batch-size parameter; methods with their own conn
        /// parameter or local use that instead.
        /// </summary>
        private static string ConnectionString;
        private static SqlConnection conn;
        private static ILogger dbLog;
        private static SystemParamValue sp;

        /// <summary>
        /// Runs once before the class is first used. Any exception here, such as a failed decrypt,
        /// makes every later use of the type fail with a type-initialisation error.
        /// </summary>
        static ChargeRemittingBank()
        {
            ConnectionString = PublicFuction.Decrypt(ConfigurationSettings.AppSettings["ConnectionString"]);
            conn = new SqlConnection(ConnectionString);
            dbLog = new DBLogger();
            sp = new SystemParamValue();
        }

        public string TrustPay(string Condition, int Flag)
        {
            // This is the default result. The catch below replaces it with the exception message,
            // so callers get one string that is either this text or an error.
            string str_result = "托收单产生成功，请到回盘页面审核确认后发送托收单";
            // Batch number and submit date are both today's date, so every header created in one
            // call shares them.
            string batno = DateTime.Now.ToString("yyyyMMdd");
            string subdate = DateTime.Now.ToString("yyyyMMdd");
            long ID = 1L;
            long precinctID = 0L;
            // Reads the maximum number of details per header from a system parameter. A result of
            // 0 from CNullToInt falls back to 0x7d0, which is 2000 details.
            int num = PublicFuction.CNullToInt(sp.getParamValue(conn, "30350065", "10"));
            if (num == 0)
            {
                num = 0x7d0;
            }
            try
            {
                DataTable dtSource = null;
                // Only flag 5 builds the batches in this method. Every other flag hands the whole
                // job to a stored procedure and returns the success text; errors from that
                // procedure reach the catch and become the result instead.
                if (Flag == 5)
                {
                    dtSource = this.BindDataGroupByTrustPay5(Condition, Flag);
                }
                else
                {
                    this.BindDataGroupByTrustPayList(Condition, Flag);
                    return "托收单产生成功，请到回盘页面审核确认后发送托收单";
                }
                // An empty source creates no header, and the success text is still returned.
                if (dtSource.Rows.Count > 0)
                {
                    int row = 1;
                    // The precinct of the first source row is used for every header this call
                    // creates, whatever precinct later rows belong to.
                    precinctID = PublicFuction.CNullToInt64(dtSource.Rows[0]["PrecinctID"]);
                    // Each pass creates one header and moves up to num rows into it. Removing rows
                    // is what ends the loop. Example: 4500 rows with num 2000 give three headers
                    // with 2000, 2000 and 500 details, numbered 1 to 2000, 1 to 2000 and 1 to 500.
                    while (dtSource.Rows.Count > 0)
                    {
                        TrustPayEntity batchAcp = new TrustPayEntity();
                        batchAcp.totalmoney = 0M;
                        batchAcp.totalnum = 0;
                        batchAcp.batno = batno;
                        batchAcp.subdate = subdate;
                        // InsertTrustPay returns an empty table on any failure, which sends
                        // control to the else branch below.
                        DataTable dtTray = this.InsertTrustPay(batchAcp, precinctID, Flag);
                        if (dtTray.Rows.Count > 0)
                        {
                            ID = PublicFuction.CNullToInt64(dtTray.Rows[0]["ID"]);
                            row = 1;
                            // Walks from the last row backwards so that RemoveAt(i) never shifts a
                            // row still to be visited. Given the query's sort order, the last
                            // sorted row receives lstno 1.
                            for (int i = dtSource.Rows.Count - 1; i >= 0; i--)
                            {
                                // row is the next lstno in this header. Once it reaches num + 1
                                // the loop breaks, and the remaining rows wait for the next
                                // header.
                                if (row <= num)
                                {
                                    // This contract number is later sent as the order number by
                                    // AgentPayment and identifies the detail at the gateway.
                                    string contractno = GuidTo16String();
                                    BatchTrustPayDetailEntity batchAcpDetail = new BatchTrustPayDetailEntity();
                                    batchAcpDetail.contractno = contractno;
                                    batchAcpDetail.custbankno = PublicFuction.CNullToStr(dtSource.Rows[i]["Agrmno"]);
                                    batchAcpDetail.custaccno = PublicFuction.CNullToStr(dtSource.Rows[i]["BankCardID"]);
                                    batchAcpDetail.custaccname = PublicFuction.CNullToStr(dtSource.Rows[i]["BankCardName"]);
                                    batchAcpDetail.money = PublicFuction.CNullToDec(dtSource.Rows[i]["ShouldPaidBalance"]);
                                    batchAcpDetail.HouseID = PublicFuction.CNullToInt64(dtSource.Rows[i]["HouseID"]);
                                    batchAcpDetail.CertificateNo = PublicFuction.CNullToStr(dtSource.Rows[i]["CollectionNumber"]);
                                    batchAcpDetail.ChargeItemID = PublicFuction.CNullToInt64(dtSource.Rows[i]["ChargeItemID"]);
                                    // The source ID is max(a.ID) of the grouped charges, so one
                                    // representative remitting row is linked per detail.
                                    batchAcpDetail.RemittingID = PublicFuction.CNullToInt64(dtSource.Rows[i]["ID"]);
                                    batchAcpDetail.CalcDate = PublicFuction.CNullToStr(dtSource.Rows[i]["CalcDate"]);
                                    batchAcpDetail.RemittingBankDate = PublicFuction.CNullToDate(dtSource.Rows[i]["RemittingBankDate"]).ToString("yyyy-MM-dd");
                                    batchAcpDetail.lstno = row;
                                    // The return value is not checked. A detail whose insert fails
                                    // is still removed from the source and still uses up its
                                    // lstno.
                                    this.InsertBatchAcpDetail(batchAcpDetail, ID, Flag);
                                    row++;
                                    dtSource.Rows.RemoveAt(i);
                                }
                                else
                                {
                                    row = 1;
                                    break;
                                }
                            }
                            // Recomputes the header totals from the stored details, replacing the
                            // zero totals the header was created with.
                            this.UpdateKftRemittingBank(ID);
                        }
                        else
                        {
                            // No order came back, so no row was taken: stop rather than insert headers forever.
                            throw new Exception("托收单产生失败");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure stops the run at that point; headers and details already written are
                // left in place.
                str_result = ex.Message;
            }
            return str_result;
        }

        public void UpdateKftRemittingBank(long ID)
        {
            // Overwrites the header's totals with the sum of PayMoney and the count of its
            // details. Because the aggregate has no GROUP BY, it always yields one row: a header
            // with no details gets count 0 and a NULL total. The return code is ignored.
            string condition = string.Concat(new object[] { " update a set a.totalmoney=b.paymoney,a.totalNum=b.count from Wygl_Charge_KftRemittingBank  a with(nolock) inner join  (select SUM(paymoney) paymoney,COUNT(1) count from Wygl_Charge_KftRemittingBankDetail  with(nolock) where kftid=", ID, ") b on  a.ID=", ID });
            ReturnCode code = DataSource.Execute(condition, null);
        }

        /// <summary>
        /// Groups eligible charges by precinct, card, house, bank date and signing data, summing
        /// their balances into one row. Each row carries a fixed item name and ChargeItemID 0. It
        /// also requires non-empty Agrmno and CollectionNumber, and flag filters the signing type.
        /// </summary>
        public DataTable BindDataGroupByTrustPay(string BindCondition, int flag)
        {
            long num;
            string str2 = string.Empty;
            // GetWhereAddSql returns extra WHERE text and sets num. When num is above 0, the house
            // filter comes through #TempHouse, which is joined here and dropped at the end of the
            // batch.
            string sql = this.GetWhereAddSql(BindCondition, out num, 0);
            if (num > 0L)
            {
                str2 = "inner join #TempHouse hh on hh.ID=a.HouseID \r\n";
            }
            string str3 = this.GetCteSql(num) + "\r\n";
            // A charge qualifies when it is not manually paid, not yet in a batch (KftID=0), has a
            // positive balance, signed bank info and a charge detail. CalcDate is the text from
            // the earliest start date to the latest end date.
            string condition = ((((str3 + " Select p.ID as PrecinctID,sum(a.ShouldPaidBalance) ShouldPaidBalance,a.BankCardID, cb.BankCardName,cb.BankCode, a.RemittingBankDate,convert(varchar(10),min(a.CalcStartDate),120)+'至'+convert(varchar(10),max(a.CalcEndDate),120) as CalcDate,  a.HouseID,a.HouseName,cb.Agrmno,max(a.ID) ID,cb.CollectionNumber,'0406' as CommodityType,'物业管理费' as ChargeItemName,0 ChargeItemID  FROM Wygl_Charge_ChargeRemittingBank_View a  with (nolock)  " + str2) + " left join CRM_RoomInfo r  with (nolock) on r.HouseID = a.HouseID  left join CRM_HouseInfo p with (nolock) on p.ID=r.PrecinctID  left join wygl_Charge_Chargeitem e with (nolock) on e.ID=a.ChargeItemID  left join Wygl_Tenement_CustomerBankInfo cb with (nolock) on cb.CustomerID=a.CustomerID and cb.HouseID=a.HouseID where 1 = 1 and a.IsManualPaid = 0 and a.KftID=0 and a.ShouldPaidBalance>0 and cb.IsSigned=1 and cb.Agrmno!='' and cb.CollectionNumber!='' and a.ChargeDetailID>0  " + sql) + " and  cb.SignType=" + flag) + "  group by p.ID,a.BankCardID,cb.BankCardName,cb.BankCode,a.RemittingBankDate,a.HouseID,a.HouseName,cb.Agrmno,cb.CollectionNumber ") + " order by a.BankCardID,a.HouseID desc ";
            if (num > 0L)
            {
                condition = condition + "drop table #TempHouse \r\n";
            }
            DataTable dataTableSource = new DataTable();
            ReturnCode code = DataSource.Query(condition, null, dataTableSource);
            // A Query code of zero or below counts as failure and is raised with the procedure's
            // summary.
            if (code.Code <= 0)
            {
                throw new Exception(code.Summary);
            }
            return dataTableSource;
        }

        /// <summary>
        /// Leaves batch building entirely to the stored procedure, passing the condition
        /// parameters, the flag and the current user. Only a negative code is raised; zero counts
        /// as success here.
        /// </summary>
        public void BindDataGroupByTrustPayList(string BindCondition, int flag)
        {
            try
            {
                ParameterList parameterList = new ParameterList();
                parameterList = this.GetWhereAddSql(BindCondition, parameterList);
                parameterList.addParameter("@Flag", SqlDbType.Int, 0, flag);
                parameterList.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
                ReturnCode code = DataSource.RunProc("Wygl_Charge_BindDataGroupByTrustPayList", parameterList);
                parameterList.clareParameters();
                if (code.Code < 0)
                {
                    throw new Exception(code.Summary);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same query as BindDataGroupByTrustPay, but it also groups by charge item, giving one row
        /// per item with its real name and ID. It drops the non-empty Agrmno and CollectionNumber
        /// checks. TrustPay uses it for flag 5.
        /// </summary>
        public DataTable BindDataGroupByTrustPay5(string BindCondition, int flag)
        {
            long num;
            string str2 = string.Empty;
            string sql = this.GetWhereAddSql(BindCondition, out num, 0);
            if (num > 0L)
            {
                str2 = "inner join #TempHouse hh on hh.ID=a.HouseID \r\n";
            }
            string str3 = this.GetCteSql(num) + "\r\n";
            string condition = ((((str3 + " Select p.ID as PrecinctID,sum(a.ShouldPaidBalance) ShouldPaidBalance,a.BankCardID, cb.BankCardName,cb.BankCode, a.RemittingBankDate,convert(varchar(10),min(a.CalcStartDate),120)+'至'+convert(varchar(10),max(a.CalcEndDate),120) as CalcDate,  a.HouseID,a.HouseName,cb.Agrmno,max(a.ID) ID,cb.CollectionNumber,'0406' as CommodityType,e.ChargeItemName,a.ChargeItemID  FROM Wygl_Charge_ChargeRemittingBank_View a  with (nolock)  " + str2) + " left join CRM_RoomInfo r  with (nolock) on r.HouseID = a.HouseID  left join CRM_HouseInfo p with (nolock) on p.ID=r.PrecinctID  left join wygl_Charge_Chargeitem e with (nolock) on e.ID=a.ChargeItemID  left join Wygl_Tenement_CustomerBankInfo cb with (nolock) on cb.CustomerID=a.CustomerID and cb.HouseID=a.HouseID where 1 = 1 and a.IsManualPaid = 0 and a.KftID=0 and a.ShouldPaidBalance>0 and cb.IsSigned=1  and a.ChargeDetailID>0  " + sql) + " and  cb.SignType=" + flag) + "  group by p.ID,a.BankCardID,cb.BankCardName,cb.BankCode,a.RemittingBankDate,a.HouseID,a.HouseName,cb.Agrmno,cb.CollectionNumber,e.ChargeItemName,a.ChargeItemID ") + " order by a.BankCardID,a.HouseID desc ";
            if (num > 0L)
            {
                condition = condition + "drop table #TempHouse \r\n";
            }
            DataTable dataTableSource = new DataTable();
            ReturnCode code = DataSource.Query(condition, null, dataTableSource);
            if (code.Code <= 0)
            {
                throw new Exception(code.Summary);
            }
            return dataTableSource;
        }

        public DataTable InsertTrustPay(TrustPayEntity batchAcp, long PrecinctID, int flag)
        {
            DataTable dtSource = new DataTable();
            try
            {
                ParameterList parameterList = new ParameterList();
                parameterList.addParameter("@HouseID", SqlDbType.BigInt, 0, PrecinctID);
                parameterList.addParameter("@SubDate", SqlDbType.VarChar, 0, batchAcp.subdate);
                parameterList.addParameter("@BatNo", SqlDbType.VarChar, 0, batchAcp.batno);
                parameterList.addParameter("@CorpNo", SqlDbType.VarChar, 0, batchAcp.corpno);
                parameterList.addParameter("@FeeItem", SqlDbType.VarChar, 0, batchAcp.feeitem);
                parameterList.addParameter("@BankNo", SqlDbType.VarChar, 0, batchAcp.bankno);
                parameterList.addParameter("@TotalNum", SqlDbType.Int, 10, batchAcp.totalnum);
                parameterList.addParameter("@TotalMoney", SqlDbType.Decimal, 0, batchAcp.totalmoney);
                parameterList.addParameter("@BankType", SqlDbType.Int, 0, flag);
                parameterList.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
                ReturnCode code = DataSource.RunProc("Charge_InsertKftRemittingBank", parameterList, dtSource);
                parameterList.clareParameters();
            }
            catch (Exception)
            {
            }
            return dtSource;
        }

        /// <summary>
        /// Returns the first column of the first row the procedure yields. It returns 0 when there
        /// is no row or an exception occurs.
        /// </summary>
        public int InsertBatchAcpDetail(BatchTrustPayDetailEntity batchAcp, long ID, int flag)
        {
            int num = 0;
            try
            {
                DataTable dtSource = new DataTable();
                ParameterList parameterList = new ParameterList();
                parameterList.addParameter("@ID", SqlDbType.BigInt, 0, ID);
                parameterList.addParameter("@Lstno", SqlDbType.Int, 0, batchAcp.lstno);
                parameterList.addParameter("@ContractNo", SqlDbType.VarChar, 0, batchAcp.contractno);
                parameterList.addParameter("@CustBankno", SqlDbType.VarChar, 0, batchAcp.custbankno);
                parameterList.addParameter("@CustaccNo", SqlDbType.VarChar, 0, batchAcp.custaccno);
                parameterList.addParameter("@CustaccName", SqlDbType.VarChar, 0, batchAcp.custaccname);
                parameterList.addParameter("@PayMoney", SqlDbType.Decimal, 0, batchAcp.money);
                parameterList.addParameter("@RemittingID", SqlDbType.Int, 0, batchAcp.RemittingID);
                parameterList.addParameter("@HouseID", SqlDbType.BigInt, 0, batchAcp.HouseID);
                parameterList.addParameter("@CertificateNo", SqlDbType.VarChar, 0, batchAcp.CertificateNo);
                parameterList.addParameter("@ChargeItemID", SqlDbType.BigInt, 0, batchAcp.ChargeItemID);
                parameterList.addParameter("@CalcDate", SqlDbType.VarChar, 0, batchAcp.CalcDate);
                parameterList.addParameter("@RemittingBankDate", SqlDbType.VarChar, 0, batchAcp.RemittingBankDate);
                parameterList.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
                ReturnCode code = DataSource.RunProc("Charge_InsertKftRemittingBankDetail", parameterList, dtSource);
                parameterList.clareParameters();
                if (dtSource.Rows.Count > 0)
                {
                    num = PublicFuction.CNullToInt(dtSource.Rows[0][0]);
                }
            }
            catch (Exception)
            {
            }
            return num;
        }

        /// <summary>
        /// Tables[0] of the loaded set is the header and Tables[1] the details. The fixed success
        /// text is returned as soon as the sends are started, so the real outcome only appears
        /// later in each detail's KStatus and Remark.
        /// </summary>
        public string TrustPaySend(long ID)
        {
            string trustPaySend = "发送成功";
            List<SzfsWebserviceV2Api.Entity.BatchTrnDetailEntity> batchTrnDetails = new List<SzfsWebserviceV2Api.Entity.BatchTrnDetailEntity>();
            DataSet dsBatchAcp = this.SearchBatchAcpDetail(ID);
            if ((dsBatchAcp != null) && (dsBatchAcp.Tables.Count > 0))
            {
                DataTable dtBatAcpDetail = dsBatchAcp.Tables[1];
                DataTable dtBatAcp = dsBatchAcp.Tables[0];
                if ((dtBatAcpDetail.Rows.Count > 0) && (dtBatAcp.Rows.Count > 0))
                {
                    // The header's DBID selects the sub-database, and the same connection string
                    // is used for every detail in the batch.
                    string connString = SubConnStringRouteByDBID(PublicFuction.CNullToStr(dtBatAcp.Rows[0]["DBID"]));
                    for (int i = 0; i < dtBatAcpDetail.Rows.Count; i++)
                    {
                        // dr and batno are declared inside the loop, so each delegate captures its
                        // own row rather than the last one.
                        DataRow dr = dtBatAcpDetail.Rows[i];
                        string batno = PublicFuction.CNullToStr(dtBatAcp.Rows[0]["BatNo"]);
                        // BeginInvoke runs AgentPayment on a thread-pool thread. Nothing waits for
                        // it, so the details of a batch are sent concurrently and in no fixed
                        // order.
                        new Action(delegate
                        {
                            this.AgentPayment(dr, batno, connString, SystemUsers.UserID);
                        }).BeginInvoke(null, null);
                    }
                }
            }
            return trustPaySend;
        }

        /// <summary>
        /// Sets one detail's status, remark, contract number, update time and user. A null remark
        /// or contract number is stored as empty, and a negative result code is raised.
        /// </summary>
        public void TrustPayFail(SqlConnection conn, long ID, string Remark, int KStatus, string ContractNo)
        {
            try
            {
                ParameterList parameterList = new ParameterList();
                parameterList.addParameter("@ContractNo", SqlDbType.VarChar, 0, ContractNo ?? string.Empty);
                parameterList.addParameter("@Remark", SqlDbType.VarChar, 0, Remark ?? string.Empty);
                string condition = string.Concat(new object[] { "  update Wygl_Charge_KftRemittingBankDetail  set KStatus=", KStatus, ", UpdateTime=Getdate(),ContractNo=@ContractNo,UpdateUserID=", SystemUsers.UserID, ",Remark=@Remark  where ID=", ID });
                ReturnCode code = DataSource.Execute(conn, condition, parameterList);
                if (code.Code < 0)
                {
                    throw new Exception(code.Summary);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same update without the contract number; the result and any exception are ignored.
        /// </summary>
        public void TrustPayFail(SqlConnection conn, long ID, string Remark, int KStatus)
        {
            try
            {
                ParameterList parameterList = new ParameterList();
                parameterList.addParameter("@Remark", SqlDbType.VarChar, 0, Remark ?? string.Empty);
                string condition = string.Concat(new object[] { "  update Wygl_Charge_KftRemittingBankDetail  set KStatus=", KStatus, ", UpdateTime=Getdate(),UpdateUserID=", SystemUsers.UserID, ",Remark=@Remark  where ID=", ID });
                ReturnCode code = DataSource.Execute(conn, condition, parameterList);
            }
            catch (Exception)
            {
            }
        }

        // The status and remark of every detail of batch ID, in the batch's own database.
        public void TrustPayFail3(string connString, long ID, string Remark, int KStatus)
        {
            try
            {
                ParameterList parameterList = new ParameterList();
                parameterList.addParameter("@Remark", SqlDbType.VarChar, 0, Remark ?? string.Empty);
                string condition = string.Concat(new object[] { "  update Wygl_Charge_KftRemittingBankDetail  set KStatus=", KStatus, ", UpdateTime=Getdate(),UpdateUserID=", SystemUsers.UserID, ",Remark=@Remark  where KftID=", ID });
                // connString is decrypted before use, as AgentPayment does with the string from
                // SubConnStringRouteByDBID.
                ReturnCode code = DataSource.Execute(new SqlConnection(PublicFuction.Decrypt(connString)), condition, parameterList);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only delegates, so it behaves exactly like TrustPayFail3.
        /// </summary>
        public void TrustPayFail4(string connString, long ID, string Remark, int KStatus)
        {
            this.TrustPayFail3(connString, ID, Remark, KStatus);
        }

        /// <summary>
        /// Updates one detail through DataSource's default connection rather than a given one;
        /// failures are ignored.
        /// </summary>
        public void TrustPayFail(long ID, string Remark, int KStatus)
        {
            try
            {
                ParameterList parameterList = new ParameterList();
                parameterList.addParameter("@Remark", SqlDbType.VarChar, 0, Remark ?? string.Empty);
                string condition = string.Concat(new object[] { "  update Wygl_Charge_KftRemittingBankDetail  set KStatus=", KStatus, ", UpdateTime=Getdate(),UpdateUserID=", SystemUsers.UserID, ",Remark=@Remark  where ID=", ID });
                ReturnCode code = DataSource.Execute(condition, parameterList);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads the configured connection string and decrypts it to query the routing table, then
        /// returns the stored ConnString as it is, leaving decryption to the caller. It returns an
        /// empty string when no row matches the DBID.
        /// </summary>
        private string SubConnStringRouteByDBID(string DBID)
        {
            string decrypt = PublicFuction.Decrypt(ConfigurationSettings.AppSettings["ConnectionString"].ToString());
            SqlConnection conn = new SqlConnection(decrypt);
            string connString = "";
            SqlConnection conn2 = conn;
            string strSQL = "SELECT ConnString FROM Wygl_System_SubConnConfig  with(nolock) WHERE DBID=@DBID";
            ParameterList parameterList = new ParameterList();
            parameterList.addParameter("@DBID", SqlDbType.VarChar, 0, DBID);
            DataTable dtSource = new DataTable();
            DataSource.Query(conn2, strSQL, parameterList, dtSource);
            if ((dtSource != null) && (dtSource.Rows.Count > 0))
            {
                connString = PublicFuction.CNullToStr(dtSource.Rows[0]["ConnString"]);
            }
            return connString;
        }

        /// <summary>
        /// Builds one gateway request from a detail row, logs its JSON both to dbLog and to the
        /// sub-database, posts it, and records the outcome on that detail through conn.
        /// </summary>
        public void AgentPayment(DataRow dr, string batno, string connString, long UserID)
        {
            SqlConnection conn = new SqlConnection(PublicFuction.Decrypt(connString));
            try
            {
                AgentPaymentRequest request = new AgentPaymentRequest();
                request.dicRequest["OrderDate"] = DateTime.Now.ToString("yyyy/MM/dd");
                request.dicRequest["OrderTime"] = DateTime.Now.ToString("HH:mm:ss");
                request.dicRequest["OrderNo"] = PublicFuction.CNullToStr(dr["ContractNo"]);
                request.dicRequest["AgentSignNo"] = PublicFuction.CNullToStr(dr["CustBankno"]);
                request.dicRequest["CardNo"] = PublicFuction.CNullToStr(dr["CustaccNo"]);
                request.dicRequest["CurrencyCode"] = "156";
                request.dicRequest["Amount"] = PublicFuction.CNullToStr(dr["PayMoney"]);
                request.dicRequest["CertificateNo"] = PublicFuction.CNullToStr(dr["CertificateNo"]);
                request.dicRequest["InstallmentMark"] = "0";
                // An empty commodity type on the row falls back to the same code the batch query
                // writes.
                request.dicRequest["CommodityType"] = (PublicFuction.CNullToStr(dr["CommodityType"]) == "") ? "0406" : PublicFuction.CNullToStr(dr["CommodityType"]);
                request.dicRequest["PaymentLinkType"] = "1";
                request.dicRequest["ExpiredDate"] = "60";
                request.dicRequest["MerchantRemarks"] = PublicFuction.CNullToStr(dr["HouseName"]);
                request.dicRequest["IsBreakAccount"] = "0";
                Dictionary<string, string> dicOrderInfo = new Dictionary<string, string>();
                dicOrderInfo["ProductName"] = PublicFuction.CNullToStr(dr["ChargeItemName"]);
                // A single order-item entry under key 1 carries the charge item name as the
                // product name.
                request.dic.Add(1, dicOrderInfo);
                string jsonRequestData = Newtonsoft.Json.JsonConvert.SerializeObject(request, Newtonsoft.Json.Formatting.None);
                dbLog.LogMessage("农行托收请求[" + batno + "]序号[" + PublicFuction.CNullToStr(dr["Lstno"]) + "]:" + jsonRequestData);
                this.addLog(conn, "农行托收请求[" + batno + "]序号[" + PublicFuction.CNullToStr(dr["Lstno"]) + "]:" + jsonRequestData, UserID);
                JSON json = request.postJSONRequest();
                StringBuilder sbRetAll = new StringBuilder("");
                string ReturnCode = json.GetKeyValue("ReturnCode");
                string ErrorMessage = json.GetKeyValue("ErrorMessage");
                // Return code "0000" stores KStatus 1 and any other code stores 2. The remark
                // takes the form "[Lstno]ErrorMessage[ReturnCode]", for example "[7]msg[E1]".
                // Those brackets are what TrustPayBack uses to tell a gateway failure from an
                // exception.
                if (ReturnCode.Equals("0000"))
                {
                    this.TrustPayFail(conn, PublicFuction.CNullToInt64(dr["ID"]), "[" + PublicFuction.CNullToStr(dr["Lstno"]) + "]" + ErrorMessage + "[" + ReturnCode + "]", 1);
                }
                else
                {
                    this.TrustPayFail(conn, PublicFuction.CNullToInt64(dr["ID"]), "[" + PublicFuction.CNullToStr(dr["Lstno"]) + "]" + ErrorMessage + "[" + ReturnCode + "]", 2);
                }
            }
            catch (Exception ex)
            {
                // An exception also stores KStatus 2, but the remark is only the exception text.
                // TrustPayBack counts such a detail as an exception instead of a failure unless
                // that text happens to contain both brackets.
                this.TrustPayFail(conn, PublicFuction.CNullToInt64(dr["ID"]), ex.Message, 2);
            }
        }

        /// <summary>
        /// Applies one detail's result to its remitting charge through the TrustPay back procedure,
        /// using the current user. A negative code is raised, and KftDetailID defaults to 0.
        /// </summary>
        public void RemittBankBack(long KftID, long RemittingID, string ReceiveMessage, int KStatus, decimal bankBackBalance, int BankType, long KftDetailID = 0L)
        {
            DataTable dtSource = new DataTable();
            ParameterList parameterList = new ParameterList();
            try
            {
                parameterList.addParameter("@RemittingID", SqlDbType.BigInt, 0, RemittingID);
                parameterList.addParameter("@KftID", SqlDbType.BigInt, 0, KftID);
                parameterList.addParameter("@ReceiveMessage", SqlDbType.VarChar, 0, ReceiveMessage);
                parameterList.addParameter("@KStatus", SqlDbType.Int, 0, KStatus);
                parameterList.addParameter("@BankBackBalance", SqlDbType.Decimal, 0, bankBackBalance);
                parameterList.addParameter("@BankType", SqlDbType.Int, 0, BankType);
                parameterList.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
                parameterList.addParameter("@KftDetailID", SqlDbType.BigInt, 0, KftDetailID);
                ReturnCode code = DataSource.RunProc("Charge_RemittingBankBackByTrustPay", parameterList, dtSource);
                if (code.Code < 0)
                {
                    throw new Exception(code.Summary);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same procedure run on a given connection with an explicit user ID, and without a
        /// KftDetailID. Its result and any exception are ignored.
        /// </summary>
        public void RemittBankBack(SqlConnection conn, long KftID, long RemittingID, string ReceiveMessage, int KStatus, decimal bankBackBalance, int BankType, long UserID)
        {
            DataTable dtSource = new DataTable();
            ParameterList parameterList = new ParameterList();
            try
            {
                parameterList.addParameter("@RemittingID", SqlDbType.BigInt, 0, RemittingID);
                parameterList.addParameter("@KftID", SqlDbType.BigInt, 0, KftID);
                parameterList.addParameter("@ReceiveMessage", SqlDbType.VarChar, 0, ReceiveMessage);
                parameterList.addParameter("@KStatus", SqlDbType.Int, 0, KStatus);
                parameterList.addParameter("@BankBackBalance", SqlDbType.Decimal, 0, bankBackBalance);
                parameterList.addParameter("@BankType", SqlDbType.Int, 0, BankType);
                parameterList.addParameter("@UserID", SqlDbType.BigInt, 0, UserID);
                ReturnCode code = DataSource.RunProc(conn, "Charge_RemittingBankBackByTrustPay", parameterList, dtSource);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Uses a separate procedure keyed by the detail ID instead of a remitting ID; a negative
        /// code is raised.
        /// </summary>
        public void RemittBankBack5(long KftID, string ReceiveMessage, int KStatus, decimal bankBackBalance, int BankType, long KftDetailID)
        {
            DataTable dtSource = new DataTable();
            ParameterList parameterList = new ParameterList();
            try
            {
                parameterList.addParameter("@KftDetailID", SqlDbType.BigInt, 0, KftDetailID);
                parameterList.addParameter("@KftID", SqlDbType.BigInt, 0, KftID);
                parameterList.addParameter("@ReceiveMessage", SqlDbType.VarChar, 0, ReceiveMessage);
                parameterList.addParameter("@KStatus", SqlDbType.Int, 0, KStatus);
                parameterList.addParameter("@BankBackBalance", SqlDbType.Decimal, 0, bankBackBalance);
                parameterList.addParameter("@BankType", SqlDbType.Int, 0, BankType);
                parameterList.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
                ReturnCode code = DataSource.RunProc("Charge_RemittingBankBackByTrustPay5", parameterList, dtSource);
                if (code.Code < 0)
                {
                    throw new Exception(code.Summary);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Settles a batch from its stored detail statuses and returns counts of success, failure
        /// and exception.
        /// </summary>
        public string TrustPayBack(long ID, int BankType)
        {
            string str = "";
            int num = 0;
            int num2 = 0;
            int num3 = 0;
            DataTable dtSource = new DataTable();
            ParameterList parameterList = new ParameterList();
            parameterList.addParameter("@ID", SqlDbType.BigInt, 0, ID);
            // The inner join keeps only details that some remitting row points to through
            // KftDetailID. A detail linked from several rows is processed once per row, and the
            // counts are per joined row.
            string strSQL = "    SELECT a.*,b.ID as RemittingID  FROM Wygl_Charge_KftRemittingBankDetail a  WITH(nolock)   inner join Wygl_Charge_ChargeRemittingBank b  WITH(nolock) on a.ID=b.KftDetailID  WHERE a.KftID=@ID order by Lstno ";
            DataSource.Query(strSQL, parameterList, dtSource);
            if (dtSource.Rows.Count > 0)
            {
                for (int i = 0; i < dtSource.Rows.Count; i++)
                {
                    string str3 = PublicFuction.CNullToStr(dtSource.Rows[i]["Remark"]);
                    int num6 = PublicFuction.CNullToInt(dtSource.Rows[i]["KStatus"]);
                    decimal bankBackBalance = PublicFuction.CNullToDec(dtSource.Rows[i]["PayMoney"]);
                    long num8 = PublicFuction.CNullToInt64(dtSource.Rows[i]["RemittingID"]);
                    long kftID = PublicFuction.CNullToInt64(dtSource.Rows[i]["KftID"]);
                    string kftDetailID = dtSource.Rows[i]["ID"].ToString();
                    // Status 2 with a bracketed gateway remark is sent back as a failure. Status 2
                    // without brackets is only counted as an exception. Status 3 is settled as a
                    // success. Every other status, such as 0 or 1, is skipped.
                    if (num6 == 2)
                    {
                        if (str3.Contains("[") && str3.Contains("]"))
                        {
                            this.RemittBankBack(kftID, num8, str3, 2, bankBackBalance, BankType, 0L);
                            num3++;
                        }
                        else
                        {
                            num++;
                        }
                    }
                    else if (num6 == 3)
                    {
                        // Settlement runs before the back procedure. There is no catch here, so an
                        // exception from either call ends the method, leaving earlier rows already
                        // applied.
                        this.UpdateSettle(kftDetailID);
                        this.RemittBankBack(kftID, num8, str3, 3, bankBackBalance, BankType, 0L);
                        num2++;
                    }
                }
            }
            // Example: rows with KStatus 3, KStatus 2 with remark "[1]x[E1]", and KStatus 2 with
            // remark "timeout" give success 1, failure 1, exception 1.
            return ("回盘完成:成功" + num2 + ",失败" + num3 + ",异常" + num);
        }
    }
}
