-- Procedures of the tax-invoice area.

-- The invoice lines of the payments (@PaymentIDs) and prepayments (@PreIDs) being invoiced: one line a payment, a charge detail being one period.
CREATE PROCEDURE Charge_Bill_DisplayForDZFP @PaymentIDs varchar(max), @SessionID varchar(1000), @PreIDs varchar(max), @UserID bigint, @ChargeBacklist varchar(max) = NULL
AS
SELECT a.ChargeItemID ChargeItem, i.ChargeItemName, i.GoodsTaxNo, i.GoodsTaxName, i.PriceUnit, a.ChargePaid BillFund, a.DisCount, a.TaxRate, a.TaxAmount,
  a.NotTaxAmount, d.Amount, d.Price, 1 PeriodCnt, 0 DummyMeterID, CONVERT(varchar(10), d.CalcStartDate, 120) CalcDate, m.LastReadDegree, m.CurrentReadDegree,
  m.UseDegrees
FROM Wygl_Charge_ChargePayment a
LEFT JOIN Wygl_Charge_ChargeItem i ON i.ID = a.ChargeItemID
LEFT JOIN Wygl_Charge_CustomerChargeDetail d ON d.ID = a.ChargeDetailID
LEFT JOIN Wygl_Charge_HouseMeterDegrees m ON m.CustomerChargeDetailID = d.ID
WHERE a.ID IN (SELECT F1 FROM dbo.f_splitstr(@PaymentIDs, ','))
UNION ALL
SELECT b.ChargeItemID, i.ChargeItemName, i.GoodsTaxNo, i.GoodsTaxName, i.PriceUnit, b.OccurBalance, 0, b.TaxRate, b.TaxAmount, b.NotTaxAmount, NULL, NULL, 1, 0,
  NULL, NULL, NULL, NULL
FROM Wygl_Charge_PrePaymentDetail b
LEFT JOIN Wygl_Charge_ChargeItem i ON i.ID = b.ChargeItemID
WHERE b.ID IN (SELECT F1 FROM dbo.f_splitstr(@PreIDs, ','))
GO

-- Tax invoices (BillTax): the procedures its jobs call, worked out from their callers (shared/areas/billtax.md).
-- An issued e-invoice is one Bill_BillUsed row (type, number, code); its request is one Bill_DzBillInfo row (OrderNo);
-- the payments (Wygl_Charge_ChargePayment) and prepayments (Wygl_Charge_PrePaymentDetail) it covers carry its
-- number (BillNo/BillNum, BillCode, BillType) and their request (DzID).

-- Tax-invoice books by title, state, code, number range, operator and date.
CREATE PROCEDURE Charge_Bill_BillTaxSearch @Title varchar(500), @IsCanceled varchar(50), @BillCode varchar(100), @BeginBillNum varchar(100),
  @EndBillNum varchar(100), @OpUserID bigint, @BeginOpDate varchar(10), @EndOpDate varchar(10), @UserID int
AS
SELECT t.ID, t.Title, t.BillCode, t.BeginBillNum, t.EndBillNum, t.OpUserID, t.OpDate, t.IsCanceled, t.IsSubmitCheck
FROM Bill_BillTax t
WHERE (@Title = '' OR t.Title LIKE '%' + @Title + '%')
  AND (@IsCanceled = '' OR ISNULL(t.IsCanceled, 0) IN (SELECT F1 FROM dbo.f_splitstr(@IsCanceled, ',')))
  AND (@BillCode = '' OR t.BillCode = @BillCode)
  AND (@BeginBillNum = '' OR t.EndBillNum >= @BeginBillNum)
  AND (@EndBillNum = '' OR t.BeginBillNum <= @EndBillNum)
  AND (ISNULL(@OpUserID, 0) = 0 OR t.OpUserID = @OpUserID)
  AND (@BeginOpDate = '' OR t.OpDate >= CONVERT(datetime, @BeginOpDate))
  AND (@EndOpDate = '' OR t.OpDate < DATEADD(day, 1, CONVERT(datetime, @EndOpDate)))
ORDER BY t.ID
GO

-- The tax invoices of the books, by state, code, number range, drawer, date, book and class
-- (@EmptyBillCode = '1': only those with no code yet).
CREATE PROCEDURE Charge_Bill_BillTaxDetailSearch @IsCanceled varchar(50), @BillCode varchar(100), @BeginBillNum varchar(100), @EndBillNum varchar(100),
  @DealUserID bigint, @BeginUsedDate varchar(10), @EndUsedDate varchar(10), @BillTaxID bigint, @EmptyBillCode varchar(100), @BillClass varchar(100),
  @UserID int
AS
SELECT d.ID, d.BillTaxID, d.BillUsedID, d.BillNum, d.BillCode, d.BillClass, d.DealUserID, d.UsedDate, d.IsCanceled, t.Title
FROM Bill_BillTaxDetail d
LEFT JOIN Bill_BillTax t ON t.ID = d.BillTaxID
WHERE (@IsCanceled = '' OR ISNULL(d.IsCanceled, 0) IN (SELECT F1 FROM dbo.f_splitstr(@IsCanceled, ',')))
  AND (@BillCode = '' OR d.BillCode = @BillCode)
  AND (@BeginBillNum = '' OR d.BillNum >= @BeginBillNum)
  AND (@EndBillNum = '' OR d.BillNum <= @EndBillNum)
  AND (ISNULL(@DealUserID, 0) = 0 OR d.DealUserID = @DealUserID)
  AND (@BeginUsedDate = '' OR d.UsedDate >= CONVERT(datetime, @BeginUsedDate))
  AND (@EndUsedDate = '' OR d.UsedDate < DATEADD(day, 1, CONVERT(datetime, @EndUsedDate)))
  AND (ISNULL(@BillTaxID, 0) = 0 OR d.BillTaxID = @BillTaxID)
  AND (@EmptyBillCode <> '1' OR ISNULL(d.BillCode, '') = '')
  AND (@BillClass = '' OR d.BillClass = @BillClass)
ORDER BY d.BillNum
GO

-- A book is deleted with its invoices and their lines, unless it is submitted for checking ("code|message").
CREATE PROCEDURE Charge_Bill_TaxDelete @BillTaxID bigint, @UserID int
AS
IF EXISTS (SELECT 1 FROM Bill_BillTax WHERE ID = @BillTaxID AND ISNULL(IsSubmitCheck, 0) = 1)
BEGIN
  SELECT '-1|已提交审核，不能删除'
  RETURN -1
END
DELETE FROM Bill_BillTaxDetail_BillDetail WHERE BillTaxDetailID IN (SELECT ID FROM Bill_BillTaxDetail WHERE BillTaxID = @BillTaxID)
DELETE FROM Bill_BillTaxDetail WHERE BillTaxID = @BillTaxID
DELETE FROM Bill_BillTax WHERE ID = @BillTaxID
GO

-- One tax invoice is deleted with its lines, unless its book is submitted for checking.
CREATE PROCEDURE Charge_Bill_TaxDetailDelete @BillTaxDetailID bigint, @UserID int
AS
IF EXISTS (SELECT 1 FROM Bill_BillTaxDetail d JOIN Bill_BillTax t ON t.ID = d.BillTaxID WHERE d.ID = @BillTaxDetailID AND ISNULL(t.IsSubmitCheck, 0) = 1)
BEGIN
  SELECT '-1|已提交审核，不能删除'
  RETURN -1
END
DELETE FROM Bill_BillTaxDetail_BillDetail WHERE BillTaxDetailID = @BillTaxDetailID
DELETE FROM Bill_BillTaxDetail WHERE ID = @BillTaxDetailID
GO

-- A book is submitted for checking (1) or taken back (0).
CREATE PROCEDURE Charge_Bill_TaxSubmitCheck @BillTaxID bigint, @IsSubmitCheck tinyint, @UserID int
AS
UPDATE Bill_BillTax SET IsSubmitCheck = @IsSubmitCheck, SubmitCheckUserID = @UserID, SubmitCheckDate = GETDATE() WHERE ID = @BillTaxID
GO

-- The request of an invoice, kept by its order number: written before sending (IsBill 0) and again
-- with the provider's answer (1 issued, 0 failed); the payments and prepayments it covers point at it. Answers its ID.
CREATE PROCEDURE Wygl_APP_DzBillInfo_Save @PrecinctID bigint, @ChargePaymentIDs varchar(max), @ChargePreIDs varchar(max), @SessionID varchar(1000),
  @CustomerName nvarchar(1000), @CustomerTaxCode varchar(1000), @CustomerAddressPhone nvarchar(1000), @CustomerBankAccount nvarchar(1000),
  @Fpqqlsh varchar(1000), @OrderNo varchar(1000), @TaxNo varchar(1000), @Identity varchar(1000), @Remark nvarchar(1000),
  @Xml1 nvarchar(max) = NULL, @Xml2 nvarchar(max) = NULL, @Xml3 nvarchar(max) = NULL, @IsBill int, @UserID bigint
AS
DECLARE @ID bigint
SELECT @ID = MAX(ID) FROM Bill_DzBillInfo WHERE OrderNo = @OrderNo
IF @ID IS NULL
BEGIN
  INSERT INTO Bill_DzBillInfo (PrecinctID, ChargePaymentID, ChargePreID, SessionID, CustomerName, CustomerTaxCode, CustomerAddressPhone,
    CustomerBankAccount, Fpqqlsh, OrderNo, TaxNo, BillIdentity, Remark, IsBill, Xml1, Xml2, Xml3, CreateUserID, CreateDate)
  VALUES (@PrecinctID, @ChargePaymentIDs, @ChargePreIDs, @SessionID, @CustomerName, @CustomerTaxCode, @CustomerAddressPhone,
    @CustomerBankAccount, @Fpqqlsh, @OrderNo, @TaxNo, @Identity, @Remark, @IsBill, @Xml1, @Xml2, @Xml3, @UserID, GETDATE())
  SET @ID = SCOPE_IDENTITY()
END
ELSE
  UPDATE Bill_DzBillInfo SET PrecinctID = @PrecinctID, ChargePaymentID = @ChargePaymentIDs, ChargePreID = @ChargePreIDs, SessionID = @SessionID,
    CustomerName = @CustomerName, CustomerTaxCode = @CustomerTaxCode, CustomerAddressPhone = @CustomerAddressPhone,
    CustomerBankAccount = @CustomerBankAccount, Fpqqlsh = @Fpqqlsh, TaxNo = @TaxNo, BillIdentity = @Identity, Remark = @Remark, IsBill = @IsBill,
    Xml1 = ISNULL(@Xml1, Xml1), Xml2 = ISNULL(@Xml2, Xml2), Xml3 = ISNULL(@Xml3, Xml3)
  WHERE ID = @ID
UPDATE Wygl_Charge_ChargePayment SET DzID = @ID WHERE ID IN (SELECT F1 FROM dbo.f_splitstr(@ChargePaymentIDs, ','))
UPDATE Wygl_Charge_PrePaymentDetail SET DzID = @ID WHERE ID IN (SELECT F1 FROM dbo.f_splitstr(@ChargePreIDs, ','))
SELECT @ID AS ID
GO

-- One line of a request's invoice.
CREATE PROCEDURE Wygl_APP_DzBillDetail_Save @DzID bigint, @GoodsTaxNo varchar(50), @SPMC nvarchar(500), @XMDJ decimal(18,6), @XMSL decimal(18,6),
  @TaxRate decimal(18,2), @NotTaxAmount decimal(18,2), @TaxAmount decimal(18,2), @UserID bigint
AS
INSERT INTO Bill_DzBillInfoDetail (DzID, GoodsTaxNo, SPMC, XMDJ, XMSL, TaxRate, NotTaxAmount, TaxAmount, CreateUserID, CreateDate)
VALUES (@DzID, @GoodsTaxNo, @SPMC, @XMDJ, @XMSL, @TaxRate, @NotTaxAmount, @TaxAmount, @UserID, GETDATE())
SELECT SCOPE_IDENTITY() AS ID
GO

-- An issued invoice is booked: its bill (Bill_BillUsed, one row a type, number and code) with
-- title, buyer, links and the amount of what it covers; the payments and prepayments carry its number; its request
-- (@DzID, else the one of @OrderNo) is marked issued, and gives the payments when the caller names none.
-- Answers the bill's ID first.
CREATE PROCEDURE Wygl_APP_Bill_InputSave @BillNum varchar(100), @BillCode varchar(100), @BillType varchar(10), @BillTitle nvarchar(1000),
  @ChargePaymentIDs varchar(max) = NULL, @ChargePreIDs varchar(max) = NULL, @SessionID varchar(1000) = '', @BillJPGUrl varchar(1000) = '',
  @BillPDFUrl varchar(1000) = '', @BillRemark nvarchar(1000) = '', @CustomerTaxCode varchar(1000) = '', @CustomerAddressPhone nvarchar(1000) = '',
  @CustomerBankAccount nvarchar(1000) = '', @Fpqqlsh varchar(1000) = '', @OrderNo varchar(1000) = NULL, @TaxNo varchar(1000) = '',
  @Identity varchar(1000) = '', @UserID bigint = 0, @DzID bigint = 0, @Uid varchar(1000) = ''
AS
IF ISNULL(@DzID, 0) = 0 AND ISNULL(@OrderNo, '') <> ''
  SELECT @DzID = MAX(ID) FROM Bill_DzBillInfo WHERE OrderNo = @OrderNo
IF ISNULL(@DzID, 0) > 0
BEGIN
  SELECT @ChargePaymentIDs = ISNULL(@ChargePaymentIDs, ChargePaymentID), @ChargePreIDs = ISNULL(@ChargePreIDs, ChargePreID),
    @OrderNo = ISNULL(@OrderNo, OrderNo), @TaxNo = CASE WHEN ISNULL(@TaxNo, '') = '' THEN TaxNo ELSE @TaxNo END,
    @Identity = CASE WHEN ISNULL(@Identity, '') = '' THEN BillIdentity ELSE @Identity END
  FROM Bill_DzBillInfo WHERE ID = @DzID
  UPDATE Bill_DzBillInfo SET IsBill = 1, BillNum = @BillNum, BillCode = @BillCode WHERE ID = @DzID
END
SET @ChargePaymentIDs = ISNULL(@ChargePaymentIDs, '')
SET @ChargePreIDs = ISNULL(@ChargePreIDs, '')
DECLARE @Fund decimal(18,2), @PreFund decimal(18,2), @CustomerID bigint, @BillUsedID bigint
SELECT @Fund = ISNULL(SUM(ChargePaid), 0), @CustomerID = MAX(CustomerID) FROM Wygl_Charge_ChargePayment
WHERE ID IN (SELECT F1 FROM dbo.f_splitstr(@ChargePaymentIDs, ','))
SELECT @PreFund = ISNULL(SUM(OccurBalance), 0), @CustomerID = ISNULL(@CustomerID, MAX(CustomerID)) FROM Wygl_Charge_PrePaymentDetail
WHERE ID IN (SELECT F1 FROM dbo.f_splitstr(@ChargePreIDs, ','))
SELECT @BillUsedID = MAX(ID) FROM Bill_BillUsed WHERE BillType = @BillType AND BillNum = @BillNum AND BillCode = @BillCode
IF @BillUsedID IS NULL
BEGIN
  INSERT INTO Bill_BillUsed (BillType, BillNum, BillCode, IsUsed, UsedDate, DealUserID, OpDate) VALUES (@BillType, @BillNum, @BillCode, 1, GETDATE(), @UserID, GETDATE())
  SET @BillUsedID = SCOPE_IDENTITY()
END
UPDATE Bill_BillUsed SET BillTitle = @BillTitle, BillFund = @Fund + @PreFund, Remark = @BillRemark, CustomerID = @CustomerID, IsUsed = 1,
  BillJPGUrl = @BillJPGUrl, BillPDFUrl = @BillPDFUrl, Fpqqlsh = @Fpqqlsh, BillOrderNo = @OrderNo, BillTaxNo = @TaxNo, BillIdentity = @Identity,
  CustomerTaxCode = @CustomerTaxCode, CustomerAddressPhone = @CustomerAddressPhone, CustomerBankAccount = @CustomerBankAccount
WHERE ID = @BillUsedID
UPDATE Wygl_Charge_ChargePayment SET BillType = @BillType, BillNo = @BillNum, BillCode = @BillCode, DzID = CASE WHEN ISNULL(@DzID, 0) > 0 THEN @DzID ELSE DzID END
WHERE ID IN (SELECT F1 FROM dbo.f_splitstr(@ChargePaymentIDs, ','))
UPDATE Wygl_Charge_PrePaymentDetail SET BillType = @BillType, BillNum = @BillNum, BillCode = @BillCode, DzID = CASE WHEN ISNULL(@DzID, 0) > 0 THEN @DzID ELSE DzID END
WHERE ID IN (SELECT F1 FROM dbo.f_splitstr(@ChargePreIDs, ','))
SELECT @BillUsedID AS BillUsedID, @BillType AS BillType, @BillNum AS BillNum, @BillCode AS BillCode, @Fund + @PreFund AS BillFund
GO

-- The reversing invoice of an exchange's source bill (Charge_Bill_ChargeBillDetail), issued under a request of
-- its own that refers (@IsRef = 1) to the exchange's order @OrderNo, is booked: its bill carries the source's title and
-- negative amount, the exchange and the source bill are charged back by it, and the retried request @DzID is marked
-- issued. Answers the bill's ID.
CREATE PROCEDURE Wygl_APP_Bill_BuyAuto @BillNum varchar(100), @BillCode varchar(100), @BillJPGUrl varchar(1000) = '', @BillPDFUrl varchar(1000) = '',
  @BillType varchar(10), @PrecinctID bigint = 0, @UserID bigint = 0, @IsRef int = 0, @OrderNo varchar(100), @DzID bigint = 0
AS
DECLARE @SourType varchar(20), @SourNum varchar(100), @SourCode varchar(100), @SourID bigint, @Title nvarchar(1000), @Fund decimal(18,2),
  @CustomerID bigint, @BillUsedID bigint
SELECT TOP 1 @SourType = SourBillType, @SourNum = SourBillNum, @SourCode = SourBillCode FROM Bill_BillProcess WHERE Fpqqlsh = @OrderNo ORDER BY ID DESC
SELECT @SourID = MAX(ID) FROM Bill_BillUsed WHERE BillType = @SourType AND BillNum = @SourNum AND BillCode = @SourCode
SELECT @Title = BillTitle, @Fund = -BillFund, @CustomerID = CustomerID FROM Bill_BillUsed WHERE ID = @SourID
SELECT @BillUsedID = MAX(ID) FROM Bill_BillUsed WHERE BillType = @BillType AND BillNum = @BillNum AND BillCode = @BillCode
IF @BillUsedID IS NULL
BEGIN
  INSERT INTO Bill_BillUsed (BillType, BillNum, BillCode, IsUsed, UsedDate, DealUserID, OpDate) VALUES (@BillType, @BillNum, @BillCode, 1, GETDATE(), @UserID, GETDATE())
  SET @BillUsedID = SCOPE_IDENTITY()
END
UPDATE Bill_BillUsed SET BillTitle = @Title, BillFund = @Fund, CustomerID = @CustomerID, IsUsed = 1, BillJPGUrl = @BillJPGUrl, BillPDFUrl = @BillPDFUrl,
  BillOrderNo = (SELECT OrderNo FROM Bill_DzBillInfo WHERE ID = @DzID)
WHERE ID = @BillUsedID
IF @IsRef = 1
BEGIN
  UPDATE Bill_BillProcess SET OpposeBillType = @BillType, OpposeBillNum = @BillNum, OpposeBillCode = @BillCode WHERE Fpqqlsh = @OrderNo
  UPDATE Bill_BillUsed SET IsChange = 1, ChargeBackBillType = @BillType, ChargeBackBillNum = @BillNum, ChargeBackBillCode = @BillCode WHERE ID = @SourID
END
IF ISNULL(@DzID, 0) > 0
  UPDATE Bill_DzBillInfo SET IsBill = 1, BillNum = @BillNum, BillCode = @BillCode WHERE ID = @DzID
SELECT @BillUsedID AS BillUsedID
GO

-- When param 303534094/1 = 1: the seller of the charge items being invoiced (payments, prepayments, or those
-- of bill @BillUsedID), where an item has its own.
CREATE PROCEDURE Charge_Bill_DisplayForTaxSetting @PaymentIDs varchar(max), @PreIDs varchar(max), @BillUsedID bigint, @UserID bigint
AS
SELECT TOP 1 s.CompanyName, s.TaxNo, s.Address, s.LinkPhone, s.BankName, s.BankNo, s.AppID, s.AppKey
FROM Wygl_System_ChargeItemTaxSetting s
WHERE s.ChargeItemID IN (SELECT ChargeItemID FROM Wygl_Charge_ChargePayment WHERE ID IN (SELECT F1 FROM dbo.f_splitstr(@PaymentIDs, ',')))
   OR s.ChargeItemID IN (SELECT ChargeItemID FROM Wygl_Charge_PrePaymentDetail WHERE ID IN (SELECT F1 FROM dbo.f_splitstr(@PreIDs, ',')))
   OR s.ChargeItemID IN (SELECT p.ChargeItemID FROM Wygl_Charge_ChargePayment p JOIN Bill_BillUsed b ON b.BillNum = p.BillNo AND b.BillCode = p.BillCode
                         WHERE b.ID = @BillUsedID)
ORDER BY s.ID
GO

-- Refusal: a payment is reversed as charging reverses one: the row leaves the live ones (IsCanceled 1), a row of
-- SubjectCode '300125' with the negative amounts refers to it (RefPaymentID), and its receivable owes the amount again
-- (paid, or frozen while not entered, and the discount given with it). A missing or reversed payment answers -1.
CREATE PROCEDURE Charge_Calc_PaymentCancel @RowID bigint, @BillFlag varchar(2) = '', @ByBill int = 0, @UserID int = 0
AS
DECLARE @Paid decimal(18,2), @Discount decimal(18,2), @Entered int, @DetailID bigint
SELECT @Paid = ChargePaid, @Discount = ISNULL(DisCount, 0), @Entered = ISNULL(IsEnterAccount, 1), @DetailID = ChargeDetailID
FROM Wygl_Charge_ChargePayment WHERE ID = @RowID AND ISNULL(IsCanceled, 0) = 0
IF @Paid IS NULL
  RETURN -1
INSERT INTO Wygl_Charge_ChargePayment (VoucherBatchGuid, VoucherBatchID, HouseID, PrecinctID, ChargeItemID, ChargeDetailID, SquareTypeID, CustomerID,
  UserID, SubjectCode, PayBankNo, ChargePaid, DisCount, TaxRate, TaxAmount, NotTaxAmount, RealDoDate, IsDayClosing, IsClosing, IsCanceled,
  IsEnterAccount, RefPaymentID)
SELECT VoucherBatchGuid, VoucherBatchID, HouseID, PrecinctID, ChargeItemID, ChargeDetailID, SquareTypeID, CustomerID, @UserID, '300125', PayBankNo,
  -ChargePaid, -DisCount, TaxRate, -TaxAmount, -NotTaxAmount, GETDATE(), 0, 0, 0, IsEnterAccount, ID
FROM Wygl_Charge_ChargePayment WHERE ID = @RowID
UPDATE Wygl_Charge_ChargePayment SET IsCanceled = 1 WHERE ID = @RowID
UPDATE Wygl_Charge_CustomerChargeDetail
SET PaidChargeSum = ISNULL(PaidChargeSum, 0) - CASE WHEN @Entered = 1 THEN @Paid ELSE 0 END,
  FrozenChargeSum = ISNULL(FrozenChargeSum, 0) - CASE WHEN @Entered = 1 THEN 0 ELSE @Paid END,
  ActualChargeSum = ISNULL(ActualChargeSum, ISNULL(ChargeSum, 0) - ISNULL(Discount, 0)) + @Discount,
  Discount = ISNULL(Discount, 0) - @Discount, IsPaid = 0, PaidDate = NULL
WHERE ID = @DetailID
GO

-- A payment is red-flushed against the reversing invoice @BillType/@BillNum/@BillCode: reversed as
-- Charge_Calc_PaymentCancel does, the reversing row carrying that invoice and the remark. @IsCheck = 1 only asks whether
-- it may be. A refusal comes back as text in the first cell.
CREATE PROCEDURE Charge_Calc_PaymentCorrect @RowID bigint, @Remark varchar(80) = '', @ChargePaid decimal(18,2) = 0, @BillType varchar(20) = '',
  @BillNum varchar(20) = '', @BillCode varchar(50) = '', @UserID int = 0, @IsRefunds int = 0, @SquareTypeID varchar(50) = '',
  @BankCardNumber varchar(1000) = '', @IsCharge int = 0, @PurveyCompanyID bigint = 0, @IsCheck int = 0
AS
IF NOT EXISTS (SELECT 1 FROM Wygl_Charge_ChargePayment WHERE ID = @RowID AND ISNULL(IsCanceled, 0) = 0)
BEGIN
  SELECT '款项不存在或已冲销，不能红冲' AS Msg
  RETURN 0
END
IF @IsCheck = 1
BEGIN
  SELECT '' AS Msg
  RETURN 0
END
EXEC Charge_Calc_PaymentCancel @RowID, '1', 1, @UserID
UPDATE Wygl_Charge_ChargePayment SET BillType = @BillType, BillNo = @BillNum, BillCode = @BillCode, Remark = @Remark WHERE RefPaymentID = @RowID
SELECT '' AS Msg
GO

-- A prepayment is red-flushed against the reversing invoice: a negative copy (SubjectCode '300125')
-- carrying that invoice refers to it, both leave the live rows, and the balance (the sum of the live rows) goes down by it. @IsCheck = 1 only asks whether it may be.
-- A refusal (missing or reversed row, a balance that would go below zero) answers its text and -1.
CREATE PROCEDURE Charge_Calc_PrePaymentCorrect @RowID bigint, @Remark varchar(80) = '', @ChargePaid decimal(18,2) = 0, @BillType varchar(20) = '',
  @BillNum varchar(20) = '', @BillCode varchar(50) = '', @IsRefunds int = 0, @UserID bigint = 0, @BankCardNumber varchar(1000) = '',
  @IsCharge int = 0, @PurveyCompanyID bigint = 0, @IsCheck int = 0, @SquareTypeID varchar(50) = ''
AS
DECLARE @Occur decimal(18,2), @Balance decimal(18,2), @PreID bigint
SELECT @Occur = d.OccurBalance, @Balance = ISNULL(p.Balance, 0), @PreID = p.ID
FROM Wygl_Charge_PrePaymentDetail d
LEFT JOIN Wygl_Charge_PrePayment p ON p.CustomerID = d.CustomerID AND p.HouseID = d.HouseID AND p.ChargeItemID = d.ChargeItemID
WHERE d.ID = @RowID AND ISNULL(d.IsCanceled, 0) = 0
IF @Occur IS NULL
BEGIN
  SELECT '预收款不存在或已冲销，不能红冲' AS Msg
  RETURN -1
END
IF @Balance - @Occur < 0
BEGIN
  SELECT '冲销此笔流水将导致预收款余额为负！' AS Msg
  RETURN -1
END
IF @IsCheck = 1
  RETURN 0
INSERT INTO Wygl_Charge_PrePaymentDetail (VoucherBatchGuid, HouseID, ChargeItemID, SquareTypeID, CustomerID, UserID, SubjectCode, PayBankNo,
  OccurBalance, TaxRate, TaxAmount, NotTaxAmount, OperatorDate, IsDayClosing, IsClosing, IsCanceled, BeforeBalance, AfterBalance, IsEnterAccount,
  PrecinctID, BillType, BillNum, BillCode, RefPrePaymentID, Remark)
SELECT VoucherBatchGuid, HouseID, ChargeItemID, SquareTypeID, CustomerID, @UserID, '300125', PayBankNo, -OccurBalance, TaxRate, -TaxAmount,
  -NotTaxAmount, GETDATE(), 0, 0, 1, @Balance, @Balance - @Occur, 0, PrecinctID, @BillType, @BillNum, @BillCode, ID, @Remark
FROM Wygl_Charge_PrePaymentDetail WHERE ID = @RowID
UPDATE Wygl_Charge_PrePaymentDetail SET IsCanceled = 1 WHERE ID = @RowID
UPDATE Wygl_Charge_PrePayment SET Balance = Balance - @Occur WHERE ID = @PreID
SELECT '' AS Msg
GO

-- A source bill is exchanged for the invoice just issued (@DestBillNum/@DestBillCode): the new bill is booked with the
-- title, buyer, links and amount of the source; the source is marked changed and, when a reversing invoice was
-- issued for it, charged back by that one; with @IsSourToDest = '1' the payments and prepayments of the source move
-- to the new bill. Answers '' (or a refusal's text) in the first cell.
CREATE PROCEDURE Charge_Bill_ChargeBillDetail @SourBillType varchar(20), @SourBillNum varchar(20), @SourBillCode varchar(50), @SourList varchar(max) = '',
  @DestBillType varchar(20), @DestList varchar(max) = '', @BillProcessState int = 0, @OpposeBillType varchar(20) = '', @OpposeBillNum varchar(20) = '',
  @OpposeBillCode varchar(100) = '', @IsSourToDest varchar(1) = '0', @IsDestToSour varchar(1) = '0', @BillTitle nvarchar(1000) = '',
  @CustomerTaxCode varchar(1000) = '', @CustomerAddressPhone nvarchar(1000) = '', @CustomerBankAccount nvarchar(1000) = '', @Fpqqlsh varchar(1000) = '',
  @OrderNo varchar(1000) = '', @PrecinctID varchar(1000) = '', @UserID int = 0, @DestBillNum varchar(1000), @DestBillCode varchar(1000),
  @BillJPGUrl varchar(1000) = '', @BillPDFUrl varchar(1000) = '', @ChargePaymentID varchar(max) = ''
AS
DECLARE @SourID bigint, @DestID bigint, @Fund decimal(18,2), @CustomerID bigint
SELECT @SourID = MAX(ID) FROM Bill_BillUsed WHERE BillType = @SourBillType AND BillNum = @SourBillNum AND BillCode = @SourBillCode
SELECT @Fund = BillFund, @CustomerID = CustomerID FROM Bill_BillUsed WHERE ID = @SourID
IF @Fund IS NULL
  SELECT @Fund = ISNULL(SUM(ChargePaid), 0), @CustomerID = MAX(CustomerID) FROM Wygl_Charge_ChargePayment
  WHERE ID IN (SELECT F1 FROM dbo.f_splitstr(@ChargePaymentID, ','))
SELECT @DestID = MAX(ID) FROM Bill_BillUsed WHERE BillType = @DestBillType AND BillNum = @DestBillNum AND BillCode = @DestBillCode
IF @DestID IS NULL
BEGIN
  INSERT INTO Bill_BillUsed (BillType, BillNum, BillCode, IsUsed, UsedDate, DealUserID, OpDate) VALUES (@DestBillType, @DestBillNum, @DestBillCode, 1, GETDATE(), @UserID, GETDATE())
  SET @DestID = SCOPE_IDENTITY()
END
UPDATE Bill_BillUsed SET BillTitle = @BillTitle, BillFund = @Fund, CustomerID = @CustomerID, IsUsed = 1, BillJPGUrl = @BillJPGUrl, BillPDFUrl = @BillPDFUrl,
  Fpqqlsh = @Fpqqlsh, BillOrderNo = @OrderNo, CustomerTaxCode = @CustomerTaxCode, CustomerAddressPhone = @CustomerAddressPhone,
  CustomerBankAccount = @CustomerBankAccount
WHERE ID = @DestID
UPDATE Bill_BillUsed SET IsChange = 1, ChangeDate = GETDATE(), ChangeUserID = @UserID,
  ChargeBackBillType = CASE WHEN @OpposeBillNum <> '' THEN @OpposeBillType ELSE ChargeBackBillType END,
  ChargeBackBillNum = CASE WHEN @OpposeBillNum <> '' THEN @OpposeBillNum ELSE ChargeBackBillNum END,
  ChargeBackBillCode = CASE WHEN @OpposeBillNum <> '' THEN @OpposeBillCode ELSE ChargeBackBillCode END
WHERE ID = @SourID
IF @IsSourToDest = '1'
BEGIN
  UPDATE Wygl_Charge_ChargePayment SET BillType = @DestBillType, BillNo = @DestBillNum, BillCode = @DestBillCode
  WHERE BillType = @SourBillType AND BillNo = @SourBillNum AND BillCode = @SourBillCode AND ISNULL(IsCanceled, 0) = 0
  UPDATE Wygl_Charge_PrePaymentDetail SET BillType = @DestBillType, BillNum = @DestBillNum, BillCode = @DestBillCode
  WHERE BillType = @SourBillType AND BillNum = @SourBillNum AND BillCode = @SourBillCode AND ISNULL(IsCanceled, 0) = 0
END
INSERT INTO Bill_BillProcess (SourBillType, SourBillNum, SourBillCode, DestBillType, DestBillNum, DestBillCode, OpposeBillType, OpposeBillNum,
  OpposeBillCode, BillProcessState, Fpqqlsh, UserID, OpDate)
VALUES (@SourBillType, @SourBillNum, @SourBillCode, @DestBillType, @DestBillNum, @DestBillCode, @OpposeBillType, @OpposeBillNum, @OpposeBillCode,
  @BillProcessState, @Fpqqlsh, @UserID, GETDATE())
SELECT '' AS Msg
GO

-- An exchange whose new invoice the provider has accepted but not yet numbered: the exchange is kept under the
-- request serial (state as given) for the retry and query jobs.
CREATE PROCEDURE Charge_Bill_ChargeDzBillDetail @SourBillType varchar(20), @SourBillNum varchar(20), @SourBillCode varchar(50), @FPQQLSH varchar(100),
  @DestBillType varchar(20), @DestList varchar(max) = '', @BillProcessState int = 0, @OpposeBillType varchar(20) = '', @OpposeBillNum varchar(20) = '',
  @OpposeBillCode varchar(100) = '', @UserID int = 0
AS
INSERT INTO Bill_BillProcess (SourBillType, SourBillNum, SourBillCode, DestBillType, OpposeBillType, OpposeBillNum, OpposeBillCode, BillProcessState,
  Fpqqlsh, UserID, OpDate)
VALUES (@SourBillType, @SourBillNum, @SourBillCode, @DestBillType, @OpposeBillType, @OpposeBillNum, @OpposeBillCode, @BillProcessState, @FPQQLSH,
  @UserID, GETDATE())
GO
