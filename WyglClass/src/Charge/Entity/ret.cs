namespace WyglClass.Charge.Entity
{
    /// <summary>
    /// One message line of a settlement-system reply.
    /// </summary>
    public class ret
    {
        public string retMessage { get; set; }
    }
}
