/*
 * Error support for the storage code: an exception type with a code, a code-to-message catalog
 * loaded from a JSON file, and helpers that log an exception and rethrow it as a coded
 * ExceptionDSL. HandleError always throws. It passes an ExceptionDSL through and wraps anything
 * else under the generic code 12000 with that code's catalog message. CustomSoapException carries
 * a fault code and an actor alongside the message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using SaciLog;

namespace DSLCommon
{
    public class ExceptionDSL : Exception
    {
        public ExceptionDSL(string message, string codeError, Exception innerException)
            : base(message, innerException)
        {
            CodeError = codeError;
        }

        public string CodeError { get; set; }
    }

    public class DSLErrorDictionary
    {
        public string SaciMessage { get; set; }
        public string AdminPAQCode { get; set; }
    }

    public static class DSLErrorHandler
    {
        public const string GenericErrorCode = "12000";

        /// <summary>
        /// Loaded once, on first use, from DSLCommon/ErrorCatalog.json under the application base
        /// directory. A missing or malformed file makes the first lookup throw, and Lazy's default
        /// mode caches that exception for later calls.
        /// </summary>
        private static readonly Lazy<Dictionary<string, DSLErrorDictionary>> _catalog = new Lazy<Dictionary<string, DSLErrorDictionary>>(() =>
            JsonConvert.DeserializeObject<Dictionary<string, DSLErrorDictionary>>(
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "DSLCommon", "ErrorCatalog.json"))));

        public static DSLErrorDictionary DSLErrorConvert(string code)
        {
            DSLErrorDictionary entry;
            // Codes are trimmed before lookup; a null or unknown code gets an entry with an empty
            // SaciMessage and a null AdminPAQCode.
            if (code != null && _catalog.Value.TryGetValue(code.Trim(), out entry))
            {
                return entry;
            }
            return new DSLErrorDictionary { SaciMessage = string.Empty };
        }

        public static void WriteError(Exception ex, string methodName)
        {
            // Example: an ExceptionDSL with code 12101 is logged as methodName|12101 followed by
            // its message and stack trace.
            string code = ex is ExceptionDSL ? ((ExceptionDSL)ex).CodeError + " " : string.Empty;
            Logger.Write(new LogEntry(methodName + "|" + code + ex.Message + Environment.NewLine + ex.StackTrace, "Exception", 0, 1, TraceEventType.Error, "DigitalStorage"));
        }

        public static void HandleError(Exception ex, string methodName)
        {
            WriteError(ex, methodName);
            if (ex is ExceptionDSL)
            {
                throw ex;
            }
            // Example: an IOException saying disk full becomes an ExceptionDSL with code 12000 and
            // the message catalogMessage: disk full, keeping the original as the inner exception.
            throw new ExceptionDSL(DSLErrorConvert(GenericErrorCode).SaciMessage + ": " + ex.Message, GenericErrorCode, ex);
        }
    }

    public class CustomSoapException : Exception
    {
        public enum FaultCode
        {
            Client,
            Server
        }

        public CustomSoapException(string message, FaultCode code, string actor, Exception innerException)
            : base(message, innerException)
        {
            Code = code;
            Actor = actor;
        }

        public FaultCode Code { get; private set; }
        public string Actor { get; private set; }

        public static CustomSoapException RaiseException(string actor, string message, FaultCode code, Exception innerException)
        {
            return new CustomSoapException(message, code, actor, innerException);
        }
    }
}
