namespace WyglClass.Charge
{
    /// <summary>
    /// Request of the EAS delete-by-source call, sent as JSON.
    /// </summary>
    public class DeleteBySourceIdRequest
    {
        public string sourceBillId { get; set; }
        public string sourceFunc { get; set; }
        public string sourceSys { get; set; }
    }
}
