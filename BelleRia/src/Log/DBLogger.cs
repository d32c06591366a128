/*
 * Implements ILogger by writing every message as a row through SystemOperationLog.add, passing
 * "Log" as the second argument.
 */
using System;
using BelleRia.Ado;

namespace BelleRia.Log
{
    /// <summary>Writes log lines into System_OperationLog.</summary>
    public partial class DBLogger : ILogger
    {
        public void LogMessage(string msg) { Write(msg); }

        /// <summary>
        /// Prefixes the local time, down to milliseconds.
        /// </summary>
        public void LogDebugTime(string msg) { Write(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + msg); }

        /// <summary>
        /// Appends the exception's ToString, which carries its type, message and stack trace.
        /// </summary>
        public void LogException(string msg, Exception exp) { Write(msg + (exp == null ? "" : " " + exp)); }

        private static void Write(string text)
        {
            new SystemOperationLog().add(text, "Log");
        }
    }
}
