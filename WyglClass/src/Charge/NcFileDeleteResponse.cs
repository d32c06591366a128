namespace WyglClass.Charge
{
    /// <summary>
    /// Reply of the image service to a file delete; Result 0 means success.
    /// </summary>
    public class NcFileDeleteResponse
    {
        public int Result { get; set; }
        public string errormsg { get; set; }
    }
}
