-- Functions and procedures of the framework area (see shared/PLAN.md, "The database's own objects").

-- The pieces of a list, one row a piece (column F1), trimmed.
CREATE FUNCTION dbo.f_splitstr (@SourceSql varchar(max), @StrSeprate varchar(10))
RETURNS @temp TABLE (F1 varchar(1000))
AS
BEGIN
  DECLARE @i int
  SET @i = CHARINDEX(@StrSeprate, @SourceSql)
  WHILE @i >= 1
  BEGIN
    INSERT @temp VALUES (LTRIM(RTRIM(LEFT(@SourceSql, @i - 1))))
    SET @SourceSql = SUBSTRING(@SourceSql, @i + LEN(@StrSeprate), 8000)
    SET @i = CHARINDEX(@StrSeprate, @SourceSql)
  END
  IF @SourceSql IS NOT NULL INSERT @temp VALUES (LTRIM(RTRIM(@SourceSql)))
  RETURN
END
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
