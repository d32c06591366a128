-- Tables that the running jobs use, in their plainest form: only the columns that the code names.
-- The SQL Server stand-in (stubs/SqlServer) runs this file at start. One section an area.
-- SQLite takes the types as written but only numbers in a type's brackets: nvarchar(4000) or ntext, not nvarchar(max).

-- == Framework (001_BelleRia) ==
CREATE TABLE BPM_投诉处理单 (WorkOrderID varchar(20), ServicesID varchar(20), CustomerRoomID bigint, CreateDate datetime);


-- == PrideNex (002_PrideNex) ==


-- == StoreHouse ==


-- == Tenement, House, HR, Quality, Survey ==


-- == Tax invoices (BillTax) ==
CREATE TABLE Bill_DzBillInfo (ID bigint IDENTITY(1,1) NOT NULL, PrecinctID bigint, ChargePaymentID varchar(4000), ChargePreID varchar(4000),
  SessionID varchar(1000), CustomerName nvarchar(1000), CustomerTaxCode varchar(100), CustomerAddressPhone nvarchar(1000), CustomerBankAccount nvarchar(1000),
  BillNo varchar(100), BillNum varchar(100), BillCode varchar(100), Fpqqlsh varchar(100), OrderNo varchar(100), TaxNo varchar(100), BillIdentity varchar(100),
  Remark nvarchar(1000), IsBill int, InvType int, RefOrderNo varchar(100), Xml1 ntext, Xml2 ntext, Xml3 ntext, CreateUserID bigint, CreateDate datetime);
CREATE TABLE Bill_DzBillInfoDetail (ID bigint IDENTITY(1,1) NOT NULL, DzID bigint);
CREATE TABLE Wygl_System_TaxSetting (ID bigint IDENTITY(1,1) NOT NULL, DepartmentID bigint, CompanyName nvarchar(200), TaxNo varchar(100), Address nvarchar(200),
  LinkPhone varchar(100), BankName nvarchar(200), BankNo varchar(100), AppIPAddress varchar(500), AppID varchar(200), AppKey varchar(200), AppDepartment varchar(200),
  Quota decimal(18,2), InvoiceTerminalCode varchar(100), DzfpType varchar(10));
CREATE TABLE Wygl_Charge_PaymentHelp (ID bigint IDENTITY(1,1) NOT NULL, SessionID varchar(1000));
CREATE TABLE Wygl_Charge_BW_BillCode (ID bigint IDENTITY(1,1) NOT NULL, UserID bigint, BillCode varchar(100));
CREATE TABLE Bill_BillTaxDetail_BillDetail (ID bigint IDENTITY(1,1) NOT NULL, BillTaxDetailID bigint);
-- shared with Charging (BillUse, BillBuy): the columns the invoice code writes
CREATE TABLE Bill_BillUsed (ID bigint IDENTITY(1,1) NOT NULL, BillType varchar(10), BillNum varchar(100), BillCode varchar(100), BillTitle nvarchar(1000),
  NewBillTitle nvarchar(1000), BillJPG varchar(1000), BillJPGUrl varchar(1000), BillPDFUrl varchar(1000), Fpqqlsh varchar(100), BillOrderNo varchar(100),
  BillTaxNo varchar(100), BillIdentity varchar(100), ChargeBackBillNum varchar(100), ChargeBackBillCode varchar(100), ChargeBackBillType varchar(10));
CREATE TABLE Bill_BillBookSerailRule (ID bigint IDENTITY(1,1) NOT NULL, BillType varchar(10), DZTaxType int);


-- == Bank collection ==


-- == Finance push ==


-- == Charging ==

