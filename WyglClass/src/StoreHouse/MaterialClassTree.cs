/*
 * Builds an in-memory tree of material classes under an unnamed root MaterialClassItem. It reads
 * SH_MaterialClass rows sorted by LayerID and OrderID, so every parent row comes before its
 * children. Layer-1 rows hang directly on the root; deeper rows are attached to a parent found by
 * searching the tree, with found parents cached by ID. Optionally, only classes on the path to
 * materials with positive stock are loaded, or only one top-level class's subtree. The query and
 * build times are logged.
 */
using System;
using System.Data;
using BelleRia;
using BelleRia.Base;
using System.Diagnostics;
using System.Text;
using System.Collections.Generic;
using System.Linq;


namespace WyglClass.StoreHouse
{
	/// <summary>
	/// MaterialClassTree 的摘要说明。
	/// </summary>
	public class MaterialClassTree
	{
        /// <summary>
        /// Static logger shared by all instances; it receives the timing messages.
        /// </summary>
        static BelleRia.Log.ILogger logger_Err = new BelleRia.Log.DBLogger();
        /// <summary>
        /// Holds layer-1 classes as children. Its own ID is 0 and is never matched by lookups.
        /// </summary>
        private MaterialClassItem root = new MaterialClassItem();
        /// <summary>
        /// Loads every class with no stock or code filter.
        /// </summary>
        public MaterialClassTree()
        {
            load(0, 0);
        }

        /// <summary>
        /// showExist 1 limits the tree to classes leading to materials in stock. A storeHouseID
        /// above 0 restricts stock to that store house. A non-empty materialCode keeps only the
        /// layer-1 class with that Code and its descendants.
        /// </summary>
        public MaterialClassTree(int showExist,long storeHouseID,string materialCode="")
        {
            load(showExist, storeHouseID, materialCode);
        }

        public MaterialClassItem Root
        {
            get
            {
                return root;
            }
        }


        /// <param name="showExist">0：不显示现有物资；1：显示现有物资</param>
        public void load(int showExist, long storeHouseID, string materialCode="")
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            // The ORDER BY is required: a child read before its parent would find no parent and be
            // dropped.
            string strSql = " select * from SH_MaterialClass   with (nolock) order by LayerID, OrderID";

            if (showExist == 1)
            {
                strSql = this.GetExistSql(storeHouseID);
            }

            DataTable dtCommon = new DataTable();
            DataSource.Query(strSql, null, dtCommon);
            stopwatch.Stop();
            TimeSpan timeSpan = stopwatch.Elapsed;
            logger_Err.LogMessage("执行查询耗时：" + timeSpan.TotalMilliseconds);
            if (dtCommon != null)
            {
                // An empty result leaves the root childless and skips the build-time log.
                if (dtCommon.Rows.Count == 0)
                {
                    return;
                }
                else
                {
                    int rowsCount = dtCommon.Rows.Count;
                    Stopwatch stopwatch1 = new Stopwatch();
                    stopwatch1.Start();
                    // Caches parents already located, so repeated children of the same parent skip
                    // the tree search.
                    Dictionary<int,MaterialClassItem> dicParentId = new Dictionary<int,MaterialClassItem>();
                    Dictionary<string, MaterialClassItem> dicFirstLayerItem = new Dictionary<string, MaterialClassItem>();
                    for (int i = 0; i < rowsCount; i++)
                    {
                        DataRow drItem = dtCommon.Rows[i];
                        MaterialClassItem newItem = new MaterialClassItem(drItem);
                        if (newItem.LayerID == 1)
                        {
                            // With materialCode "01", only the top class whose Code is "01" is
                            // kept. Rows under other top classes then find no parent and are left
                            // out.
                            if (string.IsNullOrEmpty(materialCode) || (!string.IsNullOrEmpty(materialCode) && materialCode == newItem.Code))
                            {
                                root.addChild(newItem);
                                dicFirstLayerItem[newItem.Code] = newItem;
                            }
                        }
                        else
                        {
                            var ParentID = PublicFuction.CNullToInt(drItem["ParentID"]);
                            var item = new MaterialClassItem();
                            // Only found parents are cached. A missing parent is searched again
                            // for each of its children.
                            if (!dicParentId.ContainsKey(ParentID))
                            {
                                item = root.getChildById(ParentID);
                                if (item != null)
                                    dicParentId[ParentID] = item;
                            }
                            else
                            {
                                item = dicParentId[ParentID];
                            }
                            // Rows whose parent is absent from the tree are silently skipped.
                            if (item != null)
                                item.addChild(newItem);

                        }
                    }
                    stopwatch1.Stop();
                    TimeSpan waitTimeSpan = stopwatch1.Elapsed;
                    logger_Err.LogMessage("加载树形结构耗时：" + waitTimeSpan.TotalMilliseconds);
                }
            }
        }

        /// <summary>
        /// Returns a T-SQL batch listing every class on the path from the top to any class that
        /// owns a material with positive available stock. The rows are sorted by LayerID and
        /// OrderID, as load expects.
        /// </summary>
        public  string GetExistSql(long storeHouseID)
        {

            StringBuilder builder = new StringBuilder();
            builder.AppendLine(" create table #TempClassID(ClassID bigint) ");
            builder.AppendLine(" create table #TempAncestorID(ID bigint identity,AncestorID varchar(100)) ");
            builder.AppendLine("  create table #TempBalance(LeftAmount decimal(18,2),MaterialID bigint ,StoreHouseID bigint)  ");
            builder.AppendLine(" CREATE NONCLUSTERED INDEX temp_index_TempBalance_LeftAmount_MaterialID ON #TempBalance ([MaterialID],[LeftAmount])  ");
            builder.AppendLine(" insert into #TempBalance(LeftAmount,MaterialID,StoreHouseID) ");
            // Available stock per material and store house is Amount minus FreezeAmount, summed.
            builder.AppendLine(" SELECT SUM(Amount-FreezeAmount) AS LeftAmount,MaterialID,StoreHouseID ");
            builder.AppendLine("  FROM SH_MaterialBalance ");
            // storeHouseID is a number, so only digits go into the filter. With 0 or less, every
            // store house counts.
            if (storeHouseID > 0)
            {
                builder.AppendLine(" WHERE StoreHouseID=" + storeHouseID);
            }
            builder.AppendLine(" GROUP BY MaterialID,StoreHouseID ");
            builder.AppendLine(" insert into #TempAncestorID(AncestorID) ");
            // Builds each stocked class's full path from its AncestorID plus its own ID. For
            // example, "|0|5|" and ID 12 give "|0|5|12|".
            builder.AppendLine(" Select distinct a.AncestorID+convert(varchar(100),a.ID)+'|' from SH_MaterialClass a ");
            builder.AppendLine(" inner join SH_Material b on a.ID=b.MaterialClassID ");
            builder.AppendLine(" inner join #TempBalance c on b.ID=c.MaterialID and c.LeftAmount>0 ");
            builder.AppendLine(" declare @Count int ");
            builder.AppendLine(" declare @Index int ");
            // The loop visits each path row once, by its identity ID from 1 to the row count.
            builder.AppendLine(" select @Count=COUNT(*) from #TempAncestorID ");
            builder.AppendLine(" select @Index=1 ");
            builder.AppendLine(" while (@Index<=@Count) ");
            builder.AppendLine(" begin ");
            builder.AppendLine("     declare @AncestorID varchar(100) ");
            builder.AppendLine("     select @AncestorID=AncestorID from #TempAncestorID where ID=@Index ");
            // Passes the path and '|' to dbo.f_splitstr and stores the returned F1 values as class
            // IDs.
            builder.AppendLine("     insert into #TempClassID(ClassID) SELECT F1 FROM dbo.f_splitstr(@AncestorID,'|') ");
            builder.AppendLine("     insert into #TempClassID(ClassID) ");
            // Also adds the parents of every collected ID, which covers classes whose path string
            // is incomplete.
            builder.AppendLine("     select ParentID from SH_MaterialClass where ID in(select distinct ClassID from #TempClassID where ClassID <> 0) and ParentID <> 0 ");
            builder.AppendLine("     select @Index=@Index+1 ");
            builder.AppendLine(" end ");
            // Zero is excluded, so the "0" segment of "|0|..." paths selects no row.
            builder.AppendLine(" select * from SH_MaterialClass where ID in(select distinct ClassID from #TempClassID where ClassID <> 0) ORDER BY LayerID, OrderID ");
            builder.AppendLine(" drop table #TempAncestorID ");
            builder.AppendLine(" drop table #TempClassID ");
            builder.AppendLine(" drop table #TempBalance ");

            return builder.ToString();
        }

        /// <summary>
        /// Returns null when no node below the root has this ID.
        /// </summary>
        public MaterialClassItem findById(int id)
        {
            return this.root.getChildById(id);
        }
        /// <summary>
        /// Returns the node's parent. A layer-1 class has ParentID 0, which matches no node, so
        /// null is returned for it and for unknown IDs.
        /// </summary>
        public MaterialClassItem findParentById(int id)
        {
            MaterialClassItem item = this.root.getChildById(id);
            if (item != null) return this.root.getChildById(item.ParentID);
            else return null;
        }



	}
}
