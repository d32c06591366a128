using System;

namespace BelleRia
{
    /// <summary>The log4net logger serves where callers hold an ILogger.</summary>
    public partial class Logger : BelleRia.Log.ILogger
    {
        public void LogDebugTime(string msg) { LogDebugTime(msg, null); }
    }
}
