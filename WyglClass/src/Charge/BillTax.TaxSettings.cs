/*
 * Builds the seller tax and invoicing settings used for electronic invoices, and reads back the
 * invoice service's reply. The house-level lookups first find a PrecinctID through bill-used,
 * charge-payment or prepayment rows. They then join Wygl_System_TaxSetting through
 * System_Department to CRM_HouseInfo, and when the instance field IsTax is 1 they overlay
 * non-empty per-item values from the Charge_Bill_DisplayForTaxSetting procedure. A DBID above 1
 * sends every query to a decrypted per-database connection; 0 or 1 use the default DataSource.
 * DealResponse decodes the Base64 payload of a successful reply into a DZFPResponse, and
 * BindCustomerTaxCode fills the shared customer tax fields.
 */
using System;
using System.Text;
using System.Xml;
using System.Data;
using System.Web;
using Newtonsoft.Json;
using System.Xml.Serialization;
using System.Data.SqlClient;
using System.Security.Cryptography;
using BelleRia;
using BelleRia.Base;
using BelleRia.Ado;
using System.Data.SqlTypes;

namespace WyglClass.Charge
{
    /// <summary>
    /// 税票信息
    /// </summary>
    public partial class BillTax
    {
        #region 电子发票获取设置

        /// <summary>
        /// 根据BillUsedID获取住宅电子发票设置
        /// </summary>
        /// <param name="BillUsedID"></param>
        /// <returns></returns>
        private HouseTaxInfo GetHouseTaxSetting(Int64 BillUsedID)
        {
            // Builds one T-SQL batch that resolves the house's PrecinctID from the bill-used row
            // and then reads that house department's tax setting. BillUsedID is an Int64, so it is
            // written into the text as digits and no parameter list is passed.
            StringBuilder strSql = new StringBuilder();
            strSql.AppendLine("DECLARE @PrecinctID BIGINT");
            strSql.AppendLine("SELECT TOP 1 @PrecinctID=PrecinctID FROM dbo.Wygl_Charge_ChargePayment a WITH(NOLOCK) inner join bill_billused b with(nolock) on a.Billno=b.BillNum and a.billtype=b.billtype and a.billcode=b.billcode WHERE b.ID=" + BillUsedID);
            // The prepayment lookup runs only when the charge-payment join matched no row or gave
            // a zero or null PrecinctID. Example: a bill used only for a prepayment has no
            // ChargePayment row, so the second SELECT supplies the ID.
            strSql.AppendLine(" if(isnull(@PrecinctID,0)=0) ");
            strSql.AppendLine("SELECT TOP 1 @PrecinctID=PrecinctID FROM dbo.Wygl_Charge_PrePaymentDetail a WITH(NOLOCK) inner join bill_billused b with(nolock) on a.BillNum=b.BillNum and a.billtype=b.billtype and a.billcode=b.billcode WHERE b.ID=" + BillUsedID);
            // The join goes from TaxSetting.DepartmentID to System_Department.DepartmentID, then
            // from System_Department.ID to CRM_HouseInfo.DepartmentID, so two different department
            // columns are involved. If @PrecinctID stays null, "h.id=@PrecinctID" matches nothing
            // and the result is empty.
            strSql.AppendLine("SELECT DISTINCT @PrecinctID AS PrecinctID,a.CompanyName,RTRIM(LTRIM(a.TaxNo)) AS TaxNo,a.Address,a.LinkPhone,a.BankName,a.BankNo,a.AppIPAddress,a.AppID,a.AppKey,a.AppDepartment ");
            strSql.AppendLine("FROM dbo.Wygl_System_TaxSetting a WITH(NOLOCK)");
            strSql.AppendLine("INNER JOIN dbo.System_Department b WITH(NOLOCK) ON a.DepartmentID=b.DepartmentID");
            strSql.AppendLine("INNER JOIN dbo.CRM_HouseInfo h WITH(NOLOCK) ON h.DepartmentID=b.ID");
            strSql.AppendLine("WHERE h.id=@PrecinctID");
            DataTable dt = new DataTable();
            DataSource.Query(strSql.ToString(), null, dt);
            // An object is always created, so callers get default field values rather than null
            // when no setting exists.
            HouseTaxInfo houseInfo = new HouseTaxInfo();
            if (dt.Rows.Count > 0)
            {
                // Only the first row is read; if DISTINCT still leaves several setting rows for
                // the department, the others are ignored.
                houseInfo.PrecinctID = PublicFuction.CNullToInt64(dt.Rows[0]["PrecinctID"]);
                houseInfo.CompanyName = PublicFuction.CNullToStr(dt.Rows[0]["CompanyName"]);
                houseInfo.TaxNo = PublicFuction.CNullToStr(dt.Rows[0]["TaxNo"]);
                houseInfo.Address = PublicFuction.CNullToStr(dt.Rows[0]["Address"]);
                houseInfo.LinkPhone = PublicFuction.CNullToStr(dt.Rows[0]["LinkPhone"]);
                houseInfo.BankName = PublicFuction.CNullToStr(dt.Rows[0]["BankName"]);
                houseInfo.BankNo = PublicFuction.CNullToStr(dt.Rows[0]["BankNo"]);
                houseInfo.AppIPAddress = PublicFuction.CNullToStr(dt.Rows[0]["AppIPAddress"]);
                houseInfo.AppID = PublicFuction.CNullToStr(dt.Rows[0]["AppID"]);
                houseInfo.AppKey = PublicFuction.CNullToStr(dt.Rows[0]["AppKey"]);
                houseInfo.AppDepartment = PublicFuction.CNullToStr(dt.Rows[0]["AppDepartment"]);
            }
            else
            {
                // Logs the ID and the full SQL text instead of throwing, and the method still
                // returns the empty object.
                InsertSystemLog("电子发票返回票据信息报文:未设置税号" + BillUsedID.ToString() + strSql.ToString());
            }

            //项目税务设置
            if (IsTax == 1)
                houseInfo = GetChargeItemTaxSetting("", "", BillUsedID, 0, houseInfo);
            // When IsTax is 1 the result has already been overlaid with item-level values. The
            // overlay call passes empty payment and prepayment lists and DBID 0, so it always uses
            // the default connection.
            return houseInfo;
        }

        /// <summary>
        /// 根据收费明细ID获取住宅电子发票设置
        /// </summary>
        /// <param name="paymentIDs"></param>
        /// <returns></returns>
        private HouseTaxInfo GetHouseTaxSetting(string paymentIDs)
        {
            // DBID 0 fails the "DBID > 1" test, so the default connection is used.
            return this.GetHouseTaxSetting(paymentIDs, 0);
        }

        /// <summary>
        /// 根据收费明细ID获取住宅电子发票设置
        /// </summary>
        /// <param name="paymentIDs"></param>
        /// <returns></returns>
        private HouseTaxInfo GetHouseTaxSetting(string paymentIDs, int DBID)
        {
            // Same pattern as the bill-used lookup, but the PrecinctID comes from the first
            // ChargePayment row whose ID is in the comma-separated list. The list is split in SQL
            // by f_splitstr and sent as a parameter. This variant also reads Quota,
            // InvoiceTerminalCode and DzfpType.
            StringBuilder strSql = new StringBuilder();
            ParameterList param = new ParameterList();
            param.addParameter("@PaymentIDs", SqlDbType.VarChar, 0, paymentIDs);
            strSql.AppendLine("DECLARE @PrecinctID BIGINT");
            strSql.AppendLine("SELECT TOP 1 @PrecinctID=PrecinctID FROM dbo.Wygl_Charge_ChargePayment WITH(NOLOCK) WHERE ID IN(Select F1 From dbo.f_splitstr(@PaymentIDs,','))");
            strSql.AppendLine("SELECT DISTINCT @PrecinctID AS PrecinctID,a.CompanyName,RTRIM(LTRIM(a.TaxNo)) AS TaxNo,a.Address,a.LinkPhone,a.BankName,a.BankNo,a.AppIPAddress,a.AppID,a.AppKey,a.AppDepartment,a.Quota ");
            strSql.AppendLine(",a.InvoiceTerminalCode,a.DzfpType FROM dbo.Wygl_System_TaxSetting a WITH(NOLOCK)");
            strSql.AppendLine("INNER JOIN dbo.System_Department b WITH(NOLOCK) ON a.DepartmentID=b.DepartmentID");
            strSql.AppendLine("INNER JOIN dbo.CRM_HouseInfo h WITH(NOLOCK) ON h.DepartmentID=b.ID");
            strSql.AppendLine("WHERE h.id=@PrecinctID");

            DataTable dt = new DataTable();
            // Only DBID values above 1 are routed. Example: DBID 3 takes the route from
            // SubConnStringRouteByDBID(3), while 0 and 1 both fall through to DataSource's default
            // connection.
            if (DBID > 1)
            {
                // 按DBID切换数据库连接
                var connectString = SubConnStringRouteByDBID(DBID);
                // The routed connection string is held encrypted and only becomes usable after
                // PublicFuction.Decrypt.
                SqlConnection subConn = new SqlConnection(PublicFuction.Decrypt(connectString));
                DataSource.Query(subConn, strSql.ToString(), param, dt);
            }
            else
                DataSource.Query(strSql.ToString(), param, dt);
            HouseTaxInfo houseInfo = new HouseTaxInfo();
            if (dt.Rows.Count > 0)
            {
                houseInfo.PrecinctID = PublicFuction.CNullToInt64(dt.Rows[0]["PrecinctID"]);
                houseInfo.CompanyName = PublicFuction.CNullToStr(dt.Rows[0]["CompanyName"]);
                houseInfo.TaxNo = PublicFuction.CNullToStr(dt.Rows[0]["TaxNo"]);
                houseInfo.Address = PublicFuction.CNullToStr(dt.Rows[0]["Address"]);
                houseInfo.LinkPhone = PublicFuction.CNullToStr(dt.Rows[0]["LinkPhone"]);
                houseInfo.BankName = PublicFuction.CNullToStr(dt.Rows[0]["BankName"]);
                houseInfo.BankNo = PublicFuction.CNullToStr(dt.Rows[0]["BankNo"]);
                houseInfo.AppIPAddress = PublicFuction.CNullToStr(dt.Rows[0]["AppIPAddress"]);
                houseInfo.AppID = PublicFuction.CNullToStr(dt.Rows[0]["AppID"]);
                houseInfo.AppKey = PublicFuction.CNullToStr(dt.Rows[0]["AppKey"]);
                houseInfo.AppDepartment = PublicFuction.CNullToStr(dt.Rows[0]["AppDepartment"]);
                // Quota, DzfpType and InvoiceTerminalCode are filled only by this method and
                // GetHouseTaxSetting2; the bill-used and PrecinctID lookups leave them at their
                // defaults.
                houseInfo.Quota = PublicFuction.CNullToDec(dt.Rows[0]["Quota"]);
                houseInfo.DzfpType = PublicFuction.CNullToStr(dt.Rows[0]["DzfpType"]);
                houseInfo.InvoiceTerminalCode = PublicFuction.CNullToStr(dt.Rows[0]["InvoiceTerminalCode"]);
            }
            else
            {
                // The log carries the raw ID list, so the failing payment rows can be identified.
                InsertSystemLog("电子发票返回票据信息报文:未设置税号" + paymentIDs + strSql.ToString());
            }

            //项目税务设置
            if (IsTax == 1)
                houseInfo = GetChargeItemTaxSetting(paymentIDs, "", 0, DBID, houseInfo);
            // The overlay received the payment IDs in its first argument and the same DBID, so it
            // reads from the same database as the query above.
            return houseInfo;
        }

        /// <summary>
        /// 根据收费明细ID获取住宅电子发票设置2
        /// </summary>
        /// <param name="paymentIDs"></param>
        /// <returns></returns>
        private HouseTaxInfo GetHouseTaxSetting2(string paymentIDs)
        {
            // Delegates with DBID 0, meaning the default connection.
            return this.GetHouseTaxSetting2(paymentIDs, 0);
        }

        /// <summary>
        /// 根据收费明细ID获取住宅电子发票设置2
        /// </summary>
        /// <param name="paymentIDs"></param>
        /// <returns></returns>
        private HouseTaxInfo GetHouseTaxSetting2(string paymentIDs, int DBID)
        {
            // Identical to the charge-payment variant except that PrecinctID comes from
            // Wygl_Charge_PrePaymentDetail rows, so the list must hold prepayment detail IDs.
            StringBuilder strSql = new StringBuilder();
            ParameterList param = new ParameterList();
            param.addParameter("@PaymentIDs", SqlDbType.VarChar, 0, paymentIDs);
            strSql.AppendLine("DECLARE @PrecinctID BIGINT");
            strSql.AppendLine("SELECT TOP 1 @PrecinctID=PrecinctID FROM dbo.Wygl_Charge_PrePaymentDetail WITH(NOLOCK) WHERE ID IN(Select F1 From dbo.f_splitstr(@PaymentIDs,','))");
            strSql.AppendLine("SELECT DISTINCT @PrecinctID AS PrecinctID,a.CompanyName,RTRIM(LTRIM(a.TaxNo)) AS TaxNo,a.Address,a.LinkPhone,a.BankName,a.BankNo,a.AppIPAddress,a.AppID,a.AppKey,a.AppDepartment,a.Quota ");
            strSql.AppendLine(",a.InvoiceTerminalCode,a.DzfpType FROM dbo.Wygl_System_TaxSetting a WITH(NOLOCK)");
            strSql.AppendLine("INNER JOIN dbo.System_Department b WITH(NOLOCK) ON a.DepartmentID=b.DepartmentID");
            strSql.AppendLine("INNER JOIN dbo.CRM_HouseInfo h WITH(NOLOCK) ON h.DepartmentID=b.ID");
            strSql.AppendLine("WHERE h.id=@PrecinctID");
            DataTable dt = new DataTable();
            if (DBID > 1)
            {
                // 按DBID切换数据库连接
                var connectString = SubConnStringRouteByDBID(DBID);
                SqlConnection subConn = new SqlConnection(PublicFuction.Decrypt(connectString));
                DataSource.Query(subConn, strSql.ToString(), param, dt);
            }
            else
                DataSource.Query(strSql.ToString(), param, dt);
            HouseTaxInfo houseInfo = new HouseTaxInfo();
            if (dt.Rows.Count > 0)
            {
                houseInfo.PrecinctID = PublicFuction.CNullToInt64(dt.Rows[0]["PrecinctID"]);
                houseInfo.CompanyName = PublicFuction.CNullToStr(dt.Rows[0]["CompanyName"]);
                houseInfo.TaxNo = PublicFuction.CNullToStr(dt.Rows[0]["TaxNo"]);
                houseInfo.Address = PublicFuction.CNullToStr(dt.Rows[0]["Address"]);
                houseInfo.LinkPhone = PublicFuction.CNullToStr(dt.Rows[0]["LinkPhone"]);
                houseInfo.BankName = PublicFuction.CNullToStr(dt.Rows[0]["BankName"]);
                houseInfo.BankNo = PublicFuction.CNullToStr(dt.Rows[0]["BankNo"]);
                houseInfo.AppIPAddress = PublicFuction.CNullToStr(dt.Rows[0]["AppIPAddress"]);
                houseInfo.AppID = PublicFuction.CNullToStr(dt.Rows[0]["AppID"]);
                houseInfo.AppKey = PublicFuction.CNullToStr(dt.Rows[0]["AppKey"]);
                houseInfo.AppDepartment = PublicFuction.CNullToStr(dt.Rows[0]["AppDepartment"]);
                houseInfo.Quota = PublicFuction.CNullToDec(dt.Rows[0]["Quota"]);
                houseInfo.DzfpType = PublicFuction.CNullToStr(dt.Rows[0]["DzfpType"]);
                houseInfo.InvoiceTerminalCode = PublicFuction.CNullToStr(dt.Rows[0]["InvoiceTerminalCode"]);
            }
            else
            {
                InsertSystemLog("电子发票返回票据信息报文:未设置税号" + paymentIDs + strSql.ToString());
            }
            //项目税务设置
            if (IsTax == 1)
                houseInfo = GetChargeItemTaxSetting("", paymentIDs, 0, DBID, houseInfo);
            // Here the IDs went to the overlay's second argument (preIDs), matching their
            // prepayment origin.
            return houseInfo;
        }

        /// <summary>
        /// 根据项目获取住宅电子发票设置
        /// </summary>
        /// <param name="paymentIDs"></param>
        /// <param name="preIDs"></param>
        /// <param name="BillUsedID"></param>
        /// <param name="DBID"></param>
        /// <param name="taxInfo"></param>
        /// <returns></returns>
        private HouseTaxInfo GetChargeItemTaxSetting(string paymentIDs, string preIDs, Int64 BillUsedID, int DBID, HouseTaxInfo taxInfo)
        {
            // Runs Charge_Bill_DisplayForTaxSetting with all three ID kinds plus the current user
            // ID. Each caller in this class fills only one kind and leaves the others empty or 0.
            // It modifies the passed taxInfo in place and returns that same instance.
            DataTable dt = new DataTable();
            ParameterList param = new ParameterList();
            param.addParameter("@PaymentIDs", SqlDbType.VarChar, 0, paymentIDs);
            param.addParameter("@PreIDs", SqlDbType.VarChar, 0, preIDs);
            param.addParameter("@BillUsedID", SqlDbType.BigInt, 0, BillUsedID);
            param.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            // Uses the same DBID routing rule as the house lookups: above 1 gives a decrypted
            // sub-database connection, otherwise the default.
            if (DBID > 1)
            {
                var connectString = SubConnStringRouteByDBID(DBID);
                SqlConnection subConn = new SqlConnection(PublicFuction.Decrypt(connectString));
                DataSource.RunProc(subConn, "Charge_Bill_DisplayForTaxSetting", param, dt);
            }
            else
                DataSource.RunProc("Charge_Bill_DisplayForTaxSetting", param, dt);
            // If the procedure returns no rows, taxInfo is returned exactly as the
            // department-level lookup left it.
            if (dt.Rows.Count > 0)
            {
                var companyName = PublicFuction.CNullToStr(dt.Rows[0]["CompanyName"]);//销售方名称
                var taxNo = PublicFuction.CNullToStr(dt.Rows[0]["TaxNo"]);//销售方税号 
                var address = PublicFuction.CNullToStr(dt.Rows[0]["Address"]);//销售方地址 
                var linkPhone = PublicFuction.CNullToStr(dt.Rows[0]["LinkPhone"]);//销售方电话
                var bankName = PublicFuction.CNullToStr(dt.Rows[0]["BankName"]);//开户银行
                var bankNOName = PublicFuction.CNullToStr(dt.Rows[0]["BankNo"]);//开户账号

                var appID = PublicFuction.CNullToStr(dt.Rows[0]["AppID"]);//开发者编号
                var appKey = PublicFuction.CNullToStr(dt.Rows[0]["AppKey"]);//开发者密钥
                // Only non-empty procedure values replace department values. Example: CompanyName
                // "A" with TaxNo "" changes the name and keeps the department's tax number.
                // AppIPAddress, AppDepartment, Quota, DzfpType and InvoiceTerminalCode are never
                // overlaid.
                if (companyName != "")
                    taxInfo.CompanyName = companyName;
                if (taxNo != "")
                    taxInfo.TaxNo = taxNo;
                if (address != "")
                    taxInfo.Address = address;
                if (linkPhone != "")
                    taxInfo.LinkPhone = linkPhone;
                if (bankName != "")
                    taxInfo.BankName = bankName;
                if (bankNOName != "")
                    taxInfo.BankNo = bankNOName;
                if (appID != "")
                    taxInfo.AppID = appID;
                if (appKey != "")
                    taxInfo.AppKey = appKey;
            }
            // Returns the same object that was passed in.
            return taxInfo;
        }

        /// <summary>
        /// 根据小区ID获取住宅电子发票设置
        /// </summary>
        /// <param name="PrecinctID"></param>
        /// <returns></returns>
        private HouseTaxInfo GetHouseTaxSettingP(Int64 PrecinctID)
        {
            // Takes a known PrecinctID, so no payment lookup is needed. There is no IsTax overlay
            // and no DBID routing, and it reads only the original column set without Quota,
            // DzfpType or InvoiceTerminalCode.
            StringBuilder strSql = new StringBuilder();
            ParameterList param = new ParameterList();
            param.addParameter("@PrecinctID", SqlDbType.VarChar, 0, PrecinctID);
            strSql.AppendLine("SELECT DISTINCT @PrecinctID AS PrecinctID,a.CompanyName,RTRIM(LTRIM(a.TaxNo)) AS TaxNo,a.Address,a.LinkPhone,a.BankName,a.BankNo,a.AppIPAddress,a.AppID,a.AppKey,a.AppDepartment ");
            strSql.AppendLine("FROM dbo.Wygl_System_TaxSetting a WITH(NOLOCK)");
            strSql.AppendLine("INNER JOIN dbo.System_Department b WITH(NOLOCK) ON a.DepartmentID=b.DepartmentID");
            strSql.AppendLine("INNER JOIN dbo.CRM_HouseInfo h WITH(NOLOCK) ON h.DepartmentID=b.ID");
            strSql.AppendLine("WHERE h.id=@PrecinctID");
            DataTable dt = new DataTable();
            DataSource.Query(strSql.ToString(), param, dt);
            HouseTaxInfo houseInfo = new HouseTaxInfo();
            if (dt.Rows.Count > 0)
            {
                houseInfo.PrecinctID = PublicFuction.CNullToInt64(dt.Rows[0]["PrecinctID"]);
                houseInfo.CompanyName = PublicFuction.CNullToStr(dt.Rows[0]["CompanyName"]);
                houseInfo.TaxNo = PublicFuction.CNullToStr(dt.Rows[0]["TaxNo"]);
                houseInfo.Address = PublicFuction.CNullToStr(dt.Rows[0]["Address"]);
                houseInfo.LinkPhone = PublicFuction.CNullToStr(dt.Rows[0]["LinkPhone"]);
                houseInfo.BankName = PublicFuction.CNullToStr(dt.Rows[0]["BankName"]);
                houseInfo.BankNo = PublicFuction.CNullToStr(dt.Rows[0]["BankNo"]);
                houseInfo.AppIPAddress = PublicFuction.CNullToStr(dt.Rows[0]["AppIPAddress"]);
                houseInfo.AppID = PublicFuction.CNullToStr(dt.Rows[0]["AppID"]);
                houseInfo.AppKey = PublicFuction.CNullToStr(dt.Rows[0]["AppKey"]);
                houseInfo.AppDepartment = PublicFuction.CNullToStr(dt.Rows[0]["AppDepartment"]);
            }
            else
            {
                InsertSystemLog("电子发票返回票据信息报文:未设置税号" + PrecinctID.ToString() + strSql.ToString());
            }
            // On no rows the object keeps its defaults; the failure is only logged.
            return houseInfo;
        }
        #endregion

        #region 电子发票处理结果

        /// <summary>
        /// 电子发票处理结果
        /// </summary>
        /// <param name="responseXml"></param>
        /// <param name="response"></param>
        private void DealResponse(string responseXml, DZFPResponse response)
        {
            // Parses the outer reply and sets ReturnMsg from returnStateInfo/returnMessage before
            // branching, so both success and service failure carry the service's message. Any
            // missing node or malformed XML throws and lands in the catch.
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, the parser does not fetch external resources such as DTDs
                // referenced by the reply.
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(responseXml);
                string returnCode = xmlDoc.DocumentElement.SelectSingleNode("returnStateInfo").SelectSingleNode("returnCode").InnerText;
                response.ReturnMsg = xmlDoc.DocumentElement.SelectSingleNode("returnStateInfo").SelectSingleNode("returnMessage").InnerText;
                // Only the exact string "0000" is treated as success; any other code sets
                // ReturnCode to -100.
                if (returnCode == "0000")
                {
                    string content = xmlDoc.DocumentElement.SelectSingleNode("Data").SelectSingleNode("content").InnerText;
                    // The content node holds Base64 text of a UTF-8 XML document. If the decode
                    // fails, FromBase64String returns "" and the LoadXml below throws, giving
                    // -200.
                    string decodeInfo = FromBase64String(content);
                    // The decoded payload is logged before it is parsed, so a reply that later
                    // fails to parse is still recorded.
                    InsertSystemLog("电子发票返回票据信息报文:" + decodeInfo);
                    XmlDocument jsonDoc = new XmlDocument();
                    jsonDoc.XmlResolver = null;
                    jsonDoc.LoadXml(decodeInfo);
                    response.ReturnCode = 0;
                    response.BillCode = jsonDoc.DocumentElement.SelectSingleNode("FP_DM").InnerText;
                    response.BillNum = jsonDoc.DocumentElement.SelectSingleNode("FP_HM").InnerText;
                    // The bill type does not come from the reply. It is the local rule with
                    // DZTaxType 1, read on the default connection.
                    response.BillType = GetDZBillType();
                    response.BillDate = jsonDoc.DocumentElement.SelectSingleNode("KPRQ").InnerText;
                    response.BillPDFUrl = jsonDoc.DocumentElement.SelectSingleNode("PDF_URL").InnerText;
                    response.BillJPGUrl = jsonDoc.DocumentElement.SelectSingleNode("JPG_URL").InnerText;
                }
                else
                {
                    // A non-success reply leaves every field except ReturnMsg untouched.
                    response.ReturnCode = -100;
                }
            }
            catch (Exception ex)
            {
                // Parsing errors are reported as -200 with the exception text, replacing any
                // message already set.
                response.ReturnCode = -200;
                response.ReturnMsg = ex.Message;
            }
        }

        /// <summary>
        /// 获取电子发票票据类型
        /// </summary>
        /// <returns></returns>
        private string GetDZBillType(int DBID)
        {
            // Returns the BillType of the first Bill_BillBookSerailRule row with DZTaxType 1, or
            // an empty string when there is none. It gives the same result as GetBillType(DBID,
            // 1).
            string billType = string.Empty;
            string strSql = "SELECT * FROM Bill_BillBookSerailRule WITH(NOLOCK) WHERE DZTaxType=1";
            DataTable dt = new DataTable();
            if (DBID > 1)
            {
                // 按DBID切换数据库连接
                var connectString = SubConnStringRouteByDBID(DBID);
                SqlConnection subConn = new SqlConnection(PublicFuction.Decrypt(connectString));
                DataSource.Query(subConn, strSql, null, dt);
            }
            else
                DataSource.Query(strSql, null, dt);
            if (dt.Rows.Count > 0)
            {
                billType = PublicFuction.CNullToStr(dt.Rows[0]["BillType"]);
            }
            return billType;
        }

        /// <summary>
        /// DBID 0 means the default connection.
        /// </summary>
        private string GetDZBillType()
        {
            return this.GetDZBillType(0);
        }

        /// <summary>
        /// Same query on a connection the caller supplies, so the caller decides which database is
        /// read.
        /// </summary>
        private string GetDZBillType(SqlConnection cnn)
        {
            string billType = string.Empty;
            string strSql = "SELECT * FROM Bill_BillBookSerailRule WITH(NOLOCK) WHERE DZTaxType=1";
            DataTable dt = new DataTable();
            DataSource.Query(cnn, strSql, null, dt);
            if (dt.Rows.Count > 0)
            {
                billType = PublicFuction.CNullToStr(dt.Rows[0]["BillType"]);
            }
            return billType;
        }

        /// <summary>
        /// Generalises GetDZBillType to any DZTaxType value. The integer is written into the SQL as
        /// digits, and the first matching rule wins.
        /// </summary>
        private string GetBillType(int DBID, int invType)
        {
            string BillType = string.Empty;
            string strSql = "SELECT * FROM Bill_BillBookSerailRule WITH(NOLOCK) WHERE DZTaxType=" + invType;
            DataTable dt = new DataTable();
            if (DBID > 1)
            {
                // 按DBID切换数据库连接
                var connectString = SubConnStringRouteByDBID(DBID);
                SqlConnection subConn = new SqlConnection(PublicFuction.Decrypt(connectString));
                DataSource.Query(subConn, strSql, null, dt);
            }
            else
                DataSource.Query(strSql, null, dt);
            if (dt.Rows.Count > 0)
            {
                BillType = PublicFuction.CNullToStr(dt.Rows[0]["BillType"]);
            }
            return BillType;
        }

        /// <summary>
        /// Default-connection shortcut with DBID 0.
        /// </summary>
        private string GetBillType(int invType)
        {
            return this.GetBillType(0, invType);
        }
        #endregion

        #region Base64字符串加密解密
        /// <summary>
        /// 字符串加密明文
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        private string ToBase64String(string content)
        {
            // Encodes the text as UTF-8 bytes, then as Base64. Any exception, for example from
            // null input, yields "", which is also what an empty input encodes to.
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(content);
                string result = Convert.ToBase64String(bytes);
                return result;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Base64 of raw bytes; a null array throws inside Convert and is returned as "".
        /// </summary>
        private string ToBase64String2(byte[] content)
        {
            try
            {
                string result = Convert.ToBase64String(content);
                return result;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// 字符串解密明文
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        private string FromBase64String(string content)
        {
            // Reverses ToBase64String. Invalid Base64 raises a FormatException, which is returned
            // as "", so callers cannot tell a bad payload from an empty one.
            try
            {
                byte[] bytes = Convert.FromBase64String(content);
                string result = Encoding.UTF8.GetString(bytes);
                return result;
            }
            catch (Exception)
            {
                return "";
            }
        }
        #endregion

        #region 日志记录
        /// <summary>
        /// 日志记录报文
        /// </summary>
        /// <param name="message"></param>
        private void InsertSystemLog(string message)
        {
            // Each call creates a new SystemOperationLog and writes one entry.
            SystemOperationLog log = new SystemOperationLog();
            log.add(message);
        }
        #endregion

        #region 获取指定收费员的百望用票据代码

        /// <summary>
        /// 获取指定收费员的百望用票据代码
        /// </summary>
        /// <param name="UserID"></param>
        /// <returns></returns>
        public string GetBW_BillCode(Int64 UserID)
        {
            // Looks up the bill code stored for one user. It returns "" when the user has none and
            // takes the first row when there are several.
            string billCode = "";
            string strSql = "SELECT BillCode FROM Wygl_Charge_BW_BillCode WITH(NOLOCK) WHERE UserID=@UserID";
            ParameterList param = new ParameterList();
            param.addParameter("@UserID", SqlDbType.BigInt, 0, UserID);
            DataTable dt = new DataTable();
            DataSource.Query(strSql, param, dt);
            if (dt.Rows.Count > 0)
            {
                billCode = PublicFuction.CNullToStr(dt.Rows[0]["BillCode"]);
            }
            return billCode;
        }
        #endregion

        /// <summary>
        /// 绑定客户信息
        /// </summary>
        /// <param name="paymentIDs"></param>
        private void BindCustomerTaxCode(string paymentIDs)
        {
            // Copies the customer tax code, bank account and address/phone from the customer of
            // the first matched payment row into the instance fields. The query uses only the
            // default connection.
            string paymentID = string.Empty;
            StringBuilder strSql = new StringBuilder();
            ParameterList param = new ParameterList();
            param.addParameter("@PaymentIDs", SqlDbType.VarChar, 0, paymentIDs);
            strSql.AppendLine("SELECT TOP 1 b.CustomerTaxCode, b.CustomerBankAccount, b.CustomerAddressPhone FROM ");
            strSql.AppendLine(" dbo.Wygl_Charge_ChargePayment a WITH(NOLOCK) inner join dbo.Wygl_Tenement_CustomerInfo b  WITH(NOLOCK) on a.CustomerID=b.ID ");
            strSql.AppendLine("WHERE a.ID IN(Select F1 From dbo.f_splitstr(@PaymentIDs,','))");
            DataTable dt = new DataTable();
            DataSource.Query(strSql.ToString(), param, dt);
            // With no match the three fields keep whatever values they already held, so a caller
            // can see values from an earlier bind.
            if (dt.Rows.Count > 0)
            {
                CustomerTaxCode = PublicFuction.CNullToStr(dt.Rows[0]["CustomerTaxCode"]);
                CustomerAddressPhone = PublicFuction.CNullToStr(dt.Rows[0]["CustomerAddressPhone"]);
                CustomerBankAccount = PublicFuction.CNullToStr(dt.Rows[0]["CustomerBankAccount"]);
            }
        }

        /// <summary>
        /// 多张票符合要求提交税票【提交票据信息，获取税票PDF地址】
        /// </summary>
        public void PostDZFPBillInfo(string FPQQLSH, string CustomerName, string CustomerTaxCode, string CustomerAddressPhone, string CustomerBankAccount, string Remark, string ChargePaymentID, string ChargePreID, string kPRUserName, string fHRUserName, string sKRUserName, string MobilePhone, string SessionID)
        {
            // Forwards with IsAlipayCharge 0 and empty chargeBacklist and UnitValue. In the full
            // overload the trailing arguments are IsAlipayCharge, chargeBacklist and UnitValue, in
            // that order.
            this.PostDZFPBillInfo(FPQQLSH, CustomerName, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark, ChargePaymentID, ChargePreID, kPRUserName, fHRUserName, sKRUserName, MobilePhone, SessionID, 0, "", "");
        }

        /// <summary>
        /// Forwards the backlist and unit value unchanged, with IsAlipayCharge 0.
        /// </summary>
        public void PostDZFPBillInfo(string FPQQLSH, string CustomerName, string CustomerTaxCode, string CustomerAddressPhone, string CustomerBankAccount, string Remark, string ChargePaymentID, string ChargePreID, string kPRUserName, string fHRUserName, string sKRUserName, string MobilePhone, string SessionID, string chargeBacklist, string UnitValue)
        {
            this.PostDZFPBillInfo(FPQQLSH, CustomerName, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark, ChargePaymentID, ChargePreID, kPRUserName, fHRUserName, sKRUserName, MobilePhone, SessionID, 0, chargeBacklist, UnitValue);
        }

        /// <summary>
        /// This overload takes UnitValue before IsAlipayCharge, the reverse of the full overload.
        /// The call reorders them and passes an empty chargeBacklist; overload resolution tells it
        /// apart from the previous one by the int in the last position.
        /// </summary>
        public void PostDZFPBillInfo(string FPQQLSH, string CustomerName, string CustomerTaxCode, string CustomerAddressPhone, string CustomerBankAccount, string Remark, string ChargePaymentID, string ChargePreID, string kPRUserName, string fHRUserName, string sKRUserName, string MobilePhone, string SessionID, string UnitValue, int IsAlipayCharge)
        {
            this.PostDZFPBillInfo(FPQQLSH, CustomerName, CustomerTaxCode, CustomerAddressPhone, CustomerBankAccount, Remark, ChargePaymentID, ChargePreID, kPRUserName, fHRUserName, sKRUserName, MobilePhone, SessionID, IsAlipayCharge, "", UnitValue);
        }
    }
}
