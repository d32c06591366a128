namespace WyglClass.Charge
{
    /// <summary>
    /// MIME type of a file from its extension.
    /// </summary>
    public static class FileContentType
    {
        public static string GetMimeType(string extension)
        {
            return System.Web.MimeMapping.GetMimeMapping("file" + extension);
        }
    }
}
