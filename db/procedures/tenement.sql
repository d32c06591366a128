-- Functions and procedures of the tenants, houses, HR and quality area.

-- A house and the houses above it (its AncestorID lists their IDs between '|').
CREATE FUNCTION dbo.F_House_GetFatherID (@HouseID bigint)
RETURNS TABLE
AS
RETURN (SELECT h.ID FROM CRM_HouseInfo h, CRM_HouseInfo c
        WHERE c.ID = @HouseID AND (h.ID = c.ID OR '|' + c.AncestorID + '|' LIKE '%|' + CONVERT(varchar(20), h.ID) + '|%'))
GO

-- A house's path is its AncestorID ('|0|root|...|') followed by its own ID and '|'.

-- CustomerInfo.GetCustomerByAdvanced: a page (@PageIndex from 1) of customers with their house and phones; returns the number of
-- matches. @WhereCondition: " and ..." on a (customer), d (person), c (company), y (house); @OrderByExpression: columns of the result.
-- @GetMultiHouse 1: a row per current house of the customer, else the customer's main house; @HouseID > 0: houses under it.
CREATE PROCEDURE Wygl_Tenement_GetCustomerByAdvanced
  @WhereCondition nvarchar(max), @OrderByExpression nvarchar(250), @PageIndex int, @PageSize int, @HouseID bigint, @GetMultiHouse int,
  @UserID bigint
AS
BEGIN
  DECLARE @sql nvarchar(max), @Total int
  IF ISNULL(@PageIndex, 0) < 1 SET @PageIndex = 1
  IF ISNULL(@OrderByExpression, '') = '' SET @OrderByExpression = 'ID desc'
  CREATE TABLE #Customer (ID bigint, CustomerID varchar(36), CustomerName nvarchar(100), CustomerKind varchar(10), DepartmentID varchar(20),
    CustomerType varchar(20), CustomerStatus int, HouseID bigint, HouseName nvarchar(200), MobilePhone varchar(100), WorkPhone varchar(100),
    HomePhone varchar(100), LinkPhone varchar(200), LinkMobilePhone varchar(100))
  SET @sql = 'insert into #Customer select distinct a.ID, a.CustomerID, a.CustomerName, a.CustomerKind, a.DepartmentID, a.CustomerType, a.CustomerStatus,'
    + ' y.ID, y.HouseName, d.MobilePhone, d.WorkPhone, d.HomePhone, c.LinkPhone, c.LinkMobilePhone'
    + ' from Wygl_Tenement_CustomerInfo a'
    + ' left join Wygl_Tenement_IndividualInfo d on a.ID=d.CustomerID'
    + ' left join Wygl_Tenement_GroupInfo c on a.ID=c.CustomerID'
    + CASE WHEN @GetMultiHouse = 1
        THEN ' left join Wygl_Tenement_Sales ss on ss.CustomerID=a.ID and ss.TenementStatus=''1'' left join CRM_HouseInfo y on ss.HouseID=y.ID'
        ELSE ' left join CRM_HouseInfo y on a.HouseID=y.ID' END
    + ' where 1=1 ' + ISNULL(@WhereCondition, '')
    + CASE WHEN @HouseID > 0
        THEN ' and y.AncestorID+convert(varchar(20),y.ID)+''|'' like ''%|' + CONVERT(varchar(20), @HouseID) + '|%'''
        ELSE '' END
  EXEC(@sql)
  SELECT @Total = COUNT(*) FROM #Customer
  SET @sql = 'select * from (select row_number() over (order by ' + @OrderByExpression + ') RowNum, x.* from #Customer x) p'
    + ' where RowNum between ' + CONVERT(varchar(20), (@PageIndex - 1) * @PageSize + 1) + ' and ' + CONVERT(varchar(20), @PageIndex * @PageSize)
    + ' order by RowNum'
  EXEC(@sql)
  DROP TABLE #Customer
  RETURN @Total
END
GO

-- OwnerInfo.AddOwner: the customer becomes an owner (TenementStatus '1') of the house. @IsTransfer 1: the house's current owners become
-- former owners (TenementStatus '0') as of the contract date. @IsMainHouse '1' (or a customer without a house): the customer's main house.
CREATE PROCEDURE Tenement_Owner_Add
  @CustomerID bigint, @HouseID bigint, @IsMainHouse varchar(20), @ContractID varchar(20), @ContractName varchar(60), @ContractDate datetime,
  @LicenseID varchar(20), @FromDate datetime, @ToDate datetime, @ReceiveDate datetime, @MoveInDate datetime, @MortgageFundDate datetime,
  @UnitPrice decimal(18,2), @Amount decimal(18,2), @CurrencyID int, @Remark varchar(250), @ContractText nvarchar(max), @FileID int,
  @DealUserID int, @BelongHouseID bigint, @IsChangeHouseChargeStandardCustomer int, @BookDate datetime, @PayKind tinyint,
  @SalesTeam nvarchar(100), @IsTransfer int, @OldContractDate datetime
AS
BEGIN
  IF EXISTS (SELECT 1 FROM Wygl_Tenement_Sales WHERE CustomerID = @CustomerID AND HouseID = @HouseID AND TenementStatus = '1')
  BEGIN
    RAISERROR('该客户已是此房产的业主', 16, 1)
    RETURN -1
  END
  BEGIN TRAN
  IF @IsTransfer = 1
    UPDATE Wygl_Tenement_Sales SET TenementStatus = '0', IsMainHouse = '0', TransferDate = ISNULL(@ContractDate, GETDATE()), UpdateDate = GETDATE(),
      OpUserID = @DealUserID
    WHERE HouseID = @HouseID AND TenementStatus = '1'
  IF @IsMainHouse = '1' OR EXISTS (SELECT 1 FROM Wygl_Tenement_CustomerInfo WHERE ID = @CustomerID AND ISNULL(HouseID, 0) = 0)
  BEGIN
    SET @IsMainHouse = '1'
    UPDATE Wygl_Tenement_Sales SET IsMainHouse = '0' WHERE CustomerID = @CustomerID AND TenementStatus = '1'
    UPDATE Wygl_Tenement_CustomerInfo SET HouseID = @HouseID, UpdateUserID = @DealUserID, UpdateDate = GETDATE() WHERE ID = @CustomerID
  END
  INSERT INTO Wygl_Tenement_Sales (CustomerID, HouseID, TenementStatus, IsMainHouse, ContractID, ContractName, ContractDate, LicenseID, FromDate,
    ToDate, ReceiveDate, MoveInDate, MortgageFundDate, UnitPrice, Amount, CurrencyID, Remark, ContractText, FileID, BelongHouseID, BookDate,
    PayKind, SalesTeam, IsTransfer, OldContractDate, UpdateDate, OpUserID)
  VALUES (@CustomerID, @HouseID, '1', @IsMainHouse, @ContractID, @ContractName, @ContractDate, @LicenseID, @FromDate, @ToDate, @ReceiveDate,
    @MoveInDate, @MortgageFundDate, @UnitPrice, @Amount, CONVERT(varchar(10), @CurrencyID), @Remark, @ContractText, @FileID, @BelongHouseID,
    @BookDate, @PayKind, @SalesTeam, @IsTransfer, @OldContractDate, GETDATE(), @DealUserID)
  COMMIT TRAN
  RETURN 0
END
GO

-- OwnerInfo.StopOwner: the customer stops being the house's owner (TenementStatus '0'); where the house was the customer's main house,
-- another current house takes its place.
CREATE PROCEDURE Tenement_Owner_Stop
  @CustomerID bigint, @HouseID bigint, @NewAddress varchar(100), @NewContactInfo varchar(100), @MoveHouseCard varchar(50),
  @MoveHouseDate datetime, @TransferDate datetime, @Remark varchar(250), @DealUserID int, @IsStopTransfer int,
  @IsChangeHouseChargeStandardCustomer int = 0
AS
BEGIN
  UPDATE Wygl_Tenement_Sales SET TenementStatus = '0', IsMainHouse = '0', NewAddress = @NewAddress, NewContactInfo = @NewContactInfo,
    MoveHouseCard = @MoveHouseCard, MoveHouseDate = @MoveHouseDate, TransferDate = ISNULL(@TransferDate, GETDATE()), Remark = @Remark,
    UpdateDate = GETDATE(), OpUserID = @DealUserID
  WHERE CustomerID = @CustomerID AND HouseID = @HouseID AND TenementStatus = '1'
  IF @@ROWCOUNT = 0
  BEGIN
    RAISERROR('该客户不是此房产的当前业主', 16, 1)
    RETURN -1
  END
  UPDATE Wygl_Tenement_CustomerInfo
  SET HouseID = ISNULL((SELECT MAX(HouseID) FROM Wygl_Tenement_Sales WHERE CustomerID = @CustomerID AND TenementStatus = '1'), HouseID),
    UpdateUserID = @DealUserID, UpdateDate = GETDATE()
  WHERE ID = @CustomerID AND HouseID = @HouseID
  RETURN 0
END
GO

-- OwnerInfo.CancelSale: the house's sale and rent relations of the customer (0: of every customer) are removed; each is logged.
CREATE PROCEDURE Tenement_CancelSale
  @HouseID bigint, @CustomerID bigint, @UserID bigint
AS
BEGIN
  BEGIN TRAN
  INSERT INTO Wygl_Tenement_CustomerChangeDetail (CustomerID, Business, Content, UserID, BusinessID, CreateDate)
  SELECT CustomerID, '注销', '注销房产' + CONVERT(varchar(20), HouseID) + '的租售关系', @UserID, CONVERT(varchar(20), ID), GETDATE()
  FROM Wygl_Tenement_Sales WHERE HouseID = @HouseID AND (@CustomerID = 0 OR CustomerID = @CustomerID)
  DELETE FROM Wygl_Tenement_Sales WHERE HouseID = @HouseID AND (@CustomerID = 0 OR CustomerID = @CustomerID)
  DELETE FROM Wygl_Tenement_RentMaster WHERE HouseID = @HouseID AND (@CustomerID = 0 OR RentCustomerID = @CustomerID)
  COMMIT TRAN
  RETURN 0
END
GO

-- OwnerInfo.IBMS_FixInfoToService: each repair alarm of the building system not yet taken (IBMS_WarningLog.ServicesID) becomes a service order.
CREATE PROCEDURE Services_IBMSFixToServices
AS
BEGIN
  INSERT INTO SR_Services (ServicesID, Title, Content, Address, ServicesSource, CreateDate)
  SELECT 'IBMS' + 报警ID, 报警主题, 报警内容, ISNULL(楼, '') + '-' + ISNULL(单元, '') + '-' + ISNULL(房间, ''), 'IBMS', GETDATE()
  FROM IBMS_WarningLog WHERE ServicesID IS NULL AND 报警主题 LIKE '%报修%'
  UPDATE IBMS_WarningLog SET ServicesID = 'IBMS' + 报警ID WHERE ServicesID IS NULL AND 报警主题 LIKE '%报修%'
END
GO

-- RoomInfo.GetBatchUpdateSalesArea: the rooms under the house with their sales area.
CREATE PROCEDURE House_House_GetBatchUpdateSalesArea
  @HouseID bigint, @UserID bigint
AS
BEGIN
  SELECT h.ID AS HouseID, h.HouseName, r.SalesArea
  FROM CRM_HouseInfo h INNER JOIN CRM_RoomInfo r ON r.HouseID = h.ID
  WHERE ISNULL(h.IsDelete, 0) = 0 AND h.AncestorID + CONVERT(varchar(20), h.ID) + '|' LIKE '%|' + CONVERT(varchar(20), @HouseID) + '|%'
  ORDER BY h.OrderStr, h.ID
END
GO

-- RoomInfo.SaveBatchUpdateSalesArea: @SaveStr "houseID,area;houseID,area"; -100 with the reason as the one cell when a piece is
-- not two numbers or not a room under the house.
CREATE PROCEDURE House_House_SaveBatchUpdateSalesArea
  @HouseID bigint, @UserID bigint, @SaveStr nvarchar(max)
AS
BEGIN
  DECLARE @Items TABLE (HouseID bigint, Value decimal(18,4))
  IF EXISTS (SELECT 1 FROM dbo.f_splitstr(@SaveStr, ';') WHERE F1 <> '' AND (CHARINDEX(',', F1) = 0
      OR ISNUMERIC(LEFT(F1, CHARINDEX(',', F1 + ',') - 1)) = 0 OR ISNUMERIC(SUBSTRING(F1, CHARINDEX(',', F1) + 1, 100)) = 0))
  BEGIN
    SELECT '保存内容格式有误'
    RETURN -100
  END
  INSERT INTO @Items (HouseID, Value)
  SELECT CONVERT(bigint, LEFT(F1, CHARINDEX(',', F1) - 1)), CONVERT(decimal(18,4), SUBSTRING(F1, CHARINDEX(',', F1) + 1, 100))
  FROM dbo.f_splitstr(@SaveStr, ';') WHERE F1 <> ''
  IF EXISTS (SELECT 1 FROM @Items i WHERE NOT EXISTS (SELECT 1 FROM CRM_HouseInfo h INNER JOIN CRM_RoomInfo r ON r.HouseID = h.ID
      WHERE h.ID = i.HouseID AND h.AncestorID + CONVERT(varchar(20), h.ID) + '|' LIKE '%|' + CONVERT(varchar(20), @HouseID) + '|%'))
  BEGIN
    SELECT '房产不在所选范围内'
    RETURN -100
  END
  UPDATE CRM_RoomInfo SET SalesArea = (SELECT i.Value FROM @Items i WHERE i.HouseID = CRM_RoomInfo.HouseID), UpdateUserID = @UserID
  WHERE HouseID IN (SELECT HouseID FROM @Items)
  RETURN 0
END
GO

-- RoomInfo.GetBatchUpdateHouseShortName: the houses under the house with their short name.
CREATE PROCEDURE House_House_GetBatchUpdateHouseShortName
  @HouseID bigint, @UserID bigint
AS
BEGIN
  SELECT h.ID AS HouseID, h.HouseName, h.HouseShortName
  FROM CRM_HouseInfo h
  WHERE ISNULL(h.IsDelete, 0) = 0 AND h.ID <> @HouseID AND h.AncestorID LIKE '%|' + CONVERT(varchar(20), @HouseID) + '|%'
  ORDER BY h.OrderStr, h.ID
END
GO

-- RoomInfo.SaveBatchUpdateHouseShortName: @SaveStr "houseID,short name;houseID,short name"; -100 with the reason as the one cell
-- when a piece has no numeric house or the house is not under the house.
CREATE PROCEDURE House_House_SaveBatchUpdateHouseShortName
  @HouseID bigint, @UserID bigint, @SaveStr nvarchar(max)
AS
BEGIN
  DECLARE @Items TABLE (HouseID bigint, Value nvarchar(200))
  IF EXISTS (SELECT 1 FROM dbo.f_splitstr(@SaveStr, ';') WHERE F1 <> '' AND (CHARINDEX(',', F1) = 0
      OR ISNUMERIC(LEFT(F1, CHARINDEX(',', F1 + ',') - 1)) = 0))
  BEGIN
    SELECT '保存内容格式有误'
    RETURN -100
  END
  INSERT INTO @Items (HouseID, Value)
  SELECT CONVERT(bigint, LEFT(F1, CHARINDEX(',', F1) - 1)), SUBSTRING(F1, CHARINDEX(',', F1) + 1, 200)
  FROM dbo.f_splitstr(@SaveStr, ';') WHERE F1 <> ''
  IF EXISTS (SELECT 1 FROM @Items i WHERE NOT EXISTS (SELECT 1 FROM CRM_HouseInfo h
      WHERE h.ID = i.HouseID AND h.AncestorID LIKE '%|' + CONVERT(varchar(20), @HouseID) + '|%'))
  BEGIN
    SELECT '房产不在所选范围内'
    RETURN -100
  END
  UPDATE CRM_HouseInfo SET HouseShortName = (SELECT i.Value FROM @Items i WHERE i.HouseID = CRM_HouseInfo.ID)
  WHERE ID IN (SELECT HouseID FROM @Items)
  RETURN 0
END
GO

-- RoomInfo.InsertUpdate: the house's room record is changed, or added when the house has none.
CREATE PROCEDURE House_House_RoomInfoUpdateInsert
  @ID bigint, @HouseID bigint, @BelongFloor varchar(3), @RoomDetailID bigint, @HouseType varchar(2), @OwnerType varchar(2), @HelpInput varchar(50),
  @RoomStatus char(10), @ChargeArea decimal(18,4), @FloorSpace decimal(18,4), @HouseKind varchar(2), @PrecinctID bigint,
  @DoupBeginDate datetime = NULL, @DoupEndDate datetime = NULL, @ChargeAreaSecond decimal(18,4), @RentStatus int, @HouseStatus char(10),
  @BuildingArea decimal(18,4), @HousePrice decimal(18,4), @GardenArea decimal(18,4), @GardenPrice decimal(18,4), @TotalSum decimal(18,4),
  @ApportionArea decimal(18,4), @SalesArea decimal(18,4), @PriceSchemeID bigint, @BasementArea decimal(18,4), @GiftArea decimal(18,4),
  @StatsArea decimal(18,4), @UserID bigint, @PreSalePrice decimal(18,4), @PreSaleTotalPrice decimal(18,4)
AS
BEGIN
  IF EXISTS (SELECT 1 FROM CRM_RoomInfo WHERE HouseID = @HouseID)
    UPDATE CRM_RoomInfo SET BelongFloor = @BelongFloor, RoomDetailID = @RoomDetailID, HouseType = @HouseType, OwnerType = @OwnerType,
      HelpInput = @HelpInput, RoomStatus = @RoomStatus, ChargeArea = @ChargeArea, FloorSpace = @FloorSpace, HouseKind = @HouseKind,
      PrecinctID = @PrecinctID, DoupBeginDate = @DoupBeginDate, DoupEndDate = @DoupEndDate, ChargeAreaSecond = @ChargeAreaSecond,
      RentStatus = @RentStatus, HouseStatus = @HouseStatus, BuildingArea = @BuildingArea, HousePrice = @HousePrice, GardenArea = @GardenArea,
      GardenPrice = @GardenPrice, TotalSum = @TotalSum, ApportionArea = @ApportionArea, SalesArea = @SalesArea, PriceSchemeID = @PriceSchemeID,
      BasementArea = @BasementArea, GiftArea = @GiftArea, StatsArea = @StatsArea, PreSalePrice = @PreSalePrice,
      PreSaleTotalPrice = @PreSaleTotalPrice, UpdateUserID = @UserID
    WHERE HouseID = @HouseID
  ELSE
    INSERT INTO CRM_RoomInfo (HouseID, BelongFloor, RoomDetailID, HouseType, OwnerType, HelpInput, RoomStatus, ChargeArea, FloorSpace, HouseKind,
      PrecinctID, DoupBeginDate, DoupEndDate, ChargeAreaSecond, RentStatus, HouseStatus, BuildingArea, HousePrice, GardenArea, GardenPrice,
      TotalSum, ApportionArea, SalesArea, PriceSchemeID, BasementArea, GiftArea, StatsArea, PreSalePrice, PreSaleTotalPrice, UpdateUserID)
    VALUES (@HouseID, @BelongFloor, @RoomDetailID, @HouseType, @OwnerType, @HelpInput, @RoomStatus, @ChargeArea, @FloorSpace, @HouseKind,
      @PrecinctID, @DoupBeginDate, @DoupEndDate, @ChargeAreaSecond, @RentStatus, @HouseStatus, @BuildingArea, @HousePrice, @GardenArea,
      @GardenPrice, @TotalSum, @ApportionArea, @SalesArea, @PriceSchemeID, @BasementArea, @GiftArea, @StatsArea, @PreSalePrice,
      @PreSaleTotalPrice, @UserID)
  RETURN 0
END
GO

-- RoomInfo.UpdateOrderID: the houses directly under the house are numbered 1.. in the order of their OrderStr.
CREATE PROCEDURE Crm_houseInfo_UpdateOrderID
  @HouseID bigint
AS
BEGIN
  UPDATE CRM_HouseInfo SET OrderID = (SELECT COUNT(*) FROM CRM_HouseInfo b WHERE b.ParentID = @HouseID
    AND (ISNULL(b.OrderStr, '') < ISNULL(CRM_HouseInfo.OrderStr, '') OR (ISNULL(b.OrderStr, '') = ISNULL(CRM_HouseInfo.OrderStr, '') AND b.ID <= CRM_HouseInfo.ID)))
  WHERE ParentID = @HouseID
  RETURN 0
END
GO

-- Houses sold as one bundle (CRM_SalesRelationHouse, a row for each house of the bundle, the main house included).
-- A room's sales state is the first character of CRM_RoomInfo.RoomStatus: '0' 未售, '2' 暂不可售.
-- RoomInfo.SalesRelationHouseGet: the bundle that the house belongs to.
CREATE PROCEDURE CRM_RoomInfo_SalesRelationHouseGet
  @HouseID bigint
AS
BEGIN
  DECLARE @Main bigint
  SELECT @Main = MainHouseID FROM CRM_SalesRelationHouse WHERE HouseID = @HouseID
  SELECT s.MainHouseID, s.HouseID, h.HouseName, r.RoomStatus, r.PrecinctID
  FROM CRM_SalesRelationHouse s
  INNER JOIN CRM_HouseInfo h ON s.HouseID = h.ID
  LEFT JOIN CRM_RoomInfo r ON r.HouseID = s.HouseID
  WHERE s.MainHouseID = ISNULL(@Main, @HouseID)
  ORDER BY CASE WHEN s.HouseID = s.MainHouseID THEN 0 ELSE 1 END, s.HouseID
END
GO

-- RoomInfo.SalesRelationHouseValidte: may the house join the bundle of @NewMainHouseID (@OrgMainhouseID: the bundle being edited)?
CREATE PROCEDURE CRM_RoomInfo_SalesRelationHouseValidte
  @NewMainHouseID bigint, @OrgMainhouseID bigint, @HouseID bigint
AS
BEGIN
  DECLARE @MainState varchar(1), @MainPrecinct bigint, @State varchar(1), @Precinct bigint
  SELECT @MainState = LEFT(RoomStatus, 1), @MainPrecinct = PrecinctID FROM CRM_RoomInfo WHERE HouseID = @NewMainHouseID
  SELECT @State = LEFT(RoomStatus, 1), @Precinct = PrecinctID FROM CRM_RoomInfo WHERE HouseID = @HouseID
  IF ISNULL(@MainState, '') NOT IN ('0', '2') RETURN -9010
  IF ISNULL(@State, '') <> @MainState RETURN -9020
  IF ISNULL(@Precinct, 0) <> ISNULL(@MainPrecinct, 0) RETURN -9030
  IF EXISTS (SELECT 1 FROM CRM_SalesRelationHouse WHERE HouseID = @HouseID AND MainHouseID <> ISNULL(@OrgMainhouseID, 0)
      AND MainHouseID <> @NewMainHouseID)
    RETURN -9040
  RETURN 0
END
GO

-- RoomInfo.SalesRelationHouseSave: the bundle of @newMainHouseID is the main house and the houses of @SaveStr (IDs, comma-separated);
-- it replaces the bundle @orgMainhouseID. -9010: fewer than two houses; -9020/-9030/-9040 as in the check above.
CREATE PROCEDURE CRM_RoomInfo_SalesRelationHouseSave
  @newMainHouseID bigint, @orgMainhouseID bigint, @SaveStr nvarchar(4000)
AS
BEGIN
  DECLARE @Houses TABLE (HouseID bigint)
  DECLARE @MainState varchar(1), @MainPrecinct bigint
  INSERT INTO @Houses (HouseID) SELECT DISTINCT CONVERT(bigint, F1) FROM dbo.f_splitstr(@SaveStr, ',') WHERE LTRIM(RTRIM(F1)) <> ''
  IF NOT EXISTS (SELECT 1 FROM @Houses WHERE HouseID = @newMainHouseID)
    INSERT INTO @Houses (HouseID) VALUES (@newMainHouseID)
  IF (SELECT COUNT(*) FROM @Houses) < 2 RETURN -9010
  SELECT @MainState = LEFT(RoomStatus, 1), @MainPrecinct = PrecinctID FROM CRM_RoomInfo WHERE HouseID = @newMainHouseID
  IF EXISTS (SELECT 1 FROM @Houses x LEFT JOIN CRM_RoomInfo r ON r.HouseID = x.HouseID WHERE ISNULL(LEFT(r.RoomStatus, 1), '') <> ISNULL(@MainState, ''))
    RETURN -9020
  IF EXISTS (SELECT 1 FROM @Houses x LEFT JOIN CRM_RoomInfo r ON r.HouseID = x.HouseID WHERE ISNULL(r.PrecinctID, 0) <> ISNULL(@MainPrecinct, 0))
    RETURN -9030
  IF EXISTS (SELECT 1 FROM CRM_SalesRelationHouse s INNER JOIN @Houses x ON s.HouseID = x.HouseID
      WHERE s.MainHouseID <> ISNULL(@orgMainhouseID, 0) AND s.MainHouseID <> @newMainHouseID)
    RETURN -9040
  BEGIN TRAN
  DELETE FROM CRM_SalesRelationHouse WHERE MainHouseID = @newMainHouseID OR MainHouseID = ISNULL(@orgMainhouseID, 0)
  INSERT INTO CRM_SalesRelationHouse (MainHouseID, HouseID) SELECT @newMainHouseID, HouseID FROM @Houses
  COMMIT TRAN
  RETURN 0
END
GO

-- RoomInfo.DjMonitor (on a partition): the project's payments waiting for the order centre's MQ (Wygl_Charge_ChargePayment.IsMQ 1) are
-- queued again as Wygl_MqJsonSend_Order rows (IsMQ 0 until sent) and marked queued (IsMQ 2); the queued payments are the result.
CREATE PROCEDURE Charge_API_PushCharge_MQ
  @PrecinctID bigint
AS
BEGIN
  DECLARE @Payments TABLE (ID bigint)
  INSERT INTO @Payments (ID) SELECT ID FROM Wygl_Charge_ChargePayment WHERE PrecinctID = @PrecinctID AND IsMQ = 1
  INSERT INTO Wygl_MqJsonSend_Order (IsMQ, ChargePaymentID, PrecinctID, CreateTime) SELECT 0, ID, @PrecinctID, GETDATE() FROM @Payments
  UPDATE Wygl_Charge_ChargePayment SET IsMQ = 2 WHERE ID IN (SELECT ID FROM @Payments)
  SELECT ID AS ChargePaymentID FROM @Payments
END
GO

-- SalarySync.doSalarySync: the salary voucher lines of the month (@IsAnnualBonus 1: the year's bonus voucher) and department.
CREATE PROCEDURE HR_SalaryVoucher_AmountQuery
  @SalaryMonth varchar(20), @DepartmentID varchar(50), @IsAnnualBonus varchar(10), @UserID bigint
AS
BEGIN
  SELECT v.AccountName, d.deptAbbreviation, d.DepartmentName, v.SalaryID, v.SalaryName, v.Amount
  FROM HR_SalaryVoucher v
  LEFT JOIN System_Department d ON v.DepartmentID = d.DepartmentID
  WHERE v.DepartmentID = @DepartmentID
    AND ((ISNULL(@IsAnnualBonus, '0') = '1' AND v.IsAnnualBonus = '1' AND LEFT(v.SalaryMonth, 4) = LEFT(@SalaryMonth, 4))
      OR (ISNULL(@IsAnnualBonus, '0') <> '1' AND ISNULL(v.IsAnnualBonus, '0') <> '1' AND LEFT(v.SalaryMonth, 7) = LEFT(@SalaryMonth, 7)))
  ORDER BY v.ID
END
GO

-- SalarySync.doCostSync: the pooled cost items (OverallCostID, OverallCostName), then the department's amounts of the month, a column
-- named after each item.
CREATE PROCEDURE HR_SalaryVoucher_CostQuery
  @SalaryMonth varchar(20), @DepartmentID varchar(50), @UserID bigint
AS
BEGIN
  DECLARE @cols nvarchar(max), @sql nvarchar(max)
  SELECT OverallCostID, OverallCostName FROM HR_OverallCost ORDER BY ID
  SELECT c.OverallCostID, c.Amount, c.DepartmentID, d.deptAbbreviation, d.DepartmentName
  INTO #Cost
  FROM HR_SalaryVoucherCost c
  LEFT JOIN System_Department d ON c.DepartmentID = d.DepartmentID
  WHERE c.DepartmentID = @DepartmentID AND LEFT(c.SalaryMonth, 7) = LEFT(@SalaryMonth, 7)
  SET @cols = (SELECT ', sum(case when OverallCostID=''' + REPLACE(OverallCostID, '''', '''''') + ''' then Amount else 0 end) as ['
    + REPLACE(OverallCostName, ']', ']]') + ']' FROM HR_OverallCost ORDER BY ID FOR XML PATH(''))
  SET @sql = 'select deptAbbreviation, DepartmentName' + ISNULL(@cols, '') + ' from #Cost group by DepartmentID, deptAbbreviation, DepartmentName'
  EXEC(@sql)
  DROP TABLE #Cost
END
GO

-- QualityRecordForeign.GetListByQuery/GetEntity: a page (@PageIndex from 0) of outside service records with the names of their project,
-- department, service type (param 30551556) and users, then the number of matches. @Condition: " and ..." on a.
CREATE PROCEDURE Quality_QualityRecordForeign_GetByQuery
  @PageIndex int, @PageSize int, @Condition nvarchar(1000), @OrderBy nvarchar(250)
AS
BEGIN
  DECLARE @from nvarchar(2000), @sql nvarchar(4000)
  IF ISNULL(@OrderBy, '') = '' SET @OrderBy = 'a.ID desc'
  SET @from = ' from Quality_QualityRecordForeign a left join CRM_HouseInfo h on a.PrecinctID=h.ID'
    + ' left join System_Department dp on a.DepartmentID=dp.DepartmentID'
    + ' left join System_ParamValue pv on pv.ParamTypeID=''30551556'' and pv.ParamValue=convert(varchar(20),a.ServeType)'
    + ' left join System_Users cu on a.CreateUserID=cu.UserID left join System_Users uu on a.UpdateUserID=uu.UserID'
    + ' where 1=1 ' + ISNULL(@Condition, '')
  SET @sql = 'select * from (select row_number() over (order by ' + @OrderBy + ') rowIndex, a.*, h.HouseName as PrecinctName,'
    + ' dp.DepartmentName, dp.AncestorName, pv.ParamValueName as ServeTypeName, cu.UserName as CreateUserName, uu.UserName as UpdateUserName'
    + @from + ') t where t.rowIndex between ' + CONVERT(varchar(20), @PageSize * @PageIndex + 1) + ' and '
    + CONVERT(varchar(20), @PageSize * (@PageIndex + 1)) + ' order by t.rowIndex'
  EXEC(@sql)
  SET @sql = 'select count(*)' + @from
  EXEC(@sql)
END
GO

-- QualityRecordDetail's paged list and count (private members without a caller): as above, with the project's name.
CREATE PROCEDURE Quality_QualityRecordDetail_GetByQuery
  @PageIndex int, @PageSize int, @Condition nvarchar(1000), @OrderBy nvarchar(250)
AS
BEGIN
  DECLARE @sql nvarchar(4000)
  IF ISNULL(@OrderBy, '') = '' SET @OrderBy = 'a.ID desc'
  SET @sql = 'select * from (select row_number() over (order by ' + @OrderBy + ') rowIndex, a.*, h.HouseName as PrecinctName'
    + ' from Quality_QualityRecordDetail a left join CRM_HouseInfo h on a.PrecinctID=h.ID where 1=1 ' + ISNULL(@Condition, '') + ') t'
    + ' where t.rowIndex between ' + CONVERT(varchar(20), @PageSize * @PageIndex + 1) + ' and ' + CONVERT(varchar(20), @PageSize * (@PageIndex + 1))
    + ' order by t.rowIndex'
  EXEC(@sql)
  SET @sql = 'select count(*) from Quality_QualityRecordDetail a left join CRM_HouseInfo h on a.PrecinctID=h.ID where 1=1 ' + ISNULL(@Condition, '')
  EXEC(@sql)
END
GO

CREATE PROCEDURE Quality_QualityRecordDetail_GetByQueryCount
  @Condition nvarchar(1000)
AS
BEGIN
  DECLARE @sql nvarchar(4000)
  SET @sql = 'select count(*) from Quality_QualityRecordDetail a left join CRM_HouseInfo h on a.PrecinctID=h.ID where 1=1 ' + ISNULL(@Condition, '')
  EXEC(@sql)
END
GO
