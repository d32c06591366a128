/*
 * Builds and runs T-SQL against SH_Material and its related tables to list, page and check stock
 * for materials, look up supplier prices, generate new material codes, and insert, update or
 * delete material rows, returning DataTables, DataSets, status codes or single strings. Most
 * listing queries share a recursive CTE named tmpTable that splits the comma-separated ApplyRange
 * column into one row per element. Each paged variant sends one batch whose first result is the
 * requested ROW_NUMBER window and whose second is the total COUNT. The short add and update
 * overloads fill this.Parameters and call submit, while the longer add, Update and addForJD build
 * one TRY/CATCH transaction that writes the material together with its SH_MaterialPurveyCompany
 * rows. Bar-code, code and name duplicate checks run as separate queries before those writes and
 * map to negative return codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using BelleRia;
using System.IO;
using WyglClass.StoreHouse.Model;
using BelleRia.Ado;
using BelleRia.Base;
using BelleRia.Tools;
using System.Drawing.Imaging;

namespace WyglClass.StoreHouse
{
    /// <summary>
    /// 物料管理 
    /// </summary>
    public class Material : BusinessBase
    {

        /// <summary>
        /// 物料管理类构造函数.
        /// </summary>
        public Material()
            : base("SH_Material")
        {
        }

        /// <summary>
        /// 数值转为SQL数值文本
        /// </summary>
        private static string SqlNumber(string value)
        {
            // Turns a caller-supplied text value into a SQL literal for the string-built INSERT
            // and UPDATE statements. Numbers are parsed with the invariant culture and Float
            // style, which allows a sign, a decimal point and an exponent but no thousands
            // separators.
            decimal number;
            if (decimal.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number))
            {
                // The text is rebuilt from the parsed decimal, so input such as "1e3" becomes 1000
                // while "1.50" keeps its scale and stays 1.50.
                return number.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            // Any other value, including an empty string or "1,000", is escaped with CStrToSqlStr
            // and quoted. The only exception is "NULL" in any letter case, which passes through as
            // the SQL NULL keyword.
            return string.Equals(value, "NULL", StringComparison.OrdinalIgnoreCase) ? "NULL" : "'" + PublicFuction.CStrToSqlStr(value) + "'";
        }

        /// <summary>
        /// 查询简洁版物料信息
        /// </summary>
        /// <param name="strWhere"></param>
        /// <returns></returns>
        public DataTable QuerySimpleMaterial(string strWhere)
        {
            // Adds only the unit name to each material row by joining Unit, stored as text, to
            // ParamValueID converted to varchar. The query has no ORDER BY, so row order is not
            // fixed. C# concatenation treats a null strWhere as empty, so no null check is needed
            // here.
            string strSql = @"SELECT a.*,sp1.ParamValueName UnitName FROM SH_Material a WITH(NOLOCK) 
                            LEFT JOIN System_ParamValue sp1 WITH(NOLOCK) ON a.Unit=CONVERT(VARCHAR(20),sp1.ParamValueID) AND sp1.ParamTypeID=1060 
                        WHERE 1=1 " + strWhere;
            DataTable dt = new DataTable();
            DataSource.Query(strSql, null, dt);
            return dt;

        }

        /// <summary>
        /// 查询物料信息
        /// </summary>
        /// <param name="strWhere"></param>
        /// <returns></returns>
        public DataTable QueryMaterial(string strWhere)
        {
            // The recursive CTE emits one row per element of ApplyRange. For "3,7" the anchor
            // takes the text before the first comma of "3,7," to give "3" with Split "7,", and the
            // recursive step gives "7" with Split "", which ends the recursion. A NULL ApplyRange
            // still yields one anchor row with NULL columns, so the inner join below keeps such
            // materials. The leading semicolon ends any earlier statement, which WITH requires.
            // Lists are bounded by SQL Server's default limit of 100 recursion levels.
            string strTwmp = @" ;with tmpTable as (select id,ApplyRange=cast(left(ApplyRange,charindex(',',ApplyRange+',')-1) as nvarchar(100)),Split=cast(stuff(ApplyRange+',',1,charindex(',',ApplyRange+','),'') as nvarchar(100)) from SH_Material " +
                " " +
                " union all select id,ApplyRange=cast(left(Split,charindex(',',Split)-1) as nvarchar(100)),Split= cast(stuff(Split,1,charindex(',',Split),'') as nvarchar(100)) from tmpTable where split>'') ";

            // Inner-joining tmpTable repeats a material once per ApplyRange element and exposes
            // each element as tmp.ApplyRange for the caller's condition, so DISTINCT is what
            // collapses the copies. CompanyName concatenates every supplier as "Name(price);"
            // through FOR XML PATH. ApplyRangeName joins department names with commas, and STUFF
            // drops the leading comma. An IsCheck value outside '0', '1' and '2' gets the same
            // label as '0'. Style 120 formats CreateDate as yyyy-mm-dd hh:mi:ss. The float casts
            // drop trailing decimal zeros, so 5.00 shows as 5.
            string strSql =
                @" Select distinct a.*,CONVERT(VARCHAR(20),a.CreateDate,120) CreateDateTime,cast(a.AmountLow as float) AmountLowNoDec,a1.ParamValueName UnitName,a2.ParamValueName CostArithmeticName, " +
                @" b.AncestorName AncestorClassName,b.ClassName,'' as MaterialLeftAmount,cast(a.AmountHigh as float) AmountHighNoDec, su.UserName," +
                     @" case when a.IsDisable=1 then '停用' else '启用' end as DisableName ,
                case when a.IsCheck='0' then '未审核' when a.IsCheck='1' then '已审核' when a.IsCheck='2' then '审核中' else '未审核' end as CheckName,
                c.CompanyName,a4.ParamValueName as MaterialCategoryName, stuff((select ','+D.departmentName from System_Department D  with (nolock)  where D.DepartmentID in (select F1 from dbo.f_splitstr(a.ApplyRange,',')) for xml path ('')),1,1,'') as ApplyRangeName " +
                @" From SH_Material a   with (nolock) 
                 Left join System_ParamValue a1   with (nolock) on a.Unit=convert(varchar(20),a1.ParamValueID) and A1.ParamTypeID = 1060 
                 Left join System_ParamValue a2   with (nolock) on a.CostArithmetic=convert(varchar(20),a2.ParamValueID) and A2.ParamTypeID = 3050
                 Left join System_ParamValue a4   with (nolock) on a.MaterialCategory = convert(varchar(20),a4.ParamValueID) and A4.ParamTypeID = 3050200525 
                 Left Join SH_MaterialClass b   with (nolock) on a.MaterialClassID=b.ID 
                  left Join System_Users su with(nolock) on a.CreateUserID=su.UserID 
                   inner join tmpTable tmp on tmp.id=a.id 
                 left join (select distinct u.MaterialID,(Select c.CompanyName+'('+convert(varchar,a.Price)+');' " +
                 @" From  SH_MaterialPurveyCompany a   with (nolock) 
                 inner join CRM_PurveyCompany c   with (nolock) on c.ID=A.PurveyID 
                 Where a.MaterialID=U.MaterialID FOR XML PATH('') ) As  CompanyName " +
                 @" from SH_MaterialPurveyCompany u   with (nolock) ) c on c.MaterialID=A.ID ";

            // "Where 1=1" lets strWhere be appended as-is, so strWhere must begin with AND or OR,
            // or be empty.
            strSql += @" Where 1=1 ";
            if (strWhere != null)
            {
                strSql += strWhere;
            }
            strSql += @" Order By A.MaterialCode ";
            DataTable dt = new DataTable();
            // The CTE text has to come first in the same batch, directly before the SELECT that
            // references tmpTable.
            DataSource.Query(strTwmp + strSql, null, dt);
            return dt;

        }
        /// <summary>
        /// 分页查询物料信息
        /// </summary>
        /// <param name="startindex"></param>
        /// <param name="endindex"></param>
        /// <returns></returns>
        public DataSet QueryMaterialByPage(string strWhere, int startIndex, int endIndex)
        {
            // This CTE has no filter on the anchor, so materials whose ApplyRange is NULL still
            // appear through the inner join.
            string strlists =
                @" ;with tmpTable as (select id,ApplyRange=cast(left(ApplyRange,charindex(',',ApplyRange+',')-1) as nvarchar(100)),Split=cast(stuff(ApplyRange+',',1,charindex(',',ApplyRange+','),'') as nvarchar(100)) from SH_Material " +
                " " +
                " union all select id,ApplyRange=cast(left(Split,charindex(',',Split)-1) as nvarchar(100)),Split= cast(stuff(Split,1,charindex(',',Split),'') as nvarchar(100)) from tmpTable where split>'') ";
            // This differs from QueryMaterial by adding MaterialTypeName and
            // CompanyNameWithNoPrice, which lists suppliers as "Name(***);" with the price masked.
            // strWhere is a format argument rather than part of the format string, so braces
            // inside it are not interpreted.
            string strSql =
                string.Format(
                @" Select distinct a.*,CONVERT(VARCHAR(20),a.CreateDate,120) CreateDateTime,cast(a.AmountLow as float) AmountLowNoDec,a1.ParamValueName UnitName,a2.ParamValueName CostArithmeticName,a3.ParamValueName MaterialTypeName,
                b.AncestorName AncestorClassName,b.ClassName,'' as MaterialLeftAmount,cast(a.AmountHigh as float) AmountHighNoDec, su.UserName,
                case when a.IsDisable=1 then '停用' else '启用' end as DisableName ,a4.ParamValueName as MaterialCategoryName,
               stuff((select ','+D.departmentName from System_Department D  with (nolock)  where D.DepartmentID in (select F1 from dbo.f_splitstr(a.ApplyRange,','))
              for xml path ('')),1,1,'') as ApplyRangeName,
                case when a.IsCheck='0' then '未审核' when a.IsCheck='1' then '已审核' when a.IsCheck='2' then '审核中' else '未审核' end as CheckName,
                 c.CompanyName,c.CompanyNameWithNoPrice From SH_Material a   with (nolock)
                 Left join System_ParamValue a1   with (nolock) on a.Unit=convert(varchar(20),a1.ParamValueID) and A1.ParamTypeID = 1060
                 Left join System_ParamValue a2   with (nolock) on a.CostArithmetic=convert(varchar(20),a2.ParamValueID) and A2.ParamTypeID = 3050
                 Left join System_ParamValue a3   with (nolock) on a.MaterialType = convert(varchar(20),a3.ParamValueID) and A3.ParamTypeID = 30501501
                 Left join System_ParamValue a4   with (nolock) on a.MaterialCategory = convert(varchar(20),a4.ParamValueID) and A4.ParamTypeID = 3050200525
                 Left Join SH_MaterialClass b   with (nolock) on a.MaterialClassID=b.ID 
                  left Join System_Users su with(nolock) on a.CreateUserID=su.UserID
                inner join tmpTable tmp on tmp.id=a.id
                 left join (select distinct u.MaterialID,(Select c.CompanyName+'('+convert(varchar,a.Price)+');' 
                 From  SH_MaterialPurveyCompany a   with (nolock) inner join CRM_PurveyCompany c   with (nolock) on c.ID=A.PurveyID 
                 Where a.MaterialID=U.MaterialID FOR XML PATH('') ) As  CompanyName,(Select c.CompanyName+'(***);' 
                 From  SH_MaterialPurveyCompany a   with (nolock) inner join CRM_PurveyCompany c   with (nolock) on c.ID=A.PurveyID 
                 Where a.MaterialID=U.MaterialID FOR XML PATH('') ) As  CompanyNameWithNoPrice   from SH_MaterialPurveyCompany u   with (nolock) ) c on c.MaterialID=A.ID 
                 Where 1=1 {0} ", strWhere);
            // ROW_NUMBER over MaterialCode is 1-based, and BETWEEN includes both ends. With
            // startIndex 21 and endIndex 40 the first table holds rows 21 through 40, which is 20
            // rows. The CTE placeholder is {3} and must precede the SELECT.
            string sqlCustomer = string.Format(@" {3} SELECT * FROM (SELECT ROW_NUMBER() OVER (ORDER BY t.MaterialCode) AS RowIndex, t.* FROM ({0})t)tt WHERE tt.RowIndex BETWEEN {1} and {2} " +
            "\r\n", strSql, startIndex, endIndex, strlists);
            // A CTE is scoped to a single statement, so the count statement repeats the CTE text
            // before counting the same inner query. The count ignores the window, so it gives the
            // total row count across all pages.
            string sqlCount = string.Format(@" {1} SELECT COUNT(1) FROM ({0}) t ", strSql, strlists);

            // Both statements run as one batch, so the DataSet comes back with the page in table 0
            // and the count in table 1.
            string strQry = sqlCustomer + sqlCount;
            DataSet ds = new DataSet();
            DataSource.QueryDataSet(strQry, null, ds);
            return ds;
        }

        /// <summary>
        /// 查询物料信息
        /// </summary>
        /// <param name="strWhere"></param>
        /// <returns></returns>
        public DataTable QueryMaterial1(string strWhere)
        {
            // Unlike QueryMaterial, this version keeps only the first supplier from TOP 1. It
            // returns that supplier's PurveyID and a single "Name(price);" entry, then joins
            // CRM_PurveyCompany again to add that supplier's phone as PurveyPhone. tmpTable is not
            // used here.
            string strSql =
                @" Select distinct a.*,CONVERT(VARCHAR(20),a.CreateDate,120) CreateDateTime,cast(a.AmountLow as float) AmountLowNoDec,a1.ParamValueName UnitName,a2.ParamValueName CostArithmeticName, a3.ParamValueName MaterialTypeName, 
                 b.AncestorName AncestorClassName,b.ClassName,'' as MaterialLeftAmount,cast(a.AmountHigh as float) AmountHighNoDec, 
                  case when a.IsDisable=1 then '停用' else '启用' end as DisableName ,
                 case when a.IsCheck='0' then '未审核' when a.IsCheck='1' then '已审核' when a.IsCheck='2' then '审核中' else '未审核' end as CheckName,
                 c.CompanyName,C.PurveyID,cpc.Phone as PurveyPhone From SH_Material a   with (nolock) 
                 Left join System_ParamValue a1   with (nolock) on a.Unit=convert(varchar(20),a1.ParamValueID) and A1.ParamTypeID = 1060 
                 Left join System_ParamValue a2   with (nolock) on a.CostArithmetic=convert(varchar(20),a2.ParamValueID) and A2.ParamTypeID = 3050
                 Left join System_ParamValue a3   with (nolock) on a.MaterialType = convert(varchar(20),a3.ParamValueID) and A3.ParamTypeID = 30501501 
                 Left Join SH_MaterialClass b   with (nolock) on a.MaterialClassID=b.ID 
                left join (select distinct (Select top 1  PurveyID From  SH_MaterialPurveyCompany a   with (nolock)
inner join CRM_PurveyCompany c   with (nolock) on c.ID=A.PurveyID  Where a.MaterialID=U.MaterialID )As  PurveyID,u.MaterialID,(Select top 1 c.CompanyName+'('+convert(varchar,a.Price)+');'  From  SH_MaterialPurveyCompany a   with (nolock) inner join CRM_PurveyCompany c   with (nolock) on c.ID=A.PurveyID  Where a.MaterialID=U.MaterialID FOR XML PATH('') ) As  CompanyName  from SH_MaterialPurveyCompany u   with (nolock) ) c on c.MaterialID=A.ID  LEFT JOIN CRM_PurveyCompany cpc ON cpc.ID = c.PurveyID ";

            // strWhere is appended only when it is not null, after "Where 1=1", and the ORDER BY
            // always comes last.
            strSql += @" Where 1=1 ";
            if (strWhere != null)
            {
                strSql += strWhere;
            }
            strSql += @" Order By A.MaterialCode ";
            DataTable dt = new DataTable();
            DataSource.Query(strSql, null, dt);
            return dt;

        }

        /// <summary>
        /// 分页查询物料信息
        /// </summary>
        /// <param name="startindex"></param>
        /// <param name="endindex"></param>
        /// <returns></returns>
        public DataSet QueryMaterial1ByPage(string strWhere, int startIndex, int endIndex)
        {
            // tmpTable is left-joined, so it does not remove materials. It only makes
            // tmp.ApplyRange available to strWhere, and DISTINCT removes the copies that the join
            // produces.
            string strSql =
                string.Format(
                @" Select distinct a.*,CONVERT(VARCHAR(20),a.CreateDate,120) CreateDateTime,cast(a.AmountLow as float) AmountLowNoDec,a1.ParamValueName UnitName,a2.ParamValueName CostArithmeticName, 
                     b.AncestorName AncestorClassName,b.ClassName,'' as MaterialLeftAmount,cast(a.AmountHigh as float) AmountHighNoDec, 
                     case when a.IsDisable=1 then '停用' else '启用' end as DisableName ,
                     case when a.IsCheck='0' then '未审核' when a.IsCheck='1' then '已审核' when a.IsCheck='2' then '审核中' else '未审核' end as CheckName,
                     c.CompanyName,C.PurveyID From SH_Material a   with (nolock) 
                     Left join System_ParamValue a1   with (nolock) on a.Unit=convert(varchar(20),a1.ParamValueID) and A1.ParamTypeID = 1060 
                     Left join System_ParamValue a2   with (nolock) on a.CostArithmetic=convert(varchar(20),a2.ParamValueID) and A2.ParamTypeID = 3050
                     Left Join SH_MaterialClass b   with (nolock) on a.MaterialClassID=b.ID 
                     left join tmpTable tmp on tmp.id=a.id
                     left join (select distinct (Select top 1  PurveyID From  SH_MaterialPurveyCompany a   with (nolock)
                    inner join CRM_PurveyCompany c   with (nolock) on c.ID=A.PurveyID  Where a.MaterialID=U.MaterialID )As  PurveyID,u.MaterialID,(Select top 1 c.CompanyName+'('+convert(varchar,a.Price)+');'  From  SH_MaterialPurveyCompany a   with (nolock) inner join CRM_PurveyCompany c   with (nolock) on c.ID=A.PurveyID  Where a.MaterialID=U.MaterialID FOR XML PATH('') ) As  CompanyName  from SH_MaterialPurveyCompany u   with (nolock) ) c on c.MaterialID=A.ID  
                    WHERE 1=1 {0} ", strWhere);

            // This anchor skips rows with an empty or NULL ApplyRange. Because of the left join
            // above, such materials still appear, just with no tmp row.
            string strlists =
             @" ;with tmpTable as (select id,ApplyRange=cast(left(ApplyRange,charindex(',',ApplyRange+',')-1) as nvarchar(100)),Split=cast(stuff(ApplyRange+',',1,charindex(',',ApplyRange+','),'') as nvarchar(100)) from SH_Material where ISNULL(ApplyRange,'')>'' " +
                " " +
                " union all select id,ApplyRange=cast(left(Split,charindex(',',Split)-1) as nvarchar(100)),Split= cast(stuff(Split,1,charindex(',',Split),'') as nvarchar(100)) from tmpTable where split>'') ";
            // Both the page query and the count query prepend their own copy of the CTE, because
            // each statement needs its own definition.
            string sqlCustomer = string.Format(@"{3} SELECT * FROM (SELECT ROW_NUMBER() OVER (ORDER BY t.MaterialCode) AS RowIndex, t.* FROM ({0})t)tt WHERE tt.RowIndex BETWEEN {1} and {2} " +
                "\r\n", strSql, startIndex, endIndex, strlists);
            string sqlCount = string.Format(@"{1} SELECT COUNT(1) FROM ({0}) t ", strSql, strlists);
            string strQry = sqlCustomer + sqlCount;
            DataSet ds = new DataSet();
            DataSource.QueryDataSet(strQry, null, ds);
            return ds;
        }

        /// <summary>
        /// 查询物料供应商价格信息
        /// </summary>
        /// <param name="strWhere"></param>
        /// <returns></returns>
        public DataTable QueryMaterialPurveyPrice(string strWhere, string DepartmentID)
        {
            // Fills @MPurveyCompany with the suppliers that may serve the given department. The
            // recursive DEPTS walks from the department's BelongsCityID up through ParentAreaCode.
            // A supplier qualifies when its comma-separated SupplyRangeID contains any of those
            // area codes, or when it is empty, and only if it has at least one
            // SH_MaterialPurveyCompany row. Wrapping both sides in commas keeps a code like 12
            // from matching inside 123. If the department has no BelongsCityID, the table stays
            // empty.
            string strSql =
                " DECLARE @BelongsCityID VARCHAR(20)='' \n " +
                " DECLARE @MPurveyCompany TABLE(ID BIGINT) \n " +
                " SELECT @BelongsCityID=ISNULL(BelongsCityID,'') FROM  System_Department WHERE DepartmentID='" + PublicFuction.CStrToSqlStr(DepartmentID) + "' \n " +
                " IF @BelongsCityID<>'' BEGIN     WITH DEPTS AS(SELECT a.AreaCode,a.AreaName,a.ParentAreaCode FROM System_Area a   with (nolock) WHERE a.AreaCode = @BelongsCityID     UNION ALL SELECT b.AreaCode,b.AreaName,b.ParentAreaCode FROM System_Area b   with (nolock) , DEPTS c   WHERE b.AreaCode = c.ParentAreaCode)     INSERT INTO @MPurveyCompany(ID) " +
                " " +
                " select DISTINCT a.ID " +
                " from CRM_PurveyCompany A " +
                @" 				LEFT JOIN DEPTS B ON 1=1     left join SH_MaterialPurveyCompany sh on sh.PurveyID=A.ID " +
                @" 				WHERE (CHARINDEX(','+ B.AreaCode +',',','+ A.SupplyRangeID +',') > 0 OR ISNULL(A.SupplyRangeID,'')='') AND sh.ID IS NOT NULL " +
                @" 			 END " +
                @" Select a.*,CONVERT(VARCHAR(20),a.CreateDate,120) CreateDateTime,cast(a.AmountLow as float) AmountLowNoDec,a1.ParamValueName UnitName,a2.ParamValueName CostArithmeticName, 
                 b.AncestorName AncestorClassName,b.ClassName,'' as MaterialLeftAmount,cast(a.AmountHigh as float) AmountHighNoDec, 
                 ISNULL(sh.Price,0) PurveyPrice,ISNULL(c.CompanyName,'') CompanyName,c.ID AS PurveyID,PurveyID " +
                @"  From SH_Material a   with (nolock) 
                 Left join System_ParamValue a1   with (nolock) on a.Unit=convert(varchar(20),a1.ParamValueID) and A1.ParamTypeID = 1060
                 Left join System_ParamValue a2   with (nolock) on a.CostArithmetic=convert(varchar(20),a2.ParamValueID) and A2.ParamTypeID = 3050
                 Left Join SH_MaterialClass b   with (nolock) on a.MaterialClassID=b.ID 
                 Left Join (  
SELECT * FROM ( "+
				 " SELECT ROW_NUMBER() Over(partition  BY A.MaterialID Order By (CASE WHEN B.GroupName = '集采' THEN 1 WHEN  B.GroupName = '合供' THEN 2 ELSE 3 END ), (CASE WHEN B.GroupName = '集采' THEN A.ID ELSE ISNULL(A.Price,0) END),A.ID) RowIndex, " +
                @"  A.* " +
                @"	FROM SH_MaterialPurveyCompany A   with (nolock) 
                           left join CRM_PurveyCompany c   with (nolock) on c.ID=A.PurveyID  
                           LEFT JOIN CRM_PurveyCompanyGroup B   with (nolock) ON C.GroupID = B.GroupID 
 INNER JOIN @MPurveyCompany D   ON A.PurveyID=D.ID   "+
 @"where convert(varchar(10),ISNULL(ExpiryDate,'1900-01-01'),120)='1900-01-01' or convert(varchar(10),ISNULL(ExpiryDate,GETDATE()),120)>=convert(varchar(10),GETDATE(),120)   )T " + 
 " ) sh on sh.MaterialID=A.ID  " +
                @"       left join CRM_PurveyCompany c   with (nolock) on c.ID=sh.PurveyID  
";
            // "sh.MaterialID is not null" keeps only materials that have a qualifying supplier
            // price row. When @MPurveyCompany is empty, the result is empty. The sh subquery ranks
            // rows per material: the group named '集采' first, ordered by row ID; '合供' second; all
            // others third; each of the last two ordered by price. The subquery applies no
            // RowIndex filter, so every eligible supplier row is returned with its rank in
            // RowIndex. Expired rows are excluded: an ExpiryDate that is NULL or 1900-01-01, or
            // one on or after today, counts as valid.
            strSql += @" Where 1=1 and sh.MaterialID is not null";
            if (strWhere != null)
            {
                strSql += strWhere;
            }
            strSql += @" Order By A.MaterialCode ";

            DataTable dt = new DataTable();
            DataSource.Query(strSql, null, dt);
            return dt;
        }

        /// <summary>
        /// 分页查询物料供应商价格信息
        /// </summary>
        /// <param name="startindex"></param>
        /// <param name="endindex"></param>
        /// <returns></returns>
        public DataSet QueryMaterialPurveyPriceByPage(string strWhere, string DepartmentID, int startIndex, int endIndex)
        {
            // Builds the DECLARE and IF block that fills @MPurveyCompany, the same as in
            // QueryMaterialPurveyPrice. DepartmentID is escaped with CStrToSqlStr before going
            // into the quoted literal.
            string strsql =
                string.Format(
                " DECLARE @BelongsCityID VARCHAR(20)='' " +
                " DECLARE @MPurveyCompany TABLE(ID BIGINT) " +
                " SELECT @BelongsCityID=ISNULL(BelongsCityID,'') FROM  System_Department WHERE DepartmentID='{0}' " +
                " IF @BelongsCityID<>'' BEGIN     WITH DEPTS AS(SELECT a.AreaCode,a.AreaName,a.ParentAreaCode FROM System_Area a   with (nolock) WHERE a.AreaCode = @BelongsCityID     UNION ALL SELECT b.AreaCode,b.AreaName,b.ParentAreaCode FROM System_Area b   with (nolock) , DEPTS c   WHERE b.AreaCode = c.ParentAreaCode)     INSERT INTO @MPurveyCompany(ID) " +
                " " +
                " select DISTINCT a.ID " +
                " from CRM_PurveyCompany A " +
                @" 				LEFT JOIN DEPTS B ON 1=1     left join SH_MaterialPurveyCompany sh on sh.PurveyID=A.ID " +
                @" 				WHERE (CHARINDEX(','+ B.AreaCode +',',','+ A.SupplyRangeID +',') > 0 OR ISNULL(A.SupplyRangeID,'')='') AND sh.ID IS NOT NULL " +
                @" 			 END
                ", PublicFuction.CStrToSqlStr(DepartmentID));
            // This CTE has no anchor filter, so materials without ApplyRange keep a row and
            // survive the inner join on tmpTable.
            string strlists =
               @" ;with tmpTable as (select id,ApplyRange=cast(left(ApplyRange,charindex(',',ApplyRange+',')-1) as nvarchar(100)),Split=cast(stuff(ApplyRange+',',1,charindex(',',ApplyRange+','),'') as nvarchar(100)) from SH_Material " +
                " " +
                " union all select id,ApplyRange=cast(left(Split,charindex(',',Split)-1) as nvarchar(100)),Split= cast(stuff(Split,1,charindex(',',Split),'') as nvarchar(100)) from tmpTable where split>'') ";
            // Applies the same supplier ranking and expiry filter as QueryMaterialPurveyPrice, but
            // projects sh.PurveyID only once. The inner join on tmpTable limits rows to materials
            // present in the CTE and exposes tmp.ApplyRange to strWhere.
            string strSql =
                string.Format(
                @"Select distinct a.*,CONVERT(VARCHAR(20),a.CreateDate,120) CreateDateTime,cast(a.AmountLow as float) AmountLowNoDec,a1.ParamValueName UnitName,a2.ParamValueName CostArithmeticName, 
                     b.AncestorName AncestorClassName,b.ClassName,'' as MaterialLeftAmount,cast(a.AmountHigh as float) AmountHighNoDec, 
                     ISNULL(sh.Price,0) PurveyPrice,ISNULL(c.CompanyName,'') CompanyName,sh.PurveyID " +
                @" 
                      From SH_Material a   with (nolock) 
                     Left join System_ParamValue a1   with (nolock) on a.Unit=convert(varchar(20),a1.ParamValueID) and A1.ParamTypeID = 1060
                     Left join System_ParamValue a2   with (nolock) on a.CostArithmetic=convert(varchar(20),a2.ParamValueID) and A2.ParamTypeID = 3050
                     Left Join SH_MaterialClass b   with (nolock) on a.MaterialClassID=b.ID 
                     Left Join (  
SELECT * FROM ( " + 
" SELECT ROW_NUMBER() Over(partition  BY A.MaterialID Order By (CASE WHEN B.GroupName = '集采' THEN 1 WHEN  B.GroupName = '合供' THEN 2 ELSE 3 END ), (CASE WHEN B.GroupName = '集采' THEN A.ID ELSE ISNULL(A.Price,0) END),A.ID) RowIndex, " +
 @" A.* " +
 @"	FROM SH_MaterialPurveyCompany A   with (nolock) 
                     left join CRM_PurveyCompany c   with (nolock) on c.ID=A.PurveyID  
                     LEFT JOIN CRM_PurveyCompanyGroup B   with (nolock) ON C.GroupID = B.GroupID 
INNER JOIN @MPurveyCompany D   ON A.PurveyID=D.ID   " +
@"where convert(varchar(10),ISNULL(ExpiryDate,'1900-01-01'),120)='1900-01-01' or convert(varchar(10),ISNULL(ExpiryDate,GETDATE()),120)>=convert(varchar(10),GETDATE(),120)   )T " +
" ) sh on sh.MaterialID=A.ID  " +
                  @"       left join CRM_PurveyCompany c   with (nolock) on c.ID=sh.PurveyID  
                   inner join tmpTable tmp on tmp.id=a.id
                     Where 1=1 and sh.MaterialID is not null {0} ", strWhere);
            // Here {3} holds the department block followed by the CTE, so @MPurveyCompany is
            // declared and filled before the paged SELECT runs.
            string sqlCustomer = string.Format(@" {3} 
 SELECT * FROM (SELECT ROW_NUMBER() OVER (ORDER BY t.MaterialCode) AS RowIndex, t.* FROM ({0})t)tt WHERE tt.RowIndex BETWEEN {1} and {2} " +
            "\r\n", strSql, startIndex, endIndex, strsql + strlists);
            // The count statement prepends only the CTE. It relies on @MPurveyCompany from earlier
            // in the same batch, which is still in scope because table variables last for the
            // whole batch. This means sqlCustomer must stay ahead of sqlCount in strQry.
            string sqlCount = string.Format(@"{1} SELECT COUNT(1) FROM ({0}) t ", strSql, strlists);

            string strQry = sqlCustomer + sqlCount;
            DataSet ds = new DataSet();
            DataSource.QueryDataSet(strQry, null, ds);
            return ds;
        }

        /// <summary>
        /// 根据ID集合查物料信息
        /// </summary>
        /// <param name="ids">ids格式: 1,2,3,4</param>
        /// <returns></returns>
        public DataTable QueryMaterialByIDs(string ids)
        {
            // Hands the ID list to stored procedure SH_Material_GetByIDs as one parameter. A size
            // of -1 makes it NVARCHAR(MAX), so long lists are not truncated.
            ParameterList plist = new ParameterList();
            plist.addParameter("@IDs", SqlDbType.NVarChar, -1, ids);
            DataTable dt = new DataTable();
            DataSource.RunProc("SH_Material_GetByIDs", plist, dt);
            return dt;
        }

        /// <summary>
        /// 查询物料信息[关联仓库库存]
        /// 返回某个仓库的存在物料，或不存在的物料
        /// </summary>
        /// <param name="strWhere"></param>
        /// <returns></returns>
        public DataTable QueryMaterial(string strWhere, string StoreHouseID)
        {
            // This CTE keeps materials with a NULL ApplyRange, so the inner join below does not
            // drop them.
            string strTwmp = @" ;with tmpTable as (select id,ApplyRange=cast(left(ApplyRange,charindex(',',ApplyRange+',')-1) as nvarchar(100)),Split=cast(stuff(ApplyRange+',',1,charindex(',',ApplyRange+','),'') as nvarchar(100)) from SH_Material " +
                " " +
                " union all select id,ApplyRange=cast(left(Split,charindex(',',Split)-1) as nvarchar(100)),Split= cast(stuff(Split,1,charindex(',',Split),'') as nvarchar(100)) from tmpTable where split>'') ";
            // MaterialLeftAmount is the stock for one storehouse, Amount minus FreezeAmount summed
            // per material, formatted as bracketed text such as "[12.5]". A material with no
            // balance row shows "[0]". Unlike the earlier queries, Unit is matched against
            // ParamValue rather than ParamValueID. StoreHouseID is inlined after conversion with
            // CNullToInt64.
            string strSql =
                @" Select distinct a.*,a1.ParamValueName UnitName,
                b.AncestorName AncestorClassName,b.ClassName,'[' + CONVERT(VARCHAR,convert(FLOAT,ISNULL(c.MaterialLeftAmount,0))) + ']' as MaterialLeftAmount 
                 From SH_Material a   with (nolock) 
                 Left join System_ParamValue a1   with (nolock) on a.Unit=a1.ParamValue and A1.ParamTypeID = 1060
                 Left Join SH_MaterialClass b   with (nolock) on a.MaterialClassID=b.ID 
 inner join tmpTable tmp on tmp.id=a.id 
 left join (SELECT SUM(Amount-FreezeAmount) AS MaterialLeftAmount,MaterialID,StoreHouseID FROM [SH_MaterialBalance]   with (nolock) WHERE StoreHouseID=" + PublicFuction.CNullToInt64(StoreHouseID) + " GROUP BY [MaterialID],StoreHouseID) c on a.ID = c.MaterialID \r\n" +
 @"";

            // strWhere follows on a new line and must start with AND or OR.
            strSql += @" Where 1=1 
" ;
            if (strWhere != null)
            {
                strSql += strWhere;
            }
            strSql += @" Order By A.MaterialCode ";
            DataTable dt = new DataTable();
            DataSource.Query(strTwmp + strSql, null, dt);
            return dt;

        }

        /// <summary>
        /// 分页查询物料信息[关联仓库库存]
        /// </summary>
        /// <param name="startindex"></param>
        /// <param name="endindex"></param>
        /// <returns></returns>
        public DataSet QueryMaterialByPage(string strWhere, string StoreHouseID, int startIndex, int endIndex)
        {
            // Passing showExist 0 returns materials whether or not they have stock in the
            // storehouse.
            return QueryMaterialByPage(strWhere, StoreHouseID, startIndex, endIndex, 0);

        }

        /// <summary>
        /// 分页查询物料信息[关联仓库库存]
        /// </summary>
        /// <param name="startindex"></param>
        /// <param name="endindex"></param>
        /// <returns></returns>
        public DataSet QueryMaterialByPage(string strWhere, string StoreHouseID, int startIndex, int endIndex, int showExist)
        {
            // Numbers rows with ROW_NUMBER in an outer query over the DISTINCT set, so RowIndex
            // counts distinct materials and not joined copies. The format string leaves the
            // subquery open on purpose so that the optional stock filter can be added before it is
            // closed.
            string strSql =
                string.Format(
                @"SELECT ROW_NUMBER() OVER (ORDER BY tt.MaterialCode) AS RowIndex,tt.* from ( select distinct a.*,a1.ParamValueName UnitName,
                     b.AncestorName AncestorClassName,b.ClassName,'[' + CONVERT(VARCHAR,convert(FLOAT,ISNULL(c.MaterialLeftAmount,0))) + ']' as MaterialLeftAmount 
                     From SH_Material a   with (nolock) 
                     Left join System_ParamValue a1   with (nolock) on a.Unit=a1.ParamValue and A1.ParamTypeID = 1060
                     Left Join SH_MaterialClass b   with (nolock) on a.MaterialClassID=b.ID 
                     left join (SELECT SUM(Amount-FreezeAmount) AS MaterialLeftAmount,MaterialID,StoreHouseID FROM [SH_MaterialBalance]   with (nolock) WHERE StoreHouseID={0} 
                     GROUP BY [MaterialID],StoreHouseID) c on a.ID = c.MaterialID 
                    LEFT join tmpTable tmp on tmp.id=a.id
                     Where 1=1 {1} 
                     ", PublicFuction.CNullToInt64(StoreHouseID), strWhere);
            // With showExist 1 only materials whose remaining stock in this storehouse is positive
            // are kept. This must be appended before " )tt" closes the subquery.
            if (showExist == 1)
            {
                strSql += " and c.MaterialLeftAmount>0 \r\n";
            }
            strSql += " )tt";

            // This anchor skips materials with an empty ApplyRange. Since tmpTable is left-joined
            // above, it only affects which tmp.ApplyRange values strWhere can see.
            string strlists =
               @" ;with tmpTable as (select id,ApplyRange=cast(left(ApplyRange,charindex(',',ApplyRange+',')-1) as nvarchar(100)),Split=cast(stuff(ApplyRange+',',1,charindex(',',ApplyRange+','),'') as nvarchar(100)) from SH_Material  where ISNULL(ApplyRange,'')>'' " +
                " " +
                " union all select id,ApplyRange=cast(left(Split,charindex(',',Split)-1) as nvarchar(100)),Split= cast(stuff(Split,1,charindex(',',Split),'') as nvarchar(100)) from tmpTable where ISNULL(split,'')>'') ";
            // RowIndex is already assigned inside strSql, so the window is taken directly from it.
            // The count statement counts the same rows without the window.
            string sqlCustomer = string.Format(@"{3} SELECT * FROM ({0})t WHERE t.RowIndex BETWEEN {1} and {2} " +
            "\r\n", strSql, startIndex, endIndex, strlists);
            string sqlCount = string.Format(@"{1} SELECT COUNT(1) FROM ({0}) t ", strSql, strlists);

            string strQry = sqlCustomer + sqlCount;
            DataSet ds = new DataSet();
            DataSource.QueryDataSet(strQry, null, ds);
            return ds;
        }

        /// <summary>
        /// 查询物料信息[关联仓库库存]
        /// 返回某个仓库的存在物料，或不存在的物料
        /// </summary>
        /// <param name="strWhere"></param>
        /// <returns></returns>
        public DataTable QueryMaterial(string strWhere, string StoreHouseID, int showExist)
        {
            // The supplier tables sh and cp are joined but none of their columns are selected.
            // They repeat a material once per supplier, which DISTINCT collapses, and they let
            // strWhere filter on sh or cp columns. The stock figure uses the same bracketed
            // per-storehouse format as QueryMaterial(strWhere, StoreHouseID).
            string strSql =
                @" Select distinct a.*,a1.ParamValueName UnitName,
                b.AncestorName AncestorClassName,b.ClassName,'[' + CONVERT(VARCHAR,convert(FLOAT,ISNULL(c.MaterialLeftAmount,0))) + ']' as MaterialLeftAmount 
                 From SH_Material a   with (nolock) 
                 Left join System_ParamValue a1   with (nolock) on a.Unit=a1.ParamValue and A1.ParamTypeID = 1060
                 Left Join SH_MaterialClass b  with (nolock)  on a.MaterialClassID=b.ID 
                 left join SH_MaterialPurveyCompany sh   with (nolock) on sh.MaterialID=A.ID 
                 left join CRM_PurveyCompany cp   with (nolock) on cp.ID=sh.PurveyID  
                 left join (SELECT SUM(Amount-FreezeAmount) AS MaterialLeftAmount,MaterialID,StoreHouseID FROM [SH_MaterialBalance]   with (nolock) WHERE StoreHouseID=" + PublicFuction.CNullToInt64(StoreHouseID) + " GROUP BY [MaterialID],StoreHouseID) c on a.ID = c.MaterialID \r\n" +
                @"";


            strSql += @" Where 1=1 
" ;
            // The stock filter is appended before strWhere, so strWhere must still begin with AND
            // or OR.
            if (showExist == 1)
            {
                strSql += " and c.MaterialLeftAmount>0 \r\n";
            }
            if (strWhere != null)
            {
                strSql += strWhere;
            }
            strSql += @" Order By A.MaterialCode ";
            DataTable dt = new DataTable();
            DataSource.Query(strSql, null, dt);
            return dt;

        }

        /// <summary>
        /// 检查物料库存
        /// </summary>
        /// <param name="strWhere"></param>
        /// <param name="StoreHouseID"></param>
        /// <returns>物料余额</returns>
        public string QueryMaterialLeftAmount(string strWhere, string StoreHouseID)
        {
            // Sums Amount minus FreezeAmount per material for one storehouse, leaving out balance
            // rows whose BatchNo belongs to a bill with BusinessFlag '9023'. A balance row whose
            // BatchNo matches no bill is also dropped, because comparing NULL with <> does not
            // evaluate to true.
            string strSql =
                " Select a.*,\n " +
                @"b.ClassName,CAST(ISNULL(c.MaterialLeftAmount,0) AS FLOAT) as MaterialLeftAmount
                        From SH_Material a with (nolock)
                        Left Join SH_MaterialClass b   with(nolock) on a.MaterialClassID = b.ID
                        left join(SELECT SUM(Amount - FreezeAmount) AS MaterialLeftAmount, MaterialID, mb.StoreHouseID FROM SH_MaterialBalance  mb with(nolock)
                        LEFT JOIN dbo.SH_StoreHouseBill shb WITH(NOLOCK) ON shb.BillNo = mb.BatchNo
                         WHERE mb.StoreHouseID = " + PublicFuction.CNullToInt64(StoreHouseID) + @" AND shb.BusinessFlag <> '9023'
                        GROUP BY[MaterialID], mb.StoreHouseID) c on a.ID = c.MaterialID ";


            strSql += " Where 1=1 \r\n";
            if (strWhere != null)
            {
                strSql += strWhere;
            }
            strSql += @" Order By A.MaterialCode ";

            DataTable dt = new DataTable();
            DataSource.Query(strSql, null, dt);


            // Only the first row's value is returned, so strWhere is expected to narrow the result
            // to one material. The float cast drops trailing zeros, so a balance of 3.00 comes
            // back as "3". If no row matches, the method returns "0".
            if (dt != null && dt.Rows.Count > 0)
            {
                return dt.Rows[0]["MaterialLeftAmount"].ToString();
            }
            return "0";
        }

        /// <summary>
        /// 检查物料库存（经过二次仓）
        /// </summary>
        /// <param name="strWhere"></param>
        /// <param name="StoreHouseID"></param>
        /// <returns>物料余额</returns>
        public string QueryMaterialLeftAmountTwiceStoreHouse(string strWhere, string StoreHouseID)
        {
            // This is the mirror image of QueryMaterialLeftAmount: only balance rows whose bill
            // has BusinessFlag '9023' are counted, so the two results split one storehouse's
            // balance between them.
            string strSql =
                string.Format(
                 @" Select a.*,
b.ClassName,CAST(ISNULL(c.MaterialLeftAmount,0) AS FLOAT) as MaterialLeftAmount
From SH_Material a   with (nolock)
Left Join SH_MaterialClass b   with (nolock) on a.MaterialClassID=b.ID
left join (SELECT SUM(Amount-FreezeAmount) AS MaterialLeftAmount,MaterialID,mb.StoreHouseID FROM [SH_MaterialBalance] mb   with (nolock) 
LEFT JOIN dbo.SH_StoreHouseBill shb WITH(NOLOCK) ON shb.BillNo=mb.BatchNo
WHERE mb.StoreHouseID={0} AND shb.BusinessFlag='9023'
GROUP BY [MaterialID],mb.StoreHouseID) c on a.ID = c.MaterialID", PublicFuction.CNullToInt64(StoreHouseID));
            strSql += " Where 1=1 \r\n";
            if (strWhere != null)
            {
                strSql += strWhere;
            }
            strSql += @" Order By A.MaterialCode ";

            DataTable dt = new DataTable();
            DataSource.Query(strSql, null, dt);


            if (dt != null && dt.Rows.Count > 0)
            {
                return dt.Rows[0]["MaterialLeftAmount"].ToString();
            }
            return "0";
        }

        /// <summary>
        /// Returns the remaining stock of one BatchNo in one storehouse for the first material
        /// matched by strWhere, or "0" when nothing matches. BatchNo is escaped and quoted. The
        /// value is not cast to float, so it keeps the column's decimal scale.
        /// </summary>
        public string QueryMaterialLeftAmountWithBatchNo(string strWhere, string StoreHouseID, string BatchNo)
        {
            string strSql =
                " Select a.*,\n " +
                " b.ClassName,ISNULL(c.MaterialLeftAmount,0) as MaterialLeftAmount \n " +
                " From SH_Material a   with (nolock) \n " +
                " Left Join SH_MaterialClass b   with (nolock) on a.MaterialClassID=b.ID \n " +
                " left join (SELECT SUM(Amount-FreezeAmount) AS MaterialLeftAmount,MaterialID,StoreHouseID FROM [SH_MaterialBalance]   with (nolock) WHERE StoreHouseID=" + PublicFuction.CNullToInt64(StoreHouseID) + " AND BatchNo='" + PublicFuction.CStrToSqlStr(BatchNo) + "' GROUP BY [MaterialID],StoreHouseID,BatchNo) c on a.ID = c.MaterialID \r\n";

            strSql += " Where 1=1 \r\n";
            if (strWhere != null)
            {
                strSql += strWhere;
            }
            strSql += @" Order By A.MaterialCode ";
            DataTable dt = new DataTable();

            DataSource.Query(strSql, null, dt);

            if (dt != null && dt.Rows.Count > 0)
            {
                return dt.Rows[0]["MaterialLeftAmount"].ToString();
            }
            return "0";
        }

        /// <summary>
        /// 查询物料批次库存余额
        /// </summary>
        /// <param name="MaterialCode"></param>
        /// <returns></returns>
        public DataTable QueryMaterialLeftWithBatchNo(string MaterialCode, string StoreHouseID, string BatchNo)
        {
            // Returns the batch stock for one material code in one storehouse, with every value
            // passed as a parameter. LeftBalance is the summed balance of the batch minus the
            // balance already held on unchecked bills (isCheck=0) with the listed business flags
            // for the same batch, material code and storehouse. A NULL FreezeAmount counts as 0
            // here.
            string strSql =
                " Select a.*,\n " +
                " b.ClassName,ISNULL(c.MaterialLeftAmount,0) as MaterialLeftAmount,c.LeftBalance \n " +
                " From SH_Material a   with (nolock) \n " +
                " Left Join SH_MaterialClass b   with (nolock) on a.MaterialClassID=b.ID \n " +
                @" left join (SELECT SUM(Amount-isnull(FreezeAmount,0)) AS MaterialLeftAmount,MaterialID,StoreHouseID, 
               isnull(sum(balance),0)-(select isnull(sum(balance),0) from SH_StoreHouseBillDetail a    with (nolock) 
               left join SH_StoreHouseBill b   with (nolock)  on a.storeHouseBillID=b.ID  left join SH_Material c   with (nolock) on a.MaterialID=c.ID  
            WHERE    a.BatchNo=@BatchNo    and c.MaterialCode=@MaterialCode  AND b.StoreHouseID=@StoreHouseID 
                   and b.businessFlag in(9005,9006,9007,9008,9010,9016,9017,9024)  and b.isCheck=0		   )  
as LeftBalance 
FROM [SH_MaterialBalance]   with (nolock) WHERE StoreHouseID=@StoreHouseID AND BatchNo=@BatchNo GROUP BY [MaterialID],StoreHouseID,BatchNo) c on a.ID = c.MaterialID " + "\r\n";

            strSql += " Where 1=1 \r\n";
            // The material code is the only filter, so more than one row can come back only if
            // codes repeat in SH_Material.
            strSql += " and a.MaterialCode=@MaterialCode";
            strSql += @" Order By A.MaterialCode ";
            // Null arguments are sent as empty strings, which match no row rather than raising an
            // error.
            ParameterList plist = new ParameterList();
            plist.addParameter("@StoreHouseID", StoreHouseID ?? "");
            plist.addParameter("@MaterialCode", MaterialCode ?? "");
            plist.addParameter("@BatchNo", BatchNo ?? "");
            DataTable dt = new DataTable();

            DataSource.Query(strSql, plist, dt);

            return dt;
        }


        /// <summary>
        /// 查询物料供应商价格信息
        /// 根据客户更改，直接根据当前批次信息查询
        /// </summary>
        /// <param name="strWhere"></param>
        /// <returns></returns>
        public DataTable QueryMaterialLeftWithBatchNo2(string MaterialCode, string StoreHouseID, string BatchNo, string fromDetialID)
        {
            // If fromDetialID parses to a positive long, the query targets that single bill-detail
            // row. Otherwise the lookup uses storehouse, material code and batch.
            long detailId = 0;
            long.TryParse(fromDetialID, out detailId);

            // Works out what remains of one inbound detail row for quantity, balance and untaxed
            // amount. Remaining equals original, minus outgoing usage from bills whose flag is a
            // debit subject under parent 90 (excluding '9015') with IsCheck at most 2, plus
            // red-entry reversals from flag '9011', plus returns on checked return records.
            // Example: amount 10, used 4, reversed 1, returned 2 gives 9. Missing parts count as 0
            // through ISNULL.
            string strSql = string.Format(@"SELECT
                            a.Amount-ISNULL(ot.UseAmount,0)+ISNULL(a2.RedAmount,0) + ISNULL(cktk.tkAmount,0) AS MaterialLeftAmount,
                            a.Balance-ISNULL(ot.UseBalance,0)+ISNULL(a2.RedBalance,0) + ISNULL(cktk.tkBalance,0) AS LeftBalance,
                            a.NoTaxAmount-ISNULL(ot.UseNoTaxAmount,0)+ISNULL(a2.RedNoTaxAmount,0) + ISNULL(cktk.tkNoTaxAmount,0) AS LeftNoTaxAmount
                            FROM SH_StoreHouseBillDetail a WITH(NOLOCK) 
                            LEFT JOIN SH_StoreHouseBill b WITH(NOLOCK) ON a.StoreHouseBillID=b.ID
                            LEFT JOIN SH_Material sm WITH(NOLOCK) ON a.MaterialID = sm.ID
                            LEFT JOIN (    
	                            SELECT SUM(m.Amount) RedAmount,SUM(m.Balance) RedBalance,SUM(m.NoTaxAmount) RedNoTaxAmount,m.BackflushDetailId from SH_StoreHouseBillDetail m  WITH(NOLOCK)
	                            JOIN SH_StoreHouseBill n   WITH(NOLOCK)on m.StoreHouseBillID=n.ID 
	                            WHERE n.BusinessFlag in ('9011')--红字入库的（去抵消）
	                            GROUP BY BackflushDetailId 
                            ) a2 ON a.ID=a2.BackflushDetailId   
                            LEFT JOIN ( ---出库 
	                            SELECT oa.FromDetialID,ISNULL(SUM(oa.Amount),0) AS UseAmount,ISNULL(SUM(oa.Balance),0) AS UseBalance,ISNULL(SUM(oa.NoTaxAmount),0) AS UseNoTaxAmount
	                            FROM SH_StoreHouseBillDetail oa WITH(NOLOCK) 
	                            LEFT JOIN SH_StoreHouseBill ob WITH(NOLOCK)  ON oa.StoreHouseBillID=ob.ID
	                            LEFT JOIN Wygl_Charge_SysSubject oc WITH(NOLOCK)  ON ob.BusinessFlag = oc.SubjectCode AND oc.ParentID=90
	                            WHERE BusinessFlag!='9015' AND oc.IsDebit=1 
	                            AND ISNULL(IsCheck,0)<=2   GROUP BY FromDetialID 
                            ) ot  ON  a.ID=ot.FromDetialID 
                            LEFT JOIN (SELECT sshbd.FromDetialID,SUM(a.Amount) AS tkAmount,SUM(a.Balance) AS tkBalance,SUM(a.NoTaxAmount) AS tkNoTaxAmount 
                                FROM SH_Material_Returned_Detail a  WITH(NOLOCK) 
	                            LEFT JOIN SH_StoreHouseBillDetail sshbd WITH(NOLOCK)  ON a.StoreHouseBillDetailID = sshbd.ID 
	                            LEFT JOIN SH_Material_Returned b WITH(NOLOCK)  ON a.ReturnedID = b.ID WHERE b.IsCheck=1  GROUP BY sshbd.FromDetialID
                            ) cktk ON a.id = cktk.FromDetialID 
                            WHERE 1=1 ");
            ParameterList plist = null;
            if (detailId > 0)
            {
                // fromDetialID is inlined as-is. It has already passed long.TryParse with a
                // positive result, so it is a number. plist stays null on this path.
                strSql += " AND a.ID=" + fromDetialID + "";
            }
            else
            {
                // The fallback path can match several detail rows of the same batch, giving one
                // result row per inbound detail.
                plist = new ParameterList();
                plist.addParameter("@StoreHouseID", StoreHouseID ?? "");
                plist.addParameter("@MaterialCode", MaterialCode ?? "");
                plist.addParameter("@BatchNo", BatchNo ?? "");
                strSql += " AND b.StoreHouseID=@StoreHouseID AND sm.MaterialCode=@MaterialCode AND a.BatchNo=@BatchNo ";
            }


            DataTable dt = new DataTable();
            DataSource.Query(strSql, plist, dt);
            return dt;
        }

        /// <summary>
        /// 检查物料编码是否重复
        /// </summary>
        /// <param name="MaterialCode"></param>
        /// <returns></returns>
        private Boolean IsExistBillNo(string MaterialCode)
        {
            // Returns true when any material already has this exact code. No ID is excluded, so it
            // only suits inserts.
            string strQry = "SELECT 1 FROM SH_Material A  with (nolock)  WHERE  A.MaterialCode=@MaterialCode \n";
            ParameterList plist = new ParameterList();
            plist.addParameter("@MaterialCode", MaterialCode ?? "");

            DataTable dt = new DataTable();
            DataSource.Query(strQry, plist, dt);
            if (dt.Rows.Count > 0)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// 检查物料条形码是否重复
        /// </summary>
        /// <param name="MaterialBarCode"></param>
        /// <returns></returns>
        private Boolean IsExistBarCode(string MaterialBarCode, string ID)
        {
            // An empty bar code skips the check and counts as unique. The row being edited is
            // excluded through A.ID <> @ID, and add passes "" for ID.
            if (MaterialBarCode != "")
            {
                string strQry = "SELECT 1 FROM SH_Material A  with (nolock)  WHERE  A.MaterialBarCode=@MaterialBarCode and A.ID <> @ID \n";
                ParameterList plist = new ParameterList();
                plist.addParameter("@MaterialBarCode", MaterialBarCode ?? "");
                plist.addParameter("@ID", ID ?? "");

                DataTable dt = new DataTable();
                DataSource.Query(strQry, plist, dt);
                if (dt.Rows.Count > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 检查物料名称是否重复
        /// </summary>
        /// <param name="MaterialName"></param>
        /// <returns></returns>
        private Boolean IsExistMaterialName(string MaterialID, string MaterialName, string Spec, string brand)
        {
            // Matches on the exact name. When the system parameter read as ("30502020", "3")
            // converts to 1, Spec and Brand must also match. The material's own ID is always
            // excluded, so add passes "0".
            string strQry = "SELECT 1 FROM SH_Material A  with (nolock)  WHERE  A.MaterialName=@MaterialName \n";
            ParameterList plist = new ParameterList();
            plist.addParameter("@MaterialName", MaterialName ?? "");
            SystemParamValue sysParamVal = new SystemParamValue();
            if (PublicFuction.CNullToInt(sysParamVal.getParamValue("30502020", "3")) == 1)
            {
                strQry += " AND A.Spec=@Spec AND A.Brand=@Brand";
                plist.addParameter("@Spec", Spec ?? "");
                plist.addParameter("@Brand", brand ?? "");
            }
            strQry += " AND A.ID<>@MaterialID ";
            plist.addParameter("@MaterialID", MaterialID ?? "");
            DataTable dt = new DataTable();
            DataSource.Query(strQry, plist, dt);
            if (dt.Rows.Count > 0)
            {
                return true;
            }
            return false;
        }




        /// <summary>
        /// 取最大物料编码
        /// </summary>
        /// <returns></returns>
        public static string GetNewMaterialCode(string MaterialClassID)
        {
            // Finds the next code for a material class from System_CodeRole type '305015'. The
            // prefix defaults to empty and the numeric width to 4, and the class code defaults to
            // '0000'. MaterialClassID is sent as a BIGINT parameter.
            ParameterList plist = new ParameterList();
            plist.addParameter("@MaterialClassID", System.Data.SqlDbType.BigInt, 8, MaterialClassID);
            string sqlString = "declare @Prefix varchar(50),@Length int,@MaxMaterialCodeID BIGINT \n";
            sqlString += " select @Prefix=Prefix,@Length=Length from System_CodeRole WITH(NOLOCK) where CodeTypeID = '305015' \n ";
            sqlString += " SELECT @Prefix=ISNULL(@Prefix,'') ";
            sqlString += " if @Length is null set @Length=4 ";
            // The numeric suffix is the text after the last prefix, found by reversing the code.
            // For a one-character prefix this finds its last occurrence. Example with prefix "."
            // and class code "0101": "0101.0007" reversed is "7000.1010", '.' is at position 5,
            // the first 4 characters "7000" reversed give 7, and the next code is "0101" + "." +
            // right-padded "0008". Only codes containing the prefix with a numeric suffix take
            // part. An empty prefix matches no code, so numbering starts at 0001.
            sqlString +=
                @" declare @Code nvarchar(50) 
  select @Code=b.Code from SH_MaterialClass b with (nolock) where b.ID=@MaterialClassID 
  set @Code=ISNULL(@Code,'0000') 
  SELECT @MaxMaterialCodeID=MAX(convert(bigint,REVERSE(SUBSTRING(REVERSE(A.MaterialCode),1,CHARINDEX(@Prefix,REVERSE(A.MaterialCode)) - 1))))
  FROM SH_Material a with (nolock) where a.MaterialClassID=@MaterialClassID and charindex(@Prefix,A.MaterialCode)>0
  and ISNUMERIC(REVERSE(SUBSTRING(REVERSE(A.MaterialCode),1,CHARINDEX(@Prefix,REVERSE(A.MaterialCode)) - 1)))>0
  SELECT @Code+ @Prefix + right('0000000000'+ CONVERT(varchar(10),(isnull(@MaxMaterialCodeID,0)+1)),@Length) as  MaxMaterialCode";

            DataTable dt = new DataTable();
            DataSource.Query(sqlString, plist, dt);
            // A missing row or a NULL result falls back to "0000.0001".
            if (dt.Rows.Count > 0 && !(dt.Rows[0]["MaxMaterialCode"] is DBNull))
            {
                return dt.Rows[0]["MaxMaterialCode"].ToString();
            }
            else
            {
                return "0000.0001";
            }
        }

        /// <summary>
        /// 取最大物料编码
        /// </summary>
        /// <param name="MaterialClassID">物料分类ID</param>
        /// <returns></returns>
        public static string GetNewMaterialCodeWhenPrefixIsZero(string MaterialClassID)
        {
            // Unlike GetNewMaterialCode, the suffix is taken from exactly one character after the
            // class code to the end, and the next number is not padded. Example with class code
            // "0101": "0101.12" starts at position 1+4+1=6, which gives 12, so the next code is
            // "0101" + prefix + "13". The prefix is not wrapped in ISNULL, so when no code role
            // row exists the concatenation is NULL and the method returns "".
            ParameterList plist = new ParameterList();
            plist.addParameter("@MaterialClassID", System.Data.SqlDbType.BigInt, 8, MaterialClassID);
            string sqlString = @"
                        DECLARE @Prefix varchar(50),@Length int,@MaxMaterialCodeID BIGINT
select @Prefix=Prefix,@Length=Length from System_CodeRole WITH(NOLOCK) where CodeTypeID = '305015'
if @Length is null set @Length=4 
declare @Code nvarchar(50)
select @Code=b.Code from SH_MaterialClass b with (nolock) where b.ID=@MaterialClassID
SET @Code=ISNULL(@Code,'0000')
SELECT @MaxMaterialCodeID=MAX(convert(bigint,(SUBSTRING(A.MaterialCode,CHARINDEX(@Code,A.MaterialCode)+LEN(@Code)+1,LEN(A.MaterialCode)))))
FROM SH_Material a with (nolock) where a.MaterialClassID=@MaterialClassID and charindex(@Prefix,A.MaterialCode)>0
and ISNUMERIC(SUBSTRING(A.MaterialCode,CHARINDEX(@Code,A.MaterialCode)+LEN(@Code)+1,LEN(A.MaterialCode)))>0
SELECT @Code+ @Prefix + CONVERT(varchar(10),(isnull(@MaxMaterialCodeID,0)+1)) as  MaxMaterialCode
                        ";
            DataTable dt = new DataTable();
            DataSource.Query(sqlString, plist, dt);
            if (dt.Rows.Count > 0 && !(dt.Rows[0]["MaxMaterialCode"] is DBNull))
            {
                return dt.Rows[0]["MaxMaterialCode"].ToString();
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// 取最大物料编码
        /// </summary>
        /// <param name="MaterialClassID">物料分类ID</param>
        /// <returns></returns>
        public static string GetNewMaterialCodeWithMaterialClassCode(string MaterialClassID)
        {
            // The code role prefix may contain the placeholder {MaterialClassID}, which is
            // replaced by the class code. Existing codes are stripped of every occurrence of that
            // prefix, and only remainders made entirely of digits count, as checked by PATINDEX
            // for a non-digit. Example: template "WZ{MaterialClassID}-" with class "01" gives
            // "WZ01-", and "WZ01-000012" yields 12, so the next code is "WZ01-000013" at the
            // default width of 6.
            ParameterList plist = new ParameterList();
            plist.addParameter("@MaterialClassID", MaterialClassID);
            string sqlString = "declare @Prefix varchar(50),@Length int,@MaxMaterialCodeID BIGINT \n";
            sqlString += " select @Prefix=Prefix,@Length=Length from System_CodeRole WITH(NOLOCK) where CodeTypeID = '305015' \n ";
            sqlString += " SELECT @Prefix=ISNULL(@Prefix,'') ";
            sqlString += " if @Length is null set @Length=6 ";
            sqlString +=
                @" declare @Code nvarchar(50) 
  select @Code=b.Code from SH_MaterialClass b with (nolock) where b.ID=@MaterialClassID 
  set @Code=ISNULL(@Code,'0000') " +
  @"  SELECT @Prefix=replace(@Prefix,'{MaterialClassID}',@Code)  " +
  @"  SELECT @MaxMaterialCodeID=MAX(convert(bigint,replace(A.MaterialCode,@Prefix,''))) " +
  @"FROM SH_Material a with (nolock)  where a.MaterialClassID=@MaterialClassID and PATINDEX('%[^0-9]%', REVERSE(replace(A.MaterialCode,@Prefix,'')))=0 " +
  @"  SELECT  @Prefix + right('0000000000'+ CONVERT(varchar(10),(isnull(@MaxMaterialCodeID,0)+1)),@Length) as  MaxMaterialCode";

            DataTable dt = new DataTable();
            DataSource.Query(sqlString, plist, dt);
            // A NULL result falls back to "0000.0001".
            if (dt.Rows.Count > 0 && !(dt.Rows[0]["MaxMaterialCode"] is DBNull))
            {
                return dt.Rows[0]["MaxMaterialCode"].ToString();
            }
            else
            {
                return "0000.0001";
            }
        }

        /// <summary>
        /// 取最大物料编码
        /// </summary>
        /// <param name="MaterialClassID">物料分类ID</param>
        /// <returns></returns>
        public static string GetECommerceMaterialCode(string MaterialClassID)
        {
            // Follows the same algorithm as GetNewMaterialCodeWithMaterialClassCode, but reads
            // code role type '30501505' and falls back to "DS0000.0001".
            ParameterList plist = new ParameterList();
            plist.addParameter("@MaterialClassID", MaterialClassID);
            string sqlString = "declare @Prefix varchar(50),@Length int,@MaxMaterialCodeID BIGINT \n";
            sqlString += " select @Prefix=Prefix,@Length=Length from System_CodeRole WITH(NOLOCK) where CodeTypeID = '30501505' \n ";
            sqlString += " SELECT @Prefix=ISNULL(@Prefix,'') ";
            sqlString += " if @Length is null set @Length=6 ";
            sqlString +=
                @" declare @Code nvarchar(50) 
  select @Code=b.Code from SH_MaterialClass b with (nolock) where b.ID=@MaterialClassID 
  set @Code=ISNULL(@Code,'0000') " +
  @"  SELECT @Prefix=replace(@Prefix,'{MaterialClassID}',@Code)  " +
  @"  SELECT @MaxMaterialCodeID=MAX(convert(bigint,replace(A.MaterialCode,@Prefix,''))) " +
  @"FROM SH_Material a with (nolock)  where a.MaterialClassID=@MaterialClassID and PATINDEX('%[^0-9]%', REVERSE(replace(A.MaterialCode,@Prefix,'')))=0 " +
  @"  SELECT  @Prefix + right('0000000000'+ CONVERT(varchar(10),(isnull(@MaxMaterialCodeID,0)+1)),@Length) as  MaxMaterialCode";

            DataTable dt = new DataTable();
            DataSource.Query(sqlString, plist, dt);
            if (dt.Rows.Count > 0 && !(dt.Rows[0]["MaxMaterialCode"] is DBNull))
            {
                return dt.Rows[0]["MaxMaterialCode"].ToString();
            }
            else
            {
                return "DS0000.0001";
            }
        }

        /// <summary>
        /// 添加数据
        /// </summary>
        /// <returns></returns>
        public int add(string MaterialCode, bool IsManuCode, string MaterialName, string MaterialClassID, string Spec, string Unit, string CostArithmetic, string RefPrice, string MaterialType, string CreateUserID, string UpdateUserID, string Remark, string AmountLow, string MaterialBarCode, string FileID, string brand, string package, string minorder)
        {
            // The bar-code check returns -1000 and the duplicate-code check returns -3, and both
            // run before any parameter is added. Otherwise the result of submit is returned. These
            // parameters accumulate on the instance's shared Parameters list.
            if (IsExistBarCode(MaterialBarCode, ""))
            {
                return -1000;
            }
            if (IsExistBillNo(MaterialCode))
            {
                return -3;
            }
            this.Parameters.addParameter("@MaterialCode", MaterialCode);
            this.Parameters.addParameter("@MaterialName", MaterialName);
            this.Parameters.addParameter("@MaterialClassID", MaterialClassID);

            // Empty or null optional fields are sent as null parameters and not as empty strings.
            if ((Spec != null) && (!Spec.Equals("")))
            {
                this.Parameters.addParameter("@Spec", Spec);
            }
            else
            {
                this.Parameters.addParameter("@Spec", null);
            }

            if ((Unit != null) && (!Unit.Equals("")))
            {
                this.Parameters.addParameter("@Unit", Unit);
            }
            else
            {
                this.Parameters.addParameter("@Unit", null);
            }

            if ((CostArithmetic != null) && (!CostArithmetic.Equals("")))
            {
                this.Parameters.addParameter("@CostArithmetic", CostArithmetic);
            }
            else
            {
                this.Parameters.addParameter("@CostArithmetic", null);
            }
            if ((MaterialType != null) && (!MaterialType.Equals("")))
            {
                this.Parameters.addParameter("@MaterialType", MaterialType);
            }
            else
            {
                this.Parameters.addParameter("@MaterialType", null);
            }
            if ((RefPrice != null) && (!RefPrice.Equals("")))
            {
                this.Parameters.addParameter("@RefPrice", RefPrice);
            }
            else
            {
                this.Parameters.addParameter("@RefPrice", null);
            }

            // An empty minimum stock is stored as "0".
            if (!string.IsNullOrEmpty(AmountLow))
            {
                this.Parameters.addParameter("@AmountLow", AmountLow);
            }
            else
            {
                this.Parameters.addParameter("@AmountLow", "0");
            }
            // Package and MinOrder are added only when they have a value, so otherwise they are
            // left out of the parameter list entirely.
            if (!string.IsNullOrEmpty(package))
            {
                this.Parameters.addParameter("@Package", package);
            }
            if (!string.IsNullOrEmpty(minorder))
            {
                this.Parameters.addParameter("@MinOrder", minorder);
            }
            this.Parameters.addParameter("@CreateUserID", CreateUserID);
            this.Parameters.addParameter("@UpdateUserID", UpdateUserID);
            this.Parameters.addParameter("@MaterialBarCode", MaterialBarCode);
            this.Parameters.addParameter("@FileID", FileID);
            this.Parameters.addParameter("@Brand", brand);
            // Remark is added only when it is not null, so an empty string is still written.
            if (Remark != null) this.Parameters.addParameter("@Remark", Remark);
            return this.submit(OperatorType.INSERT, LoggerType.add);
        }

        /// <summary>
        /// 更新
        /// </summary>
        /// <returns></returns>
        public int update(string ID, string MaterialCode, string MaterialName, string MaterialClassID, string Spec, string Unit, string CostArithmetic, string RefPrice, string MaterialType, string UpdateUserID, string UpdateDate, string Remark, string AmountLow, string MaterialBarCode, string FileID, string Brand, string package, string minorder)
        {
            // Checks only the bar code, excluding this ID. The material code and name are not
            // re-checked on update.
            if (IsExistBarCode(MaterialBarCode, ID))
            {
                return -1000;
            }
            this.Parameters.addParameter("@MaterialCode", MaterialCode);
            this.Parameters.addParameter("@MaterialName", MaterialName);
            this.Parameters.addParameter("@MaterialClassID", MaterialClassID);

            if ((Spec != null) && (!Spec.Equals("")))
            {
                this.Parameters.addParameter("@Spec", Spec);
            }
            else
            {
                this.Parameters.addParameter("@Spec", null);
            }

            if ((Unit != null) && (!Unit.Equals("")))
            {
                this.Parameters.addParameter("@Unit", Unit);
            }
            else
            {
                this.Parameters.addParameter("@Unit", null);
            }

            if ((CostArithmetic != null) && (!CostArithmetic.Equals("")))
            {
                this.Parameters.addParameter("@CostArithmetic", CostArithmetic);
            }
            else
            {
                this.Parameters.addParameter("@CostArithmetic", null);
            }
            if ((MaterialType != null) && (!MaterialType.Equals("")))
            {
                this.Parameters.addParameter("@MaterialType", MaterialType);
            }
            else
            {
                this.Parameters.addParameter("@MaterialType", null);
            }
            if ((RefPrice != null) && (!RefPrice.Equals("")))
            {
                this.Parameters.addParameter("@RefPrice", RefPrice);
            }
            else
            {
                this.Parameters.addParameter("@RefPrice", null);
            }
            if (!string.IsNullOrEmpty(AmountLow))
            {
                this.Parameters.addParameter("@AmountLow", AmountLow);
            }
            else
            {
                this.Parameters.addParameter("@AmountLow", "0");
            }
            if (!string.IsNullOrEmpty(package))
            {
                this.Parameters.addParameter("@Package", package);
            }
            if (!string.IsNullOrEmpty(minorder))
            {
                this.Parameters.addParameter("@MinOrder", minorder);
            }

            this.Parameters.addParameter("@UpdateUserID", UpdateUserID);
            this.Parameters.addParameter("@UpdateDate", UpdateDate);
            this.Parameters.addParameter("@MaterialBarCode", MaterialBarCode);
            this.Parameters.addParameter("@FileID", FileID);
            this.Parameters.addParameter("@Brand", Brand);
            if (Remark != null) this.Parameters.addParameter("@Remark", Remark);
            // The target row is chosen by ID converted with CNullToInt64, so the condition is
            // always numeric text.
            this.Parameters.addConditions("AND", "ID=" + PublicFuction.CNullToInt64(ID));
            return this.submit(OperatorType.UPDATE, LoggerType.add);
        }

        /// <summary>
        /// 删除数据
        /// </summary>
        /// <returns></returns>
        public int delete(string ID)
        {
            // Rebuilds the comma list from numbers only. Each piece is trimmed of spaces and
            // single quotes and converted with CNullToInt64, so "5, '7'" becomes "5,7".
            ID = string.Join(",", (ID ?? "").Split(',').Select(s => PublicFuction.CNullToInt64(s.Trim(' ', '\'')).ToString()).ToArray());
            // Counts the matching rows before and after the DELETE. The difference, returned from
            // the first cell, is the number of rows actually removed, for example 2 found and 0
            // left gives 2.
            string sqlString = " declare @count int " +
           " Select @count= Count(*) From SH_Material   with (nolock) Where ID IN( " + ID + ") \n" +
                              " Delete SH_Material Where  ID IN( " + ID + ") \n ";
            sqlString += " Select @count=@count-Count(*)  From SH_Material Where ID IN( " + ID + ") \n";
            sqlString += " SELECT @count";
            DataTable dt = new DataTable();
            DataSource.Query(sqlString, null, dt);
            return PublicFuction.CNullToInt(dt.Rows[0][0]);

        }

        /// <summary>
        /// 检查物料余额
        /// </summary>
        /// <param name="strWhere"></param>
        /// <returns>物料余额</returns>
        public string QueryMaterialLeftAmountByApply(string strWhere, string deparmentID)
        {
            // deparmentID is expected to be a list already joined with "','". Each piece is
            // escaped with CStrToSqlStr and the list is rejoined, so "D1','D2" becomes IN
            // ('D1','D2') in the query.
            deparmentID = string.Join("','", (deparmentID ?? "").Split(new[] { "','" }, StringSplitOptions.None).Select(s => PublicFuction.CStrToSqlStr(s)).ToArray());
            // Sums the remaining stock across every storehouse that belongs to the given
            // departments. The WHERE on e.DepartmentID discards balance rows whose storehouse has
            // no match, even though the join is written as LEFT.
            string strSql =
                " Select a.*,\r\n " +
                " b.ClassName,CAST(ISNULL(c.MaterialLeftAmount,0) AS FLOAT) as MaterialLeftAmount \r\n" +
                " From SH_Material a   with (nolock) \r\n " +
                " Left Join SH_MaterialClass b   with (nolock) on a.MaterialClassID=b.ID \r\n " +
                @" left join ( 
    SELECT SUM(Amount-FreezeAmount) AS MaterialLeftAmount,MaterialID FROM SH_MaterialBalance d   with (nolock) 
    LEFT JOIN dbo.SH_StoreHouse e ON d.StoreHouseID = e.ID  
    WHERE e.DepartmentID IN ('" + deparmentID + @"')  
    GROUP BY d.MaterialID 
 ) c on a.ID = c.MaterialID 
" ;
            strSql += @" Where 1=1 
" ;
            if (strWhere != null)
            {
                strSql += strWhere;
            }
            strSql += @" Order By A.MaterialCode ";

            DataTable dt = new DataTable();
            DataSource.Query(strSql, null, dt);

            if (dt != null && dt.Rows.Count > 0)
            {
                return dt.Rows[0]["MaterialLeftAmount"].ToString();
            }
            return "0";

        }
        /// <summary>
        /// 添加数据
        /// </summary>
        /// <returns></returns>
        public int add(string MaterialCode, bool IsManuCode, string MaterialName, string MaterialClassID, string Spec, string Unit, string CostArithmetic, string RefPrice, string MaterialType, string CreateUserID, string UpdateUserID, string Remark, string AmountLow, string MaterialBarCode, string FileID, string brand, string package, string minorder, string[] PurveyPrice, string AmountHigh, string IsDisable, string MaterialCategory, string ApplyRange, out long MaterialID)
        {
            // Delegates with an empty ECommerceID.
            return add(MaterialCode, IsManuCode, MaterialName, MaterialClassID, Spec, Unit, CostArithmetic, RefPrice, MaterialType, CreateUserID, UpdateUserID, Remark, AmountLow, MaterialBarCode, FileID, brand, package, minorder, PurveyPrice, AmountHigh, IsDisable, MaterialCategory, ApplyRange, "", out MaterialID);
        }



        /// <summary>
        /// 添加数据
        /// </summary>
        /// <returns></returns>
        public int add(string MaterialCode, bool IsManuCode, string MaterialName, string MaterialClassID, string Spec, string Unit, string CostArithmetic, string RefPrice, string MaterialType, string CreateUserID, string UpdateUserID, string Remark, string AmountLow, string MaterialBarCode, string FileID, string brand, string package, string minorder, string[] PurveyPrice, string AmountHigh, string IsDisable, string MaterialCategory, string ApplyRange, string ECommerceID,out long MaterialID)
        {
            // MaterialID is set to 0 up front so that every early return leaves it defined.
            MaterialID = 0;
            int retVal = 0;
            if (IsExistBarCode(MaterialBarCode, ""))
            {
                return -1000;
            }
            if (IsExistBillNo(MaterialCode))
            {
                return -3;
            }
            // The name check runs only when SystemCompany reports CompanyID 129, and a duplicate
            // returns -5. Passing "0" as the ID excludes nothing real.
            if ((new SystemCompany().CompanyID == 129) && IsExistMaterialName("0", MaterialName, Spec, brand))
            {
                return -5;
            }
            // An empty bar code takes the material code, so the stored bar code is never empty.
            // The duplicate bar-code check above has already run on the original empty value.
            if (string.IsNullOrEmpty(MaterialBarCode))
            {
                MaterialBarCode = MaterialCode;
            }

            SystemParamValue sysParamVal = new SystemParamValue();
            int materialCheck = 1;
            // The new row's ischeck is 0 when parameter "3050201535" (default "1") converts to 1,
            // and 1 otherwise.
            if (PublicFuction.CNullToInt(sysParamVal.getParamValue("3050201535", "1")) == 1)
            {
                materialCheck = 0;
            }

            // Text fields go through CStrToSqlStr inside quotes, while numeric fields go through
            // SqlNumber. An empty AmountLow or AmountHigh becomes 0, and IsDisable and
            // MaterialCategory are passed to SqlNumber as given.
            string strsql = @"INSERT INTO dbo.SH_Material( MaterialCode ,MaterialName ,MaterialClassID ,Spec ,Unit ,CostArithmetic ,RefPrice ,
                      CreateUserID ,UpdateUserID ,Remark ,AmountLow ,MaterialType ,
                      MaterialBarCode ,FileID ,Brand ,Package ,MinOrder,AmountHigh,IsDisable,ischeck,MaterialCategory,ApplyRange,ECommerceID) 
                    VALUES('" + PublicFuction.CStrToSqlStr(MaterialCode) + "','" + PublicFuction.CStrToSqlStr(MaterialName) + "','" + PublicFuction.CStrToSqlStr(MaterialClassID) + "','" + PublicFuction.CStrToSqlStr(Spec) + "','" + PublicFuction.CStrToSqlStr(Unit) + "','" + PublicFuction.CStrToSqlStr(CostArithmetic) + "','" + PublicFuction.CStrToSqlStr(RefPrice) + "','" + PublicFuction.CStrToSqlStr(CreateUserID) + "','" + PublicFuction.CStrToSqlStr(UpdateUserID) + "','" + PublicFuction.CStrToSqlStr(Remark) + "'," + (string.IsNullOrEmpty(AmountLow) ? "0" : SqlNumber(AmountLow)) + ",'" + PublicFuction.CStrToSqlStr(MaterialType) + "','" + PublicFuction.CStrToSqlStr(MaterialBarCode) + "','" + PublicFuction.CStrToSqlStr(FileID) + "','" + PublicFuction.CStrToSqlStr(brand) + "','" + PublicFuction.CStrToSqlStr(package) + "','" + PublicFuction.CStrToSqlStr(minorder) + "'," + (string.IsNullOrEmpty(AmountHigh) ? "0" : SqlNumber(AmountHigh)) + "," + SqlNumber(IsDisable) + "," + materialCheck + "," + SqlNumber(MaterialCategory) + ",";

            // An empty ApplyRange is stored as NULL rather than '', which the CTE queries treat as
            // a single NULL element.
            if (string.IsNullOrEmpty(ApplyRange))
            {
                strsql += "NULL,'" + PublicFuction.CStrToSqlStr(ECommerceID) + "')";
            }
            else
            {
                strsql += "'" + PublicFuction.CStrToSqlStr(ApplyRange) + "','" + PublicFuction.CStrToSqlStr(ECommerceID) + "')";
            }

            strsql += "declare @MaterialID bigint \r\n";
            string strsqls = "";
            // The new ID is read back by MaterialCode, which relies on the duplicate-code check
            // above. Each PurveyPrice entry must have the form purveyId&expiryDate&price. An entry
            // with fewer than three parts throws IndexOutOfRangeException in C# before any SQL
            // runs.
            if (PurveyPrice != null)
            {
                strsqls = strsqls + " SELECT @MaterialID=ID FROM Sh_Material WHERE MaterialCode='" + PublicFuction.CStrToSqlStr(MaterialCode) + "'";
                foreach (string price in PurveyPrice)
                {
                    // The expiry date is normalized to yyyy-MM-dd through CNullToDate, and the
                    // price is written through SqlNumber.
                    string purveyId = price.Split('&')[0];
                    string expiryDate = PublicFuction.CNullToDate(price.Split('&')[1], "yyyy-MM-dd");
                    string strprice = price.Split('&')[2];
                    strsqls = strsqls + " INSERT INTO SH_MaterialPurveyCompany(PurveyID,MaterialID,Price,ExpiryDate) " +
                    " VALUES('" + PublicFuction.CStrToSqlStr(purveyId) + "',@MaterialID," + SqlNumber(strprice) + ",'" + PublicFuction.CStrToSqlStr(expiryDate) + "')";
                }
            }
            strsql += strsqls;
            strsql += " SELECT ID FROM Sh_Material WITH(NOLOCK) WHERE MaterialCode='" + PublicFuction.CStrToSqlStr(MaterialCode) + "'";
            // The material insert, the supplier rows and the final SELECT all run in one
            // transaction. If a supplier insert fails, the material row is rolled back as well.
            strsql = "BEGIN TRANSACTION \r\n" + strsql + @" 
                COMMIT TRANSACTION";
            // The CATCH block rolls back any open transaction and re-raises the message at
            // severity 16, so the failure reaches DataSource as an error.
            strsql = "BEGIN TRY \r\n" + strsql + " \r\nEND TRY BEGIN CATCH IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION DECLARE @ErrorMessage NVARCHAR(4000) SET @ErrorMessage = ERROR_MESSAGE() RAISERROR(@ErrorMessage, 16, 1) END CATCH";
            DataTable dt = new DataTable();
            BelleRia.Base.ReturnCode result = DataSource.Query(strsql, null, dt);
            retVal = result.Code;
            // MaterialID is filled only on a positive return code and when the final SELECT
            // produced a row. Otherwise it stays 0.
            if (retVal > 0 && dt != null && dt.Rows.Count > 0)
            {
                MaterialID = PublicFuction.CNullToInt64(dt.Rows[0][0]);
            }

            return retVal;
        }

        /// <summary>
        /// 更新
        /// </summary>
        /// <returns></returns>
        public int Update(string ID, string MaterialCode, bool IsManuCode, string MaterialName, string MaterialClassID, string Spec, string Unit, string CostArithmetic, string RefPrice, string MaterialType, string CreateUserID, string UpdateUserID, string Remark, string AmountLow, string MaterialBarCode, string FileID, string brand, string package, string minorder, string[] PurveyPrice, string AmountHigh, string IsDisable, string MaterialCategory, string ApplyRange)
        {
            // Runs the bar-code check (-1000) and, for CompanyID 129, the name check (-5), both
            // excluding this ID. An empty bar code falls back to the material code, as in add.
            int retVal = 0;
            if (IsExistBarCode(MaterialBarCode, ID))
            {
                return -1000;
            }
            if ((new SystemCompany().CompanyID == 129) && IsExistMaterialName(ID, MaterialName, Spec, brand))
            {
                return -5;
            }
            if (string.IsNullOrEmpty(MaterialBarCode))
            {
                MaterialBarCode = MaterialCode;
            }
            // Name, Spec and Remark are put into the UPDATE text without CStrToSqlStr, so each
            // ASCII apostrophe is replaced with a typographic one to keep the quoted literal
            // intact.
            MaterialName = MaterialName.Replace("'", "’");
            Spec = Spec.Replace("'", "’");
            Remark = Remark.Replace("'", "’");

            string sqlString = "";

            string IsCheck = string.Empty;
            SystemParamValue sysParamVal = new SystemParamValue();
            // When parameter ("30502020", "6") converts to 1, the update also resets ischeck to 0.
            // The fragment ends in a comma so it can sit in front of AmountHigh.
            if (PublicFuction.CNullToInt(sysParamVal.getParamValue("30502020", "6")) == 1)
            {
                IsCheck = "ischeck = 0,";
            }
            // UpdateDate comes from the application server's clock at call time, not from the
            // database.
            sqlString += "Update SH_Material set MaterialCode='" + PublicFuction.CStrToSqlStr(MaterialCode) + "',MaterialName='" + MaterialName + "',MaterialClassID='" + PublicFuction.CStrToSqlStr(MaterialClassID) + "',Spec='" + Spec +
                    "',Unit='" + PublicFuction.CStrToSqlStr(Unit) + "',CostArithmetic='" + PublicFuction.CStrToSqlStr(CostArithmetic) + "',RefPrice='" + PublicFuction.CStrToSqlStr(RefPrice) + "',CreateUserID='" + PublicFuction.CStrToSqlStr(CreateUserID) + "',UpdateUserID='" +
                    PublicFuction.CStrToSqlStr(UpdateUserID) + "',UpdateDate='" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "',Remark='" + Remark + "',AmountLow=" + (string.IsNullOrEmpty(AmountLow) ? "0" : SqlNumber(AmountLow)) + ",MaterialType='" + PublicFuction.CStrToSqlStr(MaterialType) + "',MaterialBarCode='" + PublicFuction.CStrToSqlStr(MaterialBarCode) +
                    "',FileID='" + PublicFuction.CStrToSqlStr(FileID) + "',Brand='" + PublicFuction.CStrToSqlStr(brand) + "',Package='" + PublicFuction.CStrToSqlStr(package) + "',MinOrder='" + PublicFuction.CStrToSqlStr(minorder) + "',MaterialCategory='" + PublicFuction.CStrToSqlStr(MaterialCategory) + "'";
            if (string.IsNullOrEmpty(ApplyRange))
            {
                sqlString += ",ApplyRange=null";
            }
            else
            {
                sqlString += ",ApplyRange='" + PublicFuction.CStrToSqlStr(ApplyRange) + "'";
            }
            sqlString += "," + IsCheck + "AmountHigh=" + (string.IsNullOrEmpty(AmountHigh) ? "0" : SqlNumber(AmountHigh)) + ", IsDisable=" + SqlNumber(IsDisable) + "  where ID='" + PublicFuction.CStrToSqlStr(ID) + "'";
            // Every existing supplier price row for the material is deleted and then rebuilt from
            // PurveyPrice. A null PurveyPrice therefore leaves the material with no supplier rows.
            sqlString += " DELETE FROM SH_MaterialPurveyCompany WHERE MaterialID = '" + PublicFuction.CStrToSqlStr(ID) + "' \r\n";
            string strsqls = "";
            if (PurveyPrice != null)
            {
                foreach (string price in PurveyPrice)
                {
                    string purveyId = price.Split('&')[0];
                    string expiryDate = PublicFuction.CNullToDate(price.Split('&')[1], "yyyy-MM-dd");
                    string strprice = price.Split('&')[2];
                    strsqls = strsqls + " INSERT INTO SH_MaterialPurveyCompany(PurveyID,MaterialID,Price,ExpiryDate) " +
                    " VALUES('" + PublicFuction.CStrToSqlStr(purveyId) + "'," + SqlNumber(ID) + "," + SqlNumber(strprice) + ",'" + PublicFuction.CStrToSqlStr(expiryDate) + "')";
                }
            }
            sqlString += strsqls;
            // The update, the delete and the reinserts commit or roll back together, with the same
            // TRY/CATCH wrapper as add. The return value is the Code from Execute.
            sqlString = "BEGIN TRANSACTION \r\n" + sqlString + @" 
                COMMIT TRANSACTION";
            sqlString = "BEGIN TRY \r\n" + sqlString + " \r\nEND TRY BEGIN CATCH IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION DECLARE @ErrorMessage NVARCHAR(4000) SET @ErrorMessage = ERROR_MESSAGE() RAISERROR(@ErrorMessage, 16, 1) END CATCH";
            retVal = DataSource.Execute(sqlString, null).Code;
            return retVal;
        }



        /// <summary>
        /// 取物料供应商供应价
        /// </summary>
        /// <param name="strWhere"></param>
        /// <returns></returns>
        public DataTable QueryMaterialPurvey(string strWhere)
        {
            // Returns supplier price rows together with the supplier name and material code,
            // filtered by strWhere and ordered by material code.
            string strSql =
                @" Select a.*,b.CompanyName as PurveyCompanyName,c.MaterialCode 
                 From SH_MaterialPurveyCompany a   with (nolock) 
                 left join CRM_PurveyCompany b   with (nolock) on b.ID = a.PurveyID 
                 left join SH_Material c   with (nolock) on a.MaterialID = c.ID 
" ;

            strSql += @" Where 1=1 
" ;
            if (strWhere != null)
            {
                strSql += strWhere;
            }
            strSql += @" Order By c.MaterialCode ";

            DataTable dt = new DataTable();
            DataSource.Query(strSql, null, dt);
            return dt;
        }

        /// <summary>
        /// 取物料供应商供应价
        /// </summary>
        /// <param name="MaterialCode"></param>
        /// <returns></returns>
        public string QueryMaterialPurveyPrice(string MaterialCode, string CompanyName, string IsDepCity)
        {
            string strSql = "";
            if (IsDepCity == "1")
            {
                strSql =
                @" Select a.*,d.CompanyName as PurveyCompanyName,  cast(case when isnull(d.ID,0) > 0 then d.Price else 0 end as decimal(18,2)) As Price 
                 From SH_Material  a   with (nolock) 
                 left join ( 
                         SELECT c.*,b.CompanyName FROM SH_MaterialPurveyCompany c  with (nolock)  
                         left join CRM_PurveyCompany b   with (nolock) on b.ID = C.PurveyID 
                         WHERE B.CompanyName = @CompanyName" +
                @")d ON d.MaterialID = A.ID  
 where 1=1 and A.MaterialCode = @MaterialCode ";
            }
            else
            {
                strSql =
                @" Select a.*,d.CompanyName as PurveyCompanyName,  cast(case when isnull(d.ID,0) > 0 then d.Price else 0 end as decimal(18,2)) As Price 
                 From SH_Material  a   with (nolock) 
                 left join ( 
                         SELECT c.*,b.CompanyName FROM SH_MaterialPurveyCompany c   with (nolock) 
                         left join CRM_PurveyCompany b   with (nolock) on b.ID = C.PurveyID 
                         WHERE B.CompanyName = @CompanyName" +
                @")d ON d.MaterialID = A.ID  
 where 1=1 and A.MaterialCode = @MaterialCode ";
            }

            // Looks up the material by code and left-joins the prices of the supplier with exactly
            // that company name. A material without such a supplier row gets price 0, cast to
            // decimal(18,2).
            strSql += @" Order By a.MaterialCode ";
            ParameterList plist = new ParameterList();
            plist.addParameter("@CompanyName", CompanyName ?? "");
            plist.addParameter("@MaterialCode", MaterialCode ?? "");
            DataTable dt = new DataTable();
            DataSource.Query(strSql, plist, dt);

            // Only the first row's price is returned, and "0" is returned when the material code
            // does not exist.
            string result = "0";
            if (dt.Rows.Count > 0)
            {
                result = dt.Rows[0]["price"].ToString();
            }
            return result;
        }

        /// <summary>
        /// Sums remaining stock across all storehouses. SUM over no rows yields NULL, which is
        /// passed through CNullToStr.
        /// </summary>
        public string QueryMaterialLeftAmount(string MaterialID)
        {
            string strSql =
                " SELECT SUM(Amount-FreezeAmount) AS MaterialLeftAmount FROM [SH_MaterialBalance]   with (nolock)  where MaterialID=@MaterialID";
            ParameterList plist = new ParameterList();
            plist.addParameter("@MaterialID", MaterialID ?? "");
            DataTable dt = new DataTable();
            DataSource.Query(strSql, plist, dt);
            if (dt.Rows.Count > 0)
            {
                return PublicFuction.CNullToStr(dt.Rows[0][0]);
            }
            return "0";
        }

        public string QueryStoreHouseBillOut(string MaterialID)
        {
            // Returns the BillNo of the first unchecked bill (IsCheck=0) with one of the listed
            // business flags that includes this material, or "" when there is none.
            string strSql =
                " select a.BillNo from  SH_StoreHouseBillDetail d   with (nolock) ,  SH_StoreHouseBill a   with (nolock) where d.StoreHouseBillID=a.ID " +
                " and  d.MaterialID=@MaterialID  and a.IsCheck=0   and  (a.BusinessFlag='9001' OR a.BusinessFlag='9002' OR a.BusinessFlag='9003'    OR a.BusinessFlag='9004' OR a.BusinessFlag='9011' OR a.BusinessFlag='9012'    OR a.BusinessFlag='9020' OR a.BusinessFlag='9021' ) ";
            ParameterList plist = new ParameterList();
            plist.addParameter("@MaterialID", MaterialID ?? "");
            DataTable dt = new DataTable();
            DataSource.Query(strSql, plist, dt);
            if (dt.Rows.Count > 0)
            {
                return PublicFuction.CNullToStr(dt.Rows[0][0]);
            }
            return "";
        }

        /// <summary>
        /// 生成物料条形码
        /// </summary>
        /// <param name="materialBarCode">物料条码</param>
        /// <returns>物料条码</returns>
        public string GenerateMaterialQRCode(string materialBarCode)
        {
            // An empty path selects the default bar-code folder.
            return GenerateMaterialQRCode(materialBarCode, "");
        }

        /// <summary>
        /// 生成物料条形码
        /// </summary>
        /// <param name="materialBarCode">物料条码</param>
        /// <param name="QR_PATH">保存路径</param>
        /// <returns>物料条码</returns>
        public string GenerateMaterialQRCode(string materialBarCode, string QR_PATH)
        {
            // QR_PATH is treated as relative to the application base directory, and a leading
            // slash is trimmed so that Path.Combine does not treat it as rooted.
            if (QR_PATH.Equals(""))
            {
                QR_PATH = "/upload/BarCode/Material/";
            }
            // The folder is created when missing. The file name is appended directly to the folder
            // path, so a caller-supplied path needs a trailing slash.
            string appDataPath = System.IO.Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, QR_PATH.TrimStart('/'));
            DirectoryInfo picDir = new DirectoryInfo(appDataPath);
            if (!picDir.Exists)
            {
                picDir.Create();
            }

            BarCode barCodeObj = new BarCode();

            System.Drawing.Image image = null;
            // The image is saved as <barcode>.jpg, so generating again for the same bar code
            // overwrites the previous file.
            string savePath = appDataPath + string.Format("{0}.jpg", materialBarCode);

            // Encodes the bar code as Code 128 and saves it as JPEG. The method returns the bar
            // code text, not the file path.
            image = barCodeObj.EncodeCODE128(materialBarCode);
            image.Save(savePath, ImageFormat.Jpeg);

            return materialBarCode;
        }

        /// <summary>
        /// 生成物料二维码
        /// </summary>
        /// <param name="materialBarCode">物料条码</param>
        /// <param name="savePath">保存路径</param>
        /// <param name="codeType">码类型：1二维码，0一维码</param>
        /// <returns>物料二维码</returns>
        public string GenerateMaterialQRCode(string materialBarCode, string savePath, int codeType)
        {
            // codeType 1 writes a QR code, and any other value falls back to the Code 128
            // overload.
            if (codeType == 1)
            {
                if (string.IsNullOrWhiteSpace(savePath))
                {
                    savePath = "upload/QrCode/Material/";
                }
                // The default QR folder has no leading slash because it is combined with the
                // application base directory as-is.
                string appDataPath = System.IO.Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, savePath);
                DirectoryInfo picDir = new DirectoryInfo(appDataPath);
                if (!picDir.Exists)
                {
                    picDir.Create();
                }

                string savePath2 = appDataPath + string.Format("{0}.jpg", materialBarCode);
                QRCodeLib.QRCodeEncoder qrCodeEncoder = new QRCodeLib.QRCodeEncoder();
                qrCodeEncoder.EncodeAndSave(materialBarCode, savePath2);
                // Unlike the bar-code overload, this branch returns the full saved file path.
                return savePath2;
            }
            else
            {
                // The bar-code overload returns the bar code text and not a path.
                return GenerateMaterialQRCode(materialBarCode, savePath);
            }
        }

        /// <summary>
        /// 将通用供应商价格列表转换为Dto
        /// </summary>
        /// <param name="purveyPrices">purveyID(string)+"&"+expiryDate(string)+"&"+price(decimal)格式的字符串列表</param>
        /// <returns></returns>
        public IEnumerable<MaterialPurveyCompanyDto> ParsePurveyPrices(IEnumerable<string> purveyPrices)
        {
            // This is an iterator, so nothing is parsed and no exception is raised until the
            // caller enumerates it. A null input yields an empty sequence.
            if (purveyPrices != null)
            {
                foreach (var p in purveyPrices)
                {
                    var priceData = p.Split('&');
                    // Each entry must split on '&' into exactly three parts. Any other count
                    // throws during enumeration.
                    if (priceData.Length != 3)
                        throw new Exception("供应商价格信息格式有误");

                    int purveyID;
                    // An unparsable PurveyID or price silently becomes 0, because the TryParse
                    // results are not checked.
                    int.TryParse(priceData[0], out purveyID);

                    decimal price;
                    decimal.TryParse(priceData[2], out price);

                    var mpd = new MaterialPurveyCompanyDto
                    {
                        PurveyID = purveyID,
                        Price = price
                    };

                    DateTime expiryDate;
                    // ExpiryDate is set only when the middle part parses as a date with the
                    // current culture. Otherwise it keeps the DTO's default.
                    if (DateTime.TryParse(priceData[1], out expiryDate))
                    {
                        mpd.ExpiryDate = expiryDate;
                    }
                    

                    // One DTO is yielded per input entry, in input order.
                    yield return mpd;
                }
            }
        }


        /// <summary>
        /// 添加物料(京东)
        /// </summary>
        /// <param name="MaterialCode"></param>
        /// <param name="MaterialName"></param>
        /// <param name="MaterialClassID"></param>
        /// <param name="Spec"></param>
        /// <param name="Unit"></param>
        /// <param name="RefPrice"></param>
        /// <param name="CreateUserID"></param>
        /// <param name="UpdateUserID"></param>
        /// <param name="MaterialBarCode"></param>
        /// <param name="brand"></param>
        /// <param name="Lifnr"></param>
        /// <param name="SupplierFlag"></param>
        /// <param name="OtherMaterialCode"></param>
        /// <param name="imgURL"></param>
        /// <returns></returns>
        public int addForJD(string MaterialCode, string MaterialName, string MaterialClassID, string Spec, string Unit, string RefPrice, string CreateUserID, string UpdateUserID, string MaterialBarCode, string brand, string Lifnr, string SupplierFlag, string OtherMaterialCode, string imgURL)
        {
            // Runs the same bar-code (-1000) and code (-3) checks as add, and fills an empty bar
            // code with the material code. There is no name check and no ischeck setting from
            // system parameters.
            int retVal = 0;
            if (IsExistBarCode(MaterialBarCode, ""))
            {
                return -1000;
            }
            if (IsExistBillNo(MaterialCode))
            {
                return -3;
            }
            if (string.IsNullOrEmpty(MaterialBarCode))
            {
                MaterialBarCode = MaterialCode;
            }
            int materialCheck = 1;
            string strsql = "";
            // The unit arrives as a display name and is resolved to its ParamValue code through
            // System_ParamValue type 1060. If no name matches, @Unit stays NULL and the material
            // is stored without a unit.
            strsql += " declare @UnitName varchar(50),@Unit varchar(50),@PurveyCompanyID bigint \r\n";
            strsql = strsql + " select @UnitName='" + PublicFuction.CStrToSqlStr(Unit) + "'";
            strsql += " select @Unit=ParamValue from System_ParamValue WITH(NOLOCK) where ParamTypeID = '1060' and paramValueName=@UnitName";
            // Fixed values fill the fields this insert does not receive: CostArithmetic 1, Remark
            // and FileID NULL, AmountLow and MaterialType 0, Package and MinOrder '0.00',
            // AmountHigh and IsDisable 0, and ischeck 1.
            strsql += @" INSERT INTO dbo.SH_Material( MaterialCode ,MaterialName ,MaterialClassID ,Spec ,Unit ,CostArithmetic ,RefPrice ,
                      CreateUserID ,UpdateUserID ,Remark ,AmountLow ,MaterialType ,
                      MaterialBarCode ,FileID ,Brand ,Package ,MinOrder,AmountHigh,IsDisable,ischeck,OtherMaterialCode,SupplierFlag,FileURL) 
                    VALUES('" + PublicFuction.CStrToSqlStr(MaterialCode) + "','" + PublicFuction.CStrToSqlStr(MaterialName) + "','" + PublicFuction.CStrToSqlStr(MaterialClassID) + "','" + PublicFuction.CStrToSqlStr(Spec) + "',@Unit,1,'" + PublicFuction.CStrToSqlStr(RefPrice) + "','" + PublicFuction.CStrToSqlStr(CreateUserID) + "','" + PublicFuction.CStrToSqlStr(UpdateUserID) + "',NULL,0,0,'" + PublicFuction.CStrToSqlStr(MaterialBarCode) + "',NULL,'" + PublicFuction.CStrToSqlStr(brand) + "','0.00','0.00',0,0," + materialCheck + ",'" + PublicFuction.CStrToSqlStr(OtherMaterialCode) + "','" + PublicFuction.CStrToSqlStr(SupplierFlag) + "','" + PublicFuction.CStrToSqlStr(imgURL) + "')";
            strsql += "declare @MaterialID bigint \r\n";
            string strsqls = "";

            strsqls = strsqls + " SELECT @MaterialID=ID FROM Sh_Material WHERE MaterialCode='" + PublicFuction.CStrToSqlStr(MaterialCode) + "'";
            // The supplier is found by its Lifnr value. If none matches, @PurveyCompanyID is NULL
            // and that NULL goes into the price row's PurveyID.
            strsqls = strsqls + " SELECT @PurveyCompanyID=ID FROM dbo.CRM_PurveyCompany WITH(NOLOCK) WHERE Lifnr='" + PublicFuction.CStrToSqlStr(Lifnr) + "'";
            // A single price row is written using RefPrice and an empty ExpiryDate literal, all
            // within the same transaction as the material insert.
            strsqls = strsqls + " INSERT INTO SH_MaterialPurveyCompany(PurveyID,MaterialID,Price,ExpiryDate) " + " VALUES(@PurveyCompanyID,@MaterialID," + SqlNumber(RefPrice) + ",'')";


            strsql += strsqls;
            strsql = "BEGIN TRANSACTION \r\n" + strsql + @" 
                COMMIT TRANSACTION";
            strsql = "BEGIN TRY \r\n" + strsql + " \r\nEND TRY BEGIN CATCH IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION DECLARE @ErrorMessage NVARCHAR(4000) SET @ErrorMessage = ERROR_MESSAGE() RAISERROR(@ErrorMessage, 16, 1) END CATCH";
            retVal = DataSource.Execute(strsql, null).Code;
            return retVal;
        }
        /// <summary>
        /// 查询物料信息[关联仓库库存]
        /// 返回某个仓库的存在物料，或不存在的物料
        /// </summary>
        /// <param name="strWhere"></param>
        /// <returns></returns>
        public DataSet NewQueryMaterialByPage(string strWhere, string StoreHouseID, int startIndex, int endIndex, int showExist)
        {
            // Lists materials for one storehouse without the ApplyRange CTE and without DISTINCT,
            // with the stock shown in the bracketed text format.
            string strSql = @" SELECT a.*,a1.ParamValueName UnitName,'[' + CONVERT(VARCHAR,convert(FLOAT,ISNULL(c.MaterialLeftAmount,0))) + ']' as MaterialLeftAmount 
                     FROM SH_Material a WITH(NOLOCK) 
                     LEFT JOIN System_ParamValue a1 WITH(NOLOCK) on a.Unit=a1.ParamValue and A1.ParamTypeID = '1060' ";

            // Only balance rows with a positive remainder are summed. With showExist 1 the INNER
            // JOIN keeps only materials that have such stock, while LEFT JOIN keeps every material
            // and shows "[0]" where none exists.
            strSql += (showExist == 1 ? " INNER" : " LEFT") + " JOIN (SELECT SUM(Amount-FreezeAmount) AS MaterialLeftAmount,MaterialID,StoreHouseID FROM SH_MaterialBalance WITH(NOLOCK) WHERE StoreHouseID=" + BelleRia.Base.PublicFuction.CNullToInt64(StoreHouseID) + " AND Amount-FreezeAmount > 0 GROUP BY MaterialID,StoreHouseID) c on a.ID = c.MaterialID ";
            // strWhere is appended even when it is null, which C# concatenation treats as empty.
            strSql += " WHERE 1=1 " + strWhere;

            // Pages by MaterialCode with 1-based inclusive bounds, and the count statement returns
            // the total row count as the second table.
            string sqlCustomer = string.Format(@" SELECT * FROM (SELECT ROW_NUMBER() OVER(ORDER BY tt.MaterialCode) AS RowIndex, tt.* from({0})tt)t WHERE t.RowIndex BETWEEN {1} and {2} " +
            "\r\n", strSql, startIndex, endIndex);
            string sqlCount = string.Format(@" SELECT COUNT(1) FROM ({0}) t ", strSql);

            string strQry = sqlCustomer + sqlCount;
            DataSet ds = new DataSet();
            DataSource.QueryDataSet(strQry, null, ds);
            return ds;
        }
    }
}
