-- Functions and procedures of the tenants, houses, HR and quality area (see shared/PLAN.md, "The database's own objects").

-- A house and the houses above it (its AncestorID lists their IDs between '|').
CREATE FUNCTION dbo.F_House_GetFatherID (@HouseID bigint)
RETURNS TABLE
AS
RETURN (SELECT h.ID FROM CRM_HouseInfo h, CRM_HouseInfo c
        WHERE c.ID = @HouseID AND (h.ID = c.ID OR '|' + c.AncestorID + '|' LIKE '%|' + CONVERT(varchar(20), h.ID) + '|%'))
GO
