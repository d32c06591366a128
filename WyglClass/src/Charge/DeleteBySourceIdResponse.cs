namespace WyglClass.Charge
{
    /// <summary>
    /// Reply of the EAS delete-by-source call.
    /// </summary>
    public class DeleteBySourceIdResponse
    {
        public bool success { get; set; }
        public string message { get; set; }
    }
}
