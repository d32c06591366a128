/*
 * A mutable record for one outbound stock bill detail line. Every member is a private backing
 * field exposed through a get/set property with no validation, conversion or computed value, so a
 * caller reads back exactly what was last assigned. Related values are not linked to each other:
 * Balance is not derived from Amount and Price, the name fields do not follow their ID fields, and
 * the two category fields are separate. Any consistency between them has to be kept by whatever
 * code fills the object. Members that are never set keep their C# defaults: 0 for numbers,
 * DateTime.MinValue for dates and null for strings.
 */
using System;

namespace WyglClass.StoreHouse.Model
{
    /// <summary>
    /// 表OutStoreHouseBill_Detail的实体类型
    /// </summary>
    public class OutStoreHouseBillDetailEntity
    {
        #region Fields
        /// <summary>
        /// 出库单明细ID
        /// </summary>		
        private long _storehousebilldetailid;

        /// <summary>
        /// 订单明细ID
        /// </summary>
        private long _orderdetailid;

        /// <summary>
        /// 物资ID
        /// </summary>
        private long _materialid;

        /// <summary>
        /// 批次
        /// </summary>
        private string _batchno;

        /// <summary>
        /// 数量
        /// </summary>
        private decimal _amount;

        /// <summary>
        /// 单价
        /// </summary>
        private decimal _price;

        /// <summary>
        /// 更新人用户ID
        /// </summary>
        private long _updateuserid;

        /// <summary>
        /// 更新日期
        /// </summary>
        private DateTime _updatedate;

        /// <summary>
        /// Non-nullable DateTime, so an unset loss out date reads as DateTime.MinValue rather than
        /// as "no date"; readers must treat that value as a sentinel.
        /// </summary>
        private DateTime _lossmaterialoutdate;

        /// <summary>
        /// Free text that stays null until assigned; nothing limits its content or length.
        /// </summary>
        private string _losscheckresult;

        /// <summary>
        /// 明细备注
        /// </summary>
        private string _remark;

        /// <summary>
        /// Like the loss out date, this reads as DateTime.MinValue when never set, and there is no
        /// check that it falls before the out date.
        /// </summary>
        private DateTime _lossmaterialbuydate;

        /// <summary>
        /// 金额
        /// </summary>
        private decimal _balance;

        /// <summary>
        /// 科目ID
        /// </summary>
        private long _costchangeitemid;

        /// <summary>
        /// Paired with _drawusername, but the two are set independently, so changing the ID leaves
        /// whatever name was last assigned.
        /// </summary>
        private long _drawuserid;

        /// <summary>
        /// 供应商
        /// </summary>
        private string _purvey;

        /// <summary>
        /// 供应商联系方式
        /// </summary>
        private string _purveyphone;

        /// <summary>
        /// 向物资退货单时候的ID 直接退物资入库单的时候没有使用
        /// </summary>
        private long _fromdetialid;

        /// <summary>
        /// 出库单对应的冲减单明细的ID
        /// </summary>
        private long _backflushdetailid;

        /// <summary>
        /// 发票编号(PMSV10使用的出库发票编号也在仓库的出库单所有权关系中做了维护)
        /// </summary>
        private string _invoiceno;

        /// <summary>
        /// 红冲标志 0为正常的数据 100为跨月出库红冲并且被删除 1为跨月出库红冲  101为跨月出库红冲并且是被反审核单据 2为跨月出库红冲后重新蓝冲的数据
        /// </summary>
        private int _redbackflag;

        /// <summary>
        /// 生产日期(最近加的字段)
        /// </summary>
        private DateTime _productdate;

        /// <summary>
        /// 保质日期(最近加的字段)
        /// </summary>
        private DateTime _validdate;

        /// <summary>
        /// 供应商ID
        /// </summary>
        private long _purveyid;

        private string _drawusername;

        /// <summary>
        /// 物资备注
        /// </summary>
        private string _materialremark;

        /// <summary>
        /// Stored as given and not computed from _notaxprice and _amount, so the three can disagree
        /// unless the caller keeps them in step.
        /// </summary>
        private decimal _notaxamount;

        /// <summary>
        /// Held as a string rather than a number, so any tax arithmetic needs the caller to parse
        /// it; this class places no constraint on its format.
        /// </summary>
        private string _taxrate;

        /// <summary>
        /// Free text, null until set.
        /// </summary>
        private string _application;

        /// <summary>
        /// Kept separately from _price and _actualnotaxprice; no relation between them is enforced
        /// here.
        /// </summary>
        private decimal _notaxprice;

        /// <summary>
        /// One of three confirmation fields, with _confirmusername and _confirmremark, each
        /// assigned on its own with no link between them.
        /// </summary>
        private long _confirmuserid;

        private string _confirmusername;

        private string _confirmremark;

        /// <summary>
        /// An int, unlike the decimal _amount, so fractional quantities cannot be held. Assigning a
        /// decimal needs an explicit cast, which truncates toward zero: for example, (int)2.7m
        /// stores 2.
        /// </summary>
        private int _actualamount;

        /// <summary>
        /// Separate storage from materialCategoryS, so setting MaterialCategory does not change
        /// MaterialCategoryS, and the reverse also holds.
        /// </summary>
        private int _materialcategory;

        /// <summary>
        /// Unit text for the actual quantity, kept independently of _actualamount and not checked
        /// against any list.
        /// </summary>
        private string _actualunit;

        /// <summary>
        /// Independent of _price; the class does not derive either one from the other.
        /// </summary>
        private decimal _actualprice;

        private decimal _actualnotaxprice;

        /// <summary>
        /// Distinct from _ncusage, which has its own property; neither is copied into the other.
        /// </summary>
        private string _usage;

        /// <summary>
        /// Free text, null until assigned.
        /// </summary>
        private string _usedepartment;

        /// <summary>
        /// 出库单对应的批次出库单的剩余库存
        /// </summary>
        private long _outhousestockleft;

        /// <summary>
        /// 入库单对应的批次出库单的剩余库存
        /// </summary>
        private long _inhousestockleft;

        #endregion

        #region Properties
        /// <summary>
        /// 出库单明细ID
        /// </summary>
        public long StoreHouseBillID
        {
            // StoreHouseBillID reads and writes _storehousebilldetailid, the per-detail ID; this
            // class holds no other ID field for the bill header.
            get { return _storehousebilldetailid; }
            set { _storehousebilldetailid = value; }
        }

        /// <summary>
        /// 订单明细ID
        /// </summary>
        public long OrderID
        {
            // OrderID is backed by _orderdetailid, so it carries the order detail ID under this
            // property name.
            get { return _orderdetailid; }
            set { _orderdetailid = value; }
        }

        /// <summary>
        /// 物资ID
        /// </summary>
        public long MaterialID
        {
            get { return _materialid; }
            set { _materialid = value; }
        }

        /// <summary>
        /// 批次
        /// </summary>
        public string BatchNo
        {
            get { return _batchno; }
            set { _batchno = value; }
        }

        /// <summary>
        /// 数量
        /// </summary>
        public decimal Amount
        {
            // Decimal quantity; ActualAmount is a separate int and is not updated when this
            // changes.
            get { return _amount; }
            set { _amount = value; }
        }

        /// <summary>
        /// 单价
        /// </summary>
        public decimal Price
        {
            get { return _price; }
            set { _price = value; }
        }

        /// <summary>
        /// 更新人用户ID
        /// </summary>
        public long UpdateUserID
        {
            get { return _updateuserid; }
            set { _updateuserid = value; }
        }

        /// <summary>
        /// 更新日期
        /// </summary>
        public DateTime UpdateDate
        {
            get { return _updatedate; }
            set { _updatedate = value; }
        }

        public DateTime LossMaterialOutDate
        {
            get { return _lossmaterialoutdate; }
            set { _lossmaterialoutdate = value; }
        }

        public string LossCheckResult
        {
            get { return _losscheckresult; }
            set { _losscheckresult = value; }
        }

        /// <summary>
        /// 明细备注
        /// </summary>
        public string Remark
        {
            get { return _remark; }
            set { _remark = value; }
        }

        public DateTime LossMaterialBuyDate
        {
            get { return _lossmaterialbuydate; }
            set { _lossmaterialbuydate = value; }
        }

        /// <summary>
        /// 金额
        /// </summary>
        public decimal Balance
        {
            // Stored value, not computed: setting Amount to 3 and Price to 2.5 leaves Balance at
            // its previous value until the caller sets 7.5 itself.
            get { return _balance; }
            set { _balance = value; }
        }

        /// <summary>
        /// 科目ID
        /// </summary>
        public long CostCheckItemID
        {
            // CostCheckItemID is backed by _costchangeitemid; the property and field names differ,
            // but they are the same storage.
            get { return _costchangeitemid; }
            set { _costchangeitemid = value; }
        }

        public long DrawUserID
        {
            get { return _drawuserid; }
            set { _drawuserid = value; }
        }

        /// <summary>
        /// 供应商
        /// </summary>
        public string Purvey
        {
            get { return _purvey; }
            set { _purvey = value; }
        }

        /// <summary>
        /// 供应商联系方式
        /// </summary>
        public string PurveyPhone
        {
            get { return _purveyphone; }
            set { _purveyphone = value; }
        }

        /// <summary>
        /// 向物资退货单时候的ID 直接退物资入库单的时候没有使用
        /// </summary>
        public long FromDetialID
        {
            // Reads 0 whenever no source detail ID was assigned, for example on the direct return
            // path described in the summary.
            get { return _fromdetialid; }
            set { _fromdetialid = value; }
        }

        /// <summary>
        /// 出库单对应的冲减单明细的ID
        /// </summary>
        public long BackflushDetailId
        {
            // Defaults to 0, which callers can only read as "no linked backflush detail" by
            // convention.
            get { return _backflushdetailid; }
            set { _backflushdetailid = value; }
        }

        /// <summary>
        /// 发票编号(PMSV10使用的出库发票编号也在仓库的出库单所有权关系中做了维护)
        /// </summary>
        public string InvoiceNo
        {
            get { return _invoiceno; }
            set { _invoiceno = value; }
        }

        /// <summary>
        /// 红冲标志 0为正常的数据 100为跨月出库红冲并且被删除 1为跨月出库红冲  101为跨月出库红冲并且是被反审核单据 2为跨月出库红冲后重新蓝冲的数据
        /// </summary>
        public int RedBackFlag
        {
            // Accepts any int; the setter does not check the value against the codes listed in the
            // summary.
            get { return _redbackflag; }
            set { _redbackflag = value; }
        }

        /// <summary>
        /// 生产日期(最近加的字段)
        /// </summary>
        public DateTime ProductDate
        {
            get { return _productdate; }
            set { _productdate = value; }
        }

        /// <summary>
        /// 保质日期(最近加的字段)
        /// </summary>
        public DateTime ValidDate
        {
            // No check against ProductDate, so a ValidDate earlier than ProductDate is stored as
            // given.
            get { return _validdate; }
            set { _validdate = value; }
        }

        /// <summary>
        /// 供应商ID
        /// </summary>
        public long PurveyID
        {
            get { return _purveyid; }
            set { _purveyid = value; }
        }

        /// <summary>
        /// Not refreshed from DrawUserID; both must be set together to stay consistent.
        /// </summary>
        public string DrawUserName
        {
            get { return _drawusername; }
            set { _drawusername = value; }
        }

        /// <summary>
        /// 物资备注
        /// </summary>
        public string MaterialRemark
        {
            get { return _materialremark; }
            set { _materialremark = value; }
        }

        /// <summary>
        /// Independent of NoTaxPrice and Amount; see the matching field.
        /// </summary>
        public decimal NoTaxAmount
        {
            get { return _notaxamount; }
            set { _notaxamount = value; }
        }

        /// <summary>
        /// Returns the raw string; callers that need a rate must parse it themselves.
        /// </summary>
        public string TaxRate
        {
            get { return _taxrate; }
            set { _taxrate = value; }
        }

        public string Application
        {
            get { return _application; }
            set { _application = value; }
        }

        public decimal NoTaxPrice
        {
            get { return _notaxprice; }
            set { _notaxprice = value; }
        }

        public long ConfirmUserID
        {
            get { return _confirmuserid; }
            set { _confirmuserid = value; }
        }

        public string ConfirmUserName
        {
            get { return _confirmusername; }
            set { _confirmusername = value; }
        }

        public string ConfirmRemark
        {
            get { return _confirmremark; }
            set { _confirmremark = value; }
        }

        /// <summary>
        /// Integer setter; see the field for the truncation that a decimal-to-int cast causes.
        /// </summary>
        public int ActualAmount
        {
            get { return _actualamount; }
            set { _actualamount = value; }
        }

        public int MaterialCategory
        {
            get { return _materialcategory; }
            set { _materialcategory = value; }
        }

        public string ActualUnit
        {
            get { return _actualunit; }
            set { _actualunit = value; }
        }

        public decimal ActualPrice
        {
            get { return _actualprice; }
            set { _actualprice = value; }
        }

        public decimal ActualNoTaxPrice
        {
            get { return _actualnotaxprice; }
            set { _actualnotaxprice = value; }
        }

        public string Usage
        {
            get { return _usage; }
            set { _usage = value; }
        }

        public string UseDepartment
        {
            get { return _usedepartment; }
            set { _usedepartment = value; }
        }

        /// <summary>
        /// 出库单对应的批次出库单的剩余库存
        /// </summary>
        public long OutHouseStockLeft
        {
            // A long count, while Amount is decimal, and nothing bounds it, so negative values are
            // stored as given.
            get { return _outhousestockleft; }
            set { _outhousestockleft = value; }
        }

        /// <summary>
        /// 入库单对应的批次出库单的剩余库存
        /// </summary>
        public long InHouseStockLeft
        {
            // Kept apart from OutHouseStockLeft; updating one does not touch the other.
            get { return _inhousestockleft; }
            set { _inhousestockleft = value; }
        }

        /// <summary>
        /// Declared next to its property rather than in the Fields region; it reads 0 until
        /// assigned.
        /// </summary>
        private long _applybilldetailid;
        public long ApplyBillDetailID
        {
            get { return _applybilldetailid; }
            set { _applybilldetailid = value; }
        }
        /// <summary>
        /// 0：未推送
        /// 1：推送成功
        /// -1：需要推送
        /// </summary>
        private int _ncsyncstatus;

        /// <summary>
        /// 0：未推送
        /// 1：推送成功
        /// -1：需要推送
        /// </summary>
        public int NCSyncStatus
        {
            // A new object reads 0, the first state in the summary, and the setter accepts values
            // outside the three listed codes.
            get { return _ncsyncstatus; }
            set { _ncsyncstatus = value; }
        }
        /// <summary>
        /// 对应NC的出库单单据号
        /// </summary>
        private string _ncbillno;

        /// <summary>
        /// 对应NC的出库单单据号
        /// </summary>
        public string NCBillNo
        {
            // Null until set, and not tied to NCSyncStatus, so a status of 1 does not guarantee a
            // bill number is present.
            get { return _ncbillno; }
            set { _ncbillno = value; }
        }


        /// <summary>
        /// 交货单明细编码
        /// </summary>
        private string _deliveryorderdetailcode;

        /// <summary>
        /// 交货单明细编码
        /// </summary>
        public string DeliveryOrderDetailCode
        {
            get { return _deliveryorderdetailcode; }
            set { _deliveryorderdetailcode = value; }
        }

        /// <summary>
        /// 资产编码
        /// </summary>
        private string _assetcode;

        /// <summary>
        /// 资产编码
        /// </summary>
        public string AssetCode
        {
            get { return _assetcode; }
            set { _assetcode = value; }
        }

        private string _ncusage;

        /// <summary>
        /// Separate from Usage; the two may hold different text.
        /// </summary>
        public string NCUsage
        {
            get { return _ncusage; }
            set { _ncusage = value; }
        }

        private DateTime _ncsynctime;

        /// <summary>
        /// NC同步时间
        /// </summary>
        public DateTime NCSyncTime
        {
            // Reads DateTime.MinValue until assigned, and is not updated when NCSyncStatus
            // changes.
            get { return _ncsynctime; }
            set { _ncsynctime = value; }
        }
        private string _jcorderno;

        /// <summary>
        /// 智慧竣工计划单编号
        /// </summary>
        public string JCOrderNo
        {
            // Null until set; no format is enforced.
            get { return _jcorderno; }
            set { _jcorderno = value; }
        }

        /// <summary>
        /// Backing field for MaterialCategoryS, separate from _materialcategory.
        /// </summary>
        private int materialCategoryS;
        /// <summary>
        /// 0 正常物资   10 暂估物资  20 领料物资
        /// </summary>
        public int MaterialCategoryS
        {
            // Stores any int; values other than the three codes in the summary are not rejected.
            get { return materialCategoryS; }
            set { materialCategoryS = value; }
        }
        #endregion
    }
}
