/*
 * Supports the SH_MaterialCostCheckItemClass tree. It renders a MaterialCostCheckClassItem subtree
 * into a list control, reads a single class row by ID, and suggests the next sibling OrderID.
 */
using BelleRia;
using BelleRia.Base;
using System.Data;
using System.Web.UI.WebControls;

namespace WyglClass.StoreHouse
{
	/// <summary>
	/// MaterialCostCheckClass 的摘要说明。
	/// </summary>
	public class MaterialCostCheckClass:BusinessBase
	{
		
		/// <summary>
		/// Binds the base to SH_MaterialCostCheckItemClass, which findItem reads through TableName.
		/// </summary>
		public MaterialCostCheckClass():base("SH_MaterialCostCheckItemClass")
		{
		}
		
		/// <summary>
		/// Appends iItem's descendants in pre-order, each child before its own subtree. The text is
		/// "(Code)ClassName", with "--" per layer below 1, and the value is the class ID.
		/// </summary>
		public void addTree(ListControl ddlTmp,MaterialCostCheckClassItem iItem)
		{
			for(int i=0;i<iItem.Childs.Length;i++)
			{
				ListItem lt=new ListItem();
				if(iItem.Childs[i].LayerID==1)
				{
					lt.Text="("+iItem.Childs[i].Code+")"+ iItem.Childs[i].ClassName;
				}
				else
				{
					string temp="";
					// Runs LayerID-1 times: a layer-3 class gets "----".
					for(int t=2;t<=iItem.Childs[i].LayerID;t++)
					{
						temp+="--";
					}
					lt.Text=temp+"("+iItem.Childs[i].Code+")"+iItem.Childs[i].ClassName;
				}
				lt.Value=iItem.Childs[i].ID.ToString();
				ddlTmp.Items.Add(lt);
				addTree(ddlTmp,iItem.Childs[i]);
			}
		}

		public DataTable findItem(string ID)
		{
            // Returns the matching row, or an empty table; a null ID is bound as "".
            string strSql = " SELECT * From " + TableName + "    with (nolock) Where ID = @ID";
			ParameterList pa = new ParameterList();
			pa.addParameter("@ID",SqlDbType.VarChar,50,ID ?? "");
			DataTable rtTable = new DataTable();
			DataSource.Query(strSql,pa, rtTable);
			return rtTable;
		}
		/// <summary>
		/// Returns the largest OrderID among ParentID's children plus one, as a string. For
		/// siblings with 1, 2 and 5 it returns "6". With no children, or if the query does not
		/// return exactly one row, it returns "1".
		/// </summary>
		public string GetMaxOrderID(string ParentID)
		{
            string strSql = @" declare @MaxOrderID int 
 select @MaxOrderID = max(OrderID) from SH_MaterialCostCheckItemClass   with (nolock) where ParentID=@ParentID 
 select @MaxOrderID = isnull(@MaxOrderID,0)+1 
 select @MaxOrderID as MaxOrderID 
";
			ParameterList pa = new ParameterList();
			pa.addParameter("@ParentID",SqlDbType.VarChar,50,ParentID ?? "");
			DataTable rtTable = new DataTable();
			DataSource.Query(strSql,pa, rtTable);
			string strMaxOrderID = "1";
			if(rtTable != null && rtTable.Rows.Count==1)
			{
				strMaxOrderID = rtTable.Rows[0]["MaxOrderID"].ToString();
			}
			return strMaxOrderID;
		}

    }
}
