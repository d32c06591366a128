namespace WyglClass.Charge
{
    /// <summary>
    /// One record (voucher, department, project or staff) returned by the UF master-data services.
    /// </summary>
    public class BrasaVioVouchData
    {
        public string pk { get; set; }
        public string code { get; set; }
        public string name { get; set; }
    }
}
