/*
 * Looks up and generates accounting vouchers for the charge module: resolving an account-set code
 * for a house, fetching JSON detail data over HTTP, listing and paging vouchers, and running the
 * procedures that create them. GetResonseData depends on GetPostData, which posts to the URL and
 * hands back the raw text. The list and detail methods all follow one pattern: they copy filter
 * values out of a Hashtable into a ParameterList, run a stored procedure, and read rows from the
 * first result table and the total count from the second. The voucher-generating methods return
 * only the procedure's ReturnCode, and a system parameter decides which procedure they call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using BelleRia.Ado;
using BelleRia.Base;
using BelleRia.Log;
using BelleRia;
using Newtonsoft.Json;
using System.Collections;

namespace WyglClass.Charge
{
    public partial class ExportUFIDAForWygl
    {
        /// <summary>
        /// 获取NC账套代码接口
        /// </summary>
        /// <returns></returns>
        public static string GetNcCode(long houseID)
        {
            // Stays empty when the query yields nothing usable, so callers get an empty string
            // instead of a code.
            string ncCode = string.Empty;

            // The house ID is the only value passed into the script; everything else is derived
            // inside the SQL batch.
            ParameterList hash = new ParameterList();
            hash.addParameter("@HouseID", SqlDbType.BigInt, 0, houseID);

            System.Text.StringBuilder sbSQL = new System.Text.StringBuilder();
            // @NCCode and @FatherDepartmentID start as '' rather than NULL because the WHILE and
            // IF tests compare them with ''. A NULL would make those comparisons unknown, and
            // every fallback step would be skipped.
            sbSQL.AppendLine("DECLARE @DepID VARCHAR(100),@FatherDepartmentID VARCHAR(100),@NCCode VARCHAR(200),@PrecinctID BIGINT");
            sbSQL.AppendLine("SELECT @NCCode='',@FatherDepartmentID=''");
            // Builds a path string by dropping the first character of AncestorID and appending the
            // house's own ID, then takes the element at index 2 after splitting on '|'. For
            // example, AncestorID '|1|5|' with ID 9 gives '1|5|9'. The element chosen this way is
            // used as the precinct.
            sbSQL.AppendLine("SELECT @PrecinctID=dbo.Get_StrArrayStrOfIndex(substring(AncestorID,2,len(AncestorID)-1)+convert(varchar(10),ID),'|',2) from CRM_HouseInfo WITH(NOLOCK) where ID = @HouseID");
            // Reads the department and its parent from the precinct's row, not the house's row, so
            // every house under one precinct resolves the same way.
            sbSQL.AppendLine("SELECT @DepID=b.DepartmentID,@FatherDepartmentID=FatherDepartmentID FROM dbo.CRM_HouseInfo a");
            sbSQL.AppendLine("LEFT JOIN dbo.System_Department b WITH(NOLOCK) ON a.DepartmentID=b.ID WHERE a.ID=@PrecinctID");
            // First attempt is a department-level 'company' setting, marked by PrecinctID=0. If no
            // row matches, SELECT leaves @NCCode at ''.
            sbSQL.AppendLine("SELECT @NCCode=AttributeValue from Wygl_Charge_UfinterfaceForPrecinct WITH(NOLOCK) WHERE AttributeKey='company' and DepartmentID = @DepID AND PrecinctID=0");
            // Climbs the department hierarchy one parent at a time until a code is found or there
            // is no parent left.
            sbSQL.AppendLine("WHILE(@NCCode='' AND @FatherDepartmentID<>'')");
            sbSQL.AppendLine("BEGIN");
            sbSQL.AppendLine("     SELECT @NCCode=AttributeValue from Wygl_Charge_UfinterfaceForPrecinct WITH(NOLOCK)");
            sbSQL.AppendLine("     WHERE AttributeKey='company' and DepartmentID = @FatherDepartmentID AND PrecinctID=0");
            // When no department row matches, this subquery assigns NULL. NULL<>'' is not true, so
            // the loop stops after that pass.
            sbSQL.AppendLine("     SET @FatherDepartmentID=(SELECT TOP 1 FatherDepartmentID FROM dbo.System_Department WITH(NOLOCK) WHERE DepartmentID=@FatherDepartmentID)");
            sbSQL.AppendLine("END");
            sbSQL.AppendLine("IF(@NCCode='')");
            sbSQL.AppendLine("BEGIN");
            // Second fallback is a setting stored directly against the precinct, with no
            // department involved.
            sbSQL.AppendLine("     SELECT @NCCode=AttributeValue from Wygl_Charge_UfinterfaceForPrecinct WITH(NOLOCK) WHERE AttributeKey='company' and PrecinctID = @PrecinctID");
            sbSQL.AppendLine("END");
            sbSQL.AppendLine("IF(@NCCode='')");
            sbSQL.AppendLine("BEGIN");
            // Last fallback is the global row, which has PrecinctID 0 and an empty or NULL
            // DepartmentID.
            sbSQL.AppendLine("     SELECT @NCCode=AttributeValue from Wygl_Charge_UfinterfaceForPrecinct WITH(NOLOCK)WHERE AttributeKey='company' and PrecinctID = 0 AND ISNULL(DepartmentID,'')=''");
            sbSQL.AppendLine("END");
            // Returns one single-column row. Its value is '' when all four lookups fail.
            sbSQL.AppendLine("SELECT @NCCode");

            DataTable dt = new DataTable();
            DataSource.Query(sbSQL.ToString(), hash, dt);
            if (dt != null)
            {
                // Only the first cell of the first row is read; it is converted through CNullToStr
                // before it is returned.
                ncCode = PublicFuction.CNullToStr(dt.Rows[0][0]);
            }
            return ncCode;
        }

        /// <summary>
        /// Posts to the URL through GetPostData, deserializes the JSON into ResponseData, and
        /// returns its data list only if the response reports success. In every other case the
        /// caller gets the empty list created here.
        /// </summary>
        public static List<DetailData> GetResonseData(string url)
        {
            string timeStamp = System.DateTime.Now.ToString("yyyyMMdd");

            string strResult = string.Empty;
            List<DetailData> detailData = new List<DetailData>();
            // An empty result from GetPostData, whether from an empty reply or a caught exception,
            // skips deserialization completely.
            strResult = GetPostData(url);
            if (!string.IsNullOrEmpty(strResult))
            {
                ResponseData objResponse = (ResponseData)Newtonsoft.Json.JsonConvert.DeserializeObject(strResult, typeof(ResponseData));
                // Success is accepted through either of two flag fields, issuccess or
                // issuccessful. The match against "Y" is an ordinal, case-sensitive comparison, so
                // "y" counts as failure.
                if (PublicFuction.CNullToStr(objResponse.issuccess).Equals("Y") || PublicFuction.CNullToStr(objResponse.issuccessful).Equals("Y"))
                {
                    detailData = objResponse.data;
                }
                else
                {
                    // A response that was received but not flagged successful is only logged; the
                    // method still returns the empty list.
                    dbLog.LogMessage("获取不到NC接口数据(GetPostData),dada为空,Url:" + url);
                }
            }

            return detailData;
        }

        /// <summary>
        /// 获得NC接口JSON格式数据
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string GetPostData(string url)
        {
            // Sends an empty body to the URL and returns the raw response text. A null or empty
            // reply becomes "" after a log entry.
            string strResult = " ";

            strResult = BelleRia.Base.DoHttpPost.DoPost("", url);
            try
            {
                if (String.IsNullOrEmpty(strResult))
                {
                    dbLog.LogMessage("获取不到NC接口数据(GetPostData),URL=" + url);
                    return "";

                }
                // The URL is logged on successful calls as well, so each request shows up in the
                // log.
                dbLog.LogMessage("NC接口数据访问地址URL:" + url);
            }
            catch (Exception ex)
            {
                // The result is cleared before the log call, so the message records an empty
                // result string next to the URL and exception.
                strResult = "";
                dbLog.LogException("NC接口数据(GetPostData)：" + strResult + ",url=" + url, ex);
            }

            return strResult;
        }

        /// <summary>
        /// 获取凭证列表
        /// </summary>
        /// <param name="PageSize"></param>
        /// <param name="CurrentPage"></param>
        /// <param name="ht"></param>
        /// <param name="total"></param>
        /// <returns></returns>
        public DataTable GetVoucherList_ForHX(int PageSize, int CurrentPage, Hashtable ht, out int total)
        {
            // total stays 0 unless the procedure returns a second result table to read the count
            // from.
            total = 0;
            DataTable dt = new DataTable();

            ParameterList hash = new ParameterList();
            // Each filter is read from ht by a fixed key name. A caller must use exactly these
            // keys, or the filter is sent with whatever value the converter gives for a missing
            // entry.
            hash.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(ht["PrecinctID"]));
            hash.addParameter("@PaidBeginDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["PaidBeginDate"]));
            hash.addParameter("@PaidEndDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["PaidEndDate"]));
            hash.addParameter("@SendStatus", SqlDbType.Int, 0, PublicFuction.CNullToInt(ht["SendStatus"]));
            hash.addParameter("@ItemClassID", SqlDbType.Int, 0, PublicFuction.CNullToInt(ht["ItemClassID"]));
            hash.addParameter("@SquareTypeID", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(ht["SquareTypeID"]));
            hash.addParameter("@ChargeItemID", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(ht["ChargeItemID"]));
            hash.addParameter("@CalcStartDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["CalcStartDate"]));
            hash.addParameter("@CalcEndDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["CalcEndDate"]));
            hash.addParameter("@BeginClosingDay", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["BeginClosingDay"]));
            hash.addParameter("@EndClosingDay", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["EndClosingDay"]));
            hash.addParameter("@VoucherNo", SqlDbType.VarChar, 100, PublicFuction.CNullToStr(ht["VoucherNo"]));
            hash.addParameter("@VoucherType", SqlDbType.Int, 4, PublicFuction.CNullToInt(ht["VoucherType"]));
            // Paging is done inside the stored procedure; this method passes the page size and
            // page number straight through.
            hash.addParameter("@PageSize", SqlDbType.Int, 0, PageSize);
            hash.addParameter("@CurrentPage", SqlDbType.Int, 0, CurrentPage);
            // The current user's ID goes to the procedure with every query, along with the
            // filters.
            hash.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);

            DataSet dsComboBox = new DataSet();
            // The procedure is expected to return two tables: table 0 holds the page of voucher
            // rows and table 1 holds the overall row count in its first cell.
            ReturnCode rc = DataSource.RunProc("Charge_UFIDA_VoucherList_HX", hash, dsComboBox);

            if (dsComboBox != null)
            {
                // The count comes from the first cell of the second table and is independent of
                // how many rows this page holds.
                total = PublicFuction.CNullToInt(dsComboBox.Tables[1].Rows[0][0]);
            }

            // Only the page rows are returned; the count goes back through the out parameter.
            return dsComboBox.Tables[0];

        }

        /// <summary>
        /// 根据查询条件获取单据列表
        /// </summary>
        /// <param name="PageSize"></param>
        /// <param name="CurrentPage"></param>
        /// <param name="ht"></param>
        /// <param name="total"></param>
        /// <returns></returns>
        public DataTable GetVoucherList_ForJK(int PageSize, int CurrentPage, Hashtable ht, out int total)
        {
            // Unlike the HX list, this filters by department and check-date range. The department
            // ID is read from the "hidDepartmentID" key in ht.
            total = 0;
            DataTable dt = new DataTable();

            ParameterList hash = new ParameterList();
            hash.addParameter("@DepartmentID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(ht["hidDepartmentID"]));
            hash.addParameter("@CheckBeginDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["CheckBeginDate"]));
            hash.addParameter("@CheckEndDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["CheckEndDate"]));
            hash.addParameter("@SendStatus", SqlDbType.Int, 0, PublicFuction.CNullToInt(ht["SendStatus"]));
            hash.addParameter("@VoucherNo", SqlDbType.VarChar, 100, PublicFuction.CNullToStr(ht["VoucherNo"]));
            hash.addParameter("@PageSize", SqlDbType.Int, 0, PageSize);
            hash.addParameter("@CurrentPage", SqlDbType.Int, 0, CurrentPage);
            hash.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);

            DataSet dsComboBox = new DataSet();
            // Same two-table contract as the other list methods: page rows in table 0, total count
            // in table 1.
            ReturnCode rc = DataSource.RunProc("Charge_UFIDA_VoucherList_JK", hash, dsComboBox);

            if (dsComboBox != null)
            {
                total = PublicFuction.CNullToInt(dsComboBox.Tables[1].Rows[0][0]);
            }

            return dsComboBox.Tables[0];

        }

        /// <summary>
        /// 根据查询条件获取单据列表
        /// </summary>
        /// <param name="PageSize"></param>
        /// <param name="CurrentPage"></param>
        /// <param name="ht"></param>
        /// <param name="total"></param>
        /// <returns></returns>
        public DataTable GetVoucherList_ForBX(int PageSize, int CurrentPage, Hashtable ht, out int total)
        {
            // Builds the same parameters as GetVoucherList_ForJK and calls the same procedure; the
            // only difference is the extra @Type value below.
            total = 0;
            DataTable dt = new DataTable();

            ParameterList hash = new ParameterList();
            hash.addParameter("@DepartmentID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(ht["hidDepartmentID"]));
            hash.addParameter("@CheckBeginDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["CheckBeginDate"]));
            hash.addParameter("@CheckEndDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["CheckEndDate"]));
            hash.addParameter("@SendStatus", SqlDbType.Int, 0, PublicFuction.CNullToInt(ht["SendStatus"]));
            hash.addParameter("@VoucherNo", SqlDbType.VarChar, 100, PublicFuction.CNullToStr(ht["VoucherNo"]));
            hash.addParameter("@PageSize", SqlDbType.Int, 0, PageSize);
            hash.addParameter("@CurrentPage", SqlDbType.Int, 0, CurrentPage);
            hash.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            // @Type=1 is the one parameter that separates this listing from GetVoucherList_ForJK,
            // which sends no @Type at all.
            hash.addParameter("@Type", SqlDbType.Int, 0, 1);

            DataSet dsComboBox = new DataSet();
            ReturnCode rc = DataSource.RunProc("Charge_UFIDA_VoucherList_JK", hash, dsComboBox);

            if (dsComboBox != null)
            {
                total = PublicFuction.CNullToInt(dsComboBox.Tables[1].Rows[0][0]);
            }

            return dsComboBox.Tables[0];

        }

        /// <summary>
        /// 获取凭证收款确认记录列表
        /// </summary>
        /// <param name="PageSize"></param>
        /// <param name="CurrentPage"></param>
        /// <param name="ht"></param>
        /// <param name="total"></param>
        /// <returns></returns>
        public DataTable GetVoucherRecognizedList_ForHX(int PageSize, int CurrentPage, Hashtable ht, out int total)
        {
            // Uses the same filters as GetVoucherList_ForHX except the closing-day range and
            // voucher type, and reads from the procedure for recognized receipts.
            total = 0;
            DataTable dt = new DataTable();

            ParameterList hash = new ParameterList();
            hash.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(ht["PrecinctID"]));
            hash.addParameter("@PaidBeginDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["PaidBeginDate"]));
            hash.addParameter("@PaidEndDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["PaidEndDate"]));
            hash.addParameter("@SendStatus", SqlDbType.Int, 0, PublicFuction.CNullToInt(ht["SendStatus"]));
            hash.addParameter("@ItemClassID", SqlDbType.Int, 0, PublicFuction.CNullToInt(ht["ItemClassID"]));
            hash.addParameter("@SquareTypeID", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(ht["SquareTypeID"]));
            hash.addParameter("@ChargeItemID", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(ht["ChargeItemID"]));
            hash.addParameter("@CalcStartDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["CalcStartDate"]));
            hash.addParameter("@CalcEndDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["CalcEndDate"]));
            hash.addParameter("@VoucherNo", SqlDbType.VarChar, 100, PublicFuction.CNullToStr(ht["VoucherNo"]));
            hash.addParameter("@PageSize", SqlDbType.Int, 0, PageSize);
            hash.addParameter("@CurrentPage", SqlDbType.Int, 0, CurrentPage);
            hash.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);

            DataSet dsComboBox = new DataSet();
            // Returns page rows in table 0 and the total in table 1, like the other list queries.
            ReturnCode rc = DataSource.RunProc("Charge_UFIDA_VoucherRecognizedList_HX", hash, dsComboBox);

            if (dsComboBox != null)
            {
                total = PublicFuction.CNullToInt(dsComboBox.Tables[1].Rows[0][0]);
            }

            return dsComboBox.Tables[0];

        }

        /// <summary>
        /// 获取凭证明细
        /// </summary>
        /// <param name="PageSize"></param>
        /// <param name="CurrentPage"></param>
        /// <param name="ht"></param>
        /// <param name="total"></param>
        /// <returns></returns>
        public DataTable GetVoucherDetail_ForHX(int PageSize, int CurrentPage, Hashtable ht, out int total)
        {
            // Lists the paid detail lines behind one voucher, selected by VoucherID and narrowed
            // further by the charge, bank and date filters in ht.
            total = 0;
            DataTable dt = new DataTable();

            ParameterList hash = new ParameterList();
            hash.addParameter("@VoucherID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(ht["VoucherID"]));
            hash.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(ht["PrecinctID"]));
            hash.addParameter("@PaidBeginDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["PaidBeginDate"]));
            hash.addParameter("@PaidEndDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["PaidEndDate"]));
            hash.addParameter("@ChargeType", SqlDbType.Int, 0, PublicFuction.CNullToInt(ht["ChargeType"]));
            hash.addParameter("@ItemClassID", SqlDbType.Int, 0, PublicFuction.CNullToInt(ht["ItemClassID"]));
            // The key here is "SquareType", not "SquareTypeID" as in the list methods. A caller
            // reusing the list's Hashtable needs both keys set.
            hash.addParameter("@SquareType", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(ht["SquareType"]));
            hash.addParameter("@PayBankNo", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(ht["PayBankNo"]));
            hash.addParameter("@ChargeItemID", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(ht["ChargeItemID"]));
            hash.addParameter("@CalcStartDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["CalcStartDate"]));
            hash.addParameter("@CalcEndDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["CalcEndDate"]));
            hash.addParameter("@BeginClosingDay", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["BeginClosingDay"]));
            hash.addParameter("@EndClosingDay", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["EndClosingDay"]));
            hash.addParameter("@PageSize", SqlDbType.Int, 0, PageSize);
            hash.addParameter("@CurrentPage", SqlDbType.Int, 0, CurrentPage);
            hash.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);

            DataSet dsComboBox = new DataSet();
            // Same paging contract: table 0 for the rows, table 1 for the total.
            ReturnCode rc = DataSource.RunProc("Charge_UFIDA_ChargePaidDetail_HX", hash, dsComboBox);

            if (dsComboBox != null)
            {
                total = PublicFuction.CNullToInt(dsComboBox.Tables[1].Rows[0][0]);
            }

            return dsComboBox.Tables[0];

        }

        /// <summary>
        /// 获取凭证收款明细
        /// </summary>
        /// <param name="PageSize"></param>
        /// <param name="CurrentPage"></param>
        /// <param name="ht"></param>
        /// <param name="total"></param>
        /// <returns></returns>
        public DataTable GetVoucherRecognizedDetail_ForHX(int PageSize, int CurrentPage, Hashtable ht, out int total)
        {
            // Lists the detail lines behind one recognized-receipt voucher. A single month value
            // in "CaleMonth" takes the place of the date ranges used by the paid detail query.
            total = 0;
            DataTable dt = new DataTable();

            ParameterList hash = new ParameterList();
            hash.addParameter("@VoucherID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(ht["VoucherID"]));
            hash.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(ht["PrecinctID"]));
            hash.addParameter("@ItemClassID", SqlDbType.Int, 0, PublicFuction.CNullToInt(ht["ItemClassID"]));
            hash.addParameter("@SquareType", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(ht["SquareType"]));
            hash.addParameter("@PayBankNo", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(ht["PayBankNo"]));
            hash.addParameter("@ChargeItemID", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(ht["ChargeItemID"]));
            hash.addParameter("@CaleMonth", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["CaleMonth"]));
            hash.addParameter("@PageSize", SqlDbType.Int, 0, PageSize);
            hash.addParameter("@CurrentPage", SqlDbType.Int, 0, CurrentPage);
            hash.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);

            DataSet dsComboBox = new DataSet();
            // Returns rows in table 0 and the total in table 1.
            ReturnCode rc = DataSource.RunProc("Charge_UFIDA_ChargePaidRecognizedDetail_HX", hash, dsComboBox);

            if (dsComboBox != null)
            {
                total = PublicFuction.CNullToInt(dsComboBox.Tables[1].Rows[0][0]);
            }

            return dsComboBox.Tables[0];

        }

        /// <summary>
        /// 根据凭证ID获取凭证主表ID
        /// </summary>
        /// <param name="voucherID"></param>
        /// <returns></returns>
        public DataTable GetVoucherDetailByID(long voucherID)
        {
            // Returns every column of the batch row whose ID matches. The table has no rows when
            // the ID does not exist.
            ParameterList hash = new ParameterList();
            hash.addParameter("@VoucherID", SqlDbType.BigInt, 0, voucherID);

            DataTable dt = new DataTable();
            // The row is read WITH (NOLOCK), so it may show data from transactions that have not
            // yet committed.
            ReturnCode rc = DataSource.Query("SELECT * FROM Wygl_Charge_VoucherBatch_HX  with (nolock) WHERE ID=@VoucherID", hash, dt);

            return dt;
        }

        /// <summary>
        /// 根据凭证ID获取凭证收款主表ID
        /// </summary>
        /// <param name="voucherID"></param>
        /// <returns></returns>
        public DataTable GetVoucherRecognizedDetailByID(long voucherID)
        {
            // Same lookup as GetVoucherDetailByID, but against the recognized-receipt voucher
            // table.
            ParameterList hash = new ParameterList();
            hash.addParameter("@VoucherID", SqlDbType.BigInt, 0, voucherID);

            DataTable dt = new DataTable();
            ReturnCode rc = DataSource.Query("SELECT * FROM Wygl_Charge_VoucherRecognized_HX  with (nolock) WHERE ID=@VoucherID", hash, dt);

            return dt;
        }

        /// <summary>
        /// 生成凭证
        /// </summary>
        /// <param name="ht"></param>
        /// <returns></returns>
        public ReturnCode DoVoucher_HX(Hashtable ht)
        {
            // Generates vouchers from paid charges that match the filters in ht. A system
            // parameter picks which generation procedure runs.
            SystemParamValue spv = new SystemParamValue();
            // The setting is read again on every call, so changing it takes effect on the next
            // generation without a restart.
            int ieOrJw = PublicFuction.CNullToInt(spv.getParamValue("30320004", "6"));     //是否使用JW凭证生成过程     1:是   0:否

            ParameterList hash = new ParameterList();
            hash.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(ht["PrecinctID"]));
            hash.addParameter("@PaidBeginDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["PaidBeginDate"]));
            hash.addParameter("@PaidEndDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["PaidEndDate"]));
            hash.addParameter("@ChargeType", SqlDbType.Int, 0, PublicFuction.CNullToInt(ht["ChargeType"]));
            hash.addParameter("@ItemClassID", SqlDbType.Int, 0, PublicFuction.CNullToInt(ht["ItemClassID"]));
            hash.addParameter("@SquareType", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(ht["SquareType"]));
            hash.addParameter("@PayBankNo", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(ht["PayBankNo"]));
            hash.addParameter("@ChargeItemID", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(ht["ChargeItemID"]));
            hash.addParameter("@CalcStartDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["CalcStartDate"]));
            hash.addParameter("@CalcEndDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["CalcEndDate"]));
            hash.addParameter("@BeginClosingDay", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["BeginClosingDay"]));
            hash.addParameter("@EndClosingDay", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["EndClosingDay"]));
            // Closing-day bounds are sent here, but the overload that takes paramString does not
            // send them.
            hash.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);

            DataSet dsComboBox = new DataSet();
            ReturnCode rc = new ReturnCode();

            // Only the value 1 selects the JW procedure; any other value, including a setting that
            // cannot be read as a number, falls through to the HX procedure.
            if (ieOrJw == 1)  //JW
            {
                // Runs without a DataSet, so any rows the procedure returns are discarded and only
                // its ReturnCode reaches the caller.
                rc = DataSource.RunProc("Charge_UFIDA_ChargePaid_JW", hash);
            }
            else
            {
                rc = DataSource.RunProc("Charge_UFIDA_ChargePaid_HX", hash);
            }

            return rc;
        }

        /// <summary>
        /// 生成凭证
        /// </summary>
        /// <param name="ht"></param>
        /// <returns></returns>
        public ReturnCode DoVoucher_HX(Hashtable ht, string paramString)
        {
            // Same generation as the single-argument DoVoucher_HX, but it passes paramString
            // through as @ParamString and sends no closing-day bounds.
            SystemParamValue spv = new SystemParamValue();
            int ieOrJw = PublicFuction.CNullToInt(spv.getParamValue("30320004", "6"));     //是否使用JW凭证生成过程     1:是   0:否

            ParameterList hash = new ParameterList();
            hash.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(ht["PrecinctID"]));
            hash.addParameter("@PaidBeginDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["PaidBeginDate"]));
            hash.addParameter("@PaidEndDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["PaidEndDate"]));
            hash.addParameter("@ChargeType", SqlDbType.Int, 0, PublicFuction.CNullToInt(ht["ChargeType"]));
            hash.addParameter("@ItemClassID", SqlDbType.Int, 0, PublicFuction.CNullToInt(ht["ItemClassID"]));
            hash.addParameter("@SquareType", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(ht["SquareType"]));
            hash.addParameter("@PayBankNo", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(ht["PayBankNo"]));
            hash.addParameter("@ChargeItemID", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(ht["ChargeItemID"]));
            hash.addParameter("@CalcStartDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["CalcStartDate"]));
            hash.addParameter("@CalcEndDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["CalcEndDate"]));
            // paramString is passed through unchanged as @ParamString; this method does not parse
            // or check it.
            hash.addParameter("@ParamString", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(paramString));
            hash.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);

            DataSet dsComboBox = new DataSet();
            ReturnCode rc = new ReturnCode();

            // Uses the same rule as the other overload: 1 runs the JW procedure and anything else
            // runs the HX procedure.
            if (ieOrJw == 1)  //JW
            {
                rc = DataSource.RunProc("Charge_UFIDA_ChargePaid_JW", hash);
            }
            else
            {
                rc = DataSource.RunProc("Charge_UFIDA_ChargePaid_HX", hash);
            }

            return rc;
        }

        /// <summary>
        /// 生成收款凭证
        /// </summary>
        /// <param name="ht"></param>
        /// <returns></returns>
        public ReturnCode DoVoucherRecognized_HX(Hashtable ht)
        {
            // Generates recognized-receipt vouchers for one month. Unlike DoVoucher_HX, there is a
            // single procedure here and no system-parameter switch.
            ParameterList hash = new ParameterList();
            hash.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(ht["PrecinctID"]));
            hash.addParameter("@ItemClassID", SqlDbType.Int, 0, PublicFuction.CNullToInt(ht["ItemClassID"]));
            hash.addParameter("@SquareType", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(ht["SquareType"]));
            hash.addParameter("@PayBankNo", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(ht["PayBankNo"]));
            hash.addParameter("@ChargeItemID", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(ht["ChargeItemID"]));
            hash.addParameter("@CaleMonth", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["CaleMonth"]));
            hash.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);

            DataSet dsComboBox = new DataSet();
            // Only the ReturnCode is returned; callers must inspect it to find out whether
            // generation succeeded.
            ReturnCode rc = DataSource.RunProc("Charge_UFIDA_ChargePaidRecognized_HX", hash);

            return rc;
        }
    }
}
