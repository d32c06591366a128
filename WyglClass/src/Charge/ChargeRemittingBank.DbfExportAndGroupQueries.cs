/*
 * Builds bank collection output for ChargeRemittingBank records: a DBF file whose columns and cell
 * values come from a pipe-separated field configuration, plain text files, and grouped DataTables
 * for export screens. The house, charge-item and batch grouping readers and UpdateKftRemittingBank
 * build SQL the same way: GetWhereAddSql turns the caller's condition into extra WHERE text and a
 * HouseID, GetCteSql(HouseID) prefixes the batch, and a positive HouseID adds an inner join on
 * #TempHouse plus a trailing drop of that table. Batchacp drives the batch-collection path. It
 * reads grouped rows from BindDataGroupByKft, checks count and amount limits, inserts a header,
 * stamps KftID on the source rows through UpdateKftRemittingBank, and releases them again if the
 * re-summed total disagrees. Most queries go through DataSource.Query and throw the returned
 * Summary when Code is zero or below.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Data;
using System.Data.SqlClient;
using BelleRia;
using BelleRia.Base;
using System.IO;
using SzfsWebserviceV2Api.Entity;
using Tools = BelleRia.Tools;

namespace WyglClass.Charge
{
    public partial class ChargeRemittingBank : PaginationQuery  //分页查询基类
    {
        /// <summary>
        /// 导出dbf文件
        /// </summary>
        /// <param name="nType">导出类型:0-托收单；1-退水单</param>
        public void ExportToDbf(ChargeRemittingBankFileSetItem remittingItem, string sPath, string Condition, int nType = 0)
        {
            StringBuilder sb = new StringBuilder();
            // The directory is created on demand, and the file name below is plain concatenation,
            // so sPath must end with a path separator (e.g. "exports\\" + "detail.dbf").
            if (!Directory.Exists(sPath))
            {
                Directory.CreateDirectory(sPath);
            }
            //构造文件名
            string FileName = sPath + remittingItem.DetailFileName;
            //检查文件(去掉文件的只读属性,如果该文件不存在,则无此步操作.否则要连写2次文件)
            if (File.Exists(FileName))
            {
                File.SetAttributes(FileName, FileAttributes.Normal);
                // File.Delete throws on a read-only file, which is why the attribute is reset
                // first; removing the old file lets Dbf_CreateFile start from a new one.
                File.Delete(FileName);
            }
            // The handle is obtained before the try block so that the catch can close and release
            // it on any failure; the success path closes and releases it at the end of the data
            // branch.
            System.Int32 handle = Tools.Dbf.Dbf_CreateMe();
            try
            {
                //构造dbf字段数据
                string[] sFieldNameArr = remittingItem.FieldNameList.Split('|'); //表字段名称
                // The five lists are parallel: index i in each one describes the same DBF column,
                // so every list needs an item at each index the loops below read.
                string[] sFieldTypeArr = remittingItem.FieldTypeList.Split('|'); //表字段数据类型
                string[] sFieldLenArr = remittingItem.FieldLengthList.Split('|'); //表字段长度
                string[] sFieldDecimal = remittingItem.FieldDecimalList.Split('|'); //表字段小数位
                string[] sFieldValueArr = remittingItem.FieldValueList.Split('|'); //赋值规则
                //定义一个存放结构体的数组 
                int nFieldCount = sFieldNameArr.Length;
                // One slot is allocated per split name, but the last slot is reserved for an empty
                // terminator record, so only the first nFieldCount - 1 names become columns;
                // "HOUSE|NAME|" splits into three items and yields two columns.
                Tools.Dbf.Field_REC[] FieldDefCount = new Tools.Dbf.Field_REC[nFieldCount];
                // A single item means no column at all (e.g. "HOUSE" without a trailing '|' splits
                // into one item), so the configuration is rejected before any file is created.
                if (nFieldCount == 1)
                {
                    throw new Exception("dbf文件设置有问题，请检查文件设置！");
                }
                for (int i = 0; i < nFieldCount - 1; i++)
                {
                    // Convert.ToChar(string) needs a one-character string such as "C" or "N"; any
                    // other length throws and ends the export through the catch below.
                    char cVarType = Convert.ToChar(sFieldTypeArr[i]);   //表字段数据类型
                    Tools.Dbf.Field_REC MRec;
                    MRec.field_name = sFieldNameArr[i];
                    MRec.field_type = cVarType;
                    MRec.field_offset = 0;
                    MRec.dummy = "";
                    if (cVarType == 'N')
                    {
                        // Numeric fields pack the decimals into the high byte and the length into
                        // the low byte: length 12 with 2 decimals gives 2 * 256 + 12 = 524.
                        MRec.len_info = Convert.ToInt16(Convert.ToInt16(sFieldDecimal[i]) * 256 + Convert.ToInt16(sFieldLenArr[i]));
                    }
                    else
                    {
                        // Non-numeric types store only the length, so their decimal entry is never
                        // read.
                        MRec.len_info = Convert.ToInt16(sFieldLenArr[i]);
                    }
                    MRec.filler = "";
                    FieldDefCount[i] = MRec;
                }
                // The terminator record has an empty name and zero length and fills the last array
                // slot, marking the end of the field list passed to Dbf_CreateFile.
                Tools.Dbf.Field_REC NRec;
                NRec.field_name = "";
                NRec.field_type = 'C';
                NRec.field_offset = 0;
                NRec.dummy = "";
                NRec.len_info = 0;
                NRec.filler = "";
                FieldDefCount[nFieldCount - 1] = NRec;
                //创建dbf文件
                bool returnValue = Tools.Dbf.Dbf_CreateFile(handle, FileName, FieldDefCount);
                if (!returnValue)
                {
                    throw new Exception("产生托收文件失败，请重试！");
                }
                //显示数据
                DataTable databindgroup = new DataTable();
                // Rows come from BindDataGroupByBankCardID with nType passed through; the loop
                // below reads the HouseName, CustomerName, BankCardID, ShouldPaidBalance and
                // BankCardName columns, so that result must carry all five.
                databindgroup = BindDataGroupByBankCardID(Condition, nType);
                if (databindgroup != null && databindgroup.Rows.Count > 0)
                {
                    for (int j = 0; databindgroup != null && j < databindgroup.Rows.Count; j++)
                    {
                        string housename = databindgroup.Rows[j]["HouseName"].ToString();
                        string customername = databindgroup.Rows[j]["CustomerName"].ToString();
                        string bankcardid = databindgroup.Rows[j]["BankCardID"].ToString();
                        string shouldpaidbalance = databindgroup.Rows[j]["ShouldPaidBalance"].ToString();
                        string bankcardname = databindgroup.Rows[j]["BankCardName"].ToString();

                        // Each row starts with Dbf_ClearRecBuf; a column whose value rule matches
                        // none of the placeholders below is not assigned for that row.
                        Tools.Dbf.Dbf_ClearRecBuf(handle);
                        for (int i = 0; i < nFieldCount - 1; i++)
                        {
                            string strval = sFieldValueArr[i];
                            // The value rule is matched exactly against five placeholders, so a
                            // rule with extra spaces or other text leaves the column unassigned;
                            // the field name at the same index selects the target column.
                            switch (strval)
                            {
                                case "{客户房号}":
                                    Tools.Dbf.Dbf_ReplRecField(handle, housename, sFieldNameArr[i]);
                                    break;
                                case "{客户名称}":
                                    Tools.Dbf.Dbf_ReplRecField(handle, customername, sFieldNameArr[i]);
                                    break;
                                case "{银行卡号}":
                                    Tools.Dbf.Dbf_ReplRecField(handle, bankcardid, sFieldNameArr[i]);
                                    break;
                                case "{应收金额}":
                                    Tools.Dbf.Dbf_ReplRecField(handle, shouldpaidbalance, sFieldNameArr[i]);
                                    break;
                                case "{开户姓名}":
                                    Tools.Dbf.Dbf_ReplRecField(handle, bankcardname, sFieldNameArr[i]);
                                    break;
                            }
                        }
                        // One DBF record is appended per grouped row, so the file holds as many
                        // records as the DataTable has rows.
                        Tools.Dbf.Dbf_AppendRec(handle);
                    }

                    // Closing and releasing the handle here ends the normal path; the catch below
                    // does the same for failures.
                    Tools.Dbf.Dbf_Close(handle);
                    Tools.Dbf.Dbf_DeleteMe(handle);
                }
                else
                {
                    // The DBF file with its column definitions has already been created at this
                    // point, so an empty result leaves that file on disk; the catch below wraps
                    // this throw in a new exception.
                    throw new Exception("没有银行托收单无法产生托收文件，请先产生银行托收单！");
                }
            }
            catch (Exception e)
            {
                Tools.Dbf.Dbf_Close(handle);
                Tools.Dbf.Dbf_DeleteMe(handle);
                // Only the message is carried into the rethrown exception, so callers see the text
                // above or the library/IO message under a plain Exception type.
                throw new Exception(e.Message);
            }
        }
        /// <summary>
        /// 创建文件
        /// </summary>
        /// <param name="Path">文件存放路径</param>
        /// <param name="FileName">文件名称</param>
        /// <param name="FileContent">文件内容</param>
        public void WriteFile(string Path, string FileName, StringBuilder FileContent)
        {

            // Writes FileContent to Path + FileName, replacing any existing file; failures are not
            // thrown but shown through PublicFuction.PopMsg, so the caller gets no signal of
            // whether the file was written.
            try
            {
                if (!Directory.Exists(Path))
                    Directory.CreateDirectory(Path);
                // The same concatenation rule as the DBF export applies: Path needs a trailing
                // separator.
                FileName = Path + FileName;
                if (File.Exists(FileName))
                {
                    File.SetAttributes(FileName, FileAttributes.Normal);
                    File.Delete(FileName);
                }

                // FileMode.CreateNew throws if the file still exists, which is why the existing
                // file is deleted above; StreamWriter(Stream) writes UTF-8 without a byte order
                // mark by default.
                FileStream Fs = new FileStream(FileName, FileMode.CreateNew);
                StreamWriter SW = new StreamWriter(Fs);
                SW.Write(FileContent.ToString());
                SW.Flush();
                // Closing the writer flushes and closes the underlying stream as well, so the
                // FileStream close that follows has nothing left to release.
                SW.Close();
                Fs.Close();
            }
            catch (Exception ex)
            {
                PublicFuction.PopMsg(ex.Message.ToString());
            }

        }


        /// <summary>
        /// Returns the Excel column settings for one withholding unit, ordered by cellsorder so
        /// callers can emit cells in their configured order; an unknown unit yields an empty table,
        /// and a failed query throws with the data layer's summary.
        /// </summary>
        public DataTable GetExcelSet(int WithholdingUnitID)
        {
            string sql = " SELECT * from [Wygl_Charge_ChargeRemittingBankExcelSet]  with (nolock)  where WithholdingUnitID = " + WithholdingUnitID + " order by cellsorder";
            DataTable dt = new DataTable();
            ReturnCode returnCode = DataSource.Query(sql, null, dt);
            if (returnCode.Code <= 0)
                throw new Exception(returnCode.Summary);
            return dt;
        }

        /// <summary>
        /// Returns one row per house name, bank card and remitting day for records that are not
        /// manually paid and not yet bound to a batch (KftID = 0), restricted to withholding unit
        /// '999'. Amounts are summed, so two charges of 100 and 50 for the same house, card and day
        /// come back as one row with ShouldPaidBalance 150.
        /// </summary>
        public DataTable BindDataGroupByHouseID(string BindCondition)
        {
            long HouseID = 0;
            string TempTable = string.Empty;

            string AddSql = GetWhereAddSql(BindCondition, out HouseID, 0);
            // A positive HouseID from GetWhereAddSql turns on the #TempHouse join, which keeps
            // only view rows whose HouseID appears in that table.
            if (HouseID > 0)
            {
                TempTable = "inner join #TempHouse hh on hh.ID=a.HouseID \r\n";
            }

            #region SQL
            // When p30350070 is 1, the unit filter uses only the customer-house bank record cb;
            // otherwise it takes cb's unit when a cb row exists and falls back to the individual
            // info b.
            if (p30350070 == 1)
                AddSql += " and cb.WithholdingUnitID='999' ";
            else
                AddSql += "and (case when cb.ID is not null then cb.WithholdingUnitID else b.WithholdingUnitID end)='999' ";

            string cte = GetCteSql(HouseID) + "\r\n";
            // Bank details follow the same preference: when a cb row exists, its name, bank,
            // address, account kind and code win over b, and max() collapses each group to one
            // value. Bank and account-kind names come from system_paramvalue lookups keyed by
            // parameter type. The date is grouped as convert(varchar(10), ..., 120), i.e.
            // yyyy-mm-dd, so charges on the same day at different times fall into one row.
            string sql = cte + " Select a.HouseName,max(a.CustomerName) CustomerName,sum(isnull(a.ShouldPaidBalance,0)) ShouldPaidBalance,a.BankCardID, max(case when cb.ID is not null then cb.BankCardName else b.BankCardName end) BankCardName, " +
                " max(case when cb.ID is not null then isnull(c2.ParamValueName,'') else isnull(c.ParamValueName,'') end) BankName, max(case when cb.ID is not null then cb.BankAddress else isnull(b.BankAddress,'') end) BankAddress, max(case when cb.ID is not null then isnull(d2.ParamValueName,'') else isnull(d.ParamValueName,'') end) BankAccountKind, " +
                " max(case when cb.ID is not null then cb.BankCode else isnull(b.BankCode,'') end) BankCode,  convert(varchar(10),a.RemittingBankDate,120) as RemittingBankDate  FROM Wygl_Charge_ChargeRemittingBank_View a  with (nolock)  ";
            // This variant reads bank details from cb alone; the unit filter above already
            // requires a matching cb row in this mode, so a b fallback would never apply.
            if (p30350070 == 1)
                sql = cte + " Select a.HouseName,max(a.CustomerName) CustomerName,sum(isnull(a.ShouldPaidBalance,0)) ShouldPaidBalance,a.BankCardID, max(cb.BankCardName) BankCardName, " +
                " max(isnull(c2.ParamValueName,'')) BankName, max(cb.BankAddress) BankAddress, max(isnull(d2.ParamValueName,'')) BankAccountKind, " +
                " max(cb.BankCode) BankCode,convert(varchar(10),a.RemittingBankDate,120) as RemittingBankDate  FROM Wygl_Charge_ChargeRemittingBank_View a  with (nolock)  ";
            sql += TempTable;
            // The where 1 = 1 lets AddSql begin with " and"; AddSql carries the caller's condition
            // followed by the unit filter.
            sql += " left join Wygl_Tenement_IndividualInfo b  with (nolock) on b.CustomerID = a.CustomerID " +
               " left join Wygl_Tenement_CustomerBankInfo cb with (nolock) on cb.CustomerID=a.CustomerID and cb.HouseID=a.HouseID " +
               "left join system_paramvalue c  with (nolock) on c.ParamValue = convert(varchar,a.BankID) and c.paramtypeid='30250025' "
               + " left join system_paramvalue c2  with (nolock) on c2.ParamValue = convert(varchar,cb.BankID) and c2.paramtypeid='30250025' "
             + "left join System_ParamValue d  with (nolock) on d.ParamValue = convert(varchar,b.CardTypeID) and d.ParamTypeID='30250020' "
            + " left join System_ParamValue d2  with (nolock) on d2.ParamValue = convert(varchar,cb.BankCardType) and d2.ParamTypeID='30250020' where 1 = 1 and a.IsManualPaid = 0 and a.KftID=0 "
            + AddSql
            + " group by a.HouseName,a.BankCardID,convert(varchar(10),a.RemittingBankDate,120) order by a.HouseName  ";

            // The drop is appended after the SELECT in the same batch, so #TempHouse is removed
            // once the query has run.
            if (HouseID > 0)
            {
                sql += "drop table #TempHouse \r\n";
            }

            #endregion

            DataTable dt = new DataTable();
            ReturnCode returnCode = DataSource.Query(sql, null, dt);
            if (returnCode.Code <= 0)
                throw new Exception(returnCode.Summary);
            return dt;
        }

        /// <summary>
        /// Groups like BindDataGroupByHouseID but keys also by HouseID and accepts withholding
        /// units '999' or '8'. It adds columns from cb and a PreSaleNo from the CRM_HouseInfo row
        /// reached through CRM_RoomInfo.PrecinctID. After reading, it also marks every matching
        /// source record as locked.
        /// </summary>
        public DataTable BindDataGroupByChargeItem(string BindCondition)
        {
            long HouseID = 0;
            string TempTable = string.Empty;

            string AddSql = GetWhereAddSql(BindCondition, out HouseID, 0);
            if (HouseID > 0)
            {
                TempTable = "inner join #TempHouse hh on hh.ID=a.HouseID \r\n";
            }

            #region SQL
            if (p30350070 == 1)
                AddSql += " and cb.WithholdingUnitID IN ('999','8') ";
            else
                AddSql += "and (case when cb.ID is not null then cb.WithholdingUnitID else b.WithholdingUnitID end) IN ('999','8') ";

            string cte = GetCteSql(HouseID) + "\r\n";
            // Grouping by HouseID as well keeps two houses that share a display name in separate
            // rows.
            string sql = cte + " Select a.HouseID,a.HouseName,max(a.CustomerName) CustomerName,sum(isnull(a.ShouldPaidBalance,0)) ShouldPaidBalance,a.BankCardID, max(case when cb.ID is not null then cb.BankCardName else b.BankCardName end) BankCardName, " +
                " max(case when cb.ID is not null then isnull(c2.ParamValueName,'') else isnull(c.ParamValueName,'') end) BankName, max(case when cb.ID is not null then cb.BankAddress else isnull(b.BankAddress,'') end) BankAddress, max(case when cb.ID is not null then isnull(d2.ParamValueName,'') else isnull(d.ParamValueName,'') end) BankAccountKind, " +
                " max(case when cb.ID is not null then cb.BankCode else isnull(b.BankCode,'') end) BankCode,  convert(varchar(10),a.RemittingBankDate,120) as RemittingBankDate,  max(isnull(cb.BankP,'')) as BankP,max(isnull(cb.BankC,'')) as BankC,  max(isnull(cb.CollectionNumber,'')) as CollectionNumber,max(isnull(cb.CollectionMobliePhone,'')) as CollectionMobliePhone,  max(isnull(p.PreSaleNo,'')) PreSaleNo,max(isnull(cb.Agrmno,'')) Agrmno FROM Wygl_Charge_ChargeRemittingBank_View a  with (nolock)  ";
            if (p30350070 == 1)
                sql = cte + " Select a.HouseID,a.HouseName,max(a.CustomerName) CustomerName,sum(isnull(a.ShouldPaidBalance,0)) ShouldPaidBalance,a.BankCardID, max(cb.BankCardName) BankCardName, " +
                " max(isnull(c2.ParamValueName,'')) BankName, max(cb.BankAddress) BankAddress, max(isnull(d2.ParamValueName,'')) BankAccountKind, " +
                " max(cb.BankCode) BankCode,convert(varchar(10),a.RemittingBankDate,120) as RemittingBankDate,  max(isnull(cb.BankP,'')) as BankP,max(isnull(cb.BankC,'')) as BankC,  max(isnull(cb.CollectionNumber,'')) as CollectionNumber,max(isnull(cb.CollectionMobliePhone,'')) as CollectionMobliePhone,  max(isnull(p.PreSaleNo,'')) PreSaleNo,max(isnull(cb.Agrmno,'')) Agrmno FROM Wygl_Charge_ChargeRemittingBank_View a  with (nolock)  ";
            sql += TempTable;
            sql += " left join CRM_RoomInfo r  with (nolock) on r.HouseID = a.HouseID " +
                " left join CRM_HouseInfo p with (nolock) on p.ID=r.PrecinctID " +
                " left join Wygl_Tenement_IndividualInfo b  with (nolock) on b.CustomerID = a.CustomerID " +
               " left join Wygl_Tenement_CustomerBankInfo cb with (nolock) on cb.CustomerID=a.CustomerID and cb.HouseID=a.HouseID " +
               "left join system_paramvalue c  with (nolock) on c.ParamValue = convert(varchar,a.BankID) and c.paramtypeid='30250025' "
               + " left join system_paramvalue c2  with (nolock) on c2.ParamValue = convert(varchar,cb.BankID) and c2.paramtypeid='30250025' "
             + "left join System_ParamValue d  with (nolock) on d.ParamValue = convert(varchar,b.CardTypeID) and d.ParamTypeID='30250020' "
            + " left join System_ParamValue d2  with (nolock) on d2.ParamValue = convert(varchar,cb.BankCardType) and d2.ParamTypeID='30250020' where 1 = 1 and a.IsManualPaid = 0 and a.KftID=0 "
            + AddSql
            + " group by a.HouseID,a.HouseName,a.BankCardID,convert(varchar(10),a.RemittingBankDate,120) order by a.HouseName  ";

            if (HouseID > 0)
            {
                sql += "drop table #TempHouse \r\n";
            }
            #endregion

            DataTable dt = new DataTable();
            ReturnCode returnCode = DataSource.Query(sql, null, dt);
            if (returnCode.Code <= 0)
                throw new Exception(returnCode.Summary);

            #region 锁定记录
            // The lock query repeats the same prefix, joins and AddSql without grouping, so it
            // returns the individual record IDs behind the grouped rows above.
            string sql1 = cte + " Select a.ID FROM Wygl_Charge_ChargeRemittingBank_View a  with (nolock) ";
            sql1 += TempTable;
            sql1 += " left join CRM_RoomInfo r  with (nolock) on r.HouseID = a.HouseID " +
                " left join CRM_HouseInfo p with (nolock) on p.ID=r.PrecinctID " +
                " left join Wygl_Tenement_IndividualInfo b  with (nolock) on b.CustomerID = a.CustomerID " +
               " left join Wygl_Tenement_CustomerBankInfo cb with (nolock) on cb.CustomerID=a.CustomerID and cb.HouseID=a.HouseID " +
               "left join system_paramvalue c  with (nolock) on c.ParamValue = convert(varchar,a.BankID) and c.paramtypeid='30250025' "
               + " left join system_paramvalue c2  with (nolock) on c2.ParamValue = convert(varchar,cb.BankID) and c2.paramtypeid='30250025' "
             + "left join System_ParamValue d  with (nolock) on d.ParamValue = convert(varchar,b.CardTypeID) and d.ParamTypeID='30250020' "
            + " left join System_ParamValue d2  with (nolock) on d2.ParamValue = convert(varchar,cb.BankCardType) and d2.ParamTypeID='30250020' where 1 = 1 and a.IsManualPaid = 0 and a.KftID=0 "
            + AddSql;

            if (HouseID > 0)
            {
                sql1 += "drop table #TempHouse \r\n";
            }
            DataTable dtblock = new DataTable();
            ReturnCode returnCodeblock = DataSource.Query(sql1, null, dtblock);
            // Each returned ID gets its own UPDATE, all joined into one batch: IDs 5 and 9 produce
            // "UPDATE ... WHERE ID = 5;UPDATE ... WHERE ID = 9;".
            if (dtblock.Rows.Count > 0)
            {
                string sqlexe = "";
                for (int i = 0; i < dtblock.Rows.Count; i++)
                {
                    sqlexe += "UPDATE Wygl_Charge_ChargeRemittingBank SET IsLock = 1 WHERE ID = " + dtblock.Rows[i][0] + ";";
                }
                DataSource.Execute(sqlexe, null);
            }
            #endregion

            return dt;
        }
        /// <summary>
        /// Rows for batch collection are limited to withholding unit '100' read from cb only,
        /// positive amounts only and KftID still 0, grouped per card, exact remitting date and
        /// house. PrecinctID is max(p.ID) per group, and Batchacp uses the first row's value for
        /// the whole batch.
        /// </summary>
        public DataTable BindDataGroupByKft(string BindCondition)
        {
            long HouseID = 0;
            string TempTable = string.Empty;

            string AddSql = GetWhereAddSql(BindCondition, out HouseID, 0);
            if (HouseID > 0)
            {
                TempTable = "inner join #TempHouse hh on hh.ID=a.HouseID \r\n";
            }


            #region SQL
            AddSql += " and cb.WithholdingUnitID='100' ";
            string cte = GetCteSql(HouseID) + "\r\n";
            // a.RemittingBankDate is grouped unconverted, so different times on the same day give
            // separate rows, unlike the yyyy-mm-dd grouping of the other readers.
            string sql = cte + " Select max(p.ID) as PrecinctID,sum(isnull(a.ShouldPaidBalance,0)) ShouldPaidBalance,a.BankCardID, max(cb.BankCardName) BankCardName,max(cb.BankCode) BankCode, a.RemittingBankDate,  a.HouseID,a.HouseName FROM Wygl_Charge_ChargeRemittingBank_View a  with (nolock)  ";
            sql += TempTable;
            sql += " left join CRM_RoomInfo r  with (nolock) on r.HouseID = a.HouseID " +
                " left join CRM_HouseInfo p with (nolock) on p.ID=r.PrecinctID " +
                " left join Wygl_Tenement_CustomerBankInfo cb with (nolock) on cb.CustomerID=a.CustomerID and cb.HouseID=a.HouseID " +
            "where 1 = 1 and a.IsManualPaid = 0 and a.KftID=0 and a.ShouldPaidBalance>0 " + AddSql;
            sql += " group by a.BankCardID,a.RemittingBankDate,a.HouseID,a.HouseName order by a.HouseName   ";
            if (HouseID > 0)
            {
                sql += "drop table #TempHouse \r\n";
            }
            #endregion

            DataTable dt = new DataTable();
            ReturnCode returnCode = DataSource.Query(sql, null, dt);
            if (returnCode.Code <= 0)
                throw new Exception(returnCode.Summary);
            return dt;
        }
        /// <summary>
        /// Moves KftID from kID to KftID for the records that match the condition and unit '100'.
        /// When KftID is positive, it then returns one row holding the summed ShouldPaidBalance of
        /// all records now carrying KftID. Batchacp calls it with (acpid, 0) to bind free records
        /// and with (0, acpid) to release them again.
        /// </summary>
        public DataTable UpdateKftRemittingBank(string BindCondition, long KftID, long kID)
        {
            long HouseID = 0;
            string TempTable = string.Empty;

            string AddSql = GetWhereAddSql(BindCondition, out HouseID, 0);
            if (HouseID > 0)
            {
                TempTable = "inner join #TempHouse hh on hh.ID=a.HouseID \r\n";
            }


            #region SQL
            string cte = GetCteSql(HouseID) + "\r\n";
            string sql = cte + " update Wygl_Charge_ChargeRemittingBank set KftID=" + KftID + " where id in (select a.ID FROM Wygl_Charge_ChargeRemittingBank_View a  with (nolock)  ";
            sql += TempTable;
            // The inner join requires a cb row, matching the cb-only unit filter that
            // BindDataGroupByKft uses.
            sql += " inner join Wygl_Tenement_CustomerBankInfo cb with (nolock) on cb.CustomerID=a.CustomerID and cb.HouseID=a.HouseID "
            + "where 1 = 1 and a.IsManualPaid = 0 " + AddSql;
            sql += " and cb.WithholdingUnitID='100' ";
            // The kID filter makes the update a compare-and-set: only records still carrying kID
            // move, so records already bound to another batch stay where they are.
            sql += " and  KftID=" + kID + ") ";
            if (HouseID > 0)
            {
                sql += " drop table #TempHouse \r\n";
            }
            // With KftID 0 (releasing records) the guard skips the SELECT, and the returned table
            // has no rows, because an IF governs only the single statement after it; KftID 12
            // appends "if (12>0) select SUM(...) ... where KftID= 12".
            sql += " if (" + KftID + ">0) ";
            sql = sql + " select SUM(ShouldPaidBalance) from Wygl_Charge_ChargeRemittingBank with(nolock) where KftID= " + KftID;
            #endregion

            DataTable dt = new DataTable();
            ReturnCode returnCode = DataSource.Query(sql, null, dt);
            if (returnCode.Code <= 0)
                throw new Exception(returnCode.Summary);
            return dt;
        }

        /// <summary>
        /// Returns a message string instead of throwing: the success text, a limit violation, a
        /// total-mismatch or duplicate notice, or an exception's message.
        /// </summary>
        public string Batchacp(string Condition)
        {
            string re_mes = "托收单产生成功，请到快付通回盘页面确认后发送托收单";
            // Today's date is the batno that InsertBatchAcp receives; afterwards it is replaced by
            // the BatNo of the inserted header.
            string batnoString = DateTime.Now.ToString("yyyyMMdd");
            // acpid stays 0 until the header row is inserted, so any SetFail call before that
            // point passes 0.
            int acpid = 0;
            List<BatchTrnDetailEntity> entitylist = new List<BatchTrnDetailEntity>();
            try
            {
                DataTable dt = this.BindDataGroupByKft(Condition);

                if (dt.Rows.Count > 0)
                {
                    BelleRia.Ado.SystemParamValue systemparamvalue = new BelleRia.Ado.SystemParamValue();
                    // Item 10 of parameter group 30350065 is the maximum number of grouped rows,
                    // and a value of 0 or less disables the check; with a limit of 200, 201 rows
                    // abort with a message before anything is written.
                    int limitnum = PublicFuction.CNullToInt(systemparamvalue.getParamValue(conn, "30350065", "10"));
                    if (dt.Rows.Count > limitnum && limitnum > 0)
                    {
                        re_mes = "托收明细不能超过设置[30350065]上限" + limitnum;
                        return re_mes;
                    }
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // Any single grouped row above 50000 aborts the whole batch before
                        // anything is written, and the message names that row's card, house and
                        // amount.
                        if (PublicFuction.CNullToDec(dt.Rows[i]["ShouldPaidBalance"]) > 50000)
                        {
                            re_mes = "卡号[" + PublicFuction.CNullToStr(dt.Rows[i]["BankCardID"]) + "]房产[" + PublicFuction.CNullToStr(dt.Rows[i]["HouseName"]) + "]金额[" + PublicFuction.CNullToStr(dt.Rows[i]["ShouldPaidBalance"]) + "]超出上限";
                            return re_mes;
                        }
                    }
                    string endtime = DateTime.Now.ToString("yyyyMMddHHmmss");
                    // Items 1 to 9 and 11 of the same parameter group supply batch settings;
                    // corpno, fkbank (as bankno), bank2cust (as feeitem) and nameflag go into the
                    // header.
                    string prikey = systemparamvalue.getParamValue(conn, "30350065", "1");
                    string corpno = systemparamvalue.getParamValue(conn, "30350065", "2");
                    string fkbank = systemparamvalue.getParamValue(conn, "30350065", "3");
                    string feeitem = systemparamvalue.getParamValue(conn, "30350065", "4");
                    string bank2cust = systemparamvalue.getParamValue(conn, "30350065", "5");
                    string cust2bank = systemparamvalue.getParamValue(conn, "30350065", "6");
                    string backbank = systemparamvalue.getParamValue(conn, "30350065", "7");
                    string refundacp = systemparamvalue.getParamValue(conn, "30350065", "8");
                    string ptaskurl = systemparamvalue.getParamValue(conn, "30350065", "9");
                    string nameflag = systemparamvalue.getParamValue(conn, "30350065", "11");

                    long PrecinctID = PublicFuction.CNullToInt64(dt.Rows[0]["PrecinctID"]);
                    decimal totalmoney = 0;
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // Each detail gets a fresh GuidTo16String value as its contract number and
                        // a 1-based list number, so three rows get lstno 1, 2 and 3.
                        string guid = GuidTo16String();
                        BatchTrnDetailEntity ent = new BatchTrnDetailEntity();
                        ent.lstno = i + 1;
                        ent.contractno = guid;
                        ent.custbankno = PublicFuction.CNullToStr(dt.Rows[i]["BankCode"]);
                        ent.custaccno = PublicFuction.CNullToStr(dt.Rows[i]["BankCardID"]);
                        ent.custaccname = PublicFuction.CNullToStr(dt.Rows[i]["BankCardName"]);
                        ent.money = PublicFuction.CNullToDec(dt.Rows[i]["ShouldPaidBalance"]);
                        ent.outid = PublicFuction.CNullToStr(dt.Rows[i]["HouseID"]);
                        entitylist.Add(ent);
                        // totalmoney is the figure the database sum is later checked against; rows
                        // of 120.50 and 80 give 200.50.
                        totalmoney += PublicFuction.CNullToDec(dt.Rows[i]["ShouldPaidBalance"]);
                    }
                    // The submission date comes from the first row's remitting date, formatted
                    // yyyyMMdd.
                    string subdateString = PublicFuction.CNullToDate(dt.Rows[0]["RemittingBankDate"]).ToString("yyyyMMdd");
                    BatchAcpEntity batchacpent = new BatchAcpEntity();
                    batchacpent.subdate = subdateString;
                    batchacpent.batno = batnoString;
                    batchacpent.corpno = corpno;
                    batchacpent.transcode = "30401";
                    batchacpent.feeitem = bank2cust;
                    batchacpent.bankno = fkbank;
                    batchacpent.currency = "CNY";
                    batchacpent.totalnum = dt.Rows.Count;
                    batchacpent.totalmoney = totalmoney;
                    batchacpent.nameflag = nameflag;
                    batchacpent.details = entitylist;

                    // InsertBatchAcp must return the inserted header row with its ID and BatNo; an
                    // empty table is treated as a batch that already exists.
                    DataTable dtinsert = InsertBatchAcp(batchacpent, PrecinctID);
                    if (dtinsert.Rows.Count > 0)//生成托收单头表记录
                    {
                        acpid = PublicFuction.CNullToInt(dtinsert.Rows[0]["ID"]);
                        batnoString = PublicFuction.CNullToStr(dtinsert.Rows[0]["BatNo"]);

                        batchacpent.batno = batnoString;

                        // Binding happens only after the header exists: records still at KftID 0
                        // that match the condition move to acpid, and the returned sum covers
                        // every record now carrying acpid.
                        DataTable dtupdate = this.UpdateKftRemittingBank(Condition, acpid, 0);
                        if (dtupdate.Rows.Count > 0)//修改托收单绑定的应收业务记录为快付通托收
                        {
                            // If records were bound or changed between BindDataGroupByKft and this
                            // update, the sums differ (e.g. 200.50 expected, 120.50 bound). The
                            // header is then failed, and the records carrying acpid are moved back
                            // to KftID 0 before returning.
                            if (totalmoney != PublicFuction.CNullToDec(dtupdate.Rows[0][0]))// 防止多人操作，删除快付通托收单头表记录
                            {
                                SetFail(acpid);
                                this.UpdateKftRemittingBank(Condition, 0, acpid);
                                re_mes = "快付通托收单金额[" + totalmoney + "]产生变化[" + PublicFuction.CNullToDec(dtupdate.Rows[0][0]) + "]，请重新托收";
                                return re_mes;
                            }

                            // Details are inserted only once the totals agree, with one
                            // InsertBatchAcpDetail call per grouped row under the new header ID.
                            foreach (BatchTrnDetailEntity ent in entitylist)
                            {
                                InsertBatchAcpDetail(ent, acpid);
                            }
                        }
                        else//如果数据量小，不会发生这个情况，以防万一
                        {
                            // An empty result means no sum row came back from the binding query,
                            // so the header is failed and no details are written.
                            SetFail(acpid);
                            re_mes = "已存在快付通托收单，请勿重复托收";
                            return re_mes;
                        }

                    }
                    else
                    {
                        SetFail(acpid);
                        re_mes = "已存在快付通托收单，请勿重复托收";
                        return re_mes;
                    }

                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the grouping query, fails the header with the
                // current acpid and turns the exception message into the return value.
                SetFail(acpid);
                re_mes = ex.Message;
            }
            return re_mes;
        }


    }
}
