-- Tables that the running jobs use, in their plainest form: only the columns that the code names.
-- The SQL Server stand-in (stubs/SqlServer) runs this file at start. One section an area.
-- SQLite takes the types as written but only numbers in a type's brackets: nvarchar(4000) or ntext, not nvarchar(max).

-- == Framework (001_BelleRia) ==
CREATE TABLE System_Company (CompanyID int, CompanyName nvarchar(200), SysTitle nvarchar(200));
CREATE TABLE System_Users (UserID bigint PRIMARY KEY, AgentID varchar(2000), CompanyID int, Account varchar(200), UserName nvarchar(100),
  Password varchar(100), ValidityDate datetime, DepartmentID varchar(16), CertificateName nvarchar(100), UserStatus int, ChargePwdDate datetime,
  UnderLings nvarchar(4000), SpecialFunction varchar(2000), MobilePhone varchar(200), Email varchar(200), AccountForThirdSystem varchar(200),
  PwdStatus int, UpdateUserID bigint);
CREATE TABLE System_UserPermission (UserID bigint, ManageDepartmentsID nvarchar(4000), Skin varchar(50), LastSkin varchar(50), DBAccessID bigint,
  LoginError int, CheckCode varchar(20), CheckCodeTime datetime, CheckCodeRun int);
CREATE TABLE System_UserAccount (UserID bigint, LoginError int);
CREATE TABLE System_UserLoginSyslog (ID bigint IDENTITY(1,1), UserID bigint, LoginTime datetime);
CREATE TABLE System_Department (DepartmentID varchar(16), DepartmentName nvarchar(200), AncestorName nvarchar(2000));
CREATE TABLE System_ParamValue (ParamTypeID varchar(50), ParamValueID varchar(50), ParamValue nvarchar(4000), ParamValueName nvarchar(200), ParamText nvarchar(4000));
CREATE TABLE System_OperationLog (ID bigint IDENTITY(1,1), UserID bigint, Summary ntext, IP varchar(50), OperationType varchar(50), ModuleCode varchar(50),
  Title nvarchar(200), LogType int, OpTime datetime);
CREATE TABLE System_File (ID bigint IDENTITY(1,1), FileID bigint, FileName nvarchar(500), URL nvarchar(1000), SavePath nvarchar(1000), FileSize bigint,
  CreateUserID bigint, DateTime datetime, IsOSS int, BucketName varchar(200));
CREATE TABLE System_CodeRole (CodeTypeID varchar(50), Prefix varchar(50), DateFormat varchar(20), Length int, CurrentDate varchar(20), CurrentNo bigint);
CREATE TABLE System_SendMobile (ID bigint IDENTITY(1,1), Mobile varchar(50), Content nvarchar(2000), CreateTime datetime, SendStatus int);
CREATE TABLE System_RoleUser (RoleID bigint, UserID bigint);
CREATE TABLE System_RoleSpecialValue (RoleID bigint, TypeID varchar(50), TypeValue varchar(200));
CREATE TABLE HR_SalaryInfoLog (ID bigint IDENTITY(1,1), UserID bigint, CreateUserID bigint, CreateTime datetime);
CREATE TABLE System_StartAppPicture (ID bigint IDENTITY(1,1), CreateUserID bigint, StartDate datetime, EndDate datetime, Title nvarchar(200), FileID bigint,
  IsStop int, Category int);
CREATE TABLE BPM_投诉处理单 (WorkOrderID varchar(20), ServicesID varchar(20), CustomerRoomID bigint, CreateDate datetime);
CREATE TABLE BPM_CompFW (Number varchar(20), NumYear varchar(20));
CREATE TABLE BPM_CommentsHandle (ServicesID varchar(20));
CREATE TABLE BPM_Consult (ServicesID varchar(20));
CREATE TABLE BPM_AdviceForm (ServicesID varchar(20));
CREATE TABLE BPM_OtherHandle (ServicesID varchar(20));
CREATE TABLE BPM_ComplaintReport (Number varchar(20));


-- == PrideNex (002_PrideNex) ==


-- == StoreHouse ==


-- == Tenement, House, HR, Quality, Survey ==


-- == Tax invoices (BillTax) ==


-- == Bank collection ==


-- == Finance push ==


-- == Charging ==

