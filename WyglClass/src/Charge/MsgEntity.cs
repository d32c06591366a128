namespace WyglClass.Charge
{
    /// <summary>
    /// The {code, msg} reply that the upload and delete methods return as JSON.
    /// </summary>
    public class MsgEntity
    {
        public string code { get; set; }
        public string msg { get; set; }
    }
}
