-- Store house (WyglClass/src/StoreHouse): the procedures its classes call.
-- Stock is kept per material, store house and batch in SH_MaterialBalance: Amount (units), FreezeAmount (units drawn on
-- unapproved stock-out bills), Balance (money), Price. A stock-out bill freezes its units when written; approving it
-- takes them out of stock, reversing the approval puts them back as frozen.
-- Red offsets (BusinessFlag 9011 for stock-in, the bill's own flag with IsRed=1 for stock-out) and backflushes are
-- bills whose lines point at the line they undo through BackflushDetailId.

-- Approves a stock-out bill (StoreHouseBill.OutBillCheck): its units leave stock and the frozen units are released.
CREATE PROCEDURE SH_OutStoreHouseBill_Check
    @OutBillID BIGINT,
    @CheckUserID BIGINT,
    @UpdateUserID BIGINT
AS
BEGIN
    DECLARE @IsCheck INT, @Flag VARCHAR(10), @StoreHouseID BIGINT
    SELECT @IsCheck = ISNULL(IsCheck, 0), @Flag = BusinessFlag, @StoreHouseID = StoreHouseID FROM SH_StoreHouseBill WHERE ID = @OutBillID
    IF ISNULL(@Flag, '') NOT IN ('9005', '9006', '9007', '9016', '9017') RETURN -9020
    IF @IsCheck = 1 RETURN -9010

    BEGIN TRANSACTION
    UPDATE SH_MaterialBalance SET Amount = SH_MaterialBalance.Amount - t.Amount, FreezeAmount = ISNULL(SH_MaterialBalance.FreezeAmount, 0) - t.Amount,
        Balance = SH_MaterialBalance.Balance - t.Balance, UpdateUserID = @UpdateUserID, UpdateDate = GETDATE()
    FROM (SELECT MaterialID, BatchNo, SUM(Amount) AS Amount, SUM(Balance) AS Balance FROM SH_StoreHouseBillDetail
          WHERE StoreHouseBillID = @OutBillID GROUP BY MaterialID, BatchNo) t
    WHERE SH_MaterialBalance.MaterialID = t.MaterialID AND SH_MaterialBalance.BatchNo = t.BatchNo AND SH_MaterialBalance.StoreHouseID = @StoreHouseID
    UPDATE SH_StoreHouseBill SET IsCheck = 1, TaskCheckStatus = 2, CheckUserID = @CheckUserID, CheckDate = GETDATE(),
        UpdateUserID = @UpdateUserID, UpdateDate = GETDATE()
    WHERE ID = @OutBillID
    COMMIT TRANSACTION
    RETURN 0
END
GO

-- Reverses a stock-out approval (StoreHouseBill.OutBillUnCheck): its units come back into stock, frozen again.
CREATE PROCEDURE SH_OutStoreHouseBill_UnCheck
    @OutBillID BIGINT,
    @UpdateUserID BIGINT
AS
BEGIN
    DECLARE @IsCheck INT, @Flag VARCHAR(10), @StoreHouseID BIGINT, @NCSyncStatus INT
    SELECT @IsCheck = ISNULL(IsCheck, 0), @Flag = BusinessFlag, @StoreHouseID = StoreHouseID, @NCSyncStatus = ISNULL(NCSyncStatus, 0)
    FROM SH_StoreHouseBill WHERE ID = @OutBillID
    IF ISNULL(@Flag, '') NOT IN ('9005', '9006', '9007', '9016', '9017') RETURN -9020
    IF @IsCheck <> 1 OR @NCSyncStatus IN (3, 4) RETURN -9010

    BEGIN TRANSACTION
    UPDATE SH_MaterialBalance SET Amount = SH_MaterialBalance.Amount + t.Amount, FreezeAmount = ISNULL(SH_MaterialBalance.FreezeAmount, 0) + t.Amount,
        Balance = SH_MaterialBalance.Balance + t.Balance, UpdateUserID = @UpdateUserID, UpdateDate = GETDATE()
    FROM (SELECT MaterialID, BatchNo, SUM(Amount) AS Amount, SUM(Balance) AS Balance FROM SH_StoreHouseBillDetail
          WHERE StoreHouseBillID = @OutBillID GROUP BY MaterialID, BatchNo) t
    WHERE SH_MaterialBalance.MaterialID = t.MaterialID AND SH_MaterialBalance.BatchNo = t.BatchNo AND SH_MaterialBalance.StoreHouseID = @StoreHouseID
    UPDATE SH_StoreHouseBill SET IsCheck = 0, TaskCheckStatus = 0, CheckUserID = NULL, CheckDate = NULL,
        UpdateUserID = @UpdateUserID, UpdateDate = GETDATE()
    WHERE ID = @OutBillID
    COMMIT TRANSACTION
    RETURN 0
END
GO

-- Rewrites an unapproved stock-out bill (StoreHouseBill.UpdateOutBill). @BillDetails is the callers' SQL text
-- "select 'f1','f2',...,'n' union all select ...", one select a line, its fields those of a stock-out line
-- (MaterialID, MaterialCode, BatchNo, Price, Amount, Balance, NoTaxAmount, Remark, CostCheckItemID, DrawUserID,
-- FromDetialID, DrawUserName, MaterialRemark, NoTaxPrice, ...) and last the line's number.
-- The old lines' frozen units are released and the new lines' frozen (an approved bill's lines come back into stock and
-- the new ones leave it); a line with too little free stock refuses the whole edit with -902 and the message as the
-- first result.
CREATE PROCEDURE SH_InBillUpdate
    @OutBillID BIGINT,
    @StoreHouseID BIGINT,
    @InOutOpDate DATETIME,
    @BusinessFlag VARCHAR(50),
    @InOutUserID BIGINT,
    @DrawUserID BIGINT,
    @DrawDepartmentID VARCHAR(16),
    @UpdateUserID BIGINT,
    @Remark VARCHAR(500),
    @MaterialUsage BIGINT,
    @ManuBillNo VARCHAR(50),
    @BillDetails VARCHAR(MAX),
    @RepairOrderNo VARCHAR(50) = NULL,
    @DrawUName VARCHAR(50) = NULL,
    @ShareDeptID VARCHAR(30) = NULL,
    @CostDeparmetID VARCHAR(100) = NULL,
    @ApplyBillID VARCHAR(100) = NULL,
    @NewBillNo VARCHAR(100) = NULL,
    @NCBusinessClassCode VARCHAR(20) = NULL,
    @NCBusinessDetailCode VARCHAR(20) = NULL,
    @NCServiceClassCode VARCHAR(20) = NULL,
    @NCService VARCHAR(20) = NULL,
    @NCServiceCode VARCHAR(20) = NULL,
    @NCUsageCode VARCHAR(20) = NULL,
    @CostDeparmetName VARCHAR(200) = NULL
AS
BEGIN
    DECLARE @s VARCHAR(MAX), @row VARCHAR(4000), @p INT, @q INT, @r INT, @c INT, @Msg NVARCHAR(500), @Checked INT
    DECLARE @f TABLE (RowNo INT, ColNo INT, Value NVARCHAR(4000))
    DECLARE @d TABLE (OrderID INT, MaterialID BIGINT, BatchNo VARCHAR(50), Price DECIMAL(18, 6), Amount DECIMAL(18, 4), Balance DECIMAL(18, 4),
        NoTaxAmount DECIMAL(18, 4), Remark NVARCHAR(500), CostCheckItemID BIGINT, DrawUserID BIGINT, FromDetialID BIGINT, DrawUserName NVARCHAR(100),
        MaterialRemark NVARCHAR(500), NoTaxPrice DECIMAL(18, 6))

    SET @s = REPLACE(REPLACE(ISNULL(@BillDetails, ''), ''' union all select ''', CHAR(1)), ''',''', CHAR(2))
    IF LEN(@s) > 9 SET @s = SUBSTRING(@s, 9, LEN(@s) - 9) ELSE SET @s = ''
    SET @r = 0
    WHILE LEN(@s) > 0
    BEGIN
        SET @p = CHARINDEX(CHAR(1), @s)
        IF @p = 0 SET @p = LEN(@s) + 1
        SET @row = LEFT(@s, @p - 1)
        SET @s = SUBSTRING(@s, @p + 1, LEN(@s))
        SET @r = @r + 1
        SET @c = 0
        WHILE @row IS NOT NULL
        BEGIN
            SET @c = @c + 1
            SET @q = CHARINDEX(CHAR(2), @row)
            IF @q = 0
            BEGIN
                INSERT INTO @f (RowNo, ColNo, Value) VALUES (@r, @c, REPLACE(@row, '''''', ''''))
                SET @row = NULL
            END
            ELSE
            BEGIN
                INSERT INTO @f (RowNo, ColNo, Value) VALUES (@r, @c, REPLACE(LEFT(@row, @q - 1), '''''', ''''))
                SET @row = SUBSTRING(@row, @q + 1, 4000)
            END
        END
    END

    INSERT INTO @d (OrderID, MaterialID, BatchNo, Price, Amount, Balance, NoTaxAmount, Remark, CostCheckItemID, DrawUserID, FromDetialID, DrawUserName,
        MaterialRemark, NoTaxPrice)
    SELECT t.RowNo, m.ID, t.BatchNo, CAST(ISNULL(NULLIF(t.Price, ''), '0') AS DECIMAL(18, 6)), CAST(ISNULL(NULLIF(t.Amount, ''), '0') AS DECIMAL(18, 4)),
        CAST(ISNULL(NULLIF(t.Balance, ''), '0') AS DECIMAL(18, 4)), CAST(ISNULL(NULLIF(t.NoTaxAmount, ''), '0') AS DECIMAL(18, 4)), t.Remark,
        CAST(NULLIF(NULLIF(t.CostCheckItemID, ''), 'null') AS BIGINT), CAST(NULLIF(NULLIF(t.DrawUserID, ''), 'null') AS BIGINT),
        CAST(NULLIF(NULLIF(t.FromDetialID, ''), 'null') AS BIGINT), t.DrawUserName, t.MaterialRemark,
        CAST(ISNULL(NULLIF(t.NoTaxPrice, ''), '0') AS DECIMAL(18, 6))
    FROM (SELECT RowNo,
            MAX(CASE WHEN ColNo = 2 THEN Value END) AS MaterialCode, MAX(CASE WHEN ColNo = 3 THEN Value END) AS BatchNo,
            MAX(CASE WHEN ColNo = 4 THEN Value END) AS Price, MAX(CASE WHEN ColNo = 5 THEN Value END) AS Amount,
            MAX(CASE WHEN ColNo = 6 THEN Value END) AS Balance, MAX(CASE WHEN ColNo = 7 THEN Value END) AS NoTaxAmount,
            MAX(CASE WHEN ColNo = 8 THEN Value END) AS Remark, MAX(CASE WHEN ColNo = 9 THEN Value END) AS CostCheckItemID,
            MAX(CASE WHEN ColNo = 10 THEN Value END) AS DrawUserID, MAX(CASE WHEN ColNo = 11 THEN Value END) AS FromDetialID,
            MAX(CASE WHEN ColNo = 12 THEN Value END) AS DrawUserName, MAX(CASE WHEN ColNo = 13 THEN Value END) AS MaterialRemark,
            MAX(CASE WHEN ColNo = 14 THEN Value END) AS NoTaxPrice
          FROM @f GROUP BY RowNo) t
    LEFT JOIN SH_Material m ON m.MaterialCode = t.MaterialCode

    SELECT @Checked = ISNULL(IsCheck, 0) FROM SH_StoreHouseBill WHERE ID = @OutBillID
    BEGIN TRANSACTION
    UPDATE SH_MaterialBalance SET FreezeAmount = ISNULL(SH_MaterialBalance.FreezeAmount, 0) - CASE WHEN @Checked = 1 THEN 0 ELSE t.Amount END,
        Amount = SH_MaterialBalance.Amount + CASE WHEN @Checked = 1 THEN t.Amount ELSE 0 END,
        Balance = SH_MaterialBalance.Balance + CASE WHEN @Checked = 1 THEN t.Balance ELSE 0 END
    FROM (SELECT MaterialID, BatchNo, SUM(Amount) AS Amount, SUM(Balance) AS Balance FROM SH_StoreHouseBillDetail
          WHERE StoreHouseBillID = @OutBillID GROUP BY MaterialID, BatchNo) t
    WHERE SH_MaterialBalance.MaterialID = t.MaterialID AND SH_MaterialBalance.BatchNo = t.BatchNo
        AND SH_MaterialBalance.StoreHouseID = (SELECT StoreHouseID FROM SH_StoreHouseBill WHERE ID = @OutBillID)

    SELECT TOP 1 @Msg = N'物资:' + mat.MaterialName + N',批次:' + m.BatchNo + N'的可用库存为【'
        + CAST(m.Amount - ISNULL(m.FreezeAmount, 0) - ISNULL(m.ReturnAmount, 0) AS VARCHAR(100)) + N'】，请重新填写出库数量'
    FROM (SELECT MaterialID, BatchNo, SUM(Amount) AS Amount FROM @d GROUP BY MaterialID, BatchNo) t
    INNER JOIN SH_MaterialBalance m ON m.MaterialID = t.MaterialID AND m.BatchNo = t.BatchNo AND m.StoreHouseID = @StoreHouseID
    INNER JOIN SH_Material mat ON mat.ID = m.MaterialID
    WHERE m.Amount - ISNULL(m.FreezeAmount, 0) - ISNULL(m.ReturnAmount, 0) < t.Amount
    IF @Msg IS NOT NULL
    BEGIN
        ROLLBACK TRANSACTION
        SELECT @Msg AS Message
        RETURN -902
    END

    DELETE FROM SH_StoreHouseBillDetail WHERE StoreHouseBillID = @OutBillID
    INSERT INTO SH_StoreHouseBillDetail (StoreHouseBillID, OrderID, MaterialID, BatchNo, Price, NoTaxPrice, Amount, Balance, NoTaxAmount, UpdateUserID,
        Remark, CostCheckItemID, DrawUserID, FromDetialID, DrawUserName, MaterialRemark)
    SELECT @OutBillID, OrderID, MaterialID, BatchNo, Price, NoTaxPrice, Amount, Balance, NoTaxAmount, @UpdateUserID, Remark, CostCheckItemID,
        DrawUserID, FromDetialID, DrawUserName, MaterialRemark
    FROM @d
    UPDATE SH_MaterialBalance SET FreezeAmount = ISNULL(SH_MaterialBalance.FreezeAmount, 0) + CASE WHEN @Checked = 1 THEN 0 ELSE t.Amount END,
        Amount = SH_MaterialBalance.Amount - CASE WHEN @Checked = 1 THEN t.Amount ELSE 0 END,
        Balance = SH_MaterialBalance.Balance - CASE WHEN @Checked = 1 THEN t.Balance ELSE 0 END
    FROM (SELECT MaterialID, BatchNo, SUM(Amount) AS Amount, SUM(Balance) AS Balance FROM @d GROUP BY MaterialID, BatchNo) t
    WHERE SH_MaterialBalance.MaterialID = t.MaterialID AND SH_MaterialBalance.BatchNo = t.BatchNo AND SH_MaterialBalance.StoreHouseID = @StoreHouseID

    UPDATE SH_StoreHouseBill SET BillNo = ISNULL(NULLIF(@NewBillNo, ''), BillNo), StoreHouseID = @StoreHouseID, InStoreHouseID = @StoreHouseID,
        InOutOpdate = @InOutOpDate, BusinessFlag = @BusinessFlag, InOutUserID = @InOutUserID, DrawUserID = @DrawUserID,
        DrawDepartmentID = @DrawDepartmentID, Remark = @Remark, MaterialUsage = @MaterialUsage, ManuBillNo = @ManuBillNo,
        RepairOrderNo = ISNULL(@RepairOrderNo, RepairOrderNo), DrawUName = ISNULL(@DrawUName, DrawUName), ShareDeptID = ISNULL(@ShareDeptID, ShareDeptID),
        CostDeparmetID = ISNULL(@CostDeparmetID, CostDeparmetID), ApplyBillID = ISNULL(NULLIF(@ApplyBillID, ''), ApplyBillID),
        NCBusinessClassCode = ISNULL(@NCBusinessClassCode, NCBusinessClassCode), NCBusinessDetailCode = ISNULL(@NCBusinessDetailCode, NCBusinessDetailCode),
        NCServiceClassCode = ISNULL(@NCServiceClassCode, NCServiceClassCode), NCService = ISNULL(@NCService, NCService),
        NCServiceCode = ISNULL(@NCServiceCode, NCServiceCode), NCUsageCode = ISNULL(@NCUsageCode, NCUsageCode),
        NCCostDeparmetName = ISNULL(@CostDeparmetName, NCCostDeparmetName), UpdateUserID = @UpdateUserID, UpdateDate = GETDATE()
    WHERE ID = @OutBillID
    COMMIT TRANSACTION
    RETURN 0
END
GO

-- Backflushes an approved estimated-price stock-in bill (StoreHouseBill.Backflush) at the invoice's prices:
-- @DetailInfo "DetailID:Price[:Balance]|..." (',' also separates fields). A red bill takes the estimated lines out and a
-- blue bill books them at the new price; both are approved at once and the batch's money and price follow.
CREATE PROCEDURE SH_Backflush
    @InBillID BIGINT,
    @InOutUserID BIGINT,
    @InOutOpDate DATETIME,
    @InvoiceNo VARCHAR(100),
    @ManuBillNo VARCHAR(100),
    @Remark VARCHAR(255),
    @DetailInfo VARCHAR(4000),
    @OpUserID BIGINT,
    @Open VARCHAR(100) = NULL
AS
BEGIN
    DECLARE @BillNo VARCHAR(50), @IsEstimated INT, @IsCheck INT, @RedID BIGINT, @BlueID BIGINT
    DECLARE @s VARCHAR(4000), @row VARCHAR(400), @p INT, @q INT, @DetailID BIGINT, @Price DECIMAL(18, 6), @Balance VARCHAR(50)
    DECLARE @d TABLE (DetailID BIGINT, Price DECIMAL(18, 6), Balance DECIMAL(18, 4))
    SELECT @BillNo = BillNo, @IsEstimated = ISNULL(IsEstimated, 0), @IsCheck = ISNULL(IsCheck, 0) FROM SH_StoreHouseBill WHERE ID = @InBillID
    IF @BillNo IS NULL RETURN -9000
    IF @IsEstimated <> 1 RETURN -9001
    IF @IsCheck <> 1 RETURN -9002
    IF EXISTS (SELECT 1 FROM SH_StoreHouseBillDetail a INNER JOIN SH_StoreHouseBillDetail o ON a.BackflushDetailId = o.ID WHERE o.StoreHouseBillID = @InBillID)
        RETURN -9004
    IF EXISTS (SELECT 1 FROM SH_StoreHouseBillDetail a INNER JOIN SH_StoreHouseBillDetail o ON a.FromDetialID = o.ID WHERE o.StoreHouseBillID = @InBillID)
        RETURN -9007

    SET @s = REPLACE(ISNULL(@DetailInfo, ''), ',', ':')
    WHILE LEN(@s) > 0
    BEGIN
        SET @p = CHARINDEX('|', @s)
        IF @p = 0 SET @p = LEN(@s) + 1
        SET @row = LEFT(@s, @p - 1)
        SET @s = SUBSTRING(@s, @p + 1, 4000)
        SET @q = CHARINDEX(':', @row)
        IF @q > 0
        BEGIN
            SET @DetailID = CAST(LEFT(@row, @q - 1) AS BIGINT)
            SET @row = SUBSTRING(@row, @q + 1, 400)
            SET @q = CHARINDEX(':', @row)
            SET @Balance = NULL
            IF @q > 0
            BEGIN
                SET @Balance = NULLIF(SUBSTRING(@row, @q + 1, 400), '')
                SET @row = LEFT(@row, @q - 1)
            END
            SET @Price = CAST(@row AS DECIMAL(18, 6))
            INSERT INTO @d (DetailID, Price, Balance)
            SELECT ID, @Price, ISNULL(CAST(@Balance AS DECIMAL(18, 4)), ROUND(Amount * @Price, 2))
            FROM SH_StoreHouseBillDetail WHERE ID = @DetailID AND StoreHouseBillID = @InBillID
        END
    END
    IF NOT EXISTS (SELECT 1 FROM @d) RETURN -9000

    BEGIN TRANSACTION
    INSERT INTO SH_StoreHouseBill (BillNo, StoreHouseID, InStoreHouseID, InOutOpdate, BusinessFlag, InOutUserID, PurveyID, PurveyCompanyName, IsRed,
        IsEstimated, IsCheck, CheckUserID, CheckDate, TaskCheckStatus, InvoiceNo, ManuBillNo, Remark, BillType, FromBillId, RefID, CreateUserID,
        UpdateUserID, CreateDate, UpdateDate)
    SELECT BillNo + '_HR', StoreHouseID, InStoreHouseID, ISNULL(@InOutOpDate, GETDATE()), BusinessFlag, @InOutUserID, PurveyID, PurveyCompanyName, 1,
        1, 1, @OpUserID, GETDATE(), 2, @InvoiceNo, @ManuBillNo, @Remark, BillType, ID, ID, @OpUserID, @OpUserID, GETDATE(), GETDATE()
    FROM SH_StoreHouseBill WHERE ID = @InBillID
    SET @RedID = SCOPE_IDENTITY()
    INSERT INTO SH_StoreHouseBill (BillNo, StoreHouseID, InStoreHouseID, InOutOpdate, BusinessFlag, InOutUserID, PurveyID, PurveyCompanyName, IsRed,
        IsEstimated, IsCheck, CheckUserID, CheckDate, TaskCheckStatus, InvoiceNo, ManuBillNo, Remark, BillType, FromBillId, RefID, CreateUserID,
        UpdateUserID, CreateDate, UpdateDate)
    SELECT BillNo + '_HB', StoreHouseID, InStoreHouseID, ISNULL(@InOutOpDate, GETDATE()), BusinessFlag, @InOutUserID, PurveyID, PurveyCompanyName, 0,
        0, 1, @OpUserID, GETDATE(), 2, @InvoiceNo, @ManuBillNo, @Remark, BillType, ID, ID, @OpUserID, @OpUserID, GETDATE(), GETDATE()
    FROM SH_StoreHouseBill WHERE ID = @InBillID
    SET @BlueID = SCOPE_IDENTITY()

    INSERT INTO SH_StoreHouseBillDetail (StoreHouseBillID, OrderID, MaterialID, BatchNo, Price, NoTaxPrice, Amount, Balance, NoTaxAmount, TaxRate,
        MaterialCategory, BackflushDetailId, UpdateUserID, Remark)
    SELECT @RedID, a.OrderID, a.MaterialID, a.BatchNo, a.Price, a.NoTaxPrice, -a.Amount, -a.Balance, -a.NoTaxAmount, a.TaxRate, a.MaterialCategory,
        a.ID, @OpUserID, a.Remark
    FROM SH_StoreHouseBillDetail a INNER JOIN @d d ON a.ID = d.DetailID
    INSERT INTO SH_StoreHouseBillDetail (StoreHouseBillID, OrderID, MaterialID, BatchNo, Price, NoTaxPrice, Amount, Balance, NoTaxAmount, TaxRate,
        MaterialCategory, BackflushDetailId, UpdateUserID, Remark)
    SELECT @BlueID, a.OrderID, a.MaterialID, a.BatchNo, d.Price, a.NoTaxPrice, a.Amount, d.Balance, a.NoTaxAmount, a.TaxRate, a.MaterialCategory,
        a.ID, @OpUserID, a.Remark
    FROM SH_StoreHouseBillDetail a INNER JOIN @d d ON a.ID = d.DetailID

    UPDATE SH_MaterialBalance SET Balance = SH_MaterialBalance.Balance + t.Diff, Price = t.Price, UpdateUserID = @OpUserID, UpdateDate = GETDATE()
    FROM (SELECT a.MaterialID, a.BatchNo, SUM(d.Balance - a.Balance) AS Diff, MAX(d.Price) AS Price
          FROM SH_StoreHouseBillDetail a INNER JOIN @d d ON a.ID = d.DetailID GROUP BY a.MaterialID, a.BatchNo) t
    WHERE SH_MaterialBalance.MaterialID = t.MaterialID AND SH_MaterialBalance.BatchNo = t.BatchNo
        AND SH_MaterialBalance.StoreHouseID = (SELECT StoreHouseID FROM SH_StoreHouseBill WHERE ID = @InBillID)
    COMMIT TRANSACTION
    RETURN 0
END
GO

-- Undoes the backflush of a stock-in bill (StoreHouseBill.UnBackflush), of all its lines or of line @DetailID only: the red
-- and blue lines of those lines go (a backflush bill left without lines goes too) and their batches get back the estimated
-- money and price. Refused while those blue lines have been issued out.
CREATE PROCEDURE SH_UnBackflush
    @InBillID BIGINT,
    @OpUserID BIGINT,
    @DetailID BIGINT = NULL,
    @OpType BIGINT = NULL,
    @Open VARCHAR(100) = NULL
AS
BEGIN
    DECLARE @l TABLE (ID BIGINT, BillID BIGINT)
    INSERT INTO @l (ID, BillID)
    SELECT a.ID, a.StoreHouseBillID FROM SH_StoreHouseBillDetail a
    INNER JOIN SH_StoreHouseBillDetail o ON a.BackflushDetailId = o.ID
    INNER JOIN SH_StoreHouseBill b ON a.StoreHouseBillID = b.ID
    WHERE o.StoreHouseBillID = @InBillID AND b.BusinessFlag <> '9011' AND (@DetailID IS NULL OR @DetailID = 0 OR o.ID = @DetailID)
    IF NOT EXISTS (SELECT 1 FROM @l) RETURN -9010
    IF EXISTS (SELECT 1 FROM SH_StoreHouseBillDetail x INNER JOIN @l l ON x.FromDetialID = l.ID)
    BEGIN
        IF @OpType IS NULL RETURN -9001
        RETURN -9000
    END

    BEGIN TRANSACTION
    UPDATE SH_MaterialBalance SET Balance = SH_MaterialBalance.Balance - t.Diff, Price = t.Price, UpdateUserID = @OpUserID, UpdateDate = GETDATE()
    FROM (SELECT a.MaterialID, a.BatchNo, SUM(a.Balance) AS Diff, MAX(o.Price) AS Price
          FROM SH_StoreHouseBillDetail a INNER JOIN @l l ON a.ID = l.ID
          INNER JOIN SH_StoreHouseBillDetail o ON a.BackflushDetailId = o.ID
          GROUP BY a.MaterialID, a.BatchNo) t
    WHERE SH_MaterialBalance.MaterialID = t.MaterialID AND SH_MaterialBalance.BatchNo = t.BatchNo
        AND SH_MaterialBalance.StoreHouseID = (SELECT StoreHouseID FROM SH_StoreHouseBill WHERE ID = @InBillID)
    DELETE FROM SH_StoreHouseBillDetail WHERE ID IN (SELECT ID FROM @l)
    DELETE FROM SH_StoreHouseBill WHERE ID IN (SELECT BillID FROM @l)
        AND NOT EXISTS (SELECT 1 FROM SH_StoreHouseBillDetail d WHERE d.StoreHouseBillID = SH_StoreHouseBill.ID)
    COMMIT TRANSACTION
    RETURN 0
END
GO

-- The backflush bills of a stock-in bill (@queryType 1) or their lines (@queryType 2).
CREATE PROCEDURE SH_GetBackflushDetail
    @InBillID BIGINT,
    @queryType SMALLINT
AS
BEGIN
    IF @queryType = 1
        SELECT b.ID, b.BillNo, b.IsRed, b.InOutOpdate, b.InvoiceNo, b.ManuBillNo, b.Remark, b.CheckDate, SUM(a.Amount) AS Amount, SUM(a.Balance) AS Balance
        FROM SH_StoreHouseBill b INNER JOIN SH_StoreHouseBillDetail a ON a.StoreHouseBillID = b.ID
        INNER JOIN SH_StoreHouseBillDetail o ON a.BackflushDetailId = o.ID
        WHERE o.StoreHouseBillID = @InBillID AND b.BusinessFlag <> '9011'
        GROUP BY b.ID, b.BillNo, b.IsRed, b.InOutOpdate, b.InvoiceNo, b.ManuBillNo, b.Remark, b.CheckDate
        ORDER BY b.ID
    ELSE
        SELECT a.ID, a.StoreHouseBillID, b.BillNo, b.IsRed, a.BackflushDetailId, a.MaterialID, m.MaterialCode, m.MaterialName, m.Spec, a.BatchNo,
            a.Amount, a.Price, a.Balance, o.Price AS OldPrice, o.Balance AS OldBalance
        FROM SH_StoreHouseBillDetail a INNER JOIN SH_StoreHouseBill b ON a.StoreHouseBillID = b.ID
        INNER JOIN SH_StoreHouseBillDetail o ON a.BackflushDetailId = o.ID
        LEFT JOIN SH_Material m ON a.MaterialID = m.ID
        WHERE o.StoreHouseBillID = @InBillID AND b.BusinessFlag <> '9011'
        ORDER BY b.ID, a.OrderID
END
GO

-- Red-offsets an approved stock-in bill (StoreHouseBill.InBillOffset): a bill 9011, approved at once, takes the lines'
-- units and money out of stock. Without @DetailInfo the whole bill; with it "DetailID,Amount,Balance[,...]|..."
-- (':' also separates fields). Returns the red bill's ID.
CREATE PROCEDURE SH_InBillOffset
    @InBillID BIGINT,
    @InOutUserID BIGINT,
    @InOutOpDate DATETIME,
    @InvoiceNo VARCHAR(100),
    @ManuBillNo VARCHAR(100),
    @Remark VARCHAR(800),
    @OpUserID BIGINT,
    @DetailInfo VARCHAR(8000) = NULL,
    @AdjustAllotReason VARCHAR(20) = NULL,
    @ReverseOrderCode VARCHAR(400) = NULL
AS
BEGIN
    DECLARE @BillNo VARCHAR(50), @IsCheck INT, @StoreHouseID BIGINT, @NewID BIGINT, @n INT
    DECLARE @d TABLE (DetailID BIGINT, Amount DECIMAL(18, 4), Balance DECIMAL(18, 4))
    SELECT @BillNo = BillNo, @IsCheck = ISNULL(IsCheck, 0), @StoreHouseID = StoreHouseID FROM SH_StoreHouseBill WHERE ID = @InBillID
    IF @BillNo IS NULL RETURN -9100
    IF @IsCheck <> 1 RETURN -9200

    IF ISNULL(@DetailInfo, '') = ''
        INSERT INTO @d (DetailID, Amount, Balance) SELECT ID, Amount, Balance FROM SH_StoreHouseBillDetail WHERE StoreHouseBillID = @InBillID
    ELSE
        -- DetailInfo: 'DetailID:Amount[:Balance]|...' (':' or ',' between the fields)
        INSERT INTO @d (DetailID, Amount, Balance)
        SELECT a.ID, CAST(dbo.Get_StrArrayStrOfIndex(r.Line, ',', 2) AS DECIMAL(18, 4)),
            CAST(ISNULL(NULLIF(dbo.Get_StrArrayStrOfIndex(r.Line, ',', 3), ''), '0') AS DECIMAL(18, 4))
        FROM (SELECT REPLACE(F1, ':', ',') + ',,' AS Line FROM dbo.f_splitstr(@DetailInfo, '|') WHERE F1 <> '') r
        INNER JOIN SH_StoreHouseBillDetail a ON a.ID = CAST(dbo.Get_StrArrayStrOfIndex(r.Line, ',', 1) AS BIGINT) AND a.StoreHouseBillID = @InBillID
    IF NOT EXISTS (SELECT 1 FROM @d) RETURN -9100
    IF EXISTS (SELECT 1 FROM SH_StoreHouseBillDetail a INNER JOIN @d d ON a.BackflushDetailId = d.DetailID) RETURN -9500
    IF ISNULL(@DetailInfo, '') = ''
        AND EXISTS (SELECT 1 FROM SH_StoreHouseBillDetail a INNER JOIN @d d ON a.FromDetialID = d.DetailID) RETURN -9600
    IF EXISTS (SELECT 1 FROM (SELECT s.MaterialID, s.BatchNo, SUM(d.Amount) AS Amount FROM @d d
                              INNER JOIN SH_StoreHouseBillDetail s ON s.ID = d.DetailID GROUP BY s.MaterialID, s.BatchNo) t
               LEFT JOIN SH_MaterialBalance m ON m.MaterialID = t.MaterialID AND m.BatchNo = t.BatchNo AND m.StoreHouseID = @StoreHouseID
               WHERE ISNULL(m.Amount, 0) - ISNULL(m.FreezeAmount, 0) < t.Amount)
        RETURN -9701

    SELECT @n = COUNT(*) FROM SH_StoreHouseBill WHERE FromBillId = @InBillID AND BusinessFlag = '9011'
    BEGIN TRANSACTION
    INSERT INTO SH_StoreHouseBill (BillNo, StoreHouseID, InStoreHouseID, InOutOpdate, BusinessFlag, InOutUserID, PurveyID, PurveyCompanyName, IsRed,
        IsEstimated, IsCheck, CheckUserID, CheckDate, TaskCheckStatus, InvoiceNo, ManuBillNo, Remark, BillType, FromBillId, RefID, DeliveryOrderCode,
        AdjustAllotReason, CreateUserID, UpdateUserID, CreateDate, UpdateDate)
    SELECT 'HC' + BillNo + CASE WHEN @n > 0 THEN '-' + CAST(@n + 1 AS VARCHAR(10)) ELSE '' END, StoreHouseID, InStoreHouseID,
        ISNULL(@InOutOpDate, GETDATE()), '9011', @InOutUserID, PurveyID, PurveyCompanyName, 1, 0, 1, @OpUserID, GETDATE(), 2, @InvoiceNo, @ManuBillNo,
        @Remark, BillType, ID, ID, @ReverseOrderCode, @AdjustAllotReason, @OpUserID, @OpUserID, GETDATE(), GETDATE()
    FROM SH_StoreHouseBill WHERE ID = @InBillID
    SET @NewID = SCOPE_IDENTITY()
    INSERT INTO SH_StoreHouseBillDetail (StoreHouseBillID, OrderID, MaterialID, BatchNo, Price, NoTaxPrice, Amount, Balance, NoTaxAmount, TaxRate,
        MaterialCategory, BackflushDetailId, UpdateUserID, Remark, DeliveryOrderDetailCode)
    SELECT @NewID, a.OrderID, a.MaterialID, a.BatchNo, a.Price, a.NoTaxPrice, -d.Amount, -d.Balance,
        -ROUND(ISNULL(a.NoTaxAmount, 0) * d.Amount / CASE WHEN ISNULL(a.Amount, 0) = 0 THEN 1 ELSE a.Amount END, 2),
        a.TaxRate, a.MaterialCategory, a.ID, @OpUserID, a.Remark, a.DeliveryOrderDetailCode
    FROM SH_StoreHouseBillDetail a INNER JOIN @d d ON a.ID = d.DetailID
    UPDATE SH_MaterialBalance SET Amount = SH_MaterialBalance.Amount - t.Amount, Balance = SH_MaterialBalance.Balance - t.Balance,
        UpdateUserID = @OpUserID, UpdateDate = GETDATE()
    FROM (SELECT s.MaterialID, s.BatchNo, SUM(d.Amount) AS Amount, SUM(d.Balance) AS Balance FROM @d d
          INNER JOIN SH_StoreHouseBillDetail s ON s.ID = d.DetailID GROUP BY s.MaterialID, s.BatchNo) t
    WHERE SH_MaterialBalance.MaterialID = t.MaterialID AND SH_MaterialBalance.BatchNo = t.BatchNo AND SH_MaterialBalance.StoreHouseID = @StoreHouseID
    COMMIT TRANSACTION
    RETURN @NewID
END
GO

-- Red-offsets an approved stock-out bill (StoreHouseBill.OutBillOffset): a red bill of the same kind, approved at once,
-- puts the lines' units and money back into stock. @DetailInfo as for SH_InBillOffset; empty: the whole bill. Returns the
-- red bill's ID.
CREATE PROCEDURE SH_OutBillOffset
    @OutBillID BIGINT,
    @InOutUserID BIGINT,
    @InOutOpDate DATETIME,
    @InvoiceNo VARCHAR(100),
    @ManuBillNo VARCHAR(100),
    @Remark VARCHAR(800),
    @DetailInfo VARCHAR(8000),
    @OpUserID BIGINT
AS
BEGIN
    DECLARE @BillNo VARCHAR(50), @IsCheck INT, @Flag VARCHAR(10), @IsRed INT, @StoreHouseID BIGINT, @NewID BIGINT, @n INT
    DECLARE @d TABLE (DetailID BIGINT, Amount DECIMAL(18, 4), Balance DECIMAL(18, 4))
    SELECT @BillNo = BillNo, @IsCheck = ISNULL(IsCheck, 0), @Flag = BusinessFlag, @IsRed = ISNULL(IsRed, 0), @StoreHouseID = StoreHouseID
    FROM SH_StoreHouseBill WHERE ID = @OutBillID
    IF @BillNo IS NULL RETURN -9100
    IF @Flag NOT IN ('9005', '9006', '9007', '9016', '9017') OR @IsRed = 1 RETURN -9600
    IF @IsCheck <> 1 RETURN -9200

    IF ISNULL(@DetailInfo, '') = ''
        INSERT INTO @d (DetailID, Amount, Balance) SELECT ID, Amount, Balance FROM SH_StoreHouseBillDetail WHERE StoreHouseBillID = @OutBillID
    ELSE
        -- DetailInfo: 'DetailID:Amount[:Balance]|...' (':' or ',' between the fields)
        INSERT INTO @d (DetailID, Amount, Balance)
        SELECT a.ID, CAST(dbo.Get_StrArrayStrOfIndex(r.Line, ',', 2) AS DECIMAL(18, 4)),
            CAST(ISNULL(NULLIF(dbo.Get_StrArrayStrOfIndex(r.Line, ',', 3), ''), '0') AS DECIMAL(18, 4))
        FROM (SELECT REPLACE(F1, ':', ',') + ',,' AS Line FROM dbo.f_splitstr(@DetailInfo, '|') WHERE F1 <> '') r
        INNER JOIN SH_StoreHouseBillDetail a ON a.ID = CAST(dbo.Get_StrArrayStrOfIndex(r.Line, ',', 1) AS BIGINT) AND a.StoreHouseBillID = @OutBillID
    IF NOT EXISTS (SELECT 1 FROM @d) RETURN -9100
    IF EXISTS (SELECT 1 FROM SH_StoreHouseBillDetail a INNER JOIN @d d ON a.BackflushDetailId = d.DetailID) RETURN -9500

    SELECT @n = COUNT(*) FROM SH_StoreHouseBill WHERE FromBillId = @OutBillID AND IsRed = 1
    BEGIN TRANSACTION
    INSERT INTO SH_StoreHouseBill (BillNo, StoreHouseID, InStoreHouseID, InOutOpdate, BusinessFlag, InOutUserID, DrawUserID, DrawDepartmentID, IsRed,
        IsCheck, CheckUserID, CheckDate, TaskCheckStatus, InvoiceNo, ManuBillNo, Remark, FromBillId, RefID, CostDeparmetID, ShareDeptID, MaterialUsage,
        CreateUserID, UpdateUserID, CreateDate, UpdateDate)
    SELECT 'HC' + BillNo + CASE WHEN @n > 0 THEN '-' + CAST(@n + 1 AS VARCHAR(10)) ELSE '' END, StoreHouseID, InStoreHouseID,
        ISNULL(@InOutOpDate, GETDATE()), BusinessFlag, @InOutUserID, DrawUserID, DrawDepartmentID, 1, 1, @OpUserID, GETDATE(), 2, @InvoiceNo,
        @ManuBillNo, @Remark, ID, ID, CostDeparmetID, ShareDeptID, MaterialUsage, @OpUserID, @OpUserID, GETDATE(), GETDATE()
    FROM SH_StoreHouseBill WHERE ID = @OutBillID
    SET @NewID = SCOPE_IDENTITY()
    INSERT INTO SH_StoreHouseBillDetail (StoreHouseBillID, OrderID, MaterialID, BatchNo, Price, NoTaxPrice, Amount, Balance, NoTaxAmount,
        MaterialCategory, BackflushDetailId, FromDetialID, CostCheckItemID, UpdateUserID, Remark)
    SELECT @NewID, a.OrderID, a.MaterialID, a.BatchNo, a.Price, a.NoTaxPrice, -d.Amount, -d.Balance,
        -ROUND(ISNULL(a.NoTaxAmount, 0) * d.Amount / CASE WHEN ISNULL(a.Amount, 0) = 0 THEN 1 ELSE a.Amount END, 2),
        a.MaterialCategory, a.ID, a.FromDetialID, a.CostCheckItemID, @OpUserID, a.Remark
    FROM SH_StoreHouseBillDetail a INNER JOIN @d d ON a.ID = d.DetailID
    UPDATE SH_MaterialBalance SET Amount = SH_MaterialBalance.Amount + t.Amount, Balance = SH_MaterialBalance.Balance + t.Balance,
        UpdateUserID = @OpUserID, UpdateDate = GETDATE()
    FROM (SELECT s.MaterialID, s.BatchNo, SUM(d.Amount) AS Amount, SUM(d.Balance) AS Balance FROM @d d
          INNER JOIN SH_StoreHouseBillDetail s ON s.ID = d.DetailID GROUP BY s.MaterialID, s.BatchNo) t
    WHERE SH_MaterialBalance.MaterialID = t.MaterialID AND SH_MaterialBalance.BatchNo = t.BatchNo AND SH_MaterialBalance.StoreHouseID = @StoreHouseID
    COMMIT TRANSACTION
    RETURN @NewID
END
GO

-- Undoes a stock-in red offset (StoreHouseBill.InBillUnOffset), given a line of the red bill: the units and money go
-- back into stock and the red bill is deleted.
CREATE PROCEDURE SH_InBillUnOffset
    @DetailId BIGINT,
    @OpUserId BIGINT
AS
BEGIN
    DECLARE @RedID BIGINT, @StoreHouseID BIGINT, @NCSyncStatus INT, @FromBillNo VARCHAR(50)
    SELECT @RedID = b.ID, @StoreHouseID = b.StoreHouseID, @NCSyncStatus = ISNULL(b.NCSyncStatus, 0), @FromBillNo = f.BillNo
    FROM SH_StoreHouseBillDetail a INNER JOIN SH_StoreHouseBill b ON a.StoreHouseBillID = b.ID
    LEFT JOIN SH_StoreHouseBill f ON b.FromBillId = f.ID
    WHERE a.ID = @DetailId AND b.BusinessFlag = '9011'
    IF @RedID IS NULL RETURN -9100
    IF @NCSyncStatus IN (3, 4) RETURN -9120
    IF @FromBillNo LIKE 'JC%' RETURN -9130

    BEGIN TRANSACTION
    UPDATE SH_MaterialBalance SET Amount = SH_MaterialBalance.Amount - t.Amount, Balance = SH_MaterialBalance.Balance - t.Balance,
        UpdateUserID = @OpUserId, UpdateDate = GETDATE()
    FROM (SELECT MaterialID, BatchNo, SUM(Amount) AS Amount, SUM(Balance) AS Balance FROM SH_StoreHouseBillDetail
          WHERE StoreHouseBillID = @RedID GROUP BY MaterialID, BatchNo) t
    WHERE SH_MaterialBalance.MaterialID = t.MaterialID AND SH_MaterialBalance.BatchNo = t.BatchNo AND SH_MaterialBalance.StoreHouseID = @StoreHouseID
    DELETE FROM SH_StoreHouseBillDetail WHERE StoreHouseBillID = @RedID
    DELETE FROM SH_StoreHouseBill WHERE ID = @RedID
    COMMIT TRANSACTION
    RETURN 0
END
GO

-- Undoes a stock-out red offset (StoreHouseBill.OutBillUnOffset), given a line of the red bill: its units leave stock
-- again, refused when the stock no longer holds them.
CREATE PROCEDURE SH_OutBillUnOffset
    @DetailId BIGINT,
    @OpUserId BIGINT
AS
BEGIN
    DECLARE @RedID BIGINT, @StoreHouseID BIGINT
    SELECT @RedID = b.ID, @StoreHouseID = b.StoreHouseID
    FROM SH_StoreHouseBillDetail a INNER JOIN SH_StoreHouseBill b ON a.StoreHouseBillID = b.ID
    WHERE a.ID = @DetailId AND b.IsRed = 1 AND b.BusinessFlag IN ('9005', '9006', '9007', '9016', '9017')
    IF @RedID IS NULL RETURN -9100
    IF EXISTS (SELECT 1 FROM (SELECT MaterialID, BatchNo, SUM(Amount) AS Amount FROM SH_StoreHouseBillDetail
                              WHERE StoreHouseBillID = @RedID GROUP BY MaterialID, BatchNo) t
               LEFT JOIN SH_MaterialBalance m ON m.MaterialID = t.MaterialID AND m.BatchNo = t.BatchNo AND m.StoreHouseID = @StoreHouseID
               WHERE ISNULL(m.Amount, 0) - ISNULL(m.FreezeAmount, 0) < -t.Amount)
        RETURN -9400

    BEGIN TRANSACTION
    UPDATE SH_MaterialBalance SET Amount = SH_MaterialBalance.Amount + t.Amount, Balance = SH_MaterialBalance.Balance + t.Balance,
        UpdateUserID = @OpUserId, UpdateDate = GETDATE()
    FROM (SELECT MaterialID, BatchNo, SUM(Amount) AS Amount, SUM(Balance) AS Balance FROM SH_StoreHouseBillDetail
          WHERE StoreHouseBillID = @RedID GROUP BY MaterialID, BatchNo) t
    WHERE SH_MaterialBalance.MaterialID = t.MaterialID AND SH_MaterialBalance.BatchNo = t.BatchNo AND SH_MaterialBalance.StoreHouseID = @StoreHouseID
    DELETE FROM SH_StoreHouseBillDetail WHERE StoreHouseBillID = @RedID
    DELETE FROM SH_StoreHouseBill WHERE ID = @RedID
    COMMIT TRANSACTION
    RETURN 0
END
GO

-- Print data of stock-in bills (StoreHouseBill.ApplyStoreHouseBillPrintQuery): one row a line, @BillIDs "1,2,3".
CREATE PROCEDURE SH_ApplyStoreHouseBillPrintQuery
    @BillIDs NVARCHAR(4000)
AS
BEGIN
    SELECT b.ID AS BillID, b.BillNo, b.InOutOpdate, b.BusinessFlag, e.SubjectName AS BusinessName, sh.StoreHouseName, b.PurveyCompanyName,
        b.InvoiceNo, b.ManuBillNo, b.Remark, u.UserName AS InOutUserName, ck.UserName AS CheckUserName, a.OrderID, m.MaterialCode, m.MaterialName,
        m.Spec, ISNULL(un.ParamValueName, m.Unit) AS Unit, a.BatchNo, a.Amount, a.Price, a.Balance, a.NoTaxPrice, a.NoTaxAmount, a.TaxRate,
        a.Remark AS DetailRemark
    FROM SH_StoreHouseBill b
    INNER JOIN SH_StoreHouseBillDetail a ON a.StoreHouseBillID = b.ID
    LEFT JOIN SH_Material m ON a.MaterialID = m.ID
    LEFT JOIN System_ParamValue un ON un.ParamTypeID = '1060' AND un.ParamValueID = m.Unit
    LEFT JOIN SH_StoreHouse sh ON b.StoreHouseID = sh.ID
    LEFT JOIN Wygl_Charge_SysSubject e ON b.BusinessFlag = e.SubjectCode
    LEFT JOIN System_Users u ON b.InOutUserID = u.UserID
    LEFT JOIN System_Users ck ON b.CheckUserID = ck.UserID
    WHERE CHARINDEX(',' + CAST(b.ID AS VARCHAR(20)) + ',', ',' + ISNULL(@BillIDs, '') + ',') > 0
    ORDER BY b.ID, a.OrderID
END
GO

-- Print data of stock-out bills (StoreHouseBill.OutStoreHouseBillPrintQuery): one row a line, @BillIDs "1,2,3".
CREATE PROCEDURE SH_OutStoreHouseBillPrintQuery
    @BillIDs NVARCHAR(4000)
AS
BEGIN
    SELECT b.ID AS BillID, b.BillNo, b.InOutOpdate, b.BusinessFlag, e.SubjectName AS BusinessName, sh.StoreHouseName, d.DepartmentName AS DrawDepartmentName,
        ISNULL(dr.UserName, b.DrawUName) AS DrawUserName, b.MaterialUsage, b.Remark, u.UserName AS InOutUserName, ck.UserName AS CheckUserName, a.OrderID,
        m.MaterialCode, m.MaterialName, m.Spec, ISNULL(un.ParamValueName, m.Unit) AS Unit, a.BatchNo, a.Amount, a.Price, a.Balance, a.NoTaxPrice,
        a.NoTaxAmount, ci.ItemName AS CostItem, a.AssetCode, a.Remark AS DetailRemark
    FROM SH_StoreHouseBill b
    INNER JOIN SH_StoreHouseBillDetail a ON a.StoreHouseBillID = b.ID
    LEFT JOIN SH_Material m ON a.MaterialID = m.ID
    LEFT JOIN System_ParamValue un ON un.ParamTypeID = '1060' AND un.ParamValueID = m.Unit
    LEFT JOIN SH_MaterialCostCheckItem ci ON a.CostCheckItemID = ci.ID
    LEFT JOIN SH_StoreHouse sh ON b.StoreHouseID = sh.ID
    LEFT JOIN Wygl_Charge_SysSubject e ON b.BusinessFlag = e.SubjectCode
    LEFT JOIN System_Department d ON b.DrawDepartmentID = d.DepartmentID
    LEFT JOIN System_Users dr ON b.DrawUserID = dr.UserID
    LEFT JOIN System_Users u ON b.InOutUserID = u.UserID
    LEFT JOIN System_Users ck ON b.CheckUserID = ck.UserID
    WHERE CHARINDEX(',' + CAST(b.ID AS VARCHAR(20)) + ',', ',' + ISNULL(@BillIDs, '') + ',') > 0
    ORDER BY b.ID, a.OrderID
END
GO

-- The lines of a stock-in bill for its PDF attachment (GeneratePDF.CreateInBillPdf), with the bill's state.
CREATE PROCEDURE SH_Bill_MaterialInBill
    @MaterialInBillID BIGINT
AS
BEGIN
    SELECT b.ID, b.BillNo, b.BusinessFlag, ISNULL(b.IsCheck, 0) AS CheckStatus, ISNULL(b.NCSyncStatus, 0) AS NCSyncStatusCode,
        ISNULL(sh.IsAutoSyncNc, 0) AS IsAutoNcSync, sh.StoreHouseName, b.InOutOpdate, b.PurveyCompanyName, m.MaterialCode, m.MaterialName, m.Spec,
        ISNULL(un.ParamValueName, m.Unit) AS Unit, a.BatchNo, a.Amount, a.Price, a.Balance, a.NoTaxPrice, a.NoTaxAmount,
        ISNULL(a.Balance, 0) - ISNULL(a.NoTaxAmount, 0) AS TaxMoney, a.Remark
    FROM SH_StoreHouseBill b
    INNER JOIN SH_StoreHouseBillDetail a ON a.StoreHouseBillID = b.ID
    LEFT JOIN SH_Material m ON a.MaterialID = m.ID
    LEFT JOIN System_ParamValue un ON un.ParamTypeID = '1060' AND un.ParamValueID = m.Unit
    LEFT JOIN SH_StoreHouse sh ON b.StoreHouseID = sh.ID
    WHERE b.ID = @MaterialInBillID
    ORDER BY a.OrderID, a.ID
END
GO

-- The lines of a stock-out bill for its PDF attachment (GeneratePDF.CreateOutBillPdf).
CREATE PROCEDURE SH_Bill_MaterialOutBill
    @MaterialOutBillID BIGINT
AS
BEGIN
    SELECT b.ID, b.BillNo, b.BusinessFlag, ISNULL(b.IsCheck, 0) AS CheckStatus, ISNULL(b.NCSyncStatus, 0) AS NCSyncStatusCode,
        ISNULL(sh.IsAutoSyncNc, 0) AS IsAutoNcSync, sh.StoreHouseName, b.InOutOpdate, m.MaterialCode, m.MaterialName, m.Spec,
        ISNULL(un.ParamValueName, m.Unit) AS Unit, a.BatchNo, a.Amount, a.Price, a.Balance, a.NoTaxPrice, a.NoTaxAmount, ci.ItemName AS CostItem,
        a.AssetCode, a.Remark
    FROM SH_StoreHouseBill b
    INNER JOIN SH_StoreHouseBillDetail a ON a.StoreHouseBillID = b.ID
    LEFT JOIN SH_Material m ON a.MaterialID = m.ID
    LEFT JOIN System_ParamValue un ON un.ParamTypeID = '1060' AND un.ParamValueID = m.Unit
    LEFT JOIN SH_MaterialCostCheckItem ci ON a.CostCheckItemID = ci.ID
    LEFT JOIN SH_StoreHouse sh ON b.StoreHouseID = sh.ID
    WHERE b.ID = @MaterialOutBillID
    ORDER BY a.OrderID, a.ID
END
GO

-- The lines of a transfer bill (either half, 9008 or 9009) for its PDF attachment (GeneratePDF.CreateMoveBillPdf).
CREATE PROCEDURE SH_Bill_MaterialMoveBill
    @MaterialMoveBillID BIGINT
AS
BEGIN
    SELECT b.ID, b.BillNo, b.BusinessFlag, ISNULL(b.IsCheck, 0) AS CheckStatus, ISNULL(b.NCSyncStatus, 0) AS NCSyncStatusCode,
        ISNULL(sh.IsAutoSyncNc, 0) AS IsAutoNcSync, sh.StoreHouseName, ish.StoreHouseName AS InStoreHouseName, b.InOutOpdate, m.MaterialCode,
        m.MaterialName, m.Spec, ISNULL(un.ParamValueName, m.Unit) AS Unit, a.BatchNo, a.Amount, a.Price, a.Balance, a.NoTaxPrice, a.NoTaxAmount,
        a.Remark
    FROM SH_StoreHouseBill b
    INNER JOIN SH_StoreHouseBillDetail a ON a.StoreHouseBillID = b.ID
    LEFT JOIN SH_Material m ON a.MaterialID = m.ID
    LEFT JOIN System_ParamValue un ON un.ParamTypeID = '1060' AND un.ParamValueID = m.Unit
    LEFT JOIN SH_StoreHouse sh ON b.StoreHouseID = sh.ID
    LEFT JOIN SH_StoreHouse ish ON b.InStoreHouseID = ish.ID
    WHERE b.ID = @MaterialMoveBillID
    ORDER BY a.OrderID, a.ID
END
GO

-- The lines of a material return for its PDF attachment (GeneratePDF.CreateReturnBillPdf); the store house is that of
-- the stock-out bills the lines return.
CREATE PROCEDURE SH_MaterialReturned_Print
    @MaterialReturnedBillID BIGINT
AS
BEGIN
    SELECT r.ID, r.ReturnBillNo, ISNULL(r.IsCheck, 0) AS CheckStatus, ISNULL(r.NCSyncStatus, 0) AS NCSyncStatusCode,
        ISNULL(sh.IsAutoSyncNc, 0) AS IsAutoNcSync, sh.StoreHouseName, m.MaterialCode, m.MaterialName, d.BatchNo, m.Spec,
        ISNULL(un.ParamValueName, m.Unit) AS Unit, rd.Amount, d.Price, ROUND(rd.Amount * d.Price, 2) AS Balance, d.NoTaxPrice,
        ISNULL(rd.NoTaxAmount, ROUND(rd.Amount * d.NoTaxPrice, 2)) AS NoTaxAmount
    FROM SH_Material_Returned r
    INNER JOIN SH_Material_Returned_Detail rd ON rd.ReturnedID = r.ID
    LEFT JOIN SH_StoreHouseBillDetail d ON rd.StoreHouseBillDetailID = d.ID
    LEFT JOIN SH_StoreHouseBill b ON d.StoreHouseBillID = b.ID
    LEFT JOIN SH_Material m ON d.MaterialID = m.ID
    LEFT JOIN System_ParamValue un ON un.ParamTypeID = '1060' AND un.ParamValueID = m.Unit
    LEFT JOIN SH_StoreHouse sh ON sh.ID = ISNULL(r.StoreHouseID, b.StoreHouseID)
    WHERE r.ID = @MaterialReturnedBillID
    ORDER BY rd.ID
END
GO

-- The batches of a material in a store house with their free stock (StoreHouseBill.QueryMaterialBatch2); the units
-- frozen by the bill being edited (@UpdateStoreHouseBillID) count as free.
CREATE PROCEDURE Wygl_SH_GetMaterialBatchs
    @MaterialCode VARCHAR(50),
    @StoreHouseID BIGINT,
    @MaterialID BIGINT,
    @UpdateStoreHouseBillID BIGINT
AS
BEGIN
    SELECT a.ID, a.MaterialID, a.StoreHouseID, a.BatchNo, a.Amount, a.FreezeAmount, a.Balance, a.Price, a.MaterialCategory, b.MaterialCode, b.MaterialName,
        b.Spec, b.Unit, a.Amount - ISNULL(a.FreezeAmount, 0) + ISNULL(u.Amount, 0) AS AvailableAmount,
        a.Balance - ROUND((ISNULL(a.FreezeAmount, 0) - ISNULL(u.Amount, 0)) * a.Price, 2) AS AvailableBalance
    FROM SH_MaterialBalance a
    INNER JOIN SH_Material b ON a.MaterialID = b.ID
    LEFT JOIN (SELECT d.MaterialID, d.BatchNo, SUM(d.Amount) AS Amount FROM SH_StoreHouseBillDetail d
               INNER JOIN SH_StoreHouseBill s ON d.StoreHouseBillID = s.ID
               WHERE s.ID = @UpdateStoreHouseBillID AND ISNULL(s.IsCheck, 0) <> 1 GROUP BY d.MaterialID, d.BatchNo) u
        ON u.MaterialID = a.MaterialID AND u.BatchNo = a.BatchNo
    WHERE a.StoreHouseID = @StoreHouseID AND (b.MaterialCode = @MaterialCode OR a.MaterialID = @MaterialID)
        AND a.Amount - ISNULL(a.FreezeAmount, 0) + ISNULL(u.Amount, 0) > 0
    ORDER BY a.ID
END
GO

-- The next asset code of a prefix (StoreHouseBillNew.GenerateAssetCode): the prefix and a 4-digit number, one higher
-- at each call.
CREATE PROCEDURE Proc_SH_AssetCode_Create
    @Prefix VARCHAR(100),
    @MaterialCategory INT,
    @CreateUserID BIGINT
AS
BEGIN
    DECLARE @No INT
    SELECT @No = CurrentNo FROM SH_AssetCodeSequence WHERE Prefix = @Prefix
    IF @No IS NULL
    BEGIN
        SET @No = 1
        INSERT INTO SH_AssetCodeSequence (Prefix, MaterialCategory, CurrentNo, CreateUserID, UpdateDate)
        VALUES (@Prefix, @MaterialCategory, @No, @CreateUserID, GETDATE())
    END
    ELSE
    BEGIN
        SET @No = @No + 1
        UPDATE SH_AssetCodeSequence SET CurrentNo = @No, UpdateDate = GETDATE() WHERE Prefix = @Prefix
    END
    SELECT @Prefix + RIGHT('0000' + CAST(@No AS VARCHAR(10)), 4) AS AssetCode
END
GO

-- Materials by a list of IDs "1,2,3" (Material.QueryMaterialByIDs).
CREATE PROCEDURE SH_Material_GetByIDs
    @IDs NVARCHAR(MAX)
AS
BEGIN
    SELECT a.*, b.ClassName, b.AncestorName AS AncestorClassName
    FROM SH_Material a
    LEFT JOIN SH_MaterialClass b ON a.MaterialClassID = b.ID
    WHERE CHARINDEX(',' + CAST(a.ID AS VARCHAR(20)) + ',', ',' + ISNULL(@IDs, '') + ',') > 0
    ORDER BY a.ID
END
GO

-- The lines of approved bills to push to NC (StoreHouseNCSync.submitCombine/submitSplit, BillSubmit), one row a bill and
-- tax rate: the bills of @StoreHouseIDs ("1,2") or the bills @BillIDs ("1,2") of NC kind @BillType (Enums.NCBillType:
-- 1 stock-in, 2 stock-out, 3 stock-in red offset, 4 material returns, 5 transfer in, 6 transfer out) not yet pushed
-- (NCSyncStatus 0 or 6). BillDetailIDs lists the row's lines (for returns, the return lines).
CREATE PROCEDURE SH_NCSyncQuery
    @BillType INT,
    @StoreHouseIDs VARCHAR(MAX) = NULL,
    @BillIDs VARCHAR(MAX) = NULL
AS
BEGIN
    IF @BillType = 4
    BEGIN
        SELECT r.ID AS BillID, r.ReturnBillNo AS BillNo, r.ReturnBillNo AS PushBillNo, b.StoreHouseID, sh.StoreHouseName, sh.IsAutoSyncNc,
            sh.FinanceCompany, sh.NCProjectName, ISNULL(r.ReturnDate, r.UpdateDate) AS InOutOpdate, ISNULL(d.TaxRate, '') AS TaxRate,
            SUM(ISNULL(rd.Balance, ROUND(rd.Amount * d.Price, 2))) AS Balance, SUM(ISNULL(rd.NoTaxAmount, ROUND(rd.Amount * d.NoTaxPrice, 2))) AS NoTaxAmount,
            STUFF((SELECT ',' + CAST(x.ID AS VARCHAR(20)) FROM SH_Material_Returned_Detail x
                   INNER JOIN SH_StoreHouseBillDetail y ON x.StoreHouseBillDetailID = y.ID
                   WHERE x.ReturnedID = r.ID AND ISNULL(y.TaxRate, '') = ISNULL(d.TaxRate, '') FOR XML PATH('')), 1, 1, '') AS BillDetailIDs,
            MAX(d.MaterialCategory) AS MaterialCategory, MAX(d.AssetCode) AS AssetCode, b.PurveyCompanyName AS Supplier, b.CostDeparmetID,
            b.NCCostDeparmetName AS CostDeparmetName, b.NCBusinessClassCode AS NCBusinessClass, b.NCBusinessDetailCode AS NCBusinessDetail,
            b.NCService, b.NCServiceClassCode AS NCServiceClass, b.NCUsageCode AS NCUsage, '' AS MoveInFinanceCompany, '' AS MoveInNCProjectName,
            b.AdjustAllotReason, b.AdjustAllotReason AS AdjustAllotReasonCode, b.BillNo AS Zdy12
        FROM SH_Material_Returned r
        INNER JOIN SH_Material_Returned_Detail rd ON rd.ReturnedID = r.ID
        INNER JOIN SH_StoreHouseBillDetail d ON rd.StoreHouseBillDetailID = d.ID
        INNER JOIN SH_StoreHouseBill b ON d.StoreHouseBillID = b.ID
        INNER JOIN SH_StoreHouse sh ON b.StoreHouseID = sh.ID
        WHERE r.IsCheck = 1 AND ISNULL(r.NCSyncStatus, 0) IN (0, 6) AND ISNULL(d.MaterialCategory, 0) NOT IN (1, 4, 5)
            AND (CHARINDEX(',' + CAST(r.ID AS VARCHAR(20)) + ',', ',' + ISNULL(@BillIDs, '') + ',') > 0
                OR CHARINDEX(',' + CAST(b.StoreHouseID AS VARCHAR(20)) + ',', ',' + ISNULL(@StoreHouseIDs, '') + ',') > 0)
        GROUP BY r.ID, r.ReturnBillNo, b.StoreHouseID, sh.StoreHouseName, sh.IsAutoSyncNc, sh.FinanceCompany, sh.NCProjectName, r.ReturnDate, r.UpdateDate,
            d.TaxRate, b.PurveyCompanyName, b.CostDeparmetID, b.NCCostDeparmetName, b.NCBusinessClassCode, b.NCBusinessDetailCode, b.NCService,
            b.NCServiceClassCode, b.NCUsageCode, b.AdjustAllotReason, b.BillNo
        ORDER BY r.ID
        RETURN 0
    END

    SELECT b.ID AS BillID, b.BillNo, b.BillNo AS PushBillNo, b.StoreHouseID, sh.StoreHouseName, sh.IsAutoSyncNc, sh.FinanceCompany, sh.NCProjectName,
        b.InOutOpdate, ISNULL(d.TaxRate, '') AS TaxRate, SUM(d.Balance) AS Balance, SUM(d.NoTaxAmount) AS NoTaxAmount,
        STUFF((SELECT ',' + CAST(x.ID AS VARCHAR(20)) FROM SH_StoreHouseBillDetail x
               WHERE x.StoreHouseBillID = b.ID AND ISNULL(x.TaxRate, '') = ISNULL(d.TaxRate, '')
                   AND (@BillType <> 2 OR ISNULL(x.MaterialCategory, 0) NOT IN (1, 4, 5)) FOR XML PATH('')), 1, 1, '') AS BillDetailIDs,
        MAX(d.MaterialCategory) AS MaterialCategory, MAX(d.AssetCode) AS AssetCode, b.PurveyCompanyName AS Supplier, b.CostDeparmetID,
        b.NCCostDeparmetName AS CostDeparmetName, b.NCBusinessClassCode AS NCBusinessClass, b.NCBusinessDetailCode AS NCBusinessDetail, b.NCService,
        b.NCServiceClassCode AS NCServiceClass, b.NCUsageCode AS NCUsage, ish.FinanceCompany AS MoveInFinanceCompany, ish.NCProjectName AS MoveInNCProjectName,
        b.AdjustAllotReason, b.AdjustAllotReason AS AdjustAllotReasonCode, b.InvoiceNo AS Zdy12
    FROM SH_StoreHouseBill b
    INNER JOIN SH_StoreHouseBillDetail d ON d.StoreHouseBillID = b.ID
    INNER JOIN SH_StoreHouse sh ON b.StoreHouseID = sh.ID
    LEFT JOIN SH_StoreHouse ish ON b.InStoreHouseID = ish.ID
    WHERE b.IsCheck = 1 AND ISNULL(b.NCSyncStatus, 0) IN (0, 6)
        AND ((@BillType = 1 AND b.BusinessFlag IN ('9001', '9003', '9004', '9020', '9021', '9025', '9027'))
            OR (@BillType = 3 AND b.BusinessFlag = '9011')
            OR (@BillType = 2 AND b.BusinessFlag IN ('9005', '9006', '9007', '9016', '9017') AND ISNULL(d.MaterialCategory, 0) NOT IN (1, 4, 5))
            OR (@BillType = 5 AND b.BusinessFlag = '9009')
            OR (@BillType = 6 AND b.BusinessFlag = '9008'))
        AND (CHARINDEX(',' + CAST(b.ID AS VARCHAR(20)) + ',', ',' + ISNULL(@BillIDs, '') + ',') > 0
            OR CHARINDEX(',' + CAST(b.StoreHouseID AS VARCHAR(20)) + ',', ',' + ISNULL(@StoreHouseIDs, '') + ',') > 0)
    GROUP BY b.ID, b.BillNo, b.StoreHouseID, sh.StoreHouseName, sh.IsAutoSyncNc, sh.FinanceCompany, sh.NCProjectName, b.InOutOpdate, d.TaxRate,
        b.PurveyCompanyName, b.CostDeparmetID, b.NCCostDeparmetName, b.NCBusinessClassCode, b.NCBusinessDetailCode, b.NCService, b.NCServiceClassCode,
        b.NCUsageCode, ish.FinanceCompany, ish.NCProjectName, b.AdjustAllotReason, b.InvoiceNo
    ORDER BY b.ID
    RETURN 0
END
GO
