namespace WyglClass.Charge
{
    /// <summary>WH (provider 5) answer of the remaining-invoices query.</summary>
    public class WHHZMRemainderResponse
    {
        public string RETURNCODE { get; set; }
        public string RETURNMSG { get; set; }
        public string SYFPFS { get; set; }
    }
}
