// Stand-in for the ICBC open-platform SDK (namespace sdk_cop): base class of the API responses.
using System.Runtime.Serialization;

namespace sdk_cop
{
    [System.Serializable]
    [DataContract]
    public class IcbcResponse
    {
    }
}
