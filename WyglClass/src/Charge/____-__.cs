/*
 * Defines the object graph serialized for a receipt push: ReceiptBill is the envelope, PushReceipt
 * the header under its jsonObject property, and PushReceiptDetailList one entry per detail row.
 * Every member is a plain string or list property over a private backing field, so the JSON keys
 * come from the property names and the field names do not affect output. Nothing here validates,
 * formats or defaults a value; PushReceiptForElralor in PushBill fills them.
 */
using System.Collections.Generic;

namespace WyglClass.Charge
{
    /// <summary>
    /// 收款
    /// </summary>
    public class ReceiptBill
    {
        /// <summary>
        /// Envelope fields with no defaults; any the caller leaves unset stay null.
        /// </summary>
        private string _codeSet;
        private string _billSource;
        private string _patternType;
        private string _billType;
        /// <summary>
        /// Backing field for jsonObject, the key under which the header is nested.
        /// </summary>
        private PushReceipt _bill;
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
        public PushReceipt jsonObject
        {
            get { return _bill; }
            set { _bill = value; }
        }
    }
    /// <summary>
    /// Receipt header: company code, date, image code, two amounts, the shared-document flag and
    /// the detail list.
    /// </summary>
    public class PushReceipt
    {
        private string _companycode;
        private string _datadate;
        private string _cost;
        private string _costtotal;
        private string _pdf_code;
        private string _isuniversal;
        private List<PushReceiptDetailList> _params;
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
        /// ybje and bbje are both filled from the same VoucherAmount by the receipt push.
        /// </summary>
        public string ybje
        {
            get { return _cost; }
            set { _cost = value; }
        }
        public string bbje
        {
            get { return _costtotal; }
            set { _costtotal = value; }
        }

        public string imageCode
        {
            get { return _pdf_code; }
            set { _pdf_code = value; }
        }

        /// <summary>
        /// Holds "Y" or "N" as text, not a boolean.
        /// </summary>
        public string isSharedDocument
        {
            get { return _isuniversal; }
            set { _isuniversal = value; }
        }
        /// <summary>
        /// The receipt push assigns this only when the detail table has rows, and a bill with no
        /// rows is never posted.
        /// </summary>
        public List<PushReceiptDetailList> xscEntityDetailList
        {
            get { return _params; }
            set { _params = value; }
        }

    }
    /// <summary>
    /// One receipt detail row; all amounts and rates are text, so the caller decides their
    /// formatting.
    /// </summary>
    public class PushReceiptDetailList
    {

        private string _proj_mechanism_code;
        private string _NO;
        private string _payment;
        private string _remark;
        private string _feetype_code;
        private string _payment_method_code;
        private string _preceded_tax_cost;
        private string _cost;
        private string _tax_rate;
        private string _preceded_tax_fm_x_cost;
        private string _preceded_tax_fm_b_cost;
        private string _exchange_rate;
        private string _currency_type_name;
        private string _collbankaccount;
        private string _abstracts;
        private string _tax;
        private string _objname;
        private string _issendnc;
        private string _objtype;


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
        /// <summary>
        /// Receives the row Remark in the receipt push.
        /// </summary>
        public string kxlb
        {
            get { return _payment; }
            set { _payment = value; }
        }
        /// <summary>
        /// Not assigned by the receipt push, so it stays null there.
        /// </summary>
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
        public string settlementMethod
        {
            get { return _payment_method_code; }
            set { _payment_method_code = value; }
        }
        public string dfbbje
        {
            get { return _preceded_tax_cost; }
            set { _preceded_tax_cost = value; }
        }
        public string dfybje
        {
            get { return _cost; }
            set { _cost = value; }
        }
        /// <summary>
        /// Set to "1.00" by the receipt push even though its backing field is named _tax_rate; the
        /// tax rate itself goes in taxRate.
        /// </summary>
        public string bbhl
        {
            get { return _tax_rate; }
            set { _tax_rate = value; }
        }
        public string dfbbwsje
        {
            get { return _preceded_tax_fm_x_cost; }
            set { _preceded_tax_fm_x_cost = value; }
        }
        public string dfybwsje
        {
            get { return _preceded_tax_fm_b_cost; }
            set { _preceded_tax_fm_b_cost = value; }
        }
        /// <summary>
        /// Not assigned by the receipt push; its upper-case name is used as the key verbatim.
        /// </summary>
        public string HLBBHL
        {
            get { return _exchange_rate; }
            set { _exchange_rate = value; }
        }
        public string currencyName
        {
            get { return _currency_type_name; }
            set { _currency_type_name = value; }
        }
        public string accnum
        {
            get { return _collbankaccount; }
            set { _collbankaccount = value; }
        }
        public string zy
        {
            get { return _abstracts; }
            set { _abstracts = value; }
        }
        /// <summary>
        /// Fraction text such as "0.09", derived by the caller from a stored percentage.
        /// </summary>
        public string taxRate
        {
            get { return _tax; }
            set { _tax = value; }
        }
        public string transactionObject
        {
            get { return _objname; }
            set { _objname = value; }
        }
        /// <summary>
        /// "Y" when ChargeItemID is "0", otherwise "N".
        /// </summary>
        public string sendNc
        {
            get { return _issendnc; }
            set { _issendnc = value; }
        }
        /// <summary>
        /// "1" or "2", computed from CustomerType.
        /// </summary>
        public string transactionType
        {
            get { return _objtype; }
            set { _objtype = value; }
        }

    }
}
