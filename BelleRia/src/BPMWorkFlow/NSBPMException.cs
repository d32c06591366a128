using System;

namespace BelleRia.BPMWorkFlow
{
    /// <summary>
    /// Thrown by a workflow handler to block the engine's action; the message is shown to the user.
    /// </summary>
    public class NSBPMException : Exception
    {
        public NSBPMException(string message)
            : base(message)
        {
        }
    }
}
