using System.Collections.Generic;

namespace WyglClass.Charge.Entity
{
    /// <summary>
    /// Message head of the settlement system: request fields going out, retCode and ret coming back.
    /// </summary>
    public class shead
    {
        public string requestId { get; set; }
        public string targetId { get; set; }
        public string serviceId { get; set; }
        public string timestamp { get; set; }
        public string seqNo { get; set; }
        public string transNo { get; set; }
        public string retCode { get; set; }
        public List<ret> ret { get; set; }
    }
}
