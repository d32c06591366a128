namespace WyglClass.Charge.Entity
{
    /// <summary>
    /// OAuth token reply of the settlement system.
    /// </summary>
    public class AuthToken
    {
        public string access_token { get; set; }
    }
}
