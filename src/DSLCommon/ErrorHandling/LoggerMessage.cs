/*
 * Writes trace log entries at Start, Stop, Error and Critical severity. Every entry uses the name
 * of the type argument T as its log source.
 */
using SaciLog;

namespace DSLCommon.ErrorHandling
{
    public static class LoggerMessage<T>
    {
        public static void loggerStart(string methodName, string message, T source)
        {
            Write(methodName, message, TraceEventType.Start);
        }

        public static void loggerStop(string methodName, string message, T source)
        {
            Write(methodName, message, TraceEventType.Stop);
        }

        public static void loggerError(string methodName, string message, T source)
        {
            Write(methodName, message, TraceEventType.Error);
        }

        public static void loggerCritical(string methodName, string message, T source)
        {
            Write(methodName, message, TraceEventType.Critical);
        }

        private static void Write(string methodName, string message, TraceEventType severity)
        {
            // Logged under category Trace as methodName - message, with the severity the caller
            // chose.
            Logger.Write(new LogEntry(methodName + " - " + message, "Trace", 2, 1, severity, typeof(T).Name));
        }
    }
}
