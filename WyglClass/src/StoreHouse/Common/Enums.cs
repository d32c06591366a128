namespace WyglClass.StoreHouse.Common
{
    /// <summary>NC sync enums of the store house; the numbers are those stored in the tables.</summary>
    public static class Enums
    {
        /// <summary>Bill kinds pushed to NC (BillSubmit's cases: 1 RKD, 2 CKD, 3 RKTZD, 4 CKTZD, 5 DBRKD, 6 DBCKD).</summary>
        public enum NCBillType
        {
            入库 = 1,
            出库 = 2,
            调整入库 = 3,
            调整出库 = 4,
            调拨入库 = 5,
            调拨出库 = 6,
            退库 = 7,
            物资出库单 = 8,
            物资退库单 = 9
        }

        /// <summary>SH_StoreHouse.IsAutoSyncNc: 1/2 push combined, 3/4 push per bill; 2 and 4 need an image file.</summary>
        public enum NCAutoSync
        {
            自动生成凭证上传影像生成回单 = 2,
            手动生成应付单 = 3,
            自动生成应付单上传影像 = 4
        }

        /// <summary>SH_StoreHouse.IsAutoSyncNc values of the combined push.</summary>
        public enum IsAutoSyncNc
        {
            自动同步 = 1,
            同步后自动取NC单据编号 = 2
        }
    }
}
