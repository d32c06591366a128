/*
 * Maintains the SH_MaterialClass tree of material classes and feeds it to web list controls.
 * Inserts and edits derive each class's LayerID, AncestorID path and AncestorName from its parent
 * row, fetched with findItem, then queue values in the inherited Parameters list and call submit.
 * Deletion runs one T-SQL batch that gathers the whole subtree and refuses to delete if any
 * material points into it. BandSelect loads a MaterialClassTree and flattens it depth-first
 * through addTree. The remaining methods run reads, counts and sibling-name or code uniqueness
 * checks against the same table, mostly through QueryMaterialClass.
 */
using System;
using System.Collections.Generic;
using BelleRia;
using BelleRia.Base;
using System.Data;
using System.Web.UI.WebControls;
using System.Collections;
using BelleRia.Ado;

namespace WyglClass.StoreHouse
{
	/// <summary>
	/// MaterialClass 的摘要说明。
	/// </summary>
	public class MaterialClass:BusinessBase
	{
        /// <summary>
        /// Parameter type ID that LoadBusinnessLines passes to SystemParamType.getValues to fetch
        /// the business-line options.
        /// </summary>
        public const string BusinessLineTypeId = "30501005";
        
        /// <summary>
        /// Binds the base to table SH_MaterialClass, which findItem reads back through TableName.
        /// </summary>
        public MaterialClass():base("SH_MaterialClass")
        {
		}
		
		/// <summary>
		/// Inserts a class under ParentID. A null, empty or "0" ParentID makes it a layer-1 class.
		/// The Code, OrderID and Remark parameters are queued only when non-null. The return value
		/// is whatever submit returns for the insert.
		/// </summary>
		public int add(string Code,string Name,string ParentID,string OrderID,string CreateUserID,string UpdateUserID,string Remark,string businessLineType,string budgetSubjects)
		{
			DataTable tmpTable;
			string tmpLayerID,tmpAncestorID,tmpAncestorName;
			// A parent must exist here: an empty result from findItem makes Rows[0] throw.
			if(ParentID!=null && !ParentID.Equals("") && !ParentID.Equals("0") )
			{
				tmpTable=findItem(ParentID);
				// The new class sits one layer below its parent; a parent at layer 2 gives "3".
				tmpLayerID=(PublicFuction.CNullToInt(tmpTable.Rows[0]["LayerID"])+1).ToString();
				// A parent at layer 1 or deeper lends its own path. A parent at layer 0 starts a
				// fresh path "|" and contributes no name prefix.
				tmpAncestorID=PublicFuction.CNullToInt(tmpTable.Rows[0]["LayerID"])>=1?tmpTable.Rows[0]["AncestorID"].ToString():"|";
				tmpAncestorName=PublicFuction.CNullToInt(tmpTable.Rows[0]["LayerID"])>=1?tmpTable.Rows[0]["AncestorName"].ToString()+"->":"";
				// Appends the parent's ID: a layer-1 parent with AncestorID "|0|" and ID 5 gives
				// "|0|5|".
				tmpAncestorID=tmpAncestorID+tmpTable.Rows[0]["ID"].ToString()+"|";
				// A parent AncestorName "Tools" and Name "Hammers" give "Tools->Hammers".
				tmpAncestorName+=Name;
				Parameters.addParameter("@ParentID",ParentID);
				Parameters.addParameter("@AncestorID",tmpAncestorID);
				Parameters.addParameter("@AncestorName",tmpAncestorName);
				}
			else
			{
				// Top-level classes get layer 1, the path "|0|" and their own name as the full
				// name.
				tmpLayerID="1";
				tmpAncestorID="|0|";
				tmpAncestorName=Name;
				Parameters.addParameter("@ParentID","0");
				Parameters.addParameter("@AncestorID",tmpAncestorID);
				Parameters.addParameter("@AncestorName",tmpAncestorName);
			}
			if(Code!=null)
			{
				this.Parameters.addParameter("@Code",Code);
			}
			this.Parameters.addParameter("@ClassName",Name);
			if(OrderID!=null)
			{
				this.Parameters.addParameter("@OrderID",OrderID);
			}
			this.Parameters.addParameter("@CreateUserID",CreateUserID);
			this.Parameters.addParameter("@UpdateUserID",UpdateUserID);
            this.Parameters.addParameter("@BusinessLineType", businessLineType);
            this.Parameters.addParameter("@BudgetSubjects", budgetSubjects);
			if(Remark!=null)
			{
				this.Parameters.addParameter("@Remark",Remark);
			}
			// Sent last and for both branches, so a top-level class always carries "1".
			this.Parameters.addParameter("@layerID",tmpLayerID);
			return submit(OperatorType.insert);

		}
		/// <summary>
		/// Deletes the class and all its descendants unless a material still belongs to any of
		/// them. The outcome is shown through PopMsg, and rtn.Code from the query is returned.
		/// </summary>
		public int delete(long Id)
		{
			// The loop runs once per layer from the class's layer up to the deepest layer in the
			// table. Each pass adds the children of every ID collected so far. For a layer-2 class
			// with a deepest layer of 4, three passes reach layers 3 and 4. The batch returns a
			// message row only when materials block the delete.
			string strSql = @" 
declare @curlayer int 
declare @maxlayer int
select @curlayer=ISNULL(LayerID,0)  from SH_MaterialClass where  id=@ID
select @maxlayer=ISNULL(max(LayerID),0)  from SH_MaterialClass
Create Table #Temp1
(
    ID bigint 
) 
Insert Into  #temp1  
select ID  from SH_MaterialClass where  ID=@ID

while @curlayer<=@maxlayer
begin
    insert into #temp1 select ID from SH_MaterialClass where ParentID in(select ID from #temp1)
    select @curlayer=@curlayer+1
end

if exists(select 1 from SH_Material where MaterialClassID in(select ID from #temp1))
begin
    select '该物资分类下已经存在物资，无法删除！'    
end
else
begin
    delete SH_MaterialClass where ID in (select ID from #temp1)
    DROP Table #temp1
end";
			ParameterList pa = new ParameterList();
			pa.addParameter("@ID",SqlDbType.BigInt,8,Id);
			DataTable dt=new DataTable();
			// Success is judged on rtn.Code greater than 0. A positive code alone is not enough:
			// the batch may still have refused the delete, which is checked next.
			ReturnCode rtn=DataSource.Query(strSql,pa,dt);
			if(rtn.Code>0)
			{
				string strInfo="";
				// With no returned row strInfo stays empty, so an empty string means the subtree
				// was deleted.
				if(dt.Rows.Count>0)
					strInfo=dt.Rows[0][0].ToString();
				if(strInfo.Length==0)
				{
					PublicFuction.PopMsg("处理成功!");
				}
				else
				{
					PublicFuction.PopMsg("处理失败!"+strInfo);
				}
			}
			else
			{
				PublicFuction.PopMsg("处理失败!"+rtn.Message);
			}
			return rtn.Code;

		}
		

		/// <summary>
		/// Rewrites a class's code, name, order, remark, business line and budget subjects, and
		/// recomputes its AncestorName. LayerID and AncestorID are not sent.
		/// </summary>
		public int update(string Code,string Name,string ParentID,string OrderID,string UpdateUserId,string UpdateDate,string Remark,string id,string businessLineType,string budgetSubjects)
		{
			// The caller's ParentID is discarded and replaced by the row's stored parent, so
			// update never moves a class. An unknown id makes Rows[0] throw.
			ParentID=findItem(id).Rows[0]["ParentID"].ToString();
			string tmpAncestorName;
			if(ParentID!=null && !ParentID.Equals("") && !ParentID.Equals("0") )
			{
				DataTable tmpTable=findItem(ParentID);
				// Same prefix rule as add: a parent at layer 1 or deeper prefixes "ParentPath->".
				tmpAncestorName=PublicFuction.CNullToInt(tmpTable.Rows[0]["LayerID"])>=1?tmpTable.Rows[0]["AncestorName"].ToString()+"->":"";
				tmpAncestorName+=Name;
				Parameters.addParameter("@AncestorName",tmpAncestorName);
			}
			else
			{
				tmpAncestorName=Name;
				Parameters.addParameter("@AncestorName",tmpAncestorName);
			}
			if(Code!=null)
			{
				this.Parameters.addParameter("@Code",Code);
			}
			this.Parameters.addParameter("@ClassName",Name);
			if(OrderID!=null)
			{
				this.Parameters.addParameter("@OrderID",OrderID);
			}
			this.Parameters.addParameter("@UpdateUserId",UpdateUserId);
			this.Parameters.addParameter("@UpdateDate",UpdateDate);
            this.Parameters.addParameter("@BusinessLineType", businessLineType);
            this.Parameters.addParameter("@BudgetSubjects", budgetSubjects);
			if(Remark!=null)
			{
				this.Parameters.addParameter("@Remark",Remark);
			}
			// Convert.ToInt64 throws on a non-numeric id. Otherwise the condition holds only the
			// parsed number.
			this.Parameters.addConditions("AND","ID="+Convert.ToInt64(id).ToString());
			return submit(OperatorType.update); 
		}
		/// <summary>
		/// Fills ddlTmp with every class, each followed directly by its descendants. Items are
		/// indented with "--" per layer below 1 and carry the class ID as the value. General is the
		/// value to preselect.
		/// </summary>
		public void BandSelect(ListControl ddlTmp,string General)
		{
			ArrayList m_tempArrayList=new ArrayList();
			System.Data.DataTable dtTemp=new System.Data.DataTable();
            // The parameterless tree constructor loads every class without filtering.
            MaterialClassTree tree = new MaterialClassTree();
            for (int i = 0; i < tree.Root.Childs.Length; i++)
            {
                ListItem lt = new ListItem();
                if (tree.Root.Childs[i].LayerID == 1)
                {
                    lt.Text = "(" + tree.Root.Childs[i].Code+")"+ tree.Root.Childs[i].ClassName;
                }
                else
                {
                    string temp = "";
                    // The loop runs LayerID-1 times, so a layer-3 class reads "----(Code)Name".
                    for (int t = 2; t <= tree.Root.Childs[i].LayerID; t++)
                    {
                        temp += "--";
                    }
                    lt.Text = temp + "(" + tree.Root.Childs[i].Code + ")" + tree.Root.Childs[i].ClassName;
                }
                lt.Value = tree.Root.Childs[i].ID.ToString();

                ddlTmp.Items.Add(lt);
                addTree(ddlTmp, tree.Root.Childs[i]);
            }
			// Only a DropDownList gets the placeholder and selection; other list controls just
			// receive the items.
			if(ddlTmp is DropDownList)
			{
				if(General!=null && General!="")
				{
					// If General matches no item, nothing is selected and no placeholder is added.
					ListItem selectItem=ddlTmp.Items.FindByValue(General);
					if(selectItem!=null)
					{
						ddlTmp.ClearSelection();
						// The placeholder with value "0" is appended after the classes, not placed
						// first.
						ddlTmp.Items.Add(new ListItem("---请选择---","0"));
						selectItem.Selected=true;
					}
				}
				else
				{
					// Without a value to preselect, the just-appended placeholder, now the last
					// item, becomes the selection.
					ddlTmp.Items.Add(new ListItem("---请选择---","0"));
					ddlTmp.SelectedIndex=ddlTmp.Items.Count-1;
				}
			}
		}

        /// <summary>
        /// Appends iItem's descendants in pre-order, each child before its own subtree, using the
        /// same text and value format as BandSelect.
        /// </summary>
        public void addTree(ListControl ddlTmp, MaterialClassItem iItem)
        {
            for (int i = 0; i < iItem.Childs.Length; i++)
            {
                ListItem lt = new ListItem();
                if (iItem.Childs[i].LayerID == 1)
                {
                    lt.Text = "(" + iItem.Childs[i].Code + ")" + iItem.Childs[i].ClassName;
                }
                else
                {
                    string temp = "";
                    for (int t = 2; t <= iItem.Childs[i].LayerID; t++)
                    {
                        temp += "--";
                    }
                    lt.Text = temp + "(" + iItem.Childs[i].Code + ")" + iItem.Childs[i].ClassName;
                }
                lt.Value = iItem.Childs[i].ID.ToString();
                ddlTmp.Items.Add(lt);
                addTree(ddlTmp, iItem.Childs[i]);
            }
        }

		/// <summary>
		/// Returns the SH_MaterialClass row with the given ID. The table is empty when no row
		/// matches; a null ID is bound as "".
		/// </summary>
		public DataTable findItem(string ID)
		{
			string strSql=" SELECT * From "+TableName+"  Where ID = @ID";
			ParameterList pa = new ParameterList();
			pa.addParameter("@ID",SqlDbType.VarChar,50,ID ?? "");
			DataTable rtTable = new DataTable();
			DataSource.Query(strSql,pa, rtTable);
			return rtTable;
		}
		/// <summary>
		/// Suggests the next OrderID for a new child of ParentID, as a string. With no children the
		/// SQL yields "1". If the query does not return exactly one row, "1" is used as well.
		/// </summary>
		public string GetMaxOrderID(string ParentID)
		{
            string strSql = @" declare @MaxOrderID int 
 select @MaxOrderID = OrderID from SH_MaterialClass   with (nolock) where ParentID=@ParentID 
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

		/// <summary>
		/// 获取指定物资分类的子树
		/// </summary>
		/// <param name="ID">物资分类ID</param>
		/// <returns>返回物资分类各结点和包含的物资</returns>
		public DataTable GetMaterialClassChild(long ID)
		{
			string whereSql="";
			string strSql="";
			DataTable dtCommon=new DataTable();

			// ID 0 seeds the recursion with all top-level classes, so the result covers the whole
			// tree. Any other ID seeds with that class alone.
			whereSql=ID==0?" ParentID=0":" ID="+ID;
			// The recursive CTE adds children of rows already found until none remain. Rows are
			// numbered in string order of AncestorID. The left join keeps classes whose creator
			// has no user row, with a null creator name.
			strSql=@"with x as ( 
            select ID,Code,ClassName,AncestorName,CreateUserID,CreateDate,AncestorID
             from SH_MaterialClass WITH(NOLOCK) where "+whereSql+@"
            union all 
            select m.ID,m.Code,m.ClassName,m.AncestorName,m.CreateUserID,m.CreateDate,m.AncestorID
            from  SH_MaterialClass m 
            inner join x p on m.ParentID= p.ID 
            )
            select ROW_NUMBER() OVER(order by x.AncestorID) 序号, X.Code 分类编号,X.ClassName 分类名称,X.AncestorName 分类全称,U.UserName 创建人,
            Convert(varchar(30),X.CreateDate,120) 创建时间 from x
            left join system_Users U with (nolock)
            on X.CreateUserID=U.UserId
             ";
			DataSource.Query(strSql,null, dtCommon);
			return dtCommon;
		}

        /// <summary>
        /// 获取物资分类的直属结点子节点数
        /// </summary>
        /// <param name="ID">物资分类ID</param>
        /// <returns>返回物资分类的直属结点子节点数</returns>
        public int GetMaterialClassSonNode(long ID)
        {
            // Counts only direct children; grandchildren are not included.
            string strSql = "SELECT COUNT(1) as NodeCount FROM dbo.SH_MaterialClass WHERE ParentID=" + ID.ToString();
            DataTable dtCommon = new DataTable();

            DataSource.Query(strSql, null, dtCommon);
            int nNodeCount = 0;

            // A missing table or a row count other than one leaves the count at 0.
            if (dtCommon != null && dtCommon.Rows.Count == 1)
            {
                nNodeCount = int.Parse(dtCommon.Rows[0]["NodeCount"].ToString());
            }

            return nNodeCount;
        }

        /// <summary>
        /// 获取物资分类表
        /// </summary>
        /// <param name="strWhere">查询条件</param>
        /// <returns>返回物资分类表</returns>
        public DataTable GetMaterialClass(string strWhere)
        {
            // strWhere is appended after "1=1 ", so a non-empty condition must begin with "AND".
            string strSql = "SELECT * FROM dbo.SH_MaterialClass WITH (NOLOCK) where 1=1 ";
            strSql += strWhere;
            DataTable dtCommon = new DataTable();

            DataSource.Query(strSql, null, dtCommon);

            return dtCommon;
        }

        /// <summary>
        /// 检查物资分类名称是否已经存在（指定父结点）
        /// </summary>
        /// <param name="className">分类名称</param>
        /// <param name="parentID">父结点ID</param>
        /// <returns>True表示已存在,False表示不存在</returns>
        public bool IsMaterialClassNameExistWithParentID(string className, string parentID)
        {
            bool blnFlag = false;

            ParameterList pa = new ParameterList();
            pa.addParameter("@ClassName", SqlDbType.NVarChar, 4000, className ?? "");
            pa.addParameter("@ParentID", SqlDbType.VarChar, 50, parentID ?? "");
            // True when a class with this name already exists under parentID. It suits checking a
            // name before an insert.
            blnFlag = this.QueryMaterialClass(" AND ClassName=@ClassName AND ParentID=@ParentID", pa).Rows.Count > 0;

            return blnFlag;
        }

        /// <summary>
        /// 检查物资分类名称是否已经存在（指定ID）
        /// </summary>
        /// <param name="className">分類名稱</param>
        /// <param name="ID">ID</param>
        /// <returns>True表示已存在,False表示不存在</returns>
        public bool IsMaterialClassNameExistWithID(string className, string ID)
        {
            bool blnFlag = false;

            ParameterList pa = new ParameterList();
            pa.addParameter("@ClassName", SqlDbType.NVarChar, 4000, className ?? "");
            pa.addParameter("@ID", SqlDbType.VarChar, 50, ID ?? "");
            // Compares only with siblings of the class ID and excludes the class itself. Renaming
            // a class to its current name therefore reports false.
            blnFlag = this.QueryMaterialClass(" AND ClassName=@ClassName AND ParentID=(SELECT ParentID FROM SH_MaterialClass WITH (NOLOCK) WHERE ID=@ID) AND ID<>@ID", pa).Rows.Count > 0;

            return blnFlag;
        }

        /// <summary>
        /// 检查物资分类编码是否已经存在（指定ID）
        /// </summary>
        /// <param name="classCode">分类编码</param>
        /// <param name="ID">ID</param>
        /// <returns>True表示已存在,False表示不存在</returns>
        public bool IsMaterialClassCodeExist(string classCode, string ID)
        {
            bool blnFlag = false;
            string strSql = " AND Code=@Code ";
            ParameterList pa = new ParameterList();
            pa.addParameter("@Code", SqlDbType.NVarChar, 4000, classCode ?? "");
            // An empty ID checks the code across every class. Any other value, null included,
            // excludes that ID, so an edit does not clash with its own code.
            if (ID != "")
            {
                strSql = strSql + " AND ID<>@ID";
                pa.addParameter("@ID", SqlDbType.VarChar, 50, ID ?? "");
            }

            blnFlag = this.QueryMaterialClass(strSql, pa).Rows.Count > 0;

            return blnFlag;
        }

        /// <summary>
        /// 获取查询树形结构的业态分类
        /// </summary>
        /// <returns></returns>
        public IEnumerable<KeyValuePair<string, string>> LoadBusinnessLines()
        {
            // The iterator is lazy: the parameter query runs only when the caller enumerates.
            BelleRia.Ado.SystemParamValue tmpBusinessLineType = (new BelleRia.Ado.SystemParamType()).getValues(BusinessLineTypeId);
            // Yields one ParamValueID → ParamValueName pair per row of the first table.
            foreach (DataRow dr in tmpBusinessLineType.Data.Tables[0].Rows)
                yield return new KeyValuePair<string, string>(dr["ParamValueID"].ToString(), dr["ParamValueName"].ToString());
        }

        private DataTable QueryMaterialClass(string strWhere, ParameterList pa)
        {
            // Shared by the existence checks. strWhere must begin with "AND", and its placeholders
            // are bound from pa.
            string strSql = "SELECT * FROM dbo.SH_MaterialClass WITH (NOLOCK) where 1=1 " + strWhere;
            DataTable dtCommon = new DataTable();
            DataSource.Query(strSql, pa, dtCommon);
            return dtCommon;
        }
	}
}
