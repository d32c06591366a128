namespace BelleRia
{
    /// <summary>Page-side helpers.</summary>
    public partial class PublicFrame
    {
        /// <summary>An exception's message made fit to show on a page: one line, no quotes that end a script string.</summary>
        public string GetReplacedMessage(string exMessage)
        {
            if (exMessage == null) return "";
            return exMessage.Replace("\r", " ").Replace("\n", " ").Replace("'", "‘").Replace("\"", "“");
        }
    }
}
