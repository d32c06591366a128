-- Tables that the running jobs use, in their plainest form: only the columns that the code names.
-- The SQL Server stand-in (stubs/SqlServer) runs this file at start. One section an area.
-- SQLite takes the types as written but only numbers in a type's brackets: nvarchar(4000) or ntext, not nvarchar(max).

-- == Framework (001_BelleRia) ==
CREATE TABLE BPM_投诉处理单 (WorkOrderID varchar(20), ServicesID varchar(20), CustomerRoomID bigint, CreateDate datetime);


-- == PrideNex (002_PrideNex) ==


-- == StoreHouse ==


-- == Tenement, House, HR, Quality, Survey ==


-- == Tax invoices (BillTax) ==


-- == Bank collection ==


-- == Finance push ==


-- == Charging ==

