// Stand-in for the ICBC open-platform SDK (namespace sdk_cop): only the members the bank code calls.
using System.Runtime.Serialization;

namespace sdk_cop
{
    [DataContract]
    public class IcbcResponse
    {
    }
}
