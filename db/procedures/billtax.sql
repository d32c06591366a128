-- Procedures of the tax-invoice area (see shared/PLAN.md, "The database's own objects").

CREATE PROCEDURE Charge_Bill_DisplayForDZFP @PaymentIDs varchar(max), @SessionID varchar(1000), @PreIDs varchar(max), @UserID bigint, @ChargeBacklist varchar(max) = NULL
AS
SELECT a.ChargeItemID ChargeItem, i.ChargeItemName, i.GoodsTaxNo, i.GoodsTaxName, i.PriceUnit, a.ChargePaid BillFund, a.DisCount, a.TaxRate, a.TaxAmount,
  a.NotTaxAmount, d.Amount, d.Price, 1 PeriodCnt, 0 DummyMeterID, CONVERT(varchar(10), d.CalcStartDate, 120) CalcDate, m.LastReadDegree, m.CurrentReadDegree,
  m.UseDegrees
FROM Wygl_Charge_ChargePayment a
LEFT JOIN Wygl_Charge_ChargeItem i ON i.ID = a.ChargeItemID
LEFT JOIN Wygl_Charge_CustomerChargeDetail d ON d.ID = a.ChargeDetailID
LEFT JOIN Wygl_Charge_HouseMeterDegrees m ON m.CustomerChargeDetailID = d.ID
WHERE a.ID IN (SELECT F1 FROM dbo.f_splitstr(@PaymentIDs, ','))
UNION ALL
SELECT b.ChargeItemID, i.ChargeItemName, i.GoodsTaxNo, i.GoodsTaxName, i.PriceUnit, b.OccurBalance, 0, b.TaxRate, b.TaxAmount, b.NotTaxAmount, NULL, NULL, 1, 0,
  NULL, NULL, NULL, NULL
FROM Wygl_Charge_PrePaymentDetail b
LEFT JOIN Wygl_Charge_ChargeItem i ON i.ID = b.ChargeItemID
WHERE b.ID IN (SELECT F1 FROM dbo.f_splitstr(@PreIDs, ','))
GO
