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
CREATE TABLE Wygl_Charge_ChargeRemittingBankFileSet (ID bigint IDENTITY(1,1), PrecinctID bigint, BankID int, DetailFileName nvarchar(100), DetailFileStyle nvarchar(200),
  TotalFileName nvarchar(100), TotalFileStyle nvarchar(200), FileType nvarchar(10), FieldNameList varchar(1000), FieldValueList varchar(1000), FieldTypeList varchar(1000),
  FieldLengthList varchar(1000), FieldDecimalList varchar(1000));
CREATE TABLE CRM_HouseInfo (ID bigint, ResName nvarchar(200), ancestorid varchar(500), SubHouseID bigint, DBID bigint, isdelete int);
CREATE TABLE Wygl_Charge_ChargeRemittingBank (ID bigint IDENTITY(1,1), KftID bigint, KftDetailID bigint, BankType int);
CREATE TABLE Wygl_Charge_ChargeRemittingBankExcelSet (ID bigint IDENTITY(1,1), WithholdingUnitID bigint);
CREATE TABLE Wygl_Charge_KftRemittingBank (ID bigint IDENTITY(1,1), BatNo varchar(50), KStatus int, DBID varchar(20), CreateUserID bigint, totalmoney decimal(18,2), totalNum int);
CREATE TABLE Wygl_Charge_KftRemittingBankDetail (ID bigint IDENTITY(1,1), KftID bigint, Lstno int, HouseID bigint, ContractNo varchar(100), PayMoney decimal(18,2), KStatus int,
  Remark varchar(500), UpdateTime datetime, UpdateUserID bigint, IsPush int);
CREATE TABLE Wygl_System_SubConnConfig (DBID varchar(20), ConnString varchar(500));
CREATE TABLE Wygl_Charge_SignRecord (OrderNo varchar(50), HouseID varchar(50), JsonData nvarchar(4000), DBID varchar(20), CreateTime datetime, SendNo varchar(50));
CREATE TABLE Charge_KftHttpRequestLog (ID bigint, KftID bigint, ReqUrl nvarchar(4000), ReqContent nvarchar(4000), RespContent nvarchar(4000), Remark nvarchar(500),
  RESPCODE nvarchar(50), RESPDESC nvarchar(500), CreatTime datetime, BATCHID nvarchar(50));
CREATE TABLE GyCPLog (ID bigint IDENTITY(1,1), DBID varchar(20), EncodeMsg nvarchar(4000), KftDetailID bigint, RemittingID bigint, type int, AddTime datetime, IsCP int, DBStr varchar(500));
CREATE TABLE GYTSLog (ID bigint IDENTITY(1,1), NID varchar(50), RunNo varchar(50), RequestDMsg nvarchar(4000), RequestEMsg nvarchar(4000), ReturnMsg nvarchar(4000), AddTime datetime,
  UpdateTime datetime, IsCp int, DBStr varchar(500));
CREATE TABLE GYTSLog2 (ID bigint IDENTITY(1,1), ReturnMsg nvarchar(4000), AddTime datetime);
CREATE TABLE Wygl_System_SubPrecinctConfig (PrecinctShortName varchar(50), eID bigint);
CREATE TABLE Wygl_System_ESetting (ID bigint IDENTITY(1,1), MerchantId varchar(50), MallId varchar(50), Remark varchar(200));
CREATE TABLE Wygl_Charge_BankAccount_VerifyRecord (ID bigint IDENTITY(1,1), PrecinctShortName varchar(50), MerchantId varchar(50), TransDate varchar(50), StartTime datetime,
  EndTime datetime, VerifyStatus int, AbnormalMsg varchar(500));
CREATE TABLE Wygl_Charge_BankAccount (ID bigint IDENTITY(1,1), MerchantId varchar(200), TransDate varchar(50), TransTime varchar(50), TransNo varchar(200), OrderNo varchar(50),
  TransType varchar(50), TransAmount decimal(18,2), MerchantFee decimal(18,2), SettlementAmount decimal(18,2), TransRemark varchar(50));


-- == Finance push ==


-- == Charging ==

