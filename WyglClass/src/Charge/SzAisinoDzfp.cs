namespace WyglClass.Charge
{
    /// <summary>SZ Aisino (provider 6) envelope: encrypted content and seller tax number.</summary>
    public class SzAisinoDzfp
    {
        public string CONTENT { get; set; }
        public string QYSH { get; set; }
    }
}
