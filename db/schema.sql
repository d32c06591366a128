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
CREATE TABLE Wygl_Tenement_CustomerInfo (ID bigint IDENTITY(1,1) PRIMARY KEY, CustomerID varchar(36), CustomerName nvarchar(100), CustomerKind varchar(10),
  HouseID bigint, DepartmentID varchar(20), OwnerIcCard varchar(50), CardNumber varchar(50), LogName varchar(50), LogPwd varchar(50), NickName nvarchar(50),
  WhoInput varchar(20), CustomerStatus int, CustomerType varchar(20), SpecialIdentity varchar(20), SomethingCareOf nvarchar(100), OwnershipType varchar(20),
  ReceiveDate datetime, TransferDate datetime, PropertyChargeStartDate datetime, PropertyChargeEndDate datetime, FileID bigint, IsIntrabranch int,
  UpdateUserID bigint, UpdateDate datetime, CustomerBank nvarchar(100), CustomerBankAccount varchar(50), CustomerAddress nvarchar(200),
  CustomerAddressPhone varchar(50), SubCustomerInfoID bigint, DBID bigint);
CREATE TABLE Wygl_Tenement_IndividualInfo (ID bigint IDENTITY(1,1) PRIMARY KEY, CustomerID bigint, CustomerSurName nvarchar(50), CustomerFirstName nvarchar(50),
  Appellation nvarchar(20), IDType varchar(10), IDNumber varchar(30), Gender varchar(2), Birthday datetime, NativePlace nvarchar(50), CountryID varchar(10),
  ProvinceID varchar(10), CityID varchar(10), PostCode varchar(10), Address nvarchar(200), MailAddress nvarchar(200), IDAddress nvarchar(200),
  HttpAddress varchar(100), WorkPhone varchar(100), HomePhone varchar(100), MobilePhone varchar(100), Pas varchar(100), Email varchar(100), Msn varchar(100),
  QQ varchar(20), LinkMan nvarchar(50), HurryPhone varchar(50), UrgentLinkAddress nvarchar(200), AssociateType varchar(10), Fax varchar(100),
  Remark nvarchar(500), WorkUnit nvarchar(100), WorkPlace nvarchar(100), BankID varchar(20), BankCardNumber varchar(50), CollectionNo varchar(50),
  CustomerClass varchar(10));
CREATE TABLE Wygl_Tenement_GroupInfo (ID bigint IDENTITY(1,1) PRIMARY KEY, CustomerID bigint, GroupKind varchar(10), RegisteFund decimal(18,2),
  EstablishDate datetime, OperationRange nvarchar(200), Synopsis nvarchar(500), ArtificialPerson nvarchar(50), RegisteAddress nvarchar(200),
  Licence varchar(50), LinkMan nvarchar(50), LinkPhone varchar(200), LinkFax varchar(100), PostCode varchar(10), MailAddress nvarchar(200),
  LinkMobilePhone varchar(100), TSStatus varchar(10), Remark nvarchar(500), LimitBusiness nvarchar(200), ScopeBusiness nvarchar(200),
  SocialCreditCode varchar(50), AgentName nvarchar(50), AgentIDCard varchar(30), AgentTel varchar(50), AgentAddress nvarchar(200),
  SubGroupID bigint, DBID bigint);
CREATE TABLE CRM_CustomerInvestigate (ID bigint IDENTITY(1,1) PRIMARY KEY, CustomerID varchar(36), DutyID varchar(20), IndustryID varchar(20),
  VocationID varchar(20), CompanyName nvarchar(100));
CREATE TABLE CRM_CustomerRelation (ID bigint IDENTITY(1,1) PRIMARY KEY, CustomerID varchar(36), AnotherCustomerID varchar(36));
CREATE TABLE Wygl_Tenement_CustomerChangeDetail (ID bigint IDENTITY(1,1) PRIMARY KEY, CustomerID bigint, Business nvarchar(50), Content nvarchar(1000),
  UserID bigint, BusinessID nvarchar(50), CreateDate datetime);
CREATE TABLE Wygl_Tenement_CustomerBankInfo (ID bigint IDENTITY(1,1) PRIMARY KEY, HouseID bigint, CustomerID bigint, IsSigned int, SignedDate datetime);
CREATE TABLE Wygl_Tenement_Sales (ID bigint IDENTITY(1,1) PRIMARY KEY, CustomerID bigint, HouseID bigint, TenementStatus varchar(2), IsMainHouse varchar(2),
  ContractID varchar(20), ContractName nvarchar(60), ContractDate datetime, NewContractDate datetime, FromDate datetime, ToDate datetime, BookDate datetime,
  UnitPrice decimal(18,2), Amount decimal(18,2), CurrencyID varchar(10), PayKind int, SalesTeam nvarchar(100), Remark nvarchar(250), ContractText text,
  BelongHouseID bigint, LicenseID varchar(20), ReceiveDate datetime, MoveInDate datetime, MortgageFundDate datetime, FileID bigint, NewAddress nvarchar(100),
  NewContactInfo nvarchar(100), MoveHouseCard varchar(50), MoveHouseDate datetime, TransferDate datetime, UpdateDate datetime, OpUserID bigint);
CREATE TABLE Wygl_Tenement_RentMaster (ID bigint IDENTITY(1,1) PRIMARY KEY, RentCustomerID bigint, HouseID bigint, IsMainHouse varchar(2), IsCeased varchar(2));
CREATE VIEW Wygl_Tenement_CustomerHouse_View AS
  SELECT CustomerID AS ID, HouseID, TenementStatus, NULL AS IsCeased FROM Wygl_Tenement_Sales
  UNION ALL SELECT RentCustomerID AS ID, HouseID, NULL AS TenementStatus, IsCeased FROM Wygl_Tenement_RentMaster;
CREATE TABLE Wygl_Tenement_AutoRecord (ID bigint IDENTITY(1,1) PRIMARY KEY, CustomerID bigint, OwnerCustomerID bigint, HouseID bigint, SiteID varchar(50),
  AutoID varchar(50), AutoBodyID varchar(50), AutoMotorID varchar(50), AutoColorID varchar(20), AutoTypeID varchar(20), Remark nvarchar(250),
  ParkingSpaceID bigint, IsUsing int, CarOwnerCustomerName nvarchar(50), OperatorID bigint, CreateDate datetime, IcCard varchar(50), RegisterDate datetime,
  ParkingExpiryBeginDate datetime, ParkingExpiryEndDate datetime, CarOwnerPhone varchar(50), UseCustomerName nvarchar(50), CarRoomNo varchar(50),
  PhotofileID bigint, LastUpdateDateTime datetime);
CREATE TABLE Wygl_Tenement_AutoReservation (ID bigint IDENTITY(1,1) PRIMARY KEY, CustomerID bigint, HouseID bigint, AutoID varchar(50),
  AutoColorID varchar(20), AutoTypeID varchar(20), AutoDescription nvarchar(200), ReservationTime datetime);
CREATE TABLE CRM_HouseInfo (ID bigint IDENTITY(1,1) PRIMARY KEY, ParentID bigint, AncestorID varchar(500), HouseName nvarchar(200), ResID varchar(50),
  ResName nvarchar(100), ResKind int, IsDelete int, OrderStr varchar(200), PrecinctID bigint, DepartmentID varchar(20), SubHouseID bigint, DBID bigint);
CREATE TABLE CRM_RoomInfo (ID bigint IDENTITY(1,1) PRIMARY KEY, HouseID bigint, BelongFloor varchar(3), RoomDetailID bigint, HouseType varchar(2),
  OwnerType varchar(2), HelpInput varchar(50), RoomStatus char(10), ChargeArea decimal(18,4), FloorSpace decimal(18,4), HouseKind varchar(2),
  PrecinctID bigint, DoupBeginDate datetime, DoupEndDate datetime, ChargeAreaSecond decimal(18,4), RentStatus int, HouseStatus char(10),
  BuildingArea decimal(18,4), HousePrice decimal(18,4), GardenArea decimal(18,4), GardenPrice decimal(18,4), TotalSum decimal(18,4),
  ApportionArea decimal(18,4), SalesArea decimal(18,4), PriceSchemeID bigint, BasementArea decimal(18,4), GiftArea decimal(18,4), StatsArea decimal(18,4));
CREATE TABLE CRM_HouseInfo_Relation (ID bigint IDENTITY(1,1) PRIMARY KEY, MainHouseID bigint, SubHouseID bigint);
CREATE TABLE CRM_OperatorHouse (ID bigint IDENTITY(1,1) PRIMARY KEY, OperatorCode varchar(20), HouseID bigint, AncestorID varchar(500));
CREATE TABLE CRM_CustomerRelationSet (ID bigint IDENTITY(1,1) PRIMARY KEY, RelationName nvarchar(50));
CREATE TABLE Wygl_MqJsonSend (ID bigint IDENTITY(1,1) PRIMARY KEY, msgId nvarchar(50), UserID bigint, HouseID bigint, IsSend int, Json ntext,
  DBID bigint, CustomerID varchar(36), CreateTime datetime DEFAULT (getdate()));
CREATE TABLE Wygl_MqJsonSend_Order (ID bigint IDENTITY(1,1) PRIMARY KEY, IsMQ int);
CREATE TABLE Wygl_System_SubConnConfig (ID bigint IDENTITY(1,1) PRIMARY KEY, DBID int, ConnString varchar(500));
CREATE TABLE Wygl_Charge_HouseMeterDegrees (ID bigint IDENTITY(1,1) PRIMARY KEY, HouseID bigint, SalesRecordID bigint, CustomerChargeDetailID bigint,
  IsClosing int, flag int);
CREATE TABLE IBMS_WarningLog (报警ID varchar(20), 报警时间 varchar(30), 报警主题 nvarchar(100), 报警内容 nvarchar(500), 报警处理意见 nvarchar(500),
  报警处理时间 varchar(30), 报警处理人 nvarchar(50), 报警责任人 nvarchar(50), 报警处理结果 nvarchar(200), 报警回馈时间 varchar(30), 报警状态 nvarchar(20),
  楼 varchar(10), 单元 varchar(10), 房间 varchar(10));
CREATE TABLE IBMS_BAControlStatus (设备描述 nvarchar(100), 设备型号 varchar(50), IP地址 varchar(50), 楼名称 nvarchar(50), 单元名称 nvarchar(50),
  端口号 varchar(20), 端口描述 nvarchar(100), 状态 nvarchar(20), 时间 varchar(30));
CREATE TABLE System_TimeMessage (ID bigint IDENTITY(1,1) PRIMARY KEY, touserid bigint, senduserid bigint, content nvarchar(500), location nvarchar(500));
CREATE TABLE HR_WorkCheckRecord (ID bigint IDENTITY(1,1) PRIMARY KEY, UserID bigint, PhoneType int, CheckTime datetime, AttendanceFileID varchar(20),
  CheckResult varchar(2));
CREATE TABLE HR_PhoneDevice_CollectLog (ID bigint IDENTITY(1,1) PRIMARY KEY, UserID bigint, Summary ntext, CreateUserID bigint, CreateTime datetime);
CREATE TABLE BCRM_Salary_Voucher_SyncLog (ID bigint IDENTITY(1,1) PRIMARY KEY, SalaryMonth varchar(20), DepartmentID varchar(50), Summary text,
  CreateUserID bigint, CreateTime datetime);
CREATE TABLE Quality_QualityRecordAdvice (ID bigint IDENTITY(1,1) PRIMARY KEY, QualityRecordDetailID bigint, UserID bigint, Advice nvarchar(1000),
  AdviceDate datetime);
CREATE TABLE Quality_QualityRecordDetail (ID bigint IDENTITY(1,1) PRIMARY KEY, PrecinctID bigint, Content nvarchar(1000), Status varchar(10),
  CheckDate datetime);
CREATE TABLE Quality_QualityRecordForeign (ID bigint IDENTITY(1,1) PRIMARY KEY, PrecinctID bigint, DepartmentID varchar(16), ForeignLinkMan nvarchar(50),
  ForeignLinkPhone nvarchar(50), ServeType int, ServeArea nvarchar(100), ServeSpace nvarchar(50), BeginServeDate datetime, EndServeDate datetime,
  FileID bigint, CreateUserID bigint, CreateDate datetime, UpdateUserID bigint, UpdateDate datetime);
CREATE TABLE Quality_SurveyAnswer (ID bigint IDENTITY(1,1) PRIMARY KEY, SurveyID bigint, QuestionID bigint, CustomerID bigint, Answer nvarchar(1000),
  AnswerDate datetime);


-- == Tax invoices (BillTax) ==


-- == Bank collection ==


-- == Finance push ==


-- == Charging ==

