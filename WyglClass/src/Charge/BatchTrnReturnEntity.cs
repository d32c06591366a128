namespace WyglClass.Charge
{
    /// <summary>
    /// A bank collection gateway's answer to one debit line: respid (the bank's code) and respmsg.
    /// </summary>
    public class BatchTrnReturnEntity
    {
        public string respid { get; set; }
        public string respmsg { get; set; }
    }
}
