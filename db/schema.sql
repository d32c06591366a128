-- Tables that the running jobs use, in their plainest form: only the columns that the code names.
-- The SQL Server stand-in (stubs/SqlServer) runs this file at start. One section an area.

-- == Framework (001_BelleRia) ==


-- == PrideNex (002_PrideNex) ==


-- == StoreHouse ==


-- == Tenement, House, HR, Quality, Survey ==


-- == Tax invoices (BillTax) ==


-- == Bank collection ==


-- == Finance push ==


-- == Charging ==

