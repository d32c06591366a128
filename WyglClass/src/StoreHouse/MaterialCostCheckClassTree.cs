/*
 * Loads every SH_MaterialCostCheckItemClass row into a tree under an unnamed root. Rows are
 * processed sorted by LayerID and OrderID: layer-1 rows attach to the root, and each deeper row is
 * attached to its parent, found by a full tree search.
 */
using System;
using System.Data;
using BelleRia;
using BelleRia.Base;

namespace WyglClass.StoreHouse
{
	/// <summary>
	/// MaterialCostCheckClassTree 的摘要说明。
	/// </summary>
	public class MaterialCostCheckClassTree
	{
        /// <summary>
        /// Holds layer-1 classes. Its own ID 0 is never matched by lookups.
        /// </summary>
        private MaterialCostCheckClassItem root = new MaterialCostCheckClassItem();
        /// <summary>
        /// The whole table is loaded at construction.
        /// </summary>
        public MaterialCostCheckClassTree()
        {
                 load();
        }
        public MaterialCostCheckClassItem Root
        {
            get
            {
                return root;
            }
        }
        public void load()
        {
            // The ORDER BY puts every parent before its children, which the attach step below
            // depends on.
            string strSql = " Select * from SH_MaterialCostCheckItemClass   with (nolock)  ORDER BY LayerID, OrderID";
            DataTable dtCommon = new DataTable();
            DataSource.Query(strSql, null, dtCommon);
            MaterialCostCheckClassItem newItem = null;
            if (dtCommon.Rows.Count == 0) return;
            for (int i = dtCommon.Rows.Count, j = 0; j < i; j++)
            {
                DataRow dr = dtCommon.Rows[j];
                newItem = new MaterialCostCheckClassItem(dr);
                if (newItem.LayerID == 1)
                {
                    root.addChild(newItem);
                }
                else
                {
                    // No cache: each row searches the tree again. A parent missing from the tree
                    // makes getChildById return null, and addChild then throws.
                    root.getChildById(PublicFuction.CNullToInt(dr["ParentID"])).addChild(newItem);
                }
            }
        }
        public MaterialCostCheckClassItem findById(int id)
        {
            return this.root.getChildById(id);
        }
        /// <summary>
        /// Returns null for unknown IDs. It also returns null for layer-1 classes, whose ParentID 0
        /// matches no node.
        /// </summary>
        public MaterialCostCheckClassItem findParentById(int id)
        {
            MaterialCostCheckClassItem item = this.root.getChildById(id);
            if (item != null) return this.root.getChildById(item.ParentID);
            else return null;
        }
	}
}
