namespace WyglClass.StoreHouse.Model
{
    /// <summary>
    /// The image service's reply to an upload (Result 0 = success). Members NcFileUpload reads;
    /// the class of this name in CommonE.cs holds the {code, msg} members.
    /// </summary>
    public class NcFileUploadResponse
    {
        public int Result { get; set; }
        public string errormsg { get; set; }
        public string attrflag { get; set; }
    }
}
