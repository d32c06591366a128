namespace PrideNex.Client
{
    /// <summary>A process that the mobile app can start.</summary>
    public class MobileProcessNameEntity
    {
        public string ProcessName { get; set; }
    }
}
