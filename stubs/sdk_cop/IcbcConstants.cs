// Stand-in for the ICBC open-platform SDK (namespace sdk_cop): the constants the callers name.
namespace sdk_cop
{
    public class IcbcConstants
    {
        public const string SIGN_TYPE_RSA2 = "RSA2";
    }
}
