namespace WyglClass.Charge
{
    /// <summary>Result of issuing an e-invoice: number, code, type, date and links.</summary>
    public class DZFPResponse
    {
        public int ReturnCode { get; set; }
        public string ReturnMsg { get; set; }
        public string BillCode { get; set; }
        public string BillNum { get; set; }
        public string BillType { get; set; }
        public string BillDate { get; set; }
        public string BillPDFUrl { get; set; }
        public string BillJPGUrl { get; set; }
    }
}
