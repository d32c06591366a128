namespace WyglClass.StoreHouse.Model
{
    /// <summary>
    /// The members of the image service's reply that NcFileUpload reads (Result 0 = success); the
    /// {code, msg} members are in CommonE.cs.
    /// </summary>
    public partial class NcFileUploadResponse
    {
        public int Result { get; set; }
        public string errormsg { get; set; }
        public string attrflag { get; set; }
    }
}
