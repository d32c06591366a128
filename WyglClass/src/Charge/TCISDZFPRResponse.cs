namespace WyglClass.Charge
{
    /// <summary>TCIS (provider 4) answer of a red-invoice query: code and the invoices found.</summary>
    public class TCISDZFPRResponse
    {
        public string code { get; set; }
        public string message { get; set; }
        public ObjectResponse[] @object { get; set; }
    }
}
