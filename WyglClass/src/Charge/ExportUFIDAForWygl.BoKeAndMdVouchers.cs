/*
 * Builds, exports and reverses accounting vouchers for the charge module, and wraps the stored
 * procedures and web-service calls around them. CancelVoucher_HX resets the export flags on one
 * voucher row and stamps the current user. ExportBoKe turns a DataTable of voucher lines into one
 * XML file: CreateFileBoKe opens the document and writes the field definitions,
 * WriteFile_voucher_headBoKe writes each voucher header, and WriteFileBoKe writes each detail
 * line. While the export runs, the open writer is kept in Session under "FileHandler" and is
 * removed when the export ends or fails. The two GetQueryBrasaVioVoucher overloads resolve a
 * company code from database rows, send an XML request through WsXmlGetData, and return the
 * deserialized JSON data only when issuccess is "Y"; they log and rethrow on any exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using BelleRia;
using BelleRia.Base;
using BelleRia.Ado;
using System.Data.SqlClient;
using System.Web.SessionState;
using System.Xml;
using System.Xml.Serialization;
using System.Web.Configuration;
using Newtonsoft.Json;

namespace WyglClass.Charge
{
    public partial class ExportUFIDAForWygl
    {
        /// <summary>
        /// 红冲或撤销已导入EAS的生成中间凭证或手动生成凭证
        /// 返回撤销成功或失败
        /// </summary>
        /// <param name="voucherID"></param>
        /// <param name="type"></param>
        public ReturnCode CancelVoucher_HX(string voucherID, int type)
        {
            // voucherID is passed as a string into a BigInt parameter, so it must hold a whole
            // number. The user ID and name come from the static SystemUsers of the current
            // session.
            ParameterList pList = new ParameterList();
            pList.addParameter("@VoucherID", SqlDbType.BigInt, 0, voucherID);
            pList.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            pList.addParameter("@UserName", SqlDbType.VarChar, 100, SystemUsers.UserName);
            StringBuilder sb = new StringBuilder();
            // A type of 1 updates Wygl_Charge_VoucherRecognized_HX, and every other value updates
            // Wygl_Charge_VoucherBatch_HX. Apart from the table name, the two scripts are
            // identical.
            if (type == 1)
            {
                sb.AppendLine("DECLARE @RecordCode VARCHAR(200)");
                // Reads the current user's RecordCode so the update can store it. If no user row
                // matches, @RecordCode stays NULL and VoucherUserCode is set to NULL.
                sb.AppendLine("SELECT @RecordCode=RecordCode FROM System_Users WITH(NOLOCK) WHERE UserID=@UserID");
                // Sets IsExport and IsEasVoucher back to 0 so the voucher counts as not exported,
                // and records who reset it and when. Only the row whose ID equals @VoucherID is
                // touched.
                sb.AppendLine("UPDATE Wygl_Charge_VoucherRecognized_HX SET IsExport=0,IsEasVoucher=0,VoucherUserID=@UserID,VoucherUserCode=@RecordCode,VoucherUserName=@UserName,VoucherDate=GETDATE() WHERE ID = @VoucherID");
            }
            else
            {
                sb.AppendLine("DECLARE @RecordCode VARCHAR(200)");
                sb.AppendLine("SELECT @RecordCode=RecordCode FROM System_Users WITH(NOLOCK) WHERE UserID=@UserID");
                sb.AppendLine("UPDATE Wygl_Charge_VoucherBatch_HX SET IsExport=0,IsEasVoucher=0,VoucherUserID=@UserID,VoucherUserCode=@RecordCode,VoucherUserName=@UserName,VoucherDate=GETDATE() WHERE ID = @VoucherID");
            }
            // The declaration, lookup and update run as one batch. The ReturnCode from
            // DataSource.Execute is handed back without being inspected.
            return DataSource.Execute(sb.ToString(), pList);
        }
        #region 伯科凭证

        /// <summary>
        /// Rows must be ordered so that all lines of one VoucherNumber are next to each other. If a
        /// number reappears later, it starts a second Voucher element. A null table does nothing,
        /// and an empty table creates no file because the loop never runs.
        /// </summary>
        public void ExportBoKe(DataTable dt,string FileFullName){
            if (dt!=null)
            {
                XmlTextWriter xtr=null;
                // An empty string means no Voucher element is open yet.
                string voucherNumber = "";
                // index is the 1-based line number inside the current voucher. It is written as
                // rowno and restarts at 1 for each new VoucherNumber.
                int index=1;
                try {
                for (int i=0;i<dt.Rows.Count;i++){
                    if (i==0){

                        // The file is created and the Define block written only on the first row,
                        // so the Vouchers root is opened exactly once per export.
                        xtr = CreateFileBoKe(FileFullName, dt.Rows[i]);
                        // The writer is kept in the session under "FileHandler". Both the normal
                        // end and the catch block remove this entry again.
                        Session["FileHandler"] = xtr;

                    }
                    // If the local reference is null after the first row, the writer is taken back
                    // from the session.
                    if (i >0 && xtr==null){
                        xtr = Session["FileHandler"] as XmlTextWriter;
                    }
                    // A new voucher starts when VoucherNumber changes, or on the first row while
                    // voucherNumber is still empty. For numbers A, A, B this writes Voucher A with
                    // rows 1 and 2, closes it, then writes Voucher B with row 1. Rows whose
                    // VoucherNumber is empty each start their own voucher.
                    if (voucherNumber != dt.Rows[i]["VoucherNumber"].ToString() || voucherNumber == "")
                    {
                        index=1;
                        if (voucherNumber!="")
                        {
                            // These calls close the previous voucher's VoucherDtls element and
                            // then its Voucher element. They must run in this order, before the
                            // next Voucher opens.
                            xtr.WriteEndElement();
                            xtr.WriteEndElement();
                        }
                        // The header is written from the first row of each group, so TotalBalance,
                        // CreditTotalBalance, Remark and PrecinctID for the whole voucher come
                        // from that row.
                        xtr.WriteStartElement("Voucher");
                        WriteFile_voucher_headBoKe(xtr, dt.Rows[i]);
                        // VoucherDtls is left open so that every following WriteFileBoKe line
                        // nests inside it until the number changes.
                        xtr.WriteStartElement("VoucherDtls");
                        voucherNumber = dt.Rows[i]["VoucherNumber"].ToString();
                    }
                    WriteFileBoKe(xtr, dt.Rows[i],index);
                    index = index + 1;
                    // After the last row, the final VoucherDtls and Voucher elements are closed,
                    // CloseFile is called and the session entry is dropped.
                    if (i==dt.Rows.Count-1){
                        xtr.WriteEndElement();
                        xtr.WriteEndElement();
                        CloseFile(xtr);
                        Session.Remove("FileHandler");
                    }
                }
                }
                catch
                {
                    // On any exception the writer is closed and the session entry removed. The
                    // bare throw then rethrows the original exception with its stack trace. A
                    // partly written file is not deleted.
                    if (xtr != null)
                    {
                        xtr.Close();
                        Session.Remove("FileHandler");
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Writes the XML declaration and opens the Vouchers root, which stays open after return so
        /// ExportBoKe can add Voucher elements inside it. It then writes a Define block describing
        /// two tables, the header and the detail lines, whose Fields attributes name the columns
        /// with empty values.
        /// </summary>
        public XmlTextWriter CreateFileBoKe(string FileFullName, DataRow row)
        {
            string coding = "utf-8";
            // Creating an XmlTextWriter from a path creates the file, or overwrites it if it
            // already exists, and writes in UTF-8.
            XmlTextWriter tw = new XmlTextWriter(FileFullName, System.Text.Encoding.GetEncoding(coding));
            tw.Formatting = System.Xml.Formatting.Indented;

            tw.WriteStartDocument();
            tw.WriteStartElement("Vouchers");

            //头
            tw.WriteStartElement("Define");
            // TableCount "2" matches the two table definitions that follow, VoucherHead with
            // TableIndex 1 and VoucherDtl with TableIndex 2.
            tw.WriteAttributeString("TableCount", "2");
            tw.WriteStartElement("VoucherHead");
            tw.WriteAttributeString("TableIndex", "1");
            tw.WriteStartElement("Fields");
            tw.WriteAttributeString("SourceType", "");//来源
            tw.WriteAttributeString("SourceID", "");//来源单据ID
            tw.WriteAttributeString("VoucherTypeID", "");//凭证字ID
            tw.WriteAttributeString("SerialNo", "");//凭证字号
            tw.WriteAttributeString("TotalNo", "");//凭证合计
            tw.WriteAttributeString("BillDate", "");//制单日期
            tw.WriteAttributeString("Attachment", "");//附件数
            tw.WriteAttributeString("PeriodID", "");//会计期间
            tw.WriteAttributeString("Notes", "");//摘要
            tw.WriteAttributeString("MakerId", "");//制单人
            tw.WriteAttributeString("MakeDate", "");//制单时间
            tw.WriteAttributeString("CheckerId", "");//复核人
            tw.WriteAttributeString("CheckDateTime", "");//复核时间
            tw.WriteAttributeString("AuditorId", "");//审核人
            tw.WriteAttributeString("AuditDate", "");//审核时间
            tw.WriteAttributeString("IsProfit", "");//是否损益结转
            tw.WriteAttributeString("ManagerId", "");//确认人
            tw.WriteAttributeString("SumDebit", "");//借方金额
            tw.WriteAttributeString("SumCredit", "");//贷方金额
            tw.WriteAttributeString("ReversalVoucher", "");//红字凭证
            tw.WriteEndElement();
            tw.WriteEndElement();

            //表体表格

            tw.WriteStartElement("VoucherDtl");
            tw.WriteAttributeString("TableIndex", "2");
            // Mult "Y" with MultName "VoucherDtls" marks the detail table as repeating; ExportBoKe
            // wraps the repeated lines in an element with that name.
            tw.WriteAttributeString("Mult", "Y");
            tw.WriteAttributeString("MultName", "VoucherDtls");

            tw.WriteStartElement("Fields");
            tw.WriteAttributeString("BusinessType", "");//业务类型
            tw.WriteAttributeString("IsProfitMgt", "");//是否结转损益
            tw.WriteAttributeString("RowNo", "");//分录行号
            tw.WriteAttributeString("AccountID", "");//科目ID
            tw.WriteAttributeString("VDirection", "");//方向
            tw.WriteAttributeString("DepartmentID", "");//部门ID
            tw.WriteAttributeString("DealerID", "");//往来单位ID
            tw.WriteAttributeString("ProjectID", "");//项目ID
            tw.WriteAttributeString("EmployeeID", "");//个人ID
            tw.WriteAttributeString("MaterialID", "");//物料（品）
            tw.WriteAttributeString("WareHouseID", "");//仓库ID
            tw.WriteAttributeString("CashItemID", "");//现金流量项目ID
            tw.WriteAttributeString("CurrencyID", "");//币种
            tw.WriteAttributeString("Resume", "");//分录摘要	
            tw.WriteAttributeString("SettleModeID", "");//结算方式	
            tw.WriteAttributeString("BizDate", "");//业务日期
            tw.WriteAttributeString("BizCode", "");//业务编码
            tw.WriteAttributeString("NativeMoney", "");//本位币金额(借方正数,贷方负数)
            // Unlike the other fields, this one holds the name of another field, NativeMoney,
            // instead of an empty value. BankUnContraForeignMoney below does the same with
            // ForeignMoney.
            tw.WriteAttributeString("UnContraMoney", "NativeMoney");//本位币未冲金额
            tw.WriteAttributeString("ExchangeRate", "");//汇率
            tw.WriteAttributeString("ForeignMoney", "");//外币金额(借方正数,贷方负数)
            tw.WriteAttributeString("BankUnContraForeignMoney", "ForeignMoney");//外币未冲金额
            tw.WriteAttributeString("Price", "");//单价
            tw.WriteAttributeString("Amount", "");//数量
            tw.WriteAttributeString("SD0Id", "");//辅助核算0ID
            tw.WriteAttributeString("SD1Id", "");//辅助核算1ID
            tw.WriteAttributeString("SD2Id", "");//辅助核算2ID
            tw.WriteAttributeString("SD3Id", "");//辅助核算3ID
            tw.WriteAttributeString("SD4Id", "");//辅助核算4ID
            tw.WriteAttributeString("fieldstring1", "");//自定义(字符型)1
            tw.WriteAttributeString("fieldstring2", "");//自定义(字符型)2
            tw.WriteAttributeString("fieldnumber1", "");//自定义(数值型)1
            tw.WriteAttributeString("fieldnumber2", "");//自定义(数值型)2
            tw.WriteAttributeString("fielddate1", "");//自定义(日期型)1
            tw.WriteAttributeString("fielddate2", "");//自定义(日期型)2
            tw.WriteAttributeString("fielddict1", "");//自定义(引用字典)1
            tw.WriteAttributeString("fielddict2", "");//自定义(引用字典)2
            tw.WriteAttributeString("fieldenumdict1", "");//自定义(枚举)1
            tw.WriteAttributeString("fieldenumdict2", "");//自定义(枚举)2
            // The first call closes Fields, the next closes the VoucherDtl definition, and the
            // last closes Define. After that only the Vouchers root is left open.
            tw.WriteEndElement();

            tw.WriteEndElement();
            tw.WriteEndElement();
            return tw;
        }

        /// <summary>
        /// Writes one VoucherHead element for the voucher group that starts with this row. Most
        /// attributes are fixed literals; only the company, the dates, the notes and the two totals
        /// come from the row. The same writer is returned so calls can be chained.
        /// </summary>
        public XmlTextWriter WriteFile_voucher_headBoKe(XmlTextWriter tw, DataRow row)
        {
            string voucherDate = PublicFuction.CNullToStr(row["VoucherDate"]);
            // Builds the period from characters 0–3 and 5–6 of the date string, so a date in
            // yyyy-MM-dd form gives yyyyMM. A string shorter than 7 characters throws
            // ArgumentOutOfRangeException, which ExportBoKe's catch handles.
            string periodid = voucherDate.Substring(0, 4) + voucherDate.Substring(5, 2);
            string remark = PublicFuction.CNullToStr(row["Remark"]);

            tw.WriteStartElement("VoucherHead");
            // corpid is looked up through GetInterfaceSetInfo with the literal "100" and the row's
            // PrecinctID.
            tw.WriteAttributeString("corpid", GetInterfaceSetInfo("100", PublicFuction.CNullToStr(row["PrecinctID"])));
            tw.WriteAttributeString("sourcetype", "IP");
            tw.WriteAttributeString("sourceid", "");
            tw.WriteAttributeString("vouchertypeid", "103");
            tw.WriteAttributeString("serialno", "1");
            tw.WriteAttributeString("totalno", "1");
            // billdate, makedate and auditdate all use the same VoucherDate string unchanged.
            tw.WriteAttributeString("billdate", voucherDate);
            tw.WriteAttributeString("attachment", "1");
            tw.WriteAttributeString("periodid", periodid);
            tw.WriteAttributeString("notes", remark);
            tw.WriteAttributeString("makerid", "MKR");
            tw.WriteAttributeString("makedate", voucherDate);
            tw.WriteAttributeString("checkerid", "");
            tw.WriteAttributeString("auditorid", "");
            tw.WriteAttributeString("auditdate", voucherDate);
            tw.WriteAttributeString("isprofit", "0");
            tw.WriteAttributeString("managerid", "");
            // The debit and credit totals are copied as the row's text values, without
            // reformatting or checking that they balance.
            tw.WriteAttributeString("sumdebit", PublicFuction.CNullToStr(row["TotalBalance"]));
            tw.WriteAttributeString("sumcredit", PublicFuction.CNullToStr(row["CreditTotalBalance"]));
            tw.WriteAttributeString("reversalvoucher", "0");
            tw.WriteEndElement();
            return tw;
        }

        /// <summary>
        /// Writes one VoucherDtl line. A non-empty DebitCode makes it a debit with vdirection "1";
        /// otherwise CreditCode is used with "-1". If both codes are filled, the debit wins.
        /// </summary>
        private void WriteFileBoKe(XmlTextWriter tw, DataRow row,int index)
        {
            string voucherDate = PublicFuction.CNullToStr(row["VoucherDate"]);
            string DebitCode = PublicFuction.CNullToStr(row["DebitCode"]);
            string CreditCode = PublicFuction.CNullToStr(row["CreditCode"]);
            // Balance is written unchanged into all four money attributes. Its sign is not
            // adjusted for the direction, so any sign convention must already be in the data.
            string balance = PublicFuction.CNullToStr(row["Balance"]);
            string VDirection = "1";
            string accountCode = DebitCode;
            if (string.IsNullOrEmpty(DebitCode))
            {
                accountCode = CreditCode;
                VDirection = "-1";
            }
            tw.WriteStartElement("VoucherDtl");
            tw.WriteAttributeString("businesstype", "0");
            tw.WriteAttributeString("isprofitmgt", "0");
            // rowno is the per-voucher counter kept by ExportBoKe, so line numbers restart at 1 in
            // each voucher.
            tw.WriteAttributeString("rowno", index.ToString());
            tw.WriteAttributeString("accountid", accountCode);
            tw.WriteAttributeString("vdirection", VDirection);
            tw.WriteAttributeString("departmentid", "");
            tw.WriteAttributeString("dealerid", "");//往来单位ID
            // projectid takes NC_DepartmentCode and employeeid takes NC_UserCode from the row,
            // while departmentid and dealerid stay empty.
            tw.WriteAttributeString("projectid", PublicFuction.CNullToStr(row["NC_DepartmentCode"]));
            tw.WriteAttributeString("employeeid", PublicFuction.CNullToStr(row["NC_UserCode"]));
            // Only an account code equal to the string "1122" gets the fixed materialid. Every
            // other account gets an empty value.
            if (accountCode == "1122")
            {
                tw.WriteAttributeString("materialid", "1002999");//物料（品）
            }
            else
            {
                tw.WriteAttributeString("materialid", "");//物料（品）
            }
            tw.WriteAttributeString("warehouseid", "");//仓库
            tw.WriteAttributeString("cashitemid", "");//现金流量项目
            tw.WriteAttributeString("currencyid", "RMB");//币种
            tw.WriteAttributeString("resume", PublicFuction.CNullToStr(row["Remark"]));
            tw.WriteAttributeString("settlemodeid", "");//结算方式
            tw.WriteAttributeString("bizdate", voucherDate);//业务日期
            tw.WriteAttributeString("bizcode", "");//业务编码
            tw.WriteAttributeString("nativemoney", balance);//本位币金额
            tw.WriteAttributeString("uncontramoney", balance);//本位币未冲金额
            // Exchange rate "1.0" together with currency "RMB" makes the foreign amounts equal to
            // the native amounts.
            tw.WriteAttributeString("exchangerate", "1.0");//汇率
            tw.WriteAttributeString("foreignmoney", balance);//外币金额
            tw.WriteAttributeString("bankuncontraforeignmoney", balance);//外币未冲金额
            tw.WriteAttributeString("price", "0.0");//单价
            tw.WriteAttributeString("amount", "0.0");//数量
            // The auxiliary IDs and dictionary fields are filled with "-1" rather than left empty.
            // The string fields stay empty.
            tw.WriteAttributeString("sd0id", "-1");//辅助核算0ID
            tw.WriteAttributeString("sd1id", "-1");//辅助核算1ID
            tw.WriteAttributeString("sd2id", "-1");//辅助核算2ID
            tw.WriteAttributeString("sd3id", "-1");//辅助核算3ID
            tw.WriteAttributeString("sd4id", "-1");//辅助核算4ID
            tw.WriteAttributeString("fieldstring1", "");//自定义(字符型)1
            tw.WriteAttributeString("fieldstring2", "");//自定义(字符型)2
            tw.WriteAttributeString("fieldnumber1", "0.0");//自定义(数值型)1
            tw.WriteAttributeString("fieldnumber2", "0.0");//自定义(数值型)2
            tw.WriteAttributeString("fielddate1", voucherDate);//自定义(日期型)1
            tw.WriteAttributeString("fielddate2", voucherDate);//自定义(日期型)2
            tw.WriteAttributeString("fielddict1", "-1");//自定义(引用字典)1
            tw.WriteAttributeString("fielddict2", "-1");//自定义(引用字典)2
            tw.WriteAttributeString("fieldenumdict1", "-1");//自定义(枚举)1
            tw.WriteAttributeString("fieldenumdict2", "-1");//自定义(枚举)2
            tw.WriteEndElement();
        }
        #endregion
        /// <summary>
        /// 折扣方式参数
        /// </summary>
        /// <returns></returns>
        public DataTable GetDisCountSelect()
        {
            DataTable dt = new DataTable();
            try
            {
                // Returns only the values 1 and 2 of one fixed parameter type, ordered by OrderId.
                string sql = @"select ParamValue,ParamValueName from System_ParamValue WITH(NOLOCK) where ParamTypeID = '30350016'  and ParamValue  in ('1','2') order by OrderId";
                DataSource.Query(sql, null, dt);
                if (dt == null)
                {
                    throw new Exception();
                }
                return dt;
            }
            catch (Exception ex)
            {
                // Callers get a plain Exception that carries only the message. The original
                // exception type and stack trace are not kept.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 折扣信息
        /// </summary>
        /// <returns></returns>
        public DataTable GetDisCountInfo(long HouseID)
        {
            DataTable dt = new DataTable();
            try
            {
                // Selects every column of the discount table for one house. HouseID is a long, so
                // it becomes a plain decimal number inside the SQL text.
                string sql = @"select * from Wygl_Charge_NcDisCount WITH(NOLOCK) where HouseID=" + HouseID;
                DataSource.Query(sql, null, dt);
                if (dt == null)
                {
                    throw new Exception();
                }
                return dt;
            }
            catch (Exception ex)
            {
                // As in GetDisCountSelect, only the message of the original exception is passed
                // on.
                throw new Exception(ex.Message);
            }
        }
        //接口日结检查 需要检查单据
        public string DayClosingCheckBill(string SessionID, long InterfaceMainID)
        {
            // An empty string is returned when the procedure produces no rows. Otherwise the
            // result is the first column of the first row.
            string Msg = "";
            ParameterList p = new ParameterList();
            p.addParameter("@SessionID", System.Data.SqlDbType.VarChar, 0, PublicFuction.CNullToStr(SessionID));
            // The long InterfaceMainID is converted to a string before being bound as BigInt.
            p.addParameter("@InterfaceMainID", System.Data.SqlDbType.BigInt, 0, PublicFuction.CNullToStr(InterfaceMainID));
            DataTable dt = new DataTable();
            ReturnCode retCode = DataSource.RunProc("Charge_DayClosing_CheckBill", p, dt);
            if (dt.Rows.Count > 0)
            {
                Msg = PublicFuction.CNullToStr(dt.Rows[0][0]);
            }
            return Msg;
        }
        /// <summary>
        /// 我司定制-金蝶已导入系统的账单查询
        /// </summary>
        /// <param name="PageSize"></param>
        /// <param name="CurrentPage"></param>
        /// <param name="ht"></param>
        /// <param name="total"></param>
        /// <returns></returns>
        public DataTable GetVoucherDetail_ForMD(int PageSize, int CurrentPage, Hashtable ht, out int total)
        {
            // total stays 0 unless the second result set is read.
            total = 0;
            DataTable dt = new DataTable();
            ParameterList pList = new ParameterList();
            // Every filter is read from the hashtable by key and converted by the CNullTo helpers,
            // so callers pass criteria by these exact key names.
            pList.addParameter("@VoucherID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(ht["VoucherID"]));
            pList.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(ht["PrecinctID"]));
            pList.addParameter("@PaidBeginDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["PaidBeginDate"]));
            pList.addParameter("@PaidEndDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["PaidEndDate"]));
            pList.addParameter("@ChargeType", SqlDbType.Int, 0, PublicFuction.CNullToInt(ht["ChargeType"]));
            pList.addParameter("@ItemClassID", SqlDbType.Int, 0, PublicFuction.CNullToInt(ht["ItemClassID"]));
            pList.addParameter("@SquareType", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(ht["SquareType"]));
            pList.addParameter("@PayBankNo", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(ht["PayBankNo"]));
            pList.addParameter("@ChargeItemID", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(ht["ChargeItemID"]));
            pList.addParameter("@CalcStartDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["CalcStartDate"]));
            pList.addParameter("@CalcEndDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["CalcEndDate"]));
            pList.addParameter("@BeginClosingDay", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["BeginClosingDay"]));
            pList.addParameter("@EndClosingDay", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["EndClosingDay"]));
            pList.addParameter("@PageSize", SqlDbType.Int, 0, PageSize);
            pList.addParameter("@CurrentPage", SqlDbType.Int, 0, CurrentPage);
            pList.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);

            DataSet ds = new DataSet();
            // The procedure must return at least two result sets: the page of detail rows first,
            // then the total row count in the first cell of the second set.
            ReturnCode retcode = DataSource.RunProc("Charge_UFIDA_ChargePaidDetail_MD", pList, ds);
            if (ds != null)
            {
                total = PublicFuction.CNullToInt(ds.Tables[1].Rows[0][0]);
            }
            return ds.Tables[0];
        }

        /// <summary>
        /// Sends the same filters as GetVoucherDetail_ForMD, without paging or VoucherID, to
        /// Charge_UFIDA_ChargePaid_MD. Only the ReturnCode comes back, with no rows.
        /// </summary>
        public ReturnCode DoVoucher_MD(Hashtable ht)
        {
            //参数配置
            SystemParamValue sysParamValue = new SystemParamValue();
            int IsItemMerge = PublicFuction.CNullToInt(sysParamValue.getParamValue("30320004", "6"));

            ParameterList pList = new ParameterList();
            pList.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(ht["PrecinctID"]));
            pList.addParameter("@PaidBeginDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["PaidBeginDate"]));
            pList.addParameter("@PaidEndDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["PaidEndDate"]));
            pList.addParameter("@ChargeType", SqlDbType.Int, 0, PublicFuction.CNullToInt(ht["ChargeType"]));
            pList.addParameter("@ItemClassID", SqlDbType.Int, 0, PublicFuction.CNullToInt(ht["ItemClassID"]));
            pList.addParameter("@SquareType", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(ht["SquareType"]));
            pList.addParameter("@PayBankNo", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(ht["PayBankNo"]));
            pList.addParameter("@ChargeItemID", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(ht["ChargeItemID"]));
            pList.addParameter("@CalcStartDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["CalcStartDate"]));
            pList.addParameter("@CalcEndDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["CalcEndDate"]));
            pList.addParameter("@BeginClosingDay", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["BeginClosingDay"]));
            pList.addParameter("@EndClosingDay", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["EndClosingDay"]));
            pList.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            DataSet ds = new DataSet();
            // The procedure runs on the default connection, and its result is reported only
            // through the ReturnCode.
            ReturnCode retcode = DataSource.RunProc("Charge_UFIDA_ChargePaid_MD", pList);
            return retcode;
        }

        public ReturnCode DoVoucher_MD(Hashtable ht, string paramString)
        {
            //参数配置 IsItemMerge 未传入存储过程
            SystemParamValue sysParamValue = new SystemParamValue();
            int IsItemMerge = PublicFuction.CNullToInt(sysParamValue.getParamValue("30320004", "6"));

            ParameterList pList = new ParameterList();
            pList.addParameter("@PrecinctID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(ht["PrecinctID"]));
            pList.addParameter("@PaidBeginDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["PaidBeginDate"]));
            pList.addParameter("@PaidEndDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["PaidEndDate"]));
            pList.addParameter("@ChargeType", SqlDbType.Int, 0, PublicFuction.CNullToInt(ht["ChargeType"]));
            pList.addParameter("@ItemClassID", SqlDbType.Int, 0, PublicFuction.CNullToInt(ht["ItemClassID"]));
            pList.addParameter("@SquareType", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(ht["SquareType"]));
            pList.addParameter("@PayBankNo", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(ht["PayBankNo"]));
            pList.addParameter("@ChargeItemID", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(ht["ChargeItemID"]));
            pList.addParameter("@CalcStartDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["CalcStartDate"]));
            pList.addParameter("@CalcEndDate", SqlDbType.VarChar, 10, PublicFuction.CNullToStr(ht["CalcEndDate"]));
            pList.addParameter("@ParamString", SqlDbType.VarChar, 0, PublicFuction.CNullToStr(paramString));
            pList.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            DataSet ds = new DataSet();
            ReturnCode retcode = DataSource.RunProc("Charge_UFIDA_ChargePaid_MD", pList);
            return retcode;
        }

        /// <summary>
        /// Saves the interface settings of one house. The four flags and the house ID are all
        /// passed as BigInt, together with the current user's ID.
        /// </summary>
        public static ReturnCode SaveNcInterface(long houseID, long isDataSyncToCW, long serviceType, long isInputBill, long isCompanyCode)
        {
            ReturnCode retCode = new ReturnCode();
            ParameterList pList = new ParameterList();
            pList.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            pList.addParameter("@HouseID", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(houseID));
            pList.addParameter("@IsDataSyncToCW", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(isDataSyncToCW));
            pList.addParameter("@ServiceType", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(serviceType));
            pList.addParameter("@IsInputBill", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(isInputBill));
            pList.addParameter("@IsCompanyCode", SqlDbType.BigInt, 0, PublicFuction.CNullToInt64(isCompanyCode));
            retCode = DataSource.RunProc("Charge_Interface_House_Save", pList);
            return retCode;
        }

        /// <summary>
        /// Runs the bill-input log procedure on the connection the caller supplies, so it shares
        /// that connection. The type value selects what the procedure does.
        /// </summary>
        public static ReturnCode BillChangeInput(SqlConnection conn, int type)
        {
            ReturnCode retCode = new ReturnCode();

            DataTable dt = new DataTable();
            ParameterList pList = new ParameterList();
            pList.addParameter("@type", SqlDbType.Int, 0, type);
            retCode = DataSource.RunProc(conn, "Charge_UFIDA_BillChargeInput_Log", pList, dt);

            return retCode;
        }

        /// <summary>
        /// Calls the same procedure with type fixed at 2 on the default connection, and returns no
        /// rows.
        /// </summary>
        public static ReturnCode TBillStatus()
        {
            ReturnCode retCode = new ReturnCode();

            ParameterList pList = new ParameterList();
            pList.addParameter("@type", SqlDbType.Int, 0, 2);
            retCode = DataSource.RunProc("Charge_UFIDA_BillChargeInput_Log", pList);

            return retCode;
        }

        #region ＵＦ凭证数据查询
        /// <summary>
        /// 凭证数据查询
        /// </summary>
        /// <param name="BatchID"></param>
        /// <returns></returns>

        public BrasaVioVouchData GetQueryBrasaVioVoucher(int BatchID)
        {
            // Resolves the batch's company code and UUID from the database, sends them as an XML
            // request, and deserializes the JSON reply. These working strings are declared before
            // the try so the catch block can log however far the call got.
            SystemOperationLog systemOperationLog = new SystemOperationLog();
            BrasaVioVoucherReturnData2 result = new BrasaVioVoucherReturnData2();
            string send_xml = string.Empty;
            string sql = string.Empty;
            string CompanyCode = string.Empty;
            string returnData = string.Empty;
            string Mothed = string.Empty;
            string Clsnaame = string.Empty;
            try
            {
                //查询一般凭证时的接口
                Mothed = "getData";
                Clsnaame = "WyglClass.IyfwyDataVoucher.IyfwyDataVoucherPortTypeClient";
                //组织结构
                send_xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?> <data> <pk_org>{0}</pk_org> <guuid>{1}</guuid> </data>";
                // BatchID is an int and is formatted directly into the SQL. The LEFT JOIN keeps
                // the batch row even without a matching house, in which case DepartmentID comes
                // back null.
                sql = string.Format(@"SELECT vb.UUID,vb.PrecinctID,hi.DepartmentID  FROM dbo.Wygl_Charge_VoucherBatch vb WITH(nolock) LEFT JOIN dbo.CRM_HouseInfo hi WITH(NOLOCK) ON vb.PrecinctID = hi.ID  WHERE vb.ID ={0} ", BatchID);
                DataTable dt = new DataTable();
                DataRow houseInfoRow = null;
                ReturnCode r = DataSource.Query(sql, null, dt);
                // A positive Code is treated as success and the first row is read. Any other code
                // throws with r.Summary, which the catch below logs and rethrows.
                if (r.Code > 0)
                {
                    houseInfoRow = dt.Rows[0];
                    // The company code is resolved from the batch's PrecinctID and the house's
                    // DepartmentID through the two-argument GetCompanyCode overload.
                    CompanyCode = GetCompanyCode(PublicFuction.CNullToInt64(houseInfoRow["PrecinctID"]), PublicFuction.CNullToInt64(houseInfoRow["DepartmentID"]));
                }
                else
                {
                    throw new Exception(r.Summary);
                }
                // pk_org is filled with the company code and guuid with the batch UUID. The values
                // are inserted as plain text into the template.
                send_xml = string.Format(send_xml, CompanyCode, PublicFuction.CNullToStr(houseInfoRow["UUID"]));
                // The client class is named by a string together with a method name; WsXmlGetData
                // is given both along with the request XML.
                returnData = WsXmlGetData(send_xml, Mothed, Clsnaame);
                result = JsonConvert.DeserializeObject<BrasaVioVoucherReturnData2>(returnData);
                //如果成功则返回
                if (result.issuccess == "Y")
                {
                    BrasaVioVouchData rt = new BrasaVioVouchData();
                    rt = result.data;
                    return rt;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                // The log entry holds the request, client class, method, raw reply and full
                // exception text. Values not yet assigned at the point of failure appear as empty
                // strings. The bare throw keeps the original stack trace.
                systemOperationLog.add(" 调用凭证接口[凭证查询]" +
                                "," + "请求报文为:[" + send_xml + "]," +
                                    "类名为:[" + Clsnaame + "]," +
                                    "方法名为:[" + Mothed + "]" +
                                    ",返回报文为:[" + returnData + "]" +
                                    ",报错信息为:[" + ex.ToString() + "]", "1");
                throw;
            }
        }
        /// <summary>
        /// ＵＦ 部门/项目/人员  查询
        /// </summary>
        /// <param name="flag"></param>
        /// <param name="HouseId"></param>
        /// <param name="DepartmentID"></param>
        /// <param name="UseID"></param>
        /// <returns></returns>
        public List<BrasaVioVouchData> GetQueryBrasaVioVoucher(int flag, string HouseId, string DepartmentID, string UseID)
        {

            // flag selects the record type: 2 for departments, 7 for projects, 8 for users. Any
            // other flag leaves the class, method and company code empty and still calls
            // WsXmlGetData with them.
            SystemOperationLog systemOperationLog = new SystemOperationLog();
            BrasaVioVoucherReturnData result = new BrasaVioVoucherReturnData();
            string send_xml = string.Empty;
            string sql = string.Empty;
            string CompanyCode = string.Empty;
            string returnData = string.Empty;
            string Mothed = string.Empty;
            string Clsnaame = string.Empty;
            string BillTypeName = string.Empty;
            try
            {
                //组织结构
                send_xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?> <data> <pk_org>{0}</pk_org> </data>";
                if (flag == 2)//部门
                {
                    BillTypeName = "部门档案";
                    //部门
                    Mothed = "getData";
                    Clsnaame = "WyglClass.IyfwyDataDept.IyfwyDataDeptPortTypeClient";
                    // For departments, the DepartmentID argument is used directly with the
                    // one-argument GetCompanyCode.
                    CompanyCode = GetCompanyCode(PublicFuction.CNullToInt64(DepartmentID));
                }
                else if (flag == 7)//项目
                {
                    BillTypeName = "项目档案";
                    //项目
                    Mothed = "getData";
                    Clsnaame = "WyglClass.IyfwyDataServiceCenter.IyfwyDataServiceCenterPortTypeClient";
                    DataTable dt = new DataTable();
                    sql = @"SELECT hi.ID,hi.DepartmentID  FROM dbo.CRM_HouseInfo hi WITH(NOLOCK)   WHERE ID =@HouseID ";
                    ParameterList houseParams = new ParameterList();
                    houseParams.addParameter("@HouseID", SqlDbType.VarChar, 50, PublicFuction.CNullToStr(HouseId));
                    // A non-positive Code throws with r.Summary. On success the first row is read,
                    // and the HouseId argument, not the row's ID, is passed along with the house's
                    // DepartmentID.
                    ReturnCode r = DataSource.Query(sql, houseParams, dt);
                    if (r.Code > 0)
                    {
                        DataRow houseInfoRow = dt.Rows[0];
                        CompanyCode = GetCompanyCode(PublicFuction.CNullToInt64(HouseId), PublicFuction.CNullToInt64(houseInfoRow["DepartmentID"]));
                    }
                    else
                    {
                        throw new Exception(r.Summary);
                    }
                }
                else if (flag == 8)//人员
                {
                    BillTypeName = "人员档案";
                    //人员
                    Mothed = "getData";
                    Clsnaame = "WyglClass.IyfwyDataUser.IyfwyDataUserPortTypeClient";

                    sql = @" SELECT DepartmentID FROM dbo.System_Users WITH(nolock) WHERE UserID = @UserID ";
                    ParameterList userParams = new ParameterList();
                    userParams.addParameter("@UserID", SqlDbType.VarChar, 50, PublicFuction.CNullToStr(UseID));

                    DataTable dt = new DataTable();
                    // The return code is not checked here; if no user row exists, reading Rows[0]
                    // throws and the catch logs and rethrows. The user's department then replaces
                    // the DepartmentID argument.
                    DataSource.Query(sql, userParams, dt);
                    DepartmentID = PublicFuction.CNullToStr(dt.Rows[0][0]);
                    CompanyCode = GetCompanyCode(PublicFuction.CNullToInt64(DepartmentID));
                }

                send_xml = string.Format(send_xml, CompanyCode);
                returnData = WsXmlGetData(send_xml, Mothed, Clsnaame);
                // The reply is deserialized into the list form, BrasaVioVoucherReturnData, and its
                // data is returned only when issuccess is "Y".
                result = JsonConvert.DeserializeObject<BrasaVioVoucherReturnData>(returnData);
                //如果成功则返回
                if (result.issuccess == "Y")
                {
                    List<BrasaVioVouchData> rt = new List<BrasaVioVouchData>();
                    rt = result.data;
                    return rt;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                // BillTypeName in the log names the record type, and stays empty when flag is not
                // 2, 7 or 8.
                systemOperationLog.add(" 调用凭证[" + BillTypeName + "]" +
                                "," + "请求报文为:[" + send_xml + "]," +
                                    "类名为:[" + Clsnaame + "]," +
                                    "方法名为:[" + Mothed + "]" +
                                    ",返回报文为:[" + returnData + "]" +
                                    ",报错信息为:[" + ex.ToString() + "]", "1");
                throw;
            }
        }

        #endregion

    }
}
