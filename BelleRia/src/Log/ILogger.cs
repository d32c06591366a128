using System;

namespace BelleRia.Log
{
    /// <summary>A log that business classes write to.</summary>
    public partial interface ILogger
    {
        void LogMessage(string msg);
        void LogDebugTime(string msg);
        void LogException(string msg, Exception exp);
    }
}
