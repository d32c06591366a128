-- Functions and procedures of the charging area (see shared/PLAN.md, "The database's own objects").

-- The tax in an amount of a charge item at the item's rate (a fraction, e.g. 0.06), and the amount without it.
CREATE FUNCTION dbo.F_GetTaxAmount (@ChargeItemID bigint, @Amount decimal(18,2), @BillType varchar(50), @BillCode varchar(50), @BillNum varchar(50), @HouseID varchar(50))
RETURNS TABLE
AS
RETURN (SELECT ISNULL(TaxRate, 0) AS TaxRate, ROUND(@Amount * ISNULL(TaxRate, 0) / (1 + ISNULL(TaxRate, 0)), 2) AS TaxAmount,
          @Amount - ROUND(@Amount * ISNULL(TaxRate, 0) / (1 + ISNULL(TaxRate, 0)), 2) AS NotTaxAmount
        FROM Wygl_Charge_ChargeItem WHERE ID = @ChargeItemID)
GO
