// Stand-in for the data class of the generated EAS voucher client (WyglClass.WSWSVoucher.WSWSVoucher).
namespace WyglClass.WSWSVoucher
{
    public class WSWSVoucher
    {
        public string companyNumber, bookedDate, bizDate, voucherType, voucherNumber, voucherAbstract, accountNumber, currencyNumber, creator, asstActName1;
        public int periodYear, periodNumber, entrySeq, entryDC, itemFlag, oppAccountSeq;
        public double originalAmount, debitAmount, creditAmount, cashflowAmountOriginal, cashflowAmountLocal, cashflowAmountRpt;
    }
}
