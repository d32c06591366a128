using System.Runtime.Serialization;

namespace sdk_cop
{
    /// <summary>
    /// The reply to the V2 request: the same fields and success rule as V1.
    /// </summary>
    [System.Serializable]
    [DataContract]
    public class PersonalSignVersifyResponseV2 : PersonalSignVersifyResponseV1
    {
    }
}
