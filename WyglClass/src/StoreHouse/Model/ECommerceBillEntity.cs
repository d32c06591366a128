/*
 * Data model for an outbound delivery bill: ECommerceBillEntity holds the header fields and a
 * details list of ECommerceBillDetailEntity lines, one per shipped item. Both classes are plain
 * property bags whose accessors read and write a private field with no checks. Dates, prices,
 * quantities, amounts and tax values are all kept as strings, so no parsing, rounding or
 * arithmetic happens here. The class never creates the details list, so it stays null until a
 * caller assigns one.
 */
using System.Collections.Generic;

namespace WyglClass.StoreHouse.Model
{
    /// <summary>
    /// 出库单主信息
    /// </summary>
    public class ECommerceBillEntity
    {
        private string _deliveryOrderCode;
        /// <summary>
        /// 出库出货单号
        /// </summary>
        public string deliveryOrderCode
        {
            get { return _deliveryOrderCode; }
            set { _deliveryOrderCode = value; }
        }

        private string _warehouseCode;
        /// <summary>
        /// 仓库编码
        /// </summary>
        public string warehouseCode
        {
            get { return _warehouseCode; }
            set { _warehouseCode = value; }
        }

        /// <summary>
        /// The only numeric field on the header; it stays 0 until set, while warehouseCode is a
        /// separate string and nothing keeps the two consistent.
        /// </summary>
        private long _XSCStoreHouseID;
        /// <summary>
        /// 仓库号
        /// </summary>
        public long XSCStoreHouseID
        {
            get { return _XSCStoreHouseID;}
            set { _XSCStoreHouseID = value;}
        }

        /// <summary>
        /// Kept as text, so whatever format the caller writes is stored unchanged and no date
        /// checking happens.
        /// </summary>
        private string _consigneeDate;
        /// <summary>
        /// 出货日期
        /// </summary>
        public string consigneeDate
        {
            get { return _consigneeDate; }
            set { _consigneeDate = value; }
        }

        private string _Consignee;
        /// <summary>
        /// 出库经办人
        /// </summary>
        public string Consignee
        {
            get { return _Consignee; }
            set { _Consignee = value; }
        }
        /// <summary>
        /// Stored apart from the Consignee name, with no check that the name and this employee code
        /// belong together.
        /// </summary>
        private string _consigneeOuterCode;
        /// <summary>
        /// 出货员工编码
        /// </summary>
        public string consigneeOuterCode
        {
            get { return _consigneeOuterCode; }
            set { _consigneeOuterCode = value; }
        }
        private string _dlvRemark;
        /// <summary>
        /// 备注
        /// </summary>
        public string dlvRemark
        {
            get { return _dlvRemark; }
            set { _dlvRemark = value; }
        }
        private string _cgIndentGUID;
        /// <summary>
        /// 订单主键
        /// </summary>
        public string cgIndentGUID
        {
            get { return _cgIndentGUID; }
            set { _cgIndentGUID = value; }
        }

        /// <summary>
        /// GUIDs and names for the project and the plan are separate strings, so changing one GUID
        /// does not update its matching name.
        /// </summary>
        private string _scpinvoiceProviderGUID;
        /// <summary>
        /// 项目GUID
        /// </summary>
        public string scpinvoiceProviderGUID
        {
            get { return _scpinvoiceProviderGUID; }
            set { _scpinvoiceProviderGUID = value; }
        }

        private string _scpinvoiceProviderName;
        /// <summary>
        /// 项目名称
        /// </summary>
        public string scpinvoiceProviderName
        {
            get { return _scpinvoiceProviderName; }
            set { _scpinvoiceProviderName = value; }
        }

        private string _scpcgPlanProviderGUID;
        /// <summary>
        /// 方案GUID
        /// </summary>
        public string scpcgPlanProviderGUID
        {
            get { return _scpcgPlanProviderGUID; }
            set { _scpcgPlanProviderGUID = value; }
        }

        private string _scpcgPlanProviderName;
        /// <summary>
        /// 方案名称
        /// </summary>
        public string scpcgPlanProviderName
        {
            get { return _scpcgPlanProviderName; }
            set { _scpcgPlanProviderName = value; }
        }

        /// <summary>
        /// Null on a new instance, so callers must assign a list before adding lines or
        /// enumerating; an assigned empty list and a null one are different states for any code
        /// that reads them.
        /// </summary>
        private List<ECommerceBillDetailEntity> _details;
        /// <summary>
        /// 出库商品列表
        /// </summary>
        public List<ECommerceBillDetailEntity> details
        {
            get { return _details; }
            set { _details = value; }
        }
    }

    /// <summary>
    /// One item line of the bill; it holds no reference to its ECommerceBillEntity or its
    /// cgIndentGUID and relies on the header's details list for that link.
    /// </summary>
    public class ECommerceBillDetailEntity
    {

        private string _cgIndentProductGUID;
        public string cgIndentProductGUID
        {
            get { return _cgIndentProductGUID; }
            set { _cgIndentProductGUID = value; }
        }
        private string _deliveryOrderLineCode;
        /// <summary>
        /// 出库出货单行号
        /// </summary>
        public string deliveryOrderLineCode
        {
            get { return _deliveryOrderLineCode; }
            set { _deliveryOrderLineCode = value; }
        }
        /// <summary>
        /// Defaults to 0, and XSCMaterialID is a separate code for the same line; nothing here maps
        /// one to the other, so the caller must fill in each.
        /// </summary>
        private long _materialId;
        /// <summary>
        /// 商品编码
        /// </summary>
        public long materialId
        {
            get { return _materialId; }
            set { _materialId = value; }
        }

        private long _XSCMaterialID;
        /// <summary>
        /// 管理系统商品编码
        /// </summary>
        public long XSCMaterialID
        {
            get { return _XSCMaterialID; }
            set { _XSCMaterialID = value; }
        }

        private long _materialCategoryId;
        /// <summary>
        /// 商品类目编码	
        /// </summary>
        public long materialCategoryId
        {
            get { return _materialCategoryId; }
            set { _materialCategoryId = value; }
        }
        private string _attributes;
        /// <summary>
        /// 型号规格
        /// </summary>
        public string attributes
        {
            get { return _attributes; }
            set { _attributes = value; }
        }
        private string _brandName;
        /// <summary>
        /// 品牌名称
        /// </summary>
        public string brandName
        {
            get { return _brandName; }
            set { _brandName = value; }
        }
        private string _materialName;
        /// <summary>
        /// 商品名称
        /// </summary>
        public string materialName
        {
            get { return _materialName; }
            set { _materialName = value; }
        }
        private string _baseUnit;
        /// <summary>
        /// 计量单位
        /// </summary>
        public string baseUnit
        {
            get { return _baseUnit; }
            set { _baseUnit = value; }
        }

        /// <summary>
        /// Price, count and amount are independent strings: setting price to "10" and rcvCount to
        /// "3" leaves amount unchanged, so the caller must write "30" itself, and nothing checks
        /// that the three agree.
        /// </summary>
        private string _price;
        /// <summary>
        /// 单价(创建单据必传)
        /// </summary>
        public string price
        {
            get { return _price; }
            set { _price = value; }
        }
        private string _rcvCount;
        /// <summary>
        /// 数量	
        /// </summary>
        public string rcvCount
        {
            get { return _rcvCount; }
            set { _rcvCount = value; }
        }

        private string _amount;
        /// <summary>
        /// 金额
        /// </summary>
        public string amount
        {
            get { return _amount; }
            set { _amount = value; }
        }
        /// <summary>
        /// The tax rate is not applied to anything here; noTaxPrice and noTaxAmount are stored as
        /// given rather than derived from price, amount and this rate.
        /// </summary>
        private string _taxRate;
        /// <summary>
        /// 商品项目税率
        /// </summary>
        public string taxRate
        {
            get { return _taxRate; }
            set { _taxRate = value; }
        }

        private string _noTaxPrice;
        /// <summary>
        /// 商品项目不含税单价
        /// </summary>
        public string noTaxPrice
        {
            get { return _noTaxPrice; }
            set { _noTaxPrice = value; }
        }

        private string _noTaxAmount;
        /// <summary>
        /// 商品项目不含税金额
        /// </summary>
        public string noTaxAmount
        {
            get { return _noTaxAmount; }
            set { _noTaxAmount = value; }
        }
        /// <summary>
        /// Null until set; unlike the remarks on the return bill, it is returned exactly as stored
        /// with no conversion on read.
        /// </summary>
        private string _rcvRemark;
        /// <summary>
        /// 行备注
        /// </summary>
        public string rcvRemark
        {
            get { return _rcvRemark; }
            set { _rcvRemark = value; }
        }
    }
}
