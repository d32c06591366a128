/*
 * Defines the object graph serialized for a receivable push: ReceivableBill wraps a PushReceivable
 * header, which carries a list of PushReceivableDetailList rows. As with the receipt types, only
 * public properties shape the JSON, so keys follow property names such as totalAmount and amountws
 * regardless of backing fields like _cost. All values are strings set by the caller, with no
 * checks or defaults.
 */
using System.Collections.Generic;

namespace WyglClass.Charge
{
    /// <summary>
    /// 应收
    /// </summary>
    public class ReceivableBill
    {
        /// <summary>
        /// These envelope fields are serialized under their property names;
        /// PushReceivableForElralor fills all of them before posting.
        /// </summary>
        private string _codeSet;
        private string _billSource;
        private string _patternType;
        private string _billType;
        /// <summary>
        /// Header nested under the jsonObject key; typed as PushReceivable, whereas ReceiptBill
        /// holds a PushReceipt.
        /// </summary>
        private PushReceivable _bill;
        public string codeSet
        {
            get { return _codeSet; }
            set { _codeSet = value; }
        }
        public string billSource
        {
            get { return _billSource; }
            set { _billSource = value; }
        }
        public string patternType
        {
            get { return _patternType; }
            set { _patternType = value; }
        }
        public string billType
        {
            get { return _billType; }
            set { _billType = value; }
        }
        public PushReceivable jsonObject
        {
            get { return _bill; }
            set { _bill = value; }
        }
    }
    /// <summary>
    /// Receivable header; a single totalAmount stands in place of the receipt's ybje and bbje pair.
    /// </summary>
    public class PushReceivable
    {
        private string _companycode;
        private string _datadate;
        private string _cost;
        private string _pdf_code;
        private string _isuniversal;
        private List<PushReceivableDetailList> _params;
        public string businessFinanceCorp
        {
            get { return _companycode; }
            set { _companycode = value; }
        }
        public string billDate
        {
            get { return _datadate; }
            set { _datadate = value; }
        }
  
        /// <summary>
        /// Text of VoucherAmount as rendered by the caller.
        /// </summary>
        public string totalAmount
        {
            get { return _cost; }
            set { _cost = value; }
        }

        public string imageCode
        {
            get { return _pdf_code; }
            set { _pdf_code = value; }
        }

        public string isSharedDocument
        {
            get { return _isuniversal; }
            set { _isuniversal = value; }
        }
        /// <summary>
        /// Assigned only when the detail table has rows; a bill without rows is never posted.
        /// </summary>
        public List<PushReceivableDetailList> xscEntityDetailList
        {
            get { return _params; }
            set { _params = value; }
        }

    }
    /// <summary>
    /// Receivable detail row; unlike the receipt row it has no settlement, bank account, currency
    /// or exchange fields.
    /// </summary>
    public class PushReceivableDetailList
    {
       
        private string _proj_mechanism_code;
        private string _NO;
        private string _remark;
        private string _feetype_code;
        private string _cost;
        private string _notaxcost;
        private string _tax;
        private string _objtype;
        private string _objname;
        private string _issendnc;

   
        public string projectManagementRegional
        {
            get { return _proj_mechanism_code; }
            set { _proj_mechanism_code = value; }
        }
        public string projectName
        {
            get { return _NO; }
            set { _NO = value; }
        }
        public string costtype
        {
            get { return _remark; }
            set { _remark = value; }
        }
        public string chargeProject
        {
            get { return _feetype_code; }
            set { _feetype_code = value; }
        }
        /// <summary>
        /// amount and amountws hold TotalAmount and NotTaxAmount respectively.
        /// </summary>
        public string amount
        {
            get { return _cost; }
            set { _cost = value; }
        }
        public string amountws
        {
            get { return _notaxcost; }
            set { _notaxcost = value; }
        }
        /// <summary>
        /// Two-decimal fraction text, e.g. a stored 13 becomes "0.13".
        /// </summary>
        public string taxRate
        {
            get { return _tax; }
            set { _tax = value; }
        }
        /// <summary>
        /// "1" for CustomerType "1" or "个人客户", "2" otherwise.
        /// </summary>
        public string transactionType
        {
            get { return _objtype; }
            set { _objtype = value; }
        }
        /// <summary>
        /// CustomerCode for CustomerType "2", otherwise the fixed label "业主".
        /// </summary>
        public string transactionObject
        {
            get { return _objname; }
            set { _objname = value; }
        }
        /// <summary>
        /// Always "Y" in the receivable push.
        /// </summary>
        public string sendNc
        {
            get { return _issendnc; }
            set { _issendnc = value; }
        }
    }
}
