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
CREATE TABLE CRM_HouseInfo (ID bigint, HouseName nvarchar(200), DepartmentID bigint, ResKind int, IsDataSyncToCW int, IsSquareTypeID int, IsPushBill int);
CREATE TABLE System_NcFile (ID bigint IDENTITY(1,1), BatchNo nvarchar(100), BussinessType nvarchar(20), FileType nvarchar(20), FileName nvarchar(500),
  CreateUserID bigint, FileID bigint, AbsUrl nvarchar(1000), Attrflag nvarchar(200) DEFAULT '', CreateTime datetime DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE System_NcReturnLog (ID bigint IDENTITY(1,1), DocNo varchar(100), BillType varchar(20), ReDetails nvarchar(2000), RePerson nvarchar(100),
  ReNature nvarchar(100), ReTime datetime, StepReason nvarchar(2000), IsPushed int, UpdateTime datetime);
CREATE TABLE Wygl_Charge_CW_Interface_Main (ID bigint IDENTITY(1,1), VoucherBatchGuid varchar(50), VoucherNo varchar(50), VoucherDate datetime,
  SquareTypeName nvarchar(100), ReceiveID varchar(100), NcState int, VoucherType int, VoucherAmount decimal(18,2), VoucherBatchAmount decimal(18,2),
  BillCount int, Org_Code varchar(50), Org_Name nvarchar(200), Dep_Code varchar(50), Dept_Name nvarchar(200), ServiceType int, VoucherUserID bigint,
  VoucherUserAccount varchar(100), VoucherUserName nvarchar(100), ChargeItemBusiness nvarchar(100), IsDz int, IsCharge bigint);
CREATE TABLE Wygl_Charge_CW_Interface_Detail (ID bigint IDENTITY(1,1), VoucherBatchGuid varchar(50), CustomerName nvarchar(200), CustomerType int,
  ChargeItemName nvarchar(200), TotalAmount decimal(18,2), TaxAmount decimal(18,2), NotTaxAmount decimal(18,2), ReceiveID varchar(100),
  ChargeItemCode varchar(50), BankAccount varchar(100), SquareTypeCode varchar(50), CustomerCode varchar(50), BillNum varchar(100), VoucherType int,
  FirstQuarter decimal(18,2), SecondQuarter decimal(18,2), ThirdQuarter decimal(18,2), FourthQuarter decimal(18,2), TaxRate decimal(18,2),
  BeforeYearAmount decimal(18,2), AfterAmount decimal(18,2), Remark nvarchar(500), PayBillNo varchar(100), PaymentDate datetime, DepositType nvarchar(50),
  BillPDFUrl nvarchar(500), BillTypeName nvarchar(100), Fpqqlsh varchar(100), BillTaxNo varchar(100), BillIdentity varchar(100), RefBillNum varchar(100),
  RefCustomerCode varchar(50));
CREATE TABLE System_Configs (DBPartitionID int);
CREATE TABLE Wygl_Charge_VoucherBatch (ID bigint IDENTITY(1,1), UUID varchar(50), PrecinctID bigint);
CREATE TABLE Wygl_Charge_VoucherBatch_HX (ID bigint IDENTITY(1,1), IsCheck int, CheckUserID bigint, CheckUserCode varchar(200), CheckUserName nvarchar(100),
  CheckDate datetime, VoucherUserID bigint, VoucherUserCode varchar(200), VoucherUserName nvarchar(100), VoucherDate datetime, IsExport int, IsEasVoucher int);
CREATE TABLE Wygl_Charge_VoucherDetail_HX (ID bigint IDENTITY(1,1), VoucherID bigint);
CREATE TABLE Wygl_Charge_CustomerChargeDetail (ID bigint IDENTITY(1,1), VoucherBatchID bigint, ChargeSum decimal(18,2), TaxAmount decimal(18,2),
  NotTaxAmount decimal(18,2), CalcStartDate datetime, CalcEndDate datetime, TaxRate decimal(18,2), Remark nvarchar(500));
CREATE TABLE Wygl_Charge_DiscountDetail (ID bigint IDENTITY(1,1), VoucherBatchID bigint, ChargeDetailID bigint, Discount decimal(18,2), Remark nvarchar(500));
CREATE TABLE Wygl_Charge_ChargePayment (ID bigint IDENTITY(1,1), VoucherBatchGuid varchar(50), VoucherBatchID bigint, HouseID bigint, ChargeItemID bigint,
  SquareTypeID varchar(50), CustomerID bigint, UserID bigint, SubjectCode varchar(50), PayBankNo varchar(100), ChargePaid decimal(18,2),
  DisCount decimal(18,2), TaxRate decimal(18,2), TaxAmount decimal(18,2), NotTaxAmount decimal(18,2), RealDoDate datetime, BillNo varchar(100), IsDayClosing int);
CREATE TABLE Wygl_Charge_PrePaymentDetail (ID bigint IDENTITY(1,1), VoucherBatchGuid varchar(50), HouseID bigint, ChargeItemID bigint, SquareTypeID varchar(50),
  CustomerID bigint, UserID bigint, SubjectCode varchar(50), PayBankNo varchar(100), OccurBalance decimal(18,2), TaxRate decimal(18,2),
  TaxAmount decimal(18,2), NotTaxAmount decimal(18,2), OperatorDate datetime, BillNo varchar(100), IsDayClosing int, VoucherBatchID bigint);
CREATE TABLE Wygl_Charge_ChargeDepositDetail (ID bigint IDENTITY(1,1), VoucherBatchGuid varchar(50), HouseID bigint, ChargeID varchar(50), SquareTypeID varchar(50),
  CustomerID bigint, UserID bigint, SubjectCode varchar(50), PayBankNo varchar(100), OccurBalance decimal(18,2), OperatorDate datetime, BillNum varchar(100),
  IsDayClosing int, VoucherBatchID bigint);
CREATE TABLE Wygl_Charge_ChargeItem (ID bigint, ChargeItemName nvarchar(200));
CREATE TABLE Wygl_Charge_SysSubject (SubjectCode varchar(50), SubjectName nvarchar(200));
CREATE TABLE Wygl_Tenement_CustomerInfo (ID bigint, CustomerName nvarchar(200));
CREATE TABLE Wygl_Charge_UfinterfaceForPrecinct (PrecinctID bigint, AttributeKey varchar(50), AttributeValue nvarchar(200));

-- == Charging ==

