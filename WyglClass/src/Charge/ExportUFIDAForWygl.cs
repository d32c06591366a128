/*
 * Writes general-ledger vouchers from a DataTable into an XML interface file, in one of several
 * layouts chosen by a system parameter. It also reads interface settings from the database and
 * reads or stores per-house NC interface data. Export drives the writing. The first row opens the
 * file and its root through CreateFile, and each change of VoucherNumber opens a voucher element
 * with its head. Each row adds one entry with its auxiliary items, and the last row closes
 * everything through CloseFile. ISNCVersion, PrecinctID and IsDelete are set by the constructor
 * and read by every writer method. While a file is being written, the open writer is also kept in
 * the session under FileHandler.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using BelleRia;
using Newtonsoft.Json;
using System.Net;
using System.Data;
using System.Data.SqlClient;
using BelleRia.Base;
using BelleRia.Ado;

namespace WyglClass.Charge
{
    public partial class ExportUFIDAForWygl
    {
        /// <summary>
        /// Precinct key passed to every GetSetInfoForPrecinct call and zero-padded into
        /// GetVoucherId; it stays empty when a DepartmentID constructor is used.
        /// </summary>
        string PrecinctID = string.Empty;
        string DepartmentID = string.Empty;
        /// <summary>
        /// "0" writes voucher bodies with entries, plus proc="add" on the root for versions 0 and
        /// 2; "1" writes only voucher and head elements and sets proc="delete" on the root.
        /// </summary>
        string IsDelete = "0";
        int VoucherType = 1;
        //判断是否使用UAP3.0,0或者空为版本2，1、3为版本3
        int ISNCVersion = 0;
        public static CookieContainer cookie;
        /// <summary>
        /// Export stores and removes the open writer here under the key FileHandler, so Export
        /// needs an instance built with a non-null session, which the parameterless constructor
        /// does not provide.
        /// </summary>
        private System.Web.SessionState.HttpSessionState Session;

        /// <summary>
        /// Department-scoped setup with an explicit delete flag; like every other constructor with
        /// a session, it reads the layout switch from system parameter 10000000/165, and CNullToInt
        /// turns a missing value into the version-0 layout.
        /// </summary>
        public ExportUFIDAForWygl(System.Web.SessionState.HttpSessionState Session, string DepartmentID, int VoucherType, string IsDelete)
        {
            this.Session = Session;
            this.DepartmentID = DepartmentID;
            this.VoucherType = VoucherType;
            this.IsDelete = IsDelete;

            SystemParamValue UsedParamValue = new SystemParamValue();
            ISNCVersion = PublicFuction.CNullToInt(UsedParamValue.GetParamValue(10000000, 165));
        }

        /// <summary>
        /// Same as the constructor above, except IsDelete keeps its default "0", so Export writes
        /// entries.
        /// </summary>
        public ExportUFIDAForWygl(System.Web.SessionState.HttpSessionState Session, string DepartmentID, int VoucherType)
        {
            this.Session = Session;
            this.DepartmentID = DepartmentID;
            this.VoucherType = VoucherType;

            SystemParamValue UsedParamValue = new SystemParamValue();
            ISNCVersion = PublicFuction.CNullToInt(UsedParamValue.GetParamValue(10000000, 165));
        }

        /// <summary>
        /// Precinct-scoped setup; DepartmentID stays empty and IsDelete stays "0".
        /// </summary>
        public ExportUFIDAForWygl(System.Web.SessionState.HttpSessionState Session, string PrecinctID)
        {
            this.Session = Session;
            this.PrecinctID = PrecinctID;
            SystemParamValue UsedParamValue = new SystemParamValue();
            ISNCVersion = PublicFuction.CNullToInt(UsedParamValue.GetParamValue(10000000, 165));
        }

        /// <summary>
        /// Precinct-scoped setup that also takes the delete flag, which decides whether voucher
        /// bodies are written and which proc attribute the root gets.
        /// </summary>
        public ExportUFIDAForWygl(System.Web.SessionState.HttpSessionState Session, string PrecinctID,string IsDelete)
        {
            this.Session = Session;
            this.PrecinctID = PrecinctID;
            this.IsDelete = IsDelete;
            SystemParamValue UsedParamValue = new SystemParamValue();
            ISNCVersion = PublicFuction.CNullToInt(UsedParamValue.GetParamValue(10000000, 165));
        }
        /// <summary>
        /// Leaves ISNCVersion at 0 and Session null, so the writer methods produce the version-0
        /// layout and Export cannot store its handle.
        /// </summary>
        public ExportUFIDAForWygl()
        {
        }
        /// <summary>
        /// Rows must arrive grouped by VoucherNumber, because a new voucher starts whenever a row's
        /// number differs from the row before it. A null or empty table writes nothing and creates
        /// no file.
        /// </summary>
        public void Export(DataTable dt, string FileFullName)
        {
            if (dt != null)
            {
                // Declared outside the try so the catch block can close whatever file was opened.
                System.Xml.XmlTextWriter tw = null;
                string id = "";
                // Entry counter within the current voucher, written as entry_id or detailindex.
                int EntryID = 1;
                try {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    if (i == 0)
                    {
                        // Only the first row opens the file, so root attributes such as proc come
                        // from the instance state, not from later rows.
                        tw = CreateFile(FileFullName,dt.Rows[i]);
                        // The open writer is published to the session for the length of the
                        // export; it is removed again on the last row or on failure.
                        Session["FileHandler"] = tw;
                    }
                    if (i > 0)
                    {
                        if (tw==null)
                        {
                            // tw is assigned on the first row and kept in this local, so the
                            // session copy is read only if it is still null.
                            tw = Session["FileHandler"] as System.Xml.XmlTextWriter;
                        }
                    }
                    // Example: VoucherNumbers A, A, B give two vouchers with entries 1, 2 and 1.
                    // The order A, B, A gives three vouchers, because only adjacent rows are
                    // compared.
                    if (id != dt.Rows[i]["VoucherNumber"].ToString())
                    {
                        // Before opening the next voucher, the previous one is closed: the body or
                        // details element (only when entries were written), then, for version 1
                        // only, the voucher_head that WriteFile_voucher_head leaves open, then
                        // voucher, as on the last row below.
                        if (i > 0)
                        {
                            if (IsDelete == "0")
                            {
                                tw.WriteEndElement();
                            }
                            if (ISNCVersion == 1)
                            tw.WriteEndElement();
                            tw.WriteEndElement();
                        }
                        // Numbering restarts for each voucher, so entries in each voucher are
                        // numbered from 1.
                        EntryID = 1;
                        WriteFile_voucher(tw, dt.Rows[i]);
                        // For versions 0 and 2 this call closes voucher_head itself; for any other
                        // version it leaves the head open.
                        WriteFile_voucher_head(tw, dt.Rows[i]);
                        // Delete files carry no body element, which is why the closing code also
                        // tests IsDelete before ending one.
                        if (IsDelete == "0")
                        {
                            if (ISNCVersion == 0 || ISNCVersion == 2)
                            {
                                tw.WriteStartElement("voucher_body");
                            }
                            else
                            {
                                tw.WriteStartElement("details");
                            }
                        }
                       
                        // Remembered so the next row can tell whether it continues this voucher.
                        id = dt.Rows[i]["VoucherNumber"].ToString();
                    }
                    // In delete mode the row only matters for the voucher and head it may have
                    // opened; no entry is written.
                    if (IsDelete == "0")
                    {
                        WriteFile(tw, dt.Rows[i], EntryID);
                    }
                    EntryID += 1;
                    // The last row closes the open elements in the same order as a voucher change
                    // does, then CloseFile ends the root and releases the file.
                    if (i == dt.Rows.Count - 1)
                    {
                        if (IsDelete == "0")
                        {
                            tw.WriteEndElement();
                        }
                        if (ISNCVersion == 1)
                        {
                            tw.WriteEndElement();
                        }
                        tw.WriteEndElement();
                        //写完一张子表
                        CloseFile(tw);
                        //释放句柄
                        Session.Remove("FileHandler");
                    }
                }
                }
                catch
                {
                    // Any failure, for example decimal.Parse in WriteFile rejecting a Balance,
                    // closes the writer to release the file and drops the session entry before
                    // rethrowing. The partly written file stays on disk.
                    if (tw != null)
                    {
                        tw.Close();
                        Session.Remove("FileHandler");
                    }
                    throw;
                }
            }

        }

        /// <summary>
        /// Returns the precinct-specific value of a setting, falling back to the shared row stored
        /// under PrecinctID 0. It returns an empty string when neither row exists.
        /// </summary>
        public string GetSetInfoForPrecinct(string PrecinctID, string Key)
        {
            string ReturnInfo = "";
            ParameterList pl = new ParameterList();
            pl.addParameter("@Key", SqlDbType.VarChar, 0, (object)Key ?? DBNull.Value);
            pl.addParameter("@PrecinctID", SqlDbType.VarChar, 0, (object)PrecinctID ?? DBNull.Value);
            // Ordering by PrecinctID descending puts the precinct's own row before the PrecinctID
            // 0 default, as long as precinct IDs are positive.
            string strSql = "select AttributeValue from Wygl_Charge_UfinterfaceForPrecinct with (nolock) \r\n" +
                            "where AttributeKey = @Key and (PrecinctID = @PrecinctID or PrecinctID = 0)\r\n" +
                            "order by PrecinctID desc";
            DataTable dt = new DataTable();
            BelleRia.DataSource.Query(strSql, pl, dt);
            if (dt.Rows.Count > 0)
            {
                ReturnInfo = dt.Rows[0][0].ToString();//有值则选第一个值为主
                // Example: if precinct 12 stores an empty receiver and precinct 0 stores a value,
                // the first row is empty and the second row's value is returned.
                if (ReturnInfo.Length == 0)
                {
                    if (dt.Rows.Count > 1)
                    {
                        ReturnInfo = dt.Rows[1][0].ToString();//第一个值为空则取第二个值
                    }
                }
            }
            return ReturnInfo;
        }

        /// <summary>
        /// Same two-step lookup keyed by department, with DepartmentID '0' as the shared row. The
        /// rows are still ordered by PrecinctID, so which of the first two rows wins depends on
        /// that column.
        /// </summary>
        public string GetSetInfoForDepartment(string DepartmentID, string Key)
        {
            string ReturnInfo = "";
            ParameterList pl = new ParameterList();
            pl.addParameter("@Key", SqlDbType.VarChar, 0, (object)Key ?? DBNull.Value);
            pl.addParameter("@DepartmentID", SqlDbType.VarChar, 0, (object)DepartmentID ?? DBNull.Value);
            string strSql = "select AttributeValue from Wygl_Charge_UfinterfaceForPrecinct with (nolock) \r\n" +
                            "where AttributeKey = @Key and (DepartmentID = @DepartmentID or DepartmentID = '0')\r\n" +
                            "order by PrecinctID desc";
            DataTable dt = new DataTable();
            BelleRia.DataSource.Query(strSql, pl, dt);
            if (dt.Rows.Count > 0)
            {
                ReturnInfo = dt.Rows[0][0].ToString();//有值则选第一个值为主
                if (ReturnInfo.Length == 0)
                {
                    if (dt.Rows.Count > 1)
                    {
                        ReturnInfo = dt.Rows[1][0].ToString();//第一个值为空则取第二个值
                    }
                }
            }
            return ReturnInfo;
        }

        /// <summary>
        /// Reads one setting from the K3 interface table by key and scope. If several rows match,
        /// the first one returned by the query is used; with no match, the result is an empty
        /// string.
        /// </summary>
        public string GetInterfaceSetInfo(string AttributeScope, string AttributeKey)
        {
            string ReturnInfo = "";
            ParameterList pl = new ParameterList();
            pl.addParameter("@AttributeKey", SqlDbType.VarChar, 0, (object)AttributeKey ?? DBNull.Value);
            pl.addParameter("@AttributeScope", SqlDbType.VarChar, 0, (object)AttributeScope ?? DBNull.Value);
            string strSql = "select AttributeValue from Wygl_Charge_K3Interface with (nolock) \r\n" +
                            "where AttributeKey = @AttributeKey and AttributeScope = @AttributeScope\r\n";
            DataTable dt = new DataTable();
            BelleRia.DataSource.Query(strSql, pl, dt);
            if (dt.Rows.Count > 0)
            {
                ReturnInfo = dt.Rows[0]["AttributeValue"].ToString();
            }
            return ReturnInfo;
        }

        /// <summary>
        /// Builds a fixed-width identifier by left-padding each part with zeros to a minimum
        /// length. Longer values are kept whole, so the result grows rather than being cut.
        /// </summary>
        private string GetVoucherId(DataRow row)
        {
            string newPrecinctID = PrecinctID;
            while (newPrecinctID.Length < 7)
            {
                newPrecinctID = "0" + newPrecinctID;
            }
            // Dashes are removed before padding; for example, a bank account value of 12-34
            // becomes 1234 and then 01234.
            string newBankAccount = row["BankAccountValue"].ToString().Replace("-","");
            string newInOutType = row["InOutType"].ToString();
            while (newBankAccount.Length < 5)
            {
                newBankAccount = "0" + newBankAccount;
            }
            string newCustomerID = row["CustomerID"].ToString();
            while (newCustomerID.Length < 6)
            {
                newCustomerID = "0" + newCustomerID;
            }
            string newVoucherBatchID = row["VoucherBatchID"].ToString();
            while (newVoucherBatchID.Length < 6)
            {
                newVoucherBatchID = "0" + newVoucherBatchID;
            }
            // Order of parts: begin date and end date with dashes removed, 7-digit precinct,
            // 6-digit batch, 5-digit bank account, the InOutType value as is, then the 6-digit
            // customer ID (for example, customer 789 becomes 000789).
            return row["BeginRealDoDate"].ToString().Replace("-", "") + row["EndRealDoDate"].ToString().Replace("-", "") + newPrecinctID + newVoucherBatchID + newBankAccount + newInOutType+ newCustomerID;
        }

        /// <summary>
        /// Opens the output file and writes the XML declaration and the ufinterface root start tag
        /// with its attributes. The root is left open for Export and CloseFile to finish.
        /// </summary>
        public System.Xml.XmlTextWriter WriteFile_ufinterface(string FileFullName, DataRow row)
        {
            //文件头
            string encoding = "utf-8";
            // XmlTextWriter with a file name creates the file or overwrites an existing one.
            System.Xml.XmlTextWriter tw = new System.Xml.XmlTextWriter(FileFullName, System.Text.Encoding.GetEncoding(encoding));
            tw.Formatting = System.Xml.Formatting.Indented;
            tw.WriteStartDocument();
            //构造子表
            tw.WriteStartElement("ufinterface");
            tw.WriteAttributeString("roottag", "voucher");
            // Version 1 is tagged vouchergl. Every other version, version 3 included, is tagged gl
            // and also gets replace="Y".
            if (ISNCVersion == 1)
            {
                tw.WriteAttributeString("billtype", "vouchergl");
            }
            else
            {
                tw.WriteAttributeString("billtype", "gl");
                tw.WriteAttributeString("replace", "Y");
            }
            
            // Each attribute value is a separate database lookup through GetSetInfoForPrecinct,
            // with the shared precinct-0 value as fallback.
            tw.WriteAttributeString("receiver", GetSetInfoForPrecinct(PrecinctID, "receiver"));//账套号
            tw.WriteAttributeString("sender", GetSetInfoForPrecinct(PrecinctID, "sender"));//客户编码
            tw.WriteAttributeString("isexchange", "Y");
            // Version 2 is the only layout without a filename attribute.
            if (ISNCVersion != 2)
            {
                tw.WriteAttributeString("filename", "vouchernc.xml");
            }
            

            // The delete flag takes priority; outside delete mode, only versions 0 and 2 get
            // proc="add", and other versions get no proc attribute.
            if (IsDelete == "1")
            {
                tw.WriteAttributeString("proc", "delete");
            }
            else
            {
                if (ISNCVersion == 0 || ISNCVersion==2)
                {
                    tw.WriteAttributeString("proc", "add");
                }
            }
            // operation="req" is written for versions 0 and 2 whatever the delete flag is.
            if (ISNCVersion == 0 || ISNCVersion == 2)
            {
                tw.WriteAttributeString("operation", "req");
            }
            

            return tw;
        }

        /// <summary>
        /// Opens a voucher element identified by the row's UUID and leaves it open; Export ends it
        /// when the voucher number changes or on the last row.
        /// </summary>
        public System.Xml.XmlTextWriter WriteFile_voucher(System.Xml.XmlTextWriter tw, DataRow row)
        {
            //构造子表voucher
            tw.WriteStartElement("voucher");
            tw.WriteAttributeString("id", PublicFuction.CNullToStr(row["UUID"]));
            return tw;
        }

        /// <summary>
        /// Returns the house's ResName as the voucher type when the house's department has KindID
        /// and TypeID in 2 or 3. Otherwise it returns the default text.
        /// </summary>
        public string GetVoucherType(string houseId)
        {
            string vouctype = "记账凭证";
            ParameterList pl = new ParameterList();
            pl.addParameter("@HouseID", SqlDbType.VarChar, 0, (object)houseId ?? DBNull.Value);
            StringBuilder sb = new StringBuilder();
            // With no ELSE branch the batch returns no result set when the department does not
            // qualify. The table then has no rows and the default is kept.
            sb.Append("IF EXISTS(\r\n");
            sb.Append("SELECT * FROM dbo.System_Department \r\n");
            // The department is found through a subquery compared with =, so it relies on at most
            // one house row per ID with ResKind 1.
            sb.Append("WHERE ID = (SELECT DepartmentID FROM dbo.CRM_HouseInfo  with (nolock) WHERE ID = @HouseID AND ResKind = 1) \r\n");
            sb.Append("AND  KindID IN(2,3) AND TypeID IN(2,3))\r\n");
            sb.Append("BEGIN\r\n");
            sb.Append("SELECT ResName FROM dbo.CRM_HouseInfo  with (nolock) WHERE ID = @HouseID AND ResKind = 1\r\n");
            sb.Append("END\r\n");
            DataTable dt = new DataTable();
            BelleRia.DataSource.Query(sb.ToString(), pl, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                vouctype = PublicFuction.CNullToStr(dt.Rows[0]["ResName"]);
            }
            return vouctype;
        }

        /// <summary>
        /// Like GetVoucherType, but starting from a department code: a qualifying department yields
        /// the ResName of the first house linked to it.
        /// </summary>
        public string GetBudgetVoucherType(string departmentId)
        {
            string vouctype = "记账凭证";
            ParameterList pl = new ParameterList();
            pl.addParameter("@DepartmentID", SqlDbType.VarChar, 0, (object)departmentId ?? DBNull.Value);
            StringBuilder sb = new StringBuilder();
            sb.Append("IF EXISTS(\r\n");
            sb.Append("SELECT 1 FROM dbo.System_Department  with (nolock) WHERE DepartmentID = @DepartmentID AND KindID IN(2,3) AND TypeID IN(2,3)\r\n");
            sb.Append(")\r\n");
            sb.Append("BEGIN\r\n");
            // The inner SELECT is compared with =, so it expects at most one System_Department row
            // per DepartmentID code.
            sb.Append("SELECT ResName FROM dbo.CRM_HouseInfo  with (nolock) WHERE DepartmentID = (\r\n");
            sb.Append("SELECT ID FROM dbo.System_Department  with (nolock) WHERE DepartmentID = @DepartmentID\r\n");
            sb.Append(")\r\n");
            sb.Append("END\r\n");
            DataTable dt = new DataTable();
            BelleRia.DataSource.Query(sb.ToString(), pl, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                vouctype = PublicFuction.CNullToStr(dt.Rows[0]["ResName"]);
            }
            return vouctype;
        }
        /// <summary>
        /// Writes the head fields for the selected layout. Year and period come from VoucherDate,
        /// while prepareddate and the preparer are copied from the row unchanged.
        /// </summary>
        public System.Xml.XmlTextWriter WriteFile_voucher_head(System.Xml.XmlTextWriter tw, DataRow row)
        {
            SystemParamValue UsedParamValue = new SystemParamValue();
            string IsToUFIDA = PublicFuction.CNullToStr(UsedParamValue.GetParamValue(10000000, 161));
            // The date is parsed once, then re-formatted as yyyy-MM-dd so that fixed substring
            // positions give the parts.
            DateTime dateVou = PublicFuction.CNullToDate(row["VoucherDate"].ToString());
            string FiscalYear = String.Empty;
            string AccountingPeriod = String.Empty;
            // The first four characters of the re-formatted date give the fiscal year.
            FiscalYear = dateVou.ToString("yyyy-MM-dd").Substring(0, 4);
            //构造子表voucher head
            tw.WriteStartElement("voucher_head");
            //不需要写凭证号，此数据为递增序列，在账套里预留，传过来的数据不需要写凭证号
            string company = GetSetInfoForPrecinct(PrecinctID, "company");
            // Version 0 writes the classic head and closes it, and version 2 does the same with a
            // few extra fields. Every other value falls into the last branch, which leaves the
            // head open.
            if (ISNCVersion == 0)
            {
                tw.WriteElementString("company", GetSetInfoForPrecinct(PrecinctID, "company"));
                tw.WriteElementString("voucher_type", GetSetInfoForPrecinct(PrecinctID, "voucher_type"));
                tw.WriteElementString("fiscal_year", FiscalYear);
                // Characters 5 and 6 of yyyy-MM-dd are the two-digit month, for example 07, used
                // as the accounting period.
                tw.WriteElementString("accounting_period", dateVou.ToString("yyyy-MM-dd").Substring(5, 2));
                // No voucher number is sent; voucher_id is fixed at 0.
                tw.WriteElementString("voucher_id", "0");
                tw.WriteElementString("attachment_number", "0");
                tw.WriteElementString("prepareddate", PublicFuction.CNullToStr(row["VoucherDate"]));
                tw.WriteElementString("enter", PublicFuction.CNullToStr(row["EnterUserCode"]));
                tw.WriteElementString("cashier", "");
                tw.WriteElementString("signature", "N");
                tw.WriteElementString("checker", "");
                tw.WriteElementString("posting_date", "");
                tw.WriteElementString("posting_person", "");
                tw.WriteElementString("operator", "");
                tw.WriteElementString("revokeflag", "N");
                tw.WriteElementString("voucherkind", "");
                // The making-system name is read from system parameter 10000000/162 on every head.
                tw.WriteElementString("voucher_making_system", PublicFuction.CNullToStr(UsedParamValue.GetParamValue(10000000, 162)));
                tw.WriteEndElement();
            }
            else if (ISNCVersion == 2)
            {
                tw.WriteElementString("company", GetSetInfoForPrecinct(PrecinctID, "company"));
                tw.WriteElementString("voucher_type", GetSetInfoForPrecinct(PrecinctID, "voucher_type"));
                tw.WriteElementString("fiscal_year", FiscalYear);
                tw.WriteElementString("accounting_period", dateVou.ToString("yyyy-MM-dd").Substring(5, 2));
                tw.WriteElementString("voucher_id", "0");
                tw.WriteElementString("attachment_number", "0");
                tw.WriteElementString("prepareddate", PublicFuction.CNullToStr(row["VoucherDate"]));
                tw.WriteElementString("enter", PublicFuction.CNullToStr(row["EnterUserCode"]));
                tw.WriteElementString("cashier", "");
                tw.WriteElementString("signature", "N");
                tw.WriteElementString("checker", "");
                tw.WriteElementString("posting_date", "");
                tw.WriteElementString("posting_person", "");
                tw.WriteElementString("voucher_making_system", PublicFuction.CNullToStr(UsedParamValue.GetParamValue(10000000, 162)));
                // Version 2 carries the row's UUID in free8, the same value used as the voucher id
                // attribute.
                tw.WriteElementString("free8", PublicFuction.CNullToStr(row["UUID"]));
                tw.WriteElementString("reserve1", "");
                tw.WriteElementString("reserve2", "");
                tw.WriteEndElement();
            }
            else
            {
                // This layout uses pk_ field names, and the voucher_head element stays open;
                // Export ends it only when ISNCVersion is 1.
                tw.WriteElementString("pk_voucher","");
                tw.WriteElementString("pk_vouchertype", GetSetInfoForPrecinct(PrecinctID, "voucher_type"));
                tw.WriteElementString("year", FiscalYear);
                tw.WriteElementString("pk_system", "GL");
                tw.WriteElementString("voucherkind", "0");
                // The account book is filled from the receiver setting, the same value the root's
                // receiver attribute gets.
                tw.WriteElementString("pk_accountingbook", GetSetInfoForPrecinct(PrecinctID, "receiver"));
                tw.WriteElementString("discardflag", "N");
                tw.WriteElementString("period", dateVou.ToString("yyyy-MM-dd").Substring(5, 2));
                tw.WriteElementString("no", "");
                tw.WriteElementString("attachment", "0");
                tw.WriteElementString("prepareddate", PublicFuction.CNullToStr(row["VoucherDate"]));
                tw.WriteElementString("pk_prepared",  PublicFuction.CNullToStr(row["EnterUserCode"]));
                tw.WriteElementString("pk_casher", "");
                tw.WriteElementString("signflag", "N");
                tw.WriteElementString("pk_checked", "");
                tw.WriteElementString("pk_system", "XSC");
                tw.WriteElementString("pk_manager", "");
                tw.WriteElementString("tallydate", "");
                // The company value comes from the lookup made before the branch.
                tw.WriteElementString("pk_org", company);
                tw.WriteElementString("pk_org_v", "");
                tw.WriteElementString("pk_group", PublicFuction.CNullToStr(row["GroupCode"]));

            }
            return tw;
        }

        /// <summary>
        /// Writes a cash-flow block holding the row's XJLLCode, using Balance as both the original
        /// and the local amount. Nothing is written when XJLLCode is empty.
        /// </summary>
        public System.Xml.XmlTextWriter WriteFile_otheruserdata(System.Xml.XmlTextWriter tw, DataRow row)
        {
            if (row["XJLLCode"].ToString().Length > 0)
            {
                //构造子表otheruserdata
                tw.WriteStartElement("otheruserdata");
                tw.WriteStartElement("cashflowcase");
                //构造子表XJLLCode
                if (row["XJLLCode"].ToString().Length > 0)
                {
                    tw.WriteElementString("pk_cashflow", row["XJLLCode"].ToString());//现金流量项目编码
                    tw.WriteElementString("money", row["Balance"].ToString());//原币
                    tw.WriteElementString("moneymain", row["Balance"].ToString());//本币原币
                }
                tw.WriteEndElement();
                tw.WriteEndElement();
            }
            return tw;
        }

        /// <summary>
        /// Writes one auxiliary item. For versions 0 and 2 the type is a name attribute and the
        /// value is the element text. For every other version the type and value become
        /// pk_Checktype and pk_Checkvalue child elements.
        /// </summary>
        public System.Xml.XmlTextWriter GetAssItem(System.Xml.XmlTextWriter tw, string type, string value)
        {
            if (ISNCVersion == 0 || ISNCVersion == 2)
            {
                tw.WriteStartElement("item");
                tw.WriteAttributeString("name", type);
                tw.WriteValue(value);
                tw.WriteEndElement();
            }
            else
            {
                tw.WriteStartElement("item");
                tw.WriteElementString("pk_Checktype", type);
                tw.WriteElementString("pk_Checkvalue", value);
                tw.WriteEndElement();               
            }

            return tw;
        }
        /// <summary>
        /// Writes the auxiliary accounting block for one entry. The container is
        /// auxiliary_accounting for versions 0 and 2 and ass otherwise, and items are added only
        /// for fields that have a value.
        /// </summary>
        public System.Xml.XmlTextWriter WriteFile_auxiliary_accounting(System.Xml.XmlTextWriter tw, DataRow row)
        {
            int CalcYear = PublicFuction.CNullToInt(row["CalcYear"]);
            string UserCode = PublicFuction.CNullToStr(row["NC_UserCode"]);
            string DepartmentCode = PublicFuction.CNullToStr(row["CompanyCode"]);
            // The container is written when any listed field has a value. Ass_DepartmentCode is
            // not among them, so it is written only when one of the listed fields is also set.
            if (row["NC_CustomerCode"].ToString().Length > 0 || row["BankCode"].ToString().Length > 0 || row["NC_DepartmentCode"].ToString().Length > 0 || row["DepositCode"].ToString().Length > 0 || row["CashDepositCode"].ToString().Length > 0 || CalcYear > 1900 || DepartmentCode.Length > 0 || UserCode.Length > 0 || PublicFuction.CNullToStr(row["CashCode"]).Length > 0)
            {
                //构造子表auxiliary_accounting
                if (ISNCVersion == 0 || ISNCVersion == 2)
                {
                    // Some items below test ISNCVersion == 1 rather than the 0-or-2 test used for
                    // the container, so version 3 gets the ass container but the named item types.
                    tw.WriteStartElement("auxiliary_accounting");
                }
                else
                {
                    tw.WriteStartElement("ass");
                }
                // Version 1 identifies check types by code; the other versions use the type names.
                if (UserCode.Length > 0)//人员档案
                {
                    if (ISNCVersion == 1)
                    {
                        GetAssItem(tw, "0002", UserCode);
                    }
                    else
                    {
                        GetAssItem(tw, "人员档案", UserCode);
                    }
                    
                }
                // The CompanyCode column is written as a department item only in the 0 and 2
                // layouts.
                if (DepartmentCode.Length > 0)//部门档案
                {
                    if (ISNCVersion == 0 || ISNCVersion == 2)
                    {
                        GetAssItem(tw, "部门档案", DepartmentCode);
                    }
                }
                if (row["NC_CustomerCode"].ToString().Length > 0)//客商辅助核算
                {
                    if (ISNCVersion == 1)
                    {
                        GetAssItem(tw, "0004", row["NC_CustomerCode"].ToString());
                    }
                    else
                    {
                        GetAssItem(tw, "客商辅助核算", row["NC_CustomerCode"].ToString());
                    }
                }
                if (row["BankCode"].ToString().Length > 0)//银行账户
                {
                    if (ISNCVersion == 1)
                    {
                        GetAssItem(tw, "96", row["BankCode"].ToString());
                    }
                    else
                    {
                        GetAssItem(tw, "银行账户", row["BankCode"].ToString());
                    }
                }
                if (row["NC_DepartmentCode"].ToString().Length > 0)//部门
                {
                    if (ISNCVersion == 1)
                    {
                        GetAssItem(tw, "jobass", row["NC_DepartmentCode"].ToString());
                    }
                    else
                    {
                        SystemParamValue UsedParamValue = new SystemParamValue();
                        // Outside version 1, the item type name for NC_DepartmentCode comes from
                        // system parameter 30352007030/1.
                        GetAssItem(tw, PublicFuction.CNullToStr(UsedParamValue.GetParamValue(30352007030, 1)), row["NC_DepartmentCode"].ToString());
                    }
                }
                // Written only outside version 1.
                if (row["Ass_DepartmentCode"].ToString().Length > 0)//项目辅助核算
                {
                    if (ISNCVersion == 1)
                    {
                        
                    }
                    else
                    {
                        GetAssItem(tw, "项目辅助核算", row["Ass_DepartmentCode"].ToString());
                    }
                }
                if (PublicFuction.CNullToStr(row["CashCode"]).Length > 0)//现金流量项目
                {
                    if (ISNCVersion == 1)
                    {

                    }
                    else
                    {
                        GetAssItem(tw, "现金流量项目", row["CashCode"].ToString());
                    }
                }
                // DepositCode, CashDepositCode and CalcYear are written only for version 1. In
                // other layouts, a row whose only value is one of these gets an empty container.
                if (row["DepositCode"].ToString().Length > 0) //收取保证金编码
                {
                    if (ISNCVersion == 1)
                    {
                        GetAssItem(tw, "0044", row["DepositCode"].ToString());
                    }
                }
                if (row["CashDepositCode"].ToString().Length > 0) //押金编码
                {
                    if (ISNCVersion == 1)
                    {
                        GetAssItem(tw, "0043", row["CashDepositCode"].ToString());
                    }
                }

                // Only years above 1900 count, so a missing CalcYear converted to 0 adds no item.
                if (CalcYear > 1900) //计租年
                {
                    if (ISNCVersion == 1)
                    {
                        GetAssItem(tw, "0045", CalcYear.ToString());
                    }
                }

                // Closes whichever container was opened above.
                tw.WriteEndElement();
            }
            return tw;
        }
        /// <summary>
        /// 创建XML文件
        /// </summary>
        /// <param name="FileFullName">输出文件名</param>
        public System.Xml.XmlTextWriter CreateFile(string FileFullName,DataRow row)
        {
            // The data row is passed through unchanged, and the writer that is returned holds the
            // open root element.
            System.Xml.XmlTextWriter tw = WriteFile_ufinterface(FileFullName,row);
            return tw;
        }
        /// <summary>
        /// 写入分录
        /// </summary>
        /// <param name="row">分录数据</param>
        private void WriteFile(System.Xml.XmlTextWriter tw,DataRow row, int EntryID)
        {
            //构造子表entry
            string debitCode = row["DebitCode"].ToString();
            // Whether the entry is a debit or a credit depends only on whether DebitCode is empty;
            // CreditCode is used only when it is.
            string creditCode = row["CreditCode"].ToString();
            // decimal.Parse throws on an empty or non-numeric Balance. Export catches this, closes
            // the file and rethrows.
            decimal Balance = decimal.Parse(row["Balance"].ToString());
            string Remark = row["Remark"].ToString();
            // Versions 0 and 2 write a classic entry element; every other version writes an item
            // element with NC field names.
            if (ISNCVersion == 0 || ISNCVersion == 2)
            {
                tw.WriteStartElement("entry");
                tw.WriteElementString("entry_id", EntryID.ToString());
                tw.WriteElementString("abstract", Remark);//摘要
                tw.WriteElementString("settlement", "");//结算方式
                tw.WriteElementString("document_id", "");//票据号
                tw.WriteElementString("document_date", "");//票据日期
                // Version 2 writes the currency code CNY; version 0 writes the Chinese currency
                // name.
                if (ISNCVersion == 2)
                {
                    tw.WriteElementString("currency", "CNY");// 币种
                }
                else
                {
                    tw.WriteElementString("currency", "人民币");// 币种
                }
                
                tw.WriteElementString("unit_price", "0");// 单价
                tw.WriteElementString("exchange_rate1", "0");//记帐汇率
                tw.WriteElementString("exchange_rate2", "1");//汇率2 
                tw.WriteElementString("debit_quantity", "0");//借方数量
                // Example: DebitCode 1001 and Balance 100.50 give account_code 1001 with 100.50 in
                // primary_debit_amount and natural_debit_currency, and zeros on the credit side.
                if (debitCode.Length > 0)
                {
                    tw.WriteElementString("account_code", debitCode);
                    tw.WriteElementString("primary_debit_amount", Balance.ToString());
                    tw.WriteElementString("secondary_debit_amount", "0");
                    tw.WriteElementString("natural_debit_currency", Balance.ToString());
                    tw.WriteElementString("credit_quantity", "0");
                    tw.WriteElementString("primary_credit_amount", "0");
                    tw.WriteElementString("secondary_credit_amount", "0");
                    tw.WriteElementString("natural_credit_currency", "0");
                }
                else
                {
                    tw.WriteElementString("account_code", creditCode);
                    tw.WriteElementString("primary_debit_amount", "0");
                    tw.WriteElementString("secondary_debit_amount", "0");
                    tw.WriteElementString("natural_debit_currency", "0");
                    tw.WriteElementString("credit_quantity", "0");
                    tw.WriteElementString("primary_credit_amount", Balance.ToString());
                    tw.WriteElementString("secondary_credit_amount", "0");
                    tw.WriteElementString("natural_credit_currency", Balance.ToString());
                }
            }
            else
            {
                // The NC item writes only the side in use: debit fields when DebitCode is set,
                // otherwise credit fields, with the account in pk_accasoa.
                tw.WriteStartElement("item");
                tw.WriteElementString("detailindex", EntryID.ToString());
                tw.WriteElementString("explanation", Remark);//摘要
                tw.WriteElementString("verifydate", PublicFuction.CNullToStr(row["VoucherDate"]));
                tw.WriteElementString("price", "");// 单价
                tw.WriteElementString("excrate2", "1");//&& 汇率2
                tw.WriteElementString("pk_currtype", "CNY");//&& 币种
                // Balance fills both the original-currency and the organisation-currency amounts;
                // the group and global amounts stay empty.
                if (debitCode.Length > 0)
                {
                    tw.WriteElementString("debitquantity", "");
                    tw.WriteElementString("debitamount", Balance.ToString());//&& 原币借方
                    tw.WriteElementString("localdebitamount", Balance.ToString());//&& 组织本币借方
                    tw.WriteElementString("groupdebitamount", "");//&& 集团本币借方
                    tw.WriteElementString("globaldebitamount", "");//&& 全局本币借方
                    tw.WriteElementString("pk_accasoa", debitCode);//借方科目&& 会计科目
                }
                else
                {
                    tw.WriteElementString("creditquantity", "");
                    tw.WriteElementString("creditamount", Balance.ToString());//&&原币贷方
                    tw.WriteElementString("localcreditamount", Balance.ToString());//&& 组织本币贷方
                    tw.WriteElementString("groupcreditamount", "");//&& 集团本币贷方
                    tw.WriteElementString("globalcreditamount", "");//&& 全局本币贷方
                    tw.WriteElementString("pk_accasoa", creditCode);//贷方科目 && 会计科目
                }
            }
            // The auxiliary block is written inside the entry or item element, before the element
            // is ended on the next line.
            WriteFile_auxiliary_accounting(tw, row);
            // Ends the entry or item element opened above, leaving the body or details element
            // open for the next row.
            tw.WriteEndElement();


        }
        /// <summary>
        /// 关闭文件句柄
        /// </summary>
        /// <param name="tw">文件句柄</param>
        private void CloseFile(System.Xml.XmlTextWriter tw)
        {
            // Expects the voucher to be closed already, so this end tag closes the ufinterface
            // root before the document is finished, flushed and closed.
            tw.WriteEndElement();
            tw.WriteEndDocument();
            tw.Flush();
            tw.Close();
        }

        /// <summary>
        /// Reads mapping data from a remote service for one of seven kinds chosen by Flag. The base
        /// address is system parameter 30320002/1 on the main server. An empty base address or any
        /// exception yields an empty list, and the exception is logged.
        /// </summary>
        public static List<DetailData> GetNCData(int Flag, string cw_CompanyCode, string condition)
        {
            List<DetailData> ncInterfaceList = new List<DetailData>();
            string source = string.Empty;
            try
            {
                string url = "";
                string par = "";

                BelleRia.Base.DBAccessPageUrl db = new DBAccessPageUrl();
                string post = db.GetMainServer();
                SqlConnection conn = new SqlConnection(post);
                BelleRia.Ado.SystemParamValue usedParamValue = new BelleRia.Ado.SystemParamValue();
                // The connection object only passes the main server's connection string to the
                // parameter reader.
                String serverPath = usedParamValue.getParamValue(conn, "30320002", "1").ToString();
                if (string.IsNullOrEmpty(serverPath))
                {
                    return ncInterfaceList;
                }
                // Flags 1 and 3 send a single-key parameter. The other flags send a company code
                // and a condition, and flag 4 always sends an empty company code. Any other Flag
                // leaves url and par empty, so the request goes to the base address followed by
                // /?.
                switch (Flag)
                {
                    case 1:
                        url = "mappOrgs";
                        par = "orgs=" + GetUrlParam(1,"", condition);
                        break;
                    case 2:
                        url = "mappOrgdept";
                        par = "orgdept=" + GetUrlParam(2, cw_CompanyCode, condition);
                        break;
                    case 3:
                        url = "mappBalatype";
                        par = "balatype=" + GetUrlParam(1, "", condition);
                        break;
                    case 4:
                        url = "mappInoutbusi";
                        par = "inoutbusi=" + GetUrlParam(2, "", condition);
                        break;
                    case 5:
                        url = "mappCustomerInfo";
                        par = "customerinfo=" + GetUrlParam(2, cw_CompanyCode, condition);
                        break;
                    case 6:
                        url = "mappBankaccbas";
                        par = "bankaccbas=" + GetUrlParam(2, cw_CompanyCode, condition);
                        break;
                    case 7:
                        url = "mappProjectInfo";
                        par = "projectinfo=" + GetUrlParam(2, cw_CompanyCode, condition);
                        break;
                }
                // Example: Flag 2 with company C01 and condition x requests
                // serverPath/mappOrgdept?orgdept={"parm1":"C01","parm2":"x"}.
                ncInterfaceList = GetResonseData(serverPath + "/" + url + "?" + par);
            }
            catch (Exception ex)
            {
                // The list is replaced only after a successful response, so a failure returns the
                // empty list created above.
                dbLog.LogException("NC接口数据(GetPostData):", ex);
            }
            return ncInterfaceList;
        }
        /// <summary>
        /// Builds the small JSON object placed in the query string by plain concatenation. Flag 1
        /// gives {"parm1":condition}, and any other flag gives {"parm1":company,"parm2":condition}.
        /// </summary>
        private static string GetUrlParam(int flag, string cw_CompanyCode, string condition)
        {
            string param = string.Empty;
            if (flag == 1)//org
            {
                param = "{\"parm1\":\"" + condition + "\"}";
            }
            else
            {
                param = "{\"parm1\":\"" + cw_CompanyCode + "\",\"parm2\":\"" + condition + "\"}";
            }
            return param;
        }

        /// <summary>
        /// Turns the hashtable into procedure parameters and adds the current user and the three
        /// list strings. The save runs in the Charge_Interface_NC_Save stored procedure, and its
        /// ReturnCode is passed back as is.
        /// </summary>
        public static ReturnCode SaveNcInterface(Hashtable ht, string bankList, string posList, string disCountList)
        {
            ReturnCode rc = new ReturnCode();
            ParameterList pl = PublicFunction.Hashtable2Pl(ht);
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, BelleRia.Ado.SystemUsers.UserID);
            pl.addParameter("@BankList", SqlDbType.VarChar, 0,bankList);
            pl.addParameter("@PosList", SqlDbType.VarChar, 0,posList);
            pl.addParameter("@DisCountList", SqlDbType.VarChar, 0,disCountList);
            rc = BelleRia.DataSource.RunProc("Charge_Interface_NC_Save", pl);
            return rc;
        }
        /// <summary>
        /// Returns the NC interface record linked to the house through CRM_HouseInfo.NCID. Because
        /// the WHERE clause filters on the joined house, the result is empty when the house has no
        /// matching link.
        /// </summary>
        public static DataTable GetNcInterface(long houseID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@HouseID", SqlDbType.BigInt, 0, houseID);
            StringBuilder sbSql = new StringBuilder();
            sbSql.AppendLine("SELECT a.* FROM Wygl_Charge_NCInterface a WITH(NOLOCK)");
            sbSql.AppendLine("LEFT JOIN dbo.CRM_HouseInfo b WITH(NOLOCK) ON a.ID=b.NCID");
            sbSql.AppendLine("WHERE b.ID=@HouseID");
            DataTable dt = new DataTable();
            BelleRia.DataSource.Query(sbSql.ToString(), pl, dt);
            return dt;
        }
        /// <summary>
        /// Starts from the house row, so the house is returned even without a linked NC record. The
        /// NC columns are then null, except OrgNumber and OrgBankNumber, which are returned as
        /// empty strings.
        /// </summary>
        public static DataTable GetNcInterface2(long houseID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@HouseID", SqlDbType.BigInt, 0, houseID);
            StringBuilder sbSql = new StringBuilder();
            sbSql.AppendLine("SELECT b.*,a.ID as NCID,a.DepositSubMerName,a.DepositSubMerId,a.DepositOrderOrg,a.PrepaymentSubMerName,a.PrepaymentSubMerId,a.PrepaymentOrderOrg,a.IsPayByPos,isnull(a.OrgNumber,'') OrgNumber,isnull(a.OrgBankNumber,'') OrgBankNumber FROM  dbo.CRM_HouseInfo b WITH(NOLOCK)");
            sbSql.AppendLine("LEFT JOIN Wygl_Charge_NCInterface a WITH(NOLOCK) ON a.ID=b.NCID");
            sbSql.AppendLine("WHERE b.ID=@HouseID");
            DataTable dt = new DataTable();
            BelleRia.DataSource.Query(sbSql.ToString(), pl, dt);
            return dt;
        }
    }
}
