/*
 * Exports payment batches to Excel workbooks, files them as attachments, and sends rollback
 * notices over SOAP; it also provides an MD5 hex helper. ToExcelPayment handles each
 * comma-separated batch ID in turn. For each one it writes detail rows, then two levels of
 * subtotals and a grand total to one sheet, saves the file under the upload folder, registers it
 * with SystemFile and NcFileUpload, and sets NcState = 1 on the batch. SubmitReturnToNCCW takes
 * the newest unpushed row in System_NcReturnLog for a document and posts it as a SOAP envelope. It
 * sets IsPushed = 1 only when the JSON inside the reply's return element reports success.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using BelleRia.Base;
using BelleRia;
using BelleRia.Ado;
using BelleRia.Tools;
using Aspose.Cells;
using System.IO;
using System.Xml;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;
using System.Net.Security;
using System.Drawing.Imaging;
using System.Data.SqlClient;
using Newtonsoft.Json;
using System.Web;
using Newtonsoft.Json.Linq;

using System.IO;
using System.Web;
using System.Xml;

namespace WyglClass.Charge
{
    public partial class PushBill
    {
        /// <summary>
        /// Creates one workbook per ID in paramString. Each workbook runs in its own loop iteration
        /// and nothing is shared between iterations. There is no try/catch, so an exception on one
        /// ID stops all later IDs. Files and status updates already written for earlier IDs stay in
        /// place.
        /// </summary>
        public void ToExcelPayment(string paramString)
        {
            // Split keeps empty entries, so "12,,13" or a trailing comma yields an empty ID. That
            // empty ID still runs the queries below.
            string[] strArray = paramString.Split(',');
            foreach (string paymentId in strArray)
            {
                // Each ID gets a fresh Workbook, and only its first worksheet is used.
                Workbook book = new Workbook();
                book.Worksheets[0].Name = "付款单单据";
                // The file name contains the raw ID, so running the same ID again builds the same
                // path. Saving then overwrites the earlier file.
                string filename = "付款单单据(" + paymentId + ").xlsx";
                Aspose.Cells.ValidationCollection validations = book.Worksheets[0].Validations;
                Cells cells = book.Worksheets[0].Cells;
                Style style = new Aspose.Cells.Style();

                // The header order must match the column indexes used in every row loop below.
                // Column 0 is the customer, 6 to 9 are the amounts, and 13 is the operator.
                string[] excelHeaderName = {"客户", "房产", "费用类型", "财务科目", "结算方式", "结算账户", "发生额", "折扣", "税额", "不含税金额",
                "税率", "发生时间", "票据号码", "操作员" };
                cells["A1"].PutValue(excelHeaderName[0]);
                cells["B1"].PutValue(excelHeaderName[1]);
                cells["C1"].PutValue(excelHeaderName[2]);
                cells["D1"].PutValue(excelHeaderName[3]);
                cells["E1"].PutValue(excelHeaderName[4]);
                cells["F1"].PutValue(excelHeaderName[5]);
                cells["G1"].PutValue(excelHeaderName[6]);
                cells["H1"].PutValue(excelHeaderName[7]);
                cells["I1"].PutValue(excelHeaderName[8]);
                cells["J1"].PutValue(excelHeaderName[9]);
                cells["K1"].PutValue(excelHeaderName[10]);
                cells["L1"].PutValue(excelHeaderName[11]);
                cells["M1"].PutValue(excelHeaderName[12]);
                cells["N1"].PutValue(excelHeaderName[13]);

                // Merges three sources under one column shape with UNION ALL: charge payments,
                // prepayment details and deposit details, each joined to the batch through
                // VoucherBatchGuid. Prepayments have no discount and fall back to a fixed item
                // label when no charge item matches. Deposits use zero for discount, tax rate and
                // tax, and copy OccurBalance into NotTaxAmount. The two queries below wrap this
                // same text as a subquery, so a change here has to be repeated there.
                string sqlString = " SELECT b.VoucherBatchGuid,d.HouseName,cst.CustomerName,e.ChargeItemName," +
                                   "sub.SubjectName,sq.ParamValueName AS SquareTypeName,c.PayBankNo,c.ChargePaid as OccurBalance,c.DisCount," +
                                   "c.TaxRate,c.TaxAmount,c.NotTaxAmount,c.RealDoDate as OperatorDate,c.BillNo,users.UserName " +
                                   " FROM  Wygl_Charge_CW_Interface_Main b WITH(NOLOCK) " +
                                   " INNER JOIN dbo.Wygl_Charge_ChargePayment c WITH(NOLOCK) ON b.VoucherBatchGuid = c.VoucherBatchGuid " +
                                   "LEFT JOIN dbo.CRM_HouseInfo d WITH(NOLOCK) ON c.HouseID = d.ID LEFT JOIN dbo.Wygl_Charge_ChargeItem e WITH(NOLOCK)  " +
                                   "ON c.ChargeItemID = e.ID LEFT JOIN dbo.System_ParamValue sq WITH(NOLOCK) ON c.SquareTypeID = sq.ParamValue AND sq.ParamTypeID = '30350002' " +
                                   "LEFT JOIN dbo.Wygl_Tenement_CustomerInfo cst WITH(NOLOCK) ON c.CustomerID = cst.ID LEFT JOIN dbo.System_Users users WITH(NOLOCK) " +
                                   " ON c.UserID = users.UserID " +
                                   "LEFT JOIN dbo.Wygl_Charge_SysSubject sub WITH(NOLOCK) ON c.SubjectCode = sub.SubjectCode " +
                                   "WHERE b.ID = @PaymentID UNION ALL " +
                                   "SELECT b.VoucherBatchGuid,d.HouseName,cst.CustomerName,isnull(e.ChargeItemName,'综合预收款') ChargeItemName,sub.SubjectName,sq.ParamValueName AS SquareTypeName,c.PayBankNo, " +
                                   "c.OccurBalance,0 AS DisCount,c.TaxRate,c.TaxAmount,c.NotTaxAmount,c.OperatorDate,c.BillNo,users.UserName " +
                                   "FROM  Wygl_Charge_CW_Interface_Main b WITH(NOLOCK) " +
                                   "INNER JOIN dbo.Wygl_Charge_PrePaymentDetail c WITH(NOLOCK) ON b.VoucherBatchGuid = c.VoucherBatchGuid LEFT JOIN dbo.CRM_HouseInfo d WITH(NOLOCK) ON c.HouseID = d.ID " +
                                    "LEFT JOIN dbo.Wygl_Charge_ChargeItem e WITH(NOLOCK) ON c.ChargeItemID = e.ID  LEFT JOIN dbo.System_ParamValue sq WITH(NOLOCK) ON c.SquareTypeID = sq.ParamValue AND sq.ParamTypeID = '30350002' " +
                                    "LEFT JOIN dbo.Wygl_Tenement_CustomerInfo cst WITH(NOLOCK) ON c.CustomerID = cst.ID " +
                                    "LEFT JOIN dbo.System_Users users WITH(NOLOCK) ON c.UserID = users.UserID " +
                                    "LEFT JOIN dbo.Wygl_Charge_SysSubject sub WITH(NOLOCK) ON c.SubjectCode = sub.SubjectCode " +
                                    "WHERE b.ID = @PaymentID UNION ALL SELECT b.VoucherBatchGuid,d.HouseName,cst.CustomerName,e.ParamValueName AS ChargeItemName,sub.SubjectName,sq.ParamValueName AS SquareTypeName," +
                                    "c.PayBankNo,c.OccurBalance,0 AS DisCount,0 AS TaxRate,0 AS TaxAmount,c.OccurBalance AS NotTaxAmount,c.OperatorDate,c.BillNum AS BillNo,users.UserName " +
                                    "FROM  Wygl_Charge_CW_Interface_Main b WITH(NOLOCK)  INNER JOIN dbo.Wygl_Charge_ChargeDepositDetail c WITH(NOLOCK) ON b.VoucherBatchGuid = c.VoucherBatchGuid  " +
                                    "LEFT JOIN dbo.CRM_HouseInfo d WITH(NOLOCK) ON c.HouseID = d.ID " +
                                    "left join System_ParamValue e with(nolock) on e.ParamTypeID = '30350004' and e.ParamValue = c.ChargeID  " +
                                    " LEFT JOIN dbo.System_ParamValue sq WITH(NOLOCK) ON c.SquareTypeID = sq.ParamValue AND sq.ParamTypeID = '30350002' " +
                                    "LEFT JOIN dbo.Wygl_Tenement_CustomerInfo cst WITH(NOLOCK) ON c.CustomerID = cst.ID " +
                                    "LEFT JOIN dbo.System_Users users WITH(NOLOCK) ON c.UserID = users.UserID " +
                                    "LEFT JOIN dbo.Wygl_Charge_SysSubject sub WITH(NOLOCK) ON c.SubjectCode = sub.SubjectCode " +
                                    "WHERE b.ID = @PaymentID";
                DataTable dtbody = new DataTable();
                var bodyParam = new ParameterList();
                // The ID is bound as a VarChar parameter rather than concatenated into the SQL.
                // Size 0 is passed to ParameterList as shown.
                bodyParam.addParameter("@PaymentID", SqlDbType.VarChar, 0, paymentId);
                DataSource.Query(sqlString, bodyParam, dtbody);
                // These running totals feed the grand-total row. They are summed in C# from the
                // detail rows, not taken from SQL.
                decimal totalMoney = 0M;
                decimal totalDis = 0M;
                decimal totalTax = 0M;
                decimal totalNotTax = 0M;
                // Detail row i goes to sheet row i + 1 because row 0 holds the headers. Every
                // value is written through ToString(), so cells hold text, not numbers. A DBNull
                // column becomes an empty string.
                for (int i = 0; i < dtbody.Rows.Count; i++)
                {
                    DataRow row = dtbody.Rows[i];
                    cells[(i + 1), 0].PutValue(row["CustomerName"].ToString());
                    cells[(i + 1), 1].PutValue(row["HouseName"].ToString());
                    cells[(i + 1), 2].PutValue(row["ChargeItemName"].ToString());
                    cells[(i + 1), 3].PutValue(row["SubjectName"].ToString());
                    cells[(i + 1), 4].PutValue(row["SquareTypeName"].ToString());
                    cells[(i + 1), 5].PutValue(row["PayBankNo"].ToString());
                    cells[(i + 1), 6].PutValue(row["OccurBalance"].ToString());
                    cells[(i + 1), 7].PutValue(row["DisCount"].ToString());
                    cells[(i + 1), 8].PutValue(row["TaxAmount"].ToString());
                    cells[(i + 1), 9].PutValue(row["NotTaxAmount"].ToString());
                    cells[(i + 1), 10].PutValue(row["TaxRate"].ToString());
                    cells[(i + 1), 11].PutValue(row["OperatorDate"].ToString());
                    cells[(i + 1), 12].PutValue(row["BillNo"].ToString());
                    cells[(i + 1), 13].PutValue(row["UserName"].ToString());
                    // The same text written to the cell is converted back with CNullToDec and
                    // added to the totals. Each detail row therefore contributes once to each of
                    // the four sums.
                    totalMoney += PublicFuction.CNullToDec(row["OccurBalance"].ToString());
                    totalDis += PublicFuction.CNullToDec(row["DisCount"].ToString());
                    totalTax += PublicFuction.CNullToDec(row["TaxAmount"].ToString());
                    totalNotTax += PublicFuction.CNullToDec(row["NotTaxAmount"].ToString());
                }
                // Groups the same union by house, customer, charge item and settlement type. This
                // gives one subtotal row per combination, with the four amount columns summed.
                // UNION ALL keeps duplicate rows, so every source row is counted.
                sqlString = "SELECT tt.HouseName,tt.CustomerName,tt.ChargeItemName,tt.SquareTypeName,SUM(tt.OccurBalance) as OccurBalance,SUM(tt.DisCount) as DisCount," +
                            "SUM(tt.TaxAmount) as TaxAmount,SUM(tt.NotTaxAmount) as NotTaxAmount FROM (" +
                                    " SELECT b.VoucherBatchGuid,d.HouseName,cst.CustomerName,e.ChargeItemName," +
                                   "sub.SubjectName,sq.ParamValueName AS SquareTypeName,c.PayBankNo,c.ChargePaid as OccurBalance,c.DisCount," +
                                   "c.TaxRate,c.TaxAmount,c.NotTaxAmount,c.RealDoDate as OperatorDate,c.BillNo,users.UserName " +
                                   " FROM  Wygl_Charge_CW_Interface_Main b WITH(NOLOCK) " +
                                   " INNER JOIN dbo.Wygl_Charge_ChargePayment c WITH(NOLOCK) ON b.VoucherBatchGuid = c.VoucherBatchGuid " +
                                   "LEFT JOIN dbo.CRM_HouseInfo d WITH(NOLOCK) ON c.HouseID = d.ID LEFT JOIN dbo.Wygl_Charge_ChargeItem e WITH(NOLOCK)  " +
                                   "ON c.ChargeItemID = e.ID LEFT JOIN dbo.System_ParamValue sq WITH(NOLOCK) ON c.SquareTypeID = sq.ParamValue AND sq.ParamTypeID = '30350002' " +
                                   "LEFT JOIN dbo.Wygl_Tenement_CustomerInfo cst WITH(NOLOCK) ON c.CustomerID = cst.ID LEFT JOIN dbo.System_Users users WITH(NOLOCK) " +
                                   " ON c.UserID = users.UserID " +
                                   "LEFT JOIN dbo.Wygl_Charge_SysSubject sub WITH(NOLOCK) ON c.SubjectCode = sub.SubjectCode " +
                                   "WHERE b.ID = @PaymentID UNION ALL " +
                                   "SELECT b.VoucherBatchGuid,d.HouseName,cst.CustomerName,isnull(e.ChargeItemName,'综合预收款') ChargeItemName,sub.SubjectName,sq.ParamValueName AS SquareTypeName,c.PayBankNo, " +
                                   "c.OccurBalance,0 AS DisCount,c.TaxRate,c.TaxAmount,c.NotTaxAmount,c.OperatorDate,c.BillNo,users.UserName " +
                                   "FROM  Wygl_Charge_CW_Interface_Main b WITH(NOLOCK) " +
                                   "INNER JOIN dbo.Wygl_Charge_PrePaymentDetail c WITH(NOLOCK) ON b.VoucherBatchGuid = c.VoucherBatchGuid LEFT JOIN dbo.CRM_HouseInfo d WITH(NOLOCK) ON c.HouseID = d.ID " +
                                    "LEFT JOIN dbo.Wygl_Charge_ChargeItem e WITH(NOLOCK) ON c.ChargeItemID = e.ID  LEFT JOIN dbo.System_ParamValue sq WITH(NOLOCK) ON c.SquareTypeID = sq.ParamValue AND sq.ParamTypeID = '30350002' " +
                                    "LEFT JOIN dbo.Wygl_Tenement_CustomerInfo cst WITH(NOLOCK) ON c.CustomerID = cst.ID " +
                                    "LEFT JOIN dbo.System_Users users WITH(NOLOCK) ON c.UserID = users.UserID " +
                                    "LEFT JOIN dbo.Wygl_Charge_SysSubject sub WITH(NOLOCK) ON c.SubjectCode = sub.SubjectCode " +
                                    "WHERE b.ID = @PaymentID UNION ALL SELECT b.VoucherBatchGuid,d.HouseName,cst.CustomerName,e.ParamValueName AS ChargeItemName,sub.SubjectName,sq.ParamValueName AS SquareTypeName," +
                                    "c.PayBankNo,c.OccurBalance,0 AS DisCount,0 AS TaxRate,0 AS TaxAmount,c.OccurBalance AS NotTaxAmount,c.OperatorDate,c.BillNum AS BillNo,users.UserName " +
                                    "FROM  Wygl_Charge_CW_Interface_Main b WITH(NOLOCK)  INNER JOIN dbo.Wygl_Charge_ChargeDepositDetail c WITH(NOLOCK) ON b.VoucherBatchGuid = c.VoucherBatchGuid  " +
                                    "LEFT JOIN dbo.CRM_HouseInfo d WITH(NOLOCK) ON c.HouseID = d.ID " +
                                    "left join System_ParamValue e with(nolock) on e.ParamTypeID = '30350004' and e.ParamValue = c.ChargeID  " +
                                    " LEFT JOIN dbo.System_ParamValue sq WITH(NOLOCK) ON c.SquareTypeID = sq.ParamValue AND sq.ParamTypeID = '30350002' " +
                                    "LEFT JOIN dbo.Wygl_Tenement_CustomerInfo cst WITH(NOLOCK) ON c.CustomerID = cst.ID " +
                                    "LEFT JOIN dbo.System_Users users WITH(NOLOCK) ON c.UserID = users.UserID " +
                                    "LEFT JOIN dbo.Wygl_Charge_SysSubject sub WITH(NOLOCK) ON c.SubjectCode = sub.SubjectCode " +
                                    "WHERE b.ID = @PaymentID) tt GROUP BY tt.HouseName,tt.CustomerName,tt.ChargeItemName,tt.SquareTypeName ";
                DataTable dtbodyxj = new DataTable();
                var subtotalParam = new ParameterList();
                subtotalParam.addParameter("@PaymentID", SqlDbType.VarChar, 0, paymentId);
                DataSource.Query(sqlString, subtotalParam, dtbodyxj);
                // Subtotal rows start directly below the details at row dtbody.Rows.Count + 1 + i.
                // For example, with 4 details, the first subtotal lands on row 5.
                for (int i = 0; i < dtbodyxj.Rows.Count; i++)
                {
                    DataRow row = dtbodyxj.Rows[i];
                    cells[(i + dtbody.Rows.Count + 1), 0].PutValue(row["CustomerName"].ToString());
                    cells[(i + dtbody.Rows.Count + 1), 1].PutValue(row["HouseName"].ToString());
                    // The subtotal marker is appended to the item name and the settlement-type
                    // name. When either is null, the cell holds only the marker. Subject, account,
                    // tax rate, date, bill number and operator are blanked, because they are not
                    // grouped.
                    cells[(i + dtbody.Rows.Count + 1), 2].PutValue(row["ChargeItemName"].ToString() + "小计");
                    cells[(i + dtbody.Rows.Count + 1), 3].PutValue("");
                    cells[(i + dtbody.Rows.Count + 1), 4].PutValue(row["SquareTypeName"].ToString() + "小计");
                    cells[(i + dtbody.Rows.Count + 1), 5].PutValue("");
                    cells[(i + dtbody.Rows.Count + 1), 6].PutValue(row["OccurBalance"].ToString());
                    cells[(i + dtbody.Rows.Count + 1), 7].PutValue(row["DisCount"].ToString());
                    cells[(i + dtbody.Rows.Count + 1), 8].PutValue(row["TaxAmount"].ToString());
                    cells[(i + dtbody.Rows.Count + 1), 9].PutValue(row["NotTaxAmount"].ToString());
                    cells[(i + dtbody.Rows.Count + 1), 10].PutValue("");
                    cells[(i + dtbody.Rows.Count + 1), 11].PutValue("");
                    cells[(i + dtbody.Rows.Count + 1), 12].PutValue("");
                    cells[(i + dtbody.Rows.Count + 1), 13].PutValue("");
                }
                // Groups the same union by charge item only, giving one row per item across all
                // houses and customers.
                sqlString = "SELECT tt.ChargeItemName,SUM(tt.OccurBalance) as OccurBalance,SUM(tt.DisCount) as DisCount," +
                            "SUM(tt.TaxAmount) as TaxAmount,SUM(tt.NotTaxAmount) as NotTaxAmount FROM (" +
                                    " SELECT b.VoucherBatchGuid,d.HouseName,cst.CustomerName,e.ChargeItemName," +
                                   "sub.SubjectName,sq.ParamValueName AS SquareTypeName,c.PayBankNo,c.ChargePaid as OccurBalance,c.DisCount," +
                                   "c.TaxRate,c.TaxAmount,c.NotTaxAmount,c.RealDoDate as OperatorDate,c.BillNo,users.UserName " +
                                   " FROM  Wygl_Charge_CW_Interface_Main b WITH(NOLOCK) " +
                                   " INNER JOIN dbo.Wygl_Charge_ChargePayment c WITH(NOLOCK) ON b.VoucherBatchGuid = c.VoucherBatchGuid " +
                                   "LEFT JOIN dbo.CRM_HouseInfo d WITH(NOLOCK) ON c.HouseID = d.ID LEFT JOIN dbo.Wygl_Charge_ChargeItem e WITH(NOLOCK)  " +
                                   "ON c.ChargeItemID = e.ID LEFT JOIN dbo.System_ParamValue sq WITH(NOLOCK) ON c.SquareTypeID = sq.ParamValue AND sq.ParamTypeID = '30350002' " +
                                   "LEFT JOIN dbo.Wygl_Tenement_CustomerInfo cst WITH(NOLOCK) ON c.CustomerID = cst.ID LEFT JOIN dbo.System_Users users WITH(NOLOCK) " +
                                   " ON c.UserID = users.UserID " +
                                   "LEFT JOIN dbo.Wygl_Charge_SysSubject sub WITH(NOLOCK) ON c.SubjectCode = sub.SubjectCode " +
                                   "WHERE b.ID = @PaymentID UNION ALL " +
                                   "SELECT b.VoucherBatchGuid,d.HouseName,cst.CustomerName,isnull(e.ChargeItemName,'综合预收款') ChargeItemName,sub.SubjectName,sq.ParamValueName AS SquareTypeName,c.PayBankNo, " +
                                   "c.OccurBalance,0 AS DisCount,c.TaxRate,c.TaxAmount,c.NotTaxAmount,c.OperatorDate,c.BillNo,users.UserName " +
                                   "FROM  Wygl_Charge_CW_Interface_Main b WITH(NOLOCK) " +
                                   "INNER JOIN dbo.Wygl_Charge_PrePaymentDetail c WITH(NOLOCK) ON b.VoucherBatchGuid = c.VoucherBatchGuid LEFT JOIN dbo.CRM_HouseInfo d WITH(NOLOCK) ON c.HouseID = d.ID " +
                                    "LEFT JOIN dbo.Wygl_Charge_ChargeItem e WITH(NOLOCK) ON c.ChargeItemID = e.ID  LEFT JOIN dbo.System_ParamValue sq WITH(NOLOCK) ON c.SquareTypeID = sq.ParamValue AND sq.ParamTypeID = '30350002' " +
                                    "LEFT JOIN dbo.Wygl_Tenement_CustomerInfo cst WITH(NOLOCK) ON c.CustomerID = cst.ID " +
                                    "LEFT JOIN dbo.System_Users users WITH(NOLOCK) ON c.UserID = users.UserID " +
                                    "LEFT JOIN dbo.Wygl_Charge_SysSubject sub WITH(NOLOCK) ON c.SubjectCode = sub.SubjectCode " +
                                    "WHERE b.ID = @PaymentID UNION ALL SELECT b.VoucherBatchGuid,d.HouseName,cst.CustomerName,e.ParamValueName AS ChargeItemName,sub.SubjectName,sq.ParamValueName AS SquareTypeName," +
                                    "c.PayBankNo,c.OccurBalance,0 AS DisCount,0 AS TaxRate,0 AS TaxAmount,c.OccurBalance AS NotTaxAmount,c.OperatorDate,c.BillNum AS BillNo,users.UserName " +
                                    "FROM  Wygl_Charge_CW_Interface_Main b WITH(NOLOCK)  INNER JOIN dbo.Wygl_Charge_ChargeDepositDetail c WITH(NOLOCK) ON b.VoucherBatchGuid = c.VoucherBatchGuid  " +
                                    "LEFT JOIN dbo.CRM_HouseInfo d WITH(NOLOCK) ON c.HouseID = d.ID " +
                                    "left join System_ParamValue e with(nolock) on e.ParamTypeID = '30350004' and e.ParamValue = c.ChargeID  " +
                                    " LEFT JOIN dbo.System_ParamValue sq WITH(NOLOCK) ON c.SquareTypeID = sq.ParamValue AND sq.ParamTypeID = '30350002' " +
                                    "LEFT JOIN dbo.Wygl_Tenement_CustomerInfo cst WITH(NOLOCK) ON c.CustomerID = cst.ID " +
                                    "LEFT JOIN dbo.System_Users users WITH(NOLOCK) ON c.UserID = users.UserID " +
                                    "LEFT JOIN dbo.Wygl_Charge_SysSubject sub WITH(NOLOCK) ON c.SubjectCode = sub.SubjectCode " +
                                    "WHERE b.ID = @PaymentID) tt GROUP BY tt.ChargeItemName";
                DataTable dtbodyxj2 = new DataTable();
                var itemTotalParam = new ParameterList();
                itemTotalParam.addParameter("@PaymentID", SqlDbType.VarChar, 0, paymentId);
                DataSource.Query(sqlString, itemTotalParam, dtbodyxj2);
                // Item rows follow the subtotals, offset by both earlier row counts.
                for (int i = 0; i < dtbodyxj2.Rows.Count; i++)
                {
                    DataRow row = dtbodyxj2.Rows[i];
                    // Column 0 carries a fixed label, and the item name goes in column 4 with the
                    // marker appended, not in column 2.
                    cells[(i + dtbody.Rows.Count + dtbodyxj.Rows.Count + 1), 0].PutValue("费用类型小计");
                    cells[(i + dtbody.Rows.Count + dtbodyxj.Rows.Count + 1), 1].PutValue("");
                    cells[(i + dtbody.Rows.Count + dtbodyxj.Rows.Count + 1), 2].PutValue("");
                    cells[(i + dtbody.Rows.Count + dtbodyxj.Rows.Count + 1), 3].PutValue("");
                    cells[(i + dtbody.Rows.Count + dtbodyxj.Rows.Count + 1), 4].PutValue(row["ChargeItemName"].ToString() + "小计");
                    cells[(i + dtbody.Rows.Count + dtbodyxj.Rows.Count + 1), 5].PutValue("");
                    cells[(i + dtbody.Rows.Count + dtbodyxj.Rows.Count + 1), 6].PutValue(row["OccurBalance"].ToString());
                    cells[(i + dtbody.Rows.Count + dtbodyxj.Rows.Count + 1), 7].PutValue(row["DisCount"].ToString());
                    cells[(i + dtbody.Rows.Count + dtbodyxj.Rows.Count + 1), 8].PutValue(row["TaxAmount"].ToString());
                    cells[(i + dtbody.Rows.Count + dtbodyxj.Rows.Count + 1), 9].PutValue(row["NotTaxAmount"].ToString());
                    cells[(i + dtbody.Rows.Count + dtbodyxj.Rows.Count + 1), 10].PutValue("");
                    cells[(i + dtbody.Rows.Count + dtbodyxj.Rows.Count + 1), 11].PutValue("");
                    cells[(i + dtbody.Rows.Count + dtbodyxj.Rows.Count + 1), 12].PutValue("");
                    cells[(i + dtbody.Rows.Count + dtbodyxj.Rows.Count + 1), 13].PutValue("");
                }
                // The grand total sits one row past everything else. For example, with 5 details,
                // 3 subtotals and 2 item rows: details occupy rows 1 to 5, subtotals 6 to 8, item
                // rows 9 to 10, and the total goes on row 5 + 3 + 2 + 1 = 11 (sheet row 12).
                cells[(dtbody.Rows.Count + dtbodyxj.Rows.Count + dtbodyxj2.Rows.Count + 1), 0].PutValue("合计");
                cells[(dtbody.Rows.Count + dtbodyxj.Rows.Count + dtbodyxj2.Rows.Count + 1), 1].PutValue("");
                cells[(dtbody.Rows.Count + dtbodyxj.Rows.Count + dtbodyxj2.Rows.Count + 1), 2].PutValue("");
                cells[(dtbody.Rows.Count + dtbodyxj.Rows.Count + dtbodyxj2.Rows.Count + 1), 3].PutValue("");
                cells[(dtbody.Rows.Count + dtbodyxj.Rows.Count + dtbodyxj2.Rows.Count + 1), 4].PutValue("");
                cells[(dtbody.Rows.Count + dtbodyxj.Rows.Count + dtbodyxj2.Rows.Count + 1), 5].PutValue("");
                // decimal.ToString() keeps the scale of the summed values. For example, 10.50M +
                // 2.25M gives "12.75".
                cells[(dtbody.Rows.Count + dtbodyxj.Rows.Count + dtbodyxj2.Rows.Count + 1), 6].PutValue(totalMoney.ToString());
                cells[(dtbody.Rows.Count + dtbodyxj.Rows.Count + dtbodyxj2.Rows.Count + 1), 7].PutValue(totalDis.ToString());
                cells[(dtbody.Rows.Count + dtbodyxj.Rows.Count + dtbodyxj2.Rows.Count + 1), 8].PutValue(totalTax.ToString());
                cells[(dtbody.Rows.Count + dtbodyxj.Rows.Count + dtbodyxj2.Rows.Count + 1), 9].PutValue(totalNotTax.ToString());
                cells[(dtbody.Rows.Count + dtbodyxj.Rows.Count + dtbodyxj2.Rows.Count + 1), 10].PutValue("");
                cells[(dtbody.Rows.Count + dtbodyxj.Rows.Count + dtbodyxj2.Rows.Count + 1), 11].PutValue("");
                cells[(dtbody.Rows.Count + dtbodyxj.Rows.Count + dtbodyxj2.Rows.Count + 1), 12].PutValue("");
                cells[(dtbody.Rows.Count + dtbodyxj.Rows.Count + dtbodyxj2.Rows.Count + 1), 13].PutValue("");
                // MaxRow and MaxColumn are zero-based indexes of the last used row and column.
                // MaxColumn is 13 here, because the header always fills columns 0 to 13.
                int maxrow = cells.MaxRow;
                int maxcol = cells.MaxColumn;
                // Autofits columns with index below maxcol across rows 0 to maxrow.
                for (int i = 0; i < maxcol; i++)
                {
                    book.Worksheets[0].AutoFitColumn(i, 0, maxrow);
                }
                // After autofitting, the same columns are widened by 30 pixels on top of their
                // fitted width. This pass must run second, or the autofit would undo the extra
                // width.
                for (int i = 0; i < maxcol; i++)
                {
                    cells.SetColumnWidthPixel(i, cells.GetColumnWidthPixel(i) + 30);
                }

                // path and outpath are built from the same parts, so they are equal. The file is
                // saved to outpath, and path is the one handed to InsertFile.
                string path = FileUoload.SavePath + "\\NcFile\\" + filename;
                string outPathDirectory = FileUoload.SavePath + "\\NcFile\\";
                // The NcFile subfolder under FileUoload.SavePath is created on first use, so Save
                // does not fail on a missing directory.
                if (!Directory.Exists(outPathDirectory))
                {
                    Directory.CreateDirectory(outPathDirectory);
                }

                string outpath = FileUoload.SavePath + "\\NcFile\\" + filename;
                // Saving happens before the batch GUID is read. If the query returned no detail
                // rows, the file is written first and the Rows[0] access below then throws, so no
                // attachment record or status update follows.
                book.Save(outpath);
                //导入到系统附件
                long fileId = new SystemFile().getFileId();
                // The batch GUID is taken from the first detail row. Every row was selected
                // through the same b.ID filter.
                string VoucherBatchGuid = dtbody.Rows[0]["VoucherBatchGuid"].ToString();
                // The attachment record stores a path relative to the upload root, while the file
                // itself was written under SavePath. Both end in NcFile plus the same file name.
                new SystemFile().add(fileId.ToString(), filename, "upload\\file\\NcFile\\" + filename, 0);
                NcFileUpload xv = new NcFileUpload();
                // Links the new file ID to the batch GUID before FileUpload is called for the same
                // GUID. Both calls use the file already saved on disk.
                xv.InsertFile(filename, fileId, VoucherBatchGuid, "1", "1", path);
                xv.FileUpload(VoucherBatchGuid, VoucherBatchGuid);


                //**********************操作接口状态字段********************
                sqlString = "UPDATE Wygl_Charge_CW_Interface_Main SET NcState = 1 " +
                                " WHERE VoucherBatchGuid = @VoucherBatchGuid";
                var updateParam = new ParameterList();
                updateParam.addParameter("@VoucherBatchGuid", SqlDbType.VarChar, 0, VoucherBatchGuid);
                // Marks every interface row with this batch GUID as NcState = 1. This runs only
                // after the save and both upload calls have returned without throwing.
                DataSource.Execute(sqlString, updateParam);

            }
        }

          /// <summary>
        /// 推送回退信息至NC财务
        /// </summary>
        public  ReturnCode SubmitReturnToNCCW(string BatchNo, string BillType)
        {
            // Code 100 is also returned when there is no pending log row. So 100 covers both
            // "sent" and "nothing to send", and only -100 signals a failure.
            var returnCode = new ReturnCode();
            returnCode.Code = 100;
            try
            {
                // The parameter value read here is passed unchanged as the first argument of the
                // SOAP call below.
                string isPush = PublicFuction.CNullToStr(new SystemParamValue().getParamValue("30502007", "7"));

                // Only the newest unpushed entry for this document and bill type is sent, ordered
                // by ReTime descending. Older unpushed entries stay at IsPushed = 0 and are not
                // sent in this call.
                string getWaitPushData = "SELECT TOP 1 * FROM System_NcReturnLog WHERE IsPushed=0 AND DocNo=@DocNo AND BillType=@BillType ORDER BY ReTime DESC";
                var dt = new DataTable();
                var param = new ParameterList();
                param.addParameter("@DocNo", SqlDbType.VarChar, 0, BatchNo);
                param.addParameter("@BillType", SqlDbType.VarChar, 0, BillType);
                DataSource.Query(getWaitPushData, param, dt);
                // Logs the document number with the count of pending rows found, which is 0 or 1
                // because of TOP 1.
                new SystemOperationLog().add(BatchNo + ":" + dt.Rows.Count);
                if (dt.Rows.Count > 0)
                {

                    var sb = new System.Text.StringBuilder();
                    // The envelope is assembled as plain text. Element names, including
                    // saveRetutrnMsg, must match the remote operation exactly as written.
                    sb.Append(@"<?xml version=""1.0"" encoding=""utf-8""?>");
                    sb.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:ret=\"http://elralor.itf.nc/ReturnBillMessage\">");
                    sb.Append("<soapenv:Header />");
                    sb.Append("<soapenv:Body>");
                    sb.Append("<ret:saveRetutrnMsg>");
                    sb.Append("<returnMessageVO>");
                    sb.Append("<docno>" + PublicFuction.CNullToStr(dt.Rows[0]["DocNo"]) + "</docno>");
                    // billtype is always sent as 3. The BillType argument only filters the log
                    // query and is not copied into the message.
                    sb.Append("<billtype>3</billtype>");
                    sb.Append("<reDetails>" + PublicFuction.CNullToStr(dt.Rows[0]["ReDetails"]) + "</reDetails>");
                    sb.Append("<rePerson>" + PublicFuction.CNullToStr(dt.Rows[0]["RePerson"]) + "</rePerson>");
                    sb.Append("<reNature>" + PublicFuction.CNullToStr(dt.Rows[0]["ReNature"]) + "</reNature>");
                    sb.Append("<reTime>" + PublicFuction.CNullToStr(dt.Rows[0]["ReTime"]) + "</reTime>");
                    sb.Append("<reReason>" + PublicFuction.CNullToStr(dt.Rows[0]["StepReason"]) + "</reReason>");
                    sb.Append("</returnMessageVO>");
                    sb.Append("</ret:saveRetutrnMsg>");
                    sb.Append("</soapenv:Body>");
                    sb.Append("</soapenv:Envelope>");
                    // The raw response string is logged before parsing, so a reply that fails to
                    // parse is still recorded.
                    string xmlReult = Newsee.Interface.WebServiceSoap.XMLSoapWebService(isPush, sb.ToString());
                        
                    new SystemOperationLog().add( xmlReult);
                    var xmlDoc = new XmlDocument();
                    // Setting XmlResolver to null stops LoadXml from resolving external DTDs or
                    // entities referenced by the reply.
                    xmlDoc.XmlResolver = null;
                    xmlDoc.LoadXml(xmlReult);
                    // Takes the text of the first return element anywhere in the reply. If none
                    // exists, SelectSingleNode returns null, and reading InnerText throws into the
                    // catch below, giving Code -100.
                    string resultApply = xmlDoc.SelectSingleNode("//return").InnerText; 


                    // The return element's text is itself a JSON document, deserialized into
                    // NCReturnReturnMsgE. Only its successful field is checked.
                    var sr = Newtonsoft.Json.JsonConvert.DeserializeObject<NCReturnReturnMsgE>(resultApply);
                    //返回成功 更改 IsPushed=1
                    if (sr.successful == 1)
                    {
                        // Only the row actually sent is marked pushed, matched by its ID. The ID
                        // is converted to Int64 before being placed in the SQL text.
                        var updateStr = "UPDATE System_NcReturnLog SET IsPushed=1,UpdateTime=GETDATE() WHERE ID=" + PublicFuction.CNullToInt64(dt.Rows[0]["ID"]);
                        DataSource.Execute(updateStr, null);
                    }
                    else
                    {
                        // On a non-success reply the log row stays at IsPushed = 0, so a later
                        // call picks it up again.
                        returnCode.Code = -100;
                        returnCode.Summary = "推送回退信息失败！";
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the query, the SOAP call, XML parsing or JSON parsing ends up
                // here. The exception text becomes the summary and the log row is left unchanged.
                returnCode.Code = -100;
                returnCode.Summary = ex.Message;
            }
            return returnCode;
        }
       
        // 32位小写
        public string GetMd5Hash32(string input)
        {
            // The MD5 instance is disposed when the using block exits, on the return path as well.
            using (MD5 md5Hash = MD5.Create())
            {
                // Hashes the UTF-8 bytes of input, giving a 16-byte digest. A null input makes
                // GetBytes throw ArgumentNullException.
                byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));
                var sb = new StringBuilder();
                for (int i = 0; i < data.Length; i++)
                {
                    // Each byte becomes two lowercase hex digits, with leading zeros kept. For
                    // example, 0x0A becomes "0a" and 0xFF becomes "ff", so 16 bytes yield 32
                    // characters.
                    sb.Append(data[i].ToString("x2"));
                }
                // The "x2" format already produces lowercase output, so ToLower leaves the string
                // unchanged.
                return sb.ToString().ToLower();
            }
        }
         

    }
}
