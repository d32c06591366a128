// Stand-in for the ICBC open-platform SDK (namespace sdk_cop): base class of a request's business fields.
using System.Runtime.Serialization;

namespace sdk_cop
{
    [DataContract]
    public class BizContent
    {
    }
}
