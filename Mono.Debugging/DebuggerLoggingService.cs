/*
 * Writes debugger messages to a logger at verbose level, using string.Format when arguments are
 * given.
 */
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace Mono.Debugging.Client
{
    public static class DebuggerLoggingService
    {
        /// <summary>
        /// The logger is obtained with BreakEvent as its category type.
        /// </summary>
        private static readonly ILogger ourLogger = Logger.GetLogger<BreakEvent>();

        public static void LogMessage(string message)
        {
            ourLogger.Verbose(message);
        }

        public static void LogMessage(string format, params object[] args)
        {
            ourLogger.Verbose(string.Format(format, args));
        }
    }
}
