/*
 * Reads cost-check items from SH_MaterialCostCheckItem, each joined with its class's ClassName and
 * filtered by a caller-supplied condition.
 */
using BelleRia;
using BelleRia.Base;
using System.Data;

namespace WyglClass.StoreHouse
{
	/// <summary>
	/// MaterialCostCheckItem 的摘要说明。
	/// </summary>
	public class MaterialCostCheckItem:BusinessBase
	{
		
		public MaterialCostCheckItem():base("SH_MaterialCostCheckItem")
		{
		}
		
        public DataTable QueryMaterialCostCheckItem(string strWhere)
        {
            // The left join keeps items whose ClassID matches no class; their ClassName is null.
            string strSql = @" Select a.*,
 b.ClassName 
 From SH_MaterialCostCheckItem a   with (nolock) 
 Left Join SH_MaterialCostCheckItemClass b   with (nolock) on a.ClassID=b.ID 
";
            strSql += " Where 1=1 ";
            // The condition follows "Where 1=1 ", so it must begin with "AND". Null applies no
            // filter.
            if (strWhere != null)
            {
                strSql += strWhere;
            }
            // Results are sorted by ItemCode.
            strSql += " Order By A.ItemCode ";
            DataTable tmpTble = new DataTable();
            DataSource.Query(strSql, null, tmpTble);
            return tmpTble;
        }

    }
}
