-- Tables that the running jobs use, in their plainest form: only the columns that the code names.
-- The SQL Server stand-in (stubs/SqlServer) runs this file at start. One section an area.
-- SQLite takes the types as written but only numbers in a type's brackets: nvarchar(4000) or ntext, not nvarchar(max).

-- == Framework (BelleRia) ==
CREATE TABLE System_Company (CompanyID int, CompanyName nvarchar(200), SysTitle nvarchar(200));
CREATE TABLE System_Users (UserID bigint PRIMARY KEY, AgentID varchar(2000), CompanyID int, Account varchar(200), UserName nvarchar(100),
  Password varchar(100), ValidityDate datetime, DepartmentID varchar(16), CertificateName nvarchar(100), UserStatus int, ChargePwdDate datetime,
  UnderLings nvarchar(4000), SpecialFunction varchar(2000), MobilePhone varchar(200), Email varchar(200), AccountForThirdSystem varchar(200),
  PwdStatus int, UpdateUserID bigint, RecordCode varchar(50), DirectSupervisorUserID bigint);
CREATE TABLE System_UserPermission (UserID bigint, ManageDepartmentsID nvarchar(4000), Skin varchar(50), LastSkin varchar(50), DBAccessID bigint,
  LoginError int, CheckCode varchar(20), CheckCodeTime datetime, CheckCodeRun int, CheckCodeError int, DepartmentsID nvarchar(4000),
  DocDepartmentsID nvarchar(4000), TrainingClassIDs nvarchar(4000));
CREATE TABLE System_UserAccount (UserID bigint, LoginError int);
CREATE TABLE System_UserLoginSyslog (ID bigint IDENTITY(1,1), UserID bigint, LoginTime datetime);
CREATE TABLE System_Department (DepartmentID varchar(16), DepartmentName nvarchar(200), AncestorName nvarchar(2000), ID varchar(16),
  FatherDepartmentID varchar(16), deptAbbreviation varchar(50), BelongsCityID varchar(20));
CREATE TABLE System_UserDepartmentRight (ID bigint IDENTITY(1,1), UserID bigint, DepartmentID varchar(16), CreateUserID bigint, CreateTime datetime);
CREATE TABLE System_ParamValue (ParamTypeID varchar(50), ParamValueID varchar(50), ParamValue nvarchar(4000), ParamValueName nvarchar(200), ParamText nvarchar(4000), OrderID int,
  BankCode varchar(50), ParamBankGY varchar(50), Status int, fatherParamTypeID varchar(50), PrecinctID bigint, FatherParamValueID varchar(50));
CREATE TABLE System_OperationLog (ID bigint IDENTITY(1,1), UserID bigint, Summary ntext, IP varchar(50), OperationType varchar(50), ModuleCode varchar(50),
  Title nvarchar(200), LogType int, OpTime datetime, OperatorDate datetime, TypeID varchar(50));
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
-- Field history of a user (System_Users_HistoryInsert)
CREATE TABLE System_UsersHistory (ID bigint IDENTITY(1,1), UserID bigint, FieldName varchar(100), FieldValue varchar(2000), ChangeType int,
  ChangeTag varchar(100), ChangeRemark varchar(2000), OpUserID bigint, CreateDate datetime);
-- Workflow events fired through GenNum.EventPublicService / EventPublicServiceNet
CREATE TABLE BPM_EventBusinessOpLog (ID bigint IDENTITY(1,1), TaskID int, StepID int, EventName varchar(100), ServiceName varchar(100), NWCode varchar(500),
  RequestData nvarchar(4000), HandleStatus tinyint, FailReason nvarchar(4000), CreateDate datetime, CreateUserID bigint);


-- == PrideNex ==
-- Workflow engine's tables (read by NSTask and the handlers through BPMDBSetting's prefix)
CREATE TABLE BPMInstTasks (TaskID INT, ProcessName NVARCHAR(100), OwnerAccount NVARCHAR(50), AgentAccount NVARCHAR(50), CreateAt DATETIME, FinishAt DATETIME, Description NVARCHAR(500), SerialNum NVARCHAR(100), UrgentLevel INT, State NVARCHAR(20), ExtRecipient NVARCHAR(50), Context NVARCHAR(500));
CREATE TABLE BPMInstProcSteps (StepID INT, TaskID INT, NodeName NVARCHAR(100), ReceiveAt DATETIME, FinishAt DATETIME, Share INT, TimeoutFirstNotifyDate DATETIME, TimeoutDeadline DATETIME, TimeoutNotifyCount INT, NodePath NVARCHAR(200), OwnerPositionID NVARCHAR(100), OwnerAccount NVARCHAR(50), AgentAccount NVARCHAR(50), HumanStep INT, ExtYear INT, Context NVARCHAR(500), SelAction NVARCHAR(50), Comments NVARCHAR(2000));
CREATE TABLE BPMSysMemberIDMap (ID NVARCHAR(100), MemberFullName NVARCHAR(200));
CREATE TABLE YZV_ShareTask (TaskID INT, UserAccount NVARCHAR(100), OwnerAccount NVARCHAR(50), ProcessName NVARCHAR(100), SerialNum NVARCHAR(100), StepID INT, StepName NVARCHAR(100));
CREATE TABLE BPM_ProcessMobileMap (ProcessName NVARCHAR(100), IsNewMobile VARCHAR(1));
CREATE TABLE BPM_ThirdSystemTask (SystemType INT, Account NVARCHAR(50), TaskID INT, StepID INT, ProcessName NVARCHAR(100), StepName NVARCHAR(100), Description NVARCHAR(500), ReceiveAt DATETIME, State NVARCHAR(20));
-- Workflow forms
CREATE TABLE BPM_物品领用单的流程 (TaskID INT, StoreHouseBillID BIGINT, DraftAccount NVARCHAR(50), DepartmentFullName NVARCHAR(200), CostDepartmentID NVARCHAR(200), CreateDate DATETIME);
CREATE TABLE BPM_标准_物料申购审核 (TaskID INT, RecordID BIGINT, IsEditMaterial VARCHAR(1), Number NVARCHAR(50), 备注 NVARCHAR(500), 合计金额 DECIMAL(18,2));
CREATE TABLE BPM_管理者月报流程 (TaskID INT, ManagerMonthID BIGINT, WorkSumID BIGINT);
CREATE TABLE BPM_changePhone (TaskID INT, CustomerID BIGINT, NewMobilePhone VARCHAR(100));
-- Business tables the handlers change
CREATE TABLE Sales_ManagerMonthOpLog (ID BIGINT IDENTITY(1,1), UserID BIGINT, TaskID INT, OpDate DATETIME);
CREATE TABLE Sales_ManagerMonth (ID BIGINT IDENTITY(1,1), UserID BIGINT, ReportMonth VARCHAR(7), TaskID INT);
CREATE TABLE Sales_WorkSum (ID BIGINT IDENTITY(1,1), UserID BIGINT, Title NVARCHAR(200), TaskID INT);
-- A customer's change of tomb (Status 0 draft, 1 in approval, 2 done, 3 rejected)
CREATE TABLE Sales_ChangeTomb (ID BIGINT IDENTITY(1,1), TaskID INT, CustomerID BIGINT, OldHouseID BIGINT, NewHouseID BIGINT, Status INT,
  UpdateUserID BIGINT, UpdateDate DATETIME);
CREATE TABLE Wygl_Equip_MaintainPlanPrimary (ID BIGINT IDENTITY(1,1), IsAudit INT, CheckTaskID INT, AuditDate VARCHAR(50));
CREATE TABLE SH_MaterialApplyBuyBill (ID BIGINT, TaskID INT, IsCheck INT, CheckDate DATETIME, CheckerID BIGINT, ApproveDate DATETIME, ApproveResult INT, ApproverID BIGINT, BudgetPlanID NVARCHAR(50), BudgetPlanName NVARCHAR(100), BudgetItemCode NVARCHAR(50), BudgetItemName NVARCHAR(100), BillNo NVARCHAR(50),
  States int);
CREATE TABLE SH_MaterialApplyBuyBillDetail (ID BIGINT, MaterialApplyBuyBillID BIGINT, Price DECIMAL(18,4), CheckPrice DECIMAL(18,4),
  StoreHouseBillID bigint);
CREATE TABLE Wygl_BPM_ShouldChargeDiscount (TaskID INT, DBID INT, Number NVARCHAR(50), IsCanceled INT, IsSubmitCheck INT);
CREATE TABLE Wygl_BPM_ShouldChargeDiscountBack (TaskID INT, Title NVARCHAR(200), IsSubmitCheck INT, DBID INT, OpDate DATETIME, OpUserId BIGINT);
CREATE TABLE Wygl_BPM_ShouldChargeDiscountBackInfo (TaskID INT, ChargeID BIGINT, Amount DECIMAL(18,2));
-- Stand-ins' stores (stubs/BPMClient, stubs/ObtelixInterface, stubs/AgileCostControl)
CREATE TABLE BPMStoreProcess (FolderPath NVARCHAR(200), ProcessName NVARCHAR(100));
CREATE TABLE BPMStoreACL (ProcessName NVARCHAR(100), Account NVARCHAR(50), Permision NVARCHAR(20));
CREATE TABLE YZStoreProcess (FolderPath NVARCHAR(200), ProcessName NVARCHAR(100));
CREATE TABLE Fin_ForeignBudget (PlanID NVARCHAR(50), ItemCode NVARCHAR(50), Amount DECIMAL(18,2), FrozenAmount DECIMAL(18,2), UsedAmount DECIMAL(18,2));
CREATE TABLE Fin_ForeignBudgetFrozen (ForeignID NVARCHAR(50), PlanID NVARCHAR(50), ItemCode NVARCHAR(50), Money DECIMAL(18,2));


-- == StoreHouse ==
CREATE TABLE SH_StoreHouse (ID bigint IDENTITY(1,1), StoreHouseCode varchar(50), StoreHouseName nvarchar(200), DepartmentID varchar(16),
  ManagerUserID bigint, SHManageUserID bigint, ServiceDepartmentID varchar(2000), IsAutoSyncNc int, NCProjectCode varchar(50), NCProjectName nvarchar(200),
  FinanceCompany varchar(50), Status int, TaxpayerType int,
  ProjectCode varchar(50));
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
  PurveyID bigint, PurveyCompanyName nvarchar(200), IsRed int DEFAULT 0, IsEstimated int, IsCheck int DEFAULT 0, CheckUserID bigint, CheckDate datetime,
  TaskCheckStatus int, TaskID bigint, InvoiceNo varchar(50), BillType varchar(20), ManuBillNo varchar(50), ArrivalBillID bigint, FileID bigint,
  RelateDepartmentID varchar(16), BuyBillNo varchar(50), Remark nvarchar(500), CreateUserID bigint, UpdateUserID bigint,
  CreateDate datetime DEFAULT CURRENT_TIMESTAMP, UpdateDate datetime DEFAULT CURRENT_TIMESTAMP, NCSyncStatus int DEFAULT 0, FSUploadStatus int, PushNCBillNo varchar(50), FromBillId bigint,
  NCBusinessClassCode varchar(50), NCBusinessDetailCode varchar(50), NCService nvarchar(200), NCCostDeparmetName nvarchar(200), CostDeparmetID varchar(16),
  DrawUName nvarchar(100), DeliveryOrderCode varchar(100), ApplyBillID bigint, BalanceDate datetime, BillSource int, InvoiceDate datetime,
  LossCheckUserID bigint, MaterialUsage nvarchar(200), ProcInstID varchar(50), ProcInstUrl nvarchar(500), RefID bigint, RepairOrderNo varchar(50), ShareDeptID varchar(16),
  NCBillNo varchar(50), SettlementTaskID bigint, IsJCSettled int, NCReturnFlag int, RepushNCReturnFlag int, NCServiceClassCode varchar(50), NCServiceCode varchar(50), NCUsageCode varchar(50), ZALVADORFinanceCompany varchar(50), CloseAccountDate datetime, SSBFinanceCompany varchar(50), SSBNCProjectCode varchar(50), SSBNCProjectName nvarchar(200), IsFactor int, AllotType int, AdjustAllotReason varchar(20), AllotTaxRate varchar(20), OldNCSyncStatus int, NeedReGenerate int, IsConfirm int, MaterialApplyClassify int, FileName nvarchar(500), FUploadTimeF datetime, FUploadTimeL datetime, IsAutoSyncNc int,
  FSFileID bigint, NCSyncTime datetime);
CREATE TABLE SH_StoreHouseBillDetail (ID bigint IDENTITY(1,1), StoreHouseBillID bigint, OrderID int, MaterialID bigint, BatchNo varchar(50),
  Price decimal(18,6), Amount decimal(18,4), Balance decimal(18,4), NoTaxAmount decimal(18,4), TaxRate varchar(20), NoTaxPrice decimal(18,6),
  MaterialCategory int, FromDetialID bigint, BackflushDetailId bigint, JCOrderNo varchar(50), AssetCode varchar(50), MaterialCategoryS int, MaterialRemark nvarchar(500),
  Remark nvarchar(500), UpdateUserID bigint, DeliveryOrderDetailCode varchar(100),
  PurveyID varchar(50), Purvey nvarchar(200), PurveyPhone varchar(50), ProductDate datetime, ValidDate datetime, CostCheckItemID bigint, DrawUserID bigint, DrawUserName nvarchar(100), InHouseStockLeft decimal(18,4), OutHouseStockLeft decimal(18,4), LossMaterialBuyDate datetime, LossMaterialOutDate datetime, LossCheckResult nvarchar(500), ActualUnit nvarchar(50), ActualAmount decimal(18,4), ActualPrice decimal(18,6), ActualNoTaxPrice decimal(18,6), ApplyBillDetailID bigint, NCUsage varchar(50), NCAssetCode varchar(50), Usage nvarchar(200), UseDepartment nvarchar(200), Application nvarchar(200), NCSyncStatus int, NCBillNo varchar(50), NCUniqueIdentifier varchar(100), NCUniqueIdentifier2 varchar(100), ConfirmUserName nvarchar(100), RedBackFlag int,
  NCSyncTime datetime);
CREATE TABLE SH_MaterialBalance (ID bigint IDENTITY(1,1), MaterialID bigint, StoreHouseID bigint, BatchNo varchar(50), Amount decimal(18,4),
  FreezeAmount decimal(18,4) DEFAULT 0, Balance decimal(18,4), Price decimal(18,6), MaterialCategory int, UpdateUserID bigint, UpdateDate datetime,
  ReturnAmount decimal(18,4) DEFAULT 0);
CREATE TABLE SH_Material_Returned (ID bigint IDENTITY(1,1), ReturnBillNo varchar(50), IsCheck int DEFAULT 0, NCSyncStatus int DEFAULT 0,
  BillNo varchar(50), BillType int, ReturnDate datetime, PushNCBillNo varchar(50), FSUploadStatus int, NeedReGenerate int, UpdateDate datetime, StoreHouseID bigint, RepushNCReturnFlag int,
  FSFileID bigint, NCSyncTime datetime,
  OldNCSyncStatus int, NCBillNo varchar(50),
  FUploadTimeF datetime, FUploadTimeL datetime);
CREATE TABLE SH_Material_Returned_Detail (ID bigint IDENTITY(1,1), ReturnedID bigint, StoreHouseBillDetailID bigint, Amount decimal(18,4),
  NoTaxAmount decimal(18,4), ReduceType int,
  NCBillNo varchar(50), NCSyncStatus int, NCSyncTime datetime,
  Balance decimal(18,4));
CREATE TABLE SH_InterfaceLog (ID bigint IDENTITY(1,1), BillID bigint, BillNo varchar(100), BillType int, BillTypeName varchar(100), InterfaceType int,
  InterfaceTypeName nvarchar(50), RequestURL varchar(500), RequestTime datetime, RequestMsg ntext, ResponseTime datetime, ResponseMsg ntext, IsSuccess int,
  IsRepushed int DEFAULT 0, CreateTime datetime DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE SH_NCSyncLog (ID bigint IDENTITY(1,1), BillID bigint, BillDetailIDs varchar(4000), StoreHouseID bigint, BillNo varchar(50), PushBillNo varchar(50),
  BillType varchar(50), URL varchar(500), XMLData ntext, ReturnData ntext, IsSuccess int, ReturnMessage nvarchar(2000), ReturnErrorCode varchar(50),
  CreateUserID bigint, CreateTime varchar(50));
CREATE TABLE SH_GeneratePDF (ID bigint IDENTITY(1,1), NcFileID bigint, BillID bigint, BillNo varchar(50), BillType int, FileName nvarchar(200), AbsUrl nvarchar(1000));
CREATE TABLE WF_Business (BusinessCode varchar(50), Status int);
CREATE TABLE CRM_PurveyCompany (ID bigint IDENTITY(1,1), CompanyName nvarchar(200),
  GroupID bigint, Phone varchar(50), Lifnr varchar(50), SupplyRangeID varchar(2000));
CREATE TABLE SH_MaterialArrivalBill (ID bigint IDENTITY(1,1), BillNo varchar(50), StoreHouseID bigint, PurveyID bigint,
  IsReceive int,
  CheckState int, MaterialCheckDate datetime, UpdateDateTime datetime, UpdateUserID bigint);
CREATE TABLE Wygl_Charge_Business_RefDetail (ID bigint IDENTITY(1,1), BusinessID bigint, BusinessTableName varchar(100), ReferID bigint, ReferTableName varchar(100));
CREATE TABLE SR_Services (ID bigint IDENTITY(1,1), ServicesID varchar(50), Title nvarchar(100), Content nvarchar(1000), Address nvarchar(100),
  ServicesSource nvarchar(50), CreateDate datetime);
CREATE TABLE SH_MaterialBuyBill (ID bigint IDENTITY(1,1), BillNo varchar(50), States int,
  MaterialApplyBuyBillID bigint);
CREATE TABLE System_MobileTokenKey (UserID varchar(50), UserIDMac varchar(100), NWExID varchar(500), KeyTime datetime);

CREATE TABLE SH_MaterialArrivalBillDetail (ID bigint IDENTITY(1,1), MaterialArrivalBillID bigint, MaterialApplyBuyBillDetailID bigint, MaterialID bigint,
  MaterialReceiveCount decimal(18,4), UpdateUserID bigint, UpdateDateTime datetime);
CREATE TABLE SH_MaterialBuyBillDetail (ID bigint IDENTITY(1,1), MaterialBuyBillID bigint, MaterialApplyBuyBillID bigint, StoreHouseBillID bigint, MaterialID bigint,
  Price decimal(18,6), Amount decimal(18,4), MaterialCategory int, CheckState int);
CREATE TABLE SH_StoreHouseBill_ApplyBuyDetail (ID bigint IDENTITY(1,1), StoreHouseBillID bigint, MaterialApplyBuyDetailID bigint, Price decimal(18,6),
  Amount decimal(18,4), Balance decimal(18,4));
CREATE TABLE SH_StoreHouseBill_BuyDetail (ID bigint IDENTITY(1,1), StoreHouseBillID bigint, MaterialBuyDetailID bigint, Price decimal(18,6),
  Amount decimal(18,4), Balance decimal(18,4));
CREATE TABLE SH_CheckResult (ID bigint IDENTITY(1,1), StoreHouseBillID bigint);
CREATE TABLE SH_MaterialPurveyCompany (ID bigint IDENTITY(1,1), PurveyID bigint, MaterialID bigint, Price decimal(18,4), ExpiryDate datetime);
CREATE TABLE System_Area (AreaCode varchar(20), AreaName nvarchar(100), ParentAreaCode varchar(20));
CREATE TABLE CRM_PurveyCompanyGroup (GroupID bigint, GroupName nvarchar(100));
-- One row a generated asset-code prefix: its last number (Proc_SH_AssetCode_Create).
CREATE TABLE SH_AssetCodeSequence (Prefix varchar(100), MaterialCategory int, CurrentNo int, CreateUserID bigint, UpdateDate datetime);

-- == Tenement, House, HR, Quality, Survey ==
CREATE TABLE Wygl_Tenement_CustomerInfo (ID bigint IDENTITY(1,1) PRIMARY KEY, CustomerID varchar(36), CustomerName nvarchar(100), CustomerKind varchar(10),
  HouseID bigint, DepartmentID varchar(20), OwnerIcCard varchar(50), CardNumber varchar(50), LogName varchar(50), LogPwd varchar(50), NickName nvarchar(50),
  WhoInput varchar(20), CustomerStatus int, CustomerType varchar(20), SpecialIdentity varchar(20), SomethingCareOf nvarchar(100), OwnershipType varchar(20),
  ReceiveDate datetime, TransferDate datetime, PropertyChargeStartDate datetime, PropertyChargeEndDate datetime, FileID bigint, IsIntrabranch int,
  UpdateUserID bigint, UpdateDate datetime, CustomerBank nvarchar(100), CustomerBankAccount varchar(50), CustomerAddress nvarchar(200),
  CustomerAddressPhone varchar(50), SubCustomerInfoID bigint, DBID bigint, CustomerTaxCode varchar(100));
CREATE TABLE Wygl_Tenement_IndividualInfo (ID bigint IDENTITY(1,1) PRIMARY KEY, CustomerID bigint, CustomerSurName nvarchar(50), CustomerFirstName nvarchar(50),
  Appellation nvarchar(20), IDType varchar(10), IDNumber varchar(30), Gender varchar(2), Birthday datetime, NativePlace nvarchar(50), CountryID varchar(10),
  ProvinceID varchar(10), CityID varchar(10), PostCode varchar(10), Address nvarchar(200), MailAddress nvarchar(200), IDAddress nvarchar(200),
  HttpAddress varchar(100), WorkPhone varchar(100), HomePhone varchar(100), MobilePhone varchar(100), Pas varchar(100), Email varchar(100), Msn varchar(100),
  QQ varchar(20), LinkMan nvarchar(50), HurryPhone varchar(50), UrgentLinkAddress nvarchar(200), AssociateType varchar(10), Fax varchar(100),
  Remark nvarchar(500), WorkUnit nvarchar(100), WorkPlace nvarchar(100), BankID varchar(20), BankCardNumber varchar(50), CollectionNo varchar(50),
  CustomerClass varchar(10), BankCardName nvarchar(100), BankCode varchar(50), BankAddress nvarchar(200), CardTypeID int, WithholdingUnitID varchar(20),
  AgreementNo varchar(100), BankAccountKind varchar(20));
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
CREATE TABLE Wygl_Tenement_CustomerBankInfo (ID bigint IDENTITY(1,1) PRIMARY KEY, HouseID bigint, CustomerID bigint, IsSigned int, SignedDate datetime,
  BankID varchar(20), BankCardName nvarchar(100), BankCode varchar(50), BankCardNumber varchar(50), BankCardType int, BankAddress nvarchar(200),
  WithholdingUnitID varchar(20), CollectionNumber varchar(50), CollectionMobliePhone varchar(50), DBID bigint, UserID bigint, LastUpdateTime datetime,
  SignType varchar(10), Agrmno varchar(100), BankNumber varchar(50), CalcBankNumber varchar(50), CustomerCode varchar(50),
  BankP nvarchar(50), BankC nvarchar(50));
CREATE TABLE Wygl_Tenement_Sales (ID bigint IDENTITY(1,1) PRIMARY KEY, CustomerID bigint, HouseID bigint, TenementStatus varchar(2), IsMainHouse varchar(2),
  ContractID varchar(20), ContractName nvarchar(60), ContractDate datetime, NewContractDate datetime, FromDate datetime, ToDate datetime, BookDate datetime,
  UnitPrice decimal(18,2), Amount decimal(18,2), CurrencyID varchar(10), PayKind int, SalesTeam nvarchar(100), Remark nvarchar(250), ContractText text,
  BelongHouseID bigint, LicenseID varchar(20), ReceiveDate datetime, MoveInDate datetime, MortgageFundDate datetime, FileID bigint, NewAddress nvarchar(100),
  NewContactInfo nvarchar(100), MoveHouseCard varchar(50), MoveHouseDate datetime, TransferDate datetime, UpdateDate datetime, OpUserID bigint,
  IsTransfer int, OldContractDate datetime);
CREATE TABLE Wygl_Tenement_RentMaster (ID bigint IDENTITY(1,1) PRIMARY KEY, RentCustomerID bigint, HouseID bigint, IsMainHouse varchar(2), IsCeased varchar(2));
GO
CREATE VIEW Wygl_Tenement_CustomerHouse_View AS
  SELECT CustomerID AS ID, HouseID, TenementStatus, NULL AS IsCeased FROM Wygl_Tenement_Sales
  UNION ALL SELECT RentCustomerID AS ID, HouseID, NULL AS TenementStatus, IsCeased FROM Wygl_Tenement_RentMaster;
GO
CREATE TABLE Wygl_Tenement_AutoRecord (ID bigint IDENTITY(1,1) PRIMARY KEY, CustomerID bigint, OwnerCustomerID bigint, HouseID bigint, SiteID varchar(50),
  AutoID varchar(50), AutoBodyID varchar(50), AutoMotorID varchar(50), AutoColorID varchar(20), AutoTypeID varchar(20), Remark nvarchar(250),
  ParkingSpaceID bigint, IsUsing int, CarOwnerCustomerName nvarchar(50), OperatorID bigint, CreateDate datetime, IcCard varchar(50), RegisterDate datetime,
  ParkingExpiryBeginDate datetime, ParkingExpiryEndDate datetime, CarOwnerPhone varchar(50), UseCustomerName nvarchar(50), CarRoomNo varchar(50),
  PhotofileID bigint, LastUpdateDateTime datetime);
CREATE TABLE Wygl_Tenement_AutoReservation (ID bigint IDENTITY(1,1) PRIMARY KEY, CustomerID bigint, HouseID bigint, AutoID varchar(50),
  AutoColorID varchar(20), AutoTypeID varchar(20), AutoDescription nvarchar(200), ReservationTime datetime);
CREATE TABLE CRM_HouseInfo (ID bigint IDENTITY(1,1) PRIMARY KEY, ParentID bigint, AncestorID varchar(500), HouseName nvarchar(200), ResID varchar(50),
  ResName nvarchar(100), ResKind int, IsDelete int, OrderStr varchar(200), PrecinctID bigint, DepartmentID varchar(20), SubHouseID bigint, DBID bigint, HouseShortName nvarchar(200), OrderID int,
  IsDataSyncToCW int, IsSquareTypeID int, IsPushBill int, IsArea int, MainDataCode varchar(100), IsInputBill int, CW_Code varchar(50),
  CW_Name nvarchar(200), CW_Code2 varchar(50), CompanyCode2 varchar(50), IsShare int, ServiceType int, IsCompanyCode int, NCID bigint,
  PreSaleNo varchar(100));
CREATE TABLE CRM_RoomInfo (ID bigint IDENTITY(1,1) PRIMARY KEY, HouseID bigint, BelongFloor varchar(3), RoomDetailID bigint, HouseType varchar(2),
  OwnerType varchar(2), HelpInput varchar(50), RoomStatus char(10), ChargeArea decimal(18,4), FloorSpace decimal(18,4), HouseKind varchar(2),
  PrecinctID bigint, DoupBeginDate datetime, DoupEndDate datetime, ChargeAreaSecond decimal(18,4), RentStatus int, HouseStatus char(10),
  BuildingArea decimal(18,4), HousePrice decimal(18,4), GardenArea decimal(18,4), GardenPrice decimal(18,4), TotalSum decimal(18,4),
  ApportionArea decimal(18,4), SalesArea decimal(18,4), PriceSchemeID bigint, BasementArea decimal(18,4), GiftArea decimal(18,4),
  StatsArea decimal(18,4), IsDelete int, PreSalePrice decimal(18,4), PreSaleTotalPrice decimal(18,4), UpdateUserID bigint);
CREATE TABLE CRM_HouseInfo_Relation (ID bigint IDENTITY(1,1) PRIMARY KEY, MainHouseID bigint, SubHouseID bigint);
-- Houses sold as one bundle: each bound house points at the bundle's main house (CRM_RoomInfo_SalesRelationHouse*)
CREATE TABLE CRM_SalesRelationHouse (ID bigint IDENTITY(1,1) PRIMARY KEY, MainHouseID bigint, HouseID bigint);
CREATE TABLE CRM_OperatorHouse (ID bigint IDENTITY(1,1) PRIMARY KEY, OperatorCode varchar(20), HouseID bigint, AncestorID varchar(500));
CREATE TABLE CRM_CustomerRelationSet (ID bigint IDENTITY(1,1) PRIMARY KEY, RelationName nvarchar(50));
CREATE TABLE Wygl_MqJsonSend (ID bigint IDENTITY(1,1) PRIMARY KEY, msgId nvarchar(50), UserID bigint, HouseID bigint, IsSend int, Json ntext,
  DBID bigint, CustomerID varchar(36), CreateTime datetime DEFAULT (getdate()));
CREATE TABLE Wygl_MqJsonSend_Order (ID bigint IDENTITY(1,1) PRIMARY KEY, IsMQ int, ChargePaymentID bigint, PrecinctID bigint, CreateTime datetime);
CREATE TABLE Wygl_System_SubConnConfig (ID bigint IDENTITY(1,1) PRIMARY KEY, DBID int, ConnString varchar(500));
CREATE TABLE Wygl_Charge_HouseMeterDegrees (ID bigint IDENTITY(1,1) PRIMARY KEY, HouseID bigint, SalesRecordID bigint, CustomerChargeDetailID bigint,
  LastReadDegree decimal(18,2), CurrentReadDegree decimal(18,2), UseDegrees decimal(18,2),
  IsClosing int, flag int, OtherSystemDegreeID varchar(100), CurrentReadDate datetime, MeterID bigint);
CREATE TABLE IBMS_WarningLog (报警ID varchar(20), 报警时间 varchar(30), 报警主题 nvarchar(100), 报警内容 nvarchar(500), 报警处理意见 nvarchar(500),
  报警处理时间 varchar(30), 报警处理人 nvarchar(50), 报警责任人 nvarchar(50), 报警处理结果 nvarchar(200), 报警回馈时间 varchar(30), 报警状态 nvarchar(20),
  楼 varchar(10), 单元 varchar(10), 房间 varchar(10), ServicesID varchar(50));
CREATE TABLE IBMS_BAControlStatus (设备描述 nvarchar(100), 设备型号 varchar(50), IP地址 varchar(50), 楼名称 nvarchar(50), 单元名称 nvarchar(50),
  端口号 varchar(20), 端口描述 nvarchar(100), 状态 nvarchar(20), 时间 varchar(30));
CREATE TABLE System_TimeMessage (ID bigint IDENTITY(1,1) PRIMARY KEY, touserid bigint, senduserid bigint, content nvarchar(500), location nvarchar(500));
CREATE TABLE HR_WorkCheckRecord (ID bigint IDENTITY(1,1) PRIMARY KEY, UserID bigint, PhoneType int, CheckTime datetime, AttendanceFileID varchar(20),
  CheckResult varchar(2));
CREATE TABLE HR_PhoneDevice_CollectLog (ID bigint IDENTITY(1,1) PRIMARY KEY, UserID bigint, Summary ntext, CreateUserID bigint, CreateTime datetime);
-- Salary vouchers by month and department (IsAnnualBonus 1: the year's bonus), their pooled costs, and the pooled cost items
CREATE TABLE HR_SalaryVoucher (ID bigint IDENTITY(1,1) PRIMARY KEY, SalaryMonth varchar(20), DepartmentID varchar(16), IsAnnualBonus varchar(1),
  AccountName nvarchar(100), SalaryID varchar(50), SalaryName nvarchar(100), Amount decimal(18,2));
CREATE TABLE HR_OverallCost (ID bigint IDENTITY(1,1) PRIMARY KEY, OverallCostID varchar(50), OverallCostName nvarchar(100));
CREATE TABLE HR_SalaryVoucherCost (ID bigint IDENTITY(1,1) PRIMARY KEY, SalaryMonth varchar(20), DepartmentID varchar(16), OverallCostID varchar(50),
  Amount decimal(18,2));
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
CREATE TABLE Bill_DzBillInfo (ID bigint IDENTITY(1,1) NOT NULL, PrecinctID bigint, ChargePaymentID varchar(4000), ChargePreID varchar(4000),
  SessionID varchar(1000), CustomerName nvarchar(1000), CustomerTaxCode varchar(100), CustomerAddressPhone nvarchar(1000), CustomerBankAccount nvarchar(1000),
  BillNo varchar(100), BillNum varchar(100), BillCode varchar(100), Fpqqlsh varchar(100), OrderNo varchar(100), TaxNo varchar(100), BillIdentity varchar(100),
  Remark nvarchar(1000), IsBill int, InvType int, RefOrderNo varchar(100), Xml1 ntext, Xml2 ntext, Xml3 ntext, CreateUserID bigint, CreateDate datetime);
CREATE TABLE Bill_DzBillInfoDetail (ID bigint IDENTITY(1,1) NOT NULL, DzID bigint, GoodsTaxNo varchar(50), SPMC nvarchar(500), XMDJ decimal(18,6),
  XMSL decimal(18,6), TaxRate decimal(18,2), NotTaxAmount decimal(18,2), TaxAmount decimal(18,2), CreateUserID bigint, CreateDate datetime);
CREATE TABLE Wygl_System_TaxSetting (ID bigint IDENTITY(1,1) NOT NULL, DepartmentID varchar(16), CompanyName nvarchar(200), TaxNo varchar(100), Address nvarchar(200),
  LinkPhone varchar(100), BankName nvarchar(200), BankNo varchar(100), AppIPAddress varchar(500), AppID varchar(200), AppKey varchar(200), AppDepartment varchar(200),
  Quota decimal(18,2), InvoiceTerminalCode varchar(100), DzfpType varchar(10));
CREATE TABLE Wygl_Charge_PaymentHelp (ID bigint IDENTITY(1,1) NOT NULL, SessionID varchar(1000), PaymentID bigint);
CREATE TABLE Wygl_Charge_BW_BillCode (ID bigint IDENTITY(1,1) NOT NULL, UserID bigint, BillCode varchar(100));
CREATE TABLE Bill_BillTaxDetail_BillDetail (ID bigint IDENTITY(1,1) NOT NULL, BillTaxDetailID bigint);
-- a book of paper tax invoices (numbers BeginBillNum..EndBillNum of code BillCode); its invoices are Bill_BillTaxDetail rows
CREATE TABLE Bill_BillTax (ID bigint IDENTITY(1,1) NOT NULL, Title nvarchar(500), BillCode varchar(100), BeginBillNum varchar(100), EndBillNum varchar(100),
  OpUserID bigint, OpDate datetime, IsCanceled int, IsSubmitCheck int, SubmitCheckUserID bigint, SubmitCheckDate datetime);
-- a bill exchanged for another (Charge_Bill_ChargeBillDetail): source bill, the bill that replaces it, the reversing bill of the source
CREATE TABLE Bill_BillProcess (ID bigint IDENTITY(1,1) NOT NULL, SourBillType varchar(20), SourBillNum varchar(100), SourBillCode varchar(100),
  DestBillType varchar(20), DestBillNum varchar(100), DestBillCode varchar(100), OpposeBillType varchar(20), OpposeBillNum varchar(100),
  OpposeBillCode varchar(100), BillProcessState int, Fpqqlsh varchar(100), UserID bigint, OpDate datetime);
-- a charge item's own seller (read when param 303534094/1 = 1): overrides the estate's Wygl_System_TaxSetting
CREATE TABLE Wygl_System_ChargeItemTaxSetting (ID bigint IDENTITY(1,1) NOT NULL, ChargeItemID bigint, CompanyName nvarchar(200), TaxNo varchar(100),
  Address nvarchar(200), LinkPhone varchar(100), BankName nvarchar(200), BankNo varchar(100), AppID varchar(200), AppKey varchar(200));
-- shared with Charging (BillUse, BillBuy): the columns the invoice code writes
CREATE TABLE Bill_BillBookSerailRule (ID bigint IDENTITY(1,1) NOT NULL, BillType varchar(10), DZTaxType int, SerialRule varchar(100), PageAmount int,
  SimpleName nvarchar(50), Quantum int, Limit int, RollType int, TaxType int, DZReceiptType int);


-- == Bank collection ==
CREATE TABLE Wygl_Charge_ChargeRemittingBankFileSet (ID bigint IDENTITY(1,1), PrecinctID bigint, BankID int, DetailFileName nvarchar(100), DetailFileStyle nvarchar(200),
  TotalFileName nvarchar(100), TotalFileStyle nvarchar(200), FileType nvarchar(10), FieldNameList varchar(1000), FieldValueList varchar(1000), FieldTypeList varchar(1000),
  FieldLengthList varchar(1000), FieldDecimalList varchar(1000));
CREATE TABLE Wygl_Charge_ChargeRemittingBank (ID bigint IDENTITY(1,1), KftID bigint DEFAULT 0, KftDetailID bigint DEFAULT 0, BankType int DEFAULT 0, IsPaid int DEFAULT 0,
  RemittingRemark nvarchar(500), HouseID bigint, CustomerID bigint, ChargeItemID bigint, ChargeDetailID bigint, BankID int, BankCardID varchar(50),
  CalcStartDate datetime, CalcEndDate datetime, RemittingBankDate datetime, ShouldPaidBalance decimal(18,2), PaidBalance decimal(18,2) DEFAULT 0,
  BankBackBalance decimal(18,2), ReceiveMessage nvarchar(500), IsManualPaid int DEFAULT 0, IsLock int DEFAULT 0, CreateUserID bigint, CreateTime datetime,
  RemittingUserID bigint, RemittingTime datetime);
CREATE TABLE Wygl_Charge_ChargeRemittingBankExcelSet (ID bigint IDENTITY(1,1), WithholdingUnitID bigint, CellsName nvarchar(100), FieldName varchar(100), cellsorder int);
CREATE TABLE Wygl_Charge_KftRemittingBank (ID bigint IDENTITY(1,1), BatNo varchar(50), KStatus int, DBID varchar(20), CreateUserID bigint, totalmoney decimal(18,2), totalNum int,
  HouseID bigint, SubDate varchar(20), CorpNo varchar(50), FeeItem varchar(50), BankNo varchar(50), BankType int, CreateTime datetime, UpdateUserID bigint, fileName varchar(200));
CREATE TABLE Wygl_Charge_KftRemittingBankDetail (ID bigint IDENTITY(1,1), KftID bigint, Lstno int, HouseID bigint, ContractNo varchar(100), PayMoney decimal(18,2), KStatus int,
  Remark varchar(500), UpdateTime datetime, UpdateUserID bigint, IsPush int, CustBankno varchar(100), CustaccNo varchar(50), CustaccName nvarchar(100),
  CertificateNo varchar(50), RemittingID bigint, ChargeItemID bigint, CalcDate varchar(30), RemittingBankDate varchar(10), CreateUserID bigint, CreateTime datetime);
GO
-- An order with its house, customer and item names, its paid state as text and its customer's withholding unit (BankTypeNew).
CREATE VIEW Wygl_Charge_ChargeRemittingBank_View AS
SELECT r.*, h.HouseName, c.CustomerName, i.ChargeItemName, CASE WHEN r.IsPaid = 1 THEN '已缴' ELSE '未缴' END AS IsPaidName,
  (SELECT MAX(cb.WithholdingUnitID) FROM Wygl_Tenement_CustomerBankInfo cb WHERE cb.CustomerID = r.CustomerID AND cb.HouseID = r.HouseID) AS BankTypeNew
FROM Wygl_Charge_ChargeRemittingBank r
LEFT JOIN CRM_HouseInfo h ON h.ID = r.HouseID
LEFT JOIN Wygl_Tenement_CustomerInfo c ON c.ID = r.CustomerID
LEFT JOIN Wygl_Charge_ChargeItem i ON i.ID = r.ChargeItemID
GO
CREATE TABLE Wygl_Charge_SignRecord (OrderNo varchar(50), HouseID varchar(50), JsonData nvarchar(4000), DBID varchar(20), CreateTime datetime, SendNo varchar(50));
CREATE TABLE Charge_KftHttpRequestLog (ID bigint, KftID bigint, ReqUrl nvarchar(4000), ReqContent nvarchar(4000), RespContent nvarchar(4000), Remark nvarchar(500),
  RESPCODE nvarchar(50), RESPDESC nvarchar(500), CreatTime datetime, BATCHID nvarchar(50));
CREATE TABLE GyCPLog (ID bigint IDENTITY(1,1), DBID varchar(20), EncodeMsg nvarchar(4000), KftDetailID bigint, RemittingID bigint, type int, AddTime datetime, IsCP int, DBStr varchar(500));
CREATE TABLE GYTSLog (ID bigint IDENTITY(1,1), NID varchar(50), RunNo varchar(50), RequestDMsg nvarchar(4000), RequestEMsg nvarchar(4000), ReturnMsg nvarchar(4000), AddTime datetime,
  UpdateTime datetime, IsCp int, DBStr varchar(500));
CREATE TABLE GYTSLog2 (ID bigint IDENTITY(1,1), ReturnMsg nvarchar(4000), AddTime datetime);
CREATE TABLE Wygl_System_SubPrecinctConfig (PrecinctShortName varchar(50), eID bigint, SubConnConfigID int);
CREATE TABLE Wygl_System_ESetting (ID bigint IDENTITY(1,1), MerchantId varchar(50), MallId varchar(50), Remark varchar(200));
CREATE TABLE Wygl_Charge_BankAccount_VerifyRecord (ID bigint IDENTITY(1,1), PrecinctShortName varchar(50), MerchantId varchar(50), TransDate varchar(50), StartTime datetime,
  EndTime datetime, VerifyStatus int, AbnormalMsg varchar(500));
CREATE TABLE Wygl_Charge_BankAccount (ID bigint IDENTITY(1,1), MerchantId varchar(200), TransDate varchar(50), TransTime varchar(50), TransNo varchar(200), OrderNo varchar(50),
  TransType varchar(50), TransAmount decimal(18,2), MerchantFee decimal(18,2), SettlementAmount decimal(18,2), TransRemark varchar(50));


-- == Finance push ==
CREATE TABLE System_NcFile (ID bigint IDENTITY(1,1), BatchNo nvarchar(100), BussinessType nvarchar(20), FileType nvarchar(20), FileName nvarchar(500),
  CreateUserID bigint, FileID bigint, AbsUrl nvarchar(1000), Attrflag nvarchar(200) DEFAULT '', CreateTime datetime DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE System_NcReturnLog (ID bigint IDENTITY(1,1), DocNo varchar(100), BillType varchar(20), ReDetails nvarchar(2000), RePerson nvarchar(100),
  ReNature nvarchar(100), ReTime datetime, StepReason nvarchar(2000), IsPushed int, UpdateTime datetime,
  Type varchar(20));
CREATE TABLE Wygl_Charge_CW_Interface_Main (ID bigint IDENTITY(1,1), VoucherBatchGuid varchar(50), VoucherNo varchar(50), VoucherDate datetime,
  SquareTypeName nvarchar(100), ReceiveID varchar(100), NcState int, VoucherType int, VoucherAmount decimal(18,2), VoucherBatchAmount decimal(18,2),
  BillCount int, Org_Code varchar(50), Org_Name nvarchar(200), Dep_Code varchar(50), Dept_Name nvarchar(200), ServiceType int, VoucherUserID bigint,
  VoucherUserAccount varchar(100), VoucherUserName nvarchar(100), ChargeItemBusiness nvarchar(100), IsDz int, IsCharge bigint,
  PrecinctID bigint, IsPush int);
CREATE TABLE Wygl_Charge_CW_Interface_Detail (ID bigint IDENTITY(1,1), VoucherBatchGuid varchar(50), CustomerName nvarchar(200), CustomerType int,
  ChargeItemName nvarchar(200), TotalAmount decimal(18,2), TaxAmount decimal(18,2), NotTaxAmount decimal(18,2), ReceiveID varchar(100),
  ChargeItemCode varchar(50), BankAccount varchar(100), SquareTypeCode varchar(50), CustomerCode varchar(50), BillNum varchar(100), VoucherType int,
  FirstQuarter decimal(18,2), SecondQuarter decimal(18,2), ThirdQuarter decimal(18,2), FourthQuarter decimal(18,2), TaxRate decimal(18,2),
  BeforeYearAmount decimal(18,2), AfterAmount decimal(18,2), Remark nvarchar(500), PayBillNo varchar(100), PaymentDate datetime, DepositType nvarchar(50),
  BillPDFUrl nvarchar(500), BillTypeName nvarchar(100), Fpqqlsh varchar(100), BillTaxNo varchar(100), BillIdentity varchar(100), RefBillNum varchar(100),
  RefCustomerCode varchar(50), PrecinctID bigint, ChargeItemID bigint);
CREATE TABLE Wygl_Charge_CW_Interface_Log (ID bigint IDENTITY(1,1), VoucherBatchGuid varchar(50), Type int, Reason nvarchar(4000), UserID bigint,
  CreateTime datetime);
CREATE TABLE System_Configs (DBPartitionID int);
CREATE TABLE Wygl_Charge_VoucherBatch (ID bigint IDENTITY(1,1), UUID varchar(50), PrecinctID bigint);
CREATE TABLE Wygl_Charge_VoucherBatch_HX (ID bigint IDENTITY(1,1), IsCheck int, CheckUserID bigint, CheckUserCode varchar(200), CheckUserName nvarchar(100),
  CheckDate datetime, VoucherUserID bigint, VoucherUserCode varchar(200), VoucherUserName nvarchar(100), VoucherDate datetime, IsExport int, IsEasVoucher int,
  UUID varchar(50), PrecinctID bigint, VoucherNo varchar(50), VoucherType int, VoucherAmount decimal(18,2), PaidBeginDate datetime, PaidEndDate datetime,
  CreateUserID bigint, CreateDate datetime);
CREATE TABLE Wygl_Charge_VoucherDetail_HX (ID bigint IDENTITY(1,1), VoucherID bigint, DebitCode varchar(50), CreditCode varchar(50), SubjectCode varchar(50),
  CostCode varchar(50), Balance decimal(18,2), Remark nvarchar(500), SquareTypeID varchar(50), PayBankNo varchar(100), ChargeItemID bigint, RecognizedID bigint);
CREATE TABLE Wygl_Charge_VoucherDetail (ID bigint IDENTITY(1,1), VoucherID bigint);
CREATE TABLE Wygl_Charge_VoucherRecognized_HX (ID bigint IDENTITY(1,1), IsCheck int, CheckUserID bigint, CheckUserCode varchar(200), CheckUserName nvarchar(100),
  CheckDate datetime, VoucherUserID bigint, VoucherUserCode varchar(200), VoucherUserName nvarchar(100), VoucherDate datetime, IsExport int, IsEasVoucher int,
  PrecinctID bigint, CaleMonth varchar(7), VoucherNo varchar(50), VoucherAmount decimal(18,2), CreateUserID bigint, CreateDate datetime);
CREATE TABLE Wygl_Charge_VoucherRecognizedDetail_HX (ID bigint IDENTITY(1,1), VoucherID bigint, DetailID bigint, SubjectCode varchar(50), Balance decimal(18,2),
  Remark nvarchar(500));
CREATE TABLE Wygl_Charge_VoucherBudget (ID bigint IDENTITY(1,1), DepartmentID bigint, VoucherNo varchar(50), CheckDate datetime, IsExport int, Type int);
CREATE TABLE Wygl_Charge_VoucherBudgetDetail (ID bigint IDENTITY(1,1), VoucherID bigint);
CREATE TABLE Wygl_Charge_CustomerChargeDetail (ID bigint IDENTITY(1,1), VoucherBatchID bigint, ChargeSum decimal(18,2), TaxAmount decimal(18,2),
  NotTaxAmount decimal(18,2), CalcStartDate datetime, CalcEndDate datetime, TaxRate decimal(18,2), Remark nvarchar(500),
  HouseID bigint, CustomerID bigint, ChargeID bigint, ChargeItemID bigint, MeterID bigint, IsPaid int, IsCheck int, IsPush int, ShouldChargeDate datetime, ActualChargeSum decimal(18,2), PaidChargeSum decimal(18,2), FrozenChargeSum decimal(18,2), DelaySum decimal(18,2), DelayDiscount decimal(18,2), DelayPaidSum decimal(18,2), Discount decimal(18,2), Amount decimal(18,4), Price decimal(18,4), CheckUserID bigint, CheckDate datetime, ChargeSource varchar(50),
  DelayDays int, Rate decimal(18,4), DelayDate datetime, ShouldPaid decimal(18,2), PaidDate datetime, PaidCustomerType int, LastReadDegree decimal(18,2),
  CurrentReadDegree decimal(18,2), UseDegrees decimal(18,2), Dynameter decimal(18,4), IsClosing int, DummyMeterID bigint, ServicesID varchar(50), IsEdit int,
  DiscountType int, PrecinctID bigint);
CREATE TABLE Wygl_Charge_DiscountDetail (ID bigint IDENTITY(1,1), VoucherBatchID bigint, ChargeDetailID bigint, Discount decimal(18,2), Remark nvarchar(500));
CREATE TABLE Wygl_Charge_ChargePayment (ID bigint IDENTITY(1,1), VoucherBatchGuid varchar(50), VoucherBatchID bigint, HouseID bigint, PrecinctID bigint, ChargeItemID bigint,
  ChargeDetailID bigint,
  SquareTypeID varchar(50), CustomerID bigint, UserID bigint, SubjectCode varchar(50), PayBankNo varchar(100), ChargePaid decimal(18,2),
  DisCount decimal(18,2), TaxRate decimal(18,2), TaxAmount decimal(18,2), NotTaxAmount decimal(18,2), RealDoDate datetime, BillNo varchar(100), IsDayClosing int,
  IsClosing int, IsCanceled int, IsEnterAccount int, IsBillInput int, DzID bigint, IsCheck int, RefPaymentID bigint, ChargeID bigint,
  BankBillNo varchar(100), TransNo varchar(255), OrderNo varchar(100), PayChannel int, PayBankName nvarchar(1000), PayPosNo varchar(1000),
  DelayPaid decimal(18,2), OperatorDate datetime, Remark nvarchar(1000), CheckDate datetime, CheckUserID bigint, BillType varchar(10),
  BillCode varchar(100), DelaySum decimal(18,2), IsMQ int);
CREATE TABLE Wygl_Charge_PrePaymentDetail (ID bigint IDENTITY(1,1), VoucherBatchGuid varchar(50), HouseID bigint, ChargeItemID bigint, SquareTypeID varchar(50),
  CustomerID bigint, UserID bigint, SubjectCode varchar(50), PayBankNo varchar(100), OccurBalance decimal(18,2), TaxRate decimal(18,2),
  TaxAmount decimal(18,2), NotTaxAmount decimal(18,2), OperatorDate datetime, BillNo varchar(100), IsDayClosing int, VoucherBatchID bigint,
  IsClosing int, IsCanceled int, BeforeBalance decimal(18,2), AfterBalance decimal(18,2), IsEnterAccount int, PrecinctID bigint, ChargePaymentID bigint,
  CalcStartDate datetime, CalcEndDate datetime, BillCode varchar(100), BillNum varchar(100), BillType varchar(10), CW_Code varchar(50),
  CW_CompanyCode varchar(50), DailyClosingDay varchar(10), DepositDetailID bigint, IsDevelopers int, PayBankName nvarchar(1000),
  Remark nvarchar(1000), TransID bigint, RefDetailID bigint, IsCheck int, CheckDate datetime, CheckUserID bigint, DzID bigint,
  RefPrePaymentID bigint);
CREATE TABLE Wygl_Charge_ChargeDepositDetail (ID bigint IDENTITY(1,1), VoucherBatchGuid varchar(50), HouseID bigint, ChargeID varchar(50), SquareTypeID varchar(50),
  CustomerID bigint, UserID bigint, SubjectCode varchar(50), PayBankNo varchar(100), OccurBalance decimal(18,2), OperatorDate datetime, BillNum varchar(100),
  IsDayClosing int, VoucherBatchID bigint,
  IsClosing int, IsCanceled int,
  MainID bigint, BeforeBalance decimal(18,2), AfterBalance decimal(18,2), BillType varchar(10), BillCode varchar(100), Remark nvarchar(1000),
  Remark2 nvarchar(1000), IsCheck int, CheckDate datetime, LinkID bigint, IsBeginDeposit int, ChargeType int DEFAULT 0, DepartmentID varchar(20),
  IsEnterAccount int, RefDetailID bigint, CW_Code varchar(50), CW_CompanyCode varchar(50), CW_CompanyName nvarchar(200), CW_Name nvarchar(200),
  DailyClosingDay varchar(10), euDepartmentID varchar(50), euTitle nvarchar(200), IsCharge int, PayBankName nvarchar(1000), PurveyCompanyID bigint,
  CheckUserID bigint, PrecinctID bigint);
CREATE TABLE Wygl_Charge_SysSubject (SubjectCode varchar(50), SubjectName nvarchar(200),
  ParentID varchar(50), IsDebit int);
CREATE TABLE Wygl_Charge_UfinterfaceForPrecinct (PrecinctID bigint, DepartmentID varchar(20), AttributeKey varchar(50), AttributeValue nvarchar(200));
CREATE TABLE Wygl_Charge_K3Interface (AttributeScope varchar(50), AttributeKey varchar(50), AttributeValue nvarchar(200));
-- the NC interface settings of a project (also read by bank collection: HouseID, OrgBankNumber, OrgNumber, IsLogin)
CREATE TABLE Wygl_Charge_NCInterface (ID bigint IDENTITY(1,1), HouseID bigint, OrgBankNumber varchar(50), OrgNumber varchar(50), IsLogin int,
  DepositSubMerName nvarchar(200), DepositSubMerId varchar(100), DepositOrderOrg varchar(100), PrepaymentSubMerName nvarchar(200),
  PrepaymentSubMerId varchar(100), PrepaymentOrderOrg varchar(100), IsPayByPos int);
CREATE TABLE Wygl_Charge_NcDisCount (ID bigint IDENTITY(1,1), HouseID bigint, DisCountType int);
CREATE TABLE Wygl_Charge_BillChargeInput_Log (ID bigint IDENTITY(1,1), Type int, RunTime datetime);

-- == Charging ==

CREATE TABLE Wygl_Charge_Orders (ID bigint IDENTITY(1,1), OrderNo varchar(200), OrderAmount decimal(18,2), PrecinctShortName nvarchar(200), UserID bigint,
  SquareTypeID varchar(20), OrderStatus int, OrderType int, OrderTime datetime, ContractNos varchar(4000), SubjectName nvarchar(1000), OrderAddress nvarchar(200), PayType int,
  PartnerAccount varchar(1000), PayDate datetime, BillNo varchar(255), BankBillNo varchar(100), CustomerID bigint, HouseID bigint);
CREATE TABLE Wygl_Charge_Alipay (ID bigint IDENTITY(1,1), OrderID bigint, ContractNo varchar(200), CustomerID bigint, HouseID bigint, PrecinctShortName nvarchar(200), PayType int, UpdateDate datetime,
  ShouldSum decimal(18,2), DelaySum decimal(18,2), PayStatus int, PayAmount decimal(18,2), BillNo varchar(255), BankBillNo varchar(100), PayDate datetime,
  ChargeID bigint, Balance decimal(18,2), CalcStartDate varchar(20), CalcEndDate varchar(20), IsSplit int, Remark nvarchar(500), UserID bigint);
CREATE TABLE Wygl_Charge_AlipayCheck (LastCheckFileDate datetime);
CREATE TABLE Wygl_Charge_PrePayment (ID bigint IDENTITY(1,1), CustomerID bigint, HouseID bigint, ChargeItemID bigint, Balance decimal(18,2), IsPublic int,
  IsDevelopers int, AddSum decimal(18,2), FrozenHangSum decimal(18,2), SubtractSum decimal(18,2));
CREATE TABLE Wygl_Charge_AlipayRelation (ID bigint IDENTITY(1,1), AlipayID bigint, ChargePaymentID bigint, ChargeDetailID bigint, PrecinctID bigint, ShouldChargeDate varchar(20), ChargeID bigint);
CREATE TABLE Wygl_Charge_ChargeItem (ID bigint IDENTITY(1,1), ChargeItemName nvarchar(100), ChargeItemTypeID varchar(10), GoodsTaxNo varchar(50),
  GoodsTaxName nvarchar(100), PriceUnit nvarchar(20), TaxRate decimal(18,4), IsBigOwner int);
CREATE TABLE Wygl_Charge_ChargeStandard (ID bigint IDENTITY(1,1), ChargeItemID bigint, ChargeName nvarchar(100), Price decimal(18,4));
CREATE TABLE Wygl_Charge_HouseChargeStandard (ID bigint IDENTITY(1,1), HouseID bigint, ChargeID bigint, MeterID bigint, BeginDate datetime, EndDate datetime,
  Remark nvarchar(500), Price decimal(18,4));
CREATE TABLE Wygl_Charge_HouseMeter (ID bigint IDENTITY(1,1), MeterID varchar(100), MeterTypeID int, HouseID bigint, ChargeID bigint, ChargeID2 bigint,
  ChargeID3 bigint, ChargeID4 bigint, InstallDate datetime, BaseDate datetime, Specification nvarchar(100), Position nvarchar(100), Dynameter decimal(18,4),
  BaseDegree decimal(18,4), MaxDegree decimal(18,4), MeterKindID int, IsUsing int, Remark nvarchar(500), OrderID int, MeterName nvarchar(100),
  LineName nvarchar(100), HouseholdsNumber nvarchar(100), LicenseNumber nvarchar(100), MenuType varchar(10), PrimaryMeterID bigint, RefMeterID bigint, SubMeterID1 bigint, SubMeterID2 bigint);
CREATE TABLE Wygl_Equip_HouseMeter (ID bigint IDENTITY(1,1), MeterID varchar(100), MeterTypeID int, HouseID bigint, ChargeID bigint, ChargeID2 bigint,
  ChargeID3 bigint, InstallDate datetime, BaseDate datetime, Specification nvarchar(100), Position nvarchar(100), Dynameter decimal(18,4),
  BaseDegree decimal(18,4), MaxDegree decimal(18,4), MeterKindID int, IsUsing int, Remark nvarchar(500), OrderID int, MeterName nvarchar(100),
  LineName nvarchar(100), HouseholdsNumber nvarchar(100), LicenseNumber nvarchar(100), MenuType varchar(10), PrimaryMeterID bigint, RefMeterID bigint, SubMeterID1 bigint, SubMeterID2 bigint);
CREATE TABLE Bill_BillInfo (ID bigint IDENTITY(1,1), BatchName nvarchar(200), BuyDate datetime, FromCompany nvarchar(200), UserID bigint, IsCalcTax int,
  BillCode varchar(100), BranCompanyID bigint);
CREATE TABLE Bill_BillInfoDetail (ID bigint IDENTITY(1,1), BillID bigint, BillDetailName nvarchar(200), BillType varchar(10), FromNum varchar(40),
  ToNum varchar(40), PreNum int, BillCode varchar(100), CheckedNum int, CNPrefix varchar(20), IsDraw int DEFAULT 0, UserID bigint, PageBalance int);
CREATE TABLE Bill_BillUsed (ID bigint IDENTITY(1,1), BillDetailID bigint, BillType varchar(10), BillNum varchar(100), BillCode varchar(100),
  BillTitle nvarchar(1000), UsedDate datetime, BillFund decimal(18,2), Remark nvarchar(1000), IsUsed int, IsCheck int, CheckUserID bigint, CheckDate datetime,
  DealUserID bigint, OpDate datetime, IsDestroy int, DestroyDate datetime, DestroyUserID varchar(100), BatchDestoryId int, CustomerID bigint,
  HouseList nvarchar(1000), IsChange int, ChangeDate datetime, ChangeUserID bigint, IsDayClosing int,
  NewBillTitle nvarchar(1000), BillJPG varchar(1000), BillJPGUrl varchar(1000), BillPDFUrl varchar(1000), Fpqqlsh varchar(100), BillOrderNo varchar(100),
  BillTaxNo varchar(100), BillIdentity varchar(100), ChargeBackBillNum varchar(100), ChargeBackBillCode varchar(100), ChargeBackBillType varchar(10),
  CustomerTaxCode varchar(100), CustomerAddressPhone nvarchar(1000), CustomerBankAccount nvarchar(1000),
  IsHandIn int, HandInDate datetime, HandInUserID bigint, VoucherNum varchar(200), PrecinctIDAccountBook varchar(500), SpecialRemark nvarchar(100), IsHang int, DrawID bigint);
CREATE TABLE Bill_BillUsedDetail (ID bigint IDENTITY(1,1), BillUsedID bigint, Content nvarchar(1000), Amount varchar(100), Price varchar(100),
  BillFund decimal(18,2), HouseID bigint);
CREATE TABLE Bill_BillDetailBusiness (ID bigint IDENTITY(1,1), BillDetailID bigint, TableName varchar(100), BusinessID bigint);
CREATE TABLE Wygl_Charge_ChargeDeposit (ID bigint IDENTITY(1,1), CustomerID bigint, ChargeID bigint, ChargeType int DEFAULT 0, Balance decimal(18,2), AddDate datetime, AddSum decimal(18,2), ContractID bigint, DepartmentID varchar(20), FrozenHangSum decimal(18,2), HouseID bigint,
  SubtractDate datetime, SubtractSum decimal(18,2));
CREATE TABLE Wygl_Charge_SubOrders (OrderNo varchar(200), DBID int);
CREATE TABLE Card_CustomerCardDetail (ID bigint IDENTITY(1,1), IsClosing int, IsDayClosing int, IsCanceled int, SubjectCode varchar(20), SquareTypeID varchar(50), IsCheck int, CheckDate datetime, CheckUserID bigint);
CREATE TABLE Wygl_Charge_PreShouldPayment (ID bigint IDENTITY(1,1), CustomerID bigint, HouseID bigint, ChargeItemID int, CalcStartDate varchar(20),
  CalcEndDate varchar(20), ShouldPaid decimal(18,2), PaidChargeSum decimal(18,2), IsPaid int, IsUse int DEFAULT 1, ChargeSource varchar(50), Remark nvarchar(1000),
  UserID bigint, PrecinctID bigint, UpdateTime datetime, PaidDate datetime);
CREATE TABLE Wygl_Charge_PreShouldPayOpLog (ID bigint IDENTITY(1,1), HouseID bigint, Summary nvarchar(1000), UserID bigint, CreateTime datetime,
  PreShouldPayID bigint);
CREATE TABLE Wygl_Equip_MaintainPlan (ID bigint IDENTITY(1,1), PrimaryPlanID bigint, EquipID bigint, EquipStatus int, FinishStatus int, Status int,
  UnusualFinishReason nvarchar(500));
CREATE TABLE Wygl_Equip_Equip (ID bigint IDENTITY(1,1), EquipName nvarchar(200), EquipID varchar(50));
CREATE TABLE Wygl_Equip_Maintenance (ID bigint IDENTITY(1,1), PlanID bigint, CheckContent nvarchar(1000), CheckDate datetime, CheckUserID bigint,
  CheckUserName nvarchar(100), MaintainContent nvarchar(1000), MaintainCompanyID bigint, MaintainCompanyName nvarchar(200), MaintainUserName nvarchar(100),
  MaintainUserID bigint, MaintainBeginDate datetime, MaintainEndDate datetime, ManHour varchar(20), MonitorContent nvarchar(1000), MonitorUserID bigint,
  MonitorDate datetime, Attachment nvarchar(500), BatchNo varchar(50), FileID bigint, ReMark nvarchar(1000), IsReCheckPass int, FileID2 bigint, ReCheckStatus int);
CREATE TABLE Sales_Bill_BillUsed (ID bigint IDENTITY(1,1), BillDetailID bigint, BillCode varchar(100));
CREATE TABLE Bill_BillTaxDetail (ID bigint IDENTITY(1,1), BillUsedID bigint, BillCode varchar(100),
  BillTaxID bigint, BillNum varchar(100), BillClass varchar(100), DealUserID bigint, UsedDate datetime, IsCanceled int);
CREATE TABLE Wygl_BPM_ShouldChargeDiscountInfoDetail (TaskID INT, ChargeDetailID bigint);
CREATE TABLE Wygl_BPM_ShouldChargeModify (TaskID INT, Number nvarchar(50), IsCanceled int, IsSubmitCheck int);
CREATE TABLE Wygl_BPM_ShouldChargeModifyInfoDetail (TaskID INT, ChargeDetailID bigint);
CREATE TABLE Wygl_BPM_ShouldChargeDelayDiscount (TaskID INT, Number nvarchar(50), IsCanceled int, IsSubmitCheck int);
CREATE TABLE Wygl_BPM_ShouldChargeDelayDiscountInfoDetail (TaskID INT, ChargeDetailID bigint);
CREATE TABLE Wygl_Charge_ChargeRemittingBankDetail (ID bigint IDENTITY(1,1), RemittingID bigint, ChargeDetailID bigint);
CREATE TABLE Bill_BillDraw (ID bigint IDENTITY(1,1), PrecinctID bigint);
CREATE TABLE System_MobileMsg (ID bigint IDENTITY(1,1), Title nvarchar(200), Content nvarchar(4000), PushDate datetime, UserID bigint, IsRead int);
CREATE TABLE Bill_BillOperatorLog (ID bigint IDENTITY(1,1), BillNum varchar(100), BillType varchar(10), BillCode varchar(100), OpUserID bigint, OpDetail nvarchar(200),
  OpDate datetime);
CREATE TABLE System_RoleChargeDepositItem (RoleID bigint, ChargeItemID bigint);
CREATE TABLE System_RoleChargeItem (RoleID bigint, ChargeItemID bigint);
CREATE TABLE Wygl_Charge_ChargeDetailEdit (ID bigint IDENTITY(1,1), ChargeDetailID bigint, UserID bigint, OperatorDate datetime, Remark nvarchar(1000));
CREATE TABLE Wygl_Tenement_MoveInMaster (ID bigint IDENTITY(1,1), HouseID bigint, CustomerID bigint, MoveInFlag int);
CREATE TABLE Wygl_Charge_HouseChargeStandardCustomer (ID bigint IDENTITY(1,1), HouseChargeID bigint, CustomerID bigint, Rate decimal(18,4), PaidCustomerType int,
  Remark nvarchar(500));
CREATE TABLE Wygl_Equip_HouseChargeStandard (ID bigint IDENTITY(1,1), HouseID bigint, ChargeID bigint, MeterID bigint, BeginDate datetime, EndDate datetime, Price decimal(18,4));
CREATE TABLE Wygl_Equip_HouseChargeStandardCustomer (ID bigint IDENTITY(1,1), HouseChargeID bigint, CustomerID bigint, Rate decimal(18,4), PaidCustomerType int);
CREATE TABLE Wygl_Charge_PrePaymentToPreShouldPay (PreShouldPayID bigint, PrePaymentID bigint);
CREATE TABLE Wygl_Equip_MaintainPlanItem (ID bigint IDENTITY(1,1), MaintainPlanID bigint, ClassSchduleItemID bigint, ProjectCompletor nvarchar(100), ProjectCompletTime varchar(30));
CREATE TABLE Wygl_Equip_EquipClassSchduleItem (ID bigint IDENTITY(1,1), ItemName nvarchar(200));
CREATE TABLE Wygl_Equip_MaintainManHour (ID bigint IDENTITY(1,1), MaintainID bigint, MaintianManID bigint, MaintianManName nvarchar(100), ManHour varchar(20), ReMark nvarchar(500), [Type] varchar(10));
CREATE TABLE Wygl_Charge_CustomerChargeDetail_Backup (ID bigint IDENTITY(1,1), OldCustomerChargeDetailID bigint, NewCustomerChargeDetailID bigint,
  TenementSalesID bigint, CustomerID bigint, HouseID bigint, MeterID bigint, ChargeItemID bigint, ChargeID bigint, ShouldChargeDate datetime,
  CalcStartDate datetime, CalcEndDate datetime, Price decimal(18,4), Amount decimal(18,4), ChargeSum decimal(18,2), Discount decimal(18,2),
  DelaySum decimal(18,2), DelayDays int, DelayDiscount decimal(18,2), ActualChargeSum decimal(18,2), Rate decimal(18,4), IsCheck int, CheckUserID bigint,
  CheckDate datetime, DelayDate datetime, ShouldPaid decimal(18,2), PaidChargeSum decimal(18,2), IsPaid int, PaidDate datetime, ChargeSource varchar(50),
  PaidCustomerType int, LastReadDegree decimal(18,2), CurrentReadDegree decimal(18,2), UseDegrees decimal(18,2), Dynameter decimal(18,4), IsClosing int,
  Remark nvarchar(500), DummyMeterID bigint, ServicesID varchar(50), IsEdit int, DiscountType int, PrecinctID bigint);
