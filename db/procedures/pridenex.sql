-- Procedures of the workflow handlers and the task client (PrideNex).
-- Loaded by the SQL Server stand-in after db/schema.sql; one CREATE PROCEDURE a batch.

-- NSTask.QueryHistory: a page (@PageIndex from 1) of workflow tasks matching the filters (an empty filter is no filter),
-- then the number of matches. @IsMyHistoryOnly: only tasks with a step that @OpAccount finished; @ExcludeHanding: none
-- that waits on @OpAccount; @Approver: a step finished by that account or user name; @OrderByType 1: oldest first.
CREATE PROCEDURE BPM_TaskQuery
  @PageIndex int, @PageSize int, @ProcessName nvarchar(100), @Title nvarchar(100), @State varchar(10), @SerialNum nvarchar(100),
  @OwnerAccount nvarchar(100), @CurrHandlerAccount nvarchar(100), @CreateDateBegin varchar(20), @CreateDateEnd varchar(20),
  @FinishDateBegin varchar(20), @FinishDateEnd varchar(20), @NodeName nvarchar(100), @IsMyHistoryOnly int, @OrderByType int,
  @OpUserID varchar(20), @OpAccount nvarchar(100), @ExceptAccount nvarchar(100), @BindType int, @DepartmentID nvarchar(200),
  @ExcludeHanding int, @DepartmentName nvarchar(100), @OwnerUserName nvarchar(100), @CurrHandlerUserName nvarchar(100),
  @Approver nvarchar(100) = ''
AS
BEGIN
  IF ISNULL(@PageIndex, 0) < 1 SET @PageIndex = 1
  SELECT t.TaskID, t.ProcessName, t.SerialNum, t.State, t.Description, t.OwnerAccount, u.UserName AS OwnerUserName,
    d.DepartmentName AS CreatDepartment, t.AgentAccount, t.CreateAt, t.FinishAt, t.UrgentLevel,
    ROW_NUMBER() OVER (ORDER BY CASE WHEN @OrderByType = 1 THEN t.CreateAt END, t.CreateAt DESC, t.TaskID DESC) AS RowNum
  INTO #Task
  FROM BPMInstTasks t
  LEFT JOIN System_Users u ON t.OwnerAccount = u.Account
  LEFT JOIN System_Department d ON u.DepartmentID = d.DepartmentID
  WHERE (ISNULL(@ProcessName, '') = '' OR t.ProcessName = @ProcessName)
    AND (ISNULL(@Title, '') = '' OR t.Description LIKE '%' + @Title + '%')
    AND (ISNULL(@State, '') = '' OR t.State = @State)
    AND (ISNULL(@SerialNum, '') = '' OR t.SerialNum LIKE '%' + @SerialNum + '%')
    AND (ISNULL(@OwnerAccount, '') = '' OR t.OwnerAccount = @OwnerAccount)
    AND (ISNULL(@ExceptAccount, '') = '' OR t.OwnerAccount <> @ExceptAccount)
    AND (ISNULL(@CreateDateBegin, '') = '' OR t.CreateAt >= CONVERT(datetime, @CreateDateBegin))
    AND (ISNULL(@CreateDateEnd, '') = '' OR t.CreateAt < DATEADD(day, 1, CONVERT(datetime, @CreateDateEnd)))
    AND (ISNULL(@FinishDateBegin, '') = '' OR t.FinishAt >= CONVERT(datetime, @FinishDateBegin))
    AND (ISNULL(@FinishDateEnd, '') = '' OR t.FinishAt < DATEADD(day, 1, CONVERT(datetime, @FinishDateEnd)))
    AND (ISNULL(@DepartmentID, '') = '' OR u.DepartmentID = @DepartmentID)
    AND (ISNULL(@DepartmentName, '') = '' OR d.DepartmentName LIKE '%' + @DepartmentName + '%')
    AND (ISNULL(@OwnerUserName, '') = '' OR u.UserName LIKE '%' + @OwnerUserName + '%')
    AND (ISNULL(@NodeName, '') = '' OR EXISTS (SELECT 1 FROM BPMInstProcSteps s WHERE s.TaskID = t.TaskID AND s.NodeName = @NodeName))
    AND (ISNULL(@CurrHandlerAccount, '') = '' OR EXISTS (SELECT 1 FROM BPMInstProcSteps s WHERE s.TaskID = t.TaskID AND s.FinishAt IS NULL
      AND s.OwnerAccount = @CurrHandlerAccount))
    AND (ISNULL(@CurrHandlerUserName, '') = '' OR EXISTS (SELECT 1 FROM BPMInstProcSteps s INNER JOIN System_Users cu ON s.OwnerAccount = cu.Account
      WHERE s.TaskID = t.TaskID AND s.FinishAt IS NULL AND cu.UserName LIKE '%' + @CurrHandlerUserName + '%'))
    AND (ISNULL(@IsMyHistoryOnly, 0) = 0 OR EXISTS (SELECT 1 FROM BPMInstProcSteps s WHERE s.TaskID = t.TaskID AND s.FinishAt IS NOT NULL
      AND (s.OwnerAccount = @OpAccount OR s.AgentAccount = @OpAccount)))
    AND (ISNULL(@ExcludeHanding, 0) = 0 OR NOT EXISTS (SELECT 1 FROM BPMInstProcSteps s WHERE s.TaskID = t.TaskID AND s.FinishAt IS NULL
      AND s.OwnerAccount = @OpAccount))
    AND (ISNULL(@Approver, '') = '' OR EXISTS (SELECT 1 FROM BPMInstProcSteps s LEFT JOIN System_Users au ON s.OwnerAccount = au.Account
      WHERE s.TaskID = t.TaskID AND s.FinishAt IS NOT NULL AND (s.OwnerAccount = @Approver OR au.UserName = @Approver)))
  SELECT * FROM #Task WHERE RowNum BETWEEN (@PageIndex - 1) * @PageSize + 1 AND @PageIndex * @PageSize ORDER BY RowNum
  SELECT COUNT(*) FROM #Task
  DROP TABLE #Task
END
GO

-- NSTask.WaringQueryHistory: as BPM_TaskQuery, over the tasks with a step still open past its deadline (TimeoutDeadline).
CREATE PROCEDURE BPM_TaskQuery_WaringTask
  @PageIndex int, @PageSize int, @ProcessName nvarchar(100), @Title nvarchar(100), @State varchar(10), @SerialNum nvarchar(100),
  @OwnerAccount nvarchar(100), @CurrHandlerAccount nvarchar(100), @CreateDateBegin varchar(20), @CreateDateEnd varchar(20),
  @FinishDateBegin varchar(20), @FinishDateEnd varchar(20), @NodeName nvarchar(100), @OrderByType int, @ExceptAccount nvarchar(100),
  @BindType int, @DepartmentID nvarchar(200), @DepartmentName nvarchar(100), @OwnerUserName nvarchar(100), @CurrHandlerUserName nvarchar(100)
AS
BEGIN
  IF ISNULL(@PageIndex, 0) < 1 SET @PageIndex = 1
  SELECT t.TaskID, s.StepID, s.NodeName AS StepName, t.ProcessName, t.SerialNum, t.State, t.Description, t.OwnerAccount,
    u.UserName AS OwnerUserName, d.DepartmentName AS CreatDepartment, t.CreateAt, s.ReceiveAt, t.UrgentLevel,
    ROW_NUMBER() OVER (ORDER BY CASE WHEN @OrderByType = 1 THEN t.CreateAt END, t.CreateAt DESC, t.TaskID DESC) AS RowNum
  INTO #Task
  FROM BPMInstTasks t
  INNER JOIN BPMInstProcSteps s ON s.TaskID = t.TaskID AND s.FinishAt IS NULL AND s.TimeoutDeadline < GETDATE()
  LEFT JOIN System_Users u ON t.OwnerAccount = u.Account
  LEFT JOIN System_Department d ON u.DepartmentID = d.DepartmentID
  WHERE (ISNULL(@ProcessName, '') = '' OR t.ProcessName = @ProcessName)
    AND (ISNULL(@Title, '') = '' OR t.Description LIKE '%' + @Title + '%')
    AND (ISNULL(@State, '') = '' OR t.State = @State)
    AND (ISNULL(@SerialNum, '') = '' OR t.SerialNum LIKE '%' + @SerialNum + '%')
    AND (ISNULL(@OwnerAccount, '') = '' OR t.OwnerAccount = @OwnerAccount)
    AND (ISNULL(@ExceptAccount, '') = '' OR t.OwnerAccount <> @ExceptAccount)
    AND (ISNULL(@CurrHandlerAccount, '') = '' OR s.OwnerAccount = @CurrHandlerAccount)
    AND (ISNULL(@CreateDateBegin, '') = '' OR t.CreateAt >= CONVERT(datetime, @CreateDateBegin))
    AND (ISNULL(@CreateDateEnd, '') = '' OR t.CreateAt < DATEADD(day, 1, CONVERT(datetime, @CreateDateEnd)))
    AND (ISNULL(@FinishDateBegin, '') = '' OR t.FinishAt >= CONVERT(datetime, @FinishDateBegin))
    AND (ISNULL(@FinishDateEnd, '') = '' OR t.FinishAt < DATEADD(day, 1, CONVERT(datetime, @FinishDateEnd)))
    AND (ISNULL(@NodeName, '') = '' OR s.NodeName = @NodeName)
    AND (ISNULL(@DepartmentID, '') = '' OR u.DepartmentID = @DepartmentID)
    AND (ISNULL(@DepartmentName, '') = '' OR d.DepartmentName LIKE '%' + @DepartmentName + '%')
    AND (ISNULL(@OwnerUserName, '') = '' OR u.UserName LIKE '%' + @OwnerUserName + '%')
    AND (ISNULL(@CurrHandlerUserName, '') = '' OR EXISTS (SELECT 1 FROM System_Users cu WHERE cu.Account = s.OwnerAccount
      AND cu.UserName LIKE '%' + @CurrHandlerUserName + '%'))
  SELECT * FROM #Task WHERE RowNum BETWEEN (@PageIndex - 1) * @PageSize + 1 AND @PageIndex * @PageSize ORDER BY RowNum
  SELECT COUNT(*) FROM #Task
  DROP TABLE #Task
END
GO

-- ManagerMonthReport, a "post" step: the month report and work summary chosen on the form (BPM_管理者月报流程) get the task.
CREATE PROCEDURE Sales_BPM_ManagerMonth_SetTaskID
  @TaskID int
AS
BEGIN
  UPDATE Sales_ManagerMonth SET TaskID = @TaskID WHERE ID IN (SELECT ManagerMonthID FROM BPM_管理者月报流程 WHERE TaskID = @TaskID)
  UPDATE Sales_WorkSum SET TaskID = @TaskID WHERE ID IN (SELECT WorkSumID FROM BPM_管理者月报流程 WHERE TaskID = @TaskID)
END
GO

-- ManagerMonthReport, a "process" step after the data was filled in again: the form points at the task's latest report and summary.
CREATE PROCEDURE Sales_BPM_ManagerMonth_SetSumAndItemID
  @TaskID int
AS
BEGIN
  UPDATE BPM_管理者月报流程
  SET ManagerMonthID = ISNULL((SELECT MAX(ID) FROM Sales_ManagerMonth WHERE TaskID = @TaskID), ManagerMonthID),
    WorkSumID = ISNULL((SELECT MAX(ID) FROM Sales_WorkSum WHERE TaskID = @TaskID), WorkSumID)
  WHERE TaskID = @TaskID
END
GO

-- changePhone, at the end of the flow: the customer on the form (BPM_changePhone) takes the new mobile phone; the change is logged.
CREATE PROCEDURE changePhone_BPM
  @TaskID int, @UserID bigint
AS
BEGIN
  DECLARE @CustomerID bigint, @Phone varchar(100)
  SELECT @CustomerID = CustomerID, @Phone = NewMobilePhone FROM BPM_changePhone WHERE TaskID = @TaskID
  IF @CustomerID IS NULL
  BEGIN
    RAISERROR('找不到该流程的手机号变更申请', 16, 1)
    RETURN -1
  END
  UPDATE Wygl_Tenement_IndividualInfo SET MobilePhone = @Phone WHERE CustomerID = @CustomerID
  INSERT INTO Wygl_Tenement_CustomerChangeDetail (CustomerID, Business, Content, UserID, BusinessID, CreateDate)
  VALUES (@CustomerID, '变更手机号', '手机号变更为' + ISNULL(@Phone, ''), @UserID, CONVERT(varchar(20), @TaskID), GETDATE())
  RETURN 0
END
GO

-- ChangeTomb: each step answers "code|message" (100 = done). Sales_ChangeTomb.Status: 0 draft, 1 in approval, 2 done, 3 rejected.
CREATE PROCEDURE Sales_ChangeTomb_BPM_CustomBusiness
  @TaskID varchar(50), @StepID varchar(50), @IsSaved varchar(50), @IsFinished varchar(50), @UserID bigint
AS
BEGIN
  DECLARE @ID bigint, @CustomerID bigint, @OldHouseID bigint, @NewHouseID bigint, @Status int
  SELECT @ID = ID, @CustomerID = CustomerID, @OldHouseID = OldHouseID, @NewHouseID = NewHouseID, @Status = Status
  FROM Sales_ChangeTomb WHERE TaskID = CONVERT(int, @TaskID)
  IF @ID IS NULL
  BEGIN
    SELECT '-1|找不到该流程的换墓申请'
    RETURN
  END
  IF @IsFinished = '1'
  BEGIN
    IF @Status <> 2
    BEGIN
      BEGIN TRAN
      UPDATE Wygl_Tenement_Sales SET HouseID = @NewHouseID, UpdateDate = GETDATE(), OpUserID = @UserID
      WHERE CustomerID = @CustomerID AND HouseID = @OldHouseID AND TenementStatus = '1'
      UPDATE Wygl_Tenement_CustomerInfo SET HouseID = @NewHouseID, UpdateUserID = @UserID, UpdateDate = GETDATE()
      WHERE ID = @CustomerID AND HouseID = @OldHouseID
      UPDATE Sales_ChangeTomb SET Status = 2, UpdateUserID = @UserID, UpdateDate = GETDATE() WHERE ID = @ID
      COMMIT TRAN
    END
  END
  ELSE
    UPDATE Sales_ChangeTomb SET Status = 1, UpdateUserID = @UserID, UpdateDate = GETDATE() WHERE ID = @ID
  SELECT '100|成功'
END
GO

CREATE PROCEDURE Sales_ChangeTomb_BPM_Reject
  @TaskID int, @UserID bigint
AS
BEGIN
  UPDATE Sales_ChangeTomb SET Status = 3, UpdateUserID = @UserID, UpdateDate = GETDATE() WHERE TaskID = @TaskID AND Status <> 2
  SELECT '100|成功'
END
GO

CREATE PROCEDURE Sales_ChangeTomb_BPM_RecedeRestart
  @TaskID int, @UserID bigint
AS
BEGIN
  UPDATE Sales_ChangeTomb SET Status = 0, UpdateUserID = @UserID, UpdateDate = GETDATE() WHERE TaskID = @TaskID AND Status <> 2
  SELECT '100|成功'
END
GO

CREATE PROCEDURE Sales_ChangeTomb_BPM_BeforeDelete
  @TaskID int, @UserID bigint
AS
BEGIN
  IF EXISTS (SELECT 1 FROM Sales_ChangeTomb WHERE TaskID = @TaskID AND Status = 2)
    SELECT '-1|换墓已完成，不能删除流程'
  ELSE
    SELECT '100|成功'
END
GO

-- The task is deleted: its application goes back to a draft without a task.
CREATE PROCEDURE Sales_ChangeTomb_BPM_Delete
  @TaskID int, @UserID bigint
AS
BEGIN
  UPDATE Sales_ChangeTomb SET Status = 0, TaskID = NULL, UpdateUserID = @UserID, UpdateDate = GETDATE() WHERE TaskID = @TaskID AND Status <> 2
  SELECT '100|成功'
END
GO

-- ChargeBackMoneyProcess (收费减免): in approval IsSubmitCheck 1 (with the partition's @DBID on the first submission), rejected 3;
-- at the end (2) each charge of the request (Wygl_BPM_ShouldChargeDiscountBackInfo.ChargeID) is reduced by its Amount, once,
-- as a Discount with its Wygl_Charge_DiscountDetail row. Answers "code|message".
CREATE PROCEDURE Wygl_ChargeBackMoneyProcess_BPM_CustomBusiness
  @TaskID varchar(50), @StepID varchar(50) = '', @IsSaved varchar(50) = '0', @IsFinished varchar(50) = '0', @UserID bigint,
  @DBID int = NULL, @IsReject int = 0
AS
BEGIN
  DECLARE @Task int, @Status int
  SET @Task = CONVERT(int, @TaskID)
  SELECT @Status = ISNULL(IsSubmitCheck, 0) FROM Wygl_BPM_ShouldChargeDiscountBack WHERE TaskID = @Task
  IF @Status IS NULL
  BEGIN
    SELECT '-1|找不到该流程的收费减免申请'
    RETURN
  END
  IF @Status = 2
  BEGIN
    SELECT '100|成功'
    RETURN
  END
  IF @IsReject = 1
    UPDATE Wygl_BPM_ShouldChargeDiscountBack SET IsSubmitCheck = 3, OpDate = GETDATE(), OpUserId = @UserID WHERE TaskID = @Task
  ELSE IF @IsFinished = '1'
  BEGIN
    BEGIN TRAN
    UPDATE Wygl_Charge_CustomerChargeDetail
    SET Discount = ISNULL(Discount, 0) + (SELECT SUM(i.Amount) FROM Wygl_BPM_ShouldChargeDiscountBackInfo i
      WHERE i.TaskID = @Task AND i.ChargeID = Wygl_Charge_CustomerChargeDetail.ID)
    WHERE ID IN (SELECT ChargeID FROM Wygl_BPM_ShouldChargeDiscountBackInfo WHERE TaskID = @Task)
    INSERT INTO Wygl_Charge_DiscountDetail (ChargeDetailID, Discount, Remark)
    SELECT ChargeID, Amount, '收费减免流程' + @TaskID FROM Wygl_BPM_ShouldChargeDiscountBackInfo WHERE TaskID = @Task
    UPDATE Wygl_BPM_ShouldChargeDiscountBack SET IsSubmitCheck = 2, OpDate = GETDATE(), OpUserId = @UserID WHERE TaskID = @Task
    COMMIT TRAN
  END
  ELSE
    UPDATE Wygl_BPM_ShouldChargeDiscountBack SET IsSubmitCheck = 1, DBID = ISNULL(@DBID, DBID), OpDate = GETDATE(), OpUserId = @UserID
    WHERE TaskID = @Task
  SELECT '100|成功'
END
GO
