-- Finance push (WyglClass/src/Charge: PushBill*, PushBillELROTIX, ExportUFIDAForWygl*).
-- A finance bill is one Wygl_Charge_CW_Interface_Main row (VoucherType 1 receivable, 2 collection, 3 payment, 4 discount;
-- the settlement system's bills 1..9) with its lines in Wygl_Charge_CW_Interface_Detail (same VoucherBatchGuid).
-- Its sources: the paid rows that charging writes (Wygl_Charge_ChargePayment, Wygl_Charge_PrePaymentDetail,
-- Wygl_Charge_ChargeDepositDetail: VoucherBatchGuid = the bill's), the charges due (Wygl_Charge_CustomerChargeDetail) and
-- their discounts (Wygl_Charge_DiscountDetail: VoucherBatchID = the bill line's ID). A source row is billed once.

-- Builds one bill of @VoucherType for a project from its rows not yet billed (on day @Opdate, of settlement type
-- @SquareTypeID when given) and returns it as Charge_API_GetBillService does; nothing billed: no result set.
-- 2 collection: money received (payments, prepayments, deposits > 0); 3 payment: money paid back (< 0, prepayments not
-- spent on a charge); 1 receivable: the charges due; 4 discount: the discounts given on them (negative lines).
CREATE PROCEDURE Charge_API_PushBill_Build
  @VoucherType int, @UserID bigint, @VoucherBatchGuid varchar(50), @PrecinctID bigint, @VoucherNo varchar(50),
  @SquareTypeID bigint = NULL, @Opdate varchar(10) = NULL
AS
BEGIN
  CREATE TABLE #src (Src varchar(10), SrcID bigint, HouseID bigint, ChargeItemID bigint, SquareTypeID varchar(50), CustomerID bigint,
    PayBankNo varchar(100), Amount decimal(18,2), TaxRate decimal(18,2), TaxAmount decimal(18,2), NotTaxAmount decimal(18,2), Remark nvarchar(500))
  DECLARE @Sign int
  SET @Sign = CASE WHEN @VoucherType = 3 THEN -1 ELSE 1 END
  IF @VoucherType IN (2, 3)
  BEGIN
    INSERT INTO #src
    SELECT 'pay', ID, HouseID, ChargeItemID, SquareTypeID, CustomerID, PayBankNo, ChargePaid * @Sign, TaxRate, TaxAmount * @Sign, NotTaxAmount * @Sign, N'收费'
    FROM Wygl_Charge_ChargePayment
    WHERE PrecinctID = @PrecinctID AND VoucherBatchGuid IS NULL AND ISNULL(IsCanceled, 0) = 0 AND ChargePaid * @Sign > 0
      AND (@SquareTypeID IS NULL OR SquareTypeID = CAST(@SquareTypeID AS varchar(50)))
      AND (@Opdate IS NULL OR CONVERT(varchar(10), RealDoDate, 120) = @Opdate)
    INSERT INTO #src
    SELECT 'pre', ID, HouseID, ISNULL(ChargeItemID, 0), SquareTypeID, CustomerID, PayBankNo, OccurBalance * @Sign, TaxRate, TaxAmount * @Sign, NotTaxAmount * @Sign, N'预收款'
    FROM Wygl_Charge_PrePaymentDetail
    WHERE PrecinctID = @PrecinctID AND VoucherBatchGuid IS NULL AND ISNULL(IsCanceled, 0) = 0 AND ChargePaymentID IS NULL AND OccurBalance * @Sign > 0
      AND (@SquareTypeID IS NULL OR SquareTypeID = CAST(@SquareTypeID AS varchar(50)))
      AND (@Opdate IS NULL OR CONVERT(varchar(10), OperatorDate, 120) = @Opdate)
    INSERT INTO #src
    SELECT 'dep', d.ID, d.HouseID, 0, d.SquareTypeID, d.CustomerID, d.PayBankNo, d.OccurBalance * @Sign, 0, 0, d.OccurBalance * @Sign, N'押金'
    FROM Wygl_Charge_ChargeDepositDetail d
    WHERE d.PrecinctID = @PrecinctID AND d.VoucherBatchGuid IS NULL AND ISNULL(d.IsCanceled, 0) = 0 AND d.OccurBalance * @Sign > 0
      AND (@SquareTypeID IS NULL OR d.SquareTypeID = CAST(@SquareTypeID AS varchar(50)))
      AND (@Opdate IS NULL OR CONVERT(varchar(10), d.OperatorDate, 120) = @Opdate)
  END
  IF @VoucherType = 1
    INSERT INTO #src
    SELECT 'chg', ID, HouseID, ChargeItemID, NULL, CustomerID, NULL, ChargeSum, TaxRate, TaxAmount, NotTaxAmount, N'应收'
    FROM Wygl_Charge_CustomerChargeDetail
    WHERE PrecinctID = @PrecinctID AND VoucherBatchID IS NULL AND ISNULL(IsPush, 0) = 0 AND ChargeSum <> 0
      AND (@Opdate IS NULL OR CONVERT(varchar(10), ShouldChargeDate, 120) = @Opdate)
  IF @VoucherType = 4
    INSERT INTO #src
    SELECT 'dis', dd.ID, c.HouseID, c.ChargeItemID, NULL, c.CustomerID, NULL, -dd.Discount, c.TaxRate,
      -dd.Discount - ROUND(-dd.Discount / (1 + c.TaxRate), 2), ROUND(-dd.Discount / (1 + c.TaxRate), 2), N'减免'
    FROM Wygl_Charge_DiscountDetail dd INNER JOIN Wygl_Charge_CustomerChargeDetail c ON c.ID = dd.ChargeDetailID
    WHERE c.PrecinctID = @PrecinctID AND dd.VoucherBatchID IS NULL AND dd.Discount <> 0
      AND (@Opdate IS NULL OR CONVERT(varchar(10), c.ShouldChargeDate, 120) = @Opdate)
  IF NOT EXISTS (SELECT 1 FROM #src)
    RETURN 0

  INSERT INTO Wygl_Charge_CW_Interface_Main (VoucherBatchGuid, VoucherNo, VoucherDate, VoucherType, VoucherAmount, VoucherBatchAmount, BillCount,
    PrecinctID, Dep_Code, Dept_Name, SquareTypeName, VoucherUserID, VoucherUserName, IsPush, NcState)
  SELECT @VoucherBatchGuid, @VoucherNo, ISNULL(CONVERT(datetime, @Opdate), CONVERT(varchar(10), GETDATE(), 120)), @VoucherType,
    (SELECT SUM(Amount) FROM #src), (SELECT SUM(Amount) FROM #src), (SELECT COUNT(*) FROM #src),
    h.ID, h.DepartmentID, dp.DepartmentName,
    (SELECT ParamValueName FROM System_ParamValue WHERE ParamTypeID = '30350002' AND ParamValue = CAST(@SquareTypeID AS varchar(50))),
    @UserID, (SELECT UserName FROM System_Users WHERE UserID = @UserID), 0, 0
  FROM CRM_HouseInfo h LEFT JOIN System_Department dp ON dp.DepartmentID = h.DepartmentID
  WHERE h.ID = @PrecinctID
  DECLARE @ID bigint
  SET @ID = SCOPE_IDENTITY()

  INSERT INTO Wygl_Charge_CW_Interface_Detail (VoucherBatchGuid, VoucherType, PrecinctID, ChargeItemID, ChargeItemCode, ChargeItemName, SquareTypeCode,
    BankAccount, CustomerType, CustomerCode, CustomerName, TaxRate, TotalAmount, TaxAmount, NotTaxAmount, Remark, BillNum)
  SELECT @VoucherBatchGuid, @VoucherType, @PrecinctID, s.ChargeItemID, CAST(s.ChargeItemID AS varchar(50)), ISNULL(i.ChargeItemName, s.Remark),
    s.SquareTypeID, s.PayBankNo, ISNULL(c.CustomerKind, '1'), CAST(s.CustomerID AS varchar(50)), c.CustomerName, s.TaxRate,
    SUM(s.Amount), SUM(s.TaxAmount), SUM(s.NotTaxAmount), s.Remark, COUNT(*)
  FROM #src s LEFT JOIN Wygl_Charge_ChargeItem i ON i.ID = s.ChargeItemID
    LEFT JOIN Wygl_Tenement_CustomerInfo c ON c.ID = s.CustomerID
  GROUP BY s.ChargeItemID, i.ChargeItemName, s.SquareTypeID, s.PayBankNo, c.CustomerKind, s.CustomerID, c.CustomerName, s.TaxRate, s.Remark

  UPDATE Wygl_Charge_ChargePayment SET VoucherBatchGuid = @VoucherBatchGuid WHERE ID IN (SELECT SrcID FROM #src WHERE Src = 'pay')
  UPDATE Wygl_Charge_PrePaymentDetail SET VoucherBatchGuid = @VoucherBatchGuid WHERE ID IN (SELECT SrcID FROM #src WHERE Src = 'pre')
  UPDATE Wygl_Charge_ChargeDepositDetail SET VoucherBatchGuid = @VoucherBatchGuid WHERE ID IN (SELECT SrcID FROM #src WHERE Src = 'dep')
  UPDATE Wygl_Charge_CustomerChargeDetail SET VoucherBatchID = (SELECT MIN(d.ID) FROM Wygl_Charge_CW_Interface_Detail d
      WHERE d.VoucherBatchGuid = @VoucherBatchGuid AND d.ChargeItemID = Wygl_Charge_CustomerChargeDetail.ChargeItemID
        AND d.CustomerCode = CAST(Wygl_Charge_CustomerChargeDetail.CustomerID AS varchar(50)) AND d.TaxRate = Wygl_Charge_CustomerChargeDetail.TaxRate)
  WHERE ID IN (SELECT SrcID FROM #src WHERE Src = 'chg')
  UPDATE Wygl_Charge_DiscountDetail SET VoucherBatchID = (SELECT MIN(d.ID) FROM Wygl_Charge_CW_Interface_Detail d, Wygl_Charge_CustomerChargeDetail c
      WHERE c.ID = Wygl_Charge_DiscountDetail.ChargeDetailID AND d.VoucherBatchGuid = @VoucherBatchGuid AND d.ChargeItemID = c.ChargeItemID
        AND d.CustomerCode = CAST(c.CustomerID AS varchar(50)) AND d.TaxRate = c.TaxRate)
  WHERE ID IN (SELECT SrcID FROM #src WHERE Src = 'dis')

  EXEC Charge_API_GetBillService @ID = @ID
  RETURN 0
END
GO

-- The result of a push: the bill (by @ID, else by @VoucherBatchGuid) keeps NC's bill number (or the reason it was
-- refused) in ReceiveID and IsPush 1/0.
CREATE PROCEDURE Charge_API_PushBill_Result
  @ID bigint = NULL, @VoucherBatchGuid varchar(50) = NULL, @NcBillNo varchar(4000), @IsPush int
AS
BEGIN
  UPDATE Wygl_Charge_CW_Interface_Main SET ReceiveID = @NcBillNo, IsPush = @IsPush
  WHERE (@ID IS NOT NULL AND ID = @ID) OR (@ID IS NULL AND VoucherBatchGuid = @VoucherBatchGuid)
  RETURN 0
END
GO

-- Collection bill (收款单) of a project: built (header, lines) when called without @IsPush, else the push's result
-- written back. @VoucherBatchGuid2 (the data-preparing callers' second batch) is not used.
CREATE PROCEDURE Charge_API_PushCollectionBillService
  @UserID bigint = 1, @VoucherBatchGuid varchar(50) = NULL, @VoucherBatchGuid2 varchar(50) = NULL, @PrecinctID bigint = NULL,
  @SquareTypeID bigint = NULL, @VoucherNo varchar(50) = NULL, @Opdate varchar(10) = NULL, @ID bigint = NULL,
  @NcBillNo varchar(4000) = NULL, @IsPush int = NULL
AS
BEGIN
  IF @IsPush IS NOT NULL
  BEGIN
    EXEC Charge_API_PushBill_Result @ID = @ID, @VoucherBatchGuid = @VoucherBatchGuid, @NcBillNo = @NcBillNo, @IsPush = @IsPush
    RETURN 0
  END
  EXEC Charge_API_PushBill_Build 2, @UserID, @VoucherBatchGuid, @PrecinctID, @VoucherNo, @SquareTypeID, @Opdate
  RETURN 0
END
GO

-- Payment bill (付款结算单): money paid back to customers; as Charge_API_PushCollectionBillService.
CREATE PROCEDURE Charge_API_PushPaymentBillService
  @UserID bigint = 1, @VoucherBatchGuid varchar(50) = NULL, @VoucherBatchGuid2 varchar(50) = NULL, @PrecinctID bigint = NULL,
  @SquareTypeID bigint = NULL, @VoucherNo varchar(50) = NULL, @Opdate varchar(10) = NULL, @ID bigint = NULL,
  @NcBillNo varchar(4000) = NULL, @IsPush int = NULL
AS
BEGIN
  IF @IsPush IS NOT NULL
  BEGIN
    EXEC Charge_API_PushBill_Result @ID = @ID, @VoucherBatchGuid = @VoucherBatchGuid, @NcBillNo = @NcBillNo, @IsPush = @IsPush
    RETURN 0
  END
  EXEC Charge_API_PushBill_Build 3, @UserID, @VoucherBatchGuid, @PrecinctID, @VoucherNo, @SquareTypeID, @Opdate
  RETURN 0
END
GO

-- Receivable bill (应收单): the project's charges due; as Charge_API_PushCollectionBillService.
CREATE PROCEDURE Charge_API_PushReceivableBillService
  @UserID bigint = 1, @VoucherBatchGuid varchar(50) = NULL, @VoucherBatchGuid2 varchar(50) = NULL, @PrecinctID bigint = NULL,
  @VoucherNo varchar(50) = NULL, @Opdate varchar(10) = NULL, @IsMQ bigint = NULL, @ID bigint = NULL,
  @NcBillNo varchar(4000) = NULL, @IsPush int = NULL
AS
BEGIN
  IF @IsPush IS NOT NULL
  BEGIN
    EXEC Charge_API_PushBill_Result @ID = @ID, @VoucherBatchGuid = @VoucherBatchGuid, @NcBillNo = @NcBillNo, @IsPush = @IsPush
    RETURN 0
  END
  EXEC Charge_API_PushBill_Build 1, @UserID, @VoucherBatchGuid, @PrecinctID, @VoucherNo, NULL, @Opdate
  RETURN 0
END
GO

-- The same bill prepared for the message-queue sender (IsPushBill = 2).
CREATE PROCEDURE Charge_API_PushReceivableBillService_MQ
  @UserID bigint = 1, @VoucherBatchGuid varchar(50) = NULL, @VoucherBatchGuid2 varchar(50) = NULL, @PrecinctID bigint = NULL,
  @VoucherNo varchar(50) = NULL, @Opdate varchar(10) = NULL, @IsMQ bigint = NULL
AS
  EXEC Charge_API_PushBill_Build 1, @UserID, @VoucherBatchGuid, @PrecinctID, @VoucherNo, NULL, @Opdate
GO

-- Discount bill (负数应收单): the discounts on the project's charges; as Charge_API_PushCollectionBillService.
CREATE PROCEDURE Charge_API_PushDisCountBillService
  @UserID bigint = 1, @VoucherBatchGuid varchar(50) = NULL, @VoucherBatchGuid2 varchar(50) = NULL, @PrecinctID bigint = NULL,
  @VoucherNo varchar(50) = NULL, @Opdate varchar(10) = NULL, @IsMQ bigint = NULL, @ID bigint = NULL,
  @NcBillNo varchar(4000) = NULL, @IsPush int = NULL
AS
BEGIN
  IF @IsPush IS NOT NULL
  BEGIN
    EXEC Charge_API_PushBill_Result @ID = @ID, @VoucherBatchGuid = @VoucherBatchGuid, @NcBillNo = @NcBillNo, @IsPush = @IsPush
    RETURN 0
  END
  EXEC Charge_API_PushBill_Build 4, @UserID, @VoucherBatchGuid, @PrecinctID, @VoucherNo, NULL, @Opdate
  RETURN 0
END
GO

CREATE PROCEDURE Charge_API_PushDisCountBillService_MQ
  @UserID bigint = 1, @VoucherBatchGuid varchar(50) = NULL, @VoucherBatchGuid2 varchar(50) = NULL, @PrecinctID bigint = NULL,
  @VoucherNo varchar(50) = NULL, @Opdate varchar(10) = NULL, @IsMQ bigint = NULL
AS
  EXEC Charge_API_PushBill_Build 4, @UserID, @VoucherBatchGuid, @PrecinctID, @VoucherNo, NULL, @Opdate
GO

-- A bill as the pushes read it: its header (table 0) and its lines (table 1).
CREATE PROCEDURE Charge_API_GetBillService
  @ID bigint, @VoucherType int = NULL
AS
BEGIN
  SELECT m.ID, m.VoucherBatchGuid, m.VoucherNo, m.VoucherDate, m.VoucherType, m.VoucherAmount, m.BillCount, m.Org_Code, m.Dep_Code,
    m.Dept_Name, m.SquareTypeName, m.ReceiveID, m.IsPush, h.HouseName, h.IsShare
  FROM Wygl_Charge_CW_Interface_Main m LEFT JOIN CRM_HouseInfo h ON h.ID = m.PrecinctID
  WHERE m.ID = @ID
  SELECT d.ID, d.VoucherBatchGuid, d.ChargeItemID, d.ChargeItemCode, d.ChargeItemName, d.SquareTypeCode, sq.ParamValueName AS SquareTypeName,
    d.BankAccount, d.CustomerType, d.CustomerCode, d.CustomerName, d.TotalAmount, d.TaxAmount, d.NotTaxAmount, d.TaxRate, d.Remark,
    d.PayBillNo, h.HouseName, dp.DepartmentName, h.IsShare
  FROM Wygl_Charge_CW_Interface_Detail d INNER JOIN Wygl_Charge_CW_Interface_Main m ON m.VoucherBatchGuid = d.VoucherBatchGuid
    LEFT JOIN CRM_HouseInfo h ON h.ID = m.PrecinctID LEFT JOIN System_Department dp ON dp.DepartmentID = h.DepartmentID
    LEFT JOIN System_ParamValue sq ON sq.ParamTypeID = '30350002' AND sq.ParamValue = d.SquareTypeCode
  WHERE m.ID = @ID
  ORDER BY d.ID
END
GO

-- The bill log: with @VoucherBatchGuid a line is added (a bill sent back, its reason); otherwise one page of the project's
-- lines of @Type between the dates (table 0) and their count (table 1).
CREATE PROCEDURE Charge_API_GetBillServiceLog
  @VoucherBatchGuid varchar(50) = NULL, @Reason varchar(5000) = NULL, @UserID bigint = NULL, @Type int = NULL,
  @PrecinctID bigint = NULL, @BeginDate varchar(10) = NULL, @EndDate varchar(10) = NULL, @PageSize int = 20, @CurPage int = 1
AS
BEGIN
  IF @VoucherBatchGuid IS NOT NULL
  BEGIN
    INSERT INTO Wygl_Charge_CW_Interface_Log (VoucherBatchGuid, Type, Reason, UserID, CreateTime)
    VALUES (@VoucherBatchGuid, @Type, @Reason, @UserID, GETDATE())
    RETURN 0
  END
  SELECT l.ID, l.VoucherBatchGuid, l.Type, l.Reason, l.UserID, u.UserName, l.CreateTime, m.VoucherNo, m.VoucherAmount, m.ReceiveID
  FROM Wygl_Charge_CW_Interface_Log l INNER JOIN Wygl_Charge_CW_Interface_Main m ON m.VoucherBatchGuid = l.VoucherBatchGuid
    LEFT JOIN System_Users u ON u.UserID = l.UserID
  WHERE m.PrecinctID = @PrecinctID AND l.Type = @Type
    AND CONVERT(varchar(10), l.CreateTime, 120) BETWEEN @BeginDate AND @EndDate
  ORDER BY l.ID DESC
  OFFSET (@CurPage - 1) * @PageSize ROWS FETCH NEXT @PageSize ROWS ONLY
  SELECT COUNT(*) AS Total
  FROM Wygl_Charge_CW_Interface_Log l INNER JOIN Wygl_Charge_CW_Interface_Main m ON m.VoucherBatchGuid = l.VoucherBatchGuid
  WHERE m.PrecinctID = @PrecinctID AND l.Type = @Type
    AND CONVERT(varchar(10), l.CreateTime, 120) BETWEEN @BeginDate AND @EndDate
END
GO

-- Settlement system (PushBillELROTIX): a bill of @BillType (1..9, default 1) for a project from its payments not yet billed;
-- after a push (@AfterPush = 1) the bill @InterfaceID keeps the system's number in ReceiveID and @State in IsPush.
CREATE PROCEDURE Charge_API_PushSaleBillServiceELROTIX
  @QueryUserID bigint = NULL, @HouseInfo bigint = NULL, @BillType varchar(10) = '1',
  @AfterPush bigint = 0, @InterfaceID bigint = NULL, @ReceiveID varchar(1000) = NULL, @State bigint = NULL, @IDS varchar(8000) = NULL,
  @VoucherType int = NULL
AS
BEGIN
  IF @AfterPush = 1
  BEGIN
    UPDATE Wygl_Charge_CW_Interface_Main SET ReceiveID = @ReceiveID, IsPush = @State WHERE ID = @InterfaceID
    RETURN 0
  END
  DECLARE @Guid varchar(50)
  SET @Guid = REPLACE(CAST(NEWID() AS varchar(50)), '-', '')
  UPDATE Wygl_Charge_ChargePayment SET VoucherBatchGuid = @Guid
  WHERE PrecinctID = @HouseInfo AND VoucherBatchGuid IS NULL AND ISNULL(IsCanceled, 0) = 0
  IF @@ROWCOUNT = 0
    RETURN -1
  INSERT INTO Wygl_Charge_CW_Interface_Main (VoucherBatchGuid, VoucherDate, VoucherType, VoucherAmount, VoucherBatchAmount, BillCount, PrecinctID,
    VoucherUserID, VoucherUserName, IsPush)
  SELECT @Guid, CONVERT(varchar(10), GETDATE(), 120), CAST(ISNULL(@BillType, '1') AS int), SUM(ChargePaid), SUM(ChargePaid), COUNT(*), @HouseInfo,
    @QueryUserID, (SELECT UserName FROM System_Users WHERE UserID = @QueryUserID), 0
  FROM Wygl_Charge_ChargePayment WHERE VoucherBatchGuid = @Guid
  RETURN 0
END
GO

-- A settlement-system bill as PushBillELROTIX sends it: one row a payment.
CREATE PROCEDURE Charge_API_GetBillServiceListELROTIX
  @ID bigint
AS
  SELECT m.VoucherType, m.ID AS IDPost, m.VoucherUserID, m.VoucherUserName, m.VoucherBatchAmount, c.RealDoDate AS PaidDate,
    sq.ParamValueName AS SquareTypeName, i.ChargeItemName, c.PayBankNo, CAST(c.ID AS bigint) AS ChargePayID, NULL AS MeterTypeID
  FROM Wygl_Charge_CW_Interface_Main m INNER JOIN Wygl_Charge_ChargePayment c ON c.VoucherBatchGuid = m.VoucherBatchGuid
    LEFT JOIN Wygl_Charge_ChargeItem i ON i.ID = c.ChargeItemID
    LEFT JOIN System_ParamValue sq ON sq.ParamTypeID = '30350002' AND sq.ParamValue = c.SquareTypeID
  WHERE m.ID = @ID
  ORDER BY c.ID
GO

-- One page of a project's bills of @VoucherType made between the dates (table 0) and their count (table 1).
CREATE PROCEDURE Charge_API_GetBillServiceList
  @HouseID bigint, @BeginDate varchar(10), @EndDate varchar(10), @PageSize int = 20, @CurPage int = 1, @VoucherType int = NULL
AS
BEGIN
  SELECT m.ID, m.VoucherBatchGuid, m.VoucherNo, m.VoucherDate, m.VoucherType, m.VoucherAmount, m.BillCount, m.ReceiveID, m.IsPush,
    m.VoucherUserName, h.HouseName
  FROM Wygl_Charge_CW_Interface_Main m LEFT JOIN CRM_HouseInfo h ON h.ID = m.PrecinctID
  WHERE m.PrecinctID = @HouseID AND (@VoucherType IS NULL OR m.VoucherType = @VoucherType)
    AND CONVERT(varchar(10), m.VoucherDate, 120) BETWEEN @BeginDate AND @EndDate
  ORDER BY m.ID DESC
  OFFSET (@CurPage - 1) * @PageSize ROWS FETCH NEXT @PageSize ROWS ONLY
  SELECT COUNT(*) AS Total FROM Wygl_Charge_CW_Interface_Main m
  WHERE m.PrecinctID = @HouseID AND (@VoucherType IS NULL OR m.VoucherType = @VoucherType)
    AND CONVERT(varchar(10), m.VoucherDate, 120) BETWEEN @BeginDate AND @EndDate
END
GO

-- The NC company (organisation) code and name of a project @HouseID in department @DepartmentID, or of a department @ID,
-- found as ExportUFIDAForWygl.GetNcCode finds it: the UF interface setting 'company' of the department (PrecinctID 0) or of
-- its nearest parent department, else the project's own setting, else the default one (neither project nor department).
CREATE PROCEDURE Wygl_Charge_GetCompanyCode
  @HouseID bigint = NULL, @DepartmentID bigint = NULL, @ID bigint = NULL
AS
BEGIN
  DECLARE @Dep varchar(100), @Code nvarchar(200), @Name nvarchar(200)
  SET @Dep = CAST(ISNULL(@ID, @DepartmentID) AS varchar(100))
  SET @Dep = ISNULL((SELECT TOP 1 DepartmentID FROM System_Department WHERE ID = @Dep), @Dep)
  SET @Code = ''
  WHILE @Code = '' AND ISNULL(@Dep, '') <> ''
  BEGIN
    SELECT @Code = u.AttributeValue, @Name = d.DepartmentName
    FROM Wygl_Charge_UfinterfaceForPrecinct u LEFT JOIN System_Department d ON d.DepartmentID = u.DepartmentID
    WHERE u.AttributeKey = 'company' AND u.DepartmentID = @Dep AND u.PrecinctID = 0
    SET @Dep = (SELECT TOP 1 FatherDepartmentID FROM System_Department WHERE DepartmentID = @Dep)
  END
  IF @Code = ''
    SELECT @Code = u.AttributeValue, @Name = h.HouseName
    FROM Wygl_Charge_UfinterfaceForPrecinct u LEFT JOIN CRM_HouseInfo h ON h.ID = u.PrecinctID
    WHERE u.AttributeKey = 'company' AND u.PrecinctID = @HouseID
  IF @Code = ''
    SELECT @Code = AttributeValue FROM Wygl_Charge_UfinterfaceForPrecinct
    WHERE AttributeKey = 'company' AND PrecinctID = 0 AND ISNULL(DepartmentID, '') = ''
  SELECT @Code AS CompanyCode, @Name AS CompanyName
END
GO

-- Day-closing check before a finance bill is sent: the first payment of the bill @InterfaceMainID not yet closed for its
-- day, as a message; nothing when all are closed.
CREATE PROCEDURE Charge_DayClosing_CheckBill
  @SessionID varchar(1000) = NULL, @InterfaceMainID bigint
AS
  SELECT TOP 1 N'单据' + ISNULL(c.BillNo, CAST(c.ID AS varchar(20))) + N'(' + CONVERT(varchar(10), c.RealDoDate, 120) + N')未日结，不能推送'
  FROM Wygl_Charge_CW_Interface_Main m INNER JOIN Wygl_Charge_ChargePayment c ON c.VoucherBatchGuid = m.VoucherBatchGuid
  WHERE m.ID = @InterfaceMainID AND ISNULL(c.IsDayClosing, 0) = 0
  ORDER BY c.RealDoDate, c.ID
GO

-- UF/EAS vouchers (ExportUFIDAForWygl): a voucher is one Wygl_Charge_VoucherBatch_HX row with its entries in
-- Wygl_Charge_VoucherDetail_HX (VoucherID): a debit entry a settlement type and bank account (its subject: ParamText of the
-- settlement type, System_ParamValue 30350002) and a credit entry a charge item and income subject (the payment's SubjectCode).
-- Its payments keep its ID in VoucherBatchID (0 or NULL: in no voucher).

-- The project's payments a voucher takes: paid between the dates, of the settlement types, bank account and charge items
-- chosen (comma lists; '' = all), or the payments @ParamString lists; in no voucher yet.
CREATE PROCEDURE Charge_UFIDA_VoucherPayments
  @PrecinctID bigint, @PaidBeginDate varchar(10) = '', @PaidEndDate varchar(10) = '', @SquareType varchar(4000) = '',
  @PayBankNo varchar(4000) = '', @ChargeItemID varchar(4000) = '', @ParamString varchar(8000) = ''
AS
  SELECT ID FROM Wygl_Charge_ChargePayment
  WHERE PrecinctID = @PrecinctID AND ISNULL(VoucherBatchID, 0) = 0 AND ISNULL(IsCanceled, 0) = 0
    AND (ISNULL(@ParamString, '') = '' OR CHARINDEX(',' + CAST(ID AS varchar(20)) + ',', ',' + @ParamString + ',') > 0)
    AND (ISNULL(@PaidBeginDate, '') = '' OR CONVERT(varchar(10), RealDoDate, 120) >= @PaidBeginDate)
    AND (ISNULL(@PaidEndDate, '') = '' OR CONVERT(varchar(10), RealDoDate, 120) <= @PaidEndDate)
    AND (ISNULL(@SquareType, '') = '' OR CHARINDEX(',' + SquareTypeID + ',', ',' + @SquareType + ',') > 0)
    AND (ISNULL(@PayBankNo, '') = '' OR PayBankNo = @PayBankNo)
    AND (ISNULL(@ChargeItemID, '') = '' OR CHARINDEX(',' + CAST(ChargeItemID AS varchar(20)) + ',', ',' + @ChargeItemID + ',') > 0)
GO

-- Makes the voucher of the project's payments (Charge_UFIDA_VoucherPayments); -1 when there is none to take.
CREATE PROCEDURE Charge_UFIDA_ChargePaid_HX
  @PrecinctID bigint, @PaidBeginDate varchar(10) = '', @PaidEndDate varchar(10) = '', @ChargeType int = 0, @ItemClassID int = 0,
  @SquareType varchar(4000) = '', @PayBankNo varchar(4000) = '', @ChargeItemID varchar(4000) = '', @CalcStartDate varchar(10) = '',
  @CalcEndDate varchar(10) = '', @BeginClosingDay varchar(10) = '', @EndClosingDay varchar(10) = '', @ParamString varchar(8000) = '',
  @UserID bigint = 0
AS
BEGIN
  CREATE TABLE #p (ID bigint)
  INSERT INTO #p EXEC Charge_UFIDA_VoucherPayments @PrecinctID, @PaidBeginDate, @PaidEndDate, @SquareType, @PayBankNo, @ChargeItemID, @ParamString
  IF NOT EXISTS (SELECT 1 FROM #p)
    RETURN -1
  INSERT INTO Wygl_Charge_VoucherBatch_HX (UUID, PrecinctID, VoucherType, VoucherAmount, PaidBeginDate, PaidEndDate, CreateUserID, CreateDate, IsCheck, IsExport)
  SELECT CAST(NEWID() AS varchar(50)), @PrecinctID, @ChargeType, SUM(ChargePaid), MIN(RealDoDate), MAX(RealDoDate), @UserID, GETDATE(), 0, 0
  FROM Wygl_Charge_ChargePayment WHERE ID IN (SELECT ID FROM #p)
  DECLARE @ID bigint
  SET @ID = SCOPE_IDENTITY()
  UPDATE Wygl_Charge_VoucherBatch_HX SET VoucherNo = CAST(@ID AS varchar(20)) WHERE ID = @ID
  INSERT INTO Wygl_Charge_VoucherDetail_HX (VoucherID, DebitCode, SubjectCode, Balance, Remark, SquareTypeID, PayBankNo)
  SELECT @ID, sq.ParamText, sq.ParamText, SUM(c.ChargePaid), ISNULL(sq.ParamValueName, '') + N'收款', c.SquareTypeID, c.PayBankNo
  FROM Wygl_Charge_ChargePayment c
    LEFT JOIN System_ParamValue sq ON sq.ParamTypeID = '30350002' AND sq.ParamValue = c.SquareTypeID
  WHERE c.ID IN (SELECT ID FROM #p)
  GROUP BY c.SquareTypeID, c.PayBankNo, sq.ParamText, sq.ParamValueName
  INSERT INTO Wygl_Charge_VoucherDetail_HX (VoucherID, CreditCode, SubjectCode, Balance, Remark, ChargeItemID)
  SELECT @ID, c.SubjectCode, c.SubjectCode, SUM(c.ChargePaid), ISNULL(i.ChargeItemName, '') + N'收入', c.ChargeItemID
  FROM Wygl_Charge_ChargePayment c LEFT JOIN Wygl_Charge_ChargeItem i ON i.ID = c.ChargeItemID
  WHERE c.ID IN (SELECT ID FROM #p)
  GROUP BY c.ChargeItemID, c.SubjectCode, i.ChargeItemName
  UPDATE Wygl_Charge_ChargePayment SET VoucherBatchID = @ID WHERE ID IN (SELECT ID FROM #p)
  RETURN 0
END
GO

-- The same voucher in the layouts of other ledgers (JW: param 30320004/6 = 1; MD; WH's cash-flow voucher).
CREATE PROCEDURE Charge_UFIDA_ChargePaid_JW
  @PrecinctID bigint, @PaidBeginDate varchar(10) = '', @PaidEndDate varchar(10) = '', @ChargeType int = 0, @ItemClassID int = 0,
  @SquareType varchar(4000) = '', @PayBankNo varchar(4000) = '', @ChargeItemID varchar(4000) = '', @CalcStartDate varchar(10) = '',
  @CalcEndDate varchar(10) = '', @BeginClosingDay varchar(10) = '', @EndClosingDay varchar(10) = '', @ParamString varchar(8000) = '',
  @UserID bigint = 0
AS
BEGIN
  DECLARE @rc int
  EXEC @rc = Charge_UFIDA_ChargePaid_HX @PrecinctID = @PrecinctID, @PaidBeginDate = @PaidBeginDate, @PaidEndDate = @PaidEndDate,
    @ChargeType = @ChargeType, @SquareType = @SquareType, @PayBankNo = @PayBankNo, @ChargeItemID = @ChargeItemID,
    @ParamString = @ParamString, @UserID = @UserID
  RETURN @rc
END
GO

CREATE PROCEDURE Charge_UFIDA_ChargePaid_MD
  @PrecinctID bigint, @PaidBeginDate varchar(10) = '', @PaidEndDate varchar(10) = '', @ChargeType int = 0, @ItemClassID int = 0,
  @SquareType varchar(4000) = '', @PayBankNo varchar(4000) = '', @ChargeItemID varchar(4000) = '', @CalcStartDate varchar(10) = '',
  @CalcEndDate varchar(10) = '', @BeginClosingDay varchar(10) = '', @EndClosingDay varchar(10) = '', @ParamString varchar(8000) = '',
  @UserID bigint = 0
AS
BEGIN
  DECLARE @rc int
  EXEC @rc = Charge_UFIDA_ChargePaid_HX @PrecinctID = @PrecinctID, @PaidBeginDate = @PaidBeginDate, @PaidEndDate = @PaidEndDate,
    @ChargeType = @ChargeType, @SquareType = @SquareType, @PayBankNo = @PayBankNo, @ChargeItemID = @ChargeItemID,
    @ParamString = @ParamString, @UserID = @UserID
  RETURN @rc
END
GO

CREATE PROCEDURE Charge_UFIDA_ChargePaid_WH
  @PrecinctID bigint, @PaidBeginDate varchar(10) = '', @PaidEndDate varchar(10) = '', @ChargeType int = 0, @ItemClassID int = 0,
  @SquareType varchar(4000) = '', @PayBankNo varchar(4000) = '', @ChargeItemID varchar(4000) = '', @CalcStartDate varchar(10) = '',
  @CalcEndDate varchar(10) = '', @BeginClosingDay varchar(10) = '', @EndClosingDay varchar(10) = '', @ParamString varchar(8000) = '',
  @UserID bigint = 0
AS
BEGIN
  DECLARE @rc int
  IF ISNULL(@PaidBeginDate, '') = '' SET @PaidBeginDate = @BeginClosingDay
  IF ISNULL(@PaidEndDate, '') = '' SET @PaidEndDate = @EndClosingDay
  -- the finance-analysis call (by closing days) makes a cash-flow voucher (FinanceAnalyse.CashFlow)
  IF @ChargeType = 0 AND ISNULL(@BeginClosingDay, '') <> '' SET @ChargeType = 1
  EXEC @rc = Charge_UFIDA_ChargePaid_HX @PrecinctID = @PrecinctID, @PaidBeginDate = @PaidBeginDate, @PaidEndDate = @PaidEndDate,
    @ChargeType = @ChargeType, @SquareType = @SquareType, @PayBankNo = @PayBankNo, @ChargeItemID = @ChargeItemID,
    @ParamString = @ParamString, @UserID = @UserID
  RETURN @rc
END
GO

-- EAS vouchers (FS) of the payments between the dates.
CREATE PROCEDURE Charge_EAS_VoucherData_FS
  @PrecinctID bigint, @BeginCheckDate varchar(10) = '', @EndCheckDate varchar(10) = '', @VouTypeCode varchar(50) = '', @UserID bigint = 0
AS
BEGIN
  DECLARE @rc int
  EXEC @rc = Charge_UFIDA_ChargePaid_HX @PrecinctID = @PrecinctID, @PaidBeginDate = @BeginCheckDate, @PaidEndDate = @EndCheckDate, @UserID = @UserID
  RETURN @rc
END
GO

-- One page of the project's vouchers (table 0) and their count (table 1); @SendStatus 1: exported, 2: not exported.
CREATE PROCEDURE Charge_UFIDA_VoucherList_HX
  @PrecinctID bigint, @PaidBeginDate varchar(10) = '', @PaidEndDate varchar(10) = '', @SendStatus int = 0, @ItemClassID int = 0,
  @SquareTypeID varchar(4000) = '', @ChargeItemID varchar(4000) = '', @CalcStartDate varchar(10) = '', @CalcEndDate varchar(10) = '',
  @BeginClosingDay varchar(10) = '', @EndClosingDay varchar(10) = '', @VoucherNo varchar(100) = '', @VoucherType int = 0,
  @PageSize int = 20, @CurrentPage int = 1, @UserID bigint = 0
AS
BEGIN
  SELECT v.ID, v.UUID, v.VoucherNo, v.VoucherType, v.VoucherAmount, v.PaidBeginDate, v.PaidEndDate, v.CreateDate, v.IsCheck, v.CheckUserName,
    v.CheckDate, v.IsExport, v.VoucherUserName, v.VoucherDate, h.HouseName
  INTO #v
  FROM Wygl_Charge_VoucherBatch_HX v LEFT JOIN CRM_HouseInfo h ON h.ID = v.PrecinctID
  WHERE v.PrecinctID = @PrecinctID
    AND (ISNULL(@PaidBeginDate, '') = '' OR CONVERT(varchar(10), v.PaidEndDate, 120) >= @PaidBeginDate)
    AND (ISNULL(@PaidEndDate, '') = '' OR CONVERT(varchar(10), v.PaidBeginDate, 120) <= @PaidEndDate)
    AND (@SendStatus NOT IN (1, 2) OR ISNULL(v.IsExport, 0) = CASE WHEN @SendStatus = 1 THEN 1 ELSE 0 END)
    AND (ISNULL(@VoucherNo, '') = '' OR v.VoucherNo LIKE '%' + @VoucherNo + '%')
    AND (ISNULL(@VoucherType, 0) = 0 OR v.VoucherType = @VoucherType)
  SELECT * FROM #v ORDER BY ID DESC OFFSET (@CurrentPage - 1) * @PageSize ROWS FETCH NEXT @PageSize ROWS ONLY
  SELECT COUNT(*) AS Total FROM #v
END
GO

-- The payments of voucher @VoucherID, or (no voucher) those a voucher would take: one page (table 0) and the count (table 1).
CREATE PROCEDURE Charge_UFIDA_ChargePaidDetail_HX
  @VoucherID bigint = 0, @PrecinctID bigint = 0, @PaidBeginDate varchar(10) = '', @PaidEndDate varchar(10) = '', @ChargeType int = 0,
  @ItemClassID int = 0, @SquareType varchar(4000) = '', @PayBankNo varchar(4000) = '', @ChargeItemID varchar(4000) = '',
  @CalcStartDate varchar(10) = '', @CalcEndDate varchar(10) = '', @BeginClosingDay varchar(10) = '', @EndClosingDay varchar(10) = '',
  @PageSize int = 20, @CurrentPage int = 1, @UserID bigint = 0
AS
BEGIN
  CREATE TABLE #p (ID bigint)
  IF ISNULL(@VoucherID, 0) > 0
    INSERT INTO #p SELECT ID FROM Wygl_Charge_ChargePayment WHERE VoucherBatchID = @VoucherID
  ELSE
    INSERT INTO #p EXEC Charge_UFIDA_VoucherPayments @PrecinctID, @PaidBeginDate, @PaidEndDate, @SquareType, @PayBankNo, @ChargeItemID, ''
  SELECT c.ID, c.BillNo, h.HouseName, i.ChargeItemName, sq.ParamValueName AS SquareTypeName, c.PayBankNo, c.ChargePaid, c.TaxAmount,
    c.NotTaxAmount, c.RealDoDate, c.SubjectCode, c.VoucherBatchID
  FROM Wygl_Charge_ChargePayment c LEFT JOIN CRM_HouseInfo h ON h.ID = c.HouseID
    LEFT JOIN Wygl_Charge_ChargeItem i ON i.ID = c.ChargeItemID
    LEFT JOIN System_ParamValue sq ON sq.ParamTypeID = '30350002' AND sq.ParamValue = c.SquareTypeID
  WHERE c.ID IN (SELECT ID FROM #p)
  ORDER BY c.ID OFFSET (@CurrentPage - 1) * @PageSize ROWS FETCH NEXT @PageSize ROWS ONLY
  SELECT COUNT(*) AS Total FROM #p
END
GO

CREATE PROCEDURE Charge_UFIDA_ChargePaidDetail_MD
  @VoucherID bigint = 0, @PrecinctID bigint = 0, @PaidBeginDate varchar(10) = '', @PaidEndDate varchar(10) = '', @ChargeType int = 0,
  @ItemClassID int = 0, @SquareType varchar(4000) = '', @PayBankNo varchar(4000) = '', @ChargeItemID varchar(4000) = '',
  @CalcStartDate varchar(10) = '', @CalcEndDate varchar(10) = '', @BeginClosingDay varchar(10) = '', @EndClosingDay varchar(10) = '',
  @PageSize int = 20, @CurrentPage int = 1, @UserID bigint = 0
AS
  EXEC Charge_UFIDA_ChargePaidDetail_HX @VoucherID = @VoucherID, @PrecinctID = @PrecinctID, @PaidBeginDate = @PaidBeginDate,
    @PaidEndDate = @PaidEndDate, @SquareType = @SquareType, @PayBankNo = @PayBankNo, @ChargeItemID = @ChargeItemID,
    @PageSize = @PageSize, @CurrentPage = @CurrentPage
GO

CREATE PROCEDURE Charge_UFIDA_ChargePaidDetail_WH
  @VoucherID bigint = 0, @PrecinctID bigint = 0, @PaidBeginDate varchar(10) = '', @PaidEndDate varchar(10) = '', @ChargeType int = 0,
  @ItemClassID int = 0, @SquareType varchar(4000) = '', @PayBankNo varchar(4000) = '', @ChargeItemID varchar(4000) = '',
  @CalcStartDate varchar(10) = '', @CalcEndDate varchar(10) = '', @BeginClosingDay varchar(10) = '', @EndClosingDay varchar(10) = '',
  @PageSize int = 20, @CurrentPage int = 1, @UserID bigint = 0
AS
  EXEC Charge_UFIDA_ChargePaidDetail_HX @VoucherID = @VoucherID, @PrecinctID = @PrecinctID, @PaidBeginDate = @PaidBeginDate,
    @PaidEndDate = @PaidEndDate, @SquareType = @SquareType, @PayBankNo = @PayBankNo, @ChargeItemID = @ChargeItemID,
    @PageSize = @PageSize, @CurrentPage = @CurrentPage
GO

-- A voucher's entries as EAS's importVoucher takes them (ExportUFIDAForWygl.WSWSVoucher): debit entries first.
CREATE PROCEDURE Charge_UFIDA_ExportWHDataForWyglToXML
  @VoucherBatchID bigint, @UserID bigint = 0
AS
  SELECT v.CreateDate AS VoucherDate, v.VoucherNo, d.Remark, ISNULL(d.DebitCode, '') AS DebitCode, ISNULL(d.CreditCode, '') AS CreditCode,
    d.Balance, (SELECT UserName FROM System_Users WHERE UserID = @UserID) AS NC_UserName, v.PrecinctID, '' AS AuxiliaryItem
  FROM Wygl_Charge_VoucherBatch_HX v INNER JOIN Wygl_Charge_VoucherDetail_HX d ON d.VoucherID = v.ID
  WHERE v.ID = @VoucherBatchID
  ORDER BY CASE WHEN d.DebitCode IS NULL THEN 1 ELSE 0 END, d.ID
GO

-- One page of a department's budget vouchers checked between the dates (table 0; @Type 1: expense claims) and the count (table 1).
CREATE PROCEDURE Charge_UFIDA_VoucherList_JK
  @DepartmentID bigint, @CheckBeginDate varchar(10) = '', @CheckEndDate varchar(10) = '', @SendStatus int = 0, @VoucherNo varchar(100) = '',
  @PageSize int = 20, @CurrentPage int = 1, @UserID bigint = 0, @Type int = 0
AS
BEGIN
  SELECT b.* INTO #b FROM Wygl_Charge_VoucherBudget b
  WHERE b.DepartmentID = @DepartmentID AND ISNULL(b.Type, 0) = @Type
    AND (ISNULL(@CheckBeginDate, '') = '' OR CONVERT(varchar(10), b.CheckDate, 120) >= @CheckBeginDate)
    AND (ISNULL(@CheckEndDate, '') = '' OR CONVERT(varchar(10), b.CheckDate, 120) <= @CheckEndDate)
    AND (@SendStatus NOT IN (1, 2) OR ISNULL(b.IsExport, 0) = CASE WHEN @SendStatus = 1 THEN 1 ELSE 0 END)
    AND (ISNULL(@VoucherNo, '') = '' OR b.VoucherNo LIKE '%' + @VoucherNo + '%')
  SELECT * FROM #b ORDER BY ID DESC OFFSET (@CurrentPage - 1) * @PageSize ROWS FETCH NEXT @PageSize ROWS ONLY
  SELECT COUNT(*) AS Total FROM #b
END
GO

-- NC finance ("CW") interface bills of a cash-desk session: the payments the session holds (Wygl_Charge_PaymentHelp) not yet
-- in a bill become the bill @VoucherBatchGuid of type @BatchType (1-2 collection, 3-9 receivable, 10 on: invoice batches)
-- under voucher number @VoucherNo, organisation @CW_Code; returned as the bill (table 0) and its lines (table 1), or with
-- @Flag = 1 as the bill and the number of bills made.
CREATE PROCEDURE Charge_API_CWInterface_Save
  @UserID bigint, @VoucherBatchGuid varchar(50), @SessionID varchar(50), @PrecinctID bigint, @BatchType int, @VoucherNo varchar(50),
  @VoucherAmount decimal(18,2) = 0, @CW_Code varchar(100) = '', @ChargeItemBusiness varchar(100) = '', @Flag int = 0
AS
BEGIN
  CREATE TABLE #p (ID bigint)
  INSERT INTO #p
  SELECT c.ID FROM Wygl_Charge_ChargePayment c INNER JOIN Wygl_Charge_PaymentHelp s ON s.PaymentID = c.ID
  WHERE s.SessionID = @SessionID AND c.VoucherBatchGuid IS NULL AND ISNULL(c.IsCanceled, 0) = 0
  IF EXISTS (SELECT 1 FROM #p)
  BEGIN
    INSERT INTO Wygl_Charge_CW_Interface_Main (VoucherBatchGuid, VoucherNo, VoucherDate, VoucherType, VoucherAmount, VoucherBatchAmount, BillCount,
      Org_Code, Dep_Code, ServiceType, VoucherUserID, VoucherUserAccount, VoucherUserName, ChargeItemBusiness, IsDz, PrecinctID, IsPush)
    SELECT @VoucherBatchGuid, @VoucherNo, CONVERT(varchar(10), GETDATE(), 120), @BatchType, SUM(c.ChargePaid), SUM(c.ChargePaid), COUNT(*),
      @CW_Code, (SELECT DepartmentID FROM CRM_HouseInfo WHERE ID = @PrecinctID), 1, @UserID,
      (SELECT Account FROM System_Users WHERE UserID = @UserID), (SELECT UserName FROM System_Users WHERE UserID = @UserID),
      @ChargeItemBusiness, 0, @PrecinctID, 0
    FROM Wygl_Charge_ChargePayment c WHERE c.ID IN (SELECT ID FROM #p)
    INSERT INTO Wygl_Charge_CW_Interface_Detail (VoucherBatchGuid, VoucherType, PrecinctID, ChargeItemID, ChargeItemCode, ChargeItemName, SquareTypeCode,
      BankAccount, CustomerType, CustomerCode, CustomerName, BillNum, PayBillNo, PaymentDate, TaxRate, TotalAmount, TaxAmount, NotTaxAmount)
    SELECT @VoucherBatchGuid, @BatchType, @PrecinctID, c.ChargeItemID, CAST(c.ChargeItemID AS varchar(50)), i.ChargeItemName, c.SquareTypeID,
      c.PayBankNo, ISNULL(u.CustomerKind, '2'), CAST(c.CustomerID AS varchar(50)), u.CustomerName, c.BillNo, c.BillNo, c.RealDoDate, c.TaxRate,
      c.ChargePaid, c.TaxAmount, c.NotTaxAmount
    FROM Wygl_Charge_ChargePayment c LEFT JOIN Wygl_Charge_ChargeItem i ON i.ID = c.ChargeItemID
      LEFT JOIN Wygl_Tenement_CustomerInfo u ON u.ID = c.CustomerID
    WHERE c.ID IN (SELECT ID FROM #p)
    ORDER BY c.ID
    UPDATE Wygl_Charge_ChargePayment SET VoucherBatchGuid = @VoucherBatchGuid WHERE ID IN (SELECT ID FROM #p)
  END
  SELECT m.*, m.VoucherUserAccount AS Account, (SELECT TOP 1 DBPartitionID FROM System_Configs) AS DBID
  FROM Wygl_Charge_CW_Interface_Main m WHERE m.VoucherBatchGuid = @VoucherBatchGuid
  IF @Flag = 1
    SELECT COUNT(*) AS Bills FROM Wygl_Charge_CW_Interface_Main WHERE VoucherBatchGuid = @VoucherBatchGuid
  ELSE
    SELECT d.* FROM Wygl_Charge_CW_Interface_Detail d WHERE d.VoucherBatchGuid = @VoucherBatchGuid ORDER BY d.ID
END
GO

-- The amount of the session's payments not yet in a bill.
CREATE PROCEDURE Charge_API_CWInterface_VoucherAmount
  @UserID bigint = 0, @SessionID varchar(50)
AS
  SELECT ISNULL(SUM(c.ChargePaid), 0) AS VoucherAmount
  FROM Wygl_Charge_ChargePayment c INNER JOIN Wygl_Charge_PaymentHelp s ON s.PaymentID = c.ID
  WHERE s.SessionID = @SessionID AND c.VoucherBatchGuid IS NULL AND ISNULL(c.IsCanceled, 0) = 0
GO

-- The tax tail of the bills of voucher @VoucherNo: each line's untaxed amount is its amount less its tax.
CREATE PROCEDURE Charge_API_CWInterface_UpdateTax
  @VoucherNo varchar(100), @UserID bigint = 0
AS
  UPDATE Wygl_Charge_CW_Interface_Detail SET NotTaxAmount = TotalAmount - ISNULL(TaxAmount, 0)
  WHERE VoucherBatchGuid IN (SELECT VoucherBatchGuid FROM Wygl_Charge_CW_Interface_Main WHERE VoucherNo = @VoucherNo)
GO

-- A project's finance-interface switches: pushed to finance, service type, bills entered, own company code.
CREATE PROCEDURE Charge_Interface_House_Save
  @UserID bigint = 0, @HouseID bigint, @IsDataSyncToCW bigint, @ServiceType bigint, @IsInputBill bigint, @IsCompanyCode bigint
AS
  UPDATE CRM_HouseInfo SET IsDataSyncToCW = @IsDataSyncToCW, ServiceType = @ServiceType, IsInputBill = @IsInputBill, IsCompanyCode = @IsCompanyCode
  WHERE ID = @HouseID
GO

-- A run of the bill-input job (@type 2: the bill-status run) is logged.
CREATE PROCEDURE Charge_UFIDA_BillChargeInput_Log
  @type int
AS
  INSERT INTO Wygl_Charge_BillChargeInput_Log (Type, RunTime) VALUES (@type, GETDATE())
GO

-- Revenue recognition (确认收入): the income entries (credit entries of Wygl_Charge_VoucherDetail_HX) of the project's vouchers
-- of payments made up to month @CaleMonth ('yyyy-MM'), of the charge items chosen ('' = all) or the entries @ParamString lists,
-- not yet recognized, become one recognition voucher (Wygl_Charge_VoucherRecognized_HX, its lines in ..RecognizedDetail_HX);
-- each entry keeps its ID in RecognizedID. -1 when there is none.
CREATE PROCEDURE Charge_UFIDA_ChargePaidRecognized_HX
  @PrecinctID bigint, @ItemClassID int = 0, @SquareType varchar(4000) = '', @PayBankNo varchar(4000) = '', @ChargeItemID varchar(4000) = '',
  @CaleMonth varchar(10) = '', @UserID bigint = 0, @ParamString varchar(8000) = ''
AS
BEGIN
  CREATE TABLE #e (ID bigint)
  INSERT INTO #e
  SELECT d.ID FROM Wygl_Charge_VoucherDetail_HX d INNER JOIN Wygl_Charge_VoucherBatch_HX v ON v.ID = d.VoucherID
  WHERE v.PrecinctID = @PrecinctID AND d.CreditCode IS NOT NULL AND ISNULL(d.RecognizedID, 0) = 0
    AND (ISNULL(@CaleMonth, '') = '' OR CONVERT(varchar(7), v.PaidBeginDate, 120) <= @CaleMonth)
    AND (ISNULL(@ChargeItemID, '') = '' OR CHARINDEX(',' + CAST(d.ChargeItemID AS varchar(20)) + ',', ',' + @ChargeItemID + ',') > 0)
    AND (ISNULL(@ParamString, '') = '' OR CHARINDEX(',' + CAST(d.ID AS varchar(20)) + ',', ',' + @ParamString + ',') > 0)
  IF NOT EXISTS (SELECT 1 FROM #e)
    RETURN -1
  INSERT INTO Wygl_Charge_VoucherRecognized_HX (PrecinctID, CaleMonth, VoucherAmount, CreateUserID, CreateDate, IsCheck, IsExport)
  SELECT @PrecinctID, @CaleMonth, SUM(Balance), @UserID, GETDATE(), 0, 0 FROM Wygl_Charge_VoucherDetail_HX WHERE ID IN (SELECT ID FROM #e)
  DECLARE @ID bigint
  SET @ID = SCOPE_IDENTITY()
  UPDATE Wygl_Charge_VoucherRecognized_HX SET VoucherNo = CAST(@ID AS varchar(20)) WHERE ID = @ID
  INSERT INTO Wygl_Charge_VoucherRecognizedDetail_HX (VoucherID, DetailID, SubjectCode, Balance, Remark)
  SELECT @ID, ID, SubjectCode, Balance, Remark FROM Wygl_Charge_VoucherDetail_HX WHERE ID IN (SELECT ID FROM #e) ORDER BY ID
  UPDATE Wygl_Charge_VoucherDetail_HX SET RecognizedID = @ID WHERE ID IN (SELECT ID FROM #e)
  RETURN 0
END
GO

-- One page of the project's recognition vouchers (table 0) and their count (table 1); @SendStatus 1: exported, 2: not.
CREATE PROCEDURE Charge_UFIDA_VoucherRecognizedList_HX
  @PrecinctID bigint, @PaidBeginDate varchar(10) = '', @PaidEndDate varchar(10) = '', @SendStatus int = 0, @ItemClassID int = 0,
  @SquareTypeID varchar(4000) = '', @ChargeItemID varchar(4000) = '', @CalcStartDate varchar(10) = '', @CalcEndDate varchar(10) = '',
  @VoucherNo varchar(100) = '', @PageSize int = 20, @CurrentPage int = 1, @UserID bigint = 0
AS
BEGIN
  SELECT r.*, h.HouseName INTO #r
  FROM Wygl_Charge_VoucherRecognized_HX r LEFT JOIN CRM_HouseInfo h ON h.ID = r.PrecinctID
  WHERE r.PrecinctID = @PrecinctID
    AND (@SendStatus NOT IN (1, 2) OR ISNULL(r.IsExport, 0) = CASE WHEN @SendStatus = 1 THEN 1 ELSE 0 END)
    AND (ISNULL(@VoucherNo, '') = '' OR r.VoucherNo LIKE '%' + @VoucherNo + '%')
  SELECT * FROM #r ORDER BY ID DESC OFFSET (@CurrentPage - 1) * @PageSize ROWS FETCH NEXT @PageSize ROWS ONLY
  SELECT COUNT(*) AS Total FROM #r
END
GO

-- The income entries of recognition voucher @VoucherID, or (no voucher) those a recognition of @CaleMonth would take: one page
-- (table 0) and the count (table 1).
CREATE PROCEDURE Charge_UFIDA_ChargePaidRecognizedDetail_HX
  @VoucherID bigint = 0, @PrecinctID bigint = 0, @ItemClassID int = 0, @SquareType varchar(4000) = '', @PayBankNo varchar(4000) = '',
  @ChargeItemID varchar(4000) = '', @CaleMonth varchar(10) = '', @PageSize int = 20, @CurrentPage int = 1, @UserID bigint = 0
AS
BEGIN
  SELECT d.ID, v.VoucherNo, d.CreditCode, d.SubjectCode, d.Balance, d.Remark, d.ChargeItemID, d.RecognizedID INTO #d
  FROM Wygl_Charge_VoucherDetail_HX d INNER JOIN Wygl_Charge_VoucherBatch_HX v ON v.ID = d.VoucherID
  WHERE (ISNULL(@VoucherID, 0) > 0 AND d.RecognizedID = @VoucherID)
     OR (ISNULL(@VoucherID, 0) = 0 AND v.PrecinctID = @PrecinctID AND d.CreditCode IS NOT NULL AND ISNULL(d.RecognizedID, 0) = 0
       AND (ISNULL(@CaleMonth, '') = '' OR CONVERT(varchar(7), v.PaidBeginDate, 120) <= @CaleMonth)
       AND (ISNULL(@ChargeItemID, '') = '' OR CHARINDEX(',' + CAST(d.ChargeItemID AS varchar(20)) + ',', ',' + @ChargeItemID + ',') > 0))
  SELECT * FROM #d ORDER BY ID OFFSET (@CurrentPage - 1) * @PageSize ROWS FETCH NEXT @PageSize ROWS ONLY
  SELECT COUNT(*) AS Total FROM #d
END
GO

-- A project's NC interface settings (the settings form's fields), kept in its one Wygl_Charge_NCInterface row (CRM_HouseInfo.NCID),
-- and the discount kinds it offers (@DisCountList, comma list of 30350016 values) in Wygl_Charge_NcDisCount.
CREATE PROCEDURE Charge_Interface_NC_Save
  @HouseID bigint, @UserID bigint = 0, @OrgNumber varchar(50) = NULL, @OrgBankNumber varchar(50) = NULL, @IsPayByPos int = 0,
  @DepositSubMerName nvarchar(200) = NULL, @DepositSubMerId varchar(100) = NULL, @DepositOrderOrg varchar(100) = NULL,
  @PrepaymentSubMerName nvarchar(200) = NULL, @PrepaymentSubMerId varchar(100) = NULL, @PrepaymentOrderOrg varchar(100) = NULL,
  @BankList varchar(8000) = '', @PosList varchar(8000) = '', @DisCountList varchar(8000) = ''
AS
BEGIN
  IF NOT EXISTS (SELECT 1 FROM Wygl_Charge_NCInterface WHERE HouseID = @HouseID)
    INSERT INTO Wygl_Charge_NCInterface (HouseID, IsLogin) VALUES (@HouseID, 0)
  UPDATE Wygl_Charge_NCInterface SET OrgNumber = @OrgNumber, OrgBankNumber = @OrgBankNumber, IsPayByPos = @IsPayByPos,
    DepositSubMerName = @DepositSubMerName, DepositSubMerId = @DepositSubMerId, DepositOrderOrg = @DepositOrderOrg,
    PrepaymentSubMerName = @PrepaymentSubMerName, PrepaymentSubMerId = @PrepaymentSubMerId, PrepaymentOrderOrg = @PrepaymentOrderOrg
  WHERE HouseID = @HouseID
  UPDATE CRM_HouseInfo SET NCID = (SELECT ID FROM Wygl_Charge_NCInterface WHERE HouseID = @HouseID) WHERE ID = @HouseID
  DELETE FROM Wygl_Charge_NcDisCount WHERE HouseID = @HouseID
  INSERT INTO Wygl_Charge_NcDisCount (HouseID, DisCountType)
  SELECT @HouseID, CAST(F1 AS int) FROM dbo.f_splitstr(@DisCountList, ',') WHERE F1 <> ''
END
GO

-- WH finance-analysis vouchers (ExportUFIDAForWygl.DoVoucher_WH by ChargeEnums.FinanceAnalyse: 1 cash flow is
-- Charge_UFIDA_ChargePaid_WH; 2 charges due; 3 balance), kept and listed as the vouchers above with VoucherType = the kind.
-- Their subjects are the project's UF interface settings 'receivable' and 'income' (its own row, else PrecinctID 0, as
-- GetSetInfoForPrecinct reads them). The charges and payments they sum keep no mark: a charge's VoucherBatchID stays its
-- receivable bill line, a payment's its cash-flow voucher.

-- Makes the voucher of the project's charges due whose calc period falls in the dates: a debit entry (receivable) of the
-- total, a credit entry (income) a charge item; -1 when there is none.
CREATE PROCEDURE Charge_K3_ChargeSum_WH
  @PrecinctID bigint, @UserID bigint = 0, @CalcStartDate varchar(10) = '', @CalcEndDate varchar(10) = ''
AS
BEGIN
  CREATE TABLE #c (ChargeItemID bigint, Due decimal(18,2), CalcStartDate datetime, CalcEndDate datetime)
  INSERT INTO #c
  SELECT ChargeItemID, ChargeSum, CalcStartDate, CalcEndDate FROM Wygl_Charge_CustomerChargeDetail
  WHERE PrecinctID = @PrecinctID AND ISNULL(ChargeSum, 0) <> 0
    AND (ISNULL(@CalcStartDate, '') = '' OR CONVERT(varchar(10), CalcStartDate, 120) >= @CalcStartDate)
    AND (ISNULL(@CalcEndDate, '') = '' OR CONVERT(varchar(10), CalcEndDate, 120) <= @CalcEndDate)
  IF NOT EXISTS (SELECT 1 FROM #c)
    RETURN -1
  DECLARE @Receivable varchar(50), @Income varchar(50), @ID bigint
  SELECT TOP 1 @Receivable = AttributeValue FROM Wygl_Charge_UfinterfaceForPrecinct
  WHERE AttributeKey = 'receivable' AND (PrecinctID = @PrecinctID OR PrecinctID = 0) AND ISNULL(AttributeValue, '') <> '' ORDER BY PrecinctID DESC
  SELECT TOP 1 @Income = AttributeValue FROM Wygl_Charge_UfinterfaceForPrecinct
  WHERE AttributeKey = 'income' AND (PrecinctID = @PrecinctID OR PrecinctID = 0) AND ISNULL(AttributeValue, '') <> '' ORDER BY PrecinctID DESC
  INSERT INTO Wygl_Charge_VoucherBatch_HX (UUID, PrecinctID, VoucherType, VoucherAmount, PaidBeginDate, PaidEndDate, CreateUserID, CreateDate, IsCheck, IsExport)
  SELECT CAST(NEWID() AS varchar(50)), @PrecinctID, 2, SUM(Due), MIN(CalcStartDate), MAX(CalcEndDate), @UserID, GETDATE(), 0, 0 FROM #c
  SET @ID = SCOPE_IDENTITY()
  UPDATE Wygl_Charge_VoucherBatch_HX SET VoucherNo = CAST(@ID AS varchar(20)) WHERE ID = @ID
  INSERT INTO Wygl_Charge_VoucherDetail_HX (VoucherID, DebitCode, SubjectCode, Balance, Remark)
  SELECT @ID, ISNULL(@Receivable, ''), @Receivable, SUM(Due), N'应收款' FROM #c
  INSERT INTO Wygl_Charge_VoucherDetail_HX (VoucherID, CreditCode, SubjectCode, Balance, Remark, ChargeItemID)
  SELECT @ID, ISNULL(@Income, ''), @Income, SUM(c.Due), ISNULL(i.ChargeItemName, '') + N'应收', c.ChargeItemID
  FROM #c c LEFT JOIN Wygl_Charge_ChargeItem i ON i.ID = c.ChargeItemID
  GROUP BY c.ChargeItemID, i.ChargeItemName
  RETURN 0
END
GO

-- Makes the voucher of the difference, a charge item, between what the project was paid (payments of the closing days, as
-- Charge_UFIDA_ChargePaid_WH takes them) and what fell due (charges of the calc dates, as Charge_K3_ChargeSum_WH): a debit
-- entry (receivable) of the total, a credit entry (income) an item with a difference; -1 when no item has one.
CREATE PROCEDURE Charge_K3_Imbalance_WH
  @PrecinctID bigint, @UserID bigint = 0, @BeginClosingDay varchar(10) = '', @EndClosingDay varchar(10) = '',
  @CalcStartDate varchar(10) = '', @CalcEndDate varchar(10) = ''
AS
BEGIN
  CREATE TABLE #s (ChargeItemID bigint, Paid decimal(18,2), Due decimal(18,2))
  INSERT INTO #s
  SELECT ChargeItemID, ChargePaid, 0 FROM Wygl_Charge_ChargePayment
  WHERE PrecinctID = @PrecinctID AND ISNULL(IsCanceled, 0) = 0
    AND (ISNULL(@BeginClosingDay, '') = '' OR CONVERT(varchar(10), RealDoDate, 120) >= @BeginClosingDay)
    AND (ISNULL(@EndClosingDay, '') = '' OR CONVERT(varchar(10), RealDoDate, 120) <= @EndClosingDay)
  INSERT INTO #s
  SELECT ChargeItemID, 0, ChargeSum FROM Wygl_Charge_CustomerChargeDetail
  WHERE PrecinctID = @PrecinctID AND ISNULL(ChargeSum, 0) <> 0
    AND (ISNULL(@CalcStartDate, '') = '' OR CONVERT(varchar(10), CalcStartDate, 120) >= @CalcStartDate)
    AND (ISNULL(@CalcEndDate, '') = '' OR CONVERT(varchar(10), CalcEndDate, 120) <= @CalcEndDate)
  CREATE TABLE #d (ChargeItemID bigint, Diff decimal(18,2))
  INSERT INTO #d
  SELECT ChargeItemID, SUM(Paid) - SUM(Due) FROM #s GROUP BY ChargeItemID HAVING SUM(Paid) - SUM(Due) <> 0
  IF NOT EXISTS (SELECT 1 FROM #d)
    RETURN -1
  DECLARE @Receivable varchar(50), @Income varchar(50), @ID bigint
  SELECT TOP 1 @Receivable = AttributeValue FROM Wygl_Charge_UfinterfaceForPrecinct
  WHERE AttributeKey = 'receivable' AND (PrecinctID = @PrecinctID OR PrecinctID = 0) AND ISNULL(AttributeValue, '') <> '' ORDER BY PrecinctID DESC
  SELECT TOP 1 @Income = AttributeValue FROM Wygl_Charge_UfinterfaceForPrecinct
  WHERE AttributeKey = 'income' AND (PrecinctID = @PrecinctID OR PrecinctID = 0) AND ISNULL(AttributeValue, '') <> '' ORDER BY PrecinctID DESC
  INSERT INTO Wygl_Charge_VoucherBatch_HX (UUID, PrecinctID, VoucherType, VoucherAmount, PaidBeginDate, PaidEndDate, CreateUserID, CreateDate, IsCheck, IsExport)
  SELECT CAST(NEWID() AS varchar(50)), @PrecinctID, 3, SUM(Diff), CONVERT(datetime, NULLIF(@BeginClosingDay, '')),
    CONVERT(datetime, NULLIF(@EndClosingDay, '')), @UserID, GETDATE(), 0, 0 FROM #d
  SET @ID = SCOPE_IDENTITY()
  UPDATE Wygl_Charge_VoucherBatch_HX SET VoucherNo = CAST(@ID AS varchar(20)) WHERE ID = @ID
  INSERT INTO Wygl_Charge_VoucherDetail_HX (VoucherID, DebitCode, SubjectCode, Balance, Remark)
  SELECT @ID, ISNULL(@Receivable, ''), @Receivable, SUM(Diff), N'实收与应收差额' FROM #d
  INSERT INTO Wygl_Charge_VoucherDetail_HX (VoucherID, CreditCode, SubjectCode, Balance, Remark, ChargeItemID)
  SELECT @ID, ISNULL(@Income, ''), @Income, d.Diff, ISNULL(i.ChargeItemName, '') + N'差额', d.ChargeItemID
  FROM #d d LEFT JOIN Wygl_Charge_ChargeItem i ON i.ID = d.ChargeItemID
  ORDER BY d.ChargeItemID
  RETURN 0
END
GO
