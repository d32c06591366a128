/*
 * Runs voucher bookkeeping against the charge database: building recognized vouchers through a
 * stored procedure, flagging vouchers whose detail lines lack cost or subject codes, and deleting,
 * approving, unapproving or export-marking batch and recognized vouchers. Every method builds a
 * BelleRia ParameterList, then either runs a stored procedure or sends one batch of SQL text
 * through BelleRia.DataSource and returns its ReturnCode. CheckVoucher_HX calls
 * CheckVoucherDetailCostCode before approving. The company-code lookups all call the same
 * procedure, Wygl_Charge_GetCompanyCode, and read different columns of its first row.
 */
using System.Collections;
using System.Text;
using System.Data;

namespace WyglClass.Charge
{
    public partial class ExportUFIDAForWygl
    {
        /// <summary>
        /// Takes its filter values from the hashtable by key and passes them, with the current
        /// user's ID and the caller's parameter string, to Charge_UFIDA_ChargePaidRecognized_HX.
        /// The procedure's ReturnCode is returned unchanged.
        /// </summary>
        public BelleRia.Base.ReturnCode DoVoucherRecognized_HX(Hashtable ht, string paramString)
        {
            #region variable define
            // Each hashtable value goes through a CNullTo* converter for the SQL type that its
            // parameter declares; CaleMonth is declared with length 10 and ParamString with length
            // 8000.
            BelleRia.Base.ParameterList parameter = new BelleRia.Base.ParameterList();
            parameter.addParameter("@PrecinctID",SqlDbType.BigInt , 0, BelleRia.Base.PublicFuction.CNullToInt64(ht["PrecinctID"]) );
            parameter.addParameter("@ItemClassID", SqlDbType.Int, 0, BelleRia.Base.PublicFuction.CNullToInt(ht["ItemClassID"]) );
            parameter.addParameter("@SquareType", SqlDbType.VarChar, 0, BelleRia.Base.PublicFuction.CNullToStr(ht["SquareType"]) );
            parameter.addParameter("@PayBankNo", SqlDbType.VarChar, 0, BelleRia.Base.PublicFuction.CNullToStr(ht["PayBankNo"]) );
            parameter.addParameter("@ChargeItemID", SqlDbType.VarChar, 0, BelleRia.Base.PublicFuction.CNullToStr(ht["ChargeItemID"]) );
            parameter.addParameter("@CaleMonth", SqlDbType.VarChar, 10, BelleRia.Base.PublicFuction.CNullToStr(ht["CaleMonth"]) );
            // The user ID comes from the logged-in user and not from the hashtable, so callers
            // cannot set it.
            parameter.addParameter("@UserID", SqlDbType.BigInt, 0, BelleRia.Ado.SystemUsers.UserID);
            parameter.addParameter("@ParamString", SqlDbType.VarChar, 8000, BelleRia.Base.PublicFuction.CNullToStr(paramString) );

            DataSet ds = new DataSet();
            BelleRia.Base.ReturnCode rc = BelleRia.DataSource.RunProc("Charge_UFIDA_ChargePaidRecognized_HX", parameter);
            return rc;
            #endregion
        }

        /// <summary>
        /// 凭证明细中成本中心、科目是否有空行
        /// </summary>
        /// <param name="voucherID"></param>
        /// <returns></returns>
        public int CheckVoucherDetailCostCode(long voucherID)
        {
            // Returns 1 when at least one detail row of the voucher has an empty CostCode or
            // SubjectCode, and 0 otherwise, including when the voucher has no detail rows.
            int result = 0;
            BelleRia.Base.ParameterList parameter = new BelleRia.Base.ParameterList();
            parameter.addParameter("@VoucherID", SqlDbType.BigInt, 0, voucherID);
            DataTable dt = new DataTable();
            // isnull(x,'')='' treats NULL and empty string alike; the nolock hint reads without
            // taking shared locks, so rows that are not yet committed can be seen.
            BelleRia.Base.ReturnCode rc = BelleRia.DataSource.Query("SELECT 1 FROM Wygl_Charge_VoucherDetail_HX with (nolock) WHERE VoucherID=@VoucherID and (isnull(CostCode,'')='' or isnull(SubjectCode,'')='') ", parameter,dt);
            if (dt.Rows.Count > 0)
            {
                result = 1;
            }
            return result;
        }

        /// <summary>
        /// 按预算方式删除凭证
        /// </summary>
        /// <param name="voucherID"></param>
        /// <returns></returns>
        public BelleRia.Base.ReturnCode DelVoucher_JK(long voucherID)
        {
            // Deletes a budget voucher: its detail rows first, then its header, both sent in one
            // Execute call that shares the single @VoucherID parameter.
            BelleRia.Base.ParameterList parameter = new BelleRia.Base.ParameterList();
            parameter.addParameter("@VoucherID", SqlDbType.BigInt, 0, voucherID);
            StringBuilder SQLString = new StringBuilder();
            SQLString.AppendLine("DELETE FROM Wygl_Charge_VoucherBudgetDetail WHERE VoucherID = @VoucherID");
            SQLString.AppendLine("DELETE FROM Wygl_Charge_VoucherBudget WHERE ID = @VoucherID");
            return BelleRia.DataSource.Execute(SQLString.ToString(), parameter);
        }

        /// <summary>
        /// 凭证的删除、审核、取消审核、导出标记
        /// </summary>
        /// <param name="voucherID">凭证ID</param>
        /// <param name="type">0:删除操作，1:审核操作，2:取消审核，其他:导出标记</param>
        /// <returns></returns>
        public BelleRia.Base.ReturnCode CheckVoucher_HX(long voucherID, int type)
        {
            // Chooses one SQL batch by type and runs it with one Execute call; only the approval
            // branch can return early, before any SQL is sent.
            BelleRia.Base.ParameterList parameter = new BelleRia.Base.ParameterList();
            parameter.addParameter("@VoucherID", SqlDbType.BigInt, 0, voucherID);
            StringBuilder SQLString = new StringBuilder();
            if (type == 0)
            {
                // Besides removing the header and detail rows, the delete branch sets
                // VoucherBatchID back to 0 on payment, prepayment and deposit rows that pointed at
                // this voucher, so those rows are no longer linked to it.
                SQLString.AppendLine("DELETE FROM Wygl_Charge_VoucherBatch_HX WHERE ID = @VoucherID");
                SQLString.AppendLine("DELETE FROM Wygl_Charge_VoucherDetail_HX WHERE VoucherID = @VoucherID");
                SQLString.AppendLine("UPDATE dbo.Wygl_Charge_ChargePayment SET VoucherBatchID=0 WHERE VoucherBatchID=@VoucherID");
                SQLString.AppendLine("UPDATE dbo.Wygl_Charge_PrePaymentDetail SET VoucherBatchID=0 WHERE VoucherBatchID=@VoucherID");
                SQLString.AppendLine("UPDATE dbo.Wygl_Charge_ChargeDepositDetail SET VoucherBatchID=0 WHERE VoucherBatchID=@VoucherID");
            }
            else if (type == 1)
            {
                // Approval is refused only when both conditions hold: the voucher has a detail row
                // with an empty code, and the current company ID is 129. Other companies approve
                // such vouchers without this check.
                if (CheckVoucherDetailCostCode(voucherID) == 1 && BelleRia.Ado.SystemCompany.Company.CompanyID == 129)
                {
                    // The refusal is returned as a ReturnCode with Code -100 and a message;
                    // nothing is written to the database in that case.
                    BelleRia.Base.ReturnCode rc1 = new BelleRia.Base.ReturnCode();
                    rc1.Code = -100;
                    rc1.Summary = "凭证明细中成本中心、预算科目有空行或选择了（停用）标记的收费项目！";
                    return rc1;
                }
                // The approver's RecordCode is looked up from System_Users inside the same batch,
                // so the stored checker code matches the user table at approval time.
                parameter.addParameter("@UserID", SqlDbType.BigInt, 0, BelleRia.Ado.SystemUsers.UserID);
                parameter.addParameter("@UserName", SqlDbType.VarChar, 100, BelleRia.Ado.SystemUsers.UserName);
                SQLString.AppendLine("DECLARE @RecordCode VARCHAR(200)");
                SQLString.AppendLine("SELECT @RecordCode=RecordCode FROM System_Users WITH(NOLOCK) WHERE UserID=@UserID");
                SQLString.AppendLine("UPDATE Wygl_Charge_VoucherBatch_HX SET IsCheck=1,CheckUserID=@UserID,CheckUserCode=@RecordCode,CheckUserName=@UserName,CheckDate=GETDATE() WHERE ID = @VoucherID");
            }
            else if (type == 2)
            {
                // Unapproval clears the checker fields and also the export-user fields, while
                // IsExport and IsEasVoucher keep their current values.
                SQLString.AppendLine("UPDATE Wygl_Charge_VoucherBatch_HX SET IsCheck=0,CheckUserID=null,CheckUserCode=null,CheckUserName=null,CheckDate=null,VoucherUserID=null,VoucherUserCode=null,VoucherUserName=null,VoucherDate=null WHERE ID = @VoucherID");
            }
            else
            {
                // Any type other than 0, 1 or 2 lands here: the voucher gets IsExport=1 and
                // IsEasVoucher=1, and the current user is stamped as voucher user with the current
                // server time.
                parameter.addParameter("@UserID", SqlDbType.BigInt, 0, BelleRia.Ado.SystemUsers.UserID);
                parameter.addParameter("@UserName", SqlDbType.VarChar, 100, BelleRia.Ado.SystemUsers.UserName);
                SQLString.AppendLine("DECLARE @RecordCode VARCHAR(200)");
                SQLString.AppendLine("SELECT @RecordCode=RecordCode FROM System_Users WITH(NOLOCK) WHERE UserID=@UserID");
                SQLString.AppendLine("UPDATE Wygl_Charge_VoucherBatch_HX SET IsExport=1,IsEasVoucher=1,VoucherUserID=@UserID,VoucherUserCode=@RecordCode,VoucherUserName=@UserName,VoucherDate=GETDATE() WHERE ID = @VoucherID");
            }
            return BelleRia.DataSource.Execute(SQLString.ToString(), parameter);
        }

        /// <summary>
        /// 已确认凭证的删除、审核、取消审核、导出标记
        /// </summary>
        /// <param name="voucherID">凭证ID</param>
        /// <param name="type">0:删除操作，1:审核操作，2:取消审核，其他:导出标记</param>
        /// <returns></returns>
        public BelleRia.Base.ReturnCode CheckVoucherRecognized_HX(long voucherID, int type)
        {
            // Works like CheckVoucher_HX, but on the recognized voucher tables, and approval here
            // has no empty-code check.
            BelleRia.Base.ParameterList parameter = new BelleRia.Base.ParameterList();
            parameter.addParameter("@VoucherID", SqlDbType.BigInt, 0, voucherID);
            StringBuilder SQLString = new StringBuilder();
            if (type == 0)
            {
                SQLString.AppendLine("DELETE FROM Wygl_Charge_VoucherRecognized_HX WHERE ID = @VoucherID");
                SQLString.AppendLine("DELETE FROM Wygl_Charge_VoucherRecognizedDetail_HX WHERE VoucherID = @VoucherID");
                // Deleting a recognized voucher sets RecognizedID back to 0 on batch voucher
                // detail lines that referenced it, which releases those lines.
                SQLString.AppendLine("UPDATE dbo.Wygl_Charge_VoucherDetail_HX SET RecognizedID=0 WHERE RecognizedID=@VoucherID");
            }
            else if (type == 1)
            {
                // Same approver stamping as the batch voucher: ID and name from the session,
                // RecordCode read from System_Users.
                parameter.addParameter("@UserID", SqlDbType.BigInt, 0, BelleRia.Ado.SystemUsers.UserID);
                parameter.addParameter("@UserName", SqlDbType.VarChar, 100, BelleRia.Ado.SystemUsers.UserName);
                SQLString.AppendLine("DECLARE @RecordCode VARCHAR(200)");
                SQLString.AppendLine("SELECT @RecordCode=RecordCode FROM System_Users WITH(NOLOCK) WHERE UserID=@UserID");
                SQLString.AppendLine("UPDATE Wygl_Charge_VoucherRecognized_HX SET IsCheck=1,CheckUserID=@UserID,CheckUserCode=@RecordCode,CheckUserName=@UserName,CheckDate=GETDATE() WHERE ID = @VoucherID");
            }
            else if (type == 2)
            {
                // Unapproval clears both checker and export-user fields and leaves the export
                // flags as they are.
                SQLString.AppendLine("UPDATE Wygl_Charge_VoucherRecognized_HX SET IsCheck=0,CheckUserID=null,CheckUserCode=null,CheckUserName=null,CheckDate=null,VoucherUserID=null,VoucherUserCode=null,VoucherUserName=null,VoucherDate=null WHERE ID = @VoucherID");
            }
            else
            {
                // Fallback branch for every other type value: marks the recognized voucher
                // exported and records the exporting user.
                parameter.addParameter("@UserID", SqlDbType.BigInt, 0, BelleRia.Ado.SystemUsers.UserID);
                parameter.addParameter("@UserName", SqlDbType.VarChar, 100, BelleRia.Ado.SystemUsers.UserName);
                SQLString.AppendLine("DECLARE @RecordCode VARCHAR(200)");
                SQLString.AppendLine("SELECT @RecordCode=RecordCode FROM System_Users WITH(NOLOCK) WHERE UserID=@UserID");
                SQLString.AppendLine("UPDATE Wygl_Charge_VoucherRecognized_HX SET IsExport=1,IsEasVoucher=1,VoucherUserID=@UserID,VoucherUserCode=@RecordCode,VoucherUserName=@UserName,VoucherDate=GETDATE() WHERE ID = @VoucherID");
            }
            return BelleRia.DataSource.Execute(SQLString.ToString(), parameter);
        }

        /// <summary>
        /// 账套
        /// </summary>
        /// <param name="houseID">房屋ID</param>
        /// <param name="departmentID">部门ID</param>
        /// <returns></returns>
        public static string GetCompanyCode(long houseID, long departmentID)
        {
            // Returns an empty string when the procedure yields no rows; the procedure's
            // ReturnCode is not checked.
            string value = string.Empty;
            BelleRia.Base.ParameterList parameter = new BelleRia.Base.ParameterList();
            parameter.addParameter("@HouseID", SqlDbType.BigInt, 0, houseID);
            parameter.addParameter("@DepartmentID", SqlDbType.BigInt, 0, departmentID);
            DataTable dt = new DataTable();
            BelleRia.Base.ReturnCode rc = BelleRia.DataSource.RunProc("Wygl_Charge_GetCompanyCode", parameter, dt);
           
            if (dt.Rows.Count > 0)
            {
                // Column 0 of the first row holds the code; GetCompanyName reads column 1 of the
                // same result.
                value = BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[0][0]);
            }
            return value;
        }

        /// <summary>
        /// 账套名称
        /// </summary>
        /// <param name="houseID">房屋ID</param>
        /// <param name="departmentID">部门ID</param>
        /// <returns></returns>
        public static string GetCompanyName(long houseID, long departmentID)
        {
            // Calls the same procedure with the same parameters as GetCompanyCode(houseID,
            // departmentID), so getting both the code and the name takes two round trips.
            string value = string.Empty;
            BelleRia.Base.ParameterList parameter = new BelleRia.Base.ParameterList();
            parameter.addParameter("@HouseID", SqlDbType.BigInt, 0, houseID);
            parameter.addParameter("@DepartmentID", SqlDbType.BigInt, 0, departmentID);
            DataTable dt = new DataTable();
            BelleRia.Base.ReturnCode rc = BelleRia.DataSource.RunProc("Wygl_Charge_GetCompanyCode", parameter, dt);
            
            if (dt.Rows.Count > 0)
            {
                // The name is read by column position 1, so it depends on the column order of the
                // procedure's result.
                value = BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[0][1]);
            }
            return value;
        }

        /// <summary>
        /// 账套
        /// </summary>
        /// <param name="departmentID">部门ID</param>
        /// <returns></returns>
        public static string GetCompanyCode(long departmentID)
        {
            // This overload passes the department under the parameter name @ID, unlike the
            // two-argument version, which sends @HouseID and @DepartmentID.
            string value = string.Empty;
            BelleRia.Base.ParameterList parameter = new BelleRia.Base.ParameterList();
            parameter.addParameter("@ID", SqlDbType.BigInt, 0, departmentID);
            DataTable dt = new DataTable();
            BelleRia.Base.ReturnCode rc = BelleRia.DataSource.RunProc("Wygl_Charge_GetCompanyCode", parameter, dt);

            if (dt.Rows.Count > 0)
            {
                // As with the other overload, the first column of the first row is returned, or an
                // empty string when there are no rows.
                value = BelleRia.Base.PublicFuction.CNullToStr(dt.Rows[0][0]);
            }
            return value;
        }
    }
}
