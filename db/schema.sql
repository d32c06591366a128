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
CREATE TABLE SH_StoreHouse (ID bigint IDENTITY(1,1), StoreHouseCode varchar(50), StoreHouseName nvarchar(200), DepartmentID varchar(16),
  ManagerUserID bigint, SHManageUserID bigint, ServiceDepartmentID varchar(2000), IsAutoSyncNc int, NCProjectCode varchar(50), NCProjectName nvarchar(200),
  FinanceCompany varchar(50), Status int);
CREATE TABLE System_MonthClosing (ID bigint IDENTITY(1,1), DepartmentID varchar(16), ClosingType varchar(10), ClosingYear int, ClosingMonth int,
  IsClosing int, UpdateUserID bigint, UpdateDate datetime);
CREATE TABLE SH_MaterialClass (ID bigint IDENTITY(1,1), Code varchar(50), ClassName nvarchar(200), ParentID bigint, LayerID int, AncestorID varchar(1000),
  AncestorName nvarchar(2000), OrderID int, BusinessLineType varchar(50), BudgetSubjects varchar(200), Remark nvarchar(500), CreateUserID bigint,
  UpdateUserID bigint, CreateDate datetime DEFAULT CURRENT_TIMESTAMP, UpdateDate datetime);
CREATE TABLE SH_MaterialCostCheckItemClass (ID bigint IDENTITY(1,1), Code varchar(50), ClassName nvarchar(200), FullClassName nvarchar(1000), ParentID bigint,
  LayerID int, OrderID int, AncestorID varchar(1000), Remark nvarchar(500));
CREATE TABLE SH_MaterialCostCheckItem (ID bigint IDENTITY(1,1), ItemCode varchar(50), ItemName nvarchar(200), ClassID bigint);
CREATE TABLE SH_Material (ID bigint IDENTITY(1,1), MaterialCode varchar(50), MaterialName nvarchar(200), MaterialClassID bigint, Spec nvarchar(200),
  Unit nvarchar(50), CostArithmetic varchar(20), RefPrice decimal(18,4), MaterialType varchar(20), AmountLow decimal(18,4), AmountHigh decimal(18,4),
  MaterialBarCode varchar(100), FileID varchar(50), Brand nvarchar(100), Package varchar(50), MinOrder varchar(50), IsDisable int, ischeck int,
  MaterialCategory int, ApplyRange varchar(200), ECommerceID varchar(50), OtherMaterialCode varchar(50), SupplierFlag varchar(20), FileURL nvarchar(500),
  Remark nvarchar(500), CreateUserID bigint, UpdateUserID bigint, CreateDate datetime DEFAULT CURRENT_TIMESTAMP, UpdateDate datetime);
CREATE TABLE SH_StoreHouseBill (ID bigint IDENTITY(1,1), BillNo varchar(50), BuyBillID bigint, MaterialBuyBillID bigint, StoreHouseID bigint,
  InStoreHouseID bigint, InOutOpdate datetime, BusinessFlag varchar(10), InOutUserID bigint, DrawUserID bigint, DrawDepartmentID varchar(16),
  PurveyID bigint, PurveyCompanyName nvarchar(200), IsRed int, IsEstimated int, IsCheck int, CheckUserID bigint, CheckDate datetime,
  TaskCheckStatus int, TaskID bigint, InvoiceNo varchar(50), BillType varchar(20), ManuBillNo varchar(50), ArrivalBillID bigint, FileID bigint,
  RelateDepartmentID varchar(16), BuyBillNo varchar(50), Remark nvarchar(500), CreateUserID bigint, UpdateUserID bigint,
  CreateDate datetime DEFAULT CURRENT_TIMESTAMP, UpdateDate datetime, NCSyncStatus int, FSUploadStatus int, PushNCBillNo varchar(50), FromBillId bigint,
  NCBusinessClassCode varchar(50), NCBusinessDetailCode varchar(50), NCService nvarchar(200), NCCostDeparmetName nvarchar(200), CostDeparmetID varchar(16));
CREATE TABLE SH_StoreHouseBillDetail (ID bigint IDENTITY(1,1), StoreHouseBillID bigint, OrderID int, MaterialID bigint, BatchNo varchar(50),
  Price decimal(18,6), Amount decimal(18,4), Balance decimal(18,4), NoTaxAmount decimal(18,4), TaxRate varchar(20), NoTaxPrice decimal(18,6),
  MaterialCategory int, FromDetialID bigint, BackflushDetailId bigint, JCOrderNo varchar(50), AssetCode varchar(50), MaterialCategoryS int, MaterialRemark nvarchar(500),
  Remark nvarchar(500), UpdateUserID bigint);
CREATE TABLE SH_MaterialBalance (ID bigint IDENTITY(1,1), MaterialID bigint, StoreHouseID bigint, BatchNo varchar(50), Amount decimal(18,4),
  FreezeAmount decimal(18,4) DEFAULT 0, Balance decimal(18,4), Price decimal(18,6), MaterialCategory int, UpdateUserID bigint, UpdateDate datetime);
CREATE TABLE SH_Material_Returned (ID bigint IDENTITY(1,1), ReturnBillNo varchar(50), IsCheck int, NCSyncStatus int);
CREATE TABLE SH_Material_Returned_Detail (ID bigint IDENTITY(1,1), ReturnedID bigint, StoreHouseBillDetailID bigint, Amount decimal(18,4));
CREATE TABLE SH_InterfaceLog (ID bigint IDENTITY(1,1), BillID bigint, BillNo varchar(100), BillType int, BillTypeName varchar(100), InterfaceType int,
  InterfaceTypeName nvarchar(50), RequestURL varchar(500), RequestTime datetime, RequestMsg ntext, ResponseTime datetime, ResponseMsg ntext, IsSuccess int,
  IsRepushed int DEFAULT 0, CreateTime datetime DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE SH_NCSyncLog (ID bigint IDENTITY(1,1), BillID bigint, BillDetailIDs varchar(4000), StoreHouseID bigint, BillNo varchar(50), PushBillNo varchar(50),
  BillType varchar(50), URL varchar(500), XMLData ntext, ReturnData ntext, IsSuccess int, ReturnMessage nvarchar(2000), ReturnErrorCode varchar(50),
  CreateUserID bigint, CreateTime varchar(50));
CREATE TABLE SH_GeneratePDF (ID bigint IDENTITY(1,1), NcFileID bigint, BillID bigint, BillNo varchar(50), BillType int, FileName nvarchar(200), AbsUrl nvarchar(1000));
CREATE TABLE System_MobileTokenKey (UserID varchar(50), UserIDMac varchar(100), NWExID varchar(500), KeyTime datetime);


-- == Tenement, House, HR, Quality, Survey ==


-- == Tax invoices (BillTax) ==


-- == Bank collection ==


-- == Finance push ==


-- == Charging ==

