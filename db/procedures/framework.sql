-- Functions and procedures of the framework area.

-- The pieces of a list, one row a piece (column F1), trimmed: the list as a JSON array, so that a call may take a column of the
-- query around it.
CREATE FUNCTION dbo.f_splitstr (@SourceSql varchar(max), @StrSeprate varchar(10))
RETURNS TABLE
AS
RETURN (SELECT CONVERT(varchar(1000), LTRIM(RTRIM(value))) AS F1 FROM OPENJSON('["' + REPLACE(STRING_ESCAPE(@SourceSql, 'json'), @StrSeprate, '","') + '"]'))
GO

-- The @index-th piece (from 1) of a list split at @split; past the last piece, the last one.
CREATE FUNCTION dbo.Get_StrArrayStrOfIndex (@str varchar(1024), @split varchar(10), @index int)
RETURNS varchar(1024)
AS
BEGIN
  DECLARE @location int, @start int, @next int
  SET @start = 1
  SET @next = 1
  SET @location = CHARINDEX(@split, @str)
  WHILE @location <> 0 AND @index > @next
  BEGIN
    SET @start = @location + LEN(@split)
    SET @location = CHARINDEX(@split, @str, @start)
    SET @next = @next + 1
  END
  IF @location = 0 SET @location = LEN(@str) + 1
  RETURN SUBSTRING(@str, @start, @location - @start)
END
GO

-- The departments whose data a user may see.
CREATE FUNCTION dbo.Fn_System_UserDepartmentRight_GetDepartmentID (@UserID bigint)
RETURNS TABLE
AS
RETURN (SELECT DISTINCT DepartmentID FROM System_UserDepartmentRight WHERE UserID = @UserID)
GO

-- SystemUsers.Update: the user's own fields, permissions and roles (RoleIDs split by ';'); the change goes to System_OperationLog.
-- @Password is the encoded form that System_Users keeps (empty: unchanged); @ValidityDate is left out when unchanged.
CREATE PROCEDURE System_Users_UpdateAndLog
  @UserID bigint, @UserName varchar(100), @Account varchar(200), @AgentID varchar(2000), @Password varchar(100), @PasswordNoEnt varchar(100),
  @DepartmentID varchar(16), @RoleIDs nvarchar(4000), @UserStatus varchar(2), @ValidityDate datetime = NULL, @DirectSupervisorUserID bigint,
  @Underlings nvarchar(4000), @DepartmentIDs nvarchar(max), @ManageDepartmentIDs nvarchar(max), @DocDepartmentIDs nvarchar(max),
  @TrainingClassIDs nvarchar(4000), @SpecialFunction varchar(2000), @opIP varchar(50), @OpUserID bigint
AS
BEGIN
  IF NOT EXISTS (SELECT 1 FROM System_Users WHERE UserID = @UserID)
  BEGIN
    RAISERROR('用户不存在', 16, 1)
    RETURN -1
  END
  BEGIN TRAN
  UPDATE System_Users SET UserName = @UserName, Account = @Account, AgentID = @AgentID, DepartmentID = @DepartmentID, UserStatus = @UserStatus,
    ValidityDate = ISNULL(@ValidityDate, ValidityDate), DirectSupervisorUserID = @DirectSupervisorUserID, UnderLings = @Underlings,
    SpecialFunction = @SpecialFunction, UpdateUserID = @OpUserID
  WHERE UserID = @UserID
  IF ISNULL(@Password, '') <> ''
    UPDATE System_Users SET Password = @Password, ChargePwdDate = GETDATE() WHERE UserID = @UserID AND ISNULL(Password, '') <> @Password
  IF EXISTS (SELECT 1 FROM System_UserPermission WHERE UserID = @UserID)
    UPDATE System_UserPermission SET DepartmentsID = @DepartmentIDs, ManageDepartmentsID = @ManageDepartmentIDs, DocDepartmentsID = @DocDepartmentIDs,
      TrainingClassIDs = @TrainingClassIDs
    WHERE UserID = @UserID
  ELSE
    INSERT INTO System_UserPermission (UserID, DepartmentsID, ManageDepartmentsID, DocDepartmentsID, TrainingClassIDs, LoginError)
    VALUES (@UserID, @DepartmentIDs, @ManageDepartmentIDs, @DocDepartmentIDs, @TrainingClassIDs, 0)
  DELETE FROM System_RoleUser WHERE UserID = @UserID
  INSERT INTO System_RoleUser (RoleID, UserID)
  SELECT CONVERT(bigint, F1), @UserID FROM dbo.f_splitstr(ISNULL(@RoleIDs, ''), ';') WHERE LTRIM(RTRIM(F1)) <> ''
  INSERT INTO System_OperationLog (UserID, Summary, IP, OperationType, OpTime, OperatorDate)
  VALUES (@OpUserID, '修改用户' + @Account + '(' + CONVERT(varchar(20), @UserID) + ')：姓名' + ISNULL(@UserName, '') + '，部门' + ISNULL(@DepartmentID, '')
    + '，状态' + ISNULL(@UserStatus, '') + '，角色' + ISNULL(@RoleIDs, '') + CASE WHEN ISNULL(@Password, '') <> '' THEN '，重设密码' ELSE '' END,
    @opIP, 'Update', GETDATE(), GETDATE())
  COMMIT TRAN
  RETURN 0
END
GO

-- The departments whose data a user may see: the ones System_UserPermission.ManageDepartmentsID lists (comma-separated).
CREATE PROCEDURE System_Department_UserRight
  @UserID bigint, @CreateUserID bigint
AS
BEGIN
  DECLARE @Departments nvarchar(4000)
  SELECT @Departments = ManageDepartmentsID FROM System_UserPermission WHERE UserID = @UserID
  DELETE FROM System_UserDepartmentRight WHERE UserID = @UserID
  INSERT INTO System_UserDepartmentRight (UserID, DepartmentID, CreateUserID, CreateTime)
  SELECT DISTINCT @UserID, LTRIM(RTRIM(F1)), @CreateUserID, GETDATE() FROM dbo.f_splitstr(ISNULL(@Departments, ''), ',') WHERE LTRIM(RTRIM(F1)) <> ''
  RETURN 0
END
GO

-- One changed field of a user. -2: the field already has this value in its history, nothing is recorded.
CREATE PROCEDURE System_Users_HistoryInsert
  @OpUserID bigint, @FieldName varchar(100), @FieldValue varchar(2000), @ChangeType int, @ChangeTag varchar(100), @ChangeRemark varchar(2000),
  @UserID bigint
AS
BEGIN
  DECLARE @LastID bigint
  SELECT @LastID = MAX(ID) FROM System_UsersHistory WHERE UserID = @UserID AND FieldName = @FieldName
  IF EXISTS (SELECT 1 FROM System_UsersHistory WHERE ID = @LastID AND ISNULL(FieldValue, '') = ISNULL(@FieldValue, ''))
    RETURN -2
  INSERT INTO System_UsersHistory (UserID, FieldName, FieldValue, ChangeType, ChangeTag, ChangeRemark, OpUserID, CreateDate)
  VALUES (@UserID, @FieldName, @FieldValue, @ChangeType, @ChangeTag, @ChangeRemark, @OpUserID, GETDATE())
  RETURN 0
END
GO

-- A page (@PageIndex from 0) of start-page pictures with their author, then the number of matches. @Condition: " and ..." on a (the picture).
CREATE PROCEDURE System_StartAppPicture_GetByQuery
  @PageIndex int, @PageSize int, @Condition nvarchar(1000), @OrderBy nvarchar(250)
AS
BEGIN
  DECLARE @sql nvarchar(4000)
  IF ISNULL(@OrderBy, '') = '' SET @OrderBy = 'a.ID desc'
  SET @sql = 'select * from (select row_number() over (order by ' + @OrderBy + ') rowIndex, a.*, a1.UserName as CreateUserName'
    + ' from System_StartAppPicture a left join System_Users a1 on a.CreateUserID=a1.UserID where 1=1 ' + ISNULL(@Condition, '') + ') t'
    + ' where t.rowIndex between ' + CONVERT(varchar(20), @PageSize * @PageIndex + 1) + ' and ' + CONVERT(varchar(20), @PageSize * (@PageIndex + 1))
    + ' order by t.rowIndex'
  EXEC(@sql)
  SET @sql = 'select count(*) from System_StartAppPicture a left join System_Users a1 on a.CreateUserID=a1.UserID where 1=1 ' + ISNULL(@Condition, '')
  EXEC(@sql)
END
GO

CREATE PROCEDURE System_StartAppPicture_GetByQueryCount
  @Condition nvarchar(1000)
AS
BEGIN
  DECLARE @sql nvarchar(4000)
  SET @sql = 'select count(*) from System_StartAppPicture a left join System_Users a1 on a.CreateUserID=a1.UserID where 1=1 ' + ISNULL(@Condition, '')
  EXEC(@sql)
END
GO
