namespace WyglClass.Charge
{
    /// <summary>TCIS (provider 4) answer: code, message, link, the invoice object and the token map.</summary>
    public class TCISDZFPResponse
    {
        public string code { get; set; }
        public string message { get; set; }
        public string url { get; set; }
        public ObjectResponse @object { get; set; }
        public ObjectResponse map { get; set; }
    }
}
