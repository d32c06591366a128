/*
 * Return bill header for goods sent back against an earlier delivery, identified by
 * deliveryOrderCode, with a details list of ECommerceBillReturnDetailEntity lines that stays null
 * until assigned. Most properties read and write their field directly; reverseReason and
 * reverseRemark instead pass the stored value through PublicFuction.CNullToStr on every read, so
 * what a caller gets back may differ from what was assigned.
 */
using BelleRia.Base;
using System.Collections.Generic;

namespace WyglClass.StoreHouse.Model
{
    /// <summary>
    /// 出库单主信息
    /// </summary>
    public class ECommerceReturnBillEntity
    {
        /// <summary>
        /// 电商出库单GUID
        /// </summary>
        private string _cgIndentGUID;

        public string cgIndentGUID
        {
            get { return _cgIndentGUID; }
            set { _cgIndentGUID = value; }
        }

        /// <summary>
        /// agent退货编号
        /// </summary>
        private string _reverseOrderCode;

        public string reverseOrderCode
        {
            get { return _reverseOrderCode; }
            set { _reverseOrderCode = value; }
        }

        /// <summary>
        /// 仓库编码
        /// </summary>
        private string _warehouseCode;

        public string warehouseCode
        {
            get { return _warehouseCode; }
            set { _warehouseCode = value; }
        }

        /// <summary>
        /// 原出库单号
        /// </summary>
        private string _deliveryOrderCode;

        public string deliveryOrderCode
        {
            get { return _deliveryOrderCode; }
            set { _deliveryOrderCode = value; }
        }

        /// <summary>
        /// 退货类型 
        /// （只传 销售退货 ）
        /// 销售退货， 采购退货
        /// </summary>
        private string _type;

        /// <summary>
        /// Accepts any string; nothing in this class limits it to the single value the field
        /// comment describes.
        /// </summary>
        public string type
        {
            get { return _type; }
            set { _type = value; }
        }

        /// <summary>
        /// 退货出库日期
        /// </summary>
        private string _reverseDate;

        public string reverseDate
        {
            get { return _reverseDate; }
            set { _reverseDate = value; }
        }

        /// <summary>
        /// 退货原因（非必填）
        /// </summary>
        private string _reverseReason;

        public string reverseReason
        {
            // The conversion runs only in the getter, so the field itself still holds exactly what
            // was assigned, including null.
            get { return PublicFuction.CNullToStr(_reverseReason); }
            set { _reverseReason = value; }
        }

        /// <summary>
        /// 备注
        /// </summary>
        private string _reverseRemark;

        public string reverseRemark
        {
            get { return PublicFuction.CNullToStr(_reverseRemark); }
            set { _reverseRemark = value; }
        }

        /// <summary>
        /// 退货商品列表
        /// </summary>
        private List<ECommerceBillReturnDetailEntity> _details;

        /// <summary>
        /// Null on a new instance; assign a list before adding or enumerating lines.
        /// </summary>
        public List<ECommerceBillReturnDetailEntity> details
        {
            get { return _details; }
            set { _details = value; }
        }
    }
}
