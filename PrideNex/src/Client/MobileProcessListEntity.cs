namespace PrideNex.Client
{
    /// <summary>An entry of the process catalogue: a folder (HasChild 1) or a process (0) of one engine.</summary>
    public class MobileProcessListEntity
    {
        public string ProcessName { get; set; }
        public int HasChild { get; set; }
        /// <summary>"4.7" or "5.8": the engine the entry comes from.</summary>
        public string BpmVersion { get; set; }
    }
}
