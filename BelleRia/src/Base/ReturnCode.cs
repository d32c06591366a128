namespace BelleRia.Base
{
    /// <summary>
    /// Result of a data call: Code 100 (or positive) on success, negative on failure with the text in Summary/Message.
    /// </summary>
    public partial class ReturnCode
    {
        public int Code { get; set; }
        public string Summary { get; set; }
        public string Message { get; set; }
        public object ReturnData { get; set; }
    }
}
