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
-- Workflow engine's tables (read by NSTask and the handlers through BPMDBSetting's prefix)
CREATE TABLE BPMInstTasks (TaskID INT, ProcessName NVARCHAR(100), OwnerAccount NVARCHAR(50), AgentAccount NVARCHAR(50), CreateAt DATETIME, Description NVARCHAR(500), SerialNum NVARCHAR(100), UrgentLevel INT, State NVARCHAR(20), ExtRecipient NVARCHAR(50), Context NVARCHAR(500));
CREATE TABLE BPMInstProcSteps (StepID INT, TaskID INT, NodeName NVARCHAR(100), ReceiveAt DATETIME, FinishAt DATETIME, Share INT, TimeoutFirstNotifyDate DATETIME, TimeoutDeadline DATETIME, TimeoutNotifyCount INT, NodePath NVARCHAR(200), OwnerPositionID NVARCHAR(100), OwnerAccount NVARCHAR(50), AgentAccount NVARCHAR(50), HumanStep INT, ExtYear INT, Context NVARCHAR(500), SelAction NVARCHAR(50));
CREATE TABLE BPMSysMemberIDMap (ID NVARCHAR(100), MemberFullName NVARCHAR(200));
CREATE TABLE YZV_ShareTask (TaskID INT, UserAccount NVARCHAR(100), OwnerAccount NVARCHAR(50), ProcessName NVARCHAR(100), SerialNum NVARCHAR(100), StepID INT, StepName NVARCHAR(100));
CREATE TABLE BPM_ProcessMobileMap (ProcessName NVARCHAR(100), IsNewMobile VARCHAR(1));
CREATE TABLE BPM_ThirdSystemTask (SystemType INT, Account NVARCHAR(50), TaskID INT, StepID INT, ProcessName NVARCHAR(100), StepName NVARCHAR(100), Description NVARCHAR(500), ReceiveAt DATETIME, State NVARCHAR(20));
-- Workflow forms
CREATE TABLE BPM_物品领用单的流程 (TaskID INT, StoreHouseBillID BIGINT, DraftAccount NVARCHAR(50), DepartmentFullName NVARCHAR(200), CostDepartmentID NVARCHAR(200), CreateDate DATETIME);
CREATE TABLE BPM_标准_物料申购审核 (TaskID INT, RecordID BIGINT, IsEditMaterial VARCHAR(1), Number NVARCHAR(50), 备注 NVARCHAR(500), 合计金额 DECIMAL(18,2));
-- Business tables the handlers change
CREATE TABLE Sales_ManagerMonthOpLog (ID BIGINT IDENTITY(1,1), UserID BIGINT, TaskID INT, OpDate DATETIME);
CREATE TABLE Wygl_Equip_MaintainPlanPrimary (ID BIGINT, IsAudit INT, CheckTaskID INT, AuditDate VARCHAR(50));
CREATE TABLE SH_StoreHouseBill (ID BIGINT, StoreHouseID BIGINT, TaskID VARCHAR(50), TaskCheckStatus INT, IsCheck INT, CheckUserID VARCHAR(50), CheckDate DATETIME, DrawUserID BIGINT, DrawUName NVARCHAR(100), DrawDepartmentID VARCHAR(100), CostDeparmetID VARCHAR(100), InOutOpdate VARCHAR(10));
CREATE TABLE SH_StoreHouseBillDetail (ID BIGINT, StoreHouseBillID BIGINT, MaterialID BIGINT, Amount DECIMAL(18,4), FromDetialID BIGINT, BatchNo VARCHAR(100));
CREATE TABLE SH_MaterialBalance (StoreHouseID BIGINT, MaterialID BIGINT, BatchNo VARCHAR(100), FreezeAmount DECIMAL(18,4));
CREATE TABLE SH_MaterialApplyBuyBill (ID BIGINT, TaskID INT, IsCheck INT, CheckDate DATETIME, CheckerID BIGINT, ApproveDate DATETIME, ApproveResult INT, ApproverID BIGINT, BudgetPlanID NVARCHAR(50), BudgetPlanName NVARCHAR(100), BudgetItemCode NVARCHAR(50), BudgetItemName NVARCHAR(100));
CREATE TABLE SH_MaterialApplyBuyBillDetail (ID BIGINT, MaterialApplyBuyBillID BIGINT, Price DECIMAL(18,4), CheckPrice DECIMAL(18,4));
CREATE TABLE Wygl_BPM_ShouldChargeDiscount (TaskID INT, DBID INT);
CREATE TABLE Wygl_BPM_ShouldChargeDiscountBack (TaskID INT, Title NVARCHAR(200), IsSubmitCheck INT, DBID INT);
CREATE TABLE Wygl_BPM_ShouldChargeDiscountBackInfo (TaskID INT, ChargeID BIGINT, Amount DECIMAL(18,2));
-- Stand-ins' stores (stubs/BPMClient, stubs/ObtelixInterface, stubs/AgileCostControl)
CREATE TABLE BPMStoreProcess (FolderPath NVARCHAR(200), ProcessName NVARCHAR(100));
CREATE TABLE BPMStoreACL (ProcessName NVARCHAR(100), Account NVARCHAR(50), Permision NVARCHAR(20));
CREATE TABLE YZStoreProcess (FolderPath NVARCHAR(200), ProcessName NVARCHAR(100));
CREATE TABLE Fin_ForeignBudget (PlanID NVARCHAR(50), ItemCode NVARCHAR(50), Amount DECIMAL(18,2), FrozenAmount DECIMAL(18,2), UsedAmount DECIMAL(18,2));
CREATE TABLE Fin_ForeignBudgetFrozen (ForeignID NVARCHAR(50), PlanID NVARCHAR(50), ItemCode NVARCHAR(50), Money DECIMAL(18,2));


-- == StoreHouse ==


-- == Tenement, House, HR, Quality, Survey ==


-- == Tax invoices (BillTax) ==


-- == Bank collection ==


-- == Finance push ==


-- == Charging ==

