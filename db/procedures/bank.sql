-- Bank collection (ChargeRemittingBank, ChargeRemittingBankFileSet, ChargeVerify): the procedures the code calls.
-- A collection order (Wygl_Charge_ChargeRemittingBank) gathers a customer's open charges of one house and item; its
-- charges are listed in Wygl_Charge_ChargeRemittingBankDetail. A batch (Wygl_Charge_KftRemittingBank) sends orders to a
-- bank, one line (Wygl_Charge_KftRemittingBankDetail) a card and house; the orders of a line carry KftID and KftDetailID.

-- Adds to the caller's #H (ID), which holds the houses asked for, every house below them.
CREATE PROCEDURE Wygl_Charge_HouseSubtree
AS
WHILE 1 = 1
BEGIN
  INSERT INTO #H (ID) SELECT h.ID FROM CRM_HouseInfo h WHERE h.ParentID IN (SELECT ID FROM #H) AND h.ID NOT IN (SELECT ID FROM #H)
  IF @@ROWCOUNT = 0 BREAK
END
GO

-- One page of orders (newest first) and the total count.
CREATE PROCEDURE Wygl_Charge_ChargeRemittingBankList
  @HouseID bigint = 0, @HouseName varchar(1000) = NULL, @CalcStartDate varchar(10) = NULL, @CalcEndDate varchar(10) = NULL,
  @RemittingBankBeginDate varchar(10) = NULL, @RemittingBankEndDate varchar(10) = NULL, @ChargeItemID bigint = 0, @BankID int = 0,
  @IsPaidName varchar(100) = NULL, @IsManualPaid int = NULL, @WithholdingUnitID int = 0, @CustomerName varchar(1000) = NULL,
  @BankCardID varchar(1000) = NULL, @CreateUserID bigint = 0, @RemittingUserID bigint = 0,
  @PageSize int = 20, @CurPage int = 1, @IsDetail int = 0, @UserID bigint = 0
AS
BEGIN
  CREATE TABLE #H (ID bigint)
  IF ISNULL(@HouseID, 0) > 0
  BEGIN
    INSERT INTO #H (ID) VALUES (@HouseID)
    EXEC Wygl_Charge_HouseSubtree
  END
  SELECT a.* INTO #R FROM Wygl_Charge_ChargeRemittingBank_View a
  WHERE (ISNULL(@HouseID, 0) = 0 OR a.HouseID IN (SELECT ID FROM #H))
    AND (@HouseName IS NULL OR a.HouseName LIKE '%' + @HouseName + '%')
    AND (@CalcStartDate IS NULL OR a.CalcStartDate >= @CalcStartDate)
    AND (@CalcEndDate IS NULL OR a.CalcEndDate <= @CalcEndDate)
    AND (@RemittingBankBeginDate IS NULL OR a.RemittingBankDate >= @RemittingBankBeginDate)
    AND (@RemittingBankEndDate IS NULL OR a.RemittingBankDate < DATEADD(DAY, 1, CONVERT(datetime, @RemittingBankEndDate)))
    AND (ISNULL(@ChargeItemID, 0) = 0 OR a.ChargeItemID = @ChargeItemID)
    AND (ISNULL(@BankID, 0) = 0 OR a.BankID = @BankID)
    AND (@IsPaidName IS NULL OR a.IsPaidName = @IsPaidName)
    AND (@IsManualPaid IS NULL OR a.IsManualPaid = @IsManualPaid)
    AND (ISNULL(@WithholdingUnitID, 0) = 0 OR a.BankTypeNew = @WithholdingUnitID)
    AND (@CustomerName IS NULL OR a.CustomerName LIKE '%' + @CustomerName + '%')
    AND (@BankCardID IS NULL OR a.BankCardID LIKE '%' + @BankCardID + '%')
    AND (ISNULL(@CreateUserID, 0) = 0 OR a.CreateUserID = @CreateUserID)
    AND (ISNULL(@RemittingUserID, 0) = 0 OR a.RemittingUserID = @RemittingUserID)
  SELECT t.* FROM (SELECT r.*, ROW_NUMBER() OVER (ORDER BY r.ID DESC) AS RowNo FROM #R r) t
  WHERE t.RowNo > (@CurPage - 1) * @PageSize AND t.RowNo <= @CurPage * @PageSize
  ORDER BY t.RowNo
  SELECT COUNT(*) AS Total FROM #R
  DROP TABLE #R
  DROP TABLE #H
END
GO

-- Orders of the remitting dates that repeat an older open order (same house, customer, item and period) are
-- removed with their charge links, so a charge is collected once.
CREATE PROCEDURE Wygl_Charge_DeteleRepeatRemittingBank
  @RemittingBankBeginDate varchar(10), @RemittingBankEndDate varchar(10)
AS
BEGIN
  SELECT a.ID INTO #Dup FROM Wygl_Charge_ChargeRemittingBank a
  WHERE a.RemittingBankDate >= @RemittingBankBeginDate AND a.RemittingBankDate < DATEADD(DAY, 1, CONVERT(datetime, @RemittingBankEndDate))
    AND ISNULL(a.IsPaid, 0) = 0 AND ISNULL(a.KftID, 0) = 0 AND ISNULL(a.IsManualPaid, 0) = 0
    AND EXISTS (SELECT 1 FROM Wygl_Charge_ChargeRemittingBank b WHERE b.ID < a.ID AND b.HouseID = a.HouseID AND b.CustomerID = a.CustomerID
      AND b.ChargeItemID = a.ChargeItemID AND b.CalcStartDate = a.CalcStartDate AND b.CalcEndDate = a.CalcEndDate
      AND ISNULL(b.IsPaid, 0) = 0 AND ISNULL(b.RemittingRemark, '') = '')
  DELETE FROM Wygl_Charge_ChargeRemittingBankDetail WHERE RemittingID IN (SELECT ID FROM #Dup)
  DELETE FROM Wygl_Charge_ChargeRemittingBank WHERE ID IN (SELECT ID FROM #Dup)
  DROP TABLE #Dup
END
GO

-- One order a house, customer and item from the open charges of the houses under @HouseID (a list of houses or
-- precincts) in the period, for customers with a bank card; charges already in an open order are left out.
CREATE PROCEDURE Charge_RemittingBankBatchAdd
  @HouseID varchar(4000), @ChargeItemID varchar(4000), @CalcStartDate varchar(10), @CalcEndDate varchar(10),
  @RemittingBankDate varchar(10), @IsDelaySum varchar(10) = '0', @UserID bigint
AS
BEGIN
  DECLARE @MaxID bigint
  CREATE TABLE #H (ID bigint)
  INSERT INTO #H (ID) SELECT CAST(F1 AS bigint) FROM dbo.f_splitstr(@HouseID, ',') WHERE ISNULL(F1, '') <> ''
  EXEC Wygl_Charge_HouseSubtree
  SELECT d.ID, d.HouseID, d.CustomerID, d.ChargeItemID, d.CalcStartDate, d.CalcEndDate,
    ISNULL(d.ActualChargeSum, 0) - ISNULL(d.PaidChargeSum, 0) + CASE WHEN @IsDelaySum = '1' THEN ISNULL(d.DelaySum, 0) ELSE 0 END AS Balance
  INTO #D
  FROM Wygl_Charge_CustomerChargeDetail d
  WHERE d.HouseID IN (SELECT ID FROM #H) AND ISNULL(d.IsPaid, 0) = 0
    AND ISNULL(d.ActualChargeSum, 0) - ISNULL(d.PaidChargeSum, 0) > 0
    AND d.CalcStartDate >= @CalcStartDate AND d.CalcEndDate < DATEADD(DAY, 1, CONVERT(datetime, @CalcEndDate))
    AND (ISNULL(@ChargeItemID, '') IN ('', '0') OR d.ChargeItemID IN (SELECT CAST(F1 AS bigint) FROM dbo.f_splitstr(@ChargeItemID, ',')))
    AND NOT EXISTS (SELECT 1 FROM Wygl_Charge_ChargeRemittingBankDetail b INNER JOIN Wygl_Charge_ChargeRemittingBank r ON r.ID = b.RemittingID
      WHERE b.ChargeDetailID = d.ID AND ISNULL(r.IsPaid, 0) = 0 AND ISNULL(r.RemittingRemark, '') = '')
  SELECT @MaxID = ISNULL(MAX(ID), 0) FROM Wygl_Charge_ChargeRemittingBank
  INSERT INTO Wygl_Charge_ChargeRemittingBank (HouseID, CustomerID, ChargeItemID, ChargeDetailID, BankID, BankCardID, CalcStartDate, CalcEndDate,
    RemittingBankDate, ShouldPaidBalance, PaidBalance, IsPaid, IsManualPaid, IsLock, KftID, KftDetailID, BankType, CreateUserID, CreateTime)
  SELECT g.HouseID, g.CustomerID, g.ChargeItemID, g.ChargeDetailID,
    CASE WHEN ISNULL(cb.BankCardNumber, '') <> '' THEN cb.BankID ELSE i.BankID END,
    CASE WHEN ISNULL(cb.BankCardNumber, '') <> '' THEN cb.BankCardNumber ELSE i.BankCardNumber END,
    g.CalcStartDate, g.CalcEndDate, @RemittingBankDate, g.Balance, 0, 0, 0, 0, 0, 0, 0, @UserID, GETDATE()
  FROM (SELECT HouseID, CustomerID, ChargeItemID, MIN(ID) AS ChargeDetailID, MIN(CalcStartDate) AS CalcStartDate, MAX(CalcEndDate) AS CalcEndDate,
          SUM(Balance) AS Balance FROM #D GROUP BY HouseID, CustomerID, ChargeItemID) g
  LEFT JOIN Wygl_Tenement_CustomerBankInfo cb ON cb.CustomerID = g.CustomerID AND cb.HouseID = g.HouseID
  LEFT JOIN Wygl_Tenement_IndividualInfo i ON i.CustomerID = g.CustomerID
  WHERE ISNULL(cb.BankCardNumber, '') <> '' OR ISNULL(i.BankCardNumber, '') <> ''
  INSERT INTO Wygl_Charge_ChargeRemittingBankDetail (RemittingID, ChargeDetailID)
  SELECT r.ID, d.ID FROM #D d INNER JOIN Wygl_Charge_ChargeRemittingBank r
    ON r.ID > @MaxID AND r.HouseID = d.HouseID AND r.CustomerID = d.CustomerID AND r.ChargeItemID = d.ChargeItemID
  DROP TABLE #D
  DROP TABLE #H
  RETURN 0
END
GO

-- A new batch in status 0; its number is the given prefix and the batch ID. Answers ID and BatNo.
CREATE PROCEDURE Charge_InsertKftRemittingBank
  @HouseID bigint, @SubDate varchar(20), @BatNo varchar(50), @CorpNo varchar(50) = NULL, @FeeItem varchar(50) = NULL,
  @BankNo varchar(50) = NULL, @TotalNum int = 0, @TotalMoney decimal(18,2) = 0, @BankType int = 0, @UserID bigint
AS
BEGIN
  DECLARE @ID bigint, @DBID varchar(20)
  SELECT @DBID = CAST(DBID AS varchar(20)) FROM CRM_HouseInfo WHERE ID = @HouseID
  IF ISNULL(@DBID, '') = '' SELECT TOP 1 @DBID = CAST(DBPartitionID AS varchar(20)) FROM System_Configs
  INSERT INTO Wygl_Charge_KftRemittingBank (BatNo, KStatus, DBID, CreateUserID, totalmoney, totalNum, HouseID, SubDate, CorpNo, FeeItem, BankNo, BankType, CreateTime)
  VALUES (@BatNo, 0, ISNULL(@DBID, '1'), @UserID, @TotalMoney, @TotalNum, @HouseID, @SubDate, @CorpNo, @FeeItem, @BankNo, @BankType, GETDATE())
  SET @ID = SCOPE_IDENTITY()
  UPDATE Wygl_Charge_KftRemittingBank SET BatNo = @BatNo + RIGHT('000000' + CAST(@ID AS varchar(20)), 6) WHERE ID = @ID
  SELECT ID, BatNo FROM Wygl_Charge_KftRemittingBank WHERE ID = @ID
END
GO

-- One debit line of a batch; the open orders of its house and card (of the order @RemittingID's remitting
-- date and item, or already given to the batch) are tied to the line. Answers the line's ID.
CREATE PROCEDURE Charge_InsertKftRemittingBankDetail
  @ID bigint, @Lstno int, @ContractNo varchar(100), @CustBankno varchar(100) = NULL, @CustaccNo varchar(50) = NULL,
  @CustaccName varchar(100) = NULL, @PayMoney decimal(18,2), @RemittingID bigint = 0, @HouseID bigint, @CertificateNo varchar(50) = NULL,
  @ChargeItemID bigint = 0, @CalcDate varchar(30) = NULL, @RemittingBankDate varchar(10) = NULL, @UserID bigint
AS
BEGIN
  DECLARE @DetailID bigint, @BankType int, @Date datetime
  INSERT INTO Wygl_Charge_KftRemittingBankDetail (KftID, Lstno, HouseID, ContractNo, PayMoney, KStatus, CustBankno, CustaccNo, CustaccName,
    CertificateNo, RemittingID, ChargeItemID, CalcDate, RemittingBankDate, CreateUserID, CreateTime)
  VALUES (@ID, @Lstno, @HouseID, @ContractNo, @PayMoney, 0, @CustBankno, @CustaccNo, @CustaccName,
    @CertificateNo, @RemittingID, @ChargeItemID, @CalcDate, @RemittingBankDate, @UserID, GETDATE())
  SET @DetailID = SCOPE_IDENTITY()
  SELECT @BankType = ISNULL(BankType, 0) FROM Wygl_Charge_KftRemittingBank WHERE ID = @ID
  IF ISNULL(@RemittingID, 0) > 0
  BEGIN
    SELECT @Date = RemittingBankDate FROM Wygl_Charge_ChargeRemittingBank WHERE ID = @RemittingID
    UPDATE Wygl_Charge_ChargeRemittingBank SET KftID = @ID, KftDetailID = @DetailID, BankType = @BankType
    WHERE ISNULL(KftID, 0) = 0 AND ISNULL(IsPaid, 0) = 0 AND ISNULL(IsManualPaid, 0) = 0 AND HouseID = @HouseID AND BankCardID = @CustaccNo
      AND RemittingBankDate = @Date AND (ISNULL(@ChargeItemID, 0) = 0 OR ChargeItemID = @ChargeItemID)
  END
  UPDATE Wygl_Charge_ChargeRemittingBank SET KftDetailID = @DetailID
  WHERE KftID = @ID AND ISNULL(KftDetailID, 0) = 0 AND HouseID = @HouseID AND BankCardID = @CustaccNo
  SELECT @DetailID AS ID
END
GO

-- A batch to send: the batch, then its lines with what each bank's message needs. A batch that is
-- missing or cancelled answers its reason alone, with -1.
CREATE PROCEDURE Charge_SearchKftRemittingBankDetail
  @ID bigint
AS
BEGIN
  IF NOT EXISTS (SELECT 1 FROM Wygl_Charge_KftRemittingBank WHERE ID = @ID AND ISNULL(KStatus, 0) <> -1)
  BEGIN
    SELECT '托收单不存在或已撤销' AS Msg
    RETURN -1
  END
  SELECT k.ID, k.BatNo, k.SubDate, k.CorpNo, k.FeeItem, k.BankNo, k.DBID, k.KStatus, k.BankType, k.totalmoney, k.totalNum, k.CreateTime,
    (SELECT MIN(Lstno) FROM Wygl_Charge_KftRemittingBankDetail WHERE KftID = k.ID) AS Lstno
  FROM Wygl_Charge_KftRemittingBank k WHERE k.ID = @ID
  SELECT a.*, h.HouseName, h.PrecinctID, p.HouseName AS PrecinctName, r.CustomerID, c.CustomerName, i.ChargeItemName,
    i.ChargeItemName AS ChargeItem, '0406' AS CommodityType,
    a.CustBankno AS AUTHORITYCODE, a.CustaccNo AS PaymentBankAccount, a.CustaccName AS PaymentAccountName,
    ISNULL(bn.ParamValueName, '') AS PaymentBankName, ISNULL(cb.BankCode, '') AS PaymentLinkNumber,
    a.PayMoney AS RemittingBankMoney, a.PayMoney AS PaymentMoney, a.CalcDate AS PaymentReceivablesDate,
    r.CustomerID AS PaymentCustomerID, c.CustomerName AS PaymentCustomerName, a.HouseID AS PaymentHouseID, h.HouseName AS PaymentHouseName
  FROM Wygl_Charge_KftRemittingBankDetail a
  LEFT JOIN (SELECT KftDetailID, MIN(CustomerID) AS CustomerID, MIN(ChargeItemID) AS ChargeItemID FROM Wygl_Charge_ChargeRemittingBank
             WHERE KftID = @ID GROUP BY KftDetailID) r ON r.KftDetailID = a.ID
  LEFT JOIN CRM_HouseInfo h ON h.ID = a.HouseID
  LEFT JOIN CRM_HouseInfo p ON p.ID = h.PrecinctID
  LEFT JOIN Wygl_Tenement_CustomerInfo c ON c.ID = r.CustomerID
  LEFT JOIN Wygl_Charge_ChargeItem i ON i.ID = CASE WHEN ISNULL(a.ChargeItemID, 0) > 0 THEN a.ChargeItemID ELSE r.ChargeItemID END
  LEFT JOIN Wygl_Tenement_CustomerBankInfo cb ON cb.CustomerID = r.CustomerID AND cb.HouseID = a.HouseID
  LEFT JOIN System_ParamValue bn ON bn.ParamTypeID = '30250025' AND bn.ParamValue = cb.BankID
  WHERE a.KftID = @ID
  ORDER BY a.Lstno
  RETURN 0
END
GO

-- The 光大 batch to send, as Charge_SearchKftRemittingBankDetail gives it.
CREATE PROCEDURE Charge_SearchKftRemittingBankDetail_GD
  @ID bigint
AS
BEGIN
  DECLARE @r int
  EXEC @r = Charge_SearchKftRemittingBankDetail @ID = @ID
  RETURN @r
END
GO

-- A bank's answer on an order. Failure (2) keeps the charges open and marks the order answered; success (3)
-- books the order paid: each of its charges paid in full, with a payment row. An order answered before is left alone.
CREATE PROCEDURE Charge_RemittingBankBackByTrustPay
  @RemittingID bigint, @KftID bigint, @ReceiveMessage varchar(500), @KStatus int, @BankBackBalance decimal(18,2), @BankType int,
  @UserID bigint, @KftDetailID bigint = 0
AS
BEGIN
  IF NOT EXISTS (SELECT 1 FROM Wygl_Charge_ChargeRemittingBank WHERE ID = @RemittingID AND ISNULL(IsPaid, 0) = 0 AND ISNULL(ReceiveMessage, '') = '')
    RETURN 0
  IF @KStatus = 3
  BEGIN
    INSERT INTO Wygl_Charge_ChargePayment (HouseID, PrecinctID, ChargeItemID, ChargeDetailID, SquareTypeID, CustomerID, UserID, SubjectCode, ChargePaid,
      DisCount, TaxRate, RealDoDate, IsDayClosing, IsClosing, IsCanceled, IsEnterAccount)
    SELECT d.HouseID, h.PrecinctID, d.ChargeItemID, d.ID, CAST(@BankType AS varchar(10)), d.CustomerID, @UserID, '300100',
      ISNULL(d.ActualChargeSum, 0) - ISNULL(d.PaidChargeSum, 0), 0, d.TaxRate, GETDATE(), 0, 0, 0, 1
    FROM Wygl_Charge_ChargeRemittingBankDetail b
    INNER JOIN Wygl_Charge_CustomerChargeDetail d ON d.ID = b.ChargeDetailID
    LEFT JOIN CRM_HouseInfo h ON h.ID = d.HouseID
    WHERE b.RemittingID = @RemittingID AND ISNULL(d.IsPaid, 0) = 0
    UPDATE Wygl_Charge_CustomerChargeDetail SET PaidChargeSum = ActualChargeSum, IsPaid = 1, PaidDate = GETDATE()
    WHERE ID IN (SELECT ChargeDetailID FROM Wygl_Charge_ChargeRemittingBankDetail WHERE RemittingID = @RemittingID) AND ISNULL(IsPaid, 0) = 0
    UPDATE Wygl_Charge_ChargeRemittingBank SET IsPaid = 1, PaidBalance = ShouldPaidBalance, BankBackBalance = @BankBackBalance,
      ReceiveMessage = @ReceiveMessage, RemittingUserID = @UserID, RemittingTime = GETDATE()
    WHERE ID = @RemittingID
  END
  ELSE
    UPDATE Wygl_Charge_ChargeRemittingBank SET BankBackBalance = 0, ReceiveMessage = @ReceiveMessage, RemittingRemark = @ReceiveMessage,
      RemittingUserID = @UserID, RemittingTime = GETDATE()
    WHERE ID = @RemittingID
  RETURN 0
END
GO

-- 光大: a bank's answer on a line: the line takes the status, and each of its orders is answered as above.
CREATE PROCEDURE Charge_RemittingBankBackByTrustPay5
  @KftDetailID bigint, @KftID bigint, @ReceiveMessage varchar(500), @KStatus int, @BankBackBalance decimal(18,2), @BankType int, @UserID bigint
AS
BEGIN
  DECLARE @RemittingID bigint
  UPDATE Wygl_Charge_KftRemittingBankDetail SET KStatus = @KStatus, Remark = @ReceiveMessage, UpdateTime = GETDATE(), UpdateUserID = @UserID
  WHERE ID = @KftDetailID
  SET @RemittingID = 0
  WHILE 1 = 1
  BEGIN
    SELECT @RemittingID = MIN(ID) FROM Wygl_Charge_ChargeRemittingBank WHERE KftDetailID = @KftDetailID AND ID > @RemittingID
    IF @RemittingID IS NULL BREAK
    EXEC Charge_RemittingBankBackByTrustPay @RemittingID = @RemittingID, @KftID = @KftID, @ReceiveMessage = @ReceiveMessage, @KStatus = @KStatus,
      @BankBackBalance = @BankBackBalance, @BankType = @BankType, @UserID = @UserID, @KftDetailID = @KftDetailID
  END
  RETURN 0
END
GO

-- KFT's answer on one line of batch @Oseqid (its number): the line takes success (3) or failure (2), and its
-- orders are answered as in Charge_RemittingBankBackByTrustPay.
CREATE PROCEDURE Charge_RemittingBankBack_KFT
  @BankCardID varchar(50), @RemittingBankDate varchar(20), @BankBackBalance varchar(30), @ReceiveMessage varchar(500),
  @Oseqid varchar(50), @Contractno varchar(100), @HouseID varchar(20), @UserID bigint
AS
BEGIN
  DECLARE @KftID bigint, @DetailID bigint, @KStatus int, @RemittingID bigint, @Money decimal(18,2)
  SELECT @KftID = ID FROM Wygl_Charge_KftRemittingBank WHERE BatNo = @Oseqid
  SELECT @DetailID = ID FROM Wygl_Charge_KftRemittingBankDetail WHERE KftID = @KftID AND ContractNo = @Contractno
  IF @DetailID IS NULL
    SELECT @DetailID = ID FROM Wygl_Charge_KftRemittingBankDetail WHERE KftID = @KftID AND CustaccNo = @BankCardID AND HouseID = CAST(@HouseID AS bigint)
  IF @DetailID IS NULL RETURN 0
  SET @KStatus = CASE WHEN @ReceiveMessage LIKE '成功%' THEN 3 ELSE 2 END
  SET @Money = CAST(ISNULL(NULLIF(@BankBackBalance, ''), '0') AS decimal(18,2))
  UPDATE Wygl_Charge_KftRemittingBankDetail SET KStatus = @KStatus, Remark = @ReceiveMessage, UpdateTime = GETDATE(), UpdateUserID = @UserID
  WHERE ID = @DetailID
  UPDATE Wygl_Charge_ChargeRemittingBank SET KftDetailID = @DetailID
  WHERE KftID = @KftID AND ISNULL(KftDetailID, 0) = 0 AND BankCardID = @BankCardID AND HouseID = CAST(@HouseID AS bigint)
  SET @RemittingID = 0
  WHILE 1 = 1
  BEGIN
    SELECT @RemittingID = MIN(ID) FROM Wygl_Charge_ChargeRemittingBank WHERE KftDetailID = @DetailID AND ID > @RemittingID
    IF @RemittingID IS NULL BREAK
    EXEC Charge_RemittingBankBackByTrustPay @RemittingID = @RemittingID, @KftID = @KftID, @ReceiveMessage = @ReceiveMessage, @KStatus = @KStatus,
      @BankBackBalance = @Money, @BankType = 0, @UserID = @UserID, @KftDetailID = @DetailID
  END
  RETURN 0
END
GO

-- Withholding batches of bank @Flag (the agreements' SignType): the open orders of signed cards grouped a precinct,
-- card, house and remitting date into lines of new batches of at most param 30350065/10 lines (2000 when unset).
CREATE PROCEDURE Wygl_Charge_BindDataGroupByTrustPayList
  @HouseID bigint = 0, @HouseName varchar(1000) = NULL, @CalcStartDate varchar(10) = NULL, @CalcEndDate varchar(10) = NULL,
  @RemittingBankBeginDate varchar(10) = NULL, @RemittingBankEndDate varchar(10) = NULL, @ChargeItemID bigint = 0, @BankID int = 0,
  @IsPaidName varchar(100) = NULL, @IsManualPaid int = NULL, @WithholdingUnitID int = 0, @CustomerName varchar(1000) = NULL,
  @BankCardID varchar(1000) = NULL, @CreateUserID bigint = 0, @RemittingUserID bigint = 0, @Flag int, @UserID bigint = 0
AS
BEGIN
  DECLARE @Max int, @KftID bigint, @Day varchar(8), @N int, @G int, @GID bigint, @DetailID bigint
  SELECT @Max = CAST(ParamValue AS int) FROM System_ParamValue WHERE ParamTypeID = '30350065' AND ParamValueID = '10'
  IF ISNULL(@Max, 0) <= 0 SET @Max = 2000
  SET @Day = CONVERT(varchar(8), GETDATE(), 112)
  CREATE TABLE #H (ID bigint)
  IF ISNULL(@HouseID, 0) > 0
  BEGIN
    INSERT INTO #H (ID) VALUES (@HouseID)
    EXEC Wygl_Charge_HouseSubtree
  END
  SELECT a.ID, a.HouseID, a.BankCardID, a.RemittingBankDate, a.ShouldPaidBalance, a.CalcStartDate, a.CalcEndDate, r.PrecinctID,
    cb.BankCardName, cb.Agrmno, cb.CollectionNumber
  INTO #O
  FROM Wygl_Charge_ChargeRemittingBank_View a
  INNER JOIN Wygl_Tenement_CustomerBankInfo cb ON cb.CustomerID = a.CustomerID AND cb.HouseID = a.HouseID
  LEFT JOIN CRM_RoomInfo r ON r.HouseID = a.HouseID
  WHERE ISNULL(a.IsManualPaid, 0) = 0 AND ISNULL(a.KftID, 0) = 0 AND ISNULL(a.IsPaid, 0) = 0 AND ISNULL(a.RemittingRemark, '') = ''
    AND a.ShouldPaidBalance > 0 AND cb.IsSigned = 1 AND ISNULL(cb.Agrmno, '') <> '' AND cb.SignType = CAST(@Flag AS varchar(10))
    AND (ISNULL(@HouseID, 0) = 0 OR a.HouseID IN (SELECT ID FROM #H))
    AND (@HouseName IS NULL OR a.HouseName LIKE '%' + @HouseName + '%')
    AND (@CalcStartDate IS NULL OR a.CalcStartDate >= @CalcStartDate)
    AND (@CalcEndDate IS NULL OR a.CalcEndDate <= @CalcEndDate)
    AND (@RemittingBankBeginDate IS NULL OR a.RemittingBankDate >= @RemittingBankBeginDate)
    AND (@RemittingBankEndDate IS NULL OR a.RemittingBankDate < DATEADD(DAY, 1, CONVERT(datetime, @RemittingBankEndDate)))
    AND (ISNULL(@ChargeItemID, 0) = 0 OR a.ChargeItemID = @ChargeItemID)
    AND (ISNULL(@BankID, 0) = 0 OR a.BankID = @BankID)
    AND (ISNULL(@WithholdingUnitID, 0) = 0 OR cb.WithholdingUnitID = CAST(@WithholdingUnitID AS varchar(20)))
    AND (@CustomerName IS NULL OR a.CustomerName LIKE '%' + @CustomerName + '%')
    AND (@BankCardID IS NULL OR a.BankCardID LIKE '%' + @BankCardID + '%')
  SELECT ROW_NUMBER() OVER (ORDER BY x.PrecinctID, x.BankCardID, x.HouseID) AS G, x.* INTO #G
  FROM (SELECT MAX(PrecinctID) AS PrecinctID, BankCardID, MAX(BankCardName) AS BankCardName, MAX(Agrmno) AS Agrmno,
    MAX(CollectionNumber) AS CollectionNumber, HouseID, RemittingBankDate, SUM(ShouldPaidBalance) AS Money,
    CONVERT(varchar(10), MIN(CalcStartDate), 120) + '至' + CONVERT(varchar(10), MAX(CalcEndDate), 120) AS CalcDate, MAX(ID) AS RemittingID
    FROM #O GROUP BY BankCardID, HouseID, RemittingBankDate) x
  SET @G = 0
  SET @N = @Max
  WHILE 1 = 1
  BEGIN
    SELECT @GID = MIN(G) FROM #G WHERE G > @G
    IF @GID IS NULL BREAK
    SET @G = @GID
    IF @N >= @Max
    BEGIN
      IF @KftID IS NOT NULL
        UPDATE Wygl_Charge_KftRemittingBank SET totalmoney = (SELECT SUM(PayMoney) FROM Wygl_Charge_KftRemittingBankDetail WHERE KftID = @KftID),
          totalNum = (SELECT COUNT(*) FROM Wygl_Charge_KftRemittingBankDetail WHERE KftID = @KftID) WHERE ID = @KftID
      INSERT INTO Wygl_Charge_KftRemittingBank (BatNo, KStatus, DBID, CreateUserID, totalmoney, totalNum, HouseID, SubDate, BankType, CreateTime)
      SELECT @Day, 0, ISNULL((SELECT CAST(DBID AS varchar(20)) FROM CRM_HouseInfo WHERE ID = g.PrecinctID), '1'), @UserID, 0, 0, g.PrecinctID, @Day, @Flag, GETDATE()
      FROM #G g WHERE g.G = @G
      SET @KftID = SCOPE_IDENTITY()
      UPDATE Wygl_Charge_KftRemittingBank SET BatNo = @Day + RIGHT('000000' + CAST(@KftID AS varchar(20)), 6) WHERE ID = @KftID
      SET @N = 0
    END
    SET @N = @N + 1
    INSERT INTO Wygl_Charge_KftRemittingBankDetail (KftID, Lstno, HouseID, ContractNo, PayMoney, KStatus, CustBankno, CustaccNo, CustaccName,
      CertificateNo, RemittingID, ChargeItemID, CalcDate, RemittingBankDate, CreateUserID, CreateTime)
    SELECT @KftID, @N, g.HouseID, LEFT(REPLACE(CAST(NEWID() AS varchar(36)), '-', ''), 16), g.Money, 0, g.Agrmno, g.BankCardID, g.BankCardName,
      g.CollectionNumber, g.RemittingID, 0, g.CalcDate, CONVERT(varchar(10), g.RemittingBankDate, 120), @UserID, GETDATE()
    FROM #G g WHERE g.G = @G
    SET @DetailID = SCOPE_IDENTITY()
    UPDATE Wygl_Charge_ChargeRemittingBank SET KftID = @KftID, KftDetailID = @DetailID, BankType = @Flag
    WHERE ID IN (SELECT o.ID FROM #O o INNER JOIN #G g ON g.BankCardID = o.BankCardID AND g.HouseID = o.HouseID AND g.RemittingBankDate = o.RemittingBankDate
                 WHERE g.G = @G)
  END
  IF @KftID IS NOT NULL
    UPDATE Wygl_Charge_KftRemittingBank SET totalmoney = (SELECT SUM(PayMoney) FROM Wygl_Charge_KftRemittingBankDetail WHERE KftID = @KftID),
      totalNum = (SELECT COUNT(*) FROM Wygl_Charge_KftRemittingBankDetail WHERE KftID = @KftID) WHERE ID = @KftID
  DROP TABLE #G
  DROP TABLE #O
  DROP TABLE #H
  RETURN 0
END
GO

-- A bank file layout of a precinct and bank.
CREATE PROCEDURE Charge_RemittingBankFileSetAdd
  @PrecinctID bigint, @BankID int, @DetailFileName nvarchar(100), @DetailFileStyle nvarchar(200), @TotalFileName nvarchar(100),
  @TotalFileStyle nvarchar(200), @FileType nvarchar(10), @FieldNameList varchar(1000), @FieldValueList varchar(1000), @FieldTypeList varchar(1000),
  @FieldLengthList varchar(1000), @FieldDecimalList varchar(1000), @UserID bigint
AS
BEGIN
  INSERT INTO Wygl_Charge_ChargeRemittingBankFileSet (PrecinctID, BankID, DetailFileName, DetailFileStyle, TotalFileName, TotalFileStyle, FileType,
    FieldNameList, FieldValueList, FieldTypeList, FieldLengthList, FieldDecimalList)
  VALUES (@PrecinctID, @BankID, @DetailFileName, @DetailFileStyle, @TotalFileName, @TotalFileStyle, @FileType,
    @FieldNameList, @FieldValueList, @FieldTypeList, @FieldLengthList, @FieldDecimalList)
  RETURN 0
END
GO

-- A layout changed in place.
CREATE PROCEDURE Charge_RemittingBankFileSetEdit
  @ID bigint, @PrecinctID bigint, @BankID int, @DetailFileName nvarchar(100), @DetailFileStyle nvarchar(200), @TotalFileName nvarchar(100),
  @TotalFileStyle nvarchar(200), @FileType nvarchar(10), @FieldNameList varchar(1000), @FieldValueList varchar(1000), @FieldTypeList varchar(1000),
  @FieldLengthList varchar(1000), @FieldDecimalList varchar(1000), @UserID bigint
AS
BEGIN
  UPDATE Wygl_Charge_ChargeRemittingBankFileSet SET PrecinctID = @PrecinctID, BankID = @BankID, DetailFileName = @DetailFileName,
    DetailFileStyle = @DetailFileStyle, TotalFileName = @TotalFileName, TotalFileStyle = @TotalFileStyle, FileType = @FileType,
    FieldNameList = @FieldNameList, FieldValueList = @FieldValueList, FieldTypeList = @FieldTypeList, FieldLengthList = @FieldLengthList,
    FieldDecimalList = @FieldDecimalList
  WHERE ID = @ID
  RETURN 0
END
GO

-- The day's statement lines of the precinct's merchant against the precinct's orders: a line matches an order of
-- its number and amount. The run ends with status 3 and the unmatched order numbers as its message; they are answered too.
CREATE PROCEDURE Charge_API_VerifyWithBankAccount
  @PrecinctShortName varchar(50), @TransDate varchar(50), @VerifyResultID bigint
AS
BEGIN
  DECLARE @MerchantId varchar(50), @Msg varchar(500)
  SELECT @MerchantId = MerchantId FROM Wygl_Charge_BankAccount_VerifyRecord WHERE ID = @VerifyResultID
  SELECT b.OrderNo, b.TransAmount, o.OrderAmount INTO #V
  FROM Wygl_Charge_BankAccount b
  LEFT JOIN Wygl_Charge_Orders o ON o.OrderNo = b.OrderNo AND o.PrecinctShortName = @PrecinctShortName
  WHERE b.MerchantId = @MerchantId AND b.TransDate = @TransDate
    AND (o.ID IS NULL OR ISNULL(o.OrderAmount, 0) <> ISNULL(b.TransAmount, 0))
  SET @Msg = ISNULL(STUFF((SELECT ',' + ISNULL(OrderNo, '') FROM #V FOR XML PATH('')), 1, 1, ''), '')
  UPDATE Wygl_Charge_BankAccount_VerifyRecord SET EndTime = GETDATE(), VerifyStatus = 3, AbnormalMsg = LEFT(@Msg, 500) WHERE ID = @VerifyResultID
  SELECT OrderNo, TransAmount, OrderAmount FROM #V
  DROP TABLE #V
  RETURN 0
END
GO
