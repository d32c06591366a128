/*
 * Holds one material-class node built from an SH_MaterialClass row, plus an ordered list of child
 * nodes. A parameterless instance with ID 0 serves as the invisible root of MaterialClassTree.
 * getChildById searches the descendants depth-first for an ID.
 */
using System;
using System.Data;
using System.Collections;
using BelleRia.Base;


namespace WyglClass.StoreHouse
{
	/// <summary>
	/// MaterialClassItem 的摘要说明。
	/// </summary>
	public class MaterialClassItem
	{
		private int id;
		private string code;
		private string classname;
		private int parentID;
		private int orderID;
		private int layerID;
		private string ancestorID;
		private string remark;
		/// <summary>
		/// Children in insertion order. The tree loader adds them sorted by OrderID, so that order
		/// is kept.
		/// </summary>
		ArrayList childs = new ArrayList();
        public MaterialClassItem()
        {
        }

		/// <summary>
		/// Copies the row's columns through the CNullTo helpers. The row must contain every named
		/// column.
		/// </summary>
		public MaterialClassItem(DataRow dr)
		{
            id = PublicFuction.CNullToInt(dr["ID"]);
            code = PublicFuction.CNullToStr(dr["Code"]);
            classname = PublicFuction.CNullToStr(dr["ClassName"]);
            parentID = PublicFuction.CNullToInt(dr["ParentID"]);
            layerID = PublicFuction.CNullToInt(dr["LayerID"]);
            orderID = PublicFuction.CNullToInt(dr["OrderID"]);
            ancestorID = PublicFuction.CNullToStr(dr["AncestorID"]);
            remark = PublicFuction.CNullToStr(dr["Remark"]);
		}
		/// <summary>
		/// Read-only: the ID is set only from the row, and stays 0 for the parameterless root.
		/// </summary>
		public int ID
		{
			get
			{
				return this.id;
			}
		}
		public string Code
		{
			get
			{
				return this.code;
			}
			set
			{
				code=value;
			}
		}
		public string ClassName
		{
			get
			{
				return this.classname;
			}
			set
			{
				classname=value;
			}
		}
		public int ParentID
		{
			get
			{
				return this.parentID;
			}
			set
			{
				parentID=value;
			}
		}
		public int LayerID
		{
			get
			{
				return this.layerID;
			}
			set
			{
				layerID=value;
			}
		}
		public int OrderID
		{
			get
			{
				return this.orderID;
			}
			set
			{
				orderID=value;
			}
		}
		public string AncestorID
		{
			get
			{
				return this.ancestorID;
			}
			set
			{
				ancestorID=value;
			}
		}
		public string Remark
		{
			get
			{
				return this.remark;
			}
			set
			{
				remark=value;
			}
		}


		/// <summary>
		/// True when the node has at least one child. Each call builds a fresh copy of the child
		/// array.
		/// </summary>
		public bool hasChild
		{
			get
			{
				return this.Childs.Length>0;
			}
		}

		/// <summary>
		/// Returns a new array copy on every access. Changing the array does not alter the node;
		/// addChild is the only way to add children.
		/// </summary>
		public MaterialClassItem[] Childs
		{
			get
			{
                MaterialClassItem[] a = new MaterialClassItem[childs.Count];
				this.childs.CopyTo(a);
				return a;
			}
		}
		public void addChild(MaterialClassItem item)
		{
			this.childs.Add(item);
		}
		/// <summary>
		/// Depth-first search of the descendants for id. The first match wins, and null is returned
		/// when none matches. The node itself is never compared, and each lookup may visit the
		/// whole subtree.
		/// </summary>
		public MaterialClassItem getChildById(int id)
		{
			
			MaterialClassItem target = null;
			for(int i = 0; i < this.childs.Count; i++)
			{
				// The search recurses into a child only when that child is not the match. The loop
				// stops as soon as any branch returns a node.
				if (this.Childs[i].ID.Equals(id)) target = this.Childs[i];
				else if (this.Childs[i].hasChild)
				{
					target = this.Childs[i].getChildById(id);
				}
				if (target!= null)	break;
			}
			return target;

		}


    }
}
