-- Tables that the running jobs use, in their plainest form: only the columns that the code names.
-- The SQL Server stand-in (stubs/SqlServer) runs this file at start. One section an area.
-- SQLite takes the types as written but only numbers in a type's brackets: nvarchar(4000) or ntext, not nvarchar(max).

-- == Framework (001_BelleRia) ==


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

