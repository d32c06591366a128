-- Functions and procedures of the framework area (see shared/PLAN.md, "The database's own objects").

-- The pieces of a list, one row a piece (column F1), trimmed: the list as a JSON array, so that a call may take a column of the
-- query around it.
CREATE FUNCTION dbo.f_splitstr (@SourceSql varchar(max), @StrSeprate varchar(10))
RETURNS TABLE
AS
RETURN (SELECT LTRIM(RTRIM(value)) AS F1 FROM OPENJSON('["' + REPLACE(STRING_ESCAPE(@SourceSql, 'json'), @StrSeprate, '","') + '"]'))
GO

-- The @index-th piece (from 1) of a list split at @split; past the last piece, the last one.
CREATE FUNCTION dbo.Get_StrArrayStrOfIndex (@str varchar(1024), @split varchar(10), @index int)
RETURNS varchar(1024)
AS
BEGIN
  DECLARE @location int, @start int, @next int
  SET @start = 1
  SET @next = 1
  SET @location = CHARINDEX(@split, @str)
  WHILE @location <> 0 AND @index > @next
  BEGIN
    SET @start = @location + LEN(@split)
    SET @location = CHARINDEX(@split, @str, @start)
    SET @next = @next + 1
  END
  IF @location = 0 SET @location = LEN(@str) + 1
  RETURN SUBSTRING(@str, @start, @location - @start)
END
GO

-- The departments whose data a user may see.
CREATE FUNCTION dbo.Fn_System_UserDepartmentRight_GetDepartmentID (@UserID bigint)
RETURNS TABLE
AS
RETURN (SELECT DISTINCT DepartmentID FROM System_UserDepartmentRight WHERE UserID = @UserID)
GO
