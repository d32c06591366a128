namespace WyglClass.Charge
{
    /// <summary>
    /// Charge codes shared by the voucher and finance-interface code.
    /// </summary>
    public class ChargeEnums
    {
        /// <summary>财务分析类型（制单）</summary>
        public enum FinanceAnalyse { CashFlow = 1, ChargeSum = 2, FinanceBalance = 3 }

        /// <summary>凭证业务类型: the value is the ParamValueID of the voucher type under parameter 30320004.</summary>
        public enum VoucherBType { ChagreYS = 11, ChargeSK = 12, Forward = 13 }

        /// <summary>凭证导出类型: 日结、预收分配确认、银行卡票据确认.</summary>
        public enum VoucherExportType { RZ = 1, YFFPQR = 2, YHKPQR = 3 }
    }
}
