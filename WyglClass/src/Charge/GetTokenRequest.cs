/*
 * Carries the appId and appSecret sent when requesting a token.
 */
namespace WyglClass.Charge
{
    /// <summary>TCIS (provider 4) token request.</summary>
    public class GetTokenRequest
    {
        public string appId { get; set; }
        public string appSecret { get; set; }
    }
}
