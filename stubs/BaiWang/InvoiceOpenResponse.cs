// Stand-in for the BaiWang open-platform SDK type com.baiwang.bop.response.entity.InvoiceOpenResponse
// (the provider's answer to an issue request).
namespace com.baiwang.bop.response.entity
{
    public class InvoiceOpenResponse
    {
        public string code { get; set; }
        public string message { get; set; }
        public string requestId { get; set; }
        public string invoiceNo { get; set; }
        public string invoiceCode { get; set; }
    }
}
