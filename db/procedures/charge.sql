-- Charging: the procedures and functions that the charging classes (WyglClass/src/Charge, src/Equip) call.
-- One meaning of the payment tables, read by receipts, invoices, pushes and banks:
--   Wygl_Charge_CustomerChargeDetail  a receivable (one period of one charge standard of a house and customer); PaidChargeSum grows as
--                                     it is paid, IsPaid = 1 once nothing is owed; FrozenChargeSum holds pre-booked (frozen) payments.
--   Wygl_Charge_ChargePayment         one row a receivable settled by a payment: SubjectCode '300100', ChargePaid > 0, BankBillNo (the
--                                     payment's own serial), TransNo (the payer's trade number), OrderNo; IsEnterAccount 0 = frozen.
--                                     A reversal marks the row IsCanceled = 1 and adds a row of SubjectCode '300125' with the negative
--                                     amount and RefPaymentID = the reversed row.
--   Wygl_Charge_Orders / _Alipay / _AlipayRelation  an order (OrderStatus 0 open, 1 paid, 2 cancelled, 3 refunded), its contracts
--                                     (one a contract number; PayStatus 0 open, 1 paid, 2 cancelled) and the receivables of each contract
--                                     (ChargeDetailID, and ChargePaymentID once paid). A contract number of a receivable is
--                                     CompanyID-ChargeDetailID-n.
-- Amounts owed on a receivable: ISNULL(ActualChargeSum, ChargeSum - Discount) - PaidChargeSum.

-- The tax in an amount of a charge item at the item's rate (a fraction, e.g. 0.06), and the amount without it.
CREATE FUNCTION dbo.F_GetTaxAmount (@ChargeItemID bigint, @Amount decimal(18,2), @BillType varchar(50), @BillCode varchar(50), @BillNum varchar(50), @HouseID varchar(50))
RETURNS TABLE
AS
RETURN (SELECT ISNULL(TaxRate, 0) AS TaxRate, ROUND(@Amount * ISNULL(TaxRate, 0) / (1 + ISNULL(TaxRate, 0)), 2) AS TaxAmount,
          @Amount - ROUND(@Amount * ISNULL(TaxRate, 0) / (1 + ISNULL(TaxRate, 0)), 2) AS NotTaxAmount
        FROM Wygl_Charge_ChargeItem WHERE ID = @ChargeItemID)
GO

-- Receivables not yet paid, filtered as the caller asks; each with its contract number and what is owed.
CREATE PROCEDURE Charge_Calc_BindChargeDetailList @PrecinctId bigint = 0, @CustomerID bigint = 0, @HouseArray varchar(8000) = '',
  @CustomerName varchar(200) = '', @ChargeItemID varchar(20) = '', @IDNumber varchar(50) = '', @LastTable varchar(20) = '1',
  @CollectType varchar(20) = '', @HouseName varchar(2000) = '', @HouseShortName varchar(2000) = '', @PrecinctShortName varchar(200) = '',
  @StartDate varchar(10) = '', @EndDate varchar(10) = '', @BeginChargeDate varchar(10) = '', @EndChargeDate varchar(10) = '', @IsAll int = 0,
  @UserID bigint = 0, @ChargeBundleID bigint = 0, @ChargeItemTypeID varchar(100) = '', @IsTemp int = 0
AS
DECLARE @CompanyID varchar(20)
SELECT @CompanyID = CONVERT(varchar(20), MAX(CompanyID)) FROM System_Company
SELECT c.ID, ISNULL(@CompanyID, '') + '-' + CONVERT(varchar(20), c.ID) + '-0' ContractNo, c.HouseID, h.HouseName, c.CustomerID, t.CustomerName,
  c.ChargeItemID, i.ChargeItemName, c.ChargeID, s.ChargeName, c.CalcStartDate, c.CalcEndDate, c.ShouldChargeDate, c.ChargeSum,
  ISNULL(c.Discount, 0) Discount, ISNULL(c.PaidChargeSum, 0) PaidChargeSum,
  ISNULL(c.ActualChargeSum, ISNULL(c.ChargeSum, 0) - ISNULL(c.Discount, 0)) - ISNULL(c.PaidChargeSum, 0) ShouldPay, ISNULL(c.DelaySum, 0) DelaySum,
  c.TaxRate, c.PrecinctID
FROM Wygl_Charge_CustomerChargeDetail c
LEFT JOIN CRM_HouseInfo h ON h.ID = c.HouseID
LEFT JOIN Wygl_Tenement_CustomerInfo t ON t.ID = c.CustomerID
LEFT JOIN Wygl_Charge_ChargeItem i ON i.ID = c.ChargeItemID
LEFT JOIN Wygl_Charge_ChargeStandard s ON s.ID = c.ChargeID
WHERE ISNULL(c.IsPaid, 0) = 0
  AND ISNULL(c.ActualChargeSum, ISNULL(c.ChargeSum, 0) - ISNULL(c.Discount, 0)) - ISNULL(c.PaidChargeSum, 0) - ISNULL(c.FrozenChargeSum, 0) > 0
  AND (ISNULL(@PrecinctId, 0) = 0 OR c.PrecinctID = @PrecinctId)
  AND (ISNULL(@CustomerID, 0) = 0 OR c.CustomerID = @CustomerID)
  AND (ISNULL(@HouseArray, '') = '' OR c.HouseID IN (SELECT F1 FROM dbo.f_splitstr(@HouseArray, ',')))
  AND (ISNULL(@ChargeItemID, '') = '' OR c.ChargeItemID IN (SELECT F1 FROM dbo.f_splitstr(@ChargeItemID, ',')))
  AND (ISNULL(@CustomerName, '') = '' OR t.CustomerName LIKE '%' + @CustomerName + '%')
  AND (ISNULL(@ChargeItemTypeID, '') = '' OR i.ChargeItemTypeID IN (SELECT F1 FROM dbo.f_splitstr(@ChargeItemTypeID, ',')))
  AND (ISNULL(@StartDate, '') = '' OR c.CalcStartDate >= CONVERT(datetime, @StartDate))
  AND (ISNULL(@EndDate, '') = '' OR c.CalcStartDate <= CONVERT(datetime, @EndDate))
  AND (ISNULL(@BeginChargeDate, '') = '' OR c.ShouldChargeDate >= CONVERT(datetime, @BeginChargeDate))
  AND (ISNULL(@EndChargeDate, '') = '' OR c.ShouldChargeDate <= CONVERT(datetime, @EndChargeDate))
  AND (ISNULL(@IsTemp, 0) = 0 OR c.ChargeSource = 'Temp')
ORDER BY c.HouseID, c.CalcStartDate, c.ID
GO

-- The payment API's list of receivables: the same list.
CREATE PROCEDURE Charge_API_BindChargeDetailList @PrecinctId bigint = 0, @CustomerID bigint = 0, @HouseArray varchar(8000) = '',
  @CustomerName varchar(200) = '', @ChargeItemID varchar(20) = '', @IDNumber varchar(50) = '', @LastTable varchar(20) = '1',
  @CollectType varchar(20) = '', @HouseName varchar(2000) = '', @HouseShortName varchar(2000) = '', @PrecinctShortName varchar(200) = '',
  @StartDate varchar(10) = '', @EndDate varchar(10) = '', @BeginChargeDate varchar(10) = '', @EndChargeDate varchar(10) = '', @IsAll int = 0,
  @UserID bigint = 0, @ChargeBundleID bigint = 0, @ChargeItemTypeID varchar(100) = '', @IsTemp int = 0
AS
EXEC Charge_Calc_BindChargeDetailList @PrecinctId = @PrecinctId, @CustomerID = @CustomerID, @HouseArray = @HouseArray, @CustomerName = @CustomerName,
  @ChargeItemID = @ChargeItemID, @StartDate = @StartDate, @EndDate = @EndDate, @BeginChargeDate = @BeginChargeDate,
  @EndChargeDate = @EndChargeDate, @ChargeItemTypeID = @ChargeItemTypeID, @IsTemp = @IsTemp
GO

-- A payment settles receivables: those listed (@ChargeDetailIDList), else those of the contracts (@ContractNo, comma-separated).
-- Each gets one payment row for what it owes (the discount goes on the first); @IsEnterAccount 0 (pre-booked) freezes the amount
-- instead of paying it. @PreAmount, paid on top, goes into the general prepayment (item 0) of the first receivable's house and customer. Returns 1000 with the payment IDs, 2001 with them when the trade number was settled already, and a negative
-- code with a row giving the reason: -2002 no receivable, -2003 too little paid, -2006 nothing owed.
CREATE PROCEDURE Charge_API_AlipayCharge @OutTradeNo varchar(100) = '', @PrecinctId bigint = 0, @ContractNo varchar(8000) = '',
  @dContractNo varchar(8000) = '', @PayAmount varchar(20) = '0', @BillNo varchar(255) = '', @PayDate varchar(20) = '', @BankBillNo varchar(16) = '',
  @Remark varchar(250) = '', @PreAmount decimal(18,2) = 0, @SquareTypeID varchar(20) = '99', @ChargeDetailIDList varchar(8000) = '',
  @ThirdTransData varchar(8000) = '', @PayChannel int = 0, @PayPosNo varchar(1000) = '', @UserID bigint = 1, @ChargeDiscount decimal(18,2) = 0,
  @DelayDiscount decimal(18,2) = 0, @ChargeDiscountType int = 0, @PayBankName varchar(1000) = '', @PayBankNo varchar(1000) = '',
  @IsEnterAccount int = 1, @ChannelType varchar(250) = '', @TransId varchar(250) = '', @PayOrderId varchar(250) = '', @MerchantFee decimal(18,2) = 0
AS
DECLARE @Details TABLE (ID bigint)
DECLARE @Owed decimal(18,2)
DECLARE @Paid decimal(18,2)
DECLARE @First bigint
DECLARE @Date datetime
DECLARE @House bigint
DECLARE @Customer bigint
SET @ChargeDiscount = ISNULL(@ChargeDiscount, 0)
SET @IsEnterAccount = ISNULL(@IsEnterAccount, 1)
SET @Date = CASE WHEN ISNULL(@PayDate, '') = '' THEN GETDATE() ELSE CONVERT(datetime, @PayDate) END
IF ISNULL(@BillNo, '') <> '' AND EXISTS (SELECT 1 FROM Wygl_Charge_ChargePayment WHERE TransNo = @BillNo AND SubjectCode = '300100' AND IsCanceled = 0)
BEGIN
  SELECT ID ChargePaymentID FROM Wygl_Charge_ChargePayment WHERE TransNo = @BillNo AND SubjectCode = '300100' AND IsCanceled = 0
  RETURN 2001
END
IF ISNULL(@ChargeDetailIDList, '') <> ''
  INSERT INTO @Details (ID) SELECT DISTINCT F1 FROM dbo.f_splitstr(@ChargeDetailIDList, ',') WHERE F1 <> ''
ELSE
  INSERT INTO @Details (ID)
  SELECT DISTINCT r.ChargeDetailID FROM Wygl_Charge_AlipayRelation r
  INNER JOIN Wygl_Charge_Alipay a ON a.ID = r.AlipayID
  WHERE a.ContractNo IN (SELECT F1 FROM dbo.f_splitstr(@ContractNo, ',')) AND r.ChargeDetailID > 0
IF NOT EXISTS (SELECT 1 FROM @Details)
  INSERT INTO @Details (ID)
  SELECT DISTINCT SUBSTRING(F1, CHARINDEX('-', F1) + 1, CHARINDEX('-', F1, CHARINDEX('-', F1) + 1) - CHARINDEX('-', F1) - 1)
  FROM dbo.f_splitstr(@ContractNo, ',') WHERE CHARINDEX('-', F1, CHARINDEX('-', F1) + 1) > 0
IF NOT EXISTS (SELECT 1 FROM @Details d INNER JOIN Wygl_Charge_CustomerChargeDetail c ON c.ID = d.ID)
BEGIN
  SELECT '未找到应收款' Reason
  RETURN -2002
END
SELECT @Owed = SUM(ISNULL(c.ActualChargeSum, ISNULL(c.ChargeSum, 0) - ISNULL(c.Discount, 0)) - ISNULL(c.PaidChargeSum, 0) - ISNULL(c.FrozenChargeSum, 0)),
  @First = MIN(c.ID)
FROM Wygl_Charge_CustomerChargeDetail c INNER JOIN @Details d ON d.ID = c.ID
WHERE ISNULL(c.ActualChargeSum, ISNULL(c.ChargeSum, 0) - ISNULL(c.Discount, 0)) - ISNULL(c.PaidChargeSum, 0) - ISNULL(c.FrozenChargeSum, 0) > 0
IF ISNULL(@Owed, 0) <= 0
BEGIN
  SELECT '应收款已缴清' Reason
  RETURN -2006
END
SET @Paid = CONVERT(decimal(18,2), @PayAmount) - ISNULL(@PreAmount, 0)
IF @Paid + @ChargeDiscount < @Owed
BEGIN
  SELECT '支付金额不足' Reason
  RETURN -2003
END
BEGIN TRANSACTION
INSERT INTO Wygl_Charge_ChargePayment (HouseID, PrecinctID, ChargeItemID, ChargeDetailID, ChargeID, SquareTypeID, CustomerID, UserID, SubjectCode,
  PayBankNo, PayBankName, PayPosNo, ChargePaid, DisCount, TaxRate, TaxAmount, NotTaxAmount, RealDoDate, OperatorDate, BankBillNo, TransNo, OrderNo,
  PayChannel, IsDayClosing, IsClosing, IsCanceled, IsEnterAccount, IsBillInput, IsCheck, DzID, Remark)
SELECT c.HouseID, c.PrecinctID, c.ChargeItemID, c.ID, c.ChargeID, @SquareTypeID, c.CustomerID, @UserID, '300100', @PayBankNo, @PayBankName, @PayPosNo,
  x.Amount, x.Discount, c.TaxRate, ROUND(ISNULL(c.TaxAmount, 0) * x.Amount / CASE WHEN ISNULL(c.ChargeSum, 0) = 0 THEN 1 ELSE c.ChargeSum END, 2),
  x.Amount - ROUND(ISNULL(c.TaxAmount, 0) * x.Amount / CASE WHEN ISNULL(c.ChargeSum, 0) = 0 THEN 1 ELSE c.ChargeSum END, 2),
  @Date, GETDATE(), @BankBillNo, @BillNo, @OutTradeNo, @PayChannel, 0, 0, 0, @IsEnterAccount, 0, 0, 0, @Remark
FROM Wygl_Charge_CustomerChargeDetail c
INNER JOIN (
  SELECT c2.ID, ISNULL(c2.ActualChargeSum, ISNULL(c2.ChargeSum, 0) - ISNULL(c2.Discount, 0)) - ISNULL(c2.PaidChargeSum, 0) - ISNULL(c2.FrozenChargeSum, 0)
      - CASE WHEN c2.ID = @First THEN @ChargeDiscount ELSE 0 END Amount,
    CASE WHEN c2.ID = @First THEN @ChargeDiscount ELSE 0 END Discount
  FROM Wygl_Charge_CustomerChargeDetail c2 INNER JOIN @Details d ON d.ID = c2.ID
  WHERE ISNULL(c2.ActualChargeSum, ISNULL(c2.ChargeSum, 0) - ISNULL(c2.Discount, 0)) - ISNULL(c2.PaidChargeSum, 0) - ISNULL(c2.FrozenChargeSum, 0) > 0
) x ON x.ID = c.ID
IF @@ERROR <> 0 GOTO ERROR_HANDLER
UPDATE Wygl_Charge_CustomerChargeDetail
SET Discount = ISNULL(Discount, 0) + CASE WHEN ID = @First THEN @ChargeDiscount ELSE 0 END,
  ActualChargeSum = ISNULL(ActualChargeSum, ISNULL(ChargeSum, 0) - ISNULL(Discount, 0)) - CASE WHEN ID = @First THEN @ChargeDiscount ELSE 0 END,
  PaidChargeSum = ISNULL(PaidChargeSum, 0) + CASE WHEN @IsEnterAccount = 1 THEN (SELECT SUM(p.ChargePaid) FROM Wygl_Charge_ChargePayment p
    WHERE p.BankBillNo = @BankBillNo AND p.ChargeDetailID = Wygl_Charge_CustomerChargeDetail.ID) ELSE 0 END,
  FrozenChargeSum = ISNULL(FrozenChargeSum, 0) + CASE WHEN @IsEnterAccount = 1 THEN 0 ELSE (SELECT SUM(p.ChargePaid) FROM Wygl_Charge_ChargePayment p
    WHERE p.BankBillNo = @BankBillNo AND p.ChargeDetailID = Wygl_Charge_CustomerChargeDetail.ID) END,
  IsPaid = CASE WHEN @IsEnterAccount = 1 THEN 1 ELSE ISNULL(IsPaid, 0) END,
  PaidDate = CASE WHEN @IsEnterAccount = 1 THEN @Date ELSE PaidDate END
WHERE ID IN (SELECT ChargeDetailID FROM Wygl_Charge_ChargePayment WHERE BankBillNo = @BankBillNo)
IF @@ERROR <> 0 GOTO ERROR_HANDLER
IF ISNULL(@PreAmount, 0) > 0
BEGIN
  SELECT @House = HouseID, @Customer = CustomerID FROM Wygl_Charge_CustomerChargeDetail WHERE ID = @First
  IF NOT EXISTS (SELECT 1 FROM Wygl_Charge_PrePayment WHERE CustomerID = @Customer AND HouseID = @House AND ChargeItemID = 0)
    INSERT INTO Wygl_Charge_PrePayment (CustomerID, HouseID, ChargeItemID, Balance, AddSum, SubtractSum, FrozenHangSum, IsPublic, IsDevelopers)
    VALUES (@Customer, @House, 0, 0, 0, 0, 0, 0, 0)
  INSERT INTO Wygl_Charge_PrePaymentDetail (CustomerID, HouseID, ChargeItemID, SubjectCode, SquareTypeID, OperatorDate, BeforeBalance, OccurBalance,
    AfterBalance, UserID, BillNo, PayBankNo, PayBankName, Remark, IsEnterAccount, IsCanceled, IsDayClosing, IsClosing, PrecinctID)
  SELECT @Customer, @House, 0, '301001', @SquareTypeID, @Date, ISNULL(Balance, 0), @PreAmount, ISNULL(Balance, 0) + @PreAmount, @UserID, @BankBillNo,
    @PayBankNo, @PayBankName, @Remark, 1, 0, 0, 0, (SELECT PrecinctID FROM Wygl_Charge_CustomerChargeDetail WHERE ID = @First)
  FROM Wygl_Charge_PrePayment WHERE CustomerID = @Customer AND HouseID = @House AND ChargeItemID = 0
  UPDATE Wygl_Charge_PrePayment SET Balance = ISNULL(Balance, 0) + @PreAmount, AddSum = ISNULL(AddSum, 0) + @PreAmount
  WHERE CustomerID = @Customer AND HouseID = @House AND ChargeItemID = 0
END
COMMIT TRANSACTION
SELECT ID ChargePaymentID FROM Wygl_Charge_ChargePayment WHERE BankBillNo = @BankBillNo ORDER BY ID
RETURN 1000
ERROR_HANDLER:
ROLLBACK TRANSACTION
SELECT '销账失败' Reason
RETURN -2005
GO

-- A payment of an order (@OutTradeNo): settles the receivables of the order's contracts, then marks the order, its contracts and
-- their receivables paid. A paid order answers 2001 with its payments.
CREATE PROCEDURE Charge_API_AlipayChargeBacth @OutTradeNo varchar(100) = '', @PrecinctId bigint = 0, @ContractNo varchar(8000) = '',
  @dContractNo varchar(8000) = '', @PayAmount varchar(20) = '0', @BillNo varchar(255) = '', @PayDate varchar(20) = '', @BankBillNo varchar(16) = '',
  @Remark varchar(250) = '', @PreAmount decimal(18,2) = 0, @SquareTypeID varchar(20) = '99', @ChargeDetailIDList varchar(8000) = '',
  @ThirdTransData varchar(8000) = '', @PayChannel int = 0, @PayPosNo varchar(1000) = '', @UserID bigint = 1, @ChargeDiscount decimal(18,2) = 0,
  @DelayDiscount decimal(18,2) = 0, @ChargeDiscountType int = 0, @PayBankName varchar(1000) = '', @PayBankNo varchar(1000) = '',
  @IsEnterAccount int = 1, @ChannelType varchar(250) = '', @TransId varchar(250) = '', @PayOrderId varchar(250) = '', @MerchantFee decimal(18,2) = 0
AS
DECLARE @OrderID bigint
DECLARE @List varchar(8000)
DECLARE @rc int
SELECT @OrderID = MAX(ID) FROM Wygl_Charge_Orders WHERE OrderNo = @OutTradeNo
IF @OrderID IS NULL
BEGIN
  SELECT '订单不存在' Reason
  RETURN -2002
END
IF EXISTS (SELECT 1 FROM Wygl_Charge_Orders WHERE ID = @OrderID AND OrderStatus = 1)
BEGIN
  SELECT ID ChargePaymentID FROM Wygl_Charge_ChargePayment WHERE OrderNo = @OutTradeNo AND SubjectCode = '300100' AND IsCanceled = 0
  RETURN 2001
END
SET @List = ''
SELECT @List = @List + CONVERT(varchar(20), r.ChargeDetailID) + ','
FROM Wygl_Charge_AlipayRelation r INNER JOIN Wygl_Charge_Alipay a ON a.ID = r.AlipayID
WHERE a.OrderID = @OrderID AND r.ChargeDetailID > 0
IF @List = ''
BEGIN
  SELECT '订单未关联应收款' Reason
  RETURN -2002
END
EXEC @rc = Charge_API_AlipayCharge @OutTradeNo = @OutTradeNo, @PrecinctId = @PrecinctId, @PayAmount = @PayAmount, @BillNo = @BillNo,
  @PayDate = @PayDate, @BankBillNo = @BankBillNo, @Remark = @Remark, @PreAmount = @PreAmount, @SquareTypeID = @SquareTypeID,
  @ChargeDetailIDList = @List, @PayChannel = @PayChannel, @PayPosNo = @PayPosNo, @UserID = @UserID, @IsEnterAccount = @IsEnterAccount
IF @rc < 0 RETURN @rc
UPDATE Wygl_Charge_Orders SET OrderStatus = 1, PayDate = GETDATE(), BillNo = @BillNo, BankBillNo = @BankBillNo WHERE ID = @OrderID
UPDATE Wygl_Charge_Alipay SET PayStatus = 1, UpdateDate = GETDATE(), BillNo = @BillNo, BankBillNo = @BankBillNo WHERE OrderID = @OrderID
UPDATE Wygl_Charge_AlipayRelation
SET ChargePaymentID = (SELECT MAX(p.ID) FROM Wygl_Charge_ChargePayment p WHERE p.BankBillNo = @BankBillNo
  AND p.ChargeDetailID = Wygl_Charge_AlipayRelation.ChargeDetailID)
WHERE AlipayID IN (SELECT ID FROM Wygl_Charge_Alipay WHERE OrderID = @OrderID)
RETURN @rc
GO

-- The temporary receivables an order carries (contracts with a charge standard and no receivable yet), to be written as receivables.
CREATE PROCEDURE Charge_API_AlipayChargeTemp @OrderNo varchar(100)
AS
SELECT a.OrderID, r.ID AlipayRelationID, a.ID AlipayID, r.PrecinctID, a.PrecinctShortName, a.PayType, a.HouseID, a.CustomerID, a.Balance, a.ChargeID,
  a.CalcStartDate, a.CalcEndDate, ISNULL(a.IsSplit, 0) IsSplit, a.Remark, a.UserID
FROM Wygl_Charge_Alipay a
INNER JOIN Wygl_Charge_Orders o ON o.ID = a.OrderID
INNER JOIN Wygl_Charge_AlipayRelation r ON r.AlipayID = a.ID
WHERE o.OrderNo = @OrderNo AND ISNULL(a.ChargeID, 0) > 0 AND ISNULL(r.ChargeDetailID, 0) = 0
GO

-- A new open order over the given contracts; a contract not yet known is taken as CompanyID-ChargeDetailID-n. -1: the order exists.
CREATE PROCEDURE Charge_API_AddOrder @PrecinctShortName varchar(200) = '', @ContractNos varchar(8000) = '', @OrderNo varchar(100),
  @SubjectName varchar(8000) = '', @OrderAddress varchar(200) = '', @OrderAmount decimal(18,2) = 0, @PayType tinyint = 0, @PartnerAccount varchar(1000) = ''
AS
DECLARE @OrderID bigint
IF EXISTS (SELECT 1 FROM Wygl_Charge_Orders WHERE OrderNo = @OrderNo)
BEGIN
  SELECT '订单号已存在' Reason
  RETURN -1
END
INSERT INTO Wygl_Charge_Orders (OrderNo, OrderAmount, PrecinctShortName, OrderStatus, OrderType, OrderTime, ContractNos, SubjectName, OrderAddress,
  PayType, PartnerAccount)
VALUES (@OrderNo, @OrderAmount, @PrecinctShortName, 0, @PayType, GETDATE(), @ContractNos, @SubjectName, @OrderAddress, @PayType, @PartnerAccount)
SET @OrderID = SCOPE_IDENTITY()
UPDATE Wygl_Charge_Alipay SET OrderID = @OrderID, UpdateDate = GETDATE(), PayStatus = 0
WHERE ContractNo IN (SELECT F1 FROM dbo.f_splitstr(@ContractNos, ',')) AND ISNULL(PayStatus, 0) <> 1
INSERT INTO Wygl_Charge_Alipay (OrderID, ContractNo, PrecinctShortName, PayType, UpdateDate, PayStatus)
SELECT @OrderID, F1, @PrecinctShortName, @PayType, GETDATE(), 0 FROM dbo.f_splitstr(@ContractNos, ',')
WHERE F1 <> '' AND F1 NOT IN (SELECT ContractNo FROM Wygl_Charge_Alipay WHERE OrderID = @OrderID)
INSERT INTO Wygl_Charge_AlipayRelation (AlipayID, PrecinctID, ChargeDetailID, ShouldChargeDate)
SELECT a.ID, c.PrecinctID, c.ID, CONVERT(varchar(10), c.ShouldChargeDate, 120)
FROM Wygl_Charge_Alipay a
INNER JOIN Wygl_Charge_CustomerChargeDetail c ON CHARINDEX('-', a.ContractNo, CHARINDEX('-', a.ContractNo) + 1) > 0
  AND CONVERT(varchar(20), c.ID) = SUBSTRING(a.ContractNo, CHARINDEX('-', a.ContractNo) + 1,
    CHARINDEX('-', a.ContractNo, CHARINDEX('-', a.ContractNo) + 1) - CHARINDEX('-', a.ContractNo) - 1)
WHERE a.OrderID = @OrderID AND NOT EXISTS (SELECT 1 FROM Wygl_Charge_AlipayRelation r WHERE r.AlipayID = a.ID)
UPDATE Wygl_Charge_Alipay
SET HouseID = (SELECT MAX(c.HouseID) FROM Wygl_Charge_AlipayRelation r INNER JOIN Wygl_Charge_CustomerChargeDetail c ON c.ID = r.ChargeDetailID
    WHERE r.AlipayID = Wygl_Charge_Alipay.ID),
  CustomerID = (SELECT MAX(c.CustomerID) FROM Wygl_Charge_AlipayRelation r INNER JOIN Wygl_Charge_CustomerChargeDetail c ON c.ID = r.ChargeDetailID
    WHERE r.AlipayID = Wygl_Charge_Alipay.ID)
WHERE OrderID = @OrderID AND HouseID IS NULL
UPDATE Wygl_Charge_Orders
SET HouseID = (SELECT MAX(HouseID) FROM Wygl_Charge_Alipay WHERE OrderID = @OrderID),
  CustomerID = (SELECT MAX(CustomerID) FROM Wygl_Charge_Alipay WHERE OrderID = @OrderID)
WHERE ID = @OrderID
SELECT @OrderID OrderID
RETURN 1
GO

-- A message to a user's mobile inbox.
CREATE PROCEDURE System_MobileMsgAdd @Title nvarchar(200), @Content nvarchar(4000), @PushDate varchar(30), @UserID bigint
AS
INSERT INTO System_MobileMsg (Title, Content, PushDate, UserID, IsRead) VALUES (@Title, @Content, CONVERT(datetime, @PushDate), @UserID, 0)
RETURN 1
GO

-- Paid payments for printing: by trade number, house or customer name, pay-date range; one page (@RecordCount rows, page @CurIndex)
-- unless @IsAll = 1.
CREATE PROCEDURE Charge_API_ChargeResult @BillNo varchar(100) = '', @HouseID bigint = 0, @HouseShortName varchar(1000) = '', @HouseName nvarchar(1000) = '',
  @CustomerName varchar(200) = '', @PayBeginDate varchar(10) = '', @PayEndDate varchar(10) = '', @RecordCount int = 0, @IsAll int = 0, @CurIndex int = 0,
  @PrecinctShortName varchar(200) = '', @PayTypeName varchar(200) = ''
AS
SELECT * FROM (
  SELECT ROW_NUMBER() OVER (ORDER BY p.ID) RowNo, p.ID ChargePaymentID, p.TransNo BillNo, p.BankBillNo, p.OrderNo, p.HouseID, h.HouseName, p.CustomerID,
    t.CustomerName, p.ChargeItemID, i.ChargeItemName, p.ChargeDetailID, c.CalcStartDate, c.CalcEndDate, p.ChargePaid, p.DisCount, p.RealDoDate,
    p.SquareTypeID
  FROM Wygl_Charge_ChargePayment p
  LEFT JOIN Wygl_Charge_CustomerChargeDetail c ON c.ID = p.ChargeDetailID
  LEFT JOIN CRM_HouseInfo h ON h.ID = p.HouseID
  LEFT JOIN Wygl_Tenement_CustomerInfo t ON t.ID = p.CustomerID
  LEFT JOIN Wygl_Charge_ChargeItem i ON i.ID = p.ChargeItemID
  WHERE p.SubjectCode = '300100' AND p.IsCanceled = 0
    AND (ISNULL(@BillNo, '') = '' OR p.TransNo = @BillNo OR p.BankBillNo = @BillNo OR p.OrderNo = @BillNo)
    AND (ISNULL(@HouseID, 0) = 0 OR p.HouseID = @HouseID)
    AND (ISNULL(@CustomerName, '') = '' OR t.CustomerName LIKE '%' + @CustomerName + '%')
    AND (ISNULL(@PayBeginDate, '') = '' OR p.RealDoDate >= CONVERT(datetime, @PayBeginDate))
    AND (ISNULL(@PayEndDate, '') = '' OR p.RealDoDate < DATEADD(d, 1, CONVERT(datetime, @PayEndDate)))
) x
WHERE @IsAll = 1 OR ISNULL(@RecordCount, 0) = 0 OR x.RowNo > @RecordCount * @CurIndex AND x.RowNo <= @RecordCount * (@CurIndex + 1)
ORDER BY x.RowNo
GO

-- A line of the payer's check file: a trade not yet settled here is settled now (its contract); the check date moves on.
CREATE PROCEDURE Charge_API_AlipayCheckCharge @ContractNo varchar(100), @PayAmount decimal(18,2), @BillNo varchar(255), @PayDate varchar(20),
  @BankBillNo varchar(20)
AS
DECLARE @Amount varchar(20)
DECLARE @Serial varchar(16)
DECLARE @rc int
SET @rc = 2001
IF NOT EXISTS (SELECT 1 FROM Wygl_Charge_ChargePayment WHERE TransNo = @BillNo AND SubjectCode = '300100' AND IsCanceled = 0)
BEGIN
  SET @Amount = CONVERT(varchar(20), @PayAmount)
  SET @Serial = LEFT(@BankBillNo, 16)
  EXEC @rc = Charge_API_AlipayCharge @ContractNo = @ContractNo, @PayAmount = @Amount, @BillNo = @BillNo, @PayDate = @PayDate, @BankBillNo = @Serial,
    @Remark = 'TRADE_SUCCESS'
END
IF EXISTS (SELECT 1 FROM Wygl_Charge_AlipayCheck)
  UPDATE Wygl_Charge_AlipayCheck SET LastCheckFileDate = CONVERT(datetime, @PayDate) WHERE LastCheckFileDate < CONVERT(datetime, @PayDate)
ELSE
  INSERT INTO Wygl_Charge_AlipayCheck (LastCheckFileDate) VALUES (CONVERT(datetime, @PayDate))
RETURN @rc
GO

-- Prepayment balances of a house and/or customer, by item.
CREATE PROCEDURE Charge_API_GetPrePayment @HouseID bigint = 0, @CustomerID bigint = 0, @HouseName varchar(1000) = '', @HouseShortName varchar(1000) = '',
  @PrecinctID bigint = 0
AS
SELECT p.ID, p.CustomerID, t.CustomerName, p.HouseID, h.HouseName, p.ChargeItemID, i.ChargeItemName, ISNULL(p.Balance, 0) Balance
FROM Wygl_Charge_PrePayment p
LEFT JOIN CRM_HouseInfo h ON h.ID = p.HouseID
LEFT JOIN Wygl_Tenement_CustomerInfo t ON t.ID = p.CustomerID
LEFT JOIN Wygl_Charge_ChargeItem i ON i.ID = p.ChargeItemID
WHERE (ISNULL(@HouseID, 0) = 0 OR p.HouseID = @HouseID) AND (ISNULL(@CustomerID, 0) = 0 OR p.CustomerID = @CustomerID)
  AND (ISNULL(@PrecinctID, 0) = 0 OR h.PrecinctID = @PrecinctID OR p.HouseID = @PrecinctID)
  AND (ISNULL(@HouseID, 0) > 0 OR ISNULL(@CustomerID, 0) > 0 OR ISNULL(@PrecinctID, 0) > 0)
ORDER BY p.HouseID, p.ChargeItemID
GO

-- Money paid into prepayment through the API: a detail row (subject 301001) and the balance of the customer's house and item.
CREATE PROCEDURE Charge_API_SavePrePayment @HouseID bigint, @CustomerID bigint, @ChargeItemID bigint, @Balance decimal(18,2), @Remark varchar(250) = '',
  @BillNo varchar(255) = '', @HouseShortName varchar(1000) = '', @SquareTypeID int = 0, @PayBankName varchar(1000) = '', @PayBankNo varchar(1000) = '',
  @UserID bigint = 0, @PayPosNo varchar(1000) = ''
AS
DECLARE @Before decimal(18,2)
DECLARE @ID bigint
IF ISNULL(@Balance, 0) <= 0
BEGIN
  SELECT '金额必须大于0' Reason
  RETURN -1
END
IF NOT EXISTS (SELECT 1 FROM Wygl_Charge_PrePayment WHERE CustomerID = @CustomerID AND HouseID = @HouseID AND ChargeItemID = @ChargeItemID)
  INSERT INTO Wygl_Charge_PrePayment (CustomerID, HouseID, ChargeItemID, Balance, AddSum, SubtractSum, FrozenHangSum, IsPublic, IsDevelopers)
  VALUES (@CustomerID, @HouseID, @ChargeItemID, 0, 0, 0, 0, 0, 0)
SELECT @Before = ISNULL(Balance, 0) FROM Wygl_Charge_PrePayment WHERE CustomerID = @CustomerID AND HouseID = @HouseID AND ChargeItemID = @ChargeItemID
INSERT INTO Wygl_Charge_PrePaymentDetail (CustomerID, HouseID, ChargeItemID, SubjectCode, SquareTypeID, OperatorDate, BeforeBalance, OccurBalance,
  AfterBalance, UserID, BillNo, PayBankNo, PayBankName, Remark, IsEnterAccount, IsCanceled, IsDayClosing, IsClosing, PrecinctID)
SELECT @CustomerID, @HouseID, @ChargeItemID, '301001', CONVERT(varchar(50), @SquareTypeID), GETDATE(), @Before, @Balance, @Before + @Balance, @UserID,
  @BillNo, @PayBankNo, @PayBankName, @Remark, 1, 0, 0, 0, h.PrecinctID
FROM (SELECT MAX(PrecinctID) PrecinctID FROM CRM_HouseInfo WHERE ID = @HouseID) h
SET @ID = SCOPE_IDENTITY()
UPDATE Wygl_Charge_PrePayment SET Balance = ISNULL(Balance, 0) + @Balance, AddSum = ISNULL(AddSum, 0) + @Balance
WHERE CustomerID = @CustomerID AND HouseID = @HouseID AND ChargeItemID = @ChargeItemID
SELECT @ID ID
RETURN 1
GO

-- Reverses the payments of a contract (@ContractNo) or an order (@OrderNo): each gets a '300125' row with the negative amount, is marked
-- cancelled, and its receivable owes the amount again. Refused (-3, with the reason) when a payment is closed, checked or invoiced.
CREATE PROCEDURE Charge_API_ChargeCancel @ContractNo varchar(100) = '', @OrderNo varchar(100) = '', @UserID bigint = 1
AS
DECLARE @Pay TABLE (ID bigint)
IF ISNULL(@OrderNo, '') <> ''
  INSERT INTO @Pay (ID) SELECT ID FROM Wygl_Charge_ChargePayment WHERE OrderNo = @OrderNo AND SubjectCode = '300100' AND IsCanceled = 0
ELSE
  INSERT INTO @Pay (ID)
  SELECT p.ID FROM Wygl_Charge_ChargePayment p
  INNER JOIN Wygl_Charge_AlipayRelation r ON r.ChargePaymentID = p.ID
  INNER JOIN Wygl_Charge_Alipay a ON a.ID = r.AlipayID
  WHERE a.ContractNo = @ContractNo AND p.IsCanceled = 0
IF NOT EXISTS (SELECT 1 FROM @Pay)
BEGIN
  SELECT '未找到缴款记录' Reason
  RETURN -2
END
IF EXISTS (SELECT 1 FROM Wygl_Charge_ChargePayment p INNER JOIN @Pay x ON x.ID = p.ID
  WHERE ISNULL(p.IsDayClosing, 0) = 1 OR ISNULL(p.IsClosing, 0) = 1 OR ISNULL(p.IsCheck, 0) = 1 OR ISNULL(p.BillNo, '') <> '' OR ISNULL(p.DzID, 0) > 0)
BEGIN
  SELECT '缴款已日结、交账或开票，不能取消' Reason
  RETURN -3
END
BEGIN TRANSACTION
INSERT INTO Wygl_Charge_ChargePayment (HouseID, PrecinctID, ChargeItemID, ChargeDetailID, ChargeID, SquareTypeID, CustomerID, UserID, SubjectCode,
  PayBankNo, ChargePaid, DisCount, TaxRate, TaxAmount, NotTaxAmount, RealDoDate, OperatorDate, BankBillNo, TransNo, OrderNo, IsDayClosing, IsClosing,
  IsCanceled, IsEnterAccount, IsBillInput, IsCheck, DzID, RefPaymentID, Remark)
SELECT p.HouseID, p.PrecinctID, p.ChargeItemID, p.ChargeDetailID, p.ChargeID, p.SquareTypeID, p.CustomerID, @UserID, '300125', p.PayBankNo, -p.ChargePaid,
  -p.DisCount, p.TaxRate, -p.TaxAmount, -p.NotTaxAmount, GETDATE(), GETDATE(), p.BankBillNo, p.TransNo, p.OrderNo, 0, 0, 0, p.IsEnterAccount, 0, 0, 0,
  p.ID, '取消缴费'
FROM Wygl_Charge_ChargePayment p INNER JOIN @Pay x ON x.ID = p.ID
IF @@ERROR <> 0 GOTO ERROR_HANDLER
UPDATE Wygl_Charge_CustomerChargeDetail
SET PaidChargeSum = ISNULL(PaidChargeSum, 0) - ISNULL((SELECT SUM(p.ChargePaid) FROM Wygl_Charge_ChargePayment p INNER JOIN @Pay x ON x.ID = p.ID
    WHERE p.ChargeDetailID = Wygl_Charge_CustomerChargeDetail.ID AND p.IsEnterAccount = 1), 0),
  FrozenChargeSum = ISNULL(FrozenChargeSum, 0) - ISNULL((SELECT SUM(p.ChargePaid) FROM Wygl_Charge_ChargePayment p INNER JOIN @Pay x ON x.ID = p.ID
    WHERE p.ChargeDetailID = Wygl_Charge_CustomerChargeDetail.ID AND p.IsEnterAccount = 0), 0),
  Discount = ISNULL(Discount, 0) - ISNULL((SELECT SUM(p.DisCount) FROM Wygl_Charge_ChargePayment p INNER JOIN @Pay x ON x.ID = p.ID
    WHERE p.ChargeDetailID = Wygl_Charge_CustomerChargeDetail.ID), 0),
  ActualChargeSum = ISNULL(ActualChargeSum, ISNULL(ChargeSum, 0) - ISNULL(Discount, 0)) + ISNULL((SELECT SUM(p.DisCount) FROM Wygl_Charge_ChargePayment p
    INNER JOIN @Pay x ON x.ID = p.ID WHERE p.ChargeDetailID = Wygl_Charge_CustomerChargeDetail.ID), 0),
  IsPaid = 0, PaidDate = NULL
WHERE ID IN (SELECT p.ChargeDetailID FROM Wygl_Charge_ChargePayment p INNER JOIN @Pay x ON x.ID = p.ID)
IF @@ERROR <> 0 GOTO ERROR_HANDLER
UPDATE Wygl_Charge_ChargePayment SET IsCanceled = 1 WHERE ID IN (SELECT ID FROM @Pay)
UPDATE Wygl_Charge_Alipay SET PayStatus = 2, UpdateDate = GETDATE()
WHERE ID IN (SELECT r.AlipayID FROM Wygl_Charge_AlipayRelation r INNER JOIN @Pay x ON x.ID = r.ChargePaymentID)
UPDATE Wygl_Charge_Orders SET OrderStatus = 3 WHERE ISNULL(@OrderNo, '') <> '' AND OrderNo = @OrderNo
COMMIT TRANSACTION
RETURN 1
ERROR_HANDLER:
ROLLBACK TRANSACTION
SELECT '取消失败' Reason
RETURN -1
GO

-- Cancels an open order (status 2) and its contracts; a paid order is refused (-1).
CREATE PROCEDURE Charge_API_ChargeOrderCancel @OrderNo varchar(100)
AS
IF NOT EXISTS (SELECT 1 FROM Wygl_Charge_Orders WHERE OrderNo = @OrderNo AND ISNULL(OrderStatus, 0) = 0)
BEGIN
  SELECT '订单不存在或已支付' Reason
  RETURN -1
END
UPDATE Wygl_Charge_Alipay SET PayStatus = 2, UpdateDate = GETDATE()
WHERE OrderID IN (SELECT ID FROM Wygl_Charge_Orders WHERE OrderNo = @OrderNo)
UPDATE Wygl_Charge_Orders SET OrderStatus = 2 WHERE OrderNo = @OrderNo
RETURN 1
GO

-- Orders of a house (or room) or customer, newest first, one page.
CREATE PROCEDURE Charge_API_ChargeOrderList @RoomID bigint = 0, @HouseID bigint = 0, @CustomerID varchar(50) = '', @StartDate varchar(10) = '',
  @EndDate varchar(10) = '', @PrecinctShortName varchar(500) = '', @HouseShortName varchar(1000) = '', @KeyWord varchar(500) = '', @OrderStatus int = -1,
  @DeviceType int = 0, @PageIndex int = 1, @PageSize int = 0
AS
SELECT * FROM (
  SELECT ROW_NUMBER() OVER (ORDER BY o.ID DESC) RowNo, o.ID, o.OrderNo, o.OrderAmount, o.OrderStatus, o.OrderType, o.OrderTime, o.PayDate, o.SubjectName,
    o.OrderAddress, o.HouseID, o.CustomerID, o.PrecinctShortName
  FROM Wygl_Charge_Orders o
  WHERE (ISNULL(@HouseID, 0) = 0 AND ISNULL(@RoomID, 0) = 0 OR o.HouseID IN (@HouseID, @RoomID))
    AND (ISNULL(@CustomerID, '') = '' OR CONVERT(varchar(50), o.CustomerID) = @CustomerID)
    AND (ISNULL(@OrderStatus, -1) < 0 OR o.OrderStatus = @OrderStatus)
    AND (ISNULL(@StartDate, '') = '' OR o.OrderTime >= CONVERT(datetime, @StartDate))
    AND (ISNULL(@EndDate, '') = '' OR o.OrderTime < DATEADD(d, 1, CONVERT(datetime, @EndDate)))
    AND (ISNULL(@KeyWord, '') = '' OR o.OrderNo LIKE '%' + @KeyWord + '%' OR o.SubjectName LIKE '%' + @KeyWord + '%')
) x
WHERE ISNULL(@PageSize, 0) = 0 OR x.RowNo > @PageSize * (CASE WHEN @PageIndex > 0 THEN @PageIndex - 1 ELSE 0 END)
  AND x.RowNo <= @PageSize * (CASE WHEN @PageIndex > 0 THEN @PageIndex ELSE 1 END)
ORDER BY x.RowNo
GO

-- The payments of an order (or of listed receivables or payments), each with what invoicing needs.
CREATE PROCEDURE Charge_API_ChargeOrderDetailSearch @UserID bigint = 0, @ChargeDetailID bigint = 0, @OrderNo varchar(1000) = '',
  @ChargeDetailIDList varchar(8000) = '', @ChargePaymentIDList varchar(8000) = ''
AS
SELECT ISNULL(p.OrderNo, '') OrderNo, p.ID ChargePaymentID, p.ChargeDetailID, p.HouseID, h.HouseName, p.CustomerID, t.CustomerName, p.ChargeItemID,
  i.ChargeItemName, p.ChargePaid, p.DisCount, p.TaxRate, p.TaxAmount, p.NotTaxAmount, ISNULL(p.BillNo, '') BillNo, ISNULL(p.DzID, 0) DzID,
  CASE WHEN ISNULL(p.BillNo, '') = '' AND ISNULL(p.DzID, 0) = 0 AND p.IsCanceled = 0 THEN 1 ELSE 0 END IsCanBill,
  CONVERT(varchar(10), c.CalcStartDate, 120) CalcStartDate, CONVERT(varchar(10), c.CalcEndDate, 120) CalcEndDate, p.RealDoDate,
  u.UserName SKRUserName, u.UserName FHRUserName, u.UserName KPRUserName
FROM Wygl_Charge_ChargePayment p
LEFT JOIN Wygl_Charge_CustomerChargeDetail c ON c.ID = p.ChargeDetailID
LEFT JOIN CRM_HouseInfo h ON h.ID = p.HouseID
LEFT JOIN Wygl_Tenement_CustomerInfo t ON t.ID = p.CustomerID
LEFT JOIN Wygl_Charge_ChargeItem i ON i.ID = p.ChargeItemID
LEFT JOIN System_Users u ON u.UserID = p.UserID
WHERE p.SubjectCode = '300100' AND p.IsCanceled = 0
  AND (ISNULL(@OrderNo, '') <> '' AND p.OrderNo = @OrderNo
    OR ISNULL(@ChargeDetailID, 0) > 0 AND p.ChargeDetailID = @ChargeDetailID
    OR ISNULL(@ChargeDetailIDList, '') <> '' AND p.ChargeDetailID IN (SELECT F1 FROM dbo.f_splitstr(@ChargeDetailIDList, ','))
    OR ISNULL(@ChargePaymentIDList, '') <> '' AND p.ID IN (SELECT F1 FROM dbo.f_splitstr(@ChargePaymentIDList, ',')))
ORDER BY p.ID
GO

-- The payments of an order not yet invoiced.
CREATE PROCEDURE Charge_API_ChargeOrderBill @OrderNo varchar(100)
AS
SELECT p.ID ChargePaymentID, p.OrderNo, p.ChargeDetailID, p.ChargeItemID, p.ChargePaid, p.TaxRate, p.TaxAmount, p.NotTaxAmount, p.HouseID, p.CustomerID
FROM Wygl_Charge_ChargePayment p
WHERE p.OrderNo = @OrderNo AND p.SubjectCode = '300100' AND p.IsCanceled = 0 AND ISNULL(p.BillNo, '') = '' AND ISNULL(p.DzID, 0) = 0
ORDER BY p.ID
GO

-- The charge standards of a house (by ID or name), with item and price; @TypeID > 0 keeps one item type.
CREATE PROCEDURE Charge_API_QueryChargeItem @HouseID bigint = 0, @HouseName varchar(1000) = '', @UserID bigint = 0, @TypeID int = 0,
  @LastSyncDateTime varchar(30) = '', @MainDataCode varchar(1000) = ''
AS
SELECT hs.ID HouseChargeID, hs.HouseID, h.HouseName, hs.ChargeID, s.ChargeName, s.ChargeItemID, i.ChargeItemName, i.ChargeItemTypeID,
  ISNULL(hs.Price, s.Price) Price, hs.BeginDate, hs.EndDate
FROM Wygl_Charge_HouseChargeStandard hs
INNER JOIN CRM_HouseInfo h ON h.ID = hs.HouseID
INNER JOIN Wygl_Charge_ChargeStandard s ON s.ID = hs.ChargeID
LEFT JOIN Wygl_Charge_ChargeItem i ON i.ID = s.ChargeItemID
WHERE (ISNULL(@HouseID, 0) > 0 AND hs.HouseID = @HouseID OR ISNULL(@HouseID, 0) = 0 AND h.HouseName = @HouseName
    OR ISNULL(@MainDataCode, '') <> '' AND h.MainDataCode = @MainDataCode)
  AND (ISNULL(@TypeID, 0) = 0 OR i.ChargeItemTypeID = CONVERT(varchar(10), @TypeID))
ORDER BY hs.ID
GO

-- The charge standards of an item with their prices (the rules a house of the precinct is charged by).
CREATE PROCEDURE Charge_API_GetRuleByHouse @PrecinctID bigint = 0, @DataType int = 0, @ChargeItemID bigint = 0
AS
SELECT s.ID ChargeID, s.ChargeName, s.ChargeItemID, i.ChargeItemName, s.Price
FROM Wygl_Charge_ChargeStandard s
LEFT JOIN Wygl_Charge_ChargeItem i ON i.ID = s.ChargeItemID
WHERE s.ChargeItemID = @ChargeItemID
ORDER BY s.ID
GO

-- A temporary receivable (ChargeSource 'Temp') of a house's standard: -1001 unknown standard, -1002 unknown house. With @IsSplit = 1 a
-- period over several months becomes one receivable a month (the sum shared by days, the last taking what is left). With @IsOrder = 1
-- they are left open for an order and returned (ChargeDetailIDList, ShouldPay, DelayShouldPay, ShouldChargeDate); otherwise paid at once.
CREATE PROCEDURE Charge_API_ChargePaymentTempAdd @HouseID bigint, @CustomerID bigint = 0, @ChargeID bigint, @ShouldChargeDate varchar(10) = '',
  @CalcStartDate varchar(10) = '', @CalcEndDate varchar(10) = '', @OperatorDate varchar(10) = '', @ChargeSum money = 0, @UserID bigint = 0,
  @BillNumber varchar(360) = '', @SquareTypeID int = 1, @Remark varchar(360) = '', @IsOrder int = 0, @IsSplit int = 0, @CustomerName varchar(1000) = '',
  @HouseShortName varchar(1000) = '', @PayBankName varchar(1000) = '', @PayBankNo varchar(1000) = '', @ServicesID bigint = 0, @PayPosNo varchar(1000) = ''
AS
DECLARE @Parts TABLE (N int, StartDate datetime, EndDate datetime, Amount decimal(18,2), ID bigint)
DECLARE @Start datetime
DECLARE @End datetime
DECLARE @From datetime
DECLARE @To datetime
DECLARE @Days int
DECLARE @n int
DECLARE @Left decimal(18,2)
DECLARE @Part decimal(18,2)
DECLARE @List varchar(8000)
DECLARE @Serial varchar(16)
DECLARE @Amount varchar(20)
DECLARE @Square varchar(20)
DECLARE @rc int
IF NOT EXISTS (SELECT 1 FROM Wygl_Charge_ChargeStandard WHERE ID = @ChargeID) RETURN -1001
IF NOT EXISTS (SELECT 1 FROM CRM_HouseInfo WHERE ID = @HouseID) RETURN -1002
SET @Start = CONVERT(datetime, @CalcStartDate)
SET @End = CONVERT(datetime, @CalcEndDate)
SET @Days = DATEDIFF(d, @Start, @End) + 1
SET @Left = @ChargeSum
SET @From = @Start
SET @n = 0
WHILE ISNULL(@IsSplit, 0) = 1 AND DATEDIFF(m, @From, @End) > 0
BEGIN
  SET @To = DATEADD(d, -DAY(@From), DATEADD(m, 1, @From))
  SET @Part = ROUND(@ChargeSum * (DATEDIFF(d, @From, @To) + 1) / @Days, 2)
  INSERT INTO @Parts (N, StartDate, EndDate, Amount) VALUES (@n, @From, @To, @Part)
  SET @Left = @Left - @Part
  SET @From = DATEADD(d, 1, @To)
  SET @n = @n + 1
END
INSERT INTO @Parts (N, StartDate, EndDate, Amount) VALUES (@n, @From, @End, @Left)
SET @n = 0
WHILE EXISTS (SELECT 1 FROM @Parts WHERE N = @n)
BEGIN
  INSERT INTO Wygl_Charge_CustomerChargeDetail (HouseID, CustomerID, ChargeID, ChargeItemID, PrecinctID, ShouldChargeDate, CalcStartDate, CalcEndDate,
    ChargeSum, Discount, ActualChargeSum, PaidChargeSum, FrozenChargeSum, DelaySum, IsPaid, IsCheck, ChargeSource, Remark, ServicesID, TaxRate, TaxAmount,
    NotTaxAmount)
  SELECT @HouseID, @CustomerID, @ChargeID, s.ChargeItemID, h.PrecinctID, CONVERT(datetime, @ShouldChargeDate), p.StartDate, p.EndDate, p.Amount, 0, p.Amount,
    0, 0, 0, 0, 1, 'Temp', @Remark, CONVERT(varchar(50), @ServicesID), ISNULL(i.TaxRate, 0),
    ROUND(p.Amount * ISNULL(i.TaxRate, 0) / (1 + ISNULL(i.TaxRate, 0)), 2), p.Amount - ROUND(p.Amount * ISNULL(i.TaxRate, 0) / (1 + ISNULL(i.TaxRate, 0)), 2)
  FROM Wygl_Charge_ChargeStandard s
  INNER JOIN CRM_HouseInfo h ON h.ID = @HouseID
  INNER JOIN @Parts p ON p.N = @n
  LEFT JOIN Wygl_Charge_ChargeItem i ON i.ID = s.ChargeItemID
  WHERE s.ID = @ChargeID
  UPDATE @Parts SET ID = SCOPE_IDENTITY() WHERE N = @n
  SET @n = @n + 1
END
IF ISNULL(@IsOrder, 0) = 1
BEGIN
  SELECT CONVERT(varchar(20), ID) ChargeDetailIDList, Amount ShouldPay, CONVERT(decimal(18,2), 0) DelayShouldPay, @ShouldChargeDate ShouldChargeDate
  FROM @Parts ORDER BY N
  RETURN 1
END
SET @List = ''
SELECT @List = @List + CONVERT(varchar(20), ID) + ',' FROM @Parts
SELECT @Serial = 'T' + CONVERT(varchar(15), MIN(ID)) FROM @Parts
SET @Amount = CONVERT(varchar(20), CONVERT(decimal(18,2), @ChargeSum))
SET @Square = CONVERT(varchar(20), @SquareTypeID)
EXEC @rc = Charge_API_AlipayCharge @PayAmount = @Amount, @BillNo = @BillNumber, @PayDate = @OperatorDate, @BankBillNo = @Serial,
  @SquareTypeID = @Square, @ChargeDetailIDList = @List, @UserID = @UserID, @PayBankName = @PayBankName, @PayBankNo = @PayBankNo, @PayPosNo = @PayPosNo,
  @Remark = @Remark
RETURN @rc
GO

-- Temporary receivables of a house or customer whose period starts in the range.
CREATE PROCEDURE Charge_API_ChargePaymentTempSearch @HouseID bigint = 0, @CustomerID bigint = 0, @StartDate varchar(10) = '', @EndDate varchar(10) = ''
AS
SELECT c.ID, c.HouseID, h.HouseName, c.CustomerID, c.ChargeID, s.ChargeName, c.ChargeItemID, c.CalcStartDate, c.CalcEndDate, c.ChargeSum,
  ISNULL(c.PaidChargeSum, 0) PaidChargeSum, ISNULL(c.IsPaid, 0) IsPaid, c.Remark
FROM Wygl_Charge_CustomerChargeDetail c
LEFT JOIN CRM_HouseInfo h ON h.ID = c.HouseID
LEFT JOIN Wygl_Charge_ChargeStandard s ON s.ID = c.ChargeID
WHERE c.ChargeSource = 'Temp' AND (ISNULL(@HouseID, 0) = 0 OR c.HouseID = @HouseID) AND (ISNULL(@CustomerID, 0) = 0 OR c.CustomerID = @CustomerID)
  AND (ISNULL(@StartDate, '') = '' OR c.CalcStartDate >= CONVERT(datetime, @StartDate))
  AND (ISNULL(@EndDate, '') = '' OR c.CalcStartDate < DATEADD(d, 1, CONVERT(datetime, @EndDate)))
ORDER BY c.ID
GO

-- A line of a receipt: the receipt (type, number, code) is taken as used (created if new, its book found by number), the line holds the
-- amount and the business row (@TableName, @BusinessID) it was given for; a payment row gets the receipt's number.
CREATE PROCEDURE Charge_Bill_AddUsedDetail @BillType varchar(20), @BillNum varchar(40), @BillCode varchar(50) = '', @CustomerID bigint = 0,
  @HouseID bigint = 0, @ChargeItemID bigint = 0, @ChargeID bigint = 0, @SubjectCode varchar(20) = '', @Amount decimal(18,4) = 1,
  @Price decimal(18,2) = 0, @BillFund decimal(18,2) = 0, @Content varchar(200) = '', @Remark varchar(1000) = '', @TotalRemark varchar(1000) = '',
  @UserID bigint = 0, @OpUserID bigint = 0, @OperatorDate varchar(20) = '', @TableName varchar(50) = '', @BusinessID bigint = 0
AS
DECLARE @UsedID bigint
DECLARE @DetailID bigint
DECLARE @Date datetime
SET @Date = CASE WHEN ISNULL(@OperatorDate, '') = '' THEN GETDATE() ELSE CONVERT(datetime, @OperatorDate) END
SELECT @UsedID = MAX(ID) FROM Bill_BillUsed
WHERE BillType = @BillType AND BillNum = @BillNum AND ISNULL(BillCode, '') = ISNULL(@BillCode, '') AND ISNULL(IsDestroy, 0) = 0
IF @UsedID IS NULL
BEGIN
  INSERT INTO Bill_BillUsed (BillDetailID, BillType, BillNum, BillCode, BillTitle, UsedDate, BillFund, Remark, IsUsed, IsCheck, DealUserID, OpDate,
    IsDestroy, CustomerID, HouseList, IsDayClosing)
  SELECT (SELECT MAX(d.ID) FROM Bill_BillInfoDetail d WHERE d.BillType = @BillType AND ISNULL(d.BillCode, '') = ISNULL(@BillCode, '')
      AND LEN(d.FromNum) = LEN(@BillNum) AND d.FromNum <= @BillNum AND d.ToNum >= @BillNum),
    @BillType, @BillNum, @BillCode, t.CustomerName, @Date, 0, @TotalRemark, 1, 0, CASE WHEN ISNULL(@OpUserID, 0) = 0 THEN @UserID ELSE @OpUserID END,
    GETDATE(), 0, @CustomerID, CONVERT(varchar(20), @HouseID), 0
  FROM (SELECT MAX(CustomerName) CustomerName FROM Wygl_Tenement_CustomerInfo WHERE ID = @CustomerID) t
  SET @UsedID = SCOPE_IDENTITY()
END
INSERT INTO Bill_BillUsedDetail (BillUsedID, Content, Amount, Price, BillFund, HouseID)
VALUES (@UsedID, @Content, CONVERT(varchar(100), @Amount), CONVERT(varchar(100), @Price), @BillFund, @HouseID)
SET @DetailID = SCOPE_IDENTITY()
IF ISNULL(@TableName, '') <> ''
  INSERT INTO Bill_BillDetailBusiness (BillDetailID, TableName, BusinessID) VALUES (@DetailID, @TableName, @BusinessID)
UPDATE Bill_BillUsed SET BillFund = ISNULL(BillFund, 0) + @BillFund WHERE ID = @UsedID
IF @TableName = 'Wygl_Charge_ChargePayment'
  UPDATE Wygl_Charge_ChargePayment SET BillNo = @BillNum WHERE ID = @BusinessID
RETURN 1
GO

-- What was done with a receipt, by whom.
CREATE PROCEDURE Wygl_Charge_BillOperatorLog @BillNum varchar(40), @BillType varchar(20), @BillCode varchar(50) = '', @OpUserID bigint = 0,
  @OpDetail varchar(200) = ''
AS
INSERT INTO Bill_BillOperatorLog (BillNum, BillType, BillCode, OpUserID, OpDetail, OpDate) VALUES (@BillNum, @BillType, @BillCode, @OpUserID, @OpDetail, GETDATE())
RETURN 1
GO

-- Reverses one deposit entry (@RowID): -2 closed, -3 checked, -4 already reversed; the entry is cancelled and its deposit's sums and
-- balance are counted again from the entries left.
CREATE PROCEDURE Charge_Calc_ChargeDepositCancel @RowID bigint, @BillFlag varchar(2) = '1', @UserID int = 0
AS
DECLARE @MainID bigint
IF EXISTS (SELECT 1 FROM Wygl_Charge_ChargeDepositDetail WHERE ID = @RowID AND ISNULL(IsClosing, 0) = 1) RETURN -2
IF EXISTS (SELECT 1 FROM Wygl_Charge_ChargeDepositDetail WHERE ID = @RowID AND ISNULL(IsCheck, 0) = 1) RETURN -3
IF NOT EXISTS (SELECT 1 FROM Wygl_Charge_ChargeDepositDetail WHERE ID = @RowID AND ISNULL(IsCanceled, 0) = 0) RETURN -4
SELECT @MainID = MainID FROM Wygl_Charge_ChargeDepositDetail WHERE ID = @RowID
UPDATE Wygl_Charge_ChargeDepositDetail SET IsCanceled = 1 WHERE ID = @RowID
UPDATE Wygl_Charge_ChargeDeposit
SET AddSum = ISNULL((SELECT SUM(OccurBalance) FROM Wygl_Charge_ChargeDepositDetail WHERE MainID = @MainID AND OccurBalance > 0
    AND ISNULL(IsCanceled, 0) <> 1 AND ISNULL(IsEnterAccount, 1) = 1), 0),
  SubtractSum = ISNULL((SELECT SUM(OccurBalance) FROM Wygl_Charge_ChargeDepositDetail WHERE MainID = @MainID AND OccurBalance < 0
    AND ISNULL(IsCanceled, 0) <> 1 AND ISNULL(IsEnterAccount, 1) = 1), 0),
  Balance = ISNULL((SELECT SUM(OccurBalance) FROM Wygl_Charge_ChargeDepositDetail WHERE MainID = @MainID AND ISNULL(IsCanceled, 0) <> 1
    AND ISNULL(IsEnterAccount, 1) = 1), 0)
WHERE ID = @MainID
EXEC Charge_Bill_Operate @OpType = 1, @BusinessID = @RowID, @TableName = 'Wygl_Charge_ChargeDepositDetail'
RETURN 1
GO

-- Pays back part or all of a deposit (@RowID, a Wygl_Charge_ChargeDeposit): a 302002 entry of the negative amount; returns its ID,
-- or 0 when the balance is short.
CREATE PROCEDURE Charge_Charge_ChargeDepositReturned @RowID bigint, @OccurBalance decimal(18,2), @OperatorDate varchar(30) = '', @IsTempCharge int = 0,
  @UserID bigint = 0
AS
DECLARE @Before decimal(18,2)
DECLARE @ID bigint
SELECT @Before = ISNULL(Balance, 0) FROM Wygl_Charge_ChargeDeposit WHERE ID = @RowID
IF @Before IS NULL OR @OccurBalance <= 0 OR @Before < @OccurBalance
BEGIN
  SELECT CONVERT(bigint, 0) ID
  RETURN -1
END
INSERT INTO Wygl_Charge_ChargeDepositDetail (MainID, CustomerID, ChargeID, HouseID, DepartmentID, ChargeType, SubjectCode, SquareTypeID, BeforeBalance,
  OccurBalance, AfterBalance, UserID, OperatorDate, IsEnterAccount, IsCanceled, IsDayClosing, IsClosing, Remark)
SELECT ID, CustomerID, CONVERT(varchar(50), ChargeID), HouseID, DepartmentID, ChargeType, '302002', '1', @Before, -@OccurBalance, @Before - @OccurBalance,
  @UserID, CASE WHEN ISNULL(@OperatorDate, '') = '' THEN GETDATE() ELSE CONVERT(datetime, @OperatorDate) END, 1, 0, 0, 0, '押金退回'
FROM Wygl_Charge_ChargeDeposit WHERE ID = @RowID
SET @ID = SCOPE_IDENTITY()
UPDATE Wygl_Charge_ChargeDeposit SET Balance = @Before - @OccurBalance, SubtractSum = ISNULL(SubtractSum, 0) - @OccurBalance, SubtractDate = GETDATE()
WHERE ID = @RowID
SELECT @ID ID
RETURN 1
GO

-- What a receipt of a business row goes through (0 checked, 1 reversed: the receipt is voided, 2 closed, 3 closing undone).
CREATE PROCEDURE Charge_Bill_Operate @OpType smallint, @BusinessID bigint, @TableName varchar(50)
AS
DECLARE @Used TABLE (ID bigint)
INSERT INTO @Used (ID)
SELECT DISTINCT d.BillUsedID FROM Bill_BillDetailBusiness b INNER JOIN Bill_BillUsedDetail d ON d.ID = b.BillDetailID
WHERE b.TableName = @TableName AND b.BusinessID = @BusinessID
IF @OpType = 0 UPDATE Bill_BillUsed SET IsCheck = 1, CheckDate = GETDATE() WHERE ID IN (SELECT ID FROM @Used)
IF @OpType = 1 UPDATE Bill_BillUsed SET IsDestroy = 1, DestroyDate = GETDATE() WHERE ID IN (SELECT ID FROM @Used)
IF @OpType = 2 UPDATE Bill_BillUsed SET IsDayClosing = 1 WHERE ID IN (SELECT ID FROM @Used)
IF @OpType = 3 UPDATE Bill_BillUsed SET IsDayClosing = 0 WHERE ID IN (SELECT ID FROM @Used)
RETURN 1
GO

-- Reverses one prepayment entry (@RowID) and the other side of its transfer (the entry its TransID names): -3 closed or checked, -4 already reversed,
-- -2 when a balance would go negative; the prepayment's sums and balance are counted again from the entries left.
CREATE PROCEDURE Charge_Calc_ChargePrePaymentCancel2 @RowID bigint, @BillFlag varchar(2) = '1', @ByBill int = 0, @UserID int = 0
AS
DECLARE @Rows TABLE (ID bigint, CustomerID bigint, HouseID bigint, ChargeItemID bigint, OccurBalance decimal(18,2))
INSERT INTO @Rows (ID, CustomerID, HouseID, ChargeItemID, OccurBalance)
SELECT ID, CustomerID, HouseID, ChargeItemID, OccurBalance FROM Wygl_Charge_PrePaymentDetail
WHERE ID = @RowID OR ID = (SELECT TransID FROM Wygl_Charge_PrePaymentDetail WHERE ID = @RowID)
IF EXISTS (SELECT 1 FROM Wygl_Charge_PrePaymentDetail d INNER JOIN @Rows r ON r.ID = d.ID WHERE ISNULL(d.IsClosing, 0) = 1 OR ISNULL(d.IsDayClosing, 0) = 1)
  RETURN -3
IF NOT EXISTS (SELECT 1 FROM Wygl_Charge_PrePaymentDetail WHERE ID = @RowID AND ISNULL(IsCanceled, 0) = 0) RETURN -4
IF EXISTS (SELECT 1 FROM Wygl_Charge_PrePayment p
  INNER JOIN (SELECT CustomerID, HouseID, ChargeItemID, SUM(OccurBalance) Amount FROM @Rows GROUP BY CustomerID, HouseID, ChargeItemID) r
    ON r.CustomerID = p.CustomerID AND r.HouseID = p.HouseID AND r.ChargeItemID = p.ChargeItemID
  WHERE ISNULL(p.Balance, 0) - r.Amount < 0) RETURN -2
UPDATE Wygl_Charge_PrePaymentDetail SET IsCanceled = 1 WHERE ID IN (SELECT ID FROM @Rows)
UPDATE Wygl_Charge_PrePayment
SET AddSum = ISNULL((SELECT SUM(d.OccurBalance) FROM Wygl_Charge_PrePaymentDetail d WHERE d.CustomerID = Wygl_Charge_PrePayment.CustomerID
    AND d.HouseID = Wygl_Charge_PrePayment.HouseID AND d.ChargeItemID = Wygl_Charge_PrePayment.ChargeItemID AND d.OccurBalance > 0
    AND ISNULL(d.IsCanceled, 0) = 0 AND ISNULL(d.IsEnterAccount, 1) = 1), 0),
  SubtractSum = ISNULL((SELECT SUM(d.OccurBalance) FROM Wygl_Charge_PrePaymentDetail d WHERE d.CustomerID = Wygl_Charge_PrePayment.CustomerID
    AND d.HouseID = Wygl_Charge_PrePayment.HouseID AND d.ChargeItemID = Wygl_Charge_PrePayment.ChargeItemID AND d.OccurBalance < 0
    AND ISNULL(d.IsCanceled, 0) = 0 AND ISNULL(d.IsEnterAccount, 1) = 1), 0),
  Balance = ISNULL((SELECT SUM(d.OccurBalance) FROM Wygl_Charge_PrePaymentDetail d WHERE d.CustomerID = Wygl_Charge_PrePayment.CustomerID
    AND d.HouseID = Wygl_Charge_PrePayment.HouseID AND d.ChargeItemID = Wygl_Charge_PrePayment.ChargeItemID
    AND ISNULL(d.IsCanceled, 0) = 0 AND ISNULL(d.IsEnterAccount, 1) = 1), 0)
WHERE EXISTS (SELECT 1 FROM @Rows r WHERE r.CustomerID = Wygl_Charge_PrePayment.CustomerID AND r.HouseID = Wygl_Charge_PrePayment.HouseID
  AND r.ChargeItemID = Wygl_Charge_PrePayment.ChargeItemID)
IF ISNULL(@ByBill, 0) = 0
  EXEC Charge_Bill_Operate @OpType = 1, @BusinessID = @RowID, @TableName = 'Wygl_Charge_PrePaymentDetail'
RETURN 1
GO

-- A receivable written for a transfer (the new customer's part): copies the item, tax rate and precinct of the standard and house;
-- returns the new receivable's ID.
CREATE PROCEDURE Charge_Calc_AddChargeDetailForTransfer @HouseID bigint, @CustomerID varchar(36), @MeterID bigint = 0, @DummyMeterID bigint = 0,
  @ChargeID bigint, @CalcStartDate varchar(10), @CalcEndDate varchar(10), @ShouldChargeDate varchar(10), @Price decimal(18,4) = 0,
  @Amount decimal(18,4) = 0, @ChargeSum decimal(18,2), @Discount decimal(18,2) = 0, @Rate decimal(18,4) = 1, @IsCheck varchar(10) = '1',
  @CheckUserID varchar(10) = '', @CheckDate varchar(10) = '', @ChargeSource varchar(10) = '', @LastReadDegree decimal(18,2) = -1,
  @CurrentReadDegree decimal(18,2) = -1, @UseDegrees decimal(18,2) = -1, @Dynameter decimal(18,4) = 1, @RowID bigint = 0, @UserID bigint = 0
AS
DECLARE @ID bigint
INSERT INTO Wygl_Charge_CustomerChargeDetail (HouseID, CustomerID, MeterID, DummyMeterID, ChargeID, ChargeItemID, PrecinctID, CalcStartDate, CalcEndDate,
  ShouldChargeDate, Price, Amount, ChargeSum, Discount, ActualChargeSum, PaidChargeSum, FrozenChargeSum, DelaySum, Rate, IsCheck, CheckUserID, CheckDate,
  ChargeSource, IsPaid, TaxRate, TaxAmount, NotTaxAmount, Dynameter, Remark)
SELECT @HouseID, CONVERT(bigint, @CustomerID), @MeterID, @DummyMeterID, @ChargeID, s.ChargeItemID, h.PrecinctID, CONVERT(datetime, REPLACE(@CalcStartDate, '.', '-')),
  CONVERT(datetime, REPLACE(@CalcEndDate, '.', '-')), CONVERT(datetime, @ShouldChargeDate), @Price, @Amount, @ChargeSum, @Discount, @ChargeSum - @Discount,
  0, 0, 0, @Rate, CONVERT(int, @IsCheck), CASE WHEN ISNULL(@CheckUserID, '') = '' THEN NULL ELSE CONVERT(bigint, @CheckUserID) END,
  CASE WHEN ISNULL(@CheckDate, '') = '' THEN NULL ELSE CONVERT(datetime, @CheckDate) END, @ChargeSource, 0, o.TaxRate,
  ROUND(@ChargeSum * ISNULL(o.TaxRate, 0) / (1 + ISNULL(o.TaxRate, 0)), 2), @ChargeSum - ROUND(@ChargeSum * ISNULL(o.TaxRate, 0) / (1 + ISNULL(o.TaxRate, 0)), 2),
  @Dynameter, '结转'
FROM Wygl_Charge_ChargeStandard s
LEFT JOIN CRM_HouseInfo h ON h.ID = @HouseID
LEFT JOIN Wygl_Charge_CustomerChargeDetail o ON o.ID = @RowID
WHERE s.ID = @ChargeID
SET @ID = SCOPE_IDENTITY()
IF @ID IS NULL RETURN -1
RETURN @ID
GO

-- A receivable changed for a transfer: an empty date keeps the old one, a Discount of -1 keeps the discount; the sum owed and the paid
-- state follow the new sum.
CREATE PROCEDURE Charge_Calc_UpdateChargeDetail @ID bigint, @ChargeID bigint = 0, @CalcStartDate varchar(10) = '', @CalcEndDate varchar(10) = '',
  @ShouldChargeDate varchar(10) = '', @ChargeSum decimal(18,2), @Discount varchar(10) = '-1', @IsCheck varchar(10) = '', @CheckUserID varchar(10) = '',
  @CheckDate varchar(10) = '', @ChargeSource varchar(10) = '', @LastReadDegree decimal(18,2) = -1, @CurrentReadDegree decimal(18,2) = -1,
  @UseDegrees decimal(18,2) = -1, @UserID bigint = 0
AS
IF NOT EXISTS (SELECT 1 FROM Wygl_Charge_CustomerChargeDetail WHERE ID = @ID) RETURN -1
UPDATE Wygl_Charge_CustomerChargeDetail
SET CalcStartDate = CASE WHEN ISNULL(@CalcStartDate, '') = '' THEN CalcStartDate ELSE CONVERT(datetime, REPLACE(@CalcStartDate, '.', '-')) END,
  CalcEndDate = CASE WHEN ISNULL(@CalcEndDate, '') = '' THEN CalcEndDate ELSE CONVERT(datetime, REPLACE(@CalcEndDate, '.', '-')) END,
  ShouldChargeDate = CASE WHEN ISNULL(@ShouldChargeDate, '') = '' THEN ShouldChargeDate ELSE CONVERT(datetime, @ShouldChargeDate) END,
  Discount = CASE WHEN @Discount = '-1' THEN ISNULL(Discount, 0) ELSE CONVERT(decimal(18,2), @Discount) END,
  ChargeSum = @ChargeSum,
  ActualChargeSum = @ChargeSum - CASE WHEN @Discount = '-1' THEN ISNULL(Discount, 0) ELSE CONVERT(decimal(18,2), @Discount) END,
  TaxAmount = ROUND(@ChargeSum * ISNULL(TaxRate, 0) / (1 + ISNULL(TaxRate, 0)), 2),
  NotTaxAmount = @ChargeSum - ROUND(@ChargeSum * ISNULL(TaxRate, 0) / (1 + ISNULL(TaxRate, 0)), 2),
  IsPaid = CASE WHEN ISNULL(PaidChargeSum, 0) > 0 AND ISNULL(PaidChargeSum, 0) >= @ChargeSum - CASE WHEN @Discount = '-1' THEN ISNULL(Discount, 0)
    ELSE CONVERT(decimal(18,2), @Discount) END THEN 1 ELSE 0 END
WHERE ID = @ID
RETURN 1
GO

-- The charge of a house's standard for a period (@CalcType 1: the old occupant's part): its monthly price times the months begun in the
-- period; nothing is written (@IsCalc 0).
CREATE PROCEDURE Charge_Calc_Administrator @HouseID bigint, @CustomerID varchar(36) = '', @CalcStartDate varchar(10), @CalcEndDate varchar(10),
  @ShouldChargeDate varchar(10) = '', @CalcType tinyint = 1, @ChargeSource tinyint = 1, @IsCalc tinyint = 0, @ChargeID bigint, @UserID bigint = 0
AS
SELECT @HouseID HouseID, @ChargeID ChargeID, CONVERT(decimal(18,2), ISNULL(MAX(ISNULL(hs.Price, s.Price)), 0)
  * (DATEDIFF(m, CONVERT(datetime, @CalcStartDate), CONVERT(datetime, @CalcEndDate)) + 1)) ChargeSum
FROM Wygl_Charge_ChargeStandard s
LEFT JOIN Wygl_Charge_HouseChargeStandard hs ON hs.ChargeID = s.ID AND hs.HouseID = @HouseID
WHERE s.ID = @ChargeID
RETURN 1
GO

-- A rent receivable split at a transfer: the old customer keeps @OldChargeSum up to the day before @TransferStartDate, the new customer
-- (@customerId) gets @NewChargeSum from @TransferStartDate to @TransferEndDate.
CREATE PROCEDURE Charge_Calc_ChargeTransfer @ID bigint, @RentMasterID bigint = 0, @OldChargeSum decimal(18,2), @_OldChargeSum decimal(18,2) = 0,
  @customerId bigint, @TransferStartDate datetime, @TransferEndDate datetime, @NewChargeSum decimal(18,2), @UserID bigint = 0
AS
DECLARE @NewID bigint
IF NOT EXISTS (SELECT 1 FROM Wygl_Charge_CustomerChargeDetail WHERE ID = @ID AND ISNULL(IsPaid, 0) = 0) RETURN -1
INSERT INTO Wygl_Charge_CustomerChargeDetail_Backup (OldCustomerChargeDetailID, TenementSalesID, CustomerID, HouseID, MeterID, ChargeItemID, ChargeID,
  ShouldChargeDate, CalcStartDate, CalcEndDate, Price, Amount, ChargeSum, Discount, ActualChargeSum, PaidChargeSum, IsPaid, ChargeSource, PrecinctID)
SELECT ID, @RentMasterID, CustomerID, HouseID, MeterID, ChargeItemID, ChargeID, ShouldChargeDate, CalcStartDate, CalcEndDate, Price, Amount, ChargeSum,
  Discount, ActualChargeSum, PaidChargeSum, IsPaid, ChargeSource, PrecinctID
FROM Wygl_Charge_CustomerChargeDetail WHERE ID = @ID
INSERT INTO Wygl_Charge_CustomerChargeDetail (HouseID, CustomerID, MeterID, ChargeID, ChargeItemID, PrecinctID, ShouldChargeDate, CalcStartDate, CalcEndDate,
  Price, Amount, ChargeSum, Discount, ActualChargeSum, PaidChargeSum, FrozenChargeSum, DelaySum, IsPaid, IsCheck, ChargeSource, TaxRate, TaxAmount,
  NotTaxAmount, Remark)
SELECT HouseID, @customerId, MeterID, ChargeID, ChargeItemID, PrecinctID, ShouldChargeDate, @TransferStartDate, @TransferEndDate, Price, Amount,
  @NewChargeSum, 0, @NewChargeSum, 0, 0, 0, 0, IsCheck, ChargeSource, TaxRate, ROUND(@NewChargeSum * ISNULL(TaxRate, 0) / (1 + ISNULL(TaxRate, 0)), 2),
  @NewChargeSum - ROUND(@NewChargeSum * ISNULL(TaxRate, 0) / (1 + ISNULL(TaxRate, 0)), 2), '租赁结转'
FROM Wygl_Charge_CustomerChargeDetail WHERE ID = @ID
SET @NewID = SCOPE_IDENTITY()
UPDATE Wygl_Charge_CustomerChargeDetail
SET ChargeSum = @OldChargeSum, ActualChargeSum = @OldChargeSum - ISNULL(Discount, 0), CalcEndDate = DATEADD(d, -1, @TransferStartDate),
  TaxAmount = ROUND(@OldChargeSum * ISNULL(TaxRate, 0) / (1 + ISNULL(TaxRate, 0)), 2),
  NotTaxAmount = @OldChargeSum - ROUND(@OldChargeSum * ISNULL(TaxRate, 0) / (1 + ISNULL(TaxRate, 0)), 2)
WHERE ID = @ID
UPDATE Wygl_Charge_CustomerChargeDetail_Backup SET NewCustomerChargeDetailID = @NewID WHERE OldCustomerChargeDetailID = @ID AND NewCustomerChargeDetailID IS NULL
RETURN 1
GO

-- The house charge standard of one meter (@MeterID, the meter's row ID) and one standard: written once, its standard kept up to date.
CREATE PROCEDURE Charge_Calc_UpdateHouseChargeStandardDetail @MeterID bigint, @ChargeID bigint
AS
IF ISNULL(@ChargeID, 0) = 0 RETURN 0
IF EXISTS (SELECT 1 FROM Wygl_Charge_HouseChargeStandard WHERE MeterID = @MeterID)
  UPDATE Wygl_Charge_HouseChargeStandard SET ChargeID = @ChargeID, HouseID = (SELECT HouseID FROM Wygl_Charge_HouseMeter WHERE ID = @MeterID)
  WHERE MeterID = @MeterID
ELSE
  INSERT INTO Wygl_Charge_HouseChargeStandard (HouseID, ChargeID, MeterID, BeginDate)
  SELECT HouseID, @ChargeID, ID, ISNULL(BaseDate, ISNULL(InstallDate, GETDATE())) FROM Wygl_Charge_HouseMeter WHERE ID = @MeterID
RETURN 1
GO

-- The house charge standards of a meter (by row @ID, else the newest with number @MeterID): its own standard, and for each further
-- standard (2, 3, 4) a sub-meter numbered MeterID_n (RefMeterID = the meter) with its standard; SubMeterID1/2 name the _2 and _3 ones.
CREATE PROCEDURE Charge_Calc_UpdateHouseChargeStandard @MeterID varchar(100) = '', @ID bigint = 0, @ChargeID bigint = 0, @ChargeID2 bigint = 0,
  @ChargeID3 bigint = 0, @ChargeID4 bigint = 0
AS
DECLARE @Row bigint
DECLARE @Sub bigint
DECLARE @n int
DECLARE @c bigint
IF ISNULL(@ID, 0) > 0 SET @Row = @ID
ELSE SELECT @Row = MAX(ID) FROM Wygl_Charge_HouseMeter WHERE MeterID = @MeterID AND ISNULL(RefMeterID, 0) = 0
IF @Row IS NULL RETURN -1
EXEC Charge_Calc_UpdateHouseChargeStandardDetail @MeterID = @Row, @ChargeID = @ChargeID
SET @n = 2
WHILE @n <= 4
BEGIN
  SET @c = CASE @n WHEN 2 THEN @ChargeID2 WHEN 3 THEN @ChargeID3 ELSE @ChargeID4 END
  IF ISNULL(@c, 0) > 0
  BEGIN
    SET @Sub = NULL
    SELECT @Sub = MAX(s.ID) FROM Wygl_Charge_HouseMeter s INNER JOIN Wygl_Charge_HouseMeter m ON m.ID = @Row
    WHERE s.RefMeterID = @Row AND s.MeterID = m.MeterID + '_' + CONVERT(varchar(1), @n)
    IF @Sub IS NULL
    BEGIN
      INSERT INTO Wygl_Charge_HouseMeter (MeterID, HouseID, MeterTypeID, ChargeID, InstallDate, BaseDate, Specification, Position, Dynameter, BaseDegree,
        MaxDegree, MeterKindID, IsUsing, Remark, OrderID, MeterName, LineName, HouseholdsNumber, LicenseNumber, MenuType, RefMeterID)
      SELECT MeterID + '_' + CONVERT(varchar(1), @n), HouseID, MeterTypeID, @c, InstallDate, BaseDate, Specification, Position, Dynameter, BaseDegree,
        MaxDegree, MeterKindID, IsUsing, Remark, OrderID, MeterName, LineName, HouseholdsNumber, LicenseNumber, MenuType, ID
      FROM Wygl_Charge_HouseMeter WHERE ID = @Row
      SET @Sub = SCOPE_IDENTITY()
    END
    ELSE
      UPDATE Wygl_Charge_HouseMeter SET ChargeID = @c WHERE ID = @Sub
    EXEC Charge_Calc_UpdateHouseChargeStandardDetail @MeterID = @Sub, @ChargeID = @c
    IF @n = 2 UPDATE Wygl_Charge_HouseMeter SET SubMeterID1 = @Sub, ChargeID2 = @c WHERE ID = @Row
    IF @n = 3 UPDATE Wygl_Charge_HouseMeter SET SubMeterID2 = @Sub, ChargeID3 = @c WHERE ID = @Row
    IF @n = 4 UPDATE Wygl_Charge_HouseMeter SET ChargeID4 = @c WHERE ID = @Row
  END
  SET @n = @n + 1
END
RETURN 1
GO

-- Deletes meters (IDs comma-separated) with their sub-meters and house standards, except those with readings; one row: deleted, kept.
CREATE PROCEDURE Charge_Calc_DeleteHouseMeter @ID varchar(8000)
AS
DECLARE @All TABLE (ID bigint)
DECLARE @Del TABLE (ID bigint)
INSERT INTO @All (ID) SELECT F1 FROM dbo.f_splitstr(@ID, ',') WHERE F1 <> ''
INSERT INTO @Del (ID)
SELECT m.ID FROM Wygl_Charge_HouseMeter m INNER JOIN @All a ON a.ID = m.ID
WHERE NOT EXISTS (SELECT 1 FROM Wygl_Charge_HouseMeterDegrees d WHERE d.MeterID = m.ID)
INSERT INTO @Del (ID) SELECT s.ID FROM Wygl_Charge_HouseMeter s WHERE s.RefMeterID IN (SELECT ID FROM @Del)
DELETE FROM Wygl_Charge_HouseChargeStandardCustomer WHERE HouseChargeID IN (SELECT ID FROM Wygl_Charge_HouseChargeStandard WHERE MeterID IN (SELECT ID FROM @Del))
DELETE FROM Wygl_Charge_HouseChargeStandard WHERE MeterID IN (SELECT ID FROM @Del)
DELETE FROM Wygl_Charge_HouseMeter WHERE ID IN (SELECT ID FROM @Del)
SELECT (SELECT COUNT(*) FROM @Del d INNER JOIN @All a ON a.ID = d.ID) Deleted, (SELECT COUNT(*) FROM @All) - (SELECT COUNT(*) FROM @Del d INNER JOIN @All a ON a.ID = d.ID) Kept
RETURN 1
GO

-- Gives meters (IDs in @StrWhere, comma-separated; of house @HouseID when it is above 0) the standard @ChargeID, with their house standards.
CREATE PROCEDURE Charge_Calc_UpdateMeterHouseChargeID @StrWhere varchar(8000), @ChargeID bigint, @HouseID bigint = 0
AS
UPDATE Wygl_Charge_HouseMeter SET ChargeID = @ChargeID
WHERE ID IN (SELECT F1 FROM dbo.f_splitstr(@StrWhere, ',')) AND (ISNULL(@HouseID, 0) = 0 OR HouseID = @HouseID)
UPDATE Wygl_Charge_HouseChargeStandard SET ChargeID = @ChargeID
WHERE MeterID IN (SELECT ID FROM Wygl_Charge_HouseMeter WHERE ID IN (SELECT F1 FROM dbo.f_splitstr(@StrWhere, ','))
  AND (ISNULL(@HouseID, 0) = 0 OR HouseID = @HouseID))
INSERT INTO Wygl_Charge_HouseChargeStandard (HouseID, ChargeID, MeterID, BeginDate)
SELECT HouseID, @ChargeID, ID, ISNULL(BaseDate, ISNULL(InstallDate, GETDATE())) FROM Wygl_Charge_HouseMeter
WHERE ID IN (SELECT F1 FROM dbo.f_splitstr(@StrWhere, ',')) AND (ISNULL(@HouseID, 0) = 0 OR HouseID = @HouseID)
  AND ID NOT IN (SELECT MeterID FROM Wygl_Charge_HouseChargeStandard WHERE MeterID IS NOT NULL)
RETURN 1
GO

-- The equipment module's meters: the same over Wygl_Equip_HouseMeter and Wygl_Equip_HouseChargeStandard (standards 1 to 3).
CREATE PROCEDURE Equip_Calc_UpdateHouseEquipStandardDetail @MeterID bigint, @ChargeID bigint
AS
IF ISNULL(@ChargeID, 0) = 0 RETURN 0
IF EXISTS (SELECT 1 FROM Wygl_Equip_HouseChargeStandard WHERE MeterID = @MeterID)
  UPDATE Wygl_Equip_HouseChargeStandard SET ChargeID = @ChargeID, HouseID = (SELECT HouseID FROM Wygl_Equip_HouseMeter WHERE ID = @MeterID)
  WHERE MeterID = @MeterID
ELSE
  INSERT INTO Wygl_Equip_HouseChargeStandard (HouseID, ChargeID, MeterID, BeginDate)
  SELECT HouseID, @ChargeID, ID, ISNULL(BaseDate, ISNULL(InstallDate, GETDATE())) FROM Wygl_Equip_HouseMeter WHERE ID = @MeterID
RETURN 1
GO

CREATE PROCEDURE Equip_Calc_UpdateHouseEquipStandard @MeterID varchar(100) = '', @ID bigint = 0, @ChargeID bigint = 0, @ChargeID2 bigint = 0,
  @ChargeID3 bigint = 0
AS
DECLARE @Row bigint
DECLARE @Sub bigint
DECLARE @n int
DECLARE @c bigint
IF ISNULL(@ID, 0) > 0 SET @Row = @ID
ELSE SELECT @Row = MAX(ID) FROM Wygl_Equip_HouseMeter WHERE MeterID = @MeterID AND ISNULL(RefMeterID, 0) = 0
IF @Row IS NULL RETURN -1
EXEC Equip_Calc_UpdateHouseEquipStandardDetail @MeterID = @Row, @ChargeID = @ChargeID
SET @n = 2
WHILE @n <= 3
BEGIN
  SET @c = CASE @n WHEN 2 THEN @ChargeID2 ELSE @ChargeID3 END
  IF ISNULL(@c, 0) > 0
  BEGIN
    SET @Sub = NULL
    SELECT @Sub = MAX(s.ID) FROM Wygl_Equip_HouseMeter s INNER JOIN Wygl_Equip_HouseMeter m ON m.ID = @Row
    WHERE s.RefMeterID = @Row AND s.MeterID = m.MeterID + '_' + CONVERT(varchar(1), @n)
    IF @Sub IS NULL
    BEGIN
      INSERT INTO Wygl_Equip_HouseMeter (MeterID, HouseID, MeterTypeID, ChargeID, InstallDate, BaseDate, Specification, Position, Dynameter, BaseDegree,
        MaxDegree, MeterKindID, IsUsing, Remark, OrderID, MeterName, LineName, HouseholdsNumber, LicenseNumber, MenuType, RefMeterID)
      SELECT MeterID + '_' + CONVERT(varchar(1), @n), HouseID, MeterTypeID, @c, InstallDate, BaseDate, Specification, Position, Dynameter, BaseDegree,
        MaxDegree, MeterKindID, IsUsing, Remark, OrderID, MeterName, LineName, HouseholdsNumber, LicenseNumber, MenuType, ID
      FROM Wygl_Equip_HouseMeter WHERE ID = @Row
      SET @Sub = SCOPE_IDENTITY()
    END
    ELSE
      UPDATE Wygl_Equip_HouseMeter SET ChargeID = @c WHERE ID = @Sub
    EXEC Equip_Calc_UpdateHouseEquipStandardDetail @MeterID = @Sub, @ChargeID = @c
    IF @n = 2 UPDATE Wygl_Equip_HouseMeter SET SubMeterID1 = @Sub, ChargeID2 = @c WHERE ID = @Row
    IF @n = 3 UPDATE Wygl_Equip_HouseMeter SET SubMeterID2 = @Sub, ChargeID3 = @c WHERE ID = @Row
  END
  SET @n = @n + 1
END
RETURN 1
GO

CREATE PROCEDURE Equip_Calc_DeleteHouseMeter @ID varchar(8000)
AS
DECLARE @All TABLE (ID bigint)
DECLARE @Del TABLE (ID bigint)
INSERT INTO @All (ID) SELECT F1 FROM dbo.f_splitstr(@ID, ',') WHERE F1 <> ''
INSERT INTO @Del (ID) SELECT m.ID FROM Wygl_Equip_HouseMeter m INNER JOIN @All a ON a.ID = m.ID
INSERT INTO @Del (ID) SELECT s.ID FROM Wygl_Equip_HouseMeter s WHERE s.RefMeterID IN (SELECT ID FROM @Del)
DELETE FROM Wygl_Equip_HouseChargeStandardCustomer WHERE HouseChargeID IN (SELECT ID FROM Wygl_Equip_HouseChargeStandard WHERE MeterID IN (SELECT ID FROM @Del))
DELETE FROM Wygl_Equip_HouseChargeStandard WHERE MeterID IN (SELECT ID FROM @Del)
DELETE FROM Wygl_Equip_HouseMeter WHERE ID IN (SELECT ID FROM @Del)
SELECT (SELECT COUNT(*) FROM @Del d INNER JOIN @All a ON a.ID = d.ID) Deleted, (SELECT COUNT(*) FROM @All) - (SELECT COUNT(*) FROM @Del d INNER JOIN @All a ON a.ID = d.ID) Kept
RETURN 1
GO

CREATE PROCEDURE Equip_Calc_UpdateMeterHouseChargeID @StrWhere varchar(8000), @ChargeID bigint, @HouseID bigint = 0
AS
UPDATE Wygl_Equip_HouseMeter SET ChargeID = @ChargeID
WHERE ID IN (SELECT F1 FROM dbo.f_splitstr(@StrWhere, ',')) AND (ISNULL(@HouseID, 0) = 0 OR HouseID = @HouseID)
UPDATE Wygl_Equip_HouseChargeStandard SET ChargeID = @ChargeID
WHERE MeterID IN (SELECT ID FROM Wygl_Equip_HouseMeter WHERE ID IN (SELECT F1 FROM dbo.f_splitstr(@StrWhere, ','))
  AND (ISNULL(@HouseID, 0) = 0 OR HouseID = @HouseID))
INSERT INTO Wygl_Equip_HouseChargeStandard (HouseID, ChargeID, MeterID, BeginDate)
SELECT HouseID, @ChargeID, ID, ISNULL(BaseDate, ISNULL(InstallDate, GETDATE())) FROM Wygl_Equip_HouseMeter
WHERE ID IN (SELECT F1 FROM dbo.f_splitstr(@StrWhere, ',')) AND (ISNULL(@HouseID, 0) = 0 OR HouseID = @HouseID)
  AND ID NOT IN (SELECT MeterID FROM Wygl_Equip_HouseChargeStandard WHERE MeterID IS NOT NULL)
RETURN 1
GO

-- A receipt's number changed (type kept unless given); the payments it was given for carry the new number.
CREATE PROCEDURE Charge_Calc_ChangeBillNo @BillUsedID bigint, @BillNum varchar(40), @BillType varchar(20) = ''
AS
DECLARE @Old varchar(100)
SELECT @Old = BillNum FROM Bill_BillUsed WHERE ID = @BillUsedID
IF @Old IS NULL RETURN -1
IF EXISTS (SELECT 1 FROM Bill_BillUsed WHERE BillNum = @BillNum AND ID <> @BillUsedID AND ISNULL(IsDestroy, 0) = 0
  AND BillType = CASE WHEN ISNULL(@BillType, '') = '' THEN BillType ELSE @BillType END) RETURN -2
UPDATE Bill_BillUsed SET BillNum = @BillNum, BillType = CASE WHEN ISNULL(@BillType, '') = '' THEN BillType ELSE @BillType END, IsChange = 1,
  ChangeDate = GETDATE()
WHERE ID = @BillUsedID
UPDATE Wygl_Charge_ChargePayment SET BillNo = @BillNum
WHERE ID IN (SELECT b.BusinessID FROM Bill_BillDetailBusiness b INNER JOIN Bill_BillUsedDetail d ON d.ID = b.BillDetailID
  WHERE d.BillUsedID = @BillUsedID AND b.TableName = 'Wygl_Charge_ChargePayment')
RETURN 1
GO

-- Reverses everything a receipt (by ID, or by number and code) was given for: payments as Charge_API_ChargeCancel does, prepayment and
-- deposit entries cancelled; the receipt is voided. -4 closed, -3 checked.
CREATE PROCEDURE Charge_Calc_CancelByBill @BillUsedID bigint = 0, @BillNum varchar(40) = '', @BillCode varchar(50) = '', @BillFlag varchar(20) = '1',
  @UserID int = 0, @Remark varchar(1000) = ''
AS
DECLARE @Used bigint
DECLARE @Biz TABLE (TableName varchar(100), BusinessID bigint)
DECLARE @Pay TABLE (ID bigint)
DECLARE @ID bigint
DECLARE @rc int
IF ISNULL(@BillUsedID, 0) > 0 SET @Used = @BillUsedID
ELSE SELECT @Used = MAX(ID) FROM Bill_BillUsed WHERE BillNum = @BillNum AND (ISNULL(@BillCode, '') = '' OR BillCode = @BillCode) AND ISNULL(IsDestroy, 0) = 0
IF @Used IS NULL RETURN -1
INSERT INTO @Biz (TableName, BusinessID)
SELECT b.TableName, b.BusinessID FROM Bill_BillDetailBusiness b INNER JOIN Bill_BillUsedDetail d ON d.ID = b.BillDetailID WHERE d.BillUsedID = @Used
INSERT INTO @Pay (ID) SELECT p.ID FROM Wygl_Charge_ChargePayment p INNER JOIN @Biz b ON b.TableName = 'Wygl_Charge_ChargePayment' AND b.BusinessID = p.ID
WHERE p.IsCanceled = 0
IF EXISTS (SELECT 1 FROM Wygl_Charge_ChargePayment p INNER JOIN @Pay x ON x.ID = p.ID WHERE ISNULL(p.IsClosing, 0) = 1 OR ISNULL(p.IsDayClosing, 0) = 1)
  RETURN -4
IF EXISTS (SELECT 1 FROM Wygl_Charge_ChargePayment p INNER JOIN @Pay x ON x.ID = p.ID WHERE ISNULL(p.IsCheck, 0) = 1) RETURN -3
INSERT INTO Wygl_Charge_ChargePayment (HouseID, PrecinctID, ChargeItemID, ChargeDetailID, ChargeID, SquareTypeID, CustomerID, UserID, SubjectCode,
  PayBankNo, ChargePaid, DisCount, TaxRate, TaxAmount, NotTaxAmount, RealDoDate, OperatorDate, BankBillNo, TransNo, OrderNo, BillNo, IsDayClosing, IsClosing,
  IsCanceled, IsEnterAccount, IsBillInput, IsCheck, DzID, RefPaymentID, Remark)
SELECT p.HouseID, p.PrecinctID, p.ChargeItemID, p.ChargeDetailID, p.ChargeID, p.SquareTypeID, p.CustomerID, @UserID, '300125', p.PayBankNo, -p.ChargePaid,
  -p.DisCount, p.TaxRate, -p.TaxAmount, -p.NotTaxAmount, GETDATE(), GETDATE(), p.BankBillNo, p.TransNo, p.OrderNo, p.BillNo, 0, 0, 0, p.IsEnterAccount, 0,
  0, 0, p.ID, @Remark
FROM Wygl_Charge_ChargePayment p INNER JOIN @Pay x ON x.ID = p.ID
UPDATE Wygl_Charge_CustomerChargeDetail
SET PaidChargeSum = ISNULL(PaidChargeSum, 0) - ISNULL((SELECT SUM(p.ChargePaid) FROM Wygl_Charge_ChargePayment p INNER JOIN @Pay x ON x.ID = p.ID
    WHERE p.ChargeDetailID = Wygl_Charge_CustomerChargeDetail.ID AND p.IsEnterAccount = 1), 0),
  FrozenChargeSum = ISNULL(FrozenChargeSum, 0) - ISNULL((SELECT SUM(p.ChargePaid) FROM Wygl_Charge_ChargePayment p INNER JOIN @Pay x ON x.ID = p.ID
    WHERE p.ChargeDetailID = Wygl_Charge_CustomerChargeDetail.ID AND p.IsEnterAccount = 0), 0),
  IsPaid = 0, PaidDate = NULL
WHERE ID IN (SELECT p.ChargeDetailID FROM Wygl_Charge_ChargePayment p INNER JOIN @Pay x ON x.ID = p.ID)
UPDATE Wygl_Charge_ChargePayment SET IsCanceled = 1 WHERE ID IN (SELECT ID FROM @Pay)
UPDATE Wygl_Charge_PrePaymentDetail SET IsCanceled = 1 WHERE ID IN (SELECT BusinessID FROM @Biz WHERE TableName = 'Wygl_Charge_PrePaymentDetail')
UPDATE Wygl_Charge_PrePayment
SET Balance = ISNULL((SELECT SUM(d.OccurBalance) FROM Wygl_Charge_PrePaymentDetail d WHERE d.CustomerID = Wygl_Charge_PrePayment.CustomerID
  AND d.HouseID = Wygl_Charge_PrePayment.HouseID AND d.ChargeItemID = Wygl_Charge_PrePayment.ChargeItemID AND ISNULL(d.IsCanceled, 0) = 0
  AND ISNULL(d.IsEnterAccount, 1) = 1), 0)
WHERE EXISTS (SELECT 1 FROM Wygl_Charge_PrePaymentDetail d INNER JOIN @Biz b ON b.TableName = 'Wygl_Charge_PrePaymentDetail' AND b.BusinessID = d.ID
  WHERE d.CustomerID = Wygl_Charge_PrePayment.CustomerID AND d.HouseID = Wygl_Charge_PrePayment.HouseID AND d.ChargeItemID = Wygl_Charge_PrePayment.ChargeItemID)
UPDATE Wygl_Charge_ChargeDepositDetail SET IsCanceled = 1 WHERE ID IN (SELECT BusinessID FROM @Biz WHERE TableName = 'Wygl_Charge_ChargeDepositDetail')
UPDATE Wygl_Charge_ChargeDeposit
SET Balance = ISNULL((SELECT SUM(d.OccurBalance) FROM Wygl_Charge_ChargeDepositDetail d WHERE d.MainID = Wygl_Charge_ChargeDeposit.ID
  AND ISNULL(d.IsCanceled, 0) <> 1 AND ISNULL(d.IsEnterAccount, 1) = 1), 0)
WHERE ID IN (SELECT d.MainID FROM Wygl_Charge_ChargeDepositDetail d INNER JOIN @Biz b ON b.TableName = 'Wygl_Charge_ChargeDepositDetail' AND b.BusinessID = d.ID)
UPDATE Bill_BillUsed SET IsDestroy = 1, DestroyDate = GETDATE(), DestroyUserID = CONVERT(varchar(100), @UserID),
  Remark = CASE WHEN ISNULL(@Remark, '') = '' THEN Remark ELSE @Remark END
WHERE ID = @Used
SELECT ID ChargePaymentID FROM Wygl_Charge_ChargePayment WHERE RefPaymentID IN (SELECT ID FROM @Pay)
RETURN 1
GO

-- Receipts handed in (IDs comma-separated): marked with the voucher, date and user; the payments they were given for are checked.
CREATE PROCEDURE Charge_Calc_BillCheck @RowID varchar(8000), @PrecinctIDAccountBook varchar(500) = '', @UserID int = 0, @VoucherNum varchar(200) = '',
  @CheckDate varchar(100) = '', @SpecialRemark varchar(100) = ''
AS
IF EXISTS (SELECT 1 FROM Bill_BillUsed WHERE ID IN (SELECT F1 FROM dbo.f_splitstr(@RowID, ',')) AND (ISNULL(IsDestroy, 0) = 1 OR ISNULL(IsHandIn, 0) = 1))
BEGIN
  RAISERROR ('票据已作废或已缴款', 16, 1)
  RETURN -1
END
UPDATE Bill_BillUsed SET IsHandIn = 1, VoucherNum = @VoucherNum, HandInUserID = @UserID, PrecinctIDAccountBook = @PrecinctIDAccountBook,
  SpecialRemark = @SpecialRemark, HandInDate = CASE WHEN ISNULL(@CheckDate, '') = '' THEN GETDATE() ELSE CONVERT(datetime, @CheckDate) END
WHERE ID IN (SELECT F1 FROM dbo.f_splitstr(@RowID, ','))
UPDATE Wygl_Charge_ChargePayment SET IsCheck = 1
WHERE ID IN (SELECT b.BusinessID FROM Bill_BillDetailBusiness b INNER JOIN Bill_BillUsedDetail d ON d.ID = b.BillDetailID
  WHERE d.BillUsedID IN (SELECT F1 FROM dbo.f_splitstr(@RowID, ',')) AND b.TableName = 'Wygl_Charge_ChargePayment')
RETURN 1
GO

-- Hand-in undone: -2 while a receipt is hung.
CREATE PROCEDURE Charge_Calc_BillUnCheck @RowID varchar(8000), @UserID int = 0
AS
IF EXISTS (SELECT 1 FROM Bill_BillUsed WHERE ID IN (SELECT F1 FROM dbo.f_splitstr(@RowID, ',')) AND ISNULL(IsHang, 0) = 1) RETURN -2
UPDATE Bill_BillUsed SET IsHandIn = 0, VoucherNum = NULL, HandInUserID = NULL, HandInDate = NULL WHERE ID IN (SELECT F1 FROM dbo.f_splitstr(@RowID, ','))
UPDATE Wygl_Charge_ChargePayment SET IsCheck = 0
WHERE ID IN (SELECT b.BusinessID FROM Bill_BillDetailBusiness b INNER JOIN Bill_BillUsedDetail d ON d.ID = b.BillDetailID
  WHERE d.BillUsedID IN (SELECT F1 FROM dbo.f_splitstr(@RowID, ',')) AND b.TableName = 'Wygl_Charge_ChargePayment')
RETURN 1
GO

-- Receipts hung (IDs comma-separated): the payments they were given for are held off the accounts (IsEnterAccount 0).
CREATE PROCEDURE Charge_Calc_BillHang @RowID varchar(8000), @UserID int = 0
AS
UPDATE Bill_BillUsed SET IsHang = 1 WHERE ID IN (SELECT F1 FROM dbo.f_splitstr(@RowID, ','))
UPDATE Wygl_Charge_ChargePayment SET IsEnterAccount = 0
WHERE IsCanceled = 0 AND ID IN (SELECT b.BusinessID FROM Bill_BillDetailBusiness b INNER JOIN Bill_BillUsedDetail d ON d.ID = b.BillDetailID
  WHERE d.BillUsedID IN (SELECT F1 FROM dbo.f_splitstr(@RowID, ',')) AND b.TableName = 'Wygl_Charge_ChargePayment')
RETURN 1
GO

-- The account books (precincts) a receipt's payments belong to, with their amounts.
CREATE PROCEDURE Charge_Calc_GetBillAccoutBook @RowID bigint, @UserID int = 0
AS
SELECT p.PrecinctID, h.HouseName PrecinctName, SUM(p.ChargePaid) BillFund
FROM Bill_BillUsedDetail d
INNER JOIN Bill_BillDetailBusiness b ON b.BillDetailID = d.ID AND b.TableName = 'Wygl_Charge_ChargePayment'
INNER JOIN Wygl_Charge_ChargePayment p ON p.ID = b.BusinessID
LEFT JOIN CRM_HouseInfo h ON h.ID = p.PrecinctID
WHERE d.BillUsedID = @RowID
GROUP BY p.PrecinctID, h.HouseName
ORDER BY p.PrecinctID
GO

-- The split lines of a POS order: @DataType 1 the receivables @IDS (what each owes); 2 prepayment and 3 deposit, the items @ChargeItemID
-- with the amounts @OccurBalances (both comma-separated) for the house and customer.
CREATE PROCEDURE Charge_API_PaymentByPosELRALOR @IDS varchar(5000) = '', @DataType int = 1, @HouseID bigint = 0, @CustomerID bigint = 0,
  @ChargeItemID varchar(1000) = '', @OccurBalances varchar(1000) = ''
AS
DECLARE @Items TABLE (N int, ChargeItemID bigint, Amount decimal(18,2))
DECLARE @i int
IF @DataType = 1
BEGIN
  SELECT c.ID, c.CustomerID, t.CustomerName, h.HouseName, c.ChargeItemID, i.ChargeItemName ProductName, c.PrecinctID, p.HouseShortName PrecinctName,
    h.DepartmentID OrderOrg, CONVERT(varchar(20), c.PrecinctID) SubMerID, p.HouseName SubMerName,
    ISNULL(c.ActualChargeSum, ISNULL(c.ChargeSum, 0) - ISNULL(c.Discount, 0)) - ISNULL(c.PaidChargeSum, 0) ActualChargeSum
  FROM Wygl_Charge_CustomerChargeDetail c
  LEFT JOIN Wygl_Tenement_CustomerInfo t ON t.ID = c.CustomerID
  LEFT JOIN CRM_HouseInfo h ON h.ID = c.HouseID
  LEFT JOIN CRM_HouseInfo p ON p.ID = c.PrecinctID
  LEFT JOIN Wygl_Charge_ChargeItem i ON i.ID = c.ChargeItemID
  WHERE c.ID IN (SELECT F1 FROM dbo.f_splitstr(@IDS, ',')) AND ISNULL(c.IsPaid, 0) = 0
  ORDER BY c.ID
  RETURN 1
END
SET @i = 0
WHILE dbo.Get_StrArrayStrOfIndex(@ChargeItemID, ',', @i) <> ''
BEGIN
  INSERT INTO @Items (N, ChargeItemID, Amount)
  VALUES (@i, CONVERT(bigint, dbo.Get_StrArrayStrOfIndex(@ChargeItemID, ',', @i)), CONVERT(decimal(18,2), dbo.Get_StrArrayStrOfIndex(@OccurBalances, ',', @i)))
  SET @i = @i + 1
END
SELECT x.N ID, @CustomerID CustomerID, t.CustomerName, h.HouseName, x.ChargeItemID, i.ChargeItemName ProductName, h.PrecinctID, p.HouseShortName PrecinctName,
  h.DepartmentID OrderOrg, CONVERT(varchar(20), h.PrecinctID) SubMerID, p.HouseName SubMerName, x.Amount ActualChargeSum
FROM @Items x
LEFT JOIN CRM_HouseInfo h ON h.ID = @HouseID
LEFT JOIN CRM_HouseInfo p ON p.ID = h.PrecinctID
LEFT JOIN Wygl_Tenement_CustomerInfo t ON t.ID = @CustomerID
LEFT JOIN Wygl_Charge_ChargeItem i ON i.ID = x.ChargeItemID
ORDER BY x.N
RETURN 1
GO

-- The orders behind receipt or trade numbers (comma-separated).
CREATE PROCEDURE Charge_API_GetOrderNoByBillNum @IDS varchar(5000)
AS
SELECT DISTINCT o.OrderNo FROM Wygl_Charge_Orders o
WHERE o.BillNo IN (SELECT F1 FROM dbo.f_splitstr(@IDS, ',')) OR o.BankBillNo IN (SELECT F1 FROM dbo.f_splitstr(@IDS, ','))
  OR o.OrderNo IN (SELECT p.OrderNo FROM Wygl_Charge_ChargePayment p WHERE p.BillNo IN (SELECT F1 FROM dbo.f_splitstr(@IDS, ',')) AND p.IsCanceled = 0)
GO

-- Deposit entries of houses (IDs comma-separated, '' all) in a date range, of one deposit item when @ChargeID > 0.
CREATE PROCEDURE Charge_Deposit_DepositOccurDetail @HouseID varchar(8000) = '', @BeginDate varchar(10) = '', @EndDate varchar(10) = '', @ChargeID bigint = 0,
  @CustomerName varchar(200) = '', @PrintType int = 0, @UserID bigint = 0
AS
SELECT d.ID, d.MainID, d.HouseID, h.HouseName, d.CustomerID, t.CustomerName, d.ChargeID, d.SubjectCode, s.SubjectName, d.OperatorDate, d.BeforeBalance,
  d.OccurBalance, d.AfterBalance, d.BillType, d.BillNum, d.Remark
FROM Wygl_Charge_ChargeDepositDetail d
LEFT JOIN CRM_HouseInfo h ON h.ID = d.HouseID
LEFT JOIN Wygl_Tenement_CustomerInfo t ON t.ID = d.CustomerID
LEFT JOIN Wygl_Charge_SysSubject s ON s.SubjectCode = d.SubjectCode
WHERE ISNULL(d.IsCanceled, 0) = 0
  AND (ISNULL(@HouseID, '') = '' OR d.HouseID IN (SELECT F1 FROM dbo.f_splitstr(@HouseID, ',')))
  AND (ISNULL(@ChargeID, 0) = 0 OR d.ChargeID = CONVERT(varchar(50), @ChargeID))
  AND (ISNULL(@CustomerName, '') = '' OR t.CustomerName LIKE '%' + @CustomerName + '%')
  AND (ISNULL(@BeginDate, '') = '' OR d.OperatorDate >= CONVERT(datetime, @BeginDate))
  AND (ISNULL(@EndDate, '') = '' OR d.OperatorDate < DATEADD(d, 1, CONVERT(datetime, @EndDate)))
ORDER BY d.OperatorDate, d.ID
GO

-- Deposit balances as of a date (entries up to its end), by deposit: taken, paid back, balance; filters as the list above, and the
-- range of takings and of pay-backs.
CREATE PROCEDURE Charge_Deposit_DepositBalanceDetail2 @HouseID varchar(8000) = '', @ChargeID bigint = 0, @CustomerName varchar(200) = '',
  @OperatorDate varchar(10) = '', @SubtractType varchar(100) = '', @UserID bigint = 0, @SubtractStartDate varchar(20) = '', @SubtractEndDate varchar(20) = '',
  @AddStartDate varchar(20) = '', @AddEndDate varchar(20) = ''
AS
SELECT m.ID, m.CustomerID, t.CustomerName, d.HouseID, h.HouseName, m.ChargeID,
  SUM(CASE WHEN d.OccurBalance > 0 THEN d.OccurBalance ELSE 0 END) AddSum, SUM(CASE WHEN d.OccurBalance < 0 THEN d.OccurBalance ELSE 0 END) SubtractSum,
  SUM(d.OccurBalance) Balance
FROM Wygl_Charge_ChargeDeposit m
INNER JOIN Wygl_Charge_ChargeDepositDetail d ON d.MainID = m.ID AND ISNULL(d.IsCanceled, 0) = 0 AND ISNULL(d.IsEnterAccount, 1) = 1
LEFT JOIN CRM_HouseInfo h ON h.ID = d.HouseID
LEFT JOIN Wygl_Tenement_CustomerInfo t ON t.ID = m.CustomerID
WHERE (ISNULL(@HouseID, '') = '' OR d.HouseID IN (SELECT F1 FROM dbo.f_splitstr(@HouseID, ',')))
  AND (ISNULL(@ChargeID, 0) = 0 OR m.ChargeID = @ChargeID)
  AND (ISNULL(@CustomerName, '') = '' OR t.CustomerName LIKE '%' + @CustomerName + '%')
  AND (ISNULL(@OperatorDate, '') = '' OR d.OperatorDate < DATEADD(d, 1, CONVERT(datetime, @OperatorDate)))
  AND (d.OccurBalance < 0 OR ISNULL(@AddStartDate, '') = '' OR d.OperatorDate >= CONVERT(datetime, @AddStartDate))
  AND (d.OccurBalance < 0 OR ISNULL(@AddEndDate, '') = '' OR d.OperatorDate < DATEADD(d, 1, CONVERT(datetime, @AddEndDate)))
  AND (d.OccurBalance > 0 OR ISNULL(@SubtractStartDate, '') = '' OR d.OperatorDate >= CONVERT(datetime, @SubtractStartDate))
  AND (d.OccurBalance > 0 OR ISNULL(@SubtractEndDate, '') = '' OR d.OperatorDate < DATEADD(d, 1, CONVERT(datetime, @SubtractEndDate)))
GROUP BY m.ID, m.CustomerID, t.CustomerName, d.HouseID, h.HouseName, m.ChargeID
ORDER BY m.ID
GO
